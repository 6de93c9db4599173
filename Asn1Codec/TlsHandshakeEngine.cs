using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Sockets;

namespace Asn1Codec {
	/// <summary>
	/// The role is fixed by the constructor. The setters only store values: CreateContext, the
	/// hello builders and ProcessClientHello read the fields when they run, so a setting takes
	/// effect for messages built after it is set.
	/// </summary>
	internal sealed class TlsHandshakeEngine : IRequestHandle {

		/// <summary>
		/// Replaced by the constructor argument; it selects the client or server branches in
		/// handshake dispatch, certificate validation and ChangeCipherSpec handling.
		/// </summary>
		private bool isClient = true;

		// thread synchronization objects
		private object sendLock = new object();
		/// <summary>
		/// sendLock serializes whole SendData calls. receiveLock covers only the step that copies
		/// pendingInput into a fresh buffer with the new bytes; ProcessInput itself runs outside
		/// the lock.
		/// </summary>
		private object receiveLock = new object();

		// Buffer for data awaiting to be decrypted
		private byte[] pendingInput = null;

		// Active connection state.
		private ConnectionContext activeContext = null;

		// Connection state being negotiated.
		private ConnectionContext pendingContext = null;

		// Indicates the state of tunnel: 0-init, 10-connected
		private int state = 0;

		/// <summary>
		/// Transcript of handshake messages in the order sent or received. ClientHello handling
		/// starts a new one, a HelloRetryRequest replaces the first ClientHello with a synthetic
		/// message_hash entry, and FinishHandshake sets it to null.
		/// </summary>
		private PacketBuffer handshakeMessages = null;
		/// <summary>
		/// Server side: when true, the flight includes a CertificateRequest, and a missing client
		/// certificate aborts in ProcessCertificate.
		/// </summary>
		private bool requestClientCert = false;
		/// <summary>
		/// The server may swap this for a new record if the SSLConnectionRequest handler returns
		/// different store details in ProcessClientHello.
		/// </summary>
		private CertificateRecord localCertificate = null;
		/// <summary>
		/// On the client this is refreshed with pendingContext's key block at every
		/// ChangeCipherSpec sent; CreateContext offers its session id and master secret when it is
		/// valid and its cache key matches serverName.
		/// </summary>
		private SessionEntry resumableSession = null;
		/// <summary>
		/// Checked only in CreateContext, together with the cache key of resumableSession, before a
		/// previous session id is offered.
		/// </summary>
		private bool allowSessionResume = true;
		/// <summary>
		/// Exposed through the getter and setter only; no handshake step in this class reads it.
		/// </summary>
		private bool renegotiating = false;
		/// <summary>
		/// Set once the server echoes a cached session or the server resumes from its cache; after
		/// a peer Finished it decides whether this side still has to send ChangeCipherSpec and
		/// Finished.
		/// </summary>
		private bool isResumedSession = false;
		/// <summary>
		/// Server-side session store: LookupSession reads it for the ClientHello session id and
		/// StoreSession adds each new key block; with no cache set, no session is resumed on the
		/// server.
		/// </summary>
		private SessionCache sessionCache = null;
		/// <summary>
		/// Bit mask of enabled versions. Each Is*Enabled test checks two adjacent bits, so 65535
		/// enables every version and 12288 alone enables only TLS 1.3, which ProcessClientHello
		/// treats as a TLS-1.3-only policy.
		/// </summary>
		private int enabledProtocols = 65535;
		/// <summary>
		/// Client host name; used as the session cache key, as the name checked against the server
		/// certificate, and as the source of the server_name extension.
		/// </summary>
		private string serverName = null;
		/// <summary>
		/// Non-null only between BeginBuffering and FlushBuffered; while set, WriteRaw appends
		/// records here instead of writing them to the stream.
		/// </summary>
		private PacketBuffer outputBuffer = null;
		/// <summary>
		/// Stored upper-cased by SetExpectedHostName, with "*" for none; passed into cipher suite
		/// filtering and selection.
		/// </summary>
		private string expectedHostName = "*";

		/// <summary>
		/// Decrypted application bytes that the stream has not accepted yet; offered again before
		/// newer data and on close_notify.
		/// </summary>
		private byte[] pendingAppData = null;

		/// <summary>
		/// Bytes of a handshake message that did not fit in its record; ProcessRecord puts them in
		/// front of the next record's body.
		/// </summary>
		private byte[] partialHandshake = null;

		/// <summary>
		/// Passed to AsnKeyEncoder.VerifyChain; bit 0x80000000 stops the client from passing
		/// serverName for the host name check.
		/// </summary>
		private int validationFlags = 0;
		/// <summary>
		/// When false, a HelloRequest or a renegotiating ClientHello after the handshake is
		/// answered with a warning alert 100 instead of a new handshake; when true and TLS 1.3 is
		/// off, ClientHello carries renegotiation_info.
		/// </summary>
		private bool sendRenegotiationInfo = true;

		/// <summary>
		/// Comma-separated hash-signature pairs; EncodeSignatureAlgorithms turns them into the TLS
		/// 1.2 signature_algorithms list, and on a TLS 1.2 client the same text goes to chain
		/// validation.
		/// </summary>
		private string tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";
		/// <summary>
		/// Comma-separated protocol names sent in the ALPN extension; entries longer than 255
		/// characters are skipped.
		/// </summary>
		private string alpnList = "";
		/// <summary>
		/// Cleared at BeginHandshake and filled from the peer's ALPN reply; FinishHandshake copies
		/// it into connectionInfo.
		/// </summary>
		private string negotiatedAlpn = "";
		/// <summary>
		/// Lets ProcessServerDhKeyExchange accept a DH modulus under 1024 bits; also passed to
		/// suite filtering and selection.
		/// </summary>
		private bool allowWeakDh = false;
		/// <summary>
		/// Group size in bits requested from ConfigureGroup when the server sends DHE parameters.
		/// </summary>
		private int ephemeralDhBits = 1024;

		/// <summary>
		/// Named groups used for ECDHE before TLS 1.3: written in the client's supported_groups and
		/// used by the server to filter the client's groups.
		/// </summary>
		private string supportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

		/// <summary>
		/// Passed to SetEncrypting on both cipher states of every context CreateContext builds.
		/// </summary>
		private bool strictPadding = true;
		/// <summary>
		/// Gates LogBytes and LogDebug output; nothing in this class sets it, so it keeps its
		/// initial value unless changed elsewhere.
		/// </summary>
		private bool debugEnabled = false;
		/// <summary>
		/// When true, TraceRecord reports each record sent or received, with ciphertext and
		/// plaintext where both are at hand.
		/// </summary>
		private bool traceEnabled = false;
		private bool checkCrl = false;
		private string localCertAlias = "";
		private string clientIdentity = "";
		/// <summary>
		/// Set from the negotiated version in ProcessServerHello or the supported_versions
		/// extension in ProcessClientHello; switches record framing, nonce building and several
		/// message formats.
		/// </summary>
		private bool isTls13 = false;
		/// <summary>
		/// Versions listed in the last supported_versions extension sent; a TLS 1.3 ServerHello
		/// choosing a version not in this list gets alert 0x46.
		/// </summary>
		private ObjectList offeredVersions = new ObjectList();
		/// <summary>
		/// Suites in the last ClientHello; the suite a ServerHello picks must appear here or the
		/// handshake aborts with alert 0x2F.
		/// </summary>
		private int[] offeredCipherSuites = new int[0];

		/// <summary>
		/// TLS 1.3 signature scheme names: sent in ClientHello and CertificateRequest, and matched
		/// against the local certificate's key type to pick a scheme.
		/// </summary>
		private string signatureSchemes = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";

		/// <summary>
		/// TLS 1.3 groups: all are listed in the client's supported_groups, and on the server a
		/// client group counts as acceptable only if it is in this list.
		/// </summary>
		private string keyShareGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

		/// <summary>
		/// Checked by substring against each group name in keyShareGroups to decide which groups
		/// get a key share in the first ClientHello.
		/// </summary>
		private string preferredKeyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";

		/// <summary>
		/// One agreement per key share sent; ProcessServerHello matches the server's group against
		/// GetExponentSize to find the private half.
		/// </summary>
		private ObjectList keyShareAgreements = new ObjectList();

		/// <summary>
		/// Ids of every group listed in the last supported_groups extension sent.
		/// </summary>
		private ObjectList offeredGroupIds = new ObjectList();

		/// <summary>
		/// Raw bytes appended unchanged after all other ClientHello extensions; the caller must
		/// supply complete type-length-value entries.
		/// </summary>
		private byte[] extraExtensions = SecurityProviderBase.EmptyBytes;

		/// <summary>
		/// Passed to chain validation together with clientIdentity.
		/// </summary>
		private string serverNameIndication = "";

		/// <summary>
		/// Filled by FinishHandshake with the negotiated version, cipher, key sizes, key exchange
		/// and ALPN.
		/// </summary>
		private Hashtable connectionInfo = new Hashtable(6);

		/// <summary>
		/// Verify data of the last Finished this side sent; sent as renegotiation_info, so it is
		/// empty in the first handshake.
		/// </summary>
		private byte[] localVerifyData = SecurityProviderBase.EmptyBytes;

		/// <summary>
		/// Holds the error last passed to a ConnectionHandler sink; null after a successful
		/// handshake.
		/// </summary>
		protected internal ErrorCodeException lastError = null;
		private IByteStream stream = null;
		private ISslEvents sslEvents = null;
		private IUploadEvents serverEvents = null;
		/// <summary>
		/// When true, SendRecord writes records without encryption and ProcessFinished switches the
		/// read context itself first.
		/// </summary>
		private bool pskMode = false;
		/// <summary>
		/// TLS 1.3 handshake traffic secrets, kept from DeriveTls13HandshakeKeys; the finished keys
		/// and handshake record keys come from them.
		/// </summary>
		private byte[] clientHandshakeTrafficSecret = null;
		private byte[] serverHandshakeTrafficSecret = null;
		/// <summary>
		/// TLS 1.3 application traffic secrets, set by DeriveTls13TrafficKeys from the transcript
		/// that includes the server Finished.
		/// </summary>
		private byte[] clientTrafficSecret = null;
		private byte[] serverTrafficSecret = null;
		/// <summary>
		/// Body of extension 57 from EncryptedExtensions; echoed in ClientHello when pskMode is on.
		/// </summary>
		private byte[] pskExtension = null;

		/// <summary>
		/// flags are the certificate validation flags passed to AsnKeyEncoder.VerifyChain.
		/// </summary>
		public TlsHandshakeEngine(bool client, int flags) {
			isClient = client;
			validationFlags = flags;
		}

		public void SetLocalCertificate(CertificateRecord certificate) {
			localCertificate = certificate;
		}

		public void SetRequestClientCert(bool value) {
			requestClientCert = value;
		}

		public object GetResumableSession() {
			return resumableSession;
		}

		public void SetResumableSession(Object session) {
			// Any other object, including null, is ignored, so the previous session stays in
			// place.
			if (session is SessionEntry)
				resumableSession = (SessionEntry) session;
		}

		public void SetSessionCache(SessionCache cache) {
			sessionCache = cache;
		}

		public void SetEnabledProtocols(int protocols) {
			enabledProtocols = protocols;
		}

		public void SetStrictPadding(bool value) {
			strictPadding = value;
		}

		public void SetSupportedGroups(string value) {
			supportedGroups = value;
		}

		public void SetTls12SignatureAlgorithms(string value) {
			tls12SignatureAlgorithms = value;
		}

		public void SetSignatureSchemes(string value) {
			signatureSchemes = value;
		}

		public void SetKeyShareGroups(string value) {
			this.keyShareGroups = value;
		}

		public void SetPreferredKeyShareGroups(string value) {
			preferredKeyShareGroups = value;
		}

		public void SetTraceEnabled(bool value) {
			traceEnabled = value;
		}

		public void SetLocalCertAlias(string value) {
			localCertAlias = value;
		}

		public void SetClientIdentity(string value) {
			this.clientIdentity = value;
		}

		public void SetCheckCrl(bool value) {
			checkCrl = value;
		}

		public void SetAlpnList(string value) {
			alpnList = value;
		}

		public string GetNegotiatedAlpn() {
			return negotiatedAlpn;
		}

		public void SetAllowWeakDh(bool value) {
			allowWeakDh = value;
		}

		public void SetEphemeralDhBits(int bits) {
			ephemeralDhBits = bits;
		}

		public void SetServerNameIndication(string value) {
			serverNameIndication = value;
		}

		public bool IsSsl3Enabled() {
			// Each version test is a two-bit mask over enabledProtocols; a true result from either
			// bit enables the version.
			return ((enabledProtocols & 48) != 0);
		}

		public bool IsTls10Enabled() {
			return ((enabledProtocols & 192) != 0);
		}

		public bool IsTls11Enabled() {
			return ((enabledProtocols & 768) != 0);
		}

		public bool IsTls12Enabled() {
			return ((enabledProtocols & 3072) != 0);
		}

		public bool IsTls13Enabled() {
			return ((enabledProtocols & 12288) != 0);
		}

		public void SetServerName(string name) {
			serverName = name;
		}

		public string GetExpectedHostName() {
			return expectedHostName;
		}

		// Set the expected Hostname, this is used to compare the client provided SNI and the actual certificate provided
		public void SetExpectedHostName(string hostName) {
			// Null or empty becomes the wildcard "*"; invariant upper-casing gives the same result
			// under every culture.
			if (hostName == null || hostName.Length == 0) hostName = "*";
			expectedHostName = hostName.ToUpper(CultureInfo.InvariantCulture);
		}

		public void SetAllowSessionResume(bool value) {
			allowSessionResume = value;
		}

		public bool IsRenegotiating() {
			return renegotiating;
		}

		public void SetRenegotiating(bool value) {
			renegotiating = value;
		}

		public void SetSendRenegotiationInfo(bool value) {
			sendRenegotiationInfo = value;
		}

		public bool IsSendRenegotiationInfo() {
			return sendRenegotiationInfo;
		}

		public void SetExtraExtensions(byte[] data) {
			extraExtensions = data;
		}

		public bool IsHandshakeIncomplete() {
			// True for every state except 10 (set by FinishHandshake) and 20 (closed), so senders
			// keep waiting until one of those is reached.
			return state != 10 && state != 20;
		}

		public object GetSessionData() {
			// This implementation keeps no session data for callers; session reuse goes through
			// GetResumableSession and the cache.
			return null;
		}

		public Hashtable GetConnectionInfo() {
			return connectionInfo;
		}


		/// <summary>
		/// Binds the stream used for every later write and delivery, then starts the role: a client
		/// sends its hello at once, a server only moves to state 2 and waits for ClientHello.
		/// </summary>
		public void BeginHandshake(IByteStream byteStream) {
			stream = byteStream;

			try {
				// Drops contexts from any earlier handshake so CreateContext does not copy resume
				// data out of an old activeContext.
				activeContext = pendingContext = null;

				negotiatedAlpn = "";

				if (isClient) {
					// establish a client session.
					Connect();
				} else {
					// establish a server session.
					state = 2;
				}
			} catch (Exception error) {
				// Reports the failure to the stream and the event sink before the exception
				// leaves; the exception is wrapped even when it is already an ErrorCodeException.
				HandleFailure(error);
				throw new ErrorCodeException(error);
			}
		}

		public void Close() {
			// The first call sends a warning close_notify (level 1, description 0), ignoring send
			// errors, and marks the tunnel closed; a later call only drops the stream reference.
			if (state != 20) {
				try {
					SendAlert(1, 0);
				} catch (Exception) {
				}

				state = 20;
			} else {
				stream = null;
			}
		}

		public bool HasPendingData() {
			return (pendingAppData != null);
		}

		/// <summary>
		/// Caller must first check HasPendingData, since pendingAppData is dereferenced without a
		/// null test. Example: 10 pending bytes, a 12-byte buffer at offset 4 and count 100 give
		/// count 8; 8 bytes are copied and 2 stay pending.
		/// </summary>
		public int ReadPendingBytes(byte[] buffer, int offset, int count) {
			count = Math.Min(buffer.Length - offset, count);

			count = Math.Min(pendingAppData.Length, count);

			ArrayCopier.Y(pendingAppData, 0, buffer, offset, count);

			// Whatever was not copied stays pending for the next call; a full read sets
			// pendingAppData to null so HasPendingData turns false.
			if (count < pendingAppData.Length) {
				pendingAppData = TextUtil.Y(pendingAppData, count, pendingAppData.Length - count);
			} else {
				pendingAppData = null;
			}

			return count;
		}

		/// <summary>
		/// Inbound path: bytes read from the transport are appended to the unparsed tail of the
		/// previous call and parsed as records.
		/// </summary>
		public void WriteApplicationData(byte[] data, int offset, int count) {
			// Zero bytes carry nothing to parse, so return before touching pendingInput.
			if (count == 0)
				return;

			Exception failure = null;

			PacketBuffer input = null;
			lock (receiveLock) {
				int pendingLength = (pendingInput != null) ? pendingInput.Length : 0;

				// Sized for leftover plus new bytes so ExtractRecord sees the two as one
				// contiguous stream of records.
				input = new PacketBuffer(pendingLength + count);

				if (pendingLength > 0) {
					input.WriteBytes(pendingInput);
				}

				input.WriteSegment(data, offset, count);
			}

			try {
				// Any exception is held until after parsing stops so it can be reported once
				// through HandleFailure and rethrown as an ErrorCodeException.
				ProcessInput(input);
			} catch (Exception error) {
				failure = error;
			}

			if (failure != null) {
				HandleFailure(failure);

				if (failure is ErrorCodeException) {
					throw (ErrorCodeException) failure;
				} else {
					throw new ErrorCodeException(failure);
				}
			} else if (state == 20 && stream != null) {
				// After a close_notify moved the state to 20, the stream is told to stop filtering
				// so later bytes bypass this engine.
				stream.StopFiltering(true);
			}
		}

		/// <summary>
		/// Encrypts and sends caller data, blocking while the handshake is incomplete; once closed,
		/// bytes go to the stream as they are.
		/// </summary>
		public void SendData(byte[] data, int offset, int count, int mode) {
			lock (sendLock) {
				if (state == 20 && stream != null) {
					stream.WriteBytes(data, offset, count, mode, count);
					return;
				}

				// Handshake progress happens on the receive path, so this loop only re-checks the
				// state between WaitForHandshake calls.
				while (IsHandshakeIncomplete()) {
					WaitForHandshake();
				}

				try {
					// Any failure is reported through HandleFailure and comes out as an
					// ErrorCodeException; the lock stays held until then.
					SendApplicationData(data, offset, count, mode);
				} catch (Exception error) {
					HandleFailure(error);

					if (error is ErrorCodeException) {
						throw;
					} else {
						throw new ErrorCodeException(error);
					}
				}
			}
		}

		// set object for callbacks
		public void SetEventSink(Object sink) {
			// A sink may implement both interfaces: ISslEvents receives client-side status and
			// server authentication, IUploadEvents the server-side connection request and client
			// authentication.
			if (sink is ISslEvents)
				sslEvents = (ISslEvents) sink;

			if (sink is IUploadEvents)
				serverEvents = (IUploadEvents) sink;
		}


		/// <summary>
		/// Returns the digest object for key-exchange signatures, from
		/// CryptoUtil.CreateHmacAlgorithm or CreateHashAlgorithm depending on the version checks of
		/// whichever context is present.
		/// </summary>
		private HashAlgorithm CreateSignatureHash(string algorithm) {
			if (activeContext != null && activeContext.IsTls11OrLater() && !activeContext.IsTls10() && !activeContext.IsTls12() || pendingContext != null && pendingContext.IsTls11OrLater() && !pendingContext.IsTls10() && !pendingContext.IsTls12()) {
				return CryptoUtil.CreateHmacAlgorithm(algorithm);
			} else {
				return CryptoUtil.CreateHashAlgorithm(algorithm);
			}
		}

		/// <summary>
		/// Non-fatal report: sets the error on the stream and raises the sink's error event, but
		/// neither throws nor changes state.
		/// </summary>
		private void ReportError(int code, string message) {
			if (stream != null) {
				stream.SetError(new ErrorCodeException(code, message));
			}

			if (sslEvents != null) {
				SecurityProviderBase provider = sslEvents as SecurityProviderBase;
				if (provider != null) {
					provider.FireError(code, message);
				}
			}
		}


		// this function is used by HandShake related behaviors to signal success/failure
		private void HandleFailure(Exception failure) {
			// Reports to the stream and the sink, and while the handshake has not reached state 10
			// also ends it with the error so that callers waiting on it are released.
			ErrorCodeException error;

			if (failure is ErrorCodeException) {
				error = (ErrorCodeException) failure;
			} else {
				error = new ErrorCodeException(failure);
			}

			if (stream != null) {
				stream.SetError(error);
			}

			if (sslEvents != null) {
				SecurityProviderBase provider = sslEvents as SecurityProviderBase;
				if (provider != null)
					provider.FireError(error.GetErrorCode(), failure.Message);
			}

			if (state != 10) {
				SignalHandshakeResult(error);
			}
		}

		private void FireStatus(string message) {
			if (sslEvents != null) {
				sslEvents.FireSSLStatus(message);
			}
		}


		private bool FireServerAuthentication(byte[] certificateData, CertificateRecord certificate, uint status, string message) {
			if (sslEvents != null) {
				// The accept flag starts as the validation verdict; the handler may overwrite
				// accept[0] to accept a failed certificate or refuse a good one.
				bool[] accept = new bool[1] { status == TlsUtilities.InitialSequence };

				// A failing status is put in brackets in front of the message so the handler sees
				// the status code.
				if (status != TlsUtilities.InitialSequence) {
					message = "[" + TextUtil.kA((int) status) + "] " + message;
				}

				sslEvents.FireSSLServerAuthentication(certificateData, certificate.GetName(), certificate.GetDisplayName(), message, accept);

				return accept[0];
			} else {
				// With no sink the validation status decides alone.
				return status == TlsUtilities.InitialSequence;
			}
		}


		/// <summary>
		/// A null error means success (FinishHandshake passes null); only a ConnectionHandler sink
		/// is told, and the stream is flushed either way.
		/// </summary>
		private void SignalHandshakeResult(ErrorCodeException error) {
			if (sslEvents != null) {
				if (sslEvents is ConnectionHandler) {
					ConnectionHandler handler = (ConnectionHandler) sslEvents;
					lastError = error;
					handler.LK(error);
				}
			}

			if (stream != null) {
				stream.Flush();
			}
		}

		/// <summary>
		/// The arrays are passed so the handler can replace the store type, store, password and
		/// subject; ProcessClientHello compares them afterwards.
		/// </summary>
		private void FireConnectionRequest(string cipherSuites, string signatureSchemeNames, int[] storeTypes, string[] stores, string[] passwords, string[] subjects) {
			if (serverEvents != null)
				serverEvents.SendFields("", cipherSuites, signatureSchemeNames, storeTypes, stores, passwords, subjects);
		}


		private bool FireClientAuthentication(byte[] certificateData, CertificateRecord certificate, uint status, string message) {
			if (serverEvents != null) {
				bool[] accept = new bool[1] { status == TlsUtilities.InitialSequence };

				if (status != TlsUtilities.InitialSequence) {
					message = "[" + TextUtil.kA((int) status) + "] " + message;
				}

				serverEvents.SendFile("", certificateData, certificate.GetName(), certificate.GetDisplayName(), message, accept);

				return accept[0];
			} else {
				return status == TlsUtilities.InitialSequence;
			}
		}


		/// <summary>
		/// Without an ISslEvents sink nothing waits, so the caller's loop re-checks the state at
		/// once.
		/// </summary>
		private void WaitForHandshake() {
			if (sslEvents != null) {
				stream.WaitForEvents();
			}
		}

		/// <summary>
		/// Until FlushBuffered runs, WriteRaw collects records here, so a whole handshake flight
		/// leaves in one stream write; 16384 is only the starting capacity.
		/// </summary>
		private void BeginBuffering() {
			outputBuffer = new PacketBuffer(16384);
		}
		private void FlushBuffered() {
			PacketBuffer buffered = outputBuffer;
			// Cleared before WriteRaw so that the call writes straight to the stream instead of
			// into the buffer it is flushing.
			outputBuffer = null;
			WriteRaw(buffered);
		}


		// Encrypt, MAC, and send application data
		private void SendApplicationData(byte[] data, int offset, int count, int mode) {
			// Splits the data into chunks of at most 16384 bytes, one record each. Example: 40000
			// bytes go out as 16384, 16384 and 7232.
			int remaining = count;
			while (remaining > 0) {
				int chunk = Math.Min(16384, remaining);
				// Re-checked before each chunk, since a renegotiation can begin between records.
				while (IsHandshakeIncomplete()) {
					WaitForHandshake();
				}
				SendRecordData((byte) 23, activeContext.Version, data, offset, chunk);

				// Mode 2 hands a copy of each plaintext chunk back to the stream after sending;
				// mode 3 passes null instead.
				if (mode == 2 && stream != null) {
					byte[] sent = TextUtil.Y(data, offset, chunk);
					stream.WriteBuffer(sent);
				} else if (mode == 3 && stream != null) {
					stream.WriteBuffer(null);
				}

				offset += chunk;
				remaining -= chunk;
			}
		}

		private void SendRecord(Byte contentType, Int16 version, PacketBuffer record) {
			// In PSK mode the record is written as built, with no encryption and no MAC.
			if (pskMode) {
				WriteRaw(record);
				// log only if unencrypted
				if (traceEnabled) this.TraceRecord(record, null, true);
			} else {
				SendRecordData(contentType, version, record.GetData(), 0, record.GetValidLength());
			}
		}

		private void SendRecordData(byte contentType, Int16 version, byte[] data, int offset, int length) {
			// TLS 1.3 records carry the legacy version 0x0303 in their header whatever version was
			// negotiated.
			if (isTls13 == true) {
				// tls1.3 only
				version = 0x0303;
			}
			PacketBuffer record = CreateRecordHeader(contentType, version);
			record.WriteUInt16(length);
			record.WriteSegment(data, offset, length);

			// Encryption starts only once the active context's write state is ready; before that,
			// records such as the hellos go out in plaintext.
			if (activeContext != null && activeContext.IsServerStateReady()) {
				// EncryptAndSend reads the header back from position 0, so the record is rewound
				// first.
				record.Rewind();
				EncryptAndSend(record);
			} else {
				WriteRaw(record);
				// log only if unencrypted
				if (traceEnabled) this.TraceRecord(record, null, true);
			}
		}

