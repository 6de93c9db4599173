/*
 * Produces the value of an HTTP Digest Authorization header. SetCredentials and SetRequestData
 * store the user and request, ParseChallenge pulls realm, nonce, qop, algorithm and opaque out of
 * a server challenge and may derive a client nonce, and BuildAuthorizationHeader advances the
 * nonce count and writes the directives, taking the response from ComputeResponse. Until a user is
 * set and a challenge with a nonce is parsed, the header comes back empty.
 */
using System;

namespace Asn1Codec
{
	internal sealed class DigestAuthenticator
	{
		/// <summary>
		/// Clears only challenge-derived state and keeps credentials and request data; algorithm
		/// falls back to MD5.
		/// </summary>
		public void ResetState()
		{
			realm = "";
			this.qop = "";
			nonce = "";
			opaque = "";
			algorithm = "MD5";
			cnonce = "";
			nonceCount = 0;
		}

		public void InitializeState()
		{
			this.ResetState();
			user = "";
			this.password = "";
			uri = "";
			method = "";
			body = new byte[0];
		}

		private string realm = "";

		private string qop = "";

		private string nonce = "";

		private string opaque = "";

		// algorithm ("MD5" or "MD5-sess"; default is "MD5" if directive not present)
		private string algorithm = "";

		// cnonce
		private string cnonce = "";

		/// <summary>
		/// Reset to 0 for each challenge; BuildAuthorizationHeader increments it before formatting,
		/// so the first header carries count 1.
		/// </summary>
		private int nonceCount = 0;

		private string user = "";

		private string password = "";

		// request URI
		private string uri = "";

		// request method
		private string method = "";

		// body (entity) of request (only needed for qop "auth-int")
		private byte[] body = new byte[0];

		public DigestAuthenticator()
		{
			InitializeState();
		}

		public void SetCredentials(string userName, string userPassword)
		{
			user = userName;
			this.password = userPassword;
		}

		public void SetRequestData(string requestMethod, string requestUri, byte[] requestBody)
		{
			method = requestMethod;
			uri = requestUri;
			body = requestBody;
			// A null body becomes empty so auth-int hashing still has input.
			if (body == null)  body = new byte[0];
		}

		public void ParseChallenge(string challenge)
		{
			bool found;
			this.ResetState();
			this.qop = GetDirective(challenge, "qop");
			algorithm = GetDirective(challenge, "algorithm");
			found = (algorithm.Length == 0);
			if (found) algorithm = "MD5";
			realm = GetDirective(challenge, "realm");
			nonce = GetDirective(challenge, "nonce");
			opaque = GetDirective(challenge, "opaque");
			found = this.qop.Length > 0;
			if (found) {		
				// Keeps the first option that is auth or auth-int; if none matches, qop stays
				// empty and the header leaves out the qop directive.
				string[] options = TextUtil.Split(this.qop, ",", true);
				this.qop = "";
				for (int index = 0; index < options.Length; index++) {
					found = (options[index] == "auth") || (options[index] == "auth-int");
					if (found) {						
						this.qop = options[index];
						break;						
					}
				} 	
			}
			found = (this.qop.Length > 0) && !cnonce.StartsWith("*", System.StringComparison.Ordinal);
			// A client nonce is made only when a usable qop was found: the challenge values plus a
			// fresh seed are concatenated and hashed, and the count restarts.
			if (found) {
				cnonce = this.qop + algorithm + realm + nonce + opaque + ArrayCopier.NextSeed(); cnonce = HashHex(6, cnonce); nonceCount = 0;
			}
		}

