/*
 * Static helpers read and write service settings in the local machine registry, under a shared
 * root key, the FTP daemon's service key and their subkeys. Each method returns true on success
 * and, on most failures, stores a message in the shared m_lastError, which LastError exposes.
 * Getters first fill their out parameter with a default, which they return when a value is absent.
 * Most setters create their key when it is missing; SetFtpPort does not. Purge deletes a fixed set
 * of values that the stream count, FTP port and other settings use.
 */
using System;

namespace K2CentralConfig
{
	class CentralServer
	{
		/// <summary>
		/// Registry path to GV root key
		/// </summary>
		private const string IxmeZoKey = "Software\\IxmeZo Group";

		/// <summary>
		/// Transfer Queue service name
		/// </summary>
		private const string TransferServiceName = "TransferQueueService";

		/// <summary>
		/// Transfer queue executable name
		/// </summary>
		private const string TransferServiceExe = "TransferQueueHost.exe";
		
		/// <summary>
		/// Registry path to FTPd stuff
		/// </summary>
		private const string FTPD_REG_LOCATION = "System\\CurrentControlSet\\Services\\ftpd";
		/// <summary>
		/// FTPd service name
		/// </summary>
		private const string FtpServiceName    = "ftpd";

		/// <summary>
		/// Known file-name of the FTP Deamon executable.
		/// </summary>
		private const string FtpServiceExe		= "ftpd.exe";

		/// <summary>
		/// Message from the most recent failure. It is never cleared on success, and the range
		/// checks in the setters return false without touching it, so it may describe an earlier
		/// failure.
		/// </summary>
		static private string m_lastError;
		static public string LastError
		{
			get { return m_lastError; }
		}

		/// <summary>
		/// Writes the count to two places: MaxConnections under Streaming as the count plus 10 (4
		/// gives 14), and RESOURCECOUNT under Transfer Queue as the count itself. CreateSubKey
		/// opens the key or creates it, and a boxed int is stored as a DWord.
		/// </summary>
		static public bool SetFtpStreamCount(int streamCount)
		{
			try
			{
				string GVStreamKeyName = IxmeZoKey+@"\Streaming";
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(GVStreamKeyName))
				{
					key.SetValue("MaxConnections", streamCount+10);
				}

				string GVTransferKeyName = IxmeZoKey+@"\Transfers\Transfer Queue";
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(GVTransferKeyName))
				{
					key.SetValue("RESOURCECOUNT", streamCount);
					// QUEUECAPACITY and TIMEOUT are seeded only when absent, so repeated calls
					// keep values that already exist.
					if (key.GetValue("QUEUECAPACITY") == null)
					{
						key.SetValue("QUEUECAPACITY", 100, Microsoft.Win32.RegistryValueKind.DWord);
					}
					if (key.GetValue("TIMEOUT") == null)
					{
						key.SetValue("TIMEOUT", 86400, Microsoft.Win32.RegistryValueKind.DWord);
					}
				}

			}
			catch(Exception ex)
			{
				m_lastError="Failed to set stream count "+ex.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads back RESOURCECOUNT. GetValue returns the passed default when the value is missing,
		/// so the count stays 4. Convert.ToInt32 accepts both a DWord and a numeric string.
		/// </summary>
		static public bool GetFtpStreamCount(out int streamCount)
		{
			streamCount = 4; // reasonable default
			try
			{
				string GVTransferKeyName = IxmeZoKey+@"\Transfers\Transfer Queue";
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GVTransferKeyName))
				{
					streamCount = Convert.ToInt32( key.GetValue("RESOURCECOUNT", streamCount) );
				}
			}
			catch(Exception ex)
			{
				m_lastError="Failed to set stream count "+ex.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stores the timeout in seconds under the FTP daemon's service key, creating the key if
		/// needed.
		/// </summary>
		static public bool SetFtpDataSocketTimeout(int timeoutValue)
		{
			try
			{
				string keyName = FTPD_REG_LOCATION;
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyName))
				{
					// Zero or negative input falls back to 60, so the stored timeout is always
					// positive.
					if(timeoutValue > 0)
						key.SetValue("FtpSocketTimeoutSec", timeoutValue);
					else key.SetValue("FtpSocketTimeoutSec", 60);
				}
			}
			catch(Exception ex)
			{
				m_lastError="Failed to set FTPd data socket timeout : "+ex.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Mirrors the setter: it returns 60 when FtpSocketTimeoutSec is absent, the same value the
		/// setter writes for non-positive input.
		/// </summary>
		static public bool GetFtpDataSocketTimeout(out int timeoutValue)
		{
			timeoutValue = 60; // reasonable default
			try
			{
				string keyName = FTPD_REG_LOCATION;
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName))
				{
					timeoutValue = Convert.ToInt32( key.GetValue("FtpSocketTimeoutSec", timeoutValue) );
				}
			}
			catch(Exception ex)
			{
				m_lastError="Failed to set FTPd data socket timeout : "+ex.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes the port that GetFtpPort reads and Purge deletes. The key is opened for writing
		/// with OpenSubKey(name, true).
		/// </summary>
		static public bool SetFtpPort(int portNum)
		{
			try
			{
				string GVKeyName = IxmeZoKey+@"\Streaming";
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GVKeyName, true);
				// The Streaming key is never created here. If it is absent, nothing is written and
				// the method returns false.
				if( key != null )
				{
					key.SetValue("FtpPort", portNum);
					key.Close();
				}
				else
				{
					m_lastError="Failed to set FTP port: the Streaming key does not exist";
					return false;
				}
			}
			catch(Exception ex)
			{
				m_lastError="Failed to set FTP port "+ex.Message;
				return false;
			}

			return true;
		}

