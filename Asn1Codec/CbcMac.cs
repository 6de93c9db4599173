using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// CBC-MAC over a block cipher (as CCM uses it): each block of the data is XORed into the chaining value,
	/// which is then encrypted; the chaining value starts at zero and a partial last block is padded with zeros.
	/// The hash is the final chaining value, one cipher block long.
	/// </summary>
	internal sealed class CbcMac : KeyedHashAlgorithm
	{
		private readonly SymmetricAlgorithm cipher;
		private readonly int blockSize;
		private ICryptoTransform encryptor;
		private byte[] chain;
		private byte[] buffer;
		private int bufferCount;

		/// <summary>
		/// Creates the MAC for the cipher (used in ECB mode without padding) and the key.
		/// </summary>
		public CbcMac(SymmetricAlgorithm cipher, byte[] key)
		{
			this.cipher = cipher;
			KeyValue = (byte[])key.Clone();
			cipher.Mode = CipherMode.ECB;
			cipher.Padding = PaddingMode.None;
			blockSize = cipher.BlockSize / 8;
			HashSizeValue = cipher.BlockSize;
			Initialize();
		}

		public override void Initialize()
		{
			encryptor = cipher.CreateEncryptor(KeyValue, null);
			chain = new byte[blockSize];
			buffer = new byte[blockSize];
			bufferCount = 0;
		}

		/// <summary>
		/// Adds one byte to the data.
		/// </summary>
		public void AppendByte(byte value)
		{
			buffer[bufferCount++] = value;
			if (bufferCount == blockSize)
			{
				ProcessBuffer();
			}
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			for (int i = 0; i < cbSize; i++)
			{
				AppendByte(array[ibStart + i]);
			}
		}

		protected override byte[] HashFinal()
		{
			if (bufferCount > 0)
			{
				for (int i = bufferCount; i < blockSize; i++)
				{
					buffer[i] = 0;
				}
				ProcessBuffer();
			}
			return (byte[])chain.Clone();
		}

		private void ProcessBuffer()
		{
			for (int i = 0; i < blockSize; i++)
			{
				chain[i] ^= buffer[i];
			}
			encryptor.TransformBlock(chain, 0, blockSize, chain, 0);
			bufferCount = 0;
		}
	}
}
