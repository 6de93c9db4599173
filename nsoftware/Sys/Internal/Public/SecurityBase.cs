using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Platform invoke declarations the native helper classes share: the SSPI entry points of secur32.dll
	/// (credentials, security contexts, context attributes) and the IP helper queries of iphlpapi.dll that the
	/// NativeInterop structures are filled by.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class SecurityBase
	{
		protected SecurityBase()
		{
		}

		[DllImport("secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode)]
		internal static extern int AcquireCredentialsHandle(string pszPrincipal, string pszPackage, uint fCredentialUse,
			IntPtr pvLogonId, IntPtr pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument,
			[In, Out] SecHandle phCredential, out long ptsExpiry);

		[DllImport("secur32.dll")]
		internal static extern int FreeCredentialsHandle(SecHandle phCredential);

		[DllImport("secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode)]
		internal static extern int InitializeSecurityContext(SecHandle phCredential, SecHandle phContext,
			string pszTargetName, uint fContextReq, uint Reserved1, uint TargetDataRep, IntPtr pInput, uint Reserved2,
			[In, Out] SecHandle phNewContext, IntPtr pOutput, out uint pfContextAttr, out long ptsExpiry);

		[DllImport("secur32.dll")]
		internal static extern int AcceptSecurityContext(SecHandle phCredential, SecHandle phContext, IntPtr pInput,
			uint fContextReq, uint TargetDataRep, [In, Out] SecHandle phNewContext, IntPtr pOutput,
			out uint pfContextAttr, out long ptsExpiry);

		[DllImport("secur32.dll")]
		internal static extern int CompleteAuthToken(SecHandle phContext, IntPtr pToken);

		[DllImport("secur32.dll", EntryPoint = "QueryContextAttributesW")]
		internal static extern int QueryContextAttributes(SecHandle phContext, uint ulAttribute, IntPtr pBuffer);

		[DllImport("secur32.dll", EntryPoint = "QueryContextAttributesW")]
		internal static extern int QueryContextAttributes(SecHandle phContext, uint ulAttribute, out IntPtr pBuffer);

		[DllImport("secur32.dll", EntryPoint = "QueryContextAttributesW")]
		internal static extern int QueryContextAttributes(SecHandle phContext, uint ulAttribute, out SecPkgContext_StreamSizes pBuffer);

		[DllImport("secur32.dll", EntryPoint = "QueryContextAttributesW")]
		internal static extern int QueryContextAttributes(SecHandle phContext, uint ulAttribute, out SecPkgContext_ConnectionInfo pBuffer);

		[DllImport("secur32.dll", EntryPoint = "QueryCredentialsAttributesW")]
		internal static extern int QueryCredentialsAttributes(SecHandle phCredential, uint ulAttribute, IntPtr pBuffer);

		[DllImport("secur32.dll")]
		internal static extern int FreeContextBuffer(IntPtr pvContextBuffer);

		/// <summary>
		/// GetPerAdapterInfo: the IP_PER_ADAPTER_INFO of an interface.
		/// </summary>
		[DllImport("iphlpapi.dll", EntryPoint = "GetPerAdapterInfo")]
		internal static extern int B(int IfIndex, IntPtr pPerAdapterInfo, ref int pOutBufLen);

		/// <summary>
		/// GetAdaptersInfo: the list of IP_ADAPTER_INFO.
		/// </summary>
		[DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo")]
		internal static extern int a(IntPtr pAdapterInfo, ref int pOutBufLen);

		/// <summary>
		/// GetAdaptersAddresses: the list of IP_ADAPTER_ADDRESSES.
		/// </summary>
		[DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersAddresses")]
		internal static extern uint b(uint Family, uint Flags, IntPtr Reserved, IntPtr AdapterAddresses, ref uint SizePointer);

		/// <summary>
		/// GetNetworkParams: the FIXED_INFO of the host.
		/// </summary>
		[DllImport("iphlpapi.dll", EntryPoint = "GetNetworkParams")]
		internal static extern int s(IntPtr pFixedInfo, ref int pOutBufLen);

		/// <summary>
		/// GetInterfaceInfo: the IP_INTERFACE_INFO list of adapter indexes and names.
		/// </summary>
		[DllImport("iphlpapi.dll", EntryPoint = "GetInterfaceInfo")]
		internal static extern int j(IntPtr pIfTable, ref int dwOutBufLen);
	}
}
