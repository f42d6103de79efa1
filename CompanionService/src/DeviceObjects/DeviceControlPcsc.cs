/*
 * Controls a reader reached through PC/SC, using a list of candidate reader names. Each operation
 * opens a fresh direct channel with Connect, wraps it in a ReaderHelper for register, LED and
 * buzzer commands, and disconnects at the end, so Open and Close have nothing to do. LED and
 * buzzer calls report success even when no reader could be reached.
 */
using System.Collections.Generic;

using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.ReaderHelpers;

namespace CompanionService.DeviceObjects
{
    public class DeviceControlPcsc : DeviceControl
    {
        string[] PcscReaders;

        public DeviceControlPcsc(string[] PcscReaders)
        {
            this.PcscReaders = PcscReaders;
        }

        public override bool Open()
        {
            return true;
        }

        public override void Close()
        {
        }

        /// <summary>
        /// Tries the names in order and returns the first channel whose direct connection succeeds,
        /// disposing each one that fails. Returns null for a null or empty list, or when none
        /// connects.
        /// </summary>
        SCardChannel Connect()
        {
            if (PcscReaders == null || PcscReaders.Length == 0)
                return null;

            for (int i = 0; i < PcscReaders.Length; i++)
            {
                var scc = new SCardChannel(PcscReaders[i]);
                if (scc.ConnectDirect())
                    return scc;
                scc.Dispose();
            }

            Logger.Trace("Failed to connect to the PC/SC reader");
            return null;
        }

        /// <summary>
        /// Null when no reader connects.
        /// </summary>
        public override string GetSerialNumber()
        {
            string serial = null;
            var scc = Connect();
            if (scc != null)
            {
                serial = scc.SerialNumber();
                scc.DisconnectLeave();
            }

            return serial;
        }

        protected override bool ReadRegisters(ref string[] values)
        {
            SCardChannel scc = Connect();
            if (scc == null)
                return false;

            ReaderHelper driver = new ReaderHelper(scc);

            // Same byte loop bound as the HID version: 0xFE is the last address, because i <= 0xFF
            // would wrap and never end; the 255 addresses fill the base array.
            for (byte i = 0x00; i <= 0xFE; i++)
            {
                byte[] value;

                if (!driver.ReadRegister(i, out value))
                {
                    scc.Disconnect();
                    Logger.Trace("Failed to read register {0:X02} from the reader", i);
                    return false;
                }
                if (value != null)
                {
                    values[i] = BinConvert.ToHex(value);
                }
                else
                {
                    values[i] = null;
                }
            }

            scc.DisconnectLeave();
            return true;
        }

        protected override bool WriteRegisters(Dictionary<byte, byte[]> registers)
        {
            SCardChannel scc = Connect();
            if (scc == null)
                return false;

            ReaderHelper driver = new ReaderHelper(scc);

            // Erasing first means the map replaces the whole register set; null values and absent
            // addresses stay erased, and an empty map only erases.
            if (!driver.EraseRegisters(false))
            {
                scc.DisconnectLeave();
                Logger.Trace("Failed to erase the registers");
                return false;
            }

            if (registers != null)
            {
                foreach (KeyValuePair<byte, byte[]> pair in registers)
                {
                    if (pair.Value != null)
                    {
                        if (!driver.WriteRegister(pair.Key, pair.Value))
                        {
                            scc.DisconnectLeave();
                            Logger.Trace("Failed to write register {0:X02} into the reader", pair.Key);
                            return false;
                        }
                    }
                }
            }

            scc.DisconnectLeave();
            return true;
        }

        protected override bool SetRgbLed(byte[] rgb_pattern)
        {
            var scc = Connect();
            if (scc != null)
            {
                var driver = new ReaderHelper(scc);

                // rgb_pattern is passed through as is, including the null that RestoreUi uses.
                driver.SetLeds(rgb_pattern);

                scc.DisconnectLeave();
            }
            return true;
        }

        protected override bool SetBuzzer(int time_ms)
        {
            var scc = Connect();
            if (scc != null)
            {
                var driver = new ReaderHelper(scc);

                // Unlike the HID version, time_ms goes to the driver as an int without a cast.
                driver.Buzzer(time_ms);

                scc.DisconnectLeave();
            }
            return true;
        }
    }
}
