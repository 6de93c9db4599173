/*
 * Computes RIPEMD-160 digests as a HashAlgorithm subclass, so callers drive it through the base
 * class, which passes each chunk of input to HashCore and calls HashFinal once at the end.
 * HashCore collects input in a 64-byte buffer, turns each full buffer into sixteen little-endian
 * words and hands them to ProcessBlock. ProcessBlock runs two independent 80-step lines over the
 * five-word chaining state and folds both results back into it. A wrapping byte counter and a wrap
 * count let HashFinal append the 0x80 marker and the 64-bit bit length, process the last block or
 * two, and write the state out as 20 little-endian bytes. Initialize resets the buffer position,
 * counters and state; the constructor calls it.
 */
using System;
using System.Security.Cryptography;

namespace Asn1Codec {
	/*
	* Internal RIPEMD-160 implementation.
	*
	* This implementation correctly handles messages containing
    * more than (2^32)-1 bytes.
	*/
    internal sealed class Ripemd160Hasher : HashAlgorithm {
        /// <summary>
        /// Number of times byteCount has wrapped past 2^32; HashFinal shifts it left by 3 to form
        /// the upper bits of the 64-bit bit length.
        /// </summary>
        private int countHigh = 0;
        /// <summary>
        /// Bytes hashed so far, modulo 2^32. It is held in a long so the sum with a new length can
        /// be tested against 0xffffffff before it wraps. Its low six bits match bufferOffset,
        /// because 2^32 is a multiple of 64 and both advance by the same lengths.
        /// </summary>
        private long byteCount = 0;
        /// <summary>
        /// Number of bytes waiting in buffer, 0 to 63. HashCore processes a buffer as soon as it
        /// fills, so this is never 64 when HashCore returns.
        /// </summary>
        private int bufferOffset = 0;
        /// <summary>
        /// One pending 64-byte block. Only the first bufferOffset bytes are meaningful; later bytes
        /// are leftovers from earlier blocks and are never read.
        /// </summary>
        private byte[] buffer = new byte[64];
        /// <summary>
        /// Five 32-bit chaining words. ProcessBlock adds each block into them, and HashFinal writes
        /// them out as the digest.
        /// </summary>
        private uint[] state = new uint[5];

        /// <summary>
        /// Sets the size to 160 bits, so HashFinal allocates 160/8 = 20 bytes, then loads the
        /// starting state so the instance can hash straight away.
        /// </summary>
        public Ripemd160Hasher() {
            HashSizeValue = 160;
            Initialize();
        }

        /// <summary>
        /// Returns a second hasher with the same partial progress. Buffer and state are copied
        /// element by element into the new instance's own arrays, so further input to either hasher
        /// does not affect the other. The values set by the new instance's constructor through
        /// Initialize are overwritten by these copies.
        /// </summary>
        public object Clone() {
            Ripemd160Hasher res = new Ripemd160Hasher();
            res.countHigh = countHigh;
            res.byteCount = byteCount;
            res.bufferOffset = bufferOffset;
            for (int i = 0; i < buffer.Length; i++) res.buffer[i] = buffer[i];
            for (int i = 0; i < state.Length; i++) res.state[i] = state[i];
            return res;
        }

        /*
        * Initializes the algorithm.
        */
        public override void Initialize() {
            // Zeroing the offset and both counters is enough to discard pending input. The buffer
            // array is not cleared, because only bytes below the offset are ever read.
            bufferOffset = 0;
            countHigh = 0;
            byteCount = 0;

            // Standard RIPEMD-160 starting chaining values; every message starts from these five
            // words.
            state[0] = 0x67452301;
            state[1] = 0xefcdab89;
            state[2] = 0x98badcfe;
            state[3] = 0x10325476;
            state[4] = 0xc3d2e1f0;
        }


