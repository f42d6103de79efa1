#define GENUINE

using CompanionService.Common;
using LibUsbDotNet;
using Newtonsoft.Json;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.WMI;
using VeldaNix.PCSC;
using VeldaNix.DrariLio.Direct;
using System;
using System.Collections.Generic;
using System.Linq;
using USB = VeldaNix.LibCs.Windows.USB;
using HID = VeldaNix.LibCs.Windows.HID;
using Serial = VeldaNix.LibCs.Windows.Serial;
using UsbDirect = VeldaNix.DrariLio.Direct.Usb.UsbDirect;
using UsbDirectDevice = VeldaNix.DrariLio.Direct.Usb.UsbDirectDevice;
using BleDirect = VeldaNix.DrariLio.Direct.Ble.BleDirect;
using BleDirectDevice = VeldaNix.DrariLio.Direct.Ble.BleDirectDevice;
using SCardDirectDevice = VeldaNix.DrariLio.Direct.PCSC.SCardDirectDevice;
using BinConvert = VeldaNix.LibCs.BinConvert;

namespace CompanionService.DeviceObjects
{
    public class Devices : JsonableObject
    {
        private bool withUsb;
        private bool withBle;

        public Devices(bool withUsb, bool withBle)
        {
            this.withUsb = withUsb;
            this.withBle = withBle;
            UpdateList();
        }

        ~Devices()
        {
            Cleanup();
        }

        // Device internal cache
        private object listsLocker = new object();
        private Dictionary<string, Device> deviceList = new Dictionary<string, Device>();
        private Dictionary<string, DirectDevice> directDeviceList = new Dictionary<string, DirectDevice>();

        public void Cleanup()
        {
            lock (listsLocker)
            {
                if (directDeviceList != null)
                {
                    foreach (var item in directDeviceList)
                    {
                        if (item.Value != null)
                            item.Value.Close();
                    }
                    directDeviceList.Clear();
                    directDeviceList = null;
                }
                if (deviceList != null)
                {
                    deviceList.Clear();
                    deviceList = null;
                }
            }
        }

        public Device GetFromPcscReader(string ReaderName)
        {
            lock (listsLocker)
            {
                if (deviceList != null)
                {
                    foreach (var item in deviceList)
                    {
                        var dev = item.Value;
                        if (dev.Pcsc != null && dev.Pcsc.Names != null)
                        {
                            foreach (var it in dev.Pcsc.Names)
                            {
                                if (it == ReaderName)
                                    return dev;
                            }
                        }
                    }
                }
                return null;
            }
        }

        public Device Get(string Id)
        {
            lock (listsLocker)
            {
                if (deviceList == null)
                {
                    Logger.Trace("No devices");
                    return null;
                }

                if (!deviceList.ContainsKey(Id))
                {
                    Logger.Trace("No device with ID={0}", Id);
                    return null;
                }

                return deviceList[Id];
            }
        }

        public string[] GetIds()
        {
            lock (listsLocker)
            {
                if (deviceList == null)
                    return new string[0];
                return deviceList.Keys.ToArray();
            }
        }

        public string GetDeviceListHash()
        {
            string hash = "";

            if (withUsb)
            {
                List<DeviceInfo> usbList = USB.EnumDevices();
                if (usbList != null)
                {
                    foreach (DeviceInfo d in usbList)
                    {
                        if (d.wVendorID == 0x1C34)
                        {
                            hash += d.PnpDeviceID + "|";
                        }
                    }
                }
            }

            if (withBle)
            {
                List<BleDirectDevice> bleList = BleDirect.EnumDevices();
                if (bleList != null)
                {
                    foreach (BleDirectDevice d in bleList)
                    {
                        hash += "BLE_" + d.Address + "|";
                    }
                }
            }

            return CompanionServiceUtils.ComputeId(hash);
        }
                
