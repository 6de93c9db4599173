/*
 * Reads and writes ASN.1 BER data held in byte arrays, using single-byte tags only. Decoding moves
 * a Position cursor through Buffer up to Limit. ReadHeader and ReadLength fill Tag, Length and the
 * indefinite flags, and the Read methods then take content. SkipElements finds top-level elements
 * by index, and OpenSubStream with FinishConstructed walks a nested element over the shared
 * buffer. ParseChildren and ParseTree instead split a whole element into a tree of child streams,
 * using the same scanning rules as the static well-formedness check. Encoding appends to a private
 * collector, where BeginConstructed and CloseConstructed must be paired in nested order, and
 * BuildEncoding wraps the output in contextTag when one is set.
 */
namespace Asn1Codec {
	using System;
	using System.IO;

	internal sealed class BerStream  {
		internal static byte[] SharedBuffer;
		protected internal byte[] Buffer = SecurityProviderBase.EmptyBytes;
		protected internal int Position = 0;
		/// <summary>
		/// Start offset of the element numbered elementIndex; SkipElements resumes from here, so
		/// reading the same or a later index does not rescan earlier elements.
		/// </summary>
		private int elementOffset = 0;
		private int elementIndex = 0;
		/// <summary>
		/// Exclusive end of readable bytes; ReadByte and PeekByte fail with code 447 at or past it.
		/// </summary>
		protected internal int Limit = 0;
		/// <summary>
		/// Tag, Length, IsIndefinite and AtEndOfContents describe the last header read by
		/// ReadHeader.
		/// </summary>
		protected internal int Tag = 0;
		protected internal int Length = 0;
		protected internal bool IsIndefinite = false;
		/// <summary>
		/// True when this stream sits inside an indefinite-length element, so its content ends with
		/// a two-byte end-of-contents marker rather than at a known length.
		/// </summary>
		protected internal bool ParentIsIndefinite = false;
		protected internal bool AtEndOfContents = false;
		/// <summary>
		/// Tag that BuildEncoding and WriteEncodedStream use to wrap the encoded output; zero means
		/// no wrapper.
		/// </summary>
		private int contextTag = 0;
		private ByteCollector output = null;
		protected internal BerStream Parent = null;
		/// <summary>
		/// When false, BuildEncoding wraps with an indefinite-length header and an end-of-contents
		/// marker instead of a definite length.
		/// </summary>
		internal bool DefiniteLengthMode = true;
		/// <summary>
		/// Offset carried from embedded EncodedValue prefixes through WriteRawEncoding and reported
		/// as PrefixLength by BuildEncoding.
		/// </summary>
		internal int PrefixOffset = 0;
		/// <summary>
		/// Stack of output offsets where BeginConstructed wrote a header whose length byte
		/// CloseConstructed still has to patch.
		/// </summary>
		private ObjectList openPositions = new ObjectList();
		/// <summary>
		/// Filled by ParseChildren only for constructed elements; null otherwise, which
		/// GetChildCount treats as zero children.
		/// </summary>
		private ObjectList children = null;

		/// <summary>
		/// Used by OpenSubStream: the child inherits whether the parent's last header was
		/// indefinite, so FinishConstructed knows to step over the end-of-contents bytes.
		/// </summary>
		internal BerStream(byte[] data, int tag, BerStream parent) {
			Buffer = data;
			contextTag = tag;
			ParentIsIndefinite = parent.IsIndefinite;
			Limit = data.Length;
			Parent = parent;
		}

		internal BerStream(byte[] data, int tag) {
			Buffer = data;
			contextTag = tag;
			Limit = data.Length;
		}

		internal BerStream(byte[] data) {
			Buffer = data;
			Limit = data.Length;
		}

		/// <summary>
		/// Prepares the stream for a new encoding with a fresh collector, an empty buffer, zeroed
		/// cursor and header fields, and no open constructed elements.
		/// </summary>
		internal void Reset() {
			output = new ByteCollector();
			Buffer = SecurityProviderBase.EmptyBytes;
			contextTag = 0;
			Parent = null;
			Position = 0;
			elementOffset = 0;
			elementIndex = 0;
			Limit = 0;
			Tag = 0;
			Length = 0;
			openPositions.Clear();
		}

		internal int GetContextTag() {
			return contextTag;
		}

		internal int GetTag() {
			return Tag;
		}

		internal byte[] GetBuffer() {
			return Buffer;
		}

		internal bool IsExhausted() {
			return !this.HasMoreData();
		}

