/*
 * Describes the cipher suites this TLS code can use and runs each suite's bulk cipher and HMAC.
 * Static fields built when the type loads hold four tables: a code-to-suite map, a
 * preference-ordered list of non-anonymous suites, a code-to-display-name table and a list of
 * strong suite names. The static constructor fills the first two from the suite instances declared
 * in the class. SelectSuites picks a suite from a peer's offered codes, while FilterSuiteIds and
 * FindByName turn a name filter into codes; GetByCode hands out a fresh Copy whose cipher and MAC
 * are created by Initialize. The static helpers PHash, BuildHashInput, ComputeSecret and
 * ComputeTlsHash derive key material with HMAC and touch no instance.
 */
namespace Asn1Codec {
	using System;
	using System.Collections;
	using System.Globalization;
	using System.Security.Cryptography;

	/// <summary>
	/// Each instance carries one suite's fixed parameters (code, key-exchange id, hash id, cipher
	/// name, key length, PRF selector, priority, minimum version) plus per-connection crypto state:
	/// cipher, HMAC, cached transforms and keys. The static instances are templates with no cipher
	/// or MAC, and within this class Initialize runs only on the copies made by Copy. Calling
	/// Encrypt, MacLength or BlockSize on a template would therefore dereference a null cipher or
	/// MAC.
	/// </summary>
	internal sealed class CipherSuite {

		/// <summary>
		/// Maps a suite code to its template. The static constructor adds every suite in its
		/// ordered list here, anonymous ones included; GetByCode and SelectSuites look suites up in
		/// this map.
		/// </summary>
		private static Hashtable suitesByCode = new Hashtable();
		/// <summary>
		/// Holds templates in preference order, without anonymous suites or three-byte codes.
		/// FindByName, FindSupportedByName and FilterSuiteIds walk it in this order, and for a '*'
		/// filter it is also the order of the codes FilterSuiteIds returns.
		/// </summary>
		private static ObjectList supportedSuites = new ObjectList();
		/// <summary>
		/// Holds display names for many more codes than there are templates; only LookupName reads
		/// it. It is built by a field initializer, so BuildNameTable runs before the static
		/// constructor body.
		/// </summary>
		private static Hashtable suiteNames = BuildNameTable();
		/// <summary>
		/// Holds the upper-case names accepted when strongOnly is set in FindByName and
		/// FilterSuiteIds. None of the three suites with minimum version 772 is on it, so a
		/// strongOnly filter always rejects them.
		/// </summary>
		private static ObjectList strongSuiteNames = SupportedSuiteNames();

		private String name;
		private int code;
		/// <summary>
		/// Key-exchange id that every IsXxx predicate and KeyExchangeName switch on. It is 0 for
		/// the three 772 suites, and 0 matches none of the predicates.
		/// </summary>
		private int keyExchange;
		/// <summary>
		/// MAC hash id: 1 MD5, 2 SHA1, 3 SHA256, 4 SHA384, per GetHashName and CreateHmac. It also
		/// chooses between the MD5 and SHA1 pad arrays.
		/// </summary>
		private int hashId;
		/// <summary>
		/// PRF selector, which is 1 or 2 in every template; GetIvLengthFor returns it unchanged for
		/// qualifying versions.
		/// </summary>
		private int prfHashId;
		/// <summary>
		/// Set to 0 for the three 772 suites and 12 for all others; within this class only
		/// GetPriority reads it.
		/// </summary>
		private int priority;
		private String cipherName;
		/// <summary>
		/// Key length in bytes, stored as keyBits/8. Copy multiplies it back by 8, and the round
		/// trip is exact for every template because 40, 64, 128, 192 and 256 are all multiples of
		/// 8.
		/// </summary>
		private int keyLength;
		/// <summary>
		/// HMAC built by Initialize from hashId; SetMacKey keys it, and ComputeMac and MacLength
		/// use it.
		/// </summary>
		private KeyedHashAlgorithm mac;
		private byte[] macKey;
		private SymmetricAlgorithm cipher;
		/// <summary>
		/// The encryptor and decryptor are created on the first GetEncryptor or GetDecryptor call
		/// and then reused. A standard .NET transform keeps the key and IV its algorithm had when
		/// it was created, so a later SetKeyAndIv does not reach a transform that is already
		/// cached.
		/// </summary>
		private ICryptoTransform encryptor;
		private ICryptoTransform decryptor;
		/// <summary>
		/// Held only for callers through SetIv and GetIv; it is never given to the cipher, which
		/// receives its IV through SetKeyAndIv.
		/// </summary>
		private byte[] iv;
		/// <summary>
		/// Lowest protocol version the suite allows. The default is 768 (0x0300); the ECDH CBC-SHA
		/// suites use 769 (0x0301), the SHA256, SHA384 and GCM suites use 771 (0x0303), and the
		/// three suites with key-exchange id 0 use 772 (0x0304). FilterSuiteIds and SelectSuites
		/// compare it with maxVersion.
		/// </summary>
		private int minVersion;

