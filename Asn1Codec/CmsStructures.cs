/*
 * Defines ASN.1 BER structures: a sequence holding a content-type OID, a context-tagged content
 * element whose inner type is picked from that OID while decoding, and an optional SET of
 * attribute items. Encode writes each child into a fresh BerStream, wraps those bytes with the
 * object's own tag, and writes the result to the outer stream. DecodeContent reads the fields in
 * the same order as Encode. It returns the current offset early whenever a child reports it is not
 * Complete, and it finishes with DecodeEndOfContents.
 */
namespace Asn1Codec
{
	internal sealed class EncryptedContentInfo : Asn1Object
	{
		// Class that represents the encapsulated content info opaque type.
		internal ContentTypeOid contentTypeOid = new ContentTypeOid();

		// Class that represents the 'content' section of the opaque type.
		internal TaggedElement contentData = new TaggedElement(160);

		// Class that represents the attributes.
		internal AttributeSet attributes = new AttributeSet();
		/// <summary>
		/// Makes DetectAttributes run at most once per instance; later DecodeContent calls keep the
		/// enabled state decided by that first check.
		/// </summary>
		private bool attributesChecked = false;
	public EncryptedContentInfo()
	{
		Tag = 48;
	}
		public override void Encode(BerStream stream)
		{
			BerStream inner = new BerStream();

			this.contentTypeOid.Encode(inner);

			contentData.Encode(inner);

			// Attributes are optional and are written only when the set is enabled, for example
			// after a decode that found a SET byte following the content.
			if (attributes.IsEnabled())
			{
				// Tag 49 is the universal constructed SET byte, the same value DetectAttributes
				// looks for.
				attributes.SetTag(49);
				attributes.Encode(inner);
			}
			// The concatenated child bytes become the content of one element carrying this
			// object's tag, 48 (a constructed SEQUENCE).
			inner.SetContextTag(Tag);

			stream.WriteRawEncoding(inner.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.contentTypeOid.Decode(data, offset);
			
			// When a child cannot finish, decoding stops here and returns the offset reached, and
			// no later field is read.
			if (!this.contentTypeOid.Complete)
			{
				return offset;
			}

			ErrorCodeException error = null;

			// The decoded OID string selects the structure used for the tagged content; any OID
			// other than the three listed raises error 224.
			if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.12.10.1.2"))
			{
				offset = contentData.DecodeWith(data, offset, new DataParams());

				if (!contentData.Complete)
				{
					return offset;
				}
			}
			else if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.12.10.1.3"))
			{
				offset = contentData.DecodeWith(data, offset, new EnvelopedDataInfo());

				if (!contentData.Complete)
				{
					return offset;
				}
			}
			else if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.12.10.1.1"))
			{
				offset = contentData.DecodeWith(data, offset, new EncryptedDataParams());

				if (!contentData.Complete)
				{
					return offset;
				}
			}
			else
			{
				error = new ErrorCodeException(224, "Unrecognized Content-Type object identifier " + this.contentTypeOid.ObjectId);
				throw error;
			}
			
			// Attributes are looked for only when bytes remain after the content; at the end of
			// the data the set keeps its earlier enabled state.
			if (offset < data.Length)
			{
				if (!attributesChecked)
				{
					this.DetectAttributes(data, offset);
				}

				if (attributes.IsEnabled())
				{
					offset = attributes.Decode(data, offset);
				}
			}

			offset = this.DecodeEndOfContents(data, offset);

			return offset;
		}
		private void DetectAttributes(byte[] data, int offset)
		{
			// Peeks at the byte at offset without advancing; only a value of 49 turns the
			// attribute set on.
			if (ReadUnsignedByte(data, offset) == 49)
			{
				attributes.SetEnabled(true);
			}
			else
			{
				attributes.SetEnabled(false);
			}
			attributesChecked = true;
		}
	}

	internal sealed class ContentTypeOid : Asn1ObjectIdentifier
	{
		public ContentTypeOid()
		{
		}
	}

	internal sealed class AttributeItem : VersionedSequenceBase
	{
		public AttributeItem()
		{
		}
	}

	internal sealed class AttributeSet : Asn1Constructed
	{
	public AttributeSet()
	{
		Tag = 49;
	}

		public override void Encode(BerStream stream)
		{
			BerStream inner = new BerStream();

			int d = 0;

			// Each child must be an AttributeItem; the first one that is not raises error 222, and
			// inner is never written to stream.
			for (; d < Children.Y(); d++)
			{
				if (!(Children.e(d) is AttributeItem))
				{
					throw new ErrorCodeException(222, "Type validation error in PKCS12AttrSet.");
				}
				((AttributeItem) (Children.e(d))).Encode(inner);
			}
			inner.SetContextTag(Tag);

			stream.WriteRawEncoding(inner.BuildEncoding());
		}

		/// <summary>
		/// Makes AttributeItem the element type created for each member of the set.
		/// </summary>
		protected internal override Asn1Object CreateChild()
		{
			return new AttributeItem();
		}
	}

	internal sealed class EncryptedDataParams : EncryptedContentInfo2
	{
		public EncryptedDataParams()
		{
	}
	}

	internal sealed class DataParams : SignatureAlgorithmAndValue
	{
		public DataParams()
		{
	}
	}

	internal sealed class AlgorithmInfo : Asn1Object
	{
		internal Asn1OctetString version = new Asn1OctetString();
		internal Asn1Integer content = new Asn1Integer();
	public AlgorithmInfo()
	{
		Tag = 48;
	}

		public override void Encode(BerStream stream)
		{
			BerStream inner = new BerStream();

			version.Encode(inner);

			this.content.Encode(inner);

			inner.SetContextTag(Tag);

			stream.WriteRawEncoding(inner.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// Reads the octet string and then the integer, the same order Encode writes them.
			offset = version.Decode(data, offset);

			if (!version.Complete)
			{
				return offset;
			}

			offset = this.content.Decode(data, offset);

			if (!this.content.Complete)
			{
				return offset;
			}

			offset = this.DecodeEndOfContents(data, offset);

			return offset;
		}
	}

	internal sealed class EnvelopedDataInfo : Asn1Object
	{
		internal ObjectIdentifier contentOid = new ObjectIdentifier();
		internal TaggedElement parameters = new TaggedElement(160);
	public EnvelopedDataInfo()
	{
		Tag = 48;
	}

		public override void Encode(BerStream stream)
		{
			BerStream inner = new BerStream();

			contentOid.Encode(inner);

			parameters.Encode(inner);

			inner.SetContextTag(Tag);

			stream.WriteRawEncoding(inner.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = contentOid.Decode(data, offset);

			if (!contentOid.Complete)
			{
				return offset;
			}

			ErrorCodeException error = null;

			// Only this one OID is accepted, and the tagged parameters are then decoded as a
			// RecipientInfoItem octet string; any other OID raises error 224.
			if (contentOid.ObjectId.Equals("1.2.840.113549.1.9.22.1"))
			{
				offset = parameters.DecodeWith(data, offset, new RecipientInfoItem());

				if (!parameters.Complete)
				{
					return offset;
				}
			}
			else
			{
				error = new ErrorCodeException(224, "Unrecognized Content-Type object identifier " + contentOid.ObjectId);
				throw error;
			}

			offset = this.DecodeEndOfContents(data, offset);

			return offset;
		}
	}

	internal sealed class ObjectIdentifier : Asn1ObjectIdentifier
	{
		public ObjectIdentifier()
		{
		}
	}

	internal sealed class RecipientInfoItem : Asn1OctetString
	{
		public RecipientInfoItem()
		{
	}
	}
}
