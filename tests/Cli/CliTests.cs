using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VeldaNix.Tests.Cli
{
    /// <summary>
    /// Each tool is its own exe (same class name Program in each), and it ends through Environment.Exit:
    /// the tests run the exes under mono, in a fresh working directory holding virtual-devices.json with two
    /// virtual devices. Exit codes are negative in the code, so the process sees them modulo 256.
    /// </summary>
    public class CliTests : IDisposable
    {
        const string Devices = "[{\"UniqueId\":\"5C2B7E41-0D3A-4F6B-9C1E-1C34FEFE0001\",\"Implicit\":true,\"ProductName\":\"DrariLio Virtual\",\"SerialNumber\":\"11111111\"}," +
            "{\"UniqueId\":\"5C2B7E41-0D3A-4F6B-9C1E-1C34FEFE0002\",\"Implicit\":true,\"ProductName\":\"Second Reader\",\"SerialNumber\":\"22222222\"}]";

        readonly string work = Path.Combine(Path.GetTempPath(), "cli-tests-" + Guid.NewGuid().ToString("N"));

        public CliTests()
        {
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, "virtual-devices.json"), Devices);
        }

        public void Dispose()
        {
            try { Directory.Delete(work, true); } catch { }
        }

        static string Exe(string name)
        {
            for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                foreach (string candidate in new[] { Path.Combine(dir, name + ".exe"), Path.Combine(dir, "bin", name + ".exe") })
                    if (File.Exists(candidate))
                        return candidate;
            throw new FileNotFoundException(name);
        }

        static Process Start(string exe, string args, string dir)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe(exe) + "\" " + args)
            {
                WorkingDirectory = dir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            return Process.Start(psi);
        }

        (int code, string output) Run(string exe, string args, string input = "")
        {
            using (Process p = Start(exe, args, work))
            {
                var stderr = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), exe + " hangs");
                return (p.ExitCode, output + stderr.Result);
            }
        }

        void Check(string exe, string args, int code, string text, string input = "")
        {
            var r = Run(exe, args, input);
            Assert.True(r.output.Contains(text), r.output);
            Assert.Equal((byte)code, r.code);
        }

        // ---- one job per tool on the virtual device, and the refusals the virtual device answers ----

        [Fact]
        public void ConfigWritesFileThenToolDumpsIt()
        {
            File.WriteAllText(Path.Combine(work, "a.cfg"), "[general]\ntitle=test\n[config]\n01=01020304\n");
            Check("DrariLioConfig", "--no-reset --virtual -i 0 -f a.cfg", 0, "Writing configuration");
            Check("DrariLioConfig", "--virtual -i 0 --read 0201", 0, "0201=01020304");
            var r = Run("DrariLioTool", "--virtual dump-config --names");
            Assert.Contains(": 01020304", r.output);
            Assert.DoesNotContain("01: 01020304", r.output);
        }

        [Fact]
        public void FlashWritesFirmwareFile()
        {
            byte[] image = new byte[600], meta = System.Text.Encoding.ASCII.GetBytes("{\"Firmware\":\"drarilio/test\",\"Revision\":\"2.00\"}");
            var file = new MemoryStream();
            foreach (var part in new[] { Tuple.Create((byte)0, image), Tuple.Create((byte)1, meta), null })
            {
                byte[] data = part != null ? part.Item2 : System.Security.Cryptography.SHA256.Create().ComputeHash(file.ToArray());
                file.WriteByte(part != null ? part.Item1 : (byte)2);
                file.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
                file.Write(data, 0, data.Length);
            }
            File.WriteAllBytes(Path.Combine(work, "fw.bin"), file.ToArray());
            Check("DrariLioFlash", "--virtual -f fw.bin", 0, "The new firmware has been written into the device");
            Check("DrariLioFlash", "--file-meta fw.bin --single", 0, "{ \"Firmware\": \"drarilio/test\", \"Revision\": \"2.00\" }");
        }

        [Theory]
        [InlineData("DrariLioConfig", "--virtual -i 0 --load-defaults", -8, "Failed")]
        [InlineData("DrariLioControl", "--virtual -i 0 -t 0102", 0, "DrariLio Virtual")]
        [InlineData("DrariLioFlash", "--virtual --reset-dfu", -8, "Failed")]
        [InlineData("DrariLioHCE", "--virtual -i 0 --no-stop", 0, "Success")]
        [InlineData("DrariLioRDR", "--virtual -i 0 --no-start --no-stop", 0, "Success")]
        [InlineData("DrariLioRDR", "--virtual -i 0", -6, "Failed")]
        [InlineData("DrariLioSE", "--virtual -d x509 getcrt 0", -59, "Failed")]
        [InlineData("DrariLioTool", "--virtual infos", 0, "DrariLio Virtual")]
        [InlineData("DrariLioTool", "--virtual pass-to-key user \"my phrase\"", 0, "Success")]
        public void ToolJob(string exe, string args, int code, string text)
        {
            var r = Run(exe, args, "\n");
            Assert.True(r.output.Contains(text), r.output);
            Assert.DoesNotContain("No DrariLio device found", r.output);
            Assert.Equal((byte)code, r.code);
        }

        [Fact]
        public void ToolInfosAsJson()
        {
            string output = Run("DrariLioTool", "--virtual infos --json").output;
            var json = Newtonsoft.Json.Linq.JObject.Parse(output.Substring(output.IndexOf('{')));
            Assert.Equal("DrariLio Virtual", (string)json["ProductName"]);
        }

        [Fact]
        public void ConfigRefusesToProtectUntypedJson()
        {
            File.WriteAllText(Path.Combine(work, "my.cfg"), "01=01020304\n");
            Check("DrariLioConfig", "--cfg-to-json my.cfg -o plain.json", 0, "Success");
            Check("DrariLioConfig", "--protect plain.json -o p.json --pass=S3cret", -50, "Failed to enable the protection");
            Assert.False(File.Exists(Path.Combine(work, "p.json")));
        }

        [Fact]
        public void SeRefusesKeyNotOnP256()
        {
            File.WriteAllText(Path.Combine(work, "k384.pem"), "-----BEGIN EC PRIVATE KEY-----\n" +
                "MD4CAQEEMIoobJRFp6g0XaANVK+1WQby6A0eHh091yFJtbIJoDyHu0Sam2Zuk5J4\nBNe2EHIaLaAHBgUrgQQAIg==\n-----END EC PRIVATE KEY-----\n");
            Check("DrariLioSE", "--virtual atecc 2 setkey k384.pem", -59, "The private key shall be a 256-bit");
        }

        [Fact]
        public void ToolPrintsTheSealWithDump()
        {
            File.WriteAllText(Path.Combine(work, "subject.bin"), "hello");
            File.WriteAllText(Path.Combine(work, "k.pem"), "-----BEGIN EC PRIVATE KEY-----\n" +
                "MHcCAQEEIIzN278TRsWkuQTz/mn6eLqA3elrVFFhxl+RUtDLeybNoAoGCCqGSM49\nAwEHoUQDQgAEJDzcTV+Z90vKZI9uAn6Fx3dWCuFmt/H7bAC1z/Z2eyOOJlLm/Cwq\n" +
                "NH6yc8cqc52fmSe5VWSd5rcpQ/9ePe2aMA==\n-----END EC PRIVATE KEY-----\n");
            Check("DrariLioTool", "--virtual --dump seal-create-file subject.bin -K k.pem", 0, "seal=30");
        }

        [Fact]
        public void MasterCardGeneratesKeyset()
        {
            Check("DrariLioMasterCard", "--generate -K keys.json --no-keyset-pass -T JSON", 0, "Key ID");
            Assert.True(File.Exists(Path.Combine(work, "keys.json")));
            Check("DrariLioMasterCard", "--generate -K keys2.json --no-keyset-pass -T JSON --master-key 00112233445566778899AABBCCDDEEFF", 0, "Key ID");
            Check("DrariLioMasterCard", "--generate -K nodir/keys.json --no-keyset-pass -T JSON", -51, "Failed to save the keyset file");
        }

        // ---- a harmless mistake per tool, each checked by its own code ----

        [Theory]
        [InlineData("DrariLioConfig", "--virtual -i 0 -f missing.cfg", -20, "not found")]
        [InlineData("DrariLioControl", "--virtual -i 0 zz", -1, "Invalid data on command line")]
        [InlineData("DrariLioFlash", "--file-meta missing.bin", -20, "Firmware file not found")]
        [InlineData("DrariLioHCE", "--virtual --bogus", -1, "Invalid argument on command line")]
        [InlineData("DrariLioMasterCard", "--generate", -1, "No keyset output file specified")]
        [InlineData("DrariLioRDR", "--virtual --monitor=5", -1, "Invalid argument on command line")]
        [InlineData("DrariLioSE", "--virtual x509 setcrt 1 missing.pem", -1, "does not exists")]
        [InlineData("DrariLioSE", "--virtual x509", -1, "Not enough arguments for X509 operations")]
        [InlineData("DrariLioTool", "--virtual auth-key user 1234", -1, "16-byte value")]
        public void Mistake(string exe, string args, int code, string text)
        {
            Check(exe, args, code, text);
        }

        // ---- base classes: options per transport, device selection ----

        [Theory]
        [InlineData("DrariLioControl", "-T 0102", -1, "--transmit shall be set only after --pcsc")]
        [InlineData("DrariLioTool", "-T infos", -1, "--transmit shall be set only after --pcsc")]
        [InlineData("DrariLioTool", "-S /dev/no-such-port infos", -5, "This serial port does not exist!")]
        [InlineData("DrariLioControl", "-U 0011 --virtual 0102", -1, "16-byte value")]
        [InlineData("DrariLioTool", "-U 00112233445566778899AABBCCDDEEFF -A 00112233445566778899AABBCCDDEEFF --virtual infos", -1, "not both")]
        public void TransportOptions(string exe, string args, int code, string text)
        {
            Check(exe, args, code, text);
        }

        [Theory]
        [InlineData("DrariLioControl", "--virtual -t 0102", "Too many devices")]
        [InlineData("DrariLioControl", "--virtual -i 1 -t 0102", "Second Reader")]
        [InlineData("DrariLioControl", "--virtual -t 0102 \"*second*\"", "Matching device 1: Second Reader")]
        [InlineData("DrariLioTool", "--virtual serno", "serno=11111111")]
        [InlineData("DrariLioTool", "--virtual -i 1 serno", "serno=22222222")]
        [InlineData("DrariLioTool", "--virtual -i 2 serno", "Wrong device index")]
        [InlineData("DrariLioTool", "--virtual serno \"Sec?nd*\"", "serno=22222222")]
        public void DeviceSelection(string exe, string args, string text)
        {
            Assert.Contains(text, Run(exe, args).output);
        }

        [Fact]
        public void NetworkDeviceByAddress()
        {
            int port;
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)u.Client.LocalEndPoint).Port;
            using (Process standIn = Start("DrariLioNetworkStandIn", "--port=" + port, work))
            {
                try
                {
                    System.Threading.Thread.Sleep(1500);
                    Check("DrariLioTool", "--network=127.0.0.1:" + port + " serno", 0, "serno=11111111");
                }
                finally
                {
                    standIn.Kill();
                }
            }
        }
    }
}
