using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;

using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct.PCSC;
using VeldaNix.DrariLio.Direct.Usb;
using VeldaNix.DrariLio.Direct.Virtual;

namespace VeldaNix.DrariLio.Direct
{
    /// <summary>
    /// A device that can be monitored, so that its loss is reported through the device lost callback
    /// </summary>
    public interface IMonitorableDirectDevice
    {
        void StartMonitor();
        void StopMonitor();
    }

    public static class DirectConstants
    {
        /// <summary>
        /// Tags of the TLV list returned by the GET_DESCRIPTOR instruction of the protocol class
        /// </summary>
        public enum DescriptorTags : byte
        {
            VENDOR = 0x01,
            PRODUCT = 0x02,
            SERIAL_NUMBER = 0x03,
            VERSION = 0x04,
            PROFILE = 0x05,
            PNP_ID = 0x06,
            FIRMWARE_NAME = 0x07,
            FIRMWARE_REVISION = 0x08,
            CONFIG_ID = 0x09,
            MAC_ADDRESS = 0x0A,
            DEVICE_OPEN = 0x0B
        }
    }

    /// <summary>
    /// Base of every DrariLio Direct transport (USB, PC/SC, network, serial, virtual, Companion).
    /// A command is CLA + payload; for the 6-argument form the payload is INS + data, and the
    /// response is STA + data.
    /// </summary>
    public abstract partial class DirectDevice : IDisposable
    {
        public const uint DefaultDeviceTimeout = 3000;

        public static bool UseLogger;

        protected Logger logger;
        protected string deviceId;
        protected BlockingCollection<IncomingEvent> eventQueue;
        protected DeviceLostCallback onDeviceLost;
        protected DirectDeviceDescriptor descriptor;

        public ProgressCallback OnProgress;
        public MessageCallback OnMessage;

        public ControlI Control { get; private set; }
        public DFUI Dfu { get; private set; }
        public AtCryptoI AtCrypto { get; private set; }
        public SamAvI SamAv { get; private set; }
        public HceI Hce { get; private set; }

        public DirectDeviceDescriptor Descriptor
        {
            get
            {
                return descriptor;
            }
        }

        private DeviceError lastError = DeviceError.None;
        private byte lastStatus;

        private uint statCommands, statTxBytes, statRxBytes, statMaxMs;
        private long statTotalMs;
        private Stopwatch statWatch = new Stopwatch();

        protected DirectDevice(string deviceInfo)
        {
            logger = new Logger(GetType().FullName, deviceInfo);
            Control = new ControlI(this);
            Dfu = new DFUI(this);
            AtCrypto = new AtCryptoI(this);
            SamAv = new SamAvI(this);
            Hce = new HceI(this);
        }

        #region Enums and delegates

        /// <summary>
        /// 58 is the control class, also named after the vendor and the reader mode by the tools
        /// </summary>
        public enum CLA : byte
        {
            Protocol = 0x00,
            BROADCAST = 0x40,
            MiFare = BROADCAST,
            Control = 0x58,
            CONTROL = Control,
            VENDOR = Control,
            RDR = Control,
            VENDOR_GIE = Control,
            PCSC_CONTROL = Control,
            Any = Control,
            DFU = 0x5D
        }

        /// <summary>
        /// Instructions of the control class that stop the card services before a firmware update
        /// </summary>
        public enum CardIns : byte
        {
            StopCcid = 0x22,
            StopRdrMode = 0xA0
        }

        [Flags]
        public enum ListMode
        {
            ModeUsb = 0x01,
            LIST_DEFAULT = ModeUsb,
            LIST_PCSC_VELDANIX = ModeUsb,
            LIST_PCSC_DRARILIO = ModeUsb,
            ModePcsc = 0x02,
            LIST_PCSC_NONVELDANIX = ModePcsc,
            PcscAllNames = 0x04,
            LIST_PCSC = PcscAllNames,
            ModeCompanion = 0x08,
            LIST_COMPANION = ModeCompanion,
            ModeVirtual = 0x10,
            LIST_VIRTUAL = ModeVirtual
        }

        [Flags]
        public enum DeviceCreateOptionsE
        {
            NONE = 0x00,
            DEVICE_CREATE_DEFAULT_OPTIONS = NONE,
            CCID_FOR_SMARTCARD = 0x01,
            DEVICE_CREATE_FORCE_PCSC_TRANSMIT = CCID_FOR_SMARTCARD
        }

        public enum KeySelect : byte
        {
            MasterKey = 0x00,
            User = 0x01,
            UserKey = User,
            KEY_USER = User,
            Administrator = 0x02,
            Admin = Administrator,
            KEY_ADMIN = Administrator
        }

