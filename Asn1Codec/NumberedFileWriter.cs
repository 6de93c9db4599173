/*
 * Splits output across numbered files and reads such numbered files back in order. A run of '?'
 * after the first character of the path is the slot for a zero-padded file index. The writer
 * counts the bytes it puts in each file and opens the next one when the count reaches maxFileSize.
 * The reader moves to the next file when the current one reports nothing available, and ends the
 * sequence at the first file it cannot open.
 */
using System;

namespace Asn1Codec
{
    internal sealed class NumberedFileWriter : ByteStream
    {
        /// <summary>
        /// Null until the constructor's first OpenNextFile call; every Write, Flush and Close goes
        /// through it.
        /// </summary>
        internal ByteStream InnerStream = null;
        private bool overwrite = false;
        private string fileName = "";
        private long maxFileSize = 0;
        /// <summary>
        /// Bytes written to the current file; reset to zero on each OpenNextFile call.
        /// </summary>
        private long bytesWritten = 0;
        /// <summary>
        /// The next number to put in the '?' slot, so after an open it is one more than the index
        /// just used.
        /// </summary>
        private int fileIndex = 0;

        public NumberedFileWriter(string path, long maxFileSize, bool overwrite)
        {
            this.maxFileSize = maxFileSize;
            fileName = path;
            this.overwrite = overwrite;
            this.OpenNextFile(path);
        }

        private void OpenNextFile(string path)
        {
            // With no '?' slot after position 0, a file is already open, so the same stream is
            // kept and only the counter restarts. Writing then simply continues in the one file.
            if (InnerStream != null && path.IndexOf("?", StringComparison.Ordinal) <= 0)
            {
                bytesWritten = 0;
                return;
            }
            try
            {
                if (InnerStream != null)
                {
                    InnerStream.Close();
                }
            }
            catch (System.IO.IOException)
            {
                throw new ErrorCodeException(304, "Error closing file \"" + path + "\".");
            }

            bytesWritten = 0;
            // Numbering applies only when a size limit is set; with maxFileSize 0 the '?'
            // characters stay in the path.
            if (maxFileSize > 0 && (path.IndexOf("?", StringComparison.Ordinal) > 0))
            {
                int num = path.IndexOf("?", StringComparison.Ordinal);
                int num2 = 0;
                for (int i = num; i < path.Length; i++)
                {
                    if (path[i] == '?')
                    {
                        num2++;
                        continue;
                    }
                    break;
                }
                string text = fileIndex + "";
                // Pads the index to the width of the '?' run: index 7 with three marks gives
                // "007". An index wider than the run, such as 1000, is used unpadded.
                while (num2 > text.Length)
                {
                    text = "0" + text;
                }
                // The padded index is placed between the results of TextUtil.l and TextUtil.X,
                // called with the start and end of the '?' run.
                path = TextUtil.l(path, 0, num) + text + TextUtil.X(path, num + num2);
                fileIndex++;
            }
            // When FileHandle.h gives true and overwrite is false, error 8 is raised and no stream
            // is created.
            bool flag = new FileHandle(path).h();
            if (overwrite || !flag)
            {
                try
                {
                    InnerStream = new BufferedOutputStream(new FileWriteStream(path));
                }
                catch (System.IO.IOException)
                {
                    throw new ErrorCodeException(3, "Cannot create file \"" + path + "\".");
                }
                return;
            }
            throw new ErrorCodeException(8, "File \"" + path + "\" exists and Overwrite is set to false.");
        }

        public override void Write(string value)
        {
            Write(TextUtil.b().GetBytes(value));
        }

        public override void Write(long value)
        {
            Write((int)value);
        }

        public override void Write(char value)
        {
            Write((int)value);
        }

