using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.Direct.Virtual;
using Xunit;

namespace VeldaNix.Tests.Direct
{
    /// <summary>
    /// The virtual device reads virtual-devices.json and its NVM file from the working directory:
    /// every test runs in one temporary directory holding the shipped virtual-devices.json.
    /// </summary>
    static class DirectTestEnv
    {
        static readonly object locker = new object();
        static bool ready;
        static int standInPort;

        public const string DevicePath = "virtual:5C2B7E41-0D3A-4F6B-9C1E-1C34FEFE0001";

        public static void Init()
        {
            lock (locker)
            {
                if (ready)
                    return;
                string dir = AppDomain.CurrentDomain.BaseDirectory, json = null;
                for (; dir != null && json == null; dir = Path.GetDirectoryName(dir))
                {
                    foreach (string candidate in new[] { Path.Combine(dir, "virtual-devices.json"), Path.Combine(dir, "VeldaNix.DrariLio.Direct", "virtual-devices.json") })
                        if (File.Exists(candidate))
                            json = candidate;
                }
                Assert.NotNull(json);
                string work = Path.Combine(Path.GetTempPath(), "direct-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                File.Copy(json, Path.Combine(work, "virtual-devices.json"));
                Directory.SetCurrentDirectory(work);
                ready = true;
            }
        }

        public static int FreeUdpPort()
        {
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// The network stand-in (stubs/NetworkDevice), started once in this process on a free loopback port
        /// </summary>
        public static int StandInPort()
        {
            Init();
            lock (locker)
            {
                if (standInPort == 0)
                {
                    standInPort = FreeUdpPort();
                    int port = standInPort;
                    new Thread(() => DrariLioNetworkStandIn.Program.Main(new[] { "--port=" + port })) { IsBackground = true }.Start();
                    Thread.Sleep(300);
                }
                return standInPort;
            }
        }
    }

    [CollectionDefinition("Direct")]
    public class DirectCollection
    {
    }
}
