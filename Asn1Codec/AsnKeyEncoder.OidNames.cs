/*
 * Turns dotted object identifiers into readable names, and serializes RSA and DSA key parameters
 * into DER-style ASN.1 structures, optionally wrapped as PEM text. OidToName is a standalone
 * lookup. The three encoders each build nested BerStream objects, open them as SEQUENCEs, fill
 * them in field order and place inner streams inside outer ones before calling GetEncoded.
 * EncodeRsaPem reuses EncodeRsaKey for the inner key bytes and then adds the version and algorithm
 * identifier around them, so both methods must agree on when a key counts as private. TextUtil
 * supplies the PEM wrapping and the final byte-to-ASCII conversion.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
namespace Asn1Codec { 
internal sealed partial class AsnKeyEncoder {

	/// <summary>
	/// Looks up an OID in a fixed chain of exact string comparisons and returns the name for the
	/// first match, testing from top to bottom. String.Equals is ordinal and compares the whole
	/// string, so a prefix never matches a longer OID: "1.2.840.113549.1.1.11" returns
	/// "RSA_SHA256RSA", not "PKCS_1". A null argument throws at the first Equals call.
	/// </summary>
	public static String OidToName(String oid)  {
		// differs is reused for every comparison; when it is false the OID matched and the method
		// returns at once.
		bool differs = !oid.Equals("1.2.840.113549");
		if (!differs)
			return "RSA";
		differs = !oid.Equals("1.2.840.113549.1");
		if (!differs)
			return "PKCS";
		differs = !oid.Equals("1.2.840.113549.2");
		if (!differs)
			return "RSA_HASH";
		differs = !oid.Equals("1.2.840.113549.3");
		if (!differs)
			return "RSA_ENCRYPT";
		differs = !oid.Equals("1.2.840.113549.1.1");
		if (!differs)
			return "PKCS_1";
		differs = !oid.Equals("1.2.840.113549.1.2");
		if (!differs)
			return "PKCS_2";
		differs = !oid.Equals("1.2.840.113549.1.3");
		if (!differs)
			return "PKCS_3";
		differs = !oid.Equals("1.2.840.113549.1.4");
		if (!differs)
			return "PKCS_4";
		differs = !oid.Equals("1.2.840.113549.1.5");
		if (!differs)
			return "PKCS_5";
		differs = !oid.Equals("1.2.840.113549.1.6");
		if (!differs)
			return "PKCS_6";
		differs = !oid.Equals("1.2.840.113549.1.7");
		if (!differs)
			return "PKCS_7";
		differs = !oid.Equals("1.2.840.113549.1.8");
		if (!differs)
			return "PKCS_8";
		differs = !oid.Equals("1.2.840.113549.1.9");
		if (!differs)
			return "PKCS_9";
		differs = !oid.Equals("1.2.840.113549.1.10");
		if (!differs)
			return "PKCS_10";
		differs = !oid.Equals("1.2.840.113549.1.12");
		if (!differs)
			return "PKCS_12";
		differs = !oid.Equals("1.2.840.113549.2.2");
		if (!differs)
			return "RSA_MD2";
		differs = !oid.Equals("1.2.840.113549.2.4");
		if (!differs)
			return "RSA_MD4";
		differs = !oid.Equals("1.2.840.113549.2.5");
		if (!differs)
			return "RSA_MD5";
		// This is the rsaEncryption identifier that EncodeRsaPem writes into its
		// AlgorithmIdentifier, so that encoder's own OID maps back to "RSA_RSA" here.
		differs = !oid.Equals("1.2.840.113549.1.1.1");
		if (!differs)
			return "RSA_RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.2");
		if (!differs)
			return "RSA_MD2RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.3");
		if (!differs)
			return "RSA_MD4RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.4");
		if (!differs)
			return "RSA_MD5RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.5");
		if (!differs)
			return "RSA_SHA1RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.6");
		if (!differs)
			return "RSA_SETOAEP_RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.11");
		if (!differs)
			return "RSA_SHA256RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.12");
		if (!differs)
			return "RSA_SHA384RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.13");
		if (!differs)
			return "RSA_SHA512RSA";
		differs = !oid.Equals("1.2.840.113549.1.1.14");
		if (!differs)
			return "RSA_SHA224RSA";
		differs = !oid.Equals("1.2.840.113549.1.3.1");
		if (!differs)
			return "RSA_DH";
		differs = !oid.Equals("1.2.840.113549.1.7.1");
		if (!differs)
			return "RSA_data";
		differs = !oid.Equals("1.2.840.113549.1.7.2");
		if (!differs)
			return "RSA_signedData";
		differs = !oid.Equals("1.2.840.113549.1.7.3");
		if (!differs)
			return "RSA_envelopedData";
		differs = !oid.Equals("1.2.840.113549.1.7.4");
		if (!differs)
			return "RSA_signEnvData";
		differs = !oid.Equals("1.2.840.113549.1.7.5");
		if (!differs)
			return "RSA_digestedData";
		differs = !oid.Equals("1.2.840.113549.1.7.5");
		if (!differs)
			return "RSA_hashedData";
		differs = !oid.Equals("1.2.840.113549.1.7.6");
		if (!differs)
			return "RSA_encryptedData";
		differs = !oid.Equals("1.2.840.113549.1.9.1");
		if (!differs)
			return "RSA_emailAddr";
		differs = !oid.Equals("1.2.840.113549.1.9.2");
		if (!differs)
			return "RSA_unstructName";
		differs = !oid.Equals("1.2.840.113549.1.9.3");
		if (!differs)
			return "RSA_contentType";
		differs = !oid.Equals("1.2.840.113549.1.9.4");
		if (!differs)
			return "RSA_messageDigest";
		differs = !oid.Equals("1.2.840.113549.1.9.5");
		if (!differs)
			return "RSA_signingTime";
		differs = !oid.Equals("1.2.840.113549.1.9.6");
		if (!differs)
			return "RSA_counterSign";
		differs = !oid.Equals("1.2.840.113549.1.9.7");
		if (!differs)
			return "RSA_challengePwd";
		differs = !oid.Equals("1.2.840.113549.1.9.8");
		if (!differs)
			return "RSA_unstructAddr";
		differs = !oid.Equals("1.2.840.113549.1.9.9");
		if (!differs)
			return "RSA_extCertAttrs";
		differs = !oid.Equals("1.2.840.113549.1.9.15");
		if (!differs)
			return "RSA_SMIMECapabilities";
		// RSA_preferSignedData sits one arc below RSA_SMIMECapabilities, but because each check is
		// a separate exact match it is returned only for the full longer OID.
		differs = !oid.Equals("1.2.840.113549.1.9.15.1");
		if (!differs)
			return "RSA_preferSignedData";
		differs = !oid.Equals("1.2.840.113549.3.2");
		if (!differs)
			return "RSA_RC2CBC";
		differs = !oid.Equals("1.2.840.113549.3.4");
		if (!differs)
			return "RSA_RC4";
		differs = !oid.Equals("1.2.840.113549.3.7");
		if (!differs)
			return "RSA_DES_EDE3_CBC";
		differs = !oid.Equals("1.2.840.113549.3.9");
		if (!differs)
			return "RSA_RC5_CBCPad";
		differs = !oid.Equals("1.2.840.10046");
		if (!differs)
			return "ANSI_x942";
		differs = !oid.Equals("1.2.840.10046.2.1");
		if (!differs)
			return "ANSI_x942_DH";
		differs = !oid.Equals("1.2.840.10040");
		if (!differs)
			return "X957";
		// This OID, mapped to "X957_DSA", is the same one EncodeDsaPem writes as its algorithm
		// identifier.
		differs = !oid.Equals("1.2.840.10040.4.1");
		if (!differs)
			return "X957_DSA";
		differs = !oid.Equals("1.2.840.10040.4.3");
		if (!differs)
			return "DATA_STRUCTURE";
		differs = !oid.Equals("2.16.840.1.101.3.4.3.2");
		if (!differs)
			return "dsa-with-sha256";
		// Short arcs such as "2.5" and "1.3.14" name whole subtrees, and only an exact match
		// returns them; any OID below them has to be listed on its own.
		differs = !oid.Equals("2.5");
		if (!differs)
			return "DS";
		differs = !oid.Equals("2.5.8");
		if (!differs)
			return "DSALG";
		differs = !oid.Equals("2.5.8.1");
		if (!differs)
			return "DSALG_CRPT";
		differs = !oid.Equals("2.5.8.2");
		if (!differs)
			return "DSALG_HASH";
		differs = !oid.Equals("2.5.8.3");
		if (!differs)
			return "DSALG_SIGN";
		differs = !oid.Equals("2.5.8.1.1");
		if (!differs)
			return "DSALG_RSA";
		differs = !oid.Equals("1.3.14");
		if (!differs)
			return "OIW";
		differs = !oid.Equals("1.3.14.3.2");
		if (!differs)
			return "OIWSEC";
		differs = !oid.Equals("1.3.14.3.2.2");
		if (!differs)
			return "OIWSEC_md4RSA";
		differs = !oid.Equals("1.3.14.3.2.3");
		if (!differs)
			return "OIWSEC_md5RSA";
		differs = !oid.Equals("1.3.14.3.2.4");
		if (!differs)
			return "OIWSEC_md4RSA2";
		differs = !oid.Equals("1.3.14.3.2.6");
		if (!differs)
			return "OIWSEC_desECB";
		differs = !oid.Equals("1.3.14.3.2.7");
		if (!differs)
			return "OIWSEC_desCBC";
		differs = !oid.Equals("1.3.14.3.2.8");
		if (!differs)
			return "OIWSEC_desOFB";
		differs = !oid.Equals("1.3.14.3.2.9");
		if (!differs)
			return "OIWSEC_desCFB";
		differs = !oid.Equals("1.3.14.3.2.10");
		if (!differs)
			return "OIWSEC_desMAC";
		differs = !oid.Equals("1.3.14.3.2.11");
		if (!differs)
			return "OIWSEC_rsaSign";
		differs = !oid.Equals("1.3.14.3.2.12");
		if (!differs)
			return "OIWSEC_dsa";
		differs = !oid.Equals("1.3.14.3.2.13");
		if (!differs)
			return "OIWSEC_shaDSA";
		differs = !oid.Equals("1.3.14.3.2.14");
		if (!differs)
			return "OIWSEC_mdc2RSA";
		differs = !oid.Equals("1.3.14.3.2.15");
		if (!differs)
			return "OIWSEC_shaRSA";
		differs = !oid.Equals("1.3.14.3.2.16");
		if (!differs)
			return "OIWSEC_dhCommMod";
		differs = !oid.Equals("1.3.14.3.2.17");
		if (!differs)
			return "OIWSEC_desEDE";
		differs = !oid.Equals("1.3.14.3.2.18");
		if (!differs)
			return "OIWSEC_sha";
		differs = !oid.Equals("1.3.14.3.2.19");
		if (!differs)
			return "OIWSEC_mdc2";
		differs = !oid.Equals("1.3.14.3.2.20");
		if (!differs)
			return "OIWSEC_dsaComm";
		differs = !oid.Equals("1.3.14.3.2.21");
		if (!differs)
			return "OIWSEC_dsaCommSHA";
		differs = !oid.Equals("1.3.14.3.2.22");
		if (!differs)
			return "OIWSEC_rsaXchg";
		differs = !oid.Equals("1.3.14.3.2.23");
		if (!differs)
			return "OIWSEC_keyHashSeal";
		differs = !oid.Equals("1.3.14.3.2.24");
		if (!differs)
			return "OIWSEC_md2RSASign";
		differs = !oid.Equals("1.3.14.3.2.25");
		if (!differs)
			return "OIWSEC_md5RSASign";
		differs = !oid.Equals("1.3.14.3.2.26");
		if (!differs)
			return "OIWSEC_sha1";
		differs = !oid.Equals("1.3.14.3.2.27");
		if (!differs)
			return "OIWSEC_dsaSHA1";
		differs = !oid.Equals("1.3.14.3.2.28");
		if (!differs)
			return "OIWSEC_dsaCommSHA1";
		differs = !oid.Equals("1.3.14.3.2.29");
		if (!differs)
			return "OIWSEC_sha1RSASign";
		differs = !oid.Equals("1.3.14.7.2");
		if (!differs)
			return "OIWDIR";
		differs = !oid.Equals("1.3.14.7.2.1");
		if (!differs)
			return "OIWDIR_CRPT";
		differs = !oid.Equals("1.3.14.7.2.2");
		if (!differs)
			return "OIWDIR_HASH";
		differs = !oid.Equals("1.3.14.7.2.3");
		if (!differs)
			return "OIWDIR_SIGN";
		differs = !oid.Equals("1.3.14.7.2.2.1");
		if (!differs)
			return "OIWDIR_md2";
		differs = !oid.Equals("1.3.14.7.2.3.1");
		if (!differs)
			return "OIWDIR_md2RSA";
		differs = !oid.Equals("2.16.840.1.101.2.1");
		if (!differs)
			return "INFOSEC";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.1");
		if (!differs)
			return "INFOSEC_sdnsSignature";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.2");
		if (!differs)
			return "INFOSEC_mosaicSignature";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.3");
		if (!differs)
			return "INFOSEC_sdnsConfidentiality";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.4");
		if (!differs)
			return "INFOSEC_mosaicConfidentiality";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.5");
		if (!differs)
			return "INFOSEC_sdnsIntegrity";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.6");
		if (!differs)
			return "INFOSEC_mosaicIntegrity";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.7");
		if (!differs)
			return "INFOSEC_sdnsTokenProtection";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.8");
		if (!differs)
			return "INFOSEC_mosaicTokenProtection";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.9");
		if (!differs)
			return "INFOSEC_sdnsKeyManagement";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.10");
		if (!differs)
			return "INFOSEC_mosaicKeyManagement";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.11");
		if (!differs)
			return "INFOSEC_sdnsKMandSig";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.12");
		if (!differs)
			return "INFOSEC_mosaicKMandSig";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.13");
		if (!differs)
			return "INFOSEC_SuiteASignature";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.14");
		if (!differs)
			return "INFOSEC_SuiteAConfidentiality";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.15");
		if (!differs)
			return "INFOSEC_SuiteAIntegrity";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.16");
		if (!differs)
			return "INFOSEC_SuiteATokenProtection";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.17");
		if (!differs)
			return "INFOSEC_SuiteAKeyManagement";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.18");
		if (!differs)
			return "INFOSEC_SuiteAKMandSig";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.19");
		if (!differs)
			return "INFOSEC_mosaicUpdatedSig";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.20");
		if (!differs)
			return "INFOSEC_mosaicKMandUpdSig";
		differs = !oid.Equals("2.16.840.1.101.2.1.1.21");
		if (!differs)
			return "INFOSEC_mosaicUpdatedInteg";
		// Nothing matched, so the input comes back unchanged; for example "1.2.3" returns "1.2.3",
		// and a caller cannot tell from the result alone whether a name was found.
		return oid;
	}

	/// <summary>
	/// Writes the PKCS #1 RSA key layout: a SEQUENCE of INTEGERs in the fixed order modulus, public
	/// exponent, D, P, Q, DP, DQ, InverseQ, preceded by version 0 for a private key. Null or empty
	/// components are left out rather than written as zero, so a key with only Modulus and Exponent
	/// gives a two-INTEGER SEQUENCE with no version. With asPem the bytes are wrapped under a PEM
	/// label; otherwise the raw encoding is returned.
	/// </summary>
	public static byte[] EncodeRsaKey(RSAParameters key, bool asPem)  {
		BerStream stream = new BerStream();
		stream.UseSequenceTag();
		// A key counts as private when D is present, or when both P and Q are present even without
		// D; for example, an empty D with P and Q set still gives isPrivate true and adds a
		// version field.
		bool isPrivate = !(key.D == null || key.D.Length <= 0) || key.P != null && key.P.Length > 0 && (key.Q != null && key.Q.Length > 0);
		bool skip = !isPrivate;
		// The leading version INTEGER 0 is written only for private keys; public output starts
		// directly with the modulus.
		if (!skip)
			stream.WriteInteger(0);
		// RSAParameters holds each component as an unsigned big-endian byte array, which is why
		// every one goes through the unsigned integer writer.
		skip = key.Modulus == null || !(key.Modulus.Length > 0);
		if (!skip)
			stream.WriteUnsignedInteger(key.Modulus);
		skip = key.Exponent == null || !(key.Exponent.Length > 0);
		if (!skip)
			stream.WriteUnsignedInteger(key.Exponent);
		skip = key.D == null || !(key.D.Length > 0);
		if (!skip)
			stream.WriteUnsignedInteger(key.D);
		skip = key.P == null || !(key.P.Length > 0);
		if (!skip)
			stream.WriteUnsignedInteger(key.P);
		skip = key.Q == null || !(key.Q.Length > 0);
		if (!skip)
			stream.WriteUnsignedInteger(key.Q);
		skip = key.DP == null || !(key.DP.Length > 0);
		if (!skip)
			stream.WriteUnsignedInteger(key.DP);
		skip = key.DQ == null || !(key.DQ.Length > 0);
		if (!skip)
			stream.WriteUnsignedInteger(key.DQ);
		skip = key.InverseQ == null || !(key.InverseQ.Length > 0);
		if (!skip)
			stream.WriteUnsignedInteger(key.InverseQ);
		// The label uses the same isPrivate test, giving "RSA PRIVATE KEY" or "RSA PUBLIC KEY".
		// The wrapped PEM is returned here as bytes, while EncodeRsaPem converts its own wrapped
		// output to a string.
		skip = !asPem;
		if (!skip)
			return TextUtil.WrapPem(stream.GetEncoded(), "RSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
		return stream.GetEncoded();
	}

	/// <summary>
	/// Puts the PKCS #1 bytes inside an algorithm-tagged container: a PKCS #8 PrivateKeyInfo
	/// (version 0, AlgorithmIdentifier, OCTET STRING) for a private key, or a SubjectPublicKeyInfo
	/// (AlgorithmIdentifier, BIT STRING) for a public one. The result is returned as "PRIVATE KEY"
	/// or "PUBLIC KEY" PEM text.
	/// </summary>
	public static String EncodeRsaPem(RSAParameters key)  {
		BerStream outer = new BerStream();
		BerStream algorithm;
		outer.UseSequenceTag();
		// This test must stay identical to the one in EncodeRsaKey; if they disagreed, the outer
		// version and label would not match the inner structure.
		bool isPrivate = !(key.D == null || key.D.Length <= 0) || key.P != null && key.P.Length > 0 && (key.Q != null && key.Q.Length > 0);
		// The inner key is encoded without PEM so that its raw encoding can be embedded as the
		// payload of the outer string type.
		byte[] keyBytes = EncodeRsaKey(key, false);
		bool skip = !isPrivate;
		if (!skip)
			outer.WriteInteger(0);
		algorithm = new BerStream();
		algorithm.UseSequenceTag();
		// The RSA AlgorithmIdentifier is this OID followed by an explicit NULL parameter.
		algorithm.WriteObjectIdentifier("1.2.840.113549.1.1.1");
		algorithm.WriteNull();
		// The finished algorithm stream is nested as one element after the optional version,
		// keeping the order version, algorithm, key.
		outer.WriteEncodedStream(algorithm);
		skip = !isPrivate;
		// Tag 4 is the universal OCTET STRING tag used for the private payload, and tag 3 is BIT
		// STRING for the public payload; both carry the whole PKCS #1 encoding from keyBytes.
		if (!skip)
			outer.WriteBytesWithTagAlias(keyBytes, 4);
		else
			outer.WriteBitStringWithTag(keyBytes, 3);
		return TextUtil.ToAsciiString(TextUtil.WrapPem(outer.GetEncoded(), isPrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
	}

	/// <summary>
	/// Builds the same two container shapes for DSA. The AlgorithmIdentifier carries the DSA OID
	/// plus a nested SEQUENCE of the domain parameters P, Q and G. The payload is a single INTEGER:
	/// X inside an OCTET STRING for a private key, or Y inside a BIT STRING for a public key.
	/// </summary>
	public static String EncodeDsaPem(DSAParameters key)  {
		BerStream outer = new BerStream();
		BerStream algorithm, parameters, value;
		outer.UseSequenceTag();
		// Only X decides whether the key is private, and a private key's Y is not written at all;
		// when X is absent, Y is the only key value in the output.
		bool isPrivate = key.X != null && key.X.Length > 0;
		bool skip = !isPrivate;
		if (!skip)
			outer.WriteInteger(0);
		algorithm = new BerStream();
		algorithm.UseSequenceTag();
		algorithm.WriteObjectIdentifier("1.2.840.10040.4.1");
		parameters = new BerStream();
		parameters.UseSequenceTag();
		// P, Q and G are written unconditionally in this order, unlike the RSA components, which
		// are skipped when empty.
		parameters.WriteUnsignedInteger(key.P);
		parameters.WriteUnsignedInteger(key.Q);
		parameters.WriteUnsignedInteger(key.G);
		algorithm.WriteEncodedStream(parameters);
		// Nesting goes from inner to outer: parameters into algorithm, then algorithm into outer,
		// each only after the inner stream is complete.
		outer.WriteEncodedStream(algorithm);
		skip = !isPrivate;
		if (!skip) {
			// value skips UseSequenceTag, unlike every other stream in this file, since the
			// payload here is one INTEGER.
			value = new BerStream();
			value.WriteUnsignedInteger(key.X);
			outer.WriteBytesWithTagAlias(value.GetEncoded(), 4);
		} else {
			value = new BerStream();
			value.WriteUnsignedInteger(key.Y);
			outer.WriteBitStringWithTag(value.GetEncoded(), 3);
		}
		// The output is PEM text: the encoded bytes are wrapped by TextUtil.WrapPem and turned
		// into a string by TextUtil.ToAsciiString.
		return TextUtil.ToAsciiString(TextUtil.WrapPem(outer.GetEncoded(), isPrivate ? "PRIVATE KEY" : "PUBLIC KEY"));
	}
}
}
