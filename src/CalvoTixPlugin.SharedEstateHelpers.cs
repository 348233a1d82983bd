using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The woods of the farm barns, read once.
        private BarnWoods _barnWoods;

        // ---- the houses for sale -------------------------------------------------------------

        // A house for sale is locked while its sale is on, its save entry stands and it is not bought yet.
        private bool MaleficLocked(MaleficEstate e)
        {
            // An estate with no sale setting of its own counts as for sale.
            return e != null && e.pb != null && (e.sale == null || e.sale.Value) && !e.pb.isPurchased();
        }

        // One house for sale's work each tick: its board up only while it is locked, the crates set out
        // in it kept with it, and the things kept in it put back where they were left once it stands
        // with the player near. The kept things are looked at once a second.
        private void EstateTickOne(MaleficEstate e)
        {
            if (e == null || e.dead) return;
            bool locked = MaleficLocked(e);
            // The board goes down once the house is bought or its sale is switched off, and comes
            // back if the sale is switched on again before it is bought.
            if (e.sign != null && e.sign.activeSelf != locked) e.sign.SetActive(locked);
            if (e.so == null || e.li == null || Time.time < e.itemTick) return;
            e.itemTick = Time.time + 1f;
            KeptCratesFollow(e.so.sceneIndex);
            if (!e.li.HasLocalItems() || OnlyLostWait(e.li)) return;
            Camera cam = Camera.main;
            // Things are only put back while the camera is within 300 m of the building.
            if (cam == null || e.building == null || Vector3.Distance(cam.transform.position, e.building.transform.position) > 300f) return;
            if (!KeptStands(e.li, e.building, e.standsWhen)) return;
            try { Physics.SyncTransforms(); } catch (Exception) { }
            try
            {
                MethodInfo spawn = AccessTools.Method(typeof(BoatLocalItems), "SpawnCachedItems");
                if (spawn != null)
                {
                    int put = SpawnKept(e.li, spawn, e.what + " at " + e.place);
                    e.li.SetItemsLoaded(true);
                    Logger.LogInfo("CalvoTix: " + put + " thing(s) kept in " + e.what + " at " + e.place + " put back where they were left.");
                }
                else
                {
                    Logger.LogWarning("CalvoTix: BoatLocalItems.SpawnCachedItems not found - things kept in " + e.what + " at " + e.place + " stay in the save.");
                    // The tick never tries again this game; the same holds after any failure below.
                    e.itemTick = float.MaxValue;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: putting back the things kept in " + e.what + " at " + e.place + " - " + ex.Message);
                e.itemTick = float.MaxValue;
            }
        }

        // The crates set out inside a house (a claimed harvest in an owned barn) are kept by it the game's
        // way: saved with its number and carried under it, so they stay with it when the island goes and
        // comes. A crate it already keeps is taken under it again if it was left elsewhere.
        private void KeptCratesFollow(int index)
        {
            SaveableObject house = HouseOf(index);
            if (house == null || SaveLoadManager.instance == null || GameState.currentlyLoading) return;
            List<Collider> rooms = new List<Collider>();
            foreach (Collider c in house.GetComponents<Collider>())
                if (c != null && c.enabled && c.isTrigger) rooms.Add(c);
            foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
            {
                if (p == null) continue;
                ShipItem it = p.GetComponent<ShipItem>();
                // Only crates that lie loose count: not one in a hand or a pocket, nor one kept by another house.
                if (it == null || it.GetComponent<ShipItemCrate>() == null || it.held != null || it.GetCurrentInventorySlot() >= 0) continue;
                int home = p.GetParentObject();
                if (home == index)
                {
                    if (!it.transform.IsChildOf(house.transform)) it.transform.SetParent(house.transform, true);
                    continue;
                }
                if (home > 0 || !it.sold) continue;
                Vector3 at = it.transform.position;
                bool inside = false;
                // A point inside a convex trigger is its own closest point.
                foreach (Collider c in rooms)
                    if ((c.ClosestPoint(at) - at).sqrMagnitude < 0.000001f) { inside = true; break; }
                if (!inside) continue;
                p.SetParentObject(index);
                // true keeps the crate where it lies while it changes parent.
                it.transform.SetParent(house.transform, true);
                if (_keptCrateNotes++ < 40)
                    Logger.LogInfo("CalvoTix: '" + it.name + "' set out in '" + house.name + "' (save number " + index + ") - kept there from now on.");
            }
        }

        // Puts the things kept in a house back through the game's own SpawnCachedItems and returns how many
        // came back. What is still cached afterwards could not be put back (its kind is gone from the game):
        // it is held in _lostHeld, so OnlyLostWait keeps the later ticks from trying for it alone.
        private int SpawnKept(BoatLocalItems li, MethodInfo spawn, string what)
        {
            SaveableObject so = li.GetComponent<SaveableObject>();
            int index = so != null ? so.sceneIndex : -1;
            HashSet<SaveablePrefab> had = new HashSet<SaveablePrefab>();
            if (SaveLoadManager.instance != null)
                foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
                    if (p != null && p.GetParentObject() == index) had.Add(p);
            spawn.Invoke(li, null);
            // Counted as the things now kept by the house that were not there before.
            int put = 0;
            if (SaveLoadManager.instance != null)
                foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
                    if (p != null && p.GetParentObject() == index && !had.Contains(p)) put++;
            List<SavePrefabData> left = li.GetCachedItems();
            if (left != null && left.Count > 0)
            {
                _lostHeld[li] = new KeyValuePair<List<SavePrefabData>, int>(new List<SavePrefabData>(left), left.Count);
                Logger.LogWarning("CalvoTix: " + left.Count + " thing(s) kept in " + what + " could not be put back - they stay in the save, not tried again until something new is kept there.");
            }
            else
            {
                _lostHeld.Remove(li);
            }
            return put;
        }

        // True while all that a house still has cached is what SpawnKept could not put back: the same
        // things, no more and no fewer. Anything else kept there lets the next tick try again.
        private bool OnlyLostWait(BoatLocalItems li)
        {
            KeyValuePair<List<SavePrefabData>, int> held;
            if (li == null || !_lostHeld.TryGetValue(li, out held)) return false;
            List<SavePrefabData> now = li.GetCachedItems();
            bool same = now != null && now.Count == held.Value;
            if (same)
                foreach (SavePrefabData d in now)
                    if (!held.Key.Contains(d)) { same = false; break; }
            if (!same) _lostHeld.Remove(li);
            return same;
        }

        // A rectangle u0..u1 by v0..v1 in a building's own axes, turned by yaw degrees about (cx, cz) the
        // way Quaternion.Euler(0, yaw, 0) turns it; the corners go round from (u0, v0) to (u1, v0), so a
        // house volume made of them faces outwards.
        private static Vector2[] TurnedRect(float cx, float cz, float yaw, float u0, float u1, float v0, float v1)
        {
            float a = yaw * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            // For example, yaw 90 takes the local (1, 0) to (0, -1) from the centre.
            Func<float, float, Vector2> p = (u, v) => new Vector2(cx + u * c + v * s, cz - u * s + v * c);
            return new[] { p(u0, v0), p(u1, v0), p(u1, v1), p(u0, v1) };
        }

        // The height of the ground in the world under a world point.
        private static float GroundAt(Terrain terr, Vector3 w)
        {
            // SampleHeight is measured from the terrain's own base.
            return terr.SampleHeight(w) + terr.transform.position.y;
        }

        // ---- the town's scenery --------------------------------------------------------------

        // Hides the game's scenery pieces that a site replaces: their renderers and colliders go off
        // (the pieces stay active), and their triangles are cut out of the town's merged meshes. A
        // triangle goes when all three of its corners lie in the box of one of the pieces' meshes; with
        // materials named, only the merged meshes' parts drawn with one of them are cut. A merged mesh is
        // cut on a copy, which goes into cut (one already there is cut again in place). Returns how many
        // triangles were cut.
        private static int HideScenery(Transform scen, List<Transform> pieces, List<Mesh> cut, params string[] materials)
        {
            if (scen == null || pieces == null) return 0;
            List<KeyValuePair<Matrix4x4, Bounds>> boxes = new List<KeyValuePair<Matrix4x4, Bounds>>();
            List<Bounds> worldBoxes = new List<Bounds>();
            foreach (Transform p in pieces)
            {
                if (p == null) continue;
                foreach (MeshFilter mf in p.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    Bounds b = mf.sharedMesh.bounds;
                    Vector3 ls = mf.transform.lossyScale;
                    // Grown by at least 2 cm in the world on each side, so the merged copies of the
                    // corners are never lost to rounding.
                    float k = Mathf.Max(0.001f, Mathf.Min(Mathf.Abs(ls.x), Mathf.Min(Mathf.Abs(ls.y), Mathf.Abs(ls.z))));
                    b.Expand(0.04f / k);
                    boxes.Add(new KeyValuePair<Matrix4x4, Bounds>(mf.transform.worldToLocalMatrix, b));
                    worldBoxes.Add(WorldBox(mf.transform.localToWorldMatrix, b));
                }
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Collider c in p.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            }
            if (boxes.Count == 0) return 0;
            int gone = 0;
            foreach (MeshFilter mf in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only the meshes the game's combiners merged, and only those that can be read.
                Transform own = mf.transform.parent;
                if (own == null || !own.name.StartsWith("_mesh combiner")) continue;
                Mesh mesh = mf.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                Matrix4x4 toWorld = mf.transform.localToWorldMatrix;
                Bounds mw = WorldBox(toWorld, mesh.bounds);
                List<int> near = new List<int>();
                for (int i = 0; i < worldBoxes.Count; i++) if (worldBoxes[i].Intersects(mw)) near.Add(i);
                if (near.Count == 0) continue;
                Vector3[] verts = mesh.vertices;
                // inBox[i][v]: corner v lies in the box near[i].
                bool[][] inBox = new bool[near.Count][];
                for (int i = 0; i < near.Count; i++)
                {
                    inBox[i] = new bool[verts.Length];
                    Matrix4x4 toBox = boxes[near[i]].Key * toWorld;
                    Bounds b = boxes[near[i]].Value;
                    for (int v = 0; v < verts.Length; v++) inBox[i][v] = b.Contains(toBox.MultiplyPoint3x4(verts[v]));
                }
                Renderer rend = mf.GetComponent<Renderer>();
                Material[] mats = rend != null ? rend.sharedMaterials : new Material[0];
                Mesh target = null;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    if (materials != null && materials.Length > 0)
                    {
                        // Unity may add " (Instance)" to a material's name, so the given name need
                        // only begin it.
                        Material m = s < mats.Length ? mats[s] : null;
                        bool wanted = false;
                        if (m != null)
                            foreach (string want in materials)
                                if (!string.IsNullOrEmpty(want) && m.name.StartsWith(want)) { wanted = true; break; }
                        if (!wanted) continue;
                    }
                    int[] tris = mesh.GetTriangles(s);
                    List<int> keep = new List<int>(tris.Length);
                    int here = 0;
                    // The t + 2 bound stops before a trailing partial triangle.
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        bool hit = false;
                        for (int i = 0; i < near.Count && !hit; i++)
                            hit = inBox[i][tris[t]] && inBox[i][tris[t + 1]] && inBox[i][tris[t + 2]];
                        if (hit) { here++; continue; }
                        keep.Add(tris[t]); keep.Add(tris[t + 1]); keep.Add(tris[t + 2]);
                    }
                    if (here == 0) continue;
                    if (target == null)
                    {
                        // The scene's own mesh is never changed, so a reloaded town comes back whole.
                        if (cut != null && cut.Contains(mesh)) target = mesh;
                        else
                        {
                            target = UnityEngine.Object.Instantiate<Mesh>(mesh);
                            target.name = (string.IsNullOrEmpty(mesh.name) ? own.name : mesh.name) + " (pieces hidden)";
                            mf.sharedMesh = target;
                            if (cut != null) cut.Add(target);
                        }
                    }
                    target.SetTriangles(keep, s);
                    gone += here;
                }
                if (target != null) target.RecalculateBounds();
            }
            return gone;
        }

        // The world box around the eight corners of a box in some space.
        private static Bounds WorldBox(Matrix4x4 toWorld, Bounds b)
        {
            Bounds w = new Bounds(toWorld.MultiplyPoint3x4(b.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                w.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z)));
            return w;
        }

        // A keeper for a site: a copy of a shopkeeper of the town's scenery, stood at the given place
        // under the scenery (so it goes when the town goes) and answering to the given shop area. It is
        // made switched off, for the caller to dress and switch on. Null when the town has no keeper.
        private Shopkeeper MakeKeeper(GameObject scen, Vector3 at, Quaternion turn, ShopArea area, string name)
        {
            if (scen == null) return null;
            Shopkeeper src = null;
            foreach (Shopkeeper k in scen.GetComponentsInChildren<Shopkeeper>(true))
            {
                // A keeper already dressed by this plug-in (it holds a button of ours) is not copied.
                if (k != null && k.GetComponentsInChildren<OutpostButton>(true).Length == 0) { src = k; break; }
            }
            if (src == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, scen.transform);
            go.SetActive(false);
            go.name = name;
            // The copy keeps the original's size in the world, whatever stands between it and the
            // scenery.
            Vector3 ls = src.transform.lossyScale, ps = scen.transform.lossyScale;
            go.transform.localScale = new Vector3(ls.x / Mathf.Max(0.001f, Mathf.Abs(ps.x)),
                ls.y / Mathf.Max(0.001f, Mathf.Abs(ps.y)), ls.z / Mathf.Max(0.001f, Mathf.Abs(ps.z)));
            go.transform.position = at;
            go.transform.rotation = turn;
            Shopkeeper sk = go.GetComponent<Shopkeeper>();
            // The copy still answers to the town's own shop: every field of the keeper's that holds a
            // shop area is turned to this one, and every field of the area's that holds a keeper to
            // the copy.
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo f in typeof(Shopkeeper).GetFields(all))
                if (f.FieldType == typeof(ShopArea)) f.SetValue(sk, area);
            if (area != null)
                foreach (FieldInfo f in typeof(ShopArea).GetFields(all))
                    if (f.FieldType == typeof(Shopkeeper)) f.SetValue(area, sk);
            return sk;
        }

        // ---- the farm barns ------------------------------------------------------------------

        // A farm's barn for sale: at[0], at[1] its middle in the frame, at[2] its turn, at[3] by at[4] its
        // length and width. It stands on its floor (the ground levelled under it), a board barn under a
        // ridged roof, its double doors at the plus end of its length; the doors refuse to open while the
        // estate is locked, and a for sale board hangs on one of them. The building goes into est.building.
        private void BuildFarmBarn(Transform fr, Terrain terr, float[] at, MaleficEstate est, string place)
        {
            float len = at[3], wide = at[4];
            float hl = len * 0.5f, hw = wide * 0.5f;
            const float t = 0.08f, eave = 2.6f, o = 0.3f;
            float ridge = eave + hw * 0.6f;
            float doorW = Mathf.Min(2.4f, wide - 1f), doorH = 2.2f, dw = doorW * 0.5f;
            string goName = est.name + " building";
            // A barn left by an earlier build is taken off the frame before Destroy, so the new one is
            // the only one found by its name.
            Transform old = fr.Find(goName);
            if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }
            GameObject go = new GameObject(goName);
            Transform g = go.transform;
            g.SetParent(fr, false);
            g.localRotation = Quaternion.Euler(0f, at[2], 0f);
            float floor = BarnFloor(fr, terr, at);
            g.localPosition = new Vector3(at[0], floor, at[1]);
            string levelled = LevelUnderBarn(terr, g, len, wide, 0f);
            BarnWoods w = FarmBarnWoods();
            Shader sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            Material iron = Mat(sh, Mottled(64, new Color32(46, 44, 42, 255), 6f, 6, 571, 0.02f));

            Mb boards = BarnWoods.Sheet(w.wallLay, w.wallUpright, w.wallScale);
            Mb deck = BarnWoods.Sheet(w.floorLay, false);
            Mb roof = BarnWoods.Sheet(w.wallLay, false, w.wallScale);
            Mb frame = new Mb(1.6f, false);
            Mb trim = new Mb(1.6f, false);
            // The floor: a deck of boards 12 cm deep, its top at the building's origin.
            deck.Box(V(-hl, -0.12f, -hw), V(hl, 0f, hw));
            BoxCol(g, "barn floor", V(-hl, -0.12f, -hw), V(hl, 0f, hw));
            // The four walls, the doorway cut through the plus end.
            WallX(boards, g, "barn wall", -hl, hl, -hw, -hw + t, 0f, eave, null);
            WallX(boards, g, "barn wall", -hl, hl, hw - t, hw, 0f, eave, null);
            WallZ(boards, g, "barn wall", -hw + t, hw - t, -hl, -hl + t, 0f, eave, null);
            WallZ(boards, g, "barn wall", -hw + t, hw - t, hl - t, hl, 0f, eave,
                new List<float[]> { new[] { 0f, doorW, 0f, doorH } });
            // The gables, each with its outer face on the end wall's face and its inner face t in.
            foreach (float side in new[] { -1f, 1f })
            {
                float x0 = side * hl, x1 = side * (hl - t);
                boards.Poly(new[] { V(x0, eave, -hw), V(x0, eave, hw), V(x0, ridge, 0f) }, Vector3.right * side, Vector3.forward, Vector3.up);
                boards.Poly(new[] { V(x1, eave, -hw), V(x1, eave, hw), V(x1, ridge, 0f) }, Vector3.left * side, Vector3.forward, Vector3.up);
            }
            // Corner posts standing a little proud of the boards, a wall plate along each long side
            // and a ridge beam.
            foreach (float x in new[] { -hl - 0.03f, hl - 0.12f })
                foreach (float z in new[] { -hw - 0.03f, hw - 0.12f })
                    frame.Timber(V(x, -0.12f, z), V(x + 0.15f, eave, z + 0.15f));
            foreach (float z in new[] { -hw - 0.03f, hw - 0.12f })
                frame.Timber(V(-hl - 0.03f, eave - 0.15f, z), V(hl + 0.03f, eave, z + 0.15f));
            frame.Timber(V(-hl, ridge - 0.2f, -0.07f), V(hl, ridge, 0.07f));
            // The doorway's jambs and head, proud of the end wall.
            foreach (float z in new[] { -dw - 0.12f, dw })
                trim.Timber(V(hl - t, 0f, z), V(hl + 0.04f, doorH, z + 0.12f));
            trim.Timber(V(hl - t, doorH, -dw - 0.12f), V(hl + 0.04f, doorH + 0.14f, dw + 0.12f));
            // The roof: two slopes of boards from eaves o out to the ridge, lifted 5 cm clear of the
            // wall tops, each with its collider under it.
            float slope = (ridge - eave) / hw;
            float lift = 0.05f;
            foreach (float side in new[] { -1f, 1f })
            {
                float yLow = eave - o * slope + lift;
                roof.Sheet(V(-hl - o, yLow, side * (hw + o)), V(-hl - o, ridge + lift, 0f),
                    V(hl + o, ridge + lift, 0f), V(hl + o, yLow, side * (hw + o)), 0.04f);
                Ramp(g, "barn roof", V(0f, yLow, side * (hw + o)), V(0f, ridge + lift, 0f), Vector3.right, len + 2f * o, 0.06f);
            }
            deck.Make(g, "barn floor boards", w.floor);
            boards.Make(g, "barn walls", w.wall);
            roof.Make(g, "barn roof", w.wall);
            frame.Make(g, "barn frame", w.frame);
            trim.Make(g, "barn door frame", w.trim);
            // The two leaves hang from the doorway's sides and open outwards: the one hung at plus z
            // runs towards minus z.
            int layer = WorldButtonLayer();
            Transform leaf = SageDoor(g, "barn door", V(hl - t * 0.5f, 0f, dw), 90f, dw, doorH, -95f, layer, est, w.door, iron, "barn door");
            SageDoor(g, "barn door (second leaf)", V(hl - t * 0.5f, 0f, -dw), 270f, dw, doorH, 95f, layer, est, w.door, iron, "barn door");
            // Indoors and out of the rain inside its walls.
            Interior(g, place + " barn indoors", V(-hl + t, 0f, -hw + t), V(hl - t, eave, hw - t));
            GameObject rain = new GameObject("barn rain stop") { layer = 2 };
            rain.transform.SetParent(g, false);
            rain.transform.localPosition = V(0f, ridge * 0.5f, 0f);
            BoxCollider rb = rain.AddComponent<BoxCollider>();
            rb.isTrigger = true;
            rb.size = V(len - 2f * t, ridge, wide - 2f * t);
            _rainBoxes.Add(rb);
            est.building = go;
            // The board hangs on the outer face of the first leaf while the barn is for sale.
            if (MaleficLocked(est) && est.pb != null)
                est.sign = MaleficSaleBoard(leaf, est, V(dw * 0.5f, 1.45f, 0.062f), Quaternion.Euler(0f, 180f, 0f), w.frame);
            Logger.LogInfo("CalvoTix: " + place + "'s barn built - " + len + " by " + wide + " m, turned " + at[2]
                + ", its floor " + floor.ToString("F2") + " m up in the farm's frame;" + levelled + " " + w.said);
        }

        // The woods the farm barns are built of: the plug-in's own woods where the DLL holds them, the
        // farm's plain planks where not. A wood whose picture stands half again as tall as it is wide is
        // a whole door's picture, laid 'D'; every other is boards, laid 'B'.
        private BarnWoods FarmBarnWoods()
        {
            if (_barnWoods != null) return _barnWoods;
            BarnWoods w = new BarnWoods();
            w.wall = FeyWood("oak_boards.jpg");
            w.floor = FeyWood("fir_floor.jpg");
            w.frame = FeyWood("oak_beam.jpg");
            w.trim = FeyWood("fir_trim.jpg");
            w.read = w.wall != null && w.floor != null && w.frame != null && w.trim != null;
            Shader sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            if (w.wall == null) w.wall = _farmBoards != null ? _farmBoards : Mat(sh, Planks(256, new Color32(104, 66, 46, 255), 8, 71, 12f));
            if (w.floor == null) w.floor = w.wall;
            if (w.frame == null) w.frame = _farmTimber != null ? _farmTimber : Mat(sh, Planks(256, new Color32(96, 61, 42, 255), 1, 73, 0f));
            if (w.trim == null) w.trim = w.frame;
            w.door = w.wall;
            Func<Material, char> lay = m =>
            {
                Texture2D tex = m != null ? m.mainTexture as Texture2D : null;
                return tex != null && tex.height >= tex.width * 1.5f ? 'D' : 'B';
            };
            w.wallLay = lay(w.wall);
            w.floorLay = lay(w.floor);
            // Barn boards stand upright.
            w.wallUpright = true;
            w.said = w.read ? "its boards and timbers the farm's own woods." : "its boards and timbers the farm's plain planks (the woods are not in the DLL).";
            _barnWoods = w;
            return w;
        }

        // ---- planting and greenery -----------------------------------------------------------

        // One fan leaf of the tobacco: a card of the leaf's picture set out from the stalk at 'at' towards
        // a (radians), size long and wide, its tip raised by rise (lowered when it is negative). The
        // picture's leaf grows from the middle of its foot, 0.06 up, so the card starts that far behind
        // the stalk. Both faces are drawn.
        private static void Fan(Mb m, Vector3 at, float a, float size, float rise)
        {
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Vector3 along = (dir * size + Vector3.up * rise).normalized;
            Vector3 across = new Vector3(-dir.z, 0f, dir.x);
            Vector3 n = Vector3.Cross(across, along).normalized;
            Vector3 b = at - along * (size * 0.06f);
            Vector3 tip = b + along * size;
            Vector3 h = across * (size * 0.5f);
            m.FaceUV(b - h, tip - h, tip + h, b + h, n, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            m.FaceUV(b + h, tip + h, tip - h, b - h, -n, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0f));
        }

        // Ivy grown up a wall: leaf cards over a run len long from o (its foot) along 'along', up to h high,
        // standing 2 to 7 cm out from the face towards outw. The openings ({centre, width, bottom, top}
        // along the run) are left clear with 5 cm to spare. foot gives the ground under a place of the run,
        // against o, where it is not level (null: level with o).
        private static void IvyWall(Mb m, System.Random rnd, Vector3 o, Vector3 along, Vector3 outw, float len, float h,
            List<float[]> openings, Func<float, float> foot)
        {
            along = along.normalized;
            outw = outw.normalized;
            // About eight cards a square metre, at least one. Each card draws five numbers from rnd,
            // in the same order, so a seed always grows the same ivy.
            int n = Mathf.Max(1, Mathf.RoundToInt(len * h * 8f));
            for (int i = 0; i < n; i++)
            {
                float s = (float)rnd.NextDouble() * len;
                // The square root puts more of the leaves low down, where ivy starts.
                float y = h * (1f - Mathf.Sqrt((float)rnd.NextDouble()));
                float size = 0.26f + 0.18f * (float)rnd.NextDouble();
                float tilt = ((float)rnd.NextDouble() - 0.5f) * 50f;
                float off = 0.02f + 0.05f * (float)rnd.NextDouble();
                // The card's middle stays at least a third of it above the ground and under the top.
                y = Mathf.Clamp(y, size * 0.33f, Mathf.Max(size * 0.33f, h - size * 0.33f));
                bool clear = true;
                if (openings != null)
                    foreach (float[] op in openings)
                        if (Mathf.Abs(s - op[0]) < op[1] * 0.5f + size * 0.5f + 0.05f && y + size * 0.5f > op[2] - 0.05f && y - size * 0.5f < op[3] + 0.05f) { clear = false; break; }
                if (!clear) continue;
                float g = foot != null ? foot(s) : 0f;
                Quaternion q = Quaternion.AngleAxis(tilt, outw);
                Vector3 c = o + along * s + Vector3.up * (g + y) + outw * off;
                m.Card(c, q * along, q * Vector3.up, size, size);
            }
        }

        // ---- the made textures ---------------------------------------------------------------

        // Boards of colour c: 'boards' planks across the tile, the grain running along it (u), each plank
        // its own shade with a dark joint between, mottled by amp as Mottled is. One board is a timber.
        private static Texture2D Planks(int size, Color32 c, int boards, int seed, float amp)
        {
            int nb = Mathf.Max(1, boards);
            float[] blot = Blotch(size, 4, seed);
            System.Random rng = new System.Random(seed + 1);
            float[] shade = new float[nb];
            float[] phase = new float[nb];
            for (int i = 0; i < nb; i++)
            {
                // Planks differ by up to ±6 in shade.
                shade[i] = ((float)rng.NextDouble() - 0.5f) * 12f;
                phase[i] = (float)rng.NextDouble() * Mathf.PI * 2f;
            }
            float bw = (float)size / nb;
            Color32[] px = new Color32[size * size];
            for (int row = 0; row < size; row++)
            {
                int b = Mathf.Min(nb - 1, (int)(row / bw));
                float inB = row - b * bw;
                for (int col = 0; col < size; col++)
                {
                    // The grain: fine lines across v that wander with u, two waves to the tile so
                    // it repeats without a seam.
                    float u = col * Mathf.PI * 2f / size;
                    float wander = 2.5f * Mathf.Sin(u * 2f + phase[b]) + 1.2f * Mathf.Sin(u * 5f + phase[b] * 3f);
                    float grain = Mathf.Sin((row + wander) * Mathf.PI * 2f * 24f / size);
                    float shadeHere = shade[b] + blot[row * size + col] * amp + grain * 5f + ((float)rng.NextDouble() - 0.5f) * 3f;
                    // A joint two pixels wide darkens each plank's edge.
                    if (nb > 1 && (inB < 1.5f || inB > bw - 1f)) shadeHere -= 28f;
                    px[row * size + col] = new Color32(B(c.r + shadeHere), B(c.g + shadeHere * 0.9f), B(c.b + shadeHere * 0.8f), 255);
                }
            }
            return AlveLia.TextureLook.Sig<Texture2D>(Finish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "calvotix planks" }, px), "Planks", size, c, boards, seed);
        }

        // Red bricks in stretcher bond: 'across' bricks to a course and 'courses' courses to the tile, every
        // other course set over by half a brick, each brick its own shade, pale mortar between them.
        private static Texture2D Brick(int size, int across, int courses, int seed)
        {
            int na = Mathf.Max(1, across), nc = Mathf.Max(1, courses);
            float[] blot = Blotch(size, 8, seed);
            System.Random rng = new System.Random(seed + 1);
            float[] shade = new float[na * nc];
            for (int i = 0; i < shade.Length; i++) shade[i] = ((float)rng.NextDouble() - 0.5f) * 32f;
            float bw = (float)size / na, bh = (float)size / nc;
            Color32[] px = new Color32[size * size];
            for (int row = 0; row < size; row++)
            {
                int course = Mathf.Min(nc - 1, (int)(row / bh));
                float inY = row - course * bh;
                for (int col = 0; col < size; col++)
                {
                    // Odd courses start half a brick along; the wrap keeps the tile seamless.
                    float x = (col + (course % 2 == 1 ? bw * 0.5f : 0f)) % size;
                    int brick = Mathf.Min(na - 1, (int)(x / bw));
                    float inX = x - brick * bw;
                    float grit = ((float)rng.NextDouble() - 0.5f) * 8f;
                    float blotHere = blot[row * size + col];
                    if (inY < 2f || inX < 2f)
                    {
                        float m = blotHere * 6f + grit;
                        px[row * size + col] = new Color32(B(176f + m), B(168f + m), B(152f + m * 0.9f), 255);
                        continue;
                    }
                    // Within 2 px of the mortar a brick darkens by 6 a step.
                    float edge = Mathf.Min(Mathf.Min(inX - 2f, bw - 1f - inX), Mathf.Min(inY - 2f, bh - 1f - inY));
                    float v = shade[course * na + brick] + blotHere * 12f + grit - (edge < 2f ? (2f - edge) * 6f : 0f);
                    px[row * size + col] = new Color32(B(152f + v), B(76f + v * 0.7f), B(58f + v * 0.6f), 255);
                }
            }
            return AlveLia.TextureLook.Sig<Texture2D>(Finish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "calvotix brick" }, px), "Brick", size, across, courses, seed);
        }

        // Square tiles of colour c, n by n to the tile, each its own shade and a little darker at its
        // edges, with grey grout between them.
        private static Texture2D Tiles(int size, Color32 c, int n, int seed)
        {
            int nt = Mathf.Max(1, n);
            float[] blot = Blotch(size, 5, seed);
            float[] fine = Blotch(size, 30, seed + 2);
            System.Random rng = new System.Random(seed + 1);
            float[] shade = new float[nt * nt];
            for (int i = 0; i < shade.Length; i++) shade[i] = ((float)rng.NextDouble() - 0.5f) * 24f;
            float cell = (float)size / nt;
            Color32[] px = new Color32[size * size];
            for (int row = 0; row < size; row++)
            {
                int ty = Mathf.Min(nt - 1, (int)(row / cell));
                float inY = row - ty * cell;
                for (int col = 0; col < size; col++)
                {
                    int tx = Mathf.Min(nt - 1, (int)(col / cell));
                    float inX = col - tx * cell;
                    int k = row * size + col;
                    float grit = ((float)rng.NextDouble() - 0.5f) * 5f;
                    if (inY < 2f || inX < 2f)
                    {
                        float m = fine[k] * 6f + grit;
                        px[k] = new Color32(B(128f + m), B(118f + m), B(104f + m * 0.9f), 255);
                        continue;
                    }
                    // Within 3 px of the grout a tile darkens by 5 a step.
                    float edge = Mathf.Min(Mathf.Min(inX - 2f, cell - 1f - inX), Mathf.Min(inY - 2f, cell - 1f - inY));
                    float v = shade[ty * nt + tx] + blot[k] * 8f + fine[k] * 4f + grit - (edge < 3f ? (3f - edge) * 5f : 0f);
                    px[k] = new Color32(B(c.r + v), B(c.g + v * 0.8f), B(c.b + v * 0.65f), 255);
                }
            }
            return AlveLia.TextureLook.Sig<Texture2D>(Finish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "calvotix tiles" }, px), "Tiles", size, c, n, seed);
        }
    }
}
