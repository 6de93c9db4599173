using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The concatenated MD5 and SHA-1 digest (16 + 20 = 36 bytes) that TLS 1.0 and 1.1 sign and verify with RSA.
	/// </summary>
	internal sealed class Md5Sha1Hash : HashAlgorithm
	{
		private readonly HashAlgorithm md5 = new Md5Hash();
		private readonly HashAlgorithm sha1 = new Sha1Hasher();

		public Md5Sha1Hash()
		{
			HashSizeValue = 288;
		}

		public override void Initialize()
		{
			md5.Initialize();
			sha1.Initialize();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			md5.TransformBlock(array, ibStart, cbSize, null, 0);
			sha1.TransformBlock(array, ibStart, cbSize, null, 0);
		}

		protected override byte[] HashFinal()
		{
			md5.TransformFinalBlock(new byte[0], 0, 0);
			sha1.TransformFinalBlock(new byte[0], 0, 0);
			byte[] md5Value = md5.Hash;
			byte[] sha1Value = sha1.Hash;
			byte[] result = new byte[md5Value.Length + sha1Value.Length];
			Buffer.BlockCopy(md5Value, 0, result, 0, md5Value.Length);
			Buffer.BlockCopy(sha1Value, 0, result, md5Value.Length, sha1Value.Length);
			Initialize();
			return result;
		}
	}
}
