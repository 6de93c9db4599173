namespace Asn1Codec
{
	/// <summary>
	/// Error of a platform (Windows CryptoAPI) call: carries the system error code the call left, as the
	/// error code of the <see cref="ErrorCodeException"/>, with the message that describes the failure.
	/// </summary>
	internal sealed class IdentifiedItem : ErrorCodeException
	{
		public IdentifiedItem(int systemErrorCode, string message) : base(systemErrorCode, message)
		{
		}
	}
}
