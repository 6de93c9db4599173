/*
 * Encodes and decodes a SEQUENCE of version, content info and an optional trailing
 * SignedDataFlagged held as UnprotectedAttributes. Its presence is decided by peeking at the byte
 * after the content info and enabling it on a SEQUENCE | CONSTRUCTED tag.
 */
namespace Asn1Codec
{
	using System;



	internal sealed class SignedDataHeader2 : Asn1Object
    {
		internal VersionInteger Version = new VersionInteger();
		internal ContentInfoChoice ContentInfo = new ContentInfoChoice();
		internal SignedDataFlagged UnprotectedAttributes = new SignedDataFlagged();

		private bool attributesChecked = false;

		public SignedDataHeader2() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}


		public override void Encode(BerStream a)
		{
			BerStream sv = new BerStream();
			Version.Encode(sv);
			ContentInfo.Encode(sv);

			if (UnprotectedAttributes.IsEnabled())
			{
				UnprotectedAttributes.Encode(sv);
			}

			sv.SetContextTag(Tag);

			a.WriteRawEncoding(sv.BuildEncoding());


		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = this.Version.Decode(a, b);
			if (!this.Version.Complete)
				return b;		
			
			b = ContentInfo.Decode(a, b);
			if (!this.ContentInfo.Complete)
				return b;

			if (!this.attributesChecked)
			{
				// Running out of data while more contents are still expected means the method must
				// wait and return without deciding. More is expected when the length is indefinite
				// or when the two fields read so far fill less than Length. For example, with
				// Length 20, a 3-byte version and a 17-byte content info, 3 + 17 is not below 20,
				// so the element is finished and the attributes are disabled instead.
				if (b >= a.Length && (Indefinite || Version.HeaderLength + Version.Length + ContentInfo.HeaderLength + ContentInfo.Length < Length))
					return b;
				if (b >= a.Length)
					UnprotectedAttributes.SetEnabled(false);
				else
					this.CheckAttributesTag(a, b);
			}

			if (UnprotectedAttributes.IsEnabled())
			{
				
				b = UnprotectedAttributes.Decode(a, b);

			}


			
			b = this.DecodeEndOfContents(a, b);
			return b;
		}
		private void CheckAttributesTag(byte[] a, int b)
		{
			if (this.ReadUnsignedByte(a, b) == (SEQUENCE | CONSTRUCTED))
			{
				UnprotectedAttributes.SetEnabled(true);
			}
			this.attributesChecked = true;
		}


	}
}
