/*
 * Implements PositionalIo by passing every write and read straight to static TextUtil methods.
 */
namespace Asn1Codec
{
	internal sealed class LocalIo : PositionalIo
	{
		override public void WriteAt(long position, byte[] buffer, int offset, int length)
		{
        	TextUtil.L(position, buffer, offset, length);
    	}

    	override public long ReadAt(byte[] buffer, int offset, int length)
    	{
        	return TextUtil.M(buffer, offset, length);
		}
	}
}