        private Dictionary<string, Device> GetUsbDeviceListLinux()
        {
            var result = new Dictionary<string, Device>();

            Logger.Debug("Looking for WinUsb devices...");
            UsbDirect.EnumDevices();

            var deviceList = UsbDevice.AllDevices;

            foreach (var finder in deviceList)
            {
                if (finder.Vid == 0x1C34)
                {
                    Device d;
                    string usbUniqueId;

                    usbUniqueId = CompanionServiceUtils.ComputeId(finder.SymbolicName);
                    if (result.ContainsKey(usbUniqueId))
                        d = result[usbUniqueId];
                    else
                        d = new Device();

                    d.DeviceId = usbUniqueId;

                    string service = "";
                    UsbDevice usbDevice;

                    if (finder.Open(out usbDevice))
                    {
                        d.Channel = "usb";
                        d.Status = "ok";
                        d.VendorId = finder.Vid;
                        d.ProductId = finder.Pid;
                        d.PnpId = "02" + finder.Vid.ToString("X4") + finder.Pid.ToString("X4") + finder.Rev.ToString("X4");
                        d.Version = finder.Rev.ToString("X4");
                        d.SerialNumber = usbDevice.Info.SerialString;
                        d.Name = finder.Name;
                        d.FriendlyName = usbDevice.Info.ProductString;

                        if (usbDevice.Configs.Count > 0)
                        {
                            Logger.Debug(string.Format("The device has {0} interfaces(s)", usbDevice.Configs[0].InterfaceInfoList.Count));

                            for (int var_Index = 0; var_Index < usbDevice.Configs[0].InterfaceInfoList.Count; var_Index++)
                            {
                                var var_InterfaceDesc = usbDevice.Configs[0].InterfaceInfoList[var_Index].Descriptor;
                                byte usbClass = (byte)var_InterfaceDesc.Class.GetHashCode();

                                Logger.Debug("USB CLass = 0x" + usbClass.ToString("X02"));

                                switch (usbClass)
                                {
                                    case 0x01:
                                    case 0x02:
                                    case 0x03:
                                    case 0x0B:
                                        break;
                                    case 0x00:
                                        Logger.Debug("USB CLass descritor = 0x" + var_InterfaceDesc.Class.ToString("X"));
                                        break;
                                    case 0xFF:
                                        service = "winusb";
                                        break;
                                }
                            }
                        }
                        else
                        {
                            Logger.Debug("usbDevice.Configs is empty");
                        }
                    }

                    Logger.Debug(string.Format("Device {0}, VID = {1}, PID = {2}", deviceList.IndexOf(finder), finder.Vid.ToString("X4"), finder.Pid.ToString("X4")));
                    Logger.Debug("Service={0}", service);

                    if (service != null && service == "winusb")
                    {
                        d.DirectPath = finder.SymbolicName;
                    }
                    else
                    {
                        Logger.Warning("On Linux Only USB direct and PC/SC are supported for the moment");
                    }

                    result[usbUniqueId] = d;
                    if (usbDevice != null)
                        usbDevice.Close();
                }
            }
            Logger.Debug("{0} USB device(s) found", result.Count);
            return result;
        }

        private string[] GetPcscReaderNamesForDevice(string deviceId, Dictionary<string, string> pcscDevices)
        {
            if (pcscDevices.ContainsKey(deviceId))
                return pcscDevices[deviceId].Split('|');
            else
                return new string[0];
        }

