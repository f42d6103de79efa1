using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Math;
using VeldaNix.DrariLio.Config;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;
using Xunit;
using MC = VeldaNix.DrariLio.MasterCardV2.MasterCardV2;

namespace VeldaNix.Tests.MasterCard
{
    /// <summary>
    /// The card side of a DESFire EV1 (AES keys only), enough for what MasterCardV2 sends: AES authentication and
    /// the EV1 secure messaging (CMAC on plain answers, enciphered ChangeKey/WriteData/answers of comm mode 3 files).
    /// Access rights are not enforced, apart from writing only within a session.
    /// </summary>
    class FakeDesfire : SCardChannel
    {
        public class DFile { public byte Comm; public byte[] Data; public List<byte[]> Records; }
        public class App { public byte[][] Keys; public Dictionary<byte, DFile> Files = new Dictionary<byte, DFile>(); }

        public readonly byte[] Uid = BinConvert.HexToBytes("04A1B2C3D4E5F6");
        public byte[] PiccKey = new byte[16];
        public readonly Dictionary<uint, App> Apps = new Dictionary<uint, App>();
        uint selected;
        byte authKey;
        byte[] session, iv, chain, authKeyValue, rndB = new byte[16], pending;

        public FakeDesfire() : base("fake") { }
        public override bool Connected => true;

        static uint U24(byte[] b, int o) { return (uint)(b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)); }
        static byte[] Rot(byte[] b) { return b.Skip(1).Concat(b.Take(1)).ToArray(); }
        static RAPDU R(byte[] data, byte sw2) { return new RAPDU(data.Concat(new byte[] { 0x91, sw2 }).ToArray()); }
        byte[] Cbc(bool enc, byte[] key, byte[] chainIv, byte[] d) { return Desfire.Cbc(new AesEngine(), key, enc, chainIv, d); }
        RAPDU Err(byte sw2) { session = null; return R(new byte[0], sw2); }
        RAPDU Ok(byte[] data)
        {
            if (session == null)
                return R(data, 0);
            iv = Desfire.Cmac(new AesEngine(), session, iv, data.Concat(new byte[] { 0 }).ToArray());
            return R(data.Concat(iv.Take(8)).ToArray(), 0);
        }
        RAPDU Enc(byte[] data)
        {
            byte[] plain = Desfire.Pad(data.Concat(Desfire.Crc32(data.Concat(new byte[] { 0 }).ToArray())).ToArray(), 16);
            return R(Cbc(true, session, iv, plain), 0);
        }
        byte[] Key(byte no) { return selected == 0 ? PiccKey : Apps[selected].Keys[no]; }

