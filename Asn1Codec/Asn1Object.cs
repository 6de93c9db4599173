/*
 * Models ASN.1 values in BER form: each object holds a tag and raw content bytes, writes itself
 * into a BerStream, and decodes itself from a byte array, possibly over several calls as more data
 * arrives. Decode reads the header through DecodeHeader, copies the contents through
 * DecodeContent, and calls AfterDecode once Complete is set so that subclasses can interpret
 * Contents. Subclasses cover integers, object identifiers, times, strings and bit strings, and
 * Asn1Constructed decodes its children one after another. The state fields (LengthKnown, Length,
 * ReadTag, Complete) persist between calls, so each instance decodes a single element.
 */
using System;
using System.Text;

namespace Asn1Codec
{

	internal class Asn1Object {

		internal const int INTEGER = 2, SEQUENCE = 16, SET = 17, CONSTRUCTED = 32;

		internal int Tag = 5;
		
		public void SetTag(int tag) {

			Tag = tag;
		}
		internal byte[] Contents = new byte[0];
		
		/// <summary>
		/// When true, Decode compares ReadTag with Tag before reading contents, ignoring the
		/// constructed bit.
		/// </summary>
		internal bool CheckTagFlag = true;
		
		public void SetCheckTagFlag(bool check) {

			this.CheckTagFlag = check;
		}
		internal bool Enabled = true;
		
		public void SetEnabled(bool enabled) {

			Enabled = enabled;
		}
		public bool IsEnabled() {

			return Enabled;
		}
		/// <summary>
		/// Holds the count of tag and length bytes; Asn1Constructed adds it to a child's Length to
		/// measure how many bytes the child consumed.
		/// </summary>
		internal int HeaderLength = 0;
		
		internal int ReadTag = 0;
		
		internal int Length = 0;
		
		internal bool Indefinite = false;
		
		internal bool LengthKnown = false;
		
		internal bool Complete = false;
		
