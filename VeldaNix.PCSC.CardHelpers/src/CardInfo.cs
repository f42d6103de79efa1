/*
 * Reads a card's identifier by sending one fixed command through the inherited channel.
 */
using VeldaNix.LibCs;

namespace VeldaNix.PCSC.CardHelpers
{
    public class CardInfo : CardHelper
    {
        public CardInfo(ICardApduTransmitter Channel)
            : base(Channel)
        {
        }

        public byte[] GetUid()
        {
            CAPDU apdu = new CAPDU(0xFF, 0xCA, 0x00, 0x00, 0x00);

            RAPDU answer = Channel.Transmit(apdu);
            // Returns null when there is no answer or the status word is anything other than
            // 0x9000 (success).
            if (answer != null && answer.SW == 0x9000)
                return answer.DataBytes;

            return null;
        }

        public override bool SelfTest()
        {
            return true;
        }
    }
}
