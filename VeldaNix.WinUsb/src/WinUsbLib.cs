/*
 * WinUSB access for WinUsbDeviceWindows: opens the device path with kernel32 CreateFile, gets a
 * WinUSB handle on it and reads the device and configuration descriptors, and the interface and
 * pipes that the path names (a WinUSB device path names one interface).
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32.SafeHandles;

namespace VeldaNix.WinUsb
{
	internal static class WinUsbLib
	{
		public class SafeWinUsbHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			public SafeWinUsbHandle()
				: base(true)
			{
			}

			protected override bool ReleaseHandle()
			{
				return NativeMethods.WinUsb_Free(handle);
			}
		}

		public class InterfaceInfo
		{
			public NativeMethods.USB_INTERFACE_DESCRIPTOR InterfaceDescriptor;
			public NativeMethods.WINUSB_PIPE_INFORMATION[] PipeInformations;
		}

		public class DeviceInfo
		{
			public NativeMethods.USB_DEVICE_DESCRIPTOR DeviceDescriptor;
			public NativeMethods.USB_CONFIGURATION_DESCRIPTOR[] ConfigurationDescriptors;
			public InterfaceInfo[] InterfaceInfos;
		}

		public static SafeFileHandle GetDeviceHandle(string devicePathName)
		{
			// GENERIC_READ | GENERIC_WRITE, shared for read and write, OPEN_EXISTING; WinUSB needs FILE_FLAG_OVERLAPPED
			return NativeMethods.CreateFile(devicePathName, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000080, IntPtr.Zero);
		}

		/// <summary>
		/// Gets the WinUSB handle, gives the control pipe a timeout of timeoutMs, then reads the descriptors
		/// and the pipes of the first alternate setting.
		/// </summary>
		public static bool InitializeDevice(SafeFileHandle deviceHandle, ref SafeWinUsbHandle winUsbHandle, ref DeviceInfo deviceInfo, int timeoutMs)
		{
			uint length;
			uint timeout = (uint)timeoutMs;
			NativeMethods.USB_CONFIGURATION_DESCRIPTOR configurationDescriptor;
			InterfaceInfo interfaceInfo = new InterfaceInfo();

			if (!NativeMethods.WinUsb_Initialize(deviceHandle, out winUsbHandle) ||
				!NativeMethods.WinUsb_SetPipePolicy4(winUsbHandle, 0, 3, 4, ref timeout) ||
				!NativeMethods.WinUsb_GetDescriptor(winUsbHandle, 1, 0, 0, out deviceInfo.DeviceDescriptor, 18, out length) ||
				!NativeMethods.WinUsb_GetDescriptor(winUsbHandle, 2, 0, 0, out configurationDescriptor, 9, out length) ||
				!NativeMethods.WinUsb_QueryInterfaceSettings(winUsbHandle, 0, out interfaceInfo.InterfaceDescriptor))
			{
				return false;
			}
			interfaceInfo.PipeInformations = new NativeMethods.WINUSB_PIPE_INFORMATION[interfaceInfo.InterfaceDescriptor.bNumEndpoints];
			for (byte i = 0; i < interfaceInfo.PipeInformations.Length; i++)
			{
				if (!NativeMethods.WinUsb_QueryPipe(winUsbHandle, 0, i, out interfaceInfo.PipeInformations[i]))
				{
					return false;
				}
			}
			deviceInfo.ConfigurationDescriptors = new NativeMethods.USB_CONFIGURATION_DESCRIPTOR[] { configurationDescriptor };
			deviceInfo.InterfaceInfos = new InterfaceInfo[] { interfaceInfo };
			return true;
		}

		/// <summary>
		/// The body of a string descriptor (after its two header bytes), or null.
		/// </summary>
		private static byte[] GetString(SafeWinUsbHandle winUsbHandle, byte index, ushort langId)
		{
			byte[] buffer = new byte[256];
			uint length;
			if (!NativeMethods.WinUsb_GetDescriptor(winUsbHandle, 3, index, langId, buffer, (uint)buffer.Length, out length) || (length < 2))
			{
				return null;
			}
			byte[] result = new byte[length - 2];
			Array.Copy(buffer, 2, result, 0, result.Length);
			return result;
		}

		public static ushort[] GetSupportedLanguageIDs(SafeWinUsbHandle winUsbHandle)
		{
			// String descriptor 0 lists the language IDs
			byte[] body = GetString(winUsbHandle, 0, 0);
			ushort[] result = new ushort[(body == null) ? 0 : body.Length / 2];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = BitConverter.ToUInt16(body, 2 * i);
			}
			return result;
		}

		public static string GetStringDescriptor(SafeWinUsbHandle winUsbHandle, byte index, ushort langId)
		{
			byte[] body = GetString(winUsbHandle, index, langId);
			return (body == null) ? null : Encoding.Unicode.GetString(body);
		}

		public static class NativeMethods
		{
			[StructLayout(LayoutKind.Sequential, Pack = 1)]
			public struct USB_DEVICE_DESCRIPTOR
			{
				public byte bLength, bDescriptorType;
				public ushort bcdUSB;
				public byte bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
				public ushort idVendor, idProduct, bcdDevice;
				public byte iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
			}

			[StructLayout(LayoutKind.Sequential, Pack = 1)]
			public struct USB_CONFIGURATION_DESCRIPTOR
			{
				public byte bLength, bDescriptorType;
				public ushort wTotalLength;
				public byte bNumInterfaces, bConfigurationValue, iConfiguration, bmAttributes, MaxPower;
			}

			[StructLayout(LayoutKind.Sequential, Pack = 1)]
			public struct USB_INTERFACE_DESCRIPTOR
			{
				public byte bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints;
				public byte bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface;
			}

			public enum USBD_PIPE_TYPE
			{
				UsbdPipeTypeControl,
				UsbdPipeTypeIsochronous,
				UsbdPipeTypeBulk,
				UsbdPipeTypeInterrupt
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct WINUSB_PIPE_INFORMATION
			{
				public USBD_PIPE_TYPE PipeType;
				public byte PipeId;
				public ushort MaximumPacketSize;
				public byte Interval;
			}

			[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
			public static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_Initialize(SafeFileHandle deviceHandle, out SafeWinUsbHandle interfaceHandle);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_Free(IntPtr interfaceHandle);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_GetDescriptor(SafeWinUsbHandle interfaceHandle, byte descriptorType, byte index, ushort languageId, out USB_DEVICE_DESCRIPTOR buffer, uint bufferLength, out uint lengthTransferred);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_GetDescriptor(SafeWinUsbHandle interfaceHandle, byte descriptorType, byte index, ushort languageId, out USB_CONFIGURATION_DESCRIPTOR buffer, uint bufferLength, out uint lengthTransferred);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_GetDescriptor(SafeWinUsbHandle interfaceHandle, byte descriptorType, byte index, ushort languageId, [Out] byte[] buffer, uint bufferLength, out uint lengthTransferred);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_QueryInterfaceSettings(SafeWinUsbHandle interfaceHandle, byte alternateInterfaceNumber, out USB_INTERFACE_DESCRIPTOR descriptor);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_QueryPipe(SafeWinUsbHandle interfaceHandle, byte alternateInterfaceNumber, byte pipeIndex, out WINUSB_PIPE_INFORMATION pipeInformation);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_ReadPipe(SafeWinUsbHandle interfaceHandle, byte pipeId, [Out] byte[] buffer, uint bufferLength, ref uint lengthTransferred, IntPtr overlapped);

			[DllImport("winusb.dll", SetLastError = true)]
			public static extern bool WinUsb_WritePipe(SafeWinUsbHandle interfaceHandle, byte pipeId, byte[] buffer, uint bufferLength, ref uint lengthTransferred, IntPtr overlapped);

			[DllImport("winusb.dll", SetLastError = true, EntryPoint = "WinUsb_SetPipePolicy")]
			public static extern bool WinUsb_SetPipePolicy1(SafeWinUsbHandle interfaceHandle, byte pipeId, uint policyType, uint valueLength, ref byte value);

			[DllImport("winusb.dll", SetLastError = true, EntryPoint = "WinUsb_SetPipePolicy")]
			public static extern bool WinUsb_SetPipePolicy4(SafeWinUsbHandle interfaceHandle, byte pipeId, uint policyType, uint valueLength, ref uint value);
		}
	}
}
