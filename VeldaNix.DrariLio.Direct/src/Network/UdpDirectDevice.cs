/*
 * Runs the Direct protocol over UDP. It builds each command frame with the local reply-to address,
 * the target MAC address, a 16-byte session token and sequence counters, and sends it either to
 * one address or, in broadcast mode, from every active IPv4 interface. An asynchronous receive
 * loop hands each accepted datagram to the waiting Exchange through shared fields and an event.
 * The Create and CreateBroadcast factories only record the target; Open must run before any
 * exchange, because Init resolves the address, binds the socket and starts the receive loop.
 * Exchanges are serialized by a mutex. A static registry keeps one instance per unicast address,
 * and a static event lets broadcasts from different instances take the network one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct.Network
{
    /// <summary>
    /// VeldaNix Direct implementation over UDP
    /// </summary>
    public class UdpDirectDevice : NetworkDirectDevice, IDisposable
    {
        /// <summary>
        /// Default UDP port for VeldaNix Direct protocol
        /// </summary>
        public const ushort DefaultPort = 3978;

        /// <summary>
        /// Default timeout used when probing a device (existence test)
        /// </summary>
        public const int DefaultProbeTimeout = 3000;

        /// <summary>
        /// Default timeout to use for protocol's short commands
        /// </summary>
        public const int DefaultShortTimeout = 3000;

        /// <summary>
        /// Default polling interval, for the monitoring feature (i.e. lost device detection)
        /// </summary>
        public const int DefaultMonitorInterval = 10000;

        /// <summary>
        /// Bits of the header's flags byte. Each set bit adds a fixed-size field after the 6-byte
        /// header, in this order: reply-to 6, MAC 6, token 16, sequence counters 8, nonce 16, and a
        /// 32-byte trailer for HMAC.
        /// </summary>
        private const byte FLAG_REPLY_TO = 0x01;
        private const byte FLAG_MAC_ADDRESS = 0x02;
        private const byte FLAG_SESSION_TOKEN = 0x04;
        private const byte FLAG_SEQUENCE_COUNTERS = 0x08;
        private const byte FLAG_NONCE = 0x10;
        private const byte FLAG_HMAC = 0x20;

        /// <summary>
        /// hasAlreadyBeenOpen selects the full first-open handshake in Open versus a plain probe.
        /// isCurrentlyOpen gates the receive callback and every Exchange attempt.
        /// </summary>
        private volatile Boolean hasAlreadyBeenOpen = false;
        private volatile Boolean isCurrentlyOpen = false;

        /// <summary>
        /// Sent in every frame and compared byte for byte against the token in each reply; Lookup
        /// draws a new one so replies to an earlier lookup fail the comparison.
        /// </summary>
        private Byte[] token = PRNG.Generate(16);
        /// <summary>
        /// Incremented for each new frame, except on a retry or time extension, and the value every
        /// reply must acknowledge; it starts at 0, so the first frame carries 1.
        /// </summary>
        private UInt32 hostSequence;
        /// <summary>
        /// Last sequence number received from the device, taken only from a reply whose
        /// acknowledgement matched; it is echoed back in the next frame.
        /// </summary>
        private UInt32 deviceSequence;

        /// <summary>
        /// Filled by GetDescriptor during the first Open, when the device answers with a non-empty
        /// payload.
        /// </summary>
        private NetworkDirectDeviceDescriptor deviceDescriptor;

        /// <summary>
        /// A value of 0 or below means "auto-allocate": Init binds an ephemeral port and then
        /// stores the real port number here.
        /// </summary>
        private int localPort = -1;
        private IPAddress localAddr;

        /// <summary>
        /// remoteName, when set, is resolved by DNS in Init and overwrites remoteIpAddr with the
        /// first address returned.
        /// </summary>
        private string remoteName = null;
        private byte[] remoteMacAddr = null;
        private IPAddress remoteIpAddr = null;
        /// <summary>
        /// How the target address is classified by CharacterizeIpAddr; only Unicast makes the
        /// receive loop drop frames coming from other senders.
        /// </summary>
        public enum IpAddressType { Unicast, MultiCast, BroadCast };
        private IpAddressType remoteIpAddrType = IpAddressType.Unicast;
        private IPAddress remoteIpAddrInitial = null;
        /// <summary>
        /// Set only by CreateBroadcast; it switches BulkOutSend to sending from every interface and
        /// makes Lookup take the shared medium.
        /// </summary>
        private bool isBroadcast = false;
        private int remotePort = -1;

        /// <summary>
        /// exchangeMutex is held for the whole of an Exchange call, retries included, so that only
        /// one request is waiting for an answer at any time.
        /// </summary>
        private UdpClient localClient = null;
        private Mutex exchangeMutex = new Mutex();
        /// <summary>
        /// When true, the next encodeSendBuffer call reuses the current hostSequence instead of
        /// incrementing it, then clears the flag.
        /// </summary>
        private bool usePreviousSequence = false;
        /// <summary>
        /// While true, the receive callback stores every datagram in lookupResponses instead of
        /// passing it to a waiting Exchange.
        /// </summary>
        private bool lookupRunning = false;

        /// <summary>
        /// One datagram captured during Lookup, together with the address and port it came from.
        /// </summary>
        private class LookupResponse
        {
            public IPEndPoint endpoint = null;
            public byte[] frame = null;
        }

        /// <summary>
        /// Created at the start of each Lookup and set back to null at the end; the receive
        /// callback locks it before adding to it.
        /// </summary>
        private List<LookupResponse> lookupResponses = null;

        // --------------------------------------------------------
        // ACTIVE INSTANCES : you can have only on instance per server address,
        // in order to guarantee serialization at the network level
        // --------------------------------------------------------

        private static Dictionary<string, UdpDirectDevice> activeInstances = new Dictionary<string, UdpDirectDevice>();

        // --------------------------------------------------------
        // MEDIUM SERIALIZATION : for broadcast operations, we need to lock any other
        // broadcast operation on the same network, otherwise bogus devices could
        // respond to our request and let us believe we have found a device
        // --------------------------------------------------------

        private static AutoResetEvent mediumIsIdle = new System.Threading.AutoResetEvent(true);
        /// <summary>
        /// One-shot timer that calls ReleaseMedium after the duration passed to TakeMedium, so the
        /// medium is held for a limited time even if nothing releases it.
        /// </summary>
        private Timer mediumReleaseTimer;
        /// <summary>
        /// True only while this instance holds the static mediumIsIdle event; this keeps
        /// ReleaseMedium from signalling a hold that belongs to another instance.
        /// </summary>
        private Boolean mediumOwner = false;

        /// <summary>
        /// Claims the shared medium, or extends an existing claim. Any pending release is cancelled
        /// first. An instance that is not yet the owner waits up to DefaultProbeTimeout ms for the
        /// static event, and if that wait times out it carries on without ownership. When it owns
        /// the medium, the release is scheduled durationMs from now, so repeated calls keep pushing
        /// the release back; for example, unicast sends hold it until 300 ms after the last send.
        /// </summary>
        private void TakeMedium(int durationMs)
        {
            mediumReleaseTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (!mediumOwner)
            {
                mediumOwner = mediumIsIdle.WaitOne(DefaultProbeTimeout);
            }

            if (mediumOwner)
            {
                mediumReleaseTimer.Change(durationMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Cancels the scheduled release and signals the static event only if this instance owns
        /// it. It is called by Close and by the timer.
        /// </summary>
        private void ReleaseMedium()
        {
            mediumReleaseTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (mediumOwner)
            {
                mediumIsIdle.Set();
            }

            mediumOwner = false;
        }

        /// <summary>
        /// Signature required by the Timer callback; the state argument is ignored.
        /// </summary>
        private void ReleaseMedium(Object dummy)
        {
            ReleaseMedium();
        }

        /// <summary>
        /// The release timer is created without a due time, so it stays unarmed until TakeMedium
        /// arms it.
        /// </summary>
        private UdpDirectDevice(string deviceInfo) : base(deviceInfo)
        {
            mediumReleaseTimer = new Timer(ReleaseMedium);
        }

        // --------------------------------------------------------

        /// <summary>
        /// Create a UDP VeldaNix Direct instance with the connection parameters provided by a network descriptor
        /// </summary>
        /// <param name="descriptor">Network descriptor of the device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(NetworkDirectDeviceDescriptor descriptor)
        {
            // Builds the name from the address alone. remotePort stays at -1 so Init falls back to
            // DefaultPort, and localPort stays at -1 so an ephemeral port is bound.
            var ipAndPort = descriptor.IpAddressRaw.ToString();
            var device = new UdpDirectDevice(String.Format("udp://{0}", ipAndPort));
            device.remoteIpAddr = descriptor.IpAddressRaw;
            device.remoteMacAddr = descriptor.EthernetAddressRaw;
            // Assigned to the descriptor field of the base class, which is separate from
            // deviceDescriptor in this class.
            device.descriptor = descriptor;
            return device;
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance connecting to a device by its host name and DNS
        /// </summary>
        /// <param name="LocalPort">UDP port to use on the local machine (-1 to auto-allocate a port)</param>
        /// <param name="DeviceName">host name or DNS of the target</param>
        /// <param name="DevicePort">UDP port to use on the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(int LocalPort, string DeviceName, int DevicePort)
        {
            var name = String.Format("udp://{0}", DeviceName);
            if (DevicePort != DefaultPort) name += String.Format(":{0}", DevicePort);
            if ((LocalPort > 0) && (LocalPort != DefaultPort)) name += String.Format("~{0}", LocalPort);

            // No DNS lookup happens here; the name is resolved later, in Init.
            var device = new UdpDirectDevice(name);
            device.remoteName = DeviceName;
            device.remotePort = DevicePort;
            device.localPort = LocalPort;
            return device;
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance connecting to a device by its host name and DNS, using the default port
        /// </summary>
        /// <param name="LocalPort">UDP port to use on the local machine (-1 to auto-allocate a port)</param>
        /// <param name="DeviceName">host name or DNS of the target</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(int LocalPort, string DeviceName)
        {
            // Passes DefaultPort, so the device name gets no port suffix.
            return Create(LocalPort, DeviceName, DefaultPort);
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance connecting to a device by its host name and DNS, using auto-allocated source port
        /// </summary>
        /// <param name="DeviceName">host name or DNS of the target</param>
        /// <param name="DevicePort">UDP port to use on the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(string DeviceName, int DevicePort)
        {
            // A local port of -1 asks Init to bind an ephemeral port.
            return Create(-1, DeviceName, DevicePort);
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance connecting to a device by its host name and DNS, using auto-allocated source port and default port
        /// </summary>
        /// <param name="DeviceHostName">host name or DNS of the target</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(string DeviceHostName)
        {
            return Create(-1, DeviceHostName, DefaultPort);
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance connecting to a device by its IP address
        /// </summary>
        /// <param name="LocalPort">UDP port to use on the local machine (-1 to auto-allocate a port)</param>
        /// <param name="DeviceAddr">IP address of the target device</param>
        /// <param name="DevicePort">UDP port to use on the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(int LocalPort, IPAddress DeviceAddr, int DevicePort)
        {
            // Same naming rule as the host-name overload, but using the address text; the address
            // is used as given, with no resolution.
            var name = String.Format("udp://{0}", DeviceAddr.ToString());
            if (DevicePort != DefaultPort) name += String.Format(":{0}", DevicePort);
            if ((LocalPort > 0) && (LocalPort != DefaultPort)) name += String.Format("~{0}", LocalPort);

            var device = new UdpDirectDevice(name);
            device.remoteIpAddr = DeviceAddr;
            device.remotePort = DevicePort;
            device.localPort = LocalPort;
            return device;
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance connecting to a device by its IP address
        /// </summary>
        /// <param name="LocalPort">UDP port to use on the local machine (-1 to auto-allocate a port)</param>
        /// <param name="DeviceAddr">IP address of the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(int LocalPort, IPAddress DeviceAddr)
        {
            // Uses DefaultPort for the device.
            return Create(LocalPort, DeviceAddr, DefaultPort);
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance connecting to a device by its IP address
        /// </summary>
        /// <param name="DeviceAddr">IP address of the target device</param>
        /// <param name="DevicePort">UDP port to use on the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(IPAddress DeviceAddr, int DevicePort)
        {
            // A local port of -1 asks Init to bind an ephemeral port.
            return Create(-1, DeviceAddr, DevicePort);
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance connecting to a device by its IP address
        /// </summary>
        /// <param name="DeviceAddr">IP address of the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice Create(IPAddress DeviceAddr)
        {
            // Uses both defaults, which leads to the -1 local port in the full overload.
            return Create(DeviceAddr, DefaultPort);
        }

        /// <summary>
        /// Set the Ethernet address (MAC address) of the target device
        /// </summary>
        /// <param name="DeviceMacAddress">Ethernet hardware address (MAC address)</param>
        public void SetMacAddress(byte[] DeviceMacAddress)
        {
            // The expected MAC is written into every frame. After this, unicast replies carrying a
            // different MAC are rejected by decodeRecvBuffer. A value that is not 6 bytes long is
            // sent as six 0xFF bytes instead.
            remoteMacAddr = DeviceMacAddress;
        }

        /// <summary>
        /// Set the Ethernet address (MAC address) of the target device
        /// </summary>
        /// <param name="DeviceMacAddress">Ethernet hardware address (MAC address), as hex digits</param>
        public void SetMacAddress(String DeviceMacAddress)
        {
            // Parses the hex digits into bytes; the same 6-byte rule applies when the frame is
            // encoded.
            remoteMacAddr = BinConvert.HexToBytes(DeviceMacAddress);
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance enabling only protocol's LOOKUP capability
        /// </summary>
        /// <param name="LocalPort">UDP port to use on the local machine (-1 to auto-allocate a port)</param>
        /// <param name="DeviceMacAddress">Ethernet hardware address (MAC address) of the target device, can be null</param>
        /// <param name="DevicePort">UDP port to use on the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice CreateBroadcast(int LocalPort, byte[] DeviceMacAddress, int DevicePort)
        {
            string name = "udp://broadcast";
            if (DeviceMacAddress != null) name += String.Format("({0})", BinConvert.ToHex(DeviceMacAddress));
            if (DevicePort != DefaultPort) name += String.Format(":{0}", DevicePort);
            if ((LocalPort > 0) && (LocalPort != DefaultPort)) name += String.Format("~{0}", LocalPort);

            var device = new UdpDirectDevice(name);
            device.remoteMacAddr = DeviceMacAddress;
            // The all-ones address is classified as BroadCast in Init, so it is never entered in
            // the active-instance registry.
            device.remoteIpAddr = GetBroadcastIpAddress();
            // Makes BulkOutSend send each frame from every active IPv4 interface instead of
            // through the listening socket.
            device.isBroadcast = true;
            device.remotePort = DevicePort;
            device.localPort = LocalPort;
            return device;
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance enabling only protocol's LOOKUP capability
        /// </summary>
        /// <param name="LocalPort">UDP port to use on the local machine (-1 to auto-allocate a port)</param>
        /// <param name="DeviceMacAddress">Ethernet hardware address (MAC address) of the target device, as hex digits, can be null</param>
        /// <param name="DevicePort">UDP port to use on the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice CreateBroadcast(int LocalPort, string DeviceMacAddress, int DevicePort)
        {
            // The hex string is converted before use, so a null MAC must be handled by
            // BinConvert.HexToBytes.
            return CreateBroadcast(LocalPort, BinConvert.HexToBytes(DeviceMacAddress), DevicePort);
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance enabling only protocol's LOOKUP capability
        /// </summary>
        /// <param name="LocalPort">UDP port to use on the local machine (-1 to auto-allocate a port)</param>
        /// <param name="DevicePort">UDP port to use on the target device</param>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice CreateBroadcast(int LocalPort, int DevicePort)
        {
            // The cast chooses the byte[] overload, since a bare null would match both the byte[]
            // and the string versions.
            return CreateBroadcast(LocalPort, (byte[])(null), DevicePort);
        }

        /// <summary>
        /// Create a UDP VeldaNix Direct instance enabling only protocol's LOOKUP capability
        /// </summary>
        /// <returns>A UdpDirectDevice.</returns>
        public static UdpDirectDevice CreateBroadcast()
        {
            // Broadcast on the default port with an ephemeral local port and no MAC filter.
            return CreateBroadcast(-1, (byte[])(null), DefaultPort);
        }

        // --------------------------------------------------------

        System.Threading.Timer monitorTimer = null;

        /// <summary>
        /// Arms the monitor timer once for DefaultMonitorInterval ms. Exchange calls this both
        /// before and after each successful exchange, so a probe only runs after 10 s without any
        /// exchange.
        /// </summary>
        private void ScheduleMonitor()
        {
            if (monitorTimer != null) monitorTimer.Change(DefaultMonitorInterval, Timeout.Infinite);
        }

        /// <summary>
        /// The callback is stored in a field of the base class. The timer is created only once and
        /// re-armed on each call.
        /// </summary>
        public void StartMonitor(DeviceLostCallback onDeviceLost)
        {
            this.onDeviceLost = onDeviceLost;

            if (monitorTimer == null)
            {
                monitorTimer = new System.Threading.Timer(MonitorTimerProc);
            }

            ScheduleMonitor();
        }

        /// <summary>
        /// Disarms the timer but keeps it, so a later StartMonitor reuses it. Clearing the callback
        /// also means a probe already running reports no loss.
        /// </summary>
        public void StopMonitor()
        {
            onDeviceLost = null;

            if (monitorTimer != null)
            {
                monitorTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Returns true at once when already open, without probing again.
        /// </summary>
        public override bool Open()
        {
            if (isCurrentlyOpen)
                return true;

            if (!Init()) return false;

            // On the first open, ExitQuiet is sent without waiting for an answer, so a device left
            // in quiet mode (for example by an earlier Lookup) answers the probe. After a
            // successful probe the device is sent StayQuiet and asked for its descriptor; a
            // missing descriptor does not make Open fail.
            if (!hasAlreadyBeenOpen)
            {
                ExitQuiet();

                if (!Probe())
                {
                    logger.error("No response from device to our Probe (in open)");
                    // Clearing the flag makes the next Open run the full first-open sequence
                    // again.
                    hasAlreadyBeenOpen = false;
                    Close();
                    return false;
                }

                StayQuiet();

                if (GetDescriptor())
                {
                    logger.trace("The device supports the GET_DESCRIPTOR instruction");
                }

                hasAlreadyBeenOpen = true;
            }
            else
            {
                // On later opens only a probe is sent, and a failure closes the device.
                if (!Probe())
                {
                    logger.error("No response from device to our Probe (in open)");
                    hasAlreadyBeenOpen = false;
                    Close();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Broadcasts one descriptor request, collects every datagram for WaitResponsesMs, and then
        /// decodes them all. Frames that fail decoding, carry a class other than 0, or report a
        /// non-zero status are skipped. Each accepted descriptor gets the sender's address. When
        /// EnterQuietAfter is set and devices were found, each of them is opened through its own
        /// temporary instance and told to stay quiet.
        /// </summary>
        public List<NetworkDirectDeviceDescriptor> Lookup(bool ExitQuietBefore = false, bool EnterQuietAfter = true, int WaitResponsesMs = 1000, int RepeatCount = 0, int RepeatIntervalMs = 250)
        {
            var ret = new List<NetworkDirectDeviceDescriptor>();

            // The list is created before lookupRunning is set, so the receive callback always has
            // somewhere to store frames.
            lookupResponses = new List<LookupResponse>();
            lookupRunning = true;

            // A new token makes any late reply to a previous lookup fail the token comparison.
            token = PRNG.Generate(16);

            if (isBroadcast)
                TakeMedium(200);

            if (ExitQuietBefore)
            {
                logger.trace("All devices, please exit quiet mode!");
                ExitQuiet();
                // A short pause gives devices time to handle ExitQuiet before the descriptor
                // request arrives.
                Thread.Sleep(30);
            }

            logger.trace("All devices, please send your descriptors!");
            // Sent with a zero timeout, so it returns at once; the answers all arrive through the
            // receive callback during the sleep below.
            GetDescriptors();

            logger.trace("Waiting for descriptors during {0}ms...", WaitResponsesMs);
            Thread.Sleep(WaitResponsesMs);

            // Cleared before the list is read, so normal frame handling resumes; the list is then
            // read without taking its lock.
            lookupRunning = false;
            logger.trace("Done waiting, got {0} message in the interval", lookupResponses.Count);

            foreach (var resp in lookupResponses)
            {
                logger.trace("Processing response from IP {0}", resp.endpoint.Address);

                byte cla;
                byte flags;
                byte sta;
                byte[] payload;

                // Passing false skips the MAC-address learning and check, because the replies come
                // from several devices. The token and the sequence number must still match.
                if (!decodeRecvBuffer(false, resp.frame, out cla, out flags, out sta, out payload))
                {
                    logger.trace("Frame from IP {0} is invalid", resp.endpoint.Address);
                    continue;
                }

                if (cla != 0)
                {
                    logger.trace("Frame from IP {0} is not a descriptor response", resp.endpoint.Address);
                    continue;
                }

                if (sta != 0)
                {
                    logger.trace("Frame from IP {0} reports error {1:X02}", resp.endpoint.Address, sta);
                    continue;
                }

                var descriptor = new NetworkDirectDeviceDescriptor();

                logger.trace("Processing payload from IP {0}", resp.endpoint.Address);
                logger.trace("\t{0}", BinConvert.ToHex(payload));

                if (!DeserializeDescriptor(ref descriptor, payload))
                {
                    logger.trace("Frame from IP {0} is not a valid descriptor", resp.endpoint.Address);
                    continue;
                }

                logger.trace("Adding IP {0} to the list", resp.endpoint.Address);
                // The address is taken from the UDP sender rather than from the payload.
                descriptor.IpAddressRaw = resp.endpoint.Address;
                ret.Add(descriptor);
            }

            lookupResponses = null;

            if (EnterQuietAfter && (ret.Count > 0))
            {
                if (isBroadcast)
                    TakeMedium(200);

                logger.trace("Found devices, please enter quiet mode!");

                foreach (var descriptor in ret)
                {
                    // Each temporary instance is unicast. Its first Open already sends StayQuiet
                    // after the probe, and the explicit call sends it once more before the
                    // instance is closed.
                    var tmp = UdpDirectDevice.Create(descriptor);
                    tmp.Open();
                    tmp.StayQuiet();
                    tmp.Close();
                }

                if (isBroadcast)
                    ReleaseMedium();
            }

            return ret;
        }

        /// <summary>
        /// Prepares the instance for exchanges, in this order: find the local IPv4 address; resolve
        /// remoteName if set; classify the target; register a unicast target in activeInstances;
        /// default the remote port; create and bind the socket; start the receive loop. Every
        /// failure goes to onFail, which closes any socket that was created and returns false. The
        /// only exception thrown is when a different instance already holds the same unicast
        /// address.
        /// </summary>
        public bool Init()
        {
            logger.trace("Opening UDP Direct device");

            try
            {
                localAddr = GetLocalIpAddress();
            }
            catch (Exception e)
            {
                logger.error("Failed to read local IP address ({0})", e.Message);
                goto onFail;
            }

            if (localAddr == null)
            {
                logger.error("Failed to read local IP address");
                goto onFail;
            }

            logger.info("Local IP address is {0}", localAddr.ToString());

            if (remoteName != null)
            {
                logger.trace("Resolving {0}...", remoteName);
                try
                {
                    var addresses = Dns.GetHostAddresses(remoteName);

                    if ((addresses == null) || (addresses.Length == 0))
                    {
                        logger.error("No IP address found for DNS name {0}", remoteName);
                        goto onFail;
                    }

                    // Only the first resolved address is used; an IPv6 result would be classified
                    // as Unicast.
                    remoteIpAddr = addresses[0];
                    logger.info("{0} is {1}", remoteName, remoteIpAddr.ToString());
                }
                catch (Exception e)
                {
                    logger.error("Failed to resolve DNS name {0}", remoteName, e.Message);
                    goto onFail;
                }
            }

            if (remoteIpAddr == null)
            {
                logger.error("Device host name/address not set!");
                goto onFail;
            }

            // Keeps the address as configured, because a reply to a broadcast or multicast request
            // later replaces remoteIpAddr with the responder's address.
            remoteIpAddrInitial = remoteIpAddr;
            remoteIpAddrType = CharacterizeIpAddr(remoteIpAddr);

            logger.trace("Working over {0}", remoteIpAddr.ToString());

            switch (remoteIpAddrType)
            {
                case IpAddressType.BroadCast:
                    logger.trace("This is a broadcast address");
                    break;

                case IpAddressType.MultiCast:
                    logger.trace("This is a multicast address");
                    break;

                default:
                    // The registry is keyed by the address text. Reopening from the same instance
                    // is allowed, while a second instance for the same address is refused with an
                    // exception.
                    if (activeInstances.ContainsKey(remoteIpAddr.ToString()))
                    {
                        logger.fatal("Remote address {0} is already in use", remoteIpAddr.ToString());
                        if (!Object.ReferenceEquals(activeInstances[remoteIpAddr.ToString()], this))
                        {
                            logger.fatal("Remote address {0} is already in use by another object", remoteIpAddr.ToString());
                            throw new Exception("ADDRESS ALREADY IN USE");
                        }
                    }
                    activeInstances[remoteIpAddr.ToString()] = this;
                    break;
            }

            // Instances built from a descriptor arrive here with -1 and get DefaultPort.
            if (remotePort <= 0)
                remotePort = DefaultPort;

            if (localPort > 0)
            {
                logger.trace("Creating UDP server on port {0}...", localPort);
                try
                {
                    // A fixed local port is bound directly, for IPv4 only.
                    localClient = new UdpClient(localPort, AddressFamily.InterNetwork);
                }
                catch (Exception e)
                {
                    logger.error("Failed to create UDP server on (local) port {0}: {1}", localPort, e.Message);
                    localClient = null;
                    goto onFail;
                }
            }
            else
            {
                logger.trace("Creating UDP server...");
                try
                {
                    localClient = new UdpClient(AddressFamily.InterNetwork);
                    // Non-exclusive use of the ephemeral port lets the per-interface broadcast
                    // clients in BulkOutSend bind the same port.
                    localClient.ExclusiveAddressUse = false;
                }
                catch (Exception e)
                {
                    logger.error("Failed to create UDP server: {0}", e.Message);
                    localClient = null;
                    goto onFail;
                }

                try
                {
                    localClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                }
                catch (Exception e)
                {
                    logger.error("Failed to bind UDP server: {0}", e.Message);
                    localClient = null;
                    goto onFail;
                }

                logger.trace("Retrieving the UDP port...");
                // Reads back the port that the operating system chose, for use in the reply-to
                // field and for broadcast sends.
                localPort = ((IPEndPoint)(localClient.Client.LocalEndPoint)).Port;
            }

            try
            {
                // The flag is set before BeginReceive so that a datagram arriving at once is
                // accepted by the callback.
                isCurrentlyOpen = true;
                localClient.BeginReceive(new AsyncCallback(onIncomingFrame), null);
            }
            catch (Exception e)
            {
                logger.error("Failed to listen on local UDP port {0}: {1}", localPort, e.Message);
                goto onFail;
            }

            logger.info("Listening on UDP port {0}...", localPort);

            return true;

        onFail:

            isCurrentlyOpen = false;

            if (localClient != null)
            {
                try
                {
                    localClient.Close();
                }
                catch { }
                localClient = null;
            }

            return false;
        }

        /// <summary>
        /// Receive-loop callback, which re-arms BeginReceive after each datagram. During a lookup
        /// every frame is queued, and it re-arms before queuing so the next datagram is not missed.
        /// Otherwise a unicast target accepts only frames from remoteIpAddr, while broadcast and
        /// multicast targets accept any sender. A SocketException while still open re-arms the
        /// loop; any other exception, or a closed device, ends it.
        /// </summary>
        void onIncomingFrame(IAsyncResult ar)
        {
            if (isCurrentlyOpen)
            {
                try
                {
                    var endpoint = new IPEndPoint(IPAddress.Any, 0);
                    var frame = localClient.EndReceive(ar, ref endpoint);

                    logger.debug("{0}:{1}>{2}", endpoint.Address, endpoint.Port, BinConvert.ToHex(frame));

                    if (lookupRunning)
                    {
                        var response = new LookupResponse();
                        response.endpoint = endpoint;
                        response.frame = frame;

                        localClient.BeginReceive(new AsyncCallback(onIncomingFrame), null);

                        if (lookupResponses != null)
                        {
                            lock (lookupResponses)
                            {
                                lookupResponses.Add(response);
                            }
                        }
                    }
                    else
                    {
                        if ((remoteIpAddrType == IpAddressType.Unicast) && (!object.Equals(endpoint.Address, remoteIpAddr)))
                        {
                            localClient.BeginReceive(new AsyncCallback(onIncomingFrame), null);
                            logger.debug("Working on {0}, discarding message from {1}", remoteIpAddr, endpoint.Address);
                        }
                        else
                        {
                            // The frame is stored for the waiting exchange before receiving is
                            // re-armed.
                            onIncomingFrame(endpoint, frame);
                            localClient.BeginReceive(new AsyncCallback(onIncomingFrame), null);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.error("Exception while listening on local UDP port {0}: {1}", localPort, e.Message);
                    if (isCurrentlyOpen && (e is SocketException))
                    {
                        try
                        {
                            localClient.BeginReceive(new AsyncCallback(onIncomingFrame), null);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Check if the device is open
        /// </summary>
        /// <returns>true if the device is open and ready to be used</returns>
        public override bool Active()
        {
            // Reflects only the local state; whether the device is reachable is not checked.
            return isCurrentlyOpen;
        }

        /// <summary>
        /// Close the device
        /// </summary>
        public override void Close()
        {
            if (isCurrentlyOpen || (localClient != null))
            {
                logger.debug("Closing the UDP Direct device");
            }

            // Cleared first so that the pending receive callback stops re-arming once the socket
            // is closed.
            isCurrentlyOpen = false;

            if (localClient != null)
            {
                try
                {
                    localClient.Close();
                }
                catch { }
                try
                {
                    localClient.Dispose();
                }
                catch { }
                localClient = null;
            }

            // Removes the registry entry for the current address, letting another instance open
            // it.
            if ((remoteIpAddr != null) && activeInstances.ContainsKey(remoteIpAddr.ToString()))
            {
                activeInstances.Remove(remoteIpAddr.ToString());
            }

            // Gives up the shared medium if this instance holds it.
            ReleaseMedium();
        }

        private bool Probe()
        {
            return Probe(DefaultProbeTimeout);
        }

        /// <summary>
        /// Sends class 0 with command byte 0 and no data, and counts any valid reply within
        /// TimeoutMs as proof the device is alive.
        /// </summary>
        private bool Probe(uint TimeoutMs)
        {
            logger.info("Sending probe to {0}...", remoteIpAddr.ToString());
            var options = new DirectDevice.ExchangeOptions();
            options.HideExchanges = false;
            options.TimeoutMs = TimeoutMs;
            byte[] recv_data;
            return Exchange(0, 0, null, out recv_data, options);
        }

        /// <summary>
        /// Returns false on no answer or an empty payload. The result of DeserializeDescriptor is
        /// not checked, so any non-empty answer returns true.
        /// </summary>
        private bool GetDescriptor()
        {
            logger.info("Reading descriptor from {0}...", remoteIpAddr.ToString());
            var options = new DirectDevice.ExchangeOptions();
            options.HideExchanges = false;
            options.TimeoutMs = DefaultProbeTimeout;
            byte[] recv_data;
            if (!Exchange(0, 0x06, null, out recv_data, options)) return false;
            if ((recv_data == null) || (recv_data.Length == 0)) return false;
            deviceDescriptor = new NetworkDirectDeviceDescriptor();
            DeserializeDescriptor(ref deviceDescriptor, recv_data);
            return true;
        }

        /// <summary>
        /// Ask all devices to send their descriptor (does not wait for response)
        /// </summary>
        /// <returns>true</returns>
        public bool GetDescriptors()
        {
            var options = new DirectDevice.ExchangeOptions();
            options.HideExchanges = false;
            options.TimeoutMs = 0;
            byte[] recv_data;
            return Exchange(0, 0x06, null, out recv_data, options);
        }

        /// <summary>
        /// Ask the device to stop responding to VeldaNix Direct requests
        /// </summary>
        /// <returns>true</returns>
        public bool StayQuiet()
        {
            var options = new DirectDevice.ExchangeOptions();
            options.HideExchanges = false;
            options.TimeoutMs = 0;
            byte[] recv_data;
            return Exchange(0, 0x07, null, out recv_data, options);
        }

        /// <summary>
        /// Ask the device to resume  responsing to VeldaNix Direct requests
        /// </summary>
        /// <returns>true</returns>
        public bool ExitQuiet()
        {
            var options = new DirectDevice.ExchangeOptions();
            options.HideExchanges = false;
            options.TimeoutMs = 0;
            byte[] recv_data;
            return Exchange(0, 0x08, null, out recv_data, options);
        }

        // -------------------------------------
        // The Dispose/IDispose pattern
        // -------------------------------------

        private bool disposedValue = false;

        /// <summary>
        /// Disposes the monitor timer and the socket once. Unlike Close, it does not clear the
        /// active-instance entry or give up the medium.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                logger.debug("UDP Direct device dispose...");
                if (monitorTimer != null)
                {
                    monitorTimer.Dispose();
                    monitorTimer = null;
                }

                if (localClient != null)
                {
                    try
                    {
                        localClient.Close();
                    }
                    catch { }
                    try
                    {
                        localClient.Dispose();
                    }
                    catch { }
                    localClient = null;
                }

                disposedValue = true;
            }
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Release is the same as Close; the timers and the socket object stay allocated until
        /// Dispose.
        /// </summary>
        public override void Release()
        {
            logger.trace("Release");
            Close();
        }

        private static IpAddressType CharacterizeIpAddr(IPAddress address)
        {
            var tmp = address.GetAddressBytes();
            if (tmp.Length == 4)
            {
                if (tmp[3] == 0xFF)
                {
                    return IpAddressType.BroadCast;
                }
                if ((tmp[0] & 0xF0) == 0xE0)
                {
                    return IpAddressType.MultiCast;
                }
            }
            return IpAddressType.Unicast;
        }

        private static IPAddress GetLocalIpAddress()
        {
            using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, System.Net.Sockets.ProtocolType.IP))
            {
                // Connecting a datagram socket sends nothing; it only makes the operating system
                // pick the route and local address it would use to reach a public host, and that
                // address is read back.
                sock.Connect("8.8.8.8", 65530);
                var endPoint = sock.LocalEndPoint as IPEndPoint;
                return endPoint.Address;
            }
        }

        private static IPAddress GetBroadcastIpAddress()
        {
            // The limited broadcast address 255.255.255.255.
            return new IPAddress(new byte[] { 255, 255, 255, 255 });
        }

        /// <summary>
        /// After a broadcast or multicast request is answered, the instance switches to the
        /// responder's address and to Unicast mode. Later frames then go to that device only, and
        /// the receive filter drops other senders.
        /// </summary>
        private void onIncomingActualIpAddr(IPEndPoint endpoint)
        {
            remoteIpAddr = endpoint.Address;
            logger.info("Actual IP address is now {0}", remoteIpAddr);
            remoteIpAddrType = IpAddressType.Unicast;
        }

        /// <summary>
        /// Called on the receive thread. There is a single slot, so a second frame arriving before
        /// the waiter reads the first one overwrites it.
        /// </summary>
        private void onIncomingFrame(IPEndPoint endpoint, byte[] frame)
        {
            if (!bulkInQuiet)
                logger.trace(">{0}", BinConvert.ToHex(frame));

            bulkInEndpoint = endpoint;
            bulkInBuffer = frame;

            bulkInReceived.Set();
        }

        /// <summary>
        /// In unicast mode the send goes through the listening socket and counts as sent only if
        /// every byte went out. In broadcast mode a short-lived client is bound to each
        /// non-loopback IPv4 address of each interface that is up, on the same local port, so
        /// replies reach the listening socket. A failure on one address is only logged, and the
        /// method returns true once the interface list has been obtained.
        /// </summary>
        private bool BulkOutSend(IPEndPoint endpoint, byte[] send_buffer)
        {
            logger.debug("{0}:{1}<{2}", endpoint.Address, endpoint.Port, BinConvert.ToHex(send_buffer));

            if (!isBroadcast)
            {
                // Each unicast send holds the shared medium until 300 ms after the send.
                TakeMedium(300);
                if (localClient.Send(send_buffer, send_buffer.Length, endpoint) >= send_buffer.Length)
                {
                    return true;
                }
            }
            else
            {
                var infBroadcast = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                if (infBroadcast != null)
                {
                    for (var i = 0; i < infBroadcast.Length; i++)
                    {
                        if (infBroadcast[i].OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                        {
                            var props = infBroadcast[i].GetIPProperties();
                            for (var j = 0; j < props.UnicastAddresses.Count; ++j)
                            {
                                var addr = props.UnicastAddresses[j].Address;
                                if (!addr.Equals(IPAddress.Loopback))
                                {
                                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        try
                                        {
                                            var client = new UdpClient(new IPEndPoint(addr, localPort));
                                            client.Send(send_buffer, send_buffer.Length, endpoint);
                                            client.Close();
                                        }
                                        catch (Exception e)
                                        {
                                            logger.warning("Failed to send to {0}:{1} from {2}", endpoint.Address, endpoint.Port, addr.ToString());
                                            logger.warning(e.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return true;
                }
            }

            logger.warning("Failed to send to {0}:{1}", endpoint.Address, endpoint.Port);
            return false;
        }

        private bool BulkOutSend(byte[] send_buffer, bool quiet)
        {
            if (!quiet)
                logger.trace("<{0}", BinConvert.ToHex(send_buffer));

            // Uses the current remoteIpAddr, which may have been replaced by the responder's
            // address after a broadcast.
            var endpoint = new IPEndPoint(remoteIpAddr, remotePort);
            return BulkOutSend(endpoint, send_buffer);
        }

        private IPEndPoint bulkInEndpoint;
        private byte[] bulkInBuffer;
        private ManualResetEvent bulkInReceived = new System.Threading.ManualResetEvent(false);
        private Boolean bulkInQuiet = false;
        /// <summary>
        /// Sends a frame, if one is given, and waits up to timeout_ms for the next accepted frame.
        /// The event is reset before sending so that a frame left over from an earlier exchange
        /// cannot satisfy this wait. A null send_buffer only waits, which Exchange uses after a
        /// time extension. A zero timeout returns null right after sending.
        /// </summary>
        private byte[] BulkExchange(byte[] send_buffer, uint timeout_ms, bool quiet)
        {
            bulkInQuiet = quiet;

            bulkInReceived.Reset();

            if (send_buffer != null)
            {
                logger.debug("Sending command");
                if (!BulkOutSend(send_buffer, quiet))
                {
                    logger.warning("Bulk !SEND");
                    bulkInQuiet = false;
                    SetLastDeviceError(DeviceError.CommunicationError);
                    return null;
                }
            }

            if (timeout_ms == 0)
            {
                // Exchange without waiting
                return null;
            }

            logger.debug("Waiting for answer (timeout={0}ms)", timeout_ms);

            if (!bulkInReceived.WaitOne((int)timeout_ms))
            {
                logger.warning("BulkOut->In TIMEOUT (after {0}ms)", timeout_ms);
                SetLastDeviceError(DeviceError.CommunicationError);
                return null;
            }

            byte[] outBuffer = bulkInBuffer;
            bulkInBuffer = null;
            bulkInQuiet = false;
            return outBuffer;
        }

        /// <summary>
        /// Smallest frame size the flags allow. For example, the flags Exchange uses (reply-to,
        /// MAC, token, sequence) give 6+6+6+16+8 = 42 bytes.
        /// </summary>
        private static int FrameOverhead(byte flags)
        {
            int n = 6;
            if ((flags & FLAG_REPLY_TO) != 0) n += 6;
            if ((flags & FLAG_MAC_ADDRESS) != 0) n += 6;
            if ((flags & FLAG_SESSION_TOKEN) != 0) n += 16;
            if ((flags & FLAG_SEQUENCE_COUNTERS) != 0) n += 8;
            if ((flags & FLAG_NONCE) != 0) n += 16;
            if ((flags & FLAG_HMAC) != 0) n += 32;
            return n;
        }

        /// <summary>
        /// Logs the fields of a frame in the same order encodeSendBuffer writes them, and stops
        /// early when the buffer is too short for the header or for its flags.
        /// </summary>
        private void traceBuffer(string message, byte[] buffer)
        {
            logger.trace(message);

            if ((buffer == null) || (buffer.Length < 6))
            {
                logger.trace("\tFrame too short for a header");
                return;
            }

            logger.trace("\tPCB={0:X02}", buffer[0]);
            logger.trace("\tCLA={0:X02}", buffer[1]);

            var flags = buffer[2];
            logger.trace("\tFlags={0:X02}", flags);

            // The expected total size is the length field plus 7, the same rule decodeRecvBuffer
            // applies to bytes 4 and 5.
            uint length = (BinUtils.ToDword(BinUtils.Copy(buffer, 2, 4)) & 0xFFFFFF) + 7;
            if (buffer.Length != length)
                logger.trace("\tLength={0} but got {1}", length, buffer.Length);
            else
                logger.trace("\tLength={0}", length);

            if (buffer.Length < FrameOverhead(flags))
            {
                logger.trace("\tFrame too short for its flags");
                return;
            }

            int p = 6;
            if ((flags & FLAG_REPLY_TO) != 0)
            {
                var tmp = BinUtils.Copy(buffer, p, 6);
                p += 6;
                logger.debug("\tReplyTo:{0}", BinConvert.ToHex(tmp));
                logger.trace("\tReplyToAddr={0}.{1}.{2}.{3}", tmp[0], tmp[1], tmp[2], tmp[3]);

                // The port is stored most significant byte first; for example, bytes 0x0F and 0x8A
                // give 15*256+138 = 3978.
                ushort port = (ushort)(tmp[4] * 256 + tmp[5]);
                logger.trace("\tReplyToPort={0}", port);
            }

            if ((flags & FLAG_MAC_ADDRESS) != 0)
            {
                logger.trace("\tMacAddress={0}", BinConvert.ToHex(buffer, p, 6));
                p += 6;
            }
            if ((flags & FLAG_SESSION_TOKEN) != 0)
            {
                logger.trace("\tSessionToken={0}", BinConvert.ToHex(buffer, p, 16));
                p += 16;
            }
            if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
            {
                var tmp = BinUtils.Copy(buffer, p, 8);
                p += 8;
                logger.debug("\tSequenceCounters:{0}", BinConvert.ToHex(tmp));
                // The first four bytes acknowledge the receiver's sequence, and the last four
                // carry the sender's own sequence.
                logger.trace("\tAckReceiverSequence={0}", BinUtils.ToDword(BinUtils.Copy(tmp, 0, 4)));
                logger.trace("\tSenderSequence={0}", BinUtils.ToDword(BinUtils.Copy(tmp, 4, 4)));
            }
            if ((flags & FLAG_NONCE) != 0)
            {
                logger.trace("\tNonce={0}", BinConvert.ToHex(buffer, p, 16));
                p += 16;
            }
            if ((flags & FLAG_HMAC) != 0)
            {
                // With HMAC set, the last 32 bytes are shown as the MAC and left out of the
                // payload.
                logger.trace("\tPayload={0}", BinConvert.ToHex(buffer, p, buffer.Length - 32 - p));
                logger.trace("\tMAC={0}", BinConvert.ToHex(buffer, buffer.Length - 32, 32));
            }
            else
            {
                logger.trace("\tPayload={0}", BinConvert.ToHex(buffer, p, buffer.Length - p));
            }
        }

        /// <summary>
        /// Builds a frame. The header holds PCB, CLA, flags and a length in bytes 3 to 5 equal to
        /// the total size minus 7, followed by the flagged fields and the payload. For example, the
        /// four flags from Exchange with a 1-byte command give 42+1 = 43 bytes, and a length field
        /// of 36.
        /// </summary>
        private byte[] encodeSendBuffer(byte pcb, byte cla, byte flags, byte[] payload)
        {
            int n = 6;
            if ((flags & FLAG_REPLY_TO) != 0)
                n += 6;
            if ((flags & FLAG_MAC_ADDRESS) != 0)
                n += 6;
            if ((flags & FLAG_SESSION_TOKEN) != 0)
                n += 16;
            if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
                n += 8;
            if ((flags & FLAG_NONCE) != 0)
                n += 16;
            if ((flags & FLAG_HMAC) != 0)
                n += 32;

            // A null payload is sent as one zero byte, so the frame always has at least one
            // payload byte.
            if (payload == null)
            {
                payload = new byte[1];
                n += 1;
            }
            else
                n += payload.Length;

            var buffer = new byte[n];

            buffer[0] = pcb;
            buffer[1] = cla;
            buffer[2] = flags;

            // Byte 3 is always 0, so a frame can describe at most 65535+7 bytes.
            buffer[3] = 0x00;
            buffer[4] = (byte)((n - 7) / 256);
            buffer[5] = (byte)((n - 7) % 256);

            n = 6;
            if ((flags & FLAG_REPLY_TO) != 0)
            {
                // Writes the four IPv4 bytes of localAddr followed by localPort, most significant
                // byte first, so the device knows where to reply.
                var tmp = localAddr.GetAddressBytes();
                buffer[n++] = tmp[0];
                buffer[n++] = tmp[1];
                buffer[n++] = tmp[2];
                buffer[n++] = tmp[3];
                buffer[n++] = (byte)(localPort >> 8);
                buffer[n++] = (byte)(localPort & 0xFF);
            }

            if ((flags & FLAG_MAC_ADDRESS) != 0)
            {
                if ((remoteMacAddr != null) && (remoteMacAddr.Length == 6))
                {
                    for (int i = 0; i < 6; i++)
                        buffer[n++] = remoteMacAddr[i];
                }
                else
                {
                    // Six 0xFF bytes stand in when no valid 6-byte MAC is known.
                    buffer[n++] = 0xFF;
                    buffer[n++] = 0xFF;
                    buffer[n++] = 0xFF;
                    buffer[n++] = 0xFF;
                    buffer[n++] = 0xFF;
                    buffer[n++] = 0xFF;
                }
            }

            if ((flags & FLAG_SESSION_TOKEN) != 0)
            {
                for (int i = 0; i < 16; i++)
                    buffer[n++] = token[i];
            }

            if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
            {
                // Acknowledges the last device sequence seen, then writes the host sequence. For
                // example, with hostSequence at 5 a normal frame carries 6, and a retry
                // (usePreviousSequence set) carries 6 again.
                buffer[n++] = (byte)(deviceSequence >> 24);
                buffer[n++] = (byte)(deviceSequence >> 16);
                buffer[n++] = (byte)(deviceSequence >> 8);
                buffer[n++] = (byte)(deviceSequence);
                if (usePreviousSequence)
                    usePreviousSequence = false;
                else
                    hostSequence++;
                buffer[n++] = (byte)(hostSequence >> 24);
                buffer[n++] = (byte)(hostSequence >> 16);
                buffer[n++] = (byte)(hostSequence >> 8);
                buffer[n++] = (byte)(hostSequence);
            }

            if ((flags & FLAG_NONCE) != 0)
            {
                // Only advances the write position, so these 16 bytes stay as the array's zero
                // initial value.
                n += 16;
            }

            for (int i = 0; i < payload.Length; i++)
                buffer[n++] = payload[i];

            return buffer;
        }

        /// <summary>
        /// Same as the overload below, but splits off the first payload byte as the status. A
        /// failed decode or an empty payload gives false with sta = 0xFF.
        /// </summary>
        private bool decodeRecvBuffer(bool unicast, byte[] recvBuffer, out byte cla, out byte flags, out byte sta, out byte[] payload)
        {
            if (!decodeRecvBuffer(unicast, recvBuffer, out cla, out flags, out payload) || (payload == null) || (payload.Length == 0))
            {
                sta = 0xFF;
                return false;
            }

            sta = payload[0];
            payload = BinUtils.Copy(payload, 1, payload.Length - 1);
            return true;
        }

        /// <summary>
        /// Checks the declared length against the actual size, then walks the flagged fields. The
        /// token must match all 16 bytes, and the acknowledged sequence must equal hostSequence. On
        /// a unicast exchange the sender's MAC is learned from the first reply and must match on
        /// every later one. Each failure sets a device error and clears the outputs.
        /// </summary>
        private bool decodeRecvBuffer(bool unicast, byte[] recvBuffer, out byte cla, out byte flags, out byte[] payload)
        {
            if ((recvBuffer == null) || (recvBuffer.Length < 6))
            {
                logger.warning("LENgth error (no header)");

                SetLastDeviceError(DeviceError.ProtocolViolation);
                cla = 0x00;
                flags = 0x00;
                payload = null;
                return false;
            }

            // Only bytes 4 and 5 are read, so a frame longer than 65535+7 bytes cannot pass this
            // check. An oversized frame is reported as a protocol violation, and an undersized one
            // as truncated.
            int len = 7 + (recvBuffer[4] * 256 + recvBuffer[5]);
            if (recvBuffer.Length == len)
            {
                logger.debug("LENgth is OK");
            }
            else if (recvBuffer.Length > len)
            {
                logger.warning("LENgth error (too long)");

                SetLastDeviceError(DeviceError.ProtocolViolation);
                cla = 0x00;
                flags = 0x00;
                payload = null;
                return false;
            }
            else if (recvBuffer.Length < len)
            {
                logger.warning("LENgth error (too short)");

                SetLastDeviceError(DeviceError.ResponseTruncated);
                cla = 0x00;
                flags = 0x00;
                payload = null;
                return false;
            }

            cla = recvBuffer[1];
            flags = recvBuffer[2];

            if (recvBuffer.Length < FrameOverhead(flags))
            {
                logger.warning("LENgth error (too short for flags)");

                SetLastDeviceError(DeviceError.ProtocolViolation);
                cla = 0x00;
                flags = 0x00;
                payload = null;
                return false;
            }

            int p = 6;
            if ((flags & FLAG_REPLY_TO) != 0)
            {
                p += 4;
                p += 2;
            }

            byte[] ethAddr = null;
            if ((flags & FLAG_MAC_ADDRESS) != 0)
            {
                ethAddr = new byte[6];
                for (uint i = 0; i < 6; i++)
                {
                    ethAddr[i] = recvBuffer[p++];
                }
            }

            bool tokenOK = true;
            bool sequenceOk = true;
            UInt32 sequenceReceived = 0;
            if ((flags & FLAG_SESSION_TOKEN) != 0)
            {
                // Keeps comparing after a mismatch so that p still advances past all 16 token
                // bytes.
                for (int i = 0; i < 16; i++)
                    if (recvBuffer[p++] != token[i])
                        tokenOK = false;
            }

            if ((flags & FLAG_SEQUENCE_COUNTERS) != 0)
            {
                sequenceReceived = BinUtils.ToDword(BinUtils.Copy(recvBuffer, p, 4));
                p += 4;
                // deviceSequence is updated only when the acknowledgement matches, so a stale
                // reply leaves it unchanged.
                sequenceOk = (sequenceReceived == hostSequence);
                if (sequenceOk)
                    deviceSequence = BinUtils.ToDword(BinUtils.Copy(recvBuffer, p, 4));
                p += 4;
            }

            if ((flags & FLAG_NONCE) != 0)
            {
                p += 16;
            }

            if (!tokenOK)
            {
                logger.warning("Bad TOKEN in response");

                SetLastDeviceError(DeviceError.TokenOrSequenceNotOK);
                cla = 0x00;
                flags = 0x00;
                payload = null;
                return false;
            }
            if (!sequenceOk)
            {
                logger.warning("Bad SEQUENCE in response (received {0}, expected {1})", sequenceReceived, hostSequence);

                SetLastDeviceError(DeviceError.TokenOrSequenceNotOK);
                cla = 0x00;
                flags = 0x00;
                payload = null;
                return false;
            }

            // Lookup passes false, so replies from many devices neither set nor get checked
            // against remoteMacAddr.
            if (unicast && (ethAddr != null))
            {
                if (remoteMacAddr == null)
                {
                    logger.trace("Remembering MAC address {0}", BinConvert.ToHex(ethAddr));
                    remoteMacAddr = ethAddr;
                }
                else
                {
                    if (!BinUtils.Equals(ethAddr, remoteMacAddr))
                    {
                        logger.warning("Response does not come from the right MAC address");
                        logger.trace("Expected: {0} / Received: {1}", BinConvert.ToHex(remoteMacAddr), BinConvert.ToHex(ethAddr));

                        SetLastDeviceError(DeviceError.TokenOrSequenceNotOK);
                        cla = 0x00;
                        flags = 0x00;
                        payload = null;
                        return false;
                    }
                }
            }

            // The 32-byte HMAC trailer is excluded from the returned payload.
            if ((flags & FLAG_HMAC) != 0)
                payload = BinUtils.Copy(recvBuffer, p, recvBuffer.Length - 32 - p);
            else
                payload = BinUtils.Copy(recvBuffer, p, recvBuffer.Length - p);

            return true;
        }

        /// <summary>
        /// Exchange an APDU with (class) CLA and (payload) send
        /// </summary>
        /// <param name="cla">The byte to be set in the CLA field of the APDU</param>
        /// <param name="send">A byte array, holding the APDU's data to send, or a null pointer if the APDU has no payload</param>
        /// <param name="recv">On output, the recieved APDU's payload, or a null pointer if the APDU as no payload</param>
        /// <param name="options">Exchange options</param>
        /// <returns></returns>
        public override bool Exchange(byte cla, byte[] send, out byte[] recv, DirectDevice.ExchangeOptions options)
        {
            // Sends one framed request and waits for the reply, with the exchange mutex held the
            // whole time. The loop runs again only on a time extension, when the device answers
            // class 0 with the single status 0xF0; the next pass then only waits, with the same
            // sequence. No answer triggers up to MaxRetries resends with the previous sequence,
            // each waiting 2 s. A zero timeout returns true right after sending, with recv left
            // null.
            byte[] sendBuffer;
            bool extended = false;

            uint timeout = DirectDevice.DefaultDeviceTimeout;
            bool hideExchanges = false;
            int maxRetries = 0;

            // Pushes back the idle monitor probe, because an exchange is about to prove or
            // disprove that the device is alive.
            ScheduleMonitor();

            exchangeMutex.WaitOne();

            // With no options, the defaults apply: DirectDevice.DefaultDeviceTimeout, visible
            // logging, and no retries.
            if (options != null)
            {
                hideExchanges = options.HideExchanges;
                maxRetries = options.MaxRetries;
                timeout = options.TimeoutMs;
            }

            for (; ; )
            {
                recv = null;

                if (!isCurrentlyOpen)
                {
                    logger.trace("Device has been closed or lost");
                    SetLastDeviceError(DeviceError.NotOpen);
                    goto onCommunicationError;
                }

                // The frame is rebuilt on every pass. After a time extension, usePreviousSequence
                // makes it carry the same sequence, which keeps the sequence check below valid.
                sendBuffer = encodeSendBuffer(0x00, cla, FLAG_REPLY_TO | FLAG_MAC_ADDRESS | FLAG_SESSION_TOKEN | FLAG_SEQUENCE_COUNTERS, send);
                if (!hideExchanges)
                {
                    logger.debug("<" + BinConvert.ToHex(sendBuffer));
                    traceBuffer("Sending:", sendBuffer);
                }

                byte[] recvBuffer;
                if (extended)
                {
                    BeforeExchange(0x00);
                    recvBuffer = BulkExchange(null, timeout, hideExchanges);
                    if (recvBuffer == null)
                    {
                        logger.warning("No response after time extension");
                        SetLastDeviceError(DeviceError.CommunicationError);
                        goto onCommunicationError;
                    }

                    AfterExchange(recvBuffer.Length);
                }
                else
                {
                    BeforeExchange(sendBuffer.Length);
                    recvBuffer = BulkExchange(sendBuffer, timeout, hideExchanges);
                    if (recvBuffer == null)
                    {
                        if (timeout == 0)
                            goto onSuccess;

                        // maxRetries counts down on each try. A value of 2 allows two resends
                        // after the first failure, each waiting a fixed 2000 ms.
                        while ((maxRetries-- > 0) && (recvBuffer == null))
                        {
                            logger.warning("No response, retrying");
                            usePreviousSequence = true;
                            sendBuffer = encodeSendBuffer(0x00, cla, FLAG_REPLY_TO | FLAG_MAC_ADDRESS | FLAG_SESSION_TOKEN | FLAG_SEQUENCE_COUNTERS, send);
                            BeforeExchange(sendBuffer.Length);
                            recvBuffer = BulkExchange(sendBuffer, 2000, true);
                        }

                        if (recvBuffer == null)
                        {
                            logger.warning("No response");
                            SetLastDeviceError(DeviceError.CommunicationError);
                            goto onCommunicationError;
                        }
                    }

                    AfterExchange(recvBuffer.Length);
                }

                if (!hideExchanges)
                {
                    logger.debug(">" + BinConvert.ToHex(recvBuffer));
                    traceBuffer("Received:", recvBuffer);
                }

                if (recvBuffer.Length < 6)
                {
                    logger.warning("Response too short");
                    SetLastDeviceError(DeviceError.ProtocolViolation);
                    goto onCommunicationError;
                }

                if (!extended)
                {
                    // A reply must have the top bit of its PCB set; frames received after a time
                    // extension skip this check.
                    if (0x80 != (recvBuffer[0] & 0x80))
                    {
                        logger.warning("Wrong PCB");
                        SetLastDeviceError(DeviceError.ProtocolViolation);
                        goto onCommunicationError;
                    }
                }

                byte recvClass;
                byte recvFlags;
                if (!decodeRecvBuffer(true, recvBuffer, out recvClass, out recvFlags, out recv))
                {
                    logger.warning("Protocol error");
                    SetLastDeviceError(DeviceError.ProtocolViolation);
                    goto onCommunicationError;
                }

                // Look for a command Time Extension
                if ((recvClass == 0) && (recv.Length == 1))
                {
                    byte recvSta = recv[0];
                    if (recvSta != 0x00)
                    {
                        if (recvSta == 0xF0)
                        {
                            logger.trace("Time extension");
                            extended = true;
                            usePreviousSequence = true;
                            continue;
                        }
                        logger.trace("Protocol error {0:X02} signaled by the device", recvSta);
                    }
                }

                // The reply class must echo the request class, unless a time extension is in
                // effect.
                if ((recvBuffer[1] != sendBuffer[1]) && (!extended))
                {
                    logger.warning("Wrong CLAss");
                    SetLastDeviceError(DeviceError.WrongResponseClass);
                    goto onCommunicationError;
                }

                // The first reply to a broadcast or multicast request fixes the device's real
                // address for later exchanges.
                if ((bulkInEndpoint != null) && (remoteIpAddrType != IpAddressType.Unicast))
                {
                    onIncomingActualIpAddr(bulkInEndpoint);
                    bulkInEndpoint = null;
                }

                // Both labels release the mutex taken at entry, so every way out of the loop
                // passes through exactly one of them.
                onSuccess:

                exchangeMutex.ReleaseMutex();
                SetLastDeviceError(DeviceError.Success);
                ScheduleMonitor();
                return true;

                onCommunicationError:

                exchangeMutex.ReleaseMutex();
                return false;
            }
        }

        /// <summary>
        /// Exchange an APDU with (class) CLA, (instruction) CMD and (payload) send
        /// </summary>
        /// <param name="cla">The byte to be set in the CLA field of the APDU</param>
        /// <param name="cmd">The byte to be set in the CMD field of the APDU (start of the APDU's data field)</param>
        /// <param name="send_data">A byte array, holding the APDU's data field to send (appended to cmd), or a null pointer if the APDU has no payload</param>
        /// <param name="sta">On output, the APDU's STatus byte (first byte of the response's data field)</param>
        /// <param name="recv_data">On output, the recieved APDU's payload, or a null pointer if the APDU as no payload</param>
        /// <param name="options">Exchange options</param>
        /// <returns></returns>
        public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] recv_data, DirectDevice.ExchangeOptions options)
        {
            // Prepends the command byte to the data, so a null send_data is sent as just the
            // command byte.
            var send = new byte[send_data == null ? 1 : 1 + send_data.Length];
            send[0] = cmd;
            if (send_data != null)
                Array.Copy(send_data, 0, send, 1, send_data.Length);

            byte[] recv;
            if (!Exchange(cla, send, out recv, options))
            {
                sta = 0x00;
                recv_data = null;
                return false;
            }

            // An empty or missing reply payload, which includes sends with a zero timeout, counts
            // as success with status 0 and no data.
            if ((recv == null) || (recv.Length == 0))
            {
                sta = 0x00;
                recv_data = null;
                return true;
            }

            // The first reply byte is the status and is recorded through SetLastDeviceStatus; the
            // rest is returned as data.
            sta = recv[0];
            SetLastDeviceStatus(sta);

            recv_data = new byte[recv.Length - 1];
            Array.Copy(recv, 1, recv_data, 0, recv_data.Length);

            return true;
        }

        /// <summary>
        /// Runs when no exchange has happened for DefaultMonitorInterval ms. A closed device is
        /// opened, probed and closed again; an open one is only probed. On failure the device is
        /// closed and the callback is told. On success the next check is scheduled, so monitoring
        /// stops after the first loss.
        /// </summary>
        private void MonitorTimerProc(object state)
        {
            Boolean alive;

            if (!isCurrentlyOpen)
            {
                Open();
                alive = Probe();
                Close();
            }
            else
            {
                alive = Probe();
            }

            if (!alive)
            {
                logger.error("Device has been lost");
                if (isCurrentlyOpen) Close();

                if (onDeviceLost != null)
                {
                    onDeviceLost(this);
                }
            }
            else
            {
                ScheduleMonitor();
            }
        }
    }
}
