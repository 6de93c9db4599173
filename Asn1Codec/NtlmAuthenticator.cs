/*
 * Produces and reads NTLM authentication tokens for one side of an exchange. It goes either
 * through the platform security provider via NtlmHelper or through a managed implementation that
 * builds the negotiate and authenticate messages itself. GetAuthenticationToken is the entry
 * point. With no input token it restarts the log and, on the managed client path, returns a
 * negotiate message. Given the server's challenge, it returns an authenticate message and, as a
 * side effect, derives the signing and sealing keys that DecryptSealedData uses later. The fields
 * carry credentials, negotiated flags and provider handles between calls, and LogToken writes
 * NTLM, SPNEGO and Kerberos tokens into a TextBuffer for diagnostics.
 */
using System;
using System.Net.Security;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
namespace Asn1Codec
{
	/// <summary>
	/// Holds the state of one exchange at a time; between exchanges only the log and the provider
	/// handles are reset, so stored credentials and an already filled workstation name carry over.
	/// </summary>
	internal sealed class NtlmAuthenticator: EnvironmentInfo
	{
		/// <summary>
		/// Flag word that drives response and key selection: CreateNegotiateMessage stores what it
		/// offers, then CreateAuthenticateMessage replaces it with the server's flags, adjusted for
		/// charset and target name, before any key is derived from it.
		/// </summary>
		private int negotiatedFlags = 0;
		/// <summary>
		/// When true the managed path returns an empty token, and DecryptSealedData decrypts with
		/// the client-side key because incoming data then comes from the client.
		/// </summary>
		private bool isServer = false;
		/// <summary>
		/// Created lazily from the matching sealing key by InitClientSealDecryptor or
		/// InitServerSealDecryptor and then reused by every later DecryptSealedData call.
		/// </summary>
		private ICryptoTransform clientSealDecryptor = null;
		private ICryptoTransform serverSealDecryptor = null;
		/// <summary>
		/// The four signing and sealing keys are filled only by CreateAuthenticateMessage and stay
		/// null when the flags don't request them or no session key was produced.
		/// </summary>
		private byte[] clientSigningKey = null;
		private byte[] clientSealingKey = null;
		private byte[] serverSigningKey = null;
		private byte[] serverSealingKey = null;
		/// <summary>
		/// Encoding for the domain, user and workstation fields; CreateNegotiateMessage resets it
		/// to ASCII and CreateAuthenticateMessage switches it to utf-16 when the server sets bit
		/// value 1.
		/// </summary>
		private string charset = "ASCII";
		private string user = "";
		private string domain = "";
		private string password = "";
		private string workstation = "";
		/// <summary>
		/// On the server side CreateNegotiateMessage overwrites this with the local host name.
		/// </summary>
		private string remoteHost = "";
		/// <summary>
		/// Forces the system provider for tokens, sealing and decryption whenever the platform
		/// supports it.
		/// </summary>
		private bool useSspi = false;
		private bool extendedProtection = false;
		/// <summary>
		/// Read only on the managed DES path without bit 19: when true the LM response is the very
		/// array of the NT response, otherwise a separate LM-hash response is computed.
		/// </summary>
		private bool ntlmV2Enabled = true;
		/// <summary>
		/// Opaque provider handles that NtlmHelper fills and frees by reference, at the start of
		/// each new system-provider exchange and in ReleaseCredentials.
		/// </summary>
		private System.Object credentialsHandle = null;
		private System.Object contextHandle = null;
		/// <summary>
		/// Passed unchanged to NtlmHelper.GetAuthToken; nothing in this class changes it from zero.
		/// </summary>
		private int contextFlags = 0;
		/// <summary>
		/// Selects the HMAC-MD5 response path in CreateAuthenticateMessage instead of the DES-based
		/// ones.
		/// </summary>
		private bool ntlm2Session = false;
		private bool signAndSeal = false;
		/// <summary>
		/// When set, a hash of this certificate is added to the blob as a target info entry of kind
		/// 10 on the HMAC-MD5 path.
		/// </summary>
		private CertificateRecord channelBindingCertificate = null;
		/// <summary>
		/// Diagnostic log; replaced with a fresh buffer whenever GetAuthenticationToken is called
		/// without an input token.
		/// </summary>
		private TextBuffer log = new TextBuffer();
		public NtlmAuthenticator(bool serverSide, bool useSystemSspi, bool useExtendedProtection)
		{
			isServer = serverSide;
			useSspi = useSystemSspi;
			extendedProtection = useExtendedProtection;
		}
		/// <summary>
		/// Gets the log data.
		/// </summary>
		/// <returns>The log data.</returns>
		public string GetNewLine()
		{
			return log.ToText();
		}
		public void SetNtlmV2Enabled(bool enabled)
		{
			ntlmV2Enabled = enabled;
		}
		/// <summary>
		/// Sets the certificate used for the TLS channel binding.
		/// </summary>
		public void SetChannelBindings(CertificateRecord certificate)
		{
			channelBindingCertificate = certificate;
		}
		/// <summary>
		/// Frees provider handles if the instance is collected without ReleaseCredentials having
		/// been called first.
		/// </summary>
		~NtlmAuthenticator()
		{
			this.ReleaseCredentials();
		}
		/// <summary>
		/// Releases resources.
		/// </summary>
		public void ReleaseCredentials()
		{
			// Handles are freed only where the system provider could have created them, and only
			// if at least one is held.
			if (this.IsSystemSspiAvailable() && (credentialsHandle != null || contextHandle != null))
			{
				NtlmHelper.FreeHandles(ref credentialsHandle, ref contextHandle);
			}
			System.GC.SuppressFinalize(this); // Called so Finalize isn't called again.
		}
		/// <summary>
		/// Checks whether the System.Net security/SSPI methods were available
		/// on the running platform.
		/// </summary>
		/// <returns>True if they are available.</returns>
		private bool IsSystemSspiAvailable()
		{
			// Mono is excluded even on Windows, so the system provider path needs both checks to
			// pass.
			return !SecurityProviderBase.IsRunningOnMono() && SecurityProviderBase.IsWindowsPlatform();
		}
		/// <summary>
		/// Checks whether the specified value contains the Kerberos mechanism OID.
		/// </summary>
		/// <param name="value">The value to check.</param>
		/// <returns>True if the OID was found.</returns>
		public static bool IsSpnegoName(string value)
		{
			// Returns false without searching when TextUtil.ky holds for the value.
			if (TextUtil.ky(value)) return false;
			// The value is converted by TextUtil.c and passed with KerberosOid to ByteBuffer.X;
			// any positive result counts as a match.
			return ByteBuffer.X(TextUtil.c(value), NtlmAuthenticator.KerberosOid) > 0; 
		}
		/// <summary>
		/// Gets an authentication token or continuation token for use in
		/// establishing a security context with the server.
		/// </summary>
		/// <param name="type">The protocol/authentication type.</param>
		/// <param name="userName">The user name.</param>
		/// <param name="domainName">The authentication realm/domain.</param>
		/// <param name="userPassword">The user password.</param>
		/// <param name="host">The remote host.</param>
		/// <param name="token">The server token, if provided in the initial response.</param>
		/// <param name="data">The object to hold data specific to server implementations (different for each call), or null.</param>
		/// <returns>The next token.</returns>
		public byte[] GetAuthenticationToken(string type, string userName, string domainName, string userPassword, string host, byte[] token, System.Object data)
		{
			int separatorIndex;
			string systemUser;
			byte[] result;
			// An empty token begins a new exchange, so the log is restarted and the messages of
			// earlier calls are dropped.
			if (token == null || token.Length == 0)
			{
				log = new TextBuffer();
			}
			// When no domain is given and the user name contains a backslash, TextUtil.l and
			// TextUtil.X are applied around the first backslash index to replace domainName and
			// userName; an explicit domain leaves the user name as passed.
			if (domainName.Length == 0)
			{
				separatorIndex = userName.IndexOf(@"\", StringComparison.Ordinal);
				if (separatorIndex > - 1)
				{
					domainName = TextUtil.l(userName, 0, separatorIndex);
					userName = TextUtil.X(userName, separatorIndex + 1);
				}
			}
			// Stores the latest credentials and host in the fields; the managed path below reads
			// user, domain and password from these fields.
			if (!userName.Equals(user) || !domainName.Equals(domain) || !userPassword.Equals(password) || !host.Equals(this.remoteHost))
			{
				user = userName;
				domain = domainName;
				password = userPassword;
				this.remoteHost = host;
			}
			// The system provider is used only where IsSystemSspiAvailable holds, and then when
			// TextUtil.W holds for Negotiate or Kerberos and the type, when neither user name nor
			// password is set, or when useSspi was requested; every other case falls through to
			// the managed NTLM code.
			if (IsSystemSspiAvailable() && (TextUtil.W("Negotiate", type) || TextUtil.W("Kerberos", type) || (user.Length == 0 && password.Length == 0) || useSspi))
			{
				// A new exchange releases the old handles first so NtlmHelper starts a fresh
				// credentials and context pair; continuation tokens reuse the handles kept from
				// the previous call.
				if (token == null || token.Length == 0)
				{
					NtlmHelper.FreeHandles(ref credentialsHandle, ref contextHandle);
				}
				log.AppendText("Getting authentication token (System SSPI).").AppendText("\r\n");
				try
				{
					log.AppendText("Parameters:").AppendText("\r\n");
					log.AppendText("\tauth=\"").AppendText(type).AppendText("\", remote host=\"").AppendText(host).AppendText("\"");
					log.AppendText(", user=\"").AppendText(userName).AppendText("\", domain=\"").AppendText(domainName).AppendText("\"");
					// Only the password length is logged, never its characters.
					log.AppendText(", password(len)=\"").AppendText(userPassword == null ? "null" : ("" + userPassword.Length)).AppendText("\"");
					log.AppendText(", server side=\"").AppendObject(isServer).AppendText("\", credentials=\"").AppendText(credentialsHandle == null ? "null" : credentialsHandle.ToString()).AppendText("\"");
					log.AppendText(", security context=\"").AppendText(contextHandle == null ? "null" : contextHandle.ToString()).AppendText("\", schannel context=\"").AppendText(data == null ? "null" : data.ToString()).AppendText("\"");
					log.AppendText(", extended protection=\"").AppendObject(extendedProtection).AppendText("\", flags=\"").AppendObject(contextFlags).AppendText("\"").AppendText("\r\n");
					if (token != null && token.Length > 0)
					{
						log.AppendText("Input token - ");
						NtlmAuthenticator.LogToken(token, log);
					}
					// NtlmHelper updates both handles by reference and its token becomes the
					// return value; if it throws, the finally block still logs the end of the
					// attempt.
					token = NtlmHelper.GetAuthToken(type, host, userName, domainName, userPassword, token, isServer, ref credentialsHandle, ref contextHandle, data, extendedProtection, contextFlags, log);
					if (token != null && token.Length > 0)
					{
						log.AppendText("Generated token - ");
						NtlmAuthenticator.LogToken(token, log);
					}
					// The provider's names for the context are logged unless TextUtil.ky holds for
					// the returned text.
					systemUser = NtlmHelper.GetAuthNames(contextHandle, credentialsHandle);
					if (!TextUtil.ky(systemUser))
					{
						log.AppendText("\tSystem User: ").AppendText(systemUser).AppendText("\r\n");
					}
					result = token;
				}
				finally
				{
					log.AppendText("Finished getting authentication token (System SSPI).").AppendText("\r\n");
				}
				return result;
			}
			// Managed path; the finally block logs completion even when building a message throws.
			try
			{
				log.AppendText("Getting authentication token.").AppendText("\r\n");
				log.AppendText("Parameters:").AppendText("\r\n");
				log.AppendText("\tprotocol=\"").AppendText(type).AppendText("\", user=\"").AppendText(userName).AppendText("\"");
				log.AppendText(", domain=\"").AppendText(domainName).AppendText("\", password(len)=\"").AppendText(userPassword == null ? "null" : ("" + userPassword.Length)).AppendText("\"");
				log.AppendText(", server=\"").AppendText(host).AppendText("\"");
				log.AppendText(", server side=\"").AppendObject(isServer).AppendText("\r\n");
				if (token != null && token.Length > 0)
				{
					log.AppendText("Input token - ");
					NtlmAuthenticator.LogToken(token, log);
				}
				// The managed implementation only acts as a client: an empty token yields a
				// negotiate message, and any other token is parsed as the server's challenge.
				if (!isServer)
				{
					byte[] generated = null;
					if (token == null || token.Length == 0)
					{
						log.AppendText("Generating negotiate data.").AppendText("\r\n");
						generated = this.CreateNegotiateMessage();
					}
					else
					{
						log.AppendText("Generating authentication data.").AppendText("\r\n");
						generated = CreateAuthenticateMessage(token);
					}
					log.AppendText("Generated token - ");
					NtlmAuthenticator.LogToken(generated, log);
					result = generated;
				}
				else
				{
					// A server-side instance gets EmptyBytes on the managed path rather than a
					// challenge message.
					result = EnvironmentInfo.EmptyBytes;
				}
			}
			finally
			{
				log.AppendText("Finished getting authentication token.").AppendText("\r\n");
			}
			return result;
		}
		/// <summary>
		/// Gets the name of the security context's user or local system that created the current
		/// token.
		/// </summary>
		/// <returns>The user or local system name, or an empty string.</returns>
		public string GetSystemUser()
		{
			// Unlike GetAuthenticationToken, the type isn't considered here, so an exchange that
			// used the system provider only because of a Negotiate or Kerberos type with explicit
			// credentials gets an empty string unless useSspi is set.
			if (IsSystemSspiAvailable() && ((user.Length == 0 && password.Length == 0) || useSspi))
			{
				return NtlmHelper.GetAuthNames(contextHandle, credentialsHandle);
			}
			else return "";
		}
		/// <summary>
		/// Encrypts or signs bytes for use during data exchange.
		/// </summary>
		/// <param name="data">The bytes to encrypt or sign.</param>
		/// <param name="length">The number of bytes to encrypt or sign.</param>
		/// <param name="encrypt">True if the bytes should be encrypted.</param>
		/// <returns>The encrypted or signed bytes.</returns>
		public byte[] UnsealMessage(byte[] data, int length, bool encrypt)
		{
			// Only the system provider seals or signs here; on the managed path the result is a
			// new empty array whatever the input.
			if (IsSystemSspiAvailable() && useSspi)
			{
				return NtlmHelper.EncryptMessage(contextHandle, encrypt, data, length);
			}
			else return new byte[0];
		}
		/// <summary>
		/// Builds the RC4 decryptor once for the server sealing key and keeps it; without that key
		/// the field stays null. CryptographicException is rethrown as ErrorCodeException.
		/// </summary>
		private void InitServerSealDecryptor()
		{
			if (serverSealDecryptor == null && serverSealingKey != null)
			{
				try
				{
					SymmetricAlgorithm algorithm = CryptoUtil.CreateSymmetricAlgorithm("rc4");
					CryptoUtil.SetKey(algorithm, serverSealingKey);
					serverSealDecryptor = algorithm.CreateDecryptor();
				}
				catch (System.Security.Cryptography.CryptographicException ex)
				{
					throw new ErrorCodeException(ex);
				}
			}
		}
		/// <summary>
		/// Same as InitServerSealDecryptor, but for the client sealing key, which a server-side
		/// instance needs.
		/// </summary>
		private void InitClientSealDecryptor()
		{
			if (clientSealDecryptor == null && clientSealingKey != null)
			{
				try
				{
					SymmetricAlgorithm algorithm = CryptoUtil.CreateSymmetricAlgorithm("rc4");
					CryptoUtil.SetKey(algorithm, clientSealingKey);
					clientSealDecryptor = algorithm.CreateDecryptor();
				}
				catch (System.Security.Cryptography.CryptographicException ex)
				{
					throw new ErrorCodeException(ex);
				}
			}
		}
		/// <summary>
		/// Decrypts or verifies a signature of bytes.
		/// </summary>
		/// <param name="data">The bytes to decrypt.</param>
		/// <param name="length">The number of bytes to decrypt.</param>
		/// <param name="result">Receives the flag returned by the system security provider.</param>
		/// <returns>The decrypted bytes.</returns>
		public byte[] DecryptSealedData(byte[] data, int length, bool[] result)
		{
			// result must hold at least one element, because the provider's flag is stored in
			// result[0].
			if (IsSystemSspiAvailable() && useSspi)
			{
				bool flag = false;
				byte[] decrypted = NtlmHelper.DecryptMessage(contextHandle, data, length, ref flag);
				result[0] = flag;
				return decrypted;
			}
			else
			{
				// The bytes that TextUtil.Y takes for offset 0 and count 16 count as the
				// signature. Decryption starts at signature.Length and covers the rest of data
				// rather than length, so with a 16-byte signature a 40-byte input yields 24 bytes.
				byte[] signature = TextUtil.Y(data, 0, 16);
				byte[] decrypted = new byte[data.Length - signature.Length];
				ICryptoTransform transform = null;
				// Each side decrypts with the key the other side sealed with: a server uses the
				// client key, and a client uses the server key.
				if (isServer)
				{
					this.InitClientSealDecryptor();
					transform = clientSealDecryptor;
				}
				else
				{
					InitServerSealDecryptor();
					transform = serverSealDecryptor;
				}
				try
				{
					// Without a sealing key the transform is null, and the zero-filled array is
					// returned unchanged.
					if (transform != null)
					{
						transform.TransformBlock(data, signature.Length, decrypted.Length, decrypted, 0);
					}
				}
				catch (System.Exception ex)
				{
					throw new ErrorCodeException(ex);
				}
				return decrypted;
			}
		}
		/// <summary>
		/// Sets whether NTLMv2 responses are generated.
		/// </summary>
		/// <param name="enabled">Whether NTLMv2 responses are generated.</param>
		public void SetNtlm2Session(bool enabled)
		{
			ntlm2Session = enabled;
		}
		/// <summary>
		/// Checks whether NTLMv2 responses are generated.
		/// </summary>
		/// <returns>Whether NTLMv2 responses are generated.</returns>
		public bool IsNtlm2Session()
		{
			return ntlm2Session;
		}
		public void SetSignAndSeal(bool enabled)
		{
			signAndSeal = enabled;
		}
		public bool IsSignAndSeal()
		{
			return signAndSeal;
		}
		/// <summary>
		/// Writes the 8-byte version block from the static constants: major and minor bytes, a
		/// 16-bit build, three zero bytes and the revision byte.
		/// </summary>
		private static void WriteVersion(PacketBuffer buffer)
		{
			buffer.WriteByte(VersionMajor);
			buffer.WriteByte(VersionMinor);
			buffer.WriteUInt16(VersionBuild);
			buffer.WriteBytes(new byte[3]);
			buffer.WriteByteInt(NtlmRevision);
		}
		/// <summary>
		/// Adds the field and ORs flag into flags[0] only when the encoded value is non-empty; the
		/// one-element array lets the caller see the updated flags.
		/// </summary>
		private static void WriteOptionalField(PacketBuffer buffer, string value, string encoding, int offset, int[] flags, int flag)
		{
			NtlmAuthenticator.WriteOptionalBytes(buffer, NtlmAuthenticator.GetBytes(value, encoding), offset, flags, flag);
		}
		private static  void WriteOptionalBytes(PacketBuffer buffer, byte[] data, int offset, int[] flags, int flag)
		{
			if (data.Length > 0)
			{
				NtlmAuthenticator.WriteSecurityBuffer(buffer, data, offset);
				flags[0] |= flag;
			}
		}
		/// <summary>
		/// Writes the field descriptor only; an empty string leaves the zero placeholder and adds
		/// no flag.
		/// </summary>
		private static void WriteStringField(PacketBuffer buffer, string value, string encoding, int offset)
		{
			NtlmAuthenticator.WriteSecurityBuffer(buffer, NtlmAuthenticator.GetBytes(value, encoding), offset);
		}
		/// <summary>
		/// Patches the 8-byte descriptor at offset with the length twice and
		/// buffer.GetValidLength() as the data offset, then appends the data. For example, 10 bytes
		/// written when 40 bytes are valid give length 10, maximum 10 and offset 40. Empty data
		/// leaves the descriptor as it was, so callers pre-fill it with zeros.
		/// </summary>
		private static void WriteSecurityBuffer(PacketBuffer buffer, byte[] data, int offset)
		{
			if (data.Length > 0)
			{
				buffer.PutInt16At(offset, data.Length);
				buffer.PutInt16At(offset + 2, data.Length);
				buffer.PutInt32At(offset + 4, buffer.GetValidLength());
				buffer.WriteBytes(data);
			}
		}
		/// <summary>
		/// Builds the type 1 message: a header with placeholders, the version block, then the
		/// optional domain and workstation payloads. It also resets the charset and fills the host
		/// or workstation name that CreateAuthenticateMessage writes later.
		/// </summary>
		private byte[] CreateNegotiateMessage()
		{
			PacketBuffer message = new ExtendedPacketBuffer();
			message.WriteCString("NTLMSSP");
			// Message type 1, then a zero flags word that is patched at offset 12 at the end,
			// followed by two zeroed 8-byte descriptors that the domain and workstation writes
			// patch at offsets 16 and 24.
			message.WriteInt32(1);
			message.WriteInt32(0);
			message.WriteInt64(0);
			message.WriteInt64(0);
			charset = "ASCII";
			string hostName = ""; 
			// A failure to get the host name is ignored, leaving it empty.
			try
			{
				hostName = NetworkHelper.GetHostName();
			}
			catch (System.Exception)
			{
			}
			// The server side records its own host name; the client fills workstation only if it
			// is still empty, keeping any value from an earlier call.
			if (isServer)
			{
				this.remoteHost = hostName;
			}
			else
			{
				if (workstation.Length <= 0)
				{
					workstation = NtlmAuthenticator.FormatWorkstation(hostName);
				}
			}
			NtlmAuthenticator.WriteVersion(message);
			// Offered flags: Negotiate56Flag plus bits 29, 25, 19, 15 and 9 and the values 4, 2
			// and 1. Sign-and-seal adds bits 4, 5 and 30, which CreateAuthenticateMessage tests
			// when choosing key material.
			int[] flags = {(int)Negotiate56Flag | 536870912 | 33554432 | 524288 | 32768 | 512 | 4 | 2 | 1};
			if (IsSignAndSeal())
			{
				flags[0] |= 16 | 32 | 1073741824;
			}
			// negotiatedFlags is captured before the domain and workstation bits (4096 and 8192)
			// are added, so only the written message carries those bits.
			negotiatedFlags = flags[0];
			NtlmAuthenticator.WriteOptionalField(message, domain, charset, 16, flags, 4096);
			NtlmAuthenticator.WriteOptionalField(message, workstation, charset, 24, flags, 8192);
			// The final flags overwrite the placeholder only after the optional fields have added
			// their bits.
			message.PutInt32At(12, flags[0]);
			return message.ToArray();
		}
		/// <summary>
		/// Parses the server's type 2 challenge, settles negotiatedFlags from it, computes the LM
		/// and NT responses and a session key by one of three paths, stores the signing and sealing
		/// keys, and returns the type 3 message. Header fields must be read in wire order, because
		/// the target info descriptor and version are read positionally after the challenge.
		/// </summary>
		private byte[] CreateAuthenticateMessage(byte[] challenge)
		{
			PacketBuffer challengeBuffer = new ExtendedPacketBuffer(challenge);
			if (!challengeBuffer.ReadCString().Equals("NTLMSSP"))
			{
				throw new ErrorCodeException(0, "Could not process server's NTLM authentication token: invalid signature.");
			}
			if (challengeBuffer.ReadInt32() != 2)
			{
				throw new ErrorCodeException(0, "Could not process server's NTLM authentication token: invalid message type.");
			}
			// Target name descriptor: length, a skipped maximum length, and offset; the name bytes
			// are read only if the server sets bit value 4.
			int targetNameLength = challengeBuffer.ReadInt16();
			challengeBuffer.ReadInt16();
			int targetNameOffset = challengeBuffer.ReadInt32();
			string targetName = "";
			int serverFlags = challengeBuffer.ReadInt32();
			negotiatedFlags = serverFlags;
			// Bit value 1 switches string fields to utf-16 and removes bit value 2 from the reply;
			// without bit 1 the server must set bit 2, or the challenge is rejected. Example:
			// server flags 0x00088207 become 0x00088205.
			if ((serverFlags & 1) == 1)
			{
				negotiatedFlags &= ~0x2;
				charset = "utf-16";
			}
			else
			{
				if ((serverFlags & 2) != 0x2)
				{
					throw new ErrorCodeException(0, "Could not process server's NTLM authentication token: no charset negotiated.");
				}
			}
			// At least one of bit 19 (0x80000) and bit 9 (0x200) must be set, otherwise the
			// challenge is rejected before any response is built.
			if ((serverFlags & 0x80000) != 0x80000 && (serverFlags & 0x200) != 0x200)
			{
				throw new ErrorCodeException(0, "Could not process server's NTLM authentication token: no NTLM version negotiated.");
			}
			if ((serverFlags & 0x80000) != 0x80000)
			{
				negotiatedFlags &= ~0x80000;
			}
			// With bit value 4 the target name is decoded in the chosen charset and bit 23 is
			// added to the reply flags, which later empties the LM response on the HMAC-MD5 path.
			if ((serverFlags & 0x4) == 0x4)
			{
				byte[] targetNameBytes = challengeBuffer.GetBytesAt(targetNameOffset, targetNameLength);
				targetName = NtlmAuthenticator.GetString(targetNameBytes, charset);
				negotiatedFlags |= 1 << 23;
			}
			// The 8-byte server challenge comes next, then 8 bytes that are read and not used, so
			// the target info descriptor is expected right after them.
			byte[] serverChallenge = challengeBuffer.ReadBytes(8);
			byte[] reserved = challengeBuffer.ReadBytes(8);
			PacketBuffer targetInfoBuffer = null;
			ObjectList targetInfo = new ObjectList();
			// With bit 23 from the server, target info entries are parsed as DataFrame records
			// until one with Kind 0; that terminator isn't kept, so a new one is appended before
			// the blob is built.
			if ((serverFlags & 1 << 23) == 1 << 23)
			{
				int targetInfoLength = challengeBuffer.ReadInt16();
				challengeBuffer.ReadInt16();
				int targetInfoOffset = challengeBuffer.ReadInt32();
				targetInfoBuffer = new ExtendedPacketBuffer(challengeBuffer.GetBytesAt(targetInfoOffset, targetInfoLength));
				DataFrame item = new DataFrame(targetInfoBuffer);
				while (item.Kind != 0x0)
				{
					targetInfo.p(item);
					item = new DataFrame(targetInfoBuffer);
				}
			}
			// The version block is read only to advance past it; its values aren't used.
			if ((serverFlags & 1 << 25) == 1 << 25)
			{
				byte majorVersion = challengeBuffer.ReadByte();
				byte minorVersion = challengeBuffer.ReadByte();
				short build = challengeBuffer.ReadInt16();
				byte[] versionReserved = challengeBuffer.ReadBytes(3);
				byte revision = challengeBuffer.ReadByte();
			}
			// Type 3 message: six zeroed 8-byte descriptors follow the type, at offsets 12, 20,
			// 28, 36, 44 and 52, then the flags word and version block. WriteSecurityBuffer
			// patches the descriptors as payloads are appended.
			PacketBuffer message = new ExtendedPacketBuffer();
			message.WriteCString("NTLMSSP");
			message.WriteInt32(3);
			message.WriteInt64(0);
			message.WriteInt64(0);
			message.WriteInt64(0);
			message.WriteInt64(0);
			message.WriteInt64(0);
			message.WriteInt64(0);
			message.WriteInt32(negotiatedFlags);
			NtlmAuthenticator.WriteVersion(message);
			// The NT hash is MD4 over the utf-16 password, and each response path below starts
			// from it.
			byte[] ntHash = ComputeNtHash();
			byte[] ntResponse = null;
			byte[] lmResponse = null;
			byte[] encryptedSessionKey = EnvironmentInfo.EmptyBytes;
			byte[] sessionKey = null;
			if (IsNtlm2Session())
			{
				byte[] clientChallenge = CryptoUtil.GenerateRandomBytes(8);
				// HmacMd5Hash takes the key second, so ntlmV2Hash is keyed with the NT hash over
				// the utf-16 bytes of the upper-cased user name followed by the domain as given.
				byte[] ntlmV2Hash = NtlmAuthenticator.HmacMd5Hash(NtlmAuthenticator.GetBytes(user.ToUpper(CultureInfo.InvariantCulture) + domain, "utf-16"), ntHash);
				// With bit 23 in the reply flags the LM field is sent empty. Otherwise it is the
				// HMAC over the server and client challenges followed by the 8-byte client
				// challenge, 24 bytes in all.
				if ((negotiatedFlags & 1 << 23) == 1 << 23)
				{
					lmResponse = new byte[0];
				}
				else
				{
					lmResponse = NtlmAuthenticator.ComputeV2Response(ntlmV2Hash, clientChallenge, serverChallenge);
				}
				// The channel-binding entry, when there is a certificate, goes before the
				// terminating entry so it becomes part of the blob and of the NT response.
				byte[] channelBindingHash = this.ComputeChannelBindingHash();
				if (channelBindingHash != null)
				{
					targetInfo.Add(new DataFrame(10, channelBindingHash));
				}
				targetInfo.Add(new DataFrame());
				byte[] blob = NtlmAuthenticator.CreateBlob(targetInfo, clientChallenge);
				// The NT response is the 16-byte HMAC of the server challenge plus the blob,
				// followed by the blob itself.
				ntResponse = NtlmAuthenticator.ComputeV2Response(ntlmV2Hash, blob, serverChallenge);
				// A session key is made only when bit 4 or 5 was negotiated: an HMAC-MD5 under
				// ntlmV2Hash of another HMAC-MD5 under ntlmV2Hash over
				// TextUtil.nL(serverChallenge, blob). With bit 30 a random 16-byte key replaces it
				// and is sent RC4-encrypted under that base key.
				if ((negotiatedFlags & ((1 << 4) | (1 << 5))) != 0)
				{
					byte[] baseKey = NtlmAuthenticator.HmacMd5Hash(TextUtil.nL(serverChallenge, blob), ntlmV2Hash);
					baseKey = NtlmAuthenticator.HmacMd5Hash(baseKey, ntlmV2Hash);
					sessionKey = baseKey;
					if ((negotiatedFlags & 1 << 30) == 1 << 30)
					{
						sessionKey = CryptoUtil.GenerateRandomBytes(16);
						encryptedSessionKey = this.Rc4Encrypt(baseKey, sessionKey, 0, sessionKey.Length);
					}
				}
			}
			else
			{
				// Bit 19 without the HMAC path: the NT response is a DES response over the MD5 of
				// the server challenge followed by the client challenge, and DesEncrypt uses only
				// the first 8 of those 16 bytes. The LM field carries the client challenge padded
				// with zeros to 24 bytes.
				if ((negotiatedFlags & 1 << 19) == 1 << 19)
				{
					byte[] clientChallenge = CryptoUtil.GenerateRandomBytes(8);
					PacketBuffer challengeData = new ExtendedPacketBuffer();
					challengeData.WriteBytes(serverChallenge);
					challengeData.WriteBytes(clientChallenge);
					ntResponse = NtlmAuthenticator.ComputeDesResponse(ntHash, NtlmAuthenticator.Md5(challengeData.ToArray()));
					lmResponse = new byte[24];
					ArrayCopier.Y(clientChallenge, 0, lmResponse, 0, 8);
					int index = 8;
					while (index < 24)
					{
						lmResponse[index] = 0x0;
						++index;
					}
				}
				else
				{
					// Plain DES response: three DES encryptions of the server challenge under keys
					// cut from the NT hash.
					ntResponse = NtlmAuthenticator.ComputeDesResponse(ntHash, serverChallenge);
					// With ntlmV2Enabled the LM field reuses the NT response array; only when it
					// is false is the LM hash of the password computed.
					if (ntlmV2Enabled)
					{
						lmResponse = ntResponse;
					}
					else
					{
						byte[] lmHash = NtlmAuthenticator.ComputeLmHash(password);
						lmResponse = NtlmAuthenticator.ComputeDesResponse(lmHash, serverChallenge);
					}
				}
				// userSessionKey is MD4 of the NT hash. Under bit 19 a random 16-byte key is sent
				// RC4-encrypted under an HMAC-MD5 of the server challenge and TextUtil.Y applied
				// to the LM response, whose first 8 bytes are the client challenge, whether or not
				// bit 30 is set. Otherwise ComputeLmSessionKey picks the key and the key field
				// stays empty.
				if ((negotiatedFlags & ((1 << 4) | (1 << 5))) != 0)
				{
					byte[] userSessionKey = Md4(ntHash);
					if ((negotiatedFlags & 1 << 19) == 1 << 19)
					{
						byte[] ntlm2Key = NtlmAuthenticator.HmacMd5Hash(TextUtil.nL(serverChallenge, TextUtil.Y(lmResponse, 0, 8)), userSessionKey);
						sessionKey = CryptoUtil.GenerateRandomBytes(16);
						encryptedSessionKey = this.Rc4Encrypt(ntlm2Key, sessionKey, 0, sessionKey.Length);
					}
					else
					{
						sessionKey = this.ComputeLmSessionKey(userSessionKey, lmResponse, serverChallenge);
					}
				}
			}
			// sessionKey is still null when neither bit 4 nor bit 5 was set, and the Derive
			// methods then return null, so the stored keys become null.
			if ((negotiatedFlags & 1 << 4) == 1 << 4)
			{
				clientSigningKey = DeriveSigningKey(sessionKey, "Client");
				serverSigningKey = DeriveSigningKey(sessionKey, "Server");
			}
			if ((negotiatedFlags & 1 << 5) == 1 << 5)
			{
				clientSealingKey = DeriveSealingKey(sessionKey, "Client");
				serverSealingKey = DeriveSealingKey(sessionKey, "Server");
			}
			// Payloads are appended in this order, so data offsets grow from domain to session key
			// even though the descriptors lie in another order; an empty field keeps its zero
			// descriptor.
			NtlmAuthenticator.WriteStringField(message, domain, charset, 28);
			NtlmAuthenticator.WriteStringField(message, user, charset, 36);
			NtlmAuthenticator.WriteStringField(message, workstation, charset, 44);
			NtlmAuthenticator.WriteSecurityBuffer(message, lmResponse, 12);
			NtlmAuthenticator.WriteSecurityBuffer(message, ntResponse, 20);
			NtlmAuthenticator.WriteSecurityBuffer(message, encryptedSessionKey, 52);
			return message.ToArray();
		}
		/// <summary>
		/// Returns null without a certificate. Otherwise the SHA-256 of the raw certificate follows
		/// the prefix bytes from TextUtil.kH, is set as the Suffix of a PayloadBundle, and the
		/// serialized bundle is hashed with MD5 to give the 16-byte value for entry kind 10.
		/// </summary>
		private byte[] ComputeChannelBindingHash()
		{
			if (channelBindingCertificate == null)
			{
				return null;
			}
			byte[] certificateHash = null;
			try
			{
				HashAlgorithm hash = CryptoUtil.CreateHashAlgorithm("sha256");
				hash.Initialize();
				certificateHash = hash.ComputeHash(channelBindingCertificate.GetRawCertificate());
			}
			catch (CryptographicException ex)
			{
				throw new ErrorCodeException(ex);
			}
			byte[] prefix = TextUtil.kH("tls-server-end-point:");
			byte[] bindingData = new byte[prefix.Length + certificateHash.Length];
			ArrayCopier.Y(prefix, 0, bindingData, 0, prefix.Length);
			ArrayCopier.Y(certificateHash, 0, bindingData, prefix.Length, certificateHash.Length);
			PayloadBundle bundle = new PayloadBundle();
			bundle.Suffix = bindingData;
			return NtlmAuthenticator.Md5(bundle.Serialize());
		}
		/// <summary>
		/// Blob layout: two bytes of 1, two zero bytes, a zero 32-bit field, the 64-bit timestamp,
		/// the 8-byte client challenge, another zero 32-bit field, each serialized DataFrame in
		/// list order, and a final zero 32-bit field.
		/// </summary>
		private static byte[] CreateBlob(ObjectList items, byte[] clientChallenge)
		{
			PacketBuffer blob = new ExtendedPacketBuffer();
			blob.WriteByteInt(1);
			blob.WriteByteInt(1);
			blob.WriteByteInt(0);
			blob.WriteByteInt(0);
			blob.WriteInt32(0);
			long timestamp = ArrayCopier.c();
			// Convert to Win32 FILETIME.
			timestamp += (long)11644473600000;
			// The offset is added in milliseconds before scaling by 10000, so a value of 0 from
			// ArrayCopier.c() becomes 116444736000000000.
			timestamp *= 10000;
			blob.WriteInt64(timestamp);
			blob.WriteBytes(clientChallenge);
			blob.WriteInt32(0);
			// A null list writes no entries, leaving only the fixed fields.
			if (items != null)
			{
				int index = 0;
				while (index < items.Y())
				{
					DataFrame item = (DataFrame)items.e(index);
					blob.WriteBytes(item.Serialize());
					++index;
				}
			}
			blob.WriteInt32(0);
			return blob.GetData();
		}
		/// <summary>
		/// An unknown encoding name or an encoder failure surfaces as ErrorCodeException naming the
		/// charset; GetString below does the same for decoding.
		/// </summary>
		private static byte[] GetBytes(string text, string encoding)
		{
			try
			{
				return System.Text.Encoding.GetEncoding(encoding).GetBytes(text);
			}
			catch (System.Exception ex)
			{
				throw new ErrorCodeException(ex, 0, "Could not get bytes for charset \"" + encoding + "\".");
			}
		}
		private static string GetString(byte[] data, string encoding)
		{
			try
			{
				return System.Text.Encoding.GetEncoding(encoding).GetString(data, 0, data.Length);
			}
			catch (System.Exception ex)
			{
				throw new ErrorCodeException(ex, 0, "Could not get string for charset \"" + encoding + "\".");
			}
		}
		/// <summary>
		/// The key follows the reply flags. With bit 7, the outputs of two DesEncrypt calls on the
		/// LM response part are joined by TextUtil.nL. With bit 22, the LM hash part is joined with
		/// eight zero bytes. Otherwise the user session key is returned unchanged. The LM hash is
		/// computed from the password in every case.
		/// </summary>
		private byte[] ComputeLmSessionKey(byte[] userSessionKey, byte[] lmResponse, byte[] serverChallenge)
		{
			byte[] key = null;
			byte[] lmHash = NtlmAuthenticator.ComputeLmHash(password);
			if ((negotiatedFlags & 1 << 7) == 1 << 7)
			{
				byte[] keyPart = TextUtil.Y(lmHash, 0, 7);
				byte[] responsePart = TextUtil.Y(lmResponse, 0, 8);
				byte[] low = new byte[8];
				NtlmAuthenticator.DesEncrypt(keyPart, responsePart, low, 0);
				byte[] high = new byte[8];
				// The second key is keyPart joined with four 0xbd bytes, so both halves encrypt
				// the same response bytes under different keys.
				NtlmAuthenticator.DesEncrypt(TextUtil.nL(keyPart, new byte[] { 0xbd, 0xbd, 0xbd, 0xbd }), responsePart, high, 0);
				key = TextUtil.nL(low, high);
			}
			else if ((negotiatedFlags & 1 << 22) == 1 << 22)
			{
				byte[] hashPart = TextUtil.Y(lmHash, 0, 7);
				key = TextUtil.nL(hashPart, new byte[8]);
			}
			else
			{
				key = userSessionKey;
			}
			return key;
		}
		/// <summary>
		/// Signing keys exist only under bit 19: MD5 over the session key joined with the side's
		/// magic string bytes. Any side name other than CLIENT, in any letter case, selects the
		/// server constant; without bit 19 the result is null.
		/// </summary>
		private byte[] DeriveSigningKey(byte[] sessionKey, string side)
		{
			if (sessionKey == null) return null;
			byte[] key = null;
			if ((negotiatedFlags & 1 << 19) == 1 << 19)
			{
				if (side.ToUpper(CultureInfo.InvariantCulture).Equals("CLIENT"))
				{
					key = NtlmAuthenticator.Md5(TextUtil.nL(sessionKey, TextUtil.kP(NtlmAuthenticator.ClientSigningMagic)));
				}
				else
				{
					key = NtlmAuthenticator.Md5(TextUtil.nL(sessionKey, TextUtil.kP(NtlmAuthenticator.ServerSigningMagic)));
				}
			}
			else
			{
				key = null;
			}
			return key;
		}
		/// <summary>
		/// Under bit 19 the session key is first limited by strength: its full length with bit 29,
		/// otherwise TextUtil.Y to 7 bytes with Negotiate56Flag or to 5 bytes without it, and then
		/// MD5-hashed with the side's magic string. Without bit 19 the key is 8 bytes with fixed
		/// trailing values: Negotiate56Flag sets only the last byte to 0xa0, otherwise bytes 5 to 7
		/// become 0xE5, 0x38 and 0xB0.
		/// </summary>
		private byte[] DeriveSealingKey(byte[] sessionKey, string side)
		{
			if (sessionKey == null) return null;
			byte[] key = null;
			if ((negotiatedFlags & 1 << 19) == 1 << 19)
			{
				if (((int)0x20000000 & negotiatedFlags) == unchecked((int)0x20000000))
				{
					key = sessionKey;
				}
				else
				{
					if ((negotiatedFlags & NtlmAuthenticator.Negotiate56Flag) == NtlmAuthenticator.Negotiate56Flag)
					{
						key = TextUtil.Y(sessionKey, 0, 7);
					}
					else
					{
						key = TextUtil.Y(sessionKey, 0, 5);
					}
				}
				if (side.ToUpper(CultureInfo.InvariantCulture).Equals("CLIENT"))
				{
					key = NtlmAuthenticator.Md5(TextUtil.nL(key, TextUtil.kP(ClientSealingMagic)));
				}
				else
				{
					key = NtlmAuthenticator.Md5(TextUtil.nL(key, TextUtil.kP(ServerSealingMagic)));
				}
			}
			else
			{
				if ((negotiatedFlags & NtlmAuthenticator.Negotiate56Flag) == NtlmAuthenticator.Negotiate56Flag)
				{
					key = TextUtil.Y(sessionKey, 0, 8);
					key[key.Length - 1] = 0xa0;
				}
				else
				{
					key = TextUtil.Y(sessionKey, 0, 8);
					key[5] = 0xE5;
					key[6] = 0x38;
					key[7] = 0xB0;
				}
			}
			return key;
		}
		/// <summary>
		/// A CryptographicException from CryptoUtil becomes ErrorCodeException with a hash-specific
		/// message; Md5 below works the same way.
		/// </summary>
		private static byte[] Md4(byte[] data)
		{
			try
			{
				return CryptoUtil.ComputeHashOf("md4", data);
			}
			catch (CryptographicException ex)
			{
				throw new ErrorCodeException(ex, 0, "Could not create MD4 hash.");
			}
		}
		private static byte[] Md5(byte[] data)
		{
			try
			{
				return CryptoUtil.ComputeHashOf("md5", data);
			}
			catch (CryptographicException ex)
			{
				throw new ErrorCodeException(ex, 0, "Could not create MD5 hash.");
			}
		}
		/// <summary>
		/// Creates a new RC4 instance on each call, so every encryption starts afresh from the key;
		/// any failure is wrapped as ErrorCodeException.
		/// </summary>
		private byte[] Rc4Encrypt(byte[] key, byte[] data, int offset, int count)
		{
			try
			{
				SymmetricAlgorithm algorithm = CryptoUtil.CreateSymmetricAlgorithm("rc4");
				CryptoUtil.SetKey(algorithm, key);
				ICryptoTransform encryptor = algorithm.CreateEncryptor();
				return encryptor.TransformFinalBlock(data, offset, count);
			}
			catch (System.Exception ex)
			{
				throw new ErrorCodeException(ex);
			}
		}
		/// <summary>
		/// Spreads the 56 bits of the first 7 key bytes into 8 bytes with seven bits each in the
		/// high positions. The low bit is set when those seven bits hold an even number of ones, so
		/// each byte ends with odd parity. Example: key[0] of 0xFF gives 0xFE, which already has
		/// seven ones and stays 0xFE. key needs at least 7 bytes.
		/// </summary>
		private static byte[] ExpandDesKey(byte[] key)
		{
			byte[] expanded = new byte[8];
			expanded[0] = (byte)(key[0] & 0xfe);
			expanded[1] = (byte)(((key[0] << 7) | ((key[1] & 0xff) >> 1)) & 0xfe);
			expanded[2] = (byte)(((key[1] << 6) | ((key[2] & 0xff) >> 2)) & 0xfe);
			expanded[3] = (byte)(((key[2] << 5) | ((key[3] & 0xff) >> 3)) & 0xfe);
			expanded[4] = (byte)(((key[3] << 4) | ((key[4] & 0xff) >> 4)) & 0xfe);
			expanded[5] = (byte)(((key[4] << 3) | ((key[5] & 0xff) >> 5)) & 0xfe);
			expanded[6] = (byte)(((key[5] << 2) | ((key[6] & 0xff) >> 6)) & 0xfe);
			expanded[7] = (byte)(key[6] << 1 & 0xfe);
			int index = 0;
			while (index < expanded.Length)
			{
				byte value = expanded[index];
				bool evenParity = (((value >> 7) ^ (value >> 6) ^ (value >> 5) ^ (value >> 4) ^ (value >> 3) ^ (value >> 2) ^ (value >> 1)) & 0x1) == 0;
				if (evenParity)
				{
					expanded[index] |= (byte)1;
				}
				++index;
			}
			return expanded;
		}
		/// <summary>
		/// Encrypts one 8-byte block of data into output at offset. When either DesKeyCheck test
		/// holds for the key, those 8 bytes are zeroed instead and no cipher is created; ECB
		/// without padding keeps the result block-sized.
		/// </summary>
		private static void DesEncrypt(byte[] key, byte[] data, byte[] output, int offset)
		{
			if (DesKeyCheck.F(key) || DesKeyCheck.s(key))
			{
				int index = offset;
				while (index < offset + 8)
				{
					output[index] = 0x0;
					++index;
				}
			}
			else
			{
				try
				{
					SymmetricAlgorithm des = CryptoUtil.CreateSymmetricAlgorithm("des");
					CryptoUtil.SetPaddingMode(des, PaddingMode.None);
					CryptoUtil.SetCipherMode(des, CipherMode.ECB);
					CryptoUtil.SetKey(des, key);
					ICryptoTransform encryptor = des.CreateEncryptor();
					encryptor.TransformBlock(data, 0, 8, output, offset);
				}
				catch (System.Exception ex)
				{
					throw new ErrorCodeException(ex, 0, "Could not DES-encrypt data.");
				}
			}
		}
		/// <summary>
		/// Splits the 16-byte hash into three 7-byte keys, the first two by TextUtil.Y at offsets 0
		/// and 7 and the third as bytes 14 and 15 followed by five zeros. Each expanded key
		/// encrypts the same challenge, giving 24 bytes. hash must hold at least 16 bytes and
		/// challenge at least 8.
		/// </summary>
		private static byte[] ComputeDesResponse(byte[] hash, byte[] challenge)
		{
			byte[] response = new byte[24];
			byte[] first = TextUtil.Y(hash, 0, 7);
			byte[] second = TextUtil.Y(hash, 7, 7);
			byte[] third = new byte[7] { hash[14], hash[15], 0, 0, 0, 0, 0 };
			NtlmAuthenticator.DesEncrypt(NtlmAuthenticator.ExpandDesKey(first), challenge, response, 0);
			NtlmAuthenticator.DesEncrypt(NtlmAuthenticator.ExpandDesKey(second), challenge, response, 8);
			NtlmAuthenticator.DesEncrypt(NtlmAuthenticator.ExpandDesKey(third), challenge, response, 16);
			return response;
		}
		private static string FormatWorkstation(string name)
		{
			return name.ToUpper(CultureInfo.InvariantCulture);
		}
		private byte[] ComputeNtHash()
		{
			return NtlmAuthenticator.Md4(NtlmAuthenticator.GetBytes(password, "utf-16"));
		}
		/// <summary>
		/// The upper-cased ASCII password is cut or zero-padded to 14 bytes and split into two
		/// 7-byte halves. Each half, expanded to a DES key, encrypts LmMagic, giving a 16-byte
		/// hash. Example: an 8-character password fills low with its first 7 bytes and high with
		/// one byte and six zeros.
		/// </summary>
		private static byte[] ComputeLmHash(string secret)
		{
			byte[] secretBytes = NtlmAuthenticator.GetBytes(secret.ToUpper(CultureInfo.InvariantCulture), "US-ASCII");
			byte[] low = new byte[7];
			byte[] high = new byte[7];
			int index = 0;
			int limit = Math.Min(7, secretBytes.Length);
			while (index < limit)
			{
				low[index] = secretBytes[index];
				++index;
			}
			while (index < 7)
			{
				low[index] = 0;
				++index;
			}
			limit = Math.Min(14, secretBytes.Length);
			while (index < limit)
			{
				high[index - 7] = secretBytes[index];
				++index;
			}
			while (index < 14)
			{
				high[index - 7] = 0;
				++index;
			}
			byte[] hash = new byte[16];
			NtlmAuthenticator.DesEncrypt(NtlmAuthenticator.ExpandDesKey(low), NtlmAuthenticator.LmMagic, hash, 0);
			NtlmAuthenticator.DesEncrypt(NtlmAuthenticator.ExpandDesKey(high), NtlmAuthenticator.LmMagic, hash, 8);
			return hash;
		}
		/// <summary>
		/// Data comes first and the key second; each caller in this class relies on that order.
		/// </summary>
		private static byte[] HmacMd5Hash(byte[] data, byte[] key)
		{
			try
			{
				HmacMD5 hmac = new HmacMD5(key);
				return hmac.ComputeHash(data);
			}
			catch (CryptographicException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}
		/// <summary>
		/// Returns the HMAC-MD5 under hash of serverChallenge followed by data, with data appended
		/// after the MAC: 8-byte data gives 24 bytes, and a blob gives 16 plus its length.
		/// </summary>
		private static byte[] ComputeV2Response(byte[] hash, byte[] data, byte[] serverChallenge)
		{
			byte[] input = new byte[serverChallenge.Length + data.Length];
			ArrayCopier.Y(serverChallenge, 0, input, 0, serverChallenge.Length);
			ArrayCopier.Y(data, 0, input, serverChallenge.Length, data.Length);
			byte[] mac = NtlmAuthenticator.HmacMd5Hash(input, hash);
			byte[] response = new byte[mac.Length + data.Length];
			ArrayCopier.Y(mac, 0, response, 0, mac.Length);
			ArrayCopier.Y(data, 0, response, mac.Length, data.Length);
			return response;
		}
		/// <summary>
		/// Null or empty data gives an empty string; otherwise the text from TextUtil.e is passed
		/// through TextUtil.kc.
		/// </summary>
		private static string FormatRawData(byte[] data)
		{
			if (data == null || data.Length == 0) return "";
			return TextUtil.kc(TextUtil.e(data, false));
		}
		/// <summary>
		/// Logs the specified authentication token.
		/// </summary>
		/// <param name="token">The data to log.</param>
		/// <param name="output">Where to log to.</param>
		internal static void LogToken(byte[] token, TextBuffer output)
		{
			if (output == null) return;
			if (token == null || token.Length == 0)
			{
				output.AppendText("Token is empty.").AppendText("\r\n");
				return;
			}
			if (ByteBuffer.y(token, TextUtil.kP("NTLMSSP")))
			{
				output.AppendText("Found NTLM token:").AppendText("\r\n");
				output.AppendText("\tLength: ").AppendObject(token.Length).AppendText("\r\n");
				try
				{
					PacketBuffer reader = new ExtendedPacketBuffer(token);
					string signature = reader.ReadCString();
					int messageType = reader.ReadInt32();
					output.AppendText("\tNTLMSSP Signature: " + signature).AppendText("\r\n");
					if (messageType == 2)
					{
						output.AppendText("\tNTLM Message Type: Challenge").AppendText("\r\n");
						int targetNameLength = reader.ReadInt16();
						int targetNameMaxLength = reader.ReadInt16();
						int targetNameOffset = reader.ReadInt32();
						int flags = reader.ReadInt32();
						output.AppendText("\tFlags: ").AppendText(TextUtil.kA(flags)).AppendText("\r\n");
						// As in CreateAuthenticateMessage, bit value 1 selects utf-16 for the
						// strings in the challenge.
						string encoding = "ASCII";
						if ((flags & 1) == 1)
						{
							encoding = "utf-16";
						}
						NtlmAuthenticator.LogStringField("Target Name: ", reader, targetNameOffset, targetNameLength, targetNameMaxLength, encoding, output);
						byte[] challenge = reader.ReadBytes(8);
						output.AppendText("\tChallenge: ").AppendText(TextUtil.kc(MultiFormatCodec.ToHex(challenge, true))).AppendText("\r\n");
						// The 8 reserved bytes are read only when bit 14 is set, so the target
						// info and version positions shift with that bit.
						if ((flags & 1 << 14) == 1 << 14)
						{
							byte[] reserved = reader.ReadBytes(8);
							output.AppendText("\tReserved: ").AppendText(TextUtil.kc(MultiFormatCodec.ToHex(reserved, true))).AppendText("\r\n");
						}
						if ((flags & 1 << 23) == 1 << 23)
						{
							int infoLength = reader.ReadInt16();
							int infoMaxLength = reader.ReadInt16();
							int infoOffset = reader.ReadInt32();
							if (infoLength > 0)
							{
								// The length is capped at the smaller of length and maximum length
								// before the bytes are fetched; LogStringField and LogBytesField
								// apply the same rule.
								byte[] info = reader.GetBytesAt(infoOffset, infoLength < infoMaxLength ? infoLength : infoMaxLength);
								output.AppendText("\tTarget Information: ");
								PacketBuffer infoReader = new ExtendedPacketBuffer(info);
								DataFrame item = new DataFrame(infoReader);
								while (item.Kind != 0)
								{
									output.AppendText("Type: ");
									switch (item.Kind)
									{
										case 1:
											output.AppendText("1 (Server name)");
											break;
										case 2:
											output.AppendText("2 (Domain name)");
											break;
										case 3:
											output.AppendText("3 (DNS server name)");
											break;
										case 4:
											output.AppendText("4 (DNS domain name)");
											break;
										case 7:
											output.AppendText("7 (Timestamp)");
											break;
										default:
											output.AppendObject(item.Kind);
											break;
									}
									// The payload is first decoded as utf-16 through TextUtil.nn;
									// a kind 7 entry then replaces that text with a date.
									string text = TextUtil.nn(item.Payload, "utf-16");
									if (item.Kind == 7)
									{
										// The serialized entry is read back with its 4 header
										// bytes skipped, leaving the 64-bit value.
										PacketBuffer timestampReader = new ExtendedPacketBuffer(item.Serialize());
										timestampReader.ReadBytes(4);
										long timestamp = timestampReader.ReadInt64();
										// Convert from Win32 FILETIME.
										timestamp = timestamp / 10000;
										// Division comes before the subtraction here, the reverse
										// of CreateBlob, so 116444736000000000 maps back to 0.
										timestamp -= (long)11644473600000;
										DateValue date = new DateValue(timestamp);
										text = date.ToString();
									}
									output.AppendText(", Data: ").AppendText(text);
									output.AppendText("\t");
									item = new DataFrame(infoReader);
								}
								output.AppendText("\r\n");
							}
						}
						if ((flags & 1 << 25) == 1 << 25)
						{
							NtlmAuthenticator.LogVersion(reader, output);
						}
					}
					else if (messageType == 1)
					{
						output.AppendText("\tNTLM Message Type: Negotiate").AppendText("\r\n");
						int flags = reader.ReadInt32();
						output.AppendText("\tFlags: ").AppendText(TextUtil.kA(flags)).AppendText("\r\n");
						// Descriptors are read only when the valid length exceeds 16; a shorter
						// message holds only signature, type and flags.
						if (reader.GetValidLength() > 16)
						{
							int domainLength = reader.ReadInt16();
							int domainMaxLength = reader.ReadInt16();
							int domainOffset = reader.ReadInt32();
							// payloadStart tracks the lowest data offset; if the reader hasn't
							// reached it, the bytes in between are logged as a version block. A
							// zero offset from an empty field instead lets any remaining bytes
							// count.
							int payloadStart = domainOffset;
							int workstationLength = reader.ReadInt16();
							int workstationMaxLength = reader.ReadInt16();
							int workstationOffset = reader.ReadInt32();
							if (payloadStart > workstationOffset)
							{
								payloadStart = workstationOffset;
							}
							if (reader.GetPosition() < payloadStart || (payloadStart <= 0 && reader.GetRemaining() > 0))
							{
								NtlmAuthenticator.LogVersion(reader, output);
							}
							// Negotiate strings are always decoded as ASCII here.
							NtlmAuthenticator.LogStringField("Supplied Domain", reader, domainOffset, domainLength, domainMaxLength, "ASCII", output);
							NtlmAuthenticator.LogStringField("Supplied Workstation", reader, workstationOffset, workstationLength, workstationMaxLength, "ASCII", output);
						}
					}
					else if (messageType == 3)
					{
						output.AppendText("\tNTLM Message Type: Authenticate").AppendText("\r\n");
						int lmLength = reader.ReadInt16();
						int lmMaxLength = reader.ReadInt16();
						int lmOffset = reader.ReadInt32();
						int payloadStart = lmOffset;
						int ntLength = reader.ReadInt16();
						int ntMaxLength = reader.ReadInt16();
						int ntOffset = reader.ReadInt32();
						if (payloadStart > ntOffset)
						{
							payloadStart = ntOffset;
						}
						int domainLength = reader.ReadInt16();
						int domainMaxLength = reader.ReadInt16();
						int domainOffset = reader.ReadInt32();
						if (payloadStart > domainOffset)
						{
							payloadStart = domainOffset;
						}
						int userLength = reader.ReadInt16();
						int userMaxLength = reader.ReadInt16();
						int userOffset = reader.ReadInt32();
						if (payloadStart > userOffset)
						{
							payloadStart = userOffset;
						}
						int workstationLength = reader.ReadInt16();
						int workstationMaxLength = reader.ReadInt16();
						int workstationOffset = reader.ReadInt32();
						if (payloadStart > workstationOffset)
						{
							payloadStart = workstationOffset;
						}
						int keyLength = 0;
						int keyMaxLength = 0;
						int keyOffset = 0;
						int flags = 0;
						// The session key descriptor and flags are read only if header space
						// remains before the first payload; without them no flags are logged and
						// the strings are decoded as ASCII.
						if (reader.GetPosition() < payloadStart || (payloadStart <= 0 && reader.GetRemaining() > 0))
						{
							keyLength = reader.ReadInt16();
							keyMaxLength = reader.ReadInt16();
							keyOffset = reader.ReadInt32();
							flags = reader.ReadInt32();
							output.AppendText("\tFlags: ").AppendText(TextUtil.kA(flags)).AppendText("\r\n");
							if (reader.GetPosition() < payloadStart || (payloadStart <= 0 && reader.GetRemaining() > 0))
							{
								NtlmAuthenticator.LogVersion(reader, output);
							}
						}
						string encoding = "ASCII";
						if ((flags & 1) == 1)
						{
							encoding = "utf-16";
						}
						NtlmAuthenticator.LogStringField("Domain Name", reader, domainOffset, domainLength, domainMaxLength, encoding, output);
						NtlmAuthenticator.LogStringField("User", reader, userOffset, userLength, userMaxLength, encoding, output);
						NtlmAuthenticator.LogStringField("Workstation", reader, workstationOffset, workstationLength, workstationMaxLength, encoding, output);
						NtlmAuthenticator.LogBytesField("LM/LMv2 Response", reader, lmOffset, lmLength, lmMaxLength, output);
						NtlmAuthenticator.LogBytesField("NTLM/NTLMv2 Response", reader, ntOffset, ntLength, ntMaxLength, output);
						NtlmAuthenticator.LogBytesField("Session Key", reader, keyOffset, keyLength, keyMaxLength, output);
					}
				}
				catch (System.Exception ex)
				{
					output.AppendText("Log token error: " + ErrorCodeException.GetFullMessage(ex)).AppendText("\r\n");
				}
			}
			else if ((token[0] & 0x60) == 0x60)
			{
				output.AppendText("Found GSS-API token:").AppendText("\r\n");
				try
				{
					BerStream stream = new BerStream(token);
					// The outer wrapper is narrowed to its contents so the mechanism OID can be
					// read first.
					stream.NarrowToValue();
					string oid = stream.ReadOidText();
					output.AppendText("\tOID: ").AppendText(oid).AppendText("\r\n");
					if (oid != null && oid.Equals("1.3.6.1.5.5.2"))
					{
						output.AppendText("\tFound SPNEGO token. ");
						stream = stream.ReadNested();
						// At the top, context tag 160 is labelled NegTokenInit and 161
						// NegTokenTarg; inside the init token, 160 holds the mech types and 162
						// the mech token.
						if (stream.GetContextTag() == 160)
						{
							output.AppendText("Init token (NegTokenInit):").AppendText("\r\n");
							stream = stream.ReadNested();
							while (!stream.IsExhausted())
							{
								BerStream element = stream.ReadNested();
								if (element.GetContextTag() == 160)
								{
									output.AppendText("\t\tFound mech types: ").AppendText("\r\n");
									element = element.ReadNested();
									while (!element.IsExhausted())
									{
										output.AppendText("\t\t\t").AppendText(element.ReadOidText()).AppendText("\r\n");
									}
								}
								else if (element.GetContextTag() == 162)
								{
									byte[] mechToken = element.ReadContent();
									output.AppendText("\t\tFound mech token, length is ").AppendObject(mechToken.Length).AppendText(".");
									// A mech token is examined further only when its first byte
									// has both 0x60 bits set, and its OID decides whether it is
									// logged as Kerberos.
									if (mechToken.Length > 0 && (mechToken[0] & 0x60) == 0x60)
									{
										BerStream mechStream = new BerStream(mechToken);
										mechStream.NarrowToValue();
										string mechOid = mechStream.ReadOidText();
										if (mechOid != null && mechOid.Equals("1.2.840.113554.1.2.2"))
										{
											output.AppendText(" Kerberos ");
											// Two bytes follow the Kerberos OID; the first selects
											// the label, and the second is skipped.
											int tokenType = mechStream.ReadByte();
											mechStream.ReadByte();
											if (tokenType == 0x1)
											{
												output.AppendText("KRB_AP_REQ token:").AppendText("\r\n");
												NtlmAuthenticator.LogKerberosToken(mechStream, output, "\t\t\t");
											}
											else if (tokenType == 0x2)
											{
												output.AppendText("KRB_AP_REP token:").AppendText("\r\n");
												NtlmAuthenticator.LogKerberosToken(mechStream, output, "\t\t\t");
											}
											else if (tokenType == 0x3)
											{
												output.AppendText("KRB_ERROR token:").AppendText("\r\n");
												NtlmAuthenticator.LogKerberosToken(mechStream, output, "\t\t\t");
											}
											else
											{
												output.AppendText("Unknown type(").AppendObject(tokenType).AppendText(")").AppendText("\r\n");
											}
										}
										else
										{
											output.AppendText("\t\tUnknown mech token, OID is ").AppendText(mechOid).AppendText("\r\n");
										}
									}
									else
									{
										output.AppendText("\r\n");
									}
								}
							}
						}
						else if (stream.GetContextTag() == 161)
						{
							output.AppendText("Response token (NegTokenTarg).").AppendText("\r\n");
						}
						else
						{
							output.AppendText("Unknown token type (").AppendObject(stream.GetContextTag()).AppendText(").").AppendText("\r\n");
						}
					}
					else
					{
						output.AppendText("Unknown token OID.");
					}
				}
				catch (System.Exception ex)
				{
					output.AppendText("Log token error: " + ErrorCodeException.GetFullMessage(ex)).AppendText("\r\n");
				}
			}
			else
			{
				output.AppendText("Unknown token type.").AppendText("\r\n");
			}
			output.AppendText("\tRaw Data: ").AppendText(NtlmAuthenticator.FormatRawData(token)).AppendText("\r\n");
		}
		/// <summary>
		/// Reads the 8-byte block that WriteVersion writes: two single bytes, a 16-bit build, three
		/// skipped bytes and the revision.
		/// </summary>
		private static void LogVersion(PacketBuffer reader, TextBuffer output)
		{
			output.AppendText("\tOS Version: Version ");
			output.AppendByte(reader.ReadByte());
			output.AppendChar('.');
			output.AppendByte(reader.ReadByte());
			output.AppendText(" (Build ");
			output.AppendObject(reader.ReadInt16());
			output.AppendText("); ");
			reader.ReadBytes(3);
			output.AppendText("NTLM Current Revision ");
			output.AppendByte(reader.ReadByte()).AppendText("\r\n");
		}
		private static void LogStringField(string label, PacketBuffer reader, int offset, int length, int maxLength, string encoding, TextBuffer output)
		{
			// Nothing is logged for a zero or negative length; decoding failures propagate to the
			// catch blocks in LogToken.
			if (length > 0)
			{
				byte[] data = reader.GetBytesAt(offset, length < maxLength ? length : maxLength);
				output.AppendText("\t" + label + ": ").AppendText(NtlmAuthenticator.GetString(data, encoding)).AppendText("\r\n");
			}
		}
		private static void LogBytesField(string label, PacketBuffer reader, int offset, int length, int maxLength, TextBuffer output)
		{
			if (length > 0)
			{
				byte[] data = reader.GetBytesAt(offset, length < maxLength ? length : maxLength);
				// Like LogStringField, but the bytes are formatted through TextUtil.C and
				// TextUtil.kc instead of being decoded.
				output.AppendText("\t" + label + ": ").AppendText(TextUtil.kc(TextUtil.C(8, data, true))).AppendText("\r\n");
			}
		}
		/// <summary>
		/// Logs the specified Kerberos token as a data dump.
		/// </summary>
		/// <param name="stream">The token to log.</param>
		/// <param name="output">Where to log to.</param>
		/// <param name="indent">The prefix of each log line.</param>
		private static void LogKerberosToken(BerStream stream, TextBuffer output, string indent)
		{
			// Reads nested elements strictly in sequence: the protocol version, the message type,
			// then for type 14 the options, ticket and authenticator. Any exception goes to the
			// caller, where LogToken's catch logs it.
			if (stream == null || output == null) return;
			if (indent == null) indent = "";
			stream = stream.ReadNested();
			stream.NarrowToValue();
			BerStream element = stream.ReadNested();
			output.AppendText(indent).AppendText("Pvno : ").AppendObject(element.ReadInteger()).AppendText("\r\n");
			element = stream.ReadNested();
			int messageType = element.ReadInteger();
			output.AppendText(indent).AppendText("NSG Type : ");
			if (messageType == 14)
			{
				output.AppendText("AP-REQ (14)").AppendText("\r\n");
				element = stream.ReadNested();
				output.AppendText(indent).AppendText("APOptions: ");
				byte[] options = element.ReadContent();
				if (options != null && options.Length >= 4)
				{
					// The option bits come from the byte four from the end of the content: 64 is
					// labelled use-session-key and 32 mutual-required.
					output.AppendText("use-session-key(").AppendText((options[options.Length - 4] & 64) == 64 ? "1": "0").AppendText(") ");
					output.AppendText("mutual-required(").AppendText((options[options.Length - 4] & 32) == 32 ? "1": "0").AppendText(") ");
					output.AppendText(TextUtil.kc(TextUtil.C(8, options, true))).AppendText("\r\n");
				}
				else
				{
					output.AppendText("Unknown").AppendText("\r\n");
				}
				element = stream.ReadNested();
				BerStream ticket = element.ReadNested();
				ticket.NarrowToValue();
				element = ticket.ReadNested();
				output.AppendText(indent).AppendText("Ticket: ").AppendText("\r\n");
				output.AppendText(indent).AppendText("\tTkt-vno: ").AppendObject(element.ReadInteger()).AppendText("\r\n");
				element = ticket.ReadNested();
				output.AppendText(indent).AppendText("\tRealm: ").AppendText(TextUtil.kU(element.ReadContent())).AppendText("\r\n");
				element = ticket.ReadNested();
				element.NarrowToValue();
				// The principal's name type is the first nested integer, and the following
				// sequence is read element by element for the name parts.
				output.AppendText(indent).AppendText("\tPrincipal Name: type(").AppendObject(element.ReadNested().ReadInteger()).AppendText(")").AppendText("\r\n");
				element = element.ReadNested();
				element.NarrowToValue();
				while (!element.IsExhausted())
				{
					output.AppendText(indent).AppendText("\t\tName: ").AppendText(TextUtil.kU(element.ReadContent())).AppendText("\r\n");
				}
				element = stream.ReadNested();
				element = element.ReadNested();
				element.NarrowToValue();
				// Only the authenticator's encryption type is logged, not its cipher text.
				output.AppendText(indent).AppendText("Authenticator Encryption Type: ").AppendObject(element.ReadInteger()).AppendText("\r\n");
			}
			else if (messageType == 30)
			{
				output.AppendText("KRB-ERROR (30)").AppendText("\r\n");
			}
			else
			{
				output.AppendText("Unknown (").AppendObject(messageType).AppendText(")").AppendText("\r\n");
			}
		}
		/// <summary>
		/// Key derivation constants; the trailing NUL is part of each string, and the bytes that
		/// TextUtil.kP returns for it are joined after the session key before hashing.
		/// </summary>
		private static string ClientSigningMagic = "session key to client-to-server signing key magic constant\0";
		private static string ClientSealingMagic = "session key to client-to-server sealing key magic constant\0";
		private static string ServerSigningMagic = "session key to server-to-client signing key magic constant\0";
		private static string ServerSealingMagic = "session key to server-to-client sealing key magic constant\0";
		/// <summary>
		/// Masking an int with this uint widens both to long, so the equality tests still hold when
		/// negotiatedFlags is negative with bit 31 set.
		/// </summary>
		private static uint Negotiate56Flag = 0x80000000;
		/// <summary>
		/// Version block values that WriteVersion writes; the build goes out as 16 bits and the
		/// revision as a single byte.
		/// </summary>
		private static byte VersionMajor = 0x0;
		private static byte VersionMinor = 0x0;
		private static int VersionBuild = 0x0;
		private static int NtlmRevision = 15;
		/// <summary>
		/// Fixed 8-byte plaintext that ComputeLmHash encrypts under each half of the password.
		/// </summary>
		private static byte[] LmMagic = new byte[] {0x4B, 0x47, 0x53, 0x21, 0x40, 0x23, 0x24, 0x25};
		/// <summary>
		/// Byte pattern that IsSpnegoName passes to ByteBuffer.X together with the converted value.
		/// </summary>
		private static byte[] KerberosOid = new byte[] {0x2A, 0x86, 0x48, 0x86, 0xF7, 0x12, 0x01, 0x02, 0x02};
	}
}