		private void SendHandshakeMessage(PacketBuffer message) {
			// The length is patched before the bytes enter the transcript, so the transcript holds
			// exactly what the peer receives.
			SetHandshakeLength(message);

			handshakeMessages.WriteBytes(message.GetData());

			SendRecord((byte) 22, pendingContext.Version, message);
		}

		/// <summary>
		/// Handshake header is one type byte and a 24-bit length. Example: a message of 40 valid
		/// bytes gets length 36 written at offset 1.
		/// </summary>
		private void SetHandshakeLength(PacketBuffer message) {
			// Get length of handshake message (inner)
			int length = message.GetValidLength() - 4;

			// Set length in message
			message.PutInt24At(1, length);
		}


		// Constructs and sends an alert message, then signals the caller
		private void ThrowAlert(int alert, string message) {
			// Sends a fatal (level 2) alert, then throws, so code after a ThrowAlert call only
			// runs if the alert send itself throws first.
			SendAlert(2, alert);

			throw new ErrorCodeException(message);
		}


		/// <summary>
		/// Reads the plaintext record's header and body, then builds and writes the encrypted
		/// record using the active context's write state.
		/// </summary>
		private void EncryptAndSend(PacketBuffer record) {
			Byte contentType = record.ReadByte();
			// Keeps the real type, which TLS 1.3 puts inside the encrypted payload.
			byte innerType = contentType;
			Int16 version = record.ReadInt16();

			// TLS 1.3 sends every protected record with outer type 23.
			if (isTls13 == true) {
				// tls1.3 records are sent as application data
				contentType = 23;
			}

			//-----------Encrypt fragment-----------

			int length = record.ReadInt16();

			PacketBuffer plain = new PacketBuffer();

			// For block ciphers this is the explicit IV length and the block size for padding.
			int blockSize = activeContext.ServerState.Transform.RecordIvLength();


			byte[] fragment = record.ReadBytes(length);

			// TLS 1.3 inner plaintext is content, one byte of true content type, then zero
			// padding; paddingLength is 0, so only the type byte is added.
			if (isTls13 == true) {
				// Add the true content type on the end, as well as the padding.
				LogBytes("AEAD plainText", fragment);
				const int paddingLength = 0; // no padding

				byte[] padded = new byte[fragment.Length + 1 + paddingLength];
				ArrayCopier.Y(fragment, 0, padded, 0, fragment.Length);
				padded[fragment.Length] = innerType;
				for (int i = 0; i < paddingLength; i++)
				{
					padded[fragment.Length + i + 1] = 0;
				}
				fragment = padded;
				LogBytes("AEAD plainTextWithPadding", padded);
			}


			PacketBuffer output = CreateRecordHeader(contentType, version);

			// This branch handles the suites that use a nonce, additional data and a tag (the AEAD
			// path); the else branch handles MAC-then-encrypt stream and block ciphers.
			if (activeContext.ServerState.Transform.IsCbcMode()) {

				// AEAD
				PacketBuffer nonce = new PacketBuffer();
				PacketBuffer additionalData = new PacketBuffer();
				// The write sequence number advances once per record and feeds both nonce and
				// additional data.
				long sequence = activeContext.ServerState.NextSequenceNumber();

				if (isTls13 == true) {
					// tls1.3
					byte[] iv = activeContext.ServerState.GetDigest();
					// TLS 1.3 nonce is the write IV with the sequence number XORed into its last 8
					// bytes.
					nonce.WriteBytes(ComputeNonce(iv, sequence));

					// additional_data holds the length of the encrypted record
					additionalData.WriteByte(contentType);
					// TLS 1.3 additional data is the outer record header as sent, so its length
					// includes the tag.
					additionalData.WriteInt16(version);
					additionalData.WriteUInt16(fragment.Length + activeContext.ServerState.Transform.GetTagLength());
				} else {
					// aead
					nonce.WriteBytes(activeContext.ServerState.GetDigest());
					// TLS 1.2 nonce is the implicit IV bytes followed by the 8-byte sequence
					// number, which is also sent in clear as the explicit nonce.
					nonce.WriteInt64(sequence);

					// construct additional data
					additionalData.WriteInt64(sequence);
					// TLS 1.2 additional data: sequence, type, version and plaintext length.
					additionalData.WriteByte(contentType);
					additionalData.WriteInt16(version);
					additionalData.WriteUInt16(length);
				}

				activeContext.ServerState.Transform.WriteAdditionalData(nonce.ToArray(), additionalData.ToArray(), null);
				if (debugEnabled) {
					LogBytes("AEAD encrypt Nonce", nonce.ToArray());
					LogBytes("AEAD encrypt additional_data", additionalData.ToArray());
					LogBytes("AEAD encrypt Key", activeContext.ServerState.Transform.GetKey());
				}
				byte[] encrypted = activeContext.ServerState.Transform.Encrypt(fragment);
				LogBytes("AEAD encrypted data+tag", encrypted);

				// TLS 1.3 records hold only ciphertext and tag; TLS 1.2 records hold the 8-byte
				// explicit nonce first, so their length field adds 8.
				if (isTls13 == true) {
					// tls1.3
					output.WriteUInt16(encrypted.Length);
					output.WriteBytes(encrypted);
				} else {
					output.WriteUInt16(8 + encrypted.Length);
					output.WriteInt64(sequence);
					output.WriteBytes(encrypted);
				}
				WriteRaw(output);

			} else {
				// TLS 1.2 block ciphers get a fresh random IV at the front of each record.
				if (activeContext.ServerState.Transform.IsStreamCipher() == false && activeContext.IsTls12OrLater()) {
					byte[] explicitIv = CryptoUtil.GenerateRandomBytes(blockSize);
					plain.WriteBytes(explicitIv);
				}

				plain.WriteBytes(fragment);

				long sequence = activeContext.ServerState.NextSequenceNumber();

				// The MAC covers only the fragment, not the explicit IV, bound to this record's
				// sequence number and type.
				AppendMac(fragment, plain, sequence, contentType);

				if (activeContext.ServerState.Transform.IsStreamCipher() == false) {
					// Calculate how many bytes of padding to add to get to the nearest block
					int plainLength = plain.GetValidLength();
					// Padding fills to the next block boundary, counting the final length byte.
					// Example: blockSize 16 and 37 plain bytes give (37+1)%16 = 6, so padding 10;
					// ten bytes of value 10 plus the length byte make 48.
					int padding = blockSize - ((plainLength + 1) % blockSize);

					// When plain length plus one already fills whole blocks, the formula gives a
					// full block; that is reset to 0 so only the length byte is added.
					if (padding == blockSize) {
						padding = 0;
					}

					for (int i = 0; i < padding; i++) {
						plain.WriteByteInt(padding);
					}

					plain.WriteByteInt(padding);
				}


				byte[] plainBytes = plain.ToArray();

				LogBytes("Plain", plainBytes);

				// Encrypt
				byte[] encrypted = activeContext.ServerState.Transform.Encrypt(plainBytes);

				LogBytes("Encrypted", encrypted);

				// The encrypted output replaces the body; the header keeps the outer type and
				// version.
				output.WriteUInt16(encrypted.Length);
				output.WriteBytes(encrypted);
				WriteRaw(output);
			}

			// log only if unencrypted
			if (traceEnabled) this.TraceRecord(record, output, true);
		}

		private void WriteRaw(PacketBuffer record) {
			byte[] data = record.GetData();
			int length = record.GetValidLength();

			// With no buffering active the record goes straight to the stream; with no stream it
			// is dropped.
			if (outputBuffer == null) {
				if (stream != null) {
					stream.WriteBytes(data, 0, length, 1, length);
				}
			} else {
				outputBuffer.WriteSegment(data, 0, length);
			}
		}

		private PacketBuffer CreateRecordHeader(byte contentType, Int16 version) {
			PacketBuffer record = new PacketBuffer();
			record.WriteByte(contentType);
			record.WriteInt16(version);

			return record;
		}

		/// <summary>
		/// The 24-bit length starts as 0 and is patched by SetHandshakeLength just before sending.
		/// </summary>
		private PacketBuffer CreateHandshakeMessage(byte messageType) {
			PacketBuffer message = new PacketBuffer();
			message.WriteByte(messageType);
			message.WriteInt24(0);

			return message;
		}


		/// <summary>
		/// Reads a list preceded by a sizeBytes-long length field, taking intSize-byte values until
		/// that length is consumed. Returns bytes consumed including the length field, so callers
		/// can compare with the extension size. Example: 00 04 00 17 00 18 yields 0x17 and 0x18 and
		/// returns 6.
		/// </summary>
		private static int ReadIntList(PacketBuffer packet, int sizeBytes, int intSize, ObjectList values) {
			int read = 0;
			int total = 0;

			switch (sizeBytes) {
				case 1:
					{
						// UInt8
						total = packet.ReadByte();
						break;
					}
				case 2:
					{
						// UInt16
						total = packet.ReadInt16();
						break;
					}
				case 3:
					{
						// UInt24
						total = packet.ReadInt24();
						break;
					}
				case 4:
					{
						// UInt32
						total = packet.ReadInt32();
						break;
					}
			default :
					{
						throw new ErrorCodeException("Invalid sizeBytes=" + sizeBytes);
					}
			}

			// Read is compared with the declared total, so a total that is not a multiple of
			// intSize reads one value past it.
			while (read < total) {
				int value;
				switch (intSize) {
					case 1:
						{
							// UInt8
							value = packet.ReadByte();
							values.Add((int) value);
							read += intSize;

							break;
						}
					case 2:
						{
							// UInt16
							value = packet.ReadInt16();
							values.Add((int) value);
							read += intSize;

							break;
						}
					case 3:
						{
							// UInt24
							value = packet.ReadInt24();
							values.Add((int) value);
							read += intSize;

							break;
						}
					case 4:
						{
							// UInt32
							value = packet.ReadInt32();
							values.Add((int) value);
							read += intSize;

							break;
						}
				default :
						{
							read += intSize;

							throw new ErrorCodeException("Invalid intSize=" + intSize);
						}
				}
			}

			// The length field is added last because read counted only list items.
			return read + sizeBytes;
		}
		/// <summary>
		/// Reads a length-prefixed list of entries, each an optional type field of typeSize bytes
		/// (0 means none) and a length-prefixed item. Returns bytes consumed including the outer
		/// length. Example: 00 08 00 33 00 04 and four data bytes give one type 0x33 with a 4-byte
		/// item and return 10.
		/// </summary>
		private static int ReadTypedList(PacketBuffer packet, int sizeBytes, int typeSize, int itemLenSize, ObjectList types, ObjectList items) {
			int read = 0;
			int total = 0;

			switch (sizeBytes) {
				case 1:
					{
						// UInt8
						total = packet.ReadByte();

						break;
					}
				case 2:
					{
						// UInt16
						total = packet.ReadInt16();

						break;
					}
				case 3:
					{
						// UInt24
						total = packet.ReadInt24();

						break;
					}
				case 4:
					{
						// UInt32
						total = packet.ReadInt32();

						break;
					}
			default :
					{
						throw new ErrorCodeException("Invalid sizeBytes=" + sizeBytes);
					}
			}
			// Read counts the outer length field from here on, so the loop bound adds sizeBytes as
			// well.
			read += sizeBytes;

			while (read < total + sizeBytes) {
				int type = 0;
				switch (typeSize) {
					case 0:
						{
							//Void
							break;
						}
					case 1:
						{
							// UInt8
							type = packet.ReadByte();
							types.Add((int) type);
							break;
						}
					case 2:
						{
							// UInt16
							type = packet.ReadInt16();
							types.Add((int) type);
							break;
						}
					case 3:
						{
							// UInt24
							type = packet.ReadInt24();
							types.Add((int) type);
							break;
						}
					case 4:
						{
							// UInt32
							type = packet.ReadInt32();
							types.Add((int) type);
							break;
						}
				default :
						{
							throw new ErrorCodeException("Invalid typeSize=" + typeSize);
						}
				}

				read += typeSize;

				int itemLength = 0;
				switch (itemLenSize) {
					case 1:
						{
							itemLength = packet.ReadByte();
							break;
						}
					case 2:
						{
							itemLength = packet.ReadInt16();
							break;
						}
					case 3:
						{
							itemLength = packet.ReadInt24();
							break;
						}
					case 4:
						{
							itemLength = packet.ReadInt32();
							break;
						}
				default :
						{
							throw new ErrorCodeException("Invalid itemLenSize=" + itemLenSize);
						}
				}

				read += itemLenSize;

				// Items are stored as raw byte arrays in parallel with their types, in wire order.
				byte[] item = packet.ReadBytes(itemLength);

				read += itemLength;

				items.Add(item);
			}

			return read;
		}

		/// <summary>
		/// Client side. Parses the server's EncryptedExtensions, fills ALPN and PSK data, and
		/// aborts on the listed types it does not handle. Returns bytes consumed including the
		/// 2-byte list length, which ProcessHandshakeMessage checks against the message length.
		/// </summary>
		private int ParseEncryptedExtensions(PacketBuffer packet) {
			// Length of extensions
			int total = packet.ReadInt16();
			int read = 0;

			while (read < total) {
				// Masked to 16 bits so that types with the high bit set compare as positive
				// values.
				int type = packet.ReadInt16() & 65535;
				int size = packet.ReadInt16();

				// Add it to the length we've read
				read += 4 + size;

				switch (type) {
					// server_name comes back empty from a server that used it, so its body is
					// skipped.
					case 0:

						packet.Skip(size);

						break;
					case 1:

						packet.Skip(size);
						ThrowAlert(0x2F, "Unsupported extension: EXT_MAX_FRAGMENT_LENGTH");

						break;
					case 10:

						ObjectList groups = new ObjectList();

						// get NamedGroup
						int groupsSize = ReadIntList(packet, 2, 2, groups);

						// The group list must exactly fill the extension body, or the message is
						// rejected with alert 0x32.
						if (groupsSize != size) {
							ThrowAlert(0x32, "Invalid EXT_SUPPORTED_GROUPS size.");
						}

						break;
					case 14:

						packet.Skip(size);
						ThrowAlert(0x2F, "Unsupported extension: EXT_USE_SRTP");

						break;
					case 15:

						packet.Skip(size);
						ThrowAlert(0x2F, "Unsupported extension: EXT_HEARTBEAT");

						break;
					case 16:

						packet.ReadInt16();

						// Starts at 2 to count the list length just skipped; each protocol adds
						// its length byte plus its bytes, and several protocols are joined with
						// commas.
						int alpnRead = 2;
						negotiatedAlpn = "";
						while (alpnRead < size) {
							int protocolLength = (((int) packet.ReadByte()) & 255);
							if ((protocolLength > 0) && (negotiatedAlpn.Length > 0)) {
								negotiatedAlpn = negotiatedAlpn + ",";
							}
							if (protocolLength > 0) {
								negotiatedAlpn = negotiatedAlpn + TextUtil.kV(packet.ReadBytes(protocolLength));
							}
							alpnRead += protocolLength + 1;
						}

						break;
					case 19:
						packet.Skip(size);
						ThrowAlert(0x2F, "Unsupported extension: EXT_CLIENT_CERTIFICATE_TYPE");
						break;
					case 42:
						packet.Skip(size);
						ThrowAlert(0x2F, "Unsupported extension: EXT_EARLY_DATA");
						break;
					case 57:
						// Kept for the next ClientHello, which echoes it when pskMode is on.
						pskExtension = packet.ReadBytes(size);
						break;
				default :
						packet.Skip(size);
						ThrowAlert(0x2F, "Unsupported extension: " + type);

						break;
				}
			}

			// State 31 lets a TLS 1.3 client accept CertificateRequest or Certificate next.
			state = 31;

			return read + 2;
		}


		/// <summary>
		/// Reads a NewSessionTicket and discards its fields; only the byte count is used, for the
		/// length check. Example: an 8-byte nonce, a 100-byte ticket and an empty extension list
		/// give 4+4+1+8+2+100+2 = 121.
		/// </summary>
		private int ParseNewSessionTicket(PacketBuffer packet) {
			int read = 0;

			int lifetime = packet.ReadInt32();
			read += 4;

			int ageAdd = packet.ReadInt32();
			read += 4;
			int nonceLength = packet.ReadByte();
			read += 1;
			byte[] nonce = packet.ReadBytes(nonceLength);
			read += nonceLength;

			int ticketLength = packet.ReadInt16();
			read += 2;
			byte[] ticket = packet.ReadBytes(ticketLength);
			read += ticket.Length;

			ObjectList types = new ObjectList();
			ObjectList items = new ObjectList();

			read += ReadTypedList(packet, 2, 2, 2, types, items);

			return read;
		}

		// Process server/client responses 
		private void ProcessRecord(PacketBuffer packet) {
			// Handles one complete record: decrypts it if needed, rejoins a split handshake
			// message, then dispatches on content type.
			PacketBuffer record = packet;
			PacketBuffer encrypted = new PacketBuffer();

			// After closing, every record is handed to the stream raw, header included.
			if (state == 20) {
				// Closed; deliver only
				DeliverBytes(record.GetData(), 0, record.GetValidLength());
			} else {
				byte contentType = record.GetByte(0);

				// Only decrypted when the read state is ready. Under TLS 1.3 only outer type 23 is
				// decrypted, so plaintext records such as a compatibility ChangeCipherSpec pass
				// through.
				if (activeContext != null && activeContext.IsClientStateReady()) {
					if (!(isTls13 && contentType != 23)) {
						if (traceEnabled) encrypted.WriteBytes(packet.ToArray());
						record = DecryptRecord(record);
					}
				}

				// Fallback only; on the normal path the header version read below replaces it.
				int version = (activeContext != null ? activeContext.Version : (pendingContext != null ? pendingContext.Version : GetHighestVersion()));

				int length = 0;

				// The saved tail of the previous handshake message is joined with this record's
				// body, skipping its 5-byte header, and the whole is parsed as one handshake
				// record.
				if (partialHandshake != null) {
					byte[] combined = TlsUtilities.ConcatNonEmpty(partialHandshake, record.GetBytesFrom(5));
					record = new PacketBuffer(combined);
					contentType = 22;
					length = combined.Length;

					partialHandshake = null;
				} else {
					contentType = record.ReadByte();
					version = record.ReadInt16();
					length = record.ReadInt16();
				}

				if (traceEnabled) this.TraceRecord(record, encrypted.GetValidLength() > 0 ? encrypted : null, false);

				switch (contentType) {
					case 22:
						ProcessHandshakeRecord(record, length);

						break;
					case 21:
						ProcessAlert(record);
						break;
					case 20:

						// A server accepts ChangeCipherSpec only once pendingContext has a master
						// secret, that is after key exchange or on resumption.
						if (!isClient && pendingContext.SessionIdentifier == null) {
							ThrowUnexpectedMessage("ChangeCipherSpec");
						}

						ProcessChangeCipherSpec();

						break;
					case 23:

						DeliverApplicationData(record, length);

						break;
				// An unknown type is parsed as an SSL 2.0 hello only while the server waits for
				// its first hello (state 2); anywhere else it is an error.
				default :
						// check for SSL2
						if (state == 2) {
							ProcessSsl2Record(packet);
						} else {
							throw new ErrorCodeException(0x116, "SSL data packet with unknown Content Type");
						}

						break;
				}
			}
		}

		/// <summary>
		/// SSL 2.0 header is two bytes, high bit set, with a 15-bit length; only a CLIENT-HELLO
		/// (type 1) is handled, by moving it into the TLS handshake.
		/// </summary>
		private void ProcessSsl2Record(PacketBuffer packet) {
			packet.Rewind();

			// Get data length
			int length = packet.ReadInt16() & 32767;

			// Get message type
			byte messageType = packet.ReadByte();

			switch (messageType) {
				case 1:
					// Client hello received
					// Initialize SSL2 reading buffer
					handshakeMessages = new PacketBuffer();

					// The hello enters the transcript from offset 2, without the SSL 2.0 length
					// header, so later Finished hashes match the client's.
					AppendHandshakeMessage(messageType, packet, 2, length);
					ProcessSsl2ClientHello(packet);
					break;
			default :
					throw new ErrorCodeException(0x116, "SSL 2.0 not supported");
			}

		}

		private void AppendHandshakeMessage(byte messageType, PacketBuffer packet, int offset, int length) {
			// HelloRequest (type 0) is never added to the transcript.
			if (messageType == 0)
				return;

			handshakeMessages.WriteSegment(packet.GetData(), offset, length);
		}

		/// <summary>
		/// Builds a per-record nonce by XORing the 64-bit sequence number, big-endian, into the
		/// last 8 bytes of the IV. Example: sequence 0x0102 flips the last two bytes by 01 and 02.
		/// </summary>
		internal byte[] ComputeNonce(byte[] iv, long sequence) {
			byte[] nonce = TextUtil.J(iv);

			for (int i = 0; i < 8; i++) {
				nonce[nonce.Length - i - 1] ^= (byte)((sequence >> i * 8) & 0xFF);
			}

			return nonce;
		}

		/// <summary>
		/// Returns a fresh buffer with a plaintext header (type, version, length) and the decrypted
		/// content, rewound so ProcessRecord reads it like an unprotected record.
		/// </summary>
		private PacketBuffer DecryptRecord(PacketBuffer record) {
			PacketBuffer result = new PacketBuffer();

			Byte contentType = record.ReadByte();

			Int16 version = record.ReadInt16();

			int length = (int) record.ReadInt16();

			//-----------Decrypt fragment-----------
			if (this.activeContext.ClientState.Transform.IsCbcMode()) {
				// AEAD

				PacketBuffer nonce = new PacketBuffer();
				PacketBuffer additionalData = new PacketBuffer();

				byte[] cipherText = SecurityProviderBase.EmptyBytes;
				byte[] tag = SecurityProviderBase.EmptyBytes;

				if (isTls13 == true) {
					// tls1.3
					if (length <= this.activeContext.ClientState.Transform.GetTagLength()) {
						// A TLS 1.3 record must hold at least one byte beyond the tag for the
						// inner content type.
						SendAlert(2, 50);
						throw new ErrorCodeException(0x11E, "AEAD encrypted packet is too short.");
					}
					byte[] iv = this.activeContext.ClientState.GetDigest();
					// The read sequence number advances before decryption, so a failed record
					// still uses up its number.
					long sequence = this.activeContext.ClientState.NextSequenceNumber();
					nonce.WriteBytes(ComputeNonce(iv, sequence));

					// encrypted data with no explicit nonce
					cipherText = record.ReadBytes(record.GetRemaining() - this.activeContext.ClientState.Transform.GetTagLength());

					// The last tag-length bytes of the record are the tag; everything before them
					// is ciphertext.
					tag = record.ReadBytes(this.activeContext.ClientState.Transform.GetTagLength());

					// TLS 1.3 additional data is the record header as received.
					additionalData.WriteByte(contentType);
					additionalData.WriteInt16(version);
					additionalData.WriteUInt16(length);

				} else {
					// A TLS 1.2 AEAD record must hold the 8-byte explicit nonce and a full tag.
					if (length < (8 + this.activeContext.ClientState.Transform.GetTagLength())) {
						SendAlert(2, 50);
						throw new ErrorCodeException(0x11E, "AEAD encrypted packet is too short.");
					}
					long sequence = this.activeContext.ClientState.NextSequenceNumber();
					// explicit nonce length = 8
					byte[] explicitNonce = record.ReadBytes(8);
					// Example: length 124 with a 16-byte tag leaves 124 - 8 - 16 = 100 bytes of
					// ciphertext.
					int cipherLength = length - 8 - this.activeContext.ClientState.Transform.GetTagLength();

					// TLS 1.2 nonce is the implicit IV followed by the explicit nonce taken from
					// the record.
					nonce.WriteBytes(this.activeContext.ClientState.Transform.GetIv());
					nonce.WriteBytes(explicitNonce);
					additionalData.WriteInt64(sequence);
					additionalData.WriteByte(contentType);
					additionalData.WriteInt16(version);
					// Additional data carries the plaintext length, which equals the ciphertext
					// length here.
					additionalData.WriteUInt16(cipherLength);
					cipherText = record.ReadBytes(cipherLength);
					tag = record.ReadBytes(this.activeContext.ClientState.Transform.GetTagLength());
				}

				try {
					this.activeContext.ClientState.Transform.WriteAdditionalData(nonce.ToArray(), additionalData.ToArray(), tag);
					if (debugEnabled) {
						LogBytes("AEAD decrypt Nonce", nonce.ToArray());
						LogBytes("AEAD decrypt additional_data", additionalData.ToArray());
						LogBytes("AEAD decrypt tag", tag);
						LogBytes("AEAD encrypt Key", this.activeContext.ClientState.Transform.GetKey());
						LogBytes("AEAD encrypted data", cipherText);
					}

					byte[] plain = this.activeContext.ClientState.Transform.Decrypt(cipherText);
					LogBytes("PlainText from Decrypted", plain);

					if (isTls13 == true) {
						// Remove all zero padding in end of the message contents.
						int paddingLength = 0;
						// Trailing zeros are padding; the first non-zero byte from the end is the
						// true content type. Example: content of 4 bytes, then 0x17, then 00 00
						// gives padding 2, type 0x17 and 4 bytes of content.
						for (int i = plain.Length - 1 ; i >=0; i--) {
							if (plain[i] != 0) {
								break;
							}
							paddingLength++;
						}
						byte realContentType = plain[plain.Length - paddingLength - 1];
						if (debugEnabled) {
							this.LogDebug("Data realContentType:" + realContentType);
						}
						plain = TextUtil.Y(plain, 0, plain.Length - paddingLength - 1);
						result.WriteByte(realContentType);
					} else {
						result.WriteByte(contentType);
					}
					result.WriteInt16(version);

					LogBytes("AEAD decrypted plaintext", plain);
					result.WriteUInt16(plain.Length);
					result.WriteBytes(plain);

				} catch (Exception error) {
					// The detailed cause only reaches the debug log; the peer gets alert 20 and
					// the caller a generic decrypt failure.
					if (debugEnabled) this.LogDebug("AEAD decrypt failed. (" + ErrorCodeException.GetFullMessage(error) + ")");

					SendAlert(2, 20);

					throw new ErrorCodeException(0x11E, "AEAD decrypt failed.");
				}

			} else {
				// non-AEAD

				result.WriteByte(contentType);
				result.WriteInt16(version);

				byte[] cipherText = record.ReadBytes(length);
				LogBytes("Encrypted data", cipherText);

				byte[] plain = this.activeContext.ClientState.Transform.Decrypt(cipherText);
				LogBytes("Decrypted data", plain);

				int plainLength = plain.Length;
				int padding = 0;
				int start = 0;

				// Get padding
				if (this.activeContext.ClientState.Transform.IsStreamCipher() == false) {
					// The last plaintext byte is the padding length; it must be smaller than the
					// plaintext, or the subtractions below would run past its start.
					padding = plain[plainLength - 1] & 0xFF;

					if (padding >= plainLength) {
						SendAlert(2, 20);
						throw new ErrorCodeException(0x11E, "Invalid padding found in encrypted packet");
					}

					// skip the explicit IV at the start of the plaintext
					if (this.activeContext.IsTls12OrLater()) {
						// TLS 1.2 and later block records begin with an explicit IV that is not
						// part of the content.
						start += this.activeContext.ClientState.Transform.RecordIvLength();
					}
				}

				int macLength = this.activeContext.ClientState.Transform.MacLength();
				// Content ends before the MAC, the padding and the length byte. Example: 48 plain
				// bytes with a 16-byte IV, 20-byte MAC and padding 10 leave dataEnd 17, one
				// content byte.
				int dataEnd = plainLength - macLength - (this.activeContext.ClientState.Transform.IsStreamCipher() ? 0 : padding + 1);

				// Calculate mac
				long sequence = this.activeContext.ClientState.NextSequenceNumber();
				// The MAC is checked against this record's sequence number and the header's
				// content type.
				byte[] mac = this.ComputeMac(this.activeContext.ClientState, plain, start, dataEnd - start, sequence, contentType);

				if (!this.activeContext.ClientState.Transform.IsStreamCipher()) {
					// For TLS 1.1 and later every padding byte must equal the padding length;
					// older versions check only the length byte.
					if (this.activeContext.IsTls11OrLater()) {
						// All padding bytes must be numerically equal to the padding length.
						for (int i = plainLength - 2; i > (plainLength - 1 - padding); i--) {
							if (plain[i] != (byte) padding) {
								SendAlert(2, 20);
								throw new ErrorCodeException(0x11E, "Invalid padding found in encrypted packet");
							}
						}
					}
				}

				// Compared byte by byte over the whole MAC; any difference sends alert 20 and
				// throws.
				for (int i = 0; i < macLength; i++) {
					if (plain[dataEnd + i] != mac[i]) {
						SendAlert(2, 20);
						throw new ErrorCodeException(0x11E, "Invalid MAC found in encrypted packet");
					}
				}

				result.WriteUInt16(dataEnd - start);
				result.WriteSegment(plain, start, dataEnd - start);
			}
			
			result.Rewind();
			

			return result;
		}

