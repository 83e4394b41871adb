using Zennorio.Streams.Sqlite;
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zennorio.Taxonomy2;
using UnitsNet;
using System.Text.RegularExpressions;
using System.Globalization;
using MathNet.Numerics.Statistics;
using Zennorio.Log;
using PullingCollect;
using System.Text;
using System.Data.Common;
using System.IO.Compression;
using Zennorio.Utils;

namespace PullingView {
	internal class ProjectFile {
		/// <summary>
		/// The project's only store. It reaches disk only when SaveMemoryDatabaseToFile_Locked
		/// backs it up into a file connection.
		/// </summary>
		private readonly SqliteConnection memDB;
		private readonly DbMetadata dbMetadata;
		private readonly DbFiles dbFiles;
		private readonly DbDataTable dbData;
		/// <summary>
		/// Set by MarkAsChanged after any real write and cleared by TrySaveTo after a successful
		/// save. Read and written only under syncLock.
		/// </summary>
		private bool _hasChanged;

		// Caches
		private JArray cachedData;

		/// <summary>
		/// Stored file names for the biomechanics data. SetEN1991Biomech writes the JSON
		/// GZIP-compressed and the image bytes uncompressed.
		/// </summary>
		private const string BiomechJsonFileName = "en1991_biomech.json";
		private const string BiomechImageFileName = "en1991_biomech.image";

		// Additional file handling
		private FileLocker lockedFile;

		/// <summary>
		/// Monitor locks are re-entrant, so nested calls work while it is held. Set calls
		/// GetString, and GetData and the import methods take it again inside their callers' locks.
		/// </summary>
		private readonly object syncLock = new object();

		/// <summary>
		/// Blank project: a fresh memory database with the three tables created. No lockedFile is
		/// set, so HasLockedFile stays false until the first TrySaveTo.
		/// </summary>
		private ProjectFile() {
			this.memDB = SqliteUtils.CreateConnectionFromMemory();

			this.dbMetadata = new DbMetadata(this.memDB, "metadata");
			this.dbMetadata.CreateTableIfMissing(transaction: null);

			this.dbFiles = new DbFiles(this.memDB);
			this.dbFiles.CreateTableIfMissing(transaction: null);

			this.dbData = new DbDataTable(this.memDB);
			this.dbData.CreateTableIfMissing(null);
		}
		/// <summary>
		/// Used for loaded projects. The connection may already hold tables copied from a SQLite
		/// file, which CreateTableIfMissing leaves intact. JSON-based loads pass an empty
		/// connection, which gets the tables here. Both arguments are required.
		/// </summary>
		private ProjectFile(SqliteConnection memConnection, FileLocker _lockedFile) {
			this.memDB = memConnection ?? throw new ArgumentNullException(nameof(memConnection));

			this.dbMetadata = new DbMetadata(this.memDB, "metadata");
			this.dbMetadata.CreateTableIfMissing(transaction: null);

			this.dbFiles = new DbFiles(this.memDB);
			this.dbFiles.CreateTableIfMissing(transaction: null);

			this.dbData = new DbDataTable(this.memDB);
			this.dbData.CreateTableIfMissing(null);

			this.lockedFile = _lockedFile ?? throw new ArgumentNullException(nameof(_lockedFile));
		}



		internal static ProjectFile CreateNew() {
			return new ProjectFile();
		}
		/// <summary>
		/// Builds a project from an already parsed JSON object. Metadata keys are imported first,
		/// then the "data" array, then the classic uniform values are copied into the manual-entry
		/// keys. The biomechanics member is not read on this path.
		/// </summary>
		internal static ProjectFile FromLegacyProject(JObject obj, FileLocker lockedFile) {
			var result = new ProjectFile(
				memConnection: SqliteUtils.CreateConnectionFromMemory(),
				_lockedFile: lockedFile
			);
			result.ImportMetadataFromJson_Locked(obj);
			result.ImportDataFromJson_Locked(obj);
			result.ImportUniformManualEntryValuesFromClassicBiomech();
			return result;
		}

		//

		internal bool HasChanged {
			get {
				lock (this.syncLock) {
					return this._hasChanged;
				}
			}
			private set {
				lock (this.syncLock) {
					this._hasChanged = value;
				}
			}
		}
		/// <summary>
		/// Called by every Set overload and Remove, but only after a stored value actually changed.
		/// </summary>
		private void MarkAsChanged() {
			this.HasChanged = true;
		}
		internal void ClearHasChanged() {
			this.HasChanged = false;
		}

		//

		internal bool ContainsKey(string propertyName) {
			lock (this.syncLock) {
				return this.dbMetadata.ContainsKey(propertyName);
			}
		}
		/// <summary>
		/// Returns null for an absent key; a present key returns its stored text as is.
		/// </summary>
		internal string GetString(string propertyName) {
			lock (this.syncLock) {
				if (!this.dbMetadata.ContainsKey(propertyName)) {
					return null;
				}
				return this.dbMetadata.GetString(propertyName);
			}
		}
		/// <summary>
		/// Throws when dbMetadata yields no value for the key. The property getters below check
		/// ContainsKey first to avoid this.
		/// </summary>
		internal bool GetBoolean(string propertyName) {
			lock (this.syncLock) {
				bool? val = this.dbMetadata.GetBoolean(propertyName);
				if (!val.HasValue) {
					throw new ArgumentNullException("Json property \"" + propertyName + "\" was deleted!");
				}
				return val.Value;
			}
		}
		internal int GetInt32(string propertyName) {
			lock (this.syncLock) {
				int? val = this.dbMetadata.GetInt32(propertyName);
				if (!val.HasValue) {
					throw new ArgumentNullException("Json property \"" + propertyName + "\" was deleted!");
				}
				return val.Value;
			}
		}
		internal double GetDouble(string propertyName) {
			lock (this.syncLock) {
				double? val = this.dbMetadata.GetDouble(propertyName);
				if (!val.HasValue) {
					throw new ArgumentNullException("Json property \"" + propertyName + "\" was deleted!");
				}
				return val.Value;
			}
		}
		/// <summary>
		/// Converts the stored text back into a typed token via ToJValue_Unlocked, or returns null
		/// when the key is absent.
		/// </summary>
		private JToken GetJToken(string propertyName) {
			lock (this.syncLock) {
				if (!this.dbMetadata.ContainsKey(propertyName)) {
					return null;
				}
				return ToJValue_Unlocked(this.dbMetadata.GetString(propertyName));
			}
		}
		