		/// <summary>
		/// A missing Streaming key is not a failure here: the method returns true with the port
		/// left at 21.
		/// </summary>
		static public bool GetFtpPort(out int portNum)
		{
			portNum = 21;
			try
			{
				string GVKeyName = IxmeZoKey+@"\Streaming";
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GVKeyName, false);
				if( key != null )
				{
					portNum = Convert.ToInt32( key.GetValue("FtpPort", portNum) );
					key.Close();
				}
			}
			catch(Exception ex)
			{
				m_lastError="Failed to get FTP port "+ex.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Removes the FTP-related values from Streaming and the stream count from Transfer Queue.
		/// A missing key is skipped and the call still returns true. Values not listed, such as
		/// AllowFtpOverwrites, QUEUECAPACITY and TIMEOUT, are kept.
		/// </summary>
		public static bool Purge()
		{
			try
			{
				string GVKeyName = IxmeZoKey+@"\Streaming";
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GVKeyName, true);
				if( key != null )
				{
					// The names are read into an array before any deletion, and only names found
					// in it are deleted. Passing false means a missing value raises no error.
					string[] valueNames = key.GetValueNames();
					foreach( string entry in valueNames )
					{
						if( "NearlineArchive" == entry )
							key.DeleteValue("NearlineArchive", false);
						else if( "MaxConnections" == entry )
							key.DeleteValue("MaxConnections", false);
						else if( "FtpBindAddress" == entry )
							key.DeleteValue("FtpBindAddress", false);
						else if( "CatchServer" == entry )
							key.DeleteValue("CatchServer", false);
						else if( "CatchServerRtios" == entry )
							key.DeleteValue("CatchServerRtios", false);
						else if( "FtpPort" == entry )
							key.DeleteValue("FtpPort", false);
						else if( "HandleDiscontinuity" == entry )
							key.DeleteValue("HandleDiscontinuity", false);
						else if( "FtpPassword" == entry )
							key.DeleteValue("FtpPassword", false);
					}
					key.Close();
				}

				string GVTransferKeyName = IxmeZoKey+@"\Transfers\Transfer Queue";
				Microsoft.Win32.RegistryKey key2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GVTransferKeyName, true);
				if( key2 != null )
				{
					// Registry value names are case-insensitive, so this removes the RESOURCECOUNT
					// written by SetFtpStreamCount.
					key2.DeleteValue("resourcecount", false);
					key2.Close();
				}
			}
			catch(Exception ex)
			{
				m_lastError="Failed to purge FTP configuration "+ex.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns 0 when the key or value is missing. The (int) cast needs a DWord value; a value
		/// of another type throws, and the method then returns false.
		/// </summary>
		public static bool GetFtpOverwrite(out int doOverwrite)
		{
			doOverwrite = 0;
			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IxmeZoKey+@"\Streaming", true);
				if( key != null )
				{
					doOverwrite = (int)key.GetValue("AllowFtpOverwrites", doOverwrite);
				}
			}
			catch( Exception ex )
			{
				m_lastError="Exception when trying to get FTP overwrite setting from the registry. " + ex.ToString();
				return false;
			}
			finally
			{
				// The finally block closes the key on the success path and the failure path alike.
				if( key != null )
					key.Close();
			}
			return true;
		}
		/// <summary>
		/// Only 0 or 1 is accepted; any other value returns false with nothing written. Unlike
		/// SetFtpPort, this creates Streaming when it is missing. The uint stored as a DWord reads
		/// back through GetFtpOverwrite's int cast.
		/// </summary>
		public static bool SetFtpOverwrite(int doOverwrite)
		{
			if( doOverwrite < 0 || doOverwrite > 1 )
			{
				return false;
			}

			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IxmeZoKey+@"\Streaming", true);
				if( key == null )
				{
					key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey (IxmeZoKey+@"\Streaming");
				}

				key.SetValue("AllowFtpOverwrites", (uint)doOverwrite, Microsoft.Win32.RegistryValueKind.DWord);
			}
			catch( Exception ex )
			{
				m_lastError= "Exception when trying to get FTP overwrite setting from the registry. " + ex.ToString();
				return false;
			}
			finally
			{
				if( key != null )
					key.Close();
			}
			return true;
		}

		/// <summary>
		/// Combines two MXF values into one code: a non-zero ARD gives 2 whatever 377M holds;
		/// otherwise a 377M of 0 gives 1, and anything else gives 0. If the key is missing, the
		/// defaults 377M=1 and ARD=0 apply, which gives 0. For example, 377M=0 and ARD=0 give 1.
		/// </summary>
		public static bool GetMXFExportType(out int exportType)
		{
			exportType = 0;
			int smpteType = 1;	//1 = AAF
			int ardType = 0;

			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IxmeZoKey+@"\Streaming\MXF", true);
				if( key != null )
				{
					smpteType = (int)key.GetValue("377M", smpteType);
					ardType = (int)key.GetValue("ARD", ardType);
				}

				if (ardType != 0)
				{
					exportType = 2;
				}
				else
				{
					if (smpteType == 0)
					{
						exportType = 1;
					}
					else
					{
						exportType = 0;
					}
				}
			}
			catch( Exception ex )
			{
				m_lastError="Exception when trying to get MXF export type from the registry. " + ex.ToString();
				return false;
			}
			finally
			{
				if( key != null )
					key.Close();
			}
			return true;
		}
		/// <summary>
		/// Inverse of GetMXFExportType: 0 writes 377M=1 and ARD=0, 1 writes 377M=0 and ARD=0, and 2
		/// writes 377M=0 and ARD=1. Each code reads back as the same code.
		/// </summary>
		public static bool SetMXFExportType(int exportType)
		{
			if( exportType < 0 || exportType > 2 )
			{
				return false;
			}

			// With ARD set, 377M is written as 0 for code 2. The getter ignores 377M when ARD is
			// non-zero, so that value does not change the result.
			uint smpteType;
			if( exportType == 0 )
				smpteType = 1;	//AAF
			else
				smpteType = 0;	//XML

			uint ardType = (uint)(exportType == 2 ? 1 : 0);

			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IxmeZoKey+@"\Streaming\MXF", true);
				if( key == null )
				{
					key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey (IxmeZoKey+@"\Streaming\MXF");
				}

				key.SetValue("377M", smpteType, Microsoft.Win32.RegistryValueKind.DWord);
				key.SetValue("ARD", ardType, Microsoft.Win32.RegistryValueKind.DWord);
			}
			catch( Exception ex )
			{
				m_lastError="Exception when trying to set MXF export type in the registry. " + ex.ToString();
				return false;
			}
			finally
			{
				if( key != null )
					key.Close();
			}
			return true;
		}

		/// <summary>
		/// Reads ReferenceFileType from the MAN subkey and returns 0 when the value is absent. As
		/// in the other getters, the (int) cast requires a DWord.
		/// </summary>
		public static bool GetReferenceMovieType(out int refTypeCode)
		{
			refTypeCode = 0;
			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IxmeZoKey+@"\MAN", true);
				refTypeCode = (int)key.GetValue("ReferenceFileType", refTypeCode);
			}
			catch( Exception ex )
			{
				m_lastError="Exception when trying to get reference type from the registry. " + ex.ToString();
				return false;
			}
			finally
			{
				if( key != null )
					key.Close();
			}
			return true;
		}
		/// <summary>
		/// Accepts codes 0 to 2 only, creates MAN when it is missing, and stores the code as a
		/// DWord so that GetReferenceMovieType's cast succeeds.
		/// </summary>
		public static bool SetReferenceMovieType(int refTypeCode)
		{
			if( refTypeCode < 0 || refTypeCode > 2 )
			{
				return false;
			}

			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IxmeZoKey+@"\MAN", true);
				if( key == null )
				{
					key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey (IxmeZoKey+@"\MAN");
				}

				key.SetValue("ReferenceFileType", (uint)refTypeCode, Microsoft.Win32.RegistryValueKind.DWord);
			}
			catch( Exception ex )
			{
				m_lastError="Exception when trying to set reference type in the registry. " + ex.ToString();
				return false;
			}
			finally
			{
				if( key != null )
					key.Close();
			}
			return true;
		}

	}
}
