using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace VeldaNix.LibCs.Windows.WMI
{
    /// <summary>A device seen by WMI (Windows Management Instrumentation).</summary>
    public class DeviceInfo
    {
        public string DeviceId = "";
        public string PnpDeviceId = "";
        public string HardwareId = "";

        /// <summary>The instance part of the PnP id (after the last backslash).</summary>
        public string GetHidInstanceId()
        {
            return PnpDeviceId.Substring(PnpDeviceId.LastIndexOf('\\') + 1);
        }

        internal static List<ManagementBaseObject> Query(string wql)
        {
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
                foreach (ManagementBaseObject o in searcher.Get())
                    result.Add(o);
            return result;
        }

        internal static List<DeviceInfo> Enum(string wql)
        {
            List<DeviceInfo> result = new List<DeviceInfo>();
            foreach (ManagementBaseObject o in Query(wql))
                result.Add(new DeviceInfo { DeviceId = Value(o, "DeviceID"), PnpDeviceId = Value(o, "PNPDeviceID"), HardwareId = Value(o, "HardwareID") });
            return result;
        }

        /// <summary>A property as text ("" when absent; the first entry of a list).</summary>
        internal static string Value(ManagementBaseObject o, string name)
        {
            foreach (PropertyData p in o.Properties)
            {
                if (p.Name != name)
                    continue;
                string[] list = p.Value as string[];
                if (list != null)
                    return (list.Length > 0) ? list[0] : "";
                return (p.Value == null) ? "" : p.Value.ToString();
            }
            return "";
        }
    }
}

namespace VeldaNix.LibCs.Windows
{
    internal static class Platform
    {
        public static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>The 4 hex digits after a key such as "VID_" in a hardware id.</summary>
        public static string HexField(string id, string key)
        {
            int i = id.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            return (i < 0 || i + key.Length + 4 > id.Length) ? "" : id.Substring(i + key.Length, 4).ToUpper();
        }

        public static ushort HexValue(string id, string key)
        {
            string s = HexField(id, key);
            return (s == "") ? (ushort) 0 : Convert.ToUInt16(s, 16);
        }
    }

    /// <summary>The USB devices (and interfaces of composite devices) present. Windows only: the list is empty elsewhere.</summary>
    public static class USB
    {
        public class DeviceInfo : WMI.DeviceInfo
        {
            public ushort wVendorId, wProductId;
            public string VendorId = "", ProductId = "", VersionId = "";
            public string ParentPnpDeviceId = "", FriendlyLocationPath = "", Name = "", FriendlyName = "";
            public string SerialNumber = "", Version = "", Status = "", Service = "", Mode = "";
        }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNode(out int devInst, string deviceId, int flags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out int parentInst, int devInst, int flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_ID(int devInst, StringBuilder buffer, int length, int flags);

        public static List<DeviceInfo> EnumDevices()
        {
            List<DeviceInfo> result = new List<DeviceInfo>();
            if (!Platform.IsWindows)
                return result;

            foreach (ManagementBaseObject o in WMI.DeviceInfo.Query("SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\%'"))
            {
                DeviceInfo d = new DeviceInfo();
                d.DeviceId = d.PnpDeviceId = WMI.DeviceInfo.Value(o, "PNPDeviceID");
                d.HardwareId = WMI.DeviceInfo.Value(o, "HardwareID");
                d.Name = d.FriendlyName = WMI.DeviceInfo.Value(o, "Name");
                d.Status = WMI.DeviceInfo.Value(o, "Status");
                d.Service = WMI.DeviceInfo.Value(o, "Service");
                d.VendorId = Platform.HexField(d.HardwareId, "VID_");
                d.ProductId = Platform.HexField(d.HardwareId, "PID_");
                d.VersionId = Platform.HexField(d.HardwareId, "REV_");
                d.wVendorId = Platform.HexValue(d.HardwareId, "VID_");
                d.wProductId = Platform.HexValue(d.HardwareId, "PID_");
                if (d.VersionId != "")
                    d.Version = d.VersionId.Substring(0, 2).TrimStart('0').PadLeft(1, '0') + "." + d.VersionId.Substring(2);
                d.SerialNumber = d.GetHidInstanceId();

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + d.PnpDeviceId))
                {
                    if (key != null)
                    {
                        d.FriendlyName = (key.GetValue("FriendlyName") ?? d.FriendlyName).ToString();
                        d.FriendlyLocationPath = (key.GetValue("LocationInformation") ?? "").ToString();
                        d.Mode = (key.GetValue("Class") ?? "").ToString();
                        if (d.Mode == "SmartCardReader")
                            d.Mode = "PC/SC";
                    }
                }

                // An interface of a composite device (&MI_xx) belongs to its parent
                int inst, parent;
                StringBuilder parentId = new StringBuilder(256);
                if (d.PnpDeviceId.Contains("&MI_") && CM_Locate_DevNode(out inst, d.PnpDeviceId, 0) == 0
                    && CM_Get_Parent(out parent, inst, 0) == 0 && CM_Get_Device_ID(parent, parentId, parentId.Capacity, 0) == 0)
                    d.ParentPnpDeviceId = parentId.ToString();

                result.Add(d);
            }
            return result;
        }
    }

    /// <summary>The HID devices present. Windows only: the list is empty elsewhere.</summary>
    public static class HID
    {
        public static List<WMI.DeviceInfo> EnumDevices()
        {
            if (!Platform.IsWindows)
                return new List<WMI.DeviceInfo>();
            return WMI.DeviceInfo.Enum("SELECT * FROM Win32_PnPEntity WHERE ClassGuid='{745a17a0-74d3-11d0-b6fe-00a0c9140146}'");
        }
    }

    /// <summary>The serial ports present. Off Windows only the port names are known.</summary>
    public static class SERIAL
    {
        public class CommPort
        {
            public string PortName;
        }

        public static List<WMI.DeviceInfo> EnumDevices()
        {
            if (Platform.IsWindows)
                return WMI.DeviceInfo.Enum("SELECT * FROM Win32_SerialPort");
            List<WMI.DeviceInfo> result = new List<WMI.DeviceInfo>();
            foreach (CommPort port in EnumCommPorts())
                result.Add(new WMI.DeviceInfo { DeviceId = port.PortName });
            return result;
        }

        /// <summary>The serial ports that the OS lists (the registry's SERIALCOMM on Windows, /dev/tty* elsewhere).</summary>
        public static List<CommPort> EnumCommPorts()
        {
            List<CommPort> result = new List<CommPort>();
            foreach (string name in SerialPort.GetPortNames())
                result.Add(new CommPort { PortName = name });
            return result;
        }
    }
}
