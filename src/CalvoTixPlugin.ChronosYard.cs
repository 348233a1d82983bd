/*
 * Builds the Chronos house's yard and garden under the shared frame, then keeps the garden's crop
 * beds in step with plot state. ChOwnParts runs once and does the building. It lays stone yard
 * walls in half-metre pieces that skip house footprints and gate openings. The wall ends it
 * records are then used to hang the two gates. It also sets out the rotated garden with its beds,
 * table and book, tools, ivy, plot signs and stepping stones, and registers a load guard,
 * returning a summary string. Afterwards ChGardenFields redraws the three beds' contents from
 * plots 4 to 6, using the _chGarden and _chPlotSigns fields that ChOwnParts stored.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using AlveLia;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        private string ChOwnParts()
        {
            Transform frame = _chFrame;
            Terrain terr = _chFarm.terr;
            Shader sh = _farmSh;
            Material timber = _farmTimber;
            Material boards = _farmBoards;
            GameObject houseGo = new GameObject(ChHouseName);
            houseGo.transform.SetParent(frame, false);
            _chHouseGo = houseGo;
            Transform houseRoot = houseGo.transform;
            // The mottled textures take fixed seeds, so the wall stone and coping look the same on
            // every build.
            Material stoneMat = Mat(sh, Mottled(128, new Color32(214, 200, 176, 255), 8f, 7, 8801, 0.02f));
            Material capMat = Mat(sh, Mottled(64, new Color32(150, 84, 58, 255), 6f, 5, 8803, 0.02f));
            FeyWood("fir_trim.jpg");

            // Each gate is a planned pair of end points in frame space. Wall pieces near these
            // lines are left out, and the pairs are later matched to the recorded wall ends.
            Vector2[][] gates =
            {
                new[] { ChMap(24.367f, 48.23f), ChMap(24.746f, 50.652f) },
                new[] { ChGd(GatePostU, ChYardV1), ChGd(-0.05f, ChYardV1) },
            };
            Vector2[] houseCorners = ChHouseCorners(0.05f);
            Vector2[] neighCorners = ChNeighCorners(0.05f);
            // Projects q onto each gate line and reports a hit when the foot lies within 5% past
            // either end and q is closer than 0.6 m. Example: for a gate from (0,0) to (2,0) and q
            // (1,0.5), frac is 2/4=0.5, the foot is (1,0) and the distance is 0.5, so it counts as
            // near the gate.
            Func<Vector2, bool> byGate = q =>
            {
                foreach (Vector2[] gate in gates)
                {
                    Vector2 along = gate[1] - gate[0];
                    float frac = Vector2.Dot(q - gate[0], along) / along.sqrMagnitude;
                    if (frac > -0.05f && frac < 1.05f && (gate[0] + along * frac - q).magnitude < 0.6f)
                        return true;
                }
                return false;
            };
            // Pieces whose midpoint falls inside either house footprint, grown by 0.05, or near a
            // gate are not built.
            Func<Vector2, bool> keepOut = q => Inside(houseCorners, q) || Inside(neighCorners, q) || byGate(q);

            Vector2[][] walls =
            {
                new[] { ChGd(ChYardU0, 13.4f), ChGd(ChYardU0, -0.12f) },
                new[] { ChGd(ChYardU0, -0.12f), ChGd(0f, 0f) },
                new[] { ChGd(0f, 0f), ChGd(12f, 0f) },
                new[] { ChGd(12f, 0f), ChGd(12f, ChYardV1) },
                new[] { ChGd(12f, ChYardV1), ChGd(-3.91f, ChYardV1) },
            };
            Vector2[] neighWalls = ChNeighWalls(-0.02f);
            // The back wall tests against the neighbour's wall outline instead of its corners, so
            // its pieces can run up to the second house's gable.
            Func<Vector2, bool> keepOutBack = q => Inside(houseCorners, q) || Inside(neighWalls, q) || byGate(q);

            float yardFloor = _chHy - 0.12f;
            int raised = 0;
            int postsKept = 0;
            int pieces = 0;
            int posts = 0;
            // Wall ends where a gate may hang. Both the gate pass and the 1.2 m search radius
            // below depend on these.
            List<Vector2> openPosts = new List<Vector2>();

            // Each wall is its own child object, rotated so its local z runs along the wall. Every
            // box below is laid out in metres along z from wallStart.
            for (int wi = 0; wi < walls.Length; wi++)
            {
                Vector2 wallStart = walls[wi][0];
                Vector2 wallEnd = walls[wi][1];
                float len = Vector2.Distance(wallStart, wallEnd);
                Vector2 dir = (wallEnd - wallStart) / len;
                Transform wall = new GameObject("yard wall " + wi).transform;
                wall.SetParent(houseRoot, false);
                wall.localPosition = new Vector3(wallStart.x, 0f, wallStart.y);
                wall.localRotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.y));
                Mb body = new Mb(2f, false);
                Mb coping = new Mb(1f, false);
                float sincePost = 0f;
                Func<Vector2, bool> blocked = wi == 4 ? keepOutBack : keepOut;
                bool pastGap = false;
                // Steps in 0.5 m pieces, and the last piece is clipped to len. Example: len 1.2
                // gives pieces 0–0.5, 0.5–1.0 and 1.0–1.2. The 0.01 slack keeps a rounding sliver
                // from forming an extra piece.
                for (float s0 = 0f; s0 < len - 0.01f; s0 += 0.5f)
                {
                    float s1 = Mathf.Min(len, s0 + 0.5f);
                    Vector2 mid = wallStart + dir * ((s0 + s1) * 0.5f);
                    // A blocked piece sets sincePost to 99. That makes the next built piece record
                    // its start as an open post and raise a pier at the gap's edge. On the back
                    // wall it also marks that the gap has been passed.
                    if (blocked(mid))
                    {
                        sincePost = 99f;
                        if (wi == 4)
                            pastGap = true;
                        continue;
                    }
                    float gy = FrameGround(terr, frame, mid.x, mid.y);
                    float sink = 0.4f;
                    // Past the back gate, the wall is lifted to at least just under the yard floor
                    // and sunk 1.3 m, so it does not float where the terrain drops below the yard.
                    if (wi == 4 && pastGap)
                    {
                        gy = Mathf.Max(gy, yardFloor - 0.05f);
                        sink = 1.3f;
                        raised++;
                    }
                    body.Box(new Vector3(-0.15f, gy - sink, s0), new Vector3(0.15f, gy + 1.8f, s1));
                    coping.Box(new Vector3(-0.2f, gy + 1.8f, s0 - 0.01f), new Vector3(0.2f, gy + 1.8f + 0.08f, s1 + 0.01f));
                    // The collider spans from the sunk foot to the top of the coping, matching the
                    // visible pieces.
                    BoxCol(wall, "yard wall", new Vector3(-0.15f, gy - sink, s0), new Vector3(0.15f, gy + 1.8f + 0.08f, s1));
                    pieces++;
                    sincePost += s1 - s0;
                    // A piece counts as the end when it reaches len, or when the point 0.25 m past
                    // it is blocked, which means a gap starts there.
                    bool atEnd = s1 >= len - 0.01f || blocked(wallStart + dir * Mathf.Min(len, s1 + 0.25f));
                    if (atEnd || sincePost >= 90f)
                        openPosts.Add(wallStart + dir * (atEnd ? s1 : s0));
                    // Piers are placed at a wall's first piece, at each end before a gap, and
                    // otherwise after 5 m of run. A start pier sits at s0 and an end pier at s1.
                    if (sincePost >= 5f || atEnd || s0 == 0f)
                    {
                        float at = atEnd ? s1 : s0;
                        float side = atEnd ? 1f : -1f;
                        float room = 9f;
                        Vector2 across = new Vector2(-dir.y, dir.x);
                        // Searches up to 0.33 m outward from the pier position in 1 cm steps. It
                        // tests seven points across the wall, spanning ±0.33 m, against the
                        // neighbour's walls. room becomes the first step that touches those walls,
                        // which ends the loop. If nothing is touched, room stays at 9.
                        for (float step = 0f; step < 0.34f && room > 8f; step += 0.01f)
                        {
                            for (int k = -3; k <= 3; k++)
                            {
                                if (Inside(neighWalls, wallStart + dir * (at + side * step) + across * (0.33f * k / 3f)))
                                {
                                    room = step;
                                    break;
                                }
                            }
                        }
                        // The pier is 0.56 m long. Normally it spans ±0.28 around at. When room is
                        // short, the pier is pushed back from the neighbour wall. Example: room
                        // 0.1 gives post0 0.1 and post1 -0.46, so on an end pier it covers at-0.46
                        // to at+0.1.
                        float post0 = Mathf.Min(0.28f, room);
                        float post1 = post0 - 0.56f;
                        float cap0 = Mathf.Min(0.33f, room);
                        float cap1 = post1 - 0.05f;
                        if (room < 0.33f)
                            postsKept++;
                        body.Box(new Vector3(-0.28f, gy - sink, Mathf.Min(at + side * post0, at + side * post1)),
                            new Vector3(0.28f, gy + 1.8f + 0.18f, Mathf.Max(at + side * post0, at + side * post1)));
                        coping.Box(new Vector3(-0.33f, gy + 1.8f + 0.18f, Mathf.Min(at + side * cap0, at + side * cap1)),
                            new Vector3(0.33f, gy + 1.8f + 0.28f, Mathf.Max(at + side * cap0, at + side * cap1)));
                        sincePost = 0f;
                        posts++;
                    }
                }
                body.Make(wall, "wall", stoneMat);
                coping.Make(wall, "cap", capMat);
            }

            // The garden is a child placed at the yard's corner and yawed -25.1°. Bed, table, tool
            // and stone coordinates are all in this rotated u/v space.
            Vector2 origin = ChGd(0f, 0f);
            Transform garden = new GameObject("garden").transform;
            garden.SetParent(houseRoot, false);
            garden.localPosition = new Vector3(origin.x, 0f, origin.y);
            garden.localRotation = Quaternion.Euler(0f, -25.1f, 0f);
            _chGarden = garden;
            // Returns the terrain height under a garden-local (x,z), measured from the garden's
            // own origin height. Objects placed at that y sit on the ground.
            Func<float, float, float> ground = (x, z) =>
            {
                Vector3 world = garden.TransformPoint(new Vector3(x, 0f, z));
                return terr.SampleHeight(world) + terr.transform.position.y - garden.position.y;
            };
            // This one fixed-seed generator is shared by the ivy and then the stepping stones.
            // Adding or reordering draws changes the stones' layout.
            System.Random rng = new System.Random(4421);

            Mb earth = new Mb(1.3f, false);
            Mb edging = new Mb(1.6f, false);
            // Three beds, each split into a near half and a far half, make the six earth strips.
            // Each half gets a four-board edging at one height, sampled at its centre.
            for (int bed = 0; bed < 3; bed++)
            {
                foreach (bool far in new[] { false, true })
                {
                    float u0 = ChBedU(bed, false);
                    float u1 = ChBedU(bed, true);
                    float v0 = far ? ChBedNV0 : 1.1f;
                    float v1 = far ? ChBedNV1 : ChBedV1;
                    Strip(earth, ground, u0 + 0.02f, v0 + 0.02f, u1 - 0.02f, v1 - 0.02f, 0.012f, null);
                    float by = ground((u0 + u1) * 0.5f, (v0 + v1) * 0.5f);
                    edging.Box(V(u0 - 0.05f, by - 0.08f, v0 - 0.05f), V(u1 + 0.05f, by + 0.14f, v0));
                    edging.Box(V(u0 - 0.05f, by - 0.08f, v1), V(u1 + 0.05f, by + 0.14f, v1 + 0.05f));
                    edging.Box(V(u0 - 0.05f, by - 0.08f, v0), V(u0, by + 0.14f, v1));
                    edging.Box(V(u1, by - 0.08f, v0), V(u1 + 0.05f, by + 0.14f, v1));
                    try
                    {
                        // The terrain soil patch reaches 0.3 m beyond each bed on every side.
                        Vector2[] soil = { ChGd(u0 - 0.3f, v0 - 0.3f), ChGd(u1 + 0.3f, v0 - 0.3f), ChGd(u1 + 0.3f, v1 + 0.3f), ChGd(u0 - 0.3f, v1 + 0.3f) };
                        ChGardenSoil(terr, frame, soil);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            earth.Make(garden, "garden bed earth", CropMat("ridges"));
            edging.Make(garden, "garden bed edging", timber);

            Transform table = new GameObject("garden table").transform;
            table.SetParent(garden, false);
            table.localPosition = V(TableU, ground(TableU, TableV), TableV);
            Mb legs = new Mb(1.6f, false);
            Mb top = new Mb(1.6f, true);
            top.Box(V(-0.28f, 0.82f, -0.43f), V(0.28f, 0.87f, 0.43f));
            BoxCol(table, "garden table", V(-0.28f, 0.82f, -0.43f), V(0.28f, 0.87f, 0.43f));
            foreach (float lu in new[] { -0.22f, 0.22f })
            {
                foreach (float lv in new[] { -0.36f, 0.36f })
                    legs.Box(V(lu - 0.035f, -0.05f, lv - 0.035f), V(lu + 0.035f, 0.82f, lv + 0.035f));
            }
            legs.Make(table, "garden table legs", timber);
            top.Make(table, "garden table top", boards);
            // _bookAt is saved before ClosedBook and restored after it, so placing this garden's
            // book leaves that field as it was.
            Transform bookWas = _bookAt;
            ClosedBook(_chFarm, table, V(-0.02f, 0.87f, 0f), sh, timber);
            _bookAt = bookWas;
            Transform open = table.Find("farm book/open");
            OutpostButton button = open != null ? open.GetComponent<OutpostButton>() : null;
            if (button != null)
            {
                button.description = "Open the Chronos garden book";
                // The click opens the farm book limited to indices 4 to 6, the same plots that
                // ChGardenFields shows in these beds.
                button.click = () => OpenBookOnly(_chFarm, i => i >= 4 && i < 7);
            }

            Transform tools = new GameObject("garden tools").transform;
            tools.SetParent(garden, false);
            float toolsV = 18.19f;
            float toolsY = ground(10.3f, toolsV + 1f);
            tools.localPosition = V(10.3f, toolsY, toolsV);
            // The tools get a ground function shifted to their own origin. Heights they receive
            // are relative to toolsY.
            GardenTools(tools, (x, z) => ground(10.3f + x, toolsV + z) - toolsY, sh);

            Mb ivy = new Mb(1f, false);
            float ivyV = 19.58f;
            // Each run holds a start u and a length along the north wall at v 19.58. Ground is
            // sampled at the run's middle, 0.3 m in front of the wall.
            foreach (float[] run in new[] { new[] { 0.6f, 1.6f }, new[] { 3.4f, 1.3f }, new[] { 6.9f, 1.7f } })
            {
                IvyWall(ivy, rng, V(run[0], ground(run[0] + run[1] * 0.5f, ivyV - 0.3f) - 0.05f, ivyV), Vector3.right, Vector3.back, run[1], 1f, new List<float[]>(), null);
            }
            ivy.Make(garden, "north wall ivy", Cutout(sh, IvyTex(256, 4433, new Color32(34, 78, 30, 255), new Color32(96, 150, 60, 255)), "garden ivy", Color.white));

            for (int sign = 0; sign < 3; sign++)
            {
                float signU = (ChBedU(sign, false) + ChBedU(sign, true)) * 0.5f;
                float signV = 9.6f;
                // Each sign stands at the middle of its bed's u span. ChGardenFields later
                // rewrites these signs.
                _chPlotSigns[sign] = PlotSign(garden, V(signU, ground(signU, signV), signV), "Plot " + (sign + 1), timber, boards);
            }

            int gatesHung = 0;
            Vector2 alongU = (ChGd(1f, 0f) - ChGd(0f, 0f)).normalized;
            Vector2 againstV = (ChGd(0f, 0f) - ChGd(0f, 1f)).normalized;
            // Finds the recorded wall end nearest to q within 1.2 m, or null if none is that
            // close.
            Func<Vector2, Vector2?> nearestPost = q =>
            {
                Vector2? best = null;
                float bestDist = 1.2f;
                foreach (Vector2 candidate in openPosts)
                {
                    float dist = Vector2.Distance(candidate, q);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = candidate;
                    }
                }
                return best;
            };
            for (int gi = 0; gi < 2; gi++)
            {
                Vector2? post0 = nearestPost(gates[gi][0]);
                Vector2? post1 = nearestPost(gates[gi][1]);
                // A gate hangs between two posts only if both are found and they are more than 1.2
                // m apart. That prevents both ends from snapping to the same post.
                bool onPosts = post0.HasValue && post1.HasValue && (post0.Value - post1.Value).magnitude > 1.2f;
                string gateName = gi == 0 ? "west gate" : "back gate";
                Vector2 end0 = onPosts ? post0.Value : gates[gi][0];
                Vector2 end1 = onPosts ? post1.Value : gates[gi][1];
                // 0.285 is half a pier's 0.57 m length, so the gate stops at the pier faces. -1 is
                // passed when hanging on the planned line.
                float inset = onPosts ? 0.285f : -1f;
                string hungNote = null;
                // When just one post is found, the code walks from it toward the other planned
                // end, starting 0.3 m out, until the probe enters a house footprint. That point,
                // pushed 0.285 m into the wall, becomes the far end.
                if (!onPosts && post0.HasValue != post1.HasValue)
                {
                    Vector2 foundPost = post0.HasValue ? post0.Value : post1.Value;
                    Vector2 toward = post0.HasValue ? gates[gi][1] : gates[gi][0];
                    Vector2 gateDir = (toward - foundPost).normalized;
                    Vector2[] hc = ChHouseCorners(0f);
                    Vector2[] nc = ChNeighCorners(0f);
                    float reach = Vector2.Distance(foundPost, toward) + 1.5f;
                    for (float reachAt = 0.3f; reachAt < reach; reachAt += 0.01f)
                    {
                        Vector2 probe = foundPost + gateDir * reachAt;
                        if (Inside(hc, probe) || Inside(nc, probe))
                        {
                            end0 = foundPost;
                            end1 = probe + gateDir * 0.285f;
                            inset = 0.285f;
                            hungNote = "from its post to the " + (Inside(nc, probe) ? "neighbour house's" : "house's") + " wall, " + (reachAt - 0.285f).ToString("F2") + " m clear";
                            break;
                        }
                    }
                }
                try
                {
                    // Gate boards fall back to the plank material when the oak texture yields
                    // null.
                    if (GardenGate(garden, ground, end0, end1, gi == 0, gateName, frame, gi == 0 ? alongU : againstV, inset, FeyWood("oak_boards.jpg") ?? boards))
                        gatesHung++;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Sailwind Farming: the Chronos yard's " + gateName + " - " + ex.Message);
                }
                if (gi == 1)
                {
                    // The face-to-face width takes away the two half-pier insets, 0.57 m in all,
                    // from the distance between the post centres.
                    Logger.LogInfo("Sailwind Farming: the Chronos yard's back gate - "
                        + (onPosts ? "hung between its two piers, " + ((end0 - end1).magnitude - 0.57f).ToString("F2") + " m face to face" : "ITS WEST PIER WAS NOT FOUND")
                        + "; the wall carried on from it to the second house's gable (" + raised + " piece(s) at the yard's level; "
                        + postsKept + " pier(s) kept out of the house's walls, r896); the way from the east pier's face to the gable measured 3.61 m.");
                }
                if (hungNote != null)
                    Logger.LogInfo("Sailwind Farming: the Chronos yard's " + gateName + " hung " + hungNote + ".");
                else if (!onPosts)
                    Logger.LogWarning("Sailwind Farming: the Chronos yard's " + gateName + " - its posts were not found beside the opening; hung on the planned line.");
            }

            Mb stones = new Mb(0.6f, false);
            // Three rows of stones, at u 4.2, 7.8 and 11.36, run along two v spans every 0.75 m.
            // Each stone is jittered slightly off its grid point.
            foreach (float rowU in new[] { 4.2f, 7.8f, 11.36f })
            {
                foreach (float[] span in new[] { new[] { 1.45f, 9.3f }, new[] { 11.25f, 17.699999f } })
                {
                    for (float rowV = span[0]; rowV < span[1]; rowV += 0.75f)
                    {
                        float cu = rowU + ((float)rng.NextDouble() - 0.5f) * 0.08f;
                        float cv = rowV + ((float)rng.NextDouble() - 0.5f) * 0.12f;
                        float radius = 0.2f + 0.04f * (float)rng.NextDouble();
                        float turn = (float)rng.NextDouble() * 6.28f;
                        int sides = 7;
                        Vector3[] topRing = new Vector3[sides];
                        Vector3[] footRing = new Vector3[sides];
                        float sy = ground(cu, cv);
                        // Each stone is a seven-sided prism with slightly irregular radii,
                        // alternate corners pulled in to 92%. It is squashed in z, and more in u
                        // on the row past 11. Its top is 3.5–4.3 cm above the ground and its foot
                        // 6 cm below.
                        for (int k = 0; k < sides; k++)
                        {
                            float ang = turn + k * 6.2832f / sides;
                            float rr = radius * (0.8f + 0.35f * (float)rng.NextDouble()) * (k % 2 == 0 ? 1f : 0.92f);
                            float px = cu + Mathf.Cos(ang) * rr * (rowU > 11f ? 0.8f : 0.95f);
                            float pz = cv + Mathf.Sin(ang) * rr * 0.85f;
                            topRing[k] = V(px, sy + 0.035f + 0.008f * (float)rng.NextDouble(), pz);
                            footRing[k] = V(px, sy - 0.06f, pz);
                        }
                        stones.Poly(topRing, Vector3.up, Vector3.right, Vector3.forward);
                        for (int k = 0; k < sides; k++)
                        {
                            int next = (k + 1) % sides;
                            // The side normal points from the stone's centre toward the middle of
                            // each edge, at that corner's top height.
                            Vector3 outward = ((topRing[k] + topRing[next]) * 0.5f - V(cu, topRing[k].y, cv)).normalized;
                            stones.Face(footRing[k], topRing[k], topRing[next], footRing[next], outward, (topRing[next] - topRing[k]).normalized, Vector3.up);
                        }
                    }
                }
            }
            stones.Make(garden, "stepping stones", Mat(sh, Mottled(64, new Color32(150, 144, 132, 255), 9f, 5, 4453, 0.03f)));

            Vector2 crateAt = ChGd(-1.455f, 2.95f);
            Transform crates = new GameObject("garden crates").transform;
            crates.SetParent(houseRoot, false);
            crates.localPosition = new Vector3(crateAt.x, FrameGround(terr, frame, crateAt.x, crateAt.y), crateAt.y);
            crates.localRotation = Quaternion.Euler(0f, -25.1f, 0f);
            // The crates' transform is only positioned here and stored in _chTentPad, yawed like
            // the garden.
            _chTentPad = crates;

            try
            {
                GameObject keep = houseGo;
                Vector3 spawn = frame.TransformPoint(ChShell(2.8f, 2.98f, 0f, _chHy) + Vector3.up * 0.05f);
                Vector2[] guardHouse = ChHouseCorners(0f);
                Vector2[] guardNeigh = ChNeighCorners(-0.3f);
                float floorY = _chHy;
                // The callback gets a world foot position. It returns a message only when the feet
                // are inside the house footprint or the neighbour footprint shrunk by 0.3 m, and
                // also between 0.12 m and 4 m below the floor. Otherwise it returns null. The null
                // checks cover the house or frame having been destroyed.
                PlayerLoadGuard.BuildingStands(houseGo, spawn, feet =>
                {
                    if (keep == null || _chFrame == null)
                        return null;
                    Vector3 local = _chFrame.InverseTransformPoint(feet);
                    Vector2 flat = new Vector2(local.x, local.z);
                    if (!Inside(guardHouse, flat) && !Inside(guardNeigh, flat) || !(local.y < floorY - 0.12f && local.y > floorY - 4f))
                        return null;
                    return "under the Chronos house's floor";
                }, "the Chronos house");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Sailwind Farming: the Chronos house's load guard - " + ex.Message);
            }

            return "the yard wall on Ferrow's line (" + pieces + " piece(s), " + posts + " post(s)), " + gatesHung
                + " gate(s); the garden as the Fort's: six beds of earth in plank edging (two to a plot), three little plot signs in a line at the first beds' ends, the table and book, the tools and ivy on the north wall, stepping stones; the crates' place under the tent";
        }

        /// <summary>
        /// Rebuilds a bed's contents only when its crop or bare state changes, and refreshes its
        /// sign on every call. Plots 4, 5 and 6 map to beds 0, 1 and 2.
        /// </summary>
        private void ChGardenFields()
        {
            if (_chGarden == null || _chFarm == null || _chFarm.terr == null)
                return;
            // The -9 crop value forces every plot to rebuild the first time, and again whenever
            // the Plots length changes.
            if (_chShownCrop == null || _chShownCrop.Length != Plots.Length)
            {
                _chShownCrop = new int[Plots.Length];
                _chShownBare = new bool[Plots.Length];
                for (int i = 0; i < Plots.Length; i++)
                    _chShownCrop[i] = -9;
            }
            Terrain terr = _chFarm.terr;
            Transform garden = _chGarden;
            Func<float, float, float> ground = (x, z) =>
            {
                Vector3 world = garden.TransformPoint(new Vector3(x, 0f, z));
                return terr.SampleHeight(world) + terr.transform.position.y - garden.position.y;
            };
            for (int plot = 4; plot < 7 && plot < Plots.Length; plot++)
            {
                int crop = _plots[plot].crop;
                int bed = plot - 4;
                // A bed shows as dug when the field is bare, the plot is not owned, or nothing has
                // been planted.
                bool bare = FieldBare(plot) || !PlotOwned(plot) || _plots[plot].planted < 0;
                if (bed < _chPlotSigns.Length && _chPlotSigns[bed] != null)
                    SetPlotSign(_chPlotSigns[bed], bare ? "Plot " + (bed + 1) : Crop(plot));
                if (_chShownCrop[plot] == crop && _chShownBare[plot] == bare)
                    continue;
                // The cache is updated before the rebuild is tried. If the rebuild throws, it is
                // not tried again until the crop or bare state changes.
                _chShownCrop[plot] = crop;
                _chShownBare[plot] = bare;
                try
                {
                    GameObject old;
                    if (_chFieldGo.TryGetValue(plot, out old) && old != null)
                    {
                        // The old field is detached first, because Object.Destroy only takes
                        // effect at the end of the frame. Until then it would still sit under the
                        // garden.
                        old.transform.SetParent(null, false);
                        Object.Destroy(old);
                    }
                    GameObject field = new GameObject("garden plot " + (bed + 1) + " (" + (bare ? "dug" : Lines[crop].name.ToLower()) + ")");
                    field.transform.SetParent(garden, false);
                    _chFieldGo[plot] = field;
                    int planted = 0;
                    foreach (bool far in new[] { false, true })
                    {
                        float u0 = ChBedU(bed, false);
                        float u1 = ChBedU(bed, true);
                        float v0 = far ? ChBedNV0 : 1.1f;
                        float v1 = far ? ChBedNV1 : ChBedV1;
                        // The planting area is inset 0.14 m from the bed's edge.
                        Vector2[] corners =
                        {
                            new Vector2(u0 + 0.14f, v0 + 0.14f),
                            new Vector2(u1 - 0.14f, v0 + 0.14f),
                            new Vector2(u1 - 0.14f, v1 - 0.14f),
                            new Vector2(u0 + 0.14f, v1 - 0.14f),
                        };
                        Transform bedRoot = new GameObject(far ? "far bed" : "near bed").transform;
                        bedRoot.SetParent(field.transform, false);
                        if (bare)
                        {
                            Mb rows = new Mb(1.3f, false);
                            // Ridges run across the bed's width, one per 0.72 m, with at least
                            // one. Example: a 2.0 m width gives 2 ridges, at fractions 0.25 and
                            // 0.75.
                            int count = Mathf.Max(1, Mathf.FloorToInt(Vector2.Distance(corners[0], corners[1]) / 0.72f));
                            for (int r = 0; r < count; r++)
                            {
                                float frac = (r + 0.5f) / count;
                                Ridge(rows, ground, Vector2.Lerp(corners[0], corners[1], frac), Vector2.Lerp(corners[3], corners[2], frac), 0.5f, 0.16f);
                            }
                            rows.Make(bedRoot, "ploughed rows", CropMat("ridges"));
                        }
                        else
                        {
                            int unused;
                            // The seed depends on plot, crop and bed half, so the same crop
                            // redraws with the same layout each time.
                            planted += CropRows(bedRoot, corners, crop, ground, new System.Random(7100 + plot * 31 + crop * 7 + (far ? 13 : 0)), out unused, null);
                        }
                    }
                    // Info messages are written only while _chNotes is under 24. The warning path
                    // below increments it and writes only its first 8 warnings.
                    if (_chNotes < 24)
                    {
                        Logger.LogInfo("Sailwind Farming: Chronos garden plot " + (bed + 1)
                            + (bare ? " - dug and empty." : " - " + Lines[crop].name.ToLower() + " (" + planted + " plants in its two beds)."));
                    }
                }
                catch (Exception ex)
                {
                    if (_chNotes++ < 8)
                        Logger.LogWarning("Sailwind Farming: a Chronos garden plot - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }
    }
}