		/// <summary>
		/// Peeks at the next header and then restores Position, Length and Tag, so it can be called
		/// before any read without consuming input.
		/// </summary>
		protected internal bool HasMoreData() {
			int savedPosition = Position;
			int savedLength = Length;
			int savedTag = Tag;
			bool result;
			try {
				if (Position >= Limit) {
					result = false;
				}
				else {
					ReadHeader();
					if (AtEndOfContents) {
						result = false;
					}
					else if (ParentIsIndefinite) {
						result = true;
					}
					else {
						// In a definite-length context the element counts only if its whole
						// content fits in the buffer; e.g. Position 10 and Length 5 need at least
						// 15 bytes.
						result = Position + Length - 1 < Buffer.Length;
					}
				}
			}
			catch (ErrorCodeException e) {
				// Only running out of bytes (code 447) means no more data; any other decoding
				// error is passed on.
				if (e.GetErrorCode() != 447) {
					throw;
				}
				result = false;
			}
			Position = savedPosition;
			Length = savedLength;
			Tag = savedTag;
			return result;
		}

		/// <summary>
		/// Drops the bytes before Position by copying the unread range into a new array; e.g. Limit
		/// 10 and Position 4 leave a 6-byte buffer with Position 0.
		/// </summary>
		internal void DiscardConsumed() {
			Limit -= Position;
			byte[] previous = Buffer;
			Buffer = new byte[Limit];
			ArrayCopier.Y(previous, Position, Buffer, 0, Limit);
			Position = 0;
		}

		/// <summary>
		/// Replaces the buffer with a copy of the next element's content and resets the element
		/// cursor, so later index-based reads address the elements inside it.
		/// </summary>
		internal void NarrowToValue() {
			ReadHeader();
			if (Length > Buffer.Length - Position) {
				throw new ErrorCodeException(447, "No more data.");
			}
			byte[] value = new byte[Length];
			ArrayCopier.Y(Buffer, Position, value, 0, Length);
			Buffer = value;
			Limit = Length;
			elementIndex = 0;
			elementOffset = 0;
			Position = 0;
		}

		/// <summary>
		/// Joins components with dots and prints each as an unsigned 32-bit value, so a component
		/// of -1 prints as 4294967295.
		/// </summary>
		internal static string FormatOid(int[] oid) {
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			int count = oid.Length;
			for (int i = 0; i < count; i++) {
				text.Append(4294967295L & oid[i]);
				if (i < count - 1) {
					text.Append('.');
				}
			}
			return text.ToString();
		}

		/// <summary>
		/// Skips one element from the cached element cursor and returns every byte from the buffer
		/// start up to that element's end. It then discards those bytes so the next call starts at
		/// the following element, and returns null when nothing is left.
		/// </summary>
		internal byte[] ReadRawContent() {
			if (this.HasMoreData()) {
				this.SkipElements(1);
				byte[] raw = new byte[elementOffset];
				ArrayCopier.Y(Buffer, 0, raw, 0, raw.Length);
				DiscardConsumed();
				elementOffset = Position;
				elementIndex = 0;
				Tag = 0;
				Length = 0;
				contextTag = 0;
				return raw;
			}
			else {
				return null;
			}
		}

		/// <summary>
		/// The nested stream gets a copy of the element's content and keeps its tag as contextTag.
		/// </summary>
		internal BerStream ReadNested() {
			return new BerStream(ReadContent(), Tag);
		}

		internal BerStream ReadNestedAt(int index) {
			return new BerStream(ReadValueAt(index), Tag);
		}

		internal int ReadIntegerAt(int index) {
			this.SkipElements(index);
			return ReadInteger();
		}

		/// <summary>
		/// Content longer than four bytes is accepted only when the extra leading bytes are zero;
		/// the value is then sign-extended from the first remaining byte. E.g. content FF 7F starts
		/// at -1 and yields ((-1&lt;&lt;8)|0xFF)&lt;&lt;8|0x7F = -129.
		/// </summary>
		internal int ReadInteger() {
			ReadHeader();
			int remaining = Length;
			if (Length > 4) {
				for (int i = 0; i < Length - 4; i++) {
					if (ReadByte() != 0) {
						throw new ErrorCodeException(446, "Error decoding.");
					}
				}
				remaining = 4;
			}
			// PeekByte rather than ReadByte, so the first byte is tested for sign and still
			// included by the loop below.
			int value = (PeekByte() & 128) != 0 ? -1 : 0;
			for (int i = 0; i < remaining; i++) {
				value = value << 8 | ReadByte();
			}
			return value;
		}

		internal byte[] ReadValueAt(int index) {
			this.SkipElements(index);
			return ReadContent();
		}

		/// <summary>
		/// The sub-stream shares this buffer and starts at the content. A definite length limits it
		/// to that content, while an indefinite one keeps the full buffer end and relies on the
		/// end-of-contents marker.
		/// </summary>
		protected internal BerStream OpenSubStream() {
			ReadHeader();
			BerStream sub = new BerStream(Buffer, Tag, this);
			sub.Position = Position;
			if (!IsIndefinite) sub.Limit = Position + Length;
			return sub;
		}

