namespace Asn1Codec
{
	/// <summary>
	/// Running CRC-32 (IEEE 802.3, as used by zip and yEnc) over bytes fed one at a time.
	/// </summary>
	internal sealed class Crc32Checksum
	{
		private static readonly uint[] Table = BuildTable();

		private uint crc = 0xFFFFFFFFu;

		private static uint[] BuildTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				}
				table[n] = c;
			}
			return table;
		}

		/// <summary>
		/// Adds the low eight bits of value to the checksum.
		/// </summary>
		internal void UpdateByte(int value)
		{
			crc = Table[(crc ^ (uint)value) & 0xFF] ^ (crc >> 8);
		}

		/// <summary>
		/// The checksum of the bytes added so far, as an unsigned 32-bit value.
		/// </summary>
		internal long GetSize()
		{
			return crc ^ 0xFFFFFFFFu;
		}
	}
}
