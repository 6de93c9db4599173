/*
 * Static helpers and constants for the TLS code: array concatenation, alert names, parsing
 * comma-separated distinguished-name and alternative-name lists for host matching, and two-way
 * mapping between signature scheme or group names and their TLS numeric code points. The
 * byte-array labels feed the PRF, HKDF, Finished and CertificateVerify computations, and
 * ConnectionContext reads several of them together with GetHashAlgorithmName.
 */
using System;
using System.Globalization;
namespace Asn1Codec {
	#pragma warning disable
	internal sealed class TlsUtilities {
		/// <summary>
		/// When one input is empty, the other array itself is returned, not a copy. With first {1}
		/// and second {}, the caller gets first back.
		/// </summary>
		internal static byte[] ConcatNonEmpty(byte[] first,byte[] second){
			if(second.Length==0){return first;}
			if(first.Length==0){return second;}
			byte[] result=new byte[first.Length+second.Length];
			ArrayCopier.Copy(first,0,result,0,first.Length);
			ArrayCopier.Copy(second,0,result,first.Length,second.Length);
			return result;
		}
		/// <summary>
		/// Unlike ConcatNonEmpty, this always allocates a new array, even when inputs are empty.
		/// </summary>
		internal static byte[] ConcatThree(byte[] first,byte[] second,byte[] third){
			byte[] result=new byte[first.Length+second.Length+third.Length];
			ArrayCopier.Copy(first,0,result,0,first.Length);
			ArrayCopier.Copy(second,0,result,first.Length,second.Length);
			ArrayCopier.Copy(third,0,result,first.Length+second.Length,third.Length);
			return result;
		}
		/// <summary>
		/// Code 1 has a name only under TLS 1.3. Otherwise it, like any unlisted code, gets the
		/// default text.
		/// </summary>
		internal static string GetAlertName(int code,bool isTls13){
			if(code==1&&isTls13){
				return "ENDOFEARLYDATA";
			}
			switch(code){
				case 0:return "CLOSE_NOTIFY";
				case 10:return "UNEXPECTED_MESSAGE";
				case 20:return "BAD_RECORD_MAC";
				case 21:return "DECRYPTION_FAILED";
				case 22:return "RECORD_OVERFLOW";
				case 30:return "DECOMPRESSION_FAILURE";
				case 40:return "HANDSHAKE_FAILURE";
				case 41:return "NO_CERTIFICATE_RESERVED";
				case 42:return "BAD_CERTIFICATE";
				case 43:return "UNSUPPORTED_CERTIFICATE";
				case 44:return "CERTIFICATE_REVOKED";
				case 45:return "CERTIFICATE_EXPIRED";
				case 46:return "CERTIFICATE_UNKNOWN";
				case 47:return "ILLEGAL_PARAMETER";
				case 48:return "UNKNOWN_CA";
				case 49:return "ACCESS_DENIED";
				case 50:return "DECODE_ERROR";
				case 51:return "DECRYPT_ERROR";
				case 60:return "EXPORT_RESTRICTION_RESERVED";
				case 70:return "PROTOCOL_VERSION";
				case 71:return "INSUFFICIENT_SECURITY";
				case 80:return "INTERNAL_ERROR";
				case 90:return "USER_CANCELED";
				case 100:return "NO_RENEGOTIATION";
				case 109:return "MISSING_EXTENSION";
				case 110:return "UNSUPPORTED_EXTENSION";
				case 111:return "CERTIFICATE_UNOBTAINABLE_RESERVED";
				case 112:return "UNRECOGNIZED NAME";
				case 113:return "BAD_CERTIFICATE_STATUS_RESPONSE";
				case 114:return "BAD_CERTIFICATE_HASH_VALUE_RESERVED";
				case 115:return "UNKNOWN_PSK_IDENTITY";
				case 116:return "CERTIFICATE_REQUIRED";
				case 120:return "NO_APPLICATION_PROTOCOL";
				default:return "UNKOWN_ALERT";
			}
		}
		/// <summary>
		/// Inclusive range 20 to 23, the four record content types of the TLS standard.
		/// </summary>
		internal static bool IsReservedContentType(byte value){
			return value>=20&&value<=23;
		}
		/// <summary>
		/// Convert.ToInt32 with base 16 throws FormatException for non-hex characters, so a bad
		/// escape in ParseList throws.
		/// </summary>
		internal static int ParseHexInt(string text){
			return Convert.ToInt32(text,16);
		}
		/// <summary>
		/// Returns true for the listed punctuation and for double quote. ParseList copies these
		/// literally after a backslash instead of reading them as hex.
		/// </summary>
		internal static bool IsSpecialChar(char value){
			switch(value){
				case ',':
				case '=':
				case '+':
				case '<':
				case '>':
				case '#':
				case ':':
				case ';':
				case '\\':
					return true;
			}
			return value=='"';
		}
		/// <summary>
		/// A state machine splitting on unquoted, unescaped commas. A backslash followed by a
		/// special character keeps that character; otherwise the next two characters are read as
		/// one hex character code. Inside quotes a backslash takes the next character literally.
		/// For example, CN=a\,b, O="x,y" gives "CN=a,b" and "O=x,y", and \41 gives A.
		/// </summary>
		internal static ObjectList ParseList(string text){
			string current="";
			ObjectList items=new ObjectList();
			bool escaped=false;
			bool quoted=false;
			string hex="";
			for(int index=0;index<text.Length;index++){
				char ch=text[index];
				if(quoted){
					if(escaped){
						current=current+ch;
						escaped=false;
					}else if(ch=='\\'){
						escaped=true;
					}else if(ch=='"'){
						quoted=false;
					}else{
						current=current+ch;
					}
				}else if(escaped){
					if(IsSpecialChar(ch)){
						current=current+ch;
						escaped=false;
					}else if(hex.Length==0){
						hex=hex+ch;
					}else{
						hex=hex+ch;
						current=current+(char)ParseHexInt(hex);
						escaped=false;
					}
				}else if(ch==','){
					// Items are trimmed and kept even when empty, so "a,,b" gives three items.
					items.Add(current.Trim());
					current="";
				}else if(ch=='\\'){
					escaped=true;
					hex="";
				}else if(ch=='"'){
					quoted=true;
				}else{
					current=current+ch;
				}
			}
			// A trailing segment is added only if it holds at least one character, so "a," gives
			// just one item.
			if(current.Length>0){items.Add(current.Trim());}
			return items;
		}
		/// <summary>
		/// Parts are lowercased and only the first cn= part decides the result. Later CN parts are
		/// never tried, and a subject with no CN gives false.
		/// </summary>
		internal static bool MatchCommonName(string subject,string host){
			ObjectList parts=ParseList(subject);
			for(int index=0;index<parts.GetCount();index++){
				string part=((string)parts.GetAt(index)).ToLower(CultureInfo.InvariantCulture);
				if(part.StartsWith("cn=",StringComparison.Ordinal)){
					return WildcardMatcher.IsMatchIgnoreCase(host,TextUtil.SubstringFrom(part,3),true);
				}
			}
			return false;
		}
		/// <summary>
		/// Only dns: and ip: entries are tried, each through the same wildcard matcher. The first
		/// match returns true, and empty names or host return false at once.
		/// </summary>
		internal static bool MatchSubjectAltName(string names,string host){
			if(TextUtil.IsEmpty(names)||TextUtil.IsEmpty(host)){return false;}
			ObjectList parts=ParseList(names);
			for(int index=0;index<parts.GetCount();index++){
				string part=((string)parts.GetAt(index)).ToLower(CultureInfo.InvariantCulture);
				if(part.StartsWith("dns:",StringComparison.Ordinal)&&
					WildcardMatcher.IsMatchIgnoreCase(host,TextUtil.SubstringFrom(part,4),true)){
					return true;
				}
				if(part.StartsWith("ip:",StringComparison.Ordinal)&&
					WildcardMatcher.IsMatchIgnoreCase(host,TextUtil.SubstringFrom(part,3),true)){
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Names must match exactly, and an unknown name throws. GetSignatureSchemeName is the
		/// inverse, except that it returns an unknown id as its decimal text.
		/// </summary>
		internal static int GetSignatureSchemeId(string name){
			if(TextUtil.AreEqual(name,"rsa_pkcs1_sha256"))return 1025;
			if(TextUtil.AreEqual(name,"rsa_pkcs1_sha384"))return 1281;
			if(TextUtil.AreEqual(name,"rsa_pkcs1_sha512"))return 1537;
			if(TextUtil.AreEqual(name,"ecdsa_secp256r1_sha256"))return 1027;
			if(TextUtil.AreEqual(name,"ecdsa_secp384r1_sha384"))return 1283;
			if(TextUtil.AreEqual(name,"ecdsa_secp521r1_sha512"))return 1539;
			if(TextUtil.AreEqual(name,"rsa_pss_sha256"))return 2052;
			if(TextUtil.AreEqual(name,"rsa_pss_sha384"))return 2053;
			if(TextUtil.AreEqual(name,"rsa_pss_sha512"))return 2054;
			if(TextUtil.AreEqual(name,"ed25519"))return 2055;
			if(TextUtil.AreEqual(name,"ed448"))return 2056;
			throw new ErrorCodeException("Not supported signature scheme:"+name);
		}
		internal static string GetSignatureSchemeName(int scheme){
			switch(scheme){
				case 1025:return "rsa_pkcs1_sha256";
				case 1281:return "rsa_pkcs1_sha384";
				case 1537:return "rsa_pkcs1_sha512";
				case 1027:return "ecdsa_secp256r1_sha256";
				case 1283:return "ecdsa_secp384r1_sha384";
				case 1539:return "ecdsa_secp521r1_sha512";
				case 2052:return "rsa_pss_sha256";
				case 2053:return "rsa_pss_sha384";
				case 2054:return "rsa_pss_sha512";
				case 2055:return "ed25519";
				case 2056:return "ed448";
				default:return scheme+"";
			}
		}
		/// <summary>
		/// Accepts more ids than the name tables (513, 515, 2057 to 2059). The Edwards schemes
		/// return an empty string, which ComputeCertificateVerifyHash never passes to a hash
		/// factory. Unknown ids throw.
		/// </summary>
		internal static string GetHashAlgorithmName(int scheme){
			switch(scheme){
				case 513:
				case 515:
					return "SHA1";
				case 1025:
				case 1027:
				case 2052:
				case 2057:
					return "SHA256";
				case 1281:
				case 1283:
				case 2053:
				case 2058:
					return "SHA384";
				case 1537:
				case 1539:
				case 2054:
				case 2059:
					return "SHA512";
				case 2055:
				case 2056:
					return "";
				default:
					throw new ErrorCodeException("Unknown signature scheme:"+scheme);
			}
		}
		internal static int GetGroupId(string name){
			if(TextUtil.AreEqual(name,"ffdhe_2048"))return 256;
			if(TextUtil.AreEqual(name,"ffdhe_3072"))return 257;
			if(TextUtil.AreEqual(name,"ffdhe_4096"))return 258;
			if(TextUtil.AreEqual(name,"ffdhe_6144"))return 259;
			if(TextUtil.AreEqual(name,"ffdhe_8192"))return 260;
			if(TextUtil.AreEqual(name,"ecdhe_secp256r1"))return 23;
			if(TextUtil.AreEqual(name,"ecdhe_secp384r1"))return 24;
			if(TextUtil.AreEqual(name,"ecdhe_secp521r1"))return 25;
			if(TextUtil.AreEqual(name,"ecdhe_x25519"))return 29;
			if(TextUtil.AreEqual(name,"ecdhe_x448"))return 30;
			throw new ErrorCodeException("Not supported group:"+name);
		}
		/// <summary>
		/// Unlike GetGroupId, an unknown id returns descriptive text instead of throwing.
		/// </summary>
		internal static string GetGroupName(int group){
			switch(group){
				case 256:return "ffdhe_2048";
				case 257:return "ffdhe_3072";
				case 258:return "ffdhe_4096";
				case 259:return "ffdhe_6144";
				case 260:return "ffdhe_8192";
				case 23:return "ecdhe_secp256r1";
				case 24:return "ecdhe_secp384r1";
				case 25:return "ecdhe_secp521r1";
				case 29:return "ecdhe_x25519";
				case 30:return "ecdhe_x448";
				default:return "Unknown group name for id: "+group;
			}
		}
		/// <summary>
		/// Only the finite-field groups and the three NIST curves have sizes, so 25 gives 521 while
		/// 29 and 30 throw.
		/// </summary>
		internal static int GetGroupKeySize(int group){
			switch(group){
				case 256:return 2048;
				case 257:return 3072;
				case 258:return 4096;
				case 259:return 6144;
				case 260:return 8192;
				case 23:return 256;
				case 24:return 384;
				case 25:return 521;
				default:throw new ErrorCodeException("Not supported gid:"+group);
			}
		}
		public static byte[] Wildcard=TextUtil.GetRawBytes("*");
		/// <summary>
		/// Label texts for the PRF-based versions, used as ASCII bytes mixed into the derivation
		/// seed.
		/// </summary>
		public static byte[] MasterSecretLabel=TextUtil.GetBytes("master secret");
		public static byte[] ClientFinishedLabel=TextUtil.GetBytes("client finished");
		public static byte[] ServerFinishedLabel=TextUtil.GetBytes("server finished");
		public static byte[] KeyExpansionLabel=TextUtil.GetBytes("key expansion");
		public static byte[] ClientWriteKeyLabel=TextUtil.GetBytes("client write key");
		public static byte[] ServerWriteKeyLabel=TextUtil.GetBytes("server write key");
		public static byte[] IvBlockLabel=TextUtil.GetBytes("IV block");
		/// <summary>
		/// Used by GetFinishedLabel in place of the "finished" labels when IsTls10 holds.
		/// </summary>
		public static byte[] ClientLabel=TextUtil.GetBytes("CLNT");
		public static byte[] ServerLabel=TextUtil.GetBytes("SRVR");
		public static uint InitialSequence=0;
		public static uint ClientSequenceBase=2148204801;
		public static uint ServerSequenceBase=2148204809;
		/// <summary>
		/// Labels for the TLS 1.3 key schedule.
		/// </summary>
		public static byte[] ExternalPskBinderLabel=TextUtil.GetBytes("external psk binder key");
		public static byte[] ResumptionPskBinderLabel=TextUtil.GetBytes("resumption psk binder key");
		public static byte[] ClientEarlyTrafficLabel=TextUtil.GetBytes("client early traffic secret");
		public static byte[] EarlyExporterLabel=TextUtil.GetBytes("early exporter master secret");
		public static byte[] ExporterLabel=TextUtil.GetBytes("exporter master secret");
		public static byte[] ResumptionMasterLabel=TextUtil.GetBytes("resumption master secret");
		public static byte[] FinishedLabel=TextUtil.GetBytes("finished");
		/// <summary>
		/// Context strings placed after the 64 padding bytes in ComputeCertificateVerifyHash.
		/// </summary>
		public static byte[] ServerCertificateVerifyLabel=TextUtil.GetBytes("TLS 1.3, server CertificateVerify");
		public static byte[] ClientCertificateVerifyLabel=TextUtil.GetBytes("TLS 1.3, client CertificateVerify");
		public static byte[] ClientHandshakeTrafficLabel=TextUtil.GetBytes("c hs traffic");
		public static byte[] ServerHandshakeTrafficLabel=TextUtil.GetBytes("s hs traffic");
		public static byte[] ClientApplicationTrafficLabel=TextUtil.GetBytes("c ap traffic");
		public static byte[] ServerApplicationTrafficLabel=TextUtil.GetBytes("s ap traffic");
		public static byte[] DerivedLabel=TextUtil.GetBytes("derived");
		/// <summary>
		/// Holds the "tls13 " prefix that the TLS 1.3 HKDF-Expand-Label puts before each label.
		/// </summary>
		public static byte[] EmptyLabel=TextUtil.GetBytes("tls13 ");
		public static byte[] DowngradeTls13Marker={68,79,87,78,71,82,68,1};
		public static byte[] DowngradeTls12Marker={68,79,87,78,71,82,68,0};
		public static byte[] EmptyBytes={207,33,173,116,229,154,97,17,190,29,140,2,30,101,184,145,194,162,17,22,122,187,140,94,7,158,9,226,200,168,51,156};
	}
}
