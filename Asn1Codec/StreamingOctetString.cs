/*
 * Decodes an octet string that may be primitive, constructed with a definite length, or
 * constructed with an indefinite length. Each piece of content is either delivered to the Sink
 * receiver or, when there is no Sink, appended to Contents. A primitive string whose bytes are not
 * all present is fed to the Sink piece by piece, with ChunkOffset counting the bytes delivered.
 * When Contents is empty, Encode writes an empty constructed indefinite-length form.
 */
using System;

namespace Asn1Codec {
internal sealed class StreamingOctetString : Asn1OctetString {
	internal IDataReceiver Sink = null;
	internal int ChunkOffset = 0;
	public StreamingOctetString() {
		Tag = 4;
	}

	public StreamingOctetString(IDataReceiver a) {
		Tag = 4;
		Sink = a;
		ChunkOffset = 0;
	}

	public override void Encode(BerStream a) {
		if(Contents.Length == 0) {
			BerStream b = new BerStream();
			b.SetDefiniteLengthMode(false);
			b.SetContextTag(Tag|32);
			a.WriteRawEncoding(b.BuildEncoding());
		}
		else {
			base.Encode(a);
		}
	}

	protected internal override int DecodeContent(byte[] a, int b) {
		int d;
		byte[] f;
		int i;
		if(Indefinite) {
			while (!Complete) {
				// Each segment header is read into this object's own fields, so Length then means
				// the segment length; LengthKnown is cleared first so that a header cut short can
				// be detected.
				base.LengthKnown = false;
				int c = DecodeHeader(a, b);
				Indefinite = true;
				if (Complete) {
					break;
				}
				if (!base.LengthKnown) {
					base.LengthKnown = true;
					return b;
				}
				if (Complete) {
					break;
				}
				// A segment is consumed only if its bytes are all present; otherwise decoding
				// returns to wait for more.
				if (ReadTag > 0 && c + Length < a.Length) {
					if (Sink != null) {
						Sink.ReceiveData(a, c, Length);
					}
					else {
						f = TextUtil.CloneBytes(Contents);
						Contents = new byte[f.Length + Length];
						ArrayCopier.Copy(f, 0, Contents, 0, f.Length);
						ArrayCopier.Copy(a, c, Contents, f.Length, Length);
					}
					b = c + Length;
				}
				else {
					return b;
				}
			}
		}
		else {
			if (base.LengthKnown && b + Length <= a.Length) {
				// Tag bit 32 marks a constructed string, whose segments lie between b and d = b +
				// Length.
				if ((ReadTag & 32) == 32) {
					d = b + Length;
					while (!Complete && b < d) {
						base.LengthKnown = false;
						int c = DecodeHeader(a, b);
						if (Complete || c > d) {
							break;
						}
						if (!base.LengthKnown) {
							base.LengthKnown = true;
							break;
						}
						if (ReadTag > 0 && c + Length <= a.Length) {
							if (Sink != null) {
								Sink.ReceiveData(a, c, Length);
							}
							else {
								f = TextUtil.CloneBytes(Contents);
								Contents = new byte[f.Length + Length];
								ArrayCopier.Copy(f, 0, Contents, 0, f.Length);
								ArrayCopier.Copy(a, c, Contents, f.Length, Length);
							}
							b = c + Length;
						}
						else {
							break;
						}
					}
					Complete = true;
					return d;
				}
				if (Sink != null) {
					Sink.ReceiveData(a, b, Length);
				}
				else {
					Contents = TextUtil.CopyRange(a, b, Length);
				}
				b += Length;
			}
			else {
				if (base.LengthKnown && Sink != null && (ReadTag & 32) != 32) {
					// For example, with Length 100, ChunkOffset 60 and 25 bytes left, 25 bytes are
					// sent and ChunkOffset becomes 85, so the call returns to wait for the rest.
					i = System.Math.Min(Length - ChunkOffset, a.Length - b);
					Sink.ReceiveData(a, b, i);
					b += i;
					ChunkOffset += i;
					if (ChunkOffset < Length) {
						return b;
					}
				}
				else {
					return b;
				}
			}
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
