/*
 * Models one reader device for the service and its JSON form, and drives configuration, key,
 * firmware, UI and diagnostic operations on it through an attached DirectDevice. Factory methods
 * fix the channel and the Pnp/Active/Bound state, and Binding and Status are derived from that
 * state. ShowDeviceData then combines the configured API version with Pnp/Active to decide which
 * descriptive fields the ShouldSerialize methods let through. A DirectDevice is attached at
 * creation, through AssignDirectDevice, or by probing a PC/SC reader in AssignPcscOnlyDevice, and
 * most later methods dereference Direct, so one must be attached first. Configuration writes all
 * go through _WriteConfigWrapper, which calls _WriteConfigCore and then may save history files and
 * reset the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Network;
using VeldaNix.DrariLio.Direct.PCSC;
using VeldaNix.DrariLio.Config;
using Newtonsoft.Json.Linq;
using CompanionService.Rest;
using System.Threading;
using CompanionService.Common;
using RestResponse = CompanionService.Rest.CompanionRestController.RestResponse;

namespace CompanionService.DeviceObjects
{
    /// <summary>
    /// Serialized with Newtonsoft.Json: each public ShouldSerializeX method follows that library's
    /// naming convention and decides per instance whether member X is written.
    /// </summary>
    public class Device : JsonableObject
    {
        /// <summary>
        /// Channel exposes the lowercased member name, so USB is reported as "usb" and Network as
        /// "network".
        /// </summary>
        public enum EChannel
        {
            Unknown,
            Serial,
            USB,
            Network,
            BLE,
            Bridge,
            Virtual
        };
        /// <summary>
        /// Set only by the factory methods; Unknown suppresses both Channel and FriendlyChannel in
        /// the JSON output.
        /// </summary>
        private EChannel _channel;
        /// <summary>
        /// For network devices AssignDescriptor overwrites this with the descriptor's IP address.
        /// </summary>
        public string FriendlyChannel;
        /// <summary>
        /// An explicit status from SetStatus or SetStatusOk; when non-empty it overrides the
        /// state-derived value in Status.
        /// </summary>
        private string _status;
        public string Name;
        public string FriendlyName;
        /// <summary>
        /// Profile reports the lowercased member name, so CCID becomes "ccid".
        /// </summary>
        public enum EProfile
        {
            Unknown,
            Direct,
            CCID,
            HID,
            Comm,
        }
        /// <summary>
        /// Together with _profile_str this backs Profile: the enum wins unless it is Unknown, in
        /// which case the raw marked string is reported.
        /// </summary>
        private EProfile _profile;
        /// <summary>
        /// Holds "!!text!!" for profile strings SetProfile(string) doesn't recognise, and null
        /// otherwise.
        /// </summary>
        private string _profile_str;
        public string PnpId;
        /// <summary>
        /// Mode reports the lowercased member name; GuessModeFromProductId maps product ids onto
        /// these values.
        /// </summary>
        public enum EMode
        {
            Unknown,
            Direct,
            SpringProx,
            PCSC,
            RfidScanner,
            SmartReader,
            Disk,
        }
        /// <summary>
        /// Changed only by SetMode, which ignores Unknown, so once a mode is known it can't be
        /// reset to Unknown.
        /// </summary>
        private EMode _mode;
        /// <summary>
        /// Set by SetMode only for PCSC, SmartReader and RfidScanner; for other modes it stays as
        /// it was and is omitted when null.
        /// </summary>
        public string FriendlyMode { get; private set; }
        /// <summary>
        /// Zero is the "not known" value: ShouldSerializeVendorId and ShouldSerializeProductId omit
        /// a zero id.
        /// </summary>
        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        /// <summary>
        /// The "unknown" defaults are non-empty, so the IsNullOrEmpty checks below keep them in the
        /// output; a field disappears only after a descriptor assigns null or an empty string.
        /// </summary>
        public string VendorName = "unknown";
        public string ProductName = "unknown";
        public string ProductVariant;
        public string SerialNumber;
        public string Version = "unknown";
        public string Firmware = "unknown";
        public string Hardware = "unknown";
        public string Characteristics = "unknown";
        public string UniqueId = "unknown";
        public string ConfigId = "unknown";
        public string Inventory = "unknown";
        public string Location = "unknown";
        public string Application = "unknown";
        public string LicenseKey = "unknown";
        public string LicenseCryptogram = "unknown";
        /// <summary>
        /// Written whenever non-null, independent of ShowDeviceData, unlike most descriptive
        /// fields.
        /// </summary>
        public PcscInfo Pcsc;
        public string HidInstance;
        /// <summary>
        /// SerialPort, IpAddress and IpAddress6 are written whenever non-null, even when
        /// ShowDeviceData hides the other device data.
        /// </summary>
        public string SerialPort;
        public string IpAddress;
        public string IpAddress6;
        public string PhysAddress;
        public string SealSubject;
        public string SealSignature;
        public bool Genuine;

        // Internal fields
        internal string DirectPath;
        /// <summary>
        /// These PnP identifiers are internal and paired with ShouldSerialize methods that return
        /// false.
        /// </summary>
        internal string PcscPnpId;
        internal string HidPnpId;
        internal string CdcPnpId;
        internal LookupSetup.FoundDevice Found;

        /// <summary>
        /// Created in the constructor with the DeviceId, so every log line of this instance carries
        /// that id.
        /// </summary>
        private Logger logger;

        public string DeviceId { get; private set; }

        /// <summary>
        /// Read-only view of _channel; there is no setter, so the channel is fixed by the factory
        /// method that built the device.
        /// </summary>
        public string Channel
        {
            get
            {
                return _channel.ToString().ToLower();
            }
        }

        /// <summary>
        /// An Unknown channel is left out entirely rather than written as "unknown".
        /// </summary>
        public bool ShouldSerializeChannel()
        {
            return _channel != EChannel.Unknown;
        }

        /// <summary>
        /// Needs both a known channel and a FriendlyChannel value; a network descriptor supplies
        /// the latter.
        /// </summary>
        public bool ShouldSerializeFriendlyChannel()
        {
            return (_channel != EChannel.Unknown) && (FriendlyChannel != null);
        }

        /// <summary>
        /// Pnp is tested before Bound; because SetBound throws on Pnp devices and CreatePnp never
        /// sets Bound, a PnP device reads "pnp" and a non-PnP one "bound" or "not-bound".
        /// </summary>
        public string Binding
        {
            get
            {
                if (Pnp)
                    return "pnp";
                if (Bound)
                    return "bound";
                return "not-bound";
            }
        }

        /// <summary>
        /// Precedence: explicit _status, then "ok" for PnP or active devices, then "missing" for
        /// bound devices without a DirectDevice, else "unknown". Example: CreateNonPnp with a null
        /// directDevice and bound=true gives Active=false, Bound=true, so Status is "missing".
        /// </summary>
        public string Status
        {
            get
            {
                if (!string.IsNullOrEmpty(_status))
                    return _status;
                if (Pnp || Active)
                    return "ok";
                if (Bound)
                    return "missing";
                return "unknown";
            }
        }

        /// <summary>
        /// The configured ApiVersion is cast to int and compared with 120: below it every device
        /// shows its data (e.g. 110 gives true); from 120 on, only PnP or active devices do, so a
        /// bound but absent device serializes little beyond ids, channel, binding and status.
        /// </summary>
        private bool ShowDeviceData()
        {
            if ((int)Globals.ServiceConfig.Settings.ApiVersion < 120)
                return true;
            return Pnp || Active;
        }

        public bool ShouldSerializeName()
        {
            return ShowDeviceData();
        }

        /// <summary>
        /// FriendlyName is also suppressed when it equals Name, so the JSON doesn't repeat the same
        /// text twice.
        /// </summary>
        public bool ShouldSerializeFriendlyName()
        {
            return ShowDeviceData() && (FriendlyName != null) && (FriendlyName != Name);
        }

        /// <summary>
        /// Returns the "!!text!!" marker string for unrecognised profiles, or null when no profile
        /// string was ever set.
        /// </summary>
        public string Profile
        {
            get
            {
                if (_profile == EProfile.Unknown)
                    return _profile_str;
                return _profile.ToString().ToLower();
            }
        }

        /// <summary>
        /// Written when the enum is known or an unrecognised string was recorded; a device with no
        /// profile information omits the key.
        /// </summary>
        public bool ShouldSerializeProfile()
        {
            return ShowDeviceData() && ((_profile != EProfile.Unknown) || (_profile_str != null));
        }

        public bool ShouldSerializePnpId()
        {
            return ShowDeviceData() && (PnpId != null);
        }

        /// <summary>
        /// An Unknown mode would read "unknown", but ShouldSerializeMode keeps it out of the JSON.
        /// </summary>
        public string Mode
        {
            get
            {
                return _mode.ToString().ToLower();
            }
        }

        public bool ShouldSerializeMode()
        {
            return ShowDeviceData() && (_mode != EMode.Unknown);
        }

        public bool ShouldSerializeFriendlyMode()
        {
            return ShowDeviceData() && (FriendlyMode != null);
        }

        /// <summary>
        /// Not gated by ShowDeviceData, so ids stay visible even for devices that are bound but
        /// missing.
        /// </summary>
        public bool ShouldSerializeVendorId()
        {
            return VendorId != 0;
        }

        public bool ShouldSerializeProductId()
        {
            return ProductId != 0;
        }

        public bool ShouldSerializeVendorName()
        {
            return ShowDeviceData();
        }

        public bool ShouldSerializeProductName()
        {
            return ShowDeviceData();
        }

        public bool ShouldSerializeProductVariant()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(ProductVariant);
        }

        public bool ShouldSerializeSerialNumber()
        {
            return ShowDeviceData();
        }

        public bool ShouldSerializeVersion()
        {
            return ShowDeviceData();
        }

        public bool ShouldSerializeFirmware()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(Firmware);
        }

        public bool ShouldSerializeHardware()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(Hardware);
        }

        public bool ShouldSerializeCharacteristics()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(Characteristics);
        }

        public bool ShouldSerializeUniqueId()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(UniqueId);
        }

        public bool ShouldSerializeConfigId()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(ConfigId);
        }

        public bool ShouldSerializeInventory()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(Inventory);
        }

        public bool ShouldSerializeLocation()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(Location);
        }

        public bool ShouldSerializeApplication()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(Application);
        }

        public bool ShouldSerializeLicenseKey()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(LicenseKey);
        }

        public bool ShouldSerializeLicenseCryptogram()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(LicenseCryptogram);
        }

        /// <summary>
        /// Only presence matters here; the PcscInfo arrays are filled through SetReader/SetReaders.
        /// </summary>
        public bool ShouldSerializePcsc()
        {
            return this.Pcsc != null;
        }

        public bool ShouldSerializeHidInstance()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(HidInstance);
        }

        public bool ShouldSerializeSerialPort()
        {
            return SerialPort != null;
        }

        public bool ShouldSerializeIpAddress()
        {
            return IpAddress != null;
        }

        public bool ShouldSerializeIpAddress6()
        {
            return IpAddress6 != null;
        }

        public bool ShouldSerializePhysAddress()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(PhysAddress);
        }

        public bool ShouldSerializeSealSubject()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(SealSubject);
        }

        public bool ShouldSerializeSealSignature()
        {
            return ShowDeviceData() && !string.IsNullOrEmpty(SealSignature);
        }

        public bool ShouldSerializeGenuine()
        {
            return ShowDeviceData();
        }

        /// <summary>
        /// Fixed at construction by the factory method; no method changes it afterwards.
        /// </summary>
        internal bool Pnp { get; private set; }

        internal bool ShouldSerializePnp()
        {
            return false;
        }

        /// <summary>
        /// Set by the factories from whether a DirectDevice was supplied, and afterwards only
        /// raised to true by SetActive; no method in this class clears it.
        /// </summary>
        internal bool Active { get; private set; }

        internal bool ShouldSerializeActive()
        {
            return false;
        }

        internal bool Bound { get; private set; }

        internal bool ShouldSerializeBound()
        {
            return false;
        }

        /// <summary>
        /// Only non-PnP devices can be activated by hand; for PnP devices Active comes from the
        /// factory method.
        /// </summary>
        internal void SetActive()
        {
            if (Pnp)
                throw new Exception("Internal consistency check failed, can't activate a PNP device manually");
            Active = true;
        }

        /// <summary>
        /// Requires a non-PnP device that is already active, so callers must call SetActive before
        /// SetBound or the check throws.
        /// </summary>
        internal void SetBound()
        {
            if (Pnp)
                throw new Exception("Internal consistency check failed, can't bind a PNP device");
            if (!Active)
                throw new Exception("Internal consistency check failed, can't bind a non-active device");
            Bound = true;
        }

        /// <summary>
        /// Unlike SetBound this doesn't require Active, so a missing device can still be unbound.
        /// </summary>
        internal void SetNotBound()
        {
            if (Pnp)
                throw new Exception("Internal consistency check failed, can't unbind a PNP device");
            Bound = false;
        }

        internal bool ShouldSerializeDirectPath()
        {
            return false;
        }

        internal bool ShouldSerializePcscPnpId()
        {
            return false;
        }

        /// <summary>
        /// The live connection used by almost every operation below; it is null when no device was
        /// supplied or after a failed PC/SC probe.
        /// </summary>
        internal DirectDevice Direct { get; private set; }

        internal bool ShouldSerializeDirect()
        {
            return false;
        }

        /// <summary>
        /// Set to true by AssignPcscOnlyDevice before probing and left true even when the probe
        /// fails.
        /// </summary>
        internal bool PcscOnlyDevice { get; private set; }

        internal bool ShouldSerializePcscOnlyDevice()
        {
            return false;
        }

        internal bool ShouldSerializeHidPnpId()
        {
            return false;
        }

        internal bool ShouldSerializeCdcPnpId()
        {
            return false;
        }

        internal bool ShouldSerializeFound()
        {
            return false;
        }

        /// <summary>
        /// Private so that instances are only created through the CreatePnp/CreateNonPnp factories,
        /// which set the state flags.
        /// </summary>
        private Device(string DeviceId)
        {
            this.logger = new Logger(this, DeviceId);
            this.DeviceId = DeviceId;
        }

        /// <summary>
        /// Without a DirectDevice, Active stays false; Status still reads "ok" because Pnp alone
        /// satisfies that branch.
        /// </summary>
        public static Device CreatePnp(EChannel Channel, string DeviceId)
        {
            return new Device(DeviceId)
            {
                _channel = Channel,
                Pnp = true
            };
        }

        /// <summary>
        /// Active mirrors whether directDevice is non-null, so passing null yields an inactive PnP
        /// device.
        /// </summary>
        public static Device CreatePnp(EChannel Channel, string DeviceId, DirectDevice directDevice)
        {
            return new Device(DeviceId)
            {
                _channel = Channel,
                Pnp = true,
                Active = (directDevice != null),
                Direct = directDevice
            };
        }

        /// <summary>
        /// The bound flag is taken as given, without SetBound's checks, so a device can be bound
        /// and inactive at once, which Status reports as "missing".
        /// </summary>
        public static Device CreateNonPnp(EChannel Channel, string DeviceId, DirectDevice directDevice, bool bound)
        {
            return new Device(DeviceId)
            {
                _channel = Channel,
                Pnp = false,
                Bound = bound,
                Active = (directDevice != null),
                Direct = directDevice
            };
        }

        /// <summary>
        /// Replaces Direct without touching Active or Bound; a null directDevice fails on the
        /// GetType call used for logging.
        /// </summary>
        internal void AssignDirectDevice(DirectDevice directDevice)
        {
            this.logger.debug("Associating the Companion Service device to a Direct device...");
            this.logger.debug("\tType of Direct device={0}", directDevice.GetType().ToString());
            this.Direct = directDevice;
        }

        /// <summary>
        /// Bit flags interpreted by _WriteConfigCore and _WriteConfigWrapper. WriteOnlyIndividuals
        /// is checked before DontBlankBeforeWrite, so when both are set the factory restore is
        /// skipped via the first branch. DontResetAfterWrite only avoids the reset when nothing was
        /// written.
        /// </summary>
        [Flags]
        public enum WriteConfigFlags
        {
            PreserveIndividuals = 0x01,
            WriteOnlyIndividuals = 0x02,
            DontBlankBeforeWrite = 0x10,
            DontComputeGuid = 0x20,
            DontResetAfterWrite = 0x80,
        }

        /// <summary>
        /// Opens the reader as an SCardDirectDevice and probes it; only a LIKELY_DIRECT result
        /// reads the descriptor, derives PnpId/VendorId/ProductId and explores the underlying
        /// device, then returns true. probeResult is always assigned, NOT_DIRECT when Open fails.
        /// Direct is closed in both outcomes but disposed and set to null only on failure.
        /// </summary>
        internal bool AssignPcscOnlyDevice(DeviceListObject devices, string readerName, out SCardDirectDevice.ProbeResultE probeResult)
        {
            bool ret = false;
            this.PcscOnlyDevice = true;

            this.logger.debug("Associating the Companion Service device to a PC/SC-only device...");

            this.Direct = new SCardDirectDevice(readerName);

            // When the reader can't be opened no probe runs and the outcome is reported as
            // NOT_DIRECT.
            if (this.Direct.Open())
            {
                probeResult = ((SCardDirectDevice)this.Direct).Probe();
                this.logger.trace("Status of PC/SC device: {0}", probeResult.ToString());

                // Every other probe outcome leaves ret false, so the device is closed and then
                // disposed below.
                if (probeResult == SCardDirectDevice.ProbeResultE.LIKELY_DIRECT)
                {
                    // Version and PnpId come straight from the freshly read descriptor; the try
                    // block below then rewrites PnpId.
                    this.Direct.ReadDescriptor();

                    this.Version = this.Direct.Descriptor.Version;
                    this.PnpId = this.Direct.Descriptor.PnpId;

                    // HexToBytes runs inside this try, so a PnpId that isn't valid hex is kept as
                    // read and VendorId/ProductId keep their previous values.
                    try
                    {
                        // Buffer holds the original PnpId bytes; all length tests below use this
                        // original length, even after the string gets a prefix.
                        byte[] Buffer = BinConvert.HexToBytes(this.PnpId);
                        if ((Buffer.Length == 4) || (Buffer.Length == 6))
                        {
                            // Ids of 4 or 6 bytes get a leading "02". Example: "12345678" (4
                            // bytes) becomes "0212345678".
                            this.PnpId = String.Format("{0:X02}", 2) + this.PnpId;
                        }
                        // Ids of 4 or 5 bytes get two-digit major and minor numbers from Version
                        // appended. Example: Version "1.7.3" appends "0107", so "12345678" ends as
                        // "02123456780107"; a segment that doesn't parse contributes "00".
                        if ((Buffer.Length == 4) || (Buffer.Length == 5))
                        {
                            String[] SW_Segments = this.Version.Split(new Char[] { '.' });
                            if (SW_Segments.Length >= 2)
                            {
                                int major;
                                Int32.TryParse(SW_Segments[0], out major);
                                int minor;
                                Int32.TryParse(SW_Segments[1], out minor);
                                this.PnpId += major.ToString("00") + minor.ToString("00");
                            }
                        }

                        // 4- and 6-byte ids hold the vendor in bytes 0-1 and the product in bytes
                        // 2-3; 5- and 7-byte ids carry one leading byte, so the fields shift by
                        // one. Example: 12 34 56 78 gives VendorId 0x1234 and ProductId 0x5678.
                        if ((Buffer.Length == 4) || (Buffer.Length == 6))
                        {
                            this.VendorId = (Buffer[0] << 8) + Buffer[1];
                            this.ProductId = (Buffer[2] << 8) + Buffer[3];
                        }
                        else if ((Buffer.Length == 5) || (Buffer.Length == 7))
                        {
                            this.VendorId = (Buffer[1] << 8) + Buffer[2];
                            this.ProductId = (Buffer[3] << 8) + Buffer[4];
                        }
                    }
                    catch { }

                    // Called while Direct is still open; the Close below happens only after the
                    // exploration returns.
                    devices.ExploreUnderlyingDevice(this);

                    ret = true;
                }

                this.logger.debug("Closing the PC/SC Direct device");
                this.Direct.Close();
            }
            else
            {
                probeResult = SCardDirectDevice.ProbeResultE.NOT_DIRECT;
            }


            // On failure the SCardDirectDevice is disposed and Direct cleared, so later calls on
            // this Device see no device.
            if (!ret)
            {
                this.logger.debug("Disposing the PC/SC Direct device");
                this.Direct.Dispose();
                this.Direct = null;
            }

            return ret;
        }

        /// <summary>
        /// Copies every descriptor field over the current values, replacing the "unknown" defaults;
        /// null or empty values then hide the matching fields in the JSON. The profile goes through
        /// SetProfile(string), so unrecognised names end up as "!!name!!".
        /// </summary>
        public void AssignDescriptor(DirectDevice.DirectDeviceDescriptor descriptor)
        {
            this.ConfigId = descriptor.ConfigId;
            this.ProductId = descriptor.ProductId;
            this.VendorId = descriptor.VendorId;
            this.PnpId = descriptor.PnpId;
            this.SetProfile(descriptor.Profile);
            this.Version = descriptor.Version;
            this.SerialNumber = descriptor.SerialNumber;
            this.Hardware = descriptor.HardwareReference;
            this.Firmware = descriptor.FirmwareName;

            this.FriendlyName = descriptor.FriendlyName;
            this.ProductVariant = descriptor.ProductVariant;
            this.ProductName = descriptor.ProductName;
            this.VendorName = descriptor.VendorName;

            this.UniqueId = descriptor.UniqueId;
        }

        /// <summary>
        /// The base overload is called first, then the network fields are added; FriendlyChannel is
        /// set to the IP address so it shows next to the "network" channel.
        /// </summary>
        public void AssignDescriptor(NetworkDirectDevice.NetworkDirectDeviceDescriptor descriptor)
        {
            this.AssignDescriptor(descriptor as DirectDevice.DirectDeviceDescriptor);

            this.PhysAddress = descriptor.EthernetAddress;
            this.IpAddress = descriptor.IpAddress;
            this.FriendlyChannel = this.IpAddress;
        }

        /// <summary>
        /// Expects a JSON object of hex key slot to hex value; a null value is passed on as a null
        /// key. Later entries with the same slot replace earlier ones. Invalid JSON returns false
        /// with nothing written, and an empty string returns true with nothing written.
        /// </summary>
        public bool WriteAtecc(string json)
        {
            var values = new Dictionary<byte, byte[]>();

            if (!String.IsNullOrEmpty(json))
            {
                logger.debug("Reading the configuration from input JSON");

                Dictionary<String, String> items = null;
                try
                {
                    items = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<String, String>>(json);
                }
                catch { }
                if (items == null)
                {
                    logger.trace("WriteAtecc: bad data");
                    return false;
                }

                foreach (KeyValuePair<string, string> kvp in items)
                {
                    byte key = BinConvert.HexToByte(kvp.Key);
                    byte[] value = null;
                    if (kvp.Value != null)
                        value = BinConvert.HexToBytes(kvp.Value);

                    values[key] = value;
                }
            }
            else
            {
                logger.debug("Empty configuration");
            }

            bool ret = true;
            // Stops at the first slot the device rejects; slots already written stay written, and
            // which slots came first depends on dictionary order.
            foreach (var publicKey in values)
            {
                if (!Direct.AtCrypto.SetEccPrivateKey(publicKey.Key, publicKey.Value, true))
                {
                    ret = false;
                    break;
                }
            }

            return ret;
        }

        public bool BlankAtecc()
        {
            return Direct.AtCrypto.Blank(DirectDevice.AtCryptoI.Chip.ATECC);
        }

        /// <summary>
        /// Queries the 14 slots 00 through 0D; slots whose read fails or returns null are left out,
        /// so the JSON holds only readable public keys keyed by hex slot number.
        /// </summary>
        public string ReadAteccPublicKeys()
        {
            var ret = new JObject();

            const int count = 0x0D;
            for (byte key_number = 0; key_number <= count; key_number++)
            {
                byte[] value;

                if (Direct.AtCrypto.GetEccPublicKey(key_number, out value))
                {
                    if (value != null)
                    {
                        var entry = new JProperty(BinConvert.ToHex(key_number), BinConvert.ToHex(value));
                        ret.Add(entry);
                    }
                }
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(ret, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Maps a device status code to a readable message; codes not listed here fall back to the
        /// enum member name.
        /// </summary>
        private string GuessStatusMessage(DirectDevice.ProtocolI.STA lastStatus)
        {
            switch (lastStatus)
            {
                case DirectDevice.ProtocolI.STA.OK:
                    return T._("No error");

                case DirectDevice.ProtocolI.STA.ERR_BAD_PARAM_DATA:
                    return T._("Device rejected our data");

                case DirectDevice.ProtocolI.STA.ERR_BAD_PARAM_P1P2:
                    return T._("Device rejected our parameters");

                case DirectDevice.ProtocolI.STA.ERR_BAD_LENGTH:
                    return T._("Device rejected our length");

                case DirectDevice.ProtocolI.STA.ERR_BAD_INS:
                    return T._("Device rejected our INStruction");

                case DirectDevice.ProtocolI.STA.ERR_AUTH_ERROR:
                    return T._("Device authentication error");

                case DirectDevice.ProtocolI.STA.ERR_PROTOCOL:
                    return T._("Device reported a protocol violation");

                case DirectDevice.ProtocolI.STA.ERR_OVERFLOW:
                    return T._("Device reported a buffer overflow");

                case DirectDevice.ProtocolI.STA.ERR_INTERNAL:
                    return T._("Device reported an internal error");

                case DirectDevice.ProtocolI.STA.ERR_BAD_CLA:
                    return T._("Device rejected our CLAss");

                case DirectDevice.ProtocolI.STA.ERR_BUSY:
                    return T._("Device is busy");

                case DirectDevice.ProtocolI.STA.ERR_CANCELLED:
                    return T._("Operation cancelled on device");

                case DirectDevice.ProtocolI.STA.ERR_ACCESS_DENIED:
                    return T._("Device access denied");

                case DirectDevice.ProtocolI.STA.ERR_EXEC_ERROR:
                    return T._("Device reported an execution error");

                case DirectDevice.ProtocolI.STA.ERR_UNEXPECTED_TIME_EXTENSION:
                    return T._("Protocol violation - Unexpected time extension");

                case DirectDevice.ProtocolI.STA.ERR_UNEXPECTED_CHAINING:
                    return T._("Protocol violation - Unexpected chaining");

                default:
                    return lastStatus.ToString();
            }
        }

        /// <summary>
        /// A None, OK or Status error carries its meaning in the status byte, so those cases defer
        /// to GuessStatusMessage; any other unlisted error is reported by its enum name.
        /// </summary>
        private string GuessErrorMessage(DirectDevice.DeviceError lastError, DirectDevice.ProtocolI.STA lastStatus)
        {
            switch (lastError)
            {
                case DirectDevice.DeviceError.None:
                case DirectDevice.DeviceError.OK:
                case DirectDevice.DeviceError.Status:

                    return GuessStatusMessage(lastStatus);

                case DirectDevice.DeviceError.Closed:

                    return T._("The communication channel is closed");

                case DirectDevice.DeviceError.IO:

                    return T._("A communication error as occurred");

                case DirectDevice.DeviceError.Device:

                    return T._("Protocol violation - Device error");

                case DirectDevice.DeviceError.Length:

                    return T._("Protocol violation - Response truncated");

                case DirectDevice.DeviceError.Empty:

                    return T._("Protocol violation - Response empty");

                case DirectDevice.DeviceError.BadStructure:

                    return T._("Protocol violation - Response is invalid");

                case DirectDevice.DeviceError.NotImplemented:

                    return T._("Internal error - Function not implemented");

            }

            return lastError.ToString();
        }

        /// <summary>
        /// Reads the last error and status that Direct recorded, so it describes the most recent
        /// failed exchange only when called right after that failure.
        /// </summary>
        public string GuessErrorMessage()
        {
            DirectDevice.DeviceError lastError = Direct.GetLastError();
            DirectDevice.ProtocolI.STA lastStatus = Direct.GetLastStatus();

            var ret = GuessErrorMessage(lastError, lastStatus);
            logger.debug("Error {0:X02}, Status {1:X02} -> Message: {2}", (byte)lastError, (byte)lastStatus, ret);

            return ret;
        }

        /// <summary>
        /// Walks the individual registers except 0200, which _WriteConfigCore uses for the
        /// configuration id; registers that fail to read or come back empty are omitted from the
        /// resulting JSON.
        /// </summary>
        public string ReadDeviceSpecificConfig()
        {
            var ret = new JObject();
            byte[] value;

            logger.debug("Reading current individuals registers");

            foreach (DirectDevice.Configuration.Registers reg in DirectDevice.Configuration.IndividualRegisters)
            {
                if ((ushort)reg == 0x0200)
                    continue;

                if (Direct.Control.ReadFreeRegister((ushort)reg, out value))
                {
                    if ((value != null) && (value.Length > 0))
                    {
                        logger.debug("\t{0:X04}={1}", (ushort)reg, BinConvert.ToHex(value));
                        var entry = new JProperty(BinConvert.ToHex((ushort)reg), BinConvert.ToHex(value));
                        ret.Add(entry);
                    }
                }
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(ret, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Order of work: validate register numbers, apply the flag-dependent restore or checks,
        /// derive the new ConfigId, write SAM AV symmetric keys, SAM AV RSA keys, ATECC keys, PKI
        /// certificates, then registers. Any failure returns false at once, leaving earlier writes
        /// on the device. resetRequired becomes true after each successful write.
        /// </summary>
        bool _WriteConfigCore(ConfigData configData, WriteConfigFlags writeFlags, out bool resetRequired, out byte[] newConfigGuid, out Dictionary<string, string> detailedOutput, out string errorMsg)
        {
            resetRequired = false;
            newConfigGuid = null;
            detailedOutput = new Dictionary<string, string>();

            // Stays false, so detailedOutput records placeholders instead of key material for
            // every key written below.
            var includeSecretData = false;

            var registers = configData.GetRegisters2();

            // Runs before anything is written: one register outside 0200-03FF, such as 0400,
            // rejects the whole configuration without touching the device.
            foreach (var entry in registers)
            {
                if ((entry.Key < 0x0200) || (entry.Key > 0x03FF))
                {
                    logger.debug("Not allowed to write register {0:X04} (allowed range is 0200-03FF)", entry.Key);
                    errorMsg = T._("Only registers 0200 to 03FF can be written");
                    return false;
                }
            }

            // With the individuals-only flag every register must belong to IndividualRegisters and
            // no keys or certificates may be present; the factory restore is skipped in this mode.
            if ((writeFlags & WriteConfigFlags.WriteOnlyIndividuals) != 0)
            {
                logger.debug("Writing only individual registers");

                foreach (var entry in registers)
                {
                    if (!DirectDevice.Configuration.IndividualRegisters.Contains((DirectDevice.Configuration.Registers)entry.Key))
                    {
                        logger.debug("Not allowed to write register {0:X04} with the 'individual' flag set", entry.Key);
                        errorMsg = T._("Non-invididual registers can't be written using this method");
                        return false;
                    }
                }

                if ((configData.GetSamAvEntries().Count > 0) || (configData.GetSamAvRsaEntries().Count > 0) || (configData.GetAtEccEntries().Count > 0) || (configData.GetPkiCertificatesEntries().Count > 0))
                {
                    logger.debug("Not allowed to write keys or certificates with the 'individual' flag set");
                    errorMsg = T._("Keys and certificates can't be written using this method");
                    return false;
                }
            }
            else if ((writeFlags & WriteConfigFlags.DontBlankBeforeWrite) != 0)
            {
                logger.debug("Preserving current config - don't restoring out-of-factory configuration");
            }
            else
            {
                logger.debug("Restoring out-of-factory configuration");

                if (!Direct.Control.LoadFactoryConfig((writeFlags & WriteConfigFlags.PreserveIndividuals) != 0))
                {
                    logger.trace("Failed to load factory config");
                    // The error text starts from the last device error and is then refined from
                    // bit 0 of register 0100: a clear bit or an empty value replaces it with a
                    // manufacturing message.
                    errorMsg = GuessErrorMessage();

                    byte[] value;
                    if (Direct.Control.ReadRegister(0x0100, out value))
                    {
                        if ((value != null) && (value.Length >= 1))
                        {
                            if ((value[0] & 0x01) == 0)
                            {
                                logger.warning("The lock factory config fuse is not set");
                                errorMsg = T._("Factory configuration not set") + " - " + T._("Device has not been manufactured correctly");
                            }
                        }
                        else
                        {
                            logger.warning("The fuse register is empty");
                            errorMsg = T._("Fuse register is empty") + " - " + T._("Device has not been manufactured correctly");
                        }
                    }
                    else
                    {
                        logger.warning("The fuse register is not readable");
                    }


                    // When the setting allows it, each register 0200 through 03FF (512 registers)
                    // is written with null, skipping individual registers if PreserveIndividuals
                    // is set; the first failing erase aborts the write. Without the setting the
                    // write fails here.
                    if (Globals.ServiceConfig.Settings.OvercomeDevicesNotFactoryReady)
                    {
                        logger.info("Overcoming the issue - Clearing the registers manually");

                        for (ushort writeReg = 0x200; writeReg <= 0x03ff; writeReg++)
                        {
                            if (DirectDevice.Configuration.IndividualRegisters.Contains((DirectDevice.Configuration.Registers)writeReg))
                            {
                                if ((writeFlags & WriteConfigFlags.PreserveIndividuals) != 0)
                                {
                                    logger.debug("\t{0:X04}: preserved", writeReg);
                                    continue;
                                }
                            }
                            else
                            {
                                if ((writeFlags & WriteConfigFlags.WriteOnlyIndividuals) != 0)
                                {
                                    logger.debug("\t{0:X04}: not individual", writeReg);
                                    continue;
                                }
                            }

                            logger.debug("\t{0:X04}=(empty)", writeReg);

                            if (!Direct.Control.WriteRegister(writeReg, null))
                            {
                                logger.error("Failed to erase register {0:X04}", writeReg);
                                errorMsg = T._("Failed to erase a register") + " - " + GuessErrorMessage();
                                return false;
                            }
                        }
                    }
                    else
                    {
                        logger.error("Device has not undergone the factory process");
                        errorMsg = T._("Out-of-factory configuration not set") + " - " + T._("Device has not been manufactured correctly");
                        return false;
                    }
                }
            }

            // newConfigGuid starts as the factory ConfigId read from register 0200, or null when
            // it can't be read. A client-supplied 0200 wins over it; otherwise a new id may be
            // computed by hashing.
            if ((writeFlags & WriteConfigFlags.DontComputeGuid) == 0)
            {
                logger.debug("Reading the out-of-factory ConfigId");

                byte[] factoryConfigGuid;
                if (!Direct.Control.ReadFreeRegister(0x0200, out factoryConfigGuid))
                    factoryConfigGuid = null;
                if (factoryConfigGuid != null)
                {
                    factoryConfigGuid = BinUtils.EnsureSize(factoryConfigGuid, 16, 16);
                    logger.trace("Out-of-factory ConfigId={0}", CompanionServiceUtils.ComputeGuid(factoryConfigGuid));
                }

                newConfigGuid = factoryConfigGuid;

                // With an empty register set, as from BlankConfig, newConfigGuid stays the factory
                // ConfigId and register 0200 isn't written.
                if (registers.Count > 0)
                {
                    if (registers.ContainsKey(0x0200))
                    {
                        newConfigGuid = registers[0x0200];
                        logger.trace("ConfigId set to {0} by the client application", CompanionServiceUtils.ComputeGuid(newConfigGuid));
                    }
                    else
                    {
                        // Hash input: the big-endian word 0200 and the factory id, then each
                        // non-individual register as big-endian number followed by its value, in
                        // the enumeration order of the registers dictionary. Example: one register
                        // 0210=AB feeds 02 00, factory id, 02 10, AB.
                        var md5 = new MD5();
                        bool ok = false;

                        if (factoryConfigGuid != null)
                        {
                            md5.Update(BinUtils.FromWord(0x0200, BinUtils.Endianness.BIG_ENDIAN));
                            md5.Update(factoryConfigGuid);
                        }

                        foreach (var entry in registers)
                        {
                            if (entry.Key == 0x0200)
                                continue;

                            if (DirectDevice.Configuration.IndividualRegisters.Contains((DirectDevice.Configuration.Registers)entry.Key))
                                continue;

                            md5.Update(BinUtils.FromWord(entry.Key, BinUtils.Endianness.BIG_ENDIAN));
                            md5.Update(entry.Value);
                            ok = true;
                        }

                        // Only when at least one non-individual register was hashed does the
                        // result become the new id; it is stored into registers[0200] so the
                        // register loop below writes it to the device.
                        if (ok)
                        {
                            newConfigGuid = md5.Final();
                            logger.trace("New ConfigId={0}", CompanionServiceUtils.ComputeGuid(newConfigGuid));
                            registers[0x0200] = newConfigGuid;
                        }
                        else
                        {
                            logger.trace("ConfigId is empty");
                        }
                    }
                }
            }

            // Symmetric key entries 00-7F are accepted; the number check sits inside the loop, so
            // an entry of 80 or above fails only after the entries before it were written.
            var symAvKeyEntries = configData.GetSamAvEntries();
            if (symAvKeyEntries.Count > 0)
            {
                logger.trace("Writing symmetric keys in the SAM AV...");

                foreach (var entry in symAvKeyEntries)
                {
                    logger.debug("\t{0:X02}=** SECRET KEY HIDDEN **", entry.Key);
                    if (entry.Key >= 0x80)
                    {
                        logger.error("Forbidden SAM AV symmetric key number {0:X02}", entry.Key);
                        errorMsg = T._("Only SAM symmetric key enties 00 to 7F can be written");
                        return false;
                    }

                    if (!Direct.SamAv.SetKeyEntry(entry.Key, entry.Value, true))
                    {
                        logger.error("Failed to write SAM AV symmetric key {0:X02}", entry.Key);
                        errorMsg = T._("Failed to write a SAM AV symmetric key entry") + " - " + GuessErrorMessage();
                        return false;
                    }

                    if (includeSecretData)
                    {
                        detailedOutput[string.Format("SAMAV_{0:X02}", entry.Key)] = BinConvert.ToHex(entry.Value);
                    }
                    else
                    {
                        detailedOutput[string.Format("SAMAV_{0:X02}", entry.Key)] = "** SECRET KEY HIDDEN **";
                    }
                    resetRequired = true;
                }
            }

            // RSA entries are limited to numbers 00-02 and written as private keys; like the
            // symmetric keys, a bad number is detected only when its turn comes.
            var samAvRsaEntries = configData.GetSamAvRsaEntries();
            if (samAvRsaEntries.Count > 0)
            {
                logger.trace("Writing RSA keys in the SAM AV...");

                foreach (var entry in samAvRsaEntries)
                {
                    logger.debug("\t{0:X02}=** PRIVATE KEY HIDDEN **", entry.Key);
                    if (entry.Key >= 0x03)
                    {
                        logger.error("Forbidden SAM RSA AV key number {0:X02}", entry.Key);
                        errorMsg = T._("Only SAM RSA key entries 00 to 02 can be written");
                        return false;
                    }

                    if (!Direct.SamAv.PkiSetPrivateKey(entry.Key, entry.Value))
                    {
                        logger.error("Failed to write SAM AV RSA key {0:X02}", entry.Key);
                        errorMsg = T._("Failed to write a SAM AV RSA key entry") + " - " + GuessErrorMessage();
                        return false;
                    }

                    if (includeSecretData)
                    {
                        detailedOutput[string.Format("SAMAV_RSA_{0:X02}", entry.Key)] = BinConvert.ToHex(entry.Value);
                    }
                    else
                    {
                        detailedOutput[string.Format("SAMAV_RSA_{0:X02}", entry.Key)] = "** PRIVATE KEY HIDDEN **";
                    }
                    resetRequired = true;
                }
            }

            // ATECC entries 00-0D match the 14 slots ReadAteccPublicKeys reads back.
            var atEccEntries = configData.GetAtEccEntries();
            if (atEccEntries.Count > 0)
            {
                logger.trace("Writing ECC keys in the ATECC...");

                foreach (var entry in atEccEntries)
                {
                    logger.debug("\t{0:X02}=** PRIVATE KEY HIDDEN **", entry.Key);
                    if (entry.Key >= 0x0E)
                    {
                        logger.error("Forbidden ATECC key number {0:X02}", entry.Key);
                        errorMsg = T._("Only ATECC key entries 00 to 0D can be written");
                        return false;
                    }

                    if (!Direct.AtCrypto.SetEccPrivateKey(entry.Key, entry.Value, true))
                    {
                        logger.error("Failed to write ATECC key {0:X02}", entry.Key);
                        errorMsg = T._("Failed to write a ATECC key entry") + " - " + GuessErrorMessage();
                        return false;
                    }

                    if (includeSecretData)
                    {
                        detailedOutput[string.Format("ATECC_{0:X02}", entry.Key)] = BinConvert.ToHex(entry.Value);
                    }
                    else
                    {
                        detailedOutput[string.Format("ATECC_{0:X02}", entry.Key)] = "** PRIVATE KEY HIDDEN **";
                    }
                    resetRequired = true;
                }
            }

            // Certificates have no number limit here, and their full hex value goes into
            // detailedOutput because certificates aren't masked.
            var pkiEntries = configData.GetPkiCertificatesEntries();
            if (pkiEntries.Count > 0)
            {
                logger.trace("Writing PKI certificates...");

                foreach (var entry in pkiEntries)
                {
                    logger.debug("\t{0:X02}={1}", entry.Key, BinConvert.ToHex(entry.Value));
                    if (!Direct.Control.WritePkiCertificate(entry.Key, entry.Value))
                    {
                        logger.error("Failed to write PKI certificate {0:X02}", entry.Key);
                        errorMsg = T._("Failed to write a PKI certificate") + " - " + GuessErrorMessage();
                        return false;
                    }

                    detailedOutput[string.Format("PKI_CERT{0:X02}", entry.Key)] = BinConvert.ToHex(entry.Value);
                    resetRequired = true;
                }
            }


            // Runs last so the computed ConfigId in 0200 is included. Individual registers are
            // skipped when PreserveIndividuals is set, non-individual ones when
            // WriteOnlyIndividuals is set.
            if (registers.Count > 0)
            {
                logger.debug("Writing configuration registers");

                foreach (var entry in registers)
                {

                    if (DirectDevice.Configuration.IndividualRegisters.Contains((DirectDevice.Configuration.Registers)entry.Key))
                    {
                        if ((writeFlags & WriteConfigFlags.PreserveIndividuals) != 0)
                        {
                            logger.debug("\t{0:X04}: preserved", entry.Key);
                            continue;
                        }
                    }
                    else
                    {
                        if ((writeFlags & WriteConfigFlags.WriteOnlyIndividuals) != 0)
                        {
                            logger.debug("\t{0:X04}: not individual", entry.Key);
                            continue;
                        }
                    }

                    logger.debug("\t{0:X04}={1}", entry.Key, BinConvert.ToHex(entry.Value));

                    if (!Direct.Control.WriteRegister(entry.Key, entry.Value))
                    {
                        logger.error("Failed to write register {0:X04}", entry.Key);
                        errorMsg = T._("Failed to write a register") + " - " + GuessErrorMessage();
                        return false;
                    }

                    detailedOutput[string.Format("{0:X04}", entry.Key)] = BinConvert.ToHex(entry.Value);
                    resetRequired = true;
                }
            }

            // errorMsg is cleared only on success; every failure path above sets it before
            // returning.
            errorMsg = null;
            return true;
        }

        /// <summary>
        /// Wraps _WriteConfigCore: an exception there is logged and counts as failure. On success
        /// with a known ConfigId it builds configInfo and, if enabled, writes history files. It
        /// then resets the device when required, even after a failed write.
        /// </summary>
        bool _WriteConfigWrapper(ConfigData configData, WriteConfigFlags writeFlags, out bool deviceResetting, out CompanionRestData.ConfigInfo configInfo, out string errorMsg)
        {
            logger.debug("Writing the configuration...");

            bool ret = false;
            DateTime now = DateTime.Now;

            bool resetRequired = false;
            byte[] newConfigGuid = null;
            Dictionary<string, string> detailedOutput = null;
            configInfo = null;
            errorMsg = null;

            try
            {
                // The out variables are shared with the core, so values it stored before an
                // exception, such as resetRequired, remain visible below.
                ret = _WriteConfigCore(configData, writeFlags, out resetRequired, out newConfigGuid, out detailedOutput, out errorMsg);
            }
            catch (Exception ex)
            {
                logger.error("Unhandled exception in WriteConfigCore");
                logger.error(ex.Message);
            }

            // Without a ConfigId, e.g. when register 0200 couldn't be read and none was computed,
            // configInfo stays null even though the write succeeded.
            if (ret && (newConfigGuid != null))
            {
                configInfo = new CompanionRestData.ConfigInfo();
                configInfo.ConfigId = CompanionServiceUtils.ComputeGuid(newConfigGuid);

                if (Globals.ServiceConfig.SaveConfigHistory)
                {
                    try
                    {
                        // Name pattern "<ConfigId>_yyyyMMdd-HHmmss.json". Each of the three
                        // history saves has its own try, so a failing file doesn't prevent the
                        // others or change the result.
                        var filename = string.Format(String.Format("{0}_{1}.json", configInfo.ConfigId, now.ToString("yyyyMMdd-HHmmss")));
                        filename = System.IO.Path.Combine(Globals.ServiceConfig.ConfigHistoryDirectory, filename);
                        logger.trace("Writing configuration file in {0}", filename);
                        configData.SaveToFileJSON(filename, true);
                    }
                    catch (Exception ex)
                    {
                        logger.error(ex.Message);
                    }

                    try
                    {
                        // The .cfg dump lists detailedOutput as sorted "key=value" lines, e.g.
                        // "0210=AB" or "ATECC_01=** PRIVATE KEY HIDDEN **", so key material never
                        // reaches this file.
                        var filename = string.Format(String.Format("{0}_{1}.cfg", configInfo.ConfigId, now.ToString("yyyyMMdd-HHmmss")));
                        filename = System.IO.Path.Combine(Globals.ServiceConfig.ConfigHistoryDirectory, filename);
                        logger.trace("Writing configuration dump in {0}", filename);

                        List<string> lines = new List<string>();
                        foreach (var entry in detailedOutput)
                        {
                            lines.Add(string.Format("{0}={1}", entry.Key, entry.Value));
                        }
                        lines.Sort();
                        System.IO.File.WriteAllLines(filename, lines);
                    }
                    catch (Exception ex)
                    {
                        logger.error(ex.Message);
                    }

                    try
                    {
                        logger.trace("Remembering configuration event in {0}", Globals.ServiceConfig.ConfigHistoryCSVFile);

                        // Appends one semicolon-separated line: date, time, serial number, raw hex
                        // of the id, and the ConfigId string.
                        List<string> colons = new List<string>();
                        colons.Add(now.ToString("yyyy-MM-dd"));
                        colons.Add(now.ToString("HH:mm:ss"));
                        colons.Add(SerialNumber);
                        colons.Add(BinConvert.ToHex(newConfigGuid));
                        colons.Add(configInfo.ConfigId);

                        List<string> csvRecord = new List<string>();
                        csvRecord.Add(string.Join(";", colons));
                        System.IO.File.AppendAllLines(Globals.ServiceConfig.ConfigHistoryCSVFile, csvRecord);
                    }
                    catch (Exception ex)
                    {
                        logger.error(ex.Message);
                    }
                }
            }

            // The device is reset unless DontResetAfterWrite is set and nothing was written.
            // Example: BlankConfig without that flag writes nothing yet still resets. Exceptions
            // from Reset are ignored because deviceResetting is already set.
            if (resetRequired || ((writeFlags & WriteConfigFlags.DontResetAfterWrite) == 0))
            {
                logger.debug("Resetting the device...");
                deviceResetting = true;
                try
                {
                    Direct.Control.Reset();
                }
                catch { }
            }
            else
            {
                deviceResetting = false;
            }

            return ret;
        }

        /// <summary>
        /// An unparsable JSON string fails before the device is contacted, with deviceResetting
        /// false and configInfo null.
        /// </summary>
        public bool WriteConfig(string jsonString, WriteConfigFlags writeFlags, out bool deviceResetting, out CompanionRestData.ConfigInfo configInfo, out string errorMsg)
        {
            logger.debug("Reading the configuration from input JSON");

            ConfigData configData = ConfigData.LoadFromJSON(jsonString, "");
            if (configData == null)
            {
                errorMsg = T._("JSON object is invalid");
                deviceResetting = false;
                configInfo = null;
                return false;
            }

            return _WriteConfigWrapper(configData, writeFlags, out deviceResetting, out configInfo, out errorMsg);
        }

        /// <summary>
        /// An empty ConfigData means only the flag-driven factory restore runs; the reported
        /// ConfigId is then the factory one read from register 0200.
        /// </summary>
        public bool BlankConfig(WriteConfigFlags writeFlags, out bool deviceResetting, out CompanionRestData.ConfigInfo configInfo, out string errorMsg)
        {
            ConfigData configData = new ConfigData();
            return _WriteConfigWrapper(configData, writeFlags, out deviceResetting, out configInfo, out errorMsg);
        }

        public bool LoadConfig(ConfigData configData, WriteConfigFlags writeFlags, out bool deviceResetting, out CompanionRestData.ConfigInfo configInfo, out string errorMsg)
        {
            return _WriteConfigWrapper(configData, writeFlags, out deviceResetting, out configInfo, out errorMsg);
        }

        /// <summary>
        /// Returns false when the device gives no bootloader flags; otherwise copies each flag into
        /// a serializable BootloaderInfo.
        /// </summary>
        protected virtual bool ReadBooloaderInfo(out BootloaderInfo value)
        {
            value = null;

            var bootloaderInfo = Direct.Control.GetBootloaderFlags();
            if (bootloaderInfo == null)
                return false;

            value = new BootloaderInfo();

            value.Version = bootloaderInfo.Version;
            value.Timeout = bootloaderInfo.Timeout;

            value.Present = bootloaderInfo.Present;
            value.ForceBootloader = bootloaderInfo.ForceBootloader;
            value.ColdReset = bootloaderInfo.ColdReset;
            value.JustFlashed = bootloaderInfo.JustFlashed;

            value.HasStorage = bootloaderInfo.HasStorage;
            value.HasVegas = bootloaderInfo.HasVegas;
            value.HasBattery = bootloaderInfo.HasBattery;
            value.HasUsb = bootloaderInfo.HasUsb;
            value.HasEthernet = bootloaderInfo.HasEthernet;
            value.HasAesHW = bootloaderInfo.HasAesHW;

            value.FirmwareBegin = bootloaderInfo.FirmwareBegin;
            value.FirmwareEnd = bootloaderInfo.FirmwareEnd;

            value.Rfu = bootloaderInfo.Rfu;

            return true;
        }

        public class BootloaderInfo : JsonableObject
        {
            public string Cpu;
            public Int64 Version;
            public Int64 Timeout;

            public bool Present;
            public bool ForceBootloader;
            public bool ColdReset;
            public bool JustFlashed;
            public Int64 BootloaderVersion;

            public bool HasStorage;
            public bool HasAesHW;
            public bool HasEthernet;
            public bool HasUsb;
            public bool HasBattery;
            public bool HasVegas;
            public bool HasExternalFlash;

            public Int64 FirmwareBegin;
            public Int64 FirmwareEnd;
            public Int64 Rfu;
        }

        /// <summary>
        /// Returns null rather than JSON when the bootloader flags can't be read.
        /// </summary>
        public string ReadBootloaderInfo()
        {
            BootloaderInfo value;
            if (ReadBooloaderInfo(out value))
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(value);
            }
            else return null;
        }

        /// <summary>
        /// Payload of the "Device.LoadFirmwareProgress" event, with Status lowercased from
        /// FlashProgressStatus, e.g. "pending".
        /// </summary>
        private class FlashProgressReport : JsonableObject
        {
            public string DeviceId;
            public string Status;
            public int Progress;
        }

        enum FlashProgressStatus
        {
            Pending,
            Success,
            Failed,
            Cancelled
        }

        /// <summary>
        /// Does nothing unless a WebSocket server exists; when one does, the event goes out both
        /// through the service's event broadcast and through the WebSocket server.
        /// </summary>
        private void FlashProgress(FlashProgressStatus status, int percent)
        {
            if (Globals.WebSocketServer != null)
            {
                var report = new FlashProgressReport();
                report.DeviceId = DeviceId;
                report.Status = status.ToString().ToLower();
                report.Progress = percent;

                var rpcNotification = new JsonRpcEvent("Device.LoadFirmwareProgress", report);
                Globals.Service.BroadcastEventMessage(rpcNotification);

                if (Globals.WebSocketServer != null)
                {
                    Globals.WebSocketServer.Broadcast(rpcNotification);
                }
            }
        }

        /// <summary>
        /// Progress callbacks from any other DirectDevice are ignored, so only this device's own
        /// flashing is reported; it returns true in every case.
        /// </summary>
        private bool onFlashProgress(DirectDevice device, int percent)
        {
            if (device == Direct)
            {
                FlashProgress(FlashProgressStatus.Pending, percent);
            }

            return true;
        }

        /// <summary>
        /// Metadata in the image is only logged. The callback is installed before two control
        /// exchanges and the DFU write, and it is cleared on both exits. A write that fails because
        /// the firmware is already current still counts as success, although a "failed" progress
        /// event was sent.
        /// </summary>
        public bool LoadFirmware(byte[] firmwareBuffer, out bool alreadyUpToDate, out RestResponse errorResponse)
        {
            logger.trace("Loading firmware into device...");

            byte[] metadata;
            if (DirectDevice.DFUI.GetMetaData(firmwareBuffer, out metadata))
            {
                var metadataList = DirectDevice.DFUI.MetaDataToList(metadata);
                if ((metadataList != null) && (metadataList.Count > 0))
                {
                    logger.trace("Meta-data of firmware are:");
                    foreach (var kvp in metadataList)
                    {
                        logger.trace("\t{0}={1}", kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    logger.trace("Firmware has no meta-data");
                }
            }

            Direct.OnProgress = onFlashProgress;
            Direct.Exchange(DirectDevice.CLA.Control, 0x22, new byte[] { 0xff });
            Direct.Exchange(DirectDevice.CLA.Control, 0xA0, null);

            if (!Direct.Dfu.Write(firmwareBuffer, true, out alreadyUpToDate))
            {
                Direct.OnProgress = null;
                FlashProgress(FlashProgressStatus.Failed, 100);
                if (alreadyUpToDate)
                {
                    errorResponse = null;
                    return true;
                }
                else
                {
                    errorResponse = RestResponse.Error("Failed to load the firmware");
                    return false;
                }
            }

            Direct.OnProgress = null;
            FlashProgress(FlashProgressStatus.Success, 100);
            errorResponse = null;
            return true;
        }

        /// <summary>
        /// A negative Timeout, the default -1, selects the exchange without explicit options.
        /// </summary>
        public class ExchangeCommand
        {
            public string Command;
            public Int64 Timeout = -1;
        }

        /// <summary>
        /// The command is a hex string whose first byte is the instruction and whose remaining
        /// bytes are the payload. Example: "0A0102" sends instruction 0A with payload 01 02, while
        /// "0A" sends it with a null payload. The hex response is returned wrapped in an
        /// ExchangeResponse.
        /// </summary>
        public string Exchange(string json, out RestResponse errorResponse)
        {
            ExchangeCommand command;

            try
            {
                command = Newtonsoft.Json.JsonConvert.DeserializeObject(json, typeof(ExchangeCommand)) as ExchangeCommand;
            }
            catch (Exception ex)
            {
                Logger.Trace("Failed to deserialize JSON");
                Logger.Trace(ex.Message);

                errorResponse = RestResponse.Error("Invalid data");
                return null;
            }

            if (string.IsNullOrEmpty(command.Command))
            {
                errorResponse = RestResponse.Error("Command missing");
                return null;
            }

            byte[] buffer;

            try
            {
                buffer = BinConvert.HexToBytes(command.Command);
            }
            catch
            {
                errorResponse = RestResponse.Error("Command invalid");
                return null;
            }

            if (buffer.Length == 0)
            {
                errorResponse = RestResponse.Error("Command empty");
                return null;
            }

            var INS = buffer[0];
            byte[] in_buffer = null;

            if (buffer.Length > 1)
            {
                in_buffer = BinUtils.Copy(buffer, 1, buffer.Length - 1);
            }

            bool ret;
            byte[] out_buffer = null;

            // A non-negative timeout is cast to UInt32 and passed with
            // ExchangeOptions.Create(timeout, false).
            if (command.Timeout >= 0)
            {
                ret = Direct.Exchange(INS, in_buffer, out out_buffer, DirectDevice.ExchangeOptions.Create((UInt32)command.Timeout, false));
            }
            else
            {
                ret = Direct.Exchange(INS, in_buffer, out out_buffer);
            }

            if (!ret)
            {
                errorResponse = RestResponse.Error("Exchange failed");
                return null;
            }

            var exchangeResponse = new CompanionRestData.ExchangeResponse();
            exchangeResponse.Response = BinConvert.ToHex(out_buffer);

            errorResponse = null;
            return exchangeResponse.ToString();
        }

        /// <summary>
        /// The index is a ushort so the loop over all 256 entries can end; a byte counter tested
        /// with &lt;= 0xFF would wrap to 0 and never stop. Entries whose read fails or is empty are
        /// skipped.
        /// </summary>
        public string ReadData()
        {
            var ret = new JObject();
            byte[] value;

            for (ushort index = 0x00; index <= 0xFF; index++)
            {
                if (Direct.Control.GetData((byte)index, out value))
                {
                    if ((value != null) && (value.Length > 0))
                    {
                        string name;
                        string str;
                        ulong l;

                        // FormatEntry yields a name plus either text or a number; the number is
                        // used only when the text is empty.
                        DirectDevice.GetData.FormatEntry((byte)index, value, out name, out str, out l);

                        if (string.IsNullOrEmpty(str))
                        {
                            var entry = new JProperty(name, l);
                            ret.Add(entry);
                        }
                        else
                        {
                            var entry = new JProperty(name, str);
                            ret.Add(entry);
                        }
                    }
                }
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(ret, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Re-reads the descriptor first so the firmware fields reflect the device now rather than
        /// the values cached at discovery; it never returns false.
        /// </summary>
        protected virtual bool ReadFirmwareInfo(out CompanionRestData.FirmwareInfo value)
        {
            value = new CompanionRestData.FirmwareInfo();

            Direct.ReadDescriptor();

            value.Vendor = Direct.Descriptor.OriginalVendorName;
            value.Product = Direct.Descriptor.OriginalProductName;
            value.Firmware = Direct.Descriptor.FirmwareName;

            value.Version = Direct.Descriptor.Version;
            value.Revision = Direct.Descriptor.FirmwareRevision;
            value.BuildDateTime = Direct.Descriptor.FirmwareBuildDateTime;

            return true;
        }

        public string ReadFirmwareInfo()
        {
            CompanionRestData.FirmwareInfo value;
            if (ReadFirmwareInfo(out value))
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(value);
            }
            else return null;
        }

        /// <summary>
        /// The ShouldSerialize methods show a state when the capability exists or the state is
        /// active. BatteryDataValid itself is never written but enables the battery figures.
        /// Example: HasBattery false with battery data present still shows BatteryLevel.
        /// </summary>
        public class PowerInfo : JsonableObject
        {
            public bool HasBattery;
            public bool HasPowerByNetwork;
            public bool HasPowerByUSB;
            public bool HasExternalSupply;

            public bool IsOnBattery;
            public bool IsOnNetwork;
            public bool IsOnUSB;
            public bool IsOnExternalSupply;

            public string UsbConnectedTo;
            public string BatteryStatus;

            public bool BatteryDataValid;
            public int BatteryLevel;
            public int BatteryVoltage;
            public int BatteryCurrent;
            public int BatteryTemperature;
            public int BatteryAccumulator;

            public bool ShouldSerializeIsOnBattery()
            {
                return HasBattery || IsOnBattery;
            }

            public bool ShouldSerializeIsOnNetwork()
            {
                return HasPowerByNetwork || IsOnNetwork;
            }

            public bool ShouldSerializeIsOnUSB()
            {
                return HasPowerByUSB || IsOnUSB;
            }

            public bool ShouldSerializeIsOnExternalSupply()
            {
                return HasExternalSupply || IsOnExternalSupply;
            }

            public bool ShouldSerializeUsbConnectedTo()
            {
                return IsOnUSB || !string.IsNullOrEmpty(UsbConnectedTo);
            }

            public bool ShouldSerializeBatteryStatus()
            {
                return IsOnBattery || !string.IsNullOrEmpty(BatteryStatus);
            }

            public bool ShouldSerializeBatteryDataValid()
            {
                return false;
            }

            public bool ShouldSerializeBatteryLevel()
            {
                return HasBattery || BatteryDataValid;
            }

            public bool ShouldSerializeBatteryVoltage()
            {
                return HasBattery || BatteryDataValid;
            }

            public bool ShouldSerializeBatteryCurrent()
            {
                return HasBattery || BatteryDataValid;
            }

            public bool ShouldSerializeBatteryTemperature()
            {
                return HasBattery || BatteryDataValid;
            }

            public bool ShouldSerializeBatteryAccumulator()
            {
                return HasBattery || BatteryDataValid;
            }

            /// <summary>
            /// BatteryStatus and UsbConnectedTo stay null unless the device runs on that source or
            /// reports a known value, so their ShouldSerialize checks then omit them.
            /// </summary>
            public PowerInfo(DirectDevice.GetData.PowerState powerState, DirectDevice.GetData.BatteryState batteryState)
                : base()
            {
                HasBattery = powerState.HasBattery;
                HasPowerByNetwork = powerState.HasPowerByNetwork;
                HasPowerByUSB = powerState.HasPowerByUSB;
                HasExternalSupply = powerState.HasExternalSupply;

                IsOnBattery = powerState.IsOnBattery;
                IsOnNetwork = powerState.IsOnNetwork;
                IsOnUSB = powerState.IsOnUSB;
                IsOnExternalSupply = powerState.IsOnExternalSupply;

                if (powerState.IsOnBattery || (powerState.BatteryStatus != DirectDevice.GetData.PowerState.BatteryStatusE.UNKNOWN))
                {
                    BatteryStatus = powerState.BatteryStatus.ToString().ToLower();
                }

                if (powerState.IsOnUSB || (powerState.UsbConnectedTo != DirectDevice.GetData.PowerState.UsbConnectedToE.UNKNOWN))
                {
                    UsbConnectedTo = powerState.UsbConnectedTo.ToString().ToLower();
                }

                // A null battery state leaves every figure at 0 and BatteryDataValid false.
                if (batteryState != null)
                {
                    BatteryDataValid = true;
                    BatteryLevel = batteryState.Level;
                    BatteryVoltage = batteryState.Voltage;
                    BatteryCurrent = batteryState.Current;
                    BatteryTemperature = batteryState.Temperature;
                    BatteryAccumulator = batteryState.Accumulator;
                }
            }
        }

        /// <summary>
        /// Missing power state means failure and a null JSON result; missing battery state is
        /// allowed and only drops the battery figures.
        /// </summary>
        protected virtual bool ReadPowerInfo(out PowerInfo value)
        {
            value = null;

            var powerState = Direct.Control.GetPowerState();
            if (powerState == null)
                return false;

            var batteryState = Direct.Control.GetBatteryState();

            value = new PowerInfo(powerState, batteryState);

            return true;
        }

        public string ReadPowerInfo()
        {
            PowerInfo value;
            if (ReadPowerInfo(out value))
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(value);
            }
            else return null;
        }

        /// <summary>
        /// Reads registers 0400 through 04FF and keeps only 4-byte values, as big-endian integers.
        /// Names come from DirectDevice.Statistics.Registers, else the low byte in hex. Example: an
        /// unnamed 0412 holding 00 00 01 00 becomes "12": 256.
        /// </summary>
        public string ReadStatistics()
        {
            var ret = new JObject();
            byte[] value;

            for (ushort index = 0x0400; index <= 0x04FF; index++)
            {
                if (Direct.Control.ReadRegister(index, out value))
                {
                    if ((value != null) && (value.Length == 4))
                    {
                        string name;

                        try
                        {
                            // Enum.GetName throws ArgumentException when the ushort doesn't match
                            // the enum's underlying type; the catch then falls back to the same
                            // hex name.
                            name = Enum.GetName(typeof(DirectDevice.Statistics.Registers), index) ?? BinConvert.ToHex((byte)(index & 0xFF));
                        }
                        catch
                        {
                            name = BinConvert.ToHex((byte)(index & 0xFF));
                        }

                        var dword = BinUtils.ToDword(value, BinUtils.Endianness.BIG_ENDIAN);
                        var entry = new JProperty(name, dword);
                        ret.Add(entry);
                    }
                }
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(ret, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Case-insensitive through ToLower, with "on"/"solid" and "blink"/"blink-fast" as
        /// synonyms; any unrecognised name yields 0x0F.
        /// </summary>
        public byte GetPattern(string name)
        {
            switch (name.ToLower())
            {
                case "off":
                    return 0x00;

                case "on":
                case "solid":
                    return 0x01;

                case "blink-slow":
                    return 0x02;

                case "flash":
                    return 0x03;

                case "blink-fast":
                case "blink":
                    return 0x04;

                case "breath":
                    return 0x05;

                default:
                    return 0x0F;
            }
        }

        /// <summary>
        /// Colours are packed as 0xRRGGBB, so red is 0xFF0000; unrecognised names yield 0xAAAA00,
        /// and "pink" is a synonym for magenta.
        /// </summary>
        public uint GetRgbColor(string name)
        {
            switch (name.ToLower())
            {
                case "red":
                    return 0xFF0000;

                case "green":
                    return 0x00FF00;

                case "blue":
                    return 0x0000FF;

                case "yellow":
                    return 0xFFFF00;

                case "cyan":
                    return 0x00FFFF;

                case "magenta":
                case "pink":
                    return 0xFF00FF;

                case "white":
                    return 0xFFFFFF;

                default:
                    return 0xAAAA00;
            }
        }

        /// <summary>
        /// Color and Pattern are names resolved by GetRgbColor and GetPattern; a Buzzer of 0 means
        /// no buzzer action.
        /// </summary>
        private class UiCommand
        {
            public string Color;
            public string Pattern;
            public int Buzzer = 0;
        }

        /// <summary>
        /// Automatic sequences are switched off only when the command asks for something. Color,
        /// pattern and buzzer are then applied in that order, and the first rejected step returns
        /// false with earlier changes still applied. Example: {"color":"Red","pattern":"blink"}
        /// sends 0xFF0000, then 0x04.
        /// </summary>
        public bool WriteUi(string json)
        {
            UiCommand command;

            try
            {
                command = Newtonsoft.Json.JsonConvert.DeserializeObject(json, typeof(UiCommand)) as UiCommand;
            }
            catch (Exception ex)
            {
                Logger.Trace("Failed to deserialize JSON");
                Logger.Trace(ex.Message);

                return false;
            }

            if (command == null)
                return false;

            if (!string.IsNullOrEmpty(command.Color) || !string.IsNullOrEmpty(command.Pattern) || (command.Buzzer != 0))
                Direct.Control.SetAutoSequences(false);

            if (!string.IsNullOrEmpty(command.Color))
            {
                uint color = GetRgbColor(command.Color);
                if (!Direct.Control.SetLegRGBColor(color))
                    return false;
            }

            if (!string.IsNullOrEmpty(command.Pattern))
            {
                byte pattern = GetPattern(command.Pattern);
                if (!Direct.Control.SetLegRGBMode(pattern))
                    return false;
            }

            if (command.Buzzer != 0)
            {
                if (!Direct.Control.SetBuzzer(command.Buzzer))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Only ids whose top nibble is 6 are decoded, and only by their low nibble, so middle
        /// digits don't matter. Example: 0x6012 has low nibble 2, giving PCSC, while 0x5002 gives
        /// Unknown; low nibbles 5, 7, 8, 9 and above 10 also give Unknown.
        /// </summary>
        public static EMode GuessModeFromProductId(int ProductId)
        {
            if ((ProductId & 0xF000) == 0x6000)
            {
                switch (ProductId & 0x000f)
                {
                    case 0: return EMode.Direct;
                    case 1: return EMode.SpringProx;
                    case 2: return EMode.PCSC;
                    case 3: return EMode.RfidScanner;
                    case 4: return EMode.SmartReader;
                    case 6: return EMode.Disk;
                    case 10: return EMode.PCSC;
                }
            }

            return EMode.Unknown;
        }

        /// <summary>
        /// Follows the same nibble scheme as GuessModeFromProductId, but nibble 6 (Disk mode) has
        /// no profile and stays Unknown.
        /// </summary>
        public static EProfile GuessProfileFromProductId(int ProductId)
        {
            if ((ProductId & 0xF000) == 0x6000)
            {
                switch (ProductId & 0x000f)
                {
                    case 0: return EProfile.Direct;
                    case 1: return EProfile.Comm;
                    case 2: return EProfile.CCID;
                    case 3: return EProfile.HID;
                    case 4: return EProfile.Comm;
                    case 10: return EProfile.CCID;
                }
            }

            return EProfile.Unknown;
        }

        /// <summary>
        /// SetMode ignores Unknown while SetProfile(EProfile) stores it, so an unrecognised id
        /// keeps the previous mode but clears the profile.
        /// </summary>
        public void SetModeAndProfileFromProductId(int ProductId)
        {
            SetMode(GuessModeFromProductId(ProductId));
            SetProfile(GuessProfileFromProductId(ProductId));
        }

        /// <summary>
        /// Uses the stored ProductId, so SetVendorIdAndProductId or a descriptor must have set it
        /// first.
        /// </summary>
        public void SetModeAndProfileFromProductId()
        {
            SetModeAndProfileFromProductId(ProductId);
        }

        public void SetVendorIdAndProductId(int VendorId, int ProductId)
        {
            this.VendorId = VendorId;
            this.ProductId = ProductId;
        }

        /// <summary>
        /// Unknown is ignored entirely, leaving the current mode and FriendlyMode as they were.
        /// </summary>
        public void SetMode(EMode mode)
        {
            if (mode != EMode.Unknown)
            {
                _mode = mode;

                switch (mode)
                {
                    case EMode.PCSC:
                        this.FriendlyMode = "PC/SC";
                        break;

                    case EMode.SmartReader:
                        this.FriendlyMode = "RDR";
                        break;

                    case EMode.RfidScanner:
                        this.FriendlyMode = "RDR (RFID Scanner)";
                        break;
                }
            }
        }

        public void SetProfile(EProfile profile)
        {
            _profile = profile;
        }

        /// <summary>
        /// "pc/sc" is accepted as another name for CCID. Any other text sets Unknown and stores it
        /// marked, e.g. "usb" becomes "!!usb!!". A null profile only clears the stored string and
        /// keeps the enum value.
        /// </summary>
        public void SetProfile(string profile)
        {
            _profile_str = null;

            if (profile != null)
            {
                switch (profile.ToLower())
                {
                    case "direct":
                        SetProfile(EProfile.Direct);
                        break;

                    case "ccid":
                        SetProfile(EProfile.CCID);
                        break;

                    case "pc/sc":
                        SetProfile(EProfile.CCID);
                        break;

                    case "hid":
                        SetProfile(EProfile.HID);
                        break;

                    case "comm":
                        SetProfile(EProfile.Comm);
                        break;

                    default:
                        _profile = EProfile.Unknown;
                        _profile_str = "!!" + profile + "!!";
                        break;
                }
            }
        }

        public void SetStatusOk()
        {
            _status = "ok";
        }

        /// <summary>
        /// Null becomes "ok" and values are lowercased; an empty string makes Status fall back to
        /// the state-derived value.
        /// </summary>
        public void SetStatus(string status)
        {
            if (status == null)
                status = "ok";

            _status = status.ToLower();
        }

        /// <summary>
        /// Names and ReaderIds are parallel arrays, index for index, so a reader's name and
        /// computed id always sit at the same position.
        /// </summary>
        public class PcscInfo : JsonableObject
        {
            public String[] Names { get; private set; }
            public String[] ReaderIds { get; private set; }

            /// <summary>
            /// The id is derived from "pcsc" and the reader name. A reader is skipped when its name
            /// or its id is already present, which keeps the arrays aligned, and each addition
            /// rebuilds both arrays one element longer.
            /// </summary>
            public void SetReader(string ReaderName)
            {
                String ReaderId = CompanionServiceUtils.ComputeId("pcsc", ReaderName);

                if ((Names == null) || (ReaderIds == null))
                {
                    Names = new String[1];
                    Names[0] = ReaderName;

                    ReaderIds = new String[1];
                    ReaderIds[0] = ReaderId;
                }
                else
                {
                    if (Names.Contains(ReaderName) || ReaderIds.Contains(ReaderId))
                        return;

                    List<String> new_Names = new List<String>(Names);
                    new_Names.Add(ReaderName);
                    Names = new_Names.ToArray();

                    List<String> new_ReaderIds = new List<String>(ReaderIds);
                    new_ReaderIds.Add(ReaderId);
                    ReaderIds = new_ReaderIds.ToArray();
                }
            }

            /// <summary>
            /// Adds each name in order through SetReader, so duplicates inside ReaderNames are
            /// dropped as well.
            /// </summary>
            public void SetReaders(String[] ReaderNames)
            {
                foreach (String name in ReaderNames)
                {
                    SetReader(name);
                }
            }
        }
    }
}
