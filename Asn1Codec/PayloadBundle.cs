namespace Asn1Codec {
internal sealed class PayloadBundle
 {
public int Header = 0;public int Separator = 0;
public byte[] Prefix;public byte[] Content;public byte[] Suffix;
public byte[] Serialize()
 {ExtendedPacketBuffer buffer = new ExtendedPacketBuffer();
buffer.WriteInt32(Header);int prefixLength = this.Prefix == null ? 0 : this.Prefix.Length;buffer.WriteInt32(prefixLength);if(prefixLength > 0){buffer.WriteBytes(this.Prefix);}
buffer.WriteInt32(Separator);int contentLength = this.Content == null ? 0 : this.Content.Length;buffer.WriteInt32(contentLength);if(contentLength > 0){buffer.WriteBytes(this.Content);}
int suffixLength = Suffix == null ? 0 : Suffix.Length;buffer.WriteInt32(suffixLength);if(suffixLength > 0){buffer.WriteBytes(Suffix);}
return buffer.ToArray();
 }
}
}
