/*
 * Wraps Newtonsoft.Json for reading and writing parameter objects: typed JProperty builders,
 * required reads that throw on an absent or null key, and optional reads that fall back to null or
 * a default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace EldaRia
{
    internal static class JsonHelper
    {
        /// <summary>
        /// The double? overload writes a JSON null when value is null.
        /// </summary>
        internal static JProperty JProperty(string name, double value) => new JProperty(name, value);
        internal static JProperty JProperty(string name, double? value) => new JProperty(name, value);
        internal static JProperty JProperty(string name, int value) => new JProperty(name, value);
        internal static JProperty JProperty(string name, bool value) => new JProperty(name, value);

        /// <summary>
        /// A missing key or a JSON null throws; the name of the key is in the message.
        /// </summary>
        private static JToken GetRequired(JObject obj, string key)
        {
            // A null obj is reported as ArgumentNullException before indexing.
            if (obj == null) throw new ArgumentNullException(nameof(obj));

            var token = obj[key];
            // obj[key] gives null for an absent key and a JValue of type Null for an explicit
            // null; both count as missing.
            if (token == null || token.Type == JTokenType.Null)
            {
                throw new ArgumentException("Missing JSON value: " + key);
            }
            return token;
        }

        /// <summary>
        /// The explicit JToken casts convert the found value; a token that can't be converted
        /// throws from the cast.
        /// </summary>
        internal static double ToDouble(JObject obj, string key) => (double)GetRequired(obj, key);
        internal static int ToInt32(JObject obj, string key) => (int)GetRequired(obj, key);
        internal static bool ToBoolean(JObject obj, string key) => (bool)GetRequired(obj, key);

        /// <summary>
        /// A missing key or a JSON null gives null.
        /// </summary>
        internal static double? ToNullableDouble(JObject obj, string key) => (double?)obj?[key];
        /// <summary>
        /// Unlike the two-argument overload, a null obj, an absent key or a JSON null all give
        /// defaultValue instead of throwing.
        /// </summary>
        internal static bool ToBoolean(JObject obj, string key, bool defaultValue) => (bool?)obj?[key] ?? defaultValue;
        internal static string ToNullableString(JObject obj, string key) => (string)obj?[key];

        internal static string WriteJsonString(JObject obj, bool indent)
        {
            // A null obj gives null, not an empty string.
            return obj?.ToString(indent ? Formatting.Indented : Formatting.None);
        }
    }
}
