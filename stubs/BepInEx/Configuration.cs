// Stand-in for BepInEx.Configuration: settings bound from and saved to a .cfg text file (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        public string ConfigFilePath;
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, keyed "Section\nKey"; entries not bound (yet) are written back as they were.
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<string> storedOrder = new List<string>();

        public ConfigFile(string configPath, BepInPlugin owner = null)
        {
            ConfigFilePath = configPath; this.owner = owner;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string id = section + "\n" + line.Substring(0, eq).Trim();
                if (!stored.ContainsKey(id)) storedOrder.Add(id);
                stored[id] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Any T is accepted here, unlike BepInEx, whose Bind throws an ArgumentException for a
        /// type its TOML converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase e in entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue(section + "\n" + key, out string text)) entry.SetSerialized(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                .Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var sections = new List<string>();
            foreach (ConfigEntryBase e in entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string id in storedOrder) { string s = id.Substring(0, id.IndexOf('\n')); if (!sections.Contains(s)) sections.Add(s); }
            foreach (string s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                var bound = new HashSet<string>();
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.Section != s) continue;
                    bound.Add(e.Key);
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n')
                      .Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n')
                      .Append(e.Key).Append(" = ").Append(ConfigEntryBase.Serialize(e.BoxedValue)).Append("\n\n");
                }
                foreach (string id in storedOrder)
                {
                    string[] parts = id.Split('\n');
                    if (parts[0] == s && !bound.Contains(parts[1])) sb.Append(parts[1]).Append(" = ").Append(stored[id]).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public abstract partial class ConfigEntryBase
    {
        public readonly ConfigFile ConfigFile;
        public readonly string Section, Key, Description;
        public readonly object DefaultValue;
        internal abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        internal static string Serialize(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description) { value = defaultValue; }

        internal override Type SettingType => typeof(T);
        public override object BoxedValue => value;

        public T Value
        {
            get => value;
            // A changed value is saved at once but raises no SettingChanged event, unlike BepInEx,
            // where both the entry and its ConfigFile announce the change.
            set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = value; ConfigFile.Save(); }
        }

        // A stored text that does not parse as T leaves the default in place.
        internal void SetSerialized(string text)
        {
            // A text that fails to parse is dropped silently here; BepInEx also ignores it but
            // logs a warning with the value and the reason.
            try
            {
                Type t = typeof(T);
                if (t.IsEnum) value = (T)Enum.Parse(t, text, true);
                else value = (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }
}
