/*
 * Placeholder device control that does nothing: Open reports failure, and the serial, register,
 * LED and buzzer primitives log a warning and return null or false.
 */
using System.Collections.Generic;

using VeldaNix.LibCs;

namespace CompanionService.DeviceObjects
{
    class DeviceControlDummy : DeviceControl
    {
        public DeviceControlDummy()
        {
        }

        /// <summary>
        /// Open always fails, so callers that check it stop before any other call; the base
        /// defaults for vendor, reset and reader hooks stay in place.
        /// </summary>
        public override bool Open()
        {
            return false;
        }

        public override void Close()
        {
        }

        public override string GetSerialNumber()
        {
            Logger.Warning("GetSerialNumber invoked for a dummy device");
            return null;
        }

        protected override bool ReadRegisters(ref string[] values)
        {
            Logger.Warning("ReadRegisters invoked for a dummy device");
            return false;
        }

        protected override bool WriteRegisters(Dictionary<byte, byte[]> registers)
        {
            Logger.Warning("WriteRegisters invoked for a dummy device");
            return false;
        }

        protected override bool SetRgbLed(byte[] rgb_pattern)
        {
            Logger.Warning("SetRgbLed invoked for a dummy device");
            return false;
        }

        protected override bool SetBuzzer(int time_ms)
        {
            Logger.Warning("SetBuzzer invoked for a dummy device");
            return false;
        }
    }
}
