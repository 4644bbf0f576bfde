using System;
using System.Management;

namespace BootConfigurationData
{
    /// <summary>
    /// The WMI BcdStore object of the store at a file path ("" is the system store), called late-bound.
    /// </summary>
    internal class BcdStore : IDisposable
    {
        private readonly ManagementObject _store;

        internal BcdStore(ManagementScope scope, string filePath)
        {
            _store = new ManagementObject(scope, new ManagementPath($"BcdStore.FilePath=\"{filePath}\""), new ObjectGetOptions());
        }

        internal bool OpenObject(string id, out ManagementBaseObject obj)
        {
            var args = new object[] { id, null };
            var found = (bool)_store.InvokeMethod("OpenObject", args);
            obj = (ManagementBaseObject)args[1];
            return found;
        }

        public void Dispose()
        {
            _store.Dispose();
        }
    }
}