		public virtual void Encode(BerStream stream) {

			stream.WriteBytesWithTag(Contents, Tag);
		}
		/// <summary>
		/// Decodes from offset 0 and throws if the element cannot be finished from data; trailing
		/// bytes after the element are not checked.
		/// </summary>
		public void DecodeFully(byte[] data) {

			Decode(data, 0);
			if(!Complete) {
				throw new ErrorCodeException(447, "No more data.");
			}
		}
		/// <summary>
		/// Returns the offset after whatever was consumed. When data runs short it returns the
		/// point at which a later call with more bytes should resume, and an already complete
		/// object returns offset unchanged.
		/// </summary>
		public virtual int Decode(byte[] data, int offset) {

			if(Complete) {
				return offset;
			}
			if(!LengthKnown) {
				offset = DecodeHeader(data, offset);
				// Either the header bytes are not all present yet, or DecodeHeader marked an
				// end-of-contents pair as Complete.
				if(!LengthKnown) {
					return offset;
				}
				else if(Indefinite || Length != 0) {
					if(CheckTagFlag) {
						VerifyTag();
					}
				}
				else {
					// A definite zero-length element completes here without a tag check or
					// AfterDecode, so subclass fields keep their defaults.
					Complete = true;
					return offset;
				}
			}
			offset = DecodeContent(data, offset);
			if(Complete) {
				AfterDecode();
			}
			return offset;
		}
		protected internal virtual int DecodeContent(byte[] data, int offset) {

			if(Indefinite) {
				throw new ErrorCodeException(702, "Not implemented.");
			}
			// Contents are copied only when all Length bytes are present; otherwise offset is
			// returned unchanged so the next call retries.
			if(LengthKnown && offset + Length <= data.Length) {
				Contents = TextUtil.Y(data, offset, Length);
				offset += Length;
				Complete = true;
			}
			else {
				return offset;
			}
			offset = DecodeEndOfContents(data, offset);
			return offset;
		}
		protected internal virtual void AfterDecode() {
		}
		public int DecodeHeader(byte[] data, int offset) {

			// A header needs at least a tag byte and a first length byte.
			if(data.Length - offset < 2) {
				return offset;
			}
			ReadTag = ReadUnsignedByte(data, offset++);
			int headerLength = 1;
			// Tags in high-tag-number form, with all five low bits set, are rejected.
			if((ReadTag & 31) == 31) {
				throw new ErrorCodeException(305, "Unsupported version.");
			}
			int lengthByte = ReadUnsignedByte(data, offset++);
			headerLength++;
			// The mask -33 clears bit 0x20, so a header of 00 00 (end-of-contents) is treated as a
			// complete empty element, and LengthKnown stays false.
			Complete = (ReadTag & -33) == 0 && (lengthByte & -33) == 0;
			if(Complete) {
				return offset;
			}
			// Long form: the low seven bits give the number of length bytes, and zero means
			// indefinite length. For example, 82 01 00 gives Length 256 and HeaderLength 4.
			if((lengthByte & 128) > 0) {
				lengthByte = (byte)(lengthByte & -129);
				Indefinite = (lengthByte == 0);
				if(Indefinite) {
					LengthKnown = true;
					this.HeaderLength = headerLength;
					return offset;
				}
				if(lengthByte > 4) {
					throw new ErrorCodeException(446, "Error decoding.");
				}
				Length = 0;
				// Rewinds past the tag and first length byte so the whole header is read again
				// once more data is available.
				if(offset + lengthByte > data.Length) {
					return offset - 2;
				}
				for(int i = 0;i < lengthByte;i++) {
					Length = Length << 8 | ReadUnsignedByte(data, offset++);
					headerLength++;
				}
			}
			else {
				Length = lengthByte;
			}
			LengthKnown = true;
			this.HeaderLength = headerLength;
			return offset;
		}
		protected internal int ReadUnsignedByte(byte[] data, int index) {

			return data[index] & 255;
		}
		public byte[] GetEncoded() {

			EncodedValue encoded = BuildEncoding();
			return encoded.Content;
		}
		public EncodedValue BuildEncoding() {

			BerStream stream = new BerStream();
			Encode(stream);
			return stream.BuildEncoding();
		}
		protected internal void VerifyTag() {

			// The constructed bit is ignored, so a read tag 0x30 matches Tag 16 (SEQUENCE).
			int found = ReadTag & -33;
			if(found !=(Tag & -33)) {
				throw new ErrorCodeException(222, "ASN type mismatch. Expected: " + Tag + " Found: " + ReadTag);
			}
		}
		public void UseReadTag() {

			Tag = ReadTag;
		}
		/// <summary>
		/// For indefinite length it expects 00 00 and consumes it. With fewer than two bytes left
		/// it returns without setting Complete.
		/// </summary>
		public int DecodeEndOfContents(byte[] data, int offset) {

			if(Indefinite) {
				if(offset + 1 >= data.Length) {
					return offset;
				}
				if(ReadUnsignedByte(data, offset) == 0 && ReadUnsignedByte(data, offset + 1) == 0) {
					offset += 2;
				}
				else {
					throw new ErrorCodeException(446, "Error decoding.");
				}
			}
			Complete = true;
			return offset;
		}
	}

	/// <summary>
	/// Accepts any tag and adopts the tag it read once decoding finishes.
	/// </summary>
	internal sealed class Asn1Any : Asn1Object {
		
		public Asn1Any() {
			
			this.CheckTagFlag = false;
		}
		
		protected internal override void AfterDecode() {
			
			this.UseReadTag();
		}
	}

	internal class Asn1Placeholder : Asn1Object {
		
		public Asn1Placeholder() {
			
		}
	}

	internal class Asn1Integer : Asn1Object {
		
		public Asn1Integer() {
			
			Tag = 2;
		}
		internal int Value;
		
