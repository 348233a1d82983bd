/*
 * Declares the state of a BepInEx plugin class, a Unity component through BaseUnityPlugin. The
 * constants, static tables and instance fields are grouped into blocks: one per island site, plus
 * blocks for the fort, pots, tree planters, a book, an estate, a lantern and moss. Most site
 * blocks repeat one set of members: a farm key and display names, a scene path under "_shifting
 * world/", an island number, Plot and blurb tables, a FarmSite, frame and scenery references,
 * float retry times and int counters. ConfigEntry fields carry values bound to the plugin's
 * configuration file. Static fields, Instance among them, are shared by the whole class. Two soft
 * dependencies are declared, so the plugin loads whether or not either is installed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    [BepInPlugin("com.alsatra.sailwind.farming", "Merchant Landholdings", "0.37.9")]
    [BepInDependency("com.alsatra.sailwind.vittles", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alsatra.sailwind.martellotower", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// GroupName, EstateName, FarmName and the vineyard, fence, market, orchard and dock names
        /// all start with "CalvoTix (". The site blocks build their object names on a different
        /// bracketed prefix, and the moss name uses the plugin's display name. No shared constant
        /// ties these prefixes together, so editing one leaves the others as they are.
        /// </summary>
        private const string GroupName = "CalvoTix (fort)";
        /// <summary>
        /// Hierarchy paths use '/' between levels, the separator Transform.Find and GameObject.Find
        /// expect. The island number inside each path equals its block's int island constant. Here
        /// that is 34 with AbbeyIsland; likewise Chronos 25, Fey Valley 35, Fire Fish 26, the fort
        /// 15, Kicia Bay 27, Lion's Fang 6, Mount Malefic 17, Old Ankh 40, Sage Hills 13 and Sen'na
        /// 28. Both are plain literals, so editing one does not update the other.
        /// </summary>
        private const string AbbeyIslandPath = "_shifting world/island 34 M monastery";
        /// <summary>
        /// Unity name lookups compare whole names exactly, so any lookup by this or another name
        /// constant depends on every space, bracket and capital in the string.
        /// </summary>
        private const string AbbeyFrameName = "Sailwind Farming (Aestra Abbey frame)";
        /// <summary>
        /// The bundle name sits with _abBundle, an AssetBundle field, and the _abNoBundle flag.
        /// Unity refuses to load the same bundle again while an earlier AssetBundle for it is still
        /// loaded, so a held reference is the way back to its assets.
        /// </summary>
        private const string AbbeyBundleFile = "aestraabbey";
        private const int AbbeyIsland = 34;
        /// <summary>
        /// Two ranges with the smaller bound first. X covers 40.4 units, from -23.1 to 17.3; Z
        /// covers 22.1, from -9.9 to 12.2. AbPad (1.5) and AbEase (8) are declared beside them as
        /// separate literals.
        /// </summary>
        private const float AbX0 = -23.1f, AbX1 = 17.3f;
        private const float AbZ0 = -9.9f, AbZ1 = 12.2f;
        private const float AbPad = 1.5f;
        private const float AbEase = 8f;
        private const float AbStepsX = 12.13f, AbStepsZ = 12f;
        /// <summary>
        /// AbDockLen (27) exceeds AbDockHead (23) by 4. AbDockDeck matches KdDockDeck in the Kicia
        /// Bay block at 2, but the two are independent literals.
        /// </summary>
        private const float AbDockE = 736.2f, AbDockN = 845f;
        private const float AbDockHeading = 90f, AbDockLen = 27f, AbDockHead = 23f;
        private const float AbDockDeck = 2f;
        private const float AbPathHalf = 1.1f, AbPathFeather = 1.2f;
        /// <summary>
        /// A static readonly array field can be assigned only during type initialisation, but its
        /// elements stay writable. Writing to an element of AbPathVia, or of any other static table
        /// here, changes it for every later reader in the process.
        /// </summary>
        private static readonly float[] AbPathVia;
        private const float AbGrassE0 = 688f;
        private const float AbGrassN1 = 886f;
        /// <summary>
        /// 104 columns by 174 rows comes to 18,096 cells.
        /// </summary>
        private const int AbGrassCols = 104;
        private const int AbGrassRows = 174;
        /// <summary>
        /// Entries are separated by '|', and each is either empty or a comma list of ranges such as
        /// "31-35,47-62". The string opens with a long run of empty entries, and its largest
        /// number, 104, equals AbGrassCols. Only the text itself fixes how many entries there are,
        /// so redrawing the mask by hand changes the count along with the ranges.
        /// </summary>
        private const string AbGrassMask = "||||||||||||||||||||||||0-3|0-3|0-3|0-3|0-3|||9-12|9-14|9-14|9-14|9-12||57-62|56-62|31-35,47-62|31-35,47-61|31-35,47-61|32-35,47-61|32-61|32-61|32-61|32-61|32-61|32-61|32-61|31-61|31-61|31-61|30-61|30-61|29-62|29-62|29-62|28-66|28-66|28-66|27-67|26-67|26-56,63-67|25-56,63-66|25-55,63-66|24-55,63-66|23-55,63-66|23-54,63-66|22-54,63-66|22-54,63-66|22-54,62-66|22-54,62-66|21-54,62-66|21-54|21-54|21-54|21-54|19-59|17-59|14-59|12-59,101-104|9-59,99-104|7-59,96-104|7-59,93-104|7-59,91-104|7-59,88-104|7-59,86-104|7-66,83-104|7-66,80-104|7-66,78-104|7-104|8-39,47-104|8-39,48-100|9-39,48-100|11-27,35-38,48-100|12-25,48-100|13-19,48-99|48-99|48-99|47-98|47-98|47-98|47-98|47-97|47-97|47-97|46-97|46-97|46-97|46-97|45-97|45-98|45-98|45-98|45-98|45-99|45-99|45-100|45-100|45-104|45-104|45-104|45-104|45-104|45-104|45-104|45-104|45-104|45-104|45-104|45-104|48-104|48-104|48-104|48-104|48-104|48-100|48-100|48-100|48-100|48-100|48-100|51-100|51-100|51-100|52-100|54-104|54-104|54-104|54-104|54-104|54-104|64-104|64-104|64-104|66-104|66-104|66-104|70-104|70-104|70-104|70-104|70-104|70-104|70-104|70-104|70-104|70-99|69-95|69-92|69-92|69-92|69-92";
        private const float AbGrassLow = 1f;
        private const float AbGrassFadeH = 0.5f;
        private const float AbGrassSlope = 25f;
        private const float AbGrassSlopeFade = 8f;
        private static readonly string[] AbTreeNames;
        private static readonly float[] AbTreeFrom;
        private static readonly float[] AbTreeTo;
        /// <summary>
        /// ConfigEntry values are bound to the plugin's .cfg file and can also change while the
        /// game runs, for example through a configuration manager. Code that reads .Value each time
        /// follows such edits; code that copies the value once does not.
        /// </summary>
        private ConfigEntry<bool> _abbeyOn;
        private ConfigEntry<float> _abE;
        private ConfigEntry<float> _abN;
        private ConfigEntry<float> _abTurn;
        private ConfigEntry<float> _abY;
        private ConfigEntry<float> _abScale;
        private ConfigEntry<float> _abColour;
        private ConfigEntry<int> _abLayout;
        /// <summary>
        /// Cached GameObject fields such as this one compare equal to null through Unity's
        /// overloaded == once their object is destroyed, for example when a scene unloads, even
        /// though the C# reference is still set. The ?. and ?? operators bypass that overload and
        /// do not see the destruction.
        /// </summary>
        private GameObject _abCutFor;
        private GameObject _abTreesGo;
        private int _abSceneryNotes;
        /// <summary>
        /// If _abWasH holds a block read with TerrainData.GetHeights, its first index is z and its
        /// second x, and its values are fractions of the terrain's height size. SetHeights takes
        /// the x offset before the z offset. _abHx and _abHz are the two ints declared with it.
        /// </summary>
        private TerrainData _abTd;
        private float[,] _abWasH;
        private int _abHx;
        private int _abHz;
        private Transform _abFrame;
        private GameObject _abChurch;
        private GameObject _abDock;
        private AssetBundle _abBundle;
        private bool _abNoBundle;
        /// <summary>
        /// Retry times, flags and counters like these are plain instance fields. They keep their
        /// values for as long as this component exists, and start at 0, false or null only in a
        /// newly created component.
        /// </summary>
        private bool _abDirty;
        private bool _abBuildFailed;
        private float _abTry;
        private int _abNotes;
        private int _abSeen;
        private TerrainData _abPaintTd;
        private bool _abDockTried;
        /// <summary>
        /// Unity layer indices run from 0 to 31, so 12 is in range. Which objects collide with
        /// layer 12 is decided by the game's physics settings, not here.
        /// </summary>
        private const int AbPlayerOnlyLayer = 12;
        private static readonly float[] AbPortX;
        private static readonly float[] AbPortApseZ;
        private static readonly float[] AbCasementX;
        private ConfigEntry<bool> _abUnseen;
        /// <summary>
        /// C# two-dimensional arrays are rectangular and zero-based. GetLength(0) and GetLength(1)
        /// give their sizes, and an index outside them throws IndexOutOfRangeException rather than
        /// clamping.
        /// </summary>
        private float[,] _abGrassSoft;
        private bool[,] _abPathHard;
        private float[,] _abPathSoft;
        /// <summary>
        /// The farm keys follow the shape "&lt;prefix&gt;.&lt;place&gt;.farm". Changing a key
        /// leaves anything stored under the old text unreachable through the new one. GrcGardenKey
        /// and OasisFarmKey both end in ".2" and have their former text kept beside them in
        /// GrcOldGardenKey and OasisOldKey.
        /// </summary>
        private const string AbFarmKey = "SailwindFarming.abbey.farm";
        private const string AbFarmName = "Sailwind Farming (Aestra Abbey gardens)";
        /// <summary>
        /// A name with a bracketed number, the form Unity gives duplicated objects. An exact-name
        /// lookup for it matches neither "lamppost A" nor the same text with different spacing.
        /// </summary>
        private const string AbLampName = "lamppost A (9)";
        private static readonly float[] AbVineStrips;
        private static readonly float[] AbBeds;
        /// <summary>
        /// AbBedPlot0 is 2, ChGarden0 4, KiciaGardenPlot 5, and FeyGardenPlot and LfGrovePlot 0.
        /// Used as an index into a Plot[], each must stay below that array's Length, or the access
        /// throws IndexOutOfRangeException.
        /// </summary>
        private const int AbBedPlot0 = 2;
        private static readonly Plot[] AbbeyPlots;
        private static readonly float[] AbBookAt;
        private static readonly float[] AbCrateAt;
        private FarmSite _abbeyFarm;
        private GameObject _abFarmGo;
        private Transform _abBedsRoot;
        private bool _abFarmFailed;
        private GameObject _abLampGo;
        private float _abLampTry;
        private int _abFarmNotes;
        private int _abLampSeen;
        /// <summary>
        /// MaleficEstate is the type of the house and barn fields in the abbey, Chronos, Fey
        /// Valley, Coffee Island, Kicia Bay, Lion's Fang, Old Ankh, Sage Hills and Sen'na blocks,
        /// as well as Mount Malefic. The estate and Oasis barn blocks use PurchasableBoat and
        /// SaveableObject instead.
        /// </summary>
        private MaleficEstate _abHouse;
        private ConfigEntry<bool> _abSale;
        private GameObject _abSalePost;
        private GameObject _abSaleChurch;
        private GameObject _abMonkFor;
        private Transform _abMonkSpot;
        private int _abSaleNotes;

        private const string ChFarmKey = "SailwindFarming.chronos.farm";
        private const string ChFarmName = "Sailwind Farming (Chronos farm)";
        private const string ChFrameName = "Sailwind Farming (Chronos frame)";
        private const string ChIslandPath = "_shifting world/island 25 chronos";
        private const string ChSceneryName = "island 25 chronos scenery";
        private const int ChIsland = 25;
        private const int ChGarden0 = 4;
        /// <summary>
        /// Unlike the static readonly tables around them, ChYard, ChSawAt, ChPad, ChPadHalfLong and
        /// ChPadHalfWide are plain statics. Any code can replace these arrays or half-sizes at run
        /// time, and the change applies class-wide.
        /// </summary>
        private static float[] ChYard;
        private static float[] ChSawAt;
        private static float[] ChPad;
        private static float ChPadHalfLong;
        private static float ChPadHalfWide;
        private static readonly float[] ChL1;
        private static readonly float[] ChL2;
        private static readonly float[] ChL3;
        private static readonly float[] ChL4;
        private static readonly float[] ChG1;
        private static readonly float[] ChG2;
        private static readonly float[] ChG3;
        private static readonly Plot[] ChPlots;
        private static readonly string[] ChBlurbs;
        private FarmSite _chFarm;
        private Transform _chFrame;
        private GameObject _chScenery;
        private float _chBuildTry;
        private int _chNotes;
        private bool _chSawTried;
        private int _chBuildSeen;
        private int _chHomeSeen;
        private ConfigEntry<bool> _chOn;
        private ConfigEntry<int> _chSawFee;
        private ChronosSaw _chSaw;
        /// <summary>
        /// Nearly every site block keeps an int[] and bool[] pair like this one. A newly allocated
        /// int[] holds zeros and a bool[] holds false, so if crops are numbered from 0, a fresh
        /// array cannot tell crop 0 from an untouched slot.
        /// </summary>
        private int[] _chShownCrop;
        private bool[] _chShownBare;
        private const float ChSawDeck = 5.2f;
        private GameObject _chPieceFor;
        private TerrainData _chGround;
        private Transform _chTentPad;
        private Transform _chGarden;
        private int _chPieceNotes;
        private const float ChTileColour = 0.8f;
        private const float ChTileDarkColour = 1f;
        private const float ChHE = 603.46f;
        private const float ChHN = 512.65f;
        private const float ChH0 = 5.73f;
        private const float ChHOut = 148.6f;
        private const float ChHAlong = 238.6f;
        /// <summary>
        /// ChDoorY0 to ChDoorY1 spans 1.273 and ChDoorZ0 to ChDoorZ1 spans 2.116, each pair with
        /// the smaller value first.
        /// </summary>
        private const float ChDoorY0 = 2.357f;
        private const float ChDoorY1 = 3.63f;
        private const float ChDoorZ0 = 0.052f;
        private const float ChDoorZ1 = 2.168f;
        /// <summary>
        /// ChRx0 (1.3) and ChRx1 (3.88) both lie below ChWallX (4), the upper one by 0.12. ChRy0 to
        /// ChRy1 runs 9.18, from -0.88 to 8.3.
        /// </summary>
        private const float ChWallX = 4f;
        private const float ChRx0 = 1.3f;
        private const float ChRx1 = 3.88f;
        private const float ChRy0 = -0.88f;
        private const float ChRy1 = 8.3f;
        /// <summary>
        /// ChCeilY stands 2.38 above ChFloorY. ChFireY (6) lies between them, 0.2 above the floor
        /// value.
        /// </summary>
        private const float ChFloorY = 5.8f;
        private const float ChCeilY = 8.18f;
        private const string ChHouseName = "Sailwind Farming (Chronos house)";
        private MaleficEstate _chHouse;
        private ConfigEntry<bool> _chSale;
        private GameObject _chHouseGo;
        private GameObject _chCutFor;
        /// <summary>
        /// A Mesh made at run time is not freed along with the GameObject that uses it. It stays in
        /// memory until destroyed with Object.Destroy or released by an unload of unused assets.
        /// </summary>
        private Mesh _chShellCol;
        private float _chHomeTry;
        /// <summary>
        /// A static readonly struct such as this Vector2 cannot be reassigned. Calling a mutating
        /// method on it, such as Normalize(), works on a copy and leaves the field unchanged.
        /// </summary>
        private static readonly Vector2 ChAxOut;
        private static readonly Vector2 ChAxAlong;
        private const float ChPhi = -32.5f;
        private const float ChFoX = 32.63f;
        private const float ChFoZ = 50.93f;
        private const float ChToX = 631.33f;
        private const float ChToZ = 520.16f;
        private static readonly Vector3 ChFHouseP;
        private static readonly Vector3 ChFNeighP;
        private static readonly Quaternion ChFHouseQ;
        private static readonly Quaternion ChFNeighQ;
        private const float ChNeighWide = 0.9f;
        /// <summary>
        /// ChYardU0 to ChYardU1 covers 28.6, from -16.6 to 12, and ChGableU (-3.72) falls inside
        /// it. Along V, the bands ChBedV0–ChBedV1 (1.1 to 9.5, 8.4 long) and ChBedNV0–ChBedNV1
        /// (10.9 to 17.9, 7.0 long) leave a 1.4 gap between them. Both end below ChYardV1 (19.75).
        /// </summary>
        private const float ChYardU0 = -16.6f;
        private const float ChYardU1 = 12f;
        private const float ChYardV1 = 19.75f;
        private const float ChGableU = -3.72f;
        private const float ChBedV0 = 1.1f;
        private const float ChBedV1 = 9.5f;
        private const float ChBedNV0 = 10.9f;
        private const float ChBedNV1 = 17.9f;
        private static readonly Vector2 ChFTree;
        private static readonly Vector2 ChFBush;
        private const float ChTreeSouth = 12f;
        private const float ChPartY = 8.68f;
        private const float ChUp = 2.72f;
        /// <summary>
        /// ChLeafMid ± ChLeafHalf gives -0.648 to 0.625. The upper value equals ChLeafHigh, a
        /// separate literal further down, so editing ChLeafMid or ChLeafHalf does not carry over to
        /// it.
        /// </summary>
        private const float ChDoorX = -2.817f;
        private const float ChLeafHalf = 0.6365f;
        private const float ChLeafMid = -0.0115f;
        /// <summary>
        /// Each ChNL value sits just inside its ChN counterpart: 3.56 against 3.6, -0.92 against
        /// -1, and 12.9 against 12.96. The margins are 0.04, 0.08 and 0.06.
        /// </summary>
        private const float ChNx = 3.6f;
        private const float ChNy0 = -1f;
        private const float ChNy1 = 12.96f;
        private const float ChNLx = 3.56f;
        private const float ChNLy0 = -0.92f;
        private const float ChNLy1 = 12.9f;
        private const float ChWallTop = 5f;
        private const float ChRidgeIn = 6.38f;
        /// <summary>
        /// A jagged array: each inner array can have its own length or be null, so ChWin1.Length
        /// says nothing about ChWin1[i].Length.
        /// </summary>
        private static readonly float[][] ChWin1;
        private const float ChWinHalf = 0.43f;
        private const float ChWinZ0 = 0.78f;
        private const float ChWinZ1 = 1.99f;
        /// <summary>
        /// There are three window bands. ChWinZ0–Z1 runs 0.78 to 1.99 (1.21 tall) and ChWinUpZ0–Z1
        /// runs 3.78 to 4.49 (0.71). ChStoreWinZ0–Z1 runs 3.85 to 4.42 (0.57) and lies wholly
        /// inside the upper band.
        /// </summary>
        private const float ChWinUpZ0 = 3.78f;
        private const float ChWinUpZ1 = 4.49f;
        private const float ChWinHole = 0.63f;
        /// <summary>
        /// ChStoreWinX ± ChStoreWinHalf spans 2.26 to 2.86, a width of 0.6, against 0.86 for twice
        /// ChWinHalf.
        /// </summary>
        private const float ChStoreWinX = 2.56f;
        private const float ChStoreWinHalf = 0.3f;
        private const float ChStoreWinZ0 = 3.85f;
        private const float ChStoreWinZ1 = 4.42f;
        private const float ChStoreWinHallY = 6.6f;
        private Transform _chH;
        private Transform _chN;
        private Material _chPaint;
        private Material _chWoodSpot;
        private GameObject _chBuilt;
        private static readonly float[] ChDoorSx;
        private static readonly float[] ChDoorSz;
        private const float ChSillUp = 0.02f;
        private const float ChFrameDrop = 0.037f;
        /// <summary>
        /// ChLeafBack lies 0.078 past ChLeafFront (-1.16 against -1.238).
        /// </summary>
        private const float ChLeafFront = -1.238f;
        private const float ChLeafBack = -1.16f;
        private const float ChLeafHigh = 0.625f;
        private Transform _chBuiltHolder;
        /// <summary>
        /// The stair constants agree only by arithmetic. With 13 steps there are 12 gaps, and -1.75
        /// + 12 × 0.27 = 1.49, which is stored as ChStX1 = 1.4900002. ChStRise, 0.20923077, equals
        /// ChUp (2.72) divided by 13. Changing ChStN, ChStGo or ChUp leaves ChStX1 and ChStRise at
        /// their old values.
        /// </summary>
        private const int ChStN = 13;
        private const float ChStX0 = -1.75f;
        private const float ChStGo = 0.27f;
        private const float ChStY0 = 7.64f;
        private const float ChStRise = 0.20923077f;
        private const float ChStX1 = 1.4900002f;
        private const float ChClX0 = 0.74f;
        private const float ChClX1 = 1.38f;
        private const float ChClTop = 1.82f;
        private const float ChHallX = 1.5f;
        private const float ChLobbyY = 2.45f;
        private const float ChCrossN = 7.3f;
        private const float ChCrossS = 7.65f;
        private const float ChFireY = 6f;
        private const float ChBreastX = -2.66f;
        private static readonly float[] ChRoomDoorN;
        private static readonly float[] ChRoomDoorS;

        /// <summary>
        /// _plannerSite, _chooserSite, _bookSite, _catSite and _site are FarmSite fields outside
        /// the per-site farm fields, so one FarmSite object can be reachable through two fields at
        /// once.
        /// </summary>
        private FarmSite _plannerSite;
        private static readonly string[] PlannerTitles;
        private GameObject _fpTab;
        private float _fpNext;
        private int _fpTries;
        private int _fpNotes;
        private GameObject _fpCart;
        private bool _fpCartClash;
        private bool _fpCartHid;
        private GameObject _fpLogTab;
        private int _fpLogTries;
        private float _fpLogNext;
        private const string ObOtherName = "Victualling Book";
        private StartMenu _obMenu;
        /// <summary>
        /// Each FieldInfo.GetValue call goes through reflection and boxes a value-type result. The
        /// AccessTools.FieldRef fields elsewhere in this class read fields by reference and avoid
        /// both costs.
        /// </summary>
        private FieldInfo _obLogActive;
        /// <summary>
        /// A null FieldInfo alone cannot tell "not yet looked up" from "looked up and not found";
        /// _obLogLooked is the bool that can.
        /// </summary>
        private bool _obLogLooked;
        private GameObject _obOther;
        private float _obOtherLook;
        private bool _obOtherWas;
        private bool _obLogWas;
        private int _obNotes;
        private int[] _obCloseAt;

        private const string FeyFarmKey = "SailwindFarming.feyvalley.farm";
        private const string FeyFarmName = "Sailwind Farming (Fey Valley farm)";
        private const string FeyIslandPath = "_shifting world/island 35 M valley";
        private const string FeyFrameName = "Sailwind Farming (Fey Valley frame)";
        private const string FeySceneryName = "scenery";
        private const int FeyIsland = 35;
        private const int FeyGardenPlot = 0;
        private const int AppleLine = 5;
        /// <summary>
        /// FeyGrainIn (0.8) equals MaleficGrainIn but differs from the Oasis GrainIn (1.7).
        /// FeyGardenIn is 0.25.
        /// </summary>
        private const float FeyGrainIn = 0.8f;
        private const float FeyGardenIn = 0.25f;
        private static readonly float[] FeyYard;
        private static readonly float[] FeyBarnAt;
        private static readonly float[] FeyBarnWas;
        /// <summary>
        /// This key has a single capitalised segment after the prefix, unlike the lower-case
        /// "&lt;prefix&gt;.&lt;place&gt;.farm" farm keys, so a search for the farm-key shape misses
        /// it.
        /// </summary>
        private const string FeyBarnMovedKey = "SailwindFarming.FeyBarnMoved";
        private static readonly Plot[] FeyPlots;
        private static readonly int[] FeySown;
        private static readonly float[] FeyMidEast;
        private static readonly float[] FeyMidNorth;
        private static readonly float[] FeyNewEast;
        private static readonly float[] FeyNewNorth;
        private static readonly Vector2 FeyLaundryAt;
        private static readonly Vector2 FeyGardenTreeAt;
        private static readonly string[] FeyBlurbs;
        private FarmSite _feyFarm;
        private Transform _feyFrame;
        private GameObject _feyScenery;
        private float _feyBuildTry;
        private int _feyNotes;
        private int _feyBuildSeen;
        private int _feyHouseSeen;
        private GameObject _feyCutFor;
        private GameObject _feyTreesGo;
        private bool _feyBarnTried;
        private MaleficEstate _fHouse;
        private MaleficEstate _fBarn;
        private ConfigEntry<bool> _feySale;
        private bool _feyGardenWithHouse;
        private TerrainData _feyBarnWasTd;
        private int[] _feyShownCrop;
        private bool[] _feyShownBare;
        /// <summary>
        /// A TerrainData reference kept beside a copied array, such as _feyFieldsTd beside
        /// _feyFieldGo or _feyWheatTd beside _feyWheat, can record which terrain asset the copy
        /// came from. TerrainData compares by reference, so a different asset never matches the
        /// stored one.
        /// </summary>
        private GameObject[] _feyFieldGo;
        private TerrainData _feyFieldsTd;
        private int[,] _feyWheat;
        private TerrainData _feyWheatTd;
        private static readonly float[][] FeyBeds;
        private TerrainData _feyPaintDone;
        private static readonly float[] FeyHouseC;
        private const float FeyHouseYaw = 26.1536f;
        private static readonly float[] FeyBigAt;
        private static readonly float[] FeyWingAt;
        private static readonly float[] FeyXDoorAt;
        /// <summary>
        /// Fh and Fw describe two boxes sharing an X of 4 (FhX and FwX). FhZ0 to FhZ1 covers 13.96,
        /// from -6.5 to 7.46; FwZ0 to FwZ1 covers 7.96, from -6.96 to 1.
        /// </summary>
        private const float FhX = 4f;
        private const float FhZ0 = -6.5f;
        private const float FhZ1 = 7.46f;
        private const float FhT = 0.2f;
        private const float FhUp = 3f;
        private const float FhEave = 5f;
        /// <summary>
        /// FhS1X0 (2.85) and FhS1X1 (-2.85), declared far apart, mirror each other and are 5.7
        /// apart. FhS1Foot (-5.9) to FhS1Top (-2.15) spans 3.75.
        /// </summary>
        private const float FhS1X0 = 2.85f;
        private const float FhS1Z0 = -2f;
        private const float FhS1Run = 4f;
        private const float FwX = 4f;
        private const float FwZ0 = -6.96f;
        private const float FwZ1 = 1f;
        /// <summary>
        /// The FwI bounds lie inside the Fw box: -3.953 against -FwX, 3.854 against FwX, -6.906
        /// against FwZ0 and 0.941 against FwZ1. The margins are 0.047, 0.146, 0.054 and 0.059.
        /// </summary>
        private const float FwIx0 = -3.953f;
        private const float FwIx1 = 3.854f;
        private const float FwIz0 = -6.906f;
        private const float FwIz1 = 0.941f;
        /// <summary>
        /// FwCeil 3.2, FwEave 5 and FwDeck 5.06 rise in that order, with FwDeck 0.06 above FwEave.
        /// </summary>
        private const float FwCeil = 3.2f;
        private const float FwEave = 5f;
        private const float FwDeck = 5.06f;
        private const float FwHallE = -1.05f;
        private const float FwHallS = -3.867f;
        /// <summary>
        /// MudX0 to MudX1 spans 2.61, from -3.13 to -0.52, with MudTop at 1.97.
        /// </summary>
        private const float MudX0 = -3.13f;
        private const float MudX1 = -0.52f;
        private const float MudTop = 1.97f;
        private int _feyShutParts;
        /// <summary>
        /// FwS2Foot (3.25) and FwS2Top (-3.25) mirror each other about zero, a run of 6.5. Spread
        /// evenly over FwS2Risers (27), that is about 0.241 per riser.
        /// </summary>
        private const float FwS2Foot = 3.25f;
        private const float FwS2Top = -3.25f;
        private const float FwS2Z1 = -5.956f;
        private const float FwSlotE = 2.05f;
        private const float FwSlotN = -5.906f;
        private const float FwOpenE = -0.65f;
        private const int FwS2Risers = 27;
        private bool _feyHouseTried;
        private float _feyHouseTry;
        private float _feyHideAgain;
        private GameObject _feyHouseGo;
        private int _feyHouseTries;
        private int _feyHouseNotes;
        private int _feyHideTries;
        private GameObject _feyHoldGo;
        private Transform _feyHoldH;
        private TerrainData _feyHoldGround;
        private bool _feyHoldLow;
        private float _feyHoldTry;
        private int _feyHoldSaid;
        private const float FeyHouseFloor = 56.42f;
        private static readonly float[] FeyGroundTops;
        private static readonly float[] FeyGardenH;
        private const float FeyGardenTop = 2.6f;
        private const float FeyGardenEase = 1.8f;
        /// <summary>
        /// A static Dictionary of Materials lives for the whole process, not for one scene. A
        /// Material destroyed after being stored stays in it as a value that reads null through
        /// Unity's ==.
        /// </summary>
        private static readonly Dictionary<string, Material> _feyWoods;
        private static readonly float[] FeyEastWins;
        /// <summary>
        /// _feyBox is a static Mesh, shared by every instance of the class. Once the Mesh is
        /// destroyed, the field still holds a reference but reads null through Unity's ==.
        /// </summary>
        private static Mesh _feyBox;
        private List<HTri> _feySrcB;
        private List<HTri> _feySrcW;
        private Material _feySrcPaint;
        private bool _feyGardenStale;
        /// <summary>
        /// Because it is const, every test of it is settled when the assembly is built; switching
        /// it takes a rebuild, not a config edit. FfCoffeeOpen further down works the same way.
        /// </summary>
        private const bool FeyBankTerrainShader = false;
        /// <summary>
        /// TwX, TwZ0 and TwZ1 hold the same numbers as FwX, FwZ0 and FwZ1 (4, -6.96, 1). TwT equals
        /// FhT (0.2) and TwEave0 equals FwEave (5). All are separate literals, so editing one set
        /// leaves the other as it was.
        /// </summary>
        private static readonly Vector3 TwAt;
        private const float TwX = 4f;
        private const float TwZ0 = -6.96f;
        private const float TwZ1 = 1f;
        private const float TwT = 0.2f;
        private const float TwCut = 2.4f;
        private const float TwStretch = 1.2692308f;
        private const float TwEave0 = 5f;
        private const float TwCeil = 3.1f;
        private const float TwBed = 3.3f;
        private const float TwDeck = 5.7f;
        private const float TwLog = 2.35f;
        private const float TwUp = 3.0499992f;
        private const float TwBigW = 0.282f;
        private const float FhPartZ = -1.1f;
        private const float FhPartT = 0.15f;
        private const float FhS1X1 = -2.85f;
        private const float FhS1Foot = -5.9f;
        private const float FhS1Top = -2.15f;
        private float[] _feyStucco;

        private const float CiHouseX = 231.2f;
        private const float CiHouseZ = -133.1f;
        private const float CiHouseYaw = 90f;
        private const float CiWalkX = 2.6f;
        private const float CiYardX = 1f;
        private const float CiDockRun = 14f;
        private const float CiDockHeadE = 290f;
        private const float CiHeadLen = 17f;
        private static readonly float[] CiBarnAt;
        private const string CiDockName = "Sailwind Farming (Coffee Island dock)";
        private const string CiPlace = "Coffee Island";
        /// <summary>
        /// CoffeeLine, GreenTeaLine and WhiteTeaLine are the consecutive values 21 to 23. TeaLine
        /// in the Sage Hills block is 18, and FfCoffeeFirst is 7.
        /// </summary>
        private const int FfCoffeeFirst = 7;
        private const int CoffeeLine = 21;
        private const int GreenTeaLine = 22;
        private const int WhiteTeaLine = 23;
        private Material _coffeeBerryMat;
        private Material _coffeeLeafMat;
        private DetailPrototype _coffeeStock;
        /// <summary>
        /// The four box counts are 30, 30, 18 and 14, which add up to 92.
        /// </summary>
        private const int BlackTeaBoxes = 30;
        private const int GreenTeaBoxes = 30;
        private const int WhiteTeaBoxes = 18;
        private const int CoffeeBoxes = 14;
        private const bool FfCoffeeOpen = true;
        private static readonly float[] Coffee3Pier;
        private const float Coffee3WalkN = 180.2f;
        /// <summary>
        /// CiPathHalf (0.6) pairs with CiPathFeather (0.9). Comparable pairs elsewhere are 0.7 and
        /// 1 for Lion's Fang, 1.1 and 1.2 for the abbey, and 1.3 and 1.2 for the Oasis roads.
        /// </summary>
        private const float CiPathOut = 1.4f;
        private const float CiPathHalf = 0.6f;
        private const float CiPathFeather = 0.9f;
        private MaleficEstate _cHouse;
        private MaleficEstate _cBarn;
        private ConfigEntry<bool> _coffeeSale;
        private Vector2 _ciStepsFoot;
        private GameObject _ciHouseGo;
        private GameObject _ciLampGo;
        private GameObject _ciExtras;
        private bool _ciBarnTried;
        private float _ciTry;
        private float _ciLampTry;
        private int _ciNotes;
        private int _ciSeen;
        private int _ciLampSeen;
        private TerrainData _ciPathTd;
        private GameObject _ciBushes;
        private const float FfSoilFeather = 0.8f;
        private const float FfCherryEvery = 2.5f;
        private TerrainData _ciCoffeeTd;

        private const string FireFishFarmKey = "SailwindFarming.firefish.farm";
        private const string FireFishFarmName = "Sailwind Farming (Fire Fish farm)";
        private const string FireFishIslandPath = "_shifting world/island 26 Lagoon Temple";
        private const string FireFishFrameName = "Sailwind Farming (Fire Fish frame)";
        private const string FireFishSceneryName = "island lagoon Temple scenery";
        private const int FireFishIsland = 26;
        /// <summary>
        /// RiceLine (20) sits between LogLine (19) and CoffeeLine (21). FireFishBig shares the
        /// value 2 with OasisBig and AnkhBig.
        /// </summary>
        private const int RiceLine = 20;
        private const int FireFishOrangeLine = 6;
        private const int FireFishBig = 2;
        private static readonly float[] FireFishYard;
        private static readonly float[] FireFishPad;
        /// <summary>
        /// FireFishCratePlaces and SageCratePlaces are Vector2[]. A Vector2 element cannot be null,
        /// so an element never assigned reads as (0, 0).
        /// </summary>
        private static readonly Vector2[] FireFishCratePlaces;
        private static readonly float[] FireFishR1;
        private static readonly float[] FireFishR2;
        private static readonly float[] FireFishR3;
        private static readonly float[] FireFishR4;
        private static readonly float[] FireFishO1;
        private static readonly float[] FireFishO2;
        private static readonly float[] FireFishO3;
        /// <summary>
        /// The text contains a literal newline (\n), so it shows as two lines in a text component
        /// that honours line breaks, as TextMesh does.
        /// </summary>
        private const string FireFishFlooded = "The sea floods this paddy.\nIt grows rice and nothing else.";
        private static readonly Plot[] FireFishPlots;
        private static readonly string[] FireFishBlurbs;
        private FarmSite _fireFishFarm;
        private Transform _fireFishFrame;
        private GameObject _fireFishScenery;
        private float _fireFishBuildTry;
        private int _fireFishNotes;
        private int _fireFishBuildSeen;
        private int[] _ffShownCrop;
        private bool[] _ffShownBare;
        private GameObject[] _ffFieldGo;
        private TerrainData _ffTd;
        private int[,] _ffRice0;
        private static readonly string[] FireFishSheet;
        private static readonly float[] FireFishSheetAt;
        private GameObject _ffWaterFor;
        private bool[] _ffDrained;
        private const float FfHill = 0.5f;
        private const float FfBeach = 0.3f;
        private const float FfBlend = 1.5f;
        /// <summary>
        /// 0.33333334 is how one third appears as a float. FfTallOver is exactly 0.
        /// </summary>
        private const float FfGrass = 0.33333334f;
        private const float FfTallOver = 0f;
        private static readonly float[] FfIsletBox;
        private static readonly string[] FfIsletTreesOut;
        private static readonly string[] FfIsletMoveNames;
        private static readonly float[][] FfIsletMoveTo;
        private const float FfTreeDry = 0.5f;
        private static readonly float[] FfIsletTop;
        /// <summary>
        /// _ffIsletTd, _ffIsletWas, _ffIsletX0 and _ffIsletZ0 repeat the abbey's set of a
        /// TerrainData, a float[,] and two ints. The Terrain itself is held separately in
        /// _ffIsletTerr.
        /// </summary>
        private TerrainData _ffIsletTd;
        private float[,] _ffIsletWas;
        private int _ffIsletX0;
        private int _ffIsletZ0;
        private Terrain _ffIsletTerr;
        private GameObject _ffIsletSceneryDone;
        private GameObject _ffIsletCopies;
        private int _ffIsletNotes;
        private int _ffIsletSeen;
        private float _ffIsletTry;
        private static readonly float[] FfTerrace;
        private const float FfTerraceY = 4f;
        /// <summary>
        /// FfTerraceRockN (205) lies 11 past FfTerraceMidN (194).
        /// </summary>
        private const float FfTerraceMidN = 194f;
        private const float FfTerraceFall = 0.025f;
        private const float FfTerraceEase = 4.5f;
        private const float FfTerraceRockN = 205f;
        private const string ShrineName = "Sailwind Farming (Fire Fish shrine inside)";
        private static readonly Vector3 ShCentre;
        private const float ShYaw = -20.8f;
        /// <summary>
        /// The shrine heights rise in this order: ShYard 7.58, ShLine 7.85, ShFloor 7.96, ShWall
        /// 7.99, ShSanct 8.41, ShNage0 9.3, ShNage1 9.54, ShDoorTop 10.3, ShCeil 10.6, ShWallTop
        /// 10.75 and ShRoofTop 28.5. ShSanct is 0.45 above ShFloor. Moving one value past a
        /// neighbour changes that order.
        /// </summary>
        private const float ShWall = 7.99f;
        private const float ShLine = 7.85f;
        private const float ShYard = 7.58f;
        private const float ShFloor = 7.96f;
        private const float ShSanct = 8.41f;
        private const float ShCeil = 10.6f;
        private const float ShDoorB = 1.43f;
        private const float ShDoorTop = 10.3f;
        private const float ShWallTop = 10.75f;
        private const float ShRoofTop = 28.5f;
        private const float ShNage0 = 9.3f;
        private const float ShNage1 = 9.54f;
        private ConfigEntry<bool> _shrineOn;
        private Transform _shrine;
        private float _shrineTry;
        private int _shrineNotes;
        private int _shrineSeen;

        private const float DoorS = 7f;
        /// <summary>
        /// DoorHalfW 0.635 gives a full width of 1.27. DoorHoleHalf (0.652) is 0.017 wider on each
        /// side.
        /// </summary>
        private const float DoorHalfW = 0.635f;
        private const float BackDoorH = 2.14f;
        /// <summary>
        /// The name contains "house 203", the same number as FortHouseIndex, but as a separate
        /// literal.
        /// </summary>
        private const string BackDoorName = "house 203 back door (Sailwind Farming)";
        private const float DoorHoleHalf = 0.652f;
        private static readonly Vector2[] DoorHole;
        private ConfigEntry<bool> _fortBackDoor;
        private Transform _doorFrame;
        private bool _doorIgnoring;
        private CharacterController _ignCC;
        private int _doorNotes;
        private BoxCollider _rainStop;
        private float _nextRainCheck;
        private int _rainSystems;
        /// <summary>
        /// An array held in a field keeps the length it was filled with. Rain objects created later
        /// are not in it, and destroyed ones remain as entries that read null through Unity's ==.
        /// </summary>
        private Rain[] _rainList;
        private float _rainListAt;
        /// <summary>
        /// PaveY (2.12) is 0.62 above HouseFloorY (1.5), which is in turn 0.1 above GardenLevel
        /// (1.4). KerbBelow 0.14, PathFlush 0.05, StripUp 0.015 and LaneEndBelow 0.025 are much
        /// smaller offsets.
        /// </summary>
        private const float PaveY = 2.12f;
        private const float KerbBelow = 0.14f;
        private const float PathFlush = 0.05f;
        private const float StripWide = 1.6f;
        private const float SkirtDown = 0.7f;
        private const float BlendRun = 8f;
        private const float PeriodM = 14.4f;
        /// <summary>
        /// StripHalf 0.175 gives a full width of 0.35, under a quarter of StripWide (1.6).
        /// </summary>
        private const float StripHalf = 0.175f;
        private const float StripUp = 0.015f;
        private const string CourtName = "Sailwind Farming (Fort courtyard)";
        private static readonly Vector2[] CourtOutline;
        private static readonly LaneEnd[] LaneEnds;
        private static readonly Vector2 SlabU;
        private static readonly Vector2 SlabV;
        private static readonly string[] CourtBushes;
        private static readonly string[] CourtLift;
        private Vector2[] _courtNow;
        private const float LaneEndBelow = 0.025f;
        private const int WallSideA = 59;
        private const float TrunkRoom = 0.1f;
        /// <summary>
        /// Measured in cells of LaneCell (0.5), LaneOpen (2.2) covers 4.4 cells and LaneNear (3.2)
        /// covers 6.4, so neither is a whole number of cells. _lane is the bool[,] with _laneX0 and
        /// _laneZ0 beside it.
        /// </summary>
        private const float LaneCell = 0.5f;
        private const float LaneOpen = 2.2f;
        private const float LaneNear = 3.2f;
        private bool[,] _lane;
        private float _laneX0;
        private float _laneZ0;
        private const float CourtGrassClear = 0.6f;
        /// <summary>
        /// GravelOut (0.85) exceeds GravelCore (0.55) by 0.3. GravelUp (0.025) equals LaneEndBelow.
        /// </summary>
        private const float GravelCore = 0.55f;
        private const float GravelOut = 0.85f;
        private const float GravelUp = 0.025f;
        private const float GravelBend = 1.4f;
        private static readonly Vector2[] GravelWay;
        private const string GravelName = "Sailwind Farming (gravel to the Fort house)";
        private Material _gravelMat;
        private ConfigEntry<bool> _clearCourt;
        private float _nextFloorScan;
        private int _floorLogged;
        private const float FloorStillFor = 1.5f;
        private const float FloorOnIt = 0.12f;
        private const string GardenKey = "SailwindFarming.fort.garden";
        private const string GardenName = "Sailwind Farming (Fort garden)";
        private const string FortSceneryName = "island 15 M (Fort) scenery";
        private const string FortIslandPath = "_shifting world/island 15 M (Fort)";
        private const string FortFrameName = "Sailwind Farming (Fort frame)";
        private const int FortIsland = 15;
        private const int FortHouseIndex = 203;
        private static readonly Vector3 FortTriggerAt;
        private static readonly float[] GardenAt;
        private const float GardenU1 = 12f;
        private const float GardenV1 = 12.85f;
        private const float GatePostU = -2.55f;
        private const float GardenLevel = 1.4f;
        private const float GardenFeather = 2f;
        private static readonly Vector2[] HouseFloor;
        private const float HouseFloorY = 1.5f;
        private static readonly Plot[] GardenPlots;
        private static readonly float[] GardenTentAt;
        private const float GardenTentScale = 0.97f;
        private const float TableU = -3.15f;
        private const float TableV = 4.55f;
        private static readonly Vector2[] GardenSlots;
        private static readonly PathLine[] FortPaths;
        private static readonly float[] StoneRows;
        private static readonly float[] FortDockAt;
        private static readonly Vector2[] YardOutline;
        private static readonly Vector2[] FortCourtyard;
        private static readonly float[] GrassStrip;
        private const float GateHalfPost = 0.42f;
        private FarmSite _gardenFarm;
        private Transform _fortFrame;
        private Transform _gardenFrame;
        private GameObject _fortScen;
        private float _fortBuildTry;
        private int _fortNotes;
        private int _fortTickNotes;
        private int _fortHouseWaits;
        private int _fortBuildSeen;
        private TerrainData _fortGroundDone;
        private SaveableObject _fortHouse;
        private float _fortHouseLook;
        private TerrainData _earlyCutDone;
        /// <summary>
        /// A List&lt;Vector2[]&gt; and each array in it are separate objects. Clearing the list
        /// does not touch arrays still referenced by other fields.
        /// </summary>
        private List<Vector2[]> _fortPathPts;
        private const float ToolsDepth = 1.4f;
        private int[] _gardenShownCrop;
        private bool[] _gardenShownBare;
        private GameObject[] _gardenFieldGo;
        private static readonly string[] FortWallsOut;
        private bool _lastFootRaised;

        /// <summary>
        /// As an internal const, PotNumber cannot change at run time and is visible to every type
        /// in the assembly. PlanterNumber in the last block is 32754, two higher.
        /// </summary>
        internal const int PotNumber = 32752;
        /// <summary>
        /// PotWater and PlWater are both 15 but are separate literals.
        /// </summary>
        private const float PotWater = 15f;
        private const int PotLifeDays = 30;
        private const int PotTreeEvery = 3;
        private static readonly int[] PotCrops;
        private static readonly int[] PotTrees;
        private GameObject _potTemplate;
        private bool _potFailed;
        private float _potKeep;
        private int _potNotes;
        private ConfigEntry<int> _potPrice;
        /// <summary>
        /// _potRepop and _plRepop are static bools, so one value covers every instance of the
        /// class.
        /// </summary>
        private static bool _potRepop;

        private const string GrcSceneryName = "island 1 A (gold rock) scenery";
        private const int GrcHouseIndex = 201;
        private static readonly Vector3 GrcLeftAt;
        private static readonly Vector3 GrcRightAt;
        private const float GrcMidScale = 0.618f;
        private const float GrcMidY = 3.205f;
        private const float GrcTurn = 6.9f;
        /// <summary>
        /// Gold Rock heights in order: GrcFloor 3.03, GrcMidY 3.205, GrcJoist 5.5, GrcDeck 5.69,
        /// GrcUp 5.7, GrcRightCeil 8.4 and GrcLeftCeil 8.95. GrcDeck is 0.01 below GrcUp.
        /// </summary>
        private const float GrcFloor = 3.03f;
        private const float GrcUp = 5.7f;
        private const float GrcJoist = 5.5f;
        private const float GrcLeftCeil = 8.95f;
        private const float GrcRightCeil = 8.4f;
        private const float GrcDeck = 5.69f;
        /// <summary>
        /// Each Lu bound lies just inside its Lg bound: -11.92 against -12, -3.96 against -3.87,
        /// -1.61 against -1.68 and 3.7 against 3.77. The margins are 0.08, 0.09, 0.07 and 0.07.
        /// </summary>
        private const float LgU0 = -12f;
        private const float LgU1 = -3.87f;
        private const float LgN0 = -1.68f;
        private const float LgN1 = 3.77f;
        private const float LuU0 = -11.92f;
        private const float LuU1 = -3.96f;
        private const float LuN0 = -1.61f;
        private const float LuN1 = 3.7f;
        /// <summary>
        /// The Ru bounds sit inside the Rg bounds the same way: 3.85 against 3.79, 8.18 against
        /// 8.23, -2.39 against -2.47 and 2.91 against 2.98. The margins are 0.06, 0.05, 0.08 and
        /// 0.07.
        /// </summary>
        private const float RgU0 = 3.79f;
        private const float RgU1 = 8.23f;
        private const float RgN0 = -2.47f;
        private const float RgN1 = 2.98f;
        private const float RuU0 = 3.85f;
        private const float RuU1 = 8.18f;
        private const float RuN0 = -2.39f;
        private const float RuN1 = 2.91f;
        private const float MidIn0 = -2.92f;
        private const float MidIn1 = 3.28f;
        /// <summary>
        /// PassLTop (5.3) and PassRTop (5.1) differ by 0.2. Pd1 (0.55 to 1.45) and Pd2 (-1.45 to
        /// -0.55) mirror each other about zero, each 0.9 wide, under PdTop 7.75.
        /// </summary>
        private const float PassLN0 = -1.35f;
        private const float PassLN1 = 2.5f;
        private const float PassLTop = 5.3f;
        private const float PassRN0 = -2.2f;
        private const float PassRN1 = 2.3f;
        private const float PassRTop = 5.1f;
        private const float Pd1N0 = 0.55f;
        private const float Pd1N1 = 1.45f;
        private const float Pd2N0 = -1.45f;
        private const float Pd2N1 = -0.55f;
        private const float PdTop = 7.75f;
        /// <summary>
        /// StU0 to StU1 is 1.015 wide. StFootN (2.62) to StTopN (-0.38) runs 3.0, about 0.231 for
        /// each of the 13 StRisers if split evenly. StWellN1 (2.37) stops 0.25 short of StFootN.
        /// </summary>
        private const float StU0 = -11.995f;
        private const float StU1 = -10.98f;
        private const float StFootN = 2.62f;
        private const float StTopN = -0.38f;
        private const float StWellN1 = 2.37f;
        private const int StRisers = 13;
        /// <summary>
        /// MidDoorU0 to MidDoorU1 is 1.45 wide (0.62 to 2.07), with its top at 4.99.
        /// </summary>
        private const float MidDoorU0 = 0.62f;
        private const float MidDoorU1 = 2.07f;
        private const float MidDoorTop = 4.99f;
        /// <summary>
        /// MainDoorC ± MainDoorHw spans -8.71 to -7.26 and SideDoorC ± SideDoorHw spans 5.573 to
        /// 6.393. From sill to spring, the main door rises 1.31 (3.08 to 4.39) and the side door
        /// 1.21 (2.98 to 4.19).
        /// </summary>
        private const float MainDoorC = -7.985f;
        private const float MainDoorHw = 0.725f;
        private const float MainDoorSill = 3.08f;
        private const float MainDoorSpring = 4.39f;
        private const float MainDoorN = 3.788f;
        private const float SideDoorC = 5.983f;
        private const float SideDoorHw = 0.41f;
        private const float SideDoorSill = 2.98f;
        private const float SideDoorSpring = 4.19f;
        private const float SideDoorN = 2.998f;
        private static readonly Vector2[] MainDoorArch;
        private static readonly Vector2[] SideDoorArch;
        private ConfigEntry<bool> _grcOn;
        private GameObject _grcScen;
        private GameObject _grcRoot;
        private Transform _grcF;
        private float _grcTry;
        private int _grcNotes;
        private int _grcTries;
        private int _grcIlSeen;
        private List<HTri> _grcSrc;
        private Material _grcPaint;
        private int _grcSrcGlass;
        private SaveableObject _grcHouse;
        private float _grcHouseLook;
        private List<HTri> _grcKnockMain;
        private List<HTri> _grcKnockSide;
        private Material _grcPaintNow;
        private const int GrcPiece = 7000;
        private TerrainData _grcGroundDone;
        /// <summary>
        /// Vector3 is a struct and cannot be null. _grcBoxSet is therefore the only field here that
        /// can tell an unset centre and size from a zero one.
        /// </summary>
        private BoxCollider _grcBox;
        private Vector3 _grcBoxC;
        private Vector3 _grcBoxS;
        private bool _grcBoxSet;
        private Transform _grcSign;
        /// <summary>
        /// _grcSignWas and _grcSignRotWas hold a position and rotation beside the _grcSignMoved
        /// flag. A default Quaternion is (0, 0, 0, 0), not the identity rotation.
        /// </summary>
        private Vector3 _grcSignWas;
        private Quaternion _grcSignRotWas;
        private bool _grcSignMoved;
        private bool _grcWorldOn;
        private int _grcWorldNotes;
        private SaveableObject _grcWorldFor;
        /// <summary>
        /// PlU0 to PlU1 spans 0.42 and PlY0 to PlY1 spans 0.15. These names share the Pl prefix
        /// with the tree-planter constants in the last block but are separate values.
        /// </summary>
        private const float PlU0 = 4.78f;
        private const float PlU1 = 5.2f;
        private const float PlY0 = 5.47f;
        private const float PlY1 = 5.62f;
        private const float PlCellA = 0.6f;
        private const float PlCellB = 0.26f;
        private const float MidWinSill = 3.62f;
        private const float MidWinC0 = 0.175f;
        private const float MidWinStep = 0.916f;
        private static readonly float[] MidWinRing;
        /// <summary>
        /// The eight GrcSrc constants run 0 to 7 in order, and GrcBalconyWin is also 7. Any array
        /// indexed by these constants needs at least eight elements.
        /// </summary>
        private const int GrcSrcInterior = 0;
        private const int GrcSrcPorch = 1;
        private const int GrcSrcShelfLF = 2;
        private const int GrcSrcShelfLB = 3;
        private const int GrcSrcShelfRF = 4;
        private const int GrcSrcShelfRS = 5;
        private const int GrcSrcLogs = 6;
        private const int GrcSrcAwning = 7;
        private static readonly string[] GrcSrcNames;
        private static readonly bool[] GrcSrcDrop;
        /// <summary>
        /// GrcPartTag (7100) is 100 above GrcPiece (7000).
        /// </summary>
        private const int GrcPartTag = 7100;
        /// <summary>
        /// MidWL (-2.9) and MidWR (3.25) lie just inside MidIn0 (-2.92) and MidIn1 (3.28), by 0.02
        /// and 0.03.
        /// </summary>
        private const float MidWL = -2.9f;
        private const float MidWR = 3.25f;
        private const float MidWB = -2.46f;
        private const float MidWF = 2.78f;
        private const float MidCeil = 5.64f;
        private static readonly float[][] GrcWinRings;
        private const int GrcBalconyWin = 7;
        /// <summary>
        /// PatU0 and PatU1 mirror each other at ±3.4. ShadeHalf (2) is declared beside ShadeY
        /// (7.83).
        /// </summary>
        private const float PatU0 = -3.4f;
        private const float PatU1 = 3.4f;
        private const float ShadeY = 7.83f;
        private const float ShadeHalf = 2f;
        private static readonly float[] GrcBedU;
        private const float GrcBedW = 1.74f;
        /// <summary>
        /// GrcBackN0 to GrcBackN1 spans 1.02 (-2.67 to -1.65) and GrcFrontN0 to GrcFrontN1 spans
        /// 0.97 (1.65 to 2.62). The inner ends mirror at ±1.65, but the outer ends do not.
        /// </summary>
        private const float GrcBackN0 = -2.67f;
        private const float GrcBackN1 = -1.65f;
        private const float GrcFrontN0 = 1.65f;
        private const float GrcFrontN1 = 2.62f;
        private const float GrcEdge = 0.05f;
        /// <summary>
        /// GrcEdgeTop (5.91) equals GrcSoil (5.86) plus GrcEdge (0.05), though all three are
        /// literals. GrcSoil stands 0.17 above GrcDeck (5.69).
        /// </summary>
        private const float GrcSoil = 5.86f;
        private const float GrcEdgeTop = 5.91f;
        private const float GrcTableU = -2.95f;
        private const float GrcTableN = -0.95f;
        private const float GrcToolsU = 1.9399999f;
        private const float GrcToolsN = 0.45f;
        private const int SaffronLine = 4;
        private const int BrownTobaccoLine = 10;
        private static readonly Plot[] GrcPlots;
        private const string GrcGardenKey = "SailwindFarming.grc.garden.2";
        private const string GrcOldGardenKey = "SailwindFarming.grc.garden";
        private const string GrcGardenName = "Sailwind Farming (Gold Rock City garden)";
        /// <summary>
        /// A ConfigEntry&lt;string&gt; accepts any text, including text that matches none of
        /// GrcShadeNames. String == is ordinal and case-sensitive, so "Red" and "red" differ.
        /// </summary>
        private ConfigEntry<string> _grcShade;
        private Material _grcCanvas;
        private FarmSite _grcFarm;
        private Transform _grcGarden;
        private Transform _grcTable;
        private int[] _grcShownCrop;
        private bool[] _grcShownBare;
        private GameObject[] _grcFieldGo;
        private Material _grcCrocusMat;
        private static readonly string[] GrcShadeNames;
        /// <summary>
        /// Color32 stores each channel as a byte from 0 to 255.
        /// </summary>
        private static readonly Color32[] GrcShadeColours;
        /// <summary>
        /// GrcLoadEpoch is internal static: one int for the whole class, readable and writable from
        /// any type in the assembly.
        /// </summary>
        internal static int GrcLoadEpoch;
        private static FieldInfo _combinedField;
        private int _groundNotes;
        /// <summary>
        /// KeptGiveUp (30) is fifteen times KeptSettle (2).
        /// </summary>
        private const float KeptSettle = 2f;
        private const float KeptGiveUp = 30f;
        private const float KeptUnder = 0.025f;
        private const float FortWallBand = 0.45f;
        /// <summary>
        /// _fortLi and _grcLi are BoatLocalItems references, each paired with a give-up flag,
        /// _fortKeptGaveUp and _grcKeptGaveUp.
        /// </summary>
        private BoatLocalItems _fortLi;
        private BoatLocalItems _grcLi;
        private bool _fortKeptGaveUp;
        private bool _grcKeptGaveUp;
        private int _keptNotes;

        private static readonly float[] KiciaBarnAt;
        private static readonly Vector2 KiciaBarnHouseAt;
        /// <summary>
        /// Both texts are lower-case phrases that read as the end of a sentence, so any text built
        /// around them has to supply its own beginning.
        /// </summary>
        private const string KiciaYardText = "on the stacking ground south of the awnings";
        private const string KiciaBarnText = "before the barn by the orange grove";
        private MaleficEstate _kBarn;
        private ConfigEntry<bool> _kiciaBarnSale;
        private bool _kiciaBarnTried;
        private int _kiciaBarnHideTries;
        private float _kiciaBarnHideAgain;
        private const string KiciaFarmKey = "SailwindFarming.kiciabay.farm";
        private const string KiciaFarmName = "Sailwind Farming (Kicia Bay farm)";
        private const string KiciaIslandPath = "_shifting world/island 27 Lagoon Shipyard";
        private const string KiciaFrameName = "Sailwind Farming (Kicia Bay frame)";
        private const string KiciaSceneryName = "island scenery Lagoon Shipyard";
        private const int KiciaIsland = 27;
        private const int LogLine = 19;
        private const int KiciaOrangeLine = 6;
        /// <summary>
        /// LogItem (205) and LumberItem (217) are ints, while KiciaGrownMark is a float, 7205.
        /// </summary>
        private const int LogItem = 205;
        private const int LumberItem = 217;
        private const int KiciaLumberSize = 2;
        private const float KiciaGrownMark = 7205f;
        private static readonly float[] KiciaYard;
        private static readonly float[] KiciaPad;
        /// <summary>
        /// KiciaPadHalfLong (6.69) and KiciaPadHalfWide (2.05) double to 13.38 by 4.1. The Tamarack
        /// pad uses 6.7 and 2.05, differing by 0.01 on the long half only.
        /// </summary>
        private const float KiciaPadHalfLong = 6.69f;
        private const float KiciaPadHalfWide = 2.05f;
        private static readonly float[] KiciaL1;
        private static readonly float[] KiciaL2;
        private static readonly float[] KiciaL3;
        private static readonly float[] KiciaO1;
        private static readonly float[] KiciaO2;
        private static readonly Plot[] KiciaPlots;
        private static readonly string[] KiciaBlurbs;
        private FarmSite _kiciaFarm;
        private Transform _kiciaFrame;
        private GameObject _kiciaScenery;
        private float _kiciaBuildTry;
        private int _kiciaNotes;
        private int _kiciaBuildSeen;
        private ConfigEntry<int> _kiciaLogDays;
        private ConfigEntry<int> _kiciaLumber;
        private ConfigEntry<int> _kiciaTendFee;
        private ConfigEntry<int> _kiciaSawFee;
        private ConfigEntry<bool> _kiciaSawOn;
        private static readonly Vector3 KiciaCrateSize;
        private const float KiciaHouseX = -163f;
        private const float KiciaHouseZ = 74.5f;
        private const float KiciaHouseYaw = 135f;
        private const float KhStilt = 0.45f;
        private const float KdW = 1.6f;
        private const float KdTop = -0.02f;
        private const float KdTh = 0.05f;
        private const float KdWalkW = 1.8f;
        /// <summary>
        /// KdDockLen (13) is twice KdDockRun (6.5), and KdWalkW (1.8) is 0.2 wider than KdW (1.6).
        /// </summary>
        private const float KdDockRun = 6.5f;
        private const float KdDockLen = 13f;
        private const float KdDockDeck = 2f;
        private const float KdYardRun = 3.6f;
        private const int KiciaGardenPlot = 5;
        private static readonly float[][] KiciaBeds;
        private MaleficEstate _kHouse;
        private ConfigEntry<bool> _kiciaSale;
        private GameObject _kiciaHouseGo;
        private GameObject _kiciaBedsGo;
        private float _kiciaHouseTry;
        private int _kiciaHouseNotes;
        private int _kiciaHouseSeen;
        private bool _kiciaBedsBare;
        private const string KiciaDockName = "Sailwind Farming (Kicia Bay house dock)";
        private Vector2 _japYardFoot;
        /// <summary>
        /// KiciaHouseName and LfHouseName end in " building", unlike the dock names.
        /// </summary>
        private const string KiciaHouseName = "Sailwind Farming (Kicia Bay house) building";
        private const float KhHX = 3.75f;
        private const float KhHZ = 3.6f;
        private const float KhNotchX = -1.3f;
        private const float KhNotchZ = -1.5f;
        private const float KhWT = 0.12f;
        /// <summary>
        /// KhPostHalf 0.075 gives a full 0.15, which is 0.03 more than KhWT (0.12).
        /// </summary>
        private const float KhPostHalf = 0.075f;
        private const float KhFloorUp = 0.6f;
        /// <summary>
        /// KhSillLo (-0.44) to KhSillHi (-0.16) spans 0.28. Above them come KhDado 0.68, KhWinSill
        /// 1, KhHead 2, KhCeil 2.5 and KhLoft 2.54. KhLoft equals KhPlateLo, and KhPlateHi is 0.2
        /// higher at 2.74.
        /// </summary>
        private const float KhSillLo = -0.44f;
        private const float KhSillHi = -0.16f;
        private const float KhDado = 0.68f;
        private const float KhWinSill = 1f;
        private const float KhHead = 2f;
        private const float KhKamoi = 0.07f;
        private const float KhCeil = 2.5f;
        private const float KhLoft = 2.54f;
        private const float KhJoist = 0.14f;
        private const float KhPlateLo = 2.54f;
        private const float KhPlateHi = 2.74f;
        private const float KhRidgeX = 0f;
        /// <summary>
        /// KhS2 (2.5) is twice KhS1 (1.25), and KhT1, KhT2 and KhT3 fall from 1 to 0.8 to 0.55.
        /// </summary>
        private const float KhS1 = 1.25f;
        private const float KhS2 = 2.5f;
        private const float KhT1 = 1f;
        private const float KhT2 = 0.8f;
        private const float KhT3 = 0.55f;
        private const float KhSkirtWall = 2.85f;
        private const float KhSkirtT = 0.25f;
        private const float KhLipT = 0.07f;
        private const float KhSkirtIn = 1.3f;
        private const float KhSkirtOut = 1.8f;
        private const float KhTip = 0.2f;
        private const float KhRidgeY = 5.7875f;
        private const float KhRake = 0.25f;
        private const float KhRoofIn = 0.35f;
        private const float KhLoftLow = 1f;
        private const float KhDeck = 0.045f;
        private const float KhDoorT = 0.035f;
        private const float KhSlideSpeed = 1f;
        /// <summary>
        /// The stair runs 2.9 from KhStairFootX (2.6) to KhStairTopX (-0.3) and spans 0.78 in Z
        /// (2.66 to 3.44). Split evenly over KhStairRisers (12), that is about 0.242 per riser.
        /// KhHatchX0 equals KhStairTopX, and KhHatchZ0 (2.63) starts 0.03 before KhStairZ0.
        /// </summary>
        private const float KhStairFootX = 2.6f;
        private const float KhStairTopX = -0.3f;
        private const float KhStairZ0 = 2.66f;
        private const float KhStairZ1 = 3.44f;
        private const int KhStairRisers = 12;
        private const float KhHatchX0 = -0.3f;
        private const float KhHatchX1 = 2.2f;
        private const float KhHatchZ0 = 2.63f;
        private const float KhRoundY = 1.45f;
        private const float KhRoundR = 0.5f;
        private static readonly float[] KhFrontPosts;
        private static readonly float[] KhBackPosts;
        private static readonly float[] KhSidePosts;
        private const float KhLeanPost = 1.2f;
        private static readonly float[] KhSquareWin;
        private const float KhGableWinY = 3.9f;
        private const float KhGableWinR = 0.45f;
        private static readonly float[] KhVent;
        /// <summary>
        /// The KhBay constants are the eight values 0 to 7. An int can hold values outside that
        /// set, so a switch over them needs a default branch.
        /// </summary>
        private const int KhBayDado = 0;
        private const int KhBayPlain = 1;
        private const int KhBaySlat = 2;
        private const int KhBaySlatDado = 3;
        private const int KhBayShoji = 4;
        private const int KhBayDoor = 5;
        private const int KhBayRound = 6;
        private const int KhBaySquare = 7;
        private const float KiTreeX = 11.6f;
        private const float KiTreeZ = 10.9f;
        private const float KiTreeScale = 1f;
        private const float KiTreeTurn = 140f;
        private const float KiMossScale = 1.5f;
        private static readonly float[][] KiMoss;
        private const float KiLampX = 0.25f;
        private const float KiLampZ = 1.75f;
        private GameObject _kiciaLampGo;
        private float _kiciaLampTry;
        private const float KiGrassLo = 0f;
        private const float KiGrassHi = 0.4f;
        private const float KiGrassFar = 21f;
        private const float KiGrassFade = 3.5f;
        private const int KiFernShare = 38;
        private static readonly float[] KiIsletBox;
        private TerrainData _kiciaIsletTd;
        private GameObject _kiciaTreeGo;
        private float _kiciaTreeTry;
        private int _kiciaIsletNotes;
        private int _kiciaTreeSeen;
        private int _kiciaLampSeen;
        /// <summary>
        /// KFlyR 1.2, KGearR 0.75, KSawSeconds 8 and KStroke 0.05 equal TsFlyR, TsGearR,
        /// TsSawSeconds and TsStroke in the Tamarack block. Each set is its own literals, so
        /// changing one set leaves the other unchanged. KFlyR is 1.6 times KGearR.
        /// </summary>
        private static readonly float[] KSawAt;
        private const float KSawYaw = 26f;
        private static readonly float[] KWheelAt;
        private static readonly float[] KFlyS;
        private const float KFlyR = 1.2f;
        private const float KGearR = 0.75f;
        private const float KSawSeconds = 8f;
        private const float KStroke = 0.05f;
        private static readonly Vector2 KMiddleAwning;
        private static readonly Vector2 KFencePanel;
        private bool _kiciaMillTried;
        private GameObject _kiciaMill;
        private KiciaSaw _kiciaSaw;
        private GameObject _kiciaCutFor;
        private int _kiciaHideTries;
        private float _kiciaHideAgain;

        private const string LfFarmKey = "SailwindFarming.lionsfang.farm";
        private const string LfFarmName = "Sailwind Farming (Lion's Fang grove)";
        private const string LfFrameName = "Sailwind Farming (Lion's Fang frame)";
        /// <summary>
        /// The path and LfSceneryName both have two spaces before "(lion fang)". An exact-name
        /// lookup fails if either spacing is changed alone.
        /// </summary>
        private const string LfIslandPath = "_shifting world/island 6 A  (lion fang)";
        private const string LfSceneryName = "island 6 A  (lion fang) scenery";
        private const string LfHouseName = "Sailwind Farming (Lion's Fang house) building";
        private const string LfDockName = "Sailwind Farming (Lion's Fang dock)";
        private const int LfIsland = 6;
        private const int LfGrovePlot = 0;
        private const float LfHouseX = 71f;
        private const float LfHouseZ = -36f;
        private const float LfHX = 2.6f;
        private const float LfHZ = 3.1f;
        private const float LfT = 0.3f;
        /// <summary>
        /// LfDeck (2.82) sits 0.2 above LfSlab (2.62), and LfLand (3.32) is 0.5 above LfDeck.
        /// LfPara (3.3) and LfParaHi (3.85) differ by 0.55.
        /// </summary>
        private const float LfSlab = 2.62f;
        private const float LfDeck = 2.82f;
        private const float LfPara = 3.3f;
        private const float LfParaHi = 3.85f;
        private const float LfLand = 3.32f;
        private const float LfDoorZ = -0.6f;
        /// <summary>
        /// LfDoorW 1 and LfDoorH 2.05 sit close to DoorW 1 and DoorH 2.1 in the lantern block, as
        /// separate literals.
        /// </summary>
        private const float LfDoorW = 1f;
        private const float LfDoorH = 2.05f;
        private static readonly float[] LfPalms;
        private static readonly float[] LfPathPts;
        private const float LfPathHalf = 0.7f;
        private const float LfPathFeather = 1f;
        /// <summary>
        /// LfDockX and LfDockZ (131.5, -62.5) differ from LfHouseX and LfHouseZ (71, -36) by 60.5
        /// in X and -26.5 in Z.
        /// </summary>
        private const float LfDockX = 131.5f;
        private const float LfDockZ = -62.5f;
        private const float LfDockLen = 14.5f;
        private const float LfDockDeck = 1.6f;
        private const float LfDockArmSouth = 11f;
        private static readonly Plot[] LfPlots;
        private FarmSite _lfFarm;
        private Transform _lfFrame;
        private Transform _lfRoot;
        private GameObject _lfHouseGo;
        private GameObject _lfScenery;
        private MaleficEstate _lfHouse;
        private ConfigEntry<bool> _lfSale;
        private ConfigEntry<bool> _lfOn;
        private float _lfBuildTry;
        private float _lfHouseTry;
        private int _lfNotes;
        private bool _lfPalmsDone;
        private bool _lfFailed;
        private int _lfIlSeen;
        private int _lfHouseSeen;
        private Transform _lfOldGroundOf;

        private bool _maleficDeckTried;
        private const float MaleficDeckY = 1.2f;
        private const float MaleficFrontDoorX = 1.99f;
        private static readonly float[] MaleficBarnAt;
        private static readonly float[] MaleficDockAt;
        private MaleficEstate _mHouse;
        private MaleficEstate _mBarn;
        private ConfigEntry<bool> _maleficSale;
        private bool _maleficBarnTried;
        private bool _maleficDockTried;
        private int _keptCrateNotes;
        private const string MaleficFarmKey = "SailwindFarming.malefic.farm";
        private const string MaleficFarmName = "Sailwind Farming (Mount Malefic farm)";
        private const string MaleficSceneryName = "island 17 M (mount malefic) scenery";
        private const string MaleficIslandPath = "_shifting world/island 17 M (Mount Malefic)";
        private const string MaleficFrameName = "Sailwind Farming (Mount Malefic frame)";
        private const int MaleficIsland = 17;
        private const float MaleficGrainIn = 0.8f;
        private static readonly float[] MaleficYard;
        private static readonly string[] MaleficYardTrees;
        private static readonly Vector2 MaleficYardTreeAt;
        private static readonly Plot[] MaleficPlots;
        private static readonly int[] MaleficSown;
        private static readonly string[] MaleficBlurbs;
        private FarmSite _maleficFarm;
        private Transform _maleficFrame;
        private GameObject _maleficScenery;
        private float _maleficBuildTry;
        private int _maleficNotes;
        private int _maleficBuildSeen;
        private int[] _maleficShownCrop;
        private bool[] _maleficShownBare;
        private GameObject[] _maleficFieldGo;
        private int[,] _maleficWheat;
        private TerrainData _maleficFieldsTd;
        private TerrainData _maleficPaintDone;
        private TerrainData _maleficPathsDone;
        private const float WayFeather = 0.8f;
        private const float WayFieldClear = 0.3f;
        private static readonly float[] MaleficHouseAt;
        private const float MaleficHouseYaw = -15f;
        private const float HouseHalf = 4f;
        /// <summary>
        /// HF3 (5.9) is twice HF2 (2.95). HouseHalf is 4, the same as FhX, FwX and TwX, and HWall
        /// (0.2) equals FhT and TwT.
        /// </summary>
        private const float HF2 = 2.95f;
        private const float HF3 = 5.9f;
        private const float HWall = 0.2f;
        private const float StairW = 0.95f;
        private const float StairRun = 4f;
        private static readonly Vector3 AFrontNormal;
        private static readonly string[] MaleficHouseTrees;
        private bool _maleficHouseTried;
        private float _maleficHouseTry;
        private GameObject _maleficHouseGo;
        private int _maleficHouseNotes;
        private int _maleficHouseTries;
        private int _maleficHouseSeen;
        private float _rainBoxTick;
        private int _rainBoxNotes;
        private const float SideWindowZ = 2.6f;
        private const float BackDoorX = 1.6f;
        private const float LeafHingeIn = 0.003f;

        /// <summary>
        /// MeadowGreens is a string[] and MeadowGreenShare a float[]; pairing them by index needs
        /// equal lengths.
        /// </summary>
        private static readonly string[] MeadowFlowers;
        private static readonly string[] MeadowGreens;
        private static readonly float[] MeadowGreenShare;
        private TerrainData _abMeadowFor;
        private TerrainData _feyMeadowFor;
        private static readonly float[] FeyOrchardBoxes;

        private const string OasisBarnName = "Sailwind Farming (Oasis barn)";
        private static readonly float[] OasisBarnAt;
        private ConfigEntry<bool> _barnSale;
        private ConfigEntry<int> _barnPrice;
        /// <summary>
        /// _barnNumber and _saveNumber are ConfigEntry&lt;int&gt;, while PotNumber and
        /// PlanterNumber are consts, so only the two config entries can change without a rebuild.
        /// </summary>
        private ConfigEntry<int> _barnNumber;
        private ConfigEntry<string> _barnSign;
        private GameObject _barnGo;
        private GameObject _oasisBarnGo;
        private GameObject _barnDoorSign;
        private SaveableObject _barnSave;
        private PurchasableBoat _barnBuy;
        private BoatLocalItems _barnItems;
        private bool _barnDead;
        private int _barnNotes;
        private float _barnItemTick;
        private float _barnTry;
        private int _barnIlSeen;
        private const string OasisFarmKey = "SailwindFarming.oasis.farm.2";
        private const string OasisOldKey = "SailwindFarming.oasis.farm";
        private const string OasisFarmName = "Sailwind Farming (Oasis farm)";
        private const string OasisSceneryName = "island 20 A (oasis) scenery";
        private const string OasisIslandPath = "_shifting world/island 20 A (Oasis)";
        private const string OasisFrameName = "Sailwind Farming (Oasis frame)";
        /// <summary>
        /// OasisTX and OasisTZ (361.3, 363.4) are literal coordinates with no island int beside
        /// them, unlike most site blocks.
        /// </summary>
        private const float OasisTX = 361.3f;
        private const float OasisTZ = 363.4f;
        private const int OasisBig = 2;
        private static readonly float[] OasisYard;
        private static readonly float[] OasisPad;
        private static readonly float[] OasisWell;
        /// <summary>
        /// FarmRunsOasisFields and FarmPaintsOasisRoads are public static fields, so any code, in
        /// this assembly or another, can read or overwrite them at any time, and one value covers
        /// the whole class.
        /// </summary>
        public static bool FarmRunsOasisFields;
        private static readonly float[] PlantRoad;
        /// <summary>
        /// PalmStep and RowGap are both 11 and RowOff is 4.8. As separate literals, PalmStep and
        /// RowGap stay equal only if both are edited together.
        /// </summary>
        private const float PalmStep = 11f;
        private const float RowGap = 11f;
        private const float RowOff = 4.8f;
        private static readonly Plot[] OasisPlots;
        private static readonly string[] OasisBlurbs;
        private Material _farmTimber;
        private Material _farmBoards;
        private Shader _farmSh;
        private Transform _oasisFrame;
        private GameObject _oasisScenery;
        private int _oasisNotes;
        private float _oasisBuildTry;
        private int _oasisIlSeen;
        private int[] _oasisShownCrop;
        private bool[] _oasisShownBare;
        private GameObject[] _oasisFieldGo;
        private int[,] _wheatTemplate;
        private TerrainData _fieldsTd;
        private TerrainData _strayDone;
        private bool _oasisPalmsDone;
        private ConfigEntry<bool> _oasisRoads;
        private ConfigEntry<bool> _oasisDock;
        private ConfigEntry<bool> _oasisFlatten;
        public static bool FarmPaintsOasisRoads;
        private static readonly float[] FlatZone;
        private static readonly float[] SmoothZone;
        private static readonly float[] JunctionAt;
        private TerrainData _oasisFlatDone;
        private const float FenceIn = 0.8f;
        private const float GrainIn = 1.7f;
        private const float FarmGate = 3f;
        private GameObject _oasisFences;
        private bool _oasisFencesTried;
        private GameObject _oasisWellCopy;
        private GameObject _oasisWellScen;
        private float _wellCheck;
        /// <summary>
        /// WellFloor (-1.9) plus WellOverFloor (0.35) gives -1.55. WellOpen 1.5, WellTuck 1.8 and
        /// WellCurb 0.8 are separate distances.
        /// </summary>
        private const float WellOpen = 1.5f;
        private const float WellTuck = 1.8f;
        private const float WellCurb = 0.8f;
        private const float WellFloor = -1.9f;
        private const float WellOverFloor = 0.35f;
        private const string WellWaterName = "well water (Sailwind Farming)";
        private static Material _wellWaterMat;
        private static readonly float[] OasisDockAt;
        private TerrainData _oasisPaintDone;
        /// <summary>
        /// OasisRoads is jagged, so each road's float[] can have its own length.
        /// </summary>
        private static readonly float[][] OasisRoads;
        private const float RoadHalf = 1.3f;
        private const float RoadFeather = 1.2f;
        private const float RoadTop = 0.8f;
        private static readonly float[] YardPad;
        private static readonly float[] CratePad;
        private static readonly float[] Meadow;
        private const float RoadStep = 2f;
        private const int ArmRoad = 3;
        private const int TownRoad = 8;
        private const byte ShellGloss = 0;

        private const float AkCarveR = 0.9f;
        private const float AkCarveA = 0.35f;
        private const float AkCarveF = 0.25f;
        private const float AkCarveYA = -1.55f;
        private const float AkCarvePush = 0.02f;
        private const int AkCarveK = 9;
        private static readonly float[] AkCarveStrips;
        private const string AnkhFarmKey = "SailwindFarming.oldankh.farm";
        private const string AnkhFarmName = "Sailwind Farming (Old Ankh coffee farm)";
        private const string AnkhFrameName = "Sailwind Farming (Old Ankh frame)";
        private const string AnkhIslandPath = "_shifting world/island 40 (coffee)";
        private const string AnkhSceneryName = "_island 40 scenery";
        private const int AnkhIsland = 40;
        private const int AnkhBig = 2;
        private static readonly float[] AnkhYard;
        private static readonly float[] AnkhCoffee1;
        private static readonly float[] AnkhCoffee2;
        private static readonly float[] AnkhCoffee3;
        private static readonly Plot[] AnkhPlots;
        private static readonly string[] AnkhBlurbs;
        private FarmSite _ankhFarm;
        private Transform _ankhFrame;
        private GameObject _ankhScenery;
        private float _ankhBuildTry;
        private int _ankhNotes;
        private int _ankhIlSeen;
        private ConfigEntry<bool> _ankhOn;
        private const float AnkhRowCap = 1000f;
        private TerrainData _ankhTd;
        /// <summary>
        /// _ankhBush0 with _ankhBushX0 and _ankhBushZ0 repeats the array-plus-two-offsets set used
        /// for the abbey and the Fire Fish islet.
        /// </summary>
        private int[,] _ankhBush0;
        private int _ankhBushX0;
        private int _ankhBushZ0;
        private int[] _ankhShownCrop;
        private bool[] _ankhShownBare;
        private Material _akGlassRoom;
        private Material _akGlassOuter;
        /// <summary>
        /// AkPaneA and AkPaneB are static readonly Vector4 structs. Neither can be reassigned, and
        /// writing to a component through the field is not allowed.
        /// </summary>
        private static readonly Vector4 AkPaneA;
        private static readonly Vector4 AkPaneB;
        private static readonly float[][] AkFrontWins;
        /// <summary>
        /// AkFrontWinSill (21.945) to AkFrontWinHead (22.998) is 1.053 tall, against 1.25 for
        /// AkWinSill (21.75) to AkWinHead (23).
        /// </summary>
        private const float AkFrontWinSill = 21.945f;
        private const float AkFrontWinHead = 22.998f;
        private ConfigEntry<bool> _akOn;
        private ConfigEntry<bool> _akSale;
        private ConfigEntry<int> _akPrice;
        private ConfigEntry<int> _akNumber;
        private MaleficEstate _akHouse;
        private const string AkRootName = "Sailwind Farming (Old Ankh cliff home)";
        private const string AkBundleFile = "cliffcut";
        /// <summary>
        /// Shader.Find looks a shader up by the slash-separated name declared inside the shader,
        /// not by the bundle file name in AkBundleFile. It returns null when no loaded shader has
        /// that name.
        /// </summary>
        private const string AkShaderName = "Alsatra/CliffCut";
        private const string AkHillName = "mtns";
        private static readonly Vector2 AkC0;
        private const float AkTurn = -15f;
        private static readonly Vector3 AkMove;
        private static readonly string[] AkCopyNames;
        private static readonly string[] AkHideNames;
        private const float AkProbeFrom = 40f;
        /// <summary>
        /// AkFloor (20.805) is 1.7504 above AkTavernFloor (19.0546). AkCeil (23.698) is 2.893 above
        /// AkFloor, and AkCeil2 (26.7) is 3.002 above AkCeil.
        /// </summary>
        private const float AkTavernFloor = 19.0546f;
        private const float AkProbeNorth = 4.5983f;
        private const float AkProbeEast = 4.383f;
        private const float AkProbeWest = 4.3978f;
        private const float AkFloor = 20.805f;
        private const float AkCeil = 23.698f;
        /// <summary>
        /// AkRW to AkRE spans 8.535 (1.55 to 10.085) and AkRS to AkRN spans 8.944 (-16.68 to
        /// -7.736). AkRS lies between AkFrontOut (-16.96) and AkFrontIn (-16.56), which are 0.4
        /// apart. AkInN (-7.73) is 0.006 above AkRN.
        /// </summary>
        private const float AkRW = 1.55f;
        private const float AkRE = 10.085f;
        private const float AkRS = -16.68f;
        private const float AkRN = -7.736f;
        private const float AkFrontOut = -16.96f;
        private const float AkFrontIn = -16.56f;
        /// <summary>
        /// The arch is 1.036 wide, from AkArchW 5.411 to AkArchE 6.447. Its midpoint, 5.929, equals
        /// AkFrontLeafE, a separate literal that does not follow if either edge moves. AkArchTop
        /// (23.35) is 0.348 below AkCeil.
        /// </summary>
        private const float AkArchW = 5.411f;
        private const float AkArchE = 6.447f;
        private const float AkArchTop = 23.35f;
        private const float AkFrontTop = 27.1f;
        private const float AkInE = 8.7655f;
        private const float AkInN = -7.73f;
        private const float AkHallS = -7.42f;
        private const float AkHallHalf = 1.3f;
        private const float AkHallTop = 23.4f;
        private static readonly Vector2 AkB;
        private static readonly Vector2 AkBR;
        private const float AkBRu = 5f;
        private const float AkBRt = 4.75f;
        private const float AkWallT = 0.3f;
        /// <summary>
        /// AkCutTop (24.4) is 0.05 under AkFacadeTop (24.45), and AkCutT (5.45) is 0.45 under
        /// AkFacadeHalf (5.9).
        /// </summary>
        private const float AkFacadeTop = 24.45f;
        private const float AkFacadeHalf = 5.9f;
        private const float AkCutTop = 24.4f;
        private const float AkCutT = 5.45f;
        private const float AkDeckOut = 3f;
        private static readonly float[] AkWindows;
        private const float AkWinW = 0.55f;
        private const float AkWinSill = 21.75f;
        private const float AkWinHead = 23f;
        private const float AkFrontLeafE = 5.929f;
        private const float AkFrontLeafN = -16.5f;
        private const float AkFrontLeafSx = 0.99f;
        private const float AkFrontLeafSy = 1.1f;
        private static readonly float[] AkLeafBox;
        private static readonly Vector3 AkD4Door;
        private static readonly Vector3 AkBarrel;
        private static readonly Vector3 AkLampPost;
        private static readonly Vector3 AkTavernArch;
        private static readonly float[] AkCutF1;
        private static readonly float[] AkCutF2;
        private static readonly float[] AkSlotBack;
        private static readonly float[] AkCutR1;
        private static readonly float[] AkStep;
        private const float AkRoadU0 = 0.001763f;
        private const float AkRoadU1 = 0.016484f;
        private const float AkRoadU2 = 0.734752f;
        private const float AkRoadV0 = -0.01653f;
        private const float AkRoadV1 = 0.0017997f;
        private const float AkRoadV2 = 0.357586f;
        private static readonly float[] AkCutPilaster;
        private static readonly float[][] AkSolids;
        private static readonly AkPatch AkWallP;
        private static readonly AkPatch AkFloorP;
        private static readonly AkPatch AkCeilP;
        private static readonly float[] AkLineSoffit;
        private static readonly float[] AkLineNW;
        private static readonly float[] AkLineSE;
        private static readonly float[] AkPostGround;
        private Transform _akRoot;
        private Transform _akS;
        private Transform _akHallT;
        private Transform _akBRT;
        private Transform _akIsland;
        private Vector3 _akOff;
        private AssetBundle _akBundle;
        private Shader _akShader;
        private bool _akNoShader;
        private Collider _akHillCol;
        private Renderer _akHillRen;
        private Material _akHillPaint;
        private float _akTry;
        private float _akScenTry;
        private int _akNotes;
        private int _akScenNotes;
        private int _akSaid;
        private bool _akGaveUp;
        /// <summary>
        /// _akWhy is a string beside the _akGaveUp flag. A string field starts as null, not as an
        /// empty string.
        /// </summary>
        private string _akWhy;
        private int _akIlSeen;
        private int _akScenSeen;
        private GameObject _akScenFor;
        private bool _akDoorsBuilt;
        private Material _akPlaster;
        private Material _akGlass;
        private Material _akIron;
        private Material _akLampGlass;
        /// <summary>
        /// _akIgnoring with _akIgnCC repeats the fort door's pairing of _doorIgnoring and _ignCC: a
        /// bool with a CharacterController.
        /// </summary>
        private bool _akIgnoring;
        private CharacterController _akIgnCC;
        private float _akLooseTick;
        private static readonly Vector2 AkU;
        private static readonly Vector2 AkT;
        private bool _akToldTownOff;
        private static readonly float[] AkPointedU;
        private static readonly float[] AkPointedF;
        private const float AkCeil2 = 26.7f;
        /// <summary>
        /// AkLoftTop (23.95) is 0.25 above AkLoftUnder (23.7), and AkEdgeBeam0 (-12.32) lies 0.24
        /// beyond AkLoftEdge (-12.08).
        /// </summary>
        private const float AkLoftTop = 23.95f;
        private const float AkLoftUnder = 23.7f;
        private const float AkLoftEdge = -12.08f;
        private const float AkEdgeBeam0 = -12.32f;
        private const float AkTallW0 = -15.42f;
        /// <summary>
        /// AkStairE0 to AkStairE1 is 0.8 wide. AkStairNose0 (-8.3) is 0.252 beyond AkStairFoot
        /// (-8.048), and there are 15 AkStairTreads.
        /// </summary>
        private const float AkStairE0 = 1.66f;
        private const float AkStairE1 = 2.46f;
        private const float AkStairFoot = -8.048f;
        private const float AkStairNose0 = -8.3f;
        private const int AkStairTreads = 15;
        private static readonly float[][] AkUpperWins;
        private static readonly Vector3 AkUpperO;
        private const float AkUpperSlope = 0.02573f;

        private ConfigEntry<bool> _pocketGuard;
        /// <summary>
        /// _pocketNotes is static while _pocketGuard is an instance ConfigEntry, so the count is
        /// shared by every instance of the class.
        /// </summary>
        private static int _pocketNotes;
        /// <summary>
        /// _fortPrice and _grcPrice each come with a bool set flag and a float look time, the same
        /// three-field shape for both sites.
        /// </summary>
        private ConfigEntry<int> _fortPrice;
        private bool _fortPriceSet;
        private float _fortPriceLook;
        private int _priceNotes;
        private ConfigEntry<int> _grcPrice;
        private bool _grcPriceSet;
        private float _grcPriceLook;

        /// <summary>
        /// _bookOpen is internal static: one value for the whole class, readable and writable from
        /// any type in the assembly.
        /// </summary>
        internal static bool _bookOpen;
        private Transform _bookAt;
        private GameObject _bookHolder;
        private TextMesh _bTitle;
        private TextMesh _bInfo;
        private TextMesh _bPage;
        private TextMesh _bGold;
        private Material[] _bMats;
        private int _bListPage;
        private int _bSel;
        private bool _bookBroken;
        private static readonly string[] GuideTitles;
        private bool _foodsArmed;
        private FarmSite _bookSite;
        /// <summary>
        /// Invoking a Func field while it is null throws NullReferenceException. This applies to
        /// _bookOnly, _bookOnlyNext and _fieldGround, so calls go through ?.Invoke or a null test.
        /// </summary>
        private Func<int, bool> _bookOnly;
        private Func<int, bool> _bookOnlyNext;
        private Material _offMat;

        private const string EstateName = "CalvoTix (estate)";
        private ConfigEntry<bool> _estate;
        private ConfigEntry<int> _price;
        private ConfigEntry<int> _saveNumber;
        private GameObject _estateGo;
        private SaveableObject _estateSave;
        private PurchasableBoat _estateSale;
        private BoatLocalItems _estateItems;
        private GameObject _sign;
        private bool _estateDead;
        private bool _saidEstate;
        private float _estateTick;
        private float _estateCrateTick;
        /// <summary>
        /// Instance is a single static slot. Reading it before anything assigns it gives null, and
        /// if two components of this class existed, the last one to assign it would win.
        /// </summary>
        internal static CalvoTixPlugin Instance;
        private static bool _saidPriceReport;
        /// <summary>
        /// _estateIslandWas and _estateBoughtWas keep whatever was last stored in them across
        /// frames until written again.
        /// </summary>
        private Transform _estateIslandWas;
        private bool _estateBoughtWas;
        private MeshCollider _estateFortVol;
        private static readonly int[] SisterNumbers;
        private GameObject _doorSign;

        private const string FarmName = "CalvoTix (farm)";
        /// <summary>
        /// FarmKey has two dot-separated segments, unlike the three-segment site keys and their
        /// ".2" successors.
        /// </summary>
        private const string FarmKey = "CalvoTix.farm";
        private static readonly float[] YardAt;
        private const float YardYaw = 270f;
        private const int PlainCrate = 29;
        private const int SeedCrate = 131;
        private const int CrateHealthMark = 1000;
        private const int SeedHealthMark = 2000;
        /// <summary>
        /// Across the class, the *Line constants take the values 4, 5, 6, 8, 9, 10, 11 and 13 to
        /// 25, each declared as its own literal in its own block. FireFishOrangeLine and
        /// KiciaOrangeLine share 6.
        /// </summary>
        private const int WineLine = 8;
        private const int WheatLine = 13;
        private const int CoconutLine = 14;
        private const int MaxStore = 2;
        private const int MaxFert = 3;
        private const int VinePlot = 15;
        private const int FieldCount = 11;
        private static readonly Plot[] SaffronPlots;
        private static readonly Line[] Lines;
        private const int CabbageLine = 15;
        private const int PeaLine = 16;
        private const int LimeLine = 17;
        /// <summary>
        /// ClimAll to ClimCoffee are the four values 0 to 3.
        /// </summary>
        private const int ClimAll = 0;
        private const int ClimHot = 1;
        private const int ClimCool = 2;
        private const int ClimCoffee = 3;
        private static readonly string[] SaffronBlurbs;
        private ConfigEntry<bool> _farm;
        /// <summary>
        /// A ConfigEntry&lt;int&gt; holds whatever integer the configuration file gives it, zero
        /// and negatives included, unless its definition carried an AcceptableValueRange.
        /// </summary>
        private ConfigEntry<int> _fieldPrice;
        private ConfigEntry<int> _growDays;
        private ConfigEntry<int> _yield;
        private ConfigEntry<int> _keepDays;
        private ConfigEntry<int> _seedPrice;
        private ConfigEntry<int> _seedChanges;
        private ConfigEntry<int> _seasonBonus;
        private ConfigEntry<int> _seasonPenalty;
        private ConfigEntry<int> _plantFee;
        private ConfigEntry<int> _fertFee;
        private int _seedNotes;
        private float _farmTick;
        private float _seedTick;
        private FarmSite _saffronFarm;
        private FarmSite _oasisFarm;
        private FarmSite _site;
        /// <summary>
        /// _climateYear is a ConfigEntry&lt;int&gt; with the _climateLooked flag beside it, and
        /// NoClimateYear is the const 92.
        /// </summary>
        private ConfigEntry<int> _climateYear;
        private bool _climateLooked;
        private const int NoClimateYear = 92;
        private bool _saidPlainCrate;
        /// <summary>
        /// A static Dictionary keyed by GameObject keeps its entries after their objects are
        /// destroyed. The keys then read null through Unity's ==, but the entries stay until
        /// removed.
        /// </summary>
        private static readonly Dictionary<GameObject, Vector3> _bubbleBase;
        private Material _paleBoard;
        private const int GoldCur = 3;
        private const int FoodCount = 30;
        private static int _foodCrate;
        /// <summary>
        /// The indexer of a Dictionary&lt;int, int&gt; throws KeyNotFoundException for a missing
        /// key, whereas TryGetValue returns false.
        /// </summary>
        private static readonly Dictionary<int, int> _foodOf;
        private static Material _seedLabelMat;
        private static readonly float[] CandleLabel;
        private static readonly float[] CandleLabelUV;
        /// <summary>
        /// HandInReach (10) lies between PlPlaceReach (3.5) and PlReach (25). LampNearReach is 20
        /// and MossReach 40.
        /// </summary>
        private const float HandInReach = 10f;
        private GoPointer[] _pointers;
        private float _pointerScan;
        private int _refusedId;
        /// <summary>
        /// HashSet&lt;int&gt;.Add on a value already present returns false and leaves the set
        /// unchanged.
        /// </summary>
        private static readonly HashSet<int> _tableSeeds;
        private int _swapped;
        private ConfigEntry<bool> _ivy;
        private ConfigEntry<bool> _wisteria;
        private ConfigEntry<bool> _saffron;
        private ConfigEntry<bool> _ivyWall;
        private ConfigEntry<bool> _arbour;
        private static GameObject _crocusProto;
        private const string VineName = "CalvoTix (vineyard)";
        private const string FenceName = "CalvoTix (fences)";
        private static readonly float[] RoadPts;
        private static readonly float[] GapPts;
        private static readonly float[] MidPts;
        private static readonly float[] EastPts;
        private static readonly float[] NorthPts;
        private static readonly float[] PortPts;
        private static readonly float[] ShorePts;
        private static readonly float[] WestLanePts;
        private static readonly float[] FigLanePts;
        private static readonly float[] YardLanePts;
        private static readonly float[] PlazaLanePts;
        private static readonly float[] Plaza;
        /// <summary>
        /// RoadGravelAbove (5.5) is 1.3 above RoadSandBelow (4.2).
        /// </summary>
        private const float RoadSandBelow = 4.2f;
        private const float RoadGravelAbove = 5.5f;
        private static readonly float[] RoadTrees;
        private static readonly float[][] VineBands;
        private const float RowPitch = 2.3f;
        private static readonly float[][] NewFences;
        private static readonly float[] TobaccoGates;
        private const float GateWidth = 2.6f;
        private ConfigEntry<bool> _road;
        private ConfigEntry<bool> _vineyard;
        private ConfigEntry<bool> _fences;
        /// <summary>
        /// _grassReach is the only float entry in this group; _road, _vineyard and _fences are
        /// bools.
        /// </summary>
        private ConfigEntry<float> _grassReach;
        private GameObject _vineGroup;
        private float _grassTick;
        private bool _fencesDone;
        private Terrain[] _terrs;
        private bool _grassNoted;
        private const string MarketName = "CalvoTix (market)";
        private static readonly float[] MarketAt;
        private const float MarketYaw = 350f;
        private const float Half = 3.3f;
        private const float Depth = 1.1f;
        private static readonly int[] TableWest;
        private static readonly int[] TableEast;
        private const int WineBarrel = 13;
        private const int WineBottle = 59;
        private const int Racks = 10;
        private ConfigEntry<bool> _market;
        private GameObject _marketGo;
        private ShopArea _marketArea;
        private Shopkeeper _marketKeeper;
        private bool _marketDone;
        private const string OrchardName = "CalvoTix (orchard)";
        private static readonly float[] Apples;
        private static readonly float[] Oranges;
        private static readonly float[] Figs;
        private static readonly Vector2[][] TobaccoFields;
        private static readonly float[] NewCypresses;
        private static readonly float[] GoneCypresses;
        private static readonly float[] Bananas;
        private static readonly Vector2[] BigField;
        private static readonly Vector2[] LowerField;
        private static readonly Vector2[][] SaffronFields;
        private ConfigEntry<bool> _fruitTrees;
        private ConfigEntry<bool> _garden;
        private GameObject _orchardGo;
        private Transform _fieldsRoot;
        private Shader _fieldShader;
        private Func<float, float, float> _fieldGround;
        /// <summary>
        /// DockX and DockZ differ from OX and OZ (223.1, 53.6) by 6.3 and 22.8. IslandPath names
        /// island 42, but no int constant 42 is declared with it.
        /// </summary>
        private const float OX = 223.1f;
        private const float OZ = 53.6f;
        private const float Yaw = 28f;
        private const string IslandPath = "_shifting world/island 42";
        private const string SceneryName = "island 42 scenery";
        private const string DockName = "CalvoTix (dock)";
        private const float DockX = 229.4f;
        private const float DockZ = 76.4f;
        private const float DockHeading = 46f;
        private const float DockLength = 20f;
        private const float DockDeck = 0.8f;
        private static readonly float[] WestPathPts;
        /// <summary>
        /// Each instance float from NX0 to WZ0 further down shares its name, minus the leading c,
        /// with one of these constants. cNX0 to cNX1 spans 23.6, and cAX (16.3) lies 1.7 beyond
        /// cNX1. cNZ0 to cNZ1 spans 11.1 and contains cAZ0 to cAZ1 (-5.5 to -1).
        /// </summary>
        private const float cNX0 = -9f;
        private const float cNX1 = 14.6f;
        private const float cAX = 16.3f;
        private const float cNZ0 = -8.8f;
        private const float cNZ1 = 2.3f;
        private const float cAZ0 = -5.5f;
        private const float cAZ1 = -1f;
        /// <summary>
        /// cTX0 to cTX1 spans 6.67 (-10.67 to -4) and cTZ0 to cTZ1 spans 5.87 (-0.8 to 5.07).
        /// </summary>
        private const float cTX0 = -10.67f;
        private const float cTX1 = -4f;
        private const float cTZ0 = -0.8f;
        private const float cTZ1 = 5.07f;
        private const float cPX1 = 1.4f;
        private const float cPZ1 = 10f;
        private const float cWX0 = -16.2f;
        private const float cWZ0 = -4f;
        private const float T = 0.55f;
        private const float DoorW = 1f;
        private const float DoorH = 2.1f;
        private const float Tread = 0.9f;
        private const float Para = 1.6f;
        /// <summary>
        /// ParaBase (0.8) is half of Para (1.6). Riser 0.25, Tread 0.9 and Headroom 2.35 are
        /// separate literals among them.
        /// </summary>
        private const float ParaBase = 0.8f;
        private const float Merlon = 1.2f;
        private const float Embr = 0.9f;
        private const float PEave = 2.7f;
        private const float Ledge = 0.5f;
        private const float Riser = 0.25f;
        private const float Headroom = 2.35f;
        private const float Overhang = 1.3f;
        private const float FrontDoorZ = 1.7f;
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _light;
        private ConfigEntry<bool> _nightOnly;
        private ConfigEntry<bool> _dock;
        private ConfigEntry<bool> _path;
        private ConfigEntry<bool> _well;
        private ConfigEntry<bool> _battery;
        private ConfigEntry<bool> _lightShadows;
        private ConfigEntry<float> _lightStrength;
        private ConfigEntry<float> _lift;
        private ConfigEntry<float> _size;
        private ConfigEntry<float> _storey;
        private ConfigEntry<float> _lightRange;
        private ConfigEntry<float> _beamTurn;
        private ConfigEntry<float> _beamFog;
        private ConfigEntry<int> _storeys;
        /// <summary>
        /// A ConfigEntry of an enum type is written to the file by member name. Renaming a
        /// LanternKind or TreeChoice member leaves existing files that hold the old name out of
        /// step with the code.
        /// </summary>
        private ConfigEntry<LanternKind> _kind;
        private Material _lampMat;
        private Light _lampLight;
        private ParticleSystem _fire;
        private GameObject _halo;
        private Vector3 _haloAt;
        private ParticleSystem _flame;
        private Light _haloLight;
        private LightHalo _haloLh;
        private Transform _beamPivot;
        private Material _beamMat;
        private Light[] _beamSpots;
        private ConfigEntry<float> _spotReach;
        private ConfigEntry<float> _spotStrength;
        private GameObject _flash;
        private Material _flashMat;
        private Vector3 _flashScale;
        /// <summary>
        /// _beamMesh follows the same rule as other meshes made at run time: it stays in memory
        /// until destroyed explicitly.
        /// </summary>
        private Mesh _beamMesh;
        private float _nextFogNote;
        private GameObject _group;
        private GameObject _dockGroup;
        private GameObject _scenery;
        private bool _built;
        private bool _saidWait;
        private bool _wellDone;
        private bool _saidLight;
        private float _nextTry;
        private int _ilSeen;
        private int _treeNotes;
        private ConfigEntry<TreeChoice> _treeChoice;
        private const int SfSteps = 7;
        private Shader _sfSh;
        private Material _sfTimber;
        private Material _sfBoards;
        private Material _sfStone;
        private Terrain _terr;
        private Transform _root;
        private Material _timber;
        private float S;
        private float H;
        /// <summary>
        /// These instance fields start at 0 in a new component, not at the matching c-prefixed
        /// constants, and hold those numbers only after code assigns them.
        /// </summary>
        private float NX0;
        private float NX1;
        private float AX;
        private float NZ0;
        private float NZ1;
        private float AZ0;
        private float AZ1;
        private float TX0;
        private float TX1;
        private float TZ0;
        private float TZ1;
        private float PX1;
        private float PZ1;
        private float WX0;
        private float WZ0;
        private float RF;
        private float TT;
        private float PRidge;
        private Vector3 _pathStart;
        private Vector3 _westStart;
        private Vector3 _partDoor;
        private float[] _roofDoor;
        private const float LampNear = 0.35f;
        private const float LampNearReach = 20f;
        private const float SpotAngle = 12f;
        private const float SpotDip = 4f;
        private const float OasisFlameScale = 0.36f;
        /// <summary>
        /// _worldBtnLayer is a static int that starts at 0, which is itself a valid Unity layer
        /// index, so an unset value cannot be told from layer 0.
        /// </summary>
        private static int _worldBtnLayer;
        /// <summary>
        /// Each Pier* table is a Rect[]. Rect is a struct, so the elements of a new array are zero
        /// rectangles, never null.
        /// </summary>
        private static readonly Rect[] PierATop;
        private static readonly Rect[] PierABottom;
        private static readonly Rect[] PierASide;
        private static readonly Rect[] PierAEnd;
        private static readonly Rect[] PierABeam;
        private static readonly Rect[] PierAPile;
        private static readonly Rect[] PierACap;
        private static readonly Rect[] PierETop;
        private static readonly Rect[] PierEBottom;
        private static readonly Rect[] PierESide;
        private static readonly Rect[] PierEEnd;
        private static readonly Rect[] PierEBase;
        private const float PierAPerM = 0.0067f;
        private const float PierEPerM = 0.0118f;
        /// <summary>
        /// _pierMats and _pierMatNoted use the default string comparer, so their keys are matched
        /// case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, Material> _pierMats;
        private static readonly HashSet<string> _pierMatNoted;
        private static readonly float[] WellAt;
        private const float TurnGoing = 0.25f;
        /// <summary>
        /// _textMats is keyed by Font objects, which hash by instance. A Font destroyed and loaded
        /// again is a new key, while the old entry stays until removed.
        /// </summary>
        private static readonly Dictionary<Font, Material> _textMats;
        private static bool _textHook;
        private static readonly Dictionary<string, Font> _fonts;
        private static Material _fortSoot;
        private static Material[] _fortSootMats;

        private const string SageFarmKey = "SailwindFarming.sagehills.farm";
        private const string SageFarmName = "Sailwind Farming (Sage Hills farm)";
        private const string SageIslandPath = "_shifting world/island 13 E (Sage Hills)";
        private const string SageFrameName = "Sailwind Farming (Sage Hills frame)";
        private const string SageSceneryName = "island 13 E (sage hills) scenery";
        private const int SageIsland = 13;
        private const int TeaLine = 18;
        private const int GreenTobaccoLine = 9;
        private static readonly float[] SageYard;
        private static readonly float[] SageKeepOut;
        private static readonly float[] SageBarnW;
        private static readonly float[] SageBarnE;
        private static readonly float[] SageF1;
        private static readonly float[] SageF2;
        private static readonly float[] SageF3;
        private static readonly float[] SageF4;
        private static readonly Plot[] SagePlots;
        private static readonly string[] SageBlurbs;
        private FarmSite _sageFarm;
        private Transform _sageFrame;
        private GameObject _sageScenery;
        private float _sageBuildTry;
        private int _sageNotes;
        private int _sageBuildSeen;
        private int _sageHouseSeen;
        private GameObject _sageCutFor;
        private bool _sageBarnsTried;
        private static readonly Vector2[] SageCratePlaces;
        private MaleficEstate _sHouse;
        private MaleficEstate _sBarnW;
        private MaleficEstate _sBarnE;
        private ConfigEntry<bool> _sageSale;
        private static readonly float[] SageTradeHouseAt;
        private GameObject _sageNotice;
        private int[] _sageShownCrop;
        private bool[] _sageShownBare;
        private GameObject[] _sageFieldGo;
        private Bounds[] _sageFieldBox;
        private const float SageLine = 1.05f;
        private const float SageTile = 24f;
        private TerrainData _sageTd;
        private int[,] _sageTea0;
        private bool[,] _sageRows;
        private static readonly float[] SageTeaSigns;
        private static readonly float[] SageHouseAt;
        private const float SageHouseFloor = 42.835f;
        private const float SageHouseYaw = 35.6f;
        /// <summary>
        /// SdX0 to SdX1 spans 8.04 and SdZ0 to SdZ1 spans 10.84. ShX0, ShX1 and ShZ share the Sh
        /// prefix with the Fire Fish shrine constants, though none of the names coincide.
        /// </summary>
        private const float SdX0 = -4.52f;
        private const float SdX1 = 3.52f;
        private const float SdZ0 = -5.57f;
        private const float SdZ1 = 5.27f;
        private const float ShX0 = -3f;
        private const float ShX1 = 2f;
        private const float ShZ = 4f;
        /// <summary>
        /// SfX0 to SfX1 (-2.32 to -1.12, 1.2 wide) lies inside SsX0 to SsX1 (-2.82 to -0.6, 2.22
        /// wide).
        /// </summary>
        private const float SsX0 = -2.82f;
        private const float SsX1 = -0.6f;
        private const float SdTop = -0.012f;
        private const float SfX0 = -2.32f;
        private const float SfX1 = -1.12f;
        private const float SfTop = 1.79f;
        private bool _sageHouseTried;
        private float _sageHouseTry;
        private float _sageHideAgain;
        private GameObject _sageHouseGo;
        private int _sageHouseTries;
        private int _sageHouseNotes;
        private int _sageHideTries;
        private GameObject _sageHoldGo;
        private float _sageHoldTry;
        private int _sageHoldSaid;
        /// <summary>
        /// SwY0 to SwY1 spans 0.96 (0.62 to 1.58), with SwInset at 0.1.
        /// </summary>
        private const float SwY0 = 0.62f;
        private const float SwY1 = 1.58f;
        private const float SwInset = 0.1f;
        /// <summary>
        /// A Harmony AccessTools.FieldRef delegate gives read and write access by reference to a
        /// private instance field. It is static here, so one delegate serves every instance, and
        /// calling it with a null instance throws.
        /// </summary>
        private static AccessTools.FieldRef<PickupableItemCollisionChecker, ShipItem> _touchItem;
        private static AccessTools.FieldRef<PickupableItemCollisionChecker, List<Collider>> _touchCols;

        private const string SnFarmKey = "SailwindFarming.senna.farm";
        private const string SnFarmName = "Sailwind Farming (Sen'na farm)";
        private const string SnFrameName = "Sailwind Farming (Sen'na frame)";
        private const string SnIslandPath = "_shifting world/island 28 Lagoon Senna";
        private const string SnSceneryName = "island scenery Lagoon Senna";
        /// <summary>
        /// SnCatKey ends in ".catalogue" rather than ".farm", and _catSite is a second FarmSite
        /// beside _snFarm.
        /// </summary>
        private const string SnCatKey = "SailwindFarming.senna.catalogue";
        private const int SnIsland = 28;
        private const int FieldMushroomLine = 24;
        private const int CaveMushroomLine = 25;
        private const int BlueTobaccoLine = 11;
        private static readonly float[] SnYard;
        private static readonly float[] SnPad;
        private static readonly float[] SnM1;
        private static readonly float[] SnM2;
        private static readonly float[] SnM3;
        private static readonly float[] SnM4;
        private static readonly float[] SnB1;
        private static readonly float[] SnB2;
        private static readonly Plot[] SnPlots;
        private static readonly string[] SnBlurbs;
        private FarmSite _snFarm;
        private FarmSite _catSite;
        private Transform _snFrame;
        private GameObject _snScenery;
        private float _snBuildTry;
        private int _snNotes;
        private int _snBuildSeen;
        private ConfigEntry<int> _catLimit;
        private ConfigEntry<bool> _snOn;
        private int[] _snShownCrop;
        private bool[] _snShownBare;
        /// <summary>
        /// The five game-object names follow the "senna_house (n)" shape with n = 11, 12, 15, 4 and
        /// 18. Exact-name lookups need the space before the bracket.
        /// </summary>
        private const string SnTwinGame = "senna_house (11)";
        private const string SnTwinGameB = "senna_house (12)";
        private const string SnBarnGame = "senna_house (15)";
        private const string SnTwoGame = "senna_house (4)";
        private const string SnTwoUpper = "senna_house (18)";
        private const string SnTwinName = "Sailwind Farming (Sen'na hut house)";
        private const string SnStoreName = "Sailwind Farming (Sen'na storage hut)";
        private static readonly Vector2 SnH8;
        private static readonly Vector2 SnH9;
        private static readonly Vector2 SnH15;
        private const float SnTwinFloor = 0.795f;
        private const float SnToH9 = 355.95f;
        private const float SnPiv = 0.025f;
        private const float SnLift = 0.085f;
        /// <summary>
        /// SnLinR (2.87), SnRoomR (2.91) and SnWallR (2.945) rise in steps of 0.04 and 0.035.
        /// </summary>
        private const float SnRoomR = 2.91f;
        private const float SnLinR = 2.87f;
        private const float SnWallR = 2.945f;
        private const float SnLoftK = 0.9f;
        private const float SnLeafY = -3.3051f;
        private const float SnTunnelW = 0.51f;
        /// <summary>
        /// SnSpring (1.25) is 0.175 above SnPostSpring (1.075), and SnPostApex (1.805) is 0.09
        /// above SnRevealApex (1.715).
        /// </summary>
        private const float SnSpring = 1.25f;
        private const float SnArchR = 1f;
        private const float SnArchC = 0.92f;
        private const float SnHallHalf = 1.84f;
        private const float SnWinR = 0.34f;
        private static readonly float[] SnShell;
        private static readonly float[] SnSoffit;
        private static readonly float[] SnWallRings;
        private static readonly float[] SnDiscRings;
        /// <summary>
        /// SnStairSweep (85) spread over SnSteps (13) comes to about 6.54 per step if split evenly.
        /// </summary>
        private const float SnStairFrom = 29.05f;
        private const float SnStairSweep = 85f;
        private const float SnStairRi = 1.85f;
        private const float SnTread = 0.055f;
        private const int SnSteps = 13;
        private MaleficEstate _snHouse;
        private MaleficEstate _snStore;
        private ConfigEntry<bool> _snHouseSale;
        private int _snHomeSeen;
        private GameObject _snTwinGo;
        private GameObject _snStoreGo;
        private GameObject _snCutFor;
        private float _snHomeTry;
        private int _snHomeNotes;
        private Material _snGlassMat;
        private Material _snPlankMat;
        private Material _snDarkWood;
        private Material _snLightWood;
        /// <summary>
        /// _snPlank is a Rect and cannot be null, so _snHavePlank is the field that can mark it
        /// unset.
        /// </summary>
        private Rect _snPlank;
        private bool _snPlankAlongU;
        private bool _snHavePlank;
        private SnSite _snSite;
        private Material _snBoards;
        private bool _snBoardsTried;
        private const float SnPostSpring = 1.075f;
        private const float SnPostApex = 1.805f;
        private const float SnRevealApex = 1.715f;

        private const string TkFarmName = "Sailwind Farming (Tamarack timber yard)";
        private const string TkFrameName = "Sailwind Farming (Tamarack frame)";
        /// <summary>
        /// This string equals the GUID of the second soft dependency declared on the class, written
        /// as a separate literal, so editing one does not update the other.
        /// </summary>
        private const string TkMartelloGuid = "com.alsatra.sailwind.martellotower";
        private const string TkCampSection = "Tamarack camp";
        private const float TkTableZ = -2.9f;
        private const float TkFloor = 0.06f;
        private static readonly float[] TkPadAt;
        private const float TkPadHalfLong = 6.7f;
        private const float TkPadHalfWide = 2.05f;
        private static readonly float[] TkL1;
        private static readonly float[] TkL2;
        private static readonly float[] TkL3;
        private static readonly float[] TkL4;
        private static readonly float[] TkL5;
        private static readonly Plot[] TkPlots;
        private static readonly string[] TkBlurbs;
        private FarmSite _tkFarm;
        private Transform _tkFrame;
        private float _tkBuildTry;
        private float _tkManagerTry;
        private int _tkNotes;
        private int _tkManagerTries;
        private int _tkBuildSeen;
        private int _tkManagerSeen;
        private ConfigEntry<bool> _tkOn;
        /// <summary>
        /// System.Version compares Major, Minor, Build and Revision in that order. A missing
        /// component counts as -1, so "1.2" ranks below "1.2.0".
        /// </summary>
        private static readonly System.Version TkApiMin;
        private static readonly float[] TsMillBox;
        private static readonly Rect TsClearSpot;
        private const float TsSawE = 22f;
        private const float TsSawN = 17.5f;
        private const int TsCoin = 2;
        private const float TsSawSeconds = 8f;
        private const float TsStroke = 0.05f;
        private const float TsFlyR = 1.2f;
        private const float TsGearR = 0.75f;
        private static readonly float[] TsFlyS;
        private ConfigEntry<int> _tsLumber;
        private ConfigEntry<int> _tsSawFee;
        private bool _tsHooked;
        private TamarackSaw _tsSaw;
        private Transform _tsPad;
        private Transform _tsCamp;
        private Transform _tsRoot;
        private Material _tsOak;
        private Material _tsFir;
        private Material _tsWeather;
        private Material _tsBark;
        private Material _tsEnd;
        private Material _tsIron;
        /// <summary>
        /// _tsPit is a Vector3 and cannot be null, so _tsPitOk is what can tell a stored value from
        /// an unset one.
        /// </summary>
        private bool _tsPitOk;
        private Vector3 _tsPit;
        /// <summary>
        /// The five static _tsEo fields hold one reflection lookup for the whole class: three bool
        /// flags, a MethodInfo and a FieldInfo. MethodInfo.Invoke wraps an exception thrown by the
        /// target in TargetInvocationException, with the original on InnerException.
        /// </summary>
        private const string TsEoGuid = "Tidewright.EconomyOverhaul";
        private static bool _tsEoLooked;
        private static bool _tsEoHere;
        private static bool _tsEoWarned;
        private static MethodInfo _tsEoFind;
        private static FieldInfo _tsEoLoan;

        /// <summary>
        /// This name uses the plugin's display name from the BepInPlugin attribute as its prefix,
        /// unlike the other created-object names.
        /// </summary>
        private const string MossName = "Merchant Landholdings (Spanish moss)";
        private const float MossReach = 40f;
        private const float MossClear = 2.4f;
        private const float MossLonger = 1.6f;
        private static readonly string[] MossTrees;
        private ConfigEntry<bool> _mossOn;
        private float _mossLook;
        private Material _mossMat;
        private int _mossNotes;
        /// <summary>
        /// _mossTrees is an int while MossTrees is a string[]. C# names are case-sensitive, so the
        /// two differ only by the underscore and the case of the first letter.
        /// </summary>
        private int _mossTrees;
        /// <summary>
        /// Reading a Vector4 from this dictionary returns a copy, so changing that copy's fields
        /// does not alter the stored entry.
        /// </summary>
        private static readonly Dictionary<int, Vector4> _bldPlace;

        internal const int PlanterNumber = 32754;
        /// <summary>
        /// PlOut, PlIndoors and PlAboard are 0, 1 and 2.
        /// </summary>
        private const int PlOut = 0;
        private const int PlIndoors = 1;
        private const int PlAboard = 2;
        private const float PlGrow = 1.07f;
        private const float PlLoose = 0.1391f;
        private const float PlSmall = 0.1177f;
        /// <summary>
        /// PlMin (0.1498) to PlMax (0.4066) brackets PlOld (0.18) and PlClear (0.25). PlLoose
        /// (0.1391) and PlSmall (0.1177) both fall below PlMin.
        /// </summary>
        private const float PlMin = 0.1498f;
        private const float PlMax = 0.40660003f;
        private const float PlOld = 0.18f;
        private const float PlClear = 0.25f;
        private const float PlReach = 25f;
        private const float PlWater = 15f;
        private const float PlHX = 2.5f;
        private const float PlHZ = 3.68f;
        private const float PlHH = 2.07f;
        private const float PlHE = 1.44f;
        private const float PlHIn = 1.6f;
        private static readonly PlKind[] PlKinds;
        private GameObject _plTemplate;
        private bool _plFailed;
        private float _plKeep;
        private int _plNotes;
        private ConfigEntry<int> _plPrice;
        private ConfigEntry<int> _plRipe;
        private ConfigEntry<int> _plOutFruit;
        private ConfigEntry<int> _plInFruit;
        private static bool _plRepop;
        /// <summary>
        /// Three static FieldRef delegates reach private fields of GoPointer by reference; each
        /// must be given a non-null GoPointer.
        /// </summary>
        private static AccessTools.FieldRef<GoPointer, GoPointerButton> _gpPointed;
        private static AccessTools.FieldRef<GoPointer, float> _gpDist;
        private static AccessTools.FieldRef<GoPointer, Ray> _gpRay;
        /// <summary>
        /// _plGameUnit and _plOwnUnit are static meshes shared class-wide. They stay in memory
        /// until destroyed explicitly and read null through Unity's == once destroyed.
        /// </summary>
        private static Mesh _plGameUnit;
        private static Mesh _plOwnUnit;
        private static Material _plGameMat;
        private static int _plLookVer;
        private float _plLookNext;
        private Material[] _plOwnMats;
        private FarmSite _chooserSite;
        private TreePlanter _choosing;
        private bool _chooseSmall;
        private int _choosePlace;
        private string _chooseWhere;
        private static readonly Dictionary<string, PlGame> _plGame;
        /// <summary>
        /// _plGameHolder is a static GameObject reference. It outlives the scene holding its
        /// object, so after that object is destroyed the field reads null through Unity's ==.
        /// </summary>
        private static GameObject _plGameHolder;
        private static float _plGameNext;
        private static int _plGameTries;
        private static string _plStillSaid;
        /// <summary>
        /// _plHeldP and _plHeldFrame are internal static: one TreePlanter and one int for the whole
        /// class, writable from any type in the assembly.
        /// </summary>
        internal static TreePlanter _plHeldP;
        internal static int _plHeldFrame;
        private static bool _plGreen;
        private TreePlanter _plPlaceFor;
        private TreePlanter _plLastHeld;
        private float _plPlaceNext;
        private int _plPlaceNotes;
        private GameObject _plGhost;
        private Material _plGhostMat;
        private Mesh _plGhostSrc;
        private Mesh _plGhostMesh;
        private bool _plGhostHave;
        /// <summary>
        /// _plGhostLocal and the two Color fields are structs that start at zero. Color's default
        /// is (0, 0, 0, 0), transparent black, so _plGhostHave is the field that can mark the ghost
        /// data as set.
        /// </summary>
        private Vector3 _plGhostLocal;
        private Color _plGhostCol;
        private Color _plGhostWant;
        private GameObject _plScroll;
        private TextMesh _plScrollText;
        private Material _plScrollTextMat;
        private Font _plScrollFont;
        /// <summary>
        /// PlGreenCol and PlRedCol are static readonly Colors; every read yields a copy, so code
        /// cannot recolour them through the field.
        /// </summary>
        private static readonly Color PlGreenCol;
        private static readonly Color PlRedCol;
        /// <summary>
        /// The text names "the use key" rather than a particular key binding.
        /// </summary>
        private const string PlChooseWords = "Press the use key to choose a place for the planter";
        /// <summary>
        /// PlPlaceReach (3.5) is a seventh of PlReach (25) or less.
        /// </summary>
        private const float PlPlaceReach = 3.5f;
    }
}
