using System.Collections.Generic;
using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct.Serial
{
	/// <summary>
	/// Local detection / handling of DrariLio devices
	/// </summary>
	public static class SerialDirect
	{
		/// <summary>
		/// Enumerate connected Serial devices
		/// </summary>
		/// <returns></returns>
		static public List<SerialDirectDevice> EnumDevices()
		{
			List<SerialDirectDevice> ret = new List<SerialDirectDevice>();

			logger.debug("Looking for DrariLio Serial devices...");

			lock (locker)
			{
				foreach (KeyValuePair<string, SerialDirectDevice> pair in devices)
				{
					ret.Add(pair.Value);
				}
			}

			logger.debug("Found {0} DrariLio Serial device(s):", ret.Count);

			foreach (SerialDirectDevice device in ret)
			{
				logger.debug("\t{0}", device.PortName);
			}

			return ret;
		}

		/// <summary>
		/// Connect to a DrariLio Serial Device
		/// </summary>
		/// <param name="serialPort">Serial Port were the DrariLio Device is</param>
		/// <returns>SerialDirectDevice object or null</returns>
		static public SerialDirectDevice GetDevice(string serialPort)
		{
			SerialDirectDevice device = null;

			lock (locker)
			{
				if (devices.ContainsKey(serialPort))
				{
					device = devices[serialPort];
				}
			}

			if (device != null)
			{
				logger.debug("Found a Serial device instance for port {0}", serialPort);
			}
			else
			{
				logger.debug("No Serial device instance found for port {0}", serialPort);
			}

			return device;
		}

		/// <summary>
		/// Attach a device to the SerialDirect Instance Pool
		/// </summary>
		/// <param name="serialPort">Serial Port were the DrariLio Device is</param>
		/// <param name="serialDirectDevice"><see cref="SerialDirectDevice"/> object</param>
		/// <returns>True if the device has been added</returns>
		static public bool AttachDevice(string serialPort, SerialDirectDevice serialDirectDevice)
		{
			lock (locker)
			{
				if (devices.ContainsKey(serialPort))
				{
					devices.Remove(serialPort);
				}
				devices[serialPort] = serialDirectDevice;

				serialDirectDevice.StartMonitor();
			}
			return true;
		}

		/// <summary>
		/// Remove a device from the list of SerialDirect instance
		/// </summary>
		/// <param name="serialPort">Serial Port where DrariLio Device was</param>
		/// <returns>True if the device has been removed</returns>
		static public bool DetachDevice(string serialPort)
		{
			bool ret = false;

			lock (locker)
			{
				if (devices.ContainsKey(serialPort))
				{
					devices.Remove(serialPort);
					ret = true;
				}
			}

			return ret;
		}

		/// <summary>
		/// Remove a device from the list of SerialDirect instance
		/// </summary>
		/// <param name="serialDirectDevice"><see cref="SerialDirectDevice"/> object</param>
		/// <returns>True if the device has been removed</returns>
		static public bool DetachDevice(SerialDirectDevice serialDirectDevice)
		{
			bool ret = false;

			lock (locker)
			{
				string key = null;
				foreach (KeyValuePair<string, SerialDirectDevice> pair in devices)
				{
					if (pair.Value == serialDirectDevice)
					{
						key = pair.Key;
						break;
					}
				}

				if (!string.IsNullOrEmpty(key))
				{
					devices.Remove(key);
					ret = true;
				}
			}

			return ret;
		}

		static private Logger logger = new Logger(typeof(SerialDirect).FullName);

		static private readonly object locker = new object();

		static private Dictionary<string, SerialDirectDevice> devices = new Dictionary<string, SerialDirectDevice>();
	}

}
