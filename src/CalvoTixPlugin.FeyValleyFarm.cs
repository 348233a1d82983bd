/*
 * Sets up and keeps up the Fey Valley farm. That covers save entries for its house and barn, the
 * farm's own frame under the island, cuts to the town scenery, the garden fields, the orchard and
 * the wild flowers. FeyFarmTick drives it all: it keeps trying to build the farm until it has been
 * built, then on later calls reapplies the scenery cuts, paint and garden, ticks the estates and
 * builds barn, trees and flowers one step per call. BuildFeyFarm clears the shared _fey fields so
 * those later steps are redone on a new frame. EnsureFeyEstates places hidden save entries for the
 * two estates, using save numbers it has checked.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The two houses for sale at Fey Valley: their save entries, prices
        // and volumes, each under its own save number.
        internal void EnsureFeyEstates()
        {
            // Without the house estate or the save manager nothing is done, and neither estate is
            // marked dead, so nothing is given up for good.
            if (_fHouse == null || SaveLoadManager.instance == null)
            {
                return;
            }

            // Both estates go through the same checks; a failing one is marked dead and skipped
            // while the other still gets its turn.
            foreach (MaleficEstate estate in new MaleficEstate[] { _fHouse, _fBarn })
            {
                // An estate already placed, or already given up, is passed over, so only the ones
                // still pending do any work.
                if (estate.go != null || estate.dead)
                {
                    continue;
                }
                Transform isle = FeyIslandObject();
                // With no island there is nothing to parent to, so the whole pass stops here for
                // both estates without marking either dead.
                if (!isle)
                {
                    return;
                }

                SaveableObject[] table = SaveLoadManager.instance.GetCurrentObjects();
                int n = estate.number.Value;
                // The number indexes the save table directly, so slot 0 and anything past its end
                // are refused; with a table of 250 places only 1 to 249 can pass.
                if (table == null || n <= 0 || n >= table.Length)
                {
                    Logger.LogWarning("CalvoTix: the save table has " + (table == null ? 0 : table.Length) + " places; number " + n + " is outside it - " + estate.what + " at Fey Valley cannot be saved.");
                    estate.dead = true;
                    continue;
                }
                if (n >= 241 && n <= 246)
                {
                    Logger.LogWarning("CalvoTix: save number " + n + " is one of 241 to 246, kept for ships' parts moved off the game's houses' numbers - " + estate.what + " at Fey Valley is NOT for sale. Choose a number outside them in F1 > Fey Valley farm (247 and 248 are its own) and restart.");
                    estate.dead = true;
                    continue;
                }
                MaleficEstate other = (estate == _fHouse) ? _fBarn : _fHouse;
                // The number may not match any other save number this mod sets: the other Fey
                // estate, _saveNumber, _barnNumber, or the two estates checked just below. If
                // house and barn share one number, each sees the other and both are marked dead.
                bool collide = (_saveNumber != null && n == _saveNumber.Value) || (_barnNumber != null && n == _barnNumber.Value) || (other.number != null && n == other.number.Value);
                foreach (MaleficEstate q in new[] { _mHouse, _mBarn })
                {
                    if (q != null && q.number != null && n == q.number.Value) collide = true;
                }
                if (collide)
                {
                    Logger.LogWarning("CalvoTix: save number " + n + " is set for another of this mod's buildings too - " + estate.what + " at Fey Valley is NOT for sale. Give it its own number in F1 > Fey Valley farm and restart.");
                    estate.dead = true;
                    continue;
                }
                // A slot the game has already filled is never taken over; the warning names the
                // object holding it.
                if (table[n] != null)
                {
                    Logger.LogWarning("CalvoTix: save number " + n + " is already held by '" + table[n].name + "' - " + estate.what + " at Fey Valley is NOT for sale. Choose another number in F1 > Fey Valley farm and restart.");
                    estate.dead = true;
                    continue;
                }

                GameObject placed = null;
                try
                {
                    // The object is made inactive and only switched on once every component is set
                    // up, so Unity does not run the added components' Awake or OnEnable while
                    // sceneIndex and price are still unset.
                    placed = new GameObject(estate.name);
                    placed.SetActive(false);
                    placed.transform.SetParent(isle, false);
                    Vector3 q = isle.lossyScale;
                    // This is the inverse of the island's world scale, so the object's world scale
                    // stays 1. An island scaled 2 gives a local 0.5; the 0.001 floor avoids
                    // dividing by zero.
                    placed.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, q.x), 1f / Mathf.Max(0.001f, q.y), 1f / Mathf.Max(0.001f, q.z));
                    placed.transform.rotation = Quaternion.identity;
                    placed.transform.position = isle.position;
                    try
                    {
                        // Unity throws when a tag is not defined; the exception is caught so the
                        // estate is still made, only without this tag.
                        placed.tag = "House";
                    }
                    catch (Exception et)
                    {
                        Logger.LogWarning("CalvoTix: the 'House' tag - " + et.Message + " (things left in " + estate.what + " will not be kept).");
                    }
                    SaveableObject so = placed.AddComponent<SaveableObject>();
                    // The save entry sits at slot n of the table checked above, and its position
                    // is not restored on load because it is set here from the island.
                    so.sceneIndex = n;
                    so.dontLoadPosition = true;
                    PurchasableBoat pb = placed.AddComponent<PurchasableBoat>();
                    pb.price = estate.price.Value;
                    pb.isHouse = true;
                    // The sale panel is an empty, inactive child, registered with the purchasable
                    // so the component has a UI object of its own.
                    GameObject panel = new GameObject(estate.what + " sale");
                    panel.transform.SetParent(placed.transform, false);
                    panel.SetActive(false);
                    pb.RegisterUI(panel);
                    BoatLocalItems li = placed.AddComponent<BoatLocalItems>();
                    li.debugDisableAutoCache = true;
                    li.houseParentIsland = -1;
                    // The volume spans the estate's y0 to y1 heights; FeyBarnItemsFollow uses the
                    // same heights to choose which items belong to the barn.
                    HouseVolume(placed, estate.what + " volume", estate.volume, estate.y0, estate.y1);

                    placed.SetActive(true);
                    estate.go = placed;
                    estate.so = so;
                    estate.pb = pb;
                    estate.li = li;
                    // The log also checks whether slot n now refers to the new entry, and names
                    // whatever holds it otherwise.
                    Logger.LogInfo("CalvoTix: " + estate.what + " at Fey Valley holds save number " + n + " (price " + pb.price + " gold)" + (table[n] == so ? "." : " - but the table shows '" + (table[n] == null ? "nothing" : table[n].name) + "' there."));
                }
                catch (Exception e)
                {
                    // On any failure the estate is marked dead so it is not tried again. The
                    // half-built object is detached before Destroy, because Destroy only takes
                    // effect at the end of the frame.
                    estate.dead = true;
                    if (placed != null)
                    {
                        placed.transform.SetParent(null, false);
                        UnityEngine.Object.Destroy(placed);
                    }
                    Logger.LogWarning("CalvoTix: making " + estate.what + "'s save entry at Fey Valley - " + e.Message + " - it is not for sale this game.\n" + e.StackTrace);
                }
            }
        }


        // Fey Valley's farm tick.
        private void FeyFarmTick()
        {
            // With the farm option off, or no Fey farm data, the tick does nothing.
            if (!_farm.Value || _feyFarm == null)
            {
                return;
            }
            // Until the farm object exists, each call is only a build attempt and returns
            // afterwards.
            if (_feyFarm.farmGo == null)
            {
                // The island-loading helper is passed _feyBuildTry and _feyBuildSeen by reference,
                // with 10f; when it says no, nothing is tried this call.
                if (!AlveLia.IslandLoad.Due(ref _feyBuildTry, ref _feyBuildSeen, FeyIsland, 10f))
                {
                    return;
                }
                Transform isle = FeyIslandObject();
                if (isle == null)
                {
                    return;
                }
                if (!AlveLia.IslandLoad.Near(isle))
                {
                    return;
                }
                Terrain terr = isle.GetComponentInChildren<Terrain>();
                // The island can be present before its terrain; _feyBuildTry is put back to 0 and
                // the build waits.
                if (terr == null)
                {
                    _feyBuildTry = 0f;
                    return;
                }
                // Each build step needs a build turn from the island loader; without one,
                // _feyBuildTry is reset again and the build waits.
                if (!AlveLia.IslandLoad.BuildTurn())
                {
                    _feyBuildTry = 0f;
                    return;
                }
                // Materials are prepared before the farm is built on the island; the new frame is
                // then joined to the island loader.
                FortMaterials(isle);
                BuildFeyFarm(isle, terr);
                if (_feyFrame != null)
                {
                    AlveLia.IslandLoad.Join(_feyFrame.gameObject, false);
                }
                return;
            }
            // Everything after the build needs both the frame and the farm's terrain.
            if (_feyFrame == null || _feyFarm.terr == null)
            {
                return;
            }
            // Fey Valley's scenery: the one already found while it stays
            // active, otherwise looked up again under the island.
            UnityEngine.GameObject scen = (_feyScenery != null && _feyScenery.activeInHierarchy)
                ? _feyScenery : FeySceneryObject(_feyFrame.parent);
            // The scenery was known but has gone, as when it unloads; nothing else runs until it
            // is back.
            if (scen == null && _feyScenery != null)
            {
                // Wait for the scenery to load again.
                return;
            }
            // A new scenery, or the first one, needs a build turn before it is cut. Losing the
            // scenery needs none. managerDone is cleared so FarmManager sets up again for the new
            // scenery.
            if (scen != _feyScenery)
            {
                if (scen != null && !AlveLia.IslandLoad.BuildTurn())
                {
                    return;
                }
                _feyScenery = scen;
                _feyFarm.managerDone = false;
                if (scen != null)
                {
                    try
                    {
                        FeyScenery(scen.transform);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("CalvoTix: Fey Valley's town - " + e.Message + "\n" + e.StackTrace);
                    }
                }
            }
            if (scen != null)
            {
                FarmManager(_feyFarm, scen);
            }
            // Field paint is only applied near the island. On failure the current terrain data is
            // stored in _feyPaintDone, the field BuildFeyFarm clears, so the failure is remembered
            // for this terrain.
            bool near = AlveLia.IslandLoad.Near(FeyIsland);
            if (near)
            {
                try
                {
                    FeyPaint();
                }
                catch (Exception e)
                {
                    _feyPaintDone = _feyFarm.terr.terrainData;
                    Logger.LogWarning("CalvoTix: Fey Valley's field paint - " + e.Message);
                }
            }
            // The garden's rows with the valley's own levelled ground under them.
            if (_feyGardenStale && _feyShownCrop != null && _feyShownCrop.Length > 0)
            {
                // The flag is cleared first and plot 0's shown crop is set to -1, the value
                // meaning nothing shown. Plot 0's crop then never matches, so FeyFields redraws
                // it.
                _feyGardenStale = false;
                _feyShownCrop[0] = -1;
                try
                {
                    OnSite(_feyFarm, delegate { FeyFields(); });
                }
                catch (Exception e)
                {
                    Logger.LogWarning("CalvoTix: Fey Valley's garden on its levelled ground - " + e.Message);
                }
            }
            try
            {
                FeyEstateTick();
                RainBoxesTick();
            }
            catch (Exception e)
            {
                // _feyNotes is shared with FeyAppleTrees, so only the first few failures across
                // both get logged rather than one warning every call.
                if (_feyNotes++ < 4)
                {
                    Logger.LogWarning("CalvoTix: Fey Valley's houses - " + e.Message);
                }
            }
            // The garden is shown again whenever the house changes hands.
            if (FeyHouseOwned != _feyGardenWithHouse)
            {
                _feyGardenWithHouse = FeyHouseOwned;
                try
                {
                    OnSite(_feyFarm, delegate { FeyFields(); });
                }
                catch (Exception e)
                {
                    Logger.LogWarning("CalvoTix: Fey Valley's garden - " + e.Message);
                }
            }
            // _feyPlaySince holds the time play last started and is -1 while not playing. Each
            // pause restarts the ten-second wait below.
            if (!GameState.playing)
            {
                _feyPlaySince = -1f;
            }
            else if (_feyPlaySince < 0f)
            {
                _feyPlaySince = Time.time;
            }
            // The house's garden's first crop: once the house is owned and
            // play has run a while, an empty garden gets its first crop.
            if (FeyHouseOwned && _feyPlaySince >= 0f && Time.time - _feyPlaySince > 10f && _feyFarm.state != null && _feyFarm.state.Length > 0 && !_feyFarm.state[0].owned)
            {
                try
                {
                    OnSite(_feyFarm, delegate
                    {
                        // The plot is marked owned in any case, but it is only sown if it has no
                        // planting and no day entries. It then gets crop 1, the cucumbers the log
                        // names, planted today with no fertiliser and its season mark.
                        PlotState p = _plots[0];
                        p.owned = true;
                        bool sown = false;
                        if (p.planted < 0 && p.day.Count == 0)
                        {
                            p.crop = 1;
                            p.pick = -1;
                            p.planted = Day;
                            p.fert = 0;
                            p.season = SeasonMark(InSeason(p.crop, Day));
                            sown = true;
                        }
                        FarmPack();
                        FeyFields();
                        Logger.LogInfo("CalvoTix: Fey Valley's house garden - " + (sown ? "its first crop of cucumbers planted with the house, free." : "it was planted already: left as it is."));
                    });
                }
                catch (Exception e)
                {
                    Logger.LogWarning("CalvoTix: Fey Valley's garden's first crop - " + e.Message);
                }
            }
            // The barn, the house, the trees and the flowers are only worked on near the island.
            if (!near)
            {
                return;
            }
            // While FeyHouseTick reports true, it has used this call, and the barn, trees and
            // flowers wait.
            if (scen != null && FeyHouseTick(scen.transform))
            {
                return;
            }
            if (!_feyBarnTried)
            {
                if (!AlveLia.IslandLoad.BuildTurn())
                {
                    return;
                }
                // The flag is set before the attempt, so a build that throws is not retried every
                // call. BuildFeyFarm clears it so a new frame gets a barn again.
                _feyBarnTried = true;
                try
                {
                    FeyBarnWasFloor();
                    // The old barn's floor is read before the new barn goes up, for moving the
                    // items kept in it.
                    BuildFarmBarn(_feyFrame, _feyFarm.terr, FeyBarnAt, _fBarn, "Fey Valley");
                }
                catch (Exception e)
                {
                    Logger.LogWarning("CalvoTix: building Fey Valley's barn - " + e.Message + "\n" + e.StackTrace);
                }
                return;
            }
            // Fey's own apple trees: copies of the game's own 'tree_east_orange'.
            if (scen != null && _feyTreesGo == null)
            {
                if (!AlveLia.IslandLoad.BuildTurn())
                {
                    return;
                }
                try
                {
                    FeyAppleTrees(scen.transform);
                }
                catch (Exception e)
                {
                    // Once, and say so - a failure planting apple trees must
                    // not be retried every frame.
                    _feyTreesGo = new GameObject("Fey Valley apple trees (not made)");
                    _feyTreesGo.transform.SetParent(_feyFrame, false);
                    Logger.LogWarning("CalvoTix: Fey Valley's apple trees - " + e.Message + "\n" + e.StackTrace);
                }
                return;
            }
            // Fey's own wild flowers, once the trees are in.
            if (scen != null && _feyTreesGo != null && _feyMeadowFor != _feyFarm.terr.terrainData)
            {
                if (!AlveLia.IslandLoad.BuildTurn())
                {
                    return;
                }
                try
                {
                    string fl = FeyMeadow(_feyFarm.terr);
                    if (fl != null)
                    {
                        Logger.LogInfo("CalvoTix: Fey Valley's wild flowers - " + fl);
                    }
                }
                catch (Exception e)
                {
                    _feyMeadowFor = _feyFarm.terr.terrainData;
                    Logger.LogWarning("CalvoTix: Fey Valley's wild flowers - " + e.Message + "\n" + e.StackTrace);
                }
                return;
            }
        }

        // Fey Valley's two houses: the barn's things follow its move, then
        // each estate gets its own tick.
        private void FeyEstateTick()
        {
            // Items are moved to the barn's new place before the estates tick.
            FeyBarnItemsFollow();
            foreach (MaleficEstate e in new[] { _fHouse, _fBarn })
            {
                EstateTickOne(e);
            }
        }

        // The floor the old barn stood on, taken once per terrain.
        private void FeyBarnWasFloor()
        {
            // The old floor is measured once per terrain data. A NaN result is treated by
            // FeyBarnItemsFollow as not known.
            if (_feyFrame == null || _feyFarm == null || _feyFarm.terr == null || _feyFarm.terr.terrainData == _feyBarnWasTd)
            {
                return;
            }
            _feyBarnWasTd = _feyFarm.terr.terrainData;
            _feyBarnWasFloor = BarnFloor(_feyFrame, _feyFarm.terr, FeyBarnWas);
        }


        // Fey Valley's barn was moved, so the things kept in it move with it:
        // every cached item inside the old barn's box moves by the barn's own
        // move (y by the change in floor level where the old floor was known),
        // once per save.
        private void FeyBarnItemsFollow()
        {
            MaleficEstate barn = _fBarn;
            // The barn building must exist, because its height sets the vertical move.
            if (barn == null || barn.li == null || !barn.building || GameState.modData == null)
            {
                return;
            }
            List<SavePrefabData> items = barn.li.GetCachedItems();
            // With no cached item list yet, the save key stays unset and the move is tried on a
            // later call.
            if (items == null)
            {
                return;
            }
            // The key is stored in the save's mod data, so the move happens at most once per save.
            if (GameState.modData.ContainsKey(FeyBarnMovedKey))
            {
                return;
            }
            // The old footprint is built from half of FeyBarnWas[3] and [4], with 0.5 margins
            // except 1.2 on the positive side of the first axis; if [3] is 8, that runs from -4.5
            // to 5.2.
            Vector2[] oldShape = TurnedRect(FeyBarnWas[0], FeyBarnWas[1], FeyBarnWas[2], -FeyBarnWas[3] * 0.5f - 0.5f, FeyBarnWas[3] * 0.5f + 1.2f, -FeyBarnWas[4] * 0.5f - 0.5f, FeyBarnWas[4] * 0.5f + 0.5f);
            bool known = !Single.IsNaN(_feyBarnWasFloor);
            // The new building's height minus the old floor's height; if the old floor is NaN (not
            // known), 0.15 is used instead.
            float liftY = known ? (barn.building.transform.localPosition.y - _feyBarnWasFloor) : 0.15f;
            // The horizontal move is new place minus old. FeyBarnAt[0] of 10 and FeyBarnWas[0] of
            // 13 give x = -3, logged as 3.0 m west.
            Vector3 move = new Vector3(FeyBarnAt[0] - FeyBarnWas[0], liftY, FeyBarnAt[1] - FeyBarnWas[1]);
            int moved = 0;
            int left = 0;
            foreach (SavePrefabData m in items)
            {
                if (m == null)
                {
                    continue;
                }
                Vector3 q = (Vector3)m.position;
                // Only items saved to the barn's number, between its y0 and y1 heights and inside
                // the old footprint are moved; the rest are counted as left.
                if (m.itemParentObject != barn.number.Value || q.y < barn.y0 || q.y > barn.y1
                    || !Inside(oldShape, new Vector2(q.x, q.z)))
                {
                    left++;
                    continue;
                }
                m.position = (SerializableVector3)(q + move);
                moved++;
            }
            // The key is written even when nothing moved, so an empty barn is not checked again.
            GameState.modData[FeyBarnMovedKey] = "1";
            Logger.LogInfo("CalvoTix: Fey Valley's barn moved in 0.33.2 - " + moved + " thing(s) kept in it moved with it (" + Mathf.Abs(move.x).ToString("F1") + " m " + (move.x < 0f ? "west" : "east") + ", " + move.y.ToString("+0.00;-0.00") + " m in height)" + (known ? "" : " (the old floor not known)") + (left > 0 ? "; " + left + " outside the old barn left as they were" : "") + ". Once for this save.");
        }

        // Builds Fey Valley's own frame under its island, resets what was
        // built on the old one, lays out the farm and clears the yard.
        private void BuildFeyFarm(Transform island, Terrain terr)
        {
            // Any earlier frame is detached before it is destroyed, so a later Find under the
            // island cannot return it before Destroy takes effect.
            Transform old = island.Find(FeyFrameName);
            if (old != null)
            {
                old.SetParent(null, false);
                UnityEngine.Object.Destroy(old.gameObject);
            }

            Transform fr = new GameObject(FeyFrameName).transform;
            fr.SetParent(island, false);
            Vector3 s = island.lossyScale;
            // Cancels the island's scale as EnsureFeyEstates does, so farm positions are in
            // world-sized units relative to the island.
            fr.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
            fr.rotation = Quaternion.identity;
            fr.position = island.position; // local = the measured one
            _feyFrame = fr;
            // Cached fields and built parts are cleared, so the tick redoes the scenery cuts,
            // fields, paint, barn, house and trees on the new frame; the estates lose their
            // building references.
            _feyShownCrop = null;
            _feyFieldGo = null;
            _feyPaintDone = null;
            _feyScenery = null;
            _feyTreesGo = null;
            _feyBarnTried = false;
            _feyHouseTried = false;
            _feyHouseTry = 0f;
            _feyHouseGo = null;
            _feyHouseTries = 0;
            if (_fBarn != null)
            {
                _fBarn.building = null;
            }
            if (_fHouse != null)
            {
                _fHouse.building = null;
            }
            // The field shader falls back to the farm shader when none is set.
            if (_fieldShader == null)
            {
                _fieldShader = _farmSh;
            }
            Farm(_feyFarm, fr, terr, _farmSh, _farmTimber, _farmBoards);
            OnSite(_feyFarm, delegate
            {
                // Grass is cleared within 6 of a point 2.2 short of FeyYard on the frame's z axis,
                // converted to world space.
                int weeds = ClearGrassAround(terr, fr.TransformPoint(
                    new Vector3(FeyYard[0], 0f, FeyYard[1] - 2.2f)), 6f);
                FeyFields();
                base.Logger.LogInfo("CalvoTix: the Fey Valley farm built - " + FeyPlots.Length + " plots, the yard cleared of " + weeds + " tuft(s) of grass, the frame at " + fr.position + " (island scale " + s.x + ", turned " + island.eulerAngles.y.ToString("F0") + " degrees; the ground's corner at " + fr.InverseTransformPoint(terr.transform.position).ToString("F1") + " in it - the survey has (-279.0, -20.0, -75.0)).");
            });
        }

        // Fey Valley's town scenery: the plain orchard trees, the big tree
        // behind the house and the laundry line are taken out, and the big
        // house's own pieces with them.
        private void FeyScenery(Transform scen)
        {
            if (_feyFrame == null)
            {
                return;
            }
            Vector3 l = _feyFrame.InverseTransformPoint(scen.position);

            // The same scenery is skipped only if something was cut from it, so a scenery that
            // yielded no cuts is looked at again.
            if (_feyCutFor == scen.gameObject && _feyCut.Count > 0)
            {
                Logger.LogInfo("CalvoTix: Fey Valley's town scenery is the one already cut - left as it is.");
                return;
            }
            // A new scenery: the old cut meshes belong to the one they were cut from.
            foreach (Mesh old in _feyCut)
            {
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old);
                }
            }
            _feyCut.Clear();
            _feyCutFor = scen.gameObject;
            List<Transform> removed = new List<Transform>();
            int mid = 0;
            int lau = 0;
            int newT = 0;
            foreach (Transform child in scen)
            {
                if (child == null)
                {
                    continue;
                }
                Vector3 c = _feyFrame.InverseTransformPoint(child.position);
                Vector2 x = new Vector2(c.x, c.z);
                // Trees named tree_fat_002 within 1.6 of any orchard grid point are orchard trees.
                // Failing that, the one within 1.6 of FeyGardenTreeAt is the big tree.
                if (child.name.StartsWith("tree_fat_002"))
                {
                    bool orch = false;
                    foreach (float e in FeyMidEast)
                    {
                        foreach (float n in FeyMidNorth)
                        {
                            if (Vector2.Distance(x, new Vector2(e, n)) < 1.6f)
                            {
                                orch = true;
                            }
                        }
                    }
                    if (orch)
                    {
                        removed.Add(child);
                        mid++;
                    }
                    else if (Vector2.Distance(x, FeyGardenTreeAt) < 1.6f)
                    {
                        removed.Add(child); // the big tree behind the house
                        newT++;
                    }
                }
                else if (child.name.StartsWith("clothesline") && Vector2.Distance(x, FeyLaundryAt) < 4.5f)
                {
                    removed.Add(child);
                    lau++;
                }
            }
            int cut = 0;
            if (removed.Count > 0)
            {
                // The material names of all removed parts are collected without duplicates and
                // handed to HideScenery with the removed list.
                List<string> mats = new List<string>();
                foreach (Transform r in removed)
                {
                    foreach (Renderer sr in r.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material m in sr.sharedMaterials)
                        {
                            if (m != null && !mats.Contains(m.name))
                            {
                                mats.Add(m.name);
                            }
                        }
                    }
                }
                cut = HideScenery(scen, removed, _feyCut, mats.ToArray());
            }
            string fh;
            try
            {
                // A failure taking out the big house's pieces becomes part of the log line rather
                // than stopping the rest.
                fh = FeyHouseHide(scen);
            }
            catch (Exception e2)
            {
                fh = " The big house's own pieces could not be taken out again - " + e2.Message + ".";
            }
            Logger.LogInfo("CalvoTix: Fey Valley's town scenery came - it stands " + l.ToString("F2") + " from the farm's frame, turned " + scen.eulerAngles.y.ToString("F0") + " degrees; " + mid + " plain orchard tree(s), " + newT + " big tree behind the house (measured 1) and " + lau + " laundry line(s) taken out (" + cut + " merged triangle(s) cut)." + fh);
        }


        // Fey Valley's own orchard: copies of the game's own
        // 'tree_east_orange' set out on the orchard's two blocks, each on
        // its own ground with a random turn and a slight random scale.
        private bool FeyAppleTrees(Transform scen)
        {
            Transform src = null;
            // The first child named tree_east_orange is the template for every copy.
            foreach (Transform child in scen)
            {
                if (child != null && child.name.StartsWith("tree_east_orange"))
                {
                    src = child;
                    break;
                }
            }
            if (src == null)
            {
                if (_feyNotes++ < 3)
                {
                    Logger.LogInfo("CalvoTix: no apple tree ('tree_east_orange') in Fey Valley's scenery yet - the orchard blocks wait.");
                }
                return false;
            }

            GameObject holder = new GameObject("Sailwind Farming (Fey Valley apple trees)");
            holder.transform.SetParent(_feyFrame, false);
            Terrain terr = _feyFarm.terr;
            // The fixed seed makes every rebuild give the same turns and scales.
            System.Random ran = new System.Random(3511);
            int made = 0;
            List<Vector2> spots = new List<Vector2>();
            // The spots are the old orchard grid followed by the new block's grid, one tree for
            // each pair of coordinates.
            foreach (float e in FeyMidEast)
            {
                foreach (float n in FeyMidNorth)
                {
                    spots.Add(new Vector2(e, n));
                }
            }
            foreach (float e in FeyNewEast)
            {
                foreach (float n in FeyNewNorth)
                {
                    spots.Add(new Vector2(e, n));
                }
            }
            Vector3 srcScale = src.lossyScale;
            foreach (Vector2 sp in spots)
            {
                GameObject tree = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
                tree.name = "apple tree (Sailwind Farming)";
                float ground = FrameGround(terr, _feyFrame, sp.x, sp.y);
                // Scale runs from 0.96 to 1.10; a draw of 0.5 gives 1.03.
                float scale = 0.96f + 0.14f * (float)ran.NextDouble();
                // Each tree stands on the ground height at its own spot, sunk 0.12 below it.
                tree.transform.position = _feyFrame.TransformPoint(new Vector3(sp.x, ground - 0.12f, sp.y));
                tree.transform.rotation = Quaternion.AngleAxis((float)ran.NextDouble() * 360f, Vector3.up) * src.rotation;
                // The frame cancels the island's scale, so the template's world scale, times the
                // random factor, works as local scale here.
                tree.transform.localScale = srcScale * scale;
                tree.SetActive(true);
                // Renderers and colliders are switched on in case any were off on the template.
                foreach (Renderer r in tree.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
                foreach (Collider c in tree.GetComponentsInChildren<Collider>(true))
                {
                    c.enabled = true;
                }
                made++;
            }

            _feyTreesGo = holder;
            Logger.LogInfo("CalvoTix: Fey Valley's orchard - " + made + " apple trees planted (copies of the game's '" + src.name + "'): twelve where the lower block's plain trees stood, twelve in the new block south of the fence.");
            return true;
        }

        // Fey Valley's own field sites: each plot's field is shown again
        // whenever its crop or bareness changes, and all of them are rebuilt
        // when the ground is generated anew.
        private void FeyFields()
        {
            if (_feyFrame == null || _feyFarm == null || _feyFarm.terr == null || _feyFarm.farmGo == null)
            {
                return;
            }
            TerrainData cur = _feyFarm.terr.terrainData;
            // New terrain data drops every field object and the shown state, so all fields are
            // rebuilt; the first time through there is nothing to destroy.
            if (cur != _feyFieldsTd)
            {
                if (_feyFieldsTd != null)
                {
                    if (_feyFieldGo != null)
                    {
                        foreach (GameObject f in _feyFieldGo)
                        {
                            if (f != null)
                            {
                                UnityEngine.Object.Destroy(f);
                            }
                        }
                    }
                    _feyShownCrop = null;
                }
                _feyFieldsTd = cur;
            }
            // Arrays follow the plot count; each shown crop starts at -1, so every plot is drawn
            // the first time.
            if (_feyShownCrop == null || _feyShownCrop.Length != Plots.Length)
            {
                _feyShownCrop = new int[Plots.Length];
                _feyShownBare = new bool[Plots.Length];
                _feyFieldGo = new GameObject[Plots.Length];
                for (int z = 0; z < Plots.Length; z++) { _feyShownCrop[z] = -1; }
            }
            EnsureFeyWheat(_feyFarm.terr);
            for (int i = 0; i < Plots.Length; i++)
            {
                // Tree plots and plots without a polygon have no field.
                if (Plots[i].tree || Plots[i].poly == null)
                {
                    continue;
                }
                int k = _plots[i].crop;
                // Plot 0, the house garden, is bare when the house is owned and nothing is
                // planted; other plots ask FieldBare.
                bool bare = (i == 0) ? (FeyHouseOwned && _plots[i].planted < 0) : FieldBare(i);
                if (_feyShownCrop[i] != k || _feyShownBare[i] != bare)
                {
                    try
                    {
                        ShowFeyField(i, k, bare);
                    }
                    catch (Exception e)
                    {
                        // A failed field is recorded as shown, so it is not retried every call
                        // until its crop or bareness changes.
                        _feyShownCrop[i] = k;
                        _feyShownBare[i] = bare;
                        Logger.LogWarning("CalvoTix: a Fey Valley field - " + e.Message + "\n" + e.StackTrace);
                    }
                }
            }
        }

    }
}
