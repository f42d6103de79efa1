using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

using WebSocketSharp;
using WebSocketSharp.Server;

namespace VeldaNix.WebSockets
{
    /// <summary>
    /// WebSocket server (RFC 6455, plain TCP, path "/") that reports each client through callbacks
    /// taking the client's UserContext. Clients idle longer than TimeOut are closed.
    /// </summary>
    public class WebSocketServer
    {
        public class UserContext
        {
            internal WebSocketServer server;
            internal WebSocketSharp.WebSocket socket;
            internal DateTime lastActivity = DateTime.Now;

            public EndPoint ClientAddress { get; internal set; }

            /// <summary>The last text message received</summary>
            public string DataFrame { get; internal set; }

            public void Send(string data, bool raw = false, bool close = false)
            {
                try
                {
                    lastActivity = DateTime.Now;
                    socket.Send(data);
                    server.OnSend?.Invoke(this);
                    if (close)
                        socket.Close();
                }
                catch
                {
                    // the client has gone: OnDisconnect reports it
                }
            }
        }

        class Session : WebSocketBehavior
        {
            internal WebSocketServer server;
            UserContext context;

            protected override void OnOpen()
            {
                context = new UserContext() { server = server, socket = Context.WebSocket, ClientAddress = Context.UserEndPoint };
                server.OnConnect?.Invoke(context);
                lock (server.clients)
                    server.clients.Add(context);
                server.OnConnected?.Invoke(context);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                context.lastActivity = DateTime.Now;
                if (!e.IsText)
                    return;
                context.DataFrame = e.Data;
                server.OnReceive?.Invoke(context);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (server.clients)
                    server.clients.Remove(context);
                server.OnDisconnect?.Invoke(context);
            }
        }

        public Action<UserContext> OnReceive, OnSend, OnConnect, OnConnected, OnDisconnect;
        public TimeSpan TimeOut = TimeSpan.FromMinutes(5);

        WebSocketSharp.Server.WebSocketServer server;
        List<UserContext> clients = new List<UserContext>();
        Timer idleTimer;

        public WebSocketServer(int port, IPAddress listen)
        {
            server = new WebSocketSharp.Server.WebSocketServer(listen, port);
            server.AddWebSocketService<Session>("/", s => s.server = this);
        }

        public bool Start()
        {
            try
            {
                server.Start();
            }
            catch
            {
                return false;
            }
            idleTimer = new Timer(CloseIdle, null, 1000, 1000);
            return server.IsListening;
        }

        void CloseIdle(object dummy)
        {
            List<UserContext> idle;
            lock (clients)
                idle = clients.FindAll(c => DateTime.Now - c.lastActivity > TimeOut);
            foreach (UserContext c in idle)
                c.socket.CloseAsync();
        }

        public void Stop()
        {
            idleTimer?.Dispose();
            if (server.IsListening)
                server.Stop();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
