/*
 * Handles "reader.start.<id>" and "reader.stop.<id>" JSON-RPC methods. The action is the second
 * segment and the device id the third. The device is opened for the call and released afterwards.
 * The boolean from the device control is wrapped as a "success" or "error" result.
 */
using System;

using VeldaNix.LibCs;
using VeldaNix.PCSC;

using CompanionService.Common;
using CompanionService.DeviceObjects;

namespace CompanionService.WebSocket
{
    class ReaderCommands
    {
        public static JsonRpc ProcessClientRequest(JsonRpcRequest request)
        {
            string method = request.Method.ToLower();
            JsonableObject result = null;

            string[] routes = request.Method.Split(new char[] { '.' });
            // Fewer than three segments, or a first segment other than "reader", falls through to
            // Method_not_found.
            if (routes.Length >= 3 && routes[0].ToLower() == "reader")
            {
                string readerId = routes[2];
                var device = Globals.Devices.Get(readerId);
                if (null == device)
                {
                    return JsonRpcError.Create(request, 404, "Not found");
                }
                else
                {
                    // Open happens before the action is checked, so an unknown action still opens
                    // and releases the device before returning Method_not_found.
                    if (!device.Direct.Open())
                    {
                        return JsonRpcError.Create(request, JsonRpcError.Codes.Device_error);
                    }
                    switch (routes[1].ToLower())
                    {
                        case "start":
                            result = RequestResult.Create(device.Direct.Control.ReaderStart());
                            break;
                        case "stop":
                            result = RequestResult.Create(device.Direct.Control.ReaderStop());
                            break;
                    }
                    device.Direct.Release();
                }
            }

            if (result == null)
            {
                return JsonRpcError.Create(request, JsonRpcError.Codes.Method_not_found);
            }

            Logger.Debug("Creating the response...");
            return JsonRpcResponse.Create(request, result);
        }

        /// <summary>
        /// Built only through the factories because the constructor is private.
        /// ShouldSerializeResult follows the Json.NET naming pattern, which leaves Result out of
        /// the output when it is empty.
        /// </summary>
        class RequestResult : JsonableObject
        {
            public String Result = null;

            public bool ShouldSerializeResult()
            {
                return !String.IsNullOrEmpty(Result);
            }
            private RequestResult() { }

            public static RequestResult Create(bool success)
            {
                if (success) return Success();
                return Error();
            }

            public static RequestResult Success()
            {
                return new RequestResult { Result = "success" };
            }

            public static RequestResult Error()
            {
                return new RequestResult { Result = "error" };
            }
        }


    }
}
