using System;
using System.Collections.Generic;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct
{
    public abstract partial class DirectDevice
    {
        /// <summary>
        /// Management of the device (CLA Control): data entries, registers (NVM), seal, PKI, power, UI, reset, reader mode
        /// </summary>
        public class ControlI
        {
            public enum INS : byte
            {
                GetData = 0x01,
                ReadRegister = 0x02,
                ReadFreeRegister = 0x03,
                WriteRegister = 0x04,
                LoadFactoryConfig = 0x05,
                SaveFactoryConfig = 0x07,
                ReloadConfig = 0x08,
                GetSealSubject = 0x09,
                ReadSealSignature = 0x0A,
                WriteSealSignature = 0x0B,
                GetPkiSubject = 0x0C,
                ReadPkiCertificate = 0x0D,
                WritePkiCertificate = 0x0E,
                GetPowerState = 0x0F,
                GetBatteryState = 0x10,
                GetDateTime = 0x11,
                SetDateTime = 0x12,
                LockFuses = 0x13,
                UnlockFuses = 0x14,
                Shutdown = 0x15,
                MicoreGetConfigId = 0x16,
                MicoreSetConfigId = 0x17,
                SetAutoSequences = 0x18,
                SetLegRGBColor = 0x19,
                SetLegRGBMode = 0x1A,
                SetBuzzer = 0x1B,
                Authenticate = 0x30,
                AuthenticateContinue = 0x31,
                AuthenticateECDH = 0x32,
                AuthenticateFactory = 0x33,
                ChangeKey = 0x34,
                ResetAuthentication = 0x35,
                Reset = 0x8E,
                Wink = 0x90,
                ReaderStop = 0xA0,
                ReaderStart = 0xA3
            }

            private readonly DirectDevice device;

            internal ControlI(DirectDevice device)
            {
                this.device = device;
            }

            internal bool Command(INS ins, byte[] data, out byte[] response)
            {
                return device.Exchange((byte)CLA.Control, (byte)ins, data, out response, new ExchangeOptions());
            }

            internal bool Command(INS ins, byte[] data = null)
            {
                byte[] response;
                return Command(ins, data, out response);
            }

            private static byte[] Address(ushort address, byte[] value = null)
            {
                return BinUtils.Concat(BinUtils.FromWord(address), value);
            }

            public bool Reset()
            {
                byte[] response;
                return device.Exchange((byte)CLA.Control, (byte)INS.Reset, new byte[] { 0xDE, 0xAD }, out response, ExchangeOptions.Create(1000, false));
            }

            public bool ReaderStart()
            {
                return Command(INS.ReaderStart);
            }

            public bool ReaderStop()
            {
                return Command(INS.ReaderStop);
            }

            public bool Wink()
            {
                return Command(INS.Wink, new byte[] { 0x0E });
            }

            public bool GetData(byte index, out byte[] value)
            {
                return Command(INS.GetData, new byte[] { index }, out value);
            }

            public bool ReadRegister(ushort address, out byte[] value)
            {
                return Command(INS.ReadRegister, Address(address), out value);
            }

            /// <summary>
            /// Read a register that needs no authentication
            /// </summary>
            public bool ReadFreeRegister(ushort address, out byte[] value)
            {
                return Command(INS.ReadFreeRegister, Address(address), out value);
            }

            public bool ReadFreeRegister(int address, out string value)
            {
                byte[] raw;
                value = null;
                if (!ReadFreeRegister((ushort)address, out raw))
                    return false;
                if (raw != null && raw.Length > 0)
                    value = StrUtils.ToStr(raw);
                return true;
            }

            /// <summary>
            /// Write a register; a null value erases it
            /// </summary>
            public bool WriteRegister(ushort address, byte[] value)
            {
                return Command(INS.WriteRegister, Address(address, value));
            }

            public bool LoadFactoryConfig(bool preserveIndividuals = false)
            {
                return Command(INS.LoadFactoryConfig, new byte[] { (byte)(preserveIndividuals ? 1 : 0) });
            }

            public bool LoadFactoryConfigEx(ushort mask)
            {
                return Command(INS.LoadFactoryConfig, BinUtils.FromWord(mask));
            }

            public bool SaveFactoryConfig()
            {
                return Command(INS.SaveFactoryConfig);
            }

            public bool ReloadConfig()
            {
                return Command(INS.ReloadConfig);
            }

            public bool GetSealSubject(out byte[] subject)
            {
                return Command(INS.GetSealSubject, null, out subject);
            }

            /// <summary>
            /// Read the seal; signature is null when the device has no seal
            /// </summary>
            public bool ReadSealSignature(out byte[] signature)
            {
                if (!Command(INS.ReadSealSignature, null, out signature))
                    return false;
                if (signature != null && signature.Length == 0)
                    signature = null;
                return true;
            }

            public bool WriteSealSignature(byte[] signature)
            {
                return Command(INS.WriteSealSignature, signature);
            }

            public bool GetPkiSubject(byte mode, out byte[] subject)
            {
                return Command(INS.GetPkiSubject, new byte[] { mode }, out subject);
            }

            public bool ReadPkiCertificate(byte index, out byte[] certificate)
            {
                return Command(INS.ReadPkiCertificate, new byte[] { index }, out certificate);
            }

            public bool WritePkiCertificate(byte index, byte[] certificate)
            {
                return Command(INS.WritePkiCertificate, BinUtils.Concat(index, certificate));
            }

            public DirectDevice.GetData.PowerState GetPowerState()
            {
                byte[] value;
                if (!Command(INS.GetPowerState, null, out value) || value == null || value.Length < 4)
                    return null;
                return new DirectDevice.GetData.PowerState(value);
            }

            public DirectDevice.GetData.BatteryState GetBatteryState()
            {
                byte[] value;
                if (!Command(INS.GetBatteryState, null, out value) || value == null || value.Length < 9)
                    return null;
                return new DirectDevice.GetData.BatteryState(value);
            }

            /// <summary>
            /// The bootloader flags are the context of the DFU class
            /// </summary>
            public DirectDevice.GetData.BootloaderFlags GetBootloaderFlags()
            {
                byte[] value;
                if (!device.Dfu.ReadContext(out value) || value == null || value.Length < 16)
                    return null;
                return new DirectDevice.GetData.BootloaderFlags(value);
            }

            /// <summary>
            /// The clock of the device counts the seconds since 1970-01-01 UTC (4 bytes, big endian)
            /// </summary>
            public bool GetDateTime(out DateTime dateTime)
            {
                byte[] value;
                dateTime = DateTime.MinValue;
                if (!Command(INS.GetDateTime, null, out value) || value == null || value.Length < 4)
                    return false;
                dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(BinUtils.ToDword(value)).ToLocalTime();
                return true;
            }

            public bool SetDateTime(DateTime dateTime)
            {
                uint seconds = (uint)(dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                return Command(INS.SetDateTime, BinUtils.FromDword(seconds));
            }

            public bool LockFuses(byte fuses)
            {
                return Command(INS.LockFuses, new byte[] { fuses });
            }

            public bool UnlockFuses(byte fuses)
            {
                return Command(INS.UnlockFuses, new byte[] { fuses });
            }

            public bool Shutdown()
            {
                return Command(INS.Shutdown);
            }

            public bool MicoreGetConfigId(out byte configId)
            {
                byte[] value;
                configId = 0;
                if (!Command(INS.MicoreGetConfigId, null, out value) || value == null || value.Length < 1)
                    return false;
                configId = value[0];
                return true;
            }

            public bool MicoreSetConfigId(byte configId)
            {
                return Command(INS.MicoreSetConfigId, new byte[] { configId });
            }

            public bool SetAutoSequences(bool enabled)
            {
                return Command(INS.SetAutoSequences, new byte[] { (byte)(enabled ? 1 : 0) });
            }

            /// <summary>
            /// Color as 0xRRGGBB
            /// </summary>
            public bool SetLegRGBColor(uint color)
            {
                return Command(INS.SetLegRGBColor, BinUtils.Copy(BinUtils.FromDword(color), 1, 3));
            }

            public bool SetLegRGBMode(byte mode)
            {
                return Command(INS.SetLegRGBMode, new byte[] { mode });
            }

            public bool SetBuzzer(int durationMs)
            {
                return Command(INS.SetBuzzer, BinUtils.FromWord((ushort)durationMs));
            }
        }

        /// <summary>
        /// The data entries of the device (Control.GetData); an index with bit 7 set is the raw form
        /// </summary>
        public class GetData
        {
            internal const byte FriendlyName = 0, VendorName = 1, ProductName = 2, SerialNumber = 3, PnpId = 4, Version = 5,
                Revision = 6, Firmware = 7, BuildDate = 9, UniqueId = 13, Hardware = 15,
                SerialNumberRaw = 0x83, PnpIdRaw = 0x84, VersionRaw = 0x85;

            private static readonly string[] Names = {
                "FriendlyName", "VendorName", "ProductName", "SerialNumber", "PnpId", "Version", "Revision", "Firmware",
                "BuildUser", "BuildDate", null, null, null, "UniqueId", "AppStartAddress", "Hardware"
            };

            /// <summary>
            /// Give the name of an entry, and its value as text, or as a number (raw entries up to 8 bytes)
            /// </summary>
            public static void FormatEntry(byte index, byte[] value, out string name, out string str, out ulong num)
            {
                int i = index & 0x7F;
                name = (i < Names.Length && Names[i] != null) ? Names[i] : string.Format("{0:X02}", i);
                str = null;
                num = 0;

                if ((index & 0x80) == 0)
                {
                    str = StrUtils.ToStr(value);
                    return;
                }

                name += "Raw";
                if (value != null && value.Length <= 8)
                {
                    foreach (byte b in value)
                        num = (num << 8) | b;
                }
                else
                {
                    str = BinConvert.ToHex(value);
                }
            }

            public class PowerState
            {
                public enum BatteryStatusE : byte { UNKNOWN = 0 }
                public enum UsbConnectedToE : byte { UNKNOWN = 0 }

                public bool HasBattery, HasPowerByNetwork, HasPowerByUSB, HasExternalSupply;
                public bool IsOnBattery, IsOnNetwork, IsOnUSB, IsOnExternalSupply;
                public BatteryStatusE BatteryStatus;
                public UsbConnectedToE UsbConnectedTo;

                /// <summary>
                /// [sources the device has] [sources in use] (bits: battery, network, USB, external) [battery status] [USB host]
                /// </summary>
                internal PowerState(byte[] b)
                {
                    HasBattery = (b[0] & 0x01) != 0;
                    HasPowerByNetwork = (b[0] & 0x02) != 0;
                    HasPowerByUSB = (b[0] & 0x04) != 0;
                    HasExternalSupply = (b[0] & 0x08) != 0;
                    IsOnBattery = (b[1] & 0x01) != 0;
                    IsOnNetwork = (b[1] & 0x02) != 0;
                    IsOnUSB = (b[1] & 0x04) != 0;
                    IsOnExternalSupply = (b[1] & 0x08) != 0;
                    BatteryStatus = (BatteryStatusE)b[2];
                    UsbConnectedTo = (UsbConnectedToE)b[3];
                }
            }

            public class BatteryState
            {
                public int Level, Accumulator, Current, Voltage, Temperature;

                /// <summary>
                /// [level %] then accumulator, current (mA), voltage (mV), temperature (0.1 C) as signed 16-bit big endian
                /// </summary>
                internal BatteryState(byte[] b)
                {
                    Level = b[0];
                    Accumulator = (short)((b[1] << 8) | b[2]);
                    Current = (short)((b[3] << 8) | b[4]);
                    Voltage = (short)((b[5] << 8) | b[6]);
                    Temperature = (short)((b[7] << 8) | b[8]);
                }
            }

            public class BootloaderFlags
            {
                public byte Version, Timeout;
                public bool Present, ForceBootloader, ColdReset, JustFlashed;
                public bool HasStorage, HasVegas, HasBattery, HasUsb, HasEthernet, HasAesHW;
                public uint FirmwareBegin, FirmwareEnd, Rfu;

                /// <summary>
                /// [version] [timeout] [state bits] [feature bits] [firmware begin] [firmware end] [rfu] (32-bit little endian)
                /// </summary>
                internal BootloaderFlags(byte[] b)
                {
                    Version = b[0];
                    Timeout = b[1];
                    Present = (b[2] & 0x01) != 0;
                    ForceBootloader = (b[2] & 0x02) != 0;
                    ColdReset = (b[2] & 0x04) != 0;
                    JustFlashed = (b[2] & 0x08) != 0;
                    HasStorage = (b[3] & 0x01) != 0;
                    HasVegas = (b[3] & 0x02) != 0;
                    HasBattery = (b[3] & 0x04) != 0;
                    HasUsb = (b[3] & 0x08) != 0;
                    HasEthernet = (b[3] & 0x10) != 0;
                    HasAesHW = (b[3] & 0x20) != 0;
                    FirmwareBegin = BitConverter.ToUInt32(b, 4);
                    FirmwareEnd = BitConverter.ToUInt32(b, 8);
                    Rfu = BitConverter.ToUInt32(b, 12);
                }
            }
        }

        /// <summary>
        /// Registers 0100-01FF: constants of the device
        /// </summary>
        public class Constants
        {
            private enum Registers : ushort
            {
                Fuses = 0x0100,
                SerialNumber = 0x0103,
                Hardware = 0x0108
            }

            public static string GetRegisterName(ushort address)
            {
                return RegisterName(typeof(Registers), address);
            }
        }

        /// <summary>
        /// Registers 0200-02FF: configuration of the device
        /// </summary>
        public class Configuration
        {
            public enum Registers : ushort
            {
                ConfigId = 0x0200,
                Inventory = 0x0201
            }

            /// <summary>
            /// The registers that belong to one device, and are kept when a common configuration is written
            /// </summary>
            public static readonly List<Registers> IndividualRegisters = new List<Registers> { Registers.ConfigId, Registers.Inventory };

            public static string GetRegisterName(ushort address)
            {
                return RegisterName(typeof(Registers), address);
            }
        }

        /// <summary>
        /// Registers 0300-03FF: templates
        /// </summary>
        public class Templates
        {
            public static string GetRegisterName(ushort address)
            {
                return RegisterName(null, address);
            }
        }

        /// <summary>
        /// Registers 0400-04FF: statistics counters (32-bit big endian)
        /// </summary>
        public class Statistics
        {
            public enum Registers : ushort
            {
            }

            public static string GetRegisterName(ushort address)
            {
                return RegisterName(typeof(Registers), address);
            }
        }

        private static string RegisterName(Type registers, ushort address)
        {
            if (registers != null && Enum.IsDefined(registers, address))
                return Enum.GetName(registers, address);
            return string.Format("{0:X04}", address);
        }
    }
}
