// Stand-in for the message bus client library RTX64MessageBusManaged, which can't be had here.
// Written from the service's calls: the packet and message layouts, sending a packet to the
// service's UDP port on loopback, and reading message structs back out of a packet.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RTX64MessageBusManaged
{
    public enum RTMB_REQUESTED_OP
    {
        RTMB_SEND,
        RTMB_SET_READ,
        RTMB_REMOVE_READ
    }

    public enum RTMB_MESSAGE_TYPE
    {
        Heartbeat,
        LicensingMessage,
        LicensingTypeMessage,
        SystemNotification,
        PropertyChangedMessage
    }

    [StructLayout(LayoutKind.Sequential)]
    public class MessageBusPacket
    {
        public RTMB_REQUESTED_OP operation;
        public int channel;
        public RTMB_MESSAGE_TYPE messageType;
        [MarshalAs(UnmanagedType.Bool)]
        public bool logAsWindowsEvent;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MessageBusAPIs.MessageSize)]
        public byte[] message = new byte[MessageBusAPIs.MessageSize];
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyMessage
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string Body;
        public int IconType;

        public override string ToString()
        {
            return Title + ": " + Body;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LicenseMessage
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string Message;

        public override string ToString()
        {
            return Message;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PropertyChangedMessage
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string PropertyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string Value;

        public override string ToString()
        {
            return PropertyName + ": " + Value;
        }
    }

    public static class MessageBusAPIs
    {
        internal const int MessageSize = 2048;
        const string BusKeyPath = @"SOFTWARE\RENNOLIX";
        const string BusPortValueName = "MessageBusPort";

        public static void RtmbSend(int channel, RTMB_MESSAGE_TYPE type, byte[] message, bool logAsWindowsEvent)
        {
            var packet = new MessageBusPacket
            {
                operation = RTMB_REQUESTED_OP.RTMB_SEND,
                channel = channel,
                messageType = type,
                logAsWindowsEvent = logAsWindowsEvent
            };
            Array.Copy(message, packet.message, Math.Min(message.Length, MessageSize));

            var size = Marshal.SizeOf(packet);
            var datagram = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(packet, ptr, false);
                Marshal.Copy(ptr, datagram, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            int port;
            using (var key = Registry.LocalMachine.OpenSubKey(BusKeyPath))
            {
                port = (int)key.GetValue(BusPortValueName);
            }
            using (var client = new UdpClient())
            {
                client.Send(datagram, size, new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        public static void RtmbSend(int channel, RTMB_MESSAGE_TYPE type, ulong size, IntPtr message, bool logAsWindowsEvent)
        {
            var bytes = new byte[Math.Min(size, MessageSize)];
            Marshal.Copy(message, bytes, 0, bytes.Length);
            RtmbSend(channel, type, bytes, logAsWindowsEvent);
        }

        public static NotifyMessage ByteArrayToNotifyMessage(byte[] message)
        {
            return ByteArrayToStruct<NotifyMessage>(message);
        }

        public static LicenseMessage ByteArrayToLicenseMessage(byte[] message)
        {
            return ByteArrayToStruct<LicenseMessage>(message);
        }

        public static PropertyChangedMessage ByteArrayToPropertyChangedMessage(byte[] message)
        {
            return ByteArrayToStruct<PropertyChangedMessage>(message);
        }

        static T ByteArrayToStruct<T>(byte[] message) where T : struct
        {
            var handle = GCHandle.Alloc(message, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
