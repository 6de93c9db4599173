namespace Asn1Codec
{
	/// <summary>A private key of the engine; <see cref="IBytesSource.GetBytes"/> gives its encoded form.</summary>
	internal interface IPrivateKey : IBytesSource
	{
	}
}
