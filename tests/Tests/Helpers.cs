using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using IxmeZo.Utility.StorageUtility.StorageInitializer;
using Microsoft.Win32;
using Xunit;

// The programs share the registry and the windowing thread: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Each test starts from a registry (MONO_REGISTRY_PATH, a temporary folder) that holds none
	/// of the programs' keys.
	/// </summary>
	public abstract class RegistryTest
	{
		protected const string IxmeZoKey = @"Software\IxmeZo Group";
		protected const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
		protected const string FtpdKey = ServicesKey + @"\ftpd";

		protected RegistryTest()
		{
			Registry.LocalMachine.DeleteSubKeyTree(IxmeZoKey, false);
			Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet", false);
		}

		protected static object Read(string key, string value)
		{
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
				return k == null ? null : k.GetValue(value);
		}

		protected static void Write(string key, string value, object data)
		{
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
				k.SetValue(value, data);
		}

		protected static T Find<T>(Control form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// Raises an event of a control the way Windows Forms does, through its On... method.
		/// </summary>
		protected static void Raise(Control control, string onMethod)
		{
			typeof(Control).GetMethod(onMethod, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(EventArgs) }, null)
				.Invoke(control, new object[] { EventArgs.Empty });
		}
	}

	public static class Loggers
	{
		/// <summary>
		/// A logger that was never connected to a storage manager: it logs nothing.
		/// </summary>
		public static CLogger Unconnected()
		{
			return (CLogger)FormatterServices.GetUninitializedObject(typeof(CLogger));
		}
	}
}
