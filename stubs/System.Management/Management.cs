/*
 * STAND-IN for WMI (System.Management), built in its place off Windows, where Mono's own
 * assembly only throws NotImplementedException. It holds only what this project calls and
 * answers from this machine:
 *   Win32_OperatingSystem: CSName is the machine name, SerialNumber is /etc/machine-id.
 *   Win32_Service: the services under the registry's SYSTEM\CurrentControlSet\Services
 *   (Name, PathName from ImagePath, State); StopService and StartService set State there.
 * Any other class answers with no objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope() { }
        public ManagementScope(string path) { Path = new ManagementPath(path); }
        public ManagementPath Path { get; set; }
        /// <summary>
        /// Does nothing in this stub, whereas the real Connect opens a connection to the WMI
        /// namespace and throws if it cannot.
        /// </summary>
        public void Connect() { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; set; }

        /// <summary>The class named after FROM.</summary>
        internal string ClassName
        {
            get
            {
                string[] words = QueryString.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
                // A query without FROM gives an empty class name here and so no objects, where the
                // real searcher throws for an invalid query.
                return from >= 0 && from + 1 < words.Length ? words[from + 1] : "";
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
        internal void Add(string name, object value) { properties[name] = new PropertyData(name, value); }
        /// <summary>
        /// An unknown property name gives null in this stub, unlike System.Management, which throws
        /// ManagementException.
        /// </summary>
        public PropertyData this[string propertyName] { get { PropertyData p; return properties.TryGetValue(propertyName, out p) ? p : null; } }
        public IEnumerator GetEnumerator() { return properties.Values.GetEnumerator(); }
    }

    public class ManagementObject
    {
        readonly PropertyDataCollection properties = new PropertyDataCollection();
        internal string ServiceKey;

        public PropertyDataCollection Properties { get { return properties; } }

        public object this[string propertyName]
        {
            get { PropertyData p = properties[propertyName]; return p == null ? null : p.Value; }
        }

        /// <summary>
        /// Win32_Service's StopService and StartService: 0 when done, as WMI answers.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            string state = methodName == "StopService" ? "Stopped" : methodName == "StartService" ? "Running" : null;
            if (ServiceKey == null || state == null)
                throw new ManagementException("Method not found: " + methodName);

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKey, true))
                key.SetValue("State", state);
            properties.Add("State", state);
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal readonly List<ManagementObject> Objects = new List<ManagementObject>();
        public int Count { get { return Objects.Count; } }
        public IEnumerator GetEnumerator() { return Objects.GetEnumerator(); }
    }

    public class ManagementObjectSearcher
    {
        internal const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services";
        readonly ObjectQuery query;

        /// <summary>
        /// The scope argument is ignored here, while the real searcher runs the query in that
        /// scope.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            return Instances(query.ClassName);
        }

        internal static ManagementObjectCollection Instances(string className)
        {
            ManagementObjectCollection result = new ManagementObjectCollection();
            if (className.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                ManagementObject os = new ManagementObject();
                os.Properties.Add("CSName", Environment.MachineName);
                os.Properties.Add("SerialNumber", File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "");
                result.Objects.Add(os);
            }
            else if (className.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase))
            {
                using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
                {
                    foreach (string name in services == null ? new string[0] : services.GetSubKeyNames())
                    {
                        using (RegistryKey service = services.OpenSubKey(name))
                        {
                            ManagementObject o = new ManagementObject { ServiceKey = ServicesKey + "\\" + name };
                            o.Properties.Add("Name", name);
                            o.Properties.Add("PathName", service.GetValue("ImagePath", "") as string);
                            o.Properties.Add("State", service.GetValue("State", "Stopped") as string);
                            result.Objects.Add(o);
                        }
                    }
                }
            }
            return result;
        }
    }

    public class ManagementClass
    {
        readonly string className;

        /// <summary>A path of the form namespace:class.</summary>
        public ManagementClass(string path) { className = path.Substring(path.LastIndexOf(':') + 1); }

        /// <summary>
        /// Empty body in this stub; the real Get binds to the class and throws ManagementException
        /// when the class does not exist.
        /// </summary>
        public void Get() { }

        public ManagementObjectCollection GetInstances() { return ManagementObjectSearcher.Instances(className); }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }
}
