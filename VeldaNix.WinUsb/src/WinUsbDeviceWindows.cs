/*
 * Wraps a USB device reached through a device path and the WinUSB library, filling the inherited
 * WinUsbDevice properties from its descriptors and carrying out the base class's endpoint reads,
 * writes and configuration. Open first obtains a system file handle, then a WinUSB handle plus a
 * DeviceInfo snapshot, and only after both succeed copies descriptor data into the device,
 * interface and endpoint objects. The two handles are the shared state: every descriptor, read,
 * write and policy call goes through the WinUSB handle, so Open must succeed before any endpoint
 * call. Close and Dispose release the WinUSB handle before the system handle.
 */
using System;

using Microsoft.Win32.SafeHandles;

namespace VeldaNix.WinUsb
{
public class WinUsbDeviceWindows :
    WinUsbDevice,
    IDisposable
{

/// <summary>
/// Set by Open and cleared by Close; IsOpen judges the open state from this handle alone.
/// </summary>
private SafeFileHandle deviceSystemHandle = null;
/// <summary>
/// Used for every string, pipe and policy call; it only holds a usable handle after
/// InitializeDevice succeeds in Open.
/// </summary>
private WinUsbLib.SafeWinUsbHandle deviceLibraryHandle = null;

/// <summary>
/// Descriptor snapshot filled by InitializeDevice and read only by InstanciateObjects.
/// </summary>
private WinUsbLib.DeviceInfo deviceInfo;

public string PathName { get; private set; }

public WinUsbDeviceWindows(string devicePathName)
    : base()
{
    PathName = devicePathName;
}

public void Dispose()
{
	Dispose(true);
	// Dispose(true) has already closed both handles through Close, so finalization is suppressed.
	GC.SuppressFinalize(this);
}

protected virtual void Dispose(bool disposing)
{
	// The disposing flag is not consulted, so Close runs whichever way this is reached.
	this.Close();
}

public override bool IsOpen()
{
    // Only the system handle is checked: a null or invalid one means not open, and anything else
    // counts as open.
    if ((deviceSystemHandle == null) ||
        (deviceSystemHandle.IsInvalid))
    {
        /* The device is definitely not open */
        return false;
    }
    else
    {
        /* It _seems_ that the device is open */
        return true;
    }
}

public override bool Open()
{
    // Reopening a device whose system handle is still valid throws instead of replacing the
    // current handles.
    if ((deviceSystemHandle != null) &&
        (!deviceSystemHandle.IsInvalid))
    {
        throw new WinUsbDeviceException("The device is already open");
    }

    // Get a Native Device Handle
    deviceSystemHandle = WinUsbLib.GetDeviceHandle(PathName);

    // Detect problems obtaining a device handle.
    if (deviceSystemHandle.IsInvalid)
    {
        // Cleanup
        Close();

        // Return status
        return false;
    }

    // Initialize our device.
    deviceLibraryHandle = new WinUsbLib.SafeWinUsbHandle();
    // A fresh DeviceInfo for InitializeDevice to fill through its ref parameter.
    deviceInfo = new WinUsbLib.DeviceInfo();

    // 2000 is passed to InitializeDevice as given; on failure, Close releases the system handle
    // obtained above before false is returned.
    if (!WinUsbLib.InitializeDevice(deviceSystemHandle, ref deviceLibraryHandle, ref deviceInfo, 2000))
    {
        // Cleanup
        Close();

        // Return status
        return false;
    }

    /* Devive is now ready */
    InstanciateObjects();
    return true;
}

public override void Close()
{
    // Cleanup WinUSB API handle.
    if ((deviceLibraryHandle != null) &&
        (!deviceLibraryHandle.IsInvalid))
    {
        // Setting the field to null afterwards lets a repeated Close skip this block.
        deviceLibraryHandle.Close();
        deviceLibraryHandle = null;
    }
       
    // Cleanup system API handle.
    if ((deviceSystemHandle != null) &&
        (!deviceSystemHandle.IsInvalid))
    {
        // The system handle is closed only after the WinUSB handle has been released.
        deviceSystemHandle.Close();
        deviceSystemHandle = null;
    }
}

/// <summary>
/// Needs deviceInfo and deviceLibraryHandle from a successful InitializeDevice, which is why Open
/// calls it last.
/// </summary>
private void InstanciateObjects()
{
    WinUsbLib.NativeMethods.USB_DEVICE_DESCRIPTOR DeviceDescriptor = deviceInfo.DeviceDescriptor;
    UsbVersion = DeviceDescriptor.bcdUSB;
    Class = DeviceDescriptor.bDeviceClass;
    SubClass = DeviceDescriptor.bDeviceSubClass;
    Protocol = DeviceDescriptor.bDeviceProtocol;
    MaxPacketSizeEndPoint0 = DeviceDescriptor.bMaxPacketSize0;
    VID = DeviceDescriptor.idVendor;
    PID = DeviceDescriptor.idProduct;
    Version = DeviceDescriptor.bcdDevice;
    // Get language for the descriptions
    ushort[] LIDs = WinUsbLib.GetSupportedLanguageIDs(deviceLibraryHandle);
    // With no reported languages, strings are requested with language ID 0; otherwise only the
    // first is used, so for LIDs {0x0409, 0x0407} every string is read in 0x0409.
    ushort LID = 0;
    if (LIDs.Length > 0)
    {
        LID = LIDs[0];
    }
    // Get descriptions
    byte StringIndex = 0;
    StringIndex = DeviceDescriptor.iManufacturer;
    // A string index of 0 means the device offers no such string, so VendorName keeps its previous
    // value; the same rule holds for the product, serial and configuration names.
    if (StringIndex > 0)
    {
        VendorName = WinUsbLib.GetStringDescriptor(deviceLibraryHandle, StringIndex, LID);
    }
    StringIndex = DeviceDescriptor.iProduct;
    if (StringIndex > 0)
    {
        ProductName = WinUsbLib.GetStringDescriptor(deviceLibraryHandle, StringIndex, LID);
    }
    StringIndex = DeviceDescriptor.iSerialNumber;
    if (StringIndex > 0)
    {
        SerialNumber = WinUsbLib.GetStringDescriptor(deviceLibraryHandle, StringIndex, LID);
    }
    // Get Attributes and configuration string
    WinUsbLib.NativeMethods.USB_CONFIGURATION_DESCRIPTOR ConfigurationDescriptor = deviceInfo.ConfigurationDescriptors[0];
    // Only the first configuration descriptor is read; Attributes, MaxPower and ConfigurationName
    // all come from it.
    Attributes = ConfigurationDescriptor.bmAttributes;
    MaxPower = ConfigurationDescriptor.MaxPower;
    StringIndex = ConfigurationDescriptor.iConfiguration;
    if (StringIndex > 0)
    {
        ConfigurationName = WinUsbLib.GetStringDescriptor(deviceLibraryHandle, StringIndex, LID);
    }
    // Get interfaces, endpoints and interface names
    // We get only info for the first altsetting on each interface
    Interfaces = new UsbInterface[deviceInfo.InterfaceInfos.Length];
    // One UsbInterface per entry in InterfaceInfos, each linked back to this device, taken from
    // the interface's first alternate setting.
    for (int i = 0; i < Interfaces.Length; i++)
    {
        Interfaces[i] = new UsbInterface(this);
        WinUsbLib.InterfaceInfo InterfaceInfo = deviceInfo.InterfaceInfos[i];
        WinUsbLib.NativeMethods.USB_INTERFACE_DESCRIPTOR InterfaceDescriptor = InterfaceInfo.InterfaceDescriptor;
        Interfaces[i].Class = InterfaceDescriptor.bInterfaceClass;
        Interfaces[i].SubClass = InterfaceDescriptor.bInterfaceSubClass;
        Interfaces[i].Protocol = InterfaceDescriptor.bInterfaceProtocol;

        // When PipeInformations is null, the interface gets no EndPoints array at all.
        if (InterfaceInfo.PipeInformations != null)
        {
            Interfaces[i].EndPoints = new UsbEndPoint[InterfaceInfo.PipeInformations.Length];
            for (int j = 0; j < Interfaces[i].EndPoints.Length; j++)
            {
                Interfaces[i].EndPoints[j] = new UsbEndPoint(Interfaces[i]);
                // The pipe ID becomes the endpoint address later passed to the read, write and
                // policy calls.
                Interfaces[i].EndPoints[j].Address = InterfaceInfo.PipeInformations[j].PipeId;
                // Pipe types other than these four leave Type unchanged.
                switch (InterfaceInfo.PipeInformations[j].PipeType)
                {
                    case WinUsbLib.NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeControl:
                        Interfaces[i].EndPoints[j].Type = UsbEndPoint.EndPointType.Control;
                        break;
                    case WinUsbLib.NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeBulk:
                        Interfaces[i].EndPoints[j].Type = UsbEndPoint.EndPointType.Bulk;
                        break;
                    case WinUsbLib.NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeInterrupt:
                        Interfaces[i].EndPoints[j].Type = UsbEndPoint.EndPointType.Interrupt;
                        break;
                    case WinUsbLib.NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeIsochronous:
                        Interfaces[i].EndPoints[j].Type = UsbEndPoint.EndPointType.Isochronous;
                        break;
                }
                Interfaces[i].EndPoints[j].MaxPacketSize = InterfaceInfo.PipeInformations[j].MaximumPacketSize;
                Interfaces[i].EndPoints[j].Interval = InterfaceInfo.PipeInformations[j].Interval;
            }
        }
    }
}

protected override uint ReadEndPoint(
    UsbEndPoint endPoint,
    byte[] buffer
)
{
	uint bytesRead = 0;
	// A synchronous read asking for up to buffer.Length bytes; a failed call returns 0, the same
	// value as a read of zero bytes.
	if (!WinUsbLib.NativeMethods.WinUsb_ReadPipe(deviceLibraryHandle, endPoint.Address, buffer, (uint)buffer.Length, ref bytesRead, IntPtr.Zero))
	{
        return 0;
	}
	return bytesRead;

}

protected override uint WriteEndPoint(
    UsbEndPoint endPoint,
    byte[] buffer
)
{
	uint bytesWritten = 0;
	// Sends the whole buffer synchronously and returns the count the driver reports, so a short
	// write shows as a smaller count and a failure as 0.
	if (!WinUsbLib.NativeMethods.WinUsb_WritePipe(deviceLibraryHandle, endPoint.Address, buffer, (uint)buffer.Length, ref bytesWritten, IntPtr.Zero))
	{
        return 0;
	}
	return bytesWritten;
}

protected override bool FlushEndPoint(
    UsbEndPoint pipe
)
{	
	// Nothing is flushed; every endpoint reports success.
	return true;
}

private bool SetEndPointPolicyByte(UsbEndPoint endPoint, uint PoliticyType, byte PolicyValue)
{
	// The length argument 1 matches the single byte passed by reference; the policy type number is
	// forwarded as given.
	if (!WinUsbLib.NativeMethods.WinUsb_SetPipePolicy1(deviceLibraryHandle, endPoint.Address, PoliticyType, 1, ref PolicyValue))
	{
        return false;
    }
    return true;
}

private bool SetEndPointPolicyDWord(UsbEndPoint endPoint, uint PoliticyType, uint PolicyValue)
{
	// The length argument 4 matches the size of the uint passed by reference.
	if (!WinUsbLib.NativeMethods.WinUsb_SetPipePolicy4(deviceLibraryHandle, endPoint.Address, PoliticyType, 4, ref PolicyValue))
	{
        return false;
    }
    return true;
}

protected override bool ConfigureEndPoint(
    UsbEndPoint endPoint
)
{
    // Bulk input and interrupt input pipes get the same six settings, bulk output pipes get three,
    // and all other endpoints get none.
    if (endPoint.Type == UsbEndPoint.EndPointType.Bulk)
    {
        if (endPoint.IsInput())
        {
		    // Settings are applied in order, and the first failure returns false at once, leaving
		    // the earlier settings in place on the pipe.
		    if (!SetEndPointPolicyByte(endPoint, 2, 1))
            {
                return false;
            }
		    if (!SetEndPointPolicyDWord(endPoint, 3, 0))
            {
                return false;
            }
		    if (!SetEndPointPolicyByte(endPoint, 4, 0))
            {
                return false;
            }
		    if (!SetEndPointPolicyByte(endPoint, 5, 1))
            {
                return false;
            }
		    if (!SetEndPointPolicyByte(endPoint, 6, 0))
            {
                return false;
            }
		    if (!SetEndPointPolicyByte(endPoint, 7, 0))
            {
                return false;
            }
        }
        else
        {
		    if (!SetEndPointPolicyByte(endPoint, 1, 0))
            {
                return false;
            }
		    // The output pipe takes 5000 for policy 3, where input pipes take 0.
		    if (!SetEndPointPolicyDWord(endPoint, 3, 5000))
            {
                return false;
            }
		    if (!SetEndPointPolicyByte(endPoint, 4, 0))
            {
                return false;
            }
        }
    }
    else if ((endPoint.Type == UsbEndPoint.EndPointType.Interrupt) &&
    (endPoint.IsInput()))
    {
		// Same sequence and values as the bulk input branch.
		if (!SetEndPointPolicyByte(endPoint, 2, 1))
        {
            return false;
        }
		if (!SetEndPointPolicyDWord(endPoint, 3, 0))
        {
            return false;
        }
		if (!SetEndPointPolicyByte(endPoint, 4, 0))
        {
            return false;
        }
		if (!SetEndPointPolicyByte(endPoint, 5, 1))
        {
            return false;
        }
		if (!SetEndPointPolicyByte(endPoint, 6, 0))
        {
            return false;
        }
		if (!SetEndPointPolicyByte(endPoint, 7, 0))
        {
            return false;
        }
    }
    // Reached by every endpoint whose settings all succeeded, and by endpoint types that need no
    // settings.
    return true;
}

}

}
