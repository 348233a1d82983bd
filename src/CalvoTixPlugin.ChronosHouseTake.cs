/*
 * Builds a two-house building in the scene out of faces taken from the town's merged meshes, then
 * copies a tent into the yard and moves a tree and a bush. ChTake finds the inn and an
 * 'ita_building_1' by name, reads their faces through ChRun, and sets the second house inside the
 * first. It then carves openings in both houses, hangs the doors and copies the plants, with
 * everything parented under one build root. ChTent and ChMoveGreen run last and place their copies
 * through ChWholeCopy in the frame's coordinates. State is shared through fields: the frame, the
 * build holder, the door leaf and frame faces, the window faces and the hidden meshes. The UV
 * helpers at the end map house-local points onto paint atlas coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Chronos house: the inn's walls, its inside and its inside door, and the town's
        /// 'ita_building_1', taken from the scene's merged paint meshes. The second house is set
        /// against the first, the window rings and the ways through the party wall are cut, the
        /// doors are hung (a sale board on the front door while the house is unbought), the wall
        /// plants copied, and the tent and the green moved. Returns what was made, with warnings.
        /// </summary>
        private string ChTake(Transform scen)
        {
            // The frame is read once, and every placement below is made in its local space: the
            // build root, the tent and the moved greens.
            Transform frame = _chFrame;
            var made = new List<string>();
            // Non-fatal problems gather here. If a face run fails they become the exception text;
            // otherwise they are added to the returned summary.
            var wary = new List<string>();
            // Children are found by exact name, so a renamed inn makes this throw before anything
            // is built.
            Transform innPiece = scen.Find("ita_building_3 (3) (inn)");
            if (innPiece == null) throw new Exception("the inn ('ita_building_3 (3) (inn)') was not found");
            Transform innHouse = innPiece.Find("ita_building_3 (3) (inn) (1)");
            Transform innDoor = innPiece.Find("ita_building_3 (3) (inn) (3)");
            Transform fortHall = innPiece.Find("ita_building_3");
            Transform fortOuter = null;
            // The first direct child whose name starts with 'ita_building_1' and whose shared mesh
            // is named exactly that is taken. Children with another mesh or no MeshFilter are
            // skipped.
            foreach (Transform t in scen)
            {
                if (t != null && t.name.StartsWith("ita_building_1") && t.GetComponent<MeshFilter>() != null
                    && t.GetComponent<MeshFilter>().sharedMesh != null
                    && t.GetComponent<MeshFilter>().sharedMesh.name == "ita_building_1") { fortOuter = t; break; }
            }
            // Each flag in the message is True for a piece that was found and False for one that
            // is missing. fortHall is optional here and is only checked before the plants.
            if (innHouse == null || innDoor == null || fortOuter == null)
                throw new Exception("a piece is missing (the inn's inside " + (innHouse != null) + ", its inside door " + (innDoor != null) + ", an 'ita_building_1' " + (fortOuter != null) + ")");
            // All four runs read the same merged paint meshes. The material is passed by ref so
            // that a run can fill it in.
            List<ChMerged> innColours = ChMergedOf(scen, "buildings_M_paint");
            Material paint = null;
            List<List<SnPv>> houseWalls = ChRun(innColours, innPiece, 1705, ref paint, wary);
            List<List<SnPv>> houseInside = ChRun(innColours, innHouse, 573, ref paint, wary);
            List<List<SnPv>> houseFront = ChRun(innColours, innDoor, 242, ref paint, wary);
            List<List<SnPv>> fortHouse = ChRun(innColours, fortOuter, 1342, ref paint, wary);
            // A null run or an unset material aborts with the collected warnings before any
            // GameObject is created.
            if (houseWalls == null || houseInside == null || houseFront == null || fortHouse == null || paint == null)
                throw new Exception(string.Join("; ", wary.ToArray()));
            // The paint and the wood spot are kept in fields for use outside this method.
            _chPaint = paint;
            _chWoodSpot = SnSpot(paint, new Vector2(0.578f, 0.777f), "chronos house wood (the Fort house's beams)");
            // Every later object is parented under this root, so destroying it removes the whole
            // build.
            var build = new GameObject("Sailwind Farming (Chronos house, both houses)");
            build.transform.SetParent(scen, false);
            build.transform.position = frame.position;
            build.transform.rotation = frame.rotation;
            build.transform.localScale = Vector3.one;
            // The holder is set before the try block so ChMoveGreen can parent the moved greens
            // under it.
            _chBuiltHolder = build.transform;
            // Any exception from here on destroys the partial build and rethrows, leaving _chBuilt
            // null.
            try
            {
            Transform house = new GameObject("first house").transform;
            house.SetParent(build.transform, false);
            house.localPosition = ChShell(0f, 0f, 0f, _chHy);
            house.localRotation = ChTurn(ChFHouseQ);
            Transform fortHouseT = new GameObject("second house").transform;
            fortHouseT.SetParent(house, false);
            // The neighbour's offset is rotated into the first house's frame, where z is height.
            // Zeroing z puts both houses on one base: a mapped offset of (2, 8, 0.3) becomes (2,
            // 8, 0).
            Vector3 fortR = Quaternion.Inverse(ChFHouseQ) * (ChFNeighP - ChFHouseP);
            fortR.z = 0f;
            fortHouseT.localPosition = fortR;
            fortHouseT.localRotation = Quaternion.Inverse(ChFHouseQ) * ChFNeighQ;
            _chH = house;
            _chN = fortHouseT;
            // fortT holds the second house's placement inside the first. It moves the second
            // house's faces and carries regions written in its own coordinates into the first
            // house's.
            Matrix4x4 fortT = Matrix4x4.TRS(fortHouseT.localPosition, fortHouseT.localRotation, Vector3.one);
            // The front door's leaf and its handle, taken out of the inside door piece
            List<List<SnPv>> leaf = ChTakeBox(houseFront, new Vector3(-0.66f, -1.245f, 0.04f), new Vector3(0.64f, -1.15f, 2.19f));
            // nleaf separates the leaf's face count from the handle's in the report.
            int nleaf = leaf.Count;
            leaf.AddRange(ChTakeBox(houseFront, new Vector3(-0.5f, -1.345f, 0.73f), new Vector3(-0.27f, -1.225f, 0.98f)));
            // These copies are kept in fields. The front door and the party-wall doors reuse the
            // leaf, and _chFrameL is copied for each party-wall door frame below.
            _chLeafL.Clear(); _chLeafL.AddRange(leaf);
            _chFrameL.Clear(); _chFrameL.AddRange(houseFront);
            made.Add("the inn's inside door in parts (leaf " + nleaf + ", handle " + (leaf.Count - nleaf) + ", frame " + houseFront.Count + " faces; measured 30, 106, 106)");
            // The inside faces over the view window, kept apart for each of its two heights
            _chWinG.Clear(); _chWinU.Clear();
            // A face joins a window list only when every vertex lies in the x slab 3.82 to 3.97
            // and y -0.09 to 1.2. z must be 0.5 to 2.19 for the ground floor and 3.5 to 4.69 for
            // the upper floor.
            foreach (List<SnPv> f in houseInside)
            {
                bool outG = true, outU = true;
                // Both flags start true and are ANDed per vertex, so a single vertex outside
                // clears them.
                foreach (SnPv pv in f) { SnPv q = pv; bool owin = q.p.x > 3.82f && q.p.x < 3.97f && q.p.y > -0.09f && q.p.y < 1.2f; outG &= owin && q.p.z > 0.5f && q.p.z < 2.19f; outU &= owin && q.p.z > 3.5f && q.p.z < 4.69f; }
                // Copies are stored, so houseInside itself keeps these faces.
                if (outG) _chWinG.Add(new List<SnPv>(f));
                else if (outU) _chWinU.Add(new List<SnPv>(f));
            }
            // The plaster ring round each window, on both floors
            int wint = 0;
            // The sign of wn[0] picks the east slab (3.82 to 3.97) or the west slab (-3.98 to
            // -3.83), and wn[1] is the window's y centre with a 1.28-wide box. For wn = {1, 5} and
            // side 0 the box is (3.82, 4.36, 0.5) to (3.97, 5.64, 2.19).
            foreach (float[] wn in ChWin1)
            {
                for (int side = 0; side < 2; side++)
                    wint += ChTakeBox(houseInside, new Vector3(wn[0] > 0f ? 3.82f : -3.98f, wn[1] - 0.64f, side == 0 ? 0.5f : 3.5f), new Vector3(wn[0] > 0f ? 3.97f : -3.83f, wn[1] + 0.64f, side == 0 ? 2.19f : 4.69f)).Count;
            }
            // The expected count is only written into the text for comparison. Nothing checks it.
            made.Add(wint + " face(s) of the first house's plaster window rings taken out (10 windows of 8: 80)");
            // The second house's own door leaf and its handle
            List<List<SnPv>> etLeaf = ChTakeBox(fortHouse, new Vector3(-0.66f, -1.02f, 0.04f), new Vector3(0.65f, -0.93f, 2.19f));
            int netLeaf = etLeaf.Count;
            etLeaf.AddRange(ChTakeBox(fortHouse, new Vector3(-0.5f, -1.13f, 0.73f), new Vector3(-0.27f, -1f, 0.98f)));
            // narrow scales only x. It is applied before fortT, so the faces are narrowed in the
            // second house's own frame and then placed.
            Matrix4x4 narrow = Matrix4x4.Scale(new Vector3(ChNeighWide, 1f, 1f));
            // From here on fortHouse is in the first house's coordinates. etLeaf stays unmoved for
            // ChHang under fortHouseT.
            ChMove(fortHouse, fortT * narrow);
            made.Add("the second house's own door leaf (" + netLeaf + " + " + (etLeaf.Count - netLeaf) + " faces; measured 38 and 106)");
            // Where the second house stands in the first, the first house's faces are cut away
            float slope = 0.41189927f;
            // The region is seven Vector4 planes in the second house's frame, the last two
            // mirrored in x by the sign of slope. ChRegIn carries it through fortT so it can cut
            // the first house's faces.
            SnReg innWall = ChRegIn(ChReg(new Vector4[]
            {
                new Vector4(1f, 0f, 0f, -3.596f), new Vector4(-1f, 0f, 0f, -3.596f), new Vector4(0f, -1f, 0f, -0.996f),
                new Vector4(0f, 1f, 0f, -12.956f), new Vector4(0f, 0f, -1f, -3f), new Vector4(slope, 0f, 1f, -6.456f),
                new Vector4(-slope, 0f, 1f, -6.456f)
            }), fortT);
            // This region has zero offset on its first plane and one flat far limit at 30 instead
            // of the sloped pair.
            SnReg frontWall = ChRegIn(ChReg(new Vector4[]
            {
                new Vector4(1f, 0f, 0f, 0f), new Vector4(-1f, 0f, 0f, -3.596f), new Vector4(0f, -1f, 0f, -0.996f),
                new Vector4(0f, 1f, 0f, -12.956f), new Vector4(0f, 0f, -1f, -3f), new Vector4(0f, 0f, 1f, -30f)
            }), fortT);
            // Face counts are taken before carving so the report can show before and after.
            int nfort = houseWalls.Count, nin = houseInside.Count;
            // Both regions cut both the shell and the inside. Null means the removed faces are not
            // collected.
            SnCarveAll(houseWalls, innWall, null);
            SnCarveAll(houseWalls, frontWall, null);
            SnCarveAll(houseInside, innWall, null);
            SnCarveAll(houseInside, frontWall, null);
            // The ways through the party wall on both floors
            List<List<SnPv>> doorways = new List<List<SnPv>>();
            // The loop runs once per floor, 0 and ChUp, and each opening is lowered by
            // ChFrameDrop.
            foreach (float floor in new[] { 0f, ChUp })
            {
                SnReg way = ChDoorReg(new Vector3(ChDoorX, 0f, 0f), Vector3.right, Vector3.up, floor - ChFrameDrop, 8.4800005f, 9.68f, 0.004f);
                // One region cuts the first house's inside and the second house's moved faces, so
                // both sides of the party wall open at the same place.
                SnCarveAll(houseInside, way, doorways);
                SnCarveAll(fortHouse, way, doorways);
            }
            // The hole for the back door in the second house's wall
            SnReg backWin = ChDoorReg(new Vector3(-0.0065f, 0f, 0f), Vector3.right, Vector3.up, 0f, -1.02f, -0.7f, 0.004f);
            SnReg backWall = ChRegIn(backWin, fortT * narrow);
            List<List<SnPv>> backWay = new List<List<SnPv>>();
            SnCarveAll(fortHouse, backWall, backWay);
            made.Add("the first house cut where it stands in the second (" + nfort + " -> " + houseWalls.Count + " and " + nin + " -> " + houseInside.Count + " faces), " + doorways.Count + " face(s) cut for the two ways through the party wall, " + backWay.Count + " behind the back door");
            // Four cuts are expected: one wall on each side of the party wall, on each of two
            // floors.
            if (doorways.Count < 4) wary.Add("the ways through the party wall met only " + doorways.Count + " face(s) (4 were looked for: two walls, two floors)");
            if (backWay.Count < 1) wary.Add("the back door's wall was not met");
            // The far gable's two store-room windows cut where they stand in the second
            List<List<SnPv>> storeWays = new List<List<SnPv>>();
            // The two store-room windows sit symmetrically at minus and plus ChStoreWinX.
            foreach (float xc in new[] { -ChStoreWinX, ChStoreWinX })
                SnCarveAll(fortHouse, ChRegIn(ChBoxReg(new Vector3(xc - ChStoreWinHalf, 12.71f, ChStoreWinZ0), new Vector3(xc + ChStoreWinHalf, 13.21f, ChStoreWinZ1)), fortT), storeWays);
            made.Add(storeWays.Count + " face(s) of the far gable cut for the two store rooms' windows");
            if (storeWays.Count < 2) wary.Add("the far gable was met by only " + storeWays.Count + " of the two store-room windows' cuts");
            // Both houses' shells become one mesh with the shared paint. The inside becomes a
            // separate mesh.
            ChShow(house, "both houses' shells (the town's own faces, cut)", ChMeshOf("chronos house shells", new List<List<SnPv>>[] { houseWalls, fortHouse }), paint, true);
            ChShow(house, "first house inside (the town's own faces, cut)", ChMeshOf("chronos house inside", new List<List<SnPv>>[] { houseInside }), paint, true);
            // The front door, with a sale board on its leaf while the house is unbought
            MaleficDoor hangDoor = ChHang(house, "Chronos house front door", new Vector3(3.936f, 3.6265001f, 0.02f), Vector3.right, leaf, ChLeafFront, ChLeafBack, ChLeafHigh, false, _chHouse, "house door", false, 0.008f);
            // The sale board is added only when the house exists, is locked and has pb set.
            if (_chHouse != null && MaleficLocked(_chHouse) && _chHouse.pb != null)
            {
                // _farmTimber is used when FeyWood returns null.
                Material boardWood = FeyWood("oak_beam.jpg") ?? _farmTimber;
                _chHouse.sign = MaleficSaleBoard(hangDoor.transform, _chHouse, new Vector3(ChLeafHalf, 1.45f, -0.098000064f), Quaternion.identity, boardWood);
            }
            // The two doors through the party wall, each in a copy of the inn's door frame
            List<List<SnPv>> doorways2 = new List<List<SnPv>>();
            // Each floor gets a translated copy of the inn's door frame and a door built from the
            // front door's leaf. floor < 1f picks the name: 0 gives the common room and ChUp the
            // store rooms.
            foreach (float floor in new[] { 0f, ChUp })
            {
                doorways2.AddRange(ChCopy(_chFrameL, Matrix4x4.Translate(new Vector3(-2.8055f, 9.91f, floor - ChFrameDrop))));
                ChHang(house, floor < 1f ? "door to the common room" : "door to the store rooms", new Vector3(-3.4534998f, 8.672f, floor - ChFrameDrop), Vector3.down, leaf, ChLeafFront, ChLeafBack, ChLeafHigh, true, _chHouse, floor < 1f ? "door to the common room" : "door to the store rooms", true, 0.023f);
            }
            // The back door, in the second house
            ChHang(fortHouseT, "Chronos house back door", new Vector3(0.567f, -0.934f, 0f), Vector3.down, etLeaf, -1.015f, -0.934f, 0.63f, false, _chHouse, "back door", false, 0.008f);
            // The leaf is found by path. If no such child exists, it keeps its scale.
            var etLeafT = fortHouseT.Find("Chronos house back door/leaf");
            // The leaf is narrowed by the same ChNeighWide as the second house's faces.
            if (etLeafT != null) etLeafT.localScale = new Vector3(ChNeighWide, 1f, 1f);
            made.Add("the front door, the back door and the two doors through the party wall hung (" + (_chHouse != null && MaleficLocked(_chHouse) ? "shut, for sale for " + _chHouse.pb.price + " gold, the board on the front door" : "open to their owner") + ")");
            // The wall plants: the first house's cut where the second stands, else copied whole
            int nPl = 0;
            // Plants are handled only when the inn has an 'ita_building_3' child.
            if (fortHall != null)
            {
                Material plMat = null;
                List<string> plWary = new List<string>();
                // A separate material and warning list are used, so this run's warnings are
                // recorded only when it fails.
                List<List<SnPv>> plants = ChRun(ChMergedOf(scen, "planter plants 1"), fortHall, 308, ref plMat, plWary);
                if (plants != null && plMat != null)
                {
                    // fortHall's local pose brings the plant faces into the inn shell's
                    // coordinates, so the same regions can cut them.
                    ChMove(plants, Matrix4x4.TRS(fortHall.localPosition, fortHall.localRotation, fortHall.localScale));
                    int nbe = plants.Count;
                    SnCarveAll(plants, innWall, null);
                    SnCarveAll(plants, frontWall, null);
                    ChShow(house, "first house wall plants (the town's own faces, cut)", ChMeshOf("chronos house plants", new List<List<SnPv>>[] { plants }), plMat, false);
                    nPl++;
                    made.Add("the first house's wall plants cut where they stand in the second (" + nbe + " -> " + plants.Count + " faces)");
                }
                else
                {
                    // On failure the run's warnings are kept and the piece is copied whole, uncut.
                    wary.AddRange(plWary);
                    if (ChPlantCopy(fortHall, house) != null) nPl++;
                }
            }
            // The second house's plants sit under a holder scaled by ChNeighWide, matching its
            // narrowed faces.
            Transform plT = new GameObject("second house at 90 % (its plants)").transform;
            plT.SetParent(fortHouseT, false);
            plT.localScale = new Vector3(ChNeighWide, 1f, 1f);
            Transform phC = fortOuter.Find("ita_building_1");
            if (phC != null && ChPlantCopy(phC, plT) != null) nPl++;
            made.Add(nPl + " wall plant piece(s) copied");
            made.Add(ChBuildInside(build.transform, house, fortHouseT, doorways2));
            ChShow(house, "door frames (the inn's own)", ChMeshOf("chronos door frames", new List<List<SnPv>>[] { doorways2 }), paint, false);
            made.Add(ChTent(scen, build.transform));
            made.Add(ChMoveGreen(scen));
            }
            catch (Exception)
            {
                // The root is detached first because Destroy takes effect only at the end of the
                // frame. Detaching removes it from the scene at once.
                build.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(build);
                _chBuilt = null;
                throw;
            }
            // The build is recorded only after every step has succeeded.
            _chBuilt = build;
            if (_chHouse != null) _chHouse.building = build;
            return string.Join("; ", made.ToArray()) + "."
                + (wary.Count > 0 ? " WARNINGS: " + string.Join("; ", wary.ToArray()) + "." : "");
        }

        /// <summary>
        /// The town's 'market stall medi 3' tent copied into the yard at 97 %, turned to the
        /// frame and set at its own height over the ground.
        /// </summary>
        private string ChTent(Transform scen, Transform holder)
        {
            Transform frame = _chFrame;
            Transform tent = null;
            foreach (Transform t in scen)
            {
                if (t != null && t.name.StartsWith("market stall medi 3") && t.GetComponent<MeshFilter>() != null) { tent = t; break; }
            }
            if (tent == null) return "NO tent (no 'market stall medi 3' in the town)";
            Bounds tb = tent.GetComponent<MeshFilter>().sharedMesh.bounds;
            // fwd is the tent's local x axis, flattened onto the ground plane.
            Vector3 fwd = tent.rotation * Vector3.right; fwd.y = 0f;
            // aim is the step along ChGd's second axis, and want is that direction in world space.
            Vector2 aim = ChGd(0f, 1f) - ChGd(0f, 0f);
            Vector3 want = frame.TransformDirection(new Vector3(aim.x, 0f, aim.y));
            // The signed angle about world up turns fwd onto want. It is applied on top of the
            // tent's own rotation.
            float twist = Vector3.SignedAngle(fwd.normalized, want.normalized, Vector3.up);
            GameObject tent2 = ChWholeCopy(tent, holder, "Sailwind Farming (Chronos garden tent)");
            tent2.transform.rotation = Quaternion.AngleAxis(twist, Vector3.up) * tent.rotation;
            tent2.transform.localScale = tent.localScale * GardenTentScale;
            // c0 is the mesh centre in frame space, and u is its height above the ground beneath
            // it.
            Vector3 c0 = frame.InverseTransformPoint(tent.TransformPoint(tb.center));
            float u = c0.y - FrameGround(_chFarm.terr, frame, c0.x, c0.z);
            Vector2 at = ChGd(-1.455f, 2.95f);
            // The clearance is scaled like the copy, so u = 2 with a scale of 0.97 puts the centre
            // 1.94 above the ground at the new spot.
            Vector3 c1 = frame.TransformPoint(new Vector3(at.x, FrameGround(_chFarm.terr, frame, at.x, at.y) + u * GardenTentScale, at.y));
            // Shifting by the gap between the target and the copy's current centre lands the mesh
            // centre on c1, wherever the pivot is.
            tent2.transform.position += c1 - tent2.transform.TransformPoint(tb.center);
            tent2.SetActive(true);
            return "the town's tent at 97 % in the yard";
        }

        /// <summary>
        /// A copy of a scene piece as a whole: cloned under an inactive holder so its scripts
        /// never wake, its scripts removed, then moved under the parent with its renderers and
        /// colliders turned on. Copied outlines come off where there are any.
        /// </summary>
        private GameObject ChWholeCopy(Transform src, Transform parent, string name)
        {
            // The guard is inactive, so the clone's scripts do not run Awake or OnEnable before
            // they are removed.
            GameObject guard = new GameObject("Sailwind Farming (a copy being made)");
            guard.SetActive(false);
            guard.transform.SetParent(parent, false);
            GameObject c = UnityEngine.Object.Instantiate(src.gameObject, guard.transform);
            c.name = name;
            // DestroyImmediate removes the scripts before the copy joins the active parent.
            foreach (MonoBehaviour mb in c.GetComponentsInChildren<MonoBehaviour>(true)) if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
            // worldPositionStays keeps the copy at the source's world pose.
            c.transform.SetParent(parent, true);
            guard.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(guard);
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            foreach (Collider col in c.GetComponentsInChildren<Collider>(true)) col.enabled = true;
            // Errors from outline stripping are ignored, and the copy is still returned.
            try { StripCopiedOutlines(c); } catch (Exception) { }
            return c;
        }

        /// <summary>
        /// The tree and the bush nearest their spots in the yard, copied whole to their new
        /// spots at the same height over the ground; the originals' colliders are turned off
        /// and their triangles hidden from the scenery. Returns the count line.
        /// </summary>
        private string ChMoveGreen(Transform scen)
        {
            Transform frame = _chFrame;
            var made = new List<string>();
            var greens = new List<Transform>();
            var gMats = new List<string>();
            // Each row holds a name prefix, the old spot, the new spot and the report text.
            foreach (object[] s in new object[][]
            {
                new object[] { "tree", ChFTree, new Vector2(ChFTree.x, ChFTree.y - ChTreeSouth), "moved " + ChTreeSouth + " m south" },
                new object[] { "bush", ChFBush, ChGd(5.5f, 24.95f), "moved out of the back door's way, north of the yard's wall" },
            })
            {
                string pre = (string)s[0];
                Vector2 from = (Vector2)s[1];
                Vector2 goTo = (Vector2)s[2];
                Transform pick = null;
                // best starts at 3.5, so only pieces within 3.5 of the old spot in the frame's x-z
                // plane count, and the nearest wins.
                float best = 3.5f;
                foreach (Transform t in scen)
                {
                    if (t == null || !t.name.StartsWith(pre)) continue;
                    Vector3 p1 = frame.InverseTransformPoint(t.position);
                    MeshFilter mf = t.GetComponent<MeshFilter>();
                    // For the bush, the middle of its mesh is measured instead of its origin
                    if (pre == "bush" && mf != null && mf.sharedMesh != null) p1 = frame.InverseTransformPoint(t.TransformPoint(mf.sharedMesh.bounds.center));
                    // Height is ignored; only the frame's x and z are compared.
                    float d2 = new Vector2(p1.x - from.x, p1.z - from.y).magnitude;
                    if (d2 >= best) continue;
                    best = d2;
                    pick = t;
                }
                if (pick == null) { made.Add("no " + pre + " found at (" + from.x.ToString("F0") + ", " + from.y.ToString("F0") + ")"); continue; }
                Vector3 lp = frame.InverseTransformPoint(pick.position);
                float fromG = FrameGround(_chFarm.terr, frame, from.x, from.y);
                float toG = FrameGround(_chFarm.terr, frame, goTo.x, goTo.y);
                GameObject nw = ChWholeCopy(pick, _chBuiltHolder != null ? _chBuiltHolder : scen, pick.name + " (Sailwind Farming, moved)");
                nw.transform.rotation = pick.rotation;
                nw.transform.localScale = pick.localScale;
                // The pivot keeps its horizontal offset from the old spot, and its height is
                // rebased on the ground. For a pivot at y 5.2, ground 5.0 at the old spot and 6.1
                // at the new one, the result is 6.3.
                nw.transform.position = frame.TransformPoint(new Vector3(lp.x + goTo.x - from.x, lp.y - fromG + toG, lp.z + goTo.y - from.y));
                nw.SetActive(true);
                // Material names are collected without duplicates for HideScenery.
                foreach (Renderer r in pick.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && !gMats.Contains(m.name)) gMats.Add(m.name);
                // The original stays in the scene with its colliders off.
                foreach (Collider col in pick.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                greens.Add(pick);
                made.Add("the " + pre + " '" + pick.name + "' " + (string)s[3]);
            }
            if (greens.Count > 0)
            {
                // Meshes from an earlier call are destroyed before the new hide, so repeated calls
                // do not pile them up.
                foreach (Mesh m in _chHid) if (m != null) UnityEngine.Object.Destroy(m);
                _chHid.Clear();
                int hidT = HideScenery(scen, greens, _chHid, gMats.ToArray());
                made.Add(hidT + " triangle(s) of the town's taken out");
            }
            return string.Join(", ", made.ToArray());
        }

        /// <summary>
        /// A plant piece copied as a whole under the house: its scripts removed, its colliders
        /// off and its renderers on.
        /// </summary>
        private GameObject ChPlantCopy(Transform src, Transform house)
        {
            try
            {
                // The copy takes src's local pose relative to house, not to src's old parent.
                GameObject c = UnityEngine.Object.Instantiate(src.gameObject, house);
                c.name = src.name + " (plants, copied)";
                c.transform.localPosition = src.localPosition;
                c.transform.localRotation = src.localRotation;
                c.transform.localScale = src.localScale;
                foreach (MonoBehaviour mb in c.GetComponentsInChildren<MonoBehaviour>(true)) if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
                // Colliders are turned off here, unlike in ChWholeCopy.
                foreach (Collider col in c.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                return c;
            }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: the Chronos house's plants - " + e.Message); return null; }
        }

        /// <summary>
        /// These are linear maps from a house-local point to atlas coordinates: east and west use z
        /// and y, north and south use z and x. ChUvE at (0, 10, 2) gives (0.347706, 0.50005).
        /// </summary>
        private static Vector2 ChUvE(Vector3 p) { return new Vector2(0.31609f + 0.015808f * p.z, 0.65975f - 0.01597f * p.y); }
        private static Vector2 ChUvW(Vector3 p) { return new Vector2(0.62499f - 0.015797f * p.z, 0.20677f - 0.015961f * p.y); }
        private static Vector2 ChUvN(Vector3 p) { return new Vector2(0.75489f + 0.015794f * p.z, 0.06414f - 0.015999f * p.x); }
        private static Vector2 ChUvS(Vector3 p) { return new Vector2(0.7374f + 0.015837f * p.z, 0.56988f + 0.016058f * p.x); }
        /// <summary>
        /// The roof uses a different x scale on each side of x = 0.
        /// </summary>
        private static Vector2 ChUvRoof(Vector3 p) { return new Vector2(0.06891f + (p.x < 0f ? 0.017169f : 0.017795f) * p.x, 0.21084f - 0.016276f * p.y); }
        /// <summary>
        /// h is clamped to 0.03 to 4.97, and PingPong folds a into -3.9 to 3.9, so values past the
        /// end reflect back. For a = 5, PingPong(8.9, 7.8) is 6.7, which becomes 2.8.
        /// </summary>
        private static Vector2 ChUvPl(float a, float h)
        {
            return new Vector2(0.75489f + 0.015794f * Mathf.Clamp(h, 0.03f, 4.97f), 0.06414f - 0.015999f * (Mathf.PingPong(a + 3.9f, 7.8f) - 3.9f));
        }
        /// <summary>
        /// t is clamped to 0 to 1 and spread over -3.9 to 3.9. t = 0.5 gives 0, so v is 0.06414.
        /// </summary>
        private static Vector2 ChUvLong(float t, float h)
        {
            return new Vector2(0.75489f + 0.015794f * Mathf.Clamp(h, 0.03f, 4.97f), 0.06414f - 0.015999f * (-3.9f + 7.8f * Mathf.Clamp01(t)));
        }
    }
}
