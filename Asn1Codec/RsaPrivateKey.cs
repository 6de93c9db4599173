/*
 * Encodes and decodes an RSA private key as a version integer, eight raw integers and an optional
 * OtherPrimeInfos sequence, always in the documented field order. Decoding walks the integers one
 * at a time and returns the current offset at the first incomplete field. The optional tail is
 * detected by peeking at the byte after Coefficient. The result of that peek is kept in
 * otherPrimeInfosChecked and in the enabled state of OtherPrimeInfos, and Encode writes the tail
 * only while it is enabled.
 */
namespace Asn1Codec
{
	using System;

	/*
		RSAPrivateKey ::= SEQUENCE {
			version             VERSION
			modulus             INTEGER,  -- n
			publicExponent      INTEGER,  -- e
			privateExponent     INTEGER,  -- d
			prime1              INTEGER,  -- p
			prime2              INTEGER,  -- q
			exponent1           INTEGER,  -- d mod (p-1)
			exponent2           INTEGER,  -- d mod (q-1)
			coefficient         INTEGER,  -- (inverse of q) mod p
			otherPrimeInfos     OtherPrimeInfos OPTIONAL
		}

		OtherPrimeInfos ::= SEQUENCE SIZE(1..MAX) OF OtherPrimeInfo

		OtherPrimeInfo ::= SEQUENCE {
			prime               INTEGER,  -- ri
			exponent            INTEGER,  -- di
			coefficient         INTEGER   -- ti
		}
	 */
	internal sealed class RsaPrivateKey : Asn1Object
    {
		internal VersionInteger Version = new VersionInteger();
		internal Asn1RawInteger Modulus = new Asn1RawInteger();
		internal Asn1RawInteger PublicExponent = new Asn1RawInteger();
		internal Asn1RawInteger PrivateExponent = new Asn1RawInteger();
		internal Asn1RawInteger Prime1 = new Asn1RawInteger();
		internal Asn1RawInteger Prime2 = new Asn1RawInteger();
		internal Asn1RawInteger Exponent1 = new Asn1RawInteger();
		internal Asn1RawInteger Exponent2 = new Asn1RawInteger();
		internal Asn1RawInteger Coefficient = new Asn1RawInteger();
		internal OtherPrimeInfos OtherPrimeInfos = new OtherPrimeInfos();

		/// <summary>
		/// Set once the byte after Coefficient has been inspected, so the peek is not repeated on a
		/// later call.
		/// </summary>
		private bool otherPrimeInfosChecked = false;

		public RsaPrivateKey() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);

		}


		public override void Encode(BerStream a)
		{
			BerStream sv = new BerStream();


			Version.Encode(sv);
			this.Modulus.Encode(sv);
			this.PublicExponent.Encode(sv);
			this.PrivateExponent.Encode(sv);
			this.Prime1.Encode(sv);
			this.Prime2.Encode(sv);
			this.Exponent1.Encode(sv);
			this.Exponent2.Encode(sv);
			this.Coefficient.Encode(sv);
            if(OtherPrimeInfos.IsEnabled())
            {
				// The tag is reset to SEQUENCE | CONSTRUCTED before writing, so any other tag left
				// on the object is overridden.
				OtherPrimeInfos.SetTag(SEQUENCE | CONSTRUCTED);
				OtherPrimeInfos.Encode(sv);
            }
				
			sv.SetContextTag(Tag);
			a.WriteRawEncoding(sv.BuildEncoding());
		}

		/*
			Parse RSA Private key
		*/
		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = this.Version.Decode(a, b);
			if (!this.Version.Complete)
				return b;

			b = this.Modulus.Decode(a, b);
			if (!this.Modulus.Complete)
				return b;

			b = this.PublicExponent.Decode(a, b);
			if (!this.PublicExponent.Complete)
				return b;

			b = this.PrivateExponent.Decode(a, b);
			if (!this.PrivateExponent.Complete)
				return b;

			b = this.Prime1.Decode(a, b);
			if (!this.Prime1.Complete)
				return b;

			b = this.Prime2.Decode(a, b);
			if (!this.Prime2.Complete)
				return b;

			b = this.Exponent1.Decode(a, b);
			if (!this.Exponent1.Complete)
				return b;

			b = this.Exponent2.Decode(a, b);
			if (!this.Exponent2.Complete)
				return b;

			b = Coefficient.Decode(a, b);
			if (!Coefficient.Complete)
				return b;
			
			if(!otherPrimeInfosChecked)
            {
				// If no byte follows Coefficient, end-of-contents handling runs at once without
				// peeking, and otherPrimeInfosChecked stays false.
				if (b >= a.Length)
					return this.DecodeEndOfContents(a, b);
				
				this.CheckOtherPrimeInfosTag(a, b);

			}
            if (OtherPrimeInfos.IsEnabled())
            {
				// The offset returned here goes straight to end-of-contents handling.
				b = OtherPrimeInfos.Decode(a, b);
            }
			

			
			b = this.DecodeEndOfContents(a, b);
			return b;
		}

		/// <summary>
		/// Enables the tail only when the next byte is SEQUENCE | CONSTRUCTED. This method never
		/// disables it, so any other byte leaves the enabled state as it was.
		/// </summary>
		private void CheckOtherPrimeInfosTag(byte[] a, int b)
		{
			if(this.ReadUnsignedByte(a,b) == (SEQUENCE | CONSTRUCTED))
            {
                 
				OtherPrimeInfos.SetEnabled(true);
            }
				
			otherPrimeInfosChecked = true;

		}
	}
}
