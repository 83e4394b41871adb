/*
 * Tests TranslationDictList loaded from a small CSV with a key column and one column for each
 * language. A dictionary from GetDict answers by section and name; with fallback on, an empty cell
 * or an unknown culture takes the default language, and a closely related culture takes the same
 * language.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;
using Zennorio.Translation3;

namespace Tests.Utils
{
    public class TranslationsTests
    {
        /// <summary>
        /// The quoted cell holds a comma, and the Czech cell for saveText is empty on purpose.
        /// </summary>
        private const string Csv =
            "Key,en-US,cs-CZ,de-DE\n" +
            "Common.OK,OK,OK,OK\n" +
            "Common.Cancel,Cancel,Zrušit,Abbrechen\n" +
            "PullingCollect.saveText,\"Save, now\",,Jetzt speichern\n" +
            "FormTitle,Biomechanics,Biomechanika,Biomechanik\n";

        private static TranslationDictList Load()
            => TranslationDictList.LoadFromCSV(new MemoryStream(Encoding.UTF8.GetBytes(Csv)));

        [Fact]
        public void CsvLoadsAndAnswersByCultureWithFallback()
        {
            var all = Load();
            // Languages are listed in column order.
            Assert.Equal(new[] { "en-US", "cs-CZ", "de-DE" }, System.Array.ConvertAll(all.SupportedLanguages, c => c.Name));

            var czech = all.GetDict(new CultureInfo("cs-CZ"), true);
            Assert.Equal("Zrušit", czech["Common", "Cancel", false]);
            Assert.Equal("Save, now", czech["PullingCollect", "saveText", false]); // empty cell: default language
            // The single-key indexer reads a row whose key has no section.
            Assert.Equal("Biomechanika", czech["FormTitle", true]);

            Assert.Equal("Abbrechen", all.GetDict(new CultureInfo("de-AT"), true)["Common", "Cancel"]); // same language
            Assert.Equal("Cancel", all.GetDict(new CultureInfo("ja-JP"), true)["Common", "Cancel"]); // unknown: default
        }

        [Fact]
        public void MissingTextIsNullOrTheKeyAsAsked()
        {
            var czech = Load().GetDict(new CultureInfo("cs-CZ"), false);
            // Without fallback, the empty Czech cell gives null.
            Assert.Null(czech["PullingCollect", "saveText", false]);
            Assert.Null(czech["Common", "Nothing", false]);
            // The true third argument returns the key's name when there is no text.
            Assert.Equal("Nothing", czech["Common", "Nothing", true]);
            Assert.Equal("Zrušit", czech.WithFallback(null)["Common", "Cancel"]);
        }
    }
}
