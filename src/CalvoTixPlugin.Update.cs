/*
 * Drives the plugin frame by frame. Update first runs upkeep and save-entry calls, each in its own
 * try so one failure does not stop the rest. It then holds back the farm ticks until
 * IslandLoad.TickNow allows them and a game is playing. Next it lets SaffronTick build the outpost
 * and, once the named scenery object exists, places the pieces that depend on it. SaffronTick and
 * the scenery work share _built, _group, _sfStep, _scenery, _wellDone and _fencesDone, and they
 * spread their work over many frames, because each unit needs a true IslandLoad.BuildTurn or waits
 * for a later tick.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using SailwindProvisions;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each block keeps its own catch and warning counter, so a failing area is logged a few
        /// times and then goes quiet while every other area still runs.
        /// </summary>
        private void Update()
        {
            // The food and pot upkeep runs before the enabled check, so it keeps running with the
            // outpost switched off; anything KeepPot throws is dropped without a log.
            Provisions.KeepFoods();
            try { KeepPot(false); } catch (System.Exception) { }
            // The save's own little table, early so nothing after it has to ask for the first time it is looked at.
            SaveBlock.EnsureTable();
            // Switching off destroys the built group and the halo and clears _built, so switching
            // on again rebuilds from scratch through SaffronTick; nothing after this line runs
            // while disabled.
            if (!_enabled.Value) { if (_group != null) { UnityEngine.Object.Destroy(_group); _group = null; _built = false; } if (_halo != null) { UnityEngine.Object.Destroy(_halo); _halo = null; } return; }
            // The Oasis barn's save entry, before anyone else's.
            try { EnsureOasisBarn(); }
            catch (Exception e) { _barnDead = true; Logger.LogWarning("CalvoTix: the Oasis barn's save entry - " + e.Message + "\n" + e.StackTrace); }
            // These five calls share one try, so a throw in EnsureEstate also skips EstateTick,
            // FarmTick, TurnBubbles and GrassReach for that frame; _saidEstate is never cleared
            // here, so only the first failure is logged.
            try { EnsureEstate(); EstateTick(); FarmTick(); TurnBubbles(); GrassReach(); }
            catch (Exception e) { if (!_saidEstate) { _saidEstate = true; Logger.LogWarning("CalvoTix: the estate - " + e.Message + "\n" + e.StackTrace); } }
            try { EnsureMaleficEstates(); }
            catch (Exception e) { if (_maleficNotes++ < 3) Logger.LogWarning("CalvoTix: Mount Malefic's save entries - " + e.Message + "\n" + e.StackTrace); }
            try { EnsureFeyEstates(); }
            catch (Exception e) { if (_feyNotes++ < 3) Logger.LogWarning("CalvoTix: Fey Valley's save entries - " + e.Message + "\n" + e.StackTrace); }
            // _feyNotes is also raised by the Fey catches on the other lines, so the cap counts
            // all Fey warnings together, not each call separately.
            try { EnsureFeyHold(false); }
            catch (Exception e) { if (_feyNotes++ < 3) Logger.LogWarning("CalvoTix: Fey Valley's house's held floors - " + e.Message); }
            try { EnsureChronosEstate(); }
            catch (Exception e) { if (_chNotes++ < 3) Logger.LogWarning("Sailwind Farming: the Chronos house's save entry - " + e.Message); }
            try { EnsureAbbeyEstate(); }
            catch (Exception e) { if (_abNotes++ < 6) Logger.LogWarning("Sailwind Farming: the old church's save entry - " + e.Message); }
            try { EnsureSennaEstates(); }
            catch (Exception e) { if (_snNotes++ < 3) Logger.LogWarning("Sailwind Farming: Sen'na's save entries - " + e.Message); }
            try { EnsureLionsFangEstate(); }
            catch (Exception e) { if (_lfNotes++ < 3) Logger.LogWarning("Sailwind Farming: Lion's Fang's save entry - " + e.Message); }
            // A throw in EnsureKiciaEstate skips the barn and coffee entries for that frame, and
            // all three report under the Kicia Bay message.
            try { EnsureKiciaEstate(); EnsureKiciaBarnEstate(); EnsureCoffeeEstates(); }
            catch (Exception e) { if (_kiciaNotes++ < 3) Logger.LogWarning("CalvoTix: Kicia Bay's save entry - " + e.Message); }
            try { EnsureSageEstates(); EnsureSageHold(false); }
            catch (Exception e) { if (_sageNotes++ < 3) Logger.LogWarning("CalvoTix: Sage Hills's save entries - " + e.Message + "\n" + e.StackTrace); }
            try { EnsureAnkhEstate(); }
            catch (Exception e) { if (_ankhNotes++ < 4) Logger.LogWarning("Sailwind Farming: the cliff home's save entry - " + e.Message); }
            try { AnkhZone(); }
            catch (Exception e) { if (_ankhNotes++ < 4) Logger.LogWarning("Sailwind Farming: the cliff home's way through the hill - " + e.Message); }
            try { GamePricesTick(); }
            catch (Exception e) { if (_priceNotes++ < 3) Logger.LogWarning("Sailwind Farming: the Fort Aestrin house's price - " + e.Message); }
            // road and fresh are set only after the tick gate below, so they are declared early
            // and left unassigned until then.
            GameObject road;
            bool fresh;
            // The lantern is lit only once the outpost exists; its first failure is logged and
            // later ones are dropped.
            if (_built) { try { LightByTime(); } catch (Exception e) { if (!_saidLight) { _saidLight = true; Logger.LogWarning("CalvoTix: the lantern - " + e.Message + "\n" + e.StackTrace); } } }
            // The three Fort house calls share _fortTickNotes with the Fort garden below, so at
            // most three Fort warnings appear across all four.
            try { FortDoorZone(); } catch (Exception e) { if (_fortTickNotes++ < 3) Logger.LogWarning("CalvoTix: the Fort house's back doorway - " + e.Message); }
            try { FortRainStop(); } catch (Exception e) { if (_fortTickNotes++ < 3) Logger.LogWarning("CalvoTix: the Fort house's rain stop - " + e.Message); }
            try { FortFloorHold(); } catch (Exception e) { if (_fortTickNotes++ < 3) Logger.LogWarning("CalvoTix: the Fort house's floor hold - " + e.Message); }
            try { MossTick(); } catch (Exception e) { if (_mossNotes++ < 30) Logger.LogWarning("Merchant Landholdings: the Spanish moss - " + e.Message); }
            try { PlanterPlaceTick(); } catch (Exception e) { if (_plPlaceNotes++ < 5) Logger.LogWarning("Merchant Landholdings: placing a tree planter - " + e.Message); }
            try { PlannerTabTick(); } catch (Exception e) { if (_fpNotes++ < 5) Logger.LogWarning("Merchant Landholdings: the Land Planner tabs - " + e.Message); }
            // Gives IslandLoad its log sink once; later frames find it already set.
            if (IslandLoad.Log == null) IslandLoad.Log = s => Logger.LogInfo("Sailwind Farming: " + s);
            // Everything above runs every enabled frame; from here on, work happens only on frames
            // where TickNow returns true, and TickNow updates _nextTry and _ilSeen through the
            // refs.
            if (!IslandLoad.TickNow(ref _nextTry, ref _ilSeen, 2f)) return;
            // The farm ticks and the outpost build also wait until a game is being played.
            if (!GameState.playing) return;
            try { FortGardenTick(); } catch (Exception e) { if (_fortTickNotes++ < 3) Logger.LogWarning("CalvoTix: the Fort garden - " + e.Message + "\n" + e.StackTrace); }
            try { MaleficFarmTick(); } catch (Exception e) { if (_maleficNotes++ < 3) Logger.LogWarning("CalvoTix: the Mount Malefic farm - " + e.Message + "\n" + e.StackTrace); }
            try { FeyFarmTick(); } catch (Exception e) { if (_feyNotes++ < 4) Logger.LogWarning("CalvoTix: the Fey Valley farm - " + e.Message + "\n" + e.StackTrace); }
            try { SageFarmTick(); } catch (Exception e) { if (_sageNotes++ < 4) Logger.LogWarning("CalvoTix: the Sage Hills farm - " + e.Message + "\n" + e.StackTrace); }
            try { FireFishFarmTick(); } catch (Exception e) { if (_fireFishNotes++ < 4) Logger.LogWarning("CalvoTix: the Fire Fish farm - " + e.Message + "\n" + e.StackTrace); }
            try { ChronosFarmTick(); } catch (Exception e) { if (_chNotes++ < 4) Logger.LogWarning("Sailwind Farming: Chronos - " + e.Message + "\n" + e.StackTrace); }
            try { SennaFarmTick(); } catch (Exception e) { if (_snNotes++ < 4) Logger.LogWarning("Sailwind Farming: Sen'na - " + e.Message + "\n" + e.StackTrace); }
            try { LionsFangTick(); } catch (Exception e) { if (_lfNotes++ < 4) Logger.LogWarning("Sailwind Farming: Lion's Fang - " + e.Message + "\n" + e.StackTrace); }
            try { KiciaFarmTick(); } catch (Exception e) { if (_kiciaNotes++ < 4) Logger.LogWarning("CalvoTix: the Kicia Bay farm - " + e.Message + "\n" + e.StackTrace); }
            try { TamarackFarmTick(); } catch (Exception e) { if (_tkNotes++ < 4) Logger.LogWarning("Sailwind Farming: the Tamarack timber yard - " + e.Message + "\n" + e.StackTrace); }
            try { AbbeyTick(); } catch (Exception e) { if (_abNotes++ < 4) Logger.LogWarning("Sailwind Farming: Aestra Abbey - " + e.Message + "\n" + e.StackTrace); }
            try { OldAnkhTick(); } catch (Exception e) { if (_ankhNotes++ < 4) Logger.LogWarning("Sailwind Farming: Old Ankh Town - " + e.Message + "\n" + e.StackTrace); }
            try { GrcTick(); } catch (Exception e) { if (_grcNotes++ < 4) Logger.LogWarning("Sailwind Farming: the Gold Rock City house - " + e.Message + "\n" + e.StackTrace); }
            try { GroundFollowTick(); } catch (Exception e) { if (_groundNotes++ < 4) Logger.LogWarning("Sailwind Farming: the game's things on our ground - " + e.Message + "\n" + e.StackTrace); }
            // fresh is reset first, so a throw in SaffronTick counts as not finished and the
            // scenery work below is skipped; this warning has no cap and repeats on each tick the
            // build throws.
            fresh = false;
            try { fresh = SaffronTick(); }
            catch (Exception e) { Logger.LogWarning("CalvoTix: the outpost's build - " + e.Message + "\n" + e.StackTrace); }
            // The Oasis farm ticks whether or not the outpost is finished.
            try { OasisFarmTick(); }
            catch (Exception e) { if (_oasisNotes++ < 3) Logger.LogWarning("CalvoTix: the Oasis farm - " + e.Message + "\n" + e.StackTrace); }
            // The scenery-bound work below needs every outpost step done.
            if (!fresh) return;
            road = GameObject.Find(SceneryName);
            // Clearing _scenery here means the next time the object is found, it counts as a new
            // arrival.
            if (road == null) { _scenery = null; return; }
            // The test compares object identity, not name, so a fresh instance under the same
            // name, for example after the world reloads, counts as arrived again.
            bool arrived = !ReferenceEquals(road, _scenery);
            // An arrival needs a build turn of its own; without one the method returns before
            // _scenery is stored, so the arrival is seen again on the next tick.
            if (arrived && !IslandLoad.BuildTurn()) return;
            if (arrived) { _marketDone = false; _saffronFarm.managerDone = false; }   // the keepers and the manager, this world first
            // The trees are watched on every finished tick, not only on arrival.
            try { WatchTrees(road); }
            catch (Exception e) { if (_treeNotes++ < 3) Logger.LogWarning("CalvoTix: the trees - " + e.Message); }
            if (arrived)
            {
                // The cypress copies are placed and joined to the island's loading once per
                // arrival; a failure is logged each time and not retried until the next arrival.
                try { PlaceCypresses(road); JoinSaffronPieces("CalvoTix (orchard) cypress"); }
                catch (Exception e) { Logger.LogWarning("CalvoTix: the cypress copies - " + e.Message + "\n" + e.StackTrace); }
            }

            if (arrived)
            {
                // The village well gets its water once per arrival.
                try { WaterWells(road.transform, _terr, null); } catch (Exception e) { Logger.LogWarning("CalvoTix: water in the village well - " + e.Message); }
            }
            // After a failure _marketDone is set, so the flag reads done and the keepers are not
            // flagged for another attempt until the next arrival resets it.
            try { Keepers(road); } catch (Exception e) { Logger.LogWarning("CalvoTix: the keepers - " + e.Message + "\n" + e.StackTrace); _marketDone = true; }
            // After a failure managerDone is set, so the manager is treated as finished until the
            // next arrival clears it.
            try { FarmManager(_saffronFarm, road); } catch (Exception e) { Logger.LogWarning("CalvoTix: the farm manager - " + e.Message + "\n" + e.StackTrace); _saffronFarm.managerDone = true; }
            // Stored only now, after the arrival work, so the arrival branches above do not run
            // again for the same object.
            _scenery = road;
            // The well and the fences each take one more build turn; without a turn the method
            // returns and tries again on a later tick, and a failure sets the done flag so that
            // piece is not tried again.
            if (!_wellDone) { if (!IslandLoad.BuildTurn()) return;
                try { PlaceWell(road); } catch (Exception e) { Logger.LogWarning("CalvoTix: the well - " + e.Message); _wellDone = true; } }
            if (!_fencesDone) { if (!IslandLoad.BuildTurn()) return;
                try { PlaceFences(road); JoinSaffronPieces(FenceName); }
                catch (Exception e) { Logger.LogWarning("CalvoTix: the fences - " + e.Message); _fencesDone = true; } }
        }

        /// <summary>
        /// True only when the outpost is built, its group still exists, and all seven steps (0 to
        /// 6) have run.
        /// </summary>
        private bool SaffronNearDone { get { return _built && _group != null && _sfStep >= 7; } }

        /// <summary>Builds the outpost once its island is in sight, then runs its steps one build turn at a time.
        /// True once every step has run.</summary>
        private bool SaffronTick()
        {
            // This branch builds when nothing is built yet, and also whenever _group has been
            // lost.
            if (!_built || _group == null)
            {
                GameObject islandGo = GameObject.Find(IslandPath);
                // _saidWait is shared by both waiting messages and is not cleared in this method,
                // so at most one of the two is ever logged here.
                if (islandGo == null) { if (!_saidWait) { _saidWait = true; Logger.LogInfo("CalvoTix: waiting for the island object '_shifting world/island 42'."); } return false; }
                // The island object can exist before the build starts; the build waits until
                // IslandLoad says it is in sight and the terrain below is present.
                if (!IslandLoad.InSight(islandGo.transform)) return false;
                Terrain terr = islandGo.GetComponentInChildren<Terrain>();
                if (terr == null) { if (!_saidWait) { _saidWait = true; Logger.LogInfo("CalvoTix: the island has no terrain yet - waiting."); } return false; }
                // The build itself uses up a build turn, so on that tick the first step can run
                // only if another turn is granted.
                if (!IslandLoad.BuildTurn()) return false;
                try
                {
                    Build(islandGo.transform, terr);
                    _built = true;
                    // Clearing _scenery and the tree lists makes the scenery work in Update treat
                    // the next scenery object as a new arrival for this new build.
                    _scenery = null;
                    _trees.Clear();
                    _treeTargets.Clear();
                    _treeNotes = 0;
                    // A well or fence that is switched off in the config counts as already done,
                    // so Update never spends a build turn on it.
                    _wellDone = !_well.Value;
                    _fencesDone = !_fences.Value;
                    _sfStep = 0;
                    // The steps start again from 0, and the new group is joined to the island's
                    // loading.
                    IslandLoad.Join(_group, true);
                }
                catch (Exception e)
                {
                    Logger.LogError("CalvoTix: the build failed - " + e.Message + "\n" + e.StackTrace);
                    // After a failed build, _sfStep is -1, so the step code below returns false;
                    // but _group is now null, so the build branch above is entered again on a
                    // later tick.
                    _built = true;
                    _sfStep = -1;
                    if (_group != null) { UnityEngine.Object.Destroy(_group); _group = null; }
                    if (_dockGroup != null) { UnityEngine.Object.Destroy(_dockGroup); _dockGroup = null; }
                    if (_vineGroup != null) { UnityEngine.Object.Destroy(_vineGroup); _vineGroup = null; }
                    Logger.LogInfo("CalvoTix: the half-built fort was taken down again.");
                    return false;
                }
            }
            // A failed build (-1) or a missing root stops all steps, and the outpost never reports
            // finished.
            if (_sfStep < 0 || _root == null) return false;
            if (_sfStep >= 7) return true;
            // The steps work in the island's frame, which is the root's parent.
            Transform island = _root.parent;
            if (island == null) return false;
            // The steps run only while IslandLoad reports the island near; before that SaffronTick
            // keeps returning false.
            if (!IslandLoad.Near(island)) return false;
            // As many steps run as build turns allow in this call; for example, if BuildTurn gives
            // two turns and then refuses, steps 0 and 1 run, _sfStep becomes 2 and false is
            // returned, and step 2 waits for a later tick.
            while (_sfStep < 7)
            {
                if (!IslandLoad.BuildTurn()) return false;
                // _sfStep is raised before the step runs, so a step that throws is still counted
                // as done.
                SaffronStep(island, _sfStep++);
            }
            Logger.LogInfo("CalvoTix: the island is loaded - its market, farm, dock, lanes, vineyard, orchards and crops built, each shown and hidden with the island's own pieces.");
            return true;
        }

        /// <summary>One step of the outpost's build: market, farm, dock, paths and roads, vineyard, grass and saffron, orchards.</summary>
        private void SaffronStep(Transform island, int step)
        {
            // The shader, materials and terrain come from fields read once at the top, so every
            // case uses the same set.
            Shader sh = _sfSh;
            Material timber = _sfTimber;
            Material boards = _sfBoards;
            Material stone = _sfStone;
            Terrain terr = _terr;
            switch (step)
            {
                // Each case checks its own config switch, so a switched-off piece still uses up
                // its step and build turn but builds nothing.
                case 0:
                    if (_market.Value)
                    {
                        try { Market(island, sh, timber, boards); IslandLoad.Join(_marketGo, false); }
                        catch (Exception e) { Logger.LogWarning("CalvoTix: the market - " + e.Message + "\n" + e.StackTrace); _marketArea = null; }
                    }
                    break;
                case 1:
                    if (_farm.Value)
                    {
                        try { Farm(_saffronFarm, island, terr, sh, timber, boards); JoinSaffronPieces(FarmName); }
                        catch (Exception e) { Logger.LogWarning("CalvoTix: the farm - " + e.Message + "\n" + e.StackTrace); }
                    }
                    break;
                case 2:
                    if (_dock.Value)
                    {
                        try { BuildDock(island, sh, timber, boards, stone); IslandLoad.Join(_dockGroup, false); }
                        catch (Exception e) { Logger.LogWarning("CalvoTix: the dock - " + e.Message); }
                    }
                    break;
                case 3:
                    // Path, roads and yard clearing run one after another in the same turn, and
                    // each can fail without stopping the next.
                    if (_path.Value)
                    {
                        try { PaintPath(island); }
                        catch (Exception e) { Logger.LogWarning("CalvoTix: the path - " + e.Message); }
                    }
                    if (_road.Value)
                    {
                        try { PaintRoads(island); }
                        catch (Exception e) { Logger.LogWarning("CalvoTix: the roads - " + e.Message + "\n" + e.StackTrace); }
                    }
                    if (_farm.Value)
                    {
                        try { ClearYard(island); }
                        catch (Exception e) { Logger.LogWarning("CalvoTix: clearing the farmyard - " + e.Message + "\n" + e.StackTrace); }
                    }
                    break;
                case 4:
                    if (_vineyard.Value)
                    {
                        try { Vineyard(island, sh, timber); IslandLoad.Join(_vineGroup, false); }
                        catch (Exception e)
                        {
                            Logger.LogWarning("CalvoTix: the vineyard - " + e.Message + "\n" + e.StackTrace);
                            // A failed vineyard has its half-built group destroyed and its field
                            // cleared.
                            if (_vineGroup != null) { UnityEngine.Object.Destroy(_vineGroup); _vineGroup = null; }
                        }
                    }
                    break;
                case 5:
                    // The grass is cleared whatever the switches say; only the saffron has a
                    // switch.
                    try { ClearGrass(); }
                    catch (Exception e) { Logger.LogWarning("CalvoTix: the grass under the fort - " + e.Message); }
                    if (_saffron.Value)
                    {
                        try { Saffron(); }
                        catch (Exception e) { Logger.LogWarning("CalvoTix: the saffron - " + e.Message); }
                    }
                    break;
                case 6:
                    // The orchards have no switch; on failure the orchard object is destroyed, so
                    // a half-built piece is not left behind.
                    try { Orchard(island, sh); IslandLoad.Join(_orchardGo, false); }
                    catch (Exception e)
                    {
                        Logger.LogWarning("CalvoTix: the orchards and crops - " + e.Message + "\n" + e.StackTrace);
                        if (_orchardGo != null) { UnityEngine.Object.Destroy(_orchardGo); _orchardGo = null; }
                    }
                    break;
            }
        }

        /// <summary>Joins every piece under the island whose name starts with the prefix to the island's loading.</summary>
        private void JoinSaffronPieces(string prefix)
        {
            // Pieces are looked for only under the root's parent; if it is missing, nothing is
            // joined.
            Transform island = _root != null ? _root.parent : null;
            if (island == null) return;
            // The matches are collected first, and only after the loop over the island's children
            // ends is each one joined.
            List<GameObject> pieces = new List<GameObject>();
            foreach (Transform child in island)
            {
                // Only direct children are checked, and the match is ordinal, so letter case must
                // agree: a prefix of "Fence" does not match "fence post".
                if (child != null && child.name.StartsWith(prefix, StringComparison.Ordinal)) pieces.Add(child.gameObject);
            }
            foreach (GameObject piece in pieces) IslandLoad.Join(piece, false);
        }

        /// <summary>The terrain's height at (x, z) of the outpost's frame, measured from the outpost's root.</summary>
        private float Ground(float x, float z) { Vector3 p = _root.TransformPoint(new Vector3(x, 0f, z)); return _terr.SampleHeight(p) + _terr.transform.position.y - _root.position.y; }
    }
}
