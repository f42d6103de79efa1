using System;
using VeldaNix.LibCs;
using Xunit;

namespace VeldaNix.Tests.LibCs
{
    public class CoreBinTests
    {
        [Fact]
        public void HexConversions()
        {
            byte[] b = BinConvert.HexToBytes("00 1a FF");
            Assert.Equal("001AFF", b.ToHex());
            Assert.Equal("1AFF", BinConvert.ToHex(b, 1, 2));
            Assert.Equal("001aff", BinConvert.tohex(b));
            Assert.Equal(0x1234, BinConvert.HexToWord("1234"));
            Assert.Equal(0x1C34, BinConvert.ParseHexInt32("0x1C34"));
            Assert.Throws<FormatException>(() => BinConvert.HexToByte("G1"));
            Assert.Null(BinConvert.TryHexToBytes("0102", 3, 16));
            Assert.Null(BinConvert.TryHexToBytes("01X2"));
            byte[] key;
            Assert.True(BinConvert.TryHexToBytes(new string('A', 32), out key, 16, 16));
            Assert.False("ABC".IsHex());
        }

        [Fact]
        public void EndiannessAndCopy()
        {
            byte[] b = { 0x01, 0x02, 0x03, 0x04, 0x05 };
            Assert.Equal(0x01020304u, BinUtils.ToDword(b));
            Assert.Equal(0x04030201u, BinUtils.ToDword(b, BinUtils.Endianness.Little));
            Assert.Equal(new byte[] { 0x02, 0x01 }, BinUtils.FromWord(0x0102, BinUtils.Endianness.LittleEndian));
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, BinUtils.FromDword(0x0102, BinUtils.Endianness.BIG_ENDIAN));
            Assert.Equal(new byte[] { 2, 3, 4, 5 }, BinUtils.Copy(b, 1, 0));
            Assert.Equal(new byte[] { 2, 3 }, b.Copy(1, 2));
            Assert.True(BinUtils.Equals(b, new byte[] { 1, 2, 3, 9 }, 3));
            Assert.False(BinUtils.Equals(b, new byte[] { 1, 2, 3, 4 }));
            Assert.Equal(new byte[] { 1, 2, 0 }, BinUtils.EnsureSize(new byte[] { 1, 2 }, 3, 3));
        }

        [Fact]
        public void StringCodings()
        {
            Assert.Equal(new byte[] { 0xFB, 0xFF }, StrUtils.Base64UrlDecode("-_8"));
            Assert.Equal("-_8", StrUtils.Base64UrlEncode(new byte[] { 0xFB, 0xFF }));
            Assert.Equal(new byte[] { 0x66, 0x6F }, StrUtils.Base32Decode("MZXQ===="));
            Assert.Equal("QUJD\nREVG", StrUtils.Base64Encode(new byte[] { 65, 66, 67, 68, 69, 70 }, 4));
            Assert.Equal("é", new byte[] { 0, 0xC3, 0xA9 }.ToStr_UTF8(1));
            Assert.True(StrUtils.ReadBoolean("Yes"));
            Assert.False(StrUtils.ReadBoolean("0"));
        }
    }
}
