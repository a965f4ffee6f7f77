// Stand-in for Unity's PlayerPrefs: typed int/float/string preferences kept in <persistentDataPath>/PlayerPrefs.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        /// <summary>
        /// Every access takes this lock, so other threads can read and write preferences here,
        /// while Unity throws when PlayerPrefs is used off the main thread.
        /// </summary>
        static readonly object gate = new object();
        static Dictionary<string, object> values;   // int, float or string
        static string loadedFrom;
        static bool dirty;

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Get(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue) => Get(key, out object v) && v is string s ? s : defaultValue;

        public static bool HasKey(string key) => Get(key, out _);

        public static void Save()
        {
            lock (gate)
            {
                Load();
                Write();
            }
        }

        // The lead's frame loop calls this when the application quits (Unity writes the preferences then).
        internal static void Internal_Flush()
        {
            lock (gate)
            {
                if (values != null && dirty) Write();
            }
        }

        // Forgets what is in memory; the next use reads the file again (for tests that change persistentDataPath).
        internal static void Internal_Reload()
        {
            lock (gate)
            {
                values = null;
                loadedFrom = null;
                dirty = false;
            }
        }

        /// <summary>
        /// Unity keeps preferences in a platform store, such as the registry on Windows or a plist
        /// on macOS, and not in a JSON file under persistentDataPath.
        /// </summary>
        internal static string Internal_FilePath => Path.Combine(Application.persistentDataPath, FileName);

        static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                Load();
                values[key] = value;
                dirty = true;
            }
        }

        static bool Get(string key, out object value)
        {
            value = null;
            if (key == null) return false;
            lock (gate)
            {
                Load();
                return values.TryGetValue(key, out value);
            }
        }

        // Lazily reads the file the first time (and again if persistentDataPath was pointed elsewhere).
        static void Load()
        {
            string path = Internal_FilePath;
            if (values != null && path == loadedFrom) return;
            values = new Dictionary<string, object>();
            loadedFrom = path;
            dirty = false;
            if (!File.Exists(path)) return;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path)))
                {
                    JsonElement root = document.RootElement;
                    if (root.TryGetProperty("ints", out JsonElement ints))
                        foreach (JsonProperty p in ints.EnumerateObject())
                            if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int i)) values[p.Name] = i;
                    if (root.TryGetProperty("floats", out JsonElement floats))
                        foreach (JsonProperty p in floats.EnumerateObject())
                            if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetSingle(out float f)) values[p.Name] = f;
                            else if (p.Value.ValueKind == JsonValueKind.String &&
                                float.TryParse(p.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) values[p.Name] = f;
                    if (root.TryGetProperty("strings", out JsonElement strings))
                        foreach (JsonProperty p in strings.EnumerateObject())
                            if (p.Value.ValueKind == JsonValueKind.String) values[p.Name] = p.Value.GetString();
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                values.Clear();   // an unreadable file counts as no preferences, as a corrupt store does in Unity
            }
        }

        static void Write()
        {
            string path = loadedFrom;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
            using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                json.WriteStartObject();
                WriteGroup<int>(json, "ints", (w, k, v) => w.WriteNumber(k, v));
                WriteGroup<float>(json, "floats", (w, k, v) =>
                {
                    if (float.IsFinite(v)) w.WriteNumber(k, v);
                    else w.WriteString(k, v.ToString("R", CultureInfo.InvariantCulture));   // NaN/Infinity have no JSON number
                });
                WriteGroup<string>(json, "strings", (w, k, v) => w.WriteString(k, v));
                json.WriteEndObject();
            }
            File.Move(temp, path, true);
            dirty = false;
        }

        static void WriteGroup<T>(Utf8JsonWriter json, string name, Action<Utf8JsonWriter, string, T> write)
        {
            json.WriteStartObject(name);
            foreach (KeyValuePair<string, object> pair in values)
                if (pair.Value is T typed) write(json, pair.Key, typed);
            json.WriteEndObject();
        }
    }
}
