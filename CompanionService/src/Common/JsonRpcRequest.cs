/*
 * Deserializes an incoming JSON-RPC request (method name and params object) and tags it with the
 * owner passed in, which callers read back through GetOwner.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldaNix.LibCs;

namespace CompanionService.Common
{
    public class JsonRpcRequest : JsonRpc
    {
        [JsonProperty(PropertyName = "method")]
        public string Method;

        [JsonProperty(PropertyName = "params")]
        public JObject Params;

        protected object owner;
        public object GetOwner()
        {
            return owner;
        }

        public static JsonRpcRequest Create(object owner, string json)
        {
            try
            {
                JsonRpcRequest request = JsonConvert.DeserializeObject<JsonRpcRequest>(json);
                request.owner = owner;
                return request;
            }
            catch
            {
                // Any deserialization exception is logged and swallowed, so callers must check for
                // null. JSON text "null" also ends here, because the owner assignment then throws.
                Logger.Error("Failed to deserialize internal JSON string");
                return null;
            }
        }
    }
}
