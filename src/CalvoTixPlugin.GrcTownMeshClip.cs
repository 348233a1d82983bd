using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // Gold Rock City's town meshes around the house. Per triangle: only the parts that stand
        // WITHIN a room's box leave; everything else, and triangles no room touches, stays
        // untouched, so faces crossing a room are cut back to the exact line of its sides
        string GrcClipTown(Transform scen, Transform f, List<UnityEngine.Mesh> made)
        {
            var set = GrcRooms(0.004f);                 // the rooms, at their blueprints
            var setS = GrcRooms(-0.012f);                 // the same rooms reaching up
            setS.Add(new Vector3[] { GP(-12.45f, 5f, 4.29f), GP(-3.45f, 9.2f, -2.3f) });
            setS.Add(new Vector3[] { GP(3.25f, 5f, 3.73f), GP(8.8f, 8.65f, -3.1f) });
            // GrcOutside reads [0] as the low corner and [1] as the high corner on every axis, so
            // each reaching-up box is reordered in place.
            foreach (var set2 in setS)
            {
                var lo = Vector3.Min(set2[0], set2[1]); var hi = Vector3.Max(set2[0], set2[1]);
                set2[0] = lo; set2[1] = hi;
            }
            // A world box around all eight corners of every reaching-up box, used to skip
            // renderers before any vertex is read. For c = 5, bits 1 and 4 are set, so the corner
            // is (hi.x, lo.y, hi.z).
            var area = new Bounds(f.TransformPoint(GP(0, 5f, 0)), Vector3.zero);
            foreach (var set2 in setS)
                for (int c = 0; c < 8; c++)
                    area.Encapsulate(f.TransformPoint(new Vector3((c & 1) == 0 ? set2[0].x : set2[1].x,
                                                                   (c & 2) == 0 ? set2[0].y : set2[1].y,
                                                                   (c & 4) == 0 ? set2[0].z : set2[1].z)));
            int cut = 0;
            var names = new List<string>();
            foreach (var mf in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                try
                {
                    var pt = mf.transform.parent;           // only the town's combined buildings
                    if (pt == null || !pt.name.StartsWith("_mesh combiner")) continue;
                    var mm = mf.sharedMesh;
                    if (mm == null || !mm.isReadable) continue;
                    var rd = mf.GetComponent<Renderer>();
                    if (rd == null || !rd.bounds.Intersects(area)) continue;
                    // Maps mesh-local points into the frame's space, where the room boxes are
                    // given.
                    var m = f.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    var mats = rd.sharedMaterials;                     // each submesh's own material
                    var v = mm.vertices;
                    var wv = new Vector3[v.Length];
                    var inRoom = new bool[v.Length];
                    var inRoomS = new bool[v.Length];
                    // A face can cross a room with no corner inside it, so every mesh near the
                    // rooms has its triangles looked at.
                    for (int i = 0; i < v.Length; i++)
                    {
                        wv[i] = m.MultiplyPoint3x4(v[i]);
                        inRoom[i] = GrcIn(set, wv[i]);
                        inRoomS[i] = GrcIn(setS, wv[i]);
                    }
                    // The original vertices stay where they are, so untouched triangles keep their
                    // indices. Every clipped corner is appended as a fresh vertex, and each
                    // attribute list that is present must grow by one with every vertex added.
                    var verts = new List<Vector3>(v);
                    var nrm = mm.normals;
                    bool hasN = nrm != null && nrm.Length == v.Length;
                    var normsOut = hasN ? new List<Vector3>(nrm) : null;
                    var tan = mm.tangents;
                    bool hasT = tan != null && tan.Length == v.Length;
                    var tanOut = hasT ? new List<Vector4>(tan) : null;
                    var col = mm.colors;
                    bool hasC = col != null && col.Length == v.Length;
                    var colOut = hasC ? new List<Color>(col) : null;
                    var uv0 = new List<Vector4>[4];                    // UV1..UV4, where they exist at all
                    for (int c = 0; c < 4; c++)
                    {
                        var l = new List<Vector4>();
                        mm.GetUVs(c, l);
                        if (l.Count == v.Length) uv0[c] = l;
                    }
                    var newTris = new List<List<int>>();
                    int cutTris = 0;
                    for (int s = 0; s < mm.subMeshCount; s++)
                    {
                        var idx = mm.GetTriangles(s);
                        var keep = new List<int>(idx.Length);
                        bool paint = s < mats.Length && mats[s] != null && mats[s].name.StartsWith("buildings_E_paint");
                        // Submeshes with paint materials are cut by setS, the reaching-up rooms
                        // plus the two extra boxes. All other submeshes are cut by the rooms at
                        // their blueprints.
                        var gate = paint ? inRoomS : inRoom;          // a paint face answers to the reaching-up clips
                        var rooms = paint ? setS : set;
                        for (int i = 0; i + 2 < idx.Length; i += 3)
                        {
                            int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                            // Only triangles with a corner inside a room, or whose extent overlaps a
                            // room's box, are clipped. Any other triangle is kept whole.
                            if (!gate[a] && !gate[b] && !gate[c] && !GrcMeets(rooms, wv[a], wv[b], wv[c])) { keep.Add(a); keep.Add(b); keep.Add(c); continue; }
                            cutTris++;
                            // the part of the triangle outside every room, each corner with its weights in the triangle
                            var poly = new List<List<KeyValuePair<Vector3, Vector3>>>
                            {
                                new List<KeyValuePair<Vector3, Vector3>>
                                {
                                    new KeyValuePair<Vector3, Vector3>(wv[a], new Vector3(1, 0, 0)),
                                    new KeyValuePair<Vector3, Vector3>(wv[b], new Vector3(0, 1, 0)),
                                    new KeyValuePair<Vector3, Vector3>(wv[c], new Vector3(0, 0, 1))
                                }
                            };
                            foreach (var rm in rooms)
                            {
                                var next = new List<List<KeyValuePair<Vector3, Vector3>>>();
                                foreach (var q in poly) next.AddRange(GrcOutside(q, rm[0], rm[1]));
                                poly = next;
                            }
                            foreach (var q in poly)
                            {
                                for (int fan = 1; fan + 1 < q.Count; fan++)
                                {
                                    var nrmF = Vector3.Cross(q[fan].Key - q[0].Key, q[fan + 1].Key - q[0].Key);
                                    // A squared cross product under 1e-12 means an area under
                                    // about 5e-7.
                                    if (nrmF.sqrMagnitude < 1e-12f) continue;  // a pinhole, not a face
                                    foreach (int corner in new int[] { 0, fan, fan + 1 })
                                    {
                                        var e = q[corner].Value;                    // the smooth shading across it
                                        keep.Add(verts.Count);
                                        // The new vertex is rebuilt from the mesh-local corners v,
                                        // not from the frame-space wv, so it stays in the filter's
                                        // own space. The weights always sum to 1, because GrcClip
                                        // lerps them with the same t as the positions.
                                        verts.Add(v[a] * e.x + v[b] * e.y + v[c] * e.z);
                                        if (hasN) normsOut.Add((nrm[a] * e.x + nrm[b] * e.y + nrm[c] * e.z).normalized);
                                        // The handedness sign w cannot be interpolated, so it is
                                        // taken from corner a alone.
                                        if (hasT) { var tv = (Vector3)tan[a] * e.x + (Vector3)tan[b] * e.y + (Vector3)tan[c] * e.z; var tn = tv.normalized; tanOut.Add(new Vector4(tn.x, tn.y, tn.z, tan[a].w)); }
                                        if (hasC) colOut.Add(col[a] * e.x + col[b] * e.y + col[c] * e.z);
                                        for (int cc = 0; cc < 4; cc++)
                                            if (uv0[cc] != null) uv0[cc].Add(uv0[cc][a] * e.x + uv0[cc][b] * e.y + uv0[cc][c] * e.z);
                                    }
                                }
                            }
                        }
                        newTris.Add(keep);
                    }
                    // If no triangle reached a room, the filter keeps its shared mesh.
                    if (cutTris == 0) continue;
                    // the cut piece as a mesh of its own, replacing the shared one on this filter
                    var rc = UnityEngine.Object.Instantiate(mm);
                    rc.name = (string.IsNullOrEmpty(mm.name) ? pt.name : mm.name) + " (Gold Rock City house rooms kept clear)";
                    // 16-bit indices reach only 65535. The format has to change before
                    // SetTriangles is given the larger indices.
                    rc.indexFormat = verts.Count > 65000
                        ? UnityEngine.Rendering.IndexFormat.UInt32 : mm.indexFormat;
                    rc.SetVertices(verts);
                    if (hasN) rc.SetNormals(normsOut);
                    if (hasT) rc.SetTangents(tanOut);
                    if (hasC) rc.SetColors(colOut);
                    for (int c = 0; c < 4; c++)
                        if (uv0[c] != null) rc.SetUVs(c, uv0[c]);
                    for (int s = 0; s < newTris.Count; s++)
                        rc.SetTriangles(newTris[s], s);
                    rc.RecalculateBounds();
                    mf.sharedMesh = rc;
                    if (made != null) made.Add(rc);
                    // This counts the input triangles that were clipped, not the triangles
                    // produced.
                    cut += cutTris;
                    // Only colliders built on the old mesh are switched, so collision matches what
                    // is drawn.
                    foreach (var collider in mf.GetComponents<MeshCollider>())
                        if (collider.sharedMesh == mm) collider.sharedMesh = rc;
                    {
                        // Only the first material's name is listed.
                        string mn = rd.sharedMaterial != null ? rd.sharedMaterial.name : "?";
                        if (!names.Contains(mn)) names.Add(mn);
                    }
                }
                catch (System.Exception ex)
                {
                    // A failing mesh is logged and skipped, and the loop goes on with the rest.
                    Logger.LogWarning("Sailwind Farming: the Gold Rock City house - a town mesh not cleared from the rooms (" + ex.Message + ")");
                }
            }
            return cut == 0 ? "nothing of the town's in the rooms"
                : cut + " of the town's triangles cut back to the rooms' faces (" + string.Join(", ", names.ToArray()) + ")";
        }

        // the part of a polygon outside the box, as convex pieces, each corner remembered with its
        // position in the original triangle's frame (so the shading interpolates across them);
        // polygons that miss the box pass through untouched
        static List<List<KeyValuePair<Vector3, Vector3>>> GrcOutside(List<KeyValuePair<Vector3, Vector3>> poly, Vector3 lo, Vector3 hi)
        {
            var outs = new List<List<KeyValuePair<Vector3, Vector3>>>();
            float px = float.MaxValue, bx = float.MinValue, py = float.MaxValue, qy = float.MinValue, pz = float.MaxValue, rz = float.MinValue;
            foreach (var k in poly)
            {
                px = Mathf.Min(px, k.Key.x); bx = Mathf.Max(bx, k.Key.x);
                py = Mathf.Min(py, k.Key.y); qy = Mathf.Max(qy, k.Key.y);
                pz = Mathf.Min(pz, k.Key.z); rz = Mathf.Max(rz, k.Key.z);
            }
            // The comparisons include equality, so a polygon that only touches a face of the box
            // counts as a miss.
            if (bx <= lo.x || px >= hi.x || qy <= lo.y || py >= hi.y || rz <= lo.z || pz >= hi.z)
            {
                outs.Add(poly);          // misses the box: untouched
                return outs;
            }
            var rest = poly;
            for (int ax = 0; ax < 3 && rest.Count >= 3; ax++)
            {
                for (int side = 0; side < 2 && rest.Count >= 3; side++)
                {
                    float val = side == 0 ? lo[ax] : hi[ax];
                    bool below = side == 0;      // the outside is the lower half
                    // Each slab beyond one face of the box is split off as its own piece, and the
                    // rest goes on to the next face. What is left after all six faces lies inside
                    // the box and is dropped. Cutting a convex polygon by planes keeps every piece
                    // convex, which the fan in GrcClipTown relies on.
                    var piece = GrcClip(rest, ax, val, below);
                    if (piece.Count >= 3) outs.Add(piece);
                    rest = GrcClip(rest, ax, val, !below);
                }
            }
            return outs;
        }

        // whether the triangle's extent overlaps any of the boxes
        static bool GrcMeets(IEnumerable<Vector3[]> rooms, Vector3 a, Vector3 b, Vector3 c)
        {
            var lo = Vector3.Min(a, Vector3.Min(b, c)); var hi = Vector3.Max(a, Vector3.Max(b, c));
            foreach (var rm in rooms)
            {
                var rl = Vector3.Min(rm[0], rm[1]); var rh = Vector3.Max(rm[0], rm[1]);
                if (hi.x > rl.x && lo.x < rh.x && hi.y > rl.y && lo.y < rh.y && hi.z > rl.z && lo.z < rh.z) return true;
            }
            return false;
        }

        static List<KeyValuePair<Vector3, Vector3>> GrcClip(List<KeyValuePair<Vector3, Vector3>> poly, int axis, float val, bool below)
        {
            var outl = new List<KeyValuePair<Vector3, Vector3>>();
            for (int i = 0; i < poly.Count; i++)
            {
                var A = poly[i]; var B = poly[(i + 1) % poly.Count];
                float da = below ? val - A.Key[axis] : A.Key[axis] - val;
                float db = below ? val - B.Key[axis] : B.Key[axis] - val;
                // A point on the plane (da == 0) goes into both halves, so the split-off piece and
                // the remainder share that edge exactly.
                if (da >= 0.0f) outl.Add(A);
                if ((da >= 0.0f) != (db >= 0.0f))
                {
                    // da and db have opposite signs here, so da - db is never zero. For example,
                    // da = 0.3 and db = -0.1 give t = 0.75, three quarters of the way from A to B.
                    float t = da / (da - db);
                    outl.Add(new KeyValuePair<Vector3, Vector3>(Vector3.Lerp(A.Key, B.Key, t), Vector3.Lerp(A.Value, B.Value, t)));
                }
            }
            return outl;
        }

        // pulls the shell triangles of one part lying wholly inside the box out of the shell and returns them
        static List<HTri> GrcTake(ref List<HTri> shell, Vector3 a, Vector3 b, int part)
        {
            var lo = Vector3.Min(a, b); var hi = Vector3.Max(a, b);
            var taken = new List<HTri>();
            var kept = new List<HTri>(shell.Count);
            Func<Vector3, bool> inBox = p => p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
            foreach (var t in shell)
            {
                // The box is inclusive. Triangles that straddle it, or that belong to another
                // part, stay in the shell.
                if (t.part == part && inBox(t.a) && inBox(t.b) && inBox(t.c))
                    taken.Add(t);
                else kept.Add(t);
            }
            shell = kept;
            return taken;
        }

        // one wall face, filled from its edge points: repeated points are dropped, then the
        // outline is rotated until its first three points are not in a line, and filled from there
        static void GrcFill(Mb m, Vector3[] pts, Vector3 n, Vector3 u, Vector3 v)
        {
            var pl = new List<Vector3>();
            foreach (var q in pts)
            {
                // A squared distance of 1e-8 is a distance of 1e-4.
                if (pl.Count != 0 && (q - pl[pl.Count - 1]).sqrMagnitude <= 1e-8f) continue;   // duplicates a side adds
                pl.Add(q);
            }
            while (pl.Count > 1 && (pl[0] - pl[pl.Count - 1]).sqrMagnitude <= 1e-8f) pl.RemoveAt(pl.Count - 1);
            if (pl.Count < 3) return;
            for (int t = 0; t < pl.Count; t++)
            {
                // If every point lies in a line, the loop ends after one full turn and nothing is
                // drawn.
                if (Vector3.Cross(pl[1] - pl[0], pl[2] - pl[0]).sqrMagnitude > 1e-10f)
                {
                    m.Poly(pl.ToArray(), n, u, v);
                    return;
                }
                pl.Add(pl[0]); pl.RemoveAt(0);          // a point in line, moved to the end
            }
        }

        // a band of even width laid along a path in the plane (S right, Y up), set off to the
        // path's outer side, between the depths z0 and z1 along Z, closed at both ends
        static void GrcBand(Mb m, List<Vector2> path, float off, float w, float z0, float z1, Vector3 O, Vector3 S, Vector3 Y, Vector3 Z)
        {
            int n = path.Count;
            if (n < 2) return;
            var side = new Vector2[n - 1];
            var dir = new Vector2[n - 1];
            for (int i = 0; i + 1 < n; i++)
            {
                var d = (path[i + 1] - path[i]).normalized;
                dir[i] = d;
                side[i] = new Vector2(-d.y, d.x);
            }
            var mid = Vector2.zero;
            foreach (var p in path) mid += p;
            mid /= n;
            // outward: away from the path's middle
            float sgn = Vector2.Dot(side[0], path[0] - mid) + Vector2.Dot(side[n - 2], path[n - 1] - mid) >= 0f ? 1f : -1f;
            var miter = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                // End points use their single segment's normal, so the band's ends come out square
                // to the path.
                var prev = i > 0 ? side[i - 1] : side[0];
                var next = i < n - 1 ? side[i] : side[n - 2];
                var mv = prev + next;
                // On a full reversal the two normals cancel, so the next segment's normal stands
                // in.
                if (mv.sqrMagnitude < 1e-8f) mv = next;
                mv.Normalize();
                // Dividing by the dot keeps the width even around a turn. At a right angle the dot
                // is 0.707, so the corner moves out 1.41 times the offset. The 0.35 floor caps a
                // sharp turn at about 2.86 times.
                float k = Mathf.Max(0.35f, Vector2.Dot(mv, next));
                miter[i] = mv * (sgn / k);
            }
            Func<Vector2, float, Vector3> at = (q, z) => O + S * q.x + Y * q.y + Z * z;
            var inner = new Vector2[n];
            var outer = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                inner[i] = path[i] + miter[i] * off;
                outer[i] = path[i] + miter[i] * (off + w);
            }
            for (int i = 0; i + 1 < n; i++)
            {
                var t = (S * dir[i].x + Y * dir[i].y).normalized;
                var o = (S * side[i].x + Y * side[i].y).normalized * sgn;
                m.Face(at(inner[i], z1), at(inner[i + 1], z1), at(outer[i + 1], z1), at(outer[i], z1), Z, t, Vector3.Cross(Z, t));
                m.Face(at(inner[i], z0), at(inner[i + 1], z0), at(outer[i + 1], z0), at(outer[i], z0), -Z, t, Vector3.Cross(Z, t));
                m.Face(at(inner[i], z0), at(inner[i + 1], z0), at(inner[i + 1], z1), at(inner[i], z1), -o, t, Z);
                m.Face(at(outer[i], z0), at(outer[i + 1], z0), at(outer[i + 1], z1), at(outer[i], z1), o, t, Z);
            }
            var t0 = (S * dir[0].x + Y * dir[0].y).normalized;
            var t1 = (S * dir[n - 2].x + Y * dir[n - 2].y).normalized;
            m.Face(at(inner[0], z0), at(outer[0], z0), at(outer[0], z1), at(inner[0], z1), -t0, Z, Vector3.Cross(-t0, Z));
            m.Face(at(inner[n - 1], z0), at(outer[n - 1], z0), at(outer[n - 1], z1), at(inner[n - 1], z1), t1, Z, Vector3.Cross(t1, Z));
        }

        // the opening's outline as an open path from foot to foot: up the left side, over the arch
        // (or straight across), down the right side; a ring outline is walked backwards with its
        // ends set on the foot
        static List<Vector2> GrcPath(GrcHole h, float foot)
        {
            if (h.ring != null)
            {
                var rp = new List<Vector2>();
                for (int i = h.ring.Length - 1; i >= 0; i--)
                {
                    var q = h.ring[i];
                    // Both ends of the ring are set down to the foot.
                    rp.Add(new Vector2(h.c + q.x, i == 0 || i == h.ring.Length - 1 ? foot : q.y));
                }
                for (int i = rp.Count - 1; i > 0; i--)
                    if ((rp[i] - rp[i - 1]).sqrMagnitude < 1e-8f) rp.RemoveAt(i);
                return rp;
            }
            var p = new List<Vector2> { new Vector2(h.c - h.hw, foot), new Vector2(h.c - h.hw, h.y1) };
            if (h.arch != null)
            {
                for (int i = 0; i < h.arch.Length; i++)
                    p.Add(new Vector2(h.c - h.arch[i].x, h.arch[i].y));
                for (int i = h.arch.Length - 1; i >= 0; i--)
                    if (h.arch[i].x > 0.0001f) p.Add(new Vector2(h.c + h.arch[i].x, h.arch[i].y));
            }
            p.Add(new Vector2(h.c + h.hw, h.y1));
            p.Add(new Vector2(h.c + h.hw, foot));
            // A zero-length segment would give GrcBand a zero direction and normal, so repeated
            // points are removed. Walking backwards keeps the remaining indices valid.
            for (int i = p.Count - 1; i > 0; i--)
                if ((p[i] - p[i - 1]).sqrMagnitude < 1e-8f) p.RemoveAt(i);
            return p;
        }

        // the street door's frame: the casing band around the opening on the wall's face, the
        // leaf's stop band behind it, and the sill timber under the leaf
        static void GrcStreetFrame(Mb m, GrcHole clear, float face, float leafFar, float sill)
        {
            // O sits on the wall face and Z points along +Z, so every depth passed below is
            // measured from the face.
            var O = new Vector3(0, 0, -face); var Sv = Vector3.right; var Yv = Vector3.up; var Zv = new Vector3(0, 0, 1);
            GrcBand(m, GrcPath(clear, 3.031f), 0.010f, 0.065f, 0.002f, 0.022f, O, Sv, Yv, Zv);
            float lz = -(leafFar - face) - 0.023f;          // the leaf's closed plane, behind the reveal
            float hinge = -(leafFar - face) - LeafHingeIn;  // and with its hinge end lowered - see that constant
            // With an offset of -0.015 and a width of 0.025, the stop band runs from 0.015 inside
            // the opening to 0.010 outside it, overlapping the opening's edge.
            GrcBand(m, GrcPath(clear, sill + 0.002f), -0.015f, 0.025f, lz, hinge, O, Sv, Yv, Zv);
            // The sill stops 0.010 short of each side and spans the same depths as the stop band,
            // lz to hinge.
            m.Timber(new Vector3(clear.c - clear.hw + 0.010f, sill, -face + lz), new Vector3(clear.c + clear.hw - 0.010f, sill + 0.022f, -face + hinge));
        }

        // the knocker hangs on the leaf: the given triangles, moved from the frame's space into the
        // leaf's (pushed out along the wall by outN) and rendered there with the given material.
        // Returns the number of triangles placed, 0 if nothing was.
        static int GrcKnocker(Transform f, Transform leaf, List<HTri> tris, float outN, Material paint)
        {
            if (leaf == null || tris == null || tris.Count == 0 || paint == null) return 0;
            var vs = new List<Vector3>(); var ns = new List<Vector3>(); var us = new List<Vector2>(); var ix = new List<int>();
            var shift = new Vector3(0f, 0f, -outN);
            // Points go from frame space to world to the leaf's local space, so the parented mesh
            // swings with the leaf. The shift is applied along -Z in frame space first.
            Func<Vector3, Vector3> mp = p => leaf.InverseTransformPoint(f.TransformPoint(p + shift));
            // Normalized again because the leaf's scale can stretch directions.
            Func<Vector3, Vector3> md = d => leaf.InverseTransformDirection(f.TransformDirection(d)).normalized;
            foreach (var t in tris)
            {
                int b = vs.Count;
                vs.Add(mp(t.a)); vs.Add(mp(t.b)); vs.Add(mp(t.c));
                ns.Add(md(t.na)); ns.Add(md(t.nb)); ns.Add(md(t.nc));
                us.Add(t.ua); us.Add(t.ub); us.Add(t.uc);
                ix.Add(b); ix.Add(b + 1); ix.Add(b + 2);
            }
            var mesh = new Mesh { name = "gold rock city door knocker" };
            mesh.SetVertices(vs); mesh.SetNormals(ns); mesh.SetUVs(0, us); mesh.SetTriangles(ix, 0);
            mesh.RecalculateBounds();
            var go = new GameObject("door knocker (the game's, on the leaf)");
            // Keeping an identity local transform lets the leaf-space vertices land exactly as
            // computed.
            go.transform.SetParent(leaf, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = paint;
            return tris.Count;
        }
    }
}
