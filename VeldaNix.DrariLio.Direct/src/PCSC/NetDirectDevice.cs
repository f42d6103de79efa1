using System;
using System.Collections.Concurrent;
using System.Net;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct.PCSC
{
    public abstract class NetDirectDevice : DirectDevice
    {
        /// <summary>
        /// These endpoint fields start empty, and nothing in this class reads or sets them, so
        /// filling them is left to subclasses.
        /// </summary>
        protected string DeviceServerName = null;
        protected IPAddress DeviceServerAddr = null;
        protected ushort DeviceServerPort = 0;

        protected NetDirectDevice(string deviceInfo)
            : base(deviceInfo)
        {
        }

        /// <summary>
        /// Builds a frame of 4 header bytes followed by a copy of the payload; a null or empty
        /// payload gives a bare header with both length bytes zero.
        /// </summary>
        protected byte[] FormatSendFrame(byte cla, byte[] send)
        {
            int send_length = 0;
            if (send != null) send_length = send.Length;

            byte[] buf_send = new byte[4 + send_length];

            // Byte 0 : frame format selector
            buf_send[0] = 0x00;
            // Byte 1 : CLA
            buf_send[1] = cla;
            // Bytes 2 & 3 : length of data, MINUS 1
            buf_send[2] = 0x00;
            buf_send[3] = 0x00;
            if (send_length > 0)
            {
                // The length minus one is stored big-endian: a 300-byte payload gives 299, so byte
                // 2 is 1 and byte 3 is 43.
                buf_send[2] = (byte)((send_length - 1) / 256);
                buf_send[3] = (byte)((send_length - 1) % 256);
                for (int i = 0; i < send.Length; i++)
                   buf_send[4 + i] = send[i];
            }

            return buf_send;
        }

        /// <summary>
        /// Returns null after logging an error when the path cannot be parsed or its scheme is
        /// neither udp nor tcp; a null eventQueue is stored as is.
        /// </summary>
        public static NetDirectDevice Create(
        string devicePath,
        BlockingCollection <IncomingEvent> eventQueue = null //optional
        )
        {
            Logger log = new Logger(typeof(DirectDevice).FullName, "Create");

            log.debug("Creating DrariLio Direct Device with path {0}", devicePath);

            NetDirectDevice lowLevelDevice = null;

            if (!devicePath.Contains("://"))
            {
                // Support short schemless syntax by adding a default scheme
                devicePath = "udp://" + devicePath;
            }

            bool isUdp = false;
            bool isTcp = false;
            ushort port = 0;
            string host = null;

            try
            {
                Uri parsed = new Uri(devicePath);
                log.debug("URI={0}", devicePath);
                log.debug("\tScheme={0}", parsed.Scheme);
                log.debug("\tHost={0}", parsed.Host);
                log.debug("\tHostNameType={0}", parsed.HostNameType.ToString());
                log.debug("\tDnsSafeHost={0}", parsed.DnsSafeHost.ToString());
                if (parsed.Port >= 0)
                    log.debug("\tPort={0}", parsed.Port);

                if (!string.IsNullOrEmpty(parsed.Scheme))
                {
                    switch (parsed.Scheme.ToLower())
                    {
                        case "udp": isUdp = true; break;
                        case "tcp": isTcp = true; break;
                    }
                }

                // Without an explicit port, Uri reports -1 for these schemes, so port stays 0.
                if (parsed.Port > 0 && parsed.Port <= 65535)
                    port = (ushort)parsed.Port;

                // Determine host (server)
                host = parsed.Host;
            }
            catch (Exception e)
            {
                // The Uri constructor throws on a malformed path; the message is logged and the
                // caller gets null instead of an exception.
                log.error("Invalid network device path {0} ({1})", devicePath, e.Message);
                return null;
            }

            // A well-formed URI with any other scheme, such as http, reaches this point and is
            // rejected.
            if (!isUdp && !isTcp)
            {
                log.error("Unsupported network device path {0} (scheme shall be either udp:// or tcp://)", devicePath);
                return null;
            }

            // Instantiate the subclass, depending on the scheme
            if (isUdp)
            {
                lowLevelDevice = new UdpDirectDevice(host, port);
            }
            else if (isTcp)
            {
                lowLevelDevice = new TcpDirectDevice(host, port);
            }

            lowLevelDevice.eventQueue = eventQueue;
            return lowLevelDevice;
        }
    }


}
