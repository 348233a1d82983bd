/*
 * Builds and runs the farm on one island. ChronosFarmTick is called over and over. On its build
 * ticks it waits until the island is loaded and near, then makes the frame, the farm and its
 * ground work. On a later tick it builds the saw. From then on each tick tends the garden, follows
 * the town's scenery root and runs the house and farm manager against that root. BuildChFarm
 * resets the shared _ch* fields that the tick reads afterwards. ChGardenSoil paints terrain
 * alphamaps inside a frame-local polygon, ChPlace, ChFree and ChFloorAt find free spots on the
 * stacking ground by overlap tests, and BuildChronosSaw assembles the saw's meshes, colliders and
 * moving sash and wheel.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The town's scenery root: an active, loaded root object whose name holds both "chronos"
        // and the scenery word, belonging to island 25 (or to no island) and within 60 m of it.
        private GameObject ChSceneryObject(Transform isl)
        {
            // A null island returns null before any scene is scanned.
            if (isl == null)
                return null;
            // Every loaded scene's roots are scanned in order and the first root that passes all
            // tests is returned, so scene and root order decide between two candidates.
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded)
                    continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null || !root.activeInHierarchy)
                        continue;
                    if (root.name.IndexOf("chronos", StringComparison.OrdinalIgnoreCase) < 0
                        || root.name.IndexOf(FeySceneryName, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // A root with no IslandSceneryScene component is accepted on its name and
                    // distance alone.
                    IslandSceneryScene scenery = root.GetComponent<IslandSceneryScene>();
                    if (scenery != null && scenery.parentIslandIndex != ChIsland)
                        continue;
                    // Only horizontal distance counts: an offset of (30, 200, 40) gives 50 m and
                    // passes, despite the 200 m height.
                    Vector3 off = root.transform.position - isl.position;
                    if (new Vector2(off.x, off.z).magnitude < 60f)
                        return root;
                }
            }
            return null;
        }

        private void ChronosFarmTick()
        {
            // A null _chOn means there is no Chronos-specific toggle, so only the general farm
            // switch and the farm record gate the tick.
            if (!_farm.Value || _chFarm == null || (_chOn != null && !_chOn.Value))
                return;

            // Build phase: every path in this branch returns, so nothing below runs on a tick that
            // tries to build.
            if (_chFarm.farmGo == null)
            {
                // The two failure paths below (no terrain, no build turn) zero _chBuildTry before
                // returning, while failures of the island and nearness checks leave it as Due set
                // it.
                if (!AlveLia.IslandLoad.Due(ref _chBuildTry, ref _chBuildSeen, ChIsland, 10f))
                    return;
                Transform island = ChIslandObject();
                if (island == null)
                    return;
                if (!AlveLia.IslandLoad.Near(island))
                    return;
                // The terrain may appear after the island object does; without it the tick ends
                // and the build is tried again later.
                Terrain terr = island.GetComponentInChildren<Terrain>();
                if (terr == null)
                {
                    _chBuildTry = 0f;
                    return;
                }
                // BuildTurn is consulted last, after every cheaper check has passed.
                if (!AlveLia.IslandLoad.BuildTurn())
                {
                    _chBuildTry = 0f;
                    return;
                }
                // Materials are prepared first because BuildChFarm hands _farmSh, _farmTimber and
                // _farmBoards to Farm.
                FortMaterials(island);
                BuildChFarm(island, terr);
                // The new frame is joined to IslandLoad and the tick returns, so the saw waits for
                // a later tick.
                if (_chFrame != null)
                    AlveLia.IslandLoad.Join(_chFrame.gameObject, false);
                return;
            }

            // Nothing after the build runs until both the frame and the farm's terrain exist.
            if (_chFrame == null || _chFarm.terr == null)
                return;

            // Saw phase: the flag is set before building, so a throw is logged once instead of
            // being retried every tick; BuildChFarm clears the flag for each new build.
            if (!_chSawTried)
            {
                if (!AlveLia.IslandLoad.Near(ChIsland) || !AlveLia.IslandLoad.BuildTurn())
                    return;
                _chSawTried = true;
                try
                {
                    // BuildChronosSaw returns a description that only goes into this log line.
                    Logger.LogInfo("Sailwind Farming: Chronos's saw built - " + BuildChronosSaw(_chFrame, _chFarm.terr));
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Sailwind Farming: building Chronos's saw - " + e.Message + "\n" + e.StackTrace);
                }
                return;
            }

            // Garden upkeep runs on every tick after the saw phase, even while the town scenery is
            // absent.
            OnSite(_chFarm, new Action(ChGardenFields));

            // A cached root that is still active is reused without a search; otherwise the search
            // runs around the frame's parent, the island.
            GameObject scenery = _chScenery != null && _chScenery.activeInHierarchy
                ? _chScenery
                : ChSceneryObject(_chFrame.parent);
            // If the cached root went inactive and no replacement is found, the tick ends with
            // _chScenery kept, so the house is neither hidden nor reset. The change test below
            // therefore sees a null root only when none was ever cached.
            if (scenery == null && _chScenery != null)
                return;
            // On any change of root, managerDone is cleared so FarmManager starts afresh against
            // the new one.
            if (scenery != _chScenery)
            {
                _chScenery = scenery;
                _chFarm.managerDone = false;
                if (scenery != null)
                {
                    try
                    {
                        ChronosSceneryCame(scenery.transform);
                    }
                    catch (Exception e)
                    {
                        // Town and house warnings share _chNotes: town errors log while it is
                        // under 4, house errors while under 6. After four town failures, only two
                        // more house warnings appear.
                        if (_chNotes++ < 4)
                            Logger.LogWarning("Sailwind Farming: Chronos's town - " + e.Message);
                    }
                }
            }

            // Called on every tick that gets this far, so the house follows whether a scenery root
            // is present.
            ChronosHomeShow(scenery != null);
            if (scenery == null)
                return;
            // A throwing house tick is logged within the cap and does not stop FarmManager from
            // running below.
            try
            {
                ChronosHomeTick(scenery);
            }
            catch (Exception e)
            {
                if (_chNotes++ < 6)
                    Logger.LogWarning("Sailwind Farming: Chronos's house - " + e.Message + "\n" + e.StackTrace);
            }
            FarmManager(_chFarm, scenery);
        }

        private void BuildChFarm(Transform island, Terrain terr)
        {
            // Destroy takes effect only at the end of the frame, so the old frame is detached
            // first, which takes it out of the island's hierarchy at once.
            Transform old = island.Find(ChFrameName);
            if (old != null)
            {
                old.SetParent(null, false);
                Object.Destroy(old.gameObject);
            }

            // The frame is scale 1 and unrotated whatever the island's own scale and turn.
            Transform frame = new GameObject(ChFrameName).transform;
            frame.SetParent(island, false);
            // With an island lossy scale of (2, 2, 2) the frame's local scale is 0.5, giving world
            // scale 1; the 0.001 floor prevents a divide by zero on a flattened axis.
            Vector3 islandScale = island.lossyScale;
            frame.localScale = new Vector3(
                1f / Mathf.Max(0.001f, islandScale.x),
                1f / Mathf.Max(0.001f, islandScale.y),
                1f / Mathf.Max(0.001f, islandScale.z));
            frame.rotation = Quaternion.identity;
            frame.position = island.position;

            // Per-build state is reset so later ticks rebuild the saw, search for the scenery
            // again and start the house over.
            _chFrame = frame;
            _chScenery = null;
            _chSawTried = false;
            _chSaw = null;
            _chShownCrop = null;
            _chFieldGo.Clear();
            ChronosHomeReset();

            try
            {
                // The terrain data is kept in _chGround, and ChLevel's report is logged before the
                // garden alters the ground.
                _chGround = terr.terrainData;
                Logger.LogInfo("Sailwind Farming: the Chronos house's ground (before the garden is made) - " + ChLevel(terr));
            }
            catch (Exception e)
            {
                Logger.LogWarning("Sailwind Farming: levelling the Chronos house's ground - " + e.Message + "\n" + e.StackTrace);
            }

            // KiciaItems runs before Farm, and its text ends the summary log line below.
            string items = KiciaItems();
            Farm(_chFarm, frame, terr, _farmSh, _farmTimber, _farmBoards);

            int books = 0;
            // Inactive buttons are included. Each work-book button opens a book filtered to
            // indexes below 4 or from 7 up, so 4, 5 and 6 are left out.
            foreach (OutpostButton button in frame.GetComponentsInChildren<OutpostButton>(true))
            {
                if (button != null && button.description != null
                    && button.description.IndexOf("Chronos work book", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    button.click = () => OpenBookOnly(_chFarm, i => i < 4 || i >= 7);
                    books++;
                }
            }
            // A missing book only logs a warning; the build goes on.
            if (books == 0)
                Logger.LogWarning("Sailwind Farming: the Chronos work book was not found - it lists the house garden too.");

            int cleared = 0;
            foreach (Plot plot in ChPlots)
            {
                // Signs are read as triples of which only the first two (frame x and z) are used.
                // With 7 entries, n runs 0 and 3, and the trailing partial triple at 6 is skipped.
                for (int n = 0; n + 2 < plot.signs.Length; n += 3)
                    cleared += ClearGrassAround(terr, frame.TransformPoint(new Vector3(plot.signs[n], 0f, plot.signs[n + 1])), 1f);
            }

            // Diagnostic only: the ground heights under the table, the saw and the stacking ground
            // are sampled through the frame for the log.
            Logger.LogInfo(
                "Sailwind Farming: the Chronos farm built - four lumber plots and the house's three garden plots; the frame at "
                + frame.position.ToString()
                + " (island scale " + islandScale.x.ToString()
                + ", turned " + island.eulerAngles.y.ToString("F0")
                + " degrees; the ground's corner at " + frame.InverseTransformPoint(terr.transform.position).ToString("F1")
                + " in it); the ground under the manager's table " + FrameGround(terr, frame, ChYard[0], ChYard[1]).ToString("F2")
                + ", under the saw " + FrameGround(terr, frame, ChSawAt[0], ChSawAt[1]).ToString("F2")
                + ", under the stacking ground " + FrameGround(terr, frame, ChPad[0], ChPad[1]).ToString("F2")
                + "; " + cleared.ToString()
                + " tuft(s) of grass cleared at the signs; "
                + items);
        }

        // Paints garden earth into the ground inside the polygon (frame-local x/z), fading in over
        // its outer half metre; returns the number of alphamap cells painted.
        private int ChGardenSoil(Terrain terr, Transform fr, Vector2[] poly)
        {
            TerrainData data = terr.terrainData;
            Material ridges = CropMat("ridges");
            Texture2D pic = ridges != null ? ridges.mainTexture as Texture2D : null;
            // GroundPaintOn yields the index of the earth layer, using the ridges crop texture or
            // else a generated mottled brown. A negative index means no layer could be had, and
            // nothing is painted.
            int earth = GroundPaintOn(terr, "Sailwind Farming garden earth",
                () => pic != null ? pic : Mottled(128, new Color32(92, 66, 44, 255), 9f, 6, 7711, 0.03f), 1.3f);
            if (earth < 0)
                return 0;

            Vector3 origin = terr.transform.position;
            // The terrain's world size includes its transform scale, so alphamap cells are
            // measured in world metres.
            Vector3 size = Vector3.Scale(data.size, terr.transform.lossyScale);

            // The polygon's bounding box in frame coordinates limits the alphamap block that is
            // read.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2 pt in poly)
            {
                minX = Mathf.Min(minX, pt.x);
                maxX = Mathf.Max(maxX, pt.x);
                minZ = Mathf.Min(minZ, pt.y);
                maxZ = Mathf.Max(maxZ, pt.y);
            }

            int layers = data.alphamapLayers;
            int res = data.alphamapResolution;
            float cellX = size.x / res;
            float cellZ = size.z / res;

            // Box corners go to world space and then to cell indices. With origin x 100 and cellX
            // 0.5, a world x of 103.2 gives floor(6.4) = 6; clamping keeps every index on the
            // grid.
            Vector3 lo = fr.TransformPoint(new Vector3(minX, 0f, minZ));
            Vector3 hi = fr.TransformPoint(new Vector3(maxX, 0f, maxZ));
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.x, hi.x) - origin.x) / cellX), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(lo.x, hi.x) - origin.x) / cellX), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.z, hi.z) - origin.z) / cellZ), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(lo.z, hi.z) - origin.z) / cellZ), 0, res - 1);
            // The range is inclusive; a box lying entirely off the terrain collapses onto edge
            // cells, which the polygon test then rejects.
            int w = x1 - x0 + 1;
            int h = z1 - z0 + 1;
            if (w < 1 || h < 1)
                return 0;

            // The block is indexed [row along z, column along x, layer].
            float[,,] maps = data.GetAlphamaps(x0, z0, w, h);
            int painted = 0;
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    // Each cell centre is mapped back into frame space so it can be tested against
                    // the frame-local polygon.
                    Vector3 local = fr.InverseTransformPoint(new Vector3(
                        origin.x + (x0 + col + 0.5f) * cellX,
                        fr.position.y,
                        origin.z + (z0 + row + 0.5f) * cellZ));
                    Vector2 at = new Vector2(local.x, local.z);
                    if (!Inside(poly, at))
                        continue;
                    // Blend by distance from the edge: 0 m gives 0.35, 0.25 m gives the smoothstep
                    // of 0.5, so 0.35 + 0.325 = 0.675, and 0.5 m or more gives 1. Other layers are
                    // scaled by 1 - blend and earth gains blend, so weights summing to 1 still sum
                    // to 1.
                    float blend = Mathf.Clamp01(EdgeDistance(poly, at) / 0.5f);
                    blend = 0.35f + 0.65f * blend * blend * (3f - 2f * blend);
                    for (int l = 0; l < layers; l++)
                        maps[row, col, l] *= 1f - blend;
                    maps[row, col, earth] += blend;
                    painted++;
                }
            }
            // The whole block is written back, including cells outside the polygon, whose values
            // are unchanged.
            data.SetAlphamaps(x0, z0, maps);
            return painted;
        }

        private bool ChPlace(HashSet<int> used, out Vector3 pos)
        {
            // The log line uses log size, key 0 and _kLogLift; anything else is a crate at key
            // 1000 with 0.7 m lift, placed under the tent pad when there is one.
            bool log = _slotFor == LogLine;
            if (!log && _chTentPad != null)
                return ChTentFree(KiciaCrateSize, used, 1000, 0.7f, out pos);
            return ChFree(log ? _kLogSize : KiciaCrateSize, used, log ? 0 : 1000, log ? _kLogLift : 0.7f, null, out pos);
        }

        // A free slot on the stacking ground for a box of the given size; slots are numbered from
        // key and marked in used once taken.
        private bool ChFree(Vector3 size, HashSet<int> used, int key, float lift, ShipItem ignore, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (_chFarm == null)
                return false;
            Transform pad = _chFarm.pad;
            Terrain terr = _chFarm.terr;
            if (pad == null || terr == null)
                return false;

            // Boxes sit 0.22 m apart inside a 0.3 m margin; adding one gap allows n boxes with n -
            // 1 gaps. With a half length of 2 and box depth 0.6: (4 - 0.3 + 0.22) / 0.82 = 4.78,
            // so 4 rows.
            int rows = Mathf.FloorToInt((2f * ChPadHalfLong - 0.3f + 0.22f) / (size.z + 0.22f));
            int cols = Mathf.FloorToInt((2f * ChPadHalfWide - 0.3f + 0.22f) / (size.x + 0.22f));
            if (rows < 1 || cols < 1)
                return false;

            // The ignored item's rigidbody is fetched so that the item's own colliders don't mark
            // its spot as taken; if the fetch throws, only the ShipItem match is used.
            ItemRigidbody ignoreBody = null;
            try
            {
                if (ignore != null)
                    ignoreBody = ignore.GetItemRigidbody();
            }
            catch (Exception)
            {
            }

            // Slots are keyed key + slot in one shared set, so logs (key 0) and crates
            // (1000) draw on separate key ranges.
            for (int slot = 0; slot < rows * cols; slot++)
            {
                if (used.Contains(key + slot))
                    continue;
                // Slots are row-major on a grid centred on the pad: with 3 columns, the column
                // offsets are -1, 0 and +1 times the pitch.
                int row = slot / cols;
                int col = slot % cols;
                Vector3 spot = pad.TransformPoint(new Vector3(
                    (col - (cols - 1) * 0.5f) * (size.x + 0.22f),
                    0f,
                    (row - (rows - 1) * 0.5f) * (size.z + 0.22f)));
                // The floor is the highest fixed surface over the sampled terrain height, so
                // crates land on decks or boards rather than inside them.
                float floor = ChFloorAt(spot, terr.SampleHeight(spot) + terr.transform.position.y);

                bool taken = false;
                // The test box starts 0.1 m above the floor, checks all layers and ignores
                // triggers; only items or item bodies mark a slot as taken, so fixed scenery never
                // blocks it.
                foreach (Collider hit in Physics.OverlapBox(
                    new Vector3(spot.x, floor + 0.1f + size.y * 0.5f, spot.z),
                    size * 0.5f, pad.rotation, -1, QueryTriggerInteraction.Ignore))
                {
                    if (hit == null)
                        continue;
                    ShipItem item = hit.GetComponentInParent<ShipItem>();
                    ItemRigidbody body = hit.GetComponent<ItemRigidbody>();
                    if (ignore != null && (item == ignore || (body != null && body == ignoreBody)))
                        continue;
                    if (item != null || body != null)
                    {
                        taken = true;
                        break;
                    }
                }

                if (!taken)
                {
                    // The slot is marked used so later calls that share the set skip it even
                    // before the new item is placed.
                    used.Add(key + slot);
                    pos = new Vector3(spot.x, floor + lift, spot.z);
                    return true;
                }
            }
            return false;
        }

        // The highest fixed surface (not an item, not the terrain) up to 2.5 m above the ground.
        private static float ChFloorAt(Vector3 p, float ground)
        {
            float top = ground;
            // The ray starts 2.5 m above the ground and runs 3 m, reaching 0.5 m below it. Items,
            // item bodies and terrain are skipped, and the result is never below the ground.
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(p.x, ground + 2.5f, p.z), Vector3.down, 3f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null)
                    continue;
                if (hit.collider.GetComponentInParent<ShipItem>() != null
                    || hit.collider.GetComponent<ItemRigidbody>() != null
                    || hit.collider.GetComponent<TerrainCollider>() != null)
                    continue;
                if (hit.point.y > top)
                    top = hit.point.y;
            }
            return top;
        }

        private string BuildChronosSaw(Transform fr, Terrain terr)
        {
            GameObject sawGo = new GameObject("Sailwind Farming (Chronos saw)");
            sawGo.transform.SetParent(fr, false);
            // The saw base sits on the sampled ground, or on ChSawDeck when that is higher.
            float ground = Mathf.Max(FrameGround(terr, fr, ChSawAt[0], ChSawAt[1]), ChSawDeck);
            Transform saw = sawGo.transform;
            saw.localPosition = new Vector3(ChSawAt[0], ground, ChSawAt[1]);
            saw.localRotation = Quaternion.Euler(0f, ChSawAt[2], 0f);

            // Each wood texture that FeyWood can't supply falls back to the farm's timber or
            // boards material.
            Material oak = FeyWood("oak_beam.jpg") ?? _farmTimber;
            Material trim = FeyWood("fir_trim.jpg") ?? _farmTimber;
            Material floorWood = FeyWood("fir_floor.jpg") ?? _farmBoards;
            Material steel = Mat(_farmSh, Mottled(64, new Color32(60, 60, 62, 255), 6f, 5, 9311, 0.02f));
            Material bark = Mat(_farmSh, Mottled(128, new Color32(94, 72, 52, 255), 10f, 9, 9313, 0.04f));
            // Each call returns a fresh builder, so each part becomes its own mesh.
            Func<Mb> newTimber = () => new Mb(3.6f, 0.9f, false);

            // The standing frame the sash runs in; it carries the button and the colliders.
            GameObject frameGo = new GameObject("saw frame");
            frameGo.transform.SetParent(saw, false);
            // The frame object carries both the clickable ChronosSaw and the box colliders, so it
            // is put on the button layer.
            frameGo.layer = WorldButtonLayer();
            Mb frameMesh = newTimber();
            frameMesh.Timber(V(-0.08f, -0.3f, 0.725f), V(0.08f, 2.5f, 0.885f));
            frameMesh.Timber(V(-0.08f, -0.3f, -0.885f), V(0.08f, 2.5f, -0.725f));
            frameMesh.Timber(V(-0.09f, 2.44f, -1f), V(0.09f, 2.6f, 1f));
            KBeam(frameMesh, V(-1f, -0.1f, 0.805f), V(-0.02f, 1.6f, 0.805f), Vector3.forward, 0.1f, 0.1f);
            KBeam(frameMesh, V(1f, -0.1f, -0.805f), V(0.02f, 1.6f, -0.805f), Vector3.forward, 0.1f, 0.1f);
            frameGo.AddComponent<MeshFilter>().sharedMesh = frameMesh.Mesh("chronos saw frame");
            frameGo.AddComponent<MeshRenderer>().sharedMaterial = oak;

            Action<Vector3, Vector3> addBox = (lo, hi) =>
            {
                BoxCollider box = frameGo.AddComponent<BoxCollider>();
                box.center = (lo + hi) * 0.5f;
                box.size = hi - lo;
            };
            // Colliders cover, in turn, the upright frame, the full table, the log on the track
            // and the crank wheel's area.
            addBox(V(-0.15f, 0f, -0.9f), V(0.15f, 2.6f, 0.9f));
            addBox(V(-3f, 0f, -0.66f), V(5f, 0.9f, 0.66f));
            addBox(V(-0.6f, 0.9f, -0.22f), V(4f, 1.35f, 0.22f));
            addBox(V(-0.6f, 0f, -1.75f), V(0.6f, 1.6f, -0.95f));

            ChronosSaw sawButton = frameGo.AddComponent<ChronosSaw>();
            sawButton.description = "The saw: hold a bundle of logs and use it here";

            // The table and the track the log rides on.
            Mb table = newTimber();
            Mb track = newTimber();
            // Five trestles, each with two legs and a cross rail.
            foreach (float x in new float[] { -2.8f, -1f, 1f, 3f, 4.8f })
            {
                table.Timber(V(x - 0.05f, -0.3f, -0.6f), V(x + 0.05f, 0.74f, -0.5f));
                table.Timber(V(x - 0.05f, -0.3f, 0.5f), V(x + 0.05f, 0.74f, 0.6f));
                table.Timber(V(x - 0.04f, 0.3f, -0.55f), V(x + 0.04f, 0.4f, 0.55f));
            }
            table.Timber(V(-3f, 0.72f, -0.61f), V(5f, 0.86f, -0.49f));
            table.Timber(V(-3f, 0.72f, 0.49f), V(5f, 0.86f, 0.61f));
            foreach (float side in new float[] { -1f, 1f })
            {
                // Three rails on each side leave a 9 cm slot (±0.045) down the middle, in which
                // the 8 mm blade runs.
                foreach (float[] band in new float[][] { new float[] { 0.045f, 0.24f }, new float[] { 0.245f, 0.445f }, new float[] { 0.45f, 0.65f } })
                    track.Timber(V(-1.2f, 0.862f, side * band[0]), V(4.6f, 0.902f, side * band[1]));
            }
            table.Make(saw, "saw table", oak);
            track.Make(saw, "saw track", trim);

            Mb log = new Mb(1.4f, false);
            log.Log(V(-0.6f, 1.127f, 0f), V(4f, 1.127f, 0f), 0.22f, 12);
            log.Make(saw, "log on the track", bark);

            // The sash and its blade move up and down together.
            Transform sash = new GameObject("saw sash (moves)").transform;
            sash.SetParent(saw, false);
            Mb sashMesh = newTimber();
            sashMesh.Timber(V(-0.04f, 0.5f, 0.66f), V(0.04f, 2.32f, 0.72f));
            sashMesh.Timber(V(-0.04f, 0.5f, -0.72f), V(0.04f, 2.32f, -0.66f));
            sashMesh.Timber(V(-0.045f, 2.24f, -0.69f), V(0.045f, 2.32f, 0.69f));
            sashMesh.Timber(V(-0.045f, 0.52f, -0.69f), V(0.045f, 0.6f, 0.69f));
            sashMesh.Make(sash, "sash", oak);

            Mb blade = new Mb(0.5f, false);
            blade.Box(V(-0.07f, 0.58f, -0.004f), V(0.05f, 2.26f, 0.004f));
            // Teeth every 6 cm, drawn on both faces of the blade, up to 2.2 m.
            for (float y = 0.66f; y < 2.2f; y += 0.06f)
            {
                foreach (float face in new float[] { -1f, 1f })
                {
                    blade.Poly(new Vector3[] { V(0.05f, y, face * 0.004f), V(0.05f, y + 0.06f, face * 0.004f), V(0.085f, y + 0.012f, face * 0.004f) },
                        face > 0f ? Vector3.forward : Vector3.back, Vector3.right, Vector3.up);
                }
            }
            blade.Make(sash, "blade", steel);

            // The crank wheel that turns, on its two posts.
            Transform wheel = new GameObject("crank wheel (turns)").transform;
            wheel.SetParent(saw, false);
            wheel.localPosition = V(0f, 1.05f, -1.35f);
            wheel.localRotation = Quaternion.identity;
            Mb wheelMesh = newTimber();
            KWheel(wheelMesh, 0f, 0.55f, 0.08f, 0.1f, 3, 0.07f);
            // An axle along z and a handle 0.45 m off-centre are added to the wheel mesh, so they
            // turn with it.
            wheelMesh.Log(V(0f, 0f, -0.2f), V(0f, 0f, 0.4f), 0.05f, 8);
            wheelMesh.Log(V(0.45f, 0f, -0.05f), V(0.45f, 0f, -0.35f), 0.03f, 6);
            wheelMesh.Make(wheel, "crank wheel", trim);

            Mb crankPosts = newTimber();
            foreach (float x in new float[] { -0.3f, 0.3f })
                crankPosts.Timber(V(x - 0.06f, -0.3f, -1.42f), V(x + 0.06f, 1.12f, -1.3f));
            crankPosts.Timber(V(-0.36f, 1f, -1.42f), V(0.36f, 1.12f, -1.3f));
            crankPosts.Make(saw, "crank posts", oak);

            // The lean-to roof over it all.
            Mb roofBoards = new Mb(1.2f, 2.4f, false);
            Mb roofPosts = newTimber();
            foreach (float x in new float[] { -2.4f, 3.4f })
            {
                foreach (float z in new float[] { -2f, 1.6f })
                    roofPosts.Timber(V(x - 0.07f, -0.3f, z - 0.07f), V(x + 0.07f, z < 0f ? 2.85f : 3.25f, z + 0.07f));
            }
            roofPosts.Timber(V(-2.6f, 2.78f, -2.08f), V(3.6f, 2.92f, -1.94f));
            roofPosts.Timber(V(-2.6f, 3.18f, 1.52f), V(3.6f, 3.32f, 1.68f));
            roofBoards.Sheet(V(-2.8f, 2.92f, -2.4f), V(-2.8f, 3.32f, 2f), V(3.8f, 3.32f, 2f), V(3.8f, 2.92f, -2.4f), 0.04f);
            roofPosts.Make(saw, "roof posts", oak);
            roofBoards.Make(saw, "roof boards", floorWood);
            // Post colliders stop at 2.8 m, below the roof.
            foreach (float x in new float[] { -2.4f, 3.4f })
            {
                foreach (float z in new float[] { -2f, 1.6f })
                    BoxCol(saw, "roof post", V(x - 0.07f, 0f, z - 0.07f), V(x + 0.07f, 2.8f, z + 0.07f));
            }
            Ramp(saw, "saw roof", V(0.5f, 2.92f, -2.4f), V(0.5f, 3.32f, 2f), Vector3.right, 6.6f, 0.06f);

            // The moving sash and wheel are handed to the button, and _chSaw keeps the button for
            // the rest of this build.
            sawButton.wheel = wheel;
            sawButton.sash = sash;
            _chSaw = sawButton;

            int cleared = 0;
            try
            {
                // A failure in grass clearing is ignored and the count stays 0 in the returned
                // text.
                cleared = ClearGrassAround(terr, saw.position, 5f);
            }
            catch (Exception)
            {
            }

            return "at (" + ChSawAt[0].ToString() + ", " + ChSawAt[1].ToString() + ") on ground " + ground.ToString("F2")
                + " m over the sea, its table along " + ChSawAt[2].ToString() + " degrees, under a lean-to roof; "
                + cleared.ToString() + " tuft(s) of grass cleared.";
        }
    }
}
