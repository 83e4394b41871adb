/*
 * Parses the command line into one of three verbs, prints parse failures, and keeps the process
 * exit code. Dump takes only the shared verbose switch, while Record and Replay also take a port
 * name and baud rate through PortBase. Parse hands back all three option objects and an error
 * array, and only what the parser filled in is non-null. Any thread can move the exit code from
 * success to error with SetErrorExitCode, and Main is meant to read ExitCode at the end.
 */
using System;
using System.Linq;
using System.Threading;
using CommandLine;
using CommandLine.Text;

namespace Zennorio.SerialRecorder
{
    public static class CommandLineOptions
    {
        /// <summary>
        /// Options shared by every verb; Dump derives from it directly, and Record and Replay
        /// derive from it through PortBase.
        /// </summary>
        public class Base
        {
            [Option("verbose", Required = false, Default = false, HelpText = "Optionally indicates that debug output should be printed to STDOUT. False by default.")]
            public bool Verbose { get; set; }
        }

        public class PortBase : Base
        {
            [Option("port", Required = true, Default = null, HelpText = "The name of the COM port to record from, or replay to.")]
            public string ComPortName { get; set; }

            [Option("baud", Required = false, Default = (int)9600, HelpText = "The optional baud rate to use for the serial port(s). 9600 by default.")]
            public int BaudRate { get; set; }
        }

        [Verb("dump", HelpText = "Parse .msgpack file created by \"record\" and extract the raw bytes from it.")]
        public class Dump : Base
        {
            [Option("input", Required = true, Default = null, HelpText = "The (relative or absolute) path to the .msgpack file to parse.")]
            public string InputFilePath { get; set; }

            [Option("output", Required = true, Default = null, HelpText = "The (relative or absolute) path to the dump file to create. If the file exists, it will be overwritten.")]
            public string OutputFilePath { get; set; }
        }

        [Verb("record", HelpText = "Record timed serial data to file.")]
        public class Record : PortBase
        {
            [Option("output", Required = true, Default = null, HelpText = "The (relative or absolute) path to the recording file to create. If the file exists, it will be overwritten.")]
            public string OutputFilePath { get; set; }

            [Option("passthru", Required = false, Default = null, HelpText = "The name of the optional COM port to echo data being recorded to. Unassigned by default, which disables the feature.")]
            public string PassthruPortName { get; set; }
        }

        [Verb("replay", HelpText = "Replay previously recorded raw serial data file.")]
        public class Replay : PortBase
        {
            [Option("input", Required = true, Default = null, HelpText = "The (relative or absolute) path to the recording file to replay.")]
            public string InputFilePath { get; set; }

            [Option("repeat", Required = false, Default = false, HelpText = "Optionally loops the recording until CTRL+C is pressed.")]
            public bool Repeat { get; set; }
        }

        /// <summary>
        /// The lambdas write to locals because C# does not let a lambda use an out parameter. Only
        /// the callback for the verb that matched runs, so on success one option object is set and
        /// errors stays null; on failure the three option objects stay null and errors holds the
        /// parser's list.
        /// </summary>
        public static void Parse(string[] args, out Dump dumpOptions, out Record recordOptions, out Replay replayOptions, out Error[] errors)
        {
            Dump tmpDmp = null;
            Record tmpRec = null;
            Replay tmpRep = null;
            Error[] tmpErr = null;
            Parser.Default.ParseArguments<Dump, Record, Replay>(args).
            WithParsed<Dump>((dmp) => { tmpDmp = dmp; }).
            WithParsed<Record>((rec) => { tmpRec = rec; }).
            WithParsed<Replay>((rep) => { tmpRep = rep; }).
            WithNotParsed((err) => { tmpErr = err.ToArray(); });

            dumpOptions = tmpDmp;
            recordOptions = tmpRec;
            replayOptions = tmpRep;
            errors = tmpErr;
        }

        /// <summary>
        /// The exit code starts at success, and nothing in this class ever sets it back once it has
        /// been set to -1.
        /// </summary>
        private const int SuccessExitCode = 0;
        internal const int ErrorExitCode = -1;
        private static int _exitCode = SuccessExitCode;

        public static void PrintErrors(Error[] errors)
        {
            bool firstError = true;

            foreach (Error err in errors)
            {
                if (firstError)
                {
                    // The help and version requests are checked only on the first error. When one
                    // matches, the method returns before SetErrorExitCode, so asking for --help
                    // still exits with code 0.
                    if (err.Tag == ErrorType.HelpRequestedError || err.Tag == ErrorType.VersionRequestedError || err.Tag == ErrorType.HelpVerbRequestedError)
                        return; // Nothing to do, nothing to print.

                    Console.WriteLine("Failed to parse command line arguments! Error(s):");
                    firstError = false; // So we don't print this again (even if no additional errors, almost impossible).
                }


                string strError;
                // A missing required option is shown as a short message with the option's name;
                // every other error is shown with its own ToString text.
                if (err is MissingRequiredOptionError requiredOpt)
                    strError = "Missing required option: " + requiredOpt.NameInfo.NameText;
                else
                    strError = err.ToString();

                Console.WriteLine(strError);
            }

            // This line is reached for any array that did not start with a help or version
            // request. An empty array also gets here: it prints nothing but still marks the run as
            // failed.
            SetErrorExitCode();
        }

        // The intended way is to return this value in the Main() function, not in arbitrary threads, for instance.
        internal static int ExitCode => Interlocked.CompareExchange(ref _exitCode, 0, 0);
        /// <summary>
        /// The write is atomic so that background threads can flag a failure too, as
        /// BackgroundEvents does. ExitCode reads the value with CompareExchange(0, 0), which
        /// returns the current value and never changes it.
        /// </summary>
        internal static void SetErrorExitCode()
        {
            Interlocked.Exchange(ref _exitCode, ErrorExitCode);
        }
    }
}
