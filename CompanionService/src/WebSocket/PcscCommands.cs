/*
 * Routes JSON-RPC methods whose dot-separated name starts with "pcsc" to the PcscCommon handlers.
 * "pcsc.readers" lists the readers. "pcsc.reader.<id>" returns one reader's status, and
 * "pcsc.reader.<id>.<action>" runs connect, transmit, disconnect or control on it. Params are
 * passed on as their JSON text, or null when absent. Any route left without a result is answered
 * with Method_not_found.
 */
using System;

using VeldaNix.LibCs;
using VeldaNix.PCSC;

using CompanionService.Pcsc;
using CompanionService.Common;

namespace CompanionService.WebSocket
{
    class PcscCommands
    {
        /// <summary>
        /// Removes the departing client's PcscCommon state, keyed by its token.
        /// </summary>
        public static void DropClient(PcscPersistentOwner owner)
        {
            Logger.Debug("Client " + owner.GetToken() + " has gone");
            PcscCommon.RemoveClient(owner.GetToken());
        }

        public static JsonRpc ProcessClientRequest(JsonRpcRequest request)
        {
            Logger logger = new Logger(typeof(PcscCommands).Name + ":ProcessClientRequest");

            string method = request.Method.ToLower();
            JsonableObject result = null;

            logger.debug("Processing JSON RPC command {0}", request.Method);

            // Only the segment tests are lowered. The reader id in routes[2] keeps its original
            // case for the lookup.
            string[] routes = request.Method.Split(new char[] { '.' });
            if (routes[0].ToLower() == "pcsc")
            {
                switch (routes[1].ToLower())
                {
                    case  "readers":
                        result = PcscCommon.ProcessReaders();
                        break;

                    case "reader":
                        if (routes.Length > 2)
                        {
                            string readerId = routes[2];
                            logger.debug("PC/SC reader ID={0}", readerId);

                            // An unknown id returns a 404 error at once, before any action segment
                            // is looked at.
                            PcscReader reader = Globals.PcscReaders.Get(readerId);
                            if (reader == null)
                            {
                                logger.debug("No such PC/SC reader!");
                                return JsonRpcError.Create(request, 404, "Not found");
                            }
                            else
                            {
                                logger.debug("PC/SC reader name={0}", reader.Name);
                                if (routes.Length > 3)
                                {
                                    logger.debug("Action={0}", routes[3]);
                                    // Action names match case-insensitively. An unknown action
                                    // leaves result null and ends as Method_not_found.
                                    switch (routes[3].ToLower())
                                    {
                                        case "connect":
                                            result = PcscCommon.ProcessConnect(reader);
                                            break;
                                        case "transmit":
                                            result = PcscCommon.ProcessTransmit(reader, request.Params != null ? request.Params.ToString() : null);
                                            break;
                                        case "disconnect":
                                            result = PcscCommon.ProcessDisconnect(reader, request.Params != null ? request.Params.ToString() : null);
                                            break;

                                        case "control":
                                            result = PcscCommon.ProcessControl(reader, request.Params != null ? request.Params.ToString() : null);
                                            break;
                                    }
                                }
                                else
                                {
                                    logger.debug("Returning reader's status");
                                    result = PcscCommon.ProcessReader(reader, request.Params != null ? request.Params.ToString() : null);
                                }
                            }
                        }
                        break;
                }
            }

            // A null result also comes from handlers that return null, such as "pcsc.reader" with
            // no id.
            if (result == null)
            {
                return JsonRpcError.Create(request, JsonRpcError.Codes.Method_not_found);
            }

            logger.debug("Creating the response...");
            return JsonRpcResponse.Create(request, result);
        }
    }
}
