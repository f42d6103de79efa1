/*
 * Stand-in for the LibUsbDotNet package, which is not served here: a small wrapper over the native
 * libusb-1.0 (Debian libusb-1.0-0, loaded by its soname libusb-1.0.so.0), holding only the members
 * that VeldaNix.WinUsb (LibUsbDevice, UsbDeviceManagement) and the Companion's DeviceListObject call:
 * listing the devices, reading their descriptors and strings, opening and closing them, and bulk or
 * interrupt transfers on their endpoints. A machine with no USB device lists none.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using LibUsbDotNet.Descriptors;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    internal static class Native
    {
        const string Lib = "libusb-1.0.so.0";

        [DllImport(Lib)] internal static extern int libusb_init(out IntPtr ctx);
        [DllImport(Lib)] internal static extern void libusb_exit(IntPtr ctx);
        [DllImport(Lib)] internal static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport(Lib)] internal static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport(Lib)] internal static extern byte libusb_get_bus_number(IntPtr dev);
        [DllImport(Lib)] internal static extern byte libusb_get_device_address(IntPtr dev);
        [DllImport(Lib)] internal static extern int libusb_get_device_descriptor(IntPtr dev, out UsbDeviceDescriptor desc);
        [DllImport(Lib)] internal static extern int libusb_get_config_descriptor(IntPtr dev, byte index, out IntPtr config);
        [DllImport(Lib)] internal static extern void libusb_free_config_descriptor(IntPtr config);
        [DllImport(Lib)] internal static extern int libusb_open(IntPtr dev, out IntPtr handle);
        [DllImport(Lib)] internal static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] internal static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, [In, Out] byte[] data, int length);
        [DllImport(Lib)] internal static extern int libusb_control_transfer(IntPtr handle, byte requestType, byte request, ushort value, ushort index, [In, Out] byte[] data, ushort length, uint timeout);
        [DllImport(Lib)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, [In, Out] byte[] data, int length, out int transferred, uint timeout);
        [DllImport(Lib)] internal static extern int libusb_interrupt_transfer(IntPtr handle, byte endpoint, [In, Out] byte[] data, int length, out int transferred, uint timeout);
    }

    public class UsbDevice
    {
        static readonly object locker = new object();
        static IntPtr context;
        static int openCount;
        internal IntPtr handle;

        public UsbDeviceInfo Info { get; private set; }
        public ReadOnlyCollection<UsbConfigInfo> Configs { get; private set; }
        public bool IsOpen { get { return handle != IntPtr.Zero; } }

        /// <summary>Takes an opened handle of the device; reads its descriptors and strings (first language).</summary>
        internal UsbDevice(IntPtr device, IntPtr handle)
        {
            this.handle = handle;
            openCount++;
            UsbDeviceDescriptor d;
            Native.libusb_get_device_descriptor(device, out d);
            // String descriptor 0 lists the languages; libusb reads the strings in the first one
            byte[] langs = new byte[4];
            ushort langId = Native.libusb_control_transfer(handle, 0x80, 6, 0x0300, 0, langs, 4, 1000) == 4 ? BitConverter.ToUInt16(langs, 2) : (ushort)0;
            Info = new UsbDeviceInfo { Descriptor = d, ManufacturerString = GetString(d.ManufacturerStringIndex), ProductString = GetString(d.ProductStringIndex), SerialString = GetString(d.SerialStringIndex), CurrentCultureLangID = langId };
            List<UsbConfigInfo> configs = new List<UsbConfigInfo>();
            for (byte n = 0; n < d.ConfigurationCount; n++)
            {
                IntPtr p;
                if (Native.libusb_get_config_descriptor(device, n, out p) != 0)
                    continue;
                UsbConfigDescriptor c = Read<UsbConfigDescriptor>(p, 0);
                List<UsbInterfaceInfo> interfaces = new List<UsbInterfaceInfo>();
                for (int i = 0; i < c.InterfaceCount; i++)
                {
                    // libusb_interface is { altsetting*, int }: two pointer-sized slots; the first alternate setting is taken
                    UsbInterfaceDescriptor id = Read<UsbInterfaceDescriptor>(Marshal.ReadIntPtr(c.interfaces, i * 2 * IntPtr.Size), 0);
                    List<UsbEndpointInfo> endpoints = new List<UsbEndpointInfo>();
                    for (int e = 0; e < id.EndpointCount; e++)
                        endpoints.Add(new UsbEndpointInfo { Descriptor = Read<UsbEndpointDescriptor>(id.endpoints, e) });
                    interfaces.Add(new UsbInterfaceInfo { Descriptor = id, EndpointInfoList = endpoints.AsReadOnly() });
                }
                configs.Add(new UsbConfigInfo { Descriptor = c, ConfigString = GetString(c.StringIndex), InterfaceInfoList = interfaces.AsReadOnly() });
                Native.libusb_free_config_descriptor(p);
            }
            Configs = configs.AsReadOnly();
        }

        static T Read<T>(IntPtr array, int index)
        {
            return (T)Marshal.PtrToStructure(array + index * Marshal.SizeOf(typeof(T)), typeof(T));
        }

        string GetString(byte index)
        {
            if (index == 0)
                return null;
            byte[] buffer = new byte[256];
            int n = Native.libusb_get_string_descriptor_ascii(handle, index, buffer, buffer.Length);
            return n < 0 ? null : Encoding.ASCII.GetString(buffer, 0, n);
        }

        /// <summary>Calls visit for each device present until it returns true (none when libusb can't start).</summary>
        internal static void ForEach(Func<IntPtr, bool> visit)
        {
            lock (locker)
            {
                if (context == IntPtr.Zero && Native.libusb_init(out context) != 0)
                    context = IntPtr.Zero;
                if (context == IntPtr.Zero)
                    return;
                IntPtr list;
                long count = (long)Native.libusb_get_device_list(context, out list);
                try
                {
                    for (int i = 0; i < count; i++)
                        if (visit(Marshal.ReadIntPtr(list, i * IntPtr.Size)))
                            break;
                }
                finally
                {
                    if (count >= 0)
                        Native.libusb_free_device_list(list, 1);
                }
            }
        }

        public static UsbRegDeviceList AllDevices
        {
            get
            {
                UsbRegDeviceList list = new UsbRegDeviceList();
                ForEach(device => { list.Add(new UsbRegistry(device)); return false; });
                return list;
            }
        }

        /// <summary>Opens the first device that matches; null if there is none or it can't be opened.</summary>
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            foreach (UsbRegistry registry in AllDevices)
            {
                UsbDevice device;
                if (registry.Vid == finder.Vid && registry.Pid == finder.Pid)
                    return registry.Open(out device) ? device : null;
            }
            return null;
        }

        public bool Close()
        {
            lock (locker)
            {
                if (handle == IntPtr.Zero)
                    return false;
                Native.libusb_close(handle);
                handle = IntPtr.Zero;
                openCount--;
                return true;
            }
        }

        /// <summary>Releases libusb once no device is open any more (it is shared by every device).</summary>
        public static void Exit()
        {
            lock (locker)
            {
                if (context != IntPtr.Zero && openCount == 0)
                {
                    Native.libusb_exit(context);
                    context = IntPtr.Zero;
                }
            }
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpointID)
        {
            return new UsbEndpointReader(this, (byte)endpointID);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointID)
        {
            return new UsbEndpointWriter(this, (byte)endpointID);
        }

        internal bool IsInterrupt(byte endpointID)
        {
            foreach (UsbConfigInfo c in Configs)
                foreach (UsbInterfaceInfo i in c.InterfaceInfoList)
                    foreach (UsbEndpointInfo e in i.EndpointInfoList)
                        if (e.Descriptor.EndpointID == endpointID)
                            return (e.Descriptor.Attributes & 3) == (byte)EndpointType.Interrupt;
            return false;
        }
    }

    /// <summary>Bulk or interrupt transfers on one endpoint, after the endpoint's type in the descriptors.</summary>
    public abstract class UsbEndpointBase
    {
        readonly UsbDevice device;
        readonly byte endpointID;
        readonly bool interrupt;

        internal UsbEndpointBase(UsbDevice device, byte endpointID)
        {
            this.device = device;
            this.endpointID = endpointID;
            interrupt = device.IsInterrupt(endpointID);
        }

        protected ErrorCode Transfer(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (!device.IsOpen)
                return ErrorCode.DeviceNotFound;
            if (interrupt)
                return (ErrorCode)Native.libusb_interrupt_transfer(device.handle, endpointID, buffer, buffer.Length, out transferLength, (uint)timeout);
            return (ErrorCode)Native.libusb_bulk_transfer(device.handle, endpointID, buffer, buffer.Length, out transferLength, (uint)timeout);
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(UsbDevice device, byte endpointID) : base(device, endpointID) { }

        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            return Transfer(buffer, timeout, out transferLength);
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(UsbDevice device, byte endpointID) : base(device, endpointID) { }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            return Transfer(buffer, timeout, out transferLength);
        }
    }
}

namespace LibUsbDotNet.Main
{
    /// <summary>The libusb-1.0 return codes.</summary>
    public enum ErrorCode { None = 0, IoError = -1, InvalidParam = -2, AccessDenied = -3, DeviceNotFound = -4, NotFound = -5, ResourceBusy = -6, IoTimedOut = -7, Overflow = -8, Pipe = -9, Interrupted = -10, InsufficientMemory = -11, NotSupported = -12, Other = -99 }

    /// <summary>The transfer type in the low two bits of an endpoint's bmAttributes.</summary>
    public enum EndpointType : byte { Control, Isochronous, Bulk, Interrupt }

    /// <summary>Endpoint addresses (0x81..0x8F in, 0x01..0x0F out).</summary>
    public enum ReadEndpointID : byte { }
    public enum WriteEndpointID : byte { }

    public class UsbDeviceFinder
    {
        public int Vid { get; private set; }
        public int Pid { get; private set; }

        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }
    }

    /// <summary>Reads VID and PID out of a name such as "USB\VID_1C34&amp;PID_7241\1-4" (0 when absent).</summary>
    public class UsbSymbolicName
    {
        public int Vid { get; private set; }
        public int Pid { get; private set; }

        public static UsbSymbolicName Parse(string name)
        {
            Match m = Regex.Match(name, "VID_([0-9A-F]{4}).PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            if (!m.Success)
                return new UsbSymbolicName();
            return new UsbSymbolicName { Vid = Convert.ToInt32(m.Groups[1].Value, 16), Pid = Convert.ToInt32(m.Groups[2].Value, 16) };
        }
    }

    public class UsbRegDeviceList : List<UsbRegistry> { }

    /// <summary>One device found by UsbDevice.AllDevices, known by its bus and address.</summary>
    public class UsbRegistry
    {
        readonly byte bus, address;
        readonly UsbDeviceDescriptor descriptor;

        internal UsbRegistry(IntPtr device)
        {
            bus = Native.libusb_get_bus_number(device);
            address = Native.libusb_get_device_address(device);
            Native.libusb_get_device_descriptor(device, out descriptor);
        }

        public int Vid { get { return descriptor.VendorID; } }
        public int Pid { get { return descriptor.ProductID; } }

        /// <summary>bcdDevice read as decimal digits: 0x0102 gives 102.</summary>
        public int Rev
        {
            get
            {
                int rev = 0;
                for (int shift = 12; shift >= 0; shift -= 4)
                    rev = rev * 10 + ((descriptor.BcdDevice >> shift) & 0xF);
                return rev;
            }
        }

        public string SymbolicName { get { return string.Format(@"USB\VID_{0:X4}&PID_{1:X4}\{2}-{3}", Vid, Pid, bus, address); } }
        public string DevicePath { get { return string.Format("/dev/bus/usb/{0:000}/{1:000}", bus, address); } }

        /// <summary>The product string (null when the device can't be opened).</summary>
        public string Name
        {
            get
            {
                UsbDevice device;
                if (!Open(out device))
                    return null;
                device.Close();
                return device.Info.ProductString;
            }
        }

        public override int GetHashCode()
        {
            return (bus << 8) | address;
        }

        public bool Open(out UsbDevice usbDevice)
        {
            UsbDevice opened = null;
            UsbDevice.ForEach(device =>
            {
                IntPtr handle;
                if (Native.libusb_get_bus_number(device) != bus || Native.libusb_get_device_address(device) != address)
                    return false;
                if (Native.libusb_open(device, out handle) == 0)
                    opened = new UsbDevice(device, handle);
                return true;
            });
            usbDevice = opened;
            return opened != null;
        }
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbDeviceInfo
    {
        public UsbDeviceDescriptor Descriptor { get; internal set; }
        public string ManufacturerString { get; internal set; }
        public string ProductString { get; internal set; }
        public string SerialString { get; internal set; }
        public ushort CurrentCultureLangID { get; internal set; }
    }

    public class UsbConfigInfo
    {
        public UsbConfigDescriptor Descriptor { get; internal set; }
        public string ConfigString { get; internal set; }
        public ReadOnlyCollection<UsbInterfaceInfo> InterfaceInfoList { get; internal set; }
    }

    public class UsbInterfaceInfo
    {
        public UsbInterfaceDescriptor Descriptor { get; internal set; }
        public ReadOnlyCollection<UsbEndpointInfo> EndpointInfoList { get; internal set; }
    }

    public class UsbEndpointInfo
    {
        public UsbEndpointDescriptor Descriptor { get; internal set; }
    }
}

namespace LibUsbDotNet.Descriptors
{
    // Laid out as libusb-1.0's descriptor structs, which libusb fills in directly.

    [StructLayout(LayoutKind.Sequential)]
    public struct UsbDeviceDescriptor
    {
        byte length, type;
        public ushort BcdUsb;
        public byte Class, SubClass, Protocol, MaxPacketSize0;
        public ushort VendorID, ProductID, BcdDevice;
        internal byte ManufacturerStringIndex, ProductStringIndex, SerialStringIndex, ConfigurationCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UsbConfigDescriptor
    {
        byte length, type;
        ushort totalLength;
        internal byte InterfaceCount;
        byte configID;
        internal byte StringIndex;
        public byte Attributes, MaxPower;
        internal IntPtr interfaces;
        IntPtr extra;
        int extraLength;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UsbInterfaceDescriptor
    {
        byte length, type, interfaceID, alternateID;
        internal byte EndpointCount;
        public byte Class, SubClass, Protocol;
        byte stringIndex;
        internal IntPtr endpoints;
        IntPtr extra;
        int extraLength;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UsbEndpointDescriptor
    {
        byte length, type;
        public byte EndpointID, Attributes;
        public ushort MaxPacketSize;
        public byte Interval;
        byte refresh, synchAddress;
        IntPtr extra;
        int extraLength;
    }
}
