/*
 * Holds one public open flag, false until a caller sets it.
 */
namespace Asn1Codec
{
	internal sealed class ConnectionState
	{
		public bool IsOpen = false;

		public ConnectionState() {}
	}
}
