/*
 * Binds this plugin's settings in the host config under renamed sections, and on a first run
 * copies values from an older config file. The constructor binds a marker entry. While the marker
 * is false, it parses the old file into a map keyed by section and key joined with a newline, then
 * sets the marker. Each Bind call maps the section name, binds the entry in the host, and
 * overwrites it with the old serialized value when one is present. Entries bound before
 * construction never see the old values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace OasisHouseFix
{
    /// <summary>
    /// This plugin's settings live in the host's config file, under "Oasis house" sections.
    /// Once, before the marker entry is set, a leftover "..oasishousefix" file in BepInEx/config
    /// is read and its values are copied into the matching entries as they are bound.
    /// </summary>
    internal sealed class OasisSettings
    {
        private readonly ConfigFile _host;
        /// <summary>
        /// Null when the marker was already set or the old file is missing or unreadable.
        /// </summary>
        private readonly Dictionary<string, string> _old;

        internal OasisSettings(ConfigFile host)
        {
            _host = host;
            ConfigEntry<bool> done = host.Bind(
                "Oasis house", "Old settings copied", false,
                "Internal: the Oasis house's settings have been taken once from its old settings file. Leave it.");
            if (!done.Value)
            {
                _old = ReadOld(Path.Combine(Paths.ConfigPath, "com.alsatra.sailwind.oasishousefix.cfg"));
                // Set even when no old file exists, so the read is attempted only once.
                done.Value = true;
            }
        }

        private static string Sec(string s)
        {
            // "General" and "House" both map to "Oasis house"; "Lights" becomes "Oasis house
            // lights".
            return (s == "General" || s == "House") ? "Oasis house" : ("Oasis house " + s.ToLowerInvariant());
        }

        internal ConfigEntry<T> Bind<T>(string section, string key, T def, string desc)
        {
            return Copy(_host.Bind(Sec(section), key, def, desc), section, key);
        }

        internal ConfigEntry<T> Bind<T>(string section, string key, T def, ConfigDescription desc)
        {
            return Copy(_host.Bind(Sec(section), key, def, desc), section, key);
        }

        private ConfigEntry<T> Copy<T>(ConfigEntry<T> e, string section, string key)
        {
            string v;
            // Looks up the old, unmapped section name, because the map was built from the old
            // file's headers.
            if (_old != null && _old.TryGetValue(section + "\n" + key, out v))
            {
                try { e.SetSerializedValue(v); }
                catch (Exception) { /* a value that won't convert keeps the default */ }
            }
            return e;
        }

        private static Dictionary<string, string> ReadOld(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                Dictionary<string, string> map = new Dictionary<string, string>();
                string sec = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    // Lines before any bracketed header are stored under the empty section.
                    if (l.StartsWith("[") && l.EndsWith("]")) { sec = l.Substring(1, l.Length - 2).Trim(); continue; }
                    int i = l.IndexOf('=');
                    // Requiring i > 0 skips lines with no '=' or with an empty key; a repeated key
                    // keeps its last value.
                    if (i > 0) map[sec + "\n" + l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                }
                return map;
            }
            catch (Exception) { return null; }
        }
    }
}