        private Dictionary<string, Device> GetUsbDeviceListWindows()
        {
            Dictionary<string, Device> result = new Dictionary<string, Device>();

            Logger.Debug("Looking for WinUsb devices...");
            List<string> winUsbInterfaceRawList = UsbDirect.EnumDevices();

            Logger.Debug("Looking for HID devices...");
            List<DeviceInfo> hidInterfaceList = HID.EnumDevices();

            Logger.Debug("Looking for CDC devices...");
            List<DeviceInfo> cdcInterfaceList = Serial.EnumDevices();

            Logger.Debug("Looking for PC/SC readers...");
            Dictionary<string, string> pcscReadersByInstanceId = SCARD.ListReadersByInstanceId(null);

            Logger.Debug("Reading the table of USB devices...");
            List<DeviceInfo> usbDeviceList = USB.EnumDevices();
            foreach (DeviceInfo d in usbDeviceList)
            {
                // Only keep VeldaNix devices
                if (d.wVendorID != 0x1C34)
                    continue;

                Device dev;

                string usbUniqueId;
                if (!string.IsNullOrEmpty(d.ParentPnpDeviceId))
                {                    
                    Logger.Debug("Processing {0} (child of {1})", d.PnpDeviceID, d.ParentPnpDeviceId);
                    usbUniqueId = CompanionServiceUtils.ComputeId(d.ParentPnpDeviceId);
                }
                else
                {
                    Logger.Debug("Processing {0}", d.PnpDeviceID);
                    usbUniqueId = CompanionServiceUtils.ComputeId(d.PnpDeviceID);
                }
                
                if (result.ContainsKey(usbUniqueId))
                    dev = result[usbUniqueId];
                else
                    dev = new Device();

                dev.DeviceId = usbUniqueId;

                if (string.IsNullOrEmpty(d.ParentPnpDeviceId))
                {
                    dev.Channel = "usb";
                    dev.Status = d.Status.ToLower();
                    dev.VendorId = BinConvert.ParseHexInt32(d.VendorID);
                    dev.ProductId = BinConvert.ParseHexInt32(d.ProductID);
                    dev.PnpId = "02" + d.VendorID + d.ProductID + d.VersionID;
                    dev.Version = d.Version;
                    if (!d.SerialNumber.Contains("&"))
                        dev.SerialNumber = d.SerialNumber;
                    dev.Name = d.Name;
                    dev.FriendlyName = d.FriendlyName;
                }

                switch (d.Service.ToLower())
                {
                    case "winusb":
                        Logger.Debug("\tThis is a direct device");

                        string interfacePath = d.PnpDeviceID;
                        interfacePath = interfacePath.ToLower();
                        interfacePath = interfacePath.Replace('\\', '#');
                        interfacePath = @"\\?\" + interfacePath;
                        interfacePath += "#{c3b50bd1-8d68-4196-8fcc-04b8a3b4837e}";

                        foreach (string winUsbInterfaceRaw in winUsbInterfaceRawList)
                        {
                            if (winUsbInterfaceRaw.ToLower().Equals(interfacePath))
                            {
                                dev.DirectPath = winUsbInterfaceRaw;
                                dev.Profile = "direct";
                                break;
                            }
                        }

                        break;

                    case "hidusb":
                        Logger.Debug("\tThis is an HID device");

                        dev.HidPnpId = d.PnpDeviceID;
                        dev.Profile = "hid";
                        dev.Mode = "reader";

                        string hidEquivalent = d.HardwareID.Replace("USB", "HID");
                        for (int j = 0; j < hidInterfaceList.Count; j++)
                        {
                            DeviceInfo dHid = hidInterfaceList[j];
                            if (dHid.HardwareID == hidEquivalent)
                            {
                                dev.HidInstance = dHid.HidInstance;
                                hidInterfaceList.RemoveAt(j);
                                break;
                            }
                        }

                        break;

                    case "usbser":
                        Logger.Debug("\tThis is a CDC device");

                        dev.CdcPnpId = d.PnpDeviceID;
                        dev.Profile = "comm";

                        foreach (DeviceInfo dCdc in cdcInterfaceList)
                        {
                            if (dCdc.PnpDeviceID == d.PnpDeviceID)
                            {
                                dev.CommPort = dCdc.DeviceID;
                                break;
                            }
                        }

                        break;

                    default:
                        Logger.Debug("\tService is {0}, type is {1}", d.Service.ToLower(), d.Type);

                        if (d.Type == "PC/SC")
                        {
                            dev.PcscPnpId = d.PnpDeviceID;
                            dev.Profile = "pc/sc";
                            dev.Mode = "pc/sc";

                            if (dev.Pcsc == null)
                            {
                                dev.Pcsc = new Device.PcscInfo();
                                dev.Pcsc.Names = GetPcscReaderNamesForDevice(d.DeviceID, pcscReadersByInstanceId);
                                if (dev.Pcsc.Names != null && dev.Pcsc.Names.Length > 0)
                                {
                                    Logger.Debug("Found {0} PC/SC reader name(s) for device {1}", dev.Pcsc.Names.Length, d.DeviceID);
                                    dev.Pcsc.ReaderIds = new string[dev.Pcsc.Names.Length];
                                    for (int j = 0; j < dev.Pcsc.Names.Length; j++)
                                        dev.Pcsc.ReaderIds[j] = CompanionServiceUtils.ComputeId(dev.Pcsc.Names[j]);
                                }
                                else
                                {
                                    Logger.Debug("No PC/SC reader names associated to device {0}", d.DeviceID);
                                    dev.Pcsc = null;
                                }
                            }
                        }
                        break;
                }
                
                result[usbUniqueId] = dev;
            }

            Logger.Debug("{0} USB device(s) found", result.Count);
            return result;
        }


