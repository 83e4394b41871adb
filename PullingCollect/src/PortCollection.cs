/*
 * Keeps one background reader per attached serial port, opening ports that appear and closing
 * ports that vanish, go silent or fail. SearchAndUpdatePorts is called from outside to compare the
 * current port scan with openPorts, then calls Open or Close for the differences. Each
 * SerialPortReader runs its own thread that stamps incoming bytes, hands them to the writer, the
 * recorder and its LockFreeByteQueue, and raises the data-available flag. Whenever a reader thread
 * ends, OnReaderClosed records the close time in the shared KnownSerialPort, so Open waits
 * ReopenDelay before trying that port again. ClosePortsBlockedForTooLong is a second check, for
 * readers whose read never returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Zennorio.Utils;
using Zennorio.Log;
using static PullingCollect.ComReaderModule;

namespace PullingCollect;

class PortCollection
{
    private const ThreadPriority SerialPortThreadPriority = ThreadPriority.AboveNormal;
    private static readonly TimeSpan NoDataTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ReopenDelay = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Class-wide tuning values; ReopenDelay is measured from the last open, failed open or close
    /// recorded in KnownSerialPort.
    /// </summary>
    internal static readonly TimeSpan UnknownDataClearInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Built once from arguments such as "--skipPortCOM3", which yields "COM3"; the prefix is
    /// matched ignoring case, and a bare "--skipPort" is dropped by HasCmdLinePrefix.
    /// </summary>
    private static readonly string[] PortNamesToSkip = Environment.GetCommandLineArgs()
        .Where(arg => HasCmdLinePrefix(arg, "--skipPort"))
        .Select(arg => arg.Substring("--skipPort".Length))
        .ToArray();

    internal const string DropPortCmdLineOptionPrefix = "--dropPort";
    /// <summary>
    /// Names queued here are removed from the next port scan only; the queue is emptied by that
    /// scan, so a later scan can open the port again.
    /// </summary>
    internal static readonly ConcurrentQueue<string> DropComPortNamesQueue = new ConcurrentQueue<string>();

    /// <summary>
    /// Runs on first use of the class and logs each skipped port name once.
    /// </summary>
    static PortCollection()
    {
        PortNamesToSkip
            .ToList()
            .ForEach(skippedPortName => MainForm.AddLog($"{PaddedPortName(skippedPortName)}: will not be opened"));
    }

    /// <summary>
    /// True only when the argument starts with the prefix (ignoring case) and has at least one more
    /// character; a null argument gives false.
    /// </summary>
    internal static bool HasCmdLinePrefix(string cmdLineArg, string prefix)
    {
        if (cmdLineArg?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)
        {
            return cmdLineArg.Length > (prefix?.Length ?? 0);
        }
        return false;
    }

    /// <summary>
    /// knownPorts keeps per-port state for the life of this collection, even after a port closes;
    /// openPorts holds only ports with a live reader.
    /// </summary>
    private readonly ConcurrentDictionary<SerialPortInfo, KnownSerialPort> knownPorts = new ConcurrentDictionary<SerialPortInfo, KnownSerialPort>();
    private readonly ConcurrentDictionary<SerialPortInfo, SerialPortReader> openPorts = new ConcurrentDictionary<SerialPortInfo, SerialPortReader>();

    /// <summary>
    /// Kept ports are those named COM… or /dev/… that are not outgoing Bluetooth ports and not in
    /// the skip list; port identity comes from SerialPortInfo equality.
    /// </summary>
    internal void SearchAndUpdatePorts()
    {
        var existingPorts = FindSerialPorts(out var bluetoothPorts)
            .Where(info => (info.PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || info.PortName.StartsWith("/dev/", StringComparison.Ordinal))
                && info.IsBluetoothOutgoing == false
                && !SkipPortName(info.PortName))
            .ToArray();

        if (!DropComPortNamesQueue.IsEmpty)
        {
            while (DropComPortNamesQueue.TryDequeue(out var portName))
            {
                existingPorts = existingPorts
                    .Where(info => !string.Equals(info.PortName, portName, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }
        }

        // Finds the Bluetooth entry with the same name, ignoring case, or null when there is none
        // or the Bluetooth list could not be read.
        static BluetoothSerialPortInfo? BluetoothPortForCom(BluetoothSerialPortInfo[]? bluetoothPorts, string portName)
        {
            return bluetoothPorts?.FirstOrDefault(btinfo => string.Equals(btinfo.PortName, portName, StringComparison.OrdinalIgnoreCase));
        }

        // Ports in the scan but not open are opened, and open ports missing from the scan are
        // closed; ports present in both are left alone.
        var openedInfos = openPorts.Keys;
        var closedInfos = openedInfos.Except(existingPorts).ToList();
        var newInfos = existingPorts.Except(openedInfos).ToList();

        newInfos.ForEach(info => Open(info, BluetoothPortForCom(bluetoothPorts, info.PortName)));
        closedInfos.ForEach(info => Close(info));
    }

    /// <summary>
    /// If the Bluetooth lookup or the merge throws, the standard list is returned on its own; if
    /// the standard lookup throws, the result is empty.
    /// </summary>
    private static SerialPortInfo[] FindSerialPorts(out BluetoothSerialPortInfo[]? bluetoothSerialPorts)
    {
        SerialPortInfo[]? standardSerialPorts = null;
        bluetoothSerialPorts = null;
        try
        {
            standardSerialPorts = SerialPortInfo.FindQuick();
            bluetoothSerialPorts = BluetoothSerialPortInfo.FindPorts();

            return SerialPortInfo.Merge(standardSerialPorts, bluetoothSerialPorts);
        }
        catch
        {
            return standardSerialPorts ?? Array.Empty<SerialPortInfo>();
        }
    }

    /// <summary>
    /// Steps run in order: skip if already open, skip inside the reopen delay, create, open, send
    /// the start-up commands, then start the reader thread.
    /// </summary>
    private void Open(SerialPortInfo info, BluetoothSerialPortInfo? bluetoothInfo)
    {
        var knownPort = AddOrGetKnownSerialPort(info);
        SerialPort? port = null;
        try
        {
            if (openPorts.ContainsKey(info))
            {
                return;
            }

            if (!knownPort.CanReopen)
            {
                return;
            }

            port = knownPort.CreateSerialPort();
            MainForm.AddLog($"{PaddedPortName(port)}: opening");
            port.Open();
            // Records the open time, so a close soon after still leaves ReopenDelay counted from
            // this open.
            knownPort.HandleSuccessfulPortOpen(port);
            knownPort.LatestBluetoothSerialPortInfo = bluetoothInfo;
            var reader = SerialPortReader.StartNew(this, knownPort, port);
            // If another call added a reader for the same port first, this one is closed and the
            // existing reader is kept.
            if (!openPorts.TryAdd(info, reader))
            {
                reader.Close();
            }
        }
        catch (Exception ex)
        {
            // Recording the failure time makes the next scans wait ReopenDelay before trying this
            // port again.
            knownPort.SetLastOpenOrCloseTime();
            MainForm.AddLog($"{PaddedPortName(info)}: open failed: {ex.Message}", ex);
            try
            {
                port?.Dispose();
            }
            catch (Exception disposeEx)
            {
                FLog.Warn($"SerialPort cleanup failed!", disposeEx);
            }
        }
    }

    /// <summary>
    /// Per-port state shared by Open, the reader thread and OnReaderClosed; times are kept as UTC
    /// ticks in long fields read and written with Interlocked.
    /// </summary>
    internal class KnownSerialPort
    {
        internal KnownSerialPort(in SerialPortInfo info)
        {
            Info = info;
        }

        /// <summary>
        /// Zero ticks reads as DateTime.MinValue, so CanReopen is true on a port's first open.
        /// </summary>
        private long _lastOpenOrCloseTime = 0;

        internal SerialPortInfo Info { get; }

        internal DateTime LastOpenOrCloseTime => Get(ref _lastOpenOrCloseTime);

        internal void SetLastOpenOrCloseTime()
        {
            Set(ref _lastOpenOrCloseTime, DateTime.UtcNow);
        }

        private long _lastDataReceivedTimeTicks = 0;

        /// <summary>
        /// Set after a reader closes; now minus this value is negative, so
        /// ClosePortsBlockedForTooLong never selects it.
        /// </summary>
        internal static readonly DateTime InvalidLastDataReceivedTime = new DateTime(DateTime.MaxValue.Ticks, DateTimeKind.Utc);
        internal DateTime LastDataReceivedTime
        {
            get => Get(ref _lastDataReceivedTimeTicks);
            set => Set(ref _lastDataReceivedTimeTicks, value);
        }

        private static DateTime Get(ref long ticksField)
        {
            // CompareExchange with equal values reads the 64-bit field atomically, also on 32-bit
            // platforms.
            return new DateTime(Interlocked.CompareExchange(ref ticksField, 0, 0), DateTimeKind.Utc);
        }

        /// <summary>
        /// Unspecified times are refused because they cannot be turned into UTC; local times are
        /// converted before storing.
        /// </summary>
        private static void Set(ref long ticksField, in DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
            }
            Interlocked.Exchange(ref ticksField, dt.ToUniversalTime().Ticks);
        }

        /// <summary>
        /// Example: last open or close at t gives false up to and including t+10 s and true after
        /// that.
        /// </summary>
        internal bool CanReopen => DateTime.UtcNow - LastOpenOrCloseTime > ReopenDelay;

        /// <summary>
        /// When both checks hold, the 230400 rate wins because it is assigned last.
        /// </summary>
        internal SerialPort CreateSerialPort()
        {
            var sp = new SerialPort(Info.PortName);

            if (IsEsp32H2)
            {
                sp.BaudRate = 57600;
            }
            if (IsLineScale3SerialPort)
            {
                sp.BaudRate = 230400;
            }

            // With the finalizer suppressed, the port is released only by Dispose in Open's catch
            // block or in SerialPortReader.Close.
            GC.SuppressFinalize(sp);
            return sp;
        }

        internal void HandleSuccessfulPortOpen(SerialPort sp)
        {
            SetLastOpenOrCloseTime();
            if (IsLineScale3SerialPort)
            {
                Write(sp, BleReader.LineScale3.Select10HzCommand);
                // Pause between the two commands.
                Thread.Sleep(50);
                Write(sp, BleReader.LineScale3.StartDataStreamCommand);
            }
        }

        internal bool IsLineScale3SerialPort
        {
            get
            {
                return false;
            }
        }

        internal bool IsEsp32H2
        {
            get
            {
                var hardwareIds = Info.HardwareIDs;
                if (hardwareIds is null)
                {
                    return false;
                }
                // Matches when any hardware ID contains the given USB vendor and product string,
                // compared with case.
                return hardwareIds.Any(e => e.Contains(@"USB\VID_303A&PID_1001"));
            }
        }

        private static void Write(SerialPort sp, byte[] array)
        {
            sp.Write(array, 0, array.Length);
        }

        private BluetoothSerialPortInfo? _latestBluetoothSerialPortInfo;

        internal BluetoothSerialPortInfo? LatestBluetoothSerialPortInfo
        {
            get => Interlocked.CompareExchange(ref _latestBluetoothSerialPortInfo, null, null);
            set => Interlocked.Exchange(ref _latestBluetoothSerialPortInfo, value);
        }
    }

    private KnownSerialPort AddOrGetKnownSerialPort(in SerialPortInfo portInfo)
    {
        if (knownPorts.TryGetValue(portInfo, out KnownSerialPort existingKnownPort))
        {
            return existingKnownPort;
        }
        var newKnownPort = new KnownSerialPort(in portInfo);
        if (knownPorts.TryAdd(portInfo, newKnownPort))
        {
            return newKnownPort;
        }
        return knownPorts[portInfo];
    }

    /// <summary>
    /// A byte queue that also records when the first bytes arrived after the last drain.
    /// </summary>
    internal class LockFreeByteQueue
    {
        internal void Append(byte[] buffer, int count, in DateTime utcNow)
        {
            if (count == 0) return;
            // Only the first append after a drain takes the time; later appends keep it until
            // RemoveAllTo runs.
            if (ShouldUpdateTimestamp())
            {
                FirstAppendTime = utcNow;
            }
            for (int i = 0; i < count; i++)
            {
                queue.Enqueue(buffer[i]);
            }
        }

        internal int Count => queue.Count;

        private readonly ConcurrentQueue<byte> queue = new ConcurrentQueue<byte>();

        /// <summary>
        /// Example: appends at t1 and t2, then a drain, give all the bytes and t1. With no append
        /// since the previous drain, the earlier time is returned again.
        /// </summary>
        internal void RemoveAllTo(List<byte> list, out DateTime firstAppendTime)
        {
            while (queue.TryDequeue(out var b))
            {
                list.Add(b);
            }
            firstAppendTime = FirstAppendTime;
            UpdateTimestampOnNextAppend();
        }

        /// <summary>
        /// Starts at 1 so the very first append sets the timestamp.
        /// </summary>
        private int _shouldUpdateTimestamp = 1;

        private bool ShouldUpdateTimestamp() => Interlocked.Exchange(ref _shouldUpdateTimestamp, 0) != 0;
        private void UpdateTimestampOnNextAppend() => Interlocked.Exchange(ref _shouldUpdateTimestamp, 1);

        private long _firstAppendTimeTicks;

        private DateTime FirstAppendTime
        {
            get => new DateTime(Interlocked.CompareExchange(ref _firstAppendTimeTicks, 0, 0), DateTimeKind.Utc);
            set => Interlocked.Exchange(ref _firstAppendTimeTicks, value.ToUniversalTime().Ticks);
        }
    }

    /// <summary>
    /// Owns one open SerialPort and the thread that reads it; the thread starts in the constructor
    /// and reports back through OnReaderClosed when it ends.
    /// </summary>
    internal class SerialPortReader
    {
        private readonly PortCollection parent;
        private readonly KnownSerialPort knownPort;
        private readonly SerialPort serialPort;

        internal LockFreeByteQueue Queue { get; } = new LockFreeByteQueue();

        private readonly CancellationTokenSource cts;
        private readonly Thread backgroundThread;

        private SerialPortReader(PortCollection parent, KnownSerialPort knownSerialPort, SerialPort port)
        {
            this.parent = parent ?? throw new ArgumentNullException(nameof(parent));
            this.knownPort = knownSerialPort ?? throw new ArgumentNullException(nameof(knownSerialPort));
            this.serialPort = port ?? throw new ArgumentNullException(nameof(port));
            cts = new CancellationTokenSource();
            backgroundThread = new Thread(() => ThreadWork(cts.Token))
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            backgroundThread.Start();
        }

        internal static SerialPortReader StartNew(PortCollection parent, KnownSerialPort knownPort, SerialPort openPort)
        {
            return new SerialPortReader(parent, knownPort, openPort);
        }

        internal KnownSerialPort KnownPort => knownPort;
        internal SerialPortInfo Info => knownPort.Info;

        /// <summary>
        /// Each chunk's time is the UTC start time plus stopwatch elapsed time, so stamps keep
        /// rising even if the system clock is changed during the run.
        /// </summary>
        private void ThreadWork(CancellationToken cancellationToken)
        {
            try
            {
                byte[] buffer = new byte[4096];
                var globalTimestampUtc = DateTime.UtcNow;
                var elapsedStopwatch = Stopwatch.StartNew();
                // Seeding the last-data time with the start time gives a fresh port the full
                // NoDataTimeout before it counts as silent.
                knownPort.LastDataReceivedTime = globalTimestampUtc;
                while (!cancellationToken.IsCancellationRequested)
                {
                    var readBytes = ReadBytes(buffer, in cancellationToken);
                    var totalMessageTimestampUtc = globalTimestampUtc + elapsedStopwatch.Elapsed;
                    // -1 from ReadBytes means the read failed or the reader was cancelled; the
                    // loop ends without logging again.
                    if (readBytes == -1)
                    {
                        break;
                    }

                    if (readBytes == 0)
                    {
                        // Example: last good read at t and an empty read at t+16 s gives 16 s,
                        // more than 15 s, so the port is closed.
                        var noDataSinceLastGoodRead = totalMessageTimestampUtc - knownPort.LastDataReceivedTime;
                        if (noDataSinceLastGoodRead > NoDataTimeout)
                        {
                            Close();
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    knownPort.LastDataReceivedTime = totalMessageTimestampUtc;
                    // The same buffer is passed to the file writer, the recorder and the queue
                    // before the next read overwrites it.
                    SerialMultiWriter.BeginWrite(System.IO.Path.GetFileName(serialPort.PortName), buffer, 0, readBytes, totalMessageTimestampUtc);
                    CollectorModule.Instance?.AppendCopyToDB_IfRecording(serialPort.PortName, totalMessageTimestampUtc, buffer, 0, readBytes);
                    Queue.Append(buffer, readBytes, in totalMessageTimestampUtc);
                    ComReaderModule.SetDataAvailableFlag();
                }
            }
            catch (Exception ex)
            {
                // Exceptions after cancellation come from Close disposing the port, so they are
                // not logged.
                if (!cancellationToken.IsCancellationRequested)
                {
                    MainForm.AddLog($"{PaddedPortName(serialPort)}: unhandled exception: {ex.Message}", ex);
                    try
                    {
                        Close();
                    }
                    catch (Exception closeEx)
                    {
                        MainForm.AddLog($"{PaddedPortName(serialPort)}: close failed: {closeEx.Message}", closeEx);
                    }
                }
            }
            // Reached on every way out of the loop, so the close time is always recorded and the
            // port can be found again by later scans.
            parent.OnReaderClosed(this);
        }

        /// <summary>
        /// Returns the byte count, or -1 after an exception; a failed read closes the port here
        /// unless the reader was already cancelled.
        /// </summary>
        private int ReadBytes(byte[] buffer, in CancellationToken cancellationToken)
        {
            try
            {
                return serialPort.Read(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return -1;
                }
                MainForm.AddLog($"{PaddedPortName(serialPort)}: read failed: {ex.Message}", ex);
                try
                {
                    Close();
                }
                catch (Exception closeEx)
                {
                    MainForm.AddLog($"{PaddedPortName(serialPort)}: close failed: {closeEx.Message}", closeEx);
                }
                return -1;
            }
        }

        /// <summary>
        /// Cancels before disposing, so the exception the blocked read then throws is seen as
        /// cancellation; a second call does nothing.
        /// </summary>
        internal void Close()
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }
            cts.Cancel();
            MainForm.AddLog($"{PaddedPortName(serialPort)}: closing");
            serialPort.Dispose();
        }

        /// <summary>
        /// Means the reader thread has ended, which can lag behind Close until the pending read
        /// returns.
        /// </summary>
        internal bool IsClosed => !backgroundThread.IsAlive;
    }

    /// <summary>
    /// Removing from openPorts first lets the next scan treat the port as new, while
    /// OnReaderClosed's later close time still holds it back for ReopenDelay.
    /// </summary>
    private void Close(SerialPortInfo info)
    {
        try
        {
            if (!openPorts.TryRemove(info, out var reader))
            {
                return;
            }
            reader.Close();
        }
        catch (Exception ex)
        {
            MainForm.AddLog($"{PaddedPortName(info)}: close failed: {ex.Message}", ex);
        }
    }

    private void OnReaderClosed(SerialPortReader reader)
    {
        try
        {
            var info = reader.Info;
            // Gets or creates the entry, so this works even if the entry was never added.
            var knownPort = AddOrGetKnownSerialPort(info);
            knownPort.SetLastOpenOrCloseTime();
            knownPort.LastDataReceivedTime = KnownSerialPort.InvalidLastDataReceivedTime;
            // This may find nothing, because Close(info) already removed the entry. Only the entry
            // holding this reader is removed. The result is ignored.
            ((ICollection<KeyValuePair<SerialPortInfo, SerialPortReader>>)openPorts).Remove(new KeyValuePair<SerialPortInfo, SerialPortReader>(knownPort.Info, reader));
            // Queued so that ClosedSerialPorts consumers learn which port closed.
            ClosedSerialPorts.Enqueue(knownPort.Info);
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to clean up after serial port close!", ex);
        }
    }

    /// <summary>
    /// Catches readers stuck inside a blocking read, where ThreadWork cannot run its own silence
    /// check. Example: last data at t and now t+15 s gives exactly NoDataTimeout, which counts here
    /// because the test is &gt;=.
    /// </summary>
    internal void ClosePortsBlockedForTooLong()
    {
        var utcNow = DateTime.UtcNow;

        var readers = openPorts.Values;
        var blockedPorts = readers
            .Where(reader => !reader.IsClosed
                && (utcNow - reader.KnownPort.LastDataReceivedTime) >= NoDataTimeout)
            .ToList();
        // Close disposes the port, which makes the blocked read throw and lets the thread end.
        blockedPorts.ForEach(reader => Close(reader.Info));
    }

    internal ICollection<SerialPortReader> GetActivePorts()
    {
        // ConcurrentDictionary.Values returns a snapshot, so readers added or removed later do not
        // appear in it.
        return openPorts.Values;
    }

    private static bool SkipPortName(string portName)
    {
        return PortNamesToSkip.Any(name => string.Equals(name, portName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Pads to five characters for aligned logs: "COM3" becomes "COM3 ", longer names stay as they
    /// are, and null becomes five spaces.
    /// </summary>
    private static string PaddedPortName(string? portName)
    {
        return (portName ?? string.Empty).PadRight(5, ' ');
    }

    private static string PaddedPortName(SerialPort? serialPort)
    {
        return PaddedPortName(serialPort?.PortName);
    }

    private static string PaddedPortName(in SerialPortInfo serialPort)
    {
        return PaddedPortName(serialPort.PortName);
    }

    internal static string PaddedPortName(KnownSerialPort? knownPort)
    {
        return PaddedPortName(knownPort?.Info.PortName);
    }
}
