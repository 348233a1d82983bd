/*
 * Keeps the game's scenery standing on terrain whose heights the mod changes, and also builds a
 * hinged casement window leaf. SetHeightsKeeping reads the old heights before writing the new ones
 * and passes both to GroundRecord. GroundRecord turns the difference into metres, finds the
 * island, resets the terrain's own trees and keeps a GroundChange in _grounds. GroundFollowTick
 * then gives each loaded, active island scenery root for that island to GroundApply once.
 * GroundApply moves the small objects there by the height change beneath them, together with their
 * vertices inside the game's combined meshes. GroundUndo reverses those moves when a region's
 * heights are put back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds one window leaf that fills the hole and is hinged at its left side. It has a
        /// wooden frame band, glass visible from both sides and a convex click collider, and a
        /// GrcWindowLeaf whose open rotation turns it 80 degrees about the hinge.
        /// </summary>
        private void GrcCasementOneLeaf(Transform wt, GrcHole hole, float depth, Material wood, Material glass, AkShutter[] shutters, int layer, string saveKey)
        {
            const float INSET = 0.006f;       // the slip between the frame's inside edge and the glass

            // The leaf is the hole shrunk by INSET at the sides, the bottom and along the arch,
            // with its top y1 kept and its centre at c = 0.
            GrcHole leafHole = new GrcHole
            {
                c = 0f, hw = hole.hw - INSET, y0 = hole.y0 + INSET, y1 = hole.y1, arch = GrcShrink(hole.arch, INSET)
            };
            List<Vector2> leaf = GrcOutline(leafHole);
            float hinge = leafHole.hw;
            for (int i = 0; i < leaf.Count; i++)
                leaf[i] = new Vector2(leaf[i].x + hinge, leaf[i].y);
            Transform hinge_t = new GameObject("casement hinge").transform;
            hinge_t.SetParent(wt, false);
            // Setting z to -depth + 0.03 sets the leaf back into the wall's depth.
            hinge_t.localPosition = new Vector3(-hinge, 0f, -depth + 0.03f);
            GameObject gleaf = new GameObject("casement");
            gleaf.transform.SetParent(hinge_t, false);
            gleaf.layer = layer;
            Mb lw = new Mb(3.6f, 0.9f, false), lh = new Mb(1f, false), lg = new Mb(1f, false);
            // hc is the mean of the outline points. It is used only to tell which side of each
            // edge is the inside.
            Vector2 hc = Vector2.zero;
            foreach (Vector2 v in leaf)
                hc += v;
            hc /= leaf.Count;
            for (int i = 0; i < leaf.Count; i++)
            {
                Vector2 a = leaf[i];
                Vector2 b = leaf[(i + 1) % leaf.Count];
                Vector2 edge = (b - a).normalized;
                Vector2 n = new Vector2(-edge.y, edge.x);
                // The normal is turned toward the middle, so the frame band of width 0.035 m runs
                // inward from the outline.
                if (Vector2.Dot(n, hc - (a + b) * 0.5f) < 0f)
                    n = -n;
                // a2 and b2 form the inner edge of the frame band along this outline edge.
                Vector2 a2 = a + n * 0.035f, b2 = b + n * 0.035f;
                // The band gets a face at z = -0.02 facing back and one at +0.02 facing forward,
                // which makes the frame 4 cm thick.
                for (int f = 0; f < 2; f++)
                {
                    float z = f == 0 ? -0.02f : 0.02f;
                    lw.Poly(new[] { V(a.x, a.y, z), V(b.x, b.y, z), V(b2.x, b2.y, z), V(a2.x, a2.y, z) },
                        z < 0f ? Vector3.back : Vector3.forward, new Vector3(edge.x, edge.y, 0f), Vector3.Cross(z < 0f ? Vector3.back : Vector3.forward, new Vector3(edge.x, edge.y, 0f)));
                }
                // These are the band's side walls: the outer one along the outline faces outward
                // (-n), and the inner one along a2 to b2 faces inward (n).
                lw.Face(V(a.x, a.y, -0.02f), V(b.x, b.y, -0.02f), V(b.x, b.y, 0.02f), V(a.x, a.y, 0.02f), new Vector3(-n.x, -n.y, 0f), new Vector3(edge.x, edge.y, 0f), Vector3.forward);
                lw.Face(V(a2.x, a2.y, -0.02f), V(b2.x, b2.y, -0.02f), V(b2.x, b2.y, 0.02f), V(a2.x, a2.y, 0.02f), new Vector3(n.x, n.y, 0f), new Vector3(edge.x, edge.y, 0f), Vector3.forward);
            }
            // The glass lies at z = 0 and is built twice, the second time with reversed winding
            // and a back normal, so it shows from both sides.
            Vector3[] lhv = new Vector3[leaf.Count], lgv = new Vector3[leaf.Count];
            for (int i = 0; i < leaf.Count; i++)
            {
                lhv[i] = V(leaf[i].x, leaf[i].y, 0f);
                lgv[i] = V(leaf[i].x, leaf[i].y, 0f);
            }
            lg.Poly(lhv, Vector3.forward, Vector3.right, Vector3.up);
            Array.Reverse(lgv);
            lg.Poly(lgv, Vector3.back, Vector3.right, Vector3.up);
            // The click shape is the whole outline at the frame's front and back planes. Because
            // the collider is convex, it becomes one 4 cm slab covering the glass as well as the
            // frame.
            Vector3[] lge = new Vector3[leaf.Count], lgi = new Vector3[leaf.Count];
            for (int i = 0; i < leaf.Count; i++)
            {
                lge[i] = V(leaf[i].x, leaf[i].y, 0.02f);
                lgi[i] = V(leaf[i].x, leaf[i].y, -0.02f);
            }
            lh.Poly(lge, Vector3.forward, Vector3.right, Vector3.up);
            lh.Poly(lgi, Vector3.back, Vector3.right, Vector3.up);
            gleaf.AddComponent<MeshFilter>().sharedMesh = lw.Mesh("casement frame");
            gleaf.AddComponent<MeshRenderer>().sharedMaterial = wood;
            MeshCollider lc = gleaf.AddComponent<MeshCollider>();
            lc.sharedMesh = lh.Mesh("casement click part");
            lc.convex = true;
            lg.Make(gleaf.transform, "casement glass", glass);
            // The leaf component receives the hinge transform, an open rotation of -80 degrees
            // about y, the shutters and the save key.
            GrcWindowLeaf lf = gleaf.AddComponent<GrcWindowLeaf>();
            lf.hinge = hinge_t;
            lf.open = Quaternion.Euler(0f, -80f, 0f);
            lf.shutters = shutters;
            lf.description = "window";
            lf.saveKey = saveKey;
        }

        // Sets the heights and keeps the change, so the game's things on that ground can follow it.
        private static void SetHeightsKeeping(Terrain terr, int x0, int z0, float[,] h, string where)
        {
            // If there is no terrain, no terrain data or no heights, nothing is written or
            // recorded.
            TerrainData td = terr != null ? terr.terrainData : null;
            if (td == null || h == null)
                return;
            float[,] was = null;
            // GetHeights takes width then height, so columns come from h.GetLength(1) and rows
            // from GetLength(0), the same layout SetHeights reads. The read must come before the
            // write. If it throws, the new heights are still written but the change is not
            // recorded.
            try { was = td.GetHeights(x0, z0, h.GetLength(1), h.GetLength(0)); }
            catch (Exception) { was = null; }
            td.SetHeights(x0, z0, h);
            // Without the old heights or a plugin instance there is nothing to compare, so scenery
            // does not follow.
            if (was == null || Instance == null)
                return;
            try { Instance.GroundRecord(terr, x0, z0, was, h, where); }
            catch (Exception ex)
            {
                // _groundNotes is shared with GroundFollowTick, so only the first six such
                // warnings are logged in total.
                if (Instance._groundNotes++ < 6)
                    Instance.Logger.LogWarning("Sailwind Farming: " + where + " - the game's things on that ground not followed: " + ex.Message);
            }
        }

        /// <summary>
        /// Records one height change as a per-point difference in metres, then makes the scenery
        /// and the terrain's trees follow it straight away.
        /// </summary>
        private void GroundRecord(Terrain terr, int x0, int z0, float[,] was, float[,] now, string where)
        {
            TerrainData td = terr.terrainData;
            int h = now.GetLength(0), w = now.GetLength(1);
            float targetH = td.size.y;
            float most = 0f;
            float[,] dm = new float[h, w];
            for (int z = 0; z < h; z++)
            for (int x = 0; x < w; x++)
            {
                // Heightmap values are fractions of the terrain's height, so multiplying by size.y
                // gives metres. For example, size.y 600 and a change of 0.001 give 0.6 m.
                dm[z, x] = (now[z, x] - was[z, x]) * targetH;
                most = Mathf.Max(most, Mathf.Abs(dm[z, x]));
            }
            // If no point changed by 5 mm or more, no record is kept.
            if (most < 0.005f)
                return;                               // nothing worth minding
            GroundChange nc = new GroundChange
            {
                terr = terr, td = td, x0 = x0, z0 = z0, w = w, h = h, dm = dm, where = where, most = most
            };
            try
            {
                // The island is the first entry of Refs.islands that is the terrain or one of its
                // ancestors, since IsChildOf also accepts the transform itself. If none matches or
                // the lookup throws, island keeps the value GroundChange starts with.
                if (Refs.islands != null)
                    for (int i = 0; i < Refs.islands.Length; i++)
                        if (Refs.islands[i] != null && terr.transform.IsChildOf(Refs.islands[i]))
                        {
                            nc.island = i;
                            break;
                        }
            }
            catch (Exception) { }
            // The record is added before the tree pass, so it is kept even when that pass throws.
            _grounds.Add(nc);
            string trees = "";
            try { trees = GroundTrees(nc, was); }
            catch (Exception ex) { trees = "; the ground's own trees not looked at (" + ex.Message + ")"; }
            Logger.LogInfo("Sailwind Farming: " + where + " - the ground's change kept for the game's things on it (island " +
                nc.island + ", " + w + " by " + h + " height points, at most " + most.ToString("F2") + " m)" + trees + ".");
            // The tick runs at once so that scenery already loaded follows without waiting for a
            // later call.
            GroundFollowTick();
        }

        // The terrain's own trees in the changed patch set onto the new height.
        private string GroundTrees(GroundChange c, float[,] was)
        {
            TerrainData td = c.td;
            TreeInstance[] ti = td.treeInstances;
            if (ti == null || ti.Length == 0)
                return "";
            // Tree positions are fractions of the terrain's size. Multiplying by res - 1 gives
            // heightmap grid coordinates, and subtracting the origin gives coordinates within the
            // patch. For example, res 513, p.x 0.5 and x0 200 give gx 56.
            int res = td.heightmapResolution;
            float targetH = td.size.y;
            int over = 0, placed = 0;
            for (int i = 0; i < ti.Length; i++)
            {
                Vector3 p = ti[i].position;
                float gx = p.x * (res - 1) - c.x0, gz = p.z * (res - 1) - c.z0;
                if (gx < 0 || gz < 0 || gx > c.w - 1 || gz > c.h - 1)
                    continue;
                float dh = GroundSample(c.dm, gx, gz);
                // Trees under a change of less than 1 cm are left alone and not counted.
                if (Mathf.Abs(dh) < 0.01f)
                    continue;
                over++;
                // GetInterpolatedHeight takes fractional coordinates and returns the new ground
                // height in metres, so tHere - dh is the ground as it was.
                float tHere = td.GetInterpolatedHeight(p.x, p.z), ptY = p.y * targetH;
                // A tree is placed only if it stood within 5 cm of the old ground and is more than
                // 2 cm off the new ground.
                if (Mathf.Abs(ptY - tHere) < 0.02f || Mathf.Abs(ptY - (tHere - dh)) > 0.05f)
                    continue;                        // already on the new ground, or not on the old one
                // The new height is stored as a fraction again by dividing by size.y.
                ti[i].position = new Vector3(p.x, tHere / targetH, p.z);
                placed++;
            }
            // The edited array takes effect only once it is assigned back, and that is done only
            // when a tree was placed.
            if (placed > 0)
                td.treeInstances = ti;
            return over == 0 ? "" : "; " + over + " of the ground's own tree(s) in it, " + placed + " set onto the new ground (" + (over - placed) + " already on it)";
        }

        /// <summary>
        /// Bilinearly samples the height change at a fractional grid point, with gx as the column
        /// and gz as the row, and returns 0 outside the patch.
        /// </summary>
        private static float GroundSample(float[,] dm, float gx, float gz)
        {
            int h = dm.GetLength(0), w = dm.GetLength(1);
            if (gx < 0 || gz < 0 || gx > w - 1 || gz > h - 1)
                return 0f;
            // Capping at w - 2 and h - 2 keeps the +1 neighbours inside the array. For example, gx
            // = w - 1 gives x0 = w - 2 and u = 1, which lands exactly on the last column.
            int x0 = Mathf.Min(w - 2, Mathf.FloorToInt(gx)), z0 = Mathf.Min(h - 2, Mathf.FloorToInt(gz));
            // A patch only one point wide or tall gives -1 here, so the nearest stored point is
            // used instead.
            if (x0 < 0 || z0 < 0)
                return dm[Mathf.Clamp(Mathf.RoundToInt(gz), 0, h - 1), Mathf.Clamp(Mathf.RoundToInt(gx), 0, w - 1)];
            // Example: gx 2.25 and gz 0.5 give x0 2, z0 0, u 0.25 and v 0.5. The result is a
            // quarter of the way from column 2 to 3 on rows 0 and 1, then halfway between those
            // two values.
            float u = gx - x0, v = gz - z0;
            return Mathf.Lerp(Mathf.Lerp(dm[z0, x0], dm[z0, x0 + 1], u), Mathf.Lerp(dm[z0 + 1, x0], dm[z0 + 1, x0 + 1], u), v);
        }

        /// <summary>
        /// Brings each kept change up to date with the scenery present now. Roots already handled
        /// are keyed in done, so repeated calls only work on what is new.
        /// </summary>
        private void GroundFollowTick()
        {
            if (_grounds.Count == 0)
                return;
            // The loop runs backwards so that RemoveAt does not shift entries not yet visited.
            for (int i = _grounds.Count - 1; i >= 0; i--)
            {
                GroundChange c = _grounds[i];
                // If the terrain data is destroyed the record is useless, so its handled roots are
                // dropped and the record is removed.
                if (c.td == null)
                {
                    foreach (GroundDone dn in c.done.Values)
                        GroundDrop(dn);
                    _grounds.RemoveAt(i);
                    continue;
                }
                // If the terrain object is gone but its data lives on, a terrain using the same
                // data is searched for. When none exists, the record waits for a later call. When
                // one is found, earlier results are dropped and cleared so every root is applied
                // again against it.
                if (c.terr == null)
                {
                    foreach (Terrain t in UnityEngine.Object.FindObjectsOfType<Terrain>())
                        if (t != null && t.terrainData == c.td)
                        {
                            c.terr = t;
                            break;
                        }
                    if (c.terr == null)
                        continue;
                    foreach (GroundDone dn in c.done.Values)
                        GroundDrop(dn);
                    c.done.Clear();
                }
                // Keys of destroyed roots are gathered first, because the dictionary cannot be
                // changed while it is being enumerated.
                List<int> gone = new List<int>();
                foreach (KeyValuePair<int, GroundDone> kv in c.done)
                    if (kv.Value.root == null)
                        gone.Add(kv.Key);
                foreach (int k in gone)
                {
                    GroundDrop(c.done[k]);
                    c.done.Remove(k);
                }
                // A change not tied to an island is never applied to scenery.
                if (c.island < 0)
                    continue;
                for (int s = 0; s < SceneManager.sceneCount; s++)
                {
                    Scene scn = SceneManager.GetSceneAt(s);
                    if (!scn.isLoaded)
                        continue;
                    GameObject[] roots = scn.GetRootGameObjects();
                    foreach (GameObject r in roots)
                    {
                        if (r == null || !r.activeInHierarchy)
                            continue;
                        // Only active root objects carrying an IslandSceneryScene for this
                        // change's island are handled.
                        IslandSceneryScene sc = r.GetComponent<IslandSceneryScene>();
                        if (sc == null || sc.parentIslandIndex != c.island)
                            continue;
                        int key = r.GetInstanceID();
                        if (c.done.ContainsKey(key))
                            continue;
                        // The entry is stored before GroundApply runs, so a root whose apply
                        // throws is not retried on every call.
                        GroundDone dn = new GroundDone { root = r };
                        c.done[key] = dn;
                        try
                        {
                            Logger.LogInfo("Sailwind Farming: " + c.where + " - " + GroundApply(c, r.transform, dn) + ".");
                        }
                        catch (Exception ex)
                        {
                            if (_groundNotes++ < 6)
                                Logger.LogWarning("Sailwind Farming: " + c.where + " - the game's things on that ground not followed: " + ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                }
            }
        }

        // Puts the game's things back where they were when a region's heights are restored, and drops the
        // changes kept for that region.
        private static void GroundUndo(TerrainData td, int x0, int z0, string where)
        {
            if (Instance == null)
                return;
            List<GroundChange> gc = Instance._grounds;
            int back = 0;
            for (int i = gc.Count - 1; i >= 0; i--)
            {
                GroundChange c = gc[i];
                if (c.td != td || c.x0 != x0 || c.z0 != z0)
                    continue;
                foreach (GroundDone dn in c.done.Values)
                {
                    // A destroyed root cannot be moved back, so its entry is only dropped.
                    if (dn.root == null)
                    {
                        Instance.GroundDrop(dn);
                        continue;
                    }
                    foreach (KeyValuePair<Transform, float> mv in dn.moved)
                        if (mv.Key != null)
                        {
                            // Each transform goes down by exactly the dh it was raised, and the
                            // mesh shifts are replayed with a factor of -1.
                            mv.Key.position -= Vector3.up * mv.Value;
                            back++;
                        }
                    Instance.GroundShiftMeshes(dn.shifts, -1f, null);
                }
                gc.RemoveAt(i);
            }
            // The count is logged even when it is zero or no record matched.
            Instance.Logger.LogInfo("Sailwind Farming: " + where + " - the game's things on that ground put back with it (" + back + ").");
        }

        // What is never moved with the ground: the mesh combiner's and our own objects, the terrain, items,
        // shopkeepers, characters, non-kinematic bodies, and anything carrying a component of this mod.
        private static bool GroundSkip(Transform t)
        {
            string n = t.name;
            // The name prefixes are compared case-sensitively.
            if (n.StartsWith("_mesh combiner", StringComparison.Ordinal) || n.StartsWith("Sailwind Farming", StringComparison.Ordinal) ||
                n.StartsWith("CalvoTix", StringComparison.Ordinal))
                return true;
            if (t.GetComponent<Terrain>() != null || t.GetComponent<ShipItem>() != null || t.GetComponent<Shopkeeper>() != null ||
                t.GetComponent<CharacterController>() != null)
                return true;
            Rigidbody rb = t.GetComponent<Rigidbody>();
            // Kinematic bodies are still moved; only bodies driven by physics are skipped.
            if (rb != null && !rb.isKinematic)
                return true;
            Assembly mine = typeof(CalvoTixPlugin).Assembly;
            foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>())
                if (mb != null && mb.GetType().Assembly == mine)
                    return true;
            return false;
        }

        private static bool GroundTree(string n)
        {
            n = n.ToLowerInvariant();
            // "street" is excluded because it contains "tree". For example, "Streetlamp" gives
            // false and "PalmTree_02" gives true.
            return (n.Contains("tree") || n.Contains("palm") || n.Contains("cypress")) && !n.Contains("street");
        }

        /// <summary>
        /// Finds the world-space box around t's own mesh and all its active, non-skipped
        /// descendants, and caches it per transform. It returns false when there is nothing to
        /// measure.
        /// </summary>
        private static bool GroundBounds(Transform t, Dictionary<Transform, Bounds> memo, out Bounds b)
        {
            // "No bounds" is cached as default(Bounds), so a cached zero-size box at the origin is
            // also read back as none.
            if (memo.TryGetValue(t, out b))
                return b.size != Vector3.zero || b.center != Vector3.zero;
            bool any = false;
            b = new Bounds();
            if (t.gameObject.activeInHierarchy)
            {
                MeshFilter mf = t.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    Bounds mb = mf.sharedMesh.bounds;
                    Vector3 ex = mb.extents;
                    // The three low bits of k pick min or max on each axis, giving the eight
                    // corners. Enclosing them after TransformPoint accounts for rotation and
                    // scale.
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = t.TransformPoint(mb.center + new Vector3((k & 1) == 0 ? -ex.x : ex.x, (k & 2) == 0 ? -ex.y : ex.y, (k & 4) == 0 ? -ex.z : ex.z));
                        if (!any)
                        {
                            b = new Bounds(corner, Vector3.zero);
                            any = true;
                        }
                        else
                            b.Encapsulate(corner);
                    }
                }
                foreach (Transform ch in t)
                {
                    Bounds cb;
                    // Skipped children do not count, so for example an item lying on a table does
                    // not enlarge the table's box.
                    if (GroundSkip(ch) || !GroundBounds(ch, memo, out cb))
                        continue;
                    if (!any)
                    {
                        b = cb;
                        any = true;
                    }
                    else
                        b.Encapsulate(cb);
                }
            }
            memo[t] = any ? b : default(Bounds);
            return any;
        }

        // Maps each source mesh the game's mesh combiners merged to its vertex range in the combined child
        // meshes.  Where the vertex counts don't tally, each source is instead marked to be matched by its
        // bounding box against all the combined meshes.
        private Dictionary<MeshFilter, GroundShift> GroundMerged(Transform root, List<string> notes)
        {
            Dictionary<MeshFilter, GroundShift> map = new Dictionary<MeshFilter, GroundShift>();
            // The field is found by reflection once and kept in _combinedField.
            if (_combinedField == null)
                _combinedField = typeof(MeshCombiner).GetField("combinedObjects", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (_combinedField == null)
            {
                notes.Add("the game's merged meshes not readable (no list)");
                return map;
            }
            // Combiners on inactive objects are included.
            foreach (MeshCombiner mc in root.GetComponentsInChildren<MeshCombiner>(true))
            {
                GameObject[] comb = _combinedField.GetValue(mc) as GameObject[];
                if (comb == null || comb.Length == 0)
                    continue;
                // The combined outputs are the combiner's direct children with a mesh, in
                // transform order. The i-th child is matched with the i-th chunk.
                List<MeshFilter> children = new List<MeshFilter>();
                foreach (Transform ct in mc.transform)
                {
                    MeshFilter cmf = ct.GetComponent<MeshFilter>();
                    if (cmf != null && cmf.sharedMesh != null)
                        children.Add(cmf);
                }
                if (children.Count == 0)
                    continue;
                // The sources split into chunks the way the combiner does: a new chunk once more than 65,535 vertices.
                List<List<MeshFilter>> buckets = new List<List<MeshFilter>> { new List<MeshFilter>() };
                int cur = 0;
                foreach (GameObject go in comb)
                {
                    MeshFilter cmf = go != null ? go.GetComponent<MeshFilter>() : null;
                    int vc = cmf != null && cmf.sharedMesh != null ? cmf.sharedMesh.vertexCount : -1;
                    // A source without a mesh makes the chunking unknown, so this whole combiner
                    // falls back to matching by boxes.
                    if (vc < 0)
                    {
                        buckets = null;
                        break;
                    }
                    // Example: sources of 40000, 30000 and 10000 vertices form the chunks [40000]
                    // and [30000, 10000].
                    if (cur + vc > 65535)
                    {
                        buckets.Add(new List<MeshFilter>());
                        cur = 0;
                    }
                    buckets[buckets.Count - 1].Add(cmf);
                    cur += vc;
                }
                // A first source over 65,535 vertices opens a new chunk while the first is still
                // empty, so that empty chunk is removed.
                if (buckets != null && buckets.Count > 0 && buckets[0].Count == 0)
                    buckets.RemoveAt(0);
                // The chunk count must equal the child count, and each chunk's vertex total must
                // equal its child's.
                bool ok = buckets != null && buckets.Count == children.Count;
                if (ok)
                    for (int i = 0; i < children.Count && ok; i++)
                    {
                        int total = 0;
                        foreach (MeshFilter cmf in buckets[i])
                            total += cmf.sharedMesh.vertexCount;
                        if (total != children[i].sharedMesh.vertexCount)
                            ok = false;
                    }
                if (ok)
                {
                    for (int i = 0; i < children.Count; i++)
                    {
                        // In the example, the 30000-vertex source maps to the second child at
                        // start 0 with count 30000, and the 10000 one to start 30000.
                        int off = 0;
                        foreach (MeshFilter cmf in buckets[i])
                        {
                            map[cmf] = new GroundShift { mf = children[i], start = off, count = cmf.sharedMesh.vertexCount };
                            off += cmf.sharedMesh.vertexCount;
                        }
                    }
                }
                else
                {
                    notes.Add("'" + mc.name + "' found by model boxes (its corner count did not tally)");
                    // Every source with a MeshFilter is marked box and given all the combiner's
                    // children as candidates.
                    foreach (GameObject go in comb)
                    {
                        MeshFilter cmf = go != null ? go.GetComponent<MeshFilter>() : null;
                        if (cmf != null)
                            map[cmf] = new GroundShift { box = true, outs = children };
                    }
                }
            }
            return map;
        }

        // Moves the scenery under one island scene root that stands in the changed patch by the height
        // change beneath it, along with its vertices in the combined meshes, and reports what was done.
        private string GroundApply(GroundChange c, Transform root, GroundDone dn)
        {
            TerrainData td = c.td;
            int res = td.heightmapResolution;
            Vector3 tp = c.terr.transform.position;
            Vector3 ts = td.size;
            // This is the grid spacing in metres. For example, size.x 1000 and res 513 give about
            // 1.953 m.
            float spx = ts.x / (res - 1), spz = ts.z / (res - 1);
            // The patch is a world x/z rectangle, with the Rect's y standing for z. It is widened
            // by 1 m on each side, so objects just at the edge still count.
            Rect patch = new Rect(tp.x + c.x0 * spx - 1f, tp.z + c.z0 * spz - 1f, (c.w - 1) * spx + 2f, (c.h - 1) * spz + 2f);
            List<string> notes = new List<string>();
            Dictionary<MeshFilter, GroundShift> merged = null;
            Dictionary<Transform, Bounds> memo = new Dictionary<Transform, Bounds>();
            List<Transform> units = new List<Transform>();
            Action<Transform> visit = null;
            // The search stops at skipped objects, objects with no bounds and objects whose box
            // lies outside the patch.
            visit = delegate (Transform t)
            {
                if (GroundSkip(t))
                    return;
                Bounds tb;
                if (!GroundBounds(t, memo, out tb))
                    return;
                if (tb.max.x < patch.xMin || tb.min.x > patch.xMax || tb.max.z < patch.yMin || tb.min.z > patch.yMax)
                    return;
                float side = Mathf.Max(tb.size.x, tb.size.z);
                bool tree = GroundTree(t.name);
                // Small things, and trees up to a larger size, are moved whole; anything bigger is searched for them.
                if (side <= 3f && tb.size.y <= 12f || tree && side <= 9f && tb.size.y <= 25f)
                {
                    units.Add(t);
                    return;
                }
                // A larger object with a mesh of its own is left in place, and its children are
                // not searched.
                if (t.GetComponent<MeshFilter>() != null)
                    return;
                foreach (Transform ch in t)
                    visit(ch);
            };
            foreach (Transform t in root)
                visit(t);
            int left = 0;
            List<string> named = new List<string>();
            Dictionary<MeshFilter, List<GroundShift>> byMesh = new Dictionary<MeshFilter, List<GroundShift>>();
            foreach (Transform t in units)
            {
                Bounds tb = memo[t];
                // A tree is measured at its own position, anything else at the middle of its bounds; both at
                // their lowest point.
                Vector3 at = GroundTree(t.name) ? new Vector3(t.position.x, tb.min.y, t.position.z) : new Vector3(tb.center.x, tb.min.y, tb.center.z);
                float gx = (at.x - tp.x) / spx - c.x0, gz = (at.z - tp.z) / spz - c.z0;
                float dh = GroundSample(c.dm, gx, gz);
                if (Mathf.Abs(dh) < 0.01f)
                    continue;
                // SampleHeight gives the new ground relative to the terrain's y. Adding tp.y and
                // subtracting dh gives the old ground in world space.
                float tHere = c.terr.SampleHeight(at) + tp.y - dh;
                // Only things whose lowest point lay from 1 m under the old ground to 0.4 m
                // above it are moved; the rest are counted as left.
                if (at.y > tHere + 0.4f || at.y < tHere - 1f)
                {
                    left++;
                    continue;
                }
                if (named.Count < 12)
                    named.Add(t.name + " " + (dh >= 0 ? "+" : "") + dh.ToString("F2") + " m");
                // The merged map is built at most once per call, and only once something is
                // actually moved.
                if (merged == null)
                    merged = GroundMerged(root, notes);
                // Each active mesh filter under the unit that a combiner merged either gets its
                // known vertex range shifted, or has every candidate combined mesh searched by
                // box.
                foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>())
                {
                    GroundShift gs;
                    if (!merged.TryGetValue(mf, out gs))
                        continue;
                    if (!gs.box)
                    {
                        GroundShift sh = new GroundShift { mf = gs.mf, start = gs.start, count = gs.count, dv = Vector3.up * dh };
                        List<GroundShift> ml;
                        if (!byMesh.TryGetValue(gs.mf, out ml))
                        {
                            ml = new List<GroundShift>();
                            byMesh[gs.mf] = ml;
                        }
                        ml.Add(sh);
                    }
                    else if (gs.outs != null)
                        foreach (MeshFilter ch in gs.outs)
                            GroundBoxShift(ch, mf, dh, byMesh);
                }
                // The transform moves only after the box search, so GroundBoxShift compares
                // vertices with the object's old place.
                t.position += Vector3.up * dh;
                dn.moved.Add(new KeyValuePair<Transform, float>(t, dh));
            }
            // Shifts are appended grouped by combined mesh.
            foreach (KeyValuePair<MeshFilter, List<GroundShift>> kv in byMesh)
                dn.shifts.AddRange(kv.Value);
            // The return value is reported as the number of merged meshes that could not be read.
            int failed = GroundShiftMeshes(dn.shifts, 1f, dn);
            if (failed > 0)
                notes.Add(failed + " merged mesh(es) could not be read - those pictures stayed");
            // At most twelve moved things are named, and ", ..." is added when more were moved.
            return "the game's things on that ground kept on it: " + dn.moved.Count + " moved" +
                (named.Count > 0 ? " (" + string.Join(", ", named.ToArray()) + (dn.moved.Count > named.Count ? ", ..." : "") + ")" : "") +
                ", " + dn.shifts.Count + " of their pictures in the merged meshes with them" +
                (left > 0 ? ", " + left + " left (not standing on the ground)" : "") +
                (notes.Count > 0 ? "; " + string.Join("; ", notes.ToArray()) : "");
        }

        /// <summary>
        /// Collects the vertices of the combined mesh cm that lie inside source f's mesh box, and
        /// queues them to move up by delta.
        /// </summary>
        private static void GroundBoxShift(MeshFilter cm, MeshFilter f, float delta, Dictionary<MeshFilter, List<GroundShift>> byMesh)
        {
            // The vertices can be read only from a readable mesh.
            if (cm == null || cm.sharedMesh == null || f == null || f.sharedMesh == null || !cm.sharedMesh.isReadable)
                return;
            Bounds bb = f.sharedMesh.bounds;
            // Expand adds 0.02 to the box size on each axis, a small margin in f's local units.
            bb.Expand(0.02f);
            // The matrix carries cm's local points through world space into f's local space, where
            // f's mesh box is axis-aligned.
            Matrix4x4 m = f.transform.worldToLocalMatrix * cm.transform.localToWorldMatrix;
            Vector3[] vs = cm.sharedMesh.vertices;
            List<int> idx = new List<int>();
            for (int i = 0; i < vs.Length; i++)
                if (bb.Contains(m.MultiplyPoint3x4(vs[i])))
                    idx.Add(i);
            // If no vertex falls inside, nothing is queued for this combined mesh.
            if (idx.Count == 0)
                return;
            GroundShift sh = new GroundShift { mf = cm, box = true, idx = idx, dv = Vector3.up * delta };
            List<GroundShift> ml;
            if (!byMesh.TryGetValue(cm, out ml))
            {
                ml = new List<GroundShift>();
                byMesh[cm] = ml;
            }
            ml.Add(sh);
        }
    }
}
