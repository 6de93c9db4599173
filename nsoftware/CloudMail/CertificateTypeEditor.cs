using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using Asn1Codec;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// Design-time editor of a Certificate value: opens the certificate picker (KeySelectorForm) on the current
	/// certificate and returns the one chosen, or the value unchanged when the picker is cancelled.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class CertificateTypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			using (KeySelectorForm form = new KeySelectorForm())
			{
				Certificate current = value as Certificate;
				if (current != null)
				{
					form.ReloadCertificate(current.Unwrap());
				}
				if (form.ShowDialog() == DialogResult.OK && form.GetCurrentEntry() != null)
				{
					return new Certificate(form.GetCurrentEntry());
				}
			}
			return value;
		}
	}
}
