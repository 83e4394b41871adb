/*
 * Holds one taxonomy entry: its id, parent link, Latin names, per-culture translations, and a
 * table of numeric constants that feeds the wood density and strength properties. The constructor
 * splits each comma-separated name string and normalizes the parts through
 * TaxonomyStringNormalizer, keeping the raw text alongside. ContainsNormalizedString searches the
 * names after removing whitespace and hyphens from both sides, and reports whether a hit begins
 * the string or a word. Derived properties read the constants table, which SetConstant and
 * RemoveConstant can change after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Zennorio.Taxonomy2
{
    public class TaxonomyNode
    {
        /// <summary>
        /// Parent id that marks a root node, so valid ids are 0 and above and valid parent ids are
        /// -1 and above.
        /// </summary>
        public const int RootParentId = -1;

        public static readonly StringComparer ConstantNameComparer = StringComparer.Ordinal;

        /// <summary>
        /// Shared backing store for every node without translations; nothing ever adds to it, so
        /// all such nodes can wrap the same instance.
        /// </summary>
        private static readonly Dictionary<CultureInfo, ReadOnlyCollection<string>> EmptyTranslations =
            new Dictionary<CultureInfo, ReadOnlyCollection<string>>(CultureInfoComparer.Default);

        /// <summary>
        /// Shared empty result from ToReadOnlyCollection, so nodes whose name strings split into
        /// nothing do not each allocate one.
        /// </summary>
        internal static readonly ReadOnlyCollection<string> EmptyStringCollection = new ReadOnlyCollection<string>(Array.Empty<string>());

        private static readonly CompareInfo InvariantCultureCompareInfo = CultureInfo.InvariantCulture.CompareInfo;

        /// <summary>
        /// Writable store behind Constants. The ReadOnlyDictionary wraps it without copying, so
        /// SetConstant and RemoveConstant changes show through Constants and every derived
        /// property.
        /// </summary>
        private readonly Dictionary<string, double> _constants;

        /// <summary>
        /// The Latin string exactly as given to the constructor, kept for FirstLatin's fallback.
        /// </summary>
        internal string rawLatin;

        /// <summary>
        /// Translations as given, unsplit and unnormalized; may be null, which
        /// GetRawTranslationsOrNull checks.
        /// </summary>
        internal Dictionary<CultureInfo, string> rawTranslations;

        /// <summary>
        /// Flags let one result combine kinds; a hit at index 0 yields Contains | FrontMatch |
        /// WordFrontMatch.
        /// </summary>
        [Flags]
        public enum StringMatchKind
        {
            None = 0x0, FrontMatch = 0x1, WordFrontMatch = 0x2, Contains = 0x4
        }

        /// <summary>
        /// Throws for an id below 0, a parent below -1 or a blank Latin string. A supplied
        /// constants dictionary is kept and later mutated rather than copied. Translation values
        /// are split on commas and normalized per culture, and the passed dictionary itself is
        /// stored only as rawTranslations.
        /// </summary>
        internal TaxonomyNode(int id, int parentId, string latin,
            Dictionary<CultureInfo, string> translations = null,
            Dictionary<string, double> constants = null)
        {
            if (id <= RootParentId) throw new ArgumentException($"Invalid id! ({id})");
            if (parentId < RootParentId) throw new ArgumentException($"Invalid parent id! ({parentId})");
            if (string.IsNullOrWhiteSpace(latin)) throw new ArgumentException("Invalid latin name!");

            this.rawLatin = latin;
            this.rawTranslations = translations;

            Id = id;
            ParentId = parentId;
            // A Latin string "Acer campestre, Acer campestre var. x" becomes ["Acer campestre",
            // "Acer campestre x"].
            Latin = ToReadOnlyCollection(TaxonomyStringNormalizer.SplitAndNormalize(latin));

            if (translations?.Count > 0)
            {
                var dict = new Dictionary<CultureInfo, ReadOnlyCollection<string>>(CultureInfoComparer.Default);

                foreach (var pair in translations)
                {
                    dict.Add(pair.Key, ToReadOnlyCollection(TaxonomyStringNormalizer.SplitAndNormalize(pair.Value)));
                }

                Translations = new ReadOnlyDictionary<CultureInfo, ReadOnlyCollection<string>>(dict);
            }
            else
            {
                Translations = new ReadOnlyDictionary<CultureInfo, ReadOnlyCollection<string>>(EmptyTranslations);
            }

            _constants = constants ?? CreateEmptyConstants();
            Constants = new ReadOnlyDictionary<string, double>(_constants);
        }

        private static ReadOnlyCollection<string> ToReadOnlyCollection(string[] array) =>
            (array.Length == 0 ? EmptyStringCollection : new ReadOnlyCollection<string>(array));

        private static Dictionary<string, double> CreateEmptyConstants() =>
            new Dictionary<string, double>(ConstantNameComparer);

        public int Id { get; }

        public int ParentId { get; }

        public bool IsRoot => ParentId == RootParentId;

        public ReadOnlyCollection<string> Latin { get; }

        public ReadOnlyDictionary<CultureInfo, ReadOnlyCollection<string>> Translations { get; }

        public ReadOnlyDictionary<string, double> Constants { get; }

        /// <summary>
        /// These accessors use the dictionary indexer, so reading one whose key is absent throws
        /// KeyNotFoundException. Callers can test HasRadialReferenceVelocity before reading
        /// RadialReferenceVelocity.
        /// </summary>
        public double A => Constants[nameof(A)];

        public double DryDensityMC12 => Constants["Dry Density MC12% (kg/m3)"];

        public double DragFactor_Wessolly => Constants["Wessolly Drag Factor"];

        public double YieldStrength => Constants["Wessolly MOR N/mm2"];

        public double RadialReferenceVelocity => Constants[RadialRefVelocityKey];

        public bool HasRadialReferenceVelocity => Constants.ContainsKey(RadialRefVelocityKey);

        public double ElasticLimit => Constants["Wessolly Elastic Limit %"];

        internal double BasicSpecificGravityKgPerM3 => Constants["Wood density (kg/m^3) oven dry mass/fresh volume"];

        /// <summary>
        /// Uses the stored green moisture content unless it is missing or NaN; in either case it
        /// falls back to the density-based estimate.
        /// </summary>
        private double GreenMoistureContentPercentage =>
            (Constants.TryGetValue("Average moisture content of green wood %", out var gmc_percent) &&
             !double.IsNaN(gmc_percent)
                ? gmc_percent
                : EstimateMoistureContentPercentage());

        /// <summary>
        /// A piecewise-linear estimate from basic density, continuous at both breakpoints. A
        /// density of 300 or less gives 123, and 500 gives -0.19*500+180 = 85. At 700 both formulas
        /// give 47, and 800 gives -0.05875*800+88.125 = 41.125. Throws if the basic density
        /// constant is missing.
        /// </summary>
        internal double EstimateMoistureContentPercentage()
        {
            const double Amin = 123;

            var basicSG = this.BasicSpecificGravityKgPerM3;
            if (basicSG <= 300) return Amin;
            if (300 < basicSG && basicSG < 700) return -0.19 * basicSG + 180;
            return -0.05875 * basicSG + 88.125; // basicSG >= 700
        }

        /// <summary>
        /// Scales basic density up by the moisture fraction and caps the result at 1200. Basic 500
        /// at 85% moisture gives 500*1.85 = 925. Basic 1000 at its estimated 29.375% gives 1293.75,
        /// which is capped to 1200.
        /// </summary>
        public double GreenWoodDensityKgPerM3
        {
            get
            {
                double BasicSG = this.BasicSpecificGravityKgPerM3;
                double GreenMC = this.GreenMoistureContentPercentage;
                double MaxDensity = Math.Min(BasicSG * (1.0 + GreenMC / 100), 1200);

                return MaxDensity;
            }
        }

        internal const string RadialRefVelocityKey = "Radial Reference Velocity (m/s)";

        /// <summary>
        /// Falls back to the raw string when normalizing produced no parts. A Latin string of ",,"
        /// passes the constructor's blank check but splits into nothing.
        /// </summary>
        public string FirstLatin => (Latin.Count > 0 ? Latin[0] : this.rawLatin);

        public string AllLatin => TaxonomyStringNormalizer.Join(Latin);

        /// <summary>
        /// Returns null for a null language or one with no entry; FirstOrDefault also yields null
        /// for an entry whose list is empty.
        /// </summary>
        public string GetFirstTranslationOrNull(CultureInfo language)
        {
            return (language != null && this.Translations.TryGetValue(language, out var list)
                ? list.FirstOrDefault()
                : null);
        }

        public string GetAllTranslationsOrNull(CultureInfo language, bool normalized)
        {
            return (language != null && this.Translations.TryGetValue(language, out var list) && list.Count > 0
                ? TaxonomyStringNormalizer.Join(list)
                : null);
        }

        /// <summary>
        /// Produces "FirstLatin (translation)", such as "Acer campestre (Field maple)", or just
        /// FirstLatin when there is no non-empty first translation.
        /// </summary>
        public string GetDisplayName(CultureInfo currentLanguage)
        {
            string tn = null;
            if (currentLanguage != null)
            {
                tn = this.GetFirstTranslationOrNull(currentLanguage);
            }

            return (string.IsNullOrEmpty(tn) ? this.FirstLatin : this.FirstLatin + " (" + tn + ")");
        }

        public string GetTranslationOrLatin(CultureInfo language) => GetFirstTranslationOrNull(language) ?? FirstLatin;

        /// <summary>
        /// Checks the Latin list and then the list for translationLanguage separately, each
        /// reporting its first matching item and the kind of that hit. Returns true if either list
        /// matched. A kind gains Contains only on a hit, and IndexOfMatchingItem sets the front
        /// flags only when it returns an index, so they never appear without Contains.
        /// </summary>
        public bool ContainsNormalizedString(string normalizedString, CultureInfo translationLanguage,
            CompareOptions options, out string latin, out string translation,
            out StringMatchKind latinMatchKind, out StringMatchKind translationMatchKind)
        {
            latin = null;
            translation = null;
            latinMatchKind = StringMatchKind.None;
            translationMatchKind = StringMatchKind.None;

            int index = IndexOfMatchingItem(normalizedString, Latin, options, out var isFrontMatch, out var isWordFrontMatch);
            if (index != -1)
            {
                latin = Latin[index];
                latinMatchKind |= StringMatchKind.Contains;
            }
            if (isFrontMatch) latinMatchKind |= StringMatchKind.FrontMatch;
            if (isWordFrontMatch) latinMatchKind |= StringMatchKind.WordFrontMatch;

            if (Translations.TryGetValue(translationLanguage, out var list))
            {
                index = IndexOfMatchingItem(normalizedString, list, options, out isFrontMatch, out isWordFrontMatch);
                if (index != -1)
                {
                    translation = list[index];
                    translationMatchKind |= StringMatchKind.Contains;
                }
                if (isFrontMatch) translationMatchKind |= StringMatchKind.FrontMatch;
                if (isWordFrontMatch) translationMatchKind |= StringMatchKind.WordFrontMatch;
            }

            return (latin != null || translation != null);
        }

        /// <summary>
        /// Compares with separators removed on both sides, so with IgnoreCase in options
        /// "fieldmaple" finds "Field maple" and "field-maple". Scanning stops at the first item
        /// that matches. Candidate "Acer campestre" becomes "Acercampestre" with word starts [4],
        /// so searching "camp" hits index 4, which is a word-front match but not a front match.
        /// </summary>
        private static int IndexOfMatchingItem(string stringToSearchFor, IReadOnlyList<string> strings,
            CompareOptions options, out bool isStringFrontMatch, out bool isWordFrontMatch)
        {
            isStringFrontMatch = false;
            isWordFrontMatch = false;

            // Reused for every candidate; RemoveSeparators clears it on each call.
            var wordStartIndexes = new List<int>();
            RemoveSeparators(stringToSearchFor, out var searchStr);

            for (int i = 0; i < strings.Count; ++i)
            {
                RemoveSeparators(strings[i], out var candidateStr, wordStartIndexes);

                int index = InvariantCultureCompareInfo.IndexOf(candidateStr, searchStr, options);
                if (index != -1)
                {
                    isStringFrontMatch = (index == 0);
                    isWordFrontMatch = (isStringFrontMatch || wordStartIndexes.Contains(index));
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Each recorded index is where the text after a separator begins in trimmedStr, counted as
        /// the non-separator characters seen so far. "red-oak tree" gives "redoaktree" with [3, 6],
        /// and consecutive separators record the same index twice. When str has no separators, the
        /// list is left empty and str is returned unchanged.
        /// </summary>
        private static void RemoveSeparators(string str, out string trimmedStr, List<int> wordStartIndexes = null)
        {
            wordStartIndexes?.Clear();

            if (!str.Where(ch => IsSeparator(ch)).Any())
            {
                trimmedStr = str;
                return;
            }

            // Iterates each character and collects start indexes of each word (i.e. a part whose leading characters are not white-spaces)

            if (wordStartIndexes != null)
            {
                int num = 0;
                for (var i = 0; i < str.Length; ++i)
                {
                    if (IsSeparator(str[i]))
                    {
                        wordStartIndexes.Add(num);
                    }
                    else
                    {
                        ++num;
                    }
                }
            }

            trimmedStr = new string(str.Where(ch => !IsSeparator(ch)).ToArray());
        }

        /// <summary>
        /// Whitespace and hyphens are the characters that name matching ignores.
        /// </summary>
        internal static bool IsSeparator(char ch) => char.IsWhiteSpace(ch) || ch == '-'; // hyphen

        /// <summary>
        /// Adds or overwrites; when _constants is the dictionary passed to the constructor, the
        /// caller's dictionary sees the change too.
        /// </summary>
        internal void SetConstant(string name, double value) => _constants[name] = value;

        internal void RemoveConstant(string name) => _constants.Remove(name);

        /// <summary>
        /// Returns the translation string exactly as passed to the constructor, before comma
        /// splitting and normalization.
        /// </summary>
        internal string GetRawTranslationsOrNull(CultureInfo language)
        {
            string ret_ = null;
            if (language != null && this.rawTranslations != null)
            {
                this.rawTranslations.TryGetValue(language, out ret_);
            }
            return ret_;
        }
    }
}
