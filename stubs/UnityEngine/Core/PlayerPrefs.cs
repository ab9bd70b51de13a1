// Plain stand-in for the Unity engine: PlayerPrefs, kept in a file so the next run reads them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string path = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");

        /// <summary>The file the prefs live in (set by the host).</summary>
        internal static string FilePath
        {
            get => path;
            set { path = value; values = null; }
        }

        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                return values;
            }
        }

        /// <summary>
        /// Each set writes the whole file straight away, whereas Unity keeps changes in memory
        /// until Save is called or the player quits.
        /// </summary>
        static void Put(string key, string value)
        {
            Values[key] = value;
            Save();
        }

        public static void Save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in Values) lines.Add(pair.Key + "\t" + pair.Value);
            File.WriteAllLines(path, lines);
        }

        public static void SetFloat(string key, float value) => Put(key, value.ToString("R", CultureInfo.InvariantCulture));

        public static float GetFloat(string key, float defaultValue = 0f)
            => Values.TryGetValue(key, out string s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
    }
}
