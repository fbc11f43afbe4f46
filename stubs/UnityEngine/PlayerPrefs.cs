// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Kept in memory; Save writes them to PlayerPrefs.json beside the build output.</summary>
    public static class PlayerPrefs
    {
        private static readonly string _file = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
        private static Dictionary<string, int> _values;

        private static Dictionary<string, int> Values => _values ??= File.Exists(_file)
            ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_file))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out int v) ? v : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(Values));

        // A new start sees only what was saved, as a new process would.
        internal static void Reload() => _values = null;
    }
}
