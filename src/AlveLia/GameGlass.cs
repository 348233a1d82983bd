using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlveLia
{
    // The game's own window glass in a mod's houses. The houses are built with the mod's own
    // glass; once the game's glass of the chosen name is loaded, a copy of it takes the place of
    // the mod's glass in every window, and windows built after that get a copy of their own
    // straight away.
    internal static class GameGlass
    {
        private static string _want;
        private static Material _glass;
        private static readonly List<Material> _own = new List<Material>();
        private static Action<string> _log;

        // The name of the game's glass material to use; null keeps the mod's own glass.
        internal static void Want(string gameMaterial)
        {
            _want = string.IsNullOrEmpty(gameMaterial) ? null : gameMaterial;
        }

        // Sets a watcher going on the host that looks for the game's glass until it is found.
        internal static void Ensure(GameObject host, Action<string> log)
        {
            _log = log;
            if (_want == null)
            {
                if (log != null) log("window glass: our own, as chosen.");
                return;
            }
            if (host == null || _glass != null || host.GetComponent<GlassWatch>() != null) return;
            host.AddComponent<GlassWatch>();
        }

        // The glass a window is to have: a copy of the game's once it is found (the caller's own,
        // to rename or tint), else the mod's own, which is then changed for the game's when that
        // comes.
        internal static Material Follow(Material own)
        {
            if (own == null || _want == null) return own;
            if (_glass != null) return new Material(_glass);
            if (!_own.Contains(own)) _own.Add(own);
            return own;
        }

        // True once the game's glass is found and has been put in the windows.
        internal static bool Look()
        {
            if (_want == null || _glass != null) return true;
            Material found = null;
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == _want && !_own.Contains(m)) { found = m; break; }
            if (found == null) return false;
            // A copy, so our windows keep their glass when the game unloads its own.
            _glass = new Material(found) { name = found.name + " (our windows)" };
            int windows = 0;
            foreach (Renderer r in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && _own.Contains(mats[i])) { mats[i] = _glass; changed = true; }
                if (changed) { r.sharedMaterials = mats; windows++; }
            }
            _own.Clear();
            if (_log != null) _log("window glass: the game's '" + found.name + "' found - put in " + windows + " of our houses' window parts.");
            return true;
        }
    }

    // Looks for the game's glass every five seconds, and goes once it is found.
    internal sealed class GlassWatch : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 5f;
            try { if (GameGlass.Look()) Destroy(this); }
            catch (Exception) { }
        }
    }
}
