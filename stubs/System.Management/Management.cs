// Stand-in for WMI (System.Management), whose Mono build throws NotImplementedException. Only the
// types and members that the two programs call. Every host that a scope names is taken to be
// this machine; the classes it knows (Providers.cs) keep their state in this machine's registry.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
	public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

	public class ManagementNamedValueCollection : Dictionary<string, object>
	{
	}

	public class ConnectionOptions
	{
		private readonly ManagementNamedValueCollection context = new ManagementNamedValueCollection();

		public string Username { get; set; }
		public string Password { get; set; }
		public ImpersonationLevel Impersonation { get; set; }
		public bool EnablePrivileges { get; set; }
		public ManagementNamedValueCollection Context { get { return context; } }
	}

	public class ManagementScope
	{
		public ManagementScope(string path) : this(path, new ConnectionOptions()) { }

		public ManagementScope(string path, ConnectionOptions options)
		{
			Path = path;
			Options = options;
		}

		public string Path { get; private set; }
		public ConnectionOptions Options { get; private set; }
	}

	public class ManagementPath
	{
		public ManagementPath(string path)
		{
			// The whole path becomes the class name in this stub, unlike WMI, which parses the
			// path and gives only its class part as ClassName.
			ClassName = path;
		}

		public string ClassName { get; private set; }
	}

	public class ObjectGetOptions
	{
	}

	public class InvokeMethodOptions
	{
	}

	public class PropertyData
	{
		private readonly ManagementBaseObject owner;

		internal PropertyData(ManagementBaseObject owner, string name)
		{
			this.owner = owner;
			Name = name;
		}

		public string Name { get; private set; }
		public object Value
		{
			get { return owner[Name]; }
			set { owner[Name] = value; }
		}
	}

	public class PropertyDataCollection
	{
		private readonly ManagementBaseObject owner;

		internal PropertyDataCollection(ManagementBaseObject owner)
		{
			this.owner = owner;
		}

		public PropertyData this[string propertyName]
		{
			get { return new PropertyData(owner, propertyName); }
		}
	}

	/// <summary>
	/// A bag of named values of one WMI class: an instance, method parameters or results.
	/// </summary>
	public class ManagementBaseObject : IDisposable
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal ManagementBaseObject(string className)
		{
			ClassName = className;
		}

		internal string ClassName { get; private set; }

		public object this[string propertyName]
		{
			get
			{
				object value;
				// A property the bag has no value for gives null here, unlike WMI, which throws a
				// ManagementException for a property the class does not define.
				return values.TryGetValue(propertyName, out value) ? value : null;
			}
			set { values[propertyName] = value; }
		}

		public PropertyDataCollection Properties
		{
			get { return new PropertyDataCollection(this); }
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(string className) : base(className) { }

		public ManagementBaseObject GetMethodParameters(string methodName)
		{
			return new ManagementBaseObject(ClassName);
		}

		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			ManagementBaseObject outParameters = new ManagementBaseObject(ClassName);
			outParameters["ReturnValue"] = Providers.Invoke(this, methodName, inParameters ?? new ManagementBaseObject(ClassName), outParameters);
			return outParameters;
		}

		public object InvokeMethod(string methodName, object[] args)
		{
			throw new NotSupportedException("The WMI stand-in does not model " + ClassName + "." + methodName + ".");
		}

		public void Delete()
		{
			Providers.Delete(this);
		}
	}

	public class ManagementClass : ManagementObject
	{
		public ManagementClass(string path) : base(path) { }

		public ManagementClass(ManagementPath path) : base(path.ClassName) { }

		/// <summary>
		/// The scope and options are ignored in this stub, unlike WMI, which binds the class to the
		/// scope's machine and namespace.
		/// </summary>
		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.ClassName) { }

		public ManagementObjectCollection GetInstances()
		{
			return new ManagementObjectCollection(Providers.GetInstances(ClassName));
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> instances;

		internal ManagementObjectCollection(List<ManagementObject> instances)
		{
			this.instances = instances;
		}

		public IEnumerator GetEnumerator()
		{
			return instances.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}
}
