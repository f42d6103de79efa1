/*
 * Emulates a DrariLio Direct device in process so host code can talk to it through the same
 * Exchange calls as real hardware. Exchange dispatches on the class byte to a control handler or a
 * DFU handler, and every reply starts with one status byte. Registers are stored in a per-device
 * config file on disk, keyed by their 4-digit hex address. Identity properties come from a JSON
 * object supplied by VirtualDirect, with built-in defaults for missing fields. The constructor
 * parses the unique id, loads that JSON and registers the instance with VirtualDirect.
 */
using VeldaNix.LibCs;
using VeldaNix.LibCs.Crypto;
using System;
using System.Collections.Concurrent;

namespace VeldaNix.DrariLio.Direct.Virtual
{
    /// <summary>
    /// This class implements DirectDevice to let the virtual DrariLio Direct device be controlled by a host application.
    ///
    /// The DirectDevice must be created with a specific deviceInfo: Virtual:GUID
    /// </summary>
    public class VirtualDirectDevice : DirectDevice, IDisposable
    {
        /// <summary>
        /// Register store path, "&lt;uniqueIdStr&gt;.dat"; every register read or write reopens
        /// this file.
        /// </summary>
        private string nvmFileName;
        private string uniqueIdStr;
        private byte[] uniqueId;
        private JSONObject deviceData;
        private bool isOpen;

        private const string DefaultVendorName = "VeldaNix";
        private const string DefaultVersion = "1.00";
        private const string DefaultFirmware = "drarilio/virtual";
        private const string DefaultHardware = "VIRTUAL";
        private const string DefaultPnpId = "1C34FEFE";
        private const string DefaultSerialNumber = "00000000";

