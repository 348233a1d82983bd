using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace AlveLia
{
    // The save entries of a mod's houses for sale. Each house is kept in the game's save under a
    // number of its own: its place in the game's table of saveable objects.
    //   Adopted - a number taken from the places the game's table leaves empty (an old number
    //             can be moved on to a new one)
    //   Fresh   - a number past the end of the game's own table
    //   EnsureTable lengthens the game's table so every number given out has its place in it;
    //   Install has every look at the table do the same.
    internal static class SaveBlock
    {
        // No table is lengthened past this, whatever number is set.
        private const int MaxPlaces = 10000;

        private static ManualLogSource _log;
        private static string _who = "";
        private static bool _patched;
        private static readonly List<ConfigEntry<int>> _numbers = new List<ConfigEntry<int>>();
        private static readonly List<string> _notes = new List<string>();
        private static Type _heldIn;
        private static FieldInfo _field;
        private static int _saidLength = -1;
        private static bool _saidNoField, _saidTooLong;

        internal static void Install(Harmony harmony, ManualLogSource log, string who)
        {
            _log = log;
            _who = who ?? "";
            // Notes made while the numbers were bound, before there was a log to write them to.
            foreach (string n in _notes) log.LogInfo(Prefix() + n);
            _notes.Clear();
            if (_patched) return;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(SaveLoadManager), "GetCurrentObjects");
                if (m == null) { log.LogWarning(Prefix() + "SaveLoadManager.GetCurrentObjects not found - the save table is lengthened only when the mod looks at it."); return; }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(SaveBlock), nameof(AfterGetObjects)));
                _patched = true;
            }
            catch (Exception e) { log.LogWarning(Prefix() + "not set up - " + e.Message); }
        }

        // A house's number in the game's table. moved, if given, moves a number that an older
        // version set on to the one that is used now.
        internal static ConfigEntry<int> Adopted(ConfigFile config, string section, string key, int number,
                                                 string what, string whole, Func<int, int> moved = null)
        {
            ConfigEntry<int> e = config.Bind(section, key, number,
                "The number of " + whole + "'s entry in the save: its place in the game's table of saved houses and boats, where the "
                + what + " and the things left in it are kept. Change it only when the log says another mod's building holds it, then restart; "
                + "what was kept under the old number stays there.");
            if (moved != null)
            {
                int to = moved(e.Value);
                if (to != e.Value)
                {
                    Note(whole + "'s save number " + e.Value + " moved to " + to + ".");
                    e.Value = to;
                }
            }
            _numbers.Add(e);
            return e;
        }

        // A house's number past the end of the game's own table, which is lengthened to hold it.
        internal static ConfigEntry<int> Fresh(ConfigFile config, string section, string key, int number, string what)
        {
            ConfigEntry<int> e = config.Bind(section, key, number,
                "The number of the " + what + "'s entry in the save, past the end of the game's own table (the mod lengthens the table to hold it), "
                + "where the " + what + " and the things left in it are kept. Change it only when the log says another mod's building holds it, then restart; "
                + "what was kept under the old number stays there.");
            _numbers.Add(e);
            return e;
        }

        // Lengthens the game's table now, if a number given out lies past its end.
        internal static void EnsureTable()
        {
            SaveLoadManager m = SaveLoadManager.instance;
            if (m == null) return;
            // With the patch in place the look itself has done it; this finds it done.
            Grow(m, m.GetCurrentObjects());
        }

        private static void AfterGetObjects(SaveLoadManager __instance, ref SaveableObject[] __result)
        {
            try { __result = Grow(__instance, __result); }
            catch (Exception) { }
        }

        private static SaveableObject[] Grow(SaveLoadManager m, SaveableObject[] table)
        {
            if (m == null || table == null) return table;
            int need = 0;
            foreach (ConfigEntry<int> e in _numbers)
                if (e != null && e.Value > 0 && e.Value < MaxPlaces) need = Math.Max(need, e.Value + 1);
                else if (e != null && e.Value >= MaxPlaces && !_saidTooLong)
                {
                    _saidTooLong = true;
                    Say(false, "save number " + e.Value + " is past " + (MaxPlaces - 1) + " - the table is not lengthened for it.");
                }
            if (table.Length >= need) return table;
            FieldInfo f = TableField(m, table);
            if (f == null)
            {
                if (!_saidNoField)
                {
                    _saidNoField = true;
                    Say(false, "the game's save table (" + table.Length + " places) is not held where it can be lengthened - numbers from " + table.Length + " up are not saved.");
                }
                return table;
            }
            SaveableObject[] longer = new SaveableObject[need];
            Array.Copy(table, longer, table.Length);
            f.SetValue(m, longer);
            if (_saidLength != need)
            {
                _saidLength = need;
                Say(true, "the game's save table lengthened from " + table.Length + " to " + need + " places, for the houses' numbers.");
            }
            return longer;
        }

        // The field of the manager that holds the very table the game hands out.
        private static FieldInfo TableField(SaveLoadManager m, SaveableObject[] table)
        {
            if (_field != null && _heldIn == m.GetType() && ReferenceEquals(_field.GetValue(m), table)) return _field;
            for (Type t = m.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(SaveableObject[]) && ReferenceEquals(f.GetValue(m), table))
                    {
                        _field = f;
                        _heldIn = m.GetType();
                        return f;
                    }
            return null;
        }

        private static string Prefix()
        {
            return "Save table" + (_who.Length > 0 ? " (" + _who + ")" : "") + ": ";
        }

        private static void Note(string s)
        {
            if (_log != null) _log.LogInfo(Prefix() + s);
            else _notes.Add(s);
        }

        private static void Say(bool info, string s)
        {
            if (_log == null) { _notes.Add(s); return; }
            if (info) _log.LogInfo(Prefix() + s);
            else _log.LogWarning(Prefix() + s);
        }
    }
}
