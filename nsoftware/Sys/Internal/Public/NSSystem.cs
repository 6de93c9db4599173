using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// System error helpers of the native layer: the calling thread's last system error and the text of a system
	/// (Win32, HRESULT or SSPI status) error code.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class NSSystem
	{
		[DllImport("kernel32.dll", EntryPoint = "GetLastError")]
		private static extern int GetLastErrorKernel32();

		[DllImport("coredll.dll", EntryPoint = "GetLastError")]
		private static extern int GetLastErrorCoredll();

		/// <summary>
		/// The last error a system call set on the calling thread.
		/// </summary>
		internal static int GetLastError()
		{
			switch (Environment.OSVersion.Platform)
			{
			case PlatformID.Win32NT:
			case PlatformID.Win32Windows:
			case PlatformID.Win32S:
				return GetLastErrorKernel32();
			case PlatformID.WinCE:
				return GetLastErrorCoredll();
			default:
				return Marshal.GetLastWin32Error();
			}
		}

		/// <summary>
		/// The system text of the last error of the calling thread.
		/// </summary>
		internal static string FormatLastError()
		{
			return FormatMessage(GetLastError());
		}

		/// <summary>
		/// The system text of an error code.
		/// </summary>
		internal static string FormatMessage(int code)
		{
			return new Win32Exception(code).Message;
		}
	}

	/// <summary>
	/// Error raised by the native helpers when a system call fails; the message says what failed and why.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class NSSystemException : Exception
	{
		public NSSystemException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// <see cref="NSSystemException"/> built from a system error code (by default the calling thread's last error);
	/// its message is the system text of that code.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal sealed class CSystemException : NSSystemException
	{
		public CSystemException() : this(NSSystem.GetLastError())
		{
		}

		public CSystemException(int code) : base(NSSystem.FormatMessage(code))
		{
		}
	}
}
