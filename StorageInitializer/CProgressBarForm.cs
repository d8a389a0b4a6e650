/*
 * A fixed, always-on-top wait dialog with a label and a looping progress bar. Load resets the bar
 * and starts a 500 ms timer, each tick advances the bar, and Closing stops the timer. The Cancel
 * button stays hidden until EnableCancel is set true, and clicking it only closes the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace IxmeZo.Utility.StorageUtility.StorageInitializer
{
	public class CProgressBarForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label;
		private System.Windows.Forms.ProgressBar progBar;
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.IContainer components;

		public CProgressBarForm()
		{
			InitializeComponent();
		}

		public void SetText(string text)
		{
			label.Text = text;
		}

		#region Windows Form Designer generated code

		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CProgressBarForm));
			this.label = new System.Windows.Forms.Label();
			this.progBar = new System.Windows.Forms.ProgressBar();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label
			// 
			this.label.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.label.Location = new System.Drawing.Point(24, 32);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(240, 52);
			this.label.TabIndex = 0;
			this.label.Text = "Please wait ...";
			// 
			// progBar
			// 
			this.progBar.Location = new System.Drawing.Point(27, 87);
			this.progBar.Name = "progBar";
			this.progBar.Size = new System.Drawing.Size(240, 23);
			this.progBar.TabIndex = 1;
			// 
			// timer
			// 
			this.timer.Interval = 500;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(109, 116);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Visible = false;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// CProgressBarForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 150);
			this.ControlBox = false;
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.progBar);
			this.Controls.Add(this.label);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CProgressBarForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "CYNEBEX Storage Utility";
			this.TopMost = true;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.CProgressBarForm_Closing);
			this.Load += new System.EventHandler(this.CProgressBarForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The bar goes 0, 5, …, 100 and then back to 0. One sweep takes 21 ticks, which is about
		/// 10.5 seconds.
		/// </summary>
		private void timer_Tick(object sender, System.EventArgs e)
		{
			if (progBar.Value >= 100)
			{
				progBar.Value = 0;
			}
			else
			{
				progBar.Value += 5;
			}
		}

		private void CProgressBarForm_Load(object sender, System.EventArgs e)
		{
			progBar.Value = 0;
			timer.Start();
		}

		private void CProgressBarForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			timer.Stop();
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Setting this shows or hides the button and enables or disables it together. Reading it
		/// returns only Enabled.
		/// </summary>
		public bool EnableCancel
		{
			set
			{
				cancelButton.Enabled = value;
				cancelButton.Visible = value;
			}
			get
			{
				return cancelButton.Enabled;
			}

		}
	}
}