		/// <summary>
		/// Must be called after everything in a sub-stream has been read. It skips the two-byte
		/// end-of-contents marker when the element was indefinite and moves the parent's cursor
		/// past the element.
		/// </summary>
		protected internal void FinishConstructed() {
			if (!this.IsExhausted()) {
				throw new ErrorCodeException(446, "Error decoding.");
			}
			if (ParentIsIndefinite) {
				Position += 2;
			}
			if (Parent != null) {
				Parent.Position = Position;
			}
		}

		/// <summary>
		/// Returns the content bytes of the next element and advances past it; an indefinite-length
		/// element is read as a constructed string whose inner segments are joined in order.
		/// </summary>
		internal byte[] ReadContent() {
			ReadHeader();
			if (!IsIndefinite) {
				if (Length > Buffer.Length - Position) {
					throw new ErrorCodeException(447, "No more data.");
				}
				byte[] content = new byte[Length];
				ArrayCopier.Y(Buffer, Position, content, 0, Length);
				Position += Length;
				return content;
			}
			else {
				if ((Tag | 32) == 0) {
					throw new ErrorCodeException(446, "Error decoding.");
				}
				// Steps back over the two-byte indefinite header (a single-byte tag plus 0x80) so
				// OpenSubStream can read it again and set up the sub-stream.
				Position -= 2;
				BerStream sub = this.OpenSubStream();
				ByteBuffer collected = new ByteBuffer();
				while (!sub.IsExhausted()) {
					collected.G(sub.ReadContent());
				}
				sub.FinishConstructed();
				return collected.U();
			}
		}

		/// <summary>
		/// The first content byte is the unused-bit count and must be 0 to 7. It is stripped and
		/// the remaining bytes are returned unchanged, or an empty array when only the count byte
		/// is present.
		/// </summary>
		internal byte[] ReadBitString() {
			byte[] content = ReadContent();
			if (Length == 0 || content[0] > 7) {
				throw new ErrorCodeException(446, "Error decoding.");
			}
			if (content.Length == 1) return SecurityProviderBase.EmptyBytes;
			else {
				byte[] bits = new byte[content.Length - 1];
				ArrayCopier.Y(content, 1, bits, 0, bits.Length);
				return bits;
			}
		}

		internal int[] ReadObjectIdentifierAt(int index) {
			this.SkipElements(index);
			return ReadObjectIdentifier();
		}

		internal string ReadOidText() {
			return BerStream.FormatOid(ReadObjectIdentifier());
		}

		/// <summary>
		/// Decodes base-128 subidentifiers into slots starting at index 1, then splits the first
		/// one into two arcs. E.g. content 2A 86 48 gives 42 and 6*128+72 = 840, so 42/40 and 42%40
		/// produce 1.2.840.
		/// </summary>
		internal int[] ReadObjectIdentifier() {
			int count = 1;
			int[] components = new int[255];
			ReadHeader();
			// Empty content yields a single zero component.
			if (Length == 0) {
				return new int[1];
			}
			int remaining = Length;
			while (remaining > 0) {
				int value = 0;
				int current;
				do {
					current = ReadByte();
					// Before each seven-bit shift the top seven bits must be clear; otherwise the
					// value would overflow 32 bits.
					if ((value & 4261412864L) != 0L) {
						throw new ErrorCodeException(446, "Error decoding: subidentifier too long.");
					}
					value = (value << 7) + (current & 127);
					remaining--;
				} while ((current & 128) != 0);
				// Slot 0 is reserved for the first arc, so at most 254 subidentifiers fit.
				if (count == 255) {
					throw new ErrorCodeException(446, "Error decoding: MaxObjID value (" + 255 + ") has been reached.");
				}
				components[count++] = value;
			}
			int[] oid = new int[count];
			ArrayCopier.Y(components, 0, oid, 0, count);
			int first = oid[1];
			oid[0] = first / 40;
			oid[1] = first % 40;
			return oid;
		}

		internal string ReadOidStringAt(int index) {
			return BerStream.FormatOid(ReadObjectIdentifierAt(index));
		}

		/// <summary>
		/// A tag whose low five bits are all set starts a multi-byte tag number, which this reader
		/// rejects with code 305.
		/// </summary>
		internal void ReadHeader() {
			Tag = ReadByte();
			if ((Tag & 31) == 31) {
				throw new ErrorCodeException(305, "Unsupported version.");
			}
			ReadLength();
		}

