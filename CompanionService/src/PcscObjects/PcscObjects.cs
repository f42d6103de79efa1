/*
 * Models PC/SC readers as JSON-ready objects and handles the service's reader commands: list,
 * connect, transmit, control, reset, disconnect and per-reader status. PcscReaders keeps a
 * lock-guarded map of PcscReader objects keyed by an ID computed from each reader name, and
 * UpdateList rebuilds it. A successful ProcessConnect wraps the new channel in a
 * PcscPersistentOwner with a random token and registers it, with a PcscPersistentTimer, in the
 * static ClientsList of PcscCommon. Later calls must present that token for the same reader, and
 * transmit and control calls restart the timer. If ten seconds pass without such a call, the timer
 * removes the client and resets its card connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.IO;

using Newtonsoft.Json;

using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.DrariLio;

using CompanionService;
using CompanionService.Common;
using CompanionService.DeviceObjects;


namespace CompanionService.PcscObjects
{
	/// <summary>
	/// Reports whether a PC/SC context can be opened, sampled once when the object is built.
	/// </summary>
	public class PcscStatus : JsonableObject
	{
		public bool ServiceAvailable;
		
		public PcscStatus()
		{
			// Evaluated only at construction; later changes to the service are not reflected until
			// a new PcscStatus is created.
			this.ServiceAvailable = IsServiceAvailable();
		}
		
		private static bool IsServiceAvailable()
		{
			IntPtr ctx;
			// Probes by opening a context and releasing it at once, so no context is kept; any
			// nonzero return code counts as unavailable.
			uint ret = SCARD.EstablishContext(2, IntPtr.Zero, IntPtr.Zero, out ctx);
			if (ret != (uint) 0)
				return false;
			SCARD.ReleaseContext(ctx);			
			return true;
		}
	}

	// class PcscReader represents a PC/SC reader hosted by the system
	public class PcscReader : JsonableObject
	{
		/// <summary>
		/// Key of this reader in PcscReaders, computed from Name by ComputeId;
		/// PcscReaderListEventData computes IDs the same way, so IDs sent in events match the ones
		/// accepted by Get.
		/// </summary>
		public string ReaderId;
		/// <summary>
		/// Set only when the Devices lookup finds a device for this reader name; otherwise it stays
		/// null and is left out of the JSON.
		/// </summary>
		public string ParentDeviceId;
		public string Name;
		public string SerialNumber;
		public string VendorName;
		public string ProductName;
		public string SlotName;
		
		// Fields filled during update state
		public string Status;
		/// <summary>
		/// Hex text of the card ATR, or null when no ATR buffer was supplied.
		/// </summary>
		public string ATR;
		
		// Logic fields
		public bool Error;
		/// <summary>
		/// These flags are cleared at the start of every UpdateState and then set from the state
		/// bits; Owner is set afterwards by ProcessReader, not by UpdateState.
		/// </summary>
		public bool Present;
		public bool InUse;
		public bool Owner;

		/// <summary>
		/// Newtonsoft.Json calls ShouldSerializeX before writing member X and omits the member when
		/// it returns false, so unset fields do not appear in the output.
		/// </summary>
		public bool ShouldSerializeParentDeviceId()
		{
			return !string.IsNullOrEmpty(ParentDeviceId);
		}

		public bool ShouldSerializeSerialNumber()
		{
			return !string.IsNullOrEmpty(SerialNumber);
		}

		/// <summary>
		/// These checks test only for null, so an empty name is still written, unlike SerialNumber
		/// and ParentDeviceId above.
		/// </summary>
		public bool ShouldSerializeVendorName()
		{
			return VendorName != null;
		}

		public bool ShouldSerializeProductName()
		{
			return ProductName != null;
		}

		public bool ShouldSerializeSlotName()
		{
			return SlotName != null;
		}

		public bool ShouldSerializeStatus()
		{
			return Status != null;
		}

		public bool ShouldSerializeATR()
		{
			return ATR != null;
		}

		/// <summary>
		/// Owner appears in the JSON only while InUse is true.
		/// </summary>
		public bool ShouldSerializeOwner()
		{
			return InUse;
		}
		
		/// <summary>
		/// Turns PC/SC state bits into a comma-separated Status. Bits are tested in a fixed
		/// priority order and only the first main state applies. Example: state 0x20|0x100|0x80
		/// gives "present,in_use,exclusive" with Present and InUse true. State 0x20|0x200 gives
		/// "present,mute", and InUse stays false because the in-use bit is not tested once mute is
		/// seen. If none of the tested bits is set, Status becomes null and is omitted from the
		/// JSON.
		/// </summary>
		public void UpdateState(uint ReaderState, CardBuffer CardAtr)
		{
			// Clears the results of any earlier call so that stale flags do not survive a state
			// change.
			Error = Present = InUse = Owner = false;
			if ((ReaderState & 0x00000001) != 0)
			{
				this.Status = "error";
				Error = true;
			}
			else if ((ReaderState & 0x00000008) != 0)
			{
				this.Status = "unavailable";
				Error = true;
			}
			else if ((ReaderState & 0x00000010) != 0)
				this.Status = "empty";
			else if ((ReaderState & 0x00000020) != 0)
			{
				this.Status = "present";
				Present = true;
				if ((ReaderState & 0x00000200) != 0)
				{
					this.Status += ",mute";
				}
				else if ((ReaderState & 0x00000100) != 0)
				{
					this.Status += ",in_use";
					InUse = true;
					// Exclusive is reported only together with in_use.
					if ((ReaderState & 0x00000080) != 0)
					{
						this.Status += ",exclusive";
					}
				}
			}
			else
				this.Status = null;
			
			// ATR is refreshed independently of the state bits, so it is set whenever a buffer is
			// passed, even in an error state.
			if (CardAtr != null)
				this.ATR = BinConvert.ToHex(CardAtr.GetBytes());
			else
				this.ATR = null;
		}


		/// <summary>
		/// Reads the live state by opening an SCardReader on the reader name, then passes its
		/// status and ATR to the overload above.
		/// </summary>
		public void UpdateState()
		{
			SCardReader reader = new SCardReader(this.Name);
			this.UpdateState(reader.Status, reader.CardAtr);
		}

		/// <summary>
		/// Builds the full description used by the reader list: ID, name parts, parent device and
		/// serial number, and finally the current state.
		/// </summary>
		public static PcscReader Instanciate(string ReaderName, Devices devices)
		{
			PcscReader reader = new PcscReader();
			
			// Name and ReaderID
			reader.Name = ReaderName;
			reader.ReaderId = CompanionServiceUtils.ComputeId(ReaderName);
            
			// Vendor, Product and Slot names
			string[] parts = ReaderName.Split(' ');
			// The name is split on single spaces. Three parts give vendor and product, and four
			// give vendor, product and slot; the last part is never stored. Any other count leaves
			// all three fields null. Example: "A B C D" gives vendor A, product B, slot C.
			if (parts.Length == 3)
			{
				reader.VendorName = parts[0];
				reader.ProductName = parts[1];
			}
			else if (parts.Length == 4)
			{
				reader.VendorName = parts[0];
				reader.ProductName = parts[1];
				reader.SlotName = parts[2];
			}
			
			// Serial Number
			if (devices != null)
			{
				var device = devices.GetFromPcscReader(ReaderName);
				if (device != null)
				{
					reader.ParentDeviceId = device.DeviceId;
					reader.SerialNumber = device.SerialNumber;
				}
                else
					Logger.Debug("PC/SC reader {0} does not have a parent device", ReaderName);
			}
            // If the device list supplied no serial number, this falls back to the reader's
            // hardware ID. Only a reader whose ID starts with the tested USB prefix is opened,
            // through a direct connection, to read its serial. The loop stops at the first entry
            // with this name in every case, and a failed direct connect leaves SerialNumber unset.
            if (string.IsNullOrEmpty(reader.SerialNumber))
			{
				foreach(var item in SCARD.ListReadersWithInstanceId())
				{
					if (item.Key == ReaderName)
					{
						string hwid = item.Value;
						Logger.Trace("HardwareID is {0}", hwid);
						if (hwid.StartsWith(@"USB\VID_1C34"))
						{
							Logger.Debug("Connecting to the VeldaNix USB reader to get its serial number");
							var ch = new SCardChannel(ReaderName);
							if (!ch.ConnectDirect())
							{
								break;
							}
							reader.SerialNumber = ch.SerialNumber();
							ch.DisconnectLeave();
						}
						break;
					}
				}
			}
			
			// Reader status and ATR
			reader.UpdateState();
			
			return reader;
		}

		/// <summary>
		/// Lighter variant used for monitor events. It does no name parsing, device lookup or
		/// serial read, and it uses the state and ATR already delivered by the event instead of
		/// querying the reader.
		/// </summary>
		public static PcscReader InstanciateForEvent(string ReaderName, uint ReaderState, CardBuffer CardAtr)
		{
			PcscReader reader = new PcscReader();

			// Name and ReaderID
			reader.Name = ReaderName;
			reader.ReaderId = CompanionServiceUtils.ComputeId(ReaderName);

			// Reader status and ATR
			reader.UpdateState(ReaderState, CardAtr);

			return reader;
		}
	}

	/// <summary>
	/// Collection of the system's readers keyed by ReaderId; every access to content takes
	/// contentLock, because Get and UpdateList can run on different threads.
	/// </summary>
	public class PcscReaders : JsonableObject
	{
		private object contentLock = new object();
		private Dictionary<string, PcscReader> content = new Dictionary<string, PcscReader>();

		public PcscReaders(Devices devices)
		{
			// Filled immediately, so a new instance already reflects the readers present at
			// construction.
			UpdateList(devices);
		}

		/// <summary>
		/// Returns null for an unknown ID. A reader without a parent device is still returned; that
		/// case only logs a warning.
		/// </summary>
		public PcscReader Get(string Id)
		{
			lock(contentLock)
			{
				if (content == null)
				{
					Logger.Trace("No PC/SC readers");
					return null;
				}
				
				if (!content.ContainsKey(Id))
				{
					Logger.Trace("No PC/SC reader with ID={0}", Id);
					return null;
				}
				
				PcscReader item = content[Id];
				Logger.Debug("PC/SC reader ID={0}->{1}", Id, item.Name);
				
				if (string.IsNullOrEmpty(item.ParentDeviceId))
				{
					Logger.Debug("Warning: PC/SC reader {0} has no parent device", item.Name);
				}
				
				return item;
			}
		}

		/// <summary>
		/// Clears and rebuilds the map inside one lock, so Get never sees a half-built list. The
		/// lock is held across each Instanciate, which may query or open the reader.
		/// </summary>
		public void UpdateList(Devices devices)
		{
			lock(contentLock)
			{
				content.Clear();

				Logger.Trace("Listing PC/SC readers...");
				if (SCARD.Readers != null)
				{
					foreach(string item in SCARD.Readers)
					{
						Logger.Debug("Adding PC/SC reader {0}", item);
						
						PcscReader reader = PcscReader.Instanciate(item, devices);
						// Dictionary.Add throws if two reader names produce the same ReaderId.
						content.Add(reader.ReaderId, reader);
					}
				}
			}
		}

		/// <summary>
		/// Copies the values under the lock, then fills the two arrays outside it; Names[i] and
		/// ReaderIds[i] always describe the same reader.
		/// </summary>
		public void GetNamesAndIds(out string[] Names, out string[] ReaderIds)
		{
			PcscReader[] values = null;
			
			lock(contentLock)
			{
				values = content.Values.ToArray();
			}
			
			Names = new string[values.Length];
			ReaderIds = new string[values.Length];
			for (var idx = 0; idx < values.Length; idx++)
			{
				Names[idx] = values[idx].Name;
				ReaderIds[idx] = values[idx].ReaderId;
			}
		}
		
		/// <summary>
		/// Serializes a snapshot of the readers as a compact JSON array and also logs it.
		/// </summary>
		public override string ToString()
		{
			PcscReader[] values = null;
			
			lock(contentLock)
			{
				values = content.Values.ToArray();
			}
			
			string json = JsonConvert.SerializeObject(values, Formatting.None);
			Logger.Debug("PcscReaders.ToString -> {0}", json);
			return json;
		}
	}

	/// <summary>
	/// One-shot ten-second inactivity timer tied to one client token; when it expires, that client
	/// is removed.
	/// </summary>
	public class PcscPersistentTimer
	{
		private const int CHANNEL_TIMEOUT = 10000; // Ten seconds
		private readonly System.Timers.Timer timer;
		private string associatedToken = "";

		public PcscPersistentTimer(String token)
		{
			this.timer = new System.Timers.Timer(CHANNEL_TIMEOUT);
			this.timer.Elapsed += OnTimedEvent;
			// With AutoReset false the timer fires at most once per start; ResetTimer starts it
			// again.
			this.timer.AutoReset = false;
			this.timer.Enabled = true;
			this.timer.Start();

			associatedToken = token;
		}

		/// <summary>
		/// Stopping before starting restarts the countdown from the full ten seconds rather than
		/// continuing the old one.
		/// </summary>
		public void ResetTimer()
		{
			this.timer.Stop();
			this.timer.Interval = CHANNEL_TIMEOUT;
			this.timer.Start();
		}

		/// <summary>
		/// Releases the timer; RemoveClient calls this when the client's entry is dropped.
		/// </summary>
		public void Remove()
		{
			this.timer.Close();
		}
		
		/// <summary>
		/// System.Timers raises Elapsed on a thread-pool thread. If the token is no longer
		/// registered, for example after an explicit disconnect, nothing happens. Otherwise
		/// RemoveClient resets the channel and closes this timer.
		/// </summary>
		private void OnTimedEvent(object source, ElapsedEventArgs e)
		{
			var owner = PcscCommon.GetClient(associatedToken);
			if (owner == null)
				return;
			var channel = owner.GetChannel();
			Logger.Info(String.Format("PCSC:{0} not used by client {1} since {2}s -> disconnecting",
					   channel.ReaderName,
					   associatedToken,
					   (CHANNEL_TIMEOUT / 1000)));
			
			PcscCommon.RemoveClient(owner.GetToken());
		}
	}

	/// <summary>
	/// Pairs a connected channel with the random token handed to the client that opened it.
	/// </summary>
	public class PcscPersistentOwner
	{
		private readonly string token = "";
		private VeldaNix.PCSC.SCardChannel channel;

		public PcscPersistentOwner(VeldaNix.PCSC.SCardChannel _channel)
		{
			// Path.GetRandomFileName serves only as a source of random text, which ComputeId turns
			// into the token.
			this.token = CompanionService.CompanionServiceUtils.ComputeId(Path.GetRandomFileName());
			this.channel = _channel;
		}

		public String GetToken()
		{
			return this.token;
		}

		public SCardChannel GetChannel()
		{
			return this.channel;
		}

		public void RemoveChannel()
		{
			this.channel.DisconnectReset();
		}

		/// <summary>
		/// Ownership is decided by an exact, case-sensitive match of reader names.
		/// </summary>
		public bool IsOwner(string readerName)
		{
			return this.channel.ReaderName.Equals(readerName);
		}
	}

	/// <summary>
	/// Static request handlers plus a process-wide registry of persistent client sessions.
	/// </summary>
	class PcscCommon
	{
		/// <summary>
		/// Body of transmit, disconnect, reset, control and reader requests; a field absent from
		/// the JSON keeps its empty-string default.
		/// </summary>
		public class PcscAction
		{
			public string Command = "";
			public string Token = "";
		}

		/// <summary>
		/// Maps each token to its owner and timer. ClientsListLock guards it because timer
		/// callbacks and requests run on different threads.
		/// </summary>
		private static Dictionary<string, Tuple<PcscPersistentOwner, PcscPersistentTimer>> ClientsList = new Dictionary<string, Tuple<PcscPersistentOwner, PcscPersistentTimer>>();
		private static readonly object ClientsListLock = new object();

		public static void AddClient(PcscPersistentOwner owner, PcscPersistentTimer timer)
		{
			lock (ClientsListLock)
			{
				// Dictionary.Add throws if the token is already registered.
				ClientsList.Add(owner.GetToken(), new Tuple<PcscPersistentOwner, PcscPersistentTimer>(owner, timer));
			}
		}

		public static PcscPersistentOwner GetClient(String token)
		{
			lock (ClientsListLock)
			{
				if (ClientsList.Keys.Contains(token) == true)
				{
					return ClientsList[token].Item1;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Under the lock, this disconnects the channel with a reset, closes the timer and drops
		/// the entry. An unknown token is ignored, so a second call for the same token does
		/// nothing.
		/// </summary>
		public static void RemoveClient(String token)
		{
			lock (ClientsListLock)
			{
				if (ClientsList.ContainsKey(token))
				{
					ClientsList[token].Item1.RemoveChannel();
					ClientsList[token].Item2.Remove();
					ClientsList.Remove(token);
				}
			}
		}

		private static void ResetClientTimer(String token)
		{
			lock (ClientsListLock)
			{
				if (ClientsList.ContainsKey(token))
					ClientsList[token].Item2.ResetTimer();
			}
		}

		/// <summary>
		/// Returns false for any token that is empty or not registered.
		/// </summary>
		public static bool IsOwner(string readerName, string token)
		{
			var owner = GetClient(token);
			if (owner == null)
			{				
				return false;
			}
			else
			{
				return owner.IsOwner(readerName);
			}
		}

		/// <summary>
		/// One success shape shared by all commands; each factory fills only the fields its command
		/// needs, and empty fields are omitted from the JSON.
		/// </summary>
		public class ResultSuccess : JsonableObject
		{
			public string Result = "success";

			public string[] Names;
			public string[] ReaderIds;
			public string Protocol;
			public string ATR;
			public string Response;
			public string Token;

			public bool ShouldSerializeResult()
			{
				return !string.IsNullOrEmpty(Result);
			}

			/// <summary>
			/// Names and ReaderIds are written together or not at all.
			/// </summary>
			public bool ShouldSerializeNames()
			{
				return (Names != null) && (ReaderIds != null);
			}

			public bool ShouldSerializeReaderIds()
			{
				return (Names != null) && (ReaderIds != null);
			}

			public bool ShouldSerializeProtocol()
			{
				return !string.IsNullOrEmpty(Protocol);
			}

			public bool ShouldSerializeATR()
			{
				return !string.IsNullOrEmpty(ATR);
			}

			public bool ShouldSerializeResponse()
			{
				return !string.IsNullOrEmpty(Response);
			}

			public bool ShouldSerializeToken()
			{
				return !string.IsNullOrEmpty(Token);
			}

			/// <summary>
			/// The private constructor forces callers to use the factories below.
			/// </summary>
			private ResultSuccess()
			{
			}

			public static ResultSuccess Generic()
			{
				return new ResultSuccess();
			}

			public static ResultSuccess ForConnect(SCardChannel channel)
			{
				ResultSuccess result = new ResultSuccess();

				result.Protocol = channel.ProtocolAsString;
				result.ATR = BinConvert.ToHex(channel.CardAtr.GetBytes());
				return result;
			}

			public static ResultSuccess ForTransmit(RAPDU rapdu)
			{
				var result = new ResultSuccess();
				result.Response = ((CardBuffer)rapdu).AsString();

				return result;
			}

			public static ResultSuccess ForControl(CardBuffer response)
			{
				var result = new ResultSuccess();
				result.Response = response.AsString();

				return result;
			}

			/// <summary>
			/// Clears Result so that the list response omits it and carries only the reader names
			/// and IDs.
			/// </summary>
			public static ResultSuccess ForReaders(PcscReaders Readers)
			{
				ResultSuccess result = new ResultSuccess();
				
				result.Result = null;
				Readers.GetNamesAndIds(out result.Names, out result.ReaderIds);
				
				return result;
			}
		}

		public class ResultError : JsonableObject
		{
			public string Result = "error";
			public string Error;
			public string Message;

			public bool ShouldSerializeError()
			{
				return !string.IsNullOrEmpty(Error);
			}

			public bool ShouldSerializeMessage()
			{
				return !string.IsNullOrEmpty(Message);
			}

			private ResultError()
			{
			}

			public static ResultError Generic(string Message)
			{
				ResultError result = new ResultError();
				result.Message = Message;
				Logger.Debug("Error {0}", result.Message);
				return result;
			}

			/// <summary>
			/// Error and Message both come from the channel's LastError, so this must be called
			/// after the failing channel operation and before any other call on that channel.
			/// </summary>
			public static ResultError ForChannel(SCardChannel channel)
			{
				ResultError result = new ResultError();
				result.Error = SCARD.ErrorCodeToString(channel.LastError);
				result.Message = SCARD.ErrorToString(channel.LastError);
				Logger.Debug("PCSC:Error {0}", result.Error);
				return result;
			}
		}

		/// <summary>
		/// Returns the global list as it was last built; only the logging path serializes it, and
		/// the list is not refreshed here.
		/// </summary>
		public static JsonableObject ProcessReaders()
		{
			Logger.Debug("Reader list: {0}", CompanionService.Common.Globals.pcscReaders.ToString());
			return ResultSuccess.ForReaders(Common.Globals.pcscReaders);
		}

		/// <summary>
		/// Opens a session. On success the returned Token must accompany later transmit, reset,
		/// disconnect and control calls, and the ten-second inactivity timer starts at once. On
		/// failure the error is taken from LastError before the channel is disposed.
		/// </summary>
		public static JsonableObject ProcessConnect(PcscReader pcscReader)
		{
			Logger.Debug("PCSC:Connect({0})", pcscReader.Name);

			VeldaNix.PCSC.SCardChannel channel = new SCardChannel(pcscReader.Name);

			if (channel == null)
			{
				return ResultError.Generic("Failed to create a PC/SC channel to this reader.");
			}

			if (channel.Connect())
			{
				PcscPersistentOwner owner = new PcscPersistentOwner(channel);
				ResultSuccess result = ResultSuccess.ForConnect(channel);
				PcscPersistentTimer timer = new PcscPersistentTimer(owner.GetToken());
				result.Token = owner.GetToken();

				Logger.Debug("PCSC:Connected, token={0}", result.Token);
				AddClient(owner, timer);

				return result;
			}
			else
			{
				Logger.Debug("PCSC:Connect failed");
				var error = ResultError.ForChannel(channel);
				channel.Dispose();
				return error;
			}
		}

		/// <summary>
		/// Checks, in order, that the JSON parses, the token is registered and the token owns this
		/// reader. It then restarts the inactivity timer before sending the command.
		/// </summary>
		public static JsonableObject ProcessTransmit(PcscReader pcscReader, string jsonData)
		{
			Logger.Debug("PCSC:Transmit({0})", pcscReader.Name);

			PcscAction action;

			try
			{
				action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON {0}", jsonData);
				Logger.Trace(e.Message);
				action = null;
			}

			if (action == null)
			{
				return ResultError.Generic("Invalid data");
			}
			PcscPersistentOwner owner = PcscCommon.GetClient(action.Token);
			if (owner == null)
			{
				return ResultError.Generic("Invalid Token");
			}
			else if (!owner.IsOwner(pcscReader.Name))
			{
				return ResultError.Generic("This token does not belong to this reader");
			}
			else
			{
				// Valid token : Reset the connection timer
				PcscCommon.ResetClientTimer(action.Token);
			}
			VeldaNix.PCSC.SCardChannel channel = owner.GetChannel();
			if (channel == null)
			{
				return ResultError.Generic("Invalid channel");
			}

			Logger.Debug("PCSC:Command={0}", action.Command);

			// Command is the APDU as hex text, parsed by CAPDU.
			CAPDU capdu = new CAPDU(action.Command);
			if (capdu == null)
				return ResultError.Generic("Field 'Command' must be an hex. value.");

			JsonableObject result;
			// Library logging is switched on only around this exchange.
			SCARD.UseLogger = true;
			RAPDU rapdu = channel.Transmit(capdu);
			SCARD.UseLogger = false;
			// A null response ends the session: the error is read from LastError first, then the
			// channel is reset and the token is unregistered.
			if (rapdu != null)
			{
				Logger.Debug("PCSC:Response={0}", rapdu.ToString());
				result = ResultSuccess.ForTransmit(rapdu);
			}
			else
			{
				result = ResultError.ForChannel(channel);
				Logger.Debug("PCSC:Disconnect({0}) [implicit]", pcscReader.Name);
				channel.DisconnectReset();
				PcscCommon.RemoveClient(owner.GetToken());
			}

			return (result);
		}

		/// <summary>
		/// The timer is not restarted here. The client is removed whether or not DisconnectReset
		/// succeeds, so the token stops being valid even when an error is returned.
		/// </summary>
		public static JsonableObject ProcessDisconnect(PcscReader pcscReader, string jsonData)
		{
			Logger.Debug("PCSC:Disconnect({0}) [explicit]", pcscReader.Name);

			PcscAction action;

			try
			{
				action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON {0}", jsonData);
				Logger.Trace(e.Message);
				action = null;
			}

			if (action == null)
			{
				return ResultError.Generic("Invalid data");
			}
			PcscPersistentOwner owner = PcscCommon.GetClient(action.Token);
			if (owner == null)
			{
				return ResultError.Generic("Invalid Token");
			}
			else if (!owner.IsOwner(pcscReader.Name))
			{
				return ResultError.Generic("This token does not belong to this reader");
			}
			VeldaNix.PCSC.SCardChannel channel = owner.GetChannel();
			if (channel == null)
			{
				return ResultError.Generic("Invalid channel");
			}

			JsonableObject result;

			if (!channel.DisconnectReset())
			{
				result = ResultError.ForChannel(channel);
			}
			else
			{
				result = ResultSuccess.Generic();
			}

			RemoveClient(owner.GetToken());

			return (result);
		}

		/// <summary>
		/// The result of ReconnectReset is not checked, so any request that passes validation gets
		/// a success reply. This call does not restart the inactivity timer.
		/// </summary>
		public static JsonableObject ProcessReset(PcscReader pcscReader, string jsonData)
		{
			Logger.Debug("PCSC:Reset({0})", pcscReader.Name);

			PcscAction action;

			try
			{
				action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON {0}", jsonData);
				Logger.Trace(e.Message);
				action = null;
			}

			if (action == null)
			{
				return ResultError.Generic("Invalid data");
			}
			PcscPersistentOwner owner = PcscCommon.GetClient(action.Token);
			if (owner == null)
			{
				return ResultError.Generic("Invalid Token");				
			}
			else if (!owner.IsOwner(pcscReader.Name))
			{
				return ResultError.Generic("This token does not belong to this reader");
			}
			VeldaNix.PCSC.SCardChannel channel = owner.GetChannel();
			if (channel == null)
			{
				return ResultError.Generic("Invalid channel");
			}

			channel.ReconnectReset();
			return ResultSuccess.Generic();
		}

		/// <summary>
		/// Control works with or without a session. A registered token that owns this reader reuses
		/// its channel and restarts its timer. A missing or unknown token opens a temporary channel
		/// just for this call, which is closed before returning.
		/// </summary>
		public static JsonableObject ProcessControl(PcscReader pcscReader, string jsonData)
		{
			bool channelAlreadyExists;

			PcscAction action;

			try
			{
				action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
			}
			catch (Exception e)
			{
				Logger.Trace("Failed to deserialize JSON {0}", jsonData);
				Logger.Trace(e.Message);
				action = null;
			}

			if (action == null)
			{
				return ResultError.Generic("Invalid data");
			}
			Logger.Debug("PCSC:Control({0},{1})", pcscReader.Name, action.Command);
			byte[] capduBytes;
			// The hex check runs before the token lookup, so a bad command is rejected even when
			// no channel would be opened.
			if (!VeldaNix.LibCs.BinConvert.TryHexToBytes(action.Command, out capduBytes))
				return ResultError.Generic("Field 'Command' must be an hex. value.");

			PcscPersistentOwner owner = PcscCommon.GetClient(action.Token);
			VeldaNix.PCSC.SCardChannel channel;
			if (owner == null)
			{
				channelAlreadyExists = false;
				channel = new SCardChannel(pcscReader.Name);
				if (channel == null)
				{
					return ResultError.Generic("Failed to create a PC/SC channel to this reader.");					
				}

				if (!channel.Connect())
				{
					channel.Dispose();
					return ResultError.Generic("Failed to connect to the PC/SC channel");					
				}
			}
			else if (!owner.IsOwner(pcscReader.Name))
			{
				return ResultError.Generic("This token does not belong to this reader");
			}
			else
			{
				// Reset the timer, since we know the token is ok
				PcscCommon.ResetClientTimer(action.Token);

				// Then get the channel from the owner
				channel = owner.GetChannel();
				if (channel == null)
				{
					channelAlreadyExists = false;
					channel = new SCardChannel(pcscReader.Name);
					if (channel == null)
					{
						return ResultError.Generic("Failed to create a PC/SC channel to this reader.");
					}
					if (!channel.Connect())
					{
						channel.Dispose();
						return ResultError.Generic("Failed to connect to the PC/SC channel");
					}
				}
				else
				{
					channelAlreadyExists = true;
				}
			}

			CAPDU capdu = new CAPDU(capduBytes);
			if (capdu == null)
				return ResultError.Generic("Field 'Command' is invalid");

			JsonableObject result;
			CardBuffer xrapdu = channel.Control(capdu);
			if (xrapdu != null)
			{
				result = ResultSuccess.ForControl(xrapdu);
			}
			else
			{
				result = ResultError.ForChannel(channel);
				// A failure on a session channel ends the session; a temporary channel is closed
				// by the block below in every case.
				if (channelAlreadyExists)
				{
					Logger.Debug("PCSC:Disconnect({0}) [implicit]", pcscReader.Name);
					channel.DisconnectReset();
					PcscCommon.RemoveClient(owner.GetToken());
				}
			}

			if (!channelAlreadyExists)
			{
				channel.Disconnect();
				channel.Dispose();
			}

			return result;
		}

		/// <summary>
		/// Refreshes the reader's state and sets Owner from the supplied token. An empty or
		/// unparsable body counts as no token, so Owner ends up false. The returned object is the
		/// shared instance held in PcscReaders, which is modified in place.
		/// </summary>
		public static JsonableObject ProcessReader(PcscReader pcscReader, string jsonData)
		{
			PcscAction action = null;

			if (!String.IsNullOrEmpty(jsonData))
			{
				try
				{
					action = JsonConvert.DeserializeObject<PcscAction>(jsonData);
				}
				catch (Exception e)
				{
					Logger.Trace("Failed to deserialize JSON {0}", jsonData);
					Logger.Trace(e.Message);
					action = null;
				}
			}

			if (action == null)
			{
				action = new PcscAction();
				action.Command = "";
				action.Token = "";
			}

			pcscReader.UpdateState();
			pcscReader.Owner = PcscCommon.IsOwner(pcscReader.Name, action.Token);

			return pcscReader;
		}
	}
}
