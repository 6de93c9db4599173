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
                ssl.SelfSigned("picked", "/O=Example Org/CN=Picker Test");
                ssl.Run("pkcs12 -export -in picked.pem -inkey picked.key -passout pass:secret -out picked.pfx");
                var prompts = new List<string>();
                var rows = new List<string[]>();
                var chosen = (Certificate)Edit(null, picker =>
                {
                    Field<TabControl>(picker, "MainTabs").SelectedTab = Field<TabPage>(picker, "PfxTab");
                    Field<Button>(picker, "PfxBrowseBtn").PerformClick();
                    var list = Field<ListView>(picker, "PfxCertList");
                    rows.AddRange(list.Items.Cast<ListViewItem>().Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
                    list.Items[0].Selected = true;
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
                    Field<Button>(picker, "OkBtn").PerformClick();
                }, ssl["picked.pfx"], new Queue<string>(new[] { "wrong", "secret" }), prompts);

                Assert.Equal(2, prompts.Count);
                Assert.Contains("password", prompts[1]);
                var thumbprint = ssl.Run("x509 -in picked.pem -noout -fingerprint -sha1").Split('=')[1].Trim().Replace(":", "").ToLowerInvariant();
                var row = Assert.Single(rows);
                Assert.Equal(new[] { "O=Example Org, CN=Picker Test", "O=Example Org, CN=Picker Test", DateTime.ParseExact(chosen.ExpirationDate, "dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture).ToShortDateString(), thumbprint },
                    new[] { row[0], row[1], row[2].Split(' ')[0], row[3] });
                Assert.Equal("O=Example Org, CN=Picker Test", chosen.Subject);
                Assert.Equal(CertStoreTypes.cstPFXFile, chosen.StoreType);
                Assert.True(chosen.PrivateKeyAvailable);

                var fromPem = (Certificate)Edit(chosen, picker =>
                {
                    Field<TabControl>(picker, "MainTabs").SelectedTab = Field<TabPage>(picker, "PemTab");
                    Field<TextBox>(picker, "PemPathText").Text = ssl["picked.pem"];
                    Field<Button>(picker, "OkBtn").PerformClick();
                }, null, new Queue<string>(), prompts);
                Assert.Equal(chosen.ThumbprintSHA1, fromPem.ThumbprintSHA1);
                Assert.False(fromPem.PrivateKeyAvailable);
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
