/*
 * Elliptic-curve style point arithmetic and the multi-word integer routines beneath it, working on
 * 32-bit limbs stored least significant first. ComputeSharedSecret checks its 56-byte inputs. For
 * one fixed public-key pattern it clamps the private key, parses it into 14 limbs and sums entries
 * of a precomputed CodeTables table bit by bit; any other public key goes to E. Two more scalar
 * drivers exist: a signed 5-bit window over a 16-entry table built from the input point, and a
 * comb over CodeTables.CodeMatrix. Both first rewrite the scalar with ReduceScalarBits. The
 * Default wrappers and table-driven drivers call CodeTables initializers before reading the shared
 * static tables.
 */
namespace Asn1Codec
{
    using System;
    using System.Security.Cryptography;

    internal sealed partial class CurveMath
    {
        /// <summary>
        /// Writes a 56-byte result into output. The table path runs ApplyScalarBits on the clamped
        /// key and then derives the result from Slot1 and Slot0 of the accumulated point only:
        /// Slot0 goes through eo, is combined by F with the eS value of Slot1, and ex serializes
        /// that.
        /// </summary>
        public static void ComputeSharedSecret(byte[] privateKey, byte[] publicKey, byte[] output)
        {
            WordBlock5 point = new WordBlock5();
            Words16 numerator = new Words16();
            Words16 denominator = new Words16();
            Words16 inverse = new Words16();
            // All three arrays must be exactly 56 bytes; any other length, including a 57-byte
            // output buffer, throws before any work is done.
            if (!(privateKey.Length == 56 && publicKey.Length == 56 && output.Length == 56))
                throw new CryptographicException(rt);
            // The table path is taken only when byte 0 is 5 and bytes 1 to 55 are all zero. ORing
            // every byte into rest visits the whole key with no early exit. For example {5, 0,
            // ..., 0} uses the table, while {5, 1, 0, ...} or {6, 0, ...} goes to E.
            bool isBasePoint = false;
            if (publicKey[0] == 5)
            {
                byte rest = 0;
                for (int index = 1; index <= 55; index++)
                    rest |= publicKey[index];
                isBasePoint = rest == 0;
            }
            if (isBasePoint)
            {
                byte[] scalarBytes = new byte[56];
                uint[] scalar = new uint[14];
                // Clamping works on a copy, so the caller's privateKey is unchanged. Byte 0 loses
                // its two low bits and byte 55 gains its top bit: a first byte 0xFF becomes 0xFC,
                // and a last byte 0x01 becomes 0x81.
                Array.Copy(privateKey, 0, scalarBytes, 0, scalarBytes.Length);
                scalarBytes[0] = (byte)(scalarBytes[0] & 252);
                scalarBytes[55] = (byte)(scalarBytes[55] | 128);
                // ParseLimbs packs bytes little-endian, four per limb, so byte 0 lands in the low
                // bits of scalar[0] and byte 55 in the high bits of scalar[13]; its mask return
                // value is not used here.
                ParseLimbsDefault(ref scalar, scalarBytes);
                ApplyScalarBits(point, scalar);
                eS(ref numerator, point.Slot1);
                eS(ref denominator, point.Slot0);
                eo(ref inverse, denominator);
                F(ref denominator, numerator, inverse);
                ex(output, denominator);
            }
            else
            {
                // Every other public key is handed to E together with the caller's original,
                // unclamped private key array.
                E(privateKey, publicKey, output);
            }
        }

        public static void AssignExtendedPoint(ref WordBlock5 target, WordBlock5 source)
        {
            h(ref target.Slot0, source.Slot0);
            h(ref target.Slot1, source.Slot1);
            h(ref target.Slot2, source.Slot2);
            h(ref target.Slot3, source.Slot3);
            h(ref target.Slot4, source.Slot4);
        }

        public static void AssignProjectivePoint(ref WordRow target, WordRow source)
        {
            h(ref target.Lane0, source.Lane0);
            h(ref target.Lane1, source.Lane1);
            h(ref target.Lane2, source.Lane2);
            h(ref target.Lane3, source.Lane3);
            h(ref target.Lane4, source.Lane4);
        }

        public static void AssignPrecomputedPoint(ref WordTriple target, WordTriple source)
        {
            h(ref target.Low, source.Low);
            h(ref target.High, source.High);
            h(ref target.Mask, source.Mask);
        }

        public static void AssignTablePoint(ref WordGroup target, WordGroup source)
        {
            AssignPrecomputedPoint(ref target.Matrix, source.Matrix);
            h(ref target.Carry, source.Carry);
        }

        public static void ClearExtendedPoint(WordBlock5 point)
        {
            Y(point.Slot0);
            h(point.Slot1);
            h(point.Slot2);
            Y(point.Slot3);
            Y(point.Slot4);
        }

        public static void ClearPrecomputedPoint(WordTriple point)
        {
            Y(point.Low);
            Y(point.High);
            Y(point.Mask);
        }

        public static void ClearTablePoint(WordGroup point)
        {
            ClearPrecomputedPoint(point.Matrix);
            Y(point.Carry);
        }

        /// <summary>
        /// Slot3 and Slot4 receive second copies of Primary and Secondary, and Slot2 is reset by
        /// the one-argument h. DecodePoint, MixPrecomputedPoint and ConvertToCached leave the same
        /// tail layout.
        /// </summary>
        public static void AssignFromEncodedPoint(ref WordBlock5 target, WordPair source)
        {
            h(ref target.Slot0, source.Primary);
            h(ref target.Slot1, source.Secondary);
            h(target.Slot2);
            h(ref target.Slot3, source.Primary);
            h(ref target.Slot4, source.Secondary);
        }

