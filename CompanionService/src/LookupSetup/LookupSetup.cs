/*
 * Runs device discovery sessions over virtual, serial and network channels, and pushes an IP
 * configuration to a network device found earlier. LookupCore.Begin parses a JSON request, checks
 * the channel and timeout, builds the matching subclass and starts it. Each subclass reports
 * devices through OnDeviceFound, which records them per session and in Globals.FoundDevices and
 * broadcasts a DeviceLookup.Found event. A one-shot timer or a call to End stops the session and
 * broadcasts DeviceLookup.End; End also returns the collected devices as JSON.
 * SetupNetwork.Execute validates the settings, sends one NDDU configuration frame, and waits for a
 * reply from the device's MAC address or a 3-second timeout before broadcasting
 * DeviceSetup.Success or DeviceSetup.Failed.
 */
using Newtonsoft.Json;
using VeldaNix.LibCs;
using System;
using System.Threading;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using CompanionService.Common;
using VeldaNix.LibCs.Nddu;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Network;
using static VeldaNix.LibCs.Nddu.NdduManager;
using VeldaNix.DrariLio.Direct.Serial;
using VeldaNix.DrariLio.Direct.Virtual;

namespace CompanionService.LookupSetup
{
	// Base class for LookupCore and SetupCore

	public abstract class LookupSetupBase
	{
		/// <summary>
		/// Set by OnStart and OnStop for lookups, set directly by LookupSerial and by
		/// SetupNetwork's Start and Stop; LookupSerial reads it under its timer lock to decide
		/// whether to poll again.
		/// </summary>
		public bool Running { get; protected set; }

		protected LookupSetupBase()
		{
		}
	}

	// Class to store a list of all devices found by LookupCore
	// (virtual, serial, network).
	// Details are kept so that SetupCore can perform network setup
	// with no other information

	public class FoundDeviceListObject
	{
		public FoundDeviceListObject()
		{
		}

		/// <summary>
		/// Looks the device up by the DeviceId computed at discovery and returns null when no
		/// lookup has recorded that id.
		/// </summary>
		public FoundDevice Get(string bindId)
		{
			if (deviceList.ContainsKey(bindId))
				return deviceList[bindId];
			return null;
		}

		/// <summary>
		/// A later discovery with the same DeviceId replaces the stored entry, whereas LookupCore's
		/// per-session dictionary keeps the first one.
		/// </summary>
		public void Set(FoundDevice foundDevice)
		{
			deviceList[foundDevice.DeviceId] = foundDevice;
		}

		readonly Dictionary<string, FoundDevice> deviceList = new Dictionary<string, FoundDevice>();
	}

	// Class that will be returned as Json when DeviceLookup.End is called

	[JsonObject(MemberSerialization.OptOut)]
	public class FoundDevice : JsonableObject
	{
		/// <summary>
		/// Json.NET calls each ShouldSerializeX method to decide whether to write member X, so most
		/// empty or null strings are left out of the Found events and of the array that End
		/// returns.
		/// </summary>
		public string DeviceId { get; private set; }
		public bool ShouldSerializeDeviceId()
		{
			return !String.IsNullOrEmpty(DeviceId);
		}

		/// <summary>
		/// Computed in the constructor from Globals.Devices; it stays false when that registry is
		/// null.
		/// </summary>
		public bool IsNew;

		public bool Bound;

		public string Name;

		/// <summary>
		/// Has no ShouldSerialize method, so it is always written; the factories set it to
		/// "virtual", "serial" or "network".
		/// </summary>
		public string Channel { get; private set; }


		public string PnpId;
		public bool ShouldSerializePnpId()
		{
			return !String.IsNullOrEmpty(PnpId);
		}

		public string Mode;
		/// <summary>
		/// Tests only for null, so an empty Mode is still written, unlike most string members here.
		/// </summary>
		public bool ShouldSerializeMode()
		{
			return Mode != null;
		}

		public string SerialNumber;
		public bool ShouldSerializeSerialNumber()
		{
			return !String.IsNullOrEmpty(SerialNumber);
		}

		public string Version;
		public bool ShouldSerializeVersion()
		{
			return !String.IsNullOrEmpty(Version);
		}

		public string Firmware;
		public bool ShouldSerializeFirmware()
		{
			return !String.IsNullOrEmpty(Firmware);
		}

		public string Hardware;
		public bool ShouldSerializeHardware()
		{
			return !String.IsNullOrEmpty(Hardware);
		}

		public string Characteristics;
		public bool ShouldSerializeCharacteristics()
		{
			return !String.IsNullOrEmpty(Characteristics);
		}

		public string UniqueId;
		public bool ShouldSerializeUniqueId()
		{
			return !String.IsNullOrEmpty(UniqueId);
		}

