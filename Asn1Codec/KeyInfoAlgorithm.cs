/*
 * Encodes an elliptic-curve private key as nested structures. The outer SEQUENCE holds integer 0,
 * then an algorithm SEQUENCE with the EC public-key identifier and the curve identifier from
 * KeyParameters, then an octet string wrapping an inner SEQUENCE. That inner SEQUENCE holds
 * integer 1, the secret key and, when present, a [1] public key. KeyParameters has no initial
 * value and must be assigned before Encode.
 */
namespace Asn1Codec
{
	internal sealed class KeyInfoAlgorithm : Asn1Object
    {
		internal CurveKeyPair KeyParameters;
		public KeyInfoAlgorithm() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}

		/*
			ECPrivateKey ::= SEQUENCE {
				version        INTEGER { ecPrivkeyVer1(1) } (ecPrivkeyVer1),
				privateKey     OCTET STRING,
				parameters [0] ECDomainParameters {{ SECGCurveNames }} OPTIONAL,
				publicKey  [1] BIT STRING OPTIONAL
			}
		*/
        public override void Encode(BerStream a)
		{
			BerStream b = new BerStream();
			b.UseSequenceTag();
			b.WriteObjectIdentifier("1.2.840.10045.2.1");
			b.WriteObjectIdentifier(this.KeyParameters.GetAlgorithmOid());

			BerStream c = new BerStream();
			c.UseSequenceTag();
			c.WriteInteger(1);

			c.WriteBytesWithTagAlias(this.KeyParameters.SecretKey, 4);

			// The [1] field (tag 161) is written only when SignatureR and SignatureS are both
			// non-null and non-empty. It carries the output of EncodeSignature(false) as a BIT
			// STRING (tag 3).
			if((this.KeyParameters.SignatureR != null && this.KeyParameters.SignatureS != null && this.KeyParameters.SignatureR.Length > 0) && (this.KeyParameters.SignatureS.Length > 0))
			{
				byte[] k = this.KeyParameters.EncodeSignature(false);
				
				BerStream pcdata = new BerStream();
				pcdata.BeginConstructed(161);
				pcdata.WriteBitStringWithTag(k, 3);
				pcdata.EndConstructed();

				c.WriteEncodedStream(pcdata);

			}

			BerStream e = new BerStream();
			e.UseSequenceTag();

			e.WriteInteger(0);
			e.WriteRawEncoding(b.BuildEncoding());

			// Tag 4 is OCTET STRING, so the inner key sequence is embedded as octets.
			e.WriteBytesWithTagAlias(c.GetEncoded(), 4);

			a.WriteRawEncoding(e.BuildEncoding());
		}
	}
}
