/*
 * Drives a device through a DirectDevice, mapping reset, reader start/stop and wink onto single
 * command exchanges and forwarding the identity queries; the register, LED and buzzer primitives
 * are not supported.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using VeldaNix.Direct;
using VeldaNix.LibCs;

namespace CompanionService.DeviceObjects
{
    class DeviceControlDirect : DeviceControl
    {
        DirectDevice device;

        public DeviceControlDirect(DirectDevice device)
        {
            this.device = device;
        }

        public override bool Open()
        {
            Logger.Debug("Opening the device");
            return device.Open();
        }

        public override void Close()
        {
            Logger.Debug("Closing the device");
            device.Close();
        }

        /// <summary>
        /// Reset and ResetInDfu send the same command pair and differ only in their two-byte
        /// argument; each exchange here passes a timeout value of 1000.
        /// </summary>
        public override bool Reset()
        {
            byte[] args = new byte[2] { 0xDE, 0xAD };
            return device.Exchange(0x58, 0x8E, args, 1000);
        }

        public override bool ResetInDfu()
        {
            byte[] args = new byte[2] { 0xFA, 0xDA };
            return device.Exchange(0x58, 0x8E, args, 1000);
        }

        public override bool ReaderStart()
        {
            return device.Exchange(0x58, 0xA3, null, 1000);
        }

        public override bool ReaderStop()
        {
            return device.Exchange(0x58, 0xA0, null, 1000);
        }

        public override string GetVendorName()
        {
            return device.GetVendorName();
        }

        public override string GetProductName()
        {
            return device.GetProductName();
        }

        public override string GetSerialNumber()
        {
            return device.GetSerialNumber();
        }

        public override string GetPnpId()
        {
            return device.GetPnpId();
        }

        /// <summary>
        /// These primitives always log and return false. As a result, the base ReadRegisters
        /// returns null, and WriteRegisters, EraseRegisters, RestoreUi and any WriteUi that sets a
        /// color or buzzer fail.
        /// </summary>
        protected override bool ReadRegisters(ref string[] values)
        {
            Logger.Warning("ReadRegisters not implemented for a direct device");
            return false;
        }

        protected override bool WriteRegisters(Dictionary<byte, byte[]> registers)
        {
            Logger.Warning("WriteRegisters not implemented for a direct device");
            return false;
        }

        protected override bool SetRgbLed(byte[] rgb_pattern)
        {
            Logger.Warning("SetRgbLed not implemented for a direct device");
            return false;
        }

        protected override bool SetBuzzer(int time_ms)
        {
            Logger.Warning("SetBuzzer not implemented for a direct device");
            return false;
        }

        /// <summary>
        /// Overridden because the base Wink calls SetRgbLed, which fails here; one exchange
        /// replaces the LED, buzzer and delayed-restore sequence.
        /// </summary>
        public override bool Wink()
        {
            byte[] args = new byte[1] { 0x0E };
            return device.Exchange(0x58, 0x90, args, 1000);
        }
    }
}
