namespace Asn1Codec {
internal sealed class DataFrame
 {
 public int Kind = 0;public byte[] Payload = EnvironmentInfo.EmptyBytes;
 internal DataFrame(PacketBuffer reader)
 {Kind = reader.ReadInt16();int length = reader.ReadInt16() & 0xFFFF;
Payload = reader.ReadBytes(length);
 }
 public DataFrame() {Kind = 0;}
 public DataFrame(int kind, byte[] payload) {Kind = kind;Payload = payload;}
 public byte[] Serialize()
 {ExtendedPacketBuffer buffer = new ExtendedPacketBuffer();buffer.WriteUInt16(Kind);int length = Payload == null ? 0 : Payload.Length;buffer.WriteUInt16(length);if (length > 0){buffer.WriteBytes(Payload);}
return buffer.ToArray();
 }
}
}
