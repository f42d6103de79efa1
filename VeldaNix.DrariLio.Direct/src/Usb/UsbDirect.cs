/*
 * Lists USB devices that expose the DrariLio Direct interface GUID and hands out one shared
 * WinUsbDevice per device path. EnumDevices asks UsbDeviceManagement for every device on that
 * GUID, then keeps only the paths whose manufacturer string passes a platform-specific filter.
 * GetDeviceByPath takes one of those paths and returns a cached WinUsbDevice, creating it on first
 * use. The cache is a static dictionary shared by all callers and guarded by a single lock.
 */
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using static VeldaNix.LibCs.Windows.DeviceManagement;
using VeldaNix.WinUsb;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace VeldaNix.DrariLio.Direct.Usb
{
    /// <summary>
    /// This class exposes static methods to enumerate DrariLio Direct devices on USB bus.
    /// </summary>
    public static class UsbDirect
    {
        /// <summary>
        /// Interface class GUID handed to UsbDeviceManagement.FindDeviceFromGuid to select
        /// candidate devices.
        /// </summary>
        public const string VeldaNixDirectGUID = "{c3b50bd1-8d68-4196-8fcc-04b8a3b4837e}";
        private static Logger logger = new Logger(typeof(UsbDirect).FullName);

        /// <summary>
        /// Enumerate DrariLio Direct devices on USB bus
        /// </summary>
        /// <returns>A list of device identifiers.</returns>
        public static List<string> EnumDevices()
        {
            List<string> ret = new List<string>();

            logger.debug("Looking for DrariLio Direct devices on USB...");

            // Filled by FindDeviceFromGuid through its ref parameter; only read when that call
            // reports success.
            List<DeviceDetails> deviceDetailsList = new List<DeviceDetails>();

            // First, scan the list of USB devices which implement the DrariLio Direct GUID
            if (!UsbDeviceManagement.FindDeviceFromGuid(new Guid(VeldaNixDirectGUID), ref deviceDetailsList))
            {
                logger.debug("No DrariLio Direct device found on USB");
                return ret;
            }

            foreach (DeviceDetails d in deviceDetailsList)
            {
                // The platform check runs per device, so an unsupported platform throws only when
                // at least one candidate device was found.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    if (d.Manufacturer != null)
                    {
                        if (d.Manufacturer.ToLower().Contains("winusb"))
                        {
                            ret.Add(d.PathName);
                        }
                    }
                }
                else if ((Environment.OSVersion.Platform == PlatformID.Unix) || (Environment.OSVersion.Platform == PlatformID.MacOSX))
                {
                    if (d.Manufacturer != null)
                    {
                        // On Unix and macOS a manufacturer containing "veldanix" is accepted as
                        // well as "winusb"; the match is case-insensitive because the string is
                        // lowered first.
                        if (d.Manufacturer.ToLower().Contains("winusb") || d.Manufacturer.ToLower().Contains("veldanix"))
                        {
                            ret.Add(d.PathName);
                        }
                    }
                }
                else
                {
                    throw new Exception("Unsupported platform");
                }
            }

            // Reached when candidates existed but none passed the manufacturer filter;
            // WinUsb.Lib.Close() is called before returning the empty list.
            if (ret.Count == 0)
            {
                logger.debug("No DrariLio Direct device identified on USB");
                WinUsb.Lib.Close();
                return ret;
            }

            logger.debug("Found {0} DrariLio Direct device(s) on USB:", ret.Count);
            foreach (string s in ret)
            {
                logger.debug("\t{0}", s);
            }

            return ret;
        }

        private static object locker = new object();
        /// <summary>
        /// Cache keyed by the exact device path string with the default, case-sensitive comparer,
        /// so two spellings of one path give two instances.
        /// </summary>
        private static Dictionary<string, WinUsbDevice> devices = new Dictionary<string, WinUsbDevice>();

        /// <summary>
        /// Returns the cached instance for a path or creates and caches a new one, all inside the
        /// lock so concurrent callers for one path share a single instance.
        /// </summary>
        public static WinUsbDevice GetDeviceByPath(string devicePath)
        {
            lock (locker)
            {
                if (devices.ContainsKey(devicePath))
                {
                    logger.debug("Re-using a previous WinUSB device instance");
                    return devices[devicePath];
                }

                try
                {
                    logger.debug("Creating a new WinUSB device instance");
                    WinUsbDevice winusb = WinUsbDevice.Create(devicePath);

                    logger.debug("Adding this instance to the list");
                    devices[devicePath] = winusb;
                    return winusb;
                }
                catch (Exception e)
                {
                    // A failed creation is logged and yields null without being cached, so a later
                    // call with the same path tries WinUsbDevice.Create again.
                    logger.error("Exception {0} while creating device {1}", e.Message, devicePath);
                    return null;
                }
            }
        }
    }
}
