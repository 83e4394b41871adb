/*
 * Reads Windows details from the local machine registry and WMI, and offers helpers for
 * diagnostics and paths. The OS description and build numbers come from the registry:
 * `TryGetValueFromHKLM` and `TryGetOrParseValueFromHKLM` both go through `TryGetObjectFromHKLM`,
 * which turns every failure into false. The machine id comes from the first source that yields a
 * value: the registry, then WMI, then a file in app data. Non-fatal failures are reported through
 * `RaiseSilentErrorLog`, and the string helpers render values in an invariant, unambiguous form
 * for those reports. The path helpers add or strip the `\\?\` long-path prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Win32;

namespace Zennorio.Utils
{
    public static class ZennorioUtils
    {
        /// <summary>
        /// Lock object shared by every raise, so the handlers of `SilentErrorLog` run for one
        /// report at a time.
        /// </summary>
        private static readonly object silentErrorLogSync = new object();
        /// <summary>
        /// Subscribers receive each report as a tuple: tag, message, exception, and the caller's
        /// file, member and line.
        /// </summary>
        public static event Action<(string AssemblyTag, string Message, Exception exception, string FilePath, string MemberName, int LineNumber)> SilentErrorLog;
        /// <summary>
        /// Never throws. Reports with neither a message nor an exception are dropped, and any
        /// exception from a handler is swallowed by the empty catch.
        /// </summary>
        public static void RaiseSilentErrorLog(
            string message,
            Exception exception = null,
            string assemblyTag = null,
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            try
            {
                if (string.IsNullOrEmpty(message) && exception == null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(assemblyTag))
                {
                    // Without a tag, the name of the assembly that called this method is used; for
                    // calls made inside this class, that is this assembly.
                    assemblyTag = System.Reflection.Assembly.GetCallingAssembly().GetName().Name;
                }
                lock (silentErrorLogSync)
                {
                    SilentErrorLog?.Invoke((assemblyTag, message, exception, file, member, line));
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns an empty string instead of throwing; any exception from `GetOSFriendlyVersion`
        /// is reported as a silent error.
        /// </summary>
        public static string TryGetOSFriendlyVersion()
        {
            try
            {
                var result = GetOSFriendlyVersion();
                return result ?? string.Empty;
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to get OS version!", exception: ex);
                return string.Empty;
            }
        }
        /// <summary>
        /// Builds text from the `CurrentVersion` registry values. For example, "Windows 10 Pro",
        /// "23H2", build "22631" and UBR 2861 give "Microsoft Windows 11 Pro 23H2 (build
        /// 22631.2861)".
        /// </summary>
        public static string GetOSFriendlyVersion()
        {
            if (TryGetValueFromHKLM<string>(
                path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                key: "ProductName",
                value: out var productName) &&
                !productName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
            {
                // The "Microsoft" prefix is only added when `ProductName` was read and lacks it.
                productName = $"Microsoft {productName}";
            }
            TryGetValueFromHKLM<string>(
                path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                key: "DisplayVersion",
                value: out var version);
            TryGetValueFromHKLM<string>(
                path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                key: "CurrentBuild",
                value: out var build);
            TryGetValueFromHKLM<string>(
                path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                key: "CSDVersion",
                value: out var servicePack);
            // UBR is a DWORD, so it is read as int; when it is absent the nullable stays null and
            // `Wrap` then drops the ".UBR" part.
            var updateBuildRevision = TryGetValueFromHKLM<int>(
                path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                key: "UBR",
                value: out var temp) ? (int?)temp : null;
            if (int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var buildInt))
            {
                // Builds of 22000 and above are treated as Windows 11, so the product name is
                // rewritten. The registry product name can still say "Windows 10" on those builds.
                if (buildInt >= 22000)
                {
                    productName = productName.Replace("Windows 10", "Windows 11");
                }
            }
            // `Wrap` omits blank parts, so a missing `DisplayVersion` or `CSDVersion` leaves no
            // stray spaces.
            return $"{productName}{Wrap(version)}{Wrap(servicePack)} (build {build}{Wrap(updateBuildRevision?.ToString(CultureInfo.InvariantCulture), '.')})";
        }
        /// <summary>
        /// Returns 0 when the value is missing, is not a string, or does not parse as an integer.
        /// </summary>
        public static int TryGetOsBuildNumber()
        {
            // Windows 10+: string; Windows 7: REG_DWORD/int
            if (!TryGetValueFromHKLM<string>(path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", key: "CurrentBuild", value: out var temp)) return 0;
            if (!int.TryParse(temp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var build)) return 0;
            return build;
        }
        /// <summary>
        /// Returns 0 when UBR is absent or is not stored as an int.
        /// </summary>
        public static int TryGetOsBuildNumberUbr()
        {
            // Windows 10+: REG_DWORD/int; Windows 7: n/a
            if (!TryGetValueFromHKLM<int>(path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", key: "UBR", value: out var ubr)) return 0;
            return ubr;
        }
        /// <summary>
        /// Returns an empty string instead of null or an exception; callers cannot tell from the
        /// result which source supplied the id.
        /// </summary>
        public static string TryGetSystemUUID(string appDataDirPath)
        {
            try
            {
                var uuid = GetSystemUUID(appDataDirPath);
                return uuid ?? string.Empty;
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to get system UUID!", exception: ex);
                return string.Empty;
            }
        }
        /// <summary>
        /// Tries each source in order and stops at the first success: the `HardwareConfig` GUID,
        /// then the first usable WMI UUID, then the app-data file. Returns null only when the file
        /// step throws.
        /// </summary>
        private static string GetSystemUUID(string appDataDirPath)
        {
            if (TryGetHardwareConfigGuidFromRegistry(out var guid))
            {
                return guid;
            }
            try
            {
                var wmiProductIDs = new List<string>();
                AppendWmiStringUUIDs("Win32_ComputerSystemProduct", "UUID", wmiProductIDs);
                if (wmiProductIDs.Count > 0)
                {
                    return wmiProductIDs[0];
                }
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to get Win32_ComputerSystemProduct/UUID!", exception: ex);
            }
            try
            {
                return LoadMachineIdFromAppData(appDataDirPath);
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to load or create machine id!", exception: ex);
            }
            return null;
        }
        /// <summary>
        /// Runs a single-property WMI query and appends every value that is a string passing
        /// `IsUsableId`. Query failures propagate to the caller.
        /// </summary>
        private static void AppendWmiStringUUIDs(string wmiClassName, string wmiPropertyName, List<string> results)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT {wmiPropertyName} FROM {wmiClassName}"))
            {
                using (var wmiObjCollection = searcher.Get())
                {
                    foreach (var wmiObj in wmiObjCollection)
                    {
                        try
                        {
                            if (wmiObj[wmiPropertyName] is string uuidCandidate && IsUsableId(uuidCandidate))
                            {
                                results.Add(uuidCandidate);
                            }
                        }
                        finally
                        {
                            // Each management object is disposed even when reading the property
                            // throws.
                            wmiObj.Dispose();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rejects blank values and placeholders firmware may report instead of a real id: strings
        /// of only '0' and '-', strings of only 'F'/'f' and '-', and the listed filler texts.
        /// Comparisons use the trimmed value, but callers store the untrimmed original.
        /// </summary>
        private static bool IsUsableId(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return false;
            var trimmed = str.Trim();
            // An empty result of `Trim` cannot reach here, because whitespace-only input was
            // already rejected.
            if (trimmed.All(ch => ch == '0' || ch == '-')) return false;
            if (trimmed.All(ch => char.ToUpperInvariant(ch) == 'F' || ch == '-')) return false;
            if (string.Equals(trimmed, "To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(trimmed, "To be filled by OEM", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(trimmed, "NULL", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(trimmed, "None", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        /// <summary>
        /// On success, `guid` has its surrounding braces removed and is uppercased, e.g. "{ab12-…}"
        /// becomes "AB12-…". Read failures yield false, and exceptions are also reported.
        /// </summary>
        private static bool TryGetHardwareConfigGuidFromRegistry(out string guid)
        {
            guid = null;
            try
            {
                // https://learn.microsoft.com/en-us/windows-hardware/drivers/display/registry-entries-for-indirect-displays
                // https://learn.microsoft.com/en-us/archive/technet-wiki/16412.hardwareconfig-guid-key-under-hklm\system
                if (!TryGetValueFromHKLM<string>(
                    path: @"SYSTEM\HardwareConfig",
                    key: "LastConfig",
                    value: out guid))
                {
                    return false;
                }
                if (string.IsNullOrWhiteSpace(guid))
                {
                    return false;
                }
                // Braces are stripped only when both are present; a value with just one brace
                // keeps it.
                if (guid.First() == '{' && guid.Last() == '}')
                {
                    guid = guid.Substring(1, guid.Length - 2);
                }
                guid = guid.ToUpperInvariant();
                return true;
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to read hardware config GUID!", exception: ex);
                return false;
            }
        }
        /// <summary>
        /// Keeps a per-install id in "mid.txt" under the given folder and creates the folder and
        /// file when needed. The first call writes a new GUID as 32 hex digits without dashes;
        /// later calls return the stored text trimmed.
        /// </summary>
        private static string LoadMachineIdFromAppData(string appDataDirPath)
        {
            Directory.CreateDirectory(appDataDirPath);
            var midPath = Path.Combine(appDataDirPath, "mid.txt");
            // `FileShare.None` means a second opener at the same moment fails with an IOException,
            // which `GetSystemUUID` catches and reports.
            using (var midStream = new FileStream(midPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if (midStream.Length == 0)
                {
                    var guidString = Guid.NewGuid().ToString("n", CultureInfo.InvariantCulture);
                    var guidBytes = Encoding.ASCII.GetBytes(guidString);
                    midStream.Write(guidBytes, 0, guidBytes.Length);
                    // Rewinds after writing, so the reader returns the id just written instead of
                    // reading from the end of the stream.
                    midStream.Position = 0;
                }
                using (var reader = new StreamReader(midStream))
                {
                    var mid = reader.ReadToEnd();
                    return mid.Trim();
                }
            }
        }
        /// <summary>
        /// Searches depth-first for the first exception assignable to `TException`, starting with
        /// the exception itself. An `AggregateException` is searched through each of its inner
        /// exceptions in order; any other exception follows its `InnerException` chain. Returns
        /// null for null input or when nothing matches.
        /// </summary>
        public static TException FindFirstException<TException>(this Exception exception) where TException : Exception
        {
            if (exception == null)
            {
                return null;
            }
            if (exception is TException match)
            {
                return match;
            }
            if (exception is AggregateException aggregateException)
            {
                for (var index = 0; index < aggregateException.InnerExceptions.Count; index++)
                {
                    var innerException = aggregateException.InnerExceptions[index];
                    var innerMatch = FindFirstException<TException>(innerException);
                    if (innerMatch != null)
                    {
                        return innerMatch;
                    }
                }
                // An aggregate with no match ends the search here and does not separately follow
                // its `InnerException` property.
                return null;
            }
            return FindFirstException<TException>(exception.InnerException);
        }
        /// <summary>
        /// Quotes the text and doubles any embedded quotes so the boundaries stay visible, e.g. a"b
        /// becomes "a""b". Null becomes &lt;null&gt; without quotes, unlike the literal text
        /// "&lt;null&gt;".
        /// </summary>
        public static string ToDebugString(string value)
        {
            if (value == null)
            {
                return "<null>";
            }
            return $"\"{value.Replace("\"", "\"\"")}\"";
        }
        /// <summary>
        /// Renders a value with the invariant culture so reports read the same on every machine.
        /// </summary>
        public static string ToDebugString(object obj)
        {
            // Strings are handled first so they get quoting instead of their plain `ToString`
            // text.
            if (obj is string value)
            {
                return ToDebugString(value);
            }
            if (obj == null)
            {
                return "<null>";
            }
            try
            {
                if (obj is IFormattable formattable)
                {
                    // Round-trip formats: G17 for double and G9 for float keep every significant
                    // digit (0.1 as a double gives 0.10000000000000001). "o" gives ISO 8601 with
                    // ticks and kind for DateTime, and "c" gives the invariant TimeSpan form.
                    var format = obj is double ? "G17"
                        : obj is float ? "G9"
                        : obj is DateTime ? "o"
                        : obj is TimeSpan ? "c"
                        : "G";
                    return formattable.ToString(format, CultureInfo.InvariantCulture) ?? "<null>";
                }
                if (obj is IConvertible convertible)
                {
                    return convertible.ToString(CultureInfo.InvariantCulture) ?? "<null>";
                }
            }
            catch (Exception ex)
            {
                // When formatting throws, the failure is reported and the result falls back to
                // plain `ToString`.
                RaiseSilentErrorLog("Failed to convert value to string! (" + TryCallToString(obj) + ")", exception: ex);
            }
            return TryCallToString(obj) ?? "<null>";
        }
        /// <summary>
        /// Returns the exception's type and message in place of the text when `ToString` itself
        /// throws, so callers always get a string.
        /// </summary>
        private static string TryCallToString(object obj)
        {
            try
            {
                return obj.ToString();
            }
            catch (Exception ex)
            {
                return $"{ex.GetType().Name}: {ex.Message}";
            }
        }
        /// <summary>
        /// Changes process-wide `ServicePointManager` settings that affect later connections. The
        /// protocol assignment replaces the current set with TLS 1.2 alone rather than adding to
        /// it.
        /// </summary>
        public static bool TryApplyWin7TlsFix(out Exception exception)
        {
            exception = null;
            try
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }
        private static readonly string Prefix = @"\\?\";
        private const int MAX_PATH = 248;
        /// <summary>
        /// Only rooted paths at least `MAX_PATH` characters long get the `\\?\` prefix; shorter
        /// rooted paths come back trimmed. Null and whitespace input, and paths that are not
        /// rooted, come back untouched, while already-prefixed input comes back trimmed.
        /// </summary>
        public static string ToLongPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) // whitespace
            {
                return fullPath;
            }
            var trimmedFullPath = fullPath.Trim();
            if (trimmedFullPath.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return trimmedFullPath;
            }
            if (!Path.IsPathRooted(trimmedFullPath)) // can't be prefixed
            {
                return fullPath;
            }
            if (trimmedFullPath.Length >= MAX_PATH) // safe to prefix according to docs (MAX_PATH = 248; 254 = 248 + "file://".Length)
            {
                // UNC paths need the `\\?\UNC\` form. Dropping one leading backslash keeps exactly
                // one separator between "UNC" and the server name.
                if (trimmedFullPath.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    return Prefix + "UNC" + trimmedFullPath.Substring(1); // \\server\share becomes \\?\UNC\server\share
                }
                return Prefix + trimmedFullPath; // https://learn.microsoft.com/en-us/windows/win32/fileio/maximum-file-path-limitation
            }
            return trimmedFullPath;
        }
        /// <summary>
        /// Strips only the plain `\\?\` prefix, so `\\?\UNC\server\share` becomes
        /// `UNC\server\share` rather than a UNC path. Input without the prefix is returned
        /// unchanged, including its leading whitespace.
        /// </summary>
        public static string RemoveLongPathPrefix(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return path;
            }
            var trimmedPath = path.TrimStart(); // just in case
            if (!trimmedPath.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return path;
            }
            return trimmedPath.Substring(Prefix.Length);
        }
        /// <summary>
        /// Succeeds only when the stored value's runtime type matches `T`: registry DWORDs come
        /// back as int and REG_SZ as string. A value of another kind gives false and `default`
        /// rather than a conversion.
        /// </summary>
        public static bool TryGetValueFromHKLM<T>(string path, string key, out T value)
        {
            if (TryGetObjectFromHKLM(path, key, out var temp) &&
                temp is T typedValue)
            {
                value = typedValue;
                return true;
            }
            value = default;
            return false;
        }
        /// <summary>
        /// Accepts either an int value or a string that parses as an invariant integer, for keys
        /// such as `CurrentBuild` that can be stored either way.
        /// </summary>
        public static bool TryGetOrParseValueFromHKLM(string path, string key, out int value)
        {
            value = 0;
            if (!TryGetObjectFromHKLM(path, key, out var temp))
            {
                return false;
            }
            if (temp is int intValue)
            {
                value = intValue;
                return true;
            }
            if (temp is string stringValue &&
                int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedIntValue))
            {
                value = parsedIntValue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Opens the subkey read-only and disposes it. A missing key, a missing value and any
        /// exception, such as denied access, all give false.
        /// </summary>
        private static bool TryGetObjectFromHKLM(string path, string key, out object value)
        {
            value = null;
            try
            {
                using (var subKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (subKey == null)
                    {
                        return false;
                    }
                    var temp = subKey.GetValue(key);
                    if (temp == null)
                    {
                        return false;
                    }
                    value = temp;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Build 10240 is the threshold used here. A missing or unparsable build number gives false
        /// rather than an exception.
        /// </summary>
        public static bool IsAtLeastWin10()
        {
            try
            {
                if (!TryGetOrParseValueFromHKLM(
                    path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    key: "CurrentBuild",
                    value: out var buildNumber))
                {
                    return false;
                }
                return buildNumber >= 10240;
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to detect Windows version!", exception: ex);
                return false;
            }
        }
        /// <summary>
        /// Builds below 22000 return true without writing anything. On 22000 and above, a DWORD 1
        /// is written under the current user, and `Registry.SetValue` creates the Bluetooth key if
        /// it is missing. Any failure is returned through `exception`.
        /// </summary>
        public static bool TrySetWin11BluetoothDiscoveryModeToAdvanced(out Exception exception)
        {
            exception = null;
            try
            {
                if (!TryGetOrParseValueFromHKLM(
                    path: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    key: "CurrentBuild",
                    value: out var buildNumber))
                {
                    // A build number that cannot be read is reported as a failure, so the setting
                    // is never written blindly.
                    exception = new Exception("Failed to find or parse registry key!");
                    return false;
                }
                var isAtLeastWin11 = buildNumber >= 22000;
                if (!isAtLeastWin11)
                {
                    return true; // nothing to do
                }
                // ref: https://superuser.com/a/1591160 ("AdvancedDiscoveryMode" is also known as "OnesettingsBasedEnumerate"?)
                Registry.SetValue( // HKEY_CURRENT_USER  \Software\Microsoft\Windows\CurrentVersion\Bluetooth\"AdvancedDiscoveryMode"= 1
                    keyName: @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Bluetooth",
                    valueName: "AdvancedDiscoveryMode",
                    value: 1,
                    valueKind: RegistryValueKind.DWord);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }
        // helpers for string concatenation that omits empty strings and trims whitespace in given strings:
        internal static string Wrap(string str, char prefix = ' ')
        {
            // For example, Wrap(" 23H2 ") gives " 23H2" and Wrap("2861", '.') gives ".2861"; null
            // or blank input gives an empty string.
            if (!string.IsNullOrWhiteSpace(str))
            {
                return string.Concat(prefix.ToString(), str.Trim());
            }
            return string.Empty;
        }
    }
}