		public string Inventory;
		public bool ShouldSerializeInventory()
		{
			return !String.IsNullOrEmpty(Inventory);
		}

		public string Location;
		public bool ShouldSerializeLocation()
		{
			return !String.IsNullOrEmpty(Location);
		}

		public string SerialPort;
		public bool ShouldSerializeSerialPort()
		{
			return !String.IsNullOrEmpty(SerialPort);
		}
		public string SerialSettings;
		public bool ShouldSerializeSerialSettings()
		{
			return !String.IsNullOrEmpty(SerialSettings);
		}

		public string PhysAddress;
		public bool ShouldSerializePhysAddress()
		{
			return !String.IsNullOrEmpty(PhysAddress);
		}

		public bool Dhcp;
		/// <summary>
		/// Written whenever an IPv4 or IPv6 address is present, or for any network-channel device,
		/// so a false value still appears for network devices that report no address.
		/// </summary>
		public bool ShouldSerializeDhcp()
		{
			return ShouldSerializeIpAddress() || ShouldSerializeIpAddress6() || Channel == "network";
		}

		public string IpAddress;
		public bool ShouldSerializeIpAddress()
		{
			return !String.IsNullOrEmpty(IpAddress);
		}

		public string IpMask;
		/// <summary>
		/// Written, even as null, whenever IpAddress is set, so mask, gateway and address appear
		/// together.
		/// </summary>
		public bool ShouldSerializeIpMask()
		{
			return ShouldSerializeIpAddress() || !String.IsNullOrEmpty(IpMask);
		}

		public string IpGateway;
		public bool ShouldSerializeIpGateway()
		{
			return ShouldSerializeIpAddress() || !String.IsNullOrEmpty(IpGateway);
		}

		public string DnsServers;
		public bool ShouldSerializeDnsServers()
		{
			return !String.IsNullOrEmpty(DnsServers);
		}

		public string IpAddress6;
		public bool ShouldSerializeIpAddress6()
		{
			return !String.IsNullOrEmpty(IpAddress6);
		}

		public string TcpServerPort;
		public bool ShouldSerializeTcpServerPort()
		{
			// Tests only for null, so an empty port string is still written.
			return TcpServerPort != null;
		}

		public string ConfigurationUrl;
		public bool ShouldSerializeConfigurationUrl()
		{
			return !String.IsNullOrEmpty(ConfigurationUrl);
		}

		public bool ConfigurationLocked;
		public bool ShouldSerializeConfigurationLocked()
		{
			// Written only when true; a false value is omitted.
			return ConfigurationLocked;
		}

		/// <summary>
		/// -1 marks an unknown uptime and hides the member; CreateNetwork overwrites it with the
		/// value parsed from the announce.
		/// </summary>
		public long Uptime = -1;
		public bool ShouldSerializeUptime()
		{
			return Uptime >= 0;
		}

		// This field will contain the full device announce in base-64 form

		public string NdduAnnounce;
		/// <summary>
		/// Never written to JSON; it is kept so SetupNetwork.Execute can rebuild an NdduDevice from
		/// the stored announce.
		/// </summary>
		public bool ShouldSerializeNdduAnnounce()
		{
			return false;
		}

		/// <summary>
		/// IsNew is true when the id is absent from Globals.Devices or the registered device is
		/// inactive; in the inactive case the device is also marked active as a side effect, so a
		/// second discovery in the same session reports IsNew false.
		/// </summary>
		private FoundDevice(string deviceId, string channel)
		{
			DeviceId = deviceId;
			Channel = channel;

			if (Globals.Devices != null)
			{
				DeviceObjects.Device device = Globals.Devices.Get(deviceId);
				if (device != null)
				{
					if (device.Active)
					{
						IsNew = false;
					}
					else
					{
						IsNew = true;
						device.SetActive();
					}
				}
				else
					IsNew = true;
			}
		}

		/// <summary>
		/// Carries only the id and channel; LookupVirtual passes an id already computed from the
		/// virtual device path.
		/// </summary>
		public static FoundDevice CreateVirtual(string deviceId)
		{
			return new FoundDevice(deviceId, "virtual");
		}

		public static FoundDevice CreateSerial(string serialPort, SerialDirectDevice serialDevice)
		{
			// The id is computed from the port name rather than from the descriptor, and the
			// descriptor fields are then copied one by one.
			string id = CompanionServiceUtils.ComputeId("serial", serialPort);
			FoundDevice found = new FoundDevice(id, "serial");
			found.SerialPort = serialPort;
			found.Name = serialDevice.Descriptor.FriendlyName;
			found.SerialNumber = serialDevice.Descriptor.SerialNumber;
			found.Version = serialDevice.Descriptor.Version;
			found.Firmware = serialDevice.Descriptor.FirmwareName;
			found.Hardware = serialDevice.Descriptor.HardwareReference;
			found.Characteristics = serialDevice.Descriptor.HardwareCharacteristics;
			found.UniqueId = serialDevice.Descriptor.UniqueId;

			return found;
		}

