/*
 * Provides managed hash, cipher, key-derivation and prime-search routines that plug into the
 * platform's HashAlgorithm and symmetric-cipher model. The sponge hashes work in two phases.
 * HashCore buffers input until a full rate block is ready, XORs it into a 5x5 lane state and
 * permutes it. HashFinal pads the leftover bytes and reads output lanes; the SHAKE classes keep
 * squeezing to produce longer output. Each block cipher has a settings class that builds an
 * encryptor or decryptor; these expand the key once in their constructor and transform one block
 * buffer in place per ProcessBlock call. TlsPrf derives byte streams from chained HMAC calls, and
 * PrimeSearch sieves an arithmetic progression with small primes before yielding candidates.
 */
using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
  /// <summary>
  /// Sponge hash whose rateBytes, the number of bytes absorbed per permutation, is 200 minus twice
  /// the digest size in bytes; with the default 512-bit size that gives (1600 - 1024) / 8 = 72.
  /// </summary>
  internal class KeccakBase : HashAlgorithm
  {
    /// Fields ///
    protected int rateBytes;

    /// <summary>
    /// Chooses the first padding byte in pad: 2 selects PadByteSha3 and any other value selects
    /// PadByteLegacy; the constructors shown leave it at 2.
    /// </summary>
    protected int padVariant;

    /// <summary>
    /// Lanes are indexed [x][y], and state[x][y] holds word 5 * y + x of each absorbed block.
    /// </summary>
    protected ulong[][] state = null;

    /// <summary>
    /// Holds input bytes not yet absorbed, allocated at the full 200-byte state width so it fits
    /// any rate; only the first bufferLength bytes are live, and bufferLength stays below rateBytes
    /// between HashCore calls.
    /// </summary>
    protected byte[] buffer = null;

    protected int bufferLength = 0;

    /// Methods ///
    public KeccakBase()
    {
      // Sized subclasses run this constructor first, then overwrite HashSizeValue and rateBytes
      // and call Initialize again.
      HashSizeValue = 512;

      rateBytes = (1600 - (2 * HashSizeValue)) / 8;
      padVariant = 2;

      Initialize();
    }

    /// <summary>
    /// Copies lanes element by element into the target's existing arrays, so the target must
    /// already have run Initialize; it also copies the sizes, so even a base-typed clone hashes
    /// with the same rate.
    /// </summary>
    protected void CopyStateTo(KeccakBase target)
    {
      for (int x = 0; x < 5; x++)
      {
        for (int y = 0; y < 5; y++)
        {
          target.state[x][y] = this.state[x][y];
        }
      }

      Array.Copy(buffer, 0, target.buffer, 0, buffer.Length);
      target.bufferLength = this.bufferLength;
      target.rateBytes = this.rateBytes;
      target.HashSizeValue = this.HashSizeValue;
      target.padVariant = this.padVariant;
    }

    public virtual object Clone()
    {
      // Builds a base-typed instance; the sized subclasses override Clone to keep their own type,
      // while CopyStateTo carries the rate and size in either case.
      KeccakBase target = new KeccakBase();
      CopyStateTo(target);

      return target;
    }

    /// <summary>
    /// Pads the leftover buffer to one rate block, absorbs it, then writes lanes out low byte first
    /// until HashValue is full.
    /// </summary>
    protected override byte[] HashFinal()
    {
      byte[] padded = pad(buffer, bufferLength);

      // process right block.
      while (padded.Length > 0)
      {
        // pad returns exactly rateBytes bytes because bufferLength is below rateBytes, so this
        // loop body runs once.
        Absorb(padded, rateBytes);
        padded = new byte[0]; // reset.
      }

      // produce the final hash value - little endian conversion.
      HashValue = new byte[HashSizeValue / 8];
      // Reads lanes in the same order Absorb fills them, lane 5 * i + y from state[y][i], and only
      // lanes inside the rate; each digest here fits in one block, e.g. 28 bytes of Keccak224's
      // 144-byte rate.
      for (int j = 0, i = 0; i < 5; i++)
      {
        for (int y = 0; y < 5; y++)
        {
          if ((5 * i + y) < (rateBytes / 8))
          {
            ulong lane = state[y][i];

            for (int l = 0; (l < 8 && j < HashSizeValue / 8); l++)
            {
              HashValue[j++] = (byte)lane;
              lane = lane >> 8;
            }
          }
        }
      }

      return HashValue;
    }

    /// <summary>
    /// Sends whole rate blocks to Absorb and stashes the tail. Example with rateBytes 136,
    /// bufferLength 100 and length 300: offset becomes 36 to complete and absorb the buffer, the
    /// next 136 bytes are absorbed directly, and bufferLength becomes 264 % 136 = 128, taken from
    /// the last 128 input bytes.
    /// </summary>
    protected override void HashCore(byte[] data, int start_idx, int length)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      // The comparison is strict, so input that exactly fills the buffer takes the absorb branch
      // instead of leaving a full, unabsorbed block behind.
      if (length < rateBytes - bufferLength)
      {
        Array.Copy(data, start_idx, buffer, bufferLength, length);
        bufferLength += length;
      }
      else
      {
        int offset = 0;

        if (bufferLength > 0)
        {
          offset = rateBytes - bufferLength;
          Array.Copy(data, start_idx, buffer, bufferLength, offset);
          Absorb(buffer, rateBytes);
        }

        if ((length - offset) >= rateBytes)
        {
          // Rounds the remaining length down to a multiple of rateBytes, since Absorb throws on
          // partial blocks.
          byte[] copyOfMessage = new byte[length - offset - ((length - offset) % rateBytes)];
          Array.Copy(data, start_idx + offset, copyOfMessage, 0, copyOfMessage.Length);
          Absorb(copyOfMessage, copyOfMessage.Length);
        }

        bufferLength = ((length - offset) % rateBytes);
        if (bufferLength > 0)
        {
          // The tail is the last bufferLength input bytes, which start right after the whole
          // blocks just absorbed.
          Array.Copy(data, start_idx + length - bufferLength, buffer, 0, bufferLength);
        }
      }
    }

    /// <summary>
    /// Resets to an all-zero state with an empty buffer; rateBytes and the hash size are left
    /// unchanged, which is why constructors set them before calling this.
    /// </summary>
    public override void Initialize()
    {
      bufferLength = 0;

      state = new ulong[5][];
      for (int i = 0; i < state.Length; i++)
        state[i] = new ulong[5];

      buffer = new byte[1600 / 8];
    }

    /// <summary>
    /// Extends to the next multiple of rateBytes, adding a whole block when length is already a
    /// multiple. Example with rateBytes 72 and length 10: size is 72, byte 10 gets the domain byte
    /// and byte 71 gets 0x80.
    /// </summary>
    private byte[] pad(byte[] message, int length)
    {
      int size = length + (rateBytes - (length % rateBytes));
      byte[] paddedOutput = new byte[size];
      Array.Copy(message, 0, paddedOutput, 0, length);

      // With exactly one byte left in the block, the domain byte and the closing 0x80 bit share
      // that byte, so they are ORed together.
      if (length % rateBytes == rateBytes - 1)
      {
        paddedOutput[length] = (byte)((padVariant == 2 ? PadByteSha3 : PadByteLegacy) | 0x80);
      }
      else
      {
        if (padVariant == 2)
          paddedOutput[length] = KeccakBase.PadByteSha3;
        else
          paddedOutput[length] = KeccakBase.PadByteLegacy;
        paddedOutput[size - 1] = 0x80; // last part of pattern.
      }

      return paddedOutput;
    }

    // :: The compression function.
    protected void Absorb(byte[] message, int length)
    {
      // Throws on any length that is not a whole number of blocks. For each of the length /
      // rateBytes blocks, it XORs the block's first rateBytes / 8 little-endian words into the
      // lanes and then runs the full permutation.
      if (length % rateBytes != 0)
      {
        throw new ErrorCodeException("The message size must be an integral multiple of the block size.");
      }

      int block = rateBytes / 8;
      for (int blockCount = 0; blockCount < (length / rateBytes); blockCount++)
      {
        for (int j = 0; j < 5; j++)
        {
          for (int i = 0; i < 5; i++)
          {
            if ((5 * j + i) < block)
            {
              // Word 5 * j + i of the block goes into state[i][j]; each block starts at byte
              // blockCount * rateBytes.
              state[i][j] = state[i][j] ^ toLongLilEndian(message, ((5 * j + i) * 8) + blockCount * rateBytes);
            }
          }
        }
        permute(state);
      } // for ( block_count ...
    }

    /// <summary>
    /// Assembles the 8 bytes at offset with the lowest address as the least significant byte; the
    /// caller must leave 8 readable bytes.
    /// </summary>
    private static ulong toLongLilEndian(byte[] value, int offset)
    {
      return ((ulong)((value[offset + 7] & 0xFF)) << 56) |
        ((ulong)((value[offset + 6] & 0xFF)) << 48) |
        ((ulong)((value[offset + 5] & 0xFF)) << 40) |
        ((ulong)((value[offset + 4] & 0xFF)) << 32) |
        ((ulong)((value[offset + 3] & 0xFF)) << 24) |
        ((ulong)((value[offset + 2] & 0xFF)) << 16) |
        ((ulong)((value[offset + 1] & 0xFF)) << 8) |
        ((byte)(value[offset] & 0xFF));
    }

    /// <summary>
    /// Applies 24 rounds in place, using entry r of RoundConstants for round r.
    /// </summary>
    private static void permute(ulong[][] lanes)
    {
      for (int r = 0; r < 24; r++)
      {
        round(lanes, RoundConstants[r]);
      }
    }

    // :: The keccak - round function.
    private static void round(ulong[][] lanes, ulong roundConstant)
    {
      // One round of theta, rho-pi, chi and iota on 64-bit lanes in [x][y] order; B is scratch
      // space so chi reads only values from before chi.
      int i, j;

      // Theta.
      ulong[] C = new ulong[5];
      ulong[] D = new ulong[5];
      ulong[][] B = new ulong[5][];
      for (int ix = 0; ix < 5; ix++)
      {
        B[ix] = new ulong[5];
      }

      // Theta Step.
      for (i = 0; i < 5; i++)
      { // 64 bit.
        // C[x] is the parity of column x across all five y.
        C[i] = lanes[i][0] ^ lanes[i][1] ^ lanes[i][2] ^ lanes[i][3] ^ lanes[i][4];
      }
      for (i = 0; i < 5; i++)
      {
        // Each column gets its left neighbour's parity XOR its right neighbour's parity rotated
        // left by one; (i + 4) % 5 stands in for i - 1 so i = 0 does not go negative.
        D[i] = C[(i + 4) % 5] ^ ((C[(i + 1) % 5] << 1) | (C[(i + 1) % 5] >> 63));
      }
      for (i = 0; i < 5; i++)
      {
        for (j = 0; j < 5; j++)
          lanes[i][j] = lanes[i][j] ^ D[i];
      }

      // Rho and Pi.
      for (j = 0; j < 5; j++)
      {
        for (i = 0; i < 5; i++)
        {
          // Rotates lane [x][y] left by its offset and stores it at B[y][(2x + 3y) mod 5]. For
          // offset 0 the right shift is by 64, which C# masks to 0 for ulong, so the OR returns
          // the lane unchanged.
          B[i][mod(2 * j + 3 * i, 5)] = ((lanes[j][i] << (int)RotationOffsets[j][i]) | (lanes[j][i] >> (64 - (int)RotationOffsets[j][i])));
        }
      }
      // Chi.
      for (j = 0; j < 5; j++)
      {
        for (i = 0; i < 5; i++)
        {
          // Combines each lane with the next two lanes along x, reading from B so that writes
          // earlier in this loop do not feed later ones.
          lanes[j][i] = (B[j][i] ^ ((~B[mod(j + 1, 5)][i]) & B[mod(j + 2, 5)][i]));
        }
      }
      // Iota.
      lanes[0][0] ^= roundConstant;
    }

    /// <summary>
    /// For positive b this returns a value from 0 to b - 1, e.g. mod(-1, 5) is -1 % 5 = -1, plus 5
    /// gives 4; a negative b flips both signs first.
    /// </summary>
    private static int mod(int a, int b)
    {
      if (b < 0)
      {
        return mod(-a, -b);
      }
      int ret = (a % b);
      if (ret < 0)
      {
        ret += b;
      }
      return ret;
    }

    /// Values ///
    protected static byte PadByteLegacy = 0x01;
    protected static byte DomainByteTwo = 0x02;
    protected static byte PadByteFour = 0x4;
    protected static byte PadByteFive = 0x05;
    protected static byte PadByteSha3 = 0x06;
    protected static byte PadByteSeven = 0x07;

    /// <summary>
    /// Iota XORs entry r into lane [0][0] during round r; there is one value for each of the 24
    /// rounds that permute runs.
    /// </summary>
    public static ulong[] RoundConstants = { // Round Constants.
	    0x0000000000000001,0x0000000000008082,0x800000000000808A,0x8000000080008000,
	    0x000000000000808B,0x0000000080000001, 0x8000000080008081,0x8000000000008009,
	    0x000000000000008A, 0x0000000000000088, 0x0000000080008009,0x000000008000000A,
	    0x000000008000808B,0x800000000000008B, 0x8000000000008089,0x8000000000008003,
	    0x8000000000008002,0x8000000000000080, 0x000000000000800A, 0x800000008000000A,
	    0x8000000080008081,0x8000000000008080, 0x0000000080000001, 0x8000000080008008 };

    /// <summary>
    /// Rho rotation amounts, indexed like the lanes, so lanes[j][i] is rotated by
    /// RotationOffsets[j][i].
    /// </summary>
    public static ulong[][] RotationOffsets = {new ulong[] { 0, 36, 3, 41, 18 },
    new ulong[] {1, 44, 10, 45, 2 },new ulong[] {62, 6, 43, 15, 61},new ulong[] {28, 55, 25, 21, 56},new ulong[] {27, 20, 39, 8, 14}};
  }

  /// <summary>
  /// Sets a 224-bit digest, giving a rate of (1600 - 448) / 8 = 144 bytes; Initialize runs again so
  /// hashing starts from a fresh state.
  /// </summary>
  internal sealed class Keccak224 : KeccakBase
  {
    /// Methods ///
    public Keccak224()
    {
      HashSizeValue = 224;

      rateBytes = (1600 - (2 * HashSizeValue)) / 8;

      Initialize();
    }

    /// <summary>
    /// Overrides Clone so the copy keeps the Keccak224 type.
    /// </summary>
    public override object Clone()
    {
      Keccak224 target = new Keccak224();
      this.CopyStateTo(target);

      return target;
    }
  }

  /// <summary>
  /// Sets a 256-bit digest, so rateBytes is (1600 - 512) / 8 = 136.
  /// </summary>
  internal sealed class Keccak256 : KeccakBase
  {
    /// Methods ///
    public Keccak256()
    {
      HashSizeValue = 256;

      rateBytes = (1600 - (2 * HashSizeValue)) / 8;

      Initialize();
    }

    public override object Clone()
    {
      Keccak256 target = new Keccak256();
      this.CopyStateTo(target);

      return target;
    }
  }

  /// <summary>
  /// Sets a 384-bit digest, so rateBytes is (1600 - 768) / 8 = 104.
  /// </summary>
  internal sealed class Keccak384 : KeccakBase
  {
    /// Methods ///
    public Keccak384()
    {
      HashSizeValue = 384;

      rateBytes = (1600 - (2 * HashSizeValue)) / 8;

      Initialize();
    }

    public override object Clone()
    {
      Keccak384 target = new Keccak384();
      this.CopyStateTo(target);

      return target;
    }
  }

  /// <summary>
  /// Reuses the Sha512Hasher compression with its own starting hash words and a 224-bit
  /// HashSizeValue.
  /// </summary>
  internal sealed class Sha512Trunc224 : Sha512Hasher
  {
    /// Methods ///
    public Sha512Trunc224()
    {
      HashSizeValue = 224;

      Initialize();
    }

    public override object CloneHasher()
    {
      Sha512Trunc224 target = new Sha512Trunc224();
      this.CopyStateTo(target);

      return target;
    }

    /// <summary>
    /// The words are assigned after base.Initialize so they replace whatever that call leaves in
    /// hashState.
    /// </summary>
    public override void Initialize()
    {
      base.Initialize();
      hashState[0] = 10105294471447203234ul;
      hashState[1] = 8350123849800275158ul;
      hashState[2] = 2160240930085379202ul;
      hashState[3] = 7466358040605728719ul;
      hashState[4] = 1111592415079452072ul;
      hashState[5] = 8638871050018654530ul;
      hashState[6] = 4583966954114332360ul;
      hashState[7] = 1230299281376055969ul;
    }
  }

  /// <summary>
  /// Same structure as Sha512Trunc224 but with a 256-bit HashSizeValue and a different set of
  /// starting words.
  /// </summary>
  internal sealed class Sha512Trunc256 : Sha512Hasher
  {
    public Sha512Trunc256()
    {
      HashSizeValue = 256;

      Initialize();
    }

    public override object CloneHasher()
    {
      Sha512Trunc256 target = new Sha512Trunc256();
      this.CopyStateTo(target);

      return target;
    }

    /// <summary>
    /// Assigned after base.Initialize so these starting words take effect.
    /// </summary>
    public override void Initialize()
    {
      base.Initialize();
      hashState[0] = 2463787394917988140ul;
      hashState[1] = 11481187982095705282ul;
      hashState[2] = 2563595384472711505ul;
      hashState[3] = 10824532655140301501ul;
      hashState[4] = 10819967247969091555ul;
      hashState[5] = 13717434660681038226ul;
      hashState[6] = 3098927326965381290ul;
      hashState[7] = 1060366662362279074ul;
    }
  }

  /// <summary>
  /// Extendable-output variant: HashSizeValue sets the output length in bits, which may exceed one
  /// rate block, and HashFinal permutes again for each additional block.
  /// </summary>
  internal class ShakeBase : KeccakBase
  {
    protected int securityStrength = 256;

    public ShakeBase()
    {
      HashSizeValue = 512;
      // Runs after the KeccakBase constructor has already called Initialize, so only the size and
      // rate change here; the 200-byte buffer still fits a 136- or 168-byte rate.
      rateBytes = 136;
    }

    /// <summary>
    /// Takes bits, not bytes, because HashFinal produces length / 8 bytes; a value not divisible by
    /// 8 loses its remainder.
    /// </summary>
    public void SetOutputLength(int length)
    {
      HashSizeValue = length;
    }

    /// <summary>
    /// Absorbs the padded block once, then alternates between reading up to rateBytes of lanes and
    /// absorbing an all-zero block. Example with rateBytes 136 and 400 output bytes: three passes
    /// yield 136, 136 and 128 bytes.
    /// </summary>
    protected override byte[] HashFinal()
    {
      // add the output suffix to the end of the message and pad it with 10*1
      byte[] padded = pad(buffer, bufferLength);

      // produce the final hash value - little endian conversion
      HashValue = new byte[HashSizeValue / 8];

      int j = 0;
      while (j < HashSizeValue / 8)
      {
        Absorb(padded, rateBytes);

        for (int i = 0; i < 5; i++)
        {
          for (int q = 0; q < 5; q++)
          {
            if ((5 * i + q) < (rateBytes / 8))
            {
              ulong lane = state[q][i];

              for (int l = 0; (l < 8) && j < HashSizeValue / 8; l++)
              {
                HashValue[j++] = (byte)lane;
                lane = lane >> 8; // shr 8
              }
            }
          }
        }

        // Absorbing zeros leaves the lanes unchanged before permute, so each later pass only
        // permutes the state.
        padded = new byte[rateBytes]; // reset.
      }

      return HashValue;
    }

    // padding the message with 10*1, and add the output suffix to the end.
    private byte[] pad(byte[] message, int length)
    {
      // Sized like the base pad, so the result is one block because bufferLength is below
      // rateBytes. The 0x80 is XORed in, so when length is rateBytes - 1 the last byte becomes
      // 0x1F ^ 0x80 = 0x9F and the suffix is kept.
      int size = length + (rateBytes - (length % rateBytes));
      byte[] paddedOutput = new byte[size];

      Array.Copy(message, 0, paddedOutput, 0, length);

      paddedOutput[length] = 0x1F;

      paddedOutput[size - 1] ^= (byte)(0x80); // last part of pattern

      return paddedOutput;
    }
  }

  /// <summary>
  /// Uses a 168-byte rate with a default 256-bit output.
  /// </summary>
  internal sealed class Shake128 : ShakeBase
  {
    public Shake128()
    {
      HashSizeValue = 256;
      rateBytes = 168;
      securityStrength = 128;
    }
  }

  /// <summary>
  /// Uses a 136-byte rate with a default 512-bit output.
  /// </summary>
  internal sealed class Shake256 : ShakeBase
  {
    public Shake256()
    {
      HashSizeValue = 512;
      rateBytes = 136;
      securityStrength = 256;
    }
  }

  /// <summary>
  /// Walks the progression start, start + step and onward up to end in windows of at most 32768
  /// terms, marking terms divisible by a small prime so that NextCandidate returns only the
  /// survivors; a survivor may still have larger factors.
  /// </summary>
  internal sealed class PrimeSearch
  {
    BigNumber start;
    BigNumber end;
    BigNumber step;
    /// <summary>
    /// Next window position that NextCandidate examines.
    /// </summary>
    int index;

    /// <summary>
    /// Slot 0 holds 1, which the sieve skips because any step mod 1 is zero; later slots hold odd
    /// primes from 3 upward.
    /// </summary>
    int[] smallPrimes;
    /// <summary>
    /// excluded[k] is true when start + k * step has a small prime factor.
    /// </summary>
    bool[] excluded;

    /// <summary>
    /// smallPrimes has to be filled before initExcludedForms reads it, hence the call order.
    /// </summary>
    public PrimeSearch(BigNumber startValue, BigNumber endValue, BigNumber stepValue)
    {
      smallPrimes = new int[3511];

      start = startValue;
      end = endValue;
      step = stepValue;

      index = 0;

      initSmallPrimes();
      initExcludedForms();
    }

    /// <summary>
    /// Trial-divides odd numbers from 3 to 32719 by the primes already found, but only by indices 1
    /// to 53. That prefix reaches 251, which is past the square root of 32719 (about 181). Example:
    /// 9 is rejected by 3, and 7 passes because only 3 is tested.
    /// </summary>
    void initSmallPrimes()
    {
      int count = 1;
      int idx = 0;
      int divisorsIdx = 0;

      smallPrimes[idx++] = 1;

      for (int potentialPrime = 3; potentialPrime <= 32719; potentialPrime += 2)
      {
        for (divisorsIdx = 1; divisorsIdx < count; divisorsIdx++)
        {
          if (potentialPrime % smallPrimes[divisorsIdx] == 0)
            break;
        }

        if (divisorsIdx == count)
        {
          smallPrimes[idx] = potentialPrime;
          // count caps the divisor range at 54; because the loop tests indices 1 to count - 1,
          // both 3 and 5 are stored without any division.
          count = (54 < idx) ? 54 : idx;
          idx++;
        }
      }
    }

    /// <summary>
    /// Returns the first unmarked term at or after index and moves index past it. When the window
    /// has no unmarked term left, it shifts start by one window length, returns null if start is
    /// now past end, rebuilds the marks and tries again.
    /// </summary>
    public BigNumber NextCandidate()
    {
      int candidate = index;

      while (candidate < excluded.Length)
      {
        if (!excluded[candidate])
        {
          index = candidate;
          break;
        }
        candidate++;
      }
      // Reached only when the scan ran off the window; a found term leaves candidate below
      // excluded.Length through the break.
      if (candidate == excluded.Length)
      {
        start = start.Add(step.Multiply(BigNumber.ValueOf(excluded.Length)));
        if (start.CompareTo(end) > 0)
        {
          return null;
        }
        index = 0;
        initExcludedForms();
        return NextCandidate();
      }

      index++;
      // index was already moved past the chosen term, hence index - 1.
      return start.Add(step.Multiply(BigNumber.ValueOf(index - 1)));
    }

    /// <summary>
    /// The window holds floor((end - start) / step) + 1 terms, capped at 32768; e.g. start 10, step
    /// 3 and end 40 give 11 terms, 10 to 40. A zero step throws before any division.
    /// </summary>
    void initExcludedForms()
    {
      int i;
      BigNumber stepModPrime;

      if (step.Equals(BigNumber.Zero))
        throw new System.Security.Cryptography.CryptographicException("m_Step should not be ZERO.");

      i = end.Subtract(start).Divide(step).Add(BigNumber.One).ToInt32();

      if (i < 32768)
        excluded = new bool[i];
      else
        excluded = new bool[32768];

      for (int idx = 0; idx < smallPrimes.Length; idx++)
      {
        stepModPrime = step.Mod(BigNumber.ValueOf(smallPrimes[idx]));
        initExcludedForm(excluded, smallPrimes[idx], start, step, stepModPrime.ToInt32());
      }
    }

    /// <summary>
    /// Marks every q-th term, starting at the first k where start + k * step is divisible by q,
    /// found as (q - start mod q) * inverse(step) mod q. Example: start 10, step 3, q 7 gives 10
    /// mod 7 = 3, inverse 5, (7 - 3) * 5 % 7 = 6, and 10 + 6 * 3 = 28. When q divides step the
    /// prime is skipped.
    /// </summary>
    void initExcludedForm(bool[] flags, int q, BigNumber A, BigNumber B, int stepMod)
    {
      if (stepMod > 0)
      {
        BigNumber rm = A.Remainder(BigNumber.ValueOf(q));
        int first = (q - rm.ToInt32()) * modInverse(stepMod, q) % q;

        // When start fits in 32 bits and the first multiple is q itself, that term is prime, so
        // marking starts one period later.
        if ((A.BitLength() + 31) / 32 <= 1 && (A.Add(B.Multiply(BigNumber.ValueOf(first))).ToInt32() == q))
        {
          first += q;
        }

        for (; first < excluded.Length; first += q)
        {
          flags[first] = true;
        }
      }
    }

    /// <summary>
    /// Extended Euclid that keeps only the coefficient of a; a and m must be coprime, which holds
    /// here since m is a prime not dividing a. Example modInverse(3, 7): quotients 2 and 3 leave t
    /// = -2, adjusted to 5, and 3 * 5 = 15 = 2 * 7 + 1.
    /// </summary>
    private static int modInverse(int a, int m)
    {
      int t = 0, newT = 1, r = m, newR = a;
      while (newR != 0)
      {
        int qt = r / newR;
        int tmp = t - qt * newT;
        t = newT;
        newT = tmp;
        tmp = r - qt * newR;
        r = newR;
        newR = tmp;
      }
      if (t < 0)
        t += m;
      return t;
    }
  }
}
namespace Asn1Codec
{
  /// <summary>
  /// Implements the XTEA algorithm.
  /// </summary>
  internal class XteaManaged : CipherBase
  {
    /// <summary>
    /// Defaults to a 128-bit key, 64-bit block, CBC without padding and 64 rounds; rounds is handed
    /// to each transform and counts full cycles of EncryptBlock and DecryptBlock.
    /// </summary>
    public XteaManaged()
    {
      LegalKeySizesValue = new KeySizes[] {
				new KeySizes(128, 128, 0)
			};
      LegalBlockSizesValue = new KeySizes[] {
				new KeySizes(64, 64, 0)
			};
      rounds = 64;
      BlockSizeValue = 64;
      FeedbackSizeValue = 64;
      KeySizeValue = 128;

      ModeValue = System.Security.Cryptography.CipherMode.CBC;
      PaddingValue = System.Security.Cryptography.PaddingMode.None;

    }

