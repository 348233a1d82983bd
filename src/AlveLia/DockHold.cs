/*
 * Records at each save which boats lie near one of the mod's moorings, and after the next load
 * holds those boats still until that mooring is back or 90 s pass. Arm patches SaveLoadManager's
 * SaveModData and LoadModData with postfixes. AfterSave writes one "number|path" line per moored
 * boat under a single key of GameState.modData. AfterLoad reads those lines back and hands them to
 * a new keeper object. The keeper waits until loading ends and the game is playing, then freezes
 * each boat and restores its own kinematic flag when the mooring is found, the time runs out, the
 * hold is switched off, an error occurs or the keeper is destroyed. On and Log are static, so the
 * keeper reads the same switch and log as Arm set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlveLia
{
    // Boats moored to a mod's docks, held still after a load until the docks stand again.
    // When the game is saved, each boat lying within a mooring line's reach of one of the mod's
    // moorings is written into the save with that mooring. After the next load, once the game
    // lets the boats go, each such boat is held still until its mooring is there again (the
    // mod's docks are built a few seconds later, when their island is near), at most 90 s.
    internal static class DockHold
    {
        /// <summary>
        /// The keeper compares Time.time minus a boat's hold start against this.
        /// </summary>
        internal const float HoldFor = 90f;
        /// <summary>
        /// A boat counts as moored when its hull box is at most this far from a mooring. With
        /// moorings at 5 and 9 units the one at 5 wins; at 13 there is none.
        /// </summary>
        private const float Reach = 12f;
        /// <summary>
        /// AfterSave removes this key before anything else, so a save with no moored boats keeps no
        /// list from an earlier save.
        /// </summary>
        private const string Key = "AlveLia.dock hold";

        /// <summary>
        /// A null switch counts as on (see IsOn).
        /// </summary>
        internal static Func<bool> On;
        internal static Action<string> Log;
        /// <summary>
        /// Set once the patches are in, so a later Arm only swaps On and Log and never patches
        /// twice.
        /// </summary>
        private static bool _armed;

        internal static string Arm(Func<bool> on, Action<string> log)
        {
            On = on;
            Log = log;
            if (_armed) return "the dock hold was already fitted";
            MethodInfo save = AccessTools.Method(typeof(SaveLoadManager), "SaveModData");
            MethodInfo load = AccessTools.Method(typeof(SaveLoadManager), "LoadModData");
            // If either method is missing, neither is patched.
            if (save == null || load == null)
                return "the dock hold is not fitted - SaveLoadManager." + (save == null ? "SaveModData" : "LoadModData") + " not found";
            Harmony h = new Harmony("com.alsatra.sailwind.dockhold");
            h.Patch(save, postfix: new HarmonyMethod(typeof(DockHold), nameof(AfterSave)));
            h.Patch(load, postfix: new HarmonyMethod(typeof(DockHold), nameof(AfterLoad)));
            _armed = true;
            return "the dock hold is fitted: boats moored to our docks are held still after loading till their moorings stand, at most "
                + HoldFor.ToString("F0") + " s" + (IsOn() ? "" : " (switched off for now)");
        }

        internal static bool IsOn()
        {
            // A switch that throws counts as off, so a failing setting never keeps a boat held.
            try { return On == null || On(); }
            catch (Exception) { return false; }
        }

        internal static void Say(string s)
        {
            if (Log != null) Log(s);
        }

        // One of the mod's own moorings: the copies of the game's mooring set on its docks.
        private static bool Ours(GPButtonDockMooring m)
        {
            string n = m.name;
            return n.IndexOf("(Sailwind Farming)", StringComparison.Ordinal) >= 0 || n.IndexOf("(outpost)", StringComparison.Ordinal) >= 0;
        }

        private static void AfterSave()
        {
            try
            {
                if (GameState.modData == null) return;
                GameState.modData.Remove(Key);
                if (!IsOn() || SaveLoadManager.instance == null) return;
                List<GPButtonDockMooring> moorings = new List<GPButtonDockMooring>();
                // FindObjectsOfTypeAll also returns assets and inactive objects. The scene and
                // activeInHierarchy checks keep only moorings standing in the loaded world.
                foreach (GPButtonDockMooring m in Resources.FindObjectsOfTypeAll<GPButtonDockMooring>())
                    if (m != null && m.gameObject.scene.IsValid() && m.gameObject.activeInHierarchy && Ours(m)) moorings.Add(m);
                if (moorings.Count == 0) return;
                SaveableObject[] table = SaveLoadManager.instance.GetCurrentObjects();
                if (table == null) return;
                List<string> held = new List<string>();
                foreach (SaveableObject so in table)
                {
                    if (so == null) continue;
                    Rigidbody rb = so.GetComponent<Rigidbody>();
                    if (rb == null) continue;
                    PurchasableBoat pb = so.GetComponent<PurchasableBoat>();
                    // Houses are skipped.
                    if (pb != null && pb.isHouse) continue;
                    Bounds hull;
                    // A boat with no enabled, non-trigger collider has no hull and is never
                    // recorded.
                    if (!Hull(so.gameObject, out hull)) continue;
                    GPButtonDockMooring best = null;
                    // Starting at Reach means a mooring further away than Reach can never be
                    // chosen. On equal distances the later mooring wins.
                    float bestD = Reach;
                    foreach (GPButtonDockMooring m in moorings)
                    {
                        float d = Distance(hull, m.transform.position);
                        if (d <= bestD) { bestD = d; best = m; }
                    }
                    // The number is the boat's scene index, which the keeper later passes to
                    // GetObject. The path is what Stands passes to GameObject.Find.
                    if (best != null) held.Add(so.sceneIndex.ToString(CultureInfo.InvariantCulture) + "|" + PathOf(best.transform));
                }
                if (held.Count > 0) GameState.modData[Key] = string.Join("\n", held.ToArray());
            }
            catch (Exception e) { Say("writing the moored boats into the save - " + e.Message); }
        }

        private static void AfterLoad()
        {
            try
            {
                string blob;
                if (GameState.modData == null || !GameState.modData.TryGetValue(Key, out blob) || string.IsNullOrEmpty(blob)) return;
                if (!IsOn()) { Say("moored boats in the save, but the hold is switched off - they go as the game lets them."); return; }
                List<DockHoldKeeper.Boat> boats = new List<DockHoldKeeper.Boat>();
                foreach (string line in blob.Split('\n'))
                {
                    int bar = line.IndexOf('|');
                    int number;
                    // AfterLoad splits only at the first bar, so the path may itself contain bars.
                    // A line with no bar, or an empty or non-numeric number, is skipped.
                    if (bar <= 0 || !int.TryParse(line.Substring(0, bar), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) continue;
                    boats.Add(new DockHoldKeeper.Boat { number = number, mooring = line.Substring(bar + 1) });
                }
                if (boats.Count == 0) return;
                GameObject old = GameObject.Find(DockHoldKeeper.KeeperName);
                // A keeper left from an earlier load is destroyed, and its OnDestroy frees any
                // boats it still holds.
                if (old != null && old.GetComponent<DockHoldKeeper>() != null) UnityEngine.Object.Destroy(old);
                GameObject g = new GameObject(DockHoldKeeper.KeeperName);
                // The keeper must outlive the scene changes of the load.
                UnityEngine.Object.DontDestroyOnLoad(g);
                g.AddComponent<DockHoldKeeper>().Begin(boats);
            }
            catch (Exception e) { Say("reading the moored boats from the save - " + e.Message); }
        }

        // The box round a boat's solid colliders.
        private static bool Hull(GameObject boat, out Bounds hull)
        {
            hull = default(Bounds);
            bool any = false;
            foreach (Collider c in boat.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                // The first collider's bounds start the box. Encapsulating into the default box
                // would pull the world origin into the hull.
                if (!any) { hull = c.bounds; any = true; } else hull.Encapsulate(c.bounds);
            }
            return any;
        }

        private static float Distance(Bounds b, Vector3 p)
        {
            // Clamps p into the box, so the distance is zero inside it. With min (0,0,0), max
            // (2,2,2) and p (5,1,1), q is (2,1,1) and the distance is 3.
            Vector3 q = Vector3.Max(b.min, Vector3.Min(b.max, p));
            return (p - q).magnitude;
        }

        internal static string PathOf(Transform t)
        {
            string s = t.name;
            // Builds "root/child/name", the path form GameObject.Find accepts.
            for (Transform p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
            return s;
        }
    }

    // Holds the boats named in the save once the game lets them go, and lets each go when its
    // mooring stands again or its time is up.
    internal sealed class DockHoldKeeper : MonoBehaviour
    {
        /// <summary>
        /// AfterLoad finds an earlier keeper by this name.
        /// </summary>
        internal const string KeeperName = "Sailwind dock hold (boats)";

        internal sealed class Boat
        {
            public int number;
            public string mooring;
            public Rigidbody body;
            /// <summary>
            /// The body's kinematic flag before the hold, put back on release.
            /// </summary>
            public bool was;
            /// <summary>
            /// Stays -1 until the boat is held. A null body after that means the boat was
            /// destroyed.
            /// </summary>
            public float since = -1f;
            public bool done;
        }

        private List<Boat> _boats;

        internal void Begin(List<Boat> boats)
        {
            _boats = boats;
        }

        private void Update()
        {
            try
            {
                // A keeper whose Begin was never called removes itself.
                if (_boats == null) { Destroy(gameObject); return; }
                if (!DockHold.IsOn()) { LetAllGo("the hold was switched off"); return; }
                // Nothing is held until the game has finished loading and lets the boats go.
                if (GameState.currentlyLoading || !GameState.playing) return;
                // Stays false once every boat is done, and then the keeper goes.
                bool left = false;
                foreach (Boat b in _boats)
                {
                    if (b.done) continue;
                    left = true;
                    if (b.body == null)
                    {
                        if (b.since >= 0f) { b.done = true; continue; } // the boat is gone
                        SaveableObject so = null;
                        // If GetObject throws, the boat is treated as not in this game.
                        try { so = SaveLoadManager.instance != null ? SaveLoadManager.instance.GetObject(b.number) : null; }
                        catch (Exception) { }
                        Rigidbody rb = so != null ? so.GetComponent<Rigidbody>() : null;
                        if (rb == null) { b.done = true; DockHold.Say("boat number " + b.number + " is not in this game - nothing to hold."); continue; }
                        if (Stands(b)) { b.done = true; continue; } // its mooring is there already
                        b.body = rb;
                        b.was = rb.isKinematic;
                        b.since = Time.time;
                        // The motion is cleared before the body is frozen, so it rests where it
                        // lay.
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        rb.isKinematic = true;
                        DockHold.Say("'" + so.name + "' held still till its mooring '" + b.mooring + "' stands again.");
                        continue;
                    }
                    // The game may let it go again; it is held until its time is up.
                    if (!b.body.isKinematic) b.body.isKinematic = true;
                    float held = Time.time - b.since;
                    // If the mooring stands and the time is also up in the same frame, the mooring
                    // reason is the one logged.
                    if (Stands(b)) Let(b, "its mooring stands again after " + held.ToString("F1") + " s");
                    else if (held >= DockHold.HoldFor) Let(b, "its mooring was not there after " + DockHold.HoldFor.ToString("F0") + " s");
                }
                if (!left) Destroy(gameObject);
            }
            catch (Exception e) { DockHold.Say(e.Message); LetAllGo("an error"); }
        }

        private static bool Stands(Boat b)
        {
            GameObject m = GameObject.Find(b.mooring);
            return m != null && m.activeInHierarchy;
        }

        private static void Let(Boat b, string why)
        {
            b.done = true;
            // The body is null only for boats never held, so there is nothing to restore.
            if (b.body == null) return;
            b.body.isKinematic = b.was;
            DockHold.Say("'" + b.body.name + "' let go - " + why + ".");
        }

        private void LetAllGo(string why)
        {
            if (_boats != null)
                foreach (Boat b in _boats)
                    if (!b.done) Let(b, why);
            // Cleared before Destroy, so OnDestroy finds nothing left to free.
            _boats = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Also runs when a later load's keeper replaces this one.
        /// </summary>
        private void OnDestroy()
        {
            // A boat is never left held when the keeper goes.
            if (_boats != null)
                foreach (Boat b in _boats)
                    if (!b.done && b.body != null) { b.done = true; b.body.isKinematic = b.was; }
        }
    }
}
