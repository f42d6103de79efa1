using System.Security.Cryptography;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using Xunit;

namespace VeldaNix.Tests.Pcsc
{
    public class ApduTests
    {
        [Fact]
        public void CommandCases()
        {
            byte[] mf = { 0x3F, 0x00 };
            Assert.Equal("00A4000C", new CAPDU(0x00, 0xA4, 0x00, 0x0C, (byte[])null).AsString());            // case 1
            Assert.Equal("0084000008", new CAPDU(0x00, 0x84, 0x00, 0x00, 0x08).AsString());                 // case 2
            Assert.Equal("00A4000C023F00", new CAPDU(0x00, 0xA4, 0x00, 0x0C, mf).AsString());                // case 3
            Assert.Equal("00A40000023F0000", new CAPDU(0x00, 0xA4, 0x00, 0x00, mf, 0x00).ToString());       // case 4
            Assert.Equal("00A4000C023F00", BinConvert.ToHex(new CAPDU("00 a4 00 0c 02 3f 00").GetBytes()));
            Assert.Empty(new CAPDU("not hex").GetBytes());
        }

        [Theory]
        [InlineData("6A82", 0x6A82, "")]
        [InlineData("01029000", 0x9000, "0102")]
        [InlineData("90", 0, "90")]
        public void ResponseSplitsTheStatusWord(string hex, int sw, string data)
        {
            RAPDU r = new RAPDU(BinConvert.HexToBytes(hex));
            Assert.Equal(sw, r.SW);
            Assert.Equal(data, BinConvert.ToHex(r.DataBytes));
            Assert.Equal(data, r.data.AsString());
            Assert.Equal(hex, r.AsString());
        }

        [Theory]
        [InlineData("133457799BBCDFF1", "0123456789ABCDEF", "85E813540F0AB405")]
        [InlineData("0000000000000000", "0000000000000000", "8CA64DE9C1B123A7")]
        public void DesKnownVectors(string key, string plain, string cipher)
        {
            byte[] block = BinConvert.HexToBytes(plain);
            new DES_CORE(BinConvert.HexToBytes(key)).Encrypt(ref block);
            Assert.Equal(cipher, BinConvert.ToHex(block));
            // a 2-key 3DES key made of twice the same DES key is that DES key (transport keys)
            new TDES_CORE(BinConvert.HexToBytes(key + key)).Decrypt(ref block);
            Assert.Equal(plain, BinConvert.ToHex(block));
        }

        [Fact]
        public void TripleDesMatchesTheFrameworkCipher()
        {
            byte[] key = BinConvert.HexToBytes("0123456789ABCDEFFEDCBA9876543210");
            byte[] block = BinConvert.HexToBytes("4E6F772069732074");
            TripleDES reference = TripleDES.Create();
            reference.Mode = CipherMode.ECB;
            reference.Padding = PaddingMode.None;
            byte[] expected = reference.CreateEncryptor(key, null).TransformFinalBlock(block, 0, 8);
            new TDES_CORE(key).Encrypt(ref block);
            Assert.Equal(BinConvert.ToHex(expected), BinConvert.ToHex(block));
        }
    }
}
