/*
 * GenerateToken adds the value of ArrayCopier.c() to the hash codes of the provider and of a fresh
 * object, then passes a string built from these through TextUtil helpers, handing them length and
 * 8. NormalizeAddress adds a domain part from r to an email that has no '@'.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Asn1Codec
{
	sealed class AddressHelper2
	{
		public static string GenerateToken(SecurityProviderBase provider, int length)
		{
			long j = ArrayCopier.c() + provider.GetHashCode() + new System.Object().GetHashCode();
			byte[] h = TextUtil.kH("" + provider.GetHashCode() + j);
			return TextUtil.kV(TextUtil.D(8, TextUtil.D(length, h)));

		}

		public static string NormalizeAddress(string email, string r)
		{
			// When r contains '<', only the text after it is kept, cut at the following '>' if
			// that comes later, otherwise kept to the end.
			if (r.IndexOf("<", StringComparison.Ordinal) >= 0)
			{
				int i;
				i = r.IndexOf("<", StringComparison.Ordinal) + 1;
				if (i > 0)
				{
					int j;
					j = r.IndexOf(">", i, StringComparison.Ordinal);
					if (j > i)
					{
						r = TextUtil.l(r, i, j);
					}
					else
					{
						r = TextUtil.X(r, i);
					}
				}

			}

			// Addresses that already contain '@' come back unchanged, so r is only used when a
			// domain has to be added.
			if (email.IndexOf("@", StringComparison.Ordinal) < 0)
			{
				int i;
				i = r.IndexOf("@", StringComparison.Ordinal);
				if (i > 0)
				{
					r = TextUtil.X(r, i);
				}
				else
				{
					// With no '@' past the first character, r becomes the domain itself: email
					// "bob" and r "host" give "bob@host".
					r = "@" + r;
				}
				// The suffix is appended only once, so calling this again on its own result leaves
				// it unchanged.
				if (email.IndexOf(r, StringComparison.Ordinal) < 0)
				{
					email = email + r;
				}
			}

			return email;
		}

	}
}