        /// <summary>
        /// Output needs at least 57 bytes. eo runs once on Slot2, and its result scales both Slot0
        /// and Slot1 through F. ex writes the Slot1-derived value, and byte 56 is then overwritten
        /// by a flag taken from the Slot0-derived value.
        /// </summary>
        public static void EncodePoint(byte[] output, WordBlock5 point)
        {
            Words16 affineX = new Words16();
            Words16 affineY = new Words16();
            Words16 inverseZ = new Words16();
            if (output.Length < 57)
                throw new CryptographicException(rt);
            eo(ref inverseZ, point.Slot2);
            F(ref affineX, point.Slot0, inverseZ);
            F(ref affineY, point.Slot1, inverseZ);
            ex(output, affineY);
            // The one-argument F result is moved into bit 7 and masked to a byte, so whatever ex
            // put in byte 56 is replaced. For example, a result of 1 gives 0x80 and a result of 0
            // gives 0x00. DecodePoint reads this bit back.
            output[56] = (byte)(F(affineX) << 7 & 255);
        }

        /// <summary>
        /// Returns false only when ey rejects the bytes, and by then point.Slot1 may already have
        /// been written; point is not restored. The other slots are rebuilt from Slot1 alone, with
        /// Slot3 and Slot4 serving as scratch until the final copies.
        /// </summary>
        public static bool DecodePoint(ref WordBlock5 point, byte[] encoded)
        {
            if (encoded.Length < 57)
                throw new CryptographicException(rt);
            if (!ey(ref point.Slot1, encoded))
                return false;
            eS(ref point.Slot3, point.Slot1);
            W(ref point.Slot4, point.Slot3, 39081ul);
            z(ref point.Slot4, 1u);
            ee(ref point.Slot4, point.Slot4);
            ei(ref point.Slot3, 1u);
            eo(ref point.Slot4, point.Slot4);
            F(ref point.Slot2, point.Slot3, point.Slot4);
            eR(ref point.Slot3, point.Slot2);
            F(ref point.Slot0, point.Slot2, point.Slot3);
            // Only bit 7 of byte 56 is read here, matching what EncodePoint writes. When that bit
            // differs from the one-argument F of Slot0, ee replaces Slot0 in place. For example,
            // byte 0x80 with F returning 0 triggers the ee step, while byte 0x7F with F returning
            // 0 does not.
            if (F(point.Slot0) != (encoded[56] & 255) >> 7)
                ee(ref point.Slot0, point.Slot0);
            h(point.Slot2);
            h(ref point.Slot3, point.Slot0);
            h(ref point.Slot4, point.Slot1);
            return true;
        }

        /// <summary>
        /// Each of Lane0, Lane1, Lane3 and Lane4 is consumed into temp or product before that lane
        /// is overwritten. Lane2 is read just before its own write at the end. Reordering the steps
        /// would feed already-replaced lanes into later steps; entry is only read.
        /// </summary>
        public static void AddPrecomputedPoint(ref WordRow point, WordTriple entry)
        {
            Words16 product = new Words16();
            Words16 temp = new Words16();
            o(ref temp, point.Lane1, point.Lane0);
            F(ref product, entry.Low, temp);
            v(ref temp, point.Lane0, point.Lane1);
            F(ref point.Lane1, entry.High, temp);
            F(ref temp, point.Lane4, point.Lane3);
            F(ref point.Lane0, entry.Mask, temp);
            v(ref point.Lane4, product, point.Lane1);
            o(ref point.Lane3, point.Lane1, product);
            o(ref point.Lane1, point.Lane2, point.Lane0);
            v(ref product, point.Lane0, point.Lane2);
            F(ref point.Lane2, product, point.Lane1);
            F(ref point.Lane0, point.Lane1, point.Lane3);
            F(ref point.Lane1, product, point.Lane4);
        }

        /// <summary>
        /// Mirrors AddPrecomputedPoint with two changes: entry.High and entry.Low trade places in
        /// the first two F steps, and the v and o roles on Lane0 and Lane2 are swapped for the new
        /// Lane1 and product. Every other step matches.
        /// </summary>
        public static void SubtractPrecomputedPoint(ref WordRow point, WordTriple entry)
        {
            Words16 product = new Words16();
            Words16 temp = new Words16();
            o(ref temp, point.Lane1, point.Lane0);
            F(ref product, entry.High, temp);
            v(ref temp, point.Lane0, point.Lane1);
            F(ref point.Lane1, entry.Low, temp);
            F(ref temp, point.Lane4, point.Lane3);
            F(ref point.Lane0, entry.Mask, temp);
            v(ref point.Lane4, product, point.Lane1);
            o(ref point.Lane3, point.Lane1, product);
            v(ref point.Lane1, point.Lane0, point.Lane2);
            o(ref product, point.Lane2, point.Lane0);
            F(ref point.Lane2, product, point.Lane1);
            F(ref point.Lane0, point.Lane1, point.Lane3);
            F(ref point.Lane1, product, point.Lane4);
        }

        /// <summary>
        /// First replaces Lane2 with its F product with entry.Carry, staged in a separate buffer
        /// and copied back by h. Only then is the Matrix part applied through AddPrecomputedPoint;
        /// SubtractTablePoint follows the same order.
        /// </summary>
        public static void AddTablePoint(ref WordRow point, WordGroup entry)
        {
            Words16 product = new Words16();
            F(ref product, point.Lane2, entry.Carry);
            h(ref point.Lane2, product);
            AddPrecomputedPoint(ref point, entry.Matrix);
        }

        public static void SubtractTablePoint(ref WordRow point, WordGroup entry)
        {
            Words16 product = new Words16();
            F(ref product, point.Lane2, entry.Carry);
            h(ref point.Lane2, product);
            SubtractPrecomputedPoint(ref point, entry.Matrix);
        }