        /// <summary>
        /// Payload returned after the success status byte for DFU GetContext.
        /// </summary>
        private readonly byte[] DefaultBootloaderFlags = {
            0x0A,
            0x01,
            0x00,
            0x08,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x01, 0x00, 0x00, 0x00,
            0x02, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Expected deviceInfo form is "Virtual:{GUID}"; for example "Virtual:{0A0B-0C0D}" gives
        /// uniqueIdStr "0A0B-0C0D", file "0A0B-0C0D.dat" and uniqueId bytes 0A 0B 0C 0D.
        /// </summary>
        public VirtualDirectDevice(string deviceInfo, BlockingCollection<IncomingEvent> eventQueue = null) : base(deviceInfo)
        {
            logger.debug("Creating Virtual device {0}", deviceInfo);

            // Only the text between the first and second colon is kept; without a colon the whole
            // string is used as the id.
            if (deviceInfo.Contains(":"))
            {
                string[] comp = deviceInfo.Split(':');
                uniqueIdStr = comp[1];
            }
            else
            {
                uniqueIdStr = deviceInfo;
            }
            uniqueIdStr = uniqueIdStr.Replace("{", "");
            uniqueIdStr = uniqueIdStr.Replace("}", "");

            nvmFileName = uniqueIdStr + ".dat";
            // Dashes are removed only for the byte form, so uniqueIdStr keeps them and GetData
            // index 13 reports the dashed text.
            uniqueId = BinConvert.HexToBytes(uniqueIdStr.Replace("-", ""));
            // The lookup uses the full, unstripped deviceInfo, the same key passed to SetDevice
            // below; a null result is logged, and every property read then falls back to defaults.
            deviceData = VirtualDirect.GetDeviceData(deviceInfo);
            if (deviceData != null)
            {
                logger.debug("Device data: {0}", deviceData);
            }
            else
            {
                logger.error("No device data for Virtual device {0}", deviceInfo);
            }
            VirtualDirect.SetDevice(deviceInfo, this);
        }

        public bool IsPnp
        {
            get
            {
                // Reports true only when the device data has an "Implicit" field whose boolean
                // value is true.
                if (deviceData == null)
                    return false;
                if (deviceData.Get("Implicit") == null)
                    return false;
                return deviceData.Get("Implicit").BooleanValue;
            }
        }

        public override bool Open()
        {
            // Open and Close only toggle the flag that Active reports.
            isOpen = true;
            return true;
        }

        public override void Close()
        {
            isOpen = false;
        }

        public override void Release()
        {
            Close();
        }

        public override bool Active()
        {
            return isOpen;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        private byte[] VirtualResponse(byte[] payload = null)
        {
            // Builds a reply as the status byte followed by the payload; this overload always uses
            // Success.
            return BinUtils.Concat((byte)ProtocolI.STA.Success, payload);
        }

        private byte[] VirtualResponse(ProtocolI.STA sta, byte[] payload = null)
        {
            return BinUtils.Concat((byte)sta, payload);
        }

        /*
         * Virtual NVM access
         */

        private string VirtualGetDataString(string fieldName, string defaultValue = null)
        {
            // Falls back to defaultValue when there is no device data, the field is missing or its
            // string value is null.
            string ret = null;
            if (deviceData != null) {
                if(deviceData.Get(fieldName) != null) {
                    ret = deviceData.Get(fieldName).StringValue;
                }
            }

            if(ret == null) {
                ret = defaultValue;
            }

            return ret;
        }

        private byte[] VirtualReadRegister(UInt16 address)
        {
            CfgFile cfg = CfgFile.OpenReadOnly(nvmFileName);
            // Address 0x103 becomes key "0103", the same format used by the write and
            // factory-reset paths.
            string key = string.Format("{0:X04}", address);

            string strValue = cfg.ReadString(key, null);
            // Returns an empty array rather than null, so callers test Length to detect an unset
            // register.
            if (string.IsNullOrEmpty(strValue))
            {
                // Empty array, if register is not present in the NVM file
                return new byte[0];
            }
            else
            {
                return BinConvert.HexToBytes(strValue);
            }
        }

        private byte[] VirtualReadRegister(byte[] payload)
        {
            return VirtualReadRegister(BinUtils.ToWord(payload));
        }

        private void VirtualWriteRegister(UInt16 address, byte[] value)
        {
            CfgFile cfg = CfgFile.OpenReadWrite(nvmFileName);
            string key = string.Format("{0:X04}", address);
            // A null value erases the register, so a later read returns an empty array; the file
            // is saved on every write.
            if (value != null)
            {
                cfg.WriteString(key, BinConvert.ToHex(value));
            }
            else
            {
                cfg.Erase(key);
            }
            cfg.Save();
        }

        private void VirtualWriteRegister(byte[] payload)
        {
            // Payload layout is a 16-bit address read by BinUtils.ToWord followed by the value
            // bytes from offset 2.
            VirtualWriteRegister(BinUtils.ToWord(payload), BinUtils.Copy(payload, 2));
        }

        private void VirtualLoadFactoryConfig()
        {
            CfgFile cfg = CfgFile.OpenReadWrite(nvmFileName);
            // Erases the 512 registers 0x200 through 0x3FF; registers below 0x200, such as 0x103
            // and 0x108, keep their values.
            for (UInt16 addr = 0x200; addr <= 0x3FF; addr++)
            {
                string key = string.Format("{0:X04}", addr);
                cfg.Erase(key);
            }
            cfg.Save();
        }

        /*
         * Virtual data (DevInfo module)
         */

        private string VirtualDefaultSerialNumber()
        {
            // Priority: register 0x103 as hex, then a CRC32 of the device data's "UniqueId", then
            // "00000000".
            byte[] ctrlReg = VirtualReadRegister(0x103);
            if (ctrlReg != null && ctrlReg.Length != 0)
            {
                return BinConvert.ToHex(ctrlReg);
            }
            else
            {
                // This local shadows the field and reads "UniqueId" from the device data, not the
                // id parsed from deviceInfo.
                string uniqueIdStr = null;
                if (deviceData != null)
                {
                    if (deviceData.Get("UniqueId") != null)
                    {
                        uniqueIdStr = deviceData.Get("UniqueId").StringValue;
                    }
                }
                if (!string.IsNullOrEmpty(uniqueIdStr))
                {
                    uniqueIdStr = uniqueIdStr.Replace("-", "");
                    byte[] uniqueId = BinConvert.HexToBytes(uniqueIdStr);
                    ctrlReg = CRC32.Hash(uniqueId);
                    return BinConvert.ToHex(ctrlReg);
                }
            }

            return DefaultSerialNumber;
        }

        private byte[] VirtualGetData(byte idx)
        {
            string str = null;
            byte[] bytes = null;
            switch (idx)
            {
                // Each numbered case sets either str or bytes; the text cases are turned into
                // bytes at the end, and an index with no case returns null.
                case 0:
                    {
                        str = VirtualGetDataString("ProductName");

                        // "Official product name"
                        if (!string.IsNullOrEmpty(str))
                        {
                            // Prefixed only when a product name exists; with no "VendorName" field
                            // and ProductName "X" the result is "VeldaNix X", and with no product
                            // name the result is null.
                            str = VirtualGetDataString("VendorName", DefaultVendorName) + " " + str;
                        }

                        break;
                    }

                case 1:
                    {
                        // "Vendor"
                        str = VirtualGetDataString("VendorName", DefaultVendorName);

                        break;
                    }

                case 2:
                    {
                        // "Product name"
                        str = VirtualGetDataString("ProductName");

                        break;
                    }

                case 3:
                    {
                        // "Device Serial Number"
                        str = VirtualGetDataString("SerialNumber", VirtualDefaultSerialNumber());

                        break;
                    }

                case 4:
                    {
                        // "Plug-and-Play device ID"
                        str = VirtualGetDataString("PnpId", DefaultPnpId);

                        break;
                    }

                case 5:
                    {
                        // "Human-readable version"
                        str = VirtualGetDataString("Version", DefaultVersion);

                        break;
                    }

                // Default revision is derived from the version, e.g. "1.00" gives
                // "1.00-000-g00000000".
                case 6:
                    {
                        // "Human-readable revision"
                        str = VirtualGetDataString("Revision", VirtualGetDataString("Version", DefaultVersion) + "-000-g00000000");

                        break;
                    }

                case 7:
                    {
                        // "Human-readable internal name"
                        str = VirtualGetDataString("Firmware", DefaultFirmware);

                        break;
                    }

                case 8:
                    {
                        // "Build user"
                        str = VirtualGetDataString("BuildUser", "build.user");

                        break;
                    }

                case 9:
                    {
                        // "Build date"
                        str = VirtualGetDataString("BuildDate", "220101 1200");

                        break;
                    }

                case 13:
                    {
                        // "Unique ID"
                        str = uniqueIdStr;

                        break;
                    }

                case 14:
                    {
                        // "App start address"
                        str = BinConvert.ToHex(VirtualReadRegister(0x200));

                        break;
                    }

                case 15:
                    {
                        // Priority: "Hardware" field, then register 0x108 read as text, then
                        // "VIRTUAL".
                        str = StrUtils.ToStr(VirtualReadRegister(0x108));
                        if (string.IsNullOrEmpty(str))
                            str = DefaultHardware;
                        str = VirtualGetDataString("Hardware", str);

                        break;
                    }

                case 0x83:
                    {
                        // "Serial number raw"
                        bytes = BinConvert.HexToBytes(VirtualGetDataString("SerialNumber", VirtualDefaultSerialNumber()));

                        break;
                    }

                case 0x84:
                    {
                        // "PNP-ID raw"
                        bytes = BinConvert.HexToBytes(VirtualGetDataString("PnpId", DefaultPnpId));

                        break;
                    }

                case 0x85:
                    {
                        // "Version raw"
                        bytes = new byte[4];

                        // Version parts are parsed as hexadecimal, so "1.10" yields bytes 01 10 00
                        // 00 and the default "1.00" yields 01 00 00 00; a part that is not hex
                        // makes int.Parse throw.
                        string[] comp = VirtualGetDataString("Version", DefaultVersion).Split('.');

                        int major = 0;
                        int minor = 0;
                        if (comp.Length >= 1) major = int.Parse(comp[0], System.Globalization.NumberStyles.HexNumber);
                        if (comp.Length >= 2) minor = int.Parse(comp[1], System.Globalization.NumberStyles.HexNumber);

                        bytes[0] = (byte)major;
                        bytes[1] = (byte)minor;
                        bytes[2] = 0;
                        bytes[3] = 0;

                        break;
                    }

                case 0x8D:
                    {
                        // "Unique ID raw"
                        bytes = uniqueId;

                        break;
                    }

                case 0x8E:
                    {
                        // "App start address"
                        bytes = VirtualReadRegister(0x200);

                        break;
                    }
            }

            // The text result wins when set; StrUtils.ToBytes is called with false as its second
            // argument.
            if (str != null)
            {
                return StrUtils.ToBytes(str, false);
            }
            if (bytes != null)
            {
                // Raw
                return bytes;
            }
            else
            {
                // Property not existing
                return null;
            }
        }

        /*
         * CLA 30 : management TLV (Control)
         */

        private void VirtualControl(byte[] command, out byte[] response)
        {
            response = null;
            ProtocolI.STA sta = ProtocolI.STA.Success;

            // Command layout is one INS byte followed by its payload; GetData reads its index from
            // command[1], the first payload byte.
            ControlI.INS ins = (ControlI.INS)command[0];
            byte[] payload = BinUtils.Copy(command, 1, command.Length - 1);

            switch (ins)
            {
                case ControlI.INS.GetData:

                    logger.debug("\t\tGetData({0:X02})", command[1]);
                    response = VirtualGetData(command[1]);
                    break;

                case ControlI.INS.ReadRegister:
                case ControlI.INS.ReadFreeRegister:

                    response = VirtualReadRegister(payload);
                    break;

                case ControlI.INS.LoadFactoryConfig:

                    VirtualLoadFactoryConfig();
                    break;

                case ControlI.INS.WriteRegister:

                    VirtualWriteRegister(payload);
                    break;

                case ControlI.INS.Wink:

                    logger.info("Wink received!");
                    break;

                default:

                    logger.debug("\t\tINS {0:X02} not supported", command[0]);
                    // Any instruction without a case is answered with InsNotSupported instead of
                    // an exception.
                    sta = ProtocolI.STA.InsNotSupported;
                    break;
            }

            // Every branch, including unsupported ones, ends wrapped behind a status byte; a null
            // GetData result is passed on to VirtualResponse as the payload.
            response = VirtualResponse(sta, response);
        }

        private void VirtualFlash(byte[] command, out byte[] response)
        {
            switch ((DFUI.INS)command[0])
            {
                case DFUI.INS.GetContext:
                    response = VirtualResponse(DefaultBootloaderFlags);
                    break;

                case DFUI.INS.Reset:
                // Reset and both storage pushes are acknowledged with a bare success status;
                // nothing is stored.
                case DFUI.INS.PushToStorage:
                case DFUI.INS.PushToStorageFast:
                    response = VirtualResponse();
                    break;

                default:

                    logger.debug("\t\tINS {0:X02} not supported", command[0]);
                    response = VirtualResponse(ProtocolI.STA.InsNotSupported);
                    break;
            }
        }

        public override bool Exchange(byte cla, byte[] command, out byte[] response, ExchangeOptions options)
        {
            logger.debug("<< {0:X02}{1}", cla, BinConvert.ToHex(command));
            response = null;

            switch ((CLA)cla)
            {
                case CLA.Control:

                    logger.debug("\tControl");
                    VirtualControl(command, out response);
                    break;

                case CLA.DFU:

                    logger.debug("\tDFU");
                    VirtualFlash(command, out response);
                    break;

                default:

                    logger.debug("\tCLA {0:X02} not supported", cla);
                    // Any class other than Control or DFU is answered with
                    // SecurityStatusNotSatisfied.
                    response = VirtualResponse(ProtocolI.STA.SecurityStatusNotSatisfied);
                    break;
            }

            if (response == null) return false;

            logger.debug(">>   {0}", BinConvert.ToHex(response));
            return true;
        }

        public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] out_data, ExchangeOptions options)
        {
            byte[] fullCommand;
            if (send_data != null)
            {
                // Prepends cmd to send_data, e.g. cmd 0x01 with {0x05} gives {0x01, 0x05}; null
                // send_data sends cmd alone.
                fullCommand = new byte[1 + send_data.Length];
                fullCommand[0] = cmd;
                Array.Copy(send_data, 0, fullCommand, 1, send_data.Length);
            }
            else
            {
                fullCommand = new byte[1];
                fullCommand[0] = cmd;
            }
            // When the inner exchange fails, sta is 0 and out_data is null.
            if (!Exchange(cla, fullCommand, out byte[] fullResponse, options))
            {
                sta = 0;
                out_data = null;
                return false;
            }
            // The first reply byte is the status and is recorded with SetLastDeviceStatus; the
            // remaining bytes become out_data, which is empty for a status-only reply.
            sta = fullResponse[0];
            SetLastDeviceStatus(sta);
            out_data = new byte[fullResponse.Length - 1];
            Array.Copy(fullResponse, 1, out_data, 0, out_data.Length);
            return true;
        }
    }
}
