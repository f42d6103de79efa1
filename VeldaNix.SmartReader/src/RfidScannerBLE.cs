/*
 * Drives a BLE RFID scanner through two GATT services. The configuration service has one in/out
 * characteristic, and the application service has scan-control and scan-data characteristics. Each
 * public Async method checks State, packs its callbacks into an InvokerParameters and starts a new
 * thread. That thread's Invoker runs the matching synchronous method and then calls OnSuccess or
 * OnError. The expected order is ConnectAsync, VerifyProfileAsync, ActivateProfileAsync, then
 * config or control sends, then DisconnectAsync, while scan data arrives through
 * BleNotificationCallback into DataInValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.Bluetooth;
using VeldaNix.Bluetooth.BLE;

namespace VeldaNix.SmartReader
{
	/// <summary>
	/// Inherits SmartReader, which supplies the RfidScannerCommand enum used by the SendConfigAsync
	/// and SendControlAsync overloads.
	/// </summary>
	public class RfidScannerBLE : SmartReader
	{
		// BLE device instance (handled by VeldaNix.Bluetooth.BLE)
		Device bleDevice;

		/****************************
		 * Constants
		 ***************************/

		public const String ConfigurationServiceUuid			= "7A4385C9-F7C7-4E22-9AFD-16D68FC588CA";
		/// <summary>
		/// Frames written here start with a length byte, built by SendConfig and written literally
		/// by ActivateProfile and DeactivateProfile.
		/// </summary>
		public const String ConfigIoCharacteristicUuid			= "1254FC72-336E-4BB2-A0A8-71C7D28D73CE";

		public const String ApplicationServiceUuid				= "6CB501B7-96F6-4EEF-ACB1-D7535F153CF0";
		/// <summary>
		/// Scan-control writes carry raw bytes with no length prefix, and scan-data is the only
		/// characteristic whose notifications fill DataInValue.
		/// </summary>
		public const String ScanControlCharacteristicUuid		= "833A2364-BCA0-4647-8113-478E1FC449BA";
		public const String ScanDataCharacteristicUuid			= "CE3E81B8-D871-4613-BA78-5FFC0B1520A6";


		/****************************
		 * State machine
		 ***************************/

		private StateE State;
		
		/// <summary>
		/// The state checks rely on this order: Disconnected is 0 and Connected is 1, so State
		/// &gt;= Connected means connected and State &lt;= Disconnected means not.
		/// </summary>
		private enum StateE
		{
			Disconnected = 0,
			Connected,
		};

		/* The class can require pairing with the device to use LESC (LE Secure Pairing / Bonding) */
		bool BondingRequired;

		/// <summary>
		/// Parameterless callback used for success, error, disconnect and data events; on a data
		/// event the caller reads DataInValue to get the bytes.
		/// </summary>
		public delegate void Promise();
		/// <summary>
		/// Set by ConnectAsync and reused by DisconnectAsync when that method is given no callback
		/// of its own.
		/// </summary>
		private Promise OnDisconnect;
		/// <summary>
		/// Set by ActivateProfileAsync and reset to null by DeactivateProfile, after which data
		/// notifications no longer reach the caller.
		/// </summary>
		private Promise OnDataIn;


		/****************************
		 * Connect / Disconnect
		 ***************************/

		private static Thread AsyncThread;

		/// <summary>
		/// Called by the BLE layer; it only logs and forwards to the stored OnDisconnect, and it
		/// leaves State unchanged.
		/// </summary>
		private void BleDisconnectCallback(Device device)
		{
			Logger.Debug("Disconnected");

			if (null != OnDisconnect)
			{
				OnDisconnect();
			}
		}

		private void BleNotificationCallback(Device device, BluetoothUuid uuid, byte[] value)
		{
			Logger.Debug("Notification for characteristic " + uuid.ToString());
			Logger.Debug("Notification value: " + BinConvert.ToHex(value));

			// Notifications that arrive before ConnectInvoker sets State to Connected, or after
			// DisconnectInvoker resets it, are dropped here.
			if (State != StateE.Connected)
			{
				return;
			}

			if (uuid.Equals(ScanDataCharacteristicUuid))
			{
				// Only the latest notification is kept, so a second one overwrites the first and a
				// slow OnDataIn may read the newer value.
				DataInValue = value;

				if (null != OnDataIn)
				{
					OnDataIn();
				}
			}
		}


		/// <summary>
		/// Written on the BLE callback thread, and null until the first scan-data notification
		/// arrives.
		/// </summary>
		public byte[] DataInValue { get; private set; }

		private void ConnectInvoker(Object obj)
		{
			InvokerParameters Params = (InvokerParameters)obj;

			Logger.Debug("Connecting...");

			// Registers both callbacks at connect time; the Device constructor also registers them
			// earlier through SetCallbacks.
			if (!bleDevice.Connect(BondingRequired, BleDisconnectCallback, BleNotificationCallback))
			{
				// Neither callback is null-checked in this invoker, so ConnectAsync needs non-null
				// OnSuccess and OnError. The same holds for every other invoker except
				// DisconnectInvoker.
				Params.OnError();
				return;
			}

			// State becomes Connected only after Connect succeeds, so a failed attempt leaves the
			// object Disconnected and ConnectAsync can be called again.
			State = StateE.Connected;

			Params.OnSuccess();
		}

		public void ConnectAsync(Promise OnSuccess, Promise OnError, Promise OnDisconnect)
		{
			// Throws on the caller's thread; only the BLE work itself runs on the new thread.
			if (State >= StateE.Connected)
			{
				throw new InvalidOperationException("The device is already connected");
			}
			this.OnDisconnect = OnDisconnect;
			InvokerParameters Params = new InvokerParameters();
			Params.OnSuccess = OnSuccess;
			Params.OnError = OnError;
			// AsyncThread is static, so all instances share it and each Async call replaces it
			// with its newest thread. Nothing joins or waits on it, so several calls in a row may
			// run at the same time.
			AsyncThread = new Thread(ConnectInvoker);
			AsyncThread.Start(Params);
		}

		private void DisconnectInvoker(Object obj)
		{
			InvokerParameters Params = (InvokerParameters)obj;

			Logger.Debug("Disconnecting...");

			// Stops the device and clears OnDataIn before dropping the link. Its result is
			// ignored, so disconnect goes on even if that write fails.
			DeactivateProfile();
			bleDevice.Disconnect();
			State = StateE.Disconnected;

			// The callback is optional here, unlike in the other invokers, because DisconnectAsync
			// may end up with no callback at all.
			if (null != Params.OnSuccess)
			{
				Params.OnSuccess();
			}
		}

		public void DisconnectAsync(Promise OnDisconnect = null)
		{
			if (State <= StateE.Disconnected)
			{
				throw new InvalidOperationException("The device is already disconnected");
			}
			// With no argument, the disconnect callback given to ConnectAsync is reused, so one
			// Promise hears about both requested and device-side disconnects.
			if (null == OnDisconnect)
			{
				OnDisconnect = this.OnDisconnect;
			}
			InvokerParameters Params = new InvokerParameters();
			Params.OnSuccess = OnDisconnect;
			Params.OnError = OnDisconnect;
			AsyncThread = new Thread(DisconnectInvoker);
			AsyncThread.Start(Params);
		}
			
		/****************************
		 * Verify profile
		 ***************************/

		public bool VerifyProfile()
		{
			if (State < StateE.Connected)
			{
				throw new InvalidOperationException("Not connected to a device");
			}

			// Blocks the calling thread; VerifyProfileAsync runs it off the caller's thread. A
			// null list counts as failure, while an empty list falls through to the
			// service-not-found checks.
			BluetoothUuid[] Services = bleDevice.GetGattServices();

			if (null == Services)
			{
				Logger.Trace("No Gatt Service found in the device?");
				return false;
			}

			bool ConfigServiceFound = false;
			bool AppServiceFound = false;
			// Unknown UUIDs are only logged, so a device may expose extra services as long as both
			// required ones are present.
			foreach (BluetoothUuid Uuid in Services)
			{
				if (Uuid.Equals(ConfigurationServiceUuid))
				{
					Logger.Debug("+ " + Uuid.ToString() + " (Configuration)");
					ConfigServiceFound = true;
				}
				else
				if (Uuid.Equals(ApplicationServiceUuid))
				{
					Logger.Debug("+ " + Uuid.ToString() + " (Application)");
					AppServiceFound = true;
				}
				else
				{
					Logger.Debug("+ " + Uuid.ToString());
				}
			}

			if (!ConfigServiceFound)
			{
				Logger.Trace("Configuration Service not found in the device");
				return false;
			}

			if (!AppServiceFound)
			{
				Logger.Trace("Application Service not found in the device");
				return false;
			}

			// Characteristics are read only after both services are confirmed, so a missing
			// service never triggers these reads.
			BluetoothUuid[] ConfigService = bleDevice.GetGattCharacteristics(ConfigurationServiceUuid);
			if (null == ConfigService)
			{
				Logger.Trace("Failed to read the Gatt characteristics from the device's Configuration Service");
				return false;
			}

			bool ConfigIoCharacFound = false;
			
			Logger.Debug("List of characteristics in the Configuration Service: ");
			foreach (BluetoothUuid Uuid in ConfigService)
			{
				if (Uuid.Equals(ConfigIoCharacteristicUuid))
				{
					Logger.Debug(" +-- " + Uuid.ToString() + " (Config In/Out)");
					ConfigIoCharacFound = true;
				}
				else
				{
					Logger.Debug(" +-- " + Uuid.ToString());
				}
			}

			BluetoothUuid[] AppService = bleDevice.GetGattCharacteristics(ApplicationServiceUuid);
			if (null == AppService)
			{
				Logger.Trace("Failed to read the Gatt characteristics from the device's Application Service");
				return false;
			}

			bool AppControlCharacFound = false;
			bool AppDataCharacFound = false;

			Logger.Debug("List of characteristics in the Application Service: ");
			foreach (BluetoothUuid Uuid in AppService)
			{
				if (Uuid.Equals(ScanControlCharacteristicUuid))
				{
					Logger.Debug(" +-- " + Uuid.ToString() + " (Scan Control)");
					AppControlCharacFound = true;
				}
				else
				if(Uuid.Equals(ScanDataCharacteristicUuid))
				{
					Logger.Debug(" +-- " + Uuid.ToString() + " (Scan Data)");
					AppDataCharacFound = true;
				}
				else
				{
					Logger.Debug(" +-- " + Uuid.ToString());
				}
			}

			// All three characteristics are required. Both lists are fully walked before this
			// single check, so the log shows every characteristic even when one is missing.
			if (!ConfigIoCharacFound || !AppControlCharacFound || !AppDataCharacFound)
			{
				Logger.Trace("Mandatory Characteristics not found in the device");
				return false;
			}

			Logger.Debug("Gatt is OK");
			return true;
		}

		private void VerifyProfileInvoker(Object obj)
		{
			InvokerParameters Params = (InvokerParameters)obj;

			Logger.Debug("Verifying profile...");

			if (!VerifyProfile())
			{
				Params.OnError();
				return;
			}

			Params.OnSuccess();
		}

		public void VerifyProfileAsync (Promise OnSuccess, Promise OnError)
		{
			if (State < StateE.Connected)
			{
				throw new InvalidOperationException("Not connected to a device");
			}
			InvokerParameters Params = new InvokerParameters();
			Params.OnSuccess = OnSuccess;
			Params.OnError = OnError;
			AsyncThread = new Thread(VerifyProfileInvoker);
			AsyncThread.Start(Params);
		}


		/****************************
		 * Activate / Deactivate profile
		 ***************************/

		public bool ActivateProfile()
		{
			// Notifications on scan data are enabled before the configuration write is sent. If
			// enabling fails, nothing is written.
			if (!bleDevice.EnableCharacteristicEvents(new BluetoothUuid(ScanDataCharacteristicUuid)))
			{
				return false;
			}

			// Same framing as SendConfig: a length byte of 2, then 0xAE, which equals
			// RfidScannerCommand.SetOperatingMode, then one argument byte.
			byte[] Value = { 0x02, 0xAE, 0x07 };
			if (!bleDevice.WriteCharacteristic(new BluetoothUuid(ConfigIoCharacteristicUuid), Value))
			{
				return false;
			}

			Logger.Debug("Profile activated");
			return true;
		}

		private void ActivateProfileInvoker(Object obj)
		{
			InvokerParameters Params = (InvokerParameters)obj;

			Logger.Debug("Activating profile...");

			if (!ActivateProfile())
			{
				Params.OnError();
				return;
			}

			Params.OnSuccess();
		}

		public void ActivateProfileAsync(Promise OnSuccess, Promise OnError, Promise OnDataIn)
		{
			if (State < StateE.Connected)
			{
				throw new InvalidOperationException("Not connected to a device");
			}
			this.OnDataIn = OnDataIn;
			InvokerParameters Params = new InvokerParameters();
			Params.OnSuccess = OnSuccess;
			Params.OnError = OnError;
			AsyncThread = new Thread(ActivateProfileInvoker);
			AsyncThread.Start(Params);
		}

		public bool DeactivateProfile()
		{
			// Cleared first, so OnDataIn stops being called even when the write below fails.
			OnDataIn = null;
			bool Global = true;

			// Same frame as ActivateProfile but with 0x00 as the last byte. Unlike the async
			// wrapper, this method does not check State and does not turn notifications off.
			byte[] Value = { 0x02, 0xAE, 0x00 };
			if (!bleDevice.WriteCharacteristic(new BluetoothUuid(ConfigIoCharacteristicUuid), Value))
			{
				Global = false;
			}

			return Global;
		}

		private void DeactivateProfileInvoker(Object obj)
		{
			InvokerParameters Params = (InvokerParameters)obj;

			Logger.Debug("Deactivating profile...");

			if (!DeactivateProfile())
			{
				Params.OnError();
				return;
			}

			Params.OnSuccess();
		}

		public void DeactivateProfileAsync(Promise OnSuccess, Promise OnError, Promise OnNotify)
		{
			if (State < StateE.Connected)
			{
				throw new InvalidOperationException("Not connected to a device");
			}
			InvokerParameters Params = new InvokerParameters();
			Params.OnSuccess = OnSuccess;
			Params.OnError = OnError;
			AsyncThread = new Thread(DeactivateProfileInvoker);
			AsyncThread.Start(Params);
		}

			
		/****************************
		 * Send / Receive
		 ***************************/

		public bool SendConfig(byte[] Command)
		{
			// Prepends a one-byte length, so a command {0x9F} is written as {0x01, 0x9F}. The cast
			// keeps only the low 8 bits, so a 300-byte command gets a prefix of 44.
			byte[] Value = new byte[Command.Length + 1];
			Value[0] = (byte)Command.Length;
			Array.Copy(Command, 0, Value, 1, Command.Length);

			if (!bleDevice.WriteCharacteristic(new BluetoothUuid(ConfigIoCharacteristicUuid), Value))
			{
				return false;
			}

			return true;
		}

		private void SendConfigInvoker(Object obj)
		{
			SendInvokerParameters Params = (SendInvokerParameters)obj;

			Logger.Debug("Sending config...");

			if (!SendConfig(Params.Buffer))
			{
				Params.OnError();
				return;
			}

			Params.OnSuccess();
		}

		public void SendConfigAsync(byte[] Command, Promise OnSuccess, Promise OnError)
		{
			if (State < StateE.Connected)
			{
				throw new InvalidOperationException("Not connected to a device");
			}
			SendInvokerParameters Params = new SendInvokerParameters();
			Params.OnSuccess = OnSuccess;
			Params.OnError = OnError;
			// Only the array reference is stored, so changing the array before the worker thread
			// runs SendConfig changes what is sent.
			Params.Buffer = Command;
			AsyncThread = new Thread(SendConfigInvoker);
			AsyncThread.Start(Params);
		}

		public void SendConfigAsync(byte Command, Promise OnSuccess, Promise OnError)
		{
			byte[] MyCommand = new byte[1];
			MyCommand[0] = Command;
			SendConfigAsync(MyCommand, OnSuccess, OnError);
		}

		public void SendConfigAsync(RfidScannerCommand Command, Promise OnSuccess, Promise OnError)
		{
			byte[] MyCommand = new byte[1];
			// Example: RfidScannerCommand.Wink becomes {0x9F} here and {0x01, 0x9F} on the wire
			// after SendConfig adds the length.
			MyCommand[0] = (byte)Command;
			SendConfigAsync(MyCommand, OnSuccess, OnError);
		}

		public bool SendControl(byte[] Command)
		{
			// Unlike SendConfig, the bytes go out exactly as given, with no length prefix.
			if (!bleDevice.WriteCharacteristic(new BluetoothUuid(ScanControlCharacteristicUuid), Command))
			{
				return false;
			}

			return true;
		}

		private void SendControlInvoker(Object obj)
		{
			SendInvokerParameters Params = (SendInvokerParameters)obj;

			Logger.Debug("Sending control...");

			if (!SendControl(Params.Buffer))
			{
				Params.OnError();
				return;
			}

			Params.OnSuccess();
		}

		public void SendControlAsync(byte[] Command, Promise OnSuccess, Promise OnError)
		{
			if (State < StateE.Connected)
			{
				throw new InvalidOperationException("Not connected to a device");
			}
			SendInvokerParameters Params = new SendInvokerParameters();
			Params.OnSuccess = OnSuccess;
			Params.OnError = OnError;
			Params.Buffer = Command;
			AsyncThread = new Thread(SendControlInvoker);
			AsyncThread.Start(Params);
		}

		public void SendControlAsync(byte Command, Promise OnSuccess, Promise OnError)
		{
			byte[] MyCommand = new byte[1];
			MyCommand[0] = Command;
			SendControlAsync(MyCommand, OnSuccess, OnError);
		}

		public void SendControlAsync(RfidScannerCommand Command, Promise OnSuccess, Promise OnError)
		{
			byte[] MyCommand = new byte[1];
			MyCommand[0] = (byte)Command;
			SendControlAsync(MyCommand, OnSuccess, OnError);
		}

		
		/// <summary>
		/// Constructor by BLE address
		/// </summary>
		/// <param name="BleAdapter">Bluetooth (BLE) adapter to use</param>
		/// <param name="DeviceAddress">6-byte BLE device address, e.g. "01:23:45:67:89:AB"</param>
		public RfidScannerBLE(Adapter BleAdapter, string DeviceAddress, bool BondingRequired = true)
		{
			// The BLE callbacks are not registered here; ConnectInvoker passes them to Connect
			// instead.
			bleDevice = BleAdapter.CreateDevice(DeviceAddress);
			this.BondingRequired = BondingRequired;
		}

		/// <summary>
		/// Constructor by instance of VeldaNix.Bluetooth.BLE.Device
		/// </summary>
		/// <param name="BleDevice">A BLE device instance</param>
		public RfidScannerBLE(Device BleDevice)
		{
			// This constructor does not set BondingRequired, so it keeps the bool default of false
			// and false is passed to Connect.
			bleDevice = BleDevice;
			bleDevice.SetCallbacks(BleDisconnectCallback, BleNotificationCallback);
		}

		/// <summary>
		/// Carries the callbacks into the worker thread, because Thread.Start takes a single object
		/// argument that each Invoker casts back.
		/// </summary>
		private class InvokerParameters
		{
			public Promise OnSuccess;
			public Promise OnError;
		}

		private class SendInvokerParameters : InvokerParameters
		{
			/// <summary>
			/// Bytes that the invoker hands to SendConfig or SendControl.
			/// </summary>
			public byte[] Buffer;
		}
	}
}
