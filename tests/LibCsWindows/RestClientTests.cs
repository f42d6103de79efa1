using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using VeldaNix.LibCs;
using Xunit;

namespace VeldaNix.Tests.LibCsWindows
{
    public class RestClientTests
    {
        // The Seal service call of DrariLioTool: a POST with HTTP Basic authentication that answers JSON;
        // a failed download answers false (the callers then report "Download failed").
        [Fact]
        public void PostSendsBasicAuthAndDownloadFailureIsFalse()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint) probe.LocalEndpoint).Port);
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string auth = context.Request.Headers["Authorization"];
                    byte[] answer = Encoding.UTF8.GetBytes(string.Format("{{\"auth\":\"{0}\"}}", auth));
                    context.Response.StatusCode = context.Request.HttpMethod == "POST" ? 200 : 404;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            try
            {
                JSONObject response = new RestClient(url + "seal", "user", "pw").POST_Json(null, "{}", "application/json");
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pw")), response.GetString("auth"));

                string file = Path.GetTempFileName();
                Assert.False(new RestClient().DownloadTextFile(url + "missing.json", file));
                File.Delete(file);
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
