/*
 * Runs the real service for tests and talks to it. ServiceHost writes Mono file-registry keys into
 * a private temp folder, starts mono-service on Rtx64MessageBus.exe with that registry, a file
 * event log and its own HOME, and waits until a BusClient's Sync round trip succeeds. BusClient
 * marshals MessageBusPacket structs to bytes and back and exchanges them over loopback UDP. Its
 * Sync uses a channel derived from its own port as a barrier after earlier packets. TrayApp keeps
 * a process named RTX64SystemTrayApp alive by running a copy of /bin/sleep under that name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RTX64MessageBusManaged;

namespace Rtx64MessageBus.Tests
{
    /// <summary>
    /// The service as the README starts it: mono-service with the LD_PRELOAD stand-in, and a
    /// registry, event log and home folder of its own.
    /// </summary>
    public class ServiceHost : IDisposable
    {
        /// <summary>
        /// The test output folder, where Rtx64MessageBus.exe and winsock.so are looked for.
        /// </summary>
        internal static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The lock file, registry, event log and home all live under this folder, which Dispose
        /// deletes.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Collects stdout and stderr together. The handlers run on other threads, hence the lock
        /// around every access.
        /// </summary>
        readonly StringBuilder _output = new StringBuilder();
        readonly Process _process;

        public ServiceHost() : this(Value("LogMessageBus", "int", 0))
        {
        }

        /// <summary>
        /// The value elements of SOFTWARE\RENNOLIX beside the bus port, then other keys under HKLM
        /// with theirs.
        /// </summary>
        internal ServiceHost(string busValues, params (string Key, string Values)[] registry)
        {
            // Binding port 0 gets a free port from the system. The probe is closed again so the
            // service can bind that port after reading it from the registry.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            // The Value strings are concatenated inside one values element. For example,
            // Value("MessageBusPort", "int", 5000) gives <value name="MessageBusPort"
            // type="int">5000</value>.
            WriteKey(@"software\rennolix", Value("MessageBusPort", "int", Port) + busValues);
            // WriteKey replaces values.xml, so a key named twice keeps only its last values. A
            // tuple naming software\rennolix would drop the port written above.
            foreach (var (key, values) in registry)
                WriteKey(key, values);
            Directory.CreateDirectory(Home);

            // --no-daemon keeps the service in the foreground, so this Process tracks it and its
            // output. The lock file inside _dir keeps hosts from colliding.
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{_dir}/lock {Path.Combine(BinDir, "Rtx64MessageBus.exe")}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(BinDir, "winsock.so");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_dir, "registry");
            // Mono's local event log writes one file per entry under this folder, which
            // EventLogEntries parses.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogFolder;
            // Sends trace output to stdout, so it ends up in Output.
            start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            start.EnvironmentVariables["HOME"] = Home;
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginErrorReadLine();

            // Up to 60 tries with a 500 ms Sync timeout each. Receive turns a socket timeout into
            // null and Sync turns that into TimeoutException, which here only means: try again
            // with a fresh client.
            for (var tries = 0; tries < 60; tries++)
            {
                using (var probe = new BusClient(Port))
                {
                    try
                    {
                        probe.Sync(500);
                        return;
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
            throw new TimeoutException("the service did not answer on its port. Output: " + Output);
        }

        public int Port { get; }
        public string Home => Path.Combine(_dir, "home");
        public string EventLogFolder => Path.Combine(_dir, "eventlog");

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public static string Value(string name, string type, object data) => $"<value name=\"{name}\" type=\"{type}\">{data}</value>";

        void WriteKey(string key, string values)
        {
            // For example, @"software\rennolix\rtx64" becomes
            // registry/LocalMachine/software/rennolix/rtx64/values.xml.
            var folder = Path.Combine(_dir, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>" + values + "</values>");
        }

        /// <summary>The entries of the local event log: type (1 error, 2 warning, 4 information) and text.</summary>
        public List<(int Type, string Message)> EventLogEntries()
        {
            var files = Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories);
            // Files are sorted by the number in their name, so 2.log comes before 10.log, where
            // string order would put 10.log first.
            return files.OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file))).Select(file =>
            {
                var lines = File.ReadAllLines(file);
                // Substring(11) skips "EntryType: " (11 characters), so "EntryType: 4" gives 4.
                var type = int.Parse(lines.First(l => l.StartsWith("EntryType: ")).Substring(11));
                // Every line after ReplacementStrings: forms the text. It is joined with \n, then
                // trimmed of whitespace and trailing NUL characters.
                var text = lines.SkipWhile(l => !l.StartsWith("ReplacementStrings:")).Skip(1);
                return (type, string.Join("\n", text).Trim().TrimEnd('\0'));
            }).ToList();
        }

        /// <summary>
        /// Sends SIGTERM, as the service control manager's stop; true when the process ends, and
        /// then Output holds all that it wrote.
        /// </summary>
        public bool Stop()
        {
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            // Allows 15 seconds after SIGTERM before Stop gives up with false.
            if (!_process.WaitForExit(15000))
                return false;
            // The call without a timeout also waits for the redirected streams to reach their end,
            // so Output is complete afterwards.
            _process.WaitForExit();
            return true;
        }

        public void Dispose()
        {
            // Kills a service still running, then deletes its registry, event log and home along
            // with _dir.
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>A program on the bus: a UDP socket on loopback that sends packets to the service.</summary>
    public sealed class BusClient : IDisposable
    {
        /// <summary>
        /// Bound at construction, so Port is known before the first send, and replies and
        /// deliveries come back to this socket.
        /// </summary>
        readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly IPEndPoint _service;

        public BusClient(int servicePort)
        {
            _service = new IPEndPoint(IPAddress.Loopback, servicePort);
        }

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        /// <summary>
        /// With no message, the 2048-byte payload stays all zero. A NotifyMessage marshals to 64×2
        /// + 512×2 + 4 = 1156 bytes, which fits; a value larger than 2048 bytes makes CopyTo throw.
        /// </summary>
        public void Send(RTMB_REQUESTED_OP operation, int channel, RTMB_MESSAGE_TYPE type = RTMB_MESSAGE_TYPE.Heartbeat, object message = null, bool log = false)
        {
            var packet = new MessageBusPacket { operation = operation, channel = channel, messageType = type, logAsWindowsEvent = log };
            if (message != null)
                ToBytes(message).CopyTo(packet.message, 0);
            var bytes = ToBytes(packet);
            _udp.Send(bytes, bytes.Length, _service);
        }

        public MessageBusPacket Receive(int timeoutMs = 5000)
        {
            // The timeout stays set on the socket for later receives as well.
            _udp.Client.ReceiveTimeout = timeoutMs;
            IPEndPoint from = null;
            try
            {
                return FromBytes(_udp.Receive(ref from));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>True when nothing has arrived.</summary>
        public bool Idle => _udp.Available == 0;

        /// <summary>
        /// Returns once the service has handled every packet sent to it before; what this client
        /// received until then is dropped.
        /// </summary>
        public void Sync(int timeoutMs = 5000)
        {
            // Ports reach at most 65535, so channels run from 100000 to 165535: above every
            // channel the tests use, and distinct per client. For example, port 40000 gives
            // channel 140000.
            var channel = 100000 + Port;
            // The client subscribes to its own channel and then publishes on it. The echo comes
            // back only after the service has handled the packets before it, provided it handles
            // them in arrival order.
            Send(RTMB_REQUESTED_OP.RTMB_SET_READ, channel);
            Send(RTMB_REQUESTED_OP.RTMB_SEND, channel);
            MessageBusPacket packet;
            do
                packet = Receive(timeoutMs) ?? throw new TimeoutException("the service did not answer");
            while (packet.channel != channel);
        }

        /// <summary>
        /// For MessageBusPacket, SizeOf gives 4+4+4+4 (two enums, an int and a four-byte Bool) plus
        /// 2048, that is 2064 bytes.
        /// </summary>
        public static byte[] ToBytes(object value)
        {
            var bytes = new byte[Marshal.SizeOf(value)];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return bytes;
        }

        public static MessageBusPacket FromBytes(byte[] bytes)
        {
            var packet = new MessageBusPacket();
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // This overload fills the existing class instance from the pinned bytes, using the
            // same sequential layout that ToBytes writes.
            Marshal.PtrToStructure(handle.AddrOfPinnedObject(), packet);
            handle.Free();
            return packet;
        }

        public void Dispose()
        {
            _udp.Dispose();
        }
    }

    /// <summary>A process named RTX64SystemTrayApp, which the configuration check waits for.</summary>
    public sealed class TrayApp : IDisposable
    {
        /// <summary>
        /// The process takes its name from the file name, which is why the copy sits alone in a
        /// random folder under exactly this name.
        /// </summary>
        readonly string _file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "RTX64SystemTrayApp");
        readonly Process _process;

        public TrayApp()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.Copy("/bin/sleep", _file);
            // Sleeps for 600 seconds, long enough to outlive a test; Dispose ends it earlier.
            _process = Process.Start(_file, "600");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(_file), true);
        }
    }
}
