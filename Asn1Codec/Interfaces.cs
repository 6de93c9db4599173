/*
 * Declares internal callback and source contracts, a holder of static lookup state, and the public
 * enumerations of the mail library. Seven event interfaces inherit ISslEvents: IIdentityEvents,
 * IMessageEvents, IErrorEvents, IEventSink, ITransferEvents, IConnectionEvents and IHttpEvents.
 * Any implementer of these must also supply the two SSL callbacks. The source interfaces build
 * larger contracts out of small getters such as IBytesSource, IResultSource, IPartSource and
 * IHeaderSource, so one object can be passed wherever any of its pieces is needed. Every enum
 * member has an explicit integer value, so casts to and from int keep their meaning when members
 * are added or reordered.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using nsoftware.CloudMail;
using Asn1Codec;
namespace Asn1Codec {
	/// <summary>
	/// Parameters carry no names, so callers and implementers agree only by position and type.
	/// Swapping two string arguments in the nine-argument FireMessageList or the six-argument
	/// FireFolderList would still compile and silently mismatch. Unlike IMessageEvents, this
	/// interface does not inherit ISslEvents, so it has no SSL callbacks.
	/// </summary>
	internal interface IMailEvents {
		void FireLog(int p0, string p1, string p2);
		void FireError(int p0, string p1);
		void FireTransfer(int p0, long p1, int p2, byte[] p3);
		void FireMessageList(string p0, string p1, string p2, string p3, string p4, bool p5, string p6, string p7, string p8);
		void FireAttachmentList(string p0, string p1, string p2, string p3, byte[] p4, string p5, string p6, bool p7, int p8);
		void FireCategoryList(string p0, string p1, string p2);
		void FireFolderList(string p0, string p1, string p2, int p3, int p4, int p5);
	}
	/// <summary>
	/// Holds state shared by the whole process through static fields. Neither field has an
	/// initializer, so both are null until some code assigns them, and any reader must run after
	/// that assignment.
	/// </summary>
	internal sealed class LookupTables {
		/// <summary>
		/// A Dictionary built with the default string comparer matches keys by exact,
		/// case-sensitive ordinal comparison, so "Key" and "key" are separate entries. Dictionary
		/// is not safe for writers running at the same time as other readers or writers.
		/// </summary>
		internal static Dictionary<string, int> KeywordIndex;
		internal static byte[] KeyBytes;
	}
	/// <summary>
	/// Redeclares FireLog and FireError with the same signatures as IMessageEvents, so one class
	/// can implement both interfaces with a single pair of methods.
	/// </summary>
	internal interface IIdentityEvents : ISslEvents { void FireLog(int p0, string p1, string p2); void FireError(int p0, string p1); void FireIdentityList(string p0); }
	internal interface IMessageEvents : ISslEvents { 
		void FireLog(int p0, string p1, string p2); 
		void FireError(int p0, string p1); 
		void FireTransfer(int p0, long p1, int p2, byte[] p3); 
		void FireMessageHeader(string p0, string p1); 
		void FireMessageInfo(string p0, string p1, string p2, string p3, string p4, string p5, string p6, string p7, string p8, string p9, string p10, int p11); 
		void FireMessagePart(string p0, string p1, string p2, string p3, int p4, string p5); 
	}
	/// <summary>
	/// The bool[] parameter is passed as a reference to the array, so a handler that changes an
	/// element changes what the caller sees afterwards. This gives the callback a way to hand a
	/// decision back.
	/// </summary>
	internal interface ISslEvents { void FireSSLStatus(string p0); void FireSSLServerAuthentication(byte[] p0, string p1, string p2, string p3, bool[] p4); }
	internal interface IDataReceiver { void ReceiveData(byte[] p0, int p1, int p2); }
	/// <summary>
	/// Settings come in Get/Set pairs for host, port, timeout, retries and the secure flag. Open
	/// takes a CertificateRecord, and Address returns one, so the same record type flows in and out
	/// of this contract.
	/// </summary>
	internal interface IConnectionSettings { void SetHost(string p0); string GetHost(); void SetPort(int p0); int GetPort(); void SetTimeout(int p0); int GetTimeout(); void SetRetries(int p0); int GetRetries(); void SetSecure(bool p0); bool GetSecure(); bool IsOpen(); bool IsReady(); void Open(CertificateRecord p0); CertificateRecord Address(); }
	/// <summary>
	/// The three Notify overloads differ only in their parameter lists, and the compiler picks one
	/// by argument types. Passing (int, string) reaches the two-argument form, and passing (int,
	/// string, string, bool, string, string, string) reaches the seven-argument form.
	/// </summary>
	internal interface IFolderEvents { void Notify(int p0, string p1); void Notify(int p0, string p1, string p2, bool p3, string p4, string p5, string p6); void SetLimit(int p0, int p1); void Notify(byte[] p0, string p1, byte[] p2, string p3, int p4, int p5); }
	internal interface IResultSource { BigNumber GetResult(); }
	internal interface IFilterControl { void Include(string p0); void Exclude(string p0); void FireError(int p0, string p1); void OnNameStart(string p0); void OnNameEnd(string p0); void OnFlushStart(); void OnFlushEnd(); }
	/// <summary>
	/// BeginHandshake takes an IByteStream and SetSessionCache takes a SessionCache, which ties
	/// this contract to the stream interface below and to that cache type. The many Set members
	/// take plain ints, bools, strings and objects, so any meaning of those values is agreed by the
	/// caller and the implementer, not enforced here.
	/// </summary>
	internal interface IRequestHandle { bool HasPendingData(); int ReadPendingBytes(byte[] p0, int p1, int p2); void WriteApplicationData(byte[] p0, int p1, int p2); void SendData(byte[] p0, int p1, int p2, int p3); object GetResumableSession(); object GetSessionData(); Hashtable GetConnectionInfo(); void BeginHandshake(IByteStream p0); void SetExpectedHostName(string p0); void SetServerName(string p0); void SetRequestClientCert(bool p0); void SetLocalCertificate(CertificateRecord p0); void SetResumableSession(object p0); void SetEnabledProtocols(int p0); void SetSessionCache(SessionCache p0); void SetAllowSessionResume(bool p0); void SetRenegotiating(bool p0); void SetClientIdentity(string p0); void SetEventSink(object p0); void Close(); void SetSendRenegotiationInfo(bool p0); }
	/// <summary>
	/// Combines IPublicKey, IBytesSource and IResultSource, so an implementer must provide GetBytes
	/// and GetResult besides PublicExponent and whatever IPublicKey requires.
	/// </summary>
	internal interface IStateSource : IPublicKey, IBytesSource, IResultSource { BigNumber PublicExponent(); }
	internal interface IUploadEvents { void SendFile(string p0, byte[] p1, string p2, string p3, string p4, bool[] p5); void SetFileName(string p0, string p1); void SendFields(string p0, string p1, string p2, int[] p3, string[] p4, string[] p5, string[] p6); }
	internal interface IFileEvents { void AddPath(string p0); void RemovePath(string p0); void SetOptions(string p0, string p1, string p2, bool p3); void SetRoot(string p0); void FireError(int p0, string p1); void ListFiles(string p0, string[] p1); void DeleteFile(string p0); void RenameFile(string p0); void CreateFolder(string p0); void SetMode(string p0, string p1); void SetCopyOptions(string p0, string p1, string p2, bool p3); void SetTarget(string p0, string p1); }
	/// <summary>
	/// Two Notify overloads are selected by argument types: (string, int, string) and (byte[],
	/// bool). Inheriting ISslEvents adds the SSL callbacks.
	/// </summary>
	internal interface IErrorEvents : ISslEvents { void ReportStatus(int p0, string p1); void Notify(string p0, int p1, string p2); void Notify(byte[] p0, bool p1); void ReportWarning(int p0, string p1); void ReportFailure(int p0, string p1); void Acknowledge(); }
	/// <summary>
	/// SetError takes ErrorCodeException, the same exception type that OLMessageInfo converts into
	/// CloudMailException before it reaches public callers.
	/// </summary>
	internal interface IByteStream { int ReadBytes(byte[] p0, int p1, int p2); void WriteBytes(byte[] p0, int p1, int p2, int p3, int p4); void WriteBuffer(byte[] p0); void SetError(ErrorCodeException p0); void Flush(); void StopFiltering(bool p0); void WaitForEvents(); }
	/// <summary>
	/// Most members come in Get/Set or Is/Set pairs. A few setters are named Apply instead:
	/// ApplyLinger, ApplyKeepAlive and ApplyReceiveBufferSize. StartFiltering accepts an
	/// IRequestHandle and GetOwner returns one, which links this contract to IRequestHandle. The
	/// error paths OnError, OnClosed and ReportError all take ErrorCodeException.
	/// </summary>
	internal interface IPropertyAccessor { object GetActiveSocket(); void ReplaceSocket(object p0); string GetLocalHost(); void SetLocalHost(string p0); int GetLocalPort(); void SetLocalPort(int p0); string GetRemoteHost(); void SetRemoteHost(string p0); int GetRemotePort(); void SetRemotePort(int p0); bool CanReceive(); bool IsAuthenticated(); void SetAuthenticated(bool p0); bool GetBlocking(); void SetBlocking(bool p0); long GetIdleTimeout(); void SetIdleTimeout(long p0); bool IsEnabled(); void SetEnabled(bool p0); bool IsQueuedFlag(); void SetQueued(bool p0); bool GetUseIPv6(); void SetUseIPv6(bool p0); int GetIPVersion(); void SetIPVersion(int p0); bool IsMasked(); void SetMasked(bool p0); int GetMaxChunkSize(); void SetMaxChunkSize(int p0); bool IsCompressed(); void SetCompressed(bool p0); bool GetLingerEnabled(); void ApplyLinger(bool p0); int GetLingerTime(); void SetLingerTime(int p0); bool GetOutOfBandInline(); void SetOutOfBandInline(bool p0); bool GetDebug(); void SetDebug(bool p0); bool GetKeepAliveEnabled(); void ApplyKeepAlive(bool p0); int GetKeepAliveTime(); void SetKeepAliveTime(int p0); int GetKeepAliveInterval(); void SetKeepAliveInterval(int p0); int GetReceiveBufferSize(); void ApplyReceiveBufferSize(int p0); int GetSendBufferSize(); void SetSendBufferSize(int p0); byte[] GetDelimiter(); void SetDelimiter(byte[] p0); int GetMaxReadRate(); void SetMaxReadRate(int p0); bool IsCloseRequested(); void RequestClose(bool p0); bool IsFlushRequested(); void SetFlushRequested(bool p0); bool IsSuspended(); void SetSuspended(bool p0); bool IsPersistent(); void SetPersistent(bool p0); bool Saved(); void SetReceiving(bool p0); void Flush2(); void SetAutoProcess(bool p0); void SetFlags(bool p0, bool p1); void SendUrgentData(byte[] p0); void Append(byte[] p0, int p1, int p2); void WriteBlock(byte[] p0, int p1, int p2, int p3); int GetSendChannel(); void Send(byte[] p0); void Reset(); void StartFiltering(IRequestHandle p0); IRequestHandle GetOwner(); void Release(); void OnError(ErrorCodeException p0); void OnClosed(ErrorCodeException p0); void Fill(byte[] p0, bool p1); void ReportError(ErrorCodeException p0); void OnDisconnected(); void Insert(int p0, byte[] p1); }
	internal interface IBlockSource { void Fill(byte[] p0, int p1, int p2); byte[] ReadAll(); long GetSize(); }
	internal interface IErrorNotifier { void Notify(int p0, string p1); void Notify(int p0); }
	/// <summary>
	/// Inherits ISslEvents. ReportChunk here has the (int, long, int, byte[]) signature, while
	/// IChunkEvents.ReportChunk takes (byte[], string, int), so a class implementing both needs two
	/// separate methods.
	/// </summary>
	internal interface IEventSink : ISslEvents { void ReportError(int p0, string p1); void ReportItem(string p0, int p1, string p2); void ReportNotice(int p0, string p1); void ReportCount(int p0); void ReportDetail(int p0, string p1); void ReportName(string p0, string p1); void ReportResult(int p0, string p1, string p2); void ReportFlags(string p0, bool[] p1); void ReportHeaders(string p0, string p1, string p2, string p3, string p4, bool p5); void ReportSize(string p0, int p1, string p2); void ReportState(int p0); void ReportChunk(int p0, long p1, int p2, byte[] p3); }
	internal interface IDataEvents { void MatchName(byte[] p0, string p1, string p2, string p3, int p4, int p5); void CacheName(byte[] p0, string p1, string p2, string p3, bool p4); void NoOpStringIntInt(string p0, int p1, string p2, int p3); void NoOpIntString(int p0, string p1); void NoOpString(string p0); void NoOpIntStringString(int p0, string p1, string p2); }
	/// <summary>
	/// Because this extends IDisposable, sessions can be placed in a using statement so that
	/// Dispose runs on every exit path. The two CreateCertificate overloads differ only by a final
	/// string parameter (eleven parameters against ten). GetCount returns IntPtr and SetTimeout
	/// takes IntPtr, whose width is 4 bytes in a 32-bit process and 8 bytes in a 64-bit one.
	/// </summary>
	internal interface IMailSession : IDisposable { void CreateCertificate(string p0, int p1, int p2, int p3, CertificateRecord p4, CertificateData p5, ObjectList p6, string p7, int p8, string p9, string p10); void AddRecipient(CertificateManager p0); void RemoveRecipient(string p0); CertificateData GetMessage(string p0); CertificateData FindBySubjectAndCertificate(string p0, byte[] p1); CertificateData FindByIssuerAndSerial(string p0, string p1); byte[] GetBytes(string p0); CertificateRecord[] GetRecipients(string p0); IntPtr GetCount(); int GetTotal(); string GetText(string p0); bool HasItem(string p0); string GetName(string p0); IPrivateKey GetPart(string p0); string Encode(string p0, byte[] p1); IPublicKey GetStream(string p0, byte[] p1); void WriteAll(byte[] p0, string p1, string p2, int p3); void CreateCertificate(string p0, int p1, int p2, int p3, CertificateRecord p4, CertificateData p5, ObjectList p6, string p7, int p8, string p9); void WriteItem(int p0, byte[] p1, string p2); void Disconnect(); void SetTimeout(IntPtr p0); string Decode(byte[] p0, int p1, int p2, int p3, string p4); Hashtable GetHeaders(); }
	internal interface IBytesSource { byte[] GetBytes(); }
	internal interface IPartSource { EcDomainParameters GetPart(); }
	/// <summary>
	/// IAttachmentSource and IRecipientSource share IBytesSource and IPartSource but differ in one
	/// base. This one extends IPublicKey, while IRecipientSource extends IPrivateKey.
	/// </summary>
	internal interface IAttachmentSource : IPublicKey, IBytesSource, IPartSource { AffinePoint GetAttachment(); }
	internal interface IRecipientSource : IPrivateKey, IBytesSource, IPartSource { BigNumber GetRecipient(); }
	internal interface IStatusEvents { void ReportStatus(int p0, string p1); void ReportJob(int p0, string p1); void ReportUpdate(int p0, string p1, string p2); }
	internal interface ILogEvents { void LogEntry(int p0, string p1); void LogText(string p0); void LogOpen(string p0); void LogWrite(string p0); void LogSection(string p0); void LogLine(string p0); void LogFlush(); void LogClose(); }
	internal interface IChunkEvents { void ReportChunk(byte[] p0, string p1, int p2); void ReportOffset(int p0, string p1); void ReportEnd(); }
	/// <summary>
	/// IBodySource and IItemSource both reach three BigNumber values through this chain: GetHeaders
	/// returns an IHandleSource, which exposes GetHandleA, GetHandleB and GetHandleC.
	/// </summary>
	internal interface IHeaderSource { IHandleSource GetHeaders(); }
	internal interface IBodySource : IHeaderSource, IPrivateKey, IBytesSource { BigNumber GetBody(); }
	/// <summary>
	/// IFolderSource already brings IPrivateKey, IBytesSource and IResultSource, so listing them
	/// again adds no members. An implementer provides GetFolder plus the six handle getters
	/// declared here.
	/// </summary>
	internal interface IMessageSource : IFolderSource, IPrivateKey, IBytesSource, IResultSource { BigNumber GetSubjectHandle(); BigNumber GetBodyHandle(); BigNumber GetToHandle(); BigNumber GetCcHandle(); BigNumber GetBccHandle(); BigNumber GetAttachmentsHandle(); }
	internal interface ICountSource { int GetTotalCount(); }
	internal interface IItemSource : IHeaderSource, IPublicKey, IBytesSource { BigNumber GetItem(); }
	internal interface IFolderSource : IPrivateKey, IBytesSource, IResultSource { BigNumber GetFolder(); }
	internal interface IHandleSource { BigNumber GetHandleA(); BigNumber GetHandleB(); BigNumber GetHandleC(); }
	internal interface IProgressEvents { void ReportStart(int p0); void ReportMessage(int p0, string p1); void ReportData(int p0, string p1, byte[] p2); }
	/// <summary>
	/// Extends IUploadEvents, so an implementer must provide SendFile, SetFileName and SendFields
	/// as well as the redirect members.
	/// </summary>
	internal interface IRedirectEvents : IUploadEvents { void SetRedirect(string p0, int p1, string p2); void SetRedirectFlags(string p0, int p1, bool[] p2); void SetRedirectBody(string p0, byte[] p1, bool p2); void SetRedirectTarget(string p0, int p1, string p2); void SetRedirectPort(string p0, int p1, string p2); void SetRedirectUrl(string p0); }
	internal interface ITransferEvents : ISslEvents { void TransferStart(string p0, int p1, string p2); void TransferError(int p0, string p1); void TransferResult(int p0, string p1); void TransferEnd(int p0); void TransferProgress(int p0, long p1, int p2); void TransferCount(int p0); }
	internal interface IConnectionEvents : ISslEvents { void ConnectionStart(string p0, int p1, string p2); void ConnectionWait(string p0); void ConnectionBreak(int p0, string p1); void ConnectionTimeout(int p0); void ConnectionFailed(int p0, long p1, int p2); void ConnectionReset(int p0); void ConnectionNotice(int p0, string p1); }
	internal interface IHttpEvents : ISslEvents { void FireReturnURL(string p0, string p1, string[] p2, string[] p3); void FireLaunchBrowser(string[] p0, string[] p1); void FireConnected(int p0, string p1); void FireConnectionStatus(string p0, int p1, string p2); void FireDisconnected(int p0, string p1); void FireEndTransfer(int p0); void FireError(int p0, string p1); void FireHeader(string p0, string p1); void FireRedirect(string p0, bool[] p1); void FireSetCookie(string p0, string p1, string p2, string p3, string p4, bool p5); void FireStatus(string p0, int p1, string p2); void FireLog(int p0, string p1, string p2); void FireStartTransfer(int p0); void FireTransfer(int p0, long p1, int p2, byte[] p3); }
	/// <summary>
	/// Implementers must provide the ICryptoTransform members (block transform, final block, sizes)
	/// along with GetDigest and SetKey.
	/// </summary>
	internal interface IDigestTransform : ICryptoTransform, IDisposable { byte[] GetDigest(); void SetKey(byte[] p0); }
}
namespace nsoftware.CloudMail {
	/// <summary>
	/// Because miUnspecified is 0, default(AmazonsesImportances) and an unset field of this type
	/// both mean unspecified.
	/// </summary>
	public enum AmazonsesImportances : int {miUnspecified = 0, miHigh = 1, miNormal = 2, miLow = 3 		}
	/// <summary>
	/// Values run without gaps from 0 to 22, and then cstAuto jumps to 99. Any range check or loop
	/// over 0..22 must treat cstAuto separately.
	/// </summary>
	public enum CertStoreTypes : int {cstUser = 0, cstMachine = 1, cstPFXFile = 2, cstPFXBlob = 3, cstJKSFile = 4, cstJKSBlob = 5, cstPEMKeyFile = 6, cstPEMKeyBlob = 7, cstPublicKeyFile = 8, cstPublicKeyBlob = 9, cstSSHPublicKeyBlob = 10, cstP7BFile = 11, cstP7BBlob = 12, cstSSHPublicKeyFile = 13, cstPPKFile = 14, cstPPKBlob = 15, cstXMLFile = 16, cstXMLBlob = 17, cstJWKFile = 18, cstJWKBlob = 19, cstSecurityKey = 20, cstBCFKSFile = 21, cstBCFKSBlob = 22, cstAuto = 99 		}
	/// <summary>
	/// rtTo is 0, so an unset recipient type defaults to a To recipient.
	/// </summary>
	public enum EmailRecipientTypes : int {rtTo = 0, rtCc = 1, rtBCc = 2 		}
	/// <summary>
	/// There is a gap between fwSOCKS5 = 3 and fwSOCKS4A = 10. Casting an int such as 4 produces a
	/// value that Enum.IsDefined reports as undefined, and it matches no named member in a switch.
	/// </summary>
	public enum FirewallTypes : int {fwNone = 0, fwTunnel = 1, fwSOCKS4 = 2, fwSOCKS5 = 3, fwSOCKS4A = 10 		}
	/// <summary>
	/// cfApplication is 0, so it is the profile an unset field of this type holds.
	/// </summary>
	public enum OauthClientProfiles : int {cfApplication = 0, cfWebServer = 1, cfDevice = 2, cfMobile = 3, cfBrowser = 4, cfJWT = 5, cfMicrosoft365AdminConsent = 6 		}
	public enum OauthFollowRedirects : int {frNever = 0, frAlways = 1, frSameScheme = 2 		}
	public enum OauthGrantTypes : int {ogtAuthorizationCode = 0, ogtImplicit = 1, ogtPassword = 2, ogtClientCredentials = 3 		}
	/// <summary>
	/// authNone is 3, not 0, so default(ProxyAuthSchemes) is authBasic rather than authNone.
	/// </summary>
	public enum ProxyAuthSchemes : int {authBasic = 0, authDigest = 1, authProprietary = 2, authNone = 3, authNtlm = 4, authNegotiate = 5}
	/// <summary>
	/// psAutomatic is 0, so it is the value of an unset field of this type.
	/// </summary>
	public enum ProxySSLTypes : int {psAutomatic = 0, psAlways = 1, psNever = 2, psTunnel = 3}
}
