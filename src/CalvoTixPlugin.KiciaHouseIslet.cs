/*
 * Reshapes the ground and scenery of Kicia Bay's house islet at runtime and supplies static
 * helpers that build box beams and wheels. KiciaIsletTick is the entry point. Once per terrain
 * data it raises the 'Grass Leaves' paint and sows ferns through KiciaIsletGround. It also retries
 * KiciaIsletTree and KiciaDockLamp until each has stored its copied object in _kiciaTreeGo or
 * _kiciaLampGo. KiciaHouseLocal and KiciaNoFern map points into a frame turned 135° about the
 * house and mark where ferns stay out. _kiciaIsletNotes caps the warnings and notes that all three
 * share.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Turns a farm-frame point into house-local coordinates by rotating its offset from
        /// (KiciaHouseX, KiciaHouseZ) by 135°. For an offset of (1, 0), with cos −0.7071 and sin
        /// 0.7071, the result is (−0.707, 0.707).
        /// </summary>
        static Vector2 KiciaHouseLocal(float e, float n)
        {
            float b = 135f * Mathf.Deg2Rad, dx = e - KiciaHouseX, dz = n - KiciaHouseZ;
            return new Vector2(dx * Mathf.Cos(b) - dz * Mathf.Sin(b), dx * Mathf.Sin(b) + dz * Mathf.Cos(b));
        }
        /// <summary>
        /// True where a house-local point lies in any of four fern-free zones: a central box, a
        /// long thin strip, a box further out along +y, or a 1 m circle around the tree spot.
        /// </summary>
        static bool KiciaNoFern(Vector2 l)
        {
            if (Mathf.Abs(l.x) < 5.9500003f && Mathf.Abs(l.y) < 5.7999997f) return true;
            if (Mathf.Abs(l.x) < 1.4f && l.y > -13f && l.y < 12f) return true;
            if (l.x > -(4.8f - 0.5f) && l.x < 4.8f && l.y > 11.2f && l.y < 18.6f) return true;
            // The tree spot (KiTreeX, KiTreeZ) is the same house-local point that KiciaIsletTree
            // turns back into frame coordinates, so no fern grows inside the planted trunk.
            if ((l - new Vector2(KiTreeX, KiTreeZ)).magnitude < 1f) return true;
            return false;
        }
        /// <summary>
        /// Runs only when the house, frame, farm and its terrain all exist and IslandLoad.Near
        /// reports the frame close. The ground pass is gated by IslandLoad.BuildTurn, and the tree
        /// and lamp passes by IslandLoad.Due with a 20 interval.
        /// </summary>
        void KiciaIsletTick()
        {
            if (_kiciaHouseGo == null || _kiciaFrame == null || _kiciaFarm == null || _kiciaFarm.terr == null) return;
            if (!IslandLoad.Near(_kiciaFrame)) return;
            Terrain tr = _kiciaFarm.terr;
            // A new TerrainData, for example after a reload, makes the repaint run again;
            // otherwise it runs once.
            if (tr.terrainData != _kiciaIsletTd)
            {
                if (!IslandLoad.BuildTurn()) return;
                // This is stored before the try, so a ground pass that throws is not repeated for
                // the same terrain data.
                _kiciaIsletTd = tr.terrainData;
                try { Logger.LogInfo("CalvoTix: Kicia Bay's house islet - " + KiciaIsletGround(_kiciaFrame, tr)); }
                catch (Exception e) { Logger.LogWarning("CalvoTix: Kicia Bay's house islet's grass and ferns - " + e.Message + "\n" + e.StackTrace); }
            }
            // This is retried only while no tree exists; KiciaIsletTree returns null, and leaves
            // _kiciaTreeGo unset, when the scenery has no swamp tree yet.
            if (_kiciaTreeGo == null && _kiciaScenery != null && _kiciaScenery.activeInHierarchy
                && IslandLoad.Due(ref _kiciaTreeTry, ref _kiciaTreeSeen, KiciaIsland, 20f))
            {
                try
                {
                    string res = KiciaIsletTree(_kiciaScenery.transform, _kiciaFrame, tr);
                    if (res != null) Logger.LogInfo("CalvoTix: Kicia Bay's house islet - " + res);
                }
                catch (Exception e) { if (_kiciaIsletNotes++ < 3) Logger.LogWarning("CalvoTix: the swamp tree by Kicia Bay's house - " + e.Message + "\n" + e.StackTrace); }
            }
            // The lamp pass mirrors the tree pass. Its warnings share _kiciaIsletNotes, so earlier
            // tree warnings use up part of its allowance of five.
            if (_kiciaLampGo == null && _kiciaScenery != null && _kiciaScenery.activeInHierarchy
                && IslandLoad.Due(ref _kiciaLampTry, ref _kiciaLampSeen, KiciaIsland, 20f))
            {
                try
                {
                    string res = KiciaDockLamp(_kiciaScenery.transform, _kiciaFrame);
                    if (res != null) Logger.LogInfo("CalvoTix: Kicia Bay's house islet - " + res);
                }
                catch (Exception e) { if (_kiciaIsletNotes++ < 5) Logger.LogWarning("CalvoTix: the lamp on Kicia Bay's house dock - " + e.Message + "\n" + e.StackTrace); }
            }
        }
        /// <summary>
        /// Copies a town light pole onto the house dock and records it in _kiciaLampGo. It returns
        /// null, so the tick retries, when the dock child or a suitable pole is absent.
        /// </summary>
        string KiciaDockLamp(Transform scen, Transform fr)
        {
            Transform dock = fr.Find(KiciaDockName);
            if (dock == null) return null;
            Transform pole = null;
            // Only direct children of the scenery are scanned. A pole qualifies if it is active
            // itself and holds a Light, even an inactive one. The first match is kept unless
            // 'lagoon lightpole (1)' turns up.
            foreach (Transform c in scen)
            {
                if (c == null || !c.name.StartsWith("lagoon lightpole") || !c.gameObject.activeSelf) continue;
                if (c.GetComponentInChildren<Light>(true) == null) continue;
                if (pole == null) pole = c;
                if (c.name == "lagoon lightpole (1)") { pole = c; break; }
            }
            if (pole == null) return null;
            GameObject g = Instantiate<GameObject>(pole.gameObject, dock);
            g.name = "dock lamp (Sailwind Farming)";
            // The lamp sits at dock-local (11.65, 0, KiLampZ) and follows the dock's own rotation
            // and scale.
            g.transform.position = dock.TransformPoint(new Vector3(11.65f, 0f, KiLampZ));
            // This strips the pole's world yaw from its rotation and then applies the dock's yaw
            // plus 90°, so any tilt of the pole is kept.
            g.transform.rotation = Quaternion.AngleAxis(dock.eulerAngles.y + 90f, Vector3.up) * Quaternion.Inverse(Quaternion.AngleAxis(pole.eulerAngles.y, Vector3.up)) * pole.rotation;
            // The pole's world scale becomes the copy's local scale under the dock.
            g.transform.localScale = pole.lossyScale;
            g.SetActive(true);
            int rn = 0, cn = 0, ln = 0, sn = 0;
            foreach (Renderer rnd in g.GetComponentsInChildren<Renderer>(true)) { rnd.enabled = true; rn++; }
            foreach (Collider cl in g.GetComponentsInChildren<Collider>(true)) { cl.enabled = true; cn++; }
            foreach (Light l in g.GetComponentsInChildren<Light>(true)) { ln++; }
            string names = "";
            // Counts every script and appends a type name only when that text is not already in
            // the list.
            foreach (MonoBehaviour mb in g.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                sn++;
                if (names.IndexOf(mb.GetType().Name, StringComparison.Ordinal) < 0) names += (names.Length > 0 ? ", " : "") + mb.GetType().Name;
            }
            // Storing the copy here stops the tick from making another lamp.
            _kiciaLampGo = g;
            return "a lamp on the house dock: a copy of the town's '" + pole.name + "' where the pier meets the T head ("
                + rn + " renderer(s), " + cn + " collider(s), " + ln + " light(s), " + sn + " script(s): " + names + ").";
        }
        /// <summary>
        /// Raises the 'Grass Leaves' weight over the islet box by height and by distance behind the
        /// house, renormalising the other layers. It then sows the 'LGW_d43' detail on strongly
        /// grassed cells outside KiciaNoFern's zones. All changes go through TerrainData.
        /// </summary>
        string KiciaIsletGround(Transform fr, Terrain terr)
        {
            TerrainData td = terr.terrainData;
            Vector3 origin = terr.transform.position, size = td.size;
            int sandL = LayerNamed(td, new[] { "Grass Leaves" });
            if (sandL < 0) return "the ground has no 'Grass Leaves' paint: its sand, and no ferns, stay as they are.";
            // KiIsletBox holds frame-local x min/max at [0]/[1] and z min/max at [2]/[3]. Min and
            // max are taken after transforming because the frame may be rotated.
            Vector3 p0 = fr.TransformPoint(new Vector3(KiIsletBox[0], 0f, KiIsletBox[2]));
            Vector3 p1 = fr.TransformPoint(new Vector3(KiIsletBox[1], 0f, KiIsletBox[3]));
            int layers = td.alphamapLayers, res = td.alphamapResolution;
            float dx = size.x / res, dz = size.z / res;
            // The start index is floored and the end is ceiled, then both are clamped into
            // 0..res−1. A box fully off the terrain collapses to one column or row, which the next
            // check rejects.
            int ax0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(p0.x, p1.x) - origin.x) / dx), 0, res - 1);
            int ax1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(p0.x, p1.x) - origin.x) / dx), 0, res - 1);
            int ay0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(p0.z, p1.z) - origin.z) / dz), 0, res - 1);
            int ay1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(p0.z, p1.z) - origin.z) / dz), 0, res - 1);
            int aw = ax1 - ax0 + 1, ah = ay1 - ay0 + 1;
            if (aw <= 1 || ah <= 1) return "the islet is not on this ground.";
            float[,,] am = td.GetAlphamaps(ax0, ay0, aw, ah);
            int turned = 0;
            for (int by = 0; by < ah; by++)
                for (int bx = 0; bx < aw; bx++)
                {
                    // Each sample is taken at the cell centre. Its height is made relative to the
                    // frame origin by adding the terrain's y and subtracting the frame's y.
                    Vector3 world = new Vector3(origin.x + (ax0 + bx + 0.5f) * dx, 0f, origin.z + (ay0 + by + 0.5f) * dz);
                    Vector3 fL = fr.InverseTransformPoint(world);
                    float h = terr.SampleHeight(world) + origin.y - fr.position.y;
                    Vector2 hl = KiciaHouseLocal(fL.x, fL.z);
                    // wH rises from 0 at KiGrassLo to 1 at KiGrassLo + KiGrassHi. wD is 1 up to
                    // KiGrassFar along house-local y and 0 from KiGrassFar + KiGrassFade. Both
                    // then pass through smoothstep; for example 0.25 becomes 0.0625 × 2.5 = 0.156.
                    float wH = Mathf.Clamp01((h - KiGrassLo) / KiGrassHi), wD = 1f - Mathf.Clamp01((hl.y - KiGrassFar) / KiGrassFade);
                    wH = wH * wH * (3f - 2f * wH); wD = wD * wD * (3f - 2f * wD);
                    float w = wH * wD;
                    float old = am[by, bx, sandL];
                    // Paint is only ever raised, never lowered. Near-zero weights are ignored, so
                    // rerunning on an already painted cell changes nothing.
                    if (w <= 0.02f || w <= old) continue;
                    // Other layers are scaled by (1−w)/(1−old) so the weights keep their sum. With
                    // old 0.2 and w 0.6 the rest is 0.4/0.8 = 0.5, and the other layers drop from
                    // 0.8 to 0.4.
                    float was = 1f - old, rest = was > 0.0001f ? (1f - w) / was : 0f;
                    for (int L = 0; L < layers; L++) if (L != sandL) am[by, bx, L] *= rest;
                    am[by, bx, sandL] = w;
                    turned++;
                }
            td.SetAlphamaps(ax0, ay0, am);
            // The fern is found by the texture name of a prototype, or failing that by the name of
            // its prototype object; the first match wins.
            DetailPrototype[] protos = td.detailPrototypes;
            int ferns = -1;
            if (protos != null) for (int k = 0; k < protos.Length; k++)
                {
                    if (protos[k] == null) continue;
                    string pn = protos[k].prototypeTexture != null ? protos[k].prototypeTexture.name : (protos[k].prototype != null ? protos[k].prototype.name : "");
                    if (pn == "LGW_d43") { ferns = k; break; }
                }
            int dW = td.detailWidth, dH = td.detailHeight, span = 0;
            if (ferns >= 0 && dW > 0 && dH > 0)
            {
                float gx = size.x / dW, gz = size.z / dH;
                // Both ends of the detail range are floored, unlike the alphamap range above.
                int dcx0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(p0.x, p1.x) - origin.x) / gx), 0, dW - 1);
                int dcx1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(p0.x, p1.x) - origin.x) / gx), 0, dW - 1);
                int dcz0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(p0.z, p1.z) - origin.z) / gz), 0, dH - 1);
                int dcz1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(p0.z, p1.z) - origin.z) / gz), 0, dH - 1);
                int dw = dcx1 - dcx0 + 1, dh = dcz1 - dcz0 + 1;
                int[,] layer = td.GetDetailLayer(dcx0, dcz0, dw, dh, ferns);
                for (int by = 0; by < dh; by++)
                    for (int bx = 0; bx < dw; bx++)
                    {
                        Vector3 world = new Vector3(origin.x + (dcx0 + bx + 0.5f) * gx, 0f, origin.z + (dcz0 + by + 0.5f) * gz);
                        Vector3 fL = fr.InverseTransformPoint(world);
                        // Cells in a fern-free zone are cleared even if they already held ferns.
                        if (KiciaNoFern(KiciaHouseLocal(fL.x, fL.z))) { layer[by, bx] = 0; continue; }
                        int sx = Mathf.Clamp(Mathf.FloorToInt((world.x - origin.x) / dx) - ax0, 0, aw - 1);
                        int sy = Mathf.Clamp(Mathf.FloorToInt((world.z - origin.z) / dz) - ay0, 0, ah - 1);
                        // This reads the alphamap as just repainted, mapping the detail cell to
                        // its alphamap cell; it needs a grass weight of at least 0.55.
                        if (am[sy, sx, sandL] < 0.55f) continue;
                        float h = terr.SampleHeight(world) + origin.y - fr.position.y;
                        if (h < 0.1f) continue;
                        // A hash of the absolute detail-cell indices picks about KiFernShare
                        // percent of the cells. Because it has no random state, every rerun picks
                        // the same cells.
                        int hash = ((dcx0 + bx) * 73856093) ^ ((dcz0 + by) * 19349663);
                        uint hv = (uint)(hash ^ (int)((uint)hash >> 13)) * 1540483477; hv = hv ^ (hv >> 15);
                        if (hv % 100 >= (uint)KiFernShare) continue;
                        // Existing fern density is left alone, and only newly sown cells count
                        // toward span.
                        if (layer[by, bx] != 0) continue;
                        layer[by, bx] = 1; span++;
                    }
                td.SetDetailLayer(dcx0, dcz0, ferns, layer);
            }
            return turned + " paint cell(s) of sand turned to the ground's own '" + td.terrainLayers[sandL].name + "' (from " + KiGrassLo + " m over the farm frame's origin, full at " + KiGrassHi + " m; none past " + (KiGrassFar + KiGrassFade) + " m behind the house), "
                + (ferns < 0 ? "no fern ('LGW_d43') among this ground's plants: none sown." : span + " fern(s) ('LGW_d43', ground plant " + ferns + ") sown on its grass, none in the garden or under the house and walks.")
                + " In memory only.";
        }
        /// <summary>
        /// Copies a swamp tree from the scenery next to the house, scaled so its height scale
        /// equals KiTreeScale, and hangs copies of a vine object in its crown. It returns null, for
        /// a later retry, when no tree exists yet.
        /// </summary>
        string KiciaIsletTree(Transform scen, Transform fr, Terrain terr)
        {
            Transform tree = null;
            foreach (Transform c in scen)
            {
                if (c == null || !c.name.StartsWith("tree_swamp")) continue;
                if (tree == null) tree = c;
                if (c.name == "tree_swamp (11)") { tree = c; break; }
            }
            // Shares _kiciaIsletNotes with the warnings, so this note appears at most twice and
            // only while the counter is low.
            if (tree == null) { if (_kiciaIsletNotes++ < 2) Logger.LogInfo("CalvoTix: no swamp tree ('tree_swamp') in Kicia Bay's scenery yet - the house's tree waits."); return null; }
            Vector3 scale = tree.lossyScale;
            // The 0.01 floor keeps f finite. For example, with scale.y 2 and KiTreeScale 3, f is
            // 1.5 and the copy's local y scale becomes 3.
            float tH = Mathf.Max(0.01f, scale.y);
            float f = KiTreeScale / tH;
            float groundY = terr.SampleHeight(tree.position) + terr.transform.position.y;
            // This is the source tree's offset from the ground under it, scaled by f, so the copy
            // sits as deep or as high relative to its size.
            float ownOver = (tree.position.y - groundY) * f;
            float tl = 135f * Mathf.Deg2Rad;
            // This applies the inverse of KiciaHouseLocal's rotation, turning the house-local tree
            // spot back into farm-frame x and z.
            Vector3 at = new Vector3(KiciaHouseX + KiTreeX * Mathf.Cos(tl) + KiTreeZ * Mathf.Sin(tl), 0f, KiciaHouseZ - KiTreeX * Mathf.Sin(tl) + KiTreeZ * Mathf.Cos(tl));
            float gy = FrameGround(terr, fr, at.x, at.z);
            GameObject holder = new GameObject("Sailwind Farming (Kicia Bay house tree)");
            holder.transform.SetParent(fr, false);
            GameObject g = Instantiate<GameObject>(tree.gameObject, holder.transform);
            g.name = "swamp tree (Sailwind Farming)";
            g.transform.position = fr.TransformPoint(new Vector3(at.x, gy + ownOver, at.z));
            g.transform.rotation = Quaternion.AngleAxis(KiTreeTurn, Vector3.up) * tree.rotation;
            g.transform.localScale = scale * f;
            g.SetActive(true);
            int rn = 0, cn = 0;
            foreach (Renderer rnd in g.GetComponentsInChildren<Renderer>(true)) { rnd.enabled = true; rn++; }
            foreach (Collider cl in g.GetComponentsInChildren<Collider>(true)) { cl.enabled = true; cn++; }
            // Set before the strands are made, so an exception in the strand loop still leaves the
            // tree counted as placed and the tick does not copy it again.
            _kiciaTreeGo = holder;
            Transform vines = null;
            foreach (Transform v in scen)
            {
                if (v == null || !v.name.StartsWith("hanging vines")) continue;
                if (vines == null) vines = v;
                if (v.name == "hanging vines (2)") { vines = v; break; }
            }
            int vn = 0;
            if (vines != null)
            {
                Vector3 vs = vines.lossyScale;
                float vf = KiMossScale / Mathf.Max(0.01f, vs.y);
                // Each KiMoss entry is {angle°, radius, height over ground}. The angle is measured
                // from frame +z toward +x; for example {90, 2, 5} lands at (at.x+2, gy+5, at.z).
                foreach (float[] st in KiMoss)
                {
                    float vr = st[0] * Mathf.Deg2Rad;
                    GameObject vg = Instantiate<GameObject>(vines.gameObject, holder.transform);
                    vg.name = "hanging moss (Sailwind Farming)";
                    vg.transform.position = fr.TransformPoint(new Vector3(at.x + Mathf.Sin(vr) * st[1], gy + st[2], at.z + Mathf.Cos(vr) * st[1]));
                    vg.transform.rotation = Quaternion.AngleAxis(st[0], Vector3.up) * vines.rotation;
                    vg.transform.localScale = vs * vf;
                    vg.SetActive(true);
                    foreach (Renderer rnd in vg.GetComponentsInChildren<Renderer>(true)) rnd.enabled = true;
                    // The strands keep their renderers but lose their colliders, unlike the tree
                    // and the lamp.
                    foreach (Collider cl in vg.GetComponentsInChildren<Collider>(true)) cl.enabled = false;
                    vn++;
                }
            }
            return "a swamp tree planted by the house: a copy of the game's '" + tree.name + "' (its size " + tH.ToString("F2") + ", ours " + KiTreeScale + "; "
                + rn + " renderer(s), " + cn + " collider(s)) at (" + at.x.ToString("F1") + ", " + at.z.ToString("F1") + ") in the farm's frame, the ground there " + gy.ToString("F2")
                + " m, its own place " + ownOver.ToString("F2") + " m over it as the town's stands; "
                + (vines == null ? "no hanging strands ('hanging vines') in the scenery to copy." : vn + " hanging strand(s) in its crown, copies of '" + vines.name + "' at size " + KiMossScale + ".");
        }
        /// <summary>
        /// Adds a box running from s to e, with width wide along side and depth deep across both,
        /// as six Face calls on m.
        /// </summary>
        static void KBeam(Mb m, Vector3 s, Vector3 e, Vector3 side, float wide, float deep)
        {
            Vector3 d = (e - s).normalized;
            // Side has its component along the beam removed and is then normalised. A side
            // parallel to e−s, or s equal to e, leaves a zero axis and a flat box.
            Vector3 y = (side - d * Vector3.Dot(side, d)).normalized;
            Vector3 x = Vector3.Cross(d, y).normalized;
            Vector3 hy = y * (wide * 0.5f), hx = x * (deep * 0.5f);
            // The fifth argument is each side's outward axis, in this order: +x, −x, −y, +y, then
            // the start cap −d and the end cap +d.
            m.Face(s - hy + hx, e - hy + hx, e + hy + hx, s + hy + hx, x, d, y);
            m.Face(s - hy - hx, e - hy - hx, e + hy - hx, s + hy - hx, -x, d, y);
            m.Face(s - hy - hx, e - hy - hx, e - hy + hx, s - hy + hx, -y, d, x);
            m.Face(s + hy - hx, e + hy - hx, e + hy + hx, s + hy + hx, y, d, x);
            m.Face(s - hy - hx, s + hy - hx, s + hy + hx, s - hy + hx, -d, y, x);
            m.Face(e - hy - hx, e + hy - hx, e + hy + hx, e - hy + hx, d, y, x);
        }
        /// <summary>
        /// The rim is 12 beams, each 30 degrees long, and every odd beam is 0.006 wider.
        /// Each spoke is a full diameter, starting at 15° and spaced 180/spokes apart. With 3
        /// spokes they sit at 15°, 75° and 135°.
        /// </summary>
        static void KWheel(Mb m, float z, float r, float axial, float radial, int spokes, float spoke)
        {
            // Maps an angle in degrees and a radius to a point in the plane at depth z. With side
            // set to forward, every beam's width runs along z and its depth lies in the wheel's
            // plane.
            Func<float, float, Vector3> pt = (deg, rr) =>
                new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad) * rr, Mathf.Sin(deg * Mathf.Deg2Rad) * rr, z);
            for (int i = 0; i < 12; i++)
                KBeam(m, pt(i * 30f, r), pt(i * 30f + 30f, r), Vector3.forward, axial + (i % 2) * 0.006f, radial);
            for (int i = 0; i < spokes; i++)
            {
                float d = 15f + i * 180f / spokes;
                // Each spoke runs from d+180° to d through the centre. Spoke i is 0.006·i wider
                // along the axis, so the spokes crossing at the hub all have different widths.
                KBeam(m, pt(d + 180f, r), pt(d, r), Vector3.forward, spoke + i * 0.006f, spoke);
            }
        }
    }
}
