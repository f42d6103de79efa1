using System.Security.Cryptography;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>MD5 computed over data given in several parts.</summary>
    public class MD5
    {
        private readonly System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

        public void Update(byte[] data)
        {
            md5.TransformBlock(data, 0, data.Length, null, 0);
        }

        public byte[] Final()
        {
            md5.TransformFinalBlock(new byte[0], 0, 0);
            return md5.Hash;
        }
    }

    public static class SHA256
    {
        public static byte[] Hash(byte[] data)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return sha.ComputeHash(data);
        }

        /// <summary>SHA-256 of the text in the given encoding (UTF-8 when null).</summary>
        public static byte[] Hash(string text, Encoding encoding = null)
        {
            return Hash((encoding ?? Encoding.UTF8).GetBytes(text));
        }

        public static byte[] HMAC(byte[] key, byte[] data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
                return hmac.ComputeHash(data);
        }
    }
}
