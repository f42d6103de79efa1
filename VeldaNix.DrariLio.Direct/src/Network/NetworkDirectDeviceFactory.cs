/*
 * Turns a device path into a UDP or TCP network device. A path without a scheme is treated as UDP,
 * the path is parsed as a Uri, and the scheme selects UdpDirectDevice.Create or a TcpDirectDevice.
 * Returns null, after logging, when the path cannot be parsed or uses another scheme, and attaches
 * the optional event queue to the created device.
 */
using VeldaNix.LibCs;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace VeldaNix.DrariLio.Direct.Network
{
    public abstract partial class NetworkDirectDevice : DirectDevice, IDisposable
    {
        public static NetworkDirectDevice Create(string devicePath, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            Logger logger = new Logger(typeof(DirectDevice).FullName, "Create");

            logger.debug("Creating DrariLio Direct Device with path {0}", devicePath);

            NetworkDirectDevice createdDevice = null;

            if (!devicePath.Contains("://"))
                devicePath = "udp://" + devicePath;

            bool protocolIsUdp = false;
            bool protocolIsTcp = false;
            ushort port = 0;
            string server = null;

            try
            {
                var uri = new Uri(devicePath);
                logger.debug("URI={0}", devicePath);
                logger.debug("\tScheme={0}", uri.Scheme);
                logger.debug("\tHost={0}", uri.Host);
                logger.debug("\tHostNameType={0}", uri.HostNameType.ToString());
                logger.debug("\tDnsSafeHost={0}", uri.DnsSafeHost.ToString());
                if (uri.Port >= 0)
                    logger.debug("\tPort={0}", uri.Port);

                if (!string.IsNullOrEmpty(uri.Scheme))
                {
                    switch (uri.Scheme.ToLower())
                    {
                        case "udp": protocolIsUdp = true; break;
                        case "tcp": protocolIsTcp = true; break;
                    }
                }

                if (uri.Port > 0 && uri.Port <= 65535)
                {
                    port = (ushort)uri.Port;
                }

                server = uri.Host;
            }
            catch (Exception ex)
            {
                logger.error("Invalid network device path {0} ({1})", devicePath, ex.Message);
                return null;
            }

            // Any other scheme, http for example, is rejected with null.
            if (!protocolIsUdp && !protocolIsTcp)
            {
                logger.error("Unsupported network device path {0} (scheme shall be either udp:// or tcp://)", devicePath);
                return null;
            }

            if (protocolIsUdp)
                createdDevice = UdpDirectDevice.Create(server, port);
            else if (protocolIsTcp)
                createdDevice = new TcpDirectDevice(server, port);

            createdDevice.eventQueue = eventQueue;
            return createdDevice;
        }
    }
}
