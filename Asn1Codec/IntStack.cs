/*
 * A growable int stack backed by an array that doubles when full; Clear only resets the top index.
 */
namespace Asn1Codec
{
	using System.Collections;

	/* Stack of ints */
	internal sealed class IntStack
	{
		public void Clear()
		{
			tos = 0;
		}
		public void Push(int value)
		{
			stackdata[tos++] = value;
			// Growing right after the store keeps a free slot for the next push; the 16th push
			// doubles capacity to 32.
			if(tos == stacksize) {
				stacksize = stacksize * 2;
				int [] newStackdata = new int[stacksize];
				ArrayCopier.Y(stackdata, 0, newStackdata, 0, tos);
				stackdata = newStackdata;
			}
		}
		public int Pop()
		{
			return stackdata[--tos];
		}

		public int Peek()
		{
			return stackdata[tos-1];
		}

		public int Count()
		{
			return tos;
		}
		int[] stackdata = new int[16];
		int stacksize = 16;
		int tos = 0;
	};
}
