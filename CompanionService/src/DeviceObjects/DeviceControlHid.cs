/*
 * Controls a HID-attached RFID reader identified by an instance string. No connection is held:
 * each operation creates a new RfidScannerHID, connects, does its work and disconnects, so Open
 * and Close have nothing to do. Register access also needs a handshake and an exclusive lock, and
 * these are released in reverse order on every exit path. Reset, LED and buzzer calls report
 * success even when the connection cannot be made.
 */
using System.Collections.Generic;

using VeldaNix.LibCs;
using VeldaNix.SmartReader;

namespace CompanionService.DeviceObjects
{
    public class DeviceControlHid : DeviceControl
    {
        string HidInstance;

        public DeviceControlHid(string HidInstance)
        {
            this.HidInstance = HidInstance;
        }

        public override bool Open()
        {
            return true;
        }

        public override void Close()
        {
        }

        public override bool Reset()
        {
            // Returns true whether or not Connect succeeded, so a missing reader is not reported
            // here, nor in ResetInDfu, SetRgbLed or SetBuzzer.
            var rdr = new RfidScannerHID();
            if (rdr.Connect(HidInstance))
            {
                rdr.Reset();
                rdr.Disconnect();
            }

            return true;
        }

        public override bool ResetInDfu()
        {
            var rdr = new RfidScannerHID();
            if (rdr.Connect(HidInstance))
            {
                rdr.EnterFlashMode();
                rdr.Disconnect();
            }

            return true;
        }

        /// <summary>
        /// Null when the connection or the handshake fails; the serial number is read only after a
        /// successful handshake.
        /// </summary>
        public override string GetSerialNumber()
        {
            string serial = null;
            var rdr = new RfidScannerHID();
            if (rdr.Connect(HidInstance))
            {
                if (rdr.Handshaking())
                    serial = rdr.SerialNumber;
                rdr.Disconnect();
            }

            return serial;
        }

        protected override bool ReadRegisters(ref string[] values)
        {
            RfidScannerHID rdr = new RfidScannerHID();

            if (!rdr.Connect(HidInstance))
            {
                Logger.Trace("Failed to connect to the reader");
                return false;
            }

            if (!rdr.Handshaking())
            {
                rdr.Disconnect();
                Logger.Trace("Failed to open the reader");
                return false;
            }

            // From here on, every exit calls LeaveExclusive before Disconnect, undoing the steps
            // in reverse order.
            if (!rdr.EnterExclusive())
            {
                rdr.Disconnect();
                Logger.Trace("Failed to lock the reader");
                return false;
            }

            // The loop variable is a byte, so the bound must stay below 0xFF; with i <= 0xFF it
            // would wrap to 0x00 and never end. This covers 255 addresses, matching the array the
            // base class allocates.
            for (byte i = 0x00; i <= 0xFE; i++)
            {
                byte[] value;

                if (!rdr.ReadRegister(i, out value))
                {
                    rdr.LeaveExclusive(true);
                    rdr.Disconnect();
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

            rdr.LeaveExclusive(true);
            rdr.Disconnect();
            return true;
        }

        protected override bool WriteRegisters(Dictionary<byte, byte[]> registers)
        {
            RfidScannerHID rdr = new RfidScannerHID();

            if (!rdr.Connect(HidInstance))
            {
                Logger.Trace("Failed to connect to the reader");
                return false;
            }

            if (!rdr.Handshaking())
            {
                rdr.Disconnect();
                Logger.Trace("Failed to open the reader");
                return false;
            }

            if (!rdr.EnterExclusive())
            {
                rdr.Disconnect();
                Logger.Trace("Failed to lock the reader");
                return false;
            }

            // All registers are erased before any write, so the map replaces the whole register
            // set. Addresses absent from the map or mapped to null end up erased, and an empty map
            // only erases.
            if (!rdr.EraseRegisters(false))
            {
                rdr.LeaveExclusive(true);
                rdr.Disconnect();
                Logger.Trace("Failed to erase the registers");
                return false;
            }

            if (registers != null)
            {
                foreach (KeyValuePair<byte, byte[]> pair in registers)
                {
                    if (pair.Value != null)
                    {
                        // A failed write stops the loop, leaving the registers written so far in
                        // place and the rest erased.
                        if (!rdr.WriteRegister(pair.Key, pair.Value))
                        {
                            rdr.LeaveExclusive(true);
                            rdr.Disconnect();
                            Logger.Trace("Failed to write register {0:X02} into the reader", pair.Key);
                            return false;
                        }
                    }
                }
            }

            rdr.LeaveExclusive(true);
            rdr.Disconnect();
            return true;
        }

        protected override bool SetRgbLed(byte[] rgb_pattern)
        {
            var rdr = new RfidScannerHID();
            if (rdr.Connect(HidInstance))
            {
                // A null pattern, as sent by RestoreUi, hands the LEDs back to automatic control;
                // otherwise the three bytes are red, green and blue.
                if (rgb_pattern == null)
                {
                    rdr.SetLedsAuto();
                }
                else
                {
                    rdr.SetLeds(rgb_pattern[0], rgb_pattern[1], rgb_pattern[2]);
                }
                rdr.Disconnect();
            }
            return true;
        }

        protected override bool SetBuzzer(int time_ms)
        {
            var rdr = new RfidScannerHID();
            if (rdr.Connect(HidInstance))
            {
                // The cast to ushort wraps values outside 0 to 65535; for example, 70000 becomes
                // 4464 and -1 becomes 65535.
                rdr.SetBuzzer((ushort)time_ms);
                rdr.Disconnect();
            }
            return true;
        }
    }
}
