/*
 * Sets the starting state of the plugin's instance fields, one group per field-name prefix such as
 * _ab, _ch, _fey, _k or _ts. Every collection and array here is built with the instance and marked
 * readonly, so code that resets a group has to clear or refill it in place rather than assign a
 * new one. Scalar fields start at marker values instead: -1, -2 or -9 for integers, -1f or NaN for
 * floats, and the literal "none" for some strings. Fixed arrays have three, six or FieldCount
 * slots.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        private readonly Dictionary<string, Texture2D> _abMuted = new Dictionary<string, Texture2D>();
        private readonly List<Mesh> _abCut = new List<Mesh>();
        private readonly List<KeyValuePair<Renderer, string>> _abGameMatWait = new List<KeyValuePair<Renderer, string>>();
        /// <summary>
        /// Each entry pairs a Vector2Int with a float[,,], which is the array shape Unity's
        /// TerrainData.GetAlphamaps returns and SetAlphamaps takes.
        /// </summary>
        private readonly List<KeyValuePair<Vector2Int, float[,,]>> _abWasA = new List<KeyValuePair<Vector2Int, float[,,]>>();
        /// <summary>
        /// The three bed arrays below run in parallel with three slots each. Reference slots start
        /// null and the float slots start at 0 until something fills them.
        /// </summary>
        private readonly Transform[] _abBedT = new Transform[3];
        private readonly float[] _abBedTop = new float[3];
        /// <summary>
        /// All three slots start at -9 rather than the -1 or -2 used by other int markers in this
        /// class.
        /// </summary>
        private readonly int[] _abBedShown = new int[] { -9, -9, -9 };
        private readonly GameObject[] _abBedCropGo = new GameObject[3];
        private readonly Dictionary<string, Material> _abLook = new Dictionary<string, Material>();
        private float _abPlaySince = -1f;
        private readonly Dictionary<int, GameObject> _chFieldGo = new Dictionary<int, GameObject>();
        /// <summary>
        /// NaN never compares equal to anything, itself included, so any test for "not yet set" on
        /// this field (and on _feyBarnWasFloor, _akHallDoorX and _oasisDockRoot) has to use
        /// float.IsNaN rather than ==.
        /// </summary>
        private float _chHy = float.NaN;
        private readonly TextMesh[] _chPlotSigns = new TextMesh[3];
        private float _chPlaySince = -1f;
        private readonly Dictionary<Mesh, MeshFilter> _chCut = new Dictionary<Mesh, MeshFilter>();
        private readonly List<List<SnPv>> _chFrameL = new List<List<SnPv>>();
        private readonly List<List<SnPv>> _chLeafL = new List<List<SnPv>>();
        private readonly List<List<SnPv>> _chWinG = new List<List<SnPv>>();
        private readonly List<List<SnPv>> _chWinU = new List<List<SnPv>>();
        private readonly List<Mesh> _chHid = new List<Mesh>();
        private readonly List<KeyValuePair<FarmSite, int>> _plannerList = new List<KeyValuePair<FarmSite, int>>();
        private string _obCloseName = "";
        private string _obCloseParent = "";
        private readonly List<Mesh> _feyCut = new List<Mesh>();
        private float _feyPlaySince = -1f;
        private float _feyBarnWasFloor = float.NaN;
        /// <summary>
        /// _feyWheatLayer, _maleficWheatLayer, _oasisWheatLayer and _kiciaBedsCrop start at -2,
        /// while _ffRiceLayer, _ankhBushLayer, _crocusLayer, _sandLayer, _gravelLayer, _soilLayer
        /// and _sageTeaLayer start at -1. A change must keep each field's own marker.
        /// </summary>
        private int _feyWheatLayer = -2;
        private int _feyHoldFrame = -1;
        private string _feyRockFrom = "";
        private string _coffeeStockFrom = "";
        private int _ffRiceLayer = -1;
        private readonly List<Mesh> _ffIsletCut = new List<Mesh>();
        private readonly List<Mesh> _shrineCut = new List<Mesh>();
        private readonly List<Collider> _houseCols = new List<Collider>();
        private readonly List<Join> _joins = new List<Join>();
        /// <summary>
        /// The default is the string "none", not null, so plain string comparisons on
        /// _gravelShader, _potDonor and _plDonor work before anything assigns them.
        /// </summary>
        private string _gravelShader = "none";
        private readonly Dictionary<ItemRigidbody, FloorHold> _floorHolds = new Dictionary<ItemRigidbody, FloorHold>();
        private readonly List<Mesh> _fortCutMeshes = new List<Mesh>();
        private int _earlyCutFrame = -1;
        private readonly TextMesh[] _plotSigns = new TextMesh[3];
        private readonly List<FortWin> _fortWins = new List<FortWin>();
        private readonly List<FortWin> _fortWinsGround = new List<FortWin>();
        private readonly List<Bounds> _shutterKeepOut = new List<Bounds>();
        private string _potDonor = "none";
        private readonly List<Mesh> _grcCut = new List<Mesh>();
        private readonly List<Collider> _grcAdded = new List<Collider>();
        private readonly List<Renderer> _grcOffR = new List<Renderer>();
        private readonly List<Collider> _grcOffC = new List<Collider>();
        private readonly TextMesh[] _grcSigns = new TextMesh[3];
        private readonly List<GroundChange> _grounds = new List<GroundChange>();
        /// <summary>
        /// As a HashSet, this collection ignores a second add of the same Mesh, unlike the
        /// List&lt;Mesh&gt; cut lists, which keep duplicates.
        /// </summary>
        private readonly HashSet<Mesh> _groundMeshes = new HashSet<Mesh>();
        private float _fortKeptWaitSince = -1f;
        private float _grcKeptWaitSince = -1f;
        private readonly Dictionary<string, string> _keptWaitSaid = new Dictionary<string, string>();
        private readonly Dictionary<BoatLocalItems, float> _keptStood = new Dictionary<BoatLocalItems, float>();
        /// <summary>
        /// The item numbers 205 and 217 are repeated as _tsLogItem and _tsLumItem. These are
        /// separate fields, so changing one pair leaves the other pair as it is.
        /// </summary>
        private int _kLogItem = 205;
        private int _kLumItem = 217;
        /// <summary>
        /// The largest component is the third, for example 5.11 here and 3.5 for _kLumSize, so both
        /// sizes are longest along local z.
        /// </summary>
        private Vector3 _kLogSize = new Vector3(1.06f, 0.75f, 5.11f);
        private Vector3 _kLumSize = new Vector3(0.69f, 0.43f, 3.5f);
        private float _kLogLift = 0.4f;
        private float _kLumLift = 0.36f;
        /// <summary>
        /// LookRotation(up, forward) turns local z to world up and local y to world forward. Its
        /// inverse does the reverse, so _kLumLay * Vector3.up gives Vector3.forward and _kLumLay *
        /// Vector3.forward gives Vector3.up, with x flipped to -x because the turn is 180 degrees
        /// about the axis between y and z.
        /// </summary>
        private Quaternion _kLumLay = Quaternion.Inverse(Quaternion.LookRotation(Vector3.up, Vector3.forward));
        private float _kiciaPlaySince = -1f;
        private int _kiciaBedsCrop = -2;
        private readonly List<Mesh> _kiciaCut = new List<Mesh>();
        private float _lfPlaySince = -1f;
        private readonly Dictionary<BoatLocalItems, KeyValuePair<List<SavePrefabData>, int>> _lostHeld = new Dictionary<BoatLocalItems, KeyValuePair<List<SavePrefabData>, int>>();
        private readonly List<Mesh> _maleficCut = new List<Mesh>();
        private int _maleficWheatLayer = -2;
        private readonly List<BoxCollider> _rainBoxes = new List<BoxCollider>();
        private readonly Dictionary<TerrainData, float> _maleficHouseFloor = new Dictionary<TerrainData, float>();
        private readonly Dictionary<TerrainData, Dictionary<string, int>> _meadowKinds = new Dictionary<TerrainData, Dictionary<string, int>>();
        private int _oasisWheatLayer = -2;
        private readonly List<KeyValuePair<MeshFilter, Mesh>> _wellCuts = new List<KeyValuePair<MeshFilter, Mesh>>();
        /// <summary>
        /// Both components start as NaN, so checking either component with float.IsNaN tells
        /// whether a real position has been stored.
        /// </summary>
        private Vector2 _oasisDockRoot = new Vector2(float.NaN, float.NaN);
        private int _ankhBushLayer = -1;
        private readonly Dictionary<int, GameObject> _ankhFieldGo = new Dictionary<int, GameObject>();
        private float _akHallDoorX = float.NaN;
        private readonly List<Action> _akUndo = new List<Action>();
        private readonly Dictionary<Mesh, MeshFilter> _akCut = new Dictionary<Mesh, MeshFilter>();
        private readonly List<GameObject> _akBoards = new List<GameObject>();
        private readonly List<AkZone> _akZones = new List<AkZone>();
        private readonly HashSet<Collider> _akLoose = new HashSet<Collider>();
        private readonly List<BookBtn> _bList = new List<BookBtn>();
        /// <summary>
        /// Six slots that stay null until BookBtn entries are put in them. _bList has no fixed
        /// length.
        /// </summary>
        private readonly BookBtn[] _bAct = new BookBtn[6];
        private int _slotFor = -1;
        private readonly List<FarmSite> _sites = new List<FarmSite>();
        private int _crocusLayer = -1;
        private float _grassWas = -1f;
        private int _sandLayer = -1;
        private int _gravelLayer = -1;
        private int _soilLayer = -1;
        /// <summary>
        /// _fieldGo, _fieldCrop and _fieldBare all have FieldCount slots, so one index covers the
        /// same field in each. _fieldCrop starts all zero and _fieldBare starts all false.
        /// </summary>
        private readonly GameObject[] _fieldGo = new GameObject[FieldCount];
        private readonly int[] _fieldCrop = new int[FieldCount];
        private readonly Dictionary<string, Material> _cropMats = new Dictionary<string, Material>();
        private readonly bool[] _fieldBare = new bool[FieldCount];
        private float _beamLit = -1f;
        private readonly List<Transform> _trees = new List<Transform>();
        private readonly List<Vector3> _treeTargets = new List<Vector3>();
        private int _sfStep = -1;
        private readonly List<GameObject> _fortFires = new List<GameObject>();
        private readonly List<Mesh> _sageCut = new List<Mesh>();
        private readonly Dictionary<int, List<KeyValuePair<GameObject, Vector2>>> _sageTiles = new Dictionary<int, List<KeyValuePair<GameObject, Vector2>>>();
        private int _sageTeaLayer = -1;
        private int _sageHoldFrame = -1;
        private readonly Dictionary<int, GameObject> _snFieldGo = new Dictionary<int, GameObject>();
        private readonly List<Mesh> _snCut = new List<Mesh>();
        // The town's meshes that SnOpenHuts swapped for cut copies, by the filter that held them.
        private readonly Dictionary<MeshFilter, Mesh> _snOrig = new Dictionary<MeshFilter, Mesh>();
        private readonly List<GameObject> _snDoorBoards = new List<GameObject>();
        /// <summary>
        /// Typed as UnityEngine.Object so a single list can hold meshes, materials, GameObjects or
        /// any other Unity object. _tsOwn works the same way.
        /// </summary>
        private readonly List<UnityEngine.Object> _tkOwn = new List<UnityEngine.Object>();
        /// <summary>
        /// These _ts values match _kLogItem, _kLumItem, _kLumSize, _kLumLift and _kLumLay exactly,
        /// but they are independent copies, so changing one group does not change the other.
        /// </summary>
        private int _tsLogItem = 205;
        private int _tsLumItem = 217;
        private Vector3 _tsLumSize = new Vector3(0.69f, 0.43f, 3.5f);
        private float _tsLumLift = 0.36f;
        private Quaternion _tsLumLay = Quaternion.Inverse(Quaternion.LookRotation(Vector3.up, Vector3.forward));
        /// <summary>
        /// Differs from the other Vector2 fields in holding plain numbers, 1.2 on x and 2 on y,
        /// rather than a NaN marker.
        /// </summary>
        private Vector2 _tsBarkTile = new Vector2(1.2f, 2f);
        private readonly List<UnityEngine.Object> _tsOwn = new List<UnityEngine.Object>();
        private string _plDonor = "none";
        private readonly Dictionary<string, Material> _plMats = new Dictionary<string, Material>();
        private readonly Dictionary<int, Mesh> _plSized = new Dictionary<int, Mesh>();
        /// <summary>
        /// Starts as the identity rotation, so applying it before it is set leaves a rotation
        /// unchanged.
        /// </summary>
        private Quaternion _plGhostRot = Quaternion.identity;
    }
}
