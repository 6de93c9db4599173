using System.Numerics;

namespace Asn1Codec
{
	/// <summary>
	/// Field arithmetic modulo p = 2^448 - 2^224 - 1 for the Curve448/Ed448 point code of <see cref="CurveMath"/>:
	/// an element is held in a <see cref="Words16"/> as sixteen 28-bit little-endian limbs, always fully reduced.
	/// </summary>
	internal sealed partial class CurveMath
	{
		private const string rt = "Invalid buffer length.";
		private const string s = "Should not happen.";
		private static readonly BigInteger Prime = BigInteger.Pow(2, 448) - BigInteger.Pow(2, 224) - 1;

		/// <summary>Base point (x, y) of edwards448 (RFC 8032).</summary>
		private static readonly Words16 qx = FromInteger(BigInteger.Parse("224580040295924300187604334099896036246789641632564134246125461686950415467406032909029192869357953282578032075146446173674602635247710"));
		private static readonly Words16 qz = FromInteger(BigInteger.Parse("298819210078481492676017930443930673437544040154080242095928241372331506189835876003536878655418784733982303233503462500531545062832660"));

		/// <summary>Signed 5-bit window adjustment (2^450 - 1 mod q): the even representative, then the odd one.</summary>
		private static readonly uint[] w = { 4124308930u, 3958151527u, 2976684546u, 178297673, 3245526414u, 2137073326, 2955404621u, 7, 0, 0, 0, 0, 0, 1073741824,
			1249620175, 3363034837u, 598149805, 3912489175u, 312252157, 3138538341u, 861782371, 8, 0, 0, 0, 0, 0, 0 };

		private static BigInteger ToInteger(Words16 a)
		{
			uint[] limbs = { a.Word0, a.Word1, a.Word2, a.Word3, a.Word4, a.Word5, a.Word6, a.Word7, a.Word8, a.Word9, a.Word10, a.Word11, a.Word12, a.Word13, a.Word14, a.Word15 };
			BigInteger value = BigInteger.Zero;
			for (int index = 15; index >= 0; index--)
				value = (value << 28) + limbs[index];
			return value;
		}

		private static void Store(Words16 r, BigInteger value)
		{
			value %= Prime;
			if (value.Sign < 0)
				value += Prime;
			uint[] l = new uint[16];
			for (int index = 0; index < 16; index++, value >>= 28)
				l[index] = (uint)(value & 0xFFFFFFF);
			r.Word0 = l[0]; r.Word1 = l[1]; r.Word2 = l[2]; r.Word3 = l[3]; r.Word4 = l[4]; r.Word5 = l[5]; r.Word6 = l[6]; r.Word7 = l[7];
			r.Word8 = l[8]; r.Word9 = l[9]; r.Word10 = l[10]; r.Word11 = l[11]; r.Word12 = l[12]; r.Word13 = l[13]; r.Word14 = l[14]; r.Word15 = l[15];
		}

		private static Words16 FromInteger(BigInteger value)
		{
			Words16 r = new Words16();
			Store(r, value);
			return r;
		}

		/// <summary>Copy.</summary>
		public static void h(ref Words16 r, Words16 a) { Store(r, ToInteger(a)); }
		/// <summary>Set to one.</summary>
		public static void h(Words16 r) { Store(r, BigInteger.One); }
		/// <summary>Set to zero.</summary>
		public static void Y(Words16 r) { Store(r, BigInteger.Zero); }
		public static void v(ref Words16 r, Words16 a, Words16 b) { Store(r, ToInteger(a) + ToInteger(b)); }
		public static void o(ref Words16 r, Words16 a, Words16 b) { Store(r, ToInteger(a) - ToInteger(b)); }
		public static void ee(ref Words16 r, Words16 a) { Store(r, -ToInteger(a)); }
		public static void F(ref Words16 r, Words16 a, Words16 b) { Store(r, ToInteger(a) * ToInteger(b)); }
		public static void eS(ref Words16 r, Words16 a) { Store(r, BigInteger.Pow(ToInteger(a), 2)); }
		public static void W(ref Words16 r, Words16 a, ulong b) { Store(r, ToInteger(a) * b); }
		public static void z(ref Words16 r, uint b) { Store(r, ToInteger(r) + b); }
		public static void ei(ref Words16 r, uint b) { Store(r, ToInteger(r) - b); }
		/// <summary>Inverse a^(p-2).</summary>
		public static void eo(ref Words16 r, Words16 a) { Store(r, BigInteger.ModPow(ToInteger(a), Prime - 2, Prime)); }
		/// <summary>Inverse square root a^((p-3)/4).</summary>
		public static void eR(ref Words16 r, Words16 a) { Store(r, BigInteger.ModPow(ToInteger(a), (Prime - 3) / 4, Prime)); }
		/// <summary>Strong reduction to the canonical value.</summary>
		public static void n(ref Words16 r) { Store(r, ToInteger(r)); }
		/// <summary>All ones (-1) when zero, else 0.</summary>
		public static int u(Words16 a) { return ToInteger(a) % Prime == 0 ? -1 : 0; }
		/// <summary>Lowest bit of the canonical value.</summary>
		public static int F(Words16 a) { return (int)(ToInteger(a) % Prime & 1); }
		/// <summary>Conditional negation under an all-ones mask.</summary>
		public static void em(ref Words16 r, uint mask) { if (mask != 0u) ee(ref r, r); }

		/// <summary>Conditional swap when <paramref name="swap"/> is nonzero.</summary>
		public static void P(ref Words16 a, ref Words16 b, int swap)
		{
			if (swap != 0)
			{
				Words16 t = a;
				a = b;
				b = t;
			}
		}

		/// <summary>Inverts each of the first <paramref name="count"/> elements.</summary>
		public static void y(ref Words16[] r, Words16[] a, int count)
		{
			for (int index = 0; index < count; index++)
				eo(ref r[index], a[index]);
		}

		/// <summary>56-byte little-endian encoding.</summary>
		public static void ex(byte[] output, Words16 a)
		{
			byte[] bytes = (ToInteger(a) % Prime).ToByteArray();
			System.Array.Clear(output, 0, 56);
			System.Array.Copy(bytes, 0, output, 0, System.Math.Min(bytes.Length, 56));
		}

		/// <summary>Reads 56 little-endian bytes; false when the value is not below p.</summary>
		public static bool ey(ref Words16 r, byte[] input)
		{
			byte[] bytes = new byte[57];
			System.Array.Copy(input, 0, bytes, 0, 56);
			BigInteger value = new BigInteger(bytes);
			Store(r, value);
			return value < Prime;
		}

		/// <summary>X448 of an arbitrary u-coordinate (RFC 7748).</summary>
		private static void E(byte[] privateKey, byte[] publicKey, byte[] output)
		{
			Org.BouncyCastle.Math.EC.Rfc7748.X448.ScalarMult(privateKey, 0, publicKey, 0, output, 0);
		}
	}
}
