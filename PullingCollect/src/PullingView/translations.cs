/*
 * Loads the embedded CSV translations once and keeps a current language and its dictionary under
 * one lock. Changing the language swaps the dictionary and hands it to the WinForms helpers. Get
 * searches "PullingCollect", then "Common", and retries with altKey if the result is empty.
 */
using System;
using System.Globalization;

using Zennorio.Translation3;
using Zennorio.WinForms.Utils;

namespace PullingView {
	static partial class Translations {
		static readonly object syncLock = new object();

		static CultureInfo _currentLanguage = null;
		static TranslationDictionary _currentDictionary = null;

		static Translations() {
			System.Reflection.Assembly currentAssembly = typeof(Translations).Assembly;
			using (System.IO.Stream stream = currentAssembly.GetManifestResourceStream("PullingCollect.translations.csv")) {
				AllTranslations = TranslationDictList.LoadFromCSV(stream);
				// Going through the setter fills the dictionary and the app translations before
				// first use.
				CurrentLanguage = AllTranslations.GetDefaultLanguageForCurrentSystem();
			}
		}

		internal static TranslationDictList AllTranslations { get; }
		internal static CultureInfo CurrentLanguage {
			get {
				lock (syncLock) {
					return _currentLanguage;
				}
			}

			set {
				lock (syncLock) {
					// Assigning a language that LanguageComparer treats as equal does nothing, so
					// nothing is reloaded or pushed again.
					if (LanguageComparer.Default.Equals(_currentLanguage, value))
						return;
					
					_currentLanguage = value;
					_currentDictionary = AllTranslations.GetDict(_currentLanguage, true);

					WinFormsUtils.Translations.SetAppTranslations(_currentDictionary);
				}
			}
		}
		internal static TranslationDictionary Current {
			get {
				lock (syncLock) {
					return _currentDictionary;
				}
			}
		}

		internal static string Get(string key, string fallbackTranslation = null, string altKey = null) {
			string result = Current["PullingCollect", key, false] ?? Current["Common", key, false];
			// The alternate key is tried only when the primary lookup gives null or empty.
			if (string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(altKey))
				result = Current["PullingCollect", altKey, false] ?? Current["Common", altKey, false];
			return result;
		}
	}
}
