/*
 * Builds the tree planters' look and handles their care. A tick scans loaded scenes whose name
 * contains "Gold Rock" for a readable "tree_planter" mesh, stands it upright with its base at y =
 * 0 and copies its material. When that look is missing or its texture is gone, the planters use a
 * two-material mesh built here instead. Scaled meshes are cached per size and look, and the cache
 * is cleared on every change of look. Static hooks save and load planter state, send bottle and
 * alt clicks to watering, planting and picking, guard outdoor planters from the hammer and let the
 * pointer find planted planters.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Runs repeatedly. It first drops a game look that can no longer be used, then searches
        /// for one at most once every 10 seconds until it is found.
        /// </summary>
        void PlanterLookTick()
        {
            // A game mesh is held but PlUseGame is false: the copied material is gone or has no
            // main texture, so everything goes back to the built-in look.
            if (_plGameUnit != null && !PlUseGame)
            {
                // Clearing _plSized matters because cached meshes were scaled from the look being
                // dropped.
                _plGameUnit = null; _plGameMat = null; _plLookVer++; _plSized.Clear();
                // The template planter is re-dressed at once with the built-in mesh at PlLoose
                // scale and its two materials, so it does not keep showing the lost look.
                if (_plTemplate != null)
                {
                    _plTemplate.GetComponent<MeshFilter>().sharedMesh = PlanterMeshAt(PlLoose);
                    _plTemplate.GetComponent<MeshRenderer>().sharedMaterials = PlanterMats();
                }
                Logger.LogInfo("Merchant Landholdings: Gold Rock City's planter paint is gone from memory - the tree planters wear our own copy of its look.");
            }
            // Once a game mesh is held, or before the next scan time, nothing more is done.
            if (_plGameUnit != null || Time.time < _plLookNext) return;
            _plLookNext = Time.time + 10f;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var sc = SceneManager.GetSceneAt(i);
                // Only loaded scenes are searched, and the name match ignores case. Scanning stops
                // at the first scene that gives up a planter mesh.
                if (sc.isLoaded && sc.name.IndexOf("Gold Rock", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var all = new List<MeshFilter>();
                    // Inactive children are included, so a disabled planter object in the scene
                    // still counts.
                    foreach (var r in sc.GetRootGameObjects())
                        all.AddRange(r.GetComponentsInChildren<MeshFilter>(true));
                    if (PlanterGameLook(all.ToArray(), "in Gold Rock City's scene")) return;
                }
            }
        }

        /// <summary>
        /// Takes the first usable planter mesh from the array and makes it the game look. It
        /// returns true if a game look was already held or is taken now, and false if none
        /// qualifies.
        /// </summary>
        bool PlanterGameLook(MeshFilter[] all, string where)
        {
            if (_plGameUnit != null) return true;
            foreach (var mf in all)
            {
                // The mesh must be readable, because its vertices, normals and triangles are
                // copied below. The name must match exactly.
                if (mf == null || mf.sharedMesh == null || mf.sharedMesh.name != "tree_planter" || !mf.sharedMesh.isReadable) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mr.sharedMaterial == null) continue;
                var src = mf.sharedMesh;
                // Every vertex is turned -90° about X. The mesh is then shifted up by the lowest
                // turned y, so its base rests on y = 0 like the built-in mesh. For example, if the
                // lowest turned y is -0.3, every vertex is lifted by 0.3.
                var rot = Quaternion.Euler(-90f, 0f, 0f);
                var v = src.vertices; var n = src.normals; var t = src.tangents;
                float minY = float.MaxValue;
                for (int i = 0; i < v.Length; i++) { v[i] = rot * v[i]; if (v[i].y < minY) minY = v[i].y; }
                for (int i = 0; i < v.Length; i++) v[i].y -= minY;
                Mesh m = new Mesh { name = "merchant landholdings tree planter (the game's, unit)" };
                m.vertices = v; m.uv = src.uv;
                // Normals get the same turn so lighting follows the mesh. They are used only when
                // there is one per vertex; otherwise they are recalculated below.
                if (n != null && n.Length == v.Length) { for (int i = 0; i < n.Length; i++) n[i] = rot * n[i]; m.normals = n; }
                if (t != null && t.Length == v.Length)
                {
                    for (int i = 0; i < t.Length; i++)
                    { var r3 = rot * new Vector3(t[i].x, t[i].y, t[i].z); t[i] = new Vector4(r3.x, r3.y, r3.z, t[i].w); }
                    m.tangents = t;
                }
                m.subMeshCount = src.subMeshCount;
                // Triangles are copied submesh by submesh, so the single copied material below
                // lines up with the source's layout.
                for (int s = 0; s < src.subMeshCount; s++) m.SetTriangles(src.GetTriangles(s), s);
                if (n == null || n.Length != v.Length) m.RecalculateNormals();
                if (t == null || t.Length != v.Length) m.RecalculateTangents();
                _plGameUnit = m;
                // The material is copied into a new Material. PlUseGame still checks its main
                // texture, because the tick gives this look up when that texture turns null.
                _plGameMat = new Material(mr.sharedMaterial) { name = "merchant landholdings tree planter (the game's paint, kept)" };
                // Changing the look clears the size cache and bumps the version, the same as going
                // back in the tick.
                _plLookVer++; _plSized.Clear();
                if (_plTemplate != null)
                {
                    _plTemplate.GetComponent<MeshFilter>().sharedMesh = PlanterMeshAt(PlLoose);
                    _plTemplate.GetComponent<MeshRenderer>().sharedMaterials = PlanterMats();
                }
                Logger.LogInfo("Merchant Landholdings: Gold Rock City's own planter found " + where + " - every tree planter wears it now.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the game mesh, the copied material and that material's main texture are
        /// all present. It is static so the static hooks and the instance methods read the same
        /// state.
        /// </summary>
        static bool PlUseGame
        {
            get { return _plGameUnit != null && _plGameMat != null && _plGameMat.mainTexture != null; }
        }

        /// <summary>
        /// The game look uses one material. The built-in look uses two, in submesh order: a lighter
        /// mottle for the planks and a darker one for the floor.
        /// </summary>
        Material[] PlanterMats()
        {
            if (PlUseGame) return new Material[] { _plGameMat };
            if (_plOwnMats == null)
            {
                // Uses _farmSh when set, and the built-in "Standard" shader otherwise. The
                // built-in materials are made only once and then reused.
                var sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
                _plOwnMats = new Material[]
                {
                    Mat(sh, Mottled(64, new Color32(160,130,108,255), 9f, 5, 7541, 0.03f)),
                    Mat(sh, Mottled(64, new Color32(70,54,40,255), 9f, 6, 7543, 0.06f))
                };
            }
            return _plOwnMats;
        }

        /// <summary>
        /// Returns the current look scaled by s, cached by size and look. The key is s × 1000
        /// rounded, plus 1,000,000 for the game look. For example, s = 0.85 gives key 850 for the
        /// built-in look and 1000850 for the game look.
        /// </summary>
        Mesh PlanterMeshAt(float s)
        {
            int key = Mathf.RoundToInt(s * 1000f) + (PlUseGame ? 1000000 : 0);
            // A cached mesh that Unity has destroyed compares equal to null, so it is built again.
            Mesh hit; if (_plSized.TryGetValue(key, out hit) && hit != null) return hit;
            var unit = PlUseGame ? _plGameUnit : null;
            if (unit == null) { if (_plOwnUnit == null) _plOwnUnit = PlanterOwnMesh(); unit = _plOwnUnit; }
            // Mesh.vertices returns a copy, so scaling v leaves the unit mesh unchanged. Normals
            // can be reused as they are, because a uniform scale does not change their directions.
            var v = unit.vertices;
            for (int i = 0; i < v.Length; i++) v[i] *= s;
            Mesh m = new Mesh { name = "merchant landholdings tree planter " + key };
            m.vertices = v; m.uv = unit.uv; m.normals = unit.normals;
            if (unit.tangents != null && unit.tangents.Length == v.Length) m.tangents = unit.tangents;
            m.subMeshCount = unit.subMeshCount;
            for (int i = 0; i < unit.subMeshCount; i++) m.SetTriangles(unit.GetTriangles(i), i);
            // Bounds are recalculated because the scaled vertices no longer match the unit mesh's
            // bounds.
            m.RecalculateBounds();
            _plSized[key] = m;
            return m;
        }

        /// <summary>
        /// Builds the built-in planter as a lidless six-sided tub pointed along z. Its walls, rim
        /// and inner wall are submesh 0, and the soil floor is submesh 1.
        /// </summary>
        static Mesh PlanterOwnMesh()
        {
            // The rings run from the outer base (y -0.07), up the outside and across the flat rim
            // at y 2.00, then down the inside to the floor level at y 1.37.
            var rings = new float[][] { // half x, half z, tip z, y
                new float[] { 2.50f, 2.45f, 3.68f, -0.07f },
                new float[] { 2.32f, 2.27f, 3.41f, 1.13f },
                new float[] { 2.21f, 2.16f, 3.24f, 1.15f },
                new float[] { 2.00f, 1.96f, 2.94f, 2.00f },
                new float[] { 1.60f, 1.57f, 2.35f, 2.00f },
                new float[] { 1.50f, 1.47f, 2.20f, 1.37f }
            };
            // Turns a ring row into six corners, starting at the +z tip and going round through
            // +x, the -z tip and -x.
            Func<float[], Vector3[]> ring = r => new[] {
                new Vector3(0, r[3], r[2]), new Vector3(r[0], r[3], r[1]), new Vector3(r[0], r[3], -r[1]),
                new Vector3(0, r[3], -r[2]), new Vector3(-r[0], r[3], -r[1]), new Vector3(-r[0], r[3], r[1])
            };
            var vs = new List<Vector3>(); var us = new List<Vector2>();
            var planks = new List<int>(); var floor = new List<int>();
            // Each pair of neighbouring rings makes six quads, 30 in all. No quad shares vertices
            // with another, so the recalculated normals give a flat, planked look.
            for (int r = 0; r + 1 < rings.Length; r++)
            {
                var o = ring(rings[r]); var i = ring(rings[r + 1]);
                for (int s = 0; s < 6; s++)
                {
                    int sn = (s + 1) % 6; int b = vs.Count;
                    // UVs are projected from (x + z, y) × 0.5, so the texture runs along the walls
                    // without seams between matching sides.
                    foreach (var p in new[] { o[s], o[sn], i[sn], i[s] }) { vs.Add(p); us.Add(new Vector2(p.x + p.z, p.y) * 0.5f); }
                    var c = (o[s] + o[sn] + i[sn] + i[s]) * 0.25f;
                    // The hint normal points outward from the quad's centre. For r == 4, the
                    // inside wall, it points inward toward the hollow.
                    var n = new Vector3(c.x, 0, c.z).normalized;
                    if (r == 4) n = -n;
                    // The added up component decides the rim quads, whose face normal is vertical:
                    // those quads are turned to face up.
                    var up = n + Vector3.up * 0.50f;
                    // Winding is picked by testing the quad's cross product against the hint, so
                    // each face turns the way the hint points.
                    if (Vector3.Dot(Vector3.Cross(vs[b + 2] - vs[b], vs[b + 1] - vs[b]), up) >= 0f)
                    { planks.Add(b); planks.Add(b + 2); planks.Add(b + 1); planks.Add(b); planks.Add(b + 3); planks.Add(b + 2); }
                    else
                    { planks.Add(b); planks.Add(b + 1); planks.Add(b + 2); planks.Add(b); planks.Add(b + 2); planks.Add(b + 3); }
                }
            }
            var bot = ring(rings[rings.Length - 1]);
            int cn = vs.Count;
            // The floor is a fan of six triangles from a centre vertex to the last ring at y 1.37.
            // Its UVs are planar in x and z.
            vs.Add(new Vector3(0f, rings[rings.Length - 1][3], 0f)); us.Add(Vector2.zero);
            for (int s = 0; s < 6; s++) { vs.Add(bot[s]); us.Add(new Vector2(bot[s].x, bot[s].z) * 0.50f); }
            for (int s = 0; s < 6; s++)
            {
                int n = cn + 1 + s; int np = cn + 1 + (s + 1) % 6;
                // Winding is picked from the sign of the cross product's y, so the floor faces the
                // same way as the rim quads.
                if (Vector3.Cross(vs[n] - vs[cn], vs[np] - vs[cn]).y >= 0f) { floor.Add(cn); floor.Add(n); floor.Add(np); }
                else { floor.Add(cn); floor.Add(np); floor.Add(n); }
            }
            // Lifting every vertex by 0.07 puts the outer base, at y -0.07, on y = 0, the same
            // rest height as the game mesh.
            for (int i = 0; i < vs.Count; i++) { var p = vs[i]; vs[i] = new Vector3(p.x, p.y + 0.07f, p.z); }
            Mesh m = new Mesh { name = "merchant landholdings tree planter (our copy, unit)" };
            m.SetVertices(vs); m.SetUVs(0, us); m.subMeshCount = 2;
            m.SetTriangles(planks, 0); m.SetTriangles(floor, 1);
            m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Saves planter state into the record's spare fields. kind is stored plus 1, so an empty
        /// planter (-1) saves 0. Size is stored × 1000 and rounded, and only for a planted kind.
        /// For example, kind 2 at size 0.85 saves 3 and 850. Any exception is swallowed.
        /// </summary>
        static void AfterPlanterSave(SaveablePrefab __instance, SavePrefabData __result)
        {
            try
            {
                var s = __instance != null ? __instance.GetComponent<TreePlanter>() : null;
                if (s == null || __result == null) return;
                __result.extraValue1 = s.kind + 1;
                __result.extraValue2 = s.planted;
                __result.extraValue3 = s.place;
                __result.extraValue4 = s.kind >= 0 ? Mathf.Round(s.size * 1000f) : 0f;
                __result.extraValue0 = s.ripe;
                // The prefab index is overwritten with a fixed value on every save of a planter.
                __result.prefabIndex = 32754;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads the state written by AfterPlanterSave, then refreshes the planter. Any exception
        /// is swallowed.
        /// </summary>
        static void AfterPlanterLoad(SaveablePrefab __instance, SavePrefabData data)
        {
            try
            {
                var s = __instance != null ? __instance.GetComponent<TreePlanter>() : null;
                if (s == null || data == null) return;
                s.kind = Mathf.RoundToInt(data.extraValue1) - 1;
                // A saved kind that PlKindOf no longer knows turns the planter back to empty.
                if (s.kind >= 0 && PlKindOf(s.kind) == null) s.kind = -1;
                s.planted = Mathf.RoundToInt(data.extraValue2);
                // place is clamped to 0..2 and ripe is kept at 0 or more, so bad saved values stay
                // within range.
                s.place = Mathf.Clamp(Mathf.RoundToInt(data.extraValue3), 0, 2);
                s.ripe = Mathf.Max(0, Mathf.RoundToInt(data.extraValue0));
                // Any size above 0.5 is a stored × 1000 value, so 850 loads as 0.85. A missing
                // size gives PlOld to a planted planter and 0 to an empty one.
                s.size = data.extraValue4 > 0.5f ? data.extraValue4 / 1000f : (s.kind >= 0 ? PlOld : 0f);
                s.Refresh();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only turns a false result true. It does so when a sold bottle looks at a sold planter
        /// whose kind has a line of 0 or more; trees for show are left out.
        /// </summary>
        static void AfterBottleOnPlanter(ShipItemBottle __instance, GoPointerButton lookedAtButton, ref bool __result)
        {
            try
            {
                if (__result || lookedAtButton == null) return;
                var pl = lookedAtButton.GetComponent<TreePlanter>();
                var kind = pl != null ? PlKindOf(pl.kind) : null;
                if (kind == null || kind.line < 0 || pl.Item == null || !pl.Item.sold || !__instance.sold) return;
                __result = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Takes over a bottle click on a planter with a known kind. The result is set to false,
        /// the original click is skipped, and watering happens only if the planter is sold. Any
        /// other click runs the original.
        /// </summary>
        static bool BeforePlanterClick(ShipItem __instance, PickupableItem heldItem, ref bool __result)
        {
            var s = __instance != null ? __instance.GetComponent<TreePlanter>() : null;
            var b = heldItem as ShipItemBottle;
            if (s == null || b == null || PlKindOf(s.kind) == null) return true;
            __result = false;
            try { if (__instance.sold && Instance != null) Instance.PlanterWater(s, b); }
            catch (Exception e) { if (Instance != null) Instance.Logger.LogWarning("Merchant Landholdings: watering a tree planter - " + e.Message); }
            return false;
        }

        /// <summary>
        /// Every alt click on a sold planter skips the original. When held is set, an empty planter
        /// (kind &lt; 0) is planted from it and a planted one does nothing. Otherwise the planter
        /// is picked.
        /// </summary>
        static bool BeforePlanterAlt(ShipItem __instance)
        {
            var s = __instance != null ? __instance.GetComponent<TreePlanter>() : null;
            if (s == null || !__instance.sold) return true;
            if (__instance.held != null)
            {
                try { if (Instance != null && s.kind < 0) Instance.PlanterUseHeld(s); }
                catch (Exception e) { if (Instance != null) Instance.Logger.LogWarning("Merchant Landholdings: placing a tree planter - " + e.Message + "\n" + e.StackTrace); }
                return false;
            }
            try { if (Instance != null) Instance.PlanterPick(s); }
            catch (Exception e) { if (Instance != null) Instance.Logger.LogWarning("Merchant Landholdings: picking from a tree planter - " + e.Message); }
            return false;
        }

        // A tree planted out of doors stays put: a held hammer pointed at
        // its planter is refused with a note.
        static bool BeforeHammerOnPlanter(ShipItemHammer __instance)
        {
            try
            {
                // Only a sold hammer that is held is checked. On any error the hammer acts as
                // normal.
                if (__instance == null || !__instance.sold || __instance.held == null) return true;
                var ag = __instance.held.GetPointedAtItem();
                var s = ag != null ? ag.GetComponent<TreePlanter>() : null;
                // Only planted planters out of doors (place 0) are protected. Planters indoors,
                // aboard ships or empty can still be hammered.
                if (s == null || s.kind < 0 || s.place != 0) return true;
                Note("This tree is planted out of doors: the planter stays where it stands for good.");
                return false;
            }
            catch (Exception) { return true; }
        }

        // When the pointer looks at nothing and holds nothing, a ray of up to
        // 1.8 m that hits a planted tree planter (or one of its sub-colliders)
        // makes the pointer look at that planter's item, if it is nailed and sold.
        static void AfterPointerRay(GoPointer __instance)
        {
            try
            {
                // _gpPointed and the other accessors read and write the pointer's fields. The ray
                // only fills in an empty target, so a target the game already found is never
                // replaced.
                if (_gpPointed == null || __instance == null
                    || _gpPointed(__instance) != null || __instance.GetHeldItem() != null) return;
                // No probing while the player sleeps or lies in bed, with the boat camera on, or
                // in a cursor menu.
                if (GameState.sleeping || GameState.inBed || BoatCamera.on || GameState.inCursorMenu) return;
                RaycastHit hit;
                if (!Physics.Raycast(_gpRay(__instance), out hit, 1.8f, -604165)) return;
                var col = hit.collider;
                // A hit on a part tagged ItemSubcollider is moved to its parent's collider, so the
                // planter is found from any of its parts.
                if (col != null && col.CompareTag("ItemSubcollider") && col.transform.parent != null)
                    col = col.transform.parent.GetComponent<Collider>();
                var pl = col != null ? col.GetComponent<TreePlanter>() : null;
                if (pl == null || pl.kind < 0) return;
                var it = pl.Item;
                if (it == null || !it.nailed || !it.sold) return;
                // Sets the target, calls Look on it and writes the hit distance, so the pointer
                // treats the planter as if it had hit it itself.
                _gpPointed(__instance) = it;
                it.Look(__instance);
                _gpDist(__instance) = hit.distance;
            }
            catch (Exception) { }
        }

        // Watering: a sold bottle of fresh water that is no delivery cargo
        // pours into the planter, up to 15; trees for show need no water.
        void PlanterWater(TreePlanter p, ShipItemBottle b)
        {
            var it = p.Item;
            var kind = PlKindOf(p.kind);
            if (it == null || kind == null) return;
            if (kind.line < 0)
            {
                Note("A " + kind.name.ToLower() + " is for show: it needs no water.");
                return;
            }
            // The bottle must be sold, its amount must round to 1 and its health must be above 0.
            if (!b.sold || Mathf.RoundToInt(b.amount) != 1 || b.health <= 0f)
            {
                Note("Only fresh water for the planter.");
                return;
            }
            var gd = b.GetComponent<Good>();
            // A mission index above -1 marks the water as delivery cargo, which is never poured.
            if (gd != null && gd.GetMissionIndex() > -1)
            {
                Note("That is cargo for a delivery.");
                return;
            }
            // A value of 14.99 rather than 15 keeps float leftovers from allowing tiny pours.
            if (it.health >= 14.99f)
            {
                Note("The planter is full of water.");
                return;
            }
            // Pours as much as the bottle holds, up to what the planter still lacks. For example,
            // with a bottle at 6, a planter at 12 and PlWater 15, it pours 3 and leaves 3 in the
            // bottle.
            float poured = Mathf.Min(b.health, PlWater - it.health);
            b.health -= poured;
            it.health += poured;
            // A remainder of 0.001 or less counts as empty, so rounding never leaves a near-empty
            // bottle.
            if (b.health <= 0.001f) b.EmptyBottle();
            else b.UpdateLookText();
            try { b.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            try { UISoundPlayer.instance.PlayLiquidPourSound(); } catch (Exception) { }
            p.Refresh();
        }

        // The planter's fruit: the food of its line, or else the prefab
        // that the line's crate holds.
        int PlanterFood(int line)
        {
            // Returns the line's food when FoodOf gives one. Otherwise it returns the prefab index
            // of what the line's crate holds, after a bounds check on the directory. It returns -1
            // when there is none or on any error.
            int f = FoodOf(line);
            if (f >= 0) return f;
            try
            {
                var dir = PrefabsDirectory.instance.directory;
                int c = Lines[line].crate;
                var crate = c >= 0 && c < dir.Length && dir[c] != null
                    ? dir[c].GetComponent<ShipItemCrate>() : null;
                var go = crate != null ? crate.GetContainedPrefab() : null;
                var sp = go != null ? go.GetComponent<SaveablePrefab>() : null;
                if (sp != null && sp.prefabIndex >= 0) return sp.prefabIndex;
            }
            catch (Exception) { }
            return -1;
        }

        // Picking: an empty planter asks what to plant; a ripe tree drops its
        // fruit in front of the player, more out of doors than under a roof.
        void PlanterPick(TreePlanter p)
        {
            var it = p.Item;
            var kind = PlKindOf(p.kind);
            if (it == null) return;
            // A planter with no known kind is treated as empty and asks what to plant.
            if (kind == null) { PlanterAsk(p); return; }
            if (kind.line < 0)
            {
                Note("A " + kind.name.ToLower() + ", for show: no fruit to pick, no water needed.");
                return;
            }
            if (!p.Ready)
            {
                Note(p.Status());
                return;
            }
            // Out of doors (place 0) gives the outdoor setting, default 3 when it is missing.
            // Houses and ships give the indoor setting, default 1.
            int n = p.place == 0 ? (_plOutFruit != null ? _plOutFruit.Value : 3)
                                  : (_plInFruit != null ? _plInFruit.Value : 1);
            int food = PlanterFood(kind.line);
            var proto = food >= 0 ? SailwindProvisions.Provisions.FoodProto(food) : null;
            if (proto == null)
            {
                Note("Nothing to pick (see the log).");
                Logger.LogWarning("Merchant Landholdings: a tree planter's " + kind.name.ToLower() + " - no food item to give (food " + food + ").");
                return;
            }
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            // The fruit drops on the side facing the camera. The direction is flattened to the
            // ground, and it falls back to the planter's forward when the camera is almost
            // straight above.
            Vector3 flat = cam != null
                ? Vector3.ProjectOnPlane(cam.position - it.transform.position, Vector3.up)
                : it.transform.forward;
            if (flat.sqrMagnitude < 0.01f) flat = it.transform.forward;
            flat.Normalize();
            float sizeR = p.Size;
            // The fruit drops just past the tub's narrower half-width and above its scaled height.
            float reach = Mathf.Min(PlHX, PlHZ) * sizeR + 0.2f;
            Vector3 side = Vector3.Cross(Vector3.up, flat);
            for (int i = 0; i < n; i++)
            {
                // Fruits are spread sideways 0.14 apart around the centre. For n = 3 the offsets
                // are -0.14, 0 and 0.14.
                Vector3 at = it.transform.position + flat * reach
                    + side * ((i - (n - 1) * 0.5f) * 0.14f) + Vector3.up * (PlHH * sizeR + 0.25f);
                GameObject go = (GameObject)UnityEngine.Object.Instantiate(proto, at, Quaternion.identity);
                ShipItem si = go.GetComponent<ShipItem>();
                // A spawned object with no ShipItem is destroyed and skipped, but it still counts
                // toward n in the note.
                if (si == null) { UnityEngine.Object.Destroy(go); continue; }
                // Each fruit is marked sold, activated, registered as missionless and registered
                // to be saved, so it belongs to the player and stays after a reload.
                si.sold = true;
                go.SetActive(true);
                Good gd = go.GetComponent<Good>();
                if (gd != null) { try { gd.RegisterAsMissionless(); } catch (Exception) { } }
                SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
                if (sp != null) sp.RegisterToSave();
            }
            // ripe is reset even if some spawns were skipped.
            p.ripe = 0;
            try { UISoundPlayer.instance.PlayUISound(UISounds.buttonClick, 0.8f, 1.1f); } catch (Exception) { }
            Note("You pick " + n + " " + FruitWord(kind.line, n) + " from the " + kind.name.ToLower() + ".");
            p.Refresh();
        }

        /// <summary>
        /// Names the fruit of six lines and says "fruit" for any other. The plural just adds "s"; n
        /// == 1 stays singular.
        /// </summary>
        static string FruitWord(int line, int n)
        {
            string w = line == 17 ? "lime" : line == 12 ? "date"
                : line == 7 ? "banana" : line == 6 ? "orange"
                : line == 14 ? "coconut" : line == 5 ? "apple" : "fruit";
            return n == 1 ? w : w + "s";
        }

        // Planter's place: in a house of yours = 1; aboard a ship of yours
        // = 2; or out of doors within 25 m of a house of yours = 0, or 1
        // when under a roof there.
        bool PlanterPlace(ShipItem it, out int place, out string where)
        {
            // The parent object counts only when its index is above 0. The lookup is guarded, so a
            // failed lookup leaves no host.
            place = 0; where = null;
            var sg = it.Getsaveable();
            int parent = sg != null ? sg.GetParentObject() : -1;
            SaveableObject host = null;
            if (parent > 0)
                try { host = SaveLoadManager.instance.GetObject(parent); } catch (Exception) { }
            var pb = host != null ? host.GetComponent<PurchasableBoat>() : null;
            // Houses are checked first. A house with a PurchasableBoat that is not bought is
            // refused, and a house with no PurchasableBoat is accepted as place 1.
            if (host != null && HouseOf(parent) != null)
            {
                if (pb != null && !pb.isPurchased()) { where = "This house is not yours. A tree planter is planted in a house of yours, aboard a ship of yours, or by a house of yours."; return false; }
                place = 1; where = "in house " + parent + " ('" + host.name + "')"; return true;
            }
            // Any other bought PurchasableBoat that is not a house is a ship, place 2.
            if (host != null && pb != null && !pb.isHouse)
            {
                if (!pb.isPurchased()) { where = "This ship is not yours. A tree planter is planted aboard a ship of yours, in a house of yours, or by a house of yours."; return false; }
                place = 2; where = "aboard '" + host.name + "'"; return true;
            }
            string os;
            if (!PlanterOwnPlace(it, out os))
            {
                where = "Set the tree planter down on your own property to plant it: in a house of yours, aboard a ship of yours, or out of doors within "
                    + PlReach.ToString("F0") + " m of a house of yours.";
                return false;
            }
            // The roof is probed from 0.337937 above the planter's pivot. Any finite result from
            // PlanterRoof means there is a roof, which makes place 1.
            bool roof = PlanterRoof(it.transform, it.transform.position + Vector3.up * 0.337937f) < float.MaxValue;
            place = roof ? 1 : 0;
            where = os + (roof ? ", under a roof" : ", out of doors");
            return true;
        }

        bool PlanterOwnPlace(ShipItem it, out string where)
        {
            return PlanterOwnPlaceAt(it.transform.position, out where);
        }

        // A position counts as your own land when it lies within 25 m of the
        // edge of a house you own; the nearest such house is named.
        bool PlanterOwnPlaceAt(Vector3 at, out string where)
        {
            where = null;
            // Returns false when there is no SaveLoadManager or no current objects.
            var all = SaveLoadManager.instance != null ? SaveLoadManager.instance.GetCurrentObjects() : null;
            if (all == null) return false;
            float best = float.MaxValue; SaveableObject near = null;
            foreach (var so in all)
            {
                if (so == null) continue;
                var b = so.GetComponent<PurchasableBoat>();
                // Only bought houses count as your own land.
                if (b == null || !b.isHouse || !b.isPurchased()) continue;
                float rd;
                Vector3 c = HousePlace(so, out rd);
                // Distance is measured to the house's edge: the distance to HousePlace's centre
                // less its radius, never below 0. For example, a centre 30 m away with radius 8
                // gives 22 m, which is inside 25 m.
                float gd = Mathf.Max(0f, Vector3.Distance(c, at) - rd);
                if (gd < best) { best = gd; near = so; }
            }
            // The nearest house wins, and the first one found wins a tie. The distance in the
            // message is rounded to whole metres.
            if (near == null || best > PlReach) return false;
            where = best.ToString("F0") + " m from house " + near.sceneIndex + " ('" + near.name + "')";
            return true;
        }
    }
}
