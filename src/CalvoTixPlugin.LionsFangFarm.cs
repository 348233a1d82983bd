/*
 * Sets up Lion's Fang, island index 6, with a buyable house, a farm plot and a coconut grove.
 * LionsFangTick runs the stages in order, returning early until each is ready. It builds the farm
 * frame once the island is near and a build turn is free, then the house on a later call, then
 * ticks the estate and copies the palms when the scenery has loaded. Once the house is owned and
 * play has lasted ten seconds, it grants the first plot. EnsureLionsFangEstate separately creates
 * the house's save entry at a configured save number. BuildLfFarm resets _lfHouseGo and
 * _lfPalmsDone, so a new frame gets its house and palms built again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looks the island up by LfIslandPath first. Otherwise it takes Refs.islands[6], but only
        /// if that name contains "lion", ignoring case. Any exception is swallowed. Null means the
        /// island is not available yet, and the callers return and try again on a later pass.
        /// </summary>
        Transform LfIslandObject()
        {
            GameObject named = GameObject.Find(LfIslandPath);   // by name first: the scene's root object of the island
            if (named != null) return named.transform;
            try
            {     // then the game's own island list, element 6
                if (Refs.islands != null && 6 < Refs.islands.Length
                    && Refs.islands[6] != null
                    && Refs.islands[6].name.IndexOf("lion", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Refs.islands[6];
            }
            catch (Exception) { }
            return null;
        }
        GameObject LfSceneryObject(Transform island)
        {
            if (island == null) return null;
            // Scans the root objects of every loaded scene for an active object named
            // LfSceneryName. An object with an IslandSceneryScene component must name parent
            // island 6; one without it passes on distance alone. Distance is horizontal only: an
            // offset of (30, 500, 40) gives 50, which is under 60, so it is accepted whatever the
            // height.
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                Scene sc = SceneManager.GetSceneAt(s);
                if (!sc.isLoaded) continue;
                foreach (GameObject o in sc.GetRootGameObjects())
                {
                    if (o == null || o.name != LfSceneryName || !o.activeInHierarchy) continue;
                    IslandSceneryScene sn = o.GetComponent<IslandSceneryScene>();
                    if (sn != null && sn.parentIslandIndex != 6) continue;
                    Vector3 d = o.transform.position - island.position;
                    if (new Vector2(d.x, d.z).magnitude < 60f) return o;
                }
            }
            return null;
        }
        internal void EnsureLionsFangEstate()
        {
            MaleficEstate e = _lfHouse;
            // Returns without changing anything when there is no estate, no save manager, the
            // house is already made, or the estate is marked dead. This makes repeated calls
            // harmless until the island loads.
            if (e == null || SaveLoadManager.instance == null || e.go != null || e.dead) return;
            // Each refusal from here on sets dead, so the check and its warning happen only once
            // per game.
            if (_lfOn != null && !_lfOn.Value) { e.dead = true; return; }
            Transform island = LfIslandObject();
            if (island == null) return;
            SaveableObject[] objs = SaveLoadManager.instance.GetCurrentObjects();
            int n = e.number.Value;
            // The save number must satisfy 1 <= n < table length, so 0 is refused as well.
            if (objs == null || n <= 0 || n >= objs.Length) { Logger.LogWarning("Sailwind Farming: the save table has " + (objs == null ? 0 : objs.Length) + " places; number " + n + " is outside it - the house on Lion's Fang cannot be saved."); e.dead = true; return; }
            if (n >= 241 && n <= 246)
            {
                Logger.LogWarning("Sailwind Farming: save number " + n + " is one of 241 to 246, kept for ships' parts moved off the game's houses' numbers - the house on Lion's Fang is NOT for sale. Choose a number outside them in F1 > Lions Fang estate and restart."); e.dead = true; return;
            }
            // NumberSetFor returns a description when n collides with another set of numbers. Any
            // non-null result refuses the house.
            string set = NumberSetFor(n, e); if (set != null) { Logger.LogWarning("Sailwind Farming: save number " + n + " is " + set + " - the house on Lion's Fang is NOT for sale. Give it its own number in F1 > Lions Fang estate and restart."); e.dead = true; return; }
            if (objs[n] != null) { Logger.LogWarning("Sailwind Farming: save number " + n + " is already held by '" + objs[n].name + "' - the house on Lion's Fang is NOT for sale. Choose another number in F1 > Lions Fang estate and restart."); e.dead = true; return; }
            GameObject go = null;
            try
            {
                go = new GameObject(e.name);
                // The object is built inactive. The components added below then get their Awake
                // only at SetActive(true), after sceneIndex, price and UI are set.
                go.SetActive(false);
                go.transform.SetParent(island, false);
                Vector3 isl = island.lossyScale;                // undo the island's scale
                // The reciprocal of the island's world scale gives this child a world scale of 1.
                // For example, an island scale of 2 gives 0.5. An axis at or below 0.001 is
                // clamped, so zero becomes 1000 instead of a division by zero.
                go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, isl.x), 1f / Mathf.Max(0.001f, isl.y), 1f / Mathf.Max(0.001f, isl.z));
                // World-aligned and placed at the island's origin, so house offsets are in plain
                // metres from that point.
                go.transform.rotation = Quaternion.identity;
                go.transform.position = island.position;
                // Setting a tag that is not defined throws. The failure is only logged, and the
                // house is still made.
                try { go.tag = "House"; } catch (Exception te) { Logger.LogWarning("Sailwind Farming: the 'House' tag - " + te.Message + " (things left in the house on Lion's Fang will not be kept)."); }
                SaveableObject so = go.AddComponent<SaveableObject>();
                so.sceneIndex = n;
                so.dontLoadPosition = true;
                PurchasableBoat pb = go.AddComponent<PurchasableBoat>();
                pb.price = e.price.Value;
                pb.isHouse = true;
                GameObject ui = new GameObject(e.what + " sale");
                ui.transform.SetParent(go.transform, false);
                ui.SetActive(false);
                pb.RegisterUI(ui);
                BoatLocalItems li = go.AddComponent<BoatLocalItems>();
                li.debugDisableAutoCache = true;
                li.houseParentIsland = -1;
                HouseVolume(go, e.what + " volume", e.volume, e.y0, e.y1);
                go.SetActive(true);
                // The references are stored only after every step has succeeded. A non-null e.go
                // makes later calls return early.
                e.go = go; e.so = so; e.pb = pb; e.li = li;
                // Compares entry n of the table read earlier with the new SaveableObject, and
                // reports whatever it finds there instead.
                Logger.LogInfo("Sailwind Farming: the house on Lion's Fang holds save number " + n + " (price " + pb.price + " gold)" + (objs[n] == so ? "." : " - but the table shows '" + (objs[n] == null ? "nothing" : objs[n].name) + "' there."));
            }
            catch (Exception ex)
            {
                e.dead = true;
                // Detaching first takes the object out of the island's hierarchy at once, because
                // Destroy only finishes at the end of the frame.
                if (go != null) { go.transform.SetParent(null, false); UnityEngine.Object.Destroy(go); }
                Logger.LogWarning("Sailwind Farming: making the Lion's Fang house's save entry - " + ex.Message + " - it is not for sale this game.\n" + ex.StackTrace);
            }
        }
        void LionsFangTick()
        {
            if (!_farm.Value || _lfFarm == null || _lfFailed) return;
            if (_lfOn != null && !_lfOn.Value) return;
            // Farm stage. Each early return ends this pass, and a later call tries again.
            if (_lfFarm.farmGo == null)
            {
                if (!AlveLia.IslandLoad.Due(ref _lfBuildTry, ref _lfIlSeen, 6, 10f)) return;
                Transform isl = LfIslandObject();
                if (isl == null) return;
                // Runs before the Near check, so the old ground is hidden even when the player is
                // far away. A replaced island object is treated again.
                if (_lfOldGroundOf != isl)               // hide the old ground model once per island object
                {
                    _lfOldGroundOf = isl;
                    try { LfHideOldGround(isl); }
                    catch (Exception ex) { Logger.LogWarning("Sailwind Farming: Lion's Fang's old ground model - " + ex.Message); }
                }
                if (!AlveLia.IslandLoad.Near(isl)) return;
                Terrain terr = isl.GetComponentInChildren<Terrain>();
                if (terr == null) return;
                // A refused build turn zeroes _lfBuildTry before returning. The house stage does
                // the same with _lfHouseTry.
                if (!AlveLia.IslandLoad.BuildTurn()) { _lfBuildTry = 0f; return; }
                FortMaterials(isl);
                BuildLfFarm(isl, terr);
                if (_lfFrame != null) AlveLia.IslandLoad.Join(_lfFrame.gameObject, false);
            }
            // When the farm build left no frame or terrain, nothing later can run.
            if (_lfFrame == null || _lfFarm.terr == null) return;
            if (_lfHouseGo == null)
            {
                if (!AlveLia.IslandLoad.Near(_lfFrame)) return;
                if (!AlveLia.IslandLoad.Due(ref _lfHouseTry, ref _lfHouseSeen, 6, 30f)) return;
                if (!AlveLia.IslandLoad.BuildTurn()) { _lfHouseTry = 0f; return; }
                try
                {
                    Logger.LogInfo("Sailwind Farming: Lion's Fang's house built - " + BuildLfHome(_lfFrame, _lfFarm.terr));
                }
                catch (Exception ex)
                {                       // clear what was half built; a later pass tries the house again
                    // Removes the house and dock children by name and clears the estate's building
                    // and sign, so the retry starts from nothing.
                    foreach (string junk in new string[] { LfHouseName, LfDockName })
                    {
                        Transform bad = _lfFrame.Find(junk);
                        if (bad != null) { bad.SetParent(null, false); UnityEngine.Object.Destroy(bad.gameObject); }
                    }
                    _lfHouseGo = null;
                    if (_lfHouse != null) { _lfHouse.building = null; _lfHouse.sign = null; }
                    // The post-increment lets notes 0 to 3 through, so at most four warnings are
                    // logged.
                    if (_lfNotes++ < 4) Logger.LogWarning("Sailwind Farming: building Lion's Fang's house - " + ex.Message + " - tried again in half a minute.\n" + ex.StackTrace);
                }
                // Returns even after a successful build, so estate ticking starts on the next
                // call.
                return;
            }
            EstateTickOne(_lfHouse);
            if (!_lfPalmsDone)
            {
                GameObject scen = LfSceneryObject(_lfFrame.parent);
                if (scen != null && AlveLia.IslandLoad.BuildTurn())
                {
                    // Set before the call, so a failing LfPalmGrove is not retried on every tick.
                    _lfPalmsDone = true;
                    try { LfPalmGrove(scen); }
                    catch (Exception ex) { Logger.LogWarning("Sailwind Farming: Lion's Fang's palms - " + ex.Message + "\n" + ex.StackTrace); }
                }
            }
            // -1 while not playing, otherwise the time play began. Any pause restarts the
            // ten-second wait below.
            if (!GameState.playing) _lfPlaySince = -1f; else if (_lfPlaySince < 0f) _lfPlaySince = Time.time;
            PlotState[] ps = _lfFarm.state;
            if (ps == null || ps.Length == 0 || ps[0] == null) return;
            // Grants plot 0 once, when the house is owned, play has run more than ten seconds
            // without a pause, and the plot is not owned. Inside OnSite the code works on
            // _plots[0], not ps.
            if (LfHouseOwned && _lfPlaySince >= 0f && Time.time - _lfPlaySince > 10f && !ps[0].owned)
            {
                OnSite(_lfFarm, () =>
                {
                    PlotState x = _plots[0];
                    x.owned = true;
                    bool set = false;
                    // Plants coconuts today only on a plot that was never planted and has no day
                    // entries. An already tended plot is owned but left as it is.
                    if (x.planted < 0 && x.day.Count == 0) { x.crop = CoconutLine; x.pick = -1; x.planted = Day; x.fert = 0; x.season = SeasonMark(InSeason(x.crop, Day)); set = true; }
                    FarmPack();
                    Logger.LogInfo("Sailwind Farming: Lion's Fang's coconut grove - " + (set ? "its first rotation tended with the house, free." : "it was tended already: left as it is."));
                });
            }
        }
        void LfHideOldGround(Transform island)           // switch off the island's old ground model, renderers and colliders
        {
            // Renderers and colliders are switched off only on objects named exactly
            // island_terrain_original, inactive ones included. Components that were already
            // disabled are not counted.
            int found = 0, off = 0, col = 0;
            foreach (Transform t in island.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.name != "island_terrain_original") continue;
                found++;
                foreach (Renderer r in t.GetComponents<Renderer>()) { if (r != null && r.enabled) { r.enabled = false; off++; } }
                foreach (Collider c in t.GetComponents<Collider>()) { if (c != null && c.enabled) { c.enabled = false; col++; } }
            }
            Logger.LogInfo("Sailwind Farming: Lion's Fang's old ground model 'island_terrain_original' (the orange showing through the sand) - " +
                (found == 0 ? "not found, nothing switched off." : found + " found, " + off + " renderer(s) and " + col + " collider(s) switched off (the Terrain and the rock Cube_001 are the ground there)."));
        }
        void BuildLfFarm(Transform island, Terrain terr)
        {
            // Any earlier frame is destroyed first, so repeated builds never leave two frames
            // under the island.
            Transform old = island.Find(LfFrameName);
            if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }
            Transform root = new GameObject(LfFrameName).transform;
            root.SetParent(island, false);
            Vector3 isl = island.lossyScale;                // undo the island's scale
            root.localScale = new Vector3(1f / Mathf.Max(0.001f, isl.x), 1f / Mathf.Max(0.001f, isl.y), 1f / Mathf.Max(0.001f, isl.z));
            root.rotation = Quaternion.identity;
            root.position = island.position;
            _lfFrame = root;
            // Clearing these makes the tick rebuild the house and palms under the new frame.
            _lfHouseGo = null; _lfPalmsDone = false;
            if (_lfHouse != null) { _lfHouse.building = null; _lfHouse.sign = null; }
            FarmSite fs = _lfFarm;
            Transform sandbox = new GameObject(LfFarmName).transform;  // the farm's own root, a child of the frame
            sandbox.SetParent(root, false);
            _lfRoot = sandbox;
            // frame and terr are set before OnSite, so PlotSigns sees the new farm root and
            // terrain.
            fs.frame = sandbox;
            fs.terr = terr;
            OnSite(fs, () =>
            {
                PlotSigns(fs, sandbox, terr, _farmTimber);
                _farmGo = sandbox.gameObject;
            });
            // The log sets the terrain heights at the house and dock beside the figures 10.6 and
            // 1.3 written into the text.
            Logger.LogInfo("Sailwind Farming: the Lion's Fang grove's plot laid out - the frame at " + root.position +
                " (island scale " + isl.x + ", turned " + island.eulerAngles.y.ToString("F0") + " degrees; the ground's corner at " + root.InverseTransformPoint(terr.transform.position).ToString("F1") + " in it); the ground at the house's middle " +
                FrameGround(terr, root, LfHouseX, LfHouseZ).ToString("F2") + " m over the sea (measured 10.6), at the dock's foot " +
                FrameGround(terr, root, LfDockX, LfDockZ).ToString("F2") + " (measured 1.3).");
        }
        // Lion's Fang's coconut grove: copies of the scenery's own palms on the dots, with coconuts under their crowns.
        void LfPalmGrove(GameObject scen)
        {
            List<Transform> kinds = new List<Transform>();   // the scenery's palms, without the small ones
            // Only direct children of the scenery are taken.
            foreach (Transform c in scen.transform) if (c.name.StartsWith("palm_tree_") && !c.name.StartsWith("palm_tree_small")) kinds.Add(c);
            if (kinds.Count == 0) { Logger.LogInfo("Sailwind Farming: no palm in Lion's Fang's scenery to copy for the grove."); return; }
            kinds.Sort((a, b) => string.CompareOrdinal(a.name, b.name));   // a stable order, so the same seed gives the same grove
            Terrain terr = _lfFarm.terr;
            Transform parent = _lfFrame;
            float baseY = parent.position.y;
            Transform grove = new GameObject("Sailwind Farming (Lion's Fang palms)").transform;
            grove.SetParent(parent, false);
            Mb trunks = new Mb(0.4f, false);
            // A fixed seed together with the sorted kinds gives the same palms, turns and sizes
            // every game.
            System.Random rng = new System.Random(6207);
            int done = 0, buried = 0;
            // LfPalms holds x,z pairs in frame space. A trailing odd value is ignored by k + 1 <
            // Length.
            for (int k = 0; k + 1 < LfPalms.Length; k += 2)
            {
                Vector3 wp0 = parent.TransformPoint(new Vector3(LfPalms[k], 0, LfPalms[k + 1]));
                // SampleHeight is relative to the terrain, so the terrain's y is added to get a
                // world height. With the frame at y 0, ground at 0.4 is below 0.6 and is skipped.
                float gy0 = terr.SampleHeight(wp0) + terr.transform.position.y;
                if (gy0 - baseY < 0.6f) { buried++; continue; }                     // beach or sea: left out
                Transform kind = kinds[rng.Next(kinds.Count)];
                GameObject t = UnityEngine.Object.Instantiate(kind.gameObject);
                t.name = "Sailwind Farming palm " + done;
                t.transform.SetParent(grove, false);
                // Sunk 0.15 m into the ground.
                t.transform.position = new Vector3(wp0.x, gy0 - 0.15f, wp0.z);
                t.transform.rotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f)    // a new turn about the vertical, its lean kept
                    * Quaternion.Inverse(Quaternion.Euler(0f, kind.eulerAngles.y, 0f)) * kind.rotation;
                // The grove sits under the frame, whose world scale is 1, so the source's world
                // scale carries over, times a random 0.88 to 1.12.
                t.transform.localScale = kind.lossyScale * (0.88f + 0.24f * (float)rng.NextDouble());
                // Copies may come from palms whose renderers were off, so every renderer is
                // switched on.
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                t.SetActive(true);
                done++;
                // The shared rng makes the grove depend on this call order as well as the seed.
                HangCoconuts(t, parent, trunks, rng);
            }
            // Make is called once, after every palm has added its coconuts.
            trunks.Make(parent, "Sailwind Farming coconuts (Lion's Fang)", Mat(_farmSh, Mottled(16, new Color32(96, 70, 40, 255), 8f, 2, 311, 0.03f)));
            Logger.LogInfo("Sailwind Farming: Lion's Fang's coconut grove - " + done + " of the island's palms copied to Tam's dots (" + kinds.Count + " kinds), coconuts under their crowns" +
                (buried > 0 ? ", " + buried + " dot(s) on beach or sea left out" : "") + ".");
        }

        // Coconuts under a copied palm's crown, laid into trunks in the space of parent.
        private static void HangCoconuts(GameObject t, Transform parent, Mb trunks, System.Random rng)
        {
            // The root renderer is the trunk. The crown's centre is the mean of the other
            // renderers' bounds centres, and the crown height is the lower of that centre and the
            // trunk's top. Without a trunk renderer or any other renderer, no coconuts are hung.
            Renderer tr = t.GetComponent<Renderer>();
            Vector3 centre = Vector3.zero; int rn = 0;
            foreach (Renderer x in t.GetComponentsInChildren<Renderer>()) if (x != tr) { centre += x.bounds.center; rn++; }
            if (tr == null || rn == 0) return;
            centre /= rn;
            float crown = Mathf.Min(tr.bounds.max.y, centre.y);
            // Four to six coconuts.
            int nuts = 4 + rng.Next(3);
            for (int b = 0; b < nuts; b++)
            {
                // Spread evenly around the crown, plus up to 0.5 rad of jitter. With 5 nuts the
                // base angles are 0, 72, 144, 216 and 288 degrees.
                float ang = b * Mathf.PI * 2f / nuts + (float)rng.NextDouble() * 0.5f;
                float rad = 0.22f + 0.1f * (float)rng.NextDouble();
                // 0.22 to 0.32 m from the centre and 0.35 to 0.55 m below the crown, converted
                // into parent's space.
                Vector3 hp = parent.InverseTransformPoint(new Vector3(centre.x + Mathf.Cos(ang) * rad, crown - 0.35f - 0.2f * (float)rng.NextDouble(), centre.z + Mathf.Sin(ang) * rad));
                // Each coconut is passed to trunks.Log as points 0.13 above and below its centre.
                trunks.Log(hp + Vector3.up * 0.13f, hp - Vector3.up * 0.13f, 0.13f, 7);
            }
        }
    } // class CalvoTixPlugin
} // namespace CalvoTix
