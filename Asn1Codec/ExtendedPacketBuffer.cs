namespace Asn1Codec
{
	/// <summary>
	/// Little-endian <see cref="PacketBuffer"/>, for Windows/NTLM structures
	/// (NTLM messages and AV pairs, channel bindings, SEC_APPLICATION_PROTOCOLS).
	/// </summary>
	internal sealed class ExtendedPacketBuffer : PacketBuffer
	{
		public ExtendedPacketBuffer() : base(new byte[64], true)
		{
			Reset();
		}

		public ExtendedPacketBuffer(byte[] source) : base(source, true)
		{
		}
	}
}
