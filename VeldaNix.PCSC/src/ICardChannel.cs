/*
 * Card channel contract: connect, read the ATR, exchange APDUs, disconnect.
 */
namespace VeldaNix.PCSC
{
	public interface ICardChannel
	{
		bool Connect();
		CardBuffer GetAtr();
		RAPDU Transmit(CAPDU capdu);
		bool Disconnect();
	}
}
