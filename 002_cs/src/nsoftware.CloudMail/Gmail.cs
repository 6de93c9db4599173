using System.ComponentModel;
using System.Drawing.Design;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// The Gmail component.
	/// </summary>
	[LicenseProvider(typeof(GmailExtraValues))]
	public class Gmail : Component
	{
		public Gmail()
		{
			LicenseManager.Validate(typeof(Gmail), this);
		}

		/// <summary>The runtime licence key that the licence provider found for this component, if any.</summary>
		[Browsable(false)]
		public string RuntimeLicense { get; set; }

		/// <summary>Shows the component's About box at design time.</summary>
		[Editor(typeof(AboutGmailTypeEditor), typeof(UITypeEditor))]
		public string About
		{
			get { return ""; }
			set { }
		}
	}
}
