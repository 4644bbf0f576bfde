/*
 * Runs a Windows service that relays fixed-size packets between local processes over UDP on the
 * loopback address. OnStart reads the listening port and a logging flag from the registry, then
 * starts two threads. UDPListener.StartListener receives packets, tracks subscriber ports and
 * their channels, and forwards sends to matching subscribers. HeartbeatThread sends a heartbeat
 * whenever 20 seconds pass without forwarded channel-0 traffic, and launches the configuration
 * check once. The threads share ProgramDone, lastSentMessage, listenPort and the event log;
 * StartListener creates the log and OnStop closes it.
 */
using Rtx64MessageBus;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Diagnostics;
using System.Resources;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Configuration.Install;
using RTX64MessageBusManaged;

namespace Rtx64MessageBus
{
    /// <summary>
    /// Subscriber record: a local UDP port and the channels it reads. Equality compares only the
    /// port, so entries with different channel lists are equal.
    /// </summary>
    class PortEntry : IEquatable<PortEntry>
    {
        public int port { get; set; }

        //channels to send
        public List<int> channels { get; set; }

        public PortEntry()
        {
            channels = new List<int>();
        }

        public bool Equals(PortEntry other)
        {
            if (other == null)
                return false;

            return (port == other.port);
        }

    }

    class MessageBusService : ServiceBase
    {
        private static string keyName = @"HKEY_LOCAL_MACHINE\\SOFTWARE\\RENNOLIX";
        const string machineRoot = "HKEY_LOCAL_MACHINE";
        const string subkey = @"SOFTWARE\\RENNOLIX";
        const string MessageBusPortValueName = "MessageBusPort";
        const string LogMessageBusValueName = "LogMessageBus";
        /// <summary>
        /// Set by OnStop; both worker loops test it at the top of each pass.
        /// </summary>
        internal static bool ProgramDone = false;
        // entry point for this instance of the service
        private MessageBusService()
        {
            ServiceName = "MessageBusService";
            CanStop = true;
            CanPauseAndContinue = true;
            AutoLog = true;
        }

        /// <summary>
        /// Moving lastSentMessage 20 seconds back ends the heartbeat thread's current wait. Its
        /// outer loop can then test ProgramDone instead of sitting out the rest of the interval.
        /// </summary>
        protected override void OnStop()
        {
            UDPListener.MessageBusEventLog.Close();
            ProgramDone = true;
            UDPListener.lastSentMessage = UDPListener.lastSentMessage.AddSeconds(-20);
            base.OnStop();
        }

        /// <summary>
        /// Registry failures are traced and do not stop startup: both threads start even if the
        /// port could not be read.
        /// </summary>
        protected override void OnStart(string[] args)
        {

            try
            {
                //Get Registry Value for port number
                using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);

                using RegistryKey key = machine.OpenSubKey(subkey);
                if (key != null)
                {
                    try
                    {
                        // Both values are unboxed as int, so a missing or non-DWORD value throws
                        // and is traced. The logging value is read only after the port, so a
                        // failed port read also leaves logging off.
                        UDPListener.listenPort = (int)key.GetValue(MessageBusPortValueName);
                        var logit = (int)key.GetValue(LogMessageBusValueName);
                        if (logit != 0)
                        {
                            // Trace output goes to two files in the Personal folder of the account
                            // the service runs under.
                            var path = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            System.Diagnostics.Debug.Listeners.Add(new TextWriterTraceListener(System.IO.Path.Combine(path, "MessageBusLogDebug.txt")));
                            System.Diagnostics.Trace.Listeners.Add(new TextWriterTraceListener(System.IO.Path.Combine(path, "MessageBusLog.txt")));
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("MessageBus: Failed to get value\n\tException: " + e.Message + "\n\tExiting");
                    }
                }

      
                var heartbeatThread = new System.Threading.Thread(HeartbeatThread);
                heartbeatThread.Start();

                System.Threading.Thread listenerThread = new System.Threading.Thread(UDPListener.StartListener);
                listenerThread.Start();

            }catch(System.Exception e)
            {
                Trace.WriteLine("MessageBus: Exception Caught Shutting Down, Reason " +e.Message + "\n\t StackTrace: "+e.StackTrace);
            }
        }

        public static void Main()
        {
            ServiceBase.Run(new MessageBusService());
        }

