using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlveLia
{
    // Paces the building of a mod's sites with the islands' own loading.
    //   Due       - a site's work is due at its spacing, and at once when its island has come
    //               near again or a save has been loaded since the site last looked
    //   TickNow   - the same for the mod's whole tick, with every island counted
    //   Near      - the player is within the island's load distance
    //   InSight   - the island's landmarks are shown (or it is near)
    //   BuildTurn - one build a frame, shared by every site
    //   Join      - a built piece is shown and hidden with the island's own pieces
    internal static class IslandLoad
    {
        internal static Action<string> Log;

        // Every island that comes near and every load of a save takes a new stamp. A site keeps
        // the stamp it last saw; a new one makes its work due at once.
        private static int _stamp = 1;
        private static int _loadStamp = 1;
        private static readonly Dictionary<IslandHorizon, Watch> _watch = new Dictionary<IslandHorizon, Watch>();
        private static float _sweepAt, _pruneAt;
        private static int _turnFrame = -1;
        private static FieldInfo _fullField, _partField;
        private static bool _fieldsRead;
        private static readonly HashSet<string> _said = new HashSet<string>();

        private sealed class Watch
        {
            public bool near;
            public int came;
        }

        internal static bool Due(ref float tryAt, ref int seen, int island, float spacing)
        {
            return Due(ref tryAt, ref seen, HorizonOf(IslandT(island)), spacing);
        }

        internal static bool Due(ref float tryAt, ref int seen, IslandHorizon horizon, float spacing)
        {
            return Pace(ref tryAt, ref seen, StampOf(horizon), spacing);
        }

        // The mod's own tick: every island is looked at, so any island coming near makes it due.
        internal static bool TickNow(ref float tryAt, ref int seen, float spacing)
        {
            Sweep();
            return Pace(ref tryAt, ref seen, _stamp, spacing);
        }

        private static bool Pace(ref float tryAt, ref int seen, int now, float spacing)
        {
            // A new stamp clears the wait, so the work runs on this call.
            if (seen != now) { seen = now; tryAt = 0f; }
            float t = Time.time;
            if (t < tryAt) return false;
            tryAt = t + spacing;
            return true;
        }

        // After a save is loaded every site's work is due again.
        internal static void Loaded()
        {
            _loadStamp = ++_stamp;
            // The islands may have been made anew; they are watched again from scratch.
            _watch.Clear();
            _said.Clear();
        }

        // One build a frame: the first caller in a frame gets the turn, the rest wait.
        internal static bool BuildTurn()
        {
            int f = Time.frameCount;
            if (f == _turnFrame) return false;
            _turnFrame = f;
            return true;
        }

        internal static bool Near(int island)
        {
            return Near(IslandT(island));
        }

        internal static bool Near(Transform t)
        {
            if (t == null) return false;
            IslandHorizon h = HorizonOf(t);
            // An island with no horizon of its own (another mod's) is never unloaded: it is near
            // while it is there.
            if (h == null) return t.gameObject.activeInHierarchy;
            return NearNow(h);
        }

        internal static bool Near(IslandHorizon horizon)
        {
            return horizon == null || NearNow(horizon);
        }

        // In sight: near, or the island's landmarks (the pieces its switcher shows furthest out)
        // are shown.
        internal static bool InSight(Transform t)
        {
            if (t == null) return false;
            if (Near(t)) return true;
            IslandHorizon h = HorizonOf(t);
            Transform island = h != null ? h.transform : t;
            if (!island.gameObject.activeInHierarchy) return false;
            IslandPerformanceSwitcher sw = island.GetComponent<IslandPerformanceSwitcher>();
            if (sw == null) return true;
            bool any = false;
            if (sw.tallTerrain != null)
                foreach (Transform tall in sw.tallTerrain)
                {
                    if (tall == null) continue;
                    if (tall.gameObject.activeInHierarchy) return true;
                    any = true;
                }
            List<GameObject> full = List(sw, true);
            if (full != null)
                foreach (GameObject g in full)
                {
                    if (g == null) continue;
                    if (g.activeInHierarchy) return true;
                    any = true;
                }
            // With nothing to judge by, an island that is there counts as in sight.
            return !any;
        }

        // The island's horizon: on the transform itself or the nearest of its parents.
        internal static IslandHorizon HorizonOf(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                IslandHorizon h = p.GetComponent<IslandHorizon>();
                if (h != null) return h;
            }
            return null;
        }

        // Shows and hides a built piece with its island's own pieces: landmark pieces go with
        // what the island shows as far as its landmarks, the rest with the island's load.
        internal static void Join(GameObject go, bool landmark = false)
        {
            if (go == null) return;
            IslandPerformanceSwitcher sw = null;
            for (Transform p = go.transform.parent; p != null && sw == null; p = p.parent)
                sw = p.GetComponent<IslandPerformanceSwitcher>();
            if (sw == null) { SayOnce(go.name + " is always shown: its island has no performance switcher."); return; }
            List<GameObject> list = List(sw, landmark);
            if (list == null) { SayOnce(go.name + " is always shown: the island's performance switcher keeps no list of pieces to hide."); return; }
            // Destroyed pieces are taken out, so the switcher never meets one.
            list.RemoveAll(g => g == null);
            if (list.Contains(go)) return;
            // A piece joined while the island's pieces are hidden is hidden with them at once;
            // the switcher only acts when the island's state changes.
            if (list.Count > 0 && go.activeSelf != list[0].activeSelf) go.SetActive(list[0].activeSelf);
            list.Add(go);
        }

        private static List<GameObject> List(IslandPerformanceSwitcher sw, bool landmark)
        {
            if (!_fieldsRead)
            {
                _fieldsRead = true;
                const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                _fullField = typeof(IslandPerformanceSwitcher).GetField("fullHideObjects", bf);
                _partField = typeof(IslandPerformanceSwitcher).GetField("partialHideObjects", bf);
            }
            FieldInfo f = landmark ? _fullField : _partField;
            try { return f != null ? f.GetValue(sw) as List<GameObject> : null; }
            catch (Exception) { return null; }
        }

        private static bool NearNow(IslandHorizon h)
        {
            return h.gameObject.activeInHierarchy && h.currentDistance < h.islandLoadDistance;
        }

        private static Transform IslandT(int island)
        {
            Transform[] all = Refs.islands;
            if (all == null || island < 0 || island >= all.Length) return null;
            return all[island];
        }

        // The stamp a site on this island goes by: the last load, or the island's last coming
        // near if that is later.
        private static int StampOf(IslandHorizon h)
        {
            if (h == null) return _loadStamp;
            Watch w = Observe(h);
            return Mathf.Max(_loadStamp, w.came);
        }

        private static Watch Observe(IslandHorizon h)
        {
            bool near = NearNow(h);
            Watch w;
            if (!_watch.TryGetValue(h, out w))
            {
                w = new Watch { near = near, came = near ? ++_stamp : 0 };
                _watch[h] = w;
                return w;
            }
            if (near && !w.near) w.came = ++_stamp;
            w.near = near;
            return w;
        }

        // Every island is looked at, at most twice a second.
        private static void Sweep()
        {
            float t = Time.time;
            if (t < _sweepAt) return;
            _sweepAt = t + 0.5f;
            Transform[] all = Refs.islands;
            if (all != null)
                foreach (Transform isl in all)
                {
                    if (isl == null) continue;
                    IslandHorizon h = isl.GetComponent<IslandHorizon>();
                    if (h != null) Observe(h);
                }
            // Islands that are gone are dropped now and then.
            if (t >= _pruneAt)
            {
                _pruneAt = t + 30f;
                List<IslandHorizon> gone = new List<IslandHorizon>();
                foreach (IslandHorizon h in _watch.Keys) if (h == null) gone.Add(h);
                foreach (IslandHorizon h in gone) _watch.Remove(h);
            }
        }

        private static void SayOnce(string s)
        {
            if (Log != null && _said.Add(s)) Log(s);
        }
    }
}