        /// <summary>
        /// The result depends only on the incoming Lane0, Lane1 and Lane2. Lane3 and Lane4 are
        /// written before they are read, and they finish holding the intermediates that the last
        /// two F steps consume.
        /// </summary>
        public static void DoubleProjectivePoint(WordRow point)
        {
            Words16 first = new Words16();
            Words16 second = new Words16();
            Words16 third = new Words16();
            eS(ref third, point.Lane0);
            eS(ref first, point.Lane1);
            v(ref point.Lane4, third, first);
            v(ref point.Lane3, point.Lane1, point.Lane0);
            eS(ref second, point.Lane3);
            o(ref point.Lane3, second, point.Lane4);
            o(ref second, first, third);
            eS(ref point.Lane0, point.Lane2);
            v(ref point.Lane2, point.Lane0, point.Lane0);
            o(ref first, point.Lane2, second);
            F(ref point.Lane2, second, first);
            F(ref point.Lane0, first, point.Lane3);
            F(ref point.Lane1, second, point.Lane4);
        }

        /// <summary>
        /// Like the projective version, it reads only Slot0, Slot1 and Slot2 of the incoming point.
        /// Slot3 and Slot4 are overwritten before use and serve as working storage.
        /// </summary>
        public static void DoubleExtendedPoint(WordBlock5 point)
        {
            Words16 first = new Words16();
            Words16 second = new Words16();
            Words16 third = new Words16();
            eS(ref third, point.Slot0);
            eS(ref first, point.Slot1);
            v(ref second, third, first);
            v(ref point.Slot3, point.Slot1, point.Slot0);
            eS(ref point.Slot4, point.Slot3);
            o(ref point.Slot3, point.Slot4, second);
            o(ref point.Slot4, first, third);
            eS(ref point.Slot0, point.Slot2);
            v(ref point.Slot2, point.Slot0, point.Slot0);
            o(ref first, point.Slot2, second);
            F(ref point.Slot2, second, first);
            F(ref point.Slot0, first, point.Slot3);
            F(ref point.Slot1, second, point.Slot4);
        }

        /// <summary>
        /// Starts from three F products of matching slots, xx, yy and zz. It uses Slot0 to Slot2 of
        /// both operands; Slot3 and Slot4 of other are never read, and point's own Slot3 and Slot4
        /// are overwritten as scratch midway.
        /// </summary>
        public static void AddExtendedPoints(ref WordBlock5 point, WordBlock5 other)
        {
            Words16 xx = new Words16();
            Words16 yy = new Words16();
            Words16 zz = new Words16();
            Words16 work = new Words16();
            Words16 scaled = new Words16();
            Words16 sum = new Words16();
            Words16 difference = new Words16();
            F(ref xx, point.Slot0, other.Slot0);
            F(ref yy, point.Slot1, other.Slot1);
            F(ref zz, point.Slot2, other.Slot2);
            F(ref work, xx, yy);
            W(ref scaled, work, 39081ul);
            eS(ref work, zz);
            v(ref sum, work, scaled);
            o(ref difference, work, scaled);
            F(ref point.Slot3, zz, sum);
            F(ref point.Slot4, zz, difference);
            F(ref point.Slot2, sum, difference);
            o(ref work, yy, xx);
            // scaled takes v of the original Slot0 and Slot1 here. The next line overwrites Slot1
            // and the last line overwrites Slot0, so this step must stay ahead of both.
            v(ref scaled, point.Slot0, point.Slot1);
            F(ref point.Slot1, point.Slot4, work);
            v(ref work, other.Slot0, other.Slot1);
            F(ref zz, scaled, work);
            o(ref sum, zz, xx);
            o(ref zz, sum, yy);
            F(ref point.Slot0, point.Slot3, zz);
        }

        /// <summary>
        /// Builds a table entry from Lane0 to Lane4 of source without changing source. Carry first
        /// holds the 78164-scaled Mask value, which ee turns into the final Mask. Only the last
        /// step gives Carry its stored value, v of Lane2 with itself, so these three lines cannot
        /// be reordered.
        /// </summary>
        public static void ConvertToTable(ref WordGroup target, WordRow source)
        {
            o(ref target.Matrix.Low, source.Lane1, source.Lane0);
            v(ref target.Matrix.High, source.Lane0, source.Lane1);
            F(ref target.Matrix.Mask, source.Lane4, source.Lane3);
            W(ref target.Carry, target.Matrix.Mask, 78164ul);
            ee(ref target.Matrix.Mask, target.Carry);
            v(ref target.Carry, source.Lane2, source.Lane2);
        }

        /// <summary>
        /// v and o of High and Low go into Lane4 and Lane3. Those feed Lane0 and Lane1 through F
        /// with Carry, and Lane2 comes from Carry alone. Mask is not read, and every lane is
        /// overwritten, so the incoming point does not matter.
        /// </summary>
        public static void ApplyTableCoordinates(ref WordRow point, WordGroup entry)
        {
            v(ref point.Lane4, entry.Matrix.High, entry.Matrix.Low);
            o(ref point.Lane3, entry.Matrix.High, entry.Matrix.Low);
            F(ref point.Lane0, entry.Carry, point.Lane3);
            F(ref point.Lane1, entry.Carry, point.Lane4);
            eS(ref point.Lane2, entry.Carry);
        }

        /// <summary>
        /// Starts a point from an entry and ignores the point's incoming lanes. Lane1 and Lane0
        /// come from v and o of High and Low, Lane2 is reset, and Lane3 and Lane4 copy Lane0 and
        /// Lane1; Mask is not read.
        /// </summary>
        public static void MixPrecomputedPoint(ref WordRow point, WordTriple entry)
        {
            v(ref point.Lane1, entry.High, entry.Low);
            o(ref point.Lane0, entry.High, entry.Low);
            h(point.Lane2);
            h(ref point.Lane3, point.Lane0);
            h(ref point.Lane4, point.Lane1);
        }

