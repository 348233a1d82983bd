/*
 * Nested helper types for the plugin. Most are plain field holders that other parts of the plugin
 * fill in and read: terrain edits, estates, farm sites, wood sets, roads, stairs and chains of
 * points. The rest are components added to scene objects. Clickable doors, shutters and signs flip
 * a flag in OnActivate, and Update then eases a transform toward the matching pose each frame. The
 * sale signs check the fourth PlayerGold.currency entry against a PurchasableBoat price before
 * buying. State shared across objects goes through the static Instance: MaleficLocked, _doorSign,
 * _barnDoorSign, KiciaSawTake, the Logger and DoorsLocked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        private sealed partial class GroundDone
        {
            public readonly List<KeyValuePair<Transform, float>> moved
                = new List<KeyValuePair<Transform, float>>();
            public readonly List<GroundShift> shifts = new List<GroundShift>();
            public readonly List<Mesh> copies = new List<Mesh>();
        }
        private sealed class GroundChange
        {
            /// <summary>
            /// The terrain, its data and the cell rectangle x0, z0, w, h are kept together so one
            /// change can be described in one object; island alone starts at -1 rather than zero.
            /// </summary>
            public Terrain terr;
            public TerrainData td;
            public int x0, z0, w, h;
            public float[,] dm;
            public string where;
            public float most;
            public int island = -1;
            /// <summary>
            /// Results are stored per int key, so two entries with the same key share one
            /// GroundDone.
            /// </summary>
            public readonly Dictionary<int, GroundDone> done = new Dictionary<int, GroundDone>();
        }

        public sealed class KeptSpawn
        {
            public BoatLocalItems li;
            public int index;
            public string what;
            public bool fort;
            public Transform[] floors;
            public HashSet<SaveablePrefab> before;
            public Dictionary<int, SavePrefabData> data;
        }

        /// <summary>
        /// A wall given as a straight line at one fixed coordinate. When alongX is true the wall
        /// runs along X and line is its Z; otherwise it runs along Z and line is its X. outSign,
        /// expected to be +1 or -1, picks which side counts as outside.
        /// </summary>
        private sealed class KhWall
        {
            public bool alongX;
            public float line;
            public float outSign;
            public float top;
            public float solidTop;
            public KhWall(bool ax, float l, float o, float t, float st) { alongX = ax; line = l; outSign = o; top = t; solidTop = st; }
            public Vector3 P(float s, float y, float d)
            {
                float a = line - outSign * d;
                return alongX ? new Vector3(s, y, a) : new Vector3(a, y, s);
            }
            public Vector3 Along { get { return alongX ? Vector3.right : Vector3.forward; } }
            /// <summary>
            /// The unit normal on the outSign side, so a point at P(s, y, d) plus Out * d lands
            /// back on the line.
            /// </summary>
            public Vector3 Out { get { return alongX ? new Vector3(0, 0, outSign) : new Vector3(outSign, 0, 0); } }
        }
        /// <summary>
        /// A sliding panel that opens and shuts on click. When the linked estate is locked, the
        /// click shows a notice instead and nothing moves.
        /// </summary>
        internal sealed class KiciaSlidingDoor : GoPointerButton
        {
            internal Transform panel;       // the face that slides
            internal Vector3 slide;
            /// <summary>
            /// The sliding speed in metres per second.
            /// </summary>
            internal float speed = 1f;      // metres a second either way
            internal object estate;
            private bool _open;
            private bool _haveShut;
            private Vector3 _shut;
            /// <summary>
            /// Remembers the panel's local position as the shut pose. Update does nothing until
            /// this has happened, so panel has to be assigned before Start runs.
            /// </summary>
            public override void Start()
            {
                base.Start();
                if (panel != null)
                {
                    _shut = panel.localPosition;
                    _haveShut = true;
                }
            }
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    // estate is held as object; anything that is not a MaleficEstate becomes null
                    // here, the lock check is skipped and the door always toggles.
                    MaleficEstate e = estate as MaleficEstate;
                    if (Instance != null && e != null && Instance.MaleficLocked(e))
                    {
                        if (NotificationUi.instance != null)
                        {
                            NotificationUi.instance.ShowNotification(Cap(e.what)
                                + " is for sale.\nIts price is on the door.");
                        }
                        // Returning here skips both the toggle and the click sound, so a locked
                        // door stays where it is.
                        return;
                    }
                    _open = !_open;
                    if (UISoundPlayer.instance != null)
                    {
                        UISoundPlayer.instance.PlayUIClickSound();
                    }
                }
                catch (Exception)
                {
                }
            }
            private void Update()
            {
                if (panel == null || !_haveShut)
                {
                    return;
                }
                // The target is the shut pose plus the slide offset when open. Toggling again
                // mid-slide simply sends the panel back from wherever it is.
                Vector3 gap = _open ? (_shut + slide) : _shut;
                if (panel.localPosition != gap)
                {
                    // MoveTowards caps each frame's step at speed * deltaTime. With speed 1 and a
                    // 0.9 m slide, a full opening takes 0.9 s.
                    panel.localPosition = Vector3.MoveTowards(panel.localPosition, gap,
                        speed * Time.deltaTime);
                }
            }
        }
        /// <summary>
        /// A saw that animates while a timer runs. Handing it an item goes to
        /// Instance.KiciaSawTake, and an empty-handed click only shows a hint.
        /// </summary>
        internal sealed class KiciaSaw : GoPointerButton
        {
            internal Transform drive;
            internal Transform gear;
            internal Transform sash;
            internal float ratio = 1.6f;
            internal float stroke = 0.05f;
            /// <summary>
            /// Time.time at which the current run ends. It starts at zero, so the saw is idle until
            /// Work is called.
            /// </summary>
            private float _until;
            /// <summary>
            /// Running gear angle in degrees. It is never wrapped, so the sash picks up at the same
            /// phase where the last run stopped.
            /// </summary>
            private float _gearTurn;
            internal bool Working
            {
                get { return Time.time < _until; }
            }
            internal void Work(float seconds)
            {
                _until = Time.time + seconds;
            }
            public override void Start()
            {
                base.Start();
            }
            /// <summary>
            /// Always returns false after passing the held item on. Any exception from the hand-off
            /// is logged with its stack trace rather than thrown.
            /// </summary>
            public override bool OnItemClick(PickupableItem heldItem)
            {
                try
                {
                    if (Instance != null)
                    {
                        Instance.KiciaSawTake(this, heldItem);
                    }
                }
                catch (Exception e)
                {
                    if (Instance != null)
                    {
                        Instance.Logger.LogWarning("CalvoTix: Kicia Bay's saw - " + e.Message
                            + "\n" + e.StackTrace);
                    }
                }
                return false;
            }
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    // The hint is shown only when the saw is idle and the pointer holds nothing.
                    if (Working || (activatingPointer != null && activatingPointer.GetHeldItem() != null))
                    {
                        return;
                    }
                    if (NotificationUi.instance != null)
                    {
                        NotificationUi.instance.ShowNotification("Hold a bundle of logs and use it on the saw:\n"
                            + "it is sawn into lumber, set out south of the awnings.");
                    }
                }
                catch (Exception)
                {
                }
            }
            /// <summary>
            /// The drive turns at 90 degrees per second and the gear turns the other way ratio
            /// times faster. The sash bobs on the sine of the gear angle. With ratio 1.6, the gear
            /// covers 144 degrees a second, so the sash makes one full up-and-down every 2.5 s,
            /// within plus or minus stroke (0.05) of zero.
            /// </summary>
            private void Update()
            {
                if (!Working)
                {
                    return;
                }
                float step = 90f * Time.deltaTime;
                _gearTurn -= step * ratio;
                if (drive != null)
                {
                    drive.Rotate(0f, 0f, step, Space.Self);
                }
                if (gear != null)
                {
                    gear.Rotate(0f, 0f, -step * ratio, Space.Self);
                }
                if (sash != null)
                {
                    // The sash's local x and z are set to zero on every frame, so the sash moves
                    // only vertically.
                    sash.localPosition = new Vector3(0f,
                        stroke * Mathf.Sin(_gearTurn * Mathf.Deg2Rad), 0f);
                }
            }
        }
        /// <summary>
        /// Switches a light and a glass material between night and day looks, checking at most once
        /// a second.
        /// </summary>
        internal sealed class LfLantern : MonoBehaviour
        {
            internal Light light;
            internal Material glass;
            /// <summary>
            /// The last state applied: 1 for night, 0 for day, -1 before the first check. Starting
            /// at -1 forces the first check to apply a look.
            /// </summary>
            private int _was = -1;
            private float _next;
            private void Update()
            {
                if (Time.time < _next)
                {
                    return;
                }
                _next = Time.time + 1f;
                bool night = false;
                try
                {
                    if (Sun.sun != null)
                    {
                        // Night is after 16.5 or before 7.5 in the sun's local time. For example,
                        // 17.0 and 6.0 are both night. If there is no sun, or reading it throws,
                        // the lantern takes the day look.
                        night = Sun.sun.localTime > 16.5f || Sun.sun.localTime < 7.5f;
                    }
                }
                catch (Exception)
                {
                }
                // The light and material are touched only when the state flips, not on every
                // one-second check.
                if ((night ? 1 : 0) == _was)
                {
                    return;
                }
                _was = night ? 1 : 0;
                if (light != null)
                {
                    light.enabled = night;
                }
                if (glass != null)
                {
                    glass.color = night
                        ? new Color(1f, 0.85f, 0.55f)
                        : new Color(0.55f, 0.5f, 0.4f);
                    // Emission is changed only on materials that have an _EmissionColor property.
                    // The night value has channels above 1 so the glass reads brighter than plain
                    // white.
                    if (glass.HasProperty("_EmissionColor"))
                    {
                        if (night)
                        {
                            glass.EnableKeyword("_EMISSION");
                            glass.SetColor("_EmissionColor", new Color(1.4f, 0.95f, 0.5f));
                        }
                        else
                        {
                            glass.DisableKeyword("_EMISSION");
                            glass.SetColor("_EmissionColor", Color.black);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Everything known about one estate: its config entries for number, price and sale flag,
        /// its scene objects, the purchasable boat that records ownership, and a vertical range (y0
        /// to y1, by default -3 to 22) with a volume outline.
        /// </summary>
        private sealed class MaleficEstate
        {
            public string name;
            public string place = "Mount Malefic";
            public string what;
            public BepInEx.Configuration.ConfigEntry<int> number;
            public BepInEx.Configuration.ConfigEntry<int> price;
            public GameObject go;
            public GameObject building;
            public GameObject sign;
            public SaveableObject so;
            public PurchasableBoat pb;
            public BoatLocalItems li;
            public bool dead;
            public float itemTick;
            public float y0 = -3f, y1 = 22f;
            public Vector2[] volume;
            public BepInEx.Configuration.ConfigEntry<bool> sale;
            public Func<bool> standsWhen;
            // Whether it is already bought and paid for.
            public bool Bought
            {
                // Without a PurchasableBoat this is false, so an estate with no sale record never
                // counts as bought.
                get { return pb != null && pb.isPurchased(); }
            }
        }
        private sealed class BarnWoods
        {
            public Material wall, floor, door, frame, trim;
            public char wallLay, floorLay, doorLay;
            public bool wallUpright, read;
            public string said;
            public float wallScale = 1f;
            /// <summary>
            /// Picks the sheet size for a lay code. 'D' gives 1.2k by 2.4k with the upright flag
            /// inverted; any other code gives 3.2k by 1.6k with the flag as passed. For example, k
            /// = 1.5 with 'D' gives 1.8 by 3.6.
            /// </summary>
            public static Mb Sheet(char lay, bool upright, float k = 1f)
            {
                return lay == 'D' ? new Mb(1.2f * k, 2.4f * k, !upright) : new Mb(3.2f * k, 1.6f * k, upright);
            }
        }
        /// <summary>
        /// Buys the linked estate when clicked, if the player has enough gold.
        /// </summary>
        internal sealed class MaleficSaleSign : GoPointerButton
        {
            internal object estate;
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (UISoundPlayer.instance != null)
                    {
                        // The click sound plays before any check, so it is heard even on an estate
                        // that is already bought.
                        UISoundPlayer.instance.PlayUIClickSound();
                    }
                    MaleficEstate e = estate as MaleficEstate;
                    if (e == null || e.pb == null || e.pb.isPurchased())
                    {
                        return;
                    }
                    // Only the fourth entry of PlayerGold.currency is compared with the price. A
                    // missing array or one shorter than four entries counts as not enough gold.
                    if (PlayerGold.currency != null && PlayerGold.currency.Length > 3 && PlayerGold.currency[3] >= e.pb.price)
                    {
                        e.pb.PurchaseBoat();
                        if (e.sign != null)
                        {
                            // Hiding the sign after purchase also ends AkProxyButton's for-sale
                            // routing, since that routing requires the sign to be active in the
                            // hierarchy.
                            e.sign.SetActive(false);
                        }
                        if (Instance != null)
                        {
                            Instance.Logger.LogInfo("CalvoTix: " + e.what + " at " + e.place
                                + " bought for " + e.pb.price + " gold.");
                        }
                    }
                    else if (NotificationUi.instance != null)
                    {
                        NotificationUi.instance.ShowNotification("Not enough gold");
                    }
                }
                catch (Exception ex)
                {
                    if (Instance != null)
                    {
                        Instance.Logger.LogWarning("CalvoTix: buying on Mount Malefic - " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// A hinged door that swings when clicked unless its estate is locked. lockedSays, when
        /// set, replaces the default locked message.
        /// </summary>
        internal sealed class MaleficDoor : GoPointerButton
        {
            internal Transform hinge;
            internal object estate; // if what is behind this door is for sale, opening it is refused
            internal string lockedSays;
            /// <summary>
            /// The swing is applied on top of the shut rotation (shut * open), so 100 degrees about
            /// the hinge's own up axis by default.
            /// </summary>
            internal Quaternion open = Quaternion.Euler(0f, 100f, 0f);
            private bool _open;
            private Quaternion _shut;
            private bool _haveShut;
            public override void Start()
            {
                base.Start();
                if (hinge != null)
                {
                    // The shut pose is whatever the hinge holds at Start, so the hinge must be
                    // assigned and in its closed rotation by then.
                    _shut = hinge.localRotation;
                    _haveShut = true;
                }
            }
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    MaleficEstate e = estate as MaleficEstate;
                    if (Instance != null && e != null && Instance.MaleficLocked(e))
                    {
                        if (NotificationUi.instance != null)
                        {
                            NotificationUi.instance.ShowNotification(
                                !string.IsNullOrEmpty(lockedSays) ? lockedSays
                                : Cap(e.what) + " is for sale.\nIts price is on the door.");
                        }
                        return;
                    }
                    _open = !_open;
                    if (UISoundPlayer.instance != null)
                    {
                        UISoundPlayer.instance.PlayUIClickSound();
                    }
                }
                catch (Exception)
                {
                }
            }
            private void Update()
            {
                if (hinge == null || !_haveShut)
                {
                    return;
                }
                Quaternion q = _open ? (_shut * open) : _shut;
                // RotateTowards at 160 degrees per second means the default 100-degree swing takes
                // about 0.63 s. It returns the target once reached, so assigning it every frame is
                // harmless.
                hinge.localRotation = Quaternion.RotateTowards(hinge.localRotation, q, 160f * Time.deltaTime);
            }
        }
        private sealed class Way
        {
            public string name;
            public Vector2[] pts;
            public float half;
        }
        private sealed class HTri
        {
            public Vector3 a, b, c, na, nb, nc, n;
            public Vector2 ua, ub, uc;
            public float area;
            /// <summary>
            /// part starts at -1, unlike the other numeric fields.
            /// </summary>
            public int part = -1;
        }
        private sealed class Win
        {
            public int wall, frame;
            public float s0, s1, y0, y1;
            public Bounds box;
            public bool balcony, copy;
        }
        private sealed class JoistMaker
        {
            public Mb m;
            public bool timber;
            /// <summary>
            /// Forwards to m.Timber or m.Box depending on timber, so callers can issue one call for
            /// both kinds. m must be set before the first call.
            /// </summary>
            public void Box(Vector3 lo, Vector3 hi)
            {
                if (timber)
                {
                    m.Timber(lo, hi);
                }
                else
                {
                    m.Box(lo, hi);
                }
            }
        }
        /// <summary>
        /// Same purchase rule as MaleficSaleSign, for a single PurchasableBoat. On success it hides
        /// the plugin's _barnDoorSign and logs the price.
        /// </summary>
        internal class BarnSaleSign : GoPointerButton
        {
            internal PurchasableBoat sale;
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (UISoundPlayer.instance != null)
                    {
                        UISoundPlayer.instance.PlayUIClickSound();
                    }
                    if (sale == null || sale.isPurchased())
                    {
                        return;
                    }
                    if (PlayerGold.currency != null && PlayerGold.currency.Length > 3
                        && PlayerGold.currency[3] >= sale.price)
                    {
                        sale.PurchaseBoat();
                        if (Instance != null && Instance._barnDoorSign != null)
                        {
                            Instance._barnDoorSign.SetActive(false);
                        }
                        if (Instance != null)
                        {
                            Instance.Logger.LogInfo("CalvoTix: the Oasis barn bought for "
                                + sale.price + " gold.");
                        }
                    }
                    else if (NotificationUi.instance != null)
                    {
                        NotificationUi.instance.ShowNotification("Not enough gold");
                    }
                }
                catch (Exception e)
                {
                    if (Instance != null)
                    {
                        Instance.Logger.LogWarning("CalvoTix: buying the barn - " + e.Message);
                    }
                }
            }
        }
        internal class WellRipple : MonoBehaviour
        {
            internal Material mat;
            private void Update()
            {
                if (mat != null)
                {
                    // The offset grows linearly with time, 0.011 per second in U and 0.006 in V.
                    // After 100 s it is (1.1, 0.6).
                    mat.mainTextureOffset = new Vector2(Time.time * 0.011f, Time.time * 0.006f);
                }
            }
        }
        private sealed class RoadLine
        {
            public List<Vector2> p = new List<Vector2>();
            public float half, feather;
            public bool sand, shell;
            public float[] cum, f;
        }
        private sealed class AkSurround
        {
            public readonly List<Vector2> inner = new List<Vector2>();
            public readonly List<Vector2> outer = new List<Vector2>();
            public readonly List<Vector2> normal = new List<Vector2>();
            public Vector2 liningUV, stoneUV;
            public int stones;
            public float movedMax, bandMax;
            /// <summary>
            /// bandMin starts at float.MaxValue so any real value is smaller, while movedMax and
            /// bandMax start at zero.
            /// </summary>
            public float bandMin = float.MaxValue;
        }
        /// <summary>
        /// Stands in front of a door and routes clicks. While the estate is locked and its sign is
        /// showing, clicks go to the sign; otherwise they go to the door. Its collider and hover
        /// text follow the door's state.
        /// </summary>
        internal sealed class AkProxyButton : GoPointerButton
        {
            internal MaleficDoor door;
            internal Transform hinge;
            internal object estate;
            internal MaleficSaleSign sign;
            internal Collider col;
            private Quaternion _shut = Quaternion.identity;
            private bool _have;
            public override void Start()
            {
                base.Start();
                if (hinge != null)
                {
                    _shut = hinge.localRotation;
                    _have = true;
                }
            }
            /// <summary>
            /// All four conditions must hold. Once the sign is hidden by a purchase, or the estate
            /// is no longer locked, clicks pass to the door.
            /// </summary>
            private bool ForSale()
            {
                MaleficEstate e = estate as MaleficEstate;
                return e != null && sign != null && sign.gameObject.activeInHierarchy
                    && Instance != null && Instance.MaleficLocked(e);
            }
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (ForSale())
                    {
                        sign.OnActivate(activatingPointer);
                    }
                    else if (door != null)
                    {
                        door.OnActivate(activatingPointer);
                    }
                }
                catch (Exception)
                {
                }
            }
            private void Update()
            {
                try
                {
                    // The collider stays enabled while the hinge is within 4 degrees of its
                    // starting rotation, or when there is no hinge, and is disabled once the door
                    // has swung further.
                    bool open = !_have || hinge == null
                        || Quaternion.Angle(hinge.localRotation, _shut) < 4f;
                    if (col != null && col.enabled != open)
                    {
                        col.enabled = open;
                    }
                    // The hover text copies the sign's or the door's description. When the door is
                    // null it keeps its own, and a null source never overwrites it.
                    string want = ForSale() ? sign.description
                        : (door != null ? door.description : description);
                    if (want != null && description != want)
                    {
                        description = want;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// A shutter leaf that toggles together with its mates.
        /// </summary>
        internal sealed class AkShutter : GoPointerButton
        {
            internal Transform hinge;
            internal Quaternion shut;
            internal Quaternion open;
            /// <summary>
            /// Starts true, so from the first frame Update turns the hinge toward the open
            /// rotation.
            /// </summary>
            internal bool isOpen = true;
            internal AkShutter[] mates;
            public override void Start()
            {
                base.Start();
            }
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (UISoundPlayer.instance != null)
                    {
                        UISoundPlayer.instance.PlayUIClickSound();
                    }
                    // Every mate is set to the same new state rather than each being flipped, so a
                    // group that had drifted apart comes back into step on the next click.
                    bool next = !isOpen;
                    if (mates != null)
                    {
                        foreach (AkShutter m in mates)
                        {
                            if (m != null)
                            {
                                m.isOpen = next;
                            }
                        }
                    }
                    isOpen = next;
                }
                catch (Exception)
                {
                }
            }
            private void Update()
            {
                if (hinge == null)
                {
                    return;
                }
                // Turns at up to 240 degrees per second toward whichever rotation isOpen selects.
                hinge.localRotation = Quaternion.RotateTowards(hinge.localRotation,
                    isOpen ? open : shut, 240f * Time.deltaTime);
            }
        }
        /// <summary>
        /// An exception type that carries only a message.
        /// </summary>
        private sealed class AkTownOff : Exception
        {
            public AkTownOff(string m) : base(m)
            {
            }
        }
        private class BookBtn
        {
            public GameObject go;
            public Renderer r;
            public TextMesh text;
            public OutpostButton btn;
            public Material on;
            public Color tc = Color.black;
        }
        internal class OutpostSaleSign : GoPointerButton
        {
            internal PurchasableBoat sale;
            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    if (UISoundPlayer.instance != null)
                    {
                        UISoundPlayer.instance.PlayUIClickSound();
                    }
                    if (sale == null || sale.isPurchased())
                    {
                        return;
                    }
                    if (PlayerGold.currency != null && PlayerGold.currency.Length > 3
                        && PlayerGold.currency[3] >= sale.price)
                    {
                        sale.PurchaseBoat();
                        if (Instance != null && Instance._doorSign != null)
                        {
                            Instance._doorSign.SetActive(false);
                        }
                    }
                    else if (NotificationUi.instance != null)
                    {
                        NotificationUi.instance.ShowNotification("Not enough gold");
                    }
                }
                catch (Exception e)
                {
                    if (Instance != null)
                    {
                        Instance.Logger.LogWarning("CalvoTix: the sale - " + e.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Harvest records are held in parallel lists: day, crates and cropOf share an index k.
        /// cropOf may be shorter than the other two.
        /// </summary>
        private class PlotState
        {
            public bool owned;
            public int season;
            public int crop;
            public int queued;
            public int fert;
            /// <summary>
            /// planted and pick start at -1, unlike the other numeric fields.
            /// </summary>
            public int planted = -1;
            public int pick = -1;
            public readonly List<int> day = new List<int>();
            public readonly List<int> crates = new List<int>();
            public readonly List<int> cropOf = new List<int>();
            public int CropAt(int k)
            {
                // Falls back to the plot-wide crop when k has no cropOf entry. For example, with
                // two cropOf entries, CropAt(5) returns crop.
                return k < 0 || k >= cropOf.Count ? crop : cropOf[k];
            }
            public void Forget(int k)
            {
                // k must be a valid index into day and crates. cropOf loses its entry only when it
                // is long enough to have one.
                day.RemoveAt(k);
                crates.RemoveAt(k);
                if (k < cropOf.Count)
                {
                    cropOf.RemoveAt(k);
                }
            }
        }
        private sealed class FarmSite
        {
            public string name;
            public string key;
            public string goName;
            public string sceneryName;
            public int island;
            public float yardX, yardZ, yardYaw;
            public Plot[] plots;
            public PlotState[] state;
            public int[] seeds;
            public bool[] native;
            public string[] blurbs;
            public Transform frame;
            public Terrain terr;
            public GameObject farmGo;
            public GameObject manager;
            public GameObject speech;
            public TextMesh speechText;
            public Transform managerAt;
            public Transform pad;
            public ShopArea seedArea;
            public int blurb;
            public bool managerDone;
            public bool padApart;
            public float padX, padZ, padYaw;
            public bool garden;
            public Transform handIn;
            public Vector2[] slots;
            public string bookName;
            public bool plain;
            public PlaceFinder place;
            public float[] seedBench;
            public bool noFlowers;
            public bool noSeed;
            public readonly List<TextMesh> signTexts = new List<TextMesh>();
            public readonly List<int> signPlots = new List<int>();
            public int blurbShown = -1;
            public string padText = "in front of the pavilion";
            public float feeScale = 1f;
            public float signScale = 2f;
            public bool signPale = true;
            public int coin = -1;
            public int region = -1;
            /// <summary>
            /// state gets one slot per plot, but each slot starts null. seeds and native get one
            /// slot per entry in Lines.
            /// </summary>
            public FarmSite(Plot[] p)
            {
                plots = p;
                state = new PlotState[p.Length];
                seeds = new int[Lines.Length];
                native = new bool[Lines.Length];
            }
        }
        internal class SeedSpot : MonoBehaviour
        {
            internal int line;
        }
        /// <summary>
        /// Runs a click callback, at most once per frame.
        /// </summary>
        internal class OutpostButton : GoPointerButton
        {
            internal Action click;
            internal bool off;
            internal bool unclickable;
            private int _fired = -1;
            public override void OnActivate()
            {
                Fire();
            }
            public override void OnActivate(GoPointer activatingPointer)
            {
                Fire();
            }
            private void Fire()
            {
                // Both OnActivate overloads end here. Recording the frame number means an
                // activation that arrives through both in the same frame runs click only once. off
                // blocks clicks entirely.
                if (off || _fired == Time.frameCount)
                {
                    return;
                }
                _fired = Time.frameCount;
                try
                {
                    if (UISoundPlayer.instance != null)
                    {
                        UISoundPlayer.instance.PlayUIClickSound();
                    }
                    if (click != null)
                    {
                        click();
                    }
                }
                catch (Exception e)
                {
                    if (Instance != null)
                    {
                        Instance.Logger.LogWarning("CalvoTix: a button - " + e.Message
                            + "\n" + e.StackTrace);
                    }
                }
            }
        }
        /// <summary>
        /// A polyline in the XZ plane with cumulative arc length S. At and Off sample it by
        /// distance from the first point.
        /// </summary>
        private sealed class Chain
        {
            public readonly List<Vector2> P = new List<Vector2>();
            public readonly List<float> S = new List<float>();
            public Chain(float[] xz)
            {
                // Reads x, z pairs, and an odd trailing value is skipped. For example, {0,0, 3,4,
                // 3,10} gives points (0,0), (3,4), (3,10) and S values 0, 5, 11.
                for (int i = 0; i + 1 < xz.Length; i += 2)
                {
                    Vector2 q = new Vector2(xz[i], xz[i + 1]);
                    S.Add(P.Count > 0 ? S[S.Count - 1] + Vector2.Distance(P[P.Count - 1], q) : 0f);
                    P.Add(q);
                }
            }
            public float Length
            {
                get { return S[S.Count - 1]; }
            }
            private Vector2 Seg(int k)
            {
                return k >= 1 && k < P.Count ? (P[k] - P[k - 1]).normalized : Vector2.zero;
            }
            /// <summary>
            /// Finds the first segment whose end distance reaches s and interpolates within it. The
            /// direction leans toward the neighbouring segment near either end, giving an even
            /// blend at a corner. With the example chain, s = 5 gives point (3,4) and a direction
            /// halfway between (0.6,0.8) and (0,1), renormalised. s = 8 gives (3,7) and (0,1).
            /// </summary>
            public void At(float s, out Vector2 at, out Vector2 dir)
            {
                s = Mathf.Clamp(s, 0f, Length);
                int k = 1;
                // k stops at the last segment, so a clamped s equal to Length still reads from
                // that segment.
                while (k < P.Count - 1 && S[k] < s)
                {
                    k++;
                }
                float span = S[k] - S[k - 1];
                float f = span > 0f ? (s - S[k - 1]) / span : 0f;
                at = Vector2.Lerp(P[k - 1], P[k], f);
                dir = Seg(k);
                if (f < 0.5f && k > 1)
                {
                    dir = Vector2.Lerp(dir, Seg(k - 1), 0.5f - f);
                }
                else if (f >= 0.5f && k + 1 < P.Count)
                {
                    dir = Vector2.Lerp(dir, Seg(k + 1), f - 0.5f);
                }
                dir.Normalize();
            }
            public Vector2 Off(float s, float d)
            {
                Vector2 at, dir;
                At(s, out at, out dir);
                // Offsets sideways by d along the direction turned 90 degrees clockwise. Heading
                // along +y, a positive d moves toward +x.
                return at + new Vector2(dir.y, -dir.x) * d;
            }
        }
        /// <summary>
        /// A door that swings between shut and wide over 0.7 s. Opening is refused while
        /// DoorsLocked, but closing never is.
        /// </summary>
        internal class OutpostDoor : GoPointerButton
        {
            internal Quaternion shut;
            internal Quaternion wide;
            internal bool open;
            private bool moving;
            public override void OnActivate(GoPointer activatingPointer)
            {
                if (!open && DoorsLocked)
                {
                    if (NotificationUi.instance != null)
                    {
                        NotificationUi.instance.ShowNotification(
                            "Locked. The outpost is for sale:\nclick the sign on the front door.");
                    }
                    return;
                }
                Swing(!open);
            }
            internal void Swing(bool to)
            {
                // Calls are ignored during a swing or when already at the requested state, so at
                // most one coroutine runs at a time.
                if (moving || open == to)
                {
                    return;
                }
                // open changes as soon as the swing starts, so checks made during the motion
                // already see the new state.
                open = to;
                StartCoroutine(Move());
            }
            private IEnumerator Move()
            {
                moving = true;
                Quaternion from = transform.localRotation;
                Quaternion dest = open ? wide : shut;
                // Slerps from wherever the door was toward the target, advancing t by deltaTime /
                // 0.7 each frame. The final assignment sets the exact end rotation, which the loop
                // may stop short of.
                for (float t = 0f; t < 1f; t += Time.deltaTime / 0.7f)
                {
                    transform.localRotation = Quaternion.Slerp(from, dest, t);
                    yield return null;
                }
                transform.localRotation = dest;
                moving = false;
            }
        }
        private sealed class PierWood
        {
            public Material deck, under, piles;
            public Rect[] top, bottom, side, end, beam, beamEnd, pile, cap;
            public float perM, pilePerM;
            public string said;
        }
        private sealed class TowerStair
        {
            public int risers;
            public int n1;
            public int n2;
            public float r, g, w;
            public float xLand, zLand;
            public float xFoot, zHead;
            public float xOpen;
            public float lh;
            public float clearFoot, clearHead;
        }
        internal partial class OutpostLadder : GoPointerButton
        {
            internal Vector3 up, down;
            internal float midY;
        }
    }
}
