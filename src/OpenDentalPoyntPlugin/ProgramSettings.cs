/*
 * Keeps settings as one JSON object of string keys and string values. Every get and every save
 * rereads the whole file under a single lock, so a save is a read-modify-write of the full
 * dictionary. Bools and DateTimes are stored as text and parsed back, falling to false or
 * DateTime.MinValue when the text does not parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace OpenDentalPoyntPlugin
{
    /// <summary>
    /// The machine-wide settings, shared by every user of this PC, as against the per-user
    /// Properties settings. They are kept in one file under the machine-wide application data
    /// folder, in Moolah. A key never saved reads as "", false and DateTime.MinValue.
    /// </summary>
    public static class ProgramSettings
    {
        private static readonly string settingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Moolah", "settings.json");
        /// <summary>
        /// Serializes reads and writes only among threads of this process.
        /// </summary>
        private static readonly object fileLock = new object();

        public static string GetString(string key)
        {
            lock (fileLock)
            {
                // A key stored as JSON null also reads as empty.
                return Read().TryGetValue(key, out string value) && value != null ? value : "";
            }
        }

        public static bool GetBool(string key)
        {
            return bool.TryParse(GetString(key), out bool value) && value;
        }

        public static DateTime GetDateTime(string key)
        {
            return DateTime.TryParse(GetString(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value)
                ? value : DateTime.MinValue;
        }

        public static void Save(string key, string value)
        {
            lock (fileLock)
            {
                Dictionary<string, string> settings = Read();
                settings[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
                File.WriteAllText(settingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
        }

        public static void Save(string key, bool value)
        {
            // Writes "True" or "False", which GetBool parses back case-insensitively.
            Save(key, value.ToString());
        }

        public static void Save(string key, DateTime value)
        {
            // The round-trip "o" form keeps ticks and Kind, which GetDateTime restores through
            // RoundtripKind.
            Save(key, value.ToString("o", CultureInfo.InvariantCulture));
        }

        private static Dictionary<string, string> Read()
        {
            if (!File.Exists(settingsFile))
            {
                return new Dictionary<string, string>();
            }
            // A file holding only null deserializes to null, hence the empty fallback.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settingsFile))
                ?? new Dictionary<string, string>();
        }
    }
}