		public override void Encode(BerStream stream) {

			stream.WriteIntegerValue(Value, Tag);
		}
		/// <summary>
		/// Sign-extends the big-endian contents. For example, FF 7F starts from all ones and yields
		/// -129. More than four bytes cannot fit an int.
		/// </summary>
		protected internal override void AfterDecode() {
			
			if(Length > 4) {
				throw new ErrorCodeException(446, "Error decoding.");
			}
			Value = (Contents[0] & 128) != 0 ? ~0 : 0;
			for(int i = 0;i < Length;i++) {
				Value = Value << 8 | Contents[i] & 255;
			}
		}
	}

	internal class Asn1RawInteger : Asn1Object {
		
		public Asn1RawInteger() {
			
			Tag = 2;
		}
		
		public override void Encode(BerStream stream) {
			
			stream.WriteUnsignedWithTag(Contents, Tag);
		}
	}

	internal class Asn1ObjectIdentifier : Asn1Object {
		
		public Asn1ObjectIdentifier() {
			
			Tag = 6;
		}
		internal string ObjectId;
		
		public override void Encode(BerStream stream) {

			stream.WriteObjectIdentifierWithTag(this.ObjectId, Tag);
		}
		protected internal override void AfterDecode() {

			ObjectId = JoinComponents(ParseComponents());
		}
		/// <summary>
		/// Each subidentifier is base-128 with the high bit as a continuation flag. Values are
		/// stored from index 1, and the first one is then split into two arcs. For example, 2A 86
		/// 48 gives 42 and (6&lt;&lt;7)+0x48 = 840, which becomes 1.2.840.
		/// </summary>
		private int[] ParseComponents() {

			int count = 1;
			int[] components = new int[255];
			if(Length == 0) {
				throw new ErrorCodeException(446, "Error decoding.");
			}
			int position = 0;
			int remaining = Length;
			do {
				int value = 0;
				int current;
				do {
					current = Contents[position++] & 255;
					// Rejects the value if any of the top seven bits are set, because the next
					// seven-bit shift would overflow an int.
					if((value & 4261412864L) != 0) {
						throw new ErrorCodeException(446, "Error decoding: subidentifier too loong.");
					}
					value = (value << 7) + (current & -129);
					--remaining;
				} while((current & 128) != 0);
				// Slot 0 is reserved, so at most 254 subidentifiers fit.
				if(count == 255) {
					throw new ErrorCodeException(446, "Error decoding: MaxObjID value (" + 255 + ") has been reached.");
				}
				components[count++] = value;
			} while(remaining > 0);
			int[] result = new int[count];
			ArrayCopier.Y(components, 0, result, 0, count);
			int first = result[1];
			result[0] = first / 40;
			result[1] = first % 40;
			return result;
		}
		private static string JoinComponents(int[] components) {

			StringBuilder builder = new StringBuilder();
			int count = components.Length;
			for(int i = 0;i < count;i++) {
				// The mask prints each component as an unsigned 32-bit number.
				builder.Append(4294967295L & components[i]);
				if(i < count - 1) {
					builder.Append('.');
				}
			}
			return builder.ToString();
		}
	}

	internal sealed class Asn1UtcTime : Asn1Object {
		
		public Asn1UtcTime() {
			
			Tag = 23;
			SetCheckTagFlag(false);
		}
		
		public Asn1UtcTime(string text) {
			
			Tag = 23;
			Text = text;
			SetCheckTagFlag(false);
		}
		internal string Text = "";
		
		/// <summary>
		/// A 13-character UTCTime (tag 23) gets a century prefix, "19" when the two-digit year is
		/// 50 or more and otherwise "20", so 49… becomes 2049…. A 15-character GeneralizedTime (tag
		/// 24) is kept as is. Text ending in Z is then passed through TextUtil.K with 'Z'.
		/// </summary>
		public string ParseDate() {

			string date = "";
			if(Tag == 23 && Text.Length == 13) {
				string year = TextUtil.l(Text, 0, 2);
				if(int.Parse(year) >= 50) date = "19" + Text; else date = "20" + Text;
			}
			else if(Tag == 24 && Text.Length == 15) {
				date = Text;
			}
			else {
				throw new ErrorCodeException("Could not parse the ASN.1 Date.");
			}
			if(!date.EndsWith("Z", System.StringComparison.Ordinal))  return date; else  return TextUtil.K(date, new char[] { 'Z' });
		}
		public override void Encode(BerStream stream) {

			stream.WriteBytesWithTag(TextUtil.kP(Text), Tag);
		}
		protected internal override void AfterDecode() {

			Text = TextUtil.kc(Contents);
			// The tag check is off, so Tag takes whichever time tag was actually read, 23 or 24,
			// and ParseDate depends on it.
			Tag = ReadTag;
		}
	}

