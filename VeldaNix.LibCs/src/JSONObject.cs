using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// A JSON value (object, array, string, number, boolean or null) over Newtonsoft.Json.
    /// </summary>
    public class JSONObject
    {
        private readonly JToken token;

        internal JSONObject(JToken token)
        {
            this.token = token;
        }

        public static JSONObject CreateString(string value)
        {
            return new JSONObject(new JValue(value));
        }

        public static JSONObject CreateObject(Dictionary<string, JSONObject> members)
        {
            JObject result = new JObject();
            foreach (KeyValuePair<string, JSONObject> member in members)
                result[member.Key] = member.Value.token;
            return new JSONObject(result);
        }

        /// <summary>The member of an object; null when absent or when this is not an object.</summary>
        public JSONObject Get(string key)
        {
            JObject obj = token as JObject;
            JToken value;
            if ((obj == null) || !obj.TryGetValue(key, out value))
                return null;
            return new JSONObject(value);
        }

        public JSONObject this[string key]
        {
            get { return Get(key); }
        }

        /// <summary>The member as text; null when absent.</summary>
        public string GetString(string key)
        {
            JSONObject value = Get(key);
            return (value == null) ? null : value.StringValue;
        }

        /// <summary>The member as a boolean; false when absent.</summary>
        public bool GetBool(string key)
        {
            JSONObject value = Get(key);
            return (value != null) && value.BooleanValue;
        }

        /// <summary>The text of a string, number or boolean; null for an object, an array or null.</summary>
        public string StringValue
        {
            get
            {
                JValue value = token as JValue;
                return (value == null) ? null : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
        }

        public bool BooleanValue
        {
            get { return token.ToObject<bool>(); }
        }

        public uint UIntValue
        {
            get { return token.ToObject<uint>(); }
        }

        /// <summary>The elements of an array; null when this is not an array.</summary>
        public List<JSONObject> ArrayValue
        {
            get
            {
                JArray array = token as JArray;
                return (array == null) ? null : array.Select(e => new JSONObject(e)).ToList();
            }
        }

        /// <summary>The members of an object, in order; null when this is not an object.</summary>
        public Dictionary<string, JSONObject> ObjectValue
        {
            get
            {
                JObject obj = token as JObject;
                return (obj == null) ? null : obj.Properties().ToDictionary(p => p.Name, p => new JSONObject(p.Value));
            }
        }

        /// <summary>The JSON text.</summary>
        public override string ToString()
        {
            return token.ToString(Formatting.Indented);
        }
    }

    public static class JSONDecoder
    {
        /// <summary>Parses JSON text; throws on invalid text.</summary>
        public static JSONObject Decode(string text)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return new JSONObject(JToken.ReadFrom(reader));
        }

        public static JSONObject DecodeFromFile(string fileName)
        {
            return Decode(File.ReadAllText(fileName));
        }
    }
}