		/// <summary>
		/// Keeps the unparsed tail for the next WriteApplicationData call; an empty tail clears
		/// pendingInput.
		/// </summary>
		private void SavePendingInput(PacketBuffer input, int offset) {
			int remaining = input.GetValidLength() - offset;
			if (remaining == 0) {
				pendingInput = null;
			} else {
				pendingInput = input.GetBytesFrom(offset);
			}
		}

		/// <summary>
		/// Returns the next whole record starting at offset as a view over input, or null after
		/// saving the tail when the bytes are not complete yet.
		/// </summary>
		private PacketBuffer ExtractRecord(PacketBuffer input, int offset) {
			int remaining = input.GetValidLength() - offset;
			// Fewer than 5 bytes cannot hold a record header.
			if (remaining < 5) {
				SavePendingInput(input, offset);
				return null;
			}

			byte contentType = input.GetByte(offset);

			// Known content types use the 5-byte TLS header with a 16-bit length at offset+3.
			if (TlsUtilities.IsReservedContentType(contentType)) {
				int length = input.GetInt16At(offset + 3);
				// Example: declared length 300 needs 305 bytes from offset; with 200 present, all
				// 200 are kept for the next call.
				if (remaining < length + 5) {
					SavePendingInput(input, offset);

					return null;
				}

				int recordLength = length + 5;

				return new PacketBuffer(input.GetData(), offset, recordLength);
			} else {
				// Any other leading byte is only acceptable to a server, as an SSL 2.0 hello with
				// a 2-byte header and a 15-bit length.
				if (isClient) {
					throw new ErrorCodeException(0x114, "Unrecognized SSL packet data received.");
				}

				int length = (input.GetInt16At(0) & 0x7FFF);

				if (remaining < length + 2) {
					SavePendingInput(input, offset);

					return null;
				}

				return new PacketBuffer(input.GetData(), offset, length + 2);
			}
		}

		/// <summary>
		/// Peels records off input until ExtractRecord returns null; that final call also stores
		/// the unparsed tail, or clears pendingInput when nothing is left.
		/// </summary>
		private void ProcessInput(PacketBuffer input) {
			int offset = 0;

			bool more = true;

			while (more) {
				PacketBuffer record = ExtractRecord(input, offset);
				if (record != null && record.GetValidLength() > 0) {
					offset += record.GetValidLength();

					// Processing an earlier record may change keys or state, and later records in
					// the same input are parsed under that new state.
					ProcessRecord(record);
				} else {
					more = false;
				}
			}
		}

		/// <summary>
		/// Hands decrypted application data to the stream; what the stream does not take is kept in
		/// pendingAppData, in order.
		/// </summary>
		private void DeliverApplicationData(PacketBuffer record, int length) {
			int delivered;
			int position;
			byte[] data;

			if (stream != null) {
				delivered = 0;

				position = record.GetPosition();
				data = record.GetData();

				// Older undelivered bytes are offered first so that data stays in order.
				if (pendingAppData != null) {
					delivered = DeliverBytes(pendingAppData, 0, pendingAppData.Length);

					// Data from the previous call is still left; combine it with the new data so nothing is lost.
					if (delivered < pendingAppData.Length) {
						// If the old bytes still do not all fit, the new record is queued behind
						// them without being offered. Example: 10 pending bytes of which 4 are
						// accepted leave 6 followed by the new record.
						PacketBuffer combined = new PacketBuffer(pendingAppData.Length - delivered + length);

						combined.WriteSegment(pendingAppData, delivered, pendingAppData.Length - delivered);
						combined.WriteSegment(data, position, length);

						pendingAppData = combined.GetData();

						return;
					}
				}

				delivered = DeliverBytes(data, position, length);

				if (delivered < length) {
					pendingAppData = TextUtil.Y(data, position + delivered, length - delivered);
				} else {
					pendingAppData = null;
				}


			}
		}

		private int DeliverBytes(byte[] data, int offset, int length) {
			if (stream != null) {
				return stream.ReadBytes(data, offset, length);
			} else {
				// With no stream the data counts as consumed.
				return length;
			}
		}

		/// <summary>
		/// Offers the queued bytes once more, used on close_notify before the tunnel is marked
		/// closed.
		/// </summary>
		private void FlushPendingAppData() {
			if (stream != null && pendingAppData != null) {
				int delivered = DeliverBytes(pendingAppData, 0, pendingAppData.Length);
				if (delivered < pendingAppData.Length) {
					pendingAppData = TextUtil.Y(pendingAppData, delivered, pendingAppData.Length - delivered);
				} else {
					pendingAppData = null;
				}
			}
		}


		/// <summary>
		/// Appends the whole alert record, header included, to the handshake transcript.
		/// </summary>
		private void StoreAlertMessage(PacketBuffer record) {
			AppendHandshakeMessage((byte) 21, record, 0, record.GetValidLength());
		}

		// Alert protocol
		private void ProcessAlert(PacketBuffer record) {
			// Alert body is a level byte (1 warning, 2 fatal) and a description byte.
			byte level = record.ReadByte();
			byte description = record.ReadByte();

			string alertName = TlsUtilities.GetAlertName(description, isTls13);

			// A TLS 1.3 alert with description 1 is added to the transcript.
			if (isTls13 && description == 1) {
				this.StoreAlertMessage(record);
			}

			// On close_notify: deliver what is queued, answer with our own close_notify unless
			// already closed, and mark the state closed.
			if (description == 0) {
				// Close Notify message
				FlushPendingAppData();

				FireStatus("Received ALERT_CLOSE_NOTIFY, closing SSL connection");

				if (state != 20) {
					try {
						SendAlert(1, 0);
					} catch (ErrorCodeException) {
					}
				}

				state = 20;
			} else {
				// A fatal alert is reported and ends the handshake if pending, but does not throw,
				// so the rest of the input is still parsed.
				if (level == 2) {
					// Fatal alert
					HandleFailure(new ErrorCodeException(0x11E, "Received fatal alert: " + alertName));
				} else {
					FireStatus("Warning Alert: " + alertName);
				}
			}
		}

		/// <summary>
		/// Switches the read direction to the negotiated keys. The sequence is reset to 0 because
		/// record numbering restarts with each new cipher state.
		/// </summary>
		private void ProcessChangeCipherSpec() {
			if (activeContext == null)
				activeContext = pendingContext;

			// Set active read state to new state
			activeContext.ClientState = pendingContext.ClientState;
			activeContext.ClientState.ResetSequence();
			FireStatus("ChangeCipherSpec message received. Switching read context");

			// Copy new state.
			activeContext.CopyFrom(pendingContext);

			// Reloads the hash choice for the new parameters after they are copied.
			activeContext.LoadHashSelector();
		}

		/// <summary>
		/// Splits one record's handshake bytes into messages. Example: length 100 holding messages
		/// of 60 and 40 bytes: the first is copied out and handled, then the second fills the rest
		/// exactly and is handled in place.
		/// </summary>
		private void ProcessHandshakeRecord(PacketBuffer record, int length) {
			while (length > 0) {
				int position = record.GetPosition();
				// Reads the 24-bit length without moving, so an incomplete message can be saved
				// from its start.
				int messageLength = record.GetInt24At(position + 1);

				int fullLength = messageLength + 4;

				if (fullLength == length) {
					ProcessHandshakeMessage(record);

					partialHandshake = null;

					length -= fullLength;
				} else if (fullLength < length) {
					PacketBuffer message = new PacketBuffer(record.ReadBytes(fullLength));

					ProcessHandshakeMessage(message);
		
					partialHandshake = null;

					length -= fullLength;
				} else {
					// The message continues in the next record; its bytes from here are saved and
					// joined in ProcessRecord.
					partialHandshake = record.GetBytesFrom(position);
					length = 0;
				}
			}
		}


		// routed to the correct handler
		public void ProcessHandshakeMessage(PacketBuffer message) {
			// Reads the 4-byte header, dispatches on message type, and appends the message to the
			// transcript before or after its handler as its verification needs.
			int position = message.GetPosition();

			byte messageType = message.ReadByte();

			int length = message.ReadInt24();
			int fullLength = length + 4;

			int read;

			switch (messageType) {
				case 4:
					if (debugEnabled) LogBytes("NEW_SESSION_TICKET", message.GetBytesAt(position, fullLength));
					read = ParseNewSessionTicket(message);

					if (read != length) {
						ThrowAlert(0x32, "Invalid NEW_SESSION_TICKET length.");
					}
				break;
				case 8:
					if (debugEnabled) LogBytes("EncryptedExtensions", message.GetBytesAt(position, fullLength));

					AppendHandshakeMessage(messageType, message, position, fullLength);

					read = ParseEncryptedExtensions(message);

					if (read != length) {
						ThrowAlert(0x32, "Invalid Encrypted Extensions length.");
					}

					break;
				case 1:
					// A TLS 1.3 second ClientHello after a HelloRetryRequest keeps the transcript;
					// any other ClientHello starts a new one.
					if (isTls13 && pendingContext != null && pendingContext.IsResumed) {
						// Hello retry in tls1.3: keep the transcript
					} else {
						handshakeMessages = new PacketBuffer();
					}

					AppendHandshakeMessage(messageType, message, position, fullLength);

					if (debugEnabled) LogBytes("ClientHello", message.GetBytesAt(position, fullLength));
					ProcessClientHello(message, length);

					break;
				case 2:
					if (debugEnabled) LogBytes("ServerHello", message.GetBytesAt(position, fullLength));
					AppendHandshakeMessage(messageType, message, position, fullLength);
					ProcessServerHello(message, length);

					break;
				case 11:
					if (debugEnabled) LogBytes("CERTIFICATE", message.GetBytesAt(position, fullLength));

					AppendHandshakeMessage(messageType, message, position, fullLength);
					ProcessCertificate(message, length);

					break;
				case 12:
					AppendHandshakeMessage(messageType, message, position, fullLength);
					ProcessServerKeyExchange(message, length);

					break;
				case 13:
					AppendHandshakeMessage(messageType, message, position, fullLength);

					if (isTls13) {
						ProcessTls13CertificateRequest(message, length);
					} else {
						ProcessCertificateRequest(message, length);
					}
					break;
				case 15:
					if (debugEnabled) LogBytes("CERTIFICATE_VERIFY", message.GetBytesAt(position, fullLength));
					// CertificateVerify is checked before it is appended, because its signature
					// covers the transcript up to the previous message.
					ProcessCertificateVerify(message, length);
					AppendHandshakeMessage(messageType, message, position, fullLength);
					break;
				case 14:
					AppendHandshakeMessage(messageType, message, position, fullLength);
					ProcessServerHelloDone(length);

					break;
				case 16:
					AppendHandshakeMessage(messageType, message, position, fullLength);
					ProcessClientKeyExchange(message, length);
					// The server derives its record keys right after ClientKeyExchange yields the
					// master secret.
					DeriveKeyBlock(pendingContext);

					break;
				case 20:
					if (debugEnabled) LogBytes("FINISHED", message.GetBytesAt(position, fullLength));
					// Finished is verified before it is appended, since its verify data hashes the
					// transcript up to the message before it; the append after it then feeds the
					// traffic-key and reply steps.
					ProcessFinished(message, length);
					AppendHandshakeMessage(messageType, message, position, fullLength);

					if (isTls13) {
						// IsServer is copied from isClient by CreateContext, so this branch runs
						// on the client side: derive application keys, answer a CertificateRequest
						// if one came, then send our Finished.
						if (pendingContext.IsServer) {
							this.DeriveTls13TrafficKeys(false);

							if (pendingContext.IsExtendedMasterSecret) {
								SendCertificate();
								SendCertificateVerify();
							}
							SendFinished(pendingContext);
						}

						// Both roles then switch to the application traffic keys.
						ActivateTls13TrafficKeys(pendingContext);

					} else {
						// ssl 3.0, tls 1.0, 1.1 and 1.2
						if ((isClient && isResumedSession) || (!isClient && !isResumedSession)) {
							SendChangeCipherSpec();
							SendFinished(pendingContext);
						}
					}
					FinishHandshake();

					break;
				case 0:
					ProcessHelloRequest(message, length);
					break;
				case 6:
					if (debugEnabled) LogBytes("Tls_1_3_HELLO_RETRY_REQUEST", message.GetBytesAt(position, fullLength));
					AppendHandshakeMessage(messageType, message, position, fullLength);
					ProcessHelloRetryRequest(message, length);
					break;

			default :
					FireStatus("Unexpected Handshake message: " + messageType);
					break;
			}
		}

		/// <summary>
		/// Derives TLS 1.3 application secrets from the transcript through the server Finished,
		/// using activeContext.SessionIdentifier as the master secret; forClient picks the cipher
		/// state whose hash is used.
		/// </summary>
		private void DeriveTls13TrafficKeys(bool forClient) {
			byte[] messages = GetHandshakeMessages();
			LogBytes("data for h4, hsMessages", messages);

			byte[] hash = activeContext.ComputeHandshakeHash(messages);
			LogBytes("h4", hash);

			CipherSuite suite = activeContext.GetCipherStateFor(forClient);
			clientTrafficSecret = CipherSuite.ComputeTlsHash(suite.GetHashId(), activeContext.SessionIdentifier, TlsUtilities.ClientApplicationTrafficLabel, hash, TlsUtilities.EmptyLabel);
			LogBytes("context.Tls13_ClientTrafficSecret", clientTrafficSecret);
			serverTrafficSecret = CipherSuite.ComputeTlsHash(suite.GetHashId(), activeContext.SessionIdentifier, TlsUtilities.ServerApplicationTrafficLabel, hash, TlsUtilities.EmptyLabel);
			LogBytes("context.Tls13_ServerTrafficSecret", serverTrafficSecret);

			// The exporter secret is kept in Hash; the key and IV for each direction go into
			// Signature, PrivateKeyData, Verifier and Ticket, where ActivateTls13TrafficKeys loads
			// them.
			activeContext.Hash = CipherSuite.ComputeTlsHash(suite.GetHashId(), activeContext.SessionIdentifier, TlsUtilities.ExporterLabel, hash, TlsUtilities.EmptyLabel);
			LogBytes("context.Tls13_ExportSecret", activeContext.Hash);

			activeContext.Signature = CipherSuite.ComputeSecret(suite.GetHashId(), clientTrafficSecret, TextUtil.kH("key"), SecurityProviderBase.EmptyBytes, suite.KeyLength(), TlsUtilities.EmptyLabel);
			LogBytes("context.Tls13_ClientTrafficKey", activeContext.Signature);

			activeContext.PrivateKeyData = CipherSuite.ComputeSecret(suite.GetHashId(), clientTrafficSecret, TextUtil.kH("iv"), SecurityProviderBase.EmptyBytes, suite.RecordIvLength(), TlsUtilities.EmptyLabel);
			LogBytes("context.Tls13_ClientTrafficIV", activeContext.PrivateKeyData);

			activeContext.Verifier = CipherSuite.ComputeSecret(suite.GetHashId(), serverTrafficSecret, TextUtil.kH("key"), SecurityProviderBase.EmptyBytes, suite.KeyLength(), TlsUtilities.EmptyLabel);
			LogBytes("context.Tls13_ServerTrafficKey", activeContext.Verifier);

			activeContext.Ticket = CipherSuite.ComputeSecret(suite.GetHashId(), serverTrafficSecret, TextUtil.kH("iv"), SecurityProviderBase.EmptyBytes, suite.RecordIvLength(), TlsUtilities.EmptyLabel);
			LogBytes("context.Tls13_ServerTrafficIV", activeContext.Ticket);


		}
		private void ProcessHelloRequest(PacketBuffer message, int length) {
			FireStatus("HelloRequest message received; server wants to renegotiate connection");

			// A HelloRequest is ignored unless a handshake has finished (state 10).
			if (state != 10) {
				return;
			}

			if (IsSendRenegotiationInfo() == false) {
				FireStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
				// Renegotiation is refused with a warning (level 1) alert 100 rather than a fatal
				// one, so the connection stays up.
				SendAlert(1, 100);
				return;
			}

			// Start a new handshake
			SendClientHello();
		}


		/// <summary>
		/// TLS 1.3 client handling of a HelloRetryRequest sent as message type 6: reads the
		/// server's chosen group and sends a second ClientHello with one key share for it.
		/// </summary>
		private void ProcessHelloRetryRequest(PacketBuffer message, int length) {
			// IsResumed doubles as the marker that a retry was already seen; a second one aborts
			// with alert 0xA.
			if (pendingContext.IsResumed) {
				ThrowAlert(0xA, "HELLO_RETRY_REQUEST can only be sent once.");
			}

			pendingContext.IsResumed = true;

			int legacyVersion = message.ReadInt16(); //Legacy
			int read = 2; // Legacy

			ObjectList types = new ObjectList();
			ObjectList items = new ObjectList();

			// The extension list must end exactly at the message length, or alert 0x32 is sent.
			read += ReadTypedList(message, 2, 2, 2, types, items);

			if (read != length) {
				ThrowAlert(0x32, "Invalid length of HELLO_RETRY_REQUEST");
			}

			int groupId = 0;

			int i = 0;
			while (i < types.Y()) {
				int type = (int) types.e(i);

				if (type == 0x33) {
					byte[] data = (byte[]) items.e(i);

					// The key_share body holds just the selected group as a 16-bit big-endian
					// value. Example: bytes 00 1D give 0x1D.
					groupId = (int) (data[0] & 0xFF);
					groupId <<= 8;
					groupId |= (int) (data[1] & 0xFF);

					break;
				}

				i++;
			}

			if (groupId == 0) {
				ThrowAlert(0x32, "Cannot find group id in HELLO_RETRY_REQUEST");
			}

			bool found = false;

			// The group must be one of the fixed TLS 1.3 names; the configured lists are not
			// consulted here.
			string[] groupNames = TextUtil.y("ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192", ",", true, false);

			i = 0;

			while (i < groupNames.Length) {
				string groupName = groupNames[i];

				int id = TlsUtilities.GetGroupId(groupName);

				if (id == groupId) {
					found = true;

					break;
				}

				i++;
			}

			if (found == false) {
				ThrowAlert(0x32, "Cannot find a matching group id in HELLO_RETRY_REQUEST, the selected groupid is: " + groupId);
			}

			// HashKind carries the selected group to BuildClientHelloExtensions, which then makes
			// a share only for it.
			pendingContext.HashKind = groupId;

			SendClientHello();

		}

