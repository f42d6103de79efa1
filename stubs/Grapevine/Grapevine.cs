// Stand-in for the Grapevine REST server package, which is not served here.
// A small REST server over System.Net.HttpListener with only the members that CompanionService calls:
// [RestResource] classes whose [RestRoute] methods are tried in declaration order, the first one that
// sends a response wins. A PathInfo starting with '^' is a regex as written, an empty one matches
// every path, any other becomes ^...$ with [name] placeholders matching one segment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Grapevine.Interfaces.Server;
using Grapevine.Interfaces.Shared;
using Grapevine.Server.Attributes;
using Grapevine.Shared;
using HttpStatusCode = Grapevine.Shared.HttpStatusCode;

namespace Grapevine.Shared
{
    public enum HttpMethod { ALL, GET, POST, PUT, DELETE, OPTIONS }

    public enum HttpStatusCode { Ok = 200, NotFound = 404, InternalServerError = 500 }
}

namespace Grapevine.Interfaces.Shared
{
    public enum LogLevel { Trace, Debug, Info, Warn, Error, Fatal }

    public struct LogEvent
    {
        public LogLevel Level;
        public string Message;
    }

    public interface IGrapevineLogger
    {
        LogLevel Level { get; }
        void Log(LogEvent evt);
    }
}

namespace Grapevine.Interfaces.Server
{
    public interface IHttpContext
    {
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
    }

    public interface IHttpRequest
    {
        HttpMethod HttpMethod { get; }
        Uri Url { get; }
        string RawUrl { get; }
        string Payload { get; }
    }

    public interface IHttpResponse
    {
        void AddHeader(string name, string value);
        void SendResponse(string response);
        HttpStatusCode StatusCode { get; set; }
        string StatusDescription { get; set; }
    }
}

namespace Grapevine.Server.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RestResourceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RestRouteAttribute : Attribute
    {
        public HttpMethod HttpMethod { get; set; } = HttpMethod.ALL;
        public string PathInfo { get; set; } = "";
    }
}

namespace Grapevine.Server
{
    public class RestServer : IDisposable
    {
        class Route
        {
            public HttpMethod Method;
            public Regex Path;
            public MethodInfo Handler;
        }

        class Context : IHttpContext, IHttpRequest, IHttpResponse
        {
            HttpListenerContext ctx;
            public bool Sent;

            public Context(HttpListenerContext ctx)
            {
                this.ctx = ctx;
                HttpMethod m;
                HttpMethod = Enum.TryParse(ctx.Request.HttpMethod, true, out m) ? m : HttpMethod.ALL;
                using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                    Payload = reader.ReadToEnd();
            }

            public IHttpRequest Request => this;
            public IHttpResponse Response => this;
            public HttpMethod HttpMethod { get; }
            public Uri Url => ctx.Request.Url;
            public string RawUrl => ctx.Request.RawUrl;
            public string Payload { get; }

            public HttpStatusCode StatusCode
            {
                get { return (HttpStatusCode)ctx.Response.StatusCode; }
                set { ctx.Response.StatusCode = (int)value; }
            }

            public string StatusDescription
            {
                get { return ctx.Response.StatusDescription; }
                set { ctx.Response.StatusDescription = value; }
            }

            public void AddHeader(string name, string value)
            {
                ctx.Response.Headers.Remove(name);
                ctx.Response.AddHeader(name, value);
            }

            public void SendResponse(string response)
            {
                byte[] data = Encoding.UTF8.GetBytes(response ?? "");
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
                Sent = true;
            }
        }

        readonly List<Route> routes = new List<Route>();
        readonly HttpListener listener = new HttpListener();
        Thread thread;

        public IGrapevineLogger Logger { get; set; }

        /// <param name="host">"127.0.0.1" for loopback only, "+" for every interface</param>
        public RestServer(string host, int port)
        {
            listener.Prefixes.Add(string.Format("http://{0}:{1}/", host, port));
        }

        public void Register(Type resource)
        {
            if (resource.GetCustomAttribute<RestResourceAttribute>() == null)
                throw new ArgumentException(resource.FullName + " is not a RestResource");

            foreach (MethodInfo method in resource.GetMethods().OrderBy(m => m.MetadataToken))
                foreach (RestRouteAttribute attr in method.GetCustomAttributes<RestRouteAttribute>())
                {
                    string path = attr.PathInfo ?? "";
                    if (path == "")
                        path = "^.*$";
                    else if (!path.StartsWith("^"))
                        path = "^" + Regex.Replace(path, @"\[\w+\]", "([^/]+)") + "$";
                    routes.Add(new Route() { Method = attr.HttpMethod, Path = new Regex(path), Handler = method });
                }
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true, Name = "RestServer" };
            thread.Start();
        }

        public void Stop()
        {
            if (listener.IsListening)
                listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }

        void Log(LogLevel level, string message)
        {
            if (Logger != null && level >= Logger.Level)
                Logger.Log(new LogEvent() { Level = level, Message = message });
        }

        void Listen()
        {
            try
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Process(ctx));
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Debug, "Listener ended: " + e.Message);
            }
        }

        void Process(HttpListenerContext ctx)
        {
            try
            {
                var context = new Context(ctx);
                Log(LogLevel.Trace, context.HttpMethod + " " + context.RawUrl);
                foreach (Route route in routes)
                {
                    if ((route.Method != HttpMethod.ALL && route.Method != context.HttpMethod) || !route.Path.IsMatch(ctx.Request.Url.AbsolutePath))
                        continue;
                    try
                    {
                        route.Handler.Invoke(route.Handler.IsStatic ? null : Activator.CreateInstance(route.Handler.DeclaringType), new object[] { context });
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Error, route.Handler.Name + ": " + (e.InnerException ?? e).Message);
                        if (!context.Sent)
                        {
                            context.StatusCode = HttpStatusCode.InternalServerError;
                            context.SendResponse("");
                        }
                    }
                    if (context.Sent)
                        return;
                }
                context.StatusCode = HttpStatusCode.NotFound;
                context.SendResponse("");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warn, "Request failed: " + e.Message);
            }
        }
    }
}
