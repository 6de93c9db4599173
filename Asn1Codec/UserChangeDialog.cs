using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace Asn1Codec
{
	/// <summary>
	/// Modal dialog asking for the name and password of the user account whose certificate stores are listed.
	/// </summary>
	internal class UserChangeDialog : Form
	{
		protected Label UserNameLabel;
		protected TextBox UserNameText;
		protected Label PasswordLabel;
		protected TextBox PasswordText;
		protected Button OkBtn;
		protected Button CancelBtn;

		public UserChangeDialog()
		{
			UserNameLabel = new Label();
			UserNameText = new TextBox();
			PasswordLabel = new Label();
			PasswordText = new TextBox();
			OkBtn = new Button();
			CancelBtn = new Button();
			UserNameLabel.Location = new Point(12, 15);
			UserNameLabel.Size = new Size(80, 16);
			UserNameLabel.Name = "UserNameLabel";
			UserNameLabel.Text = "&User Name:";
			UserNameText.Location = new Point(98, 12);
			UserNameText.Size = new Size(210, 20);
			UserNameText.Name = "UserNameText";
			PasswordLabel.Location = new Point(12, 41);
			PasswordLabel.Size = new Size(80, 16);
			PasswordLabel.Name = "PasswordLabel";
			PasswordLabel.Text = "&Password:";
			PasswordText.Location = new Point(98, 38);
			PasswordText.Size = new Size(210, 20);
			PasswordText.Name = "PasswordText";
			PasswordText.UseSystemPasswordChar = true;
			OkBtn.Location = new Point(152, 70);
			OkBtn.Size = new Size(75, 23);
			OkBtn.Name = "OkBtn";
			OkBtn.Text = "&OK";
			OkBtn.DialogResult = DialogResult.OK;
			CancelBtn.Location = new Point(233, 70);
			CancelBtn.Size = new Size(75, 23);
			CancelBtn.Name = "CancelBtn";
			CancelBtn.Text = "&Cancel";
			CancelBtn.DialogResult = DialogResult.Cancel;
			Controls.AddRange(new Control[] { UserNameLabel, UserNameText, PasswordLabel, PasswordText, OkBtn, CancelBtn });
			AcceptButton = OkBtn;
			CancelButton = CancelBtn;
			ClientSize = new Size(320, 105);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Name = "UserChangeDialog";
			Text = "Change User";
		}

		/// <summary> Takes the texts of the dialog and its controls ("Name.Text" entries) from the given resources, if any. </summary>
		public void SetResources(ResourceManager resources)
		{
			if (resources == null)
				return;
			string text = resources.GetString(Name + ".Text");
			if (text != null)
				Text = text;
			foreach (Control control in Controls)
			{
				text = resources.GetString(control.Name + ".Text");
				if (text != null)
					control.Text = text;
			}
		}

		/// <summary> The user name entered (user, DOMAIN\user or user@domain). </summary>
		public string GetUserName()
		{
			return UserNameText.Text;
		}

		/// <summary> The password entered. </summary>
		public string GetPassword()
		{
			return PasswordText.Text;
		}
	}
}
