// Stand-in for the storage server's security library, which can't be had here: the credentials
// that travel with each remoting call, and the errors a refused sign-in raises.
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;

namespace IxmeZo.Mseries.Security
{
	/// <summary>
	/// Set with CallContext.SetData("UserCredentials", ...); being ILogicalThreadAffinative, it
	/// travels in the call context of every remote call made on that thread.
	/// </summary>
	[Serializable]
	public class UserCredentials : ILogicalThreadAffinative
	{
		public UserCredentials(string userName, string password, string domain, bool fromCommandLine)
		{
			UserName = userName;
			Password = password;
			Domain = domain;
			FromCommandLine = fromCommandLine;
		}

		public string UserName { get; private set; }
		public string Password { get; private set; }
		public string Domain { get; private set; }
		public bool FromCommandLine { get; private set; }
	}

	[Serializable]
	public class AuthenticationException : Exception
	{
		public AuthenticationException(string message) : base(message) { }
		protected AuthenticationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class NotInRoleException : Exception
	{
		public NotInRoleException(string message) : base(message) { }
		protected NotInRoleException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