    /// <summary>
    /// Draws KeySizeValue / 8 = 16 random bytes and passes them to SetKey.
    /// </summary>
    public override void GenerateKey()
    {
      SetKey(CryptoUtil.GenerateRandomBytes(this.KeySizeValue / 8));
    }

    public override void GenerateIV()
    {
      SetIV(CryptoUtil.GenerateRandomBytes(this.BlockSizeValue / 8));
    }

    /// <summary>
    /// Passes the current mode, padding, round count and feedback size to the new transform.
    /// </summary>
    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new XteaDecryptor(rgbKey, rgbIV, base.ModeValue, base.PaddingValue, rounds, FeedbackSizeValue);
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new XteaEncryptor(rgbKey, rgbIV, base.ModeValue, base.PaddingValue, rounds, FeedbackSizeValue);
    }

    /// <summary>
    /// The initializer runs before the constructor body, which then sets the value to 64.
    /// </summary>
    private int rounds = 0; /// Rounds.
  }

  internal sealed class XteaEncryptor : CipherModeBase
  {
    private uint[] key = new uint[4];
    private int rounds = 32;

    internal XteaEncryptor(byte[] rgbKey, byte[] rgbIV, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int rounds, int fbksize)
      : base(rgbIV, 8, 8, mode, padding, fbksize)
    {
      // The key is split into four words once here; each ProcessBlock call then encrypts the block
      // buffer in place.
      XteaCore.LoadKey(rgbKey, this.key);
      this.rounds = rounds;
      canReuseTransform = true;
      canTransformMultipleBlocks = true;
    }

    protected override void ProcessBlock()
    {
      XteaCore.EncryptBlock(this.block, this.key, this.rounds);
    }
  }

  internal sealed class XteaDecryptor : DecryptModeBase
  {
    private uint[] key = new uint[4];
    private int rounds = 32;

    internal XteaDecryptor(byte[] rgbKey, byte[] rgbIV, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int rounds, int fbksize)
      : base(rgbIV, 8, 8, mode, padding, fbksize)
    {
      XteaCore.LoadKey(rgbKey, this.key);
      this.rounds = rounds;
      canReuseTransform = true;
      canTransformMultipleBlocks = true;
    }

    /// <summary>
    /// CFB and OFB produce their keystream by encrypting feedback, so decryption in those modes
    /// still calls EncryptBlock; other modes invert the block with DecryptBlock.
    /// </summary>
    protected override void ProcessBlock()
    {
      if (this.cipherMode == CipherMode.CFB || this.cipherMode == CipherMode.OFB)
        XteaCore.EncryptBlock(this.block, key, this.rounds);
      else
        XteaCore.DecryptBlock(this.block, key, this.rounds);
    }
  }

  /// <summary>
  /// Static block routines on two big-endian 32-bit halves; each of the rounds iterations updates
  /// both y and z.
  /// </summary>
  internal sealed class XteaCore : XteaManaged
  {
    private const uint delta = 0x9e3779b9;
    /// <summary>
    /// Equals delta * 32 reduced mod 2^32: 0x9E3779B9 shifted left by 5 is 0x13C6EF3720, whose low
    /// 32 bits are 0xC6EF3720.
    /// </summary>
    private const uint initsum = 0xC6EF3720;

    private static uint CONVERT4(byte[] data, int offset)
    {
      // Reads a big-endian 32-bit word.
      return (uint)(data[offset] & 0xFF) << 24 | (uint)(data[offset + 1] & 0xFF) << 16 | (uint)(data[offset + 2] & 0xFF) << 8 | (uint)(data[offset + 3] & 0xFF);
    }

    private static void ToBytes(uint value, byte[] result, int offset)
    {
      // Convert 4 byte value to byte array.
      result[offset] = (byte)(value >> 24);
      result[offset + 1] = (byte)(value >> 16);
      result[offset + 2] = (byte)(value >> 8);
      result[offset + 3] = (byte)value;
    }

    /// <summary>
    /// Reads 16 key bytes as four big-endian words; a shorter key makes CONVERT4 index past the end
    /// and throw.
    /// </summary>
    internal static void LoadKey(byte[] key, uint[] kss)
    {
      for (int i = 0; i < 4; i++)
      {
        kss[i] = XteaCore.CONVERT4(key, i * 4);
      }
    }

    /// <summary>
    /// sum advances by delta between the y and z updates, and uint arithmetic wraps mod 2^32; y
    /// picks its key word from the low two bits of sum, z from bits 11 and 12.
    /// </summary>
    internal static void EncryptBlock(byte[] block, uint[] key, int rounds)
    {
      uint sum = 0;

      uint y = CONVERT4(block, 0);
      uint z = CONVERT4(block, 4);

      for (int i = 0; i < rounds; i++)
      {
        y += (((z << 4) ^ (z >> 5)) + z) ^ (sum + key[sum & 3]);
        sum += delta;
        z += (((y << 4) ^ (y >> 5)) + y) ^ (sum + key[(sum >> 11) & 3]);
      }

      XteaCore.ToBytes(y, block, 0);
      XteaCore.ToBytes(z, block, 4);
    }

    /// <summary>
    /// Starts sum where encryption ended, delta * rounds mod 2^32, and undoes the steps in reverse
    /// order: z first, then sum, then y. The 32-round branch yields the same value as the
    /// multiplication.
    /// </summary>
    internal static void DecryptBlock(byte[] block, uint[] key, int rounds)
    {
      uint sum;

      if (rounds == 32)
      {
        // 0xC6EF3720 is used when rounds is 32.
        sum = XteaCore.initsum;
      }
      else
        sum = delta * (uint)rounds;

      uint y = XteaCore.CONVERT4(block, 0);
      uint z = XteaCore.CONVERT4(block, 4);

      for (int i = 0; i < rounds; i++)
      {
        z -= (((y << 4) ^ (y >> 5)) + y) ^ (sum + key[(sum >> 11) & 3]);
        sum -= delta;
        y -= (((z << 4) ^ (z >> 5)) + z) ^ (sum + key[sum & 3]);
      }

      XteaCore.ToBytes(y, block, 0);
      XteaCore.ToBytes(z, block, 4);
    }
  }
}
namespace Asn1Codec
{
  /// <summary>
  /// Static PRF and key-derivation helpers built on HMAC; Hash_p_Sha256 is the shared expansion
  /// loop and works with any KeyedHashAlgorithm, not only SHA-256.
  /// </summary>
  internal sealed class TlsPrf
  {
    /// <summary>
    /// Uses input as the HMAC key and key as the expansion seed, in that order.
    /// </summary>
    public static byte[] PrfSha256(byte[] input, byte[] key, int output_len)
    {
      KeyedHashAlgorithm kha = CryptoUtil.CreateKeyedHashAlgorithm("hmacsha256");
      CryptoUtil.SetHmacKey(kha, input);
      return Hash_p_Sha256(kha, key, output_len);
    }

