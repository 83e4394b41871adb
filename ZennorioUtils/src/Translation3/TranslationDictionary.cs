using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace Zennorio.Translation3
{
    /// <summary>
    /// The translations of one language: (section, key) → text. A lookup that finds nothing here asks the
    /// fallback dictionary, if there is one. Keys without a section are stored under the section "".
    /// </summary>
    public sealed class TranslationDictionary
    {
        private readonly Dictionary<(string section, string key), string> entries;
        private readonly TranslationDictionary fallback;

        internal TranslationDictionary(CultureInfo language, Dictionary<(string section, string key), string> entries, TranslationDictionary fallback)
        {
            this.Language = language;
            this.entries = entries;
            this.fallback = fallback;
        }

        /// <summary>
        /// The language of this dictionary's own entries.
        /// </summary>
        public CultureInfo Language { get; }

        /// <summary>
        /// Returns the text of key in section; when it is missing, the key itself if returnKeyIfMissing,
        /// else null.
        /// </summary>
        public string this[string section, string key, bool returnKeyIfMissing]
            => this.TryGet(section ?? string.Empty, key) ?? (returnKeyIfMissing ? key : null);

        public string this[string section, string key] => this[section, key, true];

        /// <summary>
        /// A key with no section (a key-column cell without a dot).
        /// </summary>
        public string this[string key, bool returnKeyIfMissing] => this[string.Empty, key, returnKeyIfMissing];

        public string this[string key] => this[string.Empty, key, true];

        private string TryGet(string section, string key)
        {
            if (key != null && this.entries.TryGetValue((section, key), out var text))
                return text;
            return this.fallback?.TryGet(section, key);
        }

        /// <summary>
        /// A dictionary that answers from this one first and then from fallback.
        /// </summary>
        public TranslationDictionary WithFallback(TranslationDictionary fallback)
        {
            if (fallback == null)
                return this;
            return new TranslationDictionary(this.Language, this.entries, this.fallback == null ? fallback : this.fallback.WithFallback(fallback));
        }

        /// <summary>
        /// Sets control.Text to the translation of key in section; a null key means the control's Name.
        /// A missing translation leaves the text as it is.
        /// </summary>
        public void SetCatKey(Control control, string section, string keyOrNull)
        {
            string text = this[section, keyOrNull ?? control.Name, false];
            if (text != null)
                control.Text = text;
        }
    }
}
