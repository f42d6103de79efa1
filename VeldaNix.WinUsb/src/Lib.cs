namespace VeldaNix.WinUsb
{
    /// <summary>
    /// The USB library that the devices share. Close releases libusb once no device is open any more;
    /// where libusb was never started (Windows, through WinUSB) there is nothing to release.
    /// </summary>
    public static class Lib
    {
        public static void Close()
        {
            LibUsbDotNet.UsbDevice.Exit();
        }
    }
}
