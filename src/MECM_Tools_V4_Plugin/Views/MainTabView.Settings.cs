/*
 * The settings that every screen reads and saves, kept as a JSON object of named strings in a file
 * in the user's application-data folder, so that the next start reads them back. The file is read
 * on every call, so a value saved by one screen is what the next read by any screen returns. This
 * part needs no WPF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MECM_Tools_V4_Plugin.Views
{
    public partial class MainTabView
    {
        internal static string SettingsPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MECM_Tools_V4_Plugin",
            "settings.json");

        public static T GetSetting<T>(string key, T defaultValue)
        {
            return ReadSettings().TryGetValue(key, out string value) ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
        }

        public static bool SaveSettings(params (string Key, string Value)[] settings)
        {
            Dictionary<string, string> stored = ReadSettings();
            foreach (var (key, value) in settings)
            {
                stored[key] = value;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }

        private static Dictionary<string, string> ReadSettings()
        {
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath))
                : new Dictionary<string, string>();
        }
    }
}
