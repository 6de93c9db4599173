/*
 * A license provider for Gmail plus a design-time editor that shows the about box for product code
 * 73. At runtime GetLicense returns a blob built from a saved key and copies that key into the
 * Gmail instance's RuntimeLicense. Otherwise it asks LicenseHelper for a key, saves any key it
 * finds into the context, and returns an empty blob.
 */
using System;
using System.ComponentModel;
using System.Text;
using Asn1Codec;

namespace nsoftware.CloudMail {
	internal sealed class GmailExtraValues : LicenseProvider {
	  public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
		LicenseBlob lic = null;
		String licenseKey;
		Gmail c;
		if (context == null) return null;
		if (context.UsageMode == LicenseUsageMode.Runtime) {
		    licenseKey = null;
		    try {
		    licenseKey = context.GetSavedLicenseKey(type, null);
		    } catch (System.Security.SecurityException) {
		    }
		    if (licenseKey != null) {
			// The key gets a trailing NUL before it is turned into bytes with the system default
			// encoding.
			lic = new LicenseBlob(System.Text.Encoding.Default.GetBytes(licenseKey + "\0"));
			// The instance must be a Gmail, or the cast throws InvalidCastException.
			c = (Gmail) instance;
			c.RuntimeLicense = licenseKey;
		    }
		    if (lic != null) return lic;
		}
		if (lic == null) {
		    licenseKey = null;
		    int n = 0;
		    try {
			// Any failure in the lookup is swallowed; licenseKey stays null, so nothing is saved.
			licenseKey = LicenseHelper.GetLicenseKey(73, type, ref n);
		    } catch (Exception) {
		    }
		    if (licenseKey != null) context.SetSavedLicenseKey(type, licenseKey);
		}
		return new LicenseBlob(null);
	  }
    	}
	[System.Runtime.InteropServices.ComVisible(false)]
	public class AboutGmailTypeEditor : TypeEditorBase {
		public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value) {
			return base.EditAbout(73, context, provider, value);
		}
	}
}