        private Dictionary<string, Device> GetUsbDeviceList()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return GetUsbDeviceListLinux();
            else
                return GetUsbDeviceListWindows();
        }

        private Dictionary<string, Device> GetBleDeviceList()
        {
            var result = new Dictionary<string, Device>();

            List<BleDirectDevice> bleList = BleDirect.EnumDevices();
            if (bleList != null)
            {
                foreach (BleDirectDevice item in bleList)
                {
                    Device d = new Device();
                    d.DeviceId = CompanionServiceUtils.ComputeId("BLE_" + item.Address.ToString());
                    d.Channel = "ble";
                    d.Status = item.Status.ToLower();
                    d.PhysAddress = item.Address.ToString();
                    d.VendorId = BinConvert.ParseHexInt32(item.VendorID);
                    d.ProductId = BinConvert.ParseHexInt32(item.ProductID);
                    d.PnpId = item.PnpId;
                    d.Version = item.Version;
                    d.SerialNumber = item.SerialNumber;
                    d.Name = item.Name;
                    d.FriendlyName = item.FriendlyName;
                    result[d.DeviceId] = d;
                }
            }

            Logger.Debug("{0} BLE device(s) found", result.Count);
            return result;
        }

        private DirectDevice CreateUnderlyingDirectDevice(Device device)
        {
            Logger.Trace("{0}: Creating a controller for {0}", device.DeviceId);
            Logger.Debug("{0}: Channel={1}", device.DeviceId, device.Channel);
            Logger.Debug("{0}: DirectPath={1}", device.DeviceId, device.DirectPath);
            Logger.Debug("{0}: PcscPnpId={1}", device.DeviceId, device.PcscPnpId);
            Logger.Debug("{0}: HidPnpId={1}", device.DeviceId, device.HidPnpId);
            Logger.Debug("{0}: CdcPnpId={1}", device.DeviceId, device.CdcPnpId);

            DirectDevice dev = null;

            if (device.Channel == "usb")
            {
                if (device.DirectPath != null)
                {
                    Logger.Trace("{0}: Creating USB Direct device", device.DeviceId);
                    dev = new UsbDirectDevice(device.DirectPath, Globals.eventQueue, device.DeviceId);
                }
                else if (device.PcscPnpId != null)
                {
                    if (device.Pcsc == null)
                    {
                        Logger.Trace("{0}: No associated PC/SC device", device.DeviceId);
                    }
                    else if (device.Pcsc.Names == null || device.Pcsc.Names.Length == 0)
                    {
                        Logger.Trace("{0}: No associated PC/SC readers", device.DeviceId);
                    }
                    else
                    {
                        Logger.Trace("{0}: Creating PC/SC device", device.DeviceId);
                        dev = new SCardDirectDevice(device.Pcsc.Names);
                    }
                }
                else if (device.HidPnpId != null)
                {
                    Logger.Trace("{0}: HID devices not supported yet", device.DeviceId);
                }
                else if (device.CdcPnpId != null)
                {
                    Logger.Trace("{0}: CDC devices not supported yet", device.DeviceId);
                }
            }
            else if (device.Channel == "ble")
            {
                Logger.Trace("{0}: BLE devices not supported yet", device.DeviceId);
            }

            if (dev == null)
            {
                Logger.Trace("{0}: No internal driver for this device", device.DeviceId);
                dev = new DummyDirectDevice(device.DeviceId);
            }

            return dev;
        }

