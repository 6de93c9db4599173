using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Fixed-capacity multi-word value used by the curve arithmetic in BinaryFieldOps: <see cref="ud"/> holds
	/// 32-bit words, least significant first, and <see cref="T"/> is the number of words in use. The same words are
	/// read as a natural number (prime-field arithmetic: add, subtract, compare, multiply, reduce, power) or as a
	/// polynomial over GF(2) (binary-field arithmetic: bit set/test, shifts). A point at infinity is marked by
	/// T == 0 by the callers; the operations here never leave a result with fewer than one word.
	/// </summary>
	internal sealed class BinaryPolynomial
	{
		private const int Capacity = 80;

		/// <summary>A value that stays zero (its words are copied to clear others).</summary>
		public static readonly BinaryPolynomial uc = new BinaryPolynomial();

		/// <summary>The words, least significant first.</summary>
		public uint[] ud = new uint[Capacity];

		/// <summary>The number of words in use.</summary>
		public int T = 1;

		/// <summary>result = left + right (result may be either operand).</summary>
		public static void j(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial result)
		{
			int length = Math.Max(left.T, right.T);
			ulong carry = 0;
			for (int index = 0; index < length; index++)
			{
				ulong sum = carry;
				if (index < left.T)
					sum += left.ud[index];
				if (index < right.T)
					sum += right.ud[index];
				result.ud[index] = (uint) sum;
				carry = sum >> 32;
			}
			if (carry != 0)
			{
				result.ud[length] = (uint) carry;
				length++;
			}
			result.T = Math.Max(length, 1);
		}

		/// <summary>result = left - right for left &gt;= right (result may be either operand).</summary>
		public static void G(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial result)
		{
			int length = left.T;
			long borrow = 0;
			for (int index = 0; index < length; index++)
			{
				long difference = (long) left.ud[index] - borrow;
				if (index < right.T)
					difference -= right.ud[index];
				if (difference < 0)
				{
					difference += 0x100000000L;
					borrow = 1;
				}
				else
					borrow = 0;
				result.ud[index] = (uint) difference;
			}
			result.T = length;
			Normalize(result);
		}

		/// <summary>Whether left &gt;= right as natural numbers.</summary>
		public static bool b(BinaryPolynomial left, BinaryPolynomial right)
		{
			return Compare(left, right) >= 0;
		}

		/// <summary>Copies source into target (allocating target when it is null).</summary>
		public static void t(ref BinaryPolynomial target, BinaryPolynomial source)
		{
			if (target == null)
				target = new BinaryPolynomial();
			if (ReferenceEquals(target, source))
				return;
			Array.Copy(source.ud, target.ud, Capacity);
			target.T = source.T;
		}

		/// <summary>result = left * right as natural numbers; result has left.T + right.T words.</summary>
		public static void Y(BinaryPolynomial left, BinaryPolynomial right, ref BinaryPolynomial result)
		{
			if (result == null)
				result = new BinaryPolynomial();
			uint[] product = new uint[left.T + right.T];
			for (int outer = 0; outer < left.T; outer++)
			{
				ulong carry = 0;
				ulong factor = left.ud[outer];
				if (factor == 0)
					continue;
				for (int inner = 0; inner < right.T; inner++)
				{
					ulong sum = factor * right.ud[inner] + product[outer + inner] + carry;
					product[outer + inner] = (uint) sum;
					carry = sum >> 32;
				}
				product[outer + right.T] = (uint) carry;
			}
			Array.Copy(product, result.ud, product.Length);
			result.T = product.Length;
		}

		/// <summary>result = value mod modulus.</summary>
		public static void k(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result)
		{
			if (result == null)
				result = new BinaryPolynomial();
			FromInteger(BigInteger.Remainder(ToInteger(value), ToInteger(modulus)), result);
		}

		/// <summary>result = value^exponent mod modulus.</summary>
		public static void n(BinaryPolynomial value, BinaryPolynomial exponent, BinaryPolynomial modulus, ref BinaryPolynomial result)
		{
			if (result == null)
				result = new BinaryPolynomial();
			FromInteger(BigInteger.ModPow(ToInteger(value), ToInteger(exponent), ToInteger(modulus)), result);
		}

		/// <summary>Shifts value right by <paramref name="count"/> bits in place.</summary>
		public static void x(BinaryPolynomial value, int count)
		{
			int words = count >> 5;
			int bits = count & 31;
			int length = value.T;
			for (int index = 0; index < length; index++)
			{
				int source = index + words;
				uint low = source < length ? value.ud[source] : 0u;
				uint high = source + 1 < length ? value.ud[source + 1] : 0u;
				value.ud[index] = bits == 0 ? low : (low >> bits) | (high << (32 - bits));
			}
			Normalize(value);
		}

		/// <summary>Adds one to value in place.</summary>
		public static void e(BinaryPolynomial value)
		{
			for (int index = 0; index < value.T; index++)
			{
				value.ud[index]++;
				if (value.ud[index] != 0)
					return;
			}
			value.ud[value.T] = 1;
			value.T++;
		}

		/// <summary>Shifts value right by one bit in place.</summary>
		public static void h(BinaryPolynomial value)
		{
			x(value, 1);
		}

		/// <summary>Shifts value left by one bit in place (growing by a word when the top bit moves out).</summary>
		public static void l(BinaryPolynomial value)
		{
			uint carry = 0;
			for (int index = 0; index < value.T; index++)
			{
				uint word = value.ud[index];
				value.ud[index] = (word << 1) | carry;
				carry = word >> 31;
			}
			if (carry != 0)
			{
				value.ud[value.T] = carry;
				value.T++;
			}
		}

		/// <summary>result = value shifted left by <paramref name="count"/> bits.</summary>
		public static void B(BinaryPolynomial value, int count, BinaryPolynomial result)
		{
			int words = count >> 5;
			int bits = count & 31;
			int length = value.T + words + 1;
			uint[] shifted = new uint[length];
			for (int index = 0; index < value.T; index++)
			{
				uint word = value.ud[index];
				shifted[index + words] |= word << bits;
				if (bits != 0)
					shifted[index + words + 1] |= word >> (32 - bits);
			}
			Array.Copy(shifted, result.ud, length);
			result.T = length;
			Normalize(result);
		}

		/// <summary>The number of significant bits (0 for zero); for a polynomial, its degree plus one.</summary>
		public static int M(BinaryPolynomial value)
		{
			for (int index = value.T - 1; index >= 0; index--)
			{
				uint word = value.ud[index];
				if (word == 0)
					continue;
				int bits = index * 32;
				while (word != 0)
				{
					bits++;
					word >>= 1;
				}
				return bits;
			}
			return 0;
		}

		/// <summary>Whether bit <paramref name="bit"/> is set.</summary>
		public static bool K(BinaryPolynomial value, int bit)
		{
			int word = bit >> 5;
			if (bit < 0 || word >= value.T)
				return false;
			return ((value.ud[word] >> (bit & 31)) & 1) != 0;
		}

		/// <summary>Sets value to 2^bit (the single term x^bit).</summary>
		public static void o(BinaryPolynomial value, int bit)
		{
			int length = (bit >> 5) + 1;
			for (int index = 0; index < length; index++)
				value.ud[index] = 0;
			value.T = length;
			value.ud[bit >> 5] = 1u << (bit & 31);
		}

		/// <summary>Sets or clears bit <paramref name="bit"/>, growing the value when the bit lies above it.</summary>
		public static void F(BinaryPolynomial value, int bit, bool set)
		{
			int word = bit >> 5;
			if (word >= value.T)
			{
				if (!set)
					return;
				for (int index = value.T; index <= word; index++)
					value.ud[index] = 0;
				value.T = word + 1;
			}
			if (set)
				value.ud[word] |= 1u << (bit & 31);
			else
				value.ud[word] &= ~(1u << (bit & 31));
		}

		/// <summary>Fills the low <paramref name="words"/> words of value with random bits.</summary>
		public static void C(BinaryPolynomial value, int words)
		{
			byte[] data = new byte[words * 4];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
				generator.GetBytes(data);
			for (int index = 0; index < words; index++)
				value.ud[index] = (uint) (data[index * 4] | (data[index * 4 + 1] << 8) | (data[index * 4 + 2] << 16) | (data[index * 4 + 3] << 24));
			value.T = words;
		}

		private static int Compare(BinaryPolynomial left, BinaryPolynomial right)
		{
			int leftLength = Significant(left);
			int rightLength = Significant(right);
			if (leftLength != rightLength)
				return leftLength > rightLength ? 1 : -1;
			for (int index = leftLength - 1; index >= 0; index--)
			{
				if (left.ud[index] != right.ud[index])
					return left.ud[index] > right.ud[index] ? 1 : -1;
			}
			return 0;
		}

		private static int Significant(BinaryPolynomial value)
		{
			int length = value.T;
			while (length > 0 && value.ud[length - 1] == 0)
				length--;
			return length;
		}

		private static void Normalize(BinaryPolynomial value)
		{
			value.T = Math.Max(Significant(value), 1);
		}

		private static BigInteger ToInteger(BinaryPolynomial value)
		{
			byte[] little = new byte[value.T * 4 + 1];
			for (int index = 0; index < value.T; index++)
			{
				uint word = value.ud[index];
				little[index * 4] = (byte) word;
				little[index * 4 + 1] = (byte) (word >> 8);
				little[index * 4 + 2] = (byte) (word >> 16);
				little[index * 4 + 3] = (byte) (word >> 24);
			}
			return new BigInteger(little);
		}

		private static void FromInteger(BigInteger number, BinaryPolynomial result)
		{
			byte[] little = number.ToByteArray();
			int length = Math.Max((little.Length + 3) / 4, 1);
			for (int index = 0; index < length; index++)
			{
				uint word = 0;
				for (int part = 3; part >= 0; part--)
				{
					int position = index * 4 + part;
					word = (word << 8) | (position < little.Length ? little[position] : 0u);
				}
				result.ud[index] = word;
			}
			result.T = length;
			Normalize(result);
		}
	}
}
