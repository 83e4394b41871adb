/*
 * Searches for Bluetooth Classic devices whose names start with "SerialADT" and are not yet
 * paired, pairs the first match, finds the outgoing COM port Windows creates for it and reports
 * progress through StatusChanged on the main form's thread. Start replaces any running search,
 * subscribes to its status changes and arms a one-minute timer that calls Stop. When the search
 * stops, ClassicDeviceSearch_StatusChanged either reports ReadyToSearch or hands the found device
 * to BeginPair. BeginPair pairs, polls for the port for up to five seconds, then reports Paired
 * with the port name, or ReadyToSearch if there is no port, and disposes the device.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Log;
using Zennorio.Bluetooth.Reflection;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;

namespace PullingCollect
{
    internal static class LM048Pairing
    {
        internal enum StatusOption
        {
            ReadyToSearch,
            Searching,
            Pairing,
            Paired
        }

        /// <summary>
        /// Raised on the main form's thread with the new status; the string holds the COM port name
        /// only for Paired and is null otherwise.
        /// </summary>
        internal static event Action<StatusOption, string> StatusChanged;


        /// <summary>
        /// Holds the running search or null; it is read and swapped only through Interlocked so
        /// that Start, Stop and the status callback see one consistent instance.
        /// </summary>
        private static ISimpleBtClassicSearch classicDeviceSearch;

        internal static bool IsSupported => BleReader.IsBleSupported;



        /// <summary>
        /// Wires the timer's expiry to Stop once, so every Restart only has to re-arm the minute.
        /// </summary>
        static LM048Pairing()
        {
            //- toto nastaví akci pro timeout na 1 minutu a nemuseli jsme explicitně 1 minutu pokaždé specifikovat 
            OneMinuteTimeout.Timeout = () => { Stop(); };
        }

        internal static void Start()
        {
            // Stopping first disposes any previous search and timer, so at most one search is
            // subscribed at a time.
            Stop();

            ISimpleBtClassicSearch newItem = RuntimeAssemblyLoader.CreateSimpleBtClassicSearch();
            
            Interlocked.Exchange(ref classicDeviceSearch, newItem);

            ISimpleBtClassicSearch search = newItem;
            // Subscribing before search.Start means the first status change from the new search is
            // not missed.
            search.SearchStatusChanged += ClassicDeviceSearch_StatusChanged;

            OneMinuteTimeout.Restart();
            // The predicate decides which discovered device ends the search; see
            // HasFoundUnpairedLM048.
            search.Start(HasFoundUnpairedLM048);
        }
        internal static void Stop()
        {
            // The field is cleared before search.Stop runs, so a status change raised while
            // stopping reads null in the handler and reports ReadyToSearch instead of pairing.
            var search = Interlocked.Exchange(ref classicDeviceSearch, null);
            if (search != null)
            {
                OneMinuteTimeout.Abort();

                search.Stop();
                search.SearchStatusChanged -= ClassicDeviceSearch_StatusChanged;
            }
        }

        private static bool HasFoundUnpairedLM048(IBtClassicDevice device)
        {
            // A null device or a null name gives false; leading and trailing spaces are ignored,
            // and case does not matter.
            bool isSerialDevice = device?.DeviceName?.Trim().StartsWith("SerialADT", StringComparison.OrdinalIgnoreCase) ?? false;
            if (isSerialDevice == false)
                return false;

            bool pairedAlready = device.IsPaired;
            if (pairedAlready == true)
                return false;

            return true;
        }

        private static void ClassicDeviceSearch_StatusChanged()
        {
            // CompareExchange with null for both values only reads the field atomically and never
            // changes it.
            var search = Interlocked.CompareExchange(ref classicDeviceSearch, null, null);
            if (search != null && search.IsSearching == true)
            {
                BeginRaiseStatusChangedFromUIThread(StatusOption.Searching);
                return;
            }

            OneMinuteTimeout.Abort();

            // This covers both a stopped search (null) and a search that ended without a match.
            if (search?.DeviceFound == null)
                IndicatePairingFinished(portName: null, deviceFound: null);
            else
                BeginPair(search.DeviceFound);
        }

        private static void BeginPair(IBtClassicDevice device)
        {
            // The whole pairing sequence runs as an async delegate on the main form's thread; each
            // await returns there.
            WinFormsUtils.TryBeginInvokeIfRequired(MainForm.form, async () =>
            {
                try
                {
                    BeginRaiseStatusChangedFromUIThread(StatusOption.Pairing);
                    await device.InitializeAsync();
                    // Any failure in initializing, pairing or finding the port lands in the catch
                    // block, which reports ReadyToSearch and still disposes the device.
                    await device.PairAsync_WithPin("1234");


                    string portName = await FindComPortName_LongSearchAsync(device, TimeSpan.FromSeconds(5));

                    IndicatePairingFinished(portName, device);
                }
                catch (Exception ex)
                {
                    FLog.Error("Bt. classic pairing failed!", ex);

                    IndicatePairingFinished(null, device);
                }
            });
        }

        private static string FindComPortName_QuickSearch(IBtClassicDevice device)
        {
            var ports = BluetoothSerialPortInfo.FindPorts();
            // Only an outgoing port whose 64-bit Bluetooth address equals the device's address
            // counts; ports with no address are skipped.
            var myPort = ports.FirstOrDefault(p => p.IsOutgoing &&
                                                  (p.BluetoothAddress64 != null) &&
                                                  (p.BluetoothAddress64 == device.BluetoothAddressUInt64));
            return myPort?.PortName;
        }
        /// <summary>
        /// Polls the quick search every 200 ms until it finds a port or the duration has passed.
        /// With 5 seconds this gives roughly 26 checks. A port found on the last check is still
        /// returned, because the lookup runs before the time check.
        /// </summary>
        private static async Task<string> FindComPortName_LongSearchAsync(IBtClassicDevice device, TimeSpan searchDuration)
        {   
            DateTime portSearchStartTime = DateTime.UtcNow;

            while (true)
            {
                var quickSearchResult = FindComPortName_QuickSearch(device);
                if (String.IsNullOrEmpty(quickSearchResult) == false)
                    return quickSearchResult;


                var searchDurationNow = DateTime.UtcNow - portSearchStartTime;
                if (searchDurationNow >= searchDuration)
                {
                    return null;
                }
                else
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(200)); 
                }
            }
        }

        /// <summary>
        /// A null or empty port name means the pairing failed or there was no device, so the UI
        /// goes back to ReadyToSearch.
        /// </summary>
        private static void IndicatePairingFinished(string portName, IBtClassicDevice deviceFound)
        {
            if (!string.IsNullOrEmpty(portName))
                BeginRaiseStatusChangedFromUIThread(StatusOption.Paired, portName);
            else
                BeginRaiseStatusChangedFromUIThread(StatusOption.ReadyToSearch);

            try
            {
                deviceFound?.Dispose();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to dispose Bt. classic device found!", ex);
            }
        }


        /// <summary>
        /// Marshals the event onto the main form's thread. An exception thrown by a subscriber goes
        /// to MainForm.HandleException instead of escaping the posted callback.
        /// </summary>
        private static void BeginRaiseStatusChangedFromUIThread(StatusOption option, string portName = null)
        {
            WinFormsUtils.TryBeginInvokeIfRequired(MainForm.form, () =>
            {
                try
                {
                    StatusChanged?.Invoke(option, portName);
                }
                catch (Exception ex)
                {
                    MainForm.HandleException(ex);
                }
            });
        }

        private static class OneMinuteTimeout
        {
            private static System.Threading.CancellationTokenSource cts;

            /// <summary>
            /// The new source is swapped in and the previous one disposed before the callback is
            /// registered, so an earlier minute that is still pending is dropped.
            /// </summary>
            internal static void Restart()
            {
                var newCts = new System.Threading.CancellationTokenSource();
                DisposeCts(newCts);

                System.Threading.CancellationToken newToken = newCts.Token;
                newToken.Register(() =>
                {
                    try
                    {
                        Timeout?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        FLog.Error("Failed to raise 1 minute (Bt. classic device search) timeout!", ex);
                    }
                });
                newCts.CancelAfter(TimeSpan.FromMinutes(1));
            }
            /// <summary>
            /// Disposes the current source without cancelling it, so the Timeout action does not
            /// run for it.
            /// </summary>
            internal static void Abort()
            {
                DisposeCts(null);
            }

            private static void DisposeCts(System.Threading.CancellationTokenSource newCts)
            {
                var oldCts = Interlocked.Exchange(ref cts, newCts);
                oldCts?.Dispose();
            }


            internal static Action Timeout { get; set; }
        }
    }
}
