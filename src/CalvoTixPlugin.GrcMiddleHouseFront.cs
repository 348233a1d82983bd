/*
 * Builds the middle house's front out of meshes and colliders: a plain patch of wall over its old
 * doorway, three glazed and shuttered windows, and plaster covers over the window add-ons' sunk
 * panels with lining for the balcony door's sides. GrcMidWindows gives the same three holes to
 * GrcPlainFront, which leaves them open in its patch, and to GrcMidWindowsMake, which frames them,
 * so the patch and the frames line up. The static helpers build a box beam, inset or clip a 2D
 * outline, and extrude an outline into a board. Each builder fills one or more Mb meshes, makes
 * them once at the end, and returns a sentence describing what it did or why it stopped.
 */
namespace CalvoTix {
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using TamarackIsland;

	public partial class CalvoTixPlugin : BaseUnityPlugin {
        /// <summary>
        /// Adds a rectangular beam from a to b to m, 2*hs wide along side and 2*ht deep along the
        /// axis perpendicular to both side and the beam, with four long faces and two end caps.
        /// </summary>
        private static void GrcBrace(Mb m, Vector3 a, Vector3 b, Vector3 side, float hs, float ht) {
            Vector3 along = b - a;
            float length = along.magnitude;
            // A and b closer than a millimetre give no direction to build along, so nothing is
            // added.
            if (length < 0.001f) {
                return;
            }
            along /= length;
            Vector3 across = side.normalized * hs;
            Vector3 rise = Vector3.Cross(along, side).normalized * ht;
            // First vertex this beam adds, so that only its own vertices are given UVs at the end.
            int first = m.Count;
            Vector3[] corners = new Vector3[] { -across - rise, across - rise, across + rise, -across + rise };
            for (int i = 0; i < 4; i++) {
                Vector3 p0 = corners[i];
                Vector3 p1 = corners[(i + 1) % 4];
                // Each corner pair's midpoint lies on one face's centre line, so normalising it
                // gives that face's outward normal; corners 0 and 1 give -rise, the underside.
                Vector3 normal = ((p0 + p1) * 0.5f).normalized;
                m.Face(a + p0, a + p1, b + p1, b + p0, normal, along, Vector3.Cross(normal, along));
            }
            // The cap at a faces back along the beam, and the cap at b faces forward.
            m.Face(a + corners[0], a + corners[1], a + corners[2], a + corners[3], -along, side, Vector3.Cross(-along, side));
            m.Face(b + corners[0], b + corners[1], b + corners[2], b + corners[3], along, side, Vector3.Cross(along, side));
            // UVs run along the beam at one unit per 3.6 of length and across each face at one
            // unit per 0.9, so a 1.8 long beam spans u 0.05 to 0.55.
            m.MapUVFrom(first, new Func<Vector3, Vector3, Vector2>((Vector3 p, Vector3 n) =>
                new Vector2(0.05f + Vector3.Dot(p - a, along) / 3.6f, 0.4f + Vector3.Dot(p - a, Vector3.Cross(n, along)) / 0.9f)));
        }

        /// <summary>
        /// Returns the outline p with each edge i moved sideways by d(i) to its left and each
        /// corner set where the moved lines of its two edges cross. For a counter-clockwise outline
        /// the left side is the inside, so a positive d shrinks it. Edge indices are counted after
        /// duplicate points are dropped.
        /// </summary>
        private static List<Vector2> GrcInset(List<Vector2> p, Func<int, float> d) {
            List<Vector2> points = new List<Vector2>();
            foreach (Vector2 point in p) {
                // A point within 1e-5 of the one kept before it is dropped, so every kept edge has
                // a direction.
                if (points.Count != 0 && !((point - points[points.Count - 1]).sqrMagnitude > 1e-10f)) {
                    continue;
                }
                points.Add(point);
            }
            // A closing point that repeats the first is removed as well, because the outline is
            // treated as closed.
            while (points.Count > 1 && (points[0] - points[points.Count - 1]).sqrMagnitude <= 1e-10f) {
                points.RemoveAt(points.Count - 1);
            }
            int count = points.Count;
            Vector2[] shifted = new Vector2[count];
            Vector2[] dirs = new Vector2[count];
            for (int i = 0; i < count; i++) {
                Vector2 dir = (points[(i + 1) % count] - points[i]).normalized;
                dirs[i] = dir;
                // (-dir.y, dir.x) is dir turned 90 degrees to the left.
                shifted[i] = points[i] + new Vector2(-dir.y, dir.x) * d(i);
            }
            List<Vector2> result = new List<Vector2>();
            for (int i = 0; i < count; i++) {
                int prev = (i + count - 1) % count;
                // Cross product of the edge before this corner and the edge after it; zero means
                // the two are parallel and their moved lines never meet.
                float cross = dirs[prev].x * dirs[i].y - dirs[prev].y * dirs[i].x;
                // Where the edges run straight on, the moved start of the edge after the corner is
                // used as the corner.
                if (Mathf.Abs(cross) < 1e-06f) {
                    result.Add(shifted[i]);
                } else {
                    Vector2 gap = shifted[i] - shifted[prev];
                    // Finds how far along the moved earlier edge the moved later edge is met. For
                    // the unit square (0,0),(1,0),(1,1),(0,1) with d 0.1, corner 0 has cross 1,
                    // gap (-0.1,-0.9) and t 0.9, so it lands at (0.1,0.1).
                    float t = (gap.x * dirs[i].y - gap.y * dirs[i].x) / cross;
                    result.Add(shifted[prev] + dirs[prev] * t);
                }
            }
            return result;
        }

