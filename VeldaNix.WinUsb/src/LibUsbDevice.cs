/*
 * Wraps a LibUsbDotNet device behind the WinUsbDevice base class. Open parses the path name, finds
 * and opens the device by vendor and product ID, then copies its descriptors into the base-class
 * properties, interfaces and endpoints. ConfigureEndPoint creates an endpoint's LibUsbDotNet
 * reader or writer, and ReadEndPoint and WriteEndPoint use those with 200 ms timeouts. Close
 * releases the handle and also calls Lib.Close, and Dispose just calls Close.
 */
using System;
using System.Linq;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using VeldaNix.LibCs;

namespace VeldaNix.WinUsb
{
    public class LibUsbDevice : WinUsbDevice, IDisposable
    {
        /// <summary>
        /// Holds the open LibUsbDotNet handle, or null while closed; IsOpen, Close,
        /// InstanciateObjects and ConfigureEndPoint all read it.
        /// </summary>
        UsbDevice libUsbDevice = null;

        public string PathName { get; private set; }

        public LibUsbDevice(string devicePathName) : base(devicePathName)
        {
            PathName = devicePathName;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is ignored and Close always runs; repeated calls are harmless because
        /// Close checks the handle for null first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Close();
        }

        public override bool IsOpen()
        {
            // A null handle and a handle that LibUsbDotNet no longer reports as open are both
            // treated as closed.
            if ((libUsbDevice == null) || !libUsbDevice.IsOpen)
                return false;

            return true;
        }

        public override bool Open()
        {
            logger.debug("Opening LibUsb device {0}", PathName);

            LibUsbDotNet.Main.UsbSymbolicName symbolicName = LibUsbDotNet.Main.UsbSymbolicName.Parse(PathName);
            // Only the parsed vendor and product IDs are used in the search, so the rest of the
            // path name plays no part in which device is opened.
            LibUsbDotNet.Main.UsbDeviceFinder usbZL = new UsbDeviceFinder(symbolicName.Vid, symbolicName.Pid);
            libUsbDevice = LibUsbDotNet.UsbDevice.OpenUsbDevice(usbZL);

            if (libUsbDevice == null)
            {
                logger.debug("Failed to open the device");
                // Close also resets the handle to null and calls Lib.Close, so a failed Open runs
                // the same teardown as a normal close.
                this.Close();
                return false;
            }

            logger.debug("Processing the device descriptors and technical info");

            // This has to follow the successful open, because it reads Info and Configs from the
            // handle that was just assigned.
            this.InstanciateObjects();

            logger.debug("WinUsb device {0} is open", PathName);

            return true;
        }

        public override void Close()
        {
            logger.debug("Closing the device");

            if (libUsbDevice != null)
                libUsbDevice.Close();
            libUsbDevice = null;

            logger.debug("Device closed");

            Lib.Close();
        }

        void InstanciateObjects()
        {
            UsbVersion		    = (UInt16)libUsbDevice.Info.Descriptor.BcdUsb;
            // Class is an enum here, and GetHashCode on an enum gives its underlying numeric
            // value, which is then narrowed to a byte class code.
            Class		        = (byte)libUsbDevice.Info.Descriptor.Class.GetHashCode();
            SubClass            = (byte)libUsbDevice.Info.Descriptor.SubClass.GetHashCode();
            Protocol            = libUsbDevice.Info.Descriptor.Protocol;
            MaxPacketSizeEndPoint0 = libUsbDevice.Info.Descriptor.MaxPacketSize0;
            VID                 = (UInt16)libUsbDevice.Info.Descriptor.VendorID;
            PID                 = (UInt16)libUsbDevice.Info.Descriptor.ProductID;
            Version		        = (UInt16)libUsbDevice.Info.Descriptor.BcdDevice;

            UInt16 langId       = libUsbDevice.Info.CurrentCultureLangID;

            VendorName          = libUsbDevice.Info.ManufacturerString;
            logger.debug("VendorName set to " + VendorName);
            ProductName         = libUsbDevice.Info.ProductString;
            logger.debug("ProductName set to " + ProductName);
            SerialNumber        = libUsbDevice.Info.SerialString;
            logger.debug("SerialNumber set to " + SerialNumber);
            // Only the first configuration is read. With no configurations the method returns
            // early and leaves Interfaces unset.
            if (libUsbDevice.Configs.Count > 0)
            {
                Attributes = libUsbDevice.Configs[0].Descriptor.Attributes;
                MaxPower = libUsbDevice.Configs[0].Descriptor.MaxPower;
                ConfigurationName = libUsbDevice.Configs[0].ConfigString;
                logger.debug("ConfigurationName set to " + ConfigurationName);
            }
            else
            {
                logger.debug("libUsbDevice.Configs is empty");
                return;
            }
            
            logger.debug("The device has {0} interfaces(s)", libUsbDevice.Configs[0].InterfaceInfoList.Count);

            // One UsbInterface is built per entry in the first configuration's interface list,
            // keeping the same index order.
            Interfaces = new UsbInterface[libUsbDevice.Configs[0].InterfaceInfoList.Count];
            for (int i = 0; i < Interfaces.Length; i++)
            {
                Interfaces[i] = new UsbInterface(this);

                LibUsbDotNet.Info.UsbInterfaceInfo ii = libUsbDevice.Configs[0].InterfaceInfoList[i];
                LibUsbDotNet.Descriptors.UsbInterfaceDescriptor id = ii.Descriptor;

                Interfaces[i].Class = (byte)(id.Class.GetHashCode());
                Interfaces[i].SubClass = id.SubClass;
                Interfaces[i].Protocol = id.Protocol;

                logger.debug("Interface {0} has {1} endpoint(s)", i, ii.EndpointInfoList.Count);
                if (ii.EndpointInfoList != null)
                {
                    Interfaces[i].EndPoints = new UsbEndPoint[ii.EndpointInfoList.Count];
                    for (int j = 0; j < Interfaces[i].EndPoints.Length; j++)
                    {
                        Interfaces[i].EndPoints[j] = new UsbEndPoint(Interfaces[i]);
                        Interfaces[i].EndPoints[j].Address = ii.EndpointInfoList[j].Descriptor.EndpointID;

                        // The low two bits of the endpoint attributes give the transfer type,
                        // checked against LibUsbDotNet's EndpointType values. For example,
                        // attributes 0x02 map to Bulk and 0x03 map to Interrupt.
                        switch ((Byte)(ii.EndpointInfoList[j].Descriptor.Attributes & 0x3))
                        {
                            case (Byte)LibUsbDotNet.Main.EndpointType.Control:
                                Interfaces[i].EndPoints[j].Type = UsbEndPoint.EndPointType.Control;
                                break;

                            case (Byte)LibUsbDotNet.Main.EndpointType.Bulk:
                                Interfaces[i].EndPoints[j].Type = UsbEndPoint.EndPointType.Bulk;
                                break;

                            case (Byte)LibUsbDotNet.Main.EndpointType.Interrupt:
                                Interfaces[i].EndPoints[j].Type = UsbEndPoint.EndPointType.Interrupt;
                                break;

                            case (Byte)LibUsbDotNet.Main.EndpointType.Isochronous:
                                Interfaces[i].EndPoints[j].Type = UsbEndPoint.EndPointType.Isochronous;
                                break;
                        }

                        Interfaces[i].EndPoints[j].MaxPacketSize    = (uint)ii.EndpointInfoList[j].Descriptor.MaxPacketSize;
                        Interfaces[i].EndPoints[j].Interval         = ii.EndpointInfoList[j].Descriptor.Interval;
                    }
                }
            }
        }