        private static DateTime StartTime;
        private static bool FiredBootCheck = false;

        /// <summary>
        /// Example: lastSentMessage starts at DateTime's default, so the first heartbeat goes out
        /// at once, under 5 seconds after start, and no check fires yet. About 20 seconds later the
        /// next heartbeat finds 5 seconds elapsed and starts the configuration check on its own
        /// thread. FiredBootCheck keeps the check to one run.
        /// </summary>
        private static void HeartbeatThread()
        {
            StartTime = DateTime.Now;
            while(!ProgramDone)
            {
                // Polls once a second until 20 seconds have passed since lastSentMessage. The
                // listener refreshes that value whenever it forwards a channel-0 packet, which
                // pushes the next heartbeat back.
                while (DateTime.Now.CompareTo(UDPListener.lastSentMessage.AddSeconds(20)) < 0)
                {
                    Thread.Sleep(1000);
                }

                MessageBusAPIs.RtmbSend(0, RTMB_MESSAGE_TYPE.Heartbeat, new byte[1], false);
                UDPListener.lastSentMessage = DateTime.Now;

                if(!FiredBootCheck && (DateTime.Now - StartTime ) >= new TimeSpan(0,0,5))
                {
                    FiredBootCheck = true;
                    var cfgCheckThread = new System.Threading.Thread(ConfigurationCheck.CheckConfiguration);
                    cfgCheckThread.Start();
                }
            }
        }

    }

    public class UDPListener
    {

        /// <summary>
        /// Set in OnStart before the listener thread starts; stays -1 if the registry value was
        /// unreadable.
        /// </summary>
        internal static int listenPort = -1;

        public static DateTime lastSentMessage = new DateTime();

        /// <summary>
        /// Created by StartListener. ConfigurationCheck and OnStop use it, so it has to exist
        /// before either runs.
        /// </summary>
        internal static System.Diagnostics.EventLog MessageBusEventLog = null;

        [DllImport("kernel32.dll", EntryPoint = "RtlZeroMemory")]
        private static extern void RtlZeroMemory(IntPtr dst, int length);

        /// <summary>
        /// Sets up the event log, binds a UDP socket to loopback at listenPort, then loops until
        /// ProgramDone. Each pass decodes one datagram into a MessageBusPacket and acts on its
        /// operation. Subscribers are identified only by the sender's port, and the subscriber list
        /// lives only inside this method.
        /// </summary>
        internal static void StartListener()
        {
            Trace.AutoFlush = true;
            MessageBusEventLog = new System.Diagnostics.EventLog();
            MessageBusEventLog.Source = "RTX64";
            MessageBusEventLog.Log = "RTX64Log";
            // When the log does not exist, an existing source of that name is deleted first
            // because a source belongs to one log. It is then recreated under this log below.
            if(!EventLog.Exists(MessageBusEventLog.Log))
            {
                try
                {
                    if (EventLog.SourceExists(MessageBusEventLog.Source))
                        EventLog.DeleteEventSource(MessageBusEventLog.Source);
                }catch(Exception e)
                {
                    Trace.WriteLine("MessageBus:  Error setting up logs. " + e.Message);
                }
            }

            if(!EventLog.SourceExists(MessageBusEventLog.Source))
                EventLog.CreateEventSource(MessageBusEventLog.Source, MessageBusEventLog.Log);
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The same control code is applied again whenever the socket is recreated after a
            // ConnectionReset error.
            int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);
            byte[] optionInValue = new byte[1];
            byte[] optionOutValue = new byte[1];
            listener.IOControl(SIO_UDP_CONNRESET, optionInValue, optionOutValue);
            var recievedEP = new IPEndPoint(IPAddress.Loopback, listenPort);
            listener.Bind(recievedEP);

