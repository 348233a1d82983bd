// Stands in for the BepInEx plug-in loader: a plug-in's .cfg file. Bind gives the value already
// in the file or, for a new setting, its default, and the file is written again in the loader's
// text format ([Section], "## description", "# Setting type:", "# Default value:", "Key = value").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values in the file that no Bind has asked for yet; they are written back as they were.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object _lock = new object();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            lock (_lock)
            {
                ConfigEntryBase had;
                if (_entries.TryGetValue(definition, out had))
                {
                    ConfigEntry<T> same = had as ConfigEntry<T>;
                    // A type clash throws ArgumentException here; BepInEx casts the entry and so
                    // throws InvalidCastException.
                    if (same == null) throw new ArgumentException("The setting " + definition + " is already bound as " + had.SettingType.Name + ".");
                    return same;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                string text;
                if (_orphans.TryGetValue(definition, out text))
                {
                    _orphans.Remove(definition);
                    entry.SetSerializedValue(text);
                }
                // This stub always saves, here and in OnSettingChanged; BepInEx does so only while
                // its SaveOnConfigSet property is true, which this stub lacks.
                Save();
                return entry;
            }
        }

        // Finds a setting that is already bound; one only in the file is not found.
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (_lock)
            {
                ConfigEntryBase had;
                _entries.TryGetValue(new ConfigDefinition(section, key), out had);
                // A setting bound with another type gives false here; BepInEx casts it and throws
                // InvalidCastException.
                entry = had as ConfigEntry<T>;
                return entry != null;
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines before any [Section] header are dropped here; BepInEx keeps them under an
                // empty section.
                if (eq <= 0 || section.Length == 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, eq))] = line.Substring(eq + 1).Trim();
            }
        }

        internal void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                StringWriter w = new StringWriter();
                w.NewLine = "\n";
                if (_owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    w.WriteLine("## Plugin GUID: " + _owner.GUID);
                    w.WriteLine();
                }
                var all = _entries.Keys.Select(d => new { d, e = _entries[d], text = (string)null })
                    .Concat(_orphans.Select(o => new { d = o.Key, e = (ConfigEntryBase)null, text = o.Value }));
                foreach (var group in all.GroupBy(x => x.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + group.Key + "]");
                    w.WriteLine();
                    // Keys are sorted ordinally within a section here; BepInEx writes them in the
                    // order they are held.
                    foreach (var x in group.OrderBy(x => x.d.Key, StringComparer.Ordinal))
                    {
                        if (x.e != null) x.e.WriteDescription(w);
                        w.WriteLine(x.d.Key + " = " + (x.e != null ? x.e.GetSerializedValue() : x.text));
                        w.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
