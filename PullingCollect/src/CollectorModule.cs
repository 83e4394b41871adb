/*
 * Records readings from the message queue into a per-recording SQLite project file with the .pul
 * extension, and keeps an in-memory metadata store mirrored into that file. Run is the worker
 * loop: it dispatches user commands, device data, tara values and "meta_" keys. Starting a
 * recording locks a free file name, opens a shared transaction, creates the appenders and tables,
 * and copies in-memory metadata into the file. A one-second timer enqueues a save message every
 * tenth tick, which the worker handles by flushing the appenders and committing. Stopping flushes,
 * compresses, commits, compacts and releases the file, and sqliteSync guards the shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using PullingCollect;
using System.IO;
using Zennorio.Utils;
using System.Windows.Forms;
using Zennorio.Streams;
using Zennorio.Streams.Sqlite;
using Zennorio.WinForms.Utils;
using Zennorio.Log;
using static System.FormattableString;

namespace PullingCollect
{
	/// <summary>
	/// Singleton: the constructor registers itself in Instance and throws if an instance already
	/// exists.
	/// </summary>
	internal class CollectorModule : AbstractModule
	{
		/// <summary>
		/// User-facing SQLite error reports are throttled to one per this interval, and errors
		/// inside the interval are only logged.
		/// </summary>
		static readonly TimeSpan MinSqliteAppendErrorReportInterval = TimeSpan.FromMinutes(10);

		// Synchronization for accessing all state within this class.
		readonly object sqliteSync = new object();

		// In-memory metadata DB connection.
		readonly SqliteConnection memoryMetadataConnection;
		/// <summary>
		/// Holds metadata whether or not a recording is running, and is copied into each new
		/// recording file when it starts.
		/// </summary>
		readonly DbMetadata memoryDbMetadata;

		// Sqlite transaction for current recording file, if any.
		FileLocker currentRecordingFile;
		/// <summary>
		/// Null whenever no recording is running, like currentDbMetadata and currentDbData;
		/// ReleaseProjectFile_Unlocked resets them all.
		/// </summary>
		SharedDbTransaction currentDb;
		DbMetadata currentDbMetadata;
		DbDataTable currentDbData;

		/// <summary>
		/// Tick counter that the one-second timer increments atomically, and a commit is considered
		/// on every tenth value.
		/// </summary>
		int numSeconds;
		/// <summary>
		/// 0 or 1, set with Interlocked, so that at most one "periodic_project_save" message is
		/// pending in the queue at a time.
		/// </summary>
		int isPeriodicSaveScheduled;
		/// <summary>
		/// Backing fields, read and written only through the Interlocked properties further down so
		/// threads outside sqliteSync see a consistent reference.
		/// </summary>
		DbByteStreamAppender? _currentDbStreamAppender;
		DbDataAppender? _currentDbDataAppender;

		readonly object lastSqliteAppendErrorSync = new object();
		/// <summary>
		/// Time of the last error passed to MainForm, guarded by lastSqliteAppendErrorSync rather
		/// than sqliteSync.
		/// </summary>
		DateTime lastSqliteAppendErrorTime = DateTime.MinValue;

		/// <summary>
		/// Writes to the file store when a recording is running and always to the memory store. The
		/// method takes sqliteSync itself, and because Monitor locks are reentrant it can be called
		/// while the same thread already holds it.
		/// </summary>
		private void SetMetadata_Locked(string key, string value) {
			lock (sqliteSync) {
				currentDbMetadata?.Set(key, value, currentDb?.CurrentTransaction_Unlocked);
				memoryDbMetadata.Set(key, value);
			}
		}

		private void SetMetadata_Locked(string key, int value) {
			lock (sqliteSync) {
				currentDbMetadata?.Set(key, value, currentDb?.CurrentTransaction_Unlocked);
				memoryDbMetadata.Set(key, value);
			}
		}

		private void SetMetadata_Locked(string key, double value) {
			lock (sqliteSync) {
				currentDbMetadata?.Set(key, value, currentDb?.CurrentTransaction_Unlocked);
				memoryDbMetadata.Set(key, value);
			}
		}

		private void SetMetadata_Locked(string key, bool value) {
			lock (sqliteSync) {
				currentDbMetadata?.Set(key, value, currentDb?.CurrentTransaction_Unlocked);
				memoryDbMetadata.Set(key, value);
			}
		}

		/// <summary>
		/// True both for a null reference and for a token whose JSON type is null.
		/// </summary>
		static bool IsNull(JToken token) => (token?.Type ?? JTokenType.Null) == JTokenType.Null;
		
		/// <summary>
		/// Picks the typed overload from the JSON value type, so {"val": 3.5} becomes a double and
		/// {"val": 3} becomes an int. A JSON null or a missing token deletes the key, while arrays,
		/// objects and other value types throw NotImplementedException.
		/// </summary>
		private void SetMetadata_Locked(string key, JToken token) {
			var value = token as JValue;
			if (IsNull(token) || value != null && value.Type == JTokenType.Null) {
				DeleteMetadata_Locked(key);
			}
			else if (value != null && value.Type == JTokenType.String) { SetMetadata_Locked(key, (string)token); }
			else if (value != null && value.Type == JTokenType.Boolean) { SetMetadata_Locked(key, (Boolean)token); }
			else if (value != null && value.Type == JTokenType.Integer) { SetMetadata_Locked(key, (int)token); }
		    else if (value != null && value.Type == JTokenType.Float) { SetMetadata_Locked(key, (double)token); }
			else { throw new NotImplementedException($"Unknown value ({value?.Type}) or token ({token?.ToString()})"); }
		}

		private void DeleteMetadata_Locked(string key) {
			lock (sqliteSync) {
				currentDbMetadata?.Delete(key, currentDb?.CurrentTransaction_Unlocked);
				memoryDbMetadata.Delete(key);
			}
		}

		/// <summary>
		/// Clears both stores and writes the defaults; each tara value is an "x;y" string and
		/// force_tara is a single number.
		/// </summary>
		private void ResetAllMetadata_Locked() {
			lock (sqliteSync) {
				// Reset both databases.
				currentDbMetadata?.Clear(currentDb?.CurrentTransaction_Unlocked);
				memoryDbMetadata.Clear();

				// Set metadata.
				SetMetadata_Locked("create_time", Util.ToProjectTimeStamp(DateTime.UtcNow));
				SetMetadata_Locked("collectorVersion", MainForm.GetVersionText() ?? string.Empty);
				SetMetadata_Locked("inclino_tara", "0;0");
				SetMetadata_Locked("inclino2_tara", "0;0");
				SetMetadata_Locked("dlen_tara", "0;0");
				SetMetadata_Locked("force_tara", "0");
				SetLastSaveTime_Locked();
				SetRinstrumUnits_Locked();
			}
		}

		/// <summary>
		/// The file table is emptied, then filled with every in-memory entry. create_time,
		/// collectorVersion and rinstrum_units are then rewritten for this file, and because
		/// SetMetadata_Locked writes both stores, the memory copy gets the new create_time too.
		/// </summary>
		private void ResetFileMetadataOnRecordingStart_Locked() {
			lock (sqliteSync) {
				// Reset file metadata (which doesn't contain create_time).
				currentDbMetadata?.Clear(currentDb?.CurrentTransaction_Unlocked);

				// Copy in memory metadata to file metadata.
				foreach (var pair in memoryDbMetadata.ToDictionary()) {
					currentDbMetadata?.Set(pair.Key, pair.Value, currentDb?.CurrentTransaction_Unlocked);
				}

				// Save some file-specific values.
				SetMetadata_Locked("create_time", Util.ToProjectTimeStamp(DateTime.UtcNow));
				SetMetadata_Locked("collectorVersion", MainForm.GetVersionText() ?? string.Empty);
				SetRinstrumUnits_Locked();
			}
		}

		/// <summary>
		/// Clears all metadata, except:
		///  * create_time, because changing it would be surprising behaviour
		///  * defaults, since empty values will go to the file
		///  * versions, since they are too unwieldy to input by a user
		/// </summary>
		private void ClearUserMetadataOnly_Locked() {
			lock (sqliteSync) {
				// Captured before the reset, because ResetAllMetadata_Locked overwrites
				// create_time with the current time.
				var createTime = memoryDbMetadata.GetString("create_time");
				ResetAllMetadata_Locked();

				// Override create_time.
				if (createTime != null) {
					SetMetadata_Locked("create_time", createTime);
				}
			}
		}

		/// <summary>
		/// Stamped from UTC now; the metadata message handlers and StopRecording_Unlocked both call
		/// this.
		/// </summary>
		private void SetLastSaveTime_Locked() {
			SetMetadata_Locked("last_save_time", Util.ToProjectTimeStamp(DateTime.UtcNow));
		}

		private void SetRinstrumUnits_Locked() {
			SetMetadata_Locked("rinstrum_units", RinstrumUnits.FromValueToShortName(PullingView.AppSettings.RinstrumForceUnit));
		}

		/// <summary>
		/// Returns true once the file is locked and the tables and appenders exist. If a
		/// UserFacingIOException is found in the caught exception, the OS message is shown to the
		/// user and false is returned; any other failure is logged and rethrown wrapped.
		/// </summary>
		private bool TryLockProjectFile_Unlocked(string filePath) {
			Exception? exception = null;

			try {
				// The file is locked before SQLite opens it. currentPath has already chosen a name
				// that has no existing .pul file.
				currentRecordingFile = FileLocker.Lock(filePath, FileMode.Create, false, false);

				lock (sqliteSync) {
					var connection = SqliteUtils.CreateConnectionFromFile(currentRecordingFile.FullPath, false);
					currentDb = SharedDbTransaction.BeginOn(connection, true);
					// These streams also stop recording.
					StartNewDbStreamAppender_Unlocked(currentDb.CurrentTransaction_Unlocked);
					StartNewDbDataAppender_Unlocked(currentDb.CurrentTransaction_Unlocked);

					// Tables are created inside the recording transaction so they commit together
					// with the recorded data.
					currentDbMetadata = new DbMetadata(currentDb.Connection_Unlocked, "metadata");
					currentDbMetadata.CreateTableIfMissing(currentDb.CurrentTransaction_Unlocked);
					currentDbData = new DbDataTable(currentDb.Connection_Unlocked);
					currentDbData.CreateTableIfMissing(currentDb.CurrentTransaction_Unlocked);
				}

				return true;
			}
			catch (Exception ex) {
				exception = ex;
				// Releases the file lock on failure so a later attempt can lock the file again.
				currentRecordingFile?.Dispose(false);
				currentRecordingFile = null;
			}

			FLog.Error("Failed to lock project file!", exception);

			// Only this exception type carries a message meant for the user; anything else is
			// treated as unexpected.
			var ioException = exception.FindFirstException<FileLocker.UserFacingIOException>();
			if (ioException == null) {
				throw new Exception("Failed to lock project file!", exception);
			}

			// Show a C# messagebox on the UI thread.
			WinFormsUtils.TryBeginInvokeIfRequired(
				MainForm.form,
				() => {
					try {
						MessageBox.Show(
							MainForm.form,
							ioException.OsErrorMessage,
							PullingView.Translations.Get("Error"),
							MessageBoxButtons.OK,
							MessageBoxIcon.Error
						);
					}
					catch (Exception ex2) {
						MainForm.HandleException(ex2);
					}
				},
				wait: false
			);

			return false;
		}

		/// <summary>
		/// The metadata, data and appender references are cleared first, so concurrent AppendToDB
		/// calls find a null appender and drop their data. After that, the file lock is released,
		/// the transaction is committed, the database is compacted and the connection is disposed.
		/// Commit and compaction failures are only logged, and currentDb is always nulled.
		/// </summary>
		private void ReleaseProjectFile_Unlocked() {
			currentDbMetadata = null;
			currentDbData = null;
			CurrentDbStreamAppender = null;
			CurrentDbDataAppender = null;
			
			try {
				currentRecordingFile?.Dispose();
			}
			catch {
				// Ignore.
			}
			finally {
				currentRecordingFile = null;
			}

			try {
				currentDb?.CommitWithoutRenewal_Unlocked();
			}
			catch (Exception ex) {
				FLog.Warn("Failed to commit database!", ex);
			}

			// Could fail if a lot of disk space was used.
			try {
				if (currentDb != null) {
					var conn = currentDb.Connection_Unlocked;
					SqliteUtils.Compact(conn);
				}
			}
			catch (Exception ex) {
				FLog.Warn("Failed to compact database!", ex);
			}

			try {
				currentDb?.Dispose();
			}
			finally {
				currentDb = null;
			}
		}
		
		/// <summary>
		/// Recording means a file is locked. The setter does nothing when the value is unchanged,
		/// and a failed start leaves it false.
		/// </summary>
		bool IsRecording {
			get {
				lock (sqliteSync) {
					return currentRecordingFile != null;
				}
			}
			set {
				DebugLog.PrintLine("set_IsRecording lock");
				lock (sqliteSync) {
					DebugLog.PrintLine("set_IsRecording start");

					if (IsRecording == value) {
						return;
					}

					if (value) {
						StartRecording_Unlocked();
					}
					else {
						StopRecording_Unlocked();
					}
				}
			}
		}
		
		/// <summary>
		/// Full path of the locked recording file, or null when not recording.
		/// </summary>
		internal String CurrentRecordingFilePath {
			get {
				lock (sqliteSync) {
					return currentRecordingFile?.FullPath;
				}
			}
		}


		/// <summary>
		/// Returns without broadcasting anything if the lock fails. On success the file's metadata
		/// is rebuilt from memory and its data table is emptied before any datapoint is recorded.
		/// </summary>
		private void StartRecording_Unlocked() {
			FLog.Debug("RECORDING START");

			// Lock the file before attempting any recording-related actions.
			var filePath = currentPath();
			if (!TryLockProjectFile_Unlocked(filePath)) {
				return;
			}

			messageQueue.Broadcast(new CMessage<string, bool>("collector_reports_recording", true));

			// RESET

			current_inclino = null;
			current_force = null;
			current_filename = filePath;

			lock (sqliteSync) {
				ResetFileMetadataOnRecordingStart_Locked();
				currentDbData?.Clear(currentDb?.CurrentTransaction_Unlocked);
			}

			messageQueue.Broadcast(new CMessage<string, string>("collector_reporting_filename", current_filename));
			// No point in telling current Tara values, because we don't know guarantee anything connected for which we could set Tara again.
		}

		/// <summary>
		/// Reached only from the IsRecording setter when a recording is running, so currentDb is
		/// set. Queued bytes and datapoints must be flushed and compressed before
		/// ReleaseProjectFile_Unlocked, because that method nulls the appenders and closes the
		/// transaction.
		/// </summary>
		void StopRecording_Unlocked() {
			FLog.Debug("RECORDING STOP");
			
			DebugLog.PrintLine("StopRecording start");

			// Sometimes we want to keep recording for a while after this function is called,
			// so we must take care to not change state that is used while recording.

			DebugLog.PrintLine("AppendEnqueuedBytesToDbStreamsIfRequired_Unlocked()");
			AppendEnqueuedBytesToDbStreamsIfRequired_Unlocked(currentDb!.CurrentTransaction_Unlocked);
			DebugLog.PrintLine("CompressAllDbByteStreams_Unlocked()");
			CompressAllDbByteStreams_Unlocked(currentDb.CurrentTransaction_Unlocked);
			DebugLog.PrintLine("SetLastSaveTime_Locked()");
			SetLastSaveTime_Locked();
			DebugLog.PrintLine("SetRinstrumUnits_Locked()");
			SetRinstrumUnits_Locked();
			
			DebugLog.PrintLine("AppendEnqueuedDatapointsToDbDataTableIfRequired_Unlocked()");
			AppendEnqueuedDatapointsToDbDataTableIfRequired_Unlocked(currentDb.CurrentTransaction_Unlocked);
			DebugLog.PrintLine("CompressDataTable_NotLocked()");
			// Moves the data table contents into the "data.json" entry inside the same transaction
			// before the final commit.
			CompressDataTable_NotLocked();

			DebugLog.PrintLine("ReleaseProjectFile_Unlocked()");
			ReleaseProjectFile_Unlocked();

			messageQueue.Broadcast(new CMessage<string, bool>("collector_reports_recording", false));
			messageQueue.Broadcast(new CMessage<string, string>("collector_reports_savedone", current_filename));
		
			DebugLog.PrintLine("StopRecording end");
		}

		void CompressDataTable_NotLocked() {
			// Allow back and forth transitions between file format and data table, using the very same data table in memory.
			currentDbData?.MoveAllToFile("data.json", true, currentDb?.CurrentTransaction_Unlocked, true);
		}

		/// <summary>
		/// Runs on the timer thread. With numSeconds going 9, 10, 11, only the call that sees 10
		/// goes on, so a save is requested about every ten seconds. The commit itself happens later
		/// on the worker thread through the queued message, which puts the commit on the same
		/// thread as the other database writes.
		/// </summary>
		void OptionallyCommitSqliteDb_CalledEverySecond_Locked() {
			try {
				var numSecondsCopy = Interlocked.Increment(ref numSeconds);

				if (numSecondsCopy % 10 != 0) {
					return; // Only periodically commit.
				}

				if (currentDb == null) {
					return; // Not recording.
				}

				// Skip if the worker thread is very busy doing something else (e.g. in Rinstrum serial port write loop
				// or WinRT bluetooth write loop w/ Dlen etc.), or any other case with a lot of backscatter.
				if (Interlocked.CompareExchange(ref isPeriodicSaveScheduled, 1, 0) == 0) {
					DebugLog.PrintLine("OptionallyCommitSqliteDb enqueue");
					messageQueue.Add(name, new JObject(new JProperty("msg", "periodic_project_save")));
				}
				else {
					DebugLog.PrintLine("OptionallyCommitSqliteDb skip");
				}
			}
			catch (Exception ex) {
				HandleSqliteAppendError(ex);
			}
		}

		/// <summary>
		/// Handled on the worker thread for "periodic_project_save". Both queues are flushed into
		/// the current transaction, which is then committed and replaced by a new one.
		/// </summary>
		void PerformPeriodicProjectSave() {
			try {
				lock (sqliteSync) {
					if (currentDb == null) {
						return; // Not recording.
					}
					AppendEnqueuedBytesToDbStreamsIfRequired_Unlocked(currentDb.CurrentTransaction_Unlocked);
					AppendEnqueuedDatapointsToDbDataTableIfRequired_Unlocked(currentDb.CurrentTransaction_Unlocked);
					currentDb.CommitAndBegin_Unlocked();
				}
			}
			catch (Exception ex) {
				HandleSqliteAppendError(ex);
			}
			finally {
				// Reset in finally, also on error or when not recording, so the next tenth tick
				// can schedule again.
				Interlocked.Exchange(ref isPeriodicSaveScheduled, 0);
			}
		}
		
		internal static void StopIfRecording() {
			Instance.IsRecording = false;
		}

		/// <summary>
		/// Latest reading per device since the last emitted datapoint; checkDataPoint sets these
		/// back to null.
		/// </summary>
		JObject? current_inclino = null;
		JObject? current_inclino2 = null;
		JObject? current_force = null;
		JObject? current_dlen = null;

		/// <summary>
		/// Falls back to "untitled" for null or empty names. Each change broadcasts the resulting
		/// project path.
		/// </summary>
		string file_basename {
			get {
				if (m_file_basename != null && m_file_basename != "") {
					return m_file_basename;
				}
				return "untitled";
			}
			set {
				if (m_file_basename != value) {
					m_file_basename = value;
					messageQueue.Broadcast(new CMessage<string, string>("collector_reporting_filename", currentPath()));
				}
			}
		}

		/// <summary>
		/// Written only from "meta_name" through Util.Filenameize.
		/// </summary>
		string m_file_basename = "untitled";
		string current_filename;
		/// <summary>
		/// Set from the status-change messages: a device counts as alive unless its status is
		/// NoData. checkDataPoint waits for a reading from every alive device.
		/// </summary>
		bool inclino_isalive = false;
		bool inclino2_isalive = false;
		bool force_isalive = false;
		bool dlen_isalive = false;

		/// <summary>
		/// Null means the user's Personal folder is used.
		/// </summary>
		string m_collector_dir;
		
		string collector_dir {
			get {
				if (m_collector_dir != null) {
					return m_collector_dir;
				}
				return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}
			// Each change is broadcast as a setting to persist and as a new project path.
			set {
				if (m_collector_dir != value) {
					m_collector_dir = value;
					messageQueue.Broadcast(new CMessage<string, string, string>("settings_set", "collector_dir", m_collector_dir));
					messageQueue.Broadcast(new CMessage<string, string>("collector_reporting_filename", currentPath()));
				}
			}
		}

		/// <summary>
		/// Falls back to the Personal folder when the directory is not writable, reporting the
		/// error first. A counter starting at 2 is then appended without a separator until no .pul
		/// file exists: with untitled.pul present the result is untitled2.pul, and with that
		/// present too, untitled3.pul.
		/// </summary>
		string currentPath() {
			if (!Util.isDirWriteable(collector_dir)) {
				messageQueue.Broadcast(new CMessage<string, string>("collector_reports_error", "Access denied: " + collector_dir));
				collector_dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}
			string path = Path.Combine(collector_dir, file_basename); // no ext, the project file always has ext .pul
			string new_path = path;
			var i = 2;
			while (File.Exists(new_path + ".pul")) {
				new_path = path + String.Format("{0}", i++);
			}
			return new_path + ".pul";
		}
		
		/// <summary>
		/// Set by the constructor and used by StopIfRecording.
		/// </summary>
		internal static CollectorModule Instance = null;

		public CollectorModule() {
			if (Instance == null) {
				Instance = this;
			}
			else {
				throw new InvalidOperationException("There may be at most one instance of this type!");
			}

			name = "collector";

			memoryMetadataConnection = SqliteUtils.CreateConnectionFromMemory();
			memoryDbMetadata = new DbMetadata(memoryMetadataConnection, "metadata");
			memoryDbMetadata.CreateTableIfMissing();
			// The memory store gets its defaults here, so later recordings have something to copy
			// in.
			ResetAllMetadata_Locked();

			// The tick handler does nothing once the application is exiting.
			SharedTimers.AddTickHandler(SharedTimers.INTERVAL_1SEC, () => {
				if (IsApplicationExiting) {
					return;
				}
				
				OptionallyCommitSqliteDb_CalledEverySecond_Locked();
			});
		}
		
		/// <summary>
		/// Worker loop; it returns when the queue yields null at application exit. Every message is
		/// handled on this thread, including the periodic saves it queues to itself.
		/// </summary>
		public override void Run() {
			var processed_count = 0;
			var sw_message_total = Stopwatch.StartNew();
			var messageProcessingDurationsPerMessage = new Dictionary<string, TimeSpan>(StringComparer.Ordinal);

			while (true) {
				var msg = messageQueue.Get_BlockUntilMessageOrAppExit();

				if (msg == null) {
					return;
				}

				if (DebugLog.IsEnabled) {
					processed_count++;
					// With debug logging on, every 1000 messages it logs the total handling time
					// per message name, sorted and padded, then starts counting again.
					if (processed_count >= 1000) {
						var sb = new StringBuilder();
						sb.AppendLine(Invariant($"{1000} collector messages processed"));

						var maxKeyLength = messageProcessingDurationsPerMessage.Keys.Any() ? messageProcessingDurationsPerMessage.Keys.Max(k => k.Length) : 0;
						foreach (var pair in messageProcessingDurationsPerMessage.OrderBy(pair => pair.Key)) {
							sb.AppendLine(Invariant($"{pair.Key.PadRight(maxKeyLength, ' ')}: {(int)Math.Round(pair.Value.TotalMilliseconds)} ms"));
						}

						sb.Append(Invariant($"total collector time: {(int)Math.Round(messageProcessingDurationsPerMessage.Values.Select(ts => ts.TotalMilliseconds).Sum())} ms"));
						DebugLog.PrintLine(sb.ToString().Trim());

						processed_count = 0;
						messageProcessingDurationsPerMessage.Clear();
					}

					// Restarted before handling so the elapsed time added below covers only this
					// message.
					sw_message_total.Restart();
				}

				msg.whenString("msg", val => {
					switch (val) {
						case "user_sets_collector_dir":
							collector_dir = (string)msg.message["val"];
							break;
						case "meta_name":
							var basename = (string)msg.message["val"];
							file_basename = Util.Filenameize(basename);
							break;
						case "settings_response":
							if (!msg.hasKey("collector_dir")) break;
							collector_dir = (string)msg.message["collector_dir"];
							break;
						case "user_starts_collector":
							IsRecording = true;
							break;
						case "user_stops_collector":
							IsRecording = false;
							break;
						case "inclino_data":
							// Readings flagged out of range, or arriving while not recording, are
							// dropped. originator tells the two inclinometers apart, and readings
							// from any other originator are ignored.
							if ((bool)msg.message["outofrange"] || !IsRecording)
								break;

							JObject item = new JObject();

							item = new JObject();
							item["val"] = msg.message["distance"];
							item["raw"] = (string)msg.message["raw"];
							item["timestamp"] = DateTime.Now.ToString("o");
							if (msg.originator=="inclino") {
								current_inclino = item;
								checkDataPoint();
							} else if (msg.originator == "inclino2") {
								current_inclino2 = item;
								checkDataPoint();
							}
							break;
						case "inclino_tara":
							// Two decimals in invariant culture: x 1.234 and y -0.5 give
							// "1.23;-0.50".
							if (msg.originator=="inclino")
								SetMetadata_Locked("inclino_tara", Invariant($"{(float)msg.message["x"]:0.00};{(float)msg.message["y"]:0.00}"));
							else if (msg.originator == "inclino2")
								SetMetadata_Locked("inclino2_tara", Invariant($"{(float)msg.message["x"]:0.00};{(float)msg.message["y"]:0.00}"));
							break;
						case "force_data":
							// The force value is stored as "val", and the message's "extra" field
							// is stored as "raw".
							if (!IsRecording)
								break;
							current_force = new JObject();
							current_force["val"] = msg.message["val"];
							current_force["raw"] = msg.message["extra"];
							current_force["timestamp"] = DateTime.Now.ToString("o");
							checkDataPoint();
							break;
						case "force_tara":
							SetMetadata_Locked("force_tara", ((float)msg.message["val"]).ToString(CultureInfo.InvariantCulture));
							break;
						case "dlen_data":
							// && binds tighter than ||, so the reading is dropped only when both
							// channels overflow or when not recording. With only ch1 overflowing,
							// val1 is stored as null and val2 comes from val2_um.
							if ((msg.message?["ch1_um_overflow"]?.Value<bool>() ?? false) && (msg.message?["ch2_um_overflow"]?.Value<bool>() ?? false) || !IsRecording)
								break;
							current_dlen = new JObject();
							current_dlen["val1"] = msg.message?["ch1_um_overflow"]?.Value<bool>() ?? false ? null : msg.message["val1_um"];
							current_dlen["val2"] = msg.message?["ch2_um_overflow"]?.Value<bool>() ?? false ? null : msg.message["val2_um"];
							// Uses "extraLDC" when the message has no "extra".
							current_dlen["raw"] = msg.message["extra"] ?? msg.message["extraLDC"];
							current_dlen["timestamp"] = DateTime.Now.ToString("o");
							checkDataPoint();
							break;
						case "dlen_tara":
							SetMetadata_Locked("dlen_tara", Invariant($"{(float)msg.message["val1"]:0.00};{(float)msg.message["val2"]:0.00}"));
							break;
						case "user_new_meta":
							ClearUserMetadataOnly_Locked();
							break;
	
						// special filtered messages
						case "inclino_status_change":
							// Any originator other than "inclino2" updates the first
							// inclinometer's flag.
							var value = DeviceStatusTracker.Parse(msg.message["status"].ToString());
							if (msg.originator == "inclino2") {
								inclino2_isalive = value != DeviceStatusTracker.Status.NoData;
							} else {
								inclino_isalive = value != DeviceStatusTracker.Status.NoData;
							}
							break;
						case "force_status_change":
							value = DeviceStatusTracker.Parse(msg.message["val"].ToString());
							force_isalive = value != DeviceStatusTracker.Status.NoData;
							break;
						case "dlen_status_change":
							value = DeviceStatusTracker.Parse(msg.message["val"].ToString());
							dlen_isalive = value != DeviceStatusTracker.Status.NoData;
							break;
						
						case "periodic_project_save":
							PerformPeriodicProjectSave();
							break;
					}

					// These run after the switch as well as the generic "meta_" handling below. A
					// null species deletes the key and updates last_save_time; the generic handler
					// then deletes it again. A non-null species removes drag_factor and
					// elastic_limit, which are then missing until they are set again.
					if (val == "meta_tree_species_id" && IsNull(msg.message["val"])) {
						DeleteMetadata_Locked("tree_species_id");
						SetLastSaveTime_Locked();
					}
					else if (val == "meta_tree_species_id" && !IsNull(msg.message["val"])) {
						DeleteMetadata_Locked("drag_factor");
						DeleteMetadata_Locked("elastic_limit");
					}

					// Strips the prefix, so "meta_tree_species_id" sets "tree_species_id".
					// "meta_name" is handled by the switch and also stored here as "name"; a bare
					// "meta_" is ignored.
					if (val.Length > 5 && val.Substring(0, 5) == "meta_") {
						var metadataKey = val.Substring(5, val.Length - 5);
						SetMetadata_Locked(metadataKey, msg.message["val"]);
						SetLastSaveTime_Locked();
					}
				});

				// Only messages with a "msg" key are counted, keyed by that name.
				if (DebugLog.IsEnabled) {
					if (msg.message?.ContainsKey("msg") ?? false) {
						TimeSpan sw_message_elapsed = sw_message_total.Elapsed;
						var name = (string)msg.message["msg"];
						messageProcessingDurationsPerMessage.TryGetValue(name, out TimeSpan oldTime);
						messageProcessingDurationsPerMessage[name] = oldTime + sw_message_elapsed;
					}
				}
			}
		}

		/// <summary>
		/// The appender is bound to the given transaction, which is the recording's current one.
		/// </summary>
		private void StartNewDbStreamAppender_Unlocked(SqliteTransaction transaction) {
			CurrentDbStreamAppender = DbByteStreamAppender.Begin_Unlocked(currentDb.Connection_Unlocked, transaction);
		}

		private void StartNewDbDataAppender_Unlocked(SqliteTransaction transaction) {
			CurrentDbDataAppender = DbDataAppender.Begin_Unlocked(currentDb.Connection_Unlocked, transaction);
		}

		/// <summary>
		/// Enqueue data to stream iff we're currently recording.
		/// </summary>
		/// <param name="stream_name">Stream name</param>
		/// <param name="timestamp">Timestamp of data creation. Usually DateTime.UtcNow.</param>
		/// <param name="data">Byte data (not a copy).</param>
		internal void AppendToDB_IfRecording(String stream_name, in DateTime timestamp, byte[] data, bool bytesUsedAfterwards) {
			if (data == null || data.Length == 0) {
				return;
			}

			CurrentDbStreamAppender?.Enqueue(stream_name, data, bytesUsedAfterwards, timestamp);
		}

		/// <summary>
		/// Enqueue a copy of data to stream iff we're currently recording.
		/// </summary>
		/// <param name="stream_name">Stream name</param>
		/// <param name="timestamp">Timestamp of data creation. Usually DateTime.UtcNow.</param>
		/// <param name="buffer">Source buffer.</param>
		/// <param name="startIndex">Start index within <paramref name="buffer"/> to copy.</param>
		/// <param name="count">Number of bytes to copy.</param>
		internal void AppendCopyToDB_IfRecording(String stream_name, in DateTime timestamp, byte[] buffer, int startIndex, int count) {
			// Unlike the overload above, this one does not check for an empty range before passing
			// it on.
			CurrentDbStreamAppender?.EnqueueCopy(stream_name, buffer, startIndex, count, timestamp);
		}

		/// <summary>
		/// Dropped when not recording; the queued datapoint is written at the next periodic save or
		/// at stop.
		/// </summary>
		internal void AppendToDB_IfRecording(JObject datapoint) {
			CurrentDbDataAppender?.Enqueue(datapoint);
		}

		/// <summary>
		/// Moves everything queued so far into the stream tables within the given transaction.
		/// </summary>
		private void AppendEnqueuedBytesToDbStreamsIfRequired_Unlocked(SqliteTransaction transaction) {
			// dbStreamAppender can be null when the appl starts without recording.
			CurrentDbStreamAppender?.AppendToStreams_Unlocked(transaction);
		}

		private void AppendEnqueuedDatapointsToDbDataTableIfRequired_Unlocked(SqliteTransaction transaction) {
			// dbDataAppender can be null when the appl. starts without recording.
			CurrentDbDataAppender?.AppendToDataTable_Unlocked(transaction);
		}

		/// <summary>
		/// Streams are compressed in place; judging by the option names, the uncompressed copy is
		/// deleted when compression is smaller and unused entries are purged.
		/// </summary>
		private void CompressAllDbByteStreams_Unlocked(SqliteTransaction transaction) {
			var dbByteStreams = new DbByteStreams(currentDb.Connection_Unlocked); // Lightweight struct.
			dbByteStreams.CreateTablesIfMissing(transaction);
			dbByteStreams.CompressAllStreams(DbCompressionOptions.DeleteUncompressedIfCompressionWins | DbCompressionOptions.PurgeUnusedEntries, transaction);
		}

		/// <summary>
		/// CompareExchange with null, null is an atomic read with a full fence, and Exchange is an
		/// atomic write, so device threads can read the appender without taking sqliteSync.
		/// </summary>
		private DbByteStreamAppender? CurrentDbStreamAppender {
			get => Interlocked.CompareExchange(ref _currentDbStreamAppender, null, null);
			set => Interlocked.Exchange(ref _currentDbStreamAppender, value);
		}

		private DbDataAppender? CurrentDbDataAppender {
			get => Interlocked.CompareExchange(ref _currentDbDataAppender, null, null);
			set => Interlocked.Exchange(ref _currentDbDataAppender, value);
		}

		/// <summary>
		/// Reports to MainForm at most once per interval and only logs otherwise. Errors at minute
		/// 0, 5 and 10 are reported, logged and reported. The caller's file, member and line are
		/// passed on to either target.
		/// </summary>
		private void HandleSqliteAppendError(Exception ex, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) {
			var now = DateTime.UtcNow;
			lock (lastSqliteAppendErrorSync) {
				var doWarn = (now - lastSqliteAppendErrorTime) >= MinSqliteAppendErrorReportInterval;
				if (doWarn) {
					lastSqliteAppendErrorTime = now;
					MainForm.HandleException(ex, message: null, file, member, line);
				}
				else {
					// We still don't want to eat errors without a trace.
					FLog.Error("Unhandled sqlite stream exception!", ex, file, member, line);
				}
			}
		}
		
		/// <summary>
		/// A datapoint is emitted only once every alive device has a reading since the last one.
		/// With the inclinometer and force alive and dlen not, an inclinometer reading returns
		/// early and the next force reading emits both. With no device alive, every reading is
		/// emitted alone. The datapoint is always broadcast but recorded only during a recording,
		/// and all readings are then cleared.
		/// </summary>
		public void checkDataPoint() {
			if (inclino_isalive && current_inclino == null)
				return;
			if (inclino2_isalive && current_inclino2 == null)
				return;
			if (dlen_isalive && current_dlen == null)
				return;
			if (force_isalive && current_force == null)
				return;
			var obj = new JObject();
			if (current_inclino != null)
				obj["inclino"] = current_inclino;
			if (current_inclino2 != null)
				obj["inclino2"] = current_inclino2;
			if (current_force != null)
				obj["force"] = current_force;
			if (current_dlen != null)
				obj["dlen"] = current_dlen;
			if (IsRecording) { // DO NOT RECORD VALUES IF NOT RECORDING
				AppendToDB_IfRecording(obj);
			}
			messageQueue.Broadcast(new CMessage<string, JObject>("collector_reporting_data", obj));
			current_inclino = null;
			current_inclino2 = null;
			current_force = null;
			current_dlen = null;
		}
	}
}
