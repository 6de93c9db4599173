/*
 * Turns encoded key material into a populated KeyStoreContainer, reading PKCS#8 (plain or
 * password-encrypted), PEM public and private keys, SSH2 encrypted keys, SSH public key lines and
 * blobs, and openssh-key-v1 keys. It also generates new keys by algorithm name and links a
 * certificate to issuers found in PEM text. Each importer first works out a key type and then
 * fills only the matching parameter set: 1 for RsaParameters, 2 for DsaParameters, 3 for
 * EcParameters, 4 for EdParameters. The PEM and PKCS#8 paths end in ParsePrivateKeyStructure or an
 * inline ASN.1 walk, and both use ReadPrivateKeyOid or ReadPublicKeyOid to tell a wrapped key from
 * a bare one. Most failures come out as ErrorCodeException with code 271 for unreadable or
 * unsupported containers and 280 for key-body decoding errors.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Asn1Codec
{
	internal sealed partial class AsnKeyEncoder
	{
		/// <summary>
		/// A CipherMode value outside the enum's named members, handed to CryptoUtil.SetCipherMode
		/// when an OpenSSH cipher name contains "-ctr".
		/// </summary>
		private const CipherMode CipherModeCtr = (CipherMode)6;

		/// <summary>
		/// Decodes a PKCS#8 private key into key, first decrypting the payload when encrypted is
		/// set. The password-based scheme OID picks the cipher name, hash name, salt, iteration
		/// count and IV for DecryptPemPayload. The key type then comes from the decrypted
		/// PrivateKeyInfo's algorithm OID. Every failure, including the 271 errors raised inside,
		/// is rewrapped once more with code 271 and the "Failed to decode PKCS8 private key: "
		/// prefix.
		/// </summary>
		public static void ImportPkcs8Key(KeyStoreContainer key, byte[] data, bool normalize, bool encrypted, string password)
		{
			BerStream asn = null;
			try
			{
				// The negated flag followed by if (!flag) means the guarded block runs exactly
				// when normalize is true. The same pattern repeats throughout the file.
				bool flag = !normalize;
				if (!flag)
				{
					data = EnsurePositiveInteger(data);
				}
				flag = !encrypted;
				if (!flag)
				{
					// The encrypted container is walked with nested ReadNestedAt calls. Index 0 is
					// the algorithm identifier and its parameters, and the value at index 1 is the
					// ciphertext that replaces data.
					asn = new BerStream(data);
					data = asn.ReadNestedAt(0).ReadValueAt(1);
					// The scheme OID decides between the two branches below. 1.2.840.113549.1.5.13
					// takes the branch that reads separate key-derivation and cipher parameters,
					// and any other OID takes the single-parameter-block list.
					string schemeOid = asn.ReadNestedAt(0).ReadNestedAt(0).ReadOidText();
					BerStream kdfParams = null;
					string cipherName = "";
					byte[] iv = null;
					byte[] salt = null;
					int iterations = 0;
					string hashName = "";
					flag = !schemeOid.Equals("1.2.840.113549.1.5.13");
					if (!flag)
					{
						// text holds the key-derivation OID. It is checked only after the salt,
						// iteration and PRF fields have been read, so a malformed structure fails
						// on navigation before it reaches the 271 "Unsupported PBKDF" error.
						string text = asn.ReadNestedAt(0).ReadNestedAt(0).ReadNestedAt(1).ReadNestedAt(0).ReadOidText();
						kdfParams = asn.ReadNestedAt(0).ReadNestedAt(0).ReadNestedAt(1).ReadNestedAt(0).ReadNestedAt(1);
						salt = kdfParams.ReadContent();
						iterations = kdfParams.ReadInteger();
						// The default PRF stays hmacsha1 unless a third parameter element exists
						// and carries 1.2.840.113549.2.9. A missing element makes ReadNestedAt
						// throw, and the empty catch keeps the default.
						hashName = "hmacsha1";
						try
						{
							flag = !kdfParams.ReadNestedAt(2).ReadOidText().Equals("1.2.840.113549.2.9");
							if (!flag)
							{
								hashName = "hmacsha256";
							}
						}
						catch (Exception)
						{
						}
						// The cipher's algorithm identifier is the second child of the scheme
						// parameters. Its OID selects the cipher name and its content is used as
						// the IV.
						BerStream cipherParams = asn.ReadNestedAt(0).ReadNestedAt(0).ReadNestedAt(1).ReadNestedAt(1);
						cipherName = cipherParams.ReadOidText();
						iv = cipherParams.ReadContent();
						// Both the key-derivation OID and the scheme OID must match here, or the
						// import stops with code 271.
						flag = !text.Equals("1.2.840.113549.1.5.12") || !(schemeOid == "1.2.840.113549.1.5.13");
						if (flag)
						{
							throw new ErrorCodeException(271, "Failed to decode PKCS8 private key: Unsupported PBKDF or PBES2 algorithm.");
						}
						// Only three cipher OIDs are accepted, mapped to the names
						// DecryptPemPayload expects. Any other OID throws 271 and puts the raw OID
						// in the message.
						flag = !cipherName.Equals("1.2.840.113549.3.7");
						if (!flag)
						{
							cipherName = "DES-EDE3-CBC";
						}
						else
						{
							flag = !cipherName.Equals("2.16.840.1.101.3.4.1.2");
							if (!flag)
							{
								cipherName = "AES-128-CBC";
							}
							else
							{
								flag = !cipherName.Equals("2.16.840.1.101.3.4.1.42");
								if (!flag)
								{
									cipherName = "AES-256-CBC";
								}
								else
								{
									string message = ("Failed to decode PKCS8 private key: Unsupported encryption algorithm. (OID: " + cipherName) + ")";
									throw new ErrorCodeException(271, message);
								}
							}
						}
					}
					else
					{
						// The older schemes carry one parameter block holding salt and iteration
						// count. The scheme OID alone fixes both the cipher and the hash, and no
						// IV is read, so iv stays null.
						kdfParams = asn.ReadNestedAt(0).ReadNestedAt(0).ReadNestedAt(1);
						salt = kdfParams.ReadContent();
						iterations = kdfParams.ReadInteger();
						flag = !schemeOid.Equals("1.2.840.113549.1.5.1");
						if (!flag)
						{
							cipherName = "DES-CBC";
							hashName = "MD2";
						}
						else
						{
							flag = !schemeOid.Equals("1.2.840.113549.1.5.4");
							if (!flag)
							{
								cipherName = "RC2-CBC";
								hashName = "MD2";
							}
							else
							{
								flag = !schemeOid.Equals("1.2.840.113549.1.5.3");
								if (!flag)
								{
									cipherName = "DES-CBC";
									hashName = "MD5";
								}
								else
								{
									flag = !schemeOid.Equals("1.2.840.113549.1.5.6");
									if (!flag)
									{
										cipherName = "RC2-CBC";
										hashName = "MD5";
									}
									else
									{
										flag = !schemeOid.Equals("1.2.840.113549.1.5.10");
										if (!flag)
										{
											cipherName = "DES-CBC";
											hashName = "SHA1";
										}
										else
										{
											flag = !schemeOid.Equals("1.2.840.113549.1.5.11");
											if (!flag)
											{
												cipherName = "RC2-CBC";
												hashName = "SHA1";
											}
											else
											{
												string message2 = ("Failed to decode PKCS8 private key: Unsupported pbesType oid: " + schemeOid) + ".";
												throw new ErrorCodeException(271, message2);
											}
										}
									}
								}
							}
						}
					}
					// The false argument and the computed hash name and iteration count are passed
					// straight through. The plaintext replaces data, so the steps below see an
					// unencrypted PrivateKeyInfo.
					data = DecryptPemPayload(data, password, cipherName, salt, false, hashName, iterations, iv);
				}
				// MapOidToKeyType returns 0 for any OID it does not list. ParsePrivateKeyStructure
				// then throws "Unknown key type." (280), which the catch below rewraps as 271.
				int num = MapOidToKeyType(ReadPrivateKeyOid(data));
				ImportPrivateKeyBytes(key, num, data);
			}
			catch (Exception ex)
			{
				throw new ErrorCodeException(271, "Failed to decode PKCS8 private key: " + ErrorCodeException.GetFullMessage(ex));
			}
		}

		/// <summary>
		/// Reads the header-checked binary format: a fixed 32-bit marker, one ignored 32-bit field,
		/// the key-type string, the cipher name and the encrypted blob. The decrypted bytes are
		/// read as a second packet in the field order of each key family.
		/// </summary>
		public static void ImportSshEncryptedKey(KeyStoreContainer key, byte[] data, string password)
		{
			data = EnsurePositiveInteger(data);
			PacketBuffer reader = new PacketBuffer(data);
			// The first 32-bit value must equal this exact constant. Any other value rejects the
			// data with 271 before anything is decrypted.
			bool flag = reader.ReadInt32() != 1064303083;
			if (flag)
			{
				string message = "Cannot open certificate store: Invalid header in \"SSH2 ENCRYPTED PRIVATE\" data.";
				throw new ErrorCodeException(271, message);
			}
			reader.ReadInt32();
			string keyType = reader.ReadString();
			string cipherName = reader.ReadString();
			data = reader.ReadBlob();
			// A null salt and true are passed here. Exceptions from decryption are not caught in
			// this method and propagate unchanged.
			data = DecryptPrivateKey(data, password, cipherName, null, true);
			// The type string is lower-cased with the invariant culture, so the ordinal prefix
			// checks below match regardless of input case.
			keyType = keyType.ToLower(CultureInfo.InvariantCulture);
			PacketBuffer keyReader = new PacketBuffer(data);
			// The key families are chosen by prefix, in the order RSA, DSA, EC. The first 32-bit
			// value in the decrypted body is skipped, and DSA and EC skip a second one.
			flag = !keyType.StartsWith("if-modn{sign{rsa", StringComparison.Ordinal);
			if (!flag)
			{
				try
				{
					// Inside each family's try block, any read failure is reported as code 280
					// with the incorrect-password text, because a wrong password leaves unreadable
					// plaintext.
					key.KeyType = 1;
					keyReader.ReadInt32();
					key.RsaParameters.Exponent = keyReader.ReadBitField();
					key.RsaParameters.D = keyReader.ReadBitField();
					key.RsaParameters.Modulus = keyReader.ReadBitField();
					key.RsaParameters.InverseQ = keyReader.ReadBitField();
					key.RsaParameters.Q = keyReader.ReadBitField();
					key.RsaParameters.P = keyReader.ReadBitField();
				}
				catch (Exception)
				{
					string text = "Error decoding key: Password was incorrect.";
					throw new ErrorCodeException(280, text);
				}
			}
			else
			{
				flag = !keyType.StartsWith("dl-modp{sign{dsa", StringComparison.Ordinal);
				if (!flag)
				{
					try
					{
						key.KeyType = 2;
						keyReader.ReadInt32();
						keyReader.ReadInt32();
						key.DsaParameters.P = keyReader.ReadBitField();
						key.DsaParameters.G = keyReader.ReadBitField();
						key.DsaParameters.Q = keyReader.ReadBitField();
						key.DsaParameters.Y = keyReader.ReadBitField();
						key.DsaParameters.X = keyReader.ReadBitField();
					}
					catch (Exception)
					{
						string message2 = "Error decoding key: Password was incorrect.";
						throw new ErrorCodeException(280, message2);
					}
				}
				else
				{
					flag = !keyType.StartsWith("ec-modp", StringComparison.Ordinal);
					if (!flag)
					{
						try
						{
							key.KeyType = 3;
							keyReader.ReadInt32();
							keyReader.ReadInt32();
							key.EcParameters.AlgorithmId = EcKeyData.GetCurveId(keyReader.ReadString());
							// NormalizeLength fits the secret to the curve's byte length from
							// GetKeyByteLength. The curve must therefore be set on the line above
							// first, and DerivePublicKey then runs on that secret.
							key.EcParameters.SecretKey = CurveKeyPair.NormalizeLength(keyReader.ReadBitField(), key.EcParameters.GetKeyByteLength());
							key.EcParameters.DerivePublicKey();
						}
						catch (Exception)
						{
							string message3 = "Error decoding key: Password was incorrect.";
							throw new ErrorCodeException(280, message3);
						}
					}
					else
					{
						// A type string matching none of the three prefixes is rejected with 280,
						// after decryption has already run.
						string message4 = "Unsupported key type.";
						throw new ErrorCodeException(280, message4);
					}
				}
			}
		}

		/// <summary>
		/// Parses a one-line SSH public key of the form "type base64 [comment]" and passes the
		/// decoded base64 to ImportSshPublicKeyBlob. Only the eight listed prefixes, each followed
		/// by a space, get past the first check.
		/// </summary>
		public static void ImportSshPublicKeyLine(KeyStoreContainer key, string line)
		{
			// Trimming first lets leading whitespace pass the prefix check and stops a trailing
			// newline from being read as a comment.
			line = line.Trim();
			bool flag = !line.StartsWith("ssh-rsa ", StringComparison.Ordinal) && !line.StartsWith("ssh-dsa ", StringComparison.Ordinal) && !line.StartsWith("ssh-dss ", StringComparison.Ordinal) && !line.StartsWith("ssh-ed25519 ", StringComparison.Ordinal) && !line.StartsWith("ssh-ed448 ", StringComparison.Ordinal) && !line.StartsWith("ecdsa-sha2-nistp256 ", StringComparison.Ordinal) && !line.StartsWith("ecdsa-sha2-nistp384 ", StringComparison.Ordinal) && !line.StartsWith("ecdsa-sha2-nistp521 ", StringComparison.Ordinal);
			if (flag)
			{
				string message = "Cannot open certificate store: Unrecognized SSH public key algorithm.";
				throw new ErrorCodeException(271, message);
			}
			else
			{
				// For "ssh-rsa AAAB mykey", the first space is at 7, so start is 8, and the second
				// space is at 12, so the comment "mykey" is stored under the "Comment" attribute.
				int num = line.IndexOf(' ');
				int start = num + 1;
				num = line.IndexOf(' ', start);
				// IndexOf returns -1 when there is no second space, so num > 0 is false. In that
				// case no comment is stored and the segment runs to the end of the line.
				flag = num > 0 && TextUtil.l(line, num + 1, line.Length).Trim().Length > 0;
				if (flag)
				{
					NetworkHelper.SetDictionaryValue(key.Attributes, "Comment", TextUtil.l(line, num + 1, line.Length).Trim());
				}
				line = TextUtil.l(line, start, (num > 0) ? num : line.Length);
				// The blob carries its own type string, and that string decides how the blob is
				// parsed, not the line's prefix. Accepted prefixes such as "ssh-ed448 " or
				// "ssh-dsa " still fail there unless the blob names a type it handles.
				AsnKeyEncoder.ImportSshPublicKeyBlob(key, TextUtil.kH(line));
			}
		}

		/// <summary>
		/// Reads an SSH wire-format public key: a type string followed by that type's fields in SSH
		/// order. For RSA the order is exponent then modulus, and for DSA it is p, q, g, y.
		/// </summary>
		public static void ImportSshPublicKeyBlob(KeyStoreContainer key, byte[] data)
		{
			data = EnsurePositiveInteger(data);
			PacketBuffer reader = new PacketBuffer(data);
			string text = "";
			try
			{
				// If even the leading type string cannot be read, the data is rejected with 271.
				// The original exception is kept as the inner cause.
				text = reader.ReadString();
			}
			catch (ErrorCodeException ex)
			{
				string message = "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.";
				throw new ErrorCodeException(ex, 271, message);
			}
			bool flag = TextUtil.W(text, "ssh-rsa");
			if (flag)
			{
				try
				{
					key.KeyType = 1;
					key.RsaParameters.Exponent = reader.ReadBlob();
					key.RsaParameters.Modulus = reader.ReadBlob();
				}
				catch (Exception)
				{
					string message2 = "Error decoding key: Password was incorrect.";
					throw new ErrorCodeException(280, message2);
				}
			}
			else
			{
				flag = TextUtil.W(text, "ssh-dss");
				if (flag)
				{
					try
					{
						key.KeyType = 2;
						key.DsaParameters.P = reader.ReadBlob();
						key.DsaParameters.Q = reader.ReadBlob();
						key.DsaParameters.G = reader.ReadBlob();
						key.DsaParameters.Y = reader.ReadBlob();
					}
					catch (Exception)
					{
						string message3 = "Error decoding key: Password was incorrect.";
						throw new ErrorCodeException(280, message3);
					}
				}
				else
				{
					flag = text.StartsWith("ecdsa-sha2-", StringComparison.Ordinal);
					if (flag)
					{
						try
						{
							key.KeyType = 3;
							key.EcParameters.AlgorithmId = EcKeyData.GetCurveId(reader.ReadString());
							// For ECDSA the curve name string comes first and is mapped to a curve
							// id. The point blob is then handed to ImportSignature.
							key.EcParameters.ImportSignature(reader.ReadBlob());
						}
						catch (Exception)
						{
							string text2 = "Error decoding key: Password was incorrect.";
							throw new ErrorCodeException(280, text2);
						}
					}
					else
					{
						flag = TextUtil.W(text, "ssh-ed25519");
						if (flag)
						{
							// Ed25519 is stored as AlgorithmId 3 with only a public key.
							// PrivateKey is cleared so that no earlier private value stays
							// attached to this public-only key.
							key.KeyType = 4;
							key.EdParameters.AlgorithmId = 3;
							key.EdParameters.PublicKey = reader.ReadBlob();
							key.EdParameters.PrivateKey = null;
						}
						else
						{
							string text3 = "Cannot open certificate store: Unrecognized SSH public key algorithm.";
							throw new ErrorCodeException(271, text3);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the openssh-key-v1 format. It checks the magic string, reads the cipher and KDF
		/// settings, skips the unencrypted public key copy, decrypts the private section when the
		/// KDF is bcrypt, and then reads the private fields for the key type found there. Private
		/// types it does not recognise leave key untouched and raise no error.
		/// </summary>
		public static void ImportOpenSshKey(KeyStoreContainer key, byte[] data, string password)
		{
			// With the "none" KDF these defaults stay as they are: an empty salt, 0 rounds, a
			// 32-byte key buffer unless the cipher is aes128, and a 16-byte IV buffer.
			byte[] salt = new byte[0];
			byte[] cipherKey = new byte[32];
			byte[] cipherIv = new byte[16];
			int rounds = 0;
			PacketBuffer reader;
			try
			{
				reader = new PacketBuffer(data);
				string magic = reader.ReadCString();
				bool flag = TextUtil.W(magic, "openssh-key-v1");
				if (!flag)
				{
					throw new ErrorCodeException("Error decoding MAGIC.");
				}
				string cipherName = reader.ReadString().ToLower(CultureInfo.InvariantCulture);
				// The key buffer is 16 bytes for names starting with "aes128" and 32 bytes
				// otherwise. DeriveBcryptKey fills it together with the IV buffer.
				cipherKey = new byte[cipherName.StartsWith("aes128", StringComparison.Ordinal) ? 16 : 32];
				string kdfName = reader.ReadString();
				// With "none", the KDF options field is a single string that is read and
				// discarded. Otherwise the code reads an option length, then the salt blob, then
				// the round count.
				flag = !TextUtil.W(kdfName, "none");
				if (!flag)
				{
					reader.ReadString();
				}
				else
				{
					reader.ReadInt32();
					salt = reader.ReadBlob();
					rounds = reader.ReadInt32();
				}
				// The two 32-bit values skipped here come before the embedded public key's type
				// string.
				reader.ReadInt32();
				reader.ReadInt32();
				// Called for every KDF name, including "none", before the public section is read.
				// The derived key and IV are only used further down when the KDF is bcrypt.
				CertificateStore2.DeriveBcryptKey(password, kdfName, salt, rounds, cipherKey, cipherIv);
				// The public key copy is skipped field by field according to its type. For a type
				// not listed, nothing is skipped before the encrypted length is read.
				string publicType = reader.ReadString();
				flag = !TextUtil.W(publicType, "ssh-rsa");
				if (!flag)
				{
					reader.ReadBlob();
					reader.ReadBlob();
				}
				else
				{
					flag = !TextUtil.W(publicType, "ssh-dss");
					if (!flag)
					{
						reader.ReadBlob();
						reader.ReadBlob();
						reader.ReadBlob();
						reader.ReadBlob();
					}
					else
					{
						flag = !publicType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal);
						if (!flag)
						{
							reader.ReadString();
							reader.ReadBlob();
						}
						else
						{
							flag = !TextUtil.W(publicType, "ssh-ed25519") && !TextUtil.W(publicType, "ssh-ed448");
							if (!flag)
							{
								reader.ReadBlob();
							}
						}
					}
				}
				// The private section's byte length. It bounds both ReadBytes and the
				// TransformFinalBlock call.
				int encryptedLength = reader.ReadInt32();
				// Only bcrypt triggers decryption. Any other KDF name goes on to read the private
				// fields directly from the current position.
				flag = !TextUtil.W(kdfName, "bcrypt");
				if (!flag)
				{
					SymmetricAlgorithm aes = null;
					flag = cipherName.StartsWith("aes", StringComparison.Ordinal);
					if (!flag)
					{
						throw new ErrorCodeException("Unsupported cipher name: " + cipherName);
					}
					try
					{
						aes = CryptoUtil.CreateSymmetricAlgorithm("aes");
					}
					catch (Exception ex)
					{
						throw new ErrorCodeException(271, ErrorCodeException.GetFullMessage(ex));
					}
					// The mode comes from a "-cbc" or "-ctr" part after position 0 of the name,
					// for example "aes256-ctr". A name with neither is rejected before any
					// decryption.
					flag = (cipherName.IndexOf("-cbc", StringComparison.Ordinal) > 0);
					if (flag)
					{
						CryptoUtil.SetCipherMode(aes, CipherMode.CBC);
					}
					else
					{
						flag = (cipherName.IndexOf("-ctr", StringComparison.Ordinal) > 0);
						if (!flag)
						{
							throw new ErrorCodeException("Unsupported cipher name: " + cipherName);
						}
						CryptoUtil.SetCipherMode(aes, CipherModeCtr);
					}
					// No padding is removed, so the plaintext keeps its full encrypted length,
					// trailing bytes included.
					CryptoUtil.SetPaddingMode(aes, PaddingMode.None);
					ICryptoTransform cryptoTransform = aes.CreateDecryptor(cipherKey, cipherIv);
					byte[] plain = cryptoTransform.TransformFinalBlock(reader.ReadBytes(encryptedLength), 0, encryptedLength);
					// The reader is moved onto the plaintext so the private-field reads below
					// continue from its first byte.
					reader.Reset();
					reader.SetSegment(plain, 0, plain.Length);
				}
				// Two leading 32-bit values in the private section are skipped without being
				// compared.
				reader.ReadInt32();
				reader.ReadInt32();
				string privateType = reader.ReadString();
				flag = !TextUtil.W(privateType, "ssh-rsa");
				if (!flag)
				{
					key.KeyType = 1;
					// OpenSSH stores RSA private fields in the order n, e, d, iqmp, p, q, which is
					// why InverseQ is set before P and Q.
					key.RsaParameters.Modulus = reader.ReadBlob();
					key.RsaParameters.Exponent = reader.ReadBlob();
					key.RsaParameters.D = reader.ReadBlob();
					key.RsaParameters.InverseQ = reader.ReadBlob();
					key.RsaParameters.P = reader.ReadBlob();
					key.RsaParameters.Q = reader.ReadBlob();
				}
				else
				{
					flag = !TextUtil.W(privateType, "ssh-dss");
					if (!flag)
					{
						key.KeyType = 2;
						key.DsaParameters.P = reader.ReadBlob();
						key.DsaParameters.Q = reader.ReadBlob();
						key.DsaParameters.G = reader.ReadBlob();
						key.DsaParameters.Y = reader.ReadBlob();
						key.DsaParameters.X = reader.ReadBlob();
					}
					else
					{
						flag = !privateType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal);
						if (!flag)
						{
							key.KeyType = 3;
							key.EcParameters.AlgorithmId = EcKeyData.GetCurveId(reader.ReadString());
							key.EcParameters.ImportSignature(reader.ReadBlob());
							key.EcParameters.SecretKey = CurveKeyPair.NormalizeLength(reader.ReadBlob(), key.EcParameters.GetKeyByteLength());
						}
						else
						{
							flag = !TextUtil.W(privateType, "ssh-ed25519");
							if (!flag)
							{
								// For Ed keys the private blob is split in half and only the first
								// half is kept as the private key. A 64-byte blob, for example,
								// yields a 32-byte private key. The trailing comment goes under
								// the lower-case "comment" attribute.
								byte[] publicKey = reader.ReadBlob();
								byte[] privateKeyData = reader.ReadBlob();
								string comment = reader.ReadString();
								byte[] privateKey = new byte[privateKeyData.Length / 2];
								ArrayCopier.Y(privateKeyData, 0, privateKey, 0, privateKey.Length);
								key.KeyType = 4;
								key.EdParameters.AlgorithmId = 3;
								key.EdParameters.PrivateKey = privateKey;
								key.EdParameters.PublicKey = publicKey;
								NetworkHelper.SetDictionaryValue(key.Attributes, "comment", comment);
							}
							else
							{
								// ssh-ed448 is handled like Ed25519 except that it is stored as
								// AlgorithmId 4.
								flag = !TextUtil.W(privateType, "ssh-ed448");
								if (!flag)
								{
									byte[] publicKey = reader.ReadBlob();
									byte[] privateKeyData = reader.ReadBlob();
									string comment = reader.ReadString();
									byte[] privateKey = new byte[privateKeyData.Length / 2];
									ArrayCopier.Y(privateKeyData, 0, privateKey, 0, privateKey.Length);
									key.KeyType = 4;
									key.EdParameters.AlgorithmId = 4;
									key.EdParameters.PrivateKey = privateKey;
									key.EdParameters.PublicKey = publicKey;
									NetworkHelper.SetDictionaryValue(key.Attributes, "comment", comment);
								}
							}
						}
					}
				}
			}
			catch (ErrorCodeException)
			{
				// ErrorCodeExceptions keep their original code and message. Every other exception
				// is wrapped as 271 with the OpenSSH prefix.
				throw;
			}
			catch (CryptographicException ex2)
			{
				string text2 = "Failed to decode OpenSSH private key: " + ErrorCodeException.GetFullMessage(ex2);
				throw new ErrorCodeException(271, text2);
			}
			catch (Exception ex3)
			{
				string text2 = "Failed to decode OpenSSH private key: " + ErrorCodeException.GetFullMessage(ex3);
				throw new ErrorCodeException(271, text2);
			}
		}

		/// <summary>
		/// Imports a PEM public key. The header text selects one of three bare formats or a generic
		/// SubjectPublicKeyInfo ("PUBLIC KEY"), and the ASN.1 body is then read to fill the
		/// matching parameters. Format and OID errors are thrown before the parse as 271. Errors
		/// during the parse are gathered and rethrown as 280.
		/// </summary>
		public static void ImportPemPublicKey(KeyStoreContainer key, string pem)
		{
			byte[] der = null;
			bool isPkcs8 = false;
			// The specific labels are tested first because the generic "PUBLIC KEY" substring also
			// appears inside every one of them.
			bool flag = pem.Contains("RSA PUBLIC");
			if (flag)
			{
				der = TextUtil.C(TextUtil.kH(pem), "RSA PUBLIC KEY");
				key.KeyType = 1;
			}
			else
			{
				flag = pem.Contains("DSA PUBLIC");
				if (flag)
				{
					der = TextUtil.C(TextUtil.kH(pem), "DSA PUBLIC KEY");
					key.KeyType = 2;
				}
				else
				{
					flag = pem.Contains("EC PUBLIC");
					if (flag)
					{
						der = TextUtil.C(TextUtil.kH(pem), "EC PUBLIC KEY");
						key.KeyType = 3;
					}
					else
					{
						flag = pem.Contains("PUBLIC KEY");
						if (!flag)
						{
							throw new ErrorCodeException(271, "Unknown key format.");
						}
						isPkcs8 = true;
						der = TextUtil.C(TextUtil.kH(pem), "PUBLIC KEY");
						// For the generic label, the algorithm OID in the first sequence sets the
						// key type. The four Edwards and Montgomery curve OIDs all map to type 4.
						string oid = AsnKeyEncoder.ReadPublicKeyOid(der);
						flag = oid.Equals("1.2.840.113549.1.1.1");
						if (flag)
						{
							key.KeyType = 1;
						}
						else
						{
							flag = oid.Equals("1.2.840.10040.4.1");
							if (flag)
							{
								key.KeyType = 2;
							}
							else
							{
								flag = oid.Equals("1.2.840.10045.2.1");
								if (flag)
								{
									key.KeyType = 3;
								}
								else
								{
									flag = (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113") || oid.Equals("1.3.101.110") || oid.Equals("1.3.101.111"));
									if (!flag)
									{
										string message = "Unknown algorithm OID: " + oid;
										throw new ErrorCodeException(271, message);
									}
									key.KeyType = 4;
								}
							}
						}
					}
				}
			}
			// Any exception in the parse below is turned into its full message text here.
			// TextUtil.ky then decides whether that text leads to the 280 error.
			string error = "";
			try
			{
				BerStream asn = new BerStream(der);
				asn.ParseTree();
				flag = (key.KeyType == 1);
				if (flag)
				{
					flag = isPkcs8;
					if (flag)
					{
						if (!"1.2.840.113549.1.1.1".Equals(AsnKeyEncoder.ReadPublicKeyOid(der))) throw new Exception("Invalid PKCS8 RSA key data.");
						// In the wrapped form the key sits in the BIT STRING at child 1. Its
						// content is parsed again as its own ASN.1 tree holding modulus and
						// exponent.
						asn = new BerStream(asn.GetChild(1).ReadBitString());
						asn.ParseTree();
						key.RsaParameters.Modulus = asn.GetChild(0).ReadContent();
						key.RsaParameters.Exponent = asn.GetChild(1).ReadContent();
					}
					else
					{
						key.RsaParameters.Modulus = asn.GetChild(0).ReadContent();
						key.RsaParameters.Exponent = asn.GetChild(1).ReadContent();
					}
				}
				else
				{
					flag = (key.KeyType == 2);
					if (flag)
					{
						flag = isPkcs8;
						if (flag)
						{
							if (!"1.2.840.10040.4.1".Equals(AsnKeyEncoder.ReadPublicKeyOid(der))) throw new Exception("Invalid PKCS8 DSA key data");
							// The DSA domain parameters p, q and g come from the algorithm
							// identifier's parameter sequence. Y alone comes from the BIT STRING.
							key.DsaParameters.P = asn.GetChild(0).GetChild(1).GetChild(0).ReadContent();
							key.DsaParameters.Q = asn.GetChild(0).GetChild(1).GetChild(1).ReadContent();
							key.DsaParameters.G = asn.GetChild(0).GetChild(1).GetChild(2).ReadContent();
							asn = new BerStream(asn.GetChild(1).ReadBitString());
							asn.ParseTree();
							key.DsaParameters.Y = asn.ReadContent();
						}
						else
						{
							key.DsaParameters.P = asn.GetChild(0).ReadContent();
							key.DsaParameters.Q = asn.GetChild(1).ReadContent();
							key.DsaParameters.G = asn.GetChild(2).ReadContent();
							key.DsaParameters.Y = asn.GetChild(3).ReadContent();
						}
					}
					else
					{
						flag = (key.KeyType == 3);
						if (flag)
						{
							// The EC branch always expects the SubjectPublicKeyInfo layout and
							// checks its OID, even when the header said "EC PUBLIC KEY".
							if (!"1.2.840.10045.2.1".Equals(AsnKeyEncoder.ReadPublicKeyOid(der))) throw new Exception("Invalid PKCS8 ECC key data");
							// Tag 48 (a SEQUENCE) means explicit curve parameters, which are
							// decoded and matched to a curve id. Any other tag is read as a
							// named-curve OID.
							flag = (asn.GetChild(0).GetChild(1).GetTag() == 48);
							if (flag)
							{
								EcDomainParameters curveParams = AsnKeyEncoder.DecodeEcKeyBlob(asn.GetChild(0).GetChild(1).ReadContent());
								key.EcParameters.AlgorithmId = EcKeyData.GetCurveIdFromParameters(curveParams);
							}
							else
							{
								key.EcParameters.SetAlgorithmOid(asn.GetChild(0).GetChild(1).ReadOidText());
							}
							key.EcParameters.ImportSignature(asn.GetChild(1).ReadBitString());
						}
						else
						{
							flag = (key.KeyType == 4);
							if (flag)
							{
								// For Edwards and Montgomery keys the OID itself fixes the
								// algorithm, and the BIT STRING holds the raw public key.
								key.EdParameters.SetAlgorithmOid(asn.GetChild(0).GetChild(0).ReadOidText());
								key.EdParameters.PublicKey = asn.GetChild(1).ReadBitString();
							}
							else
							{
								throw new ErrorCodeException(280, "Unknown key type.");
							}
						}
					}
				}
			}
			catch (Exception ex2)
			{
				error = ErrorCodeException.GetFullMessage(ex2);
			}
			flag = TextUtil.ky(error);
			if (!flag)
			{
				throw new ErrorCodeException(280, "Error decoding key: " + error);
			}
		}

		/// <summary>
		/// Imports a PEM private key. The header checks follow the same order as the public-key
		/// importer, to work out the key type and whether the body is a PKCS#8 wrapper.
		/// ParsePrivateKeyStructure then does the actual parsing.
		/// </summary>
		public static void ImportPemPrivateKey(KeyStoreContainer key, string pem)
		{
			byte[] der = null;
			bool isPkcs8 = false;
			bool flag = pem.Contains("RSA PRIVATE");
			if (flag)
			{
				der = TextUtil.C(TextUtil.kH(pem), "RSA PRIVATE KEY");
				key.KeyType = 1;
			}
			else
			{
				flag = pem.Contains("DSA PRIVATE");
				if (flag)
				{
					der = TextUtil.C(TextUtil.kH(pem), "DSA PRIVATE KEY");
					key.KeyType = 2;
				}
				else
				{
					flag = pem.Contains("EC PRIVATE");
					if (flag)
					{
						der = TextUtil.C(TextUtil.kH(pem), "EC PRIVATE KEY");
						key.KeyType = 3;
					}
					else
					{
						flag = pem.Contains("PRIVATE KEY");
						if (!flag)
						{
							throw new ErrorCodeException(271, "Unknown key format.");
						}
						isPkcs8 = true;
						der = TextUtil.C(TextUtil.kH(pem), "PRIVATE KEY");
						string oid = AsnKeyEncoder.ReadPrivateKeyOid(der);
						flag = oid.Equals("1.2.840.113549.1.1.1");
						if (flag)
						{
							key.KeyType = 1;
						}
						else
						{
							flag = oid.Equals("1.2.840.10040.4.1");
							if (flag)
							{
								key.KeyType = 2;
							}
							else
							{
								flag = oid.Equals("1.2.840.10045.2.1");
								if (flag)
								{
									key.KeyType = 3;
								}
								else
								{
									// The two Montgomery-curve OIDs here come from CurveKeyPair
									// constants, unlike the literals used in the public-key
									// importer.
									flag = (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113") || oid.Equals(CurveKeyPair.OidX25519) || oid.Equals(CurveKeyPair.OidX448));
									if (!flag)
									{
										string message = "Unknown algorithm OID: " + oid;
										throw new ErrorCodeException(271, message);
									}
									key.KeyType = 4;
								}
							}
						}
					}
				}
			}
			AsnKeyEncoder.ParsePrivateKeyStructure(key, der, isPkcs8);
		}

		/// <summary>
		/// Sets the type supplied by the caller. The body is treated as PKCS#8 whenever
		/// ReadPrivateKeyOid finds an algorithm OID, that is, a version INTEGER followed by a
		/// SEQUENCE that starts with an OID.
		/// </summary>
		public static void ImportPrivateKeyBytes(KeyStoreContainer key, int keyType, byte[] data)
		{
			key.KeyType = keyType;
			AsnKeyEncoder.ParsePrivateKeyStructure(key, data, AsnKeyEncoder.ReadPrivateKeyOid(data) != "");
		}

		/// <summary>
		/// Fills the key's parameter set for its current KeyType from either a PKCS#8
		/// PrivateKeyInfo or a bare per-algorithm structure. Every internal error is gathered and
		/// rethrown as code 280 with the "Error decoding key: " prefix, so the caller must set
		/// KeyType beforehand.
		/// </summary>
		private static void ParsePrivateKeyStructure(KeyStoreContainer key, byte[] data, bool isPkcs8)
		{
			string text = "";
			try
			{
				BerStream asn = new BerStream(data);
				asn.ParseTree();
				bool flag = (key.KeyType == 1);
				if (flag)
				{
					flag = isPkcs8;
					if (flag)
					{
						if (!"1.2.840.113549.1.1.1".Equals(AsnKeyEncoder.ReadPrivateKeyOid(data))) throw new Exception("Invalid PKCS8 RSA key data");
						// In PKCS#8 the algorithm-specific key is the OCTET STRING at child 2. It
						// is parsed again, and child 0 of the inner sequence, the version, is
						// skipped.
						asn = new BerStream(asn.GetChild(2).ReadContent());
						asn.ParseTree();
						key.RsaParameters.Modulus = asn.GetChild(1).ReadContent();
						key.RsaParameters.Exponent = asn.GetChild(2).ReadContent();
						key.RsaParameters.D = asn.GetChild(3).ReadContent();
						key.RsaParameters.P = asn.GetChild(4).ReadContent();
						key.RsaParameters.Q = asn.GetChild(5).ReadContent();
						key.RsaParameters.DP = asn.GetChild(6).ReadContent();
						key.RsaParameters.DQ = asn.GetChild(7).ReadContent();
						key.RsaParameters.InverseQ = asn.GetChild(8).ReadContent();
					}
					else
					{
						// The bare RSA structure uses the same indices, with the version at child
						// 0 and modulus through InverseQ at children 1 to 8.
						key.RsaParameters.Modulus = asn.GetChild(1).ReadContent();
						key.RsaParameters.Exponent = asn.GetChild(2).ReadContent();
						key.RsaParameters.D = asn.GetChild(3).ReadContent();
						key.RsaParameters.P = asn.GetChild(4).ReadContent();
						key.RsaParameters.Q = asn.GetChild(5).ReadContent();
						key.RsaParameters.DP = asn.GetChild(6).ReadContent();
						key.RsaParameters.DQ = asn.GetChild(7).ReadContent();
						key.RsaParameters.InverseQ = asn.GetChild(8).ReadContent();
					}
				}
				else
				{
					flag = (key.KeyType == 2);
					if (flag)
					{
						flag = isPkcs8;
						if (flag)
						{
							if (!"1.2.840.10040.4.1".Equals(AsnKeyEncoder.ReadPrivateKeyOid(data))) throw new Exception("Invalid PKCS8 DSA key data");
							// The DSA PKCS#8 branch takes p, q and g from the algorithm parameters
							// and X from the inner OCTET STRING. Y is not set on this path.
							key.DsaParameters.P = asn.GetChild(1).GetChild(1).GetChild(0).ReadContent();
							key.DsaParameters.Q = asn.GetChild(1).GetChild(1).GetChild(1).ReadContent();
							key.DsaParameters.G = asn.GetChild(1).GetChild(1).GetChild(2).ReadContent();
							asn = new BerStream(asn.GetChild(2).ReadContent());
							asn.ParseTree();
							key.DsaParameters.X = asn.ReadContent();
						}
						else
						{
							// The bare DSA structure has the version at child 0, followed by p, q,
							// g, y and x.
							key.DsaParameters.P = asn.GetChild(1).ReadContent();
							key.DsaParameters.Q = asn.GetChild(2).ReadContent();
							key.DsaParameters.G = asn.GetChild(3).ReadContent();
							key.DsaParameters.Y = asn.GetChild(4).ReadContent();
							key.DsaParameters.X = asn.GetChild(5).ReadContent();
						}
					}
					else
					{
						flag = (key.KeyType == 3);
						if (flag)
						{
							flag = isPkcs8;
							if (flag)
							{
								if (!"1.2.840.10045.2.1".Equals(AsnKeyEncoder.ReadPrivateKeyOid(data))) throw new Exception("Invalid PKCS8 ECC key data");
								flag = (asn.GetChild(1).GetChild(1).GetTag() == 48);
								if (flag)
								{
									EcDomainParameters curveParams = AsnKeyEncoder.DecodeEcKeyBlob(asn.GetChild(1).GetChild(1).ReadContent());
									key.EcParameters.AlgorithmId = EcKeyData.GetCurveIdFromParameters(curveParams);
								}
								else
								{
									key.EcParameters.SetAlgorithmOid(asn.GetChild(1).GetChild(1).ReadOidText());
								}
								// For PKCS#8 EC the curve is set from the outer algorithm
								// identifier. asn is then replaced by the inner EC private key, so
								// the reads below work on both layouts.
								asn = asn.GetChild(2).ReadNested();
								asn.ParseTree();
							}
							// The secret scalar is child 1 in both layouts. Curve parameters and a
							// public key may follow as optional tagged children.
							key.EcParameters.SecretKey = asn.GetChild(1).ReadContent();
							BerStream curveNode = null;
							BerStream publicKeyNode = null;
							// With four children both optional parts are present. With three, the
							// low tag bits tell them apart: for example, 0xA0 gives a curve node
							// and 0xA1 gives a public-key node.
							flag = (asn.GetChildCount() == 4);
							if (flag)
							{
								curveNode = asn.GetChild(2).GetChild(0);
								publicKeyNode = asn.GetChild(3).GetChild(0);
							}
							else
							{
								flag = (asn.GetChildCount() == 3);
								if (flag)
								{
									flag = ((asn.GetChild(2).GetTag() & 32) == 32 && (asn.GetChild(2).GetTag() & 15) == 0);
									if (flag)
									{
										curveNode = asn.GetChild(2).GetChild(0);
									}
									flag = ((asn.GetChild(2).GetTag() & 32) == 32 && (asn.GetChild(2).GetTag() & 15) == 1);
									if (flag)
									{
										publicKeyNode = asn.GetChild(2).GetChild(0);
									}
								}
							}
							flag = (curveNode != null);
							if (flag)
							{
								// Tag bit 16 separates explicit parameters from a named curve. For
								// example, 0x30 & 16 is 16, so the parameters are decoded, while
								// 0x06 & 16 is 0, so the node is read as an OID.
								flag = ((curveNode.GetTag() & 16) == 16);
								if (flag)
								{
									EcDomainParameters curveParams = AsnKeyEncoder.DecodeEcKeyBlob(curveNode.ReadContent());
									key.EcParameters.AlgorithmId = EcKeyData.GetCurveIdFromParameters(curveParams);
								}
								else
								{
									key.EcParameters.SetAlgorithmOid(curveNode.ReadOidText());
								}
							}
							flag = (publicKeyNode != null);
							if (flag)
							{
								key.EcParameters.ImportSignature(publicKeyNode.ReadBitString());
							}
						}
						else
						{
							flag = (key.KeyType == 4);
							if (flag)
							{
								key.EdParameters.SetAlgorithmOid(asn.GetChild(1).GetChild(0).ReadOidText());
								// The Edwards private key is an OCTET STRING nested inside the
								// outer OCTET STRING, so it is parsed once more before being read.
								BerStream privateKeyNode = new BerStream(asn.GetChild(2).ReadContent());
								privateKeyNode.ParseChildren();
								key.EdParameters.PrivateKey = privateKeyNode.ReadContent();
								// Optional trailing children start at index 3. Constructed ones
								// are skipped, and a primitive tag with bits 0x81 set, such as
								// 0x81 itself, holds the public key.
								for (int j = 3; j < asn.GetChildCount(); j++)
								{
									flag = ((asn.GetChild(j).GetTag() & 32) == 32);
									if (!flag)
									{
										flag = ((asn.GetChild(j).GetTag() & 129) == 129);
										if (flag)
										{
											key.EdParameters.PublicKey = asn.GetChild(j).ReadContent();
										}
									}
								}
								// Called even when a public key was read above, so the stored
								// public key is finally whatever DerivePublicKey produces.
								key.EdParameters.DerivePublicKey();
							}
							else
							{
								throw new ErrorCodeException(280, "Unknown key type.");
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				text = ErrorCodeException.GetFullMessage(ex);
			}
			bool failed = !TextUtil.ky(text);
			if (failed)
			{
				throw new ErrorCodeException(280, "Error decoding key: " + text);
			}
		}

		/// <summary>
		/// Creates a fresh KeyStoreContainer holding a newly generated key. RSA and DSA take their
		/// size from keySize. ECDSA and Ed names pick a curve id instead, and keySize is not used
		/// for them.
		/// </summary>
		public static KeyStoreContainer GenerateKeyByAlgorithm(string algorithm, int keySize)
		{
			KeyStoreContainer result = new KeyStoreContainer();
			bool flag = !TextUtil.W(algorithm, "RSA");
			AsymmetricAlgorithm asymmetricAlgorithm;
			RSAParameters rsaParameters;
			if (!flag)
			{
				asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm("RSA");
				CryptoUtil.SetAsymmetricKeySize(asymmetricAlgorithm, keySize);
				rsaParameters = (RSAParameters)CryptoUtil.ExportAsymmetricParameters(asymmetricAlgorithm, true);
				result.KeyType = 1;
				result.RsaParameters = rsaParameters;
			}
			else
			{
				flag = !TextUtil.W(algorithm, "DSA");
				if (!flag)
				{
					asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm("DSA");
					CryptoUtil.SetAsymmetricKeySize(asymmetricAlgorithm, keySize);
					DSAParameters dsaParameters = (DSAParameters)CryptoUtil.ExportAsymmetricParameters(asymmetricAlgorithm, true);
					result.KeyType = 2;
					result.DsaParameters = dsaParameters;
				}
				else
				{
					// The family is recognised by an upper-cased prefix. The exact curve is then
					// found by comparing the full name against each listed option, and any other
					// name throws CryptographicException.
					flag = algorithm.ToUpper(CultureInfo.InvariantCulture).StartsWith("ECDSA", StringComparison.Ordinal);
					if (flag)
					{
						int num;
						flag = TextUtil.W(algorithm, "ECDSA_P256");
						if (flag)
						{
							num = 0;
						}
						else
						{
							flag = TextUtil.W(algorithm, "ECDSA_P384");
							if (flag)
							{
								num = 1;
							}
							else
							{
								flag = TextUtil.W(algorithm, "ECDSA_P521");
								if (flag)
								{
									num = 2;
								}
								else
								{
									flag = TextUtil.W(algorithm, "ECDSA_secp256k1");
									if (flag)
									{
										num = 10;
									}
									else
									{
										flag = TextUtil.W(algorithm, "ECDSA_secp224k1");
										if (flag)
										{
											num = 9;
										}
										else
										{
											flag = TextUtil.W(algorithm, "ECDSA_secp192k1");
											if (flag)
											{
												num = 8;
											}
											else
											{
												flag = TextUtil.W(algorithm, "ECDSA_secp160k1");
												if (flag)
												{
													num = 7;
												}
												else
												{
													throw new CryptographicException("Unsupported public key algorithm.");
												}
											}
										}
									}
								}
							}
						}
						// ECDSA and Edwards generation both create the "ECDSA" algorithm. Only the
						// id passed to h differs, for example 3 for Ed25519 and 4 for Ed448, the
						// same AlgorithmId values the SSH importers assign.
						asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm("ECDSA");
						((EcKeyAlgorithm)(object)asymmetricAlgorithm).h(num);
						CurveKeyPair ecKey = (CurveKeyPair)CryptoUtil.ExportAsymmetricParameters(asymmetricAlgorithm, true);
						result.KeyType = 3;
						result.EcParameters = ecKey;
					}
					else
					{
						flag = algorithm.ToUpper(CultureInfo.InvariantCulture).StartsWith("ED", StringComparison.Ordinal);
						if (flag)
						{
							int num;
							flag = TextUtil.W(algorithm, "Ed25519");
							if (flag)
							{
								num = 3;
							}
							else
							{
								flag = TextUtil.W(algorithm, "Ed448");
								if (flag)
								{
									num = 4;
								}
								else
								{
									throw new CryptographicException("Unsupported public key algorithm.");
								}
							}
							asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm("ECDSA");
							((EcKeyAlgorithm)(object)asymmetricAlgorithm).h(num);
							CurveKeyPair edKey = (CurveKeyPair)CryptoUtil.ExportAsymmetricParameters(asymmetricAlgorithm, true);
							result.KeyType = 4;
							result.EdParameters = edKey;
						}
						else
						{
							throw new CryptographicException("Unsupported public key algorithm.");
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the algorithm OID of a SubjectPublicKeyInfo-shaped structure, or "" when the
		/// first child is not a SEQUENCE (48) starting with an OID (6). Parse errors also yield "".
		/// </summary>
		public static string ReadPublicKeyOid(byte[] data)
		{
			try
			{
				BerStream asn = new BerStream(data);
				asn.ParseChildren();
				bool flag = asn.GetChildCount() > 0 && asn.GetChild(0).Tag == 48;
				if (flag)
				{
					asn.GetChild(0).ParseChildren();
					flag = (asn.GetChild(0).GetChildCount() > 0 && asn.GetChild(0).GetChild(0).Tag == 6);
					if (flag)
					{
						return asn.GetChild(0).GetChild(0).ReadOidText();
					}
				}
			}
			catch (Exception)
			{
			}
			return "";
		}

		/// <summary>
		/// Returns the algorithm OID of a PrivateKeyInfo-shaped structure, or "". A bare RSA key,
		/// for example, starts with INTEGER, INTEGER, so the tag-48 test fails and "" marks it as
		/// not PKCS#8.
		/// </summary>
		public static string ReadPrivateKeyOid(byte[] data)
		{
			try
			{
				BerStream asn = new BerStream(data);
				asn.ParseChildren();
				bool flag = asn.GetChildCount() >= 2 && asn.GetChild(0).Tag == 2 && asn.GetChild(1).Tag == 48;
				if (flag)
				{
					asn.GetChild(1).ParseChildren();
					flag = (asn.GetChild(1).GetChildCount() > 0 && asn.GetChild(1).GetChild(0).Tag == 6);
					if (flag)
					{
						return asn.GetChild(1).GetChild(0).ReadOidText();
					}
				}
			}
			catch (Exception)
			{
			}
			return "";
		}

		/// <summary>
		/// Maps an algorithm OID to the key type numbers used in this file. The Montgomery-curve
		/// OIDs, unknown OIDs and "" all map to 0.
		/// </summary>
		public static int MapOidToKeyType(string oid)
		{
			int num = 0;
			bool flag = oid.Equals("1.2.840.113549.1.1.1");
			if (flag)
			{
				num = 1;
			}
			else
			{
				flag = oid.Equals("1.2.840.10040.4.1");
				if (flag)
				{
					num = 2;
				}
				else
				{
					flag = oid.Equals("1.2.840.10045.2.1");
					if (flag)
					{
						num = 3;
					}
					else
					{
						flag = (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113"));
						if (flag)
						{
							num = 4;
						}
						else
						{
							num = 0;
						}
					}
				}
			}
			return num;
		}

		/// <summary>
		/// Appends certificate to chain, then repeatedly looks through the PEM certificates for one
		/// whose name matches the current certificate and whose verification check succeeds. Each
		/// match is appended to chain and becomes the next current certificate.
		/// </summary>
		public static void BuildNodeChain(CertificateRecord certificate, string pem, ObjectList chain)
		{
			chain.Add(certificate);
			// When TextUtil.ky reports true for pem, the chain holds only the starting
			// certificate.
			bool flag = !TextUtil.ky(pem);
			if (!flag)
			{
				return;
			}
			string[] array = AsnKeyEncoder.SplitPemCertificates(pem);
			ObjectList candidates = new ObjectList();
			for (int j = 0; j < array.Length; j++)
			{
				CertificateRecord value = new CertificateRecord(7, array[j], "", "*");
				candidates.Add(value);
			}
			CertificateRecord current = certificate;
			while (true)
			{
				// The current certificate's normalised GetDisplayName is compared with each
				// candidate's normalised GetName. VerifyCertificateBytes must also succeed before
				// a candidate is linked.
				string issuer = AsnKeyEncoder.NormalizeDistinguishedName(current.GetDisplayName());
				int num;
				for (num = 0; num < candidates.Y(); num = num + 1)
				{
					CertificateRecord candidate = (CertificateRecord)candidates.e(num);
					try
					{
						flag = (AsnKeyEncoder.NormalizeDistinguishedName(candidate.GetName()).Equals(issuer) && AsnKeyEncoder.VerifyCertificateBytes(current.GetRawCertificate(), candidate.GetRawCertificate()));
						if (flag)
						{
							current = candidate;
							chain.Add(candidate);
							break;
						}
					}
					catch (CryptographicException)
					{
						// A CryptographicException also leaves the search early with num in range.
						// That candidate then goes through the same t(num) step, without being
						// added to chain and without changing current.
						break;
					}
				}
				// The loop ends only when the search index reaches candidates.Y(), that is, when
				// no candidate matched in this round.
				flag = (num < candidates.Y());
				if (flag)
				{
					candidates.t(num);
				}
				else
				{
					break;
				}
			}
		}
	}
}