        public override RAPDU Transmit(CAPDU capdu)
        {
            byte[] c = capdu.GetBytes();
            if (c[0] == 0xFF)
                return new RAPDU(Uid.Concat(new byte[] { 0x90, 0x00 }).ToArray());
            byte ins = c[1];
            byte[] data = c.Skip(5).Take(c.Length > 5 ? c[4] : 0).ToArray();
            if (ins == 0xAF && pending != null)
            {
                data = pending.Skip(1).Concat(data).ToArray();
                ins = pending[0];
                pending = null;
            }
            if (ins == 0x3D)
            {
                DFile f = Apps[selected].Files[data[0]];
                int expected = 7 + (f.Comm == 3 ? (int)(U24(data, 4) + 4 + 15) / 16 * 16 : (int)U24(data, 4));
                if (data.Length < expected)
                {
                    pending = new byte[] { ins }.Concat(data).ToArray();
                    return R(new byte[0], 0xAF);
                }
            }
            if (session != null && ins != 0xC4 && ins != 0xAF && !(ins == 0x3D && Apps[selected].Files[data[0]].Comm == 3))
                iv = Desfire.Cmac(new AesEngine(), session, iv, new byte[] { ins }.Concat(data).ToArray());

            switch (ins)
            {
                case 0x5A:
                    session = null;
                    selected = U24(data, 0);
                    return (selected == 0 || Apps.ContainsKey(selected)) ? R(new byte[0], 0) : Err(0xA0);
                case 0xAA:
                    session = null;
                    authKey = data[0];
                    authKeyValue = Key(authKey);
                    chain = new byte[16];
                    return R(Cbc(true, authKeyValue, chain, rndB), 0xAF);
                case 0xAF:
                    byte[] token = Cbc(false, authKeyValue, chain, data);
                    if (!token.Skip(16).SequenceEqual(Rot(rndB)))
                        return Err(0xAE);
                    byte[] proof = Cbc(true, authKeyValue, chain, Rot(token.Take(16).ToArray()));
                    session = token.Take(4).Concat(rndB.Take(4)).Concat(token.Skip(12).Take(4)).Concat(rndB.Skip(12)).ToArray();
                    iv = new byte[16];
                    return R(proof, 0);
                case 0x1A:
                    return Err(0xAE);
                case 0x60:
                    return Ok(new byte[12].Concat(new byte[] { 0x18 }).Concat(new byte[15]).ToArray());
                case 0x6A:
                    return Ok(Apps.Keys.SelectMany(a => BitConverter.GetBytes(a).Take(3)).ToArray());
                case 0x51:
                    return Enc(Uid);
                case 0xFC:
                    Apps.Clear();
                    return Ok(new byte[0]);
                case 0xC4:
                    byte[] p = Cbc(false, session, iv, data.Skip(1).ToArray());
                    if (!Desfire.Crc32(new byte[] { 0xC4, data[0] }.Concat(p.Take(17)).ToArray()).SequenceEqual(p.Skip(17).Take(4)))
                        return Err(0x1E);
                    bool same = (data[0] & 0x3F) == authKey;
                    byte[] newKey = p.Take(16).Select((b, i) => same ? b : (byte)(b ^ Key((byte)(data[0] & 0x3F))[i])).ToArray();
                    if (selected == 0) PiccKey = newKey; else Apps[selected].Keys[data[0] & 0x3F] = newKey;
                    if (same) { session = null; return R(new byte[0], 0); }
                    return Ok(new byte[0]);
                case 0xCA:
                    Apps[U24(data, 0)] = new App { Keys = Enumerable.Range(0, data[4] & 0x0F).Select(i => new byte[16]).ToArray() };
                    return Ok(new byte[0]);
                case 0xCD:
                    Apps[selected].Files[data[0]] = new DFile { Comm = data[1], Data = new byte[U24(data, 4)] };
                    return Ok(new byte[0]);
                case 0xC0:
                    Apps[selected].Files[data[0]] = new DFile { Comm = data[1], Data = new byte[U24(data, 4)], Records = new List<byte[]>() };
                    return Ok(new byte[0]);
                case 0x3D:
                    if (session == null)
                        return Err(0xAE);
                    DFile w = Apps[selected].Files[data[0]];
                    int len = (int)U24(data, 4);
                    byte[] payload = data.Skip(7).ToArray();
                    if (w.Comm == 3)
                    {
                        payload = Cbc(false, session, iv, payload);
                        if (!Desfire.Crc32(new byte[] { 0x3D }.Concat(data.Take(7)).Concat(payload.Take(len)).ToArray()).SequenceEqual(payload.Skip(len).Take(4)))
                            return Err(0x1E);
                    }
                    Array.Copy(payload, 0, w.Data, U24(data, 1), len);
                    return Ok(new byte[0]);
                case 0xF5:
                    DFile s = Apps[selected].Files[data[0]];
                    return Ok(new byte[] { 0, s.Comm, 0, 0 }.Concat(BitConverter.GetBytes(s.Data.Length).Take(3)).ToArray());
                case 0xBD:
                    DFile r = Apps[selected].Files[data[0]];
                    byte[] content = r.Data.Skip((int)U24(data, 1)).ToArray();
                    return r.Comm == 3 ? Enc(content) : Ok(content);
                case 0xBB:
                    List<byte[]> records = Apps[selected].Files[data[0]].Records;
                    return U24(data, 1) < records.Count ? Ok(records[(int)U24(data, 1)]) : Err(0xBE);
                case 0xEB:
                    Apps[selected].Files[data[0]].Records.Clear();
                    return Ok(new byte[0]);
                case 0xC7:
                    return Ok(new byte[0]);
            }
            return Err(0x1C);
        }
    }

    public class MasterCardTests
    {
        static ConfigData Config(params byte[][] registers)
        {
            ConfigData config = new ConfigData();
            config.SetCommand(0x83, false);
            for (int i = 0; i < registers.Length; i++)
                config.SetConfigurationRegister((ushort)(0x201 + i), registers[i]);
            return config;
        }

        static bool Write(FakeDesfire card, ConfigData.WriterKeys keys, ConfigData config)
        {
            MC mc = MC.CreateWriter(card, keys, config);
            uint capacity;
            if (!mc.IsFormatted(false, out capacity))
            {
                Assert.True(mc.IsEmpty(true));
                Assert.True(mc.IsFormattable(out capacity));
                Assert.Equal(4096U, capacity);
                Assert.True(mc.Format());
            }
            return mc.IsWritable() && mc.Write();
        }

        static (bool verified, string dump) Dump(FakeDesfire card, ConfigData.ReaderKeys keys)
        {
            MC mc = MC.CreateReader(card, keys);
            Assert.True(mc.IsFormatted(true));
            Assert.True(mc.Read());
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { mc.Dump(""); }
            finally { Console.SetOut(console); }
            return (mc.VerifySignature(), output.ToString());
        }

        [Fact]
        public void FormatWriteDumpErase()
        {
            FakeDesfire card = new FakeDesfire();
            ConfigData.WriterKeys keys = MC.GenerateNewKeys(new byte[] { 0x12, 0x34 }, MC.EccCurveE.Default);
            MC writer = MC.CreateWriter(card, keys, Config(new byte[] { 1, 2, 3, 4 }, new byte[100]));
            Assert.Equal(card.Uid, writer.UID);
            Assert.True(Write(card, keys, Config(new byte[] { 1, 2, 3, 4 }, new byte[100])));

            // Format: master key and application write key diversified for this card, read key as it is, three files
            Assert.Equal(writer.GetSecretKeyWrite(0, card.Uid), card.PiccKey);
            FakeDesfire.App app = card.Apps[0x4D4332];
            Assert.Equal(writer.GetSecretKeyWrite(0x4D4332, card.Uid), app.Keys[0]);
            Assert.NotEqual(card.PiccKey, app.Keys[0]);
            Assert.Equal(keys.AuthKeyRead, app.Keys[1]);
            Assert.Equal(new byte[] { 0, 3, 0 }, new byte[] { 1, 2, 3 }.Select(f => app.Files[f].Comm));
            Assert.Equal(new[] { 64, 2048, 64 }, new byte[] { 1, 2, 3 }.Select(f => app.Files[f].Data.Length));
            Assert.Equal("10021234" + "1104" + BinConvert.ToHex(keys.KeyId) + "0000", BinConvert.ToHex(app.Files[1].Data, 12));

            // Read back: the same config, signed; a reader's answer in the response file shows in the dump
            app.Files[3].Records.Add(new byte[] { 0x90, 0x00 });
            var read = Dump(card, keys);
            Assert.True(read.verified);
            Assert.Contains("01=01020304", read.dump);
            Assert.Contains("Response: 9000", read.dump);

            // A shorter config written over a longer one reads back alone
            Assert.True(Write(card, keys, Config(new byte[] { 5 })));
            read = Dump(card, keys);
            Assert.True(read.verified);
            Assert.Contains("01=05", read.dump);
            Assert.DoesNotContain("01=01020304", read.dump);

            // Altered content, or another keyset's public key: the signature does not verify; another read key: not ours
            ConfigData.WriterKeys other = MC.GenerateNewKeys(new byte[2], MC.EccCurveE.Default);
            ConfigData.ReaderKeys mixed = ConfigData.WriterKeys.Create(keys.BrandId, keys.KeyId, other.PublicKey, null, keys.AuthKeyRead, null);
            Assert.False(Dump(card, mixed).verified);
            app.Files[2].Data[5] ^= 1;
            Assert.False(Dump(card, keys).verified);
            Assert.False(MC.CreateReader(card, other).IsFormatted(true));

            // Erase: back to an empty card with the zero master key
            MC eraser = MC.CreateEraser(card, keys);
            Assert.True(eraser.IsErasable());
            Assert.True(eraser.Erase());
            Assert.Empty(card.Apps);
            Assert.Equal(new byte[16], card.PiccKey);

            // The transport keyset, stripped (zero keys in VeldaNix.DrariLio.Config), can't sign: nothing is written
            Assert.False(Write(card, ConfigData.WriterKeys.Create(ConfigData.DefaultKeysE.Default), Config(new byte[] { 7 })));
            Assert.Equal(new byte[2048], card.Apps[0x4D4332].Files[2].Data);
        }

        static string Root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "tests", "pcsc-up.sh")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static (int code, string output) Tool(string args, string work)
        {
            var psi = new ProcessStartInfo("mono", Path.Combine(Root(), "bin", "DrariLioMasterCard.exe") + " " + args)
            {
                WorkingDirectory = work, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                var stderr = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return (p.ExitCode, output + stderr.Result);
            }
        }

        [Theory]
        [InlineData("--no-keyset-pass", "")]
        [InlineData("--keyset-pass P", "P")]
        public void GenerateKeysetThenReload(string protection, string password)
        {
            string work = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var run = Tool("--generate -K keys.json --brand ABCD " + protection, work);
            Assert.True(run.code == 0, run.output);
            Assert.Equal(password != "", File.ReadAllText(Path.Combine(work, "keys.json")).Contains("\"protected\""));

            Interactions.KeySetPasswordInteraction = new QuietPasswordInteraction(password);
            ConfigData.WriterKeys keys = ConfigData.WriterKeys.LoadFromFile(Path.Combine(work, "keys.json"));
            Assert.NotNull(keys);
            Assert.Contains("Key ID: " + BinConvert.ToHex(keys.KeyId), run.output);
            Assert.Equal("ABCD", BinConvert.ToHex(keys.BrandId));
            Assert.Equal(BinUtils.Copy(SHA256.Hash(keys.PublicKey), 0, 4), keys.KeyId);
            // the public key is the private key's P-256 point
            var curve = SecNamedCurves.GetByName("secp256r1");
            Assert.Equal(keys.PublicKey, BinUtils.Copy(curve.G.Multiply(new BigInteger(1, keys.PrivateKey)).Normalize().GetEncoded(false), 1));
            Assert.Equal(new[] { 16, 16 }, new[] { keys.AuthKeyRead.Length, keys.AuthKeyWrite.Length });
        }

        [Fact]
        public void UnsupportedCardReportedCleanly()
        {
            if (!File.Exists("/usr/sbin/pcscd"))
                return;   // pcscd, vsmartcard-vpcd and vsmartcard-vpicc are not installed
            Process up = Process.Start(new ProcessStartInfo("sh", Path.Combine(Root(), "tests", "pcsc-up.sh")) { UseShellExecute = false });
            up.WaitForExit();
            Assert.Equal(0, up.ExitCode);

            // the vicc card is no DESFire; the tool holds the card exclusively, so retry while another test holds it
            string work = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, "c.json"), "{\"type\":\"multiconf\",\"config\":{\"0201\":\"01020304\"}}");
            // the same config protected by the password P: --file-pass opens it before the card is looked at
            File.WriteAllText(Path.Combine(work, "p.json"), "{\"type\":\"multiconf\",\"protected\":\"$E5DFD2$173293B9$1387F6126963BF4582A78034285E94A7F92F950DB2017C8C870B57490BE13513C6BE47BC0C9D68A60CC4E7BA7C81D7FAA81CB2A3C079D3791EA1A9237470B871E4DA5497\"}");
            foreach (string action in new[] { "--dump -t", "--erase -t", "-f c.json -t", "-f p.json --file-pass=P -t" })
            {
                var run = Tool("-n \"Virtual PCD 00 00\" " + action, work);
                for (int i = 0; i < 20 && run.output.Contains("already in use"); i++)
                {
                    System.Threading.Thread.Sleep(500);
                    run = Tool("-n \"Virtual PCD 00 00\" " + action, work);
                }
                Assert.True(run.output.Contains("The card is not supported") && run.code == 213, run.output);
            }
        }
    }
}
