/*
 * Configures Blowfish with a 64-bit block, CBC mode and no padding by default, and creates a new
 * encryptor or decryptor for each key and IV, passing along the current mode, padding and feedback
 * size. Generated keys and IVs are random bytes sized from the current key and block sizes.
 */
using System.Security.Cryptography;

namespace Asn1Codec {
	/// <summary>
	///  Implements the Blowfish symmetric encryption algorithm.
	/// </summary>
	internal class BlowfishAlgorithm : CipherBase {

		// Constructors
		public BlowfishAlgorithm() {
			KeySizes[] sizes = new KeySizes[1];
			// The smallest legal key is 32 bits when SecurityProviderBase.AllowWeakMacs is set and
			// 112 bits otherwise, and keys up to 448 bits are accepted in 1-bit steps.
			sizes[0] = new KeySizes(SecurityProviderBase.AllowWeakMacs ? 32 : 112, 448, 1);
			LegalKeySizesValue = sizes;
			sizes = new KeySizes[1];
			sizes[0] = new KeySizes(64, 64, 0);
			LegalBlockSizesValue = sizes;
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			KeySizeValue = 128;
			ModeValue = CipherMode.CBC;
			PaddingValue = System.Security.Cryptography.PaddingMode.None;
		}

		public override ICryptoTransform CreateDecryptor(byte[] KeyArg, byte[] IVArg) {
			return new BlowfishDecryptor(KeyArg, IVArg, this.ModeValue, this.PaddingValue, this.FeedbackSizeValue);
		}

		public override ICryptoTransform CreateEncryptor(byte[] KeyArg, byte[] IVArg) {
			return new BlowfishEncryptor(KeyArg, IVArg, this.ModeValue, this.PaddingValue, this.FeedbackSizeValue);
		}

		public override void GenerateKey() {
			SetKey(CryptoUtil.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV() {
			SetIV(CryptoUtil.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override void SetKey(byte[] rgbKey) {
			base.SetKey(rgbKey);
		}
	}
}
