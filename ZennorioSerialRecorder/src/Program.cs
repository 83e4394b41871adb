using System;
using System.IO;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    /// <summary>
    /// The console start: runs the verb given on the command line until it ends or CTRL+C.
    /// </summary>
    public class Program : ProgramBase
    {
        public static int Main(string[] args)
        {
            CommandLineOptions.Parse(args, out var dumpOptions, out var recordOptions, out var replayOptions, out var errors);
            if (errors != null)
            {
                CommandLineOptions.PrintErrors(errors);
                return ExitCode;
            }
            baseOptions = (CommandLineOptions.Base)dumpOptions ?? (CommandLineOptions.Base)recordOptions ?? replayOptions;
            BackgroundEvents.UnhandledException += STDERR.Append;
            try
            {
                if (dumpOptions != null)
                    Dump(dumpOptions);
                else if (recordOptions != null)
                    Record(recordOptions);
                else
                    Replay(replayOptions);
            }
            catch (Exception ex)
            {
                STDERR.Append(ex);
            }
            DebuggerWaitForKeyPress();
            return ExitCode;
        }

        private static void Dump(CommandLineOptions.Dump options)
        {
            var entries = RecordReader.LoadAllFromFile(options.InputFilePath);
            using var writer = new DumpWriter(new FileStream(options.OutputFilePath, FileMode.Create, FileAccess.Write), autoFlush: false, ownsStream: true);
            foreach (var entry in entries)
                writer.Append(entry);
            STDOUT.VerboseWriteLine($"{entries.Count} entries dumped to {options.OutputFilePath}");
        }

        private static void Record(CommandLineOptions.Record options)
        {
            // The file writer makes the output's folder, so it is given a path that names one.
            var recorder = SerialPortRecorder.StartNew(options.ComPortName, options.BaudRate, Path.GetFullPath(options.OutputFilePath), options.PassthruPortName, dumpDataOnly: false, autoFlush: true);
            OnCtrlC(recorder.Stop);
            STDOUT.VerboseWriteLine($"Recording {options.ComPortName} to {options.OutputFilePath}, press CTRL+C to stop.");
            while (!recorder.IsFinished)
                Thread.Sleep(50);
        }

        private static void Replay(CommandLineOptions.Replay options)
        {
            BackgroundEvents.ReplayProgressPercentageUpdate += (percentage) => STDOUT.VerboseWriteLine($"{percentage}%");
            var replayer = SerialPortReplayer.FromFile(options.InputFilePath, SerialPortWriter.Open(options.ComPortName, options.BaudRate), raiseProgress: options.Verbose, repeat: options.Repeat);
            OnCtrlC(replayer.Stop);
            while (!replayer.IsFinished)
                Thread.Sleep(50);
        }
    }
}
