/*
 * Keeps a static dictionary of classic Bluetooth device records, each paired with a flag saying
 * whether it has been posted. The dictionary is mirrored to a CSV file in the settings directory
 * and unsent records are posted as JSON to a web service. TryAdd validates a new record, skips
 * duplicates, stores it as not sent and rewrites the whole CSV. LoadAndSend first replaces the
 * dictionary with the CSV contents, then posts up to three unsent records one by one. Each record
 * that posts successfully is flagged as sent, and the CSV is rewritten at the end.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Zennorio.Log;
using Zennorio.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PullingView;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace PullingCollect
{
    internal static class BluetoothClassicDeviceList
    {
        /// <summary>
        /// Dictionary values: NOT_SENT marks a record still waiting to be posted, SENT marks one
        /// the service accepted with HTTP 200.
        /// </summary>
        private const bool NOT_SENT = false;
        private const bool SENT = true;
        /// <summary>
        /// Resolved once, when the type is first used, and reused for every POST.
        /// </summary>
        private static readonly string URL = ServiceUrl.Resolve("https://service.example/pullingtest/v1/save_classic_bt_device");

        /// <summary>
        /// Shared by every method here; keys use BtDeviceInfo's custom equality and values are the
        /// sent flags.
        /// </summary>
        private static readonly Dictionary<BtDeviceInfo, bool> cachedDevices = new Dictionary<BtDeviceInfo, bool>();
        private static readonly string CsvFilePath = Path.Combine(AppSettings.SettingsDirPath, "bt_devices.csv");

        /// <summary>
        /// Equality and hashing ignore Data, so a second reading from the same format, address and
        /// name counts as a duplicate even if its bytes differ.
        /// </summary>
        private sealed record BtDeviceInfo(string DataFormat, string BluetoothAddress, string BluetoothName, byte[] Data)
        {
            /// <summary>
            /// DataFormat is compared case-sensitively, while address and name ignore case, so
            /// "AA:BB" equals "aa:bb". A null name on the other record is treated as empty.
            /// </summary>
            public bool Equals(BtDeviceInfo other)
            {
                return string.Equals(DataFormat, other?.DataFormat, StringComparison.Ordinal) &&
                       string.Equals(BluetoothAddress, other?.BluetoothAddress, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(BluetoothName, other?.BluetoothName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Uses the same comparers as Equals, so records that compare equal always hash equal;
            /// a null name hashes like an empty one.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCode.Combine(
                    StringComparer.Ordinal.GetHashCode(DataFormat),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(BluetoothAddress),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(BluetoothName ?? string.Empty));
            }
        }

        /// <summary>
        /// Each phase has its own catch, so a failed load is logged and sending still runs on
        /// whatever the dictionary holds after the clear.
        /// </summary>
        internal static void LoadAndSend()
        {
            try
            {
                LoadCsvFile();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to load Bluetooth classic device list CSV file!", ex);
            }

            try
            {
                // Blocks the calling thread until all posts finish, and rethrows the task's own
                // exception rather than an AggregateException.
                SendUnsentItemsAndSave().GetAwaiter()
                                        .GetResult();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to send bluetooth device info!", ex);
            }
        }

        /// <summary>
        /// Returns true only when a new record was stored and the CSV written. It returns false on
        /// an empty format, null or empty data, a blank address, a duplicate, or a failed write.
        /// After a failed write the record stays in memory as not sent.
        /// </summary>
        internal static bool TryAdd(string dataFormat, string bluetoothAddress, string bluetoothName, byte[] data)
        {
            if (string.IsNullOrEmpty(dataFormat) || data == null || data.Length == 0)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(bluetoothAddress))
            {
                return false;
            }

            // The null name becomes empty here so equality, hashing and the CSV cell all agree.
            var entity = new BtDeviceInfo(dataFormat, bluetoothAddress, bluetoothName ?? string.Empty, data);

            if (cachedDevices.ContainsKey(entity))
            {
                return false;
            }

            cachedDevices.Add(entity, NOT_SENT);

            try
            {
                // Rewrites every record, not just the new one.
                WriteCsvFile();
            }
            catch (Exception ex)
            {
                FLog.Error("Unable write Bluetooth classic device list CSV file.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears first, so the file becomes the only source and a missing file leaves the
        /// dictionary empty. Rows hold format, address, name, base64 data and sent flag. A row with
        /// another column count throws, and so does a duplicate row in Add; either way the rows
        /// read before it stay loaded.
        /// </summary>
        private static void LoadCsvFile()
        {
            cachedDevices.Clear();

            if (!File.Exists(CsvFilePath))
            {
                return;
            }

            // Blank lines are not skipped, so they reach the five-column check below instead of
            // being silently ignored.
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                DetectColumnCountChanges = true,
                IgnoreBlankLines = false,
                LeaveOpen = false
            };

            using (var reader = new StreamReader(CsvFilePath))
            using (var csv = new CsvReader(reader, config))
            {
                while (csv.Read())
                {
                    if (csv.ColumnCount != 5)
                    {
                        throw new FormatException($"Expected 5 columns but found {csv.ColumnCount}!");
                    }

                    string dataFormat = csv.GetField<string>(0);
                    string bluetoothAddress = csv.GetField<string>(1);
                    string bluetoothName = csv.GetField<string>(2);
                    string data = csv.GetField<string>(3);
                    // bool.Parse ignores case, so it reads the lowercase "true"/"false" that
                    // WriteCsvFile writes.
                    bool sent = bool.Parse(csv.GetField<string>(4));

                    cachedDevices.Add(new BtDeviceInfo(dataFormat, bluetoothAddress, bluetoothName, Convert.FromBase64String(data)), sent);
                }
            }
        }

        /// <summary>
        /// FileMode.Create truncates the file and the full dictionary is written again.
        /// FileShare.None keeps other opens out while writing. The output is UTF-8 without a BOM,
        /// with CRLF line ends.
        /// </summary>
        private static void WriteCsvFile()
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Encoding = new UTF8Encoding(false),
                LeaveOpen = false,
                NewLine = "\r\n",
                ShouldQuote = ShouldQuoteCsvCellContent
            };

            using (var fs = new FileStream(CsvFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs, config.Encoding, config.BufferSize))
            using (var csv = new CsvWriter(sw, config))
            {
                foreach (KeyValuePair<BtDeviceInfo, bool> pair in cachedDevices)
                {
                    BtDeviceInfo deviceInfo = pair.Key;
                    bool sent = pair.Value;
                    csv.WriteField(deviceInfo.DataFormat);
                    csv.WriteField(deviceInfo.BluetoothAddress);
                    csv.WriteField(deviceInfo.BluetoothName);
                    // Base64 keeps the raw bytes from breaking the CSV and is reversed by
                    // Convert.FromBase64String when loading.
                    csv.WriteField(Convert.ToBase64String(deviceInfo.Data));
                    csv.WriteField(sent.ToString().ToLowerInvariant());
                    csv.NextRecord();
                }
            }
        }

        /// <summary>
        /// Empty cells are never quoted, and CsvHelper's default rule runs first. Fields with
        /// leading or trailing whitespace, such as " name", are also quoted, and so are fields with
        /// CR or LF, so their exact text survives a round trip.
        /// </summary>
        private static bool ShouldQuoteCsvCellContent(ShouldQuoteArgs args)
        {
            if (string.IsNullOrEmpty(args.Field))
            {
                return false;
            }

            if (ConfigurationFunctions.ShouldQuote(args))
            {
                return true;
            }

            if (char.IsWhiteSpace(args.Field[0]) || char.IsWhiteSpace(args.Field[args.Field.Length - 1]))
            {
                return true;
            }

            if (args.Field.IndexOf('\r') != -1 || args.Field.IndexOf('\n') != -1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes at most three unsent records, in dictionary enumeration order, and posts them one
        /// after another.
        /// </summary>
        private static async Task SendUnsentItemsAndSave()
        {
            // Just to make a reasonable traffic
            const int MAX_ITEMS_TO_SEND = 3;

            BtDeviceInfo[] items = cachedDevices.Where(pair => pair.Value == NOT_SENT)
                                                .Select(pair => pair.Key)
                                                .Take(MAX_ITEMS_TO_SEND)
                                                .ToArray();
            if (items.Length == 0)
            {
                return;
            }

            bool modelChanged = false;
            foreach (BtDeviceInfo deviceInfo in items)
            {
                if (!await TryPostAsync(deviceInfo))
                {
                    // Stops at the first failure; it and the records after it stay not sent for
                    // the next LoadAndSend.
                    break;
                }

                cachedDevices[deviceInfo] = SENT;
                modelChanged = true;
            }

            // The file is rewritten only if at least one flag changed.
            if (modelChanged)
            {
                WriteCsvFile();
            }
        }

        /// <summary>
        /// Builds a compact JSON body with the record fields, data as base64, and the system UUID
        /// (null if unavailable). Only HTTP 200 counts as success; any other code, including other
        /// 2xx codes, is a failure.
        /// </summary>
        private static async Task<bool> TryPostAsync(BtDeviceInfo info)
        {
            string? systemUUID = ZennorioUtils.TryGetSystemUUID(AppSettings.SettingsDirPath);

            var requestData = new JObject
            {
                new JProperty("dataFormat", info.DataFormat),
                new JProperty("bluetoothAddress", info.BluetoothAddress),
                new JProperty("bluetoothName", info.BluetoothName),
                new JProperty("data", Convert.ToBase64String(info.Data)),
                new JProperty("devid", systemUUID)
            };

            return await TryPostAsync(requestData.ToString(Newtonsoft.Json.Formatting.None)) == HttpStatusCode.OK;
        }

        /// <summary>
        /// A new HttpClient is created per call. Any exception is logged and mapped to
        /// HttpStatusCode.Unused, which the caller treats as a failure because it is not OK.
        /// </summary>
        private static async Task<HttpStatusCode> TryPostAsync(string content)
        {
            try
            {
                using var client = new HttpClient();
                using var stringContent = new StringContent(content, new UTF8Encoding(false), "application/json");
                using HttpResponseMessage response = await client.PostAsync(URL, stringContent);
                return response.StatusCode;
            }
            catch (Exception ex)
            {
                FLog.Error("POST request failed!", ex);
                return HttpStatusCode.Unused;
            }
        }
    }
}
