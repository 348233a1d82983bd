/*
 * Rebuilds the fortress under the island transform. It first removes the named children left by an
 * earlier build and clears references into them. It then scales the plan from config values, lifts
 * a root transform above the highest sampled ground in the footprint, and creates materials on the
 * island's own shader. The geometry calls (platform, floors, pierced walls, roof deck, parapets,
 * tower, porch roof, steps) feed Box, Sheet and Log calls into Mb objects and add colliders and
 * FortWin records as they go. Only after all of these does each Mb get its Make call with root, a
 * name and a material. Doors, upper windows, the sign, interior volumes and the halo follow, and
 * the shared shader and material fields are set for later use.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        private void Build(Transform island, Terrain terr)
        {
            // _terr is assigned before any Ground call below runs.
            _terr = terr;
            // Idempotent.
            Transform old = island.Find(GroupName);
            // Unity's Destroy only takes effect at the end of the frame, so each old child is
            // first detached. Otherwise island.Find and the child loop could still see the dying
            // object next to the freshly built one of the same name.
            if (old != null) { old.SetParent(null, false); Destroy(old.gameObject); }
            Transform oldDock = island.Find(DockName);
            if (oldDock != null) { oldDock.SetParent(null, false); Destroy(oldDock.gameObject); }
            Transform oldVines = island.Find(VineName);
            if (oldVines != null) { oldVines.SetParent(null, false); Destroy(oldVines.gameObject); }
            Transform oldMeadow = island.Find(MarketName);
            if (oldMeadow != null) { oldMeadow.SetParent(null, false); Destroy(oldMeadow.gameObject); }
            Transform oldFence = island.Find(FenceName);
            if (oldFence != null) { oldFence.SetParent(null, false); Destroy(oldFence.gameObject); }
            // One named child per farm: strip them all.
            List<Transform> oldFarms = new List<Transform>();
            // Matches are collected first and detached afterwards, because reparenting while
            // enumerating the island's children would change the collection being walked.
            foreach (Transform ch in island) { if (ch.name.StartsWith(FarmName)) oldFarms.Add(ch); }
            foreach (Transform f in oldFarms) { f.SetParent(null, false); Destroy(f.gameObject); }
            // Their objects went with the parents above -
            // drop the references into them.
            _marketArea = null;
            // These objects were children of the destroyed farm parents, so any reference kept
            // here would point at destroyed objects after this frame.
            _saffronFarm.farmGo = null;
            _saffronFarm.manager = null;
            _saffronFarm.speech = null;
            _saffronFarm.managerAt = null;

            // S scales every plan coordinate, H is one storey's height and NS the storey count.
            // They are read once so the whole build uses one consistent set even if the config
            // changes meanwhile.
            S = _size.Value;
            H = _storey.Value;
            int NS = _storeys.Value;

            // Each plan coordinate is a fixed factor times S, so doubling S doubles all footprint
            // distances, while heights below come from H and NS and do not change with S.
            NX0 = -9f * S; NX1 = cNX1 * S; AX = cAX * S;
            NZ0 = cNZ0 * S; NZ1 = 2.3f * S;
            AZ0 = cAZ0 * S; AZ1 = -1f * S;
            TX0 = cTX0 * S; TX1 = -4f * S; TZ0 = cTZ0 * S; TZ1 = cTZ1 * S;
            PX1 = 1.4f * S; PZ1 = 10f * S;
            WX0 = cWX0 * S; WZ0 = -4f * S;

            // Heights derived from the storeys: with NS = 2 and H = 3, the roof deck top RF is 6,
            // the tower platform TT is 6 + 9 = 15, and the porch ridge PRidge is 3.6, just above
            // the first storey.
            RF = NS * H;
            TT = RF + 3f * H;
            PRidge = H + 0.6f;

            _group = new GameObject(GroupName);
            _root = _group.transform;
            _root.SetParent(island, false);
            // All later coordinates are local to _root, so this yaw and offset place the whole
            // fortress. The y is set again once the ground has been sampled.
            _root.localRotation = Quaternion.Euler(0f, Yaw, 0f);
            _root.localPosition = new Vector3(OX, 0f, OZ);

            // The ground is sampled every 1.5 m over the bounding box widened by 1 m, keeping only
            // points InFootprint with a 1 m margin. The highest sample sets the lift, and the
            // lowest sets how deep the platform reaches.
            float maxG = float.MinValue, minG = float.MaxValue;
            for (float gx = WX0 - 1f; gx <= AX + 1f; gx += 1.5f)
                for (float gz = NZ0 - 1f; gz <= PZ1 + 1f; gz += 1.5f)
                {
                    if (!InFootprint(gx, gz, 1f)) continue;
                    float gg = Ground(gx, gz);
                    maxG = Mathf.Max(maxG, gg); minG = Mathf.Min(minG, gg);
                }
            // Local y 0, the platform top, ends up _lift above the highest ground sample, so no
            // ground pokes through the floor. For example, maxG 2.0 and _lift 0.3 put the root at
            // y 2.3.
            float lift = maxG + _lift.Value;
            _root.localPosition = new Vector3(OX, lift, OZ);
            // The platform reaches a metre and a half below
            // the lowest ground.
            float platBelow = minG - lift - 1.5f;

            // The shader of the first MeshRenderer found under the island is used so the fortress
            // matches it. If there is no renderer or material, Standard is used.
            Shader sh = null;
            MeshRenderer anyMr = island.GetComponentInChildren<MeshRenderer>();
            if (anyMr != null && anyMr.sharedMaterial != null) sh = anyMr.sharedMaterial.shader;
            if (sh == null) sh = Shader.Find("Standard");
            Material MadeMud = Mat(sh, Mottled(128, new Color32(180, 146, 121, 255), 7f, 6, 11, 0f));
            Material MadeStone = Mat(sh, Mottled(128, new Color32(128, 105, 87, 255), 11f, 9, 23, 0.02f));
            Material MadeBrick = Mat(sh, Brick(256, 4, 8, 37));
            Material MadeTiles = Mat(sh, Tiles(256, new Color32(166, 108, 84, 255), 3, 83));
            Color32 boardC = new Color32((byte)104, 66, 46, 255);
            Color32 timbC = new Color32(96, 61, 42, 255);
            Material MadeBoards = Mat(sh, Planks(256, boardC, 8, 71, 12f));
            Material MadeTimber = Mat(sh, Planks(256, timbC, 1, 73, 0f));
            // _timber keeps the timber material for use outside this method.
            _timber = MadeTimber;
            Material MadeGlass = Glass(sh);
            Color32[] pC = {
                new Color32(152, 148, 140, 255), new Color32(136, 132, 124, 255),
                new Color32(160, 152, 136, 255), new Color32(120, 118, 112, 255),
                new Color32(144, 140, 128, 255),
            };
            // One palette Mb per wall colour, each paired with its own material by index. They are
            // passed to Fireplace and Chimney and made at the end as "stone blocks i".
            Mb[] palette = new Mb[pC.Length];
            Material[] walls = new Material[pC.Length];
            for (int i = 0; i < pC.Length; i++)
            {
                palette[i] = new Mb(0.5f, false);
                walls[i] = Mat(sh, Mottled(128, pC[i], 7f, 6, 101 + i, 0.02f));
            }
            Material MadeFlag = Mat(sh, Mottled(64, new Color32(82, 78, 72, 255), 5f, 5, 91, 0f));

            // One Mb per material. beams is the only one built with true as its second argument.
            Mb mortar = new Mb(1.0f, false);
            Mb adobe = new Mb(2.0f, false);
            Mb stone = new Mb(1.0f, false);
            Mb brick = new Mb(0.96f, false);
            Mb tiles = new Mb(1.2f, false);
            Mb planks = new Mb(1.6f, false);
            Mb beams = new Mb(1.6f, true);
            Mb timber = new Mb(1.6f, false);
            Mb glass = new Mb(1.0f, false);
            Transform root = _root;
            // br is the margin by which the platform and its edges reach past the outer walls.
            float br = 0.5f;

            // lantFp is the apse trapezoid from the nave's end NX1 out to AX. deckFp is the same
            // shape pulled in 0.55 on the walled sides and 0.3 at the AX corners, so boards laid
            // on it stay inside the walls.
            Vector2[] lantFp = {
                new Vector2(NX1, NZ0), new Vector2(AX, AZ0),
                new Vector2(AX, AZ1), new Vector2(NX1, NZ1)
            };
            Vector2[] deckFp = {
                new Vector2(NX1, NZ0 + 0.55f),
                new Vector2(AX - 0.55f, AZ0 + 0.3f),
                new Vector2(AX - 0.55f, AZ1 - 0.3f),
                new Vector2(NX1, NZ1 - 0.55f)
            };

            // The platform.
            float[][] segs = {
                new float[] { NX0 - br, NZ0 - br, NX1, WZ0 - br },
                new float[] { WX0 - br, WZ0 - br, NX1, TZ0 },
                new float[] { WX0 - br, TZ0, NX1, NZ1 },
                new float[] { WX0 - br, NZ1, PX1 + br, PZ1 + br },
                new float[] { PX1 + br, NZ1, NX1, NZ1 + br },
            };
            // Each entry is a rectangle {x0, z0, x1, z1}. The platform is the union of these five,
            // each becoming a stone box from platBelow up to 0 plus a matching collider.
            foreach (float[] q in segs)
            {
                stone.Box(V(q[0], platBelow, q[1]), V(q[2], 0f, q[3]));
                BoxCol(root, "platform",
                    V(q[0], platBelow, q[1]), V(q[2], 0f, q[3]));
            }
            // The apse part of the platform is a prism on the same corners widened by br, with br
            // * 0.6 at the far end, spanning the same heights as the rectangles.
            Prism(stone, root, "platform apse", new Vector2[] {
                new Vector2(NX1, NZ0 - br), new Vector2(AX + br, AZ0 - br * 0.6f),
                new Vector2(AX + br, AZ1 + br * 0.6f), new Vector2(NX1, NZ1 + br)
            }, platBelow, 0f, true);

            // The ground floor.
            float[][] kd = {
                new float[] { NX0, NZ0, NX1, TZ0 },
                new float[] { TX1, TZ0, NX1, NZ1 },
                new float[] { WX0, NZ1, TX0, PZ1 },
                new float[] { TX1, NZ1, PX1, PZ1 },
                new float[] { TX0, TZ1, TX1, PZ1 },
                new float[] { WX0, WZ0, TX0, NZ1 },
                new float[] { TX0, WZ0, NX0, TZ0 },
                new float[] { TX0, TZ0, TX1, TZ1 },
            };
            // The eight rectangles in kd tile the ground floor under the nave, tower and porch,
            // each laid as brick with its own collider.
            foreach (float[] q in kd)
            {
                // The visible floor top sits at -0.02, while its collider spans -0.3 to 0.08.
                brick.Box(V(q[0], -0.02f, q[1]), V(q[2], 0.08f, q[3]));
                BoxCol(root, "ground floor",
                    V(q[0], -0.3f, q[1]), V(q[2], 0.08f, q[3]));
            }
            // The apse floor uses the full lantFp trapezoid with the same -0.3 to 0.08 span as the
            // rectangles' colliders.
            Prism(brick, root, "ground floor apse", lantFp, -0.3f, 0.08f, true);

            // The pierced outer walls: ground windows and
            // the upper storeys' windows.
            float winSill = 1f, winW = 1f, winH = 1.3f;
            // Each opening below is {centre along the wall, width, bottom, top}. The frame and
            // glass code later reads o[0] ± o[1] / 2 for the sides and o[2]..o[3] for the height.
            float upSill = 0.9f, upW = 1.1f, upH = 1.3f;
            float pierce = 1.7f;
            List<float[]> seaGround = new List<float[]>();
            List<float[]> seaUpper = new List<float[]>();
            // The sea wall gets four ground windows at x -3, 1, 5 and 9, times S. Upper rows are
            // added only for a second and third storey, so storeys beyond the third get none here.
            // With H = 3 the second-storey row runs from 3.9 to 5.2.
            foreach (float wx in new float[] { -3f, 1f, 5f, 9f })
            {
                seaGround.Add(new float[] { wx, winW, winSill, winSill + winH });
                if (NS > 1) seaUpper.Add(new float[] { wx, upW, H + upSill, H + upSill + upH });
            }
            if (NS > 2)
                foreach (float wx in new float[] { -3f, 1f, 5f, 9f })
                    seaUpper.Add(new float[] { wx, upW, 2f * H + upSill, 2f * H + upSill + upH });
            // These lists are cleared before the walls append to them, so a rebuild does not carry
            // over old entries.
            _fortWins.Clear();
            _fortWinsGround.Clear();
            _shutterKeepOut.Clear();
            PiercedX(adobe, stone, glass, root, "sea wall", NX0, NX1, NZ0, 0f, RF,
                seaGround, seaUpper, pierce, 1f, _fortWins, _fortWinsGround);

            // The porch wall starts at TX1 because the tower takes the stretch west of it. It has
            // two ground windows, but three per upper storey.
            List<float[]> porchGround = new List<float[]>();
            List<float[]> porchUpper = new List<float[]>();
            foreach (float wx in new float[] { 4f, 8f })
                porchGround.Add(new float[] { wx, winW, winSill, winSill + winH });
            foreach (float wx in new float[] { 1f, 5f, 9f })
            {
                if (NS > 1) porchUpper.Add(new float[] { wx, upW, H + upSill, H + upSill + upH });
                if (NS > 2) porchUpper.Add(new float[] { wx, upW, 2f * H + upSill, 2f * H + upSill + upH });
            }
            PiercedX(adobe, stone, glass, root, "porch wall", TX1, NX1, NZ1, 0f, RF,
                porchGround, porchUpper, pierce, -1f, _fortWins, _fortWinsGround);

            List<float[]> westGround = new List<float[]>();
            // The west wall has one window column centred between NZ0 and TZ0. Unlike the sea and
            // porch walls, its loop adds a window on every upper storey, however many there are.
            westGround.Add(new float[] { (NZ0 + TZ0) * 0.5f, winW, winSill, winSill + winH });
            List<float[]> westUpper = new List<float[]>();
            for (int k = 1; k < NS; k++)
                westUpper.Add(new float[] { (NZ0 + TZ0) * 0.5f, upW, k * H + upSill, k * H + upSill + upH });
            PiercedZ(adobe, stone, glass, root, "west wall", NZ0 + 0.55f, TZ0, NX0, 0f, RF,
                westGround, westUpper, pierce, 1f, _fortWins, _fortWinsGround);

            // The two slanted apse walls are unpierced. The apse end gets empty opening lists and
            // null output lists, so it stays solid and adds no FortWin records.
            WallSeg(adobe, root, "apse wall", NX1, NZ0, AX, AZ0, 0f, RF, 0.55f, 0f, 1f);
            WallSeg(adobe, root, "apse wall", AX, AZ1, NX1, NZ1, 0f, RF, 0.55f, 0f, -1f);
            List<float[]> apseGround = new List<float[]>();
            List<float[]> apseUpper = new List<float[]>();
            PiercedZ(adobe, stone, glass, root, "apse end", AZ0, AZ1, AX, 0f, RF,
                apseGround, apseUpper, pierce, -1f, null, null);

            // floorboards over each storey
            for (int k = 1; k < NS; k++)
                FloorBoards(planks, beams, root, k * H, deckFp, true);

            // partition
            _partDoor = Vector3.zero;
            // The partition only exists with an upper storey and rises from H, so the ground floor
            // stays one open room. When it is absent, _partDoor stays zero.
            if (NS > 1)
            {
                float pcx = (NX0 + 0.55f + NX1) * 0.5f;
                // The partition is snapped to a 2.4 m grid that starts 1.2 m in from the west
                // wall's inner face. With that face at -8.45 and the nave centre at 2.0: (2.0 -
                // (-7.25)) / 2.4 = 3.85, which rounds to 4, giving -7.25 + 9.6 = 2.35.
                float pcol = NX0 + 0.55f + 1.2f
                    + 2.4f * Mathf.Round((pcx - (NX0 + 0.55f + 1.2f)) / 2.4f);
                float pzc = (NZ0 + 0.55f + NZ1 - 0.55f) * 0.5f;
                List<float[]> cpz = new List<float[]>();
                cpz.Add(new float[] { pzc, 1f, H, H + DoorH });
                WallZ(adobe, root, "partition", NZ0 + 0.55f, NZ1 - 0.55f,
                    pcol - 0.15f, pcol + 0.15f, H, RF - 0.42f, cpz);
                FrameZ(stone, root, cpz[0], pcol - 0.15f, pcol + 0.15f, false);
                _partDoor = V(pcol + 0.0425f, H + 0.1f, pzc - 0.5f + 0.025f);
            }

            // fireplaces, one per storey
            _fortFires.Clear();
            // One fireplace per storey sits against the apse end, centred between AZ0 and AZ1. It
            // stops 0.12 under the next floor, or at RF - 0.42 on the top storey. With NS = 2 and
            // H = 3 the spans are 0 to 2.88 and 3 to 5.58.
            for (int k = 0; k < NS; k++)
                Fireplace(palette, mortar, brick, stone, beams, root, AX - 0.55f, (AZ0 + AZ1) * 0.5f,
                    k * H, k + 1 < NS ? (k + 1) * H - 0.12f : RF - 0.42f, 300 + k);

            // roof deck and its planks
            stone.Box(V(NX0, RF - 0.3f, NZ0), V(NX1, RF, TZ0));
            stone.Box(V(TX1, RF - 0.3f, TZ0), V(NX1, RF, NZ1));
            // The deck's apse part is a prism on lantFp between the same heights as the two
            // rectangular stone slabs.
            Prism(stone, root, "roof deck apse", lantFp, RF - 0.3f, RF, true);
            // These colliders run to AX rather than NX1, so they also cover the x range of the
            // apse.
            BoxCol(root, "roof deck", V(NX0, RF - 0.3f, NZ0), V(AX, RF, TZ0));
            BoxCol(root, "roof deck", V(TX1, RF - 0.3f, TZ0), V(AX, RF, NZ1));
            FloorBoards(planks, beams, root, RF - 0.3f, deckFp, false);
            this.Cornice(stone, root, RF - 0.25f, RF - 0.05f, 0.15f);

            // parapets round the roof deck
            List<float[]> gunSpots = new List<float[]>();
            // Spots are collected from five of the six parapets; the one along the apse end passes
            // null. The two long runs pass 4 as the last argument and the rest 0. Placements are
            // only made when _battery is on, and their count goes into the final log.
            Parapet(stone, root, "parapet", NX0, NZ0, NX1, NZ0, RF, 0f, 1f, 1.45f, 2.1f, 0.9f, gunSpots, 0.45f, 4);
            Parapet(stone, root, "parapet", TX1, NZ1, NX1, NZ1, RF, 0f, -1f, 1.45f, 2.1f, 0.9f, gunSpots, 0.45f, 4);
            Parapet(stone, root, "parapet", NX0, TZ0, NX0, NZ0, RF, 1f, 0f, 1.45f, 2.1f, 0.9f, gunSpots, 0.45f, 0);
            Parapet(stone, root, "parapet", NX1, NZ0, AX, AZ0, RF, 0f, 1f, 1.45f, 2.1f, 0.9f, gunSpots, 0.45f, 0);
            Parapet(stone, root, "parapet", AX, AZ0, AX, AZ1, RF, -1f, 0f, 1.45f, 2.1f, 0.9f, null, 0.45f, 0);
            Parapet(stone, root, "parapet", AX, AZ1, NX1, NZ1, RF, 0f, -1f, 1.45f, 2.1f, 0.9f, gunSpots, 0.45f, 0);
            int guns = _battery.Value ? RoofBattery(stone, gunSpots) : 0;

            // The chimney rises 2.4 m above the roof deck over the fireplace stack, 0.8 deep
            // against the apse end.
            Chimney(palette, mortar, stone, root, AX - 0.55f - 0.8f, AX - 0.55f, (AZ0 + AZ1) * 0.5f,
                RF, RF + 2.4f, 310);
            try
            {
                // The fire effect is placed 0.5 m above the chimney top, at its centre. A failure
                // here is logged and the build carries on.
                FortFires(root, V(AX - 0.55f - 0.4f, RF + 2.4f + 0.5f, (AZ0 + AZ1) * 0.5f));
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the fort's fireplaces' fires - " + ex.Message + "\n" + ex.StackTrace);
            }

            // the tower
            float tx0 = TX0 + 0.55f, tx1 = TX1 - 0.55f, tz0 = TZ0 + 0.55f, tz1 = TZ1 - 0.55f;
            float doorW = 0.9f;
            float wallTop = TT - 0.08f;
            List<float[]> roofDoors = new List<float[]>();
            // The roof door sits in the south wall near the inner east corner, at the roof deck
            // level NS * H. It is also kept in _roofDoor.
            roofDoors.Add(new float[] { tx1 - doorW * 0.5f, 0.9f, NS * H, NS * H + DoorH });
            _roofDoor = roofDoors[0];
            // One archway per storey opens in the south wall toward the nave. Its opening is 1.9
            // wide, twice the 0.95 passed to Arch, and rises 1.4 + 0.95 + 0.18 = 2.53 from each
            // floor.
            float archX = tx1 - 0.1f - 0.95f;
            List<float[]> southOpenings = new List<float[]>(roofDoors);
            for (int k = 0; k < NS; k++)
                southOpenings.Add(new float[] { archX, 1.9f, k * H, k * H + 1.4f + 0.95f + 0.18f });
            List<float[]> southWins = new List<float[]>();
            // A south window exists only with at most two storeys, and only if its top clears the
            // wall top by 0.4. With H = 3 and NS = 2, wallTop is 14.92 and the window spans 10 to
            // 11.2, so it fits.
            if (NS <= 2)
            {
                float sy = 3f * H + 1f;
                if (sy + 1.2f < wallTop - 0.4f)
                    southWins.Add(new float[] { (TX0 + TX1) * 0.5f, 0.8f, sy, sy + 1.2f });
            }
            southOpenings.AddRange(southWins);

            List<float[]> eastWins = new List<float[]>();
            List<float[]> westWins = new List<float[]>();
            List<float[]> northWins = new List<float[]>();
            // eastZ centres the east windows between the porch wall's face plus 0.15 and the
            // room's north side minus 0.15.
            float eastZ = (NZ1 + 0.15f + (tz1 - 0.15f)) * 0.5f;
            TowerStair stair = TowerStairPlan(tx0, tx1, tz0, tz1, H);
            // TT is NS * H + 3H, so levels comes to NS + 3. With NS = 2 there are 5 levels, and
            // the loop tries landings 1 to 3.
            int levels = Mathf.Max(1, Mathf.RoundToInt(TT / H));
            List<string> leftOut = new List<string>();
            for (int lv = 1; lv < levels - 1; lv++)
            {
                // Each stair window sits 0.65 above its landing's height on that level.
                float ly = lv * H + stair.lh + 0.65f;
                float[] win = { eastZ, 0.8f, ly, ly + 1f };
                // A window is skipped if it would come within 0.4 m of the wall top, or if its
                // frame would sit below the porch ridge plus 0.1 m.
                if (ly + 1f >= wallTop - 0.4f || ly - 0.12f < PRidge + 0.1f) continue;
                // StairFrameClear rejects windows whose frames would meet the stair. Rejected ones
                // are named in leftOut for the stair log.
                if (StairFrameClear(win, stair, tz0, tz1, H, levels)) eastWins.Add(win);
                else leftOut.Add("the stair window over landing " + lv);
            }
            // The top room's window: with 5 levels and H = 3 it spans 13 to 14.2, under wallTop -
            // 0.4 = 14.52.
            float topY = (levels - 1) * H + 1f;
            float[] topWin = { eastZ, 0.8f, topY, topY + 1.2f };
            if (topY + 1.2f < wallTop - 0.4f)
            {
                bool clash = false;
                // The top window is dropped if it overlaps an earlier east window both along the
                // wall (with a 0.4 m gap) and in height (each frame padded by 0.26 m).
                foreach (float[] o in eastWins)
                    if (Mathf.Abs(o[0] - topWin[0]) < (o[1] + topWin[1]) * 0.5f + 0.4f
                        && topWin[2] - 0.12f < o[3] + 0.26f + 0.02f
                        && topWin[3] + 0.26f > o[2] - 0.12f - 0.02f)
                        clash = true;
                if (!clash && StairFrameClear(topWin, stair, tz0, tz1, H, levels)) eastWins.Add(topWin);
                else leftOut.Add("the top room's east window");
            }
            // A low east window near the south end over the roof deck, only with at most two
            // storeys and only if it clears the wall top.
            if (NS <= 2 && 2f * H + 2.2f < wallTop - 0.4f)
            {
                float[] lowWin = { tz0 + 0.6f, 0.8f, 2f * H + 1f, 2f * H + 2.2f };
                if (StairFrameClear(lowWin, stair, tz0, tz1, H, levels)) eastWins.Add(lowWin);
                else leftOut.Add("the low east window over the roof deck");
            }
            // West windows go on levels 2 and 4, the upper one shifted 0.4 along the wall. With NS
            // = 1, TT is 4H, so the level-4 window at 4H + 1 fails the wall-top test.
            foreach (int lv in new int[] { 2, 4 })
            {
                float wy = lv * H + 1f;
                if (wy + 1.2f < wallTop - 0.4f)
                    westWins.Add(new float[] { (tz0 + tz1) * 0.5f + (lv == 4 ? 0.4f : 0f), 0.8f, wy, wy + 1.2f });
            }

            // The south wall takes the roof door, the archways and any south window as openings.
            // The door frame is built with false and window frames with true. plane 0.275 is half
            // the 0.55 wall thickness.
            WallX(adobe, root, "tower wall", TX0, TX1, TZ0, TZ0 + 0.55f, 0f, wallTop, southOpenings);
            foreach (float[] o in roofDoors) FrameX(stone, root, o, TZ0, TZ0 + 0.55f, false);
            foreach (float[] o in southWins)
            {
                FrameX(stone, root, o, TZ0, TZ0 + 0.55f, true);
                _fortWins.Add(new FortWin { alongX = true, outer = TZ0, inSign = 1f, plane = 0.275f, o = o, @where = "tower south" });
            }
            for (int k = 0; k < NS; k++)
                Arch(adobe, stone, root, archX, 0.95f, k * H, 1.4f, TZ0, TZ0 + 0.55f);
            WallX(adobe, root, "tower wall", TX0, TX1, TZ1 - 0.55f, TZ1, 0f, wallTop, northWins);
            foreach (float[] o in northWins) FrameX(stone, root, o, TZ1 - 0.55f, TZ1, true);
            // The front door is cut into the west wall alongside the west windows, from floor
            // level up to DoorH.
            float[] frontDoor = { FrontDoorZ, 1f, 0f, DoorH };
            List<float[]> westOpenings = new List<float[]>(westWins) { frontDoor };
            WallZ(adobe, root, "tower wall", TZ0 + 0.55f, TZ1 - 0.55f, TX0, TX0 + 0.55f, 0f, wallTop, westOpenings);
            foreach (float[] o in westWins) FrameZ(stone, root, o, TX0, TX0 + 0.55f, true);
            FrameZ(stone, root, frontDoor, TX0, TX0 + 0.55f, false);
            // The east windows' FortWin records carry inSign -1, since the room lies toward
            // smaller x from TX1. The west ones carry +1 from TX0.
            WallZ(adobe, root, "tower wall", TZ0 + 0.55f, TZ1 - 0.55f, TX1 - 0.55f, TX1, 0f, wallTop, eastWins);
            foreach (float[] o in eastWins) FrameZ(stone, root, o, TX1 - 0.55f, TX1, true);
            foreach (float[] o in eastWins)
                _fortWins.Add(new FortWin { alongX = false, outer = TX1, inSign = -1f, plane = 0.275f, o = o, @where = "tower east" });
            foreach (float[] o in westWins)
                _fortWins.Add(new FortWin { alongX = false, outer = TX0, inSign = 1f, plane = 0.275f, o = o, @where = "tower west" });
            foreach (float[] o in northWins)
                glass.Box(V(o[0] - o[1] * 0.5f + 0.005f, o[2] + 0.005f, TZ1 - 0.275f - 0.02f),
                    V(o[0] + o[1] * 0.5f - 0.005f, o[3] - 0.005f, TZ1 - 0.275f + 0.02f));

            // TowerInside builds the stair and floors from the plan worked out above, and returns
            // the number of flights reported in both logs.
            int flights = TowerInside(planks, beams, timber, root, tx0, tx1, tz0, tz1, H, TT, MadeTimber, stair);
            // The stair's slope is atan2(riser, going) in degrees. For example, risers of 0.2 and
            // goings of 0.25 give about 39.
            Logger.LogInfo("CalvoTix: the tower's stair (0.35.4, r790) - each storey a turning stair, risers "
                + stair.r.ToString("F3") + " m and goings " + stair.g.ToString("F2") + " m ("
                + (Mathf.Atan2(stair.r, stair.g) * Mathf.Rad2Deg).ToString("F0")
                + " degrees; the old straight flight 0.250 by 0.325, 38): "
                + stair.n1 + " risers up the north wall ("
                + (stair.n1 * stair.g).ToString("F2")
                + " m of run, its top tread at the landing's height) to a "
                + stair.w.ToString("F2") + " m square landing "
                + stair.lh.ToString("F2") + " m up in the north-east corner, then "
                + stair.n2 + " risers on along the east wall ("
                + (stair.n2 * stair.g).ToString("F2")
                + " m, its top tread level with the floor above), "
                + stair.w.ToString("F2") + " m wide; "
                + stair.clearFoot.ToString("F2")
                + " m of open floor in front of the foot (to the west wall; the front door's edge "
                + Vector2.Distance(new Vector2(stair.xFoot, stair.zLand),
                    new Vector2(tx0, Mathf.Min(stair.zLand, 2.2f))).ToString("F2")
                + " m from the foot's corner) and "
                + stair.clearHead.ToString("F2")
                + " m at the head (to the south wall, the archway and the roof door there; "
                + (stair.clearHead + stair.g).ToString("F2")
                + " with the top tread); the floor above open over it from "
                + (stair.xOpen - stair.xFoot).ToString("F2")
                + " m along; a rail up its open side and round each floor's opening; "
                + flights + " flights in a room "
                + (tx1 - tx0).ToString("F2") + " by " + (tz1 - tz0).ToString("F2")
                + " m; east windows at "
                + string.Join(", ", eastWins.ConvertAll(o =>
                    "z " + o[0].ToString("F2") + " y " + o[2].ToString("F2") + "-" + o[3].ToString("F2")).ToArray())
                + (leftOut.Count > 0 ? "; LEFT OUT (would meet the stair): " + string.Join(", ", leftOut.ToArray()) : "")
                + ".");

            // Windows starting above TT - H lie in the top room. Their positions along the wall
            // are passed to TowerTop.
            List<float> topWinZ = new List<float>();
            foreach (float[] o in eastWins) if (o[2] > TT - H) topWinZ.Add(o[0]);
            foreach (float[] o in westWins) if (o[2] > TT - H) topWinZ.Add(o[0]);
            TowerTop(planks, beams, timber, root, TT, Overhang, tx0, tx1, tz0, tz1, topWinZ);

            // The lantern sits 0.2 east of the room's centre. Its yaw is the angle, in radians
            // from Atan2, toward a point near the inner south-west corner. Lantern returns a
            // height that the final log reports plus 1.6.
            float lanX = (tx0 + tx1) * 0.5f + 0.2f;
            float lanZ = (tz0 + tz1) * 0.5f;
            float lanYaw = Mathf.Atan2(tz0 + 0.5f - lanZ, tx0 + 1.45f - lanX);
            float lanternY = Lantern(stone, timber, glass, tiles, root, sh, lanX, lanZ, lanYaw, TT);

            // the porch: columns and beams
            float colIn = 0.6f;
            // Along the front, the column line at PZ1 - colIn is split into four equal gaps,
            // giving five columns; the +0.01 absorbs float drift in the loop. The west line then
            // adds three more, stepping back in thirds without repeating the corner column.
            List<Vector2> cols = new List<Vector2>();
            for (float cx = WX0 + colIn; cx <= PX1 - colIn + 0.01f; cx += (PX1 - WX0 - 2f * colIn) / 4f)
                cols.Add(new Vector2(cx, PZ1 - colIn));
            for (float cz = PZ1 - colIn - (PZ1 - WZ0 - 2f * colIn) / 3f; cz >= WZ0 + colIn - 0.01f;
                cz -= (PZ1 - WZ0 - 2f * colIn) / 3f)
                cols.Add(new Vector2(WX0 + colIn, cz));
            foreach (Vector2 c in cols)
            {
                stone.Box(V(c.x - 0.22f, 0f, c.y - 0.22f), V(c.x + 0.22f, 2.3f, c.y + 0.22f));
                BoxCol(root, "column", V(c.x - 0.22f, 0f, c.y - 0.22f), V(c.x + 0.22f, 2.3f, c.y + 0.22f));
            }
            // Beams run over both column lines at 2.3 to 2.62, but only the front beam gets a
            // collider.
            beams.Box(V(WX0 + colIn - 0.24f, 2.3f, PZ1 - colIn - 0.24f), V(PX1 + 0.2f, 2.6200001f, PZ1 - colIn + 0.24f));
            beams.Box(V(WX0 + colIn - 0.24f, 2.3f, WZ0 - 0.2f), V(WX0 + colIn + 0.24f, 2.6200001f, PZ1 - colIn - 0.24f));
            BoxCol(root, "beam", V(WX0 + colIn - 0.24f, 2.3f, PZ1 - colIn - 0.24f), V(PX1 + 0.2f, 2.6200001f, PZ1 - colIn + 0.24f));

            // the porch roof: rafters, ramps, tiles
            float overhang = 0.4f;
            RoofGrid(tiles, beams, root, overhang);
            float eaveX = WX0 - overhang;
            float eaveZ = PZ1 + overhang;
            // The roof has two slopes meeting at a hip. sNE is the fall per metre going +z from
            // the ridge at NZ1 to the eave, and sW the fall per metre going -x from NX0 to the
            // eave. For example, a 0.8 m fall over 8 m gives 0.1.
            float sNE = (PRidge - PEave) / (eaveZ - NZ1);
            float sW = (PRidge - PEave) / (NX0 - eaveX);
            // Rafters run every 1.2 m along x. West of NX0 their upper end follows the hip line
            // outward, and across the tower they start no nearer than TZ1. Any rafter left under
            // 0.4 m long is skipped.
            for (float px = eaveX + 0.6f; px < PX1; px += 1.2f)
            {
                float pz = px >= NX0 ? NZ1 : NZ1 + (NX0 - px) * (eaveZ - NZ1) / (NX0 - eaveX);
                if (px > TX0 - 0.1f && px < TX1 + 0.1f) pz = Mathf.Max(pz, TZ1);
                // Rafters shorter than 0.4 m are skipped.
                if (pz > eaveZ - 0.4f) continue;
                float yTop = PRidge - (pz - NZ1) * sNE - 0.26f;
                float yEnd = PRidge - (eaveZ + 0.2f - NZ1) * sNE - 0.26f;
                beams.Sheet(V(px - 0.08f, yTop, pz), V(px - 0.08f, yEnd, eaveZ + 0.2f),
                    V(px + 0.08f, yEnd, eaveZ + 0.2f), V(px + 0.08f, yTop, pz), 0.2f);
            }
            // The same for the west slope, stepping along z: the hip line moves the start west
            // past NZ1, and the tower limits it to TX0.
            for (float pz = WZ0 + 0.4f; pz < eaveZ - 0.4f; pz += 1.2f)
            {
                float px = pz <= NZ1 ? NX0 : NX0 - (pz - NZ1) * (NX0 - eaveX) / (eaveZ - NZ1);
                if (pz > TZ0 - 0.1f && pz < TZ1 + 0.1f) px = Mathf.Min(px, TX0);
                if (px < eaveX + 0.4f) continue;
                float yTop = PRidge - (NX0 - px) * sW - 0.26f;
                float yEnd = PRidge - (NX0 - (eaveX - 0.2f)) * sW - 0.26f;
                beams.Sheet(V(px, yTop, pz - 0.08f), V(eaveX - 0.2f, yEnd, pz - 0.08f),
                    V(eaveX - 0.2f, yEnd, pz + 0.08f), V(px, yTop, pz + 0.08f), 0.2f);
            }
            // Five ramps cover the roof. Three lie on the south slope, west of, over and east of
            // the tower; the one over the tower starts lower, where the slope meets TZ1. The other
            // two lie on the west slope.
            Ramp(root, "porch roof", V((eaveX + TX0) * 0.5f, PEave, eaveZ), V((eaveX + TX0) * 0.5f, PRidge, NZ1),
                Vector3.right, TX0 - eaveX, 0.08f);
            Ramp(root, "porch roof", V((TX0 + TX1) * 0.5f, PEave, eaveZ), V((TX0 + TX1) * 0.5f, PRidge - (TZ1 - NZ1) * sNE, TZ1),
                Vector3.right, TX1 - TX0, 0.08f);
            Ramp(root, "porch roof", V((TX1 + PX1 + overhang) * 0.5f, PEave, eaveZ), V((TX1 + PX1 + overhang) * 0.5f, PRidge, NZ1),
                Vector3.right, PX1 + overhang - TX1, 0.08f);
            Ramp(root, "porch roof", V(eaveX, PEave, (WZ0 - overhang + TZ0) * 0.5f), V(NX0, PRidge, (WZ0 - overhang + TZ0) * 0.5f),
                Vector3.forward, TZ0 - (WZ0 - overhang), 0.08f);
            Ramp(root, "porch roof", V(eaveX, PEave, (TZ0 + NZ1) * 0.5f), V(TX0, PRidge - (NX0 - TX0) * sW, (TZ0 + NZ1) * 0.5f),
                Vector3.forward, NZ1 - TZ0, 0.08f);
            // The roof surface is the lower of the two slope planes, which is what forms the hip
            // where they meet.
            Func<float, float, float> roofH = (rx, rz) =>
                Mathf.Min(PRidge - (rz - NZ1) * sNE, PRidge - (NX0 - rx) * sW);
            // Tile rows go every 0.5 m. Each starts on the hip line, via the ratio sW / sNE, or at
            // the tower wall, and runs down to the eave at 2.76. Rows that would start within 0.15
            // of the eave are dropped.
            for (float lx = eaveX + 0.25f; lx < PX1 + overhang; lx += 0.5f)
            {
                float lz = lx >= NX0 ? NZ1 : NZ1 + (NX0 - lx) * sW / sNE;
                if (lx > TX0 - 0.05f && lx < TX1 + 0.05f) lz = Mathf.Max(lz, TZ1);
                if (lz > eaveZ - 0.15f) continue;
                tiles.Log(V(lx, roofH(lx, lz) + 0.06f, lz), V(lx, 2.76f, eaveZ), 0.07f, 6);
            }
            for (float lz = WZ0 - overhang + 0.25f; lz < eaveZ; lz += 0.5f)
            {
                float lx = lz <= NZ1 ? NX0 : NX0 - (lz - NZ1) * sNE / sW;
                if (lz > TZ0 - 0.05f && lz < TZ1 + 0.05f) lx = Mathf.Min(lx, TX0);
                if (lx < eaveX + 0.15f) continue;
                tiles.Log(V(lx, roofH(lx, lz) + 0.06f, lz), V(eaveX, 2.76f, lz), 0.07f, 6);
            }
            // Ridge caps are split into pieces of at most 0.3 m that each follow roofH, so a cap
            // crossing the hip bends with the roof. A 1 m run gives 4 pieces.
            Action<Vector2, Vector2> ridge = (from, to) =>
            {
                int nSeg = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / 0.3f));
                for (int seg = 0; seg < nSeg; seg++)
                {
                    Vector2 pa = Vector2.Lerp(from, to, (float)seg / nSeg);
                    Vector2 pb = Vector2.Lerp(from, to, (float)(seg + 1) / nSeg);
                    tiles.Log(V(pa.x, roofH(pa.x, pa.y) + 0.08f, pa.y), V(pb.x, roofH(pb.x, pb.y) + 0.08f, pb.y), 0.085f, 6);
                }
            };
            ridge(new Vector2(TX1, NZ1 + 0.02f), new Vector2(PX1 + overhang, NZ1 + 0.02f));
            ridge(new Vector2(NX0 - 0.02f, WZ0 - overhang), new Vector2(NX0 - 0.02f, TZ0));
            ridge(new Vector2(TX0, TZ1 + 0.02f), new Vector2(TX1, TZ1 + 0.02f));
            ridge(new Vector2(TX0 - 0.02f, TZ0), new Vector2(TX0 - 0.02f, TZ1));
            // hipT is how far along the hip diagonal the tower reaches. The hip cap runs from
            // there to the eave corner, and is skipped when the tower covers nearly all of it.
            float hipT = Mathf.Clamp01(Mathf.Min((NX0 - TX0) / (NX0 - eaveX), (TZ1 - NZ1) / (eaveZ - NZ1)));
            Vector2 hipStart = new Vector2(NX0 + hipT * (eaveX - NX0), NZ1 + hipT * (eaveZ - NZ1));
            if (hipT < 0.98f) ridge(hipStart, new Vector2(eaveX, eaveZ));

            // steps down to the beach from the porch
            int steps = 0;
            float drop = 0f;
            // Treads step 0.3 m out and 0.19 m down until one lies at or below the ground plus
            // 0.05, up to 40. If the ground there is -0.5, the third tread at -0.57 stops the loop
            // with 3 steps.
            for (int st = 1; st <= 40; st++)
            {
                float gnd = Ground(-2f, PZ1 + br + st * 0.3f + 0.15f);
                steps = st;
                drop = -st * 0.19f;
                if (drop <= gnd + 0.05f) break;
            }
            // Steps are only built when the ground just past the platform lies more than 0.25
            // below it. Each box reaches 1.5 below the lowest tread, and a ramp collider lies over
            // the flight.
            if (steps > 0 && Ground(-2f, PZ1 + br + 0.45f) < -0.25f)
            {
                float rise = -drop / steps;
                for (int st = 1; st <= steps; st++)
                    stone.Box(V(-2.9f, drop - 1.5f, PZ1 + br + (st - 1) * 0.3f - 0.01f),
                        V(-1.1f, -st * rise, PZ1 + br + st * 0.3f));
                Ramp(root, "steps", V(-2f, drop, PZ1 + br + steps * 0.3f + 0.25f), V(-2f, 0f, PZ1 + br),
                    Vector3.right, 1.8f, 0.3f);
            }
            else steps = 0;
            // The path starts 0.6 m past the last tread, or past the platform edge when there are
            // no steps.
            _pathStart = V(-2f, 0f, PZ1 + br + steps * 0.3f + 0.6f);

            // steps down on the west, outside the front door
            float westEdge = WX0 - br;
            int westSteps = 0;
            float westDrop = 0f;
            // The same search westward from the platform edge at the front door's z. These boxes
            // span z 0.8 to 2.6, the 1.8 width of their ramp.
            for (int st = 1; st <= 40; st++)
            {
                float gnd = Ground(westEdge - st * 0.3f - 0.15f, FrontDoorZ);
                westSteps = st;
                westDrop = -st * 0.19f;
                if (westDrop <= gnd + 0.05f) break;
            }
            if (westSteps > 0 && Ground(westEdge - 0.45f, FrontDoorZ) < -0.25f)
            {
                float rise = -westDrop / westSteps;
                for (int st = 1; st <= westSteps; st++)
                    stone.Box(V(westEdge - st * 0.3f, westDrop - 1.5f, 0.8000001f),
                        V(westEdge - (st - 1) * 0.3f + 0.01f, -st * rise, 2.6f));
                Ramp(root, "west steps", V(westEdge - westSteps * 0.3f - 0.25f, westDrop, FrontDoorZ), V(westEdge, 0f, FrontDoorZ),
                    Vector3.forward, 1.8f, 0.3f);
            }
            else westSteps = 0;
            _westStart = V(westEdge - westSteps * 0.3f - 0.6f, 0f, FrontDoorZ);

            // PorchWall is told whether beach steps were built.
            PorchWall(stone, root, br, steps > 0);
            try
            {
                Greenery(root, sh, beams);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the greenery - " + ex.Message);
            }

            // Make runs only after every geometry call has fed its Mb.
            adobe.Make(root, "adobe", MadeMud);
            stone.Make(root, "stone", MadeStone);
            brick.Make(root, "brick", MadeBrick);
            tiles.Make(root, "tiles", MadeTiles);
            mortar.Make(root, "mortar", MadeFlag);
            for (int i = 0; i < palette.Length; i++)
                palette[i].Make(root, "stone blocks " + i, walls[i]);
            planks.Make(root, "boards", MadeBoards);
            beams.Make(root, "beams", MadeTimber);
            timber.Make(root, "posts", MadeTimber);
            glass.Make(root, "glass", MadeGlass);
            // Parts found by these names under root stop casting shadows. A missing part is
            // skipped.
            foreach (string part in new string[] { "glass", "lamp", "coals" })
            {
                Transform pt = root.Find(part);
                Renderer rend = pt != null ? pt.GetComponent<Renderer>() : null;
                if (rend != null) rend.shadowCastingMode = ShadowCastingMode.Off;
            }
            Doors(root, MadeTimber);
            // _farmSh is filled here only if still unset, then set to sh again after the sign in
            // any case.
            if (_farmSh == null) _farmSh = sh;
            try
            {
                // FeyWood may return null; the fortress's own timber and boards then stand in.
                Logger.LogInfo("CalvoTix: " + FortUpperWindows(root,
                    FeyWood("oak_beam.jpg") ?? MadeTimber, FeyWood("oak_boards.jpg") ?? MadeBoards, MadeGlass) + ".");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the fort's upstairs windows - " + ex.Message + "\n" + ex.StackTrace);
            }
            // The sign is built only when _estate is on. A failure is logged without stopping the
            // build.
            if (_estate.Value)
            {
                try
                {
                    BuildSign(root, sh, MadeTimber, MadeBoards);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("CalvoTix: the sign - " + ex.Message);
                }
            }
            _farmSh = sh;
            _farmTimber = MadeTimber;
            _farmBoards = MadeBoards;
            _sfSh = sh;
            _sfTimber = MadeTimber;
            _sfBoards = MadeBoards;
            _sfStone = MadeStone;
            // Interior volumes: the nave inside its walls from 0.1 up to just under the roof deck,
            // and the tower room from 0.6 south of TZ0 up to just under its platform.
            Interior(root, "interior nave", V(NX0 + 0.55f, 0.1f, NZ0 + 0.55f), V(AX - 0.55f, RF - 0.35f, NZ1 - 0.55f));
            Interior(root, "interior tower", V(TX0 + 0.55f, 0.1f, TZ0 - 0.6f), V(TX1 - 0.55f, TT - 0.2f, TZ1 - 0.55f));
            // The halo is made on the island itself, not under root.
            MakeHalo(island);
            // The summary log reports the scale as a percentage (S = 1.2 prints 120%) along with
            // the ground range, the lift and the key heights and counts.
            Logger.LogInfo("CalvoTix: built on the south-east tip at " + (S * 100f).ToString("F0")
                + "% - the ground under it lies from " + minG.ToString("F1") + " to " + maxG.ToString("F1")
                + " m (island frame), the platform's top at " + lift.ToString("F1")
                + "; nave " + (AX - NX0).ToString("F1") + " m long, " + NS + " storey(s) of " + H.ToString("F1")
                + " m, fortress roof at " + RF.ToString("F1") + " m with " + guns
                + " gun placement(s), porch roof " + PEave.ToString("F1") + " to " + PRidge.ToString("F1")
                + " m, tower platform at " + TT.ToString("F1") + " m (" + flights
                + " flights), lantern roof at " + (lanternY + 1.6f).ToString("F1") + " m, " + steps
                + " step(s) down to the beach from the porch, " + westSteps
                + " west step(s) down to the ridge outside the front door.");
        }
    }
}
