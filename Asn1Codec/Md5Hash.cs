namespace Asn1Codec
{
	/// <summary>
	/// The MD5 message digest (RFC 1321), a 128-bit hash. It is written out here rather than taken from the platform
	/// so that it stays available where the platform refuses MD5 (TLS 1.0/1.1 still needs it in FIPS mode). Only the
	/// compression function differs from <see cref="Md4Hash" />.
	/// </summary>
	internal sealed class Md5Hash : Md4Hash
	{
		private static readonly uint[] Sines = new uint[]
		{
			0xD76AA478, 0xE8C7B756, 0x242070DB, 0xC1BDCEEE, 0xF57C0FAF, 0x4787C62A, 0xA8304613, 0xFD469501,
			0x698098D8, 0x8B44F7AF, 0xFFFF5BB1, 0x895CD7BE, 0x6B901122, 0xFD987193, 0xA679438E, 0x49B40821,
			0xF61E2562, 0xC040B340, 0x265E5A51, 0xE9B6C7AA, 0xD62F105D, 0x02441453, 0xD8A1E681, 0xE7D3FBC8,
			0x21E1CDE6, 0xC33707D6, 0xF4D50D87, 0x455A14ED, 0xA9E3E905, 0xFCEFA3F8, 0x676F02D9, 0x8D2A4C8A,
			0xFFFA3942, 0x8771F681, 0x6D9D6122, 0xFDE5380C, 0xA4BEEA44, 0x4BDECFA9, 0xF6BB4B60, 0xBEBFBC70,
			0x289B7EC6, 0xEAA127FA, 0xD4EF3085, 0x04881D05, 0xD9D4D039, 0xE6DB99E5, 0x1FA27CF8, 0xC4AC5665,
			0xF4292244, 0x432AFF97, 0xAB9423A7, 0xFC93A039, 0x655B59C3, 0x8F0CCC92, 0xFFEFF47D, 0x85845DD1,
			0x6FA87E4F, 0xFE2CE6E0, 0xA3014314, 0x4E0811A1, 0xF7537E82, 0xBD3AF235, 0x2AD7D2BB, 0xEB86D391
		};

		private static readonly int[] Shifts = new int[]
		{
			7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21
		};

		protected override void Compress()
		{
			uint a = state[0];
			uint b = state[1];
			uint c = state[2];
			uint d = state[3];
			for (int i = 0; i < 64; i++)
			{
				uint f;
				int g;
				if (i < 16)
				{
					f = (b & c) | (~b & d);
					g = i;
				}
				else if (i < 32)
				{
					f = (d & b) | (~d & c);
					g = (5 * i + 1) & 15;
				}
				else if (i < 48)
				{
					f = b ^ c ^ d;
					g = (3 * i + 5) & 15;
				}
				else
				{
					f = c ^ (b | ~d);
					g = (7 * i) & 15;
				}
				uint sum = a + f + Sines[i] + words[g];
				int shift = Shifts[((i >> 4) << 2) | (i & 3)];
				a = d;
				d = c;
				c = b;
				b = b + ((sum << shift) | (sum >> (32 - shift)));
			}
			state[0] += a;
			state[1] += b;
			state[2] += c;
			state[3] += d;
		}
	}
}
