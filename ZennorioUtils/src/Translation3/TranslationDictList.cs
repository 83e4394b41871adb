using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Zennorio.Translation3
{
    /// <summary>
    /// All languages of one translations CSV.
    ///
    /// CSV layout (UTF-8, comma separated, RFC 4180 quoting: "..." with "" for a quote):
    ///   Key,en-US,cs-CZ,de-DE              header: the key column, then one column per culture name
    ///   Common.OK,OK,OK,OK                 key column = "Section.Key", split at the first dot
    ///   FormTitle,Biomechanics,...         no dot: a key without a section (the one-argument indexers)
    /// The first culture column is the default language: empty cells fall back to it when GetDict is asked
    /// to. Empty rows are skipped.
    /// </summary>
    public sealed class TranslationDictList
    {
        private readonly CultureInfo[] languages;
        private readonly Dictionary<(string section, string key), string>[] columns;

        private TranslationDictList(CultureInfo[] languages, Dictionary<(string, string), string>[] columns)
        {
            this.languages = languages;
            this.columns = columns;
        }

        /// <summary>
        /// The languages of the culture columns, the default language first.
        /// </summary>
        public CultureInfo[] SupportedLanguages => (CultureInfo[])this.languages.Clone();

        public static TranslationDictList LoadFromCSV(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            List<List<string>> rows;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true))
                rows = ParseCsv(reader.ReadToEnd());

            if (rows.Count == 0 || rows[0].Count < 2)
                throw new FormatException("The translations CSV has no language columns!");

            var header = rows[0];
            var languages = header.Skip(1).Select(name => new CultureInfo(name.Trim())).ToArray();
            var columns = languages.Select(_ => new Dictionary<(string, string), string>()).ToArray();

            foreach (var row in rows.Skip(1))
            {
                if (row.All(string.IsNullOrWhiteSpace))
                    continue;
                string fullKey = row[0].Trim();
                int dot = fullKey.IndexOf('.');
                var key = dot < 0 ? (string.Empty, fullKey) : (fullKey.Substring(0, dot), fullKey.Substring(dot + 1));
                for (int i = 0; i < languages.Length && i + 1 < row.Count; i++)
                {
                    if (!string.IsNullOrEmpty(row[i + 1]))
                        columns[i][key] = row[i + 1];
                }
            }

            return new TranslationDictList(languages, columns);
        }

        /// <summary>
        /// The supported language that best fits the system's interface language (same culture, else
        /// same two-letter language), else the default language.
        /// </summary>
        public CultureInfo GetDefaultLanguageForCurrentSystem()
            => this.languages[this.FindColumn(CultureInfo.CurrentUICulture)];

        /// <summary>
        /// The dictionary of the column that fits language (same culture, else same two-letter language,
        /// else the default language). With useDefaultLanguageAsFallback, missing texts come from the
        /// default language.
        /// </summary>
        public TranslationDictionary GetDict(CultureInfo language, bool useDefaultLanguageAsFallback)
        {
            int column = this.FindColumn(language);
            var fallback = useDefaultLanguageAsFallback && column != 0
                ? new TranslationDictionary(this.languages[0], this.columns[0], null)
                : null;
            return new TranslationDictionary(this.languages[column], this.columns[column], fallback);
        }

        private int FindColumn(CultureInfo language)
        {
            if (language == null)
                return 0;
            for (int i = 0; i < this.languages.Length; i++)
                if (string.Equals(this.languages[i].Name, language.Name, StringComparison.OrdinalIgnoreCase))
                    return i;
            for (int i = 0; i < this.languages.Length; i++)
                if (string.Equals(this.languages[i].TwoLetterISOLanguageName, language.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
                    return i;
            return 0;
        }

        /// <summary>
        /// Rows of comma-separated fields; fields may be quoted with "", as in RFC 4180. The changelog reads its CSV here too.
        /// </summary>
        internal static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') inQuotes = false;
                    else field.Append(c);
                }
                else if (c == '"') inQuotes = true;
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else field.Append(c);
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
