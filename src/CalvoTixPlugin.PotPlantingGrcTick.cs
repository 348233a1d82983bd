/*
 * Runs the garden pots and the rebuilt Gold Rock City house. For the pots, the click and alt-use
 * prefixes take over from the game on any item with a GardenPot. A click routes a bottle to
 * watering or a seed crate to planting, and alt-use picks the harvest. The pot's water lives in
 * its ShipItem health, while the crop and its counters live on the GardenPot, which Refresh
 * redraws through PotPlant. GrcTick caches the house, watches the town's scenery load and unload,
 * and builds the merged house at most once per scenery load, with throttled retries.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using UnityEngine;
using UnityEngine.SceneManagement;
using SailwindProvisions;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>The seed line of a held seed crate, or -1.</summary>
        static int PotSeed(PickupableItem held)
        {
            // Anything that is not a ShipItem, null included, is not a seed crate.
            var item = held as ShipItem;
            if (item == null) return -1;
            var sp = item.GetComponent<SaveablePrefab>();
            if (sp == null || sp.prefabIndex != SeedCrate) return -1;
            int li = Mathf.RoundToInt(item.health) - SeedHealthMark;
            // A health outside the Lines table gives -1 rather than a bad index.
            return li >= 0 && li < Lines.Length ? li : -1;
        }

        /// <summary>A click on a garden pot with a seed crate or a bottle of water in hand.
        /// Prefix: the pot's own logic replaces the game's.</summary>
        static bool BeforePotClick(ShipItem __instance, PickupableItem heldItem, ref bool __result)
        {
            // Items with no GardenPot return true, so the game's own click runs as usual.
            var pot = __instance != null ? __instance.GetComponent<GardenPot>() : null;
            if (pot == null) return true;
            // For every pot the click reports false to the game, whatever PotClick does.
            __result = false;
            // Only a bought pot reacts; an unsold one still swallows the click. Errors become a
            // warning instead of escaping into the game's input code.
            try { if (Instance != null && __instance.sold) Instance.PotClick(pot, heldItem); }
            catch (Exception ex) { if (Instance != null) Instance.Logger.LogWarning("Sailwind Farming: a garden pot - " + ex.Message); }
            return false;
        }

        /// <summary>Alt-use on a bought pot: picks its harvest instead of picking the pot up.</summary>
        static bool BeforePotAlt(ShipItem __instance)
        {
            var pot = __instance != null ? __instance.GetComponent<GardenPot>() : null;
            // Unsold pots fall through to the game's alt-use, so they can still be handled like
            // any shop item.
            if (pot == null || !__instance.sold) return true;
            try { if (Instance != null) Instance.PotPick(pot); }
            catch (Exception ex) { if (Instance != null) Instance.Logger.LogWarning("Sailwind Farming: picking from a garden pot - " + ex.Message); }
            // Returning false keeps a bought pot where it stands instead of lifting it.
            return false;
        }

        void PotClick(GardenPot p, PickupableItem held)
        {
            // The pot's ShipItem health is its water level, from 0 to 15.
            var pot = p.Item;
            if (pot == null) return;
            if (held is ShipItemBottle bottle)
            {
                // A bottle must be bought and not empty, and its amount must round to 1, which
                // this check treats as fresh water.
                if (!bottle.sold || Mathf.RoundToInt(bottle.amount) != 1 || bottle.health <= 0f) { Note("Only fresh water for the pot."); return; }
                var g = bottle.GetComponent<Good>();
                // A bottle tied to a delivery mission is refused, so mission cargo is never poured
                // away.
                if (g != null && g.GetMissionIndex() > -1) { Note("That is cargo for a delivery."); return; }
                // Using 14.99 rather than 15 stops float leftovers from letting tiny pours
                // through.
                if (pot.health >= 14.99f) { Note("The pot is full of water."); return; }
                // The pour takes the lesser of what the bottle holds and the pot's room: with a
                // bottle at 10 and the pot at 9, 6 moves, leaving 4 and 15.
                float amt = Mathf.Min(bottle.health, 15f - pot.health);
                bottle.health -= amt;
                pot.health += amt;
                // A leftover of 0.001 or less counts as empty, so float dust does not leave a
                // near-empty bottle.
                if (bottle.health <= 0.001f) bottle.EmptyBottle(); else bottle.UpdateLookText();
                // Mass and sound are each wrapped on their own, so a failure there still lets the
                // pot refresh.
                try { bottle.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
                try { UISoundPlayer.instance.PlayLiquidPourSound(); } catch (Exception) { }
                p.Refresh();
                return;
            }
            int seedLine = PotSeed(held);
            if (seedLine >= 0)
            {
                if (!PotGrows(seedLine)) { Note("That does not grow in a pot. Pots take cucumbers, peas, green or blue tobacco, potatoes - or a lime, fig or banana tree."); return; }
                // Only one crop per pot; tree lines are never cleared, so their pot is taken for
                // good.
                if (p.crop >= 0) { Note(PotTree(p.crop) ? "A " + PotName(p.crop) + " tree grows there for good." : "Something grows there already. Pick it out first (use with an empty hand), or let it finish."); return; }
                var crate = held as ShipItem;
                // This comes after the crop checks, so an unbought crate still hears why it would
                // not fit.
                if (!crate.sold) { Note("Buy the seed first."); return; }
                // Planting restarts both counters and clears the pot item's amount.
                p.crop = seedLine;
                p.days = 0;
                p.since = 0;
                pot.amount = 0f;
                // The crate is dropped from the hand before it is destroyed, so the player is not
                // left holding a destroyed item.
                try { if (crate.held != null) crate.held.DropItem(); } catch (Exception) { }
                crate.DestroyItem();
                try { UISoundPlayer.instance.PlayUISound((UISounds)4, 0.7f, 0.9f); } catch (Exception) { }
                Note((PotTree(seedLine) ? "A " + PotName(seedLine) + " tree is planted." : PotName(seedLine) + " planted.") + " Keep the pot watered: one unit a day.");
                p.Refresh();
                return;
            }
            // A click with an empty hand does nothing and shows no note.
            if (held != null) Note("A pot takes a crate of seed or a bottle of fresh water.");
        }

        void PotPick(GardenPot p)
        {
            var pot = p.Item;
            if (pot == null) return;
            if (p.crop < 0) { Note("An empty pot of earth. Click a crate of seed on it to plant it, and water it from a bottle."); return; }
            // Until the crop is ready, picking only shows its status.
            if (!p.Ready) { Note(p.Status()); return; }
            int food = PotFood(p.crop);
            // A negative food index or a missing prototype leaves prefab null, which is reported
            // and logged below.
            var prefab = food >= 0 ? Provisions.FoodProto(food) : null;
            if (prefab == null) { Note("Nothing to pick (see the log)."); Logger.LogWarning("Sailwind Farming: a garden pot of " + Lines[p.crop].name + " - no food item to give (food " + food + ")."); return; }
            // The harvest appears 0.45 along the pot's up and 0.25 along its forward, following
            // the pot's tilt.
            var go = Instantiate(prefab, ((Component)pot).transform.position + ((Component)pot).transform.up * 0.45f + ((Component)pot).transform.forward * 0.25f, Quaternion.identity);
            var fi = go.GetComponent<ShipItem>();
            // A prototype without a ShipItem is thrown away, and the pot keeps its counters.
            if (fi == null) { Destroy(go); return; }
            // The piece is marked bought and registered to save, so it belongs to the player and
            // persists.
            fi.sold = true;
            go.SetActive(true);
            var gsp = go.GetComponent<SaveablePrefab>();
            if (gsp != null) gsp.RegisterToSave();
            // Only since goes back to 0; crop and days stay, so the plant itself remains in the
            // pot.
            p.since = 0;
            try { UISoundPlayer.instance.PlayUISound((UISounds)4, 0.8f, 1.1f); } catch (Exception) { }
            Note("You pick " + PotPiece(p.crop) + ".");
            p.Refresh();
        }

        /// <summary>The game prefab index for what a line's food comes from: for tobacco the
        /// seed crate's item, else the named food object in the directory.</summary>
        static int PotFood(int line)
        {
            if (line == 9 || line == 11)
            {
                var dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
                if (dir == null) return -1;
                try
                {
                    // First choice is the prefab that the line's seed crate contains, read through
                    // the crate component.
                    int ci = Lines[line].crate;
                    var cpre = (ci >= 0 && ci < dir.Length && dir[ci] != null) ? dir[ci].GetComponent<ShipItemCrate>() : null;
                    var content = cpre != null ? cpre.GetContainedPrefab() : null;
                    var csp = content != null ? content.GetComponent<SaveablePrefab>() : null;
                    // A negative index in the crate's content falls through to the name search.
                    if (csp != null && csp.prefabIndex >= 0) return csp.prefabIndex;
                }
                catch (Exception) { }
                string match = line == 9 ? "green tobacco" : "blue tobacco";
                // The scan keeps the first item whose name holds the match and is neither a Good
                // nor a crate; 32000 bounds the loop.
                for (int i = 0; i < dir.Length && i < 32000; i++)
                {
                    var q = dir[i];
                    if (q != null && q.GetComponent<Good>() == null && q.GetComponent<ShipItemCrate>() == null
                        && q.GetComponent<ShipItem>() != null && q.name.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0) return i;
                }
                return -1;
            }
            // Every other line takes its food from FoodOf.
            return FoodOf(line);
        }

        /// <summary>A seed line's crop, for the words around a pot.</summary>
        static string PotName(int line)
        {
            // The part from " (" on is cut off, so a name like "Cucumber (x)" becomes "cucumber";
            // a name that starts with " (" is left whole.
            string n = Lines[line].name.ToLower();
            int par = n.IndexOf(" (");
            if (par > 0) n = n.Substring(0, par);
            // The three tree lines use fixed names in place of the trimmed line name.
            if (line == 17) return "lime";
            if (line == 12) return "fig";
            if (line == 7) return "banana";
            return n;
        }

        /// <summary>What a picked harvest is, in the words the note uses.</summary>
        static string PotPiece(int line)
        {
            switch (line)
            {
                case PeaLine: return "a sack of peas";
                case 3: return "a potato";
                case 1: return "a cucumber";
                case 17: return "a lime";
                case 11: return "a box of blue tobacco";
                case 9: return "a box of green tobacco";
                case 12: return "dates";
                case 7: return "a banana";
                // Any line not listed here is reported as "the harvest".
                default: return "the harvest";
            }
        }

        /// <summary>The crop on the pot, built for its growth stage - small at first, full
        /// grown by the end; none on an empty pot.</summary>
        void PotPlant(GardenPot p, int stage)
        {
            // With no crop or a negative stage, SetPlant(null) is called and no holder is built.
            if (p.crop < 0 || stage < 0) { p.SetPlant(null); return; }
            // The shader is looked up once and kept, with Standard as the fallback when _farmSh is
            // null.
            if (_fieldShader == null) _fieldShader = _farmSh != null ? _farmSh : Shader.Find("Standard");
            var holder = new GameObject("plant");
            try { PotPlantParts(p, stage, holder); }
            catch (Exception) { Destroy(holder); throw; }
            // The holder is parented only after it is built, then sits 0.26 up in the pot's local
            // space.
            holder.transform.SetParent(p.transform, false);
            holder.transform.localPosition = new Vector3(0f, 0.26f, 0f);
            p.SetPlant(holder);
        }

        void PotPlantParts(GardenPot p, int stage, GameObject g)
        {
            float h;
            // Heights run 0.07, then 0.22, then 0.45 for full grown, or 0.75 for a tree; any stage
            // above 1 counts as full grown.
            switch (stage) { case 0: h = 0.07f; break; case 1: h = 0.22f; break; default: h = p.Tree ? 0.75f : 0.45f; break; }
            float disk;
            switch (stage) { case 0: disk = 0.07f; break; case 1: disk = 0.2f; break; default: disk = p.Tree ? 0.55f : 0.36f; break; }
            // Lines not listed here, the trees among them, take the "tea bushes" leaf material.
            string tagBase = p.crop == 1 ? "cucumber vines" : p.crop == PeaLine ? "pea vines" : p.crop == 9 ? "green tobacco leaves" : p.crop == 11 ? "blue tobacco leaves" : p.crop == 3 ? "potato plants" : "tea bushes";
            var vines = new Mb(1f, false);
            // The seed depends only on the crop, so a plant looks the same at each rebuild.
            var rnd = new System.Random(6600 + p.crop);
            // The cards fan across half a turn: with 3 they sit near 0, 60 and 120 degrees, plus
            // up to 20 degrees of jitter each.
            int soldiers = (stage == 0 ? 2 : 3);
            for (int i = 0; i < soldiers; i++)
            {
                var at = Quaternion.AngleAxis(i * 180f / soldiers + (float)rnd.NextDouble() * 20f, Vector3.up) * Vector3.right;
                vines.Card(new Vector3(0, h * 0.5f, 0), at, Vector3.up, disk, h);
            }
            // Only a full-grown tree gets a trunk, rising from just below the soil to 0.45 of the
            // height.
            if (p.Tree && stage == 2)
            {
                var trunk = new Mb(0.6f, false);
                trunk.Log(new Vector3(0f, -0.02f, 0f), new Vector3(0f, h * 0.45f, 0f), 0.018f, 6);
                trunk.Make(g.transform, "trunk", Mat(_fieldShader, Mottled(16, new Color32(92, 70, 50, 255), 8f, 2, 6607, 0.02f)));
            }
            vines.Make(g.transform, "leaves", CropMat(tagBase));
            // Fruit is only drawn once the crop is ready to pick.
            if (p.Ready)
            {
                var m = new Mb(0.5f, false);
                // Crops not named here, the tobacco lines among them, share the last green.
                Color32 fc = p.crop == 1 ? new Color32(58, 112, 40, 255) : p.crop == 17 ? new Color32(110, 170, 60, 255) : p.crop == 12 ? new Color32(110, 64, 40, 255) : p.crop == 7 ? new Color32(220, 196, 80, 255) : p.crop == PeaLine ? new Color32(120, 170, 80, 255) : p.crop == 3 ? new Color32(150, 120, 80, 255) : new Color32(90, 130, 70, 255);
                for (int i = 0; i < 3; i++)
                {
                    // The three fruit sit 2.1 radians apart, a quarter of the leaf width out, and
                    // climb by 0.15 of the height each.
                    float a = i * 2.1f;
                    var at = new Vector3(Mathf.Cos(a) * disk * 0.25f, h * (0.35f + 0.15f * i), Mathf.Sin(a) * disk * 0.25f);
                    // Each fruit is a short log 0.05 tall with radius 0.022, centred on its point.
                    m.Log(at + Vector3.up * 0.025f, at - Vector3.up * 0.025f, 0.022f, 6);
                }
                m.Make(g.transform, "ready", Mat(_fieldShader, Mottled(16, fc, 6f, 2, 6609 + p.crop, 0.02f)));
            }
            // Every collider under the plant is removed, so no part of the drawn crop collides.
            foreach (var c in g.GetComponentsInChildren<Collider>(true)) Destroy(c);
        }

        void PotSpawners(Transform f)
        {
            // Once _potFailed is set, no pot places are added.
            if (_potFailed) return;
            var dir = PrefabsDirectory.instance;
            var tpl = dir != null ? PotTemplate(dir) : null;
            // Without a pot template there is nothing to sell, so no places are made.
            if (tpl == null) return;
            KeepPot(true);
            int n = 0;
            // The two places mirror each other across f's x axis, both set back 0.68 along z.
            var spots = new[] { V(-0.8f, 0.05f, -0.68f), V(0.8f, 0.05f, -0.68f) };
            foreach (var at in spots)
            {
                var go = new GameObject("garden pot place");
                go.transform.SetParent(f, false);
                go.transform.localPosition = at;
                go.AddComponent<MeshFilter>();
                // The renderer is off, so each place is an invisible marker for the shop spawner.
                go.AddComponent<MeshRenderer>().enabled = false;
                var spawner = go.AddComponent<ShopItemSpawner>();
                spawner.itemPrefab = tpl;
                spawner.priceMult = 1f;
                spawner.availableAtNight = false;
                n++;
            }
            // The 3000 fallback only affects this log line, when the price setting is not bound.
            var potCost = _potPrice != null ? _potPrice.Value : 3000;
            Logger.LogInfo("Sailwind Farming: Sen'na's gardener sells clay pots of earth (" + n + " place(s), " + potCost + " each, save number " + PotNumber + ").");
        }
        bool GrcOwned
        {
            // The house counts as owned only once it is found and its extraSetting is true.
            get { var h = GrcHouse(); return h != null && h.extraSetting; }
        }

        void BindGrc()
        {
            _grcOn = Config.Bind("Gold Rock City house", "Rebuilt as one house", true,
                "The game's player house in Gold Rock City (house 201) with the two buildings beside "
                + "it made one house: an open ground floor, one stair, two upper rooms with working "
                + "windows, a roof patio with garden boxes and a shade cloth. Off: the game's own "
                + "house the next time the town's scenery loads.");
            // Moving the checkbox clears the retry timer, so the next tick may try again without
            // waiting.
            _grcOn.SettingChanged += (s, e) => _grcTry = 0f;
            BindGrcTop();
        }

        /// <summary>The player's own house in Gold Rock City (scene index 201), looked up
        /// at most every five seconds until found.</summary>
        SaveableObject GrcHouse()
        {
            // Once found, the house is cached; until then, a search runs at most every five
            // seconds.
            if (_grcHouse != null) return _grcHouse;
            if (Time.time < _grcHouseLook) return null;
            _grcHouseLook = Time.time + 5f;
            try
            {
                foreach (var b in Resources.FindObjectsOfTypeAll<PurchasableBoat>())
                {
                    if (b == null || !b.isHouse) continue;
                    // FindObjectsOfTypeAll also returns objects that belong to no valid scene;
                    // those are skipped.
                    if (!b.gameObject.scene.IsValid()) continue;
                    var so = b.GetComponent<SaveableObject>();
                    if (so != null && so.sceneIndex == GrcHouseIndex) { _grcHouse = so; break; }
                }
            }
            catch (Exception) { }
            return _grcHouse;
        }

        /// <summary>The town's loaded scenery root near the house, or null.</summary>
        GameObject GrcScenery(SaveableObject house)
        {
            // The first active root with the scenery name wins; with a house given, it must lie
            // within 3000 units of it.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var sc = SceneManager.GetSceneAt(i);
                if (!sc.isLoaded) continue;
                foreach (var obj in sc.GetRootGameObjects())
                    if (obj != null && obj.name == GrcSceneryName && obj.activeInHierarchy
                        && (house == null || Vector3.Distance(obj.transform.position, house.transform.position) <= 3000f))
                        return obj;
            }
            return null;
        }

        /// <summary>Builds the merged house once per load of the town's scenery, rebuilds when
        /// the checkbox moves, and drops what went with the scenery when it unloads.</summary>
        void GrcTick()
        {
            if (_grcOn == null || _farm == null) return;
            var house = GrcHouse();
            if (house == null) return;
            var scen = GrcScenery(house);
            // When the scenery unloads, the built state is forgotten, so the next load builds
            // afresh.
            if (scen == null && _grcScen != null)
            {
                _grcScen = null;
                _grcRoot = null;
                _grcF = null;
                GrcGardenGone();
            }
            if (!_grcOn.Value || !_farm.Value)
            {
                // With the feature off, the world changes are undone only while they are on and no
                // house root is built.
                if (_grcWorldOn && _grcRoot == null)
                    try { GrcWorld(false, house); } catch (Exception) { }
                return;
            }
            if (scen == null) return;
            try { EnsureGrcFarm(scen.transform); }
            catch (Exception e) { if (_grcNotes++ < 4) Logger.LogWarning("Sailwind Farming: the Gold Rock City garden's farm - " + e.Message); }
            // Once this scenery is handled, each tick just keeps the world changes on and runs
            // OnSite, and only while a root exists.
            if (scen == _grcScen)
            {
                if (_grcRoot != null)
                {
                    try { GrcWorld(true, house); } catch (Exception) { }
                    OnSite(_grcFarm, GrcFields);
                }
                return;
            }
            // Attempts are paced through IslandLoad, using the farm's island or island 1 when
            // there is no farm yet.
            if (!IslandLoad.Due(ref _grcTry, ref _grcIlSeen, _grcFarm != null ? _grcFarm.island : 1, 5f)) return;
            // When IslandLoad.BuildTurn returns false, the timer is cleared so this scenery gets
            // another try soon.
            if (!IslandLoad.BuildTurn()) { _grcTry = 0f; return; }

            /* One attempt per load of the scenery; after 30 looks that came back empty the
             * game's own house stays for this load. */
            string done = null;
            try { done = BuildGrc(scen.transform, house); }
            catch (Exception e)
            {
                // A throwing build removes any partial root and marks this scenery as handled, so
                // no retry follows until the next load.
                if (_grcRoot != null) { _grcRoot.transform.SetParent(null, false); Destroy(_grcRoot); }
                _grcRoot = null;
                _grcF = null;
                _grcScen = scen;
                GrcGardenGone();
                try { GrcWorld(false, house); } catch (Exception) { }
                Logger.LogWarning("Sailwind Farming: building the Gold Rock City house - " + e.Message + " - the game's own house stays as it is.\n" + e.StackTrace);
                return;
            }
            // A null result means nothing was built on this look, and the attempt counts toward
            // the limit.
            if (done == null)
            {
                // The 31st null result gives up for this load and resets the count for the next
                // one.
                if (++_grcTries > 30)
                {
                    _grcScen = scen;
                    _grcTries = 0;
                    Logger.LogWarning("Sailwind Farming: the Gold Rock City house's triangles never came readable from the town's merged meshes (30 looks) - the game's own house stays this time.");
                }
                return;
            }
            _grcScen = scen;
            _grcTries = 0;
            Logger.LogInfo("Sailwind Farming: the Gold Rock City house built - " + done);
        }

        /// <summary>A point in the game's model space (z negated).</summary>
        static Vector3 GP(float u, float y, float n) { return new Vector3(u, y, -n); }

        /// <summary>The transform of that name nearest a point in f's plane (x, -z), within a
        /// radius, optionally under a parent of the given name.</summary>
        static Transform GrcFind(Transform scen, string name, string parentName, Transform f, Vector3 at, float within)
        {
            Transform best = null;
            float bd = within;
            foreach (var t in scen.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.name != name) continue;
                if (parentName != null && (t.parent == null || t.parent.name != parentName)) continue;
                // Distance is measured in f's local plane, with at.x against x and at.y against
                // negated z; without f every candidate scores 0, so the first name match wins when
                // within is above 0.
                float d = f != null
                    ? new Vector2((f.InverseTransformPoint(t.position)).x - at.x, -(f.InverseTransformPoint(t.position)).z - at.y).magnitude
                    : 0f;
                // Only a distance strictly below within is accepted, so a match exactly at the
                // radius is not returned.
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }
    }
}
