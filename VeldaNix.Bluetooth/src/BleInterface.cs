/*
 * Defines an abstract Bluetooth Low Energy adapter. Subclasses supply opening, raw scanning,
 * connecting and GATT access, and report back through the protected OnScanResponseInternal and
 * OnDeviceNotificationInternal hooks. The public StartScan overloads reset a per-scan dictionary
 * keyed by address string, which merges repeated advertisements from one device into a single
 * record. The timed overload starts a thread that sleeps, stops the scan and hands the collected
 * list to a termination callback, unless a later timed scan has incremented the shared scan
 * counter. DeviceConnect stores the disconnect and notification callbacks before delegating, and
 * service lookups search the lists the subclass returns.
 */
#region Using directives
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;

using VeldaNix.LibCs;

#endregion

namespace VeldaNix.Bluetooth
{
    public abstract class BleInterface
    {
        public delegate void ScanResponseCallback(BleDeviceInfo deviceInfo);
        public delegate void ScanTerminatedCallback(BleDeviceInfo[] deviceInfoList);
        /// <summary>
        /// Set by the public StartScan and read by OnScanResponseInternal. The timed overload sets
        /// it to null, so only the termination callback reports results then.
        /// </summary>
        private ScanResponseCallback OnScanResponse;

        /// <summary>
        /// Fields not yet reported stay null, Unknown or marked invalid, which lets Update tell
        /// them apart from real values.
        /// </summary>
        public class BleDeviceInfo
        {
            public enum BleDeviceStatus
            {
                Unknown,
                Absent,
                Advertising,
                Connected,
            };
            public enum BleBondingStatus
            {
                Unknown,
                NotBonded,
                Bonded
            };

            public BluetoothAddress Address { get; private set; }
            public string Name { get; protected set; }
            /// <summary>
            /// rssiValue counts only while rssiValid is true; otherwise GetRssiString yields an
            /// empty string.
            /// </summary>
            protected int rssiValue;
            protected bool rssiValid;

            /// <summary>
            /// Returns an empty string instead of null so the value can be displayed directly.
            /// </summary>
            public string GetNameString()
            {
                if (this.Name == null)
                {
                    return "";
                }
                else
                {
                    return Name;
                }
            }

            public BluetoothUuid PrimaryServiceUuid { get; protected set; }
            public string GetPrimaryServiceUuidString()
            {
                if (this.PrimaryServiceUuid == null)
                {
                    return "";
                }
                else
                {
                    return this.PrimaryServiceUuid.ToString();
                }
            }

            /// <summary>
            /// For example, a valid rssiValue of -67 gives "-67dBm".
            /// </summary>
            public string GetRssiString()
            {
                if (!rssiValid)
                {
                    return "";
                }
                else
                {
                    return String.Format("{0}dBm", rssiValue);
                }
            }

            public BleDeviceStatus DeviceStatus { get; protected set; }
            public BleBondingStatus BondingStatus { get; protected set; }
            /// <summary>
            /// Combines device and bonding state; for example, Connected with Bonded gives
            /// "Connected,Bonded". Unknown device status shows "Not available", and NotBonded or
            /// Unknown bonding adds nothing.
            /// </summary>
            public string GetStatusString()
            {
                string res = "";

                switch (this.DeviceStatus)
                {
                    case BleDeviceStatus.Advertising:
                        res += "Advertising";
                        break;
                    case BleDeviceStatus.Connected:
                        res += "Connected";
                        break;
                    case BleDeviceStatus.Absent:
                        res += "Absent";
                        break;
                    default:
                        res += "Not available";
                        break;
                }
                if (this.BondingStatus == BleBondingStatus.Bonded)
                {
                    res += ",Bonded";
                }

                return res;
            }

            public BleDeviceInfo(BluetoothAddress Address)
            {
                this.Address = Address;
            }

            /// <summary>
            /// Copies only what the newer record actually carries: a non-null UUID, a non-empty
            /// name, a valid RSSI and statuses other than Unknown. A later packet without a name
            /// therefore keeps the name from an earlier one. Address is never changed, since
            /// callers match records by address before merging.
            /// </summary>
            public void Update(BleDeviceInfo updatedInfo)
            {
                if (updatedInfo.PrimaryServiceUuid != null)
                {
                    this.PrimaryServiceUuid = updatedInfo.PrimaryServiceUuid;
                }
                if ((updatedInfo.Name != null) && (updatedInfo.Name != ""))
                {
                    this.Name = updatedInfo.Name;
                }
                if (updatedInfo.rssiValid)
                {
                    this.rssiValue = updatedInfo.rssiValue;
                    this.rssiValid = true;
                }
                if (updatedInfo.DeviceStatus != BleDeviceStatus.Unknown)
                {
                    this.DeviceStatus = updatedInfo.DeviceStatus;
                }
                if (updatedInfo.BondingStatus != BleBondingStatus.Unknown)
                {
                    this.BondingStatus = updatedInfo.BondingStatus;
                }
            }
        }

