/*
 * Builds and maintains the service's view of PC/SC smart card readers. Each reader is described by
 * a JSON-serializable object whose fields come from the reader name, an optional Windows instance
 * id, a link to a parent device in a device list, and the reader's current state bits. A list
 * object rebuilds the reader set on demand, tracks which readers hold a card and which are
 * bridges, and guards this state with one mutex. Persistent clients own an SCardChannel under a
 * random token, and a one-shot timer removes an idle client through the shared PcscCommon registry
 * after ten seconds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.ReaderHelpers;
using VeldaNix.DrariLio.Direct.PCSC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CompanionService.Common;
using CompanionService.DeviceObjects;
using System.Timers;
using System.IO;

namespace CompanionService.Pcsc
{
	/// <summary>
	/// Snapshot of one PC/SC reader sent to clients as JSON; the ShouldSerialize methods follow
	/// Json.NET's naming convention, so fields they reject are left out of the output.
	/// </summary>
	public class PcscReader : JsonableObject
	{
		/// <summary>
		/// Key of the list's dictionary, and recomputed from the name in UpdateBridgeReaders, so
		/// lookups rely on ComputeId giving the same id for the same name.
		/// </summary>
		public string ReaderId;
		public string ParentDeviceId;
		public string Name;
		public string SerialNumber;
		public string VendorName;
		public string ProductName;
		public string SlotName;

		public string Status;
		public string ATR;
		public bool Error;
		public bool Present;
		public bool InUse;
		public bool Owner;

		/// <summary>
		/// ParentDeviceId, SerialNumber and HardwareId are skipped when null or empty, while the
		/// name, status and ATR fields are skipped only when null, so an empty string is still
		/// written for them.
		/// </summary>
		public bool ShouldSerializeParentDeviceId()
		{
			return !string.IsNullOrEmpty(this.ParentDeviceId);
		}
		public bool ShouldSerializeSerialNumber()
		{
			return !string.IsNullOrEmpty(this.SerialNumber);
		}
		public bool ShouldSerializeVendorName()
		{
			return this.VendorName != null;
		}
		public bool ShouldSerializeProductName()
		{
			return this.ProductName != null;
		}
		public bool ShouldSerializeSlotName()
		{
			return this.SlotName != null;
		}
		public bool ShouldSerializeStatus()
		{
			return this.Status != null;
		}
		public bool ShouldSerializeATR()
		{
			return this.ATR != null;
		}
		/// <summary>
		/// Owner is written only when UpdateState marked the reader in use.
		/// </summary>
		public bool ShouldSerializeOwner()
		{
			return this.InUse;
		}

		public string Remark;
		public string HardwareId;

		/// <summary>
		/// Set when the reader is the first PC/SC name of a PC/SC-only device, or when Create
		/// builds a virtual parent for it.
		/// </summary>
		internal bool IsVirtualDevice;

		public bool ShouldSerializeHardwareId()
		{
			return !string.IsNullOrEmpty(this.HardwareId);
		}

		internal bool IsBridgeReader;
		/// <summary>
		/// Filled by AssignPcscOnlyDevice in Create and compared with each new probe in
		/// UpdateBridgeReader to detect connect and disconnect transitions.
		/// </summary>
		internal SCardDirectDevice.ProbeResultE LastProbeResult;

		/// <summary>
		/// Links a new reader to a parent device in stages. First it tries the list's own PC/SC
		/// mapping. Next, a hardware id with the given USB prefix and no serial leads to a direct
		/// connection that reads the serial. A missing hardware id instead leads to a serial taken
		/// from parentheses in the name. Last, non-USB readers of the matched vendor get a real or
		/// virtual parent. Finally it fills gaps in the parent's names and reads the live state.
		/// </summary>
		public static PcscReader Create(string ReaderName, string HardwareId, DeviceListObject devices)
		{
			Logger logger = new Logger(typeof(PcscReader).Name + ":Instanciate#" + ReaderName);

			Device device = null;

			PcscReader reader = new PcscReader();
			reader.Name = ReaderName;
			reader.ReaderId = CompanionServiceUtils.ComputeId("pcsc", ReaderName);
			reader.HardwareId = HardwareId;

			if (devices != null)
			{
				device = devices.GetFromPcscReader(ReaderName);

				if (device != null)
				{
					logger.debug("PC/SC reader {0} is already associated to device {1}", ReaderName, device.DeviceId);

					reader.ParentDeviceId = device.DeviceId;
					reader.SerialNumber = device.SerialNumber;

					// Only the first PC/SC name of a PC/SC-only device marks this reader as
					// virtual; its other slots stay non-virtual.
					if (device.PcscOnlyDevice)
					{
						if (device.Pcsc != null && device.Pcsc.Names != null && device.Pcsc.Names.Length >= 1)
						{
							if (device.Pcsc.Names[0] == ReaderName)
								reader.IsVirtualDevice = true;
						}
					}
				}
			}

			if (reader.ParentDeviceId == null)
			{
				logger.debug("PC/SC reader {0} does not have a parent device", ReaderName);
			}

			if (!string.IsNullOrEmpty(reader.HardwareId))
			{
				logger.trace("HardwareID is {0}", reader.HardwareId);

				if (reader.HardwareId.StartsWith("USB\\VID_1C34") && string.IsNullOrEmpty(reader.SerialNumber))
				{
					// No device found, and this is a VeldaNix USB reader, this means this is
					// a "pure PC/SC" device. Connect to the reader to get its serial number
					logger.debug("Connecting to the VeldaNix USB reader to get its serial number");
					// The channel is disposed whether or not ConnectDirect succeeds; the serial is
					// read only on success, otherwise SerialNumber stays empty.
					SCardChannel pcscChannel = new SCardChannel(ReaderName);
					if (pcscChannel.ConnectDirect()) {
						reader.SerialNumber = pcscChannel.SerialNumber ();
						pcscChannel.DisconnectReset ();
					}
					pcscChannel.Dispose ();
				}
			}
			else {
				// Example: "Reader (1234) 0" splits on '(' into "Reader " and "1234) 0", then the
				// second piece splits on ')' into "1234" and " 0", so "1234" is looked up as a
				// serial number; a name with two '(' gives three pieces and is skipped.
				if (devices != null && ReaderName.Contains ("(") && ReaderName.Contains (")")) {
					string[] pieces = ReaderName.Split (new char[] { '(' });
					if (pieces.Length == 2) {
						pieces = pieces [1].Split (new char[] { ')' });
						if (pieces.Length == 2) {
							device = devices.GetFromSerialNumber (pieces [0]);

							if (device != null) {
								logger.debug ("PC/SC reader {0} seems to be associated to device {1}", ReaderName, device.DeviceId);

								reader.ParentDeviceId = device.DeviceId;
								reader.SerialNumber = device.SerialNumber;

								if (device.Pcsc == null)
									device.Pcsc = new Device.PcscInfo ();

								// Registers the name on the matched device so later
								// GetFromPcscReader calls resolve this reader directly.
								device.Pcsc.SetReader (ReaderName);
							}
						}
					}
				}
			}

			string portNumberOrSuffix;
			// Splits the name into vendor, product, slot and a port number or suffix; the last
			// part is used only to build the virtual device key below.
			SCardDirectDevice.ExplainReaderName(ReaderName, out reader.VendorName, out reader.ProductName, out reader.SlotName, out portNumberOrSuffix);

			// Applies only to readers whose parsed vendor matches the literal, that have no parent
			// yet, and whose hardware id exists but does not start with the USB prefix.
			if (reader.VendorName.ToLower() == "veldanix" && device == null && !string.IsNullOrEmpty(reader.HardwareId) && !reader.HardwareId.StartsWith("USB\\") && devices != null)
			{
				if (devices != null)
				{
					// Building a potential unique ID that can be matched by GetFromPnpCondition
					string uid = CompanionServiceUtils.ComputeId(
						"pcsc", reader.VendorName + "_" + reader.ProductName + "_" + portNumberOrSuffix);
					device = devices.Get(uid);

					if (device == null)
					{
						logger.debug("Creating a virtual parent for a non-USB VeldaNix PC/SC Reader");

						reader.IsVirtualDevice = true;

						// New PnP device on the bridge channel under the same uid, set to PC/SC
						// mode with an ok status before it is probed.
						device = Device.CreatePnp(Device.EChannel.Bridge, uid);

						if (PcscBridge.IsBridgeReader(ReaderName))
							reader.IsBridgeReader = true;

						device.SetMode(Device.EMode.PCSC);
						device.SetStatusOk();
						device.Name = reader.ProductName;

						device.Pcsc = new Device.PcscInfo();
						device.Pcsc.SetReader(ReaderName);

						logger.debug("Gathering device data through PC/SC");

						// Probes through PC/SC and records the probe result on the reader; on
						// failure no parent is set and the new device is not added to the list.
						if (device.AssignPcscOnlyDevice(devices, ReaderName, out reader.LastProbeResult))
						{
							// Let's see if we have a more clever UID, which means that this PC/SC device is actually
							// a known USB device.
							bool isNowAssociatedToRealUsbDevice = false;
							// If probing yielded a UniqueId that already belongs to a listed
							// device, that device becomes the parent and the freshly built one is
							// dropped.
							if (!string.IsNullOrEmpty(device.UniqueId))
							{
								logger.debug("Device's UniqueId is {0}, trying to retrieve the father", device.UniqueId);
								Device realDevice = devices.GetFromUniqueId(device.UniqueId);
								if (realDevice != null)
								{
									device = realDevice;

									logger.debug("PC/SC reader {0} is now associated to device {1}", ReaderName, device.DeviceId);

									reader.ParentDeviceId = device.DeviceId;
									reader.SerialNumber = device.SerialNumber;

									if (device.Pcsc == null)
										device.Pcsc = new Device.PcscInfo();

									device.Pcsc.SetReader(ReaderName);

									isNowAssociatedToRealUsbDevice = true;

									// No need to explictly add the device: here it already exists in the list
								}
							}

							// Otherwise the built device is added as a dummy, so the uid lookup
							// finds it on the next rebuild.
							if (!isNowAssociatedToRealUsbDevice)
							{
								logger.info("Adding a dummy parent device with Id={0} for this non-USB VeldaNix PC/SC Reader", device.DeviceId);
								reader.ParentDeviceId = device.DeviceId;
								devices.AddDummyDevice(device);
							}
						}
						else {
							logger.debug("Can't create a virtual parent device for this non-USB VeldaNix PC/SC Reader");
						}
					}
					else
					{
						// Reuses the parent found by uid and re-registers the reader name on it.
						reader.ParentDeviceId = device.DeviceId;

						logger.debug("Updating virtual parent for a non-USB VeldaNix PC/SC Reader");

						device.Pcsc.SetReader(ReaderName);
					}
				}
			}

			// Fill missing device's data from the reader
			if (device != null)
			{
				// Only empty parent fields are filled, so names already known from the device
				// stay; FriendlyName becomes vendor and product joined by a space. The parent may
				// come from any of the branches above.
				if (string.IsNullOrEmpty(device.VendorName))
					device.VendorName = reader.VendorName;
				if (string.IsNullOrEmpty(device.ProductName))
					device.ProductName = reader.ProductName;
				if (string.IsNullOrEmpty(device.FriendlyName))
					device.FriendlyName = reader.VendorName + " " + reader.ProductName;
			}

			// Opens an SCardReader on the name, so each created reader carries its current status
			// and ATR.
			reader.UpdateState();

			return reader;
		}

		/// <summary>
		/// Lighter variant for event notifications: it sets only name, id and state from values the
		/// caller already has, without touching a device list or opening the reader.
		/// </summary>
		public static PcscReader InstanciateForEvent(string ReaderName, uint ReaderState, CardBuffer CardAtr)
		{
			PcscReader reader = new PcscReader();
			reader.Name = ReaderName;
			reader.ReaderId = CompanionServiceUtils.ComputeId("pcsc", ReaderName);

			reader.UpdateState(ReaderState, CardAtr);

			return reader;
		}

		/// <summary>
		/// Clears the four flags, then tests the state bits in fixed priority: the "error" bit,
		/// then "unavailable", "empty" and "present", and the first match wins. Inside present,
		/// mute beats in-use, and exclusive is appended only under in-use. Example:
		/// 0x0020|0x0100|0x0080 gives "present,in_use,exclusive" with Present and InUse true. With
		/// none of these bits set, Status is null and is not serialized.
		/// </summary>
		public void UpdateState(uint ReaderState, CardBuffer CardAtr)
		{
			this.Error = false;
			this.Present = false;
			this.InUse = false;
			this.Owner = false;

			if ((ReaderState & 0x0001) > 0)
			{
				this.Status = "error";
				this.Error = true;
			}
			else if ((ReaderState & 0x0008) > 0)
			{
				this.Status = "unavailable";
				this.Error = true;
			}
			else if ((ReaderState & 0x0010) > 0)
			{
				this.Status = "empty";
			}
			else if ((ReaderState & 0x0020) > 0)
			{
				this.Status = "present";
				this.Present = true;

				if ((ReaderState & 0x0200) > 0)
				{
					this.Status += ",mute";
				}
				else if ((ReaderState & 0x0100) > 0)
				{
					this.Status += ",in_use";
					this.InUse = true;

					if ((ReaderState & 0x0080) > 0)
					{
						this.Status += ",exclusive";
					}
				}
			}
			else
			{
				this.Status = null;
			}

			// ATR is the hex form of the buffer bytes, or null when no buffer is passed.
			if (CardAtr != null)
				this.ATR = BinConvert.ToHex(CardAtr.GetBytes());
			else
				this.ATR = null;
		}

		public void UpdateState()
		{
			SCardReader reader = new SCardReader(this.Name);
			this.UpdateState(reader.Status, reader.CardAtr);
		}
	}

	/// <summary>
	/// Holds the current readers keyed by ReaderId, plus the names of readers known to hold a card
	/// and the names of bridge readers; the public methods access these collections under
	/// mutexProtect.
	/// </summary>
	public class PcscReaderListObject : JsonableObject
	{
		/// <summary>
		/// Incremented on each construction to give each instance's logger a distinct suffix.
		/// </summary>
		private static int instanceCount = 0;

		private Logger logger;

		// Reader list, indexed by ReaderId
		private Dictionary<string, PcscReader> readerList;
		/// <summary>
		/// Kept by reader name through SetCardPresent and SetCardAbsent; UpdateList carries a name
		/// over only while that reader still exists.
		/// </summary>
		private List<string> readerCardPresentList;
		/// <summary>
		/// Filled during the Windows rebuild and revisited by UpdateBridgeReaders, so bridges
		/// skipped as not ready can be added later.
		/// </summary>
		private List<string> readerAreBridgeList;

		private Mutex mutexProtect = new Mutex();

		/// <summary>
		/// The first list is built right away, so construction enumerates readers and may create
		/// devices in Globals.Devices.
		/// </summary>
		public PcscReaderListObject()
		{
			logger = new Logger(this.GetType().FullName, "" + (instanceCount++));
			readerList = new Dictionary<string, PcscReader>();
			readerCardPresentList = new List<string>();
			readerAreBridgeList = new List<string>();
			UpdateList();
		}

		~PcscReaderListObject()
		{
			Cleanup();
		}

		/// <summary>
		/// Clears readers and card-present names but leaves the bridge names.
		/// </summary>
		public void Cleanup()
		{
			this.mutexProtect.WaitOne();

			readerList.Clear();
			readerCardPresentList.Clear();

			this.mutexProtect.ReleaseMutex();
		}

		/// <summary>
		/// Returns null for an unknown id; the mutex is released before the warning is logged.
		/// </summary>
		public PcscReader Get(string Id)
		{
			this.mutexProtect.WaitOne();

			if (readerList == null)
			{
				logger.trace("No PC/SC readers");
				this.mutexProtect.ReleaseMutex();
				return null;
			}

			if (!readerList.ContainsKey(Id))
			{
				logger.trace("No PC/SC reader with ID={0}", Id);
				this.mutexProtect.ReleaseMutex();
				return null;
			}

			PcscReader reader = readerList[Id];
			this.mutexProtect.ReleaseMutex();

			logger.debug("PC/SC reader ID={0}->{1}", Id, reader.Name);

			if (string.IsNullOrEmpty(reader.ParentDeviceId))
			{
				logger.debug("Warning: PC/SC reader {0} has no parent device", reader.Name);
			}

			return reader;
		}

		/// <summary>
		/// Adding twice has no effect, and SetCardAbsent does nothing for a name that is not
		/// recorded.
		/// </summary>
		public void SetCardPresent(string ReaderName)
		{
			this.mutexProtect.WaitOne();

			if (!readerCardPresentList.Contains(ReaderName))
				readerCardPresentList.Add(ReaderName);

			this.mutexProtect.ReleaseMutex();
		}

		public void SetCardAbsent(string ReaderName)
		{
			this.mutexProtect.WaitOne();

			if (readerCardPresentList.Contains(ReaderName))
				readerCardPresentList.Remove(ReaderName);

			this.mutexProtect.ReleaseMutex();
		}

		/// <summary>
		/// Rebuilds every collection from scratch: new containers are filled and then swapped in,
		/// so vanished readers disappear and their card-present names are dropped. Beforehand,
		/// virtual devices whose reader is no longer listed are removed from Globals.Devices. The
		/// try/finally releases the mutex even if enumeration or Create throws.
		/// </summary>
		public void UpdateList()
		{
			this.mutexProtect.WaitOne();
			try
			{

			if (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.Windows)
			{
				logger.trace("Listing PC/SC readers (Windows)...");

				// On Windows each name maps to an instance id, which becomes HardwareId in Create;
				// the Unix branch passes null, so Create takes the name-parsing path.
				Dictionary<string, string> readerDict =
					SCARD.ListReadersWithInstanceId(null);

				if (Globals.Devices != null)
					Globals.Devices.RemoveMissingPcscVirtuals(readerDict.Keys.ToList<string>());

				Dictionary<string, PcscReader> newList = new Dictionary<string, PcscReader>();
				List<string> newPresentList = new List<string>();
				List<string> newBridgeList = new List<string>();

				foreach (KeyValuePair<string, string> pair in readerDict)
				{
					bool validBridge;
					bool openBridge;

					bool isBridge = PcscBridge.IsBridgeReader(pair.Key, out validBridge, out openBridge);

					// Bridge names are recorded even when the bridge is not ready, so
					// UpdateBridgeReaders can add them once they open.
					if (isBridge)
						newBridgeList.Add(pair.Key);

					if (isBridge && !(validBridge && openBridge))
					{
						logger.debug("Ignoring PC/SC reader {0} ({1}): bridge is not ready", pair.Key, pair.Value);
						continue;
					}

					logger.debug("Processing PC/SC reader {0} ({1})", pair.Key, pair.Value);

					if (readerCardPresentList.Contains(pair.Key))
						newPresentList.Add(pair.Key);

					PcscReader entry = PcscReader.Create(pair.Key, pair.Value, Globals.Devices);

					if (entry != null)
					{
						newList.Add(entry.ReaderId, entry);
					}
				}

				readerCardPresentList = newPresentList;
				readerAreBridgeList = newBridgeList;
				readerList = newList;
			}
			else
			{
				logger.trace("Listing PC/SC readers (Unix)...");

				// This local array shadows the field of the same name, which is why the assignment
				// below uses this.readerList.
				string[] readerList = SCARD.ListReaders(null);

				if (Globals.Devices != null)
					Globals.Devices.RemoveMissingPcscVirtuals(new List<string>(readerList));

				Dictionary<string, PcscReader> newList = new Dictionary<string, PcscReader>();
				List<string> newPresentList = new List<string>();

				foreach (string readerName in readerList)
				{
					logger.debug("Processing PC/SC reader {0}", readerName);

					if (readerCardPresentList.Contains(readerName))
						newPresentList.Add(readerName);

					PcscReader entry = PcscReader.Create(readerName, null, Globals.Devices);

					if (entry != null)
					{
						newList.Add(entry.ReaderId, entry);
					}
				}

				readerCardPresentList = newPresentList;
				this.readerList = newList;
			}
			}
			finally
			{
			this.mutexProtect.ReleaseMutex();
			}
		}

		/// <summary>
		/// Walks the bridge names kept by the last rebuild. A ready bridge missing from the list is
		/// created and reported in connectedReaderNames. A bridge that is not ready is dropped from
		/// the list and its virtual device removed. Names that are no longer bridges leave the
		/// bridge list. Returns true when the reader list gained or lost an entry.
		/// </summary>
		public bool UpdateBridgeReaders(DeviceListObject devices, out List<string> connectedReaderNames)
		{
			bool somethingChanged = false;

			connectedReaderNames = new List<string>();
			List<string> newBridgeList = new List<string>();

			this.mutexProtect.WaitOne();
			try
			{

			foreach (string readerName in readerAreBridgeList)
			{
				bool openBridge;
				bool validBridge;

				bool isBridge = PcscBridge.IsBridgeReader(readerName, out openBridge, out validBridge);
				if (!isBridge)
				{
					logger.warning("{0} is not a bridge anymore", readerName);
					continue;
				}

				string readerId = CompanionServiceUtils.ComputeId("pcsc", readerName);

				newBridgeList.Add(readerName);

				if (openBridge && validBridge)
				{
					if (!readerList.ContainsKey(readerId))
					{
						PcscReader entry = PcscReader.Create(readerName, null, Globals.Devices);

						if (entry != null)
						{
							logger.trace("Bridge reader {0} added", readerName);
							readerList.Add(entry.ReaderId, entry);
							connectedReaderNames.Add(readerName);
						}
						else
						{
							logger.warning("Can't add bridge reader {0}", readerName);
						}

						// Set even when Create returned null, so a failed add still reports a
						// change.
						somethingChanged = true;
					}
					else
					{
						logger.debug("Bridge reader {0} still present", readerName);
					}
				}
				else
				{
					if (readerList.ContainsKey(readerId))
					{
						logger.trace("Bridge reader {0} removed", readerName);
						readerList.Remove(readerId);
						somethingChanged = true;
					}

					devices.RemovePcscVirtual(readerName);
				}
			}


			readerAreBridgeList = newBridgeList;
			}
			finally
			{
			this.mutexProtect.ReleaseMutex();
			}

			return somethingChanged;
		}

		/// <summary>
		/// Skips probing when this reader, or another slot of the same parent device, is recorded
		/// with a card. readerConnected follows any successful probe, but readerUpdated is set only
		/// on a transition to not found (which also removes the virtual device) or to ok.
		/// </summary>
		private void UpdateBridgeReader(DeviceListObject devices, PcscReader reader, out bool readerConnected, out bool readerUpdated)
		{
			readerConnected = false;
			readerUpdated = false;

			if (readerCardPresentList.Contains(reader.Name))
			{
				logger.trace("No need to watch (bridge) PC/SC reader {0} (card present)", reader.Name);
				return;
			}

			Device device = devices.GetFromPcscReader(reader.Name);

			if (device != null)
			{
				if (device.Pcsc != null && device.Pcsc.Names != null)
				{
					if (device.Pcsc.Names.Length > 1)
					{
						foreach (string otherReader in device.Pcsc.Names)
						{
							if (otherReader == reader.Name)
								continue;

							if (readerCardPresentList.Contains(otherReader))
							{
								logger.trace("No need to watch (bridge) PC/SC reader {0} (card present in {1})", reader.Name, otherReader);
								return;
							}
						}
					}
				}
			}

			logger.trace("Watching virtual PC/SC reader {0}", reader.Name);

			SCardDirectDevice probe = new SCardDirectDevice(reader.Name);
			SCardDirectDevice.ProbeResultE probeResult = probe.Probe();

			if (probeResult == SCardDirectDevice.ProbeResultE.ProbeOk)
			{
				readerConnected = true;
			}

			// Example: a last result of ProbeOk followed by ReaderNotFound removes the virtual
			// device and sets readerUpdated; any other new value is only recorded.
			if (probeResult == reader.LastProbeResult)
			{
				logger.debug("Status of PC/SC device is still {0}", probeResult.ToString());
			}
			else
			{
				logger.trace("Status of PC/SC device has changed from {0} to {1}", reader.LastProbeResult.ToString(), probeResult.ToString());

				if (probeResult == SCardDirectDevice.ProbeResultE.ReaderNotFound)
				{
					logger.info("The PC/SC device has been disconnected!");
					devices.RemovePcscVirtual(reader.Name);
					readerUpdated = true;
				}
				else if (probeResult == SCardDirectDevice.ProbeResultE.ProbeOk)
				{
					logger.info("The PC/SC device has been connected!");
					readerUpdated = true;
				}

				reader.LastProbeResult = probeResult;
			}

			logger.debug("Done with virtual PC/SC reader {0}", reader.Name);
		}

		/// <summary>
		/// Copies the values under the lock and builds the arrays outside it; the two arrays match
		/// index by index.
		/// </summary>
		public void GetNamesAndIds(out string[] Names, out string[] ReaderIds)
		{
			PcscReader[] readerList = null;

			this.mutexProtect.WaitOne();
			readerList = this.readerList.Values.ToArray();
			this.mutexProtect.ReleaseMutex();

			Names = new string[readerList.Length];
			ReaderIds = new string[readerList.Length];

			for (int i = 0; i < readerList.Length; i++)
			{
				Names[i] = readerList[i].Name;
				ReaderIds[i] = readerList[i].ReaderId;
			}
		}

		/// <summary>
		/// Serializes a snapshot taken under the lock as a JSON array, with each reader's
		/// ShouldSerialize rules applied.
		/// </summary>
		public override string ToString()
		{
			this.mutexProtect.WaitOne();
			PcscReader[] readerList = this.readerList.Values.ToArray();
			this.mutexProtect.ReleaseMutex();

			string serialized = JsonConvert.SerializeObject(readerList, Formatting.None);
			logger.debug("PcscReaders.ToString -> {0}", serialized);
			return serialized;
		}
	}

	// Disconnects the SCard connection of a client once it has been idle too long
	public class PcscPersistentTimer
	{
		/// <summary>
		/// One-shot timer (AutoReset false), so it fires once per interval unless ResetTimer
		/// restarts it.
		/// </summary>
		private readonly System.Timers.Timer timer;

		// 10 sec max idle time
		private const int CHANNEL_TIMEOUT = 10000;

		private string associatedToken = "";

		// Constructor
		public PcscPersistentTimer(string token)
		{
			timer = new System.Timers.Timer
			{
				Interval = CHANNEL_TIMEOUT,
				AutoReset = false,
				Enabled = true,
			};

			timer.Start();

			associatedToken = token;

			timer.Elapsed += OnTimedEvent;
		}

		/// <summary>
		/// Restarts the countdown with a full interval on client activity.
		/// </summary>
		public void ResetTimer ()
		{
			timer.Stop ();
			timer.Interval = CHANNEL_TIMEOUT;
			timer.Start ();
		}

		public void Remove ()
		{
  			timer.Close ();
		}

		/// <summary>
		/// Runs on a thread-pool thread, as System.Timers does without a synchronizing object; it
		/// does nothing if the token no longer maps to a client, otherwise it logs and removes the
		/// client through PcscCommon.
		/// </summary>
		private void OnTimedEvent (Object source, System.Timers.ElapsedEventArgs e)
		{
			var client = PcscCommon.GetClient(associatedToken);
			if (client == null)
				return;
			var channel = client.GetChannel();

			Logger.Info (string.Format (
                "PCSC:{0} not used by client {1} since {2}s -> disconnecting",
                channel.ReaderName, associatedToken, CHANNEL_TIMEOUT/1000
                ));

  			PcscCommon.RemoveClient (client.GetToken ());
		}
	}

	// Client of the service
	public class PcscPersistentOwner
	{

		// Random token
		private readonly string token = "";

		// Own SCardChannel
		private SCardChannel channel;

		// Constructor
		public PcscPersistentOwner(SCardChannel _channel)
		{
			// A random file name run through ComputeId with the "scard" prefix becomes the token
			// by which PcscCommon finds this client, including from the timer.
			token = CompanionServiceUtils.ComputeId("scard", System.IO.Path.GetRandomFileName());
			channel = _channel;
		}

		public string GetToken() { return token; }
		public SCardChannel GetChannel() { return channel; }

		/// <summary>
		/// Disconnects with reset; the channel object itself stays referenced.
		/// </summary>
		public void RemoveChannel()
		{
			channel.DisconnectReset();
		}

		/// <summary>
		/// Exact, case-sensitive comparison through string.Equals.
		/// </summary>
		public bool IsOwner(string readerName)
		{
			if (channel.ReaderName.Equals(readerName))
			{
				return true;
			}

			return false;
		}
	}
}
