// Stands in for the Tamarack mod's API, written from the plug-in's calls:
// its camp on Dalkey Island, the events it raises when the camp is built and when the island is
// taken down, and what it lends to other mods (the ground's height, its materials and tiles,
// its wheel pit, and its tricorn hat).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TamarackIsland
{
    public static class TamarackApi
    {
        // The camp's transform and its island's, once the camp stands.
        public static event Action<Transform, Transform> CampBuilt;
        // Why the island went.
        public static event Action<string> IslandTakenDown;

        internal const string CampName = "Tamarack camp (Martello Tower)";

        private static Transform camp;
        private static Terrain ground;
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Vector2> tiles = new Dictionary<string, Vector2>();

        // The camp standing now; null while there is none.
        public static Transform CampRoot
        {
            get { return camp != null ? camp : null; }
        }

        // The height of the ground at a point of the island (east, north), in the island's own
        // space; NaN off the island's ground.
        public static float GroundHeight(float e, float n)
        {
            if (camp == null || ground == null || ground.terrainData == null) return float.NaN;
            Transform island = camp.parent;
            Vector3 world = island.TransformPoint(new Vector3(e, 0f, n));
            Vector3 corner = ground.transform.position;
            Vector3 size = ground.terrainData.size;
            if (world.x < corner.x || world.z < corner.z || world.x > corner.x + size.x || world.z > corner.z + size.z) return float.NaN;
            float y = ground.SampleHeight(world) + corner.y;
            return island.InverseTransformPoint(new Vector3(world.x, y, world.z)).y;
        }

        // One of the camp's materials by name ("oak", "boards", "weathered boards", "bark",
        // "log ends", "iron"); null for one it does not have.
        public static Material CampMaterial(string which)
        {
            Material m;
            return camp != null && which != null && materials.TryGetValue(which, out m) ? m : null;
        }

        // How many metres one picture of a material covers (across, along); zero for an unknown one.
        public static Vector2 CampTile(string which)
        {
            Vector2 t;
            return camp != null && which != null && tiles.TryGetValue(which, out t) ? t : Vector2.zero;
        }

        // The water's top in the camp's wheel pit, in the camp's space; false when the camp has none.
        public static bool CampWheelPit(out Vector3 pit)
        {
            Transform p = camp != null ? camp.Find("wheel pit (Tamarack camp)") : null;
            pit = p != null ? p.localPosition : Vector3.zero;
            return p != null;
        }

        // Puts the camp's tricorn hat on a figure's head; false when there is no figure or it
        // wears one already.
        public static bool Tricorn(Transform figure)
        {
            if (figure == null || figure.Find(MartelloCamp.HatName) != null) return false;
            MartelloCamp.Hat(figure, CampMaterial("boards"));
            return true;
        }

        internal static void Built(Transform builtCamp, Terrain builtGround, Dictionary<string, Material> mats, Dictionary<string, Vector2> tileSizes)
        {
            camp = builtCamp;
            ground = builtGround;
            materials.Clear();
            foreach (KeyValuePair<string, Material> m in mats) materials[m.Key] = m.Value;
            tiles.Clear();
            foreach (KeyValuePair<string, Vector2> t in tileSizes) tiles[t.Key] = t.Value;
            CampBuilt?.Invoke(camp, camp.parent);
        }

        internal static void TakenDown(string why)
        {
            camp = null;
            ground = null;
            materials.Clear();
            tiles.Clear();
            IslandTakenDown?.Invoke(why);
        }
    }
}
