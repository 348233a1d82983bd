/*
 * Builds and keeps up a player home cut into a cliff on Old Ankh Town. BindAnkhHome reads its
 * settings into an estate record. EnsureAnkhEstate checks the chosen save number, then makes an
 * inactive root object that carries the save entry, purchase and stored-item components and the
 * room volumes, and activates it at the end. AnkhHomeTick builds the home's geometry once the
 * island is within load distance, builds it again whenever the island object changes, adds doors
 * when the scenery loads and forgets them when it unloads, and ticks the estate each frame. A
 * Harmony prefix on ShipItem.ExitHouse keeps items from counting as outside while they move
 * between the home's overlapping volumes.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // Shows and hides the built home together with the hill it is cut into,
        // the way the island's own performance switcher handles that hill.
        private string AkJoin(Transform isl)
        {
            // With no root built yet this returns an empty string, so the build log line in
            // AnkhHomeTick just gets nothing appended.
            if (_akRoot == null) return "";
            int mode = -1;      // 1: with the landmarks, 0: with the island's load, -1: not switched
            try
            {
                var sw = isl.GetComponent<IslandPerformanceSwitcher>();
                // The renderer is walked up to its ancestor that is a direct child of the island,
                // and that top object is what gets looked up in the switcher's lists.
                Transform top = _akHillRen != null ? _akHillRen.transform : null;
                while (top != null && top.parent != isl) top = top.parent;
                if (sw != null && top != null)
                {
                    const System.Reflection.BindingFlags bf = System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                    // The lists are read by reflection, whatever their access level; a missing
                    // field gives null through ?. and as.
                    var full = typeof(IslandPerformanceSwitcher).GetField("fullHideObjects", bf)?.GetValue(sw) as List<GameObject>;
                    var part = typeof(IslandPerformanceSwitcher).GetField("partialHideObjects", bf)?.GetValue(sw) as List<GameObject>;
                    // A match in the full list gives mode 1, a match in the partial list gives 0.
                    // If neither field exists, membership in tallTerrain decides between 1 and 0.
                    if (full != null && full.Contains(top.gameObject)) mode = 1;
                    else if (part != null && part.Contains(top.gameObject)) mode = 0;
                    else if (full == null && part == null)
                        mode = sw.tallTerrain != null && Array.IndexOf(sw.tallTerrain, top) >= 0 ? 1 : 0;
                }
            }
            catch (Exception) { }
            // Any exception above leaves mode at -1, so a failed lookup also leaves the home
            // always shown.
            if (mode < 0) return "(Always shown: the game does not switch the hill it is cut into.)";
            // true joins the root to the landmark distance, false joins it to the island's load.
            AlveLia.IslandLoad.Join(_akRoot.gameObject, mode == 1);
            return "(Shown and hidden with the hill it is cut into: " + (mode == 1 ? "as far as the island's landmarks" : "with the island's load") + ".)";
        }

        private void BindAnkhHome()
        {
            _akOn = Config.Bind("Old Ankh Town", "Cliff home", true,
                "The player home in the cliff on Old Ankh Town's road: the Tavern's room and front again where the closed door D4 is (by the stove shop), the Tavern's back door opening into a hallway through the hill and a back room with a door out on the far side, onto a terrace. Read when the island is built: restart after changing it. Off: the home is not built, but if you bought it, it stays yours and what is stored in it stays in the save (shown again when it is switched back on).");
            _akSale = Config.Bind("Old Ankh Town", "Cliff home for sale", true,
                "The cliff home can be bought like a house: a for sale board on its front door, the doors shut until it is paid; once yours, things left in it are saved there. Off: its doors open to anyone (what was stored in it is kept).");
            // The range limits the price to 1 through 100000 gold.
            _akPrice = Config.Bind("Old Ankh Town", "Cliff home price in gold", 600,
                new ConfigDescription("What the board on the cliff home's door asks, in gold (the game's own houses cost 170 to 1300; the Chronos house 800).", new AcceptableValueRange<int>(1, 100000)));
            _akNumber = AlveLia.SaveBlock.Fresh(Config, "Old Ankh Town",
                "Cliff home save number", 1260, "cliff home");
            // y0 and y1 are the floor and top heights that all three volumes share in
            // EnsureAnkhEstate.
            _akHouse = new MaleficEstate
            {
                name = AkRootName, what = "the cliff home", place = "Old Ankh Town",
                sale = _akSale, price = _akPrice, number = _akNumber,
                y0 = 19.5f, y1 = 25.5f,
            };
            // the room's footprint
            _akHouse.volume = new[]
            {
                new Vector2(1.3f, -17.1f), new Vector2(10.4f, -17.1f),
                new Vector2(10.4f, -7.3f),  new Vector2(1.3f,  -7.3f)
            };
        }

        internal void EnsureAnkhEstate()
        {
            var a = _akHouse;
            // This runs at most once per estate: it returns early once the root exists (go set) or
            // once the estate has been given up (dead).
            if (a == null || SaveLoadManager.instance == null || a.go != null || a.dead) return;
            // While switched off, the save entry, purchase and item list are still made, so a
            // bought home and its stored things survive in the save, but the tag and volumes are
            // left out.
            bool locked = _akOn != null && !_akOn.Value;             // switched off: kept in the save, not built
            var isl = AnkhIslandObject();
            if (isl == null) return;

            var tbl = SaveLoadManager.instance.GetCurrentObjects();
            int n = a.number.Value;
            // The number must index the save table, and 0 is refused. For example, a table of 1000
            // places with the default 1260 marks the estate dead.
            if (tbl == null || n <= 0 || n >= tbl.Length)
            {
                Logger.LogWarning("Sailwind Farming: the save table has " + (tbl == null ? 0 : tbl.Length) + " places; number " + n + " is outside it - the cliff home at Old Ankh Town cannot be saved.");
                a.dead = true; return;
            }
            if (n >= 241 && n <= 246)
            {
                Logger.LogWarning("Sailwind Farming: save number " + n + " is one of 241 to 246 - the cliff home is NOT for sale. Choose another in F1 > Old Ankh Town and restart.");
                a.dead = true; return;
            }
            // An unset entry counts as -1, which can never equal n because n is at least 1 here.
            bool dupe = n == (_saveNumber != null ? _saveNumber.Value : -1)
                     || n == (_barnNumber != null ? _barnNumber.Value : -1);
            foreach (var m in new[] { _mHouse, _mBarn, _fHouse, _fBarn, _sHouse, _sBarnW, _sBarnE,
                                      _kHouse, _kBarn, _cHouse, _cBarn, _lfHouse, _snHouse, _snStore,
                                      _chHouse, _abHouse })
                if (m != null && m.number != null && n == m.number.Value) dupe = true;
            if (dupe)
            {
                Logger.LogWarning("Sailwind Farming: save number " + n + " is set for another of this mod's buildings too - the cliff home is NOT for sale. Give it its own number in F1 > Old Ankh Town and restart.");
                a.dead = true; return;
            }
            // If a slot is already filled by another object, the estate is refused rather than
            // taking that slot over.
            var held = tbl[n];
            if (held != null)
            {
                Logger.LogWarning("Sailwind Farming: save number " + n + " is already held by '" + held.name + "' - the cliff home is NOT for sale. Choose another number in F1 > Old Ankh Town and restart.");
                a.dead = true; return;
            }
            GameObject g = null;
            try
            {
                g = new GameObject(a.name);
                // The object stays inactive while components are added, so Unity runs their Awake
                // and OnEnable only at SetActive(true), after sceneIndex, price and volumes are
                // set.
                g.SetActive(false);
                g.transform.SetParent(isl, false);
                var ls = isl.lossyScale;
                // This cancels the island's scale so the root has world scale 1. For example, an
                // island scaled 2 gives a local scale of 0.5. Max guards against dividing by zero.
                g.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                // World rotation is reset, so volume coordinates use world axes measured from the
                // island's origin.
                g.transform.rotation = Quaternion.identity;
                g.transform.position = isl.position;

                if (!locked)
                {   // things left inside are only kept under the 'House' tag
                    // Setting a tag that is not defined throws, so the failure is logged and the
                    // build goes on without the tag.
                    try { g.tag = "House"; }
                    catch (Exception ex) { Logger.LogWarning("Sailwind Farming: the 'House' tag - " + ex.Message + " (things left in the cliff home will not be kept)."); }
                }
                var so = g.AddComponent<SaveableObject>();
                so.sceneIndex = n;
                so.dontLoadPosition = true;

                var pb = g.AddComponent<PurchasableBoat>();
                pb.price    = a.price.Value;
                pb.isHouse  = true;
                // The sign object is created inactive under the root and handed to the purchase
                // component as its UI.
                var signGo  = new GameObject(a.what + " sale");
                signGo.transform.SetParent(g.transform, false);
                signGo.SetActive(false);
                pb.RegisterUI(signGo);
                var li = g.AddComponent<BoatLocalItems>();
                li.debugDisableAutoCache = true;
                li.houseParentIsland     = -1;

                if (!locked)
                {
                    // The hall is widened by 0.2 m each side and stretched 1.5 m past both ends,
                    // so it overlaps the room and the back room; AkBeforeExitHouse relies on that
                    // overlap.
                    HouseVolume(g, "cliff home room volume", a.volume, a.y0, a.y1);
                    HouseVolume(g, "cliff home hallway volume", AkHallPoly(0.2f, 1.5f), a.y0, a.y1);
                    HouseVolume(g, "cliff home back room volume", AkBRPoly(-5.65f, 5.65f, -5.40f, 8.50f), a.y0, a.y1);
                }

                g.SetActive(true);
                a.go = g; a.so = so; a.pb = pb; a.li = li;
                // The log checks whether the save table now points slot n at the new entry.
                Logger.LogInfo("Sailwind Farming: the cliff home at Old Ankh Town holds save number " + n
                               + " (price " + pb.price + " gold)"
                               + (tbl[n] == so ? "." : " - but the table shows '" + (tbl[n] == null ? "nothing" : tbl[n].name) + "' there.")
                               + (locked ? " F1 'Cliff home' is off: not built, its purchase and what is stored in it kept in the save as they are." : ""));
            }
            catch (Exception ex)
            {
                // dead stops later retries. The partial object is detached and destroyed so
                // nothing half-built is left on the island.
                a.dead = true;
                if (g != null) { g.transform.SetParent(null, false); Destroy(g); }
                Logger.LogWarning("Sailwind Farming: making the cliff home's save entry - " + ex.Message + " - it is not for sale this game.\n" + ex.StackTrace);
            }
        }

        private static float AkHallBearing()
        {
            // This is the hall's bearing in degrees from its start (AkInE, AkHallS) to AkB,
            // measured from +y toward +x. For example, equal x and y offsets give 45.
            return Mathf.Atan2(AkB.x - AkInE, AkB.y - AkHallS) * Mathf.Rad2Deg;
        }

        // The hallway: the rectangle 1.3 m plus grow either side of its centreline,
        // both ends moved out by reach.
        private static Vector2[] AkHallPoly(float grow, float reach = 0f)
        {
            // u is the unit vector along the bearing and t is u turned 90 degrees clockwise. With
            // grow 0.2 the half width is 1.5, giving a 3 m wide hall.
            float pr = AkHallBearing() * Mathf.Deg2Rad;
            var u = new Vector2(Mathf.Sin(pr), Mathf.Cos(pr));      // along the hall
            var t = new Vector2(Mathf.Cos(pr), -Mathf.Sin(pr));     // across the hall
            var o = new Vector2(AkInE, AkHallS);
            float half = 1.3f + grow;
            var q = new Vector2[4];
            int k = 0;
            foreach (float side in new[] { -half, half })
            {
                // Each side gets its own start and end, because both end lines are slanted
                // relative to the hall.
                float t0 = AkHallStartZ(side) - reach, t1 = AkHallEndZ(side) + reach;
                q[k++] = o + t * side + u * t0;
                q[k++] = o + t * side + u * t1;
            }
            // each side's pair of points, one ring
            return new[] { q[0], q[2], q[3], q[1] };
        }

        // Prefix on ShipItem.ExitHouse: an item leaving one of the cliff home's
        // volumes while it still touches another of them stays inside.
        private static bool AkBeforeExitHouse(ShipItem __instance, Collider house)
        {
            try
            {
                var p = Instance;
                // Any collider other than the cliff home's root returns true, so the game's
                // ExitHouse runs as usual.
                if (p == null || p._akHouse == null || p._akHouse.go == null || house == null
                    || __instance == null || house.gameObject != p._akHouse.go) return true;
                var pos = __instance.transform.position;
                // ClosestPoint returns the position itself when it lies inside the collider. A
                // squared distance under 1e-6 (1 mm) therefore means the item is still inside
                // another enabled trigger, and false skips ExitHouse.
                foreach (var c in p._akHouse.go.GetComponents<Collider>())
                    if (c != null && c != house && c.enabled && c.isTrigger
                        && (c.ClosestPoint(pos) - pos).sqrMagnitude < 0.000001f) return false;
            }
            catch (Exception) { }
            // Exceptions fall through to true, so the game's handling runs.
            return true;
        }

        internal void AnkhPatches(HarmonyLib.Harmony h)
        {
            var ex = HarmonyLib.AccessTools.Method(typeof(ShipItem), "ExitHouse");
            if (ex == null)
            {
                Logger.LogWarning("Sailwind Farming: ShipItem.ExitHouse not found - a thing carried between the cliff home's rooms may come loose (put it down where it is to keep it).");
                return;
            }
            // As a prefix, a false result from AkBeforeExitHouse stops the original method.
            h.Patch(ex, prefix: new HarmonyLib.HarmonyMethod(typeof(CalvoTixPlugin), nameof(AkBeforeExitHouse)));
        }

        private static float AkHallStartZ(float x)   // front-door opening
        {
            // The offset x·tan(bearing) puts every start point on the line of constant second
            // coordinate AkHallS. For example, at 30 degrees and x = 1.5 the start is 0.866 along
            // the hall.
            return x * Mathf.Tan(AkHallBearing() * Mathf.Deg2Rad);
        }

        private static float AkHallEndZ(float x)     // where the hall meets the back room's wall
        {
            float pr = AkHallBearing() * Mathf.Deg2Rad;
            var o = new Vector2(AkInE, AkHallS);
            float d = Vector2.Dot(o - AkB, AkU);
            float c1 = Mathf.Cos(pr) * AkU.x - Mathf.Sin(pr) * AkU.y;
            float c2 = Mathf.Sin(pr) * AkU.x + Mathf.Cos(pr) * AkU.y;
            // This solves Dot(o + t·x + u·z − AkB, AkU) = 0 for z, which places the end on the
            // line through AkB square to AkU. Here c1 is Dot(t, AkU) and c2 is Dot(u, AkU).
            return (-d - x * c1) / c2;
        }

        // The back room: a rectangle around its centre point, t along it and u across.
        private static Vector2[] AkBRPoly(float t0, float t1, float u0, float u1)
        {
            // The back room call above spans 11.3 m along AkT (−5.65 to 5.65) and 13.9 m along AkU
            // (−5.40 to 8.50).
            System.Func<float, float, Vector2> p = (t, u) => AkBR + AkU * u + AkT * t;
            return new[] { p(t0, u0), p(t1, u0), p(t1, u1), p(t0, u1) };
        }

        private void AnkhHomeTick()
        {
            // _akGaveUp is set after the fourth failed build and stops all further work for this
            // game.
            if (_akOn == null || !_akOn.Value || _akGaveUp) return;
            var isl = AnkhIslandObject();
            if (isl == null) return;

            // Not built yet, or the island was loaded anew: build it all again.
            if (_akRoot == null || _akIsland != isl)
            {
                var hz = isl.GetComponent<IslandHorizon>();
                // Nothing is built while the island is at or beyond its load distance.
                if (hz != null && hz.currentDistance >= hz.islandLoadDistance) return;
                if (!AlveLia.IslandLoad.Due(ref _akTry, ref _akIlSeen, AnkhIsland, 20f)) return;
                if (!AlveLia.IslandLoad.BuildTurn()) { _akTry = 0f; return; }
                // State tied to an earlier copy of the island is cleared so the rebuild starts
                // fresh.
                _akDoorsBuilt = false; _akScenFor = null; _akBoards.Clear(); _akZones.Clear(); _akIgnoring = false; _akLoose.Clear();
                if (_akHouse != null) { _akHouse.building = null; _akHouse.sign = null; }
                try
                {
                    Logger.LogInfo("Sailwind Farming: Old Ankh Town's cliff home built - " + AkBuild(isl)
                        + " " + AkJoin(isl));
                }
                catch (Exception ex)
                {
                    // Undoing the changes and nulling _akRoot lets a later tick see an unbuilt
                    // home and try again.
                    AkUndoAll();
                    if (_akRoot != null) { _akRoot.SetParent(null, false); Destroy(_akRoot.gameObject); }
                    _akRoot = null;
                    // A town-off wait retries after 4 s, is logged only once, and is not counted
                    // toward the failure limit.
                    if (ex is AkTownOff) { _akTry = Time.time + 4f; if (!_akToldTownOff) { _akToldTownOff = true; Logger.LogInfo("Sailwind Farming: Old Ankh Town's cliff home waits - " + ex.Message + "."); } }
                    else
                    {
                        // Each failure counts. On the fourth, _akNotes goes from 3 to 4, so the
                        // warning is still written and then the home is given up.
                        if (_akNotes++ < 4) Logger.LogWarning("Sailwind Farming: building Old Ankh Town's cliff home - " + ex.Message + " - all of it taken down again, tried again in 20 s.\n" + ex.StackTrace);
                        if (_akNotes >= 4) { _akGaveUp = true; Logger.LogWarning("Sailwind Farming: the cliff home is given up for this game (the reasons are above)."); }
                    }
                }
                return;
            }

            // its doors and doorstep: built once the scenery is loaded, again for each new load of it
            var scen = AnkhSceneryObject(isl);
            // The doors are rebuilt whenever a different scenery object shows up than the one they
            // were last built for.
            if (scen != null && scen != _akScenFor && AlveLia.IslandLoad.Due(ref _akScenTry, ref _akScenSeen, AnkhIsland, 20f))
            {
                if (!AlveLia.IslandLoad.BuildTurn()) { _akScenTry = 0f; }
                else try
                {
                    Logger.LogInfo("Sailwind Farming: Old Ankh Town's scenery came - for the cliff home: " + AkOnScenery(scen));
                    // This is set only after success, so a failed attempt is retried at the next
                    // due time.
                    _akScenFor = scen;
                }
                catch (Exception ex)
                {
                    // At most six such warnings are written.
                    if (_akScenNotes++ < 6)
                        Logger.LogWarning("Sailwind Farming: the cliff home's doors and doorstep - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            if (scen == null && _akScenFor != null)
            {
                // the scenery was unloaded: forget what was cut into it
                _akScenFor = null;
                AkForgetCuts();
            }
            EstateTickOne(_akHouse);
            // Once the home is bought, any for-sale board that is active again is hidden on every
            // tick.
            if (_akHouse != null && _akHouse.Bought) foreach (var s in _akBoards) if (s != null && s.activeSelf) s.SetActive(false);
        }

        // ----- taking down again ----------------------------------------------

        private void AkUndoAll()
        {
            // Changes are undone newest first. Each undo is guarded so one failing step does not
            // stop the rest.
            for (int i = _akUndo.Count - 1; i >= 0; i--)
                try { _akUndo[i](); } catch (Exception) { }
            _akUndo.Clear();
        }
    }
}
