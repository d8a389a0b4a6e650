// Stand-in for Windows' shutdown.exe, which the settings dialog runs to reboot the machine. Put
// first on PATH, it records each request, with its arguments, as a line in the file that
// SHUTDOWN_LOG names (by default shutdown-requests.log in the temporary folder), and reboots
// nothing.
using System;
using System.IO;

namespace Shutdown
{
	static class Program
	{
		static void Main(string[] args)
		{
			string log = Environment.GetEnvironmentVariable("SHUTDOWN_LOG");
			if (string.IsNullOrEmpty(log))
				log = Path.Combine(Path.GetTempPath(), "shutdown-requests.log");
			File.AppendAllText(log, DateTime.Now.ToString("s") + " shutdown.exe " + string.Join(" ", args) + Environment.NewLine);
		}
	}
}
