/*
 * Provides a 64-bit block cipher through CipherBase, where the cipher object holds the key size,
 * mode and padding and passes them, with the key and IV, to a new encryptor or decryptor. Each
 * transform calls FeistelBlockCipher.Process once to fill its own subkeys and key buffer and to
 * get a round count. The mode base class then calls ProcessBlock for each 8-byte block.
 */
using System.Security.Cryptography;

namespace Asn1Codec {
  class ManagedCipher : CipherBase {
    public ManagedCipher() {
      // Keys may be 40 bits (when AllowWeakMacs is set) or 112 bits, up to 128, in 8-bit steps.
      // The flag is read only when the cipher is constructed.
      LegalKeySizesValue = new KeySizes[1] { new KeySizes(SecurityProviderBase.AllowWeakMacs ? 40 : 112, 128, 8) };
      LegalBlockSizesValue = new KeySizes[1] { new KeySizes(64, 64, 0) };
      BlockSizeValue = 64;
      FeedbackSizeValue = 64;
      KeySizeValue = 128;
      ModeValue = CipherMode.CBC;
      // With no padding, the transforms do not pad the input.
      PaddingValue = PaddingMode.None;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
      return new ManagedDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
      return new ManagedEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
    }

    /// <summary>
    ///     Generates a new random Key.
    /// </summary>
    public override void GenerateKey() {
      // KeySizeValue is in bits, so the default of 128 gives a 16-byte key.
      SetKey(CryptoUtil.GenerateRandomBytes(KeySizeValue / 8));
    }

    /// <summary>
    ///     Generates a new random IV.
    /// </summary>
    public override void GenerateIV() {
      SetIV(CryptoUtil.GenerateRandomBytes(BlockSizeValue / 8));
    }

    /// <summary>
    ///     Sets the Key.
    /// </summary>
    public override void SetKey(byte[] rgbKey) {
      base.SetKey(rgbKey);
    }
  }

  sealed class ManagedEncryptor : CipherModeBase {
    uint[] subkeys = new uint[16];
    byte[] keyBuffer = new byte[16];
    int rounds = 16;

    internal ManagedEncryptor(byte[] rgbKey, byte[] rgbIV, CipherMode mode, PaddingMode padding, int feedbackSizeInBits)
        : base(rgbIV, 8, 8, mode, padding, feedbackSizeInBits) {
      // Process returns the round count, which replaces the initial value of 16.
      this.rounds = FeistelBlockCipher.Process(rgbKey, subkeys, keyBuffer);
      output_OTF = true;
      input_OTF = true;
    }

    protected override void ProcessBlock() {
      FeistelBlockCipher.EncryptBlock(encryptInBlock, subkeys, keyBuffer, this.rounds);
    }
  }

  sealed class ManagedDecryptor : DecryptModeBase {
    uint[] subkeys = new uint[16];
    byte[] keyBuffer = new byte[16];
    int rounds = 16;

    internal ManagedDecryptor(byte[] rgbKey, byte[] rgbIV, CipherMode mode, PaddingMode padding, int feedbackSizeInBits)
        : base(rgbIV, 8, 8, mode, padding, feedbackSizeInBits) {
      this.rounds = FeistelBlockCipher.Process(rgbKey, this.subkeys, keyBuffer);
      output_OTF = true;
      input_OTF = true;
    }

    protected override void ProcessBlock() {
      // CFB and OFB decrypt by running the cipher forward over the feedback block, so only the
      // other modes call DecryptBlock.
      if ((this.Mode == CipherMode.CFB || this.Mode == CipherMode.OFB)) {
        FeistelBlockCipher.EncryptBlock(decryptInBlock, this.subkeys, keyBuffer, this.rounds);
      } else {
        FeistelBlockCipher.DecryptBlock(decryptInBlock, this.subkeys, keyBuffer, this.rounds);
      }
    }
  }
}
