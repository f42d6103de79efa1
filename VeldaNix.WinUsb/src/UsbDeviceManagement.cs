/*
 * Finds USB devices and reports them as DeviceDetails records, choosing a backend by operating
 * system. On Unix and macOS it walks every device LibUsbDotNet has registered, regardless of the
 * GUID, opening each to read its strings and log its descriptors; elsewhere it hands the GUID to
 * the Windows device-management helper. The public overloads all go through one private dispatcher
 * and reshape its list into an array or into path names, returning false only when that list is
 * null.
 */
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using VeldaNix.LibCs;
using static VeldaNix.LibCs.Windows.DeviceManagement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VeldaNix.WinUsb
{
    public static class UsbDeviceManagement
    {
        /// <summary>
        /// Shared by all methods; messages are tagged with this class's full name.
        /// </summary>
        static VeldaNix.LibCs.Logger logger = new VeldaNix.LibCs.Logger(typeof(UsbDeviceManagement).FullName);

        /// <summary>
        /// The guid is not used here, so every registered device is considered. Devices that fail
        /// to open are skipped, so the result may be shorter than AllDevices, and it is empty
        /// rather than null when none open.
        /// </summary>
        private static List<DeviceDetails> FindDeviceFromGuidLinux(Guid guid)
        {
            List<DeviceDetails> detailsDeviceList = new List<DeviceDetails>();

            UsbRegDeviceList allDevices = UsbDevice.AllDevices;

            foreach (UsbRegistry usbRegistry in allDevices)
            {
                // Vid and Pid are shown as four uppercase hex digits, e.g. 255 becomes "00FF".
                logger.debug("Device {0}, VID = {1}, PID = {2}", allDevices.IndexOf(usbRegistry), usbRegistry.Vid.ToString("X4"), usbRegistry.Pid.ToString("X4"));

                UsbDevice usbDevice;
                // Details are filled only after opening because the manufacturer and product
                // strings come from the opened device's Info.
                if (usbRegistry.Open(out usbDevice))
                {
                    DeviceDetails d = new DeviceDetails();
                    d.PathName = usbRegistry.SymbolicName;
                    d.Manufacturer = usbDevice.Info.ManufacturerString;
                    d.Description = usbDevice.Info.ProductString;
                    d.VID = (UInt16)usbRegistry.Vid;
                    d.PID = (UInt16)usbRegistry.Pid;
                    detailsDeviceList.Add(d);

                    logger.debug(usbDevice.Info.ToString());
                    // These nested loops only log config, interface and endpoint descriptors; they
                    // add nothing to the result.
                    for (int i = 0; i < usbDevice.Configs.Count; i++)
                    {
                        UsbConfigInfo usbConfigInfo = usbDevice.Configs[i];
                        logger.debug(usbConfigInfo.ToString());
                        ReadOnlyCollection<UsbInterfaceInfo> interfaceInfos = usbConfigInfo.InterfaceInfoList;
                        for (int k = 0; k < interfaceInfos.Count; k++)
                        {
                            UsbInterfaceInfo interfaceInfo = interfaceInfos[k];
                            logger.debug(interfaceInfo.ToString());
                            ReadOnlyCollection<UsbEndpointInfo> endpointInfos = interfaceInfo.EndpointInfoList;
                            for (int m = 0; m < endpointInfos.Count; m++)
                            {
                                logger.debug(endpointInfos[m].ToString());
                            }
                        }
                    }

                    // Closed once its data has been copied.
                    usbDevice.Close();
                }
            }
            return detailsDeviceList;
        }

        private static List<DeviceDetails> FindDeviceFromGuidWindows(Guid guid)
        {
            List<DeviceDetails> detailsDeviceList = new List<DeviceDetails>();

            // The helper fills the list through the ref parameter and may replace it.
            VeldaNix.LibCs.Windows.DeviceManagement.FindDeviceFromGuid(guid, ref detailsDeviceList);

            return detailsDeviceList;
        }

        private static List<DeviceDetails> FindDeviceFromGuid(Guid guid)
        {
            // Unix and MacOSX both take the LibUsb path; any other platform value, such as
            // Win32NT, takes the Windows path.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                    return FindDeviceFromGuidLinux(guid);
                case PlatformID.MacOSX:
                    return FindDeviceFromGuidLinux(guid);
                default:
                    return FindDeviceFromGuidWindows(guid);
            }
        }

        public static bool FindDeviceFromGuid(Guid guid, ref List<DeviceDetails> deviceDetails)
        {
            // The ref argument is overwritten before the null check, so a false return leaves it
            // null.
            deviceDetails = FindDeviceFromGuid(guid);

            if (deviceDetails == null)
                return false;

            return true;
        }

        public static bool FindDeviceFromGuid(Guid guid, ref DeviceDetails[] deviceDetails)
        {
            List<DeviceDetails> l = FindDeviceFromGuid(guid);

            // On false the caller's array keeps its previous value.
            if (l == null)
                return false;

            deviceDetails = l.ToArray();
            return true;
        }

        public static bool FindDeviceFromGuid(Guid guid, ref List<String> devicePathNames)
        {
            List<DeviceDetails> detailsDeviceList = FindDeviceFromGuid(guid);

            if (detailsDeviceList == null)
                return false;

            // Path names keep the device list's order; an empty device list gives true with an
            // empty list.
            devicePathNames = new List<string>();
            foreach (DeviceDetails device in detailsDeviceList)
                devicePathNames.Add(device.PathName);

            return true;
        }

        public static bool FindDeviceFromGuid(Guid guid, ref String[] devicePathNames)
        {
            List<String> l = null;

            // Builds on the path-name list overload; on false the caller's array is untouched.
            if (!FindDeviceFromGuid(guid, ref l))
                return false;

            devicePathNames = l.ToArray();
            return true;
        }
    }
}
