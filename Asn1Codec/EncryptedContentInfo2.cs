/*
 * Encodes and decodes a SEQUENCE of version, content-encryption algorithm and encrypted octets,
 * followed by an optional [0] parameter set and any further bytes kept verbatim. Whether the
 * optional set is present is decided once from its tag byte, and that decision is remembered
 * across decode calls. Bytes after the known fields are stored in RawContent, and Encode writes
 * them back unchanged, so they survive a decode-then-encode round trip.
 */
namespace Asn1Codec
{
	using System;

	internal class EncryptedContentInfo2 : Asn1Object
    {
		
		internal VersionInteger Version = new VersionInteger();
		internal ContentEncryptionAlgorithmIdentifier ContentType = new ContentEncryptionAlgorithmIdentifier();
		internal EncryptedContentOctets EncryptedContent = new EncryptedContentOctets();
		internal SetOfAttributeValues ContentEncryptionParameters = new SetOfAttributeValues();
		internal byte[] RawContent = null;

		/// <summary>
		/// Set once the byte after the encrypted content has been examined for the [0] tag.
		/// </summary>
		private bool parametersChecked = false;

		public EncryptedContentInfo2() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			// The set starts disabled, so a fresh object encodes without it until decoding sees
			// tag 160 (context-specific constructed [0]).
			this.ContentEncryptionParameters.SetEnabled(false);
			this.ContentEncryptionParameters.Tag = 160;
		}

		public override void Encode(BerStream a)
		{
			BerStream c = new BerStream();

			this.Version.Encode(c);
			this.ContentType.Encode(c);
			this.EncryptedContent.Encode(c);

			if(this.ContentEncryptionParameters.IsEnabled())
            {
				this.ContentEncryptionParameters.SetTag(160);
				this.ContentEncryptionParameters.Encode(c);
            }

			if(RawContent != null)
				c.WriteRaw(RawContent);

			c.SetContextTag(Tag);
			a.WriteRawEncoding(c.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			// This is the offset just past this element's contents; for example, contents starting
			// at 10 with Length 40 give an end of 50.
			int end = b + Length;
			//decoding version
			b = this.Version.Decode(a, b);


			if (!this.Version.Complete)
				return b;

			b = this.ContentType.Decode(a, b);
			if (!this.ContentType.Complete)
				return b;

			b = this.EncryptedContent.Decode(a, b);

			if (!this.EncryptedContent.Complete)
				return b;

			// Nothing follows the encrypted content, so the optional set and the trailing bytes
			// are both skipped.
			if (b == end)
			{
				b = this.DecodeEndOfContents(a, b);
				return b;
			}

			if (!this.parametersChecked)
			{
				// No byte is available to inspect, so the method returns without deciding;
				// parametersChecked stays false and the check runs again on a later call.
				if (b >= a.Length)
					return b;

				this.CheckParametersTag(a, b);
			}

			if (this.ContentEncryptionParameters.IsEnabled())
			{
				b = this.ContentEncryptionParameters.Decode(a, b);
				
			}

			// Whatever lies between b and end becomes RawContent via TextUtil.Y, and b jumps to
			// end. For example, with end 50 and b 42, the remaining 8 bytes are taken. The end <=
			// a.Length test keeps that span inside the buffer.
			if ((b < end) && (end <= a.Length))
			{
				this.RawContent = TextUtil.Y(a, b, end - b);
				b = end;
			}

			b = this.DecodeEndOfContents(a, b);

			return b;
		}

		private void CheckParametersTag(byte[] a, int b)
		{
			if (this.ReadUnsignedByte(a, b) == 160)
			{
				this.ContentEncryptionParameters.SetEnabled(true);
			}
			this.parametersChecked = true;
		}
	}
}
