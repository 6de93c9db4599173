/*
 * Holds an attachment's name, its byte content and an inline flag, with empty defaults. Clone
 * makes a shallow memberwise copy, so a clone shares its data array with the original until
 * SetData assigns a new one.
 */
using System;

namespace Asn1Codec
{
	sealed class Attachment : CloneableBase
	{
		public Attachment()
		{
		}

		public Attachment(string name, byte[] data, bool is_embedded)
		{
			this.name = name;
			this.data = data;
			isInline = is_embedded;

		}

		public string GetName()
		{
			return name;
		}

		public byte[] GetData()
		{
			return data;
		}

		public bool IsInline()
		{
			return isInline;
		}

		public void SetData(byte[] d)
		{
			// Stores whatever TextUtil.J returns for the given bytes, not d itself.
			data = TextUtil.J(d);
		}

		public void SetInline(bool d)
		{
			isInline = d;
		}

		public void SetName(string d)
		{
			name = d;
		}

		public override object Clone()
		{
			return MemberwiseClone();
		}

		private string name = "";
		private byte[] data = new System.Byte[0];
		private bool isInline = false;
	}
}
