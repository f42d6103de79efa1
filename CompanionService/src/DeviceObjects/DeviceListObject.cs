/*
 * Maintains the list of devices reachable over USB, BLE, network, serial and virtual channels,
 * plus bound devices remembered in the service configuration. UpdateList, also run by the
 * constructor, merges each enabled channel's enumeration into a new dictionary keyed by DeviceId,
 * adds inactive bound devices, gives each Device a DirectDevice controller that it opens and
 * explores, then swaps deviceList and directDeviceList under listsLocker. Exploration reads each
 * field from an in-memory cache keyed "DeviceId/Entry" and queries the device only on a miss;
 * Forget clears that cache when a device goes. Lookups and ToString read under the same lock;
 * Cleanup closes everything.
 */
using CompanionService.Common;
using Newtonsoft.Json;
using VeldaNix.LibCs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionService.DeviceObjects
{
    /**
     * \class CompanionService$DeviceObjects$DeviceListObject
     *
     * \brief Represent the list of Devices connected to a host
     *
     * Discovering and enumerating each device is not a single step. Using this DeviceListObject object takes care of the following:
     * <ul>
     * <li>List the devices connected via USB, BLE, TCP/IP, a serial port or virtual devices</li>
     * <li>For each USB objects, check for known HID and CDC-ACM serial port</li>
     * <li>For each USB object associated to a PC/SC driver, identify all associated readers</li>
     * </ul>
     *
     * This classes allows the Companion Service:
     * <ul>
     * <li>Have a list of devices, be aware of connections and of lost devices</li>
     * <li>Give information to the host API about devices (ie. list for a GET request)</li>
     * <li>Give access to a particular device</li>
     * </ul>
     *
     * Devices may be persisted, in two complementary ways:
     * <ol>
     * <li><b>Bindings</b>: Bindings are persisted in the service's configuration. A bound device that is not currently
     * active is still listed.</li>
     * <li><b>Cache</b>: To improve user experience, the Companion Service caches some data read from the devices. Cache is not persisted.</li>
     * </ol>
     **/
    public class DeviceListObject : JsonableObject
    {
        /// <summary>
        /// Created in the constructor with the instance counter as its tag, so log lines from
        /// separate DeviceListObject instances can be told apart (the first gets "0", the next
        /// "1").
        /// </summary>
        private Logger logger;
        /// <summary>
        /// Static counter shared by all instances; it is post-incremented once per constructor call
        /// to tag that instance's logger.
        /// </summary>
        private static int instance;

        /**
         * \brief Check if a device is already bound
         * @param[in] deviceId The device's ID
         * @return True if the device is bound
         **/
        public bool IsDeviceBound(string deviceId)
        {

            // Scans the configured binding IDs one by one with an exact, case-sensitive
            // comparison; a null binding list means nothing is bound, and the method returns
            // false. GetBleDeviceList and GetVirtualDeviceList call it once per discovered device
            // to set the bound flag.
            string[] bindings = Globals.ServiceConfig.Bindings.List();
            if (bindings != null)
            {
                foreach (string bound in bindings)
                {
                    if (bound.Equals(deviceId))
                        return true;
                }
            }
            return false;
        }

        /**
         * \brief Identify bindings that are not related to a currently active device
         *
         * @return A dictionary k-v, where k=DeviceId and v=Device
         **/
        private Dictionary<string, Device> GetMissingBoundDeviceList()
        {
            // Collects, for each binding ID, a Device that is not currently active. The object
            // already in deviceList is reused when it exists but is inactive; otherwise a non-PnP
            // Device is rebuilt from the Channel, DirectPath and SerialPort values written by
            // AddBinding. deviceList here is the list from the previous UpdateList run, since
            // UpdateList only swaps in its new list after this call.
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            // Get the list of known bindings
            string[] bindings = Globals.ServiceConfig.Bindings.List();
            if (bindings != null)
            {
                foreach (string bound in bindings)
                {

                    Device device = null;

                    // Do we already known this binding?
                    if (deviceList.ContainsKey(bound))
                    {
                        // A known device that is active is skipped. A known but inactive one falls
                        // through with device non-null, so the rebuild below is not done and its
                        // existing fields are kept.
                        device = deviceList[bound];
                        if (device != null && device.Active)
                            continue;
                    }

                    if (device == null)
                    {
                        // Create the device object
                        string channel = Globals.ServiceConfig.Bindings.ReadString(bound, "Channel", null);

                        // A binding whose Channel string matches none of the cases, including a
                        // null value when the key is missing, keeps EChannel.Unknown and is still
                        // turned into a Device.
                        Device.EChannel ch = Device.EChannel.Unknown;
                        // A continue inside this switch continues the enclosing foreach, so a
                        // binding whose channel is disabled in Settings is left out of the result
                        // entirely rather than listed as Unknown.
                        switch (channel)
                        {
                            case "ble":
                                if (!Globals.ServiceConfig.Settings.BleEnabled)
                                    continue;
                                ch = Device.EChannel.BLE;
                                break;
                            case "serial":
                                if (!Globals.ServiceConfig.Settings.SerialEnabled)
                                    continue;
                                ch = Device.EChannel.Serial;
                                break;
                            case "network":
                                if (!Globals.ServiceConfig.Settings.NetworkEnabled)
                                    continue;
                                ch = Device.EChannel.Network;
                                break;
                            case "virtual":
                                if (!Globals.ServiceConfig.Settings.VirtualEnabled)
                                    continue;
                                ch = Device.EChannel.Virtual;
                                break;
                        }

                        // Created non-PnP with no underlying direct object and the bound flag set.
                        // FriendlyChannel mirrors the stored serial port, so it is null for
                        // bindings written without one.
                        device = Device.CreateNonPnp(ch, bound, null, true);
                        device.DirectPath = Globals.ServiceConfig.Bindings.ReadString(bound, "DirectPath", null);
                        device.SerialPort = Globals.ServiceConfig.Bindings.ReadString(bound, "SerialPort", null);
                        device.FriendlyChannel = device.SerialPort;
                    }

                    // Indexer assignment, so a duplicate ID in the binding list just overwrites
                    // the earlier entry.
                    result[bound] = device;
                }
            }

            return result;
        }

        /**
         * \brief Bind a device
         *
         * Ask the Companion Service to remember some specific information related to the specified device.
         *
         * Information that are stored are:
         * <ul>
         * <li>deviceId (from the DeviceObject)</li>
         * <li>Channel</li>
         * <li>DirectPath and/or SerialPort</li>
         * </ul>
         *
         * Notes that Mode and Profile (from the DeviceObject) are NOT stored.
         *
         * @param[in] device The device information to be stored
         * @param[out] errorMsg If the binding operation fails, retrieve the error message here
         * @return true if successful.
         **/
        public bool AddBinding(Device device, out string errorMsg)
        {
            // Creates the binding section named by DeviceId and writes the keys that
            // GetMissingBoundDeviceList reads back; the key names "Channel", "DirectPath" and
            // "SerialPort" must stay identical on both sides.
            Globals.ServiceConfig.Bindings.Create(device.DeviceId);
            Globals.ServiceConfig.Bindings.WriteString(device.DeviceId, "Channel", device.Channel);

            // Empty or null paths are not written, so on reload ReadString returns its null
            // default for them.
            if (!string.IsNullOrEmpty(device.DirectPath))
                Globals.ServiceConfig.Bindings.WriteString(device.DeviceId, "DirectPath", device.DirectPath);
            if (!string.IsNullOrEmpty(device.SerialPort))
                Globals.ServiceConfig.Bindings.WriteString(device.DeviceId, "SerialPort", device.SerialPort);

            // The Device object is flagged only after the configuration writes; this method always
            // reports success and leaves errorMsg null.
            device.SetBound();

            errorMsg = null;
            return true;
        }

        /**
         * \brief Remove a binding for a device
         *
         * @param device The device whose binding is to be removed
         * @param errorMsg If the binding removal fails, retrieve the error message here
         * @return true if sucessful
         **/
        public bool RemoveBinding(Device device, out string errorMsg)
        {
            // Erases the whole configuration section for this ID and clears the bound flag on the
            // passed object; it always returns true.
            Globals.ServiceConfig.Bindings.Erase(device.DeviceId);
            device.SetNotBound();
            errorMsg = null;
            return true;
        }

        /**
         * \brief Remove a binding
         *
         * @param deviceId Identify the device to be un-bound
         * @param errorMsg If the binding removal fails, retrieve the error message here
         * @return true if sucessful
         **/
        public bool RemoveBinding(string deviceId, out string errorMsg)
        {
            // Unlike the overload taking a Device, this only erases the configuration entry. No
            // in-memory Device is marked as unbound, so an existing object keeps its bound state
            // until it is rebuilt.
            Globals.ServiceConfig.Bindings.Erase(deviceId);
            errorMsg = null;
            return true;
        }

        /**
         * \brief List the BLE devices
         *
         * @return A dictionary k-v, where k=DeviceId and v=Device
         **/
        private Dictionary<string, Device> GetBleDeviceList()
        {
            // Builds one non-PnP Device per BLE device reported by BleDirect, keyed by an ID
            // computed from the "ble" prefix and the device address, so the address is the only
            // device-specific input to the ID.
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            List<VeldaNix.DrariLio.Direct.Ble.BleDirectDevice> devices = VeldaNix.DrariLio.Direct.Ble.BleDirect.EnumDevices();
            if (devices != null)
            {
                foreach (VeldaNix.DrariLio.Direct.Ble.BleDirectDevice d in devices)
                {
                    string deviceId = CompanionServiceUtils.ComputeId("ble", d.Address);
                    // Bound state comes from the configuration at enumeration time, and the
                    // enumerated BLE object is handed to the Device.
                    Device device = Device.CreateNonPnp(Device.EChannel.BLE, deviceId, d, IsDeviceBound(deviceId));
                    device.SetStatus(d.Status);
                    device.PhysAddress = d.Address.ToString();
                    // SetModeAndProfileFromProductId is called right after the vendor and product
                    // IDs are set, the same order used in both USB paths; keep that order when
                    // adding fields here.
                    device.SetVendorIdAndProductId(d.Descriptor.VendorId, d.Descriptor.ProductId);
                    device.SetModeAndProfileFromProductId();
                    device.PnpId = d.Descriptor.PnpId;
                    device.Version = d.Descriptor.Version;
                    device.SerialNumber = d.Descriptor.SerialNumber;
                    device.Name = d.Name;
                    device.FriendlyName = d.Descriptor.FriendlyName;
                    // Indexer assignment, so two entries giving the same ID collapse into one,
                    // with the last one kept.
                    result[device.DeviceId] = device;
                }
            }

            logger.debug("{0} BLE device(s) found", result.Count);
            return result;
        }

        /**
         * \brief Add a dummy device to the list of devices
         *
         * @param[in] device The device to be added
         * @return True if the device was properly added
         */
        internal bool AddDummyDevice(Device device)
        {
            // The UniqueId check only logs: a clash with another device's UniqueId produces a
            // warning, but the device is still added. Devices without a UniqueId skip the check
            // entirely.
            if (!string.IsNullOrEmpty(device.UniqueId))
            {
                logger.trace("Is device {0} really unique? (UniqueId={1})", device.DeviceId, device.UniqueId);

                foreach (KeyValuePair<string, Device> kp in deviceList)
                {
                    // The entry under the device's own ID is skipped; if such an entry exists, the
                    // Add below throws anyway.
                    if (kp.Key == device.DeviceId)
                        continue;

                    if (!string.IsNullOrEmpty(kp.Value.UniqueId))
                    {
                        logger.debug("Comparing with device {0} (UniqueId={1})", kp.Key, kp.Value.UniqueId);

                        if (device.UniqueId == kp.Value.UniqueId)
                            logger.warning("Found two devices with the same UniqueId");
                    }
                    else
                        logger.debug("Ignoring device {0} (no UniqueId)", kp.Key);
                }
            }

            // Dictionary.Add throws ArgumentException when DeviceId is already a key, so the
            // method either adds the device and returns true or throws; it never returns false.
            deviceList.Add(device.DeviceId, device);
            return true;
        }

        /**
         * \brief List the Network devices
         *
         * @return A dictionary k-v, where k=DeviceId and v=Device
         **/
        private Dictionary<string, Device> GetNetworkDeviceList()
        {
            // Builds one PnP Device per network device from NetworkDirect. The ID is computed from
            // the "network" prefix and the IP address only; the Ethernet address is just logged,
            // so the ID follows the IP address.
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            List<VeldaNix.DrariLio.Direct.Network.NetworkDirectDevice> devices = VeldaNix.DrariLio.Direct.Network.NetworkDirect.EnumDevices();
            if (devices != null)
            {
                foreach (VeldaNix.DrariLio.Direct.Network.NetworkDirectDevice networkDevice in devices)
                {
                    logger.debug("Found a (PNP) network device on {0}, MAC is {1}", networkDevice.Descriptor.IpAddress, networkDevice.Descriptor.EthernetAddress);

                    string deviceId = CompanionServiceUtils.ComputeId("network", networkDevice.Descriptor.IpAddress);
                    Device device = Device.CreatePnp(Device.EChannel.Network, deviceId, networkDevice);
                    // Found is looked up in the shared Globals.FoundDevices table under the same
                    // computed ID; among the channel enumerators, only this one sets Found.
                    device.Found = Globals.FoundDevices.Get(deviceId);

                    // The network descriptor supplies the remaining identity fields of the Device.
                    device.AssignDescriptor(networkDevice.Descriptor);

                    result[device.DeviceId] = device;
                }
            }

            logger.debug("{0} Network device(s) found", result.Count);
            return result;
        }

        /**
         * \brief Remove a (virtual) Pcsc device in deviceList
         *
         * @param[in] removeReaderName The name of the PC/SC reader to be removed
         **/
        internal void RemovePcscVirtual(string removeReaderName)
        {
            // Removes every PC/SC-only device that lists the given reader name among its
            // Pcsc.Names; for example, removing "R1" drops a device whose names are ["R0", "R1"].
            // Devices without Pcsc data, or that are not PcscOnlyDevice, are never touched.
            if (deviceList != null)
            {
                // IDs are collected first and removed after the loop, because removing entries
                // from a Dictionary while enumerating it throws InvalidOperationException.
                List<string> removeIds = new List<string>();

                foreach (KeyValuePair<string, Device> kp in deviceList)
                {
                    if (kp.Value.PcscOnlyDevice && kp.Value.Pcsc != null && kp.Value.Pcsc.Names != null)
                    {
                        bool found = false;

                        // The loop does not stop at the first hit; found just turns true once any
                        // name matches exactly, case-sensitively.
                        foreach (string readerName in kp.Value.Pcsc.Names)
                        {
                            if (readerName == removeReaderName)
                                found = true;
                        }

                        if (found)
                            removeIds.Add(kp.Value.DeviceId);
                    }
                }

                // Forget(List) drops each ID from deviceList and clears its cached entries;
                // directDeviceList is left as is.
                Forget(removeIds);
            }
        }

        /**
         * \brief Remove (virtual) Pcsc device in deviceList not present in presentReaderNames
         *
         * @param[in] presentReaderNames The list of PC/SC readers to be kept
         **/
        internal void RemoveMissingPcscVirtuals(List<string> presentReaderNames)
        {
            // Keeps a PC/SC-only device when at least one of its reader names is in
            // presentReaderNames and removes it otherwise. With presentReaderNames null, found
            // stays false for all of them, so every PC/SC-only device with reader names is
            // removed; an empty list has the same effect.
            if (deviceList != null)
            {
                List<string> removeIds = new List<string>();

                foreach (KeyValuePair<string, Device> kp in deviceList)
                {
                    if (kp.Value.PcscOnlyDevice && kp.Value.Pcsc != null && kp.Value.Pcsc.Names != null)
                    {
                        bool found = false;

                        if (presentReaderNames != null)
                        {
                            // Nested loops: a device is kept as soon as any one of its names
                            // equals any present name.
                            foreach (string readerName in presentReaderNames)
                            {
                                foreach (string pcscReaderName in kp.Value.Pcsc.Names)
                                {
                                    if (pcscReaderName == readerName)
                                        found = true;
                                }
                            }
                        }

                        if (!found)
                            removeIds.Add(kp.Value.DeviceId);
                    }
                }

                // Removal is deferred to this point for the same enumeration reason as in
                // RemovePcscVirtual.
                Forget(removeIds);
            }
        }

        /**
         * \brief List the Serial devices
         *
         * @return A dictionary k-v, where k=DeviceId and v=Device
         **/
        private Dictionary<string, Device> GetSerialDeviceList()
        {
            // Builds one PnP Device per serial device, keyed by an ID computed from the "serial"
            // prefix and the port name. The port name, not the device's serial number, is the
            // device-specific input to the ID.
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            List<VeldaNix.DrariLio.Direct.Serial.SerialDirectDevice> devices = VeldaNix.DrariLio.Direct.Serial.SerialDirect.EnumDevices();
            if (devices != null)
            {
                foreach (VeldaNix.DrariLio.Direct.Serial.SerialDirectDevice serialDevice in devices)
                {
                    logger.debug("Found a Serial device on {0}", serialDevice.PortName);

                    string deviceId = CompanionServiceUtils.ComputeId("serial", serialDevice.PortName);
                    Device device = Device.CreatePnp(Device.EChannel.Serial, deviceId, serialDevice);

                    // All remaining fields come from the serial descriptor through
                    // AssignDescriptor.
                    device.AssignDescriptor(serialDevice.Descriptor);

                    result[device.DeviceId] = device;
                }
            }

            logger.debug("{0} Serial device(s) found", result.Count);
            return result;
        }

        /**
         * \brief Get a hash of the list of known USB devices (Windows)
         *
         * This is useful to detec quickly if there is a change in the devices connected
         * @return A list of hashed u-id, one per USB device
         **/
        private List<string> GetUsbDeviceHashesWindows()
        {
            // Produces one string per USB device with vendor ID 0x1C34: the lower-cased location
            // path, "$", then the PnP device ID. GetDeviceListHash joins these strings, so a
            // device moved to another port or replaced changes the joined string and thus the
            // hash.
            logger.debug("Listing USB devices (Windows)");
            List<string> hashes = new List<string>();

            List<VeldaNix.LibCs.Windows.USB.DeviceInfo> devices = VeldaNix.LibCs.Windows.USB.EnumDevices();
            if (devices != null)
            {
                foreach (VeldaNix.LibCs.Windows.USB.DeviceInfo d in devices)
                {
                    // Same vendor filter as GetUsbDeviceListWindows, so only devices that
                    // enumeration would list affect the hash.
                    if (d.wVendorId == 0x1C34)
                        hashes.Add(string.Format("{0}${1}", d.FriendlyLocationPath.ToLower(), d.PnpDeviceId));
                }
            }

            return hashes;
        }

        /**
         * \brief Get a hash of the list of known USB devices (Unix)
         *
         * This is useful to detec quickly if there is a change in the devices connected
         * @return A list of hashed u-id, one per USB device
         **/
        private List<string> GetUsbDeviceHashesUnix()
        {
            // Unix counterpart using the LibUsbDotNet registry list; each matching device
            // contributes only its DevicePath, with no lower-casing and no PnP ID.
            logger.debug("Listing USB devices (Unix)");
            List<string> hashes = new List<string>();

            LibUsbDotNet.Main.UsbRegDeviceList _usbDevices = LibUsbDotNet.UsbDevice.AllDevices;
            foreach (LibUsbDotNet.Main.UsbRegistry usb in _usbDevices)
            {
                if (usb.Vid == 0x1C34)
                {
                    hashes.Add(usb.DevicePath);
                }
            }

            return hashes;
        }

        /**
         * \brief List the USB devices (Unix)
         *
         * @return A dictionary k-v, where k=DeviceId and v=Device
         **/
        private Dictionary<string, Device> GetUsbDeviceListUnix()
        {
            // Builds USB Devices on non-Windows systems from the LibUsbDotNet device registry,
            // keeping only vendor ID 0x1C34. Each device is opened to read its strings and the
            // interface classes of its first configuration, then closed again before the next one.
            // A device that fails to open is still listed, with only its ID and whatever the later
            // lines set.
            logger.debug("Enumerating devices (Unix)...");
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            VeldaNix.DrariLio.Direct.Usb.UsbDirect.EnumDevices();
            LibUsbDotNet.Main.UsbRegDeviceList _usbDevices = LibUsbDotNet.UsbDevice.AllDevices;
            foreach (LibUsbDotNet.Main.UsbRegistry usb in _usbDevices)
            {
                if (usb.Vid == 0x1C34)
                {
                    Device device;
                    // The ID is computed from the registry DevicePath, the same value
                    // GetUsbDeviceHashesUnix uses for the hash.
                    string deviceId = CompanionServiceUtils.ComputeId("usb", usb.DevicePath);
                    // An existing entry is reused when two registry items give the same ID, so
                    // their information merges into one Device.
                    if (result.ContainsKey(deviceId))
                        device = result[deviceId];
                    else
                        device = Device.CreatePnp(Device.EChannel.USB, deviceId);

                    LibUsbDotNet.UsbDevice pUsbDevice;

                    // Everything in this branch depends on the open handle; on failure the device
                    // keeps its defaults and is still added below.
                    if (usb.Open(out pUsbDevice))
                    {
                        device.SetStatusOk();

                        device.SetVendorIdAndProductId(usb.Vid, usb.Pid);
                        device.SetModeAndProfileFromProductId();

                        // Rev is formatted as a decimal number padded to at least three digits and
                        // split before its last two digits. For example, Rev 123 gives "123" then
                        // "1.23", Rev 5 gives "005" then "0.05", and Rev 1234 gives "12.34".
                        string str_tmp = usb.Rev.ToString("000");
                        device.Version = str_tmp.Substring(0, str_tmp.Length - 2) + "." + str_tmp.Substring(str_tmp.Length - 2, 2);
                        // PnpId concatenates "02", the 4-digit hex vendor and product IDs, and the
                        // 4-digit decimal Rev. For example, Vid 0x1234, Pid 0x00AB and Rev 123
                        // give "02123400AB0123".
                        device.PnpId = "02" + usb.Vid.ToString("X4") + usb.Pid.ToString("X4") + usb.Rev.ToString("0000");

                        device.SerialNumber = pUsbDevice.Info.SerialString;
                        device.Name = usb.Name;
                        // The manufacturer and product strings are joined with one space; C#
                        // string concatenation treats a null part as empty, so a string is
                        // produced even then.
                        device.FriendlyName = pUsbDevice.Info.ManufacturerString + " " + pUsbDevice.Info.ProductString;

                        // Only the first configuration is inspected; a device with no
                        // configuration keeps the mode set from its product ID.
                        if (pUsbDevice.Configs.Count > 0)
                        {
                            logger.debug(string.Format("The device has {0} interfaces(s)", pUsbDevice.Configs[0].InterfaceInfoList.Count));
                            for (int i = 0; i < pUsbDevice.Configs[0].InterfaceInfoList.Count; i++)
                            {
                                LibUsbDotNet.Descriptors.UsbInterfaceDescriptor ifDesc = pUsbDevice.Configs[0].InterfaceInfoList[i].Descriptor;
                                // The class value is reduced to a byte and matched below. Each
                                // case ends with continue, which moves on to the next interface,
                                // so SetMode is called once per matching interface in list order.
                                byte CLASS = ((byte)ifDesc.Class.GetHashCode());
                                logger.debug("USB CLass = 0x" + CLASS.ToString("X02"));
                                switch (CLASS)
                                {
                                    // Mass Storage
                                    case 0x01:
                                        // Classes 0x01, 0xFF and 0x00 leave the mode unchanged;
                                        // 0x00 only logs the raw class value.
                                        continue;

                                    // Generic/Vendor
                                    case 0xFF:
                                        continue;

                                    // Communication Device Class (CDC)
                                    case 0x00:
                                        logger.debug("USB CLass descritor = 0x" + ifDesc.Class.ToString("X02"));
                                        continue;

                                    // Prox
                                    case 0x02:
                                        device.SetMode(Device.EMode.SpringProx);
                                        continue;

                                    // RFID Scanner
                                    case 0x03:
                                        device.SetMode(Device.EMode.RfidScanner);
                                        continue;

                                    // Smart Card
                                    case 0x0B:
                                        // Classes 0x02, 0x03 and 0x0B each override the mode
                                        // derived from the product ID. Values matching no case
                                        // fall out of the switch and are ignored as well.
                                        device.SetMode(Device.EMode.PCSC);
                                        continue;
                                }
                            }
                        }
                        else
                            logger.debug("usbDevice.Configs is empty");
                    }
                    else
                    {
                        logger.warning("Failed to get a direct access to the device");
                    }


                    // IndexOf gives the position of this entry in the LibUsbDotNet list and is
                    // used only for this log line.
                    logger.debug(string.Format("Device {0}, VID = {1}, PID = {2}", _usbDevices.IndexOf(usb), usb.Vid.ToString("X4"), usb.Pid.ToString("X4")));

                    if (!string.IsNullOrEmpty(device.Profile))
                    {
                        logger.debug("Service={0}", device.Profile);
                    }

                    // Only a "direct" profile gets a DirectPath, taken from the registry
                    // SymbolicName. CreateUnderlyingDirectDevice needs that path for a USB
                    // controller, and this path never sets PcscPnpId, so other profiles end up
                    // with a DummyDirectDevice on this system.
                    if (device.Profile == "direct")
                    {
                        device.DirectPath = usb.SymbolicName;
                    }
                    else
                    {
                        logger.warning("On Linux Only USB direct and PC/SC are supported for the moment");
                    }

                    result[deviceId] = device;

                    // The handle is closed once the Device is stored, so nothing from this method
                    // stays open; the controller is opened separately in UpdateList.
                    if ((pUsbDevice != null))
                        pUsbDevice.Close();
                }
            }

            logger.debug("{0} USB device(s) found", result.Count);
            return result;
        }

        /**
         * \brief Guess the reader names associated with a DeviceId
         *
         * @param[in] deviceId The device's ID
         * @param[in] pcscDevices A dictionary of the DeviceId (USB and PC/SC) and all its known reader names
         * @return An array containing all PC/SC reader names associated with the device
         **/
        private string[] GetPcscReaderNamesForDevice(string deviceId, Dictionary<string, string> pcscDevices)
        {
            // Reader names for one instance ID are stored joined by '|'; for example, "R A|R B"
            // yields ["R A", "R B"]. An unknown ID returns an empty array, while a stored empty
            // string yields one empty name, not an empty array.
            if (pcscDevices.ContainsKey(deviceId))
                return pcscDevices[deviceId].Split('|');
            else
                return new string[] { };
        }

        /**
         * \brief List the USB devices (Windows)
         *
         * @return A dictionary k-v, where k=DeviceId and v=Device
         **/
        private Dictionary<string, Device> GetUsbDeviceListWindows()
        {
            // Builds USB Devices on Windows in two passes. It first gathers the WinUSB paths, the
            // HID and serial device lists, and the PC/SC reader names, then walks the USB device
            // table for vendor 0x1C34. Interfaces of a composite device are folded into their
            // parent's Device, and each interface's driver service decides which path or handle it
            // contributes: DirectPath, HidInstance, SerialPort or PC/SC reader names.
            logger.debug("Enumerating devices (Windows)...");
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            // ---------------------------------------------------------------------------
            //  First, build lists of all USB devices
            // ---------------------------------------------------------------------------

            logger.debug("Looking for WinUsb devices...");
            List<string> winUsbPaths = VeldaNix.DrariLio.Direct.Usb.UsbDirect.EnumDevices();


            logger.debug("Looking for HID devices...");
            List<VeldaNix.LibCs.Windows.WMI.DeviceInfo> HID_Devices = VeldaNix.LibCs.Windows.HID.EnumDevices();

            logger.debug("Looking for CDC devices...");
            List<VeldaNix.LibCs.Windows.WMI.DeviceInfo> CDC_Devices = VeldaNix.LibCs.Windows.SERIAL.EnumDevices();

            logger.debug("Looking for PC/SC readers...");
            // Maps a device instance ID to '|'-joined reader names; it is queried later through
            // GetPcscReaderNamesForDevice with usb.DeviceId.
            Dictionary<string, string> readerNamesByInstanceId = VeldaNix.PCSC.SCARD.ListReadersByInstanceId(null);

            // ---------------------------------------------------------------------------
            //  Second, list all USB interfaces to identify devices
            // ---------------------------------------------------------------------------

            logger.debug("Reading the table of USB devices...");
            // The table is walked twice: the first loop only logs the matching entries, and the
            // second builds the Devices.
            List<VeldaNix.LibCs.Windows.USB.DeviceInfo> USB_Devices = VeldaNix.LibCs.Windows.USB.EnumDevices();
            foreach (VeldaNix.LibCs.Windows.USB.DeviceInfo usb in USB_Devices)
            {
                // If not USBxxxx, ignore
                if (usb.wVendorId != 0x1C34)
                    continue;
                logger.debug("\t{0:X04}:{1:X04} {2} {3} {4}", usb.wVendorId, usb.wProductId, usb.HardwareId, usb.PnpDeviceId, usb.ParentPnpDeviceId);
            }

            foreach (VeldaNix.LibCs.Windows.USB.DeviceInfo usb in USB_Devices)
            {

                // If not USBxxxx, ignore
                if (usb.wVendorId != 0x1C34)
                    continue;

                // Get the DeviceId
                Device device;
                string deviceId;
                // A child interface uses its parent's PnP ID as the ID input, so all interfaces of
                // one composite device share a DeviceId and merge into one Device. A device
                // without a parent uses its own PnP ID.
                if (!string.IsNullOrEmpty(usb.ParentPnpDeviceId))
                {
                    logger.debug("Processing {0} (child of {1})", usb.PnpDeviceId, usb.ParentPnpDeviceId);
                    deviceId = CompanionServiceUtils.ComputeId("usb", usb.ParentPnpDeviceId);
                }
                else
                {
                    logger.debug("Processing {0}", usb.PnpDeviceId);
                    deviceId = CompanionServiceUtils.ComputeId("usb", usb.PnpDeviceId);
                }
                logger.debug("DeviceId set to {0}", deviceId);

                // Create a Device object or retrieve existing one
                if (result.ContainsKey(deviceId))
                    device = result[deviceId];
                else
                    device = Device.CreatePnp(Device.EChannel.USB, deviceId);

                // Identity fields are taken only from the parent, or from a device with no parent,
                // whether it comes before or after its children in the table.
                if (string.IsNullOrEmpty(usb.ParentPnpDeviceId))
                {
                    // Information about actual resources (composite parent)
                    device.SetStatus(usb.Status);
                    // VendorId and ProductId arrive as hex strings and are parsed to integers
                    // here, while PnpId below concatenates the raw strings; for example, "1234",
                    // "00AB" and version "0123" would give "02123400AB0123".
                    device.SetVendorIdAndProductId(VeldaNix.LibCs.BinConvert.ParseHexInt32(usb.VendorId), VeldaNix.LibCs.BinConvert.ParseHexInt32(usb.ProductId));
                    device.SetModeAndProfileFromProductId();
                    device.PnpId = "02" + usb.VendorId + usb.ProductId + usb.VersionId;
                    device.Version = usb.Version;
                    // A serial-number string containing '&' is not copied, so SerialNumber keeps
                    // whatever value it already had.
                    if (!usb.SerialNumber.Contains("&"))
                        device.SerialNumber = usb.SerialNumber;
                    device.Name = usb.Name;
                    device.FriendlyName = usb.FriendlyName;
                }

                // What kind of driver is controling this device?
                switch (usb.Service.ToLower())
                {
                    // Direct or non-acknowledged legacy device

                    case "winusb":
                        // The WinUSB interface path is rebuilt from the PnP device ID and compared
                        // case-insensitively with the enumerated WinUSB paths.
                        logger.debug("\tThis is a direct device");

                        // assign the matching WinUSB path
                        string FilePath = usb.PnpDeviceId;
                        FilePath = FilePath.ToLower();
                        FilePath = FilePath.Replace('\\', '#');
                        FilePath = "\\\\?\\" + FilePath;
                        FilePath += "#{c3b50bd1-8d68-4196-8fcc-04b8a3b4837e}";
                        foreach (string winUsbPath in winUsbPaths)
                        {
                            if (winUsbPath.ToLower().Equals(FilePath))
                            {
                                device.DirectPath = winUsbPath;
                                break;
                            }
                        }

                        break;

                    // HID-enabled device

                    case "hidusb":
                        logger.debug("\tThis is an HID device");
                        // The HID instance is found by replacing every "USB" in the hardware ID
                        // with "HID" (for example, "USB\VID_X&PID_Y" becomes "HID\VID_X&PID_Y")
                        // and taking the first HID device with exactly that hardware ID.
                        device.HidPnpId = usb.PnpDeviceId;

                        //assign the matching HID instance
                        string target_hardware_id = usb.HardwareId.Replace("USB", "HID");
                        for (int i_id = 0; i_id < HID_Devices.Count; i_id++)
                        {
                            VeldaNix.LibCs.Windows.WMI.DeviceInfo hid_device = HID_Devices[i_id];
                            if (hid_device.HardwareId == target_hardware_id)
                            {
                                device.HidInstance = hid_device.GetHidInstanceId();
                                // The matched entry is removed from HID_Devices, so a second
                                // interface with the same hardware ID gets the next HID device,
                                // not the same one. Removing just before break keeps the index
                                // loop valid.
                                HID_Devices.RemoveAt(i_id);
                                break;
                            }
                        }
                        break;

                    // CDC-ACM compliant device

                    case "usbser":
                        logger.debug("\tThis is a CDC device");
                        device.CdcPnpId = usb.PnpDeviceId;
                        // Any CDC interface sets the Comm profile. SerialPort and FriendlyChannel
                        // come from the serial device that shares the same PnP ID, and they stay
                        // unset when none matches.
                        device.SetProfile(Device.EProfile.Comm);

                        //assign the matching Serial port
                        foreach (VeldaNix.LibCs.Windows.WMI.DeviceInfo cdc_device in CDC_Devices)
                        {
                            if (cdc_device.PnpDeviceId == usb.PnpDeviceId)
                            {
                                device.SerialPort = cdc_device.DeviceId;
                                device.FriendlyChannel = device.SerialPort;
                                break;
                            }
                        }

                        break;

                    //other cases - try to rely on registry
                    default:
                        logger.debug("\tService is {0}, type is {1}", usb.Service.ToLower(), usb.Mode);

                        //PC/SC driver is present
                        if (usb.Mode == "PC/SC")
                        {
                            // Mode "PC/SC" marks a smart-card interface. Its PnP ID and the PCSC
                            // mode are recorded even when no reader names are found; other
                            // services are only logged.
                            device.PcscPnpId = usb.PnpDeviceId;
                            device.SetMode(Device.EMode.PCSC);

                            // Reader names are resolved only once per Device: if an earlier
                            // interface of the same composite device already filled Pcsc, this one
                            // keeps it.
                            if (device.Pcsc != null)
                                break;
                            device.Pcsc = new Device.PcscInfo();

                            // The lookup key is usb.DeviceId, not the PnP device ID used elsewhere
                            // in this loop.
                            string[] names = GetPcscReaderNamesForDevice(usb.DeviceId, readerNamesByInstanceId);
                            if (names != null && names.Length > 0)
                            {
                                logger.debug("Found {0} PC/SC reader name(s) for device {1}", names.Length, usb.DeviceId);
                                device.Pcsc.SetReaders(names);
                            } else
                            {
                                logger.debug("No PC/SC reader names associated to device {0}", usb.DeviceId);
                                // Pcsc is reset to null when no names are found, so a later PC/SC
                                // interface of the same device can still try, and
                                // CreateUnderlyingDirectDevice sees no PC/SC data.
                                device.Pcsc = null;
                            }
                        }
                        break;
                }

                // Stored on every pass; for a reused Device this rewrites the same reference.
                result[deviceId] = device;
            }

            logger.debug("{0} USB device(s) found", result.Count);
            return result;
        }

        /**
         * \brief List the USB devices
         *
         * @return A dictionary k-v, where k=DeviceId and v=Device
         **/
        private Dictionary<string, Device> GetUsbDeviceList()
        {
            // Chooses the enumerator by runtime OS; any system not reported as Windows takes the
            // LibUsbDotNet path.
            if (VeldaNix.LibCs.SystemInfo.GetRuntimeSystem() == VeldaNix.LibCs.SystemInfo.RuntimeSystem.Windows)
            {
                return GetUsbDeviceListWindows();
            }
            else
            {
                return GetUsbDeviceListUnix();
            }
        }

        /**
         * \brief List the Virtual devices
         *
         * @return A dictionary k-v, where k=DeviceId and v=Device
         **/
        private Dictionary<string, Device> GetVirtualDeviceList()
        {
            // Builds one Device per path that VirtualDirect reports. PnP virtual devices are
            // created as PnP, and others as non-PnP with their bound flag taken from the
            // configuration.
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            List<string> paths = VeldaNix.DrariLio.Direct.Virtual.VirtualDirect.EnumDevices();
            if (paths != null)
            {
                foreach (string path in paths)
                {
                    VeldaNix.DrariLio.Direct.Virtual.VirtualDirectDevice virtualDevice = VeldaNix.DrariLio.Direct.Virtual.VirtualDirect.GetDevice(path);

                    // A path whose device cannot be obtained, or whose descriptor cannot be read,
                    // is logged and left out, so it is not listed at all.
                    if (virtualDevice != null)
                    {
                        // The ID is computed from the "virtual" prefix and the path, which is the
                        // only device-specific input.
                        string deviceId = CompanionServiceUtils.ComputeId("virtual", path);
                        Device device;

                        if (virtualDevice.IsPnp)
                            device = Device.CreatePnp(Device.EChannel.Virtual, deviceId, virtualDevice);
                        else
                            device = Device.CreateNonPnp(Device.EChannel.Virtual, deviceId, virtualDevice, IsDeviceBound(deviceId));

                        if (virtualDevice.ReadDescriptor())
                        {
                            device.AssignDescriptor(virtualDevice.Descriptor);
                            // DirectPath keeps the path so that CreateUnderlyingDirectDevice can
                            // call VirtualDirect.GetDevice with it when a controller is needed.
                            device.DirectPath = path;
                            result[device.DeviceId] = device;
                        }
                        else
                            logger.error("Failed to read the descriptor of Virtual device {0}", path);
                    }
                    else
                        logger.error("Failed to instanciate Virtual device {0}", path);
                }
            }

            logger.debug("{0} Virtual device(s) found", result.Count);
            return result;
        }

        /**
         * \brief Remove device from cache from the specified list of DeviceId
         *
         * @param[in] DeviceIds The list of deviceIDs
         **/
        private void Forget(List<string> DeviceIds)
        {
            // For each ID, removes the Device from deviceList when present, then clears its cache
            // through Forget(string). No lock is taken here, and directDeviceList is not touched.
            foreach (string DeviceId in DeviceIds)
            {
                logger.trace("Removing device {0}", DeviceId);
                if (deviceList.ContainsKey(DeviceId))
                    deviceList.Remove(DeviceId);
                Forget(DeviceId);
            }
        }

        /**
         * \brief Remove device from cache from the specified DeviceId
         *
         * @param[in] DeviceId The deviceID
         **/
        private void Forget(string DeviceId)
        {
            // The trailing slash matches the "DeviceId/Entry" key format of Store and Fetch, and
            // it keeps "dev1/" from matching keys belonging to "dev10".
            string prefix = string.Format("{0}/", DeviceId);

            // Clear raw entries for that device
            List<string> removeThem = new List<string>();
            removeThem.Clear();
            // Matching keys are collected before removal because a Dictionary cannot be modified
            // while its Keys are enumerated; the same list is then reused for the string cache.
            foreach (string key in cacheRawEntries.Keys)
            {
                if (key.StartsWith(prefix))
                    removeThem.Add(key);
            }
            foreach (string k in removeThem)
                cacheRawEntries.Remove(k);

            // Clear string entries for that device
            removeThem.Clear();
            foreach (string key in cacheStringEntries.Keys)
            {
                if (key.StartsWith(prefix))
                    removeThem.Add(key);
            }
            foreach (string k in removeThem)
                cacheStringEntries.Remove(k);
        }

        /**
         * \brief Store data into cache for a specified device, with a raw value
         *
         * @param[in] DeviceId The deviceID
         * @param[in] Entry The data entry to be stored into cache
         * @param[in] Value The value of the entry
         **/
        private void Store(string DeviceId, string Entry, byte[] Value)
        {
            // Raw and string values live in separate dictionaries, so the same entry name can be
            // cached once in each without collision; a later Store with the same key overwrites.
            string key = string.Format("{0}/{1}", DeviceId, Entry);
            logger.debug("Cache <- {0}={1}", key, BinConvert.ToHex(Value));
            cacheRawEntries[key] = Value;
        }

        /**
         * \brief Store data into cache for a specified device, with a string value
         *
         * @param[in] DeviceId The deviceID
         * @param[in] Entry The data entry to be stored into cache
         * @param[in] Value The value of the entry
         **/
        private void Store(string DeviceId, string Entry, string Value)
        {
            // Null values are accepted and stored; a following Fetch then reports a hit whose
            // value is null.
            string key = string.Format("{0}/{1}", DeviceId, Entry);
            logger.debug("Cache <- {0}={1}", key, Value);
            cacheStringEntries[key] = Value;
        }


        /**
         * \brief Retrieve a raw value from the cache
         *
         * @param[in] DeviceId The deviceID
         * @param[in] Entry The data entry to fetch from cache
         * @param[out] Value The retrieved value
         * @return True if the value was available
         **/
        private bool Fetch(string DeviceId, string Entry, out byte[] Value)
        {
            // On a miss, Value is set to null. Since ExploreUnderlyingDevice passes Device fields
            // as the out argument, a miss clears that field before it is read again.
            string key = string.Format("{0}/{1}", DeviceId, Entry);
            if (!cacheRawEntries.ContainsKey(key))
            {
                Value = null;
                return false;
            }
            Value = cacheRawEntries[key];
            logger.debug("Cache -> {0}={1}", key, BinConvert.ToHex(Value));
            return true;
        }

        /**
         * \brief Retrieve a string value from the cache
         *
         * @param[in] DeviceId The deviceID
         * @param[in] Entry The data entry to fetch from cache
         * @param[out] Value The retrieved value
         * @return True if the value was available
         **/
        private bool Fetch(string DeviceId, string Entry, out string Value)
        {
            // Same as the raw overload: a cached null counts as present and returns true.
            string key = string.Format("{0}/{1}", DeviceId, Entry);
            if (!cacheStringEntries.ContainsKey(key))
            {
                Value = null;
                return false;
            }
            Value = cacheStringEntries[key];
            logger.debug("Cache -> {0}={1}", key, Value);
            return true;
        }

        /// <summary>
        /// Guards the swap of deviceList and directDeviceList and the readers that walk them; slow
        /// work such as opening devices is done outside it.
        /// </summary>
        private Object listsLocker = new Object();
        /// <summary>
        /// The current Devices by DeviceId; replaced wholesale at the end of UpdateList and set to
        /// null by Cleanup.
        /// </summary>
        private Dictionary<string, Device> deviceList = new Dictionary<string, Device>();

        /// <summary>
        /// Controllers by DeviceId, kept across UpdateList calls so that an open controller is
        /// reused for a device that stays connected.
        /// </summary>
        private Dictionary<string, VeldaNix.DrariLio.Direct.DirectDevice> directDeviceList = new Dictionary<string, VeldaNix.DrariLio.Direct.DirectDevice>();

        /// <summary>
        /// Per-device cache with keys of the form "DeviceId/Entry"; it is held in memory only and
        /// cleared per device by Forget.
        /// </summary>
        private Dictionary<string, byte[]> cacheRawEntries = new Dictionary<string, byte[]>();
        private Dictionary<string, string> cacheStringEntries = new Dictionary<string, string>();

        /**
         * \brief \constructor
         **/
        public DeviceListObject()
        {
            // Field initializers run before this body, so UpdateList starts with empty lists;
            // construction therefore enumerates and opens devices synchronously.
            logger = new Logger(this, (instance++).ToString());
            UpdateList();
        }

        /**
         * \brief \destructor
         **/
        ~DeviceListObject()
        {
            // The finalizer runs Cleanup as well. Cleanup does nothing with lists that are already
            // null, so an earlier explicit call is not repeated.
            Cleanup();
        }

        /**
         * \brief Close all leftovers
         **/
        public void Cleanup()
        {
            // Both lists are copied and set to null under the lock, then controllers are closed
            // outside it, so a slow Close does not hold listsLocker. Afterwards, Get and the
            // GetFrom lookups return null.
            Dictionary<string, VeldaNix.DrariLio.Direct.DirectDevice> directDeviceListCopy = null;
            Dictionary<string, Device> deviceListCopy = null;

            lock (listsLocker)
            {
                if (directDeviceList != null)
                    directDeviceListCopy = new Dictionary<string, VeldaNix.DrariLio.Direct.DirectDevice>(directDeviceList);
                directDeviceList = null;

                if (deviceList != null)
                    deviceListCopy = new Dictionary<string, Device>(deviceList);
                deviceList = null;
            }

            if (directDeviceListCopy != null)
            {
                logger.debug("Cleanup list of Direct devices...");
                foreach (KeyValuePair<string, VeldaNix.DrariLio.Direct.DirectDevice> kp in directDeviceListCopy)
                {
                    // Each Close and Dispose is wrapped so that one failing controller does not
                    // stop the others; errors are dropped.
                    if (kp.Value != null)
                    {
                        try
                        {
                            logger.debug("Cleanup Direct device {0}", kp.Value);
                            kp.Value.Close();
                            kp.Value.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                directDeviceListCopy.Clear();
            }

            if (deviceListCopy != null)
            {
                logger.debug("Cleanup list of devices...");
                // UpdateList stores device.Direct in directDeviceList, so the same controller is
                // usually reached a second time here and closed and disposed again; the empty
                // catch absorbs any error from that.
                foreach (KeyValuePair<string, Device> kp in deviceListCopy)
                {
                    Device device = kp.Value;

                    if (device.Direct != null)
                    {
                        try
                        {
                            logger.debug("Cleanup device {0}", device.DeviceId);
                            device.Direct.Close();
                            device.Direct.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                deviceListCopy.Clear();
            }
        }

        /**
         * \brief Get a device from its UniqueId
         *
         * @param[in] UniqueId The UniqueId (typically, the serial number) of device to search for
         * @return a valid Device object or null if the device could not be found
         * @see GetFromPcscReader
         **/
        public Device GetFromUniqueId(string UniqueId)
        {
            // Returns the first Device, in dictionary enumeration order, whose non-empty UniqueId
            // equals the argument exactly; a null or empty argument never matches.
            lock (listsLocker)
            {
                if (deviceList != null)
                {
                    foreach (KeyValuePair<string, Device> kp in deviceList)
                    {
                        if (string.IsNullOrEmpty(kp.Value.UniqueId))
                            continue;
                        if (kp.Value.UniqueId == UniqueId)
                            return kp.Value;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Same search as GetFromUniqueId, but on SerialNumber; devices with no serial number are
        /// skipped, so a null or empty argument returns null.
        /// </summary>
        public Device GetFromSerialNumber(string SerialNumber)
        {
            lock (listsLocker)
            {
                if (deviceList != null)
                {
                    foreach (KeyValuePair<string, Device> kp in deviceList)
                    {
                        if (string.IsNullOrEmpty(kp.Value.SerialNumber))
                            continue;
                        if (kp.Value.SerialNumber == SerialNumber)
                            return kp.Value;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the first Device having a PC/SC reader name equal to ReaderName; names are
        /// compared case-sensitively, and devices without Pcsc data are skipped.
        /// </summary>
        public Device GetFromPcscReader(string ReaderName)
        {
            lock (listsLocker)
            {
                if (deviceList != null)
                {
                    foreach (KeyValuePair<string, Device> kp in deviceList)
                    {
                        if (kp.Value.Pcsc == null || kp.Value.Pcsc.Names == null)
                            continue;
                        foreach (string name in kp.Value.Pcsc.Names)
                        {
                            if (name == ReaderName)
                                return kp.Value;
                        }
                    }
                }
                return null;
            }
        }

        /**
         * \brief Get a device from its ID
         *
         * @param[in] Id The device's ID: full ID or one of its two aliases ("first", "last")
         *
         * @return a valid Device object or null if the device could not be found
         **/
        public Device Get(string Id)
        {
            // Get a consistent copy of the list
            lock (listsLocker)
            {

                // If there is no list yet, stop here
                if (deviceList == null)
                {
                    // deviceList is null only after Cleanup. Id itself must not be null, since
                    // Id.Equals is called on it below.
                    logger.trace("No devices");
                    return null;
                }

                // Special ID "first": give the first available device
                if (Id.Equals("first"))
                {
                    // Takes the first key in enumeration order; without the break the loop would
                    // run to the end, and "first" would resolve like "last".
                    foreach (KeyValuePair<string, Device> kp in deviceList)
                    {
                        Id = kp.Key;
                        break; // Very! important!
                    }
                }

                // Special ID "last": give the last available device
                else if (Id.Equals("last"))
                {
                    // Walks all keys so that Id ends as the last one. With an empty list, Id keeps
                    // the literal alias, and the lookup below returns null unless a device
                    // actually has that ID.
                    foreach (KeyValuePair<string, Device> kp in deviceList)
                    {
                        Id = kp.Key;
                    }
                }

                // If the device is not known, stop here
                if (!deviceList.ContainsKey(Id))
                {
                    logger.trace("No device with ID={0}", Id);
                    return null;
                }

                return deviceList[Id];
            }
        }

        /**
         * \brief Get an array of all known Device IDs
         *
         * @return the list of all known devices
         **/
        public string[] GetIds()
        {
            // ToArray copies the keys, so the caller's array does not change when the list is
            // later replaced; this reads deviceList without taking listsLocker.
            return deviceList.Keys.ToArray();
        }

        /**
         * \brief Get a hash of the list of known Devices
         *
         * This is useful to detec quickly if there is a change in the devices connected
         *
         * @return A hash of the devices currently recognized on this host
         **/
        public string GetDeviceListHash()
        {
            // Builds a fingerprint of what is connected without creating Devices or opening
            // anything: one string per device from each enabled channel, joined with '|' and
            // passed to ComputeId. For example, a USB entry "loc$id" and a BLE entry "ble$A" give
            // "loc$id|ble$A". Entries follow channel order, then enumeration order, so the same
            // devices listed in a different order give a different string.
            logger.debug("Enumerating the devices");

            string strList;
            List<string> list = new List<string>();

            // Add USB hashes
            if (Globals.ServiceConfig.Settings.UsbEnabled)
            {
                if (VeldaNix.LibCs.SystemInfo.GetRuntimeSystem() == VeldaNix.LibCs.SystemInfo.RuntimeSystem.Windows)
                {
                    list.AddRange(GetUsbDeviceHashesWindows());
                }
                else
                {
                    list.AddRange(GetUsbDeviceHashesUnix());
                }
            }

            // Add BLE hashes
            if (Globals.ServiceConfig.Settings.BleEnabled)
            {
                logger.debug("Listing BLE devices (Windows)");
                List<VeldaNix.DrariLio.Direct.Ble.BleDirectDevice> devices = VeldaNix.DrariLio.Direct.Ble.BleDirect.EnumDevices();
                if (devices != null)
                {
                    foreach (VeldaNix.DrariLio.Direct.Ble.BleDirectDevice d in devices)
                    {
                        // BLE entries are "ble$" followed by the device address.
                        list.Add(string.Format("ble${0}", d.Address));
                    }
                }
            }

            // Add Network hashes
            if (Globals.ServiceConfig.Settings.NetworkEnabled)
            {
                logger.debug("Listing Network devices");
                List<VeldaNix.DrariLio.Direct.Network.NetworkDirectDevice> devices = VeldaNix.DrariLio.Direct.Network.NetworkDirect.EnumDevices();
                if (devices != null)
                {
                    foreach (VeldaNix.DrariLio.Direct.Network.NetworkDirectDevice d in devices)
                    {
                        // Devices lacking a descriptor or a raw Ethernet address leave no entry,
                        // so they do not affect the hash.
                        if (d.Descriptor == null || d.Descriptor.EthernetAddressRaw == null)
                        {
                            logger.debug("Ignoring Network device without a Descriptor");
                            continue;
                        }
                        // The entry combines the IP and Ethernet addresses, so a change in either
                        // one changes the hash.
                        list.Add(string.Format("network@{0}${1}", d.Descriptor.IpAddress, d.Descriptor.EthernetAddress));
                    }
                }
            }

            // Add Serial hashes
            if (Globals.ServiceConfig.Settings.SerialEnabled)
            {
                logger.debug("Listing Serial devices");
                List<VeldaNix.DrariLio.Direct.Serial.SerialDirectDevice> devices = VeldaNix.DrariLio.Direct.Serial.SerialDirect.EnumDevices();
                if (devices != null)
                {
                    foreach (VeldaNix.DrariLio.Direct.Serial.SerialDirectDevice d in devices)
                    {
                        // Serial devices without a descriptor serial number are skipped; the
                        // others contribute their port name and serial number.
                        if (d.Descriptor == null || d.Descriptor.SerialNumber == null)
                        {
                            logger.debug("Ignoring Serial device without a Descriptor");
                            continue;
                        }
                        list.Add(string.Format("serial@{0}${1}", d.PortName, d.Descriptor.SerialNumber));
                    }
                }
            }

            // Add Virtual hashes
            if (Globals.ServiceConfig.Settings.VirtualEnabled)
            {
                logger.debug("Listing Virtual devices");
                List<string> devices = VeldaNix.DrariLio.Direct.Virtual.VirtualDirect.EnumDevices();
                if (devices != null)
                {
                    foreach (string d in devices)
                    {
                        // Virtual entries are the raw paths, with no prefix.
                        list.Add(d);
                    }
                }
            }

            strList = string.Join("|", list);
            logger.debug("Available devices: {0}", strList);
            // The single-argument ComputeId turns the joined string into the value returned as the
            // list hash.
            return CompanionServiceUtils.ComputeId(strList);
        }

        /// <summary>
        /// Callback registered on each opened controller by OpenUnderlyingDevice. It first closes
        /// the controller, outside the lock and ignoring errors, then finds its DeviceId by
        /// reference equality in directDeviceList and removes the device from both lists and from
        /// the cache.
        /// </summary>
        private void OnDeviceLost(VeldaNix.DrariLio.Direct.DirectDevice directDevice)
        {
            string deviceId = null;

            logger.trace("Processing device lost event");
            try
            {
                directDevice.Close();
            }
            catch
            {
            }

            lock (listsLocker)
            {
                // Matching is by object reference, so a controller that has already been replaced
                // in directDeviceList is not found and only triggers the warning below.
                foreach (KeyValuePair<string, VeldaNix.DrariLio.Direct.DirectDevice> kp in directDeviceList)
                {
                    if (kp.Value == directDevice)
                    {
                        deviceId = kp.Key;
                        break;
                    }
                }

                if (deviceId != null)
                {
                    logger.info("{0}: Device lost", deviceId);

                    try
                    {
                        directDeviceList.Remove(deviceId);
                    }
                    catch
                    {
                    }

                    try
                    {
                        deviceList.Remove(deviceId);
                    }
                    catch
                    {
                    }

                    // Forget(string) clears the cached descriptor data, so a device that comes
                    // back is read afresh.
                    Forget(deviceId);
                }
            }

            if (deviceId == null)
                logger.warning("A device has been lost, but it was not referenced in the tree");
        }

        /// <summary>
        /// Chooses a controller from the Device's channel and stored paths, and never returns null:
        /// any case without a controller falls back to a DummyDirectDevice. For USB, DirectPath is
        /// preferred, then PC/SC, which needs at least one reader name; HID-only and CDC-only
        /// devices get no controller of their own.
        /// </summary>
        private VeldaNix.DrariLio.Direct.DirectDevice CreateUnderlyingDirectDevice(Device device)
        {
            logger.trace("{0}: Creating a controller for {0}", device.DeviceId);
            logger.debug("{0}\tChannel={1}", device.DeviceId, device.Channel);
            if (!string.IsNullOrEmpty(device.DirectPath))
                logger.debug("{0}\tDirectPath={1}", device.DeviceId, device.DirectPath);
            if (!string.IsNullOrEmpty(device.PcscPnpId))
                logger.debug("{0}\tPcscPnpId={1}", device.DeviceId, device.PcscPnpId);
            if (!string.IsNullOrEmpty(device.HidPnpId))
                logger.debug("{0}\tHidPnpId={1}", device.DeviceId, device.HidPnpId);
            if (!string.IsNullOrEmpty(device.CdcPnpId))
                logger.debug("{0}\tCdcPnpId={1}", device.DeviceId, device.CdcPnpId);

            VeldaNix.DrariLio.Direct.DirectDevice directDevice = null;

            if (device.Channel == "usb")
            {
                if (device.DirectPath != null)
                {
                    logger.trace("{0}: Creating USB Direct device", device.DeviceId);
                    // The USB controller receives the global event queue and the DeviceId.
                    directDevice = new VeldaNix.DrariLio.Direct.Usb.UsbDirectDevice(device.DirectPath, Globals.eventQueue, device.DeviceId);
                }
                else if (device.PcscPnpId != null)
                {
                    if (device.Pcsc == null)
                        logger.trace("{0}: No associated PC/SC device", device.DeviceId);
                    else if (device.Pcsc.Names == null || device.Pcsc.Names.Length == 0)
                        logger.trace("{0}: No associated PC/SC readers", device.DeviceId);
                    else
                    {
                        logger.trace("{0}: Creating PC/SC device", device.DeviceId);
                        directDevice = new VeldaNix.DrariLio.Direct.PCSC.SCardDirectDevice(device.Pcsc.Names);
                    }
                }
                else if (device.HidPnpId != null)
                {
                    logger.trace("{0}: HID devices not supported yet", device.DeviceId);
                }
                else if (device.CdcPnpId != null)
                {
                    logger.trace("{0}: CDC devices not supported yet", device.DeviceId);
                }
            }
            else if (device.Channel == "ble")
            {
                // BLE devices always end up with the dummy controller below.
                logger.warning("{0}: BLE devices not supported yet", device.DeviceId);
            }
            else if (device.Channel == "network")
            {
                logger.trace("{0}: Creating Network Direct device", device.DeviceId);
                logger.debug("{0}: IP address is {1}", device.DeviceId, device.IpAddress);
                // Network controllers are built from IpAddress; serial and virtual controllers are
                // built from DirectPath.
                directDevice = VeldaNix.DrariLio.Direct.Network.UdpDirectDevice.Create(device.IpAddress);
            }
            else if (device.Channel == "serial")
            {
                logger.trace("{0}: Creating Serial Direct device ({1})", device.DeviceId, device.DirectPath);
                directDevice = VeldaNix.DrariLio.Direct.Serial.SerialDirect.GetDevice(device.DirectPath);
            }
            else if (device.Channel == "virtual")
            {
                logger.trace("{0}: Creating Virtual Direct device ({1})", device.DeviceId, device.DirectPath);
                directDevice = VeldaNix.DrariLio.Direct.Virtual.VirtualDirect.GetDevice(device.DirectPath);
            }


            if (directDevice == null)
            {
                logger.trace("{0}: No internal driver for this device", device.DeviceId);
                // The dummy keeps the rest of the flow uniform: OpenUnderlyingDevice and
                // ExploreUnderlyingDevice call device.Direct without null checks.
                directDevice = new DummyDirectDevice(device.DeviceId);
            }

            return directDevice;
        }

        /// <summary>
        /// Opens the controller, then registers OnDeviceLost, starts monitoring when the controller
        /// supports it and, for "direct" profiles with both keyboard-wedge settings on, starts the
        /// reader. The order matters: nothing is registered or started on a controller that failed
        /// to open, and a false result makes UpdateList skip ExploreUnderlyingDevice.
        /// </summary>
        private bool OpenUnderlyingDevice(Device device)
        {
            // UpdateList calls this for every device, including controllers it found already
            // active or has just opened, so Open may be called on a controller that is already
            // open.
            if (!device.Direct.Open())
            {
                logger.debug("{0}: Failed to open (or re-open) the device for {0}", device.DeviceId);
                return false;
            }

            logger.debug("{0}: Set the device lost callback", device.DeviceId);
            // Registered on each successful open; the callback then finds the controller by
            // reference.
            device.Direct.SetDeviceLostCallback(OnDeviceLost);

            if (device.Direct is VeldaNix.DrariLio.Direct.IMonitorableDirectDevice)
            {
                logger.debug("{0}: Start the device monitor", device.DeviceId);
                (device.Direct as VeldaNix.DrariLio.Direct.IMonitorableDirectDevice).StartMonitor();
            }

            if (device.Profile == "direct" && Globals.ServiceConfig.Settings.KeyboardWedgeEnabled)
            {
                if (Globals.ServiceConfig.Settings.KeyboardWedgeStartReaders)
                {
                    logger.debug("{0}: Starting reader", device.DeviceId);
                    device.Direct.Control.ReaderStart();
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the identity fields of the Device, reading each one from the cache and, only on a
        /// miss, from the controller's descriptor or registers, then storing it. Because the cache
        /// lives until Forget, a device that stays connected is read from hardware once, and later
        /// UpdateList runs reuse the values. device.Direct must be open; it is released once the
        /// seal has been read.
        /// </summary>
        internal void ExploreUnderlyingDevice(Device device)
        {
            // Serial number

            if (!Fetch(device.DeviceId, "SerialNumber", out device.SerialNumber))
            {
                // A miss has already set device.SerialNumber to null through the out parameter, so
                // any serial number set during enumeration is replaced by the descriptor value.
                device.SerialNumber = device.Direct.Descriptor.SerialNumber;
                Store(device.DeviceId, "SerialNumber", device.SerialNumber);
            }

            // Friendly Name

            string vendorName;
            if (!Fetch(device.DeviceId, "VendorName", out vendorName))
            {
                vendorName = device.Direct.Descriptor.VendorName;
                Store(device.DeviceId, "VendorName", vendorName);
            }

            string productName;
            if (!Fetch(device.DeviceId, "ProductName", out productName))
            {
                productName = device.Direct.Descriptor.ProductName;
                Store(device.DeviceId, "ProductName", productName);
            }

            // FriendlyName is the vendor and product names joined with a space, but only when both
            // are non-null; otherwise the first PC/SC reader name is used.
            if (vendorName != null && productName != null)
            {
                device.FriendlyName = string.Format("{0} {1}", vendorName, productName);
                logger.debug("{0}: Set FriendlyName (Direct): {1}", device.DeviceId, device.FriendlyName);
            }
            else if (device.Pcsc != null)
            {
                if (device.Pcsc.Names != null && device.Pcsc.Names.Length > 0)
                {
                    string readerName = device.Pcsc.Names[0];
                    logger.debug("{0}: Set FriendlyName (PC/SC): {1}", device.DeviceId, readerName);

                    // The reader name is cut to its first two space-separated words, and only when
                    // it has more than two: "Foo Bar 0" gives "Foo Bar", while "Foo Bar" leaves
                    // FriendlyName unchanged.
                    string[] parts = readerName.Split(' ');
                    if (parts.Length > 2)
                        device.FriendlyName = string.Format("{0} {1}", parts[0], parts[1]);
                }
            }

            // Vendor, product, variant

            if (!Fetch(device.DeviceId, "OriginalVendorName", out device.VendorName))
            {
                device.VendorName = device.Direct.Descriptor.OriginalVendorName;
                logger.debug("{0}: VendorName: {1}", device.DeviceId, device.VendorName);
                Store(device.DeviceId, "OriginalVendorName", device.VendorName);
            }

            if (!Fetch(device.DeviceId, "OriginalProductName", out device.ProductName))
            {
                device.ProductName = device.Direct.Descriptor.OriginalProductName;
                logger.debug("{0}: ProductName: {1}", device.DeviceId, device.ProductName);
                Store(device.DeviceId, "OriginalProductName", device.ProductName);
            }

            if (!Fetch(device.DeviceId, "ProductVariant", out device.ProductVariant))
            {
                device.ProductVariant = device.Direct.Descriptor.ProductVariant;
                logger.debug("{0}: ProductVariant: {1}", device.DeviceId, device.ProductVariant);
                Store(device.DeviceId, "ProductVariant", device.ProductVariant);
            }

            // Default name

            if (!string.IsNullOrEmpty(device.ProductName) || !string.IsNullOrEmpty(productName))
            {
                // The original product name wins over the descriptor ProductName; if both are
                // empty, Name keeps its earlier value.
                if (!string.IsNullOrEmpty(device.ProductName))
                    device.Name = device.ProductName;
                else if (!string.IsNullOrEmpty(productName))
                    device.Name = productName;
            }

            if (!string.IsNullOrEmpty(device.ProductVariant))
            {
                // The variant is appended to both names after a space; for example, Name "Foo" and
                // variant "X" give "Foo X".
                device.Name += (" " + device.ProductVariant);
                device.FriendlyName += (" " + device.ProductVariant);
            }

            // Versions

            if (!Fetch(device.DeviceId, "Version", out device.Version))
            {
                device.Version = device.Direct.Descriptor.Version;
                logger.debug("{0}: Version: {1}", device.DeviceId, device.Version);
                Store(device.DeviceId, "Version", device.Version);
            }

            if (!Fetch(device.DeviceId, "Firmware", out device.Firmware))
            {
                device.Firmware = device.Direct.Descriptor.FirmwareName;
                logger.debug("{0}: Firmware: {1}", device.DeviceId, device.Firmware);
                Store(device.DeviceId, "Firmware", device.Firmware);
            }

            if (!Fetch(device.DeviceId, "Hardware", out device.Hardware))
            {
                device.Hardware = device.Direct.Descriptor.HardwareReference;
                logger.debug("{0}: HardwareReference: {1}", device.DeviceId, device.Hardware);
                Store(device.DeviceId, "Hardware", device.Hardware);
            }

            if (!Fetch(device.DeviceId, "Characteristics", out device.Characteristics))
            {
                device.Characteristics = device.Direct.Descriptor.HardwareCharacteristics;
                logger.debug("{0}: HardwareCharacteristics: {1}", device.DeviceId, device.Characteristics);
                Store(device.DeviceId, "Characteristics", device.Characteristics);
            }

            // Unique ID

            if (!Fetch(device.DeviceId, "UniqueId", out device.UniqueId))
            {
                device.UniqueId = device.Direct.Descriptor.UniqueId;
                logger.debug("{0}: UniqueId: {1}", device.DeviceId, device.UniqueId);
                Store(device.DeviceId, "UniqueId", device.UniqueId);
            }

            // Config Identifier

            if (!Fetch(device.DeviceId, "ConfigId", out device.ConfigId))
            {
                device.ConfigId = device.Direct.Descriptor.ConfigId;
                logger.debug("{0}: ConfigId: {1}", device.DeviceId, device.ConfigId);
                Store(device.DeviceId, "ConfigId", device.ConfigId);
            }

            // Inventory label

            if (!Fetch(device.DeviceId, "Inventory", out device.Inventory))
            {
                // The register value is cached only when the read succeeds, so a failed read is
                // retried on the next exploration.
                if (device.Direct.Control.ReadFreeRegister(513, out device.Inventory))
                {
                    logger.debug("{0}: Inventory: {1}", device.DeviceId, device.Inventory);
                    Store(device.DeviceId, "Inventory", device.Inventory);
                }
            }

            // Location label

            if (!Fetch(device.DeviceId, "Location", out device.Location))
            {
                if (device.Direct.Control.ReadFreeRegister(514, out device.Location))
                {
                    logger.debug("{0}: Location: {1}", device.DeviceId, device.Location);
                }
                // Unlike Inventory, Location is stored even when the register read fails, so the
                // cache then reports a hit and the register is not read again until the device is
                // forgotten. The same holds for Application, LicenseKey and LicenseCryptogram.
                Store(device.DeviceId, "Location", device.Location);
            }

            // Application friendly name

            if (!Fetch(device.DeviceId, "Application", out device.Application))
            {
                if (device.Direct.Control.ReadFreeRegister(520, out device.Application))
                {
                    logger.debug("{0}: Application: {1}", device.DeviceId, device.Application);
                }
                Store(device.DeviceId, "Application", device.Application);
            }

            // License key and cryptogram

            if (!Fetch(device.DeviceId, "LicenseKey", out device.LicenseKey))
            {
                if (device.Direct.Control.ReadFreeRegister(521, out device.LicenseKey))
                {
                    logger.debug("{0}: LicenseKey: {1}", device.DeviceId, device.LicenseKey);
                }
                Store(device.DeviceId, "LicenseKey", device.LicenseKey);
            }
            if (!Fetch(device.DeviceId, "LicenseCryptogram", out device.LicenseCryptogram))
            {
                if (device.Direct.Control.ReadFreeRegister(522, out device.LicenseCryptogram))
                {
                    logger.debug("{0}: LicenseCryptogram: {1}", device.DeviceId, device.LicenseCryptogram);
                }
                Store(device.DeviceId, "LicenseCryptogram", device.LicenseCryptogram);
            }

            // Seal
            byte[] seal_subject;
            byte[] seal_signature;

            // Seal subject and signature are byte arrays kept in the raw cache, and they are
            // stored only after a successful read; SealSubject is set only when a non-null subject
            // is at hand.
            if (!Fetch(device.DeviceId, "SealSubject", out seal_subject))
            {
                if (!device.Direct.Control.GetSealSubject(out seal_subject))
                {
                    logger.debug("{0}: Failed to get the subject of the Seal from the device", device.DeviceId);
                }
                else
                {
                    Store(device.DeviceId, "SealSubject", seal_subject);
                }
            }
            if (seal_subject != null)
                device.SealSubject = StrUtils.ToStr(seal_subject);

            if (!Fetch(device.DeviceId, "SealSignature", out seal_signature))
            {
                if (!device.Direct.Control.ReadSealSignature(out seal_signature))
                {
                    logger.debug("{0}: Failed to get the signature of the Seal from the device", device.DeviceId);
                }
                else
                {
                    Store(device.DeviceId, "SealSignature", seal_signature);
                }
            }
            // The signature is kept on the Device as Base64 text, while the raw bytes stay in hand
            // for the check below.
            if (seal_signature != null)
                device.SealSignature = StrUtils.Base64Encode(seal_signature, 0);

            logger.debug("Releasing the device");
            // Release follows the last device read; the genuineness check below needs only the
            // bytes already in hand.
            device.Direct.Release();

            // Verify the seal

            if (seal_subject != null && device.SealSignature != null)
            {
                string genuine;
                // Genuine is cached as "1" or "0" and parsed back with StrUtils.ReadBoolean, so
                // IsSealValid runs once per device until its cache is cleared. Without both
                // subject and signature, Genuine is not touched.
                if (!Fetch(device.DeviceId, "Genuine", out genuine))
                {
                    device.Genuine = VeldaNix.DrariLio.Direct.DirectDevice.IsSealValid(seal_subject, seal_signature);
                    Store(device.DeviceId, "Genuine", device.Genuine ? "1" : "0");
                    if (device.Genuine)
                        logger.debug("Device is genuine");
                    else
                        logger.warning("Device is not genuine");
                }
                else
                {
                    device.Genuine = StrUtils.ReadBoolean(genuine);
                }
            }
        }

        /**
         * \brief Enumerate the devices and refresh the list
         **/
        public void UpdateList()
        {
            // Rebuilds the device list. Each enabled channel is enumerated into a fresh
            // dictionary, missing bound devices are added, controllers of vanished devices are
            // closed, and each remaining device gets a controller that is opened and explored; the
            // new lists then replace the old ones under listsLocker. Only the snapshot and the
            // final swap hold the lock; enumeration and device I/O run outside it.
            Dictionary<string, Device> devices = new Dictionary<string, Device>();

            logger.debug("Enumerating devices...");

            // List USB devices
            if (Globals.ServiceConfig.Settings.UsbEnabled)
            {
                logger.debug("Processing USB devices");
                // Each channel has its own try, so an enumeration failure is logged and the other
                // channels still run. The failed channel contributes no device this time, which
                // makes its controllers look lost below.
                try
                {
                    Dictionary<string, Device> discovered = GetUsbDeviceList();
                    foreach (KeyValuePair<string, Device> kp in discovered)
                    {
                        logger.debug("+ USB device {0} ({1})", kp.Key, kp.Value.Name);
                        // A later channel overwrites an earlier entry with the same key; the IDs
                        // of different channels are computed with different prefixes.
                        devices[kp.Key] = kp.Value;
                    }
                }
                catch (Exception ex)
                {
                    logger.error("Error while enumerating USB devices ({0})", ex.Message);
                }
            }

            // List BLE devices
            if (Globals.ServiceConfig.Settings.BleEnabled)
            {
                logger.debug("Processing BLE devices");
                try
                {
                    Dictionary<string, Device> discovered = GetBleDeviceList();
                    foreach (KeyValuePair<string, Device> kp in discovered)
                    {
                        logger.debug("+ BLE device {0} ({1})", kp.Key, kp.Value.Name);
                        devices[kp.Key] = kp.Value;
                    }
                }
                catch (Exception ex)
                {
                    logger.error("Error while enumerating BLE devices ({0})", ex.Message);
                }
            }

            // List Network devices
            if (Globals.ServiceConfig.Settings.NetworkEnabled)
            {
                logger.debug("Processing Network devices");
                try
                {
                    Dictionary<string, Device> discovered = GetNetworkDeviceList();
                    foreach (KeyValuePair<string, Device> kp in discovered)
                    {
                        logger.debug("+ Network device {0} ({1})", kp.Key, kp.Value.Name);
                        devices[kp.Key] = kp.Value;
                    }
                }
                catch (Exception ex)
                {
                    logger.error("Error while enumerating Network devices ({0})", ex.Message);
                }
            }

            // List Serial devices
            if (Globals.ServiceConfig.Settings.SerialEnabled)
            {
                logger.debug("Processing Serial devices");
                try
                {
                    Dictionary<string, Device> discovered = GetSerialDeviceList();
                    foreach (KeyValuePair<string, Device> kp in discovered)
                    {
                        logger.debug("+ Serial device {0} ({1})", kp.Key, kp.Value.FriendlyName);
                        devices[kp.Key] = kp.Value;
                    }
                }
                catch (Exception ex)
                {
                    logger.error("Error while enumerating Serial devices ({0})", ex.Message);
                }
            }

            // List Virtual devices
            if (Globals.ServiceConfig.Settings.VirtualEnabled)
            {
                logger.debug("Processing Virtual devices");
                try
                {
                    Dictionary<string, Device> discovered = GetVirtualDeviceList();
                    foreach (KeyValuePair<string, Device> kp in discovered)
                    {
                        logger.debug("+ Virtual device {0} ({1})", kp.Key, kp.Value.FriendlyName);
                        devices[kp.Key] = kp.Value;
                    }
                }
                catch (Exception ex)
                {
                    logger.error("Error while enumerating Virtual devices ({0})", ex.Message);
                }
            }


            logger.debug("Total {0} device(s) found", devices.Count);

            // List Bindings not matching active devices

            if ((int)Globals.ServiceConfig.Settings.ApiVersion >= 111)
            {
                // Bound devices come last and overwrite any entry with the same key from
                // enumeration. GetMissingBoundDeviceList compares bindings with the previous
                // deviceList, so a bound device is skipped only if it was active there.
                Dictionary<string, Device> discoveredBindings = GetMissingBoundDeviceList();
                foreach (KeyValuePair<string, Device> kp in discoveredBindings)
                {
                    logger.debug("+ Missing bound device {0} ({1})", kp.Key, kp.Value.FriendlyName);
                    devices[kp.Key] = kp.Value;
                }
            }
            // Process the list we just built

            Dictionary<string, VeldaNix.DrariLio.Direct.DirectDevice> directDeviceList_bak;

            lock (listsLocker)
            {
                // Works on a copy so the lock is held only while copying. OnDeviceLost may change
                // the live dictionary in the meantime, and the copy replaces it at the end.
                directDeviceList_bak = new Dictionary<string, VeldaNix.DrariLio.Direct.DirectDevice>(this.directDeviceList);
            }

            logger.debug("Processing lost devices...");
            List<string> removeThese = new List<string>();
            foreach (KeyValuePair<string, VeldaNix.DrariLio.Direct.DirectDevice> kp in directDeviceList_bak)
            {
                // A controller whose ID is absent from the new list is closed and its cache
                // cleared. Forget(string) clears only the cache, because deviceList is replaced
                // wholesale below.
                if (!devices.ContainsKey(kp.Key))
                {
                    logger.trace("{0}: Device removed, dropping controller", kp.Key);
                    if (kp.Value != null)
                        kp.Value.Close();
                    removeThese.Add(kp.Key);
                }
            }
            foreach (string s in removeThese)
            {
                logger.trace("{0}: Clearing cache", s);
                Forget(s);
                directDeviceList_bak.Remove(s);
            }

            logger.debug("Processing new devices...");
            foreach (KeyValuePair<string, Device> kp in devices)
            {
                Device device = kp.Value;

                logger.debug("{0}: Processing...", device.DeviceId);

                if (directDeviceList_bak.ContainsKey(device.DeviceId))
                {
                    logger.debug("{0}: Direct device already exists", device.DeviceId);
                    VeldaNix.DrariLio.Direct.DirectDevice directDevice = directDeviceList_bak[device.DeviceId];

                    // An existing controller is reused when active, reopened otherwise, and
                    // replaced by a new one from CreateUnderlyingDirectDevice when reopening
                    // fails.
                    if (directDevice.Active())
                    {
                        logger.debug("{0}: Direct device is already open", device.DeviceId);
                        device.AssignDirectDevice(directDevice);
                    }
                    else
                    {
                        if (directDevice.Open())
                        {
                            logger.debug("{0}: Direct device has been successfully open", device.DeviceId);
                            device.AssignDirectDevice(directDevice);
                        }
                        else
                        {
                            logger.trace("{0}: Re-creating Direct device since we failed to open it", device.DeviceId);

                            // The old controller is closed and disposed before the replacement is
                            // created, and the copy is updated so that the replacement is the
                            // controller that gets stored.
                            directDevice.Close();
                            directDevice.Dispose();

                            device.AssignDirectDevice(CreateUnderlyingDirectDevice(device));
                            directDeviceList_bak[device.DeviceId] = device.Direct;
                        }
                    }
                }
                else
                {
                    logger.debug("{0}: Direct device does not exist", device.DeviceId);

                    // When the Device already carries a controller, that controller is kept and
                    // recorded in the copy rather than replaced.
                    if (device.Direct == null)
                    {
                        logger.debug("{0}: Creating a new Direct device", device.DeviceId);
                        device.AssignDirectDevice(CreateUnderlyingDirectDevice(device));
                    }
                    else
                    {
                        logger.debug("{0}: Using the existing Direct device", device.DeviceId);
                    }

                    directDeviceList_bak[device.DeviceId] = device.Direct;
                }

                // Exploration runs only after a successful open; a device whose controller fails
                // to open is still listed with its enumeration data.
                if (OpenUnderlyingDevice(device))
                {
                    ExploreUnderlyingDevice(device);
                }
            }

            lock (listsLocker)
            {
                // Both references are swapped together under the lock, so readers never see a new
                // deviceList alongside an old directDeviceList.
                this.deviceList = devices;
                this.directDeviceList = directDeviceList_bak;
            }
        }

        /**
         * \brief Build a string representing the content of this object
         **/
        public override string ToString()
        {
            Device[] devices = null;

            lock (listsLocker)
            {
                // Copies the Devices under the lock and serializes them outside it, so the lock is
                // not held during JSON formatting; the result is an indented JSON array of Device
                // objects.
                devices = deviceList.Values.ToArray<Device>();
            }

            return JsonConvert.SerializeObject(devices, Newtonsoft.Json.Formatting.Indented);
        }

    }
}
