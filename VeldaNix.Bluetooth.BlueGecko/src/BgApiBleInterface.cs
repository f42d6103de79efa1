/*
 * Adapts the BgApiBle static API to the BleInterface contract. The constructor registers four
 * callbacks that turn progress, disconnect, notification and scan-response events into log lines
 * or base-class events. The other methods pass open, scan, connect, read and write requests on to
 * BgApiBle. Connecting reads the device's GATT tree once into a service list and a flat
 * characteristic list, and every later lookup scans those lists to turn a BluetoothUuid into the
 * numeric id BgApiBle expects. Until a connect has filled them, lookups give -1, so characteristic
 * reads, writes and event changes fail.
 */
using VeldaNix.Bluetooth;
using VeldaNix.LibCs;
using System;
using System.Collections.Generic;
using System.Threading;

namespace VeldaNix.Bluetooth.BlueGecko
{
    /// <summary>
    /// Implements BleInterface on top of Silicon Labs BGAPI BLE (via DLL).
    /// </summary>
    public class BgApiBleInterface : BleInterface
    {
        /// <summary>
        /// Name of the communication device passed to BgApiBle.Open by both Open and
        /// BackgroundOpen; it is set once, in the constructor.
        /// </summary>
        private string commDevice;
        /// <summary>
        /// Filled by DeviceReadGatt during connect; until then it is null, and the GATT query
        /// methods return null.
        /// </summary>
        private List<BgApiBle.GattService> deviceServices;
        /// <summary>
        /// One flat list holding the characteristics of all services; each entry's ServiceId links
        /// it to its service in deviceServices. It is rebuilt as a new list by every
        /// DeviceReadGatt.
        /// </summary>
        private List<BgApiBle.GattCharacteristic> deviceCharacteristics;


        /// <summary>
        /// The callback delegates are kept in fields, so each registered delegate object stays
        /// referenced for as long as this instance lives, not only while the constructor runs.
        /// </summary>
        private BgApiBle.ProgressCallback progressCallback;
        private BgApiBle.DisconnectCallback disconnectCallback;
        private BgApiBle.NotifyCallback notifyCallback;
        private BgApiBle.ScanResponseCallback scanResponseCallback;

        /// <summary>
        /// Thread started by BackgroundOpen; each call replaces it, so only the latest thread is
        /// referenced.
        /// </summary>
        private Thread asyncThread;
        
        /// <summary>
        /// Ids for which StartNotifications succeeded, with no duplicates;
        /// DeviceDisableAllCharacteristicsEvents walks this list and then clears it.
        /// </summary>
        private List<UInt16> activeNotifications = new List<ushort>();

       /// <summary>
       /// Chooses long or short writes for the two-argument DeviceWriteCharacteristic overload; the
       /// three-argument overload lets a caller choose per call instead.
       /// </summary>
       public bool DefaultUseWriteLong = true;

        /// <summary>
        /// Registers all callbacks and stores commDevice but opens nothing, so Open or
        /// BackgroundOpen must succeed before scanning or connecting.
        /// </summary>
        public BgApiBleInterface(string commDevice, bool verbose = false)
            : base()
        {
            if (verbose)
            {
                BgApiBle.SetVerbose(255, "CON");
            }

            progressCallback = new BgApiBle.ProgressCallback(BgApiProgress);
            BgApiBle.RegisterProgressCallback(progressCallback);

            disconnectCallback = new BgApiBle.DisconnectCallback(BgApiDeviceDisconnect);
            BgApiBle.RegisterDisconnectCallback(disconnectCallback);

            notifyCallback = new BgApiBle.NotifyCallback(BgApiDeviceNotification);
            BgApiBle.RegisterNotifyCallback(notifyCallback);

            scanResponseCallback = new BgApiBle.ScanResponseCallback(BgApiScanResponse);
            BgApiBle.RegisterScanResponseCallback(scanResponseCallback);

            if (verbose)
            {
                BgApiBle.SetVerbose(255, "CON");
            }

            this.commDevice = commDevice;

        }

        /// <summary>
        /// Progress messages from BgApiBle are only logged, at debug level.
        /// </summary>
        private void BgApiProgress(string message)
        {
            Logger.Debug(message);
        }

        private void BgApiDeviceDisconnect()
        {
            // The null check means a disconnect with no handler attached is silently dropped.
            if (OnDeviceDisconnect != null)
            {
                OnDeviceDisconnect();
            }
        }

