/*
 * Drives ThreadInitializeStorage's share, service and registry steps against localhost, then
 * checks their effects through WMI and the registry. Each test gets a fresh thread from the
 * constructor and reaches its non-public methods by reflection through Call. Results are read back
 * in two ways: shares and Everyone's access to them through Share and EveryoneAccess, and services
 * and client settings through RegistryTest's Read and Write.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using IxmeZo.Utility.StorageUtility.StorageInitializer;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The storage initializer's WMI paths, through ThreadInitializeStorage's own methods, on
	/// this machine as "localhost".
	/// </summary>
	public class WmiTests : RegistryTest
	{
		private readonly ListView list = new ListView();
		private readonly ThreadInitializeStorage thread;

		public WmiTests()
		{
			CProgressBox progress = new CProgressBox(Loggers.Unconnected(), list, new Label());
			progress.AddItem("", "", "", "");
			thread = new ThreadInitializeStorage(null, "localhost", 0, progress, new NetworkCredential("administrator", "secret"));
		}

		/// <summary>
		/// Looks up a non-public instance method of thread by name and passes args to it
		/// positionally.
		/// </summary>
		private void Call(string method, params object[] args)
		{
			try
			{
				typeof(ThreadInitializeStorage).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(thread, args);
			}
			catch (TargetInvocationException e)
			{
				// Unwrapping the reflection wrapper lets failures and Assert.Throws see the
				// method's own exception.
				throw e.InnerException;
			}
		}

		private static ManagementObject Share(string className, string name)
		{
			// Returns null when no instance has that Name, and throws when more than one does.
			return new ManagementClass(className).GetInstances().Cast<ManagementObject>().SingleOrDefault(share => (string)share["Name"] == name);
		}

		private static uint EveryoneAccess(string shareName)
		{
			// The Everyone SID (S-1-1-0) takes twelve bytes in binary form: revision, subauthority
			// count, a six-byte authority and one four-byte subauthority.
			byte[] everyone = new byte[12];
			new SecurityIdentifier(WellKnownSidType.WorldSid, null).GetBinaryForm(everyone, 0);
			ManagementBaseObject descriptor = (ManagementBaseObject)Share("Win32_LogicalShareSecuritySetting", shareName)
				.InvokeMethod("GetSecurityDescriptor", null, null)["Descriptor"];
			// Picks the DACL entry whose trustee SID matches Everyone byte for byte; Single throws
			// if Everyone has no entry or several.
			return ((ManagementBaseObject[])descriptor["DACL"])
				.Where(ace => ((byte[])((ManagementBaseObject)ace["Trustee"])["SID"]).SequenceEqual(everyone))
				.Select(ace => Convert.ToUInt32(ace["AccessMask"])).Single();
		}

		[Fact]
		public void AShareIsMadeOnceAndEveryoneKeepsFullControl()
		{
			Call("CreateShare", @"V:\", "V", "Media volume SMB share");
			Assert.Equal(@"V:\", Share("Win32_Share", "V")["Path"]);
			Assert.Equal(2032127u, EveryoneAccess("V"));

			// Narrow Everyone to read; making the share again finds it and gives full control back.
			ManagementObject security = Share("Win32_LogicalShareSecuritySetting", "V");
			// The descriptor is edited in memory and only takes effect once it is written back
			// through SetSecurityDescriptor.
			ManagementBaseObject descriptor = (ManagementBaseObject)security.InvokeMethod("GetSecurityDescriptor", null, null)["Descriptor"];
			((ManagementBaseObject[])descriptor["DACL"])[0]["AccessMask"] = 1179817;
			ManagementBaseObject inParams = security.GetMethodParameters("SetSecurityDescriptor");
			inParams["Descriptor"] = descriptor;
			security.InvokeMethod("SetSecurityDescriptor", inParams, null);
			Assert.Equal(1179817u, EveryoneAccess("V"));

			Call("CreateShare", @"V:\", "V", "Media volume SMB share");
			Assert.Equal(2032127u, EveryoneAccess("V"));
			// This counts every share the machine reports, so a duplicate V, or any other share,
			// fails the test.
			Assert.Single(new ManagementClass("Win32_Share").GetInstances().Cast<ManagementObject>());
		}

		[Fact]
		public void AShareAtTheWrongPathIsRepointed()
		{
			Call("CreateShare", @"X:\", "Proxy", "Proxy volume SMB share");
			// The second call keeps the name Proxy but gives a new path, so the existing share
			// must be moved rather than duplicated.
			Call("CreateShare", @"P:\", "Proxy", "Proxy volume SMB share");
			Assert.Equal(@"P:\", Share("Win32_Share", "Proxy")["Path"]);
		}

		[Fact]
		public void StoppingAMissingServiceIsQuietWhileStartingOneFails()
		{
			Call("StopService", "svrmon");
			// StartService is public and called directly, so its exception arrives unwrapped;
			// Assert.Throws requires exactly Exception, not a subclass.
			Exception e = Assert.Throws<Exception>(() => thread.StartService("svrmon"));
			Assert.Equal("Failed to find a service named \"svrmon\" on localhost", e.Message);
		}

		[Fact]
		public void ServicesAreStoppedAndStarted()
		{
			// Seeds svrmon's registry entry as Running, so that stopping it shows up as a change
			// in the State value.
			Write(ServicesKey + @"\svrmon", "ImagePath", @"C:\svrmon.exe");
			Write(ServicesKey + @"\svrmon", "State", "Running");
			Call("StopService", "svrmon");
			Assert.Equal("Stopped", Read(ServicesKey + @"\svrmon", "State"));
			thread.StartService("svrmon");
			Assert.Equal("Running", Read(ServicesKey + @"\svrmon", "State"));
		}

		[Fact]
		public void TheFileSystemClientKeysLandInTheRegistry()
		{
			// Takes no arguments; the values read back cover a per-volume Fstab entry under Cvfs
			// and a stripe size under the IxmeZo key.
			Call("SetSNFSClientRegistryKeys");
			Assert.Equal(80000, Read(ServicesKey + @"\Cvfs\Parameters\Fstab\V:", "CacheMax"));
			Assert.Equal(64, Read(ServicesKey + @"\Cvfs\Parameters\Fstab\V:\ProxyGlobal", "WindowSize"));
			Assert.Equal(1048576, Read(IxmeZoKey + @"\MAN\vfs", "0FsStripeSize"));
		}
	}
}
