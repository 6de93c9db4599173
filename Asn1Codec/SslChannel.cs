/*
 * Runs a TLS/SSL channel over the platform's native security provider, as either client or server,
 * sitting between a byte stream and the application. BeginHandshake picks or reuses a credential
 * and, for a client, sends the first handshake token. Incoming network bytes then arrive through
 * WriteApplicationData and ProcessReceived, which loops ProcessHandshake until the context is
 * established and then DecryptRecords for each record. receiveBuffer is shared by all of these:
 * plaintext sits at its front up to decryptedLength, and bytes not yet processed run on to
 * bufferLength. QueryStreamSizes must run after the handshake so SendData can encrypt in chunks
 * that fit the provider's header, message and trailer sizes.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using nsoftware.Sys.Internal.Public;

namespace Asn1Codec
{
	// Internal implementation of Windows SSLStream.
	internal sealed class SslChannel : ClientBase, IRequestHandle
	{
		/// <summary>
		/// Set once by the static constructor from the OS version (major 5, minor 1);
		/// DecryptRecords uses it to detect end-of-session on that system.
		/// </summary>
		public static bool IsWindowsXP;

		/// <summary>
		/// Set once by the static constructor; when false, InitializeHandshake drops any ALPN
		/// extension and warns instead of passing it on.
		/// </summary>
		public static bool SupportsAlpn;

		static SslChannel()
		{
			IsWindowsXP = false;
			SupportsAlpn = false;
			Version version = Environment.OSVersion.Version;
			IsWindowsXP = version.Major == 5 && version.Minor == 1;
			try
			{
				// The packed version holds major in the high 16 bits and minor in the low 16:
				// 0x00060003 gives major 6, minor 3, so SupportsAlpn is true, while 6.2 gives
				// false. If the call throws, SupportsAlpn stays false.
				int ntVersion = RtlLib.GetWin32NTVersion();
				int minor = ntVersion & 65535;
				int major = ntVersion >> 16;
				SupportsAlpn = major > 6 || (major == 6 && minor >= 3);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// True while incoming records must be decrypted; DecryptRecords clears it when the peer
		/// ends the session, while sessionOpen stays true until Shutdown has sent the closing
		/// token.
		/// </summary>
		private bool secured = false;

		/// <summary>
		/// True once the handshake completes; SendData encrypts only while this is set and writes
		/// raw bytes otherwise, and Shutdown acts only when it is set.
		/// </summary>
		private bool sessionOpen = false;

		/// <summary>
		/// Set when the peer closes; once the buffer drains, ReadPendingBytes and ProcessReceived
		/// stop filtering on the stream.
		/// </summary>
		private bool remoteClosed = false;

		/// <summary>
		/// While true, ProcessReceived routes input to ProcessHandshake, HasPendingData reports
		/// nothing and SendData refuses to send.
		/// </summary>
		private bool handshaking = false;

		private bool isClient = true;

		/// <summary>
		/// Set by DecryptRecords when the peer asks to renegotiate; ProcessReceived consumes it and
		/// returns the channel to handshaking.
		/// </summary>
		private bool renegotiationRequested = false;

		private bool allowSessionResume = false;

		private bool requestClientCert = true;

		private bool credentialOption = false;

		private bool includeCertificateChain = false;

		private bool allowRenegotiation = true;

		private bool checkCrl = false;

		private int credentialFlags = 0;

		private int enabledProtocols = 0;

		private int policyFlags = 0;

		/// <summary>
		/// Count of plaintext bytes at the start of receiveBuffer ready for the application.
		/// </summary>
		private int decryptedLength = 0;

		/// <summary>
		/// Count of all valid bytes in receiveBuffer, plaintext plus bytes not yet decrypted or
		/// passed on; it is never below decryptedLength.
		/// </summary>
		private int bufferLength = 0;

		/// <summary>
		/// headerSize, maxMessageSize and trailerSize come from QueryStreamSizes; SendData places
		/// each plaintext chunk at headerSize within sendBuffer.
		/// </summary>
		private int headerSize = 0;

		private int maxMessageSize = 0;

		private int trailerSize = 0;

		private int chainEngineFlags = 0;
		private string expectedHostName = "";
		private string serverName = "";
		private string credentialText = "";
		private string alpnProtocols = "";

		private string negotiatedAlpn = "";

		/// <summary>
		/// Filled by DescribeConnection and DescribeSelectedCipherSuite with the negotiated
		/// version, cipher, key sizes and suite, and returned as is by GetConnectionInfo.
		/// </summary>
		private Hashtable connectionInfo = new Hashtable(6);
		private string trustedCaCertificates = "";
		private byte[] receiveBuffer = null;
		private byte[] sendBuffer = null;

		/// <summary>
		/// sendLock serializes SendData; receiveLock serializes WriteApplicationData and everything
		/// it drives in ProcessReceived.
		/// </summary>
		private object sendLock = new object();
		private object receiveLock = new object();

		/// <summary>
		/// Credential handle that GetResumableSession and SetResumableSession let another channel
		/// reuse; BeginHandshake keeps it only when its stored parameters match the current ones.
		/// </summary>
		private CredentialHandle credential = null;

		/// <summary>
		/// Native security context created by the first handshake call and passed by ref to every
		/// later provider call; DeleteContext releases it.
		/// </summary>
		private SecHandle context = null;

		private CertificateRecord localCertificate = null;
		private IByteStream stream = null;
		private ISslEvents events = null;

		public SslChannel(bool isClient, bool credentialOption, int credentialFlags, string credentialText, int policyFlags, bool allowSessionResume, int chainEngineFlags, bool includeCertificateChain) : base(new object())
		{
			this.isClient = isClient;
			this.credentialOption = credentialOption;
			this.credentialFlags = credentialFlags;
			this.credentialText = credentialText;
			this.policyFlags = policyFlags;
			this.allowSessionResume = allowSessionResume;
			this.chainEngineFlags = chainEngineFlags;
			this.includeCertificateChain = includeCertificateChain;
		}

		~SslChannel()
		{
			try
			{
				// Releases the native context when the object is collected; any exception is
				// swallowed, since a finalizer must not throw.
				DeleteContext();
			}
			catch
			{
			}
		}

		public void SetExpectedHostName(string value)
		{
			expectedHostName = value;
		}

		public void SetServerName(string value)
		{
			serverName = value;
		}

		public void SetRequestClientCert(bool value)
		{
			requestClientCert = value;
		}

		public void SetLocalCertificate(CertificateRecord value)
		{
			localCertificate = value;
		}

		public object GetResumableSession()
		{
			// Returns the credential object itself, so a later channel given it through
			// SetResumableSession can skip acquiring a new one in BeginHandshake.
			return credential;
		}

		public void SetResumableSession(object value)
		{
			credential = (CredentialHandle)value;
		}

		public void SetEnabledProtocols(int value)
		{
			enabledProtocols = value;
		}

		public void SetSessionCache(SessionCache value)
		{
		}

		public void SetEventSink(object value)
		{
			if (value is ISslEvents) events = (ISslEvents)value;
		}

		public void SetAllowSessionResume(bool value)
		{
			allowSessionResume = value;
		}

		public void SetRenegotiating(bool value)
		{
			// Stores into includeCertificateChain, which decides whether VerifyCertificate returns
			// the whole chain or only the peer certificate.
			includeCertificateChain = value;
		}

		public void SetSendRenegotiationInfo(bool value)
		{
			// Stores into allowRenegotiation, which DecryptRecords checks when the peer asks to
			// renegotiate and when decryption fails.
			allowRenegotiation = value;
		}

		public object GetSessionData()
		{
			return context;
		}

		public void SetAlpnProtocols(string value)
		{
			alpnProtocols = value;
		}

		public string GetSynchronizeEvents()
		{
			// Returns the ALPN protocols that ParseServerHello read from the server's reply,
			// comma-separated, or an empty string.
			return negotiatedAlpn;
		}

		public void SetCheckCrl(bool value)
		{
			checkCrl = value;
		}

		public void SetClientIdentity(string value)
		{
			// Stores PEM text in trustedCaCertificates, which ProcessHandshake uses as extra trust
			// anchors when the platform rejects the peer chain.
			trustedCaCertificates = value;
		}

		public Hashtable GetConnectionInfo()
		{
			return connectionInfo;
		}

		public void BeginHandshake(IByteStream value)
		{
			// Resets per-session state so the same object can start a fresh handshake; events is
			// used below without a null check, so SetEventSink must already have supplied an
			// ISslEvents.
			stream = value;
			receiveBuffer = new byte[65536];
			remoteClosed = false;
			secured = sessionOpen = false;
			negotiatedAlpn = "";
			handshaking = true;

			try
			{
				IntPtr certificateHandle = localCertificate == null ? IntPtr.Zero : localCertificate.GetNativeHandle();

				// A resumed credential survives only if MatchesParameters confirms it was acquired
				// with the same protocols, role, certificate and options; otherwise it is disposed
				// and a new one is acquired below.
				if (allowSessionResume && credential != null)
				{
					if (!credential.MatchesParameters(enabledProtocols, isClient, requestClientCert, credentialOption, credentialFlags, expectedHostName, credentialText, certificateHandle))
					{
						credential.Dispose();
						credential = null;
					}
				}

				if (!(allowSessionResume && credential != null))
				{
					try
					{
						if (credential != null)
						{
							credential.Dispose();
							credential = null;
						}
						// Provider failures while acquiring credentials are rethrown as error 273,
						// and the outer catch wraps that again in an ErrorCodeException.
						SecHandle handle = CertLib.AcquireCredentials(enabledProtocols, isClient, requestClientCert, credentialOption, credentialFlags, expectedHostName, credentialText, certificateHandle, (SecHandle)null);
						credential = new CredentialHandle(handle);
						credential.SetParameters(enabledProtocols, isClient, requestClientCert, credentialOption, credentialFlags, expectedHostName, credentialText, certificateHandle);
						events.FireSSLStatus(DescribeProtocols(enabledProtocols));
					}
					catch (NSSystemException ex)
					{
						throw new ErrorCodeException(ex, 273, ex.Message);
					}
				}
				else
				{
					events.FireSSLStatus("Resuming previous SSL session.");
				}

				// Only the client speaks first; a server waits for the peer's first handshake
				// bytes to arrive through WriteApplicationData.
				if (isClient)
				{
					events.FireSSLStatus("Starting secure channel handshake.");
					InitializeHandshake();
				}
				decryptedLength = bufferLength;
			}
			catch (Exception ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		public bool HasPendingData()
		{
			// Secured: only decrypted plaintext counts. Not secured and not handshaking: raw bytes
			// pass straight through. Handshaking: nothing is for the application yet.
			if (secured)
			{
				return decryptedLength > 0;
			}
			if (!handshaking)
			{
				return bufferLength > 0;
			}
			return false;
		}

		public int ReadPendingBytes(byte[] destination, int offset, int count)
		{
			// Clamps count to the room in destination and then to the readable bytes. With
			// decryptedLength 100, bufferLength 300 and count 40, it copies 40 bytes, shifts the
			// other 260 to the front and leaves 60 and 260.
			count = Math.Min(destination.Length - offset, count);

			if (secured)
			{
				count = Math.Min(decryptedLength, count);
			}
			else
			{
				count = Math.Min(bufferLength, count);
			}
			Array.Copy(receiveBuffer, 0, destination, offset, count);
			Array.Copy(receiveBuffer, count, receiveBuffer, 0, bufferLength - count);
			bufferLength -= count;

			if (secured)
			{
				decryptedLength -= count;
			}

			// After the peer's close, once everything buffered is consumed, the session is shut
			// down and the stream stops filtering.
			if (remoteClosed && bufferLength == 0)
			{
				Shutdown();
				stream.StopFiltering(true);
			}
			return count;
		}

		public void WriteApplicationData(byte[] data, int offset, int count)
		{
			lock (receiveLock)
			{
				// Grows the buffer only when the new bytes do not fit after bufferLength. The new
				// size is bufferLength + count + 1, and the old contents are copied in full first.
				if (count > receiveBuffer.Length - bufferLength)
				{
					byte[] grown = new byte[bufferLength + count + 1];
					Array.Copy(receiveBuffer, 0, grown, 0, receiveBuffer.Length);
					receiveBuffer = grown;
				}
				Array.Copy(data, offset, receiveBuffer, bufferLength, count);
				// ProcessReceived is passed only the count; it adds it to bufferLength, so the
				// bytes must already be in place right after the old bufferLength.
				ProcessReceived(count);
			}
		}

		private void ProcessReceived(int count)
		{
			// Zero bytes means the peer disconnected; during a handshake this is reported and
			// handshaking is cleared so data is no longer held back.
			if (count == 0)
			{
				if (handshaking)
				{
					events.FireSSLStatus("Remote end disconnected during SSL handshake.");
					handshaking = false;
				}
			}
			else
			{
				bufferLength += count;

				if (handshaking)
				{
					events.FireSSLStatus("Receiving " + count + " bytes of handshake data.");
				}

				// Loops while the last step reports more unprocessed input. ProcessHandshake can
				// finish the handshake in the middle, and the next pass then decrypts any records
				// that followed it in the same read.
				bool more = secured || handshaking;
				while (more)
				{
					// A server switches straight back to handshaking inside the loop, since the
					// client's handshake records are already in the buffer.
					if (renegotiationRequested && !isClient)
					{
						handshaking = true;
						renegotiationRequested = false;
					}

					if (handshaking)
					{
						more = ProcessHandshake();
					}
					else if (secured)
					{
						more = DecryptRecords();
					}
				}
			}

			// A client that was asked to renegotiate sends a new opening token here, after the
			// loop has drained, so later input goes to ProcessHandshake.
			if (renegotiationRequested)
			{
				if (isClient)
				{
					InitializeHandshake();
				}

				handshaking = true;
				renegotiationRequested = false;
			}

			if (!handshaking)
			{
				// Hands readable bytes (plaintext when secured, raw bytes otherwise) to the
				// stream, which returns how many it took; those are dropped from the front and the
				// rest shifted down.
				int available = secured ? decryptedLength : bufferLength;
				available = stream.ReadBytes(receiveBuffer, 0, available);

				if (secured)
				{
					decryptedLength -= available;
				}
				bufferLength -= available;
				Array.Copy(receiveBuffer, available, receiveBuffer, 0, bufferLength);
			}

			if (remoteClosed && bufferLength == 0)
			{
				stream.StopFiltering(true);
			}
		}

		public void SendData(byte[] data, int offset, int count, int mode)
		{
			lock (sendLock)
			{
				ThrowAndClearErrors();

				// Application data cannot be sent mid-handshake; it is rejected with a
				// SocketException carrying code 10035.
				if (handshaking)
				{
					throw new SocketException(10035);
				}

				if (sessionOpen)
				{
					// Encrypts in pieces of at most maxMessageSize. With maxMessageSize 16384, a
					// 40000-byte send becomes records of 16384, 16384 and 7232 plaintext bytes,
					// each encrypted in place in sendBuffer and written as one unit.
					while (count > 0)
					{
						int chunk = Math.Min(count, maxMessageSize);
						Array.Copy(data, offset, sendBuffer, headerSize, chunk);
						int encrypted;

						try
						{
							encrypted = SSLSockFilter.Encrypt(sendBuffer, headerSize, trailerSize, chunk, context);
						}
						catch (NSSystemException ex)
						{
							throw new ErrorCodeException(ex, 283, ex.Message);
						}
						stream.WriteBytes(sendBuffer, 0, encrypted, 1, chunk);

						// Mode 2 also hands the stream a private copy of each plaintext chunk;
						// mode 3 hands it null once per chunk.
						if (mode == 2)
						{
							byte[] copy = new byte[chunk];
							Array.Copy(data, offset, copy, 0, chunk);
							stream.WriteBuffer(copy);
						}
						else if (mode == 3)
						{
							stream.WriteBuffer(null);
						}
						count -= chunk;
						offset += chunk;
					}
				}
				else
				{
					// Before the session is open, bytes go to the stream unencrypted, with the
					// caller's mode passed through.
					stream.WriteBytes(data, offset, count, mode, count);
				}
			}
		}

		private void InitializeHandshake()
		{
			SecBuffer token = default(SecBuffer);
			uint contextAttributes = 0u;
			ulong expiry = 0ul;
			uint requestFlags = 49436u;
			int status;
			// Builds the ALPN block from alpnProtocols; null means no extension, which is also
			// forced when the system lacks ALPN support.
			byte[] alpn = BuildAlpnExtension();

			if (alpn != null && !SupportsAlpn)
			{
				alpn = null;

				if (events != null)
				{
					events.FireSSLStatus("WARNING: The ALPN extension is not supported on this system. The ALPN extension is only supported on Windows 8.1/Windows Server 2012 or later.");
				}
			}

			if (alpn == null)
			{
				status = SSLSockFilter.InitalizeSecurityContext(credential.GetCredentialHandle(), serverName, requestFlags, ref contextAttributes, ref expiry, ref context, (byte[])null, 0u, ref token);
			}
			else
			{
				status = SSLSockFilter.InitalizeSecurityContext(credential.GetCredentialHandle(), serverName, requestFlags, ref contextAttributes, ref expiry, ref context, alpn, 18u, ref token);
			}

			// A token is sent only when this status comes back with a non-null, non-empty buffer;
			// the provider-allocated buffer is freed even if sending throws.
			if (status == 590610 && token.cbBuffer != 0 && SSLSockFilter.GetPVBuffer(token) != IntPtr.Zero)
			{
				try
				{
					if (events != null)
					{
						// The outgoing token is the client's own first handshake message, so
						// DescribeCipherSuites lists the cipher suites this client offers.
						events.FireSSLStatus(DescribeCipherSuites(SSLSockFilter.GetBuffer(token)));
						events.FireSSLStatus("Sending " + token.cbBuffer + " bytes of handshake data.");
					}
					SendToken(token);
					handshaking = true;
				}
				finally
				{
					SSLSockFilter.FreeContextBuffer(token);
				}
			}
		}

		private bool ProcessHandshake()
		{
			SecBuffer[] inBuffers = new SecBuffer[2];
			SecBuffer outBuffer = default(SecBuffer);
			uint contextAttributes = 0u;
			ulong expiry = 0ul;
			uint requestFlags = 49436u;
			bool isServer = !isClient;
			string peer = isServer ? "client" : "server";
			string message;

			// A server adds bit 2 to the request flags so the provider asks the client for a
			// certificate.
			if (isServer && requestClientCert)
			{
				requestFlags |= 2u;
			}
			int status = SSLSockFilter.GetSecurityContext(receiveBuffer, inBuffers, requestFlags, credential.GetCredentialHandle(), isServer, bufferLength, decryptedLength, ref outBuffer, ref context, ref contextAttributes, ref expiry);

			// An output token is processed on success, on the status that needs another round, or
			// on a failure whose returned attributes carry bit 16384, so a token produced
			// alongside a failure is still sent.
			if (status == 0 || status == 590610 || (status < 0 && (contextAttributes & 16384u) != 0u))
			{
				if (isServer)
				{
					// GetHandshakeType reads the first message byte after the record header: 1 is
					// checked here on the server and 2 below on the client, and only those records
					// are parsed for status reports.
					if (GetHandshakeType(receiveBuffer) == 1)
					{
						int recordLength = 0;

						if (outBuffer.cbBuffer != 0 && ParseClientHello(receiveBuffer, ref recordLength))
						{
							events.FireSSLStatus(DescribeCipherSuites(receiveBuffer));
							events.FireSSLStatus(DescribeVersion(SSLSockFilter.GetBuffer(outBuffer)));
							events.FireSSLStatus(DescribeSelectedCipherSuite(SSLSockFilter.GetBuffer(outBuffer)));
						}
					}
				}
				else
				{
					if (GetHandshakeType(receiveBuffer) == 2)
					{
						int recordLength = 0;

						if (ParseServerHello(receiveBuffer, ref recordLength))
						{
							events.FireSSLStatus(DescribeVersion(receiveBuffer));
							events.FireSSLStatus(DescribeSelectedCipherSuite(receiveBuffer));

							// ParseServerHello has by now replaced recordLength with the handshake
							// body length from its 24-bit field, so this check uses that value,
							// not the record header's.
							if (recordLength >= 16384)
							{
								events.FireSSLStatus("Error in response record: The server returned a record larger than the maximum supported size (16K).");
							}
						}
					}
				}

				if (outBuffer.cbBuffer != 0 && SSLSockFilter.GetPVBuffer(outBuffer) != IntPtr.Zero)
				{
					try
					{
						events.FireSSLStatus("Sending " + outBuffer.cbBuffer + " bytes of handshake data.");
						SendToken(outBuffer);
					}
					finally
					{
						SSLSockFilter.FreeContextBuffer(outBuffer);
					}
				}
			}

			// This status means the buffered bytes hold no complete message yet; returning false
			// ends the loop in ProcessReceived until more data arrives.
			if (status == -2146893032)
			{
				return false;
			}

			if (status < 0)
			{
				// Any other failure reports error 276 through CompleteHandshake and tears the
				// connection down with Abort.
				message = "Error during handshake: " + NSSystem.FormatMessage(status);
				handshaking = false;
				CompleteHandshake(new ErrorCodeException(276, message));
				Abort();
			}
			// bufferLength is reset to decryptedLength and then updated by SaveExtra from
			// inBuffers; the final return compares the two to decide whether ProcessReceived
			// should call again.
			bufferLength = decryptedLength;
			SSLSockFilter.SaveExtra(receiveBuffer, inBuffers, ref bufferLength);

			if (status == 0)
			{
				// The peer certificate is checked everywhere except on a server that did not
				// request a client certificate.
				if (!(isServer && !requestClientCert))
				{
					IntPtr certificateContext = IntPtr.Zero;
					string statusText = null;
					string subject = null;
					string issuer = null;
					string certificate = null;
					string chain = "";
					try
					{
						int result = SSLSockFilter.QueryContextAttributes(context, ref certificateContext);

						if (result != 0)
						{
							message = "Can't find " + peer + " certificate. Error " + result.ToString("X8");
							events.FireSSLStatus(message);
							NotifyError(new ErrorCodeException(280, message));
						}
						else
						{
							// A server verifies with an empty host name and policy type 1; a
							// client verifies against serverName with policy type 2.
							result = VerifyCertificate(certificateContext, isServer ? "" : serverName, (uint)(isServer ? 1 : 2), ref statusText, ref subject, ref issuer, ref certificate, ref chain);

							// -2146762481 is 0x800B010F as a signed int, which VerifyCertificate's
							// switch reports as a CN name mismatch. If TlsUtilities finds
							// serverName in the certificate's name or alternative names,
							// verification is repeated once with the top bit of policyFlags set
							// and the bit cleared again afterwards. Any exception keeps the first
							// result.
							if (result == -2146762481 && (policyFlags & 2147483648L) == 0L && !TextUtil.ky(serverName))
							{
								try
								{
									CertificateRecord record = new CertificateRecord(TextUtil.kH(certificate));

									if (TlsUtilities.MatchCommonName(record.GetName(), serverName) || TlsUtilities.MatchSubjectAltName(record.GetSubjectKeyIdentifier(), serverName))
									{
										policyFlags = (int)(policyFlags | 2147483648L);
										result = VerifyCertificate(certificateContext, isServer ? "" : serverName, (uint)(isServer ? 1 : 2), ref statusText, ref subject, ref issuer, ref certificate, ref chain);
										policyFlags = (int)(policyFlags & 2147483647L);
									}
								}
								catch (Exception)
								{
								}
							}

							// The CRL check runs only after the platform accepted the chain; it
							// rebuilds the leaf from the first PEM block of chain. A failure
							// forces result 1359 and a revoked status text, so the accept flag
							// below starts false.
							if (result == 0 && checkCrl)
							{
								string[] certificates = AsnKeyEncoder.SplitPemCertificates(chain);
								CertificateRecord leaf = new CertificateRecord(7, certificates[0], "", subject);
								string[] errors = new string[1];
								string[] details = new string[1];
								uint verifyResult = AsnKeyEncoder.VerifyChain(leaf, new ObjectList(), chain, "", 0, "", "", errors, details, true);

								if (verifyResult == 0u)
								{
									events.FireSSLStatus("CRL check OK.");
									result = 0;
									statusText = "OK";
								}
								else
								{
									result = 1359;
									statusText = "The certificate was revoked.";
									events.FireSSLStatus("CRL check failed.");
									NotifyError(new ErrorCodeException(280, "CRL check failed"));
								}
							}

							// -2146762487 and -2146762486 are 0x800B0109 and 0x800B010A, which the
							// switch reports as an untrusted root and a badly built chain. The
							// chain is then re-verified against trustedCaCertificates, with every
							// certificate after the leaf passed as an intermediate.
							if ((result == -2146762487 || result == -2146762486) && !TextUtil.ky(trustedCaCertificates))
							{
								string[] certificates = AsnKeyEncoder.SplitPemCertificates(chain);
								CertificateRecord leaf = new CertificateRecord(7, certificates[0], "", "*");
								ObjectList intermediates = new ObjectList();

								for (int index = 1; index < certificates.Length; index++)
								{
									intermediates.Add(certificates[index]);
								}
								string[] errors = new string[1];
								string[] details = new string[1];
								uint verifyResult = AsnKeyEncoder.VerifyChain(leaf, intermediates, trustedCaCertificates, "", 0, "", "", errors, details, false);

								if (verifyResult == 0u)
								{
									events.FireSSLStatus("Verified certificate chain with trusted CA certificates successfully");
									result = 0;
									statusText = "OK";
								}
								else
								{
									events.FireSSLStatus("Verification of certificate chain with trusted CA certificates failed");
								}
							}

							// NotifyError reports the failure but does not throw, so the event
							// below still decides whether the connection goes on.
							if (result != 0)
							{
								message = "Error verifying " + peer + " certificate: " + result.ToString("X8");
								events.FireSSLStatus(message);
								NotifyError(new ErrorCodeException(280, message));
							}
						}

						// The one-element array lets the event handler override the verdict; if it
						// ends false, the handshake completes with an error and returns false,
						// leaving handshaking set and secured false.
						bool[] accepted = new bool[] { result == 0 };
						events.FireSSLServerAuthentication(TextUtil.kH(certificate), subject, issuer, statusText, accepted);

						if (!accepted[0])
						{
							events.FireSSLStatus(peer + " certificate verification failed. Aborting connection...");
							CompleteHandshake(new SystemException(peer + " certificate verification failed. Connection aborted."));
							return false;
						}
					}
					finally
					{
						if (certificateContext != IntPtr.Zero)
						{
							WinSSL.CertFreeCertificateContext(certificateContext);
						}
					}
				}
				// The order matters: state flags first, then QueryStreamSizes allocates
				// sendBuffer, which SendData needs, and only then is completion signalled to
				// listeners.
				handshaking = false;
				secured = sessionOpen = true;
				events.FireSSLStatus(DescribeConnection());
				QueryStreamSizes();
				CompleteHandshake(null);
			}

			// The provider asked for client credentials; returning true makes ProcessReceived call
			// ProcessHandshake again.
			if (status == 590624)
			{
				events.FireSSLStatus("Client certificate requested from server.");
				if (isClient && localCertificate == null) events.FireSSLStatus("Client certificate is not specified.");
				return true;
			}
			// More remains only if undecrypted bytes are still buffered after the plaintext
			// region.
			return bufferLength > decryptedLength;
		}

		private string ToPemCertificate(IntPtr certificateContext)
		{
			byte[] der = CertLib.GetDEREncoded(certificateContext);

			// An empty or missing DER encoding throws a plain Exception, which leaves
			// VerifyCertificate before it returns a result.
			if (der == null || der.Length == 0)
			{
				throw new Exception();
			}
			byte[] pem = TextUtil.P(TextUtil.J(der), "CERTIFICATE");
			return TextUtil.kV(pem);
		}

		private bool DecryptRecords()
		{
			SecBuffer[] buffers = new SecBuffer[4];
			// The provider is given the region from decryptedLength to bufferLength, and
			// LocateData below moves both offsets to take in the newly decrypted plaintext.
			int status = SSLSockFilter.DecryptData(buffers, context, receiveBuffer, decryptedLength, bufferLength);

			if (status == -2146893032)
			{
				return false;
			}

			// On the system flagged by IsWindowsXP, a successful call can leave a buffer of type 1
			// with zero length; when the byte at decryptedLength equals 21, the result is treated
			// as the end-of-session status handled below.
			if (IsWindowsXP && status == 0)
			{
				for (int index = 1; index < buffers.Length; index++)
				{
					if (buffers[index].BufferType == 1u && buffers[index].cbBuffer == 0)
					{
						if (receiveBuffer[decryptedLength] == 21)
						{
							status = 590615;
						}
						break;
					}
				}
			}

			// The peer ended the session: decryption stops, and if this side's session is still
			// open, Shutdown sends its own closing token.
			if (status == 590615)
			{
				remoteClosed = true;
				secured = false;
				events.FireSSLStatus("Remote end signaled end of session.");

				if (sessionOpen)
				{
					Shutdown();
				}
			}
			else if (status == 590625)
			{
				// When renegotiation is allowed, the request is only flagged here for
				// ProcessReceived to act on; when it is not, an alert with description 100 is sent
				// and the session goes on.
				if (allowRenegotiation)
				{
					renegotiationRequested = true;
				}
				else
				{
					events.FireSSLStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
					SendAlert(false, 100);
				}
			}
			else if (status != 0)
			{
				// Any other failure raises error 284. When renegotiation is disabled, the
				// connection is also aborted before the throw.
				if (!allowRenegotiation)
				{
					Abort();
				}
				string message = "Error decrypting data: " + NSSystem.FormatMessage(status);
				throw new ErrorCodeException(284, message);
			}
			SSLSockFilter.LocateData(receiveBuffer, buffers, ref decryptedLength, ref bufferLength);

			// Returning true makes ProcessReceived decrypt the next record already in the buffer.
			return secured && bufferLength > decryptedLength;
		}

		private int VerifyCertificate(IntPtr certificateContext, string hostName, uint policyType, ref string statusText, ref string subject, ref string issuer, ref string certificate, ref string chain)
		{
			IntPtr chainContext = IntPtr.Zero;

			certificate = "";
			int result = 0;
			// subject and issuer are filled before chain building, so callers have them even when
			// the chain step fails.
			subject = CertLib.GetSubject(certificateContext);
			issuer = CertLib.GetIssuer(certificateContext);

			try
			{
				try
				{
					// Chain building uses chainEngineFlags. Throw always throws, so a failure here
					// or in the policy check leaves as an exception carrying code 274 or 275.
					chainContext = CertMgrLib.GetChainContext(certificateContext, chainEngineFlags);
				}
				catch (NSSystemException ex)
				{
					result = 274;
					Throw(new ErrorCodeException(ex));
					return result;
				}
				CERT_CHAIN_POLICY_STATUS policyStatus = default(CERT_CHAIN_POLICY_STATUS);

				if (!SSLSockFilter.VerifyCertificateChainPolicy(hostName, chainContext, policyType, policyFlags, ref policyStatus))
				{
					result = 275;
					string message = "Cannot verify certificate chain: " + NSSystem.FormatLastError();
					Throw(new ErrorCodeException(275, message));
					return result;
				}
				// The result is the policy error as a signed int. statusText starts as hostName
				// plus the hex code, so host srv with 0x800B0101 gives "srv [800B0101] A required
				// certificate is not within its validity period.", while 0 becomes just "OK".
				result = (int)policyStatus.dwError;
				statusText = hostName + " [" + policyStatus.dwError.ToString("X8") + "] ";

				switch (policyStatus.dwError)
				{
				case 0u:
					statusText = "OK";
					break;
				case 0x80096004u:
					statusText = statusText + "The signature of the certificate cannot be verified.";
					break;
				case 0x80096019u:
					statusText = statusText + "The certificate's basic constraints are invalid or missing.";
					break;
				case 0x80092010u:
					statusText = statusText + "The certificate or signature has been revoked.";
					break;
				case 0x80092013u:
					statusText = statusText + "Since the revocation server was offline, the called function was not able to complete the revocation check.";
					break;
				case 0x800B0101u:
					statusText = statusText + "A required certificate is not within its validity period.";
					break;
				case 0x800B0102u:
					statusText = statusText + "The validity periods of the certification chain do not nest correctly.";
					break;
				case 0x800B0103u:
					statusText = statusText + "A certificate that can only be used as an end-entity is being used as a CA or visa versa.";
					break;
				case 0x800B0106u:
					statusText = statusText + "A certificate is being used for a non permitted purpose.";
					break;
				case 0x800B0109u:
					statusText = statusText + "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
					break;
				case 0x800B010Au:
					statusText = statusText + "A chain of certificates was not correctly created.";
					break;
				case 0x800B010Cu:
					statusText = statusText + "A certificate in the chain has been explicitly revoked by its issuer.";
					break;
				case 0x800B010Du:
					statusText = statusText + "The root certificate is a testing certificate and policy settings disallow test certificates.";
					break;
				case 0x800B010Eu:
					statusText = statusText + "The revocation process could not continue. The certificates could not be checked.";
					break;
				case 0x800B010Fu:
					statusText = statusText + "The certificate's CN name does not match the passed value.";
					break;
				case 0x800B0110u:
					statusText = statusText + "The certificate is not valid for the requested usage.";
					break;
				default:
					statusText = statusText + "(unknown status code)";
					break;
				}

				// Walks every simple chain and each of its elements in order, joining their PEM
				// forms with CRLF; an element with no certificate context ends that chain's walk
				// early.
				if (chainContext != IntPtr.Zero)
				{
					IntPtr simpleChain = CertMgrLib.GetChain(chainContext);
					int chainCount = CertMgrLib.GetChainCount(chainContext);

					for (int chainIndex = 0; chainIndex < chainCount; chainIndex++)
					{
						IntPtr element = CertMgrLib.GetChainElem(simpleChain);
						int elementCount = CertMgrLib.GetChainElemCount(simpleChain);

						for (int elementIndex = 0; elementIndex < elementCount && CertMgrLib.GetCertContext(element) != IntPtr.Zero; elementIndex++)
						{
							IntPtr elementCertificate = CertMgrLib.GetCertContext(element);

							if (chain.Length > 0)
							{
								chain = chain + "\r\n";
							}
							chain = chain + ToPemCertificate(elementCertificate);
							element = CertMgrLib.GetNextChainElem(element);
						}
						simpleChain = CertMgrLib.GetNextChain(simpleChain);
					}
				}

				// Chooses what callers see as the certificate: the whole joined chain or only the
				// peer certificate.
				if (includeCertificateChain)
				{
					certificate = chain;
				}
				else
				{
					certificate = ToPemCertificate(certificateContext);
				}
			}
			finally
			{
				// The chain context is freed on every path, including the exceptions thrown above.
				if (chainContext != IntPtr.Zero)
				{
					WinSSL.CertFreeCertificateChain(chainContext);
				}
			}
			return result;
		}

		private void QueryStreamSizes()
		{
			SecPkgContext_StreamSizes sizes = default(SecPkgContext_StreamSizes);
			int status = SSLSockFilter.QueryContextAttributes(context, ref sizes);

			if (status != 0)
			{
				Throw(new SystemException("Could not retrieve needed SSL parameters from the system: 0x" + status.ToString("x")));
			}
			else
			{
				headerSize = sizes.cbHeader;
				maxMessageSize = sizes.cbMaximumMessage;
				trailerSize = sizes.cbTrailer;
				try
				{
					// One buffer holds a full record: header, up to maxMessageSize plaintext
					// bytes, and trailer, so SendData can encrypt in place.
					sendBuffer = new byte[headerSize + maxMessageSize + trailerSize];
				}
				catch (SystemException ex)
				{
					Throw(ex);
				}
			}
		}

		private void NotifyError(Exception exception)
		{
			ErrorCodeException error;

			// Any exception is wrapped as an ErrorCodeException; the error is set on the stream
			// and also raised as an event when the sink is a SecurityProviderBase.
			if (exception is ErrorCodeException)
			{
				error = (ErrorCodeException)exception;
			}
			else
			{
				error = new ErrorCodeException(exception);
			}

			if (stream != null)
			{
				stream.SetError(error);
			}

			if (events != null)
			{
				SecurityProviderBase provider = events as SecurityProviderBase;
				if (provider != null)
				{
					provider.FireError(error.GetErrorCode(), exception.Message);
				}
			}
		}

		private void SendToken(SecBuffer token)
		{
			byte[] data = SSLSockFilter.GetBuffer(token);
			if (stream != null)
			{
				// Handshake and alert tokens are written with mode 1, the same mode SendData uses
				// for encrypted records.
				stream.WriteBytes(data, 0, data.Length, 1, data.Length);
			}
		}

		private void DeleteContext()
		{
			if (context != null)
			{
				WinSSL.DeleteSecurityContext.Invoke(context);
				context = null;
			}
		}

		private void Shutdown()
		{
			// Does nothing unless a session is open. It returns early, leaving sessionOpen set, if
			// there is no context or ApplyControlToken fails; otherwise it asks the provider for a
			// closing token, sends it when one is produced, and clears sessionOpen whatever the
			// status.
			if (sessionOpen)
			{
				SecBuffer token = default(SecBuffer);
				uint contextAttributes = 0u;
				ulong expiry = 0ul;

				if (context == null || SSLSockFilter.ApplyControlToken(ref token, ref context) < 0)
				{
					return;
				}
				uint requestFlags = 49436u;

				int status = SSLSockFilter.InitalizeSecurityContext(credential.GetCredentialHandle(), serverName, requestFlags, ref contextAttributes, ref expiry, ref context, (byte[])null, 0u, ref token);

				if (status >= 0)
				{
					if (SSLSockFilter.GetPVBuffer(token) != IntPtr.Zero && token.cbBuffer != 0)
					{
						try
						{
							SendToken(token);
						}
						finally
						{
							SSLSockFilter.FreeContextBuffer(token);
						}
					}
				}
				sessionOpen = false;
			}
		}

		public void Close()
		{
			try
			{
				// Errors during shutdown are recorded rather than thrown, so Close can be called
				// from error paths.
				Shutdown();
			}
			catch (Exception ex)
			{
				RecordException(ex);
			}
		}

		private void Abort()
		{
			Close();

			if (events != null)
			{
				ConnectionHandler handler = events as ConnectionHandler;

				if (handler != null)
				{
					handler.rv();
				}
			}
		}

		private void SendAlert(bool fatal, int description)
		{
			SecBuffer token = default(SecBuffer);

			uint requestFlags = 49436u;
			// The role passed is !isClient, meaning true for a server; a negative status throws
			// before anything is sent.
			int status = SSLSockFilter.BuildAlertMessage(ref token, credential.GetCredentialHandle(), context, requestFlags, !isClient, fatal, (uint)description);

			if (status < 0)
			{
				throw new ErrorCodeException("Error during build alert message: " + NSSystem.FormatMessage(status));
			}

			if (SSLSockFilter.GetPVBuffer(token) != IntPtr.Zero && token.cbBuffer != 0)
			{
				try
				{
					SendToken(token);
				}
				finally
				{
					SSLSockFilter.FreeContextBuffer(token);
				}
			}
		}

		private string DescribeConnection()
		{
			SecPkgContext_ConnectionInfo info = default(SecPkgContext_ConnectionInfo);

			// Fills connectionInfo as a side effect. If the query fails, only the fallback text is
			// returned and connectionInfo keeps whatever it held before.
			if (SSLSockFilter.QueryContextAttributes(context, ref info) != 0)
			{
				return "Connection info not available.";
			}

			string text = "Negotiated SSL parameters:";
			uint hashBits = 0u;

			text = text + " Protocol: ";
			string protocol;

			switch (info.dwProtocol)
			{
			// Each protocol name matches a pair of values, for example 1024 or 2048 give TLS1.2;
			// unknown values are shown as 8-digit hex.
			case 1u:
			case 2u:
				protocol = "PCT1";
				break;
			case 4u:
			case 8u:
				protocol = "SSL2";
				break;
			case 16u:
			case 32u:
				protocol = "SSL3";
				break;
			case 64u:
			case 128u:
				protocol = "TLS1";
				break;
			case 256u:
			case 512u:
				protocol = "TLS1.1";
				break;
			case 1024u:
			case 2048u:
				protocol = "TLS1.2";
				break;
			default:
				protocol = info.dwProtocol.ToString("X8");
				break;
			}

			text = text + protocol + " Cipher: ";
			string cipher;

			switch (info.aiCipher)
			{
			case 26113:
			case 26124:
				cipher = "DES";
				break;
			case 26114:
				cipher = "RC2";
				break;
			case 26115:
				cipher = "Triple DES";
				break;
			case 26122:
				cipher = "Skipjack";
				break;
			case 26126:
			case 26127:
			case 26128:
			case 26129:
				cipher = "AES";
				break;
			case 26625:
				cipher = "RC4";
				break;
			default:
				cipher = info.aiCipher.ToString("X4");
				break;
			}

			text = text + cipher + " Cipher strength: " + info.dwCipherStrength;

			text = text + " Hash: ";

			switch (info.aiHash)
			{
			case 32771:
				text = text + "MD5";
				hashBits = 128u;
				break;
			case 32772:
				text = text + "SHA";
				hashBits = 160u;
				break;
			case 32780:
				text = text + "SHA256";
				hashBits = 256u;
				break;
			case 32781:
				text = text + "SHA384";
				hashBits = 384u;
				break;
			case 32782:
				text = text + "SHA512";
				hashBits = 512u;
				break;
			default:
				text = text + info.aiHash.ToString("X4");
				break;
			}

			// When the provider reports zero hash strength, the digest's bit size from the switch
			// above is shown instead, for example 256 for SHA256; unknown hashes show 0.
			text = text + " Hash strength: " + (info.dwHashStrength != 0u ? info.dwHashStrength : hashBits);

			text = text + " Key exchange: ";
			string keyExchange;

			switch (info.aiExch)
			{
			case 9216:
			case 41984:
				keyExchange = "RSA";
				break;
			case 43522:
				keyExchange = "DH Ephemeral";
				break;
			case 43524:
				keyExchange = "KEA";
				break;
			case 44550:
				keyExchange = "ECDH Ephemeral RSA";
				break;
			default:
				keyExchange = info.aiExch.ToString("X4");
				break;
			}

			text = text + keyExchange + " Key exchange strength: " + info.dwExchStrength;

			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedVersion", protocol);

			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedCipher", cipher);

			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedKeySize", "" + info.dwCipherStrength);

			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedKeyExchange", keyExchange);

			NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedKeyExchangeSize", "" + info.dwExchStrength);

			return text;
		}

		private void Throw(Exception exception)
		{
			throw exception;
		}

		private void CompleteHandshake(Exception exception)
		{
			// Success is signalled by passing null, so the handler receives a null error; any
			// other exception is wrapped and recorded first.
			ErrorCodeException error = null;
			if (exception != null)
			{
				if (exception is ErrorCodeException)
				{
					error = (ErrorCodeException)exception;
				}
				else
				{
					error = new ErrorCodeException(exception);
				}
				RecordException(error);
			}

			if (events != null)
			{
				ConnectionHandler handler = events as ConnectionHandler;
				if (handler != null)
				{
					handler.LK(error);
				}
			}

			if (stream != null)
			{
				// Flushes the stream after every completion, successful or not.
				stream.Flush();
			}
		}

		private byte[] BuildAlpnExtension()
		{
			if (TextUtil.ky(alpnProtocols))
			{
				return null;
			}

			ExtendedPacketBuffer extension = new ExtendedPacketBuffer();

			string[] protocols = TextUtil.s(alpnProtocols, ",");

			if (protocols.Length == 0)
			{
				return null;
			}
			ExtendedPacketBuffer protocolList = new ExtendedPacketBuffer();

			for (int index = 0; index < protocols.Length; index++)
			{
				// Names longer than 255 characters are skipped, since each is prefixed with a
				// one-byte length.
				if (protocols[index].Length <= 255)
				{
					protocolList.WriteByte((byte)(protocols[index].Length & 255));
					protocolList.WriteBytes(TextUtil.kH(protocols[index]));
				}
			}
			byte[] listBytes = protocolList.ToArray();

			// For "h2,http/1.1" the list is 1+2 plus 1+8 = 12 bytes, written after an Int32 of 18,
			// an Int32 of 2 and a UInt16 of 12, for 22 bytes in all.
			extension.WriteInt32(listBytes.Length + 4 + 2);
			extension.WriteInt32(2);
			extension.WriteUInt16(listBytes.Length);
			extension.WriteBytes(listBytes);
			return extension.ToArray();
		}

		private bool ParseServerHello(byte[] data, ref int recordLength)
		{
			try
			{
				PacketBuffer reader = new PacketBuffer();
				reader.SetBuffer(data);

				reader.ReadByte();
				reader.ReadInt16();
				// Reads the record header (type, version, length) and fails if the buffer is too
				// short for the record it announces.
				recordLength = reader.ReadInt16();

				if (recordLength + 5 > data.Length)
				{
					return false;
				}

				if (recordLength >= 16384)
				{
					events.FireSSLStatus("Error in response record: The server returned a record larger than the maximum supported size (16K).");
				}

				// Skips the handshake type, reads the 24-bit body length, then skips version,
				// 32-byte random, session id, cipher suite and compression byte to reach the
				// extensions length.
				reader.ReadByte();
				recordLength = reader.ReadInt24();
				reader.ReadInt16();
				reader.ReadBytes(32);
				reader.ReadBytes(reader.ReadByte());
				reader.ReadInt16();
				reader.ReadByte();

				int remaining = reader.ReadInt16();

				// The body ends at recordLength + 9 (5 header bytes, 1 type byte, 3 length bytes);
				// when the extensions would not end exactly there, the message is not parsed
				// further.
				if (reader.GetPosition() + remaining != recordLength + 9)
				{
					return false;
				}

				while (remaining > 0)
				{
					int extensionType = reader.ReadInt16();
					int extensionLength = reader.ReadInt16();

					// Extension type 16 holds the selected ALPN names, each with a one-byte
					// length, which are appended comma-separated to negotiatedAlpn.
					if (extensionType == 16)
					{
						int listLength = reader.ReadInt16();

						while (listLength > 0)
						{
							int protocolLength = reader.ReadByte();

							if (negotiatedAlpn.Length > 0)
							{
								negotiatedAlpn += ",";
							}
							negotiatedAlpn += TextUtil.kV(reader.ReadBytes(protocolLength));

							listLength -= protocolLength + 1;
						}
					}
					else
					{
						reader.ReadBytes(extensionLength);
					}

					remaining -= 4 + extensionLength;
				}
			}
			catch
			{
				// Any read past the data or other parse error yields false rather than an
				// exception.
				return false;
			}
			return true;
		}

		private bool ParseClientHello(byte[] data, ref int recordLength)
		{
			try
			{
				PacketBuffer reader = new PacketBuffer();
				reader.SetBuffer(data);

				reader.ReadByte();
				reader.ReadInt16();
				recordLength = reader.ReadInt16();

				if (recordLength + 5 > data.Length)
				{
					return false;
				}

				if (recordLength >= 16384)
				{
					events.FireSSLStatus("Error in response record: The client returned a record larger than the maximum supported size (16K).");
				}

				reader.ReadByte();
				recordLength = reader.ReadInt24();
				reader.ReadInt16();
				reader.ReadBytes(32);
				// Skips session id, cipher suite list and compression method list, each prefixed
				// by its own length, to reach the extensions.
				reader.ReadBytes(reader.ReadByte());
				reader.ReadBytes(reader.ReadInt16());
				reader.ReadBytes(reader.ReadByte());

				int remaining = reader.ReadInt16();

				if (reader.GetPosition() + remaining != recordLength + 9)
				{
					return false;
				}

				while (remaining > 0)
				{
					reader.ReadInt16();
					int extensionLength = reader.ReadInt16();

					reader.ReadBytes(extensionLength);

					remaining -= 4 + extensionLength;
				}

				// Extensions are skipped by their declared lengths; false is returned unless those
				// lengths add up exactly to the extensions block.
				if (remaining != 0)
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		private int GetHandshakeType(byte[] data)
		{
			try
			{
				PacketBuffer reader = new PacketBuffer();

				reader.SetBuffer(data);
				reader.ReadByte();
				reader.ReadInt16();
				reader.ReadInt16();

				// Returns the byte right after the 5-byte record header, or -1 if the data is too
				// short.
				return reader.ReadByte();
			}
			catch
			{
				return -1;
			}
		}

		private string DescribeCipherSuites(byte[] data)
		{
			TextBuffer text = new TextBuffer();

			try
			{
				PacketBuffer reader = new PacketBuffer();
				reader.SetBuffer(data);

				reader.ReadByte();
				reader.ReadInt16();
				reader.ReadInt16();
				reader.ReadByte();
				reader.ReadInt24();
				reader.ReadInt16();

				reader.ReadBytes(32);

				reader.ReadBytes(reader.ReadByte());
				// The suite list length is in bytes and each suite takes two, so 8 bytes give four
				// suites.
				int suiteCount = reader.ReadInt16() / 2;

				text.AppendText("Cipher Suites:\r\n    ");

				for (int index = 0; index < suiteCount; index++)
				{
					int suite = reader.ReadInt16() & 65535;

					if (index > 0)
					{
						text.AppendText(";\r\n    ");
					}
					text.AppendText(CipherSuite.LookupName(suite));
				}
			}
			catch
			{
				// A parse failure yields an empty string rather than a partial list.
				text.Truncate(0);
			}
			return text.ToText();
		}

		private string DescribeSelectedCipherSuite(byte[] data)
		{
			TextBuffer text = new TextBuffer();

			try
			{
				PacketBuffer reader = new PacketBuffer();
				reader.SetBuffer(data);

				reader.ReadByte();
				reader.ReadInt16();
				reader.ReadInt16();
				reader.ReadByte();
				reader.ReadInt24();
				reader.ReadInt16();
				reader.ReadBytes(32);

				reader.ReadBytes(reader.ReadByte());
				int suite = reader.ReadInt16() & 65535;
				text.AppendText("Selected Cipher Suite: ");
				text.AppendText(CipherSuite.LookupName(suite));
				string suiteName = CipherSuite.LookupName(suite);

				try
				{
					// Keeps the name up to one character before the first '('; if there is no '(',
					// Substring throws, the error is ignored and no suite is stored in
					// connectionInfo.
					suiteName = suiteName.Substring(0, suiteName.IndexOf("(") - 1);
					NetworkHelper.SetDictionaryValue(connectionInfo, "SSLNegotiatedCipherSuite", suiteName);
				}
				catch (Exception)
				{
				}
			}
			catch
			{
				text.Truncate(0);
			}
			return text.ToText();
		}

		private string DescribeVersion(byte[] data)
		{
			TextBuffer text = new TextBuffer();
			try
			{
				PacketBuffer reader = new PacketBuffer();
				reader.SetBuffer(data);
				reader.ReadByte();
				// Reads the version from the record header, not the handshake body: 771 (0x0303)
				// prints TLS1.2, and other values print as decimal numbers.
				int version = reader.ReadInt16();
				text.AppendText("Selected TLS Version: ");
				switch (version)
				{
				case 771:
					text.AppendText("TLS1.2");
					break;
				case 770:
					text.AppendText("TLS1.1");
					break;
				case 769:
					text.AppendText("TLS1.0");
					break;
				case 768:
					text.AppendText("SSL3.0");
					break;
				default:
					text.AppendText("Unknown (" + version + ")");
					break;
				}
			}
			catch
			{
				text.Truncate(0);
			}
			return text.ToText();
		}

		private string DescribeProtocols(int protocols)
		{
			string text = "Enabling TLS versions: ";

			// Each version is matched by a two-bit mask, so enabledProtocols 3072|768 gives
			// "Enabling TLS versions: TLS1.2 TLS1.1 ". A value of 0 lists no versions.
			if ((protocols & 3072) != 0)
			{
				text = text + "TLS1.2 ";
			}

			if ((protocols & 768) != 0)
			{
				text = text + "TLS1.1 ";
			}

			if ((protocols & 192) != 0)
			{
				text = text + "TLS1.0 ";
			}

			if ((protocols & 48) != 0)
			{
				text = text + "SSL3.0 ";
			}

			if ((protocols & 12) != 0)
			{
				text = text + "SSL2.0 ";
			}

			if ((protocols & 3221225472L) != 0)
			{
				text = text + "UNI ";
			}

			if ((protocols & 3) != 0)
			{
				text = text + "PCT1";
			}
			return text;
		}
	}
}
