/*
 * Abstract base for card helpers: it keeps the APDU transmitter given to the constructor, which
 * subclasses send commands through, and requires each subclass to provide SelfTest.
 */
namespace VeldaNix.PCSC.CardHelpers
{
    /// <summary>
    /// A generic class that helps working with some kind of card
    /// </summary>
    public abstract class CardHelper
    {
        protected ICardApduTransmitter Channel;

        public abstract bool SelfTest();

        /// <summary>
        /// Constructor (this class shouldn't be instanciated!)
        /// </summary>
        public CardHelper(ICardApduTransmitter Channel)
        {
            this.Channel = Channel;
        }
    }
}
