using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// AWS request signing helpers. An instance collects the query parameters of a Signature
	/// Version 2 request and writes the signed query string; the static members give the AWS date
	/// formats and the byte-order comparison used to sort parameters and headers, and HMAC serves
	/// the Signature Version 4 key derivation.
	/// </summary>
	internal sealed class AwsUtilities
	{
		private ObjectList names = new ObjectList();
		private ObjectList values = new ObjectList();
		private string secretKey = "";

		/// <summary> Clears the parameters and the secret key. </summary>
		public void b()
		{
			names.Clear();
			values.Clear();
			secretKey = "";
		}

		/// <summary> Adds a query parameter (the value may be given plain or percent-encoded). </summary>
		public void U(string name, string value)
		{
			names.Add(name ?? "");
			values.Add(value ?? "");
		}

		/// <summary> Adds the Timestamp parameter with the current time. </summary>
		public void c()
		{
			DistinguishedNameReader timestamp = new DistinguishedNameReader();
			h(timestamp);
			U("Timestamp", timestamp.G());
		}

		/// <summary> Sets the secret access key the query is signed with. </summary>
		public void G(string secret)
		{
			secretKey = secret ?? "";
		}

		/// <summary>
		/// Appends the Signature Version 2 query for a request to <paramref name="url"/> (scheme, host and
		/// path, no query) made with <paramref name="method"/>: the parameters sorted by name and
		/// percent-encoded (RFC 3986), then the Signature parameter, the Base64 HMAC (SHA-256 when the
		/// SignatureMethod parameter is HmacSHA256, SHA-1 otherwise) of
		/// "METHOD\nhost\n/path\nquery" keyed with the secret key.
		/// </summary>
		public void s(string url, DistinguishedNameReader output, string method)
		{
			int count = names.Count;
			int[] order = new int[count];
			string[] keys = new string[count];
			string hashName = "SHA-1";
			for (int i = 0; i < count; i++)
			{
				order[i] = i;
				keys[i] = (string)names[i];
				if (keys[i] == "SignatureMethod" && (string)values[i] == "HmacSHA256")
				{
					hashName = "SHA-256";
				}
			}
			Array.Sort(keys, order, StringComparer.Ordinal);

			DistinguishedNameReader query = new DistinguishedNameReader();
			for (int i = 0; i < count; i++)
			{
				if (i > 0)
				{
					query.q('&');
				}
				query.NW(Unescape((string)names[order[i]]));
				query.q('=');
				query.NW(Unescape((string)values[order[i]]));
			}

			string host = url ?? "";
			int schemeEnd = host.IndexOf("://", StringComparison.Ordinal);
			if (schemeEnd >= 0)
			{
				host = host.Substring(schemeEnd + 3);
			}
			string path = "/";
			int pathStart = host.IndexOf('/');
			if (pathStart >= 0)
			{
				path = host.Substring(pathStart);
				host = host.Substring(0, pathStart);
			}

			DistinguishedNameReader key = new DistinguishedNameReader();
			key.a(Encoding.UTF8.GetBytes(secretKey));
			DistinguishedNameReader message = new DistinguishedNameReader();
			message.a(Encoding.UTF8.GetBytes((method ?? "GET").ToUpper(CultureInfo.InvariantCulture) + "\n" + host.ToLower(CultureInfo.InvariantCulture) + "\n" + path + "\n" + query.G()));
			DistinguishedNameReader signature = new DistinguishedNameReader();
			p(key, message, hashName, signature, true);

			output.N(query.G());
			output.N("&Signature=");
			output.NW(signature.G());
		}

		/// <summary>
		/// HMAC of <paramref name="message"/> keyed with <paramref name="key"/> (both binary, one byte per
		/// char) using the named hash ("SHA-256", "SHA-1", ...). The MAC is appended to
		/// <paramref name="output"/> as Base64 text when <paramref name="base64"/> is set, else as binary.
		/// </summary>
		public void p(DistinguishedNameReader key, DistinguishedNameReader message, string algorithm, DistinguishedNameReader output, bool base64)
		{
			byte[] mac;
			try
			{
				using (KeyedHashAlgorithm hmac = CryptoUtil.CreateKeyedHashAlgorithm("HMAC" + algorithm.Replace("-", "")))
				{
					hmac.Key = ToBytes(key.G());
					mac = hmac.ComputeHash(ToBytes(message.G()));
				}
			}
			catch (CryptographicException ex)
			{
				throw new ErrorCodeException(ex, 601, "Error computing HMAC with hash method '" + algorithm + "'.");
			}
			if (base64)
			{
				output.N(Convert.ToBase64String(mac));
			}
			else
			{
				output.X(mac);
			}
		}

		/// <summary> Appends the current UTC time in the Signature Version 2 Timestamp form, e.g. 2024-05-01T12:30:00Z. </summary>
		public static void h(DistinguishedNameReader output)
		{
			output.N(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
		}

		/// <summary> Compares two names by byte order (ordinal), as AWS sorts parameters and headers. </summary>
		public static int s(string first, string second)
		{
			return string.CompareOrdinal(first, second);
		}

		/// <summary>
		/// Sets <paramref name="date"/> to the current time as an RFC 1123 date (Date header) and
		/// <paramref name="amzDate"/> to the same instant in ISO 8601 basic form (x-amz-date, e.g. 20240501T123000Z).
		/// </summary>
		public static void J(DistinguishedNameReader date, DistinguishedNameReader amzDate)
		{
			DateTime now = DateTime.UtcNow;
			date.W(now.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture));
			amzDate.W(now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
		}

		/// <summary> Binary text (one byte per char) back to bytes. </summary>
		private static byte[] ToBytes(string text)
		{
			byte[] bytes = new byte[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				bytes[i] = (byte)text[i];
			}
			return bytes;
		}

		/// <summary> Decodes %XX escapes (UTF-8) so that values given encoded are not encoded twice. </summary>
		private static string Unescape(string value)
		{
			return value.IndexOf('%') < 0 ? value : Uri.UnescapeDataString(value);
		}
	}
}
