using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// A parsed JSON value. The parsing itself is Json.NET's.
    /// </summary>
    public class JSONObject
    {
        readonly JToken token;

        JSONObject(JToken token)
        {
            this.token = token;
        }

        /// <summary>
        /// Throws JsonException when the text is not JSON.
        /// </summary>
        public static JSONObject Parse(string text)
        {
            return new JSONObject(JToken.Parse(text));
        }

        /// <summary>
        /// The members of an object, in their order. Throws InvalidCastException when the value is
        /// not an object.
        /// </summary>
        public Dictionary<string, JSONObject> ObjectValue
        {
            get
            {
                Dictionary<string, JSONObject> result = new Dictionary<string, JSONObject>();
                foreach (KeyValuePair<string, JToken> member in (JObject)token)
                    result[member.Key] = new JSONObject(member.Value);
                return result;
            }
        }

        public bool IsObject
        {
            get { return token.Type == JTokenType.Object; }
        }

        /// <summary>
        /// A string, number or boolean as text; null for a JSON null. Throws ArgumentException for
        /// an object or an array.
        /// </summary>
        public static explicit operator string(JSONObject value)
        {
            return (string)value.token;
        }

        public override string ToString()
        {
            return token.ToString(Formatting.None);
        }
    }
}
