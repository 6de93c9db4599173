using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The SChannel (SSPI) steps of a TLS connection over a receive buffer: handshake calls (InitializeSecurityContext
	/// for a client, AcceptSecurityContext for a server), record encryption and decryption, shutdown and alert
	/// tokens, context attributes and the SSL chain policy check. The SSL channel passes ISC_REQ_* request flags; for a
	/// server they are translated to the matching ASC_REQ_* flags and the returned ASC_RET_* flags back.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class SSLSockFilter
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct SSL_EXTRA_CERT_CHAIN_POLICY_PARA
		{
			public uint cbSize;
			public uint dwAuthType;
			public uint fdwChecks;
			public IntPtr pwszServerName;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CERT_CHAIN_POLICY_PARA
		{
			public uint cbSize;
			public uint dwFlags;
			public IntPtr pvExtraPolicyPara;
		}

		private const uint SECBUFFER_EMPTY = 0;
		private const uint SECBUFFER_DATA = 1;
		private const uint SECBUFFER_TOKEN = 2;
		private const uint SECBUFFER_EXTRA = 5;
		private const uint SECBUFFER_STREAM_TRAILER = 6;
		private const uint SECBUFFER_STREAM_HEADER = 7;
		private const uint SECPKG_ATTR_STREAM_SIZES = 4;
		private const uint SECPKG_ATTR_REMOTE_CERT_CONTEXT = 0x53;
		private const uint SECPKG_ATTR_CONNECTION_INFO = 0x5a;
		private const uint SCHANNEL_SHUTDOWN = 1;
		private const uint SCHANNEL_ALERT = 2;
		private const uint TLS1_ALERT_WARNING = 1;
		private const uint TLS1_ALERT_FATAL = 2;
		private const uint SECURITY_FLAG_IGNORE_CERT_CN_INVALID = 0x1000;
		private const int CERT_CHAIN_POLICY_SSL = 4;
		private const uint SECURITY_NATIVE_DREP = 0x10;

		/// <summary>
		/// Translates ISC_REQ_* request flags to ASC_REQ_* flags (the low flags are the same; extended error,
		/// stream and integrity sit one bit higher).
		/// </summary>
		private static uint ToAcceptFlags(uint flags)
		{
			return (flags & 0x3FFF) | ((flags & 0x4000) << 1) | ((flags & 0x8000) << 1) | ((flags & 0x10000) << 1);
		}

		/// <summary>
		/// Translates ASC_RET_* flags back to the matching ISC_RET_* flags.
		/// </summary>
		private static uint FromAcceptFlags(uint flags)
		{
			return (flags & 0x3FFF) | ((flags & 0x8000) >> 1) | ((flags & 0x10000) >> 1) | ((flags & 0x20000) >> 1);
		}

		private static bool IsSet(SecHandle handle)
		{
			return handle.dwLower != IntPtr.Zero || handle.dwUpper != IntPtr.Zero;
		}

		/// <summary>
		/// Client handshake call: InitializeSecurityContext for <paramref name="serverName"/> with an optional input
		/// buffer of the given type (the ALPN list, SECBUFFER_APPLICATION_PROTOCOLS). A new context is created when
		/// <paramref name="context"/> is null. The output token (allocated by SSPI, free it with FreeContextBuffer) is
		/// returned in <paramref name="token"/>.
		/// </summary>
		internal static unsafe int InitalizeSecurityContext(SecHandle credential, string serverName, uint requestFlags, ref uint contextAttributes, ref ulong expiry, ref SecHandle context, byte[] input, uint inputType, ref SecBuffer token)
		{
			SecHandle newContext = context ?? new SecHandle();
			SecBuffer output = new SecBuffer();
			output.BufferType = SECBUFFER_TOKEN;
			SecBufferDesc outputDesc = SecBufferDesc.Create(&output, 1);
			uint attributes;
			long expires;
			int status;
			fixed (byte* data = input)
			{
				SecBuffer inputBuffer = new SecBuffer();
				SecBufferDesc inputDesc = SecBufferDesc.Create(&inputBuffer, 1);
				if (input != null)
				{
					inputBuffer.cbBuffer = input.Length;
					inputBuffer.BufferType = inputType;
					inputBuffer.pvBuffer = (IntPtr)data;
				}
				status = SecurityBase.InitializeSecurityContext(credential, context, serverName, requestFlags, 0, 0,
					input == null ? IntPtr.Zero : (IntPtr)(&inputDesc), 0, newContext, (IntPtr)(&outputDesc), out attributes, out expires);
			}
			if (context == null && IsSet(newContext))
			{
				context = newContext;
			}
			contextAttributes = attributes;
			expiry = (ulong)expires;
			token = output;
			return status;
		}

		/// <summary>
		/// Handshake call on the received bytes receiveBuffer[decryptedLength, bufferLength): InitializeSecurityContext
		/// for a client, AcceptSecurityContext for a server. <paramref name="inBuffers"/> (two entries) receive the
		/// input token and, after the call, a SECBUFFER_EXTRA entry giving the count of trailing bytes not consumed
		/// (see <see cref="SaveExtra"/>). The output token (free it with FreeContextBuffer) is returned in
		/// <paramref name="outBuffer"/>; a new context is created when <paramref name="context"/> is null.
		/// </summary>
		internal static unsafe int GetSecurityContext(byte[] receiveBuffer, SecBuffer[] inBuffers, uint requestFlags, SecHandle credential, bool isServer, int bufferLength, int decryptedLength, ref SecBuffer outBuffer, ref SecHandle context, ref uint contextAttributes, ref ulong expiry)
		{
			SecHandle newContext = context ?? new SecHandle();
			SecBuffer output = new SecBuffer();
			output.BufferType = SECBUFFER_TOKEN;
			SecBufferDesc outputDesc = SecBufferDesc.Create(&output, 1);
			int inputLength = bufferLength - decryptedLength;
			uint attributes;
			long expires;
			int status;
			fixed (byte* data = receiveBuffer)
			fixed (SecBuffer* input = inBuffers)
			{
				input[0].cbBuffer = inputLength;
				input[0].BufferType = SECBUFFER_TOKEN;
				input[0].pvBuffer = (IntPtr)(data + decryptedLength);
				input[1].cbBuffer = 0;
				input[1].BufferType = SECBUFFER_EMPTY;
				input[1].pvBuffer = IntPtr.Zero;
				SecBufferDesc inputDesc = SecBufferDesc.Create(input, 2);
				status = HandshakeCall(credential, context, isServer, requestFlags, (IntPtr)(&inputDesc), newContext, (IntPtr)(&outputDesc), out attributes, out expires);
				// The buffer is unpinned from here on: keep the input length, drop its address.
				input[0].cbBuffer = inputLength;
				input[0].pvBuffer = IntPtr.Zero;
				input[1].pvBuffer = IntPtr.Zero;
			}
			if (context == null && IsSet(newContext))
			{
				context = newContext;
			}
			contextAttributes = attributes;
			expiry = (ulong)expires;
			outBuffer = output;
			return status;
		}

		/// <summary>
		/// AcceptSecurityContext for a server (its flags translated both ways), InitializeSecurityContext for a client.
		/// </summary>
		private static int HandshakeCall(SecHandle credential, SecHandle context, bool isServer, uint requestFlags, IntPtr input, SecHandle newContext, IntPtr output, out uint attributes, out long expires)
		{
			if (!isServer)
			{
				return SecurityBase.InitializeSecurityContext(credential, context, null, requestFlags, 0, 0, input, 0, newContext, output, out attributes, out expires);
			}
			int status = SecurityBase.AcceptSecurityContext(credential, context, input, ToAcceptFlags(requestFlags), SECURITY_NATIVE_DREP,
				newContext, output, out attributes, out expires);
			attributes = FromAcceptFlags(attributes);
			return status;
		}

		/// <summary>
		/// After <see cref="GetSecurityContext"/>: moves the input bytes SSPI did not consume (the SECBUFFER_EXTRA count
		/// of trailing bytes of the input token) to receiveBuffer[bufferLength] and adds them to
		/// <paramref name="bufferLength"/>, which must be where the input started.
		/// </summary>
		internal static void SaveExtra(byte[] receiveBuffer, SecBuffer[] inBuffers, ref int bufferLength)
		{
			if (inBuffers[1].BufferType == SECBUFFER_EXTRA && inBuffers[1].cbBuffer > 0)
			{
				int extra = inBuffers[1].cbBuffer;
				Array.Copy(receiveBuffer, bufferLength + inBuffers[0].cbBuffer - extra, receiveBuffer, bufferLength, extra);
				bufferLength += extra;
			}
		}

		/// <summary>
		/// Decrypts in place the records in receiveBuffer[decryptedLength, bufferLength) (DecryptMessage with four
		/// buffers). On return the buffers' pvBuffer hold offsets into <paramref name="receiveBuffer"/> instead of
		/// addresses, for <see cref="LocateData"/>.
		/// </summary>
		internal static unsafe int DecryptData(SecBuffer[] buffers, SecHandle context, byte[] receiveBuffer, int decryptedLength, int bufferLength)
		{
			int status;
			fixed (byte* data = receiveBuffer)
			fixed (SecBuffer* message = buffers)
			{
				message[0].cbBuffer = bufferLength - decryptedLength;
				message[0].BufferType = SECBUFFER_DATA;
				message[0].pvBuffer = (IntPtr)(data + decryptedLength);
				for (int index = 1; index < buffers.Length; index++)
				{
					message[index].cbBuffer = 0;
					message[index].BufferType = SECBUFFER_EMPTY;
					message[index].pvBuffer = IntPtr.Zero;
				}
				SecBufferDesc desc = SecBufferDesc.Create(message, (uint)buffers.Length);
				status = WinSSL.DecryptMessage(context, &desc, 0, null);
				for (int index = 0; index < buffers.Length; index++)
				{
					if (message[index].pvBuffer != IntPtr.Zero)
					{
						message[index].pvBuffer = new IntPtr((byte*)message[index].pvBuffer - data);
					}
				}
			}
			return status;
		}

		/// <summary>
		/// After <see cref="DecryptData"/>: moves the decrypted data to receiveBuffer[decryptedLength] and adds it to
		/// <paramref name="decryptedLength"/>, then moves the bytes of the next records (SECBUFFER_EXTRA, the tail of the
		/// input) right after it and sets <paramref name="bufferLength"/> to their end.
		/// </summary>
		internal static void LocateData(byte[] receiveBuffer, SecBuffer[] buffers, ref int decryptedLength, ref int bufferLength)
		{
			int inputEnd = bufferLength;
			int extra = 0;
			for (int index = 0; index < buffers.Length; index++)
			{
				if (buffers[index].BufferType == SECBUFFER_DATA && buffers[index].cbBuffer > 0)
				{
					int offset = (int)buffers[index].pvBuffer.ToInt64();
					Array.Copy(receiveBuffer, offset, receiveBuffer, decryptedLength, buffers[index].cbBuffer);
					decryptedLength += buffers[index].cbBuffer;
				}
				else if (buffers[index].BufferType == SECBUFFER_EXTRA)
				{
					extra = buffers[index].cbBuffer;
				}
			}
			if (extra > 0)
			{
				Array.Copy(receiveBuffer, inputEnd - extra, receiveBuffer, decryptedLength, extra);
			}
			bufferLength = decryptedLength + extra;
		}

		/// <summary>
		/// Encrypts <paramref name="length"/> bytes placed at buffer[headerSize] into one record (EncryptMessage with
		/// stream header, data and trailer buffers over <paramref name="buffer"/>); returns the record's length.
		/// </summary>
		internal static unsafe int Encrypt(byte[] buffer, int headerSize, int trailerSize, int length, SecHandle context)
		{
			SecBuffer* message = stackalloc SecBuffer[4];
			int status;
			fixed (byte* data = buffer)
			{
				message[0].cbBuffer = headerSize;
				message[0].BufferType = SECBUFFER_STREAM_HEADER;
				message[0].pvBuffer = (IntPtr)data;
				message[1].cbBuffer = length;
				message[1].BufferType = SECBUFFER_DATA;
				message[1].pvBuffer = (IntPtr)(data + headerSize);
				message[2].cbBuffer = trailerSize;
				message[2].BufferType = SECBUFFER_STREAM_TRAILER;
				message[2].pvBuffer = (IntPtr)(data + headerSize + length);
				message[3].cbBuffer = 0;
				message[3].BufferType = SECBUFFER_EMPTY;
				message[3].pvBuffer = IntPtr.Zero;
				SecBufferDesc desc = SecBufferDesc.Create(message, 4);
				status = WinSSL.EncryptMessage(context, 0, &desc, 0);
			}
			if (status != 0)
			{
				throw new NSSystemException("Error encrypting data: " + NSSystem.FormatMessage(status));
			}
			return message[0].cbBuffer + message[1].cbBuffer + message[2].cbBuffer;
		}

		/// <summary>
		/// Applies the SCHANNEL_SHUTDOWN control token to the context, so that the next handshake call produces the
		/// close_notify alert. <paramref name="token"/> is left empty for that call's output.
		/// </summary>
		internal static unsafe int ApplyControlToken(ref SecBuffer token, ref SecHandle context)
		{
			uint shutdown = SCHANNEL_SHUTDOWN;
			SecBuffer control = new SecBuffer();
			control.cbBuffer = sizeof(uint);
			control.BufferType = SECBUFFER_TOKEN;
			control.pvBuffer = (IntPtr)(&shutdown);
			SecBufferDesc desc = SecBufferDesc.Create(&control, 1);
			int status = WinSSL.ApplyControlToken(context, ref desc);
			token.cbBuffer = 0;
			token.BufferType = SECBUFFER_TOKEN;
			token.pvBuffer = IntPtr.Zero;
			return status;
		}

		/// <summary>
		/// Builds a TLS alert record: applies an SCHANNEL_ALERT control token (warning or fatal, with the alert
		/// description) and makes the handshake call that produces it; the record (free it with FreeContextBuffer) is
		/// returned in <paramref name="token"/>.
		/// </summary>
		internal static unsafe int BuildAlertMessage(ref SecBuffer token, SecHandle credential, SecHandle context, uint requestFlags, bool isServer, bool fatal, uint description)
		{
			uint* alert = stackalloc uint[3];
			alert[0] = SCHANNEL_ALERT;
			alert[1] = fatal ? TLS1_ALERT_FATAL : TLS1_ALERT_WARNING;
			alert[2] = description;
			SecBuffer control = new SecBuffer();
			control.cbBuffer = 3 * sizeof(uint);
			control.BufferType = SECBUFFER_TOKEN;
			control.pvBuffer = (IntPtr)alert;
			SecBufferDesc controlDesc = SecBufferDesc.Create(&control, 1);
			int status = WinSSL.ApplyControlToken(context, ref controlDesc);
			if (status < 0)
			{
				return status;
			}
			SecBuffer output = new SecBuffer();
			output.BufferType = SECBUFFER_TOKEN;
			SecBufferDesc outputDesc = SecBufferDesc.Create(&output, 1);
			uint attributes;
			long expires;
			status = HandshakeCall(credential, context, isServer, requestFlags, IntPtr.Zero, context, (IntPtr)(&outputDesc), out attributes, out expires);
			token = output;
			return status;
		}

		/// <summary>
		/// The peer's certificate context (SECPKG_ATTR_REMOTE_CERT_CONTEXT); free it with CertFreeCertificateContext.
		/// </summary>
		internal static int QueryContextAttributes(SecHandle context, ref IntPtr certContext)
		{
			IntPtr value;
			int status = SecurityBase.QueryContextAttributes(context, SECPKG_ATTR_REMOTE_CERT_CONTEXT, out value);
			if (status == 0)
			{
				certContext = value;
			}
			return status;
		}

		/// <summary>
		/// The record header, trailer and maximum message sizes (SECPKG_ATTR_STREAM_SIZES).
		/// </summary>
		internal static int QueryContextAttributes(SecHandle context, ref SecPkgContext_StreamSizes sizes)
		{
			return SecurityBase.QueryContextAttributes(context, SECPKG_ATTR_STREAM_SIZES, out sizes);
		}

		/// <summary>
		/// The negotiated protocol and algorithms (SECPKG_ATTR_CONNECTION_INFO).
		/// </summary>
		internal static int QueryContextAttributes(SecHandle context, ref SecPkgContext_ConnectionInfo info)
		{
			return SecurityBase.QueryContextAttributes(context, SECPKG_ATTR_CONNECTION_INFO, out info);
		}

		/// <summary>
		/// Checks a chain with the SSL chain policy: <paramref name="authType"/> is AUTHTYPE_CLIENT (1) or
		/// AUTHTYPE_SERVER (2); the low 31 bits of <paramref name="policyFlags"/> are CERT_CHAIN_POLICY_* ignore flags
		/// and the top bit ignores a host name that does not match the certificate. The result is in
		/// <paramref name="status"/>; false when the check itself could not run.
		/// </summary>
		internal static unsafe bool VerifyCertificateChainPolicy(string hostName, IntPtr chainContext, uint authType, int policyFlags, ref CERT_CHAIN_POLICY_STATUS status)
		{
			IntPtr serverName = string.IsNullOrEmpty(hostName) ? IntPtr.Zero : Marshal.StringToHGlobalUni(hostName);
			try
			{
				SSL_EXTRA_CERT_CHAIN_POLICY_PARA ssl = new SSL_EXTRA_CERT_CHAIN_POLICY_PARA();
				ssl.cbSize = (uint)sizeof(SSL_EXTRA_CERT_CHAIN_POLICY_PARA);
				ssl.dwAuthType = authType;
				ssl.fdwChecks = (policyFlags & int.MinValue) != 0 ? SECURITY_FLAG_IGNORE_CERT_CN_INVALID : 0;
				ssl.pwszServerName = serverName;
				CERT_CHAIN_POLICY_PARA para = new CERT_CHAIN_POLICY_PARA();
				para.cbSize = (uint)sizeof(CERT_CHAIN_POLICY_PARA);
				para.dwFlags = (uint)(policyFlags & int.MaxValue);
				para.pvExtraPolicyPara = (IntPtr)(&ssl);
				status.cbSize = (uint)sizeof(CERT_CHAIN_POLICY_STATUS);
				fixed (CERT_CHAIN_POLICY_STATUS* result = &status)
				{
					return NativeMethods.CertVerifyCertificateChainPolicy((void*)CERT_CHAIN_POLICY_SSL, (void*)chainContext, &para, result);
				}
			}
			finally
			{
				if (serverName != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(serverName);
				}
			}
		}

		/// <summary>
		/// The address of a buffer's data.
		/// </summary>
		internal static IntPtr GetPVBuffer(SecBuffer buffer)
		{
			return buffer.pvBuffer;
		}

		/// <summary>
		/// A copy of a buffer's data.
		/// </summary>
		internal static byte[] GetBuffer(SecBuffer buffer)
		{
			byte[] data = new byte[buffer.pvBuffer == IntPtr.Zero ? 0 : buffer.cbBuffer];
			if (data.Length > 0)
			{
				Marshal.Copy(buffer.pvBuffer, data, 0, data.Length);
			}
			return data;
		}

		/// <summary>
		/// Frees a buffer SSPI allocated.
		/// </summary>
		internal static int FreeContextBuffer(SecBuffer buffer)
		{
			return buffer.pvBuffer == IntPtr.Zero ? 0 : SecurityBase.FreeContextBuffer(buffer.pvBuffer);
		}
	}
}
