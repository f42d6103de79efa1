/*
 * Stand-in for the bridge driver that publishes non-USB VeldaNix devices as PC/SC readers. That
 * driver is a host program that is not part of this build, so no reader is ever a bridge reader.
 */
namespace VeldaNix.PCSC.ReaderHelpers
{
	public static class PcscBridge
	{
		public static bool IsBridgeReader(string readerName)
		{
			return IsBridgeReader(readerName, out bool driverWorks, out bool deviceConnected);
		}

		public static bool IsBridgeReader(string readerName, out bool driverWorks, out bool deviceConnected)
		{
			driverWorks = false;
			deviceConnected = false;
			return false;
		}
	}
}