    /// <summary>
    /// Same as PrfSha256 but with HMAC-SHA384, so each iteration yields 48 bytes instead of 32.
    /// </summary>
    public static byte[] PrfSha384(byte[] input, byte[] key, int output_len)
    {
      KeyedHashAlgorithm kha = CryptoUtil.CreateKeyedHashAlgorithm("hmacsha384");
      CryptoUtil.SetHmacKey(kha, input);
      return Hash_p_Sha256(kha, key, output_len);
    }

    // TLS prf
    public static byte[] PrfTls10(byte[] secret, byte[] input, int output_len)
    {
      // Splits the secret into two halves of ceil(size / 2) bytes that share the middle byte when
      // size is odd; e.g. size 5 gives bytes 0-2 and 2-4. Each half keys its own HMAC over the
      // same seed, and the two streams are XORed together.
      int size = secret.Length;
      int count = (int)System.Math.Ceiling(size / 2.0);

      byte[] firstHalf = new byte[count];
      byte[] secondHalf = new byte[count];

      Array.Copy(secret, 0, firstHalf, 0, count);
      Array.Copy(secret, size - count, secondHalf, 0, count);

      HmacBase md5 = new TlsHmacMd5(firstHalf);
      HmacBase sha1 = new HmacSHA1(secondHalf);

      byte[] md5_output = Hash_p_Sha256(md5, input, output_len);
      byte[] sha1_output = Hash_p_Sha256(sha1, input, output_len);

      // Both streams are exactly output_len long, so the XOR covers every byte.
      byte[] output = new byte[md5_output.Length];

      for (int i = 0; i < output.Length; i++)
      {
        output[i] = (byte)(md5_output[i] ^ sha1_output[i]);
      }

      return output;
    }