		internal void ReadLength() {
			int first = ReadByte();
			// A tag and length byte that are each zero or 0x20 mark end-of-contents; Length and
			// IsIndefinite keep their previous values in that case.
			AtEndOfContents = (Tag & -33) == 0 && (first & -33) == 0;
			if (AtEndOfContents) return;
			// Long form: the low seven bits give the number of big-endian length bytes, where 0
			// means indefinite length and at most four are allowed; e.g. 82 01 2C gives Length
			// 300.
			if ((first & 128) > 0) {
				first = (byte)(first & -129);
				IsIndefinite = first == 0;
				if (IsIndefinite) return;
				if (first > 4) {
					throw new ErrorCodeException(446, "Error decoding.");
				}
				Length = 0;
				for (int i = 0; i < first; i++) {
					Length = Length << 8 | ReadByte();
				}
			}
			else {
				IsIndefinite = false;
				Length = first;
			}
			// Four length bytes with the high bit set produce a negative int, which is rejected
			// here.
			if (Length < 0) {
				throw new ErrorCodeException(446, "Error decoding.");
			}
		}

		protected internal int PeekByte() {
			if (Position < Limit) {
				return Buffer[Position] & 255;
			}
			else throw new ErrorCodeException(447, "No more data.");
		}

		internal int ReadByte() {
			if (Position < Limit) {
				return Buffer[Position++] & 255;
			}
			else throw new ErrorCodeException(447, "No more data.");
		}

		/// <summary>
		/// Moves Position to the start of top-level element number index by skipping headers and
		/// contents from the cached cursor. A smaller index than the cached one restarts from
		/// offset 0, while the same index returns to that element's start even after it was read.
		/// </summary>
		internal void SkipElements(int index) {
			if (index < elementIndex) {
				elementIndex = elementOffset = 0;
			}
			Position = elementOffset;
			while (elementIndex < index) {
				ReadHeader();
				Position += Length;
				elementIndex++;
			}
			elementOffset = Position;
		}

		internal BerStream() {
			output = new ByteCollector();
		}

		/// <summary>
		/// Each run of digits becomes one component and whatever separates the runs is ignored, so
		/// "1.2.840" and " 1 2 840 " both give 1, 2, 840.
		/// </summary>
		internal static int[] ParseObjectIdentifier(string text) {
			int[] components = new int[255];
			int count = 0;
			int start = 0;
			int end = 0;
			int length = text.Length;
			while (end < length) {
				start = end;
				while (start < length && !char.IsDigit(text[start])) {
					start++;
				}
				end = start;
				while (end < length && char.IsDigit(text[end])) {
					end++;
				}
				if (start != end) {
					components[count++] = (int)long.Parse(TextUtil.l(text, start, end));
				}
			}
			int[] oid = new int[count];
			ArrayCopier.Y(components, 0, oid, 0, count);
			return oid;
		}

		internal void SetContextTag(int tag) {
			this.contextTag = tag;
		}

