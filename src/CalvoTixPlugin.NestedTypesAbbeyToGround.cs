/*
 * Nested helper types for the plugin's buildings and garden. Clickable hinged pieces, a timed saw,
 * a growing garden pot and a swinging gate act on their own state each frame. Casements, panes,
 * window leaves and a shutter keeper save shutter and window state in GameState.modData as
 * four-character codes. In those codes the character at index 1 is the shutter flag and the one at
 * index 3 is the leaf flag, as in "s1c0". They restore from the save whenever GrcLoadEpoch differs
 * from the value they last saw. AbbeyLeaf shares state through static dictionaries keyed by group
 * name, and GrcSourceMap turns world points into bitmasks of the source codes found near them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Finds the centre of the trigger's collider bounds, or its transform position when it has
        /// no collider, and converts it into _fortFrame local space. It then tests only the local
        /// x/z pair against HouseFloor and returns true when Inside reports the point is not on it.
        /// </summary>
        private bool ty(InteriorEffectsTrigger it)
        {
            var cc = it.GetComponent<Collider>();
            var lp = _fortFrame.InverseTransformPoint(cc != null
                ? cc.bounds.center : it.transform.position);
            return !Inside(HouseFloor, new UnityEngine.Vector2(lp.x, lp.z));
        }

        /// <summary>
        /// A clickable piece that belongs to a named group. All pieces of a group share one Group
        /// record, so clicking any piece flips the whole group. Only one piece, the group's driver,
        /// animates the hinges and outlines each frame.
        /// </summary>
        internal sealed class AbbeyLeaf : GoPointerButton
        {
            internal string group;

            /// <summary>
            /// Both dictionaries are static, so every leaf in the scene shares them, keyed by the
            /// group string. This class only ever adds entries to them.
            /// </summary>
            internal static readonly Dictionary<string, Group> Groups =
                new Dictionary<string, Group>();
            internal static readonly Dictionary<string, List<AbbeyLeaf>> Pieces =
                new Dictionary<string, List<AbbeyLeaf>>();

            internal sealed class Group
            {
                /// <summary>
                /// When atOther is true, the group's target pose is the turned rotation in other.
                /// When it is false, the target is the rest rotation in home.
                /// </summary>
                public bool atOther;
                public AbbeyLeaf driver;
                /// <summary>
                /// hinges, home and other are parallel lists: index i holds a hinge, its rest
                /// rotation and its turned rotation. They must always be appended together, as
                /// Register does.
                /// </summary>
                public readonly List<Transform> hinges = new List<Transform>();
                public readonly List<Quaternion> home = new List<Quaternion>();
                public readonly List<Quaternion> other = new List<Quaternion>();
            }

            /// <summary>
            /// Files a leaf under its group so the outline can be shared across the group. A null
            /// leaf, or one with no group, is ignored. Adding the same leaf twice lists it twice.
            /// </summary>
            internal static void AddPiece(AbbeyLeaf l)
            {
                if (l == null || l.group == null) return;
                List<AbbeyLeaf> list;
                if (!Pieces.TryGetValue(l.group, out list))
                {
                    list = new List<AbbeyLeaf>();
                    Pieces[l.group] = list;
                }
                list.Add(l);
            }

            /// <summary>
            /// The first call for a group creates its record and fixes atOther from startOther;
            /// later calls ignore startOther. The turned pose is rest * turn, so turn is applied
            /// about the hinge's own axes after its rest rotation. If the group starts turned, the
            /// hinge snaps there at once instead of animating.
            /// </summary>
            internal static void Register(string group, Transform hinge, Quaternion turn, bool startOther)
            {
                Group g;
                if (!Groups.TryGetValue(group, out g))
                {
                    g = new Group { atOther = startOther };
                    Groups[group] = g;
                }
                var rest = hinge.localRotation;
                g.hinges.Add(hinge);
                g.home.Add(rest);
                g.other.Add(rest * turn);
                if (g.atOther) hinge.localRotation = rest * turn;
            }

            public override void Start() { base.Start(); }

            /// <summary>
            /// Only flips the group's target and makes this leaf the driver; Update does the actual
            /// movement. Groups whose name starts with "door" do not toggle while
            /// Instance.AbChurchLocked is set and show a notice instead. Any exception is
            /// swallowed.
            /// </summary>
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    Group g;
                    if (group == null || !Groups.TryGetValue(group, out g)) return;
                    if (group.StartsWith("door") && Instance != null && Instance.AbChurchLocked)
                    {
                        if (NotificationUi.instance != null)
                            NotificationUi.instance.ShowNotification(
                                "The old church is for sale.\nIts price is on the board by the door.");
                        return;
                    }
                    g.atOther = !g.atOther;
                    g.driver = this;
                    if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Every leaf runs this, but only the driver gets past the check. If the driver is
            /// null, including a destroyed object under Unity's null comparison, the first leaf to
            /// update takes over.
            /// </summary>
            private void Update()
            {
                Group g;
                if (group == null || !Groups.TryGetValue(group, out g)) return;
                if (g.driver == null) g.driver = this;
                if (g.driver != this) return;
                List<AbbeyLeaf> pieces;
                if (Pieces.TryGetValue(group, out pieces))
                {
                    // If any one piece is looked at, all pieces get the outline, so the group
                    // highlights as a single object.
                    var looked = false;
                    for (int i = 0; i < pieces.Count && !looked; i++)
                        if (pieces[i] != null && pieces[i].IsLookedAt()) looked = true;
                    for (int i = 0; i < pieces.Count; i++)
                        if (pieces[i] != null) pieces[i].overrideEnableOutline = looked;
                }
                // Each hinge turns at 160 degrees per second towards its target. At 60 fps that is
                // about 2.67 degrees per frame, so a 90 degree swing takes roughly 0.56 s. Null
                // hinges are skipped while index i still lines up with home and other.
                for (int i = 0; i < g.hinges.Count; i++)
                {
                    var h = g.hinges[i];
                    if (h == null) continue;
                    var to = g.atOther ? g.other[i] : g.home[i];
                    if (h.localRotation != to)
                        h.localRotation = Quaternion.RotateTowards(h.localRotation, to, 160f * Time.deltaTime);
                }
            }
        }

        /// <summary>
        /// A saw whose wheel and sash animate while a timer runs. Work(seconds) starts or restarts
        /// the timer from the current Time.time. Before any call, _until is 0, so Working is false.
        /// </summary>
        internal sealed class ChronosSaw : GoPointerButton
        {
            internal Transform wheel;
            internal Transform sash;
            private float _until;
            private float _turn;

            internal bool Working
            {
                get { return Time.time < _until; }
            }

            internal void Work(float seconds)
            {
                _until = Time.time + seconds;
            }

            public override void Start() { base.Start(); }

            /// <summary>
            /// Passes the held item to the plugin's ChronosSawTake. Exceptions are logged as
            /// warnings instead of being thrown, and the method returns false in every case.
            /// </summary>
            public override bool OnItemClick(PickupableItem heldItem)
            {
                try
                {
                    if (Instance != null) Instance.ChronosSawTake(this, heldItem);
                }
                catch (Exception e)
                {
                    if (Instance != null)
                        Instance.Logger.LogWarning("Sailwind Farming: Chronos's saw - " + e.Message);
                }
                return false;
            }

            /// <summary>
            /// The help notice appears only when the saw is idle and the pointer holds nothing.
            /// </summary>
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (Working || (activatingPointer != null && activatingPointer.GetHeldItem() != null)) return;
                    if (NotificationUi.instance != null)
                        NotificationUi.instance.ShowNotification(
                            "Hold a bundle of logs and use it on the saw:\nit is sawn into lumber, set out on the stacking ground.");
                }
                catch (Exception) { }
            }

            /// <summary>
            /// While working, the wheel turns 160 degrees per second about its local z, and _turn
            /// accumulates the same angle. The sash bobs at 0.05 * sin(_turn) on local y, peaking
            /// at 0.05 units, with one full cycle every 360/160 = 2.25 s. Its local x and z are set
            /// to 0 each frame.
            /// </summary>
            private void Update()
            {
                if (!Working) return;
                var step = 160f * Time.deltaTime;
                _turn += step;
                if (wheel != null) wheel.Rotate(0f, 0f, step, Space.Self);
                if (sash != null)
                    sash.localPosition = new Vector3(0f, 0.05f * Mathf.Sin(_turn * Mathf.Deg2Rad), 0f);
            }
        }

        private class FloorHold
        {
            public ShipItem item;
            public ItemRigidbody irb;
            public bool holding;
            public Vector3 at;
            public float stillSince = -1f;
        }

        private sealed class ChMerged
        {
            public MeshFilter mf;
            public Vector3[] v;
            public Vector3[] n;
            public Vector2[] uv;
            public int[][] tris;
            public int[] cover;
            public Material[] mats;
        }

        /// <summary>
        /// Grows one crop on a sold ShipItem; crop holds the crop index, or -1 when the pot is
        /// empty. The item's health serves as water, shown out of 15, and amount counts growth time
        /// toward the next day. days counts grown days and since counts days at full growth toward
        /// the next pick. Twice a second it rewrites the description and has Instance.PotPlant
        /// rebuild the plant when stage, crop or readiness changes.
        /// </summary>
        internal sealed class GardenPot : MonoBehaviour
        {
            internal int days;
            internal int since;
            private ShipItem _item;
            private GameObject _plant;
            private bool _shownReady;
            private float _nextLook;
            /// <summary>
            /// The component is cached. Under Unity's null comparison it is fetched again if the
            /// cached one was destroyed.
            /// </summary>
            internal ShipItem Item
            {
                get
                {
                    if (_item == null) _item = GetComponent<ShipItem>();
                    return _item;
                }
            }

            internal bool Tree
            {
                get { return crop >= 0 && PotTree(crop); }
            }

            /// <summary>
            /// Returns -1 when empty, 0 on day 0, 1 on days 1 and 2, and 2 from day 3 onward. For
            /// example, days = 2 gives 1 and days = 3 gives 2.
            /// </summary>
            internal int Stage
            {
                get { return crop < 0 ? -1 : (days < 1 ? 0 : (days < 3 ? 1 : 2)); }
            }

            /// <summary>
            /// A mature plant is ready once since reaches 3 for a tree or 1 otherwise. Update caps
            /// since at exactly those values.
            /// </summary>
            internal bool Ready
            {
                get { return Stage == 2 && since >= (Tree ? 3 : 1); }
            }

            /// <summary>
            /// Growth runs only for a sold, planted, unheld pot while a sun exists, the sun is not
            /// paused and no game is loading. The description refresh below runs for every sold
            /// pot, planted or not.
            /// </summary>
            private void Update()
            {
                var si = Item;
                if (si == null || !si.sold) return;
                try
                {
                    var sun = Sun.sun;
                    if (crop >= 0 && sun != null
                        && !Sun.SunPaused() && !GameState.currentlyLoading
                        && si.held == null)
                    {
                        // Frame time is scaled by sun.timescale, and it only accrues while at
                        // least one point of water remains.
                        var dt = Time.deltaTime * sun.timescale;
                        if (si.health >= 1f) si.amount += dt;
                        // Each full 24 hours of growth time costs one point of water and adds one
                        // day. A long frame can add several days at once.
                        while (si.amount >= 24f && si.health >= 1f)
                        {
                            si.amount -= 24f;
                            si.health = Mathf.Max(0f, si.health - 1f);
                            days++;
                            // Once mature, each new day raises since up to its cap. For example,
                            // an annual reaching day 3 gets since = 1 and is ready the same frame.
                            if (Stage == 2)
                                since = Mathf.Min(since + 1, Tree ? 3 : 1);
                            // A non-tree crop ends on reaching day 33. The pot empties, and the
                            // break discards any further whole days from this frame.
                            if (!Tree && days >= 33)
                            {
                                if (Instance != null) Instance.Logger.LogInfo(
                                    "Sailwind Farming: a garden pot's " + Lines[crop].name.ToLower()
                                    + " has finished its thirty days and is gone.");
                                crop = -1; days = 0; since = 0; si.amount = 0f;
                                break;
                            }
                        }
                        // Leftover time stays below a full day when water ran out inside the loop.
                        // For example, amount 50 with health 1 runs one day, leaving amount 26 and
                        // health 0, and is clamped to 23.99. After watering, the next accrued time
                        // completes that one day rather than two.
                        if (si.amount >= 24f) si.amount = 23.99f;
                    }
                }
                catch (Exception) { }
                // The refresh is throttled to once per 0.5 s of Time.time.
                if (Time.time >= _nextLook)
                {
                    _nextLook = Time.time + 0.5f;
                    Refresh();
                }
            }

            /// <summary>
            /// Checks run in order: empty, dry, still growing, ready, waiting for the next fruit.
            /// The day shown is days + 1, so day 0 reads "day 1" and maturity at days = 3 reads
            /// "day 4". For annuals the days left are 33 - days, floored at 0.
            /// </summary>
            internal string Status()
            {
                var si = Item;
                if (crop < 0) return "Empty. Plant it with a crate of seed.";
                var name = Tree ? "A young " + PotName(crop) + " tree" : PotName(crop);
                if (si != null && si.health < 1f)
                    return name + ": the pot is dry - it does not grow. Water it from a bottle.";
                if (Stage < 2) return name + ": " + (Stage == 0 ? "a seedling" : "growing")
                    + ", day " + (days + 1) + ". Full grown on day 4.";
                if (Ready) return name + ": ready to pick (use with an empty hand).";
                return name + (Tree ? ": a fruit every three watered days."
                    : ": the next on the next watered day ("
                    + Mathf.Max(0, 33 - days) + " days left).");
            }

            /// <summary>
            /// The description is assigned only when its text has changed.
            /// </summary>
            internal void Refresh()
            {
                var si = Item;
                if (si == null) return;
                var want = "Water: " + si.health.ToString("0") + " / " + 15f.ToString("0")
                    + "\n" + Status();
                if (si.description != want) si.description = want;
                var ready = Ready;
                // _shownStage and _shownCrop start at -2, a value Stage and crop never take, so
                // the first Refresh always calls PotPlant. If PotPlant throws, _shownStage goes
                // back to -2 so the next refresh tries again.
                if (Stage != _shownStage || crop != _shownCrop || ready != _shownReady)
                {
                    _shownStage = Stage;
                    _shownCrop = crop;
                    _shownReady = ready;
                    try
                    {
                        if (Instance != null) Instance.PotPlant(this, Stage);
                    }
                    catch (Exception) { _shownStage = -2; }
                }
            }

            /// <summary>
            /// Destroys the previous plant object before keeping the new one. Passing null just
            /// clears it.
            /// </summary>
            internal void SetPlant(GameObject g)
            {
                if (_plant != null) Destroy(_plant);
                _plant = g;
            }
            internal int crop = -1;
            private int _shownStage = -2;
            private int _shownCrop = -2;
        }

        /// <summary>
        /// Both OnActivate overloads go through Fire. _fired remembers the frame of the last
        /// toggle, so two activations in one frame toggle only once. Clicks during a swing are
        /// ignored.
        /// </summary>
        internal class GardenGateButton : GoPointerButton
        {
            internal Quaternion shut, wide;
            internal bool open;
            private bool moving;
            private int _fired = -1;
            public override void OnActivate() { Fire(); }
            public override void OnActivate(GoPointer activatingPointer) { Fire(); }
            private void Fire()
            {
                if (moving || _fired == Time.frameCount) return;
                _fired = Time.frameCount;
                open = !open;
                try { UISoundPlayer.instance.PlayUIClickSound(); }
                catch (Exception) { }
                StartCoroutine(Swing());
            }
            /// <summary>
            /// Slerps from the current rotation to the target over about 0.7 s, with t advancing by
            /// deltaTime/0.7 each frame. It then sets the exact target so the last step cannot fall
            /// short.
            /// </summary>
            private IEnumerator Swing()
            {
                moving = true;
                var from = transform.localRotation;
                var to = open ? wide : shut;
                for (float t = 0f; t < 1f; t += Time.deltaTime / 0.7f)
                {
                    transform.localRotation = Quaternion.Slerp(from, to, t);
                    yield return null;
                }
                transform.localRotation = to;
                moving = false;
            }
        }

        /// <summary>
        /// A casement leaf, possibly one of several mates that open together, tied to a set of
        /// shutters. Its save code holds '1' at index 1 when every shutter is open and '1' at index
        /// 3 when the casement is open, so "s1c0" means shutters open and casement shut. Only the
        /// driver, mates[0] or a leaf with no mates, reads and writes the save.
        /// </summary>
        internal sealed class FortCasement : GoPointerButton
        {
            internal Transform hinge;
            internal Quaternion open;
            internal FortCasement[] mates;
            internal AkShutter[] shutters;
            internal string saveKey;
            internal bool isOpen;
            private string _kept;
            private int _epoch = -1;

            public override void Start() { base.Start(); }

            private bool Driver
            {
                get { return mates == null || mates.Length == 0 || mates[0] == this; }
            }

            /// <summary>
            /// Returns true when there are no shutters or when every non-null shutter is open.
            /// </summary>
            private bool ShuttersOpen()
            {
                if (shutters == null) return true;
                foreach (var s in shutters)
                    if (s != null && !s.isOpen) return false;
                return true;
            }

            private string Now()
            {
                if (!ShuttersOpen()) return isOpen ? "s0c1" : "s0c0";
                return isOpen ? "s1c1" : "s1c0";
            }

            /// <summary>
            /// A missing, empty or shorter-than-four entry is replaced by the current state.
            /// Otherwise both flags are applied to every shutter and mate, snapping hinges instead
            /// of animating them; the casement's shut pose is the identity local rotation. _kept is
            /// then updated so Update does not rewrite the same code on the next frame.
            /// </summary>
            private void Restore()
            {
                string saved;
                if (!GameState.modData.TryGetValue(saveKey, out saved)
                    || string.IsNullOrEmpty(saved) || saved.Length < 4)
                {
                    _kept = Now();
                    GameState.modData[saveKey] = _kept;
                    return;
                }
                var shuttersOpen = saved[1] == '1';
                var casementOpen = saved[3] == '1';
                if (shutters != null)
                {
                    foreach (var s in shutters)
                    {
                        if (s == null) continue;
                        s.isOpen = shuttersOpen;
                        if (s.hinge != null) s.hinge.localRotation = shuttersOpen ? s.open : s.shut;
                    }
                }
                if (mates != null)
                {
                    foreach (var m in mates)
                    {
                        if (m == null) continue;
                        m.isOpen = casementOpen;
                        if (m.hinge != null) m.hinge.localRotation = casementOpen ? m.open : Quaternion.identity;
                    }
                }
                _kept = Now();
            }

            /// <summary>
            /// Sets every mate to the opposite of this leaf's state so they stay in step. Shutters
            /// do not block a casement from opening.
            /// </summary>
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
                    var want = !isOpen;
                    if (mates != null)
                        foreach (var m in mates)
                            if (m != null) m.isOpen = want;
                    isOpen = want;
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Save work happens only while playing and not loading. The first such frame, and any
            /// frame where GrcLoadEpoch differs from _epoch, restores from the save; other frames
            /// write only when the code changes. Every leaf, driver or not, then moves its hinge at
            /// 160 degrees per second.
            /// </summary>
            private void Update()
            {
                if (hinge == null) return;
                if (Driver && !string.IsNullOrEmpty(saveKey) && GameState.modData != null
                    && GameState.playing && !GameState.currentlyLoading)
                {
                    try
                    {
                        if (_epoch != GrcLoadEpoch)
                        {
                            _epoch = GrcLoadEpoch;
                            Restore();
                        }
                        else
                        {
                            var now = Now();
                            if (now != _kept)
                            {
                                _kept = now;
                                GameState.modData[saveKey] = now;
                            }
                        }
                    }
                    catch (Exception) { }
                }
                hinge.localRotation = Quaternion.RotateTowards(hinge.localRotation,
                    isOpen ? open : Quaternion.identity, 160f * Time.deltaTime);
            }
        }

        private sealed class GrcHole
        {
            public float c;
            public float hw;
            public float y0;
            public float y1;
            public Vector2[] arch;
            public bool door;
            public Vector2[] ring;
            public float depth = 0.25f;
        }

        /// <summary>
        /// Saves shutter state alone, using the same code with index 3 always '0'. Only index 1 of
        /// the saved entry is read, so entries of length two or more are accepted. After a restore
        /// it writes the current code back even when the entry was valid.
        /// </summary>
        internal sealed class GrcShutterKeep : MonoBehaviour
        {
            internal AkShutter[] shutters;
            internal string saveKey;
            private string _kept;
            private int _epoch = -1;

            /// <summary>
            /// Returns "s0c0" if any non-null shutter is shut, and "s1c0" otherwise, including when
            /// there are no shutters.
            /// </summary>
            private string Now()
            {
                var anyShut = false;
                if (shutters != null)
                    foreach (var s in shutters)
                        if (s != null && !s.isOpen) anyShut = true;
                return anyShut ? "s0c0" : "s1c0";
            }

            private void Update()
            {
                if (string.IsNullOrEmpty(saveKey) || GameState.modData == null
                    || !GameState.playing || GameState.currentlyLoading) return;
                try
                {
                    if (_epoch != GrcLoadEpoch)
                    {
                        _epoch = GrcLoadEpoch;
                        string saved;
                        if (GameState.modData.TryGetValue(saveKey, out saved)
                            && !string.IsNullOrEmpty(saved) && saved.Length >= 2)
                        {
                            var shuttersOpen = saved[1] == '1';
                            if (shutters != null)
                            {
                                foreach (var s in shutters)
                                {
                                    if (s == null) continue;
                                    s.isOpen = shuttersOpen;
                                    if (s.hinge != null) s.hinge.localRotation = shuttersOpen ? s.open : s.shut;
                                }
                            }
                        }
                        _kept = Now();
                        GameState.modData[saveKey] = _kept;
                    }
                    else
                    {
                        var now = Now();
                        if (now != _kept)
                        {
                            _kept = now;
                            GameState.modData[saveKey] = now;
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        private sealed class GrcSource
        {
            public MeshFilter mf;
            public int code;
        }

        /// <summary>
        /// A spatial hash of world-space mesh vertices from several sources, bucketed into cubes
        /// 0.02 wide. corners counts the stored vertices. unread collects the names of meshes that
        /// are not readable, which are skipped.
        /// </summary>
        private sealed class GrcSourceMap
        {
            public int corners;
            private readonly Dictionary<long, List<KeyValuePair<Vector3, int>>> _cells =
                new Dictionary<long, List<KeyValuePair<Vector3, int>>>();
            public readonly List<string> unread = new List<string>();

            /// <summary>
            /// Packs three cell indices into 21 bits each. Masking keeps the low 21 bits of a
            /// negative index, so -1 becomes 0x1FFFFF. Indices that differ by a multiple of 2^21
            /// cells, about 41943 units, share a key; Mask still compares real positions.
            /// </summary>
            private static long Key(int x, int y, int z)
            {
                return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
            }

            public void Add(GrcSource s)
            {
                if (s == null || s.mf == null) return;
                var mesh = s.mf.sharedMesh;
                if (mesh == null) return;
                if (!mesh.isReadable)
                {
                    unread.Add(s.mf.name);
                    return;
                }
                var toWorld = s.mf.transform.localToWorldMatrix;
                foreach (var local in mesh.vertices)
                {
                    // MultiplyPoint3x4 applies the full transform, including scale. Flooring
                    // places negative coordinates in the lower cell, so x = -0.01 falls in cell
                    // -1.
                    var w = toWorld.MultiplyPoint3x4(local);
                    var key = Key(Mathf.FloorToInt(w.x / 0.02f), Mathf.FloorToInt(w.y / 0.02f),
                        Mathf.FloorToInt(w.z / 0.02f));
                    List<KeyValuePair<Vector3, int>> cell;
                    if (!_cells.TryGetValue(key, out cell))
                    {
                        cell = new List<KeyValuePair<Vector3, int>>();
                        _cells[key] = cell;
                    }
                    cell.Add(new KeyValuePair<Vector3, int>(w, s.code));
                    corners++;
                }
            }

            /// <summary>
            /// Returns a bit 1 &lt;&lt; code for each source with a vertex within 0.008 of w, since
            /// 0.008 squared is 6.4e-05. All 27 neighbouring cells are searched because a point
            /// near a cell border can match vertices just across it; for example, x = 0.039 is in
            /// cell 1 and a vertex at 0.041 is in cell 2. C# masks the shift count to five bits, so
            /// code 32 sets the same bit as code 0.
            /// </summary>
            public int Mask(Vector3 w)
            {
                var x = Mathf.FloorToInt(w.x / 0.02f);
                var y = Mathf.FloorToInt(w.y / 0.02f);
                var z = Mathf.FloorToInt(w.z / 0.02f);
                var mask = 0;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            List<KeyValuePair<Vector3, int>> cell;
                            if (!_cells.TryGetValue(Key(x + dx, y + dy, z + dz), out cell)) continue;
                            foreach (var p in cell)
                                if ((p.Key - w).sqrMagnitude < 6.4e-05f) mask |= 1 << p.Value;
                        }
                return mask;
            }
        }

        private sealed class GrcWin
        {
            public GrcHole hole;
            public int wall;
            public float nLo;
            public float nHi;
            public float face;
            public float sgn;
            public float depth;
            public int key;
        }

        /// <summary>
        /// Works like FortCasement, except that the panes depend on the shutters. A pane cannot be
        /// opened while any shutter is shut, and it is forced closed when one shuts.
        /// </summary>
        internal sealed class GrcPane : GoPointerButton
        {
            internal Transform hinge;
            internal Quaternion open;
            internal AkShutter[] shutters;
            internal GrcPane[] mates;
            internal string saveKey;
            internal bool isOpen;
            private string _kept;
            private int _epoch = -1;

            public override void Start() { base.Start(); }

            private bool Driver
            {
                get { return mates == null || mates.Length == 0 || mates[0] == this; }
            }

            /// <summary>
            /// Returns true when any non-null shutter is closed, and false when there are no
            /// shutters.
            /// </summary>
            private bool ShuttersShut()
            {
                if (shutters == null) return false;
                foreach (var s in shutters)
                    if (s != null && !s.isOpen) return true;
                return false;
            }

            private string Now()
            {
                if (!ShuttersShut()) return isOpen ? "s1c1" : "s1c0";
                return isOpen ? "s0c1" : "s0c0";
            }

            private void Restore()
            {
                string saved;
                if (!GameState.modData.TryGetValue(saveKey, out saved)
                    || string.IsNullOrEmpty(saved) || saved.Length < 4)
                {
                    _kept = Now();
                    GameState.modData[saveKey] = _kept;
                    return;
                }
                var shuttersOpen = saved[1] == '1';
                // A pane is restored open only if the entry also shows the shutters open, so
                // "s0c1" restores both shut.
                var paneOpen = shuttersOpen && saved[3] == '1';
                if (shutters != null)
                {
                    foreach (var s in shutters)
                    {
                        if (s == null) continue;
                        s.isOpen = shuttersOpen;
                        if (s.hinge != null) s.hinge.localRotation = shuttersOpen ? s.open : s.shut;
                    }
                }
                if (mates != null)
                {
                    foreach (var m in mates)
                    {
                        if (m == null) continue;
                        m.isOpen = paneOpen;
                        if (m.hinge != null) m.hinge.localRotation = paneOpen ? m.open : Quaternion.identity;
                    }
                }
                _kept = Now();
            }

            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
                    if (ShuttersShut())
                    {
                        Note("Open the shutters first.");
                        return;
                    }
                    var want = !isOpen;
                    if (mates != null)
                        foreach (var m in mates)
                            if (m != null) m.isOpen = want;
                    isOpen = want;
                }
                catch (Exception) { }
            }

            private void Update()
            {
                if (hinge == null) return;
                // Dropping the pane here, before the save step, keeps the saved code from ever
                // showing an open pane behind shut shutters.
                if (isOpen && ShuttersShut()) isOpen = false;
                if (Driver && !string.IsNullOrEmpty(saveKey) && GameState.modData != null
                    && GameState.playing && !GameState.currentlyLoading)
                {
                    try
                    {
                        if (_epoch != GrcLoadEpoch)
                        {
                            _epoch = GrcLoadEpoch;
                            Restore();
                        }
                        else
                        {
                            var now = Now();
                            if (now != _kept)
                            {
                                _kept = now;
                                GameState.modData[saveKey] = now;
                            }
                        }
                    }
                    catch (Exception) { }
                }
                hinge.localRotation = Quaternion.RotateTowards(hinge.localRotation,
                    isOpen ? open : Quaternion.identity, 160f * Time.deltaTime);
            }
        }

        /// <summary>
        /// A single window leaf with the same shutter rule as GrcPane but no mates. Every instance
        /// with a saveKey reads and writes that entry itself.
        /// </summary>
        internal sealed class GrcWindowLeaf : GoPointerButton
        {
            internal Transform hinge;
            internal Quaternion open;
            internal AkShutter[] shutters;
            private bool _open;
            internal string saveKey;
            private string _kept;
            private int _epoch = -1;

            public override void Start() { base.Start(); }

            private bool ShuttersShut()
            {
                if (shutters == null) return false;
                foreach (var s in shutters)
                    if (s != null && !s.isOpen) return true;
                return false;
            }

            private string Now()
            {
                if (!ShuttersShut()) return _open ? "s1c1" : "s1c0";
                return _open ? "s0c1" : "s0c0";
            }

            private void Restore()
            {
                string saved;
                if (!GameState.modData.TryGetValue(saveKey, out saved)
                    || string.IsNullOrEmpty(saved) || saved.Length < 4)
                {
                    _kept = Now();
                    GameState.modData[saveKey] = _kept;
                    return;
                }
                var shuttersOpen = saved[1] == '1';
                // As with GrcPane, the leaf is restored open only when the saved shutters are open
                // too.
                _open = shuttersOpen && saved[3] == '1';
                if (shutters != null)
                {
                    foreach (var s in shutters)
                    {
                        if (s == null) continue;
                        s.isOpen = shuttersOpen;
                        if (s.hinge != null) s.hinge.localRotation = shuttersOpen ? s.open : s.shut;
                    }
                }
                if (hinge != null) hinge.localRotation = _open ? open : Quaternion.identity;
                _kept = Now();
            }

            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
                    if (ShuttersShut())
                    {
                        Note("Open the shutters first.");
                        return;
                    }
                    _open = !_open;
                }
                catch (Exception) { }
            }

            private void Update()
            {
                if (hinge == null) return;
                // Forcing the leaf shut before saving keeps its open flag consistent with shut
                // shutters in the saved code.
                if (_open && ShuttersShut()) _open = false;
                if (!string.IsNullOrEmpty(saveKey) && GameState.modData != null
                    && GameState.playing && !GameState.currentlyLoading)
                {
                    try
                    {
                        if (_epoch != GrcLoadEpoch)
                        {
                            _epoch = GrcLoadEpoch;
                            Restore();
                        }
                        else
                        {
                            var now = Now();
                            if (now != _kept)
                            {
                                _kept = now;
                                GameState.modData[saveKey] = now;
                            }
                        }
                    }
                    catch (Exception) { }
                }
                hinge.localRotation = Quaternion.RotateTowards(hinge.localRotation,
                    _open ? open : Quaternion.identity, 160f * Time.deltaTime);
            }
        }

        private sealed class GroundShift
        {
            public MeshFilter mf;
            public int start;
            public int count;
            public Vector3 dv;
            public bool box;
            public List<MeshFilter> outs;
            public List<int> idx;
        }

        private sealed partial class GroundDone
        {
            public GameObject root;
        }
    }
}
