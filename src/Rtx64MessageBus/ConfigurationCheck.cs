/*
 * Checks whether the machine's installation and boot configuration look usable, and turns each
 * problem it finds into a toast message shown through the system tray. CheckConfiguration reads
 * registry values and the installed edition, then looks up two named boot entries. It validates
 * each entry by opening it in the boot configuration store over WMI, and compares the entries'
 * processor-count elements. Messages are gathered in a list as the checks run and, in a finally
 * block, handed to DisplayToastErrors, which waits for the tray process and sends each one over
 * the message bus.
 */
using Microsoft.Win32;
using Rtx64MessageBus;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using BootConfigurationData;
using RennoLix.RTX64.Utility;
using System.Diagnostics;
using RTX64MessageBusManaged;

namespace Rtx64MessageBus
{
    internal static class ConfigurationCheck
    {
        #region Constants

        private const string WMIRoot = @"root\WMI";
        private const string RtxBootEntry = "{rtxboot}";
        const string CurrentBootEntry = "{current}";

        private const string InstalledProductsPath = "SOFTWARE\\Rennolix\\InstalledProducts";
        private const string Rtx64SoftwareRegPath = "SOFTWARE\\RennoLix\\RTX64";
        private const string Rtx64InstalledKeyData = "RTX64 Runtime";
        private const string Rtx64DirKey = "RTX64Dir";

        #endregion Constants

        #region Fields

        private static ManagementScope _mgrScope;
       
        private const string ActivationGUIMutextName = "Global\\RTX64ActivationUtilitySingleton4.5.5";

        /// <summary>
        /// Builds the root\WMI scope on first use, with impersonation and privileges enabled, and
        /// returns the same instance to later callers. Every store and object lookup below shares
        /// this one scope.
        /// </summary>
        internal static ManagementScope MgrScope
        {
            get
            {
                if (_mgrScope != null)
                {
                    return _mgrScope;
                }

                var options = new ConnectionOptions
                {
                    Impersonation = ImpersonationLevel.Impersonate,
                    EnablePrivileges = true,
                };
                _mgrScope = new ManagementScope(WMIRoot, options);

                return _mgrScope;
            }
        }

        /// <summary>
        /// Records whether the missing-boot-configuration toast was already raised in this process.
        /// Only the first such toast uses icon type 1; later ones use 2.
        /// </summary>
        private static bool _isNotFirstTime = false;
        private const string SuppressBootWarningKey = "SuppressBootWarning";

        /// <summary>
        /// Payload for one toast: the text plus an icon type that the listener maps to an event log
        /// level (2 warning, 3 error, anything else information). The default is 3.
        /// </summary>
        internal class ToastMessage
        {
            public string Message;
            public int IconType;
            public ToastMessage(string message, int icontype = 3)
            {
                Message = message;
                IconType = icontype;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// A GUID counts as valid only when the store can open an object for it. A null or empty
        /// string, an exception from OpenObject or a null object all give false. The opened object
        /// is disposed at once because only its existence matters.
        /// </summary>
        private static bool IsValidGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }

            using (var store = new BcdStore(MgrScope, ""))
            {
                ManagementBaseObject obj;
                try
                {
                    store.OpenObject(guid, out obj);
                }
                catch (Exception)
                {
                    return false;
                }
                var result = obj != null;
                obj?.Dispose();
                return result;
            }
        }

        /// <summary>
        /// Does nothing for an empty list. Otherwise it polls every 10 seconds for the tray process
        /// and stops waiting once the process appears or an hour has passed. The messages are sent
        /// in either case, 5 seconds apart, so three messages take at least 15 seconds after the
        /// wait.
        /// </summary>
        internal static void DisplayToastErrors(List<ToastMessage> messages)
        {
            //Timeout after sitting for 1 hr
            if (messages.Count == 0)
                return;

            TimeSpan timeout = new TimeSpan( 1, 0, 0 );
            var now = DateTime.Now;
            do
            {
                var found = Process.GetProcessesByName("RTX64SystemTrayApp");
                if (found.Length != 0)
                {
                    break;
                }
                Thread.Sleep(10000);
            }
            while (DateTime.Now - now < timeout);

            foreach(var msg in messages )
            {
                SendToastError(msg.Message, msg.IconType);
                Thread.Sleep(5000);
            }            
        }

