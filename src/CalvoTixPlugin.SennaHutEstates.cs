/*
 * Sets up two island huts as houses for sale and builds the geometry and colliders behind them.
 * BindSennaHomes binds the settings and fills _snHouse and _snStore, which EnsureSennaEstates then
 * needs: it gives each estate a hidden save entry with a sale component and an item store.
 * SennaHomeTick runs repeatedly: once per scene object it opens the huts, then builds each hut on
 * its own build turn and hides the door boards of bought huts. SennaHomeReset clears the built
 * objects and per-scene markers so the next tick starts over. The remaining static and instance
 * helpers make the meshes and colliders: mushroom rows, lowered terrain, board-textured walls,
 * plank floors, prisms, pucks, ring walls and boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lays clusters of small mushrooms along the segment a to b and returns how many heads
        /// were made. Each head adds a stalk through stems.Log and a cap through Cone into caps.
        /// The Vector2s hold the horizontal x and z, which is why ground is passed p.x and p.y.
        /// </summary>
        private static int MushroomRow(Mb stems, Mb caps, System.Random rnd, Func<float, float, float> ground,
                                       Vector2 a, Vector2 b, bool cave)
        {
            float len = Vector2.Distance(a, b);
            // Short rows give nothing; this also keeps the division by len on the next line away
            // from zero.
            if (len < 0.3f) return 0;
            Vector2 dir = (b - a) / len;
            // The row direction turned a quarter turn, used to jitter clusters across the row.
            Vector2 side = new Vector2(-dir.y, dir.x);
            int made = 0;
            // One cluster every 0.3 along the row, starting 0.15 in and stopping 0.1 short of b;
            // for len 1.0 this gives t = 0.15, 0.45 and 0.75, three clusters.
            for (float t = 0.15f; t < len - 0.1f; t += 0.3f) {
                // clustered across the row, so it reads as a crop with walkways, not a wall.
                Vector2 row = a + dir * (t + ((float)rnd.NextDouble() - 0.5f) * 0.12f) +
                              side * (((float)rnd.NextDouble() - 0.5f) * 0.18f);
                // Next(4) returns 0 to 3, so each cluster has 3 to 6 heads.
                int heads = 3 + rnd.Next(4);
                for (int h = 0; h < heads; h++) {
                    Vector2 p = row + new Vector2(((float)rnd.NextDouble() - 0.5f) * 0.14f,
                                                  ((float)rnd.NextDouble() - 0.5f) * 0.14f);
                    // Each head stands 0.06 above whatever height the ground function gives at its
                    // spot.
                    float g = ground(p.x, p.y) + 0.06f;
                    // Each one a stipe and a cap; the cave caps stand taller.
                    float stipe = cave ? 0.05f + 0.06f * (float)rnd.NextDouble()
                                       : 0.03f + 0.04f * (float)rnd.NextDouble();
                    float radius = cave ? 0.022f + 0.02f * (float)rnd.NextDouble()
                                        : 0.035f + 0.03f * (float)rnd.NextDouble();
                    Vector3 lean = new Vector3(((float)rnd.NextDouble() - 0.5f) * 0.02f, 0f,
                                               ((float)rnd.NextDouble() - 0.5f) * 0.02f);
                    // The stalk starts 0.02 below g so it sinks into the ground, and its top is
                    // shifted by the lean; cave stalks are thinner.
                    stems.Log(new Vector3(p.x, g - 0.02f, p.y), new Vector3(p.x, g + stipe, p.y) + lean,
                              cave ? 0.006f : 0.011f, 5);
                    // The cap's base sits 0.008 below the stalk top so the two overlap. Cap height
                    // is radius times 0.9 in caves and 0.55 outside, so cave caps are smaller
                    // across and steeper.
                    Cone(caps, p.x + lean.x, p.y + lean.z, radius, g + stipe - 0.008f,
                         g + stipe + radius * (cave ? 0.9f : 0.55f), 8, 0.004f);
                    made++;
                }
            }
            return made;
        }

        // ---------------- Sen'na: the twin hut in the village pond, and the hut by the south lagoon ----------------
        // Both can be bought as houses, each with its own price and save number.
        private void BindSennaHomes()
        {
            // One switch serves both estates: each MaleficEstate below gets this same entry as its
            // sale.
            _snHouseSale = Config.Bind("Senna farm", "Hut house and storage hut for sale", true,
                "The twin hut on the round deck in the village pond (a two-room house with a hall between "
                + "and an upper room) and the little hut by the south lagoon (a storage hut) can be bought "
                + "like houses: a for sale board on each door, the door shut until it is paid; once yours, "
                + "things left in them are saved there. Off: their doors open to anyone.");
            // y0 and y1 are the vertical span later handed to HouseVolume, together with the
            // volume set at the end of this method.
            _snHouse = new MaleficEstate {
                name = SnTwinName, what = "the hut house", place = "Sen'na", sale = _snHouseSale,
                y0 = -0.6f, y1 = 6.6f,
                price = Config.Bind("Senna farm", "Hut house price in gold", 500,
                    new ConfigDescription("What the board on the twin hut's door asks, in gold.",
                    new AcceptableValueRange<int>(1, 100000))),
                number = SaveBlock.Adopted(Config, "Senna farm", "Hut house save number", 231,
                    "hut house", "the Sen'na hut house")
            };
            _snStore = new MaleficEstate {
                name = SnStoreName, what = "the storage hut", place = "Sen'na", sale = _snHouseSale,
                y0 = 0.2f, y1 = 6f,
                price = Config.Bind("Senna farm", "Storage hut price in gold", 150,
                    new ConfigDescription("What the board on the south hut's door asks, in gold.",
                    new AcceptableValueRange<int>(1, 100000))),
                number = SaveBlock.Adopted(Config, "Senna farm", "Storage hut save number", 230,
                    "storage hut", "the Sen'na storage hut")
            };
            // The hut house's volume is centred midway between SnH8 and SnH9 and turned 175.95. It
            // spans -3.5 to 3.5 on one axis and -8.2 to 8.2 on the other, 7 by 16.4.
            Vector2 hc = (SnH8 + SnH9) * 0.5f;
            _snHouse.volume = TurnedRect(hc.x, hc.y, 175.95f, -3.5f, 3.5f, -8.2f, 8.2f);
            // The storage hut's volume is unturned and off-centre on its second axis, -3.4 to 4.2.
            _snStore.volume = TurnedRect(SnH15.x, SnH15.y, 0f, -3.4f, 3.4f, -3.4f, 4.2f);
        }

        /// <summary>
        /// Gives each estate one hidden save entry. An estate that already has go, or is marked
        /// dead, is skipped, and every refusal marks it dead so it is never tried again.
        /// BindSennaHomes must have run first, and nothing happens until the save manager exists.
        /// </summary>
        internal void EnsureSennaEstates()
        {
            if (_snHouse == null || SaveLoadManager.instance == null) return;
            MaleficEstate[] all = { _snHouse, _snStore };
            foreach (MaleficEstate e in all) {
                if (e.go != null || e.dead) continue;
                // A missing _snOn setting counts as on.
                bool on = _snOn == null || _snOn.Value;
                Transform parent = SnIslandObject();
                // This is a return, not a continue, so both estates wait for the island object and
                // are tried again on a later call.
                if (parent == null) return;

                SaveableObject[] objects = SaveLoadManager.instance.GetCurrentObjects();
                int n = e.number.Value;
                // The number must be above 0 and inside the table: 231 needs a table of at least
                // 232 entries.
                if (objects == null || n <= 0 || n >= objects.Length) {
                    Logger.LogWarning("Sailwind Farming: number " + n + " is outside the save table - " + e.what + " at Sen'na cannot be saved.");
                    e.dead = true; continue;
                }
                // Numbers 241 to 246 are refused whatever else holds.
                if (n >= 241 && n <= 246) {
                    Logger.LogWarning("Sailwind Farming: save number " + n + " is one of 241 to 246 - " + e.what +
                        " at Sen'na is NOT for sale. Choose another in F1 > Senna farm.");
                    e.dead = true; continue;
                }
                // A non-null answer describes another estate already set to the same number; the
                // estate is then refused.
                string clash = NumberSetFor(n, e);
                if (clash != null) {
                    Logger.LogWarning("Sailwind Farming: save number " + n + " is " + clash + " - " + e.what +
                        " at Sen'na is NOT for sale. Give it its own number in F1 > Senna farm.");
                    e.dead = true; continue;
                }
                // A slot already holding an object is never taken over.
                if (objects[n] != null) {
                    Logger.LogWarning("Sailwind Farming: save number " + n + " is already held by '" + objects[n].name +
                        "' - " + e.what + " at Sen'na is NOT for sale.");
                    e.dead = true; continue;
                }

                GameObject go = null;
                try {
                    go = new GameObject(e.name);
                    // Kept inactive while components are added, so their Awake and OnEnable wait
                    // until SetActive(true) below, after sceneIndex, price and the board are set.
                    go.SetActive(false);
                    go.transform.SetParent(parent, false);
                    Vector3 ls = parent.lossyScale;
                    // The inverse of the parent's world scale cancels it, so the entry has unit
                    // world scale. A parent scaled by 2 gives 0.5 here, and the 0.001 floor avoids
                    // dividing by zero.
                    go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x),
                        1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                    // World rotation and position are set after parenting, so the entry is
                    // world-aligned at the parent's origin whatever the parent's turn.
                    go.transform.rotation = Quaternion.identity;
                    go.transform.position = parent.position;
                    // Setting a tag throws when the tag is not defined; that is swallowed, and the
                    // tag is only set when the estate is on.
                    if (on) { try { go.tag = "House"; } catch (Exception) { } }

                    SaveableObject so = go.AddComponent<SaveableObject>();
                    so.sceneIndex = n;
                    so.dontLoadPosition = true;  // the parent carries where it stands

                    PurchasableBoat pb = go.AddComponent<PurchasableBoat>();
                    // The price is read once, when the entry is made.
                    pb.price = e.price.Value;
                    pb.isHouse = true;
                    // The sale's own board, handed to the PurchasableBoat as its UI.
                    GameObject dTwinBoard = new GameObject(e.what + " sale");
                    dTwinBoard.transform.SetParent(go.transform, false);
                    dTwinBoard.SetActive(false);
                    pb.RegisterUI(dTwinBoard);

                    // What is left in the hut is kept with it.
                    BoatLocalItems li = go.AddComponent<BoatLocalItems>();
                    li.debugDisableAutoCache = true;
                    li.houseParentIsland = -1;

                    // Without the volume the entry still exists, so a purchase and the stored
                    // items stay in the save while the estate is off.
                    if (on) HouseVolume(go, e.what + " volume", e.volume, e.y0, e.y1);

                    go.SetActive(true);

                    // References are stored only after everything succeeded; a non-null go marks
                    // the estate as done.
                    e.go = go; e.so = so; e.pb = pb; e.li = li;
                    Logger.LogInfo("Sailwind Farming: " + e.what + " at Sen'na holds save number " + n + " (price " +
                        pb.price + " gold)" + (on ? "." :
                        " - F1 'Senna gardens' is off: not built, its purchase and what is stored in it kept in the save as they are."));
                } catch (Exception ex) {
                    e.dead = true;
                    // Detaching first takes the half-made object out of the parent's hierarchy at
                    // once, since Destroy only acts at the end of the frame.
                    if (go != null) { go.transform.SetParent(null, false); UnityEngine.Object.Destroy(go); }
                    Logger.LogWarning("Sailwind Farming: making " + e.what + "'s save entry at Sen'na - " + ex.Message);
                }
            }
        }

        // Window glass for the two Sen'na huts: plain Standard, premultiplied alpha.
        private Material SnGlassMat()
        {
            // The material is made once and cached; every call, whether it hits the cache or not,
            // returns it through GameGlass.Follow.
            if (_snGlassMat != null) return GameGlass.Follow(_snGlassMat);
            Material m = new Material(Shader.Find("Standard")) { name = "sen'na window glass",
                color = new Color(0.55f, 0.66f, 0.72f, 0.18f) };
            // The Standard shader's Transparent mode is set up by hand: mode 3 and the
            // One/OneMinusSrcAlpha blend, no depth writes, the premultiply keyword and the
            // transparent queue. At runtime it is the keywords and blend states that take effect,
            // not _Mode alone.
            m.SetFloat("_Mode", 3f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            // The HasProperty check keeps this from touching a shader without gloss.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.92f);
            _snGlassMat = m;
            return GameGlass.Follow(m);
        }

        // Lowers the terrain inside (inside), lo..hi in the frame's axes, to no higher than maxY
        // above the frame; returns how many heights were moved, for the log.
        private static int SnLowerGround(Terrain terr, Transform fr, Vector2 lo, Vector2 hi,
                                         Func<Vector2, bool> inside, float maxY)
        {
            // The world height of a normalised sample is h * size.y + terrain y.
            TerrainData td = terr.terrainData;
            Vector3 tp = terr.transform.position; Vector3 ts = td.size;
            int res = td.heightmapResolution;
            float stepX = ts.x / (res - 1), stepZ = ts.z / (res - 1);
            // The world box must enclose all four corners of lo..hi, because the frame may be
            // turned; the corners are taken at the frame's y of 0.
            Bounds box = new Bounds(fr.TransformPoint(new Vector3(lo.x, 0f, lo.y)), Vector3.zero);
            box.Encapsulate(fr.TransformPoint(new Vector3(hi.x, 0f, hi.y)));
            box.Encapsulate(fr.TransformPoint(new Vector3(lo.x, 0f, hi.y)));
            box.Encapsulate(fr.TransformPoint(new Vector3(hi.x, 0f, lo.y)));
            // Turns the box into heightmap indices, with floor and ceil widening it to cover,
            // clamped to the map. A terrain at x 100 with size 200 and resolution 201 has a step
            // of 1, so a box min.x of 150.4 gives x0 = 50.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((box.min.x - tp.x) / stepX), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((box.max.x - tp.x) / stepX), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((box.min.z - tp.z) / stepZ), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((box.max.z - tp.z) / stepZ), 0, res - 1);
            int w = x1 - x0 + 1, h = z1 - z0 + 1;
            if (w < 1 || h < 1) return 0;
            // GetHeights returns [row, column] with rows along z and columns along x, each value 0
            // to 1.
            float[,] hs = td.GetHeights(x0, z0, w, h);
            int moved = 0;
            for (int r = 0; r < h; r++) for (int c = 0; c < w; c++) {
                // Each sample point is taken back into frame space, at the frame's own y, and only
                // its x and z are tested by inside.
                Vector3 lp = fr.InverseTransformPoint(new Vector3(tp.x + (x0 + c) * stepX, fr.position.y,
                                                                  tp.z + (z0 + r) * stepZ));
                if (!inside(new Vector2(lp.x, lp.z))) continue;
                // The height above the frame's origin. With ts.y 100, tp.y 0, a frame at y 10 and
                // hs 0.15, vy is 5; for maxY 2 the next line writes (2 - 0 + 10) / 100 = 0.12.
                float vy = hs[r, c] * ts.y + tp.y - fr.position.y;
                if (vy <= maxY) continue;
                hs[r, c] = (maxY - tp.y + fr.position.y) / ts.y;
                moved++;
            }
            // The terrain is only written when some height changed.
            if (moved > 0) SetHeightsKeeping(terr, x0, z0, hs, "the ground under a Sen'na home");
            return moved;
        }

        /// <summary>
        /// Drops both built huts and clears the opened-scene marker, the try time and the site, so
        /// the next SennaHomeTick opens and builds again. Each estate's building and sign are
        /// cleared, but its save entry is left alone.
        /// </summary>
        private void SennaHomeReset()
        {
            SnDrop(ref _snTwinGo);
            SnDrop(ref _snStoreGo);
            _snCutFor = null; _snHomeTry = 0f; _snSite = null;
            if (_snHouse != null) { _snHouse.building = null; _snHouse.sign = null; }
            if (_snStore != null) { _snStore.building = null; _snStore.sign = null; }
        }

        // Opens the huts once per scene, then builds the hut house and the storage hut, one per turn.
        private void SennaHomeTick(GameObject scen)
        {
            if (_snFrame == null || scen == null) return;
            if (!IslandLoad.Near(_snFrame)) return;  // only ever at Sen'na

            // _snCutFor remembers which scene object the huts were opened for; a different one
            // triggers a fresh opening.
            if (_snCutFor != scen) {
                if (!IslandLoad.Due(ref _snHomeTry, ref _snHomeSeen, SnIsland, 20f)) return;
                // Without a build turn, the try marker is zeroed before leaving.
                if (!IslandLoad.BuildTurn()) { _snHomeTry = 0f; return; }
                try {
                    // The old huts and door boards are dropped before SnOpenHuts runs.
                    SnDrop(ref _snTwinGo); SnDrop(ref _snStoreGo);
                    _snDoorBoards.Clear();
                    string how = SnOpenHuts(scen.transform);
                    _snCutFor = scen;  // only once opened, so a failure is tried again
                    Logger.LogInfo("Sailwind Farming: Sen'na's huts opened - " + how);
                }
                catch (Exception ex) {
                    // The post-increment allows four warnings in all, for counts 0 to 3; after
                    // that, failures are silent but still retried.
                    if (_snHomeNotes++ < 4)
                        Logger.LogWarning("Sailwind Farming: opening Sen'na's huts - " + ex.Message + "\n" + ex.StackTrace);
                    return;
                }
            }

            // No building happens until _snSite is set.
            if (_snSite == null) return;

            // Each hut needs its own build turn, and the storage hut is only reached once the hut
            // house object exists, whether built or a placeholder.
            if (_snTwinGo == null) {
                if (!IslandLoad.BuildTurn()) return;
                try { Logger.LogInfo("Sailwind Farming: Sen'na's hut house built - " + SnBuildTwin()); }
                catch (Exception ex) {
                    SnDrop(ref _snTwinGo);
                    // An empty placeholder marks the attempt, so a failing build is not tried again.
                    _snTwinGo = new GameObject("Sen'na hut house (not built)");
                    _snTwinGo.transform.SetParent(_snFrame, false);
                    Logger.LogWarning("Sailwind Farming: building Sen'na's hut house - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            if (_snStoreGo == null) {
                if (!IslandLoad.BuildTurn()) return;
                try { Logger.LogInfo("Sailwind Farming: Sen'na's storage hut built - " + SnBuildStore()); }
                catch (Exception ex) {
                    SnDrop(ref _snStoreGo);
                    // An empty placeholder marks the attempt, so a failing build is not tried again.
                    _snStoreGo = new GameObject("Sen'na storage hut (not built)");
                    _snStoreGo.transform.SetParent(_snFrame, false);
                    Logger.LogWarning("Sailwind Farming: building Sen'na's storage hut - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            // The door boards come down once their hut is bought.
            EstateTickOne(_snHouse);
            EstateTickOne(_snStore);
            // Boards are only ever hidden here, never shown again.
            foreach (GameObject b in _snDoorBoards) {
                if (b == null || !b.activeSelf) continue;
                // This parses as (twin exists && board under it) ? house bought : store bought, so
                // any board not under the hut house follows the storage hut.
                bool bought = _snTwinGo != null && b.transform.IsChildOf(_snTwinGo.transform)
                    ? _snHouse != null && _snHouse.Bought
                    : _snStore != null && _snStore.Bought;
                if (bought) b.SetActive(false);
            }
        }

        /// <summary>
        /// Safe to call with null, and always leaves the reference null. Detaching first takes the
        /// object out of its parent at once, because Destroy is deferred.
        /// </summary>
        private static void SnDrop(ref GameObject g)
        {
            if (g != null) { g.transform.SetParent(null, false); UnityEngine.Object.Destroy(g); }
            g = null;
        }

        // Bearings are measured the way the designs write them - 0 toward +z, 90 toward +x.
        private static Vector2 SnDir(float bearing)
        {
            // Bearing 0 gives (0, 1) and 90 gives (1, 0), turning clockwise when seen from above.
            float r = bearing * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(r), Mathf.Cos(r));
        }
        /// <summary>
        /// The inverse of SnDir: from (0,0) to (1,0) gives 90. The result lies in -180..180.
        /// </summary>
        private static float SnAngle(Vector2 from, Vector2 to)
        {
            Vector2 d = to - from;
            return Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Returns null without making anything when there is no mesh; the mesh and material are
        /// shared, not copied.
        /// </summary>
        private static GameObject SnShow(Transform b, string name, Mesh m, Material mat)
        {
            if (m == null) return null;
            GameObject g = new GameObject(name);
            g.transform.SetParent(b, false);
            g.AddComponent<MeshFilter>().sharedMesh = m;
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return g;
        }

        // A point on the ring about (c): bearing brg at radius r and height y.
        private static Vector3 SnRP(Vector2 c, float brg, float r, float y)
        {
            // For c = (2, 3), a bearing of 90 and r 1, this gives (3, y, 3).
            Vector2 d = SnDir(brg);
            return new Vector3(c.x + d.x * r, y, c.y + d.y * r);
        }

        // The inside walls' material: the Martello tower's green boards, embedded in this DLL.
        // Tried once; null when they cannot be loaded.
        private Material SnBoardsMat()
        {
            // The tried flag means a failed load is not repeated; the result, material or null, is
            // cached for later calls.
            if (_snBoards != null || _snBoardsTried) return _snBoards;
            _snBoardsTried = true;
            Texture2D tex = SnEmbeddedTex("green_boards.jpg", false);
            Texture2D nor = SnEmbeddedTex("green_boards_n.png", true);
            // The normal map is optional, but without the colour texture there is no material.
            if (tex == null) return null;
            Material m = new Material(Shader.Find("Standard")) { name = "sen'na inside walls (the Martello tower's green boards)",
                color = Color.white, mainTexture = tex };
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.2f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // The Standard shader only uses a bump map when the _NORMALMAP keyword is on.
            if (nor != null && m.HasProperty("_BumpMap")) {
                m.SetTexture("_BumpMap", nor);
                m.SetFloat("_BumpScale", 0.8f);
                m.EnableKeyword("_NORMALMAP");
            }
            _snBoards = m;
            return m;
        }

        // A texture embedded in this DLL, as a plain Texture2D.
        private Texture2D SnEmbeddedTex(string file, bool linear)
        {
            try {
                // The resource name is the file name after the assembly's fixed prefix; a missing
                // resource gives a null stream.
                using (Stream s = typeof(CalvoTixPlugin).Assembly.GetManifestResourceStream("SailwindFarming." + file)) {
                    if (s == null) { Logger.LogWarning("Sailwind Farming: '" + file + "' is not in the DLL - Sen'na's inside walls stay blue."); return null; }
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    // A 2x2 texture with mipmaps that LoadImage resizes; linear is passed as true
                    // for the normal map.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "sailwind farming " + file };
                    // A failed decode returns null; false keeps the texture readable.
                    if (!ImageConversion.LoadImage(t, ms.ToArray(), false)) return null;
                    t.wrapMode = TextureWrapMode.Repeat;
                    t.filterMode = FilterMode.Trilinear;
                    t.anisoLevel = 8;
                    TextureLook.Sig(t, "jpg|" + file);
                    return t;
                }
            } catch (Exception e) {
                Logger.LogWarning("Sailwind Farming: '" + file + "' - " + e.Message);
                return null;
            }
        }

        // The tower's boards laid over a mesh, 2.24 m to a tile: a face on the circle of radius rl
        // about cA or cB (only cB when onlyB) is mapped round that circle, any other along ax.
        // Every face gets its own vertices.
        private static Mesh SnBoardUVs(Mesh src, Vector2 cA, Vector2 cB, Vector2 ax, float rl, bool onlyB, float y0 = 0f)
        {
            // Returns a new mesh and leaves src as it is.
            if (src == null) return null;
            Vector3[] vs = src.vertices;
            Vector3[] ns = src.normals;
            int[] tris = src.triangles;
            bool haveN = ns != null && ns.Length == vs.Length;
            // Every triangle corner gets its own vertex, so neighbouring faces can carry different
            // UVs across a seam.
            Vector3[] pos = new Vector3[tris.Length];
            Vector3[] nrm = new Vector3[tris.Length];
            Vector2[] uv = new Vector2[tris.Length];
            int[] idx = new int[tris.Length];
            for (int t = 0; t + 2 < tris.Length; t += 3) {
                // The triangle's centre, seen from above, decides which circle the face belongs
                // to.
                Vector3 mid = (vs[tris[t]] + vs[tris[t + 1]] + vs[tris[t + 2]]) / 3f;
                Vector2 mid2 = new Vector2(mid.x, mid.z);
                float dA = (mid2 - cA).magnitude, dB = (mid2 - cB).magnitude;
                Vector2? centre = null;
                if (onlyB) centre = cB;
                else if (Mathf.Abs(dA - rl) < 0.45f && dA <= dB) centre = cA;
                else if (Mathf.Abs(dB - rl) < 0.45f) centre = cB;
                float face = centre.HasValue ? Mathf.Atan2(mid2.y - centre.Value.y, mid2.x - centre.Value.x) : 0f;
                for (int k = 0; k < 3; k++) {
                    Vector3 p = vs[tris[t + k]];
                    Vector2 p2 = new Vector2(p.x, p.z);
                    float u;
                    if (centre.HasValue) {
                        float ang = Mathf.Atan2(p2.y - centre.Value.y, p2.x - centre.Value.x);
                        while (ang - face > Mathf.PI) ang -= 2f * Mathf.PI;
                        while (ang - face < -Mathf.PI) ang += 2f * Mathf.PI;
                        u = ang * rl / 2.24f;
                    } else u = Vector2.Dot(p2 - cA, ax) / 2.24f;
                    pos[t + k] = p;
                    nrm[t + k] = haveN ? ns[tris[t + k]] : Vector3.up;
                    // v is the height above y0, one tile per 2.24.
                    uv[t + k] = new Vector2(u, (p.y - y0) / 2.24f);
                    idx[t + k] = t + k;
                }
            }
            Mesh m = new Mesh { name = src.name + " (the tower's boards)" };
            // 16-bit indices stop at 65535, so larger meshes switch to 32-bit.
            if (pos.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = pos;
            m.normals = nrm;
            m.uv = uv;
            m.triangles = idx;
            m.RecalculateBounds();
            // Tangents are rebuilt so the normal map shades correctly.
            m.RecalculateTangents();
            return m;
        }

        // A floor of planks 0.24 wide, 2.4 long and staggered from row to row, laid along (along)
        // from a0 to a1 and across from s0 to s1 at height y. Only what lies in a keep region
        // stays, and the cut regions are carved out of that.
        private Mesh SnPlankFloor(string name, Vector2 origin, Vector2 along, float a0, float a1, float s0, float s1,
                                  float y, SnReg[] keep, SnReg[] cut = null)
        {
            // along turned a quarter turn; rows step across along this side direction.
            Vector2 side = new Vector2(along.y, -along.x);
            SnSoup soup = new SnSoup();
            int row = 0;
            List<List<SnPv>> pieces = new List<List<SnPv>>();
            List<List<SnPv>> rest = new List<List<SnPv>>();
            List<List<SnPv>> kept = new List<List<SnPv>>();
            Rect pr = _snPlank;
            // Rows are 0.24 wide, and a sliver under 0.02 at the far edge is not laid.
            for (float s = s0; s < s1 - 0.02f; s += 0.24f, row++) {
                // Each row starts 0, 0.8 or 1.6 back, by row % 3, which staggers the joints. For
                // a0 = 0, row 1 starts at -0.8, so its first piece runs 0 to 1.6.
                for (float at = a0 - row % 3 * 0.8f; at < a1; at += 2.4f) {
                    float p0 = Mathf.Max(a0, at), p1 = Mathf.Min(a1, at + 2.4f);
                    // Pieces shorter than 0.05 after clipping to a0..a1 are dropped.
                    if (p1 - p0 < 0.05f) continue;
                    Vector2[] corner = {
                        origin + side * s + along * p0, origin + side * s + along * p1,
                        origin + side * (s + 0.24f - 0.012f) + along * p1, origin + side * (s + 0.24f - 0.012f) + along * p0 };
                    Vector2[] uv;
                    // Without a plank rect, UVs follow position: one tile across per 1.2 and one
                    // along per 2.4. Otherwise the whole rect is stretched over the piece, turned
                    // by _snPlankAlongU.
                    if (!_snHavePlank)
                        uv = new[] { new Vector2(s / 1.2f, p0 / 2.4f), new Vector2(s / 1.2f, p1 / 2.4f),
                                     new Vector2((s + 0.24f) / 1.2f, p1 / 2.4f), new Vector2((s + 0.24f) / 1.2f, p0 / 2.4f) };
                    else if (_snPlankAlongU)
                        uv = new[] { new Vector2(pr.xMin, pr.yMin), new Vector2(pr.xMax, pr.yMin),
                                     new Vector2(pr.xMax, pr.yMax), new Vector2(pr.xMin, pr.yMax) };
                    else
                        uv = new[] { new Vector2(pr.xMin, pr.yMin), new Vector2(pr.xMin, pr.yMax),
                                     new Vector2(pr.xMax, pr.yMax), new Vector2(pr.xMax, pr.yMin) };
                    List<SnPv> quad = new List<SnPv>(4);
                    for (int k = 0; k < 4; k++)
                        quad.Add(new SnPv { p = new Vector3(corner[k].x, y, corner[k].y), n = Vector3.up, u = uv[k] });
                    // Every quad is put in the same order as seen from above, whichever way side
                    // points.
                    if (Vector3.Cross(quad[1].p - quad[0].p, quad[2].p - quad[0].p).y < 0f) quad.Reverse();

                    pieces.Clear();
                    pieces.Add(quad);
                    kept.Clear();
                    // Each keep region takes its inside share into kept and passes only the
                    // remainder on to the next, so overlapping keep regions never keep the same
                    // part twice.
                    foreach (SnReg r in keep) {
                        rest.Clear();
                        foreach (List<SnPv> v in pieces) {
                            List<SnPv> inside;
                            if (!r.Misses(v) && SnCarve(v, r, rest, out inside)) kept.Add(inside);
                            else rest.Add(v);
                        }
                        pieces.Clear();
                        pieces.AddRange(rest);
                        // Once nothing is left, the remaining keep regions are skipped.
                        if (pieces.Count == 0) break;
                    }
                    if (cut != null)
                        foreach (SnReg r in cut) SnCarveAll(kept, r, null);
                    soup.AddAll(kept);
                }
            }
            // Returns null when no plank survives; a made mesh is also recorded in _snCut.
            if (soup.Tris == 0) return null;
            Mesh m = soup.Mesh(name);
            _snCut.Add(m);
            return m;
        }

        // A convex collider: the polygon (top) and the same polygon (thick) below it.
        private void SnSolid(Transform parent, string name, Vector3[] top, float thick)
        {
            // Builds a prism from the polygon and a copy lowered by thick. The top and bottom are
            // fanned from the first corner, so the polygon must be convex and ordered; for n
            // corners there are 2(n-2) cap triangles and 2n side triangles, and fewer than three
            // corners add nothing.
            int n = top.Length;
            if (n < 3) return;
            Vector3[] vs = new Vector3[2 * n];
            for (int i = 0; i < n; i++) { vs[i] = top[i]; vs[n + i] = top[i] - Vector3.up * thick; }
            List<int> tris = new List<int>(12 * n);
            for (int i = 1; i + 1 < n; i++) {
                tris.Add(0); tris.Add(i); tris.Add(i + 1);
                tris.Add(n); tris.Add(n + i + 1); tris.Add(n + i);
            }
            for (int i = 0; i < n; i++) {
                int j = (i + 1) % n;
                tris.Add(i); tris.Add(j); tris.Add(n + j);
                tris.Add(i); tris.Add(n + j); tris.Add(n + i);
            }
            Mesh m = new Mesh { name = name };
            m.vertices = vs;
            m.triangles = tris.ToArray();
            m.RecalculateBounds();
            _snCut.Add(m);
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            MeshCollider mc = g.AddComponent<MeshCollider>();
            // Only a convex collider is added, with no renderer.
            mc.convex = true;
            mc.sharedMesh = m;
        }

        // A round solid of radius r about (c), its top at yTop.
        private void SnPuck(Transform parent, string name, Vector2 c, float r, float yTop, float thick)
        {
            // 24 corners, 15 apart, starting at bearing 0.
            Vector3[] top = new Vector3[24];
            for (int i = 0; i < 24; i++) top[i] = SnRP(c, i * 360f / 24f, r, yTop);
            SnSolid(parent, name, top, thick);
        }

        // A ring of (count) wall colliders round (c), leaving out those where (open) says so;
        // returns how many were put up.
        private static int SnRingWalls(Transform b, string name, Vector2 c, float r, float yMid, float tall, int count,
                                       Func<Vector2, bool> open)
        {
            int made = 0;
            // Each wall spans one chord of the ring plus 0.03 of overlap: r 3 with 12 walls gives
            // 2 * 3 * sin(15) + 0.03, about 1.58.
            float wide = 2f * r * Mathf.Sin(Mathf.PI / count) + 0.03f;
            for (int i = 0; i < count; i++) {
                // Walls stand at segment middles, and turning by the bearing puts the box's 0.14
                // depth across the ring, facing out.
                float brg = (i + 0.5f) * 360f / count;
                Vector2 at = c + SnDir(brg) * r;
                // Whether a segment is left open is decided at its middle point.
                if (open != null && open(at)) continue;
                GameObject g = new GameObject(name);
                g.transform.SetParent(b, false);
                g.transform.localPosition = new Vector3(at.x, yMid, at.y);
                g.transform.localRotation = Quaternion.Euler(0f, brg, 0f);
                g.AddComponent<BoxCollider>().size = new Vector3(wide, tall, 0.14f);
                made++;
            }
            return made;
        }

        /// <summary>
        /// A box collider whose depth axis points along the bearing, as SnDir defines it.
        /// </summary>
        private static void SnBoxAt(Transform b, string name, Vector3 at, float brg, float wide, float tall, float deep)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(b, false);
            g.transform.localPosition = at;
            g.transform.localRotation = Quaternion.Euler(0f, brg, 0f);
            g.AddComponent<BoxCollider>().size = new Vector3(wide, tall, deep);
        }
    }
}
