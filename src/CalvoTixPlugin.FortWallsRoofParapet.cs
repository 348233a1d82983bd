/*
 * Builds fort masonry and roof geometry into Mb builders and adds colliders as child GameObjects
 * under the transform g. It covers walls cut around openings, slanted wall sheets, prisms, a
 * sloped porch roof, cornice strips, crenellated parapets and flat rings on the roof floor. Most
 * pieces go to both a builder call and a collider with the same corners, so what is drawn and what
 * collides stay matched. Parapet can fill a bays list, one {centerX, centerZ, normalX, normalZ,
 * dirX, dirZ, length} entry per embrasure, and RoofBattery reads that list afterwards, so Parapet
 * must run first. RoofGrid and the first Cornice read plan bounds (NX0, TZ1, PRidge and so on)
 * held elsewhere in this partial class.
 */
using BepInEx;
using UnityEngine;
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // openings: {center, width, yBot, yTop} along the wall direction
        static void WallX(Mb mb, Transform g, string name, float x0, float x1, float zA, float zB, float y0, float y1, List<float[]> openings)
        {
            // Only openings that overlap the wall rectangle strictly, in both x and height, are
            // kept; one that only touches an end or the top is dropped. A null list gives one
            // solid box.
            var op = new List<float[]>();
            if (openings != null) foreach (var o in openings)
                    if (o[0] + o[1] * 0.5f > x0 && o[0] - o[1] * 0.5f < x1 && o[3] > y0 && o[2] < y1) op.Add(o);
            // Sorting by left edge lets the grouping pass below run as a single sweep.
            op.Sort((p, q) => (p[0] - p[1] * 0.5f).CompareTo(q[0] - q[1] * 0.5f));
            // Group openings whose footprints (x ± w/2) overlap and cut them as one x-range.
            var grps = new List<List<float[]>>(); var cut = new List<float[]>();
            foreach (var o in op)
            {
                // The footprint is clamped to the wall span, so an opening hanging past an end
                // cuts only the part inside.
                float a = Mathf.Max(x0, o[0] - o[1] * 0.5f), b = Mathf.Min(x1, o[0] + o[1] * 0.5f);
                // Overlap needs more than 0.001 of shared width. Openings that merely touch, such
                // as 0..2 and 2..3, form separate groups, and no pier is drawn between them
                // because the gap fails the 0.001 test below.
                if (grps.Count > 0 && a < cut[cut.Count - 1][1] - 0.001f) { grps[grps.Count - 1].Add(o); cut[cut.Count - 1][1] = Mathf.Max(cut[cut.Count - 1][1], b); }
                else { grps.Add(new List<float[]> { o }); cut.Add(new[] { a, b }); }
            }
            // d is the x up to which wall has already been emitted.
            float d = x0;
            for (int s = 0; s < grps.Count; s++)
            {
                float cL = cut[s][0], cR = cut[s][1];
                // A full-height pier fills the gap between the last emitted x and this group's
                // left edge.
                if (cL > d + 0.001f) { mb.Box(V(d, y0, zA), V(cL, y1, zB)); BoxCol(g, name, V(d, y0, zA), V(cL, y1, zB)); }
                // Sorting by bottom lets the vertical merge below run as one sweep.
                var go = grps[s]; go.Sort((p, q) => p[2].CompareTo(q[2]));
                // merge openings that overlap in y within the group
                var merged = new List<float[]>();
                foreach (var o in go)
                {
                    float yB = Mathf.Max(y0, o[2]), yT = Mathf.Min(y1, o[3]);
                    float ca = Mathf.Max(cL, o[0] - o[1] * 0.5f), cb = Mathf.Min(cR, o[0] + o[1] * 0.5f);
                    // Openings in one column that overlap in height merge into their bounding box
                    // {yBot, yTop, left, right}, so two staggered windows become one hole covering
                    // both.
                    if (merged.Count > 0 && yB < merged[merged.Count - 1][1] - 0.001f)
                    {
                        var m = merged[merged.Count - 1]; m[1] = Mathf.Max(m[1], yT); m[2] = Mathf.Min(m[2], ca); m[3] = Mathf.Max(m[3], cb);
                    }
                    else merged.Add(new[] { yB, yT, ca, cb });
                }
                // y is the top of the filled part of this column so far.
                float y = y0;
                foreach (var o in merged)
                {
                    if (o[0] > y + 0.001f) { mb.Box(V(cL, y, zA), V(cR, o[0], zB)); BoxCol(g, name, V(cL, y, zA), V(cR, o[0], zB)); }
                    if (o[2] > cL + 0.001f) { mb.Box(V(cL, o[0], zA), V(o[2], o[1], zB)); BoxCol(g, name, V(cL, o[0], zA), V(o[2], o[1], zB)); }
                    if (o[3] < cR - 0.001f) { mb.Box(V(o[3], o[0], zA), V(cR, o[1], zB)); BoxCol(g, name, V(o[3], o[0], zA), V(cR, o[1], zB)); }
                    // Max keeps y from moving down if a merged hole ends lower than an earlier
                    // one.
                    y = Mathf.Max(y, o[1]);
                }
                // This fills the lintel from the top of the last hole to y1.
                if (y < y1 - 0.001f) { mb.Box(V(cL, y, zA), V(cR, y1, zB)); BoxCol(g, name, V(cL, y, zA), V(cR, y1, zB)); }
                d = Mathf.Max(d, cR);
            }
            // This fills the remaining wall after the last group.
            if (d < x1 - 0.001f) { mb.Box(V(d, y0, zA), V(x1, y1, zB)); BoxCol(g, name, V(d, y0, zA), V(x1, y1, zB)); }
        }
        /// <summary>
        /// Uses the same algorithm as WallX, but with the wall running along z and its thickness
        /// between xA and xB; opening center and width are measured along z.
        /// </summary>
        static void WallZ(Mb mb, Transform g, string name, float z0, float z1, float xA, float xB, float y0, float y1, List<float[]> openings)
        {
            var op = new List<float[]>();
            if (openings != null) foreach (var o in openings)
                    if (o[0] + o[1] * 0.5f > z0 && o[0] - o[1] * 0.5f < z1 && o[3] > y0 && o[2] < y1) op.Add(o);
            op.Sort((p, q) => (p[0] - p[1] * 0.5f).CompareTo(q[0] - q[1] * 0.5f));
            var grps = new List<List<float[]>>(); var cut = new List<float[]>();
            foreach (var o in op)
            {
                float a = Mathf.Max(z0, o[0] - o[1] * 0.5f), b = Mathf.Min(z1, o[0] + o[1] * 0.5f);
                if (grps.Count > 0 && a < cut[cut.Count - 1][1] - 0.001f) { grps[grps.Count - 1].Add(o); cut[cut.Count - 1][1] = Mathf.Max(cut[cut.Count - 1][1], b); }
                else { grps.Add(new List<float[]> { o }); cut.Add(new[] { a, b }); }
            }
            float d = z0;
            for (int s = 0; s < grps.Count; s++)
            {
                float cL = cut[s][0], cR = cut[s][1];
                // Box corners put the along-wall coordinate in z and the thickness in x, unlike
                // WallX.
                if (cL > d + 0.001f) { mb.Box(V(xA, y0, d), V(xB, y1, cL)); BoxCol(g, name, V(xA, y0, d), V(xB, y1, cL)); }
                var go = grps[s]; go.Sort((p, q) => p[2].CompareTo(q[2]));
                var merged = new List<float[]>();
                foreach (var o in go)
                {
                    float yB = Mathf.Max(y0, o[2]), yT = Mathf.Min(y1, o[3]);
                    float ca = Mathf.Max(cL, o[0] - o[1] * 0.5f), cb = Mathf.Min(cR, o[0] + o[1] * 0.5f);
                    if (merged.Count > 0 && yB < merged[merged.Count - 1][1] - 0.001f)
                    {
                        var m = merged[merged.Count - 1]; m[1] = Mathf.Max(m[1], yT); m[2] = Mathf.Min(m[2], ca); m[3] = Mathf.Max(m[3], cb);
                    }
                    else merged.Add(new[] { yB, yT, ca, cb });
                }
                float y = y0;
                foreach (var o in merged)
                {
                    if (o[0] > y + 0.001f) { mb.Box(V(xA, y, cL), V(xB, o[0], cR)); BoxCol(g, name, V(xA, y, cL), V(xB, o[0], cR)); }
                    if (o[2] > cL + 0.001f) { mb.Box(V(xA, o[0], cL), V(xB, o[1], o[2])); BoxCol(g, name, V(xA, o[0], cL), V(xB, o[1], o[2])); }
                    if (o[3] < cR - 0.001f) { mb.Box(V(xA, o[0], o[3]), V(xB, o[1], cR)); BoxCol(g, name, V(xA, o[0], o[3]), V(xB, o[1], cR)); }
                    y = Mathf.Max(y, o[1]);
                }
                if (y < y1 - 0.001f) { mb.Box(V(xA, y, cL), V(xB, y1, cR)); BoxCol(g, name, V(xA, y, cL), V(xB, y1, cR)); }
                d = Mathf.Max(d, cR);
            }
            if (d < z1 - 0.001f) { mb.Box(V(xA, y0, d), V(xB, y1, z1)); BoxCol(g, name, V(xA, y0, d), V(xB, y1, z1)); }
        }
        // a wall segment along an arbitrary plan line: a sheet of the given thickness toward the
        // inside, with a box collider along the segment
        static void WallSeg(Mb mb, Transform g, string name, float ax, float az, float bx, float bz, float y0, float y1, float thick, float inX, float inZ)
        {
            // The quad corners run bottom-a, top-a, top-b, bottom-b.
            Vector3 p0 = V(ax, y0, az), p1 = V(ax, y1, az), p2 = V(bx, y1, bz), p3 = V(bx, y0, bz);
            // fwd is the quad's normal for this winding; when it points toward the inward
            // direction the vertex order is reversed before Sheet, so the result depends on which
            // side inX/inZ name.
            Vector3 fwd = Vector3.Cross(p1 - p0, p3 - p0);
            Vector3 di = new Vector3(inX, 0, inZ).normalized;
            if (Vector3.Dot(fwd, di) > 0f) mb.Sheet(p0, p3, p2, p1, thick);
            else mb.Sheet(p0, p1, p2, p3, thick);
            // The collider center sits half a thickness inward from the plan line, so the box
            // spans from the line to the inner face.
            Vector3 mid = (p0 + p2) * 0.5f + di * (thick * 0.5f);
            float len = Vector3.Distance(p0, p3);
            var go = new GameObject(name); go.transform.SetParent(g, false);
            go.transform.localPosition = mid;
            // The local z axis follows the segment, which is why the size is thick in x and len in
            // z.
            go.transform.localRotation = Quaternion.LookRotation(new Vector3(bx - ax, 0, bz - az).normalized, Vector3.up);
            var bc = go.AddComponent<BoxCollider>(); bc.size = new Vector3(thick, y1 - y0, len);
        }
        static void Prism(Mb mb, Transform g, string name, Vector2[] poly, float y0, float y1, bool collide)
        {
            int n = poly.Length;
            var top = new Vector3[n]; var bot = new Vector3[n];
            // The average of the vertices is used only to pick which way each side normal faces.
            Vector2 c = Vector2.zero; foreach (var p in poly) c += p; c /= n;
            for (int i = 0; i < n; i++) { top[i] = V(poly[i].x, y1, poly[i].y); bot[i] = V(poly[i].x, y0, poly[i].y); }
            mb.Poly(top, Vector3.up, Vector3.right, Vector3.forward);
            mb.Poly(bot, Vector3.down, Vector3.right, Vector3.forward);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n; Vector3 e = (bot[j] - bot[i]).normalized;
                Vector3 outd = Vector3.Cross(Vector3.up, e);
                // The side normal is flipped to point away from that average point.
                if (Vector3.Dot(outd, V(poly[i].x - c.x, 0, poly[i].y - c.y)) < 0) outd = -outd;
                mb.Face(bot[i], bot[j], top[j], top[i], outd, e, Vector3.up);
            }
            // A collider is made only when collide is set and name is non-empty.
            if (collide && !string.IsNullOrEmpty(name))
            {
                var styleMb = new Mb(1f, false);
                styleMb.Poly(top, Vector3.up, Vector3.right, Vector3.forward);
                styleMb.Poly(bot, Vector3.down, Vector3.right, Vector3.forward);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    // These side faces rebuild the same shape into a separate builder whose mesh
                    // feeds the collider; their normals are not flipped toward the outside.
                    styleMb.Face(bot[i], bot[j], top[j], top[i], Vector3.Cross(Vector3.up, (bot[j] - bot[i]).normalized), (bot[j] - bot[i]).normalized, Vector3.up);
                }
                var ho = new GameObject(name); ho.transform.SetParent(g, false);
                // With convex set, the collider is the convex hull of this mesh.
                var mc = ho.AddComponent<MeshCollider>(); mc.sharedMesh = styleMb.Mesh(name); mc.convex = true;
            }
        }

        void RoofGrid(Mb rf, Mb lg, Transform g, float ov)
        {
            // The roof extents grow by the overhang ov on every side.
            float x0 = WX0 - ov, x1 = PX1 + ov, z0 = WZ0 - ov, z1 = PZ1 + ov;
            // Two slopes fall from PRidge to PEave, one across the north strip (NZ1 to z1) and one
            // across the west strip (x0 to NX0).
            float sNE = (PRidge - PEave) / (z1 - NZ1), sW = (PRidge - PEave) / (NX0 - x0);
            // Taking the lower of the two planes forms a hip where they meet; at (NX0, NZ1) both
            // give PRidge.
            Func<float, float, float> H = (x, z) => Mathf.Min(PRidge - (z - NZ1) * sNE, PRidge - (NX0 - x) * sW);
            float wN = NZ1 - 0.02f, wW = NX0 + 0.02f;
            float tx0 = TX0 + 0.02f, tx1 = TX1 - 0.02f, tz0 = TZ0 + 0.02f, tz1 = TZ1 - 0.02f;
            // A cell is roofed when it lies in the north strip or the west strip, an L shape
            // within the overhung bounds.
            Func<float, float, bool> inB = (x, z) => (z >= wN - 0.001f && x >= x0 - 0.001f && x <= x1 + 0.001f) || (x <= wW + 0.001f && z >= z0 - 0.001f && z <= z1 + 0.001f);
            // The hole test leaves out cells strictly inside the T rectangle, inset by 0.02.
            Func<float, float, bool> hole = (x, z) => x > tx0 + 0.001f && x < tx1 - 0.001f && z > tz0 + 0.001f && z < tz1 - 0.001f;
            // The strip and hole edges are forced into the grid, so no cell straddles a boundary
            // and the center test below classifies the whole cell.
            var xs = GridLines(x0, x1, new[] { wW, tx0, tx1 }, 0.5f);
            var zs = GridLines(z0, z1, new[] { wN, tz0, tz1 }, 0.5f);
            for (int i = 0; i + 1 < xs.Count; i++)
                for (int j = 0; j + 1 < zs.Count; j++)
                {
                    float x0c = xs[i], x1c = xs[i + 1], z0c = zs[j], z1c = zs[j + 1];
                    float cx = (x0c + x1c) * 0.5f, cz = (z0c + z1c) * 0.5f;
                    if (!inB(cx, cz) || hole(cx, cz)) continue;
                    Vector3 a = V(x0c, H(x0c, z0c), z0c), b = V(x0c, H(x0c, z1c), z1c);
                    Vector3 cc = V(x1c, H(x1c, z1c), z1c), d0 = V(x1c, H(x1c, z0c), z0c);
                    // The normal is forced upward regardless of corner order.
                    Vector3 nrm = Vector3.Cross(b - a, d0 - a).normalized; if (nrm.y < 0) nrm = -nrm;
                    rf.Face(a, b, cc, d0, nrm, Vector3.right, Vector3.forward);
                    Vector3 t = Vector3.up * 0.12f;
                    // The underside sits 0.12 lower with reversed winding and normal, giving the
                    // roof a thickness.
                    rf.Face(a - t, d0 - t, cc - t, b - t, -nrm, Vector3.right, Vector3.forward);
                }
            // Two strips sit at a fixed height of 2.48 to 2.74, one along the outer north edge z1
            // and one along the west edge x0.
            lg.Box(V(x0 - 0.06f, 2.74f - 0.26f, z1 - 0.06f), V(x1 + 0.06f, 2.74f, z1 + 0.06f));
            lg.Box(V(x0 - 0.06f, 2.74f - 0.26f, z0 - 0.06f), V(x0 + 0.06f, 2.74f, z1 + 0.06f));
            // Collision uses five flat RoofCol slabs 0.12 thick instead of the faceted mesh; the
            // first two fall along z and extend in x, the rest fall along x and extend in z.
            RoofCol(g, "porch roof", V(TX1, PRidge, NZ1), V(TX1, PEave, z1), x1 - TX1, 0.12f, true);
            RoofCol(g, "porch roof", V(NX0, H(NX0, TZ1), TZ1), V(NX0, PEave, z1), TX1 - NX0, 0.12f, true);
            RoofCol(g, "porch roof", V(NX0, PRidge, z0), V(x0, PEave, z0), TZ0 - z0, 0.12f, false);
            RoofCol(g, "porch roof", V(TX0, H(TX0, TZ0), TZ0), V(x0, PEave, TZ0), TZ1 - TZ0, 0.12f, false);
            RoofCol(g, "porch roof", V(NX0, PRidge, TZ1), V(x0, PEave, TZ1), z1 - TZ1, 0.12f, false);
        }
        static List<float> GridLines(float a, float b, float[] must, float cell)
        {
            // This returns sorted grid lines from a to b. Any must value more than 0.01 inside the
            // range is kept, and each span between them is split into ceil(length/cell) equal
            // parts. Example: a=0, b=1.2, must {0.5}, cell 0.5 gives 0, 0.5, 0.85, 1.2.
            var s = new List<float> { a, b };
            foreach (var m in must) if (m > a + 0.01f && m < b - 0.01f) s.Add(m);
            s.Sort();
            var r = new List<float>();
            for (int i = 0; i + 1 < s.Count; i++)
            {
                float p = s[i], q = s[i + 1];
                // Near-coincident breakpoints, such as two equal must values, are skipped so no
                // zero-width cells appear.
                if (q - p < 0.001f) continue;
                // Max keeps at least one part for each span.
                int k = Mathf.Max(1, Mathf.CeilToInt((q - p) / cell));
                for (int u = 0; u < k; u++) r.Add(p + (q - p) * u / k);
            }
            r.Add(b);
            return r;
        }
        // one thick triangle: a -> b -> c, top face turned upward
        static void Tri(Mb mb, Vector3 a, Vector3 b, Vector3 c, float thick)
        {
            // The top normal is forced upward whatever order a, b, c come in.
            Vector3 nrm = Vector3.Cross(b - a, c - a).normalized;
            if (nrm.y < 0) nrm = -nrm;
            Vector3 fd = (b - a).normalized;
            Vector3 stn = Vector3.Cross(nrm, fd);
            Vector3 tk = nrm * thick;
            // The fourth corner is c nudged 0.001 along fd, so a triangle passes through the
            // four-corner Face call.
            mb.Face(a, b, c, c + fd * 0.001f, nrm, fd, stn);
            // The bottom face sits thick below along the normal, with reversed order.
            mb.Face(a - tk, c - tk, b - tk, b - tk + fd * 0.001f, -nrm, fd, stn);
            // This and the next two faces close the three side walls between the top and bottom
            // edges.
            mb.Face(a, a - tk, b - tk, b, Vector3.Cross(fd, nrm), fd, nrm);
            mb.Face(b, b - tk, c - tk, c, Vector3.Cross((c - b).normalized, nrm), (c - b).normalized, nrm);
            mb.Face(c, c - tk, a - tk, a, Vector3.Cross((a - c).normalized, nrm), (a - c).normalized, nrm);
        }
        static void RoofCol(Transform g, string name, Vector3 high, Vector3 low, float width, float thick, bool alongX)
        {
            // d is the unit direction down the slope from high to low, and L is its length.
            Vector3 d = (low - high); float L = d.magnitude; d /= L;
            Vector3 st = alongX ? Vector3.right : Vector3.forward;
            var go = new GameObject(name); go.transform.SetParent(g, false);
            // n is the slab normal, forced upward, and it becomes the box's local y.
            Vector3 n = Vector3.Cross(d, st).normalized; if (n.y < 0) n = -n;
            go.transform.localRotation = Quaternion.LookRotation(d, n);
            // The box is centered half a width along st from the high-low line and half a
            // thickness below it, so it extends from that edge in +st and its top lies on the
            // line.
            go.transform.localPosition = (high + low) * 0.5f + st * (width * 0.5f) - n * (thick * 0.5f);
            var bc = go.AddComponent<BoxCollider>(); bc.size = new Vector3(width, thick, L);
        }

        // stone plinth/cornice: strips [y0,y1] proud of each wall face (and the chamfer face)
        void Cornice(Mb st, Transform g, float y0, float y1, float proud)
        {
            // These three boxes stand proud of the south face, the north face from TX1 to NX1, and
            // the west face from NZ0 to TZ0.
            st.Box(V(NX0 - proud, y0, NZ0 - proud), V(NX1, y1, NZ0));
            st.Box(V(TX1, y0, NZ1), V(NX1, y1, NZ1 + proud));
            st.Box(V(NX0 - proud, y0, NZ0), V(NX0, y1, TZ0));
            // nn is the chamfer direction turned a quarter turn, and the sheet is offset sideways
            // by it along the chamfer from (NX1, NZ0) to (AX, AZ0).
            Vector2 ch = new Vector2(AX - NX1, AZ0 - NZ0).normalized, nn = new Vector2(ch.y, -ch.x);
            st.Sheet(V(NX1, y1, NZ0), V(NX1 + nn.x * proud, y1, NZ0 + nn.y * proud),
                     V(AX + nn.x * proud, y1, AZ0 + nn.y * proud), V(AX, y1, AZ0), y1 - y0);
            st.Box(V(AX, y0, AZ0 - proud), V(AX + proud, y1, AZ1 + proud));
            // The second chamfer runs from (AX, AZ1) to (NX1, NZ1), and its offset is built the
            // same way.
            Vector2 ch2 = new Vector2(NX1 - AX, NZ1 - AZ1).normalized, nn2 = new Vector2(ch2.y, -ch2.x);
            st.Sheet(V(AX, y1, AZ1), V(AX + nn2.x * proud, y1, AZ1 + nn2.y * proud),
                     V(NX1 + nn2.x * proud, y1, NZ1 + nn2.y * proud), V(NX1, y1, NZ1), y1 - y0);
        }
        static void Cornice(Mb st, Transform g, float y0, float y1, float proud, float x0, float z0, float x1, float z1)
        {
            // The z-side strips extend proud past both x ends and fill the corners, while the
            // x-side strips span only z0..z1, so no corner is covered twice.
            st.Box(V(x0 - proud, y0, z0 - proud), V(x1 + proud, y1, z0));
            st.Box(V(x0 - proud, y0, z1), V(x1 + proud, y1, z1 + proud));
            st.Box(V(x0 - proud, y0, z0), V(x0, y1, z1));
            st.Box(V(x1, y0, z0), V(x1 + proud, y1, z1));
        }

        // parapet along a plan line: a base course, then merlons with embrasures between;
        // optionally records each embrasure as a bay
        static void Parapet(Mb st, Transform g, string name, float ax, float az, float bx, float bz,
                            float y, float inX, float inZ,
                            float height = Para, float merlon = Merlon, float embr = Embr,
                            List<float[]> bays = null, float baseH = ParaBase, int bayCount = 0)
        {
            Vector2 a = new Vector2(ax, az), b = new Vector2(bx, bz);
            Vector2 dn = (b - a).normalized; float len = Vector2.Distance(a, b);
            Vector2 inward = new Vector2(inX, inZ).normalized;
            // Every parapet piece is 0.55 thick, placed on the inward side of the plan line.
            const float thick = 0.55f;
            // sec emits one piece between distances s0 and s1 along the line and heights y0 and
            // y1.
            Action<float, float, float, float> sec = (s0, s1, y0, y1) =>
            {
                Vector2 p0 = a + dn * s0, p1 = a + dn * s1;
                Vector3 mid = V((p0.x + p1.x) * 0.5f + inward.x * thick * 0.5f, (y0 + y1) * 0.5f,
                                (p0.y + p1.y) * 0.5f + inward.y * thick * 0.5f);
                // Lines parallel to x or z get an axis-aligned box whose thickness is pushed
                // inward; other lines get an oriented sheet and a rotated BoxCollider.
                if (Mathf.Abs(dn.x) < 0.001f || Mathf.Abs(dn.y) < 0.001f)
                {
                    Vector3 q0 = V(Mathf.Min(p0.x, p1.x), y0, Mathf.Min(p0.y, p1.y));
                    Vector3 q1 = V(Mathf.Max(p0.x, p1.x), y1, Mathf.Max(p0.y, p1.y));
                    if (Mathf.Abs(dn.x) < 0.001f) { q0.x = Mathf.Min(p0.x, p0.x + inward.x * thick); q1.x = Mathf.Max(p0.x, p0.x + inward.x * thick); }
                    else { q0.z = Mathf.Min(p0.y, p0.y + inward.y * thick); q1.z = Mathf.Max(p0.y, p0.y + inward.y * thick); }
                    st.Box(q0, q1); BoxCol(g, name, q0, q1);
                }
                else
                {
                    Vector3 o0 = V(p0.x, y0, p0.y), o1 = V(p1.x, y0, p1.y), o2 = V(p1.x, y1, p1.y), o3 = V(p0.x, y1, p0.y);
                    Vector3 fwd = Vector3.Cross(o3 - o0, o1 - o0), in3 = V(inward.x, 0, inward.y);
                    if (Vector3.Dot(fwd, in3) > 0f) st.Sheet(o0, o1, o2, o3, thick);
                    else st.Sheet(o0, o3, o2, o1, thick);
                    var go = new GameObject(name); go.transform.SetParent(g, false);
                    go.transform.localPosition = mid;
                    go.transform.localRotation = Quaternion.LookRotation(V(dn.x, 0, dn.y), Vector3.up);
                    var bc = go.AddComponent<BoxCollider>(); bc.size = new Vector3(thick, y1 - y0, (s1 - s0));
                }
            };
            // The base course is capped at half the parapet height.
            float yNotch = y + Mathf.Min(baseH, height * 0.5f);
            sec(0f, len, y, yNotch);
            // This fits as many merlon+embrasure pairs as will go. Example: len=10, merlon=1.5,
            // embr=1 gives floor(11/2.5)=4 merlons and 3 embrasures.
            int nM = Mathf.Max(1, Mathf.FloorToInt((len + embr) / (merlon + embr)));
            // When bays are wanted and the line is long enough, at least one embrasure is forced.
            if (nM < 2 && bays != null && len >= embr + 1f) nM = 2;
            // A bayCount overrides the fitted count, with one more merlon than bays.
            if (bayCount > 0) nM = bayCount + 1;
            // Merlons stretch so the row spans exactly len; in the example above, m=(10-3)/4=1.75.
            float m = (len - (nM - 1) * embr) / nM;
            // nrm is the line's perpendicular, turned to the inward side.
            Vector2 nrm = new Vector2(-dn.y, dn.x); if (Vector2.Dot(nrm, inward) < 0) nrm = -nrm;
            for (int i = 0; i < nM; i++)
            {
                float t0 = i * (m + embr);
                sec(t0, t0 + m, yNotch, y + height);
                if (bays != null && i + 1 < nM)
                {
                    // The bay point is the middle of the embrasure, moved one thickness along nrm
                    // to the inner face.
                    Vector2 ci = a + dn * (t0 + m + embr * 0.5f) + nrm * thick;
                    bays.Add(new[] { ci.x, ci.y, nrm.x, nrm.y, dn.x, dn.y, len });
                }
            }
        }
        // per bay: a flat half ring of 10 segments on the roof floor, arced from along the wall to outward
        int RoofBattery(Mb st, List<float[]> bays)
        {
            foreach (var bay in bays)
            {
                // The outer radius is 0.38 of the parapet length, capped at 1.3, and the ring is
                // 0.3 wide; for len=2, ro=0.76 and ri=0.46.
                float ro = Mathf.Min(1.3f, bay[6] * 0.38f), ri = ro - 0.3f;
                Vector2 o = new Vector2(bay[2], bay[3]);       // crest -> outer
                Vector2 d = new Vector2(bay[4], bay[5]);       // along the wall
                // The ring center is pushed 0.2 along o from the bay point.
                Vector2 cen = new Vector2(bay[0], bay[1]) + o * 0.2f;
                for (int si = 0; si < 10; si++)
                {
                    // Ten segments cover half a turn: angle 0 points along d, π/2 along o, and π
                    // along -d.
                    float a0 = Mathf.PI * si / 10f, a1 = Mathf.PI * (si + 1) / 10f;
                    Vector2 e0 = d * Mathf.Cos(a0) + o * Mathf.Sin(a0), e1 = d * Mathf.Cos(a1) + o * Mathf.Sin(a1);
                    // All ring points sit 0.06 above RF.
                    Vector3 p0 = V(cen.x + ri * e0.x, RF + 0.06f, cen.y + ri * e0.y);
                    Vector3 a = V(cen.x + ro * e0.x, RF + 0.06f, cen.y + ro * e0.y);
                    Vector3 b = V(cen.x + ro * e1.x, RF + 0.06f, cen.y + ro * e1.y);
                    Vector3 p1 = V(cen.x + ri * e1.x, RF + 0.06f, cen.y + ri * e1.y);
                    st.Face(p0, p1, b, a, Vector3.up, Vector3.right, Vector3.forward);
                    Vector3 tt = Vector3.up * 0.06f;
                    // The outer and inner rims are 0.06 tall; each segment's rim uses its starting
                    // direction e0 as the normal.
                    st.Face(a, b, b - tt, a - tt, V(e0.x, 0, e0.y), Vector3.right, Vector3.up);
                    st.Face(p1, p0, p0 - tt, p1 - tt, V(-e0.x, 0, -e0.y), Vector3.right, Vector3.up);
                }
            }
            // The count covers every entry in the list, including any added before this call.
            return bays.Count;
        }
    }
}