		/// <summary>
		/// When the embedded value has a prefix, its offset is rebased onto the current output
		/// size; e.g. PrefixLength 5 written after 10 bytes sets PrefixOffset 15.
		/// </summary>
		internal void WriteRawEncoding(EncodedValue value) {
			if (value.PrefixLength > 0) {
				PrefixOffset = value.PrefixLength + (int)output.U();
			}
			try {
				output.rr(value.Content);
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
		}

		internal void WriteRaw(byte[] data) {
			try {
				output.rr(data);
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
		}

		internal void WriteOctetString(byte[] data) {
			WriteBytesWithTag(data, 4);
		}

		internal void WriteInteger(int value) {
			WriteIntegerValue(value, 2);
		}

		internal void WriteExplicitInteger(int tag, int value) {
			BeginConstructed(tag);
			this.WriteInteger(value);
			EndConstructed();
		}

		internal void WriteBooleanWithTag(bool value, int tag) {
			try {
				WriteHeader(this.output, tag, 1);
				output.rr(value ? 255 : 0);
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
		}

		internal void WriteBoolean(bool value) {
			WriteBooleanWithTag(value, 1);
		}

		internal void WriteExplicitBoolean(int tag, bool value) {
			BeginConstructed(tag);
			WriteBoolean(value);
			EndConstructed();
		}

		internal void WriteBytesWithTagAlias(byte[] data, int tag) {
			WriteBytesWithTag(data, tag);
		}

		internal void WriteNull() {
			this.WriteTagOnly(5);
		}

		internal void WriteObjectIdentifierWithTag(string oid, int tag) {
			this.WriteOidComponents(BerStream.ParseObjectIdentifier(oid), tag);
		}

		internal void WriteObjectIdentifier(string oid) {
			this.WriteOidComponents(BerStream.ParseObjectIdentifier(oid), 6);
		}

		internal void UseSequenceTag() {
			contextTag = 48;
		}

		/// <summary>
		/// Drops leading bytes while the top nine bits are all zero or all one, which keeps the
		/// minimal two's-complement form. E.g. 5 encodes as 02 01 05, and 128 as 02 02 00 80
		/// because it needs a zero byte to stay positive.
		/// </summary>
		internal void WriteIntegerValue(int value, int tag) {
			uint mask = 4286578688u;
			int byteCount = 4;
			while (((value & (long)mask) == 0L || (value & (long)mask) == (long)mask) && byteCount > 1) {
				byteCount--;
				value <<= 8;
			}
			try {
				WriteHeader(output, tag, byteCount);
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
			mask = 4278190080u;
			// Emits the kept bytes from the most significant end, shifting each one into the top
			// byte in turn.
			while (byteCount > 0) {
				output.rr((int)(byte)((value & (int)mask) >> 24));
				value <<= 8;
				byteCount--;
			}
		}

		internal void WriteBytesWithTag(byte[] data, int tag) {
			if (data == null) {
				throw new ErrorCodeException(445, "Error encoding.");
			}
			try {
				WriteHeader(output, tag, data.Length);
				output.rr(data);
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
		}

		internal void WriteUnsignedInteger(byte[] data) {
			WriteUnsignedWithTag(data, 2);
		}

		/// <summary>
		/// Treats the bytes as an unsigned magnitude and adds a leading zero byte when the high bit
		/// is set, so 0x80 is written as 02 02 00 80.
		/// </summary>
		internal void WriteUnsignedWithTag(byte[] data, int tag) {
			if (data == null) {
				throw new ErrorCodeException(445, "Error encoding.");
			}
			bool padded = data.Length > 0 && (data[0] & 255) >= 128;
			try {
				WriteHeader(output, tag, data.Length + (padded ? 1 : 0));
				if (padded) output.rr(0);
				output.rr(data);
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
		}

		/// <summary>
		/// Prepends an unused-bit count of zero, so every bit of the input counts.
		/// </summary>
		internal void WriteBitStringWithTag(byte[] data, int tag) {
			if (data == null || data.Length == 0) {
				throw new ErrorCodeException(445, "Error encoding.");
			}
			byte[] content = new byte[data.Length + 1];
			content[0] = 0;
			ArrayCopier.Y(data, 0, content, 1, data.Length);
			WriteBytesWithTag(content, tag);
		}

		/// <summary>
		/// The caller supplies the unused-bit count as the first byte.
		/// </summary>
		internal void WriteRawBitString(byte[] data, int tag) {
			if (data == null || data.Length == 0 || data[0] > 7) {
				throw new ErrorCodeException(445, "Error encoding.");
			}
			WriteBytesWithTag(data, tag);
		}

		internal void WriteTagOnly(int tag) {
			try {
				WriteHeader(output, tag, 0);
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
		}

		/// <summary>
		/// Encodes the first two arcs together as 40*first+second, and every later arc in base 128
		/// with the continuation bit on all but its last byte. A single-component input writes a
		/// zero first byte.
		/// </summary>
		private void WriteOidComponents(int[] oid, int tag) {
			int count = oid.Length;
			int index = 0;
			ByteCollector encoded = new ByteCollector();
			if (count >= 2) {
				encoded.rr(40 * oid[0] + oid[1]);
				index += 2;
			}
			else {
				encoded.rr(0);
				index++;
			}
			while (index < count) {
				uint component = (uint)oid[index++];
				if (component < 127u) {
					encoded.rr((long)component);
				}
				else {
					// Finds the highest seven-bit group that holds a set bit and records its mask
					// and shift; the mask sequence ends once shifting pushes it past 32 bits.
					uint topMask = 127u;
					int topShift = 0;
					uint groupMask = 127u;
					int shift = 0;
					while (groupMask != 0u) {
						if ((component & groupMask) != 0u) {
							topMask = groupMask;
							topShift = shift;
						}
						groupMask <<= 7;
						shift += 7;
					}
					while (topMask != 127u) {
						// The top group covers only four bits, so its mask shifted down by seven
						// is misaligned; it is replaced with the full mask of the group at shift
						// 21.
						if (topMask == 31457280u) {
							topMask = 266338304u;
						}
						encoded.rr((long)((component & topMask) >> topShift | 128u));
						topMask >>= 7;
						topShift -= 7;
					}
					// The last group goes out without the continuation bit.
					encoded.rr((long)(component & topMask));
				}
			}
			byte[] content = encoded.t();
			try {
				WriteHeader(this.output, tag, content.Length);
				output.rr(content);
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
		}

		/// <summary>
		/// Appends another stream's encoded bytes, first wrapping them in its contextTag with a
		/// definite length when that tag is set.
		/// </summary>
		internal void WriteEncodedStream(BerStream stream) {
			try {
				if (stream.contextTag != 0) {
					WriteHeader(output, stream.contextTag, (int)stream.output.U());
				}
				output.rr(stream.output.t());
			}
			catch (IOException e) {
				throw new ErrorCodeException(e);
			}
		}

		private static void WriteHeader(ByteCollector target, int tag, int length) {
			target.rr(tag);
			WriteLength(target, length);
		}

		private static void WriteIndefiniteHeader(ByteCollector target, int tag) {
			target.rr(tag);
			target.rr(128);
		}

		/// <summary>
		/// Uses the short form for lengths under 128; otherwise writes 0x80 plus the count of
		/// significant big-endian bytes, so 300 becomes 82 01 2C.
		/// </summary>
		private static void WriteLength(ByteCollector target, int length) {
			if (length < 128) {
				target.rr(length);
			}
			else {
				int byteCount = 0;
				for (int i = 0; i < 4; i++) {
					if (length >> 8 * i != 0) byteCount = i + 1;
				}
				target.rr(byteCount | 128);
				for (int i = byteCount; i > 0; i--) {
					target.rr((long)(((uint)length >> (8 * i - 8)) & 255u));
				}
			}
		}

		internal void SetDefiniteLengthMode(bool definite) {
			this.DefiniteLengthMode = definite;
		}

		internal byte[] GetEncoded() {
			EncodedValue value = BuildEncoding();
			return value.Content;
		}

		/// <summary>
		/// With a contextTag the output is wrapped with a definite length, or with an indefinite
		/// length and a trailing end-of-contents marker when a prefix offset is pending or
		/// DefiniteLengthMode is off. The indefinite header is always two bytes, which is why
		/// PrefixLength becomes PrefixOffset plus 2.
		/// </summary>
		internal EncodedValue BuildEncoding() {
			EncodedValue result = new EncodedValue();
			if (contextTag != 0) {
				ByteCollector encoded = new ByteCollector();
				try {
					if (PrefixOffset > 0 || !this.DefiniteLengthMode) {
						WriteIndefiniteHeader(encoded, contextTag);
						result.PrefixLength = PrefixOffset + 2;
					}
					else {
						WriteHeader(encoded, contextTag, (int)output.U());
					}
					encoded.rr(output.t());
					if (result.PrefixLength != 0) {
						encoded.rr(new byte[2]);
					}
					result.Content = encoded.t();
				}
				catch (IOException e) {
					throw new ErrorCodeException(e);
				}
			}
			else {
				result.Content = output.t();
				result.PrefixLength = PrefixOffset;
			}
			return result;
		}

		/// <summary>
		/// Requires the data to be exactly one complete element with nothing after it.
		/// </summary>
		public static bool IsValidEncoding(byte[] data) {
			return BerStream.IsWellFormed(data, false);
		}

		/// <summary>
		/// With allowTrailing, the element may be followed by extra bytes.
		/// </summary>
		public static bool IsWellFormed(byte[] data, bool allowTrailing) {
			int start = 0;
			int end = data.Length;
			int[] tag = new int[1];
			int[] contentStart = new int[1];
			int[] contentEnd = new int[1];
			int[] elementStart = new int[1];
			int[] elementEnd = new int[1];
			if (!BerStream.ScanElement(data, start, end, tag, contentStart, contentEnd, elementStart, elementEnd)) return false;
			else {
				if (allowTrailing) return elementStart[0] == start && elementEnd[0] <= end;
				else return elementStart[0] == start && elementEnd[0] == end;
			}
		}

		/// <summary>
		/// Parses one element starting at start without passing end, and returns its tag, content
		/// bounds and element bounds through one-element arrays; false means truncated or
		/// malformed.
		/// </summary>
		private static bool ScanElement(byte[] data, int start, int end, int[] tag, int[] contentStart, int[] contentEnd, int[] elementStart, int[] elementEnd) {
			int pos = start;
			int length = 0;
			bool indefinite = false;
			elementStart[0] = pos;
			if (pos < 0 || end > data.Length || end - pos < 2) return false;
			tag[0] = data[pos++] & 255;
			int lengthByte = data[pos++] & 255;
			// A 00 00 pair is an end-of-contents element with empty content.
			if (tag[0] == 0 && lengthByte == 0) {
				contentStart[0] = pos;
				contentEnd[0] = pos;
				elementEnd[0] = pos;
				return true;
			}
			if ((lengthByte & 128) > 0) {
				lengthByte = (ushort)(lengthByte & -129);
				if (lengthByte > 4) return false;
				if (lengthByte == 0) indefinite = true;
				else {
					if (lengthByte > end - pos) return false;
					for (int i = 0; i < lengthByte; i++) {
						length = length << 8 | data[pos++] & 255;
					}
				}
			}
			else {
				length = lengthByte;
			}
			if (length < 0) return false;
			contentStart[0] = pos;
			if (indefinite) {
				// An indefinite constructed element ends at the first child that is a bare 00 00
				// marker; contentEnd stops before that marker.
				if ((tag[0] & 32) == 32) {
					int[] childTag = new int[1];
					int[] childContentStart = new int[1];
					int[] childContentEnd = new int[1];
					int[] childElementStart = new int[1];
					int[] childElementEnd = new int[1];
					int childPos = pos;
					while (childPos < end && ScanElement(data, childPos, end, childTag, childContentStart, childContentEnd, childElementStart, childElementEnd)) {
						if (childTag[0] == 0 && childElementEnd[0] - childElementStart[0] == 2) {
							contentEnd[0] = childElementEnd[0] - 2;
							elementEnd[0] = childElementEnd[0];
							return true;
						}
						childPos = childElementEnd[0];
					}
					return false;
				}
				else {
					// For an indefinite primitive element, the content ends at the first pair of
					// bytes that are each 0x00 or 0x20.
					for (int i = pos; i < end - 1; i++) {
						byte first = data[i];
						byte second = data[i + 1];
						if ((first & -33) == 0 && (second & -33) == 0) {
							contentEnd[0] = i;
							elementEnd[0] = i + 2;
							return true;
						}
					}
					return false;
				}
			}
			else {
				if (length > end - pos) {
					return false;
				}
				contentEnd[0] = pos + length;
				elementEnd[0] = pos + length;
				return true;
			}
		}

		/// <summary>
		/// Requires the range from Position to Limit to hold exactly one element. For a constructed
		/// element it creates a child stream for each inner element, each over that element's own
		/// bytes and with its tag set.
		/// </summary>
		public void ParseChildren() {
			int[] tag = new int[1];
			int[] contentStart = new int[1];
			int[] contentEnd = new int[1];
			int[] elementStart = new int[1];
			int[] elementEnd = new int[1];
			if (!ScanElementAt(Position, Limit, tag, contentStart, contentEnd, elementStart, elementEnd)) throw new ErrorCodeException(446, "No more data.");
			if (elementEnd[0] != Limit) throw new ErrorCodeException(446, "Too much data.");
			Tag = tag[0];
			if ((Tag & 32) == 32) {
				children = new ObjectList();
				int childPos = contentStart[0];
				int childEnd = contentEnd[0];
				while (childPos < childEnd) {
					if (!ScanElementAt(childPos, childEnd, tag, contentStart, contentEnd, elementStart, elementEnd)) throw new ErrorCodeException(446, "No more data.");
					BerStream child = new BerStream(TextUtil.Y(Buffer, elementStart[0], elementEnd[0] - elementStart[0]));
					child.Tag = tag[0];
					children.Add(child);
					childPos = elementEnd[0];
				}
			}
		}

		/// <summary>
		/// Recursively parses every constructed child, so the whole tree is built in one call.
		/// </summary>
		public void ParseTree() {
			ParseChildren();
			for (int i = 0; i < GetChildCount(); i++)
				GetChild(i).ParseTree();
		}

		public int GetChildCount() {
			return children == null ? 0 : children.Y();
		}

		public BerStream GetChild(int index) {
			return (BerStream)children.e(index);
		}

		/// <summary>
		/// Returns the first direct child whose tag byte equals tag, or null.
		/// </summary>
		public BerStream FindChildByTag(int tag) {
			for (int i = 0; i < GetChildCount(); i++) {
				if (GetChild(i).GetTag() == tag) return GetChild(i);
			}
			return null;
		}

		/// <summary>
		/// Same scan as ScanElement but over Buffer, except that too many length bytes or a
		/// negative length throw code 446 instead of returning false.
		/// </summary>
		private bool ScanElementAt(int start, int end, int[] tag, int[] contentStart, int[] contentEnd, int[] elementStart, int[] elementEnd) {
			int pos = start;
			int length = 0;
			bool indefinite = false;
			elementStart[0] = pos;
			if (pos < 0 || end > Buffer.Length || end - pos < 2) return false;
			tag[0] = Buffer[pos++] & 255;
			int lengthByte = Buffer[pos++] & 255;
			if (tag[0] == 0 && lengthByte == 0) {
				contentStart[0] = pos;
				contentEnd[0] = pos;
				elementEnd[0] = pos;
				return true;
			}
			if ((lengthByte & 128) > 0) {
				lengthByte = (byte)(lengthByte & -129);
				if (lengthByte > 4) throw new ErrorCodeException(446, "Error decoding.");
				if (lengthByte == 0) indefinite = true;
				else {
					if (lengthByte > end - pos) return false;
					for (int i = 0; i < lengthByte; i++) {
						length = length << 8 | Buffer[pos++] & 255;
					}
				}
			}
			else {
				length = lengthByte;
			}
			if (length < 0) throw new ErrorCodeException(446, "Error decoding.");
			contentStart[0] = pos;
			if (indefinite) {
				if ((tag[0] & 32) == 32) {
					int[] childTag = new int[1];
					int[] childContentStart = new int[1];
					int[] childContentEnd = new int[1];
					int[] childElementStart = new int[1];
					int[] childElementEnd = new int[1];
					int childPos = pos;
					while (childPos < end && ScanElementAt(childPos, end, childTag, childContentStart, childContentEnd, childElementStart, childElementEnd)) {
						if (childTag[0] == 0 && childElementEnd[0] - childElementStart[0] == 2) {
							contentEnd[0] = childElementEnd[0] - 2;
							elementEnd[0] = childElementEnd[0];
							return true;
						}
						childPos = childElementEnd[0];
					}
					return false;
				}
				else {
					for (int i = pos; i < end - 1; i++) {
						byte first = Buffer[i];
						byte second = Buffer[i + 1];
						if ((first & -33) == 0 && (second & -33) == 0) {
							contentEnd[0] = i;
							elementEnd[0] = i + 2;
							return true;
						}
					}
					return false;
				}
			}
			else {
				if (length > end - pos) {
					return false;
				}
				contentEnd[0] = pos + length;
				elementEnd[0] = pos + length;
				return true;
			}
		}

		/// <summary>
		/// Writes the tag with a placeholder length byte 0x80 and pushes its offset;
		/// CloseConstructed later patches or keeps that byte.
		/// </summary>
		public void BeginConstructed(int tag) {
			PushPosition((int)output.U());
			try {
				output.rr(new byte[]{(byte)tag, (byte)128});
			}
			catch (Exception e) {
				throw new ErrorCodeException(e);
			}
		}

		public void EndConstructed() {
			this.CloseConstructed(false);
		}

		/// <summary>
		/// Pops the innermost open element. Indefinite keeps the 0x80 byte and appends
		/// end-of-contents. Definite patches the placeholder and, for 128 or more content bytes,
		/// inserts long-form length bytes after it, so 200 content bytes turn 30 80 into 30 81 C8.
		/// </summary>
		public void CloseConstructed(bool indefinite) {
			int start = PopPosition();
			if (indefinite) {
				try {
					output.rr(new byte[2]);
				}
				catch (Exception e) {
					throw new ErrorCodeException(e);
				}
			}
			else {
				// Offsets of outer open elements stay valid because they lie before start, and the
				// insertion only shifts later bytes.
				int contentStart = start + 2;
				int total = (int)output.U();
				int contentLength = total - contentStart;
				byte[] encoded = output.t();
				if (contentLength < 128) {
					encoded[start + 1] = (byte)contentLength;
				}
				else {
					byte[] lengthBytes = new byte[4];
					int count = 0;
					int remaining = contentLength;
					while (remaining > 0) {
						lengthBytes[3 - count] = (byte)(remaining & 255);
						remaining >>= 8;
						count++;
					}
					encoded[start + 1] = (byte)(count | 128);
					byte[] expanded = new byte[encoded.Length + count];
					ArrayCopier.Y(encoded, 0, expanded, 0, start + 2);
					ArrayCopier.Y(lengthBytes, 4 - count, expanded, start + 2, count);
					ArrayCopier.Y(encoded, start + 2, expanded, start + 2 + count, encoded.Length - start - 2);
					encoded = expanded;
				}
				// The whole output is taken as an array, patched, and written back after p() on
				// the collector.
				output.p();
				try {
					output.rr(encoded);
				}
				catch (Exception e) {
					throw new ErrorCodeException(e);
				}
			}
		}

		public void BeginSequence() {
			BeginConstructed(48);
		}

		public void EndSequence() {
			this.CloseSequence(false);
		}

		public void CloseSequence(bool indefinite) {
			this.CloseConstructed(indefinite);
		}

		private void PushPosition(int position) {
			openPositions.Add(position);
		}

		/// <summary>
		/// Fails with code 445 when CloseConstructed is called without a matching BeginConstructed.
		/// </summary>
		private int PopPosition() {
			if (!(openPositions.Y() > 0)) throw new ErrorCodeException(445, "Asn encoding error.");
			int position = (int)openPositions.b();
			openPositions.t(openPositions.Y() - 1);
			return position;
		}
	}
}
