/*
 * Two jobs share this part of the plugin. The first hangs Spanish moss on oak-like trees around
 * houses. At most every 4 seconds, MossTick takes each house point from MossHouses and
 * BuildingPlace or HousePlace, finds tree colliders near it with MossTreeOf, and has MossTree
 * build strand cards textured by MossTex and kept clear of the ground by MossBelow. A child named
 * MossName marks each tree that has been handled. The second job binds the tree planter's config
 * and installs its Harmony patches, then builds the planter item once from a cloned pot-like game
 * item and puts it in the PrefabsDirectory under PlanterNumber, repopulating the list when needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        void MossTick()
        {
            // The option check comes before the timer, so _mossLook only moves forward while the
            // option is on.
            if (_mossOn == null || !_mossOn.Value || Time.time < _mossLook) return;
            // The next look is scheduled before the camera and playing checks, so a missing camera
            // or a game not yet playing also waits 4 s.
            _mossLook = Time.time + 4f;
            Camera cam = Camera.main;
            if (cam == null || !GameState.playing) return;
            foreach (Vector3 h in MossHouses())
            {
                // Compares squared distances, so houses more than 450 m from the camera are
                // skipped without taking a square root.
                if (((Vector3)h - cam.transform.position).sqrMagnitude > 450f * 450f) continue;
                // Houses whose nearest port is in region 2 are skipped. When there are no ports
                // the result is -1, and those houses are still handled.
                if (RegionNear(h) == 2) continue;
                // Searches every layer (-1) and ignores trigger colliders. Several colliders of
                // one tree resolve to the same tree, and the marker check below stops any repeat.
                foreach (Collider c in Physics.OverlapSphere(h, MossReach, -1, QueryTriggerInteraction.Ignore))
                {
                    Transform tree = MossTreeOf(c);
                    // The MossName child marks a handled tree. Later ticks, and other houses whose
                    // spheres overlap, do nothing to it again.
                    if (tree == null || tree.Find(MossName) != null) continue;
                    // If MossTree throws, an empty marker child is still added, so a failing tree
                    // is not retried every tick. The info and warning logs share one cap of 30
                    // messages through _mossNotes.
                    try { int n = MossTree(tree); _mossTrees++;
                        if (_mossNotes++ < 30) Logger.LogInfo("Merchant Landholdings: Spanish moss hung on '" + tree.name + "' (" + n + " strand(s)), " + Vector3.Distance(tree.position, h).ToString("F0") + " m from a house.");
                    } catch (Exception ex) { new GameObject(MossName).transform.SetParent(tree, false);
                        if (_mossNotes++ < 30) Logger.LogWarning("Merchant Landholdings: the moss on '" + tree.name + "' - " + ex.Message); }
                }
            }
        }

        /// <summary>Where the kept buildings and the game's houses stand, in world space.</summary>
        IEnumerable<Vector3> MossHouses()
        {
            // Only kept estates with an active building give a point. Their reach is discarded
            // here.
            foreach (MaleficEstate e in KeptEstates()) if (e != null && e.building != null && e.building.activeInHierarchy)
                { yield return BuildingPlace(e.building, out _); }
            // Asks the save manager for objects 201 to 206 and keeps only those tagged House. A
            // lookup that throws counts as absent. A house that is also a kept estate's object may
            // be yielded twice at the same point, and the marker check makes the second pass a
            // no-op.
            if (SaveLoadManager.instance != null)
                for (int i = 201; i <= 206; i++)
                { SaveableObject so = null; try { so = SaveLoadManager.instance.GetObject(i); } catch (Exception) { }
                  if (so != null && so.CompareTag("House")) yield return HousePlace(so, out var _); }
        }

        /// <summary>
        /// The result is cached per instance ID in _bldPlace as a Vector4. Its xyz is the
        /// renderers' joint centre in the building's local space, and its w is the world extents'
        /// magnitude. Because the centre is stored locally, a moved building still maps correctly.
        /// Example: renderers spanning 8×4×6 m give extents (4,2,3) and a reach of √29 ≈ 5.39 m.
        /// </summary>
        static Vector3 BuildingPlace(GameObject b, out float reach)
        {
            int id = b.GetInstanceID();
            if (!_bldPlace.TryGetValue(id, out var p))
            {
                // Every renderer of the building: its centre, in its own space, and its reach around it.
                Bounds w = new Bounds(b.transform.position, Vector3.zero);
                bool any = false;
                // Only active children count. Particle renderers and renderers with zero-size
                // bounds are left out.
                foreach (Renderer r in b.GetComponentsInChildren<Renderer>(false))
                    if (r != null && !(r is ParticleSystemRenderer) && r.bounds.size != Vector3.zero) { if (!any) { w = r.bounds; any = true; } else w.Encapsulate(r.bounds); }
                Vector3 loc = b.transform.InverseTransformPoint(w.center);
                p = new Vector4(loc.x, loc.y, loc.z, any ? w.extents.magnitude : 0f);
                // Nothing is cached when no renderer counted, so such a building is measured again
                // on every call, returning its own position with reach 0.
                if (any) _bldPlace[id] = p;
            }
            reach = p.w;
            return b.transform.TransformPoint(new Vector3(p.x, p.y, p.z));
        }

        /// <summary>A house's centre and reach: a kept building's own, else its Collider's box,
        /// else its transform.</summary>
        Vector3 HousePlace(SaveableObject so, out float reach)
        {
            reach = 0f;
            foreach (MaleficEstate e in KeptEstates())
                if (e != null && e.so == so && e.building != null && e.building.activeInHierarchy)
                    return BuildingPlace(e.building, out reach);
            Collider c = so.GetComponent<Collider>();
            // A collider's bounds are a world-space box, so their centre is used directly.
            if (c != null && c.bounds.size != Vector3.zero) { reach = c.bounds.extents.magnitude; return c.bounds.center; }
            return so.transform.position;
        }

        /// <summary>The oak or live oak a collider belongs to (no stumps, no orange trees,
        /// no triggers).</summary>
        static Transform MossTreeOf(Collider c)
        {
            if (c == null || c.isTrigger) return null;
            // Walks from the collider up through its parents and returns the first whose name
            // matches.
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                string n = t.name;
                // The prefix test and the "stump" and "orange" tests are ordinal, so they are
                // case-sensitive.
                foreach (string want in MossTrees)
                    if (n.StartsWith(want, StringComparison.Ordinal) && n.IndexOf("stump", StringComparison.Ordinal) < 0 && n.IndexOf("orange", StringComparison.Ordinal) < 0)
                        return t;
                // The scenery check runs after the name test, so the scenery object itself can
                // still match. Nothing above it is searched.
                if (t.GetComponent<IslandSceneryScene>() != null) break;  // stop at the island's scenery
            }
            return null;
        }

        /// <summary>The region of the nearest Port to a point (0..2); -1 if there is nothing to ask.</summary>
        static int RegionNear(Vector3 p)
        {
            if (Port.ports == null) return -1;
            Port near = null; float best = float.MaxValue;
            foreach (Port pt in Port.ports)
                if (pt != null && (int)pt.region >= 0 && (int)pt.region <= 2 && (pt.transform.position - p).sqrMagnitude < best)
                { best = (pt.transform.position - p).sqrMagnitude; near = pt; }
            return near != null ? (int)near.region : -1;
        }

        /// <summary>Hangs Spanish moss from one oak or live oak: strands are placed on the
        /// branches of its own mesh, else under its leaves, else on a disc under its crown,
        /// and shortened to keep clear of the ground below. Returns the number hung.</summary>
        int MossTree(Transform tree)
        {
            var branches = new List<Vector3>();
            var leaves = new List<Vector3>();
            Bounds crown = default(Bounds);
            bool any = false;
            // Grows the crown box around each point given. The first point starts a zero-size box
            // at itself, so no stray origin enters the bounds.
            Action<Vector3> grow = q =>
            {
                if (!any) { crown = new Bounds(q, Vector3.zero); any = true; }
                else crown.Encapsulate(q);
            };
            // the tree's own mesh: the band between 35% and 80% of its height, away from the trunk
            MeshFilter own = tree.GetComponent<MeshFilter>();
            // Vertices can only be read from a readable mesh. Otherwise only the leaf path below
            // is used.
            if (own != null && own.sharedMesh != null && own.sharedMesh.isReadable)
            {
                Vector3[] local = own.sharedMesh.vertices;
                var world = new Vector3[local.Length];
                float low = float.MaxValue, high = float.MinValue;
                for (int i = 0; i < local.Length; i++)
                {
                    world[i] = tree.TransformPoint(local[i]);
                    low = Mathf.Min(low, world[i].y);
                    high = Mathf.Max(high, world[i].y);
                }
                Vector2 trunk = new Vector2(tree.position.x, tree.position.z);
                foreach (Vector3 v in world)
                {
                    // The vertex's height as a fraction of the mesh's span, with the divisor kept
                    // at 0.01 or more for a flat mesh. Example: with low 0 and high 10, a vertex
                    // at y 5 gives 0.5 and is kept, and one at y 9 gives 0.9 and is dropped.
                    float t = (v.y - low) / Mathf.Max(0.01f, high - low);
                    if (t < 0.35f || t > 0.8f) continue;
                    // Points within 1 m horizontally of the tree's pivot are taken as trunk and
                    // left out.
                    if ((new Vector2(v.x, v.z) - trunk).magnitude < 1f) continue;
                    branches.Add(v); grow(v);
                }
            }
            // the leaf meshes below it
            foreach (MeshFilter mf in tree.GetComponentsInChildren<MeshFilter>(true))
            {
                // Inactive children are included, and the tree's own filter is skipped because it
                // was read above.
                if (mf == null || mf.sharedMesh == null || mf.transform == tree) continue;
                // A filter counts as leaves when its mesh name contains "leaves" in any case, or
                // when its object name starts with "Icosphere".
                if ((mf.sharedMesh.name ?? "").IndexOf("leaves", StringComparison.OrdinalIgnoreCase) < 0 && !mf.name.StartsWith("Icosphere", StringComparison.Ordinal)) continue;
                if (mf.sharedMesh.isReadable)
                {
                    Vector3[] verts = mf.sharedMesh.vertices;
                    // The step keeps about 400 samples or more. Example: 1000 vertices give a step
                    // of 2 and 500 samples, and 1200 give a step of 3 and 400 samples.
                    for (int i = 0; i < verts.Length; i += Mathf.Max(1, verts.Length / 400))
                        leaves.Add(mf.transform.TransformPoint(verts[i]));
                }
                // Leaf bounds widen the crown only when the branch band gave no points. Otherwise
                // the crown is the branch band alone.
                if (branches.Count == 0)
                {
                    Bounds mb = mf.sharedMesh.bounds;
                    // Bits 0, 1 and 2 of corner pick min or max on x, y and z, giving all 8
                    // corners of the mesh bounds.
                    for (int corner = 0; corner < 8; corner++)
                        grow(mf.transform.TransformPoint(new Vector3(
                            (corner & 1) == 0 ? mb.min.x : mb.max.x,
                            (corner & 2) == 0 ? mb.min.y : mb.max.y,
                            (corner & 4) == 0 ? mb.min.z : mb.max.z)));
                }
            }
            // These throws are caught in MossTick, which then adds the marker anyway.
            if (!any) throw new Exception("no branches or leaves to read");
            float height = crown.size.y;
            // A crown built from branch points skips the size check.
            if (height < 1f && branches.Count == 0) throw new Exception("its crown is too small (" + height.ToString("F1") + " m)");
            var underside = new List<Vector3>();
            // Underside points are gathered only when there are too few branch points. They are
            // leaf samples in the lowest 20% of the crown's height. Example: a crown bottom of 4 m
            // and height of 10 m give a cut of 6 m.
            if (branches.Count < 6)
            {
                float cut = crown.min.y + height * 0.2f;
                foreach (Vector3 v in leaves) if (v.y <= cut) underside.Add(v);
            }
            // Seeded from the tree's horizontal position, so a tree at the same place gets the
            // same strands each run. Example: (10, 20) gives round(73 + 62) = 135.
            var rnd = new System.Random(Mathf.RoundToInt(tree.position.x * 7.3f + tree.position.z * 3.1f));
            // One strand per 6 m² of crown footprint, clamped from 10 to 24. A 12 m
            // by 10 m crown gives 20.
            int want = Mathf.Clamp(Mathf.RoundToInt(crown.size.x * crown.size.z / 6f), 10, 24);
            // The holder is made before any strand. A tree that gets none still carries the
            // marker.
            Transform holder = new GameObject(MossName).transform;
            holder.SetParent(tree, false);
            var cards = new Mb(1f, false);
            int hung = 0;
            // World up in the tree's local space. Its magnitude later turns world metres into
            // local units on a scaled tree.
            Vector3 up = tree.InverseTransformVector(Vector3.up);
            // Allows up to three tries per wanted strand, because tries with no room under them
            // are skipped.
            for (int tries = 0; tries < want * 3 && hung < want; tries++)
            {
                Vector3 top;
                // Tops come from branch points lowered 5 cm when there are 6 or more. Otherwise
                // they come from underside points lowered 15 cm, or else from the disc below.
                if (branches.Count >= 6) top = branches[rnd.Next(branches.Count)] + Vector3.down * 0.05f;
                else if (underside.Count >= 6) top = underside[rnd.Next(underside.Count)] + Vector3.down * 0.15f;
                else
                {
                    double angle = rnd.NextDouble() * Math.PI * 2d;
                    // The square root spreads points evenly over the disc's area. The disc spans
                    // 0.7 of the crown's extents and sits 12% up from the crown's bottom.
                    double radius = Math.Sqrt(rnd.NextDouble()) * 0.7;
                    top = new Vector3(crown.center.x + (float)(Math.Cos(angle) * radius) * crown.extents.x,
                                      crown.min.y + height * 0.12f,
                                      crown.center.z + (float)(Math.Sin(angle) * radius) * crown.extents.z);
                }
                // The base length runs from 0.8 m to 3.0 m before MossLonger scales it.
                float length = (0.8f + (float)rnd.NextDouble() * 2.2f) * MossLonger;
                float ground = MossBelow(tree, top);
                if (ground < float.MaxValue)
                {
                    // Example with a clearance of 1 m: a top at 8 m over ground at 2 m leaves 5 m,
                    // so a 3 m strand is kept whole. Ground at 7 m leaves no room, and the try is
                    // skipped.
                    float room = top.y - ground - MossClear;
                    if (room < 0.5f) continue;
                    length = Mathf.Min(length, room);
                }
                float width = 0.32f + (float)rnd.NextDouble() * 0.3f;
                float turn = (float)rnd.NextDouble() * 180f;
                // The strand's midpoint, half its length below the top, in the tree's local space.
                Vector3 mid = tree.InverseTransformPoint(top + Vector3.down * (length * 0.5f));
                foreach (float cross in new float[] { 0f, 90f })  // two crossed planes a strand
                {
                    // A horizontal direction turned by turn plus cross about world up, taken into
                    // local space. Multiplying width and length by the local vectors' magnitudes
                    // keeps strands the same world size on scaled trees.
                    Vector3 side = tree.InverseTransformVector(Quaternion.AngleAxis(turn + cross, Vector3.up) * Vector3.right);
                    cards.Card(mid, side, up, width * side.magnitude, length * up.magnitude);
                }
                hung++;
            }
            // With nothing hung, no mesh or material is made. The empty holder remains as the
            // marker.
            if (hung == 0) return 0;
            // One material is made on first use and shared by all trees. It uses _farmSh when set,
            // else Unity's Standard shader.
            if (_mossMat == null)
                _mossMat = Cutout(_farmSh != null ? _farmSh : Shader.Find("Standard"), MossTex(64, 256, 9201), "spanish moss", Color.white);
            cards.Make(holder, "strands", _mossMat);
            // Turns off shadow casting for every renderer under the holder.
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return hung;
        }

        /// <summary>The height of the nearest solid surface below a point that is neither the
        /// tree itself nor a ship item; float.MaxValue if none within 60 m.</summary>
        static float MossBelow(Transform tree, Vector3 from)
        {
            float groundY = float.MaxValue, nearest = float.MaxValue;
            // RaycastAll returns hits in no set order, so the nearest is found by distance.
            // Triggers are ignored, and the search reaches 60 m on all layers.
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 60f, -1, QueryTriggerInteraction.Ignore))
            {
                // Hits on the tree's own colliders and on anything under a ShipItem are skipped,
                // so strands are not cut short by the tree itself or by a ship item.
                if (hit.collider == null || hit.collider.transform.IsChildOf(tree) || hit.collider.GetComponentInParent<ShipItem>() != null) continue;
                if (hit.distance < nearest) { nearest = hit.distance; groundY = hit.point.y; }
            }
            return groundY;
        }

        /// <summary>One swatch of strands: a bunch of wandering columns that shed thinner side
        /// strands, and a loose band along the top.</summary>
        static Texture2D MossTex(int w, int h, int seed)
        {
            // A fixed seed makes the same texture each time.
            var rnd = new System.Random(seed);
            var px = new Color32[w * h];
            Color32 bg = new Color32(132, 140, 120, 0);  // the strand tone with no alpha, so filtered edges keep the colour
            for (int i = 0; i < px.Length; i++) px[i] = bg;
            // Declared first and then assigned, so the lambda can call itself for side strands.
            Action<float, float, int, float> strand = null;
            strand = (x0, y0, len, thick) =>
            {
                float x = x0; int j = 0;
                // Draws from the start row downward, one row per step, until the length is used up
                // or row 0 is passed.
                for (int y = Mathf.RoundToInt(y0); j < len && y >= 0; j++, y--)
                {
                    // The column wanders at most 0.7 px per row and stays 1 px in from each edge.
                    x += ((float)rnd.NextDouble() - 0.5f) * 1.4f;
                    x = Mathf.Clamp(x, 1f, w - 2f);
                    int vi = rnd.Next(-16, 17);
                    // Paints pixels within thick of the centre. Example: thick 1.2 gives k from -2
                    // to 2, and the |k| > thick test leaves -1, 0 and 1, a strand 3 px wide.
                    for (int k = -Mathf.CeilToInt(thick); k <= Mathf.CeilToInt(thick); k++)
                    {
                        int xi = Mathf.RoundToInt(x) + k;
                        if (xi < 0 || xi >= w || Mathf.Abs(k) > thick) continue;
                        px[y * w + xi] = new Color32(B(140 + vi), B(148 + vi), B(126f + vi * 0.8f), 255);
                    }
                    // Each row has a 2.5% chance of shedding a side strand while more than 20 rows
                    // remain. The side strand is 40–80% of the rest long and 70% as thick, never
                    // under 0.5. Every side strand is shorter than its parent's remaining length,
                    // so the recursion ends.
                    if (rnd.NextDouble() < 0.025 && len - j > 20)  // a shed strand, thinner, shorter
                        strand(x, y, (int)((len - j) * (0.4f + 0.4f * (float)rnd.NextDouble())), Mathf.Max(0.5f, thick * 0.7f));
                    // Past 60% of its length, a strand thins by 1.5% a row, down to 0.5.
                    if (j > len * 0.6f) thick = Mathf.Max(0.5f, thick * 0.985f);
                }
            };
            // Nine main strands start within 10 rows of the top and at least 4 px from each side.
            // Each is 45–95% of the texture's height.
            for (int c = 0; c < 9; c++)
                strand(4f + (float)rnd.NextDouble() * (w - 8f), h - 1 - rnd.Next(10), (int)(h * (0.45f + 0.5f * (float)rnd.NextDouble())), 1.2f);
            // Over the top 14 rows, 6 px in from each side, about 35% of pixels become opaque.
            for (int k = h - 14; k < h; k++)  // the loose band along the top
                for (int xk = 6; xk < w - 6; xk++)
                    if (rnd.NextDouble() < 0.35) { int vi2 = rnd.Next(-20, 10); px[k * w + xk] = new Color32(B(136 + vi2), B(144 + vi2), B(122 + vi2), 255); }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "merchant landholdings spanish moss" };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            // Apply(true, true) builds the mipmaps and then drops the CPU copy of the pixels.
            t.SetPixels32(px); t.Apply(true, true); return t;
        }

        /// <summary>
        /// A linear search of PlKinds. It returns null for an unknown id.
        /// </summary>
        static PlKind PlKindOf(int id) { foreach (PlKind k in PlKinds) if (k.id == id) return k; return null; }

        // ===== The tree planter =====
        void BindPlanters()
        {
            _plPrice = Config.Bind("Senna farm", "Tree planter price", 6000, new ConfigDescription(
                "A Gold Rock City tree planter's market value (Ned: 6000). The master gardener at Sen'na asks it in Sen'na's own coin (Emerald Dragons) at the day's rate, as the game's shops reckon prices - a little less with a good standing in those seas. The Land Planner shows what that comes to.",
                new AcceptableValueRange<int>(1, 100000)));
            _plRipe = Config.Bind("Senna farm", "Planter fruit ripening (watered days)", 6, new ConfigDescription(
                "How many watered days in season a planter's fruit tree takes to ripen a picking (Ned: slower than the potted crops' one a day). The picking then waits on the tree until it is picked.",
                new AcceptableValueRange<int>(1, 60)));
            _plOutFruit = Config.Bind("Senna farm", "Planter fruits a picking out of doors", 3, new ConfigDescription(
                "Fruits a picking from a planter's fruit tree out of doors.",
                new AcceptableValueRange<int>(1, 12)));
            _plInFruit = Config.Bind("Senna farm", "Planter fruits a picking indoors and aboard", 1, new ConfigDescription(
                "Fruits a picking from a small planter tree indoors or aboard a ship (Ned: a reduced amount).",
                new AcceptableValueRange<int>(1, 12)));
        }

        /// <summary>
        /// Falls back to 6 before the option is bound and never gives less than 1.
        /// </summary>
        int PlRipeDays { get { return _plRipe == null ? 6 : Mathf.Max(1, _plRipe.Value); } }

        void ArmPlanters(Harmony h)
        {
            Patch(h, typeof(PrefabsDirectory), "PopulateShipItems", "BeforePlanterPopulate", "AfterPlanterPopulate", -1);
            Patch(h, typeof(SaveablePrefab), "PrepareSaveData", null, "AfterPlanterSave", -1);
            Patch(h, typeof(SaveablePrefab), "Load", null, "AfterPlanterLoad", -1);
            Patch(h, typeof(ShipItem), "OnItemClick", "BeforePlanterClick", null, 800);
            Patch(h, typeof(ShipItem), "OnAltActivate", "BeforePlanterAlt", null, 800);
            Patch(h, typeof(ShipItemBottle), "AllowOnItemClick", null, "AfterBottleOnPlanter", -1);
            Patch(h, typeof(ShipItemHammer), "OnAltActivate", "BeforeHammerOnPlanter", null, 800);
            // A failure in the placing sign is only logged, and the rest of the patches still go
            // in.
            try { ArmPlanterPlacing(h); }
            catch (Exception ex) { Logger.LogWarning("Merchant Landholdings: the tree planter's placing sign - " + ex.Message); }
            try
            {
                // Reads three private fields of GoPointer. If any is missing, the catch clears
                // _gpPointed, which marks that the pointer patch is not in use.
                _gpPointed = AccessTools.FieldRefAccess<GoPointer, GoPointerButton>("pointedAtButton");
                _gpDist = AccessTools.FieldRefAccess<GoPointer, float>("currentLookDistance");
                _gpRay = AccessTools.FieldRefAccess<GoPointer, Ray>("raycastRay");
                Patch(h, typeof(GoPointer), "DoRaycast", null, "AfterPointerRay", -1);
            }
            catch (Exception ex)
            {
                _gpPointed = null;
                Logger.LogWarning("Merchant Landholdings: the pointer at a planted tree planter - " + ex.Message + " (a nailed planter's fruit is picked with a bottle in hand only).");
            }
        }

        static void BeforePlanterPopulate(PrefabsDirectory __instance)
        {
            try
            {
                // Grows the directory before the game fills its lists, so index PlanterNumber
                // exists. Errors are swallowed so the game's own populate still runs.
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= PlanterNumber)
                    Array.Resize(ref __instance.directory, PlanterNumber + 1);
            }
            catch (Exception) { }
        }

        static void AfterPlanterPopulate(PrefabsDirectory __instance)
        {
            // _plRepop and _potRepop are set while a repopulate runs, so this postfix does nothing
            // on the nested call and cannot recurse.
            if (_plRepop || _potRepop || Instance == null) return;
            try
            {
                if (Instance.PutPlanter(__instance))
                {
                    _plRepop = true;
                    // Calls the game's populate again through reflection. The finally clears the
                    // flag even when that call throws.
                    try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                    finally { _plRepop = false; }
                }
            }
            catch (Exception ex) { Instance.Logger.LogWarning("Merchant Landholdings: putting the tree planter in the game's item list - " + ex.Message); }
        }

        internal void KeepPlanter(bool now = false)
        {
            // Does its work at most every 3 s, unless now is true.
            if (!now && Time.time < _plKeep) return;
            _plKeep = Time.time + 3f;
            try
            {
                PrefabsDirectory pd = PrefabsDirectory.instance;
                if (pd != null && pd.directory != null && PutPlanter(pd))
                {
                    _plRepop = true;
                    try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(pd, null); }
                    finally { _plRepop = false; }
                }
            }
            catch (Exception ex) { if (_plNotes++ < 3) Logger.LogWarning("Merchant Landholdings: keeping the tree planter's save number - " + ex.Message); }
            // Each step has its own try, so one failing step does not skip the others. The steps
            // share the _plNotes log cap.
            try { PlanterLookTick(); }
            catch (Exception ex) { if (_plNotes++ < 6) Logger.LogWarning("Merchant Landholdings: looking for Gold Rock City's planter - " + ex.Message); }
            try { PlanterGameTrees(false); }
            catch (Exception ex) { if (_plNotes++ < 6) Logger.LogWarning("Merchant Landholdings: the game's trees for the planters - " + ex.Message); }
        }

        /// <summary>Puts the planter in the game's item list under its save number; true when the
        /// list must be populated again.</summary>
        bool PutPlanter(PrefabsDirectory d)
        {
            // Once _plFailed is set, nothing is put in for the rest of the run.
            if (_plFailed || d == null || d.directory == null) return false;
            GameObject template = PlanterTemplate(d);
            if (template == null) return false;
            if (d.directory.Length <= PlanterNumber) Array.Resize(ref d.directory, PlanterNumber + 1);
            GameObject held = d.directory[PlanterNumber];
            // A slot that already holds the template, or any object with a TreePlanter, needs no
            // change.
            if (held == template || (held != null && held.GetComponent<TreePlanter>() != null)) return false;
            // Another object in the slot stops the planter for the run. _plFailed stays set, so
            // both this method and PlanterTemplate return early from then on.
            if (held != null)
            {
                _plFailed = true;
                Logger.LogError("Merchant Landholdings: save number " + PlanterNumber + " is held by '" + held.name + "' (another mod) - NO tree planter is sold this run. Tell Ned.");
                return false;
            }
            d.directory[PlanterNumber] = template;
            // When shipItems is already long enough, the entry is set in place and no repopulate
            // is asked for. Only a shorter list makes this return true.
            if (d.shipItems != null && d.shipItems.Length > PlanterNumber)
            {
                d.shipItems[PlanterNumber] = template.GetComponent<ShipItem>();
                return false;
            }
            Logger.LogInfo("Merchant Landholdings: the tree planter is in the game's item list under save number " + PlanterNumber + " (made from the game's '" + _plDonor + "'; " + (_plGameUnit != null ? "GRC's own planter" : "our copy of GRC's planter until GRC's own is in memory") + ").");
            return true;
        }

        /// <summary>The planter's pattern: a clone of a plain pot-like item of the game's, its
        /// meshes replaced by the planter's and its item fields set.</summary>
        GameObject PlanterTemplate(PrefabsDirectory d)
        {
            // The template is built once and cached.
            if (_plTemplate != null) return _plTemplate;
            if (_plFailed) return null;
            GameObject[] dir = d.directory;
            int found = -1;
            // Words are tried in this order, and the first word with any match wins. Within a
            // word, the lowest index wins. A match needs an exact ShipItem type rather than a
            // subclass, a SaveablePrefab, and no Good.
            foreach (string word in new[] { "brining jar", "pot", "vase", "jar", "urn", "jug" })
            {
                for (int i = 0; i < dir.Length && i < 32000; i++)
                {
                    GameObject go = dir[i];
                    if (go == null || go.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    ShipItem item = go.GetComponent<ShipItem>();
                    if (item == null || item.GetType() != typeof(ShipItem) || go.GetComponent<SaveablePrefab>() == null || go.GetComponent<Good>() != null) continue;
                    found = i;
                    break;
                }
                if (found >= 0) break;
            }
            if (found < 0)
            {
                _plFailed = true;
                Logger.LogError("Merchant Landholdings: no plain item of the game's to make the tree planter from - no planter is sold.");
                return null;
            }
            try
            {
                try { PlanterGameLook(Resources.FindObjectsOfTypeAll<MeshFilter>(), "in memory"); } catch (Exception) { }
                // The pattern parent is inactive and survives scene loads. The clone made under it
                // stays inactive in the hierarchy, so it is only a template.
                GameObject pattern = new GameObject("Merchant Landholdings tree planter (pattern)");
                pattern.SetActive(false);
                DontDestroyOnLoad(pattern);
                GameObject pot = Instantiate(dir[found], pattern.transform, false);
                pot.name = "tree planter";
                _plDonor = dir[found].name;
                pot.transform.localScale = Vector3.one;
                pot.transform.localRotation = Quaternion.identity;
                // Child objects with renderers are removed so only the planter's mesh shows.
                // Destroy takes effect at the end of the frame.
                foreach (Transform t in pot.GetComponentsInChildren<Transform>(true))
                    if (t != pot.transform && t.GetComponent<Renderer>() != null) Destroy(t.gameObject);
                MeshFilter mf = pot.GetComponent<MeshFilter>();
                if (mf == null) mf = pot.AddComponent<MeshFilter>();
                MeshRenderer mr = pot.GetComponent<MeshRenderer>();
                if (mr == null) mr = pot.AddComponent<MeshRenderer>();
                mf.sharedMesh = PlanterMeshAt(PlLoose);
                mr.sharedMaterials = PlanterMats();
                BoxCollider box = pot.AddComponent<BoxCollider>();
                PlanterBox(box, PlLoose);
                // DestroyImmediate removes the clone's other colliders at once, leaving the new
                // box as the only one.
                foreach (Collider c in pot.GetComponents<Collider>())
                    if (c != box) DestroyImmediate(c);
                ShipItem si = pot.GetComponent<ShipItem>();
                si.name = "tree planter";
                // The value comes from the bound price, with 6000 before binding. The remaining
                // fields reset the donor's item state.
                si.value = _plPrice != null ? _plPrice.Value : 6000;
                si.health = 0f;
                si.amount = 0f;
                si.sold = false;
                si.nailed = false;
                si.description = "";
                si.category = (TransactionCategory)13;
                si.big = true;
                si.farLod = true;
                si.holdDistance = Mathf.Max(si.holdDistance, 1.5f);
                si.mass = Mathf.Max(si.mass, 20f);
                // The save index is set to PlanterNumber, so saves record planted items under the
                // planter's own number.
                pot.GetComponent<SaveablePrefab>().prefabIndex = PlanterNumber;
                pot.AddComponent<TreePlanter>();
                _plTemplate = pot;
                return pot;
            }
            catch (Exception ex)
            {
                // Any failure while building disables the planter for the rest of the run.
                _plFailed = true;
                Logger.LogError("Merchant Landholdings: the tree planter could not be made - " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        static void PlanterBox(BoxCollider bc, float s)
        {
            // Centring the box at half its height puts its bottom on the pivot. Example: s of 0.1
            // gives a box 0.5 wide and 0.736 deep, with a height of PlHH × 0.1.
            bc.center = new Vector3(0f, PlHH * s * 0.5f, 0f);
            bc.size = new Vector3(5f * s, PlHH * s, 7.36f * s);
        }
    }
}
