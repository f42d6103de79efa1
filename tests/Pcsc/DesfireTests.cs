using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;
using Xunit;

namespace VeldaNix.Tests.Pcsc
{
    public class DesfireTests
    {
        static readonly byte[] K = BinConvert.HexToBytes("2B7E151628AED2A6ABF7158809CF4F3C");

        [Theory]   // NIST SP 800-38B, AES-128 examples
        [InlineData("", "BB1D6929E95937287FA37D129B756746")]
        [InlineData("6BC1BEE22E409F96E93D7E117393172A", "070A16B46B4D4144F79BDD9DD04A287C")]
        [InlineData("6BC1BEE22E409F96E93D7E117393172AAE2D8A571E03AC9C9EB76FAC45AF8E5130C81C46A35CE411", "DFA66747DE9AE63030CA32611497C827")]
        public void AesCmac(string message, string mac)
        {
            Assert.Equal(mac, BinConvert.ToHex(Desfire.Cmac(new AesEngine(), K, new byte[16], BinConvert.HexToBytes(message))));
        }

        [Fact]
        public void CrcAndPadding()
        {
            // CRC-32 without its final inversion, least significant byte first
            Assert.Equal("D9C60B34", BinConvert.ToHex(Desfire.Crc32(System.Text.Encoding.ASCII.GetBytes("123456789"))));
            Assert.Equal(32, Desfire.Pad(new byte[17], 16).Length);
            Assert.Equal(16, Desfire.Pad(new byte[16], 16).Length);
            Assert.Equal(24, Desfire.Pad(new byte[21], 8).Length);
        }

        /// <summary>
        /// The card side of AES authentication and of the enciphered GetCardUID answer
        /// </summary>
        class FakeCard : ICardApduTransmitter
        {
            public readonly byte[] Uid = BinConvert.HexToBytes("04112233445566");
            readonly byte[] rndB = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            byte[] encRndB, session, iv;

            static byte[] Crypt(bool encrypt, byte[] key, byte[] iv, byte[] data)
            {
                Aes a = Aes.Create();
                a.Padding = PaddingMode.None;
                ICryptoTransform t = encrypt ? a.CreateEncryptor(key, iv) : a.CreateDecryptor(key, iv);
                return t.TransformFinalBlock(data, 0, data.Length);
            }

            static byte[] Rot(byte[] b) { return b.Skip(1).Concat(b.Take(1)).ToArray(); }

            public RAPDU Transmit(CAPDU capdu)
            {
                byte[] c = capdu.GetBytes();
                byte[] data = c.Skip(5).Take(c.Length > 5 ? c[4] : 0).ToArray();
                switch (c[1])
                {
                    case 0xAA:
                        encRndB = Crypt(true, K, new byte[16], rndB);
                        return new RAPDU(encRndB.Concat(new byte[] { 0x91, 0xAF }).ToArray());
                    case 0xAF:
                        byte[] token = Crypt(false, K, encRndB, data);
                        byte[] rndA = token.Take(16).ToArray();
                        if (!token.Skip(16).SequenceEqual(Rot(rndB)))
                            return new RAPDU(new byte[] { 0x91, 0xAE });
                        session = rndA.Take(4).Concat(rndB.Take(4)).Concat(rndA.Skip(12)).Concat(rndB.Skip(12)).ToArray();
                        iv = new byte[16];
                        return new RAPDU(Crypt(true, K, data.Skip(16).ToArray(), Rot(rndA)).Concat(new byte[] { 0x91, 0x00 }).ToArray());
                    case 0x51:
                        if (session == null)
                            return new RAPDU(new byte[] { 0x91, 0xAE });
                        iv = Desfire.Cmac(new AesEngine(), session, iv, new byte[] { 0x51 });
                        byte[] plain = Desfire.Pad(Uid.Concat(Desfire.Crc32(Uid.Concat(new byte[] { 0 }).ToArray())).ToArray(), 16);
                        return new RAPDU(Crypt(true, session, iv, plain).Concat(new byte[] { 0x91, 0x00 }).ToArray());
                }
                return new RAPDU(new byte[] { 0x91, 0x1C });
            }
        }

        [Fact]
        public void AesAuthenticationThenEncipheredAnswer()
        {
            FakeCard card = new FakeCard();
            Desfire desfire = new Desfire(card, 1);

            Assert.Equal(0xAE, desfire.AuthenticateAes(0, new byte[16]));
            byte[] uid;
            Assert.Equal(0xAE, desfire.GetCardUID(out uid));   // no session, no UID

            Assert.Equal(Desfire.ST_SUCCESS, desfire.AuthenticateAes(0, K));
            Assert.Equal(Desfire.ST_SUCCESS, desfire.GetCardUID(out uid));
            Assert.Equal(card.Uid, uid);
        }
    }
}
