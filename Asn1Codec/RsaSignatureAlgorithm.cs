/*
 * An algorithm identifier preset with a fixed identifier and a nested digest identifier whose
 * parameters are disabled, so it can encode without further setup.
 */
namespace Asn1Codec {
internal sealed class RsaSignatureAlgorithm : ParameterizedAlgorithmIdentifier {
	internal DigestAlgorithmIdentifier Parameters2 = new DigestAlgorithmIdentifier();
	public RsaSignatureAlgorithm() {
		this.Algorithm.ObjectId = "1.2.840.113549.1.1.8";
		this.Parameters = this.Parameters2;
		this.Parameters2.Parameters.SetEnabled(false);
		this.Parameters2.Algorithm.ObjectId = "1.3.14.3.2.26";
	}
}

}