        /// <summary>
        /// Clips a closed outline against the vertical line at x and keeps the part where x is at
        /// least that value when above is true, or at most it otherwise. Points that lie on the
        /// line are kept, and an empty outline gives an empty result.
        /// </summary>
        private static List<Vector2> GrcClipX(List<Vector2> p, float x, bool above) {
            List<Vector2> result = new List<Vector2>();
            int count = p.Count;
            for (int i = 0; i < count; i++) {
                Vector2 p0 = p[i];
                Vector2 p1 = p[(i + 1) % count];
                float d0 = above ? p0.x - x : x - p0.x;
                float d1 = above ? p1.x - x : x - p1.x;
                if (d0 >= 0f) {
                    result.Add(p0);
                }
                // An edge that crosses the line also adds the crossing point. With p0.x 0, p1.x 2,
                // x 1 and above true, d0 is -1, d1 is 1 and t is 0.5, so the new point is the
                // edge's midpoint.
                if (d0 >= 0f != d1 >= 0f) {
                    float t = d0 / (d0 - d1);
                    result.Add(Vector2.Lerp(p0, p1, t));
                }
            }
            return result;
        }

        /// <summary>
        /// Extrudes the outline q into a board. L places each point, and only its x and y are kept,
        /// between depth z0 at the back and z1 at the front. A null outline or one with fewer than
        /// three points adds nothing.
        /// </summary>
        private static void GrcLeafBoard(Mb m, List<Vector2> q, Func<Vector2, Vector3> L, float z0, float z1) {
            if (q == null || q.Count < 3) {
                return;
            }
            Vector3[] front = new Vector3[q.Count];
            Vector3[] back = new Vector3[q.Count];
            Vector3 centre = Vector3.zero;
            for (int i = 0; i < q.Count; i++) {
                Vector3 point = L(q[i]);
                front[i] = new Vector3(point.x, point.y, z1);
                back[i] = new Vector3(point.x, point.y, z0);
                centre += point;
            }
            // Average of the placed points, used only to turn each side face's normal outward.
            centre /= (float)q.Count;
            GrcFill(m, front, Vector3.forward, Vector3.up, Vector3.right);
            // The back cap uses the points in reverse order so that its winding matches its
            // backward normal.
            Vector3[] backReversed = (Vector3[])back.Clone();
            Array.Reverse(backReversed);
            GrcFill(m, backReversed, Vector3.back, Vector3.up, Vector3.right);
            for (int i = 0; i < q.Count; i++) {
                int next = (i + 1) % q.Count;
                Vector3 edge = front[next] - front[i];
                if (edge.sqrMagnitude < 1e-10f) {
                    continue;
                }
                edge.Normalize();
                Vector3 normal = Vector3.Cross(edge, Vector3.forward).normalized;
                Vector3 mid = (front[i] + front[next]) * 0.5f;
                // Cross(edge, forward) lies on either side of the edge depending on the outline's
                // winding, so it is flipped when it points back toward the centre.
                if (Vector3.Dot(normal, new Vector3(mid.x - centre.x, mid.y - centre.y, 0f)) < 0f) {
                    normal = -normal;
                }
                m.Face(back[i], front[i], front[next], back[next], normal, edge, Vector3.forward);
            }
        }