        /// <summary>
        /// Runs on its own thread, started by the heartbeat loop. A nonzero SuppressBootWarning
        /// value skips every check, while a missing value converts to 0 and the checks run. Returns
        /// inside the second try still pass through its finally, so whatever was queued before them
        /// is displayed.
        /// </summary>
        internal static void CheckConfiguration()
        {
            List<ToastMessage> msgs = new List<ToastMessage>();
            try
            {
                using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var k = lm.OpenSubKey(Rtx64SoftwareRegPath))
                    {
                        if (Convert.ToInt32(k?.GetValue(SuppressBootWarningKey)) != 0)
                            return;
                    }
                }
            }
            catch
            {
            }

            try
            {
                var isInstalled = IsRtx64Installed();
                var isSoftInstalled = IsRtx64SoftwareTreeInstalled();
                bool activationUtilityClosed = true;
                Mutex windowcheck = null;
                // createdNew is true only when no other process holds the named mutex, which is
                // read as the activation utility being closed. The mutex is disposed right away
                // because only that flag is needed, and if creation throws the utility is assumed
                // closed.
                try
                {
                    windowcheck = new Mutex(false, ActivationGUIMutextName, out activationUtilityClosed);
                }
                catch
                {
                    activationUtilityClosed = true;
                }
                finally { windowcheck?.Dispose(); }

                if (!isInstalled)
                    return;

                if (!isSoftInstalled)
                {
                    msgs.Add(new ToastMessage("A corruption to the RTX64 subsystem was detected. It is recommended you reinstall the RTX64 Subsystem before use."));
                    return;
                }
                try
                {
                    // Either edition reporting Evaluation adds one informational toast (icon 1). A
                    // failing edition check is logged, and the checks continue.
                    if (Utility.RTX64_Edition.Evaluation == Utility.CheckEdition("RTX64") || Utility.RTX64_Edition.Evaluation == Utility.CheckEdition("SDK64"))
                        msgs.Add(new ToastMessage("The installed RTX64 Runtime and/or SDK is an Evaluation installation.  For full access to RTX64 features, contact RennoLix sales to acquire retail installers and licenses.", 1));
                }catch(Exception)
                {
                    // Depends on the listener thread having already created MessageBusEventLog.
                    UDPListener.MessageBusEventLog.WriteEntry("CheckEdition call failed for RTX64/SDK64.  Moving on through ConfigurationCheck, and assuming Retail installation.");
                }
                
                var bootGuidPresent = GetGuid(RtxBootEntry, out var rtxBootGuid);
                var currentGuidPresent = GetGuid(CurrentBootEntry, out var currentBootGuid);
               
                // A missing boot entry is reported only while the activation utility is closed. If
                // the utility is open, control falls through to the current-entry check.
                if (!bootGuidPresent && activationUtilityClosed)
                {
                    int iconType = 2;
                    if (!_isNotFirstTime) {
                        iconType = 1;
                        _isNotFirstTime = true;
                    }
                    msgs.Add(new ToastMessage("No RTX64 boot configuration found. Please use the Activation and Configuration utility to create a configuration.",iconType));
                    return;
                }

                if (!currentGuidPresent)
                {
                    msgs.Add(new ToastMessage("RTX64 was unable to detect your current boot configuration and can not determine if there has been any corruption to your boot configuration."));
                    return;
                }

                // Equal here means only the same processor count: 2 and 2 returns with no message,
                // while 2 and 4 adds the warning below with icon 2. An unreadable element on
                // either side also counts as unequal.
                if (BootConfigsAreEqual(rtxBootGuid, currentBootGuid))
                {
                    return;
                }
                else
                {
                    msgs.Add(new ToastMessage("The System is currently not booted into an RTX64 boot configuration. " +
                                          "This may be the result of a missing or corrupt boot option. The RTX64 Activation and " + 
                                          "Configuration Utility can be used to fix this issue.", 2));
                }

                return;
            }
            finally
            {
                DisplayToastErrors(msgs);
            }
        }

        /// <summary>
        /// Returns false, with guid empty, when the name is missing from
        /// BootConfigManager.GuidNameDict. Otherwise the mapped string must also open in the store
        /// to count as present.
        /// </summary>
        private static bool GetGuid(string guidName, out string guid)
        {
            guid = "";
            if (! BootConfigManager.GuidNameDict.ContainsKey(guidName))
                return false;

            BootConfigManager.GuidNameDict.TryGetValue(guidName, out guid);
            return IsValidGuid(guid);
        }

        /// <summary>
        /// Any exception from the constructor becomes null, which GetNumberOfBootProcessors treats
        /// as a failed read.
        /// </summary>
        private static BcdObject GetBcdObject(string guid)
        {
            try
            {
                return new BcdObject(MgrScope, guid, string.Empty);
            }
            catch { }
            return null;
        }

        private static bool BootConfigsAreEqual(string guid, string guidOther)
        {
            var res1 = GetNumberOfBootProcessors(guid, out var numProcessors);
            ulong numProcessorsCurrent = 0;
            var res2 = res1 && GetNumberOfBootProcessors(guidOther, out numProcessorsCurrent);

            if (!res1 || !res2)
            {
                return false;
            }

            return numProcessors == numProcessorsCurrent;
        }

        /// <summary>
        /// Reads the Integer property of the element with the given numeric id. A null object from
        /// GetBcdObject makes GetElement throw, as do a missing element or a non-ulong value. Each
        /// of these is caught and gives false, with numProcessors left at 0.
        /// </summary>
        private static bool GetNumberOfBootProcessors(string guid, out ulong numProcessors)
        {
            numProcessors = 0;

            using (var obj = GetBcdObject(guid))
            {
                try
                {
                    ManagementBaseObject element;
                    obj.GetElement(0x25000061, out element);
                    numProcessors = (UInt64)element.Properties["Integer"].Value;
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies a NotifyMessage with a fixed title into unmanaged memory and sends it as a
        /// SystemNotification. The buffer is freed once RtmbSend returns.
        /// </summary>
        private static void SendToastError(string msg, int iconType = 3)
        {
            NotifyMessage msgStruct = new NotifyMessage();
            msgStruct.Title = "RTX64 4.5";
            msgStruct.Body = msg;
            msgStruct.IconType = iconType;

            int msgSize = Marshal.SizeOf(msgStruct);

            IntPtr buffer = Marshal.AllocHGlobal(msgSize);
            Marshal.StructureToPtr(msgStruct, buffer, true);
            MessageBusAPIs.RtmbSend(0, RTMB_MESSAGE_TYPE.SystemNotification, (ulong)msgSize, buffer, true);
            Marshal.FreeHGlobal(buffer);
        }

        private static bool IsRtx64SoftwareTreeInstalled()
        {
            return IsKeyInstalled(Rtx64SoftwareRegPath, Rtx64DirKey);
        }

        /// <summary>
        /// Scans every value under the installed-products key for a string containing the runtime
        /// marker text. Any exception, including one from a missing key or a non-string value,
        /// gives false.
        /// </summary>
        private static bool IsRtx64Installed()
        {
            try
            {
                using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                   
                    using (var installedClientsKey = lm.OpenSubKey(InstalledProductsPath))
                    {
                        var valueNames = installedClientsKey.GetValueNames();
                        foreach (var valueName in valueNames)
                        {
                            var productValue = installedClientsKey?.GetValue(valueName) as string;
                            if (productValue.Contains(Rtx64InstalledKeyData))
                            {
                                return true;
                            }
                        }
                    }

                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        private static bool IsKeyInstalled(string basePath, string keyName)
        {
            return !string.IsNullOrEmpty(GetKeyValue(basePath, keyName));
        }

        /// <summary>
        /// Reads from the 64-bit HKLM view. A missing key, a missing value, a non-string value or
        /// any exception yields null, which IsKeyInstalled treats as not installed.
        /// </summary>
        private static string GetKeyValue(string basePath, string keyName)
        {
            try
            {
                using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var installedKey = lm.OpenSubKey(basePath))
                    {
                        return installedKey?.GetValue(keyName) as string;
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        #endregion Methods
    }
}
