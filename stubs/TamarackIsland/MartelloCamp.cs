// Stands in for the Tamarack mod: the camp it builds on its island, Dalkey
// Island, under the game's shifting world - a plain plateau of ground, the camp's office, its
// stacking ground for logs and the wheel pit of its old stream, and the camp's materials.
using System.Collections.Generic;
using UnityEngine;

namespace TamarackIsland
{
    internal static class MartelloCamp
    {
        internal const string IslandName = "Dalkey Island (Martello Tower)";
        internal const string HatName = "tricorn (Tamarack camp)";

        // Where the island stands in the shifting world, how far its ground reaches from its
        // centre, and the plateau's height (the camp stands on it).
        private static readonly Vector3 IslandAt = new Vector3(-3000f, 0f, 4000f);
        private const float Reach = 150f;
        private const float Plateau = 20f;
        private const float Flat = 90f;
        private const int Resolution = 65;

        // Builds the island where it is missing and the camp on it; returns the camp.
        internal static Transform Build(Transform world)
        {
            Transform island = world.Find(IslandName);
            if (island == null)
            {
                island = new GameObject(IslandName).transform;
                island.SetParent(world, false);
                island.localPosition = IslandAt;
            }
            Terrain ground = island.GetComponentInChildren<Terrain>(true);
            if (ground == null) ground = Ground(island);

            Dictionary<string, Material> mats = new Dictionary<string, Material>();
            mats["oak"] = Mat("oak", new Color(0.47f, 0.36f, 0.25f));
            mats["boards"] = Mat("boards", new Color(0.62f, 0.5f, 0.36f));
            mats["weathered boards"] = Mat("weathered boards", new Color(0.55f, 0.53f, 0.5f));
            mats["bark"] = Mat("bark", new Color(0.33f, 0.26f, 0.2f));
            mats["log ends"] = Mat("log ends", new Color(0.78f, 0.64f, 0.45f));
            mats["iron"] = Mat("iron", new Color(0.24f, 0.24f, 0.25f));
            Dictionary<string, Vector2> tiles = new Dictionary<string, Vector2>();
            foreach (string m in mats.Keys) tiles[m] = new Vector2(2f, 2f);
            tiles["bark"] = new Vector2(1.2f, 2.4f);

            Transform old = island.Find(TamarackApi.CampName);
            if (old != null)
            {
                old.SetParent(null, false);
                Object.Destroy(old.gameObject);
            }
            Transform camp = new GameObject(TamarackApi.CampName).transform;
            camp.SetParent(island, false);
            Transform office = Part(camp, "office (Tamarack camp)", new Vector3(8f, Plateau, -14f), 270f);
            Box(office, "office walls", new Vector3(-3f, 0f, -2.5f), new Vector3(3f, 3.2f, 2.5f), mats["boards"]);
            Box(office, "office roof", new Vector3(-3.4f, 3.2f, -2.9f), new Vector3(3.4f, 3.4f, 2.9f), mats["weathered boards"]);
            Part(camp, "stacking ground (Tamarack camp)", new Vector3(40f, Plateau, 8f), 90f);
            Part(camp, "wheel pit (Tamarack camp)", new Vector3(26f, Plateau - 1.2f, 23.1f), 0f);
            TamarackApi.Built(camp, ground, mats, tiles);
            return camp;
        }

        // The hat on a figure's head, 1.75 m up.
        internal static void Hat(Transform figure, Material felt)
        {
            Transform hat = Part(figure, HatName, new Vector3(0f, 1.75f, 0f), 0f);
            Box(hat, "crown", new Vector3(-0.25f, 0f, -0.25f), new Vector3(0.25f, 0.12f, 0.25f), felt);
        }

        // The island's ground: a plateau round its centre, sloping to the sea at its edge.
        private static Terrain Ground(Transform island)
        {
            TerrainData data = new TerrainData();
            data.heightmapResolution = Resolution;
            data.size = new Vector3(2f * Reach, 2f * Plateau, 2f * Reach);
            float[,] heights = new float[Resolution, Resolution];
            for (int z = 0; z < Resolution; z++)
            {
                for (int x = 0; x < Resolution; x++)
                {
                    float e = (x / (Resolution - 1f) * 2f - 1f) * Reach;
                    float n = (z / (Resolution - 1f) * 2f - 1f) * Reach;
                    float r = Mathf.Sqrt(e * e + n * n);
                    heights[z, x] = 0.5f * Mathf.Clamp01((Reach - r) / (Reach - Flat));
                }
            }
            data.SetHeights(0, 0, heights);
            GameObject go = new GameObject("Dalkey Island ground");
            go.transform.SetParent(island, false);
            go.transform.localPosition = new Vector3(-Reach, 0f, -Reach);
            Terrain terrain = go.AddComponent<Terrain>();
            terrain.terrainData = data;
            return terrain;
        }

        private static Material Mat(string name, Color colour)
        {
            Material m = new Material(Shader.Find("Standard"));
            m.name = "Tamarack camp " + name;
            m.color = colour;
            return m;
        }

        private static Transform Part(Transform parent, string name, Vector3 at, float yaw)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return t;
        }

        // A box between two corners, drawn with the material.
        private static void Box(Transform parent, string name, Vector3 lo, Vector3 hi, Material mat)
        {
            Vector3[] v =
            {
                new Vector3(lo.x, lo.y, lo.z), new Vector3(hi.x, lo.y, lo.z), new Vector3(hi.x, hi.y, lo.z), new Vector3(lo.x, hi.y, lo.z),
                new Vector3(lo.x, lo.y, hi.z), new Vector3(hi.x, lo.y, hi.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(lo.x, hi.y, hi.z)
            };
            int[] t =
            {
                0, 2, 1, 0, 3, 2,  4, 5, 6, 4, 6, 7,  0, 1, 5, 0, 5, 4,
                3, 6, 2, 3, 7, 6,  0, 4, 7, 0, 7, 3,  1, 2, 6, 1, 6, 5
            };
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = v;
            mesh.triangles = t;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.AddComponent<BoxCollider>();
        }
    }
}
