/*
 * A modal prompt for one server name. The caller picks the label with isPrimary, may fill the box
 * with SetFsmName before showing it, and reads the name back afterwards with GetFsmName. Enter
 * presses OK and Escape presses Cancel, so only DialogResult tells whether the name was accepted.
 */
using System;
using System.Windows.Forms;

namespace IxmeZo.Utility.StorageUtility.StorageInitializer
{
	/// <summary>
	/// Asks for the name of the server whose storage is to be initialized: the primary file
	/// system server, or the secondary one. OK and Cancel close it with the matching
	/// DialogResult.
	/// </summary>
	public class CFsmNameForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.TextBox nameBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public CFsmNameForm(bool isPrimary)
		{
			InitializeComponent();
			nameLabel.Text = isPrimary ? "Primary server name:" : "Secondary server name:";
		}

		public void SetFsmName(string fsmName)
		{
			nameBox.Text = fsmName;
		}

		/// <summary>
		/// Returns the box's text as typed, untrimmed; an empty box gives an empty string.
		/// </summary>
		public string GetFsmName()
		{
			return nameBox.Text;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.nameLabel = new System.Windows.Forms.Label();
			this.nameBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.Location = new System.Drawing.Point(16, 19);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(128, 20);
			// 
			// nameBox
			// 
			this.nameBox.Location = new System.Drawing.Point(144, 16);
			this.nameBox.Name = "nameBox";
			this.nameBox.Size = new System.Drawing.Size(128, 20);
			this.nameBox.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(116, 56);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(197, 56);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// 
			// CFsmNameForm
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(288, 94);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.nameBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CFsmNameForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Server Name";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
