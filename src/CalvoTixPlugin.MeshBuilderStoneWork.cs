/*
 * Builds procedural meshes and the small parts around them for a game plugin. The builder methods
 * each append vertices, normals, UVs and triangle indices to the same four lists; Mesh packs
 * whatever has been added so far into a Unity Mesh, and Make wraps that mesh in a GameObject under
 * a parent. The UV rewriters (Plank, GrainLog, MapUVFrom) note the vertex count before geometry is
 * added and then change only the vertices added after it, so they must run straight after the
 * geometry they retexture. StoneWork lays coursed blocks into randomly chosen builders, SnSoup
 * gathers polygons into its own lists, TkApi forwards calls to TamarackApi, and TamarackSaw
 * animates a saw while it is working.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using TamarackIsland;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        private sealed partial class Mb
        {
            // A box laid as a beam along its longest side, so its faces and ends are drawn from the atlas the way a beam's are.
            public void AtlasBox(Vector3 lo, Vector3 hi, Rect[] faces, Rect[] ends, float perM, System.Random rnd)
            {
                // Min and Max sort the corners so lo and hi may be given in any order; d is the
                // size and mid the centre.
                Vector3 mn = Vector3.Min(lo, hi), mx = Vector3.Max(lo, hi), d = mx - mn, mid = (mn + mx) * 0.5f;
                // A box under a millimetre thick on any axis adds nothing.
                if (d.x < 0.001f || d.y < 0.001f || d.z < 0.001f) return;
                // The beam runs along the longest axis, with ties going to x first and then to z
                // over y. For a 2 × 0.3 × 0.2 box it runs from mn.x to mx.x through the centre,
                // with half-extents 0.15 up and 0.1 forward.
                if (d.x >= d.y && d.x >= d.z)
                    AtlasBeam(new Vector3(mn.x, mid.y, mid.z), new Vector3(mx.x, mid.y, mid.z), Vector3.up * (d.y * 0.5f), Vector3.forward * (d.z * 0.5f), faces, ends, perM, rnd);
                else if (d.z >= d.y)
                    AtlasBeam(new Vector3(mid.x, mid.y, mn.z), new Vector3(mid.x, mid.y, mx.z), Vector3.up * (d.y * 0.5f), Vector3.right * (d.x * 0.5f), faces, ends, perM, rnd);
                else
                    AtlasBeam(new Vector3(mid.x, mn.y, mid.z), new Vector3(mid.x, mx.y, mid.z), Vector3.forward * (d.z * 0.5f), Vector3.right * (d.x * 0.5f), faces, ends, perM, rnd);
            }

            // A deck of boards running along x (or z with longZ), each board with its own top, bottom and end pieces of the atlas;
            // only the outermost boards show a side.
            public void AtlasDeck(Vector3 lo, Vector3 hi, bool longZ, float boardW, PierWood pw, System.Random rnd)
            {
                Vector3 mn = Vector3.Min(lo, hi), mx = Vector3.Max(lo, hi);
                // Deck thickness comes only from y; the boards always lie flat.
                float thick = mx.y - mn.y;
                if (thick < 0.001f) return;
                Vector3 along = longZ ? Vector3.forward : Vector3.right;
                Vector3 across = longZ ? Vector3.right : Vector3.forward;
                float length = longZ ? mx.z - mn.z : mx.x - mn.x;
                // start and width measure the across direction, which is split into boards.
                float start = longZ ? mn.x : mn.z;
                float width = (longZ ? mx.x : mx.z) - start;
                if (length < 0.001f || width < 0.001f) return;
                // boardW is floored at 5 cm so a tiny or zero value cannot divide by zero or make
                // huge counts. For example, width 1.0 and boardW 0.15 gives 6.67, which rounds to
                // 7 boards of about 0.143 m each.
                int boards = Mathf.Max(1, Mathf.RoundToInt(width / Mathf.Max(0.05f, boardW)));
                float bw = width / boards;
                Vector3 up = Vector3.up * thick;
                for (int k = 0; k < boards; k++)
                {
                    float s = start + bw * k;
                    // o is the board's low corner: bottom of the deck, start of its length, and
                    // the board's own offset across.
                    Vector3 o = longZ ? new Vector3(s, mn.y, mn.z) : new Vector3(mn.x, mn.y, s);
                    Rect top = PickRect(pw.top, rnd);
                    // The ends get the top rect's height spread over the board's length as their
                    // per-metre scale. For example, a 0.5-high rect on a 4 m board gives 0.125.
                    float endPerM = top.height / length;
                    WinFace(o + up, along * length, across * bw, Vector3.up, PierWindow(top, length, bw, 0f, rnd));
                    WinFace(o, along * length, across * bw, Vector3.down, PierWindow(PickRect(pw.bottom, rnd), length, bw, 0f, rnd));
                    // The two end pieces sit at o and o + along·length with outward normals, and
                    // each is sized board width by deck thickness.
                    WinFace(o, across * bw, up, -along, PierWindow(PickRect(pw.end, rnd), bw, thick, endPerM, rnd));
                    WinFace(o + along * length, across * bw, up, along, PierWindow(PickRect(pw.end, rnd), bw, thick, endPerM, rnd));
                    // Only the first and last boards get side faces, so no faces are built between
                    // neighbouring boards.
                    if (k == 0) WinFace(o, along * length, up, -across, PierWindow(PickRect(pw.side, rnd), length, thick, 0f, rnd));
                    if (k == boards - 1) WinFace(o + across * bw, along * length, up, across, PierWindow(PickRect(pw.side, rnd), length, thick, 0f, rnd));
                }
            }

            // A round pile from a to b: its bark wrapped once around, and a cap of end grain on each end.
            public void AtlasPile(Vector3 a, Vector3 b, float r, int sides, PierWood pw, System.Random rnd)
            {
                Vector3 axis = b - a;
                float len = axis.magnitude;
                // Checking the length before dividing keeps the normalisation from dividing by
                // zero; fewer than three sides cannot form a ring.
                if (len < 0.001f || sides < 3) return;
                axis /= len;
                // Near-vertical axes cross with right instead of up, so the cross product never
                // shrinks toward zero. u and v then form a unit basis square to the axis.
                Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 v = Vector3.Cross(axis, u);
                Vector3[] bottom = new Vector3[sides], top = new Vector3[sides];
                float[] us = new float[sides];
                // The bark window is sized to the pile's length by its circumference.
                Rect bark = PierWindow(PickRect(pw.pile, rnd), len, 2f * Mathf.PI * r, pw.pilePerM, rnd);
                for (int k = 0; k < sides; k++)
                {
                    // The half-step offset puts vertices between the basis directions. With 4
                    // sides they sit at 45°, 135°, 225° and 315°.
                    float ang = (k + 0.5f) * 2f * Mathf.PI / sides;
                    Vector3 off = (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * r;
                    bottom[k] = a + off;
                    top[k] = b + off;
                    // u runs out from xMin to xMax at the halfway vertex and back again, so the
                    // wrap from the last vertex to the first meets matching values. With 6 sides
                    // the fractions of the width are 0, 1/3, 2/3, 1, 2/3 and 1/3.
                    us[k] = bark.xMin + bark.width * (1f - Mathf.Abs(2f * k / sides - 1f));
                }
                for (int k = 0; k < sides; k++)
                {
                    // k1 wraps to 0 so the last quad closes the ring.
                    int k1 = (k + 1) % sides;
                    // The face normal points from the axis start to the middle of the face's
                    // bottom edge, which is radially outward.
                    Vector3 n = ((bottom[k] + bottom[k1]) * 0.5f - a).normalized;
                    FaceUV(bottom[k], bottom[k1], top[k1], top[k], n, new Vector2(us[k], bark.yMin), new Vector2(us[k1], bark.yMin), new Vector2(us[k1], bark.yMax), new Vector2(us[k], bark.yMax));
                }
                foreach (bool atTop in new[] { false, true })
                {
                    Vector3[] ring = atTop ? top : bottom;
                    Vector3 c = atTop ? b : a;
                    Vector3 n = atTop ? axis : -axis;
                    Rect cap = PickRect(pw.cap, rnd);
                    // Cap UVs project each rim point onto u and v, divided by the radius, so the
                    // rim lands within 0.35 of the rect's size around its centre and stays inside
                    // the rect.
                    Func<Vector3, Vector2> capUv = q => new Vector2(cap.center.x + Vector3.Dot(q - c, u) / r * cap.width * 0.35f, cap.center.y + Vector3.Dot(q - c, v) / r * cap.height * 0.35f);
                    // The cap is fanned from ring[0], which gives sides − 2 triangles per end.
                    for (int k = 1; k + 1 < sides; k++)
                        TriUV(ring[0], ring[k], ring[k + 1], n, capUv(ring[0]), capUv(ring[k]), capUv(ring[k + 1]));
                }
            }

            // An ellipsoid around c with radii r, in seg slices and rings bands.
            public void Ball(Vector3 c, Vector3 r, int seg, int rings)
            {
                // At least 3 slices and 2 bands are needed for a closed surface.
                if (seg < 3 || rings < 2) return;
                // Each row has seg + 1 vertices because the seam column is repeated, so u can
                // reach 1 without wrapping back to 0.
                int first = _v.Count, row = seg + 1;
                for (int i = 0; i <= rings; i++)
                {
                    float q = Mathf.PI * i / rings;
                    // q sweeps from 0 to π, so y goes from −1 at the bottom pole to +1 at the top.
                    // s is the ring's radius factor, which is 0 at both poles.
                    float y = -Mathf.Cos(q), s = Mathf.Sin(q);
                    for (int j = 0; j <= seg; j++)
                    {
                        // j % seg gives the last column an angle of exactly 0, so the seam
                        // vertices match the first column's positions.
                        float h = j % seg * Mathf.PI * 2f / seg;
                        Vector3 p = new Vector3(Mathf.Cos(h) * s, y, Mathf.Sin(h) * s);
                        _v.Add(c + Vector3.Scale(p, r));
                        // The normal is the unit-sphere point divided by the radii on each axis,
                        // as an ellipsoid's normal needs. The 0.001 floor keeps a zero radius from
                        // dividing by zero.
                        _n.Add(new Vector3(p.x / Mathf.Max(0.001f, r.x), p.y / Mathf.Max(0.001f, r.y), p.z / Mathf.Max(0.001f, r.z)).normalized);
                        _uv.Add(new Vector2((float)j / seg, (float)i / rings));
                    }
                }
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < seg; j++)
                    {
                        // m is a vertex in this ring and o is the one above it in the next ring;
                        // each cell becomes two triangles.
                        int m = first + i * row + j, o = m + row;
                        _t.Add(m); _t.Add(o); _t.Add(m + 1);
                        _t.Add(m + 1); _t.Add(o); _t.Add(o + 1);
                    }
            }

            // A timber whose UVs run u along its length (one unit per 'along' metres) and v from v0 to v1 across its widest side.
            public void Plank(Vector3 lo, Vector3 hi, float along, float u0, float v0, float v1)
            {
                Vector3 mn = Vector3.Min(lo, hi), d = Vector3.Max(lo, hi) - mn;
                // The count before Timber marks where the vertices to retexture begin. If Timber
                // adds none, the box was degenerate and nothing is changed.
                int first = _v.Count;
                Timber(lo, hi);
                if (_v.Count == first) return;
                // ax is the longest axis, with ties to x and then to y; wide is the larger of the
                // other two sizes.
                int ax = d.x >= d.y && d.x >= d.z ? 0 : d.y >= d.z ? 1 : 2;
                float wide = Mathf.Max(d[(ax + 1) % 3], d[(ax + 2) % 3]);
                // Each group of four added vertices is treated as one face, and its normal is read
                // from the group's first vertex.
                for (int f = first; f + 3 < _v.Count; f += 4)
                {
                    Vector3 n = _n[f];
                    int na = Mathf.Abs(n.x) > 0.5f ? 0 : Mathf.Abs(n.y) > 0.5f ? 1 : 2;
                    // On end faces, whose normal is along ax, u and v take the two other axes. On
                    // side faces u runs along ax and v takes the one remaining axis, found as 3 −
                    // ax − na. With x longest, the top face gets u on x and v on z, and the x end
                    // gets u on z and v on y.
                    int vi = na == ax ? (ax + 1) % 3 : 3 - ax - na;
                    int ui = na == ax ? (ax + 2) % 3 : ax;
                    for (int k = f; k < f + 4; k++)
                    {
                        Vector3 p = _v[k];
                        // u counts 'along' metres from the minimum corner. v stretches so the
                        // widest span maps exactly from v0 to v1, and the 0.0001 floor prevents a
                        // division by zero.
                        _uv[k] = new Vector2(u0 + (p[ui] - mn[ui]) / along, v0 + (v1 - v0) * (p[vi] - mn[vi]) / Mathf.Max(0.0001f, wide));
                    }
                }
            }

            // A log whose UVs run u0..u1 along its length and v0..v1 around it.
            public void GrainLog(Vector3 a, Vector3 b, float r, int sides, float u0, float u1, float v0, float v1)
            {
                // Only the vertices Log adds are retextured; if it adds none, the method returns.
                int first = _v.Count;
                Log(a, b, r, sides);
                if (_v.Count == first) return;
                Vector3 axis = b - a;
                float len = axis.magnitude;
                axis /= len;
                // side uses the same helper choice as AtlasPile and serves as the reference
                // direction around the log.
                Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                for (int k = first; k < _v.Count; k++)
                {
                    Vector3 p = _v[k] - a;
                    // t is the distance along the axis, and radial is the part of the offset
                    // square to it.
                    float t = Vector3.Dot(p, axis);
                    Vector3 radial = p - axis * t;
                    // s is the cosine between the radial direction and side, and is 0 for points
                    // on the axis such as cap centres.
                    float s = radial.sqrMagnitude > 1e-08f ? Vector3.Dot(radial.normalized, side) : 0f;
                    // v maps s from −1..1 onto v0..v1, so the two faces opposite across side get
                    // v0 and v1 and a point square to it gets the midpoint. Clamp01 keeps u within
                    // u0..u1.
                    _uv[k] = new Vector2(Mathf.Lerp(u0, u1, Mathf.Clamp01(t / len)), Mathf.Lerp(v0, v1, 0.5f + 0.5f * s));
                }
            }

            /// <summary>
            /// Replaces the UVs of every vertex from index from onward with f(position, normal);
            /// pass the vertex count taken before adding the geometry.
            /// </summary>
            public void MapUVFrom(int from, Func<Vector3, Vector3, Vector2> f)
            {
                for (int k = from; k < _v.Count; k++) _uv[k] = f(_v[k], _n[k]);
            }

            public Mesh Mesh(string name)
            {
                Mesh mesh = new Mesh { name = "calvotix " + name };
                // A 16-bit index buffer cannot address more than 65535 vertices, so above 65000
                // the mesh switches to 32-bit indices.
                if (_v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(_v);
                mesh.SetNormals(_n);
                mesh.SetUVs(0, _uv);
                mesh.SetTriangles(_t, 0);
                mesh.RecalculateBounds();
                return mesh;
            }

            /// <summary>
            /// An empty builder creates no object. SetParent with false keeps the vertices in the
            /// parent's local space, and the mesh and material are assigned as shared.
            /// </summary>
            public void Make(Transform parent, string name, Material mat)
            {
                if (_v.Count == 0) return;
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = Mesh(name);
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }

        // Coursed stonework: courses of random height between forced levels, blocks of random length laid into random meshes.
        private sealed class StoneWork
        {
            /// <summary>
            /// Each block goes into one of these builders at random, so blocks are spread across
            /// several meshes.
            /// </summary>
            private readonly Mb[] _m;
            private readonly System.Random _r;
            /// <summary>
            /// A 12 mm gap is left between courses and between blocks in a run.
            /// </summary>
            public const float Joint = 0.012f;
            /// <summary>
            /// Each entry is a course's bottom and its top less the joint.
            /// </summary>
            public readonly List<float[]> Courses = new List<float[]>();
            /// <summary>
            /// A fixed seed repeats the same layout on every build.
            /// </summary>
            public StoneWork(Mb[] stones, int seed) { _m = stones; _r = new System.Random(seed); }
            public float Rnd(float a, float b) { return a + (b - a) * (float)_r.NextDouble(); }
            public float Depth() { return Rnd(0.02f, 0.05f); }

            public void Lay(float y0, float y1, params float[] forced)
            {
                // The forced levels are copied and sorted so they can be consumed in rising order.
                List<float> stops = new List<float>(forced);
                stops.Sort();
                int next = 0;
                float y = y0;
                // Laying stops when less than 4 cm remains.
                while (y < y1 - 0.04f)
                {
                    float top = y + Rnd(0.12f, 0.24f);
                    while (next < stops.Count && stops[next] <= y + 0.001f) next++;
                    // A course ending within 7 cm below the next forced level, or past it, is
                    // snapped to that level. For example, from 0.35 with a 0.12 draw the top would
                    // be 0.47, which is above 0.43, so with a level at 0.5 the course ends at 0.5.
                    if (next < stops.Count && top > stops[next] - 0.07f) { top = stops[next]; next++; }
                    // A top within 7 cm of y1, or past it, is stretched or cut to y1, so no sliver
                    // course is left.
                    if (top > y1 - 0.07f) top = y1;
                    Courses.Add(new[] { y, top - Joint });
                    // The next course starts at the full top; only the recorded top is lowered,
                    // which leaves the joint.
                    y = top;
                }
            }

            /// <summary>
            /// Finds the course whose bottom is within 2 mm of y and returns −1 if there is none.
            /// Snapped forced levels become course bottoms, so they can be found this way.
            /// </summary>
            public int CourseAt(float y)
            {
                for (int k = 0; k < Courses.Count; k++)
                    if (Mathf.Abs(Courses[k][0] - y) < 0.002f) return k;
                return -1;
            }

            public void Block(Vector3 lo, Vector3 hi)
            {
                _m[_r.Next(_m.Length)].Box(Vector3.Min(lo, hi), Vector3.Max(lo, hi));
            }

            public void Run(Vector3 c, Vector3 along, Vector3 outw, float from, float to, float y0, float y1)
            {
                // Heights come only from y0 and y1, so any height in c is dropped.
                c.y = 0f;
                float s = from;
                // A gap of 6 cm or less at the end is left empty.
                while (to - s > 0.06f)
                {
                    float w = Rnd(0.18f, 0.55f);
                    // Blocks are 18–55 cm long, and about one in eight is 55–80 cm.
                    if (_r.NextDouble() < 0.12) w = Rnd(0.55f, 0.8f);
                    // A leftover under 14 cm is absorbed into this block. For example, from 0 to 1
                    // with s = 0.7 and w = 0.2, only 0.1 would remain, so w becomes 0.3.
                    if (to - (s + w) < 0.14f) w = to - s;
                    // Each block starts 1 cm back from the line along −outw and stands 2–5 cm
                    // proud, so the faces vary in depth.
                    Block(c + along * s - outw * 0.01f + Vector3.up * y0, c + along * (s + w) + outw * Depth() + Vector3.up * y1);
                    s += w + Joint;
                }
            }
        }

        /// <summary>
        /// Holds a box from lo to hi and a pl array; Misses compares a polygon's axis-aligned
        /// bounds with the box alone.
        /// </summary>
        private sealed class SnReg
        {
            public Vector4[] pl;
            public Vector3 lo;
            public Vector3 hi;
            // true when the polygon's bounds lie wholly outside the region's box
            public bool Misses(List<SnPv> poly)
            {
                // The polygon must have at least one point, since poly[0] seeds the bounds.
                Vector3 mn = poly[0].p, mx = mn;
                for (int k = 1; k < poly.Count; k++) { mn = Vector3.Min(mn, poly[k].p); mx = Vector3.Max(mx, poly[k].p); }
                return mx.x < lo.x || mn.x > hi.x || mx.y < lo.y || mn.y > hi.y || mx.z < lo.z || mn.z > hi.z;
            }
        }

        private sealed class SnSoup
        {
            public int Tris { get { return T.Count / 3; } }
            /// <summary>
            /// Each polygon gets its own vertices, which are never shared with other polygons.
            /// </summary>
            public void Add(List<SnPv> poly)
            {
                // Null polygons and those with fewer than 3 points are skipped.
                if (poly == null || poly.Count < 3) return;
                int first = V.Count;
                foreach (SnPv pv in poly)
                {
                    V.Add(pv.p);
                    // Zero-length normals become up, so no NaN normal reaches the mesh.
                    N.Add(pv.n.sqrMagnitude > 1e-08f ? pv.n.normalized : Vector3.up);
                    U.Add(pv.u);
                }
                // A polygon of n points becomes a fan of n − 2 triangles from its first vertex.
                for (int k = 1; k + 1 < poly.Count; k++) { T.Add(first); T.Add(first + k); T.Add(first + k + 1); }
            }
            public void AddAll(List<List<SnPv>> polys)
            {
                foreach (List<SnPv> poly in polys) Add(poly);
            }
            public Mesh Mesh(string name)
            {
                Mesh mesh = new Mesh { name = name };
                // Above 65000 vertices the mesh uses 32-bit indices, as in the builder's Mesh.
                if (V.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(V);
                mesh.SetNormals(N);
                mesh.SetUVs(0, U);
                mesh.SetTriangles(T, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> U = new List<Vector2>();
            public readonly List<int> T = new List<int>();
        }

        private sealed class SnHutX
        {
            public Transform t;
            public Matrix4x4 toLocal;
            public Vector2 c;
            public float py;
            public float fl;
        }

        private sealed class SnDoorX
        {
            public Transform t;
            public Vector2 o;
            public Vector2 n;
            public Vector2 tan;
            public float fl;
            public SnReg tunnel;
            public SnReg arch;
            /// <summary>
            /// Holds polygons in the same point list form that SnSoup.Add takes.
            /// </summary>
            public readonly List<List<SnPv>> leaf = new List<List<SnPv>>();
        }

        private sealed class SnSite
        {
            public SnHutX A;
            public SnHutX B;
            public SnHutX S;
            public SnHutX H4;
            public SnHutX U18;
            public SnDoorX dA;
            public SnDoorX dB;
            public SnDoorX dS;
            public Material paint;
            public float lpy;
            public float toB;
            public float L;
            public Mesh patchTwin;
            public Mesh patchStore;
            public Mesh linTwin;
            public Mesh linStore;
            public Mesh loft;
            public Mesh linLoft;
            public Mesh ceil;
            public SnReg[] wells;
            public readonly List<Vector3> winA = new List<Vector3>();
            public readonly List<Vector3> winHall = new List<Vector3>();
            public readonly List<Vector3> winLoft = new List<Vector3>();
            public readonly List<float> winAR = new List<float>();
            public readonly List<float> winHallR = new List<float>();
            public readonly List<float> winAD = new List<float>();
            public readonly List<float> winHallD = new List<float>();
            public readonly List<float> winLoftR = new List<float>();
            public readonly List<float> winLoftD = new List<float>();
            public string said = "";
        }

        /// <summary>
        /// Each wrapper is marked NoInlining, so its reference to TamarackApi stays inside that
        /// small method and is resolved only when the wrapper runs, not when its callers are
        /// compiled.
        /// </summary>
        static class TkApi
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static void Hook(System.Action<Transform, Transform> campBuilt, System.Action<string> takenDown)
            { TamarackApi.CampBuilt += campBuilt; TamarackApi.IslandTakenDown += takenDown; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static Transform CampRoot()
            { return TamarackApi.CampRoot; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static float Ground(float e, float n)
            { return TamarackApi.GroundHeight(e, n); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static Material Mat(string which)
            { return TamarackApi.CampMaterial(which); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static bool Tricorn(Transform figure)
            { return TamarackApi.Tricorn(figure); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static Vector2 Tile(string which)
            { return TamarackApi.CampTile(which); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static bool WheelPit(out Vector3 pit)
            { return TamarackApi.CampWheelPit(out pit); }
        }

        // ---------------- the Tamarack sawmill: mechanism ----------------
        // A GoPointerButton on the saw: using it with a held log bundle hands the bundle to the plugin to be sawn into lumber.
        // Returns false so the press is not swallowed.
        internal sealed class TamarackSaw : GoPointerButton
        {
            internal Transform drive;   // the drive wheel, the gear meshing with it, and the sash it works
            internal Transform gear;
            internal Transform sash;
            /// <summary>
            /// _until is the time the current run ends, and Working compares it with the current
            /// time.
            /// </summary>
            float _until;
            float _gearTurn;
            internal bool Working { get { return Time.time < _until; } }
            /// <summary>
            /// Work resets the end time to now plus seconds rather than adding to a run in
            /// progress.
            /// </summary>
            internal void Work(float seconds) { _until = Time.time + seconds; }
            public override void Start()
            {
                base.Start();
            }
            public override bool OnItemClick(PickupableItem heldItem)
            {
                // Exceptions are logged as warnings and do not escape, and the press still returns
                // false.
                try { if (Instance != null) Instance.TamarackSawTake(this, heldItem); }
                catch (Exception e) { if (Instance != null) Instance.Logger.LogWarning("Merchant Landholdings: the Tamarack saw - " + e.Message + "\n" + e.StackTrace); }
                return false;
            }
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (Working) return;   // not while it is running
                    if (activatingPointer != null && activatingPointer.GetHeldItem() != null) return;   // just laid the bundle: OnItemClick is cutting it
                    if (NotificationUi.instance != null)
                        NotificationUi.instance.ShowNotification("Hold a bundle of logs and use it on the saw:\nit is sawn into lumber, set out at the saw's west end.");
                }
                catch (Exception) { }
            }
            void Update()
            {
                if (!Working) return;
                // The drive turns 90° a second. The gear turns ratio times as fast the other way,
                // so at 1.6 it turns 144° a second.
                float turn = 90f * Time.deltaTime;
                _gearTurn -= turn * ratio;
                if (drive != null) drive.Rotate(0f, 0f, turn);          // the drive wheel
                if (gear != null) gear.Rotate(0f, 0f, -turn * ratio);   // the gear meshing with it
                // The sash follows the sine of the gear's total angle, so at ratio 1.6 it moves ±5
                // cm over a 2.5 s cycle. Its x and z are held at 0, and the parts stay where they
                // are when the run ends.
                if (sash != null) sash.localPosition = new Vector3(0f, stroke * Mathf.Sin(_gearTurn * Mathf.Deg2Rad), 0f);
            }

            internal float ratio = 1.6f;
            internal float stroke = 0.05f;
        }

        // A mesh builder for the Tamarack work whose UVs tile by world metres.

        internal sealed partial class TsMb
        {
            private readonly float _tile;
            private readonly float _tileV; // metres one texture tile spans along u, and along v
            /// <summary>
            /// With one size, u and v tile alike and are not swapped.
            /// </summary>
            public TsMb(float tileMetres) { _tile = tileMetres; _tileV = tileMetres; _turned = false; }
            public TsMb(float tileU, float tileV, bool turned) { _tile = tileU; _tileV = tileV; _turned = turned; }
            private readonly bool _turned;    // swaps u and v, so the grain runs the other way across the face
            /// <summary>
            /// UVs project the position onto the face's u and v axes and divide by the tile sizes.
            /// With a 2 m tile, a point 3 m along u gets u 1.5.
            /// </summary>
            private Vector2 Uv(Vector3 p, Vector3 u, Vector3 v)
            {
                Vector2 uv = _turned ? new Vector2(Vector3.Dot(p, v), Vector3.Dot(p, u)) : new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, v));
                return new Vector2(uv.x / _tile, uv.y / _tileV);
            }
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();
            public int Count { get { return _v.Count; } }
            internal static List<UnityEngine.Object> Own;

            // A timber: a box whose side faces take their u axis along its longest side, and whose end faces
            // take theirs across it.
            public void Timber(Vector3 lo, Vector3 hi)
            {
                Vector3 mn = Vector3.Min(lo, hi), mx = Vector3.Max(lo, hi), d = mx - mn;
                if (d.x < 0.001f || d.y < 0.001f || d.z < 0.001f) return;
                // L is the longest axis, with ties to x and then to y.
                Vector3 L = d.x >= d.y && d.x >= d.z ? Vector3.right : d.y >= d.z ? Vector3.up : Vector3.forward;
                // On side faces u runs along L. On end faces, whose normals lie along L, u is
                // right when the end faces up or down and up otherwise. For example, with L along
                // x the x ends get u = up and the top gets u = x.
                Func<Vector3, Vector3> U = (Vector3 n) => Mathf.Abs(Vector3.Dot(n, L)) > 0.5f ? Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up : L;
                Action<Vector3, Vector3, Vector3, Vector3, Vector3> f = (p0, p1, p2, p3, n) =>
                {
                    // v is the cross of the normal and u, so each face gets its own u, v and
                    // normal frame before being passed to Quad.
                    Vector3 a = U(n); Quad(p0, p1, p2, p3, n, a, Vector3.Cross(n, a));
                };
                f(new Vector3(mn.x, mx.y, mn.z), new Vector3(mn.x, mx.y, mx.z), new Vector3(mx.x, mx.y, mx.z), new Vector3(mx.x, mx.y, mn.z), Vector3.up);
                f(new Vector3(mn.x, mn.y, mn.z), new Vector3(mn.x, mn.y, mx.z), new Vector3(mx.x, mn.y, mx.z), new Vector3(mx.x, mn.y, mn.z), Vector3.down);
                f(new Vector3(mx.x, mn.y, mn.z), new Vector3(mx.x, mn.y, mx.z), new Vector3(mx.x, mx.y, mx.z), new Vector3(mx.x, mx.y, mn.z), Vector3.right);
                f(new Vector3(mn.x, mn.y, mn.z), new Vector3(mn.x, mn.y, mx.z), new Vector3(mn.x, mx.y, mx.z), new Vector3(mn.x, mx.y, mn.z), Vector3.left);
                f(new Vector3(mn.x, mn.y, mx.z), new Vector3(mx.x, mn.y, mx.z), new Vector3(mx.x, mx.y, mx.z), new Vector3(mn.x, mx.y, mx.z), Vector3.forward);
                f(new Vector3(mn.x, mn.y, mn.z), new Vector3(mx.x, mn.y, mn.z), new Vector3(mx.x, mx.y, mn.z), new Vector3(mn.x, mx.y, mn.z), Vector3.back);
            }
        }
    }
}