        /// <summary>
        /// Returns three window holes, left to right, one MidWinStep apart around MidWinC0. All
        /// three have the same arch, sill and top.
        /// </summary>
        private static List<GrcHole> GrcMidWindows() {
            List<GrcHole> holes = new List<GrcHole>();
            for (int step = -1; step <= 1; step++) {
                // MidWinRing holds x,y pairs, and each y is lifted by MidWinSill. The x values are
                // the same for all three holes, so they are relative to each hole's c. Every hole
                // gets its own array.
                Vector2[] ring = new Vector2[MidWinRing.Length / 2];
                for (int i = 0; i < ring.Length; i++) {
                    ring[i] = new Vector2(MidWinRing[2 * i], MidWinSill + MidWinRing[2 * i + 1]);
                }
                holes.Add(new GrcHole { c = MidWinC0 + step * MidWinStep, hw = 0.333f, y0 = MidWinSill, y1 = 5.1349998f, ring = ring, depth = 0f });
            }
            return holes;
        }

        private string GrcPlainFront(Transform f, List<HTri> shell, Material paint) {
            // Looks for the face to take the paint from, first over u -3.3 to 0.5 and then over
            // the wider -3.3 to PatU1.
            HTri face = GrcBestFace(shell, GrcPiece, -3.3f, 0.5f, GrcFloor, 6.2f, 3f, 3.2f, 1f) ?? GrcBestFace(shell, GrcPiece, -3.3f, PatU1, GrcFloor, 6.2f, 3f, 3.2f, 1f);
            Func<float, float, Vector2> UV = GrcUVPlane(face);
            // A face without a usable UV plane is treated the same as no face.
            if (face == null || UV == null) {
                return "the middle house's front NOT patched (no face of it found to take its paint from)";
            }
            Func<float, float, float> NAt = GrcNPlane(face);
            Mb mesh = new Mb(1f, false);
            // The patch covers u -1.2 to 2.52 and y GrcFloor to 5.8, with holes left for the three
            // windows. It sits 0.004 out from the face's plane. Its 3.72 width takes paint from
            // the face's 3.37 wide stretch that starts at -3.25, so u 2.52 reads from 0.12.
            int pieces = GrcPanel(mesh, -1.2f, 2.52f, GrcFloor, 5.8f, GrcMidWindows(),
                new Func<float, float, Vector3>((float u, float y) => GP(u, y, NAt(u, y) + 0.004f)),
                new Func<float, float, Vector2>((float u, float y) => UV(-3.25f + (u - -1.2f) * 3.37f / 3.72f, y)),
                face.n.normalized, 0f, 0f);
            mesh.Make(f, "the middle house's front, plain (its old doorway and the paint round it)", paint);
            // A solid box where the doorway used to be, so the patch cannot be walked through.
            BoxCol(f, "the middle house's old doorway", GP(0.57f, GrcFloor, 3.13f), GP(2.12f, 3.61f, 2.84f));
            return "the middle house's old door gone: its jambs, threshold and head out of the copy, its front plain from " + (-1.2f).ToString("F2") + " to " + 2.52f.ToString("F2") + " (past the painted arch) in a clean stretch of the same wall's paint (" + pieces.ToString() + " pieces round the new windows)";
        }