        private bool OpenUnderlyingDevice(Device device)
        {
            if (!device.Direct.Open())
            {
                Logger.Debug("{0}: Failed to open (or repon) the device for {0}", device.DeviceId);
                return false;
            }

            return true;
        }

        private void ExploreUnderlyingDevice(Device device)
        {
            string sn;
            if (Fetch(device.DeviceId, "SerialNumber", out sn))
                device.SerialNumber = sn;
            else
            {
                device.SerialNumber = device.Direct.GetSerialNumber();
                Store(device.DeviceId, "SerialNumber", device.SerialNumber);
            }

            string vendor_name;
            if (!Fetch(device.DeviceId, "VendorName", out vendor_name))
            {
                vendor_name = device.Direct.GetVendorName();
                Store(device.DeviceId, "VendorName", vendor_name);
            }

            string name;
            if (!Fetch(device.DeviceId, "ProductName", out name))
            {
                name = device.Direct.GetProductName();
                Store(device.DeviceId, "ProductName", name);
            }

            if (vendor_name != null && name != null)
            {
                device.FriendlyName = string.Format("{0} {1}", vendor_name, name);
                Logger.Debug("{0}: Set FriendlyName (Direct): {1}", device.DeviceId, device.FriendlyName);
            }
            else if (device.Pcsc != null && device.Pcsc.Names != null && device.Pcsc.Names.Length > 0)
            {
                string n0 = device.Pcsc.Names[0];
                Logger.Debug("{0}: Set FriendlyName (PC/SC): {1}", device.DeviceId, n0);

                string[] p = n0.Split(' ');
                if (p.Length > 2)
                    device.FriendlyName = string.Format("{0} {1}", p[0], p[1]);
            }

            if (!Fetch(device.DeviceId, "OriginalVendorName", out device.VendorName))
            {
                device.VendorName = device.Direct.GetOriginalVendorName();
                Logger.Debug("{0}: VendorName: {1}", device.DeviceId, device.VendorName);
                Store(device.DeviceId, "OriginalVendorName", device.VendorName);
            }

            if (!Fetch(device.DeviceId, "OriginalProductName", out device.ProductName))
            {
                device.ProductName = device.Direct.GetOriginalProductName();
                Logger.Debug("{0}: ProductName: {1}", device.DeviceId, device.ProductName);
                Store(device.DeviceId, "OriginalProductName", device.ProductName);
            }

            if (!Fetch(device.DeviceId, "ProductVariant", out device.ProductVariant))
            {
                device.ProductVariant = device.Direct.GetDetectedProductVariant();
                Logger.Debug("{0}: ProductVariant: {1}", device.DeviceId, device.ProductVariant);
                Store(device.DeviceId, "ProductVariant", device.ProductVariant);
            }

            if (!string.IsNullOrEmpty(device.ProductName) || !string.IsNullOrEmpty(name))
            {
                if (!string.IsNullOrEmpty(device.ProductName))
                    device.Name = device.ProductName;
                else if (!string.IsNullOrEmpty(name))
                    device.Name = name;
            }
            if (!string.IsNullOrEmpty(device.ProductVariant))
            {
                device.Name = device.Name + " " + device.ProductVariant;
                device.FriendlyName = device.FriendlyName + " " + device.ProductVariant;
            }

            if (!Fetch(device.DeviceId, "Firmware", out device.Firmware))
            {
                device.Firmware = device.Direct.GetFirmwareName();
                Logger.Debug("{0}: Firmware: {1}", device.DeviceId, device.Firmware);
                Store(device.DeviceId, "Firmware", device.Firmware);
            }

            if (!Fetch(device.DeviceId, "Hardware", out device.Hardware))
            {
                device.Hardware = device.Direct.GetHardwareReference();
                Logger.Debug("{0}: HardwareReference: {1}", device.DeviceId, device.Hardware);
                Store(device.DeviceId, "Hardware", device.Hardware);
            }

            if (!Fetch(device.DeviceId, "Characteristics", out device.Characteristics))
            {
                device.Characteristics = device.Direct.GetHardwareCharacteristics();
                Logger.Debug("{0}: HardwareCharacteristics: {1}", device.DeviceId, device.Characteristics);
                Store(device.DeviceId, "Characteristics", device.Characteristics);
            }

            if (!Fetch(device.DeviceId, "UniqueId", out device.UniqueId))
            {
                device.UniqueId = device.Direct.GetUniqueId();
                Logger.Debug("{0}: UniqueId: {1}", device.DeviceId, device.UniqueId);
                Store(device.DeviceId, "UniqueId", device.UniqueId);
            }

            if (!Fetch(device.DeviceId, "ConfigId", out device.ConfigId))
            {
                device.ConfigId = device.Direct.GetConfigurationId();
                Logger.Debug("{0}: ConfigId: {1}", device.DeviceId, device.ConfigId);
                Store(device.DeviceId, "ConfigId", device.ConfigId);
            }

#if GENUINE
            byte[] subject;
            if (!Fetch(device.DeviceId, "SealSubject", out subject))
            {
                if (!device.Direct.Control.GetSealSubject(out subject))
                {
                    Logger.Debug("{0}: Failed to get the subject of the Seal from the device", device.DeviceId);
                }
                else
                {
                    Store(device.DeviceId, "SealSubject", subject);
                }
            }

            if (subject != null)
                device.SealSubject = StrUtils.ToStr(subject);

            if (!Fetch(device.DeviceId, "SealSignature", out device.SealSignature))
            {
                if (!device.Direct.Control.ReadSealSignature(out device.SealSignature))
                {
                    Logger.Debug("{0}: Failed to get the signature of the Seal from the device", device.DeviceId);
                }
                else
                {
                    Store(device.DeviceId, "SealSignature", device.SealSignature);
                }
            }

            device.Direct.Release();

            if (subject != null && device.SealSignature != null)
            {
                string genuine;
                if (!Fetch(device.DeviceId, "Genuine", out genuine))
                {
                    device.Genuine = DirectDevice.IsSealValid(subject, device.SealSignature);
                    Store(device.DeviceId, "Genuine", device.Genuine ? "1" : "0");
                }
                else
                    device.Genuine = StrUtils.ReadBoolean(genuine);
            }
#endif
        }

