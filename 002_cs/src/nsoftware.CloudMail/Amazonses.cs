using System.ComponentModel;
using System.Drawing.Design;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// The Amazonses component.
	/// </summary>
	[LicenseProvider(typeof(AmazonsesExtraValues))]
	public class Amazonses : Component
	{
		public Amazonses()
		{
			LicenseManager.Validate(typeof(Amazonses), this);
		}

		/// <summary>The runtime licence key that the licence provider found for this component, if any.</summary>
		[Browsable(false)]
		public string RuntimeLicense { get; set; }

		/// <summary>Shows the component's About box at design time.</summary>
		[Editor(typeof(AboutAmazonsesTypeEditor), typeof(UITypeEditor))]
		public string About
		{
			get { return ""; }
			set { }
		}
	}
}
