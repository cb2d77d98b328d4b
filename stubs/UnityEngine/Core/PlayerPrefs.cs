// Stand-in for the Unity engine (UnityEngine.PlayerPrefs): a JSON file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object s_Lock = new object();
        static Dictionary<string, object> s_Values;
        static string s_File;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); } }

        // Loads lazily, and again when persistentDataPath changed.
        static Dictionary<string, object> Values
        {
            get
            {
                string file = FilePath;
                if (s_Values != null && s_File == file) return s_Values;
                s_File = file;
                s_Values = new Dictionary<string, object>();
                if (File.Exists(file))
                {
                    using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        {
                            JsonProperty typed = default;
                            foreach (JsonProperty x in p.Value.EnumerateObject()) typed = x;
                            switch (typed.Name)
                            {
                                case "i": s_Values[p.Name] = typed.Value.GetInt32(); break;
                                case "f": s_Values[p.Name] = typed.Value.GetSingle(); break;
                                case "s": s_Values[p.Name] = typed.Value.GetString(); break;
                            }
                        }
                }
                return s_Values;
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (s_Lock) return Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        }
        static void Set(string key, object value)
        {
            // In this stub each Set writes the whole file straight away, and so do DeleteKey and
            // DeleteAll. Unity keeps changes in memory and writes them to disk on Save or when the
            // application quits.
            lock (s_Lock) { Values[key] = value; Save(); }
        }

        public static int GetInt(string key) { return Get(key, 0); }
        public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
        public static float GetFloat(string key) { return Get(key, 0f); }
        public static float GetFloat(string key, float defaultValue) { return Get(key, defaultValue); }
        public static string GetString(string key) { return Get(key, string.Empty); }
        public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? string.Empty); }
        public static bool HasKey(string key) { lock (s_Lock) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) { Values.Remove(key); Save(); } }
        public static void DeleteAll() { lock (s_Lock) { Values.Clear(); Save(); } }

        public static void Save()
        {
            lock (s_Lock)
            {
                Dictionary<string, object> values = Values;
                using (var stream = new MemoryStream())
                {
                    using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                    {
                        w.WriteStartObject();
                        foreach (var pair in values)
                        {
                            w.WriteStartObject(pair.Key);
                            if (pair.Value is int i) w.WriteNumber("i", i);
                            else if (pair.Value is float f) w.WriteNumber("f", f);
                            else w.WriteString("s", (string)pair.Value);
                            w.WriteEndObject();
                        }
                        w.WriteEndObject();
                    }
                    File.WriteAllBytes(s_File, stream.ToArray());
                }
            }
        }
    }
}
