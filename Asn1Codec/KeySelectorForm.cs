/*
 * Implements a modal dialog that lets the user pick a certificate or key from the current-user or
 * local-machine certificate stores, a PFX file, PEM or PPK key files, public key or certificate
 * files, or SSH public keys. Each tab keeps its chosen CertificateRecord in its Tag, and
 * UpdateButtons copies the selected tab's Tag into currentEntry, which the caller reads through
 * GetCurrentEntry after OK. Store and certificate listing goes through a CertificateManager built
 * with this form as its callback target: the IDataEvents methods NoOpString and CacheName append
 * to storeNames and certRecords, and LoadStores and LoadCertificates read those lists after each
 * listing call and then clear them. ReloadCertificate reverses the flow by switching to the tab
 * that matches a record's store type and restoring its path, password or list selection.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Asn1Codec
{
	internal class KeySelectorForm : Form, IDataEvents
	{
		protected CheckBox ShowPasswordCheck;
		protected Label InstructionsLabel;
		protected Button CancelBtn;
		protected Button OkBtn;
		protected Button ClearBtn;
		protected TabControl MainTabs;
		protected TabPage SystemStoreTab;
		protected TabPage UserStoreTab;
		protected TabPage PfxTab;
		protected TabPage PemTab;
		protected TabPage PpkTab;
		protected TabPage PublicKeyTab;
		protected TabPage SshTab;
		protected TabPage KeyFileTab;
		protected GroupBox SystemStoreGroup;
		protected GroupBox SystemCertsGroup;
		protected ComboBox SystemStoreCombo;
		protected ListView SystemCertList;
		protected ColumnHeader SystemIssuedToCol;
		protected ColumnHeader SystemIssuedByCol;
		protected ColumnHeader SystemExpiryCol;
		protected ColumnHeader SystemThumbprintCol;
		protected GroupBox UserCertsGroup;
		protected ListView UserCertList;
		protected ColumnHeader UserIssuedToCol;
		protected ColumnHeader UserIssuedByCol;
		protected ColumnHeader UserExpiryCol;
		protected ColumnHeader UserThumbprintCol;
		protected GroupBox UserStoreGroup;
		protected ComboBox UserStoreCombo;
		protected GroupBox UserAccountGroup;
		protected GroupBox PfxCertsGroup;
		protected ListView PfxCertList;
		protected ColumnHeader PfxIssuedToCol;
		protected ColumnHeader PfxIssuedByCol;
		protected ColumnHeader PfxExpiryCol;
		protected ColumnHeader PfxThumbprintCol;
		protected GroupBox PfxFileGroup;
		protected Button PfxBrowseBtn;
		protected GroupBox PemKeyGroup;
		protected TextBox PemKeyText;
		protected GroupBox PpkKeyGroup;
		protected TextBox PpkKeyText;
		protected TextBox PfxPathText;
		protected GroupBox PublicKeyDataGroup;
		protected TextBox PublicKeyDataText;
		protected GroupBox PublicKeyGroup;
		protected Button PublicKeyOpenBtn;
		protected Button PublicKeyBrowseBtn;
		protected TextBox PublicKeyPathText;
		protected OpenFileDialog OpenDialog;
		protected Label CurrentUserLabel;
		protected Button ChangeUserBtn;
		protected Label PfxPasswordLabel;
		protected TextBox PfxPasswordText;
		protected Label PfxFileLabel;
		protected GroupBox PemFileGroup;
		protected Label PemPasswordLabel;
		protected TextBox PemPasswordText;
		protected Label PemFileLabel;
		protected Button PemOpenBtn;
		protected TextBox PemPathText;
		protected Button PemBrowseBtn;
		protected GroupBox PpkFileGroup;
		protected Label PpkPasswordLabel;
		protected TextBox PpkPasswordText;
		protected Label PpkFileLabel;
		protected Button PpkOpenBtn;
		protected TextBox PpkPathText;
		protected Button PpkBrowseBtn;
		protected GroupBox SshKeyDataGroup;
		protected TextBox SshKeyDataText;
		protected GroupBox SshKeyGroup;
		protected Button SshOpenBtn;
		protected Button SshBrowseBtn;
		protected TextBox SshPathText;
		protected GroupBox KeyFileGroup;
		protected Label KeyFilePasswordLabel;
		protected TextBox KeyFilePasswordText;
		protected Label KeyFileLabel;
		protected Button KeyFileOpenBtn;
		protected TextBox KeyFilePathText;
		protected Button KeyFileBrowseBtn;
		protected GroupBox KeyDataGroup;
		protected Label KeyFormatLabel;
		protected TextBox KeyFormatText;
		protected TextBox KeyDataText;
		private System.Resources.ResourceManager resources;

		private static IFormatProvider InvariantFormat = CultureInfo.InvariantCulture;

		/// <summary>
		/// The record returned by GetCurrentEntry; UpdateButtons sets it from the selected tab's
		/// Tag, so it is null whenever that tab has nothing chosen.
		/// </summary>
		private CertificateRecord currentEntry = null;
		private CertificateManager certManager = null;
		private UserAccountManager userManager = null;
		/// <summary>
		/// Filled only by CacheName; LoadCertificates clears it before and after calling
		/// ListCertificates.
		/// </summary>
		private ArrayList certRecords = new ArrayList();
		/// <summary>
		/// Filled only by NoOpString; LoadStores clears it before and after listing stores into a
		/// combo box.
		/// </summary>
		private ArrayList storeNames = new ArrayList();
		/// <summary>
		/// When true, CacheName keeps only certificates that have a private key, and the
		/// constructor drops the public key and SSH tabs.
		/// </summary>
		private bool privateKeyOnly = false;

		private static string FormatDate(string value)
		{
			// Throws FormatException for text not in this exact form; for example "05-Mar-2030
			// 14:00:00" becomes the short date of the current culture. LoadCertificates catches
			// the exception and skips that row.
			return DateTime.ParseExact(value, "dd-MMM-yyyy HH:mm:ss", InvariantFormat).ToShortDateString();
		}

		public KeySelectorForm() : this(false)
		{
		}

		public KeySelectorForm(bool privateKeyOnly)
		{
			this.privateKeyOnly = privateKeyOnly;
			InitializeComponent();
			certManager = new CertificateManager(this, this);
			userManager = new UserAccountManager();
			// The key file tab is always removed here, so its branches elsewhere run only if a
			// caller adds the tab back.
			MainTabs.TabPages.Remove(KeyFileTab);
			if (this.privateKeyOnly)
			{
				this.Name = "PrivateKeySelectorForm";
				this.Text = "Select a Private Key";
				MainTabs.TabPages.Remove(PublicKeyTab);
				MainTabs.TabPages.Remove(SshTab);
			}
			MainTabs.SelectedTab = UserStoreTab;
			// Called directly so that the user store list and the button state are loaded before
			// the dialog is shown.
			MainTabs_SelectedIndexChanged(null, null);
		}

		/// <summary>
		/// Creates the controls, nests them into tabs and group boxes, and wires their events; OK
		/// and Clear start disabled until UpdateButtons finds a record or an existing file.
		/// </summary>
		private void InitializeComponent()
		{
			CancelBtn = new Button();
			OkBtn = new Button();
			ClearBtn = new Button();
			OpenDialog = new OpenFileDialog();
			MainTabs = new TabControl();
			SystemStoreTab = new TabPage();
			SystemCertsGroup = new GroupBox();
			SystemCertList = new ListView();
			SystemIssuedToCol = new ColumnHeader();
			SystemIssuedByCol = new ColumnHeader();
			SystemExpiryCol = new ColumnHeader();
			SystemThumbprintCol = new ColumnHeader();
			SystemStoreGroup = new GroupBox();
			SystemStoreCombo = new ComboBox();
			UserStoreTab = new TabPage();
			UserAccountGroup = new GroupBox();
			CurrentUserLabel = new Label();
			ChangeUserBtn = new Button();
			UserCertsGroup = new GroupBox();
			UserCertList = new ListView();
			UserIssuedToCol = new ColumnHeader();
			UserIssuedByCol = new ColumnHeader();
			UserExpiryCol = new ColumnHeader();
			UserThumbprintCol = new ColumnHeader();
			UserStoreGroup = new GroupBox();
			UserStoreCombo = new ComboBox();
			PfxTab = new TabPage();
			PfxCertsGroup = new GroupBox();
			PfxCertList = new ListView();
			PfxIssuedToCol = new ColumnHeader();
			PfxIssuedByCol = new ColumnHeader();
			PfxExpiryCol = new ColumnHeader();
			PfxThumbprintCol = new ColumnHeader();
			PfxFileGroup = new GroupBox();
			ShowPasswordCheck = new CheckBox();
			PfxPasswordLabel = new Label();
			PfxPathText = new TextBox();
			PfxPasswordText = new TextBox();
			PfxBrowseBtn = new Button();
			PfxFileLabel = new Label();
			PemTab = new TabPage();
			PemFileGroup = new GroupBox();
			PemPasswordLabel = new Label();
			PemPasswordText = new TextBox();
			PemFileLabel = new Label();
			PemOpenBtn = new Button();
			PemPathText = new TextBox();
			PemBrowseBtn = new Button();
			PemKeyGroup = new GroupBox();
			PemKeyText = new TextBox();
			PpkTab = new TabPage();
			PpkFileGroup = new GroupBox();
			PpkPasswordLabel = new Label();
			PpkPasswordText = new TextBox();
			PpkFileLabel = new Label();
			PpkOpenBtn = new Button();
			PpkPathText = new TextBox();
			PpkBrowseBtn = new Button();
			PpkKeyGroup = new GroupBox();
			PpkKeyText = new TextBox();
			PublicKeyTab = new TabPage();
			PublicKeyDataGroup = new GroupBox();
			PublicKeyDataText = new TextBox();
			PublicKeyGroup = new GroupBox();
			PublicKeyOpenBtn = new Button();
			PublicKeyPathText = new TextBox();
			PublicKeyBrowseBtn = new Button();
			SshTab = new TabPage();
			SshKeyGroup = new GroupBox();
			SshOpenBtn = new Button();
			SshPathText = new TextBox();
			SshBrowseBtn = new Button();
			SshKeyDataGroup = new GroupBox();
			SshKeyDataText = new TextBox();
			KeyFileTab = new TabPage();
			KeyFileGroup = new GroupBox();
			KeyFilePasswordLabel = new Label();
			KeyFilePasswordText = new TextBox();
			KeyFileLabel = new Label();
			KeyFileOpenBtn = new Button();
			KeyFilePathText = new TextBox();
			KeyFileBrowseBtn = new Button();
			KeyDataGroup = new GroupBox();
			KeyFormatLabel = new Label();
			KeyFormatText = new TextBox();
			KeyDataText = new TextBox();
			InstructionsLabel = new Label();
			MainTabs.SuspendLayout();
			SystemStoreTab.SuspendLayout();
			SystemCertsGroup.SuspendLayout();
			SystemStoreGroup.SuspendLayout();
			UserStoreTab.SuspendLayout();
			UserAccountGroup.SuspendLayout();
			UserCertsGroup.SuspendLayout();
			UserStoreGroup.SuspendLayout();
			PfxTab.SuspendLayout();
			PfxCertsGroup.SuspendLayout();
			PfxFileGroup.SuspendLayout();
			PemTab.SuspendLayout();
			PemFileGroup.SuspendLayout();
			PemKeyGroup.SuspendLayout();
			PpkTab.SuspendLayout();
			PpkFileGroup.SuspendLayout();
			PpkKeyGroup.SuspendLayout();
			PublicKeyTab.SuspendLayout();
			PublicKeyDataGroup.SuspendLayout();
			PublicKeyGroup.SuspendLayout();
			SshTab.SuspendLayout();
			SshKeyGroup.SuspendLayout();
			SshKeyDataGroup.SuspendLayout();
			KeyFileTab.SuspendLayout();
			KeyFileGroup.SuspendLayout();
			KeyDataGroup.SuspendLayout();
			this.SuspendLayout();
			//
			// CancelBtn
			//
			CancelBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			CancelBtn.DialogResult = DialogResult.Cancel;
			CancelBtn.Location = new Point(525, 334);
			CancelBtn.Name = "CancelBtn";
			CancelBtn.Size = new Size(75, 23);
			CancelBtn.TabIndex = 6;
			CancelBtn.Text = "&Cancel";
			//
			// OkBtn
			//
			OkBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			OkBtn.DialogResult = DialogResult.OK;
			OkBtn.Enabled = false;
			OkBtn.Location = new Point(444, 334);
			OkBtn.Name = "OkBtn";
			OkBtn.Size = new Size(75, 23);
			OkBtn.TabIndex = 5;
			OkBtn.Text = "&OK";
			OkBtn.Click += new EventHandler(OkBtn_Click);
			//
			// ClearBtn
			//
			ClearBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			ClearBtn.Enabled = false;
			ClearBtn.Location = new Point(12, 334);
			ClearBtn.Name = "ClearBtn";
			ClearBtn.Size = new Size(75, 23);
			ClearBtn.TabIndex = 6;
			ClearBtn.Text = "Clea&r";
			ClearBtn.Click += new EventHandler(ClearBtn_Click);
			//
			// MainTabs
			//
			MainTabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			MainTabs.Controls.Add(SystemStoreTab);
			MainTabs.Controls.Add(UserStoreTab);
			MainTabs.Controls.Add(PfxTab);
			MainTabs.Controls.Add(PemTab);
			MainTabs.Controls.Add(PpkTab);
			MainTabs.Controls.Add(PublicKeyTab);
			MainTabs.Controls.Add(SshTab);
			MainTabs.Controls.Add(KeyFileTab);
			MainTabs.Location = new Point(12, 12);
			MainTabs.Name = "MainTabs";
			MainTabs.SelectedIndex = 0;
			MainTabs.Size = new Size(588, 316);
			MainTabs.TabIndex = 7;
			MainTabs.SelectedIndexChanged += new EventHandler(MainTabs_SelectedIndexChanged);
			//
			// SystemStoreTab
			//
			SystemStoreTab.Controls.Add(SystemCertsGroup);
			SystemStoreTab.Controls.Add(SystemStoreGroup);
			SystemStoreTab.Location = new Point(4, 22);
			SystemStoreTab.Name = "SystemStoreTab";
			SystemStoreTab.Size = new Size(580, 290);
			SystemStoreTab.TabIndex = 0;
			SystemStoreTab.Text = "System Store";
			//
			// SystemCertsGroup
			//
			SystemCertsGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			SystemCertsGroup.Controls.Add(SystemCertList);
			SystemCertsGroup.Location = new Point(3, 55);
			SystemCertsGroup.Name = "SystemCertsGroup";
			SystemCertsGroup.Size = new Size(574, 232);
			SystemCertsGroup.TabIndex = 1;
			SystemCertsGroup.TabStop = false;
			SystemCertsGroup.Text = "Certificates";
			//
			// SystemCertList
			//
			SystemCertList.AllowColumnReorder = true;
			SystemCertList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			SystemCertList.Columns.AddRange(new ColumnHeader[] {
				SystemIssuedToCol,
				SystemIssuedByCol,
				SystemExpiryCol,
				SystemThumbprintCol });
			SystemCertList.FullRowSelect = true;
			SystemCertList.HideSelection = false;
			SystemCertList.Location = new Point(6, 19);
			SystemCertList.MultiSelect = false;
			SystemCertList.Name = "SystemCertList";
			SystemCertList.Size = new Size(562, 207);
			SystemCertList.TabIndex = 0;
			SystemCertList.UseCompatibleStateImageBehavior = false;
			SystemCertList.View = View.Details;
			SystemCertList.Click += new EventHandler(CertList_Click);
			SystemIssuedToCol.Text = "Issued To";
			SystemIssuedToCol.Width = 178;
			SystemIssuedByCol.Text = "Issued By";
			SystemIssuedByCol.Width = 178;
			SystemExpiryCol.Text = "Expiration Date";
			SystemExpiryCol.Width = 85;
			SystemThumbprintCol.Text = "Thumbprint";
			SystemThumbprintCol.Width = 120;
			//
			// SystemStoreGroup
			//
			SystemStoreGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			SystemStoreGroup.Controls.Add(SystemStoreCombo);
			SystemStoreGroup.Location = new Point(3, 3);
			SystemStoreGroup.Name = "SystemStoreGroup";
			SystemStoreGroup.Size = new Size(574, 46);
			SystemStoreGroup.TabIndex = 0;
			SystemStoreGroup.TabStop = false;
			SystemStoreGroup.Text = "Store";
			//
			// SystemStoreCombo
			//
			SystemStoreCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			SystemStoreCombo.Location = new Point(6, 19);
			SystemStoreCombo.Name = "SystemStoreCombo";
			SystemStoreCombo.Size = new Size(562, 21);
			SystemStoreCombo.TabIndex = 0;
			SystemStoreCombo.SelectedIndexChanged += new EventHandler(SystemStoreCombo_SelectedIndexChanged);
			//
			// UserStoreTab
			//
			UserStoreTab.Controls.Add(UserAccountGroup);
			UserStoreTab.Controls.Add(UserCertsGroup);
			UserStoreTab.Controls.Add(UserStoreGroup);
			UserStoreTab.Location = new Point(4, 22);
			UserStoreTab.Name = "UserStoreTab";
			UserStoreTab.Size = new Size(580, 290);
			UserStoreTab.TabIndex = 1;
			UserStoreTab.Text = "User Store";
			//
			// UserAccountGroup
			//
			UserAccountGroup.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			UserAccountGroup.Controls.Add(CurrentUserLabel);
			UserAccountGroup.Controls.Add(ChangeUserBtn);
			UserAccountGroup.Location = new Point(329, 3);
			UserAccountGroup.Name = "UserAccountGroup";
			UserAccountGroup.Size = new Size(248, 46);
			UserAccountGroup.TabIndex = 1;
			UserAccountGroup.TabStop = false;
			UserAccountGroup.Text = "User Account";
			//
			// CurrentUserLabel
			//
			CurrentUserLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			CurrentUserLabel.Location = new Point(6, 22);
			CurrentUserLabel.Name = "CurrentUserLabel";
			CurrentUserLabel.Size = new Size(155, 18);
			CurrentUserLabel.TabIndex = 0;
			CurrentUserLabel.Text = "Current User";
			//
			// ChangeUserBtn
			//
			ChangeUserBtn.Location = new Point(167, 17);
			ChangeUserBtn.Name = "ChangeUserBtn";
			ChangeUserBtn.Size = new Size(75, 23);
			ChangeUserBtn.TabIndex = 1;
			ChangeUserBtn.Text = "Change...";
			ChangeUserBtn.Click += new EventHandler(ChangeUserBtn_Click);
			//
			// UserCertsGroup
			//
			UserCertsGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			UserCertsGroup.Controls.Add(UserCertList);
			UserCertsGroup.Location = new Point(3, 55);
			UserCertsGroup.Name = "UserCertsGroup";
			UserCertsGroup.Size = new Size(574, 232);
			UserCertsGroup.TabIndex = 2;
			UserCertsGroup.TabStop = false;
			UserCertsGroup.Text = "Certificates";
			//
			// UserCertList
			//
			UserCertList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			UserCertList.Columns.AddRange(new ColumnHeader[] {
				UserIssuedToCol,
				UserIssuedByCol,
				UserExpiryCol,
				UserThumbprintCol });
			UserCertList.FullRowSelect = true;
			UserCertList.HideSelection = false;
			UserCertList.Location = new Point(6, 19);
			UserCertList.MultiSelect = false;
			UserCertList.Name = "UserCertList";
			UserCertList.Size = new Size(562, 207);
			UserCertList.TabIndex = 0;
			UserCertList.UseCompatibleStateImageBehavior = false;
			UserCertList.View = View.Details;
			UserCertList.Click += new EventHandler(CertList_Click);
			UserIssuedToCol.Text = "Issued To";
			UserIssuedToCol.Width = 178;
			UserIssuedByCol.Text = "Issued By";
			UserIssuedByCol.Width = 178;
			UserExpiryCol.Text = "Expiration Date";
			UserExpiryCol.Width = 85;
			UserThumbprintCol.Text = "Thumbprint";
			UserThumbprintCol.Width = 120;
			//
			// UserStoreGroup
			//
			UserStoreGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			UserStoreGroup.Controls.Add(UserStoreCombo);
			UserStoreGroup.Location = new Point(3, 3);
			UserStoreGroup.Name = "UserStoreGroup";
			UserStoreGroup.Size = new Size(320, 46);
			UserStoreGroup.TabIndex = 0;
			UserStoreGroup.TabStop = false;
			UserStoreGroup.Text = "Store";
			//
			// UserStoreCombo
			//
			UserStoreCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			UserStoreCombo.Location = new Point(6, 19);
			UserStoreCombo.Name = "UserStoreCombo";
			UserStoreCombo.Size = new Size(308, 21);
			UserStoreCombo.TabIndex = 0;
			UserStoreCombo.SelectedIndexChanged += new EventHandler(UserStoreCombo_SelectedIndexChanged);
			//
			// PfxTab
			//
			PfxTab.Controls.Add(PfxCertsGroup);
			PfxTab.Controls.Add(PfxFileGroup);
			PfxTab.Location = new Point(4, 22);
			PfxTab.Name = "PfxTab";
			PfxTab.Size = new Size(580, 290);
			PfxTab.TabIndex = 2;
			PfxTab.Text = "PFX File";
			//
			// PfxCertsGroup
			//
			PfxCertsGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			PfxCertsGroup.Controls.Add(PfxCertList);
			PfxCertsGroup.Location = new Point(3, 83);
			PfxCertsGroup.Name = "PfxCertsGroup";
			PfxCertsGroup.Size = new Size(574, 204);
			PfxCertsGroup.TabIndex = 1;
			PfxCertsGroup.TabStop = false;
			PfxCertsGroup.Text = "Certificates";
			//
			// PfxCertList
			//
			PfxCertList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			PfxCertList.Columns.AddRange(new ColumnHeader[] {
				PfxIssuedToCol,
				PfxIssuedByCol,
				PfxExpiryCol,
				PfxThumbprintCol });
			PfxCertList.FullRowSelect = true;
			PfxCertList.HideSelection = false;
			PfxCertList.Location = new Point(6, 19);
			PfxCertList.MultiSelect = false;
			PfxCertList.Name = "PfxCertList";
			PfxCertList.Size = new Size(562, 179);
			PfxCertList.TabIndex = 0;
			PfxCertList.UseCompatibleStateImageBehavior = false;
			PfxCertList.View = View.Details;
			PfxCertList.Click += new EventHandler(CertList_Click);
			PfxIssuedToCol.Text = "Issued To";
			PfxIssuedToCol.Width = 178;
			PfxIssuedByCol.Text = "Issued By";
			PfxIssuedByCol.Width = 178;
			PfxExpiryCol.Text = "Expiration Date";
			PfxExpiryCol.Width = 85;
			PfxThumbprintCol.Text = "Thumbprint";
			PfxThumbprintCol.Width = 120;
			//
			// PfxFileGroup
			//
			PfxFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			PfxFileGroup.Controls.Add(ShowPasswordCheck);
			PfxFileGroup.Controls.Add(PfxPasswordLabel);
			PfxFileGroup.Controls.Add(PfxPathText);
			PfxFileGroup.Controls.Add(PfxPasswordText);
			PfxFileGroup.Controls.Add(PfxBrowseBtn);
			PfxFileGroup.Controls.Add(PfxFileLabel);
			PfxFileGroup.Location = new Point(3, 3);
			PfxFileGroup.Name = "PfxFileGroup";
			PfxFileGroup.Size = new Size(574, 74);
			PfxFileGroup.TabIndex = 0;
			PfxFileGroup.TabStop = false;
			PfxFileGroup.Text = "PFX File";
			//
			// ShowPasswordCheck
			//
			ShowPasswordCheck.AutoSize = true;
			ShowPasswordCheck.Location = new Point(466, 49);
			ShowPasswordCheck.Name = "ShowPasswordCheck";
			ShowPasswordCheck.Size = new Size(102, 17);
			ShowPasswordCheck.TabIndex = 5;
			ShowPasswordCheck.Text = "S&how Password";
			ShowPasswordCheck.UseVisualStyleBackColor = true;
			ShowPasswordCheck.CheckedChanged += new EventHandler(ShowPasswordCheck_CheckedChanged);
			//
			// PfxPasswordLabel
			//
			PfxPasswordLabel.Location = new Point(6, 50);
			PfxPasswordLabel.Name = "PfxPasswordLabel";
			PfxPasswordLabel.Size = new Size(120, 13);
			PfxPasswordLabel.TabIndex = 3;
			PfxPasswordLabel.Text = "&Password (Optional):";
			//
			// PfxPathText
			//
			PfxPathText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			PfxPathText.Location = new Point(132, 18);
			PfxPathText.Name = "PfxPathText";
			PfxPathText.Size = new Size(328, 20);
			PfxPathText.TabIndex = 1;
			PfxPathText.TextChanged += new EventHandler(PfxPathText_TextChanged);
			//
			// PfxPasswordText
			//
			PfxPasswordText.Location = new Point(132, 47);
			PfxPasswordText.Name = "PfxPasswordText";
			PfxPasswordText.Size = new Size(328, 20);
			PfxPasswordText.TabIndex = 4;
			PfxPasswordText.UseSystemPasswordChar = true;
			//
			// PfxBrowseBtn
			//
			PfxBrowseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			PfxBrowseBtn.Location = new Point(466, 16);
			PfxBrowseBtn.Name = "PfxBrowseBtn";
			PfxBrowseBtn.Size = new Size(75, 23);
			PfxBrowseBtn.TabIndex = 2;
			PfxBrowseBtn.Text = "&Browse...";
			PfxBrowseBtn.Click += new EventHandler(BrowseBtn_Click);
			//
			// PfxFileLabel
			//
			PfxFileLabel.Location = new Point(6, 21);
			PfxFileLabel.Name = "PfxFileLabel";
			PfxFileLabel.Size = new Size(120, 13);
			PfxFileLabel.TabIndex = 0;
			PfxFileLabel.Text = "PFX &File Location:";
			//
			// PemTab
			//
			PemTab.Controls.Add(PemFileGroup);
			PemTab.Controls.Add(PemKeyGroup);
			PemTab.Location = new Point(4, 22);
			PemTab.Name = "PemTab";
			PemTab.Size = new Size(580, 290);
			PemTab.TabIndex = 3;
			PemTab.Text = "PEM";
			//
			// PemFileGroup
			//
			PemFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			PemFileGroup.Controls.Add(PemPasswordLabel);
			PemFileGroup.Controls.Add(PemPasswordText);
			PemFileGroup.Controls.Add(PemFileLabel);
			PemFileGroup.Controls.Add(PemOpenBtn);
			PemFileGroup.Controls.Add(PemPathText);
			PemFileGroup.Controls.Add(PemBrowseBtn);
			PemFileGroup.Location = new Point(3, 3);
			PemFileGroup.Name = "PemFileGroup";
			PemFileGroup.Size = new Size(574, 74);
			PemFileGroup.TabIndex = 0;
			PemFileGroup.TabStop = false;
			PemFileGroup.Text = "PEM File";
			//
			// PemPasswordLabel
			//
			PemPasswordLabel.Location = new Point(6, 50);
			PemPasswordLabel.Name = "PemPasswordLabel";
			PemPasswordLabel.Size = new Size(120, 13);
			PemPasswordLabel.TabIndex = 3;
			PemPasswordLabel.Text = "&Password (Optional):";
			//
			// PemPasswordText
			//
			PemPasswordText.Location = new Point(132, 47);
			PemPasswordText.Name = "PemPasswordText";
			PemPasswordText.Size = new Size(200, 20);
			PemPasswordText.TabIndex = 4;
			PemPasswordText.UseSystemPasswordChar = true;
			//
			// PemFileLabel
			//
			PemFileLabel.Location = new Point(6, 21);
			PemFileLabel.Name = "PemFileLabel";
			PemFileLabel.Size = new Size(120, 13);
			PemFileLabel.TabIndex = 0;
			PemFileLabel.Text = "PEM &File Location:";
			//
			// PemOpenBtn
			//
			PemOpenBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			PemOpenBtn.Location = new Point(493, 45);
			PemOpenBtn.Name = "PemOpenBtn";
			PemOpenBtn.Size = new Size(75, 23);
			PemOpenBtn.TabIndex = 5;
			PemOpenBtn.Text = "Op&en";
			PemOpenBtn.Click += new EventHandler(OpenBtn_Click);
			//
			// PemPathText
			//
			PemPathText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			PemPathText.Location = new Point(132, 18);
			PemPathText.Name = "PemPathText";
			PemPathText.Size = new Size(355, 20);
			PemPathText.TabIndex = 1;
			PemPathText.TextChanged += new EventHandler(PemPathText_TextChanged);
			//
			// PemBrowseBtn
			//
			PemBrowseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			PemBrowseBtn.Location = new Point(493, 16);
			PemBrowseBtn.Name = "PemBrowseBtn";
			PemBrowseBtn.Size = new Size(75, 23);
			PemBrowseBtn.TabIndex = 2;
			PemBrowseBtn.Text = "&Browse...";
			PemBrowseBtn.Click += new EventHandler(BrowseBtn_Click);
			//
			// PemKeyGroup
			//
			PemKeyGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			PemKeyGroup.Controls.Add(PemKeyText);
			PemKeyGroup.Location = new Point(3, 83);
			PemKeyGroup.Name = "PemKeyGroup";
			PemKeyGroup.Size = new Size(574, 204);
			PemKeyGroup.TabIndex = 1;
			PemKeyGroup.TabStop = false;
			PemKeyGroup.Text = "PEM-Encoded Key";
			//
			// PemKeyText
			//
			PemKeyText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			PemKeyText.Font = new Font("Courier New", 8.25f);
			PemKeyText.Location = new Point(6, 19);
			PemKeyText.Multiline = true;
			PemKeyText.Name = "PemKeyText";
			PemKeyText.ScrollBars = ScrollBars.Both;
			PemKeyText.Size = new Size(562, 179);
			PemKeyText.TabIndex = 0;
			//
			// PpkTab
			//
			PpkTab.Controls.Add(PpkFileGroup);
			PpkTab.Controls.Add(PpkKeyGroup);
			PpkTab.Location = new Point(4, 22);
			PpkTab.Name = "PpkTab";
			PpkTab.Size = new Size(580, 290);
			PpkTab.TabIndex = 3;
			PpkTab.Text = "PPK";
			//
			// PpkFileGroup
			//
			PpkFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			PpkFileGroup.Controls.Add(PpkPasswordLabel);
			PpkFileGroup.Controls.Add(PpkPasswordText);
			PpkFileGroup.Controls.Add(PpkFileLabel);
			PpkFileGroup.Controls.Add(PpkOpenBtn);
			PpkFileGroup.Controls.Add(PpkPathText);
			PpkFileGroup.Controls.Add(PpkBrowseBtn);
			PpkFileGroup.Location = new Point(3, 3);
			PpkFileGroup.Name = "PpkFileGroup";
			PpkFileGroup.Size = new Size(574, 74);
			PpkFileGroup.TabIndex = 0;
			PpkFileGroup.TabStop = false;
			PpkFileGroup.Text = "PPK File";
			//
			// PpkPasswordLabel
			//
			PpkPasswordLabel.Location = new Point(6, 50);
			PpkPasswordLabel.Name = "PpkPasswordLabel";
			PpkPasswordLabel.Size = new Size(120, 13);
			PpkPasswordLabel.TabIndex = 3;
			PpkPasswordLabel.Text = "&Password (Optional):";
			//
			// PpkPasswordText
			//
			PpkPasswordText.Location = new Point(132, 47);
			PpkPasswordText.Name = "PpkPasswordText";
			PpkPasswordText.Size = new Size(200, 20);
			PpkPasswordText.TabIndex = 4;
			PpkPasswordText.UseSystemPasswordChar = true;
			//
			// PpkFileLabel
			//
			PpkFileLabel.Location = new Point(6, 21);
			PpkFileLabel.Name = "PpkFileLabel";
			PpkFileLabel.Size = new Size(120, 13);
			PpkFileLabel.TabIndex = 0;
			PpkFileLabel.Text = "PPK &File Location:";
			//
			// PpkOpenBtn
			//
			PpkOpenBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			PpkOpenBtn.Location = new Point(493, 45);
			PpkOpenBtn.Name = "PpkOpenBtn";
			PpkOpenBtn.Size = new Size(75, 23);
			PpkOpenBtn.TabIndex = 5;
			PpkOpenBtn.Text = "Op&en";
			PpkOpenBtn.Click += new EventHandler(OpenBtn_Click);
			//
			// PpkPathText
			//
			PpkPathText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			PpkPathText.Location = new Point(132, 18);
			PpkPathText.Name = "PpkPathText";
			PpkPathText.Size = new Size(355, 20);
			PpkPathText.TabIndex = 1;
			PpkPathText.TextChanged += new EventHandler(PpkPathText_TextChanged);
			//
			// PpkBrowseBtn
			//
			PpkBrowseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			PpkBrowseBtn.Location = new Point(493, 16);
			PpkBrowseBtn.Name = "PpkBrowseBtn";
			PpkBrowseBtn.Size = new Size(75, 23);
			PpkBrowseBtn.TabIndex = 2;
			PpkBrowseBtn.Text = "&Browse...";
			PpkBrowseBtn.Click += new EventHandler(BrowseBtn_Click);
			//
			// PpkKeyGroup
			//
			PpkKeyGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			PpkKeyGroup.Controls.Add(PpkKeyText);
			PpkKeyGroup.Location = new Point(3, 83);
			PpkKeyGroup.Name = "PpkKeyGroup";
			PpkKeyGroup.Size = new Size(574, 204);
			PpkKeyGroup.TabIndex = 1;
			PpkKeyGroup.TabStop = false;
			PpkKeyGroup.Text = "PEM-Encoded Key";
			//
			// PpkKeyText
			//
			PpkKeyText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			PpkKeyText.Font = new Font("Courier New", 8.25f);
			PpkKeyText.Location = new Point(6, 19);
			PpkKeyText.Multiline = true;
			PpkKeyText.Name = "PpkKeyText";
			PpkKeyText.ScrollBars = ScrollBars.Both;
			PpkKeyText.Size = new Size(562, 179);
			PpkKeyText.TabIndex = 0;
			//
			// PublicKeyTab
			//
			PublicKeyTab.Controls.Add(PublicKeyDataGroup);
			PublicKeyTab.Controls.Add(PublicKeyGroup);
			PublicKeyTab.Location = new Point(4, 22);
			PublicKeyTab.Name = "PublicKeyTab";
			PublicKeyTab.Size = new Size(580, 290);
			PublicKeyTab.TabIndex = 4;
			PublicKeyTab.Text = "Public Key / Certificate";
			//
			// PublicKeyDataGroup
			//
			PublicKeyDataGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			PublicKeyDataGroup.Controls.Add(PublicKeyDataText);
			PublicKeyDataGroup.Location = new Point(3, 55);
			PublicKeyDataGroup.Name = "PublicKeyDataGroup";
			PublicKeyDataGroup.Size = new Size(574, 232);
			PublicKeyDataGroup.TabIndex = 1;
			PublicKeyDataGroup.TabStop = false;
			PublicKeyDataGroup.Text = "Public Key Data";
			//
			// PublicKeyDataText
			//
			PublicKeyDataText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			PublicKeyDataText.Font = new Font("Courier New", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			PublicKeyDataText.Location = new Point(6, 19);
			PublicKeyDataText.Multiline = true;
			PublicKeyDataText.Name = "PublicKeyDataText";
			PublicKeyDataText.ScrollBars = ScrollBars.Both;
			PublicKeyDataText.Size = new Size(562, 207);
			PublicKeyDataText.TabIndex = 0;
			PublicKeyDataText.ModifiedChanged += new EventHandler(PublicKeyDataText_ModifiedChanged);
			//
			// PublicKeyGroup
			//
			PublicKeyGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			PublicKeyGroup.Controls.Add(PublicKeyOpenBtn);
			PublicKeyGroup.Controls.Add(PublicKeyPathText);
			PublicKeyGroup.Controls.Add(PublicKeyBrowseBtn);
			PublicKeyGroup.Location = new Point(3, 3);
			PublicKeyGroup.Name = "PublicKeyGroup";
			PublicKeyGroup.Size = new Size(574, 46);
			PublicKeyGroup.TabIndex = 0;
			PublicKeyGroup.TabStop = false;
			PublicKeyGroup.Text = "Public Key";
			//
			// PublicKeyOpenBtn
			//
			PublicKeyOpenBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			PublicKeyOpenBtn.Location = new Point(493, 17);
			PublicKeyOpenBtn.Name = "PublicKeyOpenBtn";
			PublicKeyOpenBtn.Size = new Size(75, 23);
			PublicKeyOpenBtn.TabIndex = 2;
			PublicKeyOpenBtn.Text = "Op&en";
			PublicKeyOpenBtn.Click += new EventHandler(OpenBtn_Click);
			//
			// PublicKeyPathText
			//
			PublicKeyPathText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			PublicKeyPathText.Location = new Point(6, 19);
			PublicKeyPathText.Name = "PublicKeyPathText";
			PublicKeyPathText.Size = new Size(400, 20);
			PublicKeyPathText.TabIndex = 0;
			//
			// PublicKeyBrowseBtn
			//
			PublicKeyBrowseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			PublicKeyBrowseBtn.Location = new Point(412, 17);
			PublicKeyBrowseBtn.Name = "PublicKeyBrowseBtn";
			PublicKeyBrowseBtn.Size = new Size(75, 23);
			PublicKeyBrowseBtn.TabIndex = 1;
			PublicKeyBrowseBtn.Text = "&Browse...";
			PublicKeyBrowseBtn.Click += new EventHandler(BrowseBtn_Click);
			//
			// SshTab
			//
			SshTab.Controls.Add(SshKeyGroup);
			SshTab.Controls.Add(SshKeyDataGroup);
			SshTab.Location = new Point(4, 22);
			SshTab.Name = "SshTab";
			SshTab.Size = new Size(580, 290);
			SshTab.TabIndex = 5;
			SshTab.Text = "SSH Public Key";
			//
			// SshKeyGroup
			//
			SshKeyGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			SshKeyGroup.Controls.Add(SshOpenBtn);
			SshKeyGroup.Controls.Add(SshPathText);
			SshKeyGroup.Controls.Add(SshBrowseBtn);
			SshKeyGroup.Location = new Point(3, 3);
			SshKeyGroup.Name = "SshKeyGroup";
			SshKeyGroup.Size = new Size(574, 46);
			SshKeyGroup.TabIndex = 0;
			SshKeyGroup.TabStop = false;
			SshKeyGroup.Text = "SSH Public Key";
			//
			// SshOpenBtn
			//
			SshOpenBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			SshOpenBtn.Location = new Point(493, 17);
			SshOpenBtn.Name = "SshOpenBtn";
			SshOpenBtn.Size = new Size(75, 23);
			SshOpenBtn.TabIndex = 2;
			SshOpenBtn.Text = "Op&en";
			SshOpenBtn.Click += new EventHandler(OpenBtn_Click);
			//
			// SshPathText
			//
			SshPathText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			SshPathText.Location = new Point(6, 19);
			SshPathText.Name = "SshPathText";
			SshPathText.Size = new Size(400, 20);
			SshPathText.TabIndex = 0;
			//
			// SshBrowseBtn
			//
			SshBrowseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			SshBrowseBtn.Location = new Point(412, 17);
			SshBrowseBtn.Name = "SshBrowseBtn";
			SshBrowseBtn.Size = new Size(75, 23);
			SshBrowseBtn.TabIndex = 1;
			SshBrowseBtn.Text = "&Browse...";
			SshBrowseBtn.Click += new EventHandler(BrowseBtn_Click);
			//
			// SshKeyDataGroup
			//
			SshKeyDataGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			SshKeyDataGroup.Controls.Add(SshKeyDataText);
			SshKeyDataGroup.Location = new Point(3, 55);
			SshKeyDataGroup.Name = "SshKeyDataGroup";
			SshKeyDataGroup.Size = new Size(574, 232);
			SshKeyDataGroup.TabIndex = 1;
			SshKeyDataGroup.TabStop = false;
			SshKeyDataGroup.Text = "SSH Public Key Data";
			//
			// SshKeyDataText
			//
			SshKeyDataText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			SshKeyDataText.Font = new Font("Courier New", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			SshKeyDataText.Location = new Point(6, 19);
			SshKeyDataText.Multiline = true;
			SshKeyDataText.Name = "SshKeyDataText";
			SshKeyDataText.ScrollBars = ScrollBars.Both;
			SshKeyDataText.Size = new Size(562, 207);
			SshKeyDataText.TabIndex = 0;
			SshKeyDataText.ModifiedChanged += new EventHandler(SshKeyDataText_ModifiedChanged);
			//
			// KeyFileTab
			//
			KeyFileTab.Controls.Add(KeyFileGroup);
			KeyFileTab.Controls.Add(KeyDataGroup);
			KeyFileTab.Location = new Point(4, 22);
			KeyFileTab.Name = "KeyFileTab";
			KeyFileTab.Size = new Size(580, 290);
			KeyFileTab.TabIndex = 6;
			KeyFileTab.Text = "Key File";
			//
			// KeyFileGroup
			//
			KeyFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			KeyFileGroup.Controls.Add(InstructionsLabel);
			KeyFileGroup.Controls.Add(KeyFilePasswordLabel);
			KeyFileGroup.Controls.Add(KeyFilePasswordText);
			KeyFileGroup.Controls.Add(KeyFileLabel);
			KeyFileGroup.Controls.Add(KeyFileOpenBtn);
			KeyFileGroup.Controls.Add(KeyFilePathText);
			KeyFileGroup.Controls.Add(KeyFileBrowseBtn);
			KeyFileGroup.Location = new Point(3, 3);
			KeyFileGroup.Name = "KeyFileGroup";
			KeyFileGroup.Size = new Size(574, 105);
			KeyFileGroup.TabIndex = 0;
			KeyFileGroup.TabStop = false;
			KeyFileGroup.Text = "Key File";
			//
			// InstructionsLabel
			//
			InstructionsLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			InstructionsLabel.ForeColor = SystemColors.ControlText;
			InstructionsLabel.Location = new Point(6, 16);
			InstructionsLabel.Name = "InstructionsLabel";
			InstructionsLabel.Size = new Size(562, 26);
			InstructionsLabel.TabIndex = 6;
			InstructionsLabel.Text = "Use the Browse button below to select a private key file. Key files of all standard formats are supported including: PFX, PPK, OpenSSH, PEM, etc. After selecting a file enter the password (if any) and press Open to load the key.";
			//
			// KeyFilePasswordLabel
			//
			KeyFilePasswordLabel.Location = new Point(6, 80);
			KeyFilePasswordLabel.Name = "KeyFilePasswordLabel";
			KeyFilePasswordLabel.Size = new Size(120, 13);
			KeyFilePasswordLabel.TabIndex = 3;
			KeyFilePasswordLabel.Text = "&Password (Optional):";
			//
			// KeyFilePasswordText
			//
			KeyFilePasswordText.Location = new Point(132, 77);
			KeyFilePasswordText.Name = "KeyFilePasswordText";
			KeyFilePasswordText.Size = new Size(200, 20);
			KeyFilePasswordText.TabIndex = 2;
			KeyFilePasswordText.UseSystemPasswordChar = true;
			//
			// KeyFileLabel
			//
			KeyFileLabel.Location = new Point(6, 51);
			KeyFileLabel.Name = "KeyFileLabel";
			KeyFileLabel.Size = new Size(120, 13);
			KeyFileLabel.TabIndex = 0;
			KeyFileLabel.Text = "&File Location:";
			//
			// KeyFileOpenBtn
			//
			KeyFileOpenBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			KeyFileOpenBtn.Location = new Point(493, 75);
			KeyFileOpenBtn.Name = "KeyFileOpenBtn";
			KeyFileOpenBtn.Size = new Size(75, 23);
			KeyFileOpenBtn.TabIndex = 3;
			KeyFileOpenBtn.Text = "Op&en";
			KeyFileOpenBtn.Click += new EventHandler(OpenBtn_Click);
			//
			// KeyFilePathText
			//
			KeyFilePathText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			KeyFilePathText.Location = new Point(132, 48);
			KeyFilePathText.Name = "KeyFilePathText";
			KeyFilePathText.Size = new Size(355, 20);
			KeyFilePathText.TabIndex = 0;
			KeyFilePathText.TextChanged += new EventHandler(KeyFilePathText_TextChanged);
			//
			// KeyFileBrowseBtn
			//
			KeyFileBrowseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			KeyFileBrowseBtn.Location = new Point(493, 46);
			KeyFileBrowseBtn.Name = "KeyFileBrowseBtn";
			KeyFileBrowseBtn.Size = new Size(75, 23);
			KeyFileBrowseBtn.TabIndex = 1;
			KeyFileBrowseBtn.Text = "&Browse...";
			KeyFileBrowseBtn.Click += new EventHandler(BrowseBtn_Click);
			//
			// KeyDataGroup
			//
			KeyDataGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			KeyDataGroup.Controls.Add(KeyFormatLabel);
			KeyDataGroup.Controls.Add(KeyFormatText);
			KeyDataGroup.Controls.Add(KeyDataText);
			KeyDataGroup.Location = new Point(3, 114);
			KeyDataGroup.Name = "KeyDataGroup";
			KeyDataGroup.Size = new Size(574, 173);
			KeyDataGroup.TabIndex = 1;
			KeyDataGroup.TabStop = false;
			KeyDataGroup.Text = "Key Data";
			//
			// KeyFormatLabel
			//
			KeyFormatLabel.Location = new Point(6, 16);
			KeyFormatLabel.Name = "KeyFormatLabel";
			KeyFormatLabel.Size = new Size(120, 13);
			KeyFormatLabel.TabIndex = 1;
			KeyFormatLabel.Text = "Key Format :";
			//
			// KeyFormatText
			//
			KeyFormatText.Location = new Point(132, 13);
			KeyFormatText.Name = "KeyFormatText";
			KeyFormatText.ReadOnly = true;
			KeyFormatText.Size = new Size(200, 20);
			KeyFormatText.TabIndex = 2;
			//
			// KeyDataText
			//
			KeyDataText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			KeyDataText.Font = new Font("Courier New", 8.25f);
			KeyDataText.Location = new Point(6, 39);
			KeyDataText.Multiline = true;
			KeyDataText.Name = "KeyDataText";
			KeyDataText.ScrollBars = ScrollBars.Both;
			KeyDataText.Size = new Size(562, 128);
			KeyDataText.TabIndex = 4;
			//
			// KeySelectorForm
			//
			AcceptButton = OkBtn;
			CancelButton = CancelBtn;
			ClientSize = new Size(612, 369);
			this.Controls.Add(MainTabs);
			this.Controls.Add(OkBtn);
			this.Controls.Add(ClearBtn);
			this.Controls.Add(CancelBtn);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "KeySelectorForm";
			StartPosition = FormStartPosition.CenterParent;
			this.Text = "Select a Public Key or Certificate";
			MainTabs.ResumeLayout(false);
			SystemStoreTab.ResumeLayout(false);
			SystemCertsGroup.ResumeLayout(false);
			SystemStoreGroup.ResumeLayout(false);
			UserStoreTab.ResumeLayout(false);
			UserAccountGroup.ResumeLayout(false);
			UserCertsGroup.ResumeLayout(false);
			UserStoreGroup.ResumeLayout(false);
			PfxTab.ResumeLayout(false);
			PfxCertsGroup.ResumeLayout(false);
			PfxFileGroup.ResumeLayout(false);
			PfxFileGroup.PerformLayout();
			PemTab.ResumeLayout(false);
			PemFileGroup.ResumeLayout(false);
			PemFileGroup.PerformLayout();
			PemKeyGroup.ResumeLayout(false);
			PemKeyGroup.PerformLayout();
			PpkTab.ResumeLayout(false);
			PpkFileGroup.ResumeLayout(false);
			PpkFileGroup.PerformLayout();
			PpkKeyGroup.ResumeLayout(false);
			PpkKeyGroup.PerformLayout();
			PublicKeyTab.ResumeLayout(false);
			PublicKeyDataGroup.ResumeLayout(false);
			PublicKeyDataGroup.PerformLayout();
			PublicKeyGroup.ResumeLayout(false);
			PublicKeyGroup.PerformLayout();
			SshTab.ResumeLayout(false);
			SshKeyGroup.ResumeLayout(false);
			SshKeyGroup.PerformLayout();
			SshKeyDataGroup.ResumeLayout(false);
			SshKeyDataGroup.PerformLayout();
			KeyFileTab.ResumeLayout(false);
			KeyFileGroup.ResumeLayout(false);
			KeyFileGroup.PerformLayout();
			KeyDataGroup.ResumeLayout(false);
			KeyDataGroup.PerformLayout();
			this.ResumeLayout(false);
		}

		private void ClearBtn_Click(object sender, EventArgs e)
		{
			SystemCertList.SelectedItems.Clear();
			UserCertList.SelectedItems.Clear();
			PfxCertList.SelectedItems.Clear();
			// Setting these texts raises the TextChanged handlers, which also reset the matching
			// password and key boxes.
			PfxPathText.Text = PemPathText.Text = PpkPathText.Text = KeyFilePathText.Text = "";
			// Every tab's Tag is cleared so that UpdateButtons sees no selection on any tab.
			for (int i = 0; i < MainTabs.TabCount; i++)
				MainTabs.TabPages[i].Tag = null;
			UpdateButtons();
		}

		private void OkBtn_Click(object sender, EventArgs e)
		{
			if (currentEntry == null)
			{
				// With no record loaded, OK on a file tab runs that tab's Open action first, so a
				// path typed but not opened is still accepted.
				if (MainTabs.SelectedTab == PemTab)
					OpenBtn_Click(PemOpenBtn, null);
				else if (MainTabs.SelectedTab == PpkTab)
					OpenBtn_Click(PpkOpenBtn, null);
				else if (MainTabs.SelectedTab == PublicKeyTab)
					OpenBtn_Click(PublicKeyOpenBtn, null);
				else if (MainTabs.SelectedTab == SshTab)
					OpenBtn_Click(SshOpenBtn, null);
				else if (MainTabs.SelectedTab == KeyFileTab)
					OpenBtn_Click(KeyFileOpenBtn, null);
			}
			// Setting DialogResult to None keeps the dialog open when opening failed or nothing is
			// selected, even though the button's DialogResult is OK.
			if (currentEntry == null)
				DialogResult = DialogResult.None;
		}

		private void MainTabs_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.DesignMode)
				return;

			if (MainTabs.SelectedTab == SystemStoreTab)
			{
				// LoadStores selects the first store, which reloads the list before the saved Tag
				// record is reselected in it.
				LoadStores(1, SystemStoreCombo);
				SelectCertificate(SystemCertList, SystemStoreTab.Tag as CertificateRecord);
			}
			else if (MainTabs.SelectedTab == UserStoreTab)
			{
				LoadUserStores();
				SelectCertificate(UserCertList, UserStoreTab.Tag as CertificateRecord);
			}
			else if (MainTabs.SelectedTab == PfxTab)
			{
				SelectCertificate(PfxCertList, PfxTab.Tag as CertificateRecord);
			}
			UpdateButtons();
		}

		void IDataEvents.MatchName(byte[] data, string name, string issuer, string subject, int start, int length)
		{
		}

		void IDataEvents.CacheName(byte[] data, string name, string issuer, string subject, bool hasPrivateKey)
		{
			// With privateKeyOnly off every reported certificate is kept; with it on only those
			// that report a private key.
			if (!privateKeyOnly || hasPrivateKey)
				certRecords.Add(new CertificateRecord(certManager.GetStoreType(), certManager.HasPendingState(), certManager.GetLastError(), data));
		}

		void IDataEvents.NoOpStringIntInt(string text, int value, string detail, int flags)
		{
		}

		void IDataEvents.NoOpIntString(int code, string text)
		{
		}

		void IDataEvents.NoOpString(string value)
		{
			storeNames.Add(value);
		}

		void IDataEvents.NoOpIntStringString(int code, string text, string detail)
		{
		}

		protected internal CertificateRecord GetCurrentEntry()
		{
			return currentEntry;
		}

		/// <summary>
		/// Runs in two passes: the first switch selects the tab for the record's store type and
		/// loads that tab, and the second restores the record into the freshly loaded list or text
		/// boxes. A null entry just opens the system store tab. Store types that match no case
		/// leave the tab unchanged. Any exception is shown in a message box rather than thrown.
		/// </summary>
		protected internal void ReloadCertificate(CertificateRecord entry)
		{
			try
			{
				if (entry != null)
				{
					switch (entry.GetStoreType())
					{
						case 0:
							MainTabs.SelectedTab = UserStoreTab;
							break;
						case 1:
							MainTabs.SelectedTab = SystemStoreTab;
							break;
						case 2:
							MainTabs.SelectedTab = PfxTab;
							break;
						case 6:
							MainTabs.SelectedTab = PemTab;
							break;
						case 14:
							MainTabs.SelectedTab = PpkTab;
							break;
						case 8:
						case 9:
							MainTabs.SelectedTab = PublicKeyTab;
							break;
						case 10:
						case 13:
							MainTabs.SelectedTab = SshTab;
							break;
					}
				}
				else
				{
					MainTabs.SelectedTab = SystemStoreTab;
				}
				MainTabs_SelectedIndexChanged(null, null);

				if (entry != null)
				{
					switch (entry.GetStoreType())
					{
						case 0:
							SelectCertificate(UserCertList, entry);
							break;
						case 1:
							SelectCertificate(SystemCertList, entry);
							break;
						case 2:
							// The path is set before the password because PfxPathText_TextChanged
							// clears the password box.
							PfxPathText.Text = TextUtil.GetString(entry.GetKeyBytes());
							PfxPasswordText.Text = entry.GetStorePassword();
							// The list is reloaded from the file before SelectCertificate so there
							// are items to match the saved record against.
							SelectStore(2, PfxPathText.Text, PfxPasswordText.Text);
							LoadCertificates(PfxCertList);
							SelectCertificate(PfxCertList, entry);
							break;
						case 6:
							ShowPemKey(entry);
							break;
						case 14:
							ShowPpkKey(entry);
							break;
						case 8:
						case 9:
							ShowPublicKey(entry);
							break;
						case 10:
						case 13:
							ShowSshKey(entry);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Error Reloading Certificate", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private void LoadUserStores()
		{
			string domain = Environment.UserDomainName;
			string user = Environment.UserName;
			// An empty domain name gives just the user name, for example "alice" instead of
			// "CORP\alice".
			if (domain.Length > 0)
				CurrentUserLabel.Text = domain + "\\" + user;
			else
				CurrentUserLabel.Text = user;
			LoadStores(0, UserStoreCombo);
		}

		private void LoadStores(int storeType, ComboBox combo)
		{
			storeNames.Clear();
			combo.Items.Clear();
			certManager.SetStoreType(storeType);
			// On Mono outside Windows, no stores are listed, so the combo box stays empty and no
			// certificates load.
			if (SecurityProviderBase.IsMonoNonWindows())
				return;
			switch (storeType)
			{
				case 0:
					certManager.ListCurrentUserStores();
					break;
				case 1:
					certManager.ListLocalMachineStores();
					break;
			}
			// storeNames holds whatever NoOpString collected during the listing call above.
			foreach (string storeName in storeNames)
				combo.Items.Add(storeName);
			if (combo.Items.Count > 0)
				combo.SelectedIndex = 0;
			storeNames.Clear();
		}

		private void SelectStore(int storeType, string storeName, string password)
		{
			certManager.SetStoreType(storeType);
			certManager.SetStorePassword(password);
			certManager.SetStoreName(TextUtil.GetBytes(storeName));
		}

		private void UserStoreCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			SelectStore(0, (string)((ComboBox)sender).SelectedItem, "");
			LoadCertificates(UserCertList);
		}

		private void SystemStoreCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			SelectStore(1, (string)((ComboBox)sender).SelectedItem, "");
			LoadCertificates(SystemCertList);
		}

		private void LoadCertificates(ListView list)
		{
			list.Items.Clear();
			// Rows are built from records collected by CacheName during ListCertificates; each
			// row's Tag holds its record for CertList_Click and SelectCertificate.
			list.Focus();
			certRecords.Clear();
			certManager.ListCertificates();
			foreach (CertificateRecord record in certRecords)
			{
				ListViewItem item = new ListViewItem();
				try
				{
					item.Text = record.GetName();
					item.SubItems.Add(record.GetDisplayName());
					item.SubItems.Add(FormatDate(record.GetNotAfter()));
					item.SubItems.Add(record.GetHashAlgorithmName());
					item.Tag = record;
					list.Items.Add(item);
				}
				catch (Exception)
				{
				}
			}
			certRecords.Clear();
		}

		private void CertList_Click(object sender, EventArgs e)
		{
			ListView list = sender as ListView;
			TabPage tab = null;
			if (list == SystemCertList)
				tab = SystemStoreTab;
			if (list == UserCertList)
				tab = UserStoreTab;
			if (list == PfxCertList)
				tab = PfxTab;
			// The tab's Tag is cleared first so a click on empty space leaves the tab with no
			// selection.
			tab.Tag = null;
			if (list != null && list.SelectedItems.Count > 0)
			{
				CertificateRecord entry = (CertificateRecord)list.SelectedItems[0].Tag;
				// The clicked record is also handed to the certificate manager before it becomes
				// the tab's selection.
				certManager.SetCertificate(entry);
				tab.Tag = entry;
			}
			UpdateButtons();
		}

		/// <summary>
		/// Selects the row whose record has the same display name and serial number as entry and
		/// stores that row's own record in the tab's Tag. If no row matches, the Tag keeps the
		/// passed entry, so OK stays enabled for it. A null entry clears both the selection and the
		/// Tag.
		/// </summary>
		private void SelectCertificate(ListView list, CertificateRecord entry)
		{
			list.SelectedItems.Clear();
			list.Focus();
			TabPage tab = null;
			if (list == SystemCertList)
				tab = SystemStoreTab;
			if (list == UserCertList)
				tab = UserStoreTab;
			if (list == PfxCertList)
				tab = PfxTab;
			tab.Tag = entry;
			if (entry == null)
			{
				list.SelectedIndices.Clear();
				UpdateButtons();
				return;
			}
			foreach (ListViewItem item in list.Items)
			{
				CertificateRecord candidate = (CertificateRecord)item.Tag;
				if (candidate.GetDisplayName() == entry.GetDisplayName() && candidate.GetSerialNumber() == entry.GetSerialNumber())
				{
					item.Selected = true;
					item.Focused = true;
					tab.Tag = candidate;
					break;
				}
			}
			UpdateButtons();
		}

		private void BrowseBtn_Click(object sender, EventArgs e)
		{
			if (sender == (object)PfxBrowseBtn)
			{
				// Choosing a file sets PfxPathText, whose TextChanged handler clears the password
				// box when the path changes, so that first attempt then runs with an empty
				// password.
				if (BrowseFile(PfxPathText, "PFX Files (*.pfx;*.p12)|*.pfx;*.p12"))
				{
					try
					{
						SelectStore(2, PfxPathText.Text, PfxPasswordText.Text);
						LoadCertificates(PfxCertList);
					}
					catch (Exception)
					{
						// Any load failure, such as a wrong or missing password, falls through to
						// the password prompt.
						PromptPfxPassword();
					}
				}
			}
			else if (sender == (object)PublicKeyBrowseBtn)
			{
				BrowseFile(PublicKeyPathText, "Certificate Files (*.cer;*.der)|*.cer;*.der");
			}
			else if (sender == (object)SshBrowseBtn)
			{
				BrowseFile(SshPathText, "SSH Public Key Files (*)|*");
			}
			else if (sender == (object)PpkBrowseBtn)
			{
				BrowseFile(PpkPathText, "PuTTY Private Key Files (*.ppk)|*.ppk");
			}
			else if (sender == (object)KeyFileBrowseBtn)
			{
				BrowseFile(KeyFilePathText, "All Files (*.*)|*.*|PFX Files (*.pfx;*.p12)|*.pfx;*.p12|PuTTY Private Key Files (*.ppk)|*.ppk|Private Key Files (*.pem;*.priv)|*.pem;*.priv", false);
			}
			else if (privateKeyOnly)
			{
				BrowseFile(PemPathText, "Private Key Files (*.pem;*.priv)|*.pem;*.priv");
			}
			else
			{
				BrowseFile(PemPathText, "Public Key Files (*.pem;*.pub)|*.pem;*.pub|Private Key Files (*.priv)|*.priv");
			}
		}

		/// <summary>
		/// Repeats the password prompt until the PFX loads or the user cancels. On success the
		/// working password is copied into PfxPasswordText so that it matches the loaded list.
		/// </summary>
		private void PromptPfxPassword()
		{
			PasswordPromptDialog dialog = new PasswordPromptDialog();
			bool loaded = false;
			while (!loaded)
			{
				try
				{
					if (dialog.ShowDialog(this) != DialogResult.OK)
						break;
					SelectStore(2, PfxPathText.Text, dialog.GetPassword());
					LoadCertificates(PfxCertList);
					loaded = true;
				}
				catch
				{
					loaded = false;
				}
			}
			if (loaded)
				PfxPasswordText.Text = dialog.GetPassword();
			dialog.Dispose();
		}

		private bool BrowseFile(TextBox target, string filter)
		{
			return BrowseFile(target, filter, true);
		}

		private bool BrowseFile(TextBox target, string filter, bool appendAllFiles)
		{
			// The key file filter already ends with All Files, so it is passed with appendAllFiles
			// false to avoid a second entry.
			OpenDialog.Filter = appendAllFiles ? filter + "|All Files (*.*)|*.*" : filter;
			if (OpenDialog.ShowDialog() == DialogResult.OK)
			{
				target.Text = OpenDialog.FileName;
				return true;
			}
			return false;
		}

		private void ShowPemKey(CertificateRecord entry)
		{
			// The path goes in before the password and key text, since PemPathText_TextChanged
			// resets both when the path changes.
			PemPathText.Text = TextUtil.GetString(entry.GetKeyBytes());
			PemPasswordText.Text = entry.GetStorePassword();
			// The key text is the record's subject name, followed by its certificate data on a new
			// line when that data is not empty.
			PemKeyText.Text = entry.GetSubjectSimpleName();
			string data = TextUtil.GetString(entry.GetCertificateData());
			if (data.Length > 0)
				PemKeyText.Text = PemKeyText.Text + "\r\n" + data;
			PemTab.Tag = entry;
			UpdateButtons();
		}

		private void ShowPpkKey(CertificateRecord entry)
		{
			// Follows the same order as ShowPemKey, because PpkPathText_TextChanged resets the
			// password and key text.
			PpkPathText.Text = TextUtil.GetString(entry.GetKeyBytes());
			PpkPasswordText.Text = entry.GetStorePassword();
			PpkKeyText.Text = entry.GetSubjectSimpleName();
			string data = TextUtil.GetString(entry.GetCertificateData());
			if (data.Length > 0)
				PpkKeyText.Text = PpkKeyText.Text + "\r\n" + data;
			PpkTab.Tag = entry;
			UpdateButtons();
		}

		private void PublicKeyDataText_ModifiedChanged(object sender, EventArgs e)
		{
			// Only user edits set Modified to true; ShowPublicKey resets it to false, which raises
			// this event again but returns here.
			if (!PublicKeyDataText.Modified)
				return;
			try
			{
				string text = PublicKeyDataText.Text;
				// Clearing the box removes the selection, while any other text is parsed into a
				// record, and parse errors are shown without changing the tab's Tag.
				if (text.Length == 0)
					ShowPublicKey(null);
				else
					ShowPublicKey(new CertificateRecord(TextUtil.GetBytes(text)));
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Error Parsing Public Key Data", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private void ShowPublicKey(CertificateRecord entry)
		{
			if (entry != null)
			{
				// For store type 8 the path and certificate data are shown; for any other type the
				// key bytes are shown as data with no path.
				if (entry.GetStoreType() == 8)
				{
					PublicKeyPathText.Text = TextUtil.GetString(entry.GetKeyBytes());
					PublicKeyDataText.Text = TextUtil.GetString(entry.GetCertificateData());
				}
				else
				{
					PublicKeyPathText.Text = "";
					PublicKeyDataText.Text = TextUtil.GetString(entry.GetKeyBytes());
				}
			}
			else
			{
				PublicKeyPathText.Text = "";
				PublicKeyDataText.Text = "";
			}
			// Resetting Modified re-arms ModifiedChanged so the next user edit is parsed.
			PublicKeyDataText.Modified = false;
			PublicKeyTab.Tag = entry;
			UpdateButtons();
		}

		private void SshKeyDataText_ModifiedChanged(object sender, EventArgs e)
		{
			if (!SshKeyDataText.Modified)
				return;
			try
			{
				string text = SshKeyDataText.Text;
				if (text.Length == 0)
					ShowSshKey(null);
				else
					ShowSshKey(new CertificateRecord(10, TextUtil.GetBytes(text), "", "*"));
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Error Parsing SSH Public Key Data", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private void ShowSshKey(CertificateRecord entry)
		{
			if (entry != null)
				SshKeyDataText.Text = TextUtil.GetString(entry.GetCertificateData());
			else
				SshKeyDataText.Text = "";
			SshKeyDataText.Modified = false;
			SshTab.Tag = entry;
			UpdateButtons();
		}

		private void ShowKeyFile(CertificateRecord entry)
		{
			int storeType = entry.GetStoreType();
			KeyFilePathText.Text = TextUtil.GetString(entry.GetKeyBytes());
			KeyFilePasswordText.Text = entry.GetStorePassword();
			// A PFX record gets a summary of subject, issuer and expiry instead of key text, since
			// only one certificate is described here.
			if (storeType == 2)
			{
				KeyDataText.Text = string.Format("Certificate Details: \r\n  Subject: {0}\r\n  Issuer: {1}\r\n  Exp Date: {2}\r\n\r\nNote: If your PFX file contains multiple certificates use the PFX tab to select the desired certificate.", entry.GetName(), entry.GetDisplayName(), entry.GetNotAfter());
			}
			else
			{
				KeyDataText.Text = entry.GetSubjectSimpleName();
				string data = TextUtil.GetString(entry.GetCertificateData());
				if (data.Length > 0)
					KeyDataText.Text = KeyDataText.Text + "\r\n" + data;
			}
			// Types other than 2, 6 and 14 leave the format box as it was.
			if (storeType == 2)
				KeyFormatText.Text = "PFX";
			else if (storeType == 6)
				KeyFormatText.Text = "PEM";
			else if (storeType == 14)
				KeyFormatText.Text = "PPK";
			KeyFileTab.Tag = entry;
			UpdateButtons();
		}

		private void OpenBtn_Click(object sender, EventArgs e)
		{
			// Each Open button builds a record from its own tab's path and password; a failure
			// shows a message and leaves that tab's Tag unchanged.
			try
			{
				if (sender == (object)PemOpenBtn)
					ShowPemKey(new CertificateRecord(6, PemPathText.Text, PemPasswordText.Text, "*"));
				else if (sender == (object)PpkOpenBtn)
					ShowPpkKey(new CertificateRecord(14, PpkPathText.Text, PpkPasswordText.Text, "*"));
				else if (sender == (object)PublicKeyOpenBtn)
					ShowPublicKey(new CertificateRecord(PublicKeyPathText.Text));
				else if (sender == (object)SshOpenBtn)
					ShowSshKey(new CertificateRecord(13, SshPathText.Text, "", "*"));
				else if (sender == (object)KeyFileOpenBtn)
					ShowKeyFile(new CertificateRecord(99, KeyFilePathText.Text, KeyFilePasswordText.Text, "*"));
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Error Opening File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private void UpdateButtons()
		{
			// Centralizes the selection rule: currentEntry always reflects the selected tab's Tag.
			currentEntry = MainTabs.SelectedTab.Tag as CertificateRecord;
			OkBtn.Enabled = currentEntry != null;
			// On file tabs OK is also enabled when the typed path exists, because OkBtn_Click
			// opens the file before closing.
			if (!OkBtn.Enabled)
			{
				if (MainTabs.SelectedTab == PemTab)
					OkBtn.Enabled = File.Exists(PemPathText.Text);
				else if (MainTabs.SelectedTab == PpkTab)
					OkBtn.Enabled = File.Exists(PpkPathText.Text);
				else if (MainTabs.SelectedTab == PublicKeyTab)
					OkBtn.Enabled = File.Exists(PublicKeyPathText.Text);
				else if (MainTabs.SelectedTab == SshTab)
					OkBtn.Enabled = File.Exists(SshPathText.Text);
				else if (MainTabs.SelectedTab == KeyFileTab)
					OkBtn.Enabled = File.Exists(KeyFilePathText.Text);
			}
			// Clear is available exactly when OK is.
			ClearBtn.Enabled = OkBtn.Enabled;
		}

		private void ChangeUserBtn_Click(object sender, EventArgs e)
		{
			try
			{
				UserChangeDialog dialog = new UserChangeDialog();
				dialog.SetResources(this.GetResources());
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					userManager.ChangeUser(dialog.GetUserName(), dialog.GetPassword());
					LoadUserStores();
				}
			}
			catch (Exception ex)
			{
				// On any failure, including one from LoadUserStores, the user manager is restored
				// before the error is shown.
				userManager.Restore();
				MessageBox.Show(this, ex.Message, "Failed User Change", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private void ShowPasswordCheck_CheckedChanged(object sender, EventArgs e)
		{
			// Only the PFX password box is toggled; the other password boxes stay masked.
			if (sender == (object)ShowPasswordCheck)
				PfxPasswordText.UseSystemPasswordChar = !ShowPasswordCheck.Checked;
		}

		private void PpkPathText_TextChanged(object sender, EventArgs e)
		{
			// A new path makes the loaded key and password stale, so they are reset and the tab's
			// selection is dropped.
			PpkPasswordText.ResetText();
			PpkKeyText.ResetText();
			PpkTab.Tag = null;
			UpdateButtons();
		}

		private void PemPathText_TextChanged(object sender, EventArgs e)
		{
			PemPasswordText.ResetText();
			PemKeyText.ResetText();
			PemTab.Tag = null;
			UpdateButtons();
		}

		private void PfxPathText_TextChanged(object sender, EventArgs e)
		{
			PfxPasswordText.ResetText();
			// The old file's certificate list is cleared; it is refilled only by browsing or
			// ReloadCertificate.
			PfxCertList.Items.Clear();
			PfxTab.Tag = null;
			UpdateButtons();
		}

		private void KeyFilePathText_TextChanged(object sender, EventArgs e)
		{
			// Resets every field that described the previous file, including the detected format.
			KeyFilePasswordText.ResetText();
			KeyFormatText.ResetText();
			KeyDataText.ResetText();
			KeyFileTab.Tag = null;
			UpdateButtons();
		}

		public System.Resources.ResourceManager GetResources()
		{
			return resources;
		}
	}
}
