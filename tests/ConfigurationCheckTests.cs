/*
 * Tests the service's configuration check, which reads the installed product, the edition and two
 * boot entries from the registry and reports its findings as logged SystemNotification packets on
 * channel 0. ConfigurationCheckTests starts the whole service on a file registry and reads the
 * notice from the bus and from the event log. ConfigurationCheckBranchTests calls
 * ConfigurationCheck.CheckConfiguration in this process instead: each test's constructor rebuilds
 * the registry, and its bus port points at a socket the test reads. In both, a TrayApp process
 * runs during the check, and each boot entry's element 25000061 is written as a QWORD.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using RTX64MessageBusManaged;
using Xunit;
using static Rtx64MessageBus.Tests.ServiceHost;

namespace Rtx64MessageBus.Tests
{
    public class ConfigurationCheckTests
    {
        /// <summary>
        /// The entry named by the BootConfiguration value. The check compares its element with the
        /// one under CurrentGuid; a mismatch gives the not-booted warning.
        /// </summary>
        internal const string RtxBootGuid = "{0b7d8a4e-4c1e-4d2a-9a51-6f0f2a6c1d33}";
        internal const string CurrentGuid = "{fa926493-6f1c-4193-a414-58f0b2456d1e}";

        /// <summary>
        /// A lower-case path relative to HKLM, for ServiceHost's file registry.
        /// </summary>
        static string Processors(string guid) => $@"bcd00000000\objects\{guid}\elements\25000061";

        [Fact]
        public void FindingsReachChannelZeroAndTheEventLogOnceAfterStart()
        {
            // No Edition value is written under any product key, so the stubbed CheckEdition
            // throws and the service logs that failure. The two entries' element values, 2 and 4,
            // differ, so the check warns that the system is not booted into RTX64.
            using (new TrayApp())
            using (var service = new ServiceHost(
                Value("LogMessageBus", "int", 0),
                (@"software\rennolix\installedproducts", Value("Runtime", "string", "RTX64 Runtime 4.5")),
                (@"software\rennolix\rtx64", Value("RTX64Dir", "string", "/opt/rtx64") + Value("BootConfiguration", "string", RtxBootGuid)),
                (Processors(RtxBootGuid), Value("Element", "qword", 2)),
                (Processors(CurrentGuid), Value("Element", "qword", 4))))
            using (var reader = new BusClient(service.Port))
            {
                // Findings go to channel 0, the same channel the heartbeat uses.
                reader.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 0);

                // Heartbeats are skipped until the first other packet arrives, waiting up to 40
                // seconds each time. A timeout gives null, which makes messageType throw and the
                // test fail.
                MessageBusPacket packet;
                do
                    packet = reader.Receive(40000);
                while (packet.messageType == RTMB_MESSAGE_TYPE.Heartbeat);

                var note = MessageBusAPIs.ByteArrayToNotifyMessage(packet.message);
                Assert.True(packet.logAsWindowsEvent);
                Assert.Equal(2, note.IconType);
                Assert.StartsWith("The System is currently not booted into an RTX64 boot configuration.", note.Body);
                var log = service.EventLogEntries();
                Assert.Contains(log, e => e.Type == 4 && e.Message.StartsWith("CheckEdition call failed"));
                // The warning icon 2 becomes event type 2, and the entry text is the notice's
                // "Title: Body".
                Assert.Contains((2, note.ToString()), log);
            }
        }
    }

    /// <summary>
    /// The check's rules, run in this process against a registry of its own, with this test's
    /// socket standing in for the service's port.
    /// </summary>
    public class ConfigurationCheckBranchTests : IDisposable
    {
        const string Rtx64Key = @"SOFTWARE\RennoLix\RTX64";
        /// <summary>
        /// Static, so every instance in this process names the same folder. All these tests
        /// therefore share one registry, which is why the constructor deletes SOFTWARE and
        /// BCD00000000 before writing its own values.
        /// </summary>
        static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Bound to a free loopback port. The constructor writes that port as MessageBusPort, so
        /// the check's packets arrive here.
        /// </summary>
        readonly UdpClient _bus = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly TrayApp _tray = new TrayApp();

        public ConfigurationCheckBranchTests()
        {
            // Mono reads this at the first use of its registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("BCD00000000", false);
            // An int is stored as a DWORD, which RtmbSend reads back with an (int) cast.
            Set(@"SOFTWARE\RENNOLIX", "MessageBusPort", ((IPEndPoint)_bus.Client.LocalEndPoint).Port);
            // The baseline is: product installed, RTX64Dir present, both editions Retail and equal
            // element values. It yields no finding, as the first assertion below shows.
            Set(@"SOFTWARE\Rennolix\InstalledProducts", "Runtime", "RTX64 Runtime 4.5");
            Set(Rtx64Key, "RTX64Dir", "/opt/rtx64");
            Set(Rtx64Key, "BootConfiguration", ConfigurationCheckTests.RtxBootGuid);
            Set(Rtx64Key, "Edition", "Retail");
            Set(@"SOFTWARE\RennoLix\SDK64", "Edition", "Retail");
            SetProcessors(ConfigurationCheckTests.RtxBootGuid, 2);
            SetProcessors(ConfigurationCheckTests.CurrentGuid, 2);
        }

        static void Set(string key, string name, object value)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        /// <summary>
        /// The QWord kind makes the value read back as a long, the only form the System.Management
        /// stub's GetElement turns into an element.
        /// </summary>
        static void SetProcessors(string guid, long count)
        {
            using (var k = Registry.LocalMachine.CreateSubKey($@"BCD00000000\Objects\{guid}\Elements\25000061"))
                k.SetValue("Element", count, RegistryValueKind.QWord);
        }

        /// <summary>
        /// Runs the check once and returns its notices in arrival order. Each packet must be on
        /// channel 0, be a SystemNotification and carry the log flag.
        /// </summary>
        List<NotifyMessage> Check()
        {
            ConfigurationCheck.CheckConfiguration();
            var notes = new List<NotifyMessage>();
            IPEndPoint from = null;
            // Available is read without waiting, so the list holds only the packets that had
            // arrived when the check returned.
            while (_bus.Available > 0)
            {
                var packet = BusClient.FromBytes(_bus.Receive(ref from));
                Assert.Equal((0, RTMB_MESSAGE_TYPE.SystemNotification, true), (packet.channel, packet.messageType, packet.logAsWindowsEvent));
                notes.Add(MessageBusAPIs.ByteArrayToNotifyMessage(packet.message));
            }
            return notes;
        }

        [Fact]
        public void NothingIsSentWhenSuppressedNotInstalledOrBootedIntoRtx64()
        {
            Assert.Empty(Check());

            // Missing RTX64Dir would be reported as corruption (see the next test), but
            // SuppressBootWarning set to 1 silences it.
            Registry.LocalMachine.OpenSubKey(Rtx64Key, true).DeleteValue("RTX64Dir");
            Set(Rtx64Key, "SuppressBootWarning", 1);
            Assert.Empty(Check());

            Set(Rtx64Key, "SuppressBootWarning", 0);
            // RTX64Dir is still missing here. A Runtime value other than the RTX64 product name
            // still yields nothing, so a product that is not installed also outranks the
            // corruption finding.
            Set(@"SOFTWARE\Rennolix\InstalledProducts", "Runtime", "Another product");
            Assert.Empty(Check());
        }

        [Fact]
        public void MissingRtx64DirIsReportedAsCorruption()
        {
            Registry.LocalMachine.OpenSubKey(Rtx64Key, true).DeleteValue("RTX64Dir");

            var note = Assert.Single(Check());

            Assert.Equal(3, note.IconType);
            Assert.StartsWith("A corruption to the RTX64 subsystem was detected.", note.Body);
        }

        [Fact]
        public void EvaluationIsNoticedAndTheCheckGoesOn()
        {
            // An Evaluation SDK64 and mismatched elements (4 against 2) together give two notices:
            // icon 1 first, then the not-booted warning with icon 2.
            Set(@"SOFTWARE\RennoLix\SDK64", "Edition", "Evaluation");
            SetProcessors(ConfigurationCheckTests.CurrentGuid, 4);

            var notes = Check();

            Assert.Equal(new[] { 1, 2 }, notes.Select(n => n.IconType));
            Assert.Contains("is an Evaluation installation.", notes[0].Body);
            Assert.StartsWith("The System is currently not booted into an RTX64 boot configuration.", notes[1].Body);
        }

        [Fact]
        public void MissingBootEntriesAreReported()
        {
            // Deleting the whole object key makes OpenObject report the entry as not found.
            Registry.LocalMachine.DeleteSubKeyTree($@"BCD00000000\Objects\{ConfigurationCheckTests.RtxBootGuid}");
            Assert.StartsWith("No RTX64 boot configuration found.", Assert.Single(Check()).Body);

            // While the activation utility runs, a missing entry is no notice of its own.
            using (new Mutex(true, "Global\\RTX64ActivationUtilitySingleton4.5.5"))
                Assert.StartsWith("The System is currently not booted", Assert.Single(Check()).Body);

            // SetProcessors recreates the deleted entry's key path with value 2, which restores
            // the baseline for it before the current entry is removed.
            SetProcessors(ConfigurationCheckTests.RtxBootGuid, 2);
            Registry.LocalMachine.DeleteSubKeyTree($@"BCD00000000\Objects\{ConfigurationCheckTests.CurrentGuid}");
            var note = Assert.Single(Check());
            Assert.Equal(3, note.IconType);
            Assert.StartsWith("RTX64 was unable to detect your current boot configuration", note.Body);
        }

        public void Dispose()
        {
            // The registry folder is kept; the next test's constructor clears its keys.
            _tray.Dispose();
            _bus.Dispose();
        }
    }
}
