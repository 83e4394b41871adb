using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Zennorio.Utils
{
    public static class ProcessStartInfoExtensions
    {
        /// <summary>
        /// Sets Arguments so the started program receives exactly these arguments (quoted as the
        /// Windows command-line parser and Mono read them back: spaces and quotes quoted, backslashes
        /// before a quote doubled).
        /// </summary>
        public static void SetArgumentList(this ProcessStartInfo startInfo, IEnumerable<string> arguments)
        {
            startInfo.Arguments = string.Join(" ", (arguments ?? Enumerable.Empty<string>()).Select(QuoteArgument));
        }

        private static string QuoteArgument(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                return "\"\"";
            if (argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return argument;

            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
