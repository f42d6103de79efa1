/*
 * Wraps a native BLE library, bgapible.dll, through P/Invoke and adds managed helpers around its
 * calls. Raw advertising bytes, such as the data in a PERIPHERAL_ST, can be parsed by
 * ScanResponseData or GetNameAndUuidServices. After Connect, ServicesList and CharacteristicsList
 * turn fixed-size native struct arrays into GattService and GattCharacteristic objects, and
 * FindCharacteristic picks one by UUID bytes. The read and write helpers address a characteristic
 * by its numeric id. The static LastError is the only shared managed state, and only the try/catch
 * helpers write to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using VeldaNix.LibCs;

namespace VeldaNix.Bluetooth.BlueGecko
{
    /// <summary>
    /// Builds the base UUID from the length-prefixed UUID buffers of the native service and
    /// characteristic structs.
    /// </summary>
    public class BluetoothUuid : Bluetooth.BluetoothUuid
    {
        public BluetoothUuid(byte[] value) : base(value)
        {
        }

        public BluetoothUuid(BgApiBle.SERVICE_ST data)
        {
            // Only the first data_length bytes of the fixed 16-byte buffer are kept, so a 2-byte
            // UUID stays 2 bytes long. A data_length above 16 makes Array.Copy throw.
            value = new byte[data.data_length];
            Array.Copy(data.uuid, value, data.data_length);
        }

        public BluetoothUuid(BgApiBle.CHARACTERISTIC_ST data)
        {
            value = new byte[data.data_length];
            Array.Copy(data.uuid, value, data.data_length);
        }
    }

    public static class BgApiBle
    {
        /// <summary>
        /// Set only by the catch blocks in CharacteristicRead, ServicesList and
        /// CharacteristicsList. Nothing here clears it, so it can hold a message from an earlier
        /// call.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// Parses advertising data as a sequence of structures, each made of a length byte followed
        /// by that many bytes: one type byte and then the payload. Fields whose type never appears
        /// stay null, and a repeated type overwrites the earlier value.
        /// </summary>
        public class ScanResponseData
        {
            public BluetoothUuid Uuid;
            public string Name;

            public ScanResponseData(byte[] data, uint length)
            {
                uint i = 0;
                // Never reads past the array: null data parses nothing, and a length larger than
                // the array is clamped to the array's size.
                uint datalen = length;
                if (data == null)
                    datalen = 0;
                else if (datalen > (uint)data.Length)
                    datalen = (uint)data.Length;

                byte dataLength = 0;
                byte dataType = 0;

                while (i < datalen)
                {
                    dataLength = data[i];
                    i++;

                    // A zero length byte is treated as padding: only that byte is consumed.
                    if (dataLength == 0)
                        continue;
                    // Parsing stops if the structure would run past the end. The ulong sum keeps
                    // the check from wrapping. Example: {3, 0x09, 'A', 'B'} with length 4 gives
                    // i=1 and 1+3=4, which is not greater than 4, so "AB" is read as the name and
                    // i becomes 4.
                    if ((ulong)i + dataLength > datalen)
                        break;

                    dataType = data[i];

                    switch (dataType)
                    {
                        // The payload is stored in its on-air byte order, not reversed, unlike
                        // GetNameAndUuidServices.
                        case 0x06: // Service UUIDs
                            byte[] tab_char = new Byte[dataLength - 1];
                            Array.Copy(data, i + 1, tab_char, 0, dataLength - 1);
                            Uuid = new BluetoothUuid(tab_char);
                            break;

                        case 0x09: // Complete name of the device
                            byte[] tab_char2 = new Byte[dataLength - 1];
                            Array.Copy(data, i + 1, tab_char2, 0, dataLength - 1);

                            // Encoding.Default is the system ANSI code page on .NET Framework and
                            // UTF-8 on .NET Core and later.
                            Name = Encoding.Default.GetString(tab_char2);
                            break;

                        default:
                            break;
                    }
                    // i points at the type byte, so adding dataLength lands on the next
                    // structure's length byte.
                    i = i + dataLength;
                }
            }
        }

        /*
         *
         * DLL Functions defined here
         *
         */
        public const byte CARACTERISTIC_NO_EVENT = 0x00;
        /// <summary>
        /// Mode values passed to StartNotifications.
        /// </summary>
        public const byte CARACTERISTIC_NOTIFICATIONS = 0x01;
        public const byte CARACTERISTIC_INDICATIONS = 0x02;

        const string DllName = "bgapible.dll";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool SetVerbose(byte level, string filename);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool Open(string portName);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool Close();

        /// <summary>
        /// For every callback delegate, the caller must keep the instance referenced while native
        /// code may call it, because the marshaller does not keep it alive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressCallback(string percent);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool RegisterProgressCallback(ProgressCallback cb);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DisconnectCallback();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool RegisterDisconnectCallback(DisconnectCallback cb);

        /// <summary>
        /// Pack = 1 removes padding: 2 + 2 + 1 + 255 = 260 bytes, and only the first data_length
        /// bytes of data are meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 5 + 0xFF + 0x00)]
        public struct NOTIFY_ST
        {
            public UInt16 characteristic_id;
            public UInt16 offset;
            public byte data_length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0xFF)]
            public byte[] data;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void NotifyCallback(ref NOTIFY_ST notify);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool RegisterNotifyCallback(NotifyCallback cb);

        /// <summary>
        /// Passed by value to the native Connect as exactly 6 address bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 6)]
        public struct BT_ADDR_RAW
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] addr;
        }

        /// <summary>
        /// 6 + 5 + 255 = 266 bytes with no padding. Data holds the advertising payload, and
        /// data_length gives how much of it is valid, which matches the parameters of
        /// ScanResponseData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 6 + 1 + 1 + 1 + 1 + 1 + 0xFF)]
        public struct PERIPHERAL_ST
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] addr;
            public sbyte rssi;
            public byte packet_type;
            public byte address_type;
            public byte bonding;
            public byte data_length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0xFF)]
            public byte[] data;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ScanResponseCallback(ref PERIPHERAL_ST periphral);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool RegisterScanResponseCallback(ScanResponseCallback cb);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool StartScan(bool active, bool hideDuplicates);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool StopScan();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool Connect(BT_ADDR_RAW address);

        /// <summary>
        /// Adapts a BluetoothAddress to the raw struct. ToBytes must produce the 6 bytes in the
        /// order the native side expects.
        /// </summary>
        public static bool Connect(BluetoothAddress address)
        {
            BT_ADDR_RAW raw = new BT_ADDR_RAW();

            raw.addr = address.ToBytes();
            return Connect(raw);
        }

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool IncreaseSecurity();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool DeleteAllBondings();

        /// <summary>
        /// The native side fills both counters through the ref parameters.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool GetStats(ref int writecalls, ref int whileloops);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern UInt16 GetMtu();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool Disconnect();

        /// <summary>
        /// 1 + 16 + 4 = 21 bytes. The uuid buffer is fixed, and data_length gives how many of its
        /// bytes are used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 1 + 16 + 4)]
        public struct SERVICE_ST
        {
            public byte data_length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] uuid;
            public UInt32 service_id;
        }

        /// <summary>
        /// [In, Out] copies the caller's array in and the filled entries back. found_services
        /// reports how many entries were written.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool ListServices([In, Out] SERVICE_ST[] services_list, uint max_services, ref uint found_services);

        /// <summary>
        /// 1 + 16 + 2 = 19 bytes, laid out like SERVICE_ST but with a 16-bit characteristic id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 1 + 16 + 2)]
        public struct CHARACTERISTIC_ST
        {
            public byte data_length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] uuid;
            public UInt16 characteristic_id;
        }

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool ListServiceCharacteristics(uint service_id, [In, Out] CHARACTERISTIC_ST[] characteristics_list, uint max_characteristics, ref uint found_characteristics);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool ReadCharacteristic(UInt16 characteristic_id, [In, Out] byte[] value, uint max_length, ref uint got_length);

        /// <summary>
        /// Reads into a buffer pre-filled with 0xFF and returns only the got_length bytes the
        /// native call reports. Because max_length is unsigned, the argument check only rejects 0.
        /// It returns null when the native call returns false or any exception is caught, with the
        /// message stored in LastError.
        /// </summary>
        public static byte[] CharacteristicRead(out bool success, UInt16 characteristic_id, UInt16 max_length)
        {
            success = false;
            if (max_length <= 0)
                throw new ArgumentException("Max length must be > 0");
            byte[] data = new byte[max_length];
            for (int i = 0; i < max_length; i++)
                data[i] = 0xff;
            // The native call overwrites this through ref. Only the first got_length bytes of data
            // are copied out.
            uint got_length = 0;
            try
            {
                if (ReadCharacteristic(characteristic_id, data, max_length, ref got_length))
                {
                    success = true;
                    byte[] ret = new byte[got_length];
                    for (int i = 0; i < got_length; i++)
                    {
                        ret[i] = data[i];
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// The length is a single byte, so this call cannot express more than 255 bytes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool WriteCharacteristic(UInt16 characteristic_id, byte length, byte[] value);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool WriteLongCharacteristic(UInt16 characteristic_id, UInt16 length, byte[] value);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool StartNotifications(UInt16 characteristic_id, byte mode);

        /// <summary>
        /// Because maxItems is unsigned, the check only rejects 0. By default at most 32 services
        /// are requested, and the first found entries are copied into an exactly sized array. On a
        /// false result or a caught exception it returns null with success false.
        /// </summary>
        public static SERVICE_ST[] ServicesList(out bool success, UInt32 maxItems = 32)
        {
            success = false;
            if (maxItems <= 0)
                throw new ArgumentException("Max items must be > 0");
            SERVICE_ST[] servicesList = new SERVICE_ST[maxItems];
            for (int i = 0; i < maxItems; i++)
            {
                servicesList[i] = new SERVICE_ST();
            }
            uint found = 0;
            try
            {
                if (ListServices(servicesList, maxItems, ref found))
                {
                    success = true;
                    SERVICE_ST[] ret = new SERVICE_ST[found];
                    for (int i = 0; i < found; i++)
                    {
                        ret[i] = servicesList[i];
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Works the same way as ServicesList, but for the characteristics of one service_id.
        /// </summary>
        public static CHARACTERISTIC_ST[] CharacteristicsList(out bool success, uint service_id, uint max_items = 32)
        {
            success = false;
            if (max_items <= 0)
                throw new ArgumentException("Max items must be > 0");
            CHARACTERISTIC_ST[] charList = new CHARACTERISTIC_ST[max_items];
            for (int i = 0; i < max_items; i++)
            {
                charList[i] = new CHARACTERISTIC_ST();
            }
            uint found = 0;
            try
            {
                if (ListServiceCharacteristics(service_id, charList, max_items, ref found))
                {
                    success = true;
                    CHARACTERISTIC_ST[] ret = new CHARACTERISTIC_ST[found];
                    for (int i = 0; i < found; i++)
                    {
                        ret[i] = charList[i];
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Returns the advertising fields of interest as tagged strings, "UUID:" followed by a
        /// hyphenated hex UUID and "NAME:" followed by the decoded name. Other types are skipped. A
        /// null array throws on the Length access.
        /// </summary>
        public static string[] GetNameAndUuidServices(byte[] scan_data)
        {
            List<string> res = new List<string>();
            int i = 0;
            int datalen = scan_data.Length;
            byte ad_type = 0;
            byte length = 0;

            while (i < datalen)
            {
                length = scan_data[i];
                i++;
                if (length == 0)
                    continue;
                // Same bounds rule as ScanResponseData: a structure that would run past the end
                // stops the loop.
                if (i + length > datalen)
                    break;
                ad_type = scan_data[i];
                byte[] tab_char;

                switch (ad_type)
                {
                    case 0x06:
                        // A 0x06 payload shorter than 16 bytes is skipped, so 2-byte or 4-byte
                        // UUID lists produce no entry.
                        if (length - 1 < 16)
                            break;
                        tab_char = new Byte[length - 1];
                        Array.Copy(scan_data, i + 1, tab_char, 0, length - 1);
                        // The advertised bytes are reversed before formatting, so the textual UUID
                        // lists the last received byte first.
                        Array.Reverse(tab_char);
                        string server_uuidvalue = BinConvert.ToHex(tab_char);
                        // Cuts the hex text at 8, 4, 4 and 4 characters, and everything left forms
                        // the last group. A 32-character string gives 8-4-4-4-12.
                        server_uuidvalue = server_uuidvalue.Substring(0, 8) + "-" + server_uuidvalue.Substring(8, 4) + "-" + server_uuidvalue.Substring(12, 4) + "-" + server_uuidvalue.Substring(16, 4) + "-" + server_uuidvalue.Substring(20);
                        res.Add("UUID:" + server_uuidvalue);
                        break;

                    case 0x09: // Complete name of the device
                        tab_char = new Byte[length - 1];
                        Array.Copy(scan_data, i + 1, tab_char, 0, length - 1);
                        res.Add("NAME:" + Encoding.Default.GetString(tab_char));
                        break;

                    default:
                        break;
                }
                i = (i + length);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Pairs a service UUID with the native id that CharacteristicsList expects.
        /// </summary>
        public class GattService
        {
            public BluetoothUuid Uuid;
            public UInt32 Id;

            public GattService(SERVICE_ST data)
            {
                Uuid = new BluetoothUuid(data);
                Id = data.service_id;
            }
        }

        /// <summary>
        /// Shares its name with the extern ListServices but takes no arguments. It returns null
        /// after a trace log on failure, or one GattService per native entry in the order the
        /// native side reported them.
        /// </summary>
        public static List<GattService> ListServices()
        {
            bool success = false;
            var services = ServicesList(out success);
            if (!success)
            {
                Logger.Trace("Call to ServicesList() failed");
                return null;
            }

            List<GattService> ret = new List<GattService>();
            for (int i = 0; i < services.Length; i++)
            {
                var service = new GattService(services[i]);
                ret.Add(service);
            }

            return ret;
        }

        /// <summary>
        /// ServiceId is recorded here because CHARACTERISTIC_ST does not carry it, and it lets
        /// FindCharacteristic filter by service.
        /// </summary>
        public class GattCharacteristic
        {
            public BluetoothUuid Uuid;
            public UInt16 Id;
            public UInt32 ServiceId;

            public GattCharacteristic(UInt32 serviceId, CHARACTERISTIC_ST data)
            {
                ServiceId = serviceId;
                Uuid = new BluetoothUuid(data);
                Id = data.characteristic_id;
            }
        }

        /// <summary>
        /// Uses the CharacteristicsList default of 32 entries and returns null on failure, like
        /// ListServices.
        /// </summary>
        public static List<GattCharacteristic> ListServiceCharacteristics(UInt32 serviceId)
        {
            bool success = false;
            var characteristics = CharacteristicsList(out success, serviceId);
            if (!success)
            {
                Logger.Trace("Call to CharacteristicsList() failed");
                return null;
            }

            List<GattCharacteristic> ret = new List<GattCharacteristic>();
            for (int i = 0; i < characteristics.Length; i++)
            {
                var characteristic = new GattCharacteristic(serviceId, characteristics[i]);
                ret.Add(characteristic);
            }

            return ret;
        }

        public static List<GattCharacteristic> ListServiceCharacteristics(GattService service)
        {
            return ListServiceCharacteristics(service.Id);
        }

        /// <summary>
        /// Returns the first entry in list order whose service id matches and whose UUID bytes are
        /// equal in both content and length. A 2-byte UUID therefore never matches its 16-byte
        /// form. It returns null when nothing matches.
        /// </summary>
        public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, UInt32 serviceId, byte[] characteristicUuid)
        {
            foreach (GattCharacteristic characteristic in characteristics)
            {
                if ((characteristic.ServiceId == serviceId) && (characteristic.Uuid.ToBytes().SequenceEqual(characteristicUuid)))
                    return characteristic;
            }
            return null;
        }

        public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, GattService service, byte[] characteristicUuid)
        {
            return FindCharacteristic(characteristics, service.Id, characteristicUuid);
        }

        /// <summary>
        /// Ignores the service, so if several services share a characteristic UUID, the one listed
        /// first wins.
        /// </summary>
        public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, byte[] characteristicUuid)
        {
            foreach (GattCharacteristic characteristic in characteristics)
            {
                if (characteristic.Uuid.ToBytes().SequenceEqual(characteristicUuid))
                    return characteristic;
            }
            return null;
        }

        /// <summary>
        /// The stored UUID keeps the native byte order, so the hex string must list bytes in that
        /// order, not in the reversed order used by GetNameAndUuidServices.
        /// </summary>
        public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, UInt32 serviceId, string characteristicUuid)
        {
            return FindCharacteristic(characteristics, serviceId, BinConvert.HexToBytes(characteristicUuid));
        }

        public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, GattService service, string characteristicUuid)
        {
            return FindCharacteristic(characteristics, service.Id, characteristicUuid);
        }

        public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, string characteristicUuid)
        {
            return FindCharacteristic(characteristics, BinConvert.HexToBytes(characteristicUuid));
        }

        /// <summary>
        /// The (byte) cast keeps only the low 8 bits of the length. For example, 300 bytes would be
        /// sent as length 44, so longer data belongs in WriteLongCharacteristic.
        /// </summary>
        public static bool WriteCharacteristic(UInt16 characteristicID, byte[] data)
        {
            return WriteCharacteristic(characteristicID, (byte)data.Length, data);
        }

        public static bool WriteCharacteristic(GattCharacteristic characteristic, byte[] data)
        {
            return WriteCharacteristic(characteristic.Id, (byte)data.Length, data);
        }

        /// <summary>
        /// The length is cast to 16 bits, which allows payloads up to 65535 bytes.
        /// </summary>
        public static bool WriteLongCharacteristic(UInt16 characteristicID, byte[] data)
        {
            return WriteLongCharacteristic(characteristicID, (UInt16)data.Length, data);
        }

        public static bool WriteLongCharacteristic(GattCharacteristic characteristic, byte[] data)
        {
            return WriteLongCharacteristic(characteristic.Id, (UInt16)data.Length, data);
        }

        /// <summary>
        /// Asks for at most 255 bytes into a 256-byte buffer and returns null on failure. Unlike
        /// CharacteristicRead, exceptions propagate to the caller and LastError is not touched.
        /// </summary>
        public static byte[] ReadCharacteristic(UInt16 characteristicID)
        {
            byte[] data = new byte[256];
            uint got_length = 0;

            if (ReadCharacteristic(characteristicID, data, 255, ref got_length))
            {
                byte[] ret = new byte[got_length];
                Array.Copy(data, ret, got_length);
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Reads by the characteristic's native id.
        /// </summary>
        public static byte[] ReadCharacteristic(GattCharacteristic characteristic)
        {
            return ReadCharacteristic(characteristic.Id);
        }
    }
}
