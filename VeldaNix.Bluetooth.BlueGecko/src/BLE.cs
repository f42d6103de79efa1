/*
 * Wraps the native bgapible.dll BLE driver for .NET. NativeMethods declares the C entry points,
 * their packed structures and callback signatures. It also holds helpers that size buffers, copy
 * out results and turn raw service and characteristic records into GattService and
 * GattCharacteristic objects. BgApiAdapter opens the port named by commDevice, scans, and
 * registers managed callbacks through which the native layer reports scan responses,
 * notifications, progress text and disconnects. BgApiDevice connects to one address and reads the
 * whole GATT tree into two lists; every later read, write or event request is resolved from a UUID
 * to a native numeric id through those lists. The adapter's currentDevice field links the two,
 * routing notifications and disconnects to the device last created or connected.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

using System.Runtime.InteropServices;

using VeldaNix.Bluetooth.BLE;
using VeldaNix.LibCs;

//
// Controling the low-level driver BGAPIble
//

namespace VeldaNix.Bluetooth.BlueGecko
{
    public class BLE
    {
        // ------------------------------------------------------
        // Native methods & structures
        // ------------------------------------------------------

        public class BluetoothUuid : VeldaNix.Bluetooth.BluetoothUuid
        {
            /// <summary>
            /// Keeps the given bytes as the UUID value in the order supplied; the two constructors
            /// below build it from native records instead.
            /// </summary>
            public BluetoothUuid(byte[] value) : base(value) { ; }

            /// <summary>
            /// Native service records carry a fixed 16-byte uuid buffer plus data_length, the count
            /// of bytes in use, so only that prefix becomes the UUID value. A 16-bit UUID record
            /// with data_length 2 yields a 2-byte value.
            /// </summary>
            public BluetoothUuid(NativeMethods.SERVICE_ST data)
            {
                this.value = new byte[data.data_length];
                Array.Copy(data.uuid, this.value, data.data_length);
            }

            /// <summary>
            /// Same trimming as the service overload: only the first data_length bytes of the fixed
            /// 16-byte buffer are copied.
            /// </summary>
            public BluetoothUuid(NativeMethods.CHARACTERISTIC_ST data)
            {
                this.value = new byte[data.data_length];
                Array.Copy(data.uuid, this.value, data.data_length);
            }
        }

        /// <summary>
        /// Holds the P/Invoke declarations for bgapible.dll, all using the Cdecl convention and
        /// ANSI strings, together with managed helpers that allocate the arrays the native side
        /// fills and trim them to the counts it reports.
        /// </summary>
        static public class NativeMethods
        {
            // ------------------------------------------------------
            // Bindgins, from bgapible.dll
            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool SetVerbose(byte level, string filename);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool Open(string portName);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool Close();

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool RegisterProgressCallback(ProgressCallback cb);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool RegisterDisconnectCallback(DisconnectCallback cb);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool RegisterNotifyCallback(NotifyCallback cb);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool RegisterScanResponseCallback(ScanResponseCallback cb);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool StartScan(bool active, bool hideDuplicates);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool StopScan();

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool Connect(BT_ADDR_RAW address);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool IncreaseSecurity();

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool DeleteAllBondings();

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool GetStats(ref int writecalls, ref int whileloops);

            // ------------------------------------------------------
            // This is the API we were expecting to use ...
            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern UInt16 GetMtu();

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool Disconnect();

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool ListServices([In, Out] SERVICE_ST[] services_list, UInt32 max_services, ref UInt32 found_services);

            /// <summary>
            /// Set only by the CharacteristicRead, ServicesList and CharacteristicsList helpers
            /// when the native call throws, for example when the DLL or an entry point cannot be
            /// loaded. It is never reset on success, so it may describe an earlier failure.
            /// </summary>
            public static string LastError = "";

            /// <summary>
            /// Packs the address bytes into the 6-byte BT_ADDR_RAW structure expected by the native
            /// Connect entry point and returns the native result unchanged.
            /// </summary>
            public static bool Connect(BluetoothAddress address)
            {
                return NativeMethods.Connect(new BT_ADDR_RAW() { addr = address.ToBytes() });
            }

            /// <summary>
            /// Reads up to max_length bytes from a characteristic and returns exactly the number of
            /// bytes the driver reports. On native failure or an exception it returns null with
            /// success false, and the exception text is kept in LastError instead of being
            /// rethrown.
            /// </summary>
            public static byte[] CharacteristicRead(out bool success, UInt16 characteristic_id, UInt16 max_length)
            {
                success = false;

                // max_length is unsigned, so this only rejects zero.
                if (max_length <= 0)
                {
                    throw (new ArgumentException("Max length must be > 0"));
                }

                // The buffer is pre-filled with 0xFF before the native call; only the first
                // got_length bytes are copied out, so the fill never reaches the caller through
                // the returned array.
                byte[] data = new byte[max_length];
                for (int j = 0; j < max_length; j++)
                    data[j] = 0xFF;

                UInt32 length = 0;

                try
                {
                    if (ReadCharacteristic(characteristic_id, data, max_length, ref length))
                    {
                        success = true;

                        byte[] result = new byte[length];
                        for (int j = 0; j < length; j++)
                            result[j] = data[j];
                        return result;
                    }
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                }

                return null;
            }
            
            /// <summary>
            /// Asks the driver for up to maxItems service records (32 by default) and returns only
            /// the found ones. If the driver reports 5 services, a 5-element array is returned from
            /// the 32 slots. It returns null with success false on native failure or a caught
            /// exception.
            /// </summary>
            public static SERVICE_ST[] ServicesList(out bool success, UInt32 maxItems = 32)
            {
                success = false;

                if (maxItems <= 0)
                {
                    throw (new ArgumentException("Max items must be > 0"));
                }

                // Every slot is initialised before the call because the array is marshalled in and
                // out, letting the driver write records into it in place.
                SERVICE_ST[] list = new SERVICE_ST[maxItems];
                for (int j = 0; j < maxItems; j++)
                    list[j] = new SERVICE_ST();
                
                UInt32 found = 0;

                try
                {
                    if (ListServices(list, maxItems, ref found))
                    {
                        success = true;

                        SERVICE_ST[] result = new SERVICE_ST[found];
                        for (int j = 0; j < found; j++)
                            result[j] = list[j];
                        return result;
                    }
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                }

                return null;
            }

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool ListServiceCharacteristics(UInt32 service_id, [In, Out] CHARACTERISTIC_ST[] characteristics_list, UInt32 max_characteristics, ref UInt32 found_characteristics);

            /// <summary>
            /// Same pattern as ServicesList, but for the characteristics of one service id. It
            /// returns the first found records, or null with success false, and exceptions are
            /// recorded in LastError.
            /// </summary>
            public static CHARACTERISTIC_ST[] CharacteristicsList(out bool success, UInt32 service_id, UInt32 max_items = 32)
            {
                success = false;

                if (max_items <= 0)
                {
                    throw (new ArgumentException("Max items must be > 0"));
                }

                CHARACTERISTIC_ST[] list = new CHARACTERISTIC_ST[max_items];
                for (int j = 0; j < max_items; j++)
                    list[j] = new CHARACTERISTIC_ST();

                UInt32 found = 0;

                try
                {
                    if (ListServiceCharacteristics(service_id, list, max_items, ref found))
                    {
                        success = true;

                        CHARACTERISTIC_ST[] result = new CHARACTERISTIC_ST[found];
                        for (int j = 0; j < found; j++)
                            result[j] = list[j];
                        return result;
                    }
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                }

                return null;
            }

            /// <summary>
            /// Walks advertising or scan-response bytes as a sequence of records. Each record has a
            /// length byte, then a type byte, then length-1 payload bytes. It returns "UUID:"
            /// entries for type 0x06 and "NAME:" entries for type 0x09, in the order they appear.
            /// Other record types are skipped.
            /// </summary>
            public static string[] GetNameAndUuidServices(byte[] scan_data)
            {
                List<String> res = new List<String>();

                int i = 0;
                int length = scan_data.Length;

                byte type = 0x00;
                byte len = 0x00;

                byte[] data;

                while (i < length)
                {
                    len = scan_data[i];
                    i++;
                    // A zero length, or a record claiming more bytes than remain, ends parsing;
                    // entries collected so far are still returned. With length 4, i at 1 and len
                    // 5, 1+5 > 4, so the loop stops.
                    if (len == 0 || i + len > length)
                        break;
                    type = scan_data[i];
                    switch (type)
                    {
                        case 0x06:
                            data = new byte[len - 1];
                            Array.Copy(scan_data, i + 1, data, 0, len - 1);
                            // The payload is reversed before hex conversion, so the UUID text
                            // reads most significant byte first.
                            Array.Reverse(data);
                            String serv = BinConvert.ToHex(data);
                            // This break leaves only the switch: a hex string under 20 characters
                            // adds no entry, but i still advances past the record below.
                            if (serv.Length < 20)
                                break;
                            // Inserts dashes after 8, 12, 16 and 20 hex characters; a 32-character
                            // string becomes the 8-4-4-4-12 form.
                            serv = serv.Substring(0, 8) + "-" + serv.Substring(8, 4) + "-" + serv.Substring(12, 4) + "-" + serv.Substring(16, 4) + "-" + serv.Substring(20, serv.Length - 20);
                            res.Add("UUID:" + serv);
                            break;
                        case 0x09:
                            data = new byte[len - 1];
                            Array.Copy(scan_data, i + 1, data, 0, len - 1);
                            res.Add("NAME:" + Encoding.Default.GetString(data));
                            break;
                    }
                    // len counts the type byte plus the payload, and i already sits on the type
                    // byte, so this lands on the next record's length byte. For bytes 03 09 41 42:
                    // len 3, i 1, type 0x09, name "AB", i becomes 4 and the loop ends.
                    i += len;
                }

                return res.ToArray();
            }

            /// <summary>
            /// Parses scan-response bytes into the service UUID (type 0x06) and the name (type
            /// 0x09). The same record walk is used as in GetNameAndUuidServices, but UUID bytes are
            /// kept in received order, not reversed. A field stays null if no record of its type is
            /// present. A later record of the same type overwrites an earlier one.
            /// </summary>
            public class ScanResponseData
            {
                public BluetoothUuid Uuid;
                public string Name;

                public ScanResponseData(byte[] data, UInt32 length)
                {
                    UInt32 i = 0;

                    byte type = 0x00;
                    byte len = 0x00;

                    byte[] buffer;

                    if (data == null)
                        return;
                    // length comes from the native data_length field, so it is clamped to the
                    // array size to keep the walk inside data.
                    if (length > (UInt32)data.Length)
                        length = (UInt32)data.Length;

                    while (i < length)
                    {
                        len = data[i];
                        i++;
                        if (len == 0 || i + len > length)
                            break;
                        type = data[i];
                        switch (type)
                        {
                            case 0x06:
                                buffer = new byte[len - 1];
                                Array.Copy(data, i + 1, buffer, 0, len - 1);
                                this.Uuid = new BluetoothUuid(buffer);
                                break;
                            case 0x09:
                                buffer = new byte[len - 1];
                                Array.Copy(data, i + 1, buffer, 0, len - 1);
                                this.Name = Encoding.Default.GetString(buffer);
                                break;
                        }
                        i += len;
                    }
                }
            }

            /// <summary>
            /// Managed form of one native service record: the trimmed UUID and the numeric
            /// service_id that the characteristic listing expects.
            /// </summary>
            public class GattService
            {
                public BluetoothUuid Uuid;
                public UInt32 Id;

                public GattService(NativeMethods.SERVICE_ST data)
                {
                    this.Uuid = new BluetoothUuid(data);
                    this.Id = data.service_id;
                }
            }

            /// <summary>
            /// Managed form of one characteristic record, tagged with the id of the service it was
            /// listed under. Id is the 16-bit handle used by read, write and notification calls.
            /// </summary>
            public class GattCharacteristic
            {
                public BluetoothUuid Uuid;
                public UInt16 Id;
                public UInt32 ServiceId;

                public GattCharacteristic(UInt32 serviceId, NativeMethods.CHARACTERISTIC_ST data)
                {
                    this.ServiceId = serviceId;
                    this.Uuid = new BluetoothUuid(data);
                    this.Id = data.characteristic_id;
                }
            }

            /// <summary>
            /// Converts the native service list into GattService objects. It returns null when
            /// listing fails and an empty list when the device reports no services.
            /// </summary>
            public static List<GattService> ListServices()
            {
                bool success;

                SERVICE_ST[] services_list = ServicesList(out success);
                if (!success)
                {
                    Logger.Trace("Call to ServicesList() failed");
                    return null;
                }

                List<GattService> result = new List<GattService>();
                for (int j = 0; j < services_list.Length; j++)
                {
                    GattService service = new GattService(services_list[j]);
                    result.Add(service);
                }

                return result;
            }

            /// <summary>
            /// Lists the characteristics of one service and tags each with serviceId, because the
            /// native records do not carry it. It returns null on failure.
            /// </summary>
            public static List<GattCharacteristic> ListServiceCharacteristics(UInt32 serviceId)
            {
                bool success;

                CHARACTERISTIC_ST[] characteristics_list = CharacteristicsList(out success, serviceId);
                if (!success)
                {
                    Logger.Trace("Call to CharacteristicsList() failed");
                    return null;
                }

                List<GattCharacteristic> result = new List<GattCharacteristic>();
                for (int j = 0; j < characteristics_list.Length; j++)
                {
                    GattCharacteristic characteristic = new GattCharacteristic(serviceId, characteristics_list[j]);
                    result.Add(characteristic);
                }

                return result;
            }

            public static List<GattCharacteristic> ListServiceCharacteristics(GattService service)
            {
                return ListServiceCharacteristics(service.Id);
            }

            /// <summary>
            /// Returns the first characteristic in list order whose service id matches and whose
            /// UUID bytes equal the given bytes exactly, byte for byte and in the same order. It
            /// returns null if there is no match.
            /// </summary>
            public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, UInt32 serviceId, byte[] characteristicUuid)
            {
                foreach (GattCharacteristic item in characteristics)
                {
                    if ((item.ServiceId == serviceId) && (item.Uuid.ToBytes().SequenceEqual(characteristicUuid)))
                    {
                        return item;
                    }
                }
                return null;
            }

            public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, GattService service, byte[] characteristicUuid)
            {
                return FindCharacteristic(characteristics, service.Id, characteristicUuid);
            }

            /// <summary>
            /// Matches on UUID bytes alone, so when two services expose the same UUID, the one
            /// listed first wins.
            /// </summary>
            public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, byte[] characteristicUuid)
            {
                foreach (GattCharacteristic item in characteristics)
                {
                    if (item.Uuid.ToBytes().SequenceEqual(characteristicUuid))
                    {
                        return item;
                    }
                }
                return null;
            }

            /// <summary>
            /// The string overloads turn hex text into bytes with BinConvert.HexToBytes and then
            /// compare as above, so the text must spell the bytes in the order they are stored.
            /// </summary>
            public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, UInt32 serviceId, String characteristicUuid)
            {
                return FindCharacteristic(characteristics, serviceId, BinConvert.HexToBytes(characteristicUuid));
            }

            public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, GattService service, String characteristicUuid)
            {
                return FindCharacteristic(characteristics, service.Id, characteristicUuid);
            }

            public static GattCharacteristic FindCharacteristic(List<GattCharacteristic> characteristics, String characteristicUuid)
            {
                return FindCharacteristic(characteristics, BinConvert.HexToBytes(characteristicUuid));
            }

            /// <summary>
            /// The length argument is the array length cast to a byte, so a 300-byte array would be
            /// announced as 44 bytes.
            /// </summary>
            public static bool WriteCharacteristic(UInt16 characteristicID, byte[] data)
            {
                return WriteCharacteristic(characteristicID, (byte)data.Length, data);
            }

            public static bool WriteCharacteristic(GattCharacteristic characteristic, byte[] data)
            {
                return WriteCharacteristic(characteristic.Id, (byte)data.Length, data);
            }

            public static bool WriteLongCharacteristic(UInt16 characteristicID, byte[] data)
            {
                // The length is passed as a 16-bit value, so the long write is not bound by the
                // 255-byte wrap of the short write.
                return WriteLongCharacteristic(characteristicID, (UInt16)data.Length, data);
            }

            public static bool WriteLongCharacteristic(GattCharacteristic characteristic, byte[] data)
            {
                return WriteLongCharacteristic(characteristic.Id, (UInt16)data.Length, data);
            }

            /// <summary>
            /// Reads a characteristic with a 255-byte limit into a 256-byte buffer and returns
            /// exactly got_length bytes. It returns null when the native call fails; unlike
            /// CharacteristicRead, exceptions are not caught here.
            /// </summary>
            public static byte[] ReadCharacteristic(UInt16 characteristicID)
            {
                byte[] data = new byte[256];
                UInt32 length = 0;
                if (ReadCharacteristic(characteristicID, data, 255, ref length))
                {
                    byte[] result = new byte[length];
                    Array.Copy(data, result, length);
                    return result;
                }
                return null;
            }

            public static byte[] ReadCharacteristic(GattCharacteristic characteristic)
            {
                return ReadCharacteristic(characteristic.Id);
            }

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool ReadCharacteristic(UInt16 characteristic_id, [In, Out] byte[] value, UInt32 max_length, ref UInt32 got_length);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool WriteCharacteristic(UInt16 characteristic_id, byte length, byte[] value);

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool WriteLongCharacteristic(UInt16 characteristic_id, UInt16 length, byte[] value);

            /// <summary>
            /// Event modes passed to StartNotifications; 0 turns events off, 1 asks for
            /// notifications and 2 for indications.
            /// </summary>
            public const byte CARACTERISTIC_NO_EVENT = 0x00;
            public const byte CARACTERISTIC_NOTIFICATIONS = 0x01;
            public const byte CARACTERISTIC_INDICATIONS = 0x02;

            [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern bool StartNotifications(UInt16 characteristic_id, byte mode);

            // ------------------------------------------------------
            // Data Structures
            [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 6)]
            public struct BT_ADDR_RAW
            {
                /// <summary>
                /// Pack = 1 with explicit sizes makes each layout match the native packed structure
                /// byte for byte. Here it is 6 address bytes.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
                public byte[] addr;
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 266)]
            public struct PERIPHERAL_ST
            {
                /// <summary>
                /// 266 bytes in total: 6 address bytes, 5 single-byte fields and the 255-byte data
                /// buffer. Only the first data_length bytes of data are meaningful.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
                public byte[] addr;         // PERIPHERAL_MAX_ADDR
                public SByte rssi;
                public byte packet_type;
                public byte address_type;
                public byte bonding;
                public byte data_length;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
                public byte[] data;         // SCAN_MAX_DATA
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 21)]
            public struct SERVICE_ST
            {
                /// <summary>
                /// 21 bytes: 1 length byte, the 16-byte uuid buffer and a 4-byte service_id.
                /// data_length tells how many uuid bytes are in use.
                /// </summary>
                public byte data_length;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
                public byte[] uuid;         // MAX_UUID
                public UInt32 service_id;
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 19)]
            public struct CHARACTERISTIC_ST
            {
                /// <summary>
                /// 19 bytes: 1 length byte, the 16-byte uuid buffer and a 2-byte characteristic_id.
                /// </summary>
                public byte data_length;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
                public byte[] uuid;         // MAX_UUID
                public UInt16 characteristic_id;
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 260)]
            public struct NOTIFY_ST
            {
                /// <summary>
                /// 260 bytes: 2-byte characteristic id, 2-byte offset, 1 length byte and a 255-byte
                /// data buffer, of which data_length bytes are valid.
                /// </summary>
                public UInt16 characteristic_id;
                public UInt16 offset;
                public byte data_length;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
                public byte[] data;         // NOTIFY_MAX_DATA
            }

            /// <summary>
            /// Callback signatures use Cdecl so the native driver can call the marshalled delegates
            /// directly; PERIPHERAL_ST and NOTIFY_ST arrive by reference.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void DisconnectCallback();

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void ProgressCallback(string percent);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void ScanResponseCallback(ref PERIPHERAL_ST periphral);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void NotifyCallback(ref NOTIFY_ST notify);

            // ------------------------------------------------------
            // Misc.
            private const string DllName = "bgapible.dll";
        }

        // ------------------------------------------------------
        // Adapter implementation for the BGAPIble interface family
        // ------------------------------------------------------
        public class BgApiAdapter : Adapter
        {
            private string commDevice;
            /// <summary>
            /// Registers the four managed handlers with the driver as soon as the adapter is built,
            /// before Open, so scan, notification, progress and disconnect events can reach this
            /// instance. Passing true for verbose sends driver tracing to "CON".
            /// </summary>
            public BgApiAdapter(string commDevice, bool verbose = false)
            {
                if (verbose)
                    NativeMethods.SetVerbose(0xFF, "CON");

                this.progressCallback = new NativeMethods.ProgressCallback(this.BgApiProgress);
                NativeMethods.RegisterProgressCallback(this.progressCallback);

                this.disconnectCallback = new NativeMethods.DisconnectCallback(this.BgApiDeviceDisconnect);
                NativeMethods.RegisterDisconnectCallback(this.disconnectCallback);

                this.notifyCallback = new NativeMethods.NotifyCallback(this.BgApiDeviceNotification);
                NativeMethods.RegisterNotifyCallback(this.notifyCallback);

                this.scanResponseCallback = new NativeMethods.ScanResponseCallback(this.BgApiScanResponse);
                NativeMethods.RegisterScanResponseCallback(this.scanResponseCallback);

                // Verbose output to the console is switched on again here, after the callbacks are
                // registered, only when the verbose argument asks for it.
                if (verbose)
                    NativeMethods.SetVerbose(0xFF, "CON");

                // Only stored here; the port is opened later by Open or BackgroundOpen.
                this.commDevice = commDevice;
            }

            /// <summary>
            /// The device that receives notifications and disconnect reports. It is set by
            /// CreateDevice and by a successful BgApiDevice.Connect, and cleared when the driver
            /// reports a disconnect.
            /// </summary>
            internal BgApiDevice currentDevice;

            /// <summary>
            /// The delegates are kept in fields so they stay reachable for as long as the adapter
            /// lives. The driver holds only function pointers, and a collected delegate would leave
            /// it calling into freed code.
            /// </summary>
            NativeMethods.ProgressCallback progressCallback;
            NativeMethods.DisconnectCallback disconnectCallback;
            NativeMethods.NotifyCallback notifyCallback;
            NativeMethods.ScanResponseCallback scanResponseCallback;

            /// <summary>
            /// Forwards the driver's progress text to the debug log.
            /// </summary>
            private void BgApiProgress(string message)
            {
                Logger.Debug(message);
            }

            /// <summary>
            /// After clearing, notifications are dropped until another device is created or
            /// connected.
            /// </summary>
            private void BgApiDeviceDisconnect()
            {
                if (currentDevice != null)
                {
                    currentDevice.ReportDisconnect();
                    currentDevice = null;
                }
            }

            /// <summary>
            /// Notifications are logged even when no device is current, but they are only handed on
            /// when one exists.
            /// </summary>
            private void BgApiDeviceNotification(ref NativeMethods.NOTIFY_ST notify)
            {
                Logger.Debug(String.Format("Notification received (characteristic id={0:X04})", notify.characteristic_id));
                if (currentDevice != null)
                    currentDevice.HandleNotification(ref notify);
            }
            
            /// <summary>
            /// Turns each raw scan response into a DeviceInfo with address, parsed name and UUID,
            /// and signal strength, then passes it to SetDeviceInfo. The parse is bounded by the
            /// native data_length field.
            /// </summary>
            private void BgApiScanResponse(ref NativeMethods.PERIPHERAL_ST peripheral)
            {
                NativeMethods.ScanResponseData scanResponse = new NativeMethods.ScanResponseData(peripheral.data, peripheral.data_length);
                DeviceInfo deviceInfo = new BgApiBleDeviceInfo(new BluetoothAddress(peripheral.addr), scanResponse, peripheral.rssi);

                SetDeviceInfo(deviceInfo);
            }

            private class BgApiBleDeviceInfo : DeviceInfo
            {
                /// <summary>
                /// Name and PrimaryServiceUuid may be null when the response lacked those records.
                /// RSSI is always marked valid and the device Available, since the info exists only
                /// because a response was just received.
                /// </summary>
                public BgApiBleDeviceInfo(BluetoothAddress Address, NativeMethods.ScanResponseData Data, short Rssi) : base(Address)
                {
                    this.Name = Data.Name;
                    this.PrimaryServiceUuid = Data.Uuid;

                    this.rssiValue = Rssi;
                    this.rssiValid = true;

                    this.DeviceStatus = DeviceInfo.BleDeviceStatus.Available;
                }
            }

            public delegate void OpenResultCallback(bool result);
            Thread asyncThread;

            /// <summary>
            /// Runs on the worker thread started by BackgroundOpen, so the callback also runs on
            /// that thread, not on the caller's.
            /// </summary>
            private void BackgroundOpenProc(object obj)
            {
                OpenResultCallback callback = (OpenResultCallback)obj;

                bool success = NativeMethods.Open(commDevice);

                callback(success);
            }

            /// <summary>
            /// Always returns true at once. The real result of opening arrives later through the
            /// callback. Each call starts a new thread and replaces the reference held in
            /// asyncThread.
            /// </summary>
            public bool BackgroundOpen(OpenResultCallback callback)
            {
                asyncThread = new Thread(BackgroundOpenProc);
                asyncThread.Start(callback);
                return true;
            }

            public override bool Open()
            {
                return NativeMethods.Open(commDevice);
            }

            public override void Close()
            {
                NativeMethods.Close();
            }

            /// <summary>
            /// Starts an active scan with duplicates not hidden, so a device that answers
            /// repeatedly produces repeated SetDeviceInfo calls with fresh RSSI values.
            /// </summary>
            public override bool StartScan()
            {
                return NativeMethods.StartScan(true, false);
            }

            public override void StopScan()
            {
                NativeMethods.StopScan();
            }

            public override bool DeleteAllBondings()
            {
                return NativeMethods.DeleteAllBondings();
            }

            /// <summary>
            /// The new device becomes currentDevice immediately, before it connects, replacing any
            /// previous one.
            /// </summary>
            public override Device CreateDevice(BluetoothAddress Address)
            {
                BgApiDevice device = new BgApiDevice(this, Address);
                currentDevice = device;
                return device;
            }
        }

        // ------------------------------------------------------
        // Device implementation for the BGAPIble interface family
        // ------------------------------------------------------
        public class BgApiDevice : Device
        {
            /// <summary>
            /// Adapter that created this device. Connect writes its currentDevice field.
            /// </summary>
            private BgApiAdapter Interface;

            /// <summary>
            /// Both lists stay null until ReadGatt runs during Connect. Characteristics of all
            /// services are kept in one flat list, each tagged with its ServiceId.
            /// </summary>
            List<NativeMethods.GattService> deviceServices;
            List<NativeMethods.GattCharacteristic> deviceCharacteristics;

            /// <summary>
            /// Characteristic ids on which events were enabled successfully, without duplicates.
            /// DisableAllCharacteristicsEvents uses this list.
            /// </summary>
            List<UInt16> activeNotifications = new List<ushort>();

            public bool DefaultUseWriteLong = true;

            internal BgApiDevice(BgApiAdapter Interface, BluetoothAddress Address)
            {
                this.Interface = Interface;
                this.Address = Address;
            }

            /// <summary>
            /// Returns the id of the first service whose UUID equals serviceUuid, or -1 when it is
            /// missing or GATT was never read. A long is returned so -1 cannot collide with any
            /// unsigned 32-bit id.
            /// </summary>
            private long FindService(VeldaNix.Bluetooth.BluetoothUuid serviceUuid)
            {
                if (deviceServices != null)
                {
                    foreach (NativeMethods.GattService item in deviceServices)
                    {
                        if (serviceUuid.Equals(item.Uuid))
                        {
                            return item.Id;
                        }
                    }
                }

                return -1;
            }

            /// <summary>
            /// Searches characteristics of all services in discovery order, so a UUID present in
            /// two services resolves to the first one found. It returns -1 when there is no match.
            /// </summary>
            private long FindCharacteristic(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid)
            {
                if (deviceCharacteristics != null)
                {
                    foreach (NativeMethods.GattCharacteristic item in deviceCharacteristics)
                    {
                        if (characteristicUuid.Equals(item.Uuid))
                        {
                            return item.Id;
                        }
                    }
                }

                return -1;
            }

            /// <summary>
            /// Steps run in this order: link-level connect, full GATT read, then, if bonding is
            /// required, a security increase. A failure after the link is up disconnects before
            /// returning false. Only a fully successful connect makes this the adapter's current
            /// device.
            /// </summary>
            protected override bool Connect(bool bondingRequired)
            {
                if (!NativeMethods.Connect(this.Address))
                    return false;

                if (!ReadGatt())
                {
                    NativeMethods.Disconnect();
                    return false;
                }

                if (bondingRequired)
                {
                    if (!NativeMethods.IncreaseSecurity())
                    {
                        NativeMethods.Disconnect();
                        return false;
                    }
                }

                Interface.currentDevice = this;
                return true;
            }

            /// <summary>
            /// Leaves currentDevice as it is; the driver's disconnect callback clears it and
            /// reports the disconnect.
            /// </summary>
            public override void Disconnect()
            {
                NativeMethods.Disconnect();
            }

            /// <summary>
            /// DeleteAllBondings is not limited to this device's address; it removes every bonding
            /// the driver knows.
            /// </summary>
            public void DisconnectAndDeleteBonding()
            {
                NativeMethods.Disconnect();
                NativeMethods.DeleteAllBondings();
            }

            /// <summary>
            /// Always requests indications (mode 2), never plain notifications. The id is
            /// remembered only when the driver accepts the request.
            /// </summary>
            public override bool EnableCharacteristicEvents(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid)
            {
                byte mode = NativeMethods.CARACTERISTIC_INDICATIONS;

                long characteristicId = FindCharacteristic(characteristicUuid);
                if (characteristicId == -1)
                {
                    Logger.Trace("Characteristic " + characteristicUuid.ToString() + " not found");
                    return false;
                }

                Logger.Debug(String.Format("Enable notification/indication on characteristic {0} ({1:X04}, {2})", characteristicUuid.ToString(), characteristicId, mode));
                bool result = NativeMethods.StartNotifications((UInt16)characteristicId, mode);
                if (result && !activeNotifications.Contains((UInt16)characteristicId))
                    activeNotifications.Add((UInt16)characteristicId);
                return result;
            }

            /// <summary>
            /// Sends mode 0 for each remembered id. The per-call results are ignored and the list
            /// is cleared, so this always returns true.
            /// </summary>
            public bool DisableAllCharacteristicsEvents()
            {
                foreach (UInt16 item in activeNotifications)
                {
                    Logger.Debug(String.Format("Disable notification/indication on characteristic {0:X04}", item));
                    NativeMethods.StartNotifications(item, 0);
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
            /// Uses DefaultUseWriteLong to choose between the long and short native writes.
            /// </summary>
            public override bool WriteCharacteristic(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid, byte[] value)
            {
                return WriteCharacteristic(characteristicUuid, value, DefaultUseWriteLong);
            }

            /// <summary>
            /// Resolves the UUID to its characteristic id and returns false if it is unknown.
            /// Otherwise it returns the result of the chosen native write.
            /// </summary>
            public bool WriteCharacteristic(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid, byte[] value, bool useWriteLong)
            {
                long characteristicId = FindCharacteristic(characteristicUuid);
                if (characteristicId == -1)
                {
                    Logger.Trace("Characteristic " + characteristicUuid.ToString() + " not found");
                    return false;
                }

                // The long write is the default (DefaultUseWriteLong). Only the short path is bound
                // by the 255-byte length wrap in NativeMethods.
                if (useWriteLong)
                {
                    Logger.Debug(String.Format("Writing (long) on characteristic {0} ({1:X04})", characteristicUuid.ToString(), characteristicId));
                    return NativeMethods.WriteLongCharacteristic((UInt16)characteristicId, value);
                }
                else
                {
                    Logger.Debug(String.Format("Writing (short) on characteristic {0} ({1:X04})", characteristicUuid.ToString(), characteristicId));
                    return NativeMethods.WriteCharacteristic((UInt16)characteristicId, value);
                }
            }

            /// <summary>
            /// Returns at most 255 bytes, since it goes through
            /// NativeMethods.ReadCharacteristic(UInt16). It returns null if the UUID is unknown or
            /// the read fails.
            /// </summary>
            public override byte[] ReadCharacteristic(VeldaNix.Bluetooth.BluetoothUuid characteristicUuid)
            {
                long characteristicId = FindCharacteristic(characteristicUuid);
                if (characteristicId == -1)
                {
                    Logger.Trace("Characteristic " + characteristicUuid.ToString() + " not found");
                    return null;
                }

                Logger.Debug(String.Format("Reading from characteristic {0} ({1:X04})", characteristicUuid.ToString(), characteristicId));
                return NativeMethods.ReadCharacteristic((UInt16)characteristicId);
            }

            /// <summary>
            /// Lists the services, then the characteristics of each. If any characteristic listing
            /// fails, it returns false with the list only partly filled, and Connect then
            /// disconnects. The tree is logged only after everything has been read.
            /// </summary>
            private bool ReadGatt()
            {
                deviceServices = NativeMethods.ListServices();
                if (deviceServices == null)
                {
                    return false;
                }

                deviceCharacteristics = new List<NativeMethods.GattCharacteristic>();
                foreach (NativeMethods.GattService service in deviceServices)
                {
                    List<NativeMethods.GattCharacteristic> foundCharacteristics = NativeMethods.ListServiceCharacteristics(service);
                    if (foundCharacteristics == null)
                        return false;

                    foreach (NativeMethods.GattCharacteristic characteristic in foundCharacteristics)
                    {
                        deviceCharacteristics.Add(characteristic);
                    }
                }

                DumpGatt();

                return true;
            }

            /// <summary>
            /// Logs each service followed by the characteristics whose ServiceId matches it. The
            /// full characteristic list is scanned once per service.
            /// </summary>
            private void DumpGatt()
            {
                Logger.Debug("GATT tree:");
                foreach (NativeMethods.GattService service in deviceServices)
                {
                    BluetoothUuid serviceUuid = new BluetoothUuid((byte[])service.Uuid);
                    Logger.Debug("+-- " + serviceUuid.ToString());
                    foreach (NativeMethods.GattCharacteristic characteristic in deviceCharacteristics)
                    {
                        if (characteristic.ServiceId == service.Id)
                        {
                            BluetoothUuid characteristicUuid = new BluetoothUuid((byte[])characteristic.Uuid);
                            Logger.Debug("  +-- " + characteristicUuid.ToString());
                        }
                    }
                }
            }

            /// <summary>
            /// Returns service UUIDs in discovery order, or null before GATT has been read.
            /// </summary>
            public override VeldaNix.Bluetooth.BluetoothUuid[] GetGattServices()
            {
                if (deviceServices == null)
                    return null;

                VeldaNix.Bluetooth.BluetoothUuid[] services = new VeldaNix.Bluetooth.BluetoothUuid[deviceServices.Count];

                int i = 0;
                foreach (NativeMethods.GattService service in deviceServices)
                {
                    services[i++] = new VeldaNix.Bluetooth.BluetoothUuid((byte[])service.Uuid);
                }

                return services;
            }

            /// <summary>
            /// Counts matches first to size the array, then fills it in a second pass. It returns
            /// null when GATT is unread or the service is unknown, and an empty array when the
            /// service has no characteristics.
            /// </summary>
            public override VeldaNix.Bluetooth.BluetoothUuid[] GetGattCharacteristics(VeldaNix.Bluetooth.BluetoothUuid serviceUuid)
            {
                if (deviceCharacteristics == null)
                    return null;

                long serviceId = FindService(serviceUuid);
                if (serviceId == -1)
                    return null;

                int count = 0;
                foreach (NativeMethods.GattCharacteristic characteristic in deviceCharacteristics)
                {
                    if (characteristic.ServiceId == serviceId)
                        count++;
                }

                VeldaNix.Bluetooth.BluetoothUuid[] characteristics = new VeldaNix.Bluetooth.BluetoothUuid[count];

                int i = 0;
                foreach (NativeMethods.GattCharacteristic characteristic in deviceCharacteristics)
                {
                    if (characteristic.ServiceId == serviceId)
                        characteristics[i++] = new VeldaNix.Bluetooth.BluetoothUuid((byte[])characteristic.Uuid);
                }

                return characteristics;
            }

            /// <summary>
            /// Maps the 16-bit characteristic id back to its UUID. uuid stays null when the id is
            /// not in the GATT lists, and the data is still reported. Only the first data_length
            /// bytes of the 255-byte buffer are copied.
            /// </summary>
            internal void HandleNotification(ref NativeMethods.NOTIFY_ST notify)
            {
                BluetoothUuid uuid = null;
                if (deviceCharacteristics != null)
                {
                    foreach (NativeMethods.GattCharacteristic characteristic in deviceCharacteristics)
                    {
                        if (characteristic.Id == notify.characteristic_id)
                        {
                            uuid = new BluetoothUuid((byte[])characteristic.Uuid);
                            break;
                        }
                    }
                }

                byte[] data = new byte[notify.data_length];
                Array.Copy(notify.data, data, notify.data_length);

                ReportNotification(uuid, data);
            }
        }
    }
}
