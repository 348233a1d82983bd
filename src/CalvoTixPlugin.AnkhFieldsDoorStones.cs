/*
 * Sets up the farm's fields on a terrain and measures stone surrounds for an opening. AnkhGround
 * finds the terrain detail layer named "LGW_d36" and snapshots it over all plots. That snapshot,
 * with its origin cells and layer index in shared fields, is the baseline AnkhSetBushes uses to
 * restore or clear bushes inside one field, so AnkhGround must run first for the current
 * TerrainData. AnkhFields redraws only fields whose crop or dug state changed, calling
 * AnkhShowField for each. The static Ak helpers mirror a frame mesh, reduce triangles to convex
 * stone outlines, and measure the band of stone around an arched opening.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Snapshots the bush layer once per TerrainData and returns a log sentence describing what
        /// was found.
        /// </summary>
        private string AnkhGround(Terrain terr)
        {
            TerrainData d = terr.terrainData;
            // Returning early keeps the first snapshot; re-reading it later would capture cells
            // AnkhSetBushes had already cleared instead of the game's own bushes.
            if (d == _ankhTd) return "the ground known from before";
            _ankhTd = d;
            // Reset before searching, so a terrain without the layer leaves AnkhSetBushes
            // returning 0.
            _ankhBushLayer = -1;
            _ankhBush0 = null;
            DetailPrototype[] ps = d.detailPrototypes ?? new DetailPrototype[0];
            for (int i = 0; i < ps.Length; i++)
            {
                DetailPrototype p = ps[i];
                if (p == null) continue;
                // Matches on either the texture or the prototype object name; the loop does not
                // break, so the last matching layer wins.
                if ((p.prototypeTexture != null && p.prototypeTexture.name == "LGW_d36") ||
                    (p.prototype != null && p.prototype.name == "LGW_d36"))
                    _ankhBushLayer = i;
            }
            if (_ankhBushLayer < 0)
                return "NO ground plant 'LGW_d36' among the ground's " + ps.Length + " - a field sown with another crop keeps its bushes";
            int width = d.detailWidth, height = d.detailHeight;
            Vector3 org = terr.transform.position;
            Vector3 size = d.size;
            // Size of one detail cell in metres, e.g. a 1000 m terrain with detailWidth 2048 gives
            // cw of about 0.488.
            float cw = size.x / width, ch = size.z / height;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            // Plot polygons are flat arrays of x,z pairs; a trailing odd value is skipped by the i
            // + 1 test.
            foreach (Plot p in AnkhPlots)
                for (int i = 0; i + 1 < p.poly.Length; i += 2)
                {
                    minX = Mathf.Min(minX, p.poly[i]); maxX = Mathf.Max(maxX, p.poly[i]);
                    minZ = Mathf.Min(minZ, p.poly[i + 1]); maxZ = Mathf.Max(maxZ, p.poly[i + 1]);
                }
            // Only two opposite corners are taken through the frame, and min/max are applied
            // after, because the transform can swap which corner is smaller.
            Vector3 a = _ankhFrame.TransformPoint(new Vector3(minX, 0, minZ));
            Vector3 b = _ankhFrame.TransformPoint(new Vector3(maxX, 0, maxZ));
            // Widened by one cell on each side, then clamped to the terrain. E.g. world x 150.3,
            // origin 100, cell 0.5: floor(100.6) = 100, minus 1 gives 99.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.x, b.x) - org.x) / cw) - 1, 0, width - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(a.x, b.x) - org.x) / cw) + 1, 0, width - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.z, b.z) - org.z) / ch) - 1, 0, height - 1);
            int z1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(a.z, b.z) - org.z) / ch) + 1, 0, height - 1);
            _ankhBushX0 = x0; _ankhBushZ0 = z0;
            // The baseline array is indexed [z, x] relative to (_ankhBushX0, _ankhBushZ0),
            // matching how GetDetailLayer returns rows.
            _ankhBush0 = d.GetDetailLayer(x0, z0, x1 - x0 + 1, z1 - z0 + 1, _ankhBushLayer);
            int n = 0;
            int[,] bm = _ankhBush0;
            for (int i = bm.GetLowerBound(0), hi0 = bm.GetUpperBound(0); i <= hi0; i++)
                for (int j = bm.GetLowerBound(1), hi1 = bm.GetUpperBound(1); j <= hi1; j++)
                    if (bm[i, j] > 0) n++;
            return "the coffee is ground plant " + _ankhBushLayer + " of " + ps.Length + " ('LGW_d36'), standing on " + n +
                   " spot(s) over the fields' ground (" + (x1 - x0 + 1) + " by " + (z1 - z0 + 1) +
                   " cells kept as the game has them)";
        }
        /// <summary>
        /// Restores (on) or clears (off) bushes in the cells whose centres fall inside poly, and
        /// returns how many of those cells held bushes in the baseline.
        /// </summary>
        private int AnkhSetBushes(Terrain terr, Vector2[] poly, bool on)
        {
            TerrainData d = terr.terrainData;
            // Does nothing without a snapshot, or if the terrain's data has been replaced since it
            // was taken.
            if (_ankhBushLayer < 0 || _ankhBush0 == null || d != _ankhTd) return 0;
            int width = d.detailWidth, height = d.detailHeight;
            Vector3 org = terr.transform.position;
            Vector3 size = d.size;
            float cw = size.x / width, ch = size.z / height;
            // Dimension 1 is the x extent and dimension 0 the z extent of the baseline array.
            int w0 = _ankhBush0.GetLength(1), h0 = _ankhBush0.GetLength(0);
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2 p in poly)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y);
            }
            Vector3 a = _ankhFrame.TransformPoint(new Vector3(minX, 0, minZ));
            Vector3 b = _ankhFrame.TransformPoint(new Vector3(maxX, 0, maxZ));
            // Clamped to the baseline area with no margin, so only cells that have a baseline
            // value are ever written.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.x, b.x) - org.x) / cw), _ankhBushX0, _ankhBushX0 + w0 - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(a.x, b.x) - org.x) / cw), _ankhBushX0, _ankhBushX0 + w0 - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.z, b.z) - org.z) / ch), _ankhBushZ0, _ankhBushZ0 + h0 - 1);
            int z1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(a.z, b.z) - org.z) / ch), _ankhBushZ0, _ankhBushZ0 + h0 - 1);
            int w = x1 - x0 + 1, h = z1 - z0 + 1;
            if (w <= 0 || h <= 0) return 0;
            // The current layer is read first, so cells in the box but outside the polygon are
            // written back unchanged.
            int[,] layer = d.GetDetailLayer(x0, z0, w, h, _ankhBushLayer);
            int n = 0;
            for (int iz = 0; iz < h; iz++)
                for (int ix = 0; ix < w; ix++)
                {
                    // The cell centre is taken into frame space, where the plot polygons live; its
                    // local x,z is then tested against poly.
                    Vector3 c = _ankhFrame.InverseTransformPoint(
                        new Vector3(org.x + (x0 + ix + 0.5f) * cw, _ankhFrame.position.y, org.z + (z0 + iz + 0.5f) * ch));
                    if (!Inside(poly, new Vector2(c.x, c.z))) continue;
                    int bark = _ankhBush0[z0 + iz - _ankhBushZ0, x0 + ix - _ankhBushX0];
                    if (bark > 0) n++;
                    // The count uses the baseline value whether bushes are being restored or
                    // cleared, so both directions report the same number.
                    layer[iz, ix] = on ? bark : 0;
                }
            d.SetDetailLayer(x0, z0, _ankhBushLayer, layer);
            return n;
        }
        /// <summary>
        /// Called repeatedly; it brings each field's shown state in line with its crop and dug
        /// state.
        /// </summary>
        private void AnkhFields()
        {
            if (_ankhFrame == null || _ankhFarm == null || _ankhFarm.terr == null || _ankhFarm.farmGo == null) return;
            // A new TerrainData means the ground was loaded again: the snapshot is retaken and
            // every field is marked as unshown.
            if (_ankhFarm.terr.terrainData != _ankhTd)
            {
                Logger.LogInfo("Sailwind Farming: Old Ankh's ground came again - " + AnkhGround(_ankhFarm.terr) + ".");
                _ankhShownCrop = null;
            }
            if (_ankhShownCrop == null || _ankhShownCrop.Length != Plots.Length)
            {
                _ankhShownCrop = new int[Plots.Length]; _ankhShownBare = new bool[Plots.Length];
                // -9 cannot match a crop, which is used as an index into Lines, so every field
                // draws on the next pass.
                for (int k = 0; k < Plots.Length; k++) _ankhShownCrop[k] = -9;
            }
            for (int i = 0; i < Plots.Length; i++)
            {
                int c = _plots[i].crop;
                bool bare = FieldBare(i);
                if (_ankhShownCrop[i] != c || _ankhShownBare[i] != bare)
                {
                    // When BuildTurn says no, the loop stops; the remaining fields are still
                    // unmarked and get drawn on a later call.
                    if (!AlveLia.IslandLoad.BuildTurn()) return;
                    // Marked before drawing, so a field that throws is not retried on every call.
                    _ankhShownCrop[i] = c; _ankhShownBare[i] = bare;
                    try { AnkhShowField(i, c, bare); }
                    catch (Exception e) { if (_ankhNotes++ < 8) Logger.LogWarning("Sailwind Farming: an Old Ankh coffee field - " + e.Message + "\n" + e.StackTrace); }
                }
            }
        }
        /// <summary>
        /// Rebuilds the visuals of field i, either as the terrain's own bushes or as a generated
        /// mesh of rows.
        /// </summary>
        private void AnkhShowField(int i, int crop, bool bare)
        {
            // Destroy only takes effect at the end of the frame, so the old object is detached
            // first to leave the frame's hierarchy immediately.
            GameObject old; if (_ankhFieldGo.TryGetValue(i, out old) && old != null) { old.transform.SetParent(null, false); Destroy(old); }
            _ankhFieldGo.Remove(i);
            Terrain terr = _ankhFarm.terr; Transform fr = _ankhFrame;
            Vector2[] poly = PolyOf(Plots[i].poly);
            bool onBushes = OnBushes(i);
            // Runs in both cases: a field moving off bushes has them cleared, and one moving onto
            // bushes has them restored from the baseline.
            int baredSpots = AnkhSetBushes(terr, poly, onBushes);
            if (onBushes)
            {
                if (_ankhNotes < 24)
                    Logger.LogInfo("Sailwind Farming: Old Ankh, " + Plots[i].name + " - " + Lines[crop].name.ToLower() +
                                   " on the game's own bushes (" + baredSpots + " spot(s) of them, as the game has them).");
                // The restored bushes stand for the crop here, so no field object is created.
                return;
            }
            GameObject root = new GameObject("field " + (i + 1) + " (" + (bare ? "dug" : Lines[crop].name.ToLower()) + ")");
            root.transform.SetParent(fr, false);
            _ankhFieldGo[i] = root;
            // Ground height sampler in frame coordinates, used by the ridge and crop builders.
            Func<float, float, float> frg = (x, z) => FrameGround(terr, fr, x, z);
            Vector2[] ply = InsetEdges(poly, 0.6f);
            float pitch = CropPitch(crop);
            float rowLen = 0f;
            List<Vector2[]> rows = PolyRows(ply, pitch);
            foreach (Vector2[] r in rows) rowLen += Vector2.Distance(r[0], r[1]);
            // Widens row spacing so total row length stays near AnkhRowCap. E.g. 300 m of row with
            // a 200 m cap multiplies pitch by 1.5, cutting the rows to about 200 m.
            if (rowLen > AnkhRowCap) { pitch *= rowLen / AnkhRowCap; rows = PolyRows(ply, pitch); rowLen = 0; foreach (Vector2[] r in rows) rowLen += Vector2.Distance(r[0], r[1]); }
            if (bare)
            {
                Mb b = new Mb(1.3f, false);
                foreach (Vector2[] r in rows) Ridge(b, frg, r[0], r[1], 0.5f, 0.14f);
                b.Make(root.transform, "dug rows", CropMat("ridges"));
                if (_ankhNotes < 24)
                    Logger.LogInfo("Sailwind Farming: Old Ankh, " + Plots[i].name + " - dug and waiting for " + Lines[crop].name.ToLower() +
                                   " (" + rows.Count + " rows " + pitch.ToString("F2") + " m apart; " + baredSpots + " spot(s) of bushes cut back).");
                return;
            }
            // Seed depends only on field and crop, so the same field redraws identically. E.g.
            // field 2 with crop 1 gives 6700 + 74 + 7 = 6781.
            int plants = CropRows(root.transform, null, crop, frg, new System.Random(6700 + i * 37 + crop * 7), out int nRows, rows);
            if (_ankhNotes < 24)
                Logger.LogInfo("Sailwind Farming: Old Ankh, " + Plots[i].name + " - " + Lines[crop].name.ToLower() + " (" + plants + " plants in " +
                    nRows + " rows " + pitch.ToString("F2") + " m apart, " + rowLen.ToString("F0") + " m of row; " + baredSpots + " spot(s) of bushes cut back).");
        }
        /// <summary>
        /// Adds a child carrying the mirrored half of the frame mesh at the far side of a wall of
        /// the given depth.
        /// </summary>
        private static void AkBackFrame(Transform g, Mesh frame, Material mat, float depth)
        {
            if (g == null || frame == null) return;
            GameObject go = new GameObject("frame (far side)");
            go.transform.SetParent(g, false);
            go.AddComponent<MeshFilter>().sharedMesh = AkFrameHalf(frame, depth, true);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        /// <summary>
        /// Clips every triangle to the side z &lt;= depth/2. With far set, it mirrors that half
        /// across the mid-plane, so the far half is a copy of the near half.
        /// </summary>
        private static Mesh AkFrameHalf(Mesh frame, float depth, bool far)
        {
            float m = depth * 0.5f;
            Vector3[] v = frame.vertices, nm = frame.normals;
            Vector2[] uv = frame.uv;
            int[] tris = frame.triangles;
            bool hasN = nm != null && nm.Length == v.Length, hasUv = uv != null && uv.Length == v.Length;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tri = new List<int>();
            List<Vector3> polyV = new List<Vector3>(4), polyN = new List<Vector3>(4);
            var polyU = new List<Vector2>(4);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                polyV.Clear(); polyN.Clear(); polyU.Clear();
                // Walks the three edges, keeping vertices on the near side and adding a point
                // wherever an edge crosses the plane; this yields 0, 3 or 4 points.
                for (int k = 0; k < 3; k++)
                {
                    int q = tris[i + k], r = tris[i + (k + 1) % 3];
                    bool qn = v[q].z <= m, rn = v[r].z <= m;
                    if (qn)
                    {
                        polyV.Add(v[q]); polyN.Add(hasN ? nm[q] : Vector3.back);
                        polyU.Add(hasUv ? uv[q] : Vector2.zero);
                    }
                    if (qn != rn)
                    {
                        // The denominator is non-zero because exactly one endpoint lies past m.
                        // E.g. m 0.1, z from 0.04 to 0.16 gives t = 0.5.
                        float t = (m - v[q].z) / (v[r].z - v[q].z);
                        polyV.Add(Vector3.Lerp(v[q], v[r], t));
                        polyN.Add(hasN ? Vector3.Lerp(nm[q], nm[r], t).normalized : Vector3.back);
                        polyU.Add(hasUv ? Vector2.Lerp(uv[q], uv[r], t) : Vector2.zero);
                    }
                }
                // Fewer than three points means the triangle lies wholly beyond the mid-plane.
                if (polyV.Count < 3) continue;
                int b = verts.Count;
                for (int k = 0; k < polyV.Count; k++)
                {
                    Vector3 p = polyV[k], n = polyN[k];
                    // Mirroring maps z to depth - z, so with depth 0.2 a vertex at 0.04 moves to
                    // 0.16; the normal's z flips to match.
                    if (far) { p.z = depth - p.z; n.z = -n.z; }
                    verts.Add(p); norms.Add(n); uvs.Add(polyU[k]);
                }
                for (int k = 1; k + 1 < polyV.Count; k++)
                {
                    // Reversed winding keeps faces pointing outward after the mirror, which alone
                    // would turn them inside out.
                    if (far) { tri.Add(b); tri.Add(b + k + 1); tri.Add(b + k); }
                    else { tri.Add(b); tri.Add(b + k); tri.Add(b + k + 1); }
                }
            }
            Mesh mm = new Mesh { name = frame.name + (far ? " (far half)" : " (near half)") };
            mm.SetVertices(verts);
            mm.SetNormals(norms);
            mm.SetUVs(0, uvs);
            mm.SetTriangles(tri, 0);
            mm.RecalculateBounds();
            mm.RecalculateTangents();
            return mm;
        }
        /// <summary>
        /// Groups triangles that share a vertex position into pieces and returns the convex xy
        /// outline of each piece.
        /// </summary>
        private static List<Vector2[]> AkStoneOutlines(List<int> tris, Func<int, Vector3> pos)
        {
            int n = tris.Count / 3;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            Func<int, int> find = null;
            // Union-find lookup with path halving: each step points a node at its grandparent.
            find = a => { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; };
            var at = new Dictionary<string, int>();
            for (int t = 0; t < n; t++)
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = pos(tris[t * 3 + k]);
                    // Positions are rounded to millimetres, so vertices that are duplicated per
                    // face still join their triangles.
                    string key = Mathf.RoundToInt(p.x * 1000f) + "," + Mathf.RoundToInt(p.y * 1000f) + "," + Mathf.RoundToInt(p.z * 1000f);
                    int o;
                    if (at.TryGetValue(key, out o))
                    {
                        int ra = find(t), rb = find(o);
                        if (ra != rb) parent[ra] = rb;
                    }
                    else at[key] = t;
                }
            var pts = new Dictionary<int, List<Vector2>>();
            for (int t = 0; t < n; t++)
            {
                int r = find(t);
                List<Vector2> p;
                if (!pts.TryGetValue(r, out p)) { p = new List<Vector2>(); pts[r] = p; }
                // Each piece's points are projected onto xy; z is dropped.
                for (int k = 0; k < 3; k++) { Vector3 v = pos(tris[t * 3 + k]); p.Add(new Vector2(v.x, v.y)); }
            }
            var outlines = new List<Vector2[]>();
            foreach (List<Vector2> p in pts.Values)
            {
                Vector2[] hull = AkHull(p);
                if (hull.Length >= 3) outlines.Add(hull);
            }
            return outlines;
        }
        /// <summary>
        /// Monotone chain hull: returns the hull counter-clockwise with collinear points dropped;
        /// fewer than three distinct points come back unchanged.
        /// </summary>
        private static Vector2[] AkHull(List<Vector2> pts)
        {
            var p = new List<Vector2>(pts);
            p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            var uniq = new List<Vector2>();
            // After sorting, near-equal neighbours are merged so duplicates cannot stall the turn
            // tests.
            foreach (Vector2 v in p) if (uniq.Count == 0 || (v - uniq[uniq.Count - 1]).sqrMagnitude > 1e-10f) uniq.Add(v);
            if (uniq.Count < 3) return uniq.ToArray();
            Func<Vector2, Vector2, Vector2, float> cross = (o, a, b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
            var hull = new List<Vector2>();
            // Lower chain, left to right; a non-left turn pops the last point.
            foreach (Vector2 v in uniq)
            {
                while (hull.Count >= 2 && cross(hull[hull.Count - 2], hull[hull.Count - 1], v) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(v);
            }
            // The upper chain may not pop into the lower chain's points.
            int low = hull.Count + 1;
            for (int i = uniq.Count - 2; i >= 0; i--)
            {
                Vector2 v = uniq[i];
                while (hull.Count >= low && cross(hull[hull.Count - 2], hull[hull.Count - 1], v) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(v);
            }
            // The last point repeats the first, so it is removed.
            hull.RemoveAt(hull.Count - 1);
            return hull.ToArray();
        }
        /// <summary>
        /// Distance along d, in units of d's length, at which the ray from o enters a convex
        /// polygon; NaN if it misses or o is already inside.
        /// </summary>
        private static float AkRayIn(Vector2 o, Vector2 d, Vector2[] poly)
        {
            float tIn = -1e9f, tOut = 1e9f;
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 a = poly[i];
                Vector2 e = poly[(i + 1) % poly.Length] - a;
                // For the counter-clockwise outlines AkHull returns, this perpendicular points out
                // of the polygon, so den < 0 means the ray is entering across that edge.
                Vector2 nIn = new Vector2(e.y, -e.x).normalized;
                float den = Vector2.Dot(d, nIn), num = Vector2.Dot(a - o, nIn);
                // A ray parallel to an edge while outside its half-plane can never enter.
                if (Mathf.Abs(den) < 1e-9f) { if (num < 0f) return float.NaN; continue; }
                float t = num / den;
                if (den < 0f) tIn = Mathf.Max(tIn, t);
                else tOut = Mathf.Min(tOut, t);
            }
            return tIn <= tOut && tIn >= 0f ? tIn : float.NaN;
        }
        /// <summary>
        /// Zero inside a counter-clockwise convex polygon, otherwise the distance to its nearest
        /// edge.
        /// </summary>
        private static float AkOutside(Vector2 p, Vector2[] poly)
        {
            bool inside = true;
            float d = float.MaxValue;
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 a = poly[i];
                Vector2 e = poly[(i + 1) % poly.Length] - a;
                // A point to the right of any edge is outside.
                if (e.x * (p.y - a.y) - e.y * (p.x - a.x) < 0f) inside = false;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, e) / Mathf.Max(1e-12f, e.sqrMagnitude));
                d = Mathf.Min(d, (p - (a + e * t)).magnitude);
            }
            return inside ? 0f : d;
        }
        /// <summary>
        /// Covered means inside a stone, or in a joint between two stones whose combined distance
        /// is at most 2 cm. E.g. 0.008 + 0.01 = 0.018 counts; with a single stone only inside
        /// counts.
        /// </summary>
        private static bool AkCovered(Vector2 p, List<Vector2[]> stones)
        {
            float d1 = float.MaxValue, d2 = float.MaxValue;
            foreach (Vector2[] poly in stones)
            {
                float d = AkOutside(p, poly);
                if (d <= 0f) return true;
                if (d < d1) { d2 = d1; d1 = d; }
                else if (d < d2) d2 = d;
            }
            return d1 + d2 <= 0.02f;
        }
        /// <summary>
        /// Samples the opening's outline (two jambs of height spring and a half-circle of radius w)
        /// about every 2 cm, and measures inner edge and thickness of the stone band at each
        /// sample.
        /// </summary>
        private static AkSurround AkMeasureSurround(List<Vector2[]> stones, float w, float spring, float hw, float hSpring, float hRise)
        {
            // Accepts points within the arch bounded by half-width hw and springing hSpring plus
            // rise hRise, keeping 3 mm clear of it.
            Func<Vector2, bool> segOk = q =>
                Mathf.Abs(q.x) <= hw - 0.003f && q.y <= hSpring + hRise * Mathf.Sqrt(Mathf.Max(0f,
                    1f - (q.x / hw) * (q.x / hw))) - 0.003f;
            var s = new AkSurround { stones = stones.Count };
            var ins = new List<Vector2>();
            var outs = new List<Vector2>();
            // Left jamb at x = -w; each normal points toward the middle of the opening.
            for (float t = 0f; t < spring; t += 0.02f) { ins.Add(new Vector2(-w, t)); outs.Add(Vector2.right); }
            // Arc step count keeps samples about 2 cm apart, e.g. w 0.5 gives round(78.5) = 78
            // steps.
            int steps = Mathf.Max(8, Mathf.RoundToInt(Mathf.PI * w / 0.02f));
            for (int i = 0; i <= steps; i++)
            {
                float th = Mathf.PI - Mathf.PI * i / steps;
                ins.Add(new Vector2(w * Mathf.Cos(th), spring + w * Mathf.Sin(th)));
                outs.Add(new Vector2(-Mathf.Cos(th), -Mathf.Sin(th)));
            }
            for (float t = spring; t > -0.0001f; t -= 0.02f) { ins.Add(new Vector2(w, t)); outs.Add(Vector2.left); }
            var dir = new List<Vector2>();
            var gap = new List<float>();
            for (int i = 0; i < ins.Count; i++)
            {
                Vector2 scan = ins[i], dOut = outs[i];
                Vector2 dScan = new Vector2(-dOut.y, dOut.x);
                // The ray starts 25 cm inside the opening and looks outward; five parallel rays 1
                // cm apart keep it from slipping through a joint.
                Vector2 o = scan + dOut * 0.25f;
                Vector2 d = -dOut;
                float tS = float.MaxValue;
                foreach (float off in new[] { -0.02f, -0.01f, 0f, 0.01f, 0.02f })
                    foreach (Vector2[] poly in stones)
                    {
                        float t = AkRayIn(o + dScan * off, d, poly);
                        if (!float.IsNaN(t) && t < 0.6f && t < tS) tS = t;
                    }
                // Stops 3 mm short of the nearest stone within 35 cm of the outline; otherwise the
                // nominal outline point is kept.
                Vector2 p = tS < 0.6f ? o + d * (tS - 0.003f) : scan;
                // Nudged toward the opening, up to 6 cm, until it fits the arch.
                for (int k = 0; k < 60 && !segOk(p); k++) p += dOut * 0.001f;
                float g = 0.002f;
                // First skips any gap before stone (up to 12 cm), then walks through stone to
                // where coverage ends (up to 40 cm).
                for (; g < 0.12f && !AkCovered(p + d * g, stones); g += 0.002f) ;
                for (; g < 0.4f && AkCovered(p + d * g, stones); g += 0.002f) ;
                s.inner.Add(p); s.normal.Add(dOut); dir.Add(d); gap.Add(Mathf.Max(0.004f, g - 0.005f));
                s.movedMax = Mathf.Max(s.movedMax, (p - scan).magnitude);
            }
            // Where the straight line between neighbouring outer points crosses uncovered ground,
            // both gaps shrink by 2 mm, down to 4 mm, for up to 60 rounds.
            for (int iter = 0; iter < 60; iter++)
            {
                var lower = new List<int>();
                for (int i = 0; i + 1 < gap.Count; i++)
                {
                    Vector2 a = s.inner[i] + dir[i] * gap[i];
                    Vector2 b = s.inner[i + 1] + dir[i + 1] * gap[i + 1];
                    foreach (float t in new[] { 0.2f, 0.4f, 0.5f, 0.6f, 0.8f })
                        if (!AkCovered(Vector2.Lerp(a, b, t), stones)) { lower.Add(i); break; }
                }
                if (lower.Count == 0) break;
                foreach (int i in lower) { gap[i] = Mathf.Max(0.004f, gap[i] - 0.002f); gap[i + 1] = Mathf.Max(0.004f, gap[i + 1] - 0.002f); }
            }
            for (int i = 0; i < gap.Count; i++)
            {
                s.outer.Add(s.inner[i] + dir[i] * gap[i]);
                s.bandMin = Mathf.Min(s.bandMin, gap[i]);
                s.bandMax = Mathf.Max(s.bandMax, gap[i]);
            }
            return s;
        }
    }
}
