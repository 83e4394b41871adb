/*
 * Finds an unpaired Bluetooth classic device whose name starts with a fixed prefix, pairs it and
 * reports the outgoing COM port it gets. Start creates a search, subscribes to its status event
 * and arms a one-minute timer that calls Stop. Each status change either reports Searching or,
 * once the search ends, passes the found device to BeginPair or reports ReadyToSearch. Pairing,
 * port polling and StatusChanged raises go through the main form's UI thread, and the found device
 * is disposed when pairing ends, whether it succeeds or fails.
 */
namespace PullingCollect
{
	#nullable enable

	using System;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Zennorio.Utils;
	using Zennorio.WinForms.Utils;
	using Zennorio.Log;
	using Zennorio.Bluetooth.Reflection;

	//============

	internal static class LM048Pairing
	{
		//----------------

		private static ISimpleBtClassicSearch? classicDeviceSearch;

		//----------------

		internal static bool IsSupported => BleReader.IsBleSupported;

		//================

		static LM048Pairing() => OneMinuteTimeout.Timeout = () =>
		{
			// Runs when the one-minute timer elapses, so a search still running by then is
			// stopped.
			Stop();
		};

		//==============

		internal enum StatusOption
		{
			ReadyToSearch,
			Searching,
			Pairing,
			Paired
		};

		/// <summary>
		/// portName is non-null only with Paired; handlers are invoked through the UI thread.
		/// </summary>
		internal static event Action<StatusOption, string? /*portName*/>? StatusChanged;

		//==============

		internal static void Start()
		{
			Stop();

			var search = RuntimeAssemblyLoader.CreateSimpleBtClassicSearch();
			Interlocked.Exchange(ref classicDeviceSearch, search);
			// Subscribed before Start so that no status change of the new search is missed.
			search.SearchStatusChanged += ClassicDeviceSearch_StatusChanged;

			OneMinuteTimeout.Restart();

			search.Start(HasFoundUnpairedLM048);
		}

		internal static void Stop()
		{
			// Only the caller that swaps out a non-null search tears it down, so a second Stop, or
			// one racing the timeout, does nothing.
			if (Interlocked.Exchange(ref classicDeviceSearch, null) is { } searcher) {
				OneMinuteTimeout.Abort();

				searcher.Stop();
				searcher.SearchStatusChanged -= ClassicDeviceSearch_StatusChanged;
			}
		}

		//===============

		private static bool HasFoundUnpairedLM048(IBtClassicDevice? device) => (device?.DeviceName?.Trim() is { } deviceName) &&
		                                                                       deviceName.StartsWith("SerialADT", StringComparison.OrdinalIgnoreCase)
		                                                                       && (!device.IsPaired);

		//=============

		private static void ClassicDeviceSearch_StatusChanged()
		{
			// Atomic read. Null here means Stop already cleared the search, which then falls
			// through to report ReadyToSearch.
			var searcher = Interlocked.CompareExchange(ref classicDeviceSearch, null, null);
			if (searcher is { } &&
			    searcher.IsSearching) {
				BeginRaiseStatusChangedFromUIThread(StatusOption.Searching);
				return;
			}

			OneMinuteTimeout.Abort();

			if (searcher?.DeviceFound is not { } device) {
				IndicatePairingFinished();
				return;
			}

			BeginPair(device);
		}

		//================

		private static void BeginPair(IBtClassicDevice device) => MainForm.form.TryBeginInvokeIfRequired(async () =>
		{
			try {
				BeginRaiseStatusChangedFromUIThread(StatusOption.Pairing);

				await device.InitializeAsync();

				// Any failure in these steps lands in the catch, which reports ReadyToSearch and
				// still disposes the device.
				await device.PairAsync_WithPin("1234");

				// Polls up to five seconds for the port; a null result is reported as
				// ReadyToSearch.
				var portName = await FindComPortName_LongSearchAsync(device, searchDuration: TimeSpan.FromSeconds(5));
				IndicatePairingFinished(portName, device);
			}
			catch (Exception ex) {
				FLog.Error("Bt. classic pairing failed!", ex);

				IndicatePairingFinished(null, device);
			}
		});

		/// <summary>
		/// Returns the first outgoing port whose 64-bit Bluetooth address equals the device's.
		/// Ports without an address are skipped, and null means no match.
		/// </summary>
		private static string? FindComPortName_QuickSearch(IBtClassicDevice device) => BluetoothSerialPortInfo.FindPorts()
																								.FirstOrDefault(p => p.IsOutgoing &&
																								                     (p.BluetoothAddress64 is { } btAddress64) &&
																								                     btAddress64 == device.BluetoothAddressUInt64)?.PortName;

		private static async Task<string?> FindComPortName_LongSearchAsync(IBtClassicDevice device, TimeSpan searchDuration)
		{
			var portSearchStartTime = DateTime.UtcNow;

			// Looks up the port before testing the deadline, so even a zero duration gets one
			// lookup. With 5 seconds and 200 ms pauses, that comes to roughly 25 lookups.
			while (true) {
				{
					var portName = FindComPortName_QuickSearch(device);
					if (!string.IsNullOrEmpty(portName)) {
						return portName;
					}
				}

				{
					var ellapsed = DateTime.UtcNow - portSearchStartTime;
					if (ellapsed >= searchDuration) {
						break;
					}
				}

				await Task.Delay(TimeSpan.FromMilliseconds(200));
			}

			return null;
		}

		private static void IndicatePairingFinished(string? portName = null, IBtClassicDevice? deviceFound = null)
		{
			if (!string.IsNullOrEmpty(portName)) {
				BeginRaiseStatusChangedFromUIThread(StatusOption.Paired, portName);
			}
			else {
				BeginRaiseStatusChangedFromUIThread(StatusOption.ReadyToSearch);
			}

			// Disposal errors are only logged, so they don't affect the status report already
			// queued.
			try {
				deviceFound?.Dispose();
			}
			catch (Exception ex) {
				FLog.Error("Failed to dispose Bt. classic device found!", ex);
			}
		}

		//```````````````````````````

		private static void BeginRaiseStatusChangedFromUIThread(StatusOption option, string? portName = null) => MainForm.form.TryBeginInvokeIfRequired(() =>
		{
			try {
				StatusChanged?.Invoke(option, portName);
			}
			catch (Exception ex) {
				MainForm.HandleException(ex);
			}
		});

		//```````````````````````````

		private static class OneMinuteTimeout
		{
			private static CancellationTokenSource? cts;

			internal static Action? Timeout { get; set; }

			internal static void Restart()
			{
				var newCts = new CancellationTokenSource();
				// The new source is swapped in before it is armed. Disposing the previous source
				// stops its pending timer, so only the latest minute can call Timeout.
				DisposeCts(newCts);

				newCts.Token.Register(() =>
				{
					try {
						Timeout?.Invoke();
					}
					catch (Exception ex) {
						FLog.Error("Failed to raise 1 minute (Bt. classic device search) timeout!", ex);
					}
				});

				newCts.CancelAfter(TimeSpan.FromMinutes(1));
			}

			internal static void Abort() => DisposeCts(null);

			private static void DisposeCts(CancellationTokenSource? newCts) => Interlocked.Exchange(ref cts, newCts)?.Dispose();
		}
	}
}
