/*
 * Runs a WebSocket endpoint that answers JSON-RPC requests and pushes event notifications to every
 * connected client. Start builds the server with callbacks bound to this instance. Connected
 * clients are kept in a locked list that is filled on connect, emptied on disconnect and walked by
 * Broadcast. Each incoming frame is parsed and routed by method-name prefix to the reader or PC/SC
 * command handlers, and the reply goes back on the same connection. Client arrivals and departures
 * are themselves broadcast as events.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;

using CompanionService.Common;
using VeldaNix.WebSockets;
using Grapevine;

namespace CompanionService.WebSocket
{
    /// <summary>
    /// Holds the payload classes placed inside broadcast events; the outer class carries no state
    /// of its own.
    /// </summary>
    public class CompanionWebSocketEvents
    {
        public CompanionWebSocketEvents()
        {
        }

        public class ClientConnectDisconnectData : JsonableObject
        {
            /// <summary>
            /// The client address as text, taken from the connection's ClientAddress when a client
            /// joins or leaves.
            /// </summary>
            public string Endpoint;

            public ClientConnectDisconnectData(string Endpoint)
            {
                this.Endpoint = Endpoint;
            }
        }

        public class CompanionStateChangeData : JsonableObject
        {
            public string Reason;

            public CompanionStateChangeData(string Reason)
            {
                this.Reason = Reason;
            }
        }
    }

    public class CompanionWebSocketServer
    {
        public int Port { get; private set; }

        private WebSocketServer wsServer;
        /// <summary>
        /// When true the server listens on all interfaces; otherwise it binds to loopback, so only
        /// local processes can connect.
        /// </summary>
        private bool Open;

        private Logger logger = null;
        private static int instance = 0;

        /// <summary>
        /// Guards wsClients so that adding or removing a client cannot overlap with Broadcast
        /// walking the list.
        /// </summary>
        private object wsClientsLock = new object();
        private List<WebSocketServer.UserContext> wsClients = new List<WebSocketServer.UserContext>();

        /// <summary>
        /// Defaults to port 3997 on loopback only; each instance takes its logger suffix from the
        /// shared counter.
        /// </summary>
        public CompanionWebSocketServer(int Port = 3997, bool Open = false)
        {
            logger = new Logger(this, (instance++).ToString());

            this.Port = Port;
            this.Open = Open;

            // This process-wide handler applies to outgoing .NET web requests, accepting a
            // certificate only when there are no SSL policy errors; each new instance adds another
            // handler.
            ServicePointManager.ServerCertificateValidationCallback +=
                (sender, cert, chain, sslPolicyError) => sslPolicyError == SslPolicyErrors.None;
        }

        public bool Start()
        {
            try
            {
                logger.trace("WebSocket: starting on port " + Port.ToString());

                // The Open flag picks the bind address, and TimeOut is set to five minutes.
                wsServer = new WebSocketServer(Port, Open ? IPAddress.Any : IPAddress.Loopback)
                {
                    OnReceive = OnReceive, 
                    OnSend = OnSend, 
                    OnConnect = OnConnect, 
                    OnConnected = OnConnected, 
                    OnDisconnect = OnDisconnect, 
                    TimeOut = new TimeSpan(0, 5, 0)
                };

                // When Start fails, wsServer stays assigned but unstarted and the caller receives
                // false.
                if (!wsServer.Start())
                {
                    logger.warning("WebSocket: start failed");

                    return false;
                }

                logger.trace("WebSocket: started");
            }
            catch (Exception ex)
            {
                // With wsServer cleared, the call that Stop makes on it fails inside Stop's own
                // try and is only logged.
                wsServer = null;
                logger.warning("Failed to create the WebSocket");
                logger.warning("Error message: " + ex.Message);
                Stop();
                return false;
            }
            return true;
        }

        public void Stop()
        {
            logger.trace("WebSocket: Stopping");
            // Any exception here, including one from a missing server, is logged at trace level
            // and Stop still returns normally.
            try
            {
                /**
                  * Ask the connection manager to cease activity
                  */

                logger.debug("WebSocket: Stopping WebSocket server");
                wsServer.Stop();
                logger.debug("WebSocket: WebSocket server stopped OK");
                System.Threading.Thread.Sleep(150);

                wsServer.Dispose();
                logger.debug("WebSocket: WebSocket server disposed OK");
                wsServer = null;
            }
            catch (Exception e)
            {
                logger.trace("WebSocket: exception " + e.Message);
            }
            logger.trace("WebSocket: Stopped");
        }

        /// <summary>
        /// Unlike Stop, this checks for a null server first and does not catch exceptions; a second
        /// call only logs.
        /// </summary>
        public void Dispose()
        {
            logger.trace("WebSocket: Disposing");
            if (wsServer != null)
            {
                wsServer.Stop();
                wsServer.Dispose();
                wsServer = null;
            }

            logger.trace("WebSocket: Disposed");
        }

        /// <summary>
        /// Sends the text to each client while holding the lock, so a client joining or leaving
        /// waits until the loop ends.
        /// </summary>
        private void Broadcast(String message)
        {
            logger.info("\tNotification: " + message);

            lock (wsClientsLock)
            {
                foreach (WebSocketServer.UserContext ctx in wsClients)
                {
                    ctx.Send(message, false, false);
                }
            }
        }

        /// <summary>
        /// The event's ToString form is used, the same text form that OnReceive sends as replies.
        /// </summary>
        public void Broadcast(JsonRpcEvent Event)
        {
            Broadcast(Event.ToString());
        }

        private void OnConnect(WebSocketServer.UserContext context)
        {
            logger.trace("WebSocket: Preparing to accept a new client");
        }

        /// <summary>
        /// The client is added before the connect event goes out, so the newcomer also receives its
        /// own Client.Connect.
        /// </summary>
        private void OnConnected(WebSocketServer.UserContext context)
        {
             logger.info(string.Format("WebSocket: Accepted new client {0}", context.ClientAddress.ToString()));

            lock (wsClientsLock)
            {
                wsClients.Add(context);
            }

            Broadcast(new JsonRpcEvent("Client.Connect",
                    new CompanionWebSocketEvents.ClientConnectDisconnectData(context.ClientAddress.ToString())
                    ));
        }

        private void OnReceive(WebSocketServer.UserContext context)
        {
            JsonRpcRequest request = null;
            JsonRpc response = null;

            string responseString = null;

            // If parsing throws, a Parse_error reply is built without a request object.
            try
            {
                string receivedString = context.DataFrame.ToString();
                logger.debug("WebSocket --> {0}", receivedString);
                request = JsonRpcRequest.Create(context, receivedString);
            }
            catch (Exception e)
            {
                logger.info(string.Format("WebSocket:invalid request ({0})", e.Message));
                response = JsonRpcError.Create(JsonRpcError.Codes.Parse_error);
            }

            // If Create returns null without throwing, the frame is answered with Invalid_Request.
            if (request == null && response == null)
            {
                logger.trace(string.Format("WebSocket:invalid content in receive"));
                response = JsonRpcError.Create(JsonRpcError.Codes.Invalid_Request);
            }
            else if (request != null)
            {
                try
                {
                    // Lowering the name makes routing case-insensitive. For example, 'PCSC.x'
                    // becomes 'pcsc.x' and goes to PcscCommands, while 'reader.' and 'readers.' go
                    // to ReaderCommands. Any other name gets Method_not_found.
                    string method = request.Method.ToLower();

                    if (method.StartsWith("reader.") || method.StartsWith("readers."))
                    {
                        response = ReaderCommands.ProcessClientRequest(request);
                    }
                    else if (method.StartsWith("pcsc."))
                    {
                        response = PcscCommands.ProcessClientRequest(request);
                    }
                    else
                    {
                        response = JsonRpcError.Create(request, JsonRpcError.Codes.Method_not_found);
                    }
                }
                catch (Exception e)
                {
                    logger.info(string.Format("WebSocket:request execution failed ({0})", e.Message));
                    // An exception from a handler becomes Internal_error, built without the
                    // request.
                    response = JsonRpcError.Create(JsonRpcError.Codes.Internal_error);
                }
            }

            // Each branch above assigns a response, and it is sent only to the requesting client,
            // not broadcast.
            responseString = response.ToString();
            logger.debug("WebSocket <-- {0}", responseString);
            context.Send(responseString, false, false);
        }

        private void OnSend(WebSocketServer.UserContext context)
        {
        }

        /// <summary>
        /// Removing the client and dropping its PC/SC owner share one try; if removal throws,
        /// DropClient is skipped and the exception is swallowed.
        /// </summary>
        private void OnDisconnect(WebSocketServer.UserContext context)
        {
            string clientAddress = context.ClientAddress.ToString();
            // PC/SC ownership is looked up by the client address text, the same string reported in
            // the events.
            Pcsc.PcscPersistentOwner owner = Pcsc.PcscCommon.GetClient(clientAddress);

            lock (wsClientsLock)
            {
                try
                {
                    wsClients.Remove(context);
                    PcscCommands.DropClient(owner);
                }
                catch { }
            }

            logger.info(string.Format("WebSocket: Lost client {0}", context.ClientAddress.ToString()));
            // Sent after removal, so the departed client is not sent its own Client.Disconnect.
            Broadcast(new JsonRpcEvent("Client.Disconnect",
                    new CompanionWebSocketEvents.ClientConnectDisconnectData(context.ClientAddress.ToString())
                    ));
        }

        private void Looper()
        {
        }
    }
}
