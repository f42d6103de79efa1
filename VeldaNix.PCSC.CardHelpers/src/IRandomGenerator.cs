/*
 * Supplies byte arrays; Get returns one of the requested length.
 */
namespace VeldaNix.PCSC.CardHelpers
{
    public interface IRandomGenerator
    {
        byte[] Get(int length);
    }
}
