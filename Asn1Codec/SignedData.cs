/*
 * Encodes and decodes a signed-data SEQUENCE made of version, digest algorithm set, content info,
 * optional [0] certificates, optional [1] revocation lists and the signer infos, in that order.
 * During decoding, each optional part is detected once by peeking at the next tag byte, and a flag
 * remembers that decision across calls. Encoding writes an optional part only while it is enabled.
 * The IDataReceiver constructor differs only in building ContentInfo around the receiver.
 */
namespace Asn1Codec
{
	using System;

	/*
	 *	SignedData ::= SEQUENCE {
	*			version,
	*			digestAlgorithms,
	*			contentInfo,
	*			certificates [0]  {} OPTIONAL,
	*			crls  [1] {} OPTIONAL,
	*			signerinfos {}
	*	}
	 */

	internal sealed class SignedData : Asn1Object
    {

		internal VersionInteger Version = new VersionInteger();
		internal DigestAlgorithmIdentifierSet DigestAlgorithms = new DigestAlgorithmIdentifierSet();
		internal ContentInfoChoice ContentInfo = new ContentInfoChoice();
		internal ExtendedCertificatesSet Certificates = new ExtendedCertificatesSet();
		internal Asn1Any Crls = new Asn1Any();
		internal SignerInfos SignerInfos = new SignerInfos();


		/// <summary>
		/// These flags stop each tag peek from being repeated once its decision has been made.
		/// </summary>
		private bool certificatesChecked = false;
		private bool crlsChecked = false;

		public SignedData() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			Certificates.Tag = 160;
			// Revocation lists start disabled, so a new object encodes without them until decoding
			// sees tag 161.
			Crls.SetEnabled(false);
		}
		
		public SignedData(IDataReceiver contenttype) : base()
		{
			ContentInfo = new ContentInfoChoice(contenttype);
			Tag = (SEQUENCE | CONSTRUCTED);
			Certificates.Tag = 160;
			Crls.SetEnabled(false);

		}

		public override void Encode(BerStream enout)
		{
			BerStream sv = new BerStream();

			// Version is forced to 1 on every encode, overwriting any decoded or assigned value.
			Version.Value = 1;
			Version.Encode(sv);

			this.DigestAlgorithms.Encode(sv);

			ContentInfo.Encode(sv);

			if(Certificates.IsEnabled())
            {
				// Tags 160 and 161 are context-specific constructed [0] and [1], and each is
				// reapplied just before its part is written.
				Certificates.SetTag(160);
				Certificates.Encode(sv);
 
            }
			
			if(this.Crls.IsEnabled())
            {
				this.Crls.SetTag(161);
				this.Crls.Encode(sv);
            }

			SignerInfos.Encode(sv);

			sv.SetContextTag(Tag);

			enout.WriteRawEncoding(sv.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = Version.Decode(a, b);
			if (!Version.Complete)
				return b;

			b = this.DigestAlgorithms.Decode(a, b);
			if (!this.DigestAlgorithms.Complete)
				return b;

			b = ContentInfo.Decode(a, b);
			if (!ContentInfo.Complete)
				return b;

			if(!certificatesChecked)
			{
				// No byte is available to peek at, so the method returns and leaves the flag
				// unset, and the decision is retried later.
				if (b >= a.Length)
					return b;

				this.CheckCertificatesTag(a, b);
			}

			if(Certificates.IsEnabled())
			{
				b = Certificates.Decode(a, b);
				if (!Certificates.Complete)
					return b;
			}
			if(!this.crlsChecked)
            {
				if (b >= a.Length)
					return b;

				this.CheckCrlsTag(a, b);
            }

			if(this.Crls.IsEnabled())
            {
				b = this.Crls.Decode(a, b);
				if (!this.Crls.Complete)
					return b;
			}

			b = SignerInfos.Decode(a, b);
			if (!SignerInfos.Complete)
				return b;

			b = this.DecodeEndOfContents(a, b);


				
			return b;
		}
		/// <summary>
		/// Enables Certificates only when the next byte is exactly 160; any other byte, such as the
		/// SET tag of the signer infos, disables them.
		/// </summary>
		private void CheckCertificatesTag(byte[] a, int b)
		{
			if (this.ReadUnsignedByte(a, b) == 160)
			{
				Certificates.SetEnabled(true);
			}
			else
			{
				Certificates.SetEnabled(false);
			}
			certificatesChecked = true;
		}

		private void CheckCrlsTag(byte[] a, int b)
		{
			if (this.ReadUnsignedByte(a, b) == 161)
			{
				Crls.SetEnabled(true);
			}
			else
			{
				Crls.SetEnabled(false);
			}
			this.crlsChecked = true;
		}
	}
}
