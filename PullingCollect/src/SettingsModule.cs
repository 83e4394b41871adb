/*
 * Keeps application settings as a JSON object in settings.json under the app data folder. Run
 * first makes sure the folder exists and the file parses, writing the default text otherwise, then
 * loads it. It then serves queue messages in a loop until app exit. settings_set replaces one key
 * and marks the object dirty only when the content changed. settings_get broadcasts a copy with a
 * default collector_dir, and settings_save writes the object back only while it is dirty.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PullingCollect
{
	class SettingsModule : AbstractModule
	{
		static string default_settings = @"
        {
            
            
        }    
        ".Replace("'", "\"");

		static string appdir = MainForm.GetAppDataDirPath();
		static string settings_path = System.IO.Path.Combine(appdir, "settings.json");

		JObject settings = null;
		bool dirtyflag = false;

		public SettingsModule() : base()
		{
			name = "settings";
		}

		public bool createDir(string path)
		{
			if (!Directory.Exists(path))
			{
				DirectoryInfo di = Directory.CreateDirectory(path);
				return true;
			}
			return false;
		}

		public override void Run()
		{
			bool dircreated = createDir(appdir);

			var settingsFileExists = File.Exists(settings_path);
			bool fileValid = false;
			if (settingsFileExists)
			{
				try
				{
					// Parsed only to check validity; only a JsonReaderException marks the file
					// invalid, and other errors propagate out of Run.
					JObject settings = JObject.Parse(System.IO.File.ReadAllText(settings_path));
					fileValid = true;
				}
				catch (JsonReaderException)
				{
					// Invalid file
				}
			}

			if (!settingsFileExists || !fileValid)
			{
				// FileMode.Create truncates any existing file. The default text is trimmed line by
				// line, empty lines are dropped, the rest are joined with CRLF and written as raw
				// characters with no length prefix.
				using (FileStream fileStream = File.Open(settings_path, FileMode.Create))
				{
					using (BinaryWriter writer = new BinaryWriter(fileStream))
					{
						var lines = Array.ConvertAll(default_settings.Split('\n'), X => X.Trim());
						String result = String.Join("\r\n", lines.Where(X => X != "").ToArray());

						writer.Write(result.ToArray());
					}

				}
			}

			settings = JObject.Parse(System.IO.File.ReadAllText(settings_path));

			while (true)
			{
				var msg = messageQueue.Get_BlockUntilMessageOrAppExit();
				if (msg == null) return;

				msg.whenString("msg", (val) =>
				{
					switch (val)
					{
						case "settings_set":

							if (msg.hasKey("key") && msg.hasKey("val"))
							{
								var key = (string)msg.message["key"];
								var val2 = msg.message["val"];

								// Works on a deep copy so the old and new objects can be compared.
								// An existing key is removed first because JObject.Add throws on a
								// duplicate property name.
								var newobj = JObject.FromObject(settings.DeepClone());

								if (newobj.Property(key) != null) newobj.Remove(key);
								newobj.Add(key, val2);

								if (JToken.DeepEquals(settings.Root, newobj.Root) == false)
								{
									Console.WriteLine("dirtyflag");
									settings = newobj;
									dirtyflag = true;
								}
							}

							break;
						case "settings_get":

							Console.WriteLine("received settings_get");

							var newobj2 = JObject.FromObject(settings.DeepClone());

							// The default is added only to the outgoing copy, never to the stored
							// settings; it is the user's Personal (Documents) folder.
							if (newobj2.Property("collector_dir") == null)
							{
								newobj2["collector_dir"] = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
							}

							newobj2.Add("msg", "settings_response");

							messageQueue.Broadcast(newobj2, null);

							break;

						case "settings_save":

							if (dirtyflag && settings != null)
							{
								// When the file cannot be opened, TryCreateFile returns null and
								// dirtyflag stays true, so the next settings_save tries again.
								using (FileStream fileStream = TryCreateFile(settings_path))
								{
									if (fileStream != null)
									{
										using (BinaryWriter writer = new BinaryWriter(fileStream))
										{
											var json = JsonConvert.SerializeObject(settings);
											writer.Write(json.ToCharArray());
											dirtyflag = false;
										}
									}
								}
							}

							break;
					}
				});

			}
		}

		/// <summary>
		/// Swallows every error and returns null, which the caller treats as "skip this save".
		/// </summary>
		private static FileStream TryCreateFile(string filePath)
		{
			try
			{
				return File.Open(filePath, FileMode.Create);
			}
			catch { }

			return null;
		}
	}
}