		// Send back server hello
		private void ProcessClientHello(PacketBuffer message, int length) {
			// Server side. Parses the ClientHello, chooses version, suite, signature scheme and
			// group, and sends the server flight, or a HelloRetryRequest when no client key share
			// fits.
			FireStatus("ClientHello message received");

			if (state == 10 && IsSendRenegotiationInfo() == false) {
				FireStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
				SendAlert(1, 100);
				return;
			}

			// Only accepted while waiting for the first hello (state 2) or after a finished
			// handshake (state 10, renegotiation).
			if (!(state == 10 || state == 2)) {
				ThrowUnexpectedMessage("ClientHello");
			}

			FireStatus(FormatEnabledVersions());

			// On the second hello after a HelloRetryRequest the existing context, with its
			// transcript position, is kept.
			if (isTls13 && pendingContext != null && pendingContext.IsResumed) {
				// could be HRR
			} else {
				pendingContext = CreateContext();
			}


			short version = message.ReadInt16();
			// The client's offered version is kept in Sequence; the RSA pre-master check compares
			// its first two bytes with it.
			pendingContext.Sequence = version;

			// Override client version
			version = NegotiateVersion(version);
			// Negotiated TLS version
			pendingContext.Version = version;

			// Get Client random
			pendingContext.Secret = message.ReadBytes(32);

			// Get client SessionID
			byte[] sessionId = message.ReadBytes(message.ReadByte());

			// Check previously saved sessions with SessionID
			SessionEntry session = LookupSession(sessionId);

			// The session is found by the client's session id in the server cache; it is only used
			// later, by SendServerFlight.
			if (session != null)
				FireStatus("Resuming previous SSL session.");

			// Suite list length is in bytes, two per suite.
			int suiteCount = message.ReadInt16() / 2;
			int[] suites = new int[suiteCount];

			for (int i = 0; i < suiteCount; i++) {
				suites[i] = message.ReadInt16() & 0xFFFF;
			}

			FireStatus(FormatCipherSuites(suites));

			// Get supported compression methods
			byte[] compressionMethods = message.ReadBytes(message.ReadByte());

			// 0 -- NO COMPRESSION
			int compression = -1;

			for (int i = 0; i < compressionMethods.Length; i++) {
				if (compressionMethods[i] == 0) {
					// Supported no compression
					compression = compressionMethods[i];
					break;
				}
			}

			// A client that does not list null compression (0) gets a fatal alert 40.
			if (compression != 0) {
				SendAlert(2, 40);
				throw new ErrorCodeException(0x116, "Could not agree on a compression method");
			}

			// Get extensions
			ObjectList extensionTypes = new ObjectList();
			ObjectList extensionData = new ObjectList();
			int remaining = message.GetRemaining();

			// Extensions are optional; when present they must fill the rest of the message
			// exactly.
			if (remaining > 0) {
				int read = ReadTypedList(message, 2, 2, 2, extensionTypes, extensionData);

				if (read != remaining) {
					ThrowAlert(0x32, "Invalid Extensions.");
				}
			}

			//---------------Extensions
			ObjectList keyShareGroupIds = new ObjectList();
			ObjectList keyShareKeys = new ObjectList();
			ObjectList tls13Groups = new ObjectList();
			ObjectList ecGroups = new ObjectList();

			ObjectList peerSchemes = new ObjectList();

			//Search all the extensions
			for (int i = 0; i < extensionTypes.Y(); i++) {
				int type = (int) extensionTypes.e(i);

				byte[] data = (byte[]) extensionData.e(i);

				switch (type) {
					case 0x00:
						// server_name
						break;

					// Client groups are kept in the client's order, once filtered by the TLS 1.3
					// list and once by the pre-1.3 EC list, so client preference decides later
					// choices.
					case 0x0A: {
						// supported_groups
						ObjectList groups = new ObjectList();
						int groupsSize = ReadIntList(new PacketBuffer(data), 2, 2, groups);

						if (groupsSize != data.Length) {
							ThrowAlert(0x32, "Invalid EXT_SUPPORTED_GROUPS");
						}

						string[] tls13Names = TextUtil.y(this.keyShareGroups, ",", true, false);
						string[] ecNames = TextUtil.y(supportedGroups, ",", true, false);

						for (int j = 0; j < groups.Y(); j++) {
							int groupId = (int) groups.e(j);

							for (int n = 0; n < tls13Names.Length; n++) {
								if (TlsUtilities.GetGroupId(tls13Names[n]) == groupId) {
									tls13Groups.Add((int) groupId);
									break;
								}
							}

							for (int n = 0; n < ecNames.Length; n++) {
								if (TlsUtilities.GetGroupId(ecNames[n]) == groupId) {
									ecGroups.Add((int) groupId);
									break;
								}
							}
						}

						break;
					}

					case 0x0D: {
						// signature_algorithms
						int schemesSize = ReadIntList(new PacketBuffer(data), 2, 2, peerSchemes);

						if (schemesSize != data.Length) {
							ThrowAlert(0x32, "Invalid EXT_SIG_ALG");
						}

						break;
					}

					// The first listed version that is an enabled TLS 1.3 version or that
					// NegotiateVersion accepts wins; a rejected entry throws and the loop moves to
					// the next.
					case 0x2B: {
						// supported_versions
						ObjectList versions = new ObjectList();
						ReadIntList(new PacketBuffer(data), 1, 2, versions);

						for (int j = 0; j < versions.Y(); j++) {
							int offered = (int) versions.e(j);
							version = (short) (offered & 0xFFFF);
							try {
								if (!(ConnectionContext.IsTls13Version((int) version) && IsTls13Enabled())) {
									version = NegotiateVersion(version);
								}
								isTls13 = ConnectionContext.IsTls13Version((int) version);
								pendingContext.Version = version;
							} catch (Exception) {
								continue;
							}
							break;
						}

						break;
					}

					case 0x33: {
						// key_share
						PacketBuffer shares = new PacketBuffer(data);

						int sharesSize = ReadTypedList(shares, 2, 2, 2, keyShareGroupIds, keyShareKeys);

						if (sharesSize != data.Length) {
							ThrowAlert(0x32, "Invalid EXT_KEY_SHARE");
						}

						break;
					}

					// Only the layout is checked: a count byte followed by exactly that many mode
					// bytes.
					case 0x2D: {
						// psk_key_exchange_modes
						PacketBuffer modes = new PacketBuffer(data);

						int modeCount = modes.ReadByte();

						while (modeCount > 0) {
							modes.ReadByte();
							modeCount -= 1;
						}

						if (modes.GetRemaining() != 0) {
							ThrowAlert(0x32, "Invalid EXT_PSK_KEY_EXCHANGE_MODES");
						}
						break;
					}

					case 0x10:
						// application layer protocol negotiation is ignored by the server
						break;

					default:
						break;
				}
			}

			string suiteNames = "";
			string schemeNames = "";

			// Names are built only for the event; codes that look up as "Unknown..." and schemes
			// without a name are left out.
			for (int i = 0; i < suites.Length; i++) {
				string suiteName = CipherSuite.LookupName(suites[i]);
				if (suiteName.StartsWith("Unknown", StringComparison.Ordinal)) {
					continue;
				}
				if (suiteNames.Length > 0) suiteNames += ",";
				suiteNames += suiteName;
			}
			for (int i = 0; i < peerSchemes.Y(); i++) {
				string schemeName = TlsUtilities.GetSignatureSchemeName((int) peerSchemes.e(i));
				if (schemeName.Equals("" + (int) peerSchemes.e(i))) {
					continue;
				}
				if (schemeNames.Length > 0) schemeNames += ",";
				schemeNames += schemeName;
			}

			string storeKey = TextUtil.kc(localCertificate.GetKeyBytes());
			int[] storeTypes = new int[] { localCertificate.GetStoreType() };
			string[] stores = new string[] { storeKey };
			string[] passwords = new string[] { localCertificate.GetStorePassword() };
			string[] subjects = new string[] { localCertificate.GetName() };
			this.FireConnectionRequest(suiteNames, schemeNames, storeTypes, stores, passwords, subjects);


			// The certificate is replaced only when all three returned strings are set and
			// something differs from the current record.
			if (stores[0] != null && passwords[0] != null && subjects[0] != null
					&& (storeTypes[0] != localCertificate.GetStoreType() || !stores[0].Equals(storeKey)
					|| !passwords[0].Equals(localCertificate.GetStorePassword())
					|| !subjects[0].Equals(localCertificate.GetName())))
			{
				localCertificate = new CertificateRecord(storeTypes[0], stores[0], passwords[0], subjects[0]);
				pendingContext.LocalCertificate = localCertificate;
				FireStatus("The certificate is changed in the event SSLConnectionRequest.");
			}

			// Picks the first scheme in client order that the local certificate can produce; the
			// same value is stored as both local and peer scheme.
			int selectedScheme = 0;
			if (peerSchemes.Y() > 0) {
				ObjectList usableSchemes = GetUsableSignatureSchemes(localCertificate, signatureSchemes);
				for (int i = 0; i < peerSchemes.Y(); i++) {
					int scheme = (int) peerSchemes.e(i);
					for (int j = 0; j < usableSchemes.Y(); ++j) {
						if (scheme == (int) usableSchemes.e(j)) {
							pendingContext.LocalSignatureScheme = scheme;
							selectedScheme = scheme;
							break;
						}
					}
					if (selectedScheme != 0) {
						pendingContext.PeerSignatureScheme = selectedScheme;
						break;
					}
				}
				if (debugEnabled) {
					LogDebug("Selected Tls13_PeerSignatureScheme:" + TlsUtilities.GetSignatureSchemeName(pendingContext.LocalSignatureScheme));
					LogDebug("Selected Tls13_OurSignatureScheme:" + TlsUtilities.GetSignatureSchemeName(pendingContext.PeerSignatureScheme));
				}
			}

			// With only TLS 1.3 enabled, a client that did not negotiate it is refused.
			if (enabledProtocols == 12288 && !isTls13) {
				SendAlert(2, 40);
				throw new ErrorCodeException(0x116, "Could not agree on tls version. Only tls 1.3 is accepted.");
			}

			if (isTls13 && selectedScheme == 0) {
				ThrowAlert(40, "Cannot find a matching signature scheme.");
			}

			CipherSuite suite = CipherSuite.SelectSuites(suites, localCertificate, isTls13 ? tls13Groups : ecGroups, expectedHostName, requestClientCert, allowWeakDh, isTls13, GetHighestVersion());

			if (suite == null) {
				SendAlert(2, 40);
				throw new ErrorCodeException(0x116, "Could not agree on a cipher suite");
			}

			FireStatus(FormatSelectedVersion(version));

			FireStatus("Selected Cipher Suite: " + suite);

			// When TLS 1.3 is enabled but an older version was chosen, a downgrade marker goes
			// into the last bytes of the server random (0x0303 gets one marker, 0x0302 the other);
			// older versions get none.
			if (IsTls13Enabled() && !ConnectionContext.IsTls13Version((int) version) && !isTls13) {
				byte[] marker = null;
				if (version == 0x0303) {
					marker = TlsUtilities.DowngradeTls13Marker;
				} else if (version == 0x0302) {
					marker = TlsUtilities.DowngradeTls12Marker;
				}

				if (marker != null) {
					ArrayCopier.Y(marker, 0, pendingContext.CipherSuiteId, pendingContext.CipherSuiteId.Length - marker.Length, marker.Length);
				}
			}

			if (isTls13) {
				byte[] selectedKey = null;
				int selectedGroup = 0;

				if (tls13Groups.Y() == 0) {
					SendAlert(2, 40);
					throw new ErrorCodeException(0x116, "Could not agree on a group");
				}

				// The first client share, in client order, whose group is acceptable is used.
				for (int i = 0; i < keyShareKeys.Y(); i++) {
					int groupId = (int) keyShareGroupIds.e(i);
					for (int j = 0; j < tls13Groups.Y(); j++) {
						if ((int) tls13Groups.e(j) == groupId) {
							selectedKey = (byte[]) keyShareKeys.e(i);
							selectedGroup = groupId;
							break;
						}
					}
					if (selectedKey != null) {
						break;
					}
				}

				FireStatus("Selected Group: " + TlsUtilities.GetGroupName(selectedGroup));

				if (selectedKey == null) {
					// With acceptable groups but no usable share, and no retry yet, the server
					// asks for a share in the first acceptable group; after one retry it aborts.
					if (tls13Groups.Y() > 0 && !pendingContext.IsResumed) {
						// HelloRetryRequest
						pendingContext.ServerRandom = sessionId;

						pendingContext.ClientState.SetTransform(suite);
						pendingContext.ClientState.SetEpoch(0);

						// compute the client_hello hash
						pendingContext.LoadHashSelector();

						// The first ClientHello is replaced in the transcript by a synthetic
						// message: type 0xFE, two zero bytes, a one-byte length and the hash.
						// Example: a SHA-256 hash gives FE 00 00 20 and 32 bytes.
						byte[] helloHash = pendingContext.ComputeHandshakeHash(handshakeMessages.GetData());

						// replace the transcript with the message_hash
						handshakeMessages.Reset();

						handshakeMessages.WriteByteInt(0xFE);
						handshakeMessages.WriteBytes(new byte[2]);
						handshakeMessages.WriteByteInt(helloHash.Length);
						handshakeMessages.WriteBytes(helloHash);

						SendHelloRetryRequest(pendingContext, suite.GetCode(), (int) tls13Groups.e(0));

						return;

					}

					// none of the client key shares matches the policy settings.
					ThrowAlert(50, "Invalid key share for DHE group.");
				}

				KeyAgreement agreement;


				// EC groups use an ECDH agreement on that curve; the rest are configured as
				// finite-field groups.
				if (IsEcGroupId(selectedGroup)) {
					EcdhAgreement ecdh = (EcdhAgreement) KeyAgreement.CreateEcdhAgreement();

					ecdh.SetTlsCurve(selectedGroup, true);
					ecdh.LoadCurveParams();
	
					agreement = ecdh;
				} else {
					agreement = KeyAgreement.CreateServerAgreement();
					agreement.ConfigureGroup(false, selectedGroup, true);
				}

				pendingContext.Session = agreement;

				LogBytes("selectedKeyShare", selectedKey);

				// The client's share becomes the remote public key; the shared secret is computed
				// in DeriveTls13HandshakeKeys.
				pendingContext.Session.SetRemotePublicBytes(selectedKey);
			} else {
				if (suite.UsesEcdh()) {
					int curveId;
					// Fixed-ECDH suites take their curve from the server certificate's key;
					// ephemeral ones take the first acceptable client group.
					if (suite.IsEcdhKeyExchange()) {
						curveId = EcdhAgreement.ToTlsCurveId(((CurveKeyPair) AsnKeyEncoder.ExtractEcdsaKey(localCertificate)).AlgorithmId);
					} else {
						if (ecGroups.Y() == 0) {
							SendAlert(2, 40);
							throw new ErrorCodeException(0x116, "Could not agree on a group");
						}

						curveId = (int) ecGroups.e(0);
					}

					FireStatus("Selected Group: " + TlsUtilities.GetGroupName(curveId));
					EcdhAgreement agreement;
					agreement = (EcdhAgreement) KeyAgreement.CreateEcdhAgreement();
					agreement.SetTlsCurve(curveId, false);

					pendingContext.Session = agreement;
				}
			}

			// A full pre-1.3 handshake gets a fresh 32-byte session id; resumption and TLS 1.3
			// echo the client's.
			if (!isTls13 && session == null) {
				sessionId = GenerateSessionId();
			}

			pendingContext.ServerRandom = sessionId;

			pendingContext.ClientState.SetTransform(suite);
			pendingContext.ClientState.SetEpoch(0);

			pendingContext.ServerState.SetTransform(suite);
			pendingContext.ServerState.SetEpoch(0);

			// The hash choice depends on the chosen suite, so it is loaded after both transforms
			// are set.
			pendingContext.LoadHashSelector();

			SendServerFlight(session);
		}

		
		/// <summary>
		/// Maps configured scheme names to ids and keeps, in configured order, those the
		/// certificate's key algorithm can sign with. RSA keys keep the PKCS#1 and PSS SHA-2
		/// schemes; EC keys keep one scheme per curve id. A null certificate or any other algorithm
		/// yields an empty list.
		/// </summary>
		private static ObjectList GetUsableSignatureSchemes(CertificateRecord certificate, string schemeList) {
			string[] names = TextUtil.y(schemeList, ",", true, false);

			int[] schemes = new int[names.Length];

			for (int i = 0; i < names.Length; i++) {
				schemes[i] = TlsUtilities.GetSignatureSchemeId(names[i]);
			}

			ObjectList usable = new ObjectList();

			int keyAlgorithm = 0;

			if (certificate != null) {
				keyAlgorithm = certificate.GetKeyAlgorithm();
			}

			switch (keyAlgorithm) {
				case 1:
					for (int i = 0; i < schemes.Length; i++) {
						int scheme = schemes[i];

						switch (scheme) {
							case 0x401:
							case 0x501:
							case 0x601:
							case 0x804:
							case 0x805:
							case 0x806:
								usable.Add((int) scheme);
								break;
						}
					}
					break;
				case 3:
					int algorithmId = ((CurveKeyPair) AsnKeyEncoder.ExtractEcdsaKey(certificate)).AlgorithmId;

					for (int i = 0; i < schemes.Length; i++) {
						int scheme = schemes[i];
						if (algorithmId == 0 && scheme == 0x403) {
							usable.Add((int) scheme);
						} else if (algorithmId == 1 && scheme == 0x503) {
							usable.Add((int) scheme);
						} else if (algorithmId == 2 && scheme == 0x603) {
							usable.Add((int) scheme);
						}
					}
					break;
				case 4:
					algorithmId = ((CurveKeyPair) AsnKeyEncoder.ExtractEdKey(certificate)).AlgorithmId;

					for (int i = 0; i < schemes.Length; i++) {
						int scheme = schemes[i];
						if (algorithmId == 3 && scheme == 0x807) {
							usable.Add((int) scheme);
						} else if (algorithmId == 4 && scheme == 0x808) {
							usable.Add((int) scheme);
						}
					}
					break;
			}

			return usable;
		}

		private void SendHelloRetryRequest(ConnectionContext context, int suiteCode, int groupId) {
			PacketBuffer message = null;

			// A HelloRetryRequest is sent as a ServerHello with legacy version 0x0303 and
			// TlsUtilities.EmptyBytes in place of the random, which is how ProcessServerHello
			// tells it apart.
			message = CreateHandshakeMessage(2);
			message.WriteUInt16(0x0303);
			message.WriteBytes(TlsUtilities.EmptyBytes);
			message.WriteByteInt(context.ServerRandom.Length);
			message.WriteBytes(context.ServerRandom);
			message.WriteUInt16(suiteCode);
			// The epoch value is written in the compression-method position.
			message.WriteByteInt(context.ClientState.GetEpoch());

			PacketBuffer extensions = new PacketBuffer();

			// key_share
			extensions.WriteUInt16(0x33);
			// The key_share body here is only the group id, two bytes.
			extensions.WriteUInt16(2);
			extensions.WriteUInt16(groupId);

			// supported_versions
			extensions.WriteUInt16(0x2b);
			extensions.WriteUInt16(2);
			extensions.WriteInt16(context.Version);

			message.WriteUInt16(extensions.GetValidLength());
			message.WriteBytes(extensions.ToArray());

			SendHandshakeMessage(message);

			FireStatus("HelloRetryRequest message sent");

			// Marks the retry so a second mismatch ends the handshake instead of retrying again.
			context.IsResumed = true;

		}

		private void ProcessSsl2ClientHello(PacketBuffer message) {
			FireStatus("ClientHello (SSL2) message received");

			// The SSL 2.0 hello carries the highest version the client wants; anything below SSL
			// 3.0 is refused.
			Int16 version = message.ReadInt16();
			if (version < 0x0300) {
				throw new ErrorCodeException(0x116, "SSL2 not supported");
			}

			pendingContext = CreateContext();

			pendingContext.Sequence = version;

			// Override client version
			version = NegotiateVersion(version);
			// Negotiated TLS version
			pendingContext.Version = version;

			// Get ciphersuite length
			int suiteCount = message.ReadInt16() / 3;

			// Get SessionID length
			int sessionIdLength = message.ReadInt16();

			// Get challenge length
			int challengeLength = message.ReadInt16();

			int[] suites = new int[suiteCount];

			// SSL 2.0 cipher specs are three bytes each.
			for (int i = 0; i < suiteCount; i++) {
				suites[i] = (int) message.ReadInt24();
			}

			FireStatus(FormatCipherSuites(suites));

			CipherSuite suite = CipherSuite.SelectSuites(suites, localCertificate, null, expectedHostName, requestClientCert, allowWeakDh, false, GetHighestVersion());

			if (suite == null) {
				SendAlert(2, 40);
				throw new ErrorCodeException(0x116, "Could not agree on a cipher suite");
			}

			FireStatus(FormatSelectedVersion(version));

			FireStatus("Selected Cipher Suite: " + suite);

			// The client's session id is read past but replaced, so an SSL 2.0 hello never
			// resumes.
			byte[] sessionId = message.ReadBytes(sessionIdLength);
			
			// Sessions are not resumed on SSL 2.0
			sessionId = GenerateSessionId();

			// Challenge
			byte[] challenge = message.ReadBytes(challengeLength);

			if (challengeLength < 16) {
				throw new ErrorCodeException(0x116, "SSL2 ClientHello challenge too short");
			}

			// The challenge becomes the 32-byte client random: short challenges are right-aligned
			// after zeros, long ones keep their last 32 bytes. Example: a 16-byte challenge gives
			// 16 zero bytes then the challenge.
			if (challengeLength >= 16 && challengeLength < 32) {
				// We need to pad the random value to 32 bytes for TLS

				byte[] random = new byte[32];

				ArrayCopier.Y(challenge, 0, random, random.Length - challengeLength, challengeLength);

				challenge = random;

			} else if (challengeLength > 32) {
				// Only use the low order 32 bytes
				byte[] random = new byte[32];

				ArrayCopier.Y(challenge, challenge.Length - random.Length, random, 0, random.Length);

				challenge = random;
			}

			pendingContext.ServerRandom = sessionId;
			pendingContext.Secret = challenge;

			pendingContext.ClientState.SetTransform(suite);
			pendingContext.ServerState.SetTransform(suite);

			pendingContext.ClientState.SetEpoch(0);
			pendingContext.ServerState.SetEpoch(0);

			pendingContext.LoadHashSelector();

			SendServerFlight(null);
		}

		/// <summary>
		/// Sends EncryptedExtensions with an empty extension list.
		/// </summary>
		private void SendEncryptedExtensions(ConnectionContext context) {
			PacketBuffer message = CreateHandshakeMessage(8);
			
			PacketBuffer extensions = new PacketBuffer();
			message.WriteUInt16(extensions.GetValidLength());
			message.WriteBytes(extensions.ToArray());
			SendHandshakeMessage(message);
			FireStatus("Encrypted Extensions message sent");
		}

		// Send ServerHello and the rest of the server flight
		private void SendServerFlight(SessionEntry session) {
			// TLS 1.3 flight order is ServerHello, key derivation, then EncryptedExtensions onward
			// under handshake keys; ServerHello is already in the transcript when the handshake
			// keys are hashed from it.
			this.SendServerHello(pendingContext);

			if (isTls13) {
				// tls1.3
				DeriveTls13HandshakeKeys();

				SendEncryptedExtensions(pendingContext);

				if (requestClientCert && !pendingContext.ClientState.Transform.IsAnonymousKeyExchange()) {
					SendTls13CertificateRequest();
				}

				SendCertificate();
				SendCertificateVerify();

				SendFinished(pendingContext);

				// Application secrets need the transcript through our Finished, so they are
				// derived after it is sent.
				this.DeriveTls13TrafficKeys(true);

				// State 3 waits for the client certificate; state 8 waits for the client Finished.
				state = (requestClientCert && !pendingContext.ClientState.Transform.IsAnonymousKeyExchange()) ? 3 : 8;
				return;
			}

			// ssl3/tls1.0/tls1.1/tls1.2
			state = 8;

			if (activeContext == null) {
				activeContext = CreateContext();
			}

			// Resumption skips certificates and key exchange: the cached master secret gives the
			// key block, and ChangeCipherSpec and Finished follow at once.
			if (session != null) {
				// Resuming a previous session - We don't send certificates or key exchange
				pendingContext.SessionIdentifier = session.GetMasterSecret();

				isResumedSession = true;

				DeriveKeyBlock(pendingContext);
				SendChangeCipherSpec();
				SendFinished(pendingContext);
			} else {
				// The full flight is buffered and flushed in finally, so records already built
				// still go out if a later step throws.
				BeginBuffering();

				try {
					// No certificate is sent without a local certificate or for anonymous key
					// exchange.
					if (((localCertificate != null) && !(pendingContext.ClientState.Transform.IsAnonymousKeyExchange()))) {
						// we do send certificate
						SendCertificate();
					}

					SendServerKeyExchange();

					if (requestClientCert && !pendingContext.ClientState.Transform.IsAnonymousKeyExchange()) {
						// ask client certificates
						SendCertificateRequest();
					}
					SendServerHelloDone();
				} finally {
					FlushBuffered();
				}
			}
		}


		//-------------------------TLS 1.3 starts
		//Derive secret keys and ivs
		private void DeriveTls13HandshakeKeys() {
			// Derives the TLS 1.3 handshake secrets, record keys and finished keys, then makes
			// them active. No pre-shared key is set here, so the PSK input is a string of zeros as
			// long as the hash.
			pendingContext.Identifier = null;

			// The ECDHE or FFDHE shared secret from the key share is the input to the handshake
			// secret.
			pendingContext.Session.ComputeSharedSecret();
			byte[] sharedSecret = pendingContext.Session.GetPaddedSharedSecret();
			LogBytes("dhSecret", sharedSecret);

			pendingContext.LoadHashSelector();
			CipherSuite suite = pendingContext.ClientState.Transform;

			// calculate hash size
			byte[] zeros = new byte[suite.MacLength()];

			if (pendingContext.Identifier == null) {
				pendingContext.Identifier = zeros;
			}
			LogBytes("PSK", pendingContext.Identifier);

			byte[] earlySecret = CipherSuite.ComputeHmac(suite.GetHashId(), pendingContext.Identifier, zeros);
			LogBytes("Tls13_EarlySecret", earlySecret);
			byte[] emptyHash = CryptoUtil.CreateHashAlgorithm(suite.GetHashName()).ComputeHash(SecurityProviderBase.EmptyBytes);
			LogBytes("h0", emptyHash);
			byte[] preHandshakeSecret = CipherSuite.ComputeTlsHash(suite.GetHashId(), earlySecret, TlsUtilities.DerivedLabel, emptyHash, TlsUtilities.EmptyLabel);
			LogBytes("preHandshakeSecret", preHandshakeSecret);
			byte[] handshakeSecret = CipherSuite.ComputeHmac(suite.GetHashId(), preHandshakeSecret, sharedSecret);
			LogBytes("Tls13_HandshakeSecret", handshakeSecret);

			if (debugEnabled) LogBytes("h2 bytes:", handshakeMessages.ToArray());
			// Hash of the transcript through ServerHello, the context for both handshake traffic
			// secrets.
			byte[] helloHash = pendingContext.ComputeHandshakeHash(handshakeMessages.ToArray());
			LogBytes("h2", helloHash);

			clientHandshakeTrafficSecret = CipherSuite.ComputeTlsHash(suite.GetHashId(), handshakeSecret, TlsUtilities.ClientHandshakeTrafficLabel, helloHash, TlsUtilities.EmptyLabel);
			LogBytes("Tls13_ClientHandshakeTrafficSecret", clientHandshakeTrafficSecret);
			serverHandshakeTrafficSecret = CipherSuite.ComputeTlsHash(suite.GetHashId(), handshakeSecret, TlsUtilities.ServerHandshakeTrafficLabel, helloHash, TlsUtilities.EmptyLabel);
			LogBytes("Tls13_ServerHandshakeTrafficSecret", serverHandshakeTrafficSecret);

			byte[] clientKey = CipherSuite.ComputeSecret(suite.GetHashId(), clientHandshakeTrafficSecret, TextUtil.kH("key"), SecurityProviderBase.EmptyBytes, suite.KeyLength(), TlsUtilities.EmptyLabel);
			LogBytes("Tls13_ClientHandshakeKey", clientKey);
			byte[] clientIv = CipherSuite.ComputeSecret(suite.GetHashId(), clientHandshakeTrafficSecret, TextUtil.kH("iv"), SecurityProviderBase.EmptyBytes, suite.RecordIvLength(), TlsUtilities.EmptyLabel);
			LogBytes("Tls13_ClientHandshakeIV", clientIv);

			byte[] serverKey = CipherSuite.ComputeSecret(suite.GetHashId(), serverHandshakeTrafficSecret, TextUtil.kH("key"), SecurityProviderBase.EmptyBytes, suite.KeyLength(), TlsUtilities.EmptyLabel);
			LogBytes("Tls13_ServerHandshakeKey", serverKey);
			byte[] serverIv = CipherSuite.ComputeSecret(suite.GetHashId(), serverHandshakeTrafficSecret, TextUtil.kH("iv"), SecurityProviderBase.EmptyBytes, suite.RecordIvLength(), TlsUtilities.EmptyLabel);
			LogBytes("Tls13_ServerHandshakeIV", serverIv);

			byte[] derivedSecret = CipherSuite.ComputeTlsHash(suite.GetHashId(), handshakeSecret, TlsUtilities.DerivedLabel, emptyHash, TlsUtilities.EmptyLabel);
			// The master secret is extracted from the derived secret and a zero input;
			// DeriveTls13TrafficKeys and Finished use it later.
			pendingContext.SessionIdentifier = CipherSuite.ComputeHmac(suite.GetHashId(), derivedSecret, zeros);
			LogBytes("MasterSecret", pendingContext.SessionIdentifier);

			pendingContext.SetWriteKeys(clientKey, clientIv);
			pendingContext.SetReadKeys(serverKey, serverIv);

			byte[] clientFinishedKey = CipherSuite.ComputeSecret(suite.GetHashId(), clientHandshakeTrafficSecret, TlsUtilities.FinishedLabel, SecurityProviderBase.EmptyBytes, suite.MacLength(), TlsUtilities.EmptyLabel);
			LogBytes("client_finished_key", clientFinishedKey);
			byte[] serverFinishedKey = CipherSuite.ComputeSecret(suite.GetHashId(), serverHandshakeTrafficSecret, TlsUtilities.FinishedLabel, SecurityProviderBase.EmptyBytes, suite.MacLength(), TlsUtilities.EmptyLabel);
			LogBytes("server_finished_key", serverFinishedKey);

			// Finished keys are the hash length long and feed ComputeFinishedData.
			pendingContext.SetMacKeys(clientFinishedKey, serverFinishedKey);

			pendingContext.SetSequenceKeys(clientIv, serverIv);

			pendingContext.ClientState.ResetSequence();
			pendingContext.ServerState.ResetSequence();

			// Making these keys active here is what encrypts the records that follow ServerHello.
			if (activeContext == null)
				activeContext = pendingContext;
			else
				activeContext.CopyFrom(pendingContext);

		}
		//-------------------------TLS 1.3 ends


