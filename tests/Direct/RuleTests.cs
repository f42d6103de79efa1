using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Network;
using VeldaNix.DrariLio.Direct.PCSC;
using VeldaNix.DrariLio.Direct.Virtual;
using Xunit;

namespace VeldaNix.Tests.Direct
{
    [Collection("Direct")]
    public class RuleTests
    {
        public RuleTests()
        {
            DirectTestEnv.Init();
        }

        // ---- UDP frames: a scripted device on a free loopback port answers the protocol class like the stand-in ----

        [Theory]
        [InlineData("timeExtension", true, DirectDevice.DeviceError.OK)]
        [InlineData("wrongClass", false, DirectDevice.DeviceError.WrongResponseClass)]
        [InlineData("truncated", false, DirectDevice.DeviceError.ProtocolViolation)]
        [InlineData("replayed", false, DirectDevice.DeviceError.ProtocolViolation)]
        [InlineData("retry", true, DirectDevice.DeviceError.OK)]
        [InlineData("retryPcsc", true, DirectDevice.DeviceError.OK)]
        public void UdpFrameChecks(string script, bool ok, DirectDevice.DeviceError error)
        {
            var requests = new List<byte[]>();
            DirectDevice model = VirtualDirect.GetDevice(DirectTestEnv.DevicePath);
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                new Thread(() =>
                {
                    try
                    {
                        for (;;)
                        {
                            var remote = new IPEndPoint(IPAddress.Any, 0);
                            byte[] frame = udp.Receive(ref remote);
                            if (frame[1] == 0x00)
                            {
                                byte[] reply = DrariLioNetworkStandIn.Program.Answer(model, frame);
                                if (reply != null)
                                    udp.Send(reply, reply.Length, remote);
                                continue;
                            }
                            lock (requests)
                                requests.Add(frame);
                            if (script.StartsWith("retry") && requests.Count == 1)
                                continue;   // the first send gets no answer
                            // the reply acknowledges the host sequence of the request, a replayed one an older one
                            byte[] ack = HostSequence(frame);
                            if (script == "replayed")
                                ack[3]--;
                            var replies = new List<byte[]>();
                            if (script == "timeExtension" && requests.Count == 1)
                                replies.Add(new byte[] { 0x80, 0x00, 0x00, 0x00, 0x00, 0x00, 0xF0 });
                            replies.Add(new byte[] { 0x80, (byte)(script == "wrongClass" ? frame[1] + 1 : frame[1]), 0x08, 0x00, 0x00, (byte)(script == "truncated" ? 13 : 8) }
                                .Concat(ack).Concat(new byte[] { 0x00, 0x00, 0x00, 0x01, 0x00 }).ToArray());
                            for (int i = 0; i < replies.Count; i++)
                            {
                                if (i > 0)
                                    Thread.Sleep(200);
                                udp.Send(replies[i], replies[i].Length, remote);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();

                int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                DirectDevice device = script == "retryPcsc" ? (DirectDevice)NetDirectDevice.Create("127.0.0.1:" + port) : NetworkDirectDevice.Create("127.0.0.1:" + port);
                var options = new DirectDevice.ExchangeOptions { TimeoutMs = 1000, MaxRetries = 1 };
                try
                {
                    Assert.True(device.Open());
                    Assert.Equal(ok, device.Exchange((byte)DirectDevice.CLA.Control, 0x06, new byte[] { 0xAB }, out byte[] recv, options));
                    Assert.Equal(error, device.GetLastError());
                    if (script.StartsWith("retry"))
                        Assert.True(device.Exchange((byte)DirectDevice.CLA.Control, 0x06, new byte[] { 0xAB }, out recv, options));
                }
                finally
                {
                    device.Close();
                }
                Thread.Sleep(100);
            }

            if (script.StartsWith("retry"))
            {
                // the resend keeps the sequence of the first send, the next command takes the next one
                Assert.Equal(3, requests.Count);
                Assert.Equal(HostSequence(requests[0]), HostSequence(requests[1]));
                Assert.Equal(VeldaNix.LibCs.BinUtils.ToDword(HostSequence(requests[0])) + 1, VeldaNix.LibCs.BinUtils.ToDword(HostSequence(requests[2])));
                return;
            }
            Assert.Single(requests);   // a time extension is waited for, the command is not sent again
            byte[] f = requests[0];
            Assert.Equal(new byte[] { 0x00, 0x58, 0x0F, 0x00 }, f.Take(4).ToArray());   // PCB, CLA, reply-to+MAC+token+sequence
            Assert.Equal(f.Length - 7, f[4] * 256 + f[5]);
            Assert.Equal(6 + 6 + 6 + 16 + 8 + 2, f.Length);
            Assert.Equal(new byte[] { 0x06, 0xAB }, f.Skip(f.Length - 2).ToArray());
        }

        [Fact]
        public void UdpOpenAgainAfterAFailedOpen()
        {
            // the local port cannot be bound, so the open fails after the device address is registered; opening again fails the same way
            var device = VeldaNix.DrariLio.Direct.Network.UdpDirectDevice.Create(70000, IPAddress.Loopback, DirectTestEnv.StandInPort());
            try
            {
                Assert.False(device.Open());
                Assert.False(device.Open());
            }
            finally
            {
                device.Close();
            }
        }

        /// <summary>The host's own sequence counter in a request: the second counter, after reply-to, MAC and token</summary>
        static byte[] HostSequence(byte[] frame)
        {
            int p = 6 + 6 + 6 + ((frame[2] & 0x04) != 0 ? 16 : 0) + 4;
            return frame.Skip(p).Take(4).ToArray();
        }

        // ---- Descriptor TLV of the network GET_DESCRIPTOR ----

        class TlvReader : NetworkDirectDevice
        {
            public TlvReader() : base("tlv")
            {
            }

            public NetworkDirectDeviceDescriptor Parse(byte[] tlv)
            {
                var d = new NetworkDirectDeviceDescriptor();
                DeserializeDescriptor(ref d, tlv);
                return d;
            }
        }

        [Fact]
        public void DescriptorTlv()
        {
            Guid configId = Guid.NewGuid();
            var tlv = new List<byte> { 0x01, 0x08 };
            tlv.AddRange(Encoding.ASCII.GetBytes("VeldaNix"));
            tlv.AddRange(new byte[] { 0x03, 0x04, 0x0A, 0x0B, 0x0C, 0x0D, 0x04, 0x02, 0x01, 0x20, 0x06, 0x04, 0x1C, 0x34, 0xFE, 0xFE, 0x09, 0x10 });
            tlv.AddRange(configId.ToByteArray());
            tlv.AddRange(new byte[] { 0x0A, 0x06, 0x02, 0, 0, 0, 0, 0x01, 0x0B, 0x01, 0x01, 0x7E, 0x01, 0x00 });   // 7E: unknown tag, skipped

            var d = new TlvReader().Parse(tlv.ToArray());
            Assert.Equal("VeldaNix", d.VendorName);
            Assert.Equal("0A0B0C0D", d.SerialNumber);
            Assert.Equal("1.20", d.Version);
            Assert.Equal("1C34FEFE", d.PnpId);
            Assert.Equal(0x1C34, d.VendorId);
            Assert.Equal(0xFEFE, d.ProductId);
            Assert.Equal(configId.ToString().ToUpper(), d.ConfigId);
            Assert.Equal("020000000001", d.EthernetAddress);
            Assert.True(d.Open);
        }

        // ---- Data entries ----

        [Theory]
        [InlineData(0x02, "4472617269", "ProductName", "Drari", 0UL)]
        [InlineData(0x83, "0A0B0C0D", "SerialNumberRaw", null, 0x0A0B0C0DUL)]
        [InlineData(0x8D, "000102030405060708090A0B0C0D0E0F", "UniqueIdRaw", "000102030405060708090A0B0C0D0E0F", 0UL)]
        [InlineData(0x30, "41", "30", "A", 0UL)]
        public void FormatEntry(byte index, string hex, string name, string str, ulong num)
        {
            DirectDevice.GetData.FormatEntry(index, VeldaNix.LibCs.BinConvert.HexToBytes(hex), out string n, out string s, out ulong v);
            Assert.Equal(name, n);
            Assert.Equal(str, s);
            Assert.Equal(num, v);
        }

        // ---- Firmware files ----

        static byte[] Part(byte type, byte[] data)
        {
            return new byte[] { type, (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).ToArray();
        }

        static byte[] Firmware(string revision, bool badChecksum = false, bool meta = true)
        {
            byte[] file = Part(0x00, Enumerable.Range(0, 600).Select(i => (byte)i).ToArray());
            if (meta)
                file = file.Concat(Part(0x01, Encoding.UTF8.GetBytes("{\"Firmware\":\"drarilio/virtual\",\"Revision\":\"" + revision + "\"}"))).ToArray();
            byte[] sha = SHA256.Create().ComputeHash(file);
            if (badChecksum)
                sha[0] ^= 1;
            return file.Concat(Part(0x02, sha)).ToArray();
        }

        [Fact]
        public void FirmwareFileRules()
        {
            byte[] file = Firmware("1.01-002-gabcdef01");
            Assert.True(DirectDevice.DFUI.IsValidFirmware(file, out string error), error);
            Assert.True(DirectDevice.DFUI.GetMetaData(file, out byte[] meta));
            Dictionary<string, string> list = DirectDevice.DFUI.MetaDataToList(meta);
            Assert.Equal("drarilio/virtual", list["Firmware"]);
            Assert.Equal("1.01-002-gabcdef01", list["Revision"]);
            Assert.Contains("\"FileName\": \"a.dfu\"", DirectDevice.DFUI.MetaDataToStr(meta, "a.dfu"));
            Assert.True(DirectDevice.DFUI.FindPart(file, DirectDevice.DFUI.DfuPart.Meta, out uint offset, out byte[] data));
            Assert.Equal(605u + 5, offset);

            Assert.False(DirectDevice.DFUI.IsValidFirmware(Firmware("1", badChecksum: true), out error));
            Assert.True(DirectDevice.DFUI.IsValidFirmware(Firmware("1", badChecksum: true), true, out error));
            Assert.False(DirectDevice.DFUI.IsValidFirmware(Firmware("1", meta: false), true, out error));
            Assert.False(DirectDevice.DFUI.IsValidFirmware(file.Take(file.Length - 1).ToArray(), true, out error));
        }

        [Fact]
        public void FirmwareWriteToVirtualDevice()
        {
            DirectDevice device = VirtualDirect.GetDevice(DirectTestEnv.DevicePath);
            Assert.True(device.Open());
            Assert.True(device.ReadDescriptor());
            var percents = new List<int>();
            device.OnProgress = (d, p) => { percents.Add(p); return true; };
            try
            {
                Assert.True(device.Dfu.Write(Firmware("1.01"), true, out bool upToDate));
                Assert.False(upToDate);
                Assert.Equal(100, percents.Last());
                Assert.True(device.Control.GetBootloaderFlags().HasUsb);

                // the virtual device runs revision 1.00-000-g00000000: nothing to write
                Assert.True(device.Dfu.Write(Firmware(device.Descriptor.FirmwareRevision), true, out upToDate));
                Assert.True(upToDate);
            }
            finally
            {
                device.OnProgress = null;
            }
        }

        // ---- Configuration pushed by the network auto-config ----

        [Fact]
        public void PushConfigurationSetsTheConfigId()
        {
            var config = VeldaNix.DrariLio.Config.ConfigData.LoadFromJSON("{\"0210\": \"CAFE\", \"0201\": \"41\"}");
            byte[] configId = DirectDevice.ComputeConfigIdEx(config);
            Assert.Equal(16, configId.Length);

            DirectDevice device = VirtualDirect.GetDevice(DirectTestEnv.DevicePath);
            Assert.True(device.Open());
            Assert.True(device.Control.WriteRegister(0x0222, new byte[] { 0x01 }));
            Assert.True(device.PushConfiguration(config, true, out bool needReset));
            Assert.True(needReset);
            Assert.True(device.ReadDescriptor());
            Assert.Equal(new Guid(configId).ToString().ToUpper(), device.Descriptor.ConfigId);
            Assert.True(device.Control.ReadRegister(0x0210, out byte[] value));
            Assert.Equal(new byte[] { 0xCA, 0xFE }, value);
            Assert.True(device.Control.ReadRegister(0x0222, out value));
            Assert.Empty(value);   // the factory configuration came back first
        }

        // ---- Events ----

        [Fact]
        public void Events()
        {
            var removed = DirectDevice.DeviceEvent.Create(new DirectDevice.IncomingEvent { DeviceId = "usb1", Sequence = 0xFFFFFFFF, Class = DirectDevice.CLA.Protocol });
            Assert.IsNotType<DirectDevice.ReaderEvent>(removed);
            Assert.Equal("Device usb1 removed", removed.ToString());

            var tag = (DirectDevice.ReaderEvent)DirectDevice.DeviceEvent.Create(new DirectDevice.IncomingEvent
            {
                DeviceId = "usb1", Sequence = 3, Class = DirectDevice.CLA.RDR,
                Buffer = new byte[] { 0x01, 0x05, 0x01, 0x02, 0x00, 0x04, 0xDE, 0xAD, 0xBE, 0xEF, 0x02, 0x41, 0x42 }
            });
            var t = (DirectDevice.ReaderEvent.ReaderTagEventData)tag.Data;
            Assert.True(t.Valid && t.IsInsert && !t.IsRemove && t.DataIsText);
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, t.Uid);
            Assert.Equal("AB", t.DataText);
            Assert.Equal(3u, tag.Sequence);

            var state = (DirectDevice.ReaderEvent.ReaderStateEventData)((DirectDevice.ReaderEvent)DirectDevice.DeviceEvent.Create(new DirectDevice.IncomingEvent
            {
                Class = DirectDevice.CLA.RDR, Buffer = new byte[] { 0x02, 0x01, 0x01, 0x02, 0x01, 0x03, 0x02, 0x01 }
            })).Data;
            Assert.True(state.Active);
            Assert.Equal(new byte[] { 0x01, 0x02 }, state.Interfaces);
            Assert.Equal(new ushort[] { 0x0102, 0x0103, 0x0201 }, state.Protocols);

            Assert.Null(DirectDevice.DeviceEvent.Create(new DirectDevice.IncomingEvent { Class = DirectDevice.CLA.Control, Buffer = new byte[] { 0x01, 0x02 } }));
        }

        // ---- Creation from a listed path ----

        [Fact]
        public void CreateDispatchesOnThePath()
        {
            var list = new List<string> { "pcsc:Some Reader 0", "companion:ABC", DirectTestEnv.DevicePath };
            var pcsc = DirectDevice.Create(list, 0, DirectDevice.DeviceCreateOptionsE.DEVICE_CREATE_FORCE_PCSC_TRANSMIT, null);
            Assert.IsType<SCardDirectDevice>(pcsc);
            Assert.IsType<CompanionDirectDevice>(DirectDevice.Create(list, 1, DirectDevice.DeviceCreateOptionsE.NONE, null));
            Assert.IsType<VirtualDirectDevice>(DirectDevice.Create(list, 2, DirectDevice.DeviceCreateOptionsE.NONE, null));
            Assert.Null(DirectDevice.Create(list, 3, DirectDevice.DeviceCreateOptionsE.NONE, null));

            var dummy = DirectDevice.CreateDummyDevice();
            Assert.False(dummy.Open());
            Assert.False(dummy.Exchange(DirectDevice.CLA.Control, new byte[] { 1 }, out byte[] recv));
            Assert.Equal(DirectDevice.DeviceError.NotImplemented, dummy.GetLastError());
            dummy.Dispose();
        }

        // ---- Seals ----

        [Fact]
        public void Seals()
        {
            Assert.True(Library.SelfTest());
            byte[] subject = Encoding.UTF8.GetBytes("C=FR,O=VeldaNix,CN=0A0B0C0D");

            var generator = GeneratorUtilities.GetKeyPairGenerator("EC");
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 256));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            string privateFile = Path.GetFullPath("seal.private.pem"), publicFile = Path.GetFullPath("seal.pem");
            foreach (var f in new[] { Tuple.Create(privateFile, (object)pair), Tuple.Create(publicFile, (object)pair.Public) })
                using (var w = File.CreateText(f.Item1))
                    new PemWriter(w).WriteObject(f.Item2);

            byte[] seal = DirectDevice.CreateSeal_PrivateFile(privateFile, subject);
            Assert.NotNull(seal);
            Assert.True(DirectDevice.IsSealValid_PublicFile(publicFile, subject, seal));
            subject[0] ^= 1;
            Assert.False(DirectDevice.IsSealValid_PublicFile(publicFile, subject, seal));
            Assert.False(DirectDevice.IsSealValid(subject, seal));   // the maker's key is not in this build
            Assert.Null(DirectDevice.CreateSeal_PrivateFile("missing.pem", subject));
        }
    }
}
