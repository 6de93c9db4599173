using System.ComponentModel;
using System.Drawing.Design;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// The Office365 component. The first commit holds its licence provider, its About editor, its event arguments
	/// and its OL* data classes, but no engine, so the class holds only what those files use.
	/// </summary>
	[LicenseProvider(typeof(Office365ExtraValues))]
	public class Office365 : Component
	{
		public Office365()
		{
			LicenseManager.Validate(typeof(Office365), this);
		}

		/// <summary>The runtime licence key that the licence provider found for this component, if any.</summary>
		[Browsable(false)]
		public string RuntimeLicense { get; set; }

		/// <summary>Shows the component's About box at design time.</summary>
		[Editor(typeof(AboutOffice365TypeEditor), typeof(UITypeEditor))]
		public string About
		{
			get { return ""; }
			set { }
		}
	}
}
