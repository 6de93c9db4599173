using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// SSPI handle (CredHandle / CtxtHandle of sspi.h). A class so that a missing handle is null and the
	/// marshaller passes it to the SSPI functions as a pointer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal sealed class SecHandle
	{
		public IntPtr dwLower;
		public IntPtr dwUpper;
	}

	/// <summary>
	/// SecBuffer of sspi.h: one buffer of an SSPI message.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct SecBuffer
	{
		public int cbBuffer;
		public uint BufferType;
		public IntPtr pvBuffer;
	}

	/// <summary>
	/// SecBufferDesc of sspi.h: a list of SecBuffer structures.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct SecBufferDesc
	{
		public uint ulVersion;
		public uint cBuffers;
		public IntPtr pBuffers;

		/// <summary>
		/// The list of the <paramref name="count"/> buffers at <paramref name="buffers"/> (SECBUFFER_VERSION).
		/// </summary>
		internal static unsafe SecBufferDesc Create(SecBuffer* buffers, uint count)
		{
			SecBufferDesc desc = new SecBufferDesc();
			desc.ulVersion = 0;
			desc.cBuffers = count;
			desc.pBuffers = (IntPtr)buffers;
			return desc;
		}
	}

	/// <summary>
	/// SecPkgContext_StreamSizes of sspi.h (SECPKG_ATTR_STREAM_SIZES): header, trailer and message sizes of a
	/// stream context.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct SecPkgContext_StreamSizes
	{
		public int cbHeader;
		public int cbTrailer;
		public int cbMaximumMessage;
		public int cBuffers;
		public int cbBlockSize;
	}

	/// <summary>
	/// SecPkgContext_ConnectionInfo of schannel.h (SECPKG_ATTR_CONNECTION_INFO): the negotiated protocol and
	/// algorithms of an SChannel connection.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct SecPkgContext_ConnectionInfo
	{
		public uint dwProtocol;
		public uint aiCipher;
		public uint dwCipherStrength;
		public uint aiHash;
		public uint dwHashStrength;
		public uint aiExch;
		public uint dwExchStrength;
	}
}
