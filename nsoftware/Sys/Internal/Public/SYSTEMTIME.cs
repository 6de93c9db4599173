using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// SYSTEMTIME of minwinbase.h: a date and time by its calendar fields.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct SYSTEMTIME
	{
		public short wYear;
		public short wMonth;
		public short wDayOfWeek;
		public short wDay;
		public short wHour;
		public short wMinute;
		public short wSecond;
		public short wMilliseconds;
	}

	/// <summary>
	/// FILETIME of minwinbase.h: 100-nanosecond intervals since 1601-01-01 UTC, in two 32-bit halves.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct MYFILETIME
	{
		public uint dwLowDateTime;
		public uint dwHighDateTime;
	}
}
