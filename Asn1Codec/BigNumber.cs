using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Immutable arbitrary-precision signed integer of the engine, with the conventions of java.math.BigInteger:
	/// byte arrays are big-endian, <see cref="F"/>/<see cref="ToByteArray"/> give the minimal two's-complement form
	/// (a leading zero byte when the top bit of a positive value is set), and (signum, magnitude) builds from an
	/// unsigned big-endian magnitude. The arithmetic is done by System.Numerics.BigInteger.
	/// </summary>
	internal sealed class BigNumber
	{
		/// <summary>The value 1.</summary>
		public static readonly BigNumber zl = new BigNumber(BigInteger.One);

		/// <summary>The value 1.</summary>
		public static readonly BigNumber One = zl;

		/// <summary>The value 0.</summary>
		public static readonly BigNumber Zero = new BigNumber(BigInteger.Zero);

		private static readonly int[] SmallPrimes = new int[] {
			3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37, 41, 43, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97, 101, 103,
			107, 109, 113, 127, 131, 137, 139, 149, 151, 157, 163, 167, 173, 179, 181, 191, 193, 197, 199, 211, 223,
			227, 229, 233, 239, 241, 251
		};

		private readonly BigInteger value;

		private BigNumber(BigInteger value)
		{
			this.value = value;
		}

		/// <summary>Builds the number sign * magnitude from an unsigned big-endian magnitude.</summary>
		public BigNumber(int signum, byte[] magnitude)
		{
			if (magnitude == null)
				throw new ArgumentNullException("magnitude");
			if (signum < -1 || signum > 1)
				throw new FormatException("Invalid signum value");
			BigInteger number = FromUnsigned(magnitude, 0, magnitude.Length);
			if (signum == 0 && !number.IsZero)
				throw new FormatException("signum-magnitude mismatch");
			this.value = signum < 0 ? BigInteger.Negate(number) : number;
		}

		/// <summary>Builds the number from its big-endian two's-complement encoding.</summary>
		public BigNumber(byte[] twosComplement)
		{
			if (twosComplement == null)
				throw new ArgumentNullException("twosComplement");
			if (twosComplement.Length == 0)
				throw new FormatException("Zero length BigNumber");
			byte[] little = new byte[twosComplement.Length];
			for (int index = 0; index < little.Length; index++)
				little[index] = twosComplement[twosComplement.Length - 1 - index];
			this.value = new BigInteger(little);
		}

		/// <summary>Parses a string of digits in the given radix, with an optional leading sign.</summary>
		public BigNumber(string text, int radix)
		{
			if (text == null)
				throw new ArgumentNullException("text");
			if (radix < 2 || radix > 36)
				throw new FormatException("Radix out of range");
			int start = 0;
			bool negative = false;
			if (text.Length > 0 && (text[0] == '-' || text[0] == '+'))
			{
				negative = text[0] == '-';
				start = 1;
			}
			if (start >= text.Length)
				throw new FormatException("Zero length BigNumber");
			BigInteger number = BigInteger.Zero;
			for (int index = start; index < text.Length; index++)
			{
				int digit = DigitOf(text[index]);
				if (digit < 0 || digit >= radix)
					throw new FormatException("Illegal digit '" + text[index] + "' in \"" + text + "\"");
				number = number * radix + digit;
			}
			this.value = negative ? BigInteger.Negate(number) : number;
		}

		/// <summary>A number drawn uniformly from 0 to 2^bits - 1 with the bytes of <paramref name="random"/>.</summary>
		public BigNumber(int bits, Random random)
		{
			if (bits < 0)
				throw new ArgumentException("numBits must be non-negative");
			this.value = RandomBits(bits, random);
		}

		/// <summary>A random probable prime of exactly <paramref name="bits"/> bits (Miller-Rabin to the given certainty).</summary>
		public BigNumber(int bits, int certainty, Random random)
		{
			if (bits < 2)
				throw new ArithmeticException("bitLength < 2");
			BigInteger top = BigInteger.One << (bits - 1);
			while (true)
			{
				BigInteger candidate = RandomBits(bits, random) | top;
				if (bits > 2)
					candidate |= BigInteger.One;
				if (IsProbablePrime(candidate, certainty))
				{
					this.value = candidate;
					return;
				}
			}
		}

		/// <summary>The number sign * magnitude of a mutable magnitude.</summary>
		public BigNumber(TermBase magnitude, int sign)
		{
			BigInteger number = magnitude.Magnitude;
			this.value = sign < 0 ? BigInteger.Negate(number) : number;
		}

		/// <summary>The number with the given value.</summary>
		public static BigNumber d(long number)
		{
			return new BigNumber(new BigInteger(number));
		}

		/// <summary>The number with the given value.</summary>
		public static BigNumber ValueOf(long number)
		{
			return d(number);
		}

		/// <summary>Minimal big-endian two's-complement encoding (java toByteArray).</summary>
		public byte[] F()
		{
			byte[] little = value.ToByteArray();
			byte[] big = new byte[little.Length];
			for (int index = 0; index < little.Length; index++)
				big[index] = little[little.Length - 1 - index];
			return big;
		}

		/// <summary>Minimal big-endian two's-complement encoding (java toByteArray).</summary>
		public byte[] ToByteArray()
		{
			return F();
		}

		/// <summary>Number of bits of the minimal two's-complement form, sign bit excluded (java bitLength).</summary>
		public int X()
		{
			BigInteger magnitude = value.Sign < 0 ? -(value + BigInteger.One) : value;
			if (magnitude.IsZero)
				return 0;
			byte[] little = magnitude.ToByteArray();
			int top = little.Length - 1;
			while (top > 0 && little[top] == 0)
				top--;
			int bits = top * 8;
			int last = little[top];
			while (last != 0)
			{
				bits++;
				last >>= 1;
			}
			return bits;
		}

		/// <summary>Same as <see cref="X"/>.</summary>
		public int BitLength()
		{
			return X();
		}

		/// <summary>Same as <see cref="X"/>.</summary>
		public int GetBitLength()
		{
			return X();
		}

		/// <summary>The low 32 bits of the two's-complement form (java intValue).</summary>
		public int I()
		{
			return unchecked((int) (uint) (value & uint.MaxValue));
		}

		/// <summary>Same as <see cref="I"/>.</summary>
		public int ToInt32()
		{
			return I();
		}

		/// <summary>-1, 0 or 1 as the number is negative, zero or positive.</summary>
		public int s()
		{
			return value.Sign;
		}

		/// <summary>this + other.</summary>
		public BigNumber t(BigNumber other)
		{
			return new BigNumber(value + other.value);
		}

		/// <summary>this + other.</summary>
		public BigNumber Add(BigNumber other)
		{
			return t(other);
		}

		/// <summary>this - other.</summary>
		public BigNumber G(BigNumber other)
		{
			return new BigNumber(value - other.value);
		}

		/// <summary>this - other.</summary>
		public BigNumber Subtract(BigNumber other)
		{
			return G(other);
		}

		/// <summary>this * other.</summary>
		public BigNumber m(BigNumber other)
		{
			return new BigNumber(value * other.value);
		}

		/// <summary>this * other.</summary>
		public BigNumber Multiply(BigNumber other)
		{
			return m(other);
		}

		/// <summary>this / other, rounded toward zero.</summary>
		public BigNumber Divide(BigNumber other)
		{
			return new BigNumber(BigInteger.Divide(value, other.value));
		}

		/// <summary>this - (this / other) * other: the sign follows this.</summary>
		public BigNumber Remainder(BigNumber other)
		{
			return new BigNumber(BigInteger.Remainder(value, other.value));
		}

		/// <summary>this mod modulus, in 0 .. modulus - 1; the modulus must be positive.</summary>
		public BigNumber p(BigNumber modulus)
		{
			return new BigNumber(ModPositive(value, modulus));
		}

		/// <summary>Same as <see cref="p"/>.</summary>
		public BigNumber Mod(BigNumber modulus)
		{
			return p(modulus);
		}

		/// <summary>this^exponent mod modulus; a negative exponent uses the modular inverse.</summary>
		public BigNumber j(BigNumber exponent, BigNumber modulus)
		{
			BigInteger m = PositiveModulus(modulus);
			if (m.IsOne)
				return Zero;
			BigInteger b = value;
			BigInteger e = exponent.value;
			if (e.Sign < 0)
			{
				b = Inverse(b, m);
				e = BigInteger.Negate(e);
			}
			b = BigInteger.Remainder(b, m);
			if (b.Sign < 0)
				b += m;
			return new BigNumber(BigInteger.ModPow(b, e, m));
		}

		/// <summary>The inverse of this modulo a positive modulus.</summary>
		public BigNumber H(BigNumber modulus)
		{
			BigInteger m = PositiveModulus(modulus);
			if (m.IsOne)
				return Zero;
			return new BigNumber(Inverse(value, m));
		}

		/// <summary>The greatest common divisor of |this| and |other|.</summary>
		public BigNumber l(BigNumber other)
		{
			return new BigNumber(BigInteger.GreatestCommonDivisor(value, other.value));
		}

		/// <summary>Whether bit <paramref name="bit"/> of the two's-complement form is set.</summary>
		public bool Z(int bit)
		{
			if (bit < 0)
				throw new ArithmeticException("Negative bit address");
			return !((value >> bit) & BigInteger.One).IsZero;
		}

		/// <summary>Whether the number is probably prime: false when composite, true with error below 2^-certainty.</summary>
		public bool er(int certainty)
		{
			if (certainty <= 0)
				return true;
			return IsProbablePrime(BigInteger.Abs(value), certainty);
		}

		/// <summary>-1, 0 or 1 as this is less than, equal to or greater than other.</summary>
		public int eG(BigNumber other)
		{
			return value.CompareTo(other.value) < 0 ? -1 : (value == other.value ? 0 : 1);
		}

		/// <summary>Same as <see cref="eG"/>.</summary>
		public int CompareTo(BigNumber other)
		{
			return eG(other);
		}

		public override bool Equals(object other)
		{
			BigNumber number = other as BigNumber;
			return number != null && number.value == value;
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}

		/// <summary>Decimal representation.</summary>
		public override string ToString()
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Representation in the given radix (lowercase digits, no leading zeros, '-' for negatives).</summary>
		public string em(int radix)
		{
			if (radix < 2 || radix > 36)
				radix = 10;
			if (radix == 10)
				return ToString();
			if (value.IsZero)
				return "0";
			BigInteger magnitude = BigInteger.Abs(value);
			System.Text.StringBuilder digits = new System.Text.StringBuilder();
			while (!magnitude.IsZero)
			{
				BigInteger digit;
				magnitude = BigInteger.DivRem(magnitude, radix, out digit);
				digits.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int) digit]);
			}
			if (value.Sign < 0)
				digits.Insert(0, '-');
			return digits.ToString();
		}

		private static BigInteger FromUnsigned(byte[] data, int offset, int count)
		{
			byte[] little = new byte[count + 1];
			for (int index = 0; index < count; index++)
				little[index] = data[offset + count - 1 - index];
			return new BigInteger(little);
		}

		private static int DigitOf(char c)
		{
			if (c >= '0' && c <= '9')
				return c - '0';
			if (c >= 'a' && c <= 'z')
				return c - 'a' + 10;
			if (c >= 'A' && c <= 'Z')
				return c - 'A' + 10;
			return -1;
		}

		private static BigInteger RandomBits(int bits, Random random)
		{
			if (bits == 0)
				return BigInteger.Zero;
			byte[] data = new byte[(bits + 7) / 8];
			random.NextBytes(data);
			int excess = data.Length * 8 - bits;
			data[0] &= (byte) ((1 << (8 - excess)) - 1);
			return FromUnsigned(data, 0, data.Length);
		}

		private static BigInteger PositiveModulus(BigNumber modulus)
		{
			if (modulus.value.Sign <= 0)
				throw new ArithmeticException("BigNumber: modulus not positive");
			return modulus.value;
		}

		private static BigInteger ModPositive(BigInteger number, BigNumber modulus)
		{
			BigInteger m = PositiveModulus(modulus);
			BigInteger result = BigInteger.Remainder(number, m);
			return result.Sign < 0 ? result + m : result;
		}

		private static BigInteger Inverse(BigInteger number, BigInteger modulus)
		{
			BigInteger a = BigInteger.Remainder(number, modulus);
			if (a.Sign < 0)
				a += modulus;
			BigInteger oldR = a, r = modulus, oldS = BigInteger.One, s = BigInteger.Zero;
			while (!r.IsZero)
			{
				BigInteger quotient = BigInteger.Divide(oldR, r);
				BigInteger next = oldR - quotient * r;
				oldR = r;
				r = next;
				next = oldS - quotient * s;
				oldS = s;
				s = next;
			}
			if (!oldR.IsOne)
				throw new ArithmeticException("BigNumber not invertible.");
			BigInteger result = BigInteger.Remainder(oldS, modulus);
			return result.Sign < 0 ? result + modulus : result;
		}

		private static bool IsProbablePrime(BigInteger candidate, int certainty)
		{
			if (candidate < 2)
				return false;
			if (candidate == 2)
				return true;
			if (candidate.IsEven)
				return false;
			for (int index = 0; index < SmallPrimes.Length; index++)
			{
				if (candidate == SmallPrimes[index])
					return true;
				if (BigInteger.Remainder(candidate, SmallPrimes[index]).IsZero)
					return false;
			}
			BigInteger minusOne = candidate - BigInteger.One;
			BigInteger odd = minusOne;
			int shifts = 0;
			while (odd.IsEven)
			{
				odd >>= 1;
				shifts++;
			}
			int rounds = Math.Max(1, Math.Min((certainty + 1) / 2, 50));
			byte[] buffer = new byte[candidate.ToByteArray().Length + 1];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
			{
				for (int round = 0; round < rounds; round++)
				{
					BigInteger basis;
					do
					{
						generator.GetBytes(buffer);
						buffer[buffer.Length - 1] = 0;
						basis = BigInteger.Remainder(new BigInteger(buffer), candidate);
					} while (basis < 2 || basis >= minusOne);
					BigInteger x = BigInteger.ModPow(basis, odd, candidate);
					if (x.IsOne || x == minusOne)
						continue;
					bool witness = true;
					for (int step = 1; step < shifts; step++)
					{
						x = BigInteger.ModPow(x, 2, candidate);
						if (x == minusOne)
						{
							witness = false;
							break;
						}
						if (x.IsOne)
							break;
					}
					if (witness)
						return false;
				}
			}
			return true;
		}
	}
}
