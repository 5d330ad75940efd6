// Stand-in for BepInEx's configuration and logging API, written for this project from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new();
        readonly Dictionary<(string Section, string Key), string> orphans = new();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var id = (section, key);
            if (entries.TryGetValue(id, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (orphans.TryGetValue(id, out string raw))
            {
                entry.Load(raw);
                orphans.Remove(id);
            }
            entries.Add(id, entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(id, out var entry)) entry.Load(text);
                else orphans[id] = text;
            }
        }

        /// <summary>
        /// The file written here carries only each entry's description as a ## comment, while
        /// BepInEx also writes each setting's type and default value as # comments.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var rows = entries.Values
                .Select(e => (e.Section, e.Key, Text: ValueText.Write(e.BoxedValue), Note: e.Description.Description))
                .Concat(orphans.Select(o => (o.Key.Section, o.Key.Key, Text: o.Value, Note: (string)null)));
            var sb = new StringBuilder();
            foreach (var group in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append(']').AppendLine();
                foreach (var r in group)
                {
                    sb.AppendLine();
                    if (!string.IsNullOrEmpty(r.Note))
                        sb.Append("## ").Append(r.Note.Replace("\r\n", "\n").Replace("\n", "\n## ")).AppendLine();
                    sb.Append(r.Key).Append(" = ").Append(r.Text).AppendLine();
                }
                sb.AppendLine();
            }
            string temp = ConfigFilePath + ".tmp";
            File.WriteAllText(temp, sb.ToString());
            if (File.Exists(ConfigFilePath)) File.Replace(temp, ConfigFilePath, null);
            else File.Move(temp, ConfigFilePath);
        }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile owner, string section, string key, ConfigDescription description)
        {
            Owner = owner;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }
        private protected ConfigFile Owner { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        // Takes a value read from the file without saving; text that does not parse is ignored.
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T current;
        internal ConfigEntry(ConfigFile owner, string section, string key, T defaultValue, ConfigDescription description)
            : base(owner, section, key, description) => current = Clamp(defaultValue);

        public T Value
        {
            get => current;
            set
            {
                T next = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(current, next)) return;
                current = next;
                if (Owner.SaveOnConfigSet) Owner.Save();
            }
        }

        public override object BoxedValue => current;

        internal override void Load(string text)
        {
            if (ValueText.TryRead(text, typeof(T), out object v)) current = Clamp((T)v);
        }

        T Clamp(T v) => Description.AcceptableValues is { } range ? (T)range.Clamp(v) : v;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        /// <summary>
        /// No check is made on the bounds here, unlike BepInEx, which throws an ArgumentException
        /// when min is not below max.
        /// </summary>
        public AcceptableValueRange(T min, T max)
        {
            this.min = min;
            this.max = max;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    // Text form of config values: bool, int, float (invariant, round-trip), string and enums.
    internal static class ValueText
    {
        internal static string Write(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            int i => i.ToString(CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        internal static object Read(string s, Type t) =>
            t == typeof(string) ? s
            : t == typeof(bool) ? bool.Parse(s)
            : t == typeof(int) ? int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)
            : t == typeof(float) ? float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)
            : Enum.Parse(t, s, true);

        internal static bool TryRead(string s, Type t, out object v)
        {
            try { v = Read(s, t); return true; }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            { v = null; return false; }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Every message goes straight to standard output here, whereas BepInEx hands it to its
        /// registered log listeners.
        /// </summary>
        void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