		public static FoundDevice CreateNetwork(string deviceId, NdduDevice ndduDevice)
		{
			// Copies the parsed announce fields into the serializable form; the raw announce is
			// kept for a later SetupNetwork.
			FoundDevice found = new FoundDevice(deviceId, "network");
			found.NdduAnnounce = ndduDevice.Announce;
			found.Name = ndduDevice.Type;
			found.PhysAddress = ndduDevice.MacAddress;
			found.Mode = ndduDevice.Mode;
			found.TcpServerPort = ndduDevice.Port;
			found.Dhcp = ndduDevice.DhcpEnable;
			found.IpAddress = ndduDevice.Ipv4Address;
			found.IpMask = ndduDevice.Ipv4Mask;
			found.IpGateway = ndduDevice.Ipv4Gateway;
			found.ConfigurationUrl = ndduDevice.ConfigGotoPage;
			found.Uptime = ndduDevice.Uptime;

			// DNS servers are joined with ';', the separator SetupNetwork.Execute splits on: Dns1
			// "a" and Dns2 "b" give "a;b", while only Dns2 "b" gives ";b" because null
			// concatenates as empty.
			if (!String.IsNullOrEmpty(ndduDevice.Dns1))
				found.DnsServers = ndduDevice.Dns1;

			if (!String.IsNullOrEmpty(ndduDevice.Dns2))
				found.DnsServers = found.DnsServers + ";" + ndduDevice.Dns2;

			return found;
		}
	}

	// Base class for LookupVirtual, LookupSerial, LookupNetwork

	[JsonObject(MemberSerialization.OptOut)]
	public abstract class LookupCore : LookupSetupBase
	{
		private class LookupBeginInfo : JsonableObject
		{
			public string Channel;
			public int Timeout;
		}

		private class LookupEndInfo : JsonableObject
		{
			public string Channel;
			public int Count;
		}

		/// <summary>
		/// Timeout starts at -1 so Begin can tell an omitted timeout from one given explicitly.
		/// </summary>
		private class LookupBeginCommand
		{
			public string Channel;
			public int Timeout = -1;
			public string SerialPort;
			public string SerialSettings;
			public string VirtualName;
			public string IpAddress;
		};

		private class LookupEndCommand
		{
			public string Channel;
		}

		/// <summary>
		/// This session's devices keyed by DeviceId; every access in this class takes a lock on it,
		/// because timer and callback threads add to it while End and OnStop read it.
		/// </summary>
		protected Dictionary<string, FoundDevice> foundDevices = new Dictionary<string, FoundDevice>();
		private string channel;
		protected Logger logger;
		protected int timeout;
		/// <summary>
		/// One-shot timer created by OnStart; it is set to null once disabled, so TimeoutProc and
		/// OnStop skip disabling it again.
		/// </summary>
		private Timer timerStop;

		protected LookupCore(string Channel)
		{
			logger = new Logger(GetType().FullName); ;
			channel = Channel;
		}

		/// <summary>
		/// Fires once, timeout seconds after OnStart, and calls the subclass Stop, which in turn
		/// calls OnStop and broadcasts DeviceLookup.End. Exceptions are logged rather than
		/// rethrown, since an exception escaping a timer callback would be unhandled.
		/// </summary>
		private void TimeoutProc(object dummy)
		{
			logger.trace("Stopping Lookup after {0}s", timeout);
			try
			{
				if (timerStop != null)
				{
					timerStop.Change(Timeout.Infinite, Timeout.Infinite);
					timerStop = null;
				}
				Stop();
			}
			catch (Exception e)
			{
				logger.error("Failed to stop Lookup ({0})", e.Message);
			}
		}

		/// <summary>
		/// Reads timeout, so Begin assigns it before Start runs; a timeout of 3 gives a due time of
		/// 3000 ms with no repeat.
		/// </summary>
		protected void OnStart()
		{
			Running = true;

			logger.trace("Scheduling a timer to end Lookup after {0}s", timeout);
			timerStop = new Timer(TimeoutProc, null, 1000 * timeout, Timeout.Infinite);

			LookupBeginInfo info = new LookupBeginInfo();
			info.Channel = channel;
			info.Timeout = timeout;
			JsonRpcEvent evt = new JsonRpcEvent("DeviceLookup.Begin", info);
			Globals.Service.BroadcastEventMessage(evt);
			if (Globals.WebSocketServer != null)
				Globals.WebSocketServer.Broadcast(evt);
		}

