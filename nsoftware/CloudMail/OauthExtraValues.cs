/*
 * License provider for the Oauth type. At runtime it takes a license key saved in the context,
 * wraps it in a LicenseBlob and copies it onto the control. If there is no saved key, it asks
 * LicenseHelper for a key and saves that to the context.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace nsoftware.CloudMail {
	internal sealed class OauthExtraValues : LicenseProvider
	{
		public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			Asn1Codec.LicenseBlob lic = null;
			if (null == context) return null;
			if (context.UsageMode == LicenseUsageMode.Runtime)
			{
				string key = null;
				try { key = context.GetSavedLicenseKey(type, null); }
				catch (System.Security.SecurityException) {}
				if (key != null)
				{
					// The key is converted with the system default code page, and a trailing NUL
					// is added before the blob is built.
					lic = new Asn1Codec.LicenseBlob(Encoding.Default.GetBytes(key + "\0"));
					// The cast throws if the instance is not an Oauth.
					Oauth ctl = (Oauth)instance;
					ctl.RuntimeLicense = key;
				}
				if (lic != null) return lic;
			}
			// At this point lic is always null, because a non-null runtime license has already
			// returned.
			if (lic == null)
			{
				string key = null;
				int v = 0;
				try { key = Asn1Codec.LicenseHelper.s(75, type, ref v); }
				catch (Exception) {}
				if (key != null) context.SetSavedLicenseKey(type, key);
			}
			// When there is no saved runtime key, the caller gets a blob built from null rather
			// than a null license.
			return new Asn1Codec.LicenseBlob(null);
		}
	}
}
