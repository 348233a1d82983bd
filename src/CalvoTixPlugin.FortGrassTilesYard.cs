/*
 * Procedurally paints two tiling textures (grass, terracotta tiles), removes terrain detail
 * density over the fort's built areas, lays the house's tiled floor, and furnishes the garden
 * yard. The texture builders are static and share a pattern: fill a per-pixel Color32 array from
 * noise fields and one seeded System.Random, stamp shapes with wrap-around writes, then hand the
 * array to Finish. ClearFortGrass reads _fortFrame and _gardenFrame and returns 0 while either is
 * null. GardenYard dereferences _gardenFarm and writes _farmGo, _gardenFarm.handIn, _plotSigns
 * entries and _pad, which other members can then read.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using AlveLia;
namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Layers a base tone from two noise fields, a tint from a third, then dark under-blades,
        /// coloured blades, flowers, earth patches, specks and small ellipses; each stamp wraps at
        /// the edges so the texture tiles. Every alpha stays 0.
        /// </summary>
        private static Texture2D GrassTex(int size, int seed)
        {
            // Scale against a 512 texture; stamp counts below use num * num so density per pixel
            // stays constant, e.g. size 256 gives num 0.5 and 900 under-blades become 225.
            float num = (float)size / 512f;
            float[] array = Blotch(size, 3, seed);
            float[] array2 = Blotch(size, 8, seed + 1);
            float[] array3 = Blotch(size, 5, seed + 2);
            System.Random rnd = new System.Random(seed + 3);
            Color32[] array4 = new Color32[size * size];
            Color32[] array5 = new Color32[3] { new Color32(50, 64, 30, 0), new Color32(60, 74, 34, 0), new Color32(70, 82, 38, 0) };
            for (int i = 0; i < array4.Length; i++)
            {
                // Example: array 0.4 and array2 -0.2 give 0.22 - 0.09 = 0.13, which is under 0.18
                // but not under -0.2, so the middle tone is chosen.
                float num2 = array[i] * 0.55f + array2[i] * 0.45f;
                Color32 color = ((!(num2 < -0.2f)) ? ((!(num2 < 0.18f)) ? array5[2] : array5[1]) : array5[0]);
                float num3 = array3[i];
                // Only values beyond ±0.35 tint the pixel; anything between leaves the base tone
                // untouched.
                if (num3 > 0.35f)
                {
                    color = Color32.Lerp(color, new Color32(92, 100, 48, 0), 0.5f);
                }
                else if (num3 < -0.35f)
                {
                    color = Color32.Lerp(color, new Color32(40, 56, 24, 0), 0.5f);
                }
                color.a = 0;
                array4[i] = color;
            }
            // Plot helper; the double modulo maps negative coordinates to the opposite side, e.g.
            // size 512 and x = -3 gives (-3 + 512) % 512 = 509, so stamps crossing an edge
            // reappear on the other side.
            Action<float, float, Color32> action = delegate(float x, float y, Color32 c)
            {
                int num12 = (Mathf.FloorToInt(x) % size + size) % size;
                int num13 = (Mathf.FloorToInt(y) % size + size) % size;
                array4[num13 * size + num12] = c;
            };
            Func<float> rf = () => (float)rnd.NextDouble();
            // Walks ln one-pixel steps from (x, y), turning by bend each step so the blade curves;
            // width tapers linearly from w0 towards 0, each step paints a cross-section along the
            // perpendicular (num11, x2), and brightness rises from 0.92 at the base towards 1.08
            // at the tip. x, y and ang are the delegate's own parameters, so changing them does
            // not affect the caller.
            Action<float, float, float, float, float, Color32, float> blade = delegate(float x, float y, float ang, float ln, float w0, Color32 col, float bend)
            {
                for (int j = 0; j < (int)ln; j++)
                {
                    float num9 = (float)j / ln;
                    float num10 = w0 * (1f - num9);
                    ang += bend;
                    x += Mathf.Cos(ang);
                    y += Mathf.Sin(ang);
                    float num11 = 0f - Mathf.Sin(ang);
                    float x2 = Mathf.Cos(ang);
                    float num12 = 0.92f + 0.16f * num9;
                    Color32 color2 = new Color32(B(col.r * num12), B(col.g * num12), B(col.b * num12), 0);
                    int num13 = Mathf.RoundToInt(num10);
                    for (int k = -num13; k <= num13; k++)
                    {
                        // The 0.3 tolerance trims the rounded span: half-width 1.4 rounds to 1 and
                        // keeps k = -1..1, while 0.6 also rounds to 1 but drops |k| = 1 (1 > 0.9),
                        // leaving one pixel.
                        if (Mathf.Abs(k) <= num10 + 0.3f)
                        {
                            action(x + num11 * (float)k, y + x2 * (float)k, color2);
                        }
                    }
                }
            };
            // First pass: uniformly dark, 1.6-wide blades leaning around -0.8 rad (±0.5), so the
            // later coloured blades sit on top of them.
            for (int j = 0; j < Mathf.RoundToInt(900f * num * num); j++)
            {
                blade(rf() * (float)size, rf() * (float)size, -0.8f + (rf() - 0.5f) * 1f, 10f + rf() * 18f, 1.6f, new Color32(40, 54, 24, 0), (rf() - 0.5f) * 0.06f);
            }
            Color32[] array6 = new Color32[6]
            {
                new Color32(70, 90, 40, 0),
                new Color32(80, 98, 44, 0),
                new Color32(62, 80, 36, 0),
                new Color32(74, 86, 38, 0),
                new Color32(96, 106, 50, 0),
                new Color32(110, 114, 58, 0)
            };
            // Weights for array6 sum to 1.0 and are scanned cumulatively; the loop stops before
            // the last index, so any roll not caught earlier uses the last colour. Example: roll
            // 0.5 passes 0.21 and 0.42 and stops at 0.60, index 2.
            float[] array7 = new float[6] { 0.21f, 0.21f, 0.18f, 0.18f, 0.13f, 0.09f };
            for (int j = 0; j < Mathf.RoundToInt(5200f * num * num); j++)
            {
                float num4 = rf();
                float num5 = 0f;
                int num6 = 0;
                while (num6 < array7.Length - 1)
                {
                    num5 += array7[num6];
                    if (num4 < num5)
                    {
                        break;
                    }
                    num6++;
                }
                // About 4% of blades take a straw colour instead of the weighted pick.
                Color32 col2 = ((!(rf() < 0.04f)) ? array6[num6] : new Color32(140, 128, 90, 0));
                blade(rf() * (float)size, rf() * (float)size, -0.8f + (rf() - 0.5f) * 1.3f, 9f + rf() * 20f, 1f + rf() * 0.9f, col2, (rf() - 0.5f) * 0.08f);
            }
            for (int j = 0; j < Mathf.RoundToInt(260f * num * num); j++)
            {
                int num16 = rnd.Next(size);
                int num17 = rnd.Next(size);
                float num18 = array3[num17 * size + num16] * 0.7f + array2[num17 * size + num16] * 0.3f;
                // A flower needs the noise mix at or above 0.15, then passes with probability
                // (num18 - 0.15) * 1.6 (e.g. 0.4 gives 0.4), then a further 82% roll.
                if (!(num18 < 0.15f) && !(rf() > (num18 - 0.15f) * 1.6f) && !(rf() > 0.82f))
                {
                    float num19 = 2.4f + rf() * 1.4f;
                    int num20 = ((!(rf() < 0.75f)) ? 5 : 7);
                    for (int k = 0; k < num20; k++)
                    {
                        // Petals are evenly spaced around the circle with up to 0.4 rad of jitter;
                        // each is drawn as three parallel rays 0.6 px apart, num19 (2.4 to 3.8)
                        // pixels long.
                        float num21 = (float)k * 6.283f / (float)num20 + rf() * 0.4f;
                        // Shading factor runs from 1.0 when the petal angle is near 2.3 rad down
                        // to 0.76 opposite it.
                        float num22 = 0.88f + 0.12f * Mathf.Cos(num21 - 2.3f);
                        Color32 color3 = new Color32(B(232f * num22), B(230f * num22), B(214f * num22), 0);
                        for (int l = 1; (float)l <= num19; l++)
                        {
                            float[] array8 = new float[3] { -0.6f, 0f, 0.6f };
                            foreach (float num23 in array8)
                            {
                                action((float)num16 + Mathf.Cos(num21) * (float)l - Mathf.Sin(num21) * num23, (float)num17 + Mathf.Sin(num21) * (float)l + Mathf.Cos(num21) * num23, color3);
                            }
                        }
                    }
                    // The centre and its four neighbours are drawn after the petals so they cover
                    // the petal roots.
                    Color32 col = new Color32(206, 168, 52, 0);
                    action(num16, num17, col);
                    action(num16 + 1, num17, col);
                    action(num16 - 1, num17, col);
                    action(num16, num17 + 1, col);
                    action(num16, num17 - 1, col);
                }
            }
            Color32[] earth = new Color32[4]
            {
                new Color32(112, 92, 64, 0),
                new Color32(124, 102, 72, 0),
                new Color32(104, 86, 60, 0),
                new Color32(134, 112, 80, 0)
            };
            // Draws a noisy earth patch: vertical offsets count 1.2 times (1.44 squared) so
            // patches come out wider than tall, and the ±0.275 jitter roughens the edge. Values
            // under 0.85 take a random earth colour; 0.85 to 1.15 take a rim colour 45% of the
            // time. The scan half-width r * 1.6 covers the largest reachable normalised radius,
            // 1.15 + 0.275 = 1.425.
            Action<float, float, float> crack = delegate(float bx, float by, float r)
            {
                int num10 = Mathf.CeilToInt(r * 1.6f);
                for (int l = -num10; l <= num10; l++)
                {
                    for (int m = -num10; m <= num10; m++)
                    {
                        float num11 = Mathf.Sqrt((float)(m * m) + (float)(l * l) * 1.44f) / r + (rf() - 0.5f) * 0.55f;
                        if (num11 < 0.85f)
                        {
                            action(bx + (float)m, by + (float)l, earth[rnd.Next(earth.Length)]);
                        }
                        else if (num11 < 1.15f && rf() < 0.45f)
                        {
                            action(bx + (float)m, by + (float)l, new Color32(112, 100, 70, 0));
                        }
                    }
                }
            };
            // Each main patch gets 0 to 3 satellites offset up to ±15 by ±11 pixels (scaled), so
            // bare ground appears in clusters.
            for (int j = 0; j < Mathf.RoundToInt(42f * num * num); j++)
            {
                float num8 = rnd.Next(size);
                float num9 = rnd.Next(size);
                crack(num8, num9, (4f + rf() * 7f) * num);
                for (int i = rnd.Next(4); i > 0; i--)
                {
                    crack(num8 + (rf() - 0.5f) * 30f * num, num9 + (rf() - 0.5f) * 22f * num, (2.5f + rf() * 3.5f) * num);
                }
            }
            Color32[] array9 = new Color32[3]
            {
                new Color32(150, 136, 100, 0),
                new Color32(128, 118, 86, 0),
                new Color32(96, 84, 62, 0)
            };
            for (int j = 0; j < Mathf.RoundToInt(1800f * num * num); j++)
            {
                action(rnd.Next(size), rnd.Next(size), array9[rnd.Next(array9.Length)]);
            }
            // Small filled ellipses: semi-axes num26 (3 to 5 px) along a random direction in 0..π
            // and half that across; the fixed -6..6 window covers the largest semi-axis of 5.
            for (int j = 0; j < Mathf.RoundToInt(10f * num * num); j++)
            {
                int num24 = rnd.Next(size);
                int num25 = rnd.Next(size);
                float num26 = 3f + 2f * rf();
                float num27 = num26 * 0.5f;
                float num28 = rf() * 3.14f;
                float num29 = Mathf.Cos(num28);
                float num30 = Mathf.Sin(num28);
                Color32 col3 = ((!(rf() < 0.5f)) ? new Color32(126, 92, 56, 0) : new Color32(150, 104, 52, 0));
                for (int l = -6; l <= 6; l++)
                {
                    for (int m = -6; m <= 6; m++)
                    {
                        float num31 = ((float)m * num29 + (float)l * num30) / num26;
                        float num32 = (0f - (float)m) * num30 + (float)l * num29;
                        float num33 = num32 / num27;
                        if (num31 * num31 + num33 * num33 <= 1f)
                        {
                            action(num24 + m, num25 + l, col3);
                        }
                    }
                }
            }
            // RGBA32 with mipmaps; the pixel array is passed to Finish with the new texture.
            return AlveLia.TextureLook.Sig(Finish(new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "fort english grass"
            }, array4), "GrassTex");
        }
        /// <summary>
        /// Returns 0 when Inside reports p within q, otherwise the smallest distance to any edge,
        /// taking each vertex to the next with wrap-around and clamping the projection onto the
        /// segment. The 0.0001 floor stops a zero-length edge (duplicate vertices) from dividing by
        /// zero; its t then becomes 0, giving the distance to that vertex.
        /// </summary>
        private static float QuadDistance(Vector2[] q, Vector2 p)
        {
            if (Inside(q, p))
            {
                return 0f;
            }
            float num = float.MaxValue;
            for (int i = 0; i < q.Length; i++)
            {
                Vector2 vector = q[i];
                Vector2 rhs = q[(i + 1) % q.Length] - vector;
                float num2 = Mathf.Clamp01(Vector2.Dot(p - vector, rhs) / Mathf.Max(0.0001f, rhs.sqrMagnitude));
                num = Mathf.Min(num, Vector2.Distance(p, vector + rhs * num2));
            }
            return num;
        }
        /// <summary>
        /// Zeroes terrain detail density in cells near the house floor, the courtyard, the tent
        /// footprint, the yard, the garden plots and the fort paths, and returns the sum of the
        /// density values removed. Returns 0 without changes when the frames are null, the detail
        /// grid is empty or there are no detail prototypes.
        /// </summary>
        private int ClearFortGrass(Terrain terr)
        {
            if (_fortFrame == null || _gardenFrame == null)
            {
                return 0;
            }
            TerrainData terrainData = terr.terrainData;
            int detailWidth = terrainData.detailWidth;
            int detailHeight = terrainData.detailHeight;
            int num = ((terrainData.detailPrototypes != null) ? terrainData.detailPrototypes.Length : 0);
            if (detailWidth <= 0 || detailHeight <= 0 || num == 0)
            {
                return 0;
            }
            Vector3 position = terr.transform.position;
            Vector3 size = terrainData.size;
            // World units per detail cell along x and z.
            float num2 = size.x / (float)detailWidth;
            float num3 = size.z / (float)detailHeight;
            // Two fort-local corners are taken to world space and the min/max of their x and z
            // give the scan box, clamped to the detail grid. Example: terrain at x 0, 2 m cells
            // and a minimum x of 101 give column floor(50.5) = 50.
            Vector3 vector = _fortFrame.TransformPoint(new Vector3(-4f, 0f, 36f));
            Vector3 vector2 = _fortFrame.TransformPoint(new Vector3(60f, 0f, 82f));
            int num4 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(vector.x, vector2.x) - position.x) / num2), 0, detailWidth - 1);
            int num5 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(vector.x, vector2.x) - position.x) / num2), 0, detailWidth - 1);
            int num6 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(vector.z, vector2.z) - position.z) / num3), 0, detailHeight - 1);
            int num7 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(vector.z, vector2.z) - position.z) / num3), 0, detailHeight - 1);
            int num8 = num5 - num4 + 1;
            int num9 = num7 - num6 + 1;
            if (num8 <= 0 || num9 <= 0)
            {
                return 0;
            }
            // Mask indexed [row along z, column along x], the same layout GetDetailLayer returns,
            // so the two can be read with the same indices.
            bool[,] array = new bool[num9, num8];
            // The field is reset right before FortPathPts is called; the returned list is indexed
            // in step with FortPaths below, so it needs at least FortPaths.Length entries.
            _fortPathPts = null;
            List<Vector2[]> list = FortPathPts();
            Vector2[] poly = TentFootprint(0.3f);
            for (int i = 0; i < num9; i++)
            {
                for (int j = 0; j < num8; j++)
                {
                    // Cell centre (+0.5 cell) at the fort frame's height; only the x and z of the
                    // local points are used.
                    Vector3 position2 = new Vector3(position.x + ((float)(num4 + j) + 0.5f) * num2, _fortFrame.position.y, position.z + ((float)(num6 + i) + 0.5f) * num3);
                    Vector3 vector3 = _fortFrame.InverseTransformPoint(position2);
                    Vector3 vector4 = _gardenFrame.InverseTransformPoint(position2);
                    Vector2 p = new Vector2(vector3.x, vector3.z);
                    Vector2 p2 = new Vector2(vector4.x, vector4.z);
                    // The tent footprint is tested in the garden frame (p2); the house, courtyard
                    // and yard tests use fort coordinates (p).
                    bool flag = QuadDistance(HouseFloor, p) < 0.4f || QuadDistance(CourtyardOutline(), p) < CourtGrassClear || Inside(poly, p2) || Inside(YardOutline, p);
                    if (!flag)
                    {
                        Plot[] gardenPlots = GardenPlots;
                        for (int k = 0; k < gardenPlots.Length; k++)
                        {
                            float[] rect = gardenPlots[k].rect;
                            // Plot rects are read as [minX, minZ, maxX, maxZ] in garden
                            // coordinates, widened by 0.25 on every side.
                            if (vector4.x > rect[0] - 0.25f && vector4.x < rect[2] + 0.25f && vector4.z > rect[1] - 0.25f && vector4.z < rect[3] + 0.25f)
                            {
                                flag = true;
                                break;
                            }
                        }
                    }
                    if (!flag)
                    {
                        for (int k = 0; k < FortPaths.Length; k++)
                        {
                            if (LineDistance(list[k], p) < FortPaths[k].half + 0.25f)
                            {
                                flag = true;
                                break;
                            }
                        }
                    }
                    array[i, j] = flag;
                }
            }
            int num10 = 0;
            // For each prototype layer the scan box is read, masked non-zero cells are summed and
            // zeroed, and the layer is written back only when something changed. Example: one
            // masked cell holding 3 in layer 0 and 5 in layer 1 adds 8 to the result.
            for (int l = 0; l < num; l++)
            {
                int[,] detailLayer = terrainData.GetDetailLayer(num4, num6, num8, num9, l);
                bool flag2 = false;
                for (int m = 0; m < num9; m++)
                {
                    for (int n = 0; n < num8; n++)
                    {
                        if (array[m, n] && detailLayer[m, n] != 0)
                        {
                            num10 += detailLayer[m, n];
                            detailLayer[m, n] = 0;
                            flag2 = true;
                        }
                    }
                }
                if (flag2)
                {
                    terrainData.SetDetailLayer(num4, num6, l, detailLayer);
                }
            }
            return num10;
        }
        /// <summary>
        /// Any existing "house 203 tile floor" child is destroyed first so repeated calls do not
        /// stack floors; Object.Destroy takes effect at the end of the frame, so old and new
        /// objects briefly coexist under the same name. The floor is one face over the HouseFloor
        /// quad at local height 1.506, with a collider when a mesh is found.
        /// </summary>
        private void HouseTiles(Transform fr, Shader sh)
        {
            Transform transform = fr.Find("house 203 tile floor");
            if (transform != null)
            {
                UnityEngine.Object.Destroy(transform.gameObject);
            }
            Vector2 vector = HouseFloor[0];
            Vector2 vector2 = HouseFloor[1];
            Vector2 vector3 = HouseFloor[2];
            Vector2 vector4 = HouseFloor[3];
            // Unit directions of the quad's edges from corner 0 to corner 1 and from corner 0 to
            // corner 3, flattened onto the xz plane.
            Vector3 u = new Vector3(vector2.x - vector.x, 0f, vector2.y - vector.y).normalized;
            Vector3 v = new Vector3(vector4.x - vector.x, 0f, vector4.y - vector.y).normalized;
            float tileY = 1.506f;
            // Pulls each corner 0.004 units towards the quad centre whatever its distance, e.g. a
            // corner 2 units out is scaled by 0.998 and lands 1.996 away; the 0.01 floor prevents
            // division by zero for a corner at the centre.
            Func<Vector2, Vector3> to = delegate(Vector2 q)
            {
                Vector2 vector8 = (vector + vector2 + vector3 + vector4) * 0.25f;
                Vector2 vector9 = q - vector8;
                Vector2 vector10 = vector8 + vector9 * (1f - 0.004f / Mathf.Max(0.01f, vector9.magnitude));
                return new Vector3(vector10.x, tileY, vector10.y);
            };
            Mb mb = new Mb(2.4f);
            mb.Face(to(vector), to(vector4), to(vector3), to(vector2), Vector3.up, u, v);
            GameObject gameObject = new GameObject("house 203 tile floor");
            gameObject.transform.SetParent(fr, false);
            Material material = Mat(sh, TerracottaTex(512, 4401));
            // Glossiness is set only when the shader exposes that property.
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.1f);
            }
            mb.Make(gameObject.transform, "terracotta tiles", material);
            // The collider is added only when a "terracotta tiles" child with a shared mesh
            // exists; any exception is logged as a warning and the visible floor stays in place.
            try
            {
                Transform transform2 = gameObject.transform.Find("terracotta tiles");
                MeshFilter meshFilter = ((transform2 != null) ? transform2.GetComponent<MeshFilter>() : null);
                if (meshFilter != null && meshFilter.sharedMesh != null)
                {
                    transform2.gameObject.AddComponent<MeshCollider>().sharedMesh = meshFilter.sharedMesh;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the Fort house's tiles - " + ex.Message);
            }
        }
        /// <summary>
        /// Paints an 8 by 8 grid of tiles, each size/8 pixels, with grout lines, per-tile colour
        /// offsets, darkened tile edges and noise-driven fading, then 40 darker circular stains.
        /// Per-pixel jitter consumes rnd in loop order, so changing the loops changes every later
        /// random value.
        /// </summary>
        private static Texture2D TerracottaTex(int size, int seed)
        {
            // With size a multiple of 8, j / num and k / num run 0..7 and the tile index stays
            // within the 64 per-tile entries; size 512 gives 64-pixel tiles.
            int num = size / 8;
            System.Random rnd = new System.Random(seed);
            float[] array = Blotch(size, 5, seed + 1);
            float[] array2 = Blotch(size, 40, seed + 2);
            float[] array3 = Blotch(size, 3, seed + 3);
            float[] array4 = new float[64];
            float[] array5 = new float[64];
            for (int i = 0; i < array4.Length; i++)
            {
                array4[i] = ((float)rnd.NextDouble() - 0.5f) * 26f;
                array5[i] = ((float)rnd.NextDouble() - 0.5f) * 12f;
            }
            Color32[] array6 = new Color32[size * size];
            for (int j = 0; j < size; j++)
            {
                for (int k = 0; k < size; k++)
                {
                    int num2 = j * size + k;
                    // Tile index is row * 8 + column, e.g. j 130 and k 70 at size 512 give 2 * 8 +
                    // 1 = 17.
                    int num3 = j / num * 8 + k / num;
                    int num4 = k % num;
                    int num5 = j % num;
                    float num6 = ((float)rnd.NextDouble() - 0.5f) * 5f;
                    // The first two pixels of each tile row and column are grout, so each tile
                    // carries grout only on one side and one end; the neighbouring tile and the
                    // wrap across the texture edge supply the other sides.
                    if (num4 < 2 || num5 < 2)
                    {
                        float num7 = array2[num2] * 6f + num6;
                        array6[num2] = new Color32(B(126f + num7), B(112f + num7), B(96f + num7 * 0.9f), byte.MaxValue);
                    }
                    else
                    {
                        // num8 is the distance to the nearest face edge inside the grout; within 3
                        // px the tone drops 5 per pixel, so an edge pixel (num8 0) loses 15.
                        int num8 = Mathf.Min(Mathf.Min(num4 - 2, num - 1 - num4), Mathf.Min(num5 - 2, num - 1 - num5));
                        float num9 = array4[num3] + array[num2] * 7f + array2[num2] * 5f + num6 - ((num8 < 3) ? ((float)(3 - num8) * 5f) : 0f);
                        float num10 = 156f + num9 + array5[num3];
                        float num11 = 92f + num9 * 0.8f;
                        float num12 = 64f + num9 * 0.65f;
                        // Fade weight towards the pale colour: array3 at -0.3 or lower gives 0,
                        // 0.5 gives 0.28, and it reaches 1 only at about 2.56.
                        float num13 = Mathf.Clamp01((array3[num2] + 0.3f) * 0.35f);
                        array6[num2] = new Color32(B(Mathf.Lerp(num10, 172f, num13)), B(Mathf.Lerp(num11, 136f, num13)), B(Mathf.Lerp(num12, 108f, num13)), byte.MaxValue);
                    }
                }
            }
            // Stains have radius 3 to 9 px, multiply by 0.9 (blue by 0.92) and wrap; overlapping
            // stains darken cumulatively.
            for (int l = 0; l < 40; l++)
            {
                int num14 = rnd.Next(size);
                int num15 = rnd.Next(size);
                int num16 = 3 + rnd.Next(7);
                for (int i = -num16; i <= num16; i++)
                {
                    for (int j = -num16; j <= num16; j++)
                    {
                        if (j * j + i * i <= num16 * num16)
                        {
                            int num17 = (num14 + j + size) % size;
                            int num18 = (num15 + i + size) % size;
                            Color32 color = array6[num18 * size + num17];
                            array6[num18 * size + num17] = new Color32(B(color.r * 0.9f), B(color.g * 0.9f), B(color.b * 0.92f), byte.MaxValue);
                        }
                    }
                }
            }
            return AlveLia.TextureLook.Sig(Finish(new Texture2D(size, size, TextureFormat.RGB24, true)
            {
                name = "fort house terracotta"
            }, array6), "TerracottaTex", size, seed);
        }
        /// <summary>
        /// Builds the garden yard under gf: bed earth and timber edging per plot, a table with the
        /// book and the seed hand-in point, the tool rack, ivy on the north wall, plot signs, up to
        /// two gates and rows of stepping stones. Heights come from sampling the terrain, so
        /// everything sits on the ground wherever gf is placed.
        /// </summary>
        private void GardenYard(Transform gf, Terrain terr)
        {
            FarmSite _gardenFarm = this._gardenFarm;
            Shader _farmSh = this._farmSh;
            Material _farmTimber = this._farmTimber;
            Material _farmBoards = this._farmBoards;
            if (_fieldShader == null)
            {
                _fieldShader = _farmSh;
            }
            _farmGo = gf.gameObject;
            // SampleHeight gives height relative to the terrain's own position, so adding the
            // terrain's y and subtracting gf's y yields a local y that lands on the terrain.
            Func<float, float, float> ground = delegate(float x, float z)
            {
                Vector3 position3 = gf.TransformPoint(new Vector3(x, 0f, z));
                return terr.SampleHeight(position3) + terr.transform.position.y - gf.position.y;
            };
            // Fixed seed, so ivy and stone shapes that draw from r come out the same on each
            // build.
            System.Random r = new System.Random(4421);
            Mb mb = new Mb(1.3f);
            Mb mb2 = new Mb(1.6f);
            Plot[] gardenPlots = GardenPlots;
            foreach (Plot plot in gardenPlots)
            {
                float num = plot.rect[0];
                float num2 = plot.rect[1];
                float num3 = plot.rect[2];
                float num4 = plot.rect[3];
                // Bed surface inset 0.02 from each edge of the rect, read as [x0, z0, x1, z1].
                Strip(mb, ground, num + 0.02f, num2 + 0.02f, num3 - 0.02f, num4 - 0.02f, 0.012f, null);
                // One height from the plot centre serves all four edging boards, which run from
                // 0.08 below to 0.14 above it; the two boards along x extend 0.05 past the ends to
                // close the corners.
                float num5 = ground((num + num3) * 0.5f, (num2 + num4) * 0.5f);
                mb2.Box(V(num - 0.05f, num5 - 0.08f, num2 - 0.05f), V(num3 + 0.05f, num5 + 0.14f, num2));
                mb2.Box(V(num - 0.05f, num5 - 0.08f, num4), V(num3 + 0.05f, num5 + 0.14f, num4 + 0.05f));
                mb2.Box(V(num - 0.05f, num5 - 0.08f, num2), V(num, num5 + 0.14f, num4));
                mb2.Box(V(num3, num5 - 0.08f, num2), V(num3 + 0.05f, num5 + 0.14f, num4));
            }
            mb.Make(gf, "garden bed earth", CropMat("ridges"));
            mb2.Make(gf, "garden bed edging", _farmTimber);
            Transform transform = new GameObject("garden table").transform;
            transform.SetParent(gf, false);
            float num6 = ground(-3.15f, 4.55f);
            transform.localPosition = V(-3.15f, num6, 4.55f);
            // Heights relative to the table's own origin, so each leg can reach the terrain under
            // it.
            Func<float, float, float> ground2 = delegate(float x, float z)
            {
                return ground(-3.15f + x, 4.55f + z) - num6;
            };
            Mb mb3 = new Mb(1.6f);
            Mb mb4 = new Mb(1.6f, true);
            mb4.Box(V(-0.28f, 0.82f, -0.43f), V(0.28f, 0.87f, 0.43f));
            BoxCol(transform, "garden table", V(-0.28f, 0.82f, -0.43f), V(0.28f, 0.87f, 0.43f));
            float[] array = new float[2] { -0.22f, 0.22f };
            foreach (float num7 in array)
            {
                float[] array2 = new float[2] { -0.36f, 0.36f };
                foreach (float num8 in array2)
                {
                    float num9 = ground2(num7, num8);
                    // Each leg runs from 0.05 below the ground under it up to the underside of the
                    // top at 0.82, so on a slope the legs differ in length.
                    mb3.Box(V(num7 - 0.035f, num9 - 0.05f, num8 - 0.035f), V(num7 + 0.035f, 0.82f, num8 + 0.035f));
                }
            }
            ClosedBook(_gardenFarm, transform, V(-0.02f, 0.87f, 0f), _farmSh, _farmTimber);
            GameObject gameObject = new GameObject("seed hand-in");
            gameObject.transform.SetParent(transform, false);
            gameObject.transform.localPosition = V(0f, 0.9f, 0f);
            // The hand-in point sits at 0.9, just above the 0.87 tabletop.
            _gardenFarm.handIn = gameObject.transform;
            mb3.Make(transform, "garden table legs", _farmTimber);
            mb4.Make(transform, "garden table top", _farmBoards);
            Transform transform2 = new GameObject("garden tools").transform;
            transform2.SetParent(gf, false);
            // The rack sits at z 11.16, but its height is sampled 1 unit further along z and its
            // own ground function is relative to that height.
            float num10 = 11.160001f;
            float num11 = ground(10.3f, num10 + 1f);
            transform2.localPosition = V(10.3f, num11, num10);
            GardenTools(transform2, (float x, float z) => ground(10.3f + x, num10 + z) - num11, _farmSh);
            Mb mb5 = new Mb(1f);
            float num12 = 12.55f;
            // Entries are {start x, width}; each ivy base height is sampled at the segment's
            // midpoint, 0.3 short of the wall line at z 12.55, then lowered by 0.05.
            float[][] array3 = new float[3][]
            {
                new float[2] { 0.6f, 1.6f },
                new float[2] { 3.4f, 1.3f },
                new float[2] { 6.9f, 1.7f }
            };
            foreach (float[] array4 in array3)
            {
                IvyWall(mb5, r, V(array4[0], ground(array4[0] + array4[1] * 0.5f, num12 - 0.3f) - 0.05f, num12), Vector3.right, Vector3.back, array4[1], 1f, new List<float[]>(), null);
            }
            mb5.Make(gf, "north wall ivy", Cutout(_farmSh, IvyTex(256, 4433, new Color32(34, 78, 30, byte.MaxValue), new Color32(96, 150, 60, byte.MaxValue)), "garden ivy", Color.white));
            // Runs to the shorter of GardenPlots and _plotSigns; each sign stands at the plot's
            // middle x, 0.1 beyond its far edge rect[3].
            for (int j = 0; j < GardenPlots.Length && j < _plotSigns.Length; j++)
            {
                float[] rect = GardenPlots[j].rect;
                float num13 = (rect[0] + rect[2]) * 0.5f;
                float num14 = rect[3] + 0.1f;
                _plotSigns[j] = PlotSign(gf, V(num13, ground(num13, num14), num14), Cap(GardenPlots[j].name), _farmTimber, _farmBoards);
            }
            // Counts only gates for which GardenGate returns true; each call has its own try so
            // one failure does not stop the other.
            int num15 = 0;
            try
            {
                if (GardenGate(gf, ground, new Vector2(24.37f, 48.23f), new Vector2(24.75f, 50.65f), true, "west gate"))
                {
                    num15++;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the Fort garden's west gate - " + ex.Message);
            }
            try
            {
                // The back gate's ends are converted from garden coordinates with GardenToFort,
                // while the west gate's ends are given as they are.
                if (GardenGate(gf, ground, GardenToFort(-2.55f, 12.85f), GardenToFort(-0.04f, 12.85f), false, "back gate"))
                {
                    num15++;
                }
            }
            catch (Exception ex2)
            {
                Logger.LogWarning("CalvoTix: the Fort garden's back gate - " + ex2.Message);
            }
            Mb mb6 = new Mb(0.6f);
            // Each StoneRows value sets the first (x) coordinate of a row; stones run along z from
            // 1.45 in 0.75 steps while under 9.3, giving 11 per row.
            float[] stoneRows = StoneRows;
            for (int j = 0; j < stoneRows.Length; j++)
            {
                float zRow = stoneRows[j];
                for (float num16 = 1.45f; num16 < 9.3f; num16 += 0.75f)
                {
                    float num17 = zRow + ((float)r.NextDouble() - 0.5f) * 0.08f;
                    float num18 = num16 + ((float)r.NextDouble() - 0.5f) * 0.12f;
                    float num19 = 0.2f + 0.04f * (float)r.NextDouble();
                    float num20 = (float)r.NextDouble() * 6.28f;
                    // Seven-sided stones: base radius 0.2 to 0.24, each vertex scaled 0.8 to 1.15
                    // and odd vertices by 0.92, squashed 0.85 along z and along x by 0.8 when the
                    // row value exceeds 11, else 0.95.
                    int num21 = 7;
                    Vector3[] array5 = new Vector3[num21];
                    Vector3[] array6 = new Vector3[num21];
                    float num22 = ground(num17, num18);
                    for (int num23 = 0; num23 < num21; num23++)
                    {
                        float num24 = num20 + (float)num23 * 6.2832f / (float)num21;
                        float num25 = num19 * (0.8f + 0.35f * (float)r.NextDouble()) * ((num23 % 2 == 0) ? 1f : 0.92f);
                        float num26 = num17 + Mathf.Cos(num24) * num25 * ((zRow > 11f) ? 0.8f : 0.95f);
                        float num27 = num18 + Mathf.Sin(num24) * num25 * 0.85f;
                        // Top ring 0.035 to 0.043 above the ground, bottom ring 0.06 below, so the
                        // sides sink into the terrain.
                        array5[num23] = V(num26, num22 + 0.035f + 0.008f * (float)r.NextDouble(), num27);
                        array6[num23] = V(num26, num22 - 0.06f, num27);
                    }
                    mb6.Poly(array5, Vector3.up, Vector3.right, Vector3.forward);
                    for (int num28 = 0; num28 < num21; num28++)
                    {
                        int num29 = (num28 + 1) % num21;
                        // Side normal points from the stone's centre to the edge midpoint at the
                        // same height, so it is horizontal.
                        Vector3 vector = ((array5[num28] + array5[num29]) * 0.5f - V(num17, array5[num28].y, num18)).normalized;
                        mb6.Face(array6[num28], array5[num28], array5[num29], array6[num29], vector, (array5[num29] - array5[num28]).normalized, Vector3.up);
                    }
                }
            }
            mb6.Make(gf, "stepping stones", Mat(_farmSh, Mottled(64, new Color32(150, 144, 132, byte.MaxValue), 9f, 5, 4453, 0.03f)));
            GameObject gameObject2 = new GameObject("crate places");
            gameObject2.transform.SetParent(gf, false);
            // _pad gets an empty "crate places" object; nothing is added under it here.
            _pad = gameObject2.transform;
            Logger.LogInfo("CalvoTix: the Fort garden's yard - 3 beds with plot signs, the table and book under the tent's place, the tools and ivy on the north wall, " + num15 + " gate(s).");
        }
        /// <summary>
        /// Rotates (u, v) by GardenAt[2] degrees and offsets it by (GardenAt[0], GardenAt[1]).
        /// Example: at 90 degrees sin is 1 and cos 0, giving (GardenAt[0] + v, GardenAt[1] - u).
        /// </summary>
        private static Vector2 GardenToFort(float u, float v)
        {
            float num = Mathf.Sin(GardenAt[2] * ((float)Math.PI / 180f));
            float num2 = Mathf.Cos(GardenAt[2] * ((float)Math.PI / 180f));
            return new Vector2(GardenAt[0] + num2 * u + num * v, GardenAt[1] - num * u + num2 * v);
        }
    }
}
