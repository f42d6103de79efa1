using System.Security.Cryptography;

namespace VeldaNix.LibCs
{
    /// <summary>Cryptographically strong random bytes.</summary>
    public static class PRNG
    {
        public static byte[] Generate(int length)
        {
            byte[] result = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(result);
            return result;
        }
    }
}
