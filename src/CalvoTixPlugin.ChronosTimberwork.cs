using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        private static void ChFace(List<List<SnPv>> l, Vector3 n, ChUv f, params Vector3[] c)
        {
            var v = new List<SnPv>(c.Length);
            // Corners may come in either winding. When their turn disagrees with n they are
            // emitted reversed, so every face is wound the same way relative to its normal. At
            // least three corners are needed, and collinear ones count as disagreeing.
            bool o = Vector3.Dot(Vector3.Cross(c[1] - c[0], c[2] - c[0]), n) > 0f;
            for (int i = 0; i < c.Length; i++)
            {
                var p = c[o ? i : c.Length - 1 - i];
                v.Add(new SnPv { p = p, n = n, u = f(p) });
            }
            l.Add(v);
        }

        private static void ChBoxP(List<List<SnPv>> l, Vector3 lo, Vector3 hi, ChUv f)
        {
            // Corners may be passed in any order.
            var a = Vector3.Min(lo, hi); var b = Vector3.Max(lo, hi);
            ChFace(l, Vector3.forward, f, new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(a.x, b.y, b.z));
            ChFace(l, Vector3.back, f, new Vector3(a.x, a.y, a.z), new Vector3(b.x, a.y, a.z), new Vector3(b.x, b.y, a.z), new Vector3(a.x, b.y, a.z));
            ChFace(l, Vector3.right, f, new Vector3(b.x, a.y, a.z), new Vector3(b.x, b.y, a.z), new Vector3(b.x, b.y, b.z), new Vector3(b.x, a.y, b.z));
            ChFace(l, Vector3.left, f, new Vector3(a.x, a.y, a.z), new Vector3(a.x, b.y, a.z), new Vector3(a.x, b.y, b.z), new Vector3(a.x, a.y, b.z));
            ChFace(l, Vector3.up, f, new Vector3(a.x, b.y, a.z), new Vector3(b.x, b.y, a.z), new Vector3(b.x, b.y, b.z), new Vector3(a.x, b.y, b.z));
            ChFace(l, Vector3.down, f, new Vector3(a.x, a.y, a.z), new Vector3(b.x, a.y, a.z), new Vector3(b.x, a.y, b.z), new Vector3(a.x, a.y, b.z));
        }

        // Render-only planking for one slab: strips along `ax`, each with a random texture row that differs
        // from its neighbour's and a random offset along the strip.
        private static void ChBoards(List<List<SnPv>> l, Vector3 o, Vector3 ax, Vector3 ay, float la, float lb, Vector3 n, int seed)
        {
            // A fixed seed gives the same layout on every build.
            var r = new System.Random(seed);
            int cols = Mathf.Max(1, Mathf.RoundToInt(lb / 0.15f));
            float sw = lb / cols;
            int prev = -1;
            for (int i = 0; i < cols; i++)
            {
                int sh = r.Next(8);
                // Adding 3 modulo 8 always lands on another row, so neighbouring strips never
                // share a texture row.
                if (sh == prev) sh = (sh + 3) % 8;
                prev = sh;
                float start = (float)r.NextDouble() * 2.4f;
                // The texture has eight rows. The small inset keeps sampling from bleeding into
                // the next row.
                float v0 = (sh + 0.012f) / 8f, v1 = (sh + 0.988f) / 8f;
                // The texture repeats every 2.4 m along the strip. start 1.2 and la 3.0 give 0.5
                // to 1.75, so values above 1 rely on the texture wrapping.
                float a = start / 2.4f, b = (start + la) / 2.4f;
                var p0 = o + ay * (i * sw); var p1 = o + ax * la + ay * (i * sw);
                var p2 = o + ax * la + ay * ((i + 1) * sw); var p3 = o + ay * ((i + 1) * sw);
                var uv = new Vector2[] { new Vector2(v0, a), new Vector2(v0, b), new Vector2(v1, b), new Vector2(v1, a) };
                var p = new [] { p0, p1, p2, p3 };
                var verts = new List<SnPv>(4);
                bool flip = Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), n) > 0f;
                // Same winding rule as ChFace, with the UVs reordered along with their corners.
                for (int k = 0; k < 4; k++) { int ki = flip ? k : 3 - k; verts.Add(new SnPv { p = p[ki], n = n, u = uv[ki] }); }
                l.Add(verts);
            }
        }

        // Exterior bottom/side skin: strips run along the length, ~20 cm wide each.
        // `ax` toward the long end of the strip, `ay` is off it, `n` is the face normal.
        private static void ChHullBoards(List<List<SnPv>> l, Vector3 o, Vector3 ax, Vector3 ay, float la, float lb, Vector3 n, int seed)
        {
            var r = new System.Random(seed);
            // The strip count is rounded, never below one, and the width stretched to fill lb: lb
            // = 0.93 gives 5 strips of 0.186.
            int cols = Mathf.Max(1, Mathf.RoundToInt(lb / 0.2f));
            float sw = lb / cols;
            int prev = -1;
            for (int i = 0; i < cols; i++)
            {
                int sh = r.Next(8);
                if (sh == prev) sh = (sh + 3) % 8;
                prev = sh;
                float start = (float)r.NextDouble() * 3.2f;
                float v0 = (sh + 0.015f) / 8f, v1 = (sh + 0.985f) / 8f;
                float a = start / 3.2f, b = (start + la) / 3.2f;
                var p0 = o + ay * (i * sw); var p1 = o + ax * la + ay * (i * sw);
                var p2 = o + ax * la + ay * ((i + 1) * sw); var p3 = o + ay * ((i + 1) * sw);
                // Unlike ChBoards, the length runs along u here and the row along v.
                var uv = new Vector2[] { new Vector2(a, v0), new Vector2(b, v0), new Vector2(b, v1), new Vector2(a, v1) };
                var p = new [] { p0, p1, p2, p3 };
                var verts = new List<SnPv>(4);
                bool flip = Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), n) > 0f;
                for (int k = 0; k < 4; k++) { int ki = flip ? k : 3 - k; verts.Add(new SnPv { p = p[ki], n = n, u = uv[ki] }); }
                l.Add(verts);
            }
        }

        // A beam from a to b with a rectangular section (`hs` half-width along `side`, `ht` half-height).
        private static void ChBar(Mb m, Vector3 a, Vector3 b, Vector3 side, float hs, float ht)
        {
            var ax = (b - a).normalized;
            // side must not be parallel to a→b, or h collapses to zero and the section goes flat.
            var h = Vector3.Cross(ax, side).normalized;
            var s1 = side.normalized * hs; var h1 = h * ht;
            var t = new[] { a - s1 - h1, a + s1 - h1, a + s1 + h1, a - s1 + h1 };
            var u = new[] { b - s1 - h1, b + s1 - h1, b + s1 + h1, b - s1 + h1 };
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                // Each side face's outward direction is taken from its edge midpoint relative to
                // the beam's axis.
                var outc = ((t[i] + t[j]) * 0.5f - a).normalized;
                m.Face(t[i], t[j], u[j], u[i], outc, ax, Vector3.Cross(outc, ax));
            }
            m.Face(t[0], t[1], t[2], t[3], -ax, side, h);
            m.Face(u[0], u[1], u[2], u[3], ax, side, h);
        }

        private static void ChWindowWood(Mb m, Vector3 c, Vector3 along, Vector3 into, float hw, float z0, float z1, float back)
        {
            // s runs along the wall, d into it, and z is added to c along z. 0.028 is the width of
            // each casing member.
            Func<float, float, float, Vector3> P = (s, d, z) => c + along * s + into * d + Vector3.forward * z;
            // the four casing members around the glass
            m.Timber(P(-hw - 0.028f, -back, z0 - 0.028f), P(-hw, 0.025f, z1 + 0.028f));
            m.Timber(P(hw, -back, z0 - 0.028f), P(hw + 0.028f, 0.025f, z1 + 0.028f));
            m.Timber(P(-hw, -back, z1), P(hw, 0.025f, z1 + 0.028f));
            m.Timber(P(-hw, -back, z0 - 0.028f), P(hw, 0.025f, z0));
            // the jambs
            m.Timber(P(-hw - 0.028f - 0.075f, 0f, z0 - 0.028f), P(-hw - 0.028f, 0.020f, z1 + 0.028f));
            m.Timber(P(hw + 0.028f, 0f, z0 - 0.028f), P(hw + 0.028f + 0.075f, 0.020f, z1 + 0.028f));
            // the apron: a proud head piece along the top of the casing
            m.Timber(P(-hw - 0.028f - 0.075f - 0.03f, 0f, z1 + 0.028f),
                     P(hw + 0.028f + 0.075f + 0.03f, 0.026f, z1 + 0.028f + 0.075f));
            // the sill under the casing
            m.Timber(P(-hw - 0.028f - 0.075f - 0.05f, 0f, z0 - 0.028f - 0.035f),
                     P(hw + 0.028f + 0.075f + 0.05f, 0.07f, z0 - 0.028f));
            // the plinth below the sill
            m.Timber(P(-hw - 0.028f - 0.075f, 0f, z0 - 0.028f - 0.12f),
                     P(hw + 0.028f + 0.075f, 0.018f, z0 - 0.028f - 0.035f));
        }

        // A gangplank collider: one box spanning low→high, `width` wide and `thick` thick.
        private static void ChRamp(Transform parent, string name, Vector3 low, Vector3 high, float width, float thick)
        {
            var d = high - low; float len = d.magnitude;
            // Too short to orient, and it avoids dividing by a near-zero length.
            if (len < 0.01f) return;
            d /= len;
            // z is up here. If low→high runs straight along z, right and up come out zero and the
            // rotation has no valid basis.
            var right = Vector3.Cross(Vector3.forward, d).normalized; // horizontal, across the ramp
            var up = Vector3.Cross(d, right);                         // the ramp's own normal
            // Keeps the walking face toward +z whichever way the cross product turned out.
            if (up.z < 0f) up = -up;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.LookRotation(d, up);
            // Dropped by half the thickness so the top face, not the centre, lies on the low→high
            // line.
            go.transform.localPosition = (low + high) * 0.5f - up * (thick * 0.5f);
            // LookRotation maps local z to d and local y to up, so the size reads width across,
            // then thickness, then length.
            var c = go.AddComponent<BoxCollider>(); c.size = new Vector3(width, thick, len);
        }

        // Roof timbers from y0 to y1: the wall plates on both sides, the ridge beam and a rafter pair at every
        // `truss` height. `upperOnly` leaves out the extra plate, braces and boards of the lower level.
        private static void ChRoofBeams(Mb m, float k, float y0, float y1, float[] truss, bool upperOnly = false)
        {
            foreach (float sx in new[] { -1f, 1f })
                m.Box(new Vector3(sx * 3.83f * k, y0, 4.68f), new Vector3(sx * 3.97f * k, y1, 5.05f));
            // the ridge beam
            m.Box(new Vector3(-0.07f, y0, 6.09f), new Vector3(0.07f, y1, 6.44f));
            if (!upperOnly) m.Box(new Vector3(-0.07f, y0, 5.3f), new Vector3(0.07f, y1, 5.52f));
            for (int bIx = 0; bIx < truss.Length; bIx++)
            {
                float t = truss[bIx];
                foreach (float sx in new[] { -1f, 1f })
                {
                    // z is up. Each rafter runs from the eave at z 4.93 to the ridge at z 6.285,
                    // at the truss's y position.
                    ChBar(m, new Vector3(sx * 3.96f * k, t, 4.93f), new Vector3(0f, t, 6.285f), Vector3.up, 0.07f, 0.095f);
                    // a lower brace on the inner trusses
                    if (!upperOnly && bIx > 0 && bIx < truss.Length - 1)
                        ChBar(m, new Vector3(sx * 3.96f * k, t, 4.785f), new Vector3(0f, t, 5.41f), Vector3.up, 0.03f, 0.08f);
                }
                // a board midway between two trusses
                if (!upperOnly && bIx + 1 < truss.Length)
                {
                    // Trusses at 2 and 3 give a board spanning y 2.41 to 2.59.
                    float lx = (t + truss[bIx + 1]) * 0.5f;
                    m.Box(new Vector3(-0.04f, lx - 0.09f, 5.52f), new Vector3(0.04f, lx + 0.09f, 6.26f));
                }
            }
        }

        // The floor joists, clipped where they would cross the hatch well (x0, y0, x1, y1 in plan).
        private static void ChJoists(Mb m, float k, float y0, float y1, Vector4 well)
        {
            // A well with x1 not above x0 cuts nothing. The bounds are strict, so a point on the
            // well's edge is not cut.
            bool Cut(float x, float y) => well.z > well.x && x > well.x && x < well.z && y > well.y && y < well.w;
            // the two long joists, shortened to stop at the well when it lies in their path
            foreach (float sx in new[] { -1.775f * k, 1.755f * k })
            {
                float jy0 = y0; float jy1 = y1;
                // Only the well's mid-line is tested. A cut joist ends at the well's near edge,
                // and no piece is built past the far side.
                if (Cut(sx, (well.y + well.w) * 0.5f)) jy1 = Mathf.Min(jy1, well.y);
                m.Timber(new Vector3(sx - 0.055f, jy0, 2.38f), new Vector3(sx + 0.055f, jy1, 2.63f));
            }
            // cross joists every metre; those over the well are split on either side of it
            for (float bz = y0 + 0.745f; bz < y1 - 0.1f; bz++)
            {
                // The ±0.065 half-depth is included, so a joist that only grazes the well is split
                // too.
                if (well.z > well.x && bz + 0.065f > well.y && bz - 0.065f < well.w)
                {
                    // Each side piece is built only if more than 5 cm of it would remain.
                    if (well.x > -3.96f * k + 0.05f)
                        m.Timber(new Vector3(-3.96f * k, bz - 0.065f, 2.45f), new Vector3(well.x, bz + 0.065f, 2.63f));
                    if (well.z < 3.95f * k - 0.05f)
                        m.Timber(new Vector3(well.z, bz - 0.065f, 2.45f), new Vector3(3.95f * k, bz + 0.065f, 2.63f));
                }
                else
                    m.Timber(new Vector3(-3.96f * k, bz - 0.065f, 2.45f), new Vector3(3.95f * k, bz + 0.065f, 2.63f));
            }
        }
    }
}
