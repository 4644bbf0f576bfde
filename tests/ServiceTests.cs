/*
 * Tests that start the message bus service through ServiceHost and check its behaviour from
 * outside. Most tests pair the host with a BusClient on the host's port, send requests, and then
 * check the service's captured output or the log files it wrote. One test runs installutil under
 * mono against the built executable instead. The using blocks dispose the client before the host.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using RTX64MessageBusManaged;
using Xunit;
using static Rtx64MessageBus.Tests.ServiceHost;

namespace Rtx64MessageBus.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartBindsTheRegistryPortAndTracesAMissingLogSetting()
        {
            // The empty string here, unlike the Value(...) argument in the last test, is what the
            // final assertion counts on to produce the failed-value trace.
            using (var service = new ServiceHost(""))
            using (var client = new BusClient(service.Port))
            {
                // The read request on channel 3 goes before the send, so the client can receive
                // its own message back; a null from Receive fails the assertion.
                client.Send(RTMB_REQUESTED_OP.RTMB_SET_READ, 3);
                client.Send(RTMB_REQUESTED_OP.RTMB_SEND, 3);

                Assert.Equal(3, client.Receive()?.channel);
                // Stopping first means Output holds everything traced up to shutdown.
                service.Stop();
                Assert.Contains("MessageBus: Failed to get value", service.Output);
            }
        }

        [Fact]
        public void StopEndsBothThreadsAndTheProcess()
        {
            using (var service = new ServiceHost())
            {
                Assert.True(service.Stop());
            }
        }

        [Fact]
        public void InstallerRunsUnderInstallUtil()
        {
            // installutil takes a path that starts with / for an option.
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe Rtx64MessageBus.exe")
            {
                WorkingDirectory = BinDir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var installUtil = Process.Start(start))
            {
                // Reading output to the end before WaitForExit keeps a full redirected pipe from
                // stalling the child process.
                var output = installUtil.StandardOutput.ReadToEnd();
                installUtil.WaitForExit();

                Assert.Equal(0, installUtil.ExitCode);
                Assert.Contains("OnCommitted", output);
            }
        }

        [Fact]
        public void TraceOutputGoesIntoThePersonalFolder()
        {
            using (var service = new ServiceHost(Value("LogMessageBus", "int", 1)))
            using (var client = new BusClient(service.Port))
            {
                // An event log that can't be written to is traced.
                var log = Path.Combine(service.EventLogFolder, "RTX64Log");
                // A file now sits where the log folder was, so writes to that log fail.
                Directory.Delete(log, true);
                File.WriteAllText(log, "");
                client.Send(RTMB_REQUESTED_OP.RTMB_SEND, 1, RTMB_MESSAGE_TYPE.LicensingTypeMessage, new LicenseMessage { Message = "licence" }, true);
                // Sync comes before the files are read, so the check doesn't race the send.
                client.Sync();

                foreach (var file in new[] { "MessageBusLog.txt", "MessageBusLogDebug.txt" })
                    Assert.Contains("Failed to Write to Log!", File.ReadAllText(Path.Combine(service.Home, file)));
            }
        }
    }
}