    /// <summary>
    /// Round n hashes n copies of a letter starting at 'A' ('A', 'BB', 'CCC', ...) followed by the
    /// secret and seed through SHA-1, then hashes the secret and that digest through MD5 and
    /// appends the result. Example: 48 output bytes with 16-byte MD5 digests take three rounds.
    /// </summary>
    public static byte[] DeriveKeyPkcs12(byte[] secret, byte[] seed, int secret_output_length)
    {
      HashAlgorithm md5 = CryptoUtil.CreateHmacAlgorithm("MD5");
      HashAlgorithm sha1 = CryptoUtil.CreateHmacAlgorithm("SHA1");

      byte x_value = (byte)'A';
      byte[] output = new byte[secret_output_length];
      byte[] x_array = new byte[100];

      int transform_length = 1;
      int bytes_to_go = output.Length;
      int init_index = 0;

      while (bytes_to_go > 0)
      {
        for (int i = 0; i < transform_length; i++)
          x_array[i] = x_value;

        // Each round reinitializes both hashes so no state carries over from the previous round.
        sha1.Initialize();
        sha1.TransformBlock(x_array, 0, transform_length, x_array, 0);
        sha1.TransformBlock(secret, 0, secret.Length, secret, 0);
        sha1.TransformFinalBlock(seed, 0, seed.Length);
        byte[] sha1_hash = CryptoUtil.GetHashValue(sha1);

        md5.Initialize();
        md5.TransformBlock(secret, 0, secret.Length, secret, 0);
        md5.TransformFinalBlock(sha1_hash, 0, sha1_hash.Length);
        byte[] md5_hash = CryptoUtil.GetHashValue(md5);

        // The last round copies only the bytes still needed; bytes_to_go may then drop below zero,
        // which ends the loop.
        int copy_length = Math.Min(md5_hash.Length, bytes_to_go);
        Array.Copy(md5_hash, 0, output, init_index, copy_length);

        bytes_to_go -= md5_hash.Length;
        init_index += md5_hash.Length;
        transform_length += 1;

        x_value++;
      }

      return output;
    }

