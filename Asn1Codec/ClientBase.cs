/*
 * Keeps configuration and timing state on top of SecurityProviderBase. ApplyConfig routes named
 * options to fields. A timeout is kept as a stamped WaitDeadline plus WaitCount scaled by
 * TickScale, and WaitFor waits on SyncRoot in slices of at most 20 ms, calling ThrowAndClearErrors
 * around each slice. RaiseInterrupt and SetWaitCount signal that same SyncRoot.
 * ReplaceMasterThread and PopMasterThread swap MasterThread, saving earlier values in
 * masterThreadStack. Traffic can be recorded to a file, to an in-memory buffer, or to both, as
 * Expect-style send and expect lines with octal escapes.
 */
using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace Asn1Codec
{
	internal class ClientBase : SecurityProviderBase
	{
		protected internal bool UseDaemonThreads = true;

		/// <summary>
		/// Set by the AbsoluteTimeout option. When true, Touch leaves WaitDeadline alone, so the
		/// timeout counts from ResetState instead of from the latest activity.
		/// </summary>
		protected internal bool Blocking = false;
    	internal static string[] LogLevelNames = new string[]{"CLIENT", "SERVER", "INFO"};
    	protected internal IEventSink EventSink = null;
    	/// <summary>
    	/// Timeout length in units of TickScale. 0 disables the deadline, because WaitDeadline then
    	/// stays 0. SetWaitCount caps it at 2147483.
    	/// </summary>
    	protected internal int WaitCount = 0;
    	/// <summary>
    	/// Stamped from ArrayCopier.c() when a timeout starts, or 0 when none is running.
    	/// WaitRemaining adds WaitCount * TickScale to it.
    	/// </summary>
    	protected internal long WaitDeadline = 0;
    	private bool useMasterThread = true;
    	private bool guiAvailable = false;
    	private bool pollingEnabled = true;
    	/// <summary>
    	/// Multiplier for WaitCount: 1000 by default, and 1 once the TimeoutInMilliseconds option
    	/// is turned on.
    	/// </summary>
    	protected internal int TickScale = 1000;
    	protected internal int Interval = 0;
    	/// <summary>
    	/// Always 0 while Interval is 0. Otherwise it is restamped by SetInterval, by Touch and by
    	/// every deadline restart.
    	/// </summary>
    	protected internal long LastTick = 0;
    	private string recordFile = "";
    	/// <summary>
    	/// Recording sinks used by WriteRecord. Either, both or neither may be set, and
    	/// RecordTransfer writes nothing when both are null.
    	/// </summary>
    	private FileWriteStream recordStream = null;
    	protected internal ByteBuffer RecordBuffer = null;
    	private string threadCulture = "";
    	private string threadUICulture = "";
    	private int logLevel = 1;
    	protected internal Thread MasterThread = null;
    	/// <summary>
    	/// Holds earlier MasterThread values saved by ReplaceMasterThread, for PopMasterThread to
    	/// take back.
    	/// </summary>
    	private ObjectList masterThreadStack = new ObjectList();
    	protected internal bool SynchronizeEvents = false;
    	private static bool defaultGuiAvailable = true;
    	/// <summary>
    	/// Static and shared by every instance: the HttpContext lookup runs at most once per
    	/// process, and its result is reused even when it is null.
    	/// </summary>
    	private static bool httpContextChecked = false;
    	private static object httpContext = null;

    	/// <summary>
    	/// Starts guiAvailable from whether the constructing thread has a SynchronizationContext.
    	/// If that call throws, the static default (true) is used instead, and an
    	/// ErrorCodeException from that fallback is swallowed.
    	/// </summary>
    	internal ClientBase(object syncRoot) : base(syncRoot)
    	{
        	try
        	{
            	try
            	{
                	ApplyOption(SynchronizationContext.Current != null);
                	return;
            	}
            	catch (Exception)
            	{
            	}
            	ApplyOption(defaultGuiAvailable);
        	}
        	catch (ErrorCodeException)
        	{
        	}
    	}

    	/// <summary>
    	/// Counterpart of ReplaceMasterThread: it reloads MasterThread from the end of
    	/// masterThreadStack and drops that entry, or sets MasterThread to null on the else branch.
    	/// </summary>
    	internal virtual void PopMasterThread()
    	{
        	if (masterThreadStack.Y() > 0)
        	{
            	MasterThread = (Thread)masterThreadStack.F(masterThreadStack.Y() - 1);
            	masterThreadStack.t(masterThreadStack.Y() - 1);
        	}
        	else
        	{
            	MasterThread = null;
        	}
    	}

		/// <summary>
		/// Returns the ThreadCulture option value stored by SetThreadCulture.
		/// </summary>
		public string IsRunningOnMono()
    	{
        	return threadCulture;
    	}

    	public void SetThreadCulture(string culture)
    	{
        	threadCulture = culture;
    	}

    	/// <summary>
    	/// Returns the ThreadUICulture option value stored by SetThreadUICulture.
    	/// </summary>
    	public string GetLastError()
    	{
        	return threadUICulture;
    	}

    	public void SetThreadUICulture(string culture)
    	{
	        threadUICulture = culture;
	    }

	    /// <summary>
	    /// Compares config against each option name in turn with config.Y(name). For the matched
	    /// option, when config.a() is true the current value is returned as a string; booleans come
	    /// out as "True" or "False" through string concatenation. Otherwise the value from config
	    /// is stored and "" is returned. Names that match nothing fall through to base.ApplyConfig,
	    /// whose result is returned as is.
	    /// </summary>
	    protected internal override string ApplyConfig(ConfigReader config)
    	{
        	bool skip = !config.Y("AbsoluteTimeout");
        	if (!skip)
        	{
            	skip = !config.a();
            	if (!skip)
            	{
                	return ""+IsBlocking();
            	}
            	// The AbsoluteTimeout option controls the Blocking flag.
            	this.SetBlocking(config.M());
        	}
        	else
        	{
            	skip = !config.Y("UseMasterThread");
            	if (!skip)
            	{
                	skip = !config.a();
                	if (!skip)
                	{
                    	// The UseMasterThread option reads useMasterThread through GetSyncRoot and
                    	// writes it through SetUseMasterThread.
                    	return ""+GetSyncRoot();
                	}
                	this.SetUseMasterThread(config.M());
            	}
            	else
            	{
                	skip = !config.Y("SynchronizeEvents");
                	if (!skip)
                	{
                    	skip = !config.a();
                    	if (!skip)
                    	{
                        	return ""+GetSynchronizeEvents();
                    	}
                    	// The SynchronizeEvents option is stored through
                    	// SetUsePlatformSecurityApi.
                    	this.SetUsePlatformSecurityApi(config.M());
                	}
                	else
                	{
                    	skip = !config.Y("TimeoutInMilliseconds");
                    	if (!skip)
                    	{
                        	skip = !config.a();
                        	if (!skip)
                        	{
                            	// Reports true only when TickScale is 1. With WaitCount 30, the
                            	// deadline then spans 30 units of ArrayCopier.c() instead of
                            	// 30000.
                            	return ""+(TickScale == 1);
                        	}
                        	TickScale = (config.M()) ? 1 : 1000;
                    	}
                    	else
                    	{
                        	skip = !config.Y("GuiAvailable");
                        	if (!skip)
                        	{
                            	skip = !config.a();
                            	if (!skip)
                            	{
                                	// GuiAvailable goes through ApplyOption, so a true setting can
                                	// still end up false when an HttpContext is found. The query
                                	// returns the resulting flag through CanReuse.
                                	return ""+this.CanReuse();
                            	}
                            	ApplyOption(config.M());
                        	}
                        	else
                        	{
                            	skip = !config.Y("RecordToFile");
                            	if (!skip)
                            	{
                                	skip = !config.a();
                                	if (!skip)
                                	{
                                    	return this.GetStateMessage();
                                	}
                                	// RecordToFile only stores the path; OpenRecordFile opens the
                                	// file later.
                                	GetLength(config.G());
                            	}
                            	else
                            	{
                                	skip = !config.Y("RecordToString");
                                	if (!skip)
                                	{
                                    	skip = !config.a();
                                    	if (!skip)
                                    	{
                                        	// Returns the recorded bytes converted by TextUtil.kc,
                                        	// or "" while recording to string is off.
                                        	return (RecordBuffer == null) ? "" : TextUtil.kc(RecordBuffer.U());
                                    	}
                                    	// Only a value matching "on" through TextUtil.W enables
                                    	// string recording, and it always starts a new buffer. Any
                                    	// other value drops the buffer together with what it held.
                                    	skip = !TextUtil.W(config.N(), "on");
                                    	if (!skip)
                                    	{
                                        	RecordBuffer = new ByteBuffer();
                                    	}
                                    	else
                                    	{
                                        	RecordBuffer = null;
                                    	}
                                	}
                                	else
                                	{
                                    	skip = !config.Y("UseCustomAWTEventQueue");
                                    	if (!skip)
                                    	{
                                        	skip = !config.a();
                                        	if (!skip)
                                        	{
                                            	return ""+this.IsPollingEnabled();
                                        	}
                                        	// The UseCustomAWTEventQueue option maps onto
                                        	// pollingEnabled.
                                        	SetPollingEnabled(config.M());
                                    	}
                                    	else
                                    	{
                                        	skip = !config.Y("ThreadCulture");
                                        	if (!skip)
                                        	{
                                            	skip = !config.a();
                                            	if (!skip)
                                            	{
                                                	return this.IsRunningOnMono();
                                            	}
                                            	this.SetThreadCulture(config.G());
                                        	}
                                        	else
                                        	{
                                            	skip = !config.Y("ThreadUICulture");
                                            	if (!skip)
                                            	{
                                                	skip = !config.a();
                                                	if (!skip)
                                                	{
                                                    	return this.GetLastError();
                                                	}
                                                	SetThreadUICulture(config.G());
                                            	}
                                            	else
                                            	{
                                                	skip = !config.Y("UseDaemonThreads");
                                                	if (!skip)
                                                	{
                                                    	skip = !config.a();
                                                    	if (!skip)
                                                    	{
                                                        	return ""+UseDaemonThreads;
                                                    	}
                                                    	UseDaemonThreads = config.M();
                                                	}
                                                	else
                                                	{
                                                    	skip = !config.Y("LogLevel");
                                                    	if (!skip)
                                                    	{
                                                        	skip = !config.a();
                                                        	if (!skip)
                                                        	{
                                                            	return ""+GetLogLevel();
                                                        	}
                                                        	SetLogLevel(config.Y());
                                                    	}
                                                    	else
                                                    	{
                                                        	return base.ApplyConfig(config);
                                                    	}
                                                	}
                                            	}
                                        	}
                                    	}
                                	}
                            	}
                        	}
                    	}
                	}
            	}
        	}
        	// Every setter branch ends here with an empty result.
        	return "";
    	}

    	public virtual void SetBlocking(bool value)
    	{
        	this.Blocking = value;
    	}

    	public virtual bool IsBlocking()
    	{
        	return this.Blocking;
    	}

    	public void GetLength(string path)
    	{
        	recordFile = path;
    	}

    	public string GetStateMessage()
    	{
        	return recordFile;
    	}

    	/// <summary>
    	/// The cap keeps WaitCount * TickScale in WaitRemaining inside int range: 2147483 * 1000 =
    	/// 2147483000, just under int.MaxValue (2147483647). The new value is signalled on SyncRoot
    	/// while the lock is held, the same monitor WaitFor waits on.
    	/// </summary>
    	public virtual void SetWaitCount(int count)
    	{
        	lock (SyncRoot)
        	{
            	if (count > 2147483) count = 2147483;
            	WaitCount = count;
            	NetworkHelper.PulseMonitor(SyncRoot);
        	}
    	}

    	public virtual int GetWaitCount()
    	{
        	return WaitCount;
    	}

    	/// <summary>
    	/// An Interval of 0 also clears LastTick; any other value restamps it.
    	/// </summary>
    	public void SetInterval(int interval)
    	{
        	this.Interval = interval;
        	UpdateLastTick();
    	}

    	public int GetInterval()
    	{
        	return this.Interval;
    	}

    	public bool IsPollingEnabled()
    	{
        	return pollingEnabled;
    	}

    	public void SetPollingEnabled(bool value)
    	{
        	pollingEnabled = value;
    	}

    	/// <summary>
    	/// Prepares for a new operation under SyncRoot. With SynchronizeEvents on, the calling
    	/// thread becomes MasterThread, but only if useMasterThread is set. Then LastTick and
    	/// WaitDeadline restart and LastError is cleared.
    	/// </summary>
    	internal virtual void ResetState()
    	{
        	lock (SyncRoot)
        	{
            	if (SynchronizeEvents)
            	{
                	this.BindCurrentThread();
            	}
            	this.GetStateCode();
            	LastError = null;
        	}
    	}

    	/// <summary>
    	/// Restarts the timeout clock. WaitDeadline is stamped now, or left at 0 when WaitCount is
    	/// 0, in which case WaitRemaining always yields 100 and never reports a timeout.
    	/// </summary>
    	internal virtual void GetStateCode()
    	{
        	UpdateLastTick();
        	WaitDeadline = (WaitCount == 0) ? 0 : ArrayCopier.c();
    	}

    	internal virtual void UpdateLastTick()
    	{
        	LastTick = (this.Interval == 0
            	) ? 0 : ArrayCopier.c();
    	}

    	public virtual void Interrupt()
    	{
        	RaiseInterrupt();
    	}

    	/// <summary>
    	/// Stores error 301 through RecordException and signals SyncRoot. WaitFor calls
    	/// ThrowAndClearErrors before and after every wait slice.
    	/// </summary>
    	internal virtual void RaiseInterrupt()
    	{
        	lock (SyncRoot)
        	{
            	this.RecordException(new ErrorCodeException(301, "Interrupted."));
            	NetworkHelper.PulseMonitor(SyncRoot);
        	}
    	}

    	protected internal void SetUseMasterThread(bool value)
    	{
        	useMasterThread = value;
    	}

    	protected internal bool GetSyncRoot()
    	{
        	return useMasterThread;
    	}

    	protected internal void SetUsePlatformSecurityApi(bool value)
    	{
        	SynchronizeEvents = value;
    	}

    	protected internal bool GetSynchronizeEvents()
    	{
        	return SynchronizeEvents;
    	}

    	public virtual int GetLogLevel()
    	{
        	return logLevel;
    	}

    	public virtual void SetLogLevel(int level)
    	{
        	logLevel = level;
    	}

    	/// <summary>
    	/// Has an effect only when useMasterThread is set.
    	/// </summary>
    	internal void BindCurrentThread()
    	{
        	if (useMasterThread)
        	{
            	ReplaceMasterThread(NetworkHelper.GetCurrentThread());
        	}
    	}

    	/// <summary>
    	/// Saves the previous MasterThread, null included, into masterThreadStack before switching.
    	/// When the thread is already the master nothing is saved, so not every call adds an entry.
    	/// </summary>
    	internal void ReplaceMasterThread(Thread thread)
    	{
        	if (!(MasterThread == (thread)))
        	{
            	masterThreadStack.p(MasterThread);
            	MasterThread = thread;
        	}
    	}

    	/// <summary>
    	/// Builds the assembly-qualified name of System.Web.HttpContext from the running CLR's
    	/// major and minor version; for example, Environment.Version 4.0 gives Version=4.0.0.0. It
    	/// then reads the static Current property by reflection. Returns null when the type cannot
    	/// be loaded or has no Current property.
    	/// </summary>
    	private object FindHttpContext()
    	{
        	Version runtime = Environment.Version;
        	string typeName = "System.Web.HttpContext, System.Web, Version=" + runtime.Major + "." + runtime.Minor
            	+ ".0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        	Type contextType = Type.GetType(typeName);
        	if (contextType != null)
        	{
            	PropertyInfo current = contextType.GetProperty("Current");
            	if (current != null)
            	{
                	return current.GetValue(null, null);
            	}
        	}
        	return null;
    	}

    	/// <summary>
    	/// The checked flag is set before the lookup. If FindHttpContext throws, null is returned
    	/// and the lookup is never retried; later calls also get null.
    	/// </summary>
    	private object GetCachedHttpContext()
    	{
        	try
        	{
            	if (!httpContextChecked)
            	{
                	httpContextChecked = true;
                	httpContext = this.FindHttpContext();
            	}
            	return httpContext;
        	}
        	catch
        	{
            	return null;
        	}
    	}

    	public override void ReleaseResources(bool disposing)
    	{
        	if (disposing && !IsDisposed)
        	{
            	RaiseInterrupt();
        	}
    	}

    	/// <summary>
    	/// guiAvailable ends up true only when value is true and no ASP.NET HttpContext was found.
    	/// Only then does WaitFor pump Windows Forms messages.
    	/// </summary>
    	public override void ApplyOption(bool value)
    	{
        	lock (SyncRoot)
        	{
            	guiAvailable = value;
            	if (value)
            	{
                	guiAvailable = this.GetCachedHttpContext() == null;
            	}
        	}
    	}

    	public override bool CanReuse()
    	{
        	return guiAvailable;
    	}

    	/// <summary>
    	/// Records activity: LastTick is restamped, and unless Blocking is set a running deadline
    	/// restarts, so the timeout measures idle time rather than total time.
    	/// </summary>
    	public virtual void Touch(int value)
    	{
        	UpdateLastTick();
        	if (!this.Blocking && WaitDeadline != 0)
        	{
            	this.GetStateCode();
        	}
    	}

    	/// <summary>
    	/// WaitFor caps each monitor wait at 20 ms, so this waits at most 20 ms.
    	/// </summary>
    	public virtual void WaitShort()
    	{
        	WaitFor(50);
    	}

    	/// <summary>
    	/// Remaining = WaitDeadline + WaitCount * TickScale - ArrayCopier.c(). Example: stamp 5000,
    	/// WaitCount 10, TickScale 1000 and c() = 14000 give 1000. Once c() passes 15000 the result
    	/// turns negative and WaitFor throws error 201.
    	/// </summary>
    	internal void WaitRemaining()
    	{
        	int remaining = (WaitDeadline == 0) ? 100 : (int)(WaitDeadline + WaitCount * TickScale - ArrayCopier.c());
        	WaitFor(remaining);
    	}

    	/// <summary>
    	/// Each call is one slice: ThrowAndClearErrors runs, and Windows Forms messages are pumped
    	/// when guiAvailable is set and this thread runs a message loop. Then SyncRoot is waited on
    	/// for at most 20 ms, and ThrowAndClearErrors runs again. Callers loop; with 0, no monitor
    	/// wait happens.
    	/// </summary>
    	internal virtual void WaitFor(int milliseconds)
    	{
        	lock (SyncRoot)
        	{
            	// Any negative time is reported as timeout error 201, as WaitRemaining produces
            	// after the deadline.
            	if (milliseconds < 0)
            	{
                	throw new ErrorCodeException(201, "Timeout.");
            	}
            	ThrowAndClearErrors();
            	if (guiAvailable && Application.MessageLoop)
            	{
                	Application.DoEvents();
            	}
            	if (milliseconds > 0)
            	{
                	NetworkHelper.WaitMonitor(SyncRoot, milliseconds > 20 ? 20 : milliseconds);
            	}
            	ThrowAndClearErrors();
        	}
    	}

		/// <summary>
		/// Closes a previous record stream before opening another. An empty RecordToFile path
		/// leaves file recording off, and an IOException while opening becomes error 303.
		/// </summary>
		internal void OpenRecordFile()
    	{
        	CloseRecordFile();
        	bool open = recordFile.Length > 0;
        	if (open)
        	{
            	try
            	{
                	recordStream = new FileWriteStream(recordFile, true, FileShare.ReadWrite);
            	}
            	catch (IOException)
            	{
                	throw new ErrorCodeException(303, "Error opening file specified by RecordToFile.");
            	}
        	}
        	open = RecordBuffer != null;
        	if (open)
        	{
            	RecordBuffer.s();
        	}
    	}

    	/// <summary>
    	/// Close failures are ignored and recordStream is always cleared, so file recording stops
    	/// either way.
    	/// </summary>
    	internal void CloseRecordFile()
    	{
        	if (recordStream != null)
        	{
            	try
            	{
                	recordStream.u();
            	}
            	catch (IOException)
            	{
            	}
            	finally
            	{
                	recordStream = null;
            	}
        	}
    	}

    	/// <summary>
    	/// Writes to the file first, then to the buffer. If the file write throws IOException,
    	/// error 304 is raised and the buffer misses that chunk.
    	/// </summary>
    	internal void WriteRecord(byte[] data)
    	{
        	bool write = recordStream != null;
        	if (write)
        	{
            	try
            	{
                	recordStream.rr(data);
            	}
            	catch (IOException)
            	{
                	throw new ErrorCodeException(304, "Error writing recorded data to file.");
            	}
        	}
        	write = RecordBuffer != null;
        	if (write)
        	{
            	RecordBuffer.G(data);
        	}
    	}

    	internal void RecordData(int direction, byte[] data, int offset, int length)
    	{
        	this.RecordTransfer(direction, data, offset, length, "");
    	}

    	/// <summary>
    	/// Emits one Expect-script line per call: direction 0 gives expect -exact "...", direction
    	/// 1 gives send -nonewline "...", and other values write nothing. Inside the quotes the
    	/// data bytes are escaped, then the text. For example, sending the bytes ab produces CRLF,
    	/// send -nonewline "ab", CRLF.
    	/// </summary>
    	internal void RecordTransfer(int direction, byte[] data, int offset, int length, string text)
    	{
        	// Nothing is written when there is no sink, or when both the data length and the text
        	// are empty.
        	if (!(recordStream == null && RecordBuffer == null) && (length > 0 || text.Length > 0))
        	{
            	switch (direction)
            	{
                case 0:
						/* EXPECT */
                	WriteRecord(TextUtil.kP("\r\nexpect -exact \""));
                	this.WriteEscaped(TextUtil.Y(data, offset, length));
                	this.WriteEscaped(TextUtil.kH(text));
                	WriteRecord(TextUtil.kP("\"\r\n"));
                	break;
                case 1:
						/* SEND */
                	WriteRecord(TextUtil.kP("\r\nsend -nonewline \""));
                	this.WriteEscaped(TextUtil.Y(data, offset, length));
                	this.WriteEscaped(TextUtil.kH(text));
                	WriteRecord(TextUtil.kP("\"\r\n"));
                	break;
                default:
                	break;
            	}
        	}
    	}

    	/// <summary>
    	/// Bytes outside space..'z', other than CR and LF, become a backslash and three octal
    	/// digits; this includes every byte above 'z', such as '{' (123), which is written as \173.
    	/// Printable bytes matching the switch get a backslash first, so $ is written as \$.
    	/// </summary>
    	internal void WriteEscaped(byte[] data)
    	{
        	// One reusable one-byte array carries each printable byte to WriteRecord.
        	byte[] single = new byte[1];
        	int index = 0;
        	while (index < data.Length)
        	{
            	char ch = (char)data[index];
            	bool printable = ch == '\n' || ch == '\r' || (ch >= ' ' && ch <= 'z');
            	if (!printable)
            	{
                	int code = data[index];
                	// Three 3-bit groups from high to low, e.g. 27 = 0*64 + 3*8 + 3 gives \033,
                	// and 255 gives \377.
                	string escaped =
                    	"\\" + ((code >> 6) & 7) + ((code >> 3) & 7) + (code & 7);
                	WriteRecord(TextUtil.kP(escaped));
            	}
            	else
            	{
                	switch (ch)
                	{
                    case '\\':
                    case '$':
                    case '"':
                    case '{':
                    case '}':
                    case '[':
                    case ']':
                    	WriteRecord(TextUtil.kP("\\"));
                    	break;
                    default:
                    	break;
                	}
                	single[0] = data[index];
                	WriteRecord(single);
            	}
            	index++;
        	}
    	}
	}
}
