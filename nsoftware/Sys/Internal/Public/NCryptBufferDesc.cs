using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// NCryptBufferDesc of ncrypt.h (BCryptBufferDesc): a list of NCryptBuffer parameters.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct NCryptBufferDesc
	{
		public uint ulVersion;
		public uint cBuffers;
		public IntPtr pBuffers;
	}

	/// <summary>
	/// NCRYPT_PROTECT_STREAM_INFO of ncryptprotect.h: the output callback of a DPAPI-NG protection stream.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct NCRYPT_PROTECT_STREAM_INFO
	{
		public IntPtr pfnStreamOutput;
		public IntPtr pvCallbackCtxt;
	}
}
