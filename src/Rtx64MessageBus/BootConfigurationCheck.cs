/*
 * Decides whether RTX64 is installed and whether the machine is booted into the RTX64 boot entry,
 * and reports any problem as a toast notification. CheckConfiguration reads two registry values
 * from the 64-bit HKLM view, then resolves the {rtxboot} and {current} names to GUIDs through
 * BootConfigManager.GuidNameDict and confirms each object exists in the BCD store over WMI. The
 * two entries count as the same configuration when both yield the same integer for element
 * 0x25000061. Gathered messages are sent from a finally block once the system tray process appears
 * or an hour passes. One lazily created WMI scope is shared by every BCD call here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

using BootConfigurationData;

using RTX64MessageBusManaged;

namespace Rtx64MessageBus
{
    static class BootConfigurationCheck
    {
        /// <summary>
        /// Pairs toast text with the icon type passed through to NotifyMessage; the checks below
        /// use 3 and 2.
        /// </summary>
        internal class ToastMessage
        {
            public string Message;
            public int IconType;
            public ToastMessage(string message, int icontype = 3 /* error */)
            {
                Message = message;
                IconType = icontype;
            }
        }

        private const string WMIRoot = @"root\WMI";

        private const string RtxBootEntry = @"{rtxboot}";
        private const string CurrentBootEntry = @"{current}";

        private static ManagementScope _mgrScope;

        /// <summary>
        /// Built on first access with impersonation and privileges enabled, then reused by every
        /// BcdStore and BcdObject created in this class.
        /// </summary>
        internal static ManagementScope MgrScope
        {
            get
            {
                if (_mgrScope == null)
                {
                    var options = new ConnectionOptions
                    {
                        Impersonation = ImpersonationLevel.Impersonate,
                        EnablePrivileges = true
                    };

                    _mgrScope = new ManagementScope(WMIRoot, options);
                }

                return _mgrScope;
            }
        }

        const string Rtx64CurrentControlRegPath = @"SYSTEM\CurrentControlSet\Control\RTX64";
        const string Rtx64SoftwareRegPath = @"SOFTWARE\RennoLix\RTX64";

        const string Rtx64InstalledKey = "Installed";
        const string Rtx64DirKey = "RTX64Dir";

        /// <summary>
        /// Null or empty input returns false without touching WMI; otherwise the GUID is valid only
        /// if OpenObject neither throws nor returns null.
        /// </summary>
        private static bool IsValidGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }

            using (var bcdStore = new BcdStore(MgrScope, ""))
            {
                ManagementBaseObject bcdObj;

                try
                {
                    bcdStore.OpenObject(guid, out bcdObj);
                }
                catch (Exception)
                {
                    return false;
                }

                var valid = bcdObj != null;

                // Only existence matters, so the opened object is released right away.
                bcdObj?.Dispose();

                return valid;
            }
        }
        /// <summary>
        /// Blocks the calling thread: an empty list returns at once, otherwise it polls every 10
        /// seconds for the tray process and sends anyway after an hour, so at most about 360 polls
        /// happen.
        /// </summary>
        internal static void DisplayToastErrors(List<ToastMessage> messages)
        {
            if (messages.Count == 0)
            {
                return;
            }

            const int SECONDS_TO_WAIT_FOR_SYSTRAYAPP = 60 * 60; /* An hour, quite arbitrary */
            var hourSpan = new TimeSpan(0, 0, SECONDS_TO_WAIT_FOR_SYSTRAYAPP);
            var initialTime = DateTime.Now;

            while (true)
            {
                var processes = Process.GetProcessesByName("RTX64SystemTrayApp");
                if (processes.Length > 0)
                {
                    break;
                }

                Thread.Sleep(10000); // 10 seconds

                // Elapsed time is checked after each sleep, so the final poll can land up to 10
                // seconds past the hour.
                if (DateTime.Now - initialTime >= hourSpan)
                    break;
            }

            foreach (var m in messages)
            {
                SendToastError(m.Message, m.IconType);
                Thread.Sleep(5000); // Make sure we can read this message (if we write to many too fast, we overwrite each other)
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure adds one message and returns, so at
        /// most one toast is ever sent; the finally block still sends it on early returns and
        /// exceptions.
        /// </summary>
        internal static void CheckConfiguration()
        {
            var messages = new List<ToastMessage>();

            try
            {
                var installed = IsRtx64Installed();
                // Read before the installed test, though it only matters when RTX64 is installed.
                var controlTreePresent = IsRtx64CurrentControlTreeInstalled();

                if (!installed)
                {
                    return; // Not installed, do nothing
                }

                if (!controlTreePresent)
                {
                    messages.Add(new ToastMessage("A corruption to the RTX64 subsystem was detected. It is recommended you reinstall the RTX64 Subsystem before use.", 3));
                    return;
                }

                // Both names are resolved before either result is tested.
                var rtxBootEntryPresent = GetGuid(RtxBootEntry, out string bootGuid);
                var currentBootEntryPresent = GetGuid(CurrentBootEntry, out string currentBootGuid);

                if (!rtxBootEntryPresent)
                {
                    messages.Add(new ToastMessage("No RTX64 boot configuration found. Please use the Activation and Configuration utility to create a configuration.", 2));
                    return;
                }

                if (!currentBootEntryPresent)
                {
                    messages.Add(new ToastMessage("RTX64 was unable to detect your current boot configuration and can not determine if there has be any corruption to your boot configuration.", 3));
                    return;
                }

                // A failed read of either entry also counts as unequal, so it ends in the
                // not-booted warning rather than an error.
                if (BootConfigsAreEqual(bootGuid, currentBootGuid))
                {
                    return; // We are in RTX64 boot entry, all is well
                }

                messages.Add(new ToastMessage("The System is currently not booted into an RTX64 boot configuration. We do not recommend starting the RTX64 Subsystem.", 2));

            }
            finally
            {
                DisplayToastErrors(messages);
            }
        }

        /// <summary>
        /// Leaves guid as an empty string when the name is absent; ContainsKey first means
        /// TryGetValue only runs for a known name.
        /// </summary>
        private static bool GetGuid(string guidName, out string guid)
        {
            guid = "";

            if (!BootConfigManager.GuidNameDict.ContainsKey(guidName))
            {
                return false;
            }

            BootConfigManager.GuidNameDict.TryGetValue(guidName, out guid);

            return IsValidGuid(guid);
        }

        /// <summary>
        /// Any constructor exception becomes null, which GetNumberOfBootProcessors then treats as a
        /// failed read.
        /// </summary>
        private static BcdObject GetBcdObject(string guid)
        {
            try
            {
                return new BcdObject(MgrScope, guid, string.Empty);
            }
            catch
            {
                return null;
            }
        }

        private static bool BootConfigsAreEqual(string guid, string guidOther)
        {
            if (!GetNumberOfBootProcessors(guid, out ulong numProcessors) || !GetNumberOfBootProcessors(guidOther, out ulong numProcessorsOther))
            {
                return false;
            }

            return numProcessors == numProcessorsOther;
        }

        /// <summary>
        /// A null BcdObject makes GetElement throw inside the try, and a value that is not a boxed
        /// ulong makes the cast throw; both return false with numProcessors left at 0.
        /// </summary>
        private static bool GetNumberOfBootProcessors(string guid, out ulong numProcessors)
        {
            numProcessors = 0;
            using (var bcdObj = GetBcdObject(guid))
            {
                try
                {
                    bcdObj.GetElement(0x25000061u, out ManagementBaseObject ret);
                    numProcessors = (ulong)ret.Properties["Integer"].Value;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Copies the NotifyMessage into an unmanaged buffer of exactly Marshal.SizeOf bytes, sends
        /// it over the message bus, then frees the buffer.
        /// </summary>
        private static void SendToastError(string msg, int iconType = 3 /* error */)
        {
            var message = new NotifyMessage
            {
                Title = "RTX64 3.7",
                Body = msg,
                IconType = iconType
            };

            var bufSize = Marshal.SizeOf(message);
            var ptr = Marshal.AllocHGlobal(bufSize);
            Marshal.StructureToPtr(message, ptr, true);
            MessageBusAPIs.RtmbSend(0, RTMB_MESSAGE_TYPE.SystemNotification, (ulong)bufSize, ptr, true);
            Marshal.FreeHGlobal(ptr);
        }

        private static bool IsRtx64CurrentControlTreeInstalled()
        {
            return IsKeyInstalled(Rtx64CurrentControlRegPath, Rtx64InstalledKey);
        }

        private static bool IsRtx64Installed()
        {
            return IsKeyInstalled(Rtx64SoftwareRegPath, Rtx64DirKey);
        }

        /// <summary>
        /// A value counts only if it is a non-empty string; a non-string value such as a DWORD
        /// becomes null through the as cast and reads as not installed.
        /// </summary>
        private static bool IsKeyInstalled(string basePath, string keyName)
        {
            return !string.IsNullOrEmpty(GetKeyValue(basePath, keyName));
        }

        /// <summary>
        /// Always reads the 64-bit view whatever the process bitness; a missing subkey yields null
        /// through the null-conditional call, and any exception also returns null.
        /// </summary>
        private static string GetKeyValue(string basePath, string keyName)
        {
            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    using (var regKey = baseKey.OpenSubKey(basePath))
                    {
                        return regKey?.GetValue(keyName) as string;
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
