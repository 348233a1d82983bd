/*
 * Builds and keeps up a farm on island 17, using each call to MaleficFarmTick. The first calls
 * wait until the island and its Terrain are loaded and a build turn is free, then create an
 * axis-aligned frame under the island and lay the farm in it. Later calls react when the town
 * scenery object appears or changes, paint and path the ground while the island is near, and run
 * the estate ticks. They then add the barn, dock, house and deck one step per build turn. Field
 * display compares each plot's crop and bare state with cached arrays and redraws only plots that
 * changed. Plot polygons, yard and building positions are all in the frame's local coordinates,
 * and caches keyed on TerrainData keep terrain edits from repeating.
 */
using BepInEx;
using AlveLia;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a sale sign as a child of door, placed at the given local position and rotation.
        /// It returns the sign's root, which holds a clickable board on the world button layer with
        /// the price text, a frame and a MaleficSaleSign tied to the estate. When timber is null
        /// the board uses _farmTimber.
        /// </summary>
        private GameObject MaleficSaleBoard(Transform door, MaleficEstate e, Vector3 at, Quaternion turn, Material timber)
        {
            GameObject sign = new GameObject("for sale board on " + e.what);
            sign.transform.SetParent(door, false);
            sign.transform.localPosition = at;
            sign.transform.localRotation = turn;
            Material mat = timber != null ? timber : _farmTimber;
            Mb b = new Mb(1f, true);
            // These extents make a board 0.62 wide, 0.3 high and 0.03 thick, the same size given
            // to the BoxCollider below, so clicks match the visible board.
            b.Box(V(-0.31f, -0.15f, -0.015f), V(0.31f, 0.15f, 0.015f));
            GameObject board = new GameObject("board");
            board.transform.SetParent(sign.transform, false);
            board.AddComponent<MeshFilter>().sharedMesh = b.Mesh("malefic sale board");
            board.AddComponent<MeshRenderer>().sharedMaterial = mat;
            board.AddComponent<BoxCollider>().size = new Vector3(0.62f, 0.3f, 0.03f);
            board.layer = WorldButtonLayer();
            GameObject price = new GameObject("price");
            price.transform.SetParent(board.transform, false);
            // The board's front face is at z -0.015, so -0.018 puts the text just in front of it
            // rather than inside the mesh.
            price.transform.localPosition = V(0f, 0f, -0.018f);
            TextMesh t = price.AddComponent<TextMesh>();
            // A price of 250 reads "FOR SALE" over "250 gold"; the same price goes into the
            // description below.
            t.text = "FOR SALE\n" + e.pb.price + " gold";
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.fontSize = 48;
            t.characterSize = 0.024f;
            t.color = new Color(0.05f, 0.04f, 0.03f);
            Font gf = GameFont("IMMORTAL");
            // When the named game font is missing, the TextMesh keeps its default font and the
            // renderer keeps its default material.
            if (gf != null)
            {
                t.font = gf;
                price.GetComponent<MeshRenderer>().sharedMaterial = TextMat(gf);
            }
            Frame(board.transform, mat, 0.62f, 0.3f, 0.015f);
            MaleficSaleSign ss = board.AddComponent<MaleficSaleSign>();
            ss.estate = e;
            ss.description = "Buy " + e.what + " for " + e.pb.price + " gold";
            e.pb.RegisterUI(sign);
            return sign;
        }
        /// <summary>
        /// Lays the dock from the fixed MaleficDockAt values through BuildDockAt, with a mottled
        /// wet material. The floor is FeyWood's fir texture, or _farmBoards when FeyWood returns
        /// null.
        /// </summary>
        private void MaleficDock(Transform isl, Transform fr, Terrain terr)
        {
            Material wet = Mat(_farmSh, Mottled(64, new Color32(128, 118, 92, 255), 10f, 6, 223, 0.02f));
            BuildDockAt(fr, "Sailwind Farming (Mount Malefic dock)",
                        MaleficDockAt[0], 1.2f, MaleficDockAt[1], MaleficDockAt[2], MaleficDockAt[3],
                        terr, isl.parent, _farmSh, _farmTimber, FeyWood("fir_floor.jpg") ?? _farmBoards, wet,
                        null, false, isl, 0, 0f, false, false, 11f, 0f, 0f, false);
        }
        /// <summary>
        /// Describes the site from the Malefic constants. Island 17 is the same index the tick
        /// looks up in Refs.islands, and only the wheat line is marked native here.
        /// </summary>
        private FarmSite MakeMaleficSite()
        {
            FarmSite s = new FarmSite(MaleficPlots);
            s.name = "Mount Malefic";
            s.key = MaleficFarmKey;
            s.goName = MaleficFarmName;
            s.sceneryName = MaleficSceneryName;
            s.island = 17;
            s.yardX = MaleficYard[0];
            s.yardZ = MaleficYard[1];
            s.yardYaw = MaleficYard[2];
            s.blurbs = MaleficBlurbs;
            s.native[WheatLine] = true;
            return s;
        }

        /// <summary>
        /// Each call does at most one phase. While farmGo is null it only tries to build the farm.
        /// After that it follows the scenery, paints, runs the estates and adds the remaining
        /// buildings in a fixed order.
        /// </summary>
        private void MaleficFarmTick()
        {
            // Nothing happens while the farm option is off or before the site exists.
            if (!_farm.Value || _maleficFarm == null)
            {
                return;
            }
            if (_maleficFarm.farmGo == null)
            {
                // Due receives _maleficBuildTry and _maleficBuildSeen by reference, so the pacing
                // of build attempts is held in those two fields between calls.
                if (!IslandLoad.Due(ref _maleficBuildTry, ref _maleficBuildSeen, 17, 10f))
                {
                    return;
                }
                Transform isl = null;
                // A missing or short island array, or any exception while reading it, leaves isl
                // null so the lookup by path below is tried.
                try { if (Refs.islands != null && 17 < Refs.islands.Length) isl = Refs.islands[17]; }
                catch (Exception) {}
                if (isl == null)
                {
                    GameObject f = GameObject.Find(MaleficIslandPath);
                    if (f != null)
                    {
                        isl = f.transform;
                    }
                }
                if (isl == null)
                {
                    return;
                }
                if (!IslandLoad.Near(isl))
                {
                    return;
                }
                Terrain terr = isl.GetComponentInChildren<Terrain>();
                // A missing Terrain and a refused build turn both zero _maleficBuildTry before
                // returning, and that value goes back into Due on a later call.
                if (terr == null)
                {
                    _maleficBuildTry = 0f;
                    return;
                }
                if (!IslandLoad.BuildTurn())
                {
                    _maleficBuildTry = 0f;
                    return;
                }
                FortMaterials(isl);
                BuildMaleficFarm(isl, terr);
                // After a build the call ends, so the scenery, paint and building steps start on
                // the next call.
                if (_maleficFrame != null)
                {
                    IslandLoad.Join(_maleficFrame.gameObject, false);
                }
                return;
            }
            GameObject scen = GameObject.Find(MaleficSceneryName);
            // The cached scenery is compared each call, so this branch runs when the scenery
            // appears, vanishes or is replaced. Only a newly found scenery waits for a build turn.
            // A vanished one is taken at once and its managerDone flag cleared.
            if (scen != _maleficScenery)
            {
                if (scen != null && !IslandLoad.BuildTurn())
                {
                    return;
                }
                // The cache is updated before MaleficScenery runs, so a throw there is logged once
                // and not retried until the scenery changes again.
                _maleficScenery = scen;
                _maleficFarm.managerDone = false;
                if (scen != null)
                {
                    try { MaleficScenery(scen.transform); }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("CalvoTix: Mount Malefic's town - " + ex.Message + "\n" + ex.StackTrace);
                    }
                }
            }
            if (scen != null)
            {
                FarmManager(_maleficFarm, scen);
            }
            bool near = IslandLoad.Near(17);
            if (near)
            {
                try { MaleficPaint(); }
                catch (Exception ex3)
                {
                    // On failure the same TerrainData marker that MaleficPaint sets itself is
                    // stored, so a painting that throws is not attempted again for that terrain.
                    _maleficPaintDone = _maleficFarm.terr != null ? _maleficFarm.terr.terrainData : null;
                    Logger.LogWarning("CalvoTix: Mount Malefic's field paint - " + ex3.Message);
                }
                try { MaleficPaths(); }
                catch (Exception ex3p)
                {
                    // _maleficPathsDone is set to the current TerrainData in the same way after
                    // MaleficPaths throws.
                    _maleficPathsDone = _maleficFarm.terr != null ? _maleficFarm.terr.terrainData : null;
                    Logger.LogWarning("CalvoTix: Mount Malefic's paths - " + ex3p.Message);
                }
            }
            try { MaleficEstateTick(); RainBoxesTick(); }
            catch (Exception ex4)
            {
                // The counter keeps rising after each failure, but only the first four failures
                // are logged, so a persistent error cannot flood the log.
                if (_maleficNotes++ < 4)
                {
                    Logger.LogWarning("CalvoTix: Mount Malefic's houses - " + ex4.Message);
                }
            }
            // The building steps below need the frame, the terrain and the player near the island.
            if (_maleficFrame == null || _maleficFarm.terr == null || !near)
            {
                return;
            }
            // Barn, dock, house and deck are added in that order, one per call. Each flag is set
            // before its try block, so a step that throws is logged and never retried.
            if (!_maleficBarnTried)
            {
                if (!IslandLoad.BuildTurn())
                {
                    return;
                }
                _maleficBarnTried = true;
                try { BuildMaleficBarn(_maleficFrame, _maleficFarm.terr); }
                catch (Exception ex5)
                {
                    Logger.LogWarning("CalvoTix: building Mount Malefic's barn - " + ex5.Message + "\n" + ex5.StackTrace);
                }
                return;
            }
            if (!_maleficDockTried)
            {
                if (!IslandLoad.BuildTurn())
                {
                    return;
                }
                _maleficDockTried = true;
                try { MaleficDock(_maleficFrame.parent, _maleficFrame, _maleficFarm.terr); }
                catch (Exception ex6)
                {
                    Logger.LogWarning("CalvoTix: Mount Malefic's dock - " + ex6.Message + "\n" + ex6.StackTrace);
                }
                return;
            }
            // While MaleficHouseTick returns true the call ends here, and the deck waits until
            // _maleficHouseTried is true.
            if (scen != null && MaleficHouseTick(scen.transform))
            {
                return;
            }
            if (!_maleficDeckTried && _maleficHouseTried)
            {
                if (!IslandLoad.BuildTurn())
                {
                    return;
                }
                _maleficDeckTried = true;
                try { MaleficDeck(_maleficFrame, _maleficFarm.terr); }
                catch (Exception ex7)
                {
                    Logger.LogWarning("CalvoTix: Mount Malefic's deck - " + ex7.Message + "\n" + ex7.StackTrace);
                }
            }
        }
        /// <summary>
        /// Replaces any earlier frame on the island, resets every per-build cache and flag so the
        /// later steps of the tick run again, and builds the farm into the new frame. The grass
        /// clearing and fields go in a callback handed to OnSite.
        /// </summary>
        private void BuildMaleficFarm(Transform island, Terrain terr)
        {
            Transform stale = island.Find(MaleficFrameName);
            if (stale != null)
            {
                // Detaching first matters because Destroy only takes effect at the end of the
                // frame. Without it, island.Find could still return the old frame in the meantime.
                stale.SetParent(null, false);
                GameObject.Destroy(stale.gameObject);
            }
            Transform fr = new GameObject(MaleficFrameName).transform;
            fr.SetParent(island, false);
            Vector3 ls = island.lossyScale;
            // The inverse of the island's lossy scale makes one frame unit one world unit. An
            // island scaled 2 gives the frame a scale of 0.5, and the 0.001 floor keeps a zero
            // axis from dividing by zero. The world rotation is reset and the origin placed at the
            // island's pivot.
            fr.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
            fr.rotation = Quaternion.identity;
            fr.position = island.position;
            _maleficFrame = fr;
            _maleficShownCrop = null;
            _maleficFieldGo = null;
            _maleficPaintDone = null;
            _maleficScenery = null;
            _maleficBarnTried = false;
            _maleficDockTried = false;
            _maleficDeckTried = false;
            _maleficHouseTried = false;
            _maleficHouseTry = 0f;
            _maleficHouseGo = null;
            // Clearing the building references on the barn and house records lets them be built
            // again under the new frame.
            if (_mBarn != null) _mBarn.building = null;
            if (_mHouse != null) _mHouse.building = null;
            Farm(_maleficFarm, fr, terr, _farmSh, _farmTimber, _farmBoards);
            OnSite(_maleficFarm, delegate
            {
                // Grass is cleared within 5.5 units of the yard point. The yard's x and z are
                // converted from frame to world coordinates first, and the count returned is
                // logged.
                int cut = ClearGrassAround(terr, fr.TransformPoint(new Vector3(MaleficYard[0], 0f, MaleficYard[1])), 5.5f);
                MaleficFields();
                Logger.LogInfo("CalvoTix: the Mount Malefic farm built - " + MaleficPlots.Length + " fields, the yard cleared of " + cut + " tuft(s) of grass, the frame at " + fr.position
                               + " (island scale " + ls.x + ", the ground's corner at " + fr.InverseTransformPoint(terr.transform.position).ToString("F1") + " in it).");
            });
        }
        /// <summary>
        /// Hides the town's trees that stand where the manager's tent and the farm house go. First
        /// the meshes kept in _maleficCut by the previous pass are destroyed, then the direct
        /// children of the scenery are matched by name and distance.
        /// </summary>
        private void MaleficScenery(Transform scen)
        {
            if (_maleficFrame == null)
            {
                return;
            }
            Vector3 rel = _maleficFrame.InverseTransformPoint(scen.position);
            foreach (Mesh m in _maleficCut)
            {
                if (m != null)
                {
                    GameObject.Destroy(m);
                }
            }
            _maleficCut.Clear();
            List<Transform> pieces = new List<Transform>();
            List<string> found = new List<string>();
            foreach (Transform t in scen)
            {
                if (t == null)
                {
                    continue;
                }
                // Distances are measured on the frame's x and z. A named yard tree 1.5 units from
                // MaleficYardTreeAt is taken, while one 2.5 units away is kept. House trees may be
                // up to 6 units from the house position.
                Vector3 tp = _maleficFrame.InverseTransformPoint(t.position);
                Vector2 tt = new Vector2(tp.x, tp.z);
                bool fence = false;
                foreach (string nm in MaleficYardTrees)
                {
                    if (t.name == nm && Vector2.Distance(tt, MaleficYardTreeAt) < 2f)
                    {
                        fence = true;
                    }
                }
                foreach (string hn in MaleficHouseTrees)
                {
                    if (t.name == hn && Vector2.Distance(tt, new Vector2(MaleficHouseAt[0], MaleficHouseAt[1])) < 6f)
                    {
                        fence = true;
                    }
                }
                if (fence)
                {
                    pieces.Add(t);
                    found.Add(t.name);
                }
            }
            int cut = MaleficHide(scen, pieces);
            Logger.LogInfo("CalvoTix: Mount Malefic's town scenery came - it stands " + rel.ToString("F2") + " from the farm's frame; "
                           + pieces.Count + " tree(s) taken out where the manager's tent and the farm house stand (" + string.Join(", ", found.ToArray()) + "; "
                           + cut + " merged triangle(s) cut).");
        }
        /// <summary>Hides the named trees in the scenery, matched by the names of their materials.
        /// Returns how many triangles were cut.</summary>
        private int MaleficHide(Transform scen, List<Transform> pieces)
        {
            // With nothing to hide it returns 0 without calling HideScenery.
            if (pieces.Count == 0)
            {
                return 0;
            }
            List<string> mats = new List<string>();
            foreach (Transform p in pieces)
            {
                // Inactive renderers are included, and each material name is listed once however
                // many pieces share it.
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m != null && !mats.Contains(m.name))
                        {
                            mats.Add(m.name);
                        }
                    }
                }
            }
            return HideScenery(scen, pieces, _maleficCut, mats.ToArray());
        }
        /// <summary>
        /// Turns a flat x,z array into points: {1,2,3,4} gives (1,2) and (3,4). With an odd length
        /// the last value is dropped, so five values give two points.
        /// </summary>
        private static Vector2[] PolyOf(float[] f)
        {
            Vector2[] p = new Vector2[f.Length / 2];
            for (int i = 0; i < p.Length; i++)
            {
                p[i] = new Vector2(f[2 * i], f[2 * i + 1]);
            }
            return p;
        }
        /// <summary>
        /// Brings each field's look in line with its plot. Only plots whose crop or bare state
        /// differs from what was last shown are redrawn.
        /// </summary>
        private void MaleficFields()
        {
            if (_maleficFrame == null || _maleficFarm.terr == null || _maleficFarm.farmGo == null)
            {
                return;
            }
            TerrainData td = _maleficFarm.terr.terrainData;
            // A new TerrainData means the earlier detail edits and objects no longer apply. The
            // old field objects are destroyed, the shown state is dropped so every plot redraws,
            // and the wheat layer goes back to -2 so EnsureMaleficWheat looks it up again. On the
            // first call there is nothing to destroy.
            if (td != _maleficFieldsTd)
            {
                if (_maleficFieldsTd != null)
                {
                    if (_maleficFieldGo != null)
                    {
                        foreach (GameObject g in _maleficFieldGo)
                        {
                            if (g != null)
                            {
                                GameObject.Destroy(g);
                            }
                        }
                    }
                    _maleficShownCrop = null;
                    _maleficWheatLayer = -2;
                    _maleficWheat = null;
                }
                _maleficFieldsTd = td;
            }
            // The arrays follow Plots.Length. A shown crop of -1 matches no crop, so each plot is
            // drawn on the first pass.
            if (_maleficShownCrop == null || _maleficShownCrop.Length != Plots.Length)
            {
                _maleficShownCrop = new int[Plots.Length];
                _maleficShownBare = new bool[Plots.Length];
                _maleficFieldGo = new GameObject[Plots.Length];
                for (int i = 0; i < Plots.Length; i++)
                {
                    _maleficShownCrop[i] = -1;
                }
            }
            EnsureMaleficWheat(_maleficFarm.terr);
            for (int i = 0; i < Plots.Length; i++)
            {
                // Tree plots and plots without a polygon have no ground to show and are skipped.
                if (Plots[i].tree || Plots[i].poly == null)
                {
                    continue;
                }
                int c = _plots[i].crop;
                bool bare = FieldBare(i);
                if (_maleficShownCrop[i] != c || _maleficShownBare[i] != bare)
                {
                    try { ShowMaleficField(i, c, bare); }
                    catch (Exception ex)
                    {
                        // On failure the state is still recorded, so a field that throws is logged
                        // once and not redrawn until its crop or bare state changes.
                        _maleficShownCrop[i] = c;
                        _maleficShownBare[i] = bare;
                        Logger.LogWarning("CalvoTix: a Mount Malefic field - " + ex.Message + "\n" + ex.StackTrace);
                    }
                }
            }
        }
        /// <summary>
        /// Redraws one field. Its polygon is shrunk by 0.8 on each edge, any earlier crop object is
        /// destroyed, and every detail layer inside the polygon is cleared. Wheat copies the
        /// terrain's own wheat pattern back in, other crops get row objects, and bare fields are
        /// left cleared.
        /// </summary>
        private void ShowMaleficField(int i, int crop, bool bare)
        {
            Terrain terr = _maleficFarm.terr;
            Vector2[] seed = InsetEdges(PolyOf(Plots[i].poly), 0.8f);
            if (_maleficFieldGo[i] != null)
            {
                _maleficFieldGo[i].transform.SetParent(null, false);
                GameObject.Destroy(_maleficFieldGo[i]);
                _maleficFieldGo[i] = null;
            }
            bool game = !bare && crop == WheatLine;
            if (game)
            {
                // When no wheat layer or pattern was captured, the field is marked shown and its
                // ground is left untouched instead of being cleared.
                if (_maleficWheatLayer < 0 || _maleficWheat == null)
                {
                    _maleficShownCrop[i] = crop;
                    _maleficShownBare[i] = bare;
                    Logger.LogInfo("CalvoTix: Mount Malefic, " + Plots[i].name + " - the game's wheat was not found: its ground is left as the game has it.");
                    return;
                }
            }
            int wheat = SetMaleficGround(terr, seed, game);
            int plants = 0;
            if (!bare && !game)
            {
                GameObject g = new GameObject("field " + (i + 1) + " (" + Lines[crop].name.ToLower() + ")");
                g.transform.SetParent(_maleficFrame, false);
                Transform fr = _maleficFrame;
                Vector2[] q = InsetEdges(PlotQuad(Plots[i]), 0.8f);
                // Converts the terrain height at a frame point to a height in the frame. For
                // example, with terrain height 12, terrain origin y 3 and frame y 5, this gives 12
                // + 3 - 5 = 10.
                Func<float, float, float> sample = delegate(float x, float z)
                {
                    Vector3 p = fr.TransformPoint(new Vector3(x, 0f, z));
                    return terr.SampleHeight(p) + terr.transform.position.y - fr.position.y;
                };
                int rows;
                // The seed depends only on the plot and the crop: field index 2 with crop 1 gives
                // 1700 + 62 + 7 = 1769, so redrawing the same crop gives the same rows.
                plants = CropRows(g.transform, q, crop, sample, new System.Random(1700 + i * 31 + crop * 7), out rows, null);
                _maleficFieldGo[i] = g;
            }
            _maleficShownCrop[i] = crop;
            _maleficShownBare[i] = bare;
            Logger.LogInfo("CalvoTix: Mount Malefic, " + Plots[i].name + (bare ? " - ploughed and empty."
                           : game ? " - the game's wheat (" + wheat + " tufts)." : " - " + Lines[crop].name.ToLower() + " (" + plants + " plants)."));
        }
        /// <summary>
        /// Clears every detail layer inside the polygon and returns the total detail value written.
        /// When wheat is set and a pattern exists, the wheat layer is filled from the captured
        /// pattern instead of zeros.
        /// </summary>
        private int SetMaleficGround(Terrain terr, Vector2[] poly, bool wheat)
        {
            TerrainData td = terr.terrainData;
            int res = td.detailWidth;
            int resH = td.detailHeight;
            DetailPrototype[] protos = td.detailPrototypes;
            if (res <= 0 || resH <= 0 || protos == null || protos.Length == 0)
            {
                return 0;
            }
            Vector3 org = terr.transform.position;
            Vector3 size = td.size;
            // Cell size in world units: a terrain 1000 wide with detail width 1024 gives cells of
            // about 0.977.
            float cw = size.x / res;
            float ch = size.z / resH;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (Vector2 p in poly)
            {
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y);
                maxZ = Mathf.Max(maxZ, p.y);
            }
            Vector3 lo = _maleficFrame.TransformPoint(new Vector3(minX, 0f, minZ));
            Vector3 hi = _maleficFrame.TransformPoint(new Vector3(maxX, 0f, maxZ));
            // Min and Max keep i0 at or below i1 however the frame maps the axes. Clamping keeps a
            // polygon that runs off the terrain within the detail grid.
            int i0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.x, hi.x) - org.x) / cw), 0, res - 1);
            int i1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(lo.x, hi.x) - org.x) / cw), 0, res - 1);
            int j0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.z, hi.z) - org.z) / ch), 0, resH - 1);
            int j1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(lo.z, hi.z) - org.z) / ch), 0, resH - 1);
            int w = i1 - i0 + 1;
            int h = j1 - j0 + 1;
            if (w <= 0 || h <= 0)
            {
                return 0;
            }
            bool[,] mask = new bool[h, w];
            for (int z = 0; z < h; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Each detail cell is tested at its centre, taken back into frame coordinates,
                    // so only cells whose centre lies in the polygon change.
                    Vector3 p = _maleficFrame.InverseTransformPoint(new Vector3(org.x + (i0 + x + 0.5f) * cw, _maleficFrame.position.y,
                                                                                org.z + (j0 + z + 0.5f) * ch));
                    mask[z, x] = Inside(poly, new Vector2(p.x, p.z));
                }
            }
            int planted = 0;
            for (int layer = 0; layer < protos.Length; layer++)
            {
                // Detail arrays are indexed [z, x] over the w by h block, matching the mask.
                int[,] cur = td.GetDetailLayer(i0, j0, w, h, layer);
                bool replaced = wheat && layer == _maleficWheatLayer && _maleficWheat != null;
                int wh = replaced ? _maleficWheat.GetLength(0) : 1;
                int ww = replaced ? _maleficWheat.GetLength(1) : 1;
                for (int z = 0; z < h; z++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        if (!mask[z, x])
                        {
                            continue;
                        }
                        // The pattern is tiled by the cells' absolute indices, so neighbouring
                        // fields join without seams. For a 14-row pattern, cell row 30 takes
                        // pattern row 30 % 14 = 2.
                        int v = replaced ? _maleficWheat[(j0 + z) % wh, (i0 + x) % ww] : 0;
                        cur[z, x] = v;
                        planted += v;
                    }
                }
                td.SetDetailLayer(i0, j0, layer, cur);
            }
            return planted;
        }
        /// <summary>
        /// Finds the terrain's wheat detail layer once and captures a sample of it as a tiling
        /// pattern. It runs only while the layer index is -2. An empty detail setup leaves it at -2
        /// so a later call tries again, and a failed search leaves -1 until MaleficFields resets
        /// it.
        /// </summary>
        private void EnsureMaleficWheat(Terrain terr)
        {
            if (_maleficWheatLayer != -2 || terr == null || _maleficFrame == null)
            {
                return;
            }
            TerrainData td = terr.terrainData;
            int res = td.detailWidth;
            int resH = td.detailHeight;
            DetailPrototype[] protos = td.detailPrototypes;
            if (res <= 0 || resH <= 0 || protos == null || protos.Length == 0)
            {
                return;
            }
            _maleficWheatLayer = -1;
            for (int i = 0; i < protos.Length; i++)
            {
                // When several prototypes match the texture name, the last one found is used.
                if (protos[i] != null && protos[i].prototypeTexture != null && protos[i].prototypeTexture.name == "LGW_d35")
                {
                    _maleficWheatLayer = i;
                }
            }
            if (_maleficWheatLayer < 0)
            {
                Logger.LogWarning("CalvoTix: Mount Malefic's ground has no plant 'LGW_d35' (the game's wheat) - its fields stay as the game has them.");
                return;
            }
            Vector3 org = terr.transform.position;
            Vector3 size = td.size;
            float cw = size.x / res;
            float ch = size.z / resH;
            // The sample is a fixed square 28 by 28 frame units wide, from x -494 to -466 and z
            // 302 to 330, converted to detail cells below.
            Vector3 lo = _maleficFrame.TransformPoint(new Vector3(-494f, 0f, 302f));
            Vector3 hi = _maleficFrame.TransformPoint(new Vector3(-466f, 0f, 330f));
            int i0 = Mathf.Clamp(Mathf.FloorToInt((lo.x - org.x) / cw), 0, res - 1);
            int i1 = Mathf.Clamp(Mathf.FloorToInt((hi.x - org.x) / cw), 0, res - 1);
            int j0 = Mathf.Clamp(Mathf.FloorToInt((lo.z - org.z) / ch), 0, resH - 1);
            int j1 = Mathf.Clamp(Mathf.FloorToInt((hi.z - org.z) / ch), 0, resH - 1);
            _maleficWheat = td.GetDetailLayer(i0, j0, i1 - i0 + 1, j1 - j0 + 1, _maleficWheatLayer);
            long g = 0;
            foreach (int v in _maleficWheat)
            {
                g += v;
            }
            // A sample with no plants at all is dropped, so wheat fields are then left as the
            // terrain has them instead of being cleared.
            if (g == 0)
            {
                _maleficWheat = null;
            }
            Logger.LogInfo("CalvoTix: Mount Malefic's wheat is ground plant " + _maleficWheatLayer + " ('LGW_d35'); its pattern taken from the west field, "
                           + (i1 - i0 + 1) + " x " + (j1 - j0 + 1) + " spots, " + g + " tufts.");
        }
        /// <summary>
        /// Paints the plots listed in MaleficSown with the ground's field texture, once for each
        /// TerrainData. The marker is stored before any painting, so a later throw does not repeat
        /// the work on every call.
        /// </summary>
        private void MaleficPaint()
        {
            Terrain terr = _maleficFarm != null ? _maleficFarm.terr : null;
            if (terr == null || _maleficFrame == null)
            {
                return;
            }
            TerrainData td = terr.terrainData;
            if (td == _maleficPaintDone)
            {
                return;
            }
            _maleficPaintDone = td;
            int layer = LayerNamed(td, "Field 1", "Field 2");
            if (layer < 0)
            {
                Logger.LogInfo("CalvoTix: Mount Malefic's ground has no field paint - the new fields keep their ground.");
                return;
            }
            int n = td.alphamapLayers;
            int res = td.alphamapResolution;
            Vector3 org = terr.transform.position;
            Vector3 size = td.size;
            // The alphamap is square, so one resolution sets the cell size on both axes.
            float cw = size.x / res;
            float ch = size.z / res;
            int n2 = 0;
            foreach (int i in MaleficSown)
            {
                Vector2[] poly = PolyOf(MaleficPlots[i].poly);
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minZ = float.MaxValue;
                float maxZ = float.MinValue;
                foreach (Vector2 p in poly)
                {
                    minX = Mathf.Min(minX, p.x);
                    maxX = Mathf.Max(maxX, p.x);
                    minZ = Mathf.Min(minZ, p.y);
                    maxZ = Mathf.Max(maxZ, p.y);
                }
                // The box is grown by 1.5 units, the width of the feather outside the polygon.
                // Floor and Ceil make the cell range cover the whole feather.
                Vector3 lo = _maleficFrame.TransformPoint(new Vector3(minX - 1.5f, 0f, minZ - 1.5f));
                Vector3 hi = _maleficFrame.TransformPoint(new Vector3(maxX + 1.5f, 0f, maxZ + 1.5f));
                int i0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.x, hi.x) - org.x) / cw), 0, res - 1);
                int i1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(lo.x, hi.x) - org.x) / cw), 0, res - 1);
                int j0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.z, hi.z) - org.z) / ch), 0, res - 1);
                int j1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(lo.z, hi.z) - org.z) / ch), 0, res - 1);
                int w = i1 - i0 + 1;
                int h = j1 - j0 + 1;
                if (w <= 0 || h <= 0)
                {
                    continue;
                }
                float[,,] al = td.GetAlphamaps(i0, j0, w, h);
                for (int z = 0; z < h; z++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Vector3 p = _maleficFrame.InverseTransformPoint(new Vector3(org.x + (i0 + x + 0.5f) * cw, _maleficFrame.position.y,
                                                                                    org.z + (j0 + z + 0.5f) * ch));
                        Vector2 q2 = new Vector2(p.x, p.z);
                        // The weight is 1 inside and falls linearly to 0 at 1.5 units outside the
                        // edge. A cell 0.75 outside gets 0.5, which smoothstep below leaves at
                        // 0.5. A cell 0.3 outside gets 0.8, which becomes 0.896.
                        float t = Inside(poly, q2) ? 1f : 1f - Mathf.Clamp01(EdgeDistance(poly, q2) / 1.5f);
                        if (t <= 0.01f)
                        {
                            continue;
                        }
                        t = t * t * (3f - 2f * t);
                        for (int m = 0; m < n; m++)
                        {
                            // Scaling every layer by 1 - t and then adding t to the field layer
                            // keeps the weights' total: a cell whose weights summed to 1 still
                            // sums to 1.
                            al[z, x, m] *= 1f - t;
                        }
                        al[z, x, layer] += t;
                        n2++;
                    }
                }
                td.SetAlphamaps(i0, j0, al);
            }
            Logger.LogInfo("CalvoTix: Mount Malefic's new fields (1, 3 and 5) painted with the ground's '"
                           + td.terrainLayers[layer].name + "' - " + n2 + " paint cell(s), feathered. In memory only.");
        }
        /// <summary>
        /// Rotates a house-relative offset by a fixed -15 degree yaw and adds the house position.
        /// An offset of (1, 0) lands at about (house x + 0.966, house z + 0.259).
        /// </summary>
        private static Vector2 HouseAt(float x, float z)
        {
            float yaw = -15f * Mathf.Deg2Rad;
            float cy = Mathf.Cos(yaw);
            float sy = Mathf.Sin(yaw);
            return new Vector2(MaleficHouseAt[0] + x * cy + z * sy, MaleficHouseAt[1] - x * sy + z * cy);
        }
        /// <summary>
        /// Works the same way as HouseAt, but uses the barn's position and its yaw taken from
        /// MaleficBarnAt[2].
        /// </summary>
        private static Vector2 BarnAt(float x, float z)
        {
            float yaw = MaleficBarnAt[2] * Mathf.Deg2Rad;
            float cy = Mathf.Cos(yaw);
            float sy = Mathf.Sin(yaw);
            return new Vector2(MaleficBarnAt[0] + x * cy + z * sy, MaleficBarnAt[1] - x * sy + z * cy);
        }
    }
}
