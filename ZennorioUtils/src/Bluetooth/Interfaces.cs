using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
	public enum BtManagerStatus
	{
		Stopped,
		Searching,
		Connecting,
		WaitingForData,
	}

	/// <summary>
	/// Keeps one BLE device connected: searches, connects, reconnects after RequiredNoDataTimeout
	/// without data, and raises Notify for each value of the requested characteristic.
	/// </summary>
	public interface IReliableBleConnectionManager : IDisposable
	{
		/// <summary>
		/// message, exception, file, member, line
		/// </summary>
		event Action<string, Exception, string, string, int> DebugLog;
		event Action<string, Exception, string, string, int> ErrorLog;
		event Action<BtManagerStatus> StatusChanged;
		event Action<DateTimeOffset, IBleValue> Notify;

		/// <summary>
		/// Address and name of the device last connected, or null.
		/// </summary>
		Tuple<string, string> LastDeviceInfo { get; }

		void Start();
		void Stop();
	}

	public interface IBleValue
	{
		byte[] ToArray();
	}

	public interface IBleDevice
	{
		IEnumerable<IBleService> Services { get; }
	}

	public interface IBleService
	{
		Guid Uuid { get; }
		IEnumerable<IBleCharacteristic> Characteristics { get; }
	}

	public interface IBleCharacteristic
	{
		Guid Uuid { get; }
		Task WriteAsync(IBleValue value, bool withoutResponse);
	}

	public interface IBleSearchResultItem
	{
		/// <summary>
		/// "aa:bb:cc:dd:ee:ff"
		/// </summary>
		string BluetoothAddress { get; }
		string LastNameSeen { get; }
	}

	/// <summary>
	/// A search for Bluetooth classic devices. It ends by itself when a device the filter accepts
	/// is found (DeviceFound) or when the search time is over (DeviceFound stays null); each change
	/// of IsSearching raises SearchStatusChanged.
	/// </summary>
	public interface ISimpleBtClassicSearch
	{
		event Action SearchStatusChanged;

		bool IsSearching { get; }
		IBtClassicDevice DeviceFound { get; }

		void Start(Func<IBtClassicDevice, bool> filter);
		void Stop();
	}

	public interface IBtClassicDevice : IDisposable
	{
		string DeviceName { get; }
		bool IsPaired { get; }
		ulong BluetoothAddressUInt64 { get; }

		Task InitializeAsync();

		/// <summary>
		/// Throws when the device refuses the PIN.
		/// </summary>
		Task PairAsync_WithPin(string pin);
	}
}
