using System;
using System.ComponentModel;
using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// The licence a component's LicenseProvider hands out: built from the NUL-terminated licence key
	/// bytes, or from null when no key was found (its key is then empty).
	/// </summary>
	internal sealed class LicenseBlob : License
	{
		private byte[] keyBytes;

		public LicenseBlob(byte[] keyBytes)
		{
			this.keyBytes = keyBytes == null ? null : (byte[])keyBytes.Clone();
		}

		/// <summary> The licence key: the key bytes up to the first NUL, or "" when there is none. </summary>
		public override string LicenseKey
		{
			get
			{
				if (keyBytes == null)
				{
					return "";
				}
				int length = Array.IndexOf(keyBytes, (byte)0);
				if (length < 0)
				{
					length = keyBytes.Length;
				}
				return Encoding.Default.GetString(keyBytes, 0, length);
			}
		}

		public override void Dispose()
		{
			if (keyBytes != null)
			{
				Array.Clear(keyBytes, 0, keyBytes.Length);
				keyBytes = null;
			}
		}
	}
}
