namespace Asn1Codec
{
	/// <summary>
	/// The owner an AWS request signer is created for (the component that holds it). The signer keeps
	/// a reference to it when the owner takes this role; no members are called through it.
	/// </summary>
	internal interface ClientContext
	{
	}
}