        public override void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new System.NullReferenceException();
            }
            // Checks that the range lies within the buffer; the last test catches int overflow of
            // offset + count.
            if (offset < 0 || offset > buffer.Length || count < 0 || offset + count > buffer.Length || offset + count < 0)
            {
                throw new System.Exception();
            }
            if (count == 0)
            {
                return;
            }
            while (true)
            {
                int num = count;
                if (maxFileSize > 0)
                {
                    // Writes only what fits in the current file. With limit 100, 90 bytes written
                    // and count 25, 10 bytes go here, the next file opens, and the loop writes the
                    // other 15 there.
                    num = (int)System.Math.Min(count, maxFileSize - bytesWritten);
                }
                InnerStream.Write(buffer, offset, num);
                offset += num;
                count -= num;
                bytesWritten += num;
                // The next file opens as soon as the limit is reached, even if no bytes are left
                // to write.
                if (maxFileSize > 0 && bytesWritten >= maxFileSize)
                {
                    OpenNextFile(fileName);
                }
                if (count <= 0)
                {
                    break;
                }
            }
        }

        public override void Flush()
        {
            InnerStream.Flush();
        }

        public override void Close()
        {
            InnerStream.Close();
        }

        public override void Write(int value)
        {
            // Here the roll-over happens before the byte is written, so a full file is replaced
            // only when more data arrives.
            if (maxFileSize > 0 && bytesWritten >= maxFileSize)
            {
                OpenNextFile(fileName);
            }
            try
            {
                InnerStream.Write(value);
            }
            catch (System.IO.IOException)
            {
                throw new ErrorCodeException(3, "Cannot create file \"" + fileName + "\".");
            }
            bytesWritten += 1L;
        }

        /// <summary>
        /// Returns the next index to use, which equals the number of numbered files opened so far.
        /// </summary>
        public int GetFileIndex()
        {
            return fileIndex;
        }
    }
    // This class is used when this application is using input from one or
    // more named files.
    internal sealed class NumberedFileReader : ByteStream
    {
        /// <summary>
        /// Null once a later numbered file fails to open; ReadByte then returns -1 and Available
        /// returns 0.
        /// </summary>
        private ByteStream innerStream;
        private string fileName = "";
        /// <summary>
        /// True while the path has a '?' slot and files are still being opened; cleared when the
        /// sequence ends.
        /// </summary>
        private bool numbered = false;
        private int fileIndex = 0;

        public NumberedFileReader(string path)
        {
            this.fileName = path;
            OpenFile(path);
        }

        private void OpenFile(string path)
        {
            try
            {
                if (innerStream != null)
                    innerStream.Close();
            }
            catch (System.IO.IOException)
            {
                throw new ErrorCodeException(304, "Error closing file \"" + path + "\".");
            }
            if (path.IndexOf("?", StringComparison.Ordinal) > 0)
            {
                numbered = true;
                int num = path.IndexOf("?", StringComparison.Ordinal);
                int num2 = 0;
                for (int i = num; i < path.Length; i++)
                {
                    if (path[i] == '?')
                    {
                        num2++;
                        continue;
                    }
                    break;
                }
                string text = fileIndex + "";
                while (num2 > text.Length)
                {
                    text = "0" + text;
                }
                path = TextUtil.l(path, 0, num) + text + TextUtil.X(path, num + num2);
                fileIndex++;
            }
            bool flag = new FileHandle(path).h();
            // Only the first file must pass the FileHandle.h check: index 1 for a numbered path, 0
            // for a plain one. A later file that fails is caught below instead.
            if (fileIndex == (numbered ? 1 : 0) && !flag)
            {
                throw new ErrorCodeException(4, "File \"" + path + "\" does not exist.");
            }
            try
            {
                innerStream = new BufferedInputStream(new FileReadStream(path));
            }
            catch (System.IO.IOException)
            {
                // A failed later file marks the end of the sequence: the stream is dropped,
                // numbering stops and the index is stepped back to the number of files actually
                // opened.
                if (fileIndex > (numbered ? 1 : 0))
                {
                    innerStream = null;
                    numbered = false;
                    fileIndex--;
                }
                else
                    throw new ErrorCodeException(4, "Cannot open file \"" + path + "\" for reading.");
            }
        }
        
        public override int ReadByte()
        {
            // Available may itself open the next file, so a file counts as finished when it
            // reports zero bytes available.
            if (numbered && Available() == 0)
            {
                OpenFile(fileName);
            }
            return innerStream == null ? -1 : innerStream.ReadByte();
        }

        public override int Read(byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new System.NullReferenceException();
            }
            if (offset < 0 || offset > buffer.Length || count < 0 || offset + count > buffer.Length || offset + count < 0)
            {
                throw new System.Exception();
            }
            if (count == 0)
            {
                return 0;
            }
            // The first byte is read on its own so that an immediate end of data returns -1
            // instead of 0.
            int num = ReadByte();
            if (num == -1)
            {
                return -1;
            }
            buffer[offset] = (byte)num;
            int result = 1;
            try
            {
                // Fills the buffer one byte at a time through ReadByte, so a read can go on from
                // one numbered file into the next.
                while (result < count)
                {
                    num = ReadByte();
                    if (num == -1)
                    {
                        break;
                    }
                    if (buffer != null)
                    {
                        buffer[offset + result] = (byte)num;
                    }
                    result++;
                }
            }
            catch (System.IO.IOException)
            {
            }
            return result;
        }

        public override long Seek(long position)
        {
            return innerStream.Seek(position);
        }

        public override int Available()
        {
            // Reaching zero on a numbered stream moves to the next file before the count is
            // returned.
            if (numbered && innerStream.Available() == 0)
            {
                OpenFile(fileName);
            }
            return innerStream == null ? 0 : innerStream.Available();
        }

        public override void Close()
        {
            if (innerStream != null)
                innerStream.Close();
        }

        public override bool CanSeek()
        {
            return innerStream.CanSeek();
        }

        public int GetFileIndex()
        {
            return fileIndex;
        }
    }
}