		//-------------TLS1.2 (and older versions) starts
		// Process ServerHello received from server
		private void ProcessServerHello(PacketBuffer message, int length) {
			// Client side. Checks the version and suite against what was offered, then either
			// derives TLS 1.3 handshake keys, handles a HelloRetryRequest, or prepares the pre-1.3
			// handshake or resumption.
			bool helloRetry = false;
			FireStatus("ServerHello message received");

			// ServerHello is only valid in state 0, right after sending ClientHello.
			if (state != 0) {
				ThrowUnexpectedMessage("ServerHello");
			}

			Int16 version = message.ReadInt16();

			// Check Version
			if (IsVersionEnabled(version) == false) {
				throw new ErrorCodeException(0x114, "Error during handshake: The client and server cannot communicate, because they do not possess a common algorithm.");
			}

			length = length - 2;
			// CipherSuiteId holds the server random.
			pendingContext.CipherSuiteId = message.ReadBytes(32);
			LogBytes("ServerRandom", pendingContext.CipherSuiteId);

			// A random equal to the HelloRetryRequest value marks a retry; only one is allowed.
			if (TextUtil.O(pendingContext.CipherSuiteId, TlsUtilities.EmptyBytes)) {
				if (pendingContext.IsResumed) {
					ThrowAlert(0xA, "HELLO_RETRY_REQUEST can only be sent once.");
				}

				helloRetry = true;
	
				pendingContext.IsResumed = true;
			}

			length = length - 32;

			pendingContext.Version = version;

			// TLS 1.3 servers send 0x0303 and the real version in supported_versions, which is
			// peeked without moving the read position.
			if (version == 0x0303) {
				// Check for TLS1.3 supported version
				int[] selected = new int[1] {version};

				if (TryReadSupportedVersion(message, selected)) {
					version = (short) (selected[0] & 0xFFFF);

					pendingContext.Version = version;
				}
			}

			isTls13 = ConnectionContext.IsTls13Version((int) version);
			if (isTls13) {
				bool offered = false;

				for (int i = 0; i < offeredVersions.Y(); i++) {
					if (version == (int) offeredVersions.e(i)) {
						offered = true;

						break;
					}
				}

				if (!offered) {
					this.ThrowAlert(0x46, "Invalid version.");
				}
				FireStatus(FormatSelectedVersion(version));

				// ServerRandom holds the echoed legacy session id.
				pendingContext.ServerRandom = message.ReadBytes(message.ReadByte());

				length = length - (pendingContext.ServerRandom.Length + 1);

				Int16 suiteCode = message.ReadInt16();

				length = length - 2;

				bool suiteOffered = false;

				int n = 0;
				while (n < offeredCipherSuites.Length) {
					if (suiteCode == (int) offeredCipherSuites[n]) {
						suiteOffered = true;

						break;
					}

					n++;
				}

				if (!suiteOffered) {
					this.ThrowAlert(0x2F, "Cipher suite invalid.");
				}

				FireStatus("Selected cipher suite: " + CipherSuite.LookupName(suiteCode));

				pendingContext.ClientState.CreateTransform(suiteCode);
				pendingContext.ServerState.CreateTransform(suiteCode);

				byte compression = message.ReadByte();

				length--;

				// The compression byte is stored through SetEpoch on both states.
				pendingContext.ClientState.SetEpoch(compression);
				pendingContext.ServerState.SetEpoch(compression);

				if (length > 0) {
					int extensionsLength = message.ReadInt16();
					short groupId = 0;
					short keyLength = 0;
					byte[] groupKey = null;
					// Each pass consumes one extension and subtracts its 4-byte header plus body
					// from the remaining length.
					while (extensionsLength > 0) {
						int type = message.ReadInt16();
						int size = message.ReadInt16();

						switch (type) {
							case 0x33:
								// EXT_KEY_SHARE

								if (helloRetry) {
									// In a retry the key_share carries only the group the server
									// wants.
									bool found = false;
									int selectedGroup = message.ReadInt16();
							
									string[] groupNames = TextUtil.y("ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192", ",", true, false);

									for (int i = 0; i < groupNames.Length; i++) {
										if (selectedGroup == TlsUtilities.GetGroupId(groupNames[i])) {
											found = true;

											break;
										}
									}

									if (found == false) {
										ThrowAlert(50, "Cannot find a matching group id in HELLO_RETRY_REQUEST, the selected groupid is: " + selectedGroup);
									}

									pendingContext.HashKind = selectedGroup;
								} else {
									// A second server share is refused because one has already
									// been matched.
									if (pendingContext.Session != null) {
										ThrowAlert(0x2F, "The server sent more than one server_share entry.");
									}

									groupId = message.ReadInt16();

									FireStatus("Selected Group: " + TlsUtilities.GetGroupName((int) groupId));

									keyLength = message.ReadInt16();
									groupKey = message.ReadBytes(keyLength);

									LogBytes("group_key", groupKey);

									// The agreement whose GetExponentSize equals the server group
									// holds the private key made for that share.
									for (int i = 0; i < keyShareAgreements.Y(); i++) {
										KeyAgreement agreement = (KeyAgreement) keyShareAgreements.e(i);

										if (agreement.GetExponentSize() == groupId) {
											pendingContext.Session = agreement;

											break;
										}
									}

									if (pendingContext.Session == null) {
										ThrowAlert(0x2F, "No matching group found.");
									}
								}
								break;
							case 0x29:
								// EXT_PRE_SHARED_KEY
								message.ReadInt16();
								ThrowAlert(0x2F, "Unsupported EXT_PRE_SHARED_KEY.");
								break;
							case 0x2C:
								// EXT_COOKIE
								pendingContext.Cookie = message.ReadBytes(message.ReadInt16());
								break;
						default :
								message.ReadBytes(size);
								break;
						}

						extensionsLength -= 4 + size;
					}
					// A normal ServerHello completes the key exchange and switches to handshake
					// keys; state 30 then waits for EncryptedExtensions.
					if (!helloRetry) {
						LogBytes("group_key", groupKey);
						pendingContext.Session.SetRemotePublicBytes(groupKey);
						DeriveTls13HandshakeKeys();
					}
				}

				// For a retry, the start of the transcript is hashed into a message_hash entry,
				// the retry bytes after it are kept, and a new ClientHello is sent.
				if (helloRetry) {
					pendingContext.ServerRandom = null;
					pendingContext.LoadHashSelector();
					byte[] messages = handshakeMessages.GetData();
					int helloEnd = messages.Length - (message.GetValidLength() - 4 - 1);
					byte[] helloHash = pendingContext.ComputeHandshakeHash(handshakeMessages.GetBytesAt(0, helloEnd));
					handshakeMessages.Reset();
					handshakeMessages.WriteByteInt(0xFE);
					handshakeMessages.WriteBytes(new byte[2]);
					handshakeMessages.WriteByteInt(helloHash.Length);
					handshakeMessages.WriteBytes(helloHash);
					handshakeMessages.WriteSegment(messages, helloEnd, messages.Length - helloEnd);

					SendClientHello();
				} else {
					state = 30;
				}
			} else {
				// When TLS 1.3 is enabled and an older version was chosen, the server random's
				// last bytes are compared from the end with the downgrade marker; a full match
				// aborts with alert 0x2F.
				if (IsTls13Enabled()) {
					byte[] marker = null;
					string attackMessage = "";
					if (version == 0x0303) {
						marker = TlsUtilities.DowngradeTls13Marker;
						attackMessage = "tls 1.2 downgrade attack detected.";
					} else {
						marker = TlsUtilities.DowngradeTls12Marker;
						attackMessage = "tls 1.1 downgrade attack detected.";
					}

					if (marker != null) {
						int offset = pendingContext.CipherSuiteId.Length - marker.Length;
						int i = marker.Length - 1;
						while (i >= 0) {
							if (marker[i] != pendingContext.CipherSuiteId[offset + i]) {
								break;
							}
							i--;
						}

						if (i < 0) {
							this.ThrowAlert(0x2F, attackMessage);
						}
					}
				}

				byte[] sessionId = message.ReadBytes(message.ReadByte());
				length -= sessionId.Length + 1;
				int suite = message.ReadInt16() & 0xFFFF;
				byte compressionMethod = message.ReadByte();
				length -= 3;

				bool suiteOffered = false;
				for (int n = 0; n < offeredCipherSuites.Length; n++) {
					if (suite == offeredCipherSuites[n]) {
						suiteOffered = true;
						break;
					}
				}

				if (!suiteOffered) {
					this.ThrowAlert(0x2F, "Cipher suite invalid.");
				}

				// ServerRandom stores the server's session id; it is matched against the cached
				// session below.
				pendingContext.ServerRandom = sessionId;
				pendingContext.ClientState.CreateTransform(suite);
				pendingContext.ClientState.SetEpoch(compressionMethod);
				pendingContext.ServerState.CreateTransform(suite);
				pendingContext.ServerState.SetEpoch(compressionMethod);
				pendingContext.LoadHashSelector();

				if (length > 0) {
					int extensionsLength = message.ReadInt16();
					ParseServerHelloExtensions(message, extensionsLength);
				}

				FireStatus(FormatSelectedVersion(pendingContext.Version));
				FireStatus("Selected " + pendingContext.ClientState.Transform + " cipher suite");

				state = 1;
				isResumedSession = false;

				// If the server echoes the cached session id, the handshake resumes: keys come
				// from the cached master secret and state 8 waits for the server Finished.
				if (resumableSession != null && sessionId.Length > 0) {
					if (resumableSession.MatchesSessionId(sessionId)) {
						state = 8;
						DeriveKeyBlock(pendingContext);

						if (activeContext == null)
							activeContext = pendingContext;
						else
							activeContext.CopyFrom(pendingContext);

						isResumedSession = true;
						FireStatus("Resuming previous SSL session.");
					}
				}
			}
		}

		// reads all unknown extensions which should not be considered as an error
		private void ParseServerHelloExtensions(PacketBuffer message, int length) {
			// Only ALPN is read; every other extension is skipped by its size.
			while (length > 0) {
				int type = message.ReadInt16();
				int size = message.ReadInt16();
				switch (type) {
					case 0x10:
						int listLength = message.ReadInt16();
						while (listLength > 0) {
							int protocolLength = message.ReadByte();
							if (negotiatedAlpn.Length > 0)
								negotiatedAlpn += ",";
							negotiatedAlpn = TextUtil.kV(message.ReadBytes(protocolLength));
							listLength -= protocolLength + 1;
						}
						break;
				default :
						message.ReadBytes(size);
						break;
				}

				length -= 4 + size;
			}
		}

		/// <summary>
		/// Looks ahead for supported_versions (0x2b) after the random. Any parse error means not
		/// found, and the read position is restored in every case.
		/// </summary>
		private bool TryReadSupportedVersion(PacketBuffer message, int[] version) {
			int position = message.GetPosition();

			try {
				message.ReadBytes(message.ReadByte());
				message.ReadInt16();
				message.ReadByte();
				
				if (message.GetRemaining() > 2) {
					int extensionsLength = message.ReadInt16();

					int end = extensionsLength + message.GetPosition();
					while (message.GetPosition() < end) {
						short type = message.ReadInt16();
						int size = message.ReadInt16();

						if (type == 0x2b) {
							// tls1.3
							version[0] = message.ReadInt16();
							return true;
						}

						message.ReadBytes(size);
					}
				}

				return false;
			} catch (Exception) {
				return false;
			} finally {
				// reset to the stored position
				message.SetPosition(position);
			}
		}
		// Store the peer certificate and validate it
		private void ProcessCertificate(PacketBuffer message, int length) {
			FireStatus("Certificate message received");

			// TLS 1.3 accepts Certificate in state 3 or 31; earlier versions expect state 1 on the
			// client and state 3 on the server.
			if (isTls13) {
				if (state != 3 && state != 31) {
					ThrowUnexpectedMessage("Certificate");
				}
			} else {
				if ((isClient && state != 1) || (!isClient && state != 3)) {
					ThrowUnexpectedMessage("Certificate");
				}
			}

			if (isTls13) {
				// TLS 1.3 puts a request context before the list; it is read past and not checked.
				int contextLength = message.ReadByte();
				message.ReadBytes(contextLength);
			}

			ObjectList certificates = new ObjectList();

			int listLength = message.ReadInt24();

			int read = 0;
			while (read < listLength) {
				int certificateLength = message.ReadInt24();
				read += 3;

				// Zero-length entries add only their 3-byte length and are skipped.
				if (certificateLength > 0) {
					byte[] certificate = message.ReadBytes(certificateLength);

					certificates.Add((byte[]) certificate);

					read += certificateLength;

					// Each TLS 1.3 entry has its own extension block, which must match its
					// declared length.
					if (isTls13) {
						int extensionsLength = message.ReadInt16();
						read += 2;

						if (extensionsLength > 0) {
							ObjectList types = new ObjectList();
							ObjectList items = new ObjectList();

							int extensionsRead = ReadTypedList(message, 2, 2, 2, types, items);
							read += extensionsRead;

							if (extensionsLength != extensionsRead) {
								ThrowAlert(0x32, "Invalid contentLen");
							}
						}
					}
				}
			}

			// The first certificate is the peer's own; the rest go to chain validation only.
			if (certificates.Y() > 0) {
				pendingContext.PeerCertificate = new CertificateRecord((byte[]) certificates.e(0));
			}

			if (pendingContext.PeerCertificate == null) {
				if (!isClient && requestClientCert) {
					throw new ErrorCodeException(0x114, "Client did not send any certificates and SSLAuthenticateClients is true");
				}
			}

			ValidateCertificate(pendingContext.PeerCertificate, certificates);

			// Fixed-ECDH key exchange ids 13 and 14 take the key agreement curve from the peer
			// certificate's EC key.
			if (pendingContext.ClientState.Transform.KeyExchangeId() == 13 || pendingContext.ClientState.Transform.KeyExchangeId() == 14) {
				EcdhAgreement agreement = (EcdhAgreement) KeyAgreement.CreateEcdhAgreement();

				CurveKeyPair key = (CurveKeyPair) AsnKeyEncoder.ExtractEcdsaKey(pendingContext.PeerCertificate);
				agreement.SetCurve(key);
				pendingContext.Session = agreement;
			}
			// State 4 lets CertificateVerify or ClientKeyExchange follow; a pre-1.3 client stays
			// in state 1 for ServerKeyExchange.
			if (!(isClient && !isTls13)) {
				state = 4;
			}
		}

		private void ProcessCertificateVerify(PacketBuffer message, int length) {
			FireStatus("CertificateVerify message received");

			// Only valid after a Certificate moved the state to 4.
			if (state != 4) {
				ThrowUnexpectedMessage("CertificateVerify");
			}

			string hashName = "";

			// TLS 1.2 and 1.3 prefix the signature with a scheme: 1.3 keeps it for verification,
			// 1.2 uses its high byte to pick the hash.
			if (pendingContext.IsTls12() || pendingContext.IsTls13()) {
				int scheme = message.ReadInt16();

				if (pendingContext.IsTls13()) {
					pendingContext.LocalSignatureScheme = scheme;
				} else {
					hashName = GetHashAlgorithmName(scheme);
				}
				if (debugEnabled) this.LogDebug("CertificateVerify SignatureScheme:" + TlsUtilities.GetSignatureSchemeName(scheme));
			}

			byte[] signature = message.ReadBytes(message.ReadInt16());

			LogBytes("signature", signature);

			byte[] messages = GetHandshakeMessages();
			LogBytes("data for h2 : hsMessages", messages);

			bool isRsa = pendingContext.PeerCertificate.GetKeyAlgorithm() == 1;

			// With no scheme given, RSA uses MD5SHA1 and other keys SHA1, raised to SHA256 or
			// SHA384 for RSA when HashSelector is 1 or 2.
			if (hashName.Length == 0) {
				hashName = isRsa ? "MD5SHA1" : "SHA1";
				if (isRsa && pendingContext.HashSelector == 1) {
					hashName = "SHA256";
				}
				if (isRsa && pendingContext.HashSelector == 2) {
					hashName = "SHA384";
				}
			}

			byte[] toVerify = null;

			if (pendingContext.IsTls10()) {
				toVerify = ComputeSsl3Hash(null, pendingContext.SessionIdentifier, messages);
			} else {
				if (pendingContext.IsTls13()) {
					hashName = TlsUtilities.GetHashAlgorithmName(pendingContext.LocalSignatureScheme);

					// TLS 1.3 verifies over a context-bound hash of the transcript; other versions
					// hash the transcript directly.
					toVerify = pendingContext.ComputeCertificateVerifyHash(messages, false);
				} else {
					toVerify = CryptoUtil.CreateHmacAlgorithm(hashName).ComputeHash(messages);
				}

				LogBytes("toVerify", toVerify);
			}

			bool verified = pendingContext.VerifySignature(toVerify, signature, hashName);

			if (!verified) {
				FireStatus("Could not validate client certificate verify message");

				throw new ErrorCodeException(0x114, "Could not verify certificate verify signature");
			}

			// State 8 means only Finished or ClientKeyExchange remain acceptable.
			state = 8;
		}

		// Process server key Exchange message
		private void ProcessServerKeyExchange(PacketBuffer message, int length) {
			FireStatus("ServerKeyExchange message received");

			// ServerKeyExchange is expected only after the server certificate (state 1).
			if (state != 1) {
				ThrowUnexpectedMessage("ServerKeyExchange");
			}

			switch (pendingContext.ClientState.Transform.KeyExchangeId()) {
				case 1:
				case 2:
					ProcessServerRsaKeyExchange(message, length);
				break;
				case 11:
				case 12:
				case 15:
					ProcessServerEcdhKeyExchange(message, length);
				break;
				// Fixed-ECDH suites carry the key in the certificate, so a ServerKeyExchange for
				// them is refused.
				case 13:
				case 14:
					ThrowUnexpectedMessage("ServerKeyExchange");
				break;
			default :
					ProcessServerDhKeyExchange(message, length);
				break;
			}
		}


		private void ProcessTls13CertificateRequest(PacketBuffer message, int length) {
			FireStatus("CertificateRequest message received");

			// Only valid after EncryptedExtensions (state 31).
			if (state != 31) {
				ThrowUnexpectedMessage("CertificateRequest");
			}

			Byte contextLength = message.ReadByte();
			length--;
			// The request context is kept in Extensions so our Certificate message can echo it.
			pendingContext.Extensions = message.ReadBytes(contextLength);
			length -= contextLength;

			PacketBuffer extension = new PacketBuffer();
			message.ReadInt16();
			length -= 2;
			while (length > 0) {
				int type = message.ReadInt16();
				int size = message.ReadInt16();
				extension.SetBuffer(message.ReadBytes(size));

				length = length - 4 - size;
				if (length < 0) {
					ThrowAlert(40, "Failed to parse the extensions of CertificateRequest.");
					return;
				}

				switch (type) {
					case 0x0D: {
						if (size < 2) {
							ThrowAlert(40, "Invalid signature schemes: bad length.");
							return;
						}
						ObjectList peerSchemes = new ObjectList();
						ReadIntList(extension, 2, 2, peerSchemes);
						// Without a local certificate the schemes are not checked; an empty
						// Certificate will be sent.
						if (localCertificate == null) break;
						ObjectList usableSchemes = GetUsableSignatureSchemes(localCertificate, signatureSchemes);
						if (usableSchemes.Y() == 0) {
							ThrowAlert(40, "Invalid signature schemes: " + signatureSchemes);
						}
						int selected = 0;
						// The first server-offered scheme our certificate can produce becomes the
						// scheme for our CertificateVerify.
						for (int i = 0; i < peerSchemes.Y(); ++i) {
							int scheme = (int) peerSchemes.e(i);
							for (int j = 0; j < usableSchemes.Y(); ++j) {
								if (scheme == (int) usableSchemes.e(j))
								{
									selected = scheme;
									break;
								}
							}
							if (selected > 0) break;
						}
						if (selected == 0) {
							ThrowAlert(109, "No matching signature scheme.");
						}
						if (debugEnabled) this.LogDebug("Selected Tls13_OurSignatureScheme:" + TlsUtilities.GetSignatureSchemeName(selected));
						pendingContext.PeerSignatureScheme = selected;
					} break;
					default: {
						FireStatus("Unknown extention \"" + type + "\" in the CertificateRequest, ignore it.");
					} break;
				}
			}

			state = 3;
			// IsExtendedMasterSecret serves as the certificate-requested flag: it makes
			// ProcessHandshakeMessage and ProcessServerHelloDone send Certificate and
			// CertificateVerify.
			pendingContext.IsExtendedMasterSecret = true;
		}

		private void ProcessCertificateRequest(PacketBuffer message, int length) {
			FireStatus("CertificateRequest message received");

			if (state != 1) {
				ThrowUnexpectedMessage("CertificateRequest");
			}

			// Certificate types and CA names are read and discarded; any local certificate is
			// sent.
			int typeCount = (message.ReadByte() & 0xFF);

			int[] certificateTypes = new int[typeCount];

			for (int i = 0; i < typeCount; i++) {
				certificateTypes[i] = (int) message.ReadByte();
			}

			int namesLength = (int) message.ReadInt16();

			message.ReadBytes(namesLength);

			// Marks that the server asked for a certificate, so the client flight includes one.
			pendingContext.IsExtendedMasterSecret = true;
		}

		private void ProcessServerEcdhKeyExchange(PacketBuffer message, int length) {
			KeyAgreement agreement = KeyAgreement.CreateEcdhAgreement();
			// The signed parameters run from here to the end of the public key.
			int start = message.GetPosition();

			byte curveType = message.ReadByte();
			byte[] publicKey;

			// Only curve type 3, a named curve given by its group id, is supported.
			if (curveType == 3) {
				// NamedCurve
				int groupId = message.ReadInt16() & 0xFFFF;

				FireStatus("Selected Group: " + TlsUtilities.GetGroupName(groupId));

				publicKey = message.ReadBytes(message.ReadByte() & 0xFF);

				EcdhAgreement ecdh = (EcdhAgreement) agreement;
				ecdh.SetTlsCurve(groupId, false);
				ecdh.SetRemotePublicBytes(publicKey);
			} else {
				throw new ErrorCodeException("Unsupported curve type: " + curveType);
			}

			int end = message.GetPosition();

			int paramsLength = end - start;

			byte[] parameters = message.GetBytesAt(start, paramsLength);

			if (pendingContext.ClientState.Transform.IsAnonymousKeyExchange() == false) {
				bool isPss = false;
				String hashName;
				hashName = pendingContext.ClientState.Transform.IsRsaAuth() ? "MD5SHA1" : "SHA1";

				// TLS 1.2 puts two bytes before the signature: hash id 1 to 6 picks the hash;
				// otherwise the pair is read as an RSA-PSS scheme.
				if (pendingContext.IsTls12()) {
					int hashId = message.ReadByte();
					int scheme = (hashId << 8) + message.ReadByte();

					if (hashId == 1) {
						hashName = "MD5";
					} else if (hashId == 2) {
						hashName = "SHA1";
					} else if (hashId == 3) {
						hashName = "SHA224";
					} else if (hashId == 4) {
						hashName = "SHA256";
					} else if (hashId == 5) {
						hashName = "SHA384";
					} else if (hashId == 6) {
						hashName = "SHA512";
					} else if (scheme == 0x804 || scheme == 0x809) {
						hashName = "SHA256";
						isPss = true;
					} else if (scheme == 0x805 || scheme == 0x80A) {
						hashName = "SHA384";
						isPss = true;
					} else if (scheme == 0x806 || scheme == 0x80B) {
						hashName = "SHA512";
						isPss = true;
					} else {
						FireStatus("onServerECDHKeyExchange: Unknown hash algorithm value 0x" + TextUtil.kA(scheme));
					}
				}

				// The signature covers client random, server random and the parameter bytes.
				VerifyKeyExchangeSignature(parameters, message, hashName, isPss);
			}

			pendingContext.Session = agreement;
		}

		private void ProcessServerDhKeyExchange(PacketBuffer message, int length) {
			KeyAgreement agreement = KeyAgreement.CreateClientAgreement();
			int start = message.GetPosition();
			// Modulus, generator and server public value each carry a 2-byte length.
			agreement.SetModulus(message.ReadBytes(message.ReadInt16()));
			agreement.SetGenerator(message.ReadBytes(message.ReadInt16()));
			agreement.SetRemotePublicBytes(message.ReadBytes(message.ReadInt16()));

			// Reject ephemeral DH keys shorter than 1024 bits unless allowed.
			if (!allowWeakDh && ((agreement.GetModulus().Length * 8) < 1024)) {
				// Example: a 96-byte modulus is 768 bits and is refused with alert 47 unless weak
				// DH is allowed.
				SendAlert(2, 47);
				throw new ErrorCodeException(0x11E, "Received a weak ephemeral Diffie-Hellman key (less than 1024 bits) in Server Key Exchange handshake message.");
			}

			int end = message.GetPosition();
			int paramsLength = end - start;
			byte[] parameters = message.GetBytesAt(start, paramsLength);

			// Skip signature if this is an anonymous cipher suite.
			if (pendingContext.ClientState.Transform.IsAnonymousKeyExchange() == false) {
				string hashName;
				hashName = pendingContext.ClientState.Transform.IsRsaAuth() ? "MD5SHA1" : "SHA1";

				bool isPss = false;
				if (pendingContext.IsTls12()) {
					// A TLS 1.2 scheme overrides the default hash; an unknown scheme keeps the
					// default and only raises a status.
					int scheme = message.ReadInt16();
					if (pendingContext.ClientState.Transform.IsRsaAuth()) {
						hashName = "SHA256";
						if (pendingContext.HashSelector == 2) {
							hashName = "SHA384";
						}
					}

					if (scheme == 0x201) {
						hashName = "SHA1";
					} else if (scheme == 0x401) {
						hashName = "SHA256";
					} else if (scheme == 0x501) {
						hashName = "SHA384";
					} else if (scheme == 0x601) {
						hashName = "SHA512";
					} else if (scheme == 0x804 || scheme == 0x805 || scheme == 0x806) {
						hashName = scheme == 0x804 ? "SHA256" : (scheme == 0x805 ? "SHA384" : "SHA512");
						isPss = true;
					} else {
						FireStatus("onServerDHKeyExchange: Unknown hash algorithm value 0x" + TextUtil.kA(scheme));
					}
				}

				VerifyKeyExchangeSignature(parameters, message, hashName, isPss);
			}
			pendingContext.Session = agreement;
		}