        public delegate void DeviceDisconnectCallback();
        /// <summary>
        /// Protected so subclasses can invoke it when the link drops; each public DeviceConnect
        /// call replaces it, possibly with null.
        /// </summary>
        protected DeviceDisconnectCallback OnDeviceDisconnect;
        public delegate void DeviceNotificationCallback(BluetoothUuid uuid, byte[] value);
        private DeviceNotificationCallback OnDeviceNotification;

	public abstract bool Open();
        public abstract void Close();
        public abstract bool DeleteAllBondings();

        /// <summary>
        /// Holds only the most recent timed-scan thread; earlier threads keep running until their
        /// sleep ends.
        /// </summary>
        private Thread asyncThread;
        /// <summary>
        /// Incremented atomically for each timed scan; a waiting thread compares its own id with
        /// this value to learn whether it still owns the scan.
        /// </summary>
        private int timedScanId;

        private class WaitScanEndParameters
        {
            public uint timeout;
            public ScanTerminatedCallback OnScanTerminated;
            public int scanId;
        }

        /// <summary>
        /// Recreated on every public StartScan, so no records carry over between scans; null before
        /// the first scan.
        /// </summary>
        private Dictionary<String, BleDeviceInfo> scanFoundDevices;

        /// <summary>
        /// Runs on the thread created by the timed StartScan, so the termination callback is
        /// invoked off the Windows Forms UI thread and must marshal any control access itself.
        /// </summary>
        private void WaitScanEndAsync(object obj)
        {
            WaitScanEndParameters parameters = (WaitScanEndParameters)obj;
            Logger.Debug(String.Format("Scan running for {0}ms", parameters.timeout));
            Thread.Sleep((int)parameters.timeout);
            // VolatileRead sees the latest increment made by another thread. Example: scan A gets
            // id 1, then scan B started before A's timeout gets id 2; A's thread wakes, reads 2
            // and returns without stopping B.
            if (parameters.scanId != Thread.VolatileRead(ref timedScanId))
            {
                // A newer timed scan has replaced this one and owns the scan now.
                return;
            }
            this.StopScan();
            BleDeviceInfo[] scanList = this.ScanResult();
            if (scanList == null)
            {
                Logger.Debug("Scan error (result is null)");
            }
            else
            {
                Logger.Debug(String.Format("Scan returned {0} device(s)", scanList.Length));
            }
            if (parameters.OnScanTerminated != null)
            {
                parameters.OnScanTerminated(scanList);
            }
        }

        abstract protected bool StartScan();
        public abstract void StopScan();

        /// <summary>
        /// The dictionary and callback are reset before the subclass starts scanning, so responses
        /// that arrive immediately already find them in place.
        /// </summary>
        public bool StartScan(ScanResponseCallback OnScanResponse)
        {
            this.scanFoundDevices = new Dictionary<String, BleDeviceInfo>();
            this.OnScanResponse = OnScanResponse;
            return StartScan();
        }

        /// <summary>
        /// If the subclass fails to start scanning, no thread is created and the termination
        /// callback never fires. No per-response callback is installed here.
        /// </summary>
        public bool StartScan(uint timeout, ScanTerminatedCallback onScanTerminated)
        {
            if (!StartScan(null))
            {
                return false;
            }
            WaitScanEndParameters parameters = new WaitScanEndParameters();
            parameters.timeout = timeout;
            parameters.OnScanTerminated = onScanTerminated;
            // The id is taken only after the scan has started, so a failed start does not
            // supersede a running timed scan.
            parameters.scanId = Interlocked.Increment(ref timedScanId);
            asyncThread = new Thread(new ParameterizedThreadStart(this.WaitScanEndAsync));
            asyncThread.Start(parameters);
            return true;
        }

