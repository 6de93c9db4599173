namespace Asn1Codec
{
	/// <summary>
	/// Base of the key specifications (RSA and DSA public/private key specs) that the key factories turn into
	/// <see cref="IPublicKey"/> and <see cref="IPrivateKey"/> objects.
	/// </summary>
	internal abstract class DsaParameterSet
	{
	}
}
