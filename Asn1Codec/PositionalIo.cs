/*
 * Contract for writes at an explicit position and for offset/length reads.
 */
namespace Asn1Codec
{
	internal abstract class PositionalIo
	{
    	public abstract void WriteAt(long position, byte[] b, int o, int l);
    	public abstract long ReadAt(byte[] b, int o, int l);
	}
}
