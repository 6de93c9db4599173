using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Base of the managed symmetric algorithms. It is a <see cref="SymmetricAlgorithm" /> whose key and IV are set
	/// through overridable methods (so that an algorithm can adjust or check them), and whose mode may also be
	/// CTS or counter mode (<see cref="CipherModeBase.CounterMode" />), which the framework's setter refuses.
	/// </summary>
	internal abstract class CipherBase : SymmetricAlgorithm
	{
		protected CipherBase()
		{
		}

		/// <summary>
		/// Sets the key; its length must be one of the legal key sizes.
		/// </summary>
		public virtual void SetKey(byte[] key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (!ValidKeySize(key.Length * 8))
			{
				throw new CryptographicException("Specified key is not a valid size for this algorithm.");
			}
			KeyValue = (byte[])key.Clone();
			KeySizeValue = key.Length * 8;
		}

		/// <summary>
		/// Sets the key; the name some algorithms override.
		/// </summary>
		public virtual void SetKeyBytes(byte[] key)
		{
			SetKey(key);
		}

		/// <summary>
		/// Sets the initialization vector; its length must be the block size.
		/// </summary>
		public virtual void SetIV(byte[] iv)
		{
			if (iv == null)
			{
				throw new ArgumentNullException("iv");
			}
			if (iv.Length != BlockSizeValue / 8)
			{
				throw new CryptographicException("Specified initialization vector (IV) does not match the block size for this algorithm.");
			}
			IVValue = (byte[])iv.Clone();
		}

		/// <summary>
		/// Returns a copy of the initialization vector, generating one first if none is set.
		/// </summary>
		public virtual byte[] GetIV()
		{
			if (IVValue == null)
			{
				GenerateIV();
			}
			return (byte[])IVValue.Clone();
		}

		/// <summary>
		/// Same as <see cref="SetKey" />.
		/// </summary>
		public void T(byte[] key)
		{
			SetKey(key);
		}

		/// <summary>
		/// Same as <see cref="SetIV" />.
		/// </summary>
		public void r(byte[] iv)
		{
			SetIV(iv);
		}

		/// <summary>
		/// The block size in bits.
		/// </summary>
		public int GetBlockSize()
		{
			return BlockSizeValue;
		}

		public override byte[] Key
		{
			get
			{
				return base.Key;
			}
			set
			{
				SetKey(value);
			}
		}

		public override byte[] IV
		{
			get
			{
				return GetIV();
			}
			set
			{
				SetIV(value);
			}
		}

		/// <summary>
		/// The cipher mode: ECB, CBC, OFB, CFB, CTS or counter mode.
		/// </summary>
		public override CipherMode Mode
		{
			get
			{
				return ModeValue;
			}
			set
			{
				if (value < CipherMode.CBC || value > CipherModeBase.CounterMode)
				{
					throw new CryptographicException("Specified cipher mode is not valid for this algorithm.");
				}
				ModeValue = value;
			}
		}
	}
}
