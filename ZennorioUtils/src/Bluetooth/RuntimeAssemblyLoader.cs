/*
 * Finds the platform Bluetooth assembly beside the program, loads it once through a Lazy, and
 * forwards each public call by reflection to a public static method of the same name on
 * PlatformTypeName. IsSupportedOS turns a missing file or a load failure into false plus a log
 * message. Every other entry point goes through Call, which throws when there is no implementation
 * and unwraps exceptions raised inside the platform method.
 */
using System;
using System.IO;
using System.Reflection;

namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// Loads the Bluetooth implementation of the platform at run time, from the assembly
	/// PlatformAssemblyFileName beside the program, and calls its static methods of the same names.
	/// Without that assembly Bluetooth is reported as unsupported.
	/// </summary>
	public static class RuntimeAssemblyLoader
	{
		public const string PlatformAssemblyFileName = "Zennorio.Bluetooth.Platform.dll";
		public const string PlatformTypeName = "Zennorio.Bluetooth.Platform.BluetoothPlatform";

		/// <summary>
		/// In its default thread-safe mode, Lazy runs the factory once; an exception from it is
		/// cached and thrown again on every later read of Value.
		/// </summary>
		static readonly Lazy<Type> platformType = new Lazy<Type>(() =>
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PlatformAssemblyFileName);
			if (!File.Exists(path))
				return null;
			// With throwOnError set to true, a missing type throws instead of giving null, so
			// IsSupportedOS reports it as a load failure.
			return Assembly.LoadFrom(path).GetType(PlatformTypeName, true);
		});

		public static bool IsSupportedOS(out string logMessage)
		{
			Type type;
			try
			{
				type = platformType.Value;
			}
			catch (Exception ex)
			{
				logMessage = "Failed to load " + PlatformAssemblyFileName + ": " + ex.Message;
				return false;
			}
			if (type == null)
			{
				logMessage = "No Bluetooth implementation for this platform (" + Environment.OSVersion + ")";
				return false;
			}
			// The one-element array carries the out parameter: reflection writes the callee's out
			// value back into args[0].
			object[] args = { null };
			bool supported = (bool)Call(nameof(IsSupportedOS), args);
			logMessage = (string)args[0];
			return supported;
		}

		public static IReliableBleConnectionManager CreateBleConnectionManager(BleConnectionConfig config) =>
			(IReliableBleConnectionManager)Call(nameof(CreateBleConnectionManager), config);

		public static IBleValue CopyValueFrom(byte[] bytes) =>
			(IBleValue)Call(nameof(CopyValueFrom), bytes);

		public static ISimpleBtClassicSearch CreateSimpleBtClassicSearch() =>
			(ISimpleBtClassicSearch)Call(nameof(CreateSimpleBtClassicSearch));

		static object Call(string methodName, params object[] args)
		{
			// A missing file gives PlatformNotSupportedException here, while a failed load comes
			// out of Value itself.
			Type type = platformType.Value ?? throw new PlatformNotSupportedException("No Bluetooth implementation!");
			try
			{
				return type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				// Rethrowing the inner exception lets callers see the platform's own exception,
				// not the reflection wrapper.
				throw ex.InnerException;
			}
		}
	}
}