        public enum MessageTypeE
        {
            Debug,
            Info,
            INFO = Info,
            Success,
            Warning,
            WARNING = Warning,
            Error,
            ERROR = Error
        }

        public enum DeviceError : byte
        {
            Success = 0x00,
            OK = Success,
            None = 0x01,
            Status = 0x02,
            NotOpen = 0x03,
            Closed = NotOpen,
            CommunicationError = 0x04,
            IO = CommunicationError,
            ProtocolViolation = 0x05,
            Device = ProtocolViolation,
            ResponseEmpty = 0x06,
            Empty = ResponseEmpty,
            ResponseTruncated = 0x07,
            Length = ResponseTruncated,
            WrongResponseClass = 0x08,
            BadStructure = WrongResponseClass,
            TokenOrSequenceNotOK = 0x09,
            NotImplemented = 0x0A
        }

        public class ProtocolI
        {
            public enum STA : byte
            {
                Success = 0x00,
                OK = Success,
                ERR_BAD_PARAM_DATA = 0x01,
                ERR_BAD_PARAM_P1P2 = 0x02,
                ERR_BAD_LENGTH = 0x03,
                InsNotSupported = 0x04,
                ERR_BAD_INS = InsNotSupported,
                ERR_AUTH_ERROR = 0x05,
                ERR_PROTOCOL = 0x06,
                ERR_OVERFLOW = 0x07,
                ERR_INTERNAL = 0x08,
                ERR_BAD_CLA = 0x09,
                ERR_BUSY = 0x0A,
                ERR_CANCELLED = 0x0B,
                SecurityStatusNotSatisfied = 0x0C,
                ERR_ACCESS_DENIED = SecurityStatusNotSatisfied,
                ERR_EXEC_ERROR = 0x0D,
                ERR_UNEXPECTED_TIME_EXTENSION = 0x0E,
                ERR_UNEXPECTED_CHAINING = 0x0F
            }
        }

        public delegate void DeviceLostCallback(DirectDevice device);
        public delegate void DeviceFoundCallback(DirectDevice device);
        public delegate bool ProgressCallback(DirectDevice device, int percent);
        public delegate bool MessageCallback(DirectDevice device, string message, MessageTypeE type);

        #endregion

        #region Nested data classes

        public class ExchangeOptions
        {
            public bool HideExchanges;
            public uint TimeoutMs = DefaultDeviceTimeout;
            public int MaxRetries;

            public static ExchangeOptions Create(uint timeoutMs, bool hideExchanges)
            {
                return new ExchangeOptions { TimeoutMs = timeoutMs, HideExchanges = hideExchanges };
            }
        }

        /// <summary>
        /// An event sent by a device; Sequence 0xFFFFFFFF with a null Buffer means that the device has been removed
        /// </summary>
        public class IncomingEvent
        {
            public DirectDevice Device;
            public string DeviceId;
            public uint Sequence;
            public CLA Class;
            public byte[] Buffer;
        }

        public class DirectDeviceDescriptor
        {
            private string serialNumber, version, pnpId, configId;

            public string FriendlyName { get; internal set; }
            public string VendorName { get; internal set; }
            public string ProductName { get; internal set; }
            public string OriginalVendorName { get; internal set; }
            public string OriginalProductName { get; internal set; }
            public string ProductVariant { get; internal set; }
            public string Profile { get; internal set; }
            public string FirmwareName { get; internal set; }
            public string FirmwareRevision { get; internal set; }
            public string FirmwareBuildDateTime { get; internal set; }
            public string HardwareReference { get; internal set; }
            public string HardwareCharacteristics { get; internal set; }
            public string UniqueId { get; internal set; }
            public bool Open { get; internal set; }

            public byte[] SerialNumberRaw { get; internal set; }
            public byte[] VersionRaw { get; internal set; }
            public byte[] PnpIdRaw { get; internal set; }
            public byte[] ConfigIdRaw { get; internal set; }

            public string SerialNumber
            {
                get { return serialNumber ?? (SerialNumberRaw != null ? BinConvert.ToHex(SerialNumberRaw) : null); }
                internal set { serialNumber = value; }
            }

            /// <summary>
            /// "major.minor", from the raw form major, minor
            /// </summary>
            public string Version
            {
                get { return version ?? ((VersionRaw != null && VersionRaw.Length >= 2) ? string.Format("{0:X}.{1:X02}", VersionRaw[0], VersionRaw[1]) : null); }
                internal set { version = value; }
            }

