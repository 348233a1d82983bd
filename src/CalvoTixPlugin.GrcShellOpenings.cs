using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using System.Linq;
using Object = UnityEngine.Object;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        private static void GrcCopy(Transform scen, List<Transform> pieces, Transform f, List<HTri> shell, out int glass, out Material paint, List<GrcSource> sources, out string told)
        {
            paint = null;
            glass = 0;
            told = "";
            GrcSourceMap map = new GrcSourceMap();
            if (sources != null) foreach (GrcSource gs in sources) map.Add(gs);
            int[] dropped = new int[GrcSrcNames.Length];
            int[] marked = new int[GrcSrcNames.Length];
            List<Matrix4x4> pw = new List<Matrix4x4>();
            List<Bounds> pb = new List<Bounds>();
            List<int> pid = new List<int>();
            Bounds region = default(Bounds);
            bool haveRegion = false;
            for (int p = 0; p < pieces.Count; p++)
            {
                MeshFilter[] mfs = pieces[p].GetComponentsInChildren<MeshFilter>(true);
                for (int j = 0; j < mfs.Length; j++)
                {
                    MeshFilter mf = mfs[j];
                    // Each kept mesh takes one bit of a 64-bit mask, so at most 60 are taken and
                    // later ones are skipped; 1L << k then stays inside the long.
                    if (mf == null || mf.sharedMesh == null || pb.Count >= 60) continue;
                    Transform t = mf.transform;
                    Bounds b = mf.sharedMesh.bounds;
                    Vector3 ls = t.lossyScale;
                    // Bounds.Expand grows the whole size, so each side gains 0.015 world units;
                    // dividing by the scale turns that into local units. At a lossy scale of 2 the
                    // local growth is 0.015, which is 0.03 across in the world. The 0.01 floor
                    // keeps a flattened axis from dividing by zero.
                    b.Expand(new Vector3(0.03f / Mathf.Max(0.01f, Mathf.Abs(ls.x)), 0.03f / Mathf.Max(0.01f, Mathf.Abs(ls.y)), 0.03f / Mathf.Max(0.01f, Mathf.Abs(ls.z))));
                    pw.Add(t.worldToLocalMatrix);
                    pb.Add(b);
                    pid.Add(p);
                    for (int c = 0; c < 8; c++)
                    {
                        Vector3 w = t.TransformPoint(new Vector3((c & 1) == 0 ? b.min.x : b.max.x, (c & 2) == 0 ? b.min.y : b.max.y, (c & 4) == 0 ? b.min.z : b.max.z));
                        if (!haveRegion) { region = new Bounds(w, Vector3.zero); haveRegion = true; }
                        else region.Encapsulate(w);
                    }
                }
            }
            // If no piece had a mesh, the outputs stay at null, zero and an empty report.
            if (!haveRegion) return;
            // This adds 0.1 on each side of the region.
            region.Expand(0.2f);
            Matrix4x4 w2f = f.worldToLocalMatrix;
            MeshFilter[] all = scen.GetComponentsInChildren<MeshFilter>(true);
            for (int m = 0; m < all.Length; m++)
            {
                MeshFilter mf = all[m];
                Transform parent = mf.transform.parent;
                if (parent == null || !parent.name.StartsWith("_mesh combiner")) continue;
                Mesh msh = mf.sharedMesh;
                // Vertices cannot be read from a mesh that is not readable.
                if (msh == null || !msh.isReadable) continue;
                Renderer mr = mf.GetComponent<Renderer>();
                if (mr == null || !mr.bounds.Intersects(region)) continue;
                Material[] mats = mr.sharedMaterials;
                Vector3[] lv = msh.vertices;
                Vector3[] nn = msh.normals;
                Vector2[] uvs = msh.uv;
                Matrix4x4 l2 = mf.transform.localToWorldMatrix;
                Matrix4x4 cvt = w2f * l2;
                bool hasN = nn != null && nn.Length == lv.Length;
                bool hasU = uvs != null && uvs.Length == lv.Length;
                Vector3[] world = new Vector3[lv.Length];
                long[] inMask = new long[lv.Length];
                for (int i = 0; i < lv.Length; i++)
                {
                    Vector3 wp = l2.MultiplyPoint3x4(lv[i]);
                    world[i] = wp;
                    if (!region.Contains(wp)) continue;
                    long mk = 0;
                    for (int k = 0; k < pb.Count; k++) if (pb[k].Contains(pw[k].MultiplyPoint3x4(wp))) mk |= 1L << k;
                    inMask[i] = mk;
                }
                // Where each vertex stands on the game's own layout, computed
                // once per vertex (most vertices belong to several triangles).
                int[] srcAt = new int[lv.Length];
                for (int i = 0; i < srcAt.Length; i++) srcAt[i] = -1;
                // A value of -1 marks a vertex not yet looked up.
                Func<int, int> At = (i) => { if (srcAt[i] < 0) srcAt[i] = map.Mask(world[i]); return srcAt[i]; };
                for (int sm = 0; sm < msh.subMeshCount && sm < mats.Length; sm++)
                {
                    if (mats[sm] == null || !mats[sm].name.StartsWith("buildings_A_paint")) continue;
                    bool glassy = mats[sm].name.IndexOf("glossy", StringComparison.OrdinalIgnoreCase) >= 0;
                    int[] tri = msh.GetTriangles(sm);
                    for (int i = 0; i + 2 < tri.Length; i += 3)
                    {
                        int va = tri[i], vb = tri[i + 1], vc = tri[i + 2];
                        // A triangle is taken only when all three corners sit inside one common
                        // piece's box. One that straddles two pieces, or has a corner outside the
                        // region (mask 0), is left out.
                        long mk = inMask[va] & inMask[vb] & inMask[vc];
                        if (mk == 0) continue;
                        // Glossy triangles are counted but never copied.
                        if (glassy) { glass++; continue; }
                        // The lowest set bit decides which piece the triangle is filed under.
                        int pi = 0; while (pi < pb.Count && (mk & (1L << pi)) == 0) pi++;
                        int entry = GrcPiece + pid[Mathf.Min(pi, pb.Count - 1)];
                        // Likewise a source counts only when all three corners share it, and the
                        // lowest shared bit wins.
                        int sh = At(va) & At(vb) & At(vc);
                        if (sh != 0)
                        {
                            int si = 0; while (si < 31 && (sh & (1 << si)) == 0) si++;
                            if (si < GrcSrcDrop.Length && GrcSrcDrop[si]) { dropped[si]++; continue; }
                            if (si < GrcSrcNames.Length) { marked[si]++; entry = GrcPartTag + si; }
                        }
                        // Corners are stored in f's local frame, and normals go through the same
                        // mesh-to-f matrix.
                        HTri t = new HTri { a = w2f.MultiplyPoint3x4(world[va]), b = w2f.MultiplyPoint3x4(world[vb]), c = w2f.MultiplyPoint3x4(world[vc]), part = entry };
                        t.na = hasN ? cvt.MultiplyVector(nn[va]).normalized : Vector3.up;
                        t.nb = hasN ? cvt.MultiplyVector(nn[vb]).normalized : Vector3.up;
                        t.nc = hasN ? cvt.MultiplyVector(nn[vc]).normalized : Vector3.up;
                        t.ua = hasU ? uvs[va] : Vector2.zero;
                        t.ub = hasU ? uvs[vb] : Vector2.zero;
                        t.uc = hasU ? uvs[vc] : Vector2.zero;
                        Vector3 nv = Vector3.Cross(t.b - t.a, t.c - t.a);
                        t.area = nv.magnitude * 0.5f;
                        // A triangle with area at most 1e-8 gets an up normal instead of a
                        // normalized zero vector.
                        t.n = t.area > 1e-8f ? nv.normalized : Vector3.up;
                        shell.Add(t);
                    }
                    // The first non-glossy paint material seen is returned, even if none of that
                    // submesh's triangles were taken.
                    if (!glassy && paint == null) paint = mats[sm];
                }
            }
            List<string> rep = new List<string>();
            for (int i = 0; i < GrcSrcNames.Length; i++)
            {
                if (dropped[i] > 0) rep.Add(GrcSrcNames[i] + " left out (" + dropped[i] + ")");
                if (marked[i] > 0) rep.Add(GrcSrcNames[i] + " marked to cut back (" + marked[i] + ")");
            }
            told = (rep.Count == 0 ? "NONE of the game's pieces told apart by their meshes" : string.Join(", ", rep.ToArray()))
                + (map.unread.Count > 0 ? " (meshes not readable: " + string.Join(", ", map.unread.ToArray()) + ")" : "");
        }

        // The height of a ring at x; the ring runs from its highest x down to
        // its lowest, and is held level beyond either end.
        private static float GrcRingAt(Vector2[] r, float x)
        {
            // This expects a non-empty ring with x falling. With r = (1,2),(0,3),(-1,2), x = 0.5
            // gives u = 0.5 and a height of 2.5, while x = 2 gives 2.
            if (x >= r[0].x) return r[0].y;
            if (x <= r[r.Length - 1].x) return r[r.Length - 1].y;
            for (int i = 0; i + 1 < r.Length; i++)
            {
                Vector2 p = r[i], q = r[i + 1];
                if (x <= p.x && x >= q.x)
                {
                    // A vertical step takes the earlier point's height rather than dividing by
                    // zero.
                    float u = (p.x - q.x) < 1e-6f ? 0f : (p.x - x) / (p.x - q.x);
                    return Mathf.Lerp(p.y, q.y, u);
                }
            }
            return r[0].y;
        }

        // A ring traversed the other way round: same curve, the other way in x.
        private static Vector2[] GrcMirror(Vector2[] r)
        {
            if (r == null) return null;
            Vector2[] o = new Vector2[r.Length];
            // Reversing as well as negating keeps x falling: (1,a),(-1,b) becomes (1,b),(-1,a).
            for (int i = 0; i < r.Length; i++) { Vector2 p = r[r.Length - 1 - i]; o[i] = new Vector2(-p.x, p.y); }
            return o;
        }

        // An arch pulled in by "by": inward across where it is off the middle,
        // downward where it is on it.
        private static Vector2[] GrcShrink(Vector2[] arch, float by)
        {
            Vector2[] r = new Vector2[arch.Length];
            // With by = 0.1, (0.5,2) becomes (0.4,2) and the apex (0,3) becomes (0,2.9). A point
            // at x = 0.05 is held at 0 and is not lowered.
            for (int i = 0; i < arch.Length; i++) r[i] = new Vector2(Mathf.Max(0f, arch[i].x - (arch[i].x > 0f ? by : 0f)), arch[i].y - (arch[i].x <= 0f ? by : 0f));
            return r;
        }

        /// <summary>
        /// This is the highest point of a hole: its straight top, or any arch or ring point above
        /// it.
        /// </summary>
        private static float GrcTopOf(GrcHole h)
        {
            float t = h.y1;
            if (h.arch != null) foreach (Vector2 p in h.arch) t = Mathf.Max(t, p.y);
            if (h.ring != null) foreach (Vector2 p in h.ring) t = Mathf.Max(t, p.y);
            return t;
        }

        // Where a hole is, seen in a cut section: across from its left side and
        // up its height (absolute across, offset by the hole's centre),
        // counterclockwise.
        private static List<Vector2> GrcOutline(GrcHole h)
        {
            if (h.ring != null)
            {
                List<Vector2> rr = new List<Vector2>();
                foreach (Vector2 p in h.ring) rr.Add(new Vector2(h.c + p.x, p.y));
                return rr;
            }
            List<Vector2> o = new List<Vector2> { new Vector2(h.c - h.hw, h.y0), new Vector2(h.c + h.hw, h.y0), new Vector2(h.c + h.hw, h.y1) };
            if (h.arch != null)
            {
                foreach (Vector2 p in h.arch) o.Add(new Vector2(h.c + p.x, p.y));
                // The left half repeats the right half in reverse order. A point on the middle
                // line is skipped so the apex is not listed twice.
                for (int i = h.arch.Length - 1; i >= 0; i--) if (h.arch[i].x > 0.0001f) o.Add(new Vector2(h.c - h.arch[i].x, h.arch[i].y));
            }
            o.Add(new Vector2(h.c - h.hw, h.y1));
            return o;
        }

        // How high a hole is, at a point across it. s is relative across.
        private static float GrcHeadAt(GrcHole h, float s)
        {
            if (h.ring != null) return GrcRingAt(h.ring, s);
            float a = Mathf.Abs(s);
            // Beyond the jambs, or with no arch, the head is the straight top.
            if (h.arch == null || a >= h.hw) return h.y1;
            float px = h.hw, py = h.y1;
            // The walk starts from the jamb at (hw, y1). With hw = 1, y1 = 2 and arch
            // (0.5,2.6),(0,2.8), s = 0.75 gives u = 0.5 and a head of 2.3.
            foreach (Vector2 p in h.arch)
            {
                if (a >= p.x)
                {
                    float u = Mathf.Approximately(px, p.x) ? 0f : (px - a) / (px - p.x);
                    return Mathf.Lerp(py, p.y, u);
                }
                px = p.x; py = p.y;
            }
            // Past the last arch point the head stays at that point's height.
            return py;
        }

        /// Cuts the triangles against the prism raised on an outline between
        /// the depths n0 and n1. Triangles whose bounds miss the prism are kept
        /// as they are; the rest are split at its planes, and the area of the
        /// pieces taken out is added to "took".
        private static List<HTri> GrcPrism(List<HTri> tris, List<Vector2> outline, float n0, float n1, ref float took)
        {
            float area2 = 0f;
            for (int i = 0; i < outline.Count; i++)
            {
                Vector2 p = outline[i], q = outline[(i + 1) % outline.Count];
                // This shoelace sum is twice the signed area, and it is negative when the outline
                // runs clockwise.
                area2 += p.x * q.y - q.x * p.y;
            }
            List<Vector2> ol = new List<Vector2>(outline);
            if (area2 < 0f) ol.Reverse(); // counterclockwise, so the interior is left of every edge

            // One plane per edge of the outline, plus the outer and inner
            // faces; each is positive outside the prism.
            List<Func<Vector3, float>> planes = new List<Func<Vector3, float>>();
            float minX2 = float.MaxValue, maxX2 = float.MinValue, minZ2 = float.MaxValue, maxZ2 = float.MinValue;
            for (int i = 0; i < ol.Count; i++)
            {
                // pa and e are declared inside the loop body, so each delegate keeps its own edge.
                Vector2 pa = ol[i];
                Vector2 e = ol[(i + 1) % ol.Count] - pa;
                minX2 = Mathf.Min(minX2, pa.x); maxX2 = Mathf.Max(maxX2, pa.x);
                minZ2 = Mathf.Min(minZ2, pa.y); maxZ2 = Mathf.Max(maxZ2, pa.y);
                // This is the negated cross product of the edge with the point. It is positive to
                // the right of the edge, which is outside for a counterclockwise outline.
                planes.Add(delegate (Vector3 p) { return -(e.x * (p.y - pa.y) - e.y * (p.x - pa.x)); });
            }
            planes.Add(delegate (Vector3 p) { return n0 - (-p.z); }); // the outer plane
            planes.Add(delegate (Vector3 p) { return (-p.z) - n1; }); // and the inner one

            List<HTri> o = new List<HTri>(tris.Count + 64);
            List<HTri> cand = new List<HTri>();
            foreach (HTri t in tris)
            {
                float ax = Mathf.Min(t.a.x, Mathf.Min(t.b.x, t.c.x)), xx = Mathf.Max(t.a.x, Mathf.Max(t.b.x, t.c.x));
                float az = Mathf.Min(t.a.y, Mathf.Min(t.b.y, t.c.y)), zz = Mathf.Max(t.a.y, Mathf.Max(t.b.y, t.c.y));
                float n1t = Mathf.Min(-t.a.z, Mathf.Min(-t.b.z, -t.c.z)), n2t = Mathf.Max(-t.a.z, Mathf.Max(-t.b.z, -t.c.z));
                // The tests are strict, so a triangle that only touches the prism's bounds is kept
                // whole.
                if (xx <= minX2 || ax >= maxX2 || zz <= minZ2 || az >= maxZ2 || n2t <= n0 || n1t >= n1) { o.Add(t); continue; }
                FeySplit(t, planes, cand, o);
            }
            foreach (HTri k in cand) took += k.area;
            return o;
        }

        // A wall face from s0 to s1 and y0 to y1, left open where the holes are.
        // The rows between the holes' bottoms and tops are filled in spans, the
        // part of each hole above its head up to the top is filled back, and a
        // hole with depth gets reveals along its outline.
        private static void GrcWall(Transform p, Mb m, bool alongU, float face, float sgn, float s0, float s1, float y0, float y1, List<GrcHole> holes, string name)
        {
            // (s, y, into): s along the wall, y its height, and "into" units
            // inward from the face.
            Func<float, float, float, Vector3> At = delegate (float s, float y, float d)
            {
                return alongU ? GP(s, y, face - sgn * d) : GP(face - sgn * d, y, s);
            };
            Vector3 nIn = alongU ? new Vector3(0f, 0f, -sgn) : new Vector3(sgn, 0f, 0f);
            Vector3 along = alongU ? Vector3.right : Vector3.back;

            List<float> cuts = new List<float> { y0, y1 };
            if (holes != null) foreach (GrcHole h in holes) { cuts.Add(Mathf.Clamp(h.y0, y0, y1)); cuts.Add(Mathf.Clamp(GrcTopOf(h), y0, y1)); }
            // Every hole's bottom and top becomes a row edge, so within one row each hole is
            // either wholly open or absent.
            cuts.Sort();

            for (int j = 0; j + 1 < cuts.Count; j++)
            {
                float ya = cuts[j], yb = cuts[j + 1];
                // Repeated cuts give rows thinner than 0.005, and these are skipped.
                if (yb - ya < 0.005f) continue;
                float ymid = (ya + yb) * 0.5f;
                // Holes crossing this stretch of height, as their span across.
                List<Vector2> cs = new List<Vector2>();
                if (holes != null) foreach (GrcHole h in holes)
                {
                    // A ring runs from its highest x to its lowest, so its last point is the left
                    // edge and its first point the right.
                    float l = h.ring != null ? h.c + h.ring[h.ring.Length - 1].x : h.c - h.hw, r = h.ring != null ? h.c + h.ring[0].x : h.c + h.hw;
                    if (h.y0 < ymid && GrcTopOf(h) > ymid && r > s0 && l < s1) cs.Add(new Vector2(l, r));
                }
                cs.Sort(delegate (Vector2 a, Vector2 b) { return a.x.CompareTo(b.x); });
                float x = s0;
                foreach (Vector2 c in cs)
                {
                    // A hole starting before s0 leaves nothing to fill in front of it, and Min
                    // keeps the span inside s1.
                    if (c.x > x + 0.005f) Span(m, p, At, nIn, along, x, Mathf.Min(c.x, s1), ya, yb, name);
                    // Taking the larger value merges overlapping holes into one gap.
                    x = Mathf.Max(x, c.y);
                }
                if (s1 > x + 0.005f) Span(m, p, At, nIn, along, x, s1, ya, yb, name);
            }

            if (holes == null) return;
            foreach (GrcHole h in holes)
            {
                // The hole's top, held to the wall's.
                float top = Mathf.Min(GrcTopOf(h), y1);
                if (h.ring != null)
                {
                    // A shaped hole: the wall above each run of its ring is
                    // filled back up to the top.
                    for (int i = 0; i + 1 < h.ring.Length; i++)
                    {
                        Vector2 pa = h.ring[i], pb = h.ring[i + 1];
                        // Runs already at the top have nothing above them to fill.
                        if (pa.y >= top - 0.0001f && pb.y >= top - 0.0001f) continue;
                        float a = h.c + pa.x, b = h.c + pb.x;
                        // A vertical run would give a zero-width fill.
                        if (Mathf.Abs(a - b) < 0.0001f) continue;
                        GrcFill(m, new Vector3[] { At.Invoke(a, pa.y, 0f), At.Invoke(b, pb.y, 0f), At.Invoke(b, top, 0f), At.Invoke(a, top, 0f) }, nIn, along, Vector3.up);
                    }
                }
                if (h.arch != null)
                {
                    foreach (float side in new float[] { -1f, 1f })
                    {
                        // The arch carries on from the jamb's top, so (hw, y1) is added first.
                        // Both halves are filled by mirroring with side.
                        List<Vector2> ring = new List<Vector2> { new Vector2(h.hw, h.y1) };
                        ring.AddRange(h.arch);
                        for (int i = 0; i + 1 < ring.Count; i++)
                        {
                            Vector2 pa = ring[i], pb = ring[i + 1];
                            if (pa.y >= top - 0.0001f && pb.y >= top - 0.0001f) continue;
                            float a = h.c + side * pa.x, b = h.c + side * pb.x;
                            GrcFill(m, new Vector3[] { At.Invoke(a, pa.y, 0f), At.Invoke(b, pb.y, 0f), At.Invoke(b, top, 0f), At.Invoke(a, top, 0f) }, nIn, along, Vector3.up);
                        }
                    }
                }
                if (h.depth <= 0.01f) continue; // no depth: no reveals

                // Its reveals: each run of the outline becomes a face of the
                // hole's depth, turned into the opening.
                List<Vector2> oc = GrcOutline(h);
                for (int i = 0; i < oc.Count; i++)
                {
                    Vector2 pa = oc[i], pb = oc[(i + 1) % oc.Count];
                    // A doorway's sill gets no reveal.
                    if (h.door && Mathf.Abs(pa.y - h.y0) < 0.001f && Mathf.Abs(pb.y - h.y0) < 0.001f) continue;
                    // Nor does a run wholly above the wall's top.
                    if (pa.y > y1 + 0.001f && pb.y > y1 + 0.001f) continue;
                    Vector2 dd = (pb - pa).normalized;
                    // This points left of the run's direction, which faces into the opening for a
                    // counterclockwise outline.
                    Vector2 ni2 = new Vector2(-dd.y, dd.x); // into the opening
                    Vector3 a2 = (along * ni2.x + Vector3.up * ni2.y).normalized;
                    Vector3 c2 = (along * dd.x + Vector3.up * dd.y).normalized;
                    m.Face(At.Invoke(pa.x, pa.y, 0f), At.Invoke(pb.x, pb.y, 0f), At.Invoke(pb.x, pb.y, h.depth), At.Invoke(pa.x, pa.y, h.depth), a2, c2, nIn);
                }
            }
        }

        private static void Span(Mb m, Transform p, Func<float, float, float, Vector3> At, Vector3 nIn, Vector3 along, float sa, float sb, float ya, float yb, string name)
        {
            m.Face(At(sa, ya, 0f), At(sa, yb, 0f), At(sb, yb, 0f), At(sb, ya, 0f), nIn, along, Vector3.up);
            // The collider runs from the face 0.22 inward, and a null name gives a face with no
            // collider.
            if (name != null) BoxCol(p, name, At(sa, ya, 0f), At(sb, yb, 0.22f));
        }

    }
}