        /// <summary>
        /// Builds all five lanes from source's Slot0, Slot1 and Slot2, using the lanes as scratch
        /// around a single eR step. Slot3 and Slot4 of source are not read.
        /// </summary>
        public static void ConvertToCached(ref WordRow point, WordBlock5 source)
        {
            eS(ref point.Lane1, source.Slot2);
            eS(ref point.Lane2, source.Slot0);
            o(ref point.Lane4, point.Lane1, point.Lane2);
            o(ref point.Lane2, source.Slot2, source.Slot0);
            F(ref point.Lane1, point.Lane2, source.Slot1);
            o(ref point.Lane2, source.Slot2, source.Slot1);
            F(ref point.Lane0, point.Lane2, point.Lane1);
            F(ref point.Lane3, point.Lane0, point.Lane4);
            F(ref point.Lane1, point.Lane0, point.Lane3);
            eR(ref point.Lane3, point.Lane1);
            F(ref point.Lane4, point.Lane0, point.Lane3);
            eS(ref point.Lane0, point.Lane3);
            F(ref point.Lane3, point.Lane1, point.Lane0);
            F(ref point.Lane0, source.Slot0, point.Lane4);
            F(ref point.Lane1, source.Slot1, point.Lane4);
            // u's result on Lane2 becomes a mask by negation: a return of 1 gives 0xFFFFFFFF and a
            // return of 0 gives 0. z then applies that mask to Lane1 with no branch.
            int isZero = u(point.Lane2);
            int mask = -isZero;
            z(ref point.Lane1, (uint)mask);
            h(point.Lane2);
            h(ref point.Lane3, point.Lane0);
            h(ref point.Lane4, point.Lane1);
        }

        /// <summary>
        /// Compares without dividing. Lane0 of each side is paired with Lane2 of the other through
        /// F, the same is done for Lane1, and u checks each difference. The two u results are
        /// combined by bitwise AND, not short-circuit, so both comparisons always run; for example
        /// 1 and 1 give true, while 1 and 0 give false.
        /// </summary>
        public static bool ArePointsEqual(WordRow left, WordRow right)
        {
            Words16 difference = new Words16();
            Words16 leftProduct = new Words16();
            Words16 rightProduct = new Words16();
            F(ref rightProduct, right.Lane2, left.Lane0);
            F(ref leftProduct, left.Lane2, right.Lane0);
            o(ref difference, rightProduct, leftProduct);
            int firstEqual = u(difference);
            F(ref rightProduct, right.Lane2, left.Lane1);
            F(ref leftProduct, left.Lane2, right.Lane1);
            o(ref difference, rightProduct, leftProduct);
            int secondEqual = u(difference);
            return (firstEqual & secondEqual) != 0;
        }

        /// <summary>
        /// Returns u of a value built only from Primary and Secondary, combining their eS values
        /// with the constant 39081 and ei. InitializeEncoding treats a return of 0 as failure.
        /// </summary>
        public static int ComputeCheckValue(WordPair point)
        {
            Words16 first = new Words16();
            Words16 second = new Words16();
            Words16 third = new Words16();
            Words16 fourth = new Words16();
            eS(ref first, point.Secondary);
            eS(ref third, point.Primary);
            v(ref fourth, third, first);
            ei(ref fourth, 1u);
            W(ref second, third, 39081ul);
            ee(ref third, second);
            F(ref second, first, third);
            o(ref first, fourth, second);
            return u(first);
        }

        /// <summary>
        /// Loads qx and qz into the pair, then throws when ComputeCheckValue returns 0. Either way,
        /// point keeps the loaded values.
        /// </summary>
        public static void InitializeEncoding(WordPair point)
        {
            h(ref point.Primary, qx);
            h(ref point.Secondary, qz);
            if (ComputeCheckValue(point) == 0)
                throw new CryptographicException(s);
        }

        /// <summary>
        /// Writes left plus the masked words of right into result, using a 64-bit carry, and
        /// returns the final carry, 0 or 1. Mask −1 adds right, and mask 0 copies left. result may
        /// be the same array as left, because each word is read before it is written. Example: left
        /// {0xFFFFFFFF, 0}, right {1}, length 2 gives word 0 = 0 with carry 1, then word 1 = 1, and
        /// returns 0.
        /// </summary>
        public static int AddMaskedLimbs(ref uint[] result, uint[] left, int length, uint[] right, int rightOffset, int rightLength, int mask)
        {
            int index = 0;
            ulong carry = 0ul;
            for (; index < rightLength; index++)
            {
                carry = carry + (left[index] & 4294967295ul) + ((uint)((int)right[index + rightOffset] & mask) & 4294967295ul);
                result[index] = (uint)carry;
                carry >>= 32;
            }
            for (; index < length; index++)
            {
                carry += left[index] & 4294967295ul;
                result[index] = (uint)carry;
                carry >>= 32;
            }
            return (int)carry;
        }

        /// <summary>
        /// In-place addition with no mask; it returns the carry out of the top word. For example,
        /// {0xFFFFFFFF} plus {1} leaves {0} and returns 1.
        /// </summary>
        public static uint AddLimbs(ref uint[] target, uint[] addend, int length)
        {
            ulong carry = 0ul;
            for (int index = 0; index < length; index++)
            {
                carry = carry + (target[index] & 4294967295ul) + (addend[index] & 4294967295ul);
                target[index] = (uint)carry;
                carry >>= 32;
            }
            return (uint)carry;
        }

