using System.Globalization;

namespace Zennorio.Translation3
{
    /// <summary>
    /// The language of the application's interface. The WinForms utilities set it from the
    /// application's dictionary (WinFormsUtils.Translations.SetAppTranslations); assembly translations
    /// that were given no language of their own follow it.
    /// </summary>
    public static class Translations
    {
        private static readonly object syncLock = new object();
        private static CultureInfo _currentLanguage = CultureInfo.CurrentUICulture;

        public static CultureInfo CurrentLanguage
        {
            get { lock (syncLock) { return _currentLanguage; } }
            set { lock (syncLock) { _currentLanguage = value ?? CultureInfo.CurrentUICulture; } }
        }
    }
}
