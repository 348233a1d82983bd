/*
 * Builds the Sage Hills farmhouse from the game's model of a house with a room, adds a patch for
 * log bundles held against saws, and keeps the seed catalogue's crate limit for each season.
 * BuildSageHouse checks that the closed house stands where it was measured, then copies the
 * model's triangles into a new frame under the farm. It cuts the doorway and the windows into
 * those triangles. It then queues the jambs, deck, joists, posts and rails into three box builders
 * and calls SageWindows, which adds frames and bars to the same timber builder before any builder
 * is made. SawLogsPatch must run first, because it fills the field accessors that
 * AfterHeldTouchCheck reads. The catalogue stores "season,bought" in the save's mod data, and
 * CatalogueLeft compares that season with SeasonNumber of the current day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
        {
        // Frames, bars and shutters for each window cut through the house's long walls; returns a line for the report.
        private string SageWindows(Transform h, List<Vector3> wins, Mb tm, Material timber, Material boards)
{
    // nbrs counts the bars over all windows and nshl counts every shutter leaf found, open or
    // shut; both feed only the report line.
    int nbrs = 0, nshl = 0;
    foreach (Vector3 w in wins)
    {
        // A span holds the wall side in x and the opening's ends along the house in y and z.
        // SwInset narrows both ends by the same amount that BuildSageHouse used when cutting the
        // holes, so the frames meet the cut edges.
        float wx = w.x, wy = w.y + SwInset, wz = w.z - SwInset;
        // A negative x puts the window in the left long wall, so si is that wall's outer face and
        // inn its inner face. o0 lies 6 cm further out on whichever side that is.
        float si = wx < 0f ? ShX0 : ShX1;
        float inn = wx < 0f ? -2.92f : 1.92f;
        float jp = Mathf.Min(si, inn), js = Mathf.Max(si, inn), o0 = wx < 0f ? (si - 0.06f) : (si + 0.06f);
        // Orders a pair as (min, max), so one set of boxes serves both walls even though "outward"
        // flips sign between them.
        Func<float, float, Vector2> sp = (a, b) => new Vector2(Mathf.Min(a, b), Mathf.Max(a, b));
        Vector2 wall = sp(si, o0), jamb = sp(si, wx < 0f ? (si - 0.1f) : (si + 0.1f)), lit = sp(inn, wx < 0f ? (inn + 0.02f) : (inn - 0.02f));
        // Outer trim: a 10 cm post beyond each end of the opening, then a head from the opening's
        // top to 1.68.
        tm.Timber(V(wall.x, 0.52f, wy - 0.1f), V(wall.y, 1.6800001f, wy));
        tm.Timber(V(wall.x, 0.52f, wz), V(wall.y, 1.6800001f, wz + 0.1f));
        tm.Timber(V(wall.x, SwY1, wy), V(wall.y, 1.6800001f, wz));
        // The outer sill spans the opening and both trim posts, from 0.52 up to the opening's
        // bottom.
        tm.Timber(V(jamb.x, 0.52f, wy - 0.1f), V(jamb.y, SwY0, wz + 0.1f));
        // Lines the opening through the wall's thickness, overlapping each face by 5 mm: a head, a
        // sill and two 2 cm side reveals.
        tm.Timber(V(jp-0.005f, 1.5600001f, wy), V(js+0.005f, SwY1, wz));
        tm.Timber(V(jp-0.005f, SwY0, wy), V(js+0.005f, 0.64f, wz));
        tm.Timber(V(jp-0.005f, SwY0, wy), V(js+0.005f, SwY1, wy+0.02f));
        tm.Timber(V(jp-0.005f, SwY0, wz-0.02f), V(js+0.005f, SwY1, wz));
        // The inner trim sits in a 2 cm strip on the room side of inn and mirrors the outer frame.
        tm.Timber(V(lit.x, 0.56f, wy-0.06f), V(lit.y, 1.64f, wy));
        tm.Timber(V(lit.x, 0.56f, wz), V(lit.y, 1.64f, wz+0.06f));
        tm.Timber(V(lit.x, SwY1, wy), V(lit.y, 1.64f, wz));
        tm.Timber(V(lit.x, 0.56f, wy), V(lit.y, SwY0, wz));
        // The bars stand halfway through the wall.
        float mid = (si + inn) * 0.5f;
        // There is about one division every 16 cm, with at least two, and bars - 1 bars stand at
        // the inner division points. A 0.8 m opening gives 5 divisions and 4 bars 0.16 m apart; a
        // 0.2 m opening gives max(2, 1) = 2 divisions and one bar in its middle.
        int bars = Mathf.Max(2, Mathf.RoundToInt((wz - wy) / 0.16f));
        for (int i = 1; i < bars; i++)
        {
            float by = Mathf.Lerp(wy, wz, i/(float)bars);
            tm.Timber(V(mid-0.0175f, SwY0, by-0.0175f), V(mid+0.0175f, SwY1, by+0.0175f));
            nbrs++;
        }
        // One box collider fills the whole opening, so the bars block the way without each needing
        // a collider.
        BoxCol(h, "window bars", V(jp, SwY0, wy), V(js, SwY1, wz));
        // The shutters hang inside the opening, on hinges cloned off the game's own window.
        Transform hold = AkWindowFrame(h, "window shutters", V(inn, 0f, (wy + wz) * 0.5f), Quaternion.LookRotation(new Vector3(-wx, 0f, 0f), Vector3.up));
        // Each leaf spans half the opening's length and the full height from SwY0 to SwY1, so a
        // pair closes it. The frame sits at the inner face and looks back into the room.
        AkShutters(hold, (wz - wy) * 0.5f, SwY0, SwY1, 0.04f, 0.03f, boards, default(AkHole));
        // Leaves on the outer half of the window stand open on their hinges.
        foreach (AkShutter sh0 in hold.GetComponentsInChildren<AkShutter>(true))
        {
            if (sh0 == null || sh0.hinge == null) continue;
            nshl++;
            // Outer here is measured along the house: a leaf whose hinge is nearer the house's
            // middle in z than the window's centre stays shut.
            if (Mathf.Abs(h.InverseTransformPoint(sh0.hinge.position).z) < Mathf.Abs((wy + wz) * 0.5f)) continue;
            // The leaf swings ±90° about the vertical, by which side of the frame its hinge is on.
            // The pose is both stored as the open pose and applied at once.
            sh0.open = Quaternion.Euler(0f, sh0.hinge.localPosition.x < 0f ? -90f : 90f, 0f);
            sh0.hinge.localRotation = sh0.open;
        }
    }
    return wins.Count + " barred window(s), " + nbrs + " bars, " + nshl + " shutter leaves inside, the openings " + SwY0.ToString("F2") + " to " + SwY1.ToString("F2") + " m over the sill";
}

        // The game's own house with a room in it, set where the closed one stood: its doorway and windows
        // cut, a deck round it on posts down to the ground, rails, two doors and its indoor and rain volumes.
        private string BuildSageHouse(Transform scen, Transform house, Transform fr, Terrain terr)
{
    MeshFilter cm = house.GetComponent<MeshFilter>();
    Renderer cr = house.GetComponent<Renderer>();
    // The closed house's paint becomes the material for the copied model and for any game piece
    // that has no renderer material of its own.
    if (cm == null || cm.sharedMesh == null || cr == null || cr.sharedMaterial == null) throw new Exception("the house object carries no model or paint");
    Mesh hm = null;
    // Only the scenery's direct children are searched, and the first mesh whose name begins with
    // the interior model's name is taken.
    foreach (Transform ch in scen) { if (ch == null) continue; MeshFilter mf = ch.GetComponent<MeshFilter>(); if (mf != null && mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("east_house_with_interior_1")) { hm = mf.sharedMesh; break; } }
    if (hm == null) throw new Exception("no house with a room in it ('east_house_with_interior_1') in the town to take the model from");
    // SageTris reads the mesh's triangles, so the model must be readable.
    if (!hm.isReadable) throw new Exception("the model with a room cannot be read");
    Material tim = cr.sharedMaterial;
    Vector3 fwd = house.forward, down = -house.up;
    // The model lies on its back: its forward axis must point straight up and its up axis must lie
    // flat, because the new frame is built from those two axes.
    if (Mathf.Abs(fwd.y) < 0.99f || Mathf.Abs(down.y) > 0.05f) throw new Exception("the house's model does not stand as it was measured (its up " + fwd.ToString("F2") + ")");
    down.y = 0f; down.Normalize();
    float sc = house.lossyScale.x;
    GameObject root = new GameObject("Sailwind Farming (Sage Hills house)");
    Transform nh = root.transform; nh.SetParent(fr, false);
    // The origin is 0.42 along the model's forward axis, which is up, scaled by the house. The
    // frame faces the flattened -up direction and keeps world up.
    nh.position = house.TransformPoint(new Vector3(0, 0, 0.42f));
    nh.rotation = Quaternion.LookRotation(down, Vector3.up); _sageHouseGo = root;
    // the house's frame checked against where it was measured, in the farm's own frame
    Vector3 fpos = fr.InverseTransformPoint(nh.position);
    // The yaw difference is wrapped into -180..180, so a turn near 360° reads as small.
    float fturn = Mathf.DeltaAngle(SageHouseYaw, nh.eulerAngles.y - fr.eulerAngles.y);
    // Every coordinate below is fixed in this frame. The house must therefore sit within 25 cm and
    // 0.6° of the measured spot at scale 0.5, or building stops here.
    if (Mathf.Abs(fpos.x - SageHouseAt[0]) > 0.25f || Mathf.Abs(fpos.z - SageHouseAt[1]) > 0.25f || Mathf.Abs(fpos.y - SageHouseFloor) > 0.25f || Mathf.Abs(fturn) > 0.6f || Mathf.Abs(sc - 0.5f) > 0.01f)
        throw new Exception("the house does not stand as it was measured: its sill at " + fpos.ToString("F2") + " (measured (-205.55, 42.84, -12.61)), turned " + fturn.ToString("F2") + " degrees from it, scale " + sc.ToString("F3"));

    // the front doorway cut through the model
    List<HTri> tris = SageTris(hm, house, nh); int body = tris.Count;
    // Removes the wall inside the box through the front wall from SfX0 to SfX1, up to SfTop. fw
    // returns the area taken out.
    tris = FeyCut(tris, p => p,
        V(SfX0, 0.004f, 3.55f), V(SfX1, SfTop, 4.35f), null, out float fw);
    // the windows cut through the long walls
    List<Vector3> wins = SageWindowSpans(house, nh);
    float fnc = 0f;
    foreach (Vector3 w in wins)
    {
        // Each window cut is a 32 cm slab centred on x -3 or 2, deep enough to pass through a long
        // wall. Its heights and inset ends match the frames in SageWindows.
        tris = FeyCut(tris, p => p, V(w.x < 0f ? -3.16f : 1.84f, SwY0, w.y + SwInset), V(w.x < 0f ? -2.84f : 2.16f, SwY1, w.z - SwInset), null, out float fa);
        fnc += fa;
    }
    GameObject own = MeshOf(nh, "house (the game's model with its room)", tris, tim);
    // The copied model collides with its own cut mesh, so the holes stay open to movement.
    own.AddComponent<MeshCollider>().sharedMesh = own.GetComponent<MeshFilter>().sharedMesh;
    Bounds hb = own.GetComponent<MeshFilter>().sharedMesh.bounds;
    // the game's other pieces of the house, with their own collision
    int cpart = 0, ccol = 0;
    // Every other readable mesh under the closed house is copied into the new frame, each with its
    // own material.
    foreach (MeshFilter cf in house.GetComponentsInChildren<MeshFilter>(true))
    {
        if (cf == null || cf == cm || cf.sharedMesh == null || !cf.sharedMesh.isReadable) continue;
        if (cf.name.StartsWith("east_house_door")) continue; // the painted door's place is our own, below
        if (cf.name.StartsWith("east_house_window") && wins.Count > 0) continue; // the painted windows give way to the cut ones
        string nm = cf.name;
        List<HTri> tl = SageTris(cf.sharedMesh, cf.transform, nh);
        Renderer cr2 = cf.GetComponent<Renderer>();
        Material sm = cr2 != null && cr2.sharedMaterial != null ? cr2.sharedMaterial : tim;
        GameObject g = MeshOf(nh, nm + " (the game's)", tl, sm); cpart++;
        // A mesh collider of the copy is added only where the game's piece had a collider of any
        // kind.
        if (cf.GetComponent<Collider>() != null) { g.AddComponent<MeshCollider>().sharedMesh = g.GetComponent<MeshFilter>().sharedMesh; ccol++; }
    }
    Material timber = Mat(_farmSh, Mottled(128, new Color32(70, 46, (byte)40, 255), 7f, 10, 6113, 0.01f));
    Material boards = Mat(_farmSh, Planks(256, new Color32((byte)92, 62, 52, 255), 4, 6127, 0.02f));
    Material iron = Mat(_farmSh, Mottled(64, new Color32(46, 44, 42, 255), 6f, 6, 571, 0.02f));
    // Boxes only collect in these builders; nothing shows until Make is called further down.
    Mb tm = new Mb(1.6f, false);
    Mb deck = new Mb(1.6f, true);
    Mb rails = new Mb(1.6f, false);
    // the front doorway's jambs, head and sill
    tm.Box(V(-2.3899999f, 0f, 3.9f), V(SfX0, 1.86f, 4.04f));
    tm.Box(V(SfX1, 0f, 3.9f), V(-1.05f, 1.86f, 4.04f));
    tm.Box(V(-2.3899999f, SfTop, 3.9f), V(-1.05f, 1.86f, 4.04f));
    tm.Box(V(SfX0, -0.03f, 3.92f), V(SfX1, 0.006f, 4.02f));
    // The jamb colliders stop at SfTop, while the head collider reaches 2.9, above the visible
    // head.
    BoxCol(nh, "front door jamb", V(-2.3899999f, 0f, 3.9f), V(SfX0, SfTop, 4.04f));
    BoxCol(nh, "front door jamb", V(SfX1, 0f, 3.9f), V(-1.05f, SfTop, 4.04f));
    BoxCol(nh, "front door head", V(-2.3899999f, SfTop, 3.9f), V(-1.05f, 2.9f, 4.04f));
    BoxCol(nh, "house floor", V(ShX0, -0.42f, -ShZ), V(ShX1, -0.19f, ShZ));
    // the deck round the house, open at the stair
    Action<float, float, float, float> fl = (x0, x1, z0, z1) =>
    {
        // The boards show from -0.072 up to SdTop, but their collider reaches down to -0.312, 24
        // cm deeper.
        deck.Box(V(x0, -0.072f, z0), V(x1, SdTop, z1));
        BoxCol(nh, "deck", V(x0, -0.312f, z0), V(x1, SdTop, z1));
    };
    // The deck has five pieces: both side strips over the full depth, the back strip between the
    // walls, and two front pieces either side of the stair gap, which is left without boards.
    fl(SdX0, ShX0, SdZ0, SdZ1);
    fl(ShX1, SdX1, SdZ0, SdZ1);
    fl(ShX0, ShX1, SdZ0, -ShZ);
    fl(ShX0, SsX0, ShZ, SdZ1);
    fl(SsX1, ShX1, ShZ, SdZ1);
    // The joists fill the 18 cm directly under the boards.
    float joistLo = -0.252f, joistHi = -0.072f;
    tm.Box(V(SdX0, joistLo, SdZ0), V(-4.42f, joistHi, SdZ1));
    tm.Box(V(3.42f, joistLo, SdZ0), V(SdX1, joistHi, SdZ1));
    tm.Box(V(-4.42f, joistLo, SdZ0), V(3.42f, joistHi, -5.4700003f));
    tm.Box(V(-4.42f, joistLo, 5.17f), V(SsX0, joistHi, SdZ1));
    tm.Box(V(SsX1, joistLo, 5.17f), V(3.42f, joistHi, SdZ1));
    tm.Box(V(-3.1f, joistLo, -5.4700003f), V(ShX0, joistHi, 5.17f));
    tm.Box(V(ShX1, joistLo, -5.4700003f), V(2.1f, joistHi, 5.17f));
    // the ground's height below a deck point, in the house's frame
    Func<float, float, float> ground = (x, z) =>
    {
        Vector3 wp = nh.TransformPoint(new Vector3(x, 0f, z));
        // SampleHeight is measured from the terrain's own position, so that height is added back.
        // Subtracting the frame's y gives the ground's height against the sill, negative below it.
        return terr.SampleHeight(wp) + terr.transform.position.y - nh.position.y;
    };
    List<Vector2> posts = new List<Vector2>();
    // There are 17 post spots: five on each side from the back corner to the front, 2.68 m apart,
    // then four along the back and three along the front.
    foreach (float px in new float[] { -4.46f, 3.46f })
        for (int i = 0; i < 5; i++) posts.Add(new Vector2(px, Mathf.Lerp(-5.51f, 5.21f, i / 4f)));
    foreach (float px in new float[] { -1.9f, -0.5f, 0.9f, 2.2f }) posts.Add(new Vector2(px, -5.51f));
    foreach (float px in new float[] { -2.8799999f, -0.54f, 1.6f }) posts.Add(new Vector2(px, 5.21f));
    int nb = 0;
    float ltop = 0f;
    foreach (Vector2 pt in posts)
    {
        float gy = ground(pt.x, pt.y);
        // A post is left out where the ground comes within 10 cm of the joists, so the ground must
        // lie below -0.352.
        if (gy > joistLo - 0.1f) continue;
        // The visible post sinks 45 cm into the ground, while its collider starts at ground level.
        // ltop keeps the longest post above ground for the report.
        tm.Box(V(pt.x - 0.06f, gy - 0.45f, pt.y - 0.06f), V(pt.x + 0.06f, joistLo, pt.y + 0.06f));
        BoxCol(nh, "deck post", V(pt.x - 0.06f, gy, pt.y - 0.06f), V(pt.x + 0.06f, joistLo, pt.y + 0.06f));
        nb++;
        ltop = Mathf.Max(ltop, joistLo - gy);
    }
    // The rails run 1 cm outside the post lines, break at the stair, and turn down its two sides
    // from z 4.75.
    Rail(nh, rails, V(-4.47f, SdTop, -5.52f), V(-4.47f, SdTop, 5.22f), false);
    Rail(nh, rails, V(3.47f, SdTop, -5.52f), V(3.47f, SdTop, 5.22f), false);
    Rail(nh, rails, V(-4.47f, SdTop, -5.52f), V(3.47f, SdTop, -5.52f), false);
    Rail(nh, rails, V(-4.47f, SdTop, 5.22f), V(SsX0, SdTop, 5.22f), false);
    Rail(nh, rails, V(SsX1, SdTop, 5.22f), V(3.47f, SdTop, 5.22f), false);
    Rail(nh, rails, V(SsX0, SdTop, 4.75f), V(SsX0, SdTop, 5.22f), false);
    Rail(nh, rails, V(SsX1, SdTop, 4.75f), V(SsX1, SdTop, 5.22f), false);
    string say = "";
    // A failure here loses only the frames and shutters, because the window holes are already cut.
    // Any timber added before the failure stays in tm.
    try
    {
        say = SageWindows(nh, wins, tm, timber, boards);
    }
    catch (Exception e)
    {
        say = "the windows' frames and shutters could not be made - " + e.Message;
        Logger.LogWarning("CalvoTix: Sage Hills's house windows - " + e.Message);
    }
    // Each builder is made only after all its boxes are queued, the window frames included.
    tm.Make(nh, "house timber (ours)", timber);
    deck.Make(nh, "deck boards", boards);
    rails.Make(nh, "deck rails", timber);
    int bl = WorldButtonLayer();
    // The front door's transform is kept so that the sale board can hang on it.
    Transform front = SageDoor(nh, "front door", V(SfX0, 0f, 3.97f), 0f, 1.1999999f, SfTop, 95f, bl, _sHouse, boards, iron, "front door");
    SageDoor(nh, "side door", V(1.95f, 0f, 0.6f), 90f, 1.2f, SfTop, 95f, bl, _sHouse, boards, iron, "side door");
    Interior(nh, "Sage Hills house indoors", V(-2.85f, -0.19f, -3.9f), V(1.85f, 2.8f, 3.9f));
    // Layer 2 is Unity's Ignore Raycast layer. The trigger covers the house's inside and is listed
    // with the other rain boxes.
    GameObject rain = new GameObject("house rain stop") { layer = 2 };
    rain.transform.SetParent(nh, false);
    rain.transform.localPosition = V(-0.5f, 1.2f, 0f);
    BoxCollider rb = rain.AddComponent<BoxCollider>();
    rb.isTrigger = true;
    rb.size = V(4.9f, 3.4f, 7.9f);
    _rainBoxes.Add(rb);
    _sHouse.building = root;
    // The board goes up only on a locked house whose front door was made.
    if (MaleficLocked(_sHouse) && front != null)
        _sHouse.sign = MaleficSaleBoard(front, _sHouse, V(0.59999996f, 1.2f, 0.062f), Quaternion.Euler(0f, 180f, 0f), timber);
    SageHoldOff();
    int nrack = 0;
    try
    {
        // HideScenery returns the number of triangles taken out. A count of zero or an exception
        // sets _sageHideTries to 8, and a success sets it to 0; both paths set the next try for 4
        // seconds on.
        nrack = HideScenery(scen, new List<Transform> { house }, _sageCut, new string[] { "buildings_E_paint" });
        SageHideBushes(scen, nh);
        _sageHideTries = nrack > 0 ? 0 : 8;
        _sageHideAgain = Time.time + 4f;
    }
    catch (Exception e)
    {
        _sageHideTries = 8;
        _sageHideAgain = Time.time + 4f;
        Logger.LogWarning("CalvoTix: taking the game's own house out of Sage Hills's town - " + e.Message + " - tried again in a moment.");
    }
        // The "measured" figures are fixed text, and only the doorway's area is flagged, when it
        // is more than 0.15 m² off 4.29. The ownership clause checks in order: no save entry, then
        // the lock, then whether the house was bought.
        return "the game's model with a room ('" + hm.name + "', " + body + " triangles; measured 248) set where the closed one stood, its box x " + hb.min.x.ToString("F2") + ".." + hb.max.x.ToString("F2") + ", y " + hb.min.y.ToString("F2") + ".." + hb.max.y.ToString("F2") + ", z " + hb.min.z.ToString("F2") + ".." + hb.max.z.ToString("F2") + " (measured -3.08..2.08, -3.35..2.95, -4.24..4.18); a front doorway cut at the head of the stair, " + fw.ToString("F2") + " m2 of wall (measured 4.29)" + (Mathf.Abs(fw-4.29f) > 0.15f ? " - NOT AS MEASURED" : "") + "; " + cpart + " of the game's own pieces kept as they were (its roof and stair" + (wins.Count>0 ? "; its four painted windows left out" : ", four windows") + "), " + ccol + " to stand against, its painted door left out; " + (wins.Count<=0 ? "NO windows cut (" + say + "); " : ("" + wins.Count + " window(s) cut through the long walls, " + fnc.ToString("F2") + " m2 of wall (" + say + "); ")) + nrack + " triangle(s) taken out of the town's merged meshes; the house's frame at " + fpos.ToString("F2") + " in the farm's (measured (-205.55, 42.84, -12.61)), turned " + fturn.ToString("F2") + " degrees from the measured; a deck round it at the sill's height on " + nb + " post(s), the tallest " + ltop.ToString("F1") + " m, railed, open at the stair; a front door and a side door, both opening in; " + (_sHouse.pb == null ? "not saved (its save number is taken)." : MaleficLocked(_sHouse) ? "for sale for " + _sHouse.pb.price.ToString() + " gold, the board on its front door." : _sHouse.Bought ? "yours." : "open to anyone (F1).");
        }

        /// <summary>
        /// Fetches the checker's Update and accessors to its private item and its list of collided
        /// colliders. The postfix is fitted only if Update is found.
        /// </summary>
        private void SawLogsPatch(Harmony harmony)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(PickupableItemCollisionChecker), "Update");
                _touchItem = AccessTools.FieldRefAccess<PickupableItemCollisionChecker, ShipItem>("item");
                _touchCols = AccessTools.FieldRefAccess<PickupableItemCollisionChecker, List<Collider>>("collidedCols");
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(CalvoTixPlugin), "AfterHeldTouchCheck"));
                else Logger.LogWarning("Sailwind Farming: PickupableItemCollisionChecker.Update not found - a bundle of logs used on a saw may still show the game's red outline.");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Sailwind Farming: the saws' red-outline fix was not fitted - " + e.Message);
            }
        }

        // A held bundle of logs touching nothing but the farm's saws loses the game's red outline. It reads
        // PickupableItemCollisionChecker's private fields rather than copying the game's own rule.
        static void AfterHeldTouchCheck(PickupableItemCollisionChecker __instance)
        {
            // Any exception is dropped, which leaves the outline as the game set it.
            try
            {
                ShipItem it = _touchItem(__instance);
                // Only a held item that is showing the red outline and is one of the two log
                // prefabs goes on.
                if (it == null || !it.enableRedOutline || !it.held || Instance == null) return;
                SaveablePrefab sp = it.GetComponent<SaveablePrefab>();
                if (sp == null || (sp.prefabIndex != Instance._kLogItem && sp.prefabIndex != Instance._tsLogItem)) return;
                List<Collider> cs = _touchCols(__instance);
                if (cs == null) return;
                int n = 0;
                foreach (Collider c in cs)
                {
                    if (c == null) continue;
                    // One collider outside all three saws ends the check with the outline kept.
                    // The outline is cleared only when at least one collider was found and every
                    // one belongs to a saw, so an empty list leaves it on.
                    if (c.GetComponentInParent<KiciaSaw>() == null && c.GetComponentInParent<ChronosSaw>() == null && c.GetComponentInParent<TamarackSaw>() == null) return;
                    n++;
                }
                if (n > 0) it.enableRedOutline = false;
            }
            catch (Exception) { }
        }
        // The catalogue: one place on the main island that sells a seed of every farm's crop.

        // whether this stand is the seed catalogue
        bool IsCatalogue { get { return _catSite != null && _site == _catSite; } }

        // The catalogue's list: the guide entry first, then the seed of every crop that grows in a field,
        // in the game's order, then the potted trees.
        List<Entry> CatalogueEntries()
        {
            // The guide entry has index 0, and each seed entry carries its index into Lines or the
            // pot tree's index.
            var list = new List<Entry> { new Entry { kind = EntryKind.Guide, index = 0 } };
            for (int i = 0; i < Lines.Length; i++)
                if (Lines[i].field && !Lines[i].homeOnly) list.Add(new Entry { kind = EntryKind.Seed, index = i });
            foreach (int t in PotTrees) list.Add(new Entry { kind = EntryKind.Seed, index = t });
            return list;
        }

        string CatalogueGuide()
        {
            int left = CatalogueLeft();
            // The number of field changes shown is at least 1, whatever the setting.
            return "The Sailwind Seed Catalogue: the seed of every farm in the Archipelago, sent for and set out " + _site.padText + ". Choose a seed on the left, then buy a crate of it. A crate costs " + CataloguePrice() + " " + LocalName + ".\n\nCarry a crate to the manager of any farm with fields (or to a house garden's book) and it gives " + Mathf.Max(1, _seedChanges.Value) + " field changes to that crop there, as seed from another island does. A farm that grows the crop itself needs no seed of it; a timber yard or a grove takes none.\n\nThe gardens can spare " + CatLimit + " crates " + CatPeriod(false) + ". " + Cap(CatPeriod(true)) + ": " + left + " left. Rice is kept to Fire Fish and is not sold.";
        }

        // The period the crate limit runs over: a season with the climate on, else a quarter of the year in days.
        string CatPeriod(bool now)
        {
            // YearLen()/4 is days, not months, and is at least 1: a 120-day year gives "every 30
            // days".
            int months = Mathf.Max(1, YearLen()/4);
            if (!ClimateOn) return now ? ("these " + months + " days") : ("every " + months + " days");
            return now ? "this season" : "a season";
        }

        // how many crates the gardens can spare in one period
        int CatLimit { get { return _catLimit == null ? 10 : Mathf.Max(1, _catLimit.Value); } }

        int CataloguePrice() { return LocalPrice(_seedPrice.Value); }

        // The season number this moment belongs to (a full turn of them is a year; the count only ever
        // grows, so a season is never sold again however the weather or the time of year move).
        int SeasonNumber(int gameDay)
        {
            int yl = YearLen();
            // doy wraps into 0..yl-1 even for negative days, and year uses floor division.
            int doy = (((gameDay % yl) + yl) % yl), year = Mathf.FloorToInt(gameDay / (float)yl);
            int s;
            // In a 365-day year, days 355 onward give 4, which equals season 0 of the next year,
            // so day 360 of year 0 and day 10 of year 1 both give 4. Other lengths split into
            // equal quarters, with leftover days joining the last: yl 122 gives quarters of 30,
            // and doy 121 gives min(3, 4) = 3.
            if (yl == 365) s = doy >= 355 ? 4 : doy <= 80 ? 0 : doy <= 171 ? 1 : doy <= 263 ? 2 : 3;
            else s = Mathf.Min(3, doy / Mathf.Max(1, yl / 4));
            // Day -1 gives year -1, doy 364 and s 4, so -4 + 4 = 0, the same as day 0.
            return year * 4 + s;
        }

        void CatalogueRead(out int season, out int bought)
        {
            season = -1; bought = 0;
            string raw;
            // Missing, empty or malformed data reads as season -1 with nothing bought.
            if (GameState.modData != null && GameState.modData.TryGetValue(SnCatKey, out raw) && !string.IsNullOrEmpty(raw))
            {
                string[] p = raw.Split(',');
                int a, b;
                // The data needs exactly two integers separated by one comma.
                if (p.Length == 2 && int.TryParse(p[0], out a) && int.TryParse(p[1], out b)) { season = a; bought = b; }
            }
        }

        // How many can still be bought this season.
        int CatalogueLeft()
        {
            int season, bought;
            CatalogueRead(out season, out bought);
            // A count stored for any other season no longer applies, so the full limit is open.
            // The stored count can be above a lowered limit, so the remainder is floored at 0.
            if (season != SeasonNumber(Day)) return CatLimit;
            return Mathf.Max(0, CatLimit - bought);
        }
    }
}
