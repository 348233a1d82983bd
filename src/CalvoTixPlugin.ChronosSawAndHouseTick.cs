/*
 * Runs the Chronos site: a sawbench that turns one bought bundle of logs into several lumber
 * bundles on the stacking ground, and a per-frame tick that builds and keeps up the Chronos house
 * and its yard. ChronosHomeTick moves through its stages one per call. First it levels the yard
 * once for each terrain data, which sets the floor height _chHy and clears grass. Then it takes
 * the house from the town scene, then builds the yard parts, and after that it shows the house,
 * ticks its estate and grants the house's garden plots. ChronosHomeReset clears the references the
 * tick tests, so the take and build stages run again. ChTileMat and ChFireplace supply the house's
 * tile material and fireplace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // Chronos's sawbench: a bought bundle of logs becomes bundles of lumber on the stacking ground
        internal void ChronosSawTake(ChronosSaw saw, PickupableItem held)
        {
            // A null hand or a hand holding no ShipItem ends the call quietly. Every check down to
            // the fee check only writes a note, so any refusal leaves the logs and coins as they
            // were.
            ShipItem item = held != null ? held.GetComponent<ShipItem>() : null;
            if (item == null || saw == null)
                return;
            if (saw.Working)
            {
                Note("The saw is working.");
                return;
            }
            SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
            // -1 marks an item with no SaveablePrefab; it matches neither prefab index and ends at
            // the "takes a bundle of logs" note.
            int prefabIndex = saveable != null ? saveable.prefabIndex : -1;
            // A negative _kLogItem or _kLumItem means the game's prefab was not found. Testing
            // this first also keeps a -1 prefabIndex from matching a -1 index.
            if (_kLogItem < 0 || _kLumItem < 0)
            {
                Note("The saw cannot work (see the log).");
                return;
            }
            if (prefabIndex == _kLumItem)
            {
                Note("That is sawn already.");
                return;
            }
            if (prefabIndex != _kLogItem)
            {
                Note("The saw takes a bundle of logs.");
                return;
            }
            if (!item.sold)
            {
                Note("Buy it first.");
                return;
            }
            Good good = item.GetComponent<Good>();
            // A mission index above -1 means the good belongs to a delivery, so it is refused.
            if (good != null && good.GetMissionIndex() > -1)
            {
                Note("That is cargo for a delivery.");
                return;
            }
            TsEoLook();
            if (TsEoFinanced(item))
            {
                Note("Repay or sell the financed logs first.");
                return;
            }
            GameObject[] prefabs = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            // The lumber prefab must be in the game's prefab directory and the farm's pad must
            // exist, because the bundles are instantiated from the one and turned by the other.
            if (prefabs == null || _kLumItem >= prefabs.Length || prefabs[_kLumItem] == null || _chFarm == null || _chFarm.pad == null)
            {
                Note("The saw cannot work (see the log).");
                return;
            }

            // The configured count is clamped to 1..4, and is 2 when there is no config entry; for
            // example, a setting of 6 gives 4 bundles and a setting of 0 gives 1.
            int count = Mathf.Clamp(_kiciaLumber != null ? _kiciaLumber.Value : 2, 1, 4);
            // The same taken set goes to every ChFree call. The first search that fails ends the
            // loop.
            HashSet<int> taken = new HashSet<int>();
            List<Vector3> spots = new List<Vector3>();
            for (int n = 0; n < count; n++)
            {
                Vector3 spot;
                if (!ChFree(_kLumSize, taken, 2000, _kLumLift, item, out spot))
                    break;
                spots.Add(spot);
            }
            // It is all or nothing: with fewer free spots than bundles, nothing is made and the
            // logs stay.
            if (spots.Count < count)
            {
                Note("No room on the stacking ground for " + count.ToString() + (count == 1 ? " bundle" : " bundles") + " of lumber. Take bundles away first.");
                return;
            }

            // logs grown on the player's own plots carry their own health mark and are sawn free
            bool ownLogs = Mathf.Abs(item.health - KiciaGrownMark) < 0.01f;
            // Own logs, or a missing fee entry, give a fee of 0, and a negative configured fee is
            // raised to 0.
            int fee = ownLogs || _chSawFee == null ? 0 : Mathf.Max(0, _chSawFee.Value);
            int cur = 0;
            string coin = "coins";
            // The currency index and name are read as seen from the Chronos farm; the same cur is
            // used for the balance check and later for Pay.
            OnSite(_chFarm, () =>
            {
                cur = LocalCur;
                coin = LocalName;
            });
            if (fee > 0 && Coins(cur) < fee)
            {
                Note("Sawing a bought bundle of logs costs " + fee.ToString() + " " + coin + " (you have " + Coins(cur).ToString() + ").\nLogs from your own plots are sawn free.");
                return;
            }

            // Every bundle gets one rotation, the pad's rotation composed with _kLumLay.
            Quaternion lay = _chFarm.pad.rotation * _kLumLay;
            List<GameObject> made = new List<GameObject>();
            // The bundles are made before any fee is taken or the logs are destroyed, so a failure
            // part way can be rolled back whole.
            try
            {
                foreach (Vector3 spot in spots)
                {
                    GameObject bundle = Instantiate(prefabs[_kLumItem], spot, lay);
                    made.Add(bundle);
                    ShipItem bundleItem = bundle.GetComponent<ShipItem>();
                    // Throwing here sends control to the rollback below, which removes the bundles
                    // already made.
                    if (bundleItem == null)
                        throw new Exception("the game's lumber bundle is not an item");
                    // New bundles count as bought, belong to no delivery and are registered for
                    // saving, the same state the checks above demand of the logs.
                    bundleItem.sold = true;
                    Good bundleGood = bundle.GetComponent<Good>();
                    if (bundleGood != null)
                        bundleGood.RegisterAsMissionless();
                    SaveablePrefab bundleSave = bundle.GetComponent<SaveablePrefab>();
                    if (bundleSave != null)
                        bundleSave.RegisterToSave();
                }
            }
            catch (Exception ex)
            {
                // Rollback: each bundle made so far goes through DestroyItem when it has a
                // ShipItem, and through plain Destroy otherwise or when DestroyItem throws. No
                // coins have been taken yet.
                foreach (GameObject bundle in made)
                {
                    if (bundle == null)
                        continue;
                    ShipItem bundleItem = bundle.GetComponent<ShipItem>();
                    try
                    {
                        if (bundleItem != null)
                            bundleItem.DestroyItem();
                        else
                            Destroy(bundle);
                    }
                    catch (Exception)
                    {
                        Destroy(bundle);
                    }
                }
                Note("The saw could not do it (see the log).");
                Logger.LogWarning("Sailwind Farming: Chronos's saw - " + ex.Message + "\n" + ex.StackTrace);
                return;
            }

            // Payment comes only after every bundle exists.
            if (fee > 0)
                Pay(fee, cur, "the saw");
            try
            {
                // Logs still in the player's hand are dropped before being destroyed. Errors from
                // dropping are ignored so that DestroyItem still runs.
                PickupableItem pickup = item;
                if (pickup.held != null)
                    pickup.held.DropItem();
            }
            catch (Exception)
            {
            }
            item.DestroyItem();
            saw.Work(8f);
            // A failure to play the sound is swallowed, so it cannot stop the closing note.
            try
            {
                UISoundPlayer.instance.PlayUISound((UISounds)9, 0.6f, 0.6f);
            }
            catch (Exception)
            {
            }
            // For example, 1 gives "A bundle", 2 gives "Two bundles" and 3 gives "3 bundles".
            string what = count == 1 ? "A bundle" : count == 2 ? "Two bundles" : count.ToString() + " bundles";
            // The tail names the fee when one was paid, otherwise the free own logs. A fee of 0
            // from a missing config adds nothing.
            Note(what + " of lumber set out on the stacking ground." + (fee > 0 ? "\nPaid " + fee.ToString() + " " + coin + " to saw bought logs." : ownLogs ? "\nYour own logs: no fee." : ""));
        }

        private void ChronosHomeReset()
        {
            // Clearing _chPieceFor and _chHouseGo makes ChronosHomeTick repeat its take and build
            // stages. _chGround is left alone, so the ground is not levelled again.
            _chHouseGo = null;
            _chPieceFor = null;
            _chHomeTry = 0f;
            _chTentPad = null;
            _chGarden = null;
            // The sign slots are emptied, but the array and the _chHouse object are kept.
            for (int i = 0; i < _chPlotSigns.Length; i++)
                _chPlotSigns[i] = null;
            if (_chHouse != null)
            {
                _chHouse.building = null;
                _chHouse.sign = null;
            }
        }

        internal static void FireLog(string s, bool warn)
        {
            // With no plugin instance the message is dropped. Only warnings get the mod's prefix.
            if (Instance == null)
                return;
            if (warn)
            {
                Instance.Logger.LogWarning("Sailwind Farming: " + s);
                return;
            }
            Instance.Logger.LogInfo(s);
        }

        private string ChFireplace(GameObject at, Transform smokeAt)
        {
            // The fireplace is added to the given object, configured and then initialised with the
            // world button layer, and Init's text is logged. The returned description repeats the
            // values set here and has to be changed along with them.
            HouseFireplace fireplace = at.AddComponent<HouseFireplace>();
            fireplace.logsHeld = 12;
            fireplace.hoursPerLog = 4f;
            fireplace.firedogs = false;
            fireplace.grate = true;
            fireplace.showMax = 4;
            fireplace.smokeAt = smokeAt;
            string result = fireplace.Init(WorldButtonLayer());
            Logger.LogInfo("Sailwind Farming: the Chronos house's " + result);
            return "it takes 12 logs, 4 game hours each, shows four at most";
        }

        // the church's tiles from the abbey bundle, or terracotta when the bundle is missing
        private Material ChTileMat(bool dark, out float repeat)
        {
            // The farm shader is used when present, otherwise Standard.
            Shader shader = _farmSh != null ? _farmSh : Shader.Find("Standard");
            Texture2D tiles = null;
            // The abbey tiles repeat at 3.17 scaled by AbS; the terracotta fallback resets this to
            // a flat 2.4.
            repeat = 3.17f * AbS;
            Material mat;
            try
            {
                // The abbey bundle is loaded once and kept in _abBundle. If the file is absent,
                // nothing is cached, so later calls look for it again unless _abNoBundle is set.
                if (_abBundle == null && !_abNoBundle)
                {
                    string path = Path.Combine(Path.GetDirectoryName(Info.Location), AbbeyBundleFile);
                    if (File.Exists(path))
                        _abBundle = AssetBundle.LoadFromFile(path);
                }
                if (_abBundle != null)
                    tiles = _abBundle.LoadAsset<Texture2D>(dark ? "abbey_floor_dark" : "abbey_floor");
            }
            catch (Exception ex)
            {
                // A load failure is only logged; tiles stays null and the terracotta branch runs.
                Logger.LogWarning("Sailwind Farming: the church's tiles for the Chronos house - " + ex.Message);
            }
            if (tiles != null)
            {
                // The tile picture is muted toward AbbeyColourK times the light or dark colour.
                // Where the shader has a gloss property, dark tiles are glossier (0.55) than light
                // ones (0.42).
                mat = Mat(shader, AbbeyMutedTex(tiles, AbbeyColourK * (dark ? ChTileDarkColour : ChTileColour)));
                mat.name = "chronos house " + tiles.name;
                if (mat.HasProperty("_Glossiness"))
                    mat.SetFloat("_Glossiness", dark ? 0.55f : 0.42f);
            }
            else
            {
                repeat = 2.4f;
                // The dark variant also gets a grey-brown tint, and both variants get a low gloss
                // of 0.1.
                mat = Mat(shader, TerracottaTex(512, dark ? 4473 : 4471));
                if (dark)
                    mat.color = new Color(0.45f, 0.4f, 0.38f);
                if (mat.HasProperty("_Glossiness"))
                    mat.SetFloat("_Glossiness", 0.1f);
                Logger.LogWarning("Sailwind Farming: the church's tile pictures were not found - the Chronos house has the Fort house's terracotta tiles.");
            }
            // The material goes through SigMat under the tag "ChTileMat", and SigMat's result is
            // returned.
            return AlveLia.TextureLook.SigMat(mat, "ChTileMat");
        }

        private void ChronosHomeTick(GameObject scen)
        {
            // Nothing runs without the frame, scene, farm and terrain, or away from the island.
            if (_chFrame == null || scen == null || _chFarm == null || _chFarm.terr == null)
                return;
            if (!AlveLia.IslandLoad.Near(ChIsland))
                return;

            // level the yard once per terrain data
            if (_chGround != _chFarm.terr.terrainData)
            {
                // The terrain data is recorded before levelling, so a throwing ChLevel is not
                // retried every frame. The return leaves the later stages for the next tick.
                _chGround = _chFarm.terr.terrainData;
                try
                {
                    Logger.LogInfo("Sailwind Farming: the Chronos house's ground - " + ChLevel(_chFarm.terr));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Sailwind Farming: levelling the Chronos house's ground - " + ex.Message + "\n" + ex.StackTrace);
                }
                return;
            }
            // The tick stops while the floor height is NaN; ChLevel assigns _chHy only after the
            // yard has ground samples.
            if (float.IsNaN(_chHy))
                return;

            // The take stage is gated by Due with 20 and by a build turn; a refused turn zeroes
            // _chHomeTry.
            if (_chPieceFor != scen || _chBuilt == null)
            {
                if (!AlveLia.IslandLoad.Due(ref _chHomeTry, ref _chHomeSeen, ChIsland, 20f))
                    return;
                if (!AlveLia.IslandLoad.BuildTurn())
                {
                    _chHomeTry = 0f;
                    return;
                }
                try
                {
                    Logger.LogInfo("Sailwind Farming: the Chronos house taken from the town - " + ChTake(scen.transform));
                    // _chPieceFor is set only on success, so a failed take is tried again; only
                    // the first four failures are logged, while _chPieceNotes counts 0 to 3.
                    _chPieceFor = scen;
                }
                catch (Exception ex)
                {
                    if (_chPieceNotes++ < 4)
                        Logger.LogWarning("Sailwind Farming: taking the Chronos house from the town - " + ex.Message + "\n" + ex.StackTrace);
                }
                return;
            }

            if (_chHouseGo == null)
            {
                if (!AlveLia.IslandLoad.BuildTurn())
                    return;
                try
                {
                    Logger.LogInfo("Sailwind Farming: the Chronos house's yard built - " + ChOwnParts());
                }
                catch (Exception ex)
                {
                    // A half-built yard is detached and destroyed, then replaced by an empty
                    // placeholder under the frame. Because _chHouseGo is then not null, this stage
                    // does not repeat every tick.
                    if (_chHouseGo != null)
                    {
                        _chHouseGo.transform.SetParent(null, false);
                        Destroy(_chHouseGo);
                    }
                    _chHouseGo = new GameObject("Chronos house yard (not built)");
                    _chHouseGo.transform.SetParent(_chFrame, false);
                    Logger.LogWarning("Sailwind Farming: building the Chronos house's yard - " + ex.Message + "\n" + ex.StackTrace);
                }
                return;
            }

            ChronosHomeShow(true);
            EstateTickOne(_chHouse);
            // _chPlaySince holds the time play began and is -1 when not playing. Plots are granted
            // only after 10 seconds of unbroken play while the house is owned.
            if (!GameState.playing)
                _chPlaySince = -1f;
            else if (_chPlaySince < 0f)
                _chPlaySince = Time.time;

            // the house's garden plots come with the house: the first crop is planted free
            PlotState[] states = _chFarm.state;
            if (states == null || !ChHouseOwned || _chPlaySince < 0f || Time.time - _chPlaySince < 10f)
                return;
            // Indices 4 to 6 are the house's plots; the log numbers them 1 to 3 as plot - 4 + 1.
            for (int index = 4; index < 7 && index < states.Length; index++)
            {
                if (states[index] == null || states[index].owned)
                    continue;
                // The index is copied so the lambda captures its own plot rather than the loop
                // variable.
                int plot = index;
                OnSite(_chFarm, () =>
                {
                    PlotState state = _plots[plot];
                    state.owned = true;
                    bool planted = false;
                    // Only a plot never planted and with no day history gets its crop; an owned
                    // plot with a crop is just marked owned. FarmPack runs after each change.
                    if (state.planted < 0 && state.day.Count == 0)
                    {
                        state.crop = Plots[plot].crop;
                        state.pick = -1;
                        state.planted = Day;
                        state.fert = 0;
                        state.season = SeasonMark(InSeason(state.crop, Day));
                        planted = true;
                    }
                    FarmPack();
                    Logger.LogInfo("Sailwind Farming: Chronos's garden plot " + (plot - 4 + 1).ToString() + " - " + (planted ? "its first crop of " + Lines[state.crop].name.ToLower() + " planted with the house, free." : "it was planted already: left as it is."));
                });
            }
        }

        // sets the yard level at its mean ground height, sinks the ground under the houses and blends the edges
        private string ChLevel(Terrain terr)
        {
            TerrainData data = terr.terrainData;
            Transform frame = _chFrame;
            Vector3 origin = terr.transform.position;
            Vector3 size = data.size;
            // The bounding box covers the yard outline and the neighbour's corners padded by 0.3.
            Vector2[] yard = ChYardOutline();
            float sum = 0f;
            int samples = 0;
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (Vector2 corner in yard)
            {
                minX = Mathf.Min(minX, corner.x);
                maxX = Mathf.Max(maxX, corner.x);
                minZ = Mathf.Min(minZ, corner.y);
                maxZ = Mathf.Max(maxZ, corner.y);
            }
            // Corners at three margins give the footprint (0.3), an inner area (-0.15) and an
            // apron (1.2) for each house.
            Vector2[] house = ChHouseCorners(0.3f);
            Vector2[] neighbour = ChNeighCorners(0.3f);
            Vector2[] houseInner = ChHouseCorners(-0.15f);
            Vector2[] neighbourInner = ChNeighCorners(-0.15f);
            Vector2[] houseApron = ChHouseCorners(1.2f);
            Vector2[] neighbourApron = ChNeighCorners(1.2f);
            foreach (Vector2 corner in neighbour)
            {
                minX = Mathf.Min(minX, corner.x);
                maxX = Mathf.Max(maxX, corner.x);
                minZ = Mathf.Min(minZ, corner.y);
                maxZ = Mathf.Max(maxZ, corner.y);
            }
            // Ground is sampled on a 1-unit grid in frame coordinates, at yard points only. A box
            // from -3.4 to 2.6 samples x = -3.4, -2.4 … 2.6.
            for (float x = minX; x <= maxX; x++)
            {
                for (float z = minZ; z <= maxZ; z++)
                {
                    if (!Inside(yard, new Vector2(x, z)))
                        continue;
                    float ground = FrameGround(terr, frame, x, z);
                    sum += ground;
                    samples++;
                    lowest = Mathf.Min(lowest, ground);
                    highest = Mathf.Max(highest, ground);
                }
            }
            // With no point inside the yard it throws, so _chHy stays unset.
            if (samples == 0)
                throw new Exception("the yard is not on the ground");

            float level = sum / samples;
            // The floor sits 0.12 above the yard's mean ground.
            _chHy = level + 0.12f;
            int res = data.heightmapResolution;
            // A heightmap of res samples spans res - 1 cells; for example, 1000 m at res 513 gives
            // about 1.95 m per cell.
            float cellX = size.x / (res - 1);
            float cellZ = size.z / (res - 1);
            // The edited block reaches 3.5 past the box, 2.5 for the blend and 1 extra, then is
            // converted to heightmap indices clamped to the map.
            Vector3 low = frame.TransformPoint(new Vector3(minX - 2.5f - 1f, 0f, minZ - 2.5f - 1f));
            Vector3 high = frame.TransformPoint(new Vector3(maxX + 2.5f + 1f, 0f, maxZ + 2.5f + 1f));
            int x0 = Mathf.Clamp(Mathf.FloorToInt((low.x - origin.x) / cellX), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((high.x - origin.x) / cellX), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((low.z - origin.z) / cellZ), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((high.z - origin.z) / cellZ), 0, res - 1);
            int width = x1 - x0 + 1;
            int depth = z1 - z0 + 1;
            float[,] heights = data.GetHeights(x0, z0, width, depth);
            int changed = 0;
            float most = 0f;
            for (int row = 0; row < depth; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    Vector3 local = frame.InverseTransformPoint(new Vector3(origin.x + (x0 + col) * cellX, frame.position.y, origin.z + (z0 + row) * cellZ));
                    Vector2 at = new Vector2(local.x, local.z);
                    // Normalised height times size.y, plus the terrain's origin, minus the frame's
                    // y gives height in the frame's terms.
                    float ground = heights[row, col] * size.y + origin.y - frame.position.y;
                    float target = level;
                    bool underHouse = Inside(house, at) || Inside(neighbour, at);
                    bool inYard = Inside(yard, at);
                    // Under a footprint the target is no higher than 0.18 below the floor, and
                    // outside the yard it only ever lowers ground. Inner areas sink at least 0.9
                    // below the floor.
                    if (underHouse)
                        target = Mathf.Min(inYard ? level : ground, _chHy - 0.18f);
                    if (Inside(houseInner, at) || Inside(neighbourInner, at))
                        target = Mathf.Min(target, _chHy - 0.9f);
                    // Apron ground higher than 0.1 below the floor is pulled down to that height.
                    bool apron = !underHouse && !inYard && ground > _chHy - 0.1f && (Inside(houseApron, at) || Inside(neighbourApron, at));
                    if (apron)
                        target = _chHy - 0.1f;
                    // Outside, the weight falls from 1 at the yard's edge to 0 at 2.5 away and is
                    // then smoothstepped: a point 1.25 away has weight 0.5, which stays 0.5, and
                    // one 0.625 away goes from 0.25 to 0.15625.
                    float weight = inYard || underHouse || apron ? 1f : 1f - Mathf.Clamp01(EdgeDistance(yard, at) / 2.5f);
                    if (weight <= 0.001f)
                        continue;
                    weight = weight * weight * (3f - 2f * weight);
                    float height = Mathf.Lerp(ground, target, weight);
                    // Changes under 2 mm are skipped and not counted.
                    if (Mathf.Abs(height - ground) < 0.002f)
                        continue;
                    // The value is converted back to the heightmap's 0..1 scale.
                    heights[row, col] = (height - origin.y + frame.position.y) / size.y;
                    changed++;
                    most = Mathf.Max(most, Mathf.Abs(height - ground));
                }
            }
            SetHeightsKeeping(terr, x0, z0, heights, "the Chronos yard");

            int tufts = 0;
            try
            {
                // A grass-clearing failure is ignored, and the count stays 0 for all three
                // polygons.
                tufts = ChClearDetail(terr, yard) + ChClearDetail(terr, ChHouseCorners(0.9f)) + ChClearDetail(terr, ChNeighCorners(0.9f));
            }
            catch (Exception)
            {
            }
            string road = ChRoad(terr);
            return "the yard set level at " + level.ToString("F2") + " m (its ground was " + lowest.ToString("F2") + " to " + highest.ToString("F2") + "; " + changed.ToString() + " height point(s), at most " + most.ToString("F2") + " m), the houses' floor at " + _chHy.ToString("F2") + "; " + tufts.ToString() + " tuft(s) of grass off; " + road + ". In memory only.";
        }

        // removes grass detail inside a polygon given in the frame's coordinates; returns how many tufts went
        private int ChClearDetail(Terrain terr, Vector2[] poly)
        {
            TerrainData data = terr.terrainData;
            int detailWidth = data.detailWidth;
            int detailHeight = data.detailHeight;
            int layers = data.detailPrototypes != null ? data.detailPrototypes.Length : 0;
            // A terrain with no detail layers has nothing to clear.
            if (detailWidth <= 0 || layers == 0)
                return 0;
            Vector3 origin = terr.transform.position;
            Vector3 size = data.size;
            Vector3 framePos = _chFrame.position;
            // Detail cells are size divided by detailWidth, with no -1 as in the heightmap.
            float cellX = size.x / detailWidth;
            float cellZ = size.z / detailHeight;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (Vector2 corner in poly)
            {
                minX = Mathf.Min(minX, corner.x);
                maxX = Mathf.Max(maxX, corner.x);
                minZ = Mathf.Min(minZ, corner.y);
                maxZ = Mathf.Max(maxZ, corner.y);
            }
            // Polygon corners go to world terms by adding the frame's position only, then to
            // detail indices clamped to the map.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((framePos.x + minX - origin.x) / cellX), 0, detailWidth - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((framePos.x + maxX - origin.x) / cellX), 0, detailWidth - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((framePos.z + minZ - origin.z) / cellZ), 0, detailHeight - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((framePos.z + maxZ - origin.z) / cellZ), 0, detailHeight - 1);
            int width = x1 - x0 + 1;
            int depth = z1 - z0 + 1;
            int removed = 0;
            for (int layer = 0; layer < layers; layer++)
            {
                int[,] detail = data.GetDetailLayer(x0, z0, width, depth, layer);
                bool touched = false;
                for (int row = 0; row < depth; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        // Each cell is tested at its centre (+0.5). Its density value adds to the
                        // count before being zeroed.
                        if (detail[row, col] > 0 && Inside(poly, new Vector2(origin.x + (x0 + col + 0.5f) * cellX - framePos.x, origin.z + (z0 + row + 0.5f) * cellZ - framePos.z)))
                        {
                            removed += detail[row, col];
                            detail[row, col] = 0;
                            touched = true;
                        }
                    }
                }
                // Only layers with a cleared cell are written back.
                if (touched)
                    data.SetDetailLayer(x0, z0, layer, detail);
            }
            return removed;
        }
    }
}
