using System;
using System.Linq;
using CommandLine;
using Zennorio.Log;

namespace PullingView
{
    /// <summary>
    /// The viewer's command line: an optional project file to open and the flag a restarted
    /// process carries so it does not restart again.
    /// </summary>
    internal class CommandLineOptions
    {
        internal const string NoRestartCmdLineArg = "--norestart";

        [Option(longName: "norestart", Default = false, Required = false,
            HelpText = "Set by the viewer when it restarts itself; the new process does not restart again.")]
        public bool NoRestart { get; set; }

        [Value(0, MetaName = "project", Required = false,
            HelpText = "The project file (.pul, .pit) to open.")]
        public string ProjectFile { get; set; }

        /// <summary>
        /// Parses this process's arguments. On failure options is null and errors holds why.
        /// </summary>
        internal static void Parse(out CommandLineOptions options, out Error[] errors)
        {
            CommandLineOptions parsed = null;
            Error[] parseErrors = null;
            Parser.Default
                .ParseArguments<CommandLineOptions>(Environment.GetCommandLineArgs().Skip(1))
                .WithParsed(o => parsed = o)
                .WithNotParsed(err => parseErrors = err.ToArray());
            options = parsed;
            errors = parseErrors;
        }

        internal static void LogErrors(Error[] errors)
        {
            FLog.Error("Failed to parse command line arguments: " + string.Join(", ", errors.Select(e => e.Tag.ToString())));
        }
    }
}