		/// <summary>
		/// The count in the End event is the number of distinct DeviceIds seen in this session.
		/// </summary>
		protected void OnStop()
		{
			Running = false;
			if (timerStop != null)
			{
				timerStop.Change(Timeout.Infinite, Timeout.Infinite);
				timerStop = null;
			}
			LookupEndInfo info = new LookupEndInfo();
			info.Channel = channel;
			lock (foundDevices)
				info.Count = foundDevices.Count();
			JsonRpcEvent evt = new JsonRpcEvent("DeviceLookup.End", info);
			Globals.Service.BroadcastEventMessage(evt);
			if (Globals.WebSocketServer != null)
				Globals.WebSocketServer.Broadcast(evt);
		}

		/// <summary>
		/// Only the first report of a DeviceId enters the session dictionary, but the global list
		/// update and the broadcast happen on every call, so a repeated report still produces a
		/// Found event.
		/// </summary>
		protected void OnDeviceFound(FoundDevice foundDevice)
		{
			lock (foundDevices)
			{
				if (!foundDevices.ContainsKey(foundDevice.DeviceId))
					foundDevices[foundDevice.DeviceId] = foundDevice;
			}
			Globals.FoundDevices.Set(foundDevice);

			JsonRpcEvent evt = new JsonRpcEvent("DeviceLookup.Found", foundDevice);
			Globals.Service.BroadcastEventMessage(evt);
			if (Globals.WebSocketServer != null)
				Globals.WebSocketServer.Broadcast(evt);
		}

		/// <summary>
		/// errorMsg is preset to "Invalid Parameter" so every early return that sets no message of
		/// its own reports that one; the method returns null on any failure and a started session
		/// otherwise.
		/// </summary>
		public static LookupCore Begin(string json, out string errorMsg)
		{
			errorMsg = T._("Invalid Parameter");

			LookupBeginCommand command;
			try
			{
				command = JsonConvert.DeserializeObject<LookupBeginCommand>(json);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON");
				Logger.Trace(e.Message);
				return null;
			}

			if (String.IsNullOrEmpty(command.Channel))
			{
				Logger.Trace("Channel not specified");
				return null;
			}

			// An omitted timeout becomes 3 seconds; explicit values must lie in 1 to 60, so 0 or
			// 61 is rejected while 60 yields a 60000 ms stop timer.
			if (command.Timeout == -1)
			{
				Logger.Trace("Using default timeout");
				command.Timeout = 3;
			}
			else if (command.Timeout < 1 || command.Timeout > 60)
			{
				Logger.Trace("Timeout {0} is not allowed", command.Timeout);
				return null;
			}

			LookupCore lookupCore = null;

			// Each channel is first gated by its configuration flag; "ble" passes the gate but
			// always fails as not implemented.
			switch (command.Channel)
			{
				case "network":
					if (!Globals.ServiceConfig.Settings.NetworkEnabled)
					{
						errorMsg = T._("Support of network devices is disabled by configuration");
						return null;
					}
					lookupCore = new LookupNetwork(command.IpAddress);
					break;
				case "serial":
					if (!Globals.ServiceConfig.Settings.SerialEnabled)
					{
						errorMsg = T._("Support of serial devices is disabled by configuration");
						return null;
					}
					if (String.IsNullOrEmpty(command.SerialPort))
					{
						errorMsg = T._("The SerialPort shall be specified");
						return null;
					}
					lookupCore = new LookupSerial(command.SerialPort, command.SerialSettings);
					break;
				case "ble":
					if (!Globals.ServiceConfig.Settings.BleEnabled)
					{
						errorMsg = T._("Support of BLE devices is disabled by configuration");
						return null;
					}
					errorMsg = T._("Not Yet Implemented");
					return null;
				case "virtual":
					if (!Globals.ServiceConfig.Settings.VirtualEnabled)
					{
						errorMsg = T._("Support of virtual devices is disabled by configuration");
						return null;
					}
					if (String.IsNullOrEmpty(command.VirtualName))
					{
						errorMsg = T._("The VirtualName shall be specified");
						return null;
					}
					lookupCore = new LookupVirtual(command.VirtualName);
					break;
				default:
					Logger.Trace("Channel {0} not supported", command.Channel);
					return null;
			}

			if (lookupCore != null)
			{
				// Must precede Start, because Start calls OnStart, which schedules the stop timer
				// from this value.
				lookupCore.timeout = command.Timeout;
				if (!lookupCore.Start(out errorMsg))
					return null;
				else
					return lookupCore;
			}
			else
			{
				errorMsg = T._("Internal Error");
				return null;
			}
		}

