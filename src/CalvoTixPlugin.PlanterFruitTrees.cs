/*
 * Builds potted fruit trees procedurally and handles selling and placing the planters that hold
 * them. OrchardPaints picks bark, leaf, crop and optional bud materials by kind id.
 * PlanterSmallTree uses those materials while one branch per kind fills several Mb instances with
 * logs and cards and collects fruit spots. Those spots then get either a food prototype's mesh
 * through FruitMesh and PutFruit or crossed cards. PlanterCoconuts hangs fruit the same way below
 * a palm's top vertex. PlanterSpawner adds a hidden shop spawner for the planter item, and the
 * placing methods patch the hold text and toggle placing state kept in _plPlaceFor on each use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Ids 12, 7, 17 and 5 each get their own set of materials, and any other id falls through
        /// to the orange set at the end. Every material is requested through PlanterMat with a name
        /// and a lambda that builds it.
        /// </summary>
        private void OrchardPaints(int id, Shader sh, out Material barkM, out Material leafM, out Material cropM, out Material budM)
        {
            // Only the banana branch assigns a bud material; for every other id budM stays null.
            budM = null;
            if (id == 12)
            {
                barkM = PlanterMat("fig bark",
                    () => Mat(sh, Mottled(64, new Color32(150, 142, 128, 255), 8f, 6, 165, 0.03f)));
                leafM = PlanterMat("fig leaves",
                    () => Cutout(sh, IvyTex(256, 79, new Color32(56, 104, 40, 255),
                        new Color32(116, 164, 66, 255), 12, 0.13f, 0.20f), "fig leaves", Color.white));
                cropM = PlanterMat("figs",
                    () => Cutout(sh, FruitTex(32, new Color32(104, 52, 112, 255),
                        new Color32(60, 30, 70, 255)), "figs", Color.white));
                return;
            }
            if (id == 7)
            {
                barkM = PlanterMat("banana stem",
                    () => Mat(sh, Mottled(64, new Color32(108, 120, 72, 255), 10f, 6, 163, 0.03f)));
                leafM = PlanterMat("banana fronds",
                    () => Cutout(sh, BananaBladeTex(64, 128), "banana fronds", Color.white));
                cropM = PlanterMat("banana hands",
                    () => Cutout(sh, BananaHandTex(64, 40), "banana hands", Color.white));
                budM = PlanterMat("banana hearts",
                    () => Cutout(sh, BananaHeartTex(32, 48), "banana hearts", Color.white));
                return;
            }
            if (id == 17)
            {
                barkM = PlanterMat("lime bark",
                    () => Mat(sh, Mottled(64, new Color32(104, 90, 70, 255), 10f, 7, 4213, 0.04f)));
                leafM = PlanterMat("lime leaves",
                    () => Cutout(sh, IvyTex(256, 4215, new Color32(28, 64, 28, 255),
                        new Color32(66, 112, 46, 255), 30, 0.06f, 0.09f), "lime leaves", Color.white));
                cropM = PlanterMat("limes",
                    () => Cutout(sh, FruitTex(32, new Color32(118, 158, 52, 255),
                        new Color32(84, 120, 38, 255)), "limes", Color.white));
                return;
            }
            if (id == 5)                                    // the plain old apple tree
            {
                barkM = PlanterMat("tree bark",
                    () => Mat(sh, Mottled(64, new Color32(96, 78, 58, 255), 12f, 7, 161, 0.05f)));
                leafM = PlanterMat("apple leaves",
                    () => Cutout(sh, IvyTex(256, 73, new Color32(52, 98, 40, 255),
                        new Color32(120, 170, 70, 255), 20, 0.08f, 0.13f), "apple leaves", Color.white));
                cropM = PlanterMat("apples",
                    () => Cutout(sh, FruitTex(32, new Color32(196, 50, 40, 255),
                        new Color32(120, 150, 50, 255)), "apples", Color.white));
                return;
            }
            // Every id not matched above ends here, so kind 6 (the oasis garden) also gets orange
            // leaves and oranges from this block.
            barkM = PlanterMat("tree bark",                 // the orange tree
                () => Mat(sh, Mottled(64, new Color32(96, 78, 58, 255), 12f, 7, 161, 0.05f)));
            leafM = PlanterMat("orange leaves",
                () => Cutout(sh, IvyTex(256, 71, new Color32(30, 70, 28, 255),
                    new Color32(70, 120, 48, 255), 24, 0.07f, 0.11f), "orange leaves", Color.white));
            cropM = PlanterMat("oranges",
                () => Cutout(sh, FruitTex(32, new Color32(238, 140, 30, 255),
                    new Color32(190, 95, 20, 255)), "oranges", Color.white));
        }

        /// <summary>
        /// Places seven coconuts below the highest point of the palm's mesh. A food prototype mesh
        /// is used when one loads; otherwise the coconuts fall back to Log shapes in one Mb with a
        /// mottled brown material.
        /// </summary>
        private void PlanterCoconuts(Transform fruit, Transform palm, System.Random rnd)
        {
            Mesh cm;
            Material[] cms;
            float cLen;
            bool cLoaded = FruitMesh(CoconutLine, out cm, out cms, out cLen);
            MeshFilter pf = palm.GetComponent<MeshFilter>();
            // Default hang point 4 units up, used when the palm has no mesh or its mesh is not
            // readable.
            Vector3 hang = Vector3.up * 4f;
            // Unity does not let a script read the vertices of a mesh that isn't readable, so the
            // top-vertex search is skipped in that case.
            if (pf != null && pf.sharedMesh != null && pf.sharedMesh.isReadable)
            {
                float yMax = float.MinValue;
                foreach (Vector3 v in pf.sharedMesh.vertices)
                {
                    // Each vertex goes from the palm's local space to world and then into the
                    // fruit transform's local space, so hang is in the same frame as the coconuts
                    // parented under fruit.
                    Vector3 lv = fruit.InverseTransformPoint(palm.transform.TransformPoint(v));
                    if (lv.y > yMax) { yMax = lv.y; hang = lv; }
                }
            }
            Mb hanged = new Mb(0.5f, false);
            for (int ci = 0; ci < 7; ci++)
            {
                // Angles step 0.9 rad apart, plus up to 0.4 rad of jitter, so seven coconuts
                // spread over about one full turn.
                float a = ci * 0.9f + (float)rnd.NextDouble() * 0.4f;
                // Ring radius 0.16 around hang; the drop cycles through three levels by ci % 3.
                // Example: ci = 4 gives 4 % 3 = 1, so y = -0.25 - 0.12 = -0.37 below the top
                // vertex.
                Vector3 c = hang + new Vector3(Mathf.Cos(a) * 0.16f, -0.25f - 0.12f * (ci % 3), Mathf.Sin(a) * 0.16f);
                if (cLoaded)
                {
                    PutFruit(fruit, cm, cms, cLen, c, Vector3.zero, 0.17f, rnd);
                }
                else
                {
                    // Fallback: a vertical span 0.16 long centred on the coconut spot, radius
                    // 0.08.
                    hanged.Log(c + Vector3.up * 0.08f, c - Vector3.up * 0.08f, 0.08f, 8);
                }
            }
            if (!cLoaded)
            {
                // The Mb is only made when no mesh loaded, using the farm shader if set, else
                // Unity's Standard shader.
                hanged.Make(fruit, "coconuts", Mat(_farmSh != null ? _farmSh : Shader.Find("Standard"),
                    Mottled(16, new Color32(92, 70, 44, 255), 6f, 2, 7561, 0.02f)));
            }
        }

        /// <summary>
        /// Resolves a planter line to a food id and returns the first child MeshFilter of that
        /// food's prototype, searching inactive children too, that has a mesh and a renderer with a
        /// material. len is the largest side of the mesh bounds. Example: bounds 0.2 x 0.3 x 0.25
        /// give len 0.3.
        /// </summary>
        private bool FruitMesh(int line, out Mesh mesh, out Material[] mats, out float len)
        {
            // Outputs are set before any return so callers see defined values on failure; len = 1
            // keeps a later size/len division harmless.
            mesh = null; mats = null; len = 1f;
            int id = PlanterFood(line);
            GameObject proto = id >= 0 ? SailwindProvisions.Provisions.FoodProto(id) : null;
            // A negative food id or a missing prototype both end here with false.
            if (proto == null) return false;
            foreach (MeshFilter f in proto.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (f.sharedMesh == null || r == null || r.sharedMaterial == null) continue;
                mesh = f.sharedMesh; mats = r.sharedMaterials;
                Vector3 s = mesh.bounds.size;
                // Floored at 0.001 so PutFruit's size / meshLen cannot divide by zero for a flat
                // or empty mesh.
                len = Mathf.Max(0.001f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds one child object carrying the given mesh and materials. A zero dir means a random
        /// rotation on all three axes; otherwise the local x axis is turned onto dir.
        /// </summary>
        private static void PutFruit(Transform parent, Mesh mesh, Material[] mats, float meshLen,
            Vector3 at, Vector3 dir, float size, System.Random rnd)
        {
            GameObject f = new GameObject("fruit");
            f.transform.SetParent(parent, false);
            f.transform.localPosition = at;
            f.transform.localRotation = dir == Vector3.zero
                ? Quaternion.Euler((float)rnd.NextDouble() * 360f, (float)rnd.NextDouble() * 360f,
                    (float)rnd.NextDouble() * 360f)
                : Quaternion.FromToRotation(Vector3.right, dir.normalized);
            // Scales so the mesh's longest side equals size. Example: size 0.17 with meshLen 0.3
            // gives a uniform scale of about 0.567.
            f.transform.localScale = Vector3.one * (size / meshLen);
            f.AddComponent<MeshFilter>().sharedMesh = mesh;
            f.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        /// <summary>
        /// Builds one small potted tree under holder, with fruit under fruit. The branch is chosen
        /// by k.id: 6 for the oasis garden, 17 for lime, 7 for banana, and any other id for the
        /// fig-style tree. The parts are made afterwards, and tall and trunk come from TreeMeasure
        /// once everything is in place. bloomGo is set only for kind 6.
        /// </summary>
        private void PlanterSmallTree(Transform holder, Transform fruit, PlKind k, System.Random rnd, Shader sh,
            out GameObject bloomGo, out float tall, out float trunk)
        {
            bloomGo = null;

            Mb woodM = new Mb(0.4f, false);
            Mb leaf = new Mb(1.0f, false);
            Mb bloom = new Mb(1.0f, false);
            Mb hangers = new Mb(0.2f, false);
            Mb fillers = new Mb(0.3f, false);
            // spots and outs are parallel lists: spots[fi] is placed with outs[fi]. The fig branch
            // adds spots without outs but clears spots before the fruit loop, so outs is never
            // indexed past its end.
            List<Vector3> spots = new List<Vector3>();
            List<Vector3> outs = new List<Vector3>();
            float fruitSize = 0.06f;

            Material barkM, leafM, cropM, budM;
            OrchardPaints(k.id, sh, out barkM, out leafM, out cropM, out budM);
            System.Func<double> R = rnd.NextDouble;
            // A leaf pile as cards round a centre, biased inwards; 'flat' squashes it along up.
            Action<Vector3, float, float, int, float, float> leafPile = (c, rad, flat, n, w0, w1) =>
            {
                // Rejection sampling in the unit box; the i-- at the rejection retries, so exactly
                // n cards are placed whatever the rejections.
                for (int i = 0; i < n; i++)
                {
                    Vector3 d = new Vector3((float)R() * 2f - 1f, ((float)R() * 2f - 1f) * flat, (float)R() * 2f - 1f);
                    if (d.sqrMagnitude > 1f) { i--; continue; }
                    d = d.normalized * Mathf.Pow(d.magnitude, 0.7f);   // biased inwards
                    Vector3 p = c + d * rad;
                    // A point at the centre has no outward direction, so up is used to keep the
                    // cross products below defined.
                    Vector3 outward = (p - c).sqrMagnitude > 1e-4f ? (p - c).normalized : Vector3.up;
                    // The cross product uses right instead of up when outward is nearly vertical,
                    // so it never collapses to zero. A random spin about outward then orients each
                    // card differently while it still faces outward.
                    Vector3 axis = Quaternion.AngleAxis((float)R() * 360f, outward)
                        * Vector3.Cross(outward, Mathf.Abs(outward.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                    float w = w0 + (w1 - w0) * (float)R();
                    leaf.Card(p, axis, Vector3.Cross(outward, axis).normalized, w, w);
                }
            };
            // A point just inside a shell given as centre + radius; 'flat' squashes it along up.
            Func<Vector3, float, float, Vector3> inSide = (c, rad, flat) =>
            {
                Vector3 d;
                // Rejects points outside the unit sphere and within 0.1 of the centre, so
                // normalising is stable.
                do { d = new Vector3((float)R() * 2f - 1f, (float)R() * 2f - 1f, (float)R() * 2f - 1f); }
                while (d.sqrMagnitude > 1f || d.sqrMagnitude < 0.01f);
                d = d.normalized; d.y *= flat;
                // After the y squash, the distance lands between 0.82 and 0.94 of rad. Example:
                // rad 0.36 gives 0.295 to 0.338 from the centre before flattening.
                return c + d * rad * (0.82f + 0.12f * (float)R());
            };

            // Kind 6 gets five stems on a ring of radius 0.36 * 0.55 = 0.198 and 150 leaf cards in
            // the crown. It also gets 18 fruit spots, with zero directions so the fruit rotate at
            // random, and 12 blossom spots.
            if (k.id == 6)                                          // OASIS GARDEN: a crown of many leaf sheets over a clump of stems
            {
                Vector3 basePot = new Vector3(0f, 0.30f, 0f);       // stems meet inside the pot and rise out of it
                Vector3 crownC = new Vector3(0f, 0.66f, 0f);
                // Main stems: oblique up out of the pot.
                woodM.Log(Vector3.down * 0.05f, basePot, 0.03f, 7);
                for (int i = 0; i < 5; i++)
                {
                    float a = i / 5f * Mathf.PI * 2f + (float)R() * 0.5f;
                    Vector3 out0 = basePot + new Vector3(Mathf.Cos(a) * 0.36f * 0.55f,
                        0.22f + 0.12f * (float)R(), Mathf.Sin(a) * 0.36f * 0.55f);
                    woodM.Log(basePot, out0, 0.016f, 5);
                }
                leafPile(crownC, 0.36f, 0.82f, 150, 0.13f, 0.17f);
                // Fruit spots from the volume just inside the crown's shell.
                for (int i = 0; i < 18; i++)
                {
                    spots.Add(inSide(crownC, 0.36f, 0.82f) + Vector3.down * 0.02f);
                    outs.Add(Vector3.zero);
                }
                // Blossoms at 12 more spots.
                for (int i = 0; i < 12; i++)
                {
                    // Scaling the offset by 1.05 puts blossoms at 0.86 to 0.99 of the crown
                    // radius, slightly further out than the fruit spots.
                    Vector3 sp = crownC + (inSide(crownC, 0.36f, 0.82f) - crownC) * 1.05f;
                    foreach (float rot in new float[] { 0f, 90f })
                    {
                        // Two cards per blossom, 90 degrees apart about up plus up to 60 degrees
                        // of jitter, so each blossom shows from any side.
                        bloom.Card(sp, Quaternion.AngleAxis(rot + (float)R() * 60f, Vector3.up) * Vector3.right,
                            Vector3.up, 0.035f, 0.035f);
                    }
                }
                fruitSize = 0.06f;
            }
            else if (k.id == 17)                                    // LIME: a small round tree over a short stem
            {
                // Lime: the stem stops at 0.62, four branches rise from 0.58 to a ring of radius
                // 0.14 just above the crown centre, and 16 fruit spots follow at size 0.05.
                Vector3 crownC = new Vector3(0f, 0.8f, 0f);
                woodM.Log(Vector3.down * 0.05f, new Vector3(0f, 0.62f, 0f), 0.022f, 7);     // the short naked stem stub
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI * 0.5f + (float)R() * 0.5f;
                    woodM.Log(new Vector3(0f, 0.58f, 0f), crownC
                        + new Vector3(Mathf.Cos(a) * 0.14f, 0.05f, Mathf.Sin(a) * 0.14f), 0.012f, 5);
                }
                leafPile(crownC, 0.31f, 0.95f, 150, 0.14f, 0.18f);
                for (int i = 0; i < 16; i++)
                {
                    spots.Add(inSide(crownC, 0.31f, 0.95f) + Vector3.down * 0.02f);
                    outs.Add(Vector3.zero);
                }
                fruitSize = 0.05f;
            }
            else if (k.id == 7)                                 // BANANA: pseudostem clump of leaf cone-tubes
            {
                Vector3 crownC = new Vector3(0.02f, 0.8f, 0f);
                // Three stacked logs taper from radius 0.075 through 0.06 to 0.045 and build the
                // pseudostem up to the crown top.
                woodM.Log(Vector3.down * 0.05f, new Vector3(0f, 0.42f, 0f), 0.075f, 9);
                woodM.Log(new Vector3(0f, 0.42f, 0f), crownC, 0.06f, 9);
                woodM.Log(crownC, crownC + Vector3.up * 0.08f, 0.045f, 8);
                int hands = 8;
                float off = (float)R() * Mathf.PI * 2f;
                for (int i = 0; i < hands; i++)
                {
                    float a = off + i * Mathf.PI * 2f / hands + ((float)R() - 0.5f) * 0.4f;
                    // Leaves with i % 4 == 3 (i = 3 and 7) are the outer ones: tilted slightly
                    // downward and bent harder per segment, while the other six rise at 0.55 to
                    // 0.85.
                    bool outer = i % 4 == 3;
                    float tilt = outer ? -0.2f : 0.55f + 0.3f * (float)R();
                    float leng = 0.75f + 0.2f * (float)R();
                    float wI = 0.24f + 0.06f * (float)R();
                    Vector3 gDir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 tan = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
                    Vector3 s = crownC + Vector3.up * 0.08f;
                    // The horizontal weight shrinks as the tilt grows. Example: tilt 0.7 gives
                    // (0.3 horizontal, 0.7 up) before normalising, about 23 degrees off vertical.
                    Vector3 dn = (gDir * (1f - Mathf.Abs(tilt)) + Vector3.up * tilt).normalized;
                    // Each leaf has four segments. Example: leng 0.8 gives segL 0.2, with midrib
                    // radii 0.011, 0.009, 0.007 and 0.005, and the last card narrowed to 0.62 of
                    // wI.
                    float segL = leng / 4f;
                    for (int seg = 0; seg < 4; seg++)
                    {
                        Vector3 e = s + dn * segL;
                        woodM.Log(s, e, 0.011f - 0.002f * seg, 5);
                        leaf.Card((s + e) * 0.5f, tan, dn, seg == 3 ? wI * 0.62f : wI, segL * 1.08f);
                        // Inner leaves droop more with each segment (0.24, 0.36, 0.48, 0.60 of
                        // down added); outer ones add 0.5 every time.
                        dn = (dn + Vector3.down * (outer ? 0.5f : 0.24f + 0.12f * seg)).normalized;
                        s = e;
                    }
                }
                // The fruit stalk bends out of the crown and down; the heart hangs at its end.
                float stalkA = (float)R() * Mathf.PI * 2f;
                Vector3 stalkDir = new Vector3(Mathf.Cos(stalkA), 0f, Mathf.Sin(stalkA));
                Vector3 stalkFrom = crownC + Vector3.up * 0.05f;
                Vector3 bend = stalkFrom + stalkDir * 0.18f + Vector3.down * 0.06f;
                Vector3 head = bend + stalkDir * 0.04f + Vector3.down * 0.3f;
                woodM.Log(stalkFrom, bend, 0.014f, 5);
                woodM.Log(bend, head, 0.012f, 5);
                fillers.Log(head, head + Vector3.down * 0.07f, 0.025f, 6);
                // Three tiers at 0.15, 0.45 and 0.75 along the stalk from bend to head give 6
                // spots each, 18 hands in all. Each tier is turned 0.5 rad more than the one
                // before so the hands interleave.
                for (int tier = 0; tier < 3; tier++)
                {
                    Vector3 from = Vector3.Lerp(bend, head, 0.15f + 0.3f * tier);
                    for (int i = 0; i < 6; i++)
                    {
                        float ang = i * Mathf.PI * 2f / 6f + tier * 0.5f;
                        Vector3 sOut = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        spots.Add(from + sOut * 0.045f + Vector3.up * 0.04f);
                        // Nonzero directions make PutFruit turn each hand's x axis outward and
                        // mostly upward instead of spinning it at random.
                        outs.Add(sOut * 0.45f + Vector3.up * 0.9f);
                    }
                }
                fruitSize = 0.12f;
            }
            else                                                // FIG: a small tree
            {
                Vector3 basePot = new Vector3(0f, 0.3f, 0f);
                woodM.Log(Vector3.down * 0.05f, basePot, 0.032f, 7);
                // 3 main stems, each with a limb and a side twig.
                List<Vector3> limbEnds = new List<Vector3>();
                for (int i = 0; i < 3; i++)
                {
                    float a = i * Mathf.PI * 2f / 3f + (float)R() * 0.6f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 o = basePot + dir * 0.2f + Vector3.up * (0.22f + 0.08f * (float)R());
                    Vector3 e = o + dir * 0.18f + Vector3.up * (0.2f + 0.1f * (float)R());
                    woodM.Log(basePot, o, 0.017f, 5);
                    woodM.Log(o, e, 0.012f, 5);
                    limbEnds.Add(e);
                    limbEnds.Add(o);
                    Vector3 w1 = o + Quaternion.AngleAxis(50f, Vector3.up) * dir * 0.16f + Vector3.up * 0.16f;
                    woodM.Log(o, w1, 0.009f, 4);
                    limbEnds.Add(w1);
                    for (int g = 0; g < 4; g++)
                        spots.Add(Vector3.Lerp(basePot, e, 0.35f + 0.18f * g) + dir * 0.025f + Vector3.down * 0.02f);
                }
                // Four leaf cards round every limb end and stem spring.
                foreach (Vector3 le in limbEnds)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 sOut = new Vector3((float)R() * 2f - 1f, 0.3f + 0.5f * (float)R(), (float)R() * 2f - 1f).normalized;
                        Vector3 s = le + sOut * 0.12f;
                        Vector3 tan = Vector3.Cross(sOut, Vector3.up); tan = tan.sqrMagnitude > 1e-3f ? tan.normalized : Vector3.right;
                        float wI = 0.20f + 0.06f * (float)R();
                        leaf.Card(s, tan, (Vector3.Cross(sOut, tan) + Vector3.up * 0.30f).normalized, wI, wI);
                    }
                }
                // Replaces the leaf material that OrchardPaints returned, so the branch's own leaf
                // set is used.
                leafM = PlanterMat("small fig leaves", () => Cutout(sh,
                    IvyTex(256, 7571, new Color32(78, 98, 74, 255), new Color32(136, 156, 128, 255),
                        4, 0.22f, 0.30f), "small fig leaves", Color.white));
                // The spots become short Log shapes in hangers and are then cleared, so neither
                // the fruit-mesh path nor the card fallback below runs for this branch.
                foreach (Vector3 q in spots)
                    hangers.Log(q + Vector3.up * 0.02f, q - Vector3.up * 0.025f, 0.021f, 6);
                spots.Clear();
            }

            // The banana uses its own stem material in place of barkM.
            woodM.Make(holder, "trunk", k.id == 7 ? PlanterMat("small banana stem",
                () => Mat(sh, Mottled(64, new Color32(124, 116, 82, 255), 12f, 7, 7573, 0.04f))) : barkM);
            leaf.Make(holder, "leaves", leafM);
            if (k.id == 7)
            {
                fillers.Make(fruit, "heart", PlanterMat("small banana heart",
                    () => Mat(sh, Mottled(16, new Color32(92, 48, 60, 255), 6f, 2, 7577, 0.02f))));
            }
            // The && means FruitMesh is only called when there are spots to fill.
            if (spots.Count > 0 && FruitMesh(k.line, out Mesh fm, out Material[] fms, out float fl))
            {
                for (int fi = 0; fi < spots.Count; fi++)
                    PutFruit(fruit, fm, fms, fl, spots[fi], outs[fi], fruitSize, rnd);
            }
            else if (spots.Count > 0)
            {
                // Fallback when no fruit mesh loads: two cards per spot, crossed at 90 degrees,
                // each fruitSize wide, using the crop material.
                Mb fr = new Mb(1.0f, false);
                foreach (Vector3 sp in spots)
                {
                    foreach (float rot in new float[] { 0f, 90f })
                    {
                        fr.Card(sp, Quaternion.AngleAxis(rot, Vector3.up) * Vector3.right, Vector3.up, fruitSize, fruitSize);
                    }
                }
                fr.Make(fruit, "fruit", cropM);
            }

            // hangers is only made for kind 12, even though every kind in the last branch fills
            // it.
            if (k.id == 12)
            {
                hangers.Make(fruit, "figs", PlanterMat("small figs",
                    () => Mat(sh, Mottled(16, new Color32(66, 40, 62, 255), 6f, 2, 7575, 0.02f))));
            }
            if (k.id == 6)                                      // only the oasis garden flowers in this row
            {
                bloom.Make(holder, "blossoms", PlanterMat("orange blossoms",
                    () => Cutout(sh, FruitTex(32, new Color32(236, 232, 218, 255), new Color32(214, 206, 178, 255)),
                        "orange blossoms", Color.white)));
                // Looks the blossoms child up by name after Make; bloomGo stays null if no such
                // child is found.
                Transform bloomTf = holder.Find("blossoms");
                bloomGo = bloomTf != null ? bloomTf.gameObject : null;
            }
            // Runs last so the measurement covers every part made above.
            TreeMeasure(holder, out tall, out trunk);
        }

        /// <summary>
        /// Without a prefabs directory or a planter template nothing is added. Otherwise an
        /// invisible spawner at a fixed spot under f offers the planter item, and a trigger box is
        /// added on the seed area when one exists.
        /// </summary>
        private void PlanterSpawner(Transform f)
        {
            PrefabsDirectory pd = PrefabsDirectory.instance;
            GameObject cart = pd != null ? PlanterTemplate(pd) : null;
            if (cart == null) return;

            KeepPlanter(true);
            Vector3 pp = V(2f, 0.02f, -1.45f);
            GameObject spawner = new GameObject("tree planter place");
            spawner.transform.SetParent(f, false);
            spawner.transform.localPosition = pp;
            // The renderer is disabled, so the spawn place itself is never drawn.
            spawner.AddComponent<MeshFilter>();
            spawner.AddComponent<MeshRenderer>().enabled = false;
            ShopItemSpawner sp = spawner.AddComponent<ShopItemSpawner>();
            sp.itemPrefab = cart;
            sp.priceMult = 1f;
            sp.availableAtNight = false;                    // the cart closes at nightfall

            string reach = "his shop not found: the planter cannot be bought";
            if (_seedArea != null)
            {
                BoxCollider sbc = _seedArea.gameObject.AddComponent<BoxCollider>();
                sbc.isTrigger = true;
                // The centre is 0.5 above the spawn point, taken from f's space into the seed
                // area's local space because the collider lives on that object.
                sbc.center = _seedArea.transform.InverseTransformPoint(f.TransformPoint(pp
                    + V(0f, 0.5f, 0f)));
                sbc.size = new Vector3(1.0955f, 1f, 1.423776f);
                reach = "his shop reaching over it";
            }

            // The logged price falls back to 6000 when the price config entry is null.
            Logger.LogInfo("Merchant Landholdings: Sen'na's gardener sells Gold Rock City tree planters (one place, "
                + (_plPrice != null ? _plPrice.Value : 6000) + " each, save number " + PlanterNumber + ", "
                + reach + ").");
        }

        private void ArmPlanterPlacing(Harmony h)
        {
            // Looks up the one-argument overload taking a PickupableItem; a null result skips the
            // patch and logs a warning instead.
            MethodInfo showHold = AccessTools.Method(typeof(LookUI), "ShowHoldText", new Type[] { typeof(PickupableItem) });
            if (showHold != null) h.Patch(showHold, postfix: new HarmonyMethod(typeof(CalvoTixPlugin), "AfterPlanterHoldText"));
            else Logger.LogWarning("Merchant Landholdings: the game's LookUI.ShowHoldText not found - the planter's placing shows no use sign (it places as ever).");
        }

        // While a planter is being placed, its use sign reads "set down".
        private static void AfterPlanterHoldText(PickupableItem item, TextMesh ___controlsText, TextMesh ___textRIcon, ref bool ___showingIcon)
        {
            try
            {
                // Returns unless placing is flagged, controls text is enabled, both text meshes
                // exist and the held item has a TreePlanter. The triple-underscore parameters are
                // Harmony's injection of the instance's private fields, and ref lets the postfix
                // write showingIcon.
                if (!_plGreen || item == null || !Settings.controlsTextEnabled || ___controlsText == null
                    || ___textRIcon == null || item.GetComponent<TreePlanter>() == null) return;
                ___textRIcon.gameObject.SetActive(true);
                ___showingIcon = true;
                ___controlsText.text = "set down";
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A planter is being placed only while it is the one stored in _plPlaceFor.
        /// </summary>
        private bool PlanterPlacing(TreePlanter p)
        {
            return p != null && _plPlaceFor != null && _plPlaceFor == p;
        }

        /// <summary>
        /// Acts only for a sold, held planter whose kind is below zero. The first use starts
        /// placing, and a use while placing sets it down.
        /// </summary>
        internal void PlanterUseHeld(TreePlanter p)
        {
            ShipItem si = p != null ? p.Item : null;
            if (si == null || !si.sold || si.held == null || p.kind >= 0) return;
            if (!PlanterPlacing(p)) PlanterPlaceStart(p);
            else PlanterSetDown(p);
        }

        private void PlanterPlaceStart(TreePlanter p)
        {
            // Placing cannot start while swimming; the player gets a note and _plPlaceFor stays
            // unchanged.
            if (PlayerSwimming.swimming)
            {
                Note("Not in the water.");
                return;
            }
            _plPlaceFor = p;
            // Resetting _plPlaceNext to 0 accompanies each new placing start.
            _plPlaceNext = 0f;
            // The sound call is wrapped so an exception there cannot stop placing from starting.
            try { UISoundPlayer.instance.PlayParchmentSound(); } catch (Exception) { }
        }
    }
}
