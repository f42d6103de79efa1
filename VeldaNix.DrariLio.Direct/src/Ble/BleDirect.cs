using System;
using System.Collections.Generic;
using System.Threading;

using VeldaNix.LibCs;
using VeldaNix.Bluetooth;
using VeldaNix.Bluetooth.BlueGecko;

namespace VeldaNix.DrariLio.Direct.Ble
{
    /// <summary>
    /// A DrariLio device seen by a BLE scan (BlueGecko adapter); it carries only what the scan tells
    /// </summary>
    public class BleDirectDevice : DirectDevice
    {
        public string Address { get; private set; }
        public string Name { get; private set; }
        public string Status { get; private set; }

        internal BleDirectDevice(BleInterface.BleDeviceInfo info) : base("ble:" + info.Address)
        {
            Address = info.Address.ToString();
            Name = info.GetNameString();
            Status = info.GetStatusString();
            descriptor = new DirectDeviceDescriptor { FriendlyName = Name };
        }
    }

    public static class BleDirect
    {
        public const int ScanDurationMs = 1000;

        private static readonly Logger logger = new Logger(typeof(BleDirect).FullName);

        /// <summary>
        /// Scan with the BlueGecko adapter and keep the devices named after a VeldaNix vendor; no adapter, no device
        /// </summary>
        public static List<BleDirectDevice> EnumDevices()
        {
            var result = new List<BleDirectDevice>();
            try
            {
                var adapter = new BgApiBleInterface(null);
                if (!adapter.Open())
                    return result;
                adapter.StartScan(null);
                Thread.Sleep(ScanDurationMs);
                adapter.StopScan();
                foreach (var info in adapter.ScanResult())
                {
                    string name = info.GetNameString();
                    if (name != null && Array.Exists(Library.VeldaNixAndCustomersVendorNames, v => name.StartsWith(v)))
                        result.Add(new BleDirectDevice(info));
                }
                adapter.Close();
            }
            catch (Exception e)
            {
                logger.debug("No BLE adapter ({0})", e.Message);
            }
            return result;
        }
    }
}
