// Stand-in for the storage manager's remoting contracts, which ship with the storage server and
// can't be had here. Only the members that the storage initializer calls are declared.
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces
{
	/// <summary>
	/// The storage manager's remote logger, served at tcp://server:port/Logger.
	/// </summary>
	public interface ILogger
	{
		void SetSource(string source);
		void LogInfo(string msg);
		void LogError(int componentId, string msg);
		void LogWarning(string msg);
		void LogDebug(string msg);
	}

	/// <summary>
	/// The storage manager, served at tcp://server:port/StorageMgr. Login checks the
	/// UserCredentials in the caller's call context.
	/// </summary>
	public interface IStorageMgr
	{
		void Login();
		void Initialize();
		/// <summary>
		/// The storage description as XML in the namespace "x-schema:#Schema1".
		/// </summary>
		string PopulateStorageTree();
		void ClearControllerConfiguration(string vendorName, string controllerName);
		void BindLun(string vendorName, string controllerName, int binding, ArrayList diskList,
			int cacheEnabled, int verifyEnabled, int options, out long lunIdentifier);
		void Reboot();
	}

	public interface IStorageMgr2 : IStorageMgr
	{
		bool IsStandalone();
		bool IsK2Central();
		/// <summary>
		/// 1 is a Sports system.
		/// </summary>
		int K2CentralType();
	}

	/// <summary>
	/// The file system manager, served at tcp://server:port/FileSystemMgr.
	/// </summary>
	public interface IFileSystemMgr2
	{
		int GetSystemType();
		ArrayList GetLogicalDisksInfo();
		string CreateConfigFilesEx2(bool autoLun, bool enableHfs, int maxDisks, ArrayList logicalDisksInfoList,
			bool enableStriped, string verifyFilename, string fileName, int logicalVolumeNum, int doSlice, int turboStager);
		void CreateFileSystem(string configFilePath, string fsmName, int options);
		void StopFileSystem();
		int RemountVolume();
		void CreateWindowsFileSystem(int device, string fileSystemType, int clusterSize, string volumeLabel, char driveLetter);
	}

	/// <summary>
	/// The component ids that a logged error names as its source.
	/// </summary>
	public static class Credentials
	{
		public static class Client
		{
			public const uint InternalComponentId = 0x80000101;
		}
	}
}