	internal class Asn1OctetString : Asn1Object {
		
		public Asn1OctetString() {
			
			Tag = 4;
		}
		
		public Asn1OctetString(byte[] contents) {
			
			Tag = 4;
			Contents = contents;
		}
		
		public override void Encode(BerStream stream) {

			stream.WriteBytesWithTag(Contents, Tag);
		}
	}

	internal sealed class Asn1Ia5String : Asn1OctetString {
		
		public Asn1Ia5String() {
			
			Tag = 22;
		}
	}

	internal sealed class Asn1Utf8String : Asn1Object {
		
		public Asn1Utf8String() {
			
			Tag = 12;
		}
		
		public override void Encode(BerStream stream) {
			
			stream.WriteBytesWithTag(Contents, Tag);
		}
	}

	internal sealed class Asn1BitString : Asn1Object {
		
		public Asn1BitString() {
			
			Tag = 3;
		}
		
		public Asn1BitString(byte[] contents) {
			
			Tag = 3;
			Contents = contents;
		}
		
		public override void Encode(BerStream stream) {
			
			stream.WriteRawBitString(Contents, Tag);
		}
	}

	internal abstract class Asn1Constructed : Asn1Object {
		
		public Asn1Constructed() {
			
			// Defaults to SET with the constructed bit set (17 + 32).
			Tag = 49;
		}
		internal ObjectList Children = new ObjectList();
		
		public abstract override void Encode(BerStream stream);
		
		protected internal abstract Asn1Object CreateChild();
		
		public void AddChild(Asn1Object child) {

			Children.Add(child);
		}
		public int ChildCount() {

			return Children.Y();
		}
		/// <summary>
		/// Running total of the header and content bytes of finished children, compared against
		/// Length to detect the end.
		/// </summary>
		private int consumedLength = 0;
		
		public Asn1Object GetChild(int index) {

			return (Asn1Object)Children.e(index);
		}
		/// <summary>
		/// Resumes the last child if it is still incomplete, and otherwise creates a new one with
		/// CreateChild. If a child cannot finish, it returns so that a later call continues that
		/// same child.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset) {

			while(!Complete) {
				Asn1Object child;
				int count = Children.Y();
				if(count > 0 && !GetChild(count - 1).Complete) {
					child = GetChild(count - 1);
				}
				else {
					child = CreateChild();
					Children.Add(child);
				}
				child.SetCheckTagFlag(false);
				offset = child.Decode(data, offset);
				if(!child.Complete) {
					return offset;
				}
				child.UseReadTag();
				// For an indefinite-length child, Length has already been set to include its
				// closing 00 00, so this sum counts every byte the child used.
				offset = AdvanceAndCheckEnd(child.HeaderLength + child.Length, data, offset);
			}
			return offset;
		}
		/// <summary>
		/// A definite-length parent completes once the children have consumed Length bytes. An
		/// indefinite one completes when the next two bytes are 00 00, which are consumed and
		/// counted into Length.
		/// </summary>
		protected internal int AdvanceAndCheckEnd(int consumed, byte[] data, int offset) {

			consumedLength += consumed;
			if(Indefinite) {
				if(data.Length > offset + 1 && ReadUnsignedByte(data, offset) == 0 && ReadUnsignedByte(data, offset + 1) == 0) {
					Complete = true;
					Length = consumedLength + 2;
					offset += 2;
				}
			}
			else {
				if(consumedLength >= Length) {
					Complete = true;
				}
			}
			return offset;
		}
	}
}
