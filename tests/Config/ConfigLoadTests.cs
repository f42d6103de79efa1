using System.Collections.Generic;
using System.IO;
using VeldaNix.DrariLio.Config;
using VeldaNix.LibCs;
using Xunit;

namespace VeldaNix.Tests.Config
{
    public class ConfigLoadTests
    {
        private static string TempFile(string ext, string content)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ext);
            File.WriteAllText(path, content);
            return path;
        }

        [Theory]
        [InlineData(".cfg", "; plain MultiConf\n0C=0A0B\n0201=0102\n0203=!keep\n")]
        [InlineData(".ini", "[general]\ntitle=Door\n[registers]\n0C=0A0B\n0201=0102\n")]
        [InlineData(".json", "{\"title\":\"Door\",\"registers\":[\"0C0A0B\"],\"group2\":{\"01\":\"0102\"},\"0203.s\":\"AB\"}")]
        public void LoadFromFileGivesRegisters(string ext, string content)
        {
            ConfigData data = ConfigData.LoadFromFile(TempFile(ext, content));
            Assert.Equal("0A0B", BinConvert.ToHex(data.GetRegisters1()[0x0C]));
            Dictionary<ushort, byte[]> registers = data.GetRegisters2();
            Assert.Equal("0102", BinConvert.ToHex(registers[0x0201]));
            if (ext == ".json")
                Assert.Equal("4142", BinConvert.ToHex(registers[0x0203]));
            if (ext != ".cfg")
                Assert.Equal("Door", data.Title);
        }

        [Theory]
        [InlineData(".cfg", "0C=0A0B\nFF=01\nclear\n")]
        [InlineData(".ini", "[registers]\n0C=0A0B\nFF=01\nclear\n")]
        public void RegisterFFBeforeClearLoads(string ext, string content)
        {
            ConfigData data = ConfigData.LoadFromFile(TempFile(ext, content));
            Assert.Equal("0A0B", BinConvert.ToHex(data.GetRegisters1()[0x0C]));
        }

        [Fact]
        public void ProtectedConfigRoundTrip()
        {
            string plain = TempFile(".json", "{\"type\":\"multiconf\",\"group2\":{\"01\":\"C0FFEE\"}}");
            string prot = TempFile(".json", "");
            Interactions.ConfigPasswordInteraction = new QuietPasswordInteraction("s3cret");
            JSONConfig json = JSONConfig.CreateFromFile(plain);
            Assert.Equal(JSONConfig.TypeE.V2Config, json.Type);
            Assert.True(json.SetProtect(true));
            Assert.True(json.SaveToFile(prot));
            Assert.DoesNotContain("C0FFEE", File.ReadAllText(prot));

            Assert.Equal("C0FFEE", BinConvert.ToHex(ConfigData.LoadFromFile(prot).GetRegisters2()[0x0201]));

            Interactions.ConfigPasswordInteraction = new QuietPasswordInteraction("wrong");
            Assert.Null(JSONConfig.CreateFromFile(prot));

            Interactions.ConfigPasswordInteraction = new QuietPasswordInteraction("s3cret");
            json = JSONConfig.CreateFromFile(prot);
            Assert.True(json.IsProtected);
            Assert.True(json.SetProtect(false));
            Assert.True(json.SaveToFile(plain));
            Assert.Contains("C0FFEE", File.ReadAllText(plain));
        }

        [Fact]
        public void WriterKeysetLoadsFromCfg()
        {
            string cfg = TempFile(".cfg", "brand=1234\nkey=01020304\npublic=04" + new string('1', 128) + "\nread=" + new string('2', 32)
                + "\nprivate=" + new string('3', 64) + "\nwrite=" + new string('4', 32) + "\n");
            ConfigData.WriterKeys keys = ConfigData.WriterKeys.LoadFromFile(cfg);
            Assert.Equal("01020304", BinConvert.ToHex(keys.KeyId));
            Assert.Equal(new string('4', 32), BinConvert.ToHex(keys.AuthKeyWrite));
        }

        [Fact]
        public void KeysetTypes()
        {
            Assert.Equal(JSONConfig.TypeE.V2KeysetPublic | JSONConfig.TypeE.V2KeysetPrivate,
                JSONConfig.Create(JSONDecoder.Decode("{\"type\":\"mastercardv2-keyset\"}")).Type);
            Assert.Equal(JSONConfig.TypeE.V2Config | JSONConfig.TypeE.V2Multi,
                JSONConfig.Create(JSONDecoder.Decode("{\"type\":\"multiconf\",\"contents\":[]}")).Type);
            Assert.Equal(JSONConfig.TypeE.None, JSONConfig.Create(JSONDecoder.Decode("{\"type\":\"other\"}")).Type);
        }
    }
}
