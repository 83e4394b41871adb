using System;
using System.Globalization;

namespace Zennorio.Updater2
{
    /// <summary>
    /// Lets the host program receive the updater's log messages and choose the language of the
    /// update dialog and the changelog.
    /// </summary>
    public interface IUpdaterIntegration
    {
        void LogWarning(string message, Exception exception);

        void LogError(string message, Exception exception);

        CultureInfo CurrentLanguage { get; }
    }
}
