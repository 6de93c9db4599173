using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Asn1Codec
{
	/// <summary>
	/// Design-time editor behind the components' About property: editing the property opens a modal
	/// About box naming the product and its version.
	/// </summary>
	public class TypeEditorBase : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		/// <summary> Shows the About box of the product with the given code; returns the value unchanged. </summary>
		protected object EditAbout(int productCode, ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			Assembly assembly = typeof(TypeEditorBase).Assembly;
			string product = assembly.GetName().Name;
			object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
			if (attributes.Length > 0 && ((AssemblyProductAttribute)attributes[0]).Product.Length > 0)
			{
				product = ((AssemblyProductAttribute)attributes[0]).Product;
			}
			string component = ComponentName(productCode);
			if (component.Length > 0)
			{
				product += " " + component;
			}
			string version = assembly.GetName().Version.ToString();

			using (AboutForm form = new AboutForm(product, version))
			{
				IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
				if (service != null)
				{
					service.ShowDialog(form);
				}
				else
				{
					form.ShowDialog();
				}
			}
			return value;
		}

		/// <summary> Same as EditAbout. </summary>
		protected object s(int productCode, ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			return EditAbout(productCode, context, provider, value);
		}

		/// <summary> Same as EditAbout. </summary>
		protected object ShowAboutBox(int productCode, ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			return EditAbout(productCode, context, provider, value);
		}

		private static string ComponentName(int productCode)
		{
			switch (productCode)
			{
				case 16: return "Amazonses";
				case 71: return "Office365";
				case 73: return "Gmail";
				case 75: return "Oauth";
				default: return "";
			}
		}

		/// <summary> The About box: product name, version and an OK button. </summary>
		private sealed class AboutForm : Form
		{
			public AboutForm(string product, string version)
			{
				Text = "About " + product;
				FormBorderStyle = FormBorderStyle.FixedDialog;
				MaximizeBox = false;
				MinimizeBox = false;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.CenterScreen;
				ClientSize = new Size(320, 110);

				Label label = new Label();
				label.Text = product + "\r\nVersion " + version;
				label.Location = new Point(12, 12);
				label.Size = new Size(296, 50);

				Button ok = new Button();
				ok.Text = "OK";
				ok.DialogResult = DialogResult.OK;
				ok.Location = new Point(233, 75);
				ok.Size = new Size(75, 25);

				Controls.Add(label);
				Controls.Add(ok);
				AcceptButton = ok;
				CancelButton = ok;
			}
		}
	}
}