		/// <summary>
		/// Inner pads made of repeated 0x36 (54) bytes; the MD5 array is longer than the SHA1 one.
		/// GetInnerPad picks one of them by hashId.
		/// </summary>
		public static byte[]InnerPadMd5 = new byte[]{ (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54 };
		public static byte[]InnerPadSha1 = new byte[]{ (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54, (byte)54 };
		/// <summary>
		/// Outer pads made of repeated 0x5C (92) bytes, paired in length with the inner pads above.
		/// GetOuterPad returns the MD5 array only for hashId 1 and the SHA1 array for every other
		/// id, SHA256 and SHA384 included.
		/// </summary>
		public static byte[]OuterPadMd5 = new byte[]{ (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92 };
		public static byte[]OuterPadSha1 = new byte[]{ (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92, (byte)92 };

		/// <summary>
		/// The three suites with key-exchange id 0 and minimum version 772. Their codes 4865 to
		/// 4867 (0x1301 to 0x1303) are the ones that get a 12-byte record IV in RecordIvLength, and
		/// SelectSuites accepts them with any certificate type when tls13Enabled is set.
		/// </summary>
		internal static CipherSuite Tls13Aes128GcmSha256 = new CipherSuite("TLS_AES_128_GCM_SHA256", 4865, 0, 3, "AES-GCM", 128, 1, 0, 772);
		internal static CipherSuite Tls13Aes256GcmSha384 = new CipherSuite("TLS_AES_256_GCM_SHA384", 4866, 0, 4, "AES-GCM", 256, 2, 0, 772);
		internal static CipherSuite Tls13ChaCha20Poly1305 = new CipherSuite("TLS_CHACHA20_POLY1305_SHA256", 4867, 0, 3, "CHACHA20-POLY1305", 256, 1, 0, 772);

		/// <summary>
		/// Key-exchange ids in this group are 7 for DHE with RSA and 5 for DHE with DSS, with 8 and
		/// 6 as their export forms. The arguments are name, code, key-exchange id, hash id, cipher,
		/// key bits, PRF selector, priority and an optional minimum version. For example, code 107
		/// with 256 key bits gets keyLength 32 and minVersion 771.
		/// </summary>
		internal static CipherSuite DheRsaAes256CbcSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_CBC_SHA256", 107, 7, 3, "AES", 256, 1, 12, 771);
		internal static CipherSuite DheDssAes256CbcSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_CBC_SHA256", 106, 5, 3, "AES", 256, 1, 12, 771);
		/// <summary>
		/// With no ninth argument, the eight-argument constructor sets minVersion to 768, so these
		/// SHA1 suites pass any maxVersion check of 768 or above.
		/// </summary>
		internal static CipherSuite DheRsaAes256CbcSha = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_CBC_SHA", 57, 7, 2, "AES", 256, 1, 12);
		internal static CipherSuite DheDssAes256CbcSha = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_CBC_SHA", 56, 5, 2, "AES", 256, 1, 12);
		internal static CipherSuite DheRsaAes128CbcSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_CBC_SHA256", 103, 7, 3, "AES", 128, 1, 12, 771);
		internal static CipherSuite DheDssAes128CbcSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_CBC_SHA256", 64, 5, 3, "AES", 128, 1, 12, 771);
		internal static CipherSuite DheRsaAes128CbcSha = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_CBC_SHA", 51, 7, 2, "AES", 128, 1, 12);
		internal static CipherSuite DheDssAes128CbcSha = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_CBC_SHA", 50, 5, 2, "AES", 128, 1, 12);
		internal static CipherSuite DheRsaWith3DesEdeCbcSha = new CipherSuite("TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA", 22, 7, 2, "3DES", 192, 1, 12);
		internal static CipherSuite DheDssWith3DesEdeCbcSha = new CipherSuite("TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA", 19, 5, 2, "3DES", 192, 1, 12);
		internal static CipherSuite DheRsaWithDesCbcSha = new CipherSuite("TLS_DHE_RSA_WITH_DES_CBC_SHA", 21, 7, 2, "DES", 64, 1, 12);
		internal static CipherSuite DheDssWithDesCbcSha = new CipherSuite("TLS_DHE_DSS_WITH_DES_CBC_SHA", 18, 5, 2, "DES", 64, 1, 12);
		/// <summary>
		/// A keyBits value of 40 gives keyLength 5. As export suites (ids 6 and 8) with a DES
		/// cipher, these get 8 from ExplicitIvLength, and FilterSuiteIds and SelectSuites drop them
		/// unless allowExport is set.
		/// </summary>
		internal static CipherSuite DheDssExportWithDes40CbcSha = new CipherSuite("TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA", 17, 6, 2, "DES", 40, 1, 12);
		internal static CipherSuite DheRsaExportWithDes40CbcSha = new CipherSuite("TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA", 20, 8, 2, "DES", 40, 1, 12);

		/// <summary>
		/// Ids 1 and 2 are RSA key exchange (2 is the export form), and ids 9 and 10 are anonymous
		/// DH (10 is the export form). Anonymous suites get an entry in suitesByCode but are kept
		/// out of supportedSuites.
		/// </summary>
		internal static CipherSuite RsaWithAes256CbcSha256 = new CipherSuite("TLS_RSA_WITH_AES_256_CBC_SHA256", 61, 1, 3, "AES", 256, 1, 12, 771);
		internal static CipherSuite DhAnonWithAes256CbcSha256 = new CipherSuite("TLS_DH_ANON_WITH_AES_256_CBC_SHA256", 109, 9, 3, "AES", 256, 1, 12, 771);
		internal static CipherSuite RsaWithAes256CbcSha = new CipherSuite("TLS_RSA_WITH_AES_256_CBC_SHA", 53, 1, 2, "AES", 256, 1, 12);
		internal static CipherSuite DhAnonWithAes256CbcSha = new CipherSuite("TLS_DH_ANON_WITH_AES_256_CBC_SHA", 58, 9, 2, "AES", 256, 1, 12);
		internal static CipherSuite RsaWithAes128CbcSha256 = new CipherSuite("TLS_RSA_WITH_AES_128_CBC_SHA256", 60, 1, 3, "AES", 128, 1, 12, 771);
		internal static CipherSuite DhAnonWithAes128CbcSha256 = new CipherSuite("TLS_DH_ANON_WITH_AES_128_CBC_SHA256", 108, 9, 3, "AES", 128, 1, 12, 771);
		internal static CipherSuite RsaWithAes128CbcSha = new CipherSuite("TLS_RSA_WITH_AES_128_CBC_SHA", 47, 1, 2, "AES", 128, 1, 12);
		internal static CipherSuite DhAnonWithAes128CbcSha = new CipherSuite("TLS_DH_ANON_WITH_AES_128_CBC_SHA", 52, 9, 2, "AES", 128, 1, 12);
		internal static CipherSuite RsaWith3DesEdeCbcSha = new CipherSuite("TLS_RSA_WITH_3DES_EDE_CBC_SHA", 10, 1, 2, "3DES", 192, 1, 12);
		internal static CipherSuite DhAnonWith3DesEdeCbcSha = new CipherSuite("TLS_DH_ANON_WITH_3DES_EDE_CBC_SHA", 27, 9, 2, "3DES", 192, 1, 12);
		internal static CipherSuite RsaWithDesCbcSha = new CipherSuite("TLS_RSA_WITH_DES_CBC_SHA", 9, 1, 2, "DES", 64, 1, 12);
		internal static CipherSuite DhAnonWithDesCbcSha = new CipherSuite("TLS_DH_ANON_WITH_DES_CBC_SHA", 26, 9, 2, "DES", 64, 1, 12);
		internal static CipherSuite RsaExportWithDes40CbcSha = new CipherSuite("TLS_RSA_EXPORT_WITH_DES40_CBC_SHA", 8, 2, 2, "DES", 40, 1, 12);
		internal static CipherSuite DhAnonExportWithDes40CbcSha = new CipherSuite("TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA", 25, 10, 2, "DES", 40, 1, 12);
		/// <summary>
		/// Here hashId 1 selects HMACMD5 and the MD5 pads. IsStreamCipher reports true for this
		/// suite only if CreateCipher returns an Rc4Algorithm for "RC4".
		/// </summary>
		internal static CipherSuite RsaWithRc4128Md5 = new CipherSuite("TLS_RSA_WITH_RC4_128_MD5", 4, 1, 1, "RC4", 128, 1, 12);
		internal static CipherSuite RsaWithRc4128Sha = new CipherSuite("TLS_RSA_WITH_RC4_128_SHA", 5, 1, 2, "RC4", 128, 1, 12);
		internal static CipherSuite DhAnonWithRc4128Md5 = new CipherSuite("TLS_DH_anon_WITH_RC4_128_MD5", 24, 9, 1, "RC4", 128, 1, 12);
		internal static CipherSuite RsaWithAes128GcmSha256 = new CipherSuite("TLS_RSA_WITH_AES_128_GCM_SHA256", 156, 1, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite RsaWithAes256GcmSha384 = new CipherSuite("TLS_RSA_WITH_AES_256_GCM_SHA384", 157, 1, 4, "AES-GCM", 256, 2, 12, 771);
		internal static CipherSuite DheRsaWithAes128GcmSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_GCM_SHA256", 158, 7, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite DheRsaWithAes256GcmSha384 = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_GCM_SHA384", 159, 7, 4, "AES-GCM", 256, 2, 12, 771);
		/// <summary>
		/// Ids 4 and 3 are static DH with RSA and DSS certificates; IsRsaAuth covers 4 and
		/// IsDssAuth covers 3.
		/// </summary>
		internal static CipherSuite DhRsaWithAes128GcmSha256 = new CipherSuite("TLS_DH_RSA_WITH_AES_128_GCM_SHA256", 160, 4, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite DhRsaWithAes256GcmSha384 = new CipherSuite("TLS_DH_RSA_WITH_AES_256_GCM_SHA384", 161, 4, 4, "AES-GCM", 256, 2, 12, 771);
		internal static CipherSuite DheDssWithAes128GcmSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_GCM_SHA256", 162, 5, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite DheDssWithAes256GcmSha384 = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_GCM_SHA384", 163, 5, 4, "AES-GCM", 256, 2, 12, 771);
		internal static CipherSuite DhDssWithAes128GcmSha256 = new CipherSuite("TLS_DH_DSS_WITH_AES_128_GCM_SHA256", 164, 3, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite DhDssWithAes256GcmSha384 = new CipherSuite("TLS_DH_DSS_WITH_AES_256_GCM_SHA384", 165, 3, 4, "AES-GCM", 256, 2, 12, 771);
		internal static CipherSuite DhAnonWithAes128GcmSha256 = new CipherSuite("TLS_DH_anon_WITH_AES_128_GCM_SHA256", 166, 9, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite DhAnonWithAes256GcmSha384 = new CipherSuite("TLS_DH_anon_WITH_AES_256_GCM_SHA384", 167, 9, 4, "AES-GCM", 256, 2, 12, 771);
		/// <summary>
		/// The ECDH ids are 13 for static ECDH with ECDSA, 14 for static ECDH with RSA, 11 for
		/// ECDHE with ECDSA, 12 for ECDHE with RSA and 15 for anonymous ECDH. Of these, only 12
		/// counts as RSA auth. Ids 13 to 15 are the ones SelectSuites ties to the certificate's
		/// curve.
		/// </summary>
		internal static CipherSuite EcdhEcdsaWith3DesEdeCbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA", 49155, 13, 2, "3DES", 192, 1, 12, 769);
		internal static CipherSuite EcdhEcdsaWithAes128CbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA", 49156, 13, 2, "AES", 128, 1, 12, 769);
		internal static CipherSuite EcdhEcdsaWithAes256CbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA", 49157, 13, 2, "AES", 256, 1, 12, 769);
		internal static CipherSuite EcdheEcdsaWith3DesEdeCbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA", 49160, 11, 2, "3DES", 192, 1, 12, 769);
		internal static CipherSuite EcdheEcdsaWithAes128CbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA", 49161, 11, 2, "AES", 128, 1, 12, 769);
		internal static CipherSuite EcdheEcdsaWithAes256CbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA", 49162, 11, 2, "AES", 256, 1, 12, 769);
		internal static CipherSuite EcdhRsaWith3DesEdeCbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA", 49165, 14, 2, "3DES", 192, 1, 12, 769);
		internal static CipherSuite EcdhRsaWithAes128CbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_CBC_SHA", 49166, 14, 2, "AES", 128, 1, 12, 769);
		internal static CipherSuite EcdhRsaWithAes256CbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_CBC_SHA", 49167, 14, 2, "AES", 256, 1, 12, 769);
		internal static CipherSuite EcdheRsaWith3DesEdeCbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA", 49170, 12, 2, "3DES", 192, 1, 12, 769);
		internal static CipherSuite EcdheRsaWithAes128CbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA", 49171, 12, 2, "AES", 128, 1, 12, 769);
		internal static CipherSuite EcdheRsaWithAes256CbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA", 49172, 12, 2, "AES", 256, 1, 12, 769);
		internal static CipherSuite EcdhAnonWith3DesEdeCbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_3DES_EDE_CBC_SHA", 49175, 15, 2, "3DES", 192, 1, 12, 769);
		internal static CipherSuite EcdhAnonWithAes128CbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_AES_128_CBC_SHA", 49176, 15, 2, "AES", 128, 1, 12, 769);
		internal static CipherSuite EcdhAnonWithAes256CbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_AES_256_CBC_SHA", 49177, 15, 2, "AES", 256, 1, 12, 769);
		/// <summary>
		/// SHA384 suites use hashId 4 and PRF selector 2, while SHA256 suites use hashId 3 and
		/// selector 1.
		/// </summary>
		internal static CipherSuite EcdheEcdsaWithAes128CbcSha256 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256", 49187, 11, 3, "AES", 128, 1, 12, 771);
		internal static CipherSuite EcdheEcdsaWithAes256CbcSha384 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384", 49188, 11, 4, "AES", 256, 2, 12, 771);
		internal static CipherSuite EcdhEcdsaWithAes128CbcSha256 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256", 49189, 13, 3, "AES", 128, 1, 12, 771);
		internal static CipherSuite EcdhEcdsaWithAes256CbcSha384 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384", 49190, 13, 4, "AES", 256, 2, 12, 771);
		internal static CipherSuite EcdheRsaWithAes128CbcSha256 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256", 49191, 12, 3, "AES", 128, 1, 12, 771);
		internal static CipherSuite EcdheRsaWithAes256CbcSha384 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384", 49192, 12, 4, "AES", 256, 2, 12, 771);
		internal static CipherSuite EcdhRsaWithAes128CbcSha256 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256", 49193, 14, 3, "AES", 128, 1, 12, 771);
		internal static CipherSuite EcdhRsaWithAes256CbcSha384 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384", 49194, 14, 4, "AES", 256, 2, 12, 771);
		internal static CipherSuite EcdheEcdsaWithAes128GcmSha256 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256", 49195, 11, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite EcdheEcdsaWithAes256GcmSha384 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384", 49196, 11, 4, "AES-GCM", 256, 2, 12, 771);
		internal static CipherSuite EcdhEcdsaWithAes128GcmSha256 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256", 49197, 13, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite EcdhEcdsaWithAes256GcmSha384 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384", 49198, 13, 4, "AES-GCM", 256, 2, 12, 771);
		internal static CipherSuite EcdheRsaWithAes128GcmSha256 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256", 49199, 12, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite EcdheRsaWithAes256GcmSha384 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384", 49200, 12, 4, "AES-GCM", 256, 2, 12, 771);
		internal static CipherSuite EcdhRsaWithAes128GcmSha256 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256", 49201, 14, 3, "AES-GCM", 128, 1, 12, 771);
		internal static CipherSuite EcdhRsaWithAes256GcmSha384 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384", 49202, 14, 4, "AES-GCM", 256, 2, 12, 771);

		/// <summary>
		/// Returns the display name for a code from suiteNames; those names end with the hex code
		/// in brackets, so 47 gives "TLS_RSA_WITH_AES_128_CBC_SHA (0x002f)". When the TextUtil.ky
		/// test on the looked-up value holds, the result is "Unknown (" plus the decimal code plus
		/// ")" instead.
		/// </summary>
		internal static String LookupName(int suiteCode) {
			String suiteName = (String)NetworkHelper.GetDictionaryValue(suiteNames, (object)suiteCode);
			if (TextUtil.ky(suiteName))
				suiteName = "Unknown (" + suiteCode + ")";
			return suiteName;
		}
		/// <summary>
		/// Builds the fixed strong-name list and is called once, by the strongSuiteNames
		/// initializer. Entries must match template names exactly in upper case: FilterSuiteIds
		/// compares suite.name unchanged, and FindByName upper-cases only the caller's name.
		/// </summary>
		internal static ObjectList SupportedSuiteNames() {
			ObjectList names = new ObjectList();
			names.Add("TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA");
			names.Add("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA");
			names.Add("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256");
			names.Add("TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256");
			names.Add("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA");
			names.Add("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384");
			names.Add("TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384");
			names.Add("TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA");
			names.Add("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA");
			names.Add("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256");
			names.Add("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256");
			names.Add("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA");
			names.Add("TLS_RSA_WITH_3DES_EDE_CBC_SHA");
			names.Add("TLS_RSA_WITH_AES_128_CBC_SHA256");
			names.Add("TLS_RSA_WITH_AES_128_GCM_SHA256");
			names.Add("TLS_RSA_WITH_AES_256_CBC_SHA");
			names.Add("TLS_RSA_WITH_AES_256_CBC_SHA256");
			names.Add("TLS_RSA_WITH_AES_256_GCM_SHA384");
			return names;
		}
		/// <summary>
		/// Builds the code-to-name table for LookupName. It covers many codes that have no
		/// template, so codes a peer offers but this class cannot run still get readable names.
		/// </summary>
		internal static Hashtable BuildNameTable() {
			Hashtable table = new Hashtable();
			NetworkHelper.SetDictionaryValue(table, 1, "TLS_RSA_WITH_NULL_MD5 (0x0001)");
			NetworkHelper.SetDictionaryValue(table, 2, "TLS_RSA_WITH_NULL_SHA (0x0002)");
			NetworkHelper.SetDictionaryValue(table, 3, "TLS_RSA_EXPORT_WITH_RC4_40_MD5 (0x0003)");
			NetworkHelper.SetDictionaryValue(table, 4, "TLS_RSA_WITH_RC4_128_MD5 (0x0004)");
			NetworkHelper.SetDictionaryValue(table, 5, "TLS_RSA_WITH_RC4_128_SHA (0x0005)");
			NetworkHelper.SetDictionaryValue(table, 6, "TLS_RSA_EXPORT_WITH_RC2_CBC_40_MD5 (0x0006)");
			NetworkHelper.SetDictionaryValue(table, 7, "TLS_RSA_WITH_IDEA_CBC_SHA (0x0007)");
			NetworkHelper.SetDictionaryValue(table, 8, "TLS_RSA_EXPORT_WITH_DES40_CBC_SHA (0x0008)");
			NetworkHelper.SetDictionaryValue(table, 9, "TLS_RSA_WITH_DES_CBC_SHA (0x0009)");
			NetworkHelper.SetDictionaryValue(table, 10, "TLS_RSA_WITH_3DES_EDE_CBC_SHA (0x000a)");
			NetworkHelper.SetDictionaryValue(table, 11, "TLS_DH_DSS_EXPORT_WITH_DES40_CBC_SHA (0x000b)");
			NetworkHelper.SetDictionaryValue(table, 12, "TLS_DH_DSS_WITH_DES_CBC_SHA (0x000c)");
			NetworkHelper.SetDictionaryValue(table, 13, "TLS_DH_DSS_WITH_3DES_EDE_CBC_SHA (0x000d)");
			NetworkHelper.SetDictionaryValue(table, 14, "TLS_DH_RSA_EXPORT_WITH_DES40_CBC_SHA (0x000e)");
			NetworkHelper.SetDictionaryValue(table, 15, "TLS_DH_RSA_WITH_DES_CBC_SHA (0x000f)");
			NetworkHelper.SetDictionaryValue(table, 16, "TLS_DH_RSA_WITH_3DES_EDE_CBC_SHA (0x0010)");
			NetworkHelper.SetDictionaryValue(table, 17, "TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA (0x0011)");
			NetworkHelper.SetDictionaryValue(table, 18, "TLS_DHE_DSS_WITH_DES_CBC_SHA (0x0012)");
			NetworkHelper.SetDictionaryValue(table, 19, "TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA (0x0013)");
			NetworkHelper.SetDictionaryValue(table, 20, "TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA (0x0014)");
			NetworkHelper.SetDictionaryValue(table, 21, "TLS_DHE_RSA_WITH_DES_CBC_SHA (0x0015)");
			NetworkHelper.SetDictionaryValue(table, 22, "TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA (0x0016)");
			NetworkHelper.SetDictionaryValue(table, 23, "TLS_DH_anon_EXPORT_WITH_RC4_40_MD5 (0x0017)");
			NetworkHelper.SetDictionaryValue(table, 24, "TLS_DH_anon_WITH_RC4_128_MD5 (0x0018)");
			NetworkHelper.SetDictionaryValue(table, 25, "TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA (0x0019)");
			NetworkHelper.SetDictionaryValue(table, 26, "TLS_DH_anon_WITH_DES_CBC_SHA (0x001a)");
			NetworkHelper.SetDictionaryValue(table, 27, "TLS_DH_anon_WITH_3DES_EDE_CBC_SHA (0x001b)");
			NetworkHelper.SetDictionaryValue(table, 28, "SSL_FORTEZZA_KEA_WITH_NULL_SHA (0x001c)");
			NetworkHelper.SetDictionaryValue(table, 29, "SSL_FORTEZZA_KEA_WITH_FORTEZZA_CBC_SHA (0x001d)");
			NetworkHelper.SetDictionaryValue(table, 30, "TLS_KRB5_WITH_DES_CBC_SHA (0x001e)");
			NetworkHelper.SetDictionaryValue(table, 31, "TLS_KRB5_WITH_3DES_EDE_CBC_SHA (0x001f)");
			NetworkHelper.SetDictionaryValue(table, 32, "TLS_KRB5_WITH_RC4_128_SHA (0x0020)");
			NetworkHelper.SetDictionaryValue(table, 33, "TLS_KRB5_WITH_IDEA_CBC_SHA (0x0021)");
			NetworkHelper.SetDictionaryValue(table, 34, "TLS_KRB5_WITH_DES_CBC_MD5 (0x0022)");
			NetworkHelper.SetDictionaryValue(table, 35, "TLS_KRB5_WITH_3DES_EDE_CBC_MD5 (0x0023)");
			NetworkHelper.SetDictionaryValue(table, 36, "TLS_KRB5_WITH_RC4_128_MD5 (0x0024)");
			NetworkHelper.SetDictionaryValue(table, 37, "TLS_KRB5_WITH_IDEA_CBC_MD5 (0x0025)");
			NetworkHelper.SetDictionaryValue(table, 38, "TLS_KRB5_EXPORT_WITH_DES_CBC_40_SHA (0x0026)");
			NetworkHelper.SetDictionaryValue(table, 39, "TLS_KRB5_EXPORT_WITH_RC2_CBC_40_SHA (0x0027)");
			NetworkHelper.SetDictionaryValue(table, 40, "TLS_KRB5_EXPORT_WITH_RC4_40_SHA (0x0028)");
			NetworkHelper.SetDictionaryValue(table, 41, "TLS_KRB5_EXPORT_WITH_DES_CBC_40_MD5 (0x0029)");
			NetworkHelper.SetDictionaryValue(table, 42, "TLS_KRB5_EXPORT_WITH_RC2_CBC_40_MD5 (0x002a)");
			NetworkHelper.SetDictionaryValue(table, 43, "TLS_KRB5_EXPORT_WITH_RC4_40_MD5 (0x002b)");
			NetworkHelper.SetDictionaryValue(table, 44, "TLS_PSK_WITH_NULL_SHA (0x002c)");
			NetworkHelper.SetDictionaryValue(table, 45, "TLS_DHE_PSK_WITH_NULL_SHA (0x002d)");
			NetworkHelper.SetDictionaryValue(table, 46, "TLS_RSA_PSK_WITH_NULL_SHA (0x002e)");
			NetworkHelper.SetDictionaryValue(table, 47, "TLS_RSA_WITH_AES_128_CBC_SHA (0x002f)");
			NetworkHelper.SetDictionaryValue(table, 48, "TLS_DH_DSS_WITH_AES_128_CBC_SHA (0x0030)");
			NetworkHelper.SetDictionaryValue(table, 49, "TLS_DH_RSA_WITH_AES_128_CBC_SHA (0x0031)");
			NetworkHelper.SetDictionaryValue(table, 50, "TLS_DHE_DSS_WITH_AES_128_CBC_SHA (0x0032)");
			NetworkHelper.SetDictionaryValue(table, 51, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA (0x0033)");
			NetworkHelper.SetDictionaryValue(table, 52, "TLS_DH_anon_WITH_AES_128_CBC_SHA (0x0034)");
			NetworkHelper.SetDictionaryValue(table, 53, "TLS_RSA_WITH_AES_256_CBC_SHA (0x0035)");
			NetworkHelper.SetDictionaryValue(table, 54, "TLS_DH_DSS_WITH_AES_256_CBC_SHA (0x0036)");
			NetworkHelper.SetDictionaryValue(table, 55, "TLS_DH_RSA_WITH_AES_256_CBC_SHA (0x0037)");
			NetworkHelper.SetDictionaryValue(table, 56, "TLS_DHE_DSS_WITH_AES_256_CBC_SHA (0x0038)");
			NetworkHelper.SetDictionaryValue(table, 57, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA (0x0039)");
			NetworkHelper.SetDictionaryValue(table, 58, "TLS_DH_anon_WITH_AES_256_CBC_SHA (0x003a)");
			NetworkHelper.SetDictionaryValue(table, 59, "TLS_RSA_WITH_NULL_SHA256 (0x003b)");
			NetworkHelper.SetDictionaryValue(table, 60, "TLS_RSA_WITH_AES_128_CBC_SHA256 (0x003c)");
			NetworkHelper.SetDictionaryValue(table, 61, "TLS_RSA_WITH_AES_256_CBC_SHA256 (0x003d)");
			NetworkHelper.SetDictionaryValue(table, 62, "TLS_DH_DSS_WITH_AES_128_CBC_SHA256 (0x003e)");
			NetworkHelper.SetDictionaryValue(table, 63, "TLS_DH_RSA_WITH_AES_128_CBC_SHA256 (0x003f)");
			NetworkHelper.SetDictionaryValue(table, 64, "TLS_DHE_DSS_WITH_AES_128_CBC_SHA256 (0x0040)");
			NetworkHelper.SetDictionaryValue(table, 65, "TLS_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0041)");
			NetworkHelper.SetDictionaryValue(table, 66, "TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA (0x0042)");
			NetworkHelper.SetDictionaryValue(table, 67, "TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0043)");
			NetworkHelper.SetDictionaryValue(table, 68, "TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA (0x0044)");
			NetworkHelper.SetDictionaryValue(table, 69, "TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0045)");
			NetworkHelper.SetDictionaryValue(table, 70, "TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA (0x0046)");
			NetworkHelper.SetDictionaryValue(table, 96, "TLS_RSA_EXPORT1024_WITH_RC4_56_MD5 (0x0060)");
			NetworkHelper.SetDictionaryValue(table, 97, "TLS_RSA_EXPORT1024_WITH_RC2_CBC_56_MD5 (0x0061)");
			NetworkHelper.SetDictionaryValue(table, 98, "TLS_RSA_EXPORT1024_WITH_DES_CBC_SHA (0x0062)");
			NetworkHelper.SetDictionaryValue(table, 99, "TLS_DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA (0x0063)");
			NetworkHelper.SetDictionaryValue(table, 100, "TLS_RSA_EXPORT1024_WITH_RC4_56_SHA (0x0064)");
			NetworkHelper.SetDictionaryValue(table, 101, "TLS_DHE_DSS_EXPORT1024_WITH_RC4_56_SHA (0x0065)");
			NetworkHelper.SetDictionaryValue(table, 102, "TLS_DHE_DSS_WITH_RC4_128_SHA (0x0066)");
			NetworkHelper.SetDictionaryValue(table, 103, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA256 (0x0067)");
			NetworkHelper.SetDictionaryValue(table, 104, "TLS_DH_DSS_WITH_AES_256_CBC_SHA256 (0x0068)");
			NetworkHelper.SetDictionaryValue(table, 105, "TLS_DH_RSA_WITH_AES_256_CBC_SHA256 (0x0069)");
			NetworkHelper.SetDictionaryValue(table, 106, "TLS_DHE_DSS_WITH_AES_256_CBC_SHA256 (0x006a)");
			NetworkHelper.SetDictionaryValue(table, 107, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA256 (0x006b)");
			NetworkHelper.SetDictionaryValue(table, 108, "TLS_DH_anon_WITH_AES_128_CBC_SHA256 (0x006c)");
			NetworkHelper.SetDictionaryValue(table, 109, "TLS_DH_anon_WITH_AES_256_CBC_SHA256 (0x006d)");
			NetworkHelper.SetDictionaryValue(table, 128, "TLS_GOSTR341094_WITH_28147_CNT_IMIT (0x0080)");
			NetworkHelper.SetDictionaryValue(table, 129, "TLS_GOSTR341001_WITH_28147_CNT_IMIT (0x0081)");
			NetworkHelper.SetDictionaryValue(table, 130, "TLS_GOSTR341094_WITH_NULL_GOSTR3411 (0x0082)");
			NetworkHelper.SetDictionaryValue(table, 131, "TLS_GOSTR341001_WITH_NULL_GOSTR3411 (0x0083)");
			NetworkHelper.SetDictionaryValue(table, 132, "TLS_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0084)");
			NetworkHelper.SetDictionaryValue(table, 133, "TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA (0x0085)");
			NetworkHelper.SetDictionaryValue(table, 134, "TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0086)");
			NetworkHelper.SetDictionaryValue(table, 135, "TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA (0x0087)");
			NetworkHelper.SetDictionaryValue(table, 136, "TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0088)");
			NetworkHelper.SetDictionaryValue(table, 137, "TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA (0x0089)");
			NetworkHelper.SetDictionaryValue(table, 138, "TLS_PSK_WITH_RC4_128_SHA (0x008a)");
			NetworkHelper.SetDictionaryValue(table, 139, "TLS_PSK_WITH_3DES_EDE_CBC_SHA (0x008b)");
			NetworkHelper.SetDictionaryValue(table, 140, "TLS_PSK_WITH_AES_128_CBC_SHA (0x008c)");
			NetworkHelper.SetDictionaryValue(table, 141, "TLS_PSK_WITH_AES_256_CBC_SHA (0x008d)");
			NetworkHelper.SetDictionaryValue(table, 142, "TLS_DHE_PSK_WITH_RC4_128_SHA (0x008e)");
			NetworkHelper.SetDictionaryValue(table, 143, "TLS_DHE_PSK_WITH_3DES_EDE_CBC_SHA (0x008f)");
			NetworkHelper.SetDictionaryValue(table, 144, "TLS_DHE_PSK_WITH_AES_128_CBC_SHA (0x0090)");
			NetworkHelper.SetDictionaryValue(table, 145, "TLS_DHE_PSK_WITH_AES_256_CBC_SHA (0x0091)");
			NetworkHelper.SetDictionaryValue(table, 146, "TLS_RSA_PSK_WITH_RC4_128_SHA (0x0092)");
			NetworkHelper.SetDictionaryValue(table, 147, "TLS_RSA_PSK_WITH_3DES_EDE_CBC_SHA (0x0093)");
			NetworkHelper.SetDictionaryValue(table, 148, "TLS_RSA_PSK_WITH_AES_128_CBC_SHA (0x0094)");
			NetworkHelper.SetDictionaryValue(table, 149, "TLS_RSA_PSK_WITH_AES_256_CBC_SHA (0x0095)");
			NetworkHelper.SetDictionaryValue(table, 150, "TLS_RSA_WITH_SEED_CBC_SHA (0x0096)");
			NetworkHelper.SetDictionaryValue(table, 151, "TLS_DH_DSS_WITH_SEED_CBC_SHA (0x0097)");
			NetworkHelper.SetDictionaryValue(table, 152, "TLS_DH_RSA_WITH_SEED_CBC_SHA (0x0098)");
			NetworkHelper.SetDictionaryValue(table, 153, "TLS_DHE_DSS_WITH_SEED_CBC_SHA (0x0099)");
			NetworkHelper.SetDictionaryValue(table, 154, "TLS_DHE_RSA_WITH_SEED_CBC_SHA (0x009a)");
			NetworkHelper.SetDictionaryValue(table, 155, "TLS_DH_anon_WITH_SEED_CBC_SHA (0x009b)");
			NetworkHelper.SetDictionaryValue(table, 156, "TLS_RSA_WITH_AES_128_GCM_SHA256 (0x009c)");
			NetworkHelper.SetDictionaryValue(table, 157, "TLS_RSA_WITH_AES_256_GCM_SHA384 (0x009d)");
			NetworkHelper.SetDictionaryValue(table, 158, "TLS_DHE_RSA_WITH_AES_128_GCM_SHA256 (0x009e)");
			NetworkHelper.SetDictionaryValue(table, 159, "TLS_DHE_RSA_WITH_AES_256_GCM_SHA384 (0x009f)");
			NetworkHelper.SetDictionaryValue(table, 160, "TLS_DH_RSA_WITH_AES_128_GCM_SHA256 (0x00a0)");
			NetworkHelper.SetDictionaryValue(table, 161, "TLS_DH_RSA_WITH_AES_256_GCM_SHA384 (0x00a1)");
			NetworkHelper.SetDictionaryValue(table, 162, "TLS_DHE_DSS_WITH_AES_128_GCM_SHA256 (0x00a2)");
			NetworkHelper.SetDictionaryValue(table, 163, "TLS_DHE_DSS_WITH_AES_256_GCM_SHA384 (0x00a3)");
			NetworkHelper.SetDictionaryValue(table, 164, "TLS_DH_DSS_WITH_AES_128_GCM_SHA256 (0x00a4)");
			NetworkHelper.SetDictionaryValue(table, 165, "TLS_DH_DSS_WITH_AES_256_GCM_SHA384 (0x00a5)");
			NetworkHelper.SetDictionaryValue(table, 166, "TLS_DH_anon_WITH_AES_128_GCM_SHA256 (0x00a6)");
			NetworkHelper.SetDictionaryValue(table, 167, "TLS_DH_anon_WITH_AES_256_GCM_SHA384 (0x00a7)");
			NetworkHelper.SetDictionaryValue(table, 168, "TLS_PSK_WITH_AES_128_GCM_SHA256 (0x00a8)");
			NetworkHelper.SetDictionaryValue(table, 169, "TLS_PSK_WITH_AES_256_GCM_SHA384 (0x00a9)");
			NetworkHelper.SetDictionaryValue(table, 170, "TLS_DHE_PSK_WITH_AES_128_GCM_SHA256 (0x00aa)");
			NetworkHelper.SetDictionaryValue(table, 171, "TLS_DHE_PSK_WITH_AES_256_GCM_SHA384 (0x00ab)");
			NetworkHelper.SetDictionaryValue(table, 172, "TLS_RSA_PSK_WITH_AES_128_GCM_SHA256 (0x00ac)");
			NetworkHelper.SetDictionaryValue(table, 173, "TLS_RSA_PSK_WITH_AES_256_GCM_SHA384 (0x00ad)");
			NetworkHelper.SetDictionaryValue(table, 174, "TLS_PSK_WITH_AES_128_CBC_SHA256 (0x00ae)");
			NetworkHelper.SetDictionaryValue(table, 175, "TLS_PSK_WITH_AES_256_CBC_SHA384 (0x00af)");
			NetworkHelper.SetDictionaryValue(table, 176, "TLS_PSK_WITH_NULL_SHA256 (0x00b0)");
			NetworkHelper.SetDictionaryValue(table, 177, "TLS_PSK_WITH_NULL_SHA384 (0x00b1)");
			NetworkHelper.SetDictionaryValue(table, 178, "TLS_DHE_PSK_WITH_AES_128_CBC_SHA256 (0x00b2)");
			NetworkHelper.SetDictionaryValue(table, 179, "TLS_DHE_PSK_WITH_AES_256_CBC_SHA384 (0x00b3)");
			NetworkHelper.SetDictionaryValue(table, 180, "TLS_DHE_PSK_WITH_NULL_SHA256 (0x00b4)");
			NetworkHelper.SetDictionaryValue(table, 181, "TLS_DHE_PSK_WITH_NULL_SHA384 (0x00b5)");
			NetworkHelper.SetDictionaryValue(table, 182, "TLS_RSA_PSK_WITH_AES_128_CBC_SHA256 (0x00b6)");
			NetworkHelper.SetDictionaryValue(table, 183, "TLS_RSA_PSK_WITH_AES_256_CBC_SHA384 (0x00b7)");
			NetworkHelper.SetDictionaryValue(table, 184, "TLS_RSA_PSK_WITH_NULL_SHA256 (0x00b8)");
			NetworkHelper.SetDictionaryValue(table, 185, "TLS_RSA_PSK_WITH_NULL_SHA384 (0x00b9)");
			NetworkHelper.SetDictionaryValue(table, 186, "TLS_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00ba)");
			NetworkHelper.SetDictionaryValue(table, 187, "TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA256 (0x00bb)");
			NetworkHelper.SetDictionaryValue(table, 188, "TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00bc)");
			NetworkHelper.SetDictionaryValue(table, 189, "TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA256 (0x00bd)");
			NetworkHelper.SetDictionaryValue(table, 190, "TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00be)");
			NetworkHelper.SetDictionaryValue(table, 191, "TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA256 (0x00bf)");
			NetworkHelper.SetDictionaryValue(table, 192, "TLS_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c0)");
			NetworkHelper.SetDictionaryValue(table, 193, "TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA256 (0x00c1)");
			NetworkHelper.SetDictionaryValue(table, 194, "TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c2)");
			NetworkHelper.SetDictionaryValue(table, 195, "TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA256 (0x00c3)");
			NetworkHelper.SetDictionaryValue(table, 196, "TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c4)");
			NetworkHelper.SetDictionaryValue(table, 197, "TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA256 (0x00c5)");
			NetworkHelper.SetDictionaryValue(table, 49153, "TLS_ECDH_ECDSA_WITH_NULL_SHA (0xc001)");
			NetworkHelper.SetDictionaryValue(table, 49154, "TLS_ECDH_ECDSA_WITH_RC4_128_SHA (0xc002)");
			NetworkHelper.SetDictionaryValue(table, 49155, "TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA (0xc003)");
			NetworkHelper.SetDictionaryValue(table, 49156, "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA (0xc004)");
			NetworkHelper.SetDictionaryValue(table, 49157, "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA (0xc005)");
			NetworkHelper.SetDictionaryValue(table, 49158, "TLS_ECDHE_ECDSA_WITH_NULL_SHA (0xc006)");
			NetworkHelper.SetDictionaryValue(table, 49159, "TLS_ECDHE_ECDSA_WITH_RC4_128_SHA (0xc007)");
			NetworkHelper.SetDictionaryValue(table, 49160, "TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA (0xc008)");
			NetworkHelper.SetDictionaryValue(table, 49161, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA (0xc009)");
			NetworkHelper.SetDictionaryValue(table, 49162, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA (0xc00a)");
			NetworkHelper.SetDictionaryValue(table, 49163, "TLS_ECDH_RSA_WITH_NULL_SHA (0xc00b)");
			NetworkHelper.SetDictionaryValue(table, 49164, "TLS_ECDH_RSA_WITH_RC4_128_SHA (0xc00c)");
			NetworkHelper.SetDictionaryValue(table, 49165, "TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA (0xc00d)");
			NetworkHelper.SetDictionaryValue(table, 49166, "TLS_ECDH_RSA_WITH_AES_128_CBC_SHA (0xc00e)");
			NetworkHelper.SetDictionaryValue(table, 49167, "TLS_ECDH_RSA_WITH_AES_256_CBC_SHA (0xc00f)");
			NetworkHelper.SetDictionaryValue(table, 49168, "TLS_ECDHE_RSA_WITH_NULL_SHA (0xc010)");
			NetworkHelper.SetDictionaryValue(table, 49169, "TLS_ECDHE_RSA_WITH_RC4_128_SHA (0xc011)");
			NetworkHelper.SetDictionaryValue(table, 49170, "TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA (0xc012)");
			NetworkHelper.SetDictionaryValue(table, 49171, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA (0xc013)");
			NetworkHelper.SetDictionaryValue(table, 49172, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA (0xc014)");
			NetworkHelper.SetDictionaryValue(table, 49173, "TLS_ECDH_anon_WITH_NULL_SHA (0xc015)");
			NetworkHelper.SetDictionaryValue(table, 49174, "TLS_ECDH_anon_WITH_RC4_128_SHA (0xc016)");
			NetworkHelper.SetDictionaryValue(table, 49175, "TLS_ECDH_anon_WITH_3DES_EDE_CBC_SHA (0xc017)");
			NetworkHelper.SetDictionaryValue(table, 49176, "TLS_ECDH_anon_WITH_AES_128_CBC_SHA (0xc018)");
			NetworkHelper.SetDictionaryValue(table, 49177, "TLS_ECDH_anon_WITH_AES_256_CBC_SHA (0xc019)");
			NetworkHelper.SetDictionaryValue(table, 49178, "TLS_SRP_SHA_WITH_3DES_EDE_CBC_SHA (0xc01a)");
			NetworkHelper.SetDictionaryValue(table, 49179, "TLS_SRP_SHA_RSA_WITH_3DES_EDE_CBC_SHA (0xc01b)");
			NetworkHelper.SetDictionaryValue(table, 49180, "TLS_SRP_SHA_DSS_WITH_3DES_EDE_CBC_SHA (0xc01c)");
			NetworkHelper.SetDictionaryValue(table, 49181, "TLS_SRP_SHA_WITH_AES_128_CBC_SHA (0xc01d)");
			NetworkHelper.SetDictionaryValue(table, 49182, "TLS_SRP_SHA_RSA_WITH_AES_128_CBC_SHA (0xc01e)");
			NetworkHelper.SetDictionaryValue(table, 49183, "TLS_SRP_SHA_DSS_WITH_AES_128_CBC_SHA (0xc01f)");
			NetworkHelper.SetDictionaryValue(table, 49184, "TLS_SRP_SHA_WITH_AES_256_CBC_SHA (0xc020)");
			NetworkHelper.SetDictionaryValue(table, 49185, "TLS_SRP_SHA_RSA_WITH_AES_256_CBC_SHA (0xc021)");
			NetworkHelper.SetDictionaryValue(table, 49186, "TLS_SRP_SHA_DSS_WITH_AES_256_CBC_SHA (0xc022)");
			NetworkHelper.SetDictionaryValue(table, 49187, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 (0xc023)");
			NetworkHelper.SetDictionaryValue(table, 49188, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 (0xc024)");
			NetworkHelper.SetDictionaryValue(table, 49189, "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256 (0xc025)");
			NetworkHelper.SetDictionaryValue(table, 49190, "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384 (0xc026)");
			NetworkHelper.SetDictionaryValue(table, 49191, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256 (0xc027)");
			NetworkHelper.SetDictionaryValue(table, 49192, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384 (0xc028)");
			NetworkHelper.SetDictionaryValue(table, 49193, "TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256 (0xc029)");
			NetworkHelper.SetDictionaryValue(table, 49194, "TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384 (0xc02a)");
			NetworkHelper.SetDictionaryValue(table, 49195, "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 (0xc02b)");
			NetworkHelper.SetDictionaryValue(table, 49196, "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 (0xc02c)");
			NetworkHelper.SetDictionaryValue(table, 49197, "TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256 (0xc02d)");
			NetworkHelper.SetDictionaryValue(table, 49198, "TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384 (0xc02e)");
			NetworkHelper.SetDictionaryValue(table, 49199, "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256 (0xc02f)");
			NetworkHelper.SetDictionaryValue(table, 49200, "TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384 (0xc030)");
			NetworkHelper.SetDictionaryValue(table, 49201, "TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256 (0xc031)");
			NetworkHelper.SetDictionaryValue(table, 49202, "TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384 (0xc032)");
			NetworkHelper.SetDictionaryValue(table, 49203, "TLS_ECDHE_PSK_WITH_RC4_128_SHA (0xc033)");
			NetworkHelper.SetDictionaryValue(table, 49204, "TLS_ECDHE_PSK_WITH_3DES_EDE_CBC_SHA (0xc034)");
			NetworkHelper.SetDictionaryValue(table, 49205, "TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA (0xc035)");
			NetworkHelper.SetDictionaryValue(table, 49206, "TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA (0xc036)");
			NetworkHelper.SetDictionaryValue(table, 49207, "TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA256 (0xc037)");
			NetworkHelper.SetDictionaryValue(table, 49208, "TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA384 (0xc038)");
			NetworkHelper.SetDictionaryValue(table, 49209, "TLS_ECDHE_PSK_WITH_NULL_SHA (0xc039)");
			NetworkHelper.SetDictionaryValue(table, 49210, "TLS_ECDHE_PSK_WITH_NULL_SHA256 (0xc03a)");
			NetworkHelper.SetDictionaryValue(table, 49211, "TLS_ECDHE_PSK_WITH_NULL_SHA384 (0xc03b)");
			NetworkHelper.SetDictionaryValue(table, 49212, "TLS_RSA_WITH_ARIA_128_CBC_SHA256 (0xc03c)");
			NetworkHelper.SetDictionaryValue(table, 49213, "TLS_RSA_WITH_ARIA_256_CBC_SHA384 (0xc03d)");
			NetworkHelper.SetDictionaryValue(table, 49214, "TLS_DH_DSS_WITH_ARIA_128_CBC_SHA256 (0xc03e)");
			NetworkHelper.SetDictionaryValue(table, 49215, "TLS_DH_DSS_WITH_ARIA_256_CBC_SHA384 (0xc03f)");
			NetworkHelper.SetDictionaryValue(table, 49216, "TLS_DH_RSA_WITH_ARIA_128_CBC_SHA256 (0xc040)");
			NetworkHelper.SetDictionaryValue(table, 49217, "TLS_DH_RSA_WITH_ARIA_256_CBC_SHA384 (0xc041)");
			NetworkHelper.SetDictionaryValue(table, 49218, "TLS_DHE_DSS_WITH_ARIA_128_CBC_SHA256 (0xc042)");
			NetworkHelper.SetDictionaryValue(table, 49219, "TLS_DHE_DSS_WITH_ARIA_256_CBC_SHA384 (0xc043)");
			NetworkHelper.SetDictionaryValue(table, 49220, "TLS_DHE_RSA_WITH_ARIA_128_CBC_SHA256 (0xc044)");
			NetworkHelper.SetDictionaryValue(table, 49221, "TLS_DHE_RSA_WITH_ARIA_256_CBC_SHA384 (0xc045)");
			NetworkHelper.SetDictionaryValue(table, 49222, "TLS_DH_anon_WITH_ARIA_128_CBC_SHA256 (0xc046)");
			NetworkHelper.SetDictionaryValue(table, 49223, "TLS_DH_anon_WITH_ARIA_256_CBC_SHA384 (0xc047)");
			NetworkHelper.SetDictionaryValue(table, 49224, "TLS_ECDHE_ECDSA_WITH_ARIA_128_CBC_SHA256 (0xc048)");
			NetworkHelper.SetDictionaryValue(table, 49225, "TLS_ECDHE_ECDSA_WITH_ARIA_256_CBC_SHA384 (0xc049)");
			NetworkHelper.SetDictionaryValue(table, 49226, "TLS_ECDH_ECDSA_WITH_ARIA_128_CBC_SHA256 (0xc04a)");
			NetworkHelper.SetDictionaryValue(table, 49227, "TLS_ECDH_ECDSA_WITH_ARIA_256_CBC_SHA384 (0xc04b)");
			NetworkHelper.SetDictionaryValue(table, 49228, "TLS_ECDHE_RSA_WITH_ARIA_128_CBC_SHA256 (0xc04c)");
			NetworkHelper.SetDictionaryValue(table, 49229, "TLS_ECDHE_RSA_WITH_ARIA_256_CBC_SHA384 (0xc04d)");
			NetworkHelper.SetDictionaryValue(table, 49230, "TLS_ECDH_RSA_WITH_ARIA_128_CBC_SHA256 (0xc04e)");
			NetworkHelper.SetDictionaryValue(table, 49231, "TLS_ECDH_RSA_WITH_ARIA_256_CBC_SHA384 (0xc04f)");
			NetworkHelper.SetDictionaryValue(table, 49232, "TLS_RSA_WITH_ARIA_128_GCM_SHA256 (0xc050)");
			NetworkHelper.SetDictionaryValue(table, 49233, "TLS_RSA_WITH_ARIA_256_GCM_SHA384 (0xc051)");
			NetworkHelper.SetDictionaryValue(table, 49234, "TLS_DHE_RSA_WITH_ARIA_128_GCM_SHA256 (0xc052)");
			NetworkHelper.SetDictionaryValue(table, 49235, "TLS_DHE_RSA_WITH_ARIA_256_GCM_SHA384 (0xc053)");
			NetworkHelper.SetDictionaryValue(table, 49236, "TLS_DH_RSA_WITH_ARIA_128_GCM_SHA256 (0xc054)");
			NetworkHelper.SetDictionaryValue(table, 49237, "TLS_DH_RSA_WITH_ARIA_256_GCM_SHA384 (0xc055)");
			NetworkHelper.SetDictionaryValue(table, 49238, "TLS_DHE_DSS_WITH_ARIA_128_GCM_SHA256 (0xc056)");
			NetworkHelper.SetDictionaryValue(table, 49239, "TLS_DHE_DSS_WITH_ARIA_256_GCM_SHA384 (0xc057)");
			NetworkHelper.SetDictionaryValue(table, 49240, "TLS_DH_DSS_WITH_ARIA_128_GCM_SHA256 (0xc058)");
			NetworkHelper.SetDictionaryValue(table, 49241, "TLS_DH_DSS_WITH_ARIA_256_GCM_SHA384 (0xc059)");
			NetworkHelper.SetDictionaryValue(table, 49242, "TLS_DH_anon_WITH_ARIA_128_GCM_SHA256 (0xc05a)");
			NetworkHelper.SetDictionaryValue(table, 49243, "TLS_DH_anon_WITH_ARIA_256_GCM_SHA384 (0xc05b)");
			NetworkHelper.SetDictionaryValue(table, 49244, "TLS_ECDHE_ECDSA_WITH_ARIA_128_GCM_SHA256 (0xc05c)");
			NetworkHelper.SetDictionaryValue(table, 49245, "TLS_ECDHE_ECDSA_WITH_ARIA_256_GCM_SHA384 (0xc05d)");
			NetworkHelper.SetDictionaryValue(table, 49246, "TLS_ECDH_ECDSA_WITH_ARIA_128_GCM_SHA256 (0xc05e)");
			NetworkHelper.SetDictionaryValue(table, 49247, "TLS_ECDH_ECDSA_WITH_ARIA_256_GCM_SHA384 (0xc05f)");
			NetworkHelper.SetDictionaryValue(table, 49248, "TLS_ECDHE_RSA_WITH_ARIA_128_GCM_SHA256 (0xc060)");
			NetworkHelper.SetDictionaryValue(table, 49249, "TLS_ECDHE_RSA_WITH_ARIA_256_GCM_SHA384 (0xc061)");
			NetworkHelper.SetDictionaryValue(table, 49250, "TLS_ECDH_RSA_WITH_ARIA_128_GCM_SHA256 (0xc062)");
			NetworkHelper.SetDictionaryValue(table, 49251, "TLS_ECDH_RSA_WITH_ARIA_256_GCM_SHA384 (0xc063)");
			NetworkHelper.SetDictionaryValue(table, 49252, "TLS_PSK_WITH_ARIA_128_CBC_SHA256 (0xc064)");
			NetworkHelper.SetDictionaryValue(table, 49253, "TLS_PSK_WITH_ARIA_256_CBC_SHA384 (0xc065)");
			NetworkHelper.SetDictionaryValue(table, 49254, "TLS_DHE_PSK_WITH_ARIA_128_CBC_SHA256 (0xc066)");
			NetworkHelper.SetDictionaryValue(table, 49255, "TLS_DHE_PSK_WITH_ARIA_256_CBC_SHA384 (0xc067)");
			NetworkHelper.SetDictionaryValue(table, 49256, "TLS_RSA_PSK_WITH_ARIA_128_CBC_SHA256 (0xc068)");
			NetworkHelper.SetDictionaryValue(table, 49257, "TLS_RSA_PSK_WITH_ARIA_256_CBC_SHA384 (0xc069)");
			NetworkHelper.SetDictionaryValue(table, 49258, "TLS_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06a)");
			NetworkHelper.SetDictionaryValue(table, 49259, "TLS_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06b)");
			NetworkHelper.SetDictionaryValue(table, 49260, "TLS_DHE_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06c)");
			NetworkHelper.SetDictionaryValue(table, 49261, "TLS_DHE_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06d)");
			NetworkHelper.SetDictionaryValue(table, 49262, "TLS_RSA_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06e)");
			NetworkHelper.SetDictionaryValue(table, 49263, "TLS_RSA_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06f)");
			NetworkHelper.SetDictionaryValue(table, 49264, "TLS_ECDHE_PSK_WITH_ARIA_128_CBC_SHA256 (0xc070)");
			NetworkHelper.SetDictionaryValue(table, 49265, "TLS_ECDHE_PSK_WITH_ARIA_256_CBC_SHA384 (0xc071)");
			NetworkHelper.SetDictionaryValue(table, 49266, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc072)");
			NetworkHelper.SetDictionaryValue(table, 49267, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc073)");
			NetworkHelper.SetDictionaryValue(table, 49268, "TLS_ECDH_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc074)");
			NetworkHelper.SetDictionaryValue(table, 49269, "TLS_ECDH_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc075)");
			NetworkHelper.SetDictionaryValue(table, 49270, "TLS_ECDHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc076)");
			NetworkHelper.SetDictionaryValue(table, 49271, "TLS_ECDHE_RSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc077)");
			NetworkHelper.SetDictionaryValue(table, 49272, "TLS_ECDH_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc078)");
			NetworkHelper.SetDictionaryValue(table, 49273, "TLS_ECDH_RSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc079)");
			NetworkHelper.SetDictionaryValue(table, 49274, "TLS_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07a)");
			NetworkHelper.SetDictionaryValue(table, 49275, "TLS_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07b)");
			NetworkHelper.SetDictionaryValue(table, 49276, "TLS_DHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07c)");
			NetworkHelper.SetDictionaryValue(table, 49277, "TLS_DHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07d)");
			NetworkHelper.SetDictionaryValue(table, 49278, "TLS_DH_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07e)");
			NetworkHelper.SetDictionaryValue(table, 49279, "TLS_DH_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07f)");
			NetworkHelper.SetDictionaryValue(table, 49280, "TLS_DHE_DSS_WITH_CAMELLIA_128_GCM_SHA256 (0xc080)");
			NetworkHelper.SetDictionaryValue(table, 49281, "TLS_DHE_DSS_WITH_CAMELLIA_256_GCM_SHA384 (0xc081)");
			NetworkHelper.SetDictionaryValue(table, 49282, "TLS_DH_DSS_WITH_CAMELLIA_128_GCM_SHA256 (0xc082)");
			NetworkHelper.SetDictionaryValue(table, 49283, "TLS_DH_DSS_WITH_CAMELLIA_256_GCM_SHA384 (0xc083)");
			NetworkHelper.SetDictionaryValue(table, 49284, "TLS_DH_anon_WITH_CAMELLIA_128_GCM_SHA256 (0xc084)");
			NetworkHelper.SetDictionaryValue(table, 49285, "TLS_DH_anon_WITH_CAMELLIA_256_GCM_SHA384 (0xc085)");
			NetworkHelper.SetDictionaryValue(table, 49286, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc086)");
			NetworkHelper.SetDictionaryValue(table, 49287, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc087)");
			NetworkHelper.SetDictionaryValue(table, 49288, "TLS_ECDH_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc088)");
			NetworkHelper.SetDictionaryValue(table, 49289, "TLS_ECDH_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc089)");
			NetworkHelper.SetDictionaryValue(table, 49290, "TLS_ECDHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc08a)");
			NetworkHelper.SetDictionaryValue(table, 49291, "TLS_ECDHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc08b)");
			NetworkHelper.SetDictionaryValue(table, 49292, "TLS_ECDH_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc08c)");
			NetworkHelper.SetDictionaryValue(table, 49293, "TLS_ECDH_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc08d)");
			NetworkHelper.SetDictionaryValue(table, 49294, "TLS_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc08e)");
			NetworkHelper.SetDictionaryValue(table, 49295, "TLS_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc08f)");
			NetworkHelper.SetDictionaryValue(table, 49296, "TLS_DHE_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc090)");
			NetworkHelper.SetDictionaryValue(table, 49297, "TLS_DHE_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc091)");
			NetworkHelper.SetDictionaryValue(table, 49298, "TLS_RSA_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc092)");
			NetworkHelper.SetDictionaryValue(table, 49299, "TLS_RSA_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc093)");
			NetworkHelper.SetDictionaryValue(table, 49300, "TLS_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc094)");
			NetworkHelper.SetDictionaryValue(table, 49301, "TLS_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc095)");
			NetworkHelper.SetDictionaryValue(table, 49302, "TLS_DHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc096)");
			NetworkHelper.SetDictionaryValue(table, 49303, "TLS_DHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc097)");
			NetworkHelper.SetDictionaryValue(table, 49304, "TLS_RSA_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc098)");
			NetworkHelper.SetDictionaryValue(table, 49305, "TLS_RSA_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc099)");
			NetworkHelper.SetDictionaryValue(table, 49306, "TLS_ECDHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc09a)");
			NetworkHelper.SetDictionaryValue(table, 49307, "TLS_ECDHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc09b)");
			NetworkHelper.SetDictionaryValue(table, 49308, "TLS_RSA_WITH_AES_128_CCM (0xc09c)");
			NetworkHelper.SetDictionaryValue(table, 49309, "TLS_RSA_WITH_AES_256_CCM (0xc09d)");
			NetworkHelper.SetDictionaryValue(table, 49310, "TLS_DHE_RSA_WITH_AES_128_CCM (0xc09e)");
			NetworkHelper.SetDictionaryValue(table, 49311, "TLS_DHE_RSA_WITH_AES_256_CCM (0xc09f)");
			NetworkHelper.SetDictionaryValue(table, 49312, "TLS_RSA_WITH_AES_128_CCM_8 (0xc0a0)");
			NetworkHelper.SetDictionaryValue(table, 49313, "TLS_RSA_WITH_AES_256_CCM_8 (0xc0a1)");
			NetworkHelper.SetDictionaryValue(table, 49314, "TLS_DHE_RSA_WITH_AES_128_CCM_8 (0xc0a2)");
			NetworkHelper.SetDictionaryValue(table, 49315, "TLS_DHE_RSA_WITH_AES_256_CCM_8 (0xc0a3)");
			NetworkHelper.SetDictionaryValue(table, 49316, "TLS_PSK_WITH_AES_128_CCM (0xc0a4)");
			NetworkHelper.SetDictionaryValue(table, 49317, "TLS_PSK_WITH_AES_256_CCM (0xc0a5)");
			NetworkHelper.SetDictionaryValue(table, 49318, "TLS_DHE_PSK_WITH_AES_128_CCM (0xc0a6)");
			NetworkHelper.SetDictionaryValue(table, 49319, "TLS_DHE_PSK_WITH_AES_256_CCM (0xc0a7)");
			NetworkHelper.SetDictionaryValue(table, 49320, "TLS_PSK_WITH_AES_128_CCM_8 (0xc0a8)");
			NetworkHelper.SetDictionaryValue(table, 49321, "TLS_PSK_WITH_AES_256_CCM_8 (0xc0a9)");
			NetworkHelper.SetDictionaryValue(table, 49322, "TLS_PSK_DHE_WITH_AES_128_CCM_8 (0xc0aa)");
			NetworkHelper.SetDictionaryValue(table, 49323, "TLS_PSK_DHE_WITH_AES_256_CCM_8 (0xc0ab)");
			NetworkHelper.SetDictionaryValue(table, 49324, "TLS_ECDHE_ECDSA_WITH_AES_128_CCM (0xc0ac)");
			NetworkHelper.SetDictionaryValue(table, 49325, "TLS_ECDHE_ECDSA_WITH_AES_256_CCM (0xc0ad)");
			NetworkHelper.SetDictionaryValue(table, 49326, "TLS_ECDHE_ECDSA_WITH_AES_128_CCM_8 (0xc0ae)");
			NetworkHelper.SetDictionaryValue(table, 49327, "TLS_ECDHE_ECDSA_WITH_AES_256_CCM_8 (0xc0af)");
			NetworkHelper.SetDictionaryValue(table, 52243, "TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc13)");
			NetworkHelper.SetDictionaryValue(table, 52244, "TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc14)");
			NetworkHelper.SetDictionaryValue(table, 52245, "TLS_DHE_RSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc15)");
			NetworkHelper.SetDictionaryValue(table, 65278, "SSL_RSA_FIPS_WITH_DES_CBC_SHA (0xfefe)");
			NetworkHelper.SetDictionaryValue(table, 65279, "SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA (0xfeff)");
			NetworkHelper.SetDictionaryValue(table, 65504, "SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA (0xffe0)");
			NetworkHelper.SetDictionaryValue(table, 65505, "SSL_RSA_FIPS_WITH_DES_CBC_SHA (0xffe1)");
			// Codes above 0xFFFF are the three-byte forms shown in brackets; the static
			// constructor's 0xFF0000 mask tests for codes of this kind.
			NetworkHelper.SetDictionaryValue(table, 65664, "SSL2_RC4_128_WITH_MD5 (0x010080)");
			NetworkHelper.SetDictionaryValue(table, 131200, "SSL2_RC4_128_EXPORT40_WITH_MD5 (0x020080)");
			NetworkHelper.SetDictionaryValue(table, 196736, "SSL2_RC2_128_CBC_WITH_MD5 (0x030080)");
			NetworkHelper.SetDictionaryValue(table, 262272, "SSL2_RC2_128_CBC_EXPORT40_WITH_MD5 (0x040080)");
			NetworkHelper.SetDictionaryValue(table, 327808, "SSL2_IDEA_128_CBC_WITH_MD5 (0x050080)");
			NetworkHelper.SetDictionaryValue(table, 393280, "SSL2_DES_64_CBC_WITH_MD5 (0x060040)");
			NetworkHelper.SetDictionaryValue(table, 458944, "SSL2_DES_192_EDE3_CBC_WITH_MD5 (0x0700c0)");
			// The 0x13xx entries; of these, only 0x1301 to 0x1303 have templates.
			NetworkHelper.SetDictionaryValue(table, 4865, "TLS_AES_128_GCM_SHA256 (0x1301)");
			NetworkHelper.SetDictionaryValue(table, 4866, "TLS_AES_256_GCM_SHA384 (0x1302)");
			NetworkHelper.SetDictionaryValue(table, 4867, "TLS_CHACHA20_POLY1305_SHA256 (0x1303)");
			NetworkHelper.SetDictionaryValue(table, 4868, "TLS_AES_256_GCM_SHA384 (0x1304)");
			NetworkHelper.SetDictionaryValue(table, 4869, "TLS_AES_128_GCM_SHA256 (0x1305)");
			return table;
		}
		/// <summary>
		/// Runs after every static field initializer, so all template instances already exist when
		/// it starts. It clears both tables and walks orderedSuites, whose order becomes the
		/// preference order: the 772 suites first, then GCM, CBC with SHA256 or SHA384, CBC with
		/// SHA1, 3DES, DES, RC4, export suites, and anonymous suites last.
		/// </summary>
		static CipherSuite() {
			CipherSuite[] orderedSuites = new CipherSuite[] {
				Tls13Aes256GcmSha384, Tls13ChaCha20Poly1305, Tls13Aes128GcmSha256,
				EcdheEcdsaWithAes256GcmSha384, EcdheEcdsaWithAes128GcmSha256, EcdheRsaWithAes128GcmSha256, EcdheRsaWithAes256GcmSha384,
				EcdhEcdsaWithAes256GcmSha384, RsaWithAes256GcmSha384, RsaWithAes128GcmSha256, EcdhEcdsaWithAes128GcmSha256,
				DheDssWithAes256GcmSha384, DheRsaWithAes256GcmSha384, EcdhRsaWithAes256GcmSha384, EcdhRsaWithAes128GcmSha256,
				DheRsaWithAes128GcmSha256, DheDssWithAes128GcmSha256, DhRsaWithAes128GcmSha256, DhRsaWithAes256GcmSha384,
				DhDssWithAes128GcmSha256, DhDssWithAes256GcmSha384,
				EcdheEcdsaWithAes256CbcSha384, EcdheEcdsaWithAes128CbcSha256, EcdhEcdsaWithAes256CbcSha384, DheDssAes256CbcSha256,
				RsaWithAes256CbcSha256, EcdheRsaWithAes256CbcSha384, EcdhRsaWithAes256CbcSha384, DheRsaAes256CbcSha256,
				DheRsaAes128CbcSha256, EcdheRsaWithAes128CbcSha256, RsaWithAes128CbcSha256, EcdhEcdsaWithAes128CbcSha256,
				EcdhRsaWithAes128CbcSha256, DheDssAes128CbcSha256,
				RsaWithAes256CbcSha, EcdheEcdsaWithAes256CbcSha, EcdheRsaWithAes256CbcSha, EcdhEcdsaWithAes256CbcSha,
				DheRsaAes256CbcSha, EcdhRsaWithAes256CbcSha, DheDssAes256CbcSha,
				RsaWithAes128CbcSha, EcdheRsaWithAes128CbcSha, EcdheEcdsaWithAes128CbcSha, EcdhEcdsaWithAes128CbcSha,
				EcdhRsaWithAes128CbcSha, DheRsaAes128CbcSha, DheDssAes128CbcSha,
				EcdheEcdsaWith3DesEdeCbcSha, EcdheRsaWith3DesEdeCbcSha, EcdhEcdsaWith3DesEdeCbcSha, EcdhRsaWith3DesEdeCbcSha,
				DheRsaWith3DesEdeCbcSha, DheDssWith3DesEdeCbcSha, RsaWith3DesEdeCbcSha,
				RsaWithDesCbcSha, DheRsaWithDesCbcSha, DheDssWithDesCbcSha,
				RsaWithRc4128Md5, RsaWithRc4128Sha,
				DheDssExportWithDes40CbcSha, DheRsaExportWithDes40CbcSha, RsaExportWithDes40CbcSha,
				DhAnonWithAes256GcmSha384, DhAnonWithAes128GcmSha256, DhAnonWithAes256CbcSha256, EcdhAnonWithAes256CbcSha,
				DhAnonWithAes256CbcSha, DhAnonWithAes128CbcSha256, EcdhAnonWithAes128CbcSha, DhAnonWithAes128CbcSha,
				EcdhAnonWith3DesEdeCbcSha, DhAnonWith3DesEdeCbcSha, DhAnonWithDesCbcSha, DhAnonExportWithDes40CbcSha,
				DhAnonWithRc4128Md5
			};
			supportedSuites.Clear();
			suitesByCode.Clear();
			for (int index = 0; index < orderedSuites.Length; index++) {
				// Every listed suite goes into suitesByCode, including the anonymous ones that the
				// next check keeps out of supportedSuites.
				NetworkHelper.SetDictionaryValue(suitesByCode, orderedSuites[index].GetCode(), orderedSuites[index]);
				// A suite is left out of supportedSuites if its code uses bits 16 to 23, as
				// three-byte codes such as 0x010080 would, or if its key exchange is anonymous
				// (ids 9, 10 and 15). For example, DhAnonWithRc4128Md5 (id 9) can still be found
				// by code but never appears in name-based lists.
				bool excluded = (orderedSuites[index].GetCode() & 0xFF0000) != 0 || orderedSuites[index].IsAnonymousKeyExchange();
				if (!excluded)
					supportedSuites.Add(orderedSuites[index]);
			}
		}
		/// <summary>
		/// Shorter form that fixes minVersion at 768. Copy uses it, so a copy reports minVersion
		/// 768 whatever its template holds.
		/// </summary>
		public CipherSuite(String suiteName, int suiteCode, int keyExchangeId, int hashAlgorithmId, String cipherAlgorithm, int keyBits, int prfHash, int suitePriority)
			:
		this(suiteName, suiteCode, keyExchangeId, hashAlgorithmId, cipherAlgorithm, keyBits, prfHash, suitePriority, 768) {
		}
		/// <summary>
		/// Stores the parameters only; no cipher or MAC exists until Initialize is called.
		/// </summary>
		public CipherSuite(String suiteName, int suiteCode, int keyExchangeId, int hashAlgorithmId, String cipherAlgorithm, int keyBits, int prfHash, int suitePriority, int minimumVersion) {
			name = suiteName;
			code = suiteCode;
			keyExchange = keyExchangeId;
			hashId = hashAlgorithmId;
			prfHashId = prfHash;
			priority = suitePriority;
			cipherName = cipherAlgorithm;
			// Converts bits to bytes with integer division: 256 gives 32, 192 gives 24 and 40
			// gives 5.
			keyLength = keyBits/8;
			minVersion = minimumVersion;
		}
		/// <summary>
		/// Creates the cipher through CreateCipher, trying the platform implementation first when
		/// preferPlatform is set, and then the HMAC from hashId. Ciphers that are not an AeadCipher
		/// are forced to CBC with no padding, so block-cipher input to Encrypt and Decrypt must
		/// already be a whole number of blocks. An AEAD cipher that is an AesGcmAlgorithm gets
		/// SetFlag(true) instead.
		/// </summary>
		public void Initialize(bool preferPlatform) {
			cipher = CreateCipher(cipherName, preferPlatform);
			// A null cipher for the suite's algorithm name becomes a CryptographicException that
			// names the algorithm.
			if (cipher == null) {
				throw new CryptographicException("Cipher Algorithm '" + cipherName + "' not supported");
			}
			// IsCbcMode is true exactly when the cipher is an AeadCipher, so this branch runs for
			// every other cipher.
			if (!IsCbcMode()) {
				CryptoUtil.SetCipherMode(cipher, CipherMode.CBC);
				CryptoUtil.SetPaddingMode(cipher, PaddingMode.None);
			}
			else if (cipher is AesGcmAlgorithm) {
				(cipher as AesGcmAlgorithm).SetFlag(true);
			}
			// The HMAC is built after the cipher, so an unsupported cipher throws before any HMAC
			// is created.
			mac = CreateMac();
		}
		public String GetCipherName() {
			return cipherName;
		}
		/// <summary>
		/// Returns the HMAC output size in bytes; GetHashSize reports bits, so 160 for HMACSHA1
		/// gives 20 and 384 for HMACSHA384 gives 48. It needs mac from Initialize.
		/// </summary>
		public int MacLength() {
			return CryptoUtil.GetHashSize(mac)/8;
		}
		/// <summary>
		/// Returns bits, as SymmetricAlgorithm.BlockSize reports them, so callers divide by 8 for
		/// bytes.
		/// </summary>
		public int BlockSize() {
			return cipher.BlockSize;
		}
		/// <summary>
		/// Returns bytes, not bits.
		/// </summary>
		public int KeyLength() {
			return keyLength;
		}
		/// <summary>
		/// Export suites get 8 for a DES cipher and 16 otherwise. Every other suite gets its key
		/// length in bytes, for example 32 for an AES-256 suite and 24 for 3DES.
		/// </summary>
		public int ExplicitIvLength() {
			if (IsExport())
				return cipherName.Equals("DES") ? 8 : 16;
			else
				return KeyLength();
		}
		/// <summary>
		/// Codes 4865 to 4867 get 12 bytes whatever their cipher. Every other suite gets its block
		/// size in bytes, for example 128 / 8 = 16 for AES.
		/// </summary>
		public int RecordIvLength() {
			if (code==4865 || code==4866 || code==4867)
				return 12;
			else
				return BlockSize()/8;
		}
		public int KeyExchangeId() {
			return keyExchange;
		}
		/// <summary>
		/// Maps the key-exchange id to a display label. Id 0, used by the 772 suites, and any
		/// unlisted id return null, so callers that print the label must allow for null.
		/// </summary>
		public String KeyExchangeName() {
			switch (KeyExchangeId()) {
				case 1:
				case 2:
					return "RSA";
				case 3:
				case 4:
					return "DH";
				case 13:
				case 14:
					return "ECDH";
				case 5:
				case 6:
				case 7:
				case 8:
					return "DH Ephemeral";
				case 11:
					return "ECDH Ephemeral ECDSA";
				case 12:
					return "ECDH Ephemeral RSA";
				case 9:
				case 10:
					return "DH Anonymous";
				case 15:
					return "ECDH Anonymous";
				default:
					return null;
			}
		}
		/// <summary>
		/// Loads key material into the cipher. Call it before the first GetEncryptor or
		/// GetDecryptor, because those transforms are cached from the cipher's state at creation.
		/// </summary>
		public void SetKeyAndIv(byte[] key, byte[] initVector) {
			// A null or empty IV leaves the cipher's current IV in place; only the key is set.
			if (!(initVector == null || initVector.Length <= 0))
				CryptoUtil.SetIV(cipher, initVector);
			CryptoUtil.SetKey(cipher, key);
		}
		/// <summary>
		/// Reads the key back from the cipher through CryptoUtil, so it reflects the last
		/// SetKeyAndIv.
		/// </summary>
		public byte[] GetKey() {
			return CryptoUtil.GetKey(cipher);
		}
		/// <summary>
		/// Keys the HMAC and keeps the same array reference for GetMacKey. macKey is not a copy, so
		/// later changes the caller makes to that array show through GetMacKey.
		/// </summary>
		public void SetMacKey(byte[] key) {
			CryptoUtil.SetHmacKey(mac, key);
			macKey = key;
		}
		public void SetIv(byte[] value) {
			iv = value;
		}
		public byte[] GetIv() {
			return iv;
		}
		/// <summary>
		/// Returns 16 for an AeadCipher and 0 for other ciphers, whose Encrypt appends no digest.
		/// </summary>
		public int GetTagLength() {
			return IsCbcMode() ? 16 : 0;
		}
		public byte[] GetMacKey() {
			return macKey;
		}
		/// <summary>
		/// True only when CreateCipher produced an Rc4Algorithm.
		/// </summary>
		public bool IsStreamCipher() {
			return cipher is Rc4Algorithm;
		}
		/// <summary>
		/// True exactly when the cipher is an AeadCipher, not when it runs in CBC. Initialize,
		/// GetTagLength, WriteAdditionalData, Encrypt and Decrypt all branch on this result.
		/// </summary>
		public bool IsCbcMode() {
			return cipher is AeadCipher;
		}
		/// <summary>
		/// Created once per instance from the cipher's state at that moment and then reused for
		/// every later call.
		/// </summary>
		public ICryptoTransform GetEncryptor() {
			if (encryptor == null)
				encryptor = cipher.CreateEncryptor();
			return encryptor;
		}
		/// <summary>
		/// Like GetEncryptor, this is created once and shared with WriteAdditionalData's tag path.
		/// </summary>
		public ICryptoTransform GetDecryptor() {
			if (decryptor == null)
				decryptor = cipher.CreateDecryptor();
			return decryptor;
		}
		/// <summary>
		/// Returns the MD5 pad for hashId 1; every other id, 3 and 4 included, gets the SHA1 pad.
		/// </summary>
		public byte[] GetInnerPad() {
			if (hashId==1)
				return InnerPadMd5;
			else
				return InnerPadSha1;
		}
		public byte[] GetOuterPad() {
			if (hashId==1)
				return OuterPadMd5;
			else
				return OuterPadSha1;
		}
		/// <summary>
		/// Returns names for ids 1 to 5 and null for anything else. Id 5 has a name here but no
		/// case in CreateHmac.
		/// </summary>
		public String GetHashName() {
			switch(hashId) {
				case 1:
					return "MD5";
				case 2:
					return "SHA1";
				case 3:
					return "SHA256";
				case 4:
					return "SHA384";
				case 5:
					return "SHA512";
				default:
					return null;
			}
		}
		public int GetHashId() {
			return hashId;
		}
		/// <summary>
		/// Computes the HMAC of the whole array under the key set by SetMacKey; mac must already
		/// exist from Initialize.
		/// </summary>
		public byte[] ComputeMac(byte[] data) {
			return mac.ComputeHash(data);
		}
		/// <summary>
		/// Does nothing unless the cipher is an AeadCipher. It works on the same cached transforms
		/// that Encrypt and Decrypt use, so the key must already be set.
		/// </summary>
		public void WriteAdditionalData(byte[] data, byte[] nonce, byte[] tag) {
			if (!IsCbcMode())
				return;
			// A non-empty tag sends data, nonce, tag and 128 to FinishDecryption on the decryptor.
			// A null or empty tag sends data, nonce and 128 to ProcessFinalBlock on the encryptor.
			if (tag != null && tag.Length > 0) {
				// The cached decryptor must be a DecryptModeBase; otherwise this cast throws
				// InvalidCastException.
				DecryptModeBase decryptMode = (DecryptModeBase)GetDecryptor();
				decryptMode.FinishDecryption(data, nonce, tag, 128);
			}
			else {
				CipherModeBase encryptMode = (CipherModeBase)GetEncryptor();
				encryptMode.ProcessFinalBlock(data, nonce, 128);
			}
		}
		/// <summary>
		/// For an AeadCipher, runs TransformFinalBlock over all of data and appends the transform's
		/// digest through ConcatNonEmpty, producing a new array. For any other cipher,
		/// TransformBlock writes the output back into data and the same array is returned, so the
		/// caller's buffer is overwritten.
		/// </summary>
		public byte[] Encrypt(byte[] data) {
			ICryptoTransform transform = GetEncryptor();
			byte[] result = data;
			if (IsCbcMode()) {
				byte[] encrypted = transform.TransformFinalBlock(data, 0, data.Length);
				// The transform must also implement IDigestTransform, or this cast throws.
				result = TlsUtilities.ConcatNonEmpty(encrypted, ((IDigestTransform)transform).GetDigest());
			}
			else {
				// Output goes to offset 0 of the input array. With CBC and no padding, data.Length
				// must be a multiple of the block size, for example 48 bytes for AES (three
				// 16-byte blocks).
				int processed = transform.TransformBlock(data, 0, data.Length, result, 0);
			}
			return result;
		}
		/// <summary>
		/// Mirrors Encrypt: the AEAD branch returns the new array from TransformFinalBlock, and any
		/// other cipher decrypts data in place and returns that same array.
		/// </summary>
		public byte[] Decrypt(byte[] data) {
			ICryptoTransform transform = GetDecryptor();
			byte[] result = data;
			if (IsCbcMode()) {
				result = transform.TransformFinalBlock(data, 0, data.Length);
			}
			else {
				int processed = transform.TransformBlock(data, 0, data.Length, result, 0);
			}
			return result;
		}
		public String GetSuiteName() {
			return name;
		}
		public int GetCode() {
			return code;
		}
		/// <summary>
		/// True for ids 9 and 10 (anonymous DH, 10 being the export form) and 15 (anonymous ECDH).
		/// </summary>
		public bool IsAnonymousKeyExchange() {
			return keyExchange == 9 || keyExchange == 10 || keyExchange == 15;
		}
		/// <summary>
		/// Covers suites that need an RSA certificate: plain RSA (1, and 2 for export), static DH
		/// with RSA (4), DHE with RSA (7, and 8 for export) and ECDHE with RSA (12). Static ECDH
		/// with RSA (14) is not in this set.
		/// </summary>
		public bool IsRsaAuth() {
			return keyExchange == 1 || keyExchange == 2 || keyExchange == 4 || keyExchange == 7 || keyExchange == 8 || keyExchange == 12;
		}
		/// <summary>
		/// Covers suites that need a DSS certificate: static DH (3) and DHE (5, and 6 for export).
		/// </summary>
		public bool IsDssAuth() {
			return keyExchange == 3 || keyExchange == 5 || keyExchange == 6;
		}
		/// <summary>
		/// The export ids are 2, 6, 8 and 10, one in each key-exchange family that has an export
		/// form.
		/// </summary>
		public bool IsExport() {
			return keyExchange == 2 || keyExchange == 8 || keyExchange == 6 || keyExchange == 10;
		}
		/// <summary>
		/// True for any ECDH variant, ids 11 to 15, anonymous ECDH included.
		/// </summary>
		public bool UsesEcdh() {
			return IsEphemeralEcdh() || IsEcdhKeyExchange();
		}
		/// <summary>
		/// True for the non-ephemeral ECDH ids 13 to 15. For these, SelectSuites requires the
		/// certificate's curve to be among the offered groups.
		/// </summary>
		public bool IsEcdhKeyExchange() {
			return keyExchange == 13 || keyExchange == 14 || keyExchange == 15;
		}
		public bool IsEphemeralEcdh() {
			return keyExchange == 11 || keyExchange == 12;
		}
		/// <summary>
		/// Tests whether the suite's upper-cased name occurs inside filter, not the reverse, using
		/// a case-sensitive ordinal search. The filter therefore has to be upper case, because
		/// "TLS_DH_anon_..." templates are compared as "TLS_DH_ANON_...". A suite also matches when
		/// its name is a prefix of a listed name: a filter of "TLS_RSA_WITH_AES_128_CBC_SHA256"
		/// matches TLS_RSA_WITH_AES_128_CBC_SHA too.
		/// </summary>
		public bool NameContains(String filter) {
			return filter.IndexOf(name.ToUpper(CultureInfo.InvariantCulture), StringComparison.Ordinal) >= 0;
		}
		/// <summary>
		/// Returns prfHashId (1 or 2 in the templates) when version is 771 or when IsTls13Version
		/// accepts its low 16 bits as a short. Every other version gives 0; for example, 769 gives
		/// 0.
		/// </summary>
		public int GetIvLengthFor(int version) {
			if (version == 771 || ConnectionContext.IsTls13Version((short)(version & 0xFFFF)))
				return prfHashId;
			else
				return 0;
		}
		public int GetPriority() {
			return priority;
		}
		/// <summary>
		/// Returns the code of the supported suite with the given name, or -1 when strongOnly
		/// rejects the name or nothing matches. Anonymous suites are never in supportedSuites, so
		/// their names always give -1.
		/// </summary>
		public static int FindByName(String suiteName, bool strongOnly) {
			// The strong check upper-cases the caller's name first, so a lower-case name can pass
			// it; the match itself then goes through TextUtil.W against each template name.
			if (strongOnly && !strongSuiteNames.Contains(suiteName.ToUpper(CultureInfo.InvariantCulture))) {
				return -1;
			}
			for (int index = 0; index < supportedSuites.Y(); index++) {
				if (TextUtil.W(((CipherSuite)supportedSuites.e(index)).name, suiteName)) {
					return ((CipherSuite)supportedSuites.e(index)).code;
				}
			}
			return -1;
		}
		/// <summary>
		/// Builds the ordered list of codes a name filter allows, then narrows it by export policy,
		/// version, mode and strength. Anonymous suites can never appear, because the list starts
		/// from supportedSuites.
		/// </summary>
		public static int[] FilterSuiteIds(String filter, int maxVersion, bool allowExport, int mode, bool strongOnly) {
			ObjectList candidates = new ObjectList();
			for (int index = 0; index < supportedSuites.Y(); index++) {
				candidates.Add((CipherSuite)supportedSuites.e(index));
			}
			// A filter containing "*" keeps every supported suite in preference order. Any other
			// filter replaces the list with the suites it names, in the filter's own order.
			if (filter.IndexOf("*", StringComparison.Ordinal) == -1) {
				// Each piece TextUtil.v yields for ";" is matched exactly and case-sensitively by
				// FindSupportedByName. Unknown names are skipped, and a name given twice is added
				// twice.
				String[] requestedNames = TextUtil.v(filter, ";", true);
				candidates = new ObjectList();
				for (int index = 0; index < requestedNames.Length; index++) {
					CipherSuite suite = FindSupportedByName(requestedNames[index]);
					if (suite != null) {
						candidates.Add(suite);
					}
				}
			}
			// Unless allowExport is set, export suites (ids 2, 6, 8 and 10) are left out of a
			// freshly built list.
			if (!allowExport) {
				ObjectList previous = candidates;
				candidates = new ObjectList();
				for (int index = 0; index < previous.Y(); index++) {
					CipherSuite suite = (CipherSuite)previous.e(index);
					if (!suite.IsExport())
						candidates.Add(suite);
				}
			}
			// Walks from the end and hands to candidates.t the entries whose minVersion exceeds
			// maxVersion and, when mode is 12288, those whose minVersion is below 772. With mode
			// 12288, only the three 772 suites escape that call.
			for (int index = candidates.Y()-1; index >= 0; index--) {
				CipherSuite suite = (CipherSuite)candidates.e(index);
				if (suite.minVersion > maxVersion) {
					candidates.t(index);
				}
				else if (mode == 12288) {
					if (suite.minVersion < 772) {
						candidates.t(index);
					}
				}
			}
			// With strongOnly, the stored template names are checked against strongSuiteNames;
			// since no 772 suite is on that list, none survives this step.
			if (strongOnly) {
				for (int index = candidates.Y()-1; index >= 0; index--) {
					CipherSuite suite = (CipherSuite)candidates.e(index);
					if (!strongSuiteNames.Contains(suite.name)) {
						candidates.t(index);
					}
				}
			}
			// Copies out the codes in the list's final order; the result can be an empty array.
			int[] codes = new int[candidates.Y()];
			for (int index = 0; index < codes.Length; index++) {
				codes[index] = ((CipherSuite)candidates.e(index)).code;
			}
			return codes;
		}
		/// <summary>
		/// Returns a freshly initialized Copy of the template, so each caller gets its own cipher,
		/// HMAC and cached transforms, or null for a code with no template. Anonymous suites are
		/// reachable here even though the name-based lookups skip them.
		/// </summary>
		public static CipherSuite GetByCode(int suiteCode, bool preferPlatform) {
			CipherSuite suite = (CipherSuite)NetworkHelper.GetDictionaryValue(suitesByCode, suiteCode);
			if (suite != null)
				return suite.Copy(preferPlatform);
			else
				return null;
		}
		/// <summary>
		/// Picks one suite from the peer's offered codes that fits the certificate, groups, filter
		/// and version limits. Candidates keep the peer's order, not supportedSuites order. The
		/// method returns the shared template itself, not an initialized copy, or null when nothing
		/// fits.
		/// </summary>
		public static CipherSuite SelectSuites(int[] offeredCodes, CertificateRecord certificate, ObjectList groups, String filter, bool requireCertificate, bool allowExport, bool tls13Enabled, int maxVersion) {
			// A "*" anywhere in filter turns name filtering off; otherwise NameContains must find
			// the suite's full upper-cased name in filter.
			bool matchAll = filter.IndexOf("*", StringComparison.Ordinal) >= 0;
			ObjectList candidates = new ObjectList();
			int certificateCurve = -1;
			// For key algorithm 3 (the ECDSA extract) or 4 (the Ed extract), the certificate's
			// curve is converted to a TLS curve id. For any other certificate, or no certificate,
			// it stays -1.
			if (certificate != null && certificate.GetKeyAlgorithm()==3) {
				certificateCurve = EcdhAgreement.ToTlsCurveId(((CurveKeyPair)AsnKeyEncoder.ExtractEcdsaKey(certificate)).AlgorithmId);
			}
			else if (certificate != null && certificate.GetKeyAlgorithm()==4) {
				certificateCurve = EcdhAgreement.ToTlsCurveId(((CurveKeyPair)AsnKeyEncoder.ExtractEdKey(certificate)).AlgorithmId);
			}
			bool hasEcGroup = false;
			bool curveSupported = false;
			// One pass over the offered groups records whether any group is an EC group and
			// whether the certificate's curve is among them. A null groups list leaves both flags
			// false.
			for (int index = 0; groups != null && index < groups.Y(); index++) {
				int groupId = (int)groups.e(index);
				if (TlsHandshakeEngine.IsEcGroupId(groupId)) {
					hasEcGroup = true;
				}
				if (groupId == certificateCurve) {
					curveSupported = true;
				}
			}
			// Codes with no template, export suites when allowExport is false, and filter misses
			// are skipped. The first rule below that accepts a suite adds it and moves on to the
			// next code.
			for (int index = 0; index < offeredCodes.Length; index++) {
				CipherSuite suite = (CipherSuite)NetworkHelper.GetDictionaryValue(suitesByCode, offeredCodes[index]);
				if (suite == null) {
					continue;
				}
				if (!allowExport && suite.IsExport()) {
					continue;
				}
				if (!matchAll && !suite.NameContains(filter)) {
					continue;
				}
				// Anonymous suites are accepted without any certificate when requireCertificate is
				// false. When it is true, they fall through to the certificate rules below.
				if (suite.IsAnonymousKeyExchange() && !requireCertificate) {
					candidates.Add(suite);
					continue;
				}
				// Without a certificate, only anonymous suites can become candidates.
				if (certificate != null) {
					// With a certificate and tls13Enabled set, the 772 suites are accepted
					// whatever the certificate's key type.
					if (tls13Enabled && suite.minVersion == 772) {
						candidates.Add(suite);
						continue;
					}
					// Key algorithm 1 pairs with the IsRsaAuth suites, and 2 with the IsDssAuth
					// suites.
					if (certificate.GetKeyAlgorithm()==1 && suite.IsRsaAuth()) {
						candidates.Add(suite);
						continue;
					}
					if (certificate.GetKeyAlgorithm()==2 && suite.IsDssAuth()) {
						candidates.Add(suite);
						continue;
					}
					// An EC key (3 or 4) accepts an ECDH-based suite only when the peer offered at
					// least one EC group.
					if ((certificate.GetKeyAlgorithm()==3 || certificate.GetKeyAlgorithm()==4) && suite.UsesEcdh() && hasEcGroup) {
						// Static ECDH suites (ids 13 to 15) also need the certificate's curve
						// among the offered groups; ECDHE suites (ids 11 and 12) do not.
						if (suite.IsEcdhKeyExchange() && !curveSupported) {
							continue;
						}
						candidates.Add(suite);
						continue;
					}
				}
			}
			// Returns the first candidate whose minVersion is within maxVersion, or that is a 772
			// suite while tls13Enabled is set. For example, take offered codes [0x1301, 0x002F],
			// filter "*", an RSA certificate (1), tls13Enabled false and maxVersion 771. Code
			// 0x1301 fails every rule, since key-exchange id 0 is not RSA auth. Code 0x002F is RSA
			// auth with minVersion 768, which is at most 771, so TLS_RSA_WITH_AES_128_CBC_SHA is
			// returned.
			if (candidates.Y() > 0) {
				for (int index = 0; index < candidates.Y(); index++) {
					CipherSuite candidate = (CipherSuite)candidates.e(index);
					// A 772 suite passes here with tls13Enabled even when maxVersion is lower than
					// 772.
					if (candidate.minVersion <= maxVersion || (candidate.minVersion == 772 && tls13Enabled)) {
						return candidate;
					}
				}
			}
			// Reached when no offered code qualifies, including when the offer is empty.
			return null;
		}
		/// <summary>
		/// Gives the name followed by " (0x", the code as TextUtil.f(code, 2, false) renders it,
		/// and ")".
		/// </summary>
		public override String ToString() {
			return name + " (0x" + TextUtil.f(code, 2, false) + ")";
		}
		/// <summary>
		/// Rebuilds the suite from its stored fields, turning keyLength back into bits, and
		/// initializes the result, so the copy shares no cipher, HMAC, key or transform with its
		/// template. The eight-argument constructor is used, so the copy's minVersion is 768; the
		/// template still holds the original value.
		/// </summary>
		public CipherSuite Copy(bool preferPlatform) {
			CipherSuite copy = new CipherSuite(name, code, keyExchange, hashId, cipherName, keyLength * 8, prfHashId, priority);
			copy.Initialize(preferPlatform);
			return copy;
		}
		/// <summary>
		/// Builds a new HMAC for this suite's hashId; it has no key until SetMacKey is called.
		/// </summary>
		public KeyedHashAlgorithm CreateMac() {
			return CreateHmac(hashId);
		}
		/// <summary>
		/// Maps ids 1 to 4 to the .NET HMAC names HMACMD5, HMACSHA1, HMACSHA256 and HMACSHA384. Any
		/// other id, 5 included, leaves algorithmName unset and is then subject to the TextUtil.ky
		/// check that guards the null return.
		/// </summary>
		private static KeyedHashAlgorithm CreateHmac(int hashAlgorithmId) {
			String algorithmName = "";
			switch (hashAlgorithmId) {
				case 1:
					algorithmName = "HMACMD5";
					break;
				case 2:
					algorithmName = "HMACSHA1";
					break;
				case 3:
					algorithmName = "HMACSHA256";
					break;
				case 4:
					algorithmName = "HMACSHA384";
					break;
			}
			if (TextUtil.ky(algorithmName)) {
				return null;
			}
			// The platform-mode factory is tried first, and any exception from it falls back to
			// CryptoUtil.CreateKeyedHashAlgorithm with the same name.
			try {
				return CryptoUtil.CreateKeyedHashAlgorithmForMode(algorithmName, true);
			}
			catch (Exception) {
				return CryptoUtil.CreateKeyedHashAlgorithm(algorithmName);
			}
		}
		/// <summary>
		/// With preferPlatform set, tries CreateSymmetricAlgorithmForMode(name, 2) and treats any
		/// exception as no result. A null from either path falls back to CreateSymmetricAlgorithm,
		/// and that result, possibly null, is returned for Initialize to reject.
		/// </summary>
		private static SymmetricAlgorithm CreateCipher(String algorithmName, bool preferPlatform) {
			SymmetricAlgorithm algorithm = null;
			if (preferPlatform) {
				try {
					algorithm = CryptoUtil.CreateSymmetricAlgorithmForMode(algorithmName, 2);
				}
				catch (Exception) {
					algorithm = null;
				}
			}
			if (algorithm == null) {
				algorithm = CryptoUtil.CreateSymmetricAlgorithm(algorithmName);
			}
			return algorithm;
		}
		/// <summary>
		/// Searches supportedSuites in preference order with an exact, case-sensitive
		/// String.Equals, returning the first template with that name or null. A null suiteName
		/// throws as soon as there is an entry to compare.
		/// </summary>
		private static CipherSuite FindSupportedByName(String suiteName) {
			for (int index = 0; index < supportedSuites.Y(); index++) {
				CipherSuite suite = (CipherSuite)supportedSuites.e(index);
				if (suiteName.Equals(suite.name))
					return suite;
			}
			return null;
		}
		/// <summary>
		/// Computes a one-shot HMAC with a fresh algorithm keyed for this call only, so no state is
		/// shared with any suite instance.
		/// </summary>
		public static byte[] ComputeHmac(int hashAlgorithmId, byte[] key, byte[] data) {
			KeyedHashAlgorithm hmac = CreateHmac(hashAlgorithmId);
			CryptoUtil.SetHmacKey(hmac, key);
			byte[] digest = hmac.ComputeHash(data);
			return digest;
		}
		/// <summary>
		/// Expands secret into length bytes by chained HMAC rounds. Round n starts its buffer from
		/// the previous round's digest (empty in round 1), passes info through G and the byte n
		/// &amp; 0xFF through I, and hashes the buffer's U() bytes under secret; each digest goes
		/// into output. Any exception, including one from a hash id CreateHmac does not cover, is
		/// rethrown as ErrorCodeException.
		/// </summary>
		public static byte[] PHash(int hashAlgorithmId, byte[] secret, byte[] info, int length) {
			try {
				KeyedHashAlgorithm hmac = CreateHmac(hashAlgorithmId);
				// blockCount bounds the number of rounds: it is length, raised to the HMAC size in
				// bytes when length is smaller. With SHA-256 (32 bytes), length 16 gives 32 and
				// length 80 gives 80.
				int blockCount = length;
				if (CryptoUtil.GetHashSize(hmac)/8 > blockCount) {
					blockCount = CryptoUtil.GetHashSize(hmac)/8;
				}
				// A length of 0 or less asks for one HMAC output; with SHA-256, length becomes 32.
				if (length <= 0) {
					length = blockCount;
				}
				ByteBuffer output = new ByteBuffer();
				byte[] previous = new byte[0];
				for (int counter = 1; counter <= blockCount; counter++) {
					hmac = CreateHmac(hashAlgorithmId); // reinitialize with key
					CryptoUtil.SetHmacKey(hmac, secret);
					ByteBuffer block = new ByteBuffer(previous);
					block.G(info);
					// Only the counter's low byte is used, so round 256 would feed 0 again.
					block.I((byte)(counter & 0xFF));
					byte[] digest = hmac.ComputeHash(block.U());
					output.G(digest);
					// The exit compares output.H() with length; blockCount only bounds the loop
					// from above.
					if (output.H() >= length) {
						break;
					}
					previous = digest;
				}
				return output.h(0, length);
			}
			catch (Exception error) {
				throw new ErrorCodeException(error);
			}
		}
		/// <summary>
		/// Builds the info block for PHash. It is laid out as a two-byte length, one byte holding
		/// prefix.Length + label.Length, prefix then label, one byte for context.Length, and then
		/// context. For example, length 32, a 6-byte prefix, a 5-byte label and a 32-byte context
		/// give 2 + 1 + 11 + 1 + 32 = 47 bytes. All three arrays must be non-null, because their
		/// lengths are read.
		/// </summary>
		public static byte[] BuildHashInput(byte[] label, int length, byte[] context, byte[] prefix) {
			PacketBuffer buffer = new PacketBuffer();
			buffer.WriteUInt16(length);
			buffer.WriteByteInt(prefix.Length + label.Length);
			buffer.WriteBytes(prefix);
			buffer.WriteBytes(label);
			buffer.WriteByteInt(context.Length);
			buffer.WriteBytes(context);
			return buffer.ToArray();
		}
		/// <summary>
		/// Builds the info block with the same length, then asks PHash for exactly that many bytes.
		/// A length of 0 or less still yields one full HMAC output from PHash, while the info block
		/// encodes the value as given.
		/// </summary>
		public static byte[] ComputeSecret(int hashAlgorithmId, byte[] secret, byte[] label, byte[] context, int length, byte[] prefix) {
			byte[] info = BuildHashInput(label, length, context, prefix);
			return PHash(hashAlgorithmId, secret, info, length);
		}
		/// <summary>
		/// Output length is the HMAC size in bytes for the id; for example, id 4 (SHA384) gives 384
		/// / 8 = 48.
		/// </summary>
		public static byte[] ComputeTlsHash(int hashAlgorithmId, byte[] secret, byte[] label, byte[] context, byte[] prefix) {
			return ComputeSecret(hashAlgorithmId, secret, label, context, CryptoUtil.GetHashSize(CreateHmac(hashAlgorithmId))/8, prefix);
		}
		/// <summary>
		/// Checks numeric ranges rather than templates: 0xC001 to 0xC019 and 0xC023 to 0xC032. The
		/// gap 0xC01A to 0xC022 holds the SRP names in the display table, so 0xC01A returns false,
		/// while 0xC019 returns true.
		/// </summary>
		public static bool IsEcdhCode(int suiteCode) {
			return (suiteCode >= 0xC001 && suiteCode <= 0xC019) || (suiteCode >= 0xC023 && suiteCode <= 0xC032);
		}
		/// <summary>
		/// Returns true at the first ECDH code found; an empty array gives false and a null array
		/// throws.
		/// </summary>
		public static bool ContainsEcdhCode(int[] suiteCodes) {
			for (int index = 0; index < suiteCodes.Length; index++) {
				if (IsEcdhCode(suiteCodes[index])) return true;
			}
			return false;
		}
	}

}