    /// <summary>
    /// Computes A(i) = HMAC(A(i-1)) starting from A(0) = seed, and appends HMAC(A(i) || seed) until
    /// kha_output_len bytes are written. Example: 48 bytes with HMAC-SHA256 take two iterations,
    /// copying 32 and then 16 bytes.
    /// </summary>
    private static byte[] Hash_p_Sha256(KeyedHashAlgorithm kha, byte[] input_secret, int kha_output_len)
    {
      byte[] output = new byte[kha_output_len];
      byte[] sha256seed = input_secret;
      int kha_hash_length = kha.HashSize / 8;
      // The first hash-length bytes are overwritten with A(i) on every iteration, while the seed
      // tail stays fixed.
      byte[] inputbytes = new byte[kha_hash_length + input_secret.Length];
      // Copy input_secret (seed) onto end of inputbytes
      Array.Copy(input_secret, 0, inputbytes, kha_hash_length, input_secret.Length);

      int bytes_to_go = kha_output_len;
      int init_index = 0;
      while (bytes_to_go > 0)
      {
        byte[] sha256                 = (byte[])kha.ComputeHash(sha256seed).Clone();

        // Copy then onto inputbytes
        Array.Copy(sha256, 0, inputbytes, 0, sha256.Length);

        // Then Calculate sha256 A(i) + seed
        byte[] sha256hash             = (byte[])kha.ComputeHash(inputbytes).Clone();

        // Copy or get min length from sha256hash
        int copy_length = Math.Min(sha256hash.Length, bytes_to_go);

        // Now copy sha256hash onto output
        Array.Copy(sha256hash, 0, output, init_index, copy_length);

        init_index += copy_length;
        bytes_to_go -= copy_length;

        // The next A is the HMAC of this one.
        sha256seed = sha256;
      }

      return output;
    }
  }

