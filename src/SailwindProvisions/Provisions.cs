using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SailwindProvisions
{
    // The new foods and the grog. Each is one of the game's items under a number of its own
    // (the foods from 3000, the grog barrel 3050), so it is kept in the saves under that number
    // and put back from it when a save is loaded: its pattern, a copy of one of the game's own
    // foods (or barrels), is seated in the game's item list at its number.
    // Vittles carries the same code: with it installed it seats them, and this copy only looks
    // them up (Follow); without it this copy seats them itself (Arm).
    internal static class Provisions
    {
        internal const int First = 3000;
        internal const int GrogNumber = 3050;

        internal sealed class Food
        {
            internal string name;
            // What a crate of it holds: "crate of <crate>".
            internal string crate;
            // Part of the name of the game's food it is made from.
            internal string from;
            // Its value as a share of that food's, its size as a share of that food's size, and
            // the colour its look is turned to.
            internal float worth;
            internal float size;
            internal Color tint;
            internal GameObject pattern;
            internal bool failed;
        }

        internal static readonly Food[] Foods =
        {
            new Food { name = "cabbage", crate = "cabbages", from = "potato", worth = 1.5f, size = 1.7f, tint = new Color(0.62f, 0.86f, 0.5f) },
            new Food { name = "peas", crate = "peas", from = "cucumber", worth = 0.8f, size = 0.55f, tint = new Color(0.55f, 0.85f, 0.45f) },
            new Food { name = "lime", crate = "limes", from = "orange", worth = 1f, size = 0.8f, tint = new Color(0.55f, 0.9f, 0.35f) },
            new Food { name = "ship's biscuit", crate = "ship's biscuits", from = "bread", worth = 0.8f, size = 0.6f, tint = new Color(0.95f, 0.85f, 0.65f) }
        };

        // A note for the player, shown once the game is being played.
        internal static string PendingNote;

        private static ManualLogSource _log;
        private static string _who = "";
        private static bool _armed, _withGrog, _repop, _grogFailed;
        private static Type _followed;
        private static GameObject _holder, _grog;
        private static float _keepAt;
        private static int _notes;

        // Seats the foods (and the grog, if asked) in the game's item list, now and whenever the
        // game fills the list again.
        internal static void Arm(Harmony harmony, ManualLogSource log, string who, bool withGrog)
        {
            _log = log;
            _who = who ?? "";
            _withGrog = withGrog;
            if (_armed) return;
            _armed = true;
            MethodInfo populate = AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems");
            if (populate != null && harmony != null)
                harmony.Patch(populate, prefix: new HarmonyMethod(typeof(Provisions), nameof(BeforePopulate)),
                    postfix: new HarmonyMethod(typeof(Provisions), nameof(AfterPopulate)));
            else
                log.LogWarning(_who + ": PrefabsDirectory.PopulateShipItems not found - the new foods are seated only by the mod's own tick.");
            KeepNow();
        }

        // Another copy of this code (Vittles') seats the foods; this one only looks them up.
        internal static bool Follow(Assembly other, ManualLogSource log, string who)
        {
            if (other == null) return false;
            Type t = other.GetType("SailwindProvisions.Provisions");
            if (t == null || t == typeof(Provisions)) return false;
            _followed = t;
            _log = log;
            _who = who ?? "";
            log.LogInfo(_who + ": the new foods and the grog are seated by " + other.GetName().Name + " - this copy follows it.");
            return true;
        }

        // Every frame: the foods kept in the item list (looked at every 3 s) and the note shown.
        internal static void KeepFoods()
        {
            if (PendingNote != null && GameState.playing && !GameState.currentlyLoading)
            {
                try
                {
                    if (NotificationUi.instance != null)
                    {
                        NotificationUi.instance.ShowNotification(PendingNote);
                        PendingNote = null;
                    }
                }
                catch (Exception) { PendingNote = null; }
            }
            if (!_armed || Time.time < _keepAt) return;
            _keepAt = Time.time + 3f;
            KeepNow();
        }

        // Before a load and before a house's things are put back: the foods must be seated.
        internal static void KeepFoodsNow()
        {
            if (_armed) { KeepNow(); return; }
            if (_followed == null) return;
            // The copy that is followed seats them now, before the load looks for them.
            try
            {
                MethodInfo now = _followed.GetMethod("KeepFoodsNow", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (now != null) now.Invoke(null, null);
            }
            catch (Exception e) { if (_notes++ < 3 && _log != null) _log.LogWarning(_who + ": the followed foods before the load - " + e.Message); }
        }

        internal static bool IsCustomFood(int item)
        {
            return item >= First && item < First + Foods.Length;
        }

        // The item a food is copied from: a new food's pattern, or the game's own item.
        internal static GameObject FoodProto(int item)
        {
            if (item < 0) return null;
            if (IsCustomFood(item) && Foods[item - First].pattern != null) return Foods[item - First].pattern;
            PrefabsDirectory d = PrefabsDirectory.instance;
            GameObject[] dir = d != null ? d.directory : null;
            if (dir == null || item >= dir.Length) return null;
            GameObject g = dir[item];
            return g != null && g.GetComponent<ShipItem>() != null ? g : null;
        }

        // One food's value in gold; 0 while it is not known.
        internal static int FoodValue(int item)
        {
            GameObject p = FoodProto(item);
            ShipItem si = p != null ? p.GetComponent<ShipItem>() : null;
            return si != null ? si.value : 0;
        }

        // A saved item that is one of the new foods.
        internal static bool HasFoodMark(SavePrefabData data)
        {
            return data != null && IsCustomFood(data.prefabIndex);
        }

        // A grog barrel's own price; -1 for anything else.
        internal static int GrogBarrelPrice(ShipItem item)
        {
            if (item == null) return -1;
            SaveablePrefab sp = item.GetComponent<SaveablePrefab>();
            if (sp == null || sp.prefabIndex != GrogNumber) return -1;
            GameObject p = _grog;
            if (p == null)
            {
                PrefabsDirectory d = PrefabsDirectory.instance;
                p = d != null && d.directory != null && d.directory.Length > GrogNumber ? d.directory[GrogNumber] : null;
            }
            ShipItem si = p != null ? p.GetComponent<ShipItem>() : null;
            return si != null ? si.value : -1;
        }

        private static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                // The list is long enough for every number before the game fills it.
                int need = (_withGrog ? GrogNumber : First + Foods.Length - 1) + 1;
                if (__instance != null && __instance.directory != null && __instance.directory.Length < need)
                    Array.Resize(ref __instance.directory, need);
            }
            catch (Exception) { }
        }

        private static void AfterPopulate(PrefabsDirectory __instance)
        {
            if (_repop) return;
            try { Keep(__instance); }
            catch (Exception e) { if (_notes++ < 3 && _log != null) _log.LogWarning(_who + ": seating the new foods - " + e.Message); }
        }

        private static void KeepNow()
        {
            try { Keep(PrefabsDirectory.instance); }
            catch (Exception e) { if (_notes++ < 3 && _log != null) _log.LogWarning(_who + ": keeping the new foods' numbers - " + e.Message); }
        }

        // Seats each pattern at its number; fills the game's item list again when it was too
        // short to hold them.
        private static void Keep(PrefabsDirectory d)
        {
            if (d == null || d.directory == null) return;
            bool again = false;
            for (int i = 0; i < Foods.Length; i++)
            {
                Food f = Foods[i];
                if (f.failed) continue;
                if (f.pattern == null) f.pattern = MakeFood(d, f, First + i);
                if (f.pattern != null) again |= Seat(d, First + i, f.pattern, ref f.failed);
            }
            if (_withGrog && !_grogFailed)
            {
                if (_grog == null) _grog = MakeGrog(d);
                if (_grog != null) again |= Seat(d, GrogNumber, _grog, ref _grogFailed);
            }
            if (!again) return;
            _repop = true;
            try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(d, null); }
            finally { _repop = false; }
        }

        // True when the item list was too short to take the pattern.
        private static bool Seat(PrefabsDirectory d, int number, GameObject pattern, ref bool failed)
        {
            if (d.directory.Length <= number) Array.Resize(ref d.directory, number + 1);
            GameObject at = d.directory[number];
            if (at != null && at != pattern)
            {
                failed = true;
                if (_log != null) _log.LogError(_who + ": item number " + number + " is held by '" + at.name + "' (another mod) - no " + pattern.name + " this run.");
                return false;
            }
            d.directory[number] = pattern;
            if (d.shipItems != null && d.shipItems.Length > number)
            {
                d.shipItems[number] = pattern.GetComponent<ShipItem>();
                return false;
            }
            return true;
        }

        private static GameObject Holder()
        {
            if (_holder != null) return _holder;
            // Inactive and kept across scene loads: the patterns under it never wake.
            _holder = new GameObject("Sailwind provisions (patterns)");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            return _holder;
        }

        // A new food: a copy of the game's plain food whose name holds the food's 'from', the
        // shortest such name, turned to the food's colour and size.
        private static GameObject MakeFood(PrefabsDirectory d, Food f, int number)
        {
            GameObject[] dir = d.directory;
            int src = -1, shortest = int.MaxValue;
            for (int i = 0; i < dir.Length && i < 32000; i++)
            {
                GameObject g = dir[i];
                if (g == null || IsCustomFood(i) || g.GetComponent<ShipItemFood>() == null || g.GetComponent<Good>() != null
                    || g.GetComponent<ShipItemCrate>() != null || g.GetComponent<SaveablePrefab>() == null) continue;
                if (g.name.IndexOf(f.from, StringComparison.OrdinalIgnoreCase) >= 0 && g.name.Length < shortest) { src = i; shortest = g.name.Length; }
            }
            // The game's foods may not be listed yet; the next look tries again.
            if (src < 0) return null;
            GameObject go = UnityEngine.Object.Instantiate(dir[src], Holder().transform, false);
            go.name = f.name;
            go.transform.localScale = dir[src].transform.localScale * f.size;
            Tint(go, f.tint);
            ShipItem si = go.GetComponent<ShipItem>();
            si.name = f.name;
            si.value = Mathf.Max(1, Mathf.RoundToInt(dir[src].GetComponent<ShipItem>().value * f.worth));
            si.sold = false;
            go.GetComponent<SaveablePrefab>().prefabIndex = number;
            if (_log != null) _log.LogInfo(_who + ": the new food '" + f.name + "' (number " + number + ") made from the game's '" + dir[src].name + "', worth " + si.value + ".");
            return go;
        }

        // The grog barrel: a copy of the game's barrel of rum (or else of wine), watered.
        private static GameObject MakeGrog(PrefabsDirectory d)
        {
            GameObject[] dir = d.directory;
            int src = -1;
            foreach (string w in new[] { "rum", "wine" })
            {
                for (int i = 0; i < dir.Length && i < 32000; i++)
                {
                    GameObject g = dir[i];
                    if (g == null || i == GrogNumber || g.GetComponent<SaveablePrefab>() == null || g.GetComponent<ShipItem>() == null) continue;
                    if (g.name.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0 && g.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) { src = i; break; }
                }
                if (src >= 0) break;
            }
            if (src < 0) return null;
            GameObject go = UnityEngine.Object.Instantiate(dir[src], Holder().transform, false);
            go.name = "barrel of grog";
            // Not a trade good: a barrel of grog is sold at its own price.
            foreach (Good good in go.GetComponents<Good>()) UnityEngine.Object.DestroyImmediate(good);
            ShipItem si = go.GetComponent<ShipItem>();
            si.name = go.name;
            // Grog is rum cut with water: worth six tenths of what it is made from.
            si.value = Mathf.Max(1, Mathf.RoundToInt(dir[src].GetComponent<ShipItem>().value * 0.6f));
            si.sold = false;
            go.GetComponent<SaveablePrefab>().prefabIndex = GrogNumber;
            if (_log != null) _log.LogInfo(_who + ": the barrel of grog (number " + GrogNumber + ") made from the game's '" + dir[src].name + "', its price " + si.value + ".");
            return go;
        }

        private static void Tint(GameObject go, Color tint)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    Color c = mats[i].color;
                    mats[i] = new Material(mats[i]) { name = mats[i].name + " (" + go.name + ")" };
                    mats[i].color = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
                }
                r.sharedMaterials = mats;
            }
        }
    }
}
