/*
 * Runs the storage initializer end to end in separate mono processes. A test may install
 * StorageUtilityHost.exe as a service and/or start it on a free loopback port. It then runs
 * Driver.exe with the initializer's command line, the answers for its message boxes and whether to
 * click Initialize Storage. It checks the exit code, the report lines the driver wrote and the
 * host's log. The constructor's port reaches the host through --port and the registry through
 * StorageUtilityPort. MainFormMenuTests instead build CMainForm in this process and click its
 * private menu items through reflection.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using IxmeZo.Utility.StorageUtility.StorageInitializer;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The storage initializer started as its user starts it (through the test driver, which
	/// plays the user) against the storage manager stand-in on a loopback port.
	/// </summary>
	public class StorageInitializerTests : RegistryTest, IDisposable
	{
		private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		private readonly int port;
		private readonly string hostLog = Path.GetTempFileName();
		private readonly string report = Path.GetTempFileName();
		private Process host;

		public StorageInitializerTests()
		{
			// Port 0 lets the system pick a free port; the listener is stopped at once so the host
			// can bind that port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Write(IxmeZoKey + @"\Channels", "StorageUtilityPort", port);
		}

		public void Dispose()
		{
			object started = Read(ServicesKey + @"\StorageUtilityHost", "ProcessId");
			if (started != null) Process.GetProcessById((int)started).Kill();
			if (host != null && !host.HasExited) host.Kill();
		}

		private static Process Mono(string exe, string arguments, params string[] environment)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + arguments) { UseShellExecute = false };
			for (int i = 0; i < environment.Length; i += 2)
				start.EnvironmentVariables[environment[i]] = environment[i + 1];
			return Process.Start(start);
		}

		private string HostOptions(string options)
		{
			return string.Format("--port {0} --log \"{1}\" --password secret {2}", port, hostLog, options);
		}

		private void StartHost(string options = "")
		{
			host = Mono("StorageUtilityHost.exe", HostOptions(options));
			// hostLog already exists, empty, from GetTempFileName, so it can be read before the
			// host writes; the wait gives up after 100 × 100 ms and the test goes on.
			for (int i = 0; i < 100 && !File.ReadAllText(hostLog).Contains("Serving"); i++)
				System.Threading.Thread.Sleep(100);
		}

		private void Install(string options = "")
		{
			// Waits for the --install run to end, after which the host exists as the
			// StorageUtilityHost service that the initializer can start.
			Mono("StorageUtilityHost.exe", "--install " + HostOptions(options)).WaitForExit();
		}

		/// <summary>
		/// Runs the initializer with these arguments to its exit, answering its boxes; gives its
		/// exit code and the driver's report.
		/// </summary>
		private int Run(string arguments, string answers, bool initialize = false)
		{
			// answers is the comma-separated list that the driver turns, in order, into
			// DialogResult values.
			using (Process initializer = Mono("Driver.exe", arguments, "DRIVER_REPORT", report, "DRIVER_ANSWERS", answers, "DRIVER_INITIALIZE", initialize ? "1" : "0"))
			{
				// The run gets 90 seconds; on timeout, the report so far goes into the exception.
				if (!initializer.WaitForExit(90000))
				{
					initializer.Kill();
					throw new TimeoutException("The storage initializer did not end: " + File.ReadAllText(report));
				}
				return initializer.ExitCode;
			}
		}

		private string[] Report(string kind)
		{
			// A line "box: Caption | Text" read with kind "box" gives "Caption | Text".
			return File.ReadAllLines(report).Where(line => line.StartsWith(kind + ": ")).Select(line => line.Substring(kind.Length + 2)).ToArray();
		}

		[Fact]
		public void CommandLineCredentialsSignInWithoutDialogs()
		{
			StartHost();
			Assert.Equal(1, Run("localhost administrator secret WORKGROUP", ""));
			// With the credentials on the command line, neither dialog nor any box appears.
			Assert.Empty(Report("box").Concat(Report("CFsmNameForm")).Concat(Report("CLoginForm")));
			Assert.Equal(new[] { "IxmeZo Storage Initializer for K2 Central" }, Report("caption"));
			Assert.Contains("Login by administrator.", File.ReadAllText(hostLog));
		}

		[Fact]
		public void WithoutArgumentsItAsksForTheServerAndTheCredentials()
		{
			// The host accepts an empty password here, so the dialogs' prefilled values sign in.
			StartHost("--password \"\"");
			Assert.Equal(1, Run("", ""));
			Assert.Equal(new[] { "localhost" }, Report("CFsmNameForm"));
			Assert.Equal(new[] { "administrator" }, Report("CLoginForm"));
		}

		[Fact]
		public void ARefusedLoginOffersARetryOrExitsWithTwoForCommandLineCredentials()
		{
			StartHost();
			// Yes retries after the first refused login, and No to the second ends the run with 2.
			Assert.Equal(2, Run("", "Yes,No"));
			// The retry's login dialog comes empty.
			Assert.Equal(new[] { "administrator", "" }, Report("CLoginForm"));
			Assert.Equal(2, Report("box").Count(box => box.Contains("failed. The user name or password is incorrect")));

			// Report lines are appended, so the file is emptied before the second run.
			File.WriteAllText(report, "");
			Assert.Equal(2, Run("localhost administrator wrong WORKGROUP", ""));
			Assert.Empty(Report("box"));
		}

		[Fact]
		public void AStorageManagerThatDoesNotAnswerIsStartedAsAServiceAndLoginRetried()
		{
			// Installed but not started: the test expects the initializer to start the service
			// through WMI and then sign in.
			Install();
			Assert.Equal(1, Run("localhost administrator secret WORKGROUP", ""));
			Assert.Equal("Running", Read(ServicesKey + @"\StorageUtilityHost", "State"));
			Assert.Contains("Login by administrator.", File.ReadAllText(hostLog));
		}

		[Fact]
		public void ASystemThatIsNotK2CentralIsRefused()
		{
			StartHost("--not-k2central");
			Assert.Equal(2, Run("localhost administrator secret WORKGROUP", ""));
			Assert.Equal(new[] { "IxmeZo Storage Initializer | Storage Initializer must only be run on a K2 Central System." }, Report("box"));
		}

		[Fact]
		public void InitializeStorageBindsMakesMountsAndSharesTheStorage()
		{
			// The host is both installed and started with four disks; OK answers the success box,
			// and true has the driver click Initialize Storage.
			Install("--disks 4");
			StartHost("--disks 4");
			Assert.Equal(1, Run("localhost administrator secret WORKGROUP", "OK", true));
			Assert.Equal(new[] { "IxmeZo Storage Initializer | Initialize Storage Operation Succeeded." }, Report("box"));
			string log = File.ReadAllText(hostLog);
			Assert.Contains("Bound LUN0 over Disk00, Disk01.", log);
			Assert.Contains("Bound LUN1 over Disk02, Disk03.", log);
			Assert.Contains("Made the media file system over LUN0, LUN1.", log);
			Assert.Contains("Mounted the media volume.", log);
			Assert.Contains("INFO StorageInitializer: Sharing media file system - Successfully created V share, pointing to V:\\.", log);
			Assert.Equal(@"P:\", Read(ServicesKey + @"\LanmanServer\Shares\Proxy", "Path"));
			Assert.Equal(@"V:\", Read(ServicesKey + @"\LanmanServer\Shares\V", "Path"));
			Assert.Equal("Running", Read(ServicesKey + @"\svrmon", "State"));
			Assert.All(Report("row"), row => Assert.EndsWith("| 100%", row));
		}

		private void BindALun()
		{
			// RegisterChannel fails for a second channel named tcp, so the channel is registered
			// once per process.
			if (ChannelServices.GetChannel("tcp") == null)
				ChannelServices.RegisterChannel(new TcpChannel(), false);
			IStorageMgr storage = (IStorageMgr)Activator.GetObject(typeof(IStorageMgr), "tcp://localhost:" + port + "/StorageMgr");
			long lun;
			// Binds a LUN over Disk00 and Disk01 outside the initializer, so the initializer finds
			// storage already bound.
			storage.BindLun("IxmeZo", "Controller0", 3, new ArrayList { "Disk00", "Disk01" }, 0, 1, 0, out lun);
		}

		[Fact]
		public void BoundLunsAskForConfirmationAndNoCancels()
		{
			StartHost("--disks 4");
			BindALun();
			// No to the re-initialize question, then OK to the failure box; the run exits with 4.
			Assert.Equal(4, Run("localhost administrator secret WORKGROUP", "No,OK", true));
			Assert.Equal(new[] { "Would you like to re-initialize media storage?", "IxmeZo Storage Initializer" }, Report("box").Select(box => box.Split('|')[0].Trim()));
			Assert.EndsWith("Operation failed. Canceled by user", Report("box")[1]);
			Assert.Contains("Bound LUN0 over Disk00, Disk01.", File.ReadAllText(hostLog));
			Assert.DoesNotContain("Cleared", File.ReadAllText(hostLog));
		}

		[Fact]
		public void ConfirmedReinitializationEndsByAskingToRebootTheServer()
		{
			Install("--disks 4");
			StartHost("--disks 4");
			BindALun();
			// Yes to re-initialize, Yes to the reboot question, then OK to the last box.
			Assert.Equal(4, Run("localhost administrator secret WORKGROUP", "Yes,Yes,OK", true));
			Assert.Equal(new[] { "Would you like to re-initialize media storage?", "IxmeZo Storage Initializer", "IxmeZo Storage Initializer" },
				Report("box").Select(box => box.Split('|')[0].Trim()));
			Assert.Contains("localhost needs to reboot.", Report("box")[1]);
			Assert.Contains("Reboot requested", File.ReadAllText(hostLog));
			Assert.Contains("Cleared the controller configuration", File.ReadAllText(hostLog));
			Assert.Contains("Bound LUN2 over Disk02, Disk03.", File.ReadAllText(hostLog));
		}

		[Fact]
		public void AFailingStepShowsItsErrorAndTheProgramExitsWithFour()
		{
			StartHost("--disks 0");
			Assert.Equal(4, Run("localhost administrator secret WORKGROUP", "OK", true));
			Assert.Equal(new[] { "IxmeZo Storage Initializer | Operation failed. Failed to bind the LUNs. There are no available disks for binding." }, Report("box"));
			// The last row holds the step name and then the error in the status column.
			Assert.Contains("Binding LUNs | There are no available disks for binding. | ", Report("row").Last() + " ");
		}
	}

	/// <summary>
	/// The main window's menus, in this process.
	/// </summary>
	public class MainFormMenuTests
	{
		/// <summary>
		/// The menu items are private fields, reached by reflection; PerformClick runs their
		/// handlers at once.
		/// </summary>
		private static void Click(CMainForm form, string menuItem)
		{
			((MenuItem)typeof(CMainForm).GetField(menuItem, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).PerformClick();
		}

		[Fact]
		public void AboutShowsTheProgramsVersion()
		{
			using (CMainForm form = new CMainForm())
			using (Driver.MessageBoxes boxes = new Driver.MessageBoxes())
			{
				string shown = null;
				// The About form is not a message box, so it arrives through OtherForm; the texts
				// of its controls are joined and the dialog is closed.
				boxes.OtherForm = dialog =>
				{
					if (dialog is CAboutForm)
					{
						shown = string.Join(" ", dialog.Controls.Cast<Control>().Select(control => control.Text));
						dialog.DialogResult = DialogResult.OK;
					}
				};
				Click(form, "menuAbout");
				Assert.Contains("Version " + typeof(CMainForm).Assembly.GetName().Version, shown);
			}
		}

		[Fact]
		public void ExitIsRefusedWhileAStepIsInProgress()
		{
			using (CMainForm form = new CMainForm())
			using (Driver.MessageBoxes boxes = new Driver.MessageBoxes())
			{
				// A progress box on the form's own report list replaces m_progForm, and its step
				// at 50% makes it busy, so Exit is refused.
				CProgressBox progress = new CProgressBox(Loggers.Unconnected(), (ListView)form.Controls.Find("reportList", true)[0], new Label());
				typeof(CMainForm).GetField("m_progForm", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, progress);
				progress.AddItem("Binding LUNs", "", "10:00:00", "50%");
				Click(form, "menuExit");
				Assert.Equal(new[] { "There are tasks in progress. See the progress report for details." }, boxes.Texts);
			}
		}
	}
}
