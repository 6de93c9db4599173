namespace Asn1Codec
{
	/// <summary>A public key of the engine; <see cref="IBytesSource.GetBytes"/> gives its encoded form.</summary>
	internal interface IPublicKey : IBytesSource
	{
	}
}
