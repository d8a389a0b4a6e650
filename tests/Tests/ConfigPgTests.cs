/*
 * Drives the settings dialog ConfigPg in this process and checks what it reads from and writes to
 * HKLM, which the RegistryTest constructor empties of the programs' keys before each test. A test
 * writes stored values, opens the form, and changes controls looked up by name. It then clicks
 * Apply inside a MessageBoxes answerer that replies to the boxes the click shows, and reads the
 * registry back. CentralServerTests call CentralServer's static setters and getters directly, for
 * the mappings the dialog relies on.
 */
using System;
using System.IO;
using System.Windows.Forms;
using K2CentralConfig;
using Microsoft.Win32;
using Driver;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The settings dialog as Program.Main starts it, reading and writing HKLM through
	/// CentralServer.
	/// </summary>
	public class ConfigPgTests : RegistryTest, IDisposable
	{
		private const string StreamingKey = IxmeZoKey + @"\Streaming";
		private const string TransferKey = IxmeZoKey + @"\Transfers\Transfer Queue";
		/// <summary>
		/// Null until Open; xUnit builds a new instance for each test, so each test gets its own
		/// form.
		/// </summary>
		private ConfigPg form;

		private ConfigPg Open()
		{
			// Show raises Load, and DoEvents processes the messages that showing queued, so the
			// form has finished showing before a test reads or changes its controls.
			form = new ConfigPg();
			form.Show();
			Application.DoEvents();
			return form;
		}

		public void Dispose()
		{
			// Null for the tests that never open the form, such as
			// TheFtpPortIsNotStoredWithoutTheStreamingKey.
			if (form != null) form.Dispose();
		}

		private void ClickOk(params DialogResult[] answers)
		{
			// A box shown by the click runs a modal loop on this thread, in which the answerer's
			// timer ticks and replies, so the answers are given in order before PerformClick
			// returns.
			using (new MessageBoxes(answers))
				Find<Button>(form, "applyBtn").PerformClick();
		}

		/// <summary>
		/// Leaving the box with each invalid text shows the warning and puts back the stored value.
		/// </summary>
		private static void LeavingRefuses(TextBox box, string warning, string stored, params string[] invalid)
		{
			foreach (string text in invalid)
			{
				box.Text = text;
				// A fresh answerer for each text, so Texts holds only this leave's boxes;
				// comparing with a one-item array proves exactly one warning.
				using (MessageBoxes boxes = new MessageBoxes())
				{
					// Setting Text moves no focus, so Leave is raised through OnLeave directly.
					Raise(box, "OnLeave");
					Assert.Equal(new[] { warning }, boxes.Texts);
				}
				Assert.Equal(stored, box.Text);
			}
		}

		[Fact]
		public void OpenShowsTheStoredSettings()
		{
			Write(TransferKey, "RESOURCECOUNT", 12);
			Write(FtpdKey, "FtpSocketTimeoutSec", 90);
			Write(StreamingKey, "FtpPort", 2121);
			Write(StreamingKey, "AllowFtpOverwrites", 1);
			// 377M 0 with ARD 1 is export type 2 in CentralServerTests' table, which the third
			// radio button shows.
			Write(StreamingKey + @"\MXF", "377M", 0);
			Write(StreamingKey + @"\MXF", "ARD", 1);
			Write(IxmeZoKey + @"\MAN", "ReferenceFileType", 1);
			Open();
			Assert.Equal(12, Find<NumericUpDown>(form, "maxFtpStreams").Value);
			Assert.Equal("90", Find<TextBox>(form, "socketTimeout").Text);
			Assert.Equal("2121", Find<TextBox>(form, "m_ftpPortNum").Text);
			Assert.True(Find<CheckBox>(form, "m_allowFtpOverwrites").Checked);
			Assert.True(Find<RadioButton>(form, "mxfRadioButton3").Checked);
			Assert.True(Find<RadioButton>(form, "refRadioButton2").Checked);
		}

		[Fact]
		public void OpenShowsTheDefaultsWhereNoneAreStored()
		{
			Open();
			Assert.Equal(4, Find<NumericUpDown>(form, "maxFtpStreams").Value);
			Assert.Equal("60", Find<TextBox>(form, "socketTimeout").Text);
			Assert.Equal("21", Find<TextBox>(form, "m_ftpPortNum").Text);
			Assert.False(Find<CheckBox>(form, "m_allowFtpOverwrites").Checked);
			Assert.True(Find<RadioButton>(form, "mxfRadioButton1").Checked);
			Assert.True(Find<RadioButton>(form, "refRadioButton1").Checked);
		}

		[Fact]
		public void AnAdministratorSeesNoHintAndMayApply()
		{
			Assert.True(ConfigPg.IsUserAdministrator());
			Open();
			Assert.False(Find<Label>(form, "labelRunAsAdministrator").Visible);
			Assert.True(Find<Button>(form, "applyBtn").Enabled);
		}

		[Fact]
		public void OkStoresTheStreamCountAndTheQueueDefaults()
		{
			Open();
			Find<NumericUpDown>(form, "maxFtpStreams").Value = 8;
			ClickOk();
			// MaxConnections follows the stream count plus 10 in both tests that check it: 8 gives
			// 18 here, and 5 gives 15 in AStreamCountChangeKeepsTheQueueValuesAlreadyStored.
			Assert.Equal(18, Read(StreamingKey, "MaxConnections"));
			Assert.Equal(8, Read(TransferKey, "RESOURCECOUNT"));
			// With no queue values stored, Apply writes 100 and 86400; values already stored are
			// kept, as CentralServerTests shows.
			Assert.Equal(100, Read(TransferKey, "QUEUECAPACITY"));
			Assert.Equal(86400, Read(TransferKey, "TIMEOUT"));
		}

		[Fact]
		public void ANonNumericTimeoutIsRefusedAndANumericOneStoredAfterTheRestartQuestion()
		{
			Write(FtpdKey, "FtpSocketTimeoutSec", 90);
			Open();
			TextBox timeout = Find<TextBox>(form, "socketTimeout");
			// abc is not a number, and 99999999999 is beyond Int32's range; each is refused and 90
			// comes back.
			LeavingRefuses(timeout, "The socket timeout value is invalid", "90", "abc", "99999999999");

			timeout.Text = "120";
			using (MessageBoxes boxes = new MessageBoxes(DialogResult.No))
			{
				Find<Button>(form, "applyBtn").PerformClick();
				Assert.Equal(new[] { "FTP service needs to be restarted" }, boxes.Captions);
			}
			Assert.Equal(120, Read(FtpdKey, "FtpSocketTimeoutSec"));
		}

		[Fact]
		public void OkWithoutLeavingAnInvalidTimeoutWarnsAndKeepsTheStoredOne()
		{
			Write(FtpdKey, "FtpSocketTimeoutSec", 90);
			Open();
			Find<TextBox>(form, "socketTimeout").Text = "abc";
			using (MessageBoxes boxes = new MessageBoxes())
			{
				Find<Button>(form, "applyBtn").PerformClick();
				Assert.Equal(new[] { "The socket timeout value is invalid" }, boxes.Texts);
			}
			Assert.Equal(90, Read(FtpdKey, "FtpSocketTimeoutSec"));
		}

		[Fact]
		public void TheFtpPortIsEditableAfterOverrideAndStoredWhereTheStreamingKeyExists()
		{
			// Any value under Streaming creates that key, which SetFtpPort needs before it stores
			// the port.
			Write(StreamingKey, "MaxConnections", 14);
			Open();
			TextBox port = Find<TextBox>(form, "m_ftpPortNum");
			Assert.False(port.Enabled);
			Find<Button>(form, "m_override").PerformClick();
			Assert.True(port.Enabled);

			LeavingRefuses(port, "FTP port is not a valid number", "21", "x21", "99999999999");

			port.Text = "2121";
			ClickOk(DialogResult.No);
			Assert.Equal(2121, Read(StreamingKey, "FtpPort"));
		}

		[Fact]
		public void TheFtpPortIsNotStoredWithoutTheStreamingKey()
		{
			// The base constructor removed the IxmeZo key, so there is no Streaming key and
			// nothing is stored.
			Assert.False(CentralServer.SetFtpPort(2121));
			Assert.Null(Read(StreamingKey, "FtpPort"));
		}

		[Fact]
		public void OkStoresTheFtpOverwriteChoice()
		{
			Open();
			Find<CheckBox>(form, "m_allowFtpOverwrites").Checked = true;
			ClickOk();
			Assert.Equal(1, Read(StreamingKey, "AllowFtpOverwrites"));
		}

		[Fact]
		public void OkStoresTheMxfExportType()
		{
			Open();
			Find<RadioButton>(form, "mxfRadioButton3").Checked = true;
			ClickOk();
			Assert.Equal(0, Read(StreamingKey + @"\MXF", "377M"));
			Assert.Equal(1, Read(StreamingKey + @"\MXF", "ARD"));
		}

		[Fact]
		public void AChangedTimeoutRestartsTheFtpServiceThroughWmi()
		{
			Write(FtpdKey, "ImagePath", @"C:\Program Files\ftpd.exe");
			Write(FtpdKey, "State", "Running");
			Open();
			Find<TextBox>(form, "socketTimeout").Text = "120";
			using (MessageBoxes boxes = new MessageBoxes(DialogResult.Yes))
			{
				Find<Button>(form, "applyBtn").PerformClick();
				Assert.Equal(new[] { "FTP service needs to be restarted" }, boxes.Captions);
			}
			Assert.Equal(120, Read(FtpdKey, "FtpSocketTimeoutSec"));
			Assert.Equal("Running", Read(FtpdKey, "State"));
		}

		[Fact]
		public void ADeclinedRebootAlsoLeavesTheFtpServiceAlone()
		{
			Write(FtpdKey, "ImagePath", @"C:\Program Files\ftpd.exe");
			Write(FtpdKey, "State", "Stopped");
			// Moving the reference type from 0 to 1 asks for a system restart instead of the FTP
			// restart; with No, State stays Stopped, so the service was not started.
			Write(IxmeZoKey + @"\MAN", "ReferenceFileType", 0);
			Open();
			Find<RadioButton>(form, "refRadioButton2").Checked = true;
			Find<TextBox>(form, "socketTimeout").Text = "120";
			using (MessageBoxes boxes = new MessageBoxes(DialogResult.No))
			{
				Find<Button>(form, "applyBtn").PerformClick();
				Assert.Equal(new[] { "K2 Central system needs to be restarted" }, boxes.Captions);
			}
			Assert.Equal(120, Read(FtpdKey, "FtpSocketTimeoutSec"));
			Assert.Equal("Stopped", Read(FtpdKey, "State"));
		}

		[Fact]
		public void SwitchingReferenceMoviesOnStoresItAndRunsTheRebootCommand()
		{
			string log = Path.GetTempFileName();
			Environment.SetEnvironmentVariable("SHUTDOWN_LOG", log);
			// As the README starts the dialog: the repository's stand-in first on PATH, and no
			// shutdown.exe in the working directory.
			string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/Shutdown"));
			Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			Environment.CurrentDirectory = Path.GetTempPath();
			Write(IxmeZoKey + @"\MAN", "ReferenceFileType", 0);
			Open();
			Find<RadioButton>(form, "refRadioButton2").Checked = true;
			// Yes to the system restart question, then Yes to the reboot confirmation.
			using (MessageBoxes boxes = new MessageBoxes(DialogResult.Yes, DialogResult.Yes))
			{
				Find<Button>(form, "applyBtn").PerformClick();
				Assert.Equal(new[] { "K2 Central system needs to be restarted", "Reboot confirmation" }, boxes.Captions);
			}
			Assert.Equal(1, Read(IxmeZoKey + @"\MAN", "ReferenceFileType"));
			// The reboot command runs in another process, so the log is polled for up to 100 × 100
			// ms = 10 s until something is written.
			for (int i = 0; i < 100 && new FileInfo(log).Length == 0; i++)
				System.Threading.Thread.Sleep(100);
			Assert.EndsWith("shutdown.exe -r -t 0", File.ReadAllText(log).Trim());
		}

		[Fact]
		public void CancelClosesWithoutWriting()
		{
			Open();
			Find<NumericUpDown>(form, "maxFtpStreams").Value = 8;
			Find<TextBox>(form, "socketTimeout").Text = "120";
			Find<CheckBox>(form, "m_allowFtpOverwrites").Checked = true;
			Assert.Same(Find<Button>(form, "cancelButton"), form.CancelButton);
			Find<Button>(form, "cancelButton").PerformClick();
			Assert.False(form.Visible);
			Assert.Null(Read(TransferKey, "RESOURCECOUNT"));
			Assert.Null(Read(FtpdKey, "FtpSocketTimeoutSec"));
			Assert.Null(Read(StreamingKey, "AllowFtpOverwrites"));
		}
	}

	/// <summary>
	/// The rules of CentralServer that the dialog rests on.
	/// </summary>
	public class CentralServerTests : RegistryTest
	{
		[Fact]
		public void TheMxfExportTypeMapsOntoTwoValuesAndBack()
		{
			// Rows are export types 0 to 2, and the columns are 377M and ARD: type 0 stores 1,0,
			// type 1 stores 0,0 and type 2 stores 0,1.
			int[,] stored = { { 1, 0 }, { 0, 0 }, { 0, 1 } };
			for (int type = 0; type <= 2; type++)
			{
				Assert.True(CentralServer.SetMXFExportType(type));
				Assert.Equal(stored[type, 0], Read(IxmeZoKey + @"\Streaming\MXF", "377M"));
				Assert.Equal(stored[type, 1], Read(IxmeZoKey + @"\Streaming\MXF", "ARD"));
				int read;
				Assert.True(CentralServer.GetMXFExportType(out read));
				Assert.Equal(type, read);
			}
		}

		[Fact]
		public void OutOfRangeCodesAreRefusedAndNothingIsWritten()
		{
			Assert.False(CentralServer.SetMXFExportType(3));
			Assert.False(CentralServer.SetFtpOverwrite(2));
			Assert.False(CentralServer.SetReferenceMovieType(-1));
			// The values are refused before any key is opened: not even the IxmeZo key exists
			// afterwards.
			Assert.Null(Registry.LocalMachine.OpenSubKey(IxmeZoKey));
		}

		[Fact]
		public void AStreamCountChangeKeepsTheQueueValuesAlreadyStored()
		{
			Write(IxmeZoKey + @"\Transfers\Transfer Queue", "QUEUECAPACITY", 7);
			Write(IxmeZoKey + @"\Transfers\Transfer Queue", "TIMEOUT", 30);
			Assert.True(CentralServer.SetFtpStreamCount(5));
			Assert.Equal(15, Read(IxmeZoKey + @"\Streaming", "MaxConnections"));
			Assert.Equal(7, Read(IxmeZoKey + @"\Transfers\Transfer Queue", "QUEUECAPACITY"));
			Assert.Equal(30, Read(IxmeZoKey + @"\Transfers\Transfer Queue", "TIMEOUT"));
		}
	}
}