        private void Forget(string DeviceId)
        {
            string filter = string.Format("{0}/", DeviceId);
            List<string> to_remove = new List<string>();

            to_remove.Clear();
            foreach (var item in cacheRawEntries.Keys)
            {
                if (item.StartsWith(filter))
                {
                    to_remove.Add(item);
                }
            }
            foreach (var item in to_remove)
            {
                cacheRawEntries.Remove(item);
            }

            to_remove.Clear();
            foreach (var item in cacheStringEntries.Keys)
            {
                if (item.StartsWith(filter))
                {
                    to_remove.Add(item);
                }
            }
            foreach (var item in to_remove)
            {
                cacheStringEntries.Remove(item);
            }
        }

        // Internal info cache for realized Devices
        private Dictionary<string, byte[]> cacheRawEntries = new Dictionary<string, byte[]>();
        private Dictionary<string, string> cacheStringEntries = new Dictionary<string, string>();

        private void Store(string DeviceId, string Entry, byte[] Value)
        {
            string FullEntry = string.Format("{0}/{1}", DeviceId, Entry);

            cacheRawEntries[FullEntry] = Value;
        }

        private void Store(string DeviceId, string Entry, string Value)
        {
            string FullEntry = string.Format("{0}/{1}", DeviceId, Entry);

            cacheStringEntries[FullEntry] = Value;
        }

