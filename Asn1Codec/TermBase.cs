using System.Numerics;

namespace Asn1Codec
{
	/// <summary>
	/// Mutable non-negative magnitude (the engine's counterpart of java's MutableBigInteger): it is added to and
	/// subtracted from in place, and a signed <see cref="BigNumber"/> is built from it with a separate sign.
	/// </summary>
	internal class TermBase
	{
		/// <summary>The current magnitude, never negative.</summary>
		internal BigInteger Magnitude = BigInteger.Zero;

		internal TermBase()
		{
		}

		/// <summary>A magnitude holding the 32-bit word <paramref name="word"/> read as unsigned.</summary>
		internal TermBase(int word)
		{
			this.Magnitude = new BigInteger(unchecked((uint) word));
		}

		/// <summary>Adds the magnitude of <paramref name="other"/> to this one.</summary>
		internal void W(TermBase other)
		{
			this.Magnitude += other.Magnitude;
		}

		/// <summary>
		/// Subtracts the smaller of this and <paramref name="other"/> from the larger and keeps the difference here;
		/// returns 1 when this was larger, -1 when it was smaller and 0 when they were equal.
		/// </summary>
		internal int I(TermBase other)
		{
			int order = this.Magnitude.CompareTo(other.Magnitude);
			if (order > 0)
			{
				this.Magnitude -= other.Magnitude;
				return 1;
			}
			if (order < 0)
			{
				this.Magnitude = other.Magnitude - this.Magnitude;
				return -1;
			}
			this.Magnitude = BigInteger.Zero;
			return 0;
		}
	}
}
