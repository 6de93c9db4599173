using System;
using System.Globalization;
using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// Implements the HEADERS frame type [HTTP/2] and HPACK header block coding.
	/// </summary>
	internal sealed class HeadersFrame : Http2Frame
	{
		private bool useHuffman = true;
		private int padLength = 0;
		private int weight = 0;
		private int streamDependency = 0;

		public void SetUseHuffman(bool value) 
		{
			useHuffman = value;
		}

		private ObjectList headers = new ObjectList();
		public ObjectList GetHeaders() 
		{	
			return headers;
		}

		public bool IsEndStream()
		{	
			return (GetFlags() & 1) == 1;
		}
		public bool IsEndHeaders()
		{
			return (GetFlags() & 4) == 4;
		}

		/// <summary>
		/// True if the PRIORITY flag is set
		/// </summary>
		public bool HasPriority()
		{	
			return (GetFlags() & 32) == 32;
		}

		public void SetEndStream()
		{	
			SetFlags(GetFlags() | 1);
		}
		public void SetEndHeaders()
		{	
			SetFlags(GetFlags() | 4);
		}

		private StreamContext stream = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public HeadersFrame(StreamContext seHtr) 
		{
			stream = seHtr;
		}

		// Connection-specific HTTP/1.x headers.
		private static string[] hopByHopHeaders = { "connection", "keep-alive", "proxy-connection", "transfer-encoding", "upgrade" };
		
		/// <summary>
		/// Return true if a header is connection-specific and not allowed in HTTP/2 header fields
		/// </summary>
		public static bool IsHopByHopHeader(string name, string value)
		{
			int i = 0;
			while(i<hopByHopHeaders.Length)
			{
				if (TextUtil.W(name, hopByHopHeaders[i])) 
				{
					return true;
				}

				if (TextUtil.W(name, "te") && !TextUtil.W(value, "trailers")) 
				{
					return true;
				}
				i++;
			}

			return false;
		}

		/// <summary>
		/// HPACK Header Compression for HTTP/2
		/// </summary>
		public override byte[] Serialize() 
		{
			PacketBuffer buf = new PacketBuffer();

			// Pad Length
			if (padLength > 0) 
			{
				buf.WriteByteInt(padLength);
				this.SetFlags(this.GetFlags() | 8);
			}
			// Stream dependency
			// Weight
			if (this.HasPriority()) 
			{
				buf.WriteInt32(this.streamDependency);
				buf.WriteByteInt(this.weight);
			}

			// Header block
			buf.WriteBytes(EncodeHeaders(this.useHuffman, this.stream.bgd, this.stream.V().GetDecodeTable(), this.stream.V().GetLabel()));

			// Padding
			if (padLength > 0)
				buf.WriteBytes(new byte[padLength]);

			base.SetFrameType(1);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		/// <summary>
		/// Decode received Headers frame bytes
		/// </summary>
		public override void Deserialize(byte[] buffer) 
		{
			// Set frame header
			base.Deserialize(buffer);

			// Frame payload
			PacketBuffer buf = new PacketBuffer(base.GetPayload());
			byte[] block;

			// Check padding if PADDED flag is set
			if ((this.GetFlags() & 8) == 8) 
			{
				// Pad Length
				padLength = buf.ReadByte()&0xff;
				
				if (padLength >= GetLength())
				{
					throw new ErrorCodeException(1, "PROTOCOL_ERROR: Received HeadersFrame has padLength greater than dataLength");
				}
			}

			// Stream dependency
			// Weight
			if (this.HasPriority()) 
			{
				this.streamDependency = buf.ReadInt32();
				this.weight = buf.ReadByte()&0xff;
			}
			
			block = buf.ReadRemaining();
			headers = DecodeHeaders(block, 0, block.Length - padLength, stream);
		}

		/// <summary>
		/// Encodes an integer with an N-bit prefix
		/// </summary>
		public static byte[] EncodeInteger(int value, int prefix_bits) 
		{
			ByteWriter writer = new ByteWriter();

			// Calculate prefix maximum value
			int prefix = (1<<prefix_bits) - 1;

			if (value < prefix)
			{
				writer.c((byte)(value&0xff));
			}
			else
			{
				writer.c((byte)(prefix&0xff));
				value = value - prefix;
				while (value >= 128)
				{
					writer.c((byte)(value%128 + 128 & 0xff));
					value = value / 128;
				}
				writer.c((byte)(value&0xff));
			}

			return writer.V();
		}

		/// <summary>
		/// Decodes an integer with an N-bit prefix
		/// </summary>
		public static int DecodeInteger(PacketBuffer buf, int bits)
		{
			int pre_max = (1 << bits) - 1;
			int prefix = buf.ReadByte()&0xff & pre_max;

			if (prefix < pre_max)
				return prefix;
			
			int f = 0;
			int n;
			do 
			{
				n = buf.ReadByte()&0xff;
				prefix += (n & 0x7F) * (1 << f);
				f = f + 7;
			} while ((n & 0x80) == 0x80);

			return prefix;
		}

		/// <summary>
		/// Encodes a header block
		/// </summary>
		/// <param name="useHuffman">Whether string literals are Huffman encoded</param>
		/// <param name="headers"></param>
		/// <param name="table"></param>
		/// <param name="neverIndexed">Comma separated names of header fields that are not added to the table</param>
		public static byte[] EncodeHeaders(bool useHuffman, ObjectList headers, HeaderTable table, string neverIndexed)
		{
			string[] excluded = neverIndexed.Length > 0 ? TextUtil.v(neverIndexed, ",", true) : (new string[0]);
			PacketBuffer buf = new PacketBuffer();

			for (int i = 0; i < headers.Y(); ++i)
			{
				bool noIndex = false;
				string name = ((HeaderField)headers.e(i)).Name().ToLower(CultureInfo.InvariantCulture);
				string value = ((HeaderField)headers.e(i)).Value();

				int ms;
				for (ms = 0; ms < excluded.Length; ms++)
				{
					if (TextUtil.W(name, excluded[ms]))
					{
						 noIndex = true;
						 break;
					}
				}

				// First check for an exact match in the header table
				int index = table.IndexOf(new HeaderField(name, value));

				if (index != -1)
				{
					// Indexed Header Field Representation
					byte[] prefix = EncodeInteger(index, 7);
					prefix[0] |= (byte)0x80;
					buf.WriteBytes(prefix);

				}
				else
				{
					// Literal Header Field with an indexed name
					index = table.IndexOfName(name);
					if (index != -1)
					{
						byte[] t2 = null;
						if (noIndex)
						{
							t2 = EncodeInteger(index, 4);
							t2[0] &= 0x0F;
						}
						else
						{
							t2 = EncodeInteger(index, 6);
							t2[0] |= 0x40;
						}
						
						buf.WriteBytes(t2);
					}
					else
					{
						// Literal Header Field with a new name
						if (noIndex) buf.WriteByte(0); else buf.WriteByte(0x40);

						// Header Name:
						if (useHuffman) 
						{
							byte[] enc_name = HuffmanCodec.Encode(name);
							int esiz = enc_name.Length;
							byte[] entH = EncodeInteger(esiz, 7);
							entH[0] |= (byte)0x80;
							buf.WriteBytes(entH);
							buf.WriteSegment(enc_name, 0, esiz);
						}
						else 
						{
							byte[] entH = EncodeInteger(name.Length, 7);
							buf.WriteBytes(entH);
							buf.WriteBytes(TextUtil.kN(name));
						}
					}

					// Header Value:
					if (useHuffman) 
					{
						byte[] enc_value = HuffmanCodec.Encode(value);
						int esiz = enc_value.Length;
						byte[] entH = EncodeInteger(esiz, 7);
						entH[0] |= (byte)0x80;
						buf.WriteBytes(entH);
						buf.WriteSegment(enc_value, 0, esiz);
					}
					else 
					{
						byte[] entH = EncodeInteger(value.Length, 7);
						buf.WriteBytes(entH);
						buf.WriteBytes(TextUtil.kN(value));
					}

					// Fields with incremental indexing are added to the header table
					if (!noIndex)
					{
						table.Add(name, value);
						table.EvictTo(4096);
					}
				}
			}

			return buf.ToArray();
		}

		/// <summary>
		/// Decodes a string literal as described in Section 5.2
		/// </summary>
		private static string ReadString(PacketBuffer buf) 
		{
			// Peek the next bit
			int n = buf.GetByte(buf.GetPosition());
			bool hFlag = (n&0x80)==0x80;
			int len = DecodeInteger(buf, 7);

			if (hFlag) 
			{
				return HuffmanCodec.Decode(buf.ReadBytes(len));
			}
			else 
			{
				return TextUtil.kU(buf.ReadBytes(len));
			}
		}

		/// <summary>
		/// Decodes a header block and returns the list of headers
		/// </summary>
		public static ObjectList DecodeHeaders(byte[] buffer, int offset, int length, StreamContext stream)
		{
			HeaderTable table = stream.V().GetEncodeTable();
			ObjectList result = new ObjectList();
			PacketBuffer buf = new PacketBuffer(buffer);

			while (buf.GetPosition() + offset < length)
			{
				int index = 0;
				string name = "";
				string value = "";

				int n = buf.GetByte(buf.GetPosition());

				// Indexed Header Field Representation
				if ((n&0x80)==0x80)
				{
					index = DecodeInteger(buf, 7);
					name  = table.GetEntry(index).Name();
					value = table.GetEntry(index).Value();
				}
				// Literal Header Field with Incremental Indexing
				else if ((n&0x40)==0x40)
				{
					if (n!=0x40) 
					{
						// Indexed name
						index = DecodeInteger(buf, 6);
						name = table.GetEntry(index).Name();
					} 
					else 
					{
						// Read name
						buf.ReadByte();
						name = ReadString(buf);
					}

					// Read value
					value = ReadString(buf);

					table.Add(name, value);
					table.EvictTo(stream.V().GetHeaderTableSize());
				}
				// Literal Header Field Never Indexed
				else if ((n&0xF0)==0x10) 
				{
					if (n!=0x10)
					{
						// Indexed name
						index = DecodeInteger(buf, 4);
						name = table.GetEntry(index).Name();
					} 
					else
					{
						// Read name
						buf.ReadByte();
						name = ReadString(buf);
					}

					// Read value
					value = ReadString(buf);
				}
				// Literal Header Field without Indexing
				else if ((n&0xF)==n) 
				{
					if (n!=0)
					{
						// Indexed name
						index = DecodeInteger(buf, 4);
						name = table.GetEntry(index).Name();
					} 
					else
					{
						// Read name
						buf.ReadByte();
						name = ReadString(buf);
					}

					// Read value
					value = ReadString(buf);
				}
				else if ((n&0x20)==0x20) 
				{
					// Table size change
					index = DecodeInteger(buf, 5);
					
					stream.V().SetHeaderTableSize(index);
					table.EvictTo(index);
					stream.V().WriteHeader("HTTP/2 Headers frame received. SETTINGS_HEADER_TABLE_SIZE : " + index + ".", "Info");
					continue;
				}
				result.Add(new HeaderField(name, value));
			}

			return result;
		}
	}
}
