using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Runtime helpers of the engine: array range copies and the millisecond wall clock
	/// used for deadlines, rates and timestamps.
	/// </summary>
	internal static class ArrayCopier
	{
		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>Copies length elements from source[sourceIndex] to target[targetIndex]; overlapping ranges are safe.</summary>
		public static void Y(Array source, int sourceIndex, Array target, int targetIndex, int length)
		{
			Array.Copy(source, sourceIndex, target, targetIndex, length);
		}

		/// <summary>Copies length elements from source[sourceIndex] to target[targetIndex]; overlapping ranges are safe.</summary>
		public static void Copy(Array source, int sourceIndex, Array target, int targetIndex, int length)
		{
			Array.Copy(source, sourceIndex, target, targetIndex, length);
		}

		/// <summary>Current time in milliseconds since 1970-01-01 UTC.</summary>
		public static long c()
		{
			return (DateTime.UtcNow.Ticks - UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>Current time in milliseconds since 1970-01-01 UTC (the same clock as c()).</summary>
		public static long GetTickCount()
		{
			return c();
		}

		/// <summary>A fresh random value, used to make client nonces unpredictable.</summary>
		public static long NextSeed()
		{
			byte[] bytes = new byte[8];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			return BitConverter.ToInt64(bytes, 0) & long.MaxValue;
		}
	}
}
