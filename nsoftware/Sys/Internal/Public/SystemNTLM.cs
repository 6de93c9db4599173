using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Windows integrated authentication through SSPI (NTLM, Negotiate, Kerberos): credentials and security context
	/// handles, the tokens of the authentication exchange, message sealing and unsealing, and the names of the
	/// authenticated user.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class SystemNTLM
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct SEC_WINNT_AUTH_IDENTITY
		{
			public IntPtr User;
			public uint UserLength;
			public IntPtr Domain;
			public uint DomainLength;
			public IntPtr Password;
			public uint PasswordLength;
			public uint Flags;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SecPkgContext_Sizes
		{
			public int cbMaxToken;
			public int cbMaxSignature;
			public int cbBlockSize;
			public int cbSecurityTrailer;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SecPkgContext_Bindings
		{
			public int BindingsLength;
			public IntPtr Bindings;
		}

		private const uint SECBUFFER_DATA = 1;
		private const uint SECBUFFER_TOKEN = 2;
		private const uint SECBUFFER_CHANNEL_BINDINGS = 14;
		private const uint SECPKG_CRED_INBOUND = 1;
		private const uint SECPKG_CRED_OUTBOUND = 2;
		private const uint SECPKG_ATTR_SIZES = 0;
		private const uint SECPKG_ATTR_NAMES = 1;
		private const uint SECPKG_ATTR_ENDPOINT_BINDINGS = 26;
		private const uint SECPKG_CRED_ATTR_NAMES = 1;
		private const uint SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;
		private const uint REQ_ALLOCATE_MEMORY = 0x100;
		private const uint SECURITY_NATIVE_DREP = 0x10;
		private const uint SECQOP_WRAP_NO_ENCRYPT = 0x80000001;
		private const int SEC_I_COMPLETE_NEEDED = 0x00090313;
		private const int SEC_I_COMPLETE_AND_CONTINUE = 0x00090314;

		/// <summary>
		/// Deletes the security context and frees the credentials, leaving both handles null.
		/// </summary>
		internal static void FreeHandles(ref SecHandle credentials, ref SecHandle context)
		{
			if (context != null)
			{
				WinSSL.DeleteSecurityContext(context);
				context = null;
			}
			if (credentials != null)
			{
				SecurityBase.FreeCredentialsHandle(credentials);
				credentials = null;
			}
		}

		/// <summary>
		/// Produces the next token of the exchange for <paramref name="package"/> ("NTLM", "Negotiate", "Kerberos"):
		/// acquires the credentials when <paramref name="credentials"/> is null (those of the given user, or of the
		/// logged-on user when user and password are empty), then calls InitializeSecurityContext for the target
		/// <paramref name="target"/> (a client) or AcceptSecurityContext (a server) with the peer's token and the
		/// request flags. With extended protection the endpoint bindings of the TLS context
		/// <paramref name="channelContext"/> are passed as channel bindings.
		/// </summary>
		internal static unsafe byte[] GetAuthenticationToken(string package, string target, string user, string domain, string password, byte[] input, bool isServer, ref SecHandle credentials, ref SecHandle context, ref SecHandle channelContext, bool extendedProtection, int flags)
		{
			if (credentials == null)
			{
				credentials = AcquireCredentials(package, user, domain, password, isServer);
			}
			SecBuffer* inputBuffers = stackalloc SecBuffer[2];
			uint inputCount = 0;
			SecPkgContext_Bindings bindings = new SecPkgContext_Bindings();
			if (extendedProtection && channelContext != null
				&& SecurityBase.QueryContextAttributes(channelContext, SECPKG_ATTR_ENDPOINT_BINDINGS, (IntPtr)(&bindings)) == 0)
			{
				inputBuffers[inputCount].cbBuffer = bindings.BindingsLength;
				inputBuffers[inputCount].BufferType = SECBUFFER_CHANNEL_BINDINGS;
				inputBuffers[inputCount].pvBuffer = bindings.Bindings;
				inputCount++;
			}
			SecBuffer output = new SecBuffer();
			output.BufferType = SECBUFFER_TOKEN;
			SecBufferDesc outputDesc = SecBufferDesc.Create(&output, 1);
			SecHandle newContext = context ?? new SecHandle();
			uint request = (uint)flags | REQ_ALLOCATE_MEMORY;
			uint attributes;
			long expiry;
			int status;
			try
			{
				fixed (byte* token = input)
				{
					if (input != null && input.Length > 0)
					{
						inputBuffers[inputCount].cbBuffer = input.Length;
						inputBuffers[inputCount].BufferType = SECBUFFER_TOKEN;
						inputBuffers[inputCount].pvBuffer = (IntPtr)token;
						inputCount++;
					}
					SecBufferDesc inputDesc = SecBufferDesc.Create(inputBuffers, inputCount);
					IntPtr inputPointer = inputCount > 0 ? (IntPtr)(&inputDesc) : IntPtr.Zero;
					if (isServer)
					{
						status = SecurityBase.AcceptSecurityContext(credentials, context, inputPointer, request, SECURITY_NATIVE_DREP,
							newContext, (IntPtr)(&outputDesc), out attributes, out expiry);
					}
					else
					{
						status = SecurityBase.InitializeSecurityContext(credentials, context, string.IsNullOrEmpty(target) ? null : target, request, 0,
							SECURITY_NATIVE_DREP, inputPointer, 0, newContext, (IntPtr)(&outputDesc), out attributes, out expiry);
					}
				}
				if (status < 0)
				{
					throw new NSSystemException("Cannot create the authentication token: " + NSSystem.FormatMessage(status));
				}
				if (context == null)
				{
					context = newContext;
				}
				if (status == SEC_I_COMPLETE_NEEDED || status == SEC_I_COMPLETE_AND_CONTINUE)
				{
					status = SecurityBase.CompleteAuthToken(context, (IntPtr)(&outputDesc));
					if (status < 0)
					{
						throw new NSSystemException("Cannot complete the authentication token: " + NSSystem.FormatMessage(status));
					}
				}
				return SSLSockFilter.GetBuffer(output);
			}
			finally
			{
				if (output.pvBuffer != IntPtr.Zero)
				{
					SecurityBase.FreeContextBuffer(output.pvBuffer);
				}
				if (bindings.Bindings != IntPtr.Zero)
				{
					SecurityBase.FreeContextBuffer(bindings.Bindings);
				}
			}
		}

		private static unsafe SecHandle AcquireCredentials(string package, string user, string domain, string password, bool isServer)
		{
			SecHandle credentials = new SecHandle();
			bool explicitIdentity = !isServer && (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(password));
			SEC_WINNT_AUTH_IDENTITY identity = new SEC_WINNT_AUTH_IDENTITY();
			if (explicitIdentity)
			{
				identity.User = Marshal.StringToHGlobalUni(user ?? "");
				identity.UserLength = (uint)(user ?? "").Length;
				identity.Domain = Marshal.StringToHGlobalUni(domain ?? "");
				identity.DomainLength = (uint)(domain ?? "").Length;
				identity.Password = Marshal.StringToHGlobalUni(password ?? "");
				identity.PasswordLength = (uint)(password ?? "").Length;
				identity.Flags = SEC_WINNT_AUTH_IDENTITY_UNICODE;
			}
			try
			{
				long expiry;
				int status = SecurityBase.AcquireCredentialsHandle(null, package, isServer ? SECPKG_CRED_INBOUND : SECPKG_CRED_OUTBOUND,
					IntPtr.Zero, explicitIdentity ? (IntPtr)(&identity) : IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, credentials, out expiry);
				if (status != 0)
				{
					throw new NSSystemException("Cannot acquire " + package + " credentials: " + NSSystem.FormatMessage(status));
				}
				return credentials;
			}
			finally
			{
				if (explicitIdentity)
				{
					Marshal.FreeHGlobal(identity.User);
					Marshal.FreeHGlobal(identity.Domain);
					Marshal.ZeroFreeGlobalAllocUnicode(identity.Password);
				}
			}
		}

		private static unsafe int SecurityTrailer(SecHandle context)
		{
			SecPkgContext_Sizes sizes = new SecPkgContext_Sizes();
			int status = SecurityBase.QueryContextAttributes(context, SECPKG_ATTR_SIZES, (IntPtr)(&sizes));
			if (status != 0)
			{
				throw new NSSystemException("Cannot query the security context sizes: " + NSSystem.FormatMessage(status));
			}
			return sizes.cbSecurityTrailer;
		}

		/// <summary>
		/// Seals the first <paramref name="length"/> bytes of <paramref name="data"/>: encrypted and signed, or only
		/// signed when <paramref name="encrypt"/> is false. Returns the signature followed by the (encrypted) data.
		/// </summary>
		internal static unsafe byte[] EncryptMessage(SecHandle context, bool encrypt, byte[] data, int length)
		{
			byte[] signature = new byte[SecurityTrailer(context)];
			byte[] message = new byte[length];
			Array.Copy(data, 0, message, 0, length);
			SecBuffer* buffers = stackalloc SecBuffer[2];
			int status;
			fixed (byte* signaturePointer = signature)
			fixed (byte* messagePointer = message)
			{
				buffers[0].cbBuffer = signature.Length;
				buffers[0].BufferType = SECBUFFER_TOKEN;
				buffers[0].pvBuffer = (IntPtr)signaturePointer;
				buffers[1].cbBuffer = message.Length;
				buffers[1].BufferType = SECBUFFER_DATA;
				buffers[1].pvBuffer = (IntPtr)messagePointer;
				SecBufferDesc desc = SecBufferDesc.Create(buffers, 2);
				status = WinSSL.EncryptMessage(context, encrypt ? 0 : SECQOP_WRAP_NO_ENCRYPT, &desc, 0);
			}
			if (status != 0)
			{
				throw new NSSystemException("Cannot seal the message: " + NSSystem.FormatMessage(status));
			}
			int signatureLength = buffers[0].cbBuffer;
			int messageLength = buffers[1].cbBuffer;
			byte[] result = new byte[signatureLength + messageLength];
			Array.Copy(signature, 0, result, 0, signatureLength);
			Array.Copy(message, 0, result, signatureLength, messageLength);
			return result;
		}

		/// <summary>
		/// Unseals the first <paramref name="length"/> bytes of <paramref name="data"/> (the signature followed by the
		/// data, as <see cref="EncryptMessage"/> makes it) and returns the data. <paramref name="qualityFlag"/> is set
		/// when the provider reports a quality of protection flag (SECQOP_WRAP_NO_ENCRYPT: the data was only signed).
		/// </summary>
		internal static unsafe byte[] DecryptMessage(SecHandle context, byte[] data, int length, ref bool qualityFlag)
		{
			int signatureLength = Math.Min(SecurityTrailer(context), length);
			byte[] message = new byte[length];
			Array.Copy(data, 0, message, 0, length);
			SecBuffer* buffers = stackalloc SecBuffer[2];
			int quality = 0;
			int status;
			byte[] result;
			fixed (byte* messagePointer = message)
			{
				buffers[0].cbBuffer = signatureLength;
				buffers[0].BufferType = SECBUFFER_TOKEN;
				buffers[0].pvBuffer = (IntPtr)messagePointer;
				buffers[1].cbBuffer = length - signatureLength;
				buffers[1].BufferType = SECBUFFER_DATA;
				buffers[1].pvBuffer = (IntPtr)(messagePointer + signatureLength);
				SecBufferDesc desc = SecBufferDesc.Create(buffers, 2);
				status = WinSSL.DecryptMessage(context, &desc, 0, &quality);
				result = new byte[status == 0 && buffers[1].pvBuffer != IntPtr.Zero ? buffers[1].cbBuffer : 0];
				if (result.Length > 0)
				{
					Marshal.Copy(buffers[1].pvBuffer, result, 0, result.Length);
				}
			}
			if (status != 0)
			{
				throw new NSSystemException("Cannot unseal the message: " + NSSystem.FormatMessage(status));
			}
			qualityFlag = quality != 0;
			return result;
		}

		/// <summary>
		/// The user name of the security context (SECPKG_ATTR_NAMES), or "".
		/// </summary>
		internal static unsafe string QueryContextAttrNames(SecHandle context)
		{
			if (context == null)
			{
				return "";
			}
			IntPtr name = IntPtr.Zero;
			int status = SecurityBase.QueryContextAttributes(context, SECPKG_ATTR_NAMES, (IntPtr)(&name));
			return TakeName(status, name);
		}

		/// <summary>
		/// The user name of the credentials (SECPKG_CRED_ATTR_NAMES), or "".
		/// </summary>
		internal static unsafe string QueryCredentialsAttrNames(SecHandle credentials)
		{
			if (credentials == null)
			{
				return "";
			}
			IntPtr name = IntPtr.Zero;
			int status = SecurityBase.QueryCredentialsAttributes(credentials, SECPKG_CRED_ATTR_NAMES, (IntPtr)(&name));
			return TakeName(status, name);
		}

		/// <summary>
		/// The name a names query returned (freed here), or "" when the query failed.
		/// </summary>
		private static string TakeName(int status, IntPtr name)
		{
			if (status != 0 || name == IntPtr.Zero)
			{
				return "";
			}
			try
			{
				return Marshal.PtrToStringUni(name);
			}
			finally
			{
				SecurityBase.FreeContextBuffer(name);
			}
		}
	}
}
