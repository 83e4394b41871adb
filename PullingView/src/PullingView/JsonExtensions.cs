/*
 * Newtonsoft lookups that return null instead of throwing when the token is null, is of the wrong
 * kind, lacks the property or has no such index.
 */
using Newtonsoft.Json.Linq;

namespace PullingView;

internal static class JsonExtensions {
    internal static JToken? GetPropertyValue(this JToken token, string propertyName)
        => token is JObject obj ? GetPropertyValue(obj, propertyName) : null;

    internal static JToken? GetPropertyValue(this JObject obj, string propertyName)
        => obj?.ContainsKey(propertyName) == true ? obj[propertyName] : null;

    internal static JToken? GetItem(this JToken token, int index)
        => token is JArray array ? GetItem(array, index) : null;

    /// <summary>
    /// For three items, indexes 0 to 2 return an item, while -1 or 3 return null.
    /// </summary>
    internal static JToken? GetItem(this JArray array, int index)
        => array is null ? null : (index < 0 || array.Count <= index ? null : array[index]);
}
