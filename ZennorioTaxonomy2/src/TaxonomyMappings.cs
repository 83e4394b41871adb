/*
 * Loads two lookup tables from CSV text: Legacy maps a Latin name string to an integer id, and
 * Discontinued maps an old integer id to a new one. Each LoadFrom reads rows one at a time through
 * the shared CreateCsvReader settings until Read reports the end. It then wraps the finished
 * dictionary in an instance whose indexer returns null for unknown keys. Loading disposes the
 * caller's TextReader, and a malformed id or a repeated key aborts the whole load with an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;

namespace Zennorio.Taxonomy2
{
    internal static class TaxonomyMappings
    {
        /// <summary>
        /// Every reader shares one configuration: invariant culture, an error when a row's column
        /// count differs from earlier rows, blank lines skipped, and the underlying text
        /// reader disposed along with the CSV reader.
        /// </summary>
        private static CsvReader CreateCsvReader(TextReader textReader)
        {
            var c = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                DetectColumnCountChanges = true,
                IgnoreBlankLines = true,
                LeaveOpen = false
            };
            return new CsvReader(textReader, c);
        }

        internal class Legacy
        {
            /// <summary>
            /// Ordinal comparison makes lookups case- and accent-sensitive, so "Acer" and "acer"
            /// are distinct keys.
            /// </summary>
            private static readonly StringComparer LatinComparer = StringComparer.Ordinal;

            private readonly Dictionary<string, int> mappings;

            private Legacy(Dictionary<string, int> dict)
            {
                this.mappings = dict ?? throw new ArgumentNullException(nameof(dict));
            }

            /// <summary>
            /// If parsing or a duplicate name throws, the using block still disposes the reader,
            /// the exception propagates and no instance is returned.
            /// </summary>
            internal static Legacy LoadFrom(TextReader textReader)
            {
                var mappings = new Dictionary<string, int>(LatinComparer);

                using (var reader = CreateCsvReader(textReader))
                {
                    while (TryParseNextRecord(mappings, reader)) ;
                }

                return new Legacy(mappings);
            }

            /// <summary>
            /// Returns false only at the end of input. Otherwise column 0 is the Latin name and
            /// column 1 is parsed as an invariant-culture integer, so a row "Quercus robur,42" adds
            /// "Quercus robur" mapped to 42. Dictionary.Add throws on a name seen earlier, and
            /// int.Parse throws on text such as "" or "4.2".
            /// </summary>
            private static bool TryParseNextRecord(Dictionary<string, int> mappings, CsvReader reader)
            {
                if (!reader.Read()) return false;

                var old_latin = reader.GetField<string>(0);
                var id = int.Parse(reader.GetField<string>(1), NumberStyles.Integer, CultureInfo.InvariantCulture);

                mappings.Add(old_latin, id);
                return true;
            }

            internal KeyValuePair<string, int>[] ToArray() => mappings.ToArray();

            internal int? this[string latin]
            {
                get
                {
                    // Blank names return null here, so a null key never reaches the dictionary
                    // lookup, which would throw on it.
                    if (string.IsNullOrWhiteSpace(latin)) return null;

                    return (mappings.TryGetValue(latin, out var id) ? (int?) id : null);
                }
            }
        }

        /// <summary>
        /// Maps a retired id to its replacement id, loaded row by row like Legacy but with both
        /// columns parsed as integers, so a row "17,230" maps 17 to 230.
        /// </summary>
        internal class Discontinued
        {
            private readonly Dictionary<int, int> mappings;

            private Discontinued(Dictionary<int, int> dict)
            {
                mappings = dict ?? throw new ArgumentNullException(nameof(dict));
            }

            internal static Discontinued LoadFrom(TextReader textReader)
            {
                var mappings = new Dictionary<int, int>();

                using (var reader = CreateCsvReader(textReader))
                {
                    while (TryParseNextRecord(mappings, reader)) ;
                }

                return new Discontinued(mappings);
            }

            private static bool TryParseNextRecord(Dictionary<int, int> mappings, CsvReader reader)
            {
                if (!reader.Read()) return false;

                var old_id = int.Parse(reader.GetField<string>(0), NumberStyles.Integer, CultureInfo.InvariantCulture);
                var id = int.Parse(reader.GetField<string>(1), NumberStyles.Integer, CultureInfo.InvariantCulture);

                mappings.Add(old_id, id);
                return true;
            }

            internal KeyValuePair<int, int>[] ToArray() => mappings.ToArray();

            /// <summary>
            /// Returns null when the old id has no replacement entry; int keys need no blank-key
            /// guard.
            /// </summary>
            internal int? this[int old_id] =>
                (mappings.TryGetValue(old_id, out var id) ? (int?) id : null);
        }
    }
}