  /// <summary>
  /// Keyed MD5 used for the first secret half in PrfTls10; the base receives the algorithm name and
  /// key, and CreateHashAlgorithm builds the inner hash through CryptoUtil.
  /// </summary>
  internal sealed class TlsHmacMd5 : HmacBase
  {
    // MD5
    public TlsHmacMd5(byte[] key)
        : base("MD5", key)
    {
    }

    protected override HashAlgorithm CreateHashAlgorithm(string transform)
    {
      return CryptoUtil.CreateHmacAlgorithm(transform);
    }
  }
}
namespace Asn1Codec
{
  /// <summary>
  /// Implements the Triple-DES algorithm.
  /// </summary>
  internal class TripleDesManaged : DesKeyCheck
  {
    /// <summary>
    /// Accepts 128- or 192-bit keys, meaning two or three 8-byte DES keys, defaulting to 128 bits
    /// with a 64-bit block.
    /// </summary>
    public TripleDesManaged()
    {
      LegalKeySizesValue = new KeySizes[] {
				new KeySizes(128, 192, 64)
			};
      KeySizeValue = 128;
      BlockSizeValue = 64;
      FeedbackSizeValue = 64;
    }

    /// <summary>
    /// Creates a symmetric decryptor object with the specified Key and IV.
    /// </summary>
    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new TripleDesDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
    }

