/*
 * Builds procedural meshes and colliders for a round hut: doorway and arch frames, round windows,
 * a thickened hinged door leaf, the doorway's wall blocks, floor and outside ramp, a skirting
 * strip, and a ring of wall shelves under a board band. Points are mostly given in door-plane
 * terms (s across the opening, y up, a depth along the normal), and SnLin carries them onto the
 * curved wall, whose radius SnLinAt narrows slightly with height above a pivot, so trims and
 * reveals meet the wall. The static builders only append faces to the Mb meshes handed in. SnHang,
 * SnDoorStep, SnOpeningCols and SnShelfRing also work on the transform b, SnHang by parenting new
 * GameObjects to it and the others through helpers such as SnBoxAt. Shared plugin state ties them
 * together: _snCut and _snDoorBoards collect door meshes and sale boards, the _snPlank fields
 * choose shelf texture coordinates, and _snFrame is the space that SnDoorStep's heights and
 * raycasts use.
 */
using System;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Wall radius at height zp above a pivot, scaled by k. The 2.96 term drops by 0.015 per
        /// unit of zp/k, clamped to 0..2. With k = 1 the result is about 2.871 at zp ≤ 0, falls to
        /// about 2.842 at zp = 2, and stays there above.
        /// </summary>
        private static float SnLinAt(float zp, float k = 1f) { return k * 0.9745331f * (2.96f - 0.015f * Mathf.Clamp(zp / k, 0f, 2f)) * Mathf.Cos(0.09817477f); }
        /// <summary>
        /// Moves the point at offset s along tan from o outward along n until it meets the circle
        /// around c whose radius is SnLinAt at this height less 0.012. It does this by taking the
        /// larger root of |w + n·t|² = k², which holds only if n is unit length. When the line
        /// misses the circle, the discriminant is floored at zero, giving the point on the line
        /// nearest c. The hit is returned at height y.
        /// </summary>
        private static Vector3 SnLin(Vector2 o, Vector2 n, Vector2 tan, float s, float y, Vector2 c, float py)
        { float k = SnLinAt(y - py) - 0.012f; Vector2 w = o + tan * s - c; float wn = Vector2.Dot(w, n), rad = w.sqrMagnitude - k * k; float t = -wn + Mathf.Sqrt(Mathf.Max(0f, wn * wn - rad)); Vector2 p = o + tan * s + n * t; return new Vector3(p.x, y, p.y); }
        /// <summary>
        /// Builds a 24-segment round window in the vertical plane through c3 facing along n2. It
        /// makes a trim halo from radius R to R + 0.075 and a jamb from R to the glass rim, both
        /// passed through onLin so they follow the wall. It also makes a glass disc of radius Rw,
        /// set outD along n2.
        /// </summary>
        private static void SnWindowDress(Mb glass, Mb trim, Vector3 c3, Vector2 n2, float R, Func<Vector3, Vector3> onLin, float Rw = -1f, float outD = 0f)
        {
            // R0 is horizontal across the wall, U0 points along n2 and N0 is up; the ring is
            // traced in the R0/N0 plane.
            Vector3 R0 = new Vector3(n2.y, 0f, -n2.x), U0 = new Vector3(n2.x, 0f, n2.y), N0 = Vector3.up;
            // A glass radius that is zero, negative or larger than R falls back to R, keeping the
            // glass no wider than the opening.
            if (Rw <= 0f || Rw > R) Rw = R;
            // Only the glass is shifted by outD; halo and jamb stay anchored at c3, so the jamb
            // spans the depth between wall and glass.
            Vector3 centre = c3 + U0 * outD;
            for (int i = 0; i < 24; i++)
            {
                float a0 = i * 2f * Mathf.PI / 24f, a1 = (i + 1) * 2f * Mathf.PI / 24f, am = 0.5f * (a0 + a1);
                Vector3 u0 = R0 * Mathf.Cos(a0) + N0 * Mathf.Sin(a0), u1 = R0 * Mathf.Cos(a1) + N0 * Mathf.Sin(a1), um = R0 * Mathf.Cos(am) + N0 * Mathf.Sin(am);
                Vector3 gi = centre + u0 * Rw, gj = centre + u1 * Rw;
                Vector3 a = onLin(c3 + u0 * R), b = onLin(c3 + u1 * R);
                Vector3 po = onLin(c3 + u0 * (R + 0.075f)), pp = onLin(c3 + u1 * (R + 0.075f));
                trim.Face(a, b, pp, po, -U0, R0, N0);                   // the halo ring
                trim.Face(a, b, gj, gi, -um, U0, R0);                  // the angled jamb reaching onto the glass
                // The glass is emitted twice with opposite winding and normals so it shows from
                // both sides.
                glass.Poly(new[] { centre, gi, gj }, -U0, R0, N0);
                glass.Poly(new[] { centre, gj, gi },  U0, R0, N0);
            }
        }
        /// <summary>
        /// Frames a doorway whose wall opening is a round arch of half-width SnTunnelW springing at
        /// d.fl + SnSpring. It lines that arch back to the smaller pointed reveal of half-width
        /// 0.49, then adds a light border 0.09 wide on the wall face and a sill slab at floor F.
        /// </summary>
        private static void SnTunnelTrim(Mb dark, Mb light, SnDoorX d, Vector2 hutC, float F)
        {
            float hw = SnTunnelW; float cy = d.fl + SnSpring;
            // c is the round outline and e the pointed reveal. Both get 2 + 15 + 2 = 19 points in
            // the same order, so c[k] and e[k] pair up edge by edge.
            var c = new System.Collections.Generic.List<Vector2> { new Vector2(-hw, F), new Vector2(-hw, cy) };
            var e = new System.Collections.Generic.List<Vector2> { new Vector2(-0.49f, F), new Vector2(-0.49f, d.fl + SnPostSpring) };
            // Each step sweeps the semicircle by π/16. The reveal rises up to 0.64 above its
            // spring, and SnPointedHalf gives its half-width at that height, mirrored left of the
            // middle and zero at i = 8, where t is exactly 0.5.
            for (int i = 1; i < 16; i++) { float t = i / (float)16; c.Add(new Vector2(-hw * Mathf.Cos(Mathf.PI * t), cy + hw * Mathf.Sin(Mathf.PI * t))); float sm = d.fl + SnPostSpring + 0.64f * Mathf.Sin(Mathf.PI * t); float hm = SnPointedHalf(0.49f, sm - d.fl, SnRevealApex); e.Add(new Vector2(t < 0.5f ? -hm : (t > 0.5f ? hm : 0f), sm)); }
            c.Add(new Vector2(hw, cy)); c.Add(new Vector2(hw, F)); e.Add(new Vector2(0.49f, d.fl + SnPostSpring)); e.Add(new Vector2(0.49f, F));
            Vector3 n3 = new Vector3(d.n.x, 0f, d.n.y), t3 = new Vector3(d.tan.x, 0f, d.tan.y);
            // scale widens the outline by 0.09 at radius hw; jb is the pivot height SnLin measures
            // the wall radius from.
            float scale = (hw + 0.09f) / hw, jb = d.fl + SnPiv;
            for (int k = 0; k + 1 < c.Count; k++)
            {
                Vector2 a = c[k], b = c[k + 1], aw = e[k], bw = e[k + 1], km = 0.5f * (a + b);
                // On the straight sides (midpoint at or below the spring) the normal points
                // horizontally toward the centre line; on the arch it points toward the arch
                // centre.
                Vector2 nd = (km.y <= cy + 1e-4f) ? new Vector2(-Mathf.Sign(km.x), 0f) : new Vector2(-km.x, -(km.y - cy)).normalized;
                Vector3 outward = t3 * nd.x + Vector3.up * nd.y;
                Vector3 A = SnLin(d.o, d.n, d.tan, a.x, a.y, hutC, jb), B = SnLin(d.o, d.n, d.tan, b.x, b.y, hutC, jb);
                // Reveal points sit 0.012 behind the door plane, and their y is overwritten with
                // the reveal outline's height.
                Vector3 Aw = SnDp(d, aw.x, -0.012f), Bw = SnDp(d, bw.x, -0.012f);
                Aw.y = aw.y; Bw.y = bw.y;
                dark.Face(A, B, Bw, Aw, outward, n3, Vector3.Cross(outward, n3));
                // Straight-side points keep their height and only widen; arch points also scale
                // their rise above cy, so the border stays 0.09 wide round the arch.
                Vector2 a2 = new Vector2(a.x * scale, a.y <= cy ? a.y : cy + (a.y - cy) * scale), b2 = new Vector2(b.x * scale, b.y <= cy ? b.y : cy + (b.y - cy) * scale);
                light.Face(A, B, SnLin(d.o, d.n, d.tan, b2.x, b2.y, hutC, jb), SnLin(d.o, d.n, d.tan, a2.x, a2.y, hutC, jb), -n3, t3, Vector3.up);
            }
            // Sill slab 1.04 wide from depth -0.03 to 0.13, its top 0.012 above F and its front
            // face dropping to F - 0.01.
            Vector3 p1 = SnDp(d, -0.52f, -0.03f), p2 = SnDp(d, 0.52f, -0.03f), p3 = SnDp(d, 0.52f, 0.13f), p4 = SnDp(d, -0.52f, 0.13f);
            float sy = F + 0.012f; p1.y = p2.y = p3.y = p4.y = sy;
            dark.Face(p1, p2, p3, p4, Vector3.up, t3, n3);
            Vector3 p1b = p1, p2b = p2; p1b.y = p2b.y = F - 0.01f;
            dark.Face(p1b, p2b, p2, p1, -n3, t3, Vector3.up);
        }

        // Round-arched frame cut for a round niche.
        private static void SnArchTrim(Mb dark, Mb light, Vector2 c, Vector2 n, Vector2 tan, float fl, float F)
        { float cy = fl + SnArchC, cyl = 1.11f;
            // The arch is a unit circle around (0, cy) in door-plane terms; cyl = 1.11 puts the
            // light frame's outer edge 0.11 beyond it.
            Vector3 N3 = new Vector3(n.x, 0f, n.y), T3 = new Vector3(tan.x, 0f, tan.y);
            // R puts offset s on the circle of radius rr around c on the n side; with |s| > rr the
            // root is floored at zero and the point lands on the line through c.
            Func<float, float, float, Vector3> R = (s, y, rr) => { float q = Mathf.Sqrt(Mathf.Max(0f, rr * rr - s * s)); Vector2 p = c + tan * s + n * q; return new Vector3(p.x, y, p.y); };
            for (int i = 0; i < 20; i++)
            { float a0 = 2f * Mathf.PI * i / 20, a1 = 2f * Mathf.PI * (i + 1) / 20, am = 0.5f * (a0 + a1);
                Vector2 p0 = new Vector2(Mathf.Cos(a0), cy + Mathf.Sin(a0)), p1 = new Vector2(Mathf.Cos(a1), cy + Mathf.Sin(a1));
                if (Mathf.Max(p0.y, p1.y) <= F + 1e-3f) continue;                  // hidden in the cut
                // The frame's outer edge is scaled about the arch centre and never drops below F.
                Vector2 q0 = new Vector2(p0.x * cyl, Mathf.Max(F, cy + (p0.y - cy) * cyl)), q1 = new Vector2(p1.x * cyl, Mathf.Max(F, cy + (p1.y - cy) * cyl));
                // Segments crossing F are flattened onto F rather than split.
                p0.y = Mathf.Max(p0.y, F); p1.y = Mathf.Max(p1.y, F);
                // OUT points from the rim toward the arch centre.
                Vector3 OUT = -(T3 * Mathf.Cos(am) + Vector3.up * Mathf.Sin(am));
                float jb = fl + SnPiv;
                Vector3 A = SnLin(c, n, tan, p0.x, p0.y, c, jb), B = SnLin(c, n, tan, p1.x, p1.y, c, jb);
                // The reveal runs from the wall surface found by SnLin to the circle of radius
                // 3.100. Light frames go on both faces: one at the SnLin surface facing -N3, one
                // at radius 3.112 facing N3.
                Vector3 Aw = R(p0.x, p0.y, 3.100f), Bw = R(p1.x, p1.y, 3.100f);
                dark.Face(A, B, Bw, Aw, OUT, N3, Vector3.Cross(OUT, N3));
                light.Face(A, B, SnLin(c, n, tan, q1.x, q1.y, c, jb), SnLin(c, n, tan, q0.x, q0.y, c, jb), -N3, T3, Vector3.up);
                light.Face(R(p0.x, p0.y, 3.112f), R(p1.x, p1.y, 3.112f), R(q1.x, q1.y, 3.112f), R(q0.x, q0.y, 3.112f), N3, T3, Vector3.up);
            }
        }
        // The hanging: the game's own hinged door leaf, thickened, on a hinge at the doorway's edge.
        private GameObject SnHang(Transform b, SnDoorX d, MaleficEstate est, string says, Material paint, Material oak, string name, bool withBoard = true, string lockedSays = null)
        {
            // The hanger sits at the leaf's edge (s = -0.5) and is turned so its forward axis is
            // the door normal; MaleficDoor rotates it, so the leaf swings about this point.
            GameObject hanger = new GameObject(name); hanger.transform.SetParent(b, false);
            Vector3 A = SnDp(d, -0.5f, 0f);
            Quaternion drift = Quaternion.LookRotation(new Vector3(d.n.x, 0f, d.n.y), Vector3.up), inv = Quaternion.Inverse(drift);
            hanger.transform.localPosition = A; hanger.transform.localRotation = drift;
            GameObject leaf = new GameObject("leaf"); leaf.layer = WorldButtonLayer(); leaf.transform.SetParent(hanger.transform, false);
            SnSoup s = new SnSoup();
            var kept = new System.Collections.Generic.List<System.Collections.Generic.List<SnPv>>();
            Vector3 nOut = Vector3.zero;
            System.Collections.Generic.Dictionary<string, int> edges = new System.Collections.Generic.Dictionary<string, int>();
            // Direction-free edge key: the two vertex keys are ordered first, so (u, v) and (v, u)
            // give the same string.
            Func<Vector3, Vector3, string> ekey = (u0, v0) => { string k0 = SnKey(u0), k1 = SnKey(v0); return string.CompareOrdinal(k0, k1) < 0 ? k0 + "|" + k1 : k1 + "|" + k0; };
            foreach (var poly in d.leaf)
            { var pw = new System.Collections.Generic.List<SnPv>(poly.Count); foreach (SnPv v in poly) pw.Add(new SnPv { p = inv * (v.p - A), n = inv * v.n, u = v.u });
                // Degenerate polygons are skipped. The first usable polygon's Newell normal fixes
                // the facing, and polygons facing the other way are dropped, keeping one side of
                // the source leaf to thicken.
                Vector3 Nw = SnNewell(pw); if (Nw.sqrMagnitude < 1e-10f) continue;
                if (nOut == Vector3.zero) nOut = Nw.normalized;
                if (Vector3.Dot(Nw, nOut) <= 0f) continue;
                kept.Add(pw); }
            { Vector3 nH = nOut * 0.02f;
                // Counts how many kept polygons use each edge; a count of 1 marks the leaf's
                // outline.
                foreach (var poly in kept) for (int i = 0; i < poly.Count; i++) { string key = ekey(poly[i].p, poly[(i + 1) % poly.Count].p); int cnt; edges.TryGetValue(key, out cnt); edges[key] = cnt + 1; }
                foreach (var poly in kept)
                { var pa = new System.Collections.Generic.List<SnPv>(poly.Count); var pb = new System.Collections.Generic.List<SnPv>(poly.Count);
                    // Front copy at +0.02 and back copy at -0.02 along nOut, the back run through
                    // SnFlip, giving a leaf 0.04 thick.
                    foreach (SnPv v in poly) { pa.Add(new SnPv { p = v.p + nH, n = nOut, u = v.u }); pb.Add(new SnPv { p = v.p - nH, n = nOut, u = v.u }); }
                    s.Add(pa); s.Add(SnFlip(pb));
                    for (int i = 0; i < poly.Count; i++)   // open edges -> a thin side strip
                    { Vector3 u0 = poly[i].p, v0 = poly[(i + 1) % poly.Count].p; if (edges[ekey(u0, v0)] != 1) continue;
                        // The side normal lies in the leaf plane, perpendicular to the edge;
                        // zero-length edges are skipped.
                        Vector3 nn = Vector3.Cross(v0 - u0, nOut); if (nn.sqrMagnitude < 1e-10f) continue; nn.Normalize();
                        s.Add(new System.Collections.Generic.List<SnPv> {
                            new SnPv { p = u0 + nH, n = nn, u = poly[i].u }, new SnPv { p = u0 - nH, n = nn, u = poly[i].u },
                            new SnPv { p = v0 - nH, n = nn, u = poly[(i + 1) % poly.Count].u }, new SnPv { p = v0 + nH, n = nn, u = poly[(i + 1) % poly.Count].u } }); } } }
            Mesh grail;
            // With no surviving polygons, a plain Mb box is used instead, painted with
            // _snDarkWood, or oak if that is unset.
            if (s.Tris > 0)
            { grail = s.Mesh("sen'na door leaf (the game's own)"); leaf.AddComponent<MeshRenderer>().sharedMaterial = paint; }
            else
            { Mb fb = new Mb(1f, false); fb.Box(new Vector3(0f, 0.125f, -0.02f), new Vector3(1f, 1.749f, 0.02f));
                grail = fb.Mesh("sen'na door leaf (plain)"); leaf.AddComponent<MeshRenderer>().sharedMaterial = _snDarkWood ?? oak; }
            _snCut.Add(grail); leaf.AddComponent<MeshFilter>().sharedMesh = grail;
            // The collider is fixed and independent of the mesh: 1 wide, 1.63 tall and 0.07 thick,
            // centred 0.5 from the hinge.
            BoxCollider lc = leaf.AddComponent<BoxCollider>(); lc.center = new Vector3(0.5f, 0.94f, 0f); lc.size = new Vector3(1f, 1.63f, 0.07f);
            // The open pose is an 80° turn about the hinge's up axis.
            MaleficDoor mdf = leaf.AddComponent<MaleficDoor>(); mdf.hinge = hanger.transform; mdf.open = Quaternion.Euler(0f, 80f, 0f); mdf.estate = est; mdf.description = says; mdf.lockedSays = lockedSays;
            // hang stays null unless a sale board is hung, and that board is what the caller gets
            // back.
            GameObject hang = null;
            if (withBoard && est != null && MaleficLocked(est) && est.pb != null)   // a sale board hung on the locked door
            { hang = MaleficSaleBoard(leaf.transform, est, new Vector3(0.5f, 1.18f, 0.035f), Quaternion.Euler(0f, 180f, 0f), oak); _snDoorBoards.Add(hang); }
            return hang;
        }

        // The doorway's section: the opening cut through the wall, the floor, and a ramp down to the ground outside.
        private float SnDoorStep(Transform b, SnDoorX d, Terrain terr, float F, Vector2 hutC)
        {
            // Heights and points here are in _snFrame's local space; the raycast converts in and
            // out through it.
            Transform ep = _snFrame;
            float yaw = Mathf.Atan2(d.n.x, d.n.y) * Mathf.Rad2Deg;
            // Depth from the door origin to the wall surface at s, sampled 1 above d.fl, plus
            // 0.02.
            Func<float, float> half = s => { Vector3 lw = SnLin(d.o, d.n, d.tan, s, d.fl + 1f, hutC, d.fl + SnPiv); return Vector2.Dot(new Vector2(lw.x, lw.z) - d.o, d.n) + 0.02f; };
            // Fills the wall from F to F + 2.25 around the pointed opening of half-width 0.49, out
            // to s = ±1, from that wall depth to 0.1.
            SnOpeningCols(b, "hut doorway wall", h => SnPointedHalf(0.49f, h - d.fl, SnRevealApex), F, F + 2.25f, 1f, yaw,
                half, 0.1f, (s, dd) => SnDp(d, s, dd));
            SnSolid(b, "hut doorway floor", new[] { SnAt(SnDp(d, -0.56f, -0.72f), F), SnAt(SnDp(d, -0.56f, 0.05f), F), SnAt(SnDp(d, 0.56f, 0.05f), F), SnAt(SnDp(d, 0.56f, -0.72f), F) }, 0.35f);
            Vector3 aTop = SnDp(d, 0f, 1.25f), bGnd = SnDp(d, 0f, -0.2f);
            // Ground height 1.25 along the door depth. Any non-terrain collider hit that isn't
            // under b raises it. The ray starts at F + 1.5 and reaches 3 down, so hits below F -
            // 1.5 are missed.
            float sill = FrameGround(terr, ep, aTop.x, aTop.z);
            foreach (RaycastHit rh in Physics.RaycastAll(ep.TransformPoint(new Vector3(aTop.x, F + 1.5f, aTop.z)), Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore))
                if (rh.collider != null && !(rh.collider is TerrainCollider) && !rh.collider.transform.IsChildOf(b)) sill = Mathf.Max(sill, ep.InverseTransformPoint(rh.point).y);
            // A ramp is made only when that ground is above F - 1; its outer end sits at the
            // ground, capped at F, and it meets F at depth -0.2.
            if (sill > F - 1f)
                Ramp(b, "hut door slope", new Vector3(aTop.x, Mathf.Min(sill, F), aTop.z),
                    new Vector3(bGnd.x, F, bGnd.z), new Vector3(d.tan.x, 0f, d.tan.y), 1.25f, 0.3f);
            // A failure in grass clearing is swallowed so the doorway is still built.
            try { ClearGrassAround(terr, ep.TransformPoint(SnDp(d, 0f, -0.2f)), 1.6f); } catch (Exception) { }
            return sill;
        }

        static Vector3 SnAt(Vector3 p, float y) { p.y = y; return p; }
        /// <summary>
        /// Fills a wall opening with boxes. It walks up from y0 in 0.08 steps and merges
        /// neighbouring steps whose opening half-width e matches within 1e-3. Each band gets one
        /// full-width block where the opening is shut, two side blocks from e to sMax where it is
        /// part open, and none where it reaches sMax. Returns the box count.
        /// </summary>
        private static int SnOpeningCols(Transform b, string name, Func<float, float> half,
                                         float y0, float y1, float sMax, float brg,
                                         Func<float, float> dIn, float d1, Func<float, float, Vector3> P)
        {
            int n = 0;
            for (float y = y0;y < y1 - 0.005f;)
            {
                float y2 = Mathf.Min(y1, y + 0.08f);
                // The half-width is the largest of the bottom, top and middle samples, so blocks
                // never reach into the opening at those heights.
                float e = Mathf.Max(half(y), Mathf.Max(half(y2), half(0.5f * (y + y2))));
                while (y2 < y1 - 0.005f)
                {
                    float y3 = Mathf.Min(y1, y2 + 0.08f);
                    // A band ends as soon as the next step's width differs, so a taper yields one
                    // 0.08 band per step while straight jambs merge into one tall band.
                    if (Mathf.Abs(Mathf.Max(half(y2), Mathf.Max(half(y3), half(0.5f * (y2 + y3)))) - e) > 1e-3f) break;
                    y2 = y3;
                }
                float cy = 0.5f * (y + y2), h = y2 - y;
                if (e <= 2e-3f)                                                    // single block
                {
                    Vector3 c = P(0f, 0.5f * (dIn(0f) + d1)); c.y = cy;
                    SnBoxAt(b, name, c, brg, 2f * sMax, h, d1 - dIn(0f)); n++;
                }
                else if (e < sMax - 0.01f)                                         // two blocks
                    foreach (float s in new[] { -1f, 1f })
                    { Vector3 c = P(s * 0.5f * (e + sMax), 0.5f * (dIn(e) + d1)); c.y = cy;
                        // Example: with sMax = 1 and e = 0.49, each side block is 0.51 wide,
                        // centred at s = ±0.745, and reaches from dIn(0.49) to d1.
                        SnBoxAt(b, name, c, brg, sMax - e, h, d1 - dIn(e)); n++; }
                y = y2;
            }
            return n;
        }

        /// <summary>
        /// Lays n segments of skirting round the circle of radius rl at height y. Each segment is a
        /// 0.12-tall face at rl - 0.014 plus a cap out to rl + 0.01, both facing the centre. The
        /// open predicate marks gaps to leave out.
        /// </summary>
        private static void SnSkirt(Mb dark, Vector2 c, float rl, float y, int n, Func<Vector2, bool> open)
        {
            float trl = rl - 0.014f;
            for (int i = 0; i < n; i++)
            {
                float a0 = i * 360f / n, a1 = (i + 1) * 360f / n;
                Vector2 mid = SnDir(a0 * 0.5f + a1 * 0.5f);
                if (open != null)
                {
                    // Segments open at both ends are skipped, and those whose ends differ are cut
                    // at the boundary. A segment closed at both ends but open at its middle is
                    // dropped whole.
                    bool o0 = open(c + SnDir(a0) * rl), o1 = open(c + SnDir(a1) * rl);
                    if (o0 && o1) continue;
                    if (o0 != o1) { float lo = a0, hi = a1;
                        // Bisection keeps lo on the o0 side. With n = 64, a 5.625° segment narrows
                        // in 14 halvings to about 0.0003°, and the kept part is the closed side.
                        for (int it = 0; it < 14; it++) { float am = 0.5f * (lo + hi); if (open(c + SnDir(am) * rl) == o0) lo = am; else hi = am; }
                        if (o0) a0 = hi; else a1 = lo; mid = SnDir(a0 * 0.5f + a1 * 0.5f); }
                    else if (open(c + mid * rl)) continue;
                }
                Vector3 outnD = new Vector3(-mid.x, 0f, -mid.y), tangD = new Vector3(mid.y, 0f, -mid.x);
                dark.Face(SnRP(c, a0, trl, y), SnRP(c, a1, trl, y), SnRP(c, a1, trl, y + 0.12f), SnRP(c, a0, trl, y + 0.12f), outnD, tangD, Vector3.up);
                dark.Face(SnRP(c, a0, trl, y + 0.12f), SnRP(c, a1, trl, y + 0.12f), SnRP(c, a1, rl + 0.01f, y + 0.12f), SnRP(c, a0, rl + 0.01f, y + 0.12f), Vector3.up, tangD, outnD);
            }
        }

        // The wall's board band, then a ring of shelves (32 bays of 11.25°) with a ledger under each.
        private int SnShelfRing(Transform b, Mb dark, Mb shelf, Vector2 c, float py, float k, Func<float, bool> noShelf, Func<float, bool> noLedger, float boardOff0 = float.NaN, float boardOff1 = float.NaN)
        {
            // Board band: inner face at rk = 2.84k from yb to ya, a back face 0.004 further out,
            // and a bottom face out to rb = 2.875k.
            float rk = k * 2.84f, rb = k * 2.875f, yb = py + k * 1.975f, ya = py + k * 2.169238f + 0.03f;
            // Without offsets the boards go round the full 360° from 0. With both, they run from
            // boardOff1 forward to boardOff0, wrapped into 0..360.
            float origin = float.IsNaN(boardOff0) ? 0f : boardOff1;
            float span = float.IsNaN(boardOff0) ? 360f : Mathf.Repeat(boardOff0 - boardOff1, 360f);
            // One board per 5.625° or part of it: 90° gives 16 boards and 360° gives 64. The 1e-3
            // keeps an exact multiple from gaining a board, and a zero span still yields one.
            int boards = Mathf.Max(1, Mathf.CeilToInt(span / 5.625f - 1e-3f));
            for (int g = 0; g < boards; g++)
            {
                float g0 = origin + span * g / boards, g1 = origin + span * (g + 1) / boards;
                Vector2 m = SnDir(0.5f * (g0 + g1));
                Vector3 outn = new Vector3(-m.x, 0f, -m.y), tang = new Vector3(m.y, 0f, -m.x);
                dark.Face(SnRP(c, g0, rk, yb), SnRP(c, g1, rk, yb), SnRP(c, g1, rk, ya), SnRP(c, g0, rk, ya), outn, tang, Vector3.up);
                dark.Face(SnRP(c, g0, rk + 0.004f, yb), SnRP(c, g1, rk + 0.004f, yb), SnRP(c, g1, rk + 0.004f, ya), SnRP(c, g0, rk + 0.004f, ya), -outn, tang, Vector3.up);
                dark.Face(SnRP(c, g0, rk, yb), SnRP(c, g1, rk, yb), SnRP(c, g1, rb, yb), SnRP(c, g0, rb, yb), Vector3.down, tang, outn);
            }
            int n = 0;
            Rect pr = _snPlank;
            Vector2 uv0, uv1, uv2, uv3;
            // The corner order swaps with _snPlankAlongU so the same axis of the plank rectangle
            // follows the ring tangent either way.
            if (_snHavePlank && _snPlankAlongU)
            { uv0 = new Vector2(pr.xMin, pr.yMin); uv1 = new Vector2(pr.xMax, pr.yMin); uv2 = new Vector2(pr.xMax, pr.yMax); uv3 = new Vector2(pr.xMin, pr.yMax); }
            else
            { uv0 = new Vector2(pr.xMin, pr.yMin); uv1 = new Vector2(pr.xMin, pr.yMax); uv2 = new Vector2(pr.xMax, pr.yMax); uv3 = new Vector2(pr.xMax, pr.yMin); }
            // cp picks a point in the plank rectangle by fractions along and across in the same
            // orientation. eA and eB are thin strips for the front and side edges, eB the shorter.
            Func<float, float, Vector2> cp = (along, across) => _snPlankAlongU
                ? new Vector2(Mathf.Lerp(pr.xMin, pr.xMax, along), Mathf.Lerp(pr.yMin, pr.yMax, across))
                : new Vector2(Mathf.Lerp(pr.xMin, pr.xMax, across), Mathf.Lerp(pr.yMin, pr.yMax, along));
            Vector2 eA0 = cp(0.04f, 0.42f), eA1 = cp(0.96f, 0.42f), eA2 = cp(0.96f, 0.54f), eA3 = cp(0.04f, 0.54f);
            Vector2 eB0 = cp(0.3f, 0.42f), eB1 = cp(0.7f, 0.42f), eB2 = cp(0.7f, 0.54f), eB3 = cp(0.3f, 0.54f);
            // Each shelf is a slab from ri = 2.62k to ro = 2.875k, top at ys and 0.03 thick; the
            // ledger face stands at rl = 2.8k.
            float ri = k * 2.62f, ro = k * 2.875f, ys = py + k * 1.819f + 0.012f, rl = k * 2.8f;
            Vector3 th = Vector3.up * 0.03f;
            for (int i = 0; i < 32; i++)
            {
                // Bays are tested at their middle angle; a skipped bay gets no shelf, ledger or
                // collider and is not counted.
                float a0 = i * 11.25f, a1 = a0 + 11.25f, am = a0 + 5.625f;
                if (noShelf != null && noShelf(am)) continue;
                Vector2 md = SnDir(am);
                Vector3 rad = new Vector3(md.x, 0f, md.y), tng = new Vector3(md.y, 0f, -md.x);
                Vector3 p00 = SnRP(c, a0, ri, ys), p10 = SnRP(c, a1, ri, ys), p01 = SnRP(c, a0, ro, ys), p11 = SnRP(c, a1, ro, ys);
                if (_snHavePlank)
                {
                    // No outer edge face is built; the shelf's outer edge is at ro, the same
                    // radius as the band's rb.
                    shelf.FaceUV(p00, p10, p11, p01, Vector3.up, uv0, uv1, uv2, uv3);
                    shelf.FaceUV(p00 - th, p10 - th, p11 - th, p01 - th, Vector3.down, uv0, uv1, uv2, uv3);
                    shelf.FaceUV(p00 - th, p10 - th, p10, p00, -rad, eA0, eA1, eA2, eA3);
                    shelf.FaceUV(p00 - th, p01 - th, p01, p00, -tng, eB0, eB1, eB2, eB3);
                    shelf.FaceUV(p10 - th, p11 - th, p11, p10, tng, eB0, eB1, eB2, eB3);
                }
                else
                {
                    shelf.Face(p00, p10, p11, p01, Vector3.up, tng, rad);
                    shelf.Face(p00 - th, p10 - th, p11 - th, p01 - th, Vector3.down, tng, rad);
                    shelf.Face(p00 - th, p10 - th, p10, p00, -rad, tng, Vector3.up);
                    shelf.Face(p00 - th, p01 - th, p01, p00, -tng, rad, Vector3.up);
                    shelf.Face(p10 - th, p11 - th, p11, p10, tng, rad, Vector3.up);
                }
                if (noLedger == null || !noLedger(am))
                {
                    // The ledger is 0.045 tall with its top at the shelf's underside, plus a
                    // bottom face running out to ro.
                    float lt = ys - 0.03f, lb = lt - 0.045f;
                    dark.Face(SnRP(c, a0, rl, lb), SnRP(c, a1, rl, lb), SnRP(c, a1, rl, lt), SnRP(c, a0, rl, lt), -rad, tng, Vector3.up);
                    dark.Face(SnRP(c, a0, rl, lb), SnRP(c, a1, rl, lb), SnRP(c, a1, ro, lb), SnRP(c, a0, ro, lb), Vector3.down, tng, rad);
                }
                // 0.09817477 rad is 5.625°, half a bay. Scaling the mid-radius by its cosine sets
                // the box centre on the bay's chord, and its width is the outer chord plus 0.02.
                // The box is 0.03 tall, ro - ri deep and turned to am.
                SnBoxAt(b, "wall shelf", SnRP(c, am, (ri + ro) * 0.5f * Mathf.Cos(0.09817477f), ys - 0.015f), am, 2f * ro * Mathf.Sin(0.09817477f) + 0.02f, 0.03f, ro - ri);
                n++;
            }
            return n;
        }
    }
}
