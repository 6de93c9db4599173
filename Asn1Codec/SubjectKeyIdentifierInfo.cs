/*
 * Encodes a key description as a SEQUENCE of four parts: a version integer, an identifier
 * SEQUENCE, a tag-4 wrapper around PublicKeyBytes and, when PublicKeyParameters is non-empty,
 * those parameters under tag 129. The version is 1 when the parameters are written and 0
 * otherwise, so the version and the optional field always agree.
 */
namespace Asn1Codec
{
	internal sealed class SubjectKeyIdentifierInfo : Asn1Object
    {
		internal string Identifier;
		internal byte[] PublicKeyBytes;
		internal byte[] PublicKeyParameters;

		internal static int[] OidCodes;
		public SubjectKeyIdentifierInfo() : base()
		{
			base.Tag = (SEQUENCE | CONSTRUCTED);
		}


		public override void Encode(BerStream a)
		{
			bool len = (PublicKeyParameters != null && PublicKeyParameters.Length > 0);
			int b = len?1:0;
			BerStream sv = new BerStream();
			
			sv.BeginSequence();
			
			sv.WriteInteger(b);
				
			sv.BeginSequence();
			sv.WriteObjectIdentifier(Identifier);
			
			sv.EndSequence();
			sv.BeginConstructed(4);

			sv.WriteBytesWithTagAlias(this.PublicKeyBytes, 4);
			

			sv.EndConstructed();
			if (len)
			{
				sv.WriteBytesWithTagAlias(PublicKeyParameters, 129);
				
			}

			sv.EndSequence();

			a.WriteRawEncoding(sv.BuildEncoding());
		}


	}
}
