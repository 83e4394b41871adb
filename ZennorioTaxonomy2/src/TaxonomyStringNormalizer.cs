/*
 * Turns comma-separated name lists into cleaned parts and checks raw names for problems.
 * SplitAndNormalize splits on commas, trims each part and runs it through NormalizePart.
 * NormalizePart strips apostrophe-like characters, turns all whitespace into spaces, drops rank
 * markers such as "var." standing between spaces, and collapses runs of spaces.
 * HasInvalidSubstring searches a lower-cased copy for markers through FindAll, and
 * HasInvalidSeparators flags blank comma-separated entries. Join reassembles parts with ", ".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennorio.Taxonomy2
{
    public static class TaxonomyStringNormalizer
    {
        private const char SeparatorChar = ',';

        private static readonly char[] SeparatorArray = { SeparatorChar };

        private static readonly string[] StringsToRemoveInNormalizer = new[] { "'", "`", "‘", "’" };

        /// <summary>
        /// NormalizePart removes a marker only when it has a space on both sides, so one at the
        /// very start or end of a part stays. HasInvalidSubstring flags every occurrence.
        /// </summary>
        private static readonly string[] StringsToReplaceInNormalizer = new[] { "×", "var.", "v.", "subsp.", "sp.", "f." };

        /// <summary>
        /// The same markers without dots; HasInvalidSubstring treats these as invalid only when
        /// they stand as whole words.
        /// </summary>
        private static readonly string[] ValidSubstringsOnlyInWords = new[] { "var", "v", "subsp", "sp", "f" };

        /// <summary>
        /// Null gives an empty array. Empty entries are dropped before trimming, so a
        /// whitespace-only entry survives as "", and "a, ,b" gives ["a", "", "b"].
        /// </summary>
        public static string[] Split(string str)
        {
            return (str == null
                ? Array.Empty<string>()
                : str.Split(SeparatorArray, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .ToArray());
        }

        public static string Join(IList<string> collection) => String.Join($"{SeparatorChar} ", collection);

        public static string[] SplitAndNormalize(string str)
        {
            var array = Split(str);
            for (var i = 0; i < array.Length; ++i) array[i] = NormalizePart(array[i]);
            return array;
        }

        /// <summary>
        /// "Acer  campestre var. austriacum" loses " var. " to become "Acer  campestre austriacum",
        /// and the double space then collapses to give "Acer campestre austriacum".
        /// </summary>
        public static string NormalizePart(string splitStr)
        {
            if (string.IsNullOrEmpty(splitStr)) return splitStr;

            var ret = splitStr;

            foreach (var srchStr in StringsToRemoveInNormalizer)
                ret = ret.Replace(srchStr, String.Empty);

            // Tabs and other whitespace become plain spaces first, so the " marker " replacements
            // and the space collapsing below can match them.
            ret = new String(ret.Select(ch => (char.IsWhiteSpace(ch) ? ' ' : ch)).ToArray());

            // Replacing with one space keeps the neighbouring words apart. Each marker gets its
            // own pass, so adjacent markers as in "a sp. f. b" are both removed, leaving "a b".
            foreach (var srchStr in StringsToReplaceInNormalizer)
                ret = ret.Replace(" " + srchStr + " ", " ");

            // Loops until nothing changes, because one Replace pass turns three spaces into two
            // rather than one.
            while (true)
            {
                var temp = ret.Replace("  ", " ");
                if (String.Equals(ret, temp, StringComparison.Ordinal)) break;

                ret = temp;
            }

            return ret.Trim();
        }

        /// <summary>
        /// Finds non-overlapping occurrences by resuming just past each hit, so "sp" in "sp sp" is
        /// found at 0 and 3.
        /// </summary>
        private static void FindAllInLowerStr(string lower_str, string searchStr, List<SearchResult> results)
        {
            for (int index = 0; index < lower_str.Length;)
            {
                index = lower_str.IndexOf(searchStr, index);
                if (index == -1) break;

                results.Add(new SearchResult(index, searchStr));
                index += searchStr.Length;
            }
        }

        /// <summary>
        /// Searches a lower-cased copy, so "VAR." is found like "var.". Results are grouped by
        /// search string in array order, not sorted by position.
        /// </summary>
        private static SearchResult[] FindAll(string str, string[] searchStrings)
        {
            if(String.IsNullOrEmpty(str)) return Array.Empty<SearchResult>(); // No results

            var lower_str = str.ToLowerInvariant();
            var results = new List<SearchResult>();

            foreach (var searchStr in searchStrings)
            {
                FindAllInLowerStr(lower_str, searchStr, results);
            }

            return results.ToArray();
        }

        private readonly struct SearchResult
        {
            internal SearchResult(int start, string substr)
            {
                this.StartIndex = start;
                this.Substr = substr;
            }

            internal int StartIndex { get; }

            internal string Substr { get; }

            internal int Length => Substr.Length;
        }

        /// <summary>
        /// Any dotted marker anywhere counts, and the first one found in marker order is reported.
        /// An undotted marker counts only as a whole word: in "Acer v campestre" the "v" at index 5
        /// has a space on each side and is reported. The leading "v" of "Vitis" is followed by "i"
        /// and is not reported.
        /// </summary>
        internal static bool HasInvalidSubstring(string str, out string substrFound)
        {
            var dottedMarkers = FindAll(str, StringsToReplaceInNormalizer);
            if (dottedMarkers.Length > 0)
            {
                var result = dottedMarkers[0];
                substrFound = result.Substr;
                return true;
            }

            var wrong_words = FindAll(str, ValidSubstringsOnlyInWords);
            foreach (var result in wrong_words)
            {
                if (SubstringHasLeadingAndTrailingWhitespaceIn(str, in result, treatStartEndAsWhitespace: true))
                {
                    substrFound = result.Substr;
                    return true;
                }
            }

            substrFound = null;
            return false;
        }

        /// <summary>
        /// With treatStartEndAsWhitespace, the string's start and end count as whitespace, so "sp"
        /// alone passes on both sides.
        /// </summary>
        private static bool SubstringHasLeadingAndTrailingWhitespaceIn(string str, in SearchResult substr, bool treatStartEndAsWhitespace)
        {
            if (String.IsNullOrEmpty(str)) return false;

            int lead_index = substr.StartIndex - 1;
            bool left_ok = (lead_index < 0 && treatStartEndAsWhitespace ||
                            (0 <= lead_index && lead_index < str.Length && Char.IsWhiteSpace(str, lead_index)));

            int trail_index = substr.StartIndex + substr.Length;
            bool right_ok = (trail_index >= str.Length && treatStartEndAsWhitespace ||
                             (0 <= trail_index && trail_index < str.Length && Char.IsWhiteSpace(str, trail_index)));

            return (left_ok && right_ok);
        }

        /// <summary>
        /// True when splitting on commas without dropping anything leaves a blank piece. "a,,b",
        /// "a, " and ",a" return true, while "a,b", null and "" return false.
        /// </summary>
        internal static bool HasInvalidSeparators(string str)
        {
            if (String.IsNullOrEmpty(str)) return false;

            var parts = str.Split(SeparatorArray, StringSplitOptions.None);

            if (parts.Any(p => String.IsNullOrWhiteSpace(p)))
            {
                return true;
            }
            return false;
        }
    }
}
