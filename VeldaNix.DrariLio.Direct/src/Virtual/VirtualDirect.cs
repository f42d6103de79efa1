/*
 * Keeps a process-wide registry of virtual devices described by a JSON array file, read once in
 * the static constructor. Entries need a UniqueId, and listed names take the form
 * "virtual:<UniqueId>". EnumDevices returns Implicit entries plus names passed to
 * AttachNonPnpDevice. EnumNonPnpDevices returns the non-implicit entries not yet attached, so
 * attaching moves a name from the second list to the first. GetDevice caches one
 * VirtualDirectDevice per deviceInfo string, and SetDevice overwrites that cache entry.
 */
using System;
using System.IO;
using System.Collections.Generic;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct.Virtual
{
	public static class VirtualDirect
	{
		public const string VirtualDeviceFileName = "virtual-devices.json";

		private static readonly Logger logger = new Logger(typeof(VirtualDirect).FullName);

		private static readonly object locker = new object();

		// A static reference to all virtual device instances that have already been created
		private static Dictionary<string, VirtualDirectDevice> devices = new Dictionary<string, VirtualDirectDevice>();

		// A static reference to all non-PNP virtual devices that are currently attached
		private static List<string> attachedDevices = new List<string>();

		// The content of VirtualDeviceFileName (if it exists and if it can be parsed as a JSON file)
		private static JSONObject VirtualDeviceData = null;

		/// <summary>
		/// If the file is missing or decoding throws, VirtualDeviceData stays null and the lookups
		/// below return null or empty lists. Entries without UniqueId are only logged here; the
		/// other methods skip them.
		/// </summary>
		static VirtualDirect()
		{
			if (File.Exists(VirtualDeviceFileName))
			{
				try
				{
					VirtualDeviceData = JSONDecoder.DecodeFromFile(VirtualDeviceFileName);
					foreach (JSONObject dNode in VirtualDeviceData.ArrayValue)
					{
						if (dNode.Get("UniqueId") == null)
						{
							logger.error("Invalid entry in {0}", VirtualDeviceFileName);
							continue;
						}
						else
							logger.debug(dNode.ToString());
					}
				}
				catch (Exception e)
				{
					logger.error("Exception {0} while processing {1}", e.Message, VirtualDeviceFileName);
				}
			}
		}

		/// <summary>
		/// Gets the virtual device description from VirtualDeviceFileName, by name
		/// </summary>
		public static JSONObject GetDeviceData(string deviceInfo)
		{
			if (VirtualDeviceData == null)
				return null;

			if (deviceInfo == null)
				return null;

			// Allow for <interface>:<device-id>
			string[] elems = deviceInfo.Split(new char[] { ':' });
			// "virtual:abc" and "abc" both match UniqueId "abc"; with more colons only the second
			// element is used, so "a:b:c" looks up "b".
			if (elems.Length > 1)
				deviceInfo = elems[1];

			try
			{
				foreach (JSONObject dNode in VirtualDeviceData.ArrayValue)
				{
					if (dNode.Get("UniqueId") == null)
						continue;

					if (dNode["UniqueId"].StringValue == deviceInfo)
					{
						return dNode;
					}
				}
			}
			catch (Exception e)
			{
				logger.error("Exception {0} while processing {1}", e.Message, VirtualDeviceFileName);
			}

			return null;
		}

		public static VirtualDirectDevice GetDevice(string deviceInfo)
		{
			// The cache key is the full deviceInfo string, so "virtual:abc" and "abc" get separate
			// instances. A constructor failure is logged and returns null without caching, so a
			// later call tries again.
			if (devices.ContainsKey(deviceInfo))
			{
				logger.debug("Re-using a previous Virtual device instance");
				return devices[deviceInfo];
			}

			try
			{
				// Create the device
				logger.debug("Creating a new Virtual device instance");
				VirtualDirectDevice dev = new VirtualDirectDevice(deviceInfo, null);
				// and add this instance to the list
				logger.debug("Adding this instance to the list");
				devices[deviceInfo] = dev;
				return dev;
			}
			catch (Exception e)
			{
				logger.error("Exception {0} while creating device {1}", e.Message, deviceInfo);
				return null;
			}
		}

		public static void SetDevice(string deviceInfo, VirtualDirectDevice device)
		{
			devices[deviceInfo] = device;
		}

		public static List<string> EnumDevices()
		{
			List<string> list = new List<string>();

			logger.debug("Looking for DrariLio Virtual devices...");

			if (VirtualDeviceData != null)
			{
				try
				{
					foreach (JSONObject dNode in VirtualDeviceData.ArrayValue)
					{
						if (dNode.Get("UniqueId") == null)
							continue;

						// Attached names are compared in this same "virtual:<UniqueId>" form, so
						// AttachNonPnpDevice must be given that form to make the device appear
						// here.
						string deviceName = string.Format("virtual:{0}", dNode["UniqueId"].StringValue);

						// Implicit devices, or non-PNP devices attached by the user
						if (((dNode.Get("Implicit") != null) && dNode["Implicit"].BooleanValue) || attachedDevices.Contains(deviceName))
							list.Add(deviceName);
					}
				}
				catch (Exception e)
				{
					logger.error("Exception {0} while processing {1}", e.Message, VirtualDeviceFileName);
				}
			}

			logger.debug("Found {0} DrariLio Virtual device(s):", list.Count);
			foreach (string deviceName in list)
			{
				logger.debug("\t{0}", deviceName);
			}

			return list;
		}

		public static List<string> EnumNonPnpDevices()
		{
			List<string> result = new List<string>();

			logger.debug("Looking for Non-PNP DrariLio Virtual devices...");

			if (VirtualDeviceData != null)
			{
				try
				{
					foreach (JSONObject dNode in VirtualDeviceData.ArrayValue)
					{
						if (dNode.Get("UniqueId") == null)
							continue;

						// Skip the implicit devices
						if (dNode.Get("Implicit") != null)
							if (dNode["Implicit"].BooleanValue)
								continue;

						string deviceName = string.Format("virtual:{0}", dNode["UniqueId"].StringValue);

						if (attachedDevices.Contains(deviceName))
							continue;

						result.Add(deviceName);
					}
				}
				catch (Exception e)
				{
					logger.error("Exception {0} while processing {1}", e.Message, VirtualDeviceFileName);
				}
			}

			logger.debug("Found {0} Non-PNP DrariLio Virtual device(s):", result.Count);
			foreach (string deviceName in result)
			{
				logger.debug("\t{0}", deviceName);
			}

			return result;
		}

		public static bool AttachNonPnpDevice(string deviceInfo)
		{
			// Re-attaching an already attached name changes nothing and still returns true;
			// DetachNonPnpDevice returns false only when the name was not attached.
			if (!attachedDevices.Contains(deviceInfo))
			{
				attachedDevices.Add(deviceInfo);
				return true;
			}
			return true;
		}

		public static bool DetachNonPnpDevice(string deviceInfo)
		{
			if (attachedDevices.Contains(deviceInfo))
			{
				attachedDevices.Remove(deviceInfo);
				return true;
			}
			return false;
		}
	}
}
