using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VeldaNix.LibCs;
using Xunit;

namespace VeldaNix.Tests.LibCs
{
    public class CoreLoggerTests
    {
        [Fact]
        public void ConsoleFormatsOnlyWithArgsAndFiltersByLevel()
        {
            TextWriter saved = Console.Error;
            StringWriter err = new StringWriter();
            Console.SetError(err);
            try
            {
                Logger.ConsoleUseColors = false;
                Logger.ConsoleLevel = Logger.Level.DEBUG;
                Logger.Debug("core-a {not a format}");
                new Logger("Core", "ctx").debug("core-b {0}", 42);
                Logger.ConsoleLevel = Logger.Level.None;
                Logger.Error("core-c");
                Logger.ConsoleLevel = (Logger.Level)(-1);
                Logger.Fatal("core-d");
                Logger.ConsoleLevel = Logger.Level.WARNING;
                Logger.Info("core-e");
                Logger.Warning("core-f");
            }
            finally
            {
                Logger.ConsoleLevel = Logger.Level.NONE;
                Console.SetError(saved);
            }
            string s = err.ToString();
            Assert.Contains("core-a {not a format}", s);
            Assert.Contains("core-b 42", s);
            Assert.Contains("core-f", s);
            Assert.DoesNotContain("core-c", s);
            Assert.DoesNotContain("core-d", s);
            Assert.DoesNotContain("core-e", s);
        }

        [Theory]
        [InlineData("5", Logger.Level.DEBUG)]
        [InlineData("9", Logger.Level.DEBUG)]
        [InlineData("trace", Logger.Level.TRACE)]
        [InlineData("Warning", Logger.Level.WARNING)]
        [InlineData("0", Logger.Level.NONE)]
        [InlineData("junk", Logger.Level.TRACE)]
        public void StringToLevel(string text, Logger.Level expected)
        {
            Assert.Equal(expected, Logger.StringToLevel(text));
        }

        [Fact]
        public void LogFileIsDatedAndPurgedAndSysLogGetsUdp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "core-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string old = Path.Combine(dir, "svc-2000-01-01.log");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                server.Client.ReceiveTimeout = 5000;
                Logger.OpenLogFile(Logger.Level.INFO, Path.Combine(dir, "svc.log"), true, 1);
                Logger.OpenSysLog(Logger.Level.ERROR, "127.0.0.1:" + ((IPEndPoint)server.Client.LocalEndPoint).Port);
                Logger.Trace("core-file-trace");
                Logger.Info("core-file-info");
                Logger.Error("core-syslog");
                IPEndPoint from = null;
                string msg;
                do
                    msg = Encoding.UTF8.GetString(server.Receive(ref from));
                while (!msg.Contains("core-syslog"));
                Logger.OpenSysLog(Logger.Level.NONE, "127.0.0.1");
                Logger.OpenLogFile(Logger.Level.NONE, Path.Combine(dir, "svc.log"), false, 0);
                Assert.StartsWith("<11>", msg);
                Assert.Contains("core-syslog", msg);
            }
            Assert.False(File.Exists(old));
            string log = File.ReadAllText(Path.Combine(dir, "svc-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("core-file-info", log);
            Assert.DoesNotContain("core-file-trace", log);
            Directory.Delete(dir, true);
        }
    }
}
