using System.Security.Cryptography;

namespace Asn1Codec {
	/// <summary>
	///  This class implements a CryptoTransform interface used to encrypt Blowfish
	///  data. This class cannot be inherited.
	/// </summary>
	internal sealed class BlowfishEncryptor : CipherModeBase {
		// Member variables
		private uint[] subKeys = new uint[18];
		private uint[] sBox0 = new uint[256];
		private uint[] sBox1 = new uint[256];
		private uint[] sBox2 = new uint[256];
		private uint[] sBox3 = new uint[256];

		// Constructors
		internal BlowfishEncryptor(byte[] key, byte[] iv, CipherMode ModeVal, System.Security.Cryptography.PaddingMode PaddingVal, int feedbackVal) : base(iv, 8, 8, ModeVal, PaddingVal, feedbackVal) {
			// The key schedule is built once per transform and reused for every block.
			BlowfishCore.ExpandKey(key, subKeys, sBox0, sBox1, sBox2, sBox3);
			this.AllowOfb = true;
			this.AllowCfb = true;
		}

		protected override void ProcessBlock() {
			// Every mode, CFB and OFB included, runs the forward cipher on CurrentBlock in place.
			BlowfishCore.EncryptBlock(CurrentBlock, subKeys, sBox0, sBox1, sBox2, sBox3);
		}
	}
}
