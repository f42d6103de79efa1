/*
 * Keeps a shared, lock-protected list of DrariLio devices found on the LAN by UDP broadcast
 * lookups. The lookups run either repeatedly on a background thread (StartLookup/StopLookup) or as
 * one synchronous pass (OneLookup, GetList). Each pass broadcasts, then matches every reported
 * descriptor against the list by Ethernet address, handling IP changes, IP clashes and new
 * devices. New devices go through internalDeviceFound, which may auto-flash or auto-configure them
 * from the state set by EnableAutoFlash/EnableAutoConfig, and which rejects any device it resets.
 * When removal watching is on, device monitors call internalDeviceLost to drop entries, and
 * EnumDevices and the GetDevice lookups read copies of the list under the same lock.
 */
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Config;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VeldaNix.DrariLio.Direct.Network
{
    /// <summary>A static class used to help searching for DrariLio devices on the
    /// LAN</summary>
    public static class NetworkDirect
    {
        /// <summary>
        /// Background thread running LookupProc; null when no background lookup was started, and
        /// set back to null by StopLookup.
        /// </summary>
        static Thread lookupThread;
        /// <summary>
        /// Counters are filled in during a pass only when this is non-null. OneLookup puts a fresh
        /// instance here before its pass, and the instance stays in place afterwards, so later
        /// passes keep adding to it.
        /// </summary>
        static LookupResult lookupResult;

        /// <summary>Start looking for DrariLio directoy on the network</summary>
        /// <param name="watchRemoval">If true, the driver will watch if the device is unplugged. It is then recommanded
        /// to have the device open (but this is taken care of by this class)</param>
        public static void StartLookup(bool watchRemoval, int waitBeforeMs, int waitBetweenMs)
        {
            // Bundled into one object because a ParameterizedThreadStart receives a single
            // argument; LookupProc casts it back.
            LookupParameters parms = new LookupParameters()
            {
                watchRemoval = watchRemoval,
                waitBeforeMs = waitBeforeMs,
                waitBetweenMs = waitBetweenMs
            };

            lookupThread = new Thread(new ParameterizedThreadStart(LookupProc));
            // A background thread does not keep the process alive when the application exits.
            lookupThread.IsBackground = true;
            lookupThread.Name = "NetworkDirect.LookupProc";
            lookupThread.Start(parms);
        }

        /// <summary>Start looking for DrariLio directoy on the network</summary>
        /// <param name="watchRemoval">If true, the driver will watch if the device is unplugged. It is then recommanded
        /// to have the device open (but this is taken care of by this class)</param>
        public static void StartLookup(bool watchRemoval)
        {
            // Defaults wait 100 ms before the first pass and 500 ms between passes; LookupProc
            // then doubles the between-delay while passes find nothing.
            StartLookup(watchRemoval, 100, 500);
        }

        /// <summary>Start looking for DrariLio directoy on the network</summary>
        public static void StartLookup()
        {
            // Same delays as above, but without removal watching, so found devices get no monitor.
            StartLookup(false, 100, 500);
        }

        /// <summary>Stop looking for DrariLio directoy on the network</summary>
        public static void StopLookup()
        {
            if (lookupThread != null)
            {
                // Interrupting makes Thread.Sleep throw a ThreadInterruptedException, and
                // LookupProc's catch closes the broadcast finder and ends the loop. The interrupt
                // takes effect the next time the thread blocks, so a pass in progress may finish
                // its current step first.
                lookupThread.Interrupt();
                lookupThread = null;
            }
        }

        /// <summary>
        /// Auto-config and auto-flash state, written by the Enable/Disable methods and read by
        /// internalDeviceFound on whichever thread runs the lookup. Auto-flash acts only when data,
        /// name and revision are all set; auto-config acts only when data and id are both set.
        /// </summary>
        static byte[] autoConfigId = null;
        static ConfigData autoConfigData = null;
        static bool autoFlashForce = false;
        static byte[] autoFlashData = null;
        static string autoFlashFirmwareName = null;
        static string autoFlashFirmwareRevision = null;

        /// <summary>The callback used to send feedback when a new device has been found</summary>
        public static DirectDevice.DeviceFoundCallback OnDeviceFound;
        /// <summary>The callback used to send feedback when a device is no longer avaible</summary>
        public static DirectDevice.DeviceLostCallback OnDeviceLost;

        /// <summary>The callback used to send information regarding the progress of long tasks</summary>
        public static DirectDevice.ProgressCallback OnDeviceProgress;
        /// <summary>The callback used to send information regarding the progress of long tasks</summary>
        public static DirectDevice.MessageCallback OnDeviceMessage;

        /// <summary>Enable automatic configure of devices when found. Device is disable if (1) this information is missing in our
        /// databse (2) the device already have this configuration</summary>
        public static void EnableAutoConfig(ConfigData configData)
        {
            // The id is computed once here, so each found device only needs a string comparison
            // against the ConfigId it reports.
            autoConfigData = configData;
            autoConfigId = DirectDevice.ComputeConfigIdEx(configData);
        }

        /// <summary>Enable automatic flashing of devices when found. Device is disable if (1) this information is missing in our
        /// databse (2) the device already have this firmware</summary>
        /// <param name="firmwareData">Firmware .DFU </param>
        public static void EnableAutoFlash(byte[] firmwareData, bool force = false)
        {
            // Reset to empty first: if the firmware carries no metadata, these stay empty and
            // internalDeviceFound skips flashing even though autoFlashData is set.
            autoFlashFirmwareName = "";
            autoFlashFirmwareRevision = "";

            autoFlashData = firmwareData;
            autoFlashForce = force;

            byte[] metaData; 
            if (DirectDevice.DFUI.GetMetaData(firmwareData, out metaData))
            {
                // Each key is checked on its own, so a file with only a Firmware entry still
                // leaves the revision empty, and that alone disables flashing.
                var metaDataDict = DirectDevice.DFUI.MetaDataToList(metaData);
                if (metaDataDict != null && metaDataDict.ContainsKey("Firmware"))
                {
                    autoFlashFirmwareName = metaDataDict["Firmware"];
                }
                if (metaDataDict != null && metaDataDict.ContainsKey("Revision"))
                {
                    autoFlashFirmwareRevision = metaDataDict["Revision"];
                }
                logger.info("Ready to flash firmware {0}, revision {1}", autoFlashFirmwareName, autoFlashFirmwareRevision);
            }
        }

        /// <summary>Disable auto configure feature (default)</summary>
        public static void DisableAutoConfig()
        {
            autoConfigData = null;
            autoConfigId = null;
        }

        /// <summary>Disable auto flash feature (default)</summary>
        public static void DisableAutoFlash()
        {
            autoFlashData = null;
            autoFlashFirmwareName = null;
            autoFlashFirmwareRevision = null;
        }

        /// <summary>
        /// One entry per accepted device, keyed by the Ethernet address in its descriptor.
        /// deviceInstance becomes null when an IP change tears down the instance and removal
        /// watching is off.
        /// </summary>
        class DeviceEntry
        {
            public NetworkDirectDevice.NetworkDirectDeviceDescriptor deviceDescriptor;
            public UdpDirectDevice deviceInstance;
            public DateTime firstSeen;
            public DateTime lastSeen;
        }

        /// <summary>
        /// The defaults give the single-pass behaviour used by OneLookup and GetList: no initial
        /// wait, and a zero between-delay that ends the loop after one pass.
        /// </summary>
        class LookupParameters
        {
            public int waitBeforeMs;
            public int waitBetweenMs;
            public bool watchRemoval;
            public int waitResponseMs = 200;
        }

        /// <summary>
        /// Counts new devices seen, devices whose flash actually wrote firmware, and devices whose
        /// configuration push succeeded.
        /// </summary>
        public class LookupResult
        {
            public int Found;
            public int Flashed;
            public int Configured;
        }

        /// <summary>
        /// Runs one synchronous pass on the caller's thread with default parameters and returns
        /// when it ends. No monitors are started, because watchRemoval defaults to false.
        /// </summary>
        public static LookupResult OneLookup()
        {
            lookupResult = new LookupResult();

            LookupProc(null);

            return lookupResult;
        }

        static Logger logger = new Logger(typeof(NetworkDirect).FullName);

        /// <summary>
        /// Guards deviceList, which is used by lookup passes, by monitor callbacks through
        /// internalDeviceLost and by the public query methods. The lock is not held while devices
        /// are opened or while the found and lost callbacks run.
        /// </summary>
        static object locker = new object();
        static List<DeviceEntry> deviceList = new List<DeviceEntry>();

        /// <summary>
        /// Runs lookup passes until waitBetween is zero or an exception ends it; the interrupt sent
        /// by StopLookup is one such exception. o is the LookupParameters object, or null for the
        /// single-pass defaults.
        /// </summary>
        static void LookupProc(object o)
        {
            LookupParameters parms;
            if (o != null)
                parms = o as LookupParameters;
            else
                parms = new LookupParameters();

            int waitBefore = parms.waitBeforeMs;
            UdpDirectDevice lookupDevice = null;
            try
            {
                // True only on the first pass of this call; it is passed as the first Lookup
                // argument.
                bool heading = true;

                if (waitBefore > 0)
                    Thread.Sleep(waitBefore);

                // Current delay between passes, starting at the configured value. It doubles after
                // passes that find nothing and is reset when a pass finds devices.
                int waitBetween = parms.waitBetweenMs;

                for (; ; )
                {
                    logger.debug("Preparing to look for DrariLio devices on the local network...");

                    // A fresh broadcast finder is created on every pass and released at the end of
                    // it.
                    lookupDevice = UdpDirectDevice.CreateBroadcast();

                    bool lookupInit = lookupDevice.Init();
                    // On failure this pass is skipped but the loop continues, so the next try
                    // comes after the usual delay.
                    if (!lookupInit)
                    {
                        logger.warning("Failed to initialize a device finder");
                        lookupDevice.Close();
                        lookupDevice = null;
                    }

                    if (lookupDevice != null)
                    {
                        logger.info("Looking for DrariLio devices on the local network...");
                        var list = lookupDevice.Lookup(heading, true, 1000, 0, 250);
                        heading = false;

                        if (list != null && list.Count > 0)
                        {
                            logger.info("Found {0} new network device(s)", list.Count);

                            /* New device(s) detected. Next lookup will retry every "wait_between_min" ms */
                            waitBetween = parms.waitBetweenMs;

                            // Each descriptor is classified under the lock. The first list entry
                            // with the same Ethernet address marks it as known and notes any IP
                            // change; an entry with the same IP but another Ethernet address marks
                            // a clash. The scan stops at whichever of the two comes first.
                            foreach (var deviceDescriptor in list)
                            {
                                DeviceEntry mine = null;
                                bool ipClash = false;
                                bool ipChanged = false;
                                System.Net.IPAddress previousIpAddress = null;
                                lock (locker)
                                {
                                    foreach (DeviceEntry d in deviceList)
                                    {
                                        if (BinUtils.Equals(d.deviceDescriptor.EthernetAddressRaw, deviceDescriptor.EthernetAddressRaw))
                                        {
                                            /* Device is already known */
                                            mine = d;
                                            if (!object.Equals(d.deviceDescriptor.IpAddressRaw, deviceDescriptor.IpAddressRaw))
                                            {
                                                /* IP address of the device has changed */
                                                previousIpAddress = d.deviceDescriptor.IpAddressRaw;
                                                ipChanged = true;
                                            }
                                            break;
                                        }
                                        else if (object.Equals(d.deviceDescriptor.IpAddressRaw, deviceDescriptor.IpAddressRaw))
                                        {
                                            /* Another device have the same IP address */
                                            ipClash = true;
                                            break;
                                        }
                                    }
                                }

                                if (mine != null)
                                {
                                    if (!ipChanged)
                                    {
                                        logger.debug("Device is already known");
                                        // Only the timestamp changes; the existing instance and
                                        // its monitor are kept.
                                        mine.lastSeen = DateTime.UtcNow;
                                    }
                                    else
                                    {
                                        logger.debug("Device has changed its IP address (from {0} to {1})", previousIpAddress, deviceDescriptor.IpAddressRaw);

                                        // The old instance was opened on the old IP, so it is
                                        // stopped and discarded before the descriptor is replaced.
                                        if (mine.deviceInstance != null)
                                        {
                                            mine.deviceInstance.StopMonitor();
                                            mine.deviceInstance.Close();
                                            mine.deviceInstance.Dispose();
                                            mine.deviceInstance = null;
                                        }

                                        mine.deviceDescriptor = deviceDescriptor;
                                        mine.lastSeen = DateTime.UtcNow;

                                        // Without removal watching the entry keeps a null
                                        // instance, so EnumDevices and the GetDevice lookups skip
                                        // it.
                                        if (parms.watchRemoval)
                                        {
                                            mine.deviceInstance = UdpDirectDevice.Create(deviceDescriptor);
                                            // If reopening fails the entry is removed, so the next
                                            // pass that reports this Ethernet address treats it as
                                            // a new device.
                                            if (mine.deviceInstance.Open())
                                            {
                                                mine.deviceInstance.ReadDescriptor();
                                                mine.deviceInstance.StartMonitor(internalDeviceLost);
                                            }
                                            else
                                            {
                                                logger.debug("Failed to re-open device {0} with new IP address {1}", mine.deviceDescriptor.IpAddressRaw, deviceDescriptor.IpAddressRaw);
                                                lock (locker)
                                                {
                                                    try { deviceList.Remove(mine); }
                                                    catch { }
                                                }
                                            }

                                        }
                                    }
                                }
                                else if (ipClash)
                                {
                                    // The clashing descriptor is neither added nor opened, and the
                                    // existing entry is left as it is.
                                    logger.error("Found more than one device on IP address {0}", deviceDescriptor.IpAddressRaw);
                                }
                                else
                                {
                                    logger.debug("This is a new device");
                                    // Counted before the device is opened or accepted, so Found
                                    // also includes devices that are later rejected or reset.
                                    if (lookupResult != null)
                                        lookupResult.Found++;

                                    mine = new DeviceEntry();
                                    mine.deviceDescriptor = deviceDescriptor;
                                    mine.firstSeen = mine.lastSeen = DateTime.UtcNow;

                                    // Opened so that internalDeviceFound can flash or configure
                                    // the device before deciding whether to keep it.
                                    mine.deviceInstance = UdpDirectDevice.Create(deviceDescriptor);
                                    if (mine.deviceInstance.Open())
                                    {
                                        // False means the device was reset after flashing or
                                        // configuration, or its configuration push failed. The
                                        // device is then not listed, so a later pass that reports
                                        // it again handles it as new.
                                        bool accepted = internalDeviceFound(mine.deviceInstance);
                                        if (accepted)
                                        {
                                            lock (locker)
                                            {
                                                deviceList.Add(mine);
                                            }

                                            if (parms.watchRemoval)
                                            {
                                                // The monitor reports a loss through
                                                // internalDeviceLost, which removes this entry.
                                                mine.deviceInstance.StartMonitor(internalDeviceLost);
                                            }
                                        }
                                        else
                                        {
                                            logger.debug("Not accepting device {0} with IP address {1}", deviceDescriptor.EthernetAddressRaw, deviceDescriptor.IpAddressRaw);
                                        }

                                        // Closed whether or not the device was accepted; accepted
                                        // entries keep this same instance object in the list.
                                        mine.deviceInstance.Close();
                                    }
                                    else
                                    {
                                        // The device is not listed, so it is tried again as new
                                        // when a later pass reports it.
                                        logger.debug("Failed to open device {0} with IP address {1}", deviceDescriptor.EthernetAddressRaw, deviceDescriptor.IpAddressRaw);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Backoff after passes that find nothing: with the default 500 ms the
                            // delay goes to 1000, 2000, 4000, 8000, 16000 and then 32000, where it
                            // stays because 32000 is above the 16000 limit. A zero delay stays
                            // zero, so single-pass runs still stop.
                            if (waitBetween > 0 && waitBetween <= 16000)
                            {
                                waitBetween *= 2;
                            }
                        }
                    }

                    // The finder is released before the sleep, so it is not held between passes.
                    if (lookupDevice != null)
                    {
                        lookupDevice.Close();
                        lookupDevice.Dispose();
                        lookupDevice = null;
                    }

                    // Zero or negative means single-pass mode.
                    if (waitBetween <= 0)
                        break;

                    // An interrupt from StopLookup during this sleep throws and leaves the loop
                    // through the catch below.
                    Thread.Sleep(waitBetween);
                }

                logger.debug("Lookup terminated.");
            }
            catch (Exception ex)
            {
                // Any exception ends the lookup, including ThreadInterruptedException; only its
                // message is traced.
                logger.trace(ex.Message);
                // Errors during this clean-up are swallowed, so the thread ends without throwing.
                if (lookupDevice != null)
                {
                    try
                    {
                        lookupDevice.Close();
                        lookupDevice.Dispose();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Decides whether a newly opened device is kept. It returns false after resetting the
        /// device (after a flash, or after a configuration that needs a reset) or when a
        /// configuration push fails; otherwise it reports the device through OnDeviceFound and
        /// returns true. Devices that are not a NetworkDirectDevice skip both automatic steps.
        /// </summary>
        internal static bool internalDeviceFound(DirectDevice directDevice)
        {
            if (directDevice is NetworkDirectDevice)
            {
                NetworkDirectDevice networkDevice = directDevice as NetworkDirectDevice;

                /* Default callbacks, may be overriden just after the device is accepted */
                if (OnDeviceProgress != null)
                    networkDevice.OnProgress = OnDeviceProgress;
                if (OnDeviceMessage != null)
                    networkDevice.OnMessage = OnDeviceMessage;

                /* Auto-flash device ? */
                if (autoFlashData != null
                 && !string.IsNullOrEmpty(autoFlashFirmwareName)
                 && !string.IsNullOrEmpty(autoFlashFirmwareRevision))
                {
                    logger.trace("Device is running firmware {0}, revision {1}",
                        networkDevice.Descriptor.FirmwareName, networkDevice.Descriptor.FirmwareRevision);

                    // Flashes only when the device runs the same firmware name as the file and
                    // either force is set or the revision differs. A matching name and revision
                    // without force falls to the up-to-date branch below, and a different firmware
                    // name is never flashed.
                    if (networkDevice.Descriptor.FirmwareName == autoFlashFirmwareName
                     && (autoFlashForce || networkDevice.Descriptor.FirmwareRevision != autoFlashFirmwareRevision))
                    {
                        // When the descriptor's Open flag is false, flashing is skipped; the
                        // device goes on to the configuration step and can still be accepted.
                        if (networkDevice.Descriptor.Open)
                        {
                            logger.info("The device shall be flashed");
                            logger.trace("\tExpected Revision: {0}", autoFlashFirmwareRevision);
                            logger.trace("\tCurrent Revision:  {0}", networkDevice.Descriptor.FirmwareRevision);

                            if (OnDeviceMessage != null)
                                OnDeviceMessage(networkDevice, string.Format("Flashing device {0}", networkDevice.Descriptor.SerialNumber), DirectDevice.MessageTypeE.Info);

                            bool ok;
                            bool upToDate;
                            // A true upToDate means the write had nothing to change; only a real
                            // write increments Flashed.
                            ok = networkDevice.Dfu.Write(autoFlashData, true, out upToDate);
                            if (ok)
                            {
                                if (upToDate)
                                {
                                    logger.info("Device was already up to date");
                                }
                                else
                                {
                                    logger.info("Device has been flashed");
                                    if (lookupResult != null)
                                        lookupResult.Flashed++;
                                }
                            }
                            else
                            {
                                logger.warning("Failed to flash the device");
                            }

                            // The reset, close and dispose also run after a failed write. The
                            // device is then returned as not accepted, so it is not added to the
                            // list.
                            logger.info("Resetting the device");
                            directDevice.Control.Reset();
                            logger.info("Cleaning-up");
                            directDevice.Close();
                            directDevice.Dispose();
                            logger.info("Done");

                            return false;
                        }
                        else
                        {
                            logger.info("The firmware of the device shall be flashed, but the device is not open");
                        }
                    }
                    else if (networkDevice.Descriptor.FirmwareName == autoFlashFirmwareName &&
                        networkDevice.Descriptor.FirmwareRevision == autoFlashFirmwareRevision)
                    {
                        logger.trace("The device is already up to date");
                    }
                }

                /* Auto-configure device ? */
                if (autoConfigData != null && autoConfigId != null)
                {
                    // Guid(byte[]) takes exactly 16 bytes. The id is rendered in the hyphenated
                    // Guid form and compared case-insensitively by uppercasing both sides, and an
                    // empty reported ConfigId always counts as a mismatch.
                    string currentConfigId = new Guid(autoConfigId).ToString().ToUpper();
                    if (string.IsNullOrEmpty(networkDevice.Descriptor.ConfigId) || networkDevice.Descriptor.ConfigId.ToUpper() != currentConfigId)
                    {
                        if (networkDevice.Descriptor.Open)
                        {
                            logger.info("The configuration of the device shall be rewritten");
                            logger.trace("\tExpected ConfigId: {0}", BinConvert.ToHex(autoConfigId));
                            logger.trace("\tCurrent ConfigId:  {0}", networkDevice.Descriptor.ConfigId);

                            bool needReset;
                            // A failed push returns false without a reset. The device stays
                            // unlisted and is treated as new when a later pass reports it again.
                            if (!directDevice.PushConfiguration(autoConfigData, true, out needReset))
                            {
                                logger.warning("Failed to push the configuration to the device");
                                return false;
                            }
                            else
                            {
                                if (lookupResult != null)
                                    lookupResult.Configured++;

                                // When no reset is needed, the device stays in use and falls
                                // through to OnDeviceFound as accepted.
                                if (needReset)
                                {
                                    logger.info("Resetting the device");
                                    directDevice.Control.Reset();

                                    logger.info("Cleaning-up");
                                    directDevice.Close();
                                    directDevice.Dispose();

                                    logger.info("Done");
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            logger.info("The configuration of the device shall be rewritten, but the device is not open");
                        }
                    }
                    else
                    {
                        logger.trace("The device already has the right configuration");
                    }
                }
            }

            // Reached only for accepted network devices and for any non-network device. The
            // callback runs on the calling thread, outside the list lock.
            if (OnDeviceFound != null)
            {
                OnDeviceFound(directDevice);
            }

            return true;
        }

        /// <summary>
        /// Called by a device monitor when a device disappears. Under the lock it finds the entry
        /// with the same Ethernet address, closes, stops and disposes its instance, and removes the
        /// entry. OnDeviceLost is raised afterwards even when no entry matched or the device is not
        /// a NetworkDirectDevice.
        /// </summary>
        internal static void internalDeviceLost(DirectDevice directDevice)
        {
            if (directDevice is NetworkDirectDevice)
            {
                NetworkDirectDevice networkDevice = directDevice as NetworkDirectDevice;

                logger.info("Lost device having Ethernet address {0}, IP address {1}", networkDevice.Descriptor.EthernetAddress, networkDevice.Descriptor.IpAddress);

                lock (locker)
                {
                    DeviceEntry mine = null;
                    foreach (DeviceEntry d in deviceList)
                    {
                        if (BinUtils.Equals(d.deviceDescriptor.EthernetAddressRaw, networkDevice.Descriptor.EthernetAddressRaw))
                        {
                            mine = d;
                            break;
                        }
                    }
                    if (mine != null)
                    {
                        logger.trace("Removing device having Ethernet address {0}, IP address {1}", networkDevice.Descriptor.EthernetAddress, networkDevice.Descriptor.IpAddress);
                        if (mine.deviceInstance != null)
                        {
                            try
                            {
                                mine.deviceInstance.Close();
                                mine.deviceInstance.StopMonitor();
                                mine.deviceInstance.Dispose();
                                mine.deviceInstance = null;
                            }
                            catch { }
                        }
                        try
                        {
                            deviceList.Remove(mine);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        logger.trace("Device having Ethernet address {0}, IP address {1} was not in the list", networkDevice.Descriptor.EthernetAddress, networkDevice.Descriptor.IpAddress);
                    }
                }
            }

            if (OnDeviceLost != null)
            {
                OnDeviceLost(directDevice);
            }
        }

        /// <summary>Enumerates the devices</summary>
        /// <returns>The list of devices</returns>
        public static List<NetworkDirectDevice> EnumDevices()
        {
            // Returns a copy built under the lock, leaving out entries with a null instance; later
            // changes to the list do not affect it.
            List<NetworkDirectDevice> enumDevices = new List<NetworkDirectDevice>();

            lock (locker)
            {
                foreach (DeviceEntry d in deviceList)
                {
                    if (d.deviceInstance != null)
                        enumDevices.Add((NetworkDirectDevice)d.deviceInstance);
                }
            }

            return enumDevices;
        }

        /// <summary>
        /// Lookup device by its IP address
        /// </summary>
        public static NetworkDirectDevice GetDeviceByIPAddress(string IPAddress)
        {
            // The argument must be non-null. It is lowercased and compared to the
            // IPAddress.ToString text, so only an exact textual match is found; for example, IPv6
            // hex must be written in lowercase. Returns null when nothing matches.
            IPAddress = IPAddress.ToLower();

            NetworkDirectDevice theDevice = null;
            lock (locker)
            {
                foreach (DeviceEntry d in deviceList)
                {
                    if (d.deviceInstance != null && d.deviceDescriptor != null && d.deviceDescriptor.IpAddress == IPAddress)
                    {
                        theDevice = d.deviceInstance;
                        break;
                    }
                }
            }

            return theDevice;
        }

        /// <summary>
        /// Lookup device by its MAC address
        /// </summary>
        public static NetworkDirectDevice GetDeviceByMacAddress(string MacAddress)
        {
            // Uppercased and compared by exact string equality with the descriptor's hex Ethernet
            // address, so the input must use the same layout as that hex text. Returns null when
            // nothing matches or the matching entry has a null instance.
            MacAddress = MacAddress.ToUpper();

            NetworkDirectDevice theDevice = null;
            lock (locker)
            {
                foreach (DeviceEntry d in deviceList)
                {
                    if (d.deviceInstance != null && d.deviceDescriptor != null
                        && d.deviceDescriptor.EthernetAddress == MacAddress)
                    {
                        theDevice = d.deviceInstance;
                        break;
                    }
                }
            }

            return theDevice;
        }

        /// <summary>
        /// Get the list of devices
        /// </summary>
        public static List<NetworkDirectDevice.NetworkDirectDeviceDescriptor> GetList()
        {
            List<NetworkDirectDevice.NetworkDirectDeviceDescriptor> list = new List<NetworkDirectDevice.NetworkDirectDeviceDescriptor>();

            // Runs one synchronous pass with the defaults first. It then copies every listed
            // descriptor and sorts them by hex Ethernet address through
            // NetworkDirectDeviceDescriptor.CompareTo.
            LookupProc(null);

            if (deviceList != null)
            {
                lock (locker)
                {
                    foreach (DeviceEntry d in deviceList)
                    {
                        if (d.deviceDescriptor != null)
                        {
                            list.Add(d.deviceDescriptor);
                        }
                    }
                }
                list.Sort();
            }

            return list;
        }
    }
}
