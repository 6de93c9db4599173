namespace Asn1Codec
{
	/// <summary>
	/// Base of the block cipher algorithms whose transforms are provided by the platform (the CNG AES-CBC
	/// algorithm): a <see cref="CipherBase" /> with its key, IV and mode handling.
	/// </summary>
	internal abstract class BlockCipherBase : CipherBase
	{
		protected BlockCipherBase()
		{
		}
	}
}
