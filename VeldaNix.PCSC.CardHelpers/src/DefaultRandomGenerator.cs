/*
 * Fills new byte arrays from the platform's cryptographic random number generator, creating one
 * instance per object and reusing it for every call.
 */
using System.Security.Cryptography;

namespace VeldaNix.PCSC.CardHelpers
{
    /// <summary>
    /// Generates an array of random bytes
    /// </summary>
    public class DefaultRandomGenerator : IRandomGenerator
    {
        private RandomNumberGenerator rand;

        public DefaultRandomGenerator()
        {
            rand = RandomNumberGenerator.Create();
        }

        public byte[] Get(int length)
        {
            byte[] v = new byte[length];

            rand.GetBytes(v);

            return v;
        }
    }
}
