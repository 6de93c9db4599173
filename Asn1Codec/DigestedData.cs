/*
 * Models a SEQUENCE of version, digest algorithm and content info, encoded and decoded in that
 * order. The second constructor replaces the default ContentInfoChoice with one built from the
 * given IDataReceiver. Decoding stops at the first field that does not complete and returns the
 * offset reached there.
 */
using System;


namespace Asn1Codec
{
	internal sealed class DigestedData : Asn1Object
    {

		internal VersionInteger Version = new VersionInteger();
		internal DigestedDataAlgorithmIdentifier DigestAlgorithm = new DigestedDataAlgorithmIdentifier();
		internal ContentInfoChoice ContentInfo = new ContentInfoChoice();
		public DigestedData() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}

		
		/// <summary>
		/// This constructor chains to the base rather than to the parameterless constructor, so it
		/// must set Tag itself.
		/// </summary>
		public DigestedData(IDataReceiver contentTypeId) : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			this.ContentInfo = new ContentInfoChoice(contentTypeId);
		}

		public override void Encode(BerStream a)
		{
			BerStream sv = new BerStream();
			Version.Encode(sv);
			this.DigestAlgorithm.Encode(sv);

			this.ContentInfo.Encode(sv);

			sv.SetContextTag(Tag);

			a.WriteRawEncoding(sv.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = Version.Decode(a, b);

			
			if (!Version.Complete)
				return b;

			b = this.DigestAlgorithm.Decode(a, b);
			if (!this.DigestAlgorithm.Complete)
				return b;

			b = this.ContentInfo.Decode(a, b);
			if (!this.ContentInfo.Complete)
				return b;

			b = this.DecodeEndOfContents(a, b);

			return b;
		}

	}
}