            /// <summary>
            /// VID and PID as 8 hex digits, e.g. 1C34FEFE
            /// </summary>
            public string PnpId
            {
                get { return pnpId ?? (PnpIdRaw != null ? BinConvert.ToHex(PnpIdRaw) : null); }
                internal set { pnpId = value; }
            }

            public string ConfigId
            {
                get { return configId ?? ((ConfigIdRaw != null && ConfigIdRaw.Length == 16) ? new Guid(ConfigIdRaw).ToString().ToUpper() : null); }
                internal set { configId = value; }
            }

            public int VendorId
            {
                get { return PnpIdPart(0); }
            }

            public int ProductId
            {
                get { return PnpIdPart(4); }
            }

            private int PnpIdPart(int offset)
            {
                string s = PnpId;
                if (s == null || s.Length < offset + 4)
                    return 0;
                int value;
                return int.TryParse(s.Substring(offset, 4), System.Globalization.NumberStyles.HexNumber, null, out value) ? value : 0;
            }
        }

        #endregion

        #region Transport contract

        public virtual bool Open()
        {
            return false;
        }

        public virtual void Close()
        {
        }

        public virtual void Release()
        {
            Close();
        }

        public virtual bool Active()
        {
            return false;
        }

        public virtual void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Exchange a raw command (CLA + send) and get the raw response (STA + data)
        /// </summary>
        public virtual bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
        {
            logger.warning("Exchange not implemented for this device");
            SetLastDeviceError(DeviceError.NotImplemented);
            recv = null;
            return false;
        }

