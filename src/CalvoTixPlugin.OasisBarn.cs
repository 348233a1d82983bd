/*
 * Builds and runs the Oasis farm and its barn, and sows flower meadows on two islands.
 * OasisFarmTick runs each frame: it builds the farm frame once, then takes one build turn at a
 * time for the palms, fences, well and barn, so each heavy step waits for a later frame when no
 * turn is free. EnsureOasisBarn creates the saveable, purchasable house object (_barnSave,
 * _barnBuy, _barnItems). TryBuildBarn reads _barnBuy when it puts up the building, so the barn is
 * only for sale if EnsureOasisBarn ran first. OasisBarnTick then hides the sale board once the
 * barn is bought and puts stored items back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ------------------------------------------------- meadow between the paths
        // Flowers are sown on the grass only: not in the garden, the church or
        // next to the path.
        private string AbbeyMeadow(Terrain terr)
        {
            // Sowing is remembered per TerrainData, so a terrain that reloads with new data is
            // sown again, while repeat calls on the same data return at once.
            if (terr == null || _abFrame == null || _abMeadowFor == terr.terrainData) return "the meadow is sown already.";
            _abMeadowFor = terr.terrainData;
            // The four bounds are frame-local east and north limits, in the same order FeyMeadow
            // passes them. The weight is zero below half grass cover and rises from 0 to 1 as
            // cover goes from 0.5 to 1; for example, g = 0.8 gives 0.6.
            return SowMeadow(terr, _abFrame, AbGrassE0, 792f, 712f, AbGrassN1,
                (e, n) => { float g = AbGrassAt(e,n); if (g < .5f) return 0f;
                    if (AbInGarden(e,n,1f) || AbInChurch(e,n) || AbPathNear(e,n,1.2f)) return 0f;
                    return (g - .5f) * 2f; }, .1f, .22f, 3471); }

        // The same meadow on the fort island: grass-painted ground only, clear of
        // the fields, the orchards, the yard and the barn.
        private string FeyMeadow(Terrain terr)
        {
            // Sowing is remembered per TerrainData in the same way as AbbeyMeadow.
            if (terr == null || _feyFrame == null || _feyMeadowFor == terr.terrainData) return null;
            _feyMeadowFor = terr.terrainData;
            TerrainData td = terr.terrainData;
            TerrainLayer[] layers = td.terrainLayers;
            List<int> grass = new List<int>();
            if (layers != null)
            {
                // Collects every alphamap layer whose TerrainLayer name contains "grass", in any
                // case, and stops at whichever is shorter: the layer array or the alphamap's layer
                // count.
                for (int i = 0; i < layers.Length && i < td.alphamapLayers; i++)
                    if (layers[i] != null && layers[i].name.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0) grass.Add(i);
            }
            if (grass.Count == 0) return "the ground has no grass paint: no flowers.";
            Vector3 tp = terr.transform.position;
            Vector3 fp = _feyFrame.position;
            Vector3 size = td.size;
            int res = td.alphamapResolution;
            // Metres per alphamap texel on each axis; for example, a 1024 m terrain with a 512 map
            // gives 2 m.
            float ax = size.x / res, az = size.z / res;
            // Texel window covering frame-local east −200..175 and north 120..345, clamped to the
            // map. With ax = 2 and the frame 400 m east of the terrain origin, x0 = floor(200/2) =
            // 100 and x1 = ceil(575/2) = 288.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((fp.x - 200f - tp.x) / ax), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((fp.x + 175f - tp.x) / ax), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((fp.z + 120f - tp.z) / az), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((fp.z + 345f - tp.z) / az), 0, res - 1);
            // Only this window is read; the array is indexed [z, x, layer] relative to x0 and z0.
            float[,,] am = td.GetAlphamaps(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
            List<Vector2[]> polys = new List<Vector2[]>();
            foreach (Plot p in FeyPlots)
                if (p.poly != null && p.poly.Length >= 6) polys.Add(PolyOf(p.poly));
            // Maps a frame-local point to its texel inside the window, clamped to the window's
            // edges, and sums the weights of all grass layers there.
            Func<float, float, float> grassAt = (e, n) =>
            {
                int cx = Mathf.Clamp(Mathf.FloorToInt((fp.x + e - tp.x) / ax) - x0, 0, am.GetLength(1) - 1);
                int cz = Mathf.Clamp(Mathf.FloorToInt((fp.z + n - tp.z) / az) - z0, 0, am.GetLength(0) - 1);
                float w = 0f;
                foreach (int g in grass) w += am[cz, cx, g];
                return w;
            };
            return SowMeadow(terr, _feyFrame, -200f, 175f, 120f, 345f,
                (e, n) => { float g = grassAt(e, n); if (g < .6f) return 0f;
                    Vector2 s = new Vector2(e, n);
                    foreach (Vector2[] poly in polys)
                        if (Inside(poly, s) || EdgeDistance(poly, s) < 1.5f) return 0f;
                    // FeyOrchardBoxes holds four numbers per box (east min, east max, north min,
                    // north max); a trailing partial box is ignored.
                    for (int b = 0; b + 3 < FeyOrchardBoxes.Length; b += 4)
                        if (e > FeyOrchardBoxes[b] && e < FeyOrchardBoxes[b + 1] && n > FeyOrchardBoxes[b + 2] && n < FeyOrchardBoxes[b + 3]) return 0f;
                    // The squared-distance tests clear 8 m around the yard, 6 m around the barn
                    // and 16 m around one fixed frame-local point.
                    if ((s - new Vector2(FeyYard[0], FeyYard[1])).sqrMagnitude < 64f
                        || (s - new Vector2(FeyBarnAt[0], FeyBarnAt[1])).sqrMagnitude < 36f
                        || (s - new Vector2(-102.6f, 163f)).sqrMagnitude < 256f) return 0f;
                    // The remaining cover maps 0.6..0.9 onto 0..1; for example, g = 0.75 gives
                    // 0.5.
                    return Mathf.Clamp01((g - .6f) / .3f); }, 0.045f, 0f, 3472);
        }

        // ------------------------------------------------ the Oasis farm's barn
        // The barn's settings, in the Oasis farm section.
        private void BindOasisBarn()
        {
            _barnSale = Config.Bind("Oasis farm", "Barn for sale", true,
                "The farm barn on the road to the dock can be bought like a house: a for sale board on its door, the doors shut until it is paid; once yours, things left in it are saved there. Off: its doors open to anyone (what was stored in it is kept).");
            _barnPrice = Config.Bind("Oasis farm", "Barn price in gold", 150,
                new ConfigDescription("What the board on the barn's door asks, in gold.", new AcceptableValueRange<int>(1, 100000)));
            // The save number is the index into the game's save table that EnsureOasisBarn checks
            // and claims.
            _barnNumber = AlveLia.SaveBlock.Adopted(Config, "Oasis farm", "Barn save number", 238,
                "barn", "the Oasis farm barn", null);
            _barnSign = Config.Bind("Oasis farm", "Barn sign text", "Oasis Farm", "What the sign over the barn's doors says.");
        }

        // True once the Oasis barn has been bought.
        internal static bool BarnOwned => Instance != null && Instance._barnBuy != null && Instance._barnBuy.isPurchased();

        /// <summary>
        /// Creates, once, the invisible barn object that the save system and the purchase code work
        /// with. It gives up for good (_barnDead) when the save number is unusable, and otherwise
        /// returns quietly until the save manager, island and terrain exist.
        /// </summary>
        private void EnsureOasisBarn()
        {
            if (_barnGo != null || _barnDead || _barnSale == null) return;
            if (SaveLoadManager.instance == null) return;
            GameObject island = GameObject.Find(OasisIslandPath);
            if (island == null) return;
            Terrain terr = island.GetComponentInChildren<Terrain>();
            if (terr == null) return;
            SaveableObject[] all = SaveLoadManager.instance.GetCurrentObjects();
            int num = _barnNumber.Value;
            // The number must fall within 1..Length−1 of the current save table.
            if (all == null || num <= 0 || num >= all.Length)
            { Logger.LogWarning("CalvoTix: the save table has " + (all == null ? 0 : all.Length) + " places; number " + num + " is outside it - the Oasis barn cannot be saved."); _barnDead = true; return; }
            // A slot that is already taken is never shared: the barn stays unsaveable and not for
            // sale until the number is changed.
            if (all[num] != null)
            { Logger.LogWarning("CalvoTix: save number " + num + " is already held by '" + all[num].name + "' - the Oasis barn is NOT for sale. Choose another number in F1 > Oasis farm > Barn save number and restart."); _barnDead = true; return; }
            GameObject barn = new GameObject(OasisBarnName);
            // The object stays inactive while its components are added, so Unity does not run
            // their Awake or OnEnable before sceneIndex, price and the other fields are set;
            // SetActive(true) further down starts them.
            barn.SetActive(false);
            barn.transform.SetParent(island.transform, false);
            Vector3 ls = island.transform.lossyScale;
            // Cancels the island's scale, so the barn's children are built in real metres; the
            // 0.001 floor avoids dividing by zero.
            barn.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
            barn.transform.rotation = Quaternion.identity;
            Vector3 tp = terr.transform.position;
            // Uses the same placement as the farm frame in BuildOasisFarm, so OasisBarnAt
            // coordinates mean the same in both.
            barn.transform.position = new Vector3(tp.x + OasisTX, island.transform.position.y, tp.z + OasisTZ);
            // Unity throws when a tag is not defined; the barn is still made, only without the
            // house tag.
            try { barn.tag = "House"; } catch (Exception ex) { Logger.LogWarning("CalvoTix: the 'House' tag - " + ex.Message + " (things left in the barn will not be kept)."); }
            SaveableObject save = barn.AddComponent<SaveableObject>();
            save.sceneIndex = num;
            save.dontLoadPosition = true; // the barn goes where it is built, not where it was left
            PurchasableBoat buy = barn.AddComponent<PurchasableBoat>();
            buy.price = _barnPrice.Value;
            buy.isHouse = true;
            // An inactive child registered as the purchase UI.
            GameObject sale = new GameObject("barn sale");
            sale.transform.SetParent(barn.transform, false);
            sale.SetActive(false);
            buy.RegisterUI(sale);
            BoatLocalItems stam = barn.AddComponent<BoatLocalItems>();
            stam.debugDisableAutoCache = true;
            stam.houseParentIsland = -1;
            // The house volume around the barn's footprint.
            float[] b = OasisBarnAt;
            // OasisBarnAt holds centre east, centre north, angle in degrees, length and width;
            // each half size gets a 0.6 m margin.
            float rad = b[2] * Mathf.Deg2Rad, bl = b[3] * 0.5f + 0.6f, bw = b[4] * 0.5f + 0.6f;
            // long2 runs along the barn's length after rotating by the angle, and wide2 runs
            // across it.
            Vector2 long2 = new Vector2(Mathf.Cos(rad), -Mathf.Sin(rad)), wide2 = new Vector2(Mathf.Sin(rad), Mathf.Cos(rad));
            Vector2 mid = new Vector2(b[0], b[1]);
            float by = FrameGround(terr, barn.transform, b[0], b[1]);
            // The quad reaches a further 0.6 m on the +length end. The height runs from 1.5 m
            // below the ground to 9 m above it. For a 12 × 8 barn, it spans −6.6..7.2 along the
            // length and ±4.6 across.
            HouseVolume(barn, "barn volume", new[] { mid - long2 * bl - wide2 * bw, mid + long2 * (bl + 0.6f) - wide2 * bw, mid + long2 * (bl + 0.6f) + wide2 * bw, mid - long2 * bl + wide2 * bw }, by - 1.5f, by + 9f);
            barn.SetActive(true);
            _barnGo = barn;
            _barnSave = save;
            _barnBuy = buy;
            _barnItems = stam;
            // Reports whether the save table now shows this object at the claimed slot.
            Logger.LogInfo("CalvoTix: the Oasis barn holds save number " + num + " (price " + buy.price + " gold)" + (all[num] == save ? "." : " - but the table shows '" + (all[num] == null ? "nothing" : all[num].name) + "' there."));
        }

        // Builds the barn when it is missing, takes the sale sign down once the
        // barn is bought, and puts the things kept in it back when the player is near.
        private bool OasisBarnTick()
        {
            // A true result tells OasisFarmTick that this frame's build turn was spent.
            if (_oasisFrame == null || _oasisFarm.terr == null) return false;
            if (_oasisBarnGo == null && TryBuildBarn()) return true;
            // The door board is hidden as soon as the purchase is recorded.
            if (_barnDoorSign != null && _barnDoorSign.activeSelf && BarnOwned) _barnDoorSign.SetActive(false);
            // Item restoring is checked at most once a second.
            if (_barnItems == null || _oasisBarnGo == null || Time.time < _barnItemTick) return false;
            _barnItemTick = Time.time + 1f;
            if (_barnSave != null) KeptCratesFollow(_barnSave.sceneIndex);
            // Nothing is spawned while the cache is empty or OnlyLostWait holds.
            if (!_barnItems.HasLocalItems() || OnlyLostWait(_barnItems)) return false;
            Camera cam = Camera.main;
            // Items are only restored when the camera is within 300 m of the building.
            if (cam == null || Vector3.Distance(cam.transform.position, _oasisBarnGo.transform.position) > 300f) return false;
            if (!KeptStands(_barnItems, _oasisBarnGo, null)) return false;
            // Pushes this frame's transform changes to physics before items are spawned against
            // the building's colliders.
            try { Physics.SyncTransforms(); } catch (Exception) { }
            try
            {
                // SpawnCachedItems is reached by reflection. If it is missing or throws,
                // _barnItems is cleared, which stops all further attempts through the guard above.
                MethodInfo spawn = AccessTools.Method(typeof(BoatLocalItems), "SpawnCachedItems");
                if (spawn != null)
                {
                    int put = SpawnKept(_barnItems, spawn, "the Oasis barn");
                    // Marks the cache as loaded after the spawn.
                    _barnItems.SetItemsLoaded(true);
                    Logger.LogInfo("CalvoTix: " + put + " thing(s) kept in the Oasis barn put back where they were left.");
                }
                else
                {
                    Logger.LogWarning("CalvoTix: BoatLocalItems.SpawnCachedItems not found - things kept in the barn stay in the save.");
                    _barnItems = null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: putting back the things kept in the Oasis barn - " + ex.Message);
                _barnItems = null;
            }
            return false;
        }

        // The barn building itself, made by the Oasis house plugin's warehouse code
        // on levelled ground. True when this frame's build turn was used.
        private bool TryBuildBarn()
        {
            // Attempts are spaced by IslandLoad.Due on the barn's own timer.
            if (!AlveLia.IslandLoad.Due(ref _barnTry, ref _barnIlSeen, _oasisFarm.island, 3f)) return false;
            OasisHouseFix.OasisHouseFixPlugin house = OasisHouseFix.OasisHouseFixPlugin.Instance;
            if (house == null || !house.BuildingLoaded) return false;
            // Without a free turn, the timer is reset so the next frame tries again; true ends
            // this frame's barn work.
            if (!AlveLia.IslandLoad.BuildTurn()) { _barnTry = 0f; return true; }
            Terrain terr = _oasisFarm.terr;
            Transform fr = _oasisFrame;
            float bx = OasisBarnAt[0], bz = OasisBarnAt[1], len = OasisBarnAt[3], wide = OasisBarnAt[4];
            GameObject go = new GameObject("Sailwind Farming (Oasis barn) building");
            go.transform.SetParent(fr, false);
            go.transform.localRotation = Quaternion.Euler(0f, OasisBarnAt[2], 0f);
            float ground = FrameGround(terr, fr, bx, bz);
            go.transform.localPosition = new Vector3(bx, ground, bz);
            // The floor sits on the highest of the footprint's corners, edge middles and centre.
            float floor = float.MinValue;
            foreach (float x in new[] { -len * 0.5f, 0f, len * 0.5f })
            {
                foreach (float z in new[] { -wide * 0.5f, 0f, wide * 0.5f })
                {
                    Vector3 w = go.transform.TransformPoint(new Vector3(x, 0f, z));
                    floor = Mathf.Max(floor, terr.SampleHeight(w) + terr.transform.position.y - go.transform.position.y);
                }
            }
            string levelled = LevelUnderBarn(terr, go.transform, len, wide, floor);
            int layer = WorldButtonLayer();
            List<Transform> doors = new List<Transform>();
            Material timber = null;
            string built = null;
            // With the sale setting off, no purchase link is passed, so the building opens to
            // anyone.
            PurchasableBoat buy = _barnSale.Value ? _barnBuy : null;
            try
            {
                built = house.BuildFarmBarn(go.transform, len, wide, floor, buy, layer, _barnSign.Value,
                    buy != null ? "The barn is for sale.\nIts price is on the door." : "", doors, out timber);
            }
            catch (Exception ex)
            {
                // A failed build is removed and not tried again for 60 s.
                Destroy(go);
                _barnTry = Time.time + 60f;
                Logger.LogWarning("CalvoTix: building the Oasis barn - " + ex.Message + "\n" + ex.StackTrace);
                return true;
            }
            // A null result means nothing was built; the object is dropped and later calls try
            // again.
            if (built == null) { Destroy(go); return false; }
            _oasisBarnGo = go;
            built += levelled;
            // Clears grass within 0.6 × the longer side; for example, a 12 m barn clears 7.2 m.
            ClearGrassAround(terr, go.transform.position, Mathf.Max(len, wide) * 0.6f);
            // The board goes on the second door, and only while the barn is unsold.
            if (buy != null && !buy.isPurchased() && doors.Count > 1) BarnDoorSign(doors[1], timber);
            Logger.LogInfo("CalvoTix: Oasis's barn built by the Oasis house's own warehouse code - " + built
                + (buy == null ? "not for sale (F1, or its save number is taken): its doors open to anyone." : buy.isPurchased() ? "yours." : "for sale for " + buy.price + " gold, the board on its door."));
            return true;
        }

        // A for-sale board on the barn door: clicking it buys the barn.
        private void BarnDoorSign(Transform door, Material timber)
        {
            _barnDoorSign = new GameObject("for sale sign on the barn door");
            _barnDoorSign.transform.SetParent(door, false);
            // Placed on the door's face and turned 180°, so it faces outward.
            _barnDoorSign.transform.localPosition = new Vector3(0.47f, 1.5f, 0.06f);
            _barnDoorSign.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // Falls back to the farm timber when the building gave no material.
            Material mat = timber != null ? timber : _farmTimber;
            Mb mb = new Mb(1f, true);
            // A 0.62 × 0.3 × 0.03 box, the same size as the collider added below.
            mb.Box(V(-0.31f, -0.15f, -0.015f), V(0.31f, 0.15f, 0.015f));
            GameObject board = new GameObject("board");
            board.transform.SetParent(_barnDoorSign.transform, false);
            board.AddComponent<MeshFilter>().sharedMesh = mb.Mesh("barn door sign board");
            board.AddComponent<MeshRenderer>().sharedMaterial = mat;
            board.AddComponent<BoxCollider>().size = new Vector3(0.62f, 0.3f, 0.03f);
            int layer = WorldButtonLayer();
            // The world-button layer lets clicks reach the board.
            board.layer = layer;
            GameObject price = new GameObject("price");
            price.transform.SetParent(board.transform, false);
            // Set just in front of the board's 0.015 m half thickness, so the text is not hidden
            // inside it.
            price.transform.localPosition = V(0f, 0f, -0.018f);
            TextMesh tm = price.AddComponent<TextMesh>();
            tm.text = "FOR SALE\n" + _barnBuy.price + " gold";
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 48;
            tm.characterSize = 0.024f;
            tm.color = new Color(0.05f, 0.04f, 0.03f);
            // Without the game font, the TextMesh keeps its default font and material.
            Font font = GameFont("IMMORTAL");
            if (font != null)
            {
                tm.font = font;
                price.GetComponent<MeshRenderer>().sharedMaterial = TextMat(font);
            }
            Frame(board.transform, mat, 0.62f, 0.3f, 0.015f);
            // BarnSaleSign carries the purchase link and the description shown for the click.
            BarnSaleSign sign = board.AddComponent<BarnSaleSign>();
            sign.sale = _barnBuy;
            sign.description = "Buy the barn for " + _barnBuy.price + " gold";
            // The sign root is also registered as purchase UI, like the inactive "barn sale"
            // child.
            _barnBuy.RegisterUI(_barnDoorSign);
        }

        // Levels the terrain under the barn to its floor, fading out over 1.2 m past
        // its footprint (wider on the door side); steps of a metre or more are left.
        private static string LevelUnderBarn(Terrain terr, Transform at, float len, float wide, float floorLocal)
        {
            TerrainData td = terr.terrainData;
            int res = td.heightmapResolution;
            Vector3 size = td.size;
            Vector3 tp = terr.transform.position;
            // Metres between heightmap samples; the heightmap has res − 1 intervals across the
            // terrain.
            float dx = size.x / (res - 1), dz = size.z / (res - 1);
            // The floor height, normalised 0..1 the way heightmaps store it.
            float target = (at.position.y + floorLocal - tp.y) / size.y;
            float hl = len * 0.5f, hw = wide * 0.5f;
            // Radius of a square window covering the footprint plus its margins: 2.6 m on the
            // +length end, 0.8 m elsewhere, plus the 1.2 m fade. For 12 × 8 it is sqrt(9.8² + 6²)
            // ≈ 11.5 m.
            float reach = Mathf.Sqrt((hl + 2.6f + 1.2f) * (hl + 2.6f + 1.2f) + (hw + 0.8f + 1.2f) * (hw + 0.8f + 1.2f));
            int x0 = Mathf.Clamp(Mathf.FloorToInt((at.position.x - reach - tp.x) / dx), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((at.position.x + reach - tp.x) / dx), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((at.position.z - reach - tp.z) / dz), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((at.position.z + reach - tp.z) / dz), 0, res - 1);
            float[,] h = td.GetHeights(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
            int count = 0;
            float most = 0f;
            for (int zi = 0; zi <= z1 - z0; zi++)
            {
                for (int xi = 0; xi <= x1 - x0; xi++)
                {
                    // Each sample moved into the barn's local frame; it is taken at the barn's
                    // height, so only its x and z matter.
                    Vector3 lp = at.InverseTransformPoint(new Vector3(tp.x + (x0 + xi) * dx, at.position.y, tp.z + (z0 + zi) * dz));
                    // Distance past the footprint along the length, using the 2.6 m margin on the
                    // +x end and 0.8 m on the other; negative means within.
                    float ox = lp.x > hl ? lp.x - (hl + 2.6f) : -lp.x - (hl + 0.8f);
                    float oz = Mathf.Abs(lp.z) - (hw + 0.8f);
                    // The larger of the two distances; samples 1.2 m or more outside are skipped.
                    float outside = Mathf.Max(ox, oz);
                    if (outside >= 1.2f) continue;
                    // Full weight inside, fading smoothly to zero across the 1.2 m band.
                    float weight = outside <= 0f ? 1f : 1f - Smooth(0f, 1.2f, outside);
                    float dh = (target - h[zi, xi]) * size.y;
                    // Differences of a metre or more are left as steps, and those under 5 mm are
                    // skipped as already level.
                    if (Mathf.Abs(dh) >= 1f || Mathf.Abs(dh) < 0.005f) continue;
                    h[zi, xi] = Mathf.Lerp(h[zi, xi], target, weight);
                    most = Mathf.Max(most, Mathf.Abs(dh) * weight);
                    count++;
                }
            }
            // Heights are written back only when some sample changed.
            if (count > 0) SetHeightsKeeping(terr, x0, z0, h, "the ground under a barn (" + at.name + ")");
            return " the ground under it levelled (" + count + " corner(s), up to " + most.ToString("F2") + " m);";
        }

        // A plot's four corners: its quad when it has one, else its rectangle.
        private static Vector2[] PlotQuad(Plot p)
        {
            // The quad is read as four (x, y) pairs in its own order. Otherwise the rect [x0, y0,
            // x1, y1] gives its corners in turn.
            if (p.quad != null && p.quad.Length >= 8)
                return new[] { new Vector2(p.quad[0], p.quad[1]), new Vector2(p.quad[2], p.quad[3]), new Vector2(p.quad[4], p.quad[5]), new Vector2(p.quad[6], p.quad[7]) };
            float[] r = p.rect;
            return new[] { new Vector2(r[0], r[1]), new Vector2(r[2], r[1]), new Vector2(r[2], r[3]), new Vector2(r[0], r[3]) };
        }

        // The Oasis farm: built once the island and its terrain are loaded and
        // near, one build a frame; then the flattening, the scenery's palms,
        // fences and well, and the barn.
        private void OasisFarmTick()
        {
            // With the farm off or not set up, the fields are handed back by clearing
            // FarmRunsOasisFields.
            if (!_farm.Value || _oasisFarm == null) { FarmRunsOasisFields = false; return; }
            if (_oasisFarm.farmGo == null)
            {
                // Building is retried at most every 10 s and only when the island is near.
                if (!AlveLia.IslandLoad.Due(ref _oasisBuildTry, ref _oasisIlSeen, _oasisFarm.island, 10f)) return;
                GameObject island = GameObject.Find(OasisIslandPath);
                if (island == null) return;
                if (!AlveLia.IslandLoad.Near(island.transform)) return;
                Terrain terr = island.GetComponentInChildren<Terrain>();
                if (terr == null) return;
                if (!AlveLia.IslandLoad.BuildTurn()) { _oasisBuildTry = 0f; return; } // one build a frame
                // Materials are fetched only once; the field shader falls back to the farm shader.
                if (_farmSh == null || _farmTimber == null || _farmBoards == null) FortMaterials(island.transform);
                if (_fieldShader == null) _fieldShader = _farmSh;
                BuildOasisFarm(island.transform, terr);
                if (_oasisFrame != null) AlveLia.IslandLoad.Join(_oasisFrame.gameObject, false);
            }
            // Everything below runs only while the frame is near.
            if (_oasisFrame == null || !AlveLia.IslandLoad.Near(_oasisFrame)) return;
            if (_oasisFarm.terr != null && _oasisFrame != null)
            { try { OasisFlatten(_oasisFarm.terr, _oasisFrame); } catch (Exception ex) { _oasisFlatDone = _oasisFarm.terr.terrainData; Logger.LogWarning("CalvoTix: flattening Oasis's crate ground - " + ex.Message); } }
            GameObject again = GameObject.Find(OasisSceneryName);
            // A new scenery object, for example after an island reload, makes FarmManager redo its
            // setup.
            if (again != _oasisScenery) { _oasisScenery = again; _oasisFarm.managerDone = false; }
            if (again != null)
            {
                FarmManager(_oasisFarm, again);
                if (!_oasisPalmsDone)
                {
                    // Each scenery step needs its own build turn. Returning leaves the later
                    // steps, and the barn, to a later frame.
                    if (!AlveLia.IslandLoad.BuildTurn()) return;
                    try { PlaceOasisPalms(again); }
                    catch (Exception ex) { Logger.LogWarning("CalvoTix: Oasis's palm groves - " + ex.Message + "\n" + ex.StackTrace); }
                }
                if (!_oasisFencesTried)
                {
                    if (!AlveLia.IslandLoad.BuildTurn()) return;
                    // Fences are tried only once per build, even when they throw.
                    _oasisFencesTried = true;
                    try { OasisFences(again); }
                    catch (Exception ex) { Logger.LogWarning("CalvoTix: Oasis's fences - " + ex.Message + "\n" + ex.StackTrace); }
                }
                // MoveOasisWell runs on every tick here; only a changed scenery or an elapsed
                // check timer makes it wait for a turn first. A throw pushes the timer 60 s ahead.
                if (again != _oasisWellScen || Time.time >= _wellCheck) // the well's move waits its own turn like a build
                {
                    if (!AlveLia.IslandLoad.BuildTurn()) return;
                }
                try { MoveOasisWell(again); }
                catch (Exception ex) { _wellCheck = Time.time + 60f; Logger.LogWarning("CalvoTix: Oasis's well - " + ex.Message + "\n" + ex.StackTrace); }
            }
            try { OasisBarnTick(); }
            catch (Exception ex) { if (_barnNotes++ < 3) Logger.LogWarning("CalvoTix: Oasis's barn - " + ex.Message + "\n" + ex.StackTrace); }
            OasisPaintTick();
        }

        /// <summary>
        /// Replaces any earlier farm frame on the island with a fresh one and resets all the
        /// per-build progress flags. The palms, fences, well and barn are then rebuilt by the
        /// following ticks.
        /// </summary>
        private void BuildOasisFarm(Transform island, Terrain terr)
        {
            Transform old = island.Find(OasisFrameName);
            // The old frame is detached before Destroy, because Unity only destroys it at the end
            // of the frame and island.Find would otherwise still see it.
            if (old != null) { old.SetParent(null, false); Destroy(old.gameObject); }
            // The farm's frame, unscaled, at the terrain's offset.
            Transform fr = new GameObject(OasisFrameName).transform;
            fr.SetParent(island, false);
            Vector3 ls = island.lossyScale;
            // Cancels the island's scale and rotation, so frame-local numbers are world metres,
            // placed at the terrain's Oasis offset.
            fr.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
            fr.rotation = Quaternion.identity;
            Vector3 tp = terr.transform.position;
            fr.position = new Vector3(tp.x + OasisTX, island.position.y, tp.z + OasisTZ);
            _oasisFrame = fr;
            _oasisShownCrop = null;
            _oasisFieldGo = null;
            _oasisPalmsDone = false; // a rebuild lost its palms
            _oasisFences = null;    // a rebuild lost its fences
            _oasisFencesTried = false;
            _oasisWellCopy = null; // a rebuild lost the well
            _oasisWellScen = null;
            _oasisBarnGo = null; // the barn is built by the Oasis house's warehouse code
            try { OasisFlatten(terr, fr); } catch (Exception ex) { Logger.LogWarning("CalvoTix: flattening Oasis's crate ground - " + ex.Message + "\n" + ex.StackTrace); }
            Farm(_oasisFarm, fr, terr, _farmSh, _farmTimber, _farmBoards);
            // The delegate given to OnSite clears the grass, hands the fields to the farm and
            // builds the dock. A dock failure is logged without stopping the rest.
            OnSite(_oasisFarm, delegate {
                // The grass is cleared from the yard and around the pad.
                int cleared = ClearGrassAround(terr, fr.TransformPoint(new Vector3(OasisYard[0], 0f, OasisYard[1])), 6.5f);
                // The pad's cleared circle is centred 2.8 m east of the pad point.
                cleared += ClearGrassAround(terr, fr.TransformPoint(new Vector3(OasisPad[0] + 2.8f, 0f, OasisPad[1])), 5.5f);
                FarmRunsOasisFields = true;
                OasisFields();
                try { OasisDock(island, fr, terr); }
                catch (Exception ex) { Logger.LogWarning("CalvoTix: Oasis's dock - " + ex.Message + "\n" + ex.StackTrace); }
                Logger.LogInfo("CalvoTix: the Oasis farm built - " + OasisPlots.Length + " fields, the yard cleared of " + cleared + " tuft(s) of grass, the frame at " + fr.position + " (island scale " + ls.x + ").");
            });
        }
    }
}