        /// <summary>
        /// Computes left minus masked right into result, starting at resultOffset. The signed
        /// borrow shifts arithmetically, so it is 0 or −1 after each word, and the return is 0 or
        /// 0xFFFFFFFF. Example: left {0}, right {1}, mask −1 writes 0xFFFFFFFF and returns
        /// 0xFFFFFFFF; with mask 0, left is copied and 0 is returned.
        /// </summary>
        public static uint SubtractLimbs(ref uint[] result, int resultOffset, uint[] left, int length, uint[] right, int rightLength, int mask)
        {
            int index = 0;
            long borrow = 0L;
            for (; index < rightLength; index++)
            {
                borrow = borrow + (left[index] & 4294967295L) - ((uint)((int)right[index] & mask) & 4294967295L);
                result[resultOffset + index] = (uint)borrow;
                borrow >>= 32;
            }
            for (; index < length; index++)
            {
                borrow += left[index] & 4294967295L;
                result[resultOffset + index] = (uint)borrow;
                borrow >>= 32;
            }
            return (uint)borrow;
        }

        /// <summary>
        /// Adds multiplier times source, plus carry, into length words of target starting at
        /// offset, and returns the carry word out of the top. The 64-bit accumulator cannot
        /// overflow: the worst case (2^32−1)^2 + 2·(2^32−1) equals exactly 2^64−1.
        /// </summary>
        public static uint MultiplyAddLimb(ref uint[] target, int offset, int length, uint[] source, int sourceLength, uint multiplier, uint carry)
        {
            ulong accumulator;
            int index = 0;
            if (sourceLength > length)
                throw new CryptographicException(s);
            for (; index < sourceLength; index++)
            {
                accumulator = (multiplier & 4294967295ul) * (source[index] & 4294967295ul);
                accumulator += target[index + offset] & 4294967295ul;
                accumulator += carry & 4294967295ul;
                target[index + offset] = (uint)accumulator;
                carry = (uint)(accumulator >> 32);
            }
            for (; index < length; index++)
            {
                accumulator = (carry & 4294967295ul) + (target[index + offset] & 4294967295ul);
                target[index + offset] = (uint)accumulator;
                carry = (uint)(accumulator >> 32);
            }
            return carry;
        }

        /// <summary>
        /// Reduces value in place to Degree words. Modulus is the number of low bits kept in the
        /// top word, and Coefficients holds Count words. Each fold multiply-adds the bits above
        /// that width, times Coefficients, into the window Degree words lower. In effect,
        /// 2^(32·(Degree−1)+Modulus) is treated as equal to the Coefficients value. overflow acts
        /// as one more word above value[length−1].
        /// </summary>
        public static void ReduceBelowModulus(ref uint[] value, int length, uint overflow, FieldParams field)
        {
            int position = length;
            // overflow must fit below 2^Modulus, so with Modulus 0 it must be 0. Degree must also
            // be positive and no larger than length; each violation throws before value is
            // touched.
            if (overflow >= (uint)(1 << (int)field.Modulus))
                throw new CryptographicException(s);
            if (length < field.Degree)
                throw new CryptographicException(s);
            if (field.Degree <= 0)
                throw new CryptographicException(s);
            // Walks down from the top word to position Degree, folding twice per position. The
            // second pass also pulls in the word above, or overflow at the very top, and clears
            // that word. Any carry out of the Degree-word window throws.
            for (; position >= field.Degree; position--)
            {
                for (int pass = 0; pass <= 1; pass++)
                {
                    uint high = value[position - 1] >> (int)field.Modulus;
                    value[position - 1] = value[position - 1] & (1u << (int)field.Modulus) - 1u;
                    if (field.Modulus > 0u && pass > 0)
                    {
                        if (position < length)
                        {
                            high |= value[position] << 32 - (int)field.Modulus;
                            value[position] = 0u;
                        }
                        else
                            high |= overflow << 32 - (int)field.Modulus;
                    }
                    uint remainder = MultiplyAddLimb(ref value, position - field.Degree, field.Degree, field.Coefficients, field.Count, high, 0u);
                    if (remainder != 0u)
                        throw new CryptographicException(s);
                }
            }
            if (position + 1 != field.Degree)
                throw new CryptographicException(s);
            // Final subtraction without branching on the value. Coefficients is added once, and
            // the carry plus the bits above Modulus in the top word show whether the sum crossed
            // the width. Mask carry − 1 is 0 when it did, which keeps the sum with those bits
            // cleared. It is −1 when it did not, so SubtractLimbs takes Coefficients back off and
            // restores value.
            int carry = AddMaskedLimbs(ref value, value, field.Degree, field.Coefficients, 0, field.Count, -1);
            if (field.Modulus != 0u)
            {
                // The AddMaskedLimbs carry has weight 2^32 relative to the top word, so it is
                // shifted left by 32 − Modulus to count in the same 2^Modulus units as the top
                // bits it joins.
                carry = (int)((carry << 32 - (int)field.Modulus & 4294967295L) + (long)(value[field.Degree - 1] >> (int)field.Modulus & 4294967295ul));
                value[field.Degree - 1] = value[field.Degree - 1] & (1u << (int)field.Modulus) - 1u;
            }
            SubtractLimbs(ref value, 0, value, field.Degree, field.Coefficients, field.Count, carry - 1);
        }

