// Stand-in for the storage manager service (StorageUtilityHost), which runs on the storage system
// and commands its RAID controller and file systems. It serves StorageMgr, FileSystemMgr and
// Logger over .NET remoting (TCP) on this machine, for a storage model that it keeps in memory.
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using IxmeZo.Utility.ServerUtil;
using Microsoft.Win32;

namespace StorageUtilityHost
{
	/// <summary>
	/// The start options: --port N (default: the storage utility port of the channel settings),
	/// --user NAME (administrator), --password PASSWORD (empty), --disks N (8), --type N (the
	/// K2 Central type, 0), --not-k2central, --standalone, --log FILE (the console).
	/// </summary>
	public class HostSettings
	{
		public int Port;
		public string User = "administrator";
		public string Password = "";
		public int Disks = 8;
		public int K2CentralType = 0;
		public bool IsK2Central = true;
		public bool IsStandalone = false;
		public string LogFile;

		public static HostSettings Parse(string[] args)
		{
			HostSettings settings = new HostSettings();
			ChannelSettings.GetStorageUtilityChannelSettings("StorageUtilityHost", out settings.Port);
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--port": settings.Port = int.Parse(args[++i]); break;
					case "--user": settings.User = args[++i]; break;
					case "--password": settings.Password = args[++i]; break;
					case "--disks": settings.Disks = int.Parse(args[++i]); break;
					case "--type": settings.K2CentralType = int.Parse(args[++i]); break;
					case "--not-k2central": settings.IsK2Central = false; break;
					case "--standalone": settings.IsStandalone = true; break;
					case "--log": settings.LogFile = args[++i]; break;
					case "--install": break;
					default: throw new ArgumentException("Unknown option " + args[i]);
				}
			}
			return settings;
		}
	}

	public static class Program
	{
		private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
		private const string ServiceName = "StorageUtilityHost";

		/// <summary>
		/// The services that the storage initializer stops and starts.
		/// </summary>
		private static readonly string[] ServerServices = { "ftpd", "fmfhttpsvc", "SNMP", "IxmeZo AppService", "Metadataservice", "svrmon" };

		public static int Main(string[] args)
		{
			HostSettings settings = HostSettings.Parse(args);
			if (Array.IndexOf(args, "--install") >= 0)
			{
				Install(args);
				return 0;
			}
			Serve(settings);
			ReportRunning();
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		/// <summary>
		/// Registers, as the WMI stand-in reads them, the server's services (running, with no
		/// program of their own here) and this host, started with the options given here.
		/// </summary>
		private static void Install(string[] args)
		{
			foreach (string service in ServerServices)
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + "\\" + service))
				{
					key.SetValue("ImagePath", "\"C:\\IxmeZo\\" + service + ".exe\"");
					key.SetValue("State", "Running");
				}
			}
			string options = string.Join(" ", Array.FindAll(args, arg => arg != "--install"));
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + "\\" + ServiceName))
			{
				key.SetValue("ImagePath", string.Format("\"{0}\" \"{1}\" {2}",
					Process.GetCurrentProcess().MainModule.FileName, typeof(Program).Assembly.Location, options));
				key.SetValue("State", "Stopped");
			}
			Console.WriteLine("Registered the services " + string.Join(", ", ServerServices) + " and " + ServiceName + ".");
		}

		/// <summary>
		/// Started as a service, the host reports itself running once it serves.
		/// </summary>
		private static void ReportRunning()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, true))
			{
				if (key != null && "Start Pending".Equals(key.GetValue("State")))
					key.SetValue("State", "Running");
			}
		}

		/// <summary>
		/// Serves the three objects on a TCP channel of the given port, over one storage model.
		/// </summary>
		public static Storage Serve(HostSettings settings)
		{
			Logger logger = new Logger(settings.LogFile);
			Storage storage = new Storage(settings, logger);
			IDictionary properties = new Hashtable();
			properties["name"] = "StorageUtilityHost" + settings.Port;
			properties["port"] = settings.Port;
			BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
			formatter.TypeFilterLevel = TypeFilterLevel.Full;
			ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), formatter), false);
			RemotingServices.Marshal(new StorageMgr(storage), "StorageMgr");
			RemotingServices.Marshal(new FileSystemMgr(storage), "FileSystemMgr");
			RemotingServices.Marshal(logger, "Logger");
			logger.Write("INFO", "StorageUtilityHost", "Serving on port " + settings.Port + " with " + settings.Disks + " disks.");
			return storage;
		}
	}
}
