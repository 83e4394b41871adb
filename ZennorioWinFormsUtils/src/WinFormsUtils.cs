using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Zennorio.Translation3;
using Zennorio.Utils;

namespace Zennorio.WinForms.Utils
{
    public static class WinFormsUtils
    {
        /// <summary>
        /// The culture numbers are shown and typed in: the user's regional settings.
        /// </summary>
        public static CultureInfo NumberCulture => CultureInfo.CurrentCulture;

        #region Unhandled exceptions

        /// <summary>
        /// Exceptions caught in this library's event handlers and invoked actions, which have no caller to
        /// throw to. The application logs or reports them.
        /// </summary>
        public static event Action<(Exception ex, string sourceFilePath, string methodName, int lineNumber)> UnhandledException;

        public static void RaiseUnhandledException(Exception exception, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (exception == null)
                return;
            try
            {
                var handler = UnhandledException;
                if (handler == null)
                {
                    ZennorioUtils.RaiseSilentErrorLog("Unhandled exception (no UnhandledException handler)!", exception, null, file, member, line);
                    return;
                }
                handler((exception, file, member, line));
            }
            catch (Exception handlerException)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to raise WinFormsUtils.UnhandledException!", handlerException);
            }
        }

        #endregion

        #region Invoke helpers

        /// <summary>
        /// Queues action on control's UI thread. Returns false if that can't be done (no handle yet,
        /// disposed); traceException then reports why. Exceptions from action go to UnhandledException.
        /// </summary>
        public static bool TryBeginInvoke(this Control control, Action action, bool traceException = true)
        {
            try
            {
                control.BeginInvoke(new Action(() => RunCatching(action)));
                return true;
            }
            catch (Exception ex)
            {
                if (traceException)
                    ZennorioUtils.RaiseSilentErrorLog("BeginInvoke failed!", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs action at once when already on control's UI thread, else queues it there (and with wait,
        /// waits until it has run). Returns false if it could not be queued.
        /// </summary>
        public static bool TryBeginInvokeIfRequired(this Control control, Action action, bool wait = false, bool traceException = true)
        {
            try
            {
                if (!control.InvokeRequired)
                {
                    RunCatching(action);
                    return true;
                }
                var result = control.BeginInvoke(new Action(() => RunCatching(action)));
                if (wait)
                    control.EndInvoke(result);
                return true;
            }
            catch (Exception ex)
            {
                if (traceException)
                    ZennorioUtils.RaiseSilentErrorLog("BeginInvoke failed!", ex);
                return false;
            }
        }

        private static void RunCatching(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }

        #endregion

        #region DPI (Windows only)

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private const string AppCompatLayersKeyPath = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

        /// <summary>
        /// Removes the "HIGHDPIAWARE" compatibility flag ("high DPI scaling performed by: Application") that
        /// Windows keeps for exeFilePath in the current user's registry. True if it was there and was removed
        /// (the program must restart for it to matter). False elsewhere than on Windows.
        /// </summary>
        public static bool TryRemoveAppCompatFlag_ApplicationDpiScaling(string exeFilePath)
        {
            if (!IsWindows)
                return false;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(AppCompatLayersKeyPath, true))
                {
                    if (!(key?.GetValue(exeFilePath) is string flags))
                        return false;
                    var parts = new List<string>(flags.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    if (parts.RemoveAll(p => string.Equals(p, "HIGHDPIAWARE", StringComparison.OrdinalIgnoreCase)) == 0)
                        return false;
                    if (parts.TrueForAll(p => p == "~"))
                        key.DeleteValue(exeFilePath, false);
                    else
                        key.SetValue(exeFilePath, string.Join(" ", parts));
                    return true;
                }
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to remove the DPI compatibility flag!", ex);
                return false;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Asks Windows to let the process draw in real pixels (DPI aware) instead of scaling its bitmap.
        /// False if that failed or elsewhere than on Windows.
        /// </summary>
        public static bool TryRequestPixelScaling()
        {
            if (!IsWindows)
                return false;
            try
            {
                return SetProcessDPIAware();
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("SetProcessDPIAware failed!", ex);
                return false;
            }
        }

        #endregion

        #region Language change

        /// <summary>
        /// A control that retranslates itself when the application language changes. It is held weakly,
        /// so registering does not keep it alive.
        /// </summary>
        public interface IWeakLanguageChangedHandler
        {
            void OnLanguageChanged();
        }

        private static readonly object handlersSync = new object();
        private static readonly List<WeakReference<IWeakLanguageChangedHandler>> languageChangedHandlers = new List<WeakReference<IWeakLanguageChangedHandler>>();

        public static void Register(IWeakLanguageChangedHandler handler)
        {
            lock (handlersSync)
            {
                languageChangedHandlers.RemoveAll(r => !r.TryGetTarget(out _));
                languageChangedHandlers.Add(new WeakReference<IWeakLanguageChangedHandler>(handler));
            }
        }

        private static void RaiseLanguageChanged()
        {
            var handlers = new List<IWeakLanguageChangedHandler>();
            lock (handlersSync)
            {
                languageChangedHandlers.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (var reference in languageChangedHandlers)
                    if (reference.TryGetTarget(out var handler))
                        handlers.Add(handler);
            }
            foreach (var handler in handlers)
            {
                if (handler is Control control)
                {
                    if (!control.IsDisposed && control.IsHandleCreated)
                        control.TryBeginInvokeIfRequired(handler.OnLanguageChanged);
                }
                else
                {
                    RunCatching(handler.OnLanguageChanged);
                }
            }
        }

        #endregion

        /// <summary>
        /// The application's translations, as handed over by the application, and this library's own
        /// (embedded "Zennorio.WinForms.Utils.translations.csv") as their fallback.
        /// </summary>
        public static class Translations
        {
            private static readonly object syncLock = new object();
            private static TranslationDictionary appTranslations;

            private static readonly AssemblyTranslations embeddedTranslations = AssemblyTranslations.FromEmbeddedTranslations(
                typeof(WinFormsUtils).Assembly, "Zennorio.WinForms.Utils.translations.csv", null);

            /// <summary>
            /// Makes translations the application's: its language becomes the current language of every
            /// library, and registered controls retranslate themselves.
            /// </summary>
            public static void SetAppTranslations(TranslationDictionary translations)
            {
                lock (syncLock)
                {
                    appTranslations = translations;
                    if (translations?.Language != null)
                        Zennorio.Translation3.Translations.CurrentLanguage = translations.Language;
                }
                RaiseLanguageChanged();
            }

            public static CultureInfo CurrentAssemblyLanguage => Zennorio.Translation3.Translations.CurrentLanguage;

            public static TranslationDictionary CurrentAssemblyTranslations
            {
                get
                {
                    TranslationDictionary app;
                    lock (syncLock)
                        app = appTranslations;
                    var own = embeddedTranslations.CurrentAssemblyTranslations;
                    return app?.WithFallback(own) ?? own;
                }
            }
        }
    }
}
