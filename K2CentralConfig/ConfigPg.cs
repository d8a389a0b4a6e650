/*
 * A Windows Forms dialog that loads FTP server settings, the MXF export type and the reference
 * movie type through CentralServer, then writes back only the ones that changed. The constructor
 * builds the controls and calls OnSetActive, which fills them and caches the loaded FTP values in
 * the *Registry fields. OK validates the two text boxes and runs ApplyChanges. ApplyChanges
 * compares the controls with those caches, asks about a reboot or FTP restart, saves, and then
 * either reboots Windows or restarts the ftpd service through WMI. Non-administrators can view the
 * values but cannot press OK.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Security.Principal;
using System.Management;


namespace K2CentralConfig
{
	public class ConfigPg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.NumericUpDown maxFtpStreams;
		private System.Windows.Forms.TextBox socketTimeout;
		private System.Windows.Forms.Button applyBtn;
		private System.Windows.Forms.PictureBox pictureBox1;
		
		/// <summary>
		/// These are cached server values, -1 until loaded. ApplyChanges compares the controls
		/// against them to decide what to write and whether a restart is needed, and updates each
		/// one after a successful write.
		/// </summary>
		private int streamCountRegistry = -1;
		private int ftpPortRegistry = -1;
		private int socketTimeoutRegistry = -1;
		private System.Windows.Forms.Label labelftp;
		private System.Windows.Forms.TextBox m_ftpPortNum;
		private System.Windows.Forms.Button m_override;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.RadioButton mxfRadioButton2;
		private System.Windows.Forms.CheckBox m_allowFtpOverwrites;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.RadioButton mxfRadioButton3;
		private System.Windows.Forms.RadioButton mxfRadioButton1;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.RadioButton refRadioButton2;
		private System.Windows.Forms.RadioButton refRadioButton1;
		/// <summary>
		/// Holds the reference movie type as read at load. Only GetReferenceMovieType sets it, and
		/// it stays -1 if that read throws, which keeps the reboot test in ApplyChanges false.
		/// </summary>
		private int referenceFileFormatRegistry = -1;
		private Label labelRunAsAdministrator;

		public ConfigPg()
		{
			InitializeComponent();
			// Enter presses OK and Esc presses Cancel from anywhere on the form.
			AcceptButton = applyBtn;
			CancelButton = cancelButton;
			System.Threading.Thread.Sleep(100);

			// It must run after InitializeComponent, because it writes into the controls created
			// there.
			OnSetActive();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Builds and lays out the controls. The port box starts disabled and the stream counter is
		/// limited to 4 through 20; these initial values are what the form shows when the server
		/// reads fail.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigPg));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.m_allowFtpOverwrites = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.m_override = new System.Windows.Forms.Button();
            this.m_ftpPortNum = new System.Windows.Forms.TextBox();
            this.labelftp = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.socketTimeout = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.maxFtpStreams = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.applyBtn = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.mxfRadioButton3 = new System.Windows.Forms.RadioButton();
            this.mxfRadioButton2 = new System.Windows.Forms.RadioButton();
            this.mxfRadioButton1 = new System.Windows.Forms.RadioButton();
            this.cancelButton = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.refRadioButton2 = new System.Windows.Forms.RadioButton();
            this.refRadioButton1 = new System.Windows.Forms.RadioButton();
            this.labelRunAsAdministrator = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxFtpStreams)).BeginInit();
            this.groupBox4.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.m_allowFtpOverwrites);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.m_override);
            this.groupBox1.Controls.Add(this.m_ftpPortNum);
            this.groupBox1.Controls.Add(this.labelftp);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.socketTimeout);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.maxFtpStreams);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(10, 19);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(536, 194);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "FTP Server Configuration Settings";
            // 
            // m_allowFtpOverwrites
            // 
            this.m_allowFtpOverwrites.Location = new System.Drawing.Point(280, 159);
            this.m_allowFtpOverwrites.Name = "m_allowFtpOverwrites";
            this.m_allowFtpOverwrites.Size = new System.Drawing.Size(44, 17);
            this.m_allowFtpOverwrites.TabIndex = 5;
            this.m_allowFtpOverwrites.Text = "Yes";
            this.m_allowFtpOverwrites.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(146, 159);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(120, 17);
            this.label3.TabIndex = 9;
            this.label3.Text = "Allow FTP Overwrite:";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // m_override
            // 
            this.m_override.Location = new System.Drawing.Point(384, 120);
            this.m_override.Name = "m_override";
            this.m_override.Size = new System.Drawing.Size(75, 23);
            this.m_override.TabIndex = 4;
            this.m_override.Text = "Override";
            this.m_override.Click += new System.EventHandler(this.m_override_Click);
            // 
            // m_ftpPortNum
            // 
            this.m_ftpPortNum.Enabled = false;
            this.m_ftpPortNum.Location = new System.Drawing.Point(280, 120);
            this.m_ftpPortNum.Name = "m_ftpPortNum";
            this.m_ftpPortNum.Size = new System.Drawing.Size(100, 20);
            this.m_ftpPortNum.TabIndex = 3;
            this.m_ftpPortNum.Text = "21";
            this.m_ftpPortNum.Leave += new System.EventHandler(this.m_ftpPortNum_Leave);
            // 
            // labelftp
            // 
            this.labelftp.Location = new System.Drawing.Point(211, 120);
            this.labelftp.Name = "labelftp";
            this.labelftp.Size = new System.Drawing.Size(56, 23);
            this.labelftp.TabIndex = 6;
            this.labelftp.Text = "FTP Port :";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(32, 32);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 50);
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            // 
            // socketTimeout
            // 
            this.socketTimeout.Location = new System.Drawing.Point(280, 80);
            this.socketTimeout.Name = "socketTimeout";
            this.socketTimeout.Size = new System.Drawing.Size(112, 20);
            this.socketTimeout.TabIndex = 2;
            this.socketTimeout.Text = "60";
            this.socketTimeout.Leave += new System.EventHandler(this.socketTimeout_Leave);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(96, 80);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(176, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "FTP Data Socket Timeout (secs) :";
            // 
            // maxFtpStreams
            // 
            this.maxFtpStreams.Location = new System.Drawing.Point(280, 40);
            this.maxFtpStreams.Maximum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.maxFtpStreams.Minimum = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.maxFtpStreams.Name = "maxFtpStreams";
            this.maxFtpStreams.Size = new System.Drawing.Size(120, 20);
            this.maxFtpStreams.TabIndex = 1;
            this.maxFtpStreams.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.maxFtpStreams.Validating += new System.ComponentModel.CancelEventHandler(this.maxFtpStreams_Validating);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(168, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(104, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Max FTP Streams :";
            // 
            // applyBtn
            // 
            this.applyBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.applyBtn.Location = new System.Drawing.Point(385, 401);
            this.applyBtn.Name = "applyBtn";
            this.applyBtn.Size = new System.Drawing.Size(75, 23);
            this.applyBtn.TabIndex = 11;
            this.applyBtn.Text = "OK";
            this.applyBtn.Click += new System.EventHandler(this.applyBtn_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.mxfRadioButton3);
            this.groupBox4.Controls.Add(this.mxfRadioButton2);
            this.groupBox4.Controls.Add(this.mxfRadioButton1);
            this.groupBox4.Location = new System.Drawing.Point(8, 229);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(538, 63);
            this.groupBox4.TabIndex = 7;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "MXF export type";
            // 
            // mxfRadioButton3
            // 
            this.mxfRadioButton3.AutoSize = true;
            this.mxfRadioButton3.Location = new System.Drawing.Point(317, 30);
            this.mxfRadioButton3.Name = "mxfRadioButton3";
            this.mxfRadioButton3.Size = new System.Drawing.Size(99, 17);
            this.mxfRadioButton3.TabIndex = 8;
            this.mxfRadioButton3.TabStop = true;
            this.mxfRadioButton3.Text = "ARD and 377-1";
            this.mxfRadioButton3.UseVisualStyleBackColor = true;
            // 
            // mxfRadioButton2
            // 
            this.mxfRadioButton2.AutoSize = true;
            this.mxfRadioButton2.Location = new System.Drawing.Point(192, 30);
            this.mxfRadioButton2.Name = "mxfRadioButton2";
            this.mxfRadioButton2.Size = new System.Drawing.Size(52, 17);
            this.mxfRadioButton2.TabIndex = 7;
            this.mxfRadioButton2.TabStop = true;
            this.mxfRadioButton2.Text = "377-1";
            this.mxfRadioButton2.UseVisualStyleBackColor = true;
            // 
            // mxfRadioButton1
            // 
            this.mxfRadioButton1.AutoSize = true;
            this.mxfRadioButton1.Location = new System.Drawing.Point(44, 30);
            this.mxfRadioButton1.Name = "mxfRadioButton1";
            this.mxfRadioButton1.Size = new System.Drawing.Size(52, 17);
            this.mxfRadioButton1.TabIndex = 6;
            this.mxfRadioButton1.TabStop = true;
            this.mxfRadioButton1.Text = "377M";
            this.mxfRadioButton1.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(471, 401);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 12;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.refRadioButton2);
            this.groupBox3.Controls.Add(this.refRadioButton1);
            this.groupBox3.Location = new System.Drawing.Point(10, 307);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(536, 65);
            this.groupBox3.TabIndex = 9;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Reference movie generation";
            // 
            // refRadioButton2
            // 
            this.refRadioButton2.AutoSize = true;
            this.refRadioButton2.Location = new System.Drawing.Point(190, 27);
            this.refRadioButton2.Name = "refRadioButton2";
            this.refRadioButton2.Size = new System.Drawing.Size(136, 17);
            this.refRadioButton2.TabIndex = 10;
            this.refRadioButton2.Text = "Quicktime reference file";
            this.refRadioButton2.UseVisualStyleBackColor = true;
            // 
            // refRadioButton1
            // 
            this.refRadioButton1.AutoSize = true;
            this.refRadioButton1.Location = new System.Drawing.Point(42, 27);
            this.refRadioButton1.Name = "refRadioButton1";
            this.refRadioButton1.Size = new System.Drawing.Size(103, 17);
            this.refRadioButton1.TabIndex = 9;
            this.refRadioButton1.TabStop = true;
            this.refRadioButton1.Text = "No reference file";
            this.refRadioButton1.UseVisualStyleBackColor = true;
            // 
            // labelRunAsAdministrator
            // 
            this.labelRunAsAdministrator.AutoSize = true;
            this.labelRunAsAdministrator.Location = new System.Drawing.Point(156, 406);
            this.labelRunAsAdministrator.Name = "labelRunAsAdministrator";
            this.labelRunAsAdministrator.Size = new System.Drawing.Size(218, 13);
            this.labelRunAsAdministrator.TabIndex = 14;
            this.labelRunAsAdministrator.Text = "To apply settings, please run as administrator";
            // 
            // ConfigPg
            // 
            this.ClientSize = new System.Drawing.Size(555, 432);
            this.Controls.Add(this.labelRunAsAdministrator);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.applyBtn);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ConfigPg";
            this.Text = "K2 Central Config";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxFtpStreams)).EndInit();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		/// <summary>
		/// Any failure to get or test the current Windows identity yields false, so the form falls
		/// back to view-only mode.
		/// </summary>
		public static bool IsUserAdministrator()
		{
			bool isAdmin;
			try
			{
				WindowsIdentity user = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(user);
				isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (UnauthorizedAccessException)
			{
				isAdmin = false;
			}
			catch (Exception)
			{
				isAdmin = false;
			}
			return isAdmin;
		}

		private bool OnSetActive()
		{
			// Non-administrators keep the run-as-administrator notice visible and lose the OK
			// button, but the values below still load.
			if (ConfigPg.IsUserAdministrator())
			{
				labelRunAsAdministrator.Visible = false;
			}
			else
			{
				applyBtn.Enabled = false;
			}

			try
			{
				// Each value is applied only when its getter returns true; otherwise the control
				// keeps its designer default.
				if (CentralServer.GetFtpStreamCount( out streamCountRegistry))
				{
					// A stored count outside 4 to 20 makes NumericUpDown throw
					// ArgumentOutOfRangeException, which lands in the catch below. For example, a
					// stored 32 sets the timeout and port to 60 and 21 even though they were never
					// read.
					maxFtpStreams.Value = streamCountRegistry;
				}

				if (CentralServer.GetFtpDataSocketTimeout( out socketTimeoutRegistry))
				{
					socketTimeout.Text = socketTimeoutRegistry.ToString();
				}
				if (CentralServer.GetFtpPort(out ftpPortRegistry))
				{
					m_ftpPortNum.Text = ftpPortRegistry.ToString();
				}
			}
			catch (Exception)
			{
				// These fallbacks match the designer's initial control values, so the caches agree
				// with what is displayed.
				streamCountRegistry = 4;
				socketTimeoutRegistry = 60;
				socketTimeout.Text = "60";
				ftpPortRegistry = 21;
				m_ftpPortNum.Text = "21";
			}
			// These three calls sit outside the try and handle their own failures.
			GetMXFExportType();
			GetFtpOverwrite();
			GetReferenceMovieType();
			return true;
		}

		private void maxFtpStreams_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Blocks the focus change when the value is outside the 4 to 20 range set in
			// InitializeComponent.
			if ((maxFtpStreams.Value > maxFtpStreams.Maximum) || (maxFtpStreams.Value < maxFtpStreams.Minimum))
			{
				e.Cancel = true;
			}
		}

		private void applyBtn_Click(object sender, System.EventArgs e)
		{
			// Enter clicks OK without leaving a text box, so the boxes' checks run here as well.
			socketTimeout_Leave(sender, e);
			m_ftpPortNum_Leave(sender, e);
			// The form closes whenever ApplyChanges returns true, which it does unless the user
			// picks Cancel at a restart prompt.
			if (ApplyChanges())
			{
				this.Close();
			}	
		}

		private bool ApplyChanges()
		{
			// Only port and socket timeout changes need the FTP service restarted. The Leave
			// handlers, also run by OK, have already replaced invalid text with the stored value.
			bool bRestartFtpService = (Convert.ToInt32(m_ftpPortNum.Text) != ftpPortRegistry) ||
									  (int.Parse(socketTimeout.Text) != socketTimeoutRegistry);
			// A reboot is needed when the reference setting switches between none (0) and
			// QuickTime (any positive value). For example, a stored 0 with the QuickTime button
			// checked, or a stored 1 with the none button checked.
			bool bReboot = ((referenceFileFormatRegistry == 0) && (refRadioButton2.Checked)) ||
						   ((referenceFileFormatRegistry > 0) && (refRadioButton1.Checked));

			// The reboot prompt takes precedence. If a reboot is needed but declined, the FTP
			// restart is neither offered nor done.
			if (bReboot)
			{
				DialogResult result = MessageBox.Show(
					"In order to apply the specified changes, the K2 Central server needs to be restarted.\r\nRestart the system now?\r\n\r\nIf \"No\" the K2 Central server will need to be manually rebooted at a later time.",
					"K2 Central system needs to be restarted",
					MessageBoxButtons.YesNoCancel,
					MessageBoxIcon.Question);
				// Cancel leaves the form open with nothing saved.
				if (DialogResult.Cancel == result)
				{
					return false;
				}
				// No still saves everything below but skips both the reboot and the FTP restart.
				if (DialogResult.No == result)
				{
					bReboot = false;
					bRestartFtpService = false;
				}
			}
			else if (bRestartFtpService)
			{
				DialogResult result = MessageBox.Show(
					"In order to apply the specified changes, the FTP service needs to be restarted.  This will cause any ongoing FTP transfers to fail.\r\nRestart the FTP service now?\r\n\r\nIf \"No\" the FTP service will need to be restarted or the server will need to be manually rebooted at a later time.",
					"FTP service needs to be restarted",
					MessageBoxButtons.YesNoCancel,
					MessageBoxIcon.Question);
				if (DialogResult.Cancel == result)
				{
					return false;
				}
				if (DialogResult.No == result)
				{
					bRestartFtpService = false;
				}
			}

			#region Save Settings to Windows Registry
			// Each FTP setting is written only when it differs from its cache. A failed write
			// shows CentralServer.LastError and puts the cached value back into the control. A
			// successful one updates the cache, so later comparisons see the setting as unchanged.
			if (streamCountRegistry != maxFtpStreams.Value)
			{
				if (!CentralServer.SetFtpStreamCount(Convert.ToInt32(maxFtpStreams.Value)))
				{
					MessageBox.Show(
						String.Format("Could not modify the stream count.  {0}", CentralServer.LastError),
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					maxFtpStreams.Value = Convert.ToDecimal(streamCountRegistry);
				}
				else
				{
					streamCountRegistry = Convert.ToInt32(maxFtpStreams.Value);
				}
			}

			if (int.Parse(socketTimeout.Text) != socketTimeoutRegistry)
			{
				if (!CentralServer.SetFtpDataSocketTimeout(Convert.ToInt32(socketTimeout.Text)))
				{
					MessageBox.Show(
						String.Format("Could not modify the socket timeout.  {0}", CentralServer.LastError),
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					socketTimeout.Text = socketTimeoutRegistry.ToString();
				}
				else
				{
					socketTimeoutRegistry = int.Parse(socketTimeout.Text);
				}
			}

			if (Convert.ToInt32(m_ftpPortNum.Text) != ftpPortRegistry)
			{
				if (!CentralServer.SetFtpPort(Convert.ToInt32(m_ftpPortNum.Text)))
				{
					MessageBox.Show(
						String.Format("Could not modify the FTP port.  {0}", CentralServer.LastError),
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					m_ftpPortNum.Text = ftpPortRegistry.ToString();
				}
				else
				{
					ftpPortRegistry = Convert.ToInt32(m_ftpPortNum.Text);
				}
			}

			// The remaining three setters compare against the server's current value themselves.
			// Their failures are shown only as warnings, so ApplyChanges still returns true.
			if (!SetFtpOverwrite())
			{
				MessageBox.Show(
					"Could not set the FTP overwrite setting on the server. Please check the event logs for more information.",
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}

			if (!SetMXFExportType())
			{
				MessageBox.Show(
					"Could not set the MXF export type on the server. Please check the event logs for more information.",
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}

			if (!SetReferenceMovieType())
			{
				MessageBox.Show(
					"Could not set the reference movie file type on the server. Please check the event logs for more information.",
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}
			#endregion

			#region Restart or reboot the system if necessary
			//Reboot the system if necessary
			if (bReboot)
			{
				DialogResult d = MessageBox.Show(
					"Are you sure you'd like to reboot the system?\r\n\r\n" +
					"Please verify that all clip activity on Summit clients, transfers, and third party editors are idle.",
					"Reboot confirmation",
					MessageBoxButtons.YesNo, 
					MessageBoxIcon.Question);

				if(DialogResult.Yes == d)
				{
					// Restarts Windows immediately, with no countdown.
					System.Diagnostics.Process.Start("shutdown.exe", "-r -t 0");
				}
			}
			else if (bRestartFtpService)
			{
				try
				{
					// Stop and start each wait for the state change, so this can block the UI
					// thread for about a minute. Any failure in either is reported here and does
					// not fail ApplyChanges.
					StopService("ftpd");
					StartService("ftpd");
				}
				catch (Exception ex)
				{
					MessageBox.Show("Failed to restart FTP service.  " + ex.Message);
				}
			}
			#endregion

			return true;
		}

		/// <summary>
		/// Get the WMI instance for the given service on the local machine.
		/// </summary>
		/// <param name="service">The name of the service to look for</param>
		/// <returns>The WMI instance for the service</returns>
		private ManagementObject GetServiceInstance(string service)
		{
			// Enumerates every Win32_Service instance and matches on Name without regard to case.
			// The match is returned undisposed for the caller to own, and the others are disposed
			// as the loop passes them. Returns null when nothing matches.
			using (ManagementClass managementClass = new ManagementClass(new ManagementPath("Win32_Service")))
			using (ManagementObjectCollection instances = managementClass.GetInstances())
			foreach (ManagementObject managementObject in instances)
			{
				if (managementObject["Name"].ToString().Equals(service, StringComparison.OrdinalIgnoreCase))
				{
					return managementObject;
				}
				managementObject.Dispose();
			}
			return null;
		}

		/// <summary>
		/// Stop the named service on the local machine
		/// </summary>
		/// <param name="service">The name of the service to stop</param>
		private void StopService(string service)
		{
			using (ManagementObject managementObject = GetServiceInstance(service))
			{
				// A missing service counts as already stopped, unlike StartService, which throws.
				if (managementObject == null)
				{
					return;
				}
				if (managementObject["State"].ToString().Equals("Stopped", StringComparison.OrdinalIgnoreCase))
				{
					return;
				}
				ManagementBaseObject methodParameters = managementObject.GetMethodParameters("StopService");
				ManagementBaseObject outParameters = managementObject.InvokeMethod("StopService", methodParameters, null);
				uint returnValue = Convert.ToUInt32(outParameters.Properties["ReturnValue"].Value);
				// A nonzero WMI ReturnValue means the service rejected the request.
				if (returnValue != 0)
				{
					throw new Exception(String.Format(
							"Unable to stop service \"{0}\".  Return value: {1}.",
							service,
							returnValue));
				}
			}
			// Polls up to 60 times, 500 ms apart, so about 30 seconds. It fetches a new instance
			// on each pass so the State value read reflects the service's current status.
			for (int i = 0; i < 60; i++)
			{
				using (ManagementObject managementObject = GetServiceInstance(service))
				{
					System.Threading.Thread.Sleep(500);
					if (managementObject["State"].ToString().Equals("Stopped", StringComparison.OrdinalIgnoreCase))
					{
						return;
					}
				}
			}
			throw new Exception(String.Format("Service \"{0}\" failed to stop in a timely manner", service));
		}

		/// <summary>
		/// Start the named service on the local machine
		/// </summary>
		/// <param name="service">Name of the service</param>
		private void StartService(string service)
		{
			using (ManagementObject managementObject = GetServiceInstance(service))
			{
				// A service that cannot be found cannot be started, so this case throws and the
				// caller's catch reports it.
				if (managementObject == null)
				{
					throw new Exception(String.Format(
						"Failed to find a service named \"{0}\".",
						service));
				}
				if (managementObject["State"].ToString().Equals("Running", StringComparison.OrdinalIgnoreCase))
				{
					return;
				}
				ManagementBaseObject methodParameters = managementObject.GetMethodParameters("StartService");
				ManagementBaseObject outParameters = managementObject.InvokeMethod("StartService", methodParameters, null);
				uint returnValue = Convert.ToUInt32(outParameters.Properties["ReturnValue"].Value);
				if (returnValue != 0)
				{
					throw new Exception(String.Format(
							"Unable to start service \"{0}\".  Return value: {1}.",
							service,
							returnValue));
				}
			}
			// Uses the same 60 by 500 ms wait as StopService, this time for the Running state.
			for (int i = 0; i < 60; i++)
			{
				using (ManagementObject managementObject = GetServiceInstance(service))
				{
					System.Threading.Thread.Sleep(500);
					if (managementObject["State"].ToString().Equals("Running", StringComparison.OrdinalIgnoreCase))
					{
						return;
					}
				}
			}
			throw new Exception(String.Format(
				"Service \"{0}\" on system {1} failed to start in a timely manner",
				service,
				Environment.MachineName));
		}

		private void socketTimeout_Leave(object sender, System.EventArgs e)
		{
			try
			{
				// Non-numeric or out-of-range text is replaced with the last stored timeout.
				Convert.ToInt32(socketTimeout.Text);
			}
			catch (Exception)
			{
				MessageBox.Show("The socket timeout value is invalid", "Error", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning);
				socketTimeout.Text = socketTimeoutRegistry.ToString();
			}
		}

		private void m_override_Click(object sender, System.EventArgs e)
		{
			// The port box is disabled at design time. This button is the only way to make it
			// editable, and it stays editable for the life of the form.
			m_ftpPortNum.Enabled = true;
		}

		private void m_ftpPortNum_Leave(object sender, System.EventArgs e)
		{
			try
			{
				// Non-numeric or out-of-range text is rejected; it is reset to the last stored port.
				int.Parse(m_ftpPortNum.Text);
			}
			catch(Exception)
			{
				MessageBox.Show("FTP port is not a valid number", "Error", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning);
				m_ftpPortNum.Text = ftpPortRegistry.ToString();
			}
		}

		private bool SetFtpOverwrite()
		{
			try
			{
				int	iFtpOverwrite = -1;
				// Re-reads the current server value rather than using a cache, so the write is
				// skipped when the checkbox already matches the server.
				CentralServer.GetFtpOverwrite(out iFtpOverwrite);
				int iNewFtpOverwrite = 0;
				if( m_allowFtpOverwrites.Checked )
					iNewFtpOverwrite= 1;

				if (iNewFtpOverwrite == iFtpOverwrite) //If is not changed then return
					return true;

				return CentralServer.SetFtpOverwrite(iNewFtpOverwrite);
			}
			catch
			{
				// Any exception, from the read or the write, reports failure to ApplyChanges.
				return false;
			}
		}

		private void GetFtpOverwrite()
		{
			try
			{
				int	iFtpOverwrite;
				CentralServer.GetFtpOverwrite(out iFtpOverwrite);
				// Any nonzero stored value shows as checked, and SetFtpOverwrite writes back only
				// 0 or 1.
				if( 0 != iFtpOverwrite )
					m_allowFtpOverwrites.Checked = true;
				else
					m_allowFtpOverwrites.Checked = false;
			}
			catch
			{
				m_allowFtpOverwrites.Checked = false;
			}
		}

		private bool SetMXFExportType()
		{
			try
			{
				int	iMxfExportType = -1;
				CentralServer.GetMXFExportType(out iMxfExportType);
				int iNewMxfExportType = 0;
				// The buttons map to 0, 1 and 2 in order, and with none checked the value stays 0.
				if( mxfRadioButton1.Checked )
					iNewMxfExportType = 0;
				else if( mxfRadioButton2.Checked )
					iNewMxfExportType = 1;
				else if( mxfRadioButton3.Checked )
					iNewMxfExportType = 2;

				if (iNewMxfExportType == iMxfExportType)// If it is not changed then return
					return true;

				return CentralServer.SetMXFExportType(iNewMxfExportType);
			}
			catch
			{
				return false;
			}
		}

		private void GetMXFExportType()
		{
			try
			{
				int	iMxfExportType;
				CentralServer.GetMXFExportType(out iMxfExportType);
				// Values other than 0, 1 and 2 select the first button, the same as the catch
				// branch.
				switch( iMxfExportType )
				{
					case 0:
						mxfRadioButton1.Select();
						break;
					case 1:
						mxfRadioButton2.Select();
						break;
					case 2:
						mxfRadioButton3.Select();
						break;
					default:
						mxfRadioButton1.Select();
						break;
				};
			}
			catch
			{
				mxfRadioButton1.Select();
			}
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private bool SetReferenceMovieType()
		{
			int	iRefMovieType = -1;
			CentralServer.GetReferenceMovieType(out iRefMovieType);

			int	iNewRefMovieType;
			// Only two values are written: 0 for the none button and 1 otherwise.
			if( refRadioButton1.Checked )
				iNewRefMovieType = 0;
			else
				iNewRefMovieType = 1;

			if (iNewRefMovieType == iRefMovieType)			// If not changed then just return
				return true;

			return CentralServer.SetReferenceMovieType(iNewRefMovieType);
		}

		private void GetReferenceMovieType()
		{
			try
			{
				int	iRefMovieType;
				CentralServer.GetReferenceMovieType(out iRefMovieType);
				// Cached for the reboot test in ApplyChanges.
				referenceFileFormatRegistry = iRefMovieType;
				switch( iRefMovieType )
				{
					case 0: 
						refRadioButton1.Select();
						break;
					// Any nonzero value is treated as QuickTime.
					default: 
						refRadioButton2.Select();
						break;
				};
			}
			catch
			{
				// When the read throws, the QuickTime button is selected and the cache stays -1.
				refRadioButton2.Select();
			}
		}
	}
}