        /*
        * Pads the buffered data, processes the last block(s)
        * and returns the digest.
        */
        protected override byte[] HashFinal() {
            // A fresh array starts all zero, so every word not written below acts as zero padding.
            uint[] X = new uint[16];

            // Copy the remaining bytes in buffer to X
            // (The last block should have 512 - 65 to 512 - 1 bits.)
            for (int i = 0; i < ((int)byteCount & 0x3f); i++) {
                // Shift them to right pos in little-endian mode
                X[i >> 2] ^= ((uint)buffer[i] & 0xff) << (8 * (i & 3));
            }
            // Appends the single 1 bit as the byte 0x80 directly after the data, setting bit 7 of
            // byte (byteCount & 3) in word (byteCount >> 2) & 15. With 3 pending bytes, the data
            // fills bits 0–23 of X[0] and the marker is bit 31 (8*3+7). With exactly 64 bytes
            // hashed, nothing is copied and the marker is bit 7 of X[0].
            X[((int)byteCount >> 2) & 15] ^= (uint)0x1 << (8 * ((int)byteCount & 3) + 7);

            // With 56 or more pending bytes, the marker lands in X[14] or X[15], which the length
            // needs. For example, 60 bytes put the marker in bit 7 of X[15], so that block is
            // processed as it is and a second block carries the length.
            if (((int)byteCount & 0x3f) > 55) {
                // No room for length in this block. Process it and
                // pad with another one.
                ProcessBlock(X);
                // The replacement block is all zero apart from the two length words written next.
                X = new uint[16];
            }
            // As last step pad with length as 64-bit
            X[14] = (uint)(byteCount << 3);
            // X[14] receives the low word of the bit length and X[15] the high word. The total is
            // (countHigh·2^32 + byteCount)·8 bits, so the high word is byteCount's top three bits
            // (>>29) combined with countHigh<<3. For example, countHigh 1 and byteCount 0x10 give
            // X[14] = 0x80 and X[15] = 8.
            X[15] = (uint)((byteCount >> 29) | ((long)countHigh << 3));
            ProcessBlock(X);

            // Four bytes per state word, state[0] first, each word written least significant byte
            // first.
            HashValue = new byte[HashSizeValue / 8]; // HashSizeValue is in bits
            WriteUInt32LE(state[0], HashValue, 0);
            WriteUInt32LE(state[1], HashValue, 4);
            WriteUInt32LE(state[2], HashValue, 8);
            WriteUInt32LE(state[3], HashValue, 12);
            WriteUInt32LE(state[4], HashValue, 16);

            return HashValue;
        }

        /*
        * Writes data to the algorithm. Buffers the data until it
        * has a full block (512 bits), which is then processed.
        */
        protected override void HashCore(byte[] data, int offset, int length) {
            // Buffers are aways 512 bits. If there's content
            // in the buffer already it must be because the
            // data provided wasn't a 512 bit multiple.
            //
            // Therefore any remaining data can't be processed.
            // It can only be buffered.
            //
            // (1) Copy to buffer
            // (2) If the buffer is full, process it


            if (data == null) throw new System.ArgumentNullException("data");

            // Check for an overflow in the bit counter
            if (byteCount + length > 0xffffffff) {
				// length is an int, so one call adds less than 2^31 to a count below 2^32 and
				// crosses the 2^32 boundary at most once; a single increment is therefore enough.
				// For example, 0xFFFFFFF0 + 0x20 = 0x100000010, which stores 0x10 and raises
				// countHigh to 1.
				byteCount = (byteCount + length) & 0xffffffff;
                countHigh++;
            }
			else {
				// Below the limit the sum still fits in 32 bits, so byteCount stays within
				// 0..0xffffffff.
				byteCount += length;
			}

            // Repeats while the input can fill the rest of the buffer. bufferOffset is at most 63,
            // so the gap is at least one byte and every pass consumes input. Input exactly the
            // size of the gap fills the buffer, processes it and leaves length 0.
            while (length >= buffer.Length - bufferOffset) {
                // 1: Copy
                Array.Copy(data, offset, buffer, bufferOffset, buffer.Length - bufferOffset);

                // 2: Process
                ProcessBuffer();

                // Length and offset advance by the gap computed from the old bufferOffset, which
                // is why bufferOffset is reset only afterwards; resetting it first would advance
                // them by 64. For example, bufferOffset 10 and length 100 copy 54 bytes, leaving
                // 46 for the next pass, and those 46 end up buffered.
                length -= (buffer.Length - bufferOffset);
                offset += (buffer.Length - bufferOffset);

                // Any later full pass now copies a whole 64-byte block straight into the buffer.
                bufferOffset = 0;
            }

            // What remains is smaller than the gap, so it fits without filling the buffer and
            // waits for more input or for HashFinal.
            if (length > 0) {
                // This step only buffers, it doesn't process.
                Array.Copy(data, offset, buffer, bufferOffset, length);
                bufferOffset += length;
            }
        }


        /// <summary>
        /// Turns the full buffer into sixteen words, with byte j becoming the low-order byte of
        /// word j/4, and compresses them. The caller resets bufferOffset afterwards.
        /// </summary>
        private void ProcessBuffer() {
            uint[] X = new uint[16];

            // Copy to new buffer in little-endian mode
            for (int i = 0, j = 0; i < buffer.Length / 4; i++, j += 4) {
                X[i] = ReadUInt32LE(buffer, j);
            }

            ProcessBlock(X);
        }