		// Handle RSA key exchange
		private void ProcessServerRsaKeyExchange(PacketBuffer message, int length) {
			// Reads the server's temporary RSA key, verifies its signature and installs it for
			// encrypting the pre-master secret.
			RSAParameters rsa;
			rsa = default(RSAParameters);

			int start = message.GetPosition();
			rsa.Modulus = message.ReadBytes(message.ReadInt16());
			rsa.Exponent = message.ReadBytes(message.ReadInt16());

			int end = message.GetPosition();
			byte[] parameters = message.GetBytesAt(start, end - start);

			string hashName = pendingContext.ClientState.Transform.IsRsaAuth() ? "MD5SHA1" : "SHA1";

			if (pendingContext.IsTls12()) {
				int scheme = message.ReadInt16();
				if (pendingContext.ClientState.Transform.IsRsaAuth()) {
					hashName = "SHA256";
					if (pendingContext.HashSelector == 2) {
						hashName = "SHA384";
					}
				}

				if (scheme == 0x201) {
					hashName = "SHA1";
				} else if (scheme == 0x401) {
					hashName = "SHA256";
				} else if (scheme == 0x601) {
					hashName = "SHA512";
				} else {
					FireStatus("onServerRSAKeyExchange: Unknown hash algorithm value 0x" + TextUtil.kA(scheme));
				}
			}

			VerifyKeyExchangeSignature(parameters, message, hashName, false);

			pendingContext.SetPublicRsaParameters(rsa);
		}

		private void ProcessServerHelloDone(int length) {
			FireStatus("ServerHelloDone message received");

			// State 8 waits for the server's ChangeCipherSpec and Finished.
			state = 8;

			BeginBuffering();

			try {
				// The client flight is Certificate if requested, ClientKeyExchange,
				// CertificateVerify if requested, ChangeCipherSpec and Finished, all in one
				// buffered write.
				if (pendingContext.IsExtendedMasterSecret) {
					SendCertificate();
				}
				SendClientKeyExchange();

				if (pendingContext.IsExtendedMasterSecret) {
					SendCertificateVerify();
				}

				SendChangeCipherSpec();
				SendFinished(pendingContext);
			} finally {
				FlushBuffered();
			}
		}

		// Process Finished message from peer
		private void ProcessFinished(PacketBuffer message, int length) {
			// In PSK mode there is no separate ChangeCipherSpec, so the read context is switched
			// here.
			if (pskMode) {
				ProcessChangeCipherSpec();
			}

			if (state != 8) {
				ThrowUnexpectedMessage("Finished");
			}

			byte[] theirVerify = message.ReadBytes(length);
			LogBytes("theirVerify", theirVerify);

			byte[] label = activeContext.GetFinishedLabel(false);
			LogBytes("label", label);
			// Expected verify data comes from the transcript before this Finished and the peer's
			// label (local = false).
			byte[] ourVerify = ComputeFinishedData(activeContext, label, false);
			LogBytes("ourVerify", ourVerify);


			if (!TextUtil.O(ourVerify, theirVerify)) {
				SendAlert(2, 40);
				throw new ErrorCodeException(0x11E, "Could not verify the Finished message received");
			}

			FireStatus("Finished message received and verified successfully");
		}

		// Process the client key exchange 
		private void ProcessClientKeyExchange(PacketBuffer message, int length) {
			// A server without client authentication is in state 8 here; with it, state 3 moves to
			// 4 after the client Certificate.
			if (!(state == 8 || state == 4)) {
				ThrowUnexpectedMessage("ClientKeyExchange");
			}

			switch (pendingContext.ClientState.Transform.KeyExchangeId()) {
				case 1:
				case 2:
					ProcessClientRsaKeyExchange(message, length);
				break;
				case 11:
				case 12:
				case 13:
				case 14:
				case 15:
					ProcessClientEcdhKeyExchange(message);
				break;
			default :
					ProcessClientDhKeyExchange(message, length);
				break;
			}
		}


		private void ProcessClientRsaKeyExchange(PacketBuffer message, int length) {
			FireStatus("ClientKeyExchange message with rsa encrypted pre-master-secret received");

			int encryptedLength = length;
			// TLS 1.1 and later send the encrypted pre-master secret with a 2-byte length; older
			// versions use the whole body.
			if (pendingContext.IsTls11OrLater()) {
				encryptedLength = message.ReadInt16();
			}

			byte[] encrypted = message.ReadBytes(encryptedLength);

			byte[] preMasterSecret = pendingContext.DecryptPreMasterSecret(encrypted);

			// The first two bytes of a valid pre-master secret must equal the version the client
			// offered in ClientHello.
			byte major = (byte) (pendingContext.Sequence >> 8);
			byte minor = (byte) (pendingContext.Sequence & 255);

			// If decryption fails or the decrypted version number is wrong,
			// generate a new random pre-master key (avoid timing attacks)
			if (preMasterSecret[0] != major || preMasterSecret[1] != minor) {
				// On mismatch a random secret takes its place and the handshake goes on, so the
				// failure shows only as a Finished mismatch.
				preMasterSecret = CryptoUtil.GenerateRandomBytes(48);

				FireStatus("Failed to decrypt Client RSA pre-master-secret, generating new random one");
			}

			GenerateMasterSecret(preMasterSecret);

			// The pre-master secret is zeroed once the master secret is derived.
			ClearBytes(preMasterSecret);
		}


		private void ProcessClientDhKeyExchange(PacketBuffer message, int length) {
			FireStatus("ClientKeyExchange with client's diffie-hellman public key received");

			byte[] publicKey = message.ReadBytes(message.ReadInt16());

			// An empty public value would mean a fixed DH certificate, which is refused either
			// way.
			if (publicKey.Length != 0) {
				pendingContext.Session.SetRemotePublicBytes(publicKey);
			} else {
				if (pendingContext.PeerCertificate == null) {
					throw new ErrorCodeException(0x114, "Client has no certificate and didn't provide DH keys");
				} else {
					throw new ErrorCodeException(0x116, "Certificates with Fixed Diffie-Hellman keys not supported at this time");
				}
			}

			byte[] sharedSecret = pendingContext.Session.GetSharedSecret();

			// Leading zero bytes of the DH shared secret are removed before it becomes the
			// pre-master secret.
			GenerateMasterSecret(ConnectionContext.StripLeadingZero(sharedSecret));

			ClearBytes(sharedSecret);

		}

		
		private void ProcessClientEcdhKeyExchange(PacketBuffer message) {
			FireStatus("ClientKeyExchange with client's Elliptic Curve Diffie-Hellman public key received");

			// The ECDH public point has a 1-byte length.
			int keyLength = (message.ReadByte() & 0xFF);

			byte[] publicKey = message.ReadBytes(keyLength);

			if (publicKey.Length != 0) {
				pendingContext.Session.SetRemotePublicBytes(publicKey);
			} else {
				if (pendingContext.PeerCertificate == null) {
					throw new ErrorCodeException(0x114, "Client has no certificate and didn't provide ECDH keys");
				} else {
 					throw new ErrorCodeException(0x116, "Certificates with Fixed Elliptic Curve Diffie-Hellman keys not supported at this time");
				}
			}

			// Fixed-ECDH key exchange ids 13 and 14 take curve parameters from the local
			// certificate's EC key.
			if (pendingContext.ClientState.Transform.KeyExchangeId() == 14 || pendingContext.ClientState.Transform.KeyExchangeId() == 13) {
				CurveKeyPair key = (CurveKeyPair) AsnKeyEncoder.ExtractEcdsaKey(localCertificate);

				((EcdhAgreement) pendingContext.Session).SetCurveParams(key);
			}

			byte[] sharedSecret = pendingContext.Session.GetSharedSecret();

			GenerateMasterSecret(sharedSecret);

			ClearBytes(sharedSecret);
		}

		/// <summary>
		/// Records the negotiated parameters in a status message and connectionInfo, drops the
		/// transcript, moves to state 10 and reports success.
		/// </summary>
		private void FinishHandshake() {
			string message = "Negotiated SSL parameters:";

			message += " Protocol: ";
			string protocol = "";

			// protocol version
			switch (activeContext.Version) {
				case 0x0300:
					protocol = "SSL3";
					break;
				case 0x0301:
					protocol = "TLS1";
					break;
				case 0x0302:
					protocol = "TLS1.1";
					break;
				case 0x0303:
					protocol = "TLS1.2";
					break;
				case 0x0304:
					protocol = "TLS1.3";
					break;
			default :
					protocol = "";
					break;
			}
			message += protocol;

			// The read cipher suite describes the connection.
			CipherSuite suite = activeContext.ClientState.Transform;

			message += " Cipher: " + suite.GetCipherName();
			message += " Cipher strength: " + suite.KeyLength() * 8;

			if (!suite.IsCbcMode()) {
				message += " Hash: " + suite.GetHashName();
				message += " Hash Strength: " + TextUtil.j(suite.MacLength(), 4);
			}

			string keyExchange = "";

			// TLS 1.3 shows the key share group, older versions the suite's key exchange name.
			if (isTls13) {
				keyExchange = TlsUtilities.GetGroupName(activeContext.Session.GetExponentSize());
			} else {
				keyExchange = suite.KeyExchangeName();
			}

			message += " Key exchange: " + keyExchange;
			message += " Key exchange strength: " + activeContext.GetSecurityBits();

			if (isTls13) {
				message += " Local Signature scheme: " + (activeContext.PeerSignatureScheme == 0 ? "None" : TlsUtilities.GetSignatureSchemeName(activeContext.PeerSignatureScheme));
				message += " Remote Signature scheme: " + (activeContext.LocalSignatureScheme == 0 ? "None" : TlsUtilities.GetSignatureSchemeName(activeContext.LocalSignatureScheme));
			}

			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedVersion", protocol);
			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedCipher", suite.GetCipherName());
			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedCipherSuite", suite.GetSuiteName());
			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedKeySize", "" + (suite.KeyLength() * 8));
			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedKeyExchange", keyExchange);
			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedKeyExchangeSize", "" + activeContext.GetSecurityBits());
			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedALPN", negotiatedAlpn);

			FireStatus(message);

			// free packets
			handshakeMessages = null;

			state = 10;

			// Clears the retry marker so a later handshake on this connection can retry again.
			activeContext.IsResumed = false;

			SignalHandshakeResult(null);
		}

		private void ThrowUnexpectedMessage(string messageName) {
			SendAlert(2, 10);
			FireStatus("Unexpected " + messageName + " message received from peer. Aborting.");
			throw new ErrorCodeException(0x114, messageName);
		}

		private void Connect() {
			// An SSL 2.0-format hello is used only when SSL 3.0 is enabled and TLS 1.3 is not.
			if (IsSsl3Enabled() && !IsTls13Enabled()) {
				SendSsl2ClientHello();
			} else {
				SendClientHello();
			}
		}

		/// <summary>
		/// Builds and sends a ClientHello in SSL 2.0 record format while offering TLS suite codes
		/// as 3-byte specs.
		/// </summary>
		private void SendSsl2ClientHello() {
			state = 0;

			partialHandshake = null;

			handshakeMessages = new PacketBuffer();

			pendingContext = CreateContext();

			PacketBuffer message = new PacketBuffer();

			// Two bytes are reserved for the header, filled in when the length is known.
			message.WriteUInt16(0);
			message.WriteByte(0x01);

			pendingContext.Sequence = GetHighestVersion();

			message.WriteInt16(pendingContext.Sequence);

			FireStatus(FormatEnabledVersions());

			int[] suites = CipherSuite.FilterSuiteIds(expectedHostName, (int) pendingContext.Sequence, allowWeakDh, enabledProtocols, SecurityProviderBase.UseFipsCompliantApi);
			offeredCipherSuites = suites;
			byte[] sessionId = pendingContext.ServerRandom;
			if (sessionId == null) {
				sessionId = SecurityProviderBase.EmptyBytes;
			}

			// Cipher spec bytes, session id length, then a fixed 16-byte challenge.
			message.WriteUInt16(suites.Length * 3);
			message.WriteUInt16(sessionId.Length);
			message.WriteUInt16(16);

			for (int i = 0; i < suites.Length; i++) {
				message.WriteInt24(suites[i]);
			}

			FireStatus(FormatCipherSuites(suites));

			message.WriteBytes(sessionId);

			// The first half of the client random is zeroed and the second half sent as the
			// challenge, so the random matches the 32-byte value the server rebuilds from a
			// 16-byte challenge.
			for (int i = 0; i < 16; i++) {
				pendingContext.Secret[i] = 0;
			}

			message.WriteSegment(pendingContext.Secret, 16, 16);

			// SSL2 record header: high bit set and 15-bit length
			int headerLength = message.GetValidLength() - 2;

			// Example: 50 bytes after the header give 0x8032.
			headerLength = headerLength & 0x7FFF | 0x8000;
			message.PutInt16At(0, (long) headerLength);

			// The transcript gets the hello without its 2-byte header, as the server records it.
			handshakeMessages.WriteSegment(message.GetData(), 2, message.GetValidLength() - 2);

			WriteRaw(message);

			FireStatus("ClientHello (SSL2) message sent");
		}

		private void SendClientHello() {
			state = 0;

			partialHandshake = null;

			// Transcript and context are kept only for the TLS 1.3 retry path; every other call
			// starts both afresh.
			if (handshakeMessages == null || !IsTls13Enabled() || (pendingContext != null && !pendingContext.IsResumed)) {
				handshakeMessages = new PacketBuffer();
				pendingContext = CreateContext();
			}

			// The legacy version is at most 0x0303, even when TLS 1.3 is enabled.
			pendingContext.Sequence = GetHighestVersion();

			if (isTls13 == false && !pendingContext.IsResumed) {
				pendingContext.Version = pendingContext.Sequence;
			}

			// With TLS 1.3 enabled suites are filtered as for 0x0304.
			offeredCipherSuites = CipherSuite.FilterSuiteIds(expectedHostName, (int)(IsTls13Enabled() ? 0x0304 : pendingContext.Sequence), allowWeakDh, enabledProtocols, SecurityProviderBase.UseFipsCompliantApi);

			FireStatus(FormatEnabledVersions());
			FireStatus(FormatCipherSuites(offeredCipherSuites));

			PacketBuffer message = BuildClientHello();
			if (debugEnabled) LogBytes("ClientHello", message.ToArray());
			SendHandshakeMessage(message);

			FireStatus("ClientHello message sent");
		}

		/// <summary>
		/// Lays out ClientHello: version, random, session id (from ServerRandom), suites, one null
		/// compression method and the extension block.
		/// </summary>
		private PacketBuffer BuildClientHello() {
			PacketBuffer message = CreateHandshakeMessage(1);

			message.WriteInt16(pendingContext.Sequence);
			message.WriteBytes(pendingContext.Secret);

			if (pendingContext.ServerRandom != null) {
				message.WriteByteInt(pendingContext.ServerRandom.Length);
				message.WriteBytes(pendingContext.ServerRandom);
			} else {
				message.WriteByteInt(0);
			}

			message.WriteUInt16(offeredCipherSuites.Length * 2);

			for (int i = 0; i < offeredCipherSuites.Length; i++) {
				message.WriteUInt16(offeredCipherSuites[i]);
			}

			message.WriteByteInt(1);

			message.WriteByteInt(0);

			PacketBuffer extensions = BuildClientHelloExtensions();

			// The extension length is written even when it is 0.
			message.WriteUInt16(extensions.GetValidLength());
			if (extensions.GetValidLength() > 0) {
				message.WriteBytes(extensions.ToArray());
			}

			return message;
		}

		/// <summary>
		/// Writes type, body length and an inner 1- or 2-byte length before the data. Example: six
		/// bytes of version data with lengthSize 1 give 00 2B 00 07 06 and the six bytes.
		/// </summary>
		private void WriteExtension(PacketBuffer output, int type, byte[] data, int lengthSize) {
			output.WriteUInt16(type);
			output.WriteUInt16(data.Length + lengthSize);

			if (lengthSize == 1) {
				output.WriteByteInt(data.Length);
			} else {
				output.WriteUInt16(data.Length);
			}

			output.WriteBytes(data);
		}


		private PacketBuffer BuildClientHelloExtensions() {
			PacketBuffer extensions = new PacketBuffer();

			// TLS 1.3 requires supported_versions, supported_groups, key_share and
			// psk_key_exchange_modes; versions are listed from newest to oldest.
			if (IsTls13Enabled()) {
				PacketBuffer versions = new PacketBuffer();
				offeredVersions.Clear();
				versions.WriteUInt16(0x0304);
				offeredVersions.Add((int)0x0304);
				if (IsTls12Enabled()) {
					versions.WriteUInt16(0x0303);
					offeredVersions.Add((int)0x0303);
				}
				if (IsTls11Enabled()) {
					versions.WriteUInt16(0x0302);
					offeredVersions.Add((int)0x0302);
				}
				if (IsTls10Enabled()) {
					versions.WriteUInt16(0x0301);
					offeredVersions.Add((int)0x0301);
				}
				if (IsSsl3Enabled()) {
					versions.WriteUInt16(0x0300);
					offeredVersions.Add((int)0x0300);
				}

				WriteExtension(extensions, 0x2B, versions.ToArray(), 1);

				PacketBuffer groups = new PacketBuffer();
				PacketBuffer keyShares = new PacketBuffer();
				string[] groupNames = TextUtil.y(keyShareGroups, ",", true, false);

				keyShareAgreements.Clear();
				offeredGroupIds.Clear();

				for (int i = 0; i < groupNames.Length; ++i) {
					string groupName = groupNames[i];
					int groupId = TlsUtilities.GetGroupId(groupName);

					offeredGroupIds.Add((int) groupId);

					groups.WriteUInt16(groupId);

					// Substring test against the preferred list; only those groups get a key pair
					// made now.
					bool sendShare = preferredKeyShareGroups.Contains(groupName);

					// After a retry only the group the server picked gets a share, and the loop
					// ends after it.
					if (pendingContext.IsResumed) {
						sendShare = (groupId == pendingContext.HashKind);
					}

					if (sendShare) {
						KeyAgreement agreement;
						if (IsEcGroupId(groupId)) {
							EcdhAgreement ecdh = (EcdhAgreement) KeyAgreement.CreateEcdhAgreement();

							ecdh.SetTlsCurve(groupId, true);
							ecdh.LoadCurveParams();

							agreement = ecdh;
						} else {
							agreement = KeyAgreement.CreateClientAgreement();
							agreement.ConfigureGroup(false, groupId, true);
						}

						keyShareAgreements.Add(agreement);

						keyShares.WriteUInt16(groupId);

						byte[] publicKey = agreement.GetPaddedLocalPublic();
						
						keyShares.WriteUInt16(publicKey.Length);
						keyShares.WriteBytes(publicKey);

						LogBytes("send keyshare pbk", publicKey);

						if (pendingContext.IsResumed) {
							// HRR: only one supported_group
							break;
						}
					}
				}

				// TLS1.3: MUST
				WriteExtension(extensions, 0x0A, groups.ToArray(), 2);
				WriteExtension(extensions, 0x33, keyShares.ToArray(), 2);

				// A cookie from the retry is sent back unchanged.
				if (IsTls13Enabled() && pendingContext.IsResumed && pendingContext.Cookie != null) {
					WriteExtension(extensions, 0x2C, pendingContext.Cookie, 2);
				}

				// TLS1.3: MUST
				PacketBuffer modes = new PacketBuffer();
				// One mode, value 1, in the psk_key_exchange_modes list.
				modes.WriteByteInt(1);

				WriteExtension(extensions, 0x2D, modes.ToArray(), 1);
			}



			// When IsIpAddress reports true, a server_name entry of type 0 is written. Example: an
			// 11-byte name gives extension length 16, list length 14, type 0 and length 11.
			if (IsIpAddress(serverName)) {
				byte[] hostName = TextUtil.kN(serverName);

				extensions.WriteUInt16(0);
				extensions.WriteUInt16(hostName.Length + 1 + 2 + 2);
				extensions.WriteUInt16(hostName.Length + 1 + 2);
				extensions.WriteByteInt(0);
				extensions.WriteUInt16(hostName.Length);
				extensions.WriteBytes(hostName);
			}

			// TLS 1.3 uses the configured signature schemes; otherwise the EC extensions and the
			// TLS 1.2 hash-signature pairs apply.
			if (IsTls13Enabled()) {
				// RFC 8446 Para 4.2.3:  As of TLS 1.3, RSA signatures use a new signature scheme defined in [RFC8017].
				PacketBuffer schemes = new PacketBuffer();
				string[] schemeNames = TextUtil.y(signatureSchemes, ",", true, false);
				for (int i = 0; i < schemeNames.Length; ++i) {
					schemes.WriteUInt16(TlsUtilities.GetSignatureSchemeId(schemeNames[i]));
				}
				WriteExtension(extensions, 0x0D, schemes.ToArray(), 2);
			}
			else
			{
				bool hasEcdh = CipherSuite.ContainsEcdhCode(offeredCipherSuites);
				if (hasEcdh) {
					PacketBuffer groups = new PacketBuffer();
					string[] groupNames = TextUtil.y(supportedGroups, ",", true, false);
					for (int i = 0; i < groupNames.Length; ++i) {
						int groupId = TlsUtilities.GetGroupId(groupNames[i]);
						groups.WriteUInt16(groupId);
					}
					WriteExtension(extensions, 0x0A, groups.ToArray(), 2);
				
					// ec_point_formats
					groups.Reset();
					// ec_point_formats takes its bytes from SignatureSchemeIds, which holds the
					// single value 0.
					for (int i = 0; i < SignatureSchemeIds.Length; ++i) {
						groups.WriteByteInt(SignatureSchemeIds[i]);
					}
					WriteExtension(extensions, 0x0B, groups.ToArray(), 1);
				}

				if (IsTls12Enabled()) {
					// Written only when the setting encodes to at least one pair.
					if (!(TextUtil.ky(tls12SignatureAlgorithms))) {
						byte[] algorithms = EncodeSignatureAlgorithms(tls12SignatureAlgorithms);
						if (algorithms.Length > 0) {
							extensions.WriteUInt16(0x0D);
							extensions.WriteUInt16(algorithms.Length + 2);
							extensions.WriteUInt16(algorithms.Length);
							extensions.WriteBytes(algorithms);
						}
					}
				}
			}

			if (!(TextUtil.ky(alpnList))) {
				string[] protocols = TextUtil.s(alpnList, ",");
				if (protocols.Length > 0) {
					PacketBuffer alpn = new PacketBuffer();
					for (int i = 0; i < protocols.Length; i++) {
						if (protocols[i].Length > 255) {
							continue;
						}
						alpn.WriteByte((byte) (protocols[i].Length & 0xFF));
						alpn.WriteBytes(TextUtil.kH(protocols[i]));
					}
					byte[] alpnData = alpn.ToArray();
					extensions.WriteUInt16(0x0010);
					extensions.WriteUInt16(alpnData.Length + 2);
					extensions.WriteUInt16(alpnData.Length);
					extensions.WriteBytes(alpnData);
				}
			}

			// renegotiation_info holds the last Finished verify data sent, empty on the first
			// handshake.
			if (sendRenegotiationInfo && !IsTls13Enabled()) {
				// renegotiation_info
				WriteExtension(extensions, 0xFF01, localVerifyData, 1);
			}


			if (pskMode && pskExtension != null) {
				//psk-dhe support
				extensions.WriteUInt16(0x0039);
				extensions.WriteUInt16(pskExtension.Length);
				extensions.WriteBytes(pskExtension);
			} 

			if (extraExtensions != null && extraExtensions.Length > 0)
				extensions.WriteBytes(extraExtensions);

			return extensions;
		}

		/// <summary>
		/// Server-side ServerHello: random from CipherSuiteId, session id from ServerRandom, the
		/// chosen suite and the version-dependent extensions.
		/// </summary>
		private void SendServerHello(ConnectionContext context) {
			bool tls13Version = ConnectionContext.IsTls13Version((int) context.Version);
			PacketBuffer message = CreateHandshakeMessage(2);

			// TLS 1.3 puts the legacy 0x0303 here and the real version in supported_versions.
			if (tls13Version) {
				// TLS1.3 legacy version;
				message.WriteUInt16(0x0303);
			} else {
				message.WriteInt16(context.Version);
			}
			message.WriteBytes(context.CipherSuiteId);
			message.WriteByteInt(context.ServerRandom.Length);
			message.WriteBytes(context.ServerRandom);

			int suiteCode = context.ClientState.Transform.GetCode();
			message.WriteUInt16(suiteCode);

			PacketBuffer extensions = new PacketBuffer();

			if (isTls13) {
				message.WriteByteInt(context.ClientState.GetEpoch());

				//key_share
				extensions.WriteUInt16(0x33);
				PacketBuffer data = new PacketBuffer();

				// GetExponentSize supplies the group id of the server's key share.
				data.WriteUInt16(context.Session.GetExponentSize());

				byte[] publicKey = context.Session.GetPaddedLocalPublic();
				data.WriteUInt16(publicKey.Length);
				data.WriteBytes(publicKey);

				extensions.WriteUInt16(data.GetValidLength());
				extensions.WriteBytes(data.ToArray());
				data.Reset();

				// supported version
				data.WriteInt16(context.Version);
				extensions.WriteUInt16(0x2b);
				extensions.WriteUInt16(data.GetValidLength());
				extensions.WriteBytes(data.ToArray());
			} else {
				message.WriteByteInt(context.ClientState.GetEpoch());

				// ECDHE suites get an ec_point_formats extension; other pre-1.3 suites send none.
				if (CipherSuite.IsEcdhCode(suiteCode)) {
					PacketBuffer formats = new PacketBuffer();

					for (int i = 0; i < SignatureSchemeIds.Length; ++i) {
						formats.WriteByteInt(SignatureSchemeIds[i]);
					}

					// ec_point_formats
					WriteExtension(extensions, 0xB, formats.ToArray(), 1);
				}
			}

			int extensionsLength = extensions.GetValidLength();
			// An empty extension block is left out along with its length field.
			if (extensionsLength > 0) {
				// extensions
				message.WriteUInt16(extensionsLength);
				message.WriteBytes(extensions.ToArray());
			}

			SendHandshakeMessage(message);

			if (debugEnabled) {
				LogBytes("ServerHello", message.ToArray());
			}

			FireStatus("ServerHello message sent");
		}