            var registry = new List<PortEntry>();
            int entryIndex = 0;
            MessageBusPacket pac = new MessageBusPacket();
            // Every datagram is treated as one MessageBusPacket of this marshaled size. A fresh
            // zeroed buffer is allocated on each pass.
            int packetSize = Marshal.SizeOf(typeof(MessageBusPacket));
            try
            {
                while (!MessageBusService.ProgramDone)
                {
                    byte[] buffer = new byte[packetSize];
                    try
                    {
                        // recievedEP is replaced by the sender's endpoint after each receive.
                        // Resetting its port here keeps it usable for the rebind after a
                        // connection reset.
                        recievedEP.Port = listenPort;
                        EndPoint ep = recievedEP;
                        int recv = listener.ReceiveFrom(buffer, ref ep);

                        // Drops anything reported longer than one packet.
                        if (recv > packetSize)
                            continue;

                        recievedEP = (IPEndPoint)ep;

                        IntPtr pIn = Marshal.AllocHGlobal(packetSize);
                        // A short datagram leaves the rest of the zeroed block untouched, so
                        // fields past the received bytes read as zero. For example, 8 bytes
                        // received fill only the first 8 bytes of the packet.
                        RtlZeroMemory(pIn, packetSize);


                        Marshal.Copy(buffer, 0, pIn, recv);

                        try
                        {
                            // On an access violation the finally still frees the block before
                            // continue moves on to the next datagram.
                            pac = PointerToStruct(pIn);
                        }
                        catch(AccessViolationException e)
                        {
                            Trace.WriteLine("Failed to read packet. Exception on PointerToStruct: Reason: " + e.Message);
                            continue;
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(pIn);
                        }

                    

                    }
                    catch (SocketException e)
                    {
                        Trace.WriteLine(String.Format("Get SocketException {0}, msg:{1}", e.ErrorCode, e.Message));
                        // After a connection reset the socket is closed, recreated with the same
                        // option and rebound to recievedEP. Any other socket error only skips this
                        // pass.
                        if (e.ErrorCode == (int)SocketError.ConnectionReset)
                        {
                            //See https://social.msdn.microsoft.com/Forums/en-US/7c4a8d66-6565-4ac2-915d-d4d62755d701/udpclient-socket-does-not-receive-again-after-it-gets-a-connection-reset-exception-some-time?forum=netfxnetcom
                            listener.Close();
                            listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            optionInValue = new byte[1];
                            optionOutValue = new byte[1];
                            listener.IOControl(SIO_UDP_CONNRESET, optionInValue, optionOutValue);
                            listener.Bind(recievedEP);
                        }
                        continue;
                    }

                    // pac is null when PointerToStruct failed, and then the packet is ignored.
                    if (pac != null)
                    {
                        switch (pac.operation)
                        {
                            // Logging happens only when the sender sets logAsWindowsEvent, and
                            // heartbeat and LicensingMessage packets are not logged. A decode or
                            // write failure is traced, and forwarding below still runs.
                            case RTMB_REQUESTED_OP.RTMB_SEND:
                                {
                                    try {
                                        if (pac.logAsWindowsEvent)
                                        {
                                            switch (pac.messageType)
                                            {

                                                case RTMB_MESSAGE_TYPE.Heartbeat:
                                                    //set to trace to read heartbeats
                                                    break;
                                                case RTMB_MESSAGE_TYPE.LicensingMessage:

                                                    break;

                                                case RTMB_MESSAGE_TYPE.LicensingTypeMessage:
                                                    LicenseMessage msg = MessageBusAPIs.ByteArrayToLicenseMessage(pac.message);
                                                    try
                                                    {                                                       
                                                        MessageBusEventLog.WriteEntry(msg.ToString());
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        Trace.WriteLine("Failed to Write to Log! Reason: " + e.Message);
                                                    }
                                                    break;
                                                case RTMB_MESSAGE_TYPE.SystemNotification:
                                                    NotifyMessage note = MessageBusAPIs.ByteArrayToNotifyMessage(pac.message);
                                                    try
                                                    {
                                                        // The notification's icon type picks the entry level
                                                        // through ConvertIconToLogEntryType.
                                                        MessageBusEventLog.WriteEntry(note.ToString(), ConvertIconToLogEntryType(note.IconType));
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        Trace.WriteLine("Failed to Write to Log! Reason: " + e.Message);
                                                    }
                                                    break;
                                                case RTMB_MESSAGE_TYPE.PropertyChangedMessage:
                                                    PropertyChangedMessage propertyMessage = MessageBusAPIs.ByteArrayToPropertyChangedMessage(pac.message);
                                                    try
                                                    {
                                                        MessageBusEventLog.WriteEntry(propertyMessage.ToString(), EventLogEntryType.Information);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        Trace.WriteLine("Failed to Write to Log! Reason: " + e.Message);
                                                    }
                                                    break;


                                            }

                                        }
                                    }
                                    catch(Exception e)
                                    {
                                        Trace.WriteLine(String.Format("Failed to parse message of type: {0},  reason : {1}", pac.messageType, e.Message));
                                    }

                                    // Forwards the whole packet-size buffer, not only the received
                                    // bytes, to each port that subscribed to this channel,
                                    // including the sender's own port. The inner break sends one
                                    // copy per port.
                                    foreach (PortEntry entry in registry)
                                    {

                                        foreach (var channel in entry.channels)
                                        {
                                            if (channel == pac.channel)
                                            {
                                                IPEndPoint dest = new IPEndPoint(IPAddress.Loopback, entry.port);
                                                listener.SendTo(buffer, dest);
                                                //special case in mb source
                                                if (pac.channel == 0)
                                                {
                                                    lastSentMessage = DateTime.Now;
                                                }

                                                break;
                                            }
                                        }

                                    }
                                    break;
                                }
                            case RTMB_REQUESTED_OP.RTMB_SET_READ:
                                {
                                    // Example: channel 3 from port 5000 creates entry 5000 with
                                    // [3]. A later channel 7 from that port adds 7, and a repeat
                                    // of 3 changes nothing.
                                    entryIndex = registry.FindIndex(x => x.port == recievedEP.Port);
                                    bool found;
                                    if (entryIndex == -1)
                                    {
                                        registry.Add(new PortEntry { port = recievedEP.Port, channels = new List<int> { pac.channel } });

                                    }
                                    else
                                    {
                                        found = false;
                                        foreach (var channel in registry[entryIndex].channels)
                                        {
                                            if (channel == pac.channel)
                                            {
                                                found = true;
                                                break;
                                            }
                                        }

                                        if (!found)
                                            registry[entryIndex].channels.Add(pac.channel);
                                    }


                                    break;
                                }

                            case RTMB_REQUESTED_OP.RTMB_REMOVE_READ:
                                {
                                    // Removes the sender's whole entry with all its channels. The
                                    // packet's channel is not consulted, and an unknown port is
                                    // ignored.
                                    PortEntry entry = registry.Find(x => x.port == recievedEP.Port);
                                    if (entry != null)
                                        registry.Remove(entry);

                                    break;
                                }
                            default:
                                break;
                        }

                    }
                }
            }
            finally
            {
                listener.Close();
            }
            
