using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Certificate trust evaluation through the macOS CoreFoundation and Security frameworks. Only available on
	/// macOS; elsewhere <see cref="IsCFAvailable"/> answers false.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class CFLib
	{
		private const string CoreFoundationDirectory = "/System/Library/Frameworks/CoreFoundation.framework";
		private const string SecurityDirectory = "/System/Library/Frameworks/Security.framework";
		private const string CoreFoundation = CoreFoundationDirectory + "/CoreFoundation";
		private const string Security = SecurityDirectory + "/Security";

		[DllImport(CoreFoundation)]
		private static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, IntPtr length);

		[DllImport(CoreFoundation)]
		private static extern IntPtr CFArrayCreate(IntPtr allocator, IntPtr[] values, IntPtr numValues, IntPtr callBacks);

		[DllImport(CoreFoundation)]
		private static extern void CFRelease(IntPtr value);

		[DllImport(CoreFoundation)]
		private static extern IntPtr CFArrayGetTypeID();

		[DllImport(Security)]
		private static extern IntPtr SecCertificateCreateWithData(IntPtr allocator, IntPtr data);

		[DllImport(Security)]
		private static extern IntPtr SecPolicyCreateBasicX509();

		[DllImport(Security)]
		private static extern int SecTrustCreateWithCertificates(IntPtr certificates, IntPtr policies, out IntPtr trust);

		[DllImport(Security)]
		private static extern int SecTrustEvaluate(IntPtr trust, out int result);

		[DllImport(Security)]
		private static extern IntPtr SecTrustGetTypeID();

		private static readonly object sync = new object();
		private static int available = -1;

		/// <summary>
		/// Whether the CoreFoundation and Security frameworks can be called (macOS).
		/// </summary>
		internal static bool IsCFAvailable()
		{
			lock (sync)
			{
				if (available < 0)
				{
					available = Probe() ? 1 : 0;
				}
				return available == 1;
			}
		}

		private static bool Probe()
		{
			PlatformID platform = Environment.OSVersion.Platform;
			if (platform != PlatformID.Unix && platform != PlatformID.MacOSX)
			{
				return false;
			}
			try
			{
				if (!Directory.Exists(CoreFoundationDirectory) || !Directory.Exists(SecurityDirectory))
				{
					return false;
				}
				CFArrayGetTypeID();
				SecTrustGetTypeID();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Evaluates the trust of a chain (DER certificates, the leaf first) with the basic X.509 policy and returns
		/// the SecTrustResultType (1 proceed, 4 unspecified: trusted; other values: not trusted), or the OSStatus
		/// (or -1 for a certificate that cannot be read) when the evaluation fails.
		/// </summary>
		internal static int ClientTrustEvaluate(byte[][] certificates)
		{
			IntPtr[] references = new IntPtr[certificates.Length];
			IntPtr array = IntPtr.Zero;
			IntPtr policy = IntPtr.Zero;
			IntPtr trust = IntPtr.Zero;
			try
			{
				for (int index = 0; index < certificates.Length; index++)
				{
					IntPtr data = CFDataCreate(IntPtr.Zero, certificates[index], new IntPtr(certificates[index].Length));
					if (data == IntPtr.Zero)
					{
						return -1;
					}
					references[index] = SecCertificateCreateWithData(IntPtr.Zero, data);
					CFRelease(data);
					if (references[index] == IntPtr.Zero)
					{
						return -1;
					}
				}
				array = CFArrayCreate(IntPtr.Zero, references, new IntPtr(references.Length), IntPtr.Zero);
				policy = SecPolicyCreateBasicX509();
				int status = SecTrustCreateWithCertificates(array, policy, out trust);
				if (status != 0)
				{
					return status;
				}
				int result;
				status = SecTrustEvaluate(trust, out result);
				return status != 0 ? status : result;
			}
			finally
			{
				if (trust != IntPtr.Zero)
				{
					CFRelease(trust);
				}
				if (policy != IntPtr.Zero)
				{
					CFRelease(policy);
				}
				if (array != IntPtr.Zero)
				{
					CFRelease(array);
				}
				foreach (IntPtr reference in references)
				{
					if (reference != IntPtr.Zero)
					{
						CFRelease(reference);
					}
				}
			}
		}
	}
}