        /// <summary>
        /// Exchange CLA + INS + data, and split the response into its STA and data
        /// </summary>
        public virtual bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] recv_data, ExchangeOptions options)
        {
            byte[] recv;
            sta = 0;
            recv_data = null;
            if (!Exchange(cla, BinUtils.Concat(cmd, send_data), out recv, options))
                return false;
            if (recv == null || recv.Length == 0)
            {
                SetLastDeviceError(DeviceError.ResponseEmpty);
                return false;
            }
            sta = recv[0];
            SetLastDeviceStatus(sta);
            recv_data = BinUtils.Copy(recv, 1);
            return true;
        }

        /// <summary>
        /// Read the descriptor of the device, through the GetData entries of the Control class
        /// </summary>
        public virtual bool ReadDescriptor()
        {
            if (descriptor == null)
                descriptor = new DirectDeviceDescriptor();

            byte[] value;
            if (!Control.GetData(GetData.ProductName, out value))
                return false;

            descriptor.ProductName = StrUtils.ToStr(value);
            descriptor.VendorName = DataString(GetData.VendorName);
            descriptor.OriginalProductName = descriptor.ProductName;
            descriptor.OriginalVendorName = descriptor.VendorName;
            descriptor.FriendlyName = DataString(GetData.FriendlyName);
            if (string.IsNullOrEmpty(descriptor.FriendlyName))
                descriptor.FriendlyName = string.Format("{0} {1}", descriptor.VendorName, descriptor.ProductName).Trim();
            descriptor.SerialNumber = DataString(GetData.SerialNumber);
            descriptor.PnpId = DataString(GetData.PnpId);
            descriptor.Version = DataString(GetData.Version);
            descriptor.FirmwareRevision = DataString(GetData.Revision);
            descriptor.FirmwareName = DataString(GetData.Firmware);
            descriptor.FirmwareBuildDateTime = DataString(GetData.BuildDate);
            descriptor.UniqueId = DataString(GetData.UniqueId);
            descriptor.HardwareReference = DataString(GetData.Hardware);
            if (Control.GetData(GetData.SerialNumberRaw, out value)) descriptor.SerialNumberRaw = value;
            if (Control.GetData(GetData.PnpIdRaw, out value)) descriptor.PnpIdRaw = value;
            if (Control.GetData(GetData.VersionRaw, out value)) descriptor.VersionRaw = value;
            if (Control.ReadFreeRegister((ushort)Configuration.Registers.ConfigId, out value) && value != null && value.Length == 16)
                descriptor.ConfigIdRaw = value;
            return true;
        }

        private string DataString(byte index)
        {
            byte[] value;
            if (!Control.GetData(index, out value) || value == null || value.Length == 0)
                return null;
            return StrUtils.ToStr(value);
        }

        #endregion

        #region Convenience exchanges

        /// <summary>
        /// Exchange CLA + INS + data; true only when the device answers with STA OK
        /// </summary>
        public bool Exchange(byte cla, byte cmd, byte[] send_data, out byte[] recv_data, ExchangeOptions options)
        {
            byte sta;
            if (!Exchange(cla, cmd, send_data, out sta, out recv_data, options))
                return false;
            if (sta != (byte)ProtocolI.STA.OK)
            {
                logger.debug("Device status {0:X02}", sta);
                SetLastDeviceError(DeviceError.Status);
                return false;
            }
            return true;
        }

        public bool Exchange(byte cla, byte[] send, out byte[] recv)
        {
            return Exchange(cla, send, out recv, new ExchangeOptions());
        }

        public bool Exchange(CLA cla, byte[] send, out byte[] recv)
        {
            return Exchange((byte)cla, send, out recv, new ExchangeOptions());
        }

        public bool Exchange(CLA cla, byte cmd, byte[] data = null)
        {
            byte[] recv;
            return Exchange((byte)cla, cmd, data, out recv, new ExchangeOptions());
        }

        #endregion

        #region Errors, statistics, callbacks

        protected void SetLastDeviceError(DeviceError error)
        {
            lastError = error;
        }

        protected void SetLastDeviceStatus(byte status)
        {
            lastStatus = status;
        }

        public DeviceError GetLastError()
        {
            return lastError;
        }

        public ProtocolI.STA GetLastStatus()
        {
            return (ProtocolI.STA)lastStatus;
        }

        protected void BeforeExchange(int bytesSent)
        {
            statCommands++;
            statTxBytes += (uint)bytesSent;
            statWatch.Restart();
        }

        protected void AfterExchange(int bytesReceived)
        {
            statRxBytes += (uint)bytesReceived;
            long ms = statWatch.ElapsedMilliseconds;
            statTotalMs += ms;
            if (ms > statMaxMs)
                statMaxMs = (uint)ms;
        }

        public void GetSessionStatistics(out uint total_commands, out uint total_tx_bytes, out uint total_rx_bytes, out uint avg_response_time, out uint max_response_time)
        {
            total_commands = statCommands;
            total_tx_bytes = statTxBytes;
            total_rx_bytes = statRxBytes;
            avg_response_time = statCommands > 0 ? (uint)(statTotalMs / statCommands) : 0;
            max_response_time = statMaxMs;
        }

        public void SetDeviceLostCallback(DeviceLostCallback callback)
        {
            onDeviceLost = callback;
        }

        #endregion

        #region Enumeration and creation

        /// <summary>
        /// List the devices of the transports selected by mode, as paths for Create
        /// ("pcsc:READER", "virtual:UNIQUEID", "companion:DEVICEID", or a USB device path)
        /// </summary>
        public static List<string> GetList(ListMode mode)
        {
            Logger logger = new Logger(typeof(DirectDevice).FullName, "GetList");
            List<string> result = new List<string>();

            if ((mode & ListMode.ModeUsb) != 0)
                AddToList(logger, result, () => UsbDirect.EnumDevices());
            if ((mode & (ListMode.ModePcsc | ListMode.PcscAllNames)) != 0)
                AddToList(logger, result, () => SCardDirectDevice.EnumDevices(((mode & ListMode.PcscAllNames) != 0) ? null : Library.VeldaNixAndCustomersVendorNames));
            if ((mode & ListMode.ModeCompanion) != 0)
                AddToList(logger, result, () => CompanionDirectDevice.EnumDevices());
            if ((mode & ListMode.ModeVirtual) != 0)
                AddToList(logger, result, () => VirtualDirect.EnumDevices());

            return result;
        }

        private static void AddToList(Logger logger, List<string> result, Func<List<string>> enumerator)
        {
            try
            {
                List<string> list = enumerator();
                if (list != null)
                    result.AddRange(list);
            }
            catch (Exception e)
            {
                logger.warning("Enumeration failed: {0}", e.Message);
            }
        }

        public static DirectDevice Create(List<string> devices, int index, DeviceCreateOptionsE options, BlockingCollection<IncomingEvent> eventQueue)
        {
            if ((devices == null) || (index < 0) || (index >= devices.Count))
                return null;

            string path = devices[index];
            if (path.StartsWith("pcsc:"))
                return new SCardDirectDevice(path.Substring(5), (options & DeviceCreateOptionsE.CCID_FOR_SMARTCARD) != 0);
            if (path.StartsWith("virtual:"))
                return VirtualDirect.GetDevice(path);
            if (path.StartsWith("companion:"))
                return new CompanionDirectDevice(path.Substring(10));
            return new UsbDirectDevice(path, eventQueue);
        }

        /// <summary>
        /// A device that is never open, for the tools that need no hardware
        /// </summary>
        public static DirectDevice CreateDummyDevice()
        {
            return new DummyDevice();
        }

        private class DummyDevice : DirectDevice
        {
            public DummyDevice() : base("dummy")
            {
            }
        }

        #endregion
    }
}
