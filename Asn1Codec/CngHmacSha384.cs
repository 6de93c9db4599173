/*
 * HMAC-SHA384 over CngHmac; the parameterless constructor passes a null key, which the base turns
 * into an empty one.
 */
using System.Windows.Forms;
using nsoftware.Sys.Internal.Public;
using nsoftware.Sys.Net;
using nsoftware.Sys.Security;
using nsoftware.Sys.Internal.TLS;
using nsoftware.Sys.IO;
using nsoftware.Sys.CloudStorage;
using nsoftware.Sys.Service;
using nsoftware.Sys.RPC;
using nsoftware.Sys.IO.Storage;
using System.Security;
using System.Security.Cryptography;

namespace Asn1Codec
{
	internal sealed class CngHmacSha384 : CngHmac
	{
		public CngHmacSha384() : this(null)
		{
		}

		public CngHmacSha384(byte[] key) : base("SHA384", key)
		{
		}
	}
}