		//rfc2617
		public string ComputeResponse()
		{
			int hashId = -1;
			string clientNonce = cnonce;
			string first;
			string second;
			string result;
			string count;
			// A leading * is stripped from the client nonce before it is hashed.
			bool flag = clientNonce.StartsWith("*", System.StringComparison.Ordinal);
			if (flag) {
				clientNonce = TextUtil.SubstringFrom(clientNonce, 1);
			}
			first = "";
			flag = algorithm.StartsWith("MD5", System.StringComparison.Ordinal);
			// Algorithms starting with MD5 use hash id 6 over user:realm:password; MD5-sess hashes
			// that once more together with nonce and client nonce. Other algorithms leave hashId
			// at -1 and this part empty.
			if (flag) {
				hashId = 6;
				first = user + ":" + realm + ":" + this.password;
				flag = algorithm.Equals("MD5-sess");
					if (flag) {
						 first = HashHex(hashId, first) + ":" + nonce + ":" + clientNonce;
					}
			}
			second = method + ":" + uri;
			flag = TextUtil.TextEquals(this.qop, "auth-int");
			if (flag) {
				// auth-int appends the hash of the body's hex text to method:uri.
				second += ":" + HashHex(hashId, TextUtil.ToHex(body));
			}
			result = nonce + ":";
			flag = this.qop.Length > 0;
			if (flag) {
				count = TextUtil.ToHex(TextUtil.Hash(8, TextUtil.IntToBytes(nonceCount, 4)));
				result = result + count + ":" + clientNonce + ":" + this.qop + ":" ;
			}
			result += HashHex(hashId, second);
			// The response is the hash of H(first):nonce:[nc:cnonce:qop:]H(second).
			result = HashPair(hashId, HashHex(hashId, first), result);			
			return result;
		}

		public string BuildAuthorizationHeader()
		{
			bool flag;
			flag = (user.Length == 0) || (nonce.Length == 0);
			if (flag) return "";
			TextBuffer header = new TextBuffer("Digest username=\"" + user + "\"");
			header.AppendText(", realm=\"" + realm + "\"");
			flag = this.qop.Length > 0;
			if (flag) {
				header.AppendText(", qop=\"" + this.qop + "\"");
			}
			header.AppendText(", algorithm=\"" + algorithm + "\"");
			header.AppendText(", uri=\"" + uri + "\"");
			header.AppendText(", nonce=\"" + nonce + "\""); 
			// The increment comes before ComputeResponse runs below, so nc and the response use
			// the same count.
			byte[] countBytes = TextUtil.Hash(8, TextUtil.IntToBytes(nonceCount = nonceCount + 1, 4));
			header.AppendText(", nc=" + TextUtil.ToHex(countBytes));
			string clientNonce = cnonce;
			flag = clientNonce.StartsWith("*", System.StringComparison.Ordinal);
			if (flag) {
				clientNonce = TextUtil.SubstringFrom(clientNonce, 1);
			}
			header.AppendText(", cnonce=\"" + clientNonce + "\"");
			header.AppendText(", response=\"" + ComputeResponse() + "\"");
			flag = opaque.Length > 0;
			if (flag) {
				header.AppendText(", opaque=\"" + opaque + "\"");
			}
			return header.ToText();
		}

		private static string GetDirective(string text, string name)
		{
			bool flag;
			int start = 0;
			int end = -1;
			int quotes = 0;
			// Takes the first occurrence of name= anywhere in the text.
			start = text.IndexOf(name + "=", System.StringComparison.Ordinal);
			flag = start == -1;
			if (flag) return "";
			start = start + name.Length + 1;
			flag = text[start] == '"';
			if (flag) start = start + (quotes = quotes + 1);
			// For realm="a", nonce="b": start passes the quote to 7, the quote at 8 drops quotes
			// to 0, the comma at 9 sets end to 9, then back to 8 over the quote, giving the slice
			// 7..8. A comma inside quotes is skipped while quotes is 1.
			for (int pos = start; pos < text.Length; pos++){
				switch(text[pos]) {
					case ',': {
						flag = quotes == 0;
						if (flag) end = pos;
						flag = (end > 0) && (text[end-1] == '"');
						if (flag) end--;
						break;
					}
					case '"': {
						quotes--;					
						break;
					}
				}
				flag = (end != -1);
				if (flag) {
					break;
				}	
			}			
			flag = (end == -1);
			// With no terminating comma, the value runs to the end of the text, minus a trailing
			// quote.
			if (flag) end = (text[text.Length - 1] == '"') ? text.Length - 1 : text.Length;
			return TextUtil.Slice(text, start, end);
		}

		/// <summary>
		/// Hashes the text's bytes with the given hash id, passes that digest through hash id 8,
		/// and returns it as hex.
		/// </summary>
		private static string HashHex(int hashId, string text)
		{
			byte[] bytes = TextUtil.GetBytes(text);
			bytes = TextUtil.Hash(hashId, bytes);
			bytes = TextUtil.Hash(8, bytes);
			return TextUtil.ToHex(bytes);
		}		

		private static string HashPair(int hashId, string first, string second)
		{
			return HashHex(hashId, first + ":" + second);
		}
	}
}
