using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The palms round the Oasis barn: fixed spots in the barn's own frame (x across, y along), turned by its heading.
        static List<Vector2> BarnPalmSpots()
        {
            float a = OasisBarnAt[2] * Mathf.Deg2Rad;
            // The barn's heading is turned into its x-across and y-along axes. At 90 degrees,
            // right is (0, -1) and fwd is (1, 0), so the spot (-6.2, -3.6) lands at the barn plus
            // (-3.6, 6.2).
            var right = new Vector2(Mathf.Cos(a), -Mathf.Sin(a)); var fwd = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
            var at = new Vector2(OasisBarnAt[0], OasisBarnAt[1]);
            var spots = new List<Vector2>();
            foreach (var p in new[] { new Vector2(-6.2f, -3.6f), new Vector2(-5.6f, 4.4f), new Vector2(-1.8f, 5.6f), new Vector2(2.2f, -5.3f), new Vector2(-2.4f, -5.6f) })
                spots.Add(at + right * p.x + fwd * p.y);
            return spots;
        }

        // Every grass layer's detail cleared within the radius of a world point. Returns how much grass came off.
        static int ClearGrassAround(Terrain terr, Vector3 world, float radius)
        {
            var td = terr.terrainData;
            int w = td.detailWidth, hgt = td.detailHeight, layers = td.detailPrototypes != null ? td.detailPrototypes.Length : 0;
            if (w <= 0 || hgt <= 0 || layers == 0) return 0;
            var origin = terr.transform.position; var size = td.size;
            float cw = size.x / w, ch = size.z / hgt;
            // These are the detail cells of the square round the circle, clamped to the map. The
            // distance test below drops the corners.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((world.x - radius - origin.x) / cw), 0, w - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((world.x + radius - origin.x) / cw), 0, w - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((world.z - radius - origin.z) / ch), 0, hgt - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((world.z + radius - origin.z) / ch), 0, hgt - 1);
            int cleared = 0;
            for (int layer = 0; layer < layers; layer++)
            {
                // The detail map is indexed [z, x]: rows run along z, columns along x.
                var map = td.GetDetailLayer(x0, z0, x1 - x0 + 1, z1 - z0 + 1, layer);
                bool changed = false;
                for (int r = 0; r < map.GetLength(0); r++) for (int c = 0; c < map.GetLength(1); c++)
                {
                    if (map[r, c] == 0) continue;
                    float px = origin.x + (x0 + c + 0.5f) * cw, pz = origin.z + (z0 + r + 0.5f) * ch;
                    if ((px - world.x) * (px - world.x) + (pz - world.z) * (pz - world.z) > radius * radius) continue;
                    // What is counted is the summed grass density, not the number of cells.
                    cleared += map[r, c]; map[r, c] = 0; changed = true;
                }
                // The layer is written back only when something in it was cleared.
                if (changed) td.SetDetailLayer(x0, z0, layer, map);
            }
            return cleared;
        }

        // Oasis's settings: the roads and plantation grass, the dock in the cove and the flattened crate ground.
        void BindOasis()
        {
            _oasisRoads = Config.Bind("Oasis farm", "Roads and plantation grass", true,
                "Oasis's roads laid soft at the edges - packed shell on grassy ground, sand on sandy ground - the island's own " +
                "roads and the house's made to match, grass in rows under the coconut plantations and the far north field's ground " +
                "painted. In memory, each time the game runs.");
            _oasisDock = Config.Bind("Oasis farm", "Dock in the cove", true,
                "A timber pier into the cove north of the town, at the end of the road from the farm, with cleats to moor to.");
            _oasisFlatten = Config.Bind("Oasis farm", "Flatten the crate ground", true,
                "The rocky rise east of the manager cut down to the junction's level for the harvest crates, and the bumps on the " +
                "slope to the cove smoothed. Lowered only, in memory.");
            BindOasisBarn();
            FarmPaintsOasisRoads = _enabled.Value && _farm.Value && _oasisRoads.Value;
            // The flag is worked out again whenever any of the three toggles changes, matching the
            // value set just above.
            EventHandler refreshOasis = (s, e) => FarmPaintsOasisRoads = _enabled.Value && _farm.Value && _oasisRoads.Value;
            _farm.SettingChanged += refreshOasis;
            _oasisRoads.SettingChanged += refreshOasis;
            _enabled.SettingChanged += refreshOasis;
        }
        // Each edge pushed d inside, each corner moved along both of its inner edges: edges stay parallel, rectangles stay square
        // (the side to push in is read off the polygon's winding).
        static Vector2[] InsetEdges(Vector2[] q, float d)
        {
            // The shoelace sum's sign gives the winding: positive for corners listed
            // counter-clockwise in (x, y), where the left-hand normal of each edge points inward;
            // a zero or negative sum flips every normal.
            int n = q.Length; float a = 0; for (int i = 0; i < n; i++) { var p = q[i]; var r = q[(i + 1) % n]; a += p.x * r.y - r.x * p.y; }
            float s = a > 0 ? 1 : -1;
            var o = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var prev = q[(i + n - 1) % n]; var v = q[i]; var next = q[(i + 1) % n];
                var e1 = (v - prev).normalized; var e2 = (next - v).normalized;
                var n1 = new Vector2(-e1.y, e1.x) * s; var n2 = new Vector2(-e2.y, e2.x) * s;
                var m = n1 + n2; var len = m.magnitude;
                // When the two edges double back, their normals cancel and there is no bisector,
                // so the corner is pushed along the incoming edge's normal only.
                if (len < 1e-4f) { o[i] = v + n1 * d; continue; }
                // The corner moves along the bisector by d over the cosine of the half-turn, so
                // both adjacent edges end up exactly d inside: a square corner with d = 0.8 moves
                // 0.8 / 0.707 = 1.13 m. The 0.25 floor caps very sharp corners at 4d.
                m /= len; var dist = d / Mathf.Max(0.25f, Vector2.Dot(m, n1)); o[i] = v + m * dist;
            }
            return o;
        }

        // ------- the oasis's fields --------------------------------------------------------------
        static float FrameGround(Terrain terr, Transform fr, float x, float z)
        {
            var wp = fr.TransformPoint(new Vector3(x, 0, z));
            // SampleHeight is measured from the terrain's own base, so this gives the ground's
            // height above the frame's origin.
            return terr.SampleHeight(wp) + terr.transform.position.y - fr.position.y;
        }

        static bool DryAt(Terrain terr, Transform fr, float x, float z, float minH, float clear)
        {
            if (FrameGround(terr, fr, x, z) < minH) return false;
            // The point must also be clear all round: twelve points 30 degrees apart on a circle
            // of radius clear, none below the frame's zero.
            for (int k = 0; k < 12; k++) { float a = k * Mathf.PI / 6f; if (FrameGround(terr, fr, x + clear * Mathf.Cos(a), z + clear * Mathf.Sin(a)) < 0f) return false; }
            return true;
        }

        static int LayerNamed(TerrainData td, params string[] names)
        {
            var ls = td.terrainLayers; if (ls == null) return -1;
            // Exact names come first, in the order given. Only if none matches is a name taken
            // that contains one of them, so a close match never shadows an exact one.
            foreach (var nm in names)
                for (int i = 0; i < ls.Length && i < td.alphamapLayers; i++)
                    if (ls[i] != null && string.Equals(ls[i].name, nm, StringComparison.OrdinalIgnoreCase)) return i;
            foreach (var nm in names)
                for (int i = 0; i < ls.Length && i < td.alphamapLayers; i++)
                    if (ls[i] != null && ls[i].name.IndexOf(nm, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            return -1;
        }

        // A texture layer added to Oasis's ground: the picture is made only when the layer isn't there yet, and a layer that
        // can't be added leaves the ground as it was.
        // Returns the layer's row in the ground's paint maps, or -1.
        int GroundPaintOn(Terrain terr, string name, Func<Texture2D> picture, float tile)
        {
            var td = terr.terrainData;
            var layers = td.terrainLayers ?? new TerrainLayer[0];
            // An existing layer is reused by its exact, case-sensitive name, so picture() runs
            // only when a new layer is really added.
            for (int i = 0; i < layers.Length && i < td.alphamapLayers; i++)
                if (layers[i] != null && layers[i].name == name) return i;
            try
            {
                var layer = new TerrainLayer
                {
                    name = name, diffuseTexture = picture(), tileSize = new Vector2(tile, tile), tileOffset = Vector2.zero,
                    specular = Color.black, metallic = 0f, smoothness = 0f,
                };
                var list = new List<TerrainLayer>(layers); list.Add(layer);
                int before = td.alphamapLayers;
                td.terrainLayers = list.ToArray();
                // The layer is used only if the paint maps grew by exactly one; otherwise the
                // returned row would not be the new layer's.
                if (td.alphamapLayers != before + 1)
                {
                    Logger.LogWarning("CalvoTix: adding the paint '" + name + "' to Oasis's ground gave " + td.alphamapLayers + " layers, not " + (before + 1) + " - not used.");
                    return -1;
                }
                terr.Flush();
                return td.alphamapLayers - 1;
            }
            catch (Exception e) { Logger.LogWarning("CalvoTix: could not add the paint '" + name + "' to Oasis's ground - " + e.Message + "."); return -1; }
        }

        // Oasis's crate ground cut to the junction's level (the median of 3x3 samples round the junction) and the bumps on the
        // slope toward the cove smoothed - lowered only, once per terrain, in memory.
        void OasisFlatten(Terrain terr, Transform fr)
        {
            var td = terr.terrainData;
            // This runs once per TerrainData. It is marked done before the work starts, so a
            // failure partway is not retried.
            if (!_oasisFlatten.Value || td == _oasisFlatDone) return;
            _oasisFlatDone = td;
            // The heightmap has res samples across the terrain, so res - 1 gaps: 513 samples over
            // 1000 m are 1.95 m apart.
            int res = td.heightmapResolution; var size = td.size; float cx = size.x / (res - 1), cz = size.z / (res - 1);
            Func<float, int> col = (float x) => Mathf.Clamp(Mathf.RoundToInt((x + OasisTX) / cx), 0, res - 1);
            Func<float, int> row = (float z) => Mathf.Clamp(Mathf.RoundToInt((z + OasisTZ) / cz), 0, res - 1);
            // The junction's level: the median of nine samples 3 m apart round it.
            var lev = new List<float>();
            for (int a = -1; a <= 1; a++) for (int b = -1; b <= 1; b++) lev.Add(td.GetHeight(col(JunctionAt[0] + a * 3), row(JunctionAt[1] + b * 3)));
            lev.Sort();
            // GetHeight gives world metres, while GetHeights works in 0..1 of the terrain's
            // height, so the median (index 4 of the nine sorted samples) is divided by size.y.
            float target = lev[4] / size.y; float cutMax = 0, bumpMax = 0; int cuts = 0, bumps = 0;
            // The cut: everything in the flat zone above the target brought down to it, eased in over the zone's outer 4 m.
            {
                int c0 = col(FlatZone[0]), c1 = col(FlatZone[2]), r0 = row(FlatZone[1]), r1 = row(FlatZone[3]);
                var h = td.GetHeights(c0, r0, c1 - c0 + 1, r1 - r0 + 1);
                for (int r = 0; r <= r1 - r0; r++) for (int c = 0; c <= c1 - c0; c++)
                {
                    float x = (c0 + c) * cx - OasisTX, z = (r0 + r) * cz - OasisTZ;
                    float clear = Mathf.Min(Mathf.Min(x - FlatZone[0], FlatZone[2] - x), Mathf.Min(z - FlatZone[1], FlatZone[3] - z));
                    float fa = Smooth(0, 4, clear);
                    if (fa <= 0 || h[r, c] <= target) continue;
                    float nh = Mathf.Lerp(h[r, c], target, fa);
                    cutMax = Mathf.Max(cutMax, (h[r, c] - nh) * size.y); h[r, c] = nh; cuts++;
                }
                if (cuts > 0) SetHeightsKeeping(terr, c0, r0, h, "the Oasis grounds (the flattened ground)");
            }
            // The bumps: each point in the smoothing zone lowered toward the 5x5 average of its neighbourhood's low quartile
            // (over a disc of radius 5), eased in over the zone's outer 4 m.
            {
                int c0 = col(SmoothZone[0]), c1 = col(SmoothZone[2]), r0 = row(SmoothZone[1]), r1 = row(SmoothZone[3]);
                // The block read is grown by 5 for the disc and 2 for the 5x5 average beyond the
                // zone, clamped to the heightmap, so points at the zone's edge get full
                // neighbourhoods where the map allows.
                int w = 5, e0 = Mathf.Max(0, c0 - w - 2), r00 = Mathf.Max(0, r0 - w - 2), e1 = Mathf.Min(res - 1, c1 + w + 2), r1e = Mathf.Min(res - 1, r1 + w + 2);
                var h = td.GetHeights(e0, r00, e1 - e0 + 1, r1e - r00 + 1); int rows = h.GetLength(0), colsn = h.GetLength(1);
                var med = new float[rows, colsn];
                var win = new List<float>();
                for (int a = 0; a < rows; a++) for (int b = 0; b < colsn; b++)
                {
                    win.Clear();
                    for (int da = -w; da <= w; da++) for (int db = -w; db <= w; db++)
                    {
                        int ra = a + da, cb = b + db;
                        // Inside the block the disc holds 81 samples, so the low quartile below is
                        // the 21st lowest (index 81 / 4 = 20). Near the block's edge the disc is
                        // cut short and holds fewer.
                        if (ra < 0 || ra >= rows || cb < 0 || cb >= colsn || db * db + da * da > w * w) continue;
                        win.Add(h[ra, cb]);
                    }
                    win.Sort(); med[a, b] = win[win.Count / 4]; // the low quartile of its neighbourhood
                }
                // Heights are read from this untouched copy, so a point already lowered never
                // feeds into another point's result.
                var before = (float[,])h.Clone();
                for (int a = 0; a < rows; a++) for (int b = 0; b < colsn; b++)
                {
                    float x = (e0 + b) * cx - OasisTX, z = (r00 + a) * cz - OasisTZ;
                    float clear = Mathf.Min(Mathf.Min(x - SmoothZone[0], SmoothZone[2] - x), Mathf.Min(z - SmoothZone[1], SmoothZone[3] - z));
                    float fa = Smooth(0, 4, clear);
                    if (fa <= 0) continue;
                    float avg = 0; int n = 0;
                    for (int da = -2; da <= 2; da++) for (int db = -2; db <= 2; db++)
                    {
                        int ra = a + da, cb = b + db;
                        if (ra < 0 || ra >= rows || cb < 0 || cb >= colsn) continue;
                        avg += med[ra, cb]; n++;
                    }
                    // Taking the smaller of the point's own height and the local average means a
                    // point is only ever lowered, never raised.
                    float t = Mathf.Min(before[a, b], avg / n);
                    if (t >= before[a, b]) continue;
                    float nh = Mathf.Lerp(before[a, b], t, fa);
                    bumpMax = Mathf.Max(bumpMax, (before[a, b] - nh) * size.y); h[a, b] = nh; bumps++;
                }
                if (bumps > 0) SetHeightsKeeping(terr, e0, r00, h, "the Oasis grounds (the bumps toward the cove)");
            }
            Logger.LogInfo("CalvoTix: Oasis's crate ground cut to the junction's level (" + cuts + " corner(s), up to " + cutMax.ToString("F1") + " m off) and the bumps toward the cove smoothed (" + bumps + " corner(s), up to " + bumpMax.ToString("F1") + " m off). In memory only.");
        }
        // Ten rows on one side of the plantation road, the first RowOff off its line and each next 11 m further out, a spot every
        // 11 m along it with a little jitter, kept only on dry ground clear of the shore.
        List<Vector2> PlantationSpots(int side, Terrain terr, Transform fr)
        {
            var spots = new List<Vector2>();
            var b = new Vector2(PlantRoad[0], PlantRoad[1]); var n = new Vector2(PlantRoad[2], PlantRoad[3]);
            float len = Vector2.Distance(b, n);
            var fwd = (n - b) / len; var right = new Vector2(-fwd.y, fwd.x);
            // Each side has a fixed seed, so the spots and their jitter come out the same on every
            // run.
            var rng = new System.Random(side > 0 ? 6101 : 6203);
            for (int oi = 0; oi < 10; oi++)
            {
                float off = side * (RowOff + oi * 11f);
                // Spots start 9 m along the road and stop at least 2 m before its end.
                for (float d = 9f; d <= len - 2f; d += 11f)
                {
                    // The jitter is at most 0.35 m on each axis.
                    var p = b + fwd * d + right * off + new Vector2((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * 0.7f;
                    if (!DryAt(terr, fr, p.x, p.y, 0.4f, 7)) continue; // not on low ground or near the water
                    spots.Add(p);
                }
            }
            return spots;
        }

        // Fence inside each big field on its own: the field pulled 0.8 m in, a gap by the sign, a post at every corner and bay.
        void OasisFences(GameObject scen)
        {
            // Fences are built only once, and only when the frame and the farm's terrain are
            // known.
            if (_oasisFences != null || _oasisFrame == null || _oasisFarm.terr == null) return;
            var sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            if (sh == null) return;
            var darkWood = Mat(sh, Mottled(64, new Color32(98, 68, 48, 255), 3f, 4, 307, 0.01f));
            var terr = _oasisFarm.terr; var fr = _oasisFrame;
            _oasisFences = new GameObject("Sailwind Farming (Oasis fences)");
            _oasisFences.transform.SetParent(fr, false);
            var posts = new Mb(1f, false); var rails = new Mb(1f, false);
            var rng = new System.Random(81); int postN = 0, bayN = 0;
            int fields = 0;
            foreach (var plot in OasisPlots)
            {
                if (plot.tree || plot.quad == null) continue;
                fields++;
                // Each edge pushed 0.8 m inside (parallel to the one beside it), the sign's edge left open for the gate.
                var inner = InsetEdges(PlotQuad(plot), FenceIn);
                var sign = new Vector2(plot.signs[0], plot.signs[1]);
                int gap = 0; float best = float.MaxValue; Vector2 open = inner[0];
                for (int e = 0; e < 4; e++) // the inner edge nearest the sign, and the point on it nearest the sign
                {
                    var a = inner[e]; var e2 = inner[(e + 1) % 4] - a;
                    // This is the sign projected onto the edge, clamped so the point stays between
                    // the edge's ends.
                    var t = Mathf.Clamp01(Vector2.Dot(sign - a, e2) / e2.sqrMagnitude);
                    var near = a + e2 * t; float d = Vector2.Distance(near, sign);
                    if (d < best) { best = d; gap = e; open = near; }
                }
                var edges = new List<Vector2[]>();
                for (int e = 0; e < 4; e++)
                {
                    var a = inner[e]; var b = inner[(e + 1) % 4];
                    if (e != gap) { edges.Add(new[] { a, b }); continue; }
                    var fwd = (b - a).normalized; float len = Vector2.Distance(a, b);
                    // The gate is 3 m wide, 1.5 m each side of t. The clamp keeps its posts at
                    // least 1.2 m from either corner.
                    float t = Mathf.Clamp(Vector2.Dot(open - a, fwd), 2.7f, len - 2.7f); // the opening's middle, clear of both corners
                    edges.Add(new[] { a, a + fwd * (t - 1.5f) });
                    edges.Add(new[] { a + fwd * (t + 1.5f), b });
                }
                var drawn = new HashSet<long>();
                foreach (var edge in edges)
                {
                    var a = edge[0]; var b = edge[1]; float d = Vector2.Distance(a, b);
                    if (d < 0.4f) continue;
                    var fwd = (b - a) / d;
                    // A 10 m edge gives 5 bays of 2 m. Any edge gets at least one bay.
                    int bays = Mathf.Max(1, Mathf.RoundToInt(d / 2.2f)); // ~2.2 m bays
                    var pts = new Vector3[bays + 1];
                    for (int oi = 0; oi <= bays; oi++)
                    {
                        var p2 = a + fwd * (d * oi / bays);
                        float g = FrameGround(terr, fr, p2.x, p2.y);
                        // Post tops stand 1.0 to 1.12 m above the ground.
                        float top = 1.0f + 0.12f * (float)rng.NextDouble();
                        pts[oi] = new Vector3(p2.x, g + top, p2.y);
                        // Points are rounded to a 0.2 m grid. The end of one edge and the start of
                        // the next are the same corner, so that corner gets a single post.
                        long key = Mathf.RoundToInt(p2.x * 5) * 1000000L + Mathf.RoundToInt(p2.y * 5); // a corner shared with another edge is one post
                        // Each post runs from 0.3 m below the ground to its top, with the top
                        // nudged up to 3 cm sideways.
                        if (drawn.Add(key)) { posts.Log(new Vector3(p2.x, g - 0.3f, p2.y), pts[oi] + new Vector3(((float)rng.NextDouble() - 0.5f) * 0.06f, 0, ((float)rng.NextDouble() - 0.5f) * 0.06f), 0.075f, 7); postN++; }
                    }
                    for (int oi = 0; oi < bays; oi++)
                    {
                        var p1 = pts[oi]; var p2 = pts[oi + 1];
                        // Two rails hang 0.12 m and 0.55 m below the post tops, each end shifted
                        // up to 2.5 cm.
                        foreach (float y in new[] { -0.12f, -0.55f }) rails.Log(p1 + Vector3.up * (y + ((float)rng.NextDouble() - 0.5f) * 0.05f), p2 + Vector3.up * (y + ((float)rng.NextDouble() - 0.5f) * 0.05f), 0.038f, 6);
                        var col = new GameObject("fence bay"); col.transform.SetParent(_oasisFences.transform, false);
                        var mid = (p1 + p2) * 0.5f - Vector3.up * 0.5f;
                        col.transform.localPosition = mid;
                        // The bay faces along its own flat direction, so the collider's length (z)
                        // runs from post to post.
                        col.transform.localRotation = Quaternion.LookRotation(new Vector3(p2.x - p1.x, 0, p2.z - p1.z).normalized, Vector3.up);
                        var bc = col.AddComponent<BoxCollider>(); bc.size = new Vector3(0.14f, 1.1f, Vector3.Distance(p1, p2)); bayN++;
                    }
                }
            }
            // Posts and rails are each built as one mesh only after every field is laid out.
            posts.Make(_oasisFences.transform, "fence posts", darkWood); rails.Make(_oasisFences.transform, "fence rails", darkWood);
            Logger.LogInfo("CalvoTix: Oasis's " + fields + " big fields fenced each on its own, " + FenceIn + " m inside its corners, a gate by each sign: " + postN + " posts, " + bayN + " bays of two rails.");
        }
    }
}
