/*
 * Holds, read-only, the options for creating a BLE connection manager. The constructor copies each
 * argument into a get-only property and checks none of them. The options give the service and
 * characteristic GUIDs, the timeout without data, whether a notify characteristic and a known
 * address are required, a callback run once connected and a predicate that accepts or rejects
 * search results.
 */
using System;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// What a reliable BLE connection looks for, how it connects and what it writes once connected.
	/// </summary>
	public class BleConnectionConfig
	{
		public enum ConnectOption
		{
			Connect_GattServicesOnly,
			WhenServiceGuidMatch,
		}

		public BleConnectionConfig(
			string customConnectionUri,
			ConnectOption connectOption,
			Guid servicesOfInterest,
			Guid requestedCharacteristics,
			bool enablePeriodicalAutoRead,
			bool requireNotifyCharacteristic,
			Func<IBleDevice, Task> writeCommandDataOnConnected,
			TimeSpan requiredNoDataTimeout,
			bool requireKnownAddress,
			Func<IBleSearchResultItem, bool> verify,
			string logPrefix)
		{
			// Null callbacks, null strings and empty GUIDs are stored as given.
			CustomConnectionUri = customConnectionUri;
			Option = connectOption;
			ServicesOfInterest = servicesOfInterest;
			RequestedCharacteristics = requestedCharacteristics;
			EnablePeriodicalAutoRead = enablePeriodicalAutoRead;
			RequireNotifyCharacteristic = requireNotifyCharacteristic;
			WriteCommandDataOnConnected = writeCommandDataOnConnected;
			RequiredNoDataTimeout = requiredNoDataTimeout;
			RequireKnownAddress = requireKnownAddress;
			Verify = verify;
			LogPrefix = logPrefix;
		}

		public string CustomConnectionUri { get; }
		public ConnectOption Option { get; }
		public Guid ServicesOfInterest { get; }
		public Guid RequestedCharacteristics { get; }
		public bool EnablePeriodicalAutoRead { get; }
		public bool RequireNotifyCharacteristic { get; }
		/// <summary>
		/// The callback receives the connected IBleDevice, whose services and characteristics
		/// expose WriteAsync.
		/// </summary>
		public Func<IBleDevice, Task> WriteCommandDataOnConnected { get; }
		public TimeSpan RequiredNoDataTimeout { get; }
		public bool RequireKnownAddress { get; }
		/// <summary>
		/// The predicate gets a search result, with its address and last seen name, and returns
		/// whether to accept it.
		/// </summary>
		public Func<IBleSearchResultItem, bool> Verify { get; }
		public string LogPrefix { get; }
	}
}
