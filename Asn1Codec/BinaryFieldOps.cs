/*
 * Provides multiword modular arithmetic and elliptic-curve point routines on BinaryPolynomial
 * values, in two families. One family is built on carrying addition, subtraction and halving
 * modulo an odd modulus (AddModN, SubtractModN, HalveModN) plus MultiplyModCore. The other is
 * built on word-wise XOR, comb-order accumulation and table lookups (XorWords, MultiplyPolynomial,
 * SquareBitSpread). In each family, results pass through a dispatcher keyed by an integer fieldId.
 * DispatchFieldOp picks a fixed-layout ExpChain routine, ReduceBinaryField521 or a general
 * fallback; DispatchReduction picks a fixed shift-and-fold routine or ReduceByShiftSubtract.
 * Inversion, root-finding, point addition, doubling and left-to-right scalar loops are layered on
 * top, and across the point methods an x whose T is 0 marks the neutral result.
 */
using System.Security.Cryptography;

namespace Asn1Codec {
    /// <summary>
    /// All members are static and no state is kept between calls apart from SpreadTable, which is
    /// only read. Methods write their results into BinaryPolynomial arguments supplied by the
    /// caller, and many fix the result's T to modulus.T so that later loops bounded by modulus.T
    /// read defined words.
    /// </summary>
    internal sealed class BinaryFieldOps {
        /// <summary>
        /// Folds a value held in up to 12 words into sum, starting from the low six words plus
        /// three layouts of the upper six passed through j, and then moves the outcome back into
        /// value with t. With upper words w6..w11, the layouts are (w6, w7, w6, w7), (0, 0, w8, w9,
        /// w8, w9) and (w10, w11) repeated three times. sum and term are caller scratch objects
        /// that this method overwrites, so neither may be value.
        /// </summary>
        public static void ExpChain12(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial sum, BinaryPolynomial term) {
            // Zeroes every word from T up to index 11, so the fixed reads of words 6 to 11 below
            // see zeros rather than leftover data when value is shorter than 12 words.
            int index = value.T;
            while (index < 12) {
                value.ud[index] = 0;
                index++;
            }
            // The low six words go into sum as they are. Each term below places upper words at
            // word offsets 0, 2 and 4.
            sum.ud[0] = value.ud[0];
            sum.ud[1] = value.ud[1];
            sum.ud[2] = value.ud[2];
            sum.ud[3] = value.ud[3];
            sum.ud[4] = value.ud[4];
            sum.ud[5] = value.ud[5];
            sum.T = 6;
            term.ud[0] = value.ud[6];
            term.ud[1] = value.ud[7];
            term.ud[2] = value.ud[6];
            term.ud[3] = value.ud[7];
            term.T = 4;
            BinaryPolynomial.j(sum, term, sum);
            // Words 0 and 1 are cleared so that this layout starts at word offset 2; words 2 to 5
            // are rewritten.
            term.ud[0] = 0;
            term.ud[1] = 0;
            term.ud[2] = value.ud[8];
            term.ud[3] = value.ud[9];
            term.ud[4] = value.ud[8];
            term.ud[5] = value.ud[9];
            term.T = 6;
            BinaryPolynomial.j(sum, term, sum);
            term.ud[0] = value.ud[10];
            term.ud[1] = value.ud[11];
            term.ud[2] = value.ud[10];
            term.ud[3] = value.ud[11];
            term.ud[4] = value.ud[10];
            term.ud[5] = value.ud[11];
            term.T = 6;
            BinaryPolynomial.j(sum, term, sum);
            // Trims sum.T down past high zero words, stopping at index 0 so a zero sum keeps T of
            // 1. The b and G loop that follows then sees the trimmed length.
            index = sum.T - 1;
            while (index > 0 && sum.ud[index] == 0) {
                index--;
            }
            sum.T = index + 1;
            while (BinaryPolynomial.b(sum, modulus)) BinaryPolynomial.G(sum, modulus, sum);
            // value is overwritten only here, after every layout has read its upper words.
            BinaryPolynomial.t(ref value, sum);
        }
        /// <summary>
        /// Same folding pattern for up to 14 words: sum takes words 0 to 6, two layouts are passed
        /// through j, and two more go through G after trimming, each preceded by j with modulus
        /// when b(term, sum) holds. With upper words w7..w13, the j layouts are
        /// (0,0,0,w7,w8,w9,w10) and (0,0,0,w11,w12,w13,0), and the G layouts are (w7..w13) and
        /// (w11,w12,w13).
        /// </summary>
        public static void ExpChain14(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial sum, BinaryPolynomial term) {
            int index = value.T;
            while (index < 14) {
                value.ud[index] = 0;
                index++;
            }
            // Both scratch objects get T of 7 up front, and term keeps that T for the two j calls.
            sum.T = 7;
            term.T = 7;
            sum.ud[0] = value.ud[0];
            sum.ud[1] = value.ud[1];
            sum.ud[2] = value.ud[2];
            sum.ud[3] = value.ud[3];
            sum.ud[4] = value.ud[4];
            sum.ud[5] = value.ud[5];
            sum.ud[6] = value.ud[6];
            term.ud[0] = 0;
            term.ud[1] = 0;
            term.ud[2] = 0;
            term.ud[3] = value.ud[7];
            term.ud[4] = value.ud[8];
            term.ud[5] = value.ud[9];
            term.ud[6] = value.ud[10];
            BinaryPolynomial.j(sum, term, sum);
            // Only words 3 to 6 change here; words 0 to 2 are still zero from the previous layout.
            term.ud[3] = value.ud[11];
            term.ud[4] = value.ud[12];
            term.ud[5] = value.ud[13];
            term.ud[6] = 0;
            BinaryPolynomial.j(sum, term, sum);
            term.ud[0] = value.ud[7];
            term.ud[1] = value.ud[8];
            term.ud[2] = value.ud[9];
            term.ud[3] = value.ud[10];
            term.ud[4] = value.ud[11];
            term.ud[5] = value.ud[12];
            term.ud[6] = value.ud[13];
            // term is trimmed past high zero words before b and G see it. When b(term, sum) holds,
            // modulus goes through j into sum first, and only then does G take term from sum.
            index = term.T - 1;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            // Only three words carry data; words 3 to 6 are cleared so that words left over from
            // the previous layout do not leak in.
            term.ud[0] = value.ud[11];
            term.ud[1] = value.ud[12];
            term.ud[2] = value.ud[13];
            term.ud[3] = 0;
            term.ud[4] = 0;
            term.ud[5] = 0;
            term.ud[6] = 0;
            // The trim starts at index 2 because words 3 to 6 were just cleared.
            index = 2;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            // Same final trim as in ExpChain12, keeping at least one word before the b and G loop.
            index = sum.T - 1;
            while (index > 0 && sum.ud[index] == 0) {
                index--;
            }
            sum.T = index + 1;
            while (BinaryPolynomial.b(sum, modulus)) BinaryPolynomial.G(sum, modulus, sum);
            // t moves the result back into value after the last read of value's upper words.
            BinaryPolynomial.t(ref value, sum);
        }
        /// <summary>
        /// Same pattern for up to 16 words, with sum built from words 0 to 7. With upper words
        /// w8..w15, the layouts (0,0,0,w11,w12,w13,w14,w15) and (0,0,0,w12,w13,w14,w15,0) each go
        /// through j twice. The layouts (w8,w9,w10,0,0,0,w14,w15) and
        /// (w9,w10,w11,w13,w14,w15,w13,w8) go through j once. Four more layouts go through G, each
        /// preceded by j with modulus when b(term, sum) holds.
        /// </summary>
        public static void ExpChain16(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial sum, BinaryPolynomial term) {
            int index = value.T;
            while (index < 16) {
                value.ud[index] = 0;
                index++;
            }
            // Both scratch objects start at T of 8; term keeps that T until the G layouts trim it.
            sum.T = 8;
            term.T = 8;
            sum.ud[0] = value.ud[0];
            sum.ud[1] = value.ud[1];
            sum.ud[2] = value.ud[2];
            sum.ud[3] = value.ud[3];
            sum.ud[4] = value.ud[4];
            sum.ud[5] = value.ud[5];
            sum.ud[6] = value.ud[6];
            sum.ud[7] = value.ud[7];
            term.ud[0] = 0;
            term.ud[1] = 0;
            term.ud[2] = 0;
            term.ud[3] = value.ud[11];
            term.ud[4] = value.ud[12];
            term.ud[5] = value.ud[13];
            term.ud[6] = value.ud[14];
            term.ud[7] = value.ud[15];
            // This layout goes through j twice in a row, with term unchanged between the calls.
            BinaryPolynomial.j(sum, term, sum);
            BinaryPolynomial.j(sum, term, sum);
            term.ud[0] = 0;
            term.ud[1] = 0;
            term.ud[2] = 0;
            term.ud[3] = value.ud[12];
            term.ud[4] = value.ud[13];
            term.ud[5] = value.ud[14];
            term.ud[6] = value.ud[15];
            term.ud[7] = 0;
            // The second doubled layout is the first one moved down one word, with word 7 cleared.
            BinaryPolynomial.j(sum, term, sum);
            BinaryPolynomial.j(sum, term, sum);
            // Words 3 to 5 are cleared here, so nothing from the doubled layouts remains between
            // the copied words.
            term.ud[0] = value.ud[8];
            term.ud[1] = value.ud[9];
            term.ud[2] = value.ud[10];
            term.ud[3] = 0;
            term.ud[4] = 0;
            term.ud[5] = 0;
            term.ud[6] = value.ud[14];
            term.ud[7] = value.ud[15];
            BinaryPolynomial.j(sum, term, sum);
            term.ud[0] = value.ud[9];
            term.ud[1] = value.ud[10];
            term.ud[2] = value.ud[11];
            term.ud[3] = value.ud[13];
            term.ud[4] = value.ud[14];
            term.ud[5] = value.ud[15];
            term.ud[6] = value.ud[13];
            term.ud[7] = value.ud[8];
            BinaryPolynomial.j(sum, term, sum);
            // The four G layouts are (w11,w12,w13,0,0,0,w8,w10), (w12,w13,w14,w15,0,0,w9,w11),
            // (w13,w14,w15,w8,w9,w10,0,w12) and (w14,w15,0,w9,w10,w11,0,w13).
            term.ud[0] = value.ud[11];
            term.ud[1] = value.ud[12];
            term.ud[2] = value.ud[13];
            term.ud[3] = 0;
            term.ud[4] = 0;
            term.ud[5] = 0;
            term.ud[6] = value.ud[8];
            term.ud[7] = value.ud[10];
            // Each G layout is trimmed from index 7, so term.T reflects its highest nonzero word
            // before b and G use it.
            index = 7;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            term.ud[0] = value.ud[12];
            term.ud[1] = value.ud[13];
            term.ud[2] = value.ud[14];
            term.ud[3] = value.ud[15];
            term.ud[4] = 0;
            term.ud[5] = 0;
            term.ud[6] = value.ud[9];
            term.ud[7] = value.ud[11];
            index = 7;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            term.ud[0] = value.ud[13];
            term.ud[1] = value.ud[14];
            term.ud[2] = value.ud[15];
            term.ud[3] = value.ud[8];
            term.ud[4] = value.ud[9];
            term.ud[5] = value.ud[10];
            term.ud[6] = 0;
            term.ud[7] = value.ud[12];
            index = 7;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            term.ud[0] = value.ud[14];
            term.ud[1] = value.ud[15];
            term.ud[2] = 0;
            term.ud[3] = value.ud[9];
            term.ud[4] = value.ud[10];
            term.ud[5] = value.ud[11];
            term.ud[6] = 0;
            term.ud[7] = value.ud[13];
            index = 7;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            // Same final trim of sum before the b and G loop.
            index = sum.T - 1;
            while (index > 0 && sum.ud[index] == 0) {
                index--;
            }
            sum.T = index + 1;
            while (BinaryPolynomial.b(sum, modulus)) BinaryPolynomial.G(sum, modulus, sum);
            // The result replaces value only after every layout has been read from it.
            BinaryPolynomial.t(ref value, sum);
        }
        /// <summary>
        /// Same pattern for up to 24 words, with sum built from words 0 to 11. With upper words
        /// w12..w23, the j layouts are (0,0,0,0,w21,w22,w23) twice, w12..w23 in order,
        /// (w21,w22,w23,w12..w20), (0,w23,0,w20,w12..w19), (0,0,0,0,w20..w23) and
        /// (w20,0,0,w21,w22,w23). The G layouts are (w23,w12..w22), (0,w20..w23) and
        /// (0,0,0,w23,w23), each preceded by j with modulus when b(term, sum) holds.
        /// </summary>
        public static void ExpChain24(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial sum, BinaryPolynomial term) {
            int index = value.T;
            while (index < 24) {
                value.ud[index] = 0;
                index++;
            }
            // Both scratch objects start at T of 12; term keeps that width through all the j
            // layouts.
            sum.T = 12;
            term.T = 12;
            sum.ud[0] = value.ud[0];
            sum.ud[1] = value.ud[1];
            sum.ud[2] = value.ud[2];
            sum.ud[3] = value.ud[3];
            sum.ud[4] = value.ud[4];
            sum.ud[5] = value.ud[5];
            sum.ud[6] = value.ud[6];
            sum.ud[7] = value.ud[7];
            sum.ud[8] = value.ud[8];
            sum.ud[9] = value.ud[9];
            sum.ud[10] = value.ud[10];
            sum.ud[11] = value.ud[11];
            // Words 7 to 11 are cleared explicitly, since term may hold words from an earlier
            // call.
            term.ud[0] = 0;
            term.ud[1] = 0;
            term.ud[2] = 0;
            term.ud[3] = 0;
            term.ud[4] = value.ud[21];
            term.ud[5] = value.ud[22];
            term.ud[6] = value.ud[23];
            term.ud[7] = 0;
            term.ud[8] = 0;
            term.ud[9] = 0;
            term.ud[10] = 0;
            term.ud[11] = 0;
            // This layout goes through j twice without change.
            BinaryPolynomial.j(sum, term, sum);
            BinaryPolynomial.j(sum, term, sum);
            term.ud[0] = value.ud[12];
            term.ud[1] = value.ud[13];
            term.ud[2] = value.ud[14];
            term.ud[3] = value.ud[15];
            term.ud[4] = value.ud[16];
            term.ud[5] = value.ud[17];
            term.ud[6] = value.ud[18];
            term.ud[7] = value.ud[19];
            term.ud[8] = value.ud[20];
            term.ud[9] = value.ud[21];
            term.ud[10] = value.ud[22];
            term.ud[11] = value.ud[23];
            BinaryPolynomial.j(sum, term, sum);
            // The three top words are rotated down to offset 0 and w12..w20 follow them.
            term.ud[0] = value.ud[21];
            term.ud[1] = value.ud[22];
            term.ud[2] = value.ud[23];
            term.ud[3] = value.ud[12];
            term.ud[4] = value.ud[13];
            term.ud[5] = value.ud[14];
            term.ud[6] = value.ud[15];
            term.ud[7] = value.ud[16];
            term.ud[8] = value.ud[17];
            term.ud[9] = value.ud[18];
            term.ud[10] = value.ud[19];
            term.ud[11] = value.ud[20];
            BinaryPolynomial.j(sum, term, sum);
            term.ud[0] = 0;
            term.ud[1] = value.ud[23];
            term.ud[2] = 0;
            term.ud[3] = value.ud[20];
            term.ud[4] = value.ud[12];
            term.ud[5] = value.ud[13];
            term.ud[6] = value.ud[14];
            term.ud[7] = value.ud[15];
            term.ud[8] = value.ud[16];
            term.ud[9] = value.ud[17];
            term.ud[10] = value.ud[18];
            term.ud[11] = value.ud[19];
            BinaryPolynomial.j(sum, term, sum);
            // Words 0 and 2 are already zero from the previous layout, so only word 1 and words 3
            // and up are rewritten.
            term.ud[1] = 0;
            term.ud[3] = 0;
            term.ud[4] = value.ud[20];
            term.ud[5] = value.ud[21];
            term.ud[6] = value.ud[22];
            term.ud[7] = value.ud[23];
            term.ud[8] = 0;
            term.ud[9] = 0;
            term.ud[10] = 0;
            term.ud[11] = 0;
            BinaryPolynomial.j(sum, term, sum);
            // Words 1 and 2 stay zero from the previous layout.
            term.ud[0] = value.ud[20];
            term.ud[3] = value.ud[21];
            term.ud[4] = value.ud[22];
            term.ud[5] = value.ud[23];
            term.ud[6] = 0;
            term.ud[7] = 0;
            term.ud[8] = 0;
            term.ud[9] = 0;
            term.ud[10] = 0;
            term.ud[11] = 0;
            BinaryPolynomial.j(sum, term, sum);
            term.ud[0] = value.ud[23];
            term.ud[1] = value.ud[12];
            term.ud[2] = value.ud[13];
            term.ud[3] = value.ud[14];
            term.ud[4] = value.ud[15];
            term.ud[5] = value.ud[16];
            term.ud[6] = value.ud[17];
            term.ud[7] = value.ud[18];
            term.ud[8] = value.ud[19];
            term.ud[9] = value.ud[20];
            term.ud[10] = value.ud[21];
            term.ud[11] = value.ud[22];
            // The trim starts from index 11 so that term.T matches this layout's highest nonzero
            // word before b and G see it.
            index = 11;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            // All twelve words are set again, so nothing from the previous G layout remains.
            term.ud[0] = 0;
            term.ud[1] = value.ud[20];
            term.ud[2] = value.ud[21];
            term.ud[3] = value.ud[22];
            term.ud[4] = value.ud[23];
            term.ud[5] = 0;
            term.ud[6] = 0;
            term.ud[7] = 0;
            term.ud[8] = 0;
            term.ud[9] = 0;
            term.ud[10] = 0;
            term.ud[11] = 0;
            index = 11;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            // Word 0 stays zero from the previous layout; only words 3 and 4 carry w23.
            term.ud[1] = 0;
            term.ud[2] = 0;
            term.ud[3] = value.ud[23];
            term.ud[4] = value.ud[23];
            term.ud[5] = 0;
            term.ud[6] = 0;
            term.ud[7] = 0;
            term.ud[8] = 0;
            term.ud[9] = 0;
            term.ud[10] = 0;
            term.ud[11] = 0;
            index = 11;
            while (index > 0 && term.ud[index] == 0) {
                index--;
            }
            term.T = index + 1;
            if (BinaryPolynomial.b(term, sum)) BinaryPolynomial.j(sum, modulus, sum);
            BinaryPolynomial.G(sum, term, sum);
            // Final trim of sum, keeping at least one word.
            index = sum.T - 1;
            while (index > 0 && sum.ud[index] == 0) {
                index--;
            }
            sum.T = index + 1;
            while (BinaryPolynomial.b(sum, modulus)) BinaryPolynomial.G(sum, modulus, sum);
            // The result replaces value after the last layout has read it.
            BinaryPolynomial.t(ref value, sum);
        }
        /// <summary>
        /// Splits a value of up to 34 words at bit 521. high receives bits 521 and up, shifted down
        /// to bit 0 across 17 words, while value keeps bits 0 to 520. j then combines the two into
        /// value before the G loop, guarded by b against modulus, runs. high is caller scratch.
        /// </summary>
        public static void ReduceBinaryField521(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial high) {
            // Zero-padding to 35 words covers the read of ud[index + 17] at index 16, which
            // reaches word 33.
            int index = value.T;
            while (index < 35) {
                value.ud[index] = 0;
                index++;
            }
            high.T = 17;
            index = 0;
            while (index < 17) {
                // Word 16 starts at bit 512, so dropping its low 9 bits and pulling 23 bits from
                // the next word yields the 32 bits starting at 521 + 32 * index. For example, at
                // index 0 bit 9 of word 16, which is bit 521, lands at bit 0 of high.
                high.ud[index] = (value.ud[index + 16] >> 9) | (value.ud[index + 17] << 23);
                index++;
            }
            // 511 keeps the low 9 bits of word 16, which are bits 512 to 520, so value keeps
            // exactly bits 0 to 520 once words 17 to 33 are cleared below.
            value.ud[16] &= 511;
            index = 17;
            while (index < 34) {
                value.ud[index] = 0;
                index++;
            }
            value.T = 17;
            BinaryPolynomial.j(value, high, value);
            // Trims value.T past high zero words, keeping at least one, before the b and G loop.
            index = value.T - 1;
            while (index > 0 && value.ud[index] == 0) {
                index--;
            }
            value.T = index + 1;
            while (BinaryPolynomial.b(value, modulus)) BinaryPolynomial.G(value, modulus, value);
        }
        /// <summary>
        /// Folds bits 163 and up back into six words in place. The shifts send bit p to p-163,
        /// p-160, p-157 and p-156, which is the identity x^163 = x^7 + x^6 + x^3 + 1 in polynomials
        /// over GF(2). Words 6 to 10 are read whatever T is, so they must hold data or zeros.
        /// MultiplyPolynomial writes 13 words and SquareBitSpread writes 12 for a six-word operand.
        /// </summary>
        public static void ReduceBinaryField163(BinaryPolynomial value) {
            // Words are processed from the top down, so any bits that a fold pushes into word
            // index-4 at or above word 6 are folded again when the loop reaches that word.
            int index = 10;
            while (index >= 6) {
                uint word = value.ud[index];
                // Trace: bit b of word index is p = 32 * index + b, and word << 29 into word
                // index-6 puts it at p - 163. Into word index-5, the shifts by 4, 3, 0 and right
                // by 3 give p-156, p-157, p-160 and p-163, the last catching bits the shift by 29
                // pushed out. Word index-4 takes what the shifts by 4 and 3 push out, via the
                // shifts right by 28 and 29.
                value.ud[index - 6] ^= word << 29;
                value.ud[index - 5] ^= (word << 4) ^ (word << 3) ^ word ^ (word >> 3);
                value.ud[index - 4] ^= (word >> 28) ^ (word >> 29);
                index--;
            }
            // After the loop, bits 163 and up sit only in word 5 from bit 3 upward. top holds
            // these 29 bits at bit 0, and they are folded at offsets 0, 3, 6 and 7; the shifts
            // right by 25 and 26 carry what the shifts by 7 and 6 push past word 0.
            uint top = value.ud[5] >> 3;
            value.ud[0] ^= (top << 7) ^ (top << 6) ^ (top << 3) ^ top;
            value.ud[1] ^= (top >> 25) ^ (top >> 26);
            // 7 keeps bits 160 to 162, the last ones below 163.
            value.ud[5] &= 7;
            // Words from 6 up to the incoming T are cleared, and T becomes 6.
            index = 6;
            while (index < value.T) {
                value.ud[index] = 0;
                index++;
            }
            value.T = 6;
        }
        /// <summary>
        /// Same in-place fold for bits 233 and up into eight words. word &lt;&lt; 23 into index-8
        /// and word &gt;&gt; 9 into index-7 send bit p to p-233, while word &lt;&lt; 1 into index-5
        /// and word &gt;&gt; 31 into index-4 send it to p-159. This is the identity x^233 = x^74 +
        /// 1. Words 8 to 15 are read whatever T is.
        /// </summary>
        public static void ReduceBinaryField233(BinaryPolynomial value) {
            int index = 15;
            while (index >= 8) {
                uint word = value.ud[index];
                value.ud[index - 8] ^= word << 23;
                value.ud[index - 7] ^= word >> 9;
                value.ud[index - 5] ^= word << 1;
                value.ud[index - 4] ^= word >> 31;
                index--;
            }
            // top holds the 23 bits from bit 233 up, found in word 7. XOR into word 0 maps them to
            // bit 0, while top << 10 into word 2 and top >> 22 into word 3 map them to bit 74 and
            // up. 511 keeps bits 224 to 232.
            uint top = value.ud[7] >> 9;
            value.ud[0] ^= top;
            value.ud[2] ^= top << 10;
            value.ud[3] ^= top >> 22;
            value.ud[7] &= 511;
            // Words from 8 up to the incoming T are cleared, and T becomes 8.
            index = 8;
            while (index < value.T) {
                value.ud[index] = 0;
                index++;
            }
            value.T = 8;
        }
        /// <summary>
        /// Fold for bits 283 and up into nine words. The four left shifts into index-9 send bit p
        /// to p-283, p-278, p-276 and p-271, and the matching right shifts into index-8 catch the
        /// bits those shifts push out. This is the identity x^283 = x^12 + x^7 + x^5 + 1. Words 9
        /// to 17 are read whatever T is.
        /// </summary>
        public static void ReduceBinaryField283(BinaryPolynomial value) {
            int index = 17;
            while (index >= 9) {
                uint word = value.ud[index];
                value.ud[index - 9] ^= (word << 5) ^ (word << 10) ^ (word << 12) ^ (word << 17);
                value.ud[index - 8] ^= (word >> 27) ^ (word >> 22) ^ (word >> 20) ^ (word >> 15);
                index--;
            }
            // top holds the five bits 283 to 287 from word 8. Its folds at offsets 0, 5, 7 and 12
            // reach at most bit 16, so they stay inside word 0. 134217727 keeps the low 27 bits of
            // word 8.
            uint top = value.ud[8] >> 27;
            value.ud[0] ^= top ^ (top << 5) ^ (top << 7) ^ (top << 12);
            value.ud[8] &= 134217727;
            index = 9;
            while (index < value.T) {
                value.ud[index] = 0;
                index++;
            }
            value.T = 9;
        }
        /// <summary>
        /// Fold for bits 409 and up into 13 words. word &lt;&lt; 7 into index-13 and word &gt;&gt;
        /// 25 into index-12 send bit p to p-409, while word &lt;&lt; 30 into index-11 and word
        /// &gt;&gt; 2 into index-10 send it to p-322. This is the identity x^409 = x^87 + 1. Words
        /// 13 to 25 are read whatever T is.
        /// </summary>
        public static void ReduceBinaryField409(BinaryPolynomial value) {
            int index = 25;
            while (index >= 13) {
                uint word = value.ud[index];
                value.ud[index - 13] ^= word << 7;
                value.ud[index - 12] ^= word >> 25;
                value.ud[index - 11] ^= word << 30;
                value.ud[index - 10] ^= word >> 2;
                index--;
            }
            // top holds the seven bits from bit 409 up, found in word 12. XOR into word 0 maps
            // them to bit 0, and top << 23 into word 2 maps them to bits 87 to 93, all inside word
            // 2. 33554431 keeps the low 25 bits of word 12.
            uint top = value.ud[12] >> 25;
            value.ud[0] ^= top;
            value.ud[2] ^= top << 23;
            value.ud[12] &= 33554431;
            index = 13;
            while (index < value.T) {
                value.ud[index] = 0;
                index++;
            }
            value.T = 13;
        }
        /// <summary>
        /// Fold for bits 571 and up into 18 words. Left shifts by 5, 7, 10 and 15 into index-18
        /// send bit p to p-571, p-569, p-566 and p-561, with matching right shifts into index-17
        /// for the bits they push out. This is the identity x^571 = x^10 + x^5 + x^2 + 1. Words 18
        /// to 35 are read whatever T is.
        /// </summary>
        public static void ReduceBinaryField571(BinaryPolynomial value) {
            int index = 35;
            while (index >= 18) {
                uint word = value.ud[index];
                value.ud[index - 18] ^= (word << 5) ^ (word << 7) ^ (word << 10) ^ (word << 15);
                value.ud[index - 17] ^= (word >> 27) ^ (word >> 25) ^ (word >> 22) ^ (word >> 17);
                index--;
            }
            // top holds bits 571 to 575 from word 17 and is folded at offsets 0, 2, 5 and 10
            // within word 0. 134217727 keeps bits 544 to 570.
            uint top = value.ud[17] >> 27;
            value.ud[0] ^= top ^ (top << 2) ^ (top << 5) ^ (top << 10);
            value.ud[17] &= 134217727;
            // Words from 18 up to the incoming T are cleared, and T becomes 18.
            index = 18;
            while (index < value.T) {
                value.ud[index] = 0;
                index++;
            }
            value.T = 18;
        }
        /// <summary>
        /// Gives target the width of size and zeroes exactly those words. Words of target above
        /// size.T keep whatever they held.
        /// </summary>
        public static void SetZero(ref BinaryPolynomial target, BinaryPolynomial size) {
            target.T = size.T;
            for (int index = 0; index < target.T; index++) {
                target.ud[index] = 0;
            }
        }
        /// <summary>
        /// Like SetZero, but word 0 becomes 1. This is the shape IsOne tests for.
        /// </summary>
        public static void SetOne(ref BinaryPolynomial target, BinaryPolynomial size) {
            target.T = size.T;
            target.ud[0] = 1;
            for (int index = 1; index < target.T; index++) {
                target.ud[index] = 0;
            }
        }
        /// <summary>
        /// Sets target.T from size, copies T - 1 words of BinaryPolynomial.uc.ud into target
        /// starting at word 1, and places word at index 0. PointScalarMultiply calls it with word 3
        /// to build the value whose sum with coeffA decides isMinusThree.
        /// </summary>
        public static void ShiftInWord(ref BinaryPolynomial target, BinaryPolynomial size, uint word) {
            target.T = size.T;
            System.Array.Copy(BinaryPolynomial.uc.ud, 0, target.ud, 1, target.T - 1);
            target.ud[0] = word;
        }
        /// <summary>
        /// Tests word 0 for 1 and words 1 to size.T - 1 for zero. value.T is not consulted, so
        /// words beyond value.T up to size.T take part in the test.
        /// </summary>
        public static bool IsOne(BinaryPolynomial value, BinaryPolynomial size) {
            if (value.ud[0] != 1) return false;
            for (int index = 1; index < size.T; index++)
                if (value.ud[index] != 0)
                    return false;
            return true;
        }
        /// <summary>
        /// Like IsOne, this reads size.T words regardless of value.T.
        /// </summary>
        public static bool IsZero(BinaryPolynomial value, BinaryPolynomial size) {
            for (int index = 0; index < size.T; index++)
                if (value.ud[index] != 0)
                    return false;
            return true;
        }
        /// <summary>
        /// Passes value as both the left and the right operand of MultiplyModCore. The point and
        /// root routines call it wherever an operand is combined with itself.
        /// </summary>
        public static void MultiplyModWrapper(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial scratch1, BinaryPolynomial scratch2, int fieldId, ref BinaryPolynomial result) {
            MultiplyModCore(value, value, modulus, scratch1, scratch2, fieldId, ref result);
        }
        /// <summary>
        /// Runs Y on the two operands into result, then hands result to DispatchFieldOp with
        /// fieldId, which brings it back to modulus width. scratch1 and scratch2 are overwritten.
        /// </summary>
        public static void MultiplyModCore(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, BinaryPolynomial scratch1, BinaryPolynomial scratch2, int fieldId, ref BinaryPolynomial result) {
            BinaryPolynomial.Y(left, right, ref result);
            DispatchFieldOp(ref result, modulus, scratch1, scratch2, fieldId);
        }
        /// <summary>
        /// Picks the folding routine by fieldId. The ids 24833 to 24836 select ExpChain12,
        /// ExpChain14, ExpChain16 and ExpChain24, and 24837 selects ReduceBinaryField521. Any other
        /// id falls through to k followed by t into value rather than failing.
        /// </summary>
        public static void DispatchFieldOp(ref BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial scratch1, BinaryPolynomial scratch2, int fieldId) {
            switch (fieldId) {
                case 24833:
                    ExpChain12(value, modulus, scratch1, scratch2);
                    break;
                case 24834:
                    ExpChain14(value, modulus, scratch1, scratch2);
                    break;
                case 24835:
                    ExpChain16(value, modulus, scratch1, scratch2);
                    break;
                case 24836:
                    ExpChain24(value, modulus, scratch1, scratch2);
                    break;
                case 24837:
                    ReduceBinaryField521(value, modulus, scratch1);
                    break;
                default:
                    BinaryPolynomial.k(value, modulus, ref scratch1);
                    BinaryPolynomial.t(ref value, scratch1);
                    break;
            }
            // Afterwards value is zero-padded up to modulus.T and T is set to modulus.T. Because
            // of this, AddModN, CompareWords and the other loops bounded by modulus.T read no
            // stale words above the result.
            for (int index = value.T; index < modulus.T; index++)
                value.ud[index] = 0;
            value.T = modulus.T;
        }
        /// <summary>
        /// Compares left and right as unsigned multiword numbers over size.T words, from the top
        /// word down; the first word that differs decides between 1 and -1. For example, with two
        /// words, left (ud[1] = 1, ud[0] = 0) against right (ud[1] = 0, ud[0] = 4294967295) returns
        /// 1. The T of left and right is ignored.
        /// </summary>
        public static int CompareWords(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial size) {
            for (int index = size.T - 1; index >= 0; index--) {
                if (left.ud[index] == right.ud[index])
                    continue;
                if (left.ud[index] > right.ud[index])
                    return 1;
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Runs n on value, exponent and modulus into result, then zero-pads result to modulus.T
        /// words for the fixed-width routines that follow.
        /// </summary>
        public static void MultiplyWithPadding(BinaryPolynomial value, BinaryPolynomial exponent, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            BinaryPolynomial.n(value, exponent, modulus, ref result);
            for (int index = result.T; index < modulus.T; index++)
                result.ud[index] = 0;
            result.T = modulus.T;
        }
        /// <summary>
        /// Adds left and right word by word and subtracts modulus once when the sum carries out of
        /// the top word or is at least modulus. For inputs below modulus, this gives their sum
        /// modulo modulus. For example, with the one-word modulus 7, 5 + 4 = 9, which is at least
        /// 7, so the result is 2. result may be the same object as left or right, since each word
        /// is read before it is written.
        /// </summary>
        public static void AddModN(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            uint carry = 0;
            for (int index = 0; index < modulus.T; index++) {
                // Each word is split into its low 31 bits and its top bit, so the low parts plus
                // carry, at most 4294967295, fit in a uint. For example, 4294967295 + 1 gives sum
                // 2147483648, so carry becomes 1 + 0 + 1 = 2, the word is 0 and the carry into the
                // next word is 1.
                uint sum = (left.ud[index] & 2147483647) + (right.ud[index] & 2147483647) + carry;
                carry = (left.ud[index] >> 31) + (right.ud[index] >> 31) + (sum >> 31);
                // carry holds up to 3 here. carry << 31 keeps only its low bit as bit 31 of the
                // word, and the shift right by one that follows leaves the carry into the next
                // word.
                result.ud[index] = (sum & 2147483647) | (carry << 31);
                carry >>= 1;
            }
            // One subtraction is enough when both inputs are below modulus, because their sum is
            // then below twice modulus.
            if (carry != 0 || CompareWords(result, modulus, modulus) >= 0) {
                carry = 0;
                // Subtraction with borrow, with carry reused as the borrow flag, which is either 0
                // or all ones. With a borrow pending, the word becomes result - subtrahend - 1,
                // and the borrow clears only when result was strictly greater than subtrahend; an
                // equal word keeps the borrow.
                for (int index = 0; index < modulus.T; index++) {
                    uint subtrahend = modulus.ud[index];
                    if (carry != 0) {
                        if (result.ud[index] > subtrahend) carry = 0;
                        result.ud[index] = result.ud[index] - subtrahend - 1;
                    }
                    else {
                        if (result.ud[index] < subtrahend) carry = ~carry;
                        result.ud[index] -= subtrahend;
                    }
                }
            }
            // T is set to modulus.T whether or not the subtraction ran.
            result.T = modulus.T;
        }
        /// <summary>
        /// Computes left minus right modulo modulus for inputs below modulus. When left is smaller,
        /// it forms left + modulus - right in one pass; otherwise it subtracts directly. For
        /// example, with modulus 7, 2 - 5 gives 2 + 7 - 5 = 4. result may alias left or right,
        /// because the comparison reads everything first and each word index is read before it is
        /// written.
        /// </summary>
        public static void SubtractModN(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            uint sum, carry, borrow;
            if (CompareWords(left, right, modulus) < 0) {
                carry = 0;
                borrow = 0;
                for (int index = 0; index < modulus.T; index++) {
                    // The addition of modulus uses AddModN's split of each word into 31 low bits
                    // and a top bit, and the combined word then has right subtracted through a
                    // separate borrow chain in the same loop. The final carry and borrow cancel,
                    // since left + modulus - right lies between 0 and modulus.
                    sum = (left.ud[index] & 2147483647) + (modulus.ud[index] & 2147483647) + carry;
                    carry = (left.ud[index] >> 31) + (modulus.ud[index] >> 31) + (sum >> 31);
                    sum = (sum & 2147483647) | (carry << 31);
                    carry >>= 1;
                    uint subtrahend = right.ud[index];
                    if (borrow != 0) {
                        if (sum > subtrahend) borrow = 0;
                        result.ud[index] = sum - subtrahend - 1;
                    }
                    else {
                        if (sum < subtrahend) borrow = ~borrow;
                        result.ud[index] = sum - subtrahend;
                    }
                }
            }
            else {
                // left is at least right here, so the plain borrow chain finishes with no borrow
                // left over.
                borrow = 0;
                for (int index = 0; index < modulus.T; index++) {
                    uint subtrahend = right.ud[index];
                    if (borrow != 0) {
                        if (left.ud[index] > subtrahend) borrow = 0;
                        result.ud[index] = left.ud[index] - subtrahend - 1;
                    }
                    else {
                        if (left.ud[index] < subtrahend) borrow = ~borrow;
                        result.ud[index] = left.ud[index] - subtrahend;
                    }
                }
            }
            result.T = modulus.T;
        }
        /// <summary>
        /// Divides value by two modulo an odd modulus. An even value is shifted right one bit. An
        /// odd value first has modulus added, which makes it even, and the sum of up to modulus.T +
        /// 1 words is then shifted. For example, with modulus 7, 3 is odd, 3 + 7 = 10, and halving
        /// gives 5; 5 + 5 = 10 leaves 3 modulo 7.
        /// </summary>
        public static void HalveModN(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            if ((value.ud[0] & 1) != 0) {
                uint carry = 0;
                for (int index = 0; index < modulus.T; index++) {
                    uint sum = (value.ud[index] & 2147483647) + (modulus.ud[index] & 2147483647) + carry;
                    carry = (value.ud[index] >> 31) + (modulus.ud[index] >> 31) + (sum >> 31);
                    result.ud[index] = (sum & 2147483647) | (carry << 31);
                    carry >>= 1;
                }
                // The carry out of the addition goes into word modulus.T of result, one word
                // beyond the modulus width, so result.ud needs room for it. The shift then pulls
                // its low bit into bit 31 of the top word.
                result.ud[modulus.T] = carry;
                // The shift runs upward from word 0 and reads word index + 1 before that word is
                // rewritten. Callers rely on this when they pass the same object as value and
                // result.
                for (int index = 0; index < modulus.T; index++)
                    result.ud[index] = (result.ud[index] >> 1) | (result.ud[index + 1] << 31);
            }
            else {
                // In the even branch, the top word shifts in a zero bit.
                for (int index = 0; index < modulus.T - 1; index++)
                    result.ud[index] = (value.ud[index] >> 1) | (value.ud[index + 1] << 31);
                result.ud[modulus.T - 1] = value.ud[modulus.T - 1] >> 1;
            }
            result.T = modulus.T;
        }
        /// <summary>
        /// Computes numerator divided by divisor modulo an odd modulus with the binary extended
        /// Euclidean method. u and v start as divisor and modulus, and x1 and x2 as numerator and
        /// 0. Each halving or subtraction on u or v is mirrored on x1 or x2, which keeps x1 *
        /// divisor = numerator * u and x2 * divisor = numerator * v modulo modulus. Callers in this
        /// file check the divisor for zero first.
        /// </summary>
        public static void InverseModuloEuclid(BinaryPolynomial numerator, BinaryPolynomial divisor, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            BinaryPolynomial u = new BinaryPolynomial(), v = new BinaryPolynomial(), x1 = new BinaryPolynomial(), x2 = new BinaryPolynomial();
            BinaryPolynomial.t(ref u, divisor);
            BinaryPolynomial.t(ref v, modulus);
            BinaryPolynomial.t(ref x1, numerator);
            SetZero(ref x2, modulus);
            // Example with modulus 7, numerator 1 and divisor 3: v becomes 4 and x2 becomes 6,
            // then halving twice gives v = 1 and x2 = 5, and the loop ends with u = 2. The x2
            // branch is taken, and 3 * 5 = 15 leaves 1 modulo 7.
            while (!IsOne(u, modulus) && !IsOne(v, modulus)) {
                while ((u.ud[0] & 1) == 0) {
                    HalveModN(u, modulus, ref u);
                    HalveModN(x1, modulus, ref x1);
                }
                while ((v.ud[0] & 1) == 0) {
                    HalveModN(v, modulus, ref v);
                    HalveModN(x2, modulus, ref x2);
                }
                // The larger of u and v has the smaller subtracted from it, so both stay
                // nonnegative.
                if (CompareWords(u, v, modulus) >= 0) {
                    SubtractModN(u, v, modulus, ref u);
                    SubtractModN(x1, x2, modulus, ref x1);
                }
                else {
                    SubtractModN(v, u, modulus, ref v);
                    SubtractModN(x2, x1, modulus, ref x2);
                }
            }
            // Whichever of u and v reached one selects the matching x, which is then the quotient.
            if (IsOne(u, modulus))
                BinaryPolynomial.t(ref result, x1);
            else
                BinaryPolynomial.t(ref result, x2);
            // T is set to modulus.T on the value taken from x1 or x2.
            result.T = modulus.T;
        }
        /// <summary>
        /// Looks for a root r of value and accepts a candidate only when MultiplyModWrapper(r)
        /// equals value, except in the third branch. The method is chosen by the low bits of
        /// modulus word 0: 3 mod 4, 5 mod 8, and otherwise 1 mod 4, which after the 5 mod 8 test
        /// means 1 mod 8. An even modulus word matches no branch and yields false. result is
        /// written only on success.
        /// </summary>
        public static bool SolveQuadratic(BinaryPolynomial value, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial result) {
            bool found = false;
            if ((modulus.ud[0] & 3) == 3) {
                BinaryPolynomial root = new BinaryPolynomial(), exponent = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial(), check = new BinaryPolynomial();
                // exponent is prepared from modulus with t, x and e. MultiplyWithPadding of value
                // with it gives the candidate, which MultiplyModWrapper then checks against value.
                BinaryPolynomial.t(ref exponent, modulus);
                BinaryPolynomial.x(exponent, 2);
                BinaryPolynomial.e(exponent);
                MultiplyWithPadding(value, exponent, modulus, ref root);
                MultiplyModWrapper(root, modulus, scratch1, scratch2, fieldId, ref check);
                found = CompareWords(value, check, modulus) == 0;
                if (found)
                    BinaryPolynomial.t(ref result, root);
            }
            else if ((modulus.ud[0] & 7) == 5) {
                // Second branch: doubled is value + value, and root comes from MultiplyWithPadding
                // of doubled with an exponent prepared from modulus by x with 3. product is
                // MultiplyModCore(doubled, MultiplyModWrapper(root)) minus one. The candidate is
                // MultiplyModCore(MultiplyModCore(product, root), value), checked like the first
                // branch.
                BinaryPolynomial temp = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial(), root = new BinaryPolynomial(), doubled = new BinaryPolynomial();
                BinaryPolynomial product = new BinaryPolynomial();
                BinaryPolynomial.t(ref temp, modulus);
                BinaryPolynomial.x(temp, 3);
                AddModN(value, value, modulus, ref doubled);
                MultiplyWithPadding(doubled, temp, modulus, ref root);
                MultiplyModWrapper(root, modulus, scratch1, scratch2, fieldId, ref temp);
                MultiplyModCore(doubled, temp, modulus, scratch1, scratch2, fieldId, ref product);
                // scratch1 briefly holds the constant one. SubtractModN uses it before the next
                // MultiplyModCore call takes scratch1 back as scratch space.
                SetOne(ref scratch1, modulus);
                SubtractModN(product, scratch1, modulus, ref product);
                MultiplyModCore(product, root, modulus, scratch1, scratch2, fieldId, ref temp);
                MultiplyModCore(temp, value, modulus, scratch1, scratch2, fieldId, ref root);
                MultiplyModWrapper(root, modulus, scratch1, scratch2, fieldId, ref temp);
                found = CompareWords(temp, value, modulus) == 0;
                if (found)
                    BinaryPolynomial.t(ref result, root);
            }
            else if ((modulus.ud[0] & 3) == 1) {
                BinaryPolynomial square = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial(), fourTimes = new BinaryPolynomial(), lucasU = new BinaryPolynomial();
                BinaryPolynomial lucasP = new BinaryPolynomial(), valueCopy = new BinaryPolynomial(), lucasV = new BinaryPolynomial(), exponent = new BinaryPolynomial();
                // Third branch, a retry loop. Each pass fills lucasP through C and
                // DispatchFieldOp, then runs HalfTraceSolve with value as lucasQ and an exponent
                // prepared from modulus by h and e. It then compares MultiplyModWrapper(lucasV)
                // with four times value.
                while (true) {
                    BinaryPolynomial.C(lucasP, modulus.T);
                    DispatchFieldOp(ref lucasP, modulus, scratch1, scratch2, fieldId);
                    BinaryPolynomial.t(ref valueCopy, value);
                    BinaryPolynomial.t(ref exponent, modulus);
                    BinaryPolynomial.h(exponent);
                    BinaryPolynomial.e(exponent);
                    // false from HalfTraceSolve means the discriminant was zero for this lucasP,
                    // so the loop draws a new one.
                    if (!HalfTraceSolve(exponent, lucasP, valueCopy, modulus, fieldId, ref lucasU, ref lucasV))
                        continue;
                    MultiplyModWrapper(lucasV, modulus, scratch1, scratch2, fieldId, ref square);
                    AddModN(valueCopy, valueCopy, modulus, ref fourTimes);
                    AddModN(fourTimes, fourTimes, modulus, ref fourTimes);
                    // A match returns HalveModN(lucasV) as result with true, without the square
                    // check the other branches use.
                    if (CompareWords(square, fourTimes, modulus) == 0) {
                        HalveModN(lucasV, modulus, ref result);
                        return true;
                    }
                    // lucasU equal to one starts another pass. Otherwise lucasU + 1 is tested: a
                    // zero sum, meaning lucasU is modulus minus one, starts another pass, and
                    // anything else returns false.
                    if (IsOne(lucasU, modulus))
                        continue;
                    SetOne(ref scratch1, modulus);
                    AddModN(lucasU, scratch1, modulus, ref fourTimes);
                    if (!IsZero(fourTimes, modulus))
                        return false;
                }
            }
            // found stays false when modulus matches no branch or the candidate fails its check.
            return found;
        }
        /// <summary>
        /// Same binary extended Euclidean loop as InverseModuloEuclid, with the numerator fixed at
        /// one, so the result x satisfies x * value = 1 modulo modulus. It uses the carrying
        /// AddModN, SubtractModN and HalveModN, so modulus must be odd and value nonzero and
        /// coprime to it.
        /// </summary>
        public static void InverseBinaryFieldEuclid(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            BinaryPolynomial u = new BinaryPolynomial(), v = new BinaryPolynomial(), x1 = new BinaryPolynomial(), x2 = new BinaryPolynomial();
            BinaryPolynomial.t(ref u, value);
            BinaryPolynomial.t(ref v, modulus);
            SetOne(ref x1, modulus);
            SetZero(ref x2, modulus);
            while (!IsOne(u, modulus) && !IsOne(v, modulus)) {
                while ((u.ud[0] & 1) == 0) {
                    HalveModN(u, modulus, ref u);
                    HalveModN(x1, modulus, ref x1);
                }
                while ((v.ud[0] & 1) == 0) {
                    HalveModN(v, modulus, ref v);
                    HalveModN(x2, modulus, ref x2);
                }
                if (CompareWords(u, v, modulus) >= 0) {
                    SubtractModN(u, v, modulus, ref u);
                    SubtractModN(x1, x2, modulus, ref x1);
                }
                else {
                    SubtractModN(v, u, modulus, ref v);
                    SubtractModN(x2, x1, modulus, ref x2);
                }
            }
            if (IsOne(u, modulus))
                BinaryPolynomial.t(ref result, x1);
            else
                BinaryPolynomial.t(ref result, x2);
            result.T = modulus.T;
        }
        /// <summary>
        /// Runs two sequences U and V for parameters lucasP and lucasQ along exponent, starting one
        /// bit below M(exponent) - 1 with U = 1 and V = lucasP. Each step replaces (U, V) by (U*V,
        /// (V^2 + D*U^2)/2), and when K(exponent, bit) holds, then by ((P*U + V)/2, (P*V + D*U)/2).
        /// Here * is MultiplyModCore, ^2 is MultiplyModWrapper, /2 is HalveModN and D = lucasP^2 -
        /// 4 * lucasQ.
        /// </summary>
        public static bool HalfTraceSolve(BinaryPolynomial exponent, BinaryPolynomial lucasP, BinaryPolynomial lucasQ, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial lucasU, ref BinaryPolynomial lucasV) {
            BinaryPolynomial temp1 = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial(), temp2 = new BinaryPolynomial(), discriminant = new BinaryPolynomial();
            SetOne(ref lucasU, modulus);
            BinaryPolynomial.t(ref lucasV, lucasP);
            MultiplyModWrapper(lucasP, modulus, scratch1, scratch2, fieldId, ref discriminant);
            // 4 * lucasQ is formed by two doublings with AddModN, with scratch1 holding the
            // intermediate before SubtractModN consumes it.
            AddModN(lucasQ, lucasQ, modulus, ref scratch1);
            AddModN(scratch1, scratch1, modulus, ref scratch1);
            SubtractModN(discriminant, scratch1, modulus, ref discriminant);
            // A zero D returns false before any step, and SolveQuadratic then draws a new lucasP.
            if (IsZero(discriminant, modulus)) return false;
            for (int bit = BinaryPolynomial.M(exponent) - 2; bit >= 0; bit--) {
                // temp2 becomes D * U^2, and temp1 becomes (V^2 + temp2) / 2. The new U is taken
                // from the old U and V before either is replaced, which is why both t calls come
                // last.
                MultiplyModWrapper(lucasU, modulus, scratch1, scratch2, fieldId, ref temp1);
                MultiplyModCore(temp1, discriminant, modulus, scratch1, scratch2, fieldId, ref temp2);
                MultiplyModWrapper(lucasV, modulus, scratch1, scratch2, fieldId, ref temp1);
                AddModN(temp1, temp2, modulus, ref scratch1);
                HalveModN(scratch1, modulus, ref temp1);
                MultiplyModCore(lucasU, lucasV, modulus, scratch1, scratch2, fieldId, ref temp2);
                BinaryPolynomial.t(ref lucasU, temp2);
                BinaryPolynomial.t(ref lucasV, temp1);
                if (BinaryPolynomial.K(exponent, bit)) {
                    // Same care here: both new values are built in temp1 and temp2 from the old U
                    // and V before they are copied back.
                    MultiplyModCore(discriminant, lucasU, modulus, scratch1, scratch2, fieldId, ref temp1);
                    MultiplyModCore(lucasP, lucasV, modulus, scratch1, scratch2, fieldId, ref temp2);
                    AddModN(temp2, temp1, modulus, ref scratch1);
                    HalveModN(scratch1, modulus, ref temp2);
                    MultiplyModCore(lucasP, lucasU, modulus, scratch1, scratch2, fieldId, ref temp1);
                    AddModN(temp1, lucasV, modulus, ref scratch1);
                    HalveModN(scratch1, modulus, ref temp1);
                    BinaryPolynomial.t(ref lucasU, temp1);
                    BinaryPolynomial.t(ref lucasV, temp2);
                }
            }
            return true;
        }
        /// <summary>
        /// Produces three outputs from (x, y, z), with Sq for MultiplyModWrapper and * for
        /// MultiplyModCore. It forms M = 3 Sq(x) + coeffA * Sq(Sq(z)) and S = Sq(2y) * x. Then
        /// resultZ = 2y * z, resultX = Sq(M) - 2S and resultY = M * (S - resultX) - Sq(Sq(2y)) / 2.
        /// An x with T of 0 returns at once, with resultX.T of 0 and the other outputs untouched.
        /// </summary>
        public static void PointAddStep(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial modulus, BinaryPolynomial coeffA, int fieldId, BinaryPolynomial[] temps, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {
            if (x.T == 0) {
                resultX.T = 0;
                return;
            }
            // Borrows temps[0] to temps[5]; temps[4] and temps[5] serve only as the scratch pair
            // for the multiply calls.
            BinaryPolynomial temp0 = temps[0], temp1 = temps[1], temp2 = temps[2], temp3 = temps[3], scratch1 = temps[4], scratch2 = temps[5];
            // A zero coeffA sets its term to zero directly, sparing two MultiplyModWrapper calls
            // and one MultiplyModCore.
            if (!IsZero(coeffA, modulus)) {
                MultiplyModWrapper(z, modulus, scratch1, scratch2, fieldId, ref temp0);
                MultiplyModWrapper(temp0, modulus, scratch1, scratch2, fieldId, ref temp2);
                MultiplyModCore(coeffA, temp2, modulus, scratch1, scratch2, fieldId, ref temp0);
            }
            else
                SetZero(ref temp0, modulus);
            MultiplyModWrapper(x, modulus, scratch1, scratch2, fieldId, ref temp1);
            AddModN(temp1, temp1, modulus, ref temp2);
            AddModN(temp2, temp1, modulus, ref temp1);
            AddModN(temp0, temp1, modulus, ref temp2);
            AddModN(y, y, modulus, ref temp0);
            MultiplyModCore(temp0, z, modulus, scratch1, scratch2, fieldId, ref resultZ);
            // resultY holds Sq(2y) as a temporary before receiving its final value. Since x is
            // read after this write, resultY must not be the same object as x.
            MultiplyModWrapper(temp0, modulus, scratch1, scratch2, fieldId, ref resultY);
            MultiplyModCore(resultY, x, modulus, scratch1, scratch2, fieldId, ref temp3);
            MultiplyModWrapper(resultY, modulus, scratch1, scratch2, fieldId, ref temp0);
            HalveModN(temp0, modulus, ref resultY);
            MultiplyModWrapper(temp2, modulus, scratch1, scratch2, fieldId, ref temp0);
            AddModN(temp3, temp3, modulus, ref temp1);
            // temp1 holds 2S, so resultX becomes Sq(M) - 2S; resultX is then read back to form S -
            // resultX.
            SubtractModN(temp0, temp1, modulus, ref resultX);
            SubtractModN(temp3, resultX, modulus, ref temp0);
            MultiplyModCore(temp0, temp2, modulus, scratch1, scratch2, fieldId, ref temp1);
            SubtractModN(temp1, resultY, modulus, ref temp0);
            BinaryPolynomial.t(ref resultY, temp0);
        }
        /// <summary>
        /// Same output formulas as PointAddStep, but with M built as 3 (x - Sq(z)) (x + Sq(z)),
        /// which needs no coeffA. PointScalarMultiply takes this path when isMinusThree is set.
        /// </summary>
        public static void PointDoubleStep(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial modulus, int fieldId, BinaryPolynomial[] temps, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {
            if (x.T == 0) {
                resultX.T = 0;
                return;
            }
            BinaryPolynomial temp0 = temps[0], temp1 = temps[1], temp2 = temps[2], temp3 = temps[3], scratch1 = temps[4], scratch2 = temps[5];
            MultiplyModWrapper(z, modulus, scratch1, scratch2, fieldId, ref temp0);
            SubtractModN(x, temp0, modulus, ref temp2);
            AddModN(x, temp0, modulus, ref temp1);
            MultiplyModCore(temp1, temp2, modulus, scratch1, scratch2, fieldId, ref temp0);
            // scratch1 briefly holds twice the product. The next AddModN consumes it before the
            // multiply calls reuse scratch1 as scratch.
            AddModN(temp0, temp0, modulus, ref scratch1);
            AddModN(scratch1, temp0, modulus, ref temp2);
            AddModN(y, y, modulus, ref temp0);
            MultiplyModCore(temp0, z, modulus, scratch1, scratch2, fieldId, ref resultZ);
            MultiplyModWrapper(temp0, modulus, scratch1, scratch2, fieldId, ref resultY);
            MultiplyModCore(resultY, x, modulus, scratch1, scratch2, fieldId, ref temp3);
            MultiplyModWrapper(resultY, modulus, scratch1, scratch2, fieldId, ref temp0);
            HalveModN(temp0, modulus, ref resultY);
            MultiplyModWrapper(temp2, modulus, scratch1, scratch2, fieldId, ref temp0);
            AddModN(temp3, temp3, modulus, ref temp1);
            SubtractModN(temp0, temp1, modulus, ref resultX);
            SubtractModN(temp3, resultX, modulus, ref temp0);
            MultiplyModCore(temp0, temp2, modulus, scratch1, scratch2, fieldId, ref temp1);
            SubtractModN(temp1, resultY, modulus, ref temp0);
            BinaryPolynomial.t(ref resultY, temp0);
        }
        /// <summary>
        /// Adds a two-coordinate point (x2, y2) to a three-coordinate point (x1, y1, z1). It forms
        /// H = Sq(z1) * x2 - x1 and R = Sq(z1) * z1 * y2 - y1, then resultZ = z1 * H and resultX =
        /// Sq(R) - 2 Sq(H) x1 - Sq(H) H. Finally resultY = R (Sq(H) x1 - resultX) - Sq(H) H y1. It
        /// needs seven temps and uses temps[5] and temps[6] as scratch.
        /// </summary>
        public static void PointLadderStep(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial z1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial modulus, int fieldId, BinaryPolynomial[] temps, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {
            // An x2 with T of 0 leaves the first point as the result. An x1 with T of 0 returns
            // the two-coordinate point with resultZ set to one.
            if (x2.T == 0) {
                BinaryPolynomial.t(ref resultX, x1);
                BinaryPolynomial.t(ref resultY, y1);
                BinaryPolynomial.t(ref resultZ, z1);
                return;
            }
            if (x1.T == 0) {
                BinaryPolynomial.t(ref resultX, x2);
                BinaryPolynomial.t(ref resultY, y2);
                SetOne(ref resultZ, modulus);
                return;
            }
            BinaryPolynomial temp0 = temps[0], temp1 = temps[1], temp2 = temps[2], temp3 = temps[3], temp4 = temps[4], scratch1 = temps[5], scratch2 = temps[6];
            MultiplyModWrapper(z1, modulus, scratch1, scratch2, fieldId, ref temp1);
            MultiplyModCore(temp1, z1, modulus, scratch1, scratch2, fieldId, ref temp2);
            MultiplyModCore(temp1, x2, modulus, scratch1, scratch2, fieldId, ref temp0);
            SubtractModN(temp0, x1, modulus, ref temp1);
            MultiplyModCore(temp2, y2, modulus, scratch1, scratch2, fieldId, ref temp0);
            SubtractModN(temp0, y1, modulus, ref temp2);
            // A zero H with a zero R sends (x2, y2) with a z of one to PointDoubleStep. A zero H
            // alone gives resultX.T of 0. PointDoubleStep shares the temps array, which is safe
            // because this method returns right after.
            if (IsZero(temp1, modulus)) {
                if (IsZero(temp2, modulus)) {
                    BinaryPolynomial one = new BinaryPolynomial();
                    SetOne(ref one, modulus);
                    PointDoubleStep(x2, y2, one, modulus, fieldId, temps, ref resultX, ref resultY, ref resultZ);
                }
                else
                    resultX.T = 0;
                return;
            }
            // resultZ can be written here because z1 is not read again after this call.
            MultiplyModCore(z1, temp1, modulus, scratch1, scratch2, fieldId, ref resultZ);
            MultiplyModWrapper(temp1, modulus, scratch1, scratch2, fieldId, ref temp3);
            MultiplyModCore(temp3, temp1, modulus, scratch1, scratch2, fieldId, ref temp4);
            MultiplyModCore(temp3, x1, modulus, scratch1, scratch2, fieldId, ref temp0);
            // temp3 takes over Sq(H) * x1 from temp0, since temp0 is reused as the output of the
            // next subtractions.
            BinaryPolynomial.t(ref temp3, temp0);
            AddModN(temp3, temp3, modulus, ref temp1);
            MultiplyModWrapper(temp2, modulus, scratch1, scratch2, fieldId, ref resultX);
            SubtractModN(resultX, temp1, modulus, ref temp0);
            SubtractModN(temp0, temp4, modulus, ref resultX);
            SubtractModN(temp3, resultX, modulus, ref temp0);
            MultiplyModCore(temp0, temp2, modulus, scratch1, scratch2, fieldId, ref temp3);
            MultiplyModCore(temp4, y1, modulus, scratch1, scratch2, fieldId, ref temp0);
            SubtractModN(temp3, temp0, modulus, ref resultY);
        }
        /// <summary>
        /// Two-coordinate doubling: lambda = (3 Sq(x) + coeffA) / (2y) via InverseModuloEuclid,
        /// resultX = Sq(lambda) - 2x and resultY = lambda * (x - resultX) - y. An x with T of 0, or
        /// a zero y, gives resultX.T of 0, which also keeps a zero divisor away from
        /// InverseModuloEuclid.
        /// </summary>
        public static void PointAddAffine(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial modulus, BinaryPolynomial coeffA, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
            if (x.T == 0 || IsZero(y, modulus)) {
                resultX.T = 0;
                return;
            }
            BinaryPolynomial temp0 = new BinaryPolynomial(), temp1 = new BinaryPolynomial(), lambda = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial();
            MultiplyModWrapper(x, modulus, scratch1, scratch2, fieldId, ref temp0);
            AddModN(temp0, temp0, modulus, ref temp1);
            AddModN(temp1, temp0, modulus, ref lambda);
            AddModN(lambda, coeffA, modulus, ref temp1);
            AddModN(y, y, modulus, ref temp0);
            InverseModuloEuclid(temp1, temp0, modulus, ref lambda);
            MultiplyModWrapper(lambda, modulus, scratch1, scratch2, fieldId, ref temp0);
            AddModN(x, x, modulus, ref temp1);
            SubtractModN(temp0, temp1, modulus, ref resultX);
            SubtractModN(x, resultX, modulus, ref temp0);
            MultiplyModCore(lambda, temp0, modulus, scratch1, scratch2, fieldId, ref temp1);
            SubtractModN(temp1, y, modulus, ref resultY);
        }
        /// <summary>
        /// Two-coordinate addition: lambda = (y2 - y1) / (x2 - x1), resultX = Sq(lambda) - x1 - x2
        /// and resultY = lambda * (x1 - resultX) - y1. If either input's x has T of 0, the other
        /// input is returned. Equal x with equal y goes to PointAddAffine, and equal x with
        /// different y gives resultX.T of 0.
        /// </summary>
        public static void PointMultiplyStep(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial modulus, BinaryPolynomial coeffA, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
            if (x1.T == 0) {
                BinaryPolynomial.t(ref resultX, x2);
                BinaryPolynomial.t(ref resultY, y2);
                return;
            }
            if (x2.T == 0) {
                BinaryPolynomial.t(ref resultX, x1);
                BinaryPolynomial.t(ref resultY, y1);
                return;
            }
            BinaryPolynomial temp = new BinaryPolynomial(), dx = new BinaryPolynomial(), dy = new BinaryPolynomial(), lambda = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial();
            SubtractModN(x2, x1, modulus, ref dx);
            SubtractModN(y2, y1, modulus, ref dy);
            if (IsZero(dx, modulus)) {
                if (IsZero(dy, modulus))
                    PointAddAffine(x1, y1, modulus, coeffA, fieldId, ref resultX, ref resultY);
                else
                    resultX.T = 0;
                return;
            }
            // dx is known to be nonzero here, so InverseModuloEuclid receives a valid divisor.
            InverseModuloEuclid(dy, dx, modulus, ref lambda);
            // dx is reused, first for Sq(lambda) and later for x1 - resultX, once the difference
            // is no longer needed.
            MultiplyModWrapper(lambda, modulus, scratch1, scratch2, fieldId, ref dx);
            SubtractModN(dx, x1, modulus, ref temp);
            SubtractModN(temp, x2, modulus, ref resultX);
            SubtractModN(x1, resultX, modulus, ref dx);
            MultiplyModCore(lambda, dx, modulus, scratch1, scratch2, fieldId, ref temp);
            SubtractModN(temp, y1, modulus, ref resultY);
        }
        /// <summary>
        /// Converts (x, y, z) to two coordinates using zInverse from InverseBinaryFieldEuclid:
        /// resultX = x * Sq(zInverse) and resultY = y * Sq(zInverse) * zInverse. resultX first
        /// serves as the temporary for Sq(zInverse) * zInverse, which is why resultY is computed
        /// before resultX gets its final value.
        /// </summary>
        public static void PointAddCombine(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
            BinaryPolynomial zInverse = new BinaryPolynomial(), zInverseSquared = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial();
            InverseBinaryFieldEuclid(z, modulus, ref zInverse);
            MultiplyModWrapper(zInverse, modulus, scratch1, scratch2, fieldId, ref zInverseSquared);
            MultiplyModCore(zInverse, zInverseSquared, modulus, scratch1, scratch2, fieldId, ref resultX);
            MultiplyModCore(y, resultX, modulus, scratch1, scratch2, fieldId, ref resultY);
            MultiplyModCore(x, zInverseSquared, modulus, scratch1, scratch2, fieldId, ref resultX);
        }
        /// <summary>
        /// Left-to-right double-and-add. For each bit from M(scalar) - 1 down to 1, it adds
        /// (pointX, pointY) with PointLadderStep when K(scalar, bit) holds, then doubles with
        /// PointDoubleStep or PointAddStep; bit 0 gets only the add. For bits b2 b1 b0 visited in
        /// that order, the accumulator ends as 2(2(b2 P) + b1 P) + b0 P. PointAddCombine then
        /// returns two coordinates.
        /// </summary>
        public static void PointScalarMultiply(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial modulus, BinaryPolynomial coeffA, BinaryPolynomial scalar, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
            BinaryPolynomial accX = new BinaryPolynomial(), accY = new BinaryPolynomial(), accZ = new BinaryPolynomial(), nextX = new BinaryPolynomial(), nextY = new BinaryPolynomial(), nextZ = new BinaryPolynomial();
            // Seven temps are allocated because PointLadderStep uses indices 5 and 6 as scratch.
            BinaryPolynomial[] temps = new BinaryPolynomial[7];
            for (int index = 0; index < temps.Length; index++) temps[index] = new BinaryPolynomial();
            // accX briefly holds the value built by ShiftInWord with word 3, and isMinusThree
            // records whether its sum with coeffA is zero. accX.T is then set to 0, so the
            // accumulator starts as the neutral marker.
            ShiftInWord(ref accX, modulus, 3);
            AddModN(coeffA, accX, modulus, ref accX);
            bool isMinusThree = IsZero(accX, modulus);
            accX.T = 0;
            int bit = BinaryPolynomial.M(scalar) - 1;
            while (bit >= 1) {
                // The acc and next objects alternate between the add and the doubling, so no step
                // writes into an object it is still reading.
                if (BinaryPolynomial.K(scalar, bit))
                    PointLadderStep(accX, accY, accZ, pointX, pointY, modulus, fieldId, temps, ref nextX, ref nextY, ref nextZ);
                else {
                    // When the bit is clear, the accumulator is carried into next unchanged, so
                    // the doubling below reads from next either way.
                    BinaryPolynomial.t(ref nextX, accX);
                    BinaryPolynomial.t(ref nextY, accY);
                    BinaryPolynomial.t(ref nextZ, accZ);
                }
                if (isMinusThree)
                    PointDoubleStep(nextX, nextY, nextZ, modulus, fieldId, temps, ref accX, ref accY, ref accZ);
                else
                    PointAddStep(nextX, nextY, nextZ, modulus, coeffA, fieldId, temps, ref accX, ref accY, ref accZ);
                bit--;
            }
            // Bit 0 is added without a following doubling, and the result is copied back into the
            // accumulator.
            if (BinaryPolynomial.K(scalar, 0)) {
                PointLadderStep(accX, accY, accZ, pointX, pointY, modulus, fieldId, temps, ref nextX, ref nextY, ref nextZ);
                BinaryPolynomial.t(ref accX, nextX);
                BinaryPolynomial.t(ref accY, nextY);
                BinaryPolynomial.t(ref accZ, nextZ);
            }
            // accX.T of 0 or a zero accZ produces resultX.T of 0 and a zeroed resultY. This check
            // also means PointAddCombine is never handed a zero z.
            if (accX.T == 0 || IsZero(accZ, modulus)) {
                resultX.T = 0;
                SetZero(ref resultY, modulus);
                return;
            }
            PointAddCombine(accX, accY, accZ, modulus, fieldId, ref resultX, ref resultY);
        }
        /// <summary>
        /// Finds a y for a given x. It builds x * x * x + coeffA * x + coeffB with MultiplyModCore
        /// and AddModN and asks SolveQuadratic for a root. It returns SolveQuadratic's answer, and
        /// result is left untouched on false.
        /// </summary>
        public static bool TraceSolveCheck(int parity, BinaryPolynomial x, BinaryPolynomial coeffA, BinaryPolynomial coeffB, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial result) {
            BinaryPolynomial temp = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial(), rightSide = new BinaryPolynomial();
            MultiplyModCore(x, x, modulus, scratch1, scratch2, fieldId, ref temp);
            MultiplyModCore(temp, x, modulus, scratch1, scratch2, fieldId, ref rightSide);
            MultiplyModCore(coeffA, x, modulus, scratch1, scratch2, fieldId, ref temp);
            AddModN(rightSide, temp, modulus, ref rightSide);
            AddModN(rightSide, coeffB, modulus, ref rightSide);
            bool found = SolveQuadratic(rightSide, modulus, fieldId, ref temp);
            // parity is compared with bit 0 of the root, so it must be 0 or 1. For an odd modulus
            // and a nonzero root, root and modulus - root have opposite low bits, so the swap
            // gives the other parity.
            if (found)
                if ((temp.ud[0] & 1) != parity)
                    SubtractModN(modulus, temp, modulus, ref result);
                else
                    BinaryPolynomial.t(ref result, temp);
            return found;
        }
        /// <summary>
        /// Checks that Sq(y) equals Sq(x) * x + x * coeffA + coeffB over modulus.T words, with Sq
        /// being MultiplyModWrapper and * being MultiplyModCore.
        /// </summary>
        public static bool VerifyPointEquation(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial coeffA, BinaryPolynomial coeffB, BinaryPolynomial modulus, int fieldId) {
            BinaryPolynomial rightSide = new BinaryPolynomial(), scratch1 = new BinaryPolynomial(), scratch2 = new BinaryPolynomial(), temp = new BinaryPolynomial();
            MultiplyModWrapper(x, modulus, scratch1, scratch2, fieldId, ref rightSide);
            MultiplyModCore(rightSide, x, modulus, scratch1, scratch2, fieldId, ref temp);
            MultiplyModCore(x, coeffA, modulus, scratch1, scratch2, fieldId, ref rightSide);
            AddModN(rightSide, temp, modulus, ref rightSide);
            AddModN(rightSide, coeffB, modulus, ref rightSide);
            MultiplyModWrapper(y, modulus, scratch1, scratch2, fieldId, ref temp);
            return CompareWords(rightSide, temp, modulus) == 0;
        }
        /// <summary>
        /// Wrapper over SetZero, used by the XOR-family routines.
        /// </summary>
        public static void ResetToSize(ref BinaryPolynomial target, BinaryPolynomial size) {
            SetZero(ref target, size);
        }
        /// <summary>
        /// Wrapper over SetOne, used by the XOR-family routines.
        /// </summary>
        public static void ResetToOne(ref BinaryPolynomial target, BinaryPolynomial size) {
            SetOne(ref target, size);
        }
        /// <summary>
        /// Wrapper over IsZero; like IsZero, it reads size.T words regardless of value.T.
        /// </summary>
        public static bool TestIsZero(BinaryPolynomial value, BinaryPolynomial size) {
            return IsZero(value, size);
        }
        /// <summary>
        /// Wrapper over IsOne with the same width rule.
        /// </summary>
        public static bool TestIsOne(BinaryPolynomial value, BinaryPolynomial size) {
            return IsOne(value, size);
        }
        /// <summary>
        /// Wrapper over CompareWords. The inversion loops below test its result for exactly 1.
        /// </summary>
        public static int CompareWordsChecked(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial size) {
            return CompareWords(left, right, size);
        }
        /// <summary>
        /// Adds without carries: each word is the XOR of the two inputs over size.T words, and
        /// result.T becomes size.T. result may alias either input, since each index is read before
        /// it is written, and most callers below pass the same object as an input and the result.
        /// </summary>
        public static void XorWords(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial size, ref BinaryPolynomial result) {
            result.T = size.T;
            for (int index = 0; index < result.T; index++) result.ud[index] = left.ud[index] ^ right.ud[index];
        }
        /// <summary>
        /// Picks the in-place fold by fieldId. The ids 24838 to 24842 select ReduceBinaryField163,
        /// 233, 283, 409 and 571, and any other id uses ReduceByShiftSubtract with modulus. The
        /// fixed routines do not read modulus, so the id alone decides their folding.
        /// </summary>
        public static void DispatchReduction(ref BinaryPolynomial value, BinaryPolynomial modulus, int fieldId) {
            switch (fieldId) {
                case 24838:
                    ReduceBinaryField163(value);
                    break;
                case 24839:
                    ReduceBinaryField233(value);
                    break;
                case 24840:
                    ReduceBinaryField283(value);
                    break;
                case 24841:
                    ReduceBinaryField409(value);
                    break;
                case 24842:
                    ReduceBinaryField571(value);
                    break;
                default:
                    ReduceByShiftSubtract(value, modulus);
                    break;
            }
        }
        /// <summary>
        /// General fold driven by modulus. degree comes from M(modulus) and shift from M(value) -
        /// degree, and B(modulus, shift, shifted) prepares shifted. For bit from shift down to 1,
        /// shifted is XORed into value over shifted.T words when K(value, bit + degree - 1) holds,
        /// and then x(shifted, 1) follows. value.T ends at modulus.T.
        /// </summary>
        public static void ReduceByShiftSubtract(BinaryPolynomial value, BinaryPolynomial modulus) {
            BinaryPolynomial shifted = new BinaryPolynomial();
            int bit, index, degree = BinaryPolynomial.M(modulus), shift = BinaryPolynomial.M(value) - degree;
            // A negative shift skips all folding and only resets value.T.
            if (shift < 0) {
                value.T = modulus.T;
                return;
            }
            BinaryPolynomial.B(modulus, shift, shifted);
            for (bit = shift; bit >= 1; bit--) {
                if (BinaryPolynomial.K(value, bit + degree - 1)) {
                    for (index = 0; index < shifted.T; index++)
                        value.ud[index] = value.ud[index] ^ shifted.ud[index];
                }
                BinaryPolynomial.x(shifted, 1);
            }
            // The last test, at degree - 1, handles the shift of zero after the loop has applied x
            // to shifted for the final time.
            if (BinaryPolynomial.K(value, degree - 1)) {
                for (index = 0; index < shifted.T; index++)
                    value.ud[index] = value.ud[index] ^ shifted.ud[index];
            }
            value.T = modulus.T;
        }
        /// <summary>
        /// Builds result by XOR accumulation in comb order. For each bit position 0 to 31, every
        /// word of right with that bit set XORs the current shifted copy of left into result at
        /// that word's offset, and l is applied to shifted before the next bit. Because XOR
        /// replaces addition, no carries pass between bits. DispatchReduction then folds the sum.
        /// </summary>
        public static void MultiplyPolynomial(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial shifted, ref BinaryPolynomial result) {
            // ResetToSize zeroes modulus.T words. result.T is then widened to 2 * left.T + 1 and
            // those words are zeroed too, which gives room for the unfolded sum before
            // DispatchReduction.
            ResetToSize(ref result, modulus);
            result.T = (left.T << 1) + 1;
            for (int index = 0; index < result.T; index++)
                result.ud[index] = 0;
            BinaryPolynomial.t(ref shifted, left);
            uint mask = 1;
            // Bits form the outer loop and words the inner loop, so one copy of shifted serves
            // every word of right for the current bit.
            for (int bit = 0; bit < 32; bit++) {
                for (int word = 0; word < right.T; word++) {
                    if ((right.ud[word] & mask) != 0) {
                        for (int index = 0; index < shifted.T; index++)
                            result.ud[index + word] = result.ud[index + word] ^ shifted.ud[index];
                    }
                }
                BinaryPolynomial.l(shifted);
                mask <<= 1;
            }
            // shifted is caller-supplied scratch and is left holding left after the last l step.
            DispatchReduction(ref result, modulus, fieldId);
        }
        /// <summary>
        /// Each input word yields two output words. Its low two bytes, each looked up in
        /// SpreadTable, fill word 2 * index at bits 0 and 16, and its high two bytes fill word 2 *
        /// index + 1 the same way. Every table entry is below 65536, so the lookup placed at bit 16
        /// cannot overlap the one at bit 0. result.T becomes twice value.T before DispatchReduction
        /// folds it.
        /// </summary>
        public static void SquareBitSpread(BinaryPolynomial value, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial result) {
            result.T = value.T << 1;
            for (int index = 0; index < value.T; index++) {
                result.ud[index << 1] = SpreadTable[value.ud[index] & 255] |
                                        (SpreadTable[(value.ud[index] >> 8) & 255] << 16);
                result.ud[(index << 1) + 1] = SpreadTable[(value.ud[index] >> 16) & 255] |
                                              (SpreadTable[(value.ud[index] >> 24) & 255] << 16);
            }
            DispatchReduction(ref result, modulus, fieldId);
        }
        /// <summary>
        /// An even value is shifted right one bit across modulus.T words. An odd value is XORed
        /// with modulus first and then shifted, so when bit 0 of modulus is set the XOR clears bit
        /// 0 and the shift drops no set bit. result.T is left as it was. The upward loop reads word
        /// index + 1 before rewriting it, so in-place calls work.
        /// </summary>
        public static void HalveWithReduction(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            if ((value.ud[0] & 1) == 0) {
                for (int index = 0; index < modulus.T - 1; index++)
                    result.ud[index] = (value.ud[index] >> 1) | (value.ud[index + 1] << 31);
                result.ud[modulus.T - 1] = value.ud[modulus.T - 1] >> 1;
            }
            else {
                for (int index = 0; index < modulus.T - 1; index++)
                    result.ud[index] = (value.ud[index] ^ modulus.ud[index]) >> 1 |
                                       ((value.ud[index + 1] ^ modulus.ud[index + 1]) << 31);
                result.ud[modulus.T - 1] = (value.ud[modulus.T - 1] ^ modulus.ud[modulus.T - 1]) >> 1;
            }
        }
        /// <summary>
        /// XOR form of InverseModuloEuclid: HalveWithReduction does the halving and XorWords
        /// replaces subtraction. x1 and x2 mirror every step on u and v, which keeps x1 * divisor =
        /// numerator * u and x2 * divisor = numerator * v modulo modulus in polynomial arithmetic
        /// over GF(2). The result is therefore numerator divided by divisor.
        /// </summary>
        public static void InverseCompareEuclid(BinaryPolynomial numerator, BinaryPolynomial divisor, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            BinaryPolynomial u = new BinaryPolynomial(), v = new BinaryPolynomial(), x1 = new BinaryPolynomial(), x2 = new BinaryPolynomial();
            BinaryPolynomial.t(ref u, divisor);
            BinaryPolynomial.t(ref v, modulus);
            BinaryPolynomial.t(ref x1, numerator);
            // x1.T is forced to modulus.T, so that later XorWords and HalveWithReduction calls
            // treat x1 at full width.
            x1.T = modulus.T;
            ResetToSize(ref x2, modulus);
            while (!TestIsOne(u, modulus) && !TestIsOne(v, modulus)) {
                while ((u.ud[0] & 1) == 0) {
                    HalveWithReduction(u, modulus, ref u);
                    HalveWithReduction(x1, modulus, ref x1);
                }
                while ((v.ud[0] & 1) == 0) {
                    HalveWithReduction(v, modulus, ref v);
                    HalveWithReduction(x2, modulus, ref x2);
                }
                // Only a strictly larger u, a comparison result of 1, is reduced by v; on a tie, v
                // is reduced instead.
                if (CompareWordsChecked(u, v, modulus) == 1) {
                    XorWords(u, v, modulus, ref u);
                    XorWords(x1, x2, modulus, ref x1);
                }
                else {
                    XorWords(v, u, modulus, ref v);
                    XorWords(x2, x1, modulus, ref x2);
                }
            }
            // Whichever of u and v reached one selects the matching x.
            if (TestIsOne(u, modulus))
                BinaryPolynomial.t(ref result, x1);
            else
                BinaryPolynomial.t(ref result, x2);
        }
        /// <summary>
        /// Same loop as InverseCompareEuclid with x1 starting at one, giving the inverse of value
        /// modulo modulus. TraceBit and HalfTraceRecursion check value for zero before calling it,
        /// and ScalarMultiplyLoop checks z before calling ComputeSumPair.
        /// </summary>
        public static void InverseWordEuclid(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) {
            BinaryPolynomial u = new BinaryPolynomial(), v = new BinaryPolynomial(), x1 = new BinaryPolynomial(), x2 = new BinaryPolynomial();
            BinaryPolynomial.t(ref u, value);
            BinaryPolynomial.t(ref v, modulus);
            ResetToOne(ref x1, modulus);
            ResetToSize(ref x2, modulus);
            while (!TestIsOne(u, modulus) && !TestIsOne(v, modulus)) {
                while ((u.ud[0] & 1) == 0) {
                    HalveWithReduction(u, modulus, ref u);
                    HalveWithReduction(x1, modulus, ref x1);
                }
                while ((v.ud[0] & 1) == 0) {
                    HalveWithReduction(v, modulus, ref v);
                    HalveWithReduction(x2, modulus, ref x2);
                }
                if (CompareWordsChecked(u, v, modulus) == 1) {
                    XorWords(u, v, modulus, ref u);
                    XorWords(x1, x2, modulus, ref x1);
                }
                else {
                    XorWords(v, u, modulus, ref v);
                    XorWords(x2, x1, modulus, ref x2);
                }
            }
            if (TestIsOne(u, modulus))
                BinaryPolynomial.t(ref result, x1);
            else
                BinaryPolynomial.t(ref result, x2);
        }
        /// <summary>
        /// Starting from value, applies SquareBitSpread twice and XORs value back in, repeated
        /// (M(modulus) - 1) &gt;&gt; 1 times. If M(modulus) - 1 is 163, that is 81 rounds.
        /// TryInverseByPower uses it for odd degree and checks the result afterward.
        /// </summary>
        public static void SquareTimesRepeated(BinaryPolynomial value, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial result) {
            int count = BinaryPolynomial.M(modulus) - 1;
            count = count >> 1;
            BinaryPolynomial.t(ref result, value);
            BinaryPolynomial squared = new BinaryPolynomial();
            // squared is the intermediate between the two SquareBitSpread calls, so result is
            // never both the input and the output of one call.
            for (int index = 0; index < count; index++) {
                SquareBitSpread(result, modulus, fieldId, ref squared);
                SquareBitSpread(squared, modulus, fieldId, ref result);
                XorWords(result, value, modulus, ref result);
            }
        }
        /// <summary>
        /// Left-to-right chain: result starts as value, and for each bit from M(exponent) - 2 down
        /// to 0 it takes SquareBitSpread of result; when K(exponent, bit) holds, it combines that
        /// with value through MultiplyPolynomial. For exponent bits 1, 0, 1 from the top, the steps
        /// are value, SquareBitSpread(value), and then MultiplyPolynomial(SquareBitSpread of that,
        /// value).
        /// </summary>
        public static void PowerByChain(BinaryPolynomial value, BinaryPolynomial exponent, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial result) {
            BinaryPolynomial squared = new BinaryPolynomial(), shifted = new BinaryPolynomial();
            BinaryPolynomial.t(ref result, value);
            for (int bit = BinaryPolynomial.M(exponent) - 2; bit >= 0; bit--) {
                SquareBitSpread(result, modulus, fieldId, ref squared);
                if (BinaryPolynomial.K(exponent, bit))
                    MultiplyPolynomial(squared, value, modulus, fieldId, ref shifted, ref result);
                else
                    BinaryPolynomial.t(ref result, squared);
            }
        }
        /// <summary>
        /// Searches for z with SquareBitSpread(z) XOR z equal to value, choosing the method by the
        /// parity of degree = M(modulus) - 1. For odd degree, the SquareTimesRepeated candidate is
        /// returned only if it passes that check; otherwise the method returns false. For even
        /// degree, a retry loop runs instead.
        /// </summary>
        public static bool TryInverseByPower(BinaryPolynomial value, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial result) {
            int degree = BinaryPolynomial.M(modulus) - 1;
            if ((degree & 1) == 1) {
                BinaryPolynomial halfTrace = new BinaryPolynomial(), check = new BinaryPolynomial();
                SquareTimesRepeated(value, modulus, fieldId, ref halfTrace);
                SquareBitSpread(halfTrace, modulus, fieldId, ref check);
                XorWords(check, halfTrace, modulus, ref check);
                if (CompareWordsChecked(value, check, modulus) == 0) {
                    BinaryPolynomial.t(ref result, halfTrace);
                    return true;
                }
            }
            else {
                BinaryPolynomial z = new BinaryPolynomial(), random = new BinaryPolynomial(), shifted = new BinaryPolynomial(), square = new BinaryPolynomial();
                BinaryPolynomial product = new BinaryPolynomial(), w = new BinaryPolynomial();
                while (true) {
                    // Each pass draws a fresh value through C and folds it with DispatchReduction
                    // before the rounds.
                    BinaryPolynomial.C(random, modulus.T);
                    DispatchReduction(ref random, modulus, fieldId);
                    ResetToSize(ref z, modulus);
                    BinaryPolynomial.t(ref w, value);
                    // degree - 1 rounds set z = MultiplyPolynomial(random, SquareBitSpread(w)) XOR
                    // SquareBitSpread(z) and w = SquareBitSpread(w) XOR value. On the right-hand
                    // side, z and w are the values from the previous round.
                    for (int step = 1; step <= degree - 1; step++) {
                        SquareBitSpread(w, modulus, fieldId, ref square);
                        MultiplyPolynomial(random, square, modulus, fieldId, ref shifted, ref product);
                        SquareBitSpread(z, modulus, fieldId, ref shifted);
                        XorWords(product, shifted, modulus, ref z);
                        XorWords(square, value, modulus, ref w);
                    }
                    // A nonzero w after the rounds returns false with result untouched. A z for
                    // which SquareBitSpread(z) XOR z is zero is discarded and the loop draws
                    // again; otherwise z is returned.
                    if (!TestIsZero(w, modulus))
                        return false;
                    SquareBitSpread(z, modulus, fieldId, ref shifted);
                    XorWords(shifted, z, modulus, ref shifted);
                    if (!TestIsZero(shifted, modulus)) {
                        BinaryPolynomial.t(ref result, z);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Two-coordinate addition in the XOR family: lambda = (y1 XOR y2) / (x1 XOR x2) via
        /// InverseCompareEuclid, and resultX = SquareBitSpread(lambda) XOR lambda XOR x1 XOR x2 XOR
        /// coeffA. resultY = lambda * (x1 XOR resultX) XOR resultX XOR y1. Equal x with equal y
        /// goes to ComputeDoublingPoint, and equal x with different y gives resultX.T of 0.
        /// </summary>
        public static void ComputeLambdaPoint(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial coeffA, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
            // If either input's x has T of 0, the other input is returned unchanged.
            if (x2.T == 0) {
                BinaryPolynomial.t(ref resultX, x1);
                BinaryPolynomial.t(ref resultY, y1);
                return;
            }
            if (x1.T == 0) {
                BinaryPolynomial.t(ref resultX, x2);
                BinaryPolynomial.t(ref resultY, y2);
                return;
            }
            BinaryPolynomial dx = new BinaryPolynomial(), dy = new BinaryPolynomial(), lambda = new BinaryPolynomial(), shifted = new BinaryPolynomial();
            if (CompareWordsChecked(x1, x2, modulus) == 0) {
                if (CompareWordsChecked(y1, y2, modulus) == 0)
                    ComputeDoublingPoint(x1, y1, coeffA, modulus, fieldId, ref resultX, ref resultY);
                else
                    resultX.T = 0;
                return;
            }
            // Sum and difference coincide under XOR, so dx serves as x1 + x2 in resultX and is
            // then reused to hold x1 XOR resultX.
            XorWords(x1, x2, modulus, ref dx);
            XorWords(y1, y2, modulus, ref dy);
            // x1 and x2 differ here, so dx is nonzero before it becomes the divisor.
            InverseCompareEuclid(dy, dx, modulus, ref lambda);
            SquareBitSpread(lambda, modulus, fieldId, ref resultX);
            XorWords(resultX, lambda, modulus, ref resultX);
            XorWords(resultX, dx, modulus, ref resultX);
            XorWords(resultX, coeffA, modulus, ref resultX);
            XorWords(x1, resultX, modulus, ref dx);
            MultiplyPolynomial(lambda, dx, modulus, fieldId, ref shifted, ref resultY);
            XorWords(resultY, resultX, modulus, ref resultY);
            XorWords(resultY, y1, modulus, ref resultY);
        }
        /// <summary>
        /// Two-coordinate doubling in the XOR family: lambda = x XOR y / x, resultX =
        /// SquareBitSpread(lambda) XOR lambda XOR coeffA, and resultY = SquareBitSpread(x) XOR
        /// lambda * resultX XOR resultX. An x with T of 0, or a zero x, gives resultX.T of 0 and
        /// keeps a zero divisor away from InverseCompareEuclid.
        /// </summary>
        public static void ComputeDoublingPoint(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial coeffA, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
            if (x.T == 0 || TestIsZero(x, modulus)) {
                resultX.T = 0;
                return;
            }
            BinaryPolynomial lambda = new BinaryPolynomial(), temp = new BinaryPolynomial(), shifted = new BinaryPolynomial();
            InverseCompareEuclid(y, x, modulus, ref lambda);
            XorWords(x, lambda, modulus, ref lambda);
            SquareBitSpread(lambda, modulus, fieldId, ref temp);
            XorWords(lambda, temp, modulus, ref resultX);
            XorWords(resultX, coeffA, modulus, ref resultX);
            SquareBitSpread(x, modulus, fieldId, ref resultY);
            MultiplyPolynomial(lambda, resultX, modulus, fieldId, ref shifted, ref temp);
            XorWords(resultY, temp, modulus, ref resultY);
            XorWords(resultY, resultX, modulus, ref resultY);
        }
        /// <summary>
        /// Checks SquareBitSpread(y) XOR y * x against s * coeffA XOR s * x XOR coeffB, where s is
        /// SquareBitSpread(x) and * is MultiplyPolynomial.
        /// </summary>
        public static bool VerifyPointEquationStep(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial coeffA, BinaryPolynomial coeffB, BinaryPolynomial modulus, int fieldId) {
            BinaryPolynomial rightSide = new BinaryPolynomial(), shifted = new BinaryPolynomial(), product = new BinaryPolynomial(), temp = new BinaryPolynomial();
            SquareBitSpread(x, modulus, fieldId, ref rightSide);
            MultiplyPolynomial(rightSide, coeffA, modulus, fieldId, ref shifted, ref product);
            MultiplyPolynomial(rightSide, x, modulus, fieldId, ref shifted, ref temp);
            XorWords(product, temp, modulus, ref rightSide);
            XorWords(rightSide, coeffB, modulus, ref rightSide);
            SquareBitSpread(y, modulus, fieldId, ref temp);
            MultiplyPolynomial(y, x, modulus, fieldId, ref shifted, ref product);
            XorWords(product, temp, modulus, ref temp);
            return CompareWordsChecked(rightSide, temp, modulus) == 0;
        }
        /// <summary>
        /// Returns bit 0 of y * inverse(x), with the inverse from InverseWordEuclid. A zero x
        /// returns 0 without computing anything.
        /// </summary>
        public static int TraceBit(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial modulus, int fieldId) {
            BinaryPolynomial inverse = new BinaryPolynomial(), shifted = new BinaryPolynomial(), product = new BinaryPolynomial();
            if (TestIsZero(x, modulus))
                return 0;
            InverseWordEuclid(x, modulus, ref inverse);
            MultiplyPolynomial(y, inverse, modulus, fieldId, ref shifted, ref product);
            return (int) product.ud[0] & 1;
        }
        /// <summary>
        /// Finds y for a given x in the XOR family. When x is zero, y comes from PowerByChain on
        /// coeffB with an exponent set by o from M(modulus) - 1, and the result is true. Otherwise
        /// it forms beta = x XOR coeffA XOR coeffB * SquareBitSpread(inverse(x)), solves
        /// SquareBitSpread(z) XOR z = beta with TryInverseByPower, and sets y = z * x. false means
        /// no z was found.
        /// </summary>
        public static bool HalfTraceRecursion(int parity, BinaryPolynomial x, BinaryPolynomial coeffA, BinaryPolynomial coeffB, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial resultY) {
            BinaryPolynomial temp = new BinaryPolynomial();
            if (TestIsZero(x, modulus)) {
                BinaryPolynomial.o(temp, BinaryPolynomial.M(modulus) - 1);
                PowerByChain(coeffB, temp, modulus, fieldId, ref resultY);
                return true;
            }
            BinaryPolynomial root = new BinaryPolynomial(), shifted = new BinaryPolynomial();
            InverseWordEuclid(x, modulus, ref temp);
            SquareBitSpread(temp, modulus, fieldId, ref root);
            MultiplyPolynomial(root, coeffB, modulus, fieldId, ref shifted, ref temp);
            XorWords(temp, coeffA, modulus, ref temp);
            XorWords(temp, x, modulus, ref temp);
            if (TryInverseByPower(temp, modulus, fieldId, ref root)) {
                // When bit 0 of z already matches parity, z is used as is. Otherwise, XORing one
                // into z flips bit 0 before the MultiplyPolynomial with x.
                if ((root.ud[0] & 1) == parity)
                    MultiplyPolynomial(root, x, modulus, fieldId, ref shifted, ref resultY);
                else {
                    ResetToOne(ref temp, modulus);
                    XorWords(root, temp, modulus, ref root);
                    MultiplyPolynomial(root, x, modulus, fieldId, ref shifted, ref resultY);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Three-coordinate doubling in the XOR family, with Sq for SquareBitSpread and * for
        /// MultiplyPolynomial. It sets resultZ = Sq(z) * Sq(x) and resultX = Sq(Sq(x)) XOR coeffB *
        /// Sq(Sq(z)). Then resultY = resultX * (Sq(y) XOR coeffA * resultZ XOR coeffB * Sq(Sq(z)))
        /// XOR coeffB * Sq(Sq(z)) * resultZ. An x with T of 0 gives resultX.T of 0.
        /// </summary>
        public static void ComputePointFormula(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial coeffA, BinaryPolynomial coeffB, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {
            if (x.T == 0) {
                resultX.T = 0;
                return;
            }
            BinaryPolynomial temp0 = new BinaryPolynomial(), temp1 = new BinaryPolynomial(), temp2 = new BinaryPolynomial(), shifted = new BinaryPolynomial();
            SquareBitSpread(z, modulus, fieldId, ref temp1);
            SquareBitSpread(x, modulus, fieldId, ref temp2);
            MultiplyPolynomial(temp1, temp2, modulus, fieldId, ref shifted, ref resultZ);
            SquareBitSpread(temp2, modulus, fieldId, ref resultX);
            SquareBitSpread(temp1, modulus, fieldId, ref temp0);
            // temp2 keeps coeffB * Sq(Sq(z)) from here to the end, since both resultX and resultY
            // use it.
            MultiplyPolynomial(coeffB, temp0, modulus, fieldId, ref shifted, ref temp2);
            XorWords(resultX, temp2, modulus, ref resultX);
            SquareBitSpread(y, modulus, fieldId, ref temp1);
            // A coeffA of one is handled with a bare XOR, and a zero coeffA skips the term, which
            // spares a MultiplyPolynomial in both cases.
            if (TestIsOne(coeffA, modulus))
                XorWords(temp1, resultZ, modulus, ref temp1);
            else if (!TestIsZero(coeffA, modulus)) {
                MultiplyPolynomial(coeffA, resultZ, modulus, fieldId, ref shifted, ref temp0);
                XorWords(temp1, temp0, modulus, ref temp1);
            }
            XorWords(temp1, temp2, modulus, ref temp1);
            MultiplyPolynomial(resultX, temp1, modulus, fieldId, ref shifted, ref resultY);
            MultiplyPolynomial(temp2, resultZ, modulus, fieldId, ref shifted, ref temp1);
            XorWords(resultY, temp1, modulus, ref resultY);
        }
        /// <summary>
        /// Adds a two-coordinate point (x2, y2) to a three-coordinate point (x1, y1, z1) in the XOR
        /// family. A = x2 * z1 XOR x1 goes into resultX and B = Sq(z1) * y2 XOR y1 into resultY. If
        /// A and B are both zero, (x2, y2, 1) is sent to ComputePointFormula; if only A is zero,
        /// the result is resultX.T of 0.
        /// </summary>
        public static void ComputeMultiplierFormula(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial z1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial coeffA, BinaryPolynomial coeffB, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY, ref BinaryPolynomial resultZ) {
            // An x2 with T of 0 returns the first point. An x1 with T of 0 returns (x2, y2) with
            // resultZ set to one.
            if (x2.T == 0) {
                BinaryPolynomial.t(ref resultX, x1);
                BinaryPolynomial.t(ref resultY, y1);
                BinaryPolynomial.t(ref resultZ, z1);
                return;
            }
            if (x1.T == 0) {
                BinaryPolynomial.t(ref resultX, x2);
                BinaryPolynomial.t(ref resultY, y2);
                ResetToOne(ref resultZ, modulus);
                return;
            }
            BinaryPolynomial temp0 = new BinaryPolynomial(), temp1 = new BinaryPolynomial(), temp2 = new BinaryPolynomial(), temp3 = new BinaryPolynomial(), shifted = new BinaryPolynomial();
            // temp0 and temp1 hold x2 * z1 and Sq(z1), and temp1 is kept for the coeffA term
            // further down.
            MultiplyPolynomial(x2, z1, modulus, fieldId, ref shifted, ref temp0);
            SquareBitSpread(z1, modulus, fieldId, ref temp1);
            XorWords(temp0, x1, modulus, ref resultX);
            MultiplyPolynomial(z1, resultX, modulus, fieldId, ref shifted, ref temp0);
            MultiplyPolynomial(temp1, y2, modulus, fieldId, ref shifted, ref temp2);
            XorWords(y1, temp2, modulus, ref resultY);
            if (TestIsZero(resultX, modulus)) {
                if (TestIsZero(resultY, modulus)) {
                    ResetToOne(ref temp0, modulus);
                    ComputePointFormula(x2, y2, temp0, coeffA, coeffB, modulus, fieldId, ref resultX, ref resultY, ref resultZ);
                }
                else
                    resultX.T = 0;
                return;
            }
            // With C = z1 * A in temp0, this sets resultZ = Sq(C) and resultX = (C XOR coeffA *
            // Sq(z1)) * Sq(A) XOR Sq(B) XOR C * B. Then resultY = (x2 * resultZ XOR resultX) * (C
            // * B XOR resultZ) XOR Sq(resultZ) * (x2 XOR y2).
            SquareBitSpread(temp0, modulus, fieldId, ref resultZ);
            MultiplyPolynomial(temp0, resultY, modulus, fieldId, ref shifted, ref temp2);
            // The coeffA shortcuts match ComputePointFormula: a bare XOR for one and nothing for
            // zero.
            if (TestIsOne(coeffA, modulus))
                XorWords(temp0, temp1, modulus, ref temp0);
            else if (!TestIsZero(coeffA, modulus)) {
                MultiplyPolynomial(temp1, coeffA, modulus, fieldId, ref shifted, ref temp3);
                XorWords(temp0, temp3, modulus, ref temp0);
            }
            SquareBitSpread(resultX, modulus, fieldId, ref temp1);
            MultiplyPolynomial(temp0, temp1, modulus, fieldId, ref shifted, ref resultX);
            SquareBitSpread(resultY, modulus, fieldId, ref temp1);
            XorWords(resultX, temp1, modulus, ref resultX);
            XorWords(resultX, temp2, modulus, ref resultX);
            MultiplyPolynomial(x2, resultZ, modulus, fieldId, ref shifted, ref temp1);
            XorWords(temp1, resultX, modulus, ref temp1);
            SquareBitSpread(resultZ, modulus, fieldId, ref temp0);
            XorWords(temp2, resultZ, modulus, ref temp2);
            MultiplyPolynomial(temp1, temp2, modulus, fieldId, ref shifted, ref resultY);
            XorWords(x2, y2, modulus, ref temp1);
            MultiplyPolynomial(temp0, temp1, modulus, fieldId, ref shifted, ref temp2);
            XorWords(resultY, temp2, modulus, ref resultY);
        }
        /// <summary>
        /// Converts (x, y, z) to two coordinates in the XOR family: resultX = x * inverse(z) and
        /// resultY = y * SquareBitSpread(inverse(z)). z must be nonzero, which ScalarMultiplyLoop
        /// checks before calling.
        /// </summary>
        public static void ComputeSumPair(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial modulus, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
            BinaryPolynomial zInverse = new BinaryPolynomial(), zInverseSquared = new BinaryPolynomial(), shifted = new BinaryPolynomial();
            InverseWordEuclid(z, modulus, ref zInverse);
            SquareBitSpread(zInverse, modulus, fieldId, ref zInverseSquared);
            MultiplyPolynomial(x, zInverse, modulus, fieldId, ref shifted, ref resultX);
            MultiplyPolynomial(y, zInverseSquared, modulus, fieldId, ref shifted, ref resultY);
        }
        /// <summary>
        /// Same left-to-right double-and-add as PointScalarMultiply, using ComputeMultiplierFormula
        /// for the add and ComputePointFormula for the doubling. For bits b2 b1 b0 visited from the
        /// top, the accumulator ends as 2(2(b2 P) + b1 P) + b0 P. ComputeSumPair converts the
        /// result to two coordinates.
        /// </summary>
        public static void ScalarMultiplyLoop(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial coeffA, BinaryPolynomial coeffB, BinaryPolynomial modulus, BinaryPolynomial scalar, int fieldId, ref BinaryPolynomial resultX, ref BinaryPolynomial resultY) {
            BinaryPolynomial accX = new BinaryPolynomial(), accY = new BinaryPolynomial(), accZ = new BinaryPolynomial(), nextX = new BinaryPolynomial(), nextY = new BinaryPolynomial(), nextZ = new BinaryPolynomial();
            // The accumulator starts as the neutral marker. accY and accZ are not read until the
            // first add replaces them, with z set to one.
            accX.T = 0;
            int bit = BinaryPolynomial.M(scalar) - 1;
            while (bit > 0) {
                // The acc and next objects alternate, so the formulas never write into an object
                // they are reading.
                if (BinaryPolynomial.K(scalar, bit))
                    ComputeMultiplierFormula(accX, accY, accZ, x, y, coeffA, coeffB, modulus, fieldId, ref nextX, ref nextY, ref nextZ);
                else {
                    BinaryPolynomial.t(ref nextX, accX);
                    BinaryPolynomial.t(ref nextY, accY);
                    BinaryPolynomial.t(ref nextZ, accZ);
                }
                ComputePointFormula(nextX, nextY, nextZ, coeffA, coeffB, modulus, fieldId, ref accX, ref accY, ref accZ);
                bit--;
            }
            // Bit 0 gets the add with no doubling after it, and the result is copied back into the
            // accumulator.
            if (BinaryPolynomial.K(scalar, 0)) {
                ComputeMultiplierFormula(accX, accY, accZ, x, y, coeffA, coeffB, modulus, fieldId, ref nextX, ref nextY, ref nextZ);
                BinaryPolynomial.t(ref accX, nextX);
                BinaryPolynomial.t(ref accY, nextY);
                BinaryPolynomial.t(ref accZ, nextZ);
            }
            // accX.T of 0 or a zero accZ gives resultX.T of 0 and a zeroed resultY, so
            // ComputeSumPair is never handed a zero z.
            if (accX.T == 0 || IsZero(accZ, modulus)) {
                resultX.T = 0;
                ResetToSize(ref resultY, modulus);
            }
            else
                ComputeSumPair(accX, accY, accZ, modulus, fieldId, ref resultX, ref resultY);
        }
        /// <summary>
        /// Writes the T words of value as 4 * T bytes, highest-index word first and each word most
        /// significant byte first. For example, T of 2 with ud[1] = 0 and ud[0] = 258 gives 0, 0,
        /// 0, 0, 0, 0, 1, 2.
        /// </summary>
        public static byte[] ToBytes(BinaryPolynomial value) {
            byte[] bytes = new byte[value.T << 2];
            int offset = 0;
            for (int index = value.T - 1; index >= 0; index--) {
                bytes[offset] = (byte) ((value.ud[index] >> 24) & 255);
                bytes[offset + 1] = (byte) ((value.ud[index] >> 16) & 255);
                bytes[offset + 2] = (byte) ((value.ud[index] >> 8) & 255);
                bytes[offset + 3] = (byte) ((value.ud[index]) & 255);
                offset += 4;
            }
            return bytes;
        }
        /// <summary>
        /// Strips the leading zero bytes from ToBytes and right-aligns the rest in an array of
        /// length bytes, zero-filled on the left. With the ToBytes example and length 4 the result
        /// is 0, 0, 1, 2; length 1 throws, because two significant bytes remain. A zero value
        /// leaves no significant bytes and returns length zero bytes.
        /// </summary>
        public static byte[] ToBytesPadded(BinaryPolynomial value, int length) {
            byte[] bytes = ToBytes(value);
            int len = bytes.Length;
            int start = 0;
            while (start < len && bytes[start] == 0) start++;
            if (start <= len) {
                int count = len - start;
                // The exception covers any length below the count of significant bytes, including
                // a negative length.
                if (length < count)
                    throw new CryptographicException("Size too small");
                byte[] padded = new byte[length];
                System.Array.Copy(bytes, start, padded, length - count, count);
                return padded;
            }
            return new byte[0];
        }
        /// <summary>
        /// Sizes polynomial to (degree + 32) &gt;&gt; 5 words, which is degree / 32 rounded down
        /// plus one (6 for 163, 18 for 571), and zeroes them. It then applies F with true at
        /// degree, at 0 and at each of k1, k2 and k3 that is positive. Passing 0 for k2 and k3
        /// leaves k1 as the only middle position.
        /// </summary>
        public static void InitIrreduciblePolynomial(BinaryPolynomial polynomial, int degree, int k1, int k2, int k3) {
            polynomial.T = (degree + 32) >> 5;
            for (int index = 0; index < polynomial.T; index++)
                polynomial.ud[index] = 0;
            BinaryPolynomial.F(polynomial, degree, true);
            BinaryPolynomial.F(polynomial, 0, true);
            if (k1 > 0) BinaryPolynomial.F(polynomial, k1, true);
            if (k2 > 0) BinaryPolynomial.F(polynomial, k2, true);
            if (k3 > 0) BinaryPolynomial.F(polynomial, k3, true);
        }
        /// <summary>
        /// Scans polynomial in the argument order of InitIrreduciblePolynomial. top is
        /// M(polynomial) - 1. Three scans over bits 1 to top - 1, each resuming after the previous
        /// hit, record up to three positions where K holds, in increasing order, and positions not
        /// found stay 0. Results go into element 0 of each array, so each array needs at least one
        /// element.
        /// </summary>
        public static void ExtractExponents(BinaryPolynomial polynomial, int[] degree, int[] k1, int[] k2, int[] k3) {
            int first = 0, second = 0, third = 0, top = BinaryPolynomial.M(polynomial) - 1;
            int bit, start = 0;
            for (bit = 1; bit < top; bit++) {
                if (BinaryPolynomial.K(polynomial, bit)) {
                    first = bit;
                    start = bit + 1;
                    break;
                }
            }
            for (bit = start; bit < top; bit++) {
                if (BinaryPolynomial.K(polynomial, bit)) {
                    second = bit;
                    start = bit + 1;
                    break;
                }
            }
            for (bit = start; bit < top; bit++) {
                if (BinaryPolynomial.K(polynomial, bit)) {
                    third = bit;
                    break;
                }
            }
            degree[0] = top;
            k1[0] = first;
            k2[0] = second;
            k3[0] = third;
        }
        /// <summary>
        /// 256 entries, indexed by one byte and read only by SquareBitSpread. Every entry is below
        /// 65536, which SquareBitSpread relies on when it places a second lookup at bit 16.
        /// </summary>
        private static uint[] SpreadTable = new uint[] {
            0, 1, 4, 5, 16, 17, 20, 21, 64, 65, 68, 69, 80, 81, 84, 85,
            256, 257, 260, 261, 272, 273, 276, 277, 320, 321, 324, 325, 336, 337, 340, 341,
            1024, 1025, 1028, 1029, 1040, 1041, 1044, 1045, 1088, 1089, 1092, 1093, 1104, 1105, 1108, 1109,
            1280, 1281, 1284, 1285, 1296, 1297, 1300, 1301, 1344, 1345, 1348, 1349, 1360, 1361, 1364, 1365,
            4096, 4097, 4100, 4101, 4112, 4113, 4116, 4117, 4160, 4161, 4164, 4165, 4176, 4177, 4180, 4181,
            4352, 4353, 4356, 4357, 4368, 4369, 4372, 4373, 4416, 4417, 4420, 4421, 4432, 4433, 4436, 4437,
            5120, 5121, 5124, 5125, 5136, 5137, 5140, 5141, 5184, 5185, 5188, 5189, 5200, 5201, 5204, 5205,
            5376, 5377, 5380, 5381, 5392, 5393, 5396, 5397, 5440, 5441, 5444, 5445, 5456, 5457, 5460, 5461,
            16384, 16385, 16388, 16389, 16400, 16401, 16404, 16405, 16448, 16449, 16452, 16453, 16464, 16465, 16468, 16469,
            16640, 16641, 16644, 16645, 16656, 16657, 16660, 16661, 16704, 16705, 16708, 16709, 16720, 16721, 16724, 16725,
            17408, 17409, 17412, 17413, 17424, 17425, 17428, 17429, 17472, 17473, 17476, 17477, 17488, 17489, 17492, 17493,
            17664, 17665, 17668, 17669, 17680, 17681, 17684, 17685, 17728, 17729, 17732, 17733, 17744, 17745, 17748, 17749,
            20480, 20481, 20484, 20485, 20496, 20497, 20500, 20501, 20544, 20545, 20548, 20549, 20560, 20561, 20564, 20565,
            20736, 20737, 20740, 20741, 20752, 20753, 20756, 20757, 20800, 20801, 20804, 20805, 20816, 20817, 20820, 20821,
            21504, 21505, 21508, 21509, 21520, 21521, 21524, 21525, 21568, 21569, 21572, 21573, 21584, 21585, 21588, 21589,
            21760, 21761, 21764, 21765, 21776, 21777, 21780, 21781, 21824, 21825, 21828, 21829, 21840, 21841, 21844, 21845
        };
    }
}
