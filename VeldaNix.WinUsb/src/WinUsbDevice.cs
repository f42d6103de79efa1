/*
 * Defines an abstract USB device that carries descriptor data and routes endpoint I/O to a
 * platform-specific subclass. Create picks the libusb implementation on Unix or MacOSX and the
 * Windows implementation on every other platform. Subclasses implement opening, closing and raw
 * endpoint transfers, and fill the descriptor properties through their protected setters. Each
 * UsbEndPoint holds its UsbInterface, which holds the device, so endpoint calls climb that chain
 * to reach the subclass methods.
 */
using System;

namespace VeldaNix.WinUsb
{
	public abstract class WinUsbDevice
	{

		#region WinUsbDeviceException
		public class WinUsbDeviceException : Exception
		{
			public WinUsbDeviceException()
				: base()
			{
			}

			public WinUsbDeviceException(string message)
				: base(message)
			{
			}

			public WinUsbDeviceException(string message, Exception inner)
				: base(message, inner)
			{
			}
		}
		#endregion

		#region Attributes
		public ushort VID { get; protected set; }
		public ushort PID { get; protected set; }
		public ushort Version { get; protected set; }
		public string VendorName { get; protected set; }
		public string ProductName { get; protected set; }
		public string SerialNumber { get; protected set; }
		public string ConfigurationName { get; protected set; }
		public byte Attributes { get; protected set; }
		public byte MaxPower { get; protected set; }
		public ushort UsbVersion { get; protected set; }
		public byte Class { get; protected set; }
		public byte SubClass { get; protected set; }
		public byte Protocol { get; protected set; }
		public uint MaxPacketSizeEndPoint0 { get; protected set; }
		public UsbInterface[] Interfaces { get; protected set; }

		protected VeldaNix.LibCs.Logger logger;
		#endregion

		#region Factory
		public static WinUsbDevice Create(string devicePathName)
		{
			// Only these two PlatformID values select libusb; Win32NT and any other value fall
			// through to the Windows implementation.
			if ((Environment.OSVersion.Platform == PlatformID.Unix) || (Environment.OSVersion.Platform == PlatformID.MacOSX))
				return new LibUsbDevice(devicePathName);
			return new WinUsbDeviceWindows(devicePathName);
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Leaves logger null, so a subclass using this constructor must not rely on logging unless
		/// it sets the field itself.
		/// </summary>
		protected WinUsbDevice()
		{

		}

		protected WinUsbDevice(string devicePathName)
		{
			logger = new VeldaNix.LibCs.Logger(this, devicePathName);
		}
		#endregion

		#region Abstract methods

		public abstract bool IsOpen();
		public abstract bool Open();
		public abstract void Close();

		/// <summary>
		/// Each endpoint operation is reached through the matching public method on UsbEndPoint
		/// rather than being called directly.
		/// </summary>
		protected abstract UInt32 ReadEndPoint(UsbEndPoint endPoint, byte[] buffer);
		protected abstract UInt32 WriteEndPoint(UsbEndPoint endPoint, byte[] buffer);
		protected abstract bool FlushEndPoint(UsbEndPoint endPoint);
		protected abstract bool ConfigureEndPoint(UsbEndPoint endPoint);
		#endregion

		#region Sub-classes
		public class UsbEndPoint
		{
			#region Attributes
			/// <summary>
			/// Set once by the internal constructor, so endpoints can only be built inside this
			/// assembly and always know their interface.
			/// </summary>
			internal UsbInterface Parent;

			public enum EndPointType { Control, Bulk, Interrupt, Isochronous };
			public EndPointType Type { get; internal set; }
			public byte Address { get; internal set; }
			public UInt32 MaxPacketSize { get; internal set; }
			public byte Interval { get; internal set; }

			/* libusb transfers, set by LibUsbDevice.ConfigureEndPoint */
			internal LibUsbDotNet.UsbEndpointReader reader;
			internal LibUsbDotNet.UsbEndpointWriter writer;
			#endregion

			#region Constructors
			internal UsbEndPoint(UsbInterface Parent)
			{
				this.Parent = Parent;
			}
			#endregion

			#region Convenient methods
			public bool IsInput()
			{
				// Bit 7 of a USB endpoint address gives the direction: 0x81 has it set and is IN
				// (device to host), while 0x02 has it clear and is OUT.
				return (this.Address & 0x80) != 0;
			}

			public bool IsOutput()
			{
				return (this.Address & 0x80) == 0;
			}

			public bool Configure()
			{
				// Parent.Parent walks endpoint to interface to device, so both links must be set
				// before any of these calls.
				return this.Parent.Parent.ConfigureEndPoint(this);
			}

			public bool Flush()
			{
				return this.Parent.Parent.FlushEndPoint(this);
			}

			public UInt32 Read(byte[] buffer)
			{
				return this.Parent.Parent.ReadEndPoint(this, buffer);
			}

			public UInt32 Write(byte[] buffer)
			{
				return this.Parent.Parent.WriteEndPoint(this, buffer);
			}
			#endregion
		}

		public class UsbInterface
		{
			#region Attributes
			/// <summary>
			/// Needed by UsbEndPoint so its calls can reach the device's protected endpoint
			/// methods.
			/// </summary>
			internal WinUsbDevice Parent;

			public int Index { get; internal set; }
			public byte Class { get; internal set; }
			public byte SubClass { get; internal set; }
			public byte Protocol { get; internal set; }
			public UsbEndPoint[] EndPoints { get; internal set; }
			#endregion

			#region Constructors
			internal UsbInterface(WinUsbDevice Parent)
			{
				this.Parent = Parent;
			}
			#endregion
		}

		#endregion
	}
}
