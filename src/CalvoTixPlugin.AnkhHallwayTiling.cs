/*
 * Builds the meshes and colliders of a cliff home and its hallway, and reports on them in text.
 * AkFace cuts a rectangle into tile cells and hole outlines and writes textured quads or triangles
 * into an Mb. AkReveal lines a hole's sides with strips running inward, and AkMake turns a filled
 * Mb into a child GameObject. The builders fill one or more Mb, pass them to AkMake, add BoxCol
 * colliders under _akS or _akHallT, and return a short description of what they made. AnkhDiag
 * reads the shared _ak fields to report the build state, the player's position and zones, and the
 * sale state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using Object = UnityEngine.Object;

namespace CalvoTix {
    public partial class CalvoTixPlugin {
        // ============================================================ cliff home ==============

        // One tiled face: the (s, t) rectangle on o + sDir * s + tDir * t, cut at every tile line and around each hole (with its
        // head above it when the hole has a rise), every tile's UVs mirrored on odd rows and columns.
        static void AkFace(Mb m, AkPatch p, Vector3 o, Vector3 sDir, Vector3 tDir, Vector3 n, float s0, float s1, float t0, float t1,
                           float sOff, float tOff, AkHole[] holes) {
            // The knot lists start with the face's own bounds, so the face's outer edges stay cell
            // edges even where no tile line falls on them.
            var ss = new List<float> { s0, s1 }; var ts = new List<float> { t0, t1 };
            // The first seam is the smallest whole tile of s + sOff at or past s0: with s0 = 0,
            // sOff = 0.3 and ls = 1 it lands at 0.7, then 1.7 and so on.
            for (float x = Mathf.Ceil((s0 + sOff) / p.ls) * p.ls - sOff; x < s1; x += p.ls) ss.Add(x);
            for (float y = Mathf.Ceil((t0 + tOff) / p.lt) * p.lt - tOff; y < t1; y += p.lt) ts.Add(y);
            if (holes != null)
                foreach (var h in holes) {
                    // Hole edges become knots, so no cell straddles a hole's boundary and a whole
                    // cell can be dropped or kept.
                    ss.Add(h.s0); ss.Add(h.s1); ts.Add(h.t0); ts.Add(h.t1);
                    if (h.rise > 0f) {
                        ts.Add(h.t1 + h.rise);
                        // A raised head adds its top as a row line and eleven evenly spaced
                        // columns across the hole, so the curve can be followed by short straight
                        // edges.
                        for (int i = 1; i < 12; i++) ss.Add(Mathf.Lerp(h.s0, h.s1, i / 12f));
                    }
                }
            // The 0.0001 slack keeps knots that sit on a bound. The predicate is kept in a
            // variable because it is reused once pointed knots are added.
            Predicate<float> outS = v => v < s0 - 0.0001f || v > s1 + 0.0001f;
            ss.RemoveAll(outS); ts.RemoveAll(v => v < t0 - 0.0001f || v > t1 + 0.0001f);
            // Sorted knots make each neighbouring pair one cell; duplicates give zero-width cells,
            // which the loops below skip.
            ss.Sort(); ts.Sort();
            if (holes != null) {
                // a pointed head's own knots, and where each row line crosses its outline
                bool added = false;
                foreach (var h in holes) {
                    // Only pointed heads that carry their knot list are traced here; kuW, kfW are
                    // an optional west side, and ku, kf serve both sides without them.
                    if (!h.pointed || h.ku == null || h.rise <= 0f) continue;
                    float half = (h.s1 - h.s0) * .5f, mid = (h.s0 + h.s1) * .5f;
                    foreach (float u in h.ku) { ss.Add(mid + u * half); added = true; }
                    if (h.kuW != null) foreach (float u in h.kuW) { ss.Add(mid - u * half); added = true; }
                    // f is the row line's height within the head, 0 at its springing and 1 at its
                    // top; lines at or outside those ends are skipped.
                    foreach (float t in ts) {
                        if (t <= h.t1 + 0.0001f || t >= h.t1 + h.rise - 0.0001f) continue;
                        float f = (t - h.t1) / h.rise;
                        foreach (int side in new[] { 1, -1 }) {
                            float[] us = side < 0 && h.kuW != null ? h.kuW : h.ku;
                            float[] fs = side < 0 && h.kfW != null ? h.kfW : h.kf;
                            for (int i = 0; i + 1 < us.Length; i++) {
                                // A sign change between fs[i] and fs[i+1] means the row line
                                // crosses that segment. Flat segments are passed over so the
                                // interpolation never divides by zero, and only the first crossing
                                // on each side is taken.
                                if ((fs[i] - f) * (fs[i + 1] - f) <= 0f && Mathf.Abs(fs[i] - fs[i + 1]) > 1e-6f) {
                                    ss.Add(mid + side * Mathf.Lerp(us[i], us[i + 1], (f - fs[i]) / (fs[i + 1] - fs[i])) * half);
                                    added = true; break;
                                }
                            }
                        }
                    }
                }
                // New knots can fall outside the face or out of order, so the list is filtered and
                // sorted again.
                if (added) { ss.RemoveAll(outS); ss.Sort(); }
            }
            // Each cell is judged by its centre, so a cell is wholly kept, cut away or trimmed.
            for (int i = 0; i + 1 < ss.Count; i++) {
                float sa = ss[i], sb = ss[i + 1];
                if (sb - sa < 0.0001f) continue;
                float sMid = (sa + sb) * .5f;
                for (int j = 0; j + 1 < ts.Count; j++) {
                    float ta = ts[j], tb = ts[j + 1];
                    if (tb - ta < 0.0001f) continue;
                    // ya and yb are the heights of the cell's bottom edge at sa and sb. They stay
                    // at ta unless the cell lies under a head.
                    float tMid = (ta + tb) * .5f, ya = ta, yb = ta;
                    bool cut = false;
                    if (holes != null)
                        foreach (var h in holes) {
                            if (sMid <= h.s0 || sMid >= h.s1) continue;
                            if (tMid > h.t0 && tMid < h.t1) { cut = true; break; }
                            // In a head's band the bottom edge is lifted onto the head curve at
                            // each side, with s mapped to -1 at s0 and 1 at s1. If both ends reach
                            // the cell's top, the cell lies wholly inside the head and is cut.
                            if (h.rise > 0f && tMid > h.t1 && tMid < h.t1 + h.rise) {
                                float r = (h.s1 - h.s0) * .5f, c = (h.s0 + h.s1) * .5f; var hh = h;
                                Func<float, float> head = s => hh.t1 + hh.rise * AkHeadF(hh, (s - c) / r);
                                ya = Mathf.Max(ta, head(sa)); yb = Mathf.Max(ta, head(sb));
                                if (ya >= tb - 0.0001f && yb >= tb - 0.0001f) cut = true;
                                ya = Mathf.Min(ya, tb); yb = Mathf.Min(yb, tb);
                            }
                        }
                    if (cut) continue;
                    // Corners go bottom-left, bottom-right, top-right, top-left, with the bottom
                    // ones possibly lifted onto a head.
                    Vector3 ca = o + sDir * sa + tDir * ya, cb = o + sDir * sb + tDir * yb, cc = o + sDir * sb + tDir * tb, cd = o + sDir * sa + tDir * tb;
                    // Tile indices come from the cell centre, so every corner of one cell uses the
                    // same tile and the same mirroring.
                    int ks = Mathf.FloorToInt((sMid + sOff) / p.ls), kt = Mathf.FloorToInt((tMid + tOff) / p.lt);
                    Func<float, float, Vector2> uv = (s, t) => {
                        // fs and ft are the corner's fraction across its tile. Odd tiles flip
                        // them, so neighbouring tiles meet edge to edge, and Clamp01 keeps
                        // rounding overshoot inside the tile.
                        float fs = (s + sOff - ks * p.ls) / p.ls, ft = (t + tOff - kt * p.lt) / p.lt;
                        if ((ks & 1) != 0) fs = 1f - fs;
                        if ((kt & 1) != 0) ft = 1f - ft;
                        return p.o + p.s * Mathf.Clamp01(fs) + p.t * Mathf.Clamp01(ft);
                    };
                    // When one lifted bottom corner meets its top corner, the quad has collapsed,
                    // so a triangle without that corner is written instead.
                    if ((cb - cc).sqrMagnitude < 1e-8f) m.TriUV(ca, cb, cd, n, uv(sa, ya), uv(sb, yb), uv(sa, tb));
                    else if ((ca - cd).sqrMagnitude < 1e-8f) m.TriUV(ca, cb, cc, n, uv(sa, ya), uv(sb, yb), uv(sb, tb));
                    else m.FaceUV(ca, cb, cc, cd, n, uv(sa, ya), uv(sb, yb), uv(sb, tb), uv(sa, tb));
                }
            }
        }

        // The reveal of a hole: its jambs, optionally its sill, and its head (flat, pointed from its knots, or a 12-step arc),
        // each strip running inward by depth.
        static void AkReveal(Mb m, Vector3 o, Vector3 sDir, Vector3 tDir, Vector3 inward, float depth, AkHole h, bool sill) {
            // d is the offset from each strip's outer edge to its inner edge.
            Vector3 d = inward * depth;
            // run carries the length walked so far, so each strip's U continues from the last
            // one's; V runs from 0.2 to 0.2 + depth.
            float w = h.s1 - h.s0, ht = h.t1 - h.t0, run = 0f;
            // The corners are relative to o, the hole's bottom-left, so o must sit at (s0, t0) of
            // the hole.
            Vector3 bl = o, br = o + sDir * w, tr = o + sDir * w + tDir * ht, tl = o + tDir * ht;
            Action<Vector3, Vector3, Vector3> strip = (p0, p1, nn) => {
                float len = (p1 - p0).magnitude;
                m.FaceUV(p0, p1, p1 + d, p0 + d, nn, AkUV(AkWallP, run, 0.2f), AkUV(AkWallP, run + len, 0.2f),
                    AkUV(AkWallP, run + len, 0.2f + depth), AkUV(AkWallP, run, 0.2f + depth));
                run += len;
            };
            // Each jamb faces into the opening: the west one along sDir, the east one against it.
            strip(bl, tl, sDir);
            strip(br, tr, -sDir);
            if (sill) strip(bl, br, tDir);
            // A hole without a rise gets one flat strip facing down and nothing more.
            if (h.rise <= 0f) { strip(tl, tr, -tDir); return; }
            Vector3 prev = tl;
            float half = w * .5f;
            Vector3 centre = o + sDir * half + tDir * ht;
            // Pointed heads are traced west to east: the west knots are negated in reverse order,
            // then the east knots follow from their second entry.
            if (h.pointed && h.ku != null) {
                var knots = new List<float>();
                float[] west = h.kuW ?? h.ku;
                for (int q = west.Length - 1; q >= 0; q--) knots.Add(-west[q]);
                for (int q = 1; q < h.ku.Length; q++) knots.Add(h.ku[q]);
                foreach (float t in knots) {
                    Vector3 pt = o + sDir * (half + t * half) + tDir * (ht + h.rise * AkHeadF(h, t));
                    // Points that coincide with the previous one are skipped, so no zero-length
                    // strip is written, as when the first knot lands on tl.
                    if ((pt - prev).sqrMagnitude < 1e-10f) continue;
                    // The normal points from the strip's midpoint toward the head's centre. Its
                    // inward part is removed, so it lies in the wall plane before it is
                    // normalised.
                    Vector3 nn = centre - (prev + pt) * .5f;
                    nn -= inward * Vector3.Dot(nn, inward); nn.Normalize();
                    strip(prev, pt, nn);
                    prev = pt;
                }
                return;
            }
            // The arc head takes twelve 15-degree steps, with cos(ang) running from 1 to -1, so
            // its points move from tl at s = 0 to tr at s = w.
            for (int i = 1; i <= 12; i++) {
                float ang = Mathf.PI * i / 12f;
                Vector3 pt = o + sDir * (half - half * Mathf.Cos(ang)) + tDir * (ht + h.rise * AkHeadF(h, Mathf.Cos(ang)));
                Vector3 nn = centre - (prev + pt) * .5f;
                nn -= inward * Vector3.Dot(nn, inward); nn.Normalize();
                strip(prev, pt, nn);
                prev = pt;
            }
        }

        static void AkMake(Transform parent, string name, Mb m, Material mat, bool tangents = true) {
            // An empty builder makes no GameObject, so faces that were cut away entirely leave
            // nothing behind.
            if (m.Count == 0) return;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Mesh mesh = m.Mesh(name);
            // RecalculateTangents derives tangents from the mesh's normals and UVs, so it runs
            // after the mesh has been built.
            if (tangents) mesh.RecalculateTangents();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        string AkRoomSolids() {
            // The group is parented to _akS, so every box below is placed in the slot's frame.
            Transform grp = new GameObject("room solids").transform; grp.SetParent(_akS, false);
            BoxCol(grp, "floor", V(1.4f, 20.500f, -17f), V(10.250f, AkFloor, -7.400f));
            BoxCol(grp, "ceiling", V(1.4f, AkCeil2, -17f), V(10.250f, AkCeil2 + .300f, -7.400f));
            BoxCol(grp, "west wall", V(1.100f, AkFloor, -17f), V(AkRW, AkCeil2, -7.400f));
            BoxCol(grp, "east wall", V(AkRE, AkFloor, -17f), V(10.450f, AkCeil2, -7.400f));
            // the back wall, in three parts around the back door
            BoxCol(grp, "back wall west", V(1.400f, AkFloor, -7.850f), V(8.243f, AkCeil2, AkHallS));
            BoxCol(grp, "back wall east", V(9.288f, AkFloor, -7.850f), V(10.400f, AkCeil2, AkHallS));
            // 23.075 sits just above the door head's top: 22.525 + 0.545 = 23.07.
            BoxCol(grp, "over the back door", V(8.243f, 23.075f, -7.850f), V(9.288f, AkCeil2, AkHallS));
            // the front wall follows its own slightly turned face
            {
                Transform fn = new GameObject("front wall (along its face)").transform; fn.SetParent(grp, false);
                // f leans by AkUpperSlope in E per unit of N, and LookRotation turns the child's z
                // axis onto f, so its boxes lie square to the front face at AkUpperO.
                Vector3 f = new Vector3(-AkUpperSlope, 0f, 1f).normalized; Quaternion fr = Quaternion.LookRotation(f, Vector3.up);
                fn.localPosition = AkUpperO; fn.localRotation = fr;
                // fzp takes an easting on the line N = -16.7 and gives its x in the face's frame,
                // so box ends can be written as room eastings.
                Func<float, float> fzp = e => (Quaternion.Inverse(fr) * (V(e, 0f, -16.7f) - AkUpperO)).x;
                BoxCol(fn, "front wall west", V(fzp(1.4f), AkFloor, -0.3f), V(fzp(AkArchW), AkFrontTop, -0.045f));
                BoxCol(fn, "front wall east", V(fzp(AkArchE), AkFloor, -0.3f), V(fzp(10.25f), AkFrontTop, -0.045f));
                BoxCol(fn, "over the arch", V(fzp(AkArchW), AkArchTop, -0.3f), V(fzp(AkArchE), AkFrontTop, -0.045f));
            }
            // Each AkSolids row is read as x0, x1, z0, z1, y0, y1.
            foreach (var s in AkSolids) BoxCol(grp, "column", V(s[0], s[4], s[2]), V(s[1], s[5], s[3]));
            return "the room on 18 solid boxes of ours";
        }

        // the doorstep: AkStep's rectangle from the road's edge to the front wall, in the road's own paving material
        string AkDoorstep(Transform road) {
            // A missing road or renderer leaves road_mr null, and the step then falls back to
            // _akPlaster.
            var road_mr = road != null ? road.GetComponent<MeshRenderer>() : null;
            Material matc = road_mr != null && road_mr.sharedMaterial != null ? road_mr.sharedMaterial : _akPlaster;
            float x0 = AkStep[0], x1 = AkStep[1], z0 = AkStep[2], zBack = -16.86f, topb = AkStep[4], topf = 20.795f;
            // the paving's UVs are mirrored past E 5.65 and 9.44
            Func<float, float> edgeX = e => e < 5.65f ? 2 * 5.65f - e : e > 9.44f ? 2 * 9.44f - e : e;
            // and past N -18.17
            Func<float, float, Vector2> ukv = (e, z) => { float zz = z > -18.17f ? 2 * -18.17f - z : z, ee = edgeX(e);
                // After mirroring, (E, N) is mapped linearly with the road's UV coefficients, so
                // the step continues the road's pattern. For example, E 5.0 is read as 6.3.
                return new Vector2(AkRoadU0 * ee + AkRoadU1 * zz + AkRoadU2, AkRoadV0 * ee + AkRoadV1 * zz + AkRoadV2); };
            var ms = new Mb(1, false);
            // The step is split at the mirror lines, so no face spans a fold where its linear UVs
            // would have to bend.
            List<float> bk = new List<float> { x0, x1 };
            foreach (var p in new[] { 5.65f, 9.44f }) if (p > x0 && p < x1) bk.Add(p);
            bk.Sort();
            for (int i = 0; i + 1 < bk.Count; i++) {
                float zs = bk[i], ze = bk[i + 1];
                ms.FaceUV(V(zs, topf, z0), V(ze, topf, z0), V(ze, topf, zBack), V(zs, topf, zBack), Vector3.up,
                    ukv(zs, z0), ukv(ze, z0), ukv(ze, zBack), ukv(zs, zBack));
                // the front face, its UVs carried on down from the top's edge
                ms.FaceUV(V(zs, topb, z0), V(ze, topb, z0), V(ze, topf, z0), V(zs, topf, z0), Vector3.back,
                    ukv(zs, z0 - (topf - topb)), ukv(ze, z0 - (topf - topb)), ukv(ze, z0), ukv(zs, z0));
            }
            // the west end face
            ms.FaceUV(V(x0, topb, z0), V(x0, topb, zBack), V(x0, topf, zBack), V(x0, topf, z0), Vector3.left,
                ukv(x0 + topf - topb, z0), ukv(x0 + topf - topb, zBack), ukv(x0, zBack), ukv(x0, z0));
            AkMake(_akS, "doorstep (the road's paving)", ms, matc, true);
            BoxCol(_akS, "doorstep", V(x0, topb, z0), V(x1, AkFloor, zBack));
            return "a paved doorstep " + (x1 - x0).ToString("F1") + " by " + (zBack - z0).ToString("F1") + " m from the road to the front (" +
                (road_mr != null ? "the road's own paving" : "plaster: the road was not found") + ")";
        }

        // the slot's own backing: AkSlotBack's two plaster faces
        string AkSlotBacking() {
            if (_akPlaster == null) return "no slot backing (no plaster)";
            // AkSlotBack is read as x0, x1, z0, topb, zBack, topf.
            float x0 = AkSlotBack[0], x1 = AkSlotBack[1], z0 = AkSlotBack[2], topb = AkSlotBack[3], zBack = AkSlotBack[4], topf = AkSlotBack[5];
            var ms = new Mb(1, false);
            // The first face stands at depth zBack facing back and spans heights z0 to topb. The
            // second lies flat at height topb, from zBack to topf along N. Both have zero tile
            // offsets.
            AkFace(ms, AkWallP, V(0, 0, zBack), Vector3.right, Vector3.up, Vector3.back, x0, x1, z0, topb, 0, 0, null);
            AkFace(ms, AkWallP, V(0, topb, 0), Vector3.right, Vector3.forward, Vector3.up, x0, x1, zBack, topf, 0, 0, null);
            AkMake(_akS, "slot backing (right column to the stove shop's pilaster)", ms, _akPlaster, true);
            return "a plaster backing in the slot between the right column and the stove shop's pilaster";
        }

        internal string AnkhDiag() {
            if (_akRoot == null)
                return "cliff home: NOT BUILT" + (_akGaveUp ? " (given up: " + _akWhy + ")" : "");
            var s = new StringBuilder("cliff home: frame moved " + _akOff.ToString("F2") + "; doors " + (_akDoorsBuilt ? "made" : "NOT made") +
                "; town scenery " + (_akScenFor != null ? "here" : "not here"));
            // the hill's paint and how many cuts it carries
            var pm = _akHillRen != null ? _akHillRen.sharedMaterial : null;
            // _CutCount is read only when the shader has it, so other materials show "-".
            s.Append("; hill paint '" + (pm != null ? pm.name : "-") + "' cuts " + (pm != null && pm.HasProperty("_CutCount") ? pm.GetFloat("_CutCount").ToString("F0") : "-"));
            // the player in the slot's frame, and the zones they stand in
            CharacterController pc = Refs.charController;
            if (pc != null && _akS != null) {
                // The capsule's centre is taken to world space and then into the slot's frame, so
                // it can be compared with the zones.
                Vector3 lp = _akS.InverseTransformPoint(pc.transform.TransformPoint(pc.center));
                s.Append("; player at E " + lp.x.ToString("F2") + " h " + lp.y.ToString("F2") + " N " + lp.z.ToString("F2"));
                int zi = 0;
                foreach (var z in _akZones) {
                    // Each zone is a box turned by yaw. Rotating the offset by -yaw puts it on the
                    // zone's axes before the half-extent test, and zi counts every zone, so it
                    // matches the list position.
                    Vector3 d = Quaternion.Euler(0, -z.yaw, 0) * (lp - z.c);
                    if (Mathf.Abs(d.x) < z.half.x && Mathf.Abs(d.y) < z.half.y && Mathf.Abs(d.z) < z.half.z) s.Append(" (in zone " + zi + ")");
                    zi++;
                }
                s.Append("; the hill " + (_akIgnoring ? "let through" : "solid") + " for the player");
            }
            // the house's sale state
            if (_akHouse != null) s.Append("; sale: " + (_akHouse.pb == null ? "no entry" : _akHouse.Bought ? "bought" : "for sale " + _akHouse.pb.price.ToString()));
            return s.ToString();
        }

        // ------------------------------------------------------------------ the hallway

        string AkBuildHallway() {
            Transform grp = _akHallT;
            // Each side wall starts and ends where AkHallStartZ and AkHallEndZ give for its own x,
            // so the two sides can be of different lengths.
            float x0 = AkHallStartZ(-1.3f), x1 = AkHallEndZ(-1.3f);            // the west notch
            float y0 = AkHallStartZ( 1.300f), y1 = AkHallEndZ( 1.300f);            // the east notch
            float hT = AkHallTop;
            float len = AkHallEndZ(0f);

            var ms = new Mb(1, false); var mf = new Mb(1, false); var mc = new Mb(1, false);
            // sOff of x0 + 20 puts tile seams where z + 20 is a whole tile, so both walls share
            // seams whatever their start.
            AkFace(ms, AkWallP, V(-1.3f, AkFloor, x0), Vector3.forward, Vector3.up, Vector3.right, 0, x1 - x0, 0, hT - AkFloor, x0 + 20f, 0, null);
            AkFace(ms, AkWallP, V( 1.300f, AkFloor, y0), Vector3.forward, Vector3.up, Vector3.left, 0, y1 - y0, 0, hT - AkFloor, y0 + 20f, 0, null);
            foreach (var msk in new[] { mf, mc }) {
                // One loop builds the floor and the ceiling; m picks the floor's height, tiling
                // and upward normal.
                var m = ReferenceEquals(msk, mf); float y = m ? AkFloor : hT; var p = m ? AkFloorP : AkCeilP;
                float a = Mathf.Min(x0, y0), b = Mathf.Max(x1, y1);
                // Strips are cut at the whole-tile z lines across the span of both walls together.
                var kl = new List<float> { a, b }; float zz = Mathf.Ceil((a + 20f) / p.ls) * p.ls - 20f;
                while (zz < b) { kl.Add(zz); zz += p.ls; } kl.Sort();
                for (int i = 0; i + 1 < kl.Count; i++) {
                    float s0 = kl[i], s1 = kl[i + 1];
                    Func<float, float, float, float> c = (z, lo, hi) => Mathf.Clamp(z, lo, hi);
                    // Each edge is clamped to its own wall's range, so strip ends follow the
                    // notches and a strip may be a trapezoid or shrink to nothing.
                    Vector3 a0 = V(-1.3f, y, c(s0, x0, x1)), a1 = V(1.300f, y, c(s0, y0, y1)), a2 = V(1.300f, y, c(s1, y0, y1)), a3 = V(-1.3f, y, c(s1, x0, x1));
                    int k = Mathf.FloorToInt(((s0 + s1) * .5f + 20f) / p.ls);
                    // U runs along z and mirrors on odd tiles, while V runs across the width from
                    // x = -1.3.
                    Func<Vector3, Vector2> uv = q => { float fz = (q.z + 20f - k * p.ls) / p.ls; if ((k & 1) != 0) fz = 1 - fz; float fy = (q.x + 1.3f) / p.lt; return p.o + p.s * Mathf.Clamp01(fz) + p.t * Mathf.Clamp01(fy); };
                    msk.FaceUV(a0, a1, a2, a3, m ? Vector3.up : Vector3.down, uv(a0), uv(a1), uv(a2), uv(a3));
                }
            }
            AkMake(grp, "hallway walls", ms, _akPlaster, true); AkMake(grp, "hallway floor", mf, _akPlaster, true); AkMake(grp, "hallway ceiling", mc, _akPlaster, true);
            // the hallway's start face on the back wall, with the back door cut out of it and its reveal
            var mr = new Mb(1, false);
            // The hallway's 2.6 m width measured along the back wall grows as 1 / cos of its
            // bearing, becoming 5.2 m at 60 degrees.
            float w0 = AkInE - 1.3f / Mathf.Cos(AkHallBearing() * Mathf.Deg2Rad), w1 = AkInE + 1.3f / Mathf.Cos(AkHallBearing() * Mathf.Deg2Rad);
            var door = new AkHole { s0 = 8.243f, s1 = 9.288f, t0 = 20.795f, t1 = 22.525f, rise = 0.545f };
            // tOff of -AkFloor starts the tile rows at the floor, and the door hole uses the same
            // numbers as the back wall's gap.
            AkFace(mr, AkWallP, V(0, 0, AkHallS), Vector3.right, Vector3.up, Vector3.forward, w0, w1, AkFloor, hT, 30f, -AkFloor, new[] { door });
            // The reveal starts on the back wall's face at N -7.85 and runs through to AkHallS. It
            // has no sill, since the floor runs through the door.
            AkReveal(mr, V(door.s0, door.t0, -7.85f), Vector3.right, Vector3.up, Vector3.forward, AkHallS + 7.85f, door, false);
            AkMake(_akS, "hallway's start face", mr, _akPlaster, true);
            // the hallway's own solid boxes
            Transform hs = new GameObject("hallway solids").transform; hs.SetParent(grp, false);
            // The boxes are 0.3 m thick outside the hallway's faces and reach 0.6 m past its
            // start.
            BoxCol(hs, "floor", V(-1.3f - .3f, 20.500f, Mathf.Min(x0, y0) - .6f), V(1.300f + .3f, AkFloor, Mathf.Max(x1, y1) + .3f));
            BoxCol(hs, "ceiling", V(-1.3f - .3f, hT, Mathf.Min(x0, y0) - .6f), V(1.300f + .3f, hT + .300f, Mathf.Max(x1, y1) + .3f));
            BoxCol(hs, "west wall", V(-1.3f - .3f, AkFloor, x0 - .3f), V(-1.3f, hT, x1));
            BoxCol(hs, "east wall", V(1.300f, AkFloor, y0 - .3f), V(1.300f + .3f, hT, y1));
            return "the hallway " + len.ToString("F1") + " m at " + AkHallBearing().ToString("F1") + " degrees";
        }

    }
}
