/*
 * Keeps the things stored in certain houses from being put back before their floors exist, and
 * lifts any that land below a floor or the ground. Harmony patches on BoatLocalItems do the work.
 * The IslandLoaded postfix reports the island as not loaded while a house still has a wait reason.
 * The SpawnCachedItems prefix records which prefabs already belong to the house, so the postfix
 * can find the new ones and raise each that lies too low. The file also shifts the vertices of
 * ground-followed meshes on private mesh copies, and destroys those copies once their owner's root
 * is gone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // Moves the vertices of each ground-followed mesh by its shifts, on a private copy of the mesh; returns how
        // many meshes could not be read.
        private int GroundShiftMeshes(List<GroundShift> shifts, float sign, GroundDone owner)
        {
            // Shifts are grouped per MeshFilter so that each mesh's vertex array is read and
            // written back only once; shifts with no filter are dropped.
            Dictionary<MeshFilter, List<GroundShift>> byFilter = new Dictionary<MeshFilter, List<GroundShift>>();
            int unreadable = 0;
            foreach (GroundShift s in shifts)
            {
                if (s.mf == null) { continue; }
                List<GroundShift> list;
                if (!byFilter.TryGetValue(s.mf, out list)) { list = new List<GroundShift>(); byFilter[s.mf] = list; }
                list.Add(s);
            }
            foreach (KeyValuePair<MeshFilter, List<GroundShift>> pair in byFilter)
            {
                MeshFilter mf = pair.Key;
                Mesh mesh = mf.sharedMesh;
                // The count is per filter, not per shift, so three shifts on one unreadable mesh
                // add one.
                if (mesh == null || !mesh.isReadable) { unreadable++; continue; }
                // A mesh not yet in _groundMeshes is replaced by a copy, so the shared asset and
                // any other filter using it stay untouched. Later calls find the copy in the set
                // and edit it in place instead of copying again.
                if (!_groundMeshes.Contains(mesh))
                {
                    Mesh copy = UnityEngine.Object.Instantiate<Mesh>(mesh);
                    copy.name = mesh.name + " (ground followed)";
                    mf.sharedMesh = copy;
                    _groundMeshes.Add(copy);
                    mesh = copy;
                }
                // The owner lists its copies so that GroundDrop can destroy exactly those later.
                if (owner != null && !owner.copies.Contains(mesh)) { owner.copies.Add(mesh); }
                Vector3[] verts = mesh.vertices;
                foreach (GroundShift shift in pair.Value)
                {
                    // dv is a world-space offset, taken into the filter's local space with
                    // rotation and scale. A sign of -1 reverses an earlier shift: dv (0, 0.5, 0)
                    // on a filter scaled 2 becomes local (0, -0.25, 0).
                    Vector3 move = mf.transform.InverseTransformVector(shift.dv * sign);
                    if (shift.idx != null)
                    {
                        // Indices at or past the vertex count are skipped instead of throwing.
                        foreach (int v in shift.idx) { if (v < verts.Length) { verts[v] += move; } }
                        continue;
                    }
                    // The range is clipped to the array: start 10, count 5 on a 12-vertex mesh
                    // moves only vertices 10 and 11.
                    for (int v = shift.start; v < shift.start + shift.count && v < verts.Length; v++) { verts[v] += move; }
                }
                mesh.vertices = verts;
                // Bounds are recomputed so that culling follows the moved vertices.
                mesh.RecalculateBounds();
            }
            return unreadable;
        }

        private void GroundDrop(GroundDone done)
        {
            try
            {
                // Copies are released only once the owner's root is null; while it is set, nothing
                // is destroyed.
                if (done == null || done.root != null) { return; }
                foreach (Mesh m in done.copies)
                {
                    // Only meshes still in _groundMeshes are destroyed, so a mesh listed twice or
                    // already dropped is not destroyed again.
                    if (m != null && _groundMeshes.Remove(m)) { UnityEngine.Object.Destroy(m); }
                }
                done.copies.Clear();
                // Also clears entries whose meshes were destroyed elsewhere and now compare equal
                // to null.
                _groundMeshes.RemoveWhere(x => x == null);
            }
            catch (Exception e)
            {
                // At most six such warnings are written, counted by _groundNotes.
                if (_groundNotes++ < 6) { Logger.LogWarning("Sailwind Farming: the ground's merged-mesh copies not let go - " + e.Message); }
            }
        }

        private void HouseFloorPatches(Harmony harmony)
        {
            try
            {
                // Each method is patched on its own, so one missing method still leaves the other
                // patch in place.
                MethodInfo loaded = AccessTools.Method(typeof(BoatLocalItems), "IslandLoaded");
                if (loaded != null) { harmony.Patch(loaded, postfix: new HarmonyMethod(typeof(CalvoTixPlugin), "AfterKeptIslandLoaded")); }
                else { Logger.LogWarning("Sailwind Farming: BoatLocalItems.IslandLoaded not found - the Fort Aestrin and Gold Rock City houses' things are put back as the game does it, maybe before their floors stand."); }
                MethodInfo spawn = AccessTools.Method(typeof(BoatLocalItems), "SpawnCachedItems");
                if (spawn != null) { harmony.Patch(spawn, new HarmonyMethod(typeof(CalvoTixPlugin), "BeforeKeptSpawn"), new HarmonyMethod(typeof(CalvoTixPlugin), "AfterKeptSpawn")); }
                else { Logger.LogWarning("Sailwind Farming: BoatLocalItems.SpawnCachedItems not found - things put back under a floor are not set back on it."); }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Sailwind Farming: the house floor guard was not fitted - " + e.Message);
            }
        }

        private void FindGameHouses()
        {
            if (_fortLi == null)
            {
                SaveableObject house = FortHouse();
                // The house's localItems field is used first, and its own BoatLocalItems component
                // only when that field is null.
                if (house != null) { _fortLi = house.localItems != null ? house.localItems : house.GetComponent<BoatLocalItems>(); }
            }
            if (_grcLi == null)
            {
                SaveableObject house = GrcHouse();
                if (house != null) { _grcLi = house.localItems != null ? house.localItems : house.GetComponent<BoatLocalItems>(); }
            }
        }

        // Keeps the game from putting a house's things back while that house's floor is not there yet.
        private static void AfterKeptIslandLoaded(BoatLocalItems __instance, ref bool __result)
        {
            // A false result from the game is left as it is; this patch only ever turns true into
            // false.
            if (!__result || Instance == null || __instance == null) { return; }
            try
            {
                CalvoTixPlugin plugin = Instance;
                if (plugin._fortLi == null || plugin._grcLi == null) { plugin.FindGameHouses(); }
                bool fort = __instance == plugin._fortLi;
                // Only the Fort and Gold Rock City houses are held back here.
                if (!fort && __instance != plugin._grcLi) { return; }
                List<SavePrefabData> cached = __instance.GetCachedItems();
                if (cached == null || cached.Count == 0) { return; }
                string why = fort ? plugin.FortKeptWait() : plugin.GrcKeptWait();
                if (why == null) { return; }
                // With a reason to wait, the island is reported as not loaded, so the game does
                // not spawn the cached things from this call. Any exception below leaves the
                // game's result as it stands.
                __result = false;
                plugin.KeptWaitNote(fort ? "the Fort Aestrin house (house 203)" : "the Gold Rock City house (house 201)", cached.Count, why);
            }
            catch (Exception) { }
        }

        private UnityEngine.Transform FortIslandT()
        {
            UnityEngine.Transform t = null;
            // The island array is tried first, and a lookup by scene path is used when it gives
            // nothing.
            try { if (Refs.islands != null && FortIsland < Refs.islands.Length) { t = Refs.islands[FortIsland]; } } catch (Exception) { }
            if (t == null) { UnityEngine.GameObject f = UnityEngine.GameObject.Find("_shifting world/island 15 M (Fort)"); if (f != null) { t = f.transform; } }
            return t;
        }

        private bool FortTilesStand()
        {
            // The tiles count as standing only if the frame is active and the tile floor's
            // collider exists and is enabled.
            if (_fortFrame == null || !_fortFrame.gameObject.activeInHierarchy) { return false; }
            UnityEngine.Transform tiles = _fortFrame.Find("house 203 tile floor/terracotta tiles");
            if (tiles == null) { return false; }
            UnityEngine.Collider c = tiles.GetComponent<UnityEngine.Collider>();
            return c != null && c.enabled;
        }

        /// <summary>
        /// Returns the reason to keep waiting, or null to let the things be put back. The checks
        /// run in order from teleport, to scene, to town placement, to floor.
        /// </summary>
        private string FortKeptWait()
        {
            if (GameState.recovering) { return "a teleport is under way"; }
            UnityEngine.SceneManagement.Scene sc = UnityEngine.SceneManagement.SceneManager.GetSceneByBuildIndex(15);
            // While the town scene is not loaded, the give-up timer is reset, so it only starts
            // counting after the town is there.
            if (!sc.IsValid() || !sc.isLoaded) { _fortKeptWaitSince = -1f; return "the Fort's town, which holds the house itself (its floor and its walls), is still loading"; }
            UnityEngine.GameObject scen = UnityEngine.GameObject.Find(FortSceneryName);
            if (scen == null || !scen.activeInHierarchy) { _fortKeptWaitSince = -1f; return "the Fort's town is not there yet"; }
            UnityEngine.Transform isl = FortIslandT();
            // 0.0004 is a squared distance, so the town must lie within 0.02 m of the island's
            // position.
            if (isl != null && (scen.transform.position - isl.position).sqrMagnitude > 0.0004f) { return "the Fort's town is not yet set on its island"; }
            // When farming is off or there is no garden, the tiled floor is not waited for at all.
            if (_farm == null || !_farm.Value || _gardenFarm == null) { return null; }
            // Standing tiles re-arm the one-time give-up warning.
            if (FortTilesStand()) { _fortKeptGaveUp = false; return null; }
            if (_fortKeptWaitSince < 0f) { _fortKeptWaitSince = UnityEngine.Time.time; }
            // After KeptGiveUp seconds of waiting, the things go back anyway; the warning is
            // written once until the tiles stand again.
            if (UnityEngine.Time.time - _fortKeptWaitSince > KeptGiveUp)
            {
                if (!_fortKeptGaveUp) { _fortKeptGaveUp = true; Logger.LogWarning("Sailwind Farming: the Fort Aestrin house's tiled floor was not laid " + KeptGiveUp.ToString("F0") + " s after its town came - its things are put back onto the game's own floor (see the Fort garden's lines above)."); }
                return null;
            }
            return "its tiled floor is not laid yet";
        }

        private string GrcKeptWait()
        {
            if (GameState.recovering) { return "a teleport is under way"; }
            if (_grcOn == null || !_grcOn.Value || _farm == null || !_farm.Value) { return null; }
            // An active Gold Rock City scenery means the house is built, so there is no wait.
            if (_grcScen != null && _grcScen.activeInHierarchy) { _grcKeptGaveUp = false; return null; }
            SaveableObject h = GrcHouse();
            if (h == null) { return null; }
            // The give-up timer is held at -1 until the town's scenery is found.
            if (GrcScenery(h) == null) { _grcKeptWaitSince = -1f; return "the town is not there yet"; }
            if (_grcKeptWaitSince < 0f) { _grcKeptWaitSince = UnityEngine.Time.time; }
            if (UnityEngine.Time.time - _grcKeptWaitSince > KeptGiveUp)
            {
                if (!_grcKeptGaveUp) { _grcKeptGaveUp = true; Logger.LogWarning("Sailwind Farming: the Gold Rock City house was not built " + KeptGiveUp.ToString("F0") + " s after its town came - its things are put back as the game does it (see the lines above)."); }
                return null;
            }
            return "its rooms are being built in the town that came";
        }

        private void KeptWaitNote(string what, int count, string why)
        {
            string was;
            // A house's wait is logged only when its reason changes, and all such notes together
            // stop after 40.
            if (_keptWaitSaid.TryGetValue(what, out was) && was == why) { return; }
            _keptWaitSaid[what] = why;
            // At most 40 wait notes are written, a count that AfterKeptSpawn and KeptRepair share.
            if (_keptNotes++ < 40) { Logger.LogInfo("Sailwind Farming: the " + count + " thing(s) kept in " + what + " wait to be put back - " + why + " - so none falls through a floor that is not there yet."); }
        }

        // True once the building has stood, in play, for two seconds in a row.
        internal bool KeptStands(BoatLocalItems li, GameObject building, Func<bool> more)
        {
            // _keptStood holds the time each house was first seen standing. Any call that finds it
            // not standing removes that time, so the settle period starts over. The first standing
            // call only records the time and returns false.
            if (li == null) { return false; }
            bool stands = building != null && building.activeInHierarchy && GameState.playing && !GameState.currentlyLoading && !GameState.recovering;
            if (stands && more != null)
            {
                // The caller's extra check counts as failed if it throws.
                try { stands = more(); } catch (Exception) { stands = false; }
            }
            if (!stands) { _keptStood.Remove(li); return false; }
            float since;
            if (!_keptStood.TryGetValue(li, out since)) { _keptStood[li] = Time.time; return false; }
            return Time.time - since >= KeptSettle;
        }

        private MaleficEstate[] KeptEstates()
        {
            // Entries may be null; KeptHouseOf skips them.
            return new MaleficEstate[] { _mHouse, _mBarn, _fHouse, _fBarn, _sHouse, _sBarnW, _sBarnE, _chHouse, _snHouse, _snStore, _lfHouse, _kHouse, _kBarn, _cHouse, _cBarn, _abHouse, _akHouse };
        }

        private static Transform[] Roots(params GameObject[] gs)
        {
            // Null objects are left out, so the array can be shorter than the arguments or empty.
            List<Transform> roots = new List<Transform>();
            foreach (GameObject g in gs) { if (g != null) { roots.Add(g.transform); } }
            return roots.ToArray();
        }

        private bool KeptHouseOf(BoatLocalItems li, out string what, out bool fort, out Transform[] floors)
        {
            what = null;
            fort = false;
            floors = null;
            // Checked in order: the Fort, with no floor roots because FortKeptLift uses its own
            // floor plan; Gold Rock City; the Oasis house by name prefix; the estate; the Oasis
            // barn; then each estate in KeptEstates.
            if (_fortLi == null || _grcLi == null) { FindGameHouses(); }
            if (li == _fortLi) { what = "the Fort Aestrin house (house 203)"; fort = true; return true; }
            if (li == _grcLi) { what = "the Gold Rock City house (house 201)"; floors = Roots(_grcRoot); return true; }
            if (li.name.StartsWith("house trigger (205", StringComparison.Ordinal)) { what = "the Oasis house (house 205)"; floors = OasisHouseFloors(); return true; }
            if (li == _estateItems) { what = "the CalvoTix"; floors = Roots(_group, _dockGroup); return true; }
            if (li == _barnItems) { what = "the Oasis barn"; floors = Roots(_oasisBarnGo); return true; }
            foreach (MaleficEstate estate in KeptEstates())
            {
                if (estate != null && estate.li == li)
                {
                    what = estate.what + " at " + estate.place;
                    floors = Roots(estate.building);
                    return true;
                }
            }
            return false;
        }

        private static Transform[] OasisHouseFloors()
        {
            OasisHouseFix.OasisHouseFixPlugin fix = OasisHouseFix.OasisHouseFixPlugin.Instance;
            // Without that plugin, the empty array makes KeptLift leave every thing where it is.
            if (fix != null) { return Roots(fix.BuildingT != null ? fix.BuildingT.gameObject : null, fix.HolderGo); }
            return new Transform[0];
        }

        private static void BeforeKeptSpawn(BoatLocalItems __instance, out KeptSpawn __state)
        {
            __state = null;
            try
            {
                // Harmony hands __state to AfterKeptSpawn. A null state means that call does
                // nothing.
                if (Instance == null || __instance == null || SaveLoadManager.instance == null) { return; }
                string what;
                bool fort;
                Transform[] floors;
                if (!Instance.KeptHouseOf(__instance, out what, out fort, out floors)) { return; }
                SaveableObject saveable = __instance.GetComponent<SaveableObject>();
                if (saveable == null) { return; }
                KeptSpawn st = new KeptSpawn { li = __instance, index = saveable.sceneIndex, what = what, fort = fort, floors = floors, before = new HashSet<SaveablePrefab>(), data = new Dictionary<int, SavePrefabData>() };
                // Prefabs already parented to the house's scene index are recorded, so that after
                // the spawn only new ones count as put back.
                foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
                {
                    if (p != null && p.GetParentObject() == st.index) { st.before.Add(p); }
                }
                List<SavePrefabData> cached = __instance.GetCachedItems();
                if (cached != null)
                {
                    // Saved data is keyed by instanceId so that KeptRepair can find where each
                    // spawned thing was meant to go.
                    foreach (SavePrefabData d in cached) { if (d != null) { st.data[d.instanceId] = d; } }
                }
                __state = st;
            }
            catch (Exception) { __state = null; }
        }

        private static void AfterKeptSpawn(KeptSpawn __state)
        {
            if (__state == null || Instance == null) { return; }
            try { Instance.KeptRepair(__state); }
            catch (Exception e)
            {
                if (Instance._keptNotes++ < 40) { Instance.Logger.LogWarning("Sailwind Farming: looking over the things put back in " + __state.what + " - " + e.Message + "\n" + e.StackTrace); }
            }
        }

        private void KeptRepair(KeptSpawn st)
        {
            // Resets the give-up timer and the last logged reason, so a later wait starts fresh
            // and is noted again.
            if (st.fort) { _fortKeptWaitSince = -1f; }
            else if (st.li == _grcLi) { _grcKeptWaitSince = -1f; }
            _keptWaitSaid.Remove(st.what);
            List<SaveablePrefab> spawned = new List<SaveablePrefab>();
            foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
            {
                if (p != null && p.GetParentObject() == st.index && !st.before.Contains(p)) { spawned.Add(p); }
            }
            if (spawned.Count == 0) { return; }
            // Syncs the transforms so that raycasts see the colliders of the things just placed.
            try { Physics.SyncTransforms(); } catch (Exception) { }
            int lifted = 0;
            foreach (SaveablePrefab p in spawned)
            {
                SavePrefabData data;
                // Things restored into an inventory slot or a crate are skipped; a prefab with no
                // saved data is still examined.
                if (st.data.TryGetValue(p.instanceId, out data) && data != null && (data.inventorySlot > -1 || data.crateId > 0)) { continue; }
                ShipItem item = p.GetComponent<ShipItem>();
                if (item == null) { continue; }
                string said = null;
                try { said = st.fort ? FortKeptLift(item) : KeptLift(item, st.floors); }
                catch (Exception e)
                {
                    if (_keptNotes++ < 40) { Logger.LogWarning("Sailwind Farming: looking at '" + item.name + "' in " + st.what + " - " + e.Message); }
                }
                if (said != null)
                {
                    lifted++;
                    // Only the first 40 lifts are described, but all of them are counted
                    // in the summary.
                    if (lifted <= 40) { Logger.LogInfo("Sailwind Farming: kept in " + st.what + " - " + said); }
                }
            }
            Logger.LogInfo("Sailwind Farming: " + spawned.Count + " thing(s) put back in " + st.what + " - " + (lifted == 0 ? "none under its floor or the ground." : lifted + " of them were under its floor or the ground and are set back on it (each said above)."));
        }

        private string FortKeptLift(ShipItem it)
        {
            Transform isl = FortIslandT();
            if (isl == null) { return null; }
            Bounds box;
            float low;
            bool still;
            if (!ThingBox(it, out box, out low, out still)) { return null; }
            Transform frame = _fortFrame;
            // Positions are taken in the Fort frame's local space, or as an offset from the island
            // when there is no frame.
            Func<Vector3, Vector3> toLocal = w => frame != null ? frame.InverseTransformPoint(w) : w - isl.position;
            Func<Vector3, Vector3> toWorld = l => frame != null ? frame.TransformPoint(l) : l + isl.position;
            // The floor is at local height 1.5, raised by 0.006 while the tiled floor stands.
            float floorY = toWorld(new Vector3(0f, 1.5f + (FortTilesStand() ? 0.006f : 0f), 0f)).y;
            Vector3 local = toLocal(box.center);
            Vector2 flat = new Vector2(local.x, local.z);
            float under = floorY - box.min.y;
            bool inRoom = Inside(HouseFloor, flat);
            Vector2 into = flat;
            bool inWall = false;
            // Only a thing outside the floor plan and more than 0.25 m below the floor is checked
            // against the south wall.
            if (!inRoom && under > 0.25f) { inWall = FortInSouthWall(flat, out into); }
            if (inRoom || inWall)
            {
                // A thing more than 3 m under the floor is left alone. With the floor at 10 and
                // the box bottom at 9.2, under is 0.8 and the thing passes.
                if (!SurelyUnder(it, under, still, floorY) || under > 3f) { return null; }
                Vector3 from = box.center;
                string note = "";
                if (inWall)
                {
                    Vector3 w = toWorld(new Vector3(into.x, local.y, into.y));
                    from = new Vector3(w.x, box.center.y, w.z);
                    note = " (in the south wall, " + QuadDistance(HouseFloor, flat).ToString("F2") + " m out: brought into the room)";
                }
                string seat;
                float land = KeptLand(it, box, from, floorY, 1.3f, out seat);
                // The rise is the landing height plus 0.005 m clearance, minus low; a thing in the
                // wall is also moved sideways to the spot found inside the room.
                Vector3 move = new Vector3(from.x - box.center.x, land + 0.005f - low, from.z - box.center.z);
                // Lifts that come out zero, negative or above 3.5 m are not made.
                if (move.y <= 0f || move.y > 3.5f) { return null; }
                MoveThing(it, move);
                return "'" + it.name + "'" + (it.nailed ? " (nailed)" : "") + " lay " + under.ToString("F2") + " m under the house's floor" + note + " - set on " + (seat ?? "the floor") + ", " + move.y.ToString("F2") + " m up.";
            }
            Terrain terrain = _gardenFarm != null && _gardenFarm.terr != null ? _gardenFarm.terr : isl.GetComponentInChildren<Terrain>();
            if (terrain == null) { return null; }
            // SampleHeight is relative to the terrain, so the terrain's own height is added.
            float groundY = terrain.SampleHeight(box.center) + terrain.transform.position.y;
            float depth = groundY - box.min.y;
            // A thing at most 0.05 m into the ground is left where it is.
            if (depth <= 0.05f || !SurelyUnder(it, depth, still, groundY) || depth > 3f) { return null; }
            string groundSeat;
            float up = KeptLand(it, box, box.center, groundY, 1.3f, out groundSeat) + 0.005f - low;
            if (up <= 0f || up > 3.5f) { return null; }
            MoveThing(it, Vector3.up * up);
            return "'" + it.name + "'" + (it.nailed ? " (nailed)" : "") + " lay " + depth.ToString("F2") + " m under the ground outside the house - set on " + (groundSeat ?? "the ground") + ", " + up.ToString("F2") + " m up.";
        }

        // A spot just outside the floor's first edge, within the wall's thickness, is moved into the room.
        private static bool FortInSouthWall(Vector2 p, out Vector2 into)
        {
            into = p;
            Vector2 a = HouseFloor[0];
            Vector2 edge = HouseFloor[1] - a;
            // t is the projection of p along the first edge. Only points strictly between its two
            // corners are considered.
            float t = Vector2.Dot(p - a, edge) / Mathf.Max(0.0001f, edge.sqrMagnitude);
            if (t <= 0f || t >= 1f) { return false; }
            Vector2 foot = a + edge * t;
            if (Vector2.Distance(p, foot) > FortWallBand) { return false; }
            Vector2 middle = (HouseFloor[0] + HouseFloor[1] + HouseFloor[2] + HouseFloor[3]) * 0.25f;
            Vector2 inward = new Vector2(-edge.y, edge.x).normalized;
            // The inward normal is flipped, if needed, to point at the average of the four
            // corners.
            if (Vector2.Dot(inward, middle - foot) < 0f) { inward = -inward; }
            // A point on the inward side is already inside, so it is not in the wall. With a at
            // (0,0), the edge (4,0), p (1,-0.1) and the middle (2,3): foot (1,0), inward (0,1),
            // the point lies outside, and into becomes (1,0.15).
            if (Vector2.Dot(inward, p - foot) > 0f) { return false; }
            into = foot + inward * 0.15f;
            return true;
        }

        private string KeptLift(ShipItem it, Transform[] floors)
        {
            if (floors == null || floors.Length == 0) { return null; }
            Bounds box;
            float low;
            bool still;
            if (!ThingBox(it, out box, out low, out still)) { return null; }
            Vector3 center = box.center;
            float bottom = box.min.y;
            // RaycastAll returns hits in no set order, so they are sorted nearest first. A thing
            // whose first solid support is something other than terrain is already resting on
            // something and is not moved; no solid hit at all lets it go on.
            RaycastHit[] below = Physics.RaycastAll(new Vector3(center.x, bottom + 0.05f, center.z), Vector3.down, 3f, -1, QueryTriggerInteraction.Collide);
            Array.Sort(below, (x, y) => x.distance.CompareTo(y.distance));
            foreach (RaycastHit hit in below)
            {
                if (hit.collider == null || Mine(hit.collider, it) || !Solid(hit.collider)) { continue; }
                if (hit.collider is TerrainCollider) { break; }
                return null;
            }
            float floorY = float.MaxValue;
            // This ray runs from 2 m above the bottom down to 0.025 m above it, so only a floor
            // above the thing's bottom is found. Surfaces steeper than a normal y of 0.6 are
            // ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(center.x, bottom + 2f, center.z), Vector3.down, 1.975f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.isTrigger || hit.normal.y < 0.6f) { continue; }
                // The lowest hit that belongs to one of the house's floor roots is taken as the
                // floor.
                if (UnderAny(hit.collider.transform, floors) && hit.point.y < floorY) { floorY = hit.point.y; }
            }
            if (floorY == float.MaxValue) { return null; }
            float under = floorY - bottom;
            if (!SurelyUnder(it, under, still, floorY)) { return null; }
            string seat;
            float up = KeptLand(it, box, center, floorY, 1.3f, out seat) + 0.005f - low;
            if (up <= 0f || up > 3.5f) { return null; }
            MoveThing(it, Vector3.up * up);
            return "'" + it.name + "'" + (it.nailed ? " (nailed)" : "") + " lay " + under.ToString("F2") + " m under its floor, on the ground beneath it - set on " + (seat ?? "the floor") + ", " + up.ToString("F2") + " m up.";
        }

        private static bool UnderAny(Transform t, Transform[] roots)
        {
            foreach (Transform root in roots) { if (root != null && t.IsChildOf(root)) { return true; } }
            return false;
        }

        private static bool Mine(Collider c, ShipItem it)
        {
            // Colliders of the thing itself or of its item rigidbody never count as support.
            if (c.transform.IsChildOf(it.transform)) { return true; }
            ItemRigidbody body = it.itemRigidbodyC;
            return body != null && c.transform.IsChildOf(body.transform);
        }

        private static bool Solid(Collider c)
        {
            if (c == null || c is CharacterController || c.gameObject.layer == 5) { return false; }
            ShipItem item = c.GetComponent<ShipItem>();
            // A trigger counts as solid only when it is a ship item that nobody holds.
            if (c.isTrigger) { return item != null && item.held == null; }
            // The player's own colliders never count.
            if (Refs.charController != null && c.transform.IsChildOf(Refs.charController.transform)) { return false; }
            ItemRigidbody body = c.GetComponentInParent<ItemRigidbody>();
            if (body != null)
            {
                ShipItem owner = body.GetShipItem();
                // A collider under an item rigidbody is solid only if that rigidbody's ship item
                // exists and is not held.
                return owner != null && owner.held == null;
            }
            return true;
        }
    }
}
