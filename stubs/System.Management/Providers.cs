// Part of the WMI stand-in: the WMI classes that the two programs use, each keeping its state in
// this machine's registry (HKLM, under MONO_REGISTRY_PATH), so that every program and every run
// sees the others' changes.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace System.Management
{
	internal static class Providers
	{
		/// <summary>
		/// A service is a key here with an ImagePath value; the stand-in keeps its State there.
		/// </summary>
		private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
		/// <summary>
		/// A share is a key here with its Name, Path, Description, Type and Access (the DACL). The
		/// Name value keeps its case: Mono's registry lowers the case of key names.
		/// </summary>
		private const string SharesKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";
		private const uint DuplicateShare = 22;

		internal static List<ManagementObject> GetInstances(string className)
		{
			List<ManagementObject> instances = new List<ManagementObject>();
			switch (className)
			{
				// Instances carry only Name and State in this stub, where WMI's Win32_Service also
				// gives properties such as DisplayName, StartMode, ProcessId and Status.
				case "Win32_Service":
					foreach (string name in SubKeyNames(ServicesKey))
					{
						using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name))
						{
							if (key.GetValue("ImagePath") != null)
								instances.Add(Instance(className, "Name", name, "State", ServiceState(key)));
						}
					}
					break;
				// Share instances carry only Name, Path and Description here, where WMI's
				// Win32_Share also gives Type, Status and MaximumAllowed.
				case "Win32_Share":
					foreach (string name in SubKeyNames(SharesKey))
					{
						using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SharesKey + "\\" + name))
							instances.Add(Instance(className, "Name", key.GetValue("Name"), "Path", key.GetValue("Path"), "Description", key.GetValue("Description")));
					}
					break;
				case "Win32_LogicalShareSecuritySetting":
					foreach (string name in SubKeyNames(SharesKey))
					{
						using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SharesKey + "\\" + name))
							instances.Add(Instance(className, "Name", key.GetValue("Name")));
					}
					break;
				default:
					throw new NotSupportedException("The WMI stand-in does not model " + className + ".");
			}
			return instances;
		}

		internal static uint Invoke(ManagementObject target, string methodName, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
		{
			switch (target.ClassName + "." + methodName)
			{
				// StartService returns 0 here even for a service that is already running, where
				// WMI's Win32_Service returns a nonzero code for that case.
				case "Win32_Service.StartService":
					return StartService((string)target["Name"]);
				case "Win32_Service.StopService":
					return StopService((string)target["Name"]);
				case "StdRegProv.SetDWORDValue":
					return SetRegistryValue(inParameters, inParameters["uValue"], RegistryValueKind.DWord);
				case "StdRegProv.SetStringValue":
					return SetRegistryValue(inParameters, inParameters["sValue"], RegistryValueKind.String);
				case "Win32_Share.Create":
					return CreateShare(inParameters);
				case "Win32_LogicalShareSecuritySetting.GetSecurityDescriptor":
					outParameters["Descriptor"] = ReadDescriptor((string)target["Name"]);
					return 0;
				case "Win32_LogicalShareSecuritySetting.SetSecurityDescriptor":
					WriteDescriptor((string)target["Name"], (ManagementBaseObject)inParameters["Descriptor"]);
					return 0;
				default:
					throw new NotSupportedException("The WMI stand-in does not model " + target.ClassName + "." + methodName + ".");
			}
		}

		internal static void Delete(ManagementObject target)
		{
			if (target.ClassName != "Win32_Share")
				throw new NotSupportedException("The WMI stand-in does not delete " + target.ClassName + ".");
			Registry.LocalMachine.DeleteSubKeyTree(SharesKey + "\\" + target["Name"], false);
		}

		private static ManagementObject Instance(string className, params object[] namesAndValues)
		{
			ManagementObject instance = new ManagementObject(className);
			for (int i = 0; i < namesAndValues.Length; i += 2)
				instance[(string)namesAndValues[i]] = namesAndValues[i + 1];
			return instance;
		}

		private static string[] SubKeyNames(string keyName)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
				return key == null ? new string[0] : key.GetSubKeyNames();
		}

		#region Win32_Service
		/// <summary>
		/// A service started as a program is stopped once that program has ended.
		/// </summary>
		private static string ServiceState(RegistryKey key)
		{
			string state = (string)key.GetValue("State", "Stopped");
			object processId = key.GetValue("ProcessId");
			if (processId != null && ProcessById((int)processId) == null)
				return "Stopped";
			return state;
		}

		/// <summary>
		/// Where ImagePath names a program that exists here, it is started with the rest of the
		/// line as its arguments, and the service is "Start Pending" until that program sets its
		/// State to "Running", as a service reports itself started.
		/// </summary>
		private static uint StartService(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name, true))
			{
				string imagePath = (string)key.GetValue("ImagePath");
				string program, arguments;
				if (imagePath.StartsWith("\""))
				{
					int end = imagePath.IndexOf('"', 1);
					program = imagePath.Substring(1, end - 1);
					arguments = imagePath.Substring(end + 1).Trim();
				}
				else
				{
					int end = imagePath.IndexOf(' ');
					program = end < 0 ? imagePath : imagePath.Substring(0, end);
					arguments = end < 0 ? "" : imagePath.Substring(end + 1);
				}
				bool hasProgram = File.Exists(program);
				key.DeleteValue("ProcessId", false);
				key.SetValue("State", hasProgram ? "Start Pending" : "Running");
				if (hasProgram)
					key.SetValue("ProcessId", Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }).Id);
			}
			return 0;
		}

		private static uint StopService(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name, true))
			{
				object processId = key.GetValue("ProcessId");
				Process process = processId == null ? null : ProcessById((int)processId);
				if (process != null)
				{
					process.Kill();
					process.WaitForExit();
				}
				key.DeleteValue("ProcessId", false);
				key.SetValue("State", "Stopped");
			}
			return 0;
		}

		private static Process ProcessById(int processId)
		{
			try
			{
				Process process = Process.GetProcessById(processId);
				return process.HasExited ? null : process;
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
		#endregion

		#region StdRegProv
		private static uint SetRegistryValue(ManagementBaseObject inParameters, object value, RegistryValueKind kind)
		{
			RegistryHive hive = (RegistryHive)unchecked((int)Convert.ToUInt32(inParameters["hDefKey"]));
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
			using (RegistryKey key = baseKey.CreateSubKey((string)inParameters["sSubKeyName"]))
				key.SetValue((string)inParameters["sValueName"], value, kind);
			return 0;
		}
		#endregion

		#region Win32_Share and Win32_LogicalShareSecuritySetting
		private static uint CreateShare(ManagementBaseObject inParameters)
		{
			string name = (string)inParameters["Name"];
			if (SubKeyNames(SharesKey).Contains(name, StringComparer.OrdinalIgnoreCase))
				return DuplicateShare;
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SharesKey + "\\" + name))
			{
				key.SetValue("Name", name);
				key.SetValue("Path", inParameters["Path"]);
				key.SetValue("Description", inParameters["Description"] ?? "");
				key.SetValue("Type", Convert.ToInt32(inParameters["Type"]));
			}
			WriteDescriptor(name, inParameters["Access"] as ManagementBaseObject);
			return 0;
		}

		/// <summary>
		/// Each ACE is stored as a line "SID (base64),AccessMask,AceFlags,AceType"; a share with
		/// no DACL gives a descriptor whose DACL is null.
		/// </summary>
		private static void WriteDescriptor(string shareName, ManagementBaseObject descriptor)
		{
			object[] dacl = descriptor == null ? null : descriptor["DACL"] as object[];
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SharesKey + "\\" + shareName))
			{
				if (dacl == null)
				{
					key.DeleteValue("Access", false);
					return;
				}
				key.SetValue("Access", dacl.Cast<ManagementBaseObject>().Select(ace => string.Join(",",
					Convert.ToBase64String((byte[])((ManagementBaseObject)ace["Trustee"])["SID"]),
					Convert.ToUInt32(ace["AccessMask"]), Convert.ToUInt32(ace["AceFlags"]), Convert.ToUInt32(ace["AceType"]))).ToArray(),
					RegistryValueKind.MultiString);
			}
		}

		private static ManagementBaseObject ReadDescriptor(string shareName)
		{
			ManagementBaseObject descriptor = new ManagementBaseObject("Win32_SecurityDescriptor");
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SharesKey + "\\" + shareName))
			{
				string[] lines = key.GetValue("Access") as string[];
				descriptor["ControlFlags"] = 4u;
				descriptor["DACL"] = lines == null ? null : lines.Select(line =>
				{
					string[] fields = line.Split(',');
					ManagementBaseObject trustee = new ManagementBaseObject("Win32_Trustee");
					trustee["SID"] = Convert.FromBase64String(fields[0]);
					ManagementBaseObject ace = new ManagementBaseObject("Win32_Ace");
					ace["Trustee"] = trustee;
					ace["AccessMask"] = uint.Parse(fields[1]);
					ace["AceFlags"] = uint.Parse(fields[2]);
					ace["AceType"] = uint.Parse(fields[3]);
					return ace;
				}).ToArray();
			}
			return descriptor;
		}
		#endregion
	}
}
