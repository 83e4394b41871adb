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
}
