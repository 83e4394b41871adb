using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Zennorio.Utils;

namespace Zennorio.Updater2
{
    /// <summary>
    /// Release notes from a CSV file: a header row "version,date,en,de,…" (one text column per
    /// language, named by its two-letter code) and one row per release. Fields may be quoted with
    /// "", as in RFC 4180.
    /// </summary>
    public class Changelog
    {
        public class Entry
        {
            public Version Version { get; internal set; }
            public string Date { get; internal set; }
            /// <summary>Two-letter language code to text.</summary>
            public Dictionary<string, string> Texts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public List<Entry> Entries { get; } = new List<Entry>();

        /// <summary>
        /// Returns false and a null changelog when the file can't be downloaded or read; the
        /// reason goes to integration.LogWarning.
        /// </summary>
        public static bool TryDownloadFrom(string url, IUpdaterIntegration integration, out Changelog changelog)
        {
            changelog = null;
            try
            {
                var request = WebRequest.Create(ServiceUrl.Resolve(url));
                request.Timeout = 10000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    changelog = Parse(reader.ReadToEnd());
                return true;
            }
            catch (Exception ex)
            {
                integration?.LogWarning("Failed to download the changelog!", ex);
                return false;
            }
        }

        public static Changelog Parse(string csv)
        {
            var rows = Translation3.TranslationDictList.ParseCsv(csv).Where(r => !(r.Count == 1 && r[0].Length == 0)).ToList();
            if (rows.Count == 0)
                throw new InvalidDataException("The changelog is empty!");
            var header = rows[0].Select(h => h.Trim()).ToList();
            int versionCol = header.FindIndex(h => h.Equals("version", StringComparison.OrdinalIgnoreCase));
            int dateCol = header.FindIndex(h => h.Equals("date", StringComparison.OrdinalIgnoreCase));
            if (versionCol < 0)
                throw new InvalidDataException("The changelog has no \"version\" column!");

            var changelog = new Changelog();
            foreach (var row in rows.Skip(1))
            {
                if (versionCol >= row.Count || !Version.TryParse(row[versionCol].Trim(), out var version))
                    continue;
                var entry = new Entry { Version = version, Date = dateCol >= 0 && dateCol < row.Count ? row[dateCol].Trim() : string.Empty };
                for (int i = 0; i < header.Count && i < row.Count; i++)
                {
                    if (i != versionCol && i != dateCol)
                        entry.Texts[header[i]] = row[i];
                }
                changelog.Entries.Add(entry);
            }
            changelog.Entries.Sort((a, b) => b.Version.CompareTo(a.Version));
            return changelog;
        }

        /// <summary>
        /// The notes of the releases after fromVersion up to and including toVersion, newest first,
        /// in the given language (English when that language has no text).
        /// </summary>
        public string GetText(Version fromVersion, Version toVersion, CultureInfo language)
        {
            var lang = language?.TwoLetterISOLanguageName ?? "en";
            var sb = new StringBuilder();
            foreach (var entry in Entries.Where(e => e.Version > fromVersion && e.Version <= toVersion))
            {
                if (!entry.Texts.TryGetValue(lang, out var text) || string.IsNullOrWhiteSpace(text))
                    entry.Texts.TryGetValue("en", out text);
                sb.Append(entry.Version);
                if (!string.IsNullOrEmpty(entry.Date))
                    sb.Append(" (").Append(entry.Date).Append(')');
                sb.AppendLine();
                sb.AppendLine(text ?? string.Empty);
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }
    }
}
