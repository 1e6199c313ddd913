/*
 * Holds the user's settings as one lazily loaded, process-wide instance, stored as JSON in a
 * SyriVan folder under the roaming application data folder. The first read of Instance calls Load,
 * which returns an object with the property defaults whenever the file is missing, unreadable or
 * not valid JSON. Changes made on the instance reach disk only when Save or Reset is called.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriVan.Shared.Configuration
{
    public class AppSettings
    {
        private static AppSettings? _instance;
        
        public static AppSettings Instance
        {
            get
            {
                // ??= runs Load only while the field is null, so every later read returns the same
                // object.
                _instance ??= Load();
                return _instance;
            }
        }

        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SyriVan", "settings.json");

        public string Theme { get; set; }  = "Light";
        public string LastServerUrl { get; set; } = "wss://relay.service.example/ws";
        public bool RememberServerUrl { get; set; } = true;
        public int ScreenCaptureQuality { get; set; } = 75;
        public int ScreenCaptureFps { get; set; } = 30;

        /// <summary>
        /// The attribute lets System.Text.Json build instances through this private constructor, so
        /// the initializers run first and any property absent from the file keeps its default.
        /// </summary>
        [JsonConstructor]
        private AppSettings() { }

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // A file holding only the JSON literal null deserializes to null and is
                    // replaced by defaults here.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch { }
            return new AppSettings();
        }

        /// <summary>Returns false when the settings could not be written.</summary>
        public bool Save()
        {
            try
            {
                // The folder is created on the first save if it does not exist yet; any failure
                // while creating it or writing the file makes Save return false.
                var dir = Path.GetDirectoryName(SettingsPath);
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsPath, json);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The defaults here repeat the property initializers and must be kept in step with them;
        /// Reset also saves to disk and returns whether that worked.
        /// </summary>
        public bool Reset()
        {
            Theme = "Light";
            LastServerUrl = "wss://relay.service.example/ws";
            RememberServerUrl = true;
            ScreenCaptureQuality = 75;
            ScreenCaptureFps = 30;
            return Save();
        }
    }
}
