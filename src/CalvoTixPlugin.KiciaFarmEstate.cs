/*
 * Builds and runs a farm estate on the Kicia Bay island: a lumber yard with lumber plots and
 * orange orchards, a sawmill, a barn and a house that can be bought. KiciaFarmTick drives
 * everything from a repeating call. It waits for the island to load and for the player to be near,
 * then builds a frame under the island with BuildKiciaFarm and tries the sawmill once. After that
 * it runs the barn, house and islet ticks, follows the island's scenery root to refresh the farm
 * manager, and retries hiding the lumber stacks. KiciaItems finds and measures the game's log and
 * lumber goods. KiciaPlace and KiciaFree use those sizes to pick free slots for claimed goods on
 * the stacking ground. BindKiciaHouse and EnsureKiciaEstate give the house a config entry and then
 * a save-table entry with a purchase board. Most of this state lives in shared fields, such as
 * _kiciaFarm, _kiciaFrame and _kiciaScenery, which BuildKiciaFarm resets whenever it rebuilds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TamarackIsland;

namespace CalvoTix
{
    public partial class CalvoTixPlugin
    {
        // The Kicia Bay farm book's help pages.
        private string KiciaGuide(int page) {
            // The fees are worked out before the switch so every page quotes the current config
            // values. Only pages 2 and 4 put them in the text.
            int logFee = PlantFee(LogLine, 0);
            int orchardFee = PlantFee(6, 3);
            int fertCost = FertCost(6, 3);
            switch (page) {
            case 0:
                return "The lumber yard at Kicia Bay sells three lumber plots and two orange orchards. Buy a plot and set it to work, and what it gives comes into the yard's store for you to claim and carry to market. All of it is done from this book: choose a plot on the left to see it and work it.";
            case 1:
                return "A lumber plot costs " + PlotPrice(0).ToString() + " Gold Lions and an orange orchard " + PlotPrice(3).ToString() + ", here or at the plot's sign. A plot you buy is yours for good. Land is paid in Gold Lions; the work on it in " + LocalName + ". The woods are never clear cut: mature trees are taken and more are planted in rotation, so the trees stand as you see them.";
            case 2:
                return "Tend a plot to start a rotation. The fee - " + logFee.ToString() + " " + LocalName + " for a lumber plot, " + orchardFee.ToString() + " for an orchard - pays the hands. A lumber plot gives one bundle of logs in " + GrowDaysOf(LogLine).ToString() + " days, the same for all three, whatever the season. An orchard bears in " + GrowDaysOf(6).ToString() + " days: " + _yield.Value.ToString() + " crates, more or fewer by the season. While a plot works you can pay ahead for the next rotation; it starts by itself when this one comes in, even while you are away at sea.";
            // There is no case for page 3, so it falls to the default like any page past 6.
            case 4:
                return "Fertilizer is for the orange orchards. Each level adds a crate to the harvest, up to 3 levels, and costs " + fertCost.ToString() + " " + LocalName + ". It is used up by the harvest. Standing timber takes none.";
            case 5:
                return "What a plot gives comes into the yard's store. The store holds 2 harvests a plot; with that many waiting the plot waits too. Logs never spoil in the store. Oranges keep " + _keepDays.Value.ToString() + " days and then spoil. Claimed logs are set out on the stacking ground south of the awnings; claimed oranges before the barn by the orange grove. The barn is for sale: things left in it are kept for you.";
            case 6:
                return "The woods and the orchards keep their trees: no seed is sown in them. The house garden on the small island is a field. Sweet potatoes, Kicia Bay's own crop, need no seed there: open their seed page and sow the garden, or choose Change crop on the garden's page. A crop from another island needs its seed: buy a crate from that island's farm manager, sail it here and carry it within " + Mathf.RoundToInt(HandInReach).ToString() + " m of the man with the work book in the lumber yard. He takes it, and this book gets " + Mathf.Max(1, _seedChanges.Value).ToString() + " field changes to that crop for the house garden. The sweet potato seed on his table (about " + LocalPrice(_seedPrice.Value).ToString() + " " + LocalName + " a crate) is Kicia Bay seed, for farms on other islands. THE SAW stands under the middle awning. Carry a bundle of logs to it, hold it and use it on the saw. The water wheel turns, the blade works, and " + Mathf.Clamp(_kiciaLumber.Value, 1, 4).ToString() + " bundles of lumber are set out on the stacking ground south of the awnings. Logs claimed from this book are sawn free: their fees are paid. Any other bundle of logs costs " + Mathf.Max(0, _kiciaSawFee.Value).ToString() + " " + LocalName + " to saw.";
            default:
                return null;
            }
        }

        /// <summary>
        /// Finds the island's transform by its scene path first. If that fails, it falls back to
        /// the game's island table, but only when that entry's name contains "shipyard", in any
        /// case. Any exception in the fallback is swallowed and gives null.
        /// </summary>
        private Transform KiciaIslandObject() {
            GameObject found = GameObject.Find(KiciaIslandPath);
            if (found != null) return found.transform;
            try {
                if (Refs.islands != null && KiciaIsland < Refs.islands.Length && Refs.islands[KiciaIsland] != null
                    && Refs.islands[KiciaIsland].name.IndexOf("shipyard", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Refs.islands[KiciaIsland];
            } catch (Exception) {
            }
            return null;
        }

        // The island's scenery root in a loaded scene, within 60 m of the island across the water.
        private GameObject KiciaSceneryObject(Transform isl) {
            if (isl == null) return null;
            for (int s = 0; s < SceneManager.sceneCount; s++) {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects()) {
                    // A root must carry exactly the scenery name and be active in the hierarchy.
                    // Inactive copies are skipped, not returned.
                    if (root == null || root.name != KiciaSceneryName || !root.activeInHierarchy) continue;
                    IslandSceneryScene marker = root.GetComponent<IslandSceneryScene>();
                    // A root without the marker component is still accepted. Only a marker that
                    // names a different island rejects it.
                    if (marker != null && marker.parentIslandIndex != KiciaIsland) continue;
                    Vector3 off = root.transform.position - isl.position;
                    // The distance is measured on the horizontal plane alone, so height never
                    // matters. A root 40 m east and 30 m north is 50 m off and is taken; one at 48
                    // m and 36 m is 60 m off and is not.
                    if (new Vector2(off.x, off.z).magnitude < 60f) return root;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns early at each stage that is not ready yet, so the work spreads over many calls:
        /// the farm build, then the sawmill, the barn, the house, the islet, the scenery and the
        /// stack hiding.
        /// </summary>
        private void KiciaFarmTick() {
            if (!_farm.Value || _kiciaFarm == null) return;
            if (_kiciaFarm.farmGo == null) {
                // The Due check with 10 limits how often a build of the missing farm is attempted.
                if (!AlveLia.IslandLoad.Due(ref _kiciaBuildTry, ref _kiciaBuildSeen, KiciaIsland, 10f)) return;
                Transform island = KiciaIslandObject();
                if (island == null) return;
                if (!AlveLia.IslandLoad.Near(island)) return;
                Terrain terr = island.GetComponentInChildren<Terrain>();
                if (terr == null) return;
                // When no build turn is granted, _kiciaBuildTry is cleared before leaving. It is
                // the only field besides the Due check that this path changes.
                if (!AlveLia.IslandLoad.BuildTurn()) { _kiciaBuildTry = 0f; return; }
                FortMaterials(island);
                BuildKiciaFarm(island, terr);
            }
            // From here on, the farm needs both the frame built above and the terrain that Farm
            // stored.
            if (_kiciaFrame == null || _kiciaFarm.terr == null) return;
            if (!AlveLia.IslandLoad.Near(_kiciaFrame)) return;
            // The sawmill is tried once per frame build. BuildKiciaFarm clears _kiciaMillTried, so
            // a rebuilt frame gets one more attempt.
            if (!_kiciaMillTried) {
                if (!AlveLia.IslandLoad.BuildTurn()) return;
                _kiciaMillTried = true;
                // A missing config entry counts as switched on. Only an entry that exists and is
                // false skips the mill.
                if (_kiciaSawOn != null && !_kiciaSawOn.Value) {
                    base.Logger.LogInfo("CalvoTix: Kicia Bay's sawmill is switched off (F1 > Kicia Bay farm) - the yard stays as the game has it.");
                } else {
                    try {
                        base.Logger.LogInfo("CalvoTix: Kicia Bay's sawmill built - " + BuildKiciaSawmill(_kiciaFrame, _kiciaFarm.terr));
                    } catch (Exception e) {
                        // On a failure the half-built mill is detached, destroyed and forgotten.
                        // The flag is already set, so it is not retried until the next frame
                        // build.
                        if (_kiciaMill != null) {
                            _kiciaMill.transform.SetParent(null, false);
                            UnityEngine.Object.Destroy(_kiciaMill);
                        }
                        _kiciaMill = null;
                        _kiciaSaw = null;
                        base.Logger.LogWarning("CalvoTix: building Kicia Bay's sawmill - " + e.Message + " - the yard stays as the game has it.\n" + e.StackTrace);
                    }
                }
            }
            // The barn only gets scenery that is still active. A true result ends this tick before
            // the house, islet and scenery steps run.
            if (KiciaBarnTick(_kiciaScenery != null && _kiciaScenery.activeInHierarchy ? _kiciaScenery : null)) return;
            try {
                KiciaHomeTick();
            } catch (Exception e) {
                // The house and the islet share one counter. It rises on every failure, logged or
                // not, so house warnings stop after four failures in total and islet warnings
                // after six, counting both kinds.
                if (_kiciaNotes++ < 4)
                    base.Logger.LogWarning("CalvoTix: Kicia Bay's house - " + e.Message + "\n" + e.StackTrace);
            }
            try {
                KiciaIsletTick();
            } catch (Exception e) {
                if (_kiciaNotes++ < 6)
                    base.Logger.LogWarning("CalvoTix: Kicia Bay's house islet - " + e.Message + "\n" + e.StackTrace);
            }
            // The cached scenery is kept while it is active. Otherwise the search runs near the
            // frame's parent, which is the island.
            GameObject scenery = _kiciaScenery != null && _kiciaScenery.activeInHierarchy
                ? _kiciaScenery : KiciaSceneryObject(_kiciaFrame.parent);
            // A cached scenery that is now inactive, with no replacement found, is kept as it is
            // and the tick stops. The manager is then not reset each time the town unloads.
            if (scenery == null && _kiciaScenery != null) return;
            // Adopting a new root waits for a build turn. Dropping to nothing happens only once
            // the cached object has been destroyed, and it goes through at once.
            if (scenery != _kiciaScenery) {
                if (scenery != null && !AlveLia.IslandLoad.BuildTurn()) return;
                _kiciaScenery = scenery;
                _kiciaFarm.managerDone = false;
                if (scenery != null) {
                    try {
                        KiciaSceneryCame(scenery.transform);
                    } catch (Exception e) {
                        base.Logger.LogWarning("CalvoTix: Kicia Bay's town - " + e.Message + "\n" + e.StackTrace);
                    }
                }
            }
            if (scenery == null) return;
            FarmManager(_kiciaFarm, scenery);
            // Hiding is retried while tries remain and the time set in _kiciaHideAgain has passed,
            // each attempt on its own build turn.
            if (_kiciaHideTries > 0 && Time.time > _kiciaHideAgain && AlveLia.IslandLoad.BuildTurn()) {
                try {
                    string hidden = KiciaHide(scenery.transform);
                    // The result is logged only when the try count is zero after the call.
                    if (_kiciaHideTries == 0)
                        base.Logger.LogInfo("CalvoTix: Kicia Bay -" + hidden);
                } catch (Exception e) {
                    // Any exception ends the retries for good, until BuildKiciaFarm sets the count
                    // to zero again.
                    _kiciaHideTries = 0;
                    base.Logger.LogWarning("CalvoTix: putting away Kicia Bay's lumber stacks - " + e.Message);
                }
            }
        }

        // The farm's frame is a child of the island, unscaled and unturned, so the game takes it when the island goes.
        private void BuildKiciaFarm(Transform island, Terrain terr) {
            // An earlier frame of the same name is detached before Destroy, because Unity destroys
            // at the end of the frame and a later Find would still see it.
            Transform old = island.Find(KiciaFrameName);
            if (old != null) {
                old.SetParent(null, false);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            Transform fr = new GameObject(KiciaFrameName).transform;
            fr.SetParent(island, false);
            Vector3 ls = island.lossyScale;
            // Each axis gets the inverse of the island's world scale, with the divisor kept at
            // 0.001 or more. An island scaled 2 gives 0.5, so frame units are metres.
            fr.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
            fr.rotation = Quaternion.identity;
            fr.position = island.position;
            _kiciaFrame = fr;
            // Everything cached from the old frame is cleared here: house, barn, scenery, mill and
            // hide tries. Nothing then points into the destroyed frame.
            KiciaHomeReset();
            KiciaBarnReset();
            _kiciaScenery = null;
            _kiciaMillTried = false;
            _kiciaMill = null;
            _kiciaSaw = null;
            _kiciaHideTries = 0;
            // KiciaItems runs before Farm, so Lines[LogLine].crate already holds the found log
            // item when the farm is set up.
            string items = KiciaItems();
            Farm(_kiciaFarm, fr, terr, _farmSh, _farmTimber, _farmBoards);
            // Each plot's signs array is read in steps of three, using only the first two values
            // as frame x and z. The check i + 2 < Length drops a trailing incomplete group. Grass
            // is cleared within 1 m of each sign.
            OnSite(_kiciaFarm, () => {
                int cleared = 0;
                foreach (Plot plot in KiciaPlots) {
                    for (int i = 0; i + 2 < plot.signs.Length; i += 3)
                        cleared += ClearGrassAround(terr, fr.TransformPoint(new Vector3(plot.signs[i], 0f, plot.signs[i + 1])), 1f);
                }
                base.Logger.LogInfo("CalvoTix: the Kicia Bay farm built - " + KiciaPlots.Length.ToString()
                    + " plots (three lumber plots, the trees left as they are; two orange orchards), " + cleared.ToString()
                    + " tuft(s) of grass cleared at the signs; the frame at " + fr.position.ToString()
                    + " (island scale " + ls.x.ToString() + ", turned " + island.eulerAngles.y.ToString("F0")
                    + " degrees; the ground's corner at " + fr.InverseTransformPoint(terr.transform.position).ToString("F1")
                    + " in it - the survey has (-253.0, -21.0, -353.0)); the yard's ground under the manager's table "
                    + FrameGround(terr, fr, KiciaYard[0], KiciaYard[1]).ToString("F2")
                    + " m over the sea (measured 1.36), under the stacking ground "
                    + FrameGround(terr, fr, KiciaPad[0], KiciaPad[1]).ToString("F2") + "; " + items);
            });
            // The frame is joined to the island-load bookkeeping with false as its second
            // argument.
            AlveLia.IslandLoad.Join(fr.gameObject, false);
        }

        // Finds the game's log and lumber goods and measures how they lie.
        private string KiciaItems() {
            // With no prefab directory nothing is set, so the log and lumber fields keep whatever
            // values they had.
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return "the game's item list was not there to check the log and lumber bundles.";
            int logs = KiciaItem(dir, LogItem, "logs");
            int lumber = KiciaItem(dir, LumberItem, "lumber");
            string note = "";
            if (logs >= 0) {
                _kLogItem = logs;
                // The found log index becomes the lumber plots' harvest item, replacing what the
                // line held before.
                Lines[LogLine].crate = logs;
                Vector3 size;
                Quaternion lay;
                float lift;
                // A bundle is flagged if the measured lay is more than 2 degrees from no turn at
                // all. That means its mesh does not already lie with its longest side along z and
                // its thinnest side up.
                if (KiciaMeasure(dir[logs], out size, out lay, out lift)) {
                    _kLogSize = size;
                    _kLogLift = lift;
                    note += "logs are the game's '" + dir[logs].name + "' (item " + logs.ToString() + "), a bundle "
                        + size.x.ToString("F2") + " m across, " + size.y.ToString("F2") + " high and " + size.z.ToString("F2")
                        + " long (measured 1.05, 0.75, 5.10)"
                        + (Quaternion.Angle(lay, Quaternion.identity) > 2f ? " - BUT IT DOES NOT LIE FLAT AS MEASURED: a claimed bundle may fall over as it is set out" : "")
                        + "; ";
                } else {
                    note += "logs are the game's '" + dir[logs].name + "' (item " + logs.ToString() + "), not measured; ";
                }
            } else {
                _kLogItem = -1;
                note += "NO TRADE GOOD NAMED 'logs' IN THE GAME'S ITEMS - the lumber plots' harvest comes as item " + Lines[LogLine].crate.ToString() + " whatever it is, and the saw takes nothing; ";
                base.Logger.LogWarning("CalvoTix: Kicia Bay - no trade good named 'logs' was found in the game's item list (item " + LogItem.ToString() + " was read from the game's files as 'logs').");
            }
            if (lumber >= 0) {
                _kLumItem = lumber;
                Vector3 size;
                Quaternion lay;
                float lift;
                if (KiciaMeasure(dir[lumber], out size, out lay, out lift)) {
                    _kLumSize = size;
                    _kLumLift = lift;
                    // Only lumber keeps its lay rotation. For logs, only the size and lift are
                    // stored.
                    _kLumLay = lay;
                    note += "lumber is '" + dir[lumber].name + "' (item " + lumber.ToString() + "), " + size.x.ToString("F2") + " by "
                        + size.y.ToString("F2") + " by " + size.z.ToString("F2") + " m laid flat (measured 0.68, 0.42, 3.49).";
                } else {
                    note += "lumber is '" + dir[lumber].name + "' (item " + lumber.ToString() + "), not measured.";
                }
            } else {
                _kLumItem = -1;
                note += "NO TRADE GOOD NAMED 'lumber' IN THE GAME'S ITEMS - the saw makes nothing.";
                base.Logger.LogWarning("CalvoTix: Kicia Bay - no trade good named 'lumber' was found in the game's item list (item " + LumberItem.ToString() + " was read from the game's files as 'lumber').");
            }
            return note;
        }

        // The expected index if it holds a good of that name, else the first that does.
        private static int KiciaItem(GameObject[] dir, int want, string name) {
            // A match must be in range, not null, and have a Good component plus a ShipItem whose
            // name equals the wanted name, ignoring case.
            Func<int, bool> matches = k => {
                if (k < 0 || k >= dir.Length || dir[k] == null || dir[k].GetComponent<Good>() == null) return false;
                ShipItem item = dir[k].GetComponent<ShipItem>();
                return item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase);
            };
            // The expected index wins when it matches. Otherwise the first match in a scan capped
            // at 32000 entries is used, and -1 if there is none.
            if (matches(want)) return want;
            for (int k = 0; k < dir.Length && k < 32000; k++) {
                if (matches(k)) return k;
            }
            return -1;
        }

        // Lays a prefab's mesh with its thinnest side up and its longest along z.
        private static bool KiciaMeasure(GameObject prefab, out Vector3 size, out Quaternion lay, out float lift) {
            // These defaults are what the caller gets when the method returns false.
            size = Vector3.one;
            lay = Quaternion.identity;
            lift = 0.5f;
            MeshFilter filter = prefab != null ? prefab.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null) return false;
            Bounds bounds = filter.sharedMesh.bounds;
            Vector3 scale = prefab.transform.localScale;
            // The half extents are scaled by the prefab's local scale. Abs keeps a negative scale
            // from giving negative sizes.
            float[] half = new float[] {
                Mathf.Abs(bounds.extents.x * scale.x), Mathf.Abs(bounds.extents.y * scale.y), Mathf.Abs(bounds.extents.z * scale.z) };
            Vector3 centre = Vector3.Scale(bounds.center, scale);
            int thin = 0;
            int longest = 0;
            // Strict comparisons mean ties keep the lower axis, so a perfect cube gives thin and
            // longest both 0.
            for (int axis = 1; axis < 3; axis++) {
                if (half[axis] < half[thin]) thin = axis;
                if (half[axis] > half[longest]) longest = axis;
            }
            // The measurement fails for a cube, where no axis stands out, or when the longest half
            // extent is under 0.05 m.
            if (thin == longest || half[longest] < 0.05f) return false;
            // The axis indices 0, 1 and 2 add up to 3, so the one left over is the middle axis.
            int middle = 3 - thin - longest;
            Vector3[] axes = new Vector3[] { Vector3.right, Vector3.up, Vector3.forward };
            // LookRotation turns z onto the longest axis and y onto the thinnest, and the inverse
            // lays the mesh that way. Half extents of 0.525, 0.375 and 2.55 give thin y and
            // longest z, no turn, and a size of 1.05, 0.75 and 5.10.
            lay = Quaternion.Inverse(Quaternion.LookRotation(axes[longest], axes[thin]));
            size = new Vector3(2f * half[middle], 2f * half[thin], 2f * half[longest]);
            // With the pivot set at ground plus this lift, the bottom of the laid mesh sits
            // 0.15 above the ground. For a bundle 0.75 high with its centre on the pivot, that
            // is 0.15 + 0.375.
            lift = 0.15f + half[thin] - (lay * centre).y;
            return true;
        }

        private bool KiciaPlace(HashSet<int> used, out Vector3 pos) {
            if (_slotFor == 6) {
                bool inBarn;
                if (KiciaBarnPlace(used, out pos, out inBarn)) {
                    _kiciaFarm.padText = KiciaBarnText;
                    return true;
                }
                // When the barn is in use but full, the method fails rather than spilling oranges
                // onto the yard.
                if (inBarn) {
                    _kiciaFarm.padText = KiciaBarnText;
                    return false;
                }
            }
            _kiciaFarm.padText = KiciaYardText;
            // Logs use their measured size and lift. Anything else uses the crate size and a fixed
            // lift of 0.7.
            bool logs = _slotFor == LogLine;
            // Logs and crates share one used set, so crate slots are offset by 1000 to
            // keep their keys apart from the log slots, which start at 0.
            return KiciaFree(logs ? _kLogSize : KiciaCrateSize, used, logs ? 0 : 1000, logs ? _kLogLift : 0.7f, null, out pos);
        }

        // A free slot on the stacking ground: a grid of the item's size over the pad, skipping slots taken or blocked by items.
        private bool KiciaFree(Vector3 size, HashSet<int> used, int key, float lift, ShipItem ignore, out Vector3 pos) {
            pos = Vector3.zero;
            if (_kiciaFarm == null) return false;
            Transform pad = _kiciaFarm.pad;
            Terrain terr = _kiciaFarm.terr;
            if (pad == null || terr == null) return false;
            // The grid fits the item plus a 0.22 m gap into a 4.02 by 13.3 m pad. Logs of 1.05 by
            // 5.10 give floor(4.02 / 1.27) = 3 columns and floor(13.3 / 5.32) = 2 rows, so six
            // slots.
            int rows = Mathf.FloorToInt(13.3f / (size.z + 0.22f));
            int cols = Mathf.FloorToInt(4.02f / (size.x + 0.22f));
            if (rows < 1 || cols < 1) return false;
            ItemRigidbody ignoreBody = null;
            try {
                // If the ignored item's body cannot be read, the item is still skipped by its
                // ShipItem match below.
                if (ignore != null) ignoreBody = ignore.GetItemRigidbody();
            } catch (Exception) {
            }
            for (int slot = 0; slot < rows * cols; slot++) {
                if (used.Contains(key + slot)) continue;
                int row = slot / cols;
                int col = slot % cols;
                // Slots are centred on the pad's origin in its own space, numbered across each row
                // before moving to the next row.
                Vector3 spot = pad.TransformPoint(new Vector3((col - (cols - 1) * 0.5f) * (size.x + 0.22f), 0f, (row - (rows - 1) * 0.5f) * (size.z + 0.22f)));
                // SampleHeight is relative to the terrain, so the terrain's world height is added.
                float ground = terr.SampleHeight(spot) + terr.transform.position.y;
                bool blocked = false;
                // The test box is the item's size, turned with the pad and raised 0.1 m above the
                // ground. It checks all layers and ignores triggers.
                foreach (Collider hit in Physics.OverlapBox(new Vector3(spot.x, ground + 0.1f + size.y * 0.5f, spot.z), size * 0.5f, pad.rotation, -1, QueryTriggerInteraction.Ignore)) {
                    if (hit == null) continue;
                    ShipItem item = hit.GetComponentInParent<ShipItem>();
                    ItemRigidbody body = hit.GetComponent<ItemRigidbody>();
                    // The item being placed is not counted as blocking its own slot.
                    if (ignore != null && (item == ignore || (body != null && body == ignoreBody))) continue;
                    // Only items or item bodies block a slot. Terrain, buildings and other
                    // colliders do not.
                    if (item != null || body != null) {
                        blocked = true;
                        break;
                    }
                }
                if (!blocked) {
                    // The slot is claimed in the caller's set, so later calls with the same set
                    // skip it.
                    used.Add(key + slot);
                    pos = new Vector3(spot.x, ground + lift, spot.z);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the garden's rectangle beside the house, turned by the house's yaw, as four
        /// corners in x, z pairs.
        /// </summary>
        private static float[] KiciaGardenPoly() {
            Vector2[] corners = TurnedRect(KiciaHouseX, KiciaHouseZ, KiciaHouseYaw, -2.85f, 2.85f, 12.6f, 17.1f);
            return new float[] { corners[0].x, corners[0].y, corners[1].x, corners[1].y, corners[2].x, corners[2].y, corners[3].x, corners[3].y };
        }

        /// <summary>
        /// A rectangle of zero size gives a single point. Its first corner and 315 make the sign
        /// entry in the three-value layout that plot signs use.
        /// </summary>
        private static float[] KiciaGardenSign() {
            Vector2[] corners = TurnedRect(KiciaHouseX, KiciaHouseZ, KiciaHouseYaw, 3.3f, 3.3f, 12.2f, 12.2f);
            return new float[] { corners[0].x, corners[0].y, 315f };
        }

        /// <summary>
        /// The garden counts only when the current site is this exact farm object, compared by
        /// reference, and the plot is number 5.
        /// </summary>
        private bool IsKiciaGarden(int plot) {
            return _kiciaFarm != null && (object)_site == (object)_kiciaFarm && plot == 5;
        }

        private bool KiciaHouseOwned {
            get { return _kHouse != null && _kHouse.Bought; }
        }

        /// <summary>
        /// Only binds config and describes the house. Its save entry and game object come later, in
        /// EnsureKiciaEstate.
        /// </summary>
        private void BindKiciaHouse() {
            _kiciaSale = base.Config.Bind<bool>("Kicia Bay farm", "House for sale", true, "The house on the small island west of Kicia Bay's lumber yard can be bought like a house: a for sale board on its front door, the doors shut until it is paid; once yours, things left in it are saved there, and its garden is yours. Off: its doors open to anyone (what was stored in it is kept).");
            _kHouse = new MaleficEstate {
                name = "Sailwind Farming (Kicia Bay house)",
                what = "the house",
                place = "Kicia Bay",
                sale = _kiciaSale,
                y0 = 0.5f,
                y1 = 11f,
                price = base.Config.Bind<int>("Kicia Bay farm", "House price in gold", 300,
                    new ConfigDescription("What the board on the house's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))),
                number = AlveLia.SaveBlock.Adopted(base.Config, "Kicia Bay farm", "House save number", 236, "house", "the Kicia Bay house", null)
            };
            // The house volume is a turned rectangle 11.3 by 11 m about the house. y0 and y1 give
            // its height range when HouseVolume builds it.
            _kHouse.volume = TurnedRect(KiciaHouseX, KiciaHouseZ, KiciaHouseYaw, -5.65f, 5.65f, -5.5f, 5.5f);
        }

        // Gives the house its save entry so it can be bought and keeps what is left in it.
        internal void EnsureKiciaEstate() {
            MaleficEstate estate = _kHouse;
            // Runs once per game: an estate that has its object, or that is marked dead, is never
            // worked on again.
            if (estate == null || SaveLoadManager.instance == null || estate.go != null || estate.dead) return;
            Transform island = KiciaIslandObject();
            if (island == null) return;
            SaveableObject[] objects = SaveLoadManager.instance.GetCurrentObjects();
            int number = estate.number.Value;
            // Number 0, negative numbers and numbers past the table's end are all refused.
            if (objects == null || number <= 0 || number >= objects.Length) {
                base.Logger.LogWarning("CalvoTix: the save table has " + (objects == null ? 0 : objects.Length).ToString()
                    + " places; number " + number.ToString() + " is outside it - the house at Kicia Bay cannot be saved.");
                estate.dead = true;
                return;
            }
            // Save numbers 241 to 246 are refused outright.
            if (number >= 241 && number <= 246) {
                base.Logger.LogWarning("CalvoTix: save number " + number.ToString() + " is one of 241 to 246, kept for ships' parts moved off the game's houses' numbers - the house at Kicia Bay is NOT for sale. Choose a number outside them in F1 > Kicia Bay farm and restart.");
                estate.dead = true;
                return;
            }
            // && binds tighter than ||, so this checks the two other numbers separately, each only
            // if it is bound.
            bool taken = _saveNumber != null && number == _saveNumber.Value || _barnNumber != null && number == _barnNumber.Value;
            foreach (MaleficEstate other in new MaleficEstate[] { _mHouse, _mBarn, _fHouse, _fBarn, _sHouse, _sBarnW, _sBarnE }) {
                if (other != null && other.number != null && number == other.number.Value) taken = true;
            }
            if (taken) {
                base.Logger.LogWarning("CalvoTix: save number " + number.ToString() + " is set for another of this mod's buildings too - the house at Kicia Bay is NOT for sale. Give it its own number in F1 > Kicia Bay farm and restart.");
                estate.dead = true;
                return;
            }
            // The number must still be free in the save table. Otherwise the house is marked dead
            // rather than taking another object's slot.
            if (objects[number] != null) {
                base.Logger.LogWarning("CalvoTix: save number " + number.ToString() + " is already held by '" + objects[number].name + "' - the house at Kicia Bay is NOT for sale. Choose another number in F1 > Kicia Bay farm and restart.");
                estate.dead = true;
                return;
            }
            GameObject go = null;
            try {
                go = new GameObject(estate.name);
                // The object stays inactive while its components are added, so Unity runs their
                // Awake only once it is activated, after setup is complete.
                go.SetActive(false);
                go.transform.SetParent(island, false);
                Vector3 ls = island.lossyScale;
                // The same inverse-scale frame as the farm's, so the volume's metres are not
                // stretched by the island's scale.
                go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                go.transform.rotation = Quaternion.identity;
                go.transform.position = island.position;
                try {
                    // Setting an undefined tag throws. That is caught, and the house is set up
                    // without it.
                    go.tag = "House";
                } catch (Exception e) {
                    base.Logger.LogWarning("CalvoTix: the 'House' tag - " + e.Message + " (things left in the house at Kicia Bay will not be kept).");
                }
                SaveableObject saveable = go.AddComponent<SaveableObject>();
                saveable.sceneIndex = number;
                // The save entry keeps its object where it is built here rather than moving it on
                // load.
                saveable.dontLoadPosition = true;
                PurchasableBoat purchase = go.AddComponent<PurchasableBoat>();
                purchase.price = estate.price.Value;
                purchase.isHouse = true;
                GameObject saleUi = new GameObject(estate.what + " sale");
                saleUi.transform.SetParent(go.transform, false);
                saleUi.SetActive(false);
                purchase.RegisterUI(saleUi);
                BoatLocalItems localItems = go.AddComponent<BoatLocalItems>();
                localItems.debugDisableAutoCache = true;
                localItems.houseParentIsland = -1;
                HouseVolume(go, estate.what + " volume", estate.volume, estate.y0, estate.y1);
                go.SetActive(true);
                estate.go = go;
                estate.so = saveable;
                estate.pb = purchase;
                estate.li = localItems;
                // Checks whether the save table now shows this saveable at its number and logs
                // what it finds there if not.
                base.Logger.LogInfo("CalvoTix: the house at Kicia Bay holds save number " + number.ToString() + " (price " + purchase.price.ToString() + " gold)"
                    + (objects[number] == saveable ? "." : " - but the table shows '" + (objects[number] == null ? "nothing" : objects[number].name) + "' there."));
            } catch (Exception e) {
                // Any failure marks the estate dead and destroys the half-built object, so it is
                // not retried.
                estate.dead = true;
                if (go != null) {
                    go.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(go);
                }
                base.Logger.LogWarning("CalvoTix: making the Kicia Bay house's save entry - " + e.Message + " - it is not for sale this game.\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Drops the cached house and garden-bed objects and the estate's building and sign links,
        /// so nothing points into a frame that BuildKiciaFarm has replaced. _kiciaBedsCrop is set
        /// to -2 and the house timer to 0.
        /// </summary>
        private void KiciaHomeReset() {
            _kiciaHouseGo = null;
            _kiciaBedsGo = null;
            _kiciaBedsCrop = -2;
            _kiciaHouseTry = 0f;
            if (_kHouse != null) {
                _kHouse.building = null;
                _kHouse.sign = null;
            }
        }
    }
}
