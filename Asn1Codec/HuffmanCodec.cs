/*
 * Packs text into a bit stream using a fixed table of variable-length bit codes, one per printable
 * ASCII character, and unpacks such streams again. Initialize fills two parallel lists, codes and
 * chars, whose entries pair by index, and creates the HuffmanTree that Decode uses. The static
 * field initializer runs it before the class's static fields are first read. Encode finds each
 * character in chars, takes the code at the same index and packs its bits most significant first,
 * padding the last byte with 1 bits. Decode walks the input bits one at a time and hands the
 * growing sequence to the tree, starting afresh whenever the tree's Decode returns true.
 */
using System;

namespace Asn1Codec {
    internal sealed class HuffmanCodec {
        /// <summary>
        /// codes, chars and tree have no initializers of their own, so what Initialize stores in
        /// them stays in place. Giving any of them an initializer below this line would overwrite
        /// the tables Initialize just built.
        /// </summary>
        private static bool initialized = Initialize();
        /// <summary>
        /// Bit sequences, each a byte[] whose elements stand for single bits. Entry i is the code
        /// for entry i of chars.
        /// </summary>
        private static ObjectList codes;
        /// <summary>
        /// Boxed characters in the same order as codes. Encode finds a character's code by its
        /// position in this list.
        /// </summary>
        private static ObjectList chars;
        private static HuffmanTree tree;
        /// <summary>
        /// Sets the flag before building anything, so every call after the first returns true at
        /// once and never rebuilds or refreshes the tables.
        /// </summary>
        internal static bool Initialize() {
            if (initialized)
                return initialized;
            initialized = true;
            HuffmanCodec.codes = new ObjectList();
            HuffmanCodec.chars = new ObjectList();
            // 95 codes follow, ranging from 5 to 19 bits long. Their order must stay aligned with
            // the 95 characters added to chars below, since the two lists pair purely by position.
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 0, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[10] { 1, 1, 1, 1, 1, 1, 1, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[10] { 1, 1, 1, 1, 1, 1, 1, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[12] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[13] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 0, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[8] { 1, 1, 1, 1, 1, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[11] { 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[10] { 1, 1, 1, 1, 1, 1, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[10] { 1, 1, 1, 1, 1, 1, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[8] { 1, 1, 1, 1, 1, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[11] { 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[8] { 1, 1, 1, 1, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 0, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 0, 1, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 1, 0, 0, 0 });
            // A byte[5] with no initializer list is five 0 bits, because new arrays are
            // zero-filled.
            HuffmanCodec.codes.Add((object)new byte[5]);
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 0, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 0, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 1, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 1, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 1, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 0, 1, 1, 1, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 0, 1, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[8] { 1, 1, 1, 1, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[15] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 0, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[12] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[10] { 1, 1, 1, 1, 1, 1, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[13] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 0, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 0, 1, 1, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 0, 1, 1, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 0, 1, 1, 1, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 0, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 0, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 0, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 0, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 0, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 0, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 0, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 0, 1, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 1, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 1, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 1, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 1, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 0, 1, 1, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 0, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 0, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 0, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[8] { 1, 1, 1, 1, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 0, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[8] { 1, 1, 1, 1, 1, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[13] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[19] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[13] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[14] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 0, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[15] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 0, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 0, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 0, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 0, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 0, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 0, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 0, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 0, 1, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 0, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 0, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 0, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 1, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 1, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 0, 1, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 0, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 1, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[5] { 0, 1, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[6] { 1, 0, 1, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 0, 1, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 1, 0, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 1, 0, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 1, 0, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[7] { 1, 1, 1, 1, 0, 1, 1 });
            HuffmanCodec.codes.Add((object)new byte[15] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0 });
            HuffmanCodec.codes.Add((object)new byte[11] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0 });
            HuffmanCodec.codes.Add((object)new byte[14] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1 });
            HuffmanCodec.codes.Add((object)new byte[13] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1 });
            // Every printable ASCII character from space to tilde, in ascending code order.
            // Inserting or removing one here without the matching change in codes shifts every
            // later pairing.
            HuffmanCodec.chars.Add((object)' ');
            HuffmanCodec.chars.Add((object)'!');
            HuffmanCodec.chars.Add((object)'"');
            HuffmanCodec.chars.Add((object)'#');
            HuffmanCodec.chars.Add((object)'$');
            HuffmanCodec.chars.Add((object)'%');
            HuffmanCodec.chars.Add((object)'&');
            HuffmanCodec.chars.Add((object)'\'');
            HuffmanCodec.chars.Add((object)'(');
            HuffmanCodec.chars.Add((object)')');
            HuffmanCodec.chars.Add((object)'*');
            HuffmanCodec.chars.Add((object)'+');
            HuffmanCodec.chars.Add((object)',');
            HuffmanCodec.chars.Add((object)'-');
            HuffmanCodec.chars.Add((object)'.');
            HuffmanCodec.chars.Add((object)'/');
            HuffmanCodec.chars.Add((object)'0');
            HuffmanCodec.chars.Add((object)'1');
            HuffmanCodec.chars.Add((object)'2');
            HuffmanCodec.chars.Add((object)'3');
            HuffmanCodec.chars.Add((object)'4');
            HuffmanCodec.chars.Add((object)'5');
            HuffmanCodec.chars.Add((object)'6');
            HuffmanCodec.chars.Add((object)'7');
            HuffmanCodec.chars.Add((object)'8');
            HuffmanCodec.chars.Add((object)'9');
            HuffmanCodec.chars.Add((object)':');
            HuffmanCodec.chars.Add((object)';');
            HuffmanCodec.chars.Add((object)'<');
            HuffmanCodec.chars.Add((object)'=');
            HuffmanCodec.chars.Add((object)'>');
            HuffmanCodec.chars.Add((object)'?');
            HuffmanCodec.chars.Add((object)'@');
            HuffmanCodec.chars.Add((object)'A');
            HuffmanCodec.chars.Add((object)'B');
            HuffmanCodec.chars.Add((object)'C');
            HuffmanCodec.chars.Add((object)'D');
            HuffmanCodec.chars.Add((object)'E');
            HuffmanCodec.chars.Add((object)'F');
            HuffmanCodec.chars.Add((object)'G');
            HuffmanCodec.chars.Add((object)'H');
            HuffmanCodec.chars.Add((object)'I');
            HuffmanCodec.chars.Add((object)'J');
            HuffmanCodec.chars.Add((object)'K');
            HuffmanCodec.chars.Add((object)'L');
            HuffmanCodec.chars.Add((object)'M');
            HuffmanCodec.chars.Add((object)'N');
            HuffmanCodec.chars.Add((object)'O');
            HuffmanCodec.chars.Add((object)'P');
            HuffmanCodec.chars.Add((object)'Q');
            HuffmanCodec.chars.Add((object)'R');
            HuffmanCodec.chars.Add((object)'S');
            HuffmanCodec.chars.Add((object)'T');
            HuffmanCodec.chars.Add((object)'U');
            HuffmanCodec.chars.Add((object)'V');
            HuffmanCodec.chars.Add((object)'W');
            HuffmanCodec.chars.Add((object)'X');
            HuffmanCodec.chars.Add((object)'Y');
            HuffmanCodec.chars.Add((object)'Z');
            HuffmanCodec.chars.Add((object)'[');
            HuffmanCodec.chars.Add((object)'\\');
            HuffmanCodec.chars.Add((object)']');
            HuffmanCodec.chars.Add((object)'^');
            HuffmanCodec.chars.Add((object)'_');
            HuffmanCodec.chars.Add((object)'`');
            HuffmanCodec.chars.Add((object)'a');
            HuffmanCodec.chars.Add((object)'b');
            HuffmanCodec.chars.Add((object)'c');
            HuffmanCodec.chars.Add((object)'d');
            HuffmanCodec.chars.Add((object)'e');
            HuffmanCodec.chars.Add((object)'f');
            HuffmanCodec.chars.Add((object)'g');
            HuffmanCodec.chars.Add((object)'h');
            HuffmanCodec.chars.Add((object)'i');
            HuffmanCodec.chars.Add((object)'j');
            HuffmanCodec.chars.Add((object)'k');
            HuffmanCodec.chars.Add((object)'l');
            HuffmanCodec.chars.Add((object)'m');
            HuffmanCodec.chars.Add((object)'n');
            HuffmanCodec.chars.Add((object)'o');
            HuffmanCodec.chars.Add((object)'p');
            HuffmanCodec.chars.Add((object)'q');
            HuffmanCodec.chars.Add((object)'r');
            HuffmanCodec.chars.Add((object)'s');
            HuffmanCodec.chars.Add((object)'t');
            HuffmanCodec.chars.Add((object)'u');
            HuffmanCodec.chars.Add((object)'v');
            HuffmanCodec.chars.Add((object)'w');
            HuffmanCodec.chars.Add((object)'x');
            HuffmanCodec.chars.Add((object)'y');
            HuffmanCodec.chars.Add((object)'z');
            HuffmanCodec.chars.Add((object)'{');
            HuffmanCodec.chars.Add((object)'|');
            HuffmanCodec.chars.Add((object)'}');
            HuffmanCodec.chars.Add((object)'~');
            // Decode relies on this single instance, which is created only here, on the first run.
            HuffmanCodec.tree = new HuffmanTree();
            return initialized;
        }

        public static int GetCodeCount() {
            return HuffmanCodec.codes.Y();
        }

        /// <summary>
        /// GetByteCode(i) and GetChar(i) read the two lists at the same position, so together they
        /// give one character and its code.
        /// </summary>
        public static byte[] GetByteCode(int index) {
            return (byte[])HuffmanCodec.codes.e(index);
        }

        public static char GetChar(int index) {
            return (char)HuffmanCodec.chars.e(index);
        }

        public static byte[] Encode(string text) {
            ByteBuffer buffer = new ByteBuffer();
            // bitCount is the number of bits already placed in current. Between codes it is always
            // 0 to 7, because a full byte is flushed at once.
            int bitCount = 0;
            byte current = 0;
            for (int index = 0; index < text.Length; ++index) {
                int codeIndex = HuffmanCodec.chars.IndexOf((object)text[index]);
                // Characters with no entry in chars, where IndexOf is below 0, add no bits and are
                // dropped without any error.
                if (codeIndex >= 0) {
                    byte[] code = (byte[])HuffmanCodec.codes.e(codeIndex);
                    for (int i = 0; i < code.Length; ++i) {
                        // Only elements equal to 1 set a bit, and bits fill from the most
                        // significant end: bitCount 0 sets 0x80 and bitCount 7 sets 0x01.
                        if (code[i] == (byte)1)
                            current |= (byte)(1 << 7 - bitCount);
                        // A byte is handed to buffer.I as soon as its eighth bit is placed, so a
                        // code may straddle bytes. A 6-bit code followed by a 5-bit one fills the
                        // first byte with all six bits plus two more, leaving three bits pending
                        // in the next.
                        if (++bitCount == 8) {
                            buffer.I(current);
                            current = 0;
                            bitCount = 0;
                        }
                    }
                }
            }
            // The unused low bits of the last byte are set to 1 rather than left 0. For example,
            // with 3 bits pending, positions 3 to 7 are set, ORing 0x1F into the byte. Empty
            // input, or input whose characters are all missing from chars, passes no byte to
            // buffer.I.
            if (bitCount > 0) {
                for (int i1 = bitCount; i1 < 8; ++i1)
                    current |= (byte)(1 << 7 - i1);
                buffer.I(current);
            }
            return buffer.U();
        }

        /// <summary>
        /// Expects bytes laid out the way Encode writes them, with the first bit of the stream in
        /// the most significant position.
        /// </summary>
        public static string Decode(byte[] data) {
            TextBuffer text = new TextBuffer();
            // Holds the bits of the code currently being matched. It is replaced by a new buffer
            // after each match rather than cleared.
            ByteBuffer bits = new ByteBuffer();
            for (int i = 0; i < data.Length; ++i) {
                for (int index = 0; index < 8; ++index) {
                    // Bit index 0 tests 0x80 and index 7 tests 0x01, the same order Encode writes.
                    if (((int)data[i] & 1 << 7 - index) > 0)
                        bits.k(1);
                    else
                        bits.k(0);
                    // The tree is asked after every single bit, given everything gathered since
                    // the last match. Whatever is still gathered when data runs out is discarded
                    // with the local buffer.
                    if (HuffmanCodec.tree.Decode(bits.U(), text))
                        bits = new ByteBuffer();
                }
            }
            return text.ToText();
        }
    }
}
