using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CompanionService;
using CompanionService.Config;
using CompanionService.Library;
using Newtonsoft.Json.Linq;
using VeldaNix.DrariLio.Direct;
using Xunit;

namespace VeldaNix.Tests.Companion
{
    /// <summary>The core started as the tray starts it, on free loopback ports, with the shipped virtual devices and the vpcd reader</summary>
    public class CompanionFixture : ICompanionServiceBase, IDisposable
    {
        public CompanionServiceCore Core;
        public HttpClient Http;
        public int WsPort;
        public BlockingCollection<string> HostEvents = new BlockingCollection<string>();
        public string Notified, StopReason, VirtualName;
        int restPort, wsPort;

        public CompanionFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "tests", "pcsc-up.sh")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            Process.Start("/bin/sh", Path.Combine(root, "tests", "pcsc-up.sh")).WaitForExit(60000);
            // the service reads virtual-devices.json (and keeps the virtual devices' data) in its working directory
            string devices = Path.Combine(root, "VeldaNix.DrariLio.Direct", "virtual-devices.json");
            string work = Path.Combine(Path.GetTempPath(), "companion-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            File.Copy(devices, Path.Combine(work, "virtual-devices.json"));
            Directory.SetCurrentDirectory(work);
            VirtualName = "virtual:" + JArray.Parse(File.ReadAllText(devices)).FirstOrDefault(d => !(bool?)d["Implicit"] ?? true)?["UniqueId"];

            var config = new CompanionServiceConfig();
            restPort = config.RestPort;
            wsPort = config.WebSocketPort;
            config.Settings.PcscEnabled = config.Settings.VirtualEnabled = config.RestApiEnabled = config.WebSocketEnabled = true;
            Core = new CompanionServiceCore(config);
            Start();
        }

        public void Start()
        {
            var config = new CompanionServiceConfig();
            config.RestPort = FreePort();
            config.WebSocketPort = WsPort = FreePort();
            Assert.True(Core.Start(this));
            Http = new HttpClient() { BaseAddress = new Uri("http://127.0.0.1:" + config.RestPort) };
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Core.Dispose();
            var config = new CompanionServiceConfig();
            config.RestPort = restPort;
            config.WebSocketPort = wsPort;
        }

