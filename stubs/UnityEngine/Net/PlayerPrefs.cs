// Stands in for the engine's PlayerPrefs: values kept in playerprefs.json under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        class Store
        {
            public Dictionary<string, int> i = new Dictionary<string, int>();
            public Dictionary<string, float> f = new Dictionary<string, float>();
            public Dictionary<string, string> s = new Dictionary<string, string>();
        }

        static Store _store;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");
        static Store S => _store ??= File.Exists(FilePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) : new Store();

        public static int GetInt(string key, int defaultValue = 0) => S.i.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => S.f.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => S.s.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) { DeleteKey(key); S.i[key] = value; }
        public static void SetFloat(string key, float value) { DeleteKey(key); S.f[key] = value; }
        public static void SetString(string key, string value) { DeleteKey(key); S.s[key] = value; }
        public static bool HasKey(string key) => S.i.ContainsKey(key) || S.f.ContainsKey(key) || S.s.ContainsKey(key);
        public static void DeleteKey(string key) { S.i.Remove(key); S.f.Remove(key); S.s.Remove(key); }

        /// <summary>
        /// Values reach the file only when this is called; Unity also writes preferences to disk on
        /// application quit, which this stub never does.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(S));
    }
}
