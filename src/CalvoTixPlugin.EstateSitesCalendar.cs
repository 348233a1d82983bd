using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // --- the estate ---------------------------------------------------------

        // After the game's own save read poured into the estate's SaveableObject: the three extras there are the
        // entry's, copied back onto it, and FarmUnpack lays the year's state over the field list. The game saves the
        // estate on its own from the next save on, so quitting straight away still writes it.
        private static void AfterObjectLoad(SaveableObject __instance, SaveObjectData data)
        {
            try
            {
                // Only the estate's own SaveableObject is handled; every other object's load
                // passes through untouched.
                if (Instance == null || __instance == null || __instance != Instance._estateSave || data == null) return;
                // FarmUnpack runs first, so if it throws, the catch below skips the copy back as
                // well.
                Instance.FarmUnpack(data.extraValue, data.extraValue1, data.extraValue2);
                __instance.extraValue = data.extraValue;
                __instance.extraValue1 = data.extraValue1;
                __instance.extraValue2 = data.extraValue2;
                Instance.Logger.LogInfo("CalvoTix: the estate's entry read from the save - "
                    + (data.extraSetting ? "BOUGHT" : "not bought") + ", plots " + Instance.Owners() + ".");
            }
            catch (Exception ex) { Instance.Logger.LogWarning("CalvoTix: reading the estate's entry - " + ex.Message); }
        }

        private void EnsureEstate()
        {
            // This is called again and again. It returns at once when the estate already stands,
            // when this port refused it, or when the Estate setting is off.
            if (_estateGo != null || _estateDead || _estate == null || !_estate.Value) return;
            if (SaveLoadManager.instance == null) return;
            GameObject island = GameObject.Find(IslandPath);
            if (island == null) return; // the scene is not the port.
            SaveableObject[] objects = SaveLoadManager.instance.GetCurrentObjects();
            int number = _saveNumber.Value;
            // Slot 0 and anything past the table's end are refused; a usable number is
            // 1..Length-1.
            if (objects == null || number <= 0 || number >= objects.Length)
            {
                Logger.LogWarning("CalvoTix: the save table has " + (objects == null ? 0 : objects.Length)
                    + " places; number " + number + " is outside it - the estate cannot be saved.");
                // The estate is marked dead so the refusal is logged once rather than on every
                // call; DropEstate clears the mark.
                _estateDead = true;
                return;
            }
            if (objects[number] != null)
            {
                Logger.LogWarning("CalvoTix: save number " + number + " is already held by '" + objects[number].name
                    + "' - the estate is NOT made. Choose another number in F1 > Estate > Save number and restart.");
                _estateDead = true;
                return;
            }
            // The island is compared by its Transform. A reloaded scene makes a new one, so a
            // reload always counts as a new port.
            bool samePort = _estateIslandWas != null && _estateIslandWas == island.transform;
            if (!samePort)
            {
                ResetFarm();
                // A new year at the same port keeps the purchase; at a new port (the gear menu reloads the
                // scene when the save is reloaded) the estate is the player's for now - what the save says
                // comes back when the save's entry is read.
                _estateBoughtWas = false;
            }
            _estateIslandWas = island.transform;
            GameObject go = new GameObject(EstateName);
            go.SetActive(false); // Awake and OnBuildSave only once everything is on it.
            go.transform.SetParent(island.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            try { go.tag = "House"; } // so a thing left STANDING on the estate's floor is a house's thing, saved at it.
            catch (Exception ex) { Logger.LogWarning("CalvoTix: the 'House' tag - " + ex.Message + " (things left inside will not be kept)."); }
            SaveableObject save = go.AddComponent<SaveableObject>();
            // This is the slot checked empty above; the estate's save entry is kept under this
            // number.
            save.sceneIndex = number;
            save.dontLoadPosition = true;
            if (samePort && _estateBoughtWas) save.extraSetting = true; // the year's purchase, until the save's entry is read
            PurchasableBoat sale = go.AddComponent<PurchasableBoat>();
            sale.price = _price.Value; // the game's UI offers Buy House when the player's gold covers it
            sale.isHouse = true;       // and pays the price out of PlayerState.houseGold like a place's own house
            BoatLocalItems items = go.AddComponent<BoatLocalItems>();
            items.debugDisableAutoCache = true;    // the save's entry runs for it, so its odometer does not
            items.houseParentIsland = -1;          // it is not a game island's house
            _estateFortVol = HouseVolume(go, "house volume", EstateFortPoly(), -2f, 40f); // the fort's plot
            // The harbour apron and its dock, out over the sea the way the buildings' ground stands off the cliff,
            // in the fort's own ground bearing (the dock's water half must stay outside the fort's house volume).
            float grb = -0.80285144f;
            // grb is in radians, as Mathf.Cos and Mathf.Sin take it. ga turns a local (x, z) by
            // that angle about the dock point, so ga(0, 0) is (DockX, DockZ) itself.
            System.Func<float, float, Vector2> ga = (x, z) => new Vector2(DockX + x * Mathf.Cos(grb) + z * Mathf.Sin(grb),
                DockZ - x * Mathf.Sin(grb) + z * Mathf.Cos(grb));
            // The dock's corners go round the same way as the fort's (low-z side first, toward
            // +x), which is the order VolumeMesh needs for outward sides.
            HouseVolume(go, "dock volume", new[] { ga(-1f, -5.8f), ga(21.9f, -5.8f), ga(21.9f, 5.8f), ga(-1f, 5.8f) }, 0.5f, 3f);
            // And the farmyard's own plot: shore and the slope between it and the fort, high enough to hold a
            // thing standing on it.
            HouseVolume(go, "farmyard volume",
                new[] {
                    new Vector2(YardAt[0] - 9f, YardAt[1] - 7f), new Vector2(YardAt[0] + 9f, YardAt[1] - 7f),
                    new Vector2(YardAt[0] + 9f, YardAt[1] + 7f), new Vector2(YardAt[0] - 9f, YardAt[1] + 7f) },
                2f, 20f);
            go.SetActive(true);
            _estateGo = go;
            _estateSave = save;
            _estateSale = sale;
            _estateItems = items;
            // The log compares what the table read above holds at the number against the new
            // SaveableObject, and names that object when the two differ.
            Logger.LogInfo("CalvoTix: the estate holds save number " + number + " (price " + sale.price + " gold)"
                + (objects[number] == save ? "." : " - but the table shows '" + (objects[number] == null ? "nothing" : objects[number].name) + "' there."));
        }

        // The fort's footprint, for the estate's house volume, in its own LOCAL corners the way EstatePost's sit -
        // so a slider put back at the save re-makes the plot to what the fort is now.
        private Vector2[] EstateFortPoly()
        {
            float s = _size.Value;
            float gb = 0.4886922f;
            // wv turns the fort's local (x, z) by gb radians about (OX, OZ), so wv(0, 0) is (OX,
            // OZ) itself.
            Func<float, float, Vector2> wv = (x, z) => new Vector2(OX + x * Mathf.Cos(gb) + z * Mathf.Sin(gb),
                OZ - x * Mathf.Sin(gb) + z * Mathf.Cos(gb));
            // The fort's extents are scaled by the size slider and padded two units out on every
            // side; at size 1 the north edge is z = 12. The corner order is the one VolumeMesh
            // needs for outward sides.
            float x0 = cWX0 * s - 2f, x1 = cAX * s + 2f, z0 = cNZ0 * s - 2f, z1 = 10f * s + 2f;
            return new[] { wv(x0, z0), wv(x1, z0), wv(x1, z1), wv(x0, z1) };
        }

        // Fort size is live again, and so is the estate's plot over it: a slider put back to the save's minimum
        // shrinks the fort and its enclosure, and with it the plot must - the game's shimmer is the plot's edge.
        private void EstateFortVolumeAgain()
        {
            if (_estateGo == null || _estateFortVol == null) return;
            try
            {
                Mesh old = _estateFortVol.sharedMesh;
                _estateFortVol.sharedMesh = VolumeMesh("house volume", EstateFortPoly(), -2f, 40f);
                // The old mesh is destroyed only after the new one is on the collider, so the
                // collider never holds a destroyed mesh. VolumeMesh makes a fresh Mesh on every
                // call; without this, each resize would leave one behind.
                if (old != null) UnityEngine.Object.Destroy(old);
                Logger.LogInfo("CalvoTix: the estate's house volume made again to the fort's size " + _size.Value.ToString("0.00") + ".");
            }
            catch (Exception ex) { Logger.LogWarning("CalvoTix: the estate's house volume at the new size - " + ex.Message); }
        }

        // A convex trigger collider shaped to a footprint, between two heights, standing on 'House'-layered ground:
        // the exact volume BoatLocalItems samples - overlap it and the thing standing in it belongs to this house.
        private static MeshCollider HouseVolume(GameObject go, string name, Vector2[] poly, float y0, float y1)
        {
            MeshCollider mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = VolumeMesh(name, poly, y0, y1);
            // Convex is set before isTrigger because Unity takes a MeshCollider as a trigger only
            // when it is convex.
            mc.convex = true;
            mc.isTrigger = true;
            // Layer 2 is Unity's built-in Ignore Raycast layer. This sets the layer of the whole
            // estate GameObject, once for each volume added.
            go.layer = 2;
            return mc;
        }

        // The other mods' houses - Vittles' for sale confectioner's, the Martello towers', Tamarack Island's, numbers
        // 1217, 1232, 1252, 1253 and 1254 - and the save numbers this file and the Estate bases already use. Null if
        // the number is free.
        private string NumberSetFor(int n, MaleficEstate self)
        {
            if (_saveNumber != null && n == _saveNumber.Value) return "set for the Saffron estate too";
            if (_barnNumber != null && n == _barnNumber.Value) return "set for the Oasis barn too";
            foreach (MaleficEstate h in KeptEstates())
                if (h != null && h != self && h.number != null && n == h.number.Value)
                    return "set for " + h.what + " at " + h.place + " too";
            if (Array.IndexOf(SisterNumbers, n) >= 0) return "kept for a building of Tamarack Island & Dalkey Reef or the Martello towers (1217, 1232, 1252, 1253, 1254)";
            return null;
        }

        // An extruded mesh of a footprint between two heights, its outward faces wound outwards (BoatLocalItems'
        // walk keeps the ray ahead only on those) and its normals grown so they point out of the volume.
        private static Mesh VolumeMesh(string name, Vector2[] poly, float y0, float y1)
        {
            Mb m = new Mb(1f, false);
            int n = poly.Length;
            Vector3[] top = new Vector3[n], bot = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                top[i] = new Vector3(poly[i].x, y1, poly[i].y);
                bot[i] = new Vector3(poly[i].x, y0, poly[i].y);
            }
            m.Poly(top, Vector3.up, Vector3.right, Vector3.forward);
            m.Poly(bot, Vector3.down, Vector3.right, Vector3.forward);
            for (int i = 0; i < n; i++)
            {
                // j wraps to 0 on the last corner, so the ring of n sides closes back on the first
                // corner.
                int j = (i + 1) % n;
                Vector3 e = (bot[j] - bot[i]).normalized;
                // The side's normal is Cross(up, e): a side running toward +x gets (0, 0, -1).
                // With the corners listed the way every footprint here lists them (the low-z side
                // first, running toward +x, then round), that normal points out of the volume.
                // Listed the other way round, every side would face inward.
                m.Face(bot[i], bot[j], top[j], top[i],
                    Vector3.Cross(Vector3.up, e), e, Vector3.up);
            }
            return m.Mesh(name);
        }

        // The door's sale sign down once the estate is owned, the kept crates following the estate, and the things
        // kept in it put where they were left. Every second, a shallow look, nothing held when it is off.
        private void EstateTick()
        {
            // This is checked on every tick, ahead of the once-a-second gates below.
            if (_doorSign != null && _doorSign.activeSelf && Owned) _doorSign.SetActive(false);
            if (_estateSave != null && Time.time >= _estateCrateTick)
            {
                // The crates follow once a second whether or not the fort is built.
                _estateCrateTick = Time.time + 1f;
                KeptCratesFollow(_estateSave.sceneIndex);
            }
            // Putting things back waits until the fort is built, its group exists and
            // SaffronNearDone holds, and even then it tries at most once a second.
            if (_estateItems == null || !_built || _group == null || !SaffronNearDone || Time.time < _estateTick) return;
            _estateTick = Time.time + 1f;
            if (!_estateItems.HasLocalItems() || OnlyLostWait(_estateItems)) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Put back only with the player near the estate.
            if (Vector3.Distance(cam.transform.position, _root.position) > 350f) return;
            if (!KeptStands(_estateItems, _group, () => _dockGroup == null || _dockGroup.activeInHierarchy)) return; // welded, or no wharf
            try { Physics.SyncTransforms(); } // the wharf's weld must be real before anything is cast down to its deck
            catch (Exception) { }
            try
            {
                // AccessTools.Method finds the method by name whatever its access, and it is
                // looked up on each put-back.
                MethodInfo put = AccessTools.Method(typeof(BoatLocalItems), "SpawnCachedItems");
                if (put != null)
                {
                    int n = SpawnKept(_estateItems, put, "the Saffron estate");
                    _estateItems.SetItemsLoaded(true);
                    Logger.LogInfo("CalvoTix: " + n + " thing(s) kept at the estate put back where they were left.");
                }
                else
                {
                    Logger.LogWarning("CalvoTix: BoatLocalItems.SpawnCachedItems not found - things kept at the estate stay in the save until the next game version.");
                    // _estateItems is nulled so the tick stops trying for the rest of the estate's
                    // life; the same happens on any exception below.
                    _estateItems = null;
                }
            }
            catch (Exception ex) { Logger.LogWarning("CalvoTix: putting back the things kept at the estate - " + ex.Message); _estateItems = null; }
        }

        // Off: remembered first - the game clears the save's entry from the next save on, and opening an EMPTY old
        // port's yard and buying the estate afresh must say bought.
        private void DropEstate()
        {
            if (_estateGo == null) return;
            // This is read before the GameObject and its sale component are destroyed below; once
            // they are gone, the purchase cannot be asked.
            _estateBoughtWas = _estateSale != null && _estateSale.isPurchased();
            // Nothing kept in the estate is swept with it: the things are let loose and stay,
            // and the game saves their new place in the save's own way.
            int loose = 0;
            foreach (SaveablePrefab p in SaveLoadManager.instance != null
                ? SaveLoadManager.instance.GetCurrentPrefabs() : new List<SaveablePrefab>())
            {
                if (p != null && p.transform.parent == _estateGo.transform)
                {
                    // Each thing is unparented first because destroying the estate's GameObject
                    // takes its children with it; a thing still under it would vanish rather than
                    // stay loose.
                    p.transform.parent = null;
                    p.SetParentObject(-1);
                    loose++;
                }
            }
            UnityEngine.Object.Destroy(_estateGo); // and its SaveableObject leaves the save's list with it
            // Every reference is cleared so that EnsureEstate's first check lets the estate be
            // made again.
            _estateGo = null;
            _estateSave = null;
            _estateSale = null;
            _estateItems = null;
            _estateDead = false; // a new port at the same number may hold it
            Logger.LogInfo("CalvoTix: the estate is switched off - its save entry goes at the next save; "
                + loose + " thing(s) that were kept in it are loose now.");
        }

        // The wooden 'for sale' sign: a post and a nailed board, outside the west door, the same timber. Made only while
        // the estate is not bought.
        private void BuildSign(Transform g, Shader sh, Material timber, Material boards)
        {
            if (_estateSale == null || _estateSale.isPurchased()) return; // a year opened at a port already bought
            Vector3 sp = V(_westStart.x + 0.4f, 0f, _westStart.z - 1.6f);
            sp.y = Ground(sp.x, sp.z);
            _sign = new GameObject("for sale sign");
            _sign.transform.SetParent(g, false);
            _sign.transform.localPosition = sp;
            _sign.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            Mb post = new Mb(1.6f, false);
            post.Box(V(-0.05f, -0.40f, 0.04f), V(0.05f, 1.90f, 0.14f));
            post.Make(_sign.transform, "post", timber);
            GameObject board = new GameObject("board");
            board.transform.SetParent(_sign.transform, false);
            board.transform.localPosition = V(0f, 1.45f, 0f);
            Mb bm = new Mb(1f, true);
            bm.Box(V(-0.50f, -0.30f, -0.03f), V(0.50f, 0.30f, 0.03f));
            board.AddComponent<MeshFilter>().sharedMesh = bm.Mesh("sign board");
            board.AddComponent<MeshRenderer>().sharedMaterial = timber;
            board.AddComponent<BoxCollider>().size = new Vector3(1f, 0.6f, 0.06f);
            int wb = WorldButtonLayer();
            board.layer = wb; // the config screen's world-button sweep looks here
            GameObject pr = new GameObject("price");
            pr.transform.SetParent(board.transform, false);
            pr.transform.localPosition = V(0f, 0f, -0.035f);
            TextMesh tm = pr.AddComponent<TextMesh>();
            // The price is written once, when the sign is built; a later price change does not
            // reach the text.
            tm.text = "FOR SALE\n" + _estateSale.price + " gold";
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 48;
            tm.characterSize = 0.038f;
            tm.color = new Color(0.05f, 0.04f, 0.03f);
            Font cfont = GameFont("IMMORTAL"); // the game's own Immortal Script face; unfound keeps Unity's
            if (cfont != null)
            {
                tm.font = cfont;
                pr.GetComponent<MeshRenderer>().sharedMaterial = TextMat(cfont);
            }
            Frame(board.transform, timber, 1f, 0.6f, 0.03f);
            OutpostSaleSign os = board.AddComponent<OutpostSaleSign>();
            os.sale = _estateSale;
            os.description = "Buy the CalvoTix";
            _estateSale.RegisterUI(_sign);
        }

        // The sale board a second time, on the estate's west door, with its own notice script and on the
        // world-button layer.
        private void BuildDoorSign(Transform door, Material timber, float leafW)
        {
            if (_estateSale == null || _estateSale.isPurchased()) return; // bought: only the outside board comes down
            _doorSign = new GameObject("for sale sign on the door");
            _doorSign.transform.SetParent(door, false);
            _doorSign.transform.localPosition = new Vector3(leafW * 0.5f, 1.5f, 0.08f);
            _doorSign.transform.localRotation = Quaternion.Euler(0f, 180f, 0f); // outward, facing back into the fort
            Mb bm = new Mb(1f, true);
            bm.Box(V(-.31f, -.15f, -.015f), V(.31f, 0.15f, 0.015f));
            GameObject board = new GameObject("board");
            board.transform.SetParent(_doorSign.transform, false);
            board.AddComponent<MeshFilter>().sharedMesh = bm.Mesh("door sign board");
            board.AddComponent<MeshRenderer>().sharedMaterial = timber;
            board.AddComponent<BoxCollider>().size = new Vector3(.62f, .3f, .03f);
            int wb = WorldButtonLayer();
            board.layer = wb; // the config screen's world-button sweep looks here, as a game house's own board does
            GameObject pr = new GameObject("price");
            pr.transform.SetParent(board.transform, false);
            pr.transform.localPosition = V(0f, 0f, -.018f);
            TextMesh tm = pr.AddComponent<TextMesh>();
            tm.text = "FOR SALE\n" + _estateSale.price + " gold";
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 48;
            tm.characterSize = .024f;
            tm.color = new Color(.05f, .04f, .03f);
            Font cfont = GameFont("IMMORTAL");
            if (cfont != null) { tm.font = cfont; pr.GetComponent<MeshRenderer>().sharedMaterial = TextMat(cfont); }
            Frame(board.transform, timber, .62f, .3f, 0.015f);
            OutpostSaleSign os = board.AddComponent<OutpostSaleSign>();
            os.sale = _estateSale;
            // The door board's description carries the price as well, read at build time just like
            // the text.
            os.description = "Buy the CalvoTix for " + _estateSale.price + " gold";
        }

        // --- crops ---------------------------------------------------------------

        // The farm sites, each with its own field list, book and yard, and the lines the game carries at each.
        private void MakeSites()
        {
            _saffronFarm = new FarmSite(SaffronPlots) { name = "Saffron", key = FarmKey, goName = FarmName, sceneryName = SceneryName,
                island = 42, yardX = YardAt[0], yardZ = YardAt[1], yardYaw = YardYaw, blurbs = SaffronBlurbs };
            // These are the Lines indices Saffron carries natively; Native() reads them through
            // _site.
            foreach (int n in new[] { 1, 2, 3, 4, 8, CabbageLine, PeaLine }) _saffronFarm.native[n] = true;
            _oasisFarm = new FarmSite(OasisPlots) { name = "Oasis", key = OasisFarmKey, goName = OasisFarmName, sceneryName = OasisSceneryName,
                island = 20, yardX = OasisYard[0], yardZ = OasisYard[1], yardYaw = OasisYard[2], blurbs = OasisBlurbs,
                padApart = true, padX = OasisPad[0], padZ = OasisPad[1], padYaw = OasisPad[2], padText = "on the crate ground beside the yard" };
            foreach (int n in new[] { 0, WheatLine, CoconutLine, LimeLine }) _oasisFarm.native[n] = true; // crops it carries
            _gardenFarm = MakeGardenSite();
            _maleficFarm = MakeMaleficSite();
            _feyFarm = MakeFeySite();
            _sageFarm = MakeSageSite();
            _kiciaFarm = MakeKiciaSite();
            _fireFishFarm = MakeFireFishSite();
            _abbeyFarm = MakeAbbeySite();
            _lfFarm = MakeLfSite();
            _snFarm = MakeSnSite();
            _chFarm = MakeChSite();
            _ankhFarm = MakeAnkhSite();
            _tkFarm = MakeTkSite();
            _grcFarm = MakeGrcSite();
            // The list is cleared first so that a second MakeSites does not list every site twice.
            _sites.Clear();
            _sites.Add(_saffronFarm);
            _sites.Add(_oasisFarm);
            _sites.Add(_gardenFarm);
            _sites.Add(_maleficFarm);
            _sites.Add(_feyFarm);
            _sites.Add(_sageFarm);
            _sites.Add(_kiciaFarm);
            _sites.Add(_fireFishFarm);
            _sites.Add(_abbeyFarm);
            _sites.Add(_lfFarm);
            _sites.Add(_snFarm);
            _sites.Add(_chFarm);
            _sites.Add(_ankhFarm);
            _sites.Add(_tkFarm);
            _sites.Add(_grcFarm);
            _site = _saffronFarm; // the file's code follows this one site until a book is open
        }

        // Runs an action with the farm in hand being that site: every method this file leaves unattributed then
        // belongs to the site's own field list, book and yard, and to no other.
        private void OnSite(FarmSite s, Action a)
        {
            FarmSite was = _site;
            _site = s;
            // The finally block puts the previous site back even when the action throws, so nested
            // calls unwind to the site each one began with.
            try { a(); } finally { _site = was; }
        }

        // A site's own ground: its field list.
        private Plot[] Plots { get { return _site.plots; } }

        // The farm-in-hand's bookkeeping (each site keeps its own; the field list and book are always _site's).
        private PlotState[] _plots { get { return _site.state; } }
        private int[] _seeds { get { return _site.seeds; } }
        private string[] Blurbs { get { return _site.blurbs; } }
        private GameObject _farmGo { get { return _site.farmGo; } set { _site.farmGo = value; } }
        private GameObject _manager { get { return _site.manager; } set { _site.manager = value; } }
        private GameObject _speech { get { return _site.speech; } set { _site.speech = value; } }
        private TextMesh _speechText { get { return _site.speechText; } set { _site.speechText = value; } }
        private Transform _managerAt { get { return _site.managerAt; } set { _site.managerAt = value; } }
        private Transform _pad { get { return _site.pad; } set { _site.pad = value; } }
        private ShopArea _seedArea { get { return _site.seedArea; } set { _site.seedArea = value; } }
        private List<TextMesh> _signTexts { get { return _site.signTexts; } }
        private List<int> _signPlots { get { return _site.signPlots; } }
        private bool _managerDone { get { return _site.managerDone; } set { _site.managerDone = value; } }

        // Whether the game carries this line on the farm's own islands.
        private bool Native(int line) { return line >= 0 && line < Lines.Length && _site.native[line]; }

        // Whether a bush plot still holds the crop it was laid out with.
        private bool OnBushes(int plot)
        {
            // A bush plot whose crop has been changed no longer counts as on bushes.
            return plot >= 0 && plot < Plots.Length && Plots[plot].bushes && _plots[plot].crop == Plots[plot].crop;
        }

        // Whether any plot of the site can be seeded from its seed crate.
        private bool TakesSeed()
        {
            // Tree plots and plots with a stuck crop never take seed; a single plot that does is
            // enough.
            for (int i = 0; i < Plots.Length; i++) if (!Plots[i].tree && Plots[i].stuck == null) return true;
            return false;
        }
        // Whether the plot is Saffron's vine plot.
        private bool IsVine(int plot) { return _site == _saffronFarm && plot == VinePlot; }

        private void BindFarm()
        {
            _farm = Config.Bind("Trade", "Farm manager", true,
                "The farmyard on the hill between the orchards and the fields: the manager under his pavilion by day, his farm book on the table, the crates set out on the ground in front of it; a sign by every field's gate.");
            _fieldPrice = Config.Bind("Trade", "Field price (gold)", 100,
                new ConfigDescription("What a field or orchard costs, in Gold Lions (land, like a house or a ship). A big field or plantation costs its size times this.", new AcceptableValueRange<int>(1, 10000)));
            _growDays = Config.Bind("Trade", "Days to grow a crop", 30,
                new ConfigDescription("How long a rotation grows, in game days.", new AcceptableValueRange<int>(1, 365)));
            _yield = Config.Bind("Trade", "Crates a harvest", 3,
                new ConfigDescription("What a plot yields in a rotation without fertilizer; each level of fertilizer adds one more. Since 0.11.14 a crate holds thirty, not a dozen, and the count of crates is halved (rounded up).", new AcceptableValueRange<int>(1, 12)));
            _plantFee = Config.Bind("Trade", "Planting fee (local coins)", 100,
                new ConfigDescription("What planting or tending a small plot costs for a rotation (seed and hands), in the farm island's own coin - Al'Ankh Lions at Saffron and Oasis. A big field or plantation pays its size times this.", new AcceptableValueRange<int>(1, 10000)));
            _fertFee = Config.Bind("Trade", "Fertilizer per level (local coins)", 50,
                new ConfigDescription("What a level of fertilizer costs a small plot, in the farm island's own coin. A big field or plantation pays its size times this.", new AcceptableValueRange<int>(1, 10000)));
            _keepDays = Config.Bind("Trade", "Days a harvest keeps", 60,
                new ConfigDescription("How long a harvest keeps in the farm's storage before it spoils.", new AcceptableValueRange<int>(1, 1000)));
            _seedPrice = Config.Bind("Trade", "Seed crate worth", 15,
                new ConfigDescription("What a crate of seed is worth on the farm manager's table, in the game's own measure: his shop asks it in the island's own coin at the day's rate, as the game's shops do (not in Gold Lions).", new AcceptableValueRange<int>(1, 1000)));
            _seedChanges = Config.Bind("Trade", "Field changes a seed crate gives", 2,
                new ConfigDescription("A crate of seed from another island's farm, handed to this farm's manager, lets you change this many fields to that crop.", new AcceptableValueRange<int>(1, 10)));
            _seasonBonus = Config.Bind("Trade", "Extra crates for planting in season", 2,
                new ConfigDescription("A rotation planted within its crop's planting season yields this many more crates. Without the Climate mod there are no seasons: every rotation is in season and gets them.", new AcceptableValueRange<int>(0, 12)));
            _seasonPenalty = Config.Bind("Trade", "Fewer crates for planting out of season", 2,
                new ConfigDescription("A rotation planted outside its crop's planting season yields this many fewer crates (never fewer than one). Only with the Climate mod: without it nothing is out of season.", new AcceptableValueRange<int>(0, 12)));
            // MakeSites sets _site, which every field-list property here reads, so it must come
            // before ResetFarm and the Bind calls.
            MakeSites();
            BindFortBackDoor();
            ResetFarm();   // the fields' own data before any site is built, so the plot labels have dates
            BindOasis();
            BindMalefic();
            BindFey();
            BindSage();
            BindKicia();
            BindKiciaHouse();
            BindKiciaBarn();
            BindCoffeeIsland();
            BindLionsFang();
            BindSenna();
            BindPots(); // Sage's clay pots
            BindChronos(); // the Chronos towers: north of the Gallo Mountains
            BindSennaHomes();
            BindOldAnkh();   // the flooded city of Old Ank'h, east of Cape Amanagne, past Ivory Isle
            BindTamarack();  // the family houses and the laundry on Tamarack Island + Dalkey Reef's two islands
            BindGrc();       // the Great Rust Citadel inlands in Zappatista Territory
            MovePrices();
            BindDecor();     // the bath garden needs the shop prices to price its every part
            BindPlanters();  // and its planters need the workbench list binding just done
        }

        // The Climate mod's own year, looked for once: its "Days In A Year" setting, if the mod is loaded.
        private void LookForClimate()
        {
            if (_climateLooked) return;
            // The flag is set before the lookup, so a lookup that fails or throws is not tried
            // again.
            _climateLooked = true;
            try
            {
                PluginInfo info;
                ConfigEntry<int> days;
                // The ConfigEntry itself is kept, so a change to the Climate mod's setting is read
                // live through Value. Only an entry that mod has already bound is found.
                if (Chainloader.PluginInfos.TryGetValue("com.pridalio.climate", out info) && info != null && info.Instance != null
                    && info.Instance.Config.TryGetEntry<int>("Settings", "Days In A Year", out days))
                    _climateYear = days;
            }
            catch (Exception) { }
            Logger.LogInfo("Merchant Landholdings: the farms' calendar " + (_climateYear != null
                ? "follows the Climate mod's year of " + _climateYear.Value + " days: each crop's season by Tobin's climate rule, in its farm's own region."
                : "- the Climate mod is not loaded: no seasons, every crop is in season every day."));
        }

        private bool ClimateOn { get { LookForClimate(); return _climateYear != null; } }

        // The year's length in game days, floored at eight days, so a hostile config cannot make the year a single day.
        private int YearLen()
        {
            LookForClimate();
            // NoClimateYear is used when Climate is absent, and either way the year is floored at
            // eight.
            return Mathf.Max(8, _climateYear != null ? _climateYear.Value : NoClimateYear);
        }

        // A game day as a day of a 365-day calendar: a year of another length is stretched to it, starting at midwinter.
        private int CalDay(int gameDay)
        {
            int len = YearLen();
            // This keeps a negative game day inside 0..len-1: with len 100, day -3 gives (-3 +
            // 100) % 100 = 97.
            int day = (gameDay % len + len) % len;
            // The year is stretched onto 365 days and shifted by 354, so game day 0 is calendar
            // day 354. Worked: in a 120-day year, day 60 gives floor(60 * 365 / 120) = 182, plus
            // 354 is 536, less 365 is 171. A 365-day year is taken as it stands, unshifted.
            if (len != 365) return (Mathf.FloorToInt(day * 365f / len) + 354) % 365;
            return day;
        }

        // The date a crop is at; without Climate the day number as before.
        private string DateText(int gameDay)
        {
            if (!ClimateOn) return "day " + gameDay;
            // 2001 is not a leap year, so calendar days 0..364 run from 1 January to 31 December
            // with no 29 February. Calendar day 354 reads "21 December".
            DateTime date = new DateTime(2001, 1, 1);
            date = date.AddDays(CalDay(gameDay));
            // Invariant culture keeps the month names the same whatever the machine's locale.
            return date.ToString("d MMMM", CultureInfo.InvariantCulture);
        }

        private string TodayText(int gameDay)
        {
            if (!ClimateOn) return "day " + gameDay + " (no seasons without the Climate mod)";
            return DateText(gameDay) + ", " + SeasonText(gameDay);
        }

        // The season a day is in (0 winter .. 3 autumn), the day's place in it counted from one, and the season's length.
        private void SeasonParts(int gameDay, out int s, out int k, out int of)
        {
            int len = YearLen();
            int day = (gameDay % len + len) % len;
            if (len == 365)
            {
                of = 91;
                // Winter wraps the year's end: days 355..364 count 1..10, and days 0..80 count
                // 11..91.
                if (day >= 355 || day <= 80) { s = 0; k = day < 355 ? day + 11 : day - 354; return; }
                // Spring is days 81..171, counted 1..91.
                if (day <= 171) { s = 1; k = day - 80; return; }
                if (day <= 263) { s = 2; k = day - 171; of = 92; return; }
                // Autumn is days 264..354, counted 1..91.
                s = 3;
                k = day - 263;
                return;
            }
            // Any other length is cut into four equal seasons, with autumn taking the rest.
            // Worked: a 30-day year gives of = 7; day 29 is 29 / 7 = 4, held to 3, so k = 29 - 21
            // + 1 = 9 and autumn's length is 30 - 21 = 9. YearLen's floor of eight keeps of at two
            // or more.
            of = Mathf.Max(1, len / 4);
            s = Mathf.Min(3, day / of);
            k = day - s * of + 1;
            if (s == 3) of = len - 3 * of;
        }
    }
}
