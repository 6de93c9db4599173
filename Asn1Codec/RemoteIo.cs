/*
 * Implements PositionalIo by passing every write and read straight to a second pair of static
 * TextUtil methods.
 */
namespace Asn1Codec
{
	internal sealed class RemoteIo : PositionalIo
	{
		override public void WriteAt(long position, byte[] buffer, int offset, int length)
		{
        	TextUtil.D(position, buffer, offset, length);
    	}

    	override public long ReadAt(byte[] buffer, int offset, int length)
    	{
        	return TextUtil.n(buffer, offset, length);
		}
	}
}