        /// <summary>
        /// Maps the numeric characteristic id back to a UUID through deviceCharacteristics. If the
        /// id is unknown, or GATT has not been read yet, the UUID passed on is null but the payload
        /// is still delivered.
        /// </summary>
        private void BgApiDeviceNotification(ref BgApiBle.NOTIFY_ST notify)
        {
            Logger.Debug(String.Format("Notification received (characteristic id={0:X04})", notify.characteristic_id));

            BluetoothUuid characteristicUuid = null;

            if (this.deviceCharacteristics != null)
            {
                foreach (BgApiBle.GattCharacteristic c in this.deviceCharacteristics)
                {
                    if (c.Id == notify.characteristic_id)
                    {
                        characteristicUuid = new BluetoothUuid(c.Uuid);
                        break;
                    }
                }
            }

            // Only the first data_length bytes of the notification buffer are copied, so the array
            // passed on is exactly the payload; for example, data_length 3 gives a 3-byte array.
            Byte[] data = new byte[notify.data_length];
            Array.Copy(notify.data, data, notify.data_length);
            OnDeviceNotificationInternal(characteristicUuid, data);
        }

        private void BgApiScanResponse(ref BgApiBle.PERIPHERAL_ST peripheral)
        {
            // Builds the object whose Name and Uuid become the reported device name and primary
            // service UUID, from the raw bytes of which data_length count.
            BgApiBle.ScanResponseData ad = new BgApiBle.ScanResponseData(peripheral.data, peripheral.data_length);
            // Every scan response is reported as advertising, and the RSSI is treated as valid.
            BleDeviceInfo data = new BgApiBleDeviceInfo(new BluetoothAddress(peripheral.addr), ad, peripheral.rssi);

            OnScanResponseInternal(data);
        }

        /// <summary>
        /// Fills the protected fields of BleDeviceInfo from a single scan response; the address
        /// goes to the base constructor.
        /// </summary>
        private class BgApiBleDeviceInfo : BleDeviceInfo
        {
            public BgApiBleDeviceInfo(BluetoothAddress Address, BgApiBle.ScanResponseData Data, short Rssi)
                : base(Address)
            {
                this.Name = Data.Name;
                this.PrimaryServiceUuid = Data.Uuid;
                this.rssiValue = Rssi;
                this.rssiValid = true;
                this.DeviceStatus = BleDeviceStatus.Advertising;
               
            }
        }

        /// <summary>
        /// Runs on asyncThread. The object parameter is the callback given to Thread.Start, and the
        /// Open result is reported through it on this background thread, not on the caller's
        /// thread.
        /// </summary>
        private void BackgroundOpenProc(object obj)
        {
            BgApiBleInterface.OpenResultCallback callback = (BgApiBleInterface.OpenResultCallback)obj;
            bool success = BgApiBle.Open(commDevice);
            callback(success);
        }

        public delegate void OpenResultCallback(bool result);

        /// <summary>
        /// Returns true as soon as the thread starts; the real outcome arrives later through the
        /// callback. Each call starts a new thread.
        /// </summary>
        public bool BackgroundOpen(OpenResultCallback callback)
        {
            asyncThread = new Thread(BackgroundOpenProc);
            asyncThread.Start(callback);
            return true;
        }

        public override bool Open()
        {
            return BgApiBle.Open(commDevice);
        }

        public override void Close()
        {
            BgApiBle.Close();
        }

        protected override bool StartScan()
        {
            return BgApiBle.StartScan(true, false);
        }

        public override void StopScan()
        {
            BgApiBle.StopScan();
        }

        public override bool DeleteAllBondings()
        {
            return BgApiBle.DeleteAllBondings();
        }

