// Stand-in for Android.Content.ISharedPreferences / ISharedPreferencesEditor and Android.Preferences.PreferenceManager
// of the Android platform (Mono.Android). Each preferences file is a JSON file in the device folder
// (<device>/data/shared_prefs/<name>.json), written on Apply/Commit, so values survive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Android.App;
using Android.Runtime;

namespace Android.Content
{
    public interface ISharedPreferences : IJavaObject
    {
        IDictionary<string, object> All { get; }
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
        bool GetBoolean(string key, bool defValue);
        float GetFloat(string key, float defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        string GetString(string key, string defValue);
        ICollection<string> GetStringSet(string key, ICollection<string> defValues);
    }

    public interface ISharedPreferencesEditor : IJavaObject
    {
        void Apply();
        ISharedPreferencesEditor Clear();
        bool Commit();
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values);
        ISharedPreferencesEditor Remove(string key);
    }

    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        private static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();

        private readonly string path;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly object gate = new object();

        private SharedPreferences(string path)
        {
            this.path = path;
            Load();
        }

        public static SharedPreferences Get(string name)
        {
            string dir = Path.Combine(ActivityManagerStandIn.AppDataFolder, "shared_prefs");
            string file = Path.Combine(dir, name + ".json");
            lock (open)
            {
                if (!open.TryGetValue(file, out var prefs))
                {
                    Directory.CreateDirectory(dir);
                    prefs = new SharedPreferences(file);
                    open[file] = prefs;
                }
                return prefs;
            }
        }

        /// <summary>Forgets the loaded files (the host calls it on a restart or a change of the device folder).</summary>
        internal static void Reset()
        {
            lock (open)
            {
                open.Clear();
            }
        }

        private void Load()
        {
            if (!File.Exists(path))
            {
                return;
            }
            using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    string type = p.Value.GetProperty("t").GetString();
                    var v = p.Value.GetProperty("v");
                    switch (type)
                    {
                        case "string": values[p.Name] = v.GetString(); break;
                        case "bool": values[p.Name] = v.GetBoolean(); break;
                        case "int": values[p.Name] = v.GetInt32(); break;
                        case "long": values[p.Name] = v.GetInt64(); break;
                        case "float": values[p.Name] = v.GetSingle(); break;
                        case "set":
                            var set = new List<string>();
                            foreach (var e in v.EnumerateArray())
                            {
                                set.Add(e.GetString());
                            }
                            values[p.Name] = set;
                            break;
                    }
                }
            }
        }

        private void Save()
        {
            using (var stream = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (var kv in values)
                    {
                        w.WriteStartObject(kv.Key);
                        switch (kv.Value)
                        {
                            case string s: w.WriteString("t", "string"); w.WriteString("v", s); break;
                            case bool b: w.WriteString("t", "bool"); w.WriteBoolean("v", b); break;
                            case int i: w.WriteString("t", "int"); w.WriteNumber("v", i); break;
                            case long l: w.WriteString("t", "long"); w.WriteNumber("v", l); break;
                            case float f: w.WriteString("t", "float"); w.WriteNumber("v", f); break;
                            case ICollection<string> set:
                                w.WriteString("t", "set");
                                w.WriteStartArray("v");
                                foreach (var e in set)
                                {
                                    w.WriteStringValue(e);
                                }
                                w.WriteEndArray();
                                break;
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, stream.ToArray());
                File.Move(tmp, path, true);
            }
        }

        private T Get<T>(string key, T defValue)
        {
            lock (gate)
            {
                if (key != null && values.TryGetValue(key, out var v))
                {
                    if (v is T t)
                    {
                        return t;
                    }
                    // Android throws ClassCastException on a type mismatch; this stub throws
                    // InvalidCastException.
                    throw new InvalidCastException("Preference '" + key + "' is not a " + typeof(T).Name);
                }
                return defValue;
            }
        }

        public IDictionary<string, object> All
        {
            get
            {
                lock (gate)
                {
                    return new Dictionary<string, object>(values);
                }
            }
        }

        public bool Contains(string key)
        {
            lock (gate)
            {
                return values.ContainsKey(key);
            }
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public float GetFloat(string key, float defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public string GetString(string key, string defValue) => Get(key, defValue);
        public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get(key, defValues);

        private sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            private readonly SharedPreferences prefs;
            private readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            private readonly HashSet<string> removals = new HashSet<string>();
            private bool clear;

            public Editor(SharedPreferences prefs)
            {
                this.prefs = prefs;
            }

            private ISharedPreferencesEditor Put(string key, object value)
            {
                if (value == null)
                {
                    return Remove(key);
                }
                removals.Remove(key);
                changes[key] = value;
                return this;
            }

            public void Apply()
            {
                // Writes the file synchronously before returning, while Android's Apply updates
                // memory at once and writes to disk in the background.
                Commit();
            }

            public ISharedPreferencesEditor Clear()
            {
                clear = true;
                return this;
            }

            public bool Commit()
            {
                lock (prefs.gate)
                {
                    if (clear)
                    {
                        prefs.values.Clear();
                    }
                    foreach (var key in removals)
                    {
                        prefs.values.Remove(key);
                    }
                    foreach (var kv in changes)
                    {
                        prefs.values[kv.Key] = kv.Value;
                    }
                    // A failed write throws out of Commit after the in-memory values were already
                    // changed, where Android's Commit returns false instead.
                    prefs.Save();
                }
                changes.Clear();
                removals.Clear();
                clear = false;
                return true;
            }

            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Put(key, values == null ? null : new List<string>(values));

            public ISharedPreferencesEditor Remove(string key)
            {
                changes.Remove(key);
                removals.Add(key);
                return this;
            }
        }
    }
}

namespace Android.Preferences
{
    using Android.Content;

    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            // A null context falls back to the name app_preferences, where Android would fail on
            // the null context.
            return SharedPreferences.Get((context?.PackageName ?? "app") + "_preferences");
        }
    }
}
