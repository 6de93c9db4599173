using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The Argon2 password hash (RFC 9106, version 0x13) in its d, i and id forms, as PuTTY key files of format 3
	/// use it: the salt comes from the file, there is no secret key or associated data, and the output is the
	/// 80 bytes that hold the AES-256 key, its IV and the MAC key.
	/// </summary>
	internal sealed class Argon2Engine
	{
		private const int Version = 0x13;
		private const int SyncPoints = 4;
		private const int BlockWords = 128;
		private const int OutputLength = 80;

		private int kdfType = 2;
		private int memoryCost = 8192;
		private int timeCost = 1;
		private int parallelism = 1;
		private byte[] salt = new byte[0];

		public Argon2Engine()
		{
		}

		/// <summary>
		/// Selects the flavour by name: "Argon2d", "Argon2i" or "Argon2id".
		/// </summary>
		public void SetKdfType(string name)
		{
			string lower = name == null ? "" : name.Trim().ToLowerInvariant();
			if (lower == "argon2d")
			{
				kdfType = 0;
			}
			else if (lower == "argon2i")
			{
				kdfType = 1;
			}
			else if (lower == "argon2id")
			{
				kdfType = 2;
			}
			else
			{
				throw new CryptographicException("Unsupported key derivation: \"" + name + "\".");
			}
		}

		/// <summary>
		/// Memory size in kibibytes (blocks of 1024 bytes).
		/// </summary>
		public void SetMemoryCost(int kibibytes)
		{
			memoryCost = kibibytes;
		}

		/// <summary>
		/// Number of passes over the memory.
		/// </summary>
		public void SetTimeCost(int passes)
		{
			timeCost = passes;
		}

		/// <summary>
		/// Number of lanes.
		/// </summary>
		public void SetParallelism(int lanes)
		{
			parallelism = lanes;
		}

		/// <summary>
		/// Sets the salt (the key file's Argon2-Salt).
		/// </summary>
		public void SetSecret(byte[] value)
		{
			salt = value == null ? new byte[0] : (byte[])value.Clone();
		}

		/// <summary>
		/// Hashes the password bytes in the given range and returns the 80-byte output.
		/// </summary>
		public byte[] ComputeHash(byte[] data, int offset, int count)
		{
			if (timeCost < 1 || parallelism < 1 || memoryCost < 1)
			{
				throw new CryptographicException("Invalid Argon2 parameters.");
			}
			byte[] password = new byte[count];
			Buffer.BlockCopy(data, offset, password, 0, count);

			Blake2bAlgorithm initial = new Blake2bAlgorithm();
			AddWord(initial, (uint)parallelism);
			AddWord(initial, OutputLength);
			AddWord(initial, (uint)memoryCost);
			AddWord(initial, (uint)timeCost);
			AddWord(initial, Version);
			AddWord(initial, (uint)kdfType);
			AddWord(initial, (uint)password.Length);
			AddBytes(initial, password);
			AddWord(initial, (uint)salt.Length);
			AddBytes(initial, salt);
			AddWord(initial, 0);
			AddWord(initial, 0);
			initial.TransformFinalBlock(new byte[0], 0, 0);
			byte[] h0 = initial.Hash;
			Array.Clear(password, 0, password.Length);

			int memoryBlocks = memoryCost;
			if (memoryBlocks < 2 * SyncPoints * parallelism)
			{
				memoryBlocks = 2 * SyncPoints * parallelism;
			}
			int segmentLength = memoryBlocks / (parallelism * SyncPoints);
			int laneLength = segmentLength * SyncPoints;
			memoryBlocks = laneLength * parallelism;

			ulong[] memory = new ulong[(long)memoryBlocks * BlockWords];
			byte[] seed = new byte[h0.Length + 8];
			Buffer.BlockCopy(h0, 0, seed, 0, h0.Length);
			for (int lane = 0; lane < parallelism; lane++)
			{
				WriteWord(seed, h0.Length + 4, (uint)lane);
				for (int column = 0; column < 2; column++)
				{
					WriteWord(seed, h0.Length, (uint)column);
					byte[] block = VariableHash(seed, 1024);
					long start = ((long)lane * laneLength + column) * BlockWords;
					for (int i = 0; i < BlockWords; i++)
					{
						memory[start + i] = ReadLong(block, i * 8);
					}
				}
			}

			Filler filler = new Filler(memory, kdfType, memoryBlocks, timeCost, parallelism, segmentLength, laneLength);
			for (int pass = 0; pass < timeCost; pass++)
			{
				for (int slice = 0; slice < SyncPoints; slice++)
				{
					for (int lane = 0; lane < parallelism; lane++)
					{
						filler.FillSegment(pass, lane, slice);
					}
				}
			}

			ulong[] final = new ulong[BlockWords];
			for (int lane = 0; lane < parallelism; lane++)
			{
				long last = ((long)lane * laneLength + laneLength - 1) * BlockWords;
				for (int i = 0; i < BlockWords; i++)
				{
					final[i] ^= memory[last + i];
				}
			}
			Array.Clear(memory, 0, memory.Length);
			byte[] finalBytes = new byte[1024];
			for (int i = 0; i < BlockWords; i++)
			{
				WriteLong(finalBytes, i * 8, final[i]);
			}
			return VariableHash(finalBytes, OutputLength);
		}

		/// <summary>
		/// H' of RFC 9106 section 3.3: BLAKE2b stretched to any output length.
		/// </summary>
		private static byte[] VariableHash(byte[] input, int length)
		{
			byte[] prefix = new byte[4];
			WriteWord(prefix, 0, (uint)length);
			if (length <= 64)
			{
				Blake2bAlgorithm shortHash = new Blake2bAlgorithm(length);
				shortHash.TransformBlock(prefix, 0, 4, null, 0);
				shortHash.TransformFinalBlock(input, 0, input.Length);
				return shortHash.Hash;
			}
			byte[] result = new byte[length];
			Blake2bAlgorithm hash = new Blake2bAlgorithm();
			hash.TransformBlock(prefix, 0, 4, null, 0);
			hash.TransformFinalBlock(input, 0, input.Length);
			byte[] v = hash.Hash;
			int position = 0;
			int rounds = (length + 31) / 32 - 2;
			Buffer.BlockCopy(v, 0, result, position, 32);
			position += 32;
			for (int i = 1; i < rounds; i++)
			{
				v = new Blake2bAlgorithm().ComputeHash(v);
				Buffer.BlockCopy(v, 0, result, position, 32);
				position += 32;
			}
			v = new Blake2bAlgorithm(length - 32 * rounds).ComputeHash(v);
			Buffer.BlockCopy(v, 0, result, position, v.Length);
			return result;
		}

		private static void AddWord(HashAlgorithm hash, uint value)
		{
			byte[] bytes = new byte[4];
			WriteWord(bytes, 0, value);
			hash.TransformBlock(bytes, 0, 4, null, 0);
		}

		private static void AddBytes(HashAlgorithm hash, byte[] bytes)
		{
			if (bytes.Length > 0)
			{
				hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
			}
		}

		private static void WriteWord(byte[] target, int offset, uint value)
		{
			target[offset] = (byte)value;
			target[offset + 1] = (byte)(value >> 8);
			target[offset + 2] = (byte)(value >> 16);
			target[offset + 3] = (byte)(value >> 24);
		}

		private static void WriteLong(byte[] target, int offset, ulong value)
		{
			for (int i = 0; i < 8; i++)
			{
				target[offset + i] = (byte)(value >> (8 * i));
			}
		}

		private static ulong ReadLong(byte[] data, int offset)
		{
			ulong value = 0;
			for (int i = 7; i >= 0; i--)
			{
				value = (value << 8) | data[offset + i];
			}
			return value;
		}

		/// <summary>
		/// Fills the memory segment by segment with the compression function G of RFC 9106 section 3.5.
		/// </summary>
		private sealed class Filler
		{
			private readonly ulong[] memory;
			private readonly int type;
			private readonly int memoryBlocks;
			private readonly int passes;
			private readonly int lanes;
			private readonly int segmentLength;
			private readonly int laneLength;
			private readonly ulong[] r = new ulong[BlockWords];
			private readonly ulong[] saved = new ulong[BlockWords];
			private readonly ulong[] zero = new ulong[BlockWords];
			private readonly ulong[] addressInput = new ulong[BlockWords];
			private readonly ulong[] addresses = new ulong[BlockWords];

			internal Filler(ulong[] memory, int type, int memoryBlocks, int passes, int lanes, int segmentLength, int laneLength)
			{
				this.memory = memory;
				this.type = type;
				this.memoryBlocks = memoryBlocks;
				this.passes = passes;
				this.lanes = lanes;
				this.segmentLength = segmentLength;
				this.laneLength = laneLength;
			}

			internal void FillSegment(int pass, int lane, int slice)
			{
				bool independent = type == 1 || (type == 2 && pass == 0 && slice < SyncPoints / 2);
				if (independent)
				{
					Array.Clear(addressInput, 0, BlockWords);
					addressInput[0] = (ulong)pass;
					addressInput[1] = (ulong)lane;
					addressInput[2] = (ulong)slice;
					addressInput[3] = (ulong)memoryBlocks;
					addressInput[4] = (ulong)passes;
					addressInput[5] = (ulong)type;
				}
				int startIndex = 0;
				if (pass == 0 && slice == 0)
				{
					startIndex = 2;
					if (independent)
					{
						NextAddresses();
					}
				}
				int current = lane * laneLength + slice * segmentLength + startIndex;
				int previous = current % laneLength == 0 ? current + laneLength - 1 : current - 1;
				for (int i = startIndex; i < segmentLength; i++, current++, previous++)
				{
					if (current % laneLength == 1)
					{
						previous = current - 1;
					}
					ulong pseudoRandom;
					if (independent)
					{
						if (i % BlockWords == 0)
						{
							NextAddresses();
						}
						pseudoRandom = addresses[i % BlockWords];
					}
					else
					{
						pseudoRandom = memory[(long)previous * BlockWords];
					}
					int referenceLane = (int)((pseudoRandom >> 32) % (ulong)lanes);
					if (pass == 0 && slice == 0)
					{
						referenceLane = lane;
					}
					int referenceIndex = IndexAlpha(pass, slice, i, (uint)pseudoRandom, referenceLane == lane);
					long referenceBlock = (long)laneLength * referenceLane + referenceIndex;
					FillBlock(memory, (long)previous * BlockWords, memory, referenceBlock * BlockWords, (long)current * BlockWords, pass != 0);
				}
			}

			private int IndexAlpha(int pass, int slice, int index, uint pseudoRandom, bool sameLane)
			{
				uint areaSize;
				if (pass == 0)
				{
					if (slice == 0)
					{
						areaSize = (uint)(index - 1);
					}
					else if (sameLane)
					{
						areaSize = (uint)(slice * segmentLength + index - 1);
					}
					else
					{
						areaSize = (uint)(slice * segmentLength + (index == 0 ? -1 : 0));
					}
				}
				else if (sameLane)
				{
					areaSize = (uint)(laneLength - segmentLength + index - 1);
				}
				else
				{
					areaSize = (uint)(laneLength - segmentLength + (index == 0 ? -1 : 0));
				}
				ulong relative = pseudoRandom;
				relative = (relative * relative) >> 32;
				relative = areaSize - 1 - ((areaSize * relative) >> 32);
				uint start = 0;
				if (pass != 0)
				{
					start = slice == SyncPoints - 1 ? 0u : (uint)((slice + 1) * segmentLength);
				}
				return (int)((start + relative) % (ulong)laneLength);
			}

			private void NextAddresses()
			{
				addressInput[6]++;
				FillBlock(zero, 0, addressInput, 0, addresses, 0, false);
				FillBlock(zero, 0, addresses, 0, addresses, 0, false);
			}

			private void FillBlock(ulong[] previousSource, long previousOffset, ulong[] referenceSource, long referenceOffset, long targetOffset, bool withXor)
			{
				FillBlock(previousSource, previousOffset, referenceSource, referenceOffset, memory, targetOffset, withXor);
			}

			/// <summary>
			/// target = G(previous, reference), XORed into the old target when withXor is set.
			/// </summary>
			private void FillBlock(ulong[] previousSource, long previousOffset, ulong[] referenceSource, long referenceOffset, ulong[] target, long targetOffset, bool withXor)
			{
				for (int i = 0; i < BlockWords; i++)
				{
					r[i] = previousSource[previousOffset + i] ^ referenceSource[referenceOffset + i];
					saved[i] = r[i];
				}
				if (withXor)
				{
					for (int i = 0; i < BlockWords; i++)
					{
						saved[i] ^= target[targetOffset + i];
					}
				}
				for (int i = 0; i < 8; i++)
				{
					int b = 16 * i;
					Round(b, b + 1, b + 2, b + 3, b + 4, b + 5, b + 6, b + 7, b + 8, b + 9, b + 10, b + 11, b + 12, b + 13, b + 14, b + 15);
				}
				for (int i = 0; i < 8; i++)
				{
					int b = 2 * i;
					Round(b, b + 1, b + 16, b + 17, b + 32, b + 33, b + 48, b + 49, b + 64, b + 65, b + 80, b + 81, b + 96, b + 97, b + 112, b + 113);
				}
				for (int i = 0; i < BlockWords; i++)
				{
					target[targetOffset + i] = saved[i] ^ r[i];
				}
			}

			private void Round(int v0, int v1, int v2, int v3, int v4, int v5, int v6, int v7, int v8, int v9, int v10, int v11, int v12, int v13, int v14, int v15)
			{
				Mix(v0, v4, v8, v12);
				Mix(v1, v5, v9, v13);
				Mix(v2, v6, v10, v14);
				Mix(v3, v7, v11, v15);
				Mix(v0, v5, v10, v15);
				Mix(v1, v6, v11, v12);
				Mix(v2, v7, v8, v13);
				Mix(v3, v4, v9, v14);
			}

			private void Mix(int a, int b, int c, int d)
			{
				ulong[] v = r;
				v[a] = v[a] + v[b] + 2 * (v[a] & 0xFFFFFFFFUL) * (v[b] & 0xFFFFFFFFUL);
				v[d] = RotateRight(v[d] ^ v[a], 32);
				v[c] = v[c] + v[d] + 2 * (v[c] & 0xFFFFFFFFUL) * (v[d] & 0xFFFFFFFFUL);
				v[b] = RotateRight(v[b] ^ v[c], 24);
				v[a] = v[a] + v[b] + 2 * (v[a] & 0xFFFFFFFFUL) * (v[b] & 0xFFFFFFFFUL);
				v[d] = RotateRight(v[d] ^ v[a], 16);
				v[c] = v[c] + v[d] + 2 * (v[c] & 0xFFFFFFFFUL) * (v[d] & 0xFFFFFFFFUL);
				v[b] = RotateRight(v[b] ^ v[c], 63);
			}

			private static ulong RotateRight(ulong value, int count)
			{
				return (value >> count) | (value << (64 - count));
			}
		}
	}
}
