/*
 * Holds the per-connection TLS handshake state (role, negotiated Version, certificates, signature
 * schemes, secrets and the client and server CipherState pair) and turns it into cryptographic
 * operations. The Version predicates and HashSelector decide which hash, PRF and signing hash are
 * used. LoadHashSelector must run after ClientState.Transform and Version are set, and before
 * ComputeHandshakeHash, HkdfByHashSelector or SignHash depend on the selector. The key setters
 * route their first and second arrays to ClientState or ServerState according to IsServer.
 * Signing, verification and RSA key transport pull RSA, DSA or curve keys out of CertificateRecord
 * objects, and a single lazily generated 512-bit RSA key is shared by every instance in the
 * process.
 */
using System;
using System.Security.Cryptography;
namespace Asn1Codec {
	#pragma warning disable
	internal sealed class ConnectionContext {
		/// <summary>
		/// The predicates compare the raw Version number: IsTls11OrLater and IsTls12OrLater use
		/// &gt;= so any higher value also passes, while IsTls10, IsTls12 and IsTls13 need an exact
		/// match. The default Version of 0 satisfies none of them.
		/// </summary>
		public bool IsTls10(){
			return Version==768;
		}
		public bool IsTls11OrLater(){
			return Version>=769;
		}
		public bool IsTls12OrLater(){
			return Version>=770;
		}
		public bool IsTls12(){
			return Version==771;
		}
		/// <summary>
		/// Goes through the static IsTls13Version so code without an instance applies the identical
		/// test.
		/// </summary>
		public bool IsTls13(){
			return IsTls13Version(Version);
		}
		/// <summary>
		/// The argument picks the direction, not the role: true always yields ServerState's
		/// transform, even when this side is the client.
		/// </summary>
		public CipherSuite GetCipherStateFor(bool server){
			return (server?this.ServerState:this.ClientState).Transform;
		}
		public bool IsServerStateReady(){
			return this.ServerState.IsSequenceReset();
		}
		public bool IsClientStateReady(){
			return this.ClientState.IsSequenceReset();
		}
		/// <summary>
		/// Once set, GetPublicRsaParameters returns these values for any RSA certificate instead of
		/// reading the certificate's key. CopyFrom carries both fields over.
		/// </summary>
		public void SetPublicRsaParameters(RSAParameters parameters){this.publicRsaParameters=parameters;this.hasPublicRsaParameters=true;}
		/// <summary>
		/// Checked in order: a KeyAgreement's key size wins; otherwise 512 when
		/// HasStrongRsaCertificate is true; otherwise the RSA modulus bit length (a 2048-bit
		/// modulus gives 2048). A server reads the peer's public key, a client its own private key.
		/// Any exception, including a missing certificate, yields 0.
		/// </summary>
		public int GetSecurityBits(){
			if(Session!=null){return Session.GetKeySize();}
			if(this.HasStrongRsaCertificate()){return 512;}
			try{
				RSAParameters parameters=this.IsServer?this.GetPublicRsaParameters(this.PeerCertificate):this.GetPrivateRsaParameters(this.LocalCertificate);
				return new BigNumber(1,parameters.Modulus).GetBitLength();
			}
			catch(Exception){return 0;}
		}
		/// <summary>
		/// Write keys go to the state of this side's own direction and read keys to the opposite
		/// one, so a server writes with ServerState and reads with ClientState.
		/// </summary>
		public void SetWriteKeys(byte[] first,byte[] second){if(this.IsServer){this.ServerState.UpdateWithHeader(first,second);}else{this.ClientState.UpdateWithHeader(first,second);}}
		public void SetReadKeys(byte[] first,byte[] second){if(this.IsServer){this.ClientState.UpdateWithHeader(first,second);}else{this.ServerState.UpdateWithHeader(first,second);}}
		/// <summary>
		/// In both setters first always belongs to the local side's direction and second to the
		/// peer's: a server gives first to ServerState, a client gives it to ClientState.
		/// </summary>
		public void SetMacKeys(byte[] first,byte[] second){if(this.IsServer){this.ClientState.Update(second);this.ServerState.Update(first);}else{this.ClientState.Update(first);this.ServerState.Update(second);}}
		public void SetSequenceKeys(byte[] first,byte[] second){if(this.IsServer){this.ClientState.Complete(second);this.ServerState.Complete(first);}else{this.ClientState.Complete(first);this.ServerState.Complete(second);}}
		public static bool IsTls13Version(int version){return version==772;}
		/// <summary>
		/// HashSelector comes from the client transform's GetIvLengthFor(Version), so the transform
		/// must be set before this call.
		/// </summary>
		public void LoadHashSelector(){
			this.HashSelector=this.ClientState.Transform.GetIvLengthFor(Version);
		}
		/// <summary>
		/// Selector 2 gives SHA384, 1 gives SHA256 and 0 the combined MD5SHA1 digest from the HMAC
		/// factory. Any other value throws error 276. Each call creates a fresh algorithm object.
		/// </summary>
		public byte[] ComputeHandshakeHash(byte[] data){
			switch(this.HashSelector){
				case 2:
					return CryptoUtil.CreateHashAlgorithm("SHA384").ComputeHash(data);
				case 1:
					return CryptoUtil.CreateHashAlgorithm("SHA256").ComputeHash(data);
				case 0:
					return CryptoUtil.CreateHmacAlgorithm("MD5SHA1").ComputeHash(data);
				default:throw new ErrorCodeException(276,"Unsupported TLS version.");
			}
		}
		/// <summary>
		/// Builds the TLS 1.3 CertificateVerify content: 64 bytes of 0x20, a context label, one
		/// zero byte, then the transcript digest. The client label is chosen when IsServer equals
		/// peer. For example, a server checking the client's signature (peer true) or a client
		/// signing its own (both false) both use the client label.
		/// </summary>
		public byte[] ComputeCertificateVerifyHash(byte[] data,bool peer){
			byte[] digest=this.ComputeHandshakeHash(data);
			ByteBuffer buffer=new ByteBuffer();
			for(int index=0;index<64;index++){
				buffer.AppendByte(32);
			}
			if(this.IsServer==peer){
				buffer.Append(TlsUtilities.ClientCertificateVerifyLabel);
			}else{
				buffer.Append(TlsUtilities.ServerCertificateVerifyLabel);
			}
			buffer.AppendByte(0);
			buffer.Append(digest);
			int scheme=peer?this.PeerSignatureScheme:this.LocalSignatureScheme;
			// Per TlsUtilities these ids are ed25519 and ed448. Their content is returned unhashed
			// because those keys sign the whole message, and GetHashAlgorithmName gives them no
			// hash.
			if(scheme==2055||scheme==2056){
				return buffer.ToArray();
			}
			// Every other scheme hashes the content with the scheme's hash. An unknown scheme
			// throws inside GetHashAlgorithmName.
			string algorithm=TlsUtilities.GetHashAlgorithmName(scheme);
			return CryptoUtil.CreateHashAlgorithm(algorithm).ComputeHash(buffer.ToArray());
		}
		/// <summary>
		/// With local true the label of the opposite role is returned, and with local false the
		/// label of this side's own role. Under IsTls10 the four-byte CLNT/SRVR labels replace the
		/// "finished" strings.
		/// </summary>
		public byte[] GetFinishedLabel(bool local){
			if(local){
				if(this.IsTls10()){
					return this.IsServer?TlsUtilities.ClientLabel:TlsUtilities.ServerLabel;
				}
				return this.IsServer?TlsUtilities.ClientFinishedLabel:TlsUtilities.ServerFinishedLabel;
			}
			if(this.IsTls10()){
				return this.IsServer?TlsUtilities.ServerLabel:TlsUtilities.ClientLabel;
			}
			return this.IsServer?TlsUtilities.ServerFinishedLabel:TlsUtilities.ClientFinishedLabel;
		}
		public SessionEntry CreateKeyBlock(){
			return new SessionEntry(this.ServerRandom,this.SessionIdentifier);
		}
		/// <summary>
		/// Copies only the listed session fields. Byte arrays and certificates are shared by
		/// reference, not cloned. Role, cipher states, signature schemes, Session, Ticket and the
		/// other fields stay as they were.
		/// </summary>
		public void CopyFrom(ConnectionContext other){
			this.Secret=other.Secret;
			this.Sequence=other.Sequence;
			this.IsExtendedMasterSecret=other.IsExtendedMasterSecret;
			this.SessionIdentifier=other.SessionIdentifier;
			this.publicRsaParameters=other.publicRsaParameters;
			this.hasPublicRsaParameters=other.hasPublicRsaParameters;
			this.LocalCertificate=other.LocalCertificate;
			this.PeerCertificate=other.PeerCertificate;
			this.Version=other.Version;
			this.CipherSuiteId=other.CipherSuiteId;
			this.ServerRandom=other.ServerRandom;
			this.HashSelector=other.HashSelector;
		}
		/// <summary>
		/// Returns false whenever the client transform is not an export suite. Otherwise it returns
		/// true when there is no local certificate, when reading its private key throws
		/// CryptographicException, or when the modulus is longer than 512 bits (1024 bits gives
		/// true, 512 gives false). A true result makes DecryptPreMasterSecret use the ephemeral
		/// key.
		/// </summary>
		public bool HasStrongRsaCertificate(){
			if(!this.ClientState.Transform.IsExport()){return false;}
			if(this.LocalCertificate==null){return true;}
			try{
				RSAParameters parameters=this.GetPrivateRsaParameters(this.LocalCertificate);
				return new BigNumber(1,parameters.Modulus).GetBitLength()>512;
			}
			catch(CryptographicException){return true;}
		}
		/// <summary>
		/// Double-checked lazy initialisation under ephemeralLock means only one thread generates
		/// the key. The export flag true includes the private parts, which DecryptPreMasterSecret
		/// needs.
		/// </summary>
		public static RSAParameters GetEphemeralRsaParameters(){
			if(!ephemeralReady){
				lock(ephemeralLock){
					if(!ephemeralReady){
						AsymmetricAlgorithm algorithm=CryptoUtil.CreateAsymmetricAlgorithm("RSA");
						CryptoUtil.SetAsymmetricKeySize(algorithm,512);
						ephemeralRsaParameters=(RSAParameters)CryptoUtil.ExportAsymmetricParameters(algorithm,true);
						ephemeralReady=true;
					}
				}
			}
			return ephemeralRsaParameters;
		}
		/// <summary>
		/// A non-empty salt is prefixed to the seed. When the seed is empty, ConcatNonEmpty returns
		/// the salt array itself.
		/// </summary>
		public byte[] DeriveKeyWithSalt(byte[] secret,byte[] salt,byte[] seed,int length){
			byte[] input=seed;
			if(salt.Length>0){
				input=TlsUtilities.ConcatNonEmpty(salt,seed);
			}
			return this.HkdfByHashSelector(secret,input,length);
		}
		/// <summary>
		/// IsTls10 is checked before HashSelector and overrides it. Selector 1 uses the SHA-256
		/// PRF, 2 the SHA-384 PRF, and any other value, including the default 0, the older PRF.
		/// </summary>
		public byte[] HkdfByHashSelector(byte[] secret,byte[] seed,int length){
			if(this.IsTls10()){
				return TlsPrf.DeriveKeyPkcs12(secret,seed,length);
			}
			if(this.HashSelector==1){
				return TlsPrf.PrfSha256(secret,seed,length);
			}
			if(this.HashSelector==2){
				return TlsPrf.PrfSha384(secret,seed,length);
			}
			return TlsPrf.PrfTls10(secret,seed,length);
		}
		/// <summary>
		/// Only RSA certificates (key algorithm 1) are accepted. The ciphertext carries a 16-bit
		/// length prefix only when IsTls11OrLater holds.
		/// </summary>
		public void WritePreMasterSecret(byte[] preMasterSecret,PacketBuffer output){
			CertificateRecord certificate=this.PeerCertificate;
			if(certificate.GetKeyAlgorithm()!=1){
				throw new ErrorCodeException(278,"Public Key Encryption only supported with RSA certificates");
			}
			byte[] encrypted=CryptoUtil.Encrypt(this.GetPublicRsaParameters(certificate),preMasterSecret,false);
			int length=encrypted.Length;
			if(this.IsTls11OrLater()){
				output.WriteUInt16(length);
			}
			// Since length equals encrypted.Length, the segment starts at offset 0 and covers the
			// whole ciphertext.
			output.WriteSegment(encrypted,encrypted.Length-length,length);
		}
		public byte[] DecryptPreMasterSecret(byte[] encrypted){
			CertificateRecord certificate=this.LocalCertificate;
			if(certificate.GetKeyAlgorithm()==1){
				// The shared ephemeral key replaces the certificate key whenever
				// HasStrongRsaCertificate is true. At most one leading zero byte is removed from
				// the decrypted result.
				RSAParameters parameters=this.HasStrongRsaCertificate()?GetEphemeralRsaParameters():this.GetPrivateRsaParameters(certificate);
				return StripLeadingZero(CryptoUtil.Decrypt(parameters,encrypted,false));
			}else{
				throw new ErrorCodeException(278,"Public Key Encryption only supported with RSA certificates");
			}
		}
		/// <summary>
		/// The PSS choice comes from LocalSignatureScheme here. VerifySignatureWithFlag lets the
		/// caller pass it directly, and both verify against PeerCertificate.
		/// </summary>
		public bool VerifySignature(byte[] hash,byte[] signature,string algorithm){
			return this.VerifyWithCertificate(this.PeerCertificate,hash,signature,algorithm,this.UsesPss(this.LocalSignatureScheme));
		}
		public bool VerifySignatureWithFlag(byte[] hash,byte[] signature,string algorithm,bool pss){
			return this.VerifyWithCertificate(this.PeerCertificate,hash,signature,algorithm,pss);
		}
		/// <summary>
		/// Dispatches on key algorithm: 1 verifies a hash with RSA, 3 verifies a hash with a curve
		/// key, and 4 verifies the whole message with an empty algorithm name. Anything else falls
		/// through to DSA, which throws unless the algorithm is 2.
		/// </summary>
		private bool VerifyWithCertificate(CertificateRecord certificate,byte[] hash,byte[] signature,string algorithm,bool pss){
			int keyAlgorithm=certificate.GetKeyAlgorithm();
			if(keyAlgorithm==1){
				return CryptoUtil.VerifyHashWithOptions(this.GetPublicRsaParameters(certificate),signature,hash,algorithm,pss,algorithm,-1);
			}
			if(certificate.GetKeyAlgorithm()==3){
				return CryptoUtil.VerifyHash(this.GetCurveKey(certificate),signature,hash,algorithm);
			}
			if(certificate.GetKeyAlgorithm()==4){
				return CryptoUtil.VerifyData(this.GetCurveKey(certificate),signature,hash,"");
			}
			return CryptoUtil.VerifyHash(this.GetPublicDsaParameters(certificate),signature,hash,algorithm);
		}
		/// <summary>
		/// For RSA and curve keys the hash follows HashSelector (0 MD5SHA1, 1 SHA256, 2 SHA384),
		/// but under TLS 1.3 the PeerSignatureScheme's hash replaces it. PSS is used only for a TLS
		/// 1.3 PSS scheme.
		/// </summary>
		public byte[] SignHash(byte[] hash){
			CertificateRecord certificate=this.LocalCertificate;
			if(certificate.GetKeyAlgorithm()==1){
				string algorithm="MD5SHA1";
				if(this.HashSelector==1)algorithm="SHA256";
				if(this.HashSelector==2)algorithm="SHA384";
				RSAParameters parameters=this.GetPrivateRsaParameters(certificate);
				if(this.IsTls13()){
					algorithm=TlsUtilities.GetHashAlgorithmName(this.PeerSignatureScheme);
				}
				return CryptoUtil.SignHashInternal(parameters,hash,algorithm,this.UsesPss(this.PeerSignatureScheme));
			}
			if(certificate.GetKeyAlgorithm()==3){
				string algorithm="MD5SHA1";
				if(this.HashSelector==1)algorithm="SHA256";
				if(this.HashSelector==2)algorithm="SHA384";
				if(this.IsTls13()){
					algorithm=TlsUtilities.GetHashAlgorithmName(this.PeerSignatureScheme);
				}
				return CryptoUtil.SignHashWithOptions(this.GetCurveKey(certificate),hash,algorithm,false,null,0,true);
			}
			// Key algorithm 4 is signed this way only under TLS 1.3. In other versions it falls
			// through to the DSA path below.
			if(this.IsTls13()&&certificate.GetKeyAlgorithm()==4){
				return CryptoUtil.SignData(this.GetCurveKey(certificate),hash,"");
			}
			// The raw SHA1 DSA output is split into its first 20 bytes (r) and the rest (s), then
			// re-encoded as a DER integer pair. A 40-byte signature gives 20 bytes each.
			byte[] signature=CryptoUtil.SignHash(this.GetPrivateDsaParameters(certificate),hash,"SHA1");
			byte[] r=new byte[20];
			byte[] s=new byte[signature.Length-r.Length];
			ArrayCopier.Copy(signature,0,r,0,r.Length);
			ArrayCopier.Copy(signature,r.Length,s,0,s.Length);
			return CryptoUtil.EncodeDerIntegerPair(r,s);
		}
		/// <summary>
		/// Removes only one zero byte: {0,0,5} becomes {0,5}. An empty array throws
		/// IndexOutOfRangeException on data[0].
		/// </summary>
		public static byte[] StripLeadingZero(byte[] data){
			if(data[0]==0){
				byte[] result=new byte[data.Length-1];
				ArrayCopier.Copy(data,1,result,0,result.Length);
				return result;
			}else return data;
		}
		/// <summary>
		/// The private key must implement IFolderSource, or the cast throws. GetResult supplies the
		/// modulus and GetFolder the private exponent. The public exponent, primes and CRT values
		/// are filled only when the key also implements IMessageSource.
		/// </summary>
		private RSAParameters GetPrivateRsaParameters(CertificateRecord certificate){
			if(certificate==null)throw new ErrorCodeException(278,"Have no Certificate to get private keys from");
			RSAParameters parameters=new RSAParameters();
			IFolderSource key=(IFolderSource)certificate.GetPrivateKey();
			parameters.Modulus=this.ToUnsignedBytes(key.GetResult());
			parameters.D=this.ToUnsignedBytes(key.GetFolder());
			if(key is IMessageSource){
				IMessageSource fullKey=(IMessageSource)key;
				parameters.Exponent=this.ToUnsignedBytes(fullKey.GetSubjectHandle());
				parameters.P=this.ToUnsignedBytes(fullKey.GetBodyHandle());
				parameters.Q=this.ToUnsignedBytes(fullKey.GetToHandle());
				parameters.DP=this.ToUnsignedBytes(fullKey.GetCcHandle());
				parameters.DQ=this.ToUnsignedBytes(fullKey.GetBccHandle());
				parameters.InverseQ=this.ToUnsignedBytes(fullKey.GetAttachmentsHandle());
			}
			return parameters;
		}
		/// <summary>
		/// The certificate checks run before the cached override, so SetPublicRsaParameters only
		/// takes effect for RSA certificates. A null key object yields parameters with no modulus
		/// or exponent.
		/// </summary>
		private RSAParameters GetPublicRsaParameters(CertificateRecord certificate){
			if(certificate==null||certificate.GetKeyAlgorithm()!=1){
				throw new ErrorCodeException(278,"No RSA Public Key Available");
			}
			if(this.hasPublicRsaParameters){
				return this.publicRsaParameters;
			}
			IStateSource key=(IStateSource)certificate.GetPublicKey();
			RSAParameters parameters=new RSAParameters();
			if(key!=null){
				parameters.Modulus=this.ToUnsignedBytes(key.GetResult());
				parameters.Exponent=this.ToUnsignedBytes(key.PublicExponent());
			}
			return parameters;
		}
		/// <summary>
		/// GetHandleA supplies P, GetHandleB supplies Q and GetHandleC supplies G. The public DSA
		/// reader uses the same mapping.
		/// </summary>
		private DSAParameters GetPrivateDsaParameters(CertificateRecord certificate){
			if(certificate==null){
				throw new ErrorCodeException(278,"Have no Certificate to get private keys from");
			}
			IBodySource key=(IBodySource)certificate.GetPrivateKey();
			DSAParameters parameters=new DSAParameters();
			IHandleSource domain=null;
			if(key!=null){
				parameters.X=this.ToUnsignedBytes(key.GetBody());
				domain=key.GetHeaders();
			}
			if(domain!=null){
				parameters.P=this.ToUnsignedBytes(domain.GetHandleA());
				parameters.G=this.ToUnsignedBytes(domain.GetHandleC());
				parameters.Q=this.ToUnsignedBytes(domain.GetHandleB());
			}
			return parameters;
		}
		/// <summary>
		/// Throws unless the certificate is key algorithm 2 and has a public key object.
		/// </summary>
		private DSAParameters GetPublicDsaParameters(CertificateRecord certificate){
			if(certificate!=null&&certificate.GetKeyAlgorithm()==2){
				IItemSource key=(IItemSource)certificate.GetPublicKey();
				if(key!=null){
					DSAParameters parameters=new DSAParameters();
					parameters.Y=this.ToUnsignedBytes(key.GetItem());
					IHandleSource domain=key.GetHeaders();
					if(domain!=null){
						parameters.P=this.ToUnsignedBytes(domain.GetHandleA());
						parameters.G=this.ToUnsignedBytes(domain.GetHandleC());
						parameters.Q=this.ToUnsignedBytes(domain.GetHandleB());
					}
					return parameters;
				}
			}
			throw new ErrorCodeException(278,"No DSA Public Key Available");
		}
		private CurveKeyPair GetCurveKey(CertificateRecord certificate){
			if(certificate.GetKeyAlgorithm()==4)return (CurveKeyPair)AsnKeyEncoder.ExtractEdKey(certificate);else return (CurveKeyPair)AsnKeyEncoder.ExtractEcdsaKey(certificate);
		}
		/// <summary>
		/// Rebuilds the value as a positive BigNumber and strips one leading zero, the sign byte a
		/// positive number can carry, as RSAParameters and DSAParameters expect. Null passes
		/// through as null.
		/// </summary>
		private byte[] ToUnsignedBytes(BigNumber value){
			if(value==null){return null;}
			return StripLeadingZero(new BigNumber(1,value.ToByteArray()).ToByteArray());
		}
		/// <summary>
		/// Always false before TLS 1.3. The accepted ids are the three rsa_pss schemes named in
		/// TlsUtilities.
		/// </summary>
		private bool UsesPss(int scheme){
			if(!this.IsTls13()){return false;}
			return scheme==2052||scheme==2053||scheme==2054;
		}
		/// <summary>
		/// New contexts act as the server until this is cleared.
		/// </summary>
		public bool IsServer=true;
		public bool IsExtendedMasterSecret=false;
		public CertificateRecord PeerCertificate=null;
		public int HashSelector=0;
		private bool hasPublicRsaParameters=false;
		public CipherState ClientState=new CipherState();
		public CipherState ServerState=new CipherState();
		public ConnectionContext(){
		}
		/// <summary>
		/// Guards only the one-time generation in GetEphemeralRsaParameters.
		/// </summary>
		private static object ephemeralLock=new object();
		private static bool ephemeralReady=false;
		public short Version=0;
		public short Sequence=0;
		public byte[] ServerRandom=null;
		public byte[] SessionIdentifier=null;
		public byte[] Secret=null;
		public byte[] CipherSuiteId=null;
		public CertificateRecord LocalCertificate;
		private RSAParameters publicRsaParameters;
		/// <summary>
		/// When set, its key size overrides every other source in GetSecurityBits.
		/// </summary>
		public KeyAgreement Session=null;
		public byte[] Identifier=null;
		public byte[] Hash=null;
		public byte[] Signature=null;
		public byte[] PrivateKeyData=null;
		public byte[] Verifier=null;
		public byte[] Ticket=null;
		public int LocalSignatureScheme=0;
		public byte[] Extensions=null;
		public int PeerSignatureScheme=0;
		public bool IsResumed=false;
		public int HashKind=0;
		public byte[] Cookie=null;
		private static RSAParameters ephemeralRsaParameters;
	}
}
