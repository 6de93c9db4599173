/*
 * Copies bytes from another stream while doubling every '.' that starts a line, either at the very
 * beginning or right after a '\n' byte. atLineStart carries that line position across Read calls.
 */
namespace Asn1Codec {
    internal sealed class DotStuffingReader : ByteStream {
        internal ByteStream baseStream;
        private byte[] buffer = new byte[0];
        private int offset = 0;
        private int count = 0;
        private bool atLineStart = true;

        internal DotStuffingReader(ByteStream x) {
            this.baseStream = x;
        }

        public override int ReadByte() {
            byte[] x = new byte[1];
            return this.Read(x, 0, 1) == -1 ? -1 : (int)x[0] & (int)byte.MaxValue;
        }

        public override int Read(byte[] b, int i, int l) {
            // The buffer is refilled only when more bytes are asked for than it holds. Any
            // leftover bytes move to the front of a new array of size l.
            if (l > this.count) {
                byte[] y = this.buffer;
                this.buffer = new byte[l];
                ArrayCopier.Y(y, this.offset, this.buffer, 0, this.count);
                int x = this.baseStream.Read(this.buffer, this.count, l - this.count);
                // -1 from the base stream ends this stream only when nothing is left buffered.
                // Otherwise the leftover bytes are still delivered.
                if (x == -1) {
                    if (this.count == 0) {
                        return -1;
                    }
                }
                else
                    this.count += x;
                this.offset = 0;
            }
            int written = 0;
            int end = this.offset + this.count;
            while (written < l && this.offset < end) {
                if ((int)this.buffer[this.offset] == 46) {
                    // The dot is written without advancing offset, so the next pass writes the
                    // same dot again with atLineStart now false.
                    if (this.atLineStart) {
                        b[i + written++] = (byte)46;
                        this.atLineStart = false;
                        continue;
                    }
                }
                this.atLineStart = (int)this.buffer[this.offset] == 10;
                b[i + written++] = this.buffer[this.offset++];
            }
            this.count = end - this.offset;
            return written;
        }

        public override void Close() {
            this.baseStream.Close();
        }
    }
}