        /// <summary>
        /// Compresses one 16-word block into state. A left line (l suffix) and a right line (r
        /// suffix) each start from the current state and run 80 steps in five groups of 16. Every
        /// group reads each of the sixteen X words exactly once, in its own order and with its own
        /// shifts, function and constant. The two lines meet only in the final addition, and X is
        /// only read.
        /// </summary>
        private void ProcessBlock(uint[] X) {
            // Copy the state
            uint al = state[0];
            uint bl = state[1];
            uint cl = state[2];
            uint dl = state[3];
            uint el = state[4];

            // Line A is a copy of the main algorithm.
            // Line B is run in parallel here and added later.
            uint ar = state[0];
            uint br = state[1];
            uint cr = state[2];
            uint dr = state[3];
            uint er = state[4];

            // Each round helper returns a new two-element array holding the updated first argument
            // and the third argument rotated by 10. _temp carries those two values back into the
            // named locals.
            uint[] _temp = null;

            // The roles shift by one position each step. The word updated in one step is passed as
            // b in the next, and the previous e becomes a, so over five steps each variable is
            // updated once. Step one updates al and cl; step two starts from el and updates el and
            // bl.
            _temp = LeftRound1(al, bl, cl, dl, el, X[0], 11);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound1(el, al, bl, cl, dl, X[1], 14);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound1(dl, el, al, bl, cl, X[2], 15);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound1(cl, dl, el, al, bl, X[3], 12);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound1(bl, cl, dl, el, al, X[4], 5);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound1(al, bl, cl, dl, el, X[5], 8);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound1(el, al, bl, cl, dl, X[6], 7);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound1(dl, el, al, bl, cl, X[7], 9);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound1(cl, dl, el, al, bl, X[8], 11);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound1(bl, cl, dl, el, al, X[9], 13);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound1(al, bl, cl, dl, el, X[10], 14);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound1(el, al, bl, cl, dl, X[11], 15);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound1(dl, el, al, bl, cl, X[12], 6);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound1(cl, dl, el, al, bl, X[13], 7);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound1(bl, cl, dl, el, al, X[14], 9);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound1(al, bl, cl, dl, el, X[15], 8);
            al = _temp[0]; cl = _temp[1];
            // The role rotation carries on across the group boundary without restarting; only the
            // helper, and with it the function and constant, changes.
            _temp = LeftRound2(el, al, bl, cl, dl, X[7], 7);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound2(dl, el, al, bl, cl, X[4], 6);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound2(cl, dl, el, al, bl, X[13], 8);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound2(bl, cl, dl, el, al, X[1], 13);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound2(al, bl, cl, dl, el, X[10], 11);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound2(el, al, bl, cl, dl, X[6], 9);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound2(dl, el, al, bl, cl, X[15], 7);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound2(cl, dl, el, al, bl, X[3], 15);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound2(bl, cl, dl, el, al, X[12], 7);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound2(al, bl, cl, dl, el, X[0], 12);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound2(el, al, bl, cl, dl, X[9], 15);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound2(dl, el, al, bl, cl, X[5], 9);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound2(cl, dl, el, al, bl, X[2], 11);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound2(bl, cl, dl, el, al, X[14], 7);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound2(al, bl, cl, dl, el, X[11], 13);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound2(el, al, bl, cl, dl, X[8], 12);
            el = _temp[0]; bl = _temp[1];
            // Third left group; the rotation continues from where the second group stopped.
            _temp = LeftRound3(dl, el, al, bl, cl, X[3], 11);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound3(cl, dl, el, al, bl, X[10], 13);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound3(bl, cl, dl, el, al, X[14], 6);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound3(al, bl, cl, dl, el, X[4], 7);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound3(el, al, bl, cl, dl, X[9], 14);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound3(dl, el, al, bl, cl, X[15], 9);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound3(cl, dl, el, al, bl, X[8], 13);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound3(bl, cl, dl, el, al, X[1], 15);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound3(al, bl, cl, dl, el, X[2], 14);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound3(el, al, bl, cl, dl, X[7], 8);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound3(dl, el, al, bl, cl, X[0], 13);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound3(cl, dl, el, al, bl, X[6], 6);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound3(bl, cl, dl, el, al, X[13], 5);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound3(al, bl, cl, dl, el, X[11], 12);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound3(el, al, bl, cl, dl, X[5], 7);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound3(dl, el, al, bl, cl, X[12], 5);
            dl = _temp[0]; al = _temp[1];
            // Fourth left group, using F4 plus its own constant through LeftRound4.
            _temp = LeftRound4(cl, dl, el, al, bl, X[1], 11);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound4(bl, cl, dl, el, al, X[9], 12);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound4(al, bl, cl, dl, el, X[11], 14);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound4(el, al, bl, cl, dl, X[10], 15);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound4(dl, el, al, bl, cl, X[0], 14);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound4(cl, dl, el, al, bl, X[8], 15);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound4(bl, cl, dl, el, al, X[12], 9);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound4(al, bl, cl, dl, el, X[4], 8);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound4(el, al, bl, cl, dl, X[13], 9);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound4(dl, el, al, bl, cl, X[3], 14);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound4(cl, dl, el, al, bl, X[7], 5);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound4(bl, cl, dl, el, al, X[15], 6);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound4(al, bl, cl, dl, el, X[14], 8);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound4(el, al, bl, cl, dl, X[5], 6);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound4(dl, el, al, bl, cl, X[6], 5);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound4(cl, dl, el, al, bl, X[2], 12);
            cl = _temp[0]; el = _temp[1];
            // After these 16 steps the left line has run all 80. Its values wait here until the
            // final addition, because the right line starts from the saved state, not from them.
            _temp = LeftRound5(bl, cl, dl, el, al, X[4], 9);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound5(al, bl, cl, dl, el, X[0], 15);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound5(el, al, bl, cl, dl, X[5], 5);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound5(dl, el, al, bl, cl, X[9], 11);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound5(cl, dl, el, al, bl, X[7], 6);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound5(bl, cl, dl, el, al, X[12], 8);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound5(al, bl, cl, dl, el, X[2], 13);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound5(el, al, bl, cl, dl, X[10], 12);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound5(dl, el, al, bl, cl, X[14], 5);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound5(cl, dl, el, al, bl, X[1], 12);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound5(bl, cl, dl, el, al, X[3], 13);
            bl = _temp[0]; dl = _temp[1];
            _temp = LeftRound5(al, bl, cl, dl, el, X[8], 14);
            al = _temp[0]; cl = _temp[1];
            _temp = LeftRound5(el, al, bl, cl, dl, X[11], 11);
            el = _temp[0]; bl = _temp[1];
            _temp = LeftRound5(dl, el, al, bl, cl, X[6], 8);
            dl = _temp[0]; al = _temp[1];
            _temp = LeftRound5(cl, dl, el, al, bl, X[15], 5);
            cl = _temp[0]; el = _temp[1];
            _temp = LeftRound5(bl, cl, dl, el, al, X[13], 6);
            bl = _temp[0]; dl = _temp[1];

            // The right line starts from its own copy of the original state and never reads
            // left-line variables. Its helpers apply the functions in reverse order: this first
            // group's RightRound1 uses F5.
            _temp = RightRound1(ar, br, cr, dr, er, X[5], 8);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound1(er, ar, br, cr, dr, X[14], 9);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound1(dr, er, ar, br, cr, X[7], 9);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound1(cr, dr, er, ar, br, X[0], 11);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound1(br, cr, dr, er, ar, X[9], 13);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound1(ar, br, cr, dr, er, X[2], 15);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound1(er, ar, br, cr, dr, X[11], 15);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound1(dr, er, ar, br, cr, X[4], 5);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound1(cr, dr, er, ar, br, X[13], 7);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound1(br, cr, dr, er, ar, X[6], 7);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound1(ar, br, cr, dr, er, X[15], 8);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound1(er, ar, br, cr, dr, X[8], 11);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound1(dr, er, ar, br, cr, X[1], 14);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound1(cr, dr, er, ar, br, X[10], 14);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound1(br, cr, dr, er, ar, X[3], 12);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound1(ar, br, cr, dr, er, X[12], 6);
            ar = _temp[0]; cr = _temp[1];
            // Second right group, with F4 and its own constant.
            _temp = RightRound2(er, ar, br, cr, dr, X[6], 9);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound2(dr, er, ar, br, cr, X[11], 13);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound2(cr, dr, er, ar, br, X[3], 15);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound2(br, cr, dr, er, ar, X[7], 7);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound2(ar, br, cr, dr, er, X[0], 12);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound2(er, ar, br, cr, dr, X[13], 8);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound2(dr, er, ar, br, cr, X[5], 9);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound2(cr, dr, er, ar, br, X[10], 11);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound2(br, cr, dr, er, ar, X[14], 7);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound2(ar, br, cr, dr, er, X[15], 7);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound2(er, ar, br, cr, dr, X[8], 12);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound2(dr, er, ar, br, cr, X[12], 7);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound2(cr, dr, er, ar, br, X[4], 6);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound2(br, cr, dr, er, ar, X[9], 15);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound2(ar, br, cr, dr, er, X[1], 13);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound2(er, ar, br, cr, dr, X[2], 11);
            er = _temp[0]; br = _temp[1];
            // Third right group, with F3 and a constant different from the left line's third
            // group.
            _temp = RightRound3(dr, er, ar, br, cr, X[15], 9);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound3(cr, dr, er, ar, br, X[5], 7);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound3(br, cr, dr, er, ar, X[1], 15);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound3(ar, br, cr, dr, er, X[3], 11);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound3(er, ar, br, cr, dr, X[7], 8);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound3(dr, er, ar, br, cr, X[14], 6);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound3(cr, dr, er, ar, br, X[6], 6);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound3(br, cr, dr, er, ar, X[9], 14);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound3(ar, br, cr, dr, er, X[11], 12);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound3(er, ar, br, cr, dr, X[8], 13);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound3(dr, er, ar, br, cr, X[12], 5);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound3(cr, dr, er, ar, br, X[2], 14);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound3(br, cr, dr, er, ar, X[10], 13);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound3(ar, br, cr, dr, er, X[0], 13);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound3(er, ar, br, cr, dr, X[4], 7);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound3(dr, er, ar, br, cr, X[13], 5);
            dr = _temp[0]; ar = _temp[1];
            // Fourth right group, with F2.
            _temp = RightRound4(cr, dr, er, ar, br, X[8], 15);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound4(br, cr, dr, er, ar, X[6], 5);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound4(ar, br, cr, dr, er, X[4], 8);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound4(er, ar, br, cr, dr, X[1], 11);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound4(dr, er, ar, br, cr, X[3], 14);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound4(cr, dr, er, ar, br, X[11], 14);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound4(br, cr, dr, er, ar, X[15], 6);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound4(ar, br, cr, dr, er, X[0], 14);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound4(er, ar, br, cr, dr, X[5], 6);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound4(dr, er, ar, br, cr, X[12], 9);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound4(cr, dr, er, ar, br, X[2], 12);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound4(br, cr, dr, er, ar, X[13], 9);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound4(ar, br, cr, dr, er, X[9], 12);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound4(er, ar, br, cr, dr, X[7], 5);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound4(dr, er, ar, br, cr, X[10], 15);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound4(cr, dr, er, ar, br, X[14], 8);
            cr = _temp[0]; er = _temp[1];
            // Last right group: F1 with no added constant, mirroring the left line's first group.
            _temp = RightRound5(br, cr, dr, er, ar, X[12], 8);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound5(ar, br, cr, dr, er, X[15], 5);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound5(er, ar, br, cr, dr, X[10], 12);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound5(dr, er, ar, br, cr, X[4], 9);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound5(cr, dr, er, ar, br, X[1], 12);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound5(br, cr, dr, er, ar, X[5], 5);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound5(ar, br, cr, dr, er, X[8], 14);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound5(er, ar, br, cr, dr, X[7], 6);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound5(dr, er, ar, br, cr, X[6], 8);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound5(cr, dr, er, ar, br, X[2], 13);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound5(br, cr, dr, er, ar, X[13], 6);
            br = _temp[0]; dr = _temp[1];
            _temp = RightRound5(ar, br, cr, dr, er, X[14], 5);
            ar = _temp[0]; cr = _temp[1];
            _temp = RightRound5(er, ar, br, cr, dr, X[0], 15);
            er = _temp[0]; br = _temp[1];
            _temp = RightRound5(dr, er, ar, br, cr, X[3], 13);
            dr = _temp[0]; ar = _temp[1];
            _temp = RightRound5(cr, dr, er, ar, br, X[9], 11);
            cr = _temp[0]; er = _temp[1];
            _temp = RightRound5(br, cr, dr, er, ar, X[11], 11);
            br = _temp[0]; dr = _temp[1];

            // Each new state word is the sum of one old state word, one left-line word and one
            // right-line word, with the pairings offset by one position. dr temporarily holds the
            // new state[0] because state[1] must be read before the next line overwrites it. For
            // the same reason, state[0] is replaced last, after state[4] has used its old value.
            dr = dr + cl + state[1];
            state[1] = state[2] + dl + er;
            state[2] = state[3] + el + ar;
            state[3] = state[4] + al + br;
            state[4] = state[0] + bl + cr;
            state[0] = dr;
        }


