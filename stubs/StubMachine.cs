// Part of the System.Management stand-in (see Management.cs): one stand-in target machine, the
// folder $STUB_MACHINES/NAME, and the WMI queries and methods that it answers from its files.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class StubMachine
    {
        const string ACCOUNTS = "accounts";
        const string REGISTRY = "registry";

        readonly string m_Folder;

        StubMachine(string folder)
        {
            m_Folder = folder;
            Name = Path.GetFileName(folder);
        }

        internal string Name { get; private set; }

        /// <summary>
        /// The machine named server, "." being this one and an address being looked up in
        /// hosts.txt; null when there is none.
        /// </summary>
        internal static StubMachine Find(string server)
        {
            var root = Environment.GetEnvironmentVariable("STUB_MACHINES");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return null;
            }
            if (server == ".")
            {
                server = Environment.MachineName;
            }
            foreach (var host in ReadLines(Path.Combine(root, "hosts.txt")))
            {
                var parts = host.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0] == server)
                {
                    server = parts[1];
                }
            }
            var folder = Directory.GetDirectories(root).FirstOrDefault(d => string.Equals(Path.GetFileName(d), server, StringComparison.OrdinalIgnoreCase));
            return folder == null ? null : new StubMachine(folder);
        }

        /// <summary>
        /// Checks a DOMAIN\user account and its password against accounts.txt; with no user name
        /// the caller's own identity is taken.
        /// </summary>
        internal void LogOn(ConnectionOptions options)
        {
            if (options == null || options.Username == null)
            {
                return;
            }
            var user = options.Username;
            var domain = string.Empty;
            if (user.IndexOf('\\') >= 0)
            {
                domain = user.Substring(0, user.IndexOf('\\'));
                user = user.Substring(user.IndexOf('\\') + 1);
            }
            if (options.Authority != null && options.Authority.StartsWith("NTLMdomain:"))
            {
                domain = options.Authority.Substring("NTLMdomain:".Length);
            }
            if (Value(ReadLines(FileOf(ACCOUNTS)), domain + "\\" + user) != (options.Password ?? string.Empty))
            {
                throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            }
        }

        /// <summary>
        /// Runs "SELECT * FROM Class [WHERE Prop = "v" AND Prop LIKE 'x%' ...]" over the lines of
        /// Class.txt; meta_class has one object for each class file, with its name as __CLASS.
        /// </summary>
        internal List<ManagementObject> Query(ManagementScope scope, string wql)
        {
            // Only SELECT * with = or LIKE conditions joined by AND is read. Other WQL that WMI
            // accepts, such as a property list or OR, throws ManagementException here.
            var query = Regex.Match(wql, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new ManagementException("Invalid query");
            }
            var className = query.Groups[1].Value;
            IEnumerable<string> lines;
            if (className.Equals("meta_class", StringComparison.OrdinalIgnoreCase))
            {
                lines = Directory.GetFiles(m_Folder, "*.txt").Select(Path.GetFileNameWithoutExtension)
                    .Where(name => name != ACCOUNTS && name != REGISTRY).Select(name => "__CLASS=" + name);
            }
            else if (File.Exists(FileOf(className)))
            {
                lines = ReadLines(FileOf(className));
            }
            else
            {
                throw new ManagementException("Invalid class");
            }
            var conditions = query.Groups[2].Success ? Regex.Split(query.Groups[2].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : new string[0];
            var result = new List<ManagementObject>();
            foreach (var line in lines)
            {
                var values = line.Split('|').Where(pair => pair.Contains("=")).ToDictionary(pair => pair.Substring(0, pair.IndexOf('=')), pair => pair.Substring(pair.IndexOf('=') + 1), StringComparer.OrdinalIgnoreCase);
                if (conditions.All(condition => Matches(values, condition)))
                {
                    var objectClass = values.ContainsKey("__CLASS") ? values["__CLASS"] : className;
                    var found = new ManagementObject(scope, new ManagementPath(@"\\" + Name + @"\root\cimv2:" + objectClass)) { Line = line };
                    foreach (var pair in values)
                    {
                        // Each property is a string here, while WMI gives each its CIM type;
                        // ServicePackMajorVersion, for example, is a UInt16 there.
                        found[pair.Key] = pair.Value;
                    }
                    result.Add(found);
                }
            }
            return result;
        }

        static bool Matches(Dictionary<string, string> values, string condition)
        {
            var parts = Regex.Match(condition.Trim(), @"^(\w+)\s*(=|LIKE)\s*(?:""([^""]*)""|'([^']*)')$", RegexOptions.IgnoreCase);
            if (!parts.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string value;
            if (!values.TryGetValue(parts.Groups[1].Value, out value))
            {
                return false;
            }
            var wanted = parts.Groups[3].Success ? parts.Groups[3].Value : parts.Groups[4].Value;
            // In LIKE only % works as a wildcard; WQL's _ and [] are matched as plain characters.
            var pattern = parts.Groups[2].Value == "=" ? Regex.Escape(wanted) : Regex.Escape(wanted).Replace("%", ".*");
            return Regex.IsMatch(value, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Runs a method of the target's class and returns its out-parameters, ReturnValue
        /// among them as a uint.
        /// </summary>
        internal ManagementBaseObject Invoke(ManagementObject target, string methodName, ManagementBaseObject inParameters)
        {
            var result = new ManagementBaseObject();
            uint returnValue;
            switch (target.Path.ClassName + "." + methodName)
            {
                case "Win32_Product.Install":
                    returnValue = Install((string)inParameters["PackageLocation"]);
                    break;
                case "Win32_Product.Uninstall":
                    ChangeProducts(products => products.Remove(target.Line));
                    returnValue = 0;
                    break;
                case "StdRegProv.GetDWORDValue":
                case "StdRegProv.GetStringValue":
                    // The hive in hDefKey is not read, so a value is found whatever hive is asked
                    // for, unlike StdRegProv.
                    var value = Value(ReadLines(FileOf(REGISTRY)), inParameters["sSubKeyName"] + "\\" + inParameters["sValueName"]);
                    if (methodName == "GetDWORDValue")
                    {
                        result["uValue"] = value == null ? null : (object)uint.Parse(value);
                    }
                    else
                    {
                        result["sValue"] = value;
                    }
                    returnValue = value == null ? 2u : 0u;
                    break;
                case "Win32_Process.Create":
                    returnValue = CreateProcess((string)inParameters["CommandLine"], LocalPath((string)inParameters["CurrentDirectory"]), result);
                    break;
                default:
                    throw new ManagementException("Invalid method");
            }
            result["ReturnValue"] = returnValue;
            return result;
        }

        /// <summary>
        /// The package is a text file with ProductName= and ProductVersion= lines; the product is
        /// added to Win32_Product.txt.
        /// </summary>
        uint Install(string packageLocation)
        {
            var package = LocalPath(packageLocation);
            if (!File.Exists(package))
            {
                return 1619;
            }
            var lines = ReadLines(package);
            var name = Value(lines, "ProductName");
            var version = Value(lines, "ProductVersion");
            if (name == null || version == null)
            {
                return 1620;
            }
            ChangeProducts(products => products.Add("Name=" + name + "|Version=" + version));
            return 0;
        }

        void ChangeProducts(Action<List<string>> change)
        {
            var products = ReadLines(FileOf("Win32_Product")).ToList();
            change(products);
            File.WriteAllLines(FileOf("Win32_Product"), products);
        }

        static uint CreateProcess(string commandLine, string directory, ManagementBaseObject result)
        {
            if (!Directory.Exists(directory))
            {
                return 9;
            }
            // The command runs through sh on this machine and is waited for until it exits.
            // Win32_Process.Create returns as soon as the process has started on the target.
            var start = new ProcessStartInfo("sh", "-c \"" + commandLine.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            start.WorkingDirectory = directory;
            start.UseShellExecute = false;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                result["ProcessId"] = (uint)process.Id;
            }
            return 0;
        }

        /// <summary>
        /// A path X:\... on this machine is its folder x$; any other path is taken as it is.
        /// </summary>
        string LocalPath(string path)
        {
            var drive = Regex.Match(path ?? string.Empty, @"^([A-Za-z]):\\?(.*)$");
            return drive.Success ? Path.Combine(m_Folder, drive.Groups[1].Value.ToLowerInvariant() + "$", drive.Groups[2].Value.Replace('\\', '/')) : path;
        }

        string FileOf(string name)
        {
            return Path.Combine(m_Folder, name + ".txt");
        }

        static string[] ReadLines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path).Where(line => line.Trim().Length > 0).ToArray() : new string[0];
        }

        /// <summary>
        /// The value of the first "key=value" line whose key is key, without regard to case.
        /// </summary>
        static string Value(IEnumerable<string> lines, string key)
        {
            return lines.Where(line => line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).Select(line => line.Substring(key.Length + 1)).FirstOrDefault();
        }
    }
}
