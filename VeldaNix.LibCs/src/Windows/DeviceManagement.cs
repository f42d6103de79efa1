using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>Device interfaces of a class, through SetupAPI (Windows only).</summary>
    public static class DeviceManagement
    {
        public class DeviceDetails
        {
            public string PathName;
            public string Manufacturer;
            public string Description;
            public ushort VID;
            public ushort PID;
        }

        private const int DIGCF_PRESENT = 0x02;
        private const int DIGCF_DEVICEINTERFACE = 0x10;
        private const int SPDRP_DEVICEDESC = 0x00;
        private const int SPDRP_HARDWAREID = 0x01;
        private const int SPDRP_MFG = 0x0B;

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public int cbSize;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, IntPtr detailData, int detailDataSize, out int requiredSize, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, int property, out int propertyRegDataType, byte[] propertyBuffer, int propertyBufferSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>Adds to the list the present devices that expose this interface class. False off Windows or when SetupAPI fails.</summary>
        public static bool FindDeviceFromGuid(Guid interfaceGuid, ref List<DeviceDetails> list)
        {
            if (!Platform.IsWindows)
                return false;

            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref interfaceGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (deviceInfoSet == new IntPtr(-1))
                return false;

            if (list == null)
                list = new List<DeviceDetails>();
            try
            {
                SP_DEVICE_INTERFACE_DATA interfaceData = new SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);
                for (int index = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref interfaceGuid, index, ref interfaceData); index++)
                {
                    SP_DEVINFO_DATA deviceData = new SP_DEVINFO_DATA();
                    deviceData.cbSize = Marshal.SizeOf(deviceData);
                    int size;
                    SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out size, ref deviceData);
                    IntPtr detail = Marshal.AllocHGlobal(size);
                    try
                    {
                        // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W: 4 bytes + one WCHAR, aligned
                        Marshal.WriteInt32(detail, (IntPtr.Size == 8) ? 8 : 6);
                        if (!SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, size, out size, ref deviceData))
                            continue;

                        DeviceDetails d = new DeviceDetails();
                        d.PathName = Marshal.PtrToStringUni(detail + 4);
                        d.Manufacturer = GetProperty(deviceInfoSet, ref deviceData, SPDRP_MFG);
                        d.Description = GetProperty(deviceInfoSet, ref deviceData, SPDRP_DEVICEDESC);
                        string hardwareId = GetProperty(deviceInfoSet, ref deviceData, SPDRP_HARDWAREID) ?? "";
                        d.VID = Platform.HexValue(hardwareId, "VID_");
                        d.PID = Platform.HexValue(hardwareId, "PID_");
                        list.Add(d);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(detail);
                    }
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return true;
        }

        /// <summary>A text property of the device (the first string of a list), or null.</summary>
        private static string GetProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceData, int property)
        {
            byte[] buffer = new byte[1024];
            int type, size;
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceData, property, out type, buffer, buffer.Length, out size))
                return null;
            return Encoding.Unicode.GetString(buffer, 0, size).Split('\0')[0];
        }
    }
}
