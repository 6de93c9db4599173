using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// CERT_TRUST_STATUS of wincrypt.h: the error and information bits of a certificate chain.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CERT_TRUST_STATUS
	{
		public int dwErrorStatus;
		public int dwInfoStatus;
	}

	/// <summary>
	/// CERT_CHAIN_CONTEXT of wincrypt.h, as CertGetCertificateChain returns it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CertChainContext
	{
		public uint cbSize;
		public CERT_TRUST_STATUS TrustStatus;
		public uint cChain;
		public IntPtr rgpChain;
		public uint cLowerQualityChainContext;
		public IntPtr rgpLowerQualityChainContext;
		public int fHasRevocationFreshnessTime;
		public uint dwRevocationFreshnessTime;
		public uint dwCreateFlags;
		public Guid ChainId;
	}

	/// <summary>
	/// CERT_CHAIN_POLICY_STATUS of wincrypt.h: the result of CertVerifyCertificateChainPolicy.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CERT_CHAIN_POLICY_STATUS
	{
		public uint cbSize;
		public uint dwError;
		public int lChainIndex;
		public int lElementIndex;
		public IntPtr pvExtraPolicyStatus;
	}
}