        /// <summary>
        /// Reads four bytes starting at c[II] as a little-endian word; bytes 01 02 03 04 give
        /// 0x04030201. The caller must make sure II+3 lies inside c.
        /// </summary>
        private static uint ReadUInt32LE(byte[] c, int II) {
            return (((((uint)c[II + 3]) << 24) & 0xff000000) |
                    ((((uint)c[II + 2]) << 16) & 0xff0000) |
                    ((((uint)c[II + 1]) << 8) & 0xff00) |
                    (((uint)c[II]) & 0xff));
        }

        /// <summary>
        /// Inverse of ReadUInt32LE: 0x67452301 is written as 01 23 45 67, starting at c[II].
        /// </summary>
        private static void WriteUInt32LE(uint I, byte[] c, int II) {
            c[II + 3] = (byte)((I >> 24) & 0xff);
            c[II + 2] = (byte)((I >> 16) & 0xff);
            c[II + 1] = (byte)((I >> 8) & 0xff);
            c[II] = (byte)(I & 0xff);
        }
        private static uint RotateLeft(uint I, uint c) {
            return ((I << (int)c | I >> (32 - (int)c)));
        }
        /// <summary>
        /// Bitwise XOR of all three inputs.
        /// </summary>
        private static uint F1(uint I, uint c, uint R) {
            return (I ^ c ^ R);
        }
        private static uint F2(uint I, uint c, uint R) {
            return (I & c) | (~I & R);
        }
        private static uint F3(uint I, uint c, uint R) {
            return ((I | ~c) ^ R);
        }
        private static uint F4(uint I, uint c, uint R) {
            return (I & R) | (c & ~R);
        }
        private static uint F5(uint I, uint c, uint R) {
            return (I ^ (c | ~R));
        }
        /// <summary>
        /// One step: a gains F(b, c, d) plus the message word X, is rotated left by k, and then
        /// gets e added; c is rotated left by 10. The additions rely on uint wraparound modulo
        /// 2^32. Only a and c change, so only those two are returned.
        /// </summary>
        private static uint[] LeftRound1(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F1(b, c, d) + X;
            // e is added after the rotation, so it is never rotated.
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }
        /// <summary>
        /// The same step as LeftRound1, but with F2 and a fixed constant added alongside X.
        /// </summary>
        private static uint[] LeftRound2(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F2(b, c, d) + X + 0x5a827999;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }

