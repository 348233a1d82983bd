using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OasisHouseFix
{
    // The Oasis house part (once a plugin of its own): the game's house 205 at Oasis.
    //   BuildingT - the house's building in Oasis's loaded town: the piece of the town that
    //               holds the house's trigger
    //   HolderGo  - a floor under the house's things, at the house's floor, so what is kept in
    //               the house has something to stand on as soon as the building is there
    //   BuildFarmBarn - the part's warehouse code: a timber barn dressed in the house's own
    //               timber, with doors that stay shut while it is for sale
    internal sealed class OasisHouseFixPlugin : MonoBehaviour
    {
        internal const int HouseIndex = 205;
        private const int OasisIsland = 20;
        private const string IslandPath = "_shifting world/island 20 A (Oasis)";
        private const string SceneryName = "island 20 A (oasis) scenery";
        private const float WallH = 3.4f;

        internal static OasisHouseFixPlugin Instance;

        internal Transform BuildingT;
        internal GameObject HolderGo;

        // True while the house's building is loaded with its town.
        internal bool BuildingLoaded
        {
            get { return BuildingT != null && BuildingT.gameObject.activeInHierarchy; }
        }

        private ManualLogSource _log;
        private ConfigEntry<bool> _holder;
        private BoatLocalItems _trigger;
        private float _next, _triggerLook;
        private int _notes;

        internal void Begin(OasisSettings settings, ManualLogSource log)
        {
            _log = log;
            _holder = settings.Bind("House", "Floor under the house's things", true,
                "A floor laid at the Oasis house's own floor, under the things kept in it, so they have something to stand on as soon as the house is loaded. Off: the house's things stand on the game's floor only.");
            _holder.SettingChanged += (s, e) => { if (!_holder.Value && HolderGo != null) { Destroy(HolderGo); HolderGo = null; } _next = 0f; };
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            try { Tick(); }
            catch (Exception e) { if (_notes++ < 3 && _log != null) _log.LogWarning("Sailwind Farming: the Oasis house - " + e.Message + "\n" + e.StackTrace); }
        }

        private void Tick()
        {
            if (!GameState.playing) return;
            GameObject island = GameObject.Find(IslandPath);
            if (island == null || !AlveLia.IslandLoad.Near(island.transform)) return;
            BoatLocalItems trigger = Trigger();
            if (trigger == null) return;
            Bounds room = Room(trigger);
            if (!BuildingLoaded)
            {
                BuildingT = Building(island.transform, room);
                if (BuildingT == null) return;
                if (_log != null) _log.LogInfo("Sailwind Farming: the Oasis house's building is '" + BuildingT.name + "' in the town.");
            }
            if (_holder == null || !_holder.Value || HolderGo != null) return;
            if (!AlveLia.IslandLoad.BuildTurn()) { _next = 0f; return; }
            HolderGo = Holder(room);
        }

        // The house's trigger: the game's house 205, whose things are kept in the trigger's room.
        private BoatLocalItems Trigger()
        {
            if (_trigger != null) return _trigger;
            if (Time.time < _triggerLook) return null;
            _triggerLook = Time.time + 5f;
            foreach (BoatLocalItems li in Resources.FindObjectsOfTypeAll<BoatLocalItems>())
                if (li != null && li.gameObject.scene.IsValid() && li.name.StartsWith("house trigger (" + HouseIndex, StringComparison.Ordinal))
                {
                    _trigger = li;
                    break;
                }
            return _trigger;
        }

        // The room the trigger marks, in world space.
        private static Bounds Room(BoatLocalItems trigger)
        {
            Bounds b = new Bounds(trigger.transform.position, Vector3.one);
            bool any = false;
            foreach (Collider c in trigger.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            return b;
        }

        // The town's piece that holds the house: from each renderer over the room's middle, up
        // to the first parent that holds the whole room, and on up while a parent is no more
        // than half as wide again (the house's other parts, not a group of houses); the
        // smallest such piece.
        private static Transform Building(Transform island, Bounds room)
        {
            GameObject town = Town(island);
            if (town == null) return null;
            Transform best = null;
            float bestSize = float.MaxValue;
            foreach (Renderer r in town.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !Holds(r.bounds, room.center)) continue;
                Transform t = r.transform;
                Bounds drawn = Drawn(t);
                while (!HoldsFlat(drawn, room) && t.parent != null && t.parent != town.transform)
                {
                    t = t.parent;
                    drawn = Drawn(t);
                }
                if (!HoldsFlat(drawn, room)) continue;
                while (t.parent != null && t.parent != town.transform)
                {
                    Bounds up = Drawn(t.parent);
                    if (up.size.x > drawn.size.x * 1.5f + 0.01f || up.size.z > drawn.size.z * 1.5f + 0.01f) break;
                    t = t.parent;
                    drawn = up;
                }
                float size = drawn.size.x * drawn.size.z;
                if (size < bestSize) { bestSize = size; best = t; }
            }
            return best;
        }

        private static GameObject Town(Transform island)
        {
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null || root.name != SceneryName || !root.activeInHierarchy) continue;
                    IslandSceneryScene marker = root.GetComponent<IslandSceneryScene>();
                    if (marker != null && marker.parentIslandIndex != OasisIsland) continue;
                    return root;
                }
            }
            return null;
        }

        private static Bounds Drawn(Transform t)
        {
            Bounds b = new Bounds(t.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
            {
                if (r == null) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        private static bool Holds(Bounds b, Vector3 p)
        {
            return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z;
        }

        private static bool HoldsFlat(Bounds b, Bounds room)
        {
            return Holds(b, room.center) && b.min.x <= room.min.x + 0.5f && b.max.x >= room.max.x - 0.5f
                && b.min.z <= room.min.z + 0.5f && b.max.z >= room.max.z - 0.5f;
        }

        // The floor under the house's things: a solid slab at the house's floor, found by a ray
        // down the middle of the room onto the building (the room's bottom if nothing is hit).
        private GameObject Holder(Bounds room)
        {
            float floor = room.min.y;
            string on = "the room's bottom";
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(room.center.x, room.max.y, room.center.z), Vector3.down,
                                                          room.size.y + 1f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || !hit.collider.transform.IsChildOf(BuildingT)) continue;
                if (on == "the room's bottom" || hit.point.y > floor) { floor = hit.point.y; on = "'" + hit.collider.name + "'"; }
            }
            GameObject g = new GameObject("Oasis house (floor under its things)");
            g.transform.SetParent(BuildingT, true);
            g.transform.position = new Vector3(room.center.x, floor - 0.1f, room.center.z);
            g.transform.rotation = Quaternion.identity;
            Vector3 ls = g.transform.lossyScale;
            BoxCollider box = g.AddComponent<BoxCollider>();
            box.size = new Vector3(room.size.x / Mathf.Max(0.001f, Mathf.Abs(ls.x)), 0.2f / Mathf.Max(0.001f, Mathf.Abs(ls.y)),
                                   room.size.z / Mathf.Max(0.001f, Mathf.Abs(ls.z)));
            if (_log != null) _log.LogInfo("Sailwind Farming: the Oasis house's things have a floor under them at " + floor.ToString("F2")
                + " (on " + on + "), " + room.size.x.ToString("F1") + " by " + room.size.z.ToString("F1") + " m.");
            return g;
        }

        // The barn: a floor, walls with two doors in the front (the -z side), a gabled roof and
        // a sign board over the doors, in the house's timber, all in at's own frame with its
        // floor at 'floor'. Null while the house's building (and so its timber) is not loaded.
        internal string BuildFarmBarn(Transform at, float len, float wide, float floor, PurchasableBoat buy, int layer,
                                      string sign, string saleText, List<Transform> doors, out Material timber)
        {
            timber = Timber();
            if (timber == null || at == null) return null;
            Shell shell = new Shell();
            float x0 = -len * 0.5f, x1 = len * 0.5f, z0 = -wide * 0.5f, z1 = wide * 0.5f, top = floor + WallH;
            const float t = 0.16f, doorW = 1.0f, doorH = 2.3f;
            shell.Box(new Vector3(0f, floor - 0.15f, 0f), new Vector3(len, 0.3f, wide), Quaternion.identity);
            shell.Box(new Vector3(0f, floor + WallH * 0.5f, z1 - t * 0.5f), new Vector3(len, WallH, t), Quaternion.identity);
            shell.Box(new Vector3(x0 + t * 0.5f, floor + WallH * 0.5f, 0f), new Vector3(t, WallH, wide - 2f * t), Quaternion.identity);
            shell.Box(new Vector3(x1 - t * 0.5f, floor + WallH * 0.5f, 0f), new Vector3(t, WallH, wide - 2f * t), Quaternion.identity);
            // The front wall, cut round two doorways a quarter of the way in from each end.
            float[] doorX = { -len * 0.25f, len * 0.25f };
            float from = x0;
            foreach (float dx in doorX)
            {
                float a = dx - doorW * 0.5f, b = dx + doorW * 0.5f;
                if (a > from) shell.Box(new Vector3((from + a) * 0.5f, floor + WallH * 0.5f, z0 + t * 0.5f), new Vector3(a - from, WallH, t), Quaternion.identity);
                shell.Box(new Vector3(dx, floor + doorH + (WallH - doorH) * 0.5f, z0 + t * 0.5f), new Vector3(doorW, WallH - doorH, t), Quaternion.identity);
                from = b;
            }
            if (x1 > from) shell.Box(new Vector3((from + x1) * 0.5f, floor + WallH * 0.5f, z0 + t * 0.5f), new Vector3(x1 - from, WallH, t), Quaternion.identity);
            // The roof: two slabs from the eaves, 0.4 m out, up to a ridge along the barn's
            // length, its rise a third of the width.
            float rise = wide / 3f, half = wide * 0.5f + 0.4f;
            float pitch = Mathf.Atan2(rise, wide * 0.5f) * Mathf.Rad2Deg, slope = half / Mathf.Cos(pitch * Mathf.Deg2Rad);
            foreach (float side in new[] { -1f, 1f })
                shell.Box(new Vector3(0f, top + rise * 0.5f - 0.2f, side * half * 0.5f), new Vector3(len + 0.8f, 0.12f, slope),
                          Quaternion.Euler(side * pitch, 0f, 0f));
            shell.Make(at, "barn", timber);

            int made = 0;
            foreach (float dx in doorX)
            {
                GameObject leaf = new GameObject("barn door " + (++made));
                leaf.transform.SetParent(at, false);
                // The leaf hangs from its left post, its face to the front.
                leaf.transform.localPosition = new Vector3(dx - doorW * 0.5f + 0.02f, floor, z0 - 0.02f);
                leaf.transform.localRotation = Quaternion.identity;
                leaf.layer = layer;
                Shell l = new Shell();
                l.Box(new Vector3((doorW - 0.04f) * 0.5f, (doorH - 0.02f) * 0.5f, 0f), new Vector3(doorW - 0.04f, doorH - 0.02f, 0.06f), Quaternion.identity);
                l.Make(leaf.transform, "leaf", timber, layer, false);
                // The click lands on the leaf's own box, where its door is.
                BoxCollider hit = leaf.AddComponent<BoxCollider>();
                hit.center = new Vector3((doorW - 0.04f) * 0.5f, (doorH - 0.02f) * 0.5f, 0f);
                hit.size = new Vector3(doorW - 0.04f, doorH - 0.02f, 0.06f);
                BarnDoor door = leaf.AddComponent<BarnDoor>();
                door.sale = buy;
                door.saleText = saleText;
                door.description = "barn door";
                doors.Add(leaf.transform);
            }

            if (!string.IsNullOrEmpty(sign))
            {
                Shell board = new Shell();
                board.Box(new Vector3(0f, floor + doorH + 0.55f, z0 - 0.06f), new Vector3(Mathf.Min(len * 0.6f, 4f), 0.6f, 0.05f), Quaternion.identity);
                GameObject b = board.Make(at, "barn sign", timber);
                GameObject text = new GameObject("barn sign text");
                text.transform.SetParent(b.transform, false);
                text.transform.localPosition = new Vector3(0f, floor + doorH + 0.55f, z0 - 0.09f);
                TextMesh tm = text.AddComponent<TextMesh>();
                tm.text = sign;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.fontSize = 64;
                tm.characterSize = 0.05f;
                tm.color = new Color(0.12f, 0.09f, 0.06f);
            }
            return "a timber barn " + len.ToString("F1") + " by " + wide.ToString("F1") + " m in the Oasis house's '" + timber.name + "', "
                + shell.Boxes + " parts, its floor " + floor.ToString("F2") + " m up, two doors" + (string.IsNullOrEmpty(sign) ? "" : ", the sign '" + sign + "'") + " - ";
        }

        // The house's timber: the building's material whose name or picture speaks of wood,
        // else its first material.
        private Material Timber()
        {
            if (!BuildingLoaded) return null;
            Material first = null;
            foreach (Renderer r in BuildingT.GetComponentsInChildren<Renderer>())
            {
                if (r == null || r.sharedMaterials == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    if (first == null) first = m;
                    string n = (m.name + " " + (m.mainTexture != null ? m.mainTexture.name : "")).ToLowerInvariant();
                    if (n.Contains("wood") || n.Contains("timber") || n.Contains("plank") || n.Contains("board")) return m;
                }
            }
            return first;
        }

        // Boxes gathered into one mesh, each with its own collider.
        private sealed class Shell
        {
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();
            private readonly List<KeyValuePair<Vector3, Vector3>> _cols = new List<KeyValuePair<Vector3, Vector3>>();
            private readonly List<Quaternion> _turns = new List<Quaternion>();

            internal int Boxes { get { return _cols.Count; } }

            internal void Box(Vector3 c, Vector3 size, Quaternion turn)
            {
                _cols.Add(new KeyValuePair<Vector3, Vector3>(c, size));
                _turns.Add(turn);
                Vector3 h = size * 0.5f;
                Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                for (int a = 0; a < 3; a++)
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Vector3 n = axes[a] * s, u = axes[(a + 1) % 3], w = axes[(a + 2) % 3];
                        float hn = Vector3.Dot(h, axes[a]), hu = Vector3.Dot(h, u), hw = Vector3.Dot(h, w);
                        int first = _v.Count;
                        for (int k = 0; k < 4; k++)
                        {
                            float su = (k == 0 || k == 3) ? -1f : 1f, sw = k < 2 ? -1f : 1f;
                            Vector3 p = n * hn + u * (su * hu) + w * (sw * hw);
                            _v.Add(c + turn * p);
                            _n.Add(turn * n);
                            // A metre of picture to a metre of timber.
                            _uv.Add(new Vector2(su * hu + hu, sw * hw + hw));
                        }
                        // Wound so the face looks out along n.
                        if (s > 0f) { _t.Add(first); _t.Add(first + 2); _t.Add(first + 1); _t.Add(first); _t.Add(first + 3); _t.Add(first + 2); }
                        else { _t.Add(first); _t.Add(first + 1); _t.Add(first + 2); _t.Add(first); _t.Add(first + 2); _t.Add(first + 3); }
                    }
            }

            internal GameObject Make(Transform parent, string name, Material mat, int layer = -1, bool colliders = true)
            {
                GameObject g = new GameObject(name);
                g.transform.SetParent(parent, false);
                if (layer >= 0) g.layer = layer;
                Mesh m = new Mesh { name = name };
                m.SetVertices(_v);
                m.SetNormals(_n);
                m.SetUVs(0, _uv);
                m.SetTriangles(_t, 0);
                m.RecalculateBounds();
                g.AddComponent<MeshFilter>().sharedMesh = m;
                g.AddComponent<MeshRenderer>().sharedMaterial = mat;
                for (int i = 0; colliders && i < _cols.Count; i++)
                {
                    GameObject c = new GameObject(name + " part");
                    c.transform.SetParent(g.transform, false);
                    if (layer >= 0) c.layer = layer;
                    c.transform.localPosition = _cols[i].Key;
                    c.transform.localRotation = _turns[i];
                    c.AddComponent<BoxCollider>().size = _cols[i].Value;
                }
                return g;
            }
        }
    }

    // A barn door: it swings open and shut when clicked, and stays shut while the barn is for
    // sale and not bought.
    internal sealed class BarnDoor : GoPointerButton
    {
        internal PurchasableBoat sale;
        internal string saleText;
        private bool _open;
        private Quaternion _shut;
        private bool _haveShut;

        public override void Start()
        {
            base.Start();
            _shut = transform.localRotation;
            _haveShut = true;
        }

        public override void OnActivate(GoPointer activatingPointer)
        {
            try
            {
                if (!_open && sale != null && !sale.isPurchased())
                {
                    if (!string.IsNullOrEmpty(saleText) && NotificationUi.instance != null) NotificationUi.instance.ShowNotification(saleText);
                    return;
                }
                _open = !_open;
                if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
            }
            catch (Exception) { }
        }

        private void Update()
        {
            if (!_haveShut) return;
            Quaternion want = _open ? _shut * Quaternion.Euler(0f, -100f, 0f) : _shut;
            transform.localRotation = Quaternion.RotateTowards(transform.localRotation, want, 160f * Time.deltaTime);
        }
    }
}
