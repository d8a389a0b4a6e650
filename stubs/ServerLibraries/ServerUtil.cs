// Stand-in for the storage server's utility library, which can't be had here: the remoting
// channel settings that its programs share, and the system's error messages.
using System;
using System.ComponentModel;
using Microsoft.Win32;

namespace IxmeZo.Utility.ServerUtil
{
	/// <summary>
	/// The channel settings are the machine's, stored under HKLM\Software\IxmeZo Group\Channels
	/// and the same for every program (appName names the caller). A missing value gives its
	/// default.
	/// </summary>
	public static class ChannelSettings
	{
		private const string ChannelsKey = @"Software\IxmeZo Group\Channels";
		public const int DefaultStorageUtilityPort = 8095;
		public const int DefaultAppServicePort = 8090;
		public const int DefaultAppServiceTimeout = 30000;

		public static void GetStorageUtilityChannelSettings(string appName, out int port)
		{
			port = ReadSetting("StorageUtilityPort", DefaultStorageUtilityPort);
		}

		public static void GetAppServiceChannelSettings(string appName, out int port, out int timeout)
		{
			port = ReadSetting("AppServicePort", DefaultAppServicePort);
			timeout = ReadSetting("AppServiceTimeout", DefaultAppServiceTimeout);
		}

		private static int ReadSetting(string valueName, int defaultValue)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ChannelsKey))
			{
				return key == null ? defaultValue : Convert.ToInt32(key.GetValue(valueName, defaultValue));
			}
		}
	}
}

// Utils sits in the namespace above ServerUtil and StorageUtility: its caller, the storage
// initializer, names no using for it.
namespace IxmeZo.Utility
{
	public static class Utils
	{
		/// <summary>
		/// The system's message for an error code.
		/// </summary>
		public static string GetErrMsg(int errorCode)
		{
			return new Win32Exception(errorCode).Message;
		}
	}
}
