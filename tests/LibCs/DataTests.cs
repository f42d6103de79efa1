using System;
using System.IO;
using System.Text;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Crypto;
using Xunit;

namespace VeldaNix.Tests.LibCs
{
    public class DataTests
    {
        private static string TempFile(string content)
        {
            string path = Path.GetTempFileName();
            if (content != null)
                File.WriteAllText(path, content);
            else
                File.Delete(path);
            return path;
        }

        [Fact]
        public void CfgFileReadsAndWritesPersistWithoutSave()
        {
            string path = TempFile("# comment\nclear\n0C = 0102\nName=a=b\n");
            CfgFile cfg = CfgFile.OpenReadOnly(path);
            Assert.Equal(new[] { "clear", "0C", "Name" }, cfg.Read(false));
            Assert.Equal("0102", cfg.ReadString("0c", "x"));
            Assert.Equal("a=b", cfg.ReadString("Name", null));
            Assert.False(cfg.WriteString("k", "v"));

            CfgFile rw = CfgFile.OpenReadWrite(path);
            Assert.True(rw.WriteInteger("Port", 3998));
            Assert.True(rw.WriteBoolean("On", true));
            Assert.True(rw.Erase("clear"));
            cfg = CfgFile.OpenReadOnly(path);
            Assert.Equal(3998, cfg.ReadInteger("Port", 0));
            Assert.True(cfg.ReadBoolean("On", false));
            Assert.Equal(new[] { "0C", "Name", "Port", "On" }, cfg.Read(false));
        }

        [Fact]
        public void CfgFileAbsent()
        {
            string path = TempFile(null);
            Assert.Equal("def", CfgFile.OpenReadOnly(path).ReadString("seal-create-server-url", "def"));
            Assert.False(File.Exists(path));
            Assert.NotNull(CfgFile.OpenReadWrite(path, true));
            Assert.True(File.Exists(path));
            Assert.Null(CfgFile.OpenReadOnly(Path.GetTempPath()));
        }

        [Fact]
        public void IniFileSections()
        {
            IniFile ini = IniFile.OpenReadOnly(TempFile("top=1\n[general]\ntitle = T\nno-load-defaults=yes\n; c\n[Registers]\n0C=01\n0201=0203\n"));
            Assert.Equal(new[] { "general", "Registers" }, ini.GetSections());
            Assert.Equal(new[] { "0C", "0201" }, ini.ReadSection("registers", false));
            Assert.Null(ini.ReadSection("group1", false));
            Assert.Equal("T", ini.ReadString("General", "Title", ""));
            Assert.True(ini.ReadBoolean("general", "no-load-defaults", false));
            Assert.False(ini.ReadBoolean("general", "absent", false));
            Assert.Null(IniFile.OpenReadOnly(TempFile(null)));
        }

        [Fact]
        public void JsonDecode()
        {
            JSONObject o = JSONDecoder.Decode("{\"a\":[\"01\",2],\"b\":{\"x\":true,\"y\":\"2020-01-01T00:00:00\"},\"n\":258}");
            Assert.Equal(2, o.Get("a").ArrayValue.Count);
            Assert.Equal("2", o["a"].ArrayValue[1].StringValue);
            Assert.Null(o.Get("a").ObjectValue);
            Assert.Null(o.Get("none"));
            Assert.Null(o.GetString("b"));
            Assert.True(o.Get("b").GetBool("x"));
            Assert.Equal("2020-01-01T00:00:00", o.Get("b").GetString("y"));
            Assert.Equal(new[] { "a", "b", "n" }, o.ObjectValue.Keys);
            Assert.Equal(258u, o.Get("n").UIntValue);
            Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => JSONDecoder.Decode("{\"a\":"));
        }

        [Fact]
        public void Asn1TlvRoundTrip()
        {
            byte[] big = new byte[200];
            byte[] buffer = BinUtils.Concat(new Asn1Tlv(0x9F21, new byte[] { 1, 0 }).Serialize(), new Asn1Tlv(0x81, big).Serialize());
            Assert.Equal("9F21020100", BinConvert.ToHex(buffer, 0, 5));
            Assert.Equal("8181C8", BinConvert.ToHex(buffer, 5, 3));

            byte[] rest;
            Asn1Tlv t = Asn1Tlv.Unserialize(buffer, out rest);
            Assert.Equal(0x9F21, t.T_AsWord);
            Assert.Equal(2, t.L);
            t = Asn1Tlv.Deserialize(rest, out rest);
            Assert.Equal(0x81, t.T_AsByte);
            Assert.Equal(big, t.V);
            Assert.Empty(rest);
            Assert.Null(Asn1Tlv.Unserialize(new byte[] { 0x01, 0x05, 0x00 }));
        }

        [Fact]
        public void Hashes()
        {
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", BinConvert.ToHex(VeldaNix.LibCs.SHA256.Hash("abc")));
            Assert.Equal("5BDCC146BF60754E6A042426089575C75A003F089D2739839DEC58B964EC3843",
                BinConvert.ToHex(VeldaNix.LibCs.SHA256.HMAC(Encoding.ASCII.GetBytes("Jefe"), Encoding.ASCII.GetBytes("what do ya want for nothing?"))));
            Assert.Equal("CBF43926", BinConvert.ToHex(CRC32.Hash(Encoding.ASCII.GetBytes("123456789"))));
            VeldaNix.LibCs.MD5 md5 = new VeldaNix.LibCs.MD5();
            md5.Update(Encoding.ASCII.GetBytes("a"));
            md5.Update(Encoding.ASCII.GetBytes("bc"));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", BinConvert.ToHex(md5.Final()));
        }
    }
}
