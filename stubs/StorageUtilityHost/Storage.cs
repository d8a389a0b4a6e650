// Part of the storage manager stand-in: the storage model that it keeps in memory (disks of one
// RAID controller, the LUNs bound over them, the media file system and the Windows volumes) and
// the three objects that it serves over it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Xml.Linq;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace StorageUtilityHost
{
	public class Storage
	{
		public const string VendorName = "IxmeZo";
		public const string ControllerName = "Controller0";
		private static readonly XNamespace Schema = "x-schema:#Schema1";

		public readonly HostSettings Settings;
		public readonly Logger Log;
		/// <summary>
		/// Each disk's LUN, or null while it is free.
		/// </summary>
		public readonly SortedDictionary<string, string> LunOfDisk = new SortedDictionary<string, string>(StringComparer.Ordinal);
		public readonly List<string> FileSystemLuns = new List<string>();
		public bool Mounted;
		public readonly List<string> WindowsVolumes = new List<string>();
		private int nextLunId;

		public Storage(HostSettings settings, Logger log)
		{
			Settings = settings;
			Log = log;
			for (int i = 0; i < settings.Disks; i++)
				LunOfDisk[string.Format("Disk{0:00}", i)] = null;
		}

		public string[] BoundLuns()
		{
			return LunOfDisk.Values.Where(lun => lun != null).Distinct().ToArray();
		}

		/// <summary>
		/// The storage description that the storage initializer reads.
		/// </summary>
		public string Describe()
		{
			lock (this)
			{
				XElement bound = new XElement(Schema + "Bound", BoundLuns().Select(lun => new XElement(Schema + "Lun", new XAttribute("LunName", lun),
					LunOfDisk.Where(disk => disk.Value == lun).Select(disk => new XElement(Schema + "Disk", new XAttribute("DiskName", disk.Key))))));
				XElement unbound = new XElement(Schema + "Unbound",
					LunOfDisk.Where(disk => disk.Value == null).Select(disk => new XElement(Schema + "Disk", new XAttribute("DiskName", disk.Key))));
				return new XElement(Schema + "Storage", new XElement(Schema + "Data", new XElement(Schema + "Vendor", new XAttribute("VendorName", VendorName),
					new XElement(Schema + "Controller", new XAttribute("ControllerName", ControllerName), bound, unbound)))).ToString();
			}
		}

		public void CheckController(string vendorName, string controllerName)
		{
			if (vendorName != VendorName || controllerName != ControllerName)
				throw new ArgumentException(string.Format("There is no controller {0} of {1}.", controllerName, vendorName));
		}

		/// <summary>
		/// Frees every disk; the file system on the LUNs goes with them.
		/// </summary>
		public void Clear()
		{
			lock (this)
			{
				foreach (string disk in LunOfDisk.Keys.ToArray())
					LunOfDisk[disk] = null;
				FileSystemLuns.Clear();
				Mounted = false;
			}
			Log.Write("INFO", "StorageMgr", "Cleared the controller configuration: every disk is free.");
		}

		public long Bind(ArrayList disks)
		{
			lock (this)
			{
				foreach (string disk in disks)
				{
					if (!LunOfDisk.ContainsKey(disk) || LunOfDisk[disk] != null)
						throw new ArgumentException("Disk " + disk + " is not free.");
				}
				long lunId = nextLunId++;
				foreach (string disk in disks)
					LunOfDisk[disk] = "LUN" + lunId;
				Log.Write("INFO", "StorageMgr", "Bound LUN" + lunId + " over " + string.Join(", ", disks.Cast<string>()) + ".");
				return lunId;
			}
		}
	}

	/// <summary>
	/// A served object lives as long as the host.
	/// </summary>
	public abstract class Served : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	public class StorageMgr : Served, IStorageMgr2
	{
		private readonly Storage storage;

		public StorageMgr(Storage storage)
		{
			this.storage = storage;
		}

		/// <summary>
		/// A plain sign-in stand-in: the credentials must be the user and password that the host
		/// was started with.
		/// </summary>
		public void Login()
		{
			UserCredentials credentials = CallContext.GetData("UserCredentials") as UserCredentials;
			if (credentials == null || !string.Equals(credentials.UserName, storage.Settings.User, StringComparison.OrdinalIgnoreCase)
				|| credentials.Password != storage.Settings.Password)
			{
				storage.Log.Write("WARNING", "StorageMgr", "Refused a login.");
				throw new AuthenticationException("The user name or password is incorrect");
			}
			storage.Log.Write("INFO", "StorageMgr", "Login by " + credentials.UserName + ".");
		}

		public void Initialize()
		{
			storage.Log.Write("DEBUG", "StorageMgr", "Discovered the storage.");
		}

		public string PopulateStorageTree()
		{
			return storage.Describe();
		}

		public void ClearControllerConfiguration(string vendorName, string controllerName)
		{
			storage.CheckController(vendorName, controllerName);
			storage.Clear();
		}

		public void BindLun(string vendorName, string controllerName, int binding, ArrayList diskList,
			int cacheEnabled, int verifyEnabled, int options, out long lunIdentifier)
		{
			storage.CheckController(vendorName, controllerName);
			lunIdentifier = storage.Bind(diskList);
		}

		public void Reboot()
		{
			storage.Log.Write("INFO", "StorageMgr", "Reboot requested; the stand-in reboots nothing.");
		}

		public bool IsStandalone()
		{
			return storage.Settings.IsStandalone;
		}

		public bool IsK2Central()
		{
			return storage.Settings.IsK2Central;
		}

		public int K2CentralType()
		{
			return storage.Settings.K2CentralType;
		}
	}

	public class FileSystemMgr : Served, IFileSystemMgr2
	{
		private readonly Storage storage;

		public FileSystemMgr(Storage storage)
		{
			this.storage = storage;
		}

		public int GetSystemType()
		{
			return storage.Settings.K2CentralType;
		}

		public ArrayList GetLogicalDisksInfo()
		{
			return new ArrayList(storage.BoundLuns());
		}

		/// <summary>
		/// Writes the media file system's configuration, a line a setting and a line a LUN, to a
		/// temporary folder.
		/// </summary>
		public string CreateConfigFilesEx2(bool autoLun, bool enableHfs, int maxDisks, ArrayList logicalDisksInfoList,
			bool enableStriped, string verifyFilename, string fileName, int logicalVolumeNum, int doSlice, int turboStager)
		{
			if (logicalDisksInfoList.Count == 0)
				throw new InvalidOperationException("There are no LUNs to make a file system on.");
			string folder = Path.Combine(Path.GetTempPath(), "StorageUtilityHost-" + storage.Settings.Port);
			Directory.CreateDirectory(folder);
			string path = Path.Combine(folder, "media.cfg");
			File.WriteAllLines(path, new[] { "MaxDisks " + maxDisks, "EnableHfs " + enableHfs, "Striped " + enableStriped }
				.Concat(logicalDisksInfoList.Cast<string>().Select(lun => "Lun " + lun)));
			storage.Log.Write("INFO", "FileSystemMgr", "Wrote the file system configuration " + path + ".");
			return path;
		}

		public void CreateFileSystem(string configFilePath, string fsmName, int options)
		{
			string[] luns = File.ReadAllLines(configFilePath).Where(line => line.StartsWith("Lun ")).Select(line => line.Substring(4)).ToArray();
			string missing = luns.FirstOrDefault(lun => !storage.BoundLuns().Contains(lun));
			if (missing != null)
				throw new InvalidOperationException(missing + " is not bound.");
			lock (storage)
			{
				storage.FileSystemLuns.Clear();
				storage.FileSystemLuns.AddRange(luns);
				storage.Mounted = false;
			}
			storage.Log.Write("INFO", "FileSystemMgr", "Made the media file system over " + string.Join(", ", luns) + ".");
		}

		public void StopFileSystem()
		{
			storage.Mounted = false;
			storage.Log.Write("INFO", "FileSystemMgr", "Stopped the file system.");
		}

		/// <summary>
		/// 0 once the media file system exists and is mounted.
		/// </summary>
		public int RemountVolume()
		{
			storage.Mounted = storage.FileSystemLuns.Count > 0;
			storage.Log.Write("INFO", "FileSystemMgr", storage.Mounted ? "Mounted the media volume." : "There is no media file system to mount.");
			return storage.Mounted ? 0 : 1;
		}

		public void CreateWindowsFileSystem(int device, string fileSystemType, int clusterSize, string volumeLabel, char driveLetter)
		{
			lock (storage)
				storage.WindowsVolumes.Add(string.Format("{0}: {1} ({2}, {3})", driveLetter, volumeLabel, fileSystemType, clusterSize));
			storage.Log.Write("INFO", "FileSystemMgr", "Made the " + fileSystemType + " volume " + volumeLabel + " as " + driveLetter + ":.");
		}
	}

	/// <summary>
	/// Writes timestamped lines with their source to the console, or to the log file given.
	/// </summary>
	public class Logger : Served, ILogger
	{
		private readonly string logFile;
		private string source = "";

		public Logger(string logFile)
		{
			this.logFile = logFile;
		}

		public void SetSource(string source)
		{
			this.source = source;
		}

		public void LogInfo(string msg) { Write("INFO", source, msg); }
		public void LogError(int componentId, string msg) { Write("ERROR", source, msg + " (component " + componentId + ")"); }
		public void LogWarning(string msg) { Write("WARNING", source, msg); }
		public void LogDebug(string msg) { Write("DEBUG", source, msg); }

		public void Write(string level, string from, string msg)
		{
			string line = DateTime.Now.ToString("s") + " " + level + " " + from + ": " + msg;
			lock (this)
			{
				if (logFile == null)
					Console.WriteLine(line);
				else
					File.AppendAllText(logFile, line + Environment.NewLine);
			}
		}
	}
}
