/*
 * Starts a single-instance Windows Forms tool that reaches a storage manager on a chosen server
 * over a .NET Remoting TCP channel and runs storage initialization there. On load it gets the
 * server name and credentials from the command line or dialogs, reads the ports, and builds a
 * remote proxy. It then loops on Login, starting the host service once when login fails for a
 * reason other than authentication or role. Only after the system-type check passes are the logger
 * and progress box created that the close, exit and initialize handlers use. Worker-thread events
 * come back to the UI thread through Invoke, and error or reboot outcomes decide the exit code.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.Remoting.Messaging;
using System.Reflection;
using System.Net;
using System.Threading;
using IxmeZo.Mseries.Security;
using IxmeZo.Mseries.AppServer;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using IxmeZo.Utility.ServerUtil;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace IxmeZo.Utility.StorageUtility.StorageInitializer
{

	/// <summary>
	/// Main window. On load it picks the server, signs in to its storage manager (starting the
	/// service once if needed) and exits unless the system is K2 Central; the button then runs
	/// storage initialization on a worker thread. Exit codes: 1 for a normal exit or a cancelled
	/// start-up dialog, 2 for connection, login or system type failures, 4 when an operation failed
	/// or a reboot was asked for.
	/// </summary>
	public class CMainForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ImageList storageImgList;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.ImageList toolBarImgList;
		private System.Windows.Forms.MenuItem menuAbout;
		private System.Windows.Forms.MenuItem menuFile;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.MenuItem menuHelp;
		private System.Windows.Forms.ContextMenu contextMenu;

		/// <summary>
		/// Remote storage manager proxy. It is replaced after a service start so the retried login
		/// uses a fresh proxy, and it is shared with each worker thread started by the initialize
		/// button.
		/// </summary>
		private IStorageMgr2 m_su = null;
		private AppServerMgrProxy m_appServerMgrProxy = null;
		/// <summary>
		/// Sent to remote calls through CallContext under the key "UserCredentials". It is replaced
		/// when a failed login is retried through the dialog.
		/// </summary>
		private UserCredentials m_userCredentials = null;
		/// <summary>
		/// The same user, password and domain as a NetworkCredential, passed to
		/// ThreadInitializeStorage.
		/// </summary>
		private NetworkCredential m_localCredentials = null;
		private CLogger m_logger = null;
		/// <summary>
		/// Created only at the end of a successful load. The closing and exit handlers call isBusy
		/// on it.
		/// </summary>
		CProgressBox m_progForm;
		/// <summary>
		/// Created in the constructor so the completion, error and reboot handlers can test Visible
		/// and hide it.
		/// </summary>
		private CProgressBarForm m_progBarForm = null;
		private bool m_isStandalone = false;
		private bool m_isK2Central = false;
		private int m_K2CentralType = 0;

		private string m_priFsmName = "";
		/// <summary>
		/// Set by the error and reboot handlers and never cleared. Once set, closing or exiting
		/// returns code 4 instead of 1.
		/// </summary>
		private bool m_failedOperation = false;
		/// <summary>
		/// Filled in Load from the channel settings for this assembly's name.
		/// </summary>
		private int m_storageMgrPortNum = 0;
		private int m_appServerMgrPortNum = 0;
		private int m_appServerMgrTimeout = 0;
		private System.Windows.Forms.Button buttonStorageInitialize;
		private System.Windows.Forms.ListView reportList;
		private System.Windows.Forms.ColumnHeader Command;
		private System.Windows.Forms.ColumnHeader Comment;
		private System.Windows.Forms.ColumnHeader StartTime;
		private System.Windows.Forms.ColumnHeader Progress;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// ResetSystemMode prompts only when this differs from 1.
		/// </summary>
		private int m_mode = 1;
		private System.Windows.Forms.CheckBox runContinuously;
		/// <summary>
		/// True when credentials came from the command line. An authentication failure then exits
		/// with 2 instead of offering a retry dialog.
		/// </summary>
		private bool m_cmdCredentials = false;


		public CMainForm()
		{
			InitializeComponent();
			m_progBarForm = new CProgressBarForm();
		}

		protected override void Dispose(bool disposing)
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
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CMainForm));
			this.storageImgList = new System.Windows.Forms.ImageList(this.components);
			this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuHelp = new System.Windows.Forms.MenuItem();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.toolBarImgList = new System.Windows.Forms.ImageList(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.buttonStorageInitialize = new System.Windows.Forms.Button();
			this.reportList = new System.Windows.Forms.ListView();
			this.Command = new System.Windows.Forms.ColumnHeader();
			this.Comment = new System.Windows.Forms.ColumnHeader();
			this.StartTime = new System.Windows.Forms.ColumnHeader();
			this.Progress = new System.Windows.Forms.ColumnHeader();
			this.label3 = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.runContinuously = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();

			storageImgList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("storageImgList.ImageStream")));
			storageImgList.TransparentColor = System.Drawing.Color.Transparent;
			storageImgList.Images.SetKeyName(0, "");
			storageImgList.Images.SetKeyName(1, "");
			storageImgList.Images.SetKeyName(2, "");
			storageImgList.Images.SetKeyName(3, "");
			storageImgList.Images.SetKeyName(4, "");
			storageImgList.Images.SetKeyName(5, "");
			storageImgList.Images.SetKeyName(6, "");
			storageImgList.Images.SetKeyName(7, "");
			storageImgList.Images.SetKeyName(8, "");

			mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																								menuFile,
																								menuHelp});
			menuFile.Index = 0;
			menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							menuExit});
			menuFile.Text = "&File";
			menuExit.Index = 0;
			menuExit.Text = "E&xit";
			menuExit.Click += new System.EventHandler(menuExit_Click);
			menuHelp.Index = 1;
			menuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							menuAbout});
			menuHelp.Text = "&Help";
			menuAbout.Index = 0;
			menuAbout.Text = "&About";
			menuAbout.Click += new System.EventHandler(menuAbout_Click);
			this.statusBar.Location = new System.Drawing.Point(0, 573);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(507, 22);
			this.statusBar.TabIndex = 3;
			this.statusBar.Text = "Ready";

			toolBarImgList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("toolBarImgList.ImageStream")));
			toolBarImgList.TransparentColor = System.Drawing.Color.Red;
			toolBarImgList.Images.SetKeyName(0, "");
			toolBarImgList.Images.SetKeyName(1, "");
			this.buttonStorageInitialize.Location = new System.Drawing.Point(15, 7);
			this.buttonStorageInitialize.Name = "buttonStorageInitialize";
			this.buttonStorageInitialize.Size = new System.Drawing.Size(142, 58);
			this.buttonStorageInitialize.TabIndex = 4;
			this.buttonStorageInitialize.Text = "&Initialize Storage";
			this.buttonStorageInitialize.UseVisualStyleBackColor = true;
			this.buttonStorageInitialize.Click += new System.EventHandler(this.buttonStorageInitialize_Click);
			// 
			// reportList
			// 
			this.reportList.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
			this.reportList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.Command,
																						this.Comment,
																						this.StartTime,
																						this.Progress});
			this.reportList.Location = new System.Drawing.Point(12, 90);
			this.reportList.Name = "reportList";
			this.reportList.Size = new System.Drawing.Size(483, 463);
			this.reportList.TabIndex = 5;
			this.reportList.UseCompatibleStateImageBehavior = false;
			this.reportList.View = System.Windows.Forms.View.Details;
			// 
			// Command
			// 
			this.Command.Text = "Command";
			this.Command.Width = 192;
			// 
			// Comment
			// 
			this.Comment.Text = "Comment";
			this.Comment.Width = 161;
			// 
			// StartTime
			// 
			this.StartTime.Text = "StartTime";
			this.StartTime.Width = 67;
			// 
			// Progress
			// 
			this.Progress.Text = "Progress";
			this.Progress.Width = 59;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(12, 66);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(100, 23);
			this.label3.TabIndex = 8;
			this.label3.Text = "Commands List:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// statusLabel
			// 
			this.statusLabel.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.statusLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.statusLabel.Location = new System.Drawing.Point(418, 18);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(80, 23);
			this.statusLabel.TabIndex = 7;
			this.statusLabel.Text = "Idle";
			this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label1
			// 
			this.label1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label1.Location = new System.Drawing.Point(330, 18);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 23);
			this.label1.TabIndex = 6;
			this.label1.Text = "Current Status:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// runContinuously
			// 
			this.runContinuously.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.runContinuously.AutoSize = true;
			this.runContinuously.Enabled = false;
			this.runContinuously.Location = new System.Drawing.Point(386, 57);
			this.runContinuously.Name = "runContinuously";
			this.runContinuously.Size = new System.Drawing.Size(109, 17);
			this.runContinuously.TabIndex = 9;
			this.runContinuously.Text = "Run Continuously";
			this.runContinuously.UseVisualStyleBackColor = true;
			this.runContinuously.Visible = false;
			// 
			// CMainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(507, 595);
			this.Controls.Add(this.runContinuously);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.reportList);
			this.Controls.Add(this.buttonStorageInitialize);
			this.Controls.Add(this.statusBar);
			this.DoubleBuffered = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Location = new System.Drawing.Point(100, 100);
			this.Menu = this.mainMenu;
			this.Name = "CMainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "IxmeZo Storage Initializer";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.CMainForm_Closing);
			this.Load += new System.EventHandler(this.CMainForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// The Mutex constructor sets this true only when this process created the named mutex,
			// so false means another instance already owns it.
			bool allowMultipleInstance;

			//check for another instance running
			string mutexName = System.Windows.Forms.Application.UserAppDataPath.Replace(@"\", "_");
			// The name comes from the per-user app data path with backslashes replaced, because a
			// backslash in a mutex name is read as a namespace separator. The result is one
			// instance per user and per path.
			System.Threading.Mutex mutex = new System.Threading.Mutex(true, mutexName, out allowMultipleInstance);
			if (!allowMultipleInstance)
			{
				return; //we are already running another instance
			}

			Application.EnableVisualStyles();
			Application.DoEvents();
			Application.Run(new CMainForm());

			// Keeps the mutex reachable until Run returns, so it is not collected and released
			// while the form is open.
			GC.KeepAlive(mutex);
		}

		/// <summary>
		/// Load main form. 
		/// </summary>
		/// <param name="sender">object sender</param>
		/// <param name="e">event args</param>
		private void CMainForm_Load(object sender, System.EventArgs e)
		{			
			// Drives the login loop. It is set only when another attempt should follow, either
			// after the retry dialog or after a service start.
			bool isFailToLogin = false;
			// Allows exactly one service-start attempt. After that, a second non-authentication
			// failure exits.
			bool isTimeToRetryLogin = true;

			//Get arguments from the command line.
			GetCmdLineArgs();

			string appName = Assembly.GetExecutingAssembly().GetName().Name;
			ChannelSettings.GetStorageUtilityChannelSettings(appName, out m_storageMgrPortNum);
			ChannelSettings.GetAppServiceChannelSettings(appName, out m_appServerMgrPortNum, out m_appServerMgrTimeout);

			// A client channel with no listening port. The second argument false turns off channel
			// security.
			TcpChannel tcpChan = new TcpChannel();
			ChannelServices.RegisterChannel(tcpChan, false);

			try
			{
				m_su = (IStorageMgr2)Activator.GetObject(typeof(IStorageMgr),
						"tcp://" + m_priFsmName + ":" + m_storageMgrPortNum + "/StorageMgr");
			}
			catch(Exception ex)
			{
				MessageBox.Show(this, "Failed to create the Storage Manager. " + ex.Message,
					"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Environment.Exit(2);
				return;
			}

			do
			{
				try
				{
					//Login to SM
					CallContext.SetData("UserCredentials", m_userCredentials);
					m_su.Login();
					CallContext.FreeNamedDataSlot("UserCredentials");
					isFailToLogin = false;
				}
				catch(AuthenticationException authEx)
				{
					// Command-line credentials are not re-prompted. Only dialog-supplied
					// credentials get a Yes/No retry.
					if (m_cmdCredentials == false)
					{
						if (DialogResult.Yes == MessageBox.Show(this,
							"Login to \"" + m_priFsmName + "\" failed. " + authEx.Message +
							". \r\nWould you like to retry?",
							"IxmeZo Storage Initializer", MessageBoxButtons.YesNo, MessageBoxIcon.Error))
						{
							isFailToLogin = true;

							// The retry dialog is not prefilled. Cancelling it exits with 2, and
							// accepting it replaces both credential fields before the loop
							// repeats.
							CLoginForm logForm = new CLoginForm();
							if (logForm.ShowDialog() != DialogResult.OK)
							{
								Environment.Exit(2);
								return;
							}
							m_userCredentials = new UserCredentials(logForm.UserName, logForm.Password, logForm.Domain, false);
							m_localCredentials = new NetworkCredential(logForm.UserName, logForm.Password, logForm.Domain);
						}
						else
						{
							Environment.Exit(2);
							return;
						}
					}
					else
					{
						Environment.Exit(2);
						return;
					}
				}
				catch(NotInRoleException)
				{
					MessageBox.Show(this, "You do not have sufficient privileges to launch the StorageInitializer on " + 
						m_priFsmName + ". You must be logged in with an account that has administrator privileges on that server.",
						"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Environment.Exit(2);
					return;
				}
				catch(Exception ex)
				{
					// Any other failure is treated as a stopped or unresponsive service. A
					// ThreadInitializeStorage is built with no proxy and no progress box only to
					// call StartService, and on success the loop logs in again through a new
					// proxy.
					if (isTimeToRetryLogin == true) 
					{
						//We have no idea whether the service is running or not. 
						//If we get the "exception request failed" excpetion, then we think the service is 
						//not running, otherwise, we think ServiceNotRespondingException is thrown.
						//No matter what problem happens, we try to manually start the service.
						//If start service ok, then retry the operation; otherwise, report error.
						ThreadInitializeStorage initStorageThread = new ThreadInitializeStorage( null, m_priFsmName, m_storageMgrPortNum, null, m_localCredentials );
						try 
						{
							initStorageThread.StartService( "StorageUtilityHost" );
							isFailToLogin = true;
							isTimeToRetryLogin = false;
							m_su = (IStorageMgr2)Activator.GetObject(typeof(IStorageMgr),
									"tcp://" + m_priFsmName + ":" + m_storageMgrPortNum + "/StorageMgr");
						}
						catch (Exception startServiceEx)
						{
							MessageBox.Show(this, "Login to " + m_priFsmName + " failed. " + ex.Message + "\r\nFailed to start service on " + m_priFsmName + " : " + startServiceEx.Message,
								"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
							Environment.Exit(2);
						}
					}
					else
					{
						MessageBox.Show(this, "Login to " + m_priFsmName + " failed. " + ex.Message,
							"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
						Environment.Exit(2);
					}
				}

			}while(isFailToLogin);

			//Check the system type and set the caption.
			try
			{
				// These three queries use the logged-in proxy. Only the IsK2Central result decides
				// whether the tool continues.
				m_isStandalone = m_su.IsStandalone();
				m_isK2Central = m_su.IsK2Central();
				m_K2CentralType = m_su.K2CentralType();
				if (m_isK2Central == true)
				{
					this.Text = "IxmeZo Storage Initializer for K2 Central";
				}
				else
				{
					string strMsg = "Storage Initializer must only be run on a K2 Central System.";
					MessageBox.Show(this, strMsg,"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Environment.Exit(2);
					return;
				}
			}
			catch(System.Runtime.InteropServices.COMException ex)
			{
				// The {0:x} format prints the signed error code as hex, so -2147467259 appears as
				// "80004005".
				string strMsg = string.Format("Failed to get the machine mode. Error code: {0:x}.", ex.ErrorCode);
				MessageBox.Show(this, strMsg, "IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Environment.Exit(2);
				return;
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Failed to get the machine mode. " + ex.Message, 
					"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Environment.Exit(2);
				return;
			}

			// If Load exits earlier, these stay null.
			m_logger = new CLogger(m_priFsmName, m_storageMgrPortNum);
			m_progForm = new CProgressBox(m_logger, reportList, statusLabel, runContinuously);

		}
		/// <summary>
		/// Closing is cancelled while work is in progress. Otherwise Environment.Exit ends the
		/// process here with 4 after any failure or reboot request, else 1.
		/// </summary>
		private void CMainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (m_progForm.isBusy() == true)
			{
				MessageBox.Show(this, "There are tasks in progress. See the progress report for details.", "IxmeZo Storage Initializer",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				e.Cancel = true;
				return;
			}
			ResetSystemMode();
			if (m_failedOperation) Environment.Exit(4);
			else Environment.Exit(1);
		}
		/// <summary>
		/// Same rules as closing the window, but a busy state just returns because there is no
		/// close to cancel.
		/// </summary>
		private void menuExit_Click(object sender, System.EventArgs e)
		{
			if (m_progForm.isBusy() == true)
			{
				MessageBox.Show(this, "There are tasks in progress. See the progress report for details.", "IxmeZo Storage Initializer",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			ResetSystemMode();
			if (m_failedOperation) Environment.Exit(4);
			else Environment.Exit(1);
		}

		/// <summary>
		/// Shows the executing assembly's version. Any failure, including the dialog itself,
		/// produces one generic error box.
		/// </summary>
		private void menuAbout_Click(object sender, System.EventArgs e)
		{
			try 
			{
				System.Reflection.AssemblyName name = System.Reflection.Assembly.GetExecutingAssembly().GetName();
				string utilVersion = name.Version.ToString();
				CAboutForm aboutForm = new CAboutForm(utilVersion);
				aboutForm.ShowDialog();
			}
			catch
			{
				MessageBox.Show(this, "Failed to get the software version information.", 
							"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Subscribe to the events we want to receive when the initStorageThread raises them.
		/// </summary>
		/// <remarks>
		/// After all events are registered, the thread will be ready to start work.
		/// </remarks>
		public void Subscribe(ThreadInitializeStorage initStorageThread)
		{	
			// Must run before the worker thread starts, because the events are raised on that
			// thread and a missed subscription loses the outcome.
			initStorageThread.onInitStorageComplete += new ThreadInitializeStorage.InitStorageCompleteHandler(onInitStorageComplete);
			initStorageThread.onInitStorageReboot += new ThreadInitializeStorage.InitStorageRebootHandler(onInitStorageReboot);
			initStorageThread.onInitStorageError += new ThreadInitializeStorage.InitStorageErrorHandler(onInitStorageError);
		}
		/// <summary>
		/// Delegates used to marshal worker-thread events onto the UI thread through Invoke.
		/// </summary>
		private delegate void InitStorageCompleteDelegate();
		private delegate void InitStorageErrorDelegate(string msg);
		private delegate void InitStorageRebootDelegate(string msg);
		/// <summary>
		/// Runs on the UI thread. It hides the progress bar, re-enables the button, reports the
		/// message and marks the session as failed so the exit code becomes 4.
		/// </summary>
		private void InitStorageError(string msg)
		{
			statusBar.Text = "Making file system failed.";
			Thread.Sleep(100);
			if (m_progBarForm.Visible) m_progBarForm.Hide();
			if (!buttonStorageInitialize.Enabled)
				buttonStorageInitialize.Enabled = true;

			MessageBox.Show(this,
				"Operation failed.\r\n" + msg,
				"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
			m_failedOperation = true;
			return;
		}
		public void onInitStorageError(Object threadObj, MsgEventArgs args)
		{
			InitStorageErrorDelegate deleg = new InitStorageErrorDelegate(InitStorageError);
			// Invoke blocks the worker thread until this handler, including its message box,
			// returns.
			Invoke(deleg, new object[] {args.Message});
		}     
		/// <summary>
		/// An empty or null step gives the generic prompt, and otherwise the step label is
		/// included. Answering Yes calls Reboot on the server. Either answer marks the session
		/// failed, so the exit code is 4.
		/// </summary>
		private void InitStorageReboot(string step)
		{
			statusBar.Text = m_priFsmName + " needs to be rebooted.";
			Thread.Sleep(100);
			if (m_progBarForm.Visible) m_progBarForm.Hide();
			if (!buttonStorageInitialize.Enabled)
				buttonStorageInitialize.Enabled = true;

			DialogResult retVal;
			if ( String.IsNullOrEmpty( step ) == true )
			{
				retVal = MessageBox.Show(this,
					string.Format("{0} needs to reboot.\r\nClick yes to reboot now, or no to manually reboot later.", m_priFsmName),
					"IxmeZo Storage Initializer", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
			}
			else
			{
				retVal = MessageBox.Show(this, string.Format("{0} needs to reboot.\r\n (An issue occurred in step labeled: {1} that will be resolved by rebooting the server).\r\n\r\nClick yes to reboot now, or no to manually reboot later.", m_priFsmName, step),
					"IxmeZo Storage Initializer", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
			}

			if (retVal == DialogResult.Yes)
			{
				m_su.Reboot();
				MessageBox.Show(this, "Reboot initiated on " + m_priFsmName, "IxmeZo Storage Initializer");
				statusBar.Text = "Reboot initiated"; 
			}
			m_failedOperation = true;
		}
		public void onInitStorageReboot(Object threadObj, MsgEventArgs args)
		{
			InitStorageRebootDelegate deleg = new InitStorageRebootDelegate(InitStorageReboot);
			Invoke(deleg, new object[] {args.Message});
		}
		/// <summary>
		/// Handles the initialize storage complete event.
		/// </summary>
		private void InitializeStorageComplete()
		{
			statusBar.Text = "Initialize Storage operation complete.";
			if (m_progBarForm.Visible) m_progBarForm.Hide();
			if (!buttonStorageInitialize.Enabled)
				buttonStorageInitialize.Enabled = true;

			MessageBox.Show(this,
				"Initialize Storage Operation Succeeded.",
				"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Information);

		}
		/// <summary>
		/// The completion path does not touch m_failedOperation, so an earlier failure still yields
		/// exit code 4.
		/// </summary>
		public void onInitStorageComplete(Object threadObj, EventArgs args)
		{
			InitStorageCompleteDelegate deleg = new InitStorageCompleteDelegate(InitializeStorageComplete);
			Invoke(deleg, new object[] {});

		}
		/// <summary>
		/// Element 0 is the program path. Element 1 is the server, and elements 2 to 4 are user,
		/// password and domain. For "StorageInitializer.exe srv01 admin pw DOM" no dialogs appear
		/// and m_cmdCredentials becomes true. If any of elements 2 to 4 is empty or missing, the
		/// login dialog appears prefilled with "administrator". Cancelling either dialog exits with
		/// 1.
		/// </summary>
		private void GetCmdLineArgs()
		{
			string[] argArray = System.Environment.GetCommandLineArgs();

			if ((argArray.Length >= 2) && (argArray[1].Length > 0))
				m_priFsmName = argArray[1];
			else
			{
				CFsmNameForm fsmNameForm = new CFsmNameForm(true);
				fsmNameForm.SetFsmName("localhost");
				if (fsmNameForm.ShowDialog() != DialogResult.OK)
				{
					Environment.Exit(1);
					return;
				}
				m_priFsmName = fsmNameForm.GetFsmName();
			}

			if ((argArray.Length >= 5) && (argArray[2].Length > 0) && (argArray[3].Length > 0) && (argArray[4].Length > 0)) 
			{
				m_cmdCredentials = true;
				m_userCredentials = new UserCredentials(argArray[2], argArray[3], argArray[4], true);
				m_localCredentials = new NetworkCredential(argArray[2], argArray[3], argArray[4]);
			}
			else 
			{
				m_cmdCredentials = false;
				CLoginForm logForm = new CLoginForm();
				logForm.SetUserName("administrator");
				if (logForm.ShowDialog() != DialogResult.OK)
				{
					Environment.Exit(1);
					return;
				}
				m_userCredentials = new UserCredentials(logForm.UserName, logForm.Password, logForm.Domain, false);
				m_localCredentials = new NetworkCredential(logForm.UserName, logForm.Password, logForm.Domain);
			}

			// Places the credentials in the UI thread's call context before any remote call is
			// made.
			CallContext.SetData("UserCredentials", m_userCredentials);
		}

		/// <summary>
		/// The button stays disabled until the complete, error or reboot handler re-enables it.
		/// Each click creates a new worker and thread.
		/// </summary>
		private void buttonStorageInitialize_Click(object sender, System.EventArgs e)
		{
			try
			{
				buttonStorageInitialize.Enabled = false;
				ThreadInitializeStorage initStorageThread = new ThreadInitializeStorage(m_su, m_priFsmName, m_storageMgrPortNum, m_progForm, m_localCredentials);
				Subscribe(initStorageThread);
				Thread thr = new Thread(new ThreadStart(initStorageThread.InitializeStorageProc));
				thr.Start();
				statusBar.Text = "Initializing storage...";
			}
			catch(Exception) {}
		}

		/// <summary>
		/// Asks only for a standalone system whose mode differs from 1, and sets SystemMode to
		/// "Normal" with the credentials in the call context.
		/// </summary>
		private void ResetSystemMode()
		{
			if (m_isStandalone && m_mode != 1)
			{
				if (DialogResult.Yes == MessageBox.Show(this, "Would you like to set the system back to online mode?",
					"IxmeZo Storage Initializer", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
				{
					try
					{
						CallContext.SetData("UserCredentials", m_userCredentials);
						m_appServerMgrProxy.SystemMode = "Normal";
					}
					catch(Exception)
					{
						MessageBox.Show(this, "Failed to set the system to online mode.", 
							"IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
		}

	}
}