        /// <summary>
        /// Multiplies left by right one word at a time, starting from the most significant word of
        /// right. Each step shifts the buffer up one word, multiply-adds left times that word, and
        /// reduces, so the running value stays bounded. The buffer is one word wider than
        /// max(Degree, leftLength); for example, Degree 14 and leftLength 14 give width 15. When
        /// accumulating, it widens to resultLength if that is larger.
        /// </summary>
        public static void MultiplyModulus(ref uint[] result, int resultLength, uint[] left, int leftLength, uint[] right, int rightLength, FieldParams field, int accumulate)
        {
            int width;
            uint[] buffer;
            if (resultLength < field.Degree)
                throw new CryptographicException(s);
            if (leftLength <= field.Degree)
                width = field.Degree;
            else
                width = leftLength;
            width++;
            if (width <= 0)
                throw new CryptographicException(s);
            if (width < resultLength && accumulate != 0)
                width = resultLength;
            buffer = new uint[width];
            for (int index = 0; index < width; index++)
                buffer[index] = 0u;
            for (int limb = rightLength - 1; limb >= 0; limb--)
            {
                // A nonzero top word would be shifted out and lost, so it throws instead.
                if (buffer[width - 1] != 0u)
                    throw new CryptographicException(s);
                for (int shift = width - 2; shift >= 0; shift--)
                    buffer[shift + 1] = buffer[shift];
                buffer[0] = 0u;
                uint overflow = MultiplyAddLimb(ref buffer, 0, width, left, leftLength, right[limb], 0u);
                // Any carry out of the buffer throws, so ReduceBelowModulus is always passed 0 on
                // the next line.
                if (overflow != 0u)
                    throw new CryptographicException(s);
                ReduceBelowModulus(ref buffer, width, overflow, field);
            }
            if (accumulate != 0)
            {
                uint carry = AddLimbs(ref buffer, result, resultLength);
                ReduceBelowModulus(ref buffer, width, carry, field);
            }
            // Copies back up to resultLength words. Any nonzero buffer word beyond resultLength
            // throws rather than being dropped, and result words past width are zeroed.
            int position = 0;
            for (; position < width && position < resultLength; position++)
                result[position] = buffer[position];
            for (; position < width; position++)
            {
                if (buffer[position] != 0u)
                    throw new CryptographicException(s);
            }
            for (; position < resultLength; position++)
                result[position] = 0u;
        }

        public static void MultiplyModulusDefault(ref uint[] result, int resultLength, uint[] left, int leftLength, uint[] right, int rightLength, int accumulate)
        {
            if (CodeTables.Parameters == null)
                CodeTables.EnsureParams();
            MultiplyModulus(ref result, resultLength, left, leftLength, right, rightLength, CodeTables.Parameters, accumulate);
        }

        /// <summary>
        /// Reads bytes little-endian into limbs. In the same pass it adds Coefficients into carry
        /// only, so result holds the plain input. byteCount is Degree·4, less the whole bytes above
        /// Modulus in the top word; for example, Degree 14 with Modulus 0 reads 56 bytes into 14
        /// words.
        /// </summary>
        public static uint ParseLimbs(ref uint[] result, byte[] input, FieldParams field)
        {
            int wordBytes = 4;
            int byteCount = field.Degree * wordBytes;
            if (field.Modulus != 0u)
                byteCount -= (int)(32ul - (field.Modulus & 4294967295ul)) / 8;
            // The >>= 32 at the top of each iteration keeps only the carry between words. The
            // final shift by Modulus, or by 32, isolates whatever the input-plus-Coefficients sum
            // spilled past the field width.
            ulong carry = 0ul;
            for (int word = 0; word <= (byteCount >> 2) - 1; word++)
            {
                carry >>= 32;
                uint limb = 0u;
                for (int offset = 0; offset < wordBytes && wordBytes * word + offset < byteCount; offset++)
                    limb |= (input[wordBytes * word + offset] & 255u) << 8 * offset;
                result[word] = limb;
                carry += limb & 4294967295ul;
                if (word < field.Count)
                    carry += field.Coefficients[word] & 4294967295ul;
            }
            if (field.Modulus != 0u)
                carry >>= (int)field.Modulus;
            else
                carry >>= 32;
            // Turns carry into a mask without branching. Two 32-bit arithmetic shifts are used
            // because C# masks a long shift count to six bits, so a single shift by 64 would shift
            // by 0. Carry 0 returns 0xFFFFFFFF; carry 1 becomes −1, stays −1 and returns 0. All
            // ones therefore means the input plus Coefficients stayed below the width.
            long sign = (long)carry;
            sign = -sign;
            sign >>= 32;
            sign >>= 32;
            return (uint)~sign;
        }

        public static uint ParseLimbsDefault(ref uint[] result, byte[] input)
        {
            if (CodeTables.Parameters == null)
                CodeTables.EnsureParams();
            return ParseLimbs(ref result, input, CodeTables.Parameters);
        }

        /// <summary>
        /// Reads length bytes little-endian into at least Degree words, zero-padded, reduces them,
        /// and copies the low Degree words to result. Any nonzero word above Degree after reduction
        /// throws. Example: length 57 with Degree 14 gives (57 + 3) / 4 = 15 words, the last one
        /// holding one byte.
        /// </summary>
        public static void ParseReducedLimbs(ref uint[] result, byte[] input, int length, FieldParams field)
        {
            int wordBytes = 4;
            int wordCount = (length + wordBytes - 1) / wordBytes;
            if (wordCount < field.Degree)
                wordCount = field.Degree;
            uint[] words = new uint[wordCount];
            for (int word = 0; word <= wordCount - 1; word++)
            {
                uint limb = 0u;
                for (int offset = 0; offset < wordBytes && wordBytes * word + offset < length; offset++)
                    limb |= (input[wordBytes * word + offset] & 255u) << 8 * offset;
                words[word] = limb;
            }
            ReduceBelowModulus(ref words, wordCount, 0u, field);
            int index = 0;
            for (; index < field.Degree; index++)
                result[index] = words[index];
            for (; index < wordCount; index++)
            {
                if (words[index] != 0u)
                    throw new CryptographicException(s);
            }
        }

        public static void ParseReducedLimbsDefault(ref uint[] result, byte[] input, int length)
        {
            if (CodeTables.Parameters == null)
                CodeTables.EnsureParams();
            ParseReducedLimbs(ref result, input, length, CodeTables.Parameters);
        }