		/// <summary>
		/// The requested channel must match the one this session was created for. If Stop throws,
		/// its message goes to errorMsg, but the devices found so far are still returned.
		/// </summary>
		public string End(string json, out string errorMsg)
		{
			LookupEndCommand command;
			try
			{
				command = JsonConvert.DeserializeObject<LookupEndCommand>(json);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON");
				Logger.Trace(e.Message);
				errorMsg = T._("Invalid Parameter");
				return null;
			}

			if (String.IsNullOrEmpty(command.Channel))
			{
				errorMsg = T._("Invalid Parameter");
				return null;
			}

			if (command.Channel != channel)
			{
				errorMsg = T._("Wrong Channel");
				return null;
			}

			try
			{
				Logger.Trace("Stopping lookup...");
				// Runs even if the timer has already ended the session, in which case OnStop runs
				// again and another DeviceLookup.End event is broadcast.
				Stop();
				errorMsg = null;
			}
			catch (Exception e)
			{
				errorMsg = e.Message;
			}

			FoundDevice[] devices;
			// Copies the values under the lock, then serializes outside it so threads adding
			// devices are not blocked during serialization.
			lock (foundDevices)
				devices = foundDevices.Values.ToArray();
			Logger.Trace("Returning {0} device(s)...", devices.Length);
			return JsonConvert.SerializeObject(devices, Formatting.Indented);
		}

		/// <summary>
		/// Implementations call OnStart on success, or return false with errorMsg set.
		/// </summary>
		protected abstract bool Start(out string errorMsg);

		/// <summary>
		/// Implementations halt discovery and then call OnStop.
		/// </summary>
		protected abstract void Stop();
	}

	// Derived class for virtual devices

	class LookupVirtual : LookupCore
	{
		private string virtualName;
		private Timer timerLookup;
		/// <summary>
		/// Tick counter for LookupProc: tick 0 enumerates, and tick n attaches the nth enumerated
		/// path.
		/// </summary>
		private int count;
		private List<string> list;

		public LookupVirtual(string virtualName) : base("virtual")
		{
			this.virtualName = virtualName;
			// The timer is created unarmed; Start arms it.
			timerLookup = new Timer(LookupProc);
		}

		/// <summary>
		/// With two enumerated paths, tick 1 attaches the first, tick 2 the second, and later ticks
		/// log "No new Virtual device". Every listed path is attached, but only one equal to
		/// virtualName, or any when virtualName is null, is reported as found.
		/// </summary>
		private void LookupProc(object dummy)
		{
			logger.trace("Virtual lookup, run {0}...", count);

			if (count == 0)
			{
				list = VirtualDirect.EnumNonPnpDevices();
			}
			else
			{
				if ((list != null) && (list.Count >= count))
				{
					string path = list[count - 1];
					logger.info("Attaching Virtual device {0}", path);
					if (VirtualDirect.AttachNonPnpDevice(path))
					{
						if ((virtualName == null) || (path == virtualName))
						{
							logger.info("Adding virtual device " + path);
							FoundDevice found = FoundDevice.CreateVirtual(CompanionServiceUtils.ComputeId("virtual", path));
							OnDeviceFound(found);
						}
					}
					else
					{
						logger.error("Failed to attach Virtual device {0}", path);
					}
				}
				else
				{
					logger.debug("No new Virtual device");
				}
			}

			count++;
		}

		// Start/stop the timer
		protected override bool Start(out string errorMsg)
		{
			logger.trace("Creating Virtual Lookup");
			logger.debug("Scheduling a lookup timer to poll every second");
			// The first tick comes after 1 s and then every second, so the session timeout limits
			// how far the list gets: with 3 s, tick 0 enumerates at 1 s and entries are attached
			// at 2 s and possibly at 3 s.
			timerLookup.Change(1000, 1000);

			logger.trace("Report that we are running");
			OnStart();
			errorMsg = null;
			return true;
		}

		protected override void Stop()
		{
			// Disabling the timer does not interrupt a callback already running, so a final device
			// report can still arrive.
			timerLookup.Change(Timeout.Infinite, Timeout.Infinite);
			OnStop();
		}
	}

	// Derived class for network devices

	class LookupNetwork : LookupCore
	{
		private string ipAddress;

		public LookupNetwork(string ipAddress) : base("network")
		{
			this.ipAddress = ipAddress;
		}