		private void SendServerHelloDone() {
			PacketBuffer message = CreateHandshakeMessage(14);

			SendHandshakeMessage(message);

			FireStatus("ServerHelloDone message sent");
		}

		private void SendCertificateRequest() {
			PacketBuffer message = CreateHandshakeMessage(13);

			// Two certificate types, 1 and 2.
			message.WriteByteInt(2);
			message.WriteByteInt(0x01);
			message.WriteByteInt(0x02);

			if (pendingContext.IsTls12()) {
				// TLS 1.2 lists two pairs, encoded as 04 01 02 02.
				byte[] algorithms = EncodeSignatureAlgorithms("sha256-rsa,sha1-dsa");
				message.WriteUInt16(algorithms.Length);
				message.WriteBytes(algorithms);
			}

			RdnEncoder encoder = new RdnEncoder();
			ObjectList names = encoder.GetEncodedNames();

			// The names length starts as a placeholder and is patched once it is known.
			int lengthPosition = message.GetPosition();
			message.WriteUInt16(0);

			int namesLength = 0;

			int i = 0;
			while (i < names.Y()) {
				byte[] name = (byte[]) names.e(i);

				// Stops adding CA names once the message would pass 16384 bytes.
				if ((message.GetPosition() + name.Length + 2) <= 16384) {
					message.WriteUInt16(name.Length);
					message.WriteBytes(name);

					namesLength += name.Length + 2;
				} else {
					FireStatus("CA certificates list exceeds 16K. The list will be truncated.");
					break;
				}

				i++;
			}

			message.PutInt16At(lengthPosition, namesLength);

			SendHandshakeMessage(message);

			// State 3 waits for the client certificate; SendServerFlight had set 8 just before.
			state = 3;

			FireStatus("CertificateRequest message sent");
		}

		/// <summary>
		/// Sends a TLS 1.3 CertificateRequest echoing the stored request context and listing all
		/// configured signature schemes.
		/// </summary>
		private void SendTls13CertificateRequest() {
			PacketBuffer message = CreateHandshakeMessage(13);

			int contextLength;
			if (pendingContext.Extensions != null) {
				contextLength = pendingContext.Extensions.Length;
			} else {
				contextLength = 0;
			}

			// Certificate Request Context
			message.WriteByteInt(contextLength);
			if (contextLength > 0) message.WriteBytes(pendingContext.Extensions);
			PacketBuffer extensions = new PacketBuffer();
			extensions.WriteUInt16(0x0D);
			string[] schemeNames = TextUtil.y(signatureSchemes, ",", true, false);
			extensions.WriteUInt16(schemeNames.Length * 2 + 2);
			extensions.WriteUInt16(schemeNames.Length * 2);
			for (int i = 0; i < schemeNames.Length; ++i) { 
				extensions.WriteUInt16(TlsUtilities.GetSignatureSchemeId(schemeNames[i]));
			}
			message.WriteUInt16(extensions.GetValidLength());
			message.WriteBytes(extensions.ToArray());
			SendHandshakeMessage(message);

			FireStatus("CertificateRequest message sent");
		}


		private void SendChangeCipherSpec() {
			PacketBuffer message = new PacketBuffer();

			message.WriteByteInt(1);

			// ChangeCipherSpec goes out under the old keys; the write state switches only after it
			// is sent.
			SendRecord((byte) 20, pendingContext.Version, message);

			// Clients keep the key block as the session to resume; servers add it to the cache.
			if (isClient) {
				resumableSession = pendingContext.CreateKeyBlock();
				resumableSession.SetCacheKey(serverName);
			} else {
				StoreSession(pendingContext.CreateKeyBlock());
			}

			// The server always takes pendingContext as its active context here; a client does so
			// only if it has none.
			if (!isClient || activeContext == null) {
				activeContext = pendingContext;
			}

			activeContext.ServerState = pendingContext.ServerState;
			// Write numbering restarts at 0 under the new keys, so Finished is encrypted with
			// sequence 0.
			activeContext.ServerState.ResetSequence();

			FireStatus("ChangeCipherSpec message sent. Switching write context");
		}

		private void SendFinished(ConnectionContext context) {
			byte[] label = context.GetFinishedLabel(true);

			PacketBuffer message = CreateHandshakeMessage(20);

			// Kept in localVerifyData for renegotiation_info in a later hello.
			localVerifyData = ComputeFinishedData(context, label, true);
			message.WriteBytes(localVerifyData);

			SendHandshakeMessage(message);

			FireStatus("Finished message sent");
		}

		/// <summary>
		/// Rebuilds both transforms, loads the application keys and IVs that DeriveTls13TrafficKeys
		/// stored, and restarts both sequence numbers.
		/// </summary>
		private void ActivateTls13TrafficKeys(ConnectionContext context) {
			context.ClientState.CreateTransform(context.ClientState.Transform.GetCode());
			context.ServerState.CreateTransform(context.ServerState.Transform.GetCode());

			// Copy new keys and ivs
			context.SetWriteKeys(context.Signature, context.PrivateKeyData);
			context.SetReadKeys(context.Verifier, context.Ticket);

			context.SetSequenceKeys(context.PrivateKeyData, context.Ticket);

			context.ClientState.ResetSequence();
			context.ServerState.ResetSequence();
		}

		private void SendAlert(int level, int description) {
			PacketBuffer message = new PacketBuffer(2);

			message.WriteByteInt(level);
			message.WriteByteInt(description);

			// The alert uses the pending version when there is one, otherwise the active version.
			Int16 version = (pendingContext != null ? pendingContext.Version : activeContext.Version);
			SendRecord((byte) 21, version, message);
		}

		private byte[] GetHandshakeMessages() {
			return handshakeMessages.ToArray();
		}

		private void SendCertificate() {
			PacketBuffer message = CreateHandshakeMessage(11);

			//TLS1.3: format changed
			if (isTls13) {
				// TLS 1.3 starts with the request context, empty unless a CertificateRequest
				// supplied one.
				message.WriteByteInt(pendingContext.Extensions == null ? 0 : pendingContext.Extensions.Length);
				if (pendingContext.Extensions != null) {
					message.WriteBytes(pendingContext.Extensions);
				}
			}

			// Without a local certificate an empty list is sent.
			if (localCertificate == null) {
				// Empty certificate list
				message.WriteInt24(0);

				if (pendingContext.IsServer && pendingContext.IsExtendedMasterSecret) {
					FireStatus("Client certificate is not specified.");
				}
			} else {
				PacketBuffer certificates = new PacketBuffer();

				CertificateRecord[] chain = null;

				try {
					chain = localCertificate.GetCertificateChain(localCertAlias);

				} catch (ErrorCodeException) {
					// the chain could not be built; send our certificate alone
					ReportError(279, "Could not get certificate chain for our certificate");

					// If the chain cannot be built, error 279 is reported and only our own
					// certificate is sent.
					chain = new CertificateRecord[1] {localCertificate};
				}

				// Skip the actual root certificate
				int i = 0;
				while (chain != null && i < chain.Length) {
					// The last chain entry is left out when the chain has more than one. Example:
					// a chain of three sends two; a chain of one sends that certificate.
					if (!(i == chain.Length - 1 && i > 0)) {

						byte[] raw = chain[i].GetRawCertificate();
						if (raw != null && raw.Length > 0) {
							certificates.WriteInt24(raw.Length);
							certificates.WriteBytes(raw);

							// Each TLS 1.3 entry is followed by an empty extension block.
							if (isTls13) {
								// certificate extensions
								int extensionsLength = 0;
								certificates.WriteUInt16(extensionsLength);
							} 
						}
					}

					i++;
				}
	
				message.WriteInt24(certificates.GetValidLength());
				message.WriteSegment(certificates.GetData(), 0, certificates.GetValidLength());

			}

			SendHandshakeMessage(message);

			if (localCertificate != null) FireStatus("Certificate sent to peer");
		}

		private void SendServerKeyExchange() {
			switch (pendingContext.ClientState.Transform.KeyExchangeId()) {
				case 2:
					// RSA key exchange (id 2) sends a ServerKeyExchange only when
					// HasStrongRsaCertificate reports true; ids 5 to 10 send DHE parameters and
					// 11, 12 and 15 ECDHE.
					if (pendingContext.HasStrongRsaCertificate()) {
						SendRsaServerKeyExchange();
					}
					break;
				case 5:
				case 6:
				case 7:
				case 8:
				case 9:
				case 10:
					SendDhServerKeyExchange();
				break;
				case 11:
				case 12:
				case 15:
					SendEcdhServerKeyExchange();
				break;
			}
		}

		private void SendRsaServerKeyExchange() {
			// The temporary RSA key is also installed so the client's encrypted pre-master secret
			// can be decrypted with it.
			RSAParameters rsa = ConnectionContext.GetEphemeralRsaParameters();

			byte[] modulus = ConnectionContext.StripLeadingZero(rsa.Modulus);
			byte[] exponent = ConnectionContext.StripLeadingZero(rsa.Exponent);

			pendingContext.SetPublicRsaParameters(rsa);

			PacketBuffer parameters = new PacketBuffer((modulus.Length + exponent.Length) + 4);

			parameters.WriteUInt16(modulus.Length);
			parameters.WriteBytes(modulus);
			parameters.WriteUInt16(exponent.Length);
			parameters.WriteBytes(exponent);

			byte[] parameterBytes = parameters.ToArray();

			PacketBuffer message = CreateHandshakeMessage(12);

			message.WriteBytes(parameterBytes);

			bool isRsa = pendingContext.ClientState.Transform.IsRsaAuth();
			// RSA signing defaults to MD5SHA1; on TLS 1.2 an RSA key moves to SHA256 or SHA384
			// with HashSelector, and the pair is written before the signature.
			string hashName = isRsa ? "MD5SHA1" : "SHA1";

			if (pendingContext.IsTls12()) {
				string algorithm = "sha1";

				if (isRsa && pendingContext.HashSelector == 1) {
					algorithm = "sha256";
					hashName = "SHA256";
				}
				if (isRsa && pendingContext.HashSelector == 2) {
					algorithm = "sha384";
					hashName = "SHA384";
				}

				message.WriteBytes(EncodeSignatureAlgorithms(algorithm + (isRsa ? "-rsa" : "-dsa")));
			}

			// Signs client random, server random and the parameter bytes.
			byte[] signature = SignKeyExchange(parameterBytes, hashName);
			message.WriteUInt16(signature.Length);
			message.WriteBytes(signature);

			SendHandshakeMessage(message);

			FireStatus("ServerKeyExchange message with ephemeral RSA keys sent");
		}

		private void SendDhServerKeyExchange() {
			KeyAgreement agreement = KeyAgreement.CreateServerAgreement();
			// Export suites and ephemeralDhBits pick the group.
			agreement.ConfigureGroup(pendingContext.ClientState.Transform.IsExport(), ephemeralDhBits, false);

			// Leading zeros are removed from modulus and public value before sending.
			byte[] modulus = ConnectionContext.StripLeadingZero(agreement.GetModulus());
			byte[] generator = agreement.GetGenerator();
			byte[] publicKey = ConnectionContext.StripLeadingZero(agreement.GetLocalPublic());

			PacketBuffer parameters = new PacketBuffer(modulus.Length + generator.Length + publicKey.Length + 6);

			parameters.WriteUInt16(modulus.Length);
			parameters.WriteBytes(modulus);
			parameters.WriteUInt16(generator.Length);
			parameters.WriteBytes(generator);
			parameters.WriteUInt16(publicKey.Length);
			parameters.WriteBytes(publicKey);

			byte[] parameterBytes = parameters.ToArray();

			PacketBuffer message = CreateHandshakeMessage(12);
			message.WriteBytes(parameterBytes);

			if (pendingContext.ClientState.Transform.IsAnonymousKeyExchange() == false) {
				//Add Signature to ServerKeyExchange
				bool isRsa = pendingContext.ClientState.Transform.IsRsaAuth();
				string hashName = isRsa ? "MD5SHA1" : "SHA1";

				if (pendingContext.IsTls12()) {
					string algorithm = "sha1";
					if (isRsa && pendingContext.HashSelector == 1) {
						algorithm = "sha256";
						hashName = "SHA256";
					}
					if (isRsa && pendingContext.HashSelector == 2) {
						algorithm = "sha384";
						hashName = "SHA384";
					}
					message.WriteBytes(EncodeSignatureAlgorithms(algorithm + (isRsa ? "-rsa" : "-dsa")));
				}

				byte[] signature = SignKeyExchange(parameterBytes, hashName);
				message.WriteUInt16(signature.Length);
				message.WriteBytes(signature);
			}

			// The agreement is kept so the client's public value can complete it.
			pendingContext.Session = agreement;

			SendHandshakeMessage(message);

			FireStatus("ServerKeyExchange message with Diffie-Hellman keys sent");
		}

		private void SendEcdhServerKeyExchange() {
			// The agreement was set up in ProcessClientHello with the chosen curve.
			EcdhAgreement agreement = (EcdhAgreement) pendingContext.Session;

			agreement.LoadCurveParams();

			byte[] publicKey = agreement.GetLocalPublic();

			PacketBuffer parameters = new PacketBuffer();

			parameters.WriteByteInt(3);
			parameters.WriteUInt16(agreement.CurrentTlsCurveId());
			parameters.WriteByteInt(publicKey.Length);
			parameters.WriteBytes(publicKey);

			byte[] parameterBytes = parameters.ToArray();

			PacketBuffer message = CreateHandshakeMessage(12);
			message.WriteBytes(parameterBytes);

			if (pendingContext.ClientState.Transform.IsAnonymousKeyExchange() == false) {
				//Add Signature to ServerKeyExchange
				string hashName = "MD5SHA1";

				if (pendingContext.IsTls12()) {
					int hashId;

					// TLS 1.2 hash id follows HashSelector (1 gives 4, 2 gives 5, else 2); key
					// exchange id 11 signs with id 3, the others with id 1.
					if (pendingContext.HashSelector == 1) {
						hashId = 0x04;
						hashName = "sha256";
					} else if (pendingContext.HashSelector == 2) {
						hashId = 0x05;
						hashName = "sha384";
					} else {
						hashId = 0x02;
						hashName = "sha1";
					}

					int signatureId;
					if (pendingContext.ClientState.Transform.KeyExchangeId() == 11) {
						signatureId = 0x03;
					} else {
						signatureId = 0x01;
					}

					message.WriteByteInt(hashId);
					message.WriteByteInt(signatureId);
				}

				byte[] signature = SignKeyExchange(parameterBytes, hashName);
				message.WriteUInt16(signature.Length);
				message.WriteBytes(signature);
			}

			SendHandshakeMessage(message);

			FireStatus("ServerKeyExchange message with Elliptic Curve Diffie-Hellman keys sent");
		}



		private void SendClientKeyExchange() {
			switch (pendingContext.ServerState.Transform.KeyExchangeId()) {
				case 1:
				case 2:
					SendRsaClientKeyExchange();
				break;
				case 11:
				case 12:
				case 13:
				case 14:
				case 15:
					SendEcdhClientKeyExchange();
				break;
			default :
					SendDhClientKeyExchange();
				break;
			}

			// The master secret now exists, so the key block is derived right away.
			DeriveKeyBlock(pendingContext);
		}

		private void SendRsaClientKeyExchange() {
			byte[] preMasterSecret = CryptoUtil.GenerateRandomBytes(48);

			// The pre-master secret starts with the version offered in ClientHello, as the server
			// checks.
			preMasterSecret[0] = (byte) (pendingContext.Sequence >> 8);
			preMasterSecret[1] = (byte) (pendingContext.Sequence & 255);

			GenerateMasterSecret(preMasterSecret);

			PacketBuffer message = CreateHandshakeMessage(16);

			// WritePreMasterSecret puts the encrypted pre-master secret into the message.
			pendingContext.WritePreMasterSecret(preMasterSecret, message);

			SendHandshakeMessage(message);

			FireStatus("ClientKeyExchange message with encrypted pre-master-secret sent");

			ClearBytes(preMasterSecret);
		}

		private void SendEcdhClientKeyExchange() {
			pendingContext.Session.GenerateKeyPair();

			byte[] publicKey = pendingContext.Session.GetLocalPublic();
			int keyLength = publicKey.Length;

			PacketBuffer message = CreateHandshakeMessage(16);

			message.WriteByteInt(keyLength);
			message.WriteBytes(publicKey);

			SendHandshakeMessage(message);

			FireStatus("ClientKeyExchange message with Elliptic Curve Diffie-Hellman public key sent");

			byte[] sharedSecret = pendingContext.Session.GetSharedSecret();

			GenerateMasterSecret(sharedSecret);

			ClearBytes(sharedSecret);

		}

		private void SendDhClientKeyExchange() {
			pendingContext.Session.GenerateKeyPair();

			byte[] publicKey = pendingContext.Session.GetPaddedLocalPublic();

			PacketBuffer message = CreateHandshakeMessage(16);

			// An odd-length padded public value is sent without its first byte. Example: 257 bytes
			// go out as 256 from offset 1.
			if ((publicKey.Length & 1) != 0) {
				message.WriteUInt16(publicKey.Length - 1);
				message.WriteSegment(publicKey, 1, publicKey.Length - 1);
			} else {
				message.WriteUInt16(publicKey.Length);
				message.WriteBytes(publicKey);
			}

			SendHandshakeMessage(message);

			FireStatus("ClientKeyExchange message with Diffie-Hellman public key sent");

			byte[] sharedSecret = pendingContext.Session.GetSharedSecret();

			GenerateMasterSecret(ConnectionContext.StripLeadingZero(sharedSecret));

			ClearBytes(sharedSecret);
		}

		// Calculate Certificate Verify message
		private void SendCertificateVerify() {
			// Without a local certificate nothing is signed, matching the empty Certificate.
			if (localCertificate == null) {
				return;
			}

			PacketBuffer message = CreateHandshakeMessage(15);

			// The signature covers the transcript through the previous message.
			byte[] messages = GetHandshakeMessages();
			LogBytes("Calc certificate verify, hsMessages:", messages);

			byte[] toSign = null;

			if (pendingContext.IsTls10()) {
				toSign = ComputeSsl3Hash(null, pendingContext.SessionIdentifier, messages);
			} else if (pendingContext.IsTls13()) {
				toSign = pendingContext.ComputeCertificateVerifyHash(messages, true);
			} else {
				// Before TLS 1.2, RSA keys sign the handshake hash; other keys sign a SHA1 digest.
				toSign = (pendingContext.LocalCertificate.GetKeyAlgorithm() == 1 ? pendingContext.ComputeHandshakeHash(messages) : CryptoUtil.CreateHmacAlgorithm("SHA1").ComputeHash(messages));
			}
			LogBytes("Calc certificate verify, toVerify:", toSign);

			byte[] signature = pendingContext.SignHash(toSign);
			LogBytes("Calc certificate verify, signature:", signature);
			if (pendingContext.IsTls12()) {
				bool isRsa = (pendingContext.LocalCertificate.GetKeyAlgorithm() == 1);

				string algorithm = "sha1";
				if (isRsa && pendingContext.HashSelector == 1) {
					algorithm = "sha256";
				}
				if (isRsa && pendingContext.HashSelector == 2) {
					algorithm = "sha384";
				}

				message.WriteBytes(EncodeSignatureAlgorithms(algorithm + (isRsa ? "-rsa" : "-dsa")));
			} else if (pendingContext.IsTls13()) {
				// TLS 1.3 names the scheme chosen from the peer's list.
				message.WriteUInt16(pendingContext.PeerSignatureScheme);
			}

			message.WriteUInt16(signature.Length);
			message.WriteBytes(signature);

			this.SendHandshakeMessage(message);
		}

		// Calculate Finished verify data (for handshake authentication)
		private byte[] ComputeFinishedData(ConnectionContext context, byte[] label, bool local) {
			// Computes Finished verify data: the SSL 3.0 construction, the TLS 1.3 HMAC under the
			// finished key of the chosen direction, or the PRF over the transcript hash.
			byte[] masterSecret = context.SessionIdentifier;
			byte[] messages = GetHandshakeMessages();

			LogBytes("masterSecret", masterSecret);

			LogBytes("data for hsMessages", messages);

			if (context.IsTls10()) {
				return ComputeSsl3Hash(label, masterSecret, messages);
			} else if (context.IsTls13()) {
				byte[] hash = context.ComputeHandshakeHash(messages);

				LogBytes("hash", hash);

				CipherSuite suite = context.GetCipherStateFor(local);

				LogBytes("cipher hmac base key", suite.GetMacKey());

				byte[] verifyData = suite.ComputeMac(hash);

				return verifyData;

			} else {
				byte[] hash = context.ComputeHandshakeHash(messages);
				CipherSuite suite = context.ServerState.Transform;
				if (suite == null) {
					suite = context.ClientState.Transform;
				}

				// The PRF uses activeContext's derivation with the suite's priority value.
				return activeContext.DeriveKeyWithSalt(masterSecret, label, hash, suite.GetPriority());

			}
		}


		/// <summary>
		/// SSL 3.0 construction: inner = hash(messages, sender, master secret, pad1), outer =
		/// hash(master secret, pad2, inner), for both MD5 and SHA1, concatenated into 16 + 20 = 36
		/// bytes.
		/// </summary>
		private byte[] ComputeSsl3Hash(byte[] sender, byte[] masterSecret, byte[] messages) {
			HashAlgorithm md5 = CryptoUtil.CreateHmacAlgorithm("MD5");

			HashAlgorithm sha1 = CryptoUtil.CreateHmacAlgorithm("SHA1");

			PacketBuffer data = new PacketBuffer();
			data.WriteBytes(messages);
			if (sender != null) {
				data.WriteBytes(sender);
			}
			data.WriteBytes(masterSecret);

			byte[] md5Hash = HashThree(md5, masterSecret, CipherSuite.OuterPadMd5, HashTwo(md5, data.ToArray(), CipherSuite.InnerPadMd5));
			byte[] sha1Hash = HashThree(sha1, masterSecret, CipherSuite.OuterPadSha1, HashTwo(sha1, data.ToArray(), CipherSuite.InnerPadSha1));


			return TlsUtilities.ConcatNonEmpty(md5Hash, sha1Hash);
		}

		private void GenerateMasterSecret(byte[] preMasterSecret) {
			LogBytes("pre-master-secret", preMasterSecret);

			// TLS 1.1 and later add the master secret label to the seed; both routes yield 48
			// bytes.
			pendingContext.SessionIdentifier = (pendingContext.IsTls11OrLater() ? DeriveMasterSecretWithLabel(preMasterSecret) : DeriveMasterSecretWithoutLabel(preMasterSecret));

			LogBytes("master-secret", pendingContext.SessionIdentifier);


			FireStatus("Master Secret Key generated");
		}

		private byte[] DeriveMasterSecretWithLabel(byte[] preMasterSecret) {
			byte[] label = TlsUtilities.MasterSecretLabel;
			byte[] clientRandom = pendingContext.Secret;
			LogBytes("client-random", clientRandom);
			byte[] serverRandom = pendingContext.CipherSuiteId;
			LogBytes("server-random", serverRandom);
			// Seed is label, client random, then server random.
			byte[] seed = TlsUtilities.ConcatThree(label, clientRandom, serverRandom);
			return pendingContext.HkdfByHashSelector(preMasterSecret, seed, 48);
		}

		private byte[] DeriveMasterSecretWithoutLabel(byte[] preMasterSecret) {
			byte[] clientRandom = pendingContext.Secret;
			LogBytes("client-random", clientRandom);
			byte[] serverRandom = pendingContext.CipherSuiteId;
			LogBytes("server-random", serverRandom);
			byte[] seed = TlsUtilities.ConcatNonEmpty(clientRandom, serverRandom);
			return pendingContext.HkdfByHashSelector(preMasterSecret, seed, 48);
		}


		/// <summary>
		/// Initialize makes each call start from a clean state so the objects can be reused.
		/// </summary>
		private byte[] HashTwo(HashAlgorithm hash, byte[] first, byte[] second) {
			hash.Initialize();
			hash.TransformBlock(first, 0, first.Length, first, 0);
			hash.TransformFinalBlock(second, 0, second.Length);
			return CryptoUtil.GetHashValue(hash);
		}

		private byte[] HashThree(HashAlgorithm hash, byte[] first, byte[] second, byte[] third) {
			hash.Initialize();
			hash.TransformBlock(first, 0, first.Length, first, 0);
			hash.TransformBlock(second, 0, second.Length, second, 0);
			hash.TransformFinalBlock(third, 0, third.Length);

			return CryptoUtil.GetHashValue(hash);
		}

		/// <summary>
		/// Builds a context with this engine's padding setting, certificate, any resume data and a
		/// fresh 32-byte random.
		/// </summary>
		private ConnectionContext CreateContext() {
			ConnectionContext context = new ConnectionContext();

			context.ClientState.SetEncrypting(strictPadding);
			context.ServerState.SetEncrypting(strictPadding);

			// IsServer is set from isClient; the Finished handling reads it that way.
			context.IsServer = isClient;
			context.Version = 0x0301;

			context.LocalCertificate = localCertificate;

			// Resume previous session
			if (activeContext != null) {
				// Carries the previous session id, peer certificate and master secret into a
				// renegotiation.
				context.ServerRandom = activeContext.ServerRandom;
				context.PeerCertificate = activeContext.PeerCertificate;
				context.SessionIdentifier = activeContext.SessionIdentifier;
			}

			if (resumableSession != null && resumableSession.IsValid()) {
				if (allowSessionResume && resumableSession.HasCacheKey(serverName)) {
					context.ServerRandom = resumableSession.GetSessionId();
					context.SessionIdentifier = resumableSession.GetMasterSecret();

					FireStatus("Resuming previous SSL session.");
				}
			}

			PacketBuffer random = new PacketBuffer();

			// The random is 4 bytes from ArrayCopier.c() divided by 1000, then 28 random bytes.
			random.WriteUInt32(ArrayCopier.c() / 1000);

			random.WriteBytes(CryptoUtil.GenerateRandomBytes(28));

			// The client random is kept in Secret and the server random in CipherSuiteId, which is
			// how the key derivation methods read them.
			if (isClient) {
				context.Secret = random.ToArray();
			} else {
				context.CipherSuiteId = random.ToArray();
			}

			return context;
		}

