/*
 * Builds house geometry and the ground around it. WallWithOpenings reads a wall's existing
 * triangles to find its length, eave and peak heights and its texture mapping. It then cuts that
 * wall into horizontal bands around the openings and adds outer, inner, reveal and glass faces to
 * the given builders, with one box collider per solid piece. ShapeUnderHouse blends the terrain
 * heightmap toward fixed levels under the house and under the two door aprons. HouseInside fills
 * several builders with floors, stairs, rails and a pantry and makes each builder once at the end.
 * The constants HWall, HF2, StairW and StairRun are read both by the wall code and by the interior
 * code.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
namespace CalvoTix
{
    public partial class CalvoTixPlugin : BepInEx.BaseUnityPlugin
    {
        // a casing against a glazed opening's reveal: jambs each side and a lintel
        // laid where the wall ends
        private static void WindowCasing(Mb m, bool alongX, float face, float inSign, Rect r)
        {
            // Depths are measured from the wall face along inSign. The casing starts 1 mm behind
            // the face and stands 25 mm proud of it, so it cannot sink into the wall surface.
            float lo = face - inSign * 0.001f;
            float hi = face + inSign * 0.025f;
            // P maps (along-wall position, height, depth) to local space. The depth goes on z when
            // the wall runs along x, and on x otherwise.
            Func<float, float, float, Vector3> P = (s, y, f) => alongX ? new Vector3(s, y, f) : new Vector3(f, y, s);
            // Each jamb is 0.07 wide just outside the opening's side, leaving a 1 mm gap. It
            // starts 4 mm above the opening's bottom and stops 1 mm short of its top.
            m.Timber(P(r.xMin - 0.07f, r.yMin + 0.004f, lo), P(r.xMin - 0.001f, r.yMax - 0.001f, hi));
            m.Timber(P(r.xMax + 0.001f, r.yMin + 0.004f, lo), P(r.xMax + 0.07f, r.yMax - 0.001f, hi));
            // The lintel reaches 0.01 past each jamb, stands 0.07 tall above the opening, and
            // projects 4 mm further than the jambs (0.029 instead of 0.025).
            m.Timber(P(r.xMin - 0.07f - 0.01f, r.yMax, lo), P(r.xMax + 0.07f + 0.01f, r.yMax + 0.07f, face + inSign * 0.029f));
        }

        /// <summary>
        /// Swapping corners b and c reverses the winding, so the triangle faces the other way. The
        /// normals and UVs are swapped the same way so each stays with its corner, and every normal
        /// is negated to match.
        /// </summary>
        private static HTri Flip(HTri t) => new HTri
        {
            a = t.a, b = t.c, c = t.b, na = -t.na, nb = -t.nc, nc = -t.nb,
            ua = t.ua, ub = t.uc, uc = t.ub, n = -t.n, area = t.area, part = t.part
        };
        // pieces of solid geometry: triangles sharing a corner (welded by position)
        // end up in one piece
        private static int Parts(List<HTri> tris)
        {
            // Union-find over welded corners. idx maps a rounded corner position to a node, and
            // parent holds each node's parent.
            var idx = new Dictionary<Vector3Int, int>();
            var parent = new List<int>();
            var ring = new int[tris.Count * 3];
            Func<int, int> find = null;
            // Path halving: each step points a node at its grandparent, which keeps later lookups
            // short.
            find = i => { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; };
            for (int i = 0; i < tris.Count; i++)
            {
                // Triangles marked -2 are left out of the grouping and keep their -2 label.
                if (tris[i].part == -2) continue;
                var pts = new[] { tris[i].a, tris[i].b, tris[i].c };
                for (int k = 0; k < 3; k++)
                {
                    // Corners are welded by rounding each coordinate times 1000 to an
                    // integer, so corners that round to the same cell join even when they differ
                    // slightly.
                    var key = new Vector3Int(Mathf.RoundToInt(pts[k].x * 1000f),
                                             Mathf.RoundToInt(pts[k].y * 1000f), Mathf.RoundToInt(pts[k].z * 1000f));
                    // Two corners that round to the same cell share one node. For example, x =
                    // 1.0004 and x = 0.9996 both round to 1000.
                    if (!idx.TryGetValue(key, out int v)) { v = parent.Count; parent.Add(v); idx[key] = v; }
                    ring[i * 3 + k] = v;
                }
                int ra = find(ring[i * 3]); int rb = find(ring[i * 3 + 1]); int rc = find(ring[i * 3 + 2]);
                // Joins all three corners of the triangle into ra's set. find(rc) is called after
                // rb has been relinked, so it still returns the right root if rc and rb shared
                // one.
                parent[rb] = ra; parent[find(rc)] = ra;
            }
            // map numbers the roots 0, 1, 2 … in the order their first triangle appears, so piece
            // numbers are dense.
            var map = new Dictionary<int, int>();
            for (int i = 0; i < tris.Count; i++)
            {
                if (tris[i].part == -2) continue;
                int r = find(ring[i * 3]);
                if (!map.TryGetValue(r, out int p)) { p = map.Count; map[r] = p; }
                // HTri must be a reference type for this assignment to compile, so the caller's
                // triangles are relabelled in place.
                tris[i].part = p;
            }
            // Returns the number of pieces. Two triangles that share even one welded corner count
            // as one piece.
            return map.Count;
        }

        private static GameObject MeshOf(Transform parent, string name, List<HTri> tris, Material mat)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var idx = new List<int>();
            foreach (var t in tris)
            {
                // Every triangle gets three fresh vertices, and none are shared. This keeps
                // per-corner normals and UVs exact, at the cost of three vertices per triangle.
                int b = verts.Count;
                verts.Add(t.a); verts.Add(t.b); verts.Add(t.c);
                norms.Add(t.na); norms.Add(t.nb); norms.Add(t.nc);
                uvs.Add(t.ua); uvs.Add(t.ub); uvs.Add(t.uc);
                idx.Add(b); idx.Add(b + 1); idx.Add(b + 2);
            }
            var m = new Mesh { name = name };
            // The default 16-bit index buffer tops out at 65535. Past 65000 vertices the mesh
            // switches to 32-bit indices.
            if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts); m.SetNormals(norms); m.SetUVs(0, uvs); m.SetTriangles(idx, 0);
            m.RecalculateBounds();
            // SetParent with false keeps the new object at the parent's local origin.
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        private static void MakeMesh(Transform parent, string name, Mb mb, Material mat)
        {
            mb.Make(parent, name, mat);
        }
        // returns how many wall pieces it built, each with its own box collider
        private int WallWithOpenings(Transform h, int k, float wx, float wz, List<HTri> mine, List<Rect> holes,
            Mb outM, Mb inM, Mb glassM, List<Win> wins, Func<float, float> ceil = null, Func<float, float, Vector2>[] uvOut = null)
        {
            // k picks the wall: 0 is the -z wall, 1 the +z wall, 2 the -x wall and 3 the +x wall.
            // Walls 0 and 1 run along x.
            bool alongX = k < 2;
            float plane = k == 0 ? -wz : k == 1 ? wz : k == 2 ? -wx : wx;
            Vector3 outw = k == 0 ? Vector3.back : k == 1 ? Vector3.forward : k == 2 ? Vector3.left : Vector3.right;
            // Q(s, y, d) places a point s along the wall, at height y, and d in from the outer
            // face. For k = 0, plane = -wz and outw.z = -1, so z = -wz + d, which moves inward as
            // d grows.
            Func<float, float, float, Vector3> Q = (s, y, d) => alongX ? new Vector3(s, y, plane - outw.z * d) : new Vector3(plane - outw.x * d, y, s);
            // The largest triangle gives the most stable reading of how the wall's painted texture
            // is laid out.
            HTri big = mine[0]; foreach (var t in mine) if (t.area > big.area) big = t;
            Func<Vector3, float> S = p => alongX ? p.x : p.z;
            Vector2 q0 = new Vector2(S(big.a), big.a.y), q1 = new Vector2(S(big.b), big.b.y), q2 = new Vector2(S(big.c), big.c.y);
            // det is twice the signed area of that triangle projected onto the wall plane. Near
            // zero means the triangle is degenerate or seen edge-on, so no mapping can be solved.
            float det = (q1.x - q0.x) * (q2.y - q0.y) - (q2.x - q0.x) * (q1.y - q0.y);
            if (Mathf.Abs(det) < 1e-6f) throw new Exception("a wall's paint could not be read");
            Func<float, float, Vector2> Face = (s, y) =>
            {
                // u and v are the barycentric weights of (s, y) in the big triangle. With q0 =
                // (0,0), q1 = (1,0) and q2 = (0,1), det = 1, so u = s and v = y, and the UV is ua
                // + (ub-ua)·s + (uc-ua)·y.
                float u = ((s - q0.x) * (q2.y - q0.y) - (q2.x - q0.x) * (y - q0.y)) / det;
                float v = ((q1.x - q0.x) * (y - q0.y) - (s - q0.x) * (q1.y - q0.y)) / det;
                return big.ua + (big.ub - big.ua) * u + (big.uc - big.ua) * v;
            };
            // Hands this wall's mapping back to the caller at slot k, so uvOut needs at least k+1
            // entries.
            if (uvOut != null) uvOut[k] = Face;
            // yLo and yHi start at 0, so yLo is never above 0 and yHi never below it.
            float lo = float.MaxValue, hi = float.MinValue, topOuter = 0, yHi = 0, yLo = 0;
            foreach (var t in mine) foreach (var p in new[] { t.a, t.b, t.c })
            {
                lo = Mathf.Min(lo, S(p)); hi = Mathf.Max(hi, S(p)); yHi = Mathf.Max(yHi, p.y); yLo = Mathf.Min(yLo, p.y);
            }
            // the wall's height at its two ends: the eaves
            foreach (var t in mine) foreach (var p in new[] { t.a, t.b, t.c })
            {
                float s = S(p);
                // topOuter is the highest corner lying within 0.05 of either wall end, which is
                // the eave height even on a gabled wall.
                if (Mathf.Abs(s - lo) < 0.05f || Mathf.Abs(s - hi) < 0.05f) topOuter = Mathf.Max(topOuter, p.y);
            }
            // The wall counts as gabled only when its peak rises more than 0.3 above the eaves.
            bool gable = yHi > topOuter + 0.3f;
            float seam = HWall;
            int opened = 0;
            var prodBrief = new GameObject("wall " + k + " colliders").transform; prodBrief.SetParent(h, false);
            // Band edges come from the eave, the floor, and every hole's bottom and top, all
            // clamped into that range. Gable tops are handled separately below.
            var ys = new List<float> { yLo, topOuter }; foreach (var hr in holes) { ys.Add(Mathf.Clamp(hr.yMin, yLo, topOuter)); ys.Add(Mathf.Clamp(hr.yMax, yLo, topOuter)); }
            ys.Sort();
            // Inner faces stop 0.2 short of each wall end, which leaves room for the crossing
            // walls' thickness.
            const float jambW = 0.2f;
            for (int r = 0; r + 1 < ys.Count; r++)
            {
                // Bands thinner than 5 mm come from holes whose edges nearly coincide and are
                // skipped.
                float y0 = ys[r], y1 = ys[r + 1]; if (y1 - y0 < 0.005f) continue;
                float ym = (y0 + y1) * 0.5f;
                var gaps = new List<Vector2>();
                // A hole cuts this band only if it spans the band's midpoint, so a hole edge
                // exactly on a band edge does not count.
                foreach (var hr in holes) if (hr.yMin < ym && hr.yMax > ym) gaps.Add(new Vector2(hr.xMin, hr.xMax));
                gaps.Sort((p, q) => p.x.CompareTo(q.x));
                float prev = lo; var segs = new List<Vector2>();
                // prev only moves forward, so overlapping or touching holes merge into one gap.
                // Example: lo = -4, hi = 4, one hole from -1 to 1 gives pieces (-4,-1) and (1,4)
                // in that band.
                foreach (var g in gaps) { if (g.x > prev + 0.005f) segs.Add(new Vector2(prev, g.x)); prev = Mathf.Max(prev, g.y); }
                if (hi > prev + 0.005f) segs.Add(new Vector2(prev, hi));
                foreach (var seg in segs)
                {
                    // A piece lying wholly within jambW of a wall end gets u1 ≤ u0, so it gets an
                    // outer face but no inner face.
                    float u0 = Mathf.Max(seg.x, lo + jambW), u1 = Mathf.Min(seg.y, hi - jambW);
                    outM.FaceUV(Q(seg.x, y0, 0f), Q(seg.x, y1, 0f), Q(seg.y, y1, 0f), Q(seg.y, y0, 0f), outw, Face(seg.x, y0), Face(seg.x, y1), Face(seg.y, y1), Face(seg.y, y0));
                    // The inner face sits at depth seam, facing inward, with its texture axes
                    // along the wall and up.
                    if (u1 > u0) inM.Face(Q(u0, y0, seam), Q(u0, y1, seam), Q(u1, y1, seam), Q(u1, y0, seam), -outw, alongX ? Vector3.right : Vector3.forward, Vector3.up);
                    var prod = new GameObject("wall piece"); prod.transform.SetParent(prodBrief, false);
                    // The collider box spans from the outer face to the inner face and is centred
                    // between them.
                    Vector3 a = Q(seg.x, y0, 0f), c = Q(seg.y, y1, seam);
                    prod.transform.localPosition = (a + c) * 0.5f;
                    // Abs keeps the size positive whichever way Q's depth runs for this wall.
                    Vector3 sz = c - a; prod.AddComponent<BoxCollider>().size = new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z));
                    opened++;
                }
            }
            if (gable)
            {
                // The gable peak is taken at the middle of the wall.
                float mid = (lo + hi) * 0.5f;
                outM.TriUV(Q(lo, topOuter, 0f), Q(mid, yHi, 0f), Q(hi, topOuter, 0f), outw, Face(lo, topOuter), Face(mid, yHi), Face(hi, topOuter));
                // With a ceiling function, the inner gable follows the ceiling 0.03 above it at
                // the two inset ends and the middle. Without one, it is a triangle stopping 0.15
                // below the peak.
                if (ceil != null) inM.Poly(new[] { Q(lo + seam, topOuter, seam), Q(lo + seam, ceil(lo + seam) + 0.03f, seam), Q(mid, ceil(mid) + 0.03f, seam), Q(hi - seam, ceil(hi - seam) + 0.03f, seam), Q(hi - seam, topOuter, seam) },
                    -outw, alongX ? Vector3.right : Vector3.forward, Vector3.up);
                else inM.Poly(new[] { Q(lo + seam, topOuter, seam), Q(mid, yHi - 0.15f, seam), Q(hi - seam, topOuter, seam) }, -outw, alongX ? Vector3.right : Vector3.forward, Vector3.up);
            }
            else
            {
                // Without a gable, the inner face runs from the eave up to cap. Cap is the ceiling
                // height at the wall's inset position plus 0.03, but at least 0.02 above the eave,
                // or a flat 0.15 above the eave without a ceiling function.
                float cap = ceil != null ? Mathf.Max(topOuter + 0.02f, ceil(Mathf.Abs(plane) - seam) + 0.03f) : topOuter + 0.15f;
                inM.Face(Q(lo + seam, topOuter, seam), Q(lo + seam, cap, seam), Q(hi - seam, cap, seam), Q(hi - seam, topOuter, seam),
                    -outw, alongX ? Vector3.right : Vector3.forward, Vector3.up);
            }
            // Every hole gets reveal sides and a head, even when its band loop above found nothing
            // to cut.
            foreach (var hr in holes)
            {
                // a glazed doorway's reveal and its sill
                float sTop = Mathf.Max(0f, hr.yMin), sBot = Mathf.Min(topOuter, hr.yMax);
                // sTop is the hole's lower edge clamped to the floor, and sBot its upper edge
                // capped at the eave. The side faces at xMin and xMax face each other across the
                // opening.
                inM.Face(Q(hr.xMin, sTop, 0f), Q(hr.xMin, sBot, 0f), Q(hr.xMin, sBot, seam), Q(hr.xMin, sTop, seam),
                    alongX ? Vector3.right : Vector3.forward, -outw, Vector3.up);
                inM.Face(Q(hr.xMax, sTop, 0f), Q(hr.xMax, sBot, 0f), Q(hr.xMax, sBot, seam), Q(hr.xMax, sTop, seam),
                    -(alongX ? Vector3.right : Vector3.forward), -outw, Vector3.up);
                // The head faces down, covering the wall thickness above the opening.
                inM.Face(Q(hr.xMin, sBot, 0f), Q(hr.xMax, sBot, 0f), Q(hr.xMax, sBot, seam), Q(hr.xMin, sBot, seam),
                    Vector3.down, alongX ? Vector3.right : Vector3.forward, -outw);
                if (sTop > 0.1f)   // a real sill
                    inM.Face(Q(hr.xMin, sTop, 0f), Q(hr.xMax, sTop, 0f), Q(hr.xMax, sTop, seam), Q(hr.xMin, sTop, seam),
                        Vector3.up, alongX ? Vector3.right : Vector3.forward, -outw);
                // Glass only goes in openings that start at least 0.1 up and are no taller than
                // 1.85 m.
                if (sTop >= 0.1f && hr.height <= 1.85f)  // a window: doorways from the floor or taller stay open
                {
                    // the glass faces both ways
                    glassM.Face(Q(hr.xMin, sTop, seam * 0.45f), Q(hr.xMin, sBot, seam * 0.45f), Q(hr.xMax, sBot, seam * 0.45f), Q(hr.xMax, sTop, seam * 0.45f),
                        outw, alongX ? Vector3.right : Vector3.forward, Vector3.up);
                    // Two coincident faces with opposite normals make the pane visible from both
                    // sides.
                    glassM.Face(Q(hr.xMin, sTop, seam * 0.45f), Q(hr.xMin, sBot, seam * 0.45f), Q(hr.xMax, sBot, seam * 0.45f), Q(hr.xMax, sTop, seam * 0.45f),
                        -outw, alongX ? Vector3.right : Vector3.forward, Vector3.up);
                    // The glass collider is 24 mm thick, centred on the pane at 45% of the wall
                    // depth.
                    BoxCol(h, "window glass", Q(hr.xMin, sTop, seam * 0.45f - 0.012f), Q(hr.xMax, sBot, seam * 0.45f + 0.012f));
                }
            }
            // The count covers solid wall pieces only, not glass colliders.
            return opened;
        }

        private static string ShapeUnderHouse(Terrain terr, Transform h, float wx, float wz, Bounds door)
        {
            // Heightmap samples run res-1 cells across the terrain's size, so w and z are the cell
            // width and depth in world units.
            var td = terr.terrainData; int res = td.heightmapResolution; Vector3 size = td.size; Vector3 tp = terr.transform.position;
            float w = size.x / (res - 1), z = size.z / (res - 1);
            // The front apron runs 1 m past each side of the door and 2.4 m out in front of the -z
            // wall.
            float portL = door.min.x - 1.0f, portR = door.max.x + 1.0f, portN = -wz - 2.4f, portS = -wz;
            // The back apron is centred on BackDoorX and sized from the front door's width plus 1
            // m each side. It reaches 2.4 m out behind the +z wall.
            float apL = BackDoorX - door.size.x * 0.5f - 1f, apR = BackDoorX + door.size.x * 0.5f + 1f;
            float apN = wz, apS = wz + 2.4f;
            // maxD is the half-diagonal of the house plus a 4 m margin. It covers both aprons and
            // the 1.5 m blend whatever the house's rotation.
            float maxD = Mathf.Sqrt((wx + 4) * (wx + 4) + (wz + 4) * (wz + 4));
            // The sampled block is clamped to the heightmap, so a house near the terrain edge only
            // shapes the part that exists.
            int i0 = Mathf.Clamp(Mathf.FloorToInt((h.position.x - maxD - tp.x) / w), 0, res - 1), i1 = Mathf.Clamp(Mathf.CeilToInt((h.position.x + maxD - tp.x) / w), 0, res - 1);
            int j0 = Mathf.Clamp(Mathf.FloorToInt((h.position.z - maxD - tp.z) / z), 0, res - 1), j1 = Mathf.Clamp(Mathf.CeilToInt((h.position.z + maxD - tp.z) / z), 0, res - 1);
            // GetHeights returns [row, column] with rows along z, which is why hs is read as hs[j,
            // i].
            float[,] hs = td.GetHeights(i0, j0, i1 - i0 + 1, j1 - j0 + 1);
            int count = 0; float maxCut = 0;
            // Signed box distance: negative inside the rectangle, and outside it the larger of the
            // x and z overhangs. Example: a point 1 m past x1 with z inside gives 1.
            Func<float, float, float, float, float, float, float> Rect = (x, pz, x0, x1, z0, z1) => Mathf.Max(Mathf.Max(x0 - x, x - x1), Mathf.Max(z0 - pz, pz - z1));
            for (int j = 0; j <= j1 - j0; j++)
                for (int i = 0; i <= i1 - i0; i++)
                {
                    // The sample is moved into house space at the house's own height, so rotated
                    // houses are handled and only x and z are used.
                    Vector3 loc = h.InverseTransformPoint(new Vector3(tp.x + (i0 + i) * w, h.position.y, tp.z + (j0 + j) * z));
                    float dHouse = Rect(loc.x, loc.z, -wx - 0.5f, wx + 0.5f, -wz - 0.5f, wz + 0.5f);
                    float dPort = Mathf.Min(Rect(loc.x, loc.z, portL, portR, portN, portS), Rect(loc.x, loc.z, apL, apR, apN, apS));
                    float d = Mathf.Min(dHouse, dPort);
                    // Ground under the aprons settles 0.62 below the house origin, and under the
                    // house 0.3 below it.
                    float settle = dPort < dHouse ? -0.62f : -0.3f;
                    if (d >= 1.5f) continue;
                    // pull is 1 on or inside a rectangle and eases to 0 at 1.5 m out.
                    float pull = d <= 0 ? 1f : 1f - Smooth(0f, 1.5f, d);
                    // Heights are stored as fractions of size.y above the terrain origin, so the
                    // target is converted the same way.
                    float want = (h.position.y + settle - tp.y) / size.y, cur = hs[j, i];
                    float cut = (want - cur) * size.y;
                    // Cuts under 5 mm are not worth a write, and cuts over 2 m are left alone.
                    if (Mathf.Abs(cut) < 0.005f || Mathf.Abs(cut) > 2f) continue;
                    // Inside the house, ground lower than the floor-settle level is not raised.
                    if (dHouse <= 0 && cut > 0 && settle == -0.3f) continue;   // the house's own floor stays under
                    // Blending by pull makes the change fade smoothly toward the blend edge.
                    hs[j, i] = Mathf.Lerp(cur, want, pull);
                    maxCut = Mathf.Max(maxCut, Mathf.Abs(cut) * pull); count++;
                }
            // The heightmap is written back only if at least one sample changed.
            if (count > 0) SetHeightsKeeping(terr, i0, j0, hs, "the ground under a house (" + h.name + ")");
            return "the ground under it and before its doors shaped (" + count + " point(s), up to " + maxCut.ToString("F2") + " m); ";
        }

        // a porch for a doorway: cheeks either side and two ramps down to the ground
        private static void Porch(Transform h, float cx, float halfW, float wallZ, float sign, bool cheeks = true)
        {
            // Cheeks run from 0.07 to 1.51 out from the wall, on the sign side.
            float lo = wallZ + sign * 0.07f, hi = wallZ + sign * 1.51f;
            if (cheeks) foreach (float sgn in new[] { -1f, 1f })
                BoxCol(h, "porch cheek", V(cx + sgn * halfW, -0.7f, lo), V(cx + sgn * (halfW + 0.2f), 1.71f, hi));
            // The lower ramp's foot at -0.62 matches the apron settle level in ShapeUnderHouse. It
            // climbs to -0.34 at 1.03 out.
            Ramp(h, "porch ramp", V(cx, -0.62f, wallZ + sign * 1.55f), V(cx, -0.34f, wallZ + sign * 1.03f), Vector3.right, 2f * halfW, 0.1f);
            // The upper ramp reaches floor level 0.05 past the wall line, back inside the doorway.
            Ramp(h, "porch ramp", V(cx, -0.34f, wallZ + sign * 1.03f), V(cx, 0f, wallZ - sign * 0.05f), Vector3.right, 2f * halfW, 0.1f);
        }

        private string HouseInside(Transform h, float wx, float wz, Material paint,
            Func<Vector3, Vector3, Vector2> paintAt = null, Material plasterM = null, float[] doorways = null)
        {
            // The floor is inset by the wall thickness on every side.
            float x0 = -wx + HWall, x1 = wx - HWall, z0 = -wz + HWall, z1 = wz - HWall;
            Mb floor = new Mb(2.4f, false);
            floor.Face(V(x0, 0.006f, z0), V(x0, 0.006f, z1), V(x1, 0.006f, z1), V(x1, 0.006f, z0),
                Vector3.up, Vector3.right, Vector3.forward);
            // doorways holds x edges as front left, front right, back left, back right. The strips
            // fill the floor through the wall thickness under each door.
            if (doorways != null && doorways.Length >= 4)
            {
                floor.Face(V(doorways[0], 0.006f, -wz + 0.005f), V(doorways[0], 0.006f, z0), V(doorways[1], 0.006f, z0), V(doorways[1], 0.006f, -wz + 0.005f),
                    Vector3.up, Vector3.right, Vector3.forward);    // front doorway
                floor.Face(V(doorways[2], 0.006f, z1), V(doorways[2], 0.006f, wz - 0.005f), V(doorways[3], 0.006f, wz - 0.005f), V(doorways[3], 0.006f, z1),
                    Vector3.up, Vector3.right, Vector3.forward);    // and the back
            }
            // Glossiness is set only if the shader has that property.
            var outerS = Mat(_farmSh, TerracottaTex(512, 4402)); if (outerS.HasProperty("_Glossiness")) outerS.SetFloat("_Glossiness", 0.1f);
            floor.Make(h, "farm house tiles", outerS);
            // A half-metre slab under the whole footprint takes the ground-floor collisions.
            BoxCol(h, "farm house ground floor", V(-wx, -0.5f, -wz), V(wx, 0f, wz));
            // upper floors notch for the stairs
            float s1x0 = x0, s1x1 = x0 + StairW, s1z0 = -2.6f, s1z1 = s1z0 + StairRun;
            // Stair two starts where stair one ends and runs back toward -z, so s2z1 is its far
            // end and lies below s2z0.
            float s2x0 = x1 - StairW, s2x1 = x1, s2z0 = s1z1, s2z1 = s2z0 - StairRun;
            var woodsO = FeyWood("fir_floor.jpg") ?? _farmBoards;
            var trimO = FeyWood("fir_trim.jpg") ?? _farmTimber;
            var joistsO = FeyWood("oak_beam.jpg") ?? _farmTimber;
            // realWoodOn is true only when the floor-board texture was found instead of falling
            // back.
            bool realWoodOn = woodsO != _farmBoards;
            Func<Mb> boards = () => new Mb(3.6f, 0.9f, false);
            Mb secondM = realWoodOn ? new Mb(1.2f, 2.4f, false) : new Mb(1.6f, true);
            Mb secondJ = boards(), secondS = boards();
            // Each upper floor is cut where its stair arrives: the second floor over stair one,
            // the third over stair two.
            Floor(h, secondM, secondJ, HF2, x0, x1, z0, z1, new Rect(s1x0, s1z0, StairW, StairRun), "second floor", true, false, default(Rect));
            Floor(h, secondM, secondJ, 5.9f, x0, x1, z0, z1, new Rect(s2x0, s2z1, StairW, StairRun), "third floor", true, true, default(Rect));
            FeyStairZ(h, secondS, s1x0, s1x1, s1z0, s1z1, 0f, HF2, 16, "stair one");
            FeyStairZ(h, secondS, s2x0, s2x1, s2z0, s2z1, HF2, 5.9f, 16, "stair two");
            // the stair sides under each flight, with a beam along the top
            Mb rail = new Mb(1.6f, false);
            // Each flight has 16 steps, so rt and rt3 are the riser heights of the two flights.
            float rt = HF2 / 16, rt3 = (5.9f - HF2) / 16;
            float e1x = s1x1 + 0.02f, e2x = s2x0 - 0.02f;
            // A triangle under stair one from its foot up to the last riser, with an end wall
            // closing it against the left wall.
            rail.Poly(new[] { V(e1x, 0f, s1z0), V(e1x, HF2 - rt, s1z1), V(e1x, 0f, s1z1) }, Vector3.right, Vector3.forward, Vector3.up);
            rail.Face(V(x0, 0f, s1z1), V(x0, HF2 - rt, s1z1), V(e1x, HF2 - rt, s1z1), V(e1x, 0f, s1z1), Vector3.forward, Vector3.right, Vector3.up);
            Vector3 rp = V(e1x, rt / 2, s1z0), rq = V(e1x, rt / 2 + HF2 - rt, s1z1);
            // The beam stops at 93% of the flight.
            FeyBeam(secondS, rp, Vector3.Lerp(rp, rq, 0.93f), 0.04f, 0.30f);
            rail.Poly(new[] { V(e2x, HF2, s2z0), V(e2x, 5.9f - rt3, s2z1), V(e2x, HF2, s2z1) }, Vector3.left, Vector3.forward, Vector3.up);
            rail.Face(V(e2x, HF2, s2z1), V(e2x, 5.9f - rt3, s2z1), V(x1, 5.9f - rt3, s2z1), V(x1, HF2, s2z1), Vector3.back, Vector3.right, Vector3.up);
            Vector3 rq2 = V(e2x, HF2 + rt3 / 2, s2z0), rp2 = V(e2x, HF2 + rt3 / 2 + 5.9f - HF2 - rt3, s2z1);
            FeyBeam(secondS, rq2, Vector3.Lerp(rq2, rp2, 0.93f), 0.04f, 0.30f);
            // the pantry under stair two: shelves, a board partition and a plank door
            float prL = s2x0 - 0.02f, prN = z0 + 0.01f, prS = s2z1 - 0.01f, prTop = 4.94f;
            // Five pantry shelves, each with a collider, at 0.4 m spacing above the second floor.
            foreach (float sf in new[] { 0.4f, 0.8f, 1.2f, 1.6f, 2.0f })
            {
                secondS.Timber(V(s2x0 + 0.08f, HF2 + sf, prN), V(x1, HF2 + sf + 0.03f, prS));
                BoxCol(h, "pantry shelf", V(s2x0 + 0.08f, HF2 + sf, prN), V(x1, HF2 + sf + 0.03f, prS));
            }
            // The same partition panel is added twice with opposite normals so it shows from both
            // sides.
            rail.Face(V(prL, 4.98f, z0), V(prL, 5.69f, z0), V(prL, 5.69f, s2z1), V(prL, 4.98f, s2z1), Vector3.left, Vector3.forward, Vector3.up);
            rail.Face(V(prL, 4.98f, z0), V(prL, 5.69f, z0), V(prL, 5.69f, s2z1), V(prL, 4.98f, s2z1), Vector3.right, Vector3.forward, Vector3.up);
            secondS.Timber(V(prL - 0.065f, HF2, prN - 0.008f), V(prL + 0.05f, prTop + 0.07f, prN + 0.06f));
            secondS.Timber(V(prL - 0.065f, HF2, prS - 0.06f), V(prL + 0.05f, prTop + 0.07f, prS + 0.008f));
            secondS.Timber(V(prL - 0.063f, prTop, prN + 0.06f), V(prL + 0.048f, prTop + 0.068f, prS - 0.06f));
            FeyPlankDoor(h, "pantry door", V(prL - 0.01f, 2.96f, prN + 0.06f + 0.005f),
                true, prS - prN - 0.12f - 0.01f, 1.975f, -92f, WorldButtonLayer(), joistsO, null, "pantry door");
            // With a paint mapping, the stair sides take the walls' own texture layout.
            if (paintAt != null)
                rail.MapUVTri((p, n, crs) => paintAt(p, n));
            rail.Make(h, "farm house stair sides", paintAt != null ? paint : (plasterM != null ? plasterM : _farmBoards));
            var railM = boards();
            // Flat rails close the two open sides of each stair gap. The sloped ones follow each
            // flight.
            FeyRail(h, railM, V(s1x1, HF2, s1z0), V(s1x1, HF2, s1z1 - 0.05f), false);
            FeyRail(h, railM, V(s1x0, HF2, s1z0), V(s1x1, HF2, s1z0), false);    // the gap's own foot
            FeyRail(h, railM, V(s2x0, 5.9f, s2z1 + 0.05f), V(s2x0, 5.9f, s2z0), false);
            FeyRail(h, railM, V(s2x0, 5.9f, s2z0), V(s2x1, 5.9f, s2z0), false);  // the gap's own foot
            FeyRail(h, railM, V(s1x1, 0f, s1z0), V(s1x1, HF2, s1z1), true);      // along stair one
            FeyRail(h, railM, V(s2x0, HF2, s2z0), V(s2x0, 5.9f, s2z1), true);   // along stair two
            // Each builder is made once, after all its parts have been added.
            secondM.Make(h, "farm house floors", woodsO);
            secondJ.Make(h, "farm house joists", joistsO);
            secondS.Make(h, "farm house stairs", joistsO);
            railM.Make(h, "farm house rails", joistsO);
            // The summary says whether the wood textures were found.
            return "inside: terracotta on the ground floor, fir floors at " + HF2.ToString() + " and " + 5.9f.ToString() + " m on oak joists, stair one up the left wall, stair two up the right wall of the second floor, woods " + (realWoodOn ? "from the DLL" : "NOT read - the old ones") + "; ";
        }
    }
}
