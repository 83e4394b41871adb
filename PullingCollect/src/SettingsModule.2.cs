/*
 * Owns the settings JSON file in the app data directory and serves it over the module message
 * queue. Run first ensures the directory exists and that settings.json holds valid JSON, rewriting
 * it from the built-in template otherwise. It then loads the file and loops on messages until app
 * exit. settings_set replaces one top-level key and marks the settings dirty only if the result
 * differs. settings_get broadcasts a copy with a default collector_dir, and settings_save, sent
 * each second by the scheduler module, writes the file only when dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Zennorio.Bluetooth.Reflection;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace PullingCollect
{
    internal class SettingsModule : AbstractModule
    {
        /// <summary>
        /// Before writing, the template is split into lines, each line is trimmed and blank ones
        /// are dropped; any single quote is turned into a double quote.
        /// </summary>
        private static String default_settings =
        @"
        {
            
            
        }    
        ".Replace("'", "\"");

        /// <summary>
        /// Static, so the app data path and settings path are resolved once, when the class is
        /// first used.
        /// </summary>
        private static string appdir = MainForm.GetAppDataDirPath();
        private static string settings_path = Path.Combine(appdir, "settings.json");

        /*
        Constructor
        */

        public SettingsModule() : base()
        {
            this.name = "settings";
        }

        /*
        Create directory if it does not exist
        */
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
            // create app dir to send settings to
            bool state_new_appdir = createDir(appdir);
            bool state_appdir_file = File.Exists(settings_path);
            bool state_appdir_json_valid = false;
            if (state_appdir_file)
            {
                // check if file is valid json
                try
                {
                    // Parsing only validates here; the parsed object is discarded and the file is
                    // read again after any rewrite. Only JsonReaderException marks the file
                    // invalid.
                    JObject.Parse(File.ReadAllText(settings_path));
                    state_appdir_json_valid = true;
                }
                catch (JsonReaderException)
                {
                }
            }

            // create file if it does not exist or is not valid json
            if (!state_appdir_file || !state_appdir_json_valid)
            {
                // FileMode.Create truncates an invalid existing file before the template is
                // written.
                using (FileStream fs = File.Open(settings_path, FileMode.Create))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    var json_array = Array.ConvertAll<string, string>(default_settings.Split('\n'), X => X.Trim());
                    string json_string = string.Join("\r\n", json_array.Where(X => X != ""));
                    // BinaryWriter.Write(char[]) writes the characters without a length prefix, so
                    // the file holds plain JSON text.
                    writer.Write(json_string.ToArray());
                }
            }

            // read in settings file
            this.settings = JObject.Parse(File.ReadAllText(settings_path));
            // loop waiting for messages
            while (true)
            {
                // wait for new message, filter irrelevant ones
                var msg = this.messageQueue.Get_BlockUntilMessageOrAppExit();
                if (msg == null)
                {
                    break;
                }

                msg.whenString("msg", val =>
                {
                    if (val == "settings_set")
                    {
                        // Messages missing key or val are ignored.
                        if (msg.hasKey("key") && msg.hasKey("val"))
                        {
                            // apply settings
                            string setting_name = (string)msg.message["key"];
                            JToken setting_val = (JToken)msg.message["val"];
                            // Works on a deep copy so this.settings is replaced only on a real
                            // change. Setting a key to the value it already has leaves dirtyflag
                            // unchanged, so no save is triggered.
                            JObject new_settings = JObject.FromObject(this.settings.DeepClone());
                            if (new_settings.Property(setting_name) != null)
                            {
                                new_settings.Remove(setting_name);
                            }

                            new_settings.Add(setting_name, setting_val);
                            if (!JToken.DeepEquals(this.settings.Root, new_settings.Root))
                            {
                                Console.WriteLine("dirtyflag");
                                this.settings = new_settings;
                                this.dirtyflag = true;
                            }
                        }
                    }
                    else if (val == "settings_get")
                    {
                        Console.WriteLine("received settings_get");
                        // return settings
                        var _settings_dict = JObject.FromObject(this.settings.DeepClone());
                        // collector_dir falls back to the user's Personal folder in the reply
                        // only; the stored settings are not changed.
                        if (_settings_dict.Property("collector_dir") == null)
                        {
                            _settings_dict["collector_dir"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        }
                        _settings_dict.Add("msg", "settings_response");
                        this.messageQueue.Broadcast(_settings_dict, null);
                    }
                    else if (val == "settings_save")
                    {
                        // automatically save settings
                        if (this.dirtyflag && this.settings != null)
                        {
                            // TryCreateFile returns null when the file cannot be opened; then
                            // nothing is written and dirtyflag stays set, so the next
                            // settings_save message retries.
                            using (FileStream fs = TryCreateFile(settings_path))
                            {
                                if (fs != null)
                                using (BinaryWriter writer = new BinaryWriter(fs))
                                {
                                    // Serialized without indentation, unlike the template's line
                                    // layout.
                                    string dataAsJson = JsonConvert.SerializeObject(this.settings);
                                    writer.Write(dataAsJson.ToCharArray());

                                    dirtyflag = false;
                                }
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Swallows every open failure, e.g. a locked file, and returns null.
        /// </summary>
        private static FileStream TryCreateFile(string filePath)
        {
            try
            {
                return File.Open(filePath, FileMode.Create);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null until Run loads the file; settings_save checks for that.
        /// </summary>
        private JObject settings;
        private bool dirtyflag;
    }
}
