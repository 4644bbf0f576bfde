/*
 * Opens one BCD object through the WMI namespace root\WMI and holds it as a BootConfig, accepting
 * either a GUID string or a friendly alias such as "{bootmgr}". Two static dictionaries, built
 * lazily on first access from the GuidLookUp table plus one registry value, translate between
 * GUIDs and aliases in each direction; the constructor uses the alias-to-GUID one before creating
 * the BcdObject. The WMI scope is also created lazily and reused. PropertyChanged fires when
 * BootConfiguration is assigned and when disposal is recorded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace BootConfigurationData
{
    internal class BootConfigManager : IDisposable
    {
        /// <summary>
        /// Read from HKEY_LOCAL_MACHINE in the 64-bit registry view; the string value named by
        /// BootConfigKey under this key is treated as a GUID and given the alias "{rtxboot}".
        /// </summary>
        internal const string BootConfigPath = @"SOFTWARE\RennoLix\RTX64";
        /// <summary>
        /// Also passed as the property name when BootConfiguration changes, which works because its
        /// text matches that property's name.
        /// </summary>
        const string BootConfigKey = "BootConfiguration";
        private const string WMIRoot = @"root\WMI";
        private static Dictionary<string, string> _guidDict;
        private static Dictionary<string, string> _guidNameDict;

        /// <summary>
        /// Maps GUID to alias and is built once; later calls return the cached instance even if the
        /// registry changes. Any registry failure is swallowed, leaving only the table rows. The
        /// ContainsKey check keeps a table alias when the registry GUID duplicates one, e.g. a
        /// stored "{9dea862c-…}" stays "{bootmgr}".
        /// </summary>
        internal static Dictionary<string, string> GuidDict
        {
            get
            {
                if (_guidDict != null)
                {
                    return _guidDict;
                }

                _guidDict = new Dictionary<string, string>();
                for (int i = 0; i < GuidLookUp.GetLength(0); i++)
                {
                    var guid = GuidLookUp[i, 0];
                    var name = GuidLookUp[i, 1];
                    _guidDict.Add(guid, name);
                }
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey bcdKey = hklm.OpenSubKey(BootConfigPath))
                        {
                            // The pattern match skips a missing key (null via ?.), a missing value
                            // and a non-string value alike.
                            if (bcdKey?.GetValue(BootConfigKey) is string bcdData)
                            {
                                if (!(string.IsNullOrEmpty(bcdData)))
                                {
                                    if (!_guidDict.ContainsKey(bcdData))
                                    {
                                        _guidDict.Add(bcdData, "{rtxboot}");
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // ignored-no need to handle exception
                }

                return _guidDict;
            }
        }

        /// <summary>
        /// Inverse of GuidDict, mapping alias to GUID, e.g. "{current}" to
        /// "{fa926493-6f1c-4193-a414-58f0b2456d1e}". "{rtxboot}" is not an alias in the table, so
        /// adding it cannot clash with a row; if the registry read fails the map has only the
        /// table's thirteen aliases.
        /// </summary>
        internal static Dictionary<string, string> GuidNameDict
        {
            get
            {
                if (_guidNameDict != null)
                {
                    return _guidNameDict;
                }

                _guidNameDict = new Dictionary<string, string>();
                for (int i = 0; i < GuidLookUp.GetLength(0); i++)
                {
                    var guid = GuidLookUp[i, 0];
                    var name = GuidLookUp[i, 1];
                    _guidNameDict.Add(name, guid);
                }
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey bcdKey = hklm.OpenSubKey(BootConfigPath))
                        {
                            if (bcdKey?.GetValue(BootConfigKey) is string bcdData)
                            {
                                if (!(string.IsNullOrEmpty(bcdData)))
                                {
                                    _guidNameDict.Add("{rtxboot}", bcdData);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // ignored-no need to handle exception
                }

                return _guidNameDict;
            }
        }

        /// <summary>
        /// Rows are GUID string then alias. Dictionary uses its default case-sensitive comparer
        /// here, so lookups must match these lower-case, brace-wrapped spellings exactly.
        /// </summary>
        static readonly string[,] GuidLookUp = {
            { "{9dea862c-5cdd-4e70-acc1-f32b344d4795}", "{bootmgr}" },
            { "{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}", "{fbootmgr}" },
            { "{b2721d73-1db4-4c62-bf78-c548a880142d}", "{memdiag}" },
            { "{147aa509-0358-4473-b83b-d950dda00615}", "{resumeapplication}" },
            { "{466f5a88-0af2-4f76-9038-095b170dc21c}", "{ntldr}" },
            { "{fa926493-6f1c-4193-a414-58f0b2456d1e}", "{current}" },
            { "{5189b25c-5558-4bf2-bca4-289b11bd29e2}", "{badmemory}" },
            { "{6efb52bf-1766-41db-a6b3-0ee5eff72bd7}", "{bootloadersettings}" },
            { "{4636856e-540f-4170-a130-a84776f4c654}", "{dbgsettings}" },
            { "{0ce4991b-e6b3-4b16-b23c-5e0d9250e5d9}", "{emssettings}" },
            { "{7ea2e1ac-2e61-4728-aaa3-896d9d0a9f0e}", "{globalsettings}" },
            { "{1afa9c49-16ab-4a5c-901b-212802da9460}", "{resumeloadersettings}" },
            { "{7ff607e0-4395-11db-b0de-0800200c9a66}", "{hypervisordbgsettings}" }
        };

        /// <summary>
        /// Assigning raises PropertyChanged with "BootConfiguration" through BootConfigKey rather
        /// than relying on CallerMemberName.
        /// </summary>
        internal BootConfig BootConfiguration
        {
            get => _bootConfiguration;
            set
            {
                _bootConfiguration = value;
                OnNotifyPropertyChanged(BootConfigKey);
            }
        }

        private BootConfig _bootConfiguration;

        private ManagementScope _mgrScope;

        /// <summary>
        /// Created on first access and then reused; impersonation plus EnablePrivileges lets the
        /// WMI calls run with the caller's identity and enabled privileges.
        /// </summary>
        internal ManagementScope MgrScope
        {
            get
            {
                // `is { }` is a null test, so any existing scope is returned unchanged.
                if (_mgrScope is { })
                {
                    return _mgrScope;
                }

                var conn = new ConnectionOptions
                {
                    Impersonation = ImpersonationLevel.Impersonate, EnablePrivileges = true
                };
                _mgrScope = new ManagementScope(WMIRoot, conn);
                return _mgrScope;
            }
        }

        protected object LockObject = new object();

        /// <summary>
        /// A known alias is swapped for its GUID through TryGetValue writing back into name; any
        /// other string, such as a raw GUID, is passed to BcdObject as given. Reading GuidNameDict
        /// here is what first builds that cache and touches the registry.
        /// </summary>
        internal BootConfigManager(string name)
        {
            if (GuidNameDict.ContainsKey(name))
            {
                GuidNameDict.TryGetValue(name, out name);
            }
            var entry = new BcdObject(MgrScope, name, string.Empty);
            // Raises PropertyChanged, but no handler can be attached yet during construction, so
            // the event is null and nothing is notified.
            BootConfiguration = new BootConfig(entry);
        }

        /// <summary>
        /// Defaults to the boot manager, which the constructor resolves to
        /// "{9dea862c-5cdd-4e70-acc1-f32b344d4795}".
        /// </summary>
        internal BootConfigManager() : this("{bootmgr}")
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling member's name when none is given; both callers in
        /// this class pass an explicit name.
        /// </summary>
        protected virtual void OnNotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records disposal: the flag is set once under LockObject and a repeat call returns
        /// early, so the IsDisposed notification fires at most once and its handlers run while the
        /// lock is held. The disposing argument is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (LockObject)
            {
                if (IsDisposed)
                {
                    return;
                }
                IsDisposed = true;
            }
        }

        private bool _isDisposed;

        protected bool IsDisposed
        {
            get => _isDisposed;
            private set
            {
                _isDisposed = value;
                OnNotifyPropertyChanged(nameof(IsDisposed));
            }
        }

        /// <summary>
        /// Delegates entirely to BootConfig's own text form.
        /// </summary>
        public override string ToString()
        {
            return BootConfiguration.ToString();
        }
    }
}
