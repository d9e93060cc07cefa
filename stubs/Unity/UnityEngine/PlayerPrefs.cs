// Stands in for Unity (UnityEngine.PlayerPrefs: small settings kept between runs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Key/value settings kept in "playerprefs.json" under Application.persistentDataPath. Loaded on first
    /// use and again whenever persistentDataPath changes; every change is written at once (Save writes too),
    /// onto the file as it stands then, so players on one machine keep each other's keys (as in the registry).
    /// A key holds one kind of value: asking for another kind gives the default.
    /// </summary>
    public static class PlayerPrefs
    {
        private const string FileName = "playerprefs.json";

        private enum Kind { Int, Float, String }

        private struct Entry
        {
            public Kind Kind;
            public int Int;
            public float Float;
            public string String;
        }

        private static readonly object gate = new object();
        private static Dictionary<string, Entry> entries;
        private static string loadedFrom;

        public static void SetInt(string key, int value) => Set(key, new Entry { Kind = Kind.Int, Int = value });
        public static void SetFloat(string key, float value) => Set(key, new Entry { Kind = Kind.Float, Float = value });
        public static void SetString(string key, string value) => Set(key, new Entry { Kind = Kind.String, String = value ?? "" });

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (gate)
            {
                return Load().TryGetValue(key, out Entry e) && e.Kind == Kind.Int ? e.Int : defaultValue;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (gate)
            {
                return Load().TryGetValue(key, out Entry e) && e.Kind == Kind.Float ? e.Float : defaultValue;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (gate)
            {
                return Load().TryGetValue(key, out Entry e) && e.Kind == Kind.String ? e.String : defaultValue;
            }
        }

        public static bool HasKey(string key)
        {
            lock (gate)
            {
                return Load().ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                entries = null;
                if (Load().Remove(key)) Write();
            }
        }

        /// <summary>Writes the settings file.</summary>
        public static void Save()
        {
            lock (gate)
            {
                entries = null;
                Load();
                Write();
            }
        }

        private static void Set(string key, Entry entry)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                entries = null;
                Load()[key] = entry;
                // This stub writes at once. Unity keeps changes in memory until Save or
                // application quit.
                Write();
            }
        }

        private static string PathNow() => Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>The entries of the current persistentDataPath, read from its file when that path changed.</summary>
        private static Dictionary<string, Entry> Load()
        {
            string path = PathNow();
            if (entries != null && loadedFrom == path) return entries;
            entries = new Dictionary<string, Entry>();
            loadedFrom = path;
            if (!File.Exists(path)) return entries;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    JsonElement v = p.Value;
                    if (v.ValueKind != JsonValueKind.Object || !v.TryGetProperty("type", out JsonElement t) || !v.TryGetProperty("value", out JsonElement val)) continue;
                    switch (t.GetString())
                    {
                        case "int": entries[p.Name] = new Entry { Kind = Kind.Int, Int = val.GetInt32() }; break;
                        case "float": entries[p.Name] = new Entry { Kind = Kind.Float, Float = float.Parse(val.GetString(), CultureInfo.InvariantCulture) }; break;
                        case "string": entries[p.Name] = new Entry { Kind = Kind.String, String = val.GetString() }; break;
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException || e is IOException)
            {
                Debug.LogWarning("[PlayerPrefs] Could not read " + path + ": " + e.Message);
            }
            return entries;
        }

        /// <summary>Writes all entries as {"key": {"type": ..., "value": ...}} (floats as round-trip strings).</summary>
        private static void Write()
        {
            string path = loadedFrom;
            var buffer = new MemoryStream();
            using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                var keys = new List<string>(entries.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    Entry e = entries[key];
                    w.WriteStartObject(key);
                    switch (e.Kind)
                    {
                        case Kind.Int: w.WriteString("type", "int"); w.WriteNumber("value", e.Int); break;
                        case Kind.Float: w.WriteString("type", "float"); w.WriteString("value", e.Float.ToString("R", CultureInfo.InvariantCulture)); break;
                        default: w.WriteString("type", "string"); w.WriteString("value", e.String); break;
                    }
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, buffer.ToArray());
            File.Move(temp, path, true);
        }
    }
}
