/*
 * Builds the upper floor of Gold Rock City as children of f and returns a text summary of what was
 * made. For each window from GrcWindows it places a window root on the wall and works out how far
 * each shutter can swing, given the neighbouring windows, the balcony door and the wall's ends. It
 * then builds the shutters first, so their array can be handed to the two casements, and adds a
 * casing band and a sill. After the windows come the patio rail, the garden beds and signs, the
 * tools, the stepping stones, the shade frame and cloth, and a table holding the garden book. The
 * method writes the fields _grcGarden, _grcSigns, _grcTable and _grcCanvas, and keeps _bookAt as
 * it found it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin
    {
        // The upstairs of Gold Rock City: the windows (casements, casing, sills and shutters), the patio's rail, the shade
        // cloth on its beam and edge poles, and the roof garden (beds, signs, tools, stepping stones and the table with its book).
        private string GrcTop(Transform f, SaveableObject so)
        {
            Shader sh = _farmSh;
            // The layer given to every shutter and casement leaf made below.
            int layer = WorldButtonLayer();
            // Each texture lookup falls back to the shared farm timber when FeyWood returns null.
            Material wood = FeyWood("oak_beam.jpg") ?? _farmTimber; Material trim = FeyWood("fir_trim.jpg") ?? _farmTimber;
            Material glassMat = Glass(sh);
            // These counters only feed the summary text returned at the end.
            int done = 0, shuttered = 0, tight = 0;
            // Every window's sill goes into this one builder, and it becomes a single mesh after
            // the loop.
            Mb sills = new Mb(3.6f, 0.9f, false);
            List<GrcWin> wins = GrcWindows();

            // Each window is wrapped in its own try, so a failure logs a warning and skips only
            // that window; done counts the windows that finished.
            foreach (GrcWin win in wins)
            {
                try
                {
                    Transform wt = new GameObject("window " + win.key).transform;
                    wt.SetParent(f, false);
                    // The root sits at the hole's centre on the wall face, so all the window parts
                    // can be built around a local x of 0.
                    wt.localPosition = GP(win.hole.c, 0f, win.face);
                    // Windows with sgn >= 0 face the other way, so their root turns 180 degrees
                    // about y.
                    wt.localRotation = win.sgn < 0f ? Quaternion.identity : Quaternion.Euler(0, 180, 0);
                    // This is a local copy of the hole centred at 0. Its outline ring is mirrored
                    // for turned windows so that it still lines up with the game's opening once
                    // the root is rotated.
                    GrcHole hole = new GrcHole { c = 0f, hw = win.hole.hw, y0 = win.hole.y0, y1 = win.hole.y1, arch = win.hole.arch, ring = win.sgn < 0f ? win.hole.ring : GrcMirror(win.hole.ring) };
                    // how far each shutter may swing open: a full fold back (170 degrees) where there is room beside the window,
                    // square to the wall (95 degrees) where a neighbouring window, the balcony door or the wall's end is too close
                    float reach = win.hole.hw + 0.09f;
                    // swing[0] is the wall's -u side and swing[1] its +u side. reach is one leaf's
                    // width, the same hw + 0.09 margin passed to GrcShutters below.
                    float[] swing = new float[2];
                    for (int side = 0; side < 2; side++)
                    {
                        float dir = side == 0 ? -1f : 1f;
                        // hingeAt is where this side's shutter hinge stands along the wall.
                        float hingeAt = win.hole.c + dir * reach;
                        float room = float.MaxValue;
                        // For each other window on this wall and side, room is the gap from this
                        // hinge to that window's near hinge, minus this leaf's reach. For example,
                        // c = 0 and hw = 0.5 give hingeAt 0.59. A window at c = 2 with hw = 0.4
                        // has its hinge at 1.51, so room = 0.92 - 0.59 = 0.33 < 0.59, and the leaf
                        // opens square.
                        foreach (GrcWin other in wins)
                            if (!ReferenceEquals(other, win) && other.wall == win.wall && (other.hole.c - win.hole.c) * dir > 0f)
                                room = Mathf.Min(room, Mathf.Abs(other.hole.c - dir * (other.hole.hw + 0.09f) - hingeAt) - reach);
                        if (win.wall == 1)
                        {
                            // Only wall 1 has the balcony door. Its gap is measured the same way,
                            // but without subtracting reach.
                            GrcHole door = GrcBalconyDoorHole();
                            if ((door.c - win.hole.c) * dir > 0f)
                                room = Mathf.Min(room, Mathf.Abs(door.c - dir * (door.hw + 0.09f) - hingeAt));
                        }
                        // Wall 2 runs from u 3.85 to 8.18, and the other walls run between LuU0
                        // and LuU1. A 3 cm clearance is kept from the end.
                        float wallEnd = win.wall == 2 ? (dir > 0f ? 8.18f : 3.85f) : (dir > 0f ? LuU1 : LuU0);
                        room = Mathf.Min(room, Mathf.Abs(wallEnd - hingeAt) - 0.03f);
                        // The wall end always lowers room below float.MaxValue, so every side is
                        // decided here; each 95-degree leaf adds one to tight.
                        swing[side] = room >= reach ? 170f : 95f;
                        if (room < reach) tight++;
                    }
                    // For a turned root, the wall's -u side becomes the window's local right, so
                    // the two swings trade places.
                    float openLeft = win.sgn < 0f ? swing[0] : swing[1];
                    float openRight = win.sgn < 0f ? swing[1] : swing[0];
                    AkShutter[] shutters = GrcShutters(wt, hole, 0.09f, 0.046f, wood, layer, openLeft, openRight);
                    // GrcShutters returns null unless both leaves were made, so shuttered counts
                    // complete pairs.
                    if (shutters != null) shuttered++;
                    // The shutter array, possibly null, and a save key unique to this window go to
                    // the casements.
                    GrcCasement(wt, hole, win.depth, wood, glassMat, shutters, layer, "SailwindFarming.GrcWindow." + win.key);
                    // the casement trim round the outside of the frame, on the wall face
                    Mb cas = new Mb(3.6f, 0.9f, false);
                    // The casing follows the hole's own outline, starting 4 mm above the hole's
                    // bottom.
                    GrcBand(cas, GrcPath(hole, win.hole.y0 + 0.004f), 0.01f, 0.065f, 0.002f, 0.022f, Vector3.zero, Vector3.right, Vector3.up, Vector3.forward);
                    AkMake(wt, "window casing", cas, wood, false);
                    // the sill under the window
                    Vector3 bl = f.InverseTransformPoint(wt.TransformPoint(V(-win.hole.hw - 0.085f, win.hole.y0 - 0.04f, -0.12f)));
                    Vector3 br = f.InverseTransformPoint(wt.TransformPoint(V(win.hole.hw + 0.085f, win.hole.y0 + 0.004f, 0.07f)));
                    sills.Timber(bl, br);
                    done++;
                }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: a Gold Rock City window - " + e.Message + "\n" + e.StackTrace); }
            }
            // This runs once after the loop, whether or not any window succeeded.
            sills.Make(f, "window sills", wood);

            // the patio's railing: uprights, a top rail and a middle rail along both lines
            Mb rail = new Mb(3.6f, 0.9f, false);
            // The rail is built along two lines, one at v 2.96 and one at MidIn0.
            foreach (float v in new float[] { 2.96f, MidIn0 })
            {
                // There are five 7 cm square uprights spaced evenly from u -3.32 to 0.96, in steps
                // of 1.07, standing from 6.28 to 6.8.
                for (int k = 0; k <= 4; k++) { float u = Mathf.Lerp(-3.32f, 0.96f, k / 4f); rail.Plank(GP(u - 0.035f, 6.28f, v - 0.035f), GP(u + 0.035f, 6.8f, v + 0.035f), 3.6f, 0.05f, 0.915f, 0.99f); }   // the uprights
                rail.Plank(GP(-3.36f, 6.8f, v - 0.04f), GP(1f, 6.86f, v + 0.04f), 3.6f, 0.05f, 0.915f, 0.99f);                                                                                        // the top rail
                // This is the middle rail, 6 cm tall, halfway between the deck and the top rail.
                rail.Plank(GP(-3.32f, 6.54f, v - 0.025f), GP(0.96f, 6.6f, v + 0.025f), 3.6f, 0.05f, 0.915f, 0.99f);
                // One box collider per line covers the whole rail's length and height.
                BoxCol(f, "patio rail", GP(-3.36f, 6.3f, v + 0.05f), GP(1f, 6.86f, v - 0.05f));
            }
            rail.Make(f, "patio rail", trim);

            // the garden: beds of earth in plank edging, a sign for each plot, the tools, the stepping stones, the shade
            // cloth over it all and the table with the garden's book
            Transform gardenT = new GameObject("roof garden").transform; gardenT.SetParent(f, false); _grcGarden = gardenT; _grcShownCrop = null;
            // These defaults describe the failure, so the summary still says what went wrong if
            // the matching try below throws.
            int beds = 0, bedSigns = 0, lots = 0; string toolsWhere = "no tools (failed)";
            {
                Mb soil = new Mb(1.3f, false), frame = new Mb(1.6f, false);
                // Each plot index gets two beds, one for each value of holder. GrcBedRect returns
                // them as {uA, vA, uB, vB}.
                for (int i = 0; i < GrcBedU.Length; i++)
                    foreach (bool holder in new[] { false, true })
                    {
                        try { float[] r = GrcBedRect(i, holder);
                              float uA = r[0], vA = r[1], uB = r[2], vB = r[3];
                              // The earth is a single upward face at GrcSoil height that fills the
                              // bed's rectangle.
                              soil.Face(V(uA, GrcSoil, vA), V(uA, GrcSoil, vB), V(uB, GrcSoil, vB), V(uB, GrcSoil, vA), Vector3.up, Vector3.right, Vector3.forward);
                              // There are four 5 cm edging boards from the deck up to GrcEdgeTop.
                              // The two boards along v run 5 cm past each end so that they close
                              // the corners.
                              frame.Box(V(uA - 0.05f, GrcDeck, vA - 0.05f), V(uB + 0.05f, GrcEdgeTop, vA));
                              frame.Box(V(uA - 0.05f, GrcDeck, vB), V(uB + 0.05f, GrcEdgeTop, vB + 0.05f));
                              frame.Box(V(uA - 0.05f, GrcDeck, vA), V(uA, GrcEdgeTop, vB));
                              frame.Box(V(uB, GrcDeck, vA), V(uB + 0.05f, GrcEdgeTop, vB));
                              // One collider covers the bed together with its edging.
                              BoxCol(gardenT, "garden bed", V(uA - 0.05f, GrcDeck, vA - 0.05f), V(uB + 0.05f, GrcEdgeTop, vB + 0.05f));
                              beds++;
                        } catch (Exception e) { Logger.LogWarning("Sailwind Farming: a Gold Rock City garden bed - " + e.Message); }
                    }
                soil.Make(gardenT, "garden bed earth", CropMat("ridges"));
                frame.Make(gardenT, "garden bed edging", _farmTimber);
                // Signs are made only for indices present in both GrcBedU and _grcSigns. Each sign
                // stands 0.87 m along its bed, and the transform two levels above the sign has its
                // rotation reset. A failure leaves that slot null, so bedSigns counts only the
                // signs that were actually made.
                for (int i = 0; i < GrcBedU.Length && i < _grcSigns.Length; i++) try { _grcSigns[i] = PlotSign(gardenT, GP(GrcBedU[i] + 0.87f, 5.95f, -1.73f), Cap(GrcPlots[i].name), _farmTimber, _farmBoards); if (_grcSigns[i] != null) { _grcSigns[i].transform.parent.parent.localRotation = Quaternion.identity; bedSigns++; } } catch (Exception) { _grcSigns[i] = null; }
                // the garden tools, against the right-hand building's wall
                try { Transform tools = new GameObject("garden tools").transform; tools.SetParent(f, false); tools.localPosition = GP(GrcToolsU, GrcDeck, GrcToolsN); tools.localRotation = Quaternion.Euler(0, 90, 0); GardenTools(tools, (x, z) => 0f, sh); toolsWhere = "the tools against the right building's wall"; } catch (Exception e) { Logger.LogWarning("Sailwind Farming: the Gold Rock City garden tools - " + e.Message); }
                // stepping stones in the gaps between the beds: 7-sided irregular stones, each with its own wobbling radius
                try { Mb fs = new Mb(0.6f, false); System.Random rg = new System.Random(4421);
                    // um is the middle of the gap between the end of bed i (its start plus
                    // GrcBedW) and the start of bed i + 1. For example, beds at 0 and 1.5 with
                    // width 1.2 give (0 + 1.2 + 1.5) / 2 = 1.35.
                    for (int i = 0; i + 1 < GrcBedU.Length; i++) { float um = (GrcBedU[i] + GrcBedW + GrcBedU[i + 1]) * 0.5f;
                        // There is one v range on each side, and stones are placed every 0.4 m.
                        // The 0.01 tolerance absorbs float drift: -2.55, -2.15 and -1.75 fit the
                        // first range, and 1.7, 2.1 and 2.5 fit the second, giving six stones per
                        // gap.
                        foreach (float[] vs in new[] { new float[] { -2.5500002f, -1.6999999f }, new float[] { 1.6999999f, 2.5f } })
                            for (float vv = vs[0]; vv <= vs[1] + 0.01f; vv += 0.4f) { float uu = um + ((float) rg.NextDouble() - 0.5f) * 0.04f; float vz = vv + ((float) rg.NextDouble() - 0.5f) * 0.08f; float rr = 0.15f + 0.03f * (float) rg.NextDouble(); float phase = (float) rg.NextDouble() * 6.28f;
                                // Each corner's radius is scaled by 0.8 to 1.15, and odd corners
                                // are pulled in to 92 percent. The shape is squashed to 95 percent
                                // in u and 85 percent in v. The tops sit at 5.72 to 5.728 and the
                                // bottoms at 5.693.
                                Vector3[] top = new Vector3[7], bot = new Vector3[7]; for (int k = 0; k < 7; k++) { float a = phase + k * 6.2832f / 7f; float w = rr * (0.8f + 0.35f * (float) rg.NextDouble()) * (k % 2 == 0 ? 1f : 0.92f); Vector3 q = GP(uu + Mathf.Cos(a) * w * 0.95f, 0f, vz + Mathf.Sin(a) * w * 0.85f); top[k] = V(q.x, 5.7200003f + 0.008f * (float) rg.NextDouble(), q.z); bot[k] = V(q.x, 5.693f, q.z); }
                                fs.Poly(top, Vector3.up, Vector3.right, Vector3.forward);
                                // Each side face's outward normal points from the stone's centre
                                // to the middle of that edge.
                                for (int k = 0; k < 7; k++) { int kn = (k + 1) % 7; Vector3 ctr = GP(uu, top[k].y, vz); Vector3 outN = ((top[k] + top[kn]) * 0.5f - ctr).normalized; fs.Face(bot[k], top[k], top[kn], bot[kn], outN, (top[kn] - top[k]).normalized, Vector3.up); }
                                lots++; } }
                    fs.Make(gardenT, "stepping stones", Mat(sh, Mottled(64, new Color32((byte) 150, (byte) 144, (byte) 132, 255), 9f, 5, 4453, 0.03f))); }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: the Gold Rock City garden's stepping stones - " + e.Message); }
                // the shade cloth's frame: one beam over the cloth's middle and the two edge poles
                Mb fme = new Mb(3.6f, 0.9f, false);
                // The beam runs from u -3.74 to 3.61, is 14 cm wide across the centre line, and
                // reaches up to just under ShadeY.
                fme.Timber(GP(-3.74f, 7.62f, -0.07f), GP(3.61f, ShadeY - 0.01f, 0.07f));
                foreach (float z in new float[] { -ShadeHalf, ShadeHalf })
                    fme.Log(GP(-3.74f, 7.808f, z), GP(3.61f, 7.808f, z), 0.03f, 8);
                fme.Make(f, "shade beam and edge poles", wood);

                // the shade cloth over the beam, with its two hanging edges
                if (_grcCanvas == null) _grcCanvas = Mat(sh, GrcShadeTex());
                Mb shade = new Mb(2.4f, false);
                // The top sheet spans v ±2.035 at height 7.842.
                shade.Sheet(GP(-3.73f, 7.842f, -2.035f), GP(-3.73f, 7.842f, 2.035f), GP(3.60f, 7.842f, 2.035f), GP(3.60f, 7.842f, -2.035f), 0.01f);
                // Each side gets a hanging strip that drops from 7.832 to 7.785 along the cloth's
                // edge.
                foreach (float z in new float[] { -1f, 1f })
                    shade.Sheet(GP(-3.73f, 7.832f, z * 2.035f), GP(-3.73f, 7.785f, z * 2.035f), GP(3.60f, 7.785f, z * 2.035f), GP(3.60f, 7.832f, z * 2.035f), 0.006f);
                shade.Make(f, "shade cloth", _grcCanvas);

                // the garden's table with its book
                string tableWhere = "no book (its table failed)";
                try
                {
                    Transform tableT = new GameObject("garden table").transform; tableT.SetParent(f, false);
                    tableT.localPosition = GP(GrcTableU, GrcDeck, GrcTableN); tableT.localRotation = Quaternion.identity;
                    Mb tableParts = new Mb(1.6f, false), tableTop = new Mb(1.6f, true);
                    // The top is 0.56 by 0.86 m and sits from 0.82 to 0.87 m high. The collider
                    // below is the full table, from the floor to the top's surface.
                    tableTop.Box(V(-0.28f, 0.82f, -0.43f), V(0.28f, 0.87f, 0.43f));
                    BoxCol(tableT, "garden table", V(-0.28f, 0f, -0.43f), V(0.28f, 0.87f, 0.43f));
                    // The four 7 cm legs stand at x ±0.22 and z ±0.36, just inside the top's
                    // edges.
                    foreach (float x in new[] { -0.22f, 0.22f })
                        foreach (float z in new[] { -0.36f, 0.36f })
                            tableParts.Box(V(x - 0.035f, 0f, z - 0.035f), V(x + 0.035f, 0.82f, z + 0.035f));
                    tableParts.Make(tableT, "garden table legs", _farmTimber);
                    tableTop.Make(tableT, "garden table top", _farmBoards);
                    // the book goes on this table without taking over the outpost's own book spot
                    Transform keptBookAt = _bookAt;
                    ClosedBook(_grcFarm, tableT, V(-0.02f, 0.87f, 0f), sh, _farmTimber);
                    _bookAt = keptBookAt;
                    // The button is looked up by its path under the table. If it is not found, its
                    // description simply stays as it was.
                    Transform hand = tableT.Find("farm book/open");
                    OutpostButton button = hand != null ? hand.GetComponent<OutpostButton>() : null;
                    if (button != null) button.description = "Open the Gold Rock City garden book";
                    _grcTable = tableT;
                    // The farm's handIn is pointed at this table only when a farm exists.
                    if (_grcFarm != null) _grcFarm.handIn = tableT;
                    tableWhere = "the garden book on a table on the patio";
                }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: the Gold Rock City garden book - " + e.Message); }
                // The plots get their own try, so a failure here is logged apart from the table
                // and book.
                try
                {
                    OnSite(_grcFarm, GrcFields);
                }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: the Gold Rock City garden plots - " + e.Message); }
                // The counts in the summary come from the counters above. The cloth's name is
                // taken from _grcShade in lower case when _grcShade is set, and otherwise the text
                // says "canvas".
                return "upstairs: " + done + " of the 12 windows made to work, each cut to the game's own outline (two glazed leaves each opening inward together, a fitted casing round each, " + shuttered + " with shutters shaped to their heads, " + tight + " shutter leaves opening square to the wall where the windows stand too close to fold both), the patio's rail, the shade cloth (" + (_grcShade != null ? _grcShade.Value.ToLower() : "canvas") + ", " + (2 * ShadeHalf).ToString("F1") + " m wide over the walk and the beds' inner parts) on its middle beam and two edge poles at " + ShadeY.ToString("F2") + " m; the roof garden as Marlow's: " + beds + " beds of earth in plank edging (two to a plot: sweet potatoes, saffron, brown tobacco to start), each " + GrcBedW.ToString("F2") + " m long, the back ones " + 1.02f.ToString("F2") + " and the front " + 0.97f.ToString("F2") + " m deep, " + bedSigns + " plot signs in a line, " + tableWhere + ", " + toolsWhere + ", " + lots + " stepping stones in the gaps; no gates (the patio has no openings but its two doors).";
            }
        }

        // Two board shutters hinged either side of the hole, their tops following the hole's head with a 4 cm clearance.
        // Returns the pair, or null when not both were made.
        private AkShutter[] GrcShutters(Transform wt, GrcHole hole, float margin, float hingeZ, Material wood, int layer, float openLeft = 170f, float openRight = 170f)
        {
            float hw = hole.hw;
            float span = hw + margin;
            // The shutter boards start 8 mm above the hole's bottom.
            float sill = hole.y0 + 0.008f;
            // headTop(s) gives the shutter's top edge at wall position s. It starts 4 cm above
            // hole.y1, then checks 41 points across the head. For each point within 4 cm of s, it
            // raises the top to the head height plus sqrt(0.0016 - d²), keeping a 4 cm round
            // clearance. For example, d = 0 adds 0.04 and d = 0.03 adds about 0.026.
            Func<float, float> headTop = s =>
            {
                float y = hole.y1 + 0.04f;
                for (int k = 0; k <= 40; k++)
                {
                    float at = Mathf.Lerp(-hw, hw, k / 40f);
                    float d = s - at;
                    if (d > -0.04f && d < 0.04f) y = Mathf.Max(y, GrcHeadAt(hole, at) + Mathf.Sqrt(0.0016f - d * d));
                }
                return y;
            };
            List<AkShutter> made = new List<AkShutter>();
            foreach (float side in new float[] { -1f, 1f })
            {
                Transform hinge = new GameObject(side < 0f ? "shutter hinge (left)" : "shutter hinge (right)").transform;
                hinge.SetParent(wt, false);
                // The hinges stand at ±span, just past the hole's edges, and hingeZ in front of
                // the wall.
                hinge.localPosition = new Vector3(side * span, 0f, hingeZ);
                Transform leaf = new GameObject("shutter").transform;
                leaf.SetParent(hinge, false);
                Mb boards = new Mb(3.6f, 0.9f, false);
                // The board count is the span divided by 11 cm, rounded, with at least 2. For
                // example, a span of 0.59 gives 5 boards of about 0.118 m each.
                int count = Mathf.Max(2, Mathf.RoundToInt(span / 0.11f));
                float hingeS = side * span;
                // This adds the hinge position to the leaf's local x, giving the wall position
                // that headTop expects.
                Func<float, float> top = x => headTop(hingeS + x);
                for (int p = 0; p < count; p++)
                {
                    // The boards run from the hinge at x = 0 toward the window's centre, along
                    // -side, with a 2 mm gap at each board edge.
                    float x0 = -side * (p * span / count + 0.002f);
                    float x1 = -side * ((p + 1) * span / count - 0.002f);
                    AkShapedBoard(boards, Mathf.Min(x0, x1), Mathf.Max(x0, x1), sill, top, 0f, 0.028f, 8);
                }
                // the two battens across the boards
                foreach (float u in new float[] { sill + 0.16f, hole.y1 - 0.16f })
                {
                    float x0 = -side * 0.02f;
                    float x1 = -side * (span - 0.02f);
                    boards.Timber(V(Mathf.Min(x0, x1), u - 0.035f, 0.028f), V(Mathf.Max(x0, x1), u + 0.035f, 0.043f));
                }
                // A leaf with no geometry is skipped, but its hinge and leaf objects stay in the
                // scene. That leaves fewer than two shutters, so the method returns null.
                if (boards.Count == 0) continue;
                leaf.gameObject.AddComponent<MeshFilter>().sharedMesh = boards.Mesh("shutter boards");
                leaf.gameObject.layer = layer;
                Mb click = new Mb(1f, false);
                // The click collider is one convex slab covering the whole leaf, including the
                // battens' depth, and its top follows the same shaped edge.
                AkShapedBoard(click, Mathf.Min(0f, -side * span), Mathf.Max(0f, -side * span), sill, top, 0f, 0.043f, 16);
                MeshCollider col = leaf.gameObject.AddComponent<MeshCollider>();
                col.sharedMesh = click.Mesh("shutter click part");
                col.convex = true;
                leaf.gameObject.AddComponent<MeshRenderer>().sharedMaterial = wood;
                AkShutter shutter = leaf.gameObject.AddComponent<AkShutter>();
                shutter.hinge = hinge;
                shutter.shut = Quaternion.identity;
                // The left leaf opens toward negative y angles and the right toward positive ones.
                // The hinge is set open straight away, so shutters start folded back.
                shutter.open = Quaternion.Euler(0f, side < 0f ? -openLeft : openRight, 0f);
                shutter.description = "shutters";
                hinge.localRotation = shutter.open;
                made.Add(shutter);
            }
            // The mates array is filled even when only one leaf was made.
            foreach (AkShutter shutter in made)
                shutter.mates = made.ToArray();
            if (made.Count != 2) return null;
            return made.ToArray();
        }

        private void GrcCasement(Transform wt, GrcHole hole, float depth, Material wood, Material glass, AkShutter[] shutters, int layer, string saveKey)
        {
            GrcButterfly(wt, hole, wood, glass, shutters, layer, saveKey);
        }

        // Two glazed leaves filling the hole, each hinged at its own jamb and opening inward.
        private void GrcButterfly(Transform wt, GrcHole hole, Material wood, Material glass, AkShutter[] shutters, int layer, string saveKey)
        {
            float hw = hole.hw;
            float sill = hole.y0 + 0.008f;
            // steps holds the x positions where the head is sampled when there is no ring. It
            // starts 2 mm from the centre, adds the arch points between 7 mm and hw - 9 mm (read
            // from the last to the first), and ends 4 mm inside the jamb.
            List<float> steps = new List<float> { 0.002f };
            if (hole.arch != null)
            {
                for (int e = hole.arch.Length - 1; e >= 0; e--)
                    if (hole.arch[e].x > 0.007f && hole.arch[e].x < hw - 0.004f - 0.005f)
                        steps.Add(hole.arch[e].x);
            }
            steps.Add(hw - 0.004f);
            List<GrcPane> panes = new List<GrcPane>();
            foreach (float side in new float[] { -1f, 1f })
            {
                List<Vector2> outline = new List<Vector2>();
                float hingeX = side * hw;
                // With a ring, the left leaf hinges at the ring's last point and the right leaf at
                // its first. Each outline runs from the jamb along the sill to 2 mm from the
                // centre, then up to the head. It follows only the ring points on its own side,
                // more than 7 mm from the centre, each inset by 4 mm.
                if (hole.ring != null)
                {
                    Vector2[] ring = hole.ring;
                    int last = ring.Length - 1;
                    if (side < 0f)
                    {
                        hingeX = ring[last].x;
                        outline.Add(new Vector2(ring[last].x + 0.004f, sill));
                        outline.Add(new Vector2(-0.002f, sill));
                        outline.Add(new Vector2(-0.002f, GrcHeadAt(hole, -0.002f) - 0.004f));
                        for (int k = 0; k < last; k++)
                            if (ring[k].x < -0.007f)
                                outline.Add(new Vector2(ring[k].x + 0.004f, ring[k].y - 0.004f));
                    }
                    else
                    {
                        hingeX = ring[0].x;
                        outline.Add(new Vector2(0.002f, sill));
                        outline.Add(new Vector2(ring[0].x - 0.004f, sill));
                        for (int k = 1; k <= last; k++)
                            if (ring[k].x > 0.007f)
                                outline.Add(new Vector2(ring[k].x - 0.004f, ring[k].y - 0.004f));
                        outline.Add(new Vector2(0.002f, GrcHeadAt(hole, 0.002f) - 0.004f));
                    }
                }
                else if (side < 0f)
                {
                    // Without a ring, the left leaf reuses the head height found at +s for the
                    // point -s, so it mirrors the right leaf's head.
                    outline.Add(new Vector2(-(hw - 0.004f), sill));
                    outline.Add(new Vector2(-0.002f, sill));
                    foreach (float s in steps)
                        outline.Add(new Vector2(-s, GrcHeadAt(hole, s) - 0.004f));
                }
                else
                {
                    outline.Add(new Vector2(0.002f, sill));
                    outline.Add(new Vector2(hw - 0.004f, sill));
                    for (int k = steps.Count - 1; k >= 0; k--)
                        outline.Add(new Vector2(steps[k], GrcHeadAt(hole, steps[k]) - 0.004f));
                }
                // The outline is moved so that the hinge is at x = 0, which makes turning the
                // hinge swing the leaf about its jamb.
                for (int k = 0; k < outline.Count; k++)
                    outline[k] = new Vector2(outline[k].x - hingeX, outline[k].y);

                Transform hinge = new GameObject(side < 0f ? "casement hinge (left)" : "casement hinge (right)").transform;
                hinge.SetParent(wt, false);
                hinge.localPosition = new Vector3(hingeX, 0f, 0f);
                GameObject leaf = new GameObject("casement");
                leaf.transform.SetParent(hinge, false);
                leaf.layer = layer;
                Mb frame = new Mb(3.6f, 0.9f, false);
                Mb click = new Mb(1f, false);
                Mb pane = new Mb(1f, false);
                // The average of the outline points is used only to tell which side of each edge
                // faces inward.
                Vector2 centre = Vector2.zero;
                foreach (Vector2 pt in outline) centre += pt;
                centre /= outline.Count;
                // the frame: a 3.5 cm band inside the outline, front, back and both edges
                for (int k = 0; k < outline.Count; k++)
                {
                    Vector2 a = outline[k];
                    Vector2 b = outline[(k + 1) % outline.Count];
                    // Edges shorter than 0.1 mm are skipped, so a repeated point never yields a
                    // zero-length direction.
                    if ((b - a).sqrMagnitude < 1e-8f) continue;
                    Vector2 dir = (b - a).normalized;
                    Vector2 inward = new Vector2(-dir.y, dir.x);
                    // The edge's perpendicular is flipped whenever it points away from the
                    // outline's average point.
                    if (Vector2.Dot(inward, centre - (a + b) * 0.5f) < 0f) inward = -inward;
                    Vector2 aIn = a + inward * 0.035f;
                    Vector2 bIn = b + inward * 0.035f;
                    Vector3 outN = new Vector3(-inward.x, -inward.y, 0f);
                    Vector3 along = new Vector3(dir.x, dir.y, 0f);
                    // The leaf's front is at z = 0 and its back at z = -0.035, making the frame
                    // 3.5 cm thick.
                    foreach (float z in new float[] { -0.035f, 0f })
                    {
                        Vector3 faceN = z < 0f ? Vector3.back : Vector3.forward;
                        frame.Poly(new[] { V(a.x, a.y, z), V(b.x, b.y, z), V(bIn.x, bIn.y, z), V(aIn.x, aIn.y, z) }, faceN, along, Vector3.Cross(faceN, along));
                    }
                    // These two faces close the band's outer edge and its inner edge between the
                    // front and the back.
                    frame.Face(V(a.x, a.y, -0.035f), V(b.x, b.y, -0.035f), V(b.x, b.y, 0f), V(a.x, a.y, 0f), outN, along, Vector3.forward);
                    frame.Face(V(aIn.x, aIn.y, -0.035f), V(bIn.x, bIn.y, -0.035f), V(bIn.x, bIn.y, 0f), V(aIn.x, aIn.y, 0f), -outN, along, Vector3.forward);
                }
                Vector3[] glassFront = new Vector3[outline.Count];
                Vector3[] glassBack = new Vector3[outline.Count];
                Vector3[] clickFront = new Vector3[outline.Count];
                Vector3[] clickBack = new Vector3[outline.Count];
                for (int k = 0; k < outline.Count; k++)
                {
                    // The glass sits at mid-thickness. It uses the same points twice with opposite
                    // normals, so it shows from both sides.
                    glassFront[k] = V(outline[k].x, outline[k].y, -0.0175f);
                    glassBack[k] = glassFront[k];
                    // The click slab covers the leaf's full outline and full thickness, as one
                    // convex collider.
                    clickFront[k] = V(outline[k].x, outline[k].y, 0f);
                    clickBack[k] = V(outline[k].x, outline[k].y, -0.035f);
                }
                pane.Poly(glassFront, Vector3.forward, Vector3.right, Vector3.up);
                pane.Poly(glassBack, Vector3.back, Vector3.right, Vector3.up);
                click.Poly(clickFront, Vector3.forward, Vector3.right, Vector3.up);
                click.Poly(clickBack, Vector3.back, Vector3.right, Vector3.up);
                leaf.AddComponent<MeshFilter>().sharedMesh = frame.Mesh("casement frame");
                leaf.AddComponent<MeshRenderer>().sharedMaterial = wood;
                MeshCollider col = leaf.AddComponent<MeshCollider>();
                col.sharedMesh = click.Mesh("casement click part");
                col.convex = true;
                pane.Make(leaf.transform, "casement glass", glass);
                GrcPane casement = leaf.AddComponent<GrcPane>();
                casement.hinge = hinge;
                // The left leaf opens to -90 degrees and the right to +90. The hinge rotation is
                // left as it is, so casements start shut, unlike the shutters.
                casement.open = Quaternion.Euler(0f, side < 0f ? -90f : 90f, 0f);
                // The casements get the shutter pair, which is null when the shutters were not
                // both made.
                casement.shutters = shutters;
                casement.description = "window";
                // Both leaves of a window share this one save key.
                casement.saveKey = saveKey;
                panes.Add(casement);
            }
            // Each leaf's mates are set only after both leaves exist, so every leaf lists the
            // pair.
            foreach (GrcPane casement in panes)
                casement.mates = panes.ToArray();
        }
    }
}