		protected void OnDeviceFound(DirectDevice directDevice)
		{
			// Builds a key=value announce text from the direct-discovery descriptor, so these
			// devices get an NdduAnnounce that SetupNetwork.Execute can parse later. Only Type,
			// MacAddress and Ipv4Address are supplied, and the id is computed from the IP address.
			var descriptor = ((NetworkDirectDevice)directDevice).Descriptor;
			string announce = string.Format("Type={0}\nMacAddress={1}\nIpv4Address={2}\n", descriptor.ProductName, descriptor.EthernetAddress, descriptor.IpAddress);
			OnDeviceFound(FoundDevice.CreateNetwork(CompanionServiceUtils.ComputeId("network", descriptor.IpAddress), new NdduDevice(announce)));
		}

		protected override bool Start(out string errorMsg)
		{
			try
			{
				logger.trace("Creating Network Lookup");
				// The handler is assigned to a static hook before StartLookup so early finds are
				// not missed, and assigning replaces any earlier handler; Stop clears it.
				NetworkDirect.OnDeviceFound = OnDeviceFound;
				NetworkDirect.StartLookup();

				logger.trace("Report that we are running");
				OnStart();
				errorMsg = null;
				return true;
			}
			catch (Exception exception)
			{
				logger.error("Failed to create Network Lookup object ({0})", exception.Message);
				// The exception message is passed through the translation lookup before being
				// returned.
				errorMsg = T._(exception.Message);
				return false;
			}
		}

		protected override void Stop()
		{
			NetworkDirect.StopLookup();
			NetworkDirect.OnDeviceFound = null;
			OnStop();
		}
	}

	// Derived class for serial devices

	class LookupSerial : LookupCore
	{
		private string serialPort;
		private string serialSettings;
		private Timer timerLookup;

		public LookupSerial(string serialPort, string serialSettings) : base("serial")
		{
			this.serialPort = serialPort;
			this.serialSettings = serialSettings;
			// Created unarmed and rescheduled one shot at a time from LookupProc, so polls never
			// overlap.
			timerLookup = new Timer(LookupProc);
		}

		/// <summary>
		/// Each tick creates, opens and reads one device on the port. On success the device is
		/// reported and left open, and nothing is rescheduled, so a session reports at most one
		/// serial device while still running until its timeout or End. On any failure the device is
		/// closed and disposed, and another try is scheduled 500 ms later.
		/// </summary>
		private void LookupProc(object dummy)
		{
			logger.trace("Serial lookup, device {0}...", serialPort);

			SerialDirectDevice device = SerialDirectDevice.Create(serialPort, null);
			if (device != null)
			{
				logger.debug("Trying to open serial device on port {0}", serialPort);
				if (device.Open())
				{
					logger.info("Processing serial device on port {0}", serialPort);

					if (device.ReadDescriptor())
					{
						if (SerialDirect.AttachDevice(serialPort, device))
						{
							logger.debug("Found a device on serial port {0}...", serialPort);
							FoundDevice found = FoundDevice.CreateSerial(serialPort, device);
							OnDeviceFound(found);

							// The device has been found, we can return now
							// To find another --typically after clicking a "next" button--
							// the caller should call LookupBegin() again
							logger.debug("Terminating lookup for serial port {0}", serialPort);
							return;
						}
						else
						{
							logger.error("Failed to attach Serial device on port {0}", serialPort);
							device.Close();
						}
					}
					else
					{
						logger.error("Failed to read Descritor of Serial device on port {0}", serialPort);
						device.Close();
					}
				}

				logger.debug("Disposing serial device on port {0}", serialPort);
				device.Dispose();
			}

			// Shares the lock with Stop, so a reschedule cannot rearm the timer after Stop has
			// cleared Running and disabled it.
			lock (timerLookup)
			{
				if (Running)
					timerLookup.Change(500, Timeout.Infinite);
			}
		}

		// Start/stop the timer
		protected override bool Start(out string errorMsg)
		{
			logger.trace("Creating Serial Lookup");
			logger.debug("Scheduling a lookup timer to poll every 250ms");
			// Set before arming, so the first tick's reschedule check already sees true; OnStart
			// sets it again.
			Running = true;
			timerLookup.Change(250, Timeout.Infinite);

			logger.trace("Report that we are running");
			OnStart();
			errorMsg = null;
			return true;
		}

		protected override void Stop()
		{
			// Clearing Running under the lock stops LookupProc from rescheduling itself.
			lock (timerLookup)
			{
				Running = false;
				timerLookup.Change(Timeout.Infinite, Timeout.Infinite);
			}
			OnStop();
		}
	}

	// Base class for SetupNetwork, SetupBle

	public abstract class SetupCore : LookupSetupBase
	{
		/// <summary>
		/// The registered device being configured; its DeviceId, Channel and stored announce feed
		/// the events and the setup frame.
		/// </summary>
		protected DeviceObjects.Device device;
		protected Logger logger;

