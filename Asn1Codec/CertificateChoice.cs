/*
 * Encodes one of two alternatives and decodes it incrementally, choosing the alternative from the
 * first byte: 160 selects the originator-info structure and 48 the signed-data content. Decode may
 * be called again as more bytes arrive. Each call hands the bytes to the chosen child, copies its
 * header length, length and completion flag, and stores the raw bytes consumed so that GetEncoded2
 * can return them unchanged.
 */
using System;

namespace Asn1Codec {
internal sealed class CertificateChoice : Asn1Placeholder {
	internal SignedDataContent SignedDataChoice = null;
	internal OriginatorInfoStructure EnvelopedChoice = null;
	internal ByteBuffer Buffer = new ByteBuffer(0);
	/// <summary>
	/// Set once the first byte has fixed the alternative, so later Decode calls go straight to the
	/// child.
	/// </summary>
	private bool choiceSelected = false;
	public CertificateChoice() {
	}
	public override void Encode(BerStream a) {
		if (this.SignedDataChoice == null && this.EnvelopedChoice == null) {
			throw new ErrorCodeException(226, "None of the choices were specified in ExtendedCertificateOrCertificate.");
		}
		// If both alternatives are set, only the signed data is encoded.
		if (this.SignedDataChoice != null) {
			this.SignedDataChoice.Encode(a);
		}
		else {
			if (this.EnvelopedChoice != null) {
				this.EnvelopedChoice.Encode(a);
			}
		}
	}

	public override int Decode(byte[] a, int b) {
		if (Complete) {
			return b;
		}
		int c = b;
		if ((this.SignedDataChoice != null && (this.SignedDataChoice.Complete))) {
			SignedDataChoice = null;
		}
		if ((this.EnvelopedChoice != null && (this.EnvelopedChoice.Complete))) {
			EnvelopedChoice = null;
		}
		if (!(this.choiceSelected)) {
			// No byte is available to inspect yet, so the offset is returned unchanged and the
			// choice waits for the next call.
			if (b >= a.Length) {
				this.Buffer.Append(a, c, b - c);
				return b;
			}
			if (this.ReadUnsignedByte(a, b) == 160) {
				this.EnvelopedChoice = new OriginatorInfoStructure();
				this.EnvelopedChoice.SetTag(160);
				this.choiceSelected = true;
			}
			else {
				if (this.ReadUnsignedByte(a, b) == 48) {
					this.SignedDataChoice = new SignedDataContent();
					this.choiceSelected = true;
				}
				else {
					throw new ErrorCodeException(222, "Unrecognized ASN type found in ExtendedCertificateOrCertificate.");
				}
			}
		}
		if (EnvelopedChoice != null) {
			b = this.EnvelopedChoice.Decode(a, b);
			HeaderLength = (EnvelopedChoice.HeaderLength);
			Length = (EnvelopedChoice.Length);
			Complete = (EnvelopedChoice.Complete);
		}
		else {
			if (SignedDataChoice != null) {
				b = this.SignedDataChoice.Decode(a, b);
				HeaderLength = (SignedDataChoice.HeaderLength);
				Length = (SignedDataChoice.Length);
				Complete = (SignedDataChoice.Complete);
			}
		}
        // Stores only the bytes consumed by this call, from the starting offset c up to the new
        // offset b.
        this.Buffer.Append(a, c, b - c);
        return b;
    }

    public byte[] GetEncoded2() {
        // Returns the bytes as received once decoding has finished, and otherwise encodes the
        // object again.
        if (this.Complete && this.Buffer.Size() > 0) return this.Buffer.ToArray(); else return this.GetEncoded();
    }
}

}
