using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Asn1Codec;
using nsoftware.CloudMail;
using Xunit;

namespace CloudMail.Tests
{
    /// <summary>The certificate picker, opened through the Certificate type editor; runs under Xvfb.</summary>
    public class PickerTests
    {
        private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        private static T FileDialogField<T>(FileDialog dialog, string name) => (T)typeof(FileDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);

        /// <summary>Opens the editor and drives the dialog: script runs once the picker shows; modal dialogs it opens are answered on a timer.</summary>
        private static object Edit(object value, Action<KeySelectorForm> script, string pfxPath, Queue<string> passwords, List<string> prompts)
        {
            var started = false;
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form is PasswordPromptDialog prompt && prompt.Visible)
                    {
                        prompts.Add(prompt.Controls.Find("MessageLabel", true)[0].Text);
                        var password = passwords.Count > 0 ? passwords.Dequeue() : null;
                        if (password != null) prompt.Controls.Find("PasswordText", true)[0].Text = password;
                        prompt.DialogResult = password != null ? DialogResult.OK : DialogResult.Cancel;
                        return;
                    }
                    if (form is KeySelectorForm picker)
                    {
                        var open = Field<OpenFileDialog>(picker, "OpenDialog");
                        var dialogForm = FileDialogField<Form>(open, "form");
                        if (dialogForm != null && dialogForm.Visible)
                        {
                            FileDialogField<ComboBox>(open, "fileNameComboBox").Text = pfxPath;
                            FileDialogField<Button>(open, "openSaveButton").PerformClick();
                            return;
                        }
                        if (!started && picker.Visible)
                        {
                            started = true;
                            picker.BeginInvoke(new MethodInvoker(() => script(picker)));
                        }
                    }
                }
            };
            timer.Start();
            try { return new CertificateTypeEditor().EditValue(null, null, value); }
            finally { timer.Stop(); }
        }

        [Fact]
        public void PicksACertificateFromAPfxAndAPemFile()
        {
            using (var ssl = new Openssl())
            {
                ssl.SelfSigned("ca", "/CN=Picker CA");
                ssl.Run("req -new -newkey rsa:2048 -nodes -keyout picked.key -out picked.csr -subj \"/O=Example Org/CN=Picker Test\"");
                ssl.Run("x509 -req -in picked.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 20 -out picked.pem");
                ssl.Run("pkcs12 -export -in picked.pem -inkey picked.key -certfile ca.pem -passout pass:secret -out picked.pfx");
                var prompts = new List<string>();
                var rows = new List<string[]>();
                var chosen = (Certificate)Edit(null, picker =>
                {
                    Field<TabControl>(picker, "MainTabs").SelectedTab = Field<TabPage>(picker, "PfxTab");
                    Field<Button>(picker, "PfxBrowseBtn").PerformClick();
                    var list = Field<ListView>(picker, "PfxCertList");
                    rows.AddRange(list.Items.Cast<ListViewItem>().Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
                    list.Items[1].Selected = true;
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
                    Field<Button>(picker, "OkBtn").PerformClick();
                }, ssl["picked.pfx"], new Queue<string>(new[] { "wrong", "secret" }), prompts);

                Assert.Equal(2, prompts.Count);
                Assert.Contains("password", prompts[1]);
                Func<string, string> thumbprint = pem => ssl.Run("x509 -in " + pem + " -noout -fingerprint -sha1").Split('=')[1].Trim().Replace(":", "").ToLowerInvariant();
                Assert.Equal(2, rows.Count);
                var leaf = rows.Single(row => row[3] == thumbprint("picked.pem"));
                var ca = rows.Single(row => row[3] == thumbprint("ca.pem"));
                Assert.Equal(new[] { "O=Example Org, CN=Picker Test", "CN=Picker CA" }, new[] { leaf[0], leaf[1] });
                Assert.Equal(new[] { "CN=Picker CA", "CN=Picker CA" }, new[] { ca[0], ca[1] });
                Assert.Equal(rows[1][0], chosen.Subject);
                Assert.Equal(rows[1][3], chosen.ThumbprintSHA1);
                Assert.Equal(rows[1][3], new Certificate(chosen.EncodedB).ThumbprintSHA1);
                Assert.Equal(ssl.Run("x509 -in " + (rows[1] == leaf ? "picked.pem" : "ca.pem") + " -noout -pubkey").Replace("\n", ""), chosen.PublicKey.Replace("\r\n", ""));
                Assert.Equal(DateTime.ParseExact(chosen.ExpirationDate, "dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture).ToShortDateString(), rows[1][2].Split(' ')[0]);
                Assert.Equal(CertStoreTypes.cstPFXFile, chosen.StoreType);
                Assert.Equal(rows[1] == leaf, chosen.PrivateKeyAvailable);

                string reselected = null;
                var again = (Certificate)Edit(chosen, picker =>
                {
                    reselected = Field<ListView>(picker, "PfxCertList").SelectedItems.Cast<ListViewItem>().Single().SubItems[3].Text;
                    Field<Button>(picker, "OkBtn").PerformClick();
                }, null, new Queue<string>(), prompts);
                Assert.Equal(rows[1][3], reselected);
                Assert.Equal(rows[1][3], again.ThumbprintSHA1);

                var fromPem = (Certificate)Edit(chosen, picker =>
                {
                    Field<TabControl>(picker, "MainTabs").SelectedTab = Field<TabPage>(picker, "PemTab");
                    Field<TextBox>(picker, "PemPathText").Text = ssl["picked.pem"];
                    Field<Button>(picker, "OkBtn").PerformClick();
                }, null, new Queue<string>(), prompts);
                Assert.Equal(leaf[3], fromPem.ThumbprintSHA1);
                Assert.False(fromPem.PrivateKeyAvailable);

                var changed = (Certificate)Edit(fromPem, picker =>
                {
                    Field<TextBox>(picker, "PemPathText").Text = ssl["ca.pem"];
                    Field<Button>(picker, "OkBtn").PerformClick();
                }, null, new Queue<string>(), prompts);
                Assert.Equal(ca[3], changed.ThumbprintSHA1);
            }
        }

        [Fact]
        public void AboutEditorsShowTheirAboutBox()
        {
            string shown = null;
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (box == null) return;
                shown = box.Text + " " + string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text));
                box.DialogResult = DialogResult.OK;
            };
            timer.Start();
            try { Assert.Equal("value", new AboutGmailTypeEditor().EditValue(null, null, "value")); }
            finally { timer.Stop(); }
            Assert.Contains("Gmail", shown);
        }
    }
}
