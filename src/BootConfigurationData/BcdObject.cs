using System;
using System.Management;

namespace BootConfigurationData
{
    /// <summary>
    /// The WMI BcdObject with this identifier in the store at a file path ("" is the system store),
    /// called late-bound.
    /// </summary>
    internal class BcdObject : IDisposable
    {
        private readonly ManagementObject _object;

        internal BcdObject(ManagementScope scope, string id, string storeFilePath)
        {
            Id = id;
            _object = new ManagementObject(scope, new ManagementPath($"BcdObject.Id=\"{id}\",StoreFilePath=\"{storeFilePath}\""), new ObjectGetOptions());
        }

        internal string Id { get; }

        internal bool GetElement(uint type, out ManagementBaseObject element)
        {
            var args = new object[] { type, null };
            var found = (bool)_object.InvokeMethod("GetElement", args);
            element = (ManagementBaseObject)args[1];
            return found;
        }

        public void Dispose()
        {
            _object.Dispose();
        }
    }
}
