/*
 * Shared plumbing for the program's entry class: console output helpers, Ctrl+C handling and
 * access to the exit code kept in CommandLineOptions. Verbose output depends on baseOptions, which
 * must be assigned before any STDOUT call. Any STDERR write also marks the run as failed. A Ctrl+C
 * press is turned into a call of the single handler registered with OnCtrlC.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    public class ProgramBase
    {
        /// <summary>
        /// Writes only when the parsed options ask for verbose output.
        /// </summary>
        protected static class STDOUT
        {
            public static void VerboseWrite(string str)
            {
                if (baseOptions.Verbose)
                    Console.Write(str);
            }

            public static void VerboseWriteLine(string str)
            {
                if (baseOptions.Verbose)
                    Console.WriteLine(str);
            }

            public static void VerboseWriteLine()
            {
                if (baseOptions.Verbose)
                    Console.WriteLine();
            }
        }

        /// <summary>
        /// Every write here sets the error exit code first, so printing to standard error alone
        /// makes the process fail.
        /// </summary>
        protected static class STDERR
        {
            public static void Write(string str)
            {
                SetErrorExitCode();
                Console.Error.Write(str);
            }

            public static void WriteLine(string str)
            {
                SetErrorExitCode();
                Console.Error.WriteLine(str);
            }

            public static void WriteLine()
            {
                SetErrorExitCode();
                Console.Error.WriteLine();
            }

            private static bool            isFirstException      = true;
            private static readonly string exceptionSeparator    = new('*', 10);

            /// <summary>
            /// Separates consecutive exceptions with a line of ten asterisks; the first exception
            /// gets no separator.
            /// </summary>
            public static void Append(Exception ex)
            {
                SetErrorExitCode();
                if (!isFirstException)
                    WriteLine(exceptionSeparator);
                isFirstException = false;
                WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Hooks the console cancel event once, before the class is first used.
        /// </summary>
        static ProgramBase()
        {
            RegisterForCtrlC();
        }

        /// <summary>
        /// Pauses for a key press when a debugger is attached and the run was verbose or failed.
        /// Pending keys are drained first, so only a fresh press ends the wait.
        /// </summary>
        protected static void DebuggerWaitForKeyPress()
        {
            var willDebuggerWait = baseOptions.Verbose || ExitCode == CommandLineOptions.ErrorExitCode;
            if (willDebuggerWait && Debugger.IsAttached)
            {
                while (Console.KeyAvailable)
                    Console.ReadKey(intercept: true);
                Console.ReadKey(intercept: true);
            }
        }

        protected static CommandLineOptions.Base baseOptions;

        private static int _isAfterCtrlC;

        protected static bool IsAfterCtrlC => Interlocked.CompareExchange(ref _isAfterCtrlC, 0, 0) != 0;

        private static Action? ctrlcHandler = null;

        /// <summary>
        /// Replaces any earlier handler; only one is kept.
        /// </summary>
        protected static void OnCtrlC(Action action) => ctrlcHandler = action;

        protected static void SimulateCtrlC()
        {
            try
            {
                ctrlcHandler?.Invoke();
            }
            catch (Exception ex)
            {
                STDERR.Append(ex);
            }
            finally
            {
                // Set in finally, so IsAfterCtrlC turns true even when the handler throws.
                Interlocked.Exchange(ref _isAfterCtrlC, 1);
            }
        }

        private static void RegisterForCtrlC()
        {
            Console.CancelKeyPress += Console_CancelKeyPress;
        }

        private static void Console_CancelKeyPress(object? sender, ConsoleCancelEventArgs e)
        {
            // Cancelling keeps the process from being terminated and leaves shutdown to the
            // registered handler.
            e.Cancel = true;
            ProgramBase.SimulateCtrlC();
        }

        protected static int ExitCode => CommandLineOptions.ExitCode;

        protected static void SetErrorExitCode() => CommandLineOptions.SetErrorExitCode();
    }
}
