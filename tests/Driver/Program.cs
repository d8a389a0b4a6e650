// Test driver: runs the storage initializer's own Main in this process, with this process's
// command line, and plays its user. Message boxes get the answers that DRIVER_ANSWERS lists
// (comma separated); the server-name and login dialogs are accepted as prefilled; with
// DRIVER_INITIALIZE=1 it clicks Initialize Storage once the main window shows. Once every
// answer is given and the button is enabled again, it closes the main window. What each dialog
// showed, and at the end each row of the step list, goes as a line to the file DRIVER_REPORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IxmeZo.Utility.StorageUtility.StorageInitializer;

namespace Driver
{
	/// <summary>
	/// Answers the message boxes shown while it is alive, in order, and records their captions
	/// and texts, which also go to Shown; a box beyond the given answers gets OK. Other open forms
	/// go to OtherForm.
	/// </summary>
	public sealed class MessageBoxes : IDisposable
	{
		private readonly Queue<DialogResult> answers;
		private readonly Timer timer = new Timer { Interval = 50 };
		public readonly List<string> Captions = new List<string>();
		public readonly List<string> Texts = new List<string>();
		public Action<Form> OtherForm = delegate { };
		public Action<string> Shown = delegate { };
		private readonly HashSet<Form> answered = new HashSet<Form>();

		public MessageBoxes(params DialogResult[] answers)
		{
			this.answers = new Queue<DialogResult>(answers);
			timer.Tick += delegate { Tick(); };
			timer.Start();
		}

		public int Unanswered { get { return answers.Count; } }

		private void Tick()
		{
			Form[] forms = Application.OpenForms.Cast<Form>().Where(form => form.Visible && form.DialogResult == DialogResult.None).ToArray();
			Form box = forms.FirstOrDefault(form => form.GetType().Name == "MessageBoxForm" && !answered.Contains(form));
			if (box == null)
			{
				foreach (Form form in forms)
					OtherForm(form);
				return;
			}
			Captions.Add(box.Text);
			Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
			Shown(box.Text + " | " + Texts.Last());
			answered.Add(box);
			DialogResult answer = answers.Count > 0 ? answers.Dequeue() : DialogResult.OK;
			// A box shown by a worker thread is answered on that thread.
			box.BeginInvoke((MethodInvoker)delegate { box.DialogResult = answer; });
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}

	static class Program
	{
		private static string report;

		private static void Report(string line)
		{
			File.AppendAllText(report, line.Replace("\r\n", " ") + Environment.NewLine);
		}

		[STAThread]
		static void Main()
		{
			report = Environment.GetEnvironmentVariable("DRIVER_REPORT");
			string answers = Environment.GetEnvironmentVariable("DRIVER_ANSWERS") ?? "";
			bool initialize = Environment.GetEnvironmentVariable("DRIVER_INITIALIZE") == "1";
			bool clicked = false;
			MessageBoxes boxes = new MessageBoxes(answers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(answer => (DialogResult)Enum.Parse(typeof(DialogResult), answer)).ToArray());
			boxes.Shown = box => Report("box: " + box);
			boxes.OtherForm = form =>
			{
				if (form is CFsmNameForm || form is CLoginForm)
				{
					Report(form.GetType().Name + ": " + (form is CLoginForm ? ((CLoginForm)form).UserName : ((CFsmNameForm)form).GetFsmName()));
					form.DialogResult = DialogResult.OK;
				}
				else if (form is CMainForm)
				{
					Button button = (Button)form.Controls.Find("buttonStorageInitialize", true)[0];
					if (initialize && !clicked)
					{
						clicked = true;
						button.PerformClick();
					}
					else if (boxes.Unanswered == 0 && button.Enabled)
					{
						Report("caption: " + form.Text);
						foreach (ListViewItem row in ((ListView)form.Controls.Find("reportList", true)[0]).Items)
							Report("row: " + string.Join(" | ", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text)));
						form.Close();
					}
				}
			};
			typeof(CMainForm).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
		}
	}
}
