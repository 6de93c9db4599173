using System;
using Asn1Codec;

namespace Asn1Codec
{
	/// <summary> HTTP client cookie
	/// Holds all of the details that relate to an HTTP cookie.
	/// </summary>
	internal sealed class Cookie : CloneableBase
	{
		// Core cookie fields
		private string domain;
		private string path;
		private string name;
		private string expires;

		private bool secure;	// if true restrict send to secure (i.e. https) requests only
		private string value;

		private bool session;

		// Construct cookie from Set-Cookie header string
		public static Cookie Parse(string header)
		{
			// The first parameter holds name=value; attributes are looked up by name. An empty
			// parameter list gives null.
			ObjectList col = HeaderParameter.Parse(header);

			if (col.Y() > 0)
			{
				HeaderParameter cookie = (HeaderParameter)col.F(0);
				string name = cookie.GetName();
				string value = cookie.GetValue();

				string expires = HeaderParameter.FindValue(col, "expires");
				string domain = HeaderParameter.FindValue(col, "domain");
				string path = HeaderParameter.FindValue(col, "path");
				bool secure = HeaderParameter.HasParameter(col, "secure");

				return new Cookie(name, value, expires, domain, path, secure, false);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Empty strings rather than null keep Equals from failing on domain or path.
		/// </summary>
		public Cookie() : this("", "", "", "", "", false, true) {}
		public Cookie(string name, string value) : this(name, value, "", "", "", false, true) {}

		public Cookie(string name, string value, string expiry, string domain, string path, bool secure, bool session)
		{
			this.name = name;
			this.value = value;
			this.secure = secure;

			this.session = session;
			this.path = path;
			this.domain = domain;
			this.expires = expiry;
		}

		public string GetName()
		{
			return name;
		}

		public string GetValue()
		{
			return value;
		}

		public string GetExpires()
		{
			return expires;
		}

		public string GetDomain()
		{
			return domain;
		}

		public string GetPath()
		{
			return path;
		}

		public bool IsSecure()
		{
			return secure;
		}

		// Allow cookie name to be changed
		public void SetName(string aR)
		{
			name = aR;
		}

		public void SetValue(string aB)
		{
			value = aB;
		}

		public bool IsSession()
		{
			return session;
		}

		/// <summary>
		/// A string compares against the name only. Another cookie matches on name, domain and
		/// path; value and expiry are ignored.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is string) {
				return name.Equals(obj);
			} else if (obj is Cookie)  {
				Cookie that = (Cookie)obj;
				return name.Equals(that.name) && domain.Equals(that.domain) && path.Equals(that.path);
			} else {
				return base.Equals(obj);
			}
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			return name + "=" + value;
		}

		/// <summary>
		/// A shallow copy is enough because every field is a string or a bool.
		/// </summary>
		public override object Clone()
		{
			// NOTE: if new fields are added this will need to be changed
			return this.MemberwiseClone();
		}
	}
}
