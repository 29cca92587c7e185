// Stand-in for the SharpJSON library, which no package serves: JSONObject and JSONArray with the
// members that the program calls, parsing through Newtonsoft.Json.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SharpJSON
{
    public class JSONObject
    {
        private readonly JObject _value;

        public JSONObject(string json) : this(JObject.Parse(json))
        {
        }

        internal JSONObject(JObject value)
        {
            _value = value;
        }

        /// <summary>
        /// A JSONObject, a JSONArray, or the plain value (string, long, double, bool or null).
        /// Throws KeyNotFoundException for a missing key.
        /// </summary>
        public object Get(string key)
        {
            JToken token;
            if (!_value.TryGetValue(key, out token))
            {
                throw new KeyNotFoundException(key);
            }
            return Wrap(token);
        }

        public string GetString(string key)
        {
            return (string)Get(key);
        }

        public int GetInt(string key)
        {
            return System.Convert.ToInt32(Get(key));
        }

        /// <summary>
        /// The value as text (a number too), or defaultValue when the key is missing or null.
        /// </summary>
        public string GetStringDefault(string key, string defaultValue = null)
        {
            JToken token;
            if (!_value.TryGetValue(key, out token) || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }
            return System.Convert.ToString(Wrap(token), System.Globalization.CultureInfo.InvariantCulture);
        }

        public JSONObject GetJSONObject(string key)
        {
            return (JSONObject)Get(key);
        }

        public JSONArray GetJSONArray(string key)
        {
            return (JSONArray)Get(key);
        }

        internal static object Wrap(JToken token)
        {
            if (token is JObject)
            {
                return new JSONObject((JObject)token);
            }
            if (token is JArray)
            {
                return new JSONArray((JArray)token);
            }
            return ((JValue)token).Value;
        }
    }

    public class JSONArray
    {
        private readonly JArray _value;

        public JSONArray(string json) : this(JArray.Parse(json))
        {
        }

        internal JSONArray(JArray value)
        {
            _value = value;
        }

        public int Length
        {
            get { return _value.Count; }
        }

        public object Get(int index)
        {
            return JSONObject.Wrap(_value[index]);
        }

        public string GetString(int index)
        {
            return (string)Get(index);
        }

        public JSONArray GetJSONArray(int index)
        {
            return (JSONArray)Get(index);
        }
    }
}
