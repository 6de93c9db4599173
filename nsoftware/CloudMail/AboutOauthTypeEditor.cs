/*
 * Design-time property editor whose EditValue passes the context, provider, value and a fixed
 * argument 75 to the inherited helper s.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Design;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Asn1Codec;

namespace nsoftware.CloudMail {
[ComVisibleAttribute(false)]
public class AboutOauthTypeEditor : Asn1Codec.TypeEditorBase {
	public override object EditValue (System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value) {
		// The result of s is returned unchanged as the edited value.
		return s(75, context, provider, value);
	}
}
}