        /// <summary>
        /// Linear search that returns the id of the first service whose UUID matches. The Int64
        /// return lets -1 mean no match or no GATT data, apart from the real ids.
        /// </summary>
        private Int64 DeviceFindService(VeldaNix.Bluetooth.BluetoothUuid serviceUuid)
        {
            if (this.deviceServices != null)
            {
                foreach (BgApiBle.GattService s in this.deviceServices)
                {
                    if (serviceUuid.Equals(s.Uuid))
                    {
                        return s.Id;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// The same search over the characteristics; callers cast a found id to UInt16 before
        /// handing it to BgApiBle.
        /// </summary>
        private Int64 DeviceFindCharacteristic(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid)
        {
            if (this.deviceCharacteristics != null)
            {
                foreach (BgApiBle.GattCharacteristic c in this.deviceCharacteristics)
                {
                    if (characteristicUuid.Equals(c.Uuid))
                    {
                        return c.Id;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Connects, reads GATT, then raises security only if bonding is required, in that order.
        /// The GATT lists must exist before any lookup, and a failure in either later step
        /// disconnects, so a false return does not leave the link open.
        /// </summary>
        protected override bool DeviceConnect(BluetoothAddress deviceAddress, bool bondingRequired)
        {

            if (!BgApiBle.Connect(deviceAddress))
            {
                return false;
            }

            if (!DeviceReadGatt())
            {
                BgApiBle.Disconnect();
                return false;
            }

            // Depending on the security level requested (bondingRequired) we need to force the local security

            if (bondingRequired)
            {
                if (!BgApiBle.IncreaseSecurity())
                {
                    BgApiBle.Disconnect();
                    return false;
                }
            }

            return true;
        }

        public override void DeviceDisconnect()
        {
            BgApiBle.Disconnect();
        }

        /// <summary>
        /// Disconnects before deleting bondings; the result of neither call is checked.
        /// </summary>
        public void DeviceDisconnectAndDeleteBonding()
        {
            BgApiBle.Disconnect();
            BgApiBle.DeleteAllBondings();
        }

        /// <summary>
        /// Resolves the UUID through the cached characteristics, then asks BgApiBle to start events
        /// with flag value 0x02. For an unknown UUID it returns false without calling BgApiBle.
        /// </summary>
        public override bool DeviceEnableCharacteristicEvents(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid)
        {
            Byte notify_and_indication = 0x02;

            Int64 characteristicId = DeviceFindCharacteristic(characteristicUuid);
            if (characteristicId == -1)
            {
                Logger.Trace("Characteristic " + characteristicUuid.ToString() + " not found");
                return false;
            }

            Logger.Debug(String.Format("Enable notification/indication on characteristic {0} ({1:X04}, {2})", characteristicUuid.ToString(), characteristicId, notify_and_indication));

            // The id is added to activeNotifications so that DeviceDisableAllCharacteristicsEvents
            // can clear it later.
            bool result = BgApiBle.StartNotifications((UInt16)characteristicId, notify_and_indication);
            // The Contains check keeps the list free of duplicates when events are enabled twice,
            // so the disable pass sends one request per id.
            if (result && !activeNotifications.Contains((UInt16)characteristicId))
            {
                activeNotifications.Add((UInt16)characteristicId);
            }
            return result;
        }

        /// <summary>
        /// Sends flag 0x00 for each tracked id and ignores each result, then clears the list and
        /// always returns true.
        /// </summary>
        public bool DeviceDisableAllCharacteristicsEvents()
        {
            foreach (UInt16 characteristicId in activeNotifications)
            {
                Logger.Debug(String.Format("Disable notification/indication on characteristic {0:X04}", characteristicId));
                BgApiBle.StartNotifications(characteristicId, 0x00);
            }
            activeNotifications.Clear();
            return true;
        }

        public bool DeviceEnableAllCharacteristicsEvents()
        {
            Logger.Error("DeviceEnableAllCharacteristicsEvents not implemented in BGAPI");

            return false;
        }

        /// <summary>
        /// Delegates using DefaultUseWriteLong, so changing that field changes how every write
        /// through this overload is sent.
        /// </summary>
        public override bool DeviceWriteCharacteristic(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid, Byte[] value)
        {
            return DeviceWriteCharacteristic(characteristicUuid, value, DefaultUseWriteLong); 
        }

        /// <summary>
        /// Calls WriteLongCharacteristic or WriteCharacteristic depending on useWriteLong; the
        /// value is passed through unchanged, with no length check here.
        /// </summary>
        public bool DeviceWriteCharacteristic(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid, Byte[] value, bool useWriteLong)
        {
            Int64 characteristicId = DeviceFindCharacteristic(characteristicUuid);
            if (characteristicId == -1)
            {
                Logger.Trace("Characteristic " + characteristicUuid.ToString() + " not found");
                return false;
            }

            if (useWriteLong)
            {
                Logger.Debug(String.Format("Writing (long) on characteristic {0} ({1:X04})", characteristicUuid.ToString(), characteristicId));
                return BgApiBle.WriteLongCharacteristic((UInt16)characteristicId, value);
            }
            else
            {
                Logger.Debug(String.Format("Writing (short) on characteristic {0} ({1:X04})", characteristicUuid.ToString(), characteristicId));
                return BgApiBle.WriteCharacteristic((UInt16)characteristicId, value);
            }
        }

        /// <summary>
        /// Returns null when the UUID is not in the cached characteristics; otherwise it returns
        /// whatever ReadCharacteristic gives.
        /// </summary>
        public override byte[] DeviceReadCharacteristic(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid)
        {
            Int64 characteristicId = DeviceFindCharacteristic(characteristicUuid);
            if (characteristicId == -1)
            {
                Logger.Trace("Characteristic " + characteristicUuid.ToString() + " not found");
                return null;
            }

            Logger.Debug(String.Format("Reading from characteristic {0} ({1:X04})", characteristicUuid.ToString(), characteristicId));
            return BgApiBle.ReadCharacteristic((UInt16)characteristicId);
        }

        /// <summary>
        /// Fetches the services first, then each service's characteristics into one new flat list.
        /// Any null from BgApiBle makes it return false at once, and DeviceConnect turns that into
        /// a disconnect.
        /// </summary>
        private bool DeviceReadGatt()
        {
            this.deviceServices = BgApiBle.ListServices();
            if (this.deviceServices == null)
            {
                return false;
            }

            this.deviceCharacteristics = new List<BgApiBle.GattCharacteristic>();
            foreach (BgApiBle.GattService s in this.deviceServices)
            {
                List<BgApiBle.GattCharacteristic> characteristics = BgApiBle.ListServiceCharacteristics(s);
                if (characteristics == null)
                {
                    return false;
                }
                foreach (BgApiBle.GattCharacteristic c in characteristics)
                {
                    this.deviceCharacteristics.Add(c);
                }
            }

            // Dumping runs only after both lists are filled, because it walks both of them.
            DeviceDumpGatt();

            return true;
        }

        /// <summary>
        /// Logs the tree by nesting: for each service it scans every characteristic for a matching
        /// ServiceId. The cost is services times characteristics; for example, 3 services and 20
        /// characteristics make 60 comparisons.
        /// </summary>
        private void DeviceDumpGatt()
        {
            Logger.Debug("GATT tree:");
            foreach (BgApiBle.GattService s in deviceServices)
            {
                BluetoothUuid serviceUuid = new BluetoothUuid(s.Uuid);
                Logger.Debug("+-- " + serviceUuid.ToString());
                foreach (BgApiBle.GattCharacteristic c in deviceCharacteristics)
                {
                    if (c.ServiceId == s.Id)
                    {
                        BluetoothUuid characteristicUuid = new BluetoothUuid(c.Uuid);
                        Logger.Debug("  +-- " + characteristicUuid.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Copies each cached service UUID in list order; it returns null before any GATT read has
        /// run.
        /// </summary>
        public override VeldaNix.Bluetooth.BluetoothUuid[] GetDeviceGattServices()
        {
            if (this.deviceServices == null)
            {
                return null;
            }

            BluetoothUuid[] result = new BluetoothUuid[deviceServices.Count];
            int c = 0;
            foreach (BgApiBle.GattService s in this.deviceServices)
            {
                result[c++] = new BluetoothUuid(s.Uuid);
            }
            return result;
        }

        /// <summary>
        /// Makes two passes over the characteristics: the first counts matches to size the array
        /// and the second fills it, so there are no empty slots. For example, 4 of 20
        /// characteristics with the service's id give a 4-element array. An unknown service or
        /// missing GATT data gives null, while a known service with no characteristics gives an
        /// empty array.
        /// </summary>
        public override VeldaNix.Bluetooth.BluetoothUuid[] GetDeviceGattCharacteristics(VeldaNix.Bluetooth.BluetoothUuid serviceUuid)
        {
            if (this.deviceCharacteristics == null)
            {
                return null;
            }

            Int64 serviceId = DeviceFindService(serviceUuid);
            if (serviceId == -1)
            {
                return null;
            }

            int count = 0;
            foreach (BgApiBle.GattCharacteristic c in deviceCharacteristics)
            {
                if ((Int64)c.ServiceId == serviceId)
                {
                    count++;
                }
            }

            BluetoothUuid[] result = new BluetoothUuid[count];
            int i = 0;
            foreach (BgApiBle.GattCharacteristic c in deviceCharacteristics)
            {
                if ((Int64)c.ServiceId == serviceId)
                {
                    result[i++] = new BluetoothUuid(c.Uuid);
                }
            }

            return result;
        }

    }
}
