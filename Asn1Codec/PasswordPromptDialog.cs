using System.Drawing;
using System.Windows.Forms;

namespace Asn1Codec
{
	/// <summary>
	/// Modal dialog asking for the password of a PFX file that could not be opened with the password given.
	/// </summary>
	internal class PasswordPromptDialog : Form
	{
		protected Label MessageLabel;
		protected TextBox PasswordText;
		protected Button OkBtn;
		protected Button CancelBtn;

		public PasswordPromptDialog()
		{
			MessageLabel = new Label();
			PasswordText = new TextBox();
			OkBtn = new Button();
			CancelBtn = new Button();
			MessageLabel.Location = new Point(12, 12);
			MessageLabel.Size = new Size(296, 30);
			MessageLabel.Name = "MessageLabel";
			MessageLabel.Text = "The file could not be opened: the password is missing or incorrect. Enter the password:";
			PasswordText.Location = new Point(12, 48);
			PasswordText.Size = new Size(296, 20);
			PasswordText.Name = "PasswordText";
			PasswordText.UseSystemPasswordChar = true;
			OkBtn.Location = new Point(152, 80);
			OkBtn.Size = new Size(75, 23);
			OkBtn.Name = "OkBtn";
			OkBtn.Text = "&OK";
			OkBtn.DialogResult = DialogResult.OK;
			CancelBtn.Location = new Point(233, 80);
			CancelBtn.Size = new Size(75, 23);
			CancelBtn.Name = "CancelBtn";
			CancelBtn.Text = "&Cancel";
			CancelBtn.DialogResult = DialogResult.Cancel;
			Controls.AddRange(new Control[] { MessageLabel, PasswordText, OkBtn, CancelBtn });
			AcceptButton = OkBtn;
			CancelButton = CancelBtn;
			ClientSize = new Size(320, 115);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Name = "PasswordPromptDialog";
			Text = "Enter Password";
		}

		/// <summary> The password entered. </summary>
		public string GetPassword()
		{
			return PasswordText.Text;
		}
	}
}
