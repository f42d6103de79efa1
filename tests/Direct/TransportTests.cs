using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Network;
using VeldaNix.DrariLio.Direct.PCSC;
using VeldaNix.DrariLio.Direct.Virtual;
using Xunit;

namespace VeldaNix.Tests.Direct
{
    /// <summary>
    /// One job per transport that runs here: list, open, read the descriptor, use the registers, wink
    /// </summary>
    [Collection("Direct")]
    public class TransportTests
    {
        public TransportTests()
        {
            DirectTestEnv.Init();
        }

        /// <summary>
        /// What every transport must do with the virtual device model behind it
        /// </summary>
        static void UseDevice(DirectDevice device, ushort register)
        {
            Assert.True(device.Open());
            Assert.True(device.ReadDescriptor());
            Assert.Equal("DrariLio Virtual", device.Descriptor.ProductName);
            Assert.Equal("VeldaNix", device.Descriptor.VendorName);
            Assert.Equal(0x1C34, device.Descriptor.VendorId);
            Assert.Equal("1.00", device.Descriptor.Version);
            Assert.Matches("^[0-9A-F]{8}$", device.Descriptor.SerialNumber);

            byte[] value = { 0x12, 0x34, (byte)register };
            Assert.True(device.Control.WriteRegister(register, value));
            Assert.True(device.Control.ReadRegister(register, out byte[] read));
            Assert.Equal(value, read);
            Assert.True(device.Control.GetData(7, out byte[] firmware));
            Assert.Equal("drarilio/virtual", System.Text.Encoding.UTF8.GetString(firmware));
            Assert.True(device.Control.Wink());
            Assert.False(device.Control.Shutdown());   // not in the device model
            Assert.Equal(DirectDevice.ProtocolI.STA.ERR_BAD_INS, device.GetLastStatus());
        }

        [Fact]
        public void Virtual()
        {
            List<string> list = DirectDevice.GetList(DirectDevice.ListMode.ModeVirtual);
            Assert.Contains(DirectTestEnv.DevicePath, list);
            DirectDevice device = DirectDevice.Create(list, list.IndexOf(DirectTestEnv.DevicePath), DirectDevice.DeviceCreateOptionsE.NONE, null);
            UseDevice(device, 0x0210);
            device.Close();

            // The register lives in the NVM file of the device, so a new instance (a restart) reads it back
            var restarted = new VirtualDirectDevice(DirectTestEnv.DevicePath);
            Assert.True(restarted.Open());
            Assert.True(restarted.Control.ReadRegister(0x0210, out byte[] value));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x10 }, value);
            Assert.Contains("0210", File.ReadAllText("5C2B7E41-0D3A-4F6B-9C1E-1C34FEFE0001.dat"));

            // Loading the factory configuration erases the configuration registers
            Assert.True(restarted.Control.LoadFactoryConfig());
            Assert.True(restarted.Control.ReadRegister(0x0210, out value));
            Assert.Empty(value);
        }

        [Fact]
        public void NetworkUdpToStandIn()
        {
            int port = DirectTestEnv.StandInPort();
            DirectDevice device = NetworkDirectDevice.Create("udp://127.0.0.1:" + port);
            try
            {
                UseDevice(device, 0x0211);
                device.GetSessionStatistics(out uint commands, out uint tx, out uint rx, out uint avg, out uint max);
                Assert.True(commands >= 10 && tx > 40 * commands && rx >= 7 * commands);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void PcscTransmitThroughVpcd()
        {
            if (!File.Exists("/usr/sbin/pcscd") || !File.Exists("/usr/lib/pcsc/drivers/serial/libifdvpcd.so"))
                return;   // needs Debian pcscd and vsmartcard-vpcd
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "tests", "pcsc-up.sh")))
                dir = Path.GetDirectoryName(dir);
            Process up = Process.Start(new ProcessStartInfo("sh", Path.Combine(dir, "tests", "pcsc-up.sh")) { UseShellExecute = false });
            up.WaitForExit();
            Assert.Equal(0, up.ExitCode);

            using (var card = new VpcdCard(35964, VirtualDirect.GetDevice(DirectTestEnv.DevicePath)))
            {
                const string reader = "pcsc:Virtual PCD 00 01";
                List<string> list = null;
                for (int i = 0; i < 50 && (list == null || !list.Contains(reader)); i++, Thread.Sleep(100))
                    list = DirectDevice.GetList(DirectDevice.ListMode.ModePcsc | DirectDevice.ListMode.PcscAllNames);
                Assert.Contains(reader, list);
                Assert.DoesNotContain(reader, DirectDevice.GetList(DirectDevice.ListMode.ModePcsc));   // not a VeldaNix name

                DirectDevice device = DirectDevice.Create(list, list.IndexOf(reader), DirectDevice.DeviceCreateOptionsE.CCID_FOR_SMARTCARD, null);
                Assert.IsType<SCardDirectDevice>(device);
                bool open = false;
                for (int i = 0; i < 50 && !(open = device.Open()); i++)
                    Thread.Sleep(100);
                try
                {
                    UseDevice(device, 0x0212);
                }
                finally
                {
                    device.Close();
                }
            }
        }

        /// <summary>
        /// A card for the vpcd reader slot on this port (vpcd protocol: 2-byte length, then 1-byte control or an APDU);
        /// it unwraps the APDU FF F0 00 CLA Lc INS data 00 of the transmit mode and answers through the virtual device
        /// </summary>
        sealed class VpcdCard : IDisposable
        {
            readonly TcpClient client;

            public VpcdCard(int port, DirectDevice device)
            {
                client = new TcpClient("127.0.0.1", port);
                NetworkStream s = client.GetStream();
                new Thread(() =>
                {
                    try
                    {
                        for (;;)
                        {
                            byte[] length = Read(s, 2);
                            byte[] msg = Read(s, (length[0] << 8) | length[1]);
                            byte[] reply;
                            if (msg.Length == 1)
                            {
                                if (msg[0] != 0x04)
                                    continue;
                                reply = new byte[] { 0x3B, 0x80, 0x80, 0x01, 0x01 };
                            }
                            else if (msg.Length >= 5 && msg[0] == 0xFF && msg[1] == 0xF0)
                            {
                                byte[] command = new byte[msg[4]];
                                Array.Copy(msg, 5, command, 0, command.Length);
                                device.Exchange(msg[3], command, out byte[] response, null);
                                reply = new byte[response.Length + 1];
                                Array.Copy(response, 1, reply, 0, response.Length - 1);
                                reply[reply.Length - 2] = 0x90;
                                reply[reply.Length - 1] = response[0];
                            }
                            else
                                reply = new byte[] { 0x6D, 0x00 };
                            s.Write(new byte[] { (byte)(reply.Length >> 8), (byte)reply.Length }, 0, 2);
                            s.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            static byte[] Read(NetworkStream s, int n)
            {
                byte[] b = new byte[n];
                for (int got = 0; got < n; )
                {
                    int r = s.Read(b, got, n - got);
                    if (r <= 0)
                        throw new IOException();
                    got += r;
                }
                return b;
            }

            public void Dispose()
            {
                client.Close();
            }
        }
    }
}
