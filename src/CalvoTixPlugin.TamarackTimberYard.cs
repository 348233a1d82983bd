/*
 * Runs a timber yard on an island in the game world, alongside its sawmill. Each tick first runs
 * the saw and then, when the farm options are on and the island is near, builds the yard once. The
 * build creates a world-aligned frame, sets the manager's table from the office, sets the stacking
 * pad from a camp marker or from fixed coordinates, and hands the rest to the shared Farm builder.
 * The manager figure is made on later, paced ticks and retried up to six times. Claimed goods are
 * set out on a grid over the pad. Saw settings are bound from config, taken over once from another
 * settings file, and moved to newer fees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        // Looks for a flat, upward-facing triangle in a ring around the centre,
        // near the floor height, and takes its UV rectangle as a plank.
        private void SnPlankFrom(Mesh m, Vector3[] fv, Vector2[] uv, Material mat, Vector2 cA, float fl) {
            // fv and uv are indexed by the mesh's triangle indices, so they must hold one entry
            // per vertex of m.
            int[] tris = m.triangles;
            // The loop ends as soon as _snHavePlank is true, so the first fitting triangle wins.
            // If a plank is already held on entry, nothing is scanned.
            for (int t = 0; t + 2 < tris.Length && !_snHavePlank; t += 3) {
                Vector3 p0 = fv[tris[t]];
                Vector3 p1 = fv[tris[t + 1]];
                Vector3 p2 = fv[tris[t + 2]];
                Vector3 mid = (p0 + p1 + p2) / 3f;
                // The cross product's direction follows the winding order. A near-zero length
                // means the triangle is degenerate, and it is skipped so Normalize never acts on a
                // zero vector.
                Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
                if (normal.sqrMagnitude < 1e-10f) {
                    continue;
                }
                normal.Normalize();
                // The distance is horizontal only: cA holds the centre's x and z, with cA.y
                // compared to mid.z. For example, mid (5, 0, 4) and cA (1, 1) give 4 and 3, so a
                // distance of 5, inside the kept band.
                float dist = new Vector2(mid.x - cA.x, mid.z - cA.y).magnitude;
                // Kept: faces within about 25 degrees of straight up, 3.5 to 8 from the centre,
                // from 0.5 below the floor to 0.15 above it.
                if (normal.y < 0.9f || dist < 3.5f || dist > 8f || mid.y < fl - 0.5f || mid.y > fl + 0.15f) {
                    continue;
                }
                Vector3[] corners = { p0, p1, p2 };
                Vector2[] cornerUv = { uv[tris[t]], uv[tris[t + 1]], uv[tris[t + 2]] };
                // Edge i runs from corner i to corner i+1 (wrapping to 0). Its index is kept so
                // the same edge can be read in UV space below.
                int longest = 0;
                float longestLen = 0f;
                for (int i = 0; i < 3; i++) {
                    float len = (corners[(i + 1) % 3] - corners[i]).magnitude;
                    if (len > longestLen) {
                        longestLen = len;
                        longest = i;
                    }
                }
                // Triangles whose longest edge is under 0.6 are too small to be a plank and are
                // passed over.
                if (longestLen < 0.6f) {
                    continue;
                }
                // The grain follows the longest world edge's UV direction. For example, along
                // (0.3, 0.05) moves more in U, so _snPlankAlongU becomes true.
                Vector2 along = cornerUv[(longest + 1) % 3] - cornerUv[longest];
                // The plank rectangle is the UV bounding box of the three corners.
                _snPlank = Rect.MinMaxRect(
                    Mathf.Min(cornerUv[0].x, Mathf.Min(cornerUv[1].x, cornerUv[2].x)),
                    Mathf.Min(cornerUv[0].y, Mathf.Min(cornerUv[1].y, cornerUv[2].y)),
                    Mathf.Max(cornerUv[0].x, Mathf.Max(cornerUv[1].x, cornerUv[2].x)),
                    Mathf.Max(cornerUv[0].y, Mathf.Max(cornerUv[1].y, cornerUv[2].y)));
                _snPlankAlongU = Mathf.Abs(along.x) >= Mathf.Abs(along.y);
                _snPlankMat = mat;
                // A zero-width or zero-height rectangle does not count. The loop then continues,
                // and a later triangle overwrites the rectangle, grain and material set here.
                _snHavePlank = _snPlank.width > 1e-05f && _snPlank.height > 1e-05f;
            }
        }

        /// <summary>
        /// Builds the site's description. The pad coordinates from TkPadAt are only starting
        /// values: BuildTkFarm replaces them when the camp has its marker. Claimed goods are placed
        /// through TkPlace.
        /// </summary>
        private FarmSite MakeTkSite() {
            FarmSite site = new FarmSite(TkPlots) {
                name = "Tamarack",
                key = "SailwindFarming.tamarack.farm",
                goName = TkFarmName,
                sceneryName = null,
                island = -1,
                coin = 2,
                blurbs = TkBlurbs,
                bookName = "Tamarack work book",
                plain = true,
                padApart = true,
                padX = TkPadAt[0],
                padZ = TkPadAt[1],
                padYaw = TkPadAt[2],
                padText = "on the stacking ground east of the saw",
                signScale = 2f,
                signPale = true
            };
            site.native[LogLine] = true;
            site.place = new PlaceFinder(TkPlace);
            return site;
        }

        private void BindTamarack() {
            // The value is read when the island is built, so changing it in play has no effect
            // until restart.
            _tkOn = Config.Bind<bool>("Tamarack farm", "Tamarack timber plots", true, "The five timber plots in the woods of Tamarack Island, the work manager with his work book at the back of the camp's trade office, and the stacking ground east of the saw where claimed logs are set out. Needs the Tamarack camp of Tamarack Island & Dalkey Reef. The days to grow a bundle and the fee to tend a plot are Kicia Bay farm's (paid here in Aestrin Crowns). Read when the island is built: restart after changing it.");
            // Saw settings are bound in the same section before TkSawHook runs, so the entries
            // exist when it is called.
            BindTamarackSaw("Tamarack farm");
            TkSawHook();
        }

        /// <summary>
        /// Returns the guide page for index i, or null past the last page (6). The fee is worked
        /// out once from PlantFee(LogLine, 0) and used only on page 2.
        /// </summary>
        private string TkGuide(int i) {
            int fee = PlantFee(LogLine, 0);
            switch (i) {
                case 0:
                    return "The timber yard at Tamarack sells five timber plots in the island's woods. Buy a plot and set it to work, and what it gives comes into the yard's store for you to claim and carry to market. All of it is done from this book: choose a plot on the left to see it and work it.";
                case 1:
                    return "A timber plot costs " + PlotPrice(0).ToString() + " Gold Lions, here or at the plot's sign. A plot you buy is yours for good. Land is paid in Gold Lions; the work on it in " + LocalName + ". The woods are never clear cut: mature trees are taken and more are planted in rotation, so the trees stand as you see them.";
                case 2:
                    return "Tend a plot to start a rotation. The fee - " + fee.ToString() + " " + LocalName + " - pays the hands. A timber plot gives one bundle of logs in " + GrowDaysOf(LogLine).ToString() + " days, the same for all five, whatever the season. While a plot works you can pay ahead for the next rotation; it starts by itself when this one comes in, even while you are away at sea.";
                case 3:
                    return "Timber is felled all year. The season makes no difference to a timber plot: its bundle of logs is the same whenever it is tended. Today's date is shown at the top of every page all the same.";
                case 4:
                    return "No fertilizer is used here. Standing timber takes none: a timber plot gives its one bundle of logs whatever is done.";
                case 5:
                    return "What a plot gives comes into the yard's store. The store holds 2 harvests a plot; with that many waiting the plot waits too. Logs never spoil in the store. Claimed logs are set out " + (_tkFarm != null ? _tkFarm.padText : "on the stacking ground") + "; what does not fit there waits in the store.";
                case 6: {
                    // A value of 0 for bundles and -1 for the fee mean the entries are not bound
                    // yet, and the text falls back to general wording. Bound values are clamped:
                    // the bundle count to 1..4, and a negative fee to 0, which reads as sawn free.
                    // For example, a fee of 250 gives "costs 250".
                    int bundles = _tsLumber != null ? Mathf.Clamp(_tsLumber.Value, 1, 4) : 0;
                    int sawFee = _tsSawFee != null ? Mathf.Max(0, _tsSawFee.Value) : -1;
                    return "Nothing is sown here: the woods keep their trees, and no seed is sold or taken in. THE SAW stands under the log pavilion in the middle of the camp. Carry a bundle of logs to it, hold it and use it on the saw. The water wheel turns, the blade works, and "
                        + (bundles > 0 ? bundles.ToString() + (bundles == 1 ? " bundle" : " bundles") : "bundles")
                        + " of lumber are set out at its west end. Logs claimed from this book are sawn free: their fees are paid. "
                        + (sawFee == 0 ? "Any other bundle of logs is sawn free too."
                            : sawFee > 0 ? "Any other bundle of logs costs " + sawFee.ToString() + " " + LocalName + " to saw."
                            : "Any other bundle of logs costs a fee in " + LocalName + " to saw.");
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// The sawmill ticks even when the farm itself is off. Its exceptions are caught so the
        /// farm code below still runs. Warnings are capped by _tkNotes, a counter shared with the
        /// manager's warnings, so only the first four are logged.
        /// </summary>
        private void TamarackFarmTick() {
            try {
                TsTick();
            } catch (Exception e) {
                if (_tkNotes++ < 4) {
                    Logger.LogWarning("Merchant Landholdings: the Tamarack sawmill - " + e.Message + "\n" + e.StackTrace);
                }
            }
            // Nothing more is done unless the master farm option is on, the site exists, and the
            // Tamarack option is bound and on.
            if (!_farm.Value || _tkFarm == null || _tkOn == null || !_tkOn.Value) {
                return;
            }
            // A null farmGo means the yard was never built or its object was destroyed. Any
            // manager and owned objects left over are freed first, so a rebuild starts empty.
            if (_tkFarm.farmGo == null) {
                TkFreeOwn();
                GameObject island = GameObject.Find("_shifting world/Dalkey Island (Martello Tower)");
                if (island == null) {
                    return;
                }
                IslandHorizon horizon = IslandLoad.HorizonOf(island.transform);
                // Build attempts are paced through IslandLoad.Due with a 10f interval. _tkBuildTry
                // and _tkBuildSeen carry its state from one tick to the next.
                if (!IslandLoad.Due(ref _tkBuildTry, ref _tkBuildSeen, horizon, 10f)) {
                    return;
                }
                if (!IslandLoad.Near(horizon)) {
                    return;
                }
                Transform office = island.transform.Find("Tamarack camp (Martello Tower)/office (Tamarack camp)");
                if (office == null) {
                    // The pacing field is reset to 0 here and when BuildTurn declines. A missing
                    // terrain leaves it as Due set it.
                    _tkBuildTry = 0f;
                    return;
                }
                Terrain terr = island.GetComponentInChildren<Terrain>(true);
                if (terr == null) {
                    return;
                }
                if (!IslandLoad.BuildTurn()) {
                    _tkBuildTry = 0f;
                    return;
                }
                // Materials are prepared from the island before the yard is built on it.
                FortMaterials(island.transform);
                BuildTkFarm(island.transform, terr, office);
            }
            // The manager is only tried once the frame and the terrain exist and the frame is
            // near.
            if (_tkFrame == null || _tkFarm.terr == null) {
                return;
            }
            if (!IslandLoad.Near(_tkFrame)) {
                return;
            }
            TkManager();
        }

        private void BuildTkFarm(Transform root, Terrain terr, Transform office) {
            // An earlier frame is detached before Destroy, because Unity destroys at the end of
            // the frame. Without the detach, root.Find could still return the old frame until
            // then.
            Transform old = root.Find(TkFrameName);
            if (old != null) {
                old.SetParent(null, false);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            TkFreeOwn();
            Transform frame = new GameObject(TkFrameName).transform;
            frame.SetParent(root, false);
            Vector3 scale = root.lossyScale;
            // Dividing by the island's lossy scale makes frame units world units, and the 0.001
            // floor avoids dividing by zero. An island scale of 2 gives a frame scale of 0.5.
            frame.localScale = new Vector3(1f / Mathf.Max(0.001f, scale.x), 1f / Mathf.Max(0.001f, scale.y), 1f / Mathf.Max(0.001f, scale.z));
            // With identity rotation at the root's position, the frame's x and z are world east
            // and north, as the log reports them.
            frame.rotation = Quaternion.identity;
            frame.position = root.position;
            _tkFrame = frame;
            // Manager state is cleared so TkManager starts its tries over for this new yard.
            _tkFarm.managerDone = false;
            _tkManagerTry = 0f;
            _tkManagerTries = 0;
            Quaternion officeTurn = Quaternion.Inverse(frame.rotation) * office.rotation;
            // The office-local point (0, TkFloor, TkTableZ) is carried into frame coordinates. Its
            // y becomes the table's floor height below.
            Vector3 table = frame.InverseTransformPoint(office.TransformPoint(new Vector3(0f, TkFloor, TkTableZ)));
            _tkFarm.yardX = table.x;
            _tkFarm.yardZ = table.z;
            // The table faces opposite the office, with the yaw wrapped into 0..360. An office yaw
            // of 270 gives 450, which wraps to 90.
            _tkFarm.yardYaw = Mathf.Repeat(officeTurn.eulerAngles.y + 180f, 360f);
            Transform marker = root.Find("Tamarack camp (Martello Tower)/stacking ground (Tamarack camp)");
            string padFrom;
            if (marker != null) {
                Vector3 at = frame.InverseTransformPoint(marker.position);
                _tkFarm.padX = at.x;
                _tkFarm.padZ = at.z;
                Quaternion markerTurn = Quaternion.Inverse(frame.rotation) * marker.rotation;
                // The marker's yaw is used as it is, with no 180-degree turn, unlike the table's.
                _tkFarm.padYaw = Mathf.Repeat(markerTurn.eulerAngles.y, 360f);
                padFrom = "the camp's marker";
            } else {
                _tkFarm.padX = TkPadAt[0];
                _tkFarm.padZ = TkPadAt[1];
                _tkFarm.padYaw = TkPadAt[2];
                padFrom = "the camp's layout - THE CAMP HAS NO 'stacking ground (Tamarack camp)' (an older Martello Tower?): the ground there may not be cleared";
                Logger.LogWarning("Sailwind Farming: Tamarack - no 'Tamarack camp (Martello Tower)/stacking ground (Tamarack camp)' under the island; claimed logs are set out at E " + TkPadAt[0].ToString() + " N " + TkPadAt[1].ToString() + " (the camp's layout).");
            }
            // The items text is taken before Farm runs and is used only in the log line.
            string items = KiciaItems();
            // Farm builds the yard into the frame. If it leaves farmGo null, the build stops here,
            // and the frame is never joined to the island's loading.
            Farm(_tkFarm, frame, terr, _farmSh, _farmTimber, _farmBoards);
            if (_tkFarm.farmGo == null) {
                return;
            }
            // The bubble's x is changed in _bubbleBase as well as on the transform, so code that
            // restores from the stored base keeps the new offset.
            if (_tkFarm.speech != null && _bubbleBase.ContainsKey(_tkFarm.speech)) {
                Vector3 bubble = _bubbleBase[_tkFarm.speech];
                bubble.x = -0.45f;
                _bubbleBase[_tkFarm.speech] = bubble;
                _tkFarm.speech.transform.localPosition = bubble;
            }
            Transform farm = _tkFarm.farmGo.transform;
            // The ground height Farm chose is kept for the log before the yard is lifted to the
            // table's floor height.
            float groundY = farm.localPosition.y;
            farm.localPosition = new Vector3(_tkFarm.yardX, table.y, _tkFarm.yardZ);
            string floorNote = "";
            if (_tkFarm.managerAt != null) {
                Vector3 man = _tkFarm.managerAt.position;
                // The floor under the man is found by ChFloorAt, starting from the terrain height
                // there. It is used only in the log text.
                float floor = ChFloorAt(man, terr.SampleHeight(man) + terr.transform.position.y);
                floorNote = ", a ray finds the floor at " + (floor - frame.position.y).ToString("F2") + " where the man stands";
            }
            // The object is deactivated so it vanishes this frame, because Destroy is deferred.
            // The field is then cleared so no later code touches it.
            if (_tkFarm.seedArea != null) {
                _tkFarm.seedArea.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_tkFarm.seedArea.gameObject);
                _tkFarm.seedArea = null;
            }
            int tufts = 0;
            foreach (Plot plot in TkPlots) {
                // Signs are stored as triples, of which only the first two values, x and z in the
                // frame, are used here. A signs array of 6 gives two signs, each cleared in a
                // radius of 1.
                for (int i = 0; i + 2 < plot.signs.Length; i += 3) {
                    tufts += ClearGrassAround(terr, frame.TransformPoint(new Vector3(plot.signs[i], 0f, plot.signs[i + 1])), 1f);
                }
            }
            Vector3 farmInOffice = office.InverseTransformPoint(farm.position);
            Vector3 manInOffice = _tkFarm.managerAt != null ? office.InverseTransformPoint(_tkFarm.managerAt.position) : Vector3.zero;
            Logger.LogInfo("Sailwind Farming: the Tamarack timber yard built - " + TkPlots.Length.ToString()
                + " timber plots (the trees left as they are), " + tufts.ToString()
                + " tuft(s) of grass cleared at the signs; the frame at " + frame.position.ToString()
                + " (island scale " + scale.x.ToString()
                + ", turned " + root.eulerAngles.y.ToString("F0")
                + " degrees; the ground's corner at " + frame.InverseTransformPoint(terr.transform.position).ToString("F1")
                + " in it); the manager's table at E " + _tkFarm.yardX.ToString("F2")
                + " N " + _tkFarm.yardZ.ToString("F2")
                + " turned " + _tkFarm.yardYaw.ToString("F0")
                + " (in the office " + farmInOffice.ToString("F2")
                + ", the man at " + manInOffice.ToString("F2")
                + "), on the floor at " + table.y.ToString("F2")
                + " m over the island's origin (the ground there " + groundY.ToString("F2")
                + floorNote
                + "); the stacking ground at E " + _tkFarm.padX.ToString("F2")
                + " N " + _tkFarm.padZ.ToString("F2")
                + " along " + _tkFarm.padYaw.ToString("F0")
                + " degrees, from " + padFrom
                + ", its ground " + FrameGround(terr, frame, _tkFarm.padX, _tkFarm.padZ).ToString("F2")
                + "; " + items);
            // The frame is joined to island loading only after a successful build.
            IslandLoad.Join(frame.gameObject, false);
        }

        private void TkManager() {
            FarmSite site = _tkFarm;
            // Once managerDone is set, by success or after the last failed try, no more attempts
            // are made.
            if (site.managerDone || site.farmGo == null || site.managerAt == null) {
                return;
            }
            // Paced like the yard build, with its own timing fields and the frame's horizon.
            if (!IslandLoad.Due(ref _tkManagerTry, ref _tkManagerSeen, IslandLoad.HorizonOf(_tkFrame), 10f)) {
                return;
            }
            if (!IslandLoad.BuildTurn()) {
                _tkManagerTry = 0f;
                return;
            }
            string note;
            GameObject manager;
            try {
                // Objects Make creates are recorded in _tkOwn, so TkFreeOwn can remove them when
                // the yard is rebuilt.
                manager = GameKeepers.Make(site.managerAt, "Tamarack work manager", Vector3.zero, 0f, GameKeepers.KiciaManager, _tkOwn, out note);
            } catch (Exception e) {
                manager = null;
                note = "could not be made - " + e.Message;
                // A half-made figure left under managerAt is removed, so the next try does not
                // stack a second one.
                Transform left = site.managerAt.Find("Tamarack work manager");
                if (left != null) {
                    left.SetParent(null, false);
                    UnityEngine.Object.Destroy(left.gameObject);
                }
            }
            if (manager == null) {
                // After six failed tries the site is marked done and works without a manager.
                _tkManagerTries++;
                if (_tkManagerTries >= 6) {
                    site.managerDone = true;
                }
                if (_tkNotes++ < 4) {
                    Logger.LogWarning("Sailwind Farming: the Tamarack work manager - " + note + (site.managerDone ? " - given up: the table and the book work without him." : " - trying again."));
                }
                return;
            }
            // The site is marked done before the part clean-up, so a failure there does not cause
            // a second manager to be made.
            site.managerDone = true;
            try {
                // The allowed part names are the manager's own parts together with the uniform's.
                HashSet<string> worn = new HashSet<string>(GameKeepers.KiciaManager.parts);
                foreach (string part in GameKeepers.Uniform) {
                    worn.Add(part);
                }
                HashSet<string> seen = new HashSet<string>();
                int cleared = 0;
                foreach (SkinnedMeshRenderer body in manager.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                    if (body == null) {
                        continue;
                    }
                    string partName = body.gameObject.name;
                    // Only "Chr_" parts without "(Tamarack" in their name are checked. A part is
                    // removed if it is not allowed, or if its name was already seen: two "Chr_"
                    // parts with the same allowed name keep only the first. DestroyImmediate
                    // removes them before the tricorn is added.
                    if (partName.StartsWith("Chr_", StringComparison.Ordinal) && partName.IndexOf("(Tamarack", StringComparison.Ordinal) < 0) {
                        if (!worn.Contains(partName) || !seen.Add(partName)) {
                            UnityEngine.Object.DestroyImmediate(body.gameObject);
                            cleared++;
                        }
                    }
                }
                if (cleared > 0) {
                    Logger.LogInfo("Merchant Landholdings: the Tamarack work manager - " + cleared.ToString() + " unworn parts of the game's figure cleared before his tricorn.");
                }
            } catch (Exception e) {
                if (_tkNotes++ < 4) {
                    Logger.LogWarning("Merchant Landholdings: clearing the Tamarack work manager's unworn parts - " + e.Message);
                }
            }
            try {
                // A failure here is ignored: the manager still stands, just without the tricorn.
                TkApi.Tricorn(manager.transform);
            } catch (Exception) {
            }
            // The click target is an invisible child, 0.9 by 1.9 by 0.9, centred 0.95 up on the
            // world-button layer.
            GameObject ask = new GameObject("ask the manager");
            ask.transform.SetParent(manager.transform, false);
            ask.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            ask.AddComponent<MeshFilter>();
            ask.AddComponent<MeshRenderer>().enabled = false;
            ask.layer = WorldButtonLayer();
            ask.AddComponent<BoxCollider>().size = new Vector3(0.9f, 1.9f, 0.9f);
            OutpostButton button = ask.AddComponent<OutpostButton>();
            button.description = "Ask about the farm";
            // The lambda captures this site object, so clicks keep acting on it even if _tkFarm
            // later points elsewhere.
            button.click = () => {
                site.blurb++;
                site.blurbShown = -1;
            };
            // The figure is activated only after the clean-up, the tricorn and the click target
            // are in place.
            manager.SetActive(true);
            site.manager = manager;
            Logger.LogInfo("Sailwind Farming: the Tamarack work manager stands behind his table with the work book - " + note + "; click him and he explains the timber plots piece by piece.");
        }

        private void TkFreeOwn() {
            // The manager is deactivated at once, because Destroy only takes effect at the end of
            // the frame.
            if (_tkFarm != null && _tkFarm.manager != null) {
                _tkFarm.manager.SetActive(false);
                UnityEngine.Object.Destroy(_tkFarm.manager);
                _tkFarm.manager = null;
            }
            if (_tkOwn.Count == 0) {
                return;
            }
            // Entries already destroyed compare equal to null under Unity's rules and are skipped.
            // The list is emptied afterwards, so each object is destroyed at most once.
            foreach (UnityEngine.Object own in _tkOwn) {
                if (own != null) {
                    UnityEngine.Object.Destroy(own);
                }
            }
            _tkOwn.Clear();
        }

        private bool TkPlace(HashSet<int> used, out Vector3 pos) {
            // _slotFor, the line being set out, decides whether a log or a crate slot is sought.
            bool isLog = _slotFor == LogLine;
            // Logs and crates use different sizes and lifts. Their slot numbers are offset by
            // different keys (0 and 1000) so both kinds can share one `used` set.
            return TkFree(isLog ? _kLogSize : KiciaCrateSize, used, isLog ? 0 : 1000, isLog ? _kLogLift : 0.7f, null, out pos);
        }

        /// <summary>
        /// Finds the first free slot on a grid over the pad for an item of the given size. It
        /// records the slot in used and returns its world position lifted by lift, or false when
        /// there is no pad, no terrain or no room.
        /// </summary>
        private bool TkFree(Vector3 size, HashSet<int> used, int key, float lift, ShipItem ignore, out Vector3 pos) {
            pos = Vector3.zero;
            if (_tkFarm == null) {
                return false;
            }
            Transform pad = _tkFarm.pad;
            Terrain terr = _tkFarm.terr;
            if (pad == null || terr == null) {
                return false;
            }
            // Items sit 0.22 apart inside a 13.32 by 4.02 area. A size of (0.5, _, 1.0) gives
            // floor(13.32 / 1.22) = 10 rows and floor(4.02 / 0.72) = 5 columns, so 50 slots.
            int rows = Mathf.FloorToInt(13.32f / (size.z + 0.22f));
            int cols = Mathf.FloorToInt(4.02f / (size.x + 0.22f));
            if (rows < 1 || cols < 1) {
                return false;
            }
            // ignore is an item that must not block its own slot. Its rigidbody is looked up too,
            // because the rigidbody can be hit as a separate collider.
            ItemRigidbody ignoreBody = null;
            try {
                if (ignore != null) {
                    ignoreBody = ignore.GetItemRigidbody();
                }
            } catch (Exception) {
            }
            for (int slot = 0; slot < rows * cols; slot++) {
                if (used.Contains(key + slot)) {
                    continue;
                }
                // Slots run row by row and are centred on the pad. With 5 columns, column 0 sits
                // at (0 - 2) × 0.72 = -1.44 along the pad's x.
                int row = slot / cols;
                int col = slot % cols;
                Vector3 at = pad.TransformPoint(new Vector3((col - (cols - 1) * 0.5f) * (size.x + 0.22f), 0f, (row - (rows - 1) * 0.5f) * (size.z + 0.22f)));
                // The height comes from the terrain alone, so a floor or deck over the pad is not
                // taken into account.
                float ground = terr.SampleHeight(at) + terr.transform.position.y;
                bool taken = false;
                // The test box has the item's full size, sits 0.1 above the ground and turns with
                // the pad. All layers are tested and triggers are skipped. Only colliders
                // belonging to items or item bodies mark a slot as taken, so terrain and scenery
                // never do.
                foreach (Collider hit in Physics.OverlapBox(new Vector3(at.x, ground + 0.1f + size.y * 0.5f, at.z), size * 0.5f, pad.rotation, -1, QueryTriggerInteraction.Ignore)) {
                    if (hit == null) {
                        continue;
                    }
                    ShipItem item = hit.GetComponentInParent<ShipItem>();
                    ItemRigidbody body = hit.GetComponent<ItemRigidbody>();
                    if (ignore != null && (item == ignore || (body != null && body == ignoreBody))) {
                        continue;
                    }
                    if (item != null || body != null) {
                        taken = true;
                        break;
                    }
                }
                if (!taken) {
                    // The slot is recorded at once, with its kind's key added, so the next call in
                    // the same pass picks another slot before this item is actually placed.
                    used.Add(key + slot);
                    pos = new Vector3(at.x, ground + lift, at.z);
                    return true;
                }
            }
            return false;
        }

        private void BindTamarackSaw(string section) {
            bool hadFee = false;
            try {
                // The file is checked before any Bind, because binding adds the key. A missing key
                // marks the first run with this section, and only then are settings taken over.
                hadFee = CfgSection(Config.ConfigFilePath, section).ContainsKey("Fee to saw a bought bundle of logs");
            } catch (Exception) {
            }
            _tsLumber = Config.Bind<int>(section, "Lumber bundles from a bundle of logs", 2, new ConfigDescription("What the Tamarack camp's saw makes of one bundle of logs (as Kicia Bay's).", new AcceptableValueRange<int>(1, 4)));
            _tsSawFee = Config.Bind<int>(section, "Fee to saw a bought bundle of logs", 250, new ConfigDescription("What the Tamarack camp's saw asks for a bundle of logs that was bought, in Aestrin Crowns (Kicia Bay's rule: logs grown on your own timber plots - at Kicia Bay, Chronos or Tamarack - are sawn free, their fees paid already). 0: no fee.", new AcceptableValueRange<int>(0, 100000)));
            // feeList records how far stored saw fees have already been moved, so each move is
            // done once.
            ConfigEntry<int> feeList = Config.Bind<int>(section, "Saw fee list", 0, "Internal: which saw fee older settings were moved to (1 = 19 Nov 2026: 4000 to 500 Crowns; 2 = 25 Nov 2026: 500 to 250 Crowns). Leave it.");
            if (!hadFee) {
                try {
                    TsTakeOver(feeList);
                } catch (Exception e) {
                    Logger.LogWarning("Merchant Landholdings: the Tamarack saw's settings could not be taken over from the Tamarack mod's file - " + e.Message + " - the defaults stand.");
                }
            }
            try {
                // Which old fees are passed to MoveSawFee depends on the recorded step: below 1,
                // both earlier fees are passed, otherwise only 500. The target step is 2.
                MoveSawFee(_tsSawFee, feeList, 2, "the Tamarack saw", "Aestrin Crowns", feeList.Value < 1 ? new int[] { 4000, 500 } : new int[] { 500 });
            } catch (Exception e) {
                Logger.LogWarning("Merchant Landholdings: the saw fee's move - " + e.Message);
            }
        }

        private void TsTakeOver(ConfigEntry<int> list) {
            string path = Path.Combine(Paths.ConfigPath, "com.alsatra.sailwind.martellotower.cfg");
            if (!File.Exists(path)) {
                Logger.LogInfo("Merchant Landholdings: the Tamarack saw's settings - no Tamarack settings file (" + path + ") to take them over from: the defaults (2 bundles, " + _tsSawFee.DefaultValue + " Crowns).");
                return;
            }
            // Each value is taken only if it parses and lies in the range the bound entry accepts.
            // Setting Value writes it through to this plugin's own entry.
            Dictionary<string, string> values = CfgSection(path, TkCampSection);
            List<string> taken = new List<string>();
            string text;
            int number;
            if (values.TryGetValue("Lumber bundles from a bundle of logs", out text) && int.TryParse(text, out number) && number >= 1 && number <= 4) {
                _tsLumber.Value = number;
                taken.Add(number.ToString() + " lumber bundle(s) a bundle of logs");
            }
            if (values.TryGetValue("Fee to saw a bought bundle of logs", out text) && int.TryParse(text, out number) && number >= 0 && number <= 100000) {
                _tsSawFee.Value = number;
                taken.Add("a fee of " + number.ToString() + " Crowns");
            }
            // The list step is taken so fee moves already done under the other file are not
            // repeated.
            if (values.TryGetValue("Saw fee list", out text) && int.TryParse(text, out number) && number >= 0) {
                list.Value = number;
                taken.Add("the fee list " + number.ToString());
            }
            Logger.LogInfo("Merchant Landholdings: the Tamarack saw's settings taken over once from the Tamarack mod's file: " + (taken.Count == 0 ? "none were there - the defaults stand" : string.Join(", ", taken.ToArray())) + " (F1 'Tamarack farm' from now on).");
        }

        /// <summary>
        /// Reads one section of an INI-style file into a dictionary. A missing path or file gives
        /// an empty one. Section names match case-sensitively, and a key repeated later overwrites
        /// the earlier value.
        /// </summary>
        private static Dictionary<string, string> CfgSection(string path, string section) {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                return values;
            }
            string current = null;
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                // Blank lines and lines starting with "#" are skipped.
                if (line.Length == 0 || line.StartsWith("#")) {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    current = line.Substring(1, line.Length - 2).Trim();
                } else if (current == section) {
                    int eq = line.IndexOf('=');
                    // eq > 0 rejects lines with no "=" or starting with it. "Fee = 250" gives the
                    // key "Fee" with the value "250".
                    if (eq > 0) {
                        values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            return values;
        }
    }
}
