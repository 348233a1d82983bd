using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ---------- the landholding wardenry: signs, and the house yard's gate ----------

        /// <summary>A small plot sign - a stake and a framed pale board, the name painted in the game's IMMORTAL font.</summary>
        private TextMesh PlotSign(Transform gf, Vector3 at, string text, Material timber, Material boards)
        {
            Transform sign = new GameObject("plot sign").transform;
            sign.SetParent(gf, false);
            sign.localPosition = at;
            // The board faces back along the garden frame's z. The text sits on its -z side,
            // facing out.
            sign.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var stake = new Mb(1.6f, false);
            stake.Box(V(-0.022f, -0.25f, 0.01f), V(0.022f, 0.48f, 0.05f));
            stake.Make(sign, "stake", timber);
            var board = new GameObject("board");
            board.transform.SetParent(sign, false);
            board.transform.localPosition = V(0f, 0.52f, 0f);
            var face = new Mb(1f, true);
            face.Box(V(-0.18f, -0.09f, -0.01f), V(0.18f, 0.09f, 0.01f));
            face.Make(board.transform, "board", PaleBoard());
            Frame(board.transform, timber, 0.36f, 0.18f, 0.01f);
            var textGo = new GameObject("text");
            textGo.transform.SetParent(board.transform, false);
            // 0.003 in front of the board's face at -0.01, so the letters are not buried in it.
            textGo.transform.localPosition = V(0f, 0f, -0.013f);
            var tm = textGo.AddComponent<TextMesh>();
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 44;
            tm.color = new Color(0.05f, 0.04f, 0.03f);
            Font font = GameFont("IMMORTAL");
            // Without the game font, the TextMesh keeps its default font and material.
            if (font != null)
            {
                tm.font = font;
                textGo.GetComponent<MeshRenderer>().sharedMaterial = TextMat(font);
            }
            SetPlotSign(tm, text);
            return tm;
        }

        /// <summary>Sets a sign's text, its letters sized so the longest line fits the board.</summary>
        private static void SetPlotSign(TextMesh tm, string text)
        {
            // The unchanged-text check matters because GardenFields relabels every sign on each
            // refresh.
            if (tm == null || tm.text == text)
            {
                return;
            }
            tm.text = text;
            // Starting at 1 keeps the divisor below above zero for an empty line.
            int longest = 1;
            foreach (string line in text.Split(new char[] { '\n' }))
            {
                longest = Mathf.Max(longest, line.Length);
            }
            // Example: a longest line of 10 gives 0.3 / (10 × 0.6 × 4.4) ≈ 0.0114. Lines of 7 or
            // fewer letters hit the 0.016 cap, and lines of 19 or more get 0.006, where the text
            // can run past the board.
            tm.characterSize = Mathf.Clamp(0.3f / (longest * 0.6f * 4.4f), 0.006f, 0.016f);
        }

        // ---------- gates: wood weave, ground-shaped planks ----------

        /// <summary>A fence gate by the COUNTRYSIDE pattern (v0.24.10): ground-level wattle weave and planks shaped to the ground under them - no ramp answering the slope by a stair riser; an optional hall-wood frame (post line a,b, opening along 'into').</summary>
        private bool GardenGate(Transform gf, Func<float, float, float> ground, Vector2 a, Vector2 b, bool yardEast, string name,
            Transform frame = null, Vector2? into = null, float halfPost = -1, Material wood = null)
        {
            // Gaps shorter than 1.5 get no gate. The caller sees false.
            Vector2 d = b - a; float L = d.magnitude; if (L < 1.5f) return false; d /= L;
            float halfPostI = halfPost > 0f ? halfPost : GateHalfPost;
            Vector2 pA = a + d * halfPostI, pB = b - d * halfPostI;
            // Posts are inset by their half width at each end, and 0.03 more is taken off so the
            // gate clears the posts.
            float gapW = Vector2.Distance(pA, pB) - 0.03f;
            // Without 'into', the gate opens east when yardEast is set. Otherwise it opens along
            // the vector from GardenToFort's v = 1 point back to its v = 0 point.
            Vector2 opensInto = into.HasValue ? into.Value
                : (yardEast ? new Vector2(1, 0) : -GardenToFort(0f, 1f) + GardenToFort(0f, 0f));
            if (frame == null) frame = _fortFrame;
            Vector3 opW = new Vector3(opensInto.x, 0, opensInto.y); Vector3 toOp = opW.normalized;
            Vector3 lift = Vector3.Cross(Vector3.up, toOp);
            // Swaps the posts so the run from hinge pA to pB follows 'lift', which is the gate's
            // local +x after the LookRotation below. Every plank, rail and strap is built from x =
            // 0 at the hinge out to gapW.
            if (Vector2.Dot(new Vector2(lift.x, lift.z), d) < 0) { Vector2 sw = pA; pA = pB; pB = sw; }
            Vector3 hingeW = frame.TransformPoint(new Vector3(pA.x, 0, pA.y));
            Vector3 mid = frame.TransformPoint(new Vector3((pA.x + pB.x) * 0.5f, 0, (pA.y + pB.y) * 0.5f));
            Vector3 hL = gf.InverseTransformPoint(hingeW), mL = gf.InverseTransformPoint(mid);
            // The pivot sits at the lower of the ground at the hinge and at mid-gap, so the gate
            // never floats where the ground drops.
            float pivotY = Mathf.Min(ground(hL.x, hL.z), ground(mL.x, mL.z));
            var go = new GameObject("garden " + name);
            go.transform.SetParent(gf, false);
            go.transform.localPosition = new Vector3(hL.x, pivotY + 0.03f, hL.z);
            go.transform.rotation = Quaternion.LookRotation(toOp, Vector3.up);
            go.layer = 0;
            bool fortWood = wood != null;
            var planksM = fortWood ? new Mb(3.6f, 0.9f, false) : new Mb(1.6f, false);
            var railsM = fortWood ? new Mb(3.6f, 0.9f, false) : new Mb(1.6f, true);
            var ironM = new Mb(1f, false);

            // THE WEAVE: upright wattle segments, top shaped to the ground under them.
            int segs = Mathf.Max(5, Mathf.RoundToInt(gapW / 0.14f));
            float dw = gapW / segs;
            float gHinge = ground(hL.x, hL.z);
            Func<float, float> topH = (x =>
            {                           // the highest of five ground samples over the gate's swing
                float h = 0f;
                foreach (float ang in new float[] { 0f, 25f, 50f, 75f, 100f })
                {
                    Vector3 samp = (lift * Mathf.Cos(ang * Mathf.Deg2Rad) + toOp * Mathf.Sin(ang * Mathf.Deg2Rad));
                    Vector3 sL = gf.InverseTransformPoint(hingeW + frame.TransformDirection(samp) * x);
                    h = Mathf.Max(h, ground(sL.x, sL.z) - gHinge);
                }
                return Mathf.Min(h, 0.45f);
            });
            if (fortWood)
            {
                // Fort timber drops the lower pivot and the 0.03 lift. Its planks clear the ground
                // through topH instead.
                go.transform.localPosition = new Vector3(hL.x, gHinge, hL.z);        // the frame's ground IS this scale's ground
            }
            for (int s = 0; s < segs; s++)
            {
                float c0 = s * dw + 0.004f, c1 = (s + 1) * dw - 0.004f, cm = (c0 + c1) * 0.5f;
                // Plank tops arch from 1.72 at the ends to 1.86 at mid-gap.
                float topD = 1.72f + 0.14f * Mathf.Sin(Mathf.PI * cm / gapW);
                if (fortWood)
                {
                    // Each plank's foot is 0.04 above the highest swing ground at its two edges
                    // and its middle.
                    planksM.Timber(V(s * dw, 0.04f + Mathf.Max(topH(s * dw), Mathf.Max(topH(cm), topH((s + 1) * dw))), -0.035f), V((s + 1) * dw, topD + 0.03f, 0f));
                }
                else
                {
                    // Plain planks stay level at 0.04 whatever the ground does, with a 0.004 gap
                    // on each side.
                    planksM.Box(V(c0, 0.04f, -0.035f), V(c1, topD, 0f));
                }
            }
            if (fortWood)
            {
                foreach (float ry in new float[] { 0.55f, 0.96f, 1.47f })            // three rails across the planks
                    railsM.Timber(V(0.06f, ry - 0.05f, 0.001f), V(gapW - 0.06f, ry + 0.05f, 0.031f));
            }
            else
            {
                foreach (float ry in new float[] { 0.32f, 1.40f })                   // a bottom and a top rail
                    railsM.Box(V(0.06f, ry - 0.05f, 0f), V(gapW - 0.06f, ry + 0.05f, 0.03f));
                {
                    // A diagonal brace, 0.09 wide, runs from the bottom rail at the hinge up to
                    // the top rail at the latch end.
                    var cob0 = V(0.12f, 0.40f, 0.015f);
                    var cob1 = V(gapW - 0.12f, 1.32f, 0.015f);
                    var cobD = (cob1 - cob0).normalized;
                    var cobLift = Vector3.Cross(Vector3.forward, cobD) * 0.045f;
                    railsM.Sheet(cob0 - cobLift, cob1 - cobLift, cob1 + cobLift, cob0 + cobLift, 0.020f);
                }
            }
            // Straps sit only on the outer two rails and reach 0.45 from the hinge.
            foreach (float ry in (fortWood ? new float[] { 0.55f, 1.47f } : new float[] { 0.32f, 1.40f }))
            {   // the iron straps ride both rails
                ironM.Box(V(-0.01f, ry - 0.025f, -0.043f), V(0.45f, ry + 0.025f, -0.0355f));
            }
            ironM.Box(V(gapW - 0.16f, 0.95f, -0.065f), V(gapW - 0.13f, 1.08f, -0.035f));     // the latch
            Material timberM = fortWood ? wood : Mat(_farmSh, Planks(128, new Color32(46, 40, 35, 255), 1, 4441, 0.0f));
            Material ironMt = Mat(_farmSh, Mottled(16, new Color32(40, 40, 42, 255), 5f, 2, 4443, 0.0f));
            go.AddComponent<MeshFilter>().sharedMesh = planksM.Mesh("gate planks");
            go.AddComponent<MeshRenderer>().sharedMaterial = timberM;
            railsM.Make(go.transform, "gate rails", timberM);
            ironM.Make(go.transform, "gate iron", ironMt);
            var bc = go.AddComponent<BoxCollider>();
            bc.center = V(gapW * 0.5f, 0.9f, -0.005f);
            bc.size = V(gapW, 1.8f, 0.07f);
            var gated = go.AddComponent<GardenGateButton>();
            gated.shut = go.transform.localRotation;
            // Opens 100° about the gate's own up axis. Widening this past 100 leaves the far part
            // of the swing unsampled by topH, and planks may cut the ground.
            gated.wide = gated.shut * Quaternion.Euler(0f, -100f, 0f);
            gated.description = "Garden gate";
            return true;
        }

        // -------------------- terrain fitting machinery --------------------

        /// <summary>A ground-hugging grid of quads over the rect (u0,v0)-(u1,v1), lifted by 'lift' above the ground, its edges jittered inward when a random source is given.</summary>
        private static void Strip(Mb m, Func<float, float, float> ground, float u0, float v0, float u1, float v1, float lift, System.Random rnd)
        {
            // The longer side is stepped every 0.25 and the shorter every 0.5, with at least 2
            // cells each. A 3 × 1 rect makes 12 × 2 quads.
            bool alongV = (v1 - v0) >= (u1 - u0);
            float across = alongV ? (v1 - v0) : (u1 - u0);
            float along = alongV ? (u1 - u0) : (v1 - v0);
            // Thinner than 0.05 either way adds nothing.
            if (across < 0.05f || along < 0.05f) return;
            int na = Mathf.Max(2, Mathf.CeilToInt(across / 0.25f));      // across the strip
            int nl = Mathf.Max(2, Mathf.CeilToInt(along / 0.5f));        // along the strip
            // Edge points are pulled 0.02 to 0.10 inward, each with its own draw. Corners move on
            // both axes, and interior points never move. Without a random source the edges stay
            // exact.
            Func<float> j = () => rnd == null ? 0f : 0.02f + 0.08f * (float)rnd.NextDouble();
            var p = new Vector3[na + 1, nl + 1];
            for (int ia = 0; ia <= na; ia++)
            {
                for (int il = 0; il <= nl; il++)
                {                                  // jittered ends across the strip, off the straight march along it
                    float acr = across * ia / na, alo = along * il / nl;
                    if (il == 0) alo += j(); else if (il == nl) alo -= j();
                    if (ia == 0) acr += j(); else if (ia == na) acr -= j();
                    float uu = alongV ? (u0 + alo) : (u0 + acr), vv = alongV ? (v0 + acr) : (v0 + alo);
                    p[ia, il] = new Vector3(uu, ground(uu, vv) + lift, vv);
                }
            }
            for (int ia = 0; ia < na; ia++)
                for (int il = 0; il < nl; il++)
                    m.Face(p[ia, il], p[ia + 1, il], p[ia + 1, il + 1], p[ia, il + 1], Vector3.up, Vector3.right, Vector3.forward);
        }

        // ================================================================
        // The garden's tools beside the tent: a rake and a hoe leant up,
        // a tied canvas sack, a watering can and a low seed box.
        private void GardenTools(Transform t, Func<float, float, float> gr, Shader sh)
        {
            var wood = new Mb(1.6f, false);
            var darkWood = new Mb(1f, false);
            var iron = new Mb(1f, false);
            var can = new Mb(1f, false);
            var sack = new Mb(1f, false);
            const float u0 = -0.75f;
            float g0 = gr(u0, 1.05f);
            var p0 = V(u0, g0 - 0.02f, 1.05f);
            var p1 = V(u0 + 0.12f, g0 + 1.62f, 1.32f);            // the rake's handle, leant head-up
            wood.Log(p0, p1, 0.017f, 6);
            // The head runs along local x whatever the handle's lean, so it lies straight across
            // from above.
            var d = (p1 - p0); var dir = d.normalized; var across = Vector3.right; // the handle's run, levelled from above
            darkWood.Log(p1 - across * 0.20f, p1 + across * 0.20f, 0.018f, 5);       // the rake's head, straight across
            for (int k = 0; k <= 8; k++)
            {                                                     // tines down from the head
                // Nine tines at 0.045 spacing span ±0.18, inside the head's ±0.20.
                var top = p1 + across * (-0.18f + 0.045f * k);
                iron.Log(top, top + Vector3.back * 0.09f - dir * 0.03f, 0.006f, 4);
            }
            const float v0 = -0.45f;
            float g1 = gr(v0, 1.10f);
            var p2 = V(v0, g1 + 0.02f, 1.08f);
            var p3 = V(v0 + 0.05f, g1 + 1.05f, 1.32f);            // the hoe
            d = (p3 - p2);
            var dir2 = d.normalized;
            var across2 = Vector3.right;
            iron.Sheet(p2 - across2 * 0.09f, p2 + dir2 * 0.27f - across2 * 0.10f, p2 + dir2 * 0.27f + across2 * 0.10f, p2 + across2 * 0.09f, 0.01f);
            // The handle starts at 0.26 along, overlapping the blade's 0.27 reach so no seam
            // shows.
            wood.Log(p2 + dir2 * 0.26f, p3, 0.018f, 6);
            darkWood.Log(p3 - across2 * 0.07f, p3 + across2 * 0.07f, 0.016f, 6);    // a cross grip at the top
            // THE CANVAS SACK: a round body, a neck and a tied top - beside the tools, off the paths.
            const float n0 = 0.80f, n1 = 1.00f;
            float gc = gr(n0, n1);
            sack.Log(V(n0, gc - 0.02f, n1), V(n0, gc + 0.28f, n1), 0.19f, 8);       // the body
            sack.Log(V(n0, gc + 0.28f, n1), V(n0, gc + 0.38f, n1), 0.14f, 8);       // the neck
            Cone(sack, n0, n1, 0.14f, gc + 0.38f, gc + 0.46f, 8, 0.01f);            // the shoulders
            darkWood.Log(V(n0, gc + 0.43f, n1), V(n0, gc + 0.46f, n1), 0.055f, 6);  // the tie
            Cone(sack, n0, n1, 0.05f, gc + 0.46f, gc + 0.53f, 6, 0.01f);            // the gathered top
            // THE WATERING CAN: a round body, a spout with its rose, a handle.
            const float p0x = 0.25f, p1z = 0.95f;
            float gp = gr(p0x, p1z);
            can.Log(V(p0x, gp, p1z), V(p0x, gp + 0.26f, p1z), 0.12f, 12);                          // the body
            can.Log(V(p0x - 0.1f, gp + 0.06f, p1z), V(p0x - 0.42f, gp + 0.30f, p1z), 0.018f, 6);    // the spout
            can.Log(V(p0x - 0.42f, gp + 0.30f, p1z), V(p0x - 0.46f, gp + 0.32f, p1z), 0.032f, 8);   // the rose
            can.Log(V(p0x - 0.06f, gp + 0.26f, p1z), V(p0x - 0.02f, gp + 0.38f, p1z), 0.012f, 5);   // the handle
            can.Log(V(p0x - 0.02f, gp + 0.38f, p1z), V(p0x + 0.08f, gp + 0.38f, p1z), 0.012f, 5);
            can.Log(V(p0x + 0.08f, gp + 0.38f, p1z), V(p0x + 0.12f, gp + 0.20f, p1z), 0.012f, 5);
            // THE SEED BOX: a shallow open box of boards.
            const float bx = 0.75f, bz = 0.05f;
            float gb = gr(bx, bz);
            wood.Box(V(bx - 0.22f, gb, bz - 0.16f), V(bx + 0.22f, gb + 0.02f, bz + 0.16f));
            wood.Box(V(bx - 0.22f, gb, bz - 0.16f), V(bx + 0.22f, gb + 0.12f, bz - 0.14f));
            wood.Box(V(bx - 0.22f, gb, bz + 0.14f), V(bx + 0.22f, gb + 0.12f, bz + 0.16f));
            wood.Box(V(bx - 0.22f, gb, bz - 0.14f), V(bx - 0.20f, gb + 0.12f, bz + 0.14f));
            wood.Box(V(bx + 0.20f, gb, bz - 0.14f), V(bx + 0.22f, gb + 0.12f, bz + 0.14f));
            BoxCol(t, "seed box", V(bx - 0.22f, gb, bz - 0.16f), V(bx + 0.22f, gb + 0.12f, bz + 0.16f));
            // The sack collider is a 0.40 square around the sack's centre, 0.45 high. The gathered
            // top rises above it.
            BoxCol(t, "sack", V(0.60f, gr(0.80f, 1.00f), 0.80f), V(1.00f, gr(0.80f, 1.00f) + 0.45f, 1.20f));
            wood.Make(t, "garden tools wood", _farmTimber);
            darkWood.Make(t, "garden tools dark wood", Mat(sh, Mottled(32, new Color32(74, 54, 38, 255), 6f, 3, 4425, 0.02f)));
            iron.Make(t, "garden tools iron", Mat(sh, Mottled(16, new Color32(92, 94, 96, 255), 8f, 3, 4427, 0.03f)));
            can.Make(t, "watering can", Mat(sh, Mottled(16, new Color32(118, 120, 116, 255), 7f, 3, 4429, 0.03f)));
            sack.Make(t, "canvas sack", Mat(sh, Mottled(32, new Color32(170, 142, 102, 255), 9f, 4, 4431, 0.04f)));
        }

        // ================================================================

        /// <summary>The garden plots brought up to date: ownership from the house, each bed rebuilt when its crop or bare state changed, and the signs relabelled.</summary>
        private void GardenFields()
        {
            // Ownership is copied before the early return, so plots follow the house even while
            // the garden itself is not built.
            bool house = HouseOwned;
            for (int i = 0; i < _plots.Length; i++)
            {
                _plots[i].owned = house;
            }
            if (_gardenFrame == null || _gardenFarm.terr == null)
            {
                return;
            }
            // The tracking arrays are rebuilt whenever the plot count changes. The -1 crop marks
            // every bed unshown, so the first pass builds them all.
            if (_gardenShownCrop == null || _gardenShownCrop.Length != Plots.Length)
            {
                _gardenShownCrop = new int[Plots.Length];
                _gardenShownBare = new bool[Plots.Length];
                _gardenFieldGo = new GameObject[Plots.Length];
                for (int k = 0; k < Plots.Length; k++)
                {
                    _gardenShownCrop[k] = -1;                            // nothing shown yet
                }
            }
            for (int i = 0; i < Plots.Length; i++)
            {
                int crop = _plots[i].crop; bool bare = _plots[i].planted < 0;
                if (_gardenShownCrop[i] != crop || _gardenShownBare[i] != bare)
                {
                    // A failed bed still records its crop and bare state, so it is not retried,
                    // and its warning not logged again, until the plot changes.
                    try { ShowGardenBed(i, crop, bare); }
                    catch (Exception e) { _gardenShownCrop[i] = crop; _gardenShownBare[i] = bare; Logger.LogWarning("CalvoTix: a Fort garden bed - " + e.Message + "\n" + e.StackTrace); }
                }
            }
            // Bounded by both arrays, since there may be fewer signs than plots.
            for (int i = 0; i < Plots.Length && i < _plotSigns.Length; i++)
            {
                SetPlotSign(_plotSigns[i], _plots[i].planted >= 0 ? Crop(i) : Cap(Plots[i].name));
            }
        }

        /// <summary>One garden plot rebuilt: ploughed ridges across its rect when it is bare, its crop's rows when planted.</summary>
        private void ShowGardenBed(int i, int crop, bool bare)
        {
            if (_gardenFieldGo[i] != null)
            {
                // Destroy only takes effect at the end of the frame. Unparenting first takes the
                // old bed out of the garden frame at once.
                _gardenFieldGo[i].transform.SetParent(null, false);
                UnityEngine.Object.Destroy(_gardenFieldGo[i]);
                _gardenFieldGo[i] = null;
            }
            Terrain terr = _gardenFarm.terr;
            Transform gf = _gardenFrame;
            float[] rc = Plots[i].rect;
            var bed = new GameObject("garden bed " + (i + 1) + " (" + (bare ? "ploughed" : Lines[crop].name.ToLower()) + ")");
            bed.transform.SetParent(gf, false);
            Func<float, float, float> groundY = (x, z) =>
            {
                Vector3 w = gf.TransformPoint(new Vector3(x, 0f, z));
                // SampleHeight is relative to the terrain's own height. Adding the terrain's y and
                // subtracting the frame's gives a height in the frame's y.
                return terr.SampleHeight(w) + terr.transform.position.y - gf.position.y;
            };
            var pe = new Vector2[]
            {                                              // the bed rect, a little inset - the farm's ploughed-bed rule
                new Vector2(rc[0] + 0.14f, rc[1] + 0.14f), new Vector2(rc[2] - 0.14f, rc[1] + 0.14f),
                new Vector2(rc[2] - 0.14f, rc[3] - 0.14f), new Vector2(rc[0] + 0.14f, rc[3] - 0.14f),
            };
            int rows = 0;
            if (bare)
            {
                var rb = new Mb(1.3f, false);                              // the farm's ploughed bed: long straight rows on the slope
                // One ridge for every 0.72 across the inset width, at least one. A 3.0-wide plot
                // insets to 2.72, giving 3 ridges at 1/6, 1/2 and 5/6 of the way.
                int rowsK = Mathf.Max(1, Mathf.FloorToInt(Vector2.Distance(pe[0], pe[1]) / 0.72f));
                for (int k = 0; k < rowsK; k++)
                {
                    float a = (k + 0.5f) / rowsK;
                    Ridge(rb, groundY, Vector2.Lerp(pe[0], pe[1], a), Vector2.Lerp(pe[3], pe[2], a), 0.5f, 0.16f);
                }
                rb.Make(bed.transform, "ploughed rows", CropMat("ridges"));
            }
            else
            {
                int spots;
                // Seeded from the plot and crop, so rebuilding the same crop lays out the same
                // rows.
                rows = CropRows(bed.transform, pe, crop, groundY, new System.Random(700 + i * 31 + crop * 7), out spots, null);
            }
            _gardenFieldGo[i] = bed;
            _gardenShownCrop[i] = crop;
            _gardenShownBare[i] = bare;
            // Only the first 12 bed builds are logged, counted across all plots.
            if (_fortNotes++ < 12)
            {
                Logger.LogInfo("CalvoTix: the Fort garden, " + Plots[i].name + (bare ? " - dug and empty." : " - " + Lines[crop].name.ToLower() + " (" + rows + " plants)."));
            }
        }

        /// <summary>The Fort yard's walls rebuilt: the listed scenery pieces hidden, copies of wall 36 and post 16 set along the yard's measured lines, and the town's tent copied in beside them.</summary>
        private void FortWalls(Transform scen)
        {
            if (_gardenFrame == null || _gardenFarm.terr == null)
            {
                return;
            }
            // Exact scenery names. If any piece is missing the yard is left as the game has it.
            Transform wall36 = scen.Find("ita garden wall (36)");
            Transform postO = scen.Find("ita garden wall post (16)");
            Transform postM = scen.Find("ita garden wall post (15)");
            if (wall36 == null || postO == null || postM == null || wall36.GetComponent<MeshFilter>() == null || postO.GetComponent<MeshFilter>() == null)
            {
                Logger.LogWarning("CalvoTix: the Fort's yard walls were not found as measured (wall 36, posts 15 and 16) - the yard is left as the game has it.");
                return;
            }
            Terrain terr = _gardenFarm.terr;
            Transform gf = _gardenFrame;
            Func<float, float, Vector3> WP = (u, v) => gf.TransformPoint(new Vector3(u, 0f, v));
            // The scenery's pieces named in FortWallsOut are hidden; the triangles cut out of
            // merged meshes are kept so the next rebuild can drop them first.
            var hiddenRoots = new List<Transform>();
            foreach (string outName in FortWallsOut)
            {
                Transform piece = scen.Find(outName);
                if (piece != null) hiddenRoots.Add(piece);
            }
            // Last rebuild's cut meshes are destroyed and the list emptied before HideScenery
            // fills it again, so repeated rebuilds do not pile them up.
            foreach (Mesh m in _fortCutMeshes)
            {
                if (m != null) Destroy(m);
            }
            _fortCutMeshes.Clear();
            int holes = HideScenery(scen, hiddenRoots, _fortCutMeshes, new string[0]);
            // The old corner post (15) marks where the back gate opens along the wall.
            Vector3 oldCornerW = postM.position;
            Vector3 cornerL = gf.InverseTransformPoint(oldCornerW);
            int posts = 0, k2 = 0;
            foreach (float[] col in new float[][]
            {
                new float[]{6f,0f}, new float[]{GardenU1,0f}, new float[]{GardenU1,6.425f}, new float[]{GardenU1,GardenV1},
                new float[]{6f,GardenV1}, new float[]{GatePostU,GardenV1}})
                if (CopyPost(postO, scen, WP(col[0], col[1]), "Sailwind Farming garden post " + (k2++), terr) != null) posts++;
            var runs = new Vector3[][]
            {
                new Vector3[]{WP(0f,0f), WP(6f,0f)}, new Vector3[]{WP(6f,0f), WP(GardenU1,0f)},
                new Vector3[]{WP(GardenU1,0f), WP(GardenU1,6.425f)}, new Vector3[]{WP(GardenU1,6.425f), WP(GardenU1,GardenV1)},
                new Vector3[]{WP(GardenU1,GardenV1), WP(6f,GardenV1)},
                new Vector3[]{WP(6f,GardenV1), WP(cornerL.x, GardenV1)},
                new Vector3[]{WP(GatePostU,GardenV1), WP(-5.77f,GardenV1)},
            };
            int k1 = 0;
            foreach (Vector3[] run in runs)
                if (CopyWall(wall36, scen, run[0], run[1], "Sailwind Farming garden wall " + (k1++), terr) != null) posts++;
            string tentNote = "no tent (the town's 'market stall medi 3 (11)' was not found)";
            try                                            // THE TENT: the town's market stall copied out of the scenery, turned to face the yard,
            {                                              // scaled by GardenTentScale and set at GardenTentAt, its mesh centre as high above the ground as the original's
                Transform tent = scen.Find("market stall medi 3 (11)");
                if (tent != null && tent.GetComponent<MeshFilter>() != null && tent.GetComponent<MeshFilter>().sharedMesh != null)
                {
                    Bounds tb = tent.GetComponent<MeshFilter>().sharedMesh.bounds;
                    // The stall's facing is taken as its local +x, flattened. It is turned about
                    // up only, to match the garden frame's forward.
                    var tentFwd = tent.rotation * Vector3.right; tentFwd.y = 0f;
                    var yardInto = gf.TransformDirection(Vector3.forward); yardInto.y = 0f;
                    float turnDeg = Vector3.SignedAngle(tentFwd.normalized, yardInto.normalized, Vector3.up);
                    var tg = UnityEngine.Object.Instantiate(tent.gameObject, scen);  // the clone's transform values are the original's
                    tg.name = "Sailwind Farming garden tent";
                    tg.transform.rotation = Quaternion.AngleAxis(turnDeg, Vector3.up) * tent.rotation;
                    tg.transform.localScale = tent.localScale * GardenTentScale;
                    // How far the original's mesh centre stands above its ground. It is scaled
                    // with the copy, so a smaller tent stands proportionally lower.
                    Vector3 baseW = tent.TransformPoint(tb.center); float baseUp = baseW.y - GroundAt(terr, baseW);
                    Vector3 standW = WP(GardenTentAt[0], GardenTentAt[1]);
                    standW.y = GroundAt(terr, standW) + baseUp * GardenTentScale;
                    // Done after the new rotation and scale, so the mesh centre is found where it
                    // now is before the whole clone is shifted.
                    tg.transform.position += standW - tg.transform.TransformPoint(tb.center); // mesh centre in place over the ground
                    // The clone carries the original's enabled flags. Every renderer and collider,
                    // inactive children included, is forced on.
                    foreach (var re in tg.GetComponentsInChildren<Renderer>(true)) re.enabled = true;
                    foreach (var co in tg.GetComponentsInChildren<Collider>(true)) co.enabled = true;
                    // A failure here leaves the outlines but keeps the tent.
                    try { StripCopiedOutlines(tg); } catch (Exception) { }
                    tg.SetActive(true);
                    tentNote = "the town's tent copied into the yard's south-east corner at " + Mathf.RoundToInt(GardenTentScale * 100) + "%";
                }
            }
            catch (Exception e) { tentNote = "the tent could not be copied - " + e.Message; }
            Logger.LogInfo("CalvoTix: " + tentNote + ".");
            Logger.LogInfo("CalvoTix: the Fort's yard opened east - " + hiddenRoots.Count + " of the game's wall pieces taken out (" + holes
                + " triangle(s) cut from the scenery's merged meshes), " + posts + " copies of its walls and posts put up; "
                + "the back gate opens between the new post and the old corner post (15) at " + cornerL.x.ToString("F2") + " along the wall.");
        }
    }
}
