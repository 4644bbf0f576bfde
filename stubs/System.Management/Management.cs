// Stand-in for System.Management (Mono's throws NotImplementedException) and for WMI's BCD
// provider behind it. Only the members that the service calls. The boot store is read where
// Windows mounts it in the registry: an object is the key HKLM\BCD00000000\Objects\{GUID}, and an
// element is the QWORD value Element of its subkey Elements\{type as 8 hex digits}.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ObjectGetOptions
    {
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        readonly Dictionary<string, object> _values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            _values = values;
        }

        public PropertyData this[string propertyName] => new PropertyData(_values[propertyName]);
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public PropertyDataCollection Properties => new PropertyDataCollection(Values);

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        const string ObjectsKeyPath = @"BCD00000000\Objects\";

        // The keys of a path such as BcdObject.Id="{...}",StoreFilePath="" become its properties.
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            foreach (Match key in Regex.Matches(path.Path, "(\\w+)=\"([^\"]*)\""))
            {
                Values[key.Groups[1].Value] = key.Groups[2].Value;
            }
        }

        // BcdStore.OpenObject(Id, out Object) and BcdObject.GetElement(Type, out Element): the out
        // parameter is args[1], and the return value tells whether it was found.
        public object InvokeMethod(string methodName, object[] args)
        {
            var result = new ManagementBaseObject();
            switch (methodName)
            {
                case "OpenObject":
                    using (var key = Registry.LocalMachine.OpenSubKey(ObjectsKeyPath + args[0]))
                    {
                        if (key != null)
                            result.Values["Id"] = args[0];
                    }
                    break;
                case "GetElement":
                    using (var key = Registry.LocalMachine.OpenSubKey(string.Format(@"{0}{1}\Elements\{2:X8}", ObjectsKeyPath, Values["Id"], args[0])))
                    {
                        if (key?.GetValue("Element") is long element)
                            result.Values["Integer"] = unchecked((ulong)element);
                    }
                    break;
                default:
                    throw new NotSupportedException(methodName);
            }

            args[1] = result.Values.Count != 0 ? result : null;
            return args[1] != null;
        }
    }
}