        /// <summary>
        /// Frames each of the three middle-house holes with plaster reveals, wooden casings, sills
        /// and beads inside and out, a double-sided fixed pane, a glass collider and a pair of
        /// shutters when GrcShutters returns any. Pieces go into three shared meshes that are made
        /// after all windows are done.
        /// </summary>
        private string GrcMidWindowsMake(Transform f, List<HTri> shell, Material plaster) {
            HTri face = GrcBestFace(shell, GrcPiece, -3.3f, PatU1, GrcFloor, 6.2f, 3f, 3.2f, 1f);
            if (face == null) {
                return "the middle house's three windows NOT made (no face of its front found)";
            }
            Func<float, float, float> nAt = GrcNPlane(face);
            Vector3 outward = face.n.normalized;
            Vector3 along = Vector3.Cross(outward, Vector3.up).normalized;
            Material wood = FeyWood("oak_beam.jpg") ?? _farmTimber;
            Material glass = Glass(_farmSh);
            int buttonLayer = WorldButtonLayer();
            Mb reveals = new Mb(1.6f, false);
            Mb casings = new Mb(3.6f, 0.9f, false);
            Mb panes = new Mb(1f, false);
            int made = 0;
            int shuttered = 0;
            List<GrcHole> holes = GrcMidWindows();
            for (int q = 0; q < holes.Count; q++) {
                GrcHole hole = holes[q];
                // A window that throws is logged and skipped, the rest are still built, and made
                // counts only the windows that finished.
                try {
                    // The same outline moved to c 0, for pieces built relative to origin or to the
                    // frame rather than to the wall.
                    GrcHole centred = new GrcHole { c = 0f, hw = hole.hw, y0 = hole.y0, y1 = hole.y1, ring = hole.ring };
                    Vector3 origin = GP(hole.c, 0f, nAt(hole.c, 0f));
                    float top = GrcTopOf(hole);
                    List<Vector2> outline = GrcOutline(hole);
                    // Each outline edge gets a reveal strip from the inner depth MidWF out to
                    // 0.006 in front of the wall, facing into the opening.
                    for (int edge = 0; edge < outline.Count; edge++) {
                        Vector2 p0 = outline[edge];
                        Vector2 p1 = outline[(edge + 1) % outline.Count];
                        if ((p1 - p0).sqrMagnitude < 1e-08f) {
                            continue;
                        }
                        Vector2 dir = (p1 - p0).normalized;
                        Vector2 inward = new Vector2(-dir.y, dir.x);
                        reveals.Face(GP(p0.x, p0.y, MidWF), GP(p1.x, p1.y, MidWF), GP(p1.x, p1.y, nAt(p1.x, p1.y) + 0.006f), GP(p0.x, p0.y, nAt(p0.x, p0.y) + 0.006f), new Vector3(inward.x, inward.y, 0f).normalized, new Vector3(dir.x, dir.y, 0f), Vector3.forward);
                    }
                    // The outer casing and its sill stick out 0.085 past each side of the opening.
                    GrcBand(casings, GrcPath(centred, hole.y0 + 0.004f), 0.01f, 0.065f, 0.006f, 0.026f, origin, along, Vector3.up, outward);
                    GrcOBox(casings, origin, along, Vector3.up, outward, -hole.hw - 0.085f, hole.hw + 0.085f, hole.y0 - 0.05f, hole.y0 + 0.004f, -0.03f, 0.05f);
                    // The inner casing and the inner sill at about depth 2.71 to 2.9 use the
                    // building's own axes instead of the wall's.
                    GrcBand(casings, GrcPath(centred, hole.y0 + 0.004f), 0.01f, 0.065f, 0.002f, 0.022f, GP(hole.c, 0f, MidWF), Vector3.right, Vector3.up, Vector3.forward);
                    casings.Timber(GP(hole.c - hole.hw - 0.085f, hole.y0 - 0.04f, 2.8999999f), GP(hole.c + hole.hw + 0.085f, hole.y0 + 0.004f, 2.71f));
                    // Beads 0.035 to 0.065 behind the wall face, which hold the pane at 0.05.
                    GrcBand(casings, GrcPath(centred, hole.y0), -0.025f, 0.025f, -0.065f, -0.035f, origin, along, Vector3.up, outward);
                    GrcOBox(casings, origin, along, Vector3.up, outward, -hole.hw + 0.002f, hole.hw - 0.002f, hole.y0, hole.y0 + 0.025f, -0.065f, -0.035f);
                    List<Vector3> pane = new List<Vector3>();
                    // The pane is the outline inset 0.02 on every edge and set 0.05 behind the
                    // face.
                    foreach (Vector2 point in GrcInset(GrcOutline(centred), new Func<int, float>((int corner) => 0.02f))) {
                        pane.Add(origin + along * point.x + Vector3.up * point.y - outward * 0.05f);
                    }
                    GrcFill(panes, pane.ToArray(), outward, along, Vector3.up);
                    // Reversing the points gives the inward face the opposite winding.
                    pane.Reverse();
                    GrcFill(panes, pane.ToArray(), -outward, along, Vector3.up);
                    BoxCol(f, "middle house window glass", GP(hole.c - hole.hw, hole.y0, nAt(hole.c, hole.y0) - 0.065f), GP(hole.c + hole.hw, top, nAt(hole.c, hole.y0) - 0.035f));
                    Transform frame = new GameObject("window " + (14 + q).ToString() + " (the middle house)").transform;
                    frame.SetParent(f, false);
                    frame.localPosition = GP(hole.c, 0f, MidWF);
                    frame.localRotation = Quaternion.identity;
                    // Each shutter leaf reaches hole.hw + 0.09 from the centre, and opens to 170
                    // degrees only if it has at least that much clear room beside the opening;
                    // otherwise it opens to 95.
                    float reach = hole.hw + 0.09f;
                    float[] swing = new float[2];
                    for (int side = 0; side < 2; side++) {
                        float sign = side == 0 ? -1f : 1f;
                        float edgeU = hole.c + sign * reach;
                        float room = float.MaxValue;
                        foreach (GrcHole other in holes) {
                            // Only holes on this side are checked, and this hole is never among
                            // them because its c difference is zero.
                            if (!ReferenceEquals(other, hole) && (other.c - hole.c) * sign > 0f) {
                                room = Mathf.Min(room, Mathf.Abs(other.c - sign * (other.hw + 0.09f) - edgeU) - reach);
                            }
                        }
                        // The wall ends the room at u 3.25 on the right and -2.9 on the left, less
                        // 0.03.
                        room = Mathf.Min(room, Mathf.Abs((sign > 0f ? 3.25f : -2.9f) - edgeU) - 0.03f);
                        // With hw 0.333, reach is 0.423. If a neighbour stood 1.2 away, its leaf
                        // would start 0.354 from this leaf's tip, leaving -0.069 of room, so the
                        // swing would be 95.
                        swing[side] = room >= reach ? 170f : 95f;
                    }
                    AkShutter[] shutters = GrcShutters(frame, centred, 0.09f, 0.046f, wood, buttonLayer, swing[0], swing[1]);
                    // Shutters that were made keep their state under a key numbered 14 to 16,
                    // matching the frame's name.
                    if (shutters != null) {
                        shuttered++;
                        GrcShutterKeep keep = frame.gameObject.AddComponent<GrcShutterKeep>();
                        keep.shutters = shutters;
                        keep.saveKey = "SailwindFarming.GrcWindow." + (14 + q).ToString();
                    }
                    made++;
                } catch (Exception ex) {
                    Logger.LogWarning("Sailwind Farming: a Gold Rock City middle house window - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            // All windows share these three meshes, and they are made even when some windows
            // failed.
            reveals.Make(f, "middle house windows' reveals", plaster);
            casings.Make(f, "middle house windows' casings, sills and beads", wood);
            panes.Make(f, "middle house windows' glass", glass);
            return made.ToString() + " of the 3 windows in the middle house's front (fixed glass, casings in and out, " + shuttered.ToString() + " with shutters kept as windows 14-16)";
        }

        /// <summary>
        /// Lays flat covers of clean plaster over three sunk panels, two on the front and one on
        /// the back around the balcony door, and lines that door's two sides out to the wall face.
        /// Each part catches its own failure and reports it, so one failing does not stop the
        /// others, and everything goes into one mesh.
        /// </summary>
        private string GrcPanelsSmooth(Transform f, List<HTri> shell, Material paint) {
            Func<float, float, Vector2> src = GrcCleanPlaster(shell);
            if (src == null) {
                return "the sunk panels NOT smoothed (the right add-on's clean plaster not found)";
            }
            Mb m = new Mb(1f, false);
            List<string> said = new List<string>();
            Action<string, int, float, float, float, float, float, float, float, List<GrcHole>> cover =
                (string what, int part, float u0, float u1, float y0, float y1, float nLo, float nHi, float toward, List<GrcHole> holes) => {
                try {
                    // The face search is widened by 0.6 on each side of the panel and by 0.4
                    // below and 3 above it.
                    HTri face = GrcBestFace(shell, part, u0 - 0.6f, u1 + 0.6f, y0 - 0.4f, y1 + 3f, nLo, nHi, toward);
                    if (face == null) {
                        said.Add(what + " NOT covered (its face not found)");
                        return;
                    }
                    Func<float, float, float> NAt = GrcNPlane(face);
                    // Plaster UVs are taken in PlCellA by PlCellB cells counted from the panel's
                    // own corner, passed through GrcPp.
                    Func<float, float, Vector2> uv = (float u, float y) => src(GrcPp((u - u0) / PlCellA), GrcPp((y - y0) / PlCellB));
                    // Toward is 1 for front panels and -1 for the back, and sets which side of the
                    // face the 0.004 offset goes to.
                    int pieces = GrcPanel(m, u0, u1, y0, y1, holes,
                        new Func<float, float, Vector3>((float u, float y) => GP(u, y, NAt(u, y) + 0.004f * toward)),
                        uv, face.n.normalized, PlCellA, PlCellB);
                    said.Add(what + " (" + pieces.ToString() + " piece" + (pieces == 1 ? "" : "s") + ")");
                } catch (Exception ex) {
                    said.Add(what + " NOT covered (" + ex.Message + ")");
                }
            };
            cover("the right front's", 7002, 4.43f, 7.41f, 5.65f, 6.17f, 3.7f, 3.76f, 1f, null);
            cover("the left front's", 7001, -10.65f, -5.29f, 5.62f, 6.52f, 4.49f, 4.54f, 1f, null);
            GrcHole door = GrcBalconyDoorHole();
            // The back panel leaves an opening for the balcony door that is 0.004 wider on each
            // side and runs from 5.69 to 6.6.
            cover("the back's", 7001, -11.007f, -5.023f, 5.7f, 6.52f, -2.4f, -2.34f, -1f, new List<GrcHole> { new GrcHole { c = door.c, hw = door.hw + 0.004f, y0 = 5.6899996f, y1 = 6.6f } });
            try {
                HTri wall = GrcBestFace(shell, 7001, -11.6f, -4.4f, 5.3f, 9.5f, -2.4f, -2.34f, -1f);
                if (wall != null) {
                    Func<float, float, float> wallN = GrcNPlane(wall);
                    foreach (float side in new float[] { -1f, 1f }) {
                        // The right side is lined at the door ring's first x and the left at its
                        // last, both relative to door.c.
                        float atU = door.c + (side > 0f ? door.ring[0].x : door.ring[door.ring.Length - 1].x);
                        float faceN = wallN(atU, 6f) - 0.006f;
                        // A five-point outline in depth and height at that u, running from depth
                        // -2.149 out to the wall face, with its top stepping out to -2.28.
                        Vector2[] outline = new Vector2[] { new Vector2(-2.149f, 5.704f), new Vector2(-2.149f, 6.776f), new Vector2(-2.28f, 6.776f), new Vector2(faceN, 6.7f), new Vector2(faceN, 5.704f) };
                        Vector3[] verts = new Vector3[outline.Length];
                        Vector2[] uvs = new Vector2[outline.Length];
                        for (int i = 0; i < outline.Length; i++) {
                            verts[i] = GP(atU, outline[i].y, outline[i].x);
                            // Each metre of depth is a quarter-unit-wide strip of plaster UV. A
                            // point at depth -2.28 gets u (-2.149 + 2.28) / 0.25 = 0.524, and v
                            // runs from 0 at 5.7 over a 1.1 height.
                            uvs[i] = src((-2.149f - outline[i].x) / 0.25f, (outline[i].y - 5.7f) / 1.1f);
                        }
                        Vector3 normal = new Vector3(-side, 0f, 0f);
                        // The outline is convex, so a fan of triangles from its first point fills
                        // it.
                        for (int i = 1; i + 1 < outline.Length; i++) {
                            m.TriUV(verts[0], verts[i], verts[i + 1], normal, uvs[0], uvs[i], uvs[i + 1]);
                        }
                    }
                    said.Add("the balcony door's sides out to the face in the same plaster");
                }
            } catch (Exception ex) {
                said.Add("the balcony door's sides NOT lined (" + ex.Message + ")");
            }
            m.Make(f, "window add-ons' sunk panels, smoothed", paint);
            return "the window add-ons' sunk panels covered flat in their own plaster: " + string.Join(", ", said.ToArray());
        }

        /// <summary>
        /// Makes the balcony door's hole from window hole 7, keeping its centre, width and top and
        /// running its outline down to y 5.7 so it opens to the floor.
        /// </summary>
        private static GrcHole GrcBalconyDoorHole() {
            GrcHole window = GrcWinHole(7);
            Vector2[] ring = window.ring;
            int last = ring.Length - 1;
            // Adds one point at 5.7 below the ring's first point and one below its last, so the
            // arch continues down as two straight jambs.
            List<Vector2> doorRing = new List<Vector2> { new Vector2(ring[0].x, 5.7f) };
            doorRing.AddRange(ring);
            doorRing.Add(new Vector2(ring[last].x, 5.7f));
            return new GrcHole { c = window.c, hw = window.hw, y0 = 5.7f, y1 = window.y1, ring = doorRing.ToArray(), door = true, depth = 0.5400001f };
        }
    }
}
