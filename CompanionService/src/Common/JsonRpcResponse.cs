/*
 * Builds outgoing JSON-RPC messages: success responses, error responses and server-pushed events.
 * Responses and errors copy the request's Id so the client can match each reply to its call. Their
 * constructors are private, so instances come only from the Create factories. Events carry no Id;
 * they name themselves in an event field and set their own version string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CompanionService.Common
{
    public class JsonRpcResponse : JsonRpc
    {
        [JsonProperty(PropertyName = "result")]
        public JObject Result;

        private JsonRpcResponse() { }

        public static JsonRpcResponse Create(JsonRpcRequest request, JsonableObject result)
        {
            return new JsonRpcResponse()
            {
                Id = request.Id,
                Result = result.ToJObject()
            };
        }
    }

    public class JsonRpcError : JsonRpc
    {
        [JsonProperty(PropertyName = "error")]
        public JsonRpcErrorData Error;

#pragma warning disable IDE1006 // Styles d'affectation de noms
        /// <summary>
        /// Parse_error through Internal_error are the standard JSON-RPC codes, and Server_error
        /// lies in the reserved server range. Device_error is outside both ranges. The underscored
        /// names double as default messages through GetMessage.
        /// </summary>
        public enum Codes : int
        {
            Device_error = -32800,
            Parse_error = -32700,
            Invalid_Request = -32600,
            Method_not_found = -32601,
            Invalid_params = -32602,
            Internal_error = -32603,
            Server_error = -32000,
        }
#pragma warning restore IDE1006 // Styles d'affectation de noms

        public class JsonRpcErrorData : JsonableObject
        {
#pragma warning disable IDE1006 // Styles d'affectation de noms
            public int code;
            public string message;
#pragma warning restore IDE1006 // Styles d'affectation de noms
        }

        private JsonRpcError()
        {
            // Error is allocated up front because the factories' nested initializer "Error = { ...
            // }" sets fields on the existing object; without this, every Create would throw a
            // NullReferenceException.
            Error = new JsonRpcErrorData();
        }

        static public string GetMessage(Codes code)
        {
            try
            {
                // Example: Method_not_found becomes "Method not found". An int cast to Codes with
                // no named member comes out as its number, such as "-5".
                return code.ToString().Replace("_", " ");
            }
            catch
            {
                return string.Format("Error {0}", code);
            }
        }

        public static JsonRpcError Create(JsonRpcRequest request, int code, string message)
        {
            return new JsonRpcError
            {
                Id = request.Id,
                Error = { code = code, message = message }
            };
        }

        public static JsonRpcError Create(JsonRpcRequest request, Codes code, string message)
        {
            return new JsonRpcError
            {
                Id = request.Id,
                Error = { code = (int)code, message = message }
            };
        }

        public static JsonRpcError Create(JsonRpcRequest request, Codes code)
        {
            return Create(request, code, GetMessage(code));
        }

        /// <summary>
        /// Used when no request is available, for instance when the incoming text could not be
        /// parsed; the id is then null.
        /// </summary>
        public static JsonRpcError Create(Codes code, string message)
        {
            return new JsonRpcError
            {
                Id = null,
                Error = { code = (int)code, message = message }
            };
        }

        public static JsonRpcError Create(Codes code)
        {
            return Create(code, GetMessage(code));
        }
    }

    public class JsonRpcEvent : JsonableObject
    {
        [JsonProperty(PropertyName = "event")]
        public string Event;

        [JsonProperty(PropertyName = "params")]
        public JsonableObject Data;

        /// <summary>
        /// Each event object starts with the version "2.0".
        /// </summary>
        [JsonProperty(PropertyName = "jsonrpc")]
        public string Version = "2.0";

        protected JsonRpcEvent() { }

        public JsonRpcEvent(string Event, JsonableObject Data)
        {
            this.Event = Event;
            this.Data = Data;
        }
    }
}
