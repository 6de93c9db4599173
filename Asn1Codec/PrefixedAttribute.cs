using System;

namespace Asn1Codec
{
	/// <summary>
	/// *******************************************************
	///  Represents a single attribute in a tag, with its name,
	///  prefix and value.
	/// *******************************************************
	/// </summary>
	internal sealed class PrefixedAttribute : CloneableBase
	{
		/// <summary>
		/// *******************************************************
		///  The name of this attribute (could be 'a', 'B', 'HTML', 'href', 'BODY', etc.).
		/// *******************************************************
		/// </summary>
		internal string name;

		/// <summary>
		/// *******************************************************
		///  The value assigned through SetValue.
		/// *******************************************************
		/// </summary>
		internal string value;

		/// <summary>
		/// *******************************************************
		///  The prefix of this attribute (could be '', for the no-prefix case)
		/// *******************************************************
		/// </summary>
		internal string prefix;

		/// <summary>
		/// *******************************************************
		///  The raw value of this attribute.
		/// *******************************************************
		/// </summary>
		internal string rawValue;

		public PrefixedAttribute(string name, string value, string prefix, string rawValue)
		{
			this.name = name;
			this.value = value;
			this.prefix = prefix;
			this.rawValue = rawValue;
		}

		/// <summary>
		/// *******************************************************
		/// /* Constructs a blank attribute.
		/// ********************************************************
		/// </summary>
		public PrefixedAttribute()
		{
			name = "";
			value = "";
			prefix = "";
			rawValue = "";
		}

		public string GetName()
		{
			return name; // Attribute name (e.g. 'a', 'href', etc.)
		}

		public void SetValue(string newValue)
		{
			value = newValue;
		}

		public string GetPrefix()
		{
			return prefix;
		}

		public string GetRawValue()
		{
			return rawValue;
		}

		/// <summary>
		/// *******************************************************
		///  Compares the given name with this attribute's name, or with
		///  "prefix:name" when the given name contains a colon.
		/// *******************************************************
		/// </summary>
		public bool MatchesQualifiedName(string qualifiedName)
		{
			if (qualifiedName.IndexOf(":", System.StringComparison.Ordinal) > 0)
			{
				return qualifiedName.Equals(prefix + ":" + name);
			}
			else
			{
				return qualifiedName.Equals(name);
			}
		}

		public override bool Equals(object obj)
		{
			PrefixedAttribute other;

			if (obj is string)
			{
				return this.MatchesQualifiedName((string) (obj));
			}
			else if (obj is PrefixedAttribute)
			{
				other = (PrefixedAttribute) obj;
				return value.Equals(other.value) && name.Equals(other.name);
			}
			return base.Equals(obj);
		}
		
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			TextBuffer text = new TextBuffer();
			
			// Is it a prefixed attribute?
			if (prefix.Length > 0)
			{
				text.AppendText(prefix+":");
			}

			char quote = (rawValue.IndexOf("\"", System.StringComparison.Ordinal) >= 0) ? '\'' : '\"';

			text.AppendText(name + "=" + quote + rawValue + quote);

			return text.ToText();
		}

		public override object Clone()
		{
			return MemberwiseClone();
		}
	}
}
