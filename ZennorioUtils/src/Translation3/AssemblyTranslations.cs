using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Zennorio.Translation3
{
    /// <summary>
    /// The translations a library carries as an embedded translations CSV (layout: see TranslationDictList).
    /// Until SetAppLanguage is called, the language followed is Translations.CurrentLanguage.
    /// </summary>
    public sealed class AssemblyTranslations
    {
        private readonly object syncLock = new object();
        private readonly TranslationDictList allTranslations;
        private readonly Action<TranslationDictionary> onLanguageChanged;
        private CultureInfo appLanguage;
        private CultureInfo currentLanguage;
        private TranslationDictionary current;

        private AssemblyTranslations(TranslationDictList allTranslations, Action<TranslationDictionary> onLanguageChanged)
        {
            this.allTranslations = allTranslations;
            this.onLanguageChanged = onLanguageChanged;
        }

        /// <summary>
        /// Loads the CSV embedded in assembly under resourceName (the logical name); throws if it is missing.
        /// onLanguageChanged is called with the new dictionary whenever the language changes.
        /// </summary>
        public static AssemblyTranslations FromEmbeddedTranslations(Assembly assembly, string resourceName, Action<TranslationDictionary> onLanguageChanged)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new Exception($"Embedded translations \"{resourceName}\" are missing in {assembly.GetName().Name}!");
                return new AssemblyTranslations(TranslationDictList.LoadFromCSV(stream), onLanguageChanged);
            }
        }

        public void SetAppLanguage(CultureInfo language)
        {
            lock (this.syncLock)
                this.appLanguage = language;
            _ = this.CurrentAssemblyTranslations;
        }

        /// <summary>
        /// The dictionary of the current language, with the CSV's default language as fallback.
        /// </summary>
        public TranslationDictionary CurrentAssemblyTranslations
        {
            get
            {
                TranslationDictionary changed;
                lock (this.syncLock)
                {
                    CultureInfo language = this.appLanguage ?? Translations.CurrentLanguage;
                    if (this.current != null && LanguageComparer.Default.Equals(this.currentLanguage, language))
                        return this.current;
                    this.currentLanguage = language;
                    this.current = changed = this.allTranslations.GetDict(language, true);
                }
                this.onLanguageChanged?.Invoke(changed);
                return changed;
            }
        }
    }
}
