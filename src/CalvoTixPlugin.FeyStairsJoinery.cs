using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>A masonry-ish arch head: half an ellipse over s0..s1 on the facade (or
        /// depth) axis at fA..fB on the other, springing from ySpring, rising to yTop.</summary>
        static void FeyArchHead(Mb m, bool alongX, float fA, float fB, float s0, float s1, float ySpring, float yTop)
        {
            Func<float, float, float, Vector3> P = (s, y, f) => alongX
                ? new Vector3(s, y, f) : new Vector3(f, y, s);
            Vector3 Ax = alongX ? Vector3.right : Vector3.forward;
            Vector3 Ty = alongX ? Vector3.forward : Vector3.right;
            // The values are ordered so fA and fB can be passed either way round.
            float f0 = Mathf.Min(fA, fB), f1 = Mathf.Max(fA, fB);
            float c = (s0 + s1) * 0.5f, r = (s1 - s0) * 0.5f, ay = yTop - ySpring;
            for (int side = 0; side < 2; side++)
            {
                List<Vector2> up = new List<Vector2>();
                for (int i = 0; i <= 8; i++)
                {
                    float th = Mathf.PI * 0.5f * i / 8;
                    // Each side is a quarter ellipse of nine points, running from the springing
                    // (th = 0, at s0 or s1) to the crown at c and yTop. For s0 = 0 and s1 = 1, the
                    // middle point (th = π/4) sits at s 0.146, 0.707 of the way up.
                    float s = side == 0 ? c - r * Mathf.Cos(th) : c + r * Mathf.Cos(th);
                    up.Add(new Vector2(s, ySpring + ay * Mathf.Sin(th)));
                }
                float sa = side == 0 ? s0 : s1;
                foreach (float f in new[] { f0, f1 })
                {
                    // The spandrel over each quarter is filled as a fan from the outer top corner
                    // to each arc segment, on both faces.
                    Vector3 corner = P(sa, yTop, f);
                    Vector3 nf = f == f0 ? -Ty : Ty;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 a = P(up[i].x, up[i].y, f), b = P(up[i + 1].x, up[i + 1].y, f);
                        m.Poly(new[] { corner, a, b }, nf, Ax, Vector3.up);
                        // This emits the same triangle with reversed winding and a flipped normal,
                        // so the fill is emitted facing both ways.
                        m.Poly(new[] { corner, b, a }, -nf, Ax, Vector3.up);
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    Vector2 u = up[i], v = up[i + 1];
                    // The soffit normal points from the segment's midpoint toward the centre at
                    // springing height, into the opening.
                    Vector3 outN = (P(c, ySpring, f0) - P((u.x + v.x) * 0.5f, (u.y + v.y) * 0.5f, f0)).normalized;
                    m.Face(P(u.x, u.y, f0), P(v.x, v.y, f0), P(v.x, v.y, f1), P(u.x, u.y, f1), outN, Ty, Ax);
                }
            }
        }

        /// <summary>A windowsill along a facade wall, facing into the room.</summary>
        static void FeySill(Mb m, bool alongX, float face, float inSign, Rect r)
        {
            // yIn reaches 0.07 into the room and yHome 0.12 the other way. Min and Max let inSign
            // take either sign. For example, face 2 with inSign 1 gives a depth from 1.88 to 2.07.
            float yIn = face + inSign * 0.07f, yHome = face - inSign * 0.12f;
            float s0 = r.xMin - 0.07f, s1 = r.xMax + 0.07f;
            // The top sits 0.004 above the opening's bottom edge, and the sill is 0.044 thick.
            float yLo = r.yMin - 0.04f, yHi = r.yMin + 0.004f;
            if (alongX) m.Timber(new Vector3(s0, yLo, Mathf.Min(yIn, yHome)), new Vector3(s1, yHi, Mathf.Max(yIn, yHome)));
            else m.Timber(new Vector3(Mathf.Min(yIn, yHome), yLo, s0), new Vector3(Mathf.Max(yIn, yHome), yHi, s1));
        }

        /// <summary>Steps along X from (xFoot,yFoot) to (xTop,yTop), across z0..z1, with
        /// nosings past each riser, over a ramp of those same steps.</summary>
        static void FeyStairX(Transform p, Mb steps, float z0, float z1, float xFoot, float xTop,
                              float yFoot, float yTop, int risers, string name)
        {
            float rise = (yTop - yFoot) / risers;
            float towardTop = Mathf.Sign(xTop - xFoot);
            // The top riser gets no tread, so the run is shared by risers - 1 treads, and risers
            // must be at least 2. For example, a 1 m rise, a 2 m run and 5 risers give rise 0.2
            // and run 0.5, with the fifth riser standing at xTop.
            float run = Mathf.Abs(xTop - xFoot) / (risers - 1);
            for (int i = 0; i < risers; i++)
            {
                float a = xFoot + towardTop * i * run, b = xFoot + towardTop * (i + 1) * run;
                float top = yFoot + (i + 1) * rise;
                // The riser is 0.02 thick on the foot side of a and stops 0.04 below the tread
                // top, under the tread. Min and Max keep lo below hi whichever way the stair
                // climbs.
                steps.Timber(V(Mathf.Min(a, a - towardTop * 0.02f), top - rise, z0),
                             V(Mathf.Max(a, a - towardTop * 0.02f), top - 0.04f, z1));
                if (i == risers - 1) continue;
                // The tread starts at the riser's foot side, covering it, and reaches b.
                steps.Timber(V(Mathf.Min(a - towardTop * 0.02f, b), top - 0.04f, z0),
                             V(Mathf.Max(a - towardTop * 0.02f, b), top, z1));
                // Each step's collider is solid from yFoot up to its tread top.
                BoxCol(p, name + " step", V(Mathf.Min(a, b), yFoot, z0), V(Mathf.Max(a, b), top, z1));
            }
            Ramp(p, name, V(xFoot, yFoot + 0.02f, (z0 + z1) * 0.5f), V(xTop, yTop + 0.02f, (z0 + z1) * 0.5f),
                 Vector3.forward, z1 - z0, 0.1f);
        }

        /// <summary>Steps along Z from (zFoot,yFoot) to (zTop,yTop), across x0..x1 —
        /// nosings past each riser — over the matching ramp.</summary>
        static void FeyStairZ(Transform p, Mb steps, float x0, float x1, float zFoot, float zTop,
                              float yFoot, float yTop, int risers, string name)
        {
            float rise = (yTop - yFoot) / risers;
            float towardTop = Mathf.Sign(zTop - zFoot);
            // This has the same layout as FeyStairX with x and z swapped, and risers must be at
            // least 2 here too.
            float run = Mathf.Abs(zTop - zFoot) / (risers - 1);
            for (int i = 0; i < risers; i++)
            {
                float a = zFoot + towardTop * i * run, b = zFoot + towardTop * (i + 1) * run;
                float top = yFoot + (i + 1) * rise;
                steps.Timber(V(x0, top - rise, Mathf.Min(a, a - towardTop * 0.02f)),
                             V(x1, top - 0.04f, Mathf.Max(a, a - towardTop * 0.02f)));
                if (i == risers - 1) continue;
                steps.Timber(V(x0, top - 0.04f, Mathf.Min(a - towardTop * 0.02f, b)),
                             V(x1, top, Mathf.Max(a - towardTop * 0.02f, b)));
                BoxCol(p, name + " step", V(x0, yFoot, Mathf.Min(a, b)), V(x1, top, Mathf.Max(a, b)));
            }
            Ramp(p, name, V((x0 + x1) * 0.5f, yFoot + 0.02f, zFoot), V((x0 + x1) * 0.5f, yTop + 0.02f, zTop),
                 Vector3.right, x1 - x0, 0.1f);
        }

        /// <summary>A box cut from one floor board between lo and hi. bd (0..7) picks which of
        /// the texture's eight plank columns it shows, across the box's wider cross side; V runs
        /// from v0 along its longest side, or across it on the end grain. Boxes thinner than a
        /// millimetre on any axis are skipped.</summary>
        static void FeyFloorBoard(Mb m, Vector3 lo, Vector3 hi, int bd, float v0)
        {
            Vector3 mn = Vector3.Min(lo, hi), mx = Vector3.Max(lo, hi);
            Vector3 c = mx - mn;
            if (c.x < 1 / 1000f || c.y < 1 / 1000f || c.z < 1 / 1000f) return; // razor slits don't render
            // neck is the index of the longest axis, with ties going to x and then y. wide is the
            // larger of the other two sides, the span one plank column is stretched over.
            int neck = c.x >= c.y && c.x >= c.z ? 0 : (c.y >= c.z ? 1 : 2);
            float wide = Mathf.Max(c[(neck + 1) % 3], c[(neck + 2) % 3]);
            // This is column bd of eight, inset 0.014 at each edge so neighbouring planks don't
            // sample in. For bd 2, U runs from 0.264 to 0.361.
            float ua = bd / 8f + 0.014f, ub = (bd + 1) / 8f - 0.014f;
            int a = m.Count;
            m.Box(mn, mx);
            m.MapUVFrom(a, (p, n) =>
            {
                int axis = Mathf.Abs(n.x) > 0.5f ? 0 : (Mathf.Abs(n.y) > 0.5f ? 1 : 2);
                // On the end faces, whose normal lies along the longest axis, U runs across one
                // short side and V across the other. On every other face U runs across the
                // remaining short axis and V runs along the board. V advances one unit per 2.4 m.
                int across = axis == neck ? (neck + 1) % 3 : 3 - neck - axis, along = axis == neck ? (neck + 2) % 3 : neck;
                return new Vector2(ua + (ub - ua) * Mathf.Clamp01((p[across] - mn[across]) / wide),
                                   v0 + (p[along] - mn[along]) / 2.4f);
            });
        }

        /// <summary>A trim slab: the outline o (at least three points) extruded by thick, its
        /// faces textured along grain from u0 in the trim strip of the atlas.</summary>
        static void FeyTrimSlab(Mb m, Vector3[] o, Vector3 thick, Vector3 grain, float u0)
        {
            if (o == null || o.Length < 3) return;
            // across is perpendicular to both the thickness and the grain, and lo..hi is the
            // outline's width along it.
            Vector3 n = thick.normalized, g = grain.normalized, across = Vector3.Cross(n, g).normalized;
            Vector3 org = o[0];
            Vector3 c = Vector3.zero;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector3 p in o)
            {
                float t = Vector3.Dot(p, across);
                lo = Mathf.Min(lo, t); hi = Mathf.Max(hi, t);
                c += p;
            }
            c /= o.Length;
            // The width is floored at 0.01 so an outline with no width across the grain doesn't
            // divide by zero.
            float wide = Mathf.Max(0.01f, hi - lo);
            int a = m.Count;
            Vector3[] up = new Vector3[o.Length];
            for (int i = 0; i < o.Length; i++) up[i] = o[i] + thick;
            m.Poly(up, n, g, across);                  // its own top
            m.Poly(o, -n, g, across);                  // its underside
            for (int i = 0; i < o.Length; i++)         // and its edges
            {
                Vector3 p = o[i], q = o[(i + 1) % o.Length];
                Vector3 side = Vector3.Cross(q - p, n).normalized;
                // Each edge normal is turned to face away from the outline's centroid.
                if (Vector3.Dot(side, (p + q) * 0.5f - c) < 0) side = -side;
                m.Face(p, q, q + thick, p + thick, side, g, n);
            }
            m.MapUVFrom(a, (p, nn) =>
            {
                // On the edges V follows the thickness, while on the top and underside it runs
                // across the width. Both are scaled by wide and clamped into the strip from 0.915
                // to 0.99. U advances one unit per 3.6 m of grain.
                float along = Mathf.Abs(Vector3.Dot(nn, n)) < 0.5f ? Vector3.Dot(p - org, n) / wide
                    : (Vector3.Dot(p, across) - lo) / wide;
                return new Vector2(u0 + Vector3.Dot(p - org, g) / 3.6f,
                                   0.915f + (0.99f - 0.915f) * Mathf.Clamp01(along));
            });
        }

        /// <summary>A plain rail fence from a to b: posts no more than a metre apart, two
        /// rails at 0.5 m and 1 m, and one collider over the whole run.</summary>
        static void FeyQuietRail(Transform h, Mb m, Vector3 a, Vector3 b)
        {
            Vector3 run = b - a;
            // Only the horizontal length counts, and runs under 0.1 m build nothing.
            float len = new Vector2(run.x, run.z).magnitude;
            if (len < 0.1f) return;
            // Using Ceil(len) + 1 posts keeps the gaps at most a metre. For example, len 2.3 gives
            // 4 posts about 0.77 apart.
            int posts = Mathf.Max(2, Mathf.CeilToInt(len) + 1);
            for (int k = 0; k < posts; k++)
            {
                Vector3 at = Vector3.Lerp(a, b, (float)k / (posts - 1));
                m.Plank(V(at.x - 0.035f, at.y, at.z - 0.035f), V(at.x + 0.035f, at.y + 1f, at.z + 0.035f),
                        3.6f, 0.07f + 0.13f * k, 0.915f, 0.99f);
            }
            Vector3 mn = Vector3.Min(a, b), mx = Vector3.Max(a, b);
            // Rails run straight along whichever horizontal axis the run covers more of, at a's
            // height and at a's position on the other axis.
            bool alongX = Mathf.Abs(run.x) > Mathf.Abs(run.z);
            foreach (float y in new[] { 1f, 0.5f })
            {
                if (alongX)
                    m.Plank(V(mn.x, a.y + y - 0.035f, a.z - 0.03f), V(mx.x, a.y + y + 0.035f, a.z + 0.03f),
                            4.4f, 0.02f + 0.1f * y, 0.915f, 0.99f);
                else
                    m.Plank(V(a.x - 0.03f, a.y + y - 0.035f, mn.z), V(a.x + 0.03f, a.y + y + 0.035f, mx.z),
                            4.4f, 0.02f + 0.1f * y, 0.915f, 0.99f);
            }
            // One box covers the whole run, 0.04 wider on each side and 1 m taller than the ends.
            BoxCol(h, "rail", mn - new Vector3(0.04f, 0f, 0.04f), mx + new Vector3(0.04f, 1f, 0.04f));
        }

        /// <summary>The house's first stair as an L: three risers along the front wall up to a
        /// square landing in the front-west corner, thirteen more up the west wall to the old
        /// head. Every tread and riser is a board of the ceiling's wood; both flights get closed
        /// strings, plaster beneath, newel posts and a handrail. Returns a report line.</summary>
        private string FeyStairOne(Transform h, Mb inM, Mb bd, Mb tr, float ix, float iz0)
        {
            // ZL sits (xE - xW) past z0, so the landing is as deep as it is wide, which makes it
            // square.
            float xW = -ix, xE = FhS1X1, z0 = iz0, ZL = iz0 + (xE + ix), zHead = FhS1Top;
            // Three risers of 0.1875 put the landing at 0.5625. Thirteen more add 2.4375 to reach
            // 3.0, where the upper ramp ends (3.02 less its 0.02 lift).
            float rise = 0.1875f, YL = 3f * rise;
            int upRisers = 13;
            // This divides by upRisers - 1 because the top riser gets no tread of its own.
            float tread = (zHead - ZL) / (upRisers - 1);
            float pitchM = rise / tread, pitchL = rise / 0.36f;
            float xR0 = xE + 0.72f;
            float Rc = 1f - rise;
            // N gives the tread top at each riser face of the long flight, with N(ZL) = YL + rise
            // and a climb of pitchM per metre of z. NL does the same for the short flight, whose
            // treads climb toward smaller x from xR0.
            Func<float, float> N = z => YL + rise + (z - ZL) * pitchM;
            Func<float, float> NL = x => rise + (xR0 - x) * pitchL;
            int[] pick = { 0, 2, 3, 5, 7, 1 };
            float[] vmin = { 0.02f, 0.29f, 0.02f, 0.14f, 0.39f, 0.02f };
            int bn = 0;
            Action<Vector3, Vector3> board = (lo, hi) =>
            {
                int br = bn % pick.Length;
                // % binds before +, so only the growing offset bn * 0.071 wraps at 0.18, and
                // vmin[br] is added after. Cycling through pick keeps neighbouring boards on
                // different plank columns.
                FeyFloorBoard(bd, lo, hi, pick[br], vmin[br] + bn * 0.071f % 0.18f);
                bn++;
            };

            // the short flight along the front wall
            for (int i = 0; i < 3; i++)
            {
                float face = xR0 - i * 0.36f, back = face - 0.36f, top = (i + 1) * rise;
                board(V(face, top - rise, z0), V(face + 0.02f, top - 0.04f, ZL));
                // The third riser has no tread, because the landing boards take its place.
                if (i == 2) break;
                board(V(back, top - 0.04f, z0), V(face + 0.02f, top, ZL));
                BoxCol(h, "house stair one step", V(back, 0f, z0), V(face, top, ZL));
            }
            Ramp(h, "house stair one", V(xR0, 0.02f, (z0 + ZL) * 0.5f), V(xE, YL + 0.02f, (z0 + ZL) * 0.5f),
                 Vector3.forward, ZL - z0, 0.1f);

            // the landing
            float plank = (xE + 0.02f - xW) / 5f;
            for (int i = 0; i < 5; i++)
                board(V(xW + i * plank, YL - 0.04f, z0), V(xW + (i + 1) * plank, YL, ZL - 0.02f));
            BoxCol(h, "house stair one landing", V(xW, 0f, z0), V(xE, YL, ZL));

            // the long flight up the west wall
            for (int i = 0; i < upRisers; i++)
            {
                float a = ZL + i * tread, b = a + tread, top = YL + (i + 1) * rise;
                board(V(xW, top - rise, a - 0.02f), V(xE, top - 0.04f, a));
                if (i == upRisers - 1) break;
                board(V(xW, top - 0.04f, a - 0.02f), V(xE, top, b));
                BoxCol(h, "house stair one step", V(xW, 0f, a), V(xE, top, b));
            }
            Ramp(h, "house stair one", V((xW + xE) * 0.5f, YL + 0.02f, ZL), V((xW + xE) * 0.5f, 3.02f, zHead),
                 Vector3.right, xE - xW, 0.1f);

            Vector3 slopeM = new Vector3(0f, pitchM, 1f).normalized;
            Vector3 slopeL = new Vector3(-1f, pitchL, 0f).normalized;

            // closed strings and plaster under the long flight
            float zStr0 = ZL + 0.06f;
            // This is where N(z) + 0.05 reaches 2.785. From there the string's top edge runs level
            // to the head.
            float zStrFlat = ZL + (2.735f - YL - rise) / pitchM;
            FeyTrimSlab(tr, new[] { V(xE, N(zStr0) + 0.05f - 0.3f, zStr0), V(xE, N(zStr0) + 0.05f, zStr0),
                                    V(xE, 2.785f, zStrFlat), V(xE, 2.785f, zHead),
                                    V(xE, N(zHead) + 0.05f - 0.3f, zHead) },
                        Vector3.right * 0.04f, slopeM, 0.05f);
            inM.Poly(new[] { V(xE + 0.012f, 0f, ZL + 0.02f), V(xE + 0.012f, N(ZL + 0.02f) - 0.19f, ZL + 0.02f),
                             V(xE + 0.012f, Mathf.Min(N(zHead) - 0.19f, 2.78f), zHead), V(xE + 0.012f, 0f, zHead) },
                     Vector3.right, Vector3.forward, Vector3.up);

            // and under the short one
            float xStr0 = xR0 + 0.01f;
            // The last point is where the string's lower edge, 0.3 under its top, meets the floor:
            // NL(x) + 0.05 - 0.3 = 0.
            FeyTrimSlab(tr, new[] { V(xStr0, 0f, ZL), V(xStr0, NL(xStr0) + 0.05f, ZL), V(xE, NL(xE) + 0.05f, ZL),
                                    V(xE, NL(xE) + 0.05f - 0.3f, ZL), V(xR0 - (0.25f - rise) / pitchL, 0f, ZL) },
                        Vector3.forward * 0.04f, slopeL, 0.31f);
            inM.Poly(new[] { V(xR0 - 0.02f, 0f, ZL + 0.012f), V(xE, NL(xE) - 0.19f, ZL + 0.012f), V(xE, 0f, ZL + 0.012f) },
                     Vector3.forward, Vector3.right, Vector3.up);

            // newel posts
            float cornerPostTop = N(ZL) + Rc + 0.135f, footPostTop = NL(xR0) + Rc + 0.115f;
            tr.Plank(V(xE - 0.03f, 0f, ZL - 0.03f), V(xE + 0.07f, cornerPostTop, ZL + 0.07f), 3.6f, 0.11f, 0.915f, 0.99f);
            tr.Plank(V(xR0 - 0.06f, 0f, ZL - 0.025f), V(xR0 + 0.03f, footPostTop, ZL + 0.065f), 3.6f, 0.43f, 0.915f, 0.99f);

            // the handrail over the short flight
            float xRail0 = xR0 - 0.06f, xRail1 = xE + 0.07f;
            Func<float, float> railL = x => NL(x) + Rc;
            FeyTrimSlab(tr, new[] { V(xRail0, railL(xRail0) - 0.035f, ZL - 0.01f), V(xRail1, railL(xRail1) - 0.035f, ZL - 0.01f),
                                    V(xRail1, railL(xRail1) + 0.035f, ZL - 0.01f), V(xRail0, railL(xRail0) + 0.035f, ZL - 0.01f) },
                        Vector3.forward * 0.06f, slopeL, 0.62f);

            // the handrail over the long flight, ending at a post under the edge beam
            float zEndPost = ZL + (2.74f - Rc - YL - rise) / pitchM;
            float zRail0 = ZL + 0.07f, zRail1 = zEndPost - 0.045f, zBaluster = (zRail0 + zRail1) * 0.5f;
            Func<float, float> railM = z => N(z) + Rc;
            FeyTrimSlab(tr, new[] { V(xE - 0.01f, railM(zRail0) - 0.035f, zRail0), V(xE - 0.01f, railM(zRail1) - 0.035f, zRail1),
                                    V(xE - 0.01f, railM(zRail1) + 0.035f, zRail1), V(xE - 0.01f, railM(zRail0) + 0.035f, zRail0) },
                        Vector3.right * 0.06f, slopeM, 0.21f);
            tr.Plank(V(xE - 0.015f, N(zBaluster) + 0.03f, zBaluster - 0.035f), V(xE + 0.055f, railM(zBaluster) - 0.03f, zBaluster + 0.035f),
                     3.6f, 0.71f, 0.915f, 0.99f);
            tr.Plank(V(xE - 0.025f, N(zEndPost) + 0.03f, zEndPost - 0.045f), V(xE + 0.065f, 2.79f, zEndPost + 0.045f),
                     3.6f, 0.27f, 0.915f, 0.99f);

            // TrimStart('-') drops the sign, so the distance reads the same either side of the
            // head.
            return "rebuilt as an L: the landing " + (xE - xW).ToString("F2") + " m square in the front-west corner, "
                + YL.ToString("F4") + " m up; 3 risers of " + rise.ToString("F4") + " along the front wall (treads "
                + 0.36f.ToString("F2") + " deep, its foot at x " + xR0.ToString("F2")
                + ", the highest tread under the window " + (2f * rise).ToString("F3")
                + " up - the sill's underside is 0.73); " + upRisers.ToString() + " risers up the west wall (treads "
                + tread.ToString("F3") + " deep) to the old head; " + bn.ToString()
                + " boards of the ceiling's wood, one to each tread and riser; closed strings and plaster under both flights;"
                + " the rail ends at its post under the upper floor's edge beam, "
                + (zEndPost - zHead).ToString("F2").TrimStart('-') + " m before the head.";
        }

        /// <summary>A planked door hung from a hinge object at hingeAt (turned to run along Z
        /// when alongZ): upright boards about 0.2 m wide with two ledges on each face. Only the
        /// leaf carries the collider; its MaleficDoor swings it openYaw degrees. Returns the
        /// leaf transform.</summary>
        private Transform FeyPlankDoor(Transform parent, string name, Vector3 hingeAt, bool alongZ, float width, float height,
                                       float openYaw, int layer, Material wood, MaleficEstate estate, string says)
        {
            GameObject hinge = new GameObject(name);
            hinge.transform.SetParent(parent, false);
            hinge.transform.localPosition = hingeAt;
            // The leaf is a child of the hinge, so the hinge's rotation sets which way the closed
            // door runs. MaleficDoor gets the hinge transform to swing.
            hinge.transform.localRotation = alongZ ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity;
            Mb leafMesh = new Mb(3.6f, 0.9f, false);
            // There are always at least three boards. Width 1.0 gives five boards of 0.2, and
            // width 0.5 gives three of about 0.167.
            int boards = Mathf.Max(3, Mathf.RoundToInt(width / 0.2f));
            float boardW = width / boards;
            for (int i = 0; i < boards; i++)
                leafMesh.Timber(V(i * boardW, 0.01f, -0.02f), V((i + 1) * boardW, height, 0.02f));
            foreach (float y in new[] { 0.3f, height - 0.3f })
            {
                leafMesh.Timber(V(0.04f, y - 0.06f, 0.02f), V(width - 0.04f, y + 0.06f, 0.045f));
                leafMesh.Timber(V(0.04f, y - 0.06f, -0.045f), V(width - 0.04f, y + 0.06f, -0.02f));
            }
            GameObject leaf = new GameObject(name + " leaf");
            leaf.transform.SetParent(hinge.transform, false);
            leaf.layer = layer;
            leaf.AddComponent<MeshFilter>().sharedMesh = leafMesh.Mesh(name);
            leaf.AddComponent<MeshRenderer>().sharedMaterial = wood;
            BoxCollider col = leaf.AddComponent<BoxCollider>();
            // The collider spans 0 to width from the hinge, is 0.07 thick and is centred on z = 0.
            col.center = new Vector3(width * 0.5f, height * 0.5f, 0f);
            col.size = new Vector3(width, height, 0.07f);
            MaleficDoor door = leaf.AddComponent<MaleficDoor>();
            door.hinge = hinge.transform;
            door.open = Quaternion.Euler(0f, openYaw, 0f);
            door.estate = estate;
            door.description = says;
            return leaf.transform;
        }

        /// <summary>The ground's own rock texture, from the first terrain layer named rock*,
        /// laid 3.5 m; failing that, FeyRockMat's. tile gives the span the texture is laid at.</summary>
        private Material FeyGameRock(Transform scen, Terrain terr, out float tile)
        {
            // tile stays at 2.5 when no rock layer is found or the lookup throws.
            tile = 2.5f;
            try
            {
                TerrainLayer[] layers = terr != null && terr.terrainData != null ? terr.terrainData.terrainLayers : null;
                TerrainLayer pick = null;
                if (layers != null)
                {
                    // The first layer in order whose name starts with rock, ignoring case, and
                    // that has a texture is the one used.
                    foreach (TerrainLayer L in layers)
                        if (L != null && L.diffuseTexture != null && L.name.ToLowerInvariant().StartsWith("rock")) { pick = L; break; }
                }
                if (pick != null)
                {
                    tile = 3.5f;
                    _feyRockFrom = "the ground's '" + pick.name + "' (" + pick.diffuseTexture.name
                        + ", laid " + tile.ToString("F1") + " m)";
                    return Mat(_farmSh, pick.diffuseTexture);
                }
            }
            catch (Exception) { /* fall through — the isle's own rock is what there is to have */ }
            return FeyRockMat(terr);
        }

        /// <summary>The packed-dirt floor's material: the island's first field layer, else its
        /// first sand layer, else a mottled brown earth of our own. from says which.</summary>
        private Material FeyDirtMat(Terrain terr, out string from)
        {
            try
            {
                TerrainLayer[] layers = terr != null && terr.terrainData != null ? terr.terrainData.terrainLayers : null;
                TerrainLayer pick = null;
                if (layers != null)
                {
                    // The outer loop runs over prefixes, so any field layer beats a sand layer
                    // that comes earlier in the list.
                    foreach (string want in new[] { "field", "sand" })
                    {
                        foreach (TerrainLayer L in layers)
                            if (L != null && L.diffuseTexture != null && L.name.ToLowerInvariant().StartsWith(want)) { pick = L; break; }
                        // The inner break only leaves the layer loop, so this one is needed to
                        // stop the prefix loop.
                        if (pick != null) break;
                    }
                }
                if (pick != null)
                {
                    from = "the ground's '" + pick.name + "' (" + pick.diffuseTexture.name + ")";
                    return Mat(_farmSh, pick.diffuseTexture);
                }
            }
            catch (Exception) { /* fall through */ }
            // This is reached when no layer matched or the lookup threw.
            from = "our own brown earth";
            return Mat(_farmSh, Mottled(128, new Color32(96, 74, 52, 255), 9f, 5, 2203, 0.03f));
        }
    }
}