		protected SetupCore(DeviceObjects.Device device)
		{
			logger = new Logger(GetType().FullName);
			this.device = device;
		}
	}

	// Derived class for network setup

	public class SetupNetwork : SetupCore
	{
		private class SetupNetworkCommand
		{
			public bool Dhcp;
			public string IpAddress;
			public string IpMask;
			public string IpGateway;
			public string DnsServers;
			public string WritePassword;
		}

		private class SetupFailedInfo : JsonableObject
		{
			public string DeviceId;
			public string Channel;
			public string PhysAddress;
			public int ErrorCode;
			public string ErrorMessage;
		}

		private class SetupSuccessInfo : JsonableObject
		{
			public string DeviceId;
			public string Channel;
			public string PhysAddress;
			public bool Dhcp;
			public string IpAddress;
			public string IpMask;
			public string IpGateway;
			public string DnsServers;

			public bool ShouldSerializeIpAddress()
			{
				// With DHCP on, the static address fields are left out of the Success event.
				return !Dhcp;
			}

			public bool ShouldSerializeIpMask()
			{
				return !Dhcp;
			}

			public bool ShouldSerializeIpGateway()
			{
				return !Dhcp;
			}

			public bool ShouldSerializeDnsServers()
			{
				return !Dhcp;
			}
		}


		private SetupNetworkCommand command;
		private NdduManager ndduManager;
		private NdduDevice ndduDevice;
		private Timer timerStop;
		/// <summary>
		/// Fixed number of seconds to wait for the device's reply after the setup frame is sent.
		/// </summary>
		private int timeout = 3;

		/// <summary>
		/// Reachable only through Execute; the stop timer is created unarmed and armed by Start.
		/// </summary>
		private SetupNetwork(DeviceObjects.Device device, SetupNetworkCommand command, NdduDevice ndduDevice) : base(device)
		{
			this.command = command;
			this.ndduDevice = ndduDevice;

			timerStop = new Timer(TimeoutProc);
		}

		/// <summary>
		/// ErrorCode is -1 for a timeout; otherwise it is the nonzero code the device returned.
		/// </summary>
		protected void OnFailed(int ErrorCode, string ErrorMessage)
		{
			// Notify the failure on this one device
			SetupFailedInfo info = new SetupFailedInfo();
			info.DeviceId = device.DeviceId;
			info.Channel = device.Channel;
			info.PhysAddress = ndduDevice.MacAddress;
			info.ErrorCode = ErrorCode;
			info.ErrorMessage = ErrorMessage;
			JsonRpcEvent evt = new JsonRpcEvent("DeviceSetup.Failed", info);
			Globals.Service.BroadcastEventMessage(evt);
			if (Globals.WebSocketServer != null)
				Globals.WebSocketServer.Broadcast(evt);
		}

		protected void OnSuccess()
		{
			// Notify the successful setup of this one device
			SetupSuccessInfo info = new SetupSuccessInfo();
			info.DeviceId = device.DeviceId;
			info.Channel = device.Channel;
			info.PhysAddress = ndduDevice.MacAddress;
			info.Dhcp = command.Dhcp;
			info.IpAddress = command.IpAddress;
			info.IpMask = command.IpMask;
			info.IpGateway = command.IpGateway;
			info.DnsServers = command.DnsServers;
			JsonRpcEvent evt = new JsonRpcEvent("DeviceSetup.Success", info);
			Globals.Service.BroadcastEventMessage(evt);
			if (Globals.WebSocketServer != null)
				Globals.WebSocketServer.Broadcast(evt);
		}

		/// <summary>
		/// Runs when no reply from the device's MAC address arrived within timeout seconds; it
		/// releases NDDU and then reports failure with code -1.
		/// </summary>
		private void TimeoutProc(object dummy)
		{
			logger.trace("Stopping NDDU Setup after {0} seconds", timeout);
			try
			{
				Stop();
			}
			catch (Exception e)
			{
				logger.error("Failed to stop NDDU Setup ({0})", e.Message);
			}
			OnFailed(-1, "No response from device");
		}

		/// <summary>
		/// Messages from other MAC addresses are ignored. The stop timer is disabled before Stop so
		/// the timeout cannot also report a failure, and code 0 means success.
		/// </summary>
		private void OnMessageRaw(string macAddress, int code, string message)
		{
			if (macAddress != ndduDevice.MacAddress)
			{
				logger.debug("Ignoring message from NDDU device {0} (code={1}, text={2})", macAddress, code, message);
				return;
			}

			logger.trace("Message from NDDU device {0} (code={1}, text={2})", macAddress, code, message);

			timerStop.Change(Timeout.Infinite, Timeout.Infinite);
			try
			{
				Stop();
			}
			catch (Exception e)
			{
				logger.error("Failed to stop NDDU Setup ({0})", e.Message);
			}

			if (code == 0)
				OnSuccess();
			else
				OnFailed(code, message);
		}