        /// <summary>
        /// Each Read waits up to 200 ms. The loop keeps going while no bytes arrive and the result
        /// is success or a timeout, so the call blocks until data comes in or some other error
        /// occurs. With no reader, ec stays at None and the method returns 0.
        /// </summary>
        protected override UInt32 ReadEndPoint(UsbEndPoint endPoint, byte[] buffer)
        {
            LibUsbDotNet.Main.ErrorCode ec = 0;
            int transferedLength = 0;

            logger.debug("Reading from endpoint {0:X02}...", endPoint.Address);

            if (endPoint.reader != null)
            {
                do
                {
                    ec = endPoint.reader.Read(buffer, 200, out transferedLength);
                } while ((transferedLength == 0) && ((ec == ErrorCode.None) || (ec == ErrorCode.IoTimedOut)));
                    
            }

            // Any error returns 0, the same value as an empty read, so callers can't tell the two
            // apart from the result alone.
            if (ec != ErrorCode.None)
            {
                logger.error("Error while reading : " + ec);
                return 0;
            }

            // BitConverter.ToString writes the received bytes as hyphen-separated hex, for example
            // "01-A2".
            logger.debug("Read " + BitConverter.ToString(buffer.Take(transferedLength).ToArray()));
            logger.debug("Read from endpoint {0:X02} returned {1} byte(s)", endPoint.Address, transferedLength);

            return Convert.ToUInt32(transferedLength);
        }

        /// <summary>
        /// Makes a single write attempt with a 200 ms timeout and returns the byte count
        /// LibUsbDotNet reports. An endpoint without a writer skips the write and returns 0.
        /// </summary>
        protected override UInt32 WriteEndPoint(UsbEndPoint endPoint, byte[] buffer)
        {
            LibUsbDotNet.Main.ErrorCode ec = 0;
            int transferedLength = 0;

            logger.debug("Writing {1} to endpoint {0:X02}...", endPoint.Address, BinConvert.ToHex(buffer));

            if (endPoint.writer != null)
            {
                ec = endPoint.writer.Write(buffer, 200, out transferedLength);

                if (ec != ErrorCode.None)
                {
                    logger.debug("Write to endpoint {0:X02} failed, error {1}", endPoint.Address, ec);
                    return 0;
                }
            }

            logger.debug("Write to endpoint {0:X02} done, {1} byte(s)", endPoint.Address, transferedLength);

            return (uint)transferedLength;
        }

        /// <summary>
        /// No flushing is done; this always reports success.
        /// </summary>
        protected override bool FlushEndPoint(UsbEndPoint pipe)
        {
            return true;
        }

        /// <summary>
        /// Needs the device open. Readers are created for bulk and interrupt input endpoints, and
        /// writers for bulk output endpoints only. Control, isochronous and interrupt output
        /// endpoints get neither, so reads and writes on them return 0. The address goes through
        /// Int32 into LibUsbDotNet's endpoint ID enums, so 0x81 becomes the ID whose value is 0x81.
        /// The method always returns true.
        /// </summary>
        protected override bool ConfigureEndPoint(UsbEndPoint endPoint)
        {
            if (endPoint.Type == UsbEndPoint.EndPointType.Bulk)
            {
                if (endPoint.IsInput())
                    endPoint.reader = libUsbDevice.OpenEndpointReader((LibUsbDotNet.Main.ReadEndpointID)(Int32)endPoint.Address);
                else
                    endPoint.writer = libUsbDevice.OpenEndpointWriter((LibUsbDotNet.Main.WriteEndpointID)(Int32)endPoint.Address);
            }

            if (endPoint.Type == UsbEndPoint.EndPointType.Interrupt)
            {
                if (endPoint.IsInput())
                    endPoint.reader = libUsbDevice.OpenEndpointReader((LibUsbDotNet.Main.ReadEndpointID)(Int32)endPoint.Address);
            }

            return true;
        }
    }
}