        public void StopRequest(string reason, bool restart) { StopReason = reason + (restart ? "+restart" : ""); }
        public void NotifyUser(int timeout, string title, string text, string icon) { Notified = title + ":" + text; }
        public void BroadcastEventMessage(string json_data) { HostEvents.Add(json_data); }
        public string GetMode() { return "test"; }
        public string GetUniqueId() { return Core.UniqueId; }
        public string GetPublicKey() { return Core.PublicKey; }
    }

    // runs alone: the process-wide working directory, virtual devices and vpcd reader are shared with other areas
    [CollectionDefinition("Companion", DisableParallelization = true)]
    public class CompanionCollection : ICollectionFixture<CompanionFixture> { }

    [Collection("Companion")]
    public class CompanionServiceTests
    {
        readonly CompanionFixture f;

        public CompanionServiceTests(CompanionFixture f)
        {
            this.f = f;
        }

        HttpResponseMessage Send(string method, string path, string body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return f.Http.SendAsync(request).Result;
        }

        JToken Json(string method, string path, string body = null, int status = 200)
        {
            HttpResponseMessage response = Send(method, path, body);
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(status == (int)response.StatusCode, path + " -> " + (int)response.StatusCode + " " + text);
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            return text == "" ? null : JToken.Parse(text);
        }

        string VirtualDeviceId()
        {
            return (string)Json("GET", "/devices").First(d => (string)d["Channel"] == "virtual")["DeviceId"];
        }

        string VpcdReaderId()
        {
            JObject readers = (JObject)Json("GET", "/pcsc/readers");
            int i = readers["Names"].Select(n => (string)n).ToList().FindIndex(n => n == "Virtual PCD 00 00");
            Assert.True(i >= 0, readers.ToString());
            return (string)readers["ReaderIds"][i];
        }

        [Fact]
        public void ServiceRoutesDescribeTheRunningService()
        {
            Assert.Equal("success", (string)Json("GET", "/service/ping")["Result"]);
            JToken service = Json("POST", "/service");
            Assert.Equal(f.Core.UniqueId, (string)service["UniqueId"]);
            Assert.Equal(130, ((string)service["PublicKey"]).Length);
            Assert.Equal(f.WsPort, (int)service["WebSocketPort"]);
            Assert.Equal("system", (string)service["Install"]);
            Assert.NotNull(Json("GET", "/service/settings")["ApiVersion"]);
            Assert.True(((JObject)Json("GET", "/service/system")).Count > 0);
            Assert.IsType<JObject>(Json("GET", "/service/versions"));
            Assert.IsType<JArray>(Json("GET", "/utilities/list-serial-ports"));
            Assert.NotNull(Json("GET", "/pcsc/status"));
        }

        [Fact]
        public void HostCallbacksComeFromServiceUiAndControl()
        {
            Json("PUT", "/service/ui", "{\"Title\":\"T\",\"Text\":\"hello\"}");
            Assert.Equal("T:hello", f.Notified);
            Json("POST", "/service/control", "{\"Command\":\"reset\",\"Reason\":\"Test\"}");
            Assert.Equal("Test+restart", f.StopReason);
            Json("POST", "/service/control", "{\"Command\":\"pause\"}", 406);
        }

        [Theory]
        [InlineData("GET", "")]
        [InlineData("GET", "/config/specific")]
        [InlineData("GET", "/data")]
        [InlineData("GET", "/stats")]
        [InlineData("GET", "/firmware-info")]
        [InlineData("POST", "/wink")]
        public void VirtualDeviceRoutesAnswer(string method, string route)
        {
            JToken result = Json(method, "/device/" + VirtualDeviceId() + route);
            Assert.NotEqual("error", (string)result["Result"]);
        }

        [Fact]
        public void ConfigWriteReturnsTheNewConfigId()
        {
            JToken info = Json("PUT", "/device/" + VirtualDeviceId() + "/config", "{\"0210\":\"0102\"}");
            Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-", (string)info["ConfigId"]);
        }

        [Fact]
        public void StatsNameTheCountersByTheLowByteOfTheirRegister()
        {
            // a counter of the device itself: set in the NVM file that the virtual device keeps in the working directory
            string id = (string)JArray.Parse(File.ReadAllText("virtual-devices.json")).First(d => (bool?)d["Implicit"] == true)["UniqueId"];
            File.AppendAllText(id + ".dat", "0407=00000007\n");
            Assert.Equal(7, (int)Json("GET", "/device/" + VirtualDeviceId() + "/stats")["07"]);
        }

        [Theory]
        [InlineData("GET", "/device/NoSuchDevice", null, 410)]
        [InlineData("POST", "/device/NoSuchDevice/wink", null, 410)]
        [InlineData("PUT", "/service/ui", "{not json", 406)]
        [InlineData("PUT", "/device/{virtual}/ui", "null", 499)]
        [InlineData("GET", "/no/such/route", null, 404)]
        [InlineData("OPTIONS", "/devices", null, 200)]
        [InlineData("POST", "/utilities/firmware-info", "{\"Blob\":\"AAEC\"}", 422)]
        public void ErrorPaths(string method, string path, string body, int status)
        {
            Json(method, path.Replace("{virtual}", VirtualDeviceId()), body, status);
        }

        [Fact]
        public void PcscSessionOverRest()
        {
            string id = VpcdReaderId();
            JToken connect = Json("POST", "/pcsc/reader/" + id + "/connect");
            Assert.Equal("success", (string)connect["Result"]);
            string token = (string)connect["Token"];
            JToken transmit = Json("POST", "/pcsc/reader/" + id + "/transmit", "{\"Token\":\"" + token + "\",\"Command\":\"00A4040000\"}");
            Assert.Equal("success", (string)transmit["Result"]);
            Assert.Matches("[0-9A-F]{4}$", (string)transmit["Response"]);
            Assert.Equal("success", (string)Json("POST", "/pcsc/reader/" + id + "/disconnect", "{\"Token\":\"" + token + "\"}")["Result"]);
        }

        class WsClient : IDisposable
        {
            public WebSocketSharp.WebSocket Socket;
            public BlockingCollection<JObject> Messages = new BlockingCollection<JObject>();
            int id;

            public WsClient(int port)
            {
                Socket = new WebSocketSharp.WebSocket("ws://127.0.0.1:" + port);
                Socket.OnMessage += (s, e) => Messages.Add(JObject.Parse(e.Data));
                Socket.Connect();
            }

            public JObject Wait(Func<JObject, bool> match)
            {
                JObject m;
                while (Messages.TryTake(out m, 15000))
                    if (match(m))
                        return m;
                throw new TimeoutException();
            }

            public JObject Event(string name)
            {
                return Wait(m => (string)m["event"] == name);
            }

            public JObject Call(string method, object parameters = null)
            {
                string rid = (++id).ToString();
                Socket.Send(new JObject(new JProperty("jsonrpc", "2.0"), new JProperty("id", rid), new JProperty("method", method), new JProperty("params", parameters == null ? null : JObject.FromObject(parameters))).ToString());
                return Wait(m => (string)m["id"] == rid);
            }

            public void Dispose()
            {
                Socket.Close();
            }
        }

        [Fact]
        public void WebSocketMethodsAndEvents()
        {
            using (var ws = new WsClient(f.WsPort))
            {
                Assert.NotNull(ws.Event("Client.Connect")["params"]["Endpoint"]);

                string id = VpcdReaderId();
                Assert.Contains(id, ws.Call("pcsc.readers")["result"]["ReaderIds"].Select(r => (string)r));
                JToken connect = ws.Call("pcsc.reader." + id + ".connect")["result"];
                Assert.Equal("success", (string)connect["Result"]);
                Assert.True((bool)ws.Call("pcsc.reader." + id, new { Token = (string)connect["Token"] })["result"]["Owner"]);
                Assert.Equal("error", (string)ws.Call("pcsc.reader." + id + ".transmit", new { Token = (string)connect["Token"], Command = "ZZ" })["result"]["Result"]);
                JToken transmit = ws.Call("pcsc.reader." + id + ".transmit", new { Token = (string)connect["Token"], Command = "00A4040000" })["result"];
                Assert.Equal("success", (string)transmit["Result"]);
                Assert.Equal("error", (string)ws.Call("pcsc.reader." + id + ".transmit")["result"]["Result"]);
                Assert.Equal("success", (string)ws.Call("pcsc.reader." + id + ".disconnect", new { Token = (string)connect["Token"] })["result"]["Result"]);

                // the virtual device does not run a reader: it answers, and refuses
                Assert.Equal("error", (string)ws.Call("reader.start." + VirtualDeviceId())["result"]["Result"]);
                Assert.Equal(404, (int)ws.Call("reader.stop.NoSuchDevice")["error"]["code"]);
                Assert.Equal(-32601, (int)ws.Call("reader.start")["error"]["code"]);
                Assert.Equal(-32601, (int)ws.Call("device.list")["error"]["code"]);
            }
        }

        [Fact]
        public void VirtualLookupAttachesADeviceAndReportsTheListChange()
        {
            using (var ws = new WsClient(f.WsPort))
            {
                VeldaNix.DrariLio.Direct.Virtual.VirtualDirect.DetachNonPnpDevice(f.VirtualName);
                int ends = f.HostEvents.Count(e => e.Contains("DeviceLookup.End"));
                Json("POST", "/lookup/begin", "{\"Channel\":\"virtual\",\"Timeout\":3,\"VirtualName\":\"" + f.VirtualName + "\"}");
                Assert.Equal("virtual", (string)ws.Event("DeviceLookup.Begin")["params"]["Channel"]);
                string found = (string)ws.Event("DeviceLookup.Found")["params"]["DeviceId"];
                Json("POST", "/lookup/end", "{\"Channel\":\"network\"}", 422);
                Assert.Contains(found, Json("POST", "/lookup/end", "{\"Channel\":\"virtual\"}").Select(d => (string)d["DeviceId"]));
                Assert.Contains(found, ws.Event("Devices.ListChange")["params"]["DeviceIds"].Select(d => (string)d));
                Assert.Contains(f.HostEvents.ToArray(), e => e.Contains("Devices.ListChange"));
                // an ended lookup does not end again when its timeout comes
                Thread.Sleep(3500);
                Assert.Equal(ends + 1, f.HostEvents.Count(e => e.Contains("DeviceLookup.End")));

                // a found device that is not Plug'N'Play can be bound: the binding is kept in the config
                Json("PUT", "/device/" + found + "/bind", "");
                Assert.Contains(found, new CompanionServiceConfig().Bindings.List());
                Json("PUT", "/device/" + found + "/bind", "", 406);
                Json("DELETE", "/device/" + found + "/bind");
                Assert.DoesNotContain(found, new CompanionServiceConfig().Bindings.List());
            }
        }

        [Fact]
        public void ToolsReachTheVirtualDeviceThroughTheCompanionChannel()
        {
            CompanionDirectDevice.UserApiUrl = f.Http.BaseAddress.ToString();
            var list = DirectDevice.GetList(DirectDevice.ListMode.ModeCompanion);
            DirectDevice d = DirectDevice.Create(list, list.IndexOf("companion:" + VirtualDeviceId()), DirectDevice.DeviceCreateOptionsE.NONE, null);
            Assert.True(d.Open());
            Assert.True(d.ReadDescriptor());
            Assert.Equal("DrariLio Virtual", d.Descriptor.ProductName);
            Assert.True(d.Control.Wink());
            d.Close();
            CompanionDirectDevice.UserApiUrl = null;
        }

        [Fact]
        public void UpdaterReadsTheLatestVersionFromTheServerUrl()
        {
            var config = new CompanionServiceConfig();
            string serverUrl = config.ServerUrl;
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + CompanionFixture.FreePort() + "/");
            try
            {
                config.ServerUrl = server.Prefixes.First().TrimEnd('/');
                string version, url;
                Assert.False(new CompanionServiceUpdater().Check(out version, out url));
                server.Start();
                server.BeginGetContext(r =>
                {
                    HttpListenerContext ctx = server.EndGetContext(r);
                    byte[] data = Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath == "/update/latest.json" ? "{\"Version\":\"9.1.0\"}" : "");
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }, null);
                Assert.True(new CompanionServiceUpdater().Check(out version, out url));
                Assert.Equal("9.1.0", version);
                Assert.Equal(config.ServerUrl + "/update/9.1.0/VeldaNixCompanionSetup.exe", new CompanionServiceUpdater().GetDownloadUrl(version));
            }
            finally
            {
                server.Close();
                config.ServerUrl = serverUrl;
            }
        }

        [Fact]
        public void StopIsSafeTwiceAndTheCoreStartsAgain()
        {
            f.Core.Stop("Test");
            f.Core.Stop("Test");
            Assert.ThrowsAny<Exception>(() => Send("GET", "/service/ping"));
            f.Start();
            Assert.Equal("success", (string)Json("GET", "/service/ping")["Result"]);
        }
    }
}
