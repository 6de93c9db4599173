namespace Asn1Codec {
	/// <summary>
	///  Holds a key and an initialization vector.
	/// </summary>
	internal sealed class KeyIvPair {
		/// <summary>
		/// Both fields start null, and nothing here checks their lengths.
		/// </summary>
		public byte[] Key = null;
		public byte[] Iv = null;

		public KeyIvPair() {
		}
	}
}
