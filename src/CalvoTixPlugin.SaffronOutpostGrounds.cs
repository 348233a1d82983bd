using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // -- The outpost's settings, its keepers and its arrival work. --

        private void BindOrchard()
        {
            _fruitTrees = Config.Bind("Grounds", "Fruit trees", true,
                "The orchards planted with trees of our own: apples in three columns west of the farmyard, oranges below it, figs on the west slope and the banana grove along the west shore (the island's cypress among the apple rows taken out).");
            _garden = Config.Bind("Grounds", "Crops in the fields", true,
                "The eleven fields planted with what the farm book says they grow - saffron, sweet potatoes, cucumbers, carrots, potatoes and the three tobaccos - in rows on ridges, the ground under them worked soil; a field that is bought and empty lies ploughed.");
        }

        /// <summary>The market's stallholder: a copy of the game's shopkeeper behind the two
        /// tables, keeping the stall's shop.</summary>
        private void Keepers(GameObject road)
        {
            if (!_market.Value || _marketDone || _marketGo == null || _marketArea == null) return;
            // Set before the keeper is made, so a failed MakeKeeper isn't tried again every tick.
            _marketDone = true;
            if (_marketKeeper != null) { UnityEngine.Object.Destroy(_marketKeeper.gameObject); _marketKeeper = null; }
            Transform stall = _marketGo.transform;
            // Behind the tables (they stand at z -0.45 to 0.45), facing the plaza over them.
            Vector3 at = stall.TransformPoint(V(0f, 0f, 0.75f));
            at.y = _terr.SampleHeight(at) + _terr.transform.position.y;
            Shopkeeper sk = MakeKeeper(road, at, stall.rotation * Quaternion.Euler(0f, 180f, 0f), _marketArea, "the farmers' market stallholder");
            if (sk == null)
            {
                Logger.LogWarning("CalvoTix: no shopkeeper in the island's scenery to copy - the farmers' market has no one behind its tables.");
                return;
            }
            sk.gameObject.SetActive(true);
            _marketKeeper = sk;
            Logger.LogInfo("CalvoTix: the farmers' market stallholder stands behind his two tables and keeps the stall's shop.");
        }

        /// <summary>A place on a stall that the game's shop fills with the item of that number
        /// and sells at the given share of its price. False when there is no such item.</summary>
        private bool Spawner(Transform parent, string name, Vector3 at, int index, float priceMult)
        {
            GameObject[] prefabs = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (prefabs == null || index < 0 || index >= prefabs.Length || prefabs[index] == null)
            {
                Logger.LogWarning("CalvoTix: no item " + index.ToString() + " in the game's list for '" + name + "' - the place is left out.");
                return false;
            }
            GameObject place = new GameObject(name);
            place.transform.SetParent(parent, false);
            place.transform.localPosition = at;
            place.AddComponent<MeshFilter>();
            // The place draws nothing itself; only the item put on it is seen.
            place.AddComponent<MeshRenderer>().enabled = false;
            ShopItemSpawner spawner = place.AddComponent<ShopItemSpawner>();
            spawner.itemPrefab = prefabs[index];
            spawner.priceMult = priceMult;
            spawner.availableAtNight = false;
            return true;
        }

        // The island's own ground paint with one of these names, exact names first; -1 when it has none.
        private int FindPaint(string[] names)
        {
            return _terr != null && _terr.terrainData != null ? LayerNamed(_terr.terrainData, names) : -1;
        }

        /// <summary>Copies of the island's own cypress at the outpost's new places, named so the
        /// island's loading shows and hides them with it, and the cypress standing in the apple
        /// rows taken out.</summary>
        private void PlaceCypresses(GameObject road)
        {
            Transform island = _root != null ? _root.parent : null;
            if (island == null || _terr == null) return;
            const string prefix = OrchardName + " cypress";
            // The copies of an earlier arrival go first. They are gathered before any is
            // detached, so the walk over the island's children finishes first.
            List<Transform> old = new List<Transform>();
            foreach (Transform child in island) if (child.name.StartsWith(prefix, StringComparison.Ordinal)) old.Add(child);
            foreach (Transform t in old) { t.SetParent(null, false); UnityEngine.Object.Destroy(t.gameObject); }
            int gone = 0, cut = 0;
            List<Transform> goneTrees = new List<Transform>();
            if (_fruitTrees.Value)
            {
                // Each of GoneCypresses is the scenery's cypress within 3 m of the point.
                for (int i = 0; i + 1 < GoneCypresses.Length; i += 2)
                {
                    Vector2 spot = new Vector2(GoneCypresses[i], GoneCypresses[i + 1]);
                    Transform best = null;
                    float bestD = 3f;
                    foreach (Transform c in road.transform)
                    {
                        if (!c.name.StartsWith("tree_cypress")) continue;
                        Vector3 lp = island.InverseTransformPoint(c.position);
                        float d = Vector2.Distance(new Vector2(lp.x, lp.z), spot);
                        if (d < bestD) { bestD = d; best = c; }
                    }
                    if (best == null) continue;
                    // Cut while it still stands there, so the hole is where it stood.
                    cut += CutFromCombined(road.transform, road.transform.InverseTransformPoint(best.position), 3f);
                    best.gameObject.SetActive(false);
                    goneTrees.Add(best);
                    gone++;
                }
            }
            // The tree to copy is one of the scenery's own cypresses, neither one taken out nor,
            // where there is another, one of the two that WatchTrees moves to the front yard.
            Transform model = null;
            foreach (Transform c in road.transform)
            {
                if (!c.name.StartsWith("tree_cypress") || goneTrees.Contains(c)) continue;
                if (model == null || (_trees.Contains(model) && !_trees.Contains(c))) model = c;
            }
            if (model == null)
            {
                Logger.LogInfo("CalvoTix: no cypress in the island's scenery to copy - " + gone + " taken out of the apple rows, none set along the roads.");
                return;
            }
            // A fixed seed turns each copy the same way on every arrival.
            System.Random rnd = new System.Random(59);
            int made = 0;
            for (int i = 0; i + 1 < NewCypresses.Length; i += 2)
            {
                Vector3 at = island.TransformPoint(new Vector3(NewCypresses[i], 0f, NewCypresses[i + 1]));
                // The foot sits 0.2 below the ground, as WatchTrees sets the moved ones.
                at.y = _terr.SampleHeight(at) + _terr.transform.position.y - 0.2f;
                GameObject copy = UnityEngine.Object.Instantiate(model.gameObject);
                copy.name = prefix + " " + (made + 1);
                StripCopiedOutlines(copy);
                copy.transform.SetParent(island, true);
                copy.transform.position = at;
                copy.transform.rotation = Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f) * model.rotation;
                // The scenery draws its trees from combined meshes with their own renderers off,
                // so the copies are switched back on.
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                copy.SetActive(true);
                made++;
            }
            Logger.LogInfo("CalvoTix: " + made + " copies of the island's cypress '" + PathUnder(road.transform, model) + "' set along the roads and the fields"
                + (_fruitTrees.Value ? "; " + gone + " cypress(es) taken out of the apple rows, " + cut + " triangle(s) of them cut out of the scenery's combined tree meshes" : "") + ".");
        }

        /// <summary>A copy of the village well in the front yard, beside the west path outside
        /// the tower's front door, with its water.</summary>
        private void PlaceWell(GameObject road)
        {
            // Done first, so a well that can't be placed isn't looked for every tick.
            _wellDone = true;
            Transform island = _root != null ? _root.parent : null;
            if (island == null || _terr == null) return;
            Transform old = _root.Find("CalvoTix (well)");
            if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }
            // The village well is the scenery's well nearest WellAt; any well of the scenery
            // will do when none stands there.
            Transform best = null;
            float bestD = float.MaxValue;
            foreach (Transform c in road.transform)
            {
                if (!c.name.StartsWith("building_arab_well")) continue;
                Vector3 lp = island.InverseTransformPoint(c.position);
                float d = Vector2.Distance(new Vector2(lp.x, lp.z), new Vector2(WellAt[0], WellAt[1]));
                if (d < bestD) { bestD = d; best = c; }
            }
            if (best == null)
            {
                Logger.LogInfo("CalvoTix: no well in the island's scenery to copy - the front yard has none.");
                return;
            }
            // Beside the west path: 3 m out from the foot of the west steps and 3 m to its south,
            // clear of the path and of the cypress on that side.
            float wx = _westStart.x - 3f, wz = _westStart.z - 3f;
            Vector3 spot = _root.TransformPoint(V(wx, 0f, wz));
            // The copy stands as far above its new ground as the village well does above its own.
            float overGround = best.position.y - (_terr.SampleHeight(best.position) + _terr.transform.position.y);
            GameObject copy = UnityEngine.Object.Instantiate(best.gameObject);
            copy.name = "CalvoTix (well)";
            StripCopiedOutlines(copy);
            copy.transform.SetParent(_root, true);
            copy.transform.position = new Vector3(spot.x, _terr.SampleHeight(spot) + _terr.transform.position.y + overGround, spot.z);
            copy.transform.rotation = best.rotation;
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = true;
            // The copy's water is made anew for its own place.
            Transform water = copy.transform.Find(WellWaterName);
            if (water != null) { water.SetParent(null, false); UnityEngine.Object.Destroy(water.gameObject); }
            copy.SetActive(true);
            string watered = "with its water";
            try { WellWater(copy.transform, best.localRotation, _terr); }
            catch (Exception e) { watered = "without water (" + e.Message + ")"; }
            Logger.LogInfo("CalvoTix: a copy of the village well '" + PathUnder(road.transform, best) + "' (" + bestD.ToString("F1") + " m from its place) set in the front yard beside the west path, " + watered + ".");
        }

        /// <summary>The open ends of the fields closed with copies of the island's own fence
        /// piece along FenceLines, a gate left in each tobacco field.</summary>
        private void PlaceFences(GameObject road)
        {
            // Done first, so fences that can't be placed aren't looked for every tick.
            _fencesDone = true;
            Transform island = _root != null ? _root.parent : null;
            if (island == null || _terr == null) return;
            Transform old = island.Find(FenceName);
            if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }
            // The piece to copy: the first fence of the scenery between 1.5 and 8 m long, measured
            // along the longer of its mesh's two level sides.
            Transform piece = null;
            Bounds pb = new Bounds();
            bool alongX = true;
            float pieceLen = 0f;
            foreach (MeshFilter mf in road.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.name.IndexOf("fence", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Bounds b = mf.sharedMesh.bounds;
                Vector3 s = mf.transform.lossyScale;
                float lx = b.size.x * Mathf.Abs(s.x), lz = b.size.z * Mathf.Abs(s.z);
                float len = Mathf.Max(lx, lz);
                if (len < 1.5f || len > 8f) continue;
                piece = mf.transform; pb = b; alongX = lx >= lz; pieceLen = len;
                break;
            }
            if (piece == null)
            {
                Logger.LogInfo("CalvoTix: no fence piece in the island's scenery to copy - the fields' ends stay open.");
                return;
            }
            GameObject group = new GameObject(FenceName);
            group.transform.SetParent(island, false);
            Vector3 scale = piece.lossyScale;
            // Turns the piece's long side onto the line: LookRotation lays local z along it, and a
            // piece long in x is first turned a quarter back.
            Quaternion toLong = alongX ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity;
            int made = 0, lines = 0;
            foreach (float[] line in FenceLines())
            {
                Vector2 a = new Vector2(line[0], line[1]), b = new Vector2(line[2], line[3]);
                float len = Vector2.Distance(a, b);
                if (len < 0.5f) continue;
                lines++;
                Vector2 dir = (b - a) / len;
                // Whole pieces, each stretched or squeezed a little so the run ends where the line does.
                int n = Mathf.Max(1, Mathf.RoundToInt(len / pieceLen));
                float stretch = len / (n * pieceLen);
                Vector3 s = scale;
                if (alongX) s.x *= stretch; else s.z *= stretch;
                Quaternion rot = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.y)) * toLong;
                Vector3 centreOff = rot * Vector3.Scale(s, pb.center);
                for (int k = 0; k < n; k++)
                {
                    Vector2 mid = a + dir * (len * (k + 0.5f) / n);
                    // The piece's foot 5 cm into the ground under its middle.
                    float gy = SfGround(island, mid.x, mid.y) - 0.05f - s.y * (pb.center.y - pb.extents.y);
                    GameObject copy = UnityEngine.Object.Instantiate(piece.gameObject);
                    copy.name = "fence (" + (lines) + "." + (k + 1) + ")";
                    StripCopiedOutlines(copy);
                    copy.transform.SetParent(group.transform, false);
                    copy.transform.localRotation = rot;
                    copy.transform.localScale = s;
                    copy.transform.localPosition = new Vector3(mid.x - centreOff.x, gy, mid.y - centreOff.z);
                    foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                    foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = true;
                    copy.SetActive(true);
                    made++;
                }
            }
            Logger.LogInfo("CalvoTix: the fields' open ends closed with " + made + " copies of the island's fence piece '" + PathUnder(road.transform, piece) + "' ("
                + pieceLen.ToString("F1") + " m) along " + lines + " line(s), a gate left in each tobacco field.");
        }

        /// <summary>Grass cleared from the farmyard: under the pavilion, at the crate places and at
        /// every field sign.</summary>
        private void ClearYard(Transform island)
        {
            if (_terr == null) return;
            FarmSite site = _saffronFarm;
            int cleared = ClearGrassAround(_terr, island.TransformPoint(new Vector3(YardAt[0], 0f, YardAt[1])), 4.5f);
            Transform pad = site.farmGo != null ? site.farmGo.transform.Find("crate places") : null;
            if (pad != null) cleared += ClearGrassAround(_terr, pad.position, 2.5f);
            int signs = 0;
            foreach (Plot p in site.plots)
            {
                // The signs are (x, z, yaw) triples.
                for (int s = 0; s + 2 < p.signs.Length; s += 3)
                {
                    cleared += ClearGrassAround(_terr, island.TransformPoint(new Vector3(p.signs[s], 0f, p.signs[s + 1])), 1f);
                    signs++;
                }
            }
            Logger.LogInfo("CalvoTix: the farmyard cleared of " + cleared + " tuft(s) of grass - under the pavilion, at the crate places and at " + signs + " field sign(s). In memory only.");
        }

        // -- The grounds: the west path, the lanes, the vineyard, the saffron and the orchards. --

        /// <summary>The path from the foot of the west steps along the ridge to the lane, painted
        /// into the island's ground.</summary>
        private void PaintPath(Transform island)
        {
            // The foot of the west steps is in the fort's frame, the rest in the island's.
            Vector3 foot = island.InverseTransformPoint(_root.TransformPoint(_westStart));
            List<Vector2> pts = new List<Vector2> { new Vector2(foot.x, foot.z) };
            pts.AddRange(PolyOf(WestPathPts));
            string said = SfLanes(island, new List<Vector2[]> { pts.ToArray() }, new List<float> { 0.75f }, false);
            Logger.LogInfo("CalvoTix: the west path from the foot of the west steps to the lane - " + said + ". In memory only.");
        }

        /// <summary>The lanes painted into the island's ground: sand on the low ground by the beach
        /// and the village, gravel wheel-tracks with grass between them on the hump and round the
        /// fields.</summary>
        private void PaintRoads(Transform island)
        {
            List<Vector2[]> lanes = new List<Vector2[]>();
            List<float> halves = new List<float>();
            // The road up the hump and round the fields, then the lanes off it, then Edric's
            // narrower lanes.
            foreach (float[] l in new float[][] { RoadPts, GapPts, EastPts }) { lanes.Add(PolyOf(l)); halves.Add(1.5f); }
            foreach (float[] l in new float[][] { MidPts, NorthPts, PortPts, ShorePts }) { lanes.Add(PolyOf(l)); halves.Add(1.3f); }
            foreach (float[] l in new float[][] { WestLanePts, FigLanePts, YardLanePts, PlazaLanePts }) { lanes.Add(PolyOf(l)); halves.Add(1.1f); }
            string said = SfLanes(island, lanes, halves, true);
            Logger.LogInfo("CalvoTix: " + lanes.Count + " lanes of the outpost - " + said + ". In memory only.");
        }

        /// <summary>Lays lanes into the island's ground, the island's sand across their width and,
        /// with tracks, our gravel in two wheel-tracks where the ground lies high, the grass taken
        /// off what is laid. Each lane is island points with its half-width. Returns a note.</summary>
        private string SfLanes(Transform island, List<Vector2[]> lanes, List<float> halves, bool tracks)
        {
            RoadPaints();
            // Either paint stands in for the other when the ground has only one.
            int sand = _sandLayer >= 0 ? _sandLayer : _gravelLayer;
            int gravel = _gravelLayer >= 0 ? _gravelLayer : _sandLayer;
            if (sand < 0) return "no sand or gravel paint on the island's ground, so nothing laid";
            TerrainData data = _terr.terrainData;
            int res = data.alphamapResolution;
            int layers = data.alphamapLayers;
            Vector3 origin = _terr.transform.position;
            Vector3 size = data.size;
            float cellX = size.x / res, cellZ = size.z / res;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2[] lane in lanes)
                foreach (Vector2 p in lane)
                {
                    Vector3 w = island.TransformPoint(new Vector3(p.x, 0f, p.y));
                    minX = Mathf.Min(minX, w.x); maxX = Mathf.Max(maxX, w.x);
                    minZ = Mathf.Min(minZ, w.z); maxZ = Mathf.Max(maxZ, w.z);
                }
            // The window reaches 3 m past the points, beyond the widest lane's feathered edge.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((minX - 3f - origin.x) / cellX), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX + 3f - origin.x) / cellX), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((minZ - 3f - origin.z) / cellZ), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((maxZ + 3f - origin.z) / cellZ), 0, res - 1);
            float[,,] maps = data.GetAlphamaps(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
            float[,] laid = new float[maps.GetLength(0), maps.GetLength(1)];
            Vector2 green = new Vector2(Plaza[0], Plaza[1]);
            int painted = 0, high = 0;
            for (int row = 0; row < maps.GetLength(0); row++)
            {
                for (int col = 0; col < maps.GetLength(1); col++)
                {
                    float wx = origin.x + (x0 + col + 0.5f) * cellX, wz = origin.z + (z0 + row + 0.5f) * cellZ;
                    Vector3 local = island.InverseTransformPoint(new Vector3(wx, 0f, wz));
                    Vector2 p = new Vector2(local.x, local.z);
                    // The village green is the village's own ground: the lanes stop at its edge.
                    if (tracks && Vector2.Distance(p, green) < Plaza[2]) continue;
                    // Noise moves the measured distance by up to ±0.17 m, so the edges wander.
                    float wobble = (Noise(wx, wz, 1.6f) - 0.5f) * 0.35f;
                    float full = 0f, track = 0f;
                    for (int i = 0; i < lanes.Count; i++)
                    {
                        float d = LineDistance(lanes[i], p) + wobble;
                        float hw = halves[i];
                        if (d > hw + 0.5f) continue;
                        // Full across the lane, fading out over the last 0.75 m.
                        float across = 1f - Smooth(hw - 0.25f, hw + 0.5f, d);
                        full = Mathf.Max(full, across);
                        // The two wheel-tracks run a little over half the half-width out from the
                        // middle, about 0.6 m wide, with grass between them and at the verges.
                        track = Mathf.Max(track, Mathf.Min(across, 1f - Smooth(0.18f, 0.36f, Mathf.Abs(d - hw * 0.55f))));
                    }
                    if (full < 0.015f) continue;
                    // High ground takes gravel tracks and low ground sand, blended between
                    // RoadSandBelow and RoadGravelAbove metres over the island's origin.
                    float gy = _terr.SampleHeight(new Vector3(wx, 0f, wz)) + origin.y - island.position.y;
                    float g = tracks ? Smooth(RoadSandBelow, RoadGravelAbove, gy) : 0f;
                    float wSand = full * (1f - g);
                    float wGravel = track * g;
                    float total = Mathf.Min(1f, wSand + wGravel);
                    if (total < 0.015f) continue;
                    // Every layer is scaled down by the laid share and the share is added back to
                    // the two paints, so each cell's layers still sum to one.
                    float part = total / Mathf.Max(0.0001f, wSand + wGravel);
                    for (int layer = 0; layer < layers; layer++) maps[row, col, layer] *= 1f - total;
                    maps[row, col, sand] += wSand * part;
                    maps[row, col, gravel] += wGravel * part;
                    laid[row, col] = total;
                    painted++;
                    if (g > 0.5f) high++;
                }
            }
            if (painted > 0) data.SetAlphamaps(x0, z0, maps);
            // The grass comes off wherever more than half is laid; the crocus is left.
            int removed = 0;
            int detailW = data.detailWidth, detailH = data.detailHeight;
            int protos = data.detailPrototypes != null ? data.detailPrototypes.Length : 0;
            if (painted > 0 && detailW > 0 && detailH > 0 && protos > 0)
            {
                float dX = size.x / detailW, dZ = size.z / detailH;
                int dx0 = Mathf.Clamp(Mathf.FloorToInt((minX - 3f - origin.x) / dX), 0, detailW - 1);
                int dx1 = Mathf.Clamp(Mathf.CeilToInt((maxX + 3f - origin.x) / dX), 0, detailW - 1);
                int dz0 = Mathf.Clamp(Mathf.FloorToInt((minZ - 3f - origin.z) / dZ), 0, detailH - 1);
                int dz1 = Mathf.Clamp(Mathf.CeilToInt((maxZ + 3f - origin.z) / dZ), 0, detailH - 1);
                for (int proto = 0; proto < protos; proto++)
                {
                    if (proto == _crocusLayer) continue;
                    int[,] detail = data.GetDetailLayer(dx0, dz0, dx1 - dx0 + 1, dz1 - dz0 + 1, proto);
                    bool changed = false;
                    for (int row = 0; row < detail.GetLength(0); row++)
                        for (int col = 0; col < detail.GetLength(1); col++)
                        {
                            if (detail[row, col] == 0) continue;
                            // The detail cell's centre, looked up in the alphamap window.
                            int ac = Mathf.FloorToInt((origin.x + (dx0 + col + 0.5f) * dX - origin.x) / cellX) - x0;
                            int ar = Mathf.FloorToInt((origin.z + (dz0 + row + 0.5f) * dZ - origin.z) / cellZ) - z0;
                            if (ac < 0 || ar < 0 || ar >= laid.GetLength(0) || ac >= laid.GetLength(1) || laid[ar, ac] <= 0.5f) continue;
                            removed += detail[row, col];
                            detail[row, col] = 0;
                            changed = true;
                        }
                    if (changed) data.SetDetailLayer(dx0, dz0, proto, detail);
                }
            }
            TerrainLayer[] names = data.terrainLayers;
            string paints = "'" + names[sand].name + "'" + (tracks && gravel != sand ? " and '" + names[gravel].name + "'" : "");
            return painted + " cell(s) of the ground laid in " + paints + (tracks ? " (" + high + " of them on the high ground in wheel-tracks)" : "")
                + ", " + removed + " tuft(s) of grass taken off them";
        }

        /// <summary>The vineyard either side of the road up the hump: rows of vines on posts and
        /// wires across each of VineBands, RowPitch apart, the ground under them worked soil.</summary>
        private void Vineyard(Transform island, Shader sh, Material timber)
        {
            Transform old = island.Find(VineName);
            if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }
            _vineGroup = new GameObject(VineName);
            Transform vnd = _vineGroup.transform;
            vnd.SetParent(island, false);
            Func<float, float, float> ground = (x, z) => SfGround(island, x, z);
            Vector2[] road = PolyOf(RoadPts);
            var pm = new Mb(1.6f);
            var wm = new Mb(1.0f);
            var tm = new Mb(0.6f);
            var lf = new Mb(1.0f);
            var gr = new Mb(1.0f);
            // The fixed seed grows the same vines on every build.
            var rnd = new System.Random(0x51F);
            int posts = 0, vines = 0, bunches = 0, rows = 0;
            List<Vector2[]> beds = new List<Vector2[]>();
            // Each band is {from, to} metres along the road and {near, far} metres out from its
            // middle, negative on its left.
            foreach (float[] band in VineBands)
            {
                List<Vector2> nearEdge = new List<Vector2>(), farEdge = new List<Vector2>();
                float nearD = Mathf.Abs(band[2]) < Mathf.Abs(band[3]) ? band[2] : band[3];
                float farD = nearD == band[2] ? band[3] : band[2];
                float bedOut = Mathf.Sign(farD) * 0.6f;
                // The bed's edges, sampled every half row along the band, both ends included.
                int samples = Mathf.Max(1, Mathf.CeilToInt((band[1] - band[0]) / (RowPitch * 0.5f)));
                for (int k = 0; k <= samples; k++)
                {
                    Vector2 dir;
                    Vector2 c = SfAlong(road, Mathf.Lerp(band[0], band[1], (float)k / samples), out dir);
                    Vector2 side = new Vector2(dir.y, -dir.x);
                    nearEdge.Add(c + side * nearD);
                    farEdge.Add(c + side * (farD + bedOut));
                }
                // A row across the band every RowPitch, from its near side to its far side.
                for (float s = band[0] + RowPitch * 0.5f; s < band[1]; s += RowPitch)
                {
                    Vector2 dir;
                    Vector2 c = SfAlong(road, s, out dir);
                    Vector2 side = new Vector2(dir.y, -dir.x);
                    VineRow(pm, wm, tm, lf, gr, rnd, ground, c + side * nearD, c + side * farD, ref posts, ref vines, ref bunches);
                    rows++;
                }
                farEdge.Reverse();
                nearEdge.AddRange(farEdge);
                beds.Add(nearEdge.ToArray());
            }
            string painted = beds.Count > 0 ? PaintPlots(beds, island) : "no ground painted";
            var wireMat = Mat(sh, Mottled(16, new Color32(44, 42, 40, 255), 4f, 2, 5, 0f));
            var vineMat = Mat(sh, Mottled(64, new Color32(74, 54, 38, 255), 14f, 6, 61, 0.05f));
            pm.Make(vnd, "vine posts", timber);
            wm.Make(vnd, "vine wires", wireMat);
            tm.Make(vnd, "vine trunks", vineMat);
            lf.Make(vnd, "vine leaves", Cutout(sh, IvyTex(256, 29, new Color32(58, 108, 38, 255), new Color32(142, 186, 72, 255), 14, 0.1f, 0.16f), "vine leaves", Color.white));
            gr.Make(vnd, "grapes", Cutout(sh, GrapesTex(64, 96, 47), "grapes", Color.white));
            Logger.LogInfo("CalvoTix: the vineyard either side of the road up the hump - " + rows + " rows of vines on posts and wires (" + posts + " posts, "
                + vines + " vines, " + bunches + " bunches); " + painted + ".");
        }

        /// <summary>The saffron crocus: a new kind of grass on the island's ground, and patches of
        /// it in the grass round the fort. The saffron fields take their rows of it from the same
        /// kind.</summary>
        private void Saffron()
        {
            Transform island = _root != null ? _root.parent : null;
            if (island == null || _terr == null) return;
            TerrainData data = _terr.terrainData;
            DetailPrototype[] protos = data.detailPrototypes ?? new DetailPrototype[0];
            // A crocus kind added before to this ground is used again; an index left from another
            // ground is looked for anew.
            bool ours = _crocusLayer >= 0 && _crocusLayer < protos.Length && protos[_crocusLayer] != null
                && _crocusProto != null && protos[_crocusLayer].prototype == _crocusProto;
            if (!ours)
            {
                _crocusLayer = -1;
                for (int i = 0; i < protos.Length; i++)
                    if (protos[i] != null && _crocusProto != null && protos[i].prototype == _crocusProto) _crocusLayer = i;
            }
            string added = "";
            if (_crocusLayer < 0)
            {
                // The island's first grass kind lends the crocus its shader.
                DetailPrototype model = null;
                foreach (DetailPrototype p in protos)
                    if (p != null && p.renderMode == DetailRenderMode.Grass && p.prototype != null) { model = p; break; }
                List<DetailPrototype> list = new List<DetailPrototype>(protos);
                list.Add(CrocusPrototype(model));
                data.detailPrototypes = list.ToArray();
                data.RefreshPrototypes();
                _crocusLayer = list.Count - 1;
                added = " (a new kind of grass added to the island's ground" + (model != null ? ", drawn like its '" + model.prototype.name + "'" : "") + ")";
            }
            // Patches in a ring round the fort, outside its footprint and yard by at least 2.5 m.
            // A fixed seed lays them out the same on every build.
            System.Random rnd = new System.Random(311);
            float cx = (WX0 + AX) * 0.5f, cz = (NZ0 + PZ1) * 0.5f;
            float rx = (AX - WX0) * 0.5f, rz = (PZ1 - NZ0) * 0.5f;
            List<Vector2[]> patches = new List<Vector2[]>();
            for (int tries = 0; patches.Count < 16 && tries < 200; tries++)
            {
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float out1 = 3f + 12f * (float)rnd.NextDouble();
                Vector2 c = new Vector2(cx + Mathf.Cos(ang) * (rx + out1), cz + Mathf.Sin(ang) * (rz + out1));
                float r = 1.2f + 1.4f * (float)rnd.NextDouble();
                if (InFootprint(c.x, c.y, 2.5f + r)) continue;
                // Eight corners at uneven distances, so no patch is a plain disc.
                Vector2[] poly = new Vector2[8];
                for (int k = 0; k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f + ((float)rnd.NextDouble() - 0.5f) * 0.4f;
                    float rr = r * (0.7f + 0.5f * (float)rnd.NextDouble());
                    Vector3 w = _root.TransformPoint(new Vector3(c.x + Mathf.Cos(a) * rr, 0f, c.y + Mathf.Sin(a) * rr));
                    Vector3 lp = island.InverseTransformPoint(w);
                    poly[k] = new Vector2(lp.x, lp.z);
                }
                patches.Add(poly);
            }
            int cells = PaintCrocus(patches, island, 3);
            Logger.LogInfo("CalvoTix: saffron crocus" + added + " - " + patches.Count + " patches of it in the grass round the fort, " + cells + " cell(s). In memory only.");
        }

        /// <summary>The orchards - apples, oranges, figs and the banana grove - and the crops of
        /// the eleven fields, under one object at the island's origin.</summary>
        private void Orchard(Transform island, Shader sh)
        {
            Transform old = island.Find(OrchardName);
            if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }
            _orchardGo = new GameObject(OrchardName);
            Transform o = _orchardGo.transform;
            // Left at the island's origin, so points in the island's frame are points in it.
            o.SetParent(island, false);
            Func<float, float, float> ground = (x, z) => SfGround(island, x, z);
            List<string> said = new List<string>();
            if (_fruitTrees.Value)
            {
                // A fixed seed grows the same trees on every build.
                System.Random rnd = new System.Random(1217);
                int[] ids = { 5, 6, 12, 7 };
                float[][] spots = { Apples, Oranges, Figs, Bananas };
                string[] names = { "apple trees", "orange trees", "fig trees", "banana palms" };
                for (int kind = 0; kind < ids.Length; kind++)
                {
                    Mb bark = new Mb(0.7f, false), leaf = new Mb(1f, false), crop = new Mb(1f, false), bud = new Mb(1f, false);
                    float[] at = spots[kind];
                    int n = 0;
                    for (int i = 0; i + 1 < at.Length; i += 2)
                    {
                        float x = at[i], z = at[i + 1], gy = ground(x, z);
                        if (ids[kind] == 7) BananaPalm(bark, leaf, crop, bud, rnd, x, z, gy);
                        else if (ids[kind] == 12) FigTree(bark, leaf, crop, rnd, x, z, gy);
                        else FruitTree(bark, leaf, crop, rnd, x, z, gy, ids[kind] == 6);
                        n++;
                    }
                    Material barkM, leafM, cropM, budM;
                    OrchardPaints(ids[kind], sh, out barkM, out leafM, out cropM, out budM);
                    // The grove's fronds are the long torn banana leaf, not the planters' notched one.
                    if (ids[kind] == 7) leafM = Cutout(sh, BananaLeafTex(64, 128), "banana fronds (grove)", Color.white);
                    bark.Make(o, names[kind] + " (wood)", barkM);
                    leaf.Make(o, names[kind] + " (leaves)", leafM);
                    crop.Make(o, names[kind] + " (fruit)", cropM);
                    if (budM != null) bud.Make(o, names[kind] + " (hearts)", budM);
                    said.Add(n + " " + names[kind]);
                }
            }
            if (_garden.Value)
            {
                string crops = "";
                // The fields belong to the Saffron farm, whose plots the book keeps.
                OnSite(_saffronFarm, () => crops = Crops(o, sh, ground, new System.Random(1229)));
                said.Add(crops);
            }
            Logger.LogInfo("CalvoTix: the orchards and crops - " + (said.Count > 0 ? string.Join("; ", said.ToArray()) : "none, both switched off") + ".");
        }

        // Fig tree: a short trunk forking low into four spreading stems, a broad open crown of big leaves and figs among them.
        private static void FigTree(Mb bark, Mb leaf, Mb fruit, System.Random rnd, float x, float z, float gy)
        {
            // As in FruitTree, every draw comes from rnd in a fixed order.
            Vector3 root = new Vector3(x, gy - 0.1f, z);
            Vector3 fork = root + new Vector3(((float)rnd.NextDouble() - 0.5f) * 0.15f, 0.75f, ((float)rnd.NextDouble() - 0.5f) * 0.15f);
            bark.Log(root, fork, 0.17f, 8);
            float radius = 2.2f, flat = 0.55f;
            Vector3 crown = fork + Vector3.up * 1.7f;
            Func<Vector3, bool> inCrown = p => {
                Vector3 d = p - crown;
                return (d.x * d.x + d.z * d.z) / (radius * radius) + d.y * d.y / (radius * flat * radius * flat) < 0.8f;
            };
            float start = (float)rnd.NextDouble() * Mathf.PI * 2f;
            for (int i = 0; i < 4; i++)
            {
                float ang = start + i * Mathf.PI * 0.5f + ((float)rnd.NextDouble() - 0.5f) * 0.5f;
                float reach = radius * 0.6f * (0.8f + 0.3f * (float)rnd.NextDouble());
                // The stems lean well out before they rise, the fig's wide, low habit.
                Vector3 bend = fork + new Vector3(Mathf.Cos(ang) * reach * 0.5f, 0.6f, Mathf.Sin(ang) * reach * 0.5f);
                Vector3 tip = fork + new Vector3(Mathf.Cos(ang) * reach, 1.4f + 0.5f * (float)rnd.NextDouble(), Mathf.Sin(ang) * reach);
                if (!inCrown(tip)) tip = crown + (tip - crown) * 0.8f;
                bark.Log(fork, bend, 0.09f, 6);
                bark.Log(bend, tip, 0.06f, 6);
                for (int t = 0; t < 2; t++)
                {
                    Vector3 from = Vector3.Lerp(bend, tip, 0.3f + 0.5f * (float)rnd.NextDouble());
                    Vector3 dir = new Vector3((float)rnd.NextDouble() * 2f - 1f, 0.2f + 0.6f * (float)rnd.NextDouble(), (float)rnd.NextDouble() * 2f - 1f).normalized;
                    Vector3 to = from + dir * (radius * 0.35f);
                    if (inCrown(to)) bark.Log(from, to, 0.03f, 4);
                }
            }
            // Fewer, bigger leaves than the apple's, so the crown reads open.
            List<Vector3> leaves = new List<Vector3>(110);
            for (int i = 0; i < 110; i++)
            {
                Vector3 s = new Vector3((float)rnd.NextDouble() * 2f - 1f, ((float)rnd.NextDouble() * 2f - 1f) * flat, (float)rnd.NextDouble() * 2f - 1f);
                if (s.sqrMagnitude > 1f) { i--; continue; }
                s = s.normalized * Mathf.Pow(s.magnitude, 0.7f);
                Vector3 pos = crown + s * radius;
                leaves.Add(pos);
                Vector3 n = (pos - crown).normalized;
                Vector3 u = Quaternion.AngleAxis((float)rnd.NextDouble() * 360f, n) * Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                leaf.Card(pos, u, Vector3.Cross(n, u).normalized, 0.7f + 0.3f * (float)rnd.NextDouble(), 0.7f + 0.25f * (float)rnd.NextDouble());
            }
            for (int i = 0; i < 36; i++)
            {
                Vector3 at = leaves[rnd.Next(leaves.Count)];
                // Figs sit on the outer half of the crown, as the other trees' fruit does.
                if ((at - crown).magnitude < radius * 0.5f) { i--; continue; }
                Vector3 hang = at + Vector3.down * 0.12f + new Vector3(((float)rnd.NextDouble() - 0.5f) * 0.2f, 0f, ((float)rnd.NextDouble() - 0.5f) * 0.2f);
                foreach (float turn in new float[] { 0f, 90f })
                {
                    Vector3 side = Quaternion.AngleAxis(turn + (float)rnd.NextDouble() * 60f, Vector3.up) * Vector3.right;
                    fruit.Card(hang, side, Vector3.up, 0.07f, 0.085f);
                }
            }
        }

        // The ground's height under an island point, over the island's origin.
        private float SfGround(Transform island, float x, float z)
        {
            Vector3 w = island.TransformPoint(new Vector3(x, 0f, z));
            return _terr.SampleHeight(w) + _terr.transform.position.y - island.position.y;
        }

        // The point s metres along a line of points and the line's heading there; past either end it stays on the end segment.
        private static Vector2 SfAlong(Vector2[] q, float s, out Vector2 dir)
        {
            dir = q.Length > 1 ? (q[1] - q[0]).normalized : Vector2.right;
            if (q.Length < 2) return q.Length == 1 ? q[0] : Vector2.zero;
            for (int i = 0; i + 1 < q.Length; i++)
            {
                float len = Vector2.Distance(q[i], q[i + 1]);
                dir = len > 0.0001f ? (q[i + 1] - q[i]) / len : dir;
                if (s <= len || i + 2 == q.Length) return q[i] + dir * s;
                s -= len;
            }
            return q[q.Length - 1];
        }

        // -- The yard's, the market's and the porch's wisteria, and the fields' tobacco rows. --

        /// <summary>A wisteria trunk winding twice round a post from its foot up the given height,
        /// thinning as it climbs, leafy over its upper part.</summary>
        private static void PostVine(Mb stems, Mb leaves, System.Random rnd, Vector3 foot, float height)
        {
            float phase = (float)rnd.NextDouble() * Mathf.PI * 2f;
            float round = 0.085f;
            Vector3 prev = foot + new Vector3(Mathf.Cos(phase) * round, -0.05f, Mathf.Sin(phase) * round);
            for (int i = 1; i <= 14; i++)
            {
                float t = i / 14f;
                float ang = phase + t * 2f * Mathf.PI * 2f;
                Vector3 p = foot + new Vector3(Mathf.Cos(ang) * round, t * height, Mathf.Sin(ang) * round);
                stems.Log(prev, p, Mathf.Lerp(0.035f, 0.015f, t), 5);
                prev = p;
            }
            for (int i = 0; i < 14; i++)
            {
                float t = 0.35f + 0.65f * (float)rnd.NextDouble();
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 c = foot + outward * (round + 0.1f + 0.1f * (float)rnd.NextDouble()) + Vector3.up * (t * height);
                Vector3 right = new Vector3(-outward.z, 0f, outward.x);
                Vector3 up = (Vector3.up + outward * (0.3f + 0.4f * (float)rnd.NextDouble())).normalized;
                leaves.Card(c, right, up, 0.3f + 0.12f * (float)rnd.NextDouble(), 0.28f + 0.1f * (float)rnd.NextDouble());
            }
        }

        /// <summary>A wisteria vine trained along an eave from one point to another: leaves lying
        /// over it and spilling out to the outward side, racemes hanging from it except over the
        /// gaps, pairs of {from, to} metres along it. Returns how many racemes hang.</summary>
        private static int EaveVine(Mb leaves, Mb flowers, System.Random rnd, Vector3 from, Vector3 to, Vector3 outward, float[] gaps)
        {
            float len = Vector3.Distance(from, to);
            if (len < 0.1f) return 0;
            Vector3 along = (to - from) / len;
            Vector3 outN = outward.normalized;
            for (float s = 0f; s <= len; s += 0.14f)
            {
                Vector3 p = from + along * s;
                for (int k = 0; k < 2; k++)
                {
                    Vector3 c = p + outN * (0.04f + 0.1f * (float)rnd.NextDouble()) + Vector3.down * (0.15f * (float)rnd.NextDouble())
                        + along * (((float)rnd.NextDouble() - 0.5f) * 0.1f);
                    Vector3 right = Quaternion.AngleAxis(((float)rnd.NextDouble() - 0.5f) * 70f, outN) * along;
                    Vector3 up = (Vector3.up + outN * (0.3f + 0.5f * (float)rnd.NextDouble())).normalized;
                    leaves.Card(c, right, up, 0.3f + 0.1f * (float)rnd.NextDouble(), 0.28f + 0.08f * (float)rnd.NextDouble());
                }
            }
            int bunches = 0;
            for (float s = 0.1f; s < len; s += 0.28f)
            {
                bool gap = false;
                for (int g = 0; g + 1 < gaps.Length; g += 2)
                    if (s >= Mathf.Min(gaps[g], gaps[g + 1]) && s <= Mathf.Max(gaps[g], gaps[g + 1])) gap = true;
                // About a third of the places hang nothing, so the racemes come in uneven clusters.
                if (gap || rnd.NextDouble() < 0.3) continue;
                Vector3 top = from + along * (s + ((float)rnd.NextDouble() - 0.5f) * 0.1f) + outN * (0.06f + 0.1f * (float)rnd.NextDouble()) + Vector3.down * 0.06f;
                Raceme(flowers, rnd, top, 0.35f + 0.3f * (float)rnd.NextDouble());
                bunches++;
            }
            return bunches;
        }

        /// <summary>One hanging wisteria raceme from its top: two cards of the raceme crossed,
        /// the stalk at the top.</summary>
        private static void Raceme(Mb flowers, System.Random rnd, Vector3 top, float length)
        {
            float turn = (float)rnd.NextDouble() * 180f;
            // A little off plumb, each one its own way.
            Vector3 down = (Vector3.down + new Vector3(((float)rnd.NextDouble() - 0.5f) * 0.15f, 0f, ((float)rnd.NextDouble() - 0.5f) * 0.15f)).normalized;
            foreach (float extra in new float[] { 0f, 90f })
            {
                Vector3 face = Quaternion.AngleAxis(turn + extra, Vector3.up) * Vector3.right;
                flowers.Card(top + down * (length * 0.5f), face, -down, length * 0.5f, length);
            }
        }

        /// <summary>A row of green or blue tobacco from a to b: a stalk every step metres, tall,
        /// with tiers of leaf fans of the given length, the sugar leaves and the bud of the given
        /// radius at its head. Returns the plants.</summary>
        private static int HempRow(Mb stems, Mb fans, Mb buds, Mb sugar, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b,
            float tall, float step, float fan, float bud)
        {
            float len = Vector2.Distance(a, b);
            if (len < step) return 0;
            Vector2 dir = (b - a) / len;
            int N = 0;
            for (float u = step * 0.5f; u < len - step * 0.3f; u += step)
            {
                Vector2 q = a + dir * (u + ((float)rnd.NextDouble() - 0.5f) * step * 0.2f);
                float h = tall * (0.85f + 0.3f * (float)rnd.NextDouble());
                Vector3 at = new Vector3(q.x, ground(q.x, q.y) - 0.04f, q.y);
                Vector3 head = at + Vector3.up * h;
                stems.Log(at, head, 0.02f + 0.004f * h, 4);
                float turn = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // The cola at the head, a quarter of a metre and a little more on a tall plant.
                float inner = 0.24f + 0.06f * h;
                for (int tier = 0; tier < 4; tier++)
                {
                    // lift is 0, 1/3, 2/3 and 1 up the stalk; the fans shorten and droop less as
                    // they go up.
                    float lift = tier / 3f;
                    float yb = h * 0.3f + lift * (h * 0.7f - inner - 0.1f);
                    for (int k = 0; k < 2; k++)
                    {
                        float ang = turn + 1.1f + tier * 1.9f + k * Mathf.PI + ((float)rnd.NextDouble() - 0.5f) * 0.6f;
                        Fan(fans, at + Vector3.up * yb, ang, Mathf.Lerp(fan, fan * 0.55f, lift), 0.3f - 0.45f * lift);
                    }
                }
                Bud(buds, sugar, rnd, head - Vector3.up * inner, inner, bud);
                N++;
            }
            return N;
        }

        /// <summary>A row of brown tobacco from a to b: a stalk every 0.6 m with seven broad leaves
        /// spiralling up it, the lowest longest, and a head of pink flowers. Returns the plants.</summary>
        private static int TobaccoRow(Mb stems, Mb leaves, Mb flowers, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b)
        {
            float len = Vector2.Distance(a, b);
            if (len < 0.6f) return 0;
            Vector2 dir = (b - a) / len;
            int N = 0;
            for (float u = 0.3f; u < len - 0.2f; u += 0.6f)
            {
                Vector2 q = a + dir * (u + ((float)rnd.NextDouble() - 0.5f) * 0.1f);
                float h = 1.4f + 0.5f * (float)rnd.NextDouble();
                Vector3 at = new Vector3(q.x, ground(q.x, q.y) - 0.04f, q.y);
                Vector3 head = at + Vector3.up * h;
                stems.Log(at, head, 0.022f, 4);
                float turn = (float)rnd.NextDouble() * Mathf.PI * 2f;
                for (int k = 0; k < 7; k++)
                {
                    float r = 0.16f + k * (h - 0.4f) / 6f;
                    // 2.2 rad between leaves sets them round the stalk in a loose spiral.
                    float ang = turn + k * 2.2f;
                    float w = 0.72f - 0.05f * k;
                    Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    Vector3 butt = at + Vector3.up * r + outward * (w * 0.45f);
                    Vector3 up = (outward * 0.75f + Vector3.up * (0.34f - 0.1f * k)).normalized;
                    leaves.Card(butt, Vector3.Cross(up, Vector3.up).normalized, up, w * 0.55f, w);
                }
                foreach (float cross in new float[] { 0f, 90f })
                    flowers.Card(head + Vector3.up * 0.1f, Quaternion.AngleAxis(turn * Mathf.Rad2Deg + cross, Vector3.up) * Vector3.right, Vector3.up, 0.24f, 0.24f);
                N++;
            }
            return N;
        }

        // -- The fort. --

        /// <summary>The fort's greenery: ivy on two lattices against the porch wall and round its
        /// two windows, ivy up the west half of the sea wall, wisteria on the porch columns
        /// hanging from the porch eaves, and the wisteria arch over the west path between the two
        /// cypresses. Timber goes into beams.</summary>
        private void Greenery(Transform root, Shader sh, Mb beams)
        {
            // A fixed seed grows the same greenery on every build.
            System.Random rnd = new System.Random(151);
            Mb ivy = new Mb(1f, false);
            Mb leaves = new Mb(1f, false);
            Mb flowers = new Mb(1f, false);
            Mb stems = new Mb(0.6f, false);
            List<string> said = new List<string>();
            if (_ivy.Value)
            {
                // Two lattices on the porch wall's outer face, one west of its first window and one
                // between its two windows (at 4 and 8 along the wall, as Build pierces them).
                foreach (float lx in new float[] { 2f, 6f })
                {
                    float z0 = NZ1 + 0.08f, z1 = NZ1 + 0.12f;
                    beams.Box(V(lx - 0.62f, 0f, z0), V(lx - 0.56f, 2.5f, z1));
                    beams.Box(V(lx + 0.56f, 0f, z0), V(lx + 0.62f, 2.5f, z1));
                    beams.Box(V(lx - 0.62f, 2.44f, z0), V(lx + 0.62f, 2.5f, z1));
                    beams.Box(V(lx - 0.62f, 0.3f, z0), V(lx + 0.62f, 0.36f, z1));
                    // The diagonal slats both ways, 0.3 m apart: the lines x - y = k rising to the
                    // east and x + y = k falling to it, each cut to the frame's inside.
                    float xa = lx - 0.56f, xb = lx + 0.56f, ya = 0.36f, yb = 2.44f;
                    for (float k = xa - yb + 0.15f; k < xb - ya; k += 0.3f)
                    {
                        float lo = Mathf.Max(ya, xa - k), hi = Mathf.Min(yb, xb - k);
                        if (hi - lo > 0.05f) beams.Log(V(lo + k, lo, z0 + 0.02f), V(hi + k, hi, z0 + 0.02f), 0.012f, 4);
                    }
                    for (float k = xa + ya + 0.15f; k < xb + yb; k += 0.3f)
                    {
                        float lo = Mathf.Max(ya, k - xb), hi = Mathf.Min(yb, k - xa);
                        if (hi - lo > 0.05f) beams.Log(V(k - lo, lo, z0 + 0.03f), V(k - hi, hi, z0 + 0.03f), 0.012f, 4);
                    }
                    BoxCol(root, "lattice", V(lx - 0.62f, 0f, NZ1), V(lx + 0.62f, 2.5f, z1));
                    IvyWall(ivy, rnd, V(lx - 0.6f, 0f, z1 + 0.02f), Vector3.right, Vector3.forward, 1.2f, 2.3f, new List<float[]>(), null);
                }
                // The two ground windows of the porch wall grown round, the glass left clear.
                foreach (float wx in new float[] { 4f, 8f })
                {
                    List<float[]> glass = new List<float[]> { new float[] { 0.95f, 1f, 1f, 2.3f } };
                    IvyWall(ivy, rnd, V(wx - 0.95f, 0f, NZ1 + 0.03f), Vector3.right, Vector3.forward, 1.9f, 2.7f, glass, null);
                }
                said.Add("ivy on two lattices against the porch wall and round its two windows");
            }
            if (_ivyWall.Value)
            {
                // The sea wall's west half, over its ground windows there (their glass left
                // clear): each is {centre along the wall from its west end, width, sill, head}.
                float halfLen = (NX1 - NX0) * 0.5f;
                List<float[]> glass = new List<float[]>();
                foreach (float wx in new float[] { -3f, 1f, 5f, 9f })
                    if (wx > NX0 && wx - NX0 < halfLen) glass.Add(new float[] { wx - NX0, 1f, 1f, 2.3f });
                IvyWall(ivy, rnd, V(NX0, 0f, NZ0 - 0.03f), Vector3.right, Vector3.back, halfLen, 2.8f, glass, null);
                said.Add("ivy up the west half of the sea wall over " + glass.Count + " window(s)");
            }
            int bunches = 0;
            if (_wisteria.Value)
            {
                // The porch's front columns, as Build sets them; the vines climb the second and the
                // fourth and run along the front beam both ways from them.
                float colIn = 0.6f, span = (PX1 - WX0 - 2f * colIn) / 4f, cz = PZ1 - colIn;
                foreach (int ci in new int[] { 1, 3 })
                {
                    float cx = WX0 + colIn + ci * span;
                    PostVine(stems, leaves, rnd, V(cx, 0f, cz + 0.3f), 2.3f);
                    foreach (float sgn in new float[] { -1f, 1f })
                    {
                        // Nothing hangs over the steps down to the beach (x -3 to -1).
                        float g0 = (-3f - cx) * sgn, g1 = (-1f - cx) * sgn;
                        bunches += EaveVine(leaves, flowers, rnd, V(cx, 2.6f, cz + 0.26f), V(cx + sgn * span * 0.9f, 2.6f, cz + 0.26f), Vector3.forward, new float[] { g0, g1 });
                    }
                }
                said.Add("wisteria up two porch columns, " + bunches + " bunch(es) hanging from the porch eaves");
            }
            if (_arbour.Value)
            {
                int hung = SfArch(root, beams, stems, leaves, flowers, rnd);
                if (hung >= 0) { bunches += hung; said.Add("the wisteria arch over the west path between the cypresses (" + hung + " bunch(es))"); }
            }
            ivy.Make(root, "ivy", Cutout(sh, IvyTex(256, 4433, new Color32(34, 78, 30, 255), new Color32(96, 150, 60, 255)), "ivy", Color.white));
            stems.Make(root, "wisteria stems", Mat(sh, Mottled(16, new Color32(92, 74, 52, 255), 8f, 2, 133, 0f)));
            leaves.Make(root, "wisteria leaves", Cutout(sh, IvyTex(256, 19, new Color32(70, 120, 40, 255), new Color32(140, 190, 80, 255)), "wisteria leaves", Color.white));
            flowers.Make(root, "wisteria", Cutout(sh, WisteriaTex(128, 256, 23), "wisteria", Color.white));
            Logger.LogInfo("CalvoTix: the greenery - " + (said.Count > 0 ? string.Join("; ", said.ToArray()) : "none, all switched off") + ".");
        }

        /// <summary>The timber arch over the west path where it passes between the two cypresses,
        /// hung with wisteria. Returns the racemes hung, -1 when the path's line can't be found.</summary>
        private int SfArch(Transform root, Mb beams, Mb stems, Mb leaves, Mb flowers, System.Random rnd)
        {
            Transform island = root.parent;
            if (island == null) return -1;
            // The two cypresses' places and the west path, in the fort's frame.
            Func<float, float, Vector2> toRoot = (x, z) =>
            {
                Vector3 p = root.InverseTransformPoint(island.TransformPoint(new Vector3(x, 0f, z)));
                return new Vector2(p.x, p.z);
            };
            Vector2 t0 = toRoot(RoadTrees[0], RoadTrees[1]), t1 = toRoot(RoadTrees[2], RoadTrees[3]);
            List<Vector2> path = new List<Vector2> { new Vector2(_westStart.x, _westStart.z) };
            for (int i = 0; i + 1 < WestPathPts.Length; i += 2) path.Add(toRoot(WestPathPts[i], WestPathPts[i + 1]));
            // The arch stands where the path comes nearest the middle between the trees.
            Vector2 mid = (t0 + t1) * 0.5f;
            Vector2 at = path[0], run = Vector2.right;
            float best = float.MaxValue;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                Vector2 seg = path[i + 1] - path[i];
                if (seg.sqrMagnitude < 0.0001f) continue;
                float u = Mathf.Clamp01(Vector2.Dot(mid - path[i], seg) / seg.sqrMagnitude);
                Vector2 q = path[i] + seg * u;
                float d = Vector2.Distance(q, mid);
                if (d < best) { best = d; at = q; run = seg.normalized; }
            }
            if (best == float.MaxValue) return -1;
            Vector3 along = new Vector3(run.x, 0f, run.y);
            Vector3 across = new Vector3(run.y, 0f, -run.x);
            Vector3 c = V(at.x, 0f, at.y);
            // 2.4 m clear over the path where it passes under the middle.
            float top = Ground(c.x, c.z) + 2.4f;
            int hung = 0;
            foreach (float side in new float[] { -1f, 1f })
            {
                foreach (float end in new float[] { -0.3f, 0.3f })
                {
                    Vector3 foot = c + across * (side * 1.1f) + along * end;
                    foot.y = Ground(foot.x, foot.z);
                    beams.Box(foot + V(-0.05f, -0.4f, -0.05f), V(foot.x + 0.05f, top, foot.z + 0.05f));
                    BoxCol(root, "arch post", foot + V(-0.05f, 0f, -0.05f), V(foot.x + 0.05f, top, foot.z + 0.05f));
                }
                // A header along each side, each end post to end post.
                Vector3 h0 = c + across * (side * 1.1f) - along * 0.4f, h1 = c + across * (side * 1.1f) + along * 0.4f;
                beams.Log(V(h0.x, top + 0.06f, h0.z), V(h1.x, top + 0.06f, h1.z), 0.06f, 6);
                Vector3 vineFoot = c + across * (side * 1.1f) + along * 0.3f;
                vineFoot.y = Ground(vineFoot.x, vineFoot.z);
                PostVine(stems, leaves, rnd, vineFoot, top - vineFoot.y);
            }
            // The arch's ribs: five bows over the path, from header to header, rising 0.45 m in
            // the middle.
            for (int k = 0; k < 5; k++)
            {
                Vector3 o = c + along * (-0.4f + 0.2f * k);
                Vector3 prev = o - across * 1.15f + Vector3.up * (top + 0.1f);
                for (int s = 1; s <= 6; s++)
                {
                    float t = s / 6f;
                    Vector3 p = o + across * Mathf.Lerp(-1.15f, 1.15f, t) + Vector3.up * (top + 0.1f + 0.45f * Mathf.Sin(t * Mathf.PI));
                    beams.Log(prev, p, 0.035f, 5);
                    prev = p;
                }
            }
            // The wisteria along both sides of the top, hanging outward and into the way.
            foreach (float side in new float[] { -1f, 1f })
            {
                Vector3 e0 = c + across * (side * 0.9f) - along * 0.45f + Vector3.up * (top + 0.3f);
                Vector3 e1 = c + across * (side * 0.9f) + along * 0.45f + Vector3.up * (top + 0.3f);
                hung += EaveVine(leaves, flowers, rnd, e0, e1, across * side, new float[0]);
                hung += EaveVine(leaves, flowers, rnd, e1, e0, -across * side, new float[0]);
            }
            return hung;
        }

        /// <summary>A fireplace against the wall's inner face at x, centred on z, from the floor
        /// at y0 up to y1: a stone chimney breast in coursed blocks over a mortar core, its firebox
        /// lined with brick and sooted, a stone hearth and lintel and a timber mantel shelf. Its
        /// fire's place goes into _fortFires.</summary>
        private void Fireplace(Mb[] palette, Mb mortar, Mb brick, Mb stone, Mb beams, Transform g, float x, float z, float y0, float y1, int seed)
        {
            // The breast stands 0.8 m out of the wall, as deep as the stack Build sets on the roof
            // over it.
            float xf = x - 0.8f;
            // As wide as the apse end allows, at most 1.9 m, with the opening 0.35 m in from each
            // side.
            float half = Mathf.Clamp((AZ1 - AZ0) * 0.5f - 0.4f, 0.45f, 0.95f);
            float open = Mathf.Clamp(half - 0.35f, 0.2f, 0.5f);
            float fbD = 0.5f;
            float hearth = y0 + 0.12f;
            float lintel = hearth + Mathf.Min(0.85f, (y1 - y0) * 0.4f);
            float lintelTop = lintel + 0.22f, shelf = lintelTop + 0.12f;
            // The core: both jambs, the back behind the firebox and everything over the opening.
            mortar.Box(V(xf, y0, z - half), V(x, lintel, z - open));
            mortar.Box(V(xf, y0, z + open), V(x, lintel, z + half));
            mortar.Box(V(xf + fbD, y0, z - open), V(x, lintel, z + open));
            mortar.Box(V(xf, lintel, z - half), V(x, y1, z + half));
            // The firebox: a brick floor at the hearth's height, brick back and sides.
            brick.Box(V(xf, y0, z - open), V(xf + fbD, hearth, z + open));
            brick.Box(V(xf + fbD - 0.06f, hearth, z - open), V(xf + fbD, lintel, z + open));
            brick.Box(V(xf, hearth, z - open), V(xf + fbD - 0.06f, lintel, z - open + 0.06f));
            brick.Box(V(xf, hearth, z + open - 0.06f), V(xf + fbD - 0.06f, lintel, z + open));
            Mb soot = new Mb(1f, false);
            soot.Box(V(xf + fbD - 0.066f, hearth + 0.05f, z - open + 0.07f), V(xf + fbD - 0.06f, lintel - 0.01f, z + open - 0.07f));
            soot.Box(V(xf + 0.05f, lintel - 0.006f, z - open + 0.06f), V(xf + fbD - 0.06f, lintel - 0.001f, z + open - 0.06f));
            // The hearth stone before the opening, the lintel over it and the mantel shelf over that.
            stone.Box(V(xf - 0.5f, y0, z - open - 0.3f), V(xf, hearth, z + open + 0.3f));
            stone.Box(V(xf - 0.05f, lintel, z - open - 0.15f), V(xf + 0.3f, lintelTop, z + open + 0.15f));
            beams.Box(V(xf - 0.22f, shelf, z - half - 0.08f), V(xf + 0.02f, shelf + 0.08f, z + half + 0.08f));
            // The facing: courses meeting the opening's top, the lintel's top and the shelf, each
            // run along the breast's front round the opening and back along its two sides.
            StoneWork sw = new StoneWork(palette, seed);
            sw.Lay(y0, y1, hearth, lintel, lintelTop, shelf);
            Vector3 front = V(xf, 0f, z - half);
            foreach (float[] c in sw.Courses)
            {
                float cy0 = c[0], cy1 = c[1];
                // Beside the opening the run stops at its jambs, beside the lintel at the lintel's
                // ends.
                float gap = cy0 < lintel - 0.001f ? open : cy0 < lintelTop - 0.001f ? open + 0.15f : -1f;
                if (cy0 < hearth - 0.001f) gap = open + 0.3f;
                if (gap < 0f) sw.Run(front, Vector3.forward, Vector3.left, 0f, 2f * half, cy0, cy1);
                else
                {
                    sw.Run(front, Vector3.forward, Vector3.left, 0f, half - gap, cy0, cy1);
                    sw.Run(front, Vector3.forward, Vector3.left, half + gap, 2f * half, cy0, cy1);
                }
                sw.Run(V(xf, 0f, z - half), Vector3.right, Vector3.back, 0f, x - xf, cy0, cy1);
                sw.Run(V(xf, 0f, z + half), Vector3.right, Vector3.forward, 0f, x - xf, cy0, cy1);
            }
            // Solid round the firebox but not across its mouth, so the fire in it can be reached.
            BoxCol(g, "fireplace", V(xf, y0, z - half), V(x, lintel, z - open));
            BoxCol(g, "fireplace", V(xf, y0, z + open), V(x, lintel, z + half));
            BoxCol(g, "fireplace", V(xf + fbD, y0, z - open), V(x, lintel, z + open));
            BoxCol(g, "fireplace", V(xf, lintel, z - half), V(x, y1, z + half));
            BoxCol(g, "hearth", V(xf - 0.5f, y0, z - open - 0.3f), V(xf + fbD, hearth, z + open + 0.3f));
            if (_fortSoot == null)
                _fortSoot = Mat(_farmSh != null ? _farmSh : Shader.Find("Standard"), Mottled(64, new Color32(36, 31, 28, 255), 7f, 5, 8841, 0.03f));
            soot.Make(g, "firebox (sooted)", _fortSoot);
            // The fire's place: on the firebox floor, facing out into the room.
            GameObject place = new GameObject("fireplace");
            place.transform.SetParent(g, false);
            place.transform.localPosition = V(xf + fbD * 0.5f, hearth, z);
            place.transform.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
            _fortFires.Add(place);
        }

        /// <summary>The chimney stack on the roof deck over the fireplaces, x0 to x1 deep and 1.1 m
        /// wide about z, from y0 to y1: coursed stone over a mortar core, a band and a slab round
        /// its top with the flue left open, and a pot over the flue.</summary>
        private static void Chimney(Mb[] palette, Mb mortar, Mb stone, Transform g, float x0, float x1, float z, float y0, float y1, int seed)
        {
            float half = 0.55f;
            float capAt = y1 - 0.14f;
            // The core reaches down into the roof deck.
            mortar.Box(V(x0 + 0.02f, y0 - 0.3f, z - half + 0.02f), V(x1 - 0.02f, y1, z + half - 0.02f));
            StoneWork sw = new StoneWork(palette, seed);
            sw.Lay(y0, capAt);
            foreach (float[] c in sw.Courses)
            {
                sw.Run(V(x0, 0f, z - half), Vector3.forward, Vector3.left, 0f, 2f * half, c[0], c[1]);
                sw.Run(V(x1, 0f, z - half), Vector3.forward, Vector3.right, 0f, 2f * half, c[0], c[1]);
                sw.Run(V(x0, 0f, z - half), Vector3.right, Vector3.back, 0f, x1 - x0, c[0], c[1]);
                sw.Run(V(x0, 0f, z + half), Vector3.right, Vector3.forward, 0f, x1 - x0, c[0], c[1]);
            }
            // The band round the top, proud of the blocks.
            Cornice(stone, g, capAt, y1, 0.08f, x0, z - half, x1, z + half);
            // The slab over it in four pieces round the 0.3 m flue.
            float fx0 = (x0 + x1) * 0.5f - 0.15f, fx1 = fx0 + 0.3f, fz0 = z - 0.15f, fz1 = z + 0.15f;
            float slab = y1 + 0.07f;
            stone.Box(V(x0 - 0.08f, y1, z - half - 0.08f), V(fx0, slab, z + half + 0.08f));
            stone.Box(V(fx1, y1, z - half - 0.08f), V(x1 + 0.08f, slab, z + half + 0.08f));
            stone.Box(V(fx0, y1, z - half - 0.08f), V(fx1, slab, fz0));
            stone.Box(V(fx0, y1, fz1), V(fx1, slab, z + half + 0.08f));
            stone.Log(V((fx0 + fx1) * 0.5f, slab, z), V((fx0 + fx1) * 0.5f, slab + 0.32f, z), 0.13f, 10);
            BoxCol(g, "chimney", V(x0, y0, z - half), V(x1, slab, z + half));
        }

        /// <summary>The fort's fireplaces lit: each place Fireplace left gets the game-like fire
        /// that burns logs, its smoke out of the chimney top at smokeAt.</summary>
        private void FortFires(Transform root, Vector3 smokeAt)
        {
            GameObject top = new GameObject("chimney top");
            top.transform.SetParent(root, false);
            top.transform.localPosition = smokeAt;
            // Facing up, as the Chronos house's chimney top does.
            top.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.left);
            int layer = WorldButtonLayer();
            List<string> said = new List<string>();
            for (int k = 0; k < _fortFires.Count; k++)
            {
                GameObject at = _fortFires[k];
                if (at == null) continue;
                HouseFireplace fire = at.AddComponent<HouseFireplace>();
                fire.logsHeld = 12;
                fire.hoursPerLog = 4f;
                // Stone hearths take firedogs rather than the grate of the Chronos house.
                fire.firedogs = true;
                fire.grate = false;
                fire.showMax = 4;
                fire.smokeAt = top.transform;
                said.Add("storey " + (k + 1) + ": " + fire.Init(layer));
            }
            Logger.LogInfo("CalvoTix: the fort's " + said.Count + " fireplace(s) laid for fires, their smoke out of the chimney on the roof - " + string.Join("; ", said.ToArray()) + ".");
        }

        /// <summary>The fort's windows that Build left open for shutters: the upper storeys'
        /// embrasures and the tower's windows, then the ground floor's, each with its frame,
        /// casements and inside shutters. Returns a note for the log.</summary>
        private string FortUpperWindows(Transform root, Material wood, Material boards, Material glass)
        {
            int layer = WorldButtonLayer();
            int n = 0, up = 0, upShut = 0, down = 0, downShut = 0, raised = 0;
            List<string> narrow = new List<string>();
            // Numbered in build order, which gives the keyless upper windows the same save key on
            // every build.
            foreach (FortWin w in _fortWins)
            {
                n++;
                int square;
                // Nothing stands inside an upper window, so its shutters open full without a test.
                if (FortWindow(root, w, n, wood, boards, glass, layer, false, out square)) upShut++;
                up++;
                if (square > 0) narrow.Add(w.where + " " + square + " degrees");
            }
            foreach (FortWin w in _fortWinsGround)
            {
                n++;
                int square;
                // The ground floor's shutters are tested against what stands there.
                bool kept = FortWindow(root, w, n, wood, boards, glass, layer, true, out square);
                down++;
                if (kept) downShut++;
                if (kept && _lastFootRaised) raised++;
                if (square > 0) narrow.Add(w.where + " downstairs " + square + " degrees");
            }
            return up + " upstairs window(s) with casements, " + upShut + " of them with shutters; " + down + " downstairs window(s), " + downShut
                + " with shutters (" + raised + " on the raised foot)" + (narrow.Count > 0 ? "; shutters opening less than full: " + string.Join(", ", narrow.ToArray()) : "");
        }

        /// <summary>The tower's turning stair in a room ix0..ix1 by iz0..iz1, storeys h high: a
        /// first flight along the north wall to a square landing in the north-east corner, a
        /// second back along the east wall to the floor above, a door's width of floor left clear
        /// at the foot and the head.</summary>
        private TowerStair TowerStairPlan(float ix0, float ix1, float iz0, float iz1, float h)
        {
            TowerStair st = new TowerStair();
            st.w = Tread;
            st.xLand = ix1 - st.w;
            st.zLand = iz1 - st.w;
            // Risers of at most Riser, the old straight flight's, the top tread level with the
            // floor above.
            st.risers = Mathf.Max(2, Mathf.CeilToInt(h / Riser - 0.001f));
            st.r = h / st.risers;
            float runX = Mathf.Max(0.5f, st.xLand - ix0 - DoorW);
            float runZ = Mathf.Max(0.5f, st.zLand - iz0 - DoorW);
            // The risers are shared between the flights in the ratio of their runs, at least one
            // each, and one going fits both runs, at most TurnGoing.
            st.n1 = Mathf.Clamp(Mathf.RoundToInt(st.risers * runX / (runX + runZ)), 1, st.risers - 1);
            st.n2 = st.risers - st.n1;
            st.g = Mathf.Min(TurnGoing, runX / st.n1, runZ / st.n2);
            // The first flight's top tread is the landing's height.
            st.lh = st.n1 * st.r;
            st.xFoot = st.xLand - st.n1 * st.g;
            st.zHead = st.zLand - st.n2 * st.g;
            st.clearFoot = st.xFoot - ix0;
            st.clearHead = st.zHead - iz0;
            // The floor above is open over the first flight from where one walking up it would
            // no longer have Headroom under the floor's joists.
            st.xOpen = Mathf.Clamp(st.xFoot + (h - 0.42f - Headroom) / st.r * st.g, st.xFoot, st.xLand);
            return st;
        }

        // The boxes the Fort house gave to the rain, taken back when they are no longer its rain
        // stop or the house is out of reach.
        private readonly List<Component> _rainGiven = new List<Component>();

        /// <summary>Keeps the game's falling rain out of the Fort house: a kill box over the
        /// house's floor, given to each rain system of the game while the house is near.</summary>
        private void FortRainStop()
        {
            if (_fortFrame == null)
            {
                // The box went with the frame.
                _rainStop = null;
                return;
            }
            if (Time.time < _nextRainCheck) return;
            _nextRainCheck = Time.time + 2f;
            Vector2 p0 = HouseFloor[0], p1 = HouseFloor[1], p2 = HouseFloor[2], p3 = HouseFloor[3];
            Vector2 mid = (p0 + p1 + p2 + p3) * 0.25f;
            if (_rainStop == null)
            {
                GameObject stop = new GameObject("house rain stop") { layer = 2 };   // Ignore Raycast
                stop.transform.SetParent(_fortFrame, false);
                Vector2 da = p1 - p0, db = p2 - p1;
                // Lined up with the floor's p1 to p2 edge, as the floor hold's box is, from the
                // floor up 3 m, 5 cm inside the walls.
                stop.transform.localPosition = new Vector3(mid.x, HouseFloorY + 1.5f, mid.y);
                stop.transform.localRotation = Quaternion.LookRotation(new Vector3(db.x, 0f, db.y).normalized, Vector3.up);
                _rainStop = stop.AddComponent<BoxCollider>();
                _rainStop.isTrigger = true;
                _rainStop.size = new Vector3(da.magnitude - 0.1f, 3f, db.magnitude - 0.1f);
                _rainSystems = 0;
            }
            Camera cam = Camera.main;
            bool near = cam != null && (cam.transform.position - _rainStop.transform.position).sqrMagnitude <= 400f * 400f;
            if (!near && _rainGiven.Count == 0) return;
            // The game's rain systems are looked up again at most every 30 s.
            if (_rainList == null || Time.time > _rainListAt + 30f)
            {
                _rainList = UnityEngine.Object.FindObjectsOfType<Rain>();
                _rainListAt = Time.time;
            }
            int given = 0;
            foreach (Rain rain in _rainList)
            {
                if (rain == null) continue;
                ParticleSystem[] systems = null;
                try { systems = Traverse.Create(rain).Field("rains").GetValue<ParticleSystem[]>(); }
                catch (Exception) { }
                if (systems == null) continue;
                foreach (ParticleSystem ps in systems)
                {
                    if (ps == null) continue;
                    ParticleSystem.TriggerModule trigger = ps.trigger;
                    for (int i = 0; i < trigger.maxColliderCount; i++)
                    {
                        Component c = trigger.GetCollider(i);
                        if (c != null && _rainGiven.Contains(c) && (!near || c != _rainStop)) trigger.SetCollider(i, null);
                    }
                    if (!near) continue;
                    bool listed = false;
                    int free = -1;
                    for (int i = 0; i < trigger.maxColliderCount; i++)
                    {
                        Component c = trigger.GetCollider(i);
                        if (c == _rainStop) { listed = true; break; }
                        if (c == null && free < 0) free = i;
                    }
                    if (listed) continue;
                    // A trigger the system uses for something else is left alone, as the farm
                    // houses' rain boxes do.
                    if (free >= 0 && (!trigger.enabled || free <= 0 || trigger.inside == ParticleSystemOverlapAction.Kill))
                    {
                        trigger.SetCollider(free, _rainStop);
                        trigger.enabled = true;
                        trigger.inside = ParticleSystemOverlapAction.Kill;
                        trigger.outside = ParticleSystemOverlapAction.Ignore;
                        trigger.enter = ParticleSystemOverlapAction.Kill;
                        trigger.exit = ParticleSystemOverlapAction.Ignore;
                        if (!_rainGiven.Contains(_rainStop)) _rainGiven.Add(_rainStop);
                        given++;
                    }
                }
            }
            _rainGiven.RemoveAll(c => !near || c != _rainStop);
            if (given > 0)
            {
                _rainSystems += given;
                // Noted the first time only, for this box.
                if (_rainSystems == given) Logger.LogInfo("CalvoTix: the Fort house's rain stop given to " + given + " falling-rain system(s) (" + _rainSystems + " in all).");
            }
        }

        // -- The dock's wood. --

        /// <summary>The game's own pier wood for a dock: the textured mesh of a game's dock (the
        /// one under each of its moorings) whose UVs fall in one of the two pier atlases known to
        /// the outpost, with that atlas's pieces. Null when none is loaded.</summary>
        private PierWood GamePierWood(string name)
        {
            Rect[][] setsA = { PierATop, PierABottom, PierASide, PierAEnd, PierABeam, PierAPile, PierACap };
            Rect[][] setsE = { PierETop, PierEBottom, PierESide, PierEEnd, PierEBase };
            foreach (GPButtonDockMooring m in UnityEngine.Object.FindObjectsOfType<GPButtonDockMooring>())
            {
                // Our own moorings, and the game's ones without a dock round them, are passed over.
                if (m == null || m.name.Contains("(outpost)") || m.name.Contains("(Oasis farm)") || m.name.Contains("(Sailwind Farming)")) continue;
                Transform dock = m.transform.parent;
                if (dock == null) continue;
                foreach (MeshFilter mf in dock.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.transform.IsChildOf(m.transform)) continue;
                    Renderer rend = mf.GetComponent<Renderer>();
                    Material gm = rend != null ? rend.sharedMaterial : null;
                    Texture tex = gm != null ? gm.mainTexture : null;
                    if (tex == null) continue;
                    // A wood already taken from this texture is used again without reading a mesh.
                    bool e;
                    Material deck;
                    if (_pierMats.TryGetValue("A|" + tex.name + "|deck", out deck) && deck != null) e = false;
                    else if (_pierMats.TryGetValue("E|" + tex.name + "|deck", out deck) && deck != null) e = true;
                    else
                    {
                        Mesh mesh = mf.sharedMesh;
                        if (mesh == null || !mesh.isReadable) continue;
                        List<Vector2> uvs = new List<Vector2>();
                        mesh.GetUVs(0, uvs);
                        int hitA = SfIslandsHit(uvs, setsA), hitE = SfIslandsHit(uvs, setsE);
                        if (hitA == 0 && hitE == 0) continue;
                        e = hitE > hitA;
                        deck = null;
                    }
                    string key = (e ? "E|" : "A|") + tex.name;
                    // The deck in the game's wood as it is, the bearers under it and the piles in
                    // the water darker.
                    Material under, piles;
                    if (deck == null)
                    {
                        deck = new Material(gm) { name = "calvotix pier deck (" + tex.name + ")" };
                        under = new Material(gm) { name = "calvotix pier bearers (" + tex.name + ")" };
                        piles = new Material(gm) { name = "calvotix pier piles (" + tex.name + ")" };
                        if (under.HasProperty("_Color")) under.color = gm.color * 0.82f;
                        if (piles.HasProperty("_Color")) piles.color = gm.color * 0.7f;
                        _pierMats[key + "|deck"] = deck;
                        _pierMats[key + "|under"] = under;
                        _pierMats[key + "|piles"] = piles;
                    }
                    else
                    {
                        _pierMats.TryGetValue(key + "|under", out under);
                        _pierMats.TryGetValue(key + "|piles", out piles);
                    }
                    if (_pierMatNoted.Add(key))
                        Logger.LogInfo("CalvoTix: the game's pier wood '" + tex.name + "' found on its dock '" + PathOf(dock) + "' (the " + (e ? "second" : "first") + " pier atlas) - taken for " + name + ".");
                    PierWood pw = new PierWood
                    {
                        deck = deck, under = under ?? deck, piles = piles ?? deck,
                        top = e ? PierETop : PierATop,
                        bottom = e ? PierEBottom : PierABottom,
                        side = e ? PierESide : PierASide,
                        end = e ? PierEEnd : PierAEnd,
                        // The second atlas has no beams, piles or caps of its own: its long base
                        // pieces and the boards' ends serve.
                        beam = e ? PierEBase : PierABeam,
                        beamEnd = e ? PierEEnd : PierACap,
                        pile = e ? PierEBase : PierAPile,
                        cap = e ? PierEEnd : PierACap,
                        perM = e ? PierEPerM : PierAPerM,
                        pilePerM = e ? PierEPerM : PierAPerM,
                        said = "in the game's own pier wood ('" + tex.name + "')"
                    };
                    return pw;
                }
            }
            if (_pierMatNoted.Add("none"))
                Logger.LogInfo("CalvoTix: no dock of the game's with its pier wood found (" + name + " asked) - our docks are laid in the farm's own boards and timber.");
            return null;
        }

        // How many atlas islands of the sets hold at least one of the UVs.
        private static int SfIslandsHit(List<Vector2> uvs, Rect[][] sets)
        {
            int hit = 0;
            foreach (Rect[] set in sets)
                foreach (Rect r in set)
                    foreach (Vector2 uv in uvs)
                        if (r.Contains(uv)) { hit++; break; }
            return hit;
        }

        /// <summary>A seed for a dock's wood pattern from its name, the same in every run (the
        /// runtime's string hash is not).</summary>
        private static int PierSeed(string name)
        {
            int h = 23;
            foreach (char c in name ?? "") h = unchecked(h * 31 + c);
            return h & 0x7fffffff;
        }
    }
}
