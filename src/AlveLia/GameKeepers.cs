using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlveLia
{
    // Figures for a mod's sites, copied from the game's own keepers (the shopkeepers standing
    // in its towns). A Keeper names whose figure is copied; once made, its parts are the game's
    // "Chr_" parts he was seen wearing.
    internal static class GameKeepers
    {
        internal sealed class Keeper
        {
            internal string who;
            // The island the game's keeper stands at, by its number in the game's islands.
            internal int island;
            // The parts he wears, as last read from the game's figure.
            internal readonly List<string> parts = new List<string>();
        }

        // The keeper at Kicia Bay (island 27).
        internal static readonly Keeper KiciaManager = new Keeper { who = "the Kicia Bay keeper", island = 27 };

        private static readonly List<string> _uniform = new List<string>();
        private static int _uniformOf;

        // The keepers' own uniform: the parts every one of the game's keepers wears, read from
        // the keepers loaded when a figure is made.
        internal static IEnumerable<string> Uniform
        {
            get { return _uniform; }
        }

        // A copy of the game's keeper under parent, at the given place and turn, inactive. The
        // game's own scripts are taken off the copy; its materials are its own copies, listed in
        // own for the caller to free with the figure. Null, with the reason in note, if the
        // game's keeper is not loaded.
        internal static GameObject Make(Transform parent, string name, Vector3 at, float yaw, Keeper look,
                                        List<UnityEngine.Object> own, out string note)
        {
            if (parent == null || look == null) { note = "nowhere to stand"; return null; }
            List<Shopkeeper> keepers = Loaded();
            ReadUniform(keepers);
            Shopkeeper src = Nearest(keepers, look.island);
            if (src == null) { note = "no keeper of the game's is loaded to copy for " + look.who; return null; }
            look.parts.Clear();
            foreach (SkinnedMeshRenderer part in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (part != null && part.gameObject.activeSelf && part.name.StartsWith("Chr_", StringComparison.Ordinal)
                    && !look.parts.Contains(part.name))
                    look.parts.Add(part.name);

            // The copy is made inactive, so none of the game's scripts on it wakes.
            GameObject srcGo = src.gameObject;
            bool was = srcGo.activeSelf;
            srcGo.SetActive(false);
            GameObject copy;
            try { copy = UnityEngine.Object.Instantiate(srcGo); }
            finally { srcGo.SetActive(was); }
            copy.name = name;
            int scripts = 0;
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.GetType().Assembly == typeof(Shopkeeper).Assembly)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                    scripts++;
                }
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = at;
            copy.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            // His outfit and the uniform are shown; the rest is left to the caller.
            HashSet<string> dress = new HashSet<string>(look.parts);
            foreach (string u in _uniform) dress.Add(u);
            int worn = 0, mats = 0;
            foreach (SkinnedMeshRenderer part in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (part == null) continue;
                if (dress.Contains(part.name)) { part.gameObject.SetActive(true); worn++; }
                mats += OwnMaterials(part, own);
            }
            foreach (MeshRenderer part in copy.GetComponentsInChildren<MeshRenderer>(true))
                if (part != null) mats += OwnMaterials(part, own);
            note = "the game's keeper '" + srcGo.name + "' copied for " + look.who + " (" + worn + " parts worn, "
                + scripts + " of the game's scripts taken off, " + mats + " materials of his own)";
            return copy;
        }

        // The renderer gets copies of its materials, so a change to the figure never reaches the
        // game's keepers.
        private static int OwnMaterials(Renderer r, List<UnityEngine.Object> own)
        {
            Material[] mats = r.sharedMaterials;
            if (mats == null) return 0;
            int n = 0;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                mats[i] = new Material(mats[i]) { name = mats[i].name };
                if (own != null) own.Add(mats[i]);
                n++;
            }
            r.sharedMaterials = mats;
            return n;
        }

        // The game's keepers in its loaded towns, with a figure to copy.
        private static List<Shopkeeper> Loaded()
        {
            List<Shopkeeper> found = new List<Shopkeeper>();
            foreach (Shopkeeper k in Resources.FindObjectsOfTypeAll<Shopkeeper>())
            {
                if (k == null || !k.gameObject.scene.IsValid()) continue;
                // Only a keeper with a figure of skinned parts can be copied.
                if (k.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0) continue;
                found.Add(k);
            }
            return found;
        }

        private static Shopkeeper Nearest(List<Shopkeeper> keepers, int island)
        {
            Transform[] all = Refs.islands;
            Transform isl = all != null && island >= 0 && island < all.Length ? all[island] : null;
            Shopkeeper best = null;
            float bestD = float.MaxValue;
            foreach (Shopkeeper k in keepers)
            {
                float d = isl != null ? (k.transform.position - isl.position).sqrMagnitude : 0f;
                if (d < bestD) { bestD = d; best = k; }
            }
            return best;
        }

        // The parts worn by every loaded keeper, read again whenever more keepers are loaded.
        private static void ReadUniform(List<Shopkeeper> keepers)
        {
            if (keepers.Count < 2 || keepers.Count <= _uniformOf) return;
            _uniformOf = keepers.Count;
            HashSet<string> all = null;
            foreach (Shopkeeper k in keepers)
            {
                HashSet<string> mine = new HashSet<string>();
                foreach (SkinnedMeshRenderer part in k.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (part != null && part.gameObject.activeSelf && part.name.StartsWith("Chr_", StringComparison.Ordinal))
                        mine.Add(part.name);
                if (all == null) all = mine; else all.IntersectWith(mine);
            }
            _uniform.Clear();
            if (all != null) _uniform.AddRange(all);
            _uniform.Sort(StringComparer.Ordinal);
        }
    }
}
