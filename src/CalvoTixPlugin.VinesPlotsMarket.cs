/*
 * Builds procedural island scenery: trellised vine rows, worked ground painted under plot
 * polygons, generated gravel, soil and grape textures, and a farmers' market stall with a shop
 * trigger and item places. VineRow walks a segment and reports what it placed through its ref
 * counters. PaintPlots turns the plot polygons into a soft cover weight using Inside and
 * EdgeDistance, blends that weight into the terrain's alphamaps and thins grass detail under it.
 * It creates the soil layer from SoilTex on first use and falls back to a sand layer. Market
 * builds the stall, then fills its tables through Places and FindSingles, which read
 * PrefabsDirectory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lays one row from a to c, with Vector2.y used as world z; heights come from ground(x,
        /// z), so every piece sits in whatever space ground answers in. Every random value comes
        /// from rnd in a fixed order, so adding or removing a draw shifts all later layout for the
        /// same generator.
        /// </summary>
        private static void VineRow(Mb post, Mb wire, Mb trunk, Mb leaf, Mb grape, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 c, ref int posts, ref int vines, ref int bunches)
        {
            float length = Vector2.Distance(a, c);
            // Rows shorter than 1.5 are skipped whole, and the counters are left unchanged.
            if (length < 1.5f)
            {
                return;
            }
            Vector2 dir = (c - a) / length;
            // side is dir turned a quarter turn, e.g. dir (1, 0) gives side (0, -1); across is
            // that same direction lifted into 3D.
            Vector2 side = new Vector2(dir.y, -dir.x);
            Vector3 along = new Vector3(dir.x, 0f, dir.y);
            Vector3 across = new Vector3(side.x, 0f, side.y);
            // at(s) maps a distance along the row to a point on the ground.
            Func<float, Vector3> at = (float s) =>
            {
                Vector2 p = a + dir * s;
                return new Vector3(p.x, ground(p.x, p.y), p.y);
            };
            // Bays are at most 2.4 long and there are bays + 1 posts; length 6 gives ceil(2.5) = 3
            // bays and posts at 0, 2, 4 and 6.
            int bays = Mathf.Max(1, Mathf.CeilToInt(length / 2.4f));
            List<Vector3> feet = new List<Vector3>();
            for (int k = 0; k <= bays; k++)
            {
                Vector3 foot = at(length * k / bays);
                feet.Add(foot);
                post.Box(foot + new Vector3(-0.05f, -0.3f, -0.05f), foot + new Vector3(0.05f, 1.7f, 0.05f));
                posts = posts + 1;
                // Only the two end posts get a brace, from an anchor 0.9 beyond the row end and
                // 0.05 below ground up to 1.45 on the post.
                if (k == 0 || k == bays)
                {
                    Vector3 anchor = foot + along * (k == 0 ? -0.9f : 0.9f);
                    anchor.y = ground(anchor.x, anchor.z) - 0.05f;
                    post.Log(anchor, foot + Vector3.up * 1.45f, 0.035f, 5);
                }
            }
            // feet holds bays + 1 entries, so feet[n + 1] stays in range; each bay gets two wires,
            // at 0.95 and 1.45.
            for (int n = 0; n < bays; n++)
            {
                foreach (float height in new float[] { 0.95f, 1.45f })
                {
                    wire.Log(feet[n] + Vector3.up * height, feet[n + 1] + Vector3.up * height, 0.012f, 4);
                }
            }
            // Vines start at 0.6 and repeat every 1.2 while short of length - 0.4; length 3 gives
            // vines at 0.6 and 1.8, since 3.0 is not below 2.6.
            for (float s = 0.6f; s < length - 0.4f; s += 1.2f)
            {
                Vector3 root = at(s);
                // The lean is at most 0.05 to either side across the row; it is shared by the
                // trunk top and both arm starts so they stay joined.
                Vector3 lean = across * (0.1f * ((float)rnd.NextDouble() - 0.5f));
                trunk.Log(root - Vector3.up * 0.05f, root + lean + Vector3.up * 0.8f, 0.045f, 5);
                trunk.Log(root + lean + Vector3.up * 0.75f, root + Vector3.up * 1f + along * 0.4f, 0.025f, 4);
                trunk.Log(root + lean + Vector3.up * 0.78f, root + Vector3.up * 0.98f - along * 0.35f, 0.022f, 4);
                vines = vines + 1;
            }
            // Foliage spots every 0.33 along the row, each carrying six leaf cards: both sides
            // times three heights, pushed 0.14 to 0.24 out from the row and jittered by up to 0.06
            // in height and along the row.
            for (float s = 0.25f; s < length - 0.2f; s += 0.33f)
            {
                Vector3 spot = at(s);
                foreach (float sign in new float[] { -1f, 1f })
                {
                    foreach (float height in new float[] { 0.95f, 1.35f, 1.72f })
                    {
                        Vector3 centre = spot + across * (sign * (0.14f + 0.1f * (float)rnd.NextDouble())) + Vector3.up * (height + 0.12f * ((float)rnd.NextDouble() - 0.5f)) + along * (0.12f * ((float)rnd.NextDouble() - 0.5f));
                        // right is the row direction tilted up to 25 degrees either way; up is the
                        // across direction rolled 15 to 40 degrees about the row, with sign
                        // mirroring the roll on the two sides.
                        Vector3 right = Quaternion.AngleAxis(((float)rnd.NextDouble() - 0.5f) * 50f, across) * along;
                        Vector3 up = Quaternion.AngleAxis(sign * (15f + 25f * (float)rnd.NextDouble()), along) * across;
                        Vector3 normal = Vector3.Cross(right, up).normalized;
                        // Flipping keeps every leaf normal pointing upward, whatever the random
                        // roll produced.
                        if (normal.y < 0f)
                        {
                            normal = -normal;
                        }
                        leaf.Card(centre, right, normal, 0.6f + 0.2f * (float)rnd.NextDouble(), 0.55f + 0.2f * (float)rnd.NextDouble());
                    }
                }
                // About 40% of spots get a grape bunch at 0.92 on a random side, made of two cards
                // crossed at 90 degrees under a random turn.
                if (rnd.NextDouble() < 0.4)
                {
                    float sign = rnd.NextDouble() < 0.5 ? -1f : 1f;
                    float turn = (float)rnd.NextDouble() * 180f;
                    Vector3 hang = spot + across * (sign * 0.16f) + Vector3.up * 0.92f + along * (0.12f * ((float)rnd.NextDouble() - 0.5f));
                    foreach (float extra in new float[] { 0f, 90f })
                    {
                        Vector3 face = Quaternion.AngleAxis(turn + extra, Vector3.up) * Vector3.right;
                        grape.Card(hang - Vector3.up * 0.12f, face, Vector3.up, 0.14f, 0.24f);
                    }
                    bunches = bunches + 1;
                }
            }
        }

        /// <summary>
        /// Even-odd crossing test: j trails i, so every edge (j, i) is visited, including the
        /// closing edge from the last corner back to the first. The first clause only passes for
        /// edges that straddle q.y, so the division never has a zero denominator. An empty array
        /// skips the loop and returns false. Points lying exactly on an edge may land on either
        /// side.
        /// </summary>
        private static bool Inside(Vector2[] poly, Vector2 q)
        {
            bool inside = false;
            int i = 0;
            int j = poly.Length - 1;
            while (i < poly.Length)
            {
                if (poly[i].y > q.y != poly[j].y > q.y && q.x < (poly[j].x - poly[i].x) * (q.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                {
                    inside = !inside;
                }
                j = i++;
            }
            return inside;
        }

        /// <summary>
        /// Shortest distance from q to any edge: q is projected onto each segment, with t clamped
        /// to [0, 1]. For the edge (0,0)-(2,0) and q (3,1), t = 6 / 4 clamps to 1, the closest
        /// point is (2,0), and the distance is about 1.414. A zero-length edge measures to its
        /// vertex, and an empty array returns float.MaxValue.
        /// </summary>
        private static float EdgeDistance(Vector2[] poly, Vector2 q)
        {
            float best = float.MaxValue;
            int i = 0;
            int j = poly.Length - 1;
            while (i < poly.Length)
            {
                Vector2 start = poly[j];
                Vector2 edge = poly[i] - start;
                float lengthSq = edge.sqrMagnitude;
                float t = lengthSq > 0f ? Mathf.Clamp01(Vector2.Dot(q - start, edge) / lengthSq) : 0f;
                float dist = Vector2.Distance(q, start + edge * t);
                if (dist < best)
                {
                    best = dist;
                }
                j = i++;
            }
            return best;
        }

        /// <summary>
        /// Polygons are given in island-local x, z. Soil, or sand as a fallback, is blended into
        /// the alphamaps over a padded box around them, grass detail inside is thinned, and a
        /// status sentence is returned. It needs _terr to be set.
        /// </summary>
        private string PaintPlots(List<Vector2[]> polys, Transform island)
        {
            TerrainData data = _terr.terrainData;
            int layerCount = data.alphamapLayers;
            int res = data.alphamapResolution;
            // A negative _soilLayer means no soil layer exists yet; creation is tried again on
            // each call for as long as it stays negative.
            if (_soilLayer < 0)
            {
                _soilLayer = GroundPaint("calvotix soil", () => SoilTex(256, 77), 1.3f);
            }
            int paint = _soilLayer >= 0 ? _soilLayer : FindPaint(new string[] { "sand" });
            if (paint < 0)
            {
                return "no paint found for the worked ground.";
            }
            TerrainLayer[] terrainLayers = data.terrainLayers;
            bool soilAdded = _soilLayer >= 0;
            // Sand as the fallback is laid at 0.5 rather than 0.82, so the original ground still
            // shows through.
            float strength = soilAdded ? 0.82f : 0.5f;
            Vector3 origin = _terr.transform.position;
            Vector3 size = data.size;
            float cellX = size.x / res;
            float cellZ = size.z / res;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            // The world-space bounding box of every corner of every polygon, found through the
            // island transform.
            foreach (Vector2[] poly in polys)
            {
                foreach (Vector2 corner in poly)
                {
                    Vector3 world = island.TransformPoint(new Vector3(corner.x, 0f, corner.y));
                    minX = Mathf.Min(minX, world.x);
                    maxX = Mathf.Max(maxX, world.x);
                    minZ = Mathf.Min(minZ, world.z);
                    maxZ = Mathf.Max(maxZ, world.z);
                }
            }
            // The box is padded by 2 world units so the faded border outside the polygons is
            // included, then turned into alphamap cell indices and clamped to the map.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((minX - 1f - 1f - origin.x) / cellX), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX + 1f + 1f - origin.x) / cellX), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((minZ - 1f - 1f - origin.z) / cellZ), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((maxZ + 1f + 1f - origin.z) / cellZ), 0, res - 1);
            // cover is 1 inside any polygon. Outside, it falls off through Smooth(0, 1, dist) of
            // the edge distance, with the larger value over all polygons kept. wobble scales that
            // distance by a Noise-driven factor, so the fade does not follow the polygon edge
            // evenly.
            Func<float, float, float> cover = (float wx, float wz) =>
            {
                Vector3 local = island.InverseTransformPoint(new Vector3(wx, 0f, wz));
                Vector2 flat = new Vector2(local.x, local.z);
                float best = 0f;
                float wobble = 1f + 0.4f * (Noise(wx, wz, 1.8f) - 0.5f);
                foreach (Vector2[] poly in polys)
                {
                    float dist = EdgeDistance(poly, flat) * wobble;
                    float weight = Inside(poly, flat) ? 1f : 1f - Smooth(0f, 1f, dist);
                    if (weight > best)
                    {
                        best = weight;
                    }
                }
                return best;
            };
            // GetAlphamaps indexes [z, x, layer], so row follows z and col follows x below.
            float[,,] maps = data.GetAlphamaps(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
            int painted = 0;
            for (int row = 0; row < maps.GetLength(0); row++)
            {
                for (int col = 0; col < maps.GetLength(1); col++)
                {
                    // Each cell is sampled at its centre. Cells whose weight is below 0.015 are
                    // left exactly as they were and are not counted.
                    float weight = cover(origin.x + (x0 + col + 0.5f) * cellX, origin.z + (z0 + row + 0.5f) * cellZ) * strength;
                    if (!(weight < 0.015f))
                    {
                        // Scaling every layer by 1 - weight and then adding weight to the paint
                        // layer keeps a cell's layer sum. For example, a sum of 1 with weight 0.82
                        // becomes 0.18 + 0.82 = 1.
                        for (int layer = 0; layer < layerCount; layer++)
                        {
                            maps[row, col, layer] *= 1f - weight;
                        }
                        maps[row, col, paint] += weight;
                        painted++;
                    }
                }
            }
            // The block is written back only if at least one cell changed.
            if (painted > 0)
            {
                data.SetAlphamaps(x0, z0, maps);
            }
            int detailW = data.detailWidth;
            int detailH = data.detailHeight;
            int protoCount = data.detailPrototypes != null ? data.detailPrototypes.Length : 0;
            int removed = 0;
            // Detail layers get their own grid size and a tighter pad of 1 unit, and are skipped
            // when the terrain has no detail prototypes.
            if (detailW > 0 && detailH > 0 && protoCount > 0)
            {
                float detailX = size.x / detailW;
                float detailZ = size.z / detailH;
                int dx0 = Mathf.Clamp(Mathf.FloorToInt((minX - 1f - origin.x) / detailX), 0, detailW - 1);
                int dx1 = Mathf.Clamp(Mathf.CeilToInt((maxX + 1f - origin.x) / detailX), 0, detailW - 1);
                int dz0 = Mathf.Clamp(Mathf.FloorToInt((minZ - 1f - origin.z) / detailZ), 0, detailH - 1);
                int dz1 = Mathf.Clamp(Mathf.CeilToInt((maxZ + 1f - origin.z) / detailZ), 0, detailH - 1);
                for (int proto = 0; proto < protoCount; proto++)
                {
                    // The _crocusLayer prototype is never thinned.
                    if (proto != _crocusLayer)
                    {
                        int[,] detail = data.GetDetailLayer(dx0, dz0, dx1 - dx0 + 1, dz1 - dz0 + 1, proto);
                        bool changed = false;
                        for (int row = 0; row < detail.GetLength(0); row++)
                        {
                            for (int col = 0; col < detail.GetLength(1); col++)
                            {
                                // Cells with cover above 0.5 keep a third by integer division: a
                                // density of 7 keeps 2, and 5 tufts are counted as removed;
                                // densities 1 and 2 drop to 0.
                                if (detail[row, col] != 0 && cover(origin.x + (dx0 + col + 0.5f) * detailX, origin.z + (dz0 + row + 0.5f) * detailZ) > 0.5f)
                                {
                                    int kept = detail[row, col] / 3;
                                    removed += detail[row, col] - kept;
                                    detail[row, col] = kept;
                                    changed = true;
                                }
                            }
                        }
                        if (changed)
                        {
                            data.SetDetailLayer(dx0, dz0, proto, detail);
                        }
                    }
                }
            }
            return "the ground under them painted in '" + terrainLayers[paint].name + "'" + (soilAdded ? " (a dark earth paint added to the island's ground)" : " (the island's sand, lighter: no earth paint could be added)") + " - " + painted.ToString() + " cell(s), the grass there thinned to a third (" + removed.ToString() + " tufts off). In memory only.";
        }

        /// <summary>
        /// Tileable gravel: a base from two Blotch fields plus per-pixel jitter, then 1100 rotated
        /// elliptical stones painted over it. The seeds seed, seed + 1 and seed + 2 keep the three
        /// sources apart.
        /// </summary>
        private static Texture2D GravelTex(int size, int seed)
        {
            float[] coarse = Blotch(size, 6, seed);
            float[] fine = Blotch(size, 24, seed + 1);
            System.Random rnd = new System.Random(seed + 2);
            Color32[] px = new Color32[size * size];
            for (int i = 0; i < px.Length; i++)
            {
                float shade = coarse[i] * 9f + fine[i] * 6f + ((float)rnd.NextDouble() - 0.5f) * 8f;
                px[i] = new Color32(B(146f + shade), B(138f + shade * 0.95f), B(126f + shade * 0.85f), 255);
            }
            Color32[] stones = new Color32[]
            {
                new Color32(176, 170, 160, 255),
                new Color32(150, 144, 134, 255),
                new Color32(138, 124, 104, 255),
                new Color32(112, 106, 98, 255),
                new Color32(206, 200, 188, 255),
                new Color32(128, 118, 106, 255)
            };
            for (int n = 0; n < 1100; n++)
            {
                float cx = (float)rnd.NextDouble() * size;
                float cy = (float)rnd.NextDouble() * size;
                float radiusA = 1.6f + 2.6f * (float)rnd.NextDouble();
                float radiusB = radiusA * (0.6f + 0.5f * (float)rnd.NextDouble());
                float angle = (float)rnd.NextDouble() * 3.1415927f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                // A 12% draw picks the pale stone at index 4, otherwise one of the first four. The
                // later 25% draw overrides either choice with index 5, so index 4 ends up on about
                // 0.12 × 0.75 = 9% of stones.
                Color32 stone = stones[rnd.NextDouble() < 0.12 ? 4 : rnd.Next(4)];
                if (rnd.NextDouble() < 0.25)
                {
                    stone = stones[5];
                }
                float tone = 0.9f + 0.2f * (float)rnd.NextDouble();
                // reach covers the larger radius plus one pixel, so the scan box holds the whole
                // ellipse at any angle.
                int reach = Mathf.CeilToInt(Mathf.Max(radiusA, radiusB)) + 1;
                for (int y = Mathf.FloorToInt(cy) - reach; y <= cy + reach; y++)
                {
                    for (int x = Mathf.FloorToInt(cx) - reach; x <= cx + reach; x++)
                    {
                        float dx = x - cx;
                        float dy = y - cy;
                        // u and v rotate the offset into the ellipse's own axes; r2 at or below 1
                        // means the pixel is inside the stone.
                        float u = (dx * cos + dy * sin) / radiusA;
                        float v = (-dx * sin + dy * cos) / radiusB;
                        float r2 = u * u + v * v;
                        if (!(r2 > 1f))
                        {
                            // Brightness runs from 1.12 × tone at the centre to 0.84 × tone at the
                            // rim, with an added slope that lightens the low-x, low-y side of each
                            // stone.
                            float lit = tone * (1.12f - 0.28f * Mathf.Sqrt(r2)) + 0.1f * (-dx - dy) / reach;
                            // The double modulo wraps negative and overflowing coordinates, e.g. x
                            // = -2 with size 256 gives 254, so stones crossing an edge continue on
                            // the opposite side and the texture tiles.
                            int wx = (x % size + size) % size;
                            int wy = (y % size + size) % size;
                            px[wy * size + wx] = new Color32(B(stone.r * lit), B(stone.g * lit), B(stone.b * lit), 255);
                        }
                    }
                }
            }
            return AlveLia.TextureLook.Sig<Texture2D>(Finish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "calvotix gravel" }, px), "GravelTex");
        }

        /// <summary>
        /// Tileable soil: a brown base from two Blotch fields and jitter, then 700 axis-aligned
        /// clods that scale the existing colour rather than replace it, so overlapping clods
        /// compound.
        /// </summary>
        private static Texture2D SoilTex(int size, int seed)
        {
            float[] coarse = Blotch(size, 5, seed);
            float[] fine = Blotch(size, 20, seed + 1);
            System.Random rnd = new System.Random(seed + 2);
            Color32[] px = new Color32[size * size];
            for (int i = 0; i < px.Length; i++)
            {
                float shade = coarse[i] * 12f + fine[i] * 9f + ((float)rnd.NextDouble() - 0.5f) * 9f;
                px[i] = new Color32(B(96f + shade), B(74f + shade * 0.9f), B(54f + shade * 0.75f), 255);
            }
            for (int n = 0; n < 700; n++)
            {
                float cx = (float)rnd.NextDouble() * size;
                float cy = (float)rnd.NextDouble() * size;
                float radiusA = 2f + 4f * (float)rnd.NextDouble();
                float radiusB = radiusA * (0.5f + 0.5f * (float)rnd.NextDouble());
                // About 7% of clods take a fixed 1.45 tone and show as bright flecks; the rest
                // fall between 0.8 and 1.15.
                float tone = rnd.NextDouble() < 0.07 ? 1.45f : 0.8f + 0.35f * (float)rnd.NextDouble();
                int reach = Mathf.CeilToInt(Mathf.Max(radiusA, radiusB)) + 1;
                for (int y = Mathf.FloorToInt(cy) - reach; y <= cy + reach; y++)
                {
                    for (int x = Mathf.FloorToInt(cx) - reach; x <= cx + reach; x++)
                    {
                        float dx = x - cx;
                        float dy = y - cy;
                        float r2 = dx * dx / (radiusA * radiusA) + dy * dy / (radiusB * radiusB);
                        if (!(r2 > 1f))
                        {
                            int wx = (x % size + size) % size;
                            int wy = (y % size + size) % size;
                            Color32 old = px[wy * size + wx];
                            float lit = tone * (1.08f - 0.2f * Mathf.Sqrt(r2)) + 0.08f * (-dx - dy) / reach;
                            px[wy * size + wx] = new Color32(B(old.r * lit), B(old.g * lit), B(old.b * lit), 255);
                        }
                    }
                }
            }
            return AlveLia.TextureLook.Sig<Texture2D>(Finish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "calvotix soil" }, px), "SoilTex");
        }

        /// <summary>
        /// A grape bunch card: 80 berries are placed by a depth value. Depth 0 sits at 0.84 h with
        /// a spread of 0.42 w, and depth 1 at 0.06 h with a spread of 0.08 w, so the cluster
        /// narrows toward pixel row 0. Later berries overwrite earlier ones.
        /// </summary>
        private static Texture2D GrapesTex(int w, int h, int seed)
        {
            System.Random rnd = new System.Random(seed);
            Color32[] px = new Color32[w * h];
            Color32[] berries = new Color32[]
            {
                new Color32(72, 32, 92, 255),
                new Color32(98, 46, 122, 255),
                new Color32(118, 62, 140, 255),
                new Color32(58, 26, 78, 255)
            };
            for (int n = 0; n < 80; n++)
            {
                float depth = (float)rnd.NextDouble();
                float spread = (0.42f - 0.34f * depth) * w;
                float cx = w * 0.5f + ((float)rnd.NextDouble() * 2f - 1f) * spread;
                float cy = h * (0.84f - 0.78f * depth);
                float radius = 4f + 2.5f * (float)rnd.NextDouble();
                Color32 berry = berries[rnd.Next(berries.Length)];
                for (int y = Mathf.FloorToInt(cy - radius); y <= cy + radius; y++)
                {
                    for (int x = Mathf.FloorToInt(cx - radius); x <= cx + radius; x++)
                    {
                        // Berries are clipped to the texture here, with no wrapping, unlike the
                        // tiling textures.
                        if (x >= 0 && y >= 0 && x < w && y < h)
                        {
                            float r = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) / radius;
                            if (!(r > 1f))
                            {
                                // Rims past 0.78 of the radius are darkened to 0.7; a disc of 0.3
                                // radius offset toward lower x and higher y is brightened to 1.35
                                // as a highlight.
                                float lit = r > 0.78f ? 0.7f : Vector2.Distance(new Vector2(x, y), new Vector2(cx - radius * 0.3f, cy + radius * 0.3f)) < radius * 0.3f ? 1.35f : 1f;
                                px[y * w + x] = new Color32(B(berry.r * lit), B(berry.g * lit), B(berry.b * lit), 255);
                            }
                        }
                    }
                }
            }
            // A stem 3 pixels wide runs from 0.84 h to the top edge, drawn over any berries there.
            for (int y = Mathf.RoundToInt(h * 0.84f); y < h; y++)
            {
                for (int x = w / 2 - 1; x <= w / 2 + 1; x++)
                {
                    px[y * w + x] = new Color32(84, 112, 52, 255);
                }
            }
            // Pixels no berry or stem touched keep the default Color32 with alpha 0, so they stay
            // transparent. Clamp wrapping keeps one edge from bleeding into the opposite edge
            // under filtering.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix grapes" };
            tex.SetPixels32(px);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Apply(true, true) builds the mipmaps and then drops the CPU-side copy, so the pixels
            // cannot be read back afterwards.
            tex.Apply(true, true);
            return tex;
        }

        private void BindMarket()
        {
            // The value is read from the "Trade" section and defaults to true.
            _market = Config.Bind<bool>("Trade", "Farmers market", true, "A stall in front of the village's bottle shop at the plaza's north edge, two tables under one awning: carrots, potatoes, sweet potatoes, cucumbers, apples, oranges, bananas, dates, tobacco, bread, cheese, water, wine and a barrel of wine, at Saffron's prices, kept by one of the island's own shopkeepers. The bottle shop's seated keeper and his places go off while the stall is there; his wares are on the tables.");
        }

        /// <summary>
        /// The stall is parented to the island at MarketAt, turned by MarketYaw, and its origin is
        /// dropped onto the terrain. Everything below is placed in stall-local space, where y 0 is
        /// the ground at the stall's centre.
        /// </summary>
        private void Market(Transform island, Shader sh, Material timber, Material boards)
        {
            _marketGo = new GameObject(MarketName);
            Transform stall = _marketGo.transform;
            stall.SetParent(island, false);
            stall.localRotation = Quaternion.Euler(0f, MarketYaw, 0f);
            Vector3 spot = island.TransformPoint(new Vector3(MarketAt[0], 0f, MarketAt[1]));
            // SampleHeight measures from the terrain's own position, so the terrain's y is added
            // to get a world height.
            float groundY = _terr.SampleHeight(spot) + _terr.transform.position.y;
            stall.localPosition = new Vector3(MarketAt[0], groundY - island.position.y, MarketAt[1]);
            // ground gives the terrain height under a stall-local (x, z), relative to the stall
            // origin, so posts on a slope reach the real ground.
            Func<float, float, float> ground = (float x, float z) =>
            {
                Vector3 world = stall.TransformPoint(new Vector3(x, 0f, z));
                return _terr.SampleHeight(world) + _terr.transform.position.y - stall.position.y;
            };
            Mb frame = new Mb(1.6f, false);
            Mb tables = new Mb(1.6f, true);
            Mb awning = new Mb(1f, false);
            Mb leaves = new Mb(1f, false);
            Mb flowers = new Mb(1f, false);
            Mb stems = new Mb(0.6f, false);
            // A fixed seed lays out the wisteria identically on every build.
            System.Random rnd = new System.Random(131);
            int bunches = 0;
            // Six posts in a 3 by 2 grid. The back row (z > 0) stands at 2.3 and the front at 2.0,
            // giving the awning its fall toward -z. Meshes sink 0.4 below ground, while the
            // colliders start at ground level.
            foreach (float x in new float[] { -3.3f, 0f, 3.3f })
            {
                foreach (float z in new float[] { -1.1f, 1.1f })
                {
                    float top = z > 0f ? 2.3f : 2f;
                    float foot = ground(x, z);
                    frame.Box(V(x - 0.05f, foot - 0.4f, z - 0.05f), V(x + 0.05f, top, z + 0.05f));
                    BoxCol(stall, "stall post", V(x - 0.05f, foot, z - 0.05f), V(x + 0.05f, top, z + 0.05f));
                }
            }
            frame.Box(V(-3.35f, 1.95f, -1.15f), V(3.35f, 2.05f, -1.0500001f));
            frame.Box(V(-3.35f, 2.25f, 1.0500001f), V(3.35f, 2.35f, 1.15f));
            // The awning runs from 2.38 at z 1.4 down to 1.95 at z -1.6, overhanging the posts at
            // both ends and sides.
            awning.Sheet(V(-3.7f, 2.38f, 1.4000001f), V(-3.7f, 1.95f, -1.6f), V(3.7f, 1.95f, -1.6f), V(3.7f, 2.38f, 1.4000001f), 0.015f);
            Ramp(stall, "awning", V(0f, 1.95f, -1.6f), V(0f, 2.38f, 1.4000001f), Vector3.right, 7.4f, 0.05f);
            // Wisteria climbs the front post at x 3.3. bunches adds EaveVine's count plus the two
            // racemes placed by hand.
            float vineX = 3.3f;
            float vineZ = -1.1f;
            PostVine(stems, leaves, rnd, V(vineX, ground(vineX, vineZ), vineZ), 1.75f);
            bunches += EaveVine(leaves, flowers, rnd, V(vineX + 0.15f, 2f, vineZ), V(vineX - 1.3f, 2f, vineZ), Vector3.back, new float[0]);
            Raceme(flowers, rnd, V(vineX + 0.1f, 1.9f, vineZ - 0.2f), 0.6f);
            Raceme(flowers, rnd, V(vineX + 0.3f, 1.92f, vineZ - 0.35f), 0.5f);
            bunches += 2;
            // Two tables, centred at x ±1.65, each 2.8 long and 0.9 deep with tops at 0.86, stand
            // on leg frames at ±1.15 from their centres.
            foreach (float tx in new float[] { -1.65f, 1.65f })
            {
                tables.Box(V(tx - 1.4f, 0.8f, -0.45f), V(tx + 1.4f, 0.86f, 0.45f));
                BoxCol(stall, "stall table", V(tx - 1.4f, 0.78f, -0.45f), V(tx + 1.4f, 0.86f, 0.45f));
                foreach (float leg in new float[] { tx - 1.15f, tx + 1.15f })
                {
                    frame.Box(V(leg - 0.04f, 0f, -0.38f), V(leg + 0.04f, 0.8f, -0.3f));
                    frame.Box(V(leg - 0.04f, 0f, 0.3f), V(leg + 0.04f, 0.8f, 0.38f));
                    frame.Box(V(leg - 0.04f, 0.3f, -0.38f), V(leg + 0.04f, 0.38f, 0.38f));
                }
            }
            frame.Make(stall, "stall timber", timber);
            tables.Make(stall, "stall tables", boards);
            awning.Make(stall, "awning", Mat(sh, Mottled(64, new Color32(214, 196, 158, 255), 6f, 5, 131, 0f)));
            stems.Make(stall, "wisteria stems", Mat(sh, Mottled(16, new Color32(92, 74, 52, 255), 8f, 2, 133, 0f)));
            leaves.Make(stall, "wisteria leaves", Cutout(sh, IvyTex(256, 19, new Color32(70, 120, 40, 255), new Color32(140, 190, 80, 255)), "wisteria leaves", Color.white));
            flowers.Make(stall, "wisteria", Cutout(sh, WisteriaTex(128, 256, 23), "wisteria", Color.white));
            // A kinematic, gravity-free body carries an 8.2 × 2.9 × 3.4 trigger box centred 1.4 up
            // over the stall. The ShopArea on it starts with an empty item list and closes at
            // night.
            GameObject area = new GameObject("market area");
            area.transform.SetParent(stall, false);
            area.transform.localPosition = V(0f, 1.4f, 0.1f);
            Rigidbody body = area.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            BoxCollider trigger = area.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = V(8.2f, 2.9f, 3.4f);
            _marketArea = area.AddComponent<ShopArea>();
            _marketArea.openAtNight = false;
            _marketArea.itemsForSale = new List<ShipItem>();
            int places = 0;
            string named = "";
            // Item places are only spawned when the prefab directory is loaded; otherwise places
            // stays 0 and the log reports none.
            if (PrefabsDirectory.instance != null && PrefabsDirectory.instance.directory != null)
            {
                // The east table takes a copy of TableEast plus up to three tobacco singles,
                // favouring the listed colours, and one saffron single. named collects their
                // prefab names for the log.
                List<int> eastStock = new List<int>(TableEast);
                foreach (int index in FindSingles("tobacco", 3, new string[] { "green", "brown", "blue" }))
                {
                    eastStock.Add(index);
                    named = named + " " + PrefabsDirectory.instance.directory[index].name + ",";
                }
                foreach (int index in FindSingles("saffron", 1, null))
                {
                    eastStock.Add(index);
                    named = named + " " + PrefabsDirectory.instance.directory[index].name + ",";
                }
                places += Places(stall, "west", -1.65f, TableWest);
                places += Places(stall, "east", 1.65f, eastStock.ToArray());
                if (Spawner(stall, "market barrel place", V(3.8f, 0.15f, 0.2f), WineBarrel, 1f))
                {
                    places++;
                }
            }
            // The done flag is reset and any earlier keeper is destroyed, so a rebuilt stall
            // starts with no keeper.
            _marketDone = false;
            if (_marketKeeper != null)
            {
                UnityEngine.Object.Destroy(_marketKeeper.gameObject);
                _marketKeeper = null;
            }
            Logger.LogInfo("CalvoTix: the farmers' market stall set in front of the village's bottle shop at (" + MarketAt[0].ToString() + ", " + MarketAt[1].ToString() + "), two tables, " + places.ToString() + " place(s) for sale (everything grown on the island, the bottle shop's water, goat cheese and bread, a barrel of wine" + (named.Length > 0 ? ", and by name:" + named.TrimEnd(',') : "; no tobacco or saffron single found by name") + "), " + bunches.ToString() + " bunch(es) of wisteria; the keeper comes with the island's scenery.");
        }

        /// <summary>
        /// Lays up to 18 items in rows of six, 0.46 apart from tx - 1.15, over three rows at z
        /// -0.28, 0 and 0.28, all at height 1. For i = 7 that gives x = tx - 0.69 and z = 0. Stock
        /// past 18 is ignored, and the return counts only the places Spawner accepted.
        /// </summary>
        private int Places(Transform m, string side, float tx, int[] stock)
        {
            int count = 0;
            for (int i = 0; i < stock.Length && i < 18; i++)
            {
                float x = tx - 1.15f + i % 6 * 0.46f;
                float z = -0.28f + i / 6 * 0.28f;
                if (Spawner(m, "market place " + side + " " + i.ToString(), V(x, 1f, z), stock[i], 1f))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns up to max directory indices whose prefab has a ShipItem and no ShipItemCrate, an
        /// index below 32000, and a lowercase name containing key but neither "crate" nor "box".
        /// For each prefer word, the first such match not already taken is added. Remaining slots
        /// are then filled in index order, so preferred picks come first. Callers must make sure
        /// PrefabsDirectory.instance and its directory exist.
        /// </summary>
        private static List<int> FindSingles(string key, int max, string[] prefer)
        {
            List<int> found = new List<int>();
            GameObject[] dir = PrefabsDirectory.instance.directory;
            Func<int, bool> isSingle = (int i) =>
            {
                GameObject prefab = dir[i];
                // The null check runs before the GetComponent calls, so empty directory slots are
                // skipped rather than dereferenced.
                if (prefab == null || i >= 32000 || prefab.GetComponent<ShipItem>() == null || prefab.GetComponent<ShipItemCrate>() != null)
                {
                    return false;
                }
                string name = prefab.name.ToLowerInvariant();
                return name.Contains(key) && !name.Contains("crate") && !name.Contains("box");
            };
            if (prefer != null)
            {
                foreach (string word in prefer)
                {
                    for (int i = 0; i < dir.Length && found.Count < max; i++)
                    {
                        if (!found.Contains(i) && isSingle(i) && dir[i].name.ToLowerInvariant().Contains(word))
                        {
                            found.Add(i);
                            break;
                        }
                    }
                }
            }
            for (int i = 0; i < dir.Length && found.Count < max; i++)
            {
                if (!found.Contains(i) && isSingle(i))
                {
                    found.Add(i);
                }
            }
            return found;
        }
    }
}
