/*
 * Encodes and decodes a two-field SEQUENCE that holds a digest algorithm followed by the digest
 * octets, in that fixed order both ways.
 */
namespace Asn1Codec
{
	/*
	 *	DigestInfo ::= SEQUENCE {
	 *		digestAlgorithm DigestAlgorithmIdentifier,
	 *		digest OCTET STRING
	 *	}
	 */
	internal sealed class DigestInfo : Asn1Object
    {
		internal DigestAlgorithmIdentifier DigestAlgorithm = new DigestAlgorithmIdentifier();
		internal DigestInfoDigest Digest = new DigestInfoDigest();

		public DigestInfo() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);

		}

		public override void Encode(BerStream a)
		{
			BerStream sv = new BerStream();
			this.DigestAlgorithm.Encode(sv);
			Digest.Encode(sv);
			sv.SetContextTag(Tag);
			a.WriteRawEncoding(sv.BuildEncoding());
		}

		/// <summary>
		/// Each field decodes from where the previous one stopped. If a field is incomplete, the
		/// current offset is returned at once, and the later field and the end-of-contents check
		/// are skipped.
		/// </summary>
		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = this.DigestAlgorithm.Decode(a, b);
			if (!this.DigestAlgorithm.Complete)
				return b;


			b = Digest.Decode(a, b);
			if (!Digest.Complete)
				return b;

			b = this.DecodeEndOfContents(a, b);

			return b;

		}
	}
}
