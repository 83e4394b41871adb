// Stand-in for the platform's Bluetooth classic device search and pairing (see BluetoothPlatform.cs
// for the declared devices). A search looks through the declared classic devices for up to
// SearchDuration and ends at the first one the filter accepts. Pairing with the device's PIN
// registers its serial port where the Windows stack lists Bluetooth serial ports (the registry key
// BTHENUM, read by Zennorio.Utils.BluetoothSerialPortInfo); a device with such an entry is paired.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth.Platform
{
	internal sealed class SimpleBtClassicSearch : ISimpleBtClassicSearch
	{
		private static readonly TimeSpan SearchDuration = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan SearchInterval = TimeSpan.FromMilliseconds(500);

		private readonly object syncLock = new object();
		private CancellationTokenSource cts;
		private volatile bool isSearching;
		private volatile IBtClassicDevice deviceFound;

		public event Action SearchStatusChanged;

		public bool IsSearching => isSearching;

		public IBtClassicDevice DeviceFound => deviceFound;

		public void Start(Func<IBtClassicDevice, bool> filter)
		{
			CancellationTokenSource newCts;
			lock (syncLock)
			{
				if (isSearching)
					return;
				newCts = cts = new CancellationTokenSource();
				deviceFound = null;
				isSearching = true;
			}
			SearchStatusChanged?.Invoke();
			new Thread(() => Search(filter, newCts)) { IsBackground = true, Name = "Bt. classic search" }.Start();
		}

		public void Stop() => EndSearch(Interlocked.Exchange(ref cts, null));

		private void Search(Func<IBtClassicDevice, bool> filter, CancellationTokenSource searchCts)
		{
			var endTime = DateTime.UtcNow + SearchDuration;
			while (!searchCts.IsCancellationRequested && DateTime.UtcNow < endTime)
			{
				var device = BluetoothPlatform.ReadDeclaredDevices("classic")
					.Select(fields => new BtClassicDevice(fields))
					.FirstOrDefault(d => filter == null || filter(d));
				if (device != null)
				{
					deviceFound = device;
					break;
				}
				searchCts.Token.WaitHandle.WaitOne(SearchInterval);
			}
			if (Interlocked.CompareExchange(ref cts, null, searchCts) == searchCts)
				EndSearch(searchCts);
		}

		private void EndSearch(CancellationTokenSource searchCts)
		{
			if (searchCts == null)
				return;
			searchCts.Cancel();
			isSearching = false;
			SearchStatusChanged?.Invoke();
		}
	}

	internal sealed class BtClassicDevice : IBtClassicDevice
	{
		// The serial port profile's service and the key layout of the Windows stack's outgoing port:
		// ...\BTHENUM\{SPP}_LOCALMFG&0002\<instance>&<address>_C00000000\Device Parameters\PortName.
		private const string BthEnumKeyPath = @"SYSTEM\CurrentControlSet\Enum\BTHENUM\{00001101-0000-1000-8000-00805f9b34fb}_LOCALMFG&0002";

		private readonly string pin;
		private readonly string portName;

		internal BtClassicDevice(string[] fields)
		{
			if (fields.Length < 5)
				throw new FormatException("A classic device needs 5 fields: classic;address;name;PIN;serial port");
			BluetoothAddressUInt64 = BluetoothPlatform.ParseAddress(fields[1]);
			DeviceName = fields[2];
			pin = fields[3];
			portName = fields[4];
		}

		public string DeviceName { get; }

		public ulong BluetoothAddressUInt64 { get; }

		private string InstanceKeyPath =>
			BthEnumKeyPath + @"\8&1&0&" + BluetoothAddressUInt64.ToString("X12", CultureInfo.InvariantCulture) + "_C00000000";

		public bool IsPaired
		{
			get
			{
				using (var key = Registry.LocalMachine.OpenSubKey(InstanceKeyPath))
					return key != null;
			}
		}

		public Task InitializeAsync() => Task.FromResult(true);

		public Task PairAsync_WithPin(string pin) => Task.Run(() =>
		{
			if (!string.Equals(pin, this.pin, StringComparison.Ordinal))
				throw new Exception("Pairing with " + DeviceName + " failed: authentication failure (wrong PIN).");
			using (var instanceKey = Registry.LocalMachine.CreateSubKey(InstanceKeyPath))
			using (var parametersKey = instanceKey.CreateSubKey("Device Parameters"))
			{
				instanceKey.SetValue("FriendlyName", DeviceName);
				parametersKey.SetValue("PortName", portName);
			}
		});

		public void Dispose()
		{
		}
	}
}
