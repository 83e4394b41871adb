/*
 * Defines the command-line verbs dump, record and replay as CommandLineParser option classes, and
 * turns the argument array into at most one parsed verb object plus any errors. Parse runs the
 * library parser. For replay it then adds its own check that all multi-value options carry the
 * same number of values. PrintErrors reports both kinds of error and marks the process as failed.
 * Replay options are later split per port by GetPerFileParams, which relies on that count check
 * having passed. The exit code lives in one shared field that starts at success and is only ever
 * moved to the error value, through interlocked calls, so any thread may report failure.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using CommandLine;
using static System.FormattableString;

namespace Zennorio.SerialRecorder
{
    public static class CommandLineOptions
    {
        /// <summary>
        /// Used both as the --baud option default and as the fallback in GetPerFileParams when a
        /// replay port has no matching baud value.
        /// </summary>
        public const int DefaultBaudRate = 9600;

        #region Nested classes

        #region Option bases

        /// <summary>
        /// Options shared by every verb; ProgramBase reads Verbose through its baseOptions field to
        /// gate debug output.
        /// </summary>
        public class Base
        {
            [Option(longName: "verbose", Default = false, Required = false,
                HelpText = "Optionally indicates that debug output should be printed to STDOUT. False by default.")]
            public bool Verbose { get; set; }
        }

        public class SinglePortBase : Base
        {
            [Option(longName: "port", Default = null, Required = true,
                HelpText = "The name of the COM port to record from, or replay to.")]
            public string ComPortName { get; set; }

            [Option(longName: "baud", Default = DefaultBaudRate, Required = false,
                HelpText = "The optional baud rate to use for the serial port. 9600 by default.")]
            public int BaudRate { get; set; }
        }

        /// <summary>
        /// Multi-port counterpart of SinglePortBase: each --port value pairs by position with the
        /// value at the same index in the other multi-value options.
        /// </summary>
        public class MultiPortBase : Base
        {
            [Option(longName: "port", Default = null, Required = true,
                HelpText = "The names of the COM ports to record from, or replay to.")]
            public IEnumerable<string> ComPortName { get; set; }

            /// <summary>
            /// An empty default means no baud was given, so GetPerFileParams falls back to
            /// DefaultBaudRate for every port.
            /// </summary>
            [Option(longName: "baud", Default = new int[] { }, Required = false,
                HelpText = "The optional baud rates to use for the serial ports. 9600 by default.")]
            public IEnumerable<int> BaudRate { get; set; }
        }

        #endregion Option bases

        #region Verb classes

        [Verb("dump", isDefault: false,
            HelpText = "Parse .msgpack file created by \"record\" and extract the raw bytes from it.")]
        public class Dump : CommandLineOptions.Base
        {
            [Option(longName: "input", Default = null, Required = true,
                HelpText = "The (relative or absolute) path to the .msgpack file to parse.")]
            public string? InputFilePath { get; set; }

            [Option(longName: "output", Default = null, Required = true,
                HelpText = "The (relative or absolute) path to the dump file to create. If the file exists, it will be overwritten.")]
            public string? OutputFilePath { get; set; }
        }

        [Verb("record", isDefault: false,
            HelpText = "Record timed serial data to file.")]
        public class Record : CommandLineOptions.SinglePortBase
        {
            [Option(longName: "output", Default = null, Required = true,
                HelpText = "The (relative or absolute) path to the recording file to create. If the file exists, it will be overwritten.")]
            public string? OutputFilePath { get; set; }

            [Option(longName: "passthru", Default = null, Required = false,
                HelpText = "The name of the optional COM port to echo data being recorded to. Unassigned by default, which disables the feature.")]
            public string? PassthruPortName { get; set; }
        }

        [Verb("replay", isDefault: false,
            HelpText = "Replay previously recorded raw serial data file.")]
        public class Replay : MultiPortBase
        {
            [Option(longName: "input", Default = null, Required = true,
                HelpText = "The (relative or absolute) paths to the recording file to replay.")]
            public IEnumerable<string> InputFilePath { get; set; }

            [Option(longName: "repeat", Default = false, Required = false,
                HelpText = "Optionally loops the recording until CTRL+C is pressed. Same as --repeat-longest.")]
            public bool Repeat { get; set; }

            [Option(longName: "repeat-longest", Default = false, Required = false,
                HelpText = "Optionally loops the recording until CTRL+C is pressed. Triggers repeat after all replays have finished.")]
            public bool RepeatLongest { get; set; }

            [Option(longName: "repeat-shortest", Default = false, Required = false,
                HelpText = "Optionally loops the recording until CTRL+C is pressed. Triggers repeat after the first replay has finished.")]
            public bool RepeatShortest { get; set; }

            [Option(longName: "start", Default = null, Required = false,
                HelpText = "The Optional start positions of the replay [loop]. Valid values are integer percentage (e.g. 50%) or time ([hh:]mm:ss).")]
            public IEnumerable<string> StartPosition { get; set; }

            [Option(longName: "stop", Default = null, Required = false,
                HelpText = "The optional end positions of the replay [loop]. Valid values are integer percentage (e.g. 50%) or time ([hh:]mm:ss).")]
            public IEnumerable<string> StopPosition { get; set; }

            /// <summary>
            /// Repeat and RepeatLongest both map to RepeatWhenLastEnds. If RepeatShortest is given
            /// together with either of them, the longest mode wins because it is tested first.
            /// </summary>
            public RepeatMode RepeatMode =>
                this.Repeat || this.RepeatLongest ? RepeatMode.RepeatWhenLastEnds :
                this.RepeatShortest               ? RepeatMode.RepeatWhenFirstEnds :
                                                    RepeatMode.None;

            /// <summary>
            /// Returns replay-specific validation messages, or an empty array when the counts
            /// agree.
            /// </summary>
            internal string[] GetCustomErrors()
            {
                var errors = new List<string>();

                // Pairs each counted option's long name with its number of values, for the
                // comparison and the message below.
                var paramCounts = new List<(string Name, int Count)>();

                // Reads the long name from the property's Option attribute, so messages use the
                // command-line spelling, e.g. "input" for InputFilePath.
                static string GetOptionLongName(string propertyName) =>
                    typeof(Replay).GetProperty(propertyName).GetCustomAttribute<OptionAttribute>().LongName;

                void COUNT<T>(string propertyName, IEnumerable<T> enumeration)
                    => paramCounts.Add(
                        (GetOptionLongName(propertyName), enumeration is null ? 0 : enumeration.Count())
                    );

                // Port and input are always counted, a missing one as 0. Baud, start and stop join
                // the comparison only when given, since leaving them out is allowed.
                COUNT(nameof(this.ComPortName), this.ComPortName);
                if (this.BaudRate?.Any() is true)
                    COUNT(nameof(this.BaudRate), this.BaudRate);
                COUNT(nameof(this.InputFilePath), this.InputFilePath);
                if (this.StartPosition?.Any() is true)
                    COUNT(nameof(this.StartPosition), this.StartPosition);
                if (this.StopPosition?.Any() is true)
                    COUNT(nameof(this.StopPosition), this.StopPosition);

                // More than one distinct count means a mismatch; e.g. ports COM1 COM2 with one
                // baud and one input file give "(--port:2 --baud:1 --input:1)".
                if (paramCounts.Select(t => t.Count).Distinct().Count() != 1)
                {
                    var str = string.Join(
                        " ",
                        paramCounts.Select(t => Invariant($"--{t.Name}:{t.Count}"))
                    );
                    errors.Add("Not all multi-value parameters have the same amount of values! (" + str + ")");
                }

                return errors.ToArray();
            }

            /// <summary>
            /// Builds one parameter set per port, by index. Call it only after GetCustomErrors
            /// returned nothing, since ElementAt throws when there are fewer input paths than
            /// ports.
            /// </summary>
            public SingleFileParameters[] GetPerFileParams()
                => this.ComPortName.Select((port, idx) => new SingleFileParameters(
                    ComPortName:    port,
                    BaudRate:       this.BaudRate.Select(b => (int?)b).ElementAtOrDefault(idx) ?? DefaultBaudRate,
                    InputFilePath:  this.InputFilePath.ElementAt(idx),
                    StartPosition:  this.StartPosition.ElementAtOrDefault(idx),
                    StopPosition:   this.StopPosition.ElementAtOrDefault(idx)
                )).ToArray();

            public record SingleFileParameters(
                string ComPortName,
                int    BaudRate,
                string InputFilePath,
                string? StartPosition,
                string? StopPosition);
        }

        #endregion Verb classes

        /// <summary>
        /// How a replay of several files restarts: not at all, once the first file finishes, or
        /// once all have finished; Replay.RepeatMode picks the value from the flags.
        /// </summary>
        public enum RepeatMode
        {
            None,
            RepeatWhenFirstEnds,
            RepeatWhenLastEnds
        }

        #endregion Nested class

        /// <summary>
        /// When parsing succeeds, exactly one of the three option outputs is set and errors stays
        /// null. On failure all three are null and errors holds the library's errors.
        /// </summary>
        public static void Parse(
            string[]    args,
            out Dump?   dumpOptions,
            out Record? recordOptions,
            out Replay? replayOptions,
            out Error[] errors,
            out string[] customErrors)
        {
            // Lambdas cannot capture out parameters, so results go through these locals and are
            // copied out after parsing.
            Dump?   tmpDmp = null;
            Record? tmpRec = null;
            Replay? tmpRep = null;
            Error[]? tmpErr = null;
            Parser.Default
                .ParseArguments<Dump, Record, Replay>(args)
                .WithParsed<Dump>(dmp => tmpDmp = dmp)
                .WithParsed<Record>(rec => tmpRec = rec)
                .WithParsed<Replay>(rep => tmpRep = rep)
                .WithNotParsed(err => tmpErr = err.ToArray());
            recordOptions = tmpRec;
            replayOptions = tmpRep;
            dumpOptions = tmpDmp;
            errors = tmpErr;
            // Only replay has custom checks; other verbs and failed parses get an empty array,
            // never null.
            customErrors = replayOptions?.GetCustomErrors() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Prints library errors, then custom ones, and sets the error exit code even when both
        /// collections turn out empty.
        /// </summary>
        public static void PrintErrors(Error[] errors, string[] customErrors)
        {
            // The library reports help and version requests as errors, but they are not failures,
            // so nothing is printed and the exit code stays at success.
            if (errors?.Any(e => e.Tag is ErrorType.HelpRequestedError or
                                          ErrorType.VersionRequestedError or
                                          ErrorType.HelpVerbRequestedError) is true)
                return;

            Console.WriteLine("Failed to parse command line arguments! Error(s):");
            foreach (var err in errors ?? Array.Empty<Error>())
            {
                // Two common error kinds get readable text; every other error falls back to its
                // ToString.
                var str =
                    err is MissingRequiredOptionError missEx ? $"Missing required option: {missEx.NameInfo.NameText}" :
                    err is SetValueExceptionError      setEx ? $"Failed to set property value: {setEx.NameInfo.NameText}"
                                                               + " (default value may not be assignable)" :
                                                               err.ToString();
                Console.WriteLine(str);
            }

            // Trailing whitespace is trimmed from each custom message.
            customErrors?.ToList().ForEach(line =>
                Console.WriteLine(line?.TrimEnd())
            );

            SetErrorExitCode();
        }

        private const int SuccessExitCode = 0;

        internal const int ErrorExitCode = -1;

        private static int _exitCode;

        /// <summary>
        /// CompareExchange with equal compare and replacement values is an atomic read that leaves
        /// the field unchanged.
        /// </summary>
        internal static int ExitCode => Interlocked.CompareExchange(ref _exitCode, SuccessExitCode, SuccessExitCode);

        /// <summary>
        /// Only ever moves the code to ErrorExitCode; nothing in this class resets it to success.
        /// </summary>
        internal static void SetErrorExitCode()
            => Interlocked.Exchange(ref _exitCode, CommandLineOptions.ErrorExitCode);
    }
}