        /// <summary>
        /// The same step, with F3 and its own constant.
        /// </summary>
        private static uint[] LeftRound3(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F3(b, c, d) + X + 0x6ed9eba1;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }

        /// <summary>
        /// The same step, with F4 and its own constant.
        /// </summary>
        private static uint[] LeftRound4(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F4(b, c, d) + X + 0x8f1bbcdc;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }

        /// <summary>
        /// The same step, with F5 and its own constant, used by the last left group.
        /// </summary>
        private static uint[] LeftRound5(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F5(b, c, d) + X + 0xa953fd4e;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }

        /// <summary>
        /// Same body as LeftRound1, F1 with no constant, but used by the right line's last group.
        /// </summary>
        private static uint[] RightRound5(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F1(b, c, d) + X;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }

        /// <summary>
        /// F2 with a right-line constant; used by the fourth right group.
        /// </summary>
        private static uint[] RightRound4(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F2(b, c, d) + X + 0x7a6d76e9;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }

        /// <summary>
        /// F3 with a constant different from LeftRound3's; used by the third right group.
        /// </summary>
        private static uint[] RightRound3(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F3(b, c, d) + X + 0x6d703ef3;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }

        /// <summary>
        /// F4 with a right-line constant; used by the second right group.
        /// </summary>
        private static uint[] RightRound2(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F4(b, c, d) + X + 0x5c4dd124;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }

        /// <summary>
        /// F5 with a right-line constant; used by the first right group.
        /// </summary>
        private static uint[] RightRound1(uint a, uint b, uint c, uint d, uint e, uint X, uint k) {
            a += F5(b, c, d) + X + 0x50a28be6;
            a = RotateLeft(a, k) + e;
            c = RotateLeft(c, 10);
            uint[] result = new uint[2];
            result[0] = a;
            result[1] = c;
            return result;
        }
	}
}
