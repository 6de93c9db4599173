using System.ComponentModel;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Small crypto primitives shared by the native cipher transforms.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class SystemCrypto
	{
		/// <summary>
		/// Multiplies the 128-bit XTS tweak in place by the primitive element x of GF(2^128) (IEEE 1619: the bytes
		/// are little-endian, reduction by x^128 + x^7 + x^2 + x + 1).
		/// </summary>
		internal static void Mul2(byte[] x)
		{
			int carry = 0;
			for (int index = 0; index < 16; index++)
			{
				int next = (x[index] >> 7) & 1;
				x[index] = (byte)((x[index] << 1) | carry);
				carry = next;
			}
			if (carry != 0)
			{
				x[0] ^= 0x87;
			}
		}
	}
}