        /// <summary>
        /// length counts bytes, and length &gt;&gt; 2 whole words are written, four bytes each,
        /// least significant first. For example, length 56 fills bytes 0 to 55, and length 57 also
        /// writes only 56 bytes.
        /// </summary>
        public static void SerializeLimbs(ref byte[] output, uint[] words, int length)
        {
            int wordBytes = 4;
            for (int word = 0; word <= (length >> 2) - 1; word++)
            {
                for (int offset = 0; offset <= wordBytes - 1; offset++)
                    output[wordBytes * word + offset] = (byte)(words[word] >> 8 * offset);
            }
        }

        /// <summary>
        /// Callers pass mask as 0 or −1, taken from (digit &gt;&gt; k) − 1. P receives the negated
        /// mask, 0 or 1, for Low and High together. em receives the raw mask as uint, 0 or
        /// 0xFFFFFFFF, for Mask.
        /// </summary>
        public static void ConditionalNegatePrecomputed(WordTriple point, int mask)
        {
            P(ref point.Low, ref point.High, -mask);
            em(ref point.Mask, (uint)mask);
        }

        public static void ConditionalNegateTable(WordGroup point, int mask)
        {
            // Carry takes no part in this step; only Matrix is passed on.
            ConditionalNegatePrecomputed(point.Matrix, mask);
        }

        /// <summary>
        /// Picks table[index] by direct indexing; an index at or past count clears target instead.
        /// Both drivers mask the index below count, for example digit &amp; 15 with count 16.
        /// </summary>
        public static void SelectTableEntry(WordGroup target, WordGroup[] table, int count, int index)
        {
            if (index < count)
                AssignTablePoint(ref target, table[index]);
            else
                ClearTablePoint(target);
        }

        public static void SelectPrecomputedEntry(WordTriple target, WordTriple[] table, int offset, int count, int index)
        {
            if (index < count)
                AssignPrecomputedPoint(ref target, table[offset + index]);
            else
                ClearPrecomputedPoint(target);
        }

        /// <summary>
        /// Requires exactly 14 words, 448 bits. Bit k of the scalar, counted from bit 0 of word 0,
        /// adds WordTables[k] into point through AddExtendedPoints; for example, scalar[0] = 5 adds
        /// entries 0 and 2. point starts from ClearExtendedPoint. The two CodeTables calls must run
        /// before the loop reads the table.
        /// </summary>
        public static void ApplyScalarBits(WordBlock5 point, uint[] scalar)
        {
            if (scalar.Length != 14)
                throw new CryptographicException(rt);
            CodeTables.InitOnce();
            CodeTables.EnsureTables();
            ClearExtendedPoint(point);
            int tableIndex = 0;
            for (int word = 0; word <= scalar.Length - 1; word++)
            {
                uint bits = scalar[word];
                for (int bit = 0; bit <= 31; bit++)
                {
                    if ((bits & 1u) != 0u)
                        AddExtendedPoints(ref point, CodeTables.WordTables[tableIndex]);
                    bits >>= 1;
                    tableIndex++;
                }
            }
        }

        /// <summary>
        /// Rewrites value as (value + h) / 2. h is modulus words 0 to modulusLength−1 when value is
        /// even, and words modulusLength to 2·modulusLength−1 when it is odd, so modulus needs
        /// 2·modulusLength words. Masks taken from value's low bit choose the half without a
        /// branch: odd gives mask −1, which turns off the first addition and turns on the second.
        /// </summary>
        public static void ReduceScalarBits(ref uint[] result, uint[] value, int length, uint[] modulus, int modulusLength)
        {
            if (modulusLength > length)
                throw new CryptographicException(s);
            int mask = -((int)value[0] & 1);
            uint carry = (uint)AddMaskedLimbs(ref result, value, length, modulus, 0, modulusLength, ~mask);
            carry += (uint)AddMaskedLimbs(ref result, result, length, modulus, modulusLength, modulusLength, mask);
            if ((int)~(result[0] & 1u) > 0)
                throw new CryptographicException(s);
            // Shifts the sum right by one bit. Each word takes the next word's low bit as its bit
            // 31, and the top word takes the combined carry, so the bit above the top word is
            // kept. Example: length 1 with carry 1 and word 2 gives 0x80000001.
            for (int index = 0; index <= length - 1; index++)
            {
                result[index] = result[index] >> 1;
                if (index < length - 1)
                    result[index] = result[index] | result[index + 1] << 31;
                else
                    result[index] = result[index] | carry << 31;
            }
        }

