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
    }
}
