// Stand-in for System.Management (WMI) on machines without Windows. It holds only the types and
// members that src/RemoteInstall.cs calls, and answers them from stand-in target machines kept as
// folders under $STUB_MACHINES (see StubMachine.cs and README.md).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate
    }

    public enum AuthenticationLevel
    {
        Default, PacketPrivacy
    }

    public class ConnectionOptions
    {
        /// <summary>
        /// Impersonation, Authentication and EnablePrivileges are only stored in this stub. Its
        /// logon reads just Username, Password and Authority, while WMI uses these settings to set
        /// up the connection.
        /// </summary>
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    /// <summary>
    /// A path such as \\SERVER\root\cimv2, \\SERVER\root\cimv2:Class or a bare class name.
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Server = string.Empty;
            ClassName = path;
            if (path.StartsWith(@"\\"))
            {
                var end = path.IndexOf('\\', 2);
                Server = end < 0 ? path.Substring(2) : path.Substring(2, end - 2);
                var colon = path.IndexOf(':');
                ClassName = colon < 0 ? string.Empty : path.Substring(colon + 1);
            }
        }

        public string Server { get; private set; }
        public string ClassName { get; private set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementException : Exception
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        /// <summary>
        /// Path stays null here, so Connect fails with a NullReferenceException. A default
        /// ManagementScope in System.Management names the local machine's root\cimv2 namespace
        /// instead.
        /// </summary>
        public ManagementScope()
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options;
        }

        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public bool IsConnected { get { return Machine != null; } }
        internal StubMachine Machine { get; private set; }

        /// <summary>
        /// Finds the server's machine folder and checks the account in Options against it.
        /// </summary>
        public void Connect()
        {
            var machine = StubMachine.Find(Path.Server);
            if (machine == null)
            {
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            }
            machine.LogOn(Options);
            Machine = machine;
        }

        /// <summary>
        /// The machine, connecting first where the scope is not connected yet, as WMI does.
        /// </summary>
        internal StubMachine Connected()
        {
            if (!IsConnected)
            {
                Connect();
            }
            return Machine;
        }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { m_Values[propertyName] = value; }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!m_Values.TryGetValue(propertyName, out value))
            {
                throw new ManagementException("Not found");
            }
            return value;
        }
    }

    public class PropertyDataCollection
    {
        readonly ManagementBaseObject m_Owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            m_Owner = owner;
        }

        public PropertyData this[string propertyName] { get { return new PropertyData(m_Owner.GetPropertyValue(propertyName)); } }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        static readonly Dictionary<string, string[]> s_PositionalParameters = new Dictionary<string, string[]>
        {
            { "Install", new[] { "PackageLocation", "Options", "AllUsers" } },
        };

        internal ManagementObject(ManagementScope scope, ManagementPath path)
        {
            Scope = scope;
            Path = path;
        }

        public ManagementPath Path { get; private set; }
        internal ManagementScope Scope { get; private set; }

        /// <summary>
        /// The instance's line in its class file, for the methods that change it.
        /// </summary>
        internal string Line { get; set; }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return Scope.Connected().Invoke(this, methodName, inParameters ?? new ManagementBaseObject());
        }

        /// <summary>
        /// Takes the parameters in the method's own order and returns its ReturnValue.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            var inParameters = new ManagementBaseObject();
            for (int i = 0; args != null && i < args.Length; i++)
            {
                // Only Install has its parameter names here, so any other method called with
                // arguments throws KeyNotFoundException. WMI takes the parameter order from the
                // method's own definition.
                inParameters[s_PositionalParameters[methodName][i]] = args[i];
            }
            return InvokeMethod(methodName, inParameters, null)["ReturnValue"];
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            Scope.Connected();
            // The returned object is empty, so reading a parameter not yet set throws
            // ManagementException. The WMI object holds each of the method's in-parameters, and
            // each is null until it is set.
            return new ManagementBaseObject();
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query) : base(query)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        readonly ManagementScope m_Scope;
        readonly ObjectQuery m_Query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_Scope = scope;
            m_Query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(m_Scope.Connected().Query(m_Scope, m_Query.QueryString));
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        readonly List<ManagementObject> m_Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_Objects = objects;
        }

        public int Count { get { return m_Objects.Count; } }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return m_Objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