            return;
        }

        /// <summary>
        /// Maps the icon types used by ConfigurationCheck: 2 to Warning, 3 to Error, and anything
        /// else, such as 1, to Information.
        /// </summary>
        static EventLogEntryType ConvertIconToLogEntryType(int iconType)
        {
            switch(iconType)
            {
                case 2:
                    return EventLogEntryType.Warning;
                case 3:
                    return EventLogEntryType.Error;
            }

            return EventLogEntryType.Information;
        }

        /// <summary>
        /// Returns IntPtr.Zero for null. Otherwise it returns an HGlobal block that the caller
        /// frees with FreeHGlobal, even when StructureToPtr throws.
        /// </summary>
        static IntPtr StructToPointer(MessageBusPacket obj)
        {
            if (obj == null)
                return IntPtr.Zero;

            IntPtr retVal = Marshal.AllocHGlobal(Marshal.SizeOf(obj));

            try
            {
                Marshal.StructureToPtr(obj, retVal, false);
            }
            catch(Exception e)
            {
                Trace.WriteLine("Failed to push structure to pointer reason: " + e.Message);
            }
            

            return retVal;
        }

        static Object lockPointerToStruct = new Object();

        /// <summary>
        /// The attribute lets the catch below receive access violations raised while reading the
        /// block. A zero pointer or any failure returns null, which StartListener checks before
        /// using pac. The lock serializes calls.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        static MessageBusPacket PointerToStruct(IntPtr pointer)
        {
            lock (lockPointerToStruct)
            {
                MessageBusPacket retVal = new MessageBusPacket();

                if (pointer == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    Marshal.PtrToStructure(pointer, retVal);

                }
                catch (Exception e)
                {
                    Trace.WriteLine("Failed to push pointer to structure reason: " + e.Message);
                    return null;
                }


                return retVal;
            }


        }



}


}