		/// <summary>
		/// The callback is set before the manager starts so an early reply is not lost, and the
		/// timer is armed before sending so the wait covers the send. Any exception in these steps
		/// is reported as "NDDU Port Already In Use", and Running becomes true only after the frame
		/// has been sent.
		/// </summary>
		private bool Start(out string errorMsg)
		{
			try
			{
				logger.trace("Creating NDDU Setup");
				ndduManager = new NdduManager();
				logger.debug("Setting NDDU callbacks");
				ndduManager.OnDeviceMessageRaw = OnMessageRaw;

				logger.trace("Starting NDDU Setup");
				ndduManager.Start();

				logger.debug("Scheduling the stop timer to expire in {0} second(s)", timeout);
				timerStop.Change(1000 * timeout, Timeout.Infinite);

				logger.debug("Sending the setup frame");
				ndduManager.Send(ndduDevice.NetworkConfigMessage(ndduManager.GetNextSequence(), command.WritePassword, null));

				errorMsg = null;
				Running = true;
				return true;
			}
			catch (Exception e)
			{
				logger.error("Failed to create NDDU manager ({0})", e.Message);
				errorMsg = T._("NDDU Port Already In Use");
				Running = false;
				return false;
			}
		}

		/// <summary>
		/// The null check on ndduManager lets Stop run more than once. The global instance is
		/// cleared only when it still refers to this object, so a newer session stored there is not
		/// removed.
		/// </summary>
		private void Stop()
		{
			Running = false;

			if (ndduManager != null)
			{
				logger.trace("Closing NDDU");
				ndduManager.Stop();
				ndduManager.Close();
				ndduManager = null;
			}

			lock (Globals.LookupSetupLock)
			{
				if (ReferenceEquals(Globals.LookupSetupInstance, this))
				{
					Globals.LookupSetupInstance = null;
				}
			}
		}

		/// <summary>
		/// Static mode requires a parseable IpAddress and a non-empty, parseable IpMask; the
		/// gateway is optional but must parse when given, and DHCP mode skips all address checks.
		/// IPAddress.TryParse also accepts IPv6 text.
		/// </summary>
		public static SetupNetwork Execute(DeviceObjects.Device device, string json, out string errorMsg)
		{
			SetupNetworkCommand command;
			try
			{
				command = JsonConvert.DeserializeObject<SetupNetworkCommand>(json);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON");
				Logger.Trace(e.Message);
				errorMsg = T._("Invalid Parameter");
				return null;
			}

			if (!command.Dhcp)
			{
				if (String.IsNullOrEmpty(command.IpAddress) || String.IsNullOrEmpty(command.IpMask))
				{
					errorMsg = T._("Invalid Parameter");
					return null;
				}
			}

			if (!command.Dhcp)
			{
				IPAddress ipAddressCheck;
				if (!IPAddress.TryParse(command.IpAddress, out ipAddressCheck))
				{
					errorMsg = T._("Invalid Address");
					return null;
				}

				IPAddress ipMaskCheck;
				if (!String.IsNullOrEmpty(command.IpMask) && !IPAddress.TryParse(command.IpMask, out ipMaskCheck))
				{
					errorMsg = T._("Invalid Mask");
					return null;
				}

				IPAddress ipGatewayCheck;
				if (!String.IsNullOrEmpty(command.IpGateway) && !IPAddress.TryParse(command.IpGateway, out ipGatewayCheck))
				{
					errorMsg = T._("Invalid Gateway");
					return null;
				}
			}

			string primaryDNS = null;
			string secondaryDNS = null;
			if (!String.IsNullOrEmpty(command.DnsServers))
			{
				string[] s = command.DnsServers.Split(';');
				if (s.Length >= 1)
				{
					primaryDNS = s[0];
				}
				if (s.Length >= 2)
				{
					secondaryDNS = s[1];
				}
			}

			// Relies on the announce captured when this device was found by a network lookup; the
			// new IP settings are applied to that rebuilt NdduDevice before Start sends its
			// configuration frame.
			SetupNetwork setup = new SetupNetwork(device, command, new NdduDevice(device.Found.NdduAnnounce));
			if (command.Dhcp)
				setup.ndduDevice.SetDhcpIpConfig();
			else
				setup.ndduDevice.SetStaticIpConfig(command.IpAddress, command.IpMask, command.IpGateway, primaryDNS, secondaryDNS);

			if (!setup.Start(out errorMsg))
				return null;
			else
			{
				errorMsg = null;
				return setup;
			}
		}
	}
}