		//

		private static JToken ToJValue_Unlocked(string rawMetadata) {
			bool isNumericString = ProjectFile.numericStringRegex.IsMatch(rawMetadata);
			bool isBoolean = string.Equals(rawMetadata, "true", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(rawMetadata, "false", StringComparison.OrdinalIgnoreCase);
			bool isRawNumeric = isNumericString || isBoolean;
			return JToken.Parse(isRawNumeric ? rawMetadata : ("\"" + rawMetadata + "\""));
		}

		//

		
		
		internal void Set(string propertyName, string value, bool markAsChanged = true) {
			// Strips one pair of surrounding quotes from the previous value before comparing, and
			// treats a null value as empty text. If "\"abc\"" is stored and value is "abc",
			// nothing is written and the changed flag stays as it was.
			lock (this.syncLock) {
				{
					string previous = this.GetString(propertyName);
					if (previous?.Length >= 2 && previous.First() == '"' && previous.Last() == '"') {
						previous = previous.Substring(1, previous.Length - 2);
					}
					if (string.Equals(previous, value ?? string.Empty, StringComparison.Ordinal)) {
						// skip updating as changes already exist
						return;
					}
				}

				this.dbMetadata.Set(propertyName, value ?? string.Empty);
				this.MarkAsChanged();
			}
		}
		/// <summary>
		/// A missing key reads as null, which never equals the new value, so the first write always
		/// stores and marks the project changed.
		/// </summary>
		internal void Set(string propertyName, bool value, bool markAsChanged = true) {
			lock (this.syncLock) {
				{
					bool? previous = this.dbMetadata.GetBoolean(propertyName);
					if (previous == value) {
						// skip updating as changes already exist
						return;
					}
				}

				this.dbMetadata.Set(propertyName, value);
				this.MarkAsChanged();
			}
		}
		internal void Set(string propertyName, int value, bool markAsChanged = true) {
			lock (this.syncLock) {
				{
					int? previous = this.dbMetadata.GetInt32(propertyName);
					if (previous == value) {
						// skip updating as changes already exist
						return;
					}
				}

				this.dbMetadata.Set(propertyName, value);
				this.MarkAsChanged();
			}
		}
		/// <summary>
		/// The lifted == is false for NaN against NaN, so writing NaN always rewrites the key and
		/// marks the project changed.
		/// </summary>
		internal void Set(string propertyName, double value, bool markAsChanged = true) {
			lock (this.syncLock) {
				{
					double? previous = this.dbMetadata.GetDouble(propertyName);
					if (previous == value) {
						// skip updating as changes already exist
						return;
					}
				}

				this.dbMetadata.Set(propertyName, value);
				this.MarkAsChanged();
			}
		}
		/// <summary>
		/// Marks the project changed only when Delete reports that a row was removed; removing an
		/// absent key returns false silently.
		/// </summary>
		internal bool Remove(string propertyName) {
			lock (this.syncLock) {
				if (!this.dbMetadata.Delete(propertyName)) {
					return false;
				}
				this.MarkAsChanged();
				return true;
			}
		}

		/// <summary>
		/// Builds a flat JSON object from every metadata row, converting each stored text through
		/// ToJValue_Unlocked.
		/// </summary>
		internal JObject ExportMetadataOnly() {
			var rootJson = new JObject();
			lock (this.syncLock) {
				foreach (KeyValuePair<string, string> pair in this.dbMetadata.ToList()) {
					// force_tara is always exported as a JSON string, whatever its text looks
					// like; the ForceTara getter can parse it back from a string.
					bool isForceTara = string.Equals(pair.Key, "force_tara", StringComparison.Ordinal);
					if (isForceTara) {
						rootJson.Add(new JProperty(pair.Key, pair.Value));
					} else {
						rootJson.Add(pair.Key, ProjectFile.ToJValue_Unlocked(pair.Value));
					}
				}
			}
			return rootJson;
		}

		//

		internal JArray GetData() {
			// The first call loads from the database; later calls return the same JArray instance,
			// so all callers share it.
			lock (this.syncLock) {
				if (this.cachedData == null) {
					this.cachedData = LoadDataFromDB_Locked();
				}
				return this.cachedData;
			}
		}
		/// <summary>
		/// The stored "data.json" holds JSON objects written one after another. Each becomes one
		/// element of the returned array.
		/// </summary>
		private JArray LoadDataFromDB_Locked() {
			SqliteLogging.LogBeginTransaction();
			using (SqliteTransaction transaction = this.memDB.BeginTransaction()) {
				JArray loadedData = null;
				try {
					if (this.dbFiles.Exists("data.json", true, out int fileId, transaction)) {
						this.dbFiles.Read(fileId, (Stream fileStream) => {
							using (StreamReader sr = Util.CreateStreamReader(fileStream, leaveOpen: false)) {
								using (JsonTextReader reader = Util.CreateJsonReader(sr, leaveOpen: false)) {
									// Without SupportMultipleContent the reader would stop after
									// the first top-level object.
									reader.SupportMultipleContent = true;
									loadedData = new JArray();
									while (reader.Read()) {
										JObject dataEntryJObject = JObject.Load(reader);
										loadedData.Add(dataEntryJObject);
									}
								}
							}
						}, transaction);
						return loadedData;
					}
				} catch {
					SqliteLogging.LogRollback();
					throw;
				}
				// Reached only when no "data.json" file exists; the empty transaction is committed
				// and the method returns null.
				SqliteLogging.LogCommit();
				using (SqliteLogging.BeginLogFileSizeDelta(this.memDB)) {
					transaction.Commit();
				}
			}
			return null;
		}
		/// <summary>
		/// Does nothing when json is null, has no "data" member, or that member is not a non-empty
		/// array. In those cases GetData later returns null.
		/// </summary>
		private void ImportDataFromJson_Locked(JObject json) {
			if (!(json?.GetPropertyValue("data") is JArray array) || array.Count == 0) {
				return;
			}
			lock (this.syncLock) {
				SqliteLogging.LogBeginTransaction();
				using (SqliteTransaction transaction = this.memDB.BeginTransaction()) {
					try {
						// Runs inside the transaction so that an exception rolls back any partly
						// written file before it is rethrown.
						DbDataTable.SaveAsFile(this.memDB, array, "data.json", true, true, out int dataFileId, transaction, true);
					} catch {
						SqliteLogging.LogRollback();
						throw;
					}
					SqliteLogging.LogCommit();
					using (SqliteLogging.BeginLogFileSizeDelta(this.memDB)) {
						transaction.Commit();
					}
				}
			}
		}

		//

		internal JObject GetEN1991Biomech(bool includeImage) {
			// Returns null when no biomechanics JSON is stored. The image is merged in as base64
			// text under "imageBase64" only when asked for and present.
			lock (this.syncLock) {
				if (!this.dbFiles.Exists(ProjectFile.BiomechJsonFileName, true, out int jsonFileId)) {
					return null;
				}

				JObject biomechJson = null;
				this.dbFiles.Read(
					jsonFileId,
					(Stream stream) => {
						biomechJson = Util.LoadJsonFromStream(stream, false);
					}
				);

				if (!includeImage || !this.dbFiles.Exists(ProjectFile.BiomechImageFileName, true, out int imageFileId)) {
					return biomechJson;
				}
				
				byte[] imageBytes = null;
				this.dbFiles.Read(
					imageFileId,
					(Stream stream) => {
						using (var br = new BinaryReader(stream)) {
							imageBytes = br.ReadBytes((int)stream.Length);
						}
					}
				);
				// An empty image file adds no "imageBase64" member.
				if (imageBytes?.Length > 0) {
					biomechJson["imageBase64"] = Convert.ToBase64String(imageBytes);
				}
				return biomechJson;
			}
		}
		/// <summary>
		/// Passing null deletes both stored files. Otherwise the image and the JSON are replaced in
		/// one transaction, so a failure keeps the previous pair.
		/// </summary>
		internal void SetEN1991Biomech(JObject obj, bool markProjectAsChanged) {
			lock (this.syncLock) {
				SqliteLogging.LogBeginTransaction();
				using (SqliteTransaction transaction = this.memDB.BeginTransaction()) {
					try {
						if (obj == null) {
							this.dbFiles.Delete(ProjectFile.BiomechJsonFileName, true, transaction);
							this.dbFiles.Delete(ProjectFile.BiomechImageFileName, true, transaction);

							SqliteLogging.LogCommit();
							using (SqliteLogging.BeginLogFileSizeDelta(this.memDB)) {
								transaction.Commit();
							}
							if (markProjectAsChanged) {
								this.MarkAsChanged();
							}
							return;
						}

						// process image
						const string imgKey = "imageBase64";
						JToken imgToken = obj[imgKey];

						// When the object has no "imageBase64" member, any previously stored image
						// is kept.
						if (imgToken != null) {
							using (var memStream = new MemoryStream(Convert.FromBase64String((string)imgToken))) {
								// Delete then Insert, because Insert adds a new file rather than
								// overwriting one with the same name.
								this.dbFiles.Delete(ProjectFile.BiomechImageFileName, true, transaction);
								this.dbFiles.Insert(
									ProjectFile.BiomechImageFileName,
									memStream,
									DbCompressionOptions.Uncompressed,
									out int newImageFileId,
									transaction
								);
							}
						}

						// process json
						var newJson = new JObject();
						// Copies every member except the image text, which is stored separately as
						// bytes.
						foreach (JProperty p in obj.Properties()) {
							if (!string.Equals(p.Name, imgKey, StringComparison.Ordinal)) {
								newJson.Add(p.DeepClone());
							}
						}
						using (MemoryStream memStream = new MemoryStream()) {
							Util.SaveJsonToStream(newJson, memStream, leaveOpen: true, compactFormat: false);
							// Rewinds after writing so that Insert reads the JSON from its start.
							memStream.Position = 0;

							this.dbFiles.Delete(ProjectFile.BiomechJsonFileName, true, transaction);
							this.dbFiles.Insert(
								ProjectFile.BiomechJsonFileName,
								memStream,
								DbCompressionOptions.GZIP,
								out int newJsonFileId,
								transaction
							);
						}
					} catch {
						SqliteLogging.LogRollback();
						throw;
					}
					SqliteLogging.LogCommit();
					using (SqliteLogging.BeginLogFileSizeDelta(this.memDB)) {
						transaction.Commit();
						if (markProjectAsChanged) {
							this.MarkAsChanged();
						}
						return;
					}
				}
			}
		}
		/// <summary>
		/// Imports the "en1991_biomech" member only when it is a JSON object. SetEN1991Biomech then
		/// marks the project as changed.
		/// </summary>
		private void ImportEN1991BiomechFromJson_Locked(JObject json) {
			if (!(json?["en1991_biomech"] is JObject biomechJson)) {
				return;
			}
			this.SetEN1991Biomech(biomechJson, markProjectAsChanged: true);
		}

		//

		public string FilePath {
			// Null when the project has never been saved or its file was closed.
			get {
				lock (this.syncLock) {
					return this.lockedFile?.FullPath;
				}
			}
		}
		public bool HasLockedFile {
			get {
				lock (this.syncLock) {
					return this.lockedFile != null;
				}
			}
		}
		/// <summary>
		/// Disposes the lock and forgets it; calling it again with no file is a no-op.
		/// </summary>
		public void CloseLockedFile() {
			lock (this.syncLock) {
				this.lockedFile?.Dispose();
				this.lockedFile = null;
			}
		}
		/// <summary>
		/// Keeps the current lock when it already refers to filePath and reports it writable.
		/// Otherwise the old lock is closed before the new one is created. If creation throws,
		/// lockedFile stays null.
		/// </summary>
		private void EnsureFileLockedAndWritable_CreateIfNecessary(string filePath) {
			FileLocker.UserFacingIOException writeError = default(FileLocker.UserFacingIOException);
			lock (this.syncLock) {
				if (this.lockedFile?.PathEquals(filePath) == true) {
					if (this.lockedFile.IsFileWritable(ref writeError)) {
						// nothing to do here
						return;
					}
				}

				// close the currently locked file and try open the new one
				this.CloseLockedFile();
				this.lockedFile = CreateAndLockFile(filePath);
			}
		}
		/// <summary>
		/// Used both for the project's own file and for TrySaveCopyTo's temporary one. It asks for
		/// FileMode.Create with tryMoveExistingFile set and ReadWrite sharing.
		/// </summary>
		private static FileLocker CreateAndLockFile(string filePath) {
			return FileLocker.Lock(
				filePath: filePath,
				mode: FileMode.Create,
				simpleRollbackOnFail: false,
				simpleCommitOnSuccess: false,
				tryMoveExistingFile: true,
				tryLockExistingFile: false,
				shareMode: FileShare.ReadWrite
			);
		}

		//

		private void ImportMetadataFromJson_Locked(JObject json) {
			// Only top-level scalar members are imported; objects and arrays such as "data" are
			// skipped here. Raw is checked first because JRaw is itself a JValue and would
			// otherwise take the second branch.
			lock (this.syncLock) {
				foreach (JProperty p in json?.Properties() ?? Enumerable.Empty<JProperty>()) {
					JTokenType type = p.Value.Type;
					
					//

					if (type == JTokenType.Raw) {
						this.ImportMetadataPair(p.Name, (JRaw)p.Value);
					} else if (p.Value is JValue rawValue) {
						this.ImportMetadataPair(p.Name, rawValue);
					}
				}
			}
		}
		/// <summary>
		/// Works on the literal JSON text kept by LoadRawJsonFrom. Quoted strings are stored
		/// without their outer quotes, with inner escapes left as written. Numbers and booleans are
		/// stored as their exact text, so "1.50" keeps its trailing zero. A literal null parses to
		/// a Null token, matches neither branch, and stores nothing.
		/// </summary>
		private void ImportMetadataPair(string key, JRaw rawValue) {
			string strValue = rawValue.Value?.ToString();
			if (strValue == null) {
				// set this value to null
				this.dbMetadata.Set(key, (string)null);
				return;
			}
			// Parsing only classifies the text; the stored value is still the original text, not
			// the parsed value.
			JValue val = (JValue)JToken.Parse(strValue);
			if (val.Type == JTokenType.String) {
				if (strValue.Length >= 2 && strValue.First() == '"' && strValue.Last() == '"') {
					// regular old string where " is escaped with \" and surrounded by itself
					this.dbMetadata.Set(key, strValue.Substring(1, strValue.Length - 2));
					return;
				} else {
					// this string value is on a lower deminsion, pre-unwrap it
					this.ImportMetadataPair(key, val);
					return;
				}
			} else if (
				val.Type == JTokenType.Integer ||
				val.Type == JTokenType.Float ||
				val.Type == JTokenType.Boolean
			) {
				// is a number
				this.dbMetadata.Set(key, strValue);
			}
		}
		/// <summary>
		/// Used for values loaded by the normal JSON reader. Each type is written through the
		/// matching dbMetadata.Set overload, and dates are stored as their string form.
		/// </summary>
		private void ImportMetadataPair(string key, JValue value) {
			if (value.Type == JTokenType.Null) {
				// write null as the value
				this.dbMetadata.Set(key, (string)null);
			} else if (value.Type == JTokenType.String || value.Type == JTokenType.Date) {
				// regular old string
				this.dbMetadata.Set(key, (string)value);
			} else if (value.Type == JTokenType.Integer) {
				// integer
				this.dbMetadata.Set(key, (int)value);
			} else if (value.Type == JTokenType.Float) {
				// 64bit float
				this.dbMetadata.Set(key, (double)value);
			} else if (value.Type == JTokenType.Boolean) {
				// boolean
				this.dbMetadata.Set(key, (bool)value);
			}
		}
		/// <summary>
		/// First makes sure the project holds a writable lock on filePath, then writes the
		/// database. HasChanged is cleared only after both steps succeed. No exception escapes; any
		/// failure comes back through the out parameter.
		/// </summary>
		internal bool TrySaveTo(string filePath, out Exception exception) {
			try {
				this.EnsureFileLockedAndWritable_CreateIfNecessary(filePath);
			} catch (Exception e) {
				exception = e;
				return false;
			}

			try {
				this.SaveMemoryDatabaseToFile_Locked(this.lockedFile);
				this.ClearHasChanged();
				exception = null;
				return true;
			} catch (Exception e) {
				exception = e;
				return false;
			}
		}
		/// <summary>
		/// Writes through a temporary lock that is disposed afterwards. The project's own
		/// lockedFile is not changed and HasChanged is not cleared.
		/// </summary>
		internal bool TrySaveCopyTo(string filePath, out Exception exception) {
			try {
				using (FileLocker lockedFile = ProjectFile.CreateAndLockFile(filePath)) {
					this.SaveMemoryDatabaseToFile_Locked(lockedFile);
				}
				exception = null;
				return true;
			} catch (Exception e) {
				exception = e;
				return false;
			}
		}
		/// <summary>
		/// Any exception propagates to the Try* callers. Setting last_save_time happens before the
		/// backup, so the saved file contains the new timestamp.
		/// </summary>
		private void SaveMemoryDatabaseToFile_Locked(FileLocker lockedFile) {
			// First, check if we can create a new file in the destination location.
			using (lockedFile.SimulateCreate()) {
				// No error
			}

			lock (this.syncLock) {
				// Encode last_save_time as current UTC
				this.Set("last_save_time", Util.ToProjectTimeStamp(DateTime.UtcNow), false);

				// Compact the database before we write its contents to the database file
				SqliteUtils.Compact(this.memDB, "main");

				// Export the database into the specified destination
				using (var writerConnection = SqliteUtils.CreateConnectionFromFile(lockedFile.FullPath, false)) {
					this.memDB.BackupDatabase(writerConnection);
				}
			}

			// Having not ended with an exception is a sign that it was a success
		}
		/// <summary>
		/// Picks the format from the file's first bytes: the SQLite header, then the gzip header,
		/// and otherwise plain JSON. On success the project takes over lockedFile. On failure only
		/// the memory connection created here is disposed; the lock stays with the caller.
		/// </summary>
		internal static bool TryLoadFromFile(FileLocker lockedFile, out ProjectFile project, out Exception exception) {
			project = null;
			SqliteConnection memConnection = null;
			try {
				JObject rootJson;
				if (ProjectFile.HasSqliteHeader(lockedFile)) {
					using (SqliteConnection fileConnection = SqliteUtils.CreateConnectionFromFile(lockedFile.FullPath, true)) {
						// Rejects a SQLite file lacking the main database or its metadata and data
						// tables before anything is copied.
						ThrowIfSqliteSchemaInvalid(fileConnection);

						rootJson = null;
						memConnection = SqliteUtils.CreateConnectionFromMemory();
						// Copies the whole file database into memory; the file connection is
						// closed when this using block ends.
						fileConnection.BackupDatabase(memConnection);

						// update old compression methods
						var memByteStreams = new DbByteStreams(memConnection);
						memByteStreams.CreateTablesIfMissing(transaction: null);
						memByteStreams.CompressAllStreams(DbCompressionOptions.ZstandardMax, transaction: null);

						// update old compression methods
						var memData = new DbDataTable(memConnection);
						memData.CreateTableIfMissing(null);
						// Moves data-table rows into the "data.json" stored file that GetData
						// reads. rootJson stays null, so no JSON import follows for this format.
						memData.MoveAllToFile("data.json", true, null, true);
					}
				} else if (ProjectFile.HasGzipHeader(lockedFile)) {
					// Decompresses twice from the same raw stream: first a normal parse, then,
					// after rewinding, a raw parse that keeps scalar texts exactly as written.
					using (Stream rawFileStream = lockedFile.SimulateOpen(true, SeekOrigin.Begin)) {
						using (GZipStream decompressedReader = new GZipStream(rawFileStream, CompressionMode.Decompress, leaveOpen: true)) {
							rootJson = Util.LoadJsonFromStream(decompressedReader, false);
						}
						rawFileStream.Position = 0;
						using (GZipStream decompressedReader = new GZipStream(rawFileStream, CompressionMode.Decompress, leaveOpen: false)) {
							// The raw result replaces the normal one when it succeeds; if the raw
							// parse fails, the normal parse is kept.
							rootJson = TryLoadRawJson(decompressedReader, leaveOpen: false) ?? rootJson;
						}
						memConnection = SqliteUtils.CreateConnectionFromMemory();
					}
				} else {
					using (Stream rawFileStream = lockedFile.SimulateOpen(true, SeekOrigin.Begin)) {
						// Same two passes as the gzip branch, without decompression.
						rootJson = Util.LoadJsonFromStream(rawFileStream, true);
						rawFileStream.Position = 0;
						rootJson = TryLoadRawJson(rawFileStream, leaveOpen: true) ?? rootJson;
						memConnection = SqliteUtils.CreateConnectionFromMemory();
					}
				}
				
				project = new ProjectFile(memConnection, lockedFile);
				if (rootJson != null) {
					project.ImportMetadataFromJson_Locked(rootJson);
					project.ImportDataFromJson_Locked(rootJson);
					project.ImportEN1991BiomechFromJson_Locked(rootJson);
				}
				// Runs for every format, including SQLite files that had no JSON import.
				project.ImportUniformManualEntryValuesFromClassicBiomech();
				exception = null;
				return true;
			} catch (Exception e) {
				try {
					memConnection?.Dispose();
				} catch (Exception e2) {
					FLog.Error("Failed to close sqlite connection!", e2);
				}
				exception = e;
				return false;
			}
		}

		/// <summary>
		/// Throws FormatException listing the names actually found.
		/// </summary>
		private static void ThrowIfSqliteSchemaInvalid(SqliteConnection connection) {
			string[] databaseNames = SqliteUtils.GetDatabaseNames(connection);
			if (databaseNames?.Contains("main", StringComparer.Ordinal) != true) {
				throw new FormatException("Required database not found! (databases: " + string.Join(", ", databaseNames.Select(n => "\"" + n + "\"")) + ")");
			}
			string[] tableNames = SqliteUtils.GetTableNames(connection, "main");
			bool hasMetadataTable = tableNames?.Contains("metadata", StringComparer.Ordinal) == true;
			bool hasDataTable = tableNames?.Contains("data", StringComparer.Ordinal) == true;

			if (!hasMetadataTable || !hasDataTable) {
				throw new FormatException("Required table not found! (tables: " + string.Join(", ", tableNames.Select(n => "\"" + n + "\"")) + ")");
			}
		}

		/// <summary>
		/// Checks for the two-byte gzip magic number 0x1f 0x8b.
		/// </summary>
		private static bool HasGzipHeader(FileLocker lockedFile) {
			using (Stream stream = lockedFile.SimulateOpen(true, SeekOrigin.Begin)) {
				int a = stream.ReadByte();
				int b = stream.ReadByte();
				return a == 0x1f && b == 0x8b;
			}
		}
		/// <summary>
		/// Compares the first 16 bytes with SQLite's file header text, including its trailing NUL.
		/// A shorter file returns false when ReadByte yields -1.
		/// </summary>
		private static bool HasSqliteHeader(FileLocker lockedFile) {
			using (Stream stream = lockedFile.SimulateOpen(true, SeekOrigin.Begin)) {
				for (int i = 0; i < "SQLite format 3\0".Length; i++) {
					int x = stream.ReadByte();
					char expectedChar = "SQLite format 3\0"[i];
					if (x == -1 || x != expectedChar) {
						return false;
					}
				}
				return true;
			}
		}

		//

		private static JObject TryLoadRawJson(Stream uncompressedStream, bool leaveOpen) {
			try {
				return LoadRawJsonFrom(uncompressedStream, true);
			} catch {
				return null;
			}
		}
		/// <summary>
		/// Builds a flat object from the top level of the document. The opening brace is skipped
		/// because no property name is pending at that point.
		/// </summary>
		private static JObject LoadRawJsonFrom(Stream uncompressedStream, bool leaveOpen) {
			using (StreamReader sr = Util.CreateStreamReader(uncompressedStream, leaveOpen)) {
				using (JsonTextReader jtr = new JsonTextReader(sr)) {
					// Keeps date-looking strings as plain strings instead of converting them to
					// dates.
					jtr.DateParseHandling = DateParseHandling.None;

					// create a new json object and read each raw value directly
					var rootJson = new JObject();
					string propertyName = null;
					while (jtr.Read()) {
						if (jtr.TokenType == JsonToken.PropertyName) {
							propertyName = ((string)jtr.Value);
						} else if (propertyName != null) {
							// Scalars are captured as JRaw holding their literal text. Objects and
							// arrays are read whole by JToken.ReadFrom, which consumes their inner
							// property names, so those never reach the top-level loop.
							if (
								jtr.TokenType == JsonToken.Null ||
								jtr.TokenType == JsonToken.Float ||
								jtr.TokenType == JsonToken.Integer ||
								jtr.TokenType == JsonToken.String ||
								jtr.TokenType == JsonToken.Boolean
							) {
								JRaw newValue = JRaw.Create(jtr);
								rootJson.Add(
									new JProperty(
										propertyName,
										newValue
									)
								);
								propertyName = null;
							} else {
								JToken newValue = JToken.ReadFrom(jtr);
								rootJson.Add(
									new JProperty(
										propertyName,
										newValue
									)
								);
								propertyName = null;
							}
						}
					}
					return rootJson;
				}
			}
		}

		//

		public TaxonomyNode TreeSpecies {
			// Looks the stored integer id up in the latest taxonomy; an id with no node gives
			// whatever FindNode returns for it.
			get {
				if (!this.ContainsKey("tree_species_id")) {
					return null;
				}
				int val = this.GetInt32("tree_species_id");
				return LatestTaxonomy.GetOrWaitForDB().FindNode(val);
			}
			// Setting a species drops the legacy drag factor and elastic limit, so the Actual*
			// properties then take their values from the species. Setting null removes only the
			// id.
			set {
				if (value == null) {
					this.Remove("tree_species_id");
					return;
				}
				this.Set("tree_species_id", value.Id);

				// unset legacy properties
				this.LegacyDragFactor = null;
				this.LegacyElasticLimit = null;
			}
		}
		public Density? TreeSpeciesDensity_Rounded {
			get {
				return GetDensity_Rounded(this.TreeSpecies);
			}
		}
		/// <summary>
		/// Rounds to whole kg/m³ with Math.Round's default to-even rule, so 842.5 becomes 842 and
		/// 843.5 becomes 844.
		/// </summary>
		internal static Density? GetDensity_Rounded(TaxonomyNode treeSpecies) {
			if (treeSpecies != null) {
				return Density.FromKilogramsPerCubicMeter(Math.Round(treeSpecies.GreenWoodDensityKgPerM3));
			}
			return null;
		}
		/// <summary>
		/// The species' ElasticLimit is read as a percentage.
		/// </summary>
		public Ratio? TreeSpeciesElasticLimit {
			get {
				return this.TreeSpecies?.ElasticLimit is double val
					? Ratio.FromPercent(val)
					: (Ratio?)null;
			}
		}

		public bool Contains_UseDrawnImageForUniformBiomech {
			get {
				return this.ContainsKey("drawn_uniform_biomech");
			}
		}
		public bool UseDrawnImageForUniformBiomech {
			get {
				if (!this.ContainsKey("drawn_uniform_biomech")) {
					// generate uniform biomechanics areas based on image (default for new projects)
					return false;
				}
				return this.GetBoolean("drawn_uniform_biomech");
			}
			set {
				this.Set("drawn_uniform_biomech", value);
			}
		}

		/// <summary>
		/// Manual-entry values have their own keys, separate from the classic "crown_area",
		/// "center_height" and "wind_speed" keys below. Setting null removes the key.
		/// </summary>
		public double? ManualUniformCrownArea_SquareMeters {
			get {
				if (this.ContainsKey("manual_uniform_crown_area")) {
					return this.GetDouble("manual_uniform_crown_area");
				}
				return null;
			}
			set {
				if (value != null) {
					this.Set("manual_uniform_crown_area", value.Value);
				} else {
					this.Remove("manual_uniform_crown_area");
				}
			}
		}
		public double? ManualUniformCrownCenterHeight_Meters {
			get {
				if (this.ContainsKey("manual_uniform_crown_center_height")) {
					return this.GetDouble("manual_uniform_crown_center_height");
				}
				return null;
			}
			set {
				if (value != null) {
					this.Set("manual_uniform_crown_center_height", value.Value);
				} else {
					this.Remove("manual_uniform_crown_center_height");
				}
			}
		}
		public double? ManualUniformWindSpeed_MetersPerSecond {
			get {
				if (this.ContainsKey("manual_uniform_wind_speed")) {
					return this.GetDouble("manual_uniform_wind_speed");
				}
				return null;
			}
			set {
				if (value != null) {
					this.Set("manual_uniform_wind_speed", value.Value);
				} else {
					this.Remove("manual_uniform_wind_speed");
				}
			}
		}

		public double? UniformCrownArea_SquareMeters {
			get {
				if (this.ContainsKey("crown_area")) {
					return this.GetDouble("crown_area");
				}
				return null;
			}
			set {
				if (value != null) {
					this.Set("crown_area", value.Value);
				} else {
					this.Remove("crown_area");
				}
			}
		}

		public double? UniformCrownCenterHeight_Meters {
			get {
				if (this.ContainsKey("center_height")) {
					return this.GetDouble("center_height");
				} else {
					return null;
				}
			}
			set {
				if (value != null) {
					this.Set("center_height", value.Value);
				} else {
					this.Remove("center_height");
				}
			}
		}

		public double? UniformWindSpeed_MetersPerSecond {
			get {
				if (this.ContainsKey("wind_speed")) {
					return this.GetDouble("wind_speed");
				} else {
					return null;
				}
			}
			set {
				if (value != null) {
					this.Set("wind_speed", value.Value);
				} else {
					this.Remove("wind_speed");
				}
			}
		}
		/// <summary>
		/// Unit-typed view over the same "wind_speed" key; setting null removes it.
		/// </summary>
		public Speed? UniformWindSpeed {
			get {
				double? val = this.UniformWindSpeed_MetersPerSecond;
				if (val != null) {
					return Speed.FromMetersPerSecond(val.Value);
				}
				return null;
			}
			set {
				this.UniformWindSpeed_MetersPerSecond = value?.MetersPerSecond;
			}
		}

		/// <summary>
		/// Runs after every load. Unless drawn-image mode is on, each classic uniform value is
		/// copied into its manual key where that key is still empty. Each copy goes through a
		/// setter and so marks the project changed.
		/// </summary>
		private void ImportUniformManualEntryValuesFromClassicBiomech() {
			if (this.UseDrawnImageForUniformBiomech)
				return;

			if (
				!this.ManualUniformWindSpeed_MetersPerSecond.HasValue &&
				this.UniformWindSpeed_MetersPerSecond.HasValue
			) {
				this.ManualUniformWindSpeed_MetersPerSecond = this.UniformWindSpeed_MetersPerSecond;
			}
			if (
				!this.ManualUniformCrownArea_SquareMeters.HasValue &&
				this.UniformCrownArea_SquareMeters.HasValue
			) {
				this.ManualUniformCrownArea_SquareMeters = this.UniformCrownArea_SquareMeters;
			}
			if (
				!this.ManualUniformCrownCenterHeight_Meters.HasValue &&
				this.UniformCrownCenterHeight_Meters.HasValue
			) {
				this.ManualUniformCrownCenterHeight_Meters = this.UniformCrownCenterHeight_Meters;
			}
		}

		//

		public double? LegacyDragFactor {
			// Prefers "drag_factor" and falls back to the misspelled key found in some files.
			get {
				if (this.ContainsKey("drag_factor")) {
					return this.GetDouble("drag_factor");
				} else if (this.ContainsKey("drug_factor")) {
					// with typo
					return this.GetDouble("drug_factor");
				}
				return null;
			}
			// Always removes the misspelled key, so later reads see only "drag_factor".
			set {
				if (value != null) {
					this.Set("drag_factor", value.Value);
				} else {
					this.Remove("drag_factor");
				}
				// remove the spelling error too
				this.Remove("drug_factor");
			}
		}

		/// <summary>
		/// Stored in parts per thousand: a stored 2.5 reads back as 2.5 ‰, which is 0.25 %.
		/// </summary>
		public Ratio? LegacyElasticLimit {
			get {
				if (this.ContainsKey("elastic_limit")) {
					return Ratio.FromPartsPerThousand(this.GetDouble("elastic_limit"));
				}
				return null;
			}
			set {
				if (value != null) {
					this.Set("elastic_limit", value.Value.PartsPerThousand);
				} else {
					this.Remove("elastic_limit");
				}
			}
		}

		/// <summary>
		/// The species value, rounded to two decimals, wins over the legacy value whenever a
		/// species is set.
		/// </summary>
		public double? ActualDragFactor {
			get {
				return this.TreeSpecies is TaxonomyNode ts
					? Math.Round(ts.DragFactor_Wessolly, 2)
					: this.LegacyDragFactor;
			}
		}

		/// <summary>
		/// The species limit is rounded to three decimals of a percent, e.g. 0.12345 % becomes
		/// 0.123 %. Without a species, the legacy value is returned unrounded.
		/// </summary>
		public Ratio? ActualElasticLimit {
			get {
				Ratio? val = this.TreeSpeciesElasticLimit;
				if (val != null) {
					return Ratio.FromPercent(Math.Round(val.Value.Percent, 3));
				}
				return LegacyElasticLimit;
			}
		}

		public double? Elasto1HeightM {
			get {
				if (this.ContainsKey("denh1")) {
					return this.GetDouble("denh1");
				}
				return null;
			}
			set {
				if (value != null) {
					this.Set("denh1", value.Value);
				} else {
					this.Remove("denh1");
				}
			}
		}

		public double? Elasto2HeightM {
			get {
				if (this.ContainsKey("denh2")) {
					return this.GetDouble("denh2");
				}
				return null;
			}
			set {
				if (value != null) {
					this.Set("denh2", value.Value);
				} else {
					this.Remove("denh2");
				}
			}
		}

		/// <summary>
		/// Accepts a null, string, integer or float token. Strings may use a decimal comma: "1,5"
		/// becomes 1.5. An unparsable string returns null. Any other token type is logged and
		/// returns null.
		/// </summary>
		public float? ForceTara {
			get {
				if (!this.ContainsKey("force_tara")) {
					return null;
				}

				JToken val = this.GetJToken("force_tara");
				if (val.Type == JTokenType.Null) {
					return null;
				} else if (val.Type == JTokenType.String) {
					if (!float.TryParse(((string)val).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)) {
						return null;
					}
					return parsed;
				} else if (val.Type == JTokenType.Integer) {
					return (float)(int)val;
				} else if (val.Type == JTokenType.Float) {
					return (float)val;
				}
				FLog.Error("Failed to parse force_tara! (" + val.Type + ": \"" + val.ToString() + "\")");
				return null;
			}
		}

		/// <summary>
		/// Only text with a bracketed suffix is parsed: "2.4.1 (x)" gives 2.4.1, while "2.4.1"
		/// alone gives null. A prefix that Version.Parse rejects is logged and returns null.
		/// </summary>
		internal Version CollectorVersionNumber {
			get {
				if (!this.ContainsKey("collectorVersion")) {
					return null;
				}
				string str = this.GetString("collectorVersion");
				if (string.IsNullOrWhiteSpace(str)) {
					return null;
				}
				try {
					int bracketIndex = str.IndexOf('(');
					if (bracketIndex == -1) {
						// no bracketed suffix, we can't guarantee proper parsing
						return null;
					}
					return Version.Parse(str.Substring(0, bracketIndex).Trim());
				} catch (Exception e) {
					FLog.Warn("Failed to determine collector version! (raw string: \"" + str + "\")", e);
					return null;
				}
			}
		}

		/// <summary>
		/// With no stored unit, Autodetect is returned; otherwise the stored short name is mapped
		/// by RinstrumUnits.
		/// </summary>
		public RinstrumUnits.Units RinstrumForceUnit {
			get {
				if (!this.ContainsKey("rinstrum_units")) {
					// assuming this PullingCollect supports autodetect, discern from file
					return RinstrumUnits.Units.Autodetect;
				}
				string val = this.GetString("rinstrum_units");
				return RinstrumUnits.FromShortNameToValue(val);
			}
		}

		

		/// <summary>
		/// Works on a deep clone, so the caller's array is not modified. Only rows with both
		/// force.val and force.raw are looked at. Raw strings are parsed in the old format only.
		/// </summary>
		internal static JArray OldRinstrumForce_SignFix(JArray data) {
			// this should not modify the original data here in memory
			if (data == null) {
				throw new ArgumentNullException(nameof(data));
			}

			var newData = (JArray)data.DeepClone();
			
			// NaN means no previous row has been parsed yet, so the first parsed row is never
			// sign-flipped.
			float prevNewVal = float.NaN;
			foreach (JToken row in newData) {
				if (row?.GetPropertyValue("force")?.GetPropertyValue("val") is JToken _newForceValueToken) {

					if (row?.GetPropertyValue("force")?.GetPropertyValue("raw") is JToken _newForceRawToken) {
						// get the raw force string
						string newForceRawStr = _newForceRawToken.ToString();
						if (ProjectFile.TryParseRawRinstrumForce(newForceRawStr, out float val, tryNewFormat: false, autodetect_kn: true, autodetect_fmul: 1)) {

							// heuristic: force the sign to change even if the raw string has not changed sign
							if (!float.IsNaN(prevNewVal) &&
								prevNewVal < 0 &&
								val > 0 &&
								Math.Abs(prevNewVal + val) < 20 &&
								val > 80
							) {
								// add the minus automatically
								newForceRawStr = "-" + newForceRawStr;
								((JObject)((JObject)row).Property("force").Value).Property("raw").Value = newForceRawStr;

								prevNewVal = -val;
							} else {
								// use the parsed value from raw (no actual changes to sign)
								prevNewVal = val;
							}
						}
					}


				}
			}

			return newData;
		}
		/// <summary>
		/// For each row, the stored force plus force_tara is divided by the force parsed from the
		/// raw string with a multiplier of 1. For example, (9.9 + 0.1) / 100 = 0.1. The median of
		/// these ratios is returned, and 1 is returned when no ratio qualifies.
		/// </summary>
		internal static float DetectFMUL(JArray data, float force_tara) {
			// For detecting the mysterious FMUL value based on data values

			var candidates = new List<float>(data.Count);
			foreach (JToken row in data) {
				if (row?.GetPropertyValue("force")?.GetPropertyValue("val") is JToken _forceFloatVal) {

					if (row?.GetPropertyValue("force")?.GetPropertyValue("raw") is JToken _rawForceRaw) {
						// get the raw force string
						string rawForceStr = _rawForceRaw.ToString();
						if (ProjectFile.TryParseRawRinstrumForce(rawForceStr, out float float_force_kN_no_fmul, tryNewFormat: true, autodetect_kn: true, autodetect_fmul: 1)) {
							float x = ((float)_forceFloatVal + force_tara) / float_force_kN_no_fmul;
							// Skips rows whose raw force parsed as 0, since dividing by it gives
							// infinity or NaN.
							if (!float.IsNaN(x) && !float.IsInfinity(x)) {
								candidates.Add(x);
							}
						}
					}
				}
			}
			if (candidates.Count == 0) {
				return 1;
			}

			float fmul_calculated = candidates.Median();
			// Only a median within 0.097 to 0.103 is accepted; anything else falls back to 1.
			if (fmul_calculated < 0.097f || fmul_calculated > 0.103f) {
				// Magnitude diff too big, invalid value, use 1 instead
				return 1;
			}

			return fmul_calculated;
		}

		public string Name {
			get {
				if (this.ContainsKey("name")) {
					return this.GetString("name");
				} else {
					return null;
				}
			}
			set {
				// Null or empty text removes the key instead of storing an empty name.
				if (!string.IsNullOrEmpty(value)) {
					this.Set("name", value);
				} else {
					this.Remove("name");
				}
			}
		}

		public double? RopeHeightM {
			get {
				if (this.ContainsKey("rope_height")) {
					return this.GetDouble("rope_height");
				} else {
					return null;
				}
			}
			set {
				if (value != null) {
					this.Set("rope_height", value.Value);
				} else {
					this.Remove("rope_height");
				}
			}
		}

		public double? AnchorTreeLevelDiffM {
			get {
				if (this.ContainsKey("tree_anchor_level")) {
					return this.GetDouble("tree_anchor_level");
				} else {
					return null;
				}
			}
			set {
				if (value != null) {
					this.Set("tree_anchor_level", value.Value);
				} else {
					this.Remove("tree_anchor_level");
				}
			}
		}

		public double? AnchorTreeDistanceM {
			get {
				if (this.ContainsKey("tree_anchor_distance")) {
					return this.GetDouble("tree_anchor_distance");
				} else {
					return null;
				}
			}
			set {
				if (value != null) {
					this.Set("tree_anchor_distance", value.Value);
				} else {
					this.Remove("tree_anchor_distance");
				}
			}
		}

		//

		private static readonly Regex numericStringRegex = new Regex("^\\s*\\d+(\\.\\d+)?\\s*$", RegexOptions.Compiled | RegexOptions.Singleline);

		//

		internal static readonly Regex OldRinstrumRegex = new Regex("\\s*(?<sign>-?)\\s*(?<value>[\\d.+-]+)([A-Z])\\u0003\\u0002", RegexOptions.Compiled);

		// e.g: 0x02  -006.97kg  0x03
		internal static readonly Regex NewRinstrumRegex = new Regex("\\u0002(?<sign>-?)\\s+(?<value>[\\d.+-]+)([A-Z])\\u0003", RegexOptions.Compiled);

		/// <summary>
		/// One to three digits, a dot and exactly two decimals: "12.34" matches, while "12.3" and
		/// "1234.56" do not.
		/// </summary>
		internal static readonly Regex KnRinstrumRegex = new Regex("^\\d{1,3}\\.\\d\\d$", RegexOptions.Compiled);

		/// <summary>
		/// Returns false and NaN for text that no regex matches or whose value does not parse; any
		/// exception is also turned into false.
		/// </summary>
		private static bool TryParseRawRinstrumForce(string raw_str, out float val, bool tryNewFormat, bool autodetect_kn, float autodetect_fmul) {
			val = float.NaN;
			try {
				// The old format is tried first. The new format is tried only when tryNewFormat is
				// set and the old one did not match.
				Match match = ProjectFile.OldRinstrumRegex.Match(raw_str);
				if (!match.Success) {
					if (!tryNewFormat) {
						return false;
					}
					match = ProjectFile.NewRinstrumRegex.Match(raw_str);
					if (!match.Success) {
						return false;
					}
				}
				string str_val = match.Groups["value"].Value;
				if (!float.TryParse(str_val, NumberStyles.Float, CultureInfo.InvariantCulture, out val)) {
					return false;
				}
				// The sign comes from the separate sign group, so "-" before the digits flips the
				// parsed magnitude.
				float sign = match.Groups["sign"].Value == "-" ? -1f : 1f;
				// apply sign
				val = val * sign;

				// The multiplier is applied before the kN conversion. A value text matching
				// KnRinstrumRegex is then scaled by 1000 / 9.8084: "1.23" with multiplier 1 gives
				// about 125.40.
				if (autodetect_kn) {
					// apply FMUL to not screw up the FMUL value estimation algorithm by not applying it!
					val = val * autodetect_fmul;

					if (KnRinstrumRegex.Match(str_val).Success) {
						// convert rinstrum kN to N
						val = val * 1000f / 9.8084f;
					}
				}
				return true;
			} catch {
				val = float.NaN;
				return false;
			}
		}
	}
}
