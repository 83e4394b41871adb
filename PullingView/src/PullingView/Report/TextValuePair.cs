/*
 * Immutable text and value pair with a shared empty instance, a filter dropping pairs whose Value
 * is null or empty, and array conversion.
 */
using System.Linq;

namespace PullingView.Report
{
    internal record TextValuePair(string Text, string Value)
    {
        internal static TextValuePair Empty { get; } = new TextValuePair(string.Empty, string.Empty);

        internal static System.Collections.Generic.IEnumerable<TextValuePair> NotEmpty(TextValuePair[] pairs)
        {
            return pairs.Where(pair => string.IsNullOrEmpty(pair.Value) == false);
        }
        internal string[] ToArray() => new[] { Text, Value };
    }
}
