// Part of the stand-in for the Unity engine (not Unity): PlayerPrefs, kept in a JSON file under persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "playerprefs.json";
        static Dictionary<string, int> s_Ints;
        static string s_LoadedFrom;

        static string FilePath() { return Path.Combine(Application.persistentDataPath, FileName); }

        static Dictionary<string, int> Ints()
        {
            string path = FilePath();
            // Prefs are tied to the current persistentDataPath and are reloaded from disk when
            // that path changes, which drops unsaved values; Unity's own store does not depend on
            // that path.
            if (s_Ints != null && s_LoadedFrom == path) return s_Ints;
            s_Ints = new Dictionary<string, int>();
            s_LoadedFrom = path;
            if (!File.Exists(path)) return s_Ints;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
                    foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int value)) s_Ints[p.Name] = value;
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs file could not be read: " + e.Message); }
            return s_Ints;
        }

        public static int GetInt(string key, int defaultValue) { int v; return Ints().TryGetValue(key, out v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { Ints()[key] = value; }

        public static void Save()
        {
            Dictionary<string, int> values = Ints();
            using (MemoryStream ms = new MemoryStream())
            {
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (KeyValuePair<string, int> kv in values) w.WriteNumber(kv.Key, kv.Value);
                    w.WriteEndObject();
                }
                File.WriteAllBytes(FilePath(), ms.ToArray());
            }
        }

        // Unity also writes the prefs when the application quits.
        internal static void SaveIfLoaded() { if (s_Ints != null) Save(); }

        internal static void Reset()
        {
            s_Ints = null;
            s_LoadedFrom = null;
        }
    }
}
