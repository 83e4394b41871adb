using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Zennorio.ErrorReport
{
    /// <summary>
    /// The report's details; ToString gives the text that goes into the zip as error_report.txt.
    /// </summary>
    public class ErrorReportInfo
    {
        private readonly object syncLock = new object();
        private readonly List<(string where, Exception exception)> internalExceptions = new List<(string, Exception)>();

        internal ErrorReportInfo(string appName, Version appVersion, string platform)
        {
            AppName = appName;
            AppVersion = appVersion;
            Platform = platform;
            CreatedUtc = DateTime.UtcNow;
        }

        public string AppName { get; }
        public Version AppVersion { get; }
        public string Platform { get; }
        public DateTime CreatedUtc { get; }
        public CultureInfo AppLanguage { get; set; }
        /// <summary>Null for a report the user asked for (e.g. sending the logs).</summary>
        public Exception Exception { get; set; }
        /// <summary>Null while the user hasn't answered the error report dialog.</summary>
        public bool? UserClickedSend { get; set; }
        public bool IsSilentReport { get; set; }
        public string Email { get; set; }
        public string OS { get; internal set; }
        public string MachineId { get; internal set; }
        /// <summary>Reports made on this machine before this one (see the builder's countOnlyUnsentReports).</summary>
        public int PreviousReportCount { get; internal set; }

        /// <summary>
        /// Records a failure of building the report itself (e.g. a log file that couldn't be read),
        /// so the report still goes out with what could be added.
        /// </summary>
        public void SetErrorReportInternalException(string where, Exception exception)
        {
            lock (syncLock)
                internalExceptions.Add((where, exception));
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("App: " + AppName + " " + AppVersion + " (" + Platform + ")");
            sb.AppendLine("Created (UTC): " + CreatedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Language: " + AppLanguage?.Name);
            sb.AppendLine("OS: " + OS);
            sb.AppendLine("Machine id: " + MachineId);
            sb.AppendLine("Previous reports: " + PreviousReportCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Silent report: " + IsSilentReport);
            sb.AppendLine("User clicked send: " + (UserClickedSend?.ToString() ?? "-"));
            sb.AppendLine("Email: " + Email);
            sb.AppendLine();
            sb.AppendLine("Exception:");
            sb.AppendLine(Exception == null ? "-" : ErrorReportBuilder.Print(Exception));
            lock (syncLock)
            {
                foreach (var (where, exception) in internalExceptions)
                {
                    sb.AppendLine();
                    sb.AppendLine("Error report internal exception in " + where + ":");
                    sb.AppendLine(ErrorReportBuilder.Print(exception));
                }
            }
            return sb.ToString();
        }
    }
}
