using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Run-time library helpers of ntdll.dll and kernel32.dll: the true Windows NT version, the last Win32 error of the
	/// calling thread and the SYSTEMTIME to FILETIME conversion.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class RtlLib
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct RTL_OSVERSIONINFOW
		{
			public uint dwOSVersionInfoSize;
			public uint dwMajorVersion;
			public uint dwMinorVersion;
			public uint dwBuildNumber;
			public uint dwPlatformId;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string szCSDVersion;
		}

		[DllImport("ntdll.dll")]
		private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOW lpVersionInformation);

		[DllImport("ntdll.dll")]
		private static extern int RtlGetLastWin32Error();

		[DllImport("kernel32.dll", EntryPoint = "SystemTimeToFileTime")]
		private static extern bool SystemTimeToFileTimeNative([In] ref SYSTEMTIME lpSystemTime, out MYFILETIME lpFileTime);

		/// <summary>
		/// The version of the running Windows NT kernel as (major &lt;&lt; 16) | minor, as RtlGetVersion reports it
		/// (not capped by the application manifest like Environment.OSVersion).
		/// </summary>
		internal static int GetWin32NTVersion()
		{
			RTL_OSVERSIONINFOW info = new RTL_OSVERSIONINFOW();
			info.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(RTL_OSVERSIONINFOW));
			int status = RtlGetVersion(ref info);
			if (status != 0)
			{
				throw new NSSystemException("Cannot get the system version: " + NSSystem.FormatMessage(status));
			}
			return (int)((info.dwMajorVersion << 16) | (info.dwMinorVersion & 0xFFFF));
		}

		/// <summary>
		/// The last Win32 error set on the calling thread.
		/// </summary>
		internal static int GetLastError()
		{
			return RtlGetLastWin32Error();
		}

		/// <summary>
		/// The system text of the last Win32 error of the calling thread.
		/// </summary>
		internal static string FormatLastError()
		{
			return NSSystem.FormatMessage(GetLastError());
		}

		/// <summary>
		/// Converts a UTC SYSTEMTIME to a FILETIME.
		/// </summary>
		internal static bool SystemTimeToFileTime(ref SYSTEMTIME systemTime, ref MYFILETIME fileTime)
		{
			return SystemTimeToFileTimeNative(ref systemTime, out fileTime);
		}
	}
}