        /// <summary>
        /// Subclasses call this for each scan response; it requires a scan started through the
        /// public StartScan, since the dictionary is null before that. A first sighting stores the
        /// incoming record itself, and later ones merge into it. The callback always gets the
        /// stored record: for example, a packet with only RSSI followed by one with a name delivers
        /// a record holding both.
        /// </summary>
        protected void OnScanResponseInternal(BleDeviceInfo deviceInfo)
        {
            String strAddress = deviceInfo.Address.ToString();

            if (scanFoundDevices.ContainsKey(strAddress))
            {
                scanFoundDevices[strAddress].Update(deviceInfo);
            }
            else
            {
                scanFoundDevices[strAddress] = deviceInfo;
            }

            if (OnScanResponse != null)
            {
                OnScanResponse(scanFoundDevices[strAddress]);
            }
        }

        /// <summary>
        /// Copies the values into a new array, while the records themselves stay shared and can
        /// still change through Update. Returns an empty array if no scan has started.
        /// </summary>
        public BleDeviceInfo[] ScanResult()
        {
            if (this.scanFoundDevices == null)
            {
                return new BleDeviceInfo[0];
            }
            else
            {
                BleDeviceInfo[] result = new BleDeviceInfo[this.scanFoundDevices.Count];
                int i = 0;
                foreach (BleDeviceInfo deviceInfo in scanFoundDevices.Values)
                {
                    result[i++] = deviceInfo;
                }
                return result;
            }
        }

        abstract protected bool DeviceConnect(BluetoothAddress deviceAddress, bool bondingRequired);

        /// <summary>
        /// Drops the notification when no callback was registered at connect time.
        /// </summary>
        protected void OnDeviceNotificationInternal(BluetoothUuid uuid, byte[] buffer)
        {
            if (OnDeviceNotification != null)
            {
                OnDeviceNotification(uuid, buffer);
            }
        }

        /// <summary>
        /// Callbacks are stored before the subclass connects so events raised during connection are
        /// delivered; passing null clears a previously registered callback.
        /// </summary>
        public bool DeviceConnect(BluetoothAddress deviceAddress, bool bondingRequired, DeviceDisconnectCallback onDeviceDisconnect, DeviceNotificationCallback onDeviceNotification)
        {
            if (onDeviceDisconnect != null)
            {
                Logger.Debug("Registering Device Disconnected callback");
            }
            this.OnDeviceDisconnect = onDeviceDisconnect;

            if (onDeviceNotification != null)
            {
                Logger.Debug("Registering Device Notification callback");
            }
            this.OnDeviceNotification = onDeviceNotification;

            return DeviceConnect(deviceAddress, bondingRequired);
        }

        public abstract void DeviceDisconnect();
        public abstract bool DeviceEnableCharacteristicEvents(BluetoothUuid characteristicUuid);
        public abstract bool DeviceWriteCharacteristic(BluetoothUuid characteristicUuid, byte[] value);
        public abstract byte[] DeviceReadCharacteristic(BluetoothUuid characteristicUuid);
        public abstract BluetoothUuid[] GetDeviceGattServices();
        public abstract BluetoothUuid[] GetDeviceGattCharacteristics(BluetoothUuid serviceUuid);
        /// <summary>
        /// The string is parsed by the BluetoothUuid constructor; the same applies to the other
        /// string overloads below.
        /// </summary>
        public BluetoothUuid[] GetDeviceGattCharacteristics(String  serviceUuid)
        {
            return GetDeviceGattCharacteristics(new BluetoothUuid(serviceUuid));
        }

        /// <summary>
        /// Linear search using Equals; a null service list counts as not found.
        /// </summary>
        public bool DeviceHasService(BluetoothUuid serviceUuid)
        {
            BluetoothUuid[] list = GetDeviceGattServices();
            if (list != null)
            {
                foreach (BluetoothUuid item in list)
                {
                    if (item.Equals(serviceUuid))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public bool DeviceHasService(String serviceUuid)
        {
            return DeviceHasService(new BluetoothUuid(serviceUuid));
        }

        /// <summary>
        /// Looks only among the characteristics of the given service; false when the subclass
        /// returns no list for it.
        /// </summary>
        public bool DeviceHasCharacteristic(BluetoothUuid serviceUuid, BluetoothUuid characteristicUuid)
        {
            BluetoothUuid[] list = GetDeviceGattCharacteristics(serviceUuid);
            if (list != null)
            {
                foreach (BluetoothUuid item in list)
                {
                    if (item.Equals(characteristicUuid))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        public bool DeviceHasCharacteristic(String serviceUuid, String characteristicUuid)
        {
            return DeviceHasCharacteristic(new BluetoothUuid(serviceUuid), new BluetoothUuid(characteristicUuid));
        }
    }
}
