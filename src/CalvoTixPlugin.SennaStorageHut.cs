/*
 * Builds the interior of Sen'na's round storage hut inside the game's own hut, and holds the
 * geometry helpers that the build uses. SnBuildStore reads the hut and door found in _snSite and
 * lowers the ground under the hut. It then lays the floor, trim, ribs, shelf, walls and door,
 * hangs the result under _snFrame and returns a text report. A carving region (SnReg) is a convex
 * set of planes: a point lies inside when every plane gives a value of zero or less. SnCyl,
 * SnProfile, SnWedge, SnRoundHole and SnOct build these regions, and SnClip, SnCarve, SnCarveAll
 * and SnInside cut polygons against them. SnHut and SnDoor read the hut's and the door's
 * transforms into frame-local centres, heights and door axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the hut's interior under _snFrame and returns a one-line report. The root object
        /// is created and stored in _snStoreGo before the check on si.S, so a failed lookup still
        /// leaves an empty root in place. Ground work, the shelf and the load guard each run in
        /// their own try, so a failure there is logged and the build goes on.
        /// </summary>
        private string SnBuildStore()
        {
            Transform frame = _snFrame; Terrain t = _snFarm.terr;
            SnSite si = _snSite;
            GameObject back = new GameObject(SnStoreName); back.transform.SetParent(frame, false);
            Transform room = back.transform; _snStoreGo = back;
            // si.S supplies the centre c, the pivot height py and the game's floor height fl, and
            // every part below is placed from them.
            if (si.S == null)
            {
                return "the south hut was not found in the town - nothing built.";
            }
            // FeyWood may give null, and the ?? then falls back to the farm's own timber or
            // boards.
            UnityEngine.Material vbk = FeyWood("oak_beam.jpg") ?? _farmTimber;      // oak
            UnityEngine.Material vfl = FeyWood("fir_floor.jpg") ?? _farmBoards;
            // The dark and blonde woods fall back to the oak beam when their own materials are
            // absent.
            UnityEngine.Material dark = _snDarkWood ?? vbk, blond = _snLightWood ?? vbk, stipple = si.paint;
            UnityEngine.Material plankMat = _snHavePlank ? _snPlankMat : vfl;
            Vector2 c = si.S.c;
            float fl = si.S.fl;
            // y is the plank top, SnLift above the game's floor. The floor, the regions, the door
            // quad and the load guard all measure from it.
            float y = fl + SnLift;
            int flattened = 0;
            UnityEngine.Material patMat;
            Vector2 o2;
            List<SnReg> reg;
            Mb floor, wbIns;
            int ring;
            MaleficEstate est;
            float approach;
            try
            {
                // Only terrain points within 2.7 + 0.45 of the centre, inside a 12 by 12 box, go
                // down to 0.03 below fl.
                flattened = SnLowerGround(t, frame, c - new Vector2(6f, 6f), c + new Vector2(6f, 6f),
                    q => (q - c).magnitude < 2.7f + 0.45f, fl - 0.03f);
                // Grass is cleared out to 3.3, a little beyond the 3.15 disc that was lowered. c
                // is frame-local, so it is taken to world space first.
                ClearGrassAround(t, frame.TransformPoint(new UnityEngine.Vector3(c.x, fl, c.y)), 2.7f + 0.6f);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Sailwind Farming: the ground under Sen'na's storage hut - " + ex.Message);
            }
            // When SnBoardsMat gives null, the inside walls keep the hut's own UVs and the stipple
            // material. Otherwise they get board UVs from SnBoardUVs.
            patMat = SnBoardsMat();
            SnShow(room, "the hut's own faces, cut", si.patchStore, stipple);
            SnShow(room, patMat != null
                    ? "inside walls (the Martello tower's green boards)"
                    : "inside walls (the hut's own blue)",
                patMat != null ? SnBoardUVs(si.linStore, c, c, Vector2.up, 2.9f, true, y) : si.linStore,
                patMat ?? stipple);
            o2 = si.dS != null ? si.dS.n : Vector2.up;   // the doorstep gap: the wall and the floor break here
            // The cylinder has radius 2.89 and reaches from 0.5 below to 0.5 above the plank top.
            // The list goes to SnPlankFloor together with the doorstep's box.
            reg = new List<SnReg> { SnCyl(c, 2.89f, y - 0.5f, y + 0.5f) };   // the room's volume
            // The doorstep's box spans SnTunnelW either side of the door's middle, and along n
            // from -0.75 to -0.012.
            if (si.dS != null) { reg.Add(SnProfile(si.dS.o, si.dS.n, si.dS.tan, new List<UnityEngine.Vector3> { new UnityEngine.Vector3(1f, 0f, -SnTunnelW), new UnityEngine.Vector3(-1f, 0f, -SnTunnelW) }, -0.75f, -0.012f, y - 0.5f, y + 0.5f, SnTunnelW)); }
            // The planks cover a rectangle from -3.9 to 3.9 by -3.36 to 3.36, turned by o2.
            SnShow(room, "plank floor (the boardwalk's boards)",
                SnPlankFloor("sen'na storage hut floor", c, o2, -3.9f, 3.9f, -3.36f, 3.36f, y, reg.ToArray()), plankMat);
            // These two builders collect the trim, skirt, ribs and shelf work below. They only
            // become objects at their Make calls further down.
            floor = new Mb(1f, false);
            wbIns = new Mb(1f, false);
            // winY sits 0.015 below the plank top.
            float winY = y - 0.015f;
            // 48 points at 7.5 degree steps close the full circle (48 × 7.5 = 360) at radius 2.9,
            // just outside the 2.89 cylinder.
            UnityEngine.Vector3[] ins = new UnityEngine.Vector3[48];
            for (int i = 0; i < 48; i++) { ins[i] = SnRP(c, i * 7.5f, 2.9f, winY); }
            floor.Poly(ins, UnityEngine.Vector3.up, UnityEngine.Vector3.right, UnityEngine.Vector3.forward);
            if (si.dS != null)
            {
                // This quad covers the same doorstep span as the region: SnTunnelW either side of
                // the door's middle, and -0.75 to -0.012 along n.
                floor.Face(SnAt(SnDp(si.dS, -SnTunnelW, -0.75f, 0f), winY),
                           SnAt(SnDp(si.dS, -SnTunnelW, -0.012f, 0f), winY),
                           SnAt(SnDp(si.dS, +SnTunnelW, -0.012f, 0f), winY),
                           SnAt(SnDp(si.dS, +SnTunnelW, -0.75f, 0f), winY),
                           UnityEngine.Vector3.up, UnityEngine.Vector3.right, UnityEngine.Vector3.forward);
            }
            if (si.dS != null)
            {
                SnTunnelTrim(floor, wbIns, si.dS, c, y);
            }
            // A point is at the door when it lies within half of the door's middle across the door
            // and between -0.9 and 0.4 along n. With no door, no point is, so the skirt,
            // shelf and walls run the whole circle.
            Func<Vector2, float, bool> atDoor = (q, half) =>
            {
                if (si.dS == null) { return false; }
                UnityEngine.Vector2 d = q - si.dS.o;
                return Mathf.Abs(UnityEngine.Vector2.Dot(d, si.dS.tan)) < half
                    && UnityEngine.Vector2.Dot(d, si.dS.n) > -0.9f && UnityEngine.Vector2.Dot(d, si.dS.n) < 0.4f;
            };
            // The skirt runs in 64 steps and skips points at the door, using a half-width of
            // SnTunnelW + 0.002.
            SnSkirt(floor, c, SnLinAt(0.2f, 1f), y, 64,
                q => atDoor(q, SnTunnelW + 0.002f));
            // There are eight ribs, 45 degrees apart, starting at 40.9 degrees.
            for (int g2 = 0; g2 < 8; g2++)
            {
                float a = 40.9f + g2 * 45f;
                // The height falls 0.4901 for each unit of radius. For example, fy(0.86) = py +
                // 3.167 - 0.4901 × 0.056 - 0.035 ≈ py + 3.105, and fy(2.62) ≈ py + 2.242.
                Func<float, float> fy = r => si.S.py + 3.167f - 0.4901f * (r - 0.804f) - 0.035f;
                wbIns.Log(SnRP(c, a, 0.86f, fy(0.86f)), SnRP(c, a, 2.62f, fy(2.62f)), 0.035f, 4);
                // Each inner end is joined to the next rib's inner end, so the eight short logs
                // close a ring at radius 0.86.
                wbIns.Log(SnRP(c, a, 0.86f, fy(0.86f)), SnRP(c, a + 45f, 0.86f, fy(0.86f)), 0.03f, 4);
            }
            try
            {
                Mb shelf = new Mb(1f, false);
                // The shelf tests for the door at a point SnLinR out along each angle, with a
                // half-width of 0.62.
                SnShelfRing(room, floor, shelf, c, si.S.py, 1f, null, a => atDoor(c + SnDir(a) * SnLinR, 0.62f));
                shelf.Make(room, "wall shelf (one board to each side of the wall)", _snHavePlank ? plankMat : vbk);
            }
            catch (Exception ex) { Logger.LogWarning("Sailwind Farming: the Sen'na storage hut's shelf - " + ex.Message); }
            floor.Make(room, "dark wood (reveals, skirting)", dark);
            wbIns.Make(room, "blonde wood (arch, ribs)", blond);
            SnPuck(room, "hut floor", c, 2.93f, y, 0.4f);
            // The wall gap at the door is 0.68 either side. The returned collider count goes into
            // the report.
            ring = SnRingWalls(room, "hut wall", c, SnWallR,
                y + 1.1f, 2.3f, 64, q => atDoor(q, 0.68f));
            // Three boxes, each 2.4 high from fl, together approximate the round room: a 5.4 by
            // 2.6 box, a 2.6 by 5.4 box and a 3.9 by 3.9 square.
            Interior(room, "hut room", new UnityEngine.Vector3(c.x - 2.7f, fl, c.y - 1.3f), new UnityEngine.Vector3(c.x + 2.7f, fl + 2.4f, c.y + 1.3f));
            Interior(room, "hut room", new UnityEngine.Vector3(c.x - 1.3f, fl, c.y - 2.7f), new UnityEngine.Vector3(c.x + 1.3f, fl + 2.4f, c.y + 2.7f));
            Interior(room, "hut room", new UnityEngine.Vector3(c.x - 1.95f, fl, c.y - 1.95f), new UnityEngine.Vector3(c.x + 1.95f, fl + 2.4f, c.y + 1.95f));
            // est may be null. Then neither the building nor the sign is recorded, and the report
            // says the hut is not saved.
            est = _snStore;
            if (est != null) { est.building = back; }
            // Without a door the approach stays at the plank top. SnDoorStep replaces it when a
            // door exists.
            approach = y;
            if (si.dS != null)
            {
                GameObject sign = SnHang(room, si.dS, est, "storage hut door",
                    stipple, vbk, "hut door", true, null);
                if (est != null) { est.sign = sign; }
                approach = SnDoorStep(room, si.dS, t, y, c);
            }
            try
            {
                // keepGo lets the check notice a destroyed hut, because Unity's == null is true
                // for destroyed objects.
                GameObject keepGo = back;
                // The stand point is 1.4 along -n from the door's middle, 0.05 above the plank
                // top. Without a door it is the hut's centre.
                AlveLia.PlayerLoadGuard.BuildingStands(back, frame.TransformPoint(si.dS != null ? SnAt(SnDp(si.dS, 0f, -1.4f, 0f), y + 0.05f) : new UnityEngine.Vector3(c.x, y + 0.05f, c.y)), feet =>
                {
                    if (keepGo == null || _snFrame == null) { return null; }
                    UnityEngine.Vector3 lf = _snFrame.InverseTransformPoint(feet);
                    // Feet are taken into frame space first. They count as under the floor within
                    // 2.7 of the centre, from 4 below the plank top up to 0.15 below it.
                    if (Vector2.Distance(new Vector2(lf.x, lf.z), c) < 2.7f && lf.y < y - 0.15f && lf.y > y - 4f) { return "under the hut's floor"; }
                    return null;
                }, "the Sen'na storage hut");
            }
            catch (Exception ex) { Logger.LogWarning("Sailwind Farming: the Sen'na storage hut's load guard - " + ex.Message); }
            // The status is chosen in order: not saved when est or est.pb is missing, then for
            // sale when locked, then yours when bought, else open to anyone.
            return "one round room on a plank floor at " + y.ToString("F3") + " (the game's " + fl.ToString("F3") + "), no windows, the game's own door hung in an arched doorway (the ground outside " + approach.ToString("F2") + "), " + ring.ToString() + " wall collider(s), " + flattened.ToString() + " ground point(s) lowered; "
                + (est == null || est.pb == null ? "NOT saved (its save number is taken)" : MaleficLocked(est) ? "for sale for " + est.pb.price.ToString() + " gold, the board on its door" : est.Bought ? "yours" : "open to anyone (F1)") + ".";
        }

        /// <summary>
        /// Gives the plane value a·x + b·y + c·z + d. Its sign tells the side of the plane, and its
        /// size is a distance only when (a, b, c) has unit length.
        /// </summary>
        private static float SnG(UnityEngine.Vector4 pl, UnityEngine.Vector3 p)
        {
            return pl.x * p.x + pl.y * p.y + pl.z * p.z + pl.w;
        }
        /// <summary>
        /// Clips a polygon against one plane, walking each edge a→b. With outside true it keeps
        /// points whose value is zero or more, and with false those whose value is zero or less.
        /// </summary>
        private static List<SnPv> SnClip(List<SnPv> poly, UnityEngine.Vector4 pl, bool outside)
        {
            int n = poly.Count;
            List<SnPv> o = new List<SnPv>(n + 2);
            for (int i = 0; i < n; i++)
            {
                SnPv a = poly[i], b = poly[(i + 1) % n];
                float da = SnG(pl, a.p), db = SnG(pl, b.p);
                // Negating both values lets the same tests below keep the other side.
                if (!outside) { da = -da; db = -db; }   // keep the solid side
                if (da >= 0f) { o.Add(a); }
                if ((da >= 0f) != (db >= 0f))
                {
                    // A crossing point is added where the sign changes. For example, da = 0.2 and
                    // db = -0.6 give tk = 0.25, a quarter of the way from a to b. The normal and u
                    // are blended by the same fraction.
                    float tk = da / (da - db);
                    o.Add(new SnPv { p = a.p + (b.p - a.p) * tk, n = a.n + (b.n - a.n) * tk, u = a.u + (b.u - a.u) * tk });
                }
            }
            return o;
        }
        /// <summary>
        /// Halves the length of the summed fan cross products from vertex 0, which gives the area
        /// of a planar polygon.
        /// </summary>
        private static float SnArea(List<SnPv> poly)
        {
            UnityEngine.Vector3 n = UnityEngine.Vector3.zero;
            for (int i = 1; i + 1 < poly.Count; i++) { n += UnityEngine.Vector3.Cross(poly[i].p - poly[0].p, poly[i + 1].p - poly[0].p); }
            return n.magnitude * 0.5f;
        }
        /// <summary>
        /// Peels the polygon plane by plane. The part beyond each plane is set aside, and the rest
        /// goes on to the next plane, so what stays is inside all of them.
        /// </summary>
        private static bool SnCarve(List<SnPv> poly, SnReg reg, List<List<SnPv>> outside, out List<SnPv> inside)
        {
            inside = null;
            List<SnPv> stay = poly;
            List<List<SnPv>> cut = null;
            for (int k = 0; k < reg.pl.Length; k++)
            {
                List<SnPv> now = SnClip(stay, reg.pl[k], true);
                if (now.Count >= 3 && SnArea(now) > 1e-7f)
                {
                    if (cut == null) { cut = new List<List<SnPv>>(); }
                    cut.Add(now);
                }
                stay = SnClip(stay, reg.pl[k], false);
                // On a false return nothing is added to outside, so the caller keeps the polygon
                // whole.
                if (stay.Count < 3) { return false; }
            }
            // Slivers of 1e-6 or less inside, or 1e-7 or less outside, are dropped as empty.
            if (SnArea(stay) < 1e-6f) { return false; }
            inside = stay;
            if (cut != null) { outside.AddRange(cut); }
            return true;
        }
        /// <summary>
        /// Replaces, in place, each polygon the region cuts with its outside pieces, and can
        /// collect the inside parts. A polygon that Misses rules out, or that SnCarve rejects, is
        /// kept unchanged. Returns whether any polygon was cut.
        /// </summary>
        private static bool SnCarveAll(List<List<SnPv>> polys, SnReg reg, List<List<SnPv>> insides = null)
        {
            bool hit = false;
            List<List<SnPv>> keep = new List<List<SnPv>>(polys.Count + 4);
            foreach (List<SnPv> q in polys)
            {
                List<SnPv> inside;
                if (!reg.Misses(q) && SnCarve(q, reg, keep, out inside))
                {
                    hit = true;
                    if (insides != null) { insides.Add(inside); }
                    continue;
                }
                keep.Add(q);
            }
            polys.Clear(); polys.AddRange(keep);
            return hit;
        }
        // What is left of a face inside an opening.
        private static List<SnPv> SnInside(List<SnPv> poly, SnReg reg)
        {
            // Unlike SnCarve, nothing outside is kept.
            List<SnPv> inr = poly;
            for (int k = 0; k < reg.pl.Length; k++)
            {
                inr = SnClip(inr, reg.pl[k], false);
                if (inr.Count < 3) { return null; }
            }
            return SnArea(inr) < 1e-7f ? null : inr;
        }
        /// <summary>
        /// n vertical planes, each at distance r from c along its direction, make an n-sided prism
        /// whose faces touch the circle of radius r. With the default n = 32, the planes are 11.25
        /// degrees apart.
        /// </summary>
        private static SnReg SnCyl(UnityEngine.Vector2 c, float r, float y0, float y1, int n = 32)
        {
            UnityEngine.Vector4[] p = new UnityEngine.Vector4[n + 2];
            for (int k = 0; k < n; k++)
            {
                UnityEngine.Vector2 d = SnDir(k * 360f / n);
                p[k] = new UnityEngine.Vector4(d.x, 0f, d.y, -(c.x * d.x + c.y * d.y) - r);
            }
            // The bottom plane keeps y ≥ y0 and the top plane keeps y ≤ y1. The bounding box is
            // padded 0.1 sideways.
            p[n] = new UnityEngine.Vector4(0f, -1f, 0f, y0);
            p[n + 1] = new UnityEngine.Vector4(0f, 1f, 0f, -y1);
            return new SnReg { pl = p, lo = new UnityEngine.Vector3(c.x - r - 0.1f, y0, c.y - r - 0.1f), hi = new UnityEngine.Vector3(c.x + r + 0.1f, y1, c.y + r + 0.1f) };
        }
        /// <summary>
        /// Each shape entry (x, y, z) is a plane in the door's cross-section: x × s + y × height +
        /// z ≤ 0, where s is the distance across from o along tan. Height is the frame's own y, not
        /// a height above o.
        /// </summary>
        private static SnReg SnProfile(UnityEngine.Vector2 o, UnityEngine.Vector2 n, UnityEngine.Vector2 tan,
            List<UnityEngine.Vector3> shape, float d0, float d1, float y0, float y1, float half)
        {
            UnityEngine.Vector4[] p = new UnityEngine.Vector4[shape.Count + 2];
            float o1 = o.x * tan.x + o.y * tan.y, o2 = o.x * n.x + o.y * n.y;
            for (int k = 0; k < shape.Count; k++)
            {
                p[k] = new UnityEngine.Vector4(shape[k].x * tan.x, shape[k].y, shape[k].x * tan.y, shape[k].z - shape[k].x * o1);
            }
            // These two planes keep the depth along n from o between d0 and d1.
            p[shape.Count] = new UnityEngine.Vector4(-n.x, 0f, -n.y, d0 + o2);
            p[shape.Count + 1] = new UnityEngine.Vector4(n.x, 0f, n.y, -o2 - d1);
            UnityEngine.Vector3 lo = new UnityEngine.Vector3(float.MaxValue, y0, float.MaxValue), hi = new UnityEngine.Vector3(float.MinValue, y1, float.MinValue);
            // The bounding box is built from the four corners at ±half across and at d0 and d1
            // deep, padded 0.01.
            foreach (float jx in new[] { -half, half })
            {
                foreach (float dp in new[] { d0, d1 })
                {
                    UnityEngine.Vector2 w = o + tan * jx + n * dp;
                    lo.x = Mathf.Min(lo.x, w.x - 0.01f); lo.z = Mathf.Min(lo.z, w.y - 0.01f);
                    hi.x = Mathf.Max(hi.x, w.x + 0.01f); hi.z = Mathf.Max(hi.z, w.y + 0.01f);
                }
            }
            return new SnReg { pl = p, lo = lo, hi = hi };
        }
        /// <summary>
        /// Gives n planes around the point (0, hc) in the cross-section. Each face sits at
        /// R·cos(π/n), so the polygon's corners lie on the circle of radius R. The last entry keeps
        /// height ≥ floor.
        /// </summary>
        private static List<UnityEngine.Vector3> SnCircleShape(float R, float hc, float floor, int n = 20)
        {
            List<UnityEngine.Vector3> s = new List<UnityEngine.Vector3>();
            for (int k = 0; k < n; k++)
            {
                float a = (k + 0.5f) * 2f * UnityEngine.Mathf.PI / n;
                s.Add(new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a), -hc * UnityEngine.Mathf.Sin(a) - R * UnityEngine.Mathf.Cos(UnityEngine.Mathf.PI / n)));
            }
            s.Add(new UnityEngine.Vector3(0f, -1f, floor));
            return s;
        }
        /// <summary>
        /// spring and floor are frame heights, as SnProfile reads them.
        /// </summary>
        private static List<UnityEngine.Vector3> SnArchShape(float W, float spring, float floor, int n = 10)
        {
            List<UnityEngine.Vector3> s = new List<UnityEngine.Vector3>();
            // the door's own frame: straight to the spring, then a semicircle
            s.Add(new UnityEngine.Vector3(1f, 0f, -W));
            s.Add(new UnityEngine.Vector3(-1f, 0f, -W));
            s.Add(new UnityEngine.Vector3(0f, -1f, floor));
            // The half-turn planes have corners at k·π/n for k = 0 to n, so the spring corners
            // fall exactly at (±W, spring). Below the spring, the straight sides bound the shape.
            for (int k = 0; k < n; k++)
            {
                float a = UnityEngine.Mathf.PI * (k + 0.5f) / n;
                s.Add(new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a), -spring * UnityEngine.Mathf.Sin(a) - W * UnityEngine.Mathf.Cos(UnityEngine.Mathf.PI / (2f * n))));
            }
            return s;
        }
        /// <summary>
        /// Gives the half-width of a pointed arch at height h. Two arcs of radius r = (W² + rise²)
        /// / (2W) each pass through a spring corner and the apex. For example, with W = 0.5 and
        /// rise = 1, r = 1.25 and hh = 0.6 gives 0.5 - 1.25 + √1.2025 ≈ 0.347. When rise equals W,
        /// r equals W and the arch becomes a semicircle.
        /// </summary>
        private static float SnPointedHalf(float W, float h, float apex = SnPostApex)
        {
            float spring = SnPostSpring, rise = apex - SnPostSpring;
            if (h <= spring) { return W; }
            float hh = h - spring;
            if (hh >= rise) { return 0f; }
            float r = (W * W + rise * rise) / (2f * W);   // the circle through spring-corners and apex
            return Mathf.Max(0f, W - r + Mathf.Sqrt(Mathf.Max(0f, r * r - hh * hh)));
        }
        private static List<UnityEngine.Vector3> SnPointedShape(float W, float spring, float apex, float floor, int n = 6)
        {
            List<UnityEngine.Vector3> s = new List<UnityEngine.Vector3>();
            s.Add(new UnityEngine.Vector3(1f, 0f, -W));
            s.Add(new UnityEngine.Vector3(-1f, 0f, -W));
            s.Add(new UnityEngine.Vector3(0f, -1f, floor));
            float rise = apex - spring;   // a pointed arch: two arcs that meet in the middle at the apex height
            // half holds the arcs' radius r. Each arc is centred at spring height, r - W across on
            // the far side.
            float half = (W * W + rise * rise) / (2f * W);
            // phi is the angle up to the apex as seen from an arc's centre.
            float phi = Mathf.Atan2(rise, half - W);
            for (int k = 0; k < n; k++)
            {
                float a = phi * (k + 0.5f) / n;
                float x = Mathf.Cos(a), v = Mathf.Sin(a);
                // Each face sits at r / cos(phi / 2n) from its arc's centre, a little beyond the
                // arc.
                float R = half / Mathf.Cos(phi * 0.5f / n);
                s.Add(new UnityEngine.Vector3(x, v, x * (half - W) - v * spring - R));
                // The mirrored plane gives the other arc, centred on the opposite side.
                s.Add(new UnityEngine.Vector3(-x, v, x * (half - W) - v * spring - R));
            }
            return s;
        }
        // a round hole: an n-sided prism through the plank
        private static SnReg SnRoundHole(UnityEngine.Vector3 c3, UnityEngine.Vector2 n2, float R, float depth)
        {
            // tn is n2 turned a quarter turn, and it serves as the across axis.
            UnityEngine.Vector2 tn = new UnityEngine.Vector2(n2.y, -n2.x);
            List<UnityEngine.Vector3> shape = new List<UnityEngine.Vector3>();
            for (int k = 0; k < 24; k++)   // the cylinder's 24 faces, round
            {
                float a = (k + 0.5f) * 2f * UnityEngine.Mathf.PI / 24f;
                shape.Add(new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a), -c3.y * UnityEngine.Mathf.Sin(a) - R));
            }
            // The faces sit at R, so the corners reach R / cos(π/24). The box and the height range
            // use that corner radius plus 0.02.
            float half = R / UnityEngine.Mathf.Cos(UnityEngine.Mathf.PI / 24f);
            return SnProfile(new UnityEngine.Vector2(c3.x, c3.z), n2, tn, shape, -depth, depth, c3.y - half - 0.02f, c3.y + half + 0.02f, half + 0.02f);
        }
        // the window's octagon
        private static SnReg SnOct(UnityEngine.Vector3 c3, UnityEngine.Vector2 n2, float R, float depth)
        {
            UnityEngine.Vector2 tn = new UnityEngine.Vector2(n2.y, -n2.x);
            List<UnityEngine.Vector3> shape = new List<UnityEngine.Vector3>();
            for (int k = 0; k < 8; k++)
            {
                float a = (k + 0.5f) * UnityEngine.Mathf.PI / 4f;
                // The faces sit at R·cos(π/8), so the octagon's corners lie on radius R, at
                // multiples of 45 degrees.
                shape.Add(new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a), -c3.y * UnityEngine.Mathf.Sin(a) - R * UnityEngine.Mathf.Cos(UnityEngine.Mathf.PI / 8f)));
            }
            return SnProfile(new UnityEngine.Vector2(c3.x, c3.z), n2, tn, shape, -depth, depth, c3.y - R - 0.02f, c3.y + R + 0.02f, R + 0.02f);
        }
        /// <summary>
        /// Keeps the space between the planes through c along angles a0 and a1, beyond the chord
        /// through the radius-rin points at those angles, and between y0 and y1. For a0 = 0 and a1
        /// = 90, the chord lies rin·cos 45° ≈ 0.707·rin from c. The box is a fixed ±3.4 around c.
        /// </summary>
        private static SnReg SnWedge(UnityEngine.Vector2 c, float a0, float a1, float rin, float y0, float y1)
        {
            UnityEngine.Vector2 w0 = SnDir(a0 + 90f), w1 = SnDir(a1 + 90f), outr = SnDir(0.5f * (a0 + a1));
            float half = 0.5f * (a1 - a0) * UnityEngine.Mathf.Deg2Rad;
            UnityEngine.Vector2 o2 = c;
            UnityEngine.Vector4[] p = new[]
            {
                new UnityEngine.Vector4(-w0.x, 0f, -w0.y, o2.x * w0.x + o2.y * w0.y),
                new UnityEngine.Vector4(w1.x, 0f, w1.y, -(o2.x * w1.x + o2.y * w1.y)),
                new UnityEngine.Vector4(-outr.x, 0f, -outr.y, rin * UnityEngine.Mathf.Cos(half) + o2.x * outr.x + o2.y * outr.y),
                new UnityEngine.Vector4(0f, -1f, 0f, y0), new UnityEngine.Vector4(0f, 1f, 0f, -y1)
            };
            return new SnReg { pl = p, lo = new UnityEngine.Vector3(c.x - 3.4f, y0, c.y - 3.4f), hi = new UnityEngine.Vector3(c.x + 3.4f, y1, c.y + 3.4f) };
        }
        private static List<SnPv> SnFlip(List<SnPv> poly)   // the same polygon with its face the other way round
        {
            List<SnPv> o = new List<SnPv>(poly.Count);
            // Reversing the order turns the winding, and negating each normal matches it.
            // Positions and u are unchanged.
            for (int i = poly.Count - 1; i >= 0; i--) { var q = poly[i]; q.n = -q.n; o.Add(q); }   // its normal and its winding both
            return o;
        }
        /// <summary>
        /// The fan sum points along the face normal, with its direction set by the winding, and its
        /// length is twice the area. Null or fewer than three points give zero.
        /// </summary>
        private static UnityEngine.Vector3 SnNewell(List<SnPv> p)
        {
            UnityEngine.Vector3 n = UnityEngine.Vector3.zero;
            if (p == null || p.Count < 3) { return n; }
            for (int i = 1; i + 1 < p.Count; i++) { n += UnityEngine.Vector3.Cross(p[i].p - p[0].p, p[i + 1].p - p[0].p); }
            return n;
        }
        /// <summary>
        /// Points that round to the same multiples of 1/1000 share a key. Two close points on
        /// either side of a rounding step get different keys.
        /// </summary>
        private static string SnKey(UnityEngine.Vector3 v)
        {
            // For example, x = -0.0004 and x = 0.0004 both give 0, but -0.0006 gives -1.
            return Mathf.RoundToInt(v.x * 1000f) + "," + Mathf.RoundToInt(v.y * 1000f) + "," + Mathf.RoundToInt(v.z * 1000f);
        }

        // The game's window: its radius from the mesh's longest side, its
        // depth from the shortest; R = 0.2788 and Depth = 0.066 remain as the default.
        private static float SnWinGameR(MeshFilter w)
        {
            try
            {
                // The mesh bounds are scaled by the transform's lossy scale. The absolute value
                // then undoes negative, mirrored scales.
                UnityEngine.Vector3 sz = Vector3.Scale(w.sharedMesh.bounds.size, w.transform.lossyScale);
                sz = new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z));
                float rr = 0.2863f * Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                // Accepted radii lie strictly between 0.12 and 0.32, that is, sides of about 0.42
                // to 1.12. For example, a side of 0.974 gives 0.2788. Any other result, or an
                // exception, gives the default.
                return rr > 0.12f && rr < 0.32f ? rr : 0.2788f;
            }
            catch (Exception) { return 0.2788f; }
        }
        private static float SnWinGameD(MeshFilter w)
        {
            try
            {
                UnityEngine.Vector3 sz = Vector3.Scale(w.sharedMesh.bounds.size, w.transform.lossyScale);
                sz = new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z));
                // The depth is 0.3235 times the shortest side, so 0.066 matches a side of about
                // 0.204. The result must stay below 0.15.
                float d = 0.3235f * Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z));
                // An exception here, as in SnWinGameR, gives the default.
                return d > 0f && d < 0.15f ? d : 0.066f;
            }
            catch (Exception) { return 0.066f; }
        }
        // A point is on the rings when its radius and depth match one pair of
        // the list; a triangle is a member when all three corners are.
        private static bool SnOnRings(UnityEngine.Vector3 l, float[] rings)
        {
            float rr = Mathf.Sqrt(l.x * l.x + l.y * l.y);
            // rings is read as (radius, depth) pairs, with the radius measured in the point's x-y
            // plane and the depth along z, each within 0.012. A trailing unpaired entry is
            // ignored.
            for (int j = 0; j + 1 < rings.Length; j += 2)
            {
                if (Mathf.Abs(rr - rings[j]) < 0.012f && Mathf.Abs(l.z - rings[j + 1]) < 0.012f) { return true; }
            }
            return false;
        }
        private static bool SnMember(UnityEngine.Vector3 la, UnityEngine.Vector3 lb, UnityEngine.Vector3 lc, float[] rings)
        {
            return SnOnRings(la, rings) && SnOnRings(lb, rings) && SnOnRings(lc, rings);
        }

        // -------------------------------------------------------------------
        // The hut's frame and doorway, read from the hut itself, frame-local.
        // -------------------------------------------------------------------
        private SnHutX SnHut(Transform t)
        {
            if (t == null) { return null; }
            // Requires _snFrame to be set. toLocal maps frame-local points into the hut's own
            // local space.
            UnityEngine.Vector3 lp = _snFrame.InverseTransformPoint(t.position);
            // The floor lies SnPiv below the hut's pivot.
            return new SnHutX { t = t, toLocal = t.worldToLocalMatrix * _snFrame.localToWorldMatrix, c = new Vector2(lp.x, lp.z), py = lp.y, fl = lp.y - SnPiv };
        }
        private SnDoorX SnDoor(Transform t)
        {
            if (t == null) { return null; }
            // fromL maps door-local points into frame-local space. n comes from the door's local
            // -y axis and tan from its +x axis, both flattened and normalized.
            Matrix4x4 fromL = _snFrame.worldToLocalMatrix * t.localToWorldMatrix;
            UnityEngine.Vector3 o3 = fromL.MultiplyPoint3x4(new UnityEngine.Vector3(0f, SnLeafY, 0f));
            UnityEngine.Vector3 axU = fromL.MultiplyVector(new UnityEngine.Vector3(0f, -1f, 0f));
            UnityEngine.Vector3 axT = fromL.MultiplyVector(UnityEngine.Vector3.right);
            SnDoorX D = new SnDoorX { t = t, o = new Vector2(o3.x, o3.z), n = new Vector2(axU.x, axU.z).normalized, tan = new Vector2(axT.x, axT.z).normalized, fl = o3.y - SnPiv };
            float fl2 = D.fl + SnLift;
            // The tunnel is a round-topped passage SnTunnelW wide, from -0.62 to -0.012 along n.
            // Its top, spring + SnTunnelW + 0.01, clears the semicircle's crown.
            D.tunnel = SnProfile(D.o, D.n, D.tan, SnArchShape(SnTunnelW, D.fl + SnSpring, fl2 - 0.005f), -0.62f, -0.012f, fl2 - 0.005f, D.fl + SnSpring + SnTunnelW + 0.01f, SnTunnelW);
            // The arch is a pointed opening of half-width 0.5, 0.1 deep on each side, reaching
            // from the door's floor up to 2 above it.
            D.arch = SnProfile(D.o, D.n, D.tan, SnPointedShape(0.5f, D.fl + SnPostSpring, D.fl + SnPostApex, D.fl), -0.1f, 0.1f, D.fl, D.fl + 2f, 0.5f);
            return D;
        }
        private static UnityEngine.Vector3 SnDp(SnDoorX d, float s, float dd, float h = 0f)
        {
            // Returns the point s across and dd along n from the door's origin, at h above the
            // door's floor.
            Vector2 q = d.o + d.tan * s + d.n * dd;
            return new UnityEngine.Vector3(q.x, d.fl + h, q.y);
        }

        private static UnityEngine.Material SnSpot(UnityEngine.Material game, UnityEngine.Vector2 uv, string name)
        {
            // With a texture scale of zero, every UV maps to the offset, so the copy shows the
            // single texture colour found at uv.
            return new UnityEngine.Material(game) { name = name, mainTextureScale = Vector2.zero, mainTextureOffset = uv };
        }
    }
}
