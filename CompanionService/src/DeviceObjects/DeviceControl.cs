/*
 * Defines the device-control contract that reader backends implement, and turns JSON and
 * name-based requests into calls on it. Subclasses supply the primitives for registers, RGB LED,
 * buzzer, opening and identity. The public helpers here parse input, build byte values and call
 * those primitives. Register writes come either as a JSON object keyed by hex address or as a JSON
 * array indexed by address, and both forms end up as one address-to-bytes map handed to
 * WriteRegisters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json;
using VeldaNix.LibCs;

namespace CompanionService.DeviceObjects
{
    public abstract class DeviceControl
    {
        public abstract bool Open();
        public abstract void Close();
        public abstract string GetSerialNumber();

        public virtual string GetVendorName()
        {
            return null;
        }

        public virtual string GetProductName()
        {
            return null;
        }

        public virtual string GetPnpId()
        {
            return null;
        }

        public virtual bool ReaderStart()
        {
            return false;
        }

        public virtual bool ReaderStop()
        {
            return false;
        }

        public virtual bool Reset()
        {
            return false;
        }

        public virtual bool ResetInDfu()
        {
            return false;
        }

        /// <summary>
        /// Subclasses fill values, indexed by register address, with hex strings or null, and
        /// return false on any failure.
        /// </summary>
        protected abstract bool ReadRegisters(ref string[] values);

        /// <summary>
        /// Returns a JSON array of 255 entries (addresses 0x00 to 0xFE), with null for registers
        /// that have no value, or returns null when the subclass read fails.
        /// </summary>
        public string ReadRegisters()
        {
            string[] values = new string[255];
            if (!ReadRegisters(ref values))
                return null;

            return JsonConvert.SerializeObject(values);
        }

        public bool WriteRegistersFromArray(List<string> array)
        {
            // At most 255 entries are accepted, so every index fits in a byte as its register
            // address; a 256-element array is rejected here.
            if (array.Count > 0xFF)
            {
                Logger.Trace("Input array length={0}", array.Count);
                return false;
            }

            Dictionary<byte, byte[]> registers = new Dictionary<byte, byte[]>();

            for (int i = 0; i < array.Count; i ++)
            {
                if (array[i] != null)
                {
                    registers[(byte)i] = BinConvert.HexToBytes(array[i]);
                }
                else
                {
                    // Null entries stay in the map as null; the shown subclasses skip null values,
                    // so that register is left erased.
                    registers[(byte)i] = null;
                }
            }
            return WriteRegisters(registers);
        }

        private bool WriteRegistersFromList(Dictionary<string, string> list)
        {
            Dictionary<byte, byte[]> registers = new Dictionary<byte, byte[]>();
            foreach (var pair in list)
            {
                // Keys are hex addresses; if two keys convert to the same byte, the later pair in
                // enumeration order wins.
                byte key = BinConvert.HexToByte(pair.Key);
                byte[] value = null;
                if (pair.Value != null)
                {
                    value = BinConvert.HexToBytes(pair.Value);
                }
                registers[key] = value;
            }
            return WriteRegisters(registers);
        }

        protected abstract bool WriteRegisters(Dictionary<byte, byte[]> registers);

        /// <summary>
        /// The object form is tried first. An array such as ["01", null] fails that parse, the
        /// exception is swallowed, and it falls through to the array form. A JSON null, or text
        /// that parses as neither form, logs and returns false.
        /// </summary>
        public bool WriteRegisters(string json)
        {
            Dictionary<string, string> list = null;
            try
            {
                list = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            }
            catch { }
            if (list != null)
            {
                return this.WriteRegistersFromList(list);
            }

            List<string> array = null;
            try
            {
                array = JsonConvert.DeserializeObject<List<string>>(json);
            }
            catch { }
            if (array != null)
            {
                return this.WriteRegistersFromArray(array);
            }

            Logger.Trace("WriteRegisters: bad data");
            return false;
        }

        /// <summary>
        /// An empty map makes the shown subclasses erase all registers and write nothing back.
        /// </summary>
        public bool EraseRegisters()
        {
            Dictionary<byte, byte[]> registers = new Dictionary<byte, byte[]>();
            return WriteRegisters(registers);
        }

        /// <summary>
        /// Unknown names map to 0x0F; name must not be null because it is lower-cased first.
        /// </summary>
        public byte GetPattern(string name)
        {
            switch (name.ToLower())
            {
                case "off": return 0x00;
                case "on": case "solid": return 0x01;
                case "blink-slow": return 0x02;
                case "flash": return 0x03;
                case "blink-fast": case "blink": return 0x04;
                case "breath": return 0x05;
                default: return 0x0F;
            }
        }

        /// <summary>
        /// Each of the three bytes (red, green, blue) is set to pattern when that channel is part
        /// of the color; for example, "yellow" with 0x04 gives {0x04, 0x04, 0x00}. An unknown color
        /// leaves all three bytes at zero.
        /// </summary>
        public byte[] GetRgbColorPattern(string name, byte pattern = 0x01)
        {
            byte[] value = new byte[3] { 0x00, 0x00, 0x00 };

            switch (name.ToLower())
            {
                case "red": value[0] = pattern; break;
                case "green": value[1] = pattern; break;
                case "blue": value[2] = pattern; break;
                case "yellow": value[0] = value[1] = pattern; break;
                case "cyan": value[1] = value[2] = pattern; break;
                case "magenta": case "pink": value[0] = value[2] = pattern; break;
                case "white": value[0] = value[1] = value[2] = pattern; break;
            };

            return value;
        }

        protected abstract bool SetRgbLed(byte[] rgb_pattern);

        protected abstract bool SetBuzzer(int time_ms);

        private async void RestoreUiLater(int time_ms)
        {
            await Task.Delay(time_ms);
            RestoreUi();
        }

        /// <summary>
        /// Returns as soon as the LED and buzzer calls succeed; the restore runs later on the
        /// thread pool and its result is never observed.
        /// </summary>
        public virtual bool Wink()
        {
            byte BlinkFast = GetPattern("blink-fast");
            byte[] color = GetRgbColorPattern("blue", BlinkFast);

            /* Turn the leds into blink blue */
            if (!SetRgbLed(color))
                return false;

            /* Buzz for 400ms */
            if (!SetBuzzer(400))
                return false;

            /* Restore the UI after 2.5 seconds */
            var _ = Task.Run((Action)(() => { RestoreUiLater(2500); })).ConfigureAwait(false);

            return true;
        }

        private class UiCommand
        {
            public string Color;
            public string Pattern;
            public int Buzzer;
        }

        public bool WriteUi(string json)
        {
            // Unlike WriteRegisters, parse exceptions are not caught here and reach the caller; a
            // JSON null yields false.
            UiCommand args = JsonConvert.DeserializeObject<DeviceControl.UiCommand>(json);
            if (args == null)
                return false;

            if (!string.IsNullOrEmpty(args.Color))
            {
                // Without a Pattern the color is solid (0x01); a Buzzer of 0 skips the buzzer, so
                // each part of the command is optional.
                byte pattern = GetPattern("on");

                if (!string.IsNullOrEmpty(args.Pattern))
                    pattern = GetPattern(args.Pattern);

                byte[] color = GetRgbColorPattern(args.Color, pattern);

                if (!SetRgbLed(color))
                    return false;
            }
            if (args.Buzzer != 0)
            {
                if (!SetBuzzer(args.Buzzer))
                    return false;
            }

            return true;
        }

        public bool RestoreUi()
        {
            /* Turn the LEDs back to automatic */
            if (!SetRgbLed(null))
                return false;
            /* Stop the buzzer */
            if (!SetBuzzer(0))
                return false;

            return true;
        }
    }
}
