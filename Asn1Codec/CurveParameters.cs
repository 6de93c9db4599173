namespace Asn1Codec
{
	/// <summary>
	/// Domain parameters of a short Weierstrass prime curve y^2 = x^3 + ax + b over GF(p): prime, coefficients,
	/// base point, order and cofactor, as unsigned big-endian bytes. <see cref="q"/> gives the parameters of a
	/// named curve by its code and <see cref="e"/> finds the code of explicit parameters. Codes: 0 P-256
	/// (prime256v1), 1 P-384 (secp384r1), 2 P-521 (secp521r1), 7 secp160k1, 10 secp192k1, 12 secp224k1,
	/// 14 secp256k1.
	/// </summary>
	internal sealed class CurveParameters
	{
		/// <summary>The field prime p.</summary>
		public byte[] c;

		/// <summary>The coefficient a.</summary>
		public byte[] E;

		/// <summary>The coefficient b.</summary>
		public byte[] g;

		/// <summary>x coordinate of the base point G.</summary>
		public byte[] my;

		/// <summary>y coordinate of the base point G.</summary>
		public byte[] b;

		/// <summary>The order n of the base point.</summary>
		public byte[] r;

		/// <summary>The cofactor h.</summary>
		public int w = 1;

		private static readonly int[] KnownCodes = { 0, 1, 2, 7, 10, 12, 14 };

		/// <summary>
		/// Explicit parameters (prime, a, b, base point x and y, order), each unsigned or two's-complement
		/// big-endian; the seed the curve was generated from takes no part in telling which curve it is.
		/// </summary>
		public CurveParameters(byte[] prime, byte[] a, byte[] b, byte[] gx, byte[] gy, byte[] order, byte[] seed)
		{
			this.c = prime;
			this.E = a;
			this.g = b;
			this.my = gx;
			this.b = gy;
			this.r = order;
		}

		private CurveParameters(string prime, string a, string b, string gx, string gy, string order, int cofactor)
			: this(Hex(prime), Hex(a), Hex(b), Hex(gx), Hex(gy), Hex(order), null)
		{
			this.w = cofactor;
		}

		/// <summary>The parameters of the named curve with this code, or null for a code this table does not hold.</summary>
		public static CurveParameters q(int code)
		{
			switch (code)
			{
				case 0:
					return new CurveParameters(
						"FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF",
						"FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC",
						"5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B",
						"6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296",
						"4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5",
						"FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
						1);
				case 1:
					return new CurveParameters(
						"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFF",
						"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFC",
						"B3312FA7E23EE7E4988E056BE3F82D19181D9C6EFE8141120314088F5013875AC656398D8A2ED19D2A85C8EDD3EC2AEF",
						"AA87CA22BE8B05378EB1C71EF320AD746E1D3B628BA79B9859F741E082542A385502F25DBF55296C3A545E3872760AB7",
						"3617DE4A96262C6F5D9E98BF9292DC29F8F41DBD289A147CE9DA3113B5F0B8C00A60B1CE1D7E819D7A431D7C90EA0E5F",
						"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC7634D81F4372DDF581A0DB248B0A77AECEC196ACCC52973",
						1);
				case 2:
					return new CurveParameters(
						"01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF",
						"01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC",
						"0051953EB9618E1C9A1F929A21A0B68540EEA2DA725B99B315F3B8B489918EF109E156193951EC7E937B1652C0BD3BB1BF073573DF883D2C34F1EF451FD46B503F00",
						"00C6858E06B70404E9CD9E3ECB662395B4429C648139053FB521F828AF606B4D3DBAA14B5E77EFE75928FE1DC127A2FFA8DE3348B3C1856A429BF97E7E31C2E5BD66",
						"011839296A789A3BC0045C8A5FB42C7D1BD998F54449579B446817AFBD17273E662C97EE72995EF42640C550B9013FAD0761353C7086A272C24088BE94769FD16650",
						"01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFA51868783BF2F966B7FCC0148F709A5D03BB5C9B8899C47AEBB6FB71E91386409",
						1);
				case 7:
					return new CurveParameters(
						"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFAC73",
						"00",
						"07",
						"3B4C382CE37AA192A4019E763036F4F5DD4D7EBB",
						"938CF935318FDCED6BC28286531733C3F03C4FEE",
						"0100000000000000000001B8FA16DFAB9ACA16B6B3",
						1);
				case 10:
					return new CurveParameters(
						"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFEE37",
						"00",
						"03",
						"DB4FF10EC057E9AE26B07D0280B7F4341DA5D1B1EAE06C7D",
						"9B2F2F6D9C5628A7844163D015BE86344082AA88D95E2F9D",
						"FFFFFFFFFFFFFFFFFFFFFFFE26F2FC170F69466A74DEFD8D",
						1);
				case 12:
					return new CurveParameters(
						"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFE56D",
						"00",
						"05",
						"A1455B334DF099DF30FC28A169A467E9E47075A90F7E650EB6B7A45C",
						"7E089FED7FBA344282CAFBD6F7E319F7C0B0BD59E2CA4BDB556D61A5",
						"010000000000000000000000000001DCE8D2EC6184CAF0A971769FB1F7",
						1);
				case 14:
					return new CurveParameters(
						"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFC2F",
						"00",
						"07",
						"79BE667EF9DCBBAC55A06295CE870B07029BFCDB2DCE28D959F2815B16F81798",
						"483ADA7726A3C4655DA4FBFC0E1108A8FD17B448A68554199C47D08FFB10D4B8",
						"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEBAAEDCE6AF48A03BBFD25E8CD0364141",
						1);
				default:
					return null;
			}
		}

		/// <summary>The code of the named curve these parameters describe, or -1 when they match none.</summary>
		public int e()
		{
			foreach (int code in KnownCodes)
			{
				CurveParameters known = q(code);
				if (SameNumber(c, known.c) && SameNumber(E, known.E) && SameNumber(g, known.g)
					&& SameNumber(my, known.my) && SameNumber(b, known.b) && SameNumber(r, known.r))
				{
					return code;
				}
			}
			return -1;
		}

		/// <summary>Whether two big-endian byte strings hold the same non-negative number (leading zeros ignored).</summary>
		private static bool SameNumber(byte[] left, byte[] right)
		{
			if (left == null || right == null)
			{
				return false;
			}
			int i = 0;
			while (i < left.Length && left[i] == 0)
			{
				i++;
			}
			int j = 0;
			while (j < right.Length && right[j] == 0)
			{
				j++;
			}
			if (left.Length - i != right.Length - j)
			{
				return false;
			}
			for (; i < left.Length; i++, j++)
			{
				if (left[i] != right[j])
				{
					return false;
				}
			}
			return true;
		}

		private static byte[] Hex(string text)
		{
			byte[] result = new byte[text.Length / 2];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = System.Convert.ToByte(text.Substring(2 * i, 2), 16);
			}
			return result;
		}
	}
}
