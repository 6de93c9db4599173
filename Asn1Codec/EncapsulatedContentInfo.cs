/*
 * Wraps a version integer and a VersionedObjectSequence in one SEQUENCE, written and read in that
 * order.
 */
namespace Asn1Codec
{
	using System;

	internal sealed class EncapsulatedContentInfo : Asn1Object
    {

		internal VersionInteger Version = new VersionInteger();
		internal VersionedObjectSequence Content = new VersionedObjectSequence();

		public EncapsulatedContentInfo() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			
		}

		public override void Encode(BerStream enout)
		{

			BerStream sv = new BerStream();
			this.Version.Encode(sv);
			this.Content.Encode(sv);

			sv.SetContextTag(Tag);
			enout.WriteRawEncoding(sv.BuildEncoding());
		}

		/// <summary>
		/// If Version or Content is incomplete, the offset reached so far is returned and
		/// end-of-contents is not checked.
		/// </summary>
		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = this.Version.Decode(a, b);
			if (!this.Version.Complete)
				return b;
			
			b = this.Content.Decode(a, b);
			if (!this.Content.Complete)
				return b;

			b = this.DecodeEndOfContents(a, b);


			return b;

		}
	}
}
