namespace VeldaNix.PCSC
{
	/// <summary>
	/// Anything that sends a command APDU to a card and returns its response (null on failure)
	/// </summary>
	public interface ICardApduTransmitter
	{
		RAPDU Transmit(CAPDU capdu);
	}
}
