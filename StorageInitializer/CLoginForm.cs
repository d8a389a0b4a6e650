/*
 * A modal sign-in prompt. The caller may fill in the user name with SetUserName, shows the dialog,
 * and on OK reads UserName, Password and Domain, which return the text boxes' current contents.
 * The password box masks its input with asterisks, and Enter or Escape press OK or Cancel.
 */
using System;
using System.Windows.Forms;

namespace IxmeZo.Utility.StorageUtility.StorageInitializer
{
	/// <summary>
	/// Asks for the credentials to sign in to the storage manager with. OK and Cancel close it
	/// with the matching DialogResult.
	/// </summary>
	public class CLoginForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label userNameLabel;
		private System.Windows.Forms.Label passwordLabel;
		private System.Windows.Forms.Label domainLabel;
		private System.Windows.Forms.TextBox userNameBox;
		private System.Windows.Forms.TextBox passwordBox;
		private System.Windows.Forms.TextBox domainBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public CLoginForm()
		{
			InitializeComponent();
		}

		public string UserName
		{
			get { return userNameBox.Text; }
		}

		/// <summary>
		/// The asterisks only change what is drawn; this returns the typed password in full.
		/// </summary>
		public string Password
		{
			get { return passwordBox.Text; }
		}

		public string Domain
		{
			get { return domainBox.Text; }
		}

		public void SetUserName(string userName)
		{
			userNameBox.Text = userName;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.userNameLabel = new System.Windows.Forms.Label();
			this.passwordLabel = new System.Windows.Forms.Label();
			this.domainLabel = new System.Windows.Forms.Label();
			this.userNameBox = new System.Windows.Forms.TextBox();
			this.passwordBox = new System.Windows.Forms.TextBox();
			this.domainBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// userNameLabel
			// 
			this.userNameLabel.Location = new System.Drawing.Point(16, 19);
			this.userNameLabel.Name = "userNameLabel";
			this.userNameLabel.Size = new System.Drawing.Size(72, 20);
			this.userNameLabel.Text = "User name:";
			// 
			// passwordLabel
			// 
			this.passwordLabel.Location = new System.Drawing.Point(16, 51);
			this.passwordLabel.Name = "passwordLabel";
			this.passwordLabel.Size = new System.Drawing.Size(72, 20);
			this.passwordLabel.Text = "Password:";
			// 
			// domainLabel
			// 
			this.domainLabel.Location = new System.Drawing.Point(16, 83);
			this.domainLabel.Name = "domainLabel";
			this.domainLabel.Size = new System.Drawing.Size(72, 20);
			this.domainLabel.Text = "Domain:";
			// 
			// userNameBox
			// 
			this.userNameBox.Location = new System.Drawing.Point(96, 16);
			this.userNameBox.Name = "userNameBox";
			this.userNameBox.Size = new System.Drawing.Size(176, 20);
			this.userNameBox.TabIndex = 0;
			// 
			// passwordBox
			// 
			this.passwordBox.Location = new System.Drawing.Point(96, 48);
			this.passwordBox.Name = "passwordBox";
			this.passwordBox.PasswordChar = '*';
			this.passwordBox.Size = new System.Drawing.Size(176, 20);
			this.passwordBox.TabIndex = 1;
			// 
			// domainBox
			// 
			this.domainBox.Location = new System.Drawing.Point(96, 80);
			this.domainBox.Name = "domainBox";
			this.domainBox.Size = new System.Drawing.Size(176, 20);
			this.domainBox.TabIndex = 2;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(116, 120);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(197, 120);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			// 
			// CLoginForm
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(288, 158);
			this.Controls.Add(this.userNameLabel);
			this.Controls.Add(this.passwordLabel);
			this.Controls.Add(this.domainLabel);
			this.Controls.Add(this.userNameBox);
			this.Controls.Add(this.passwordBox);
			this.Controls.Add(this.domainBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CLoginForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Login";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
