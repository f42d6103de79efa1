/*
 * Device object that never connects. Open logs a debug line and reports failure, Active is always
 * false, and both Exchange overloads return false with null receive data and a zero status. Close
 * and Release do nothing.
 */
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.SmartReader;

namespace CompanionService.DeviceObjects
{
    internal class DummyDirectDevice : DirectDevice
    {
        public DummyDirectDevice(string deviceId)
            : base(deviceId)
        {
            this.deviceId = deviceId;
        }

        public override bool Open()
        {
            logger.debug("Opening Dummy Companion device (spoiler: this will always fail!)");
            return false;
        }

        public override void Close()
        {
        }

        public override void Release()
        {
        }

        public override bool Active()
        {
            return false;
        }

        public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
        {
            recv = null;
            return false;
        }

        public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] recv_data, ExchangeOptions options)
        {
            sta = 0;
            recv_data = null;
            return false;
        }

    }
}
