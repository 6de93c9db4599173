using System.ComponentModel;
using System.Drawing.Design;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// The Oauth component.
	/// </summary>
	[LicenseProvider(typeof(OauthExtraValues))]
	public class Oauth : Component
	{
		public Oauth()
		{
			LicenseManager.Validate(typeof(Oauth), this);
		}

		/// <summary>The runtime licence key that the licence provider found for this component, if any.</summary>
		[Browsable(false)]
		public string RuntimeLicense { get; set; }

		/// <summary>Shows the component's About box at design time.</summary>
		[Editor(typeof(AboutOauthTypeEditor), typeof(UITypeEditor))]
		public string About
		{
			get { return ""; }
			set { }
		}
	}
}
