/*
 * A fixed-size About dialog that shows the program name and the version string its caller passes
 * in; OK, Enter and Escape each close it with DialogResult.OK.
 */
using System;
using System.Windows.Forms;

namespace IxmeZo.Utility.StorageUtility.StorageInitializer
{
	/// <summary>
	/// Help > About: the program's name and the version it is given.
	/// </summary>
	public class CAboutForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.Label versionLabel;
		private System.Windows.Forms.Button okButton;

		public CAboutForm(string version)
		{
			InitializeComponent();
			versionLabel.Text = "Version " + version;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.nameLabel = new System.Windows.Forms.Label();
			this.versionLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.Location = new System.Drawing.Point(16, 16);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(256, 20);
			this.nameLabel.Text = "IxmeZo Storage Initializer";
			// 
			// versionLabel
			// 
			this.versionLabel.Location = new System.Drawing.Point(16, 40);
			this.versionLabel.Name = "versionLabel";
			this.versionLabel.Size = new System.Drawing.Size(256, 20);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(197, 72);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";
			// 
			// CAboutForm
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(288, 110);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.versionLabel);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CAboutForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About IxmeZo Storage Initializer";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
