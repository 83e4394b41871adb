/*
 * Shared base for the console program. The static constructor hooks Ctrl+C before any member of
 * the class is used. STDOUT prints only in verbose mode, and every STDERR write also marks the
 * process as failed. A Ctrl+C press does not end the process; it runs the one registered handler
 * and then sets IsAfterCtrlC.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    public class ProgramBase
    {
        /// <summary>
        /// Stays null until derived code assigns it. STDOUT and DebuggerWaitForKeyPress read its
        /// Verbose directly, so it must be set before either is used.
        /// </summary>
        protected static CommandLineOptions.Base baseOptions = null;

        static ProgramBase()
        {
            RegisterForCtrlC();
        }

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

        protected static class STDERR
        {
            private static bool isFirstException = true;
            private static readonly string exceptionSeparator = new string('*', 10);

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

            /// <summary>
            /// Exceptions are separated by a line of ten asterisks that never comes before the
            /// first one. For example, the second exception prints ********** and then its text.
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

        protected static void DebuggerWaitForKeyPress()
        {
            // The program pauses only under a debugger, and only when output is verbose or the run
            // has failed. It drains buffered keys first and then waits for one new key.
            bool wouldRequireUserConfirmation = baseOptions.Verbose || ExitCode == CommandLineOptions.ErrorExitCode;
            if (wouldRequireUserConfirmation && Debugger.IsAttached)
            {
                // Clear anything that perhaps was left over from manual key presses (if the user ever used CTRL+C).
                while (Console.KeyAvailable)
                    Console.ReadKey(true);

                Console.ReadKey(true);
            }
        }



        private static int _isAfterCtrlC = 0;

        // Caution, default = false under program start.
        protected static bool IsAfterCtrlC
            => Interlocked.CompareExchange(ref _isAfterCtrlC, 0, 0) != 0;

        private static Action ctrlcHandler = null;

        /// <summary>
        /// Only one handler is kept, so a later call replaces the earlier one.
        /// </summary>
        protected static void OnCtrlC(Action action)
        {
            ctrlcHandler = action;
        }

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
                // This runs in finally, so the flag is set even when the handler throws. It is
                // also set when code calls SimulateCtrlC directly without any key press.
                Interlocked.Exchange(ref _isAfterCtrlC, 1);
            }
        }

        private static void RegisterForCtrlC()
        {
            Console.CancelKeyPress += Console_CancelKeyPress;
        }

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // e.Cancel = true: So CTRL+C doesn't terminate immediately (it shouldn't).
            e.Cancel = true;
            SimulateCtrlC();
        }


        protected static int ExitCode => CommandLineOptions.ExitCode;
        protected static void SetErrorExitCode()
        {
            CommandLineOptions.SetErrorExitCode();
        }
    }
}
