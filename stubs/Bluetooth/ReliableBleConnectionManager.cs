// Stand-in for the platform's reliable BLE connection (see BluetoothPlatform.cs for the declared
// devices): searches the declared devices for one that offers the service of interest and that
// the config's verify accepts, connects, runs writeCommandDataOnConnected, then raises Notify with
// the device's bytes; after RequiredNoDataTimeout without bytes it drops the connection and searches again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth.Platform
{
	internal sealed class ReliableBleConnectionManager : IReliableBleConnectionManager
	{
		private const int MaxValueLength = 20;
		private static readonly TimeSpan SearchInterval = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan ReadInterval = TimeSpan.FromMilliseconds(50);

		private readonly BleConnectionConfig config;
		// How far each device's bytes file was delivered, by address, so a reconnect goes on where the last connection stopped.
		private readonly Dictionary<string, long> deliveredLengths = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> refusedAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private CancellationTokenSource cts;
		private Thread thread;
		private Tuple<string, string> lastDeviceInfo;

		internal ReliableBleConnectionManager(BleConnectionConfig config)
		{
			this.config = config ?? throw new ArgumentNullException(nameof(config));
		}

		public event Action<string, Exception, string, string, int> DebugLog;
		public event Action<string, Exception, string, string, int> ErrorLog;
		public event Action<BtManagerStatus> StatusChanged;
		public event Action<DateTimeOffset, IBleValue> Notify;

		public Tuple<string, string> LastDeviceInfo => Volatile.Read(ref lastDeviceInfo);

		public void Start()
		{
			if (thread != null)
				return;
			cts = new CancellationTokenSource();
			thread = new Thread(() => Run(cts.Token)) { IsBackground = true, Name = "BLE " + config.LogPrefix };
			thread.Start();
		}

		public void Stop()
		{
			if (thread == null)
				return;
			cts.Cancel();
			thread.Join(TimeSpan.FromSeconds(5));
			thread = null;
			cts.Dispose();
			StatusChanged?.Invoke(BtManagerStatus.Stopped);
		}

		public void Dispose() => Stop();

		private void Run(CancellationToken ct)
		{
			while (!ct.IsCancellationRequested)
			{
				StatusChanged?.Invoke(BtManagerStatus.Searching);
				BleDevice device = null;
				try
				{
					device = Search();
					if (device != null)
						Connect(device, ct);
				}
				catch (Exception ex)
				{
					Log(ErrorLog, "Connection to " + device?.BluetoothAddress + " failed!", ex);
				}
				ct.WaitHandle.WaitOne(SearchInterval);
			}
		}

		private BleDevice Search()
		{
			foreach (var fields in BluetoothPlatform.ReadDeclaredDevices("ble"))
			{
				var device = new BleDevice(fields);
				if (!device.Services.Any(s => s.Uuid == config.ServicesOfInterest))
					continue;
				if (config.Verify != null && !config.Verify(device))
				{
					if (refusedAddresses.Add(device.BluetoothAddress))
						Log(DebugLog, "Device " + device.BluetoothAddress + " (" + device.LastNameSeen + ") refused by verify.");
					continue;
				}
				return device;
			}
			return null;
		}

		private void Connect(BleDevice device, CancellationToken ct)
		{
			StatusChanged?.Invoke(BtManagerStatus.Connecting);
			Volatile.Write(ref lastDeviceInfo, Tuple.Create(device.BluetoothAddress, device.LastNameSeen));
			Log(DebugLog, "Connected to " + device.BluetoothAddress + " (" + device.LastNameSeen + ").");

			if (!device.Services.Any(s => s.Uuid == config.ServicesOfInterest && s.Characteristics.Any(c => c.Uuid == config.RequestedCharacteristics)))
				throw new Exception("Characteristic " + config.RequestedCharacteristics + " not found!");

			if (config.WriteCommandDataOnConnected != null)
				config.WriteCommandDataOnConnected(device).GetAwaiter().GetResult();

			StatusChanged?.Invoke(BtManagerStatus.WaitingForData);

			deliveredLengths.TryGetValue(device.BluetoothAddress, out long position);
			var lastDataTime = DateTime.UtcNow;
			var buffer = new byte[MaxValueLength];
			using (var stream = new FileStream(device.BytesFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				stream.Position = Math.Min(position, stream.Length);
				while (!ct.IsCancellationRequested)
				{
					int count = stream.Read(buffer, 0, buffer.Length);
					if (count > 0)
					{
						deliveredLengths[device.BluetoothAddress] = stream.Position;
						lastDataTime = DateTime.UtcNow;
						Notify?.Invoke(DateTimeOffset.Now, new BleValue(buffer, 0, count));
						continue;
					}
					if (DateTime.UtcNow - lastDataTime > config.RequiredNoDataTimeout)
					{
						Log(ErrorLog, "No data from " + device.BluetoothAddress + " for " + config.RequiredNoDataTimeout.TotalSeconds + " s, reconnecting.");
						return;
					}
					ct.WaitHandle.WaitOne(ReadInterval);
				}
			}
		}

		private void Log(Action<string, Exception, string, string, int> log, string message, Exception ex = null,
			[CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) =>
			log?.Invoke(config.LogPrefix + " " + message, ex, file, member, line);

		private sealed class BleDevice : IBleDevice, IBleSearchResultItem
		{
			internal BleDevice(string[] fields)
			{
				if (fields.Length < 6)
					throw new FormatException("A BLE device needs 6 fields: ble;address;name;service;characteristics;bytes file");
				BluetoothAddress = fields[1].ToLowerInvariant();
				LastNameSeen = fields[2];
				var characteristics = fields[4].Split(',').Select(c => (IBleCharacteristic)new BleCharacteristic(Guid.Parse(c.Trim()))).ToList();
				Services = new[] { new BleService(Guid.Parse(fields[3]), characteristics) };
				BytesFilePath = fields[5];
			}

			public string BluetoothAddress { get; }
			public string LastNameSeen { get; }
			public IEnumerable<IBleService> Services { get; }
			internal string BytesFilePath { get; }
		}

		private sealed class BleService : IBleService
		{
			internal BleService(Guid uuid, IEnumerable<IBleCharacteristic> characteristics)
			{
				Uuid = uuid;
				Characteristics = characteristics;
			}

			public Guid Uuid { get; }
			public IEnumerable<IBleCharacteristic> Characteristics { get; }
		}

		private sealed class BleCharacteristic : IBleCharacteristic
		{
			internal BleCharacteristic(Guid uuid)
			{
				Uuid = uuid;
			}

			public Guid Uuid { get; }

			/// <summary>
			/// The declared device takes any bytes written and doesn't answer them.
			/// </summary>
			public Task WriteAsync(IBleValue value, bool withoutResponse) => Task.FromResult(value.ToArray().Length);
		}
	}
}