		/// <summary>
		/// Expands the master secret into record keys with seed server random then client random,
		/// and installs them.
		/// </summary>
		private void DeriveKeyBlock(ConnectionContext context) {
			byte[] masterSecret = context.SessionIdentifier;

			CipherSuite suite = context.ClientState.Transform; // Pending cipher suite

			byte[] label = context.IsTls10() ? SecurityProviderBase.EmptyBytes : TlsUtilities.KeyExpansionLabel;
			byte[] seed = TlsUtilities.ConcatNonEmpty(context.CipherSuiteId, context.Secret);
			
			byte[] keyBlock;
			PacketBuffer reader;
			byte[] clientKey, serverKey, clientIv, serverIv, clientMacKey, serverMacKey;

			// AEAD suites need 2 * (key length + 4) bytes. Example: 16-byte keys need 40: two keys
			// then two 4-byte implicit IVs.
			if (suite.IsCbcMode()) {
				//AEAD
				keyBlock = context.DeriveKeyWithSalt(masterSecret, label, seed, (2 * ((int) suite.KeyLength() + 4)));
				LogBytes("Key Block", keyBlock);

				reader = new PacketBuffer(keyBlock);

				// client write key, server write key, client write IV and server write IV
				clientKey = reader.ReadBytes(suite.KeyLength());
				serverKey = reader.ReadBytes(suite.KeyLength());

				clientIv = reader.ReadBytes(4);
				serverIv = reader.ReadBytes(4);

				context.SetWriteKeys(clientKey, SecurityProviderBase.EmptyBytes);
				context.SetReadKeys(serverKey, SecurityProviderBase.EmptyBytes);

				context.SetSequenceKeys(clientIv, serverIv);
			} else {
				// Other suites take a 256-byte block, read in order: two MAC keys, two keys, two
				// IVs.
				keyBlock = context.DeriveKeyWithSalt(masterSecret, label, seed, 256);
				LogBytes("Key Block", keyBlock);
				reader = new PacketBuffer(keyBlock);

				clientMacKey = reader.ReadBytes(suite.MacLength());
				LogBytes("Client MAC Key", clientMacKey);

				serverMacKey = reader.ReadBytes(suite.MacLength());
				LogBytes("Server MAC Key", serverMacKey);

				clientKey = reader.ReadBytes(suite.KeyLength());
				serverKey = reader.ReadBytes(suite.KeyLength());

				if (suite.IsExport()) {
					// Export suites derive final keys and IVs from the randoms.
					seed = TlsUtilities.ConcatNonEmpty(context.Secret, context.CipherSuiteId);
					// Export suites derive their final keys from the short keys and the randoms,
					// and their IVs from an empty secret.
					clientKey = context.DeriveKeyWithSalt(clientKey, TlsUtilities.ClientWriteKeyLabel, seed, suite.ExplicitIvLength());
					serverKey = context.DeriveKeyWithSalt(serverKey, TlsUtilities.ServerWriteKeyLabel, seed, suite.ExplicitIvLength());

					reader = new PacketBuffer(context.DeriveKeyWithSalt(SecurityProviderBase.EmptyBytes, TlsUtilities.IvBlockLabel, seed, ((int) suite.RecordIvLength()) * 2));
				}

				clientIv = reader.ReadBytes(suite.RecordIvLength());
				serverIv = reader.ReadBytes(suite.RecordIvLength());

				LogBytes("Client Encryption Key", clientKey);
				LogBytes("Server Encryption Key", serverKey);

				LogBytes("Client IV", clientIv);
				LogBytes("server IV", serverIv);

				context.SetMacKeys(clientMacKey, serverMacKey);

				context.SetWriteKeys(clientKey, clientIv);
				context.SetReadKeys(serverKey, serverIv);
			}
		}


		/// <summary>
		/// With TLS 1.3 enabled, 0x0303 and the TLS 1.3 versions are accepted even if TLS 1.2 is
		/// off.
		/// </summary>
		private bool IsVersionEnabled(short version) {
			if (version == 0x0300 && IsSsl3Enabled()) {
				return true;
			}

			if (version == 0x0301 && IsTls10Enabled()) {
				return true;
			}

			if (version == 0x0302 && IsTls11Enabled()) {
				return true;
			}

			if (version == 0x0303 && IsTls12Enabled()) {
				return true;
			}

			if (IsTls13Enabled()) {
				return ConnectionContext.IsTls13Version((int)version) || (version == 0x0303);
			}

			return false;
		}


		/// <summary>
		/// Validates the peer chain, reports warnings and errors, and lets the authentication event
		/// decide; refusal sends alert 46 and throws.
		/// </summary>
		private bool ValidateCertificate(CertificateRecord certificate, ObjectList certificates) {
			string[] warnings = new string[1];

			string[] messages = new string[1];
			string pemText = "";

			ObjectList pemList = new ObjectList();

			for (int i = 0; i < certificates.Y(); i++) {
				if (pemText.Length > 0) {
					pemText += "\r\n";
				}

				pemList.Add(TextUtil.kV(TextUtil.P((byte[]) certificates.e(i), "CERTIFICATE")));
				pemText += (string) pemList.e(i);
			}

			// The client passes serverName for name matching unless flag 0x80000000 is set, and on
			// TLS 1.2 passes its signature algorithm list.
			uint result = AsnKeyEncoder.VerifyChain(certificate, pemList, clientIdentity, serverNameIndication, validationFlags, isClient && (validationFlags & 0x80000000L) == 0 ? serverName : "", isClient && pendingContext.IsTls12() ? tls12SignatureAlgorithms : "", warnings, messages, checkCrl);

			if (checkCrl && result == TlsUtilities.InitialSequence) {
				FireStatus("CRL check OK.");
			}

			if (!TextUtil.ky(warnings[0])) {
				ReportError(280, warnings[0]);
			}

			// Result 280 aborts at once without asking the event handler.
			if (result == 280) {
				FireStatus(messages[0]);

				throw new ErrorCodeException(280, messages[0]);
			}

			string peerName = isClient ? "Server" : "Client";

			if (result != TlsUtilities.InitialSequence) {
				string errorMessage = "Error verifying " + peerName + " certificate: " + TextUtil.f((Int64) result, 4, true) + " " + messages[0];
				FireStatus(errorMessage);
				ReportError(280, errorMessage);
			}

			bool accepted = false;
			if (isClient) {
				accepted = FireServerAuthentication(TextUtil.kH(pemText), certificate, result, messages[0]);
			} else {
				accepted = FireClientAuthentication(TextUtil.kH(pemText), certificate, result, messages[0]);
			}

			if (!accepted) {
				SendAlert(2, 46);

				FireStatus(peerName + " certificate validation failed. Aborting connection...");

				throw new ErrorCodeException(280, peerName + " certificate validation failed. Connection aborted.");
			}

			return accepted;
		}

		/// <summary>
		/// Outgoing records are MACed with the write state.
		/// </summary>
		private void AppendMac(byte[] data, PacketBuffer output, long sequence, byte contentType) {
			byte[] mac = ComputeMac(activeContext.ServerState, data, 0, data.Length, sequence, contentType);

			output.WriteBytes(mac);
		}

		/// <summary>
		/// Uses the TLS MAC input for TLS 1.1 and later as reported by IsTls11OrLater, otherwise
		/// the SSL 3.0 form.
		/// </summary>
		private byte[] ComputeMac(CipherState cipherState, byte[] data, int offset, int length, long sequence, byte contentType) {
			if (activeContext.IsTls11OrLater()) {
				return ComputeTlsMac(cipherState, data, offset, length, sequence, contentType);
			} else {
				return ComputeSsl3Mac(cipherState, data, offset, length, sequence, contentType);
			}
		}

		private byte[] ComputeTlsMac(CipherState cipherState, byte[] data, int offset, int length, long sequence, byte contentType) {
			// MAC input is the 13-byte pseudo-header (sequence, type, version, length) followed by
			// the data.
			PacketBuffer input = new PacketBuffer(13 + length);

			input.WriteInt64(sequence);
			input.WriteByte(contentType);
			input.WriteInt16(activeContext.Version);
			input.WriteUInt16(length);
			input.WriteSegment(data, offset, length);

			return cipherState.Transform.ComputeMac(input.ToArray());

		}

		private byte[] ComputeSsl3Mac(CipherState cipherState, byte[] data, int offset, int length, long sequence, byte contentType) {
			CipherSuite suite = cipherState.Transform;
			byte[] macKey = suite.GetMacKey();
			byte[] innerPad = suite.GetInnerPad();
			// SSL 3.0 MAC: inner hash over key, pad1, sequence, type, length and data; outer hash
			// over key, pad2 and the inner hash. No version field is included.
			PacketBuffer input = new PacketBuffer(macKey.Length + 8 + 1 + 2 + length + innerPad.Length);
			input.WriteBytes(macKey);
			input.WriteBytes(innerPad);
			input.WriteInt64(sequence);
			input.WriteByte(contentType);
			input.WriteUInt16(length);
			input.WriteSegment(data, offset, length);
			string hashName = suite.GetHashName();
			byte[] innerHash = ComputeHash(hashName, input.ToArray());
			byte[] outer = TlsUtilities.ConcatThree(macKey, suite.GetOuterPad(), innerHash);
			return ComputeHash(hashName, outer);
		}

		private static byte[] ComputeHash(string hashName, byte[] data) {
			HashAlgorithm hash = CryptoUtil.CreateHmacAlgorithm(hashName);
			return hash.ComputeHash(data);
		}

		private void VerifyKeyExchangeSignature(byte[] parameters, PacketBuffer message, string hashName, bool isPss) {
			// Digest input is client random, server random and the parameter bytes.
			byte[] signed = TlsUtilities.ConcatThree(pendingContext.Secret, pendingContext.CipherSuiteId, parameters);

			HashAlgorithm hash = CreateSignatureHash(hashName);

			signed = hash.ComputeHash(signed);

			byte[] signature = message.ReadBytes(message.ReadInt16());

			// A failed check sends a warning-level alert 40 and then throws.
			if (!pendingContext.VerifySignatureWithFlag(signed, signature, hashName, isPss)) {
				SendAlert(1, 40);

				throw new ErrorCodeException(0x114, "Failed to verify key exchange signature");
			}
		}

		private byte[] SignKeyExchange(byte[] parameters, string hashName) {
			byte[] signed = TlsUtilities.ConcatThree(pendingContext.Secret, pendingContext.CipherSuiteId, parameters);

			HashAlgorithm hash = CreateSignatureHash(hashName);

			signed = hash.ComputeHash(signed);

			return pendingContext.SignHash(signed);
		}

		private byte[] GenerateSessionId() {
			return CryptoUtil.GenerateRandomBytes(32);
		}

		private void ClearBytes(byte[] data) {
			for (int i = 0; i < data.Length; i++) {
				data[i] = 0;
			}
		}

		private void StoreSession(SessionEntry session) {
			if (sessionCache != null) {
				sessionCache.Add(session);
			}
		}

		private SessionEntry LookupSession(byte[] sessionId) {
			if (sessionCache != null) {
				return sessionCache.Get(sessionId);
			} else {
				return null; //Not supported
			}
		}

		private Int16 GetHighestVersion() {
			// TLS 1.3 clients still announce 0x0303 as the legacy version, so it is returned for
			// TLS 1.3 too.
			if (IsTls12Enabled() || IsTls13Enabled()) {
				return 0x0303;
			}

			if (IsTls11Enabled()) {
				return 0x0302;
			}

			if (IsTls10Enabled()) {
				return 0x0301;
			}

			if (IsSsl3Enabled()) {
				return 0x0300;
			}

			throw new ErrorCodeException(0x116, "No supported protocol versions enabled");
		}

		private Int16 GetLowestVersion() {
			if (IsSsl3Enabled()) {
				return 0x0300;
			}

			if (IsTls10Enabled()) {
				return 0x0301;
			}

			if (IsTls11Enabled()) {
				return 0x0302;
			}

			if (IsTls12Enabled() || IsTls13Enabled()) {
				return 0x0303;
			}

			throw new ErrorCodeException(0x116, "No supported protocol versions enabled");
		}

		private string GetVersionName(Int16 version) {
			switch (version) {
				case 0x0300:
					return "SSL3.0";
				case 0x0301:
					return "TLS1.0";
				case 0x0302:
					return "TLS1.1";
				case 0x0303:
					return "TLS1.2";
				case 0x0304:
					return "TLS1.3";
			default :
					return "Unknown SSL/TLS version";
			}
		}

		/// <summary>
		/// Lowers the client's version to the highest enabled one, then checks it against the
		/// lowest enabled. Example: client 0x0303 with only 1.0 and 1.1 gives 0x0302; client 0x0301
		/// with only TLS 1.2 fails with alert 40.
		/// </summary>
		private short NegotiateVersion(Int16 version) {
			if (version < 0x0300) {
				throw new ErrorCodeException(0x116, "SSL 2.0 not supported");
			}

			if (version > 0x0303) {
				version = 0x0303;
			}

			if (version > 0x0302 && !IsTls12Enabled() && !IsTls13Enabled()) {
				version = (Int16) 0x0302;
			}

			if (version > 0x0301 && !IsTls11Enabled() && !IsTls12Enabled() && !IsTls13Enabled()) {
				version = (Int16) 0x0301;
			}

			if (version > 0x0300 && !IsTls10Enabled() && !IsTls11Enabled() && !IsTls12Enabled() && !IsTls13Enabled()) {
				version = (Int16) 0x0300;
			}

			if (version == 0x0300 && !IsSsl3Enabled()) {
				SendAlert(2, 40);
				throw new ErrorCodeException(0x114, "Client wants SSL3 protocol and it's disabled, or both SSL3 and TLS1 are disabled");
			}

			if (version < GetLowestVersion()) {
				SendAlert(2, 40);
				throw new ErrorCodeException(0x114, "Client wants " + GetVersionName(version) + " protocol, but the lowest enabled protocol is " + GetVersionName(GetLowestVersion()));
			}

			return (short) version;
		}

		static internal bool IsIpAddress(string value) {
			if (value == null || value.Length == 0) {
				return false;
			}

			try {
				IPAddress.Parse(value);

				return false;
			} catch {
				return true;
			}

		}

		/// <summary>
		/// Turns "hash-signature" pairs into two bytes each, dropping pairs with unknown names.
		/// Example: "sha256-rsa,sha1-dsa" gives 04 01 02 02.
		/// </summary>
		static internal byte[] EncodeSignatureAlgorithms(string value) {
			string[] entries = TextUtil.y(value, ",", true, true);

			ByteBuffer output = new ByteBuffer();

			for (int i = 0; i < entries.Length; i++) {
				string[] parts = TextUtil.y(entries[i], "-", true, true);
				if (parts.Length == 2) {
					int hashId = -1;
					int signatureId = -1;

					string hashName = parts[0].Trim().ToLower(CultureInfo.InvariantCulture);
					string signatureName = parts[1].Trim().ToLower(CultureInfo.InvariantCulture);

					if (hashName.Equals("none"))
						hashId = 0;
					else if (hashName.Equals("md5"))
						hashId = 1;
					else if (hashName.Equals("sha1"))
						hashId = 2;
					else if (hashName.Equals("sha224"))
						hashId = 3;
					else if (hashName.Equals("sha256"))
						hashId = 4;
					else if (hashName.Equals("sha384"))
						hashId = 5;
					else if (hashName.Equals("sha512"))
						hashId = 6;
					else if (hashName.Equals("all"))
						hashId = 255;

					if (signatureName.Equals("anonymous"))
						signatureId = 0;
					else if (signatureName.Equals("rsa"))
						signatureId = 1;
					else if (signatureName.Equals("dsa"))
						signatureId = 2;
					else if (signatureName.Equals("ecdsa"))
						signatureId = 3;
					else if (signatureName.Equals("all"))
						signatureId = 255;

					if (hashId >= 0 && signatureId >= 0) {
						output.G(new byte[] {(byte) hashId, (byte) signatureId});
					}
				}
			}

			return output.U();
		}


		static internal string GetHashAlgorithmName(int scheme) {
			// Only the high byte decides. Example: 0x0401 gives SHA256, while 0x0804 has high byte
			// 8 and gives an empty string.
			int hashId = ((scheme & 0xFF00) >> 8);
			if (hashId == 0) {
				return "";
			} else if (hashId == 1) {
				return "MD5";
			} else if (hashId == 2) {
				return "SHA1";
			} else if (hashId == 3) {
				return "SHA224";
			} else if (hashId == 4) {
				return "SHA256";
			} else if (hashId == 5) {
				return "SHA384";
			} else if (hashId == 6) {
				return "SHA512";
			} else if (hashId == 255) {
				return "";
			} else {
				return "";
			}
		}

		static internal string FormatCipherSuites(int[] suites) {
			TextBuffer text = new TextBuffer();

			text.AppendText("Cipher Suites:\r\n    ");

			for (int i = 0; i < suites.Length; i++) {
				if (i > 0) text.AppendText(";\r\n    ");
				text.AppendText(CipherSuite.LookupName(suites[i]));
			}

			return text.ToText();
		}

		static internal string FormatSelectedVersion(int version) {
			TextBuffer text = new TextBuffer();

			text.AppendText("Selected TLS Version: ");
			switch (version) {
				case 0x0303:
					text.AppendText("TLS1.2");
					break;
				case 0x0302:
					text.AppendText("TLS1.1");
					break;
				case 0x0301:
					text.AppendText("TLS1.0");
					break;
				case 0x0300:
					text.AppendText("SSL3.0");
					break;
			default :
					if (ConnectionContext.IsTls13Version((int)(short)(version & 0xFFFF))) { 
						text.AppendText("TLS1.3");
					} else {
						text.AppendText("Unknown (" + version + ")");
					}
					break;
			}

			return text.ToText();
		}

		internal string FormatEnabledVersions() {
			TextBuffer text = new TextBuffer();

			text.AppendText("Enabling TLS versions: ");
			if (IsTls13Enabled()) text.AppendText("TLS1.3 ");
			if (IsTls12Enabled()) text.AppendText("TLS1.2 ");
			if (IsTls11Enabled()) text.AppendText("TLS1.1 ");
			if (IsTls10Enabled()) text.AppendText("TLS1.0 ");
			if (IsSsl3Enabled()) text.AppendText("SSL3.0");
			return text.ToText();
		}

		internal void LogDebug(string message) {
			if (!debugEnabled) return;
			FireStatus("==" + message);
		}

		/// <summary>
		/// Hex dump with 16 bytes per line and printable ASCII to the right; bytes outside 32..126
		/// show as dots.
		/// </summary>
		internal void LogBytes(string label, byte[] data) {
			if (!debugEnabled) return;

			string output = "==" + label + "==(" + data.Length + " bytes)\r\n";
			string hexDigits = "0123456789ABCDEF";
			string ascii = "";

			for (int i = 0; i < data.Length; ++i) {
				output = output + hexDigits[(data[i] & 0xF0) >> 4] + hexDigits[data[i] & 0x0F] + " ";
				if (data[i] < 32 || data[i] > 126) {
					ascii += '.';
				} else {
					ascii += (char) data[i];
				}
				if ((i + 1) % 16 == 0) {
					output += "    " + ascii + "\r\n";
					ascii = "";
				}
			}
			//Line up ascii values properly if the array is not an even multiple of 16
			if (ascii.Length > 0) {
				// A short last line is padded three characters per missing byte so its ASCII
				// column lines up.
				for (int i = 0; i < 16 - ascii.Length; ++i) {
					output += "   ";
				}
				output += "    " + ascii;
			}
			FireStatus(output);
		}
		internal void TraceRecord(PacketBuffer record, PacketBuffer encrypted, bool outgoing) {
			if (!traceEnabled) return;

			byte[] plainBytes = record.ToArray();
			byte[] encryptedBytes = (encrypted != null) ? encrypted.ToArray() : SecurityProviderBase.EmptyBytes;

			DistinguishedNameReader output = new DistinguishedNameReader();
			DistinguishedNameReader description = new DistinguishedNameReader();

			// For handshake records, byte 5 is the message type, right after the 5-byte record
			// header.
			int contentType = plainBytes[0];
			if (contentType == 22) {
				// Handshake Protocol

				int messageType = plainBytes[5];
				switch (messageType) {
					case 1:
						description.W("Handshake Protocol: Client Hello");
						break;
					case 2:
						description.W("Handshake Protocol: Server Hello");
						break;
					case 11:
						description.W("Handshake Protocol: Certificate");
						break;
					case 12:
						description.W("Handshake Protocol: Server Key Exchange");
						break;
					case 13:
						description.W("Handshake Protocol: Certificate Request");
						break;
					case 15:
						description.W("Handshake Protocol: Certificate Verify");
						break;
					case 14:
						description.W("Handshake Protocol: Server Hello Done");
						break;
					case 16:
						description.W("Handshake Protocol: Client Key Exchange");
						break;
					case 20:
						description.W("Handshake Protocol: Finished");
						break;
					case 0:
						description.W("Handshake Protocol: Hello Request");
						break;
					case 6:
						description.W("Handshake Protocol: Hello Retry Request");
						break;
					case 4:
						description.W("Handshake Protocol: New Session Ticket");
						break;
					case 8:
						description.W("Handshake Protocol: Encrypted Extensions");
						break;
				default :
						description.d("Handshake Protocol: Unknown (%d)", messageType);
						break;
				}
			} else if (contentType == 20) {
				description.W("ChangeCipherSpecProtocol: ChangeCipherSpec");
			} else if (contentType == 21) {
				description.W("Alert");
			} else if (contentType == 23) {
				description.W("Application Data Protocol: Application Data");
			} else {
				description.d("Unknown SSL Content Type (%d)", contentType);
			}

			// The size shown is the encrypted length when known, else the plaintext length.
			output.d("[TLS] %s %s (%d bytes)\r\n", outgoing ? "Outgoing" : "Incoming", description.G(), encryptedBytes.Length > 0 ? encryptedBytes.Length : plainBytes.Length);
			if (encrypted != null) {
				output.Na(encryptedBytes);
				output.p("\r\n-----Decrypted (%d bytes)-----\r\n", plainBytes.Length);
			}
			output.Na(plainBytes);
			FireStatus(output.G());
		}

		/// <summary>
		/// True for the five EC group ids; the ffdhe groups and any other value give false.
		/// </summary>
		static public bool IsEcGroupId(int groupId) {
			switch (groupId) {
				case 0x17:
				case 0x18:
				case 0x19:
				case 0x1D:
				case 0x1E:
					return true;
			}

			return false;
		}

		/// <summary>
		/// Checks each "hash-signature" entry against the names EncodeSignatureAlgorithms knows and
		/// throws error 202 on the first bad one; null or blank gives an empty string.
		/// </summary>
		static public string ValidateTls12SignatureAlgorithms(string value) {
			if (value == null) return "";
			value = value.Trim();
			if (value.Length == 0) return "";

			string[] entries = TextUtil.y(value, ",", true, false);

			for (int i = 0; i < entries.Length; ++i) {
				string[] parts = TextUtil.y(entries[i], "-", true, false);
				if (parts.Length != 2) {
					throw new ErrorCodeException(202, "Invalid " + "TLS12SignatureAlgorithms" + " value '" + entries[i] + "'.");
				}
				string hashName = parts[0].Trim().ToLower(CultureInfo.InvariantCulture);
				string signatureName = parts[1].Trim().ToLower(CultureInfo.InvariantCulture);
				if ((hashName.Equals("none") || hashName.Equals("md5") || hashName.Equals("sha1") || hashName.Equals("sha224") || hashName.Equals("sha256") || hashName.Equals("sha384") || hashName.Equals("sha512") || hashName.Equals("all")) &&
					(signatureName.Equals("anonymous") || signatureName.Equals("rsa") || signatureName.Equals("dsa") || signatureName.Equals("ecdsa") || signatureName.Equals("all"))) {
				} else {
					throw new ErrorCodeException(202, "Invalid " + "TLS12SignatureAlgorithms" + " value '" + entries[i] + "'.");
				}
			}

			return value;
		}

		static public string ValidateTls13SignatureAlgorithms(string value) {
			if (value == null) return "";
			value = value.Trim();
			if (value.Length == 0) return "";

			string[] entries = TextUtil.y(value, ",", true, false);

			for (int i = 0; i < entries.Length; ++i) {
				// Each entry must appear within the fixed scheme list string.
				if (!"rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448".Contains(entries[i])) {
					throw new ErrorCodeException(202, "Invalid " + "TLS13SignatureAlgorithms" + " value '" + entries[i] + "'.");
				}
			}

			return value;
		}

		static public string ValidateSupportedGroups(string value, bool tls13) {
			if (value == null) return "";
			value = value.Trim();
			if (value.Length == 0) return "";

			string[] entries = TextUtil.y(value, ",", true, false);

			// TLS 1.3 allows the X25519, X448, NIST and ffdhe groups; earlier versions allow only
			// the three NIST curves.
			string allowed = tls13
				? "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192"
				: "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

			for (int i = 0; i < entries.Length; ++i) {
				if (!allowed.Contains(entries[i])) {
					throw new ErrorCodeException(202, "Invalid " + "TLSSupportedGroups" + " value '" + entries[i] + "'.");
				}
			}

			return value;
		}

		/// <summary>
		/// Used as the ec_point_formats list by both hello builders.
		/// </summary>
		static public int[] SignatureSchemeIds = new int[] { 0 };

	}
}