        private bool Fetch(string DeviceId, string Entry, out byte[] Value)
        {
            string FullEntry = string.Format("{0}/{1}", DeviceId, Entry);

            if (!cacheRawEntries.ContainsKey(FullEntry))
            {
                Value = null;
                return false;
            }

            Value = cacheRawEntries[FullEntry];

            return true;
        }

        private bool Fetch(string DeviceId, string Entry, out string Value)
        {
            string FullEntry = string.Format("{0}/{1}", DeviceId, Entry);

            if (!cacheStringEntries.ContainsKey(FullEntry))
            {
                Value = null;
                return false;
            }

            Value = cacheStringEntries[FullEntry];

            return true;
        }

        private void AssociateControllers()
        {
            foreach (var item in deviceList)
            {
                Device device = item.Value;

                Logger.Debug("{0}: Processing...", device.DeviceId);

                if (directDeviceList.ContainsKey(device.DeviceId))
                {
                    var u = directDeviceList[device.DeviceId];
                    if (u.Active())
                    {
                        Logger.Debug("{0}: Reusing existing device (already open)", device.DeviceId);
                        device.Set(u);
                    }
                    else if (u.Open())
                    {
                        Logger.Debug("{0}: Reusing existing device (successfully open)", device.DeviceId);
                        device.Set(u);
                    }
                    else
                    {
                        Logger.Debug("{0}: Re-creating controller", device.DeviceId);
                        u.Close();
                        u.Dispose();

                        device.Set(CreateUnderlyingDirectDevice(device));
                        directDeviceList[device.DeviceId] = device.Direct;
                    }
                }
                else
                {
                    Logger.Debug("{0}: Creating controller", device.DeviceId);
                    device.Set(CreateUnderlyingDirectDevice(device));
                    directDeviceList[device.DeviceId] = device.Direct;
                }

                if (OpenUnderlyingDevice(device))
                {
                    ExploreUnderlyingDevice(device);
                }
            }

            var to_delete = new List<string>();

            foreach (var item in directDeviceList)
            {
                if (!deviceList.ContainsKey(item.Key))
                {
                    Logger.Trace("{0}: Device removed, dropping controller", item.Key);
                    if (item.Value != null)
                        item.Value.Close();
                    to_delete.Add(item.Key);
                }
            }

            foreach (string k in to_delete)
            {
                Forget(k);
                directDeviceList.Remove(k);
            }
        }

        public void UpdateList()
        {
            lock (listsLocker)
            {
                Logger.Debug("Enumerating devices...");

                deviceList.Clear();

                if (withUsb)
                {
                    foreach (var item in GetUsbDeviceList())
                    {
                        Logger.Debug("+ device {0} ({1})", item.Key, item.Value.Name);
                        deviceList[item.Key] = item.Value;
                    }
                }

                if (withBle)
                {
                    foreach (var item in GetBleDeviceList())
                    {
                        deviceList[item.Key] = item.Value;
                    }
                }

                Logger.Debug("Total {0} device(s) found", deviceList.Count);

                AssociateControllers();
            }
        }

        public override string ToString()
        {
            Device[] list = null;
            lock (listsLocker)
            {
                list = deviceList.Values.ToArray();
            }
            return JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.Indented);
        }

    }
}