    /// <summary>
    /// Creates a symmetric encryptor object with the specified Key and IV.
    /// </summary>
    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new TripleDesEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
    }

    /// <summary>
    /// After the base stores the key, parity is adjusted on each 8-byte DES key; a third key exists
    /// only for 24-byte input.
    /// </summary>
    public override void SetKey(byte[] key)
    {
      base.SetKey(key);
      DesKeyCheck.AdjustParity(KeyValue, 0);
      DesKeyCheck.AdjustParity(KeyValue, 8);
      if (KeyValue.Length == 24)
      {
        DesKeyCheck.AdjustParity(KeyValue, 16);
      }
    }
  }

  internal sealed class TripleDesEncryptor : CipherModeBase
  {
    private UInt32[] A1 = new UInt32[32];
    private UInt32[] A2 = new UInt32[32];
    private UInt32[] A3 = new UInt32[32];

    internal TripleDesEncryptor(byte[] rgbKey, byte[] rgbIV, CipherMode mode,
      PaddingMode padding, int fbksize)
      : base(rgbIV, 8, 8, mode, padding, fbksize)
    {
      // Each 8-byte key is expanded into a 32-word schedule once. With a 16-byte key, A3 reuses
      // A1, so the key order is K1, K2, K1.
      DesAlgorithm.ExpandKey(rgbKey, 0, A1);
      DesAlgorithm.ExpandKey(rgbKey, 8, A2);
      if (rgbKey.Length == 24)
      {
        A3 = new UInt32[32];
        DesAlgorithm.ExpandKey(rgbKey, 16, A3);
      }
      else
        A3 = A1;
      canReuseTransform = true;
      canTransformMultipleBlocks = true;
    }

    protected override void ProcessBlock()
    {
      DesCore.EncryptBlock(this.block, A1, A2, A3);
    }
  }

  internal sealed class TripleDesDecryptor : DecryptModeBase
  {
    private UInt32[] A1 = new UInt32[32];
    private UInt32[] A2 = new UInt32[32];
    private UInt32[] A3 = new UInt32[32];

    internal TripleDesDecryptor(byte[] rgbKey, byte[] rgbIV, CipherMode mode, PaddingMode padding, int fbksize)
      : base(rgbIV, 8, 8, mode, padding, fbksize)
    {
      DesAlgorithm.ExpandKey(rgbKey, 0, A1);
      DesAlgorithm.ExpandKey(rgbKey, 8, A2);
      if (rgbKey.Length == 24)
      {
        A3 = new UInt32[32];
        DesAlgorithm.ExpandKey(rgbKey, 16, A3);
      }
      else
        A3 = A1;
      canReuseTransform = true;
      canTransformMultipleBlocks = true;
    }

    /// <summary>
    /// As in XTEA, CFB and OFB only run the cipher forward, so they call EncryptBlock even when
    /// decrypting.
    /// </summary>
    protected override void ProcessBlock()
    {
      if (this.cipherMode == CipherMode.CFB || this.cipherMode == CipherMode.OFB)
        DesCore.EncryptBlock(this.block, A1, A2, A3);
      else
        DesCore.DecryptBlock(this.block, A1, A2, A3);
    }
  }

  internal sealed class DesCore : TripleDesManaged
  {
    /// <summary>
    /// Loads the 8-byte block as two little-endian words, then enciphers with the first schedule,
    /// deciphers with the second and enciphers with the third, and writes the words back in the
    /// same byte order.
    /// </summary>
    internal static void EncryptBlock(byte[] data, UInt32[] scheduleA, UInt32[] scheduleB, UInt32[] scheduleC)
    {
      UInt32[] ts = new UInt32[2];

      for (int i = 0, j = 0; i < 2; i++)
        ts[i] = (UInt32)((data[j++] & 0xff | data[j++] << 8 & 0xff00
          | data[j++] << 16 & 0xff0000) | (data[j++] << 24) & 0xff000000);

      DesAlgorithm.Encipher(ts, scheduleA);
      DesAlgorithm.Decipher(ts, scheduleB);
      DesAlgorithm.Encipher(ts, scheduleC);

      for (int i = 0, j = 0; i < 2; i++)
      {
        data[j++] = (byte)ts[i];
        data[j++] = (byte)(ts[i] >> 8);
        data[j++] = (byte)(ts[i] >> 16);
        data[j++] = (byte)(ts[i] >> 24);
      }
    }

    /// <summary>
    /// Inverts EncryptBlock by applying the schedules in reverse order with the opposite direction
    /// at each step.
    /// </summary>
    internal static void DecryptBlock(byte[] data, UInt32[] scheduleA, UInt32[] scheduleB, UInt32[] scheduleC)
    {
      UInt32[] ts = new UInt32[2];
      int i;
      int j;

      for (i = 0, j = 0; i < 2; i++)
        ts[i] = (UInt32)((data[j++] & 0xff | data[j++] << 8 & 0xff00
          | data[j++] << 16 & 0xff0000) | (data[j++] << 24) & 0xff000000);

      DesAlgorithm.Decipher(ts, scheduleC);
      DesAlgorithm.Encipher(ts, scheduleB);
      DesAlgorithm.Decipher(ts, scheduleA);

      for (i = 0, j = 0; i < 2; i++)
      {
        data[j++] = (byte)ts[i];
        data[j++] = (byte)(ts[i] >> 8);
        data[j++] = (byte)(ts[i] >> 16);
        data[j++] = (byte)(ts[i] >> 24);
      }
    }
  }
}
namespace Asn1Codec
{
  /// <summary>
  /// Implements a 128-bit block cipher.
  /// </summary>
  internal class Block128Managed : CipherBase
  {
    /// <summary>
    /// Allows keys from 128 to 256 bits in 8-bit steps with a fixed 128-bit block, defaulting to a
    /// 256-bit key, CBC and no padding.
    /// </summary>
    public Block128Managed()
    {
      LegalKeySizesValue = new KeySizes[] {
				new KeySizes(128, 256, 8)
			};
      LegalBlockSizesValue = new KeySizes[] {
				new KeySizes(128, 128, 0)
			};
      BlockSizeValue = 128;
      FeedbackSizeValue = 128;
      KeySizeValue = 256;

      ModeValue = System.Security.Cryptography.CipherMode.CBC;
      PaddingValue = System.Security.Cryptography.PaddingMode.None;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new Block128Decryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new Block128Encryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
    }