        /// <summary>
        /// Multiplies point by a scalar using signed 5-bit digits, most significant first, after
        /// ReduceScalarBits with both 14-word halves from w. table[0] is point itself, and table[i]
        /// is point after i further AddTablePoint steps with the doubled entry. point changes while
        /// the table is built, then ApplyTableCoordinates replaces it wholesale.
        /// </summary>
        public static void MultiplyScalarWindow(ref WordRow point, uint[] scalar)
        {
            WordRow doubled = new WordRow();
            WordGroup entry = new WordGroup();
            WordGroup[] table;
            uint[] reduced = new uint[14];
            uint[] modulus = new uint[28];
            Array.Copy(w, 0, modulus, 0, 28);
            ReduceScalarBits(ref reduced, scalar, 14, modulus, 14);
            AssignProjectivePoint(ref doubled, point);
            DoubleProjectivePoint(doubled);
            table = new WordGroup[16];
            for (int index = 0; index < 16; index++)
                table[index] = new WordGroup();
            ConvertToTable(ref entry, doubled);
            ConvertToTable(ref table[0], point);
            for (int index = 1; index <= 15; index++)
            {
                AddTablePoint(ref point, entry);
                ConvertToTable(ref table[index], point);
            }
            // The first window starts at bit 445 in word 13, so only bits 445 to 447 exist there
            // and the rest shift in as zeros. Positions then step down by 5 to 0, giving 90
            // windows in all.
            int position = 445;
            int digit = (int)(reduced[position / 32] >> position % 32) & 31;
            // Bit 4 of the digit sets the sign. When it is set, sign is 0 and the index is the low
            // four bits; when it is clear, sign is −1 and the bits are flipped. Example: digit 21
            // (10101) uses entry 5 as is, while digit 5 (00101) flips to entry 10 with negation
            // mask −1.
            int sign = (digit >> 4) - 1;
            digit ^= sign;
            SelectTableEntry(entry, table, 16, digit & 15);
            ConditionalNegateTable(entry, sign);
            ApplyTableCoordinates(ref point, entry);
            position -= 5;
            while (position >= 0)
            {
                // Each later window follows five doublings and then adds its selected,
                // conditionally negated entry.
                for (int doubling = 0; doubling <= 4; doubling++)
                    DoubleProjectivePoint(point);
                digit = (int)(reduced[position / 32] >> position % 32);
                // A window starting at bit 28 or higher of a word runs past that word, so the next
                // word's low bits are shifted up to fill the gap. For example, at offset 30, bits
                // 30 and 31 come from this word and digit bits 2 to 4 come from the next. The word
                // index below 13 keeps the read inside 14 words. At offset 27, the added bits land
                // at bit 5 and above and are masked off.
                if (position / 32 < 13 && position % 32 >= 27)
                    digit ^= (int)(reduced[position / 32 + 1] << 32 - position % 32);
                digit &= 31;
                sign = (digit >> 4) - 1;
                digit ^= sign;
                SelectTableEntry(entry, table, 16, digit & 15);
                ConditionalNegateTable(entry, sign);
                AddTablePoint(ref point, entry);
                position -= 5;
            }
        }

        /// <summary>
        /// Returns false, leaving result untouched, when the comb dimensions cannot cover bitCount
        /// bits or any dimension is below 1. Otherwise it copies ceil(bitCount / 32) words, clears
        /// bits from bitCount upward in the last one, and zero-pads to at least 14 words. It then
        /// reduces them with PackedWords as the two halves; for example, bitCount 446 keeps the low
        /// 30 bits of word 13.
        /// </summary>
        private static bool PrepareCombScalar(ref uint[] result, uint[] scalar, int bitCount)
        {
            int blocks = CodeTables.BlockSize;
            int layers = CodeTables.Layers;
            int window = CodeTables.Window;
            if (!(blocks * layers * window >= bitCount && blocks >= 1 && layers >= 1 && window >= 1))
                return false;
            int wordCount = (bitCount + 32 - 1) / 32;
            int length = wordCount;
            if (length < 14)
                length = 14;
            uint[] words = new uint[length];
            int index = 0;
            for (; index < wordCount; index++)
                words[index] = scalar[index];
            if (index > 0 && bitCount % 32 > 0)
                words[index - 1] = words[index - 1] & (1u << bitCount % 32) - 1u;
            for (; index < length; index++)
                words[index] = 0u;
            ReduceScalarBits(ref result, words, length, CodeTables.PackedWords, 14);
            return true;
        }

        /// <summary>
        /// Comb multiplication over CodeMatrix. Each column after the first doubles point once,
        /// then each block adds one entry chosen by a digit built from one bit per layer. The very
        /// first entry is installed by MixPrecomputedPoint, so point's incoming value is discarded.
        /// Returns false only when PrepareCombScalar rejects the dimensions.
        /// </summary>
        public static bool TryMultiplyBase(ref WordRow point, uint[] scalar, int bitCount)
        {
            WordTriple entry = new WordTriple();
            CodeTables.InitOnce();
            CodeTables.EnsureCodeMatrix();
            int blocks = CodeTables.BlockSize;
            int layers = CodeTables.Layers;
            int window = CodeTables.Window;
            int wordCount = (bitCount + 32 - 1) / 32;
            if (wordCount < 14)
                wordCount = 14;
            uint[] reduced = new uint[wordCount];
            if (!PrepareCombScalar(ref reduced, scalar, bitCount))
                return false;
            if (layers < 1)
                throw new CryptographicException(s);
            for (int column = 0; column <= window - 1; column++)
            {
                if (column > 0)
                    DoubleProjectivePoint(point);
                for (int block = 0; block <= blocks - 1; block++)
                {
                    int digit = 0;
                    for (int layer = 0; layer <= layers - 1; layer++)
                    {
                        // Layer bits of a block sit window bits apart, and blocks sit
                        // window·layers bits apart. Column 0 reads the top bit of each window, so
                        // columns go most significant first between doublings. Example: window 5,
                        // layers 4, block 1, column 0, layer 2 reads bit 4 + 10 + 20 = 34. Bits
                        // past the reduced array count as zero.
                        int bit = window - 1 - column + layer * window + block * window * layers;
                        if (bit < wordCount * 32)
                            digit |= ((int)(reduced[bit / 32] >> bit % 32) & 1) << layer;
                    }
                    // The top layer bit sets the sign, as in the window method. Each block owns
                    // 2^(layers−1) entries starting at block << (layers − 1). Example with layers
                    // 4: digit 1011 selects index 3 with sign 0, while digit 0011 selects index 4
                    // with sign −1.
                    int sign = (digit >> layers - 1) - 1;
                    digit ^= sign;
                    digit &= (1 << layers - 1) - 1;
                    SelectPrecomputedEntry(entry, CodeTables.CodeMatrix, block << layers - 1, 1 << layers - 1, digit);
                    ConditionalNegatePrecomputed(entry, sign);
                    if (column > 0 || block > 0)
                        AddPrecomputedPoint(ref point, entry);
                    else
                        MixPrecomputedPoint(ref point, entry);
                }
            }
            return true;
        }
    }
}
