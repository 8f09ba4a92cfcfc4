using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FendaNo
{
    /// <summary>
    /// Reads and writes config.ini: [Section] lines followed by key=value lines. Names are
    /// case-insensitive. SetValue changes the copy in memory; Flush writes those changes to the file.
    /// </summary>
    public class INIFile
    {
        private readonly string _path;
        private readonly List<(string Name, List<KeyValuePair<string, string>> Keys)> _sections = new();
        // What SetValue changed since the last Flush, in order.
        private readonly List<(string Section, string Key, string Value)> _changes = new();

        public INIFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            List<KeyValuePair<string, string>> current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    current = Section(line.Substring(1, line.Length - 2).Trim(), true);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || current == null) continue;
                Set(current, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
        }

        /// <summary>The stored value read as T, or <paramref name="defaultValue"/> when the key is
        /// missing or its text does not convert.</summary>
        public T GetValue<T>(string section, string key, T defaultValue)
        {
            var keys = Section(section, false);
            int i = keys?.FindIndex(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (i < 0) return defaultValue;
            string text = keys[i].Value;
            try
            {
                Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (target == typeof(string) || target == typeof(object)) return (T)(object)text;
                return (T)Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }

        public void SetValue<T>(string section, string key, T value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            Set(Section(section, true), key, text);
            _changes.Add((section, key, text));
        }

        /// <summary>Writes the values set here into the file as it is now, so keys that another
        /// writer saved after this one read the file are kept; creates its folder when needed.</summary>
        public void Flush()
        {
            var file = new INIFile(_path);
            foreach (var (section, key, value) in _changes) Set(file.Section(section, true), key, value);
            _changes.Clear();
            _sections.Clear();
            _sections.AddRange(file._sections);

            var sb = new StringBuilder();
            foreach (var (name, keys) in _sections)
            {
                sb.Append('[').Append(name).AppendLine("]");
                foreach (var kv in keys) sb.Append(kv.Key).Append('=').AppendLine(kv.Value);
                sb.AppendLine();
            }
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(_path, sb.ToString());
        }

        private List<KeyValuePair<string, string>> Section(string name, bool create)
        {
            var found = _sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found.Keys != null || !create) return found.Keys;
            var keys = new List<KeyValuePair<string, string>>();
            _sections.Add((name, keys));
            return keys;
        }

        private static void Set(List<KeyValuePair<string, string>> keys, string key, string value)
        {
            int i = keys.FindIndex(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) keys[i] = new KeyValuePair<string, string>(keys[i].Key, value);
            else keys.Add(new KeyValuePair<string, string>(key, value));
        }
    }
}