    public override void GenerateKey()
    {
      SetKey(CryptoUtil.GenerateRandomBytes(KeySizeValue / 8));
    }

    public override void GenerateIV()
    {
      SetIV(CryptoUtil.GenerateRandomBytes(BlockSizeValue / 8));
    }

    public override void SetKey(byte[] key)
    {
      base.SetKey(key);
    }
  }

  internal sealed class Block128Encryptor : CipherModeBase
  {
    private uint[] subKeys = new uint[40];
    private uint[] sBoxes = new uint[1024];

    internal Block128Encryptor(byte[] rgbKey, byte[] rgbIV, CipherMode mode, PaddingMode padding, int fbksize)
      : base(rgbIV, 16, 16, mode, padding, fbksize)
    {
      // Expands the key once into 40 subkey words and 1024 table words kept per transform; each
      // ProcessBlock then encrypts the 16-byte block in place.
      TwofishAlgorithm.ExpandKey(rgbKey, subKeys, sBoxes);
      canReuseTransform = true;
      canTransformMultipleBlocks = true;
    }

    protected override void ProcessBlock()
    {
      TwofishAlgorithm.EncryptBlock(this.block, subKeys, sBoxes);
    }
  }

  internal sealed class Block128Decryptor : DecryptModeBase
  {
    private uint[] subKeys = new uint[40];
    private uint[] sBoxes = new uint[1024];

    internal Block128Decryptor(byte[] rgbKey, byte[] rgbIV, CipherMode mode, PaddingMode padding, int fbksize)
      : base(rgbIV, 16, 16, mode, padding, fbksize)
    {
      TwofishAlgorithm.ExpandKey(rgbKey, subKeys, sBoxes);
      canReuseTransform = true;
      canTransformMultipleBlocks = true;
    }

    /// <summary>
    /// CFB and OFB need only the forward cipher, so they use EncryptBlock here; other modes
    /// decrypt.
    /// </summary>
    protected override void ProcessBlock()
    {
      if (this.cipherMode == CipherMode.CFB || this.cipherMode == CipherMode.OFB)
        TwofishAlgorithm.EncryptBlock(this.block, subKeys, sBoxes);
      else
        TwofishAlgorithm.DecryptBlock(this.block, subKeys, sBoxes);
    }
  }
}
