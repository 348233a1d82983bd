using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ---- Aestra Abbey's church ----

        /// <summary>
        /// The church's openings: the front gable's window glazed, the four
        /// narrow ground-floor windows framed in wood and, when the setting is
        /// on, an unseen wall in each opening that stops only the player.
        /// </summary>
        string AbbeyOpenings(Transform church, Shader sh, ref Material glass, List<Renderer> renderers)
        {
            // Made once and handed back through ref, so every build shares one glass material.
            if (glass == null) glass = Glass(sh);
            var pane = new Mb(1f, false);
            Vector3 p0 = new Vector3(15.36f, 10.72f, 0f), p1 = new Vector3(15.36f, 10.72f, 0.9f),
                p2 = new Vector3(15.36f, 11.62f, 0.9f), p3 = new Vector3(15.36f, 11.62f, 0f);
            // Drawn facing both +x and −x, so the 0.9 by 0.9 m pane is seen from inside and out.
            pane.Face(p0, p1, p2, p3, Vector3.right, Vector3.forward, Vector3.up);
            pane.Face(p0, p1, p2, p3, Vector3.left, Vector3.forward, Vector3.up);
            pane.Make(church, "front gable window pane", glass);
            var paneT = church.Find("front gable window pane");
            if (paneT != null)
            {
                var paneR = paneT.GetComponent<Renderer>();
                if (paneR != null) renderers.Add(paneR);
            }
            // the narrow windows' frames take the timber of the church's own lintel
            var lintel = church.Find("H_04");
            var lintelR = lintel != null ? lintel.GetComponent<Renderer>() : null;
            // The church's own lintel material comes first. If neither it nor _farmTimber exists,
            // the frames are not made at all.
            Material timber = lintelR != null && lintelR.sharedMaterial != null ? lintelR.sharedMaterial : _farmTimber;
            var frames = new Mb(1f, false);
            // one window: its outline as (half width, height) pairs from the sill up,
            // mirrored either side of its middle, with a bar across the sill and across
            // the top unless the top closes to a point
            Action<float, float[]> frame = (cx, pts) =>
            {
                // Each pair of outline points gives one side piece, mirrored left and right. The
                // straight outline gives one post each side at ±0.195 from 2.39 to 3.88.
                foreach (float side in new[] { -1f, 1f })
                    for (int i = 0; i + 3 < pts.Length; i += 2)
                        frames.Log(new Vector3(cx + side * pts[i], pts[i + 1], -9.23f),
                            new Vector3(cx + side * pts[i + 2], pts[i + 3], -9.23f), 0.02f, 4);
                // The sill bar runs 0.02 past each side, matching the pieces' 0.02 value, so it
                // reaches over the side posts.
                frames.Log(new Vector3(cx - pts[0] - 0.02f, pts[1], -9.23f),
                    new Vector3(cx + pts[0] + 0.02f, pts[1], -9.23f), 0.02f, 4);
                int last = pts.Length - 2;
                // The arched outline ends at half width 0, a point, so only the straight windows
                // get a top bar.
                if (pts[last] > 0.01f)
                    frames.Log(new Vector3(cx - pts[last] - 0.02f, pts[last + 1], -9.23f),
                        new Vector3(cx + pts[last] + 0.02f, pts[last + 1], -9.23f), 0.02f, 4);
            };
            var straight = new[] { 0.195f, 2.39f, 0.195f, 3.88f };
            var arched = new[] { 0.17f, 2.39f, 0.17f, 3.44f, 0.085f, 3.52f, 0.135f, 3.63f, 0.135f, 3.7f, 0f, 3.88f };
            frame(-6.125f, straight);
            frame(-5.555f, straight);
            frame(8.145f, arched);
            frame(8.77f, arched);
            if (timber != null)
            {
                frames.Make(church, "narrow windows' wooden frames", timber);
                var framesT = church.Find("narrow windows' wooden frames");
                if (framesT != null)
                {
                    var framesR = framesT.GetComponent<Renderer>();
                    if (framesR != null) renderers.Add(framesR);
                }
            }
            if (_abUnseen == null || !_abUnseen.Value)
                return "the gable opening glazed, the four narrow windows framed; no unseen walls (switched off in F1)";
            var holder = new GameObject("unseen walls (the player only)").transform;
            holder.SetParent(church, false);
            int n = 0;
            Action<string, Vector3, Vector3> wall = (name, lo, hi) =>
            {
                var go = new GameObject(name);
                go.transform.SetParent(holder, false);
                go.layer = AbPlayerOnlyLayer;
                // The corners may be given in any order. Min and max keep the box size positive,
                // which matters for the −z side where the signs flip.
                Vector3 min = Vector3.Min(lo, hi), max = Vector3.Max(lo, hi);
                // Local to the holder, which is parented without keeping world place, so the
                // numbers are church coordinates.
                go.transform.localPosition = (min + max) * 0.5f;
                go.AddComponent<BoxCollider>().size = max - min;
                n++;
            };
            foreach (float x in AbPortX)
                wall("firing port", new Vector3(x - 0.56f, 1.94f, 8.91f), new Vector3(x + 0.56f, 3.9f, 9.01f));
            foreach (float z in AbPortApseZ)
                wall("firing port (apse end)", new Vector3(-15.02f, 1.93f, z - 0.565f), new Vector3(-14.92f, 3.9f, z + 0.565f));
            // The same upstairs windows on both long sides, mirrored across z = 0.
            foreach (float side in new[] { 1f, -1f })
                foreach (float x in AbCasementX)
                    wall("upstairs window", new Vector3(x - 0.45f, 8.05f, side * 9.41f), new Vector3(x + 0.45f, 9.3f, side * 9.55f));
            wall("narrow windows (far pair)", new Vector3(-6.36f, 2.37f, -8.87f), new Vector3(-5.32f, 3.9f, -8.73f));
            wall("narrow windows (near pair, by the stair)", new Vector3(7.93f, 2.37f, -8.87f), new Vector3(8.98f, 3.9f, -8.73f));
            // n counts the walls actually made. The counts in the words after it are fixed text.
            return "the gable opening glazed, the four narrow windows framed in wood; " + n.ToString()
                + " unseen wall(s) on the player-only layer (8 firing ports, 8 upstairs windows, 2 pairs of narrow windows) - F1 'Unseen walls in the openings' takes them away";
        }

        void BindAbbey()
        {
            BindAbbeySale();
            _abbeyOn = Config.Bind(
                "Aestra Abbey",
                "Abbey church",
                true,
                "Hollis's abbey church on the north lobe of Aestra Abbey's island, with the dock from the north bay and the path to its door. Off: none of it is built and the ground is as the game has it.");
            _abE = Config.Bind(
                "Aestra Abbey",
                "Church east (m)",
                745.8f,
                new ConfigDescription(
                    "Where the middle of the church stands: metres east of the island's own place (the survey map's E numbers).",
                    new AcceptableValueRange<float>(650f, 820f)));
            _abN = Config.Bind(
                "Aestra Abbey",
                "Church north (m)",
                750f,
                new ConfigDescription(
                    "Where the middle of the church stands: metres north of the island's own place (the survey map's N numbers).",
                    new AcceptableValueRange<float>(720f, 840f)));
            _abTurn = Config.Bind(
                "Aestra Abbey",
                "Church turn (degrees)",
                68f,
                new ConfigDescription(
                    "Which way the church faces, in degrees clockwise. 0: its bell-gable front faces east and the door side north. 68 (Hollis's map): the front faces south-south-east, the door side east-north-east.",
                    new AcceptableValueRange<float>(0f, 360f)));
            _abY = Config.Bind(
                "Aestra Abbey",
                "Church ground level (m)",
                8f,
                new ConfigDescription(
                    "The level the church's walls stand on, in metres over the sea. The ground under it and round it is levelled to this; the floor inside is 1.2 m higher.",
                    new AcceptableValueRange<float>(4f, 14f)));
            _abScale = Config.Bind(
                "Aestra Abbey",
                "Church size",
                0.9f,
                new ConfigDescription(
                    "The church's size against Hollis's model: 1 is the model as drawn (37 by 22 m with its roof), 0.9 is ten percent smaller (Hollis, 12 Nov).",
                    new AcceptableValueRange<float>(0.6f, 1.2f)));
            _abColour = Config.Bind(
                "Aestra Abbey",
                "Church colour strength",
                0.5f,
                new ConfigDescription(
                    "How strong the colours of the church's own paints are: 1 as the model was drawn, 0.5 half way to grey (muted, as the Martello Tower's inside), 0 grey. The island's own plaster and the window glass are not changed. Takes effect when the church is built again (restart, or move it a little and back).",
                    new AcceptableValueRange<float>(0f, 1f)));
            _abLayout = Config.Bind(
                "Aestra Abbey",
                "Church layout",
                0,
                "Which of Hollis's layouts the settings above were last set to by the mod (2: his corrected map of 12 Nov). Leave it as it is.");
            // A one-time move to layout 2. The layout value is set with it, so later edits by the
            // player are not overwritten. This runs before the change handler is added, so these
            // writes do not mark the church dirty.
            if (_abLayout.Value < 2)
            {
                _abE.Value = 745.8f;
                _abN.Value = 750f;
                _abTurn.Value = 68f;
                _abY.Value = 8f;
                _abScale.Value = 0.9f;
                _abLayout.Value = 2;
                Logger.LogInfo("Sailwind Farming: Aestra Abbey's church set to Hollis's corrected map (E 745.8, N 750.0, turned 68, ground 8.0, size 0.9).");
            }
            _abUnseen = Config.Bind(
                "Aestra Abbey",
                "Unseen walls in the openings",
                true,
                "An unseen wall inside each firing port and each upstairs window (and across the two pairs of narrow ground-floor windows), so your head cannot get into the stone or out of a window. They stop only your own body: things, your aim and the shutters' clicks pass. Off: none of them.");
            // Colour and layout are not watched. A colour change shows only at the next rebuild,
            // as its description says.
            Config.SettingChanged += (s, e) =>
            {
                if (e.ChangedSetting == _abUnseen || e.ChangedSetting == _abbeyOn || e.ChangedSetting == _abE
                    || e.ChangedSetting == _abN || e.ChangedSetting == _abTurn || e.ChangedSetting == _abY
                    || e.ChangedSetting == _abScale)
                {
                    _abDirty = true;
                    // Zeroes _abTry and clears the failed flag, so the changed setting gets a
                    // fresh build attempt.
                    _abTry = 0;
                    _abBuildFailed = false;
                }
            };
        }

        /// <summary>
        /// Aestra Abbey's island object, or null: found by its path, or else by
        /// its number in the game's island list when that one is the monastery.
        /// </summary>
        Transform AbbeyIslandObject()
        {
            var g = GameObject.Find(AbbeyIslandPath);
            if (g != null) return g.transform;
            try
            {
                // The fallback index is used only when that island's name contains "monastery", in
                // any case. Any exception here, such as Refs not yet filled, gives null.
                if (Refs.islands != null && AbbeyIsland < Refs.islands.Length
                    && Refs.islands[AbbeyIsland] != null
                    && Refs.islands[AbbeyIsland].name.IndexOf("monastery",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                    return Refs.islands[AbbeyIsland];
            }
            catch (Exception) { }
            return null;
        }

        // ---- frame coordinates (a turn clockwise: e' = cos*e + sin*n,
        //      n' = -sin*e + cos*n) ----

        float AbS => Mathf.Clamp(_abScale.Value, 0.6f, 1.2f);

        /// <summary>Frame east/north of a point in church coordinates (x along
        /// the church's long axis from its middle, metres, z across it).</summary>
        Vector2 AbToFrame(float x, float z)
        {
            float rad = _abTurn.Value * Mathf.Deg2Rad, c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            x *= AbS;
            z *= AbS;
            // Example: at turn 0 and size 0.9, church x = 10 is 9 m east of the middle. At turn 90
            // it is 9 m south.
            return new Vector2(_abE.Value + x * c + z * s, _abN.Value - x * s + z * c);
        }

        /// <summary>Church coordinates of a frame east/north point.</summary>
        Vector2 AbToChurch(float e, float n)
        {
            float rad = _abTurn.Value * Mathf.Deg2Rad, c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            float ce = e - _abE.Value, cn = n - _abN.Value;
            float k = AbS;
            // The inverse of AbToFrame: shift to the middle, turn back, then undo the size.
            return new Vector2((ce * c - cn * s) / k, (ce * s + cn * c) / k);
        }

        // ---- the church, the ground, the path ----

        /// <summary>
        /// Reads the abbey's grass mask at a surveyed east/north, between its
        /// cells: near 1 on grass, near 0 off it. On first use the mask is
        /// softened by two passes of a 5 by 5 cell average, so the soft value is
        /// the grass's share of the area round the point.
        /// </summary>
        float AbGrassAt(float e, float n)
        {
            if (_abGrassSoft == null)
            {
                var raw = new float[AbGrassRows, AbGrassCols];
                var rows = AbGrassMask.Split('|');
                // Rows missing from the mask stay zero, which means no grass.
                for (int y = 0; y < AbGrassRows && y < rows.Length; y++)
                    foreach (var part in rows[y].Split(','))
                    {
                        int d = part.IndexOf('-');
                        // Parts with no '-' or starting with '-' are skipped. int.Parse throws on
                        // other malformed text.
                        if (d <= 0) continue;
                        int lo = int.Parse(part.Substring(0, d)),
                            hi = int.Parse(part.Substring(d + 1));
                        // lo is inclusive and hi exclusive, both clamped to the grid.
                        for (int x = Mathf.Max(0, lo); x < Mathf.Min(AbGrassCols, hi); x++)
                            raw[y, x] = 1f;
                    }
                var soft = raw;
                for (int pass = 0; pass < 2; pass++)
                {
                    // A fresh array each pass, so every cell averages the previous pass's values
                    // rather than ones already changed in this pass.
                    var next = new float[AbGrassRows, AbGrassCols];
                    for (int y = 0; y < AbGrassRows; y++)
                        for (int x = 0; x < AbGrassCols; x++)
                        {
                            float s = 0; int c = 0;
                            for (int j = -2; j <= 2; j++)
                                for (int i = -2; i <= 2; i++)
                                {
                                    int yy = y + j, xx = x + i;
                                    if (yy < 0 || yy >= AbGrassRows || xx < 0 || xx >= AbGrassCols) continue;
                                    s += soft[yy, xx]; c++;
                                }
                            // Divided by the number of cells actually inside the grid, so edges
                            // average over fewer cells. c is never zero because the cell itself
                            // counts.
                            next[y, x] = s / c;
                        }
                    soft = next;
                }
                _abGrassSoft = soft;
            }
            // Grid coordinates of the point, with cell centres half a cell in from each edge and
            // rows counted southward from AbGrassN1. At e = AbGrassE0 + 3.5 the point lands
            // exactly on column 3; at e = AbGrassE0 + 4.0 it lies half way between columns 3 and
            // 4.
            float ge = e - AbGrassE0 - 0.5f, gn = (AbGrassN1 - n) - 0.5f;
            int x0 = Mathf.FloorToInt(ge), y0 = Mathf.FloorToInt(gn);
            float fx = ge - x0, fy = gn - y0;
            // Outside the mask the reading is 0, no grass.
            Func<int, int, float> g = (i, j) => i < 0 || j < 0 || i >= AbGrassCols || j >= AbGrassRows ? 0f : _abGrassSoft[j, i];
            return Mathf.Lerp(Mathf.Lerp(g(x0, y0), g(x0 + 1, y0), fx),
                              Mathf.Lerp(g(x0, y0 + 1), g(x0 + 1, y0 + 1), fx), fy);
        }

        /// <summary>
        /// Per step: find the island and its terrain; a changed setting takes the
        /// church down so the next step rebuilds it; level the ground once for
        /// each terrainData; paint the grass and the path once in range; build
        /// the church and, in range, its dock; keep its materials, trees, farm
        /// and sale going. Each part's failure is logged.
        /// </summary>
        void AbbeyTick()
        {
            if (!IslandLoad.Due(ref _abTry, ref _abSeen, AbbeyIsland, 2f)) return;
            Transform island = AbbeyIslandObject();
            if (island == null) return;
            var terr = island.GetComponentInChildren<Terrain>();
            if (terr == null || terr.terrainData == null) return;
            // The take-down runs before the on-switch and sight checks, so switching the church
            // off still clears it and puts the ground back.
            if (_abDirty)
            {
                _abDirty = false;
                AbbeyTakeDown("a setting changed");
            }
            // After a failed build nothing is tried again until one of the watched settings
            // changes, which clears the flag.
            if (!_abbeyOn.Value || _abBuildFailed) return;
            if (!IslandLoad.InSight(island)) return;
            bool near = IslandLoad.Near(island);
            if (_abFrame == null)
            {
                // Destroy waits until the end of the frame, so the old frame is detached first.
                // Without that, island.Find on this name could still return the doomed one instead
                // of the new frame.
                var stale = island.Find(AbbeyFrameName); // left from an earlier build
                if (stale != null) { stale.SetParent(null, false); Destroy(stale.gameObject); }
                var frame = new GameObject(AbbeyFrameName).transform;
                frame.SetParent(island, false);
                var ls = island.lossyScale;
                // The inverse of the island's scale, floored at 0.001 to avoid a divide by zero.
                // Together with the identity turn, this makes frame units world metres and frame
                // x/z world east/north.
                frame.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x),
                    1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                frame.rotation = Quaternion.identity;
                frame.position = island.position;
                _abFrame = frame;
                _abChurch = null;
                _abDock = null;
                _abDockTried = false;
            }
            // each new terrainData the island gets is levelled once
            if (terr.terrainData != _abTd)
            {
                // Levelling waits for a build turn. On a refused turn the rest of the step is
                // skipped as well.
                if (!AbTurn()) return;
                _abTd = terr.terrainData;
                _abWasH = null;
                // Kept alphamap patches belong to a terrainData that is gone, so writing them onto
                // the new one would paint the wrong ground.
                if (_abPaintTd != _abTd) { _abPaintTd = null; _abWasA.Clear(); }  // a re-made terrainData's alphamap is none of the mod's to put back
                try { Logger.LogInfo("Sailwind Farming: Aestra Abbey's ground - " + AbbeyGround(terr)); }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: Aestra Abbey's ground - " + e.Message + "\n" + e.StackTrace); }
            }
            // the grass and the path painted once, when the church first comes into range
            if (near && terr.terrainData != _abPaintTd && AbTurn())
            {
                _abPaintTd = terr.terrainData;
                _abWasA.Clear();
                try { Logger.LogInfo("Sailwind Farming: Aestra Abbey's grass - " + AbbeyGrass(terr)); }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: Aestra Abbey's grass - " + e.Message + "\n" + e.StackTrace); }
                try { Logger.LogInfo("Sailwind Farming: Aestra Abbey's path - " + AbbeyPath(terr)); }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: Aestra Abbey's path - " + e.Message + "\n" + e.StackTrace); }
            }
            if (_abChurch == null && AbTurn())
            {
                try { AbbeyBuild(island, terr); }
                catch (Exception e)
                {
                    // The flag stops the build being retried every step, and any part already made
                    // is removed.
                    _abBuildFailed = true;
                    Logger.LogError("Sailwind Farming: the Aestra Abbey church could not be built - " + e.Message + "\n" + e.StackTrace);
                    if (_abChurch != null) { Destroy(_abChurch); _abChurch = null; }
                }
                if (_abChurch != null) IslandLoad.Join(_abChurch, true);
            }
            if (_abChurch != null)
            {
                // The dock is tried once per church. The flag is cleared only by a take-down or a
                // new frame.
                if (near && _abDock == null && !_abDockTried && AbTurn())
                {
                    _abDockTried = true;
                    AbbeyDock(island, terr);
                    if (_abDock != null) IslandLoad.Join(_abDock, false);
                }
                // the game's own materials, swapped in once the game has them loaded
                try { AbbeyGameMatSwap(_farmSh != null ? _farmSh : Shader.Find("Standard")); }
                catch (Exception e)
                {
                    // The materials and the trees share one warning count, so at most three such
                    // warnings are logged between them.
                    if (++_abSceneryNotes <= 3) Logger.LogWarning("Sailwind Farming: Aestra Abbey's walls and roof - " + e.Message);
                    _abGameMatWait.Clear();
                }
                // the trees, in range
                if (near)
                    try { AbbeySceneryTick(island, terr); }
                    catch (Exception e)
                    {
                        if (++_abSceneryNotes <= 3) Logger.LogWarning("Sailwind Farming: Aestra Abbey's trees - " + e.Message + "\n" + e.StackTrace);
                    }
                AbbeyFarmTick(island, terr);
                try { AbbeySaleTick(island); }
                catch (Exception e)
                {
                    if (++_abSaleNotes <= 4) Logger.LogWarning("Sailwind Farming: the old church's sale - " + e.Message + "\n" + e.StackTrace);
                }
            }
        }

        bool AbTurn()
        {
            if (IslandLoad.BuildTurn()) return true;
            _abTry = 0;
            return false;
        }

        /// <summary>
        /// Take the church, its dock and the farm down and put the ground back:
        /// the heights and the painted ground the mod kept, in memory only.
        /// </summary>
        void AbbeyTakeDown(string why)
        {
            if (_abChurch != null) Destroy(_abChurch);
            if (_abDock != null) Destroy(_abDock);
            _abChurch = null;
            _abDock = null;
            _abDockTried = false;
            AbbeyFarmTakeDown();
            // painted where the grass was put on, or else on the levelled
            // terrainData - whichever is still there
            var sand = _abPaintTd != null ? _abPaintTd : _abTd;
            if (_abTd != null || sand != null)
                try
                {
                    if (_abWasH != null && _abTd != null)
                    {
                        GroundUndo(_abTd, _abHx, _abHz, "the ground under the Aestra Abbey church");
                        _abTd.SetHeights(_abHx, _abHz, _abWasH);
                    }
                    if (sand != null)
                        for (int i = _abWasA.Count - 1; i >= 0; i--)
                            sand.SetAlphamaps(_abWasA[i].Key.x, _abWasA[i].Key.y, _abWasA[i].Value);
                }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: Aestra Abbey's ground could not be put back - " + e.Message); }
            _abTd = null;
            _abPaintTd = null;
            _abWasH = null;
            _abWasA.Clear();
            Logger.LogInfo("Sailwind Farming: the Aestra Abbey church and dock taken down and the ground put back (" + why + ").");
        }

        /// <summary>
        /// The church's ground: every height point within 1.5 m of the footprint
        /// is levelled to the church's ground level (less the 0.03 m the building
        /// is set into it), easing back to the island's own ground over 8 m
        /// beyond. Left as it is when the ground under the footprint does not
        /// read as the surveyed ground. The old heights are kept in memory only.
        /// </summary>
        string AbbeyGround(Terrain terr)
        {
            TerrainData td = terr.terrainData;
            Vector3 tp = terr.transform.position;
            Vector3 size = Vector3.Scale(td.size, terr.transform.lossyScale);
            Vector3 fp = _abFrame.position;
            int res = td.heightmapResolution;
            float k = AbS;
            // Spacing of height points, with res - 1 gaps across the terrain. For example, res 513
            // over 512 m gives 1 m.
            float psx = size.x / (res - 1), psz = size.z / (res - 1);
            // Turns a heightmap fraction into metres relative to the frame: height * size.y +
            // baseI, because the terrain's own y and the frame's y differ.
            float baseI = tp.y - fp.y;
            // Ground distances are divided by the size because they are measured in unscaled
            // church coordinates. At size 0.9 the 9.5 m reach becomes 10.56 model metres.
            float eveledge = (AbPad + AbEase) / k, wall = AbPad / k; // in church coordinates: the grid window's reach (the 1.5 m ring and the 8 m ease) and the ring
            // the window of points (frame east/north to the terrain's grid)
            float mnE = float.MaxValue, mxE = float.MinValue, mnN = float.MaxValue, mxN = float.MinValue;
            // The four corners of the grown, turned rectangle. Their east/north bounds give the
            // smallest grid window that holds all of it.
            foreach (var c in new[] {
                AbToFrame(AbX0 - eveledge, AbZ0 - eveledge), AbToFrame(AbX1 + eveledge, AbZ0 - eveledge),
                AbToFrame(AbX0 - eveledge, AbZ1 + eveledge), AbToFrame(AbX1 + eveledge, AbZ1 + eveledge) })
            {
                mnE = Mathf.Min(mnE, c.x);
                mxE = Mathf.Max(mxE, c.x);
                mnN = Mathf.Min(mnN, c.y);
                mxN = Mathf.Max(mxN, c.y);
            }
            // Frame east/north is turned into grid indices through world x/z. Floor and ceiling
            // keep partly covered cells, and the clamp keeps the window on the terrain.
            int px0 = Mathf.Clamp(Mathf.FloorToInt((fp.x + mnE - tp.x) / psx), 0, res - 1);
            int px1 = Mathf.Clamp(Mathf.CeilToInt((fp.x + mxE - tp.x) / psx), 0, res - 1);
            int pz0 = Mathf.Clamp(Mathf.FloorToInt((fp.z + mnN - tp.z) / psz), 0, res - 1);
            int pz1 = Mathf.Clamp(Mathf.CeilToInt((fp.z + mxN - tp.z) / psz), 0, res - 1);
            int w = px1 - px0 + 1, h = pz1 - pz0 + 1;
            // A window narrower than 4 points means the clamp has squeezed it, so the church lies
            // off this terrain.
            if (w < 4 || h < 4)
                return "the church's place is not on this ground (the ground's corner at "
                    + (tp - fp).ToString("F1") + ").";
            float[,] heights = td.GetHeights(px0, pz0, w, h);
            // A copy taken before any change, so the exact old heights can be written back in
            // AbbeyTakeDown.
            float[,] was = (float[,])heights.Clone();
            float levelV = _abY.Value - 0.03f; // the church's ground level, less the 0.03 m the building is set into it
            // the ground under the footprint, to check it is the ground surveyed
            var wall_v = new List<float>();
            float grade = 0;
            int gradeVerts = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // GetHeights is indexed [z, x], so y walks north and x walks east here.
                    Vector2 fpn = AbToChurch(tp.x + (px0 + x) * psx - fp.x, tp.z + (pz0 + y) * psz - fp.z);
                    // dd and ll are how far the point lies outside the footprint grown by the
                    // ring, along and across the church. They are zero inside, so r is zero
                    // anywhere within the ring.
                    float dd = Mathf.Max(0, Mathf.Max(AbX0 - wall - fpn.x, fpn.x - AbX1 - wall));
                    float ll = Mathf.Max(0, Mathf.Max(AbZ0 - wall - fpn.y, fpn.y - AbZ1 - wall));
                    // Church coordinates are unscaled model metres, so the distance is multiplied
                    // by the size to get ground metres for the 8 m ease.
                    float r = Mathf.Sqrt(dd * dd + ll * ll) * k;
                    float now = heights[y, x] * size.y + baseI;
                    // Only points strictly inside the footprint count towards the check; the ring
                    // and the ease do not.
                    if (fpn.x >= AbX0 && fpn.x <= AbX1 && fpn.y >= AbZ0 && fpn.y <= AbZ1) wall_v.Add(now);
                    // f is 1 inside the 1.5 m ring and falls to 0 at 8 m beyond it. After the
                    // smoothstep below, a point 2 m out gets f = 0.75 → 0.84 of the way to the
                    // level, and a point 4 m out gets 0.5 → 0.5.
                    float f = 1f - Mathf.Clamp01(r / AbEase);
                    if (f > 0f)
                    {
                        f = f * f * (3f - 2f * f);
                        float nv = Mathf.Lerp(now, levelV, f);
                        heights[y, x] = (nv - baseI) / size.y;
                        ++gradeVerts;
                        grade = Mathf.Max(grade, Mathf.Abs(nv - now));
                    }
                }
            // Below 50 points nothing is written. The eased heights computed above are thrown away
            // with the array.
            if (wall_v.Count < 50)
                return "only " + wall_v.Count + " height point(s) under the church - not the ground surveyed: left as it is.";
            wall_v.Sort();
            // With an even count this takes the upper of the two middle values.
            float levG = wall_v[0], medG = wall_v[wall_v.Count / 2], topG = wall_v[wall_v.Count - 1]; // the lowest, middle and highest ground under the footprint
            if (medG < 2f || medG > 16f)
                return "the ground under the church reads " + levG.ToString("F2") + " to "
                    + topG.ToString("F2") + " m, middle " + medG.ToString("F2")
                    + " (surveyed 6.1 to 11.5, middle 7.8) - not the ground surveyed: left as it is.";
            SetHeightsKeeping(terr, px0, pz0, heights, "the ground under the Aestra Abbey church");
            // Kept only after the write goes through, so a throw leaves nothing for AbbeyTakeDown
            // to put back.
            _abWasH = was;
            _abHx = px0;
            _abHz = pz0;
            return "levelled to " + _abY.Value.ToString("F2") + " m under the church (E " + _abE.Value.ToString("F1") + ", N "
                + _abN.Value.ToString("F1") + ", turned " + _abTurn.Value.ToString("F0") + ") and "
                + "1.5 m round it, where it ran " + levG.ToString("F2") + " to " + topG.ToString("F2") + " m (middle "
                + medG.ToString("F2") + "; surveyed " + "6.1 to 11.5" + ", middle " + "7.8"
                + "); eased back over 8 m; "
                + gradeVerts.ToString() + " height point(s) of " + psx.ToString("F2")
                + " by " + psz.ToString("F2") + " m moved, the most by " + grade.ToString("F2")
                + " m. In memory only.";
        }
    }
}
