/*
 * Stores settings objects as indented JSON files and reads them back, falling back to fresh
 * defaults when a file is missing, unreadable or older than a requested version. Load builds on
 * TryLoad and Save; outdated files are replaced, not migrated. OpenFile makes sure a file exists,
 * then passes its path to Utils.StartProcess.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Callaro.RhinoCore
{
    [Serializable]
    class Settings
    {
        /// <summary>
        /// Load compares this with its version argument; a lower stored value discards the file's
        /// contents.
        /// </summary>
        public int SettingsVersion;

        private static ILogger Log = LogFactory.CreateLogger<Settings>();

        public static T Load<T>(string path, int version = 0) where T : Settings, new()
        {
            if (TryLoad<T>(path, out var loaded))
            {
                // Example: the file stores 1 and the caller asks for 2, so every stored value is
                // dropped, and defaults stamped 2 are written and returned.
                if (loaded.SettingsVersion < version)
                {
                    var updated = new T();
                    updated.SettingsVersion = version;

                    if (Save(updated, path))
                    {
                        Log.LogInformation("Overwrote configuration file with a new version");
                    }

                    // Returned even when Save fails, so callers still get the new defaults.
                    return updated;
                }

                return loaded;
            }
            else
            {
                // Unlike the outdated case, nothing is written here, so the file on disk is left
                // as it was.
                Log.LogDebug("Existing settings file unable to load. A new configuration will be used.");

                var defaultSettings = new T();
                defaultSettings.SettingsVersion = version;

                return defaultSettings;
            }
        }

        public static bool TryLoad<T>(string path, out T loaded) where T : Settings, new()
        {
            if (!File.Exists(path))
            {
                loaded = default(T);
                return false;
            }

            try
            {
                var settings = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                loaded = settings;
                // JSON that is the literal null deserializes to null and counts as a failure.
                return settings != null;
            }
            catch
            {
                loaded = default(T);

                return false;
            }
        }

        public static void OpenFile<T>(string path) where T : Settings, new()
        {
            if (!File.Exists(path))
            {
                // The new file keeps SettingsVersion 0, so a later Load with a higher version
                // replaces it.
                Save(new T(), path);
            }

            Settings.StartProcess(path);
        }

        public static bool Save<T>(T settings, string path) where T : Settings, new()
        {
            var data = JsonConvert.SerializeObject(settings, Formatting.Indented);
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            try
            {
                File.WriteAllText(path, data);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool StartProcess(string url)
        {
            return Utils.StartProcess(url);
        }
    }
}
