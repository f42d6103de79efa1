using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VeldaNix.DrariLio.Direct.PCSC;
using VeldaNix.PCSC;
using Xunit;
using Xunit.Abstractions;

namespace VeldaNix.Tests.Pcsc
{
    /// <summary>
    /// Against pcscd with the vsmartcard virtual reader: tests/pcsc-up.sh puts the vicc card into
    /// "Virtual PCD 00 00"; the removal test puts its own card into "Virtual PCD 00 01" and takes it out.
    /// </summary>
    [Collection("Direct")]
    public class ReaderTests
    {
        const string Reader = "Virtual PCD 00 00", SecondReader = "Virtual PCD 00 01";
        readonly ITestOutputHelper output;
        readonly bool up;

        public ReaderTests(ITestOutputHelper output)
        {
            this.output = output;
            if (!File.Exists("/usr/sbin/pcscd"))
            {
                output.WriteLine("SKIPPED: pcscd (Debian pcscd, vsmartcard-vpcd, vsmartcard-vpicc) is not installed");
                return;
            }
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "tests", "pcsc-up.sh")))
                dir = Path.GetDirectoryName(dir);
            Assert.NotNull(dir);
            Process p = Process.Start(new ProcessStartInfo("sh", Path.Combine(dir, "tests", "pcsc-up.sh")) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            up = true;
        }

        static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void ListConnectSelect()
        {
            if (!up) return;
            Assert.Contains(Reader, SCARD.Readers);
            Assert.Equal(Reader, SCARD.ReaderLike("virtual*00 00"));
            Assert.Null(SCARD.ReaderLike("VeldaNix*Contact *"));
            Assert.True(SCARD.ReaderExists(Reader));
            Assert.Empty(SCARD.ListReadersWithInstanceId());   // Windows only

            Assert.True(WaitFor(() => (new SCardReader(Reader).Status & 0x20) != 0));
            using (SCardChannel channel = new SCardChannel(Reader))
            {
                Assert.True(channel.CardPresent);
                Assert.True(channel.Connect());
                Assert.Equal("T=1", channel.ProtocolAsString);
                Assert.Equal(new SCardReader(Reader).CardAtr.AsString(), channel.CardAtr.AsString());

                RAPDU rapdu = channel.Transmit(new CAPDU(0x00, 0xA4, 0x00, 0x0C, new byte[] { 0x3F, 0x00 }));   // SELECT MF
                Assert.Equal(0x9000, rapdu.SW);
                rapdu = channel.Transmit(new CAPDU(0x00, 0xA4, 0x04, 0x0C, new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x99 }));
                Assert.Equal(0x6A82, rapdu.SW);   // no such application
                Assert.Equal(10, channel.Transmit(new CAPDU(0x00, 0x84, 0x00, 0x00, 0x08)).GetBytes().Length);   // GET CHALLENGE

                Assert.Null(channel.Control(new byte[] { 0x00, 0x00 }));   // vpcd has no escape command
                Assert.Equal("SCARD_E_UNSUPPORTED_FEATURE", SCARD.ErrorCodeToString(channel.LastError));
                Assert.True(channel.ReconnectReset());
                Assert.True(channel.DisconnectReset());
                Assert.False(channel.Connected);
                Assert.Null(channel.Transmit(new byte[] { 0x00, 0x84, 0x00, 0x00, 0x08 }));
                Assert.Equal("SCARD_E_INVALID_HANDLE", SCARD.ErrorCodeToString(channel.LastError));

                Assert.True(channel.ConnectDirect());
                Assert.True(channel.ConnectedDirect);
            }
        }

        [Fact]
        public void DirectProbeReadsPcscLiteErrors()
        {
            if (!up) return;
            // vpcd refuses escape commands with SCARD_E_UNSUPPORTED_FEATURE, the Win32 ERROR_INVALID_FUNCTION of winscard
            using (SCardDirectDevice device = new SCardDirectDevice(Reader))
                Assert.Equal(SCardDirectDevice.ProbeResultE.DriverNotCompliant, device.Probe());
        }

        [Fact]
        public void CardRemovedWhileMonitored()
        {
            if (!up) return;
            List<string> events = new List<string>();
            SCardReaderList list = new SCardReaderList();
            Assert.Contains(SecondReader, list.Readers);
            list.StartMonitor((name, state, atr) => { lock (events) events.Add(name + "/" + SCARD.ReaderStatusToString(state)); });

            ProcessStartInfo psi = new ProcessStartInfo("vicc", "-t iso7816 -H 127.0.0.1 -P 35964") { UseShellExecute = false };
            psi.EnvironmentVariables["PYTHONPATH"] = "/tmp/vicc-shim:/usr/lib/python3/site-packages/virtualsmartcard";
            Process vicc = Process.Start(psi);
            try
            {
                SCardChannel channel = new SCardChannel(SecondReader);
                Assert.True(WaitFor(() => channel.CardPresent));
                Assert.True(channel.CardAvailable);
                Assert.True(channel.ConnectExclusive());
                Assert.False(new SCardChannel(SecondReader).CardAvailable);   // held by us
                Assert.Equal(0x9000, channel.Transmit(new CAPDU(0x00, 0xA4, 0x00, 0x0C, new byte[] { 0x3F, 0x00 })).SW);

                vicc.Kill();
                Assert.True(WaitFor(() => !channel.CardPresent));
                Assert.Null(channel.Transmit(new CAPDU(0x00, 0x84, 0x00, 0x00, 0x08)));
                Assert.NotEqual(0u, channel.LastError);
                output.WriteLine("after removal: {0} ({1})", SCARD.ErrorCodeToString(channel.LastError), channel.LastErrorAsString);
                channel.Dispose();

                Assert.True(WaitFor(() => { lock (events) return events.Any(e => e.StartsWith(SecondReader + "/") && e.Contains("EMPTY")); }));
                lock (events)
                    Assert.Contains(events, e => e.StartsWith(SecondReader + "/") && e.Contains("PRESENT"));
            }
            finally
            {
                if (!vicc.HasExited)
                    vicc.Kill();
                list.StopMonitor();
            }
        }
    }
}
