/*
 * Rebuilds a garden layout on the Fort island and reshapes that island's terrain to fit it.
 * BuildFortGarden makes a fresh frame whose axes and metres match the world, places it at the
 * island or at the house's trigger, and hangs a rotated garden frame under it. It then cuts the
 * ground, lays the house tiles and doorway, and hands the yard build to OnSite. FortGround
 * rewrites a heightmap window for the garden pad, the house floor and the courtyard, then calls
 * FortPaint, which swaps paint layers and blends dirt and grass into the splat map. The methods
 * share _fortFrame, _gardenFrame and _fortGroundDone, which marks the TerrainData already cut.
 * EarlyFortCut briefly swaps in a temporary frame so the cut can run before the real build, and
 * restores the fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {

    private void BuildFortGarden(UnityEngine.Transform isl, Terrain terr)
    {
        // Detaching before Destroy matters because Unity destroys at the end of the frame, and
        // until then isl.Find would still return the old frame.
        UnityEngine.Transform old = isl.Find("Sailwind Farming (Fort frame)");
        if (old != null)
        {
            old.SetParent(null, false);
            UnityEngine.Object.Destroy(old.gameObject);
        }
        UnityEngine.Transform transform = new GameObject("Sailwind Farming (Fort frame)").transform;
        transform.SetParent(isl, false);
        Vector3 s = isl.lossyScale;
        // Counter-scales the frame so one local unit is one world metre. An island lossy scale of
        // (2, 1, 0.5) gives a local scale of (0.5, 1, 2), and Max(0.001) keeps a zero scale from
        // dividing by zero.
        transform.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
        // World rotation and position are set after parenting, so the frame's axes stay on the
        // world axes however the island is turned.
        transform.rotation = Quaternion.identity;
        transform.position = isl.position;
        SaveableObject house = FortHouse();
        string anchor = "the island's place";
        if (house != null)
        {
            // Subtracting FortTriggerAt from the house position gives where the frame should sit
            // for that house. The frame moves only for gaps between 0.3 and 30 m: a 5 m gap moves
            // it, while 0.2 m or 40 m leaves it at the island position and only the log text
            // changes.
            Vector3 p = house.transform.position - CalvoTixPlugin.FortTriggerAt;
            Vector3 gap = p - transform.position;
            if (gap.magnitude > 0.3f && gap.magnitude < 30f)
            {
                transform.position = p;
                anchor = "house 203's trigger (" + gap.magnitude.ToString("F2") + " m from the island's place)";
            }
            else
            {
                anchor = "the island's place (house 203's trigger agrees within " + gap.magnitude.ToString("F2") + " m)";
            }
        }
        UnityEngine.Transform transform2 = new GameObject("garden").transform;
        transform2.SetParent(transform, false);
        // GardenAt holds x, z and a yaw in degrees, all in the fort frame; PathPoints reads the
        // same three values.
        transform2.localPosition = new Vector3(GardenAt[0], 0f, GardenAt[1]);
        transform2.localRotation = Quaternion.Euler(0f, GardenAt[2], 0f);
        // New frames invalidate the cached scenery, crop and field objects, and nulling
        // _fortGroundDone lets FortGround cut this terrain again against the new frame.
        this._fortFrame = transform;
        this._gardenFrame = transform2;
        this._fortScen = null;
        this._gardenShownCrop = null;
        this._gardenFieldGo = null;
        this._fortGroundDone = null;
        this._gardenFarm.frame = transform2;
        this._gardenFarm.terr = terr;
        try
        {
            this.FortGround(terr);
        }
        catch (Exception e)
        {
            // A failed cut still marks this TerrainData as done, so FortGround and EarlyFortCut
            // will not try a half-cut terrain again.
            this._fortGroundDone = terr.terrainData;
            base.Logger.LogWarning("CalvoTix: the Fort's ground - " + e.Message + "\n" + e.StackTrace);
        }
        try
        {
            this.HouseTiles(transform, this._farmSh);
        }
        catch (Exception e2)
        {
            base.Logger.LogWarning("CalvoTix: the Fort house's tiles - " + e2.Message + "\n" + e2.StackTrace);
        }
        // Cleared before the attempt and again on failure, so _doorFrame is never left holding a
        // frame from an earlier build.
        this._doorFrame = null;
        try
        {
            this.BackDoorway(transform);
        }
        catch (Exception e3)
        {
            this._doorFrame = null;
            base.Logger.LogWarning("CalvoTix: the Fort house's back doorway - " + e3.Message + "\n" + e3.StackTrace);
        }
        this.ResolveCrates();
        // Each step inside the delegate has its own try, so a grass or bed failure still lets the
        // others run. If the yard itself fails, every reference to the garden is dropped, the
        // whole frame is detached and destroyed, and _fortBuildTry is set 60 s ahead.
        this.OnSite(this._gardenFarm, delegate
        {
            try
            {
                this.GardenYard(transform2, terr);
            }
            catch (Exception e4)
            {
                base.Logger.LogWarning("CalvoTix: the Fort garden could not be built - " + e4.Message + "\n" + e4.StackTrace);
                this._farmGo = null;
                this._pad = null;
                this._gardenFarm.handIn = null;
                this._fortFrame = null;
                this._gardenFrame = null;
                this._gardenFarm.frame = null;
                transform.SetParent(null, false);
                UnityEngine.Object.Destroy(transform.gameObject);
                this._fortBuildTry = Time.time + 60f;
                return;
            }
            int grass = 0;
            try
            {
                grass = this.ClearFortGrass(terr);
            }
            catch (Exception e5)
            {
                base.Logger.LogWarning("CalvoTix: the Fort garden's grass - " + e5.Message);
            }
            try
            {
                this.GardenFields();
            }
            catch (Exception e6)
            {
                base.Logger.LogWarning("CalvoTix: the Fort garden's beds - " + e6.Message);
            }
            base.Logger.LogInfo("CalvoTix: the Fort Aestrin garden built - " + CalvoTixPlugin.GardenPlots.Length + " beds, the tent and its book, the walks; " + grass + " tuft(s) of grass cleared; the frame on " + anchor + ". House 203 " + ((house != null) ? (house.extraSetting ? "is the player's." : "is not bought yet.") : "was not found (the beds wait for it)."));
        });
        // _fortFrame is null here if the delegate has already run and failed, and then no dock is
        // built.
        if (this._fortFrame != null)
        {
            try
            {
                this.FortDock(isl, transform, terr);
            }
            catch (Exception e4)
            {
                base.Logger.LogWarning("CalvoTix: the Fort's small dock - " + e4.Message + "\n" + e4.StackTrace);
            }
        }
        if (transform != null)
        {
            // The frame stays active only while a GameObject named "island 15 M (Fort) scenery"
            // can be found.
            transform.gameObject.SetActive(GameObject.Find("island 15 M (Fort) scenery") != null);
        }
    }

    private void FortDock(UnityEngine.Transform isl, UnityEngine.Transform fr, Terrain terr)
    {
        // The dock tiles use a 64-pixel mottled texture; every placement value for the dock comes
        // from FortDockAt.
        Material tile = CalvoTixPlugin.Mat(this._farmSh, CalvoTixPlugin.Mottled(64, new Color32(128, 118, 104, byte.MaxValue), 10f, 6, 223, 0.02f));
        this.BuildDockAt(fr, "Sailwind Farming (Fort small dock)", CalvoTixPlugin.FortDockAt[0], 1.2f, CalvoTixPlugin.FortDockAt[1], CalvoTixPlugin.FortDockAt[2], CalvoTixPlugin.FortDockAt[3], terr, isl.parent, this._farmSh, this._farmTimber, this._farmBoards, tile, null, false, isl, -1, 9f, true, false, 11f, 0f, 0f, false);
    }

    internal void EarlyFortCut(string why)
    {
        // Runs at most once per rendered frame, and only while the _farm setting is on.
        if (!this._farm.Value || this._earlyCutFrame == Time.frameCount)
        {
            return;
        }
        this._earlyCutFrame = Time.frameCount;
        try
        {
            UnityEngine.Transform island = null;
            try
            {
                // The index lookup is wrapped so a failing Refs.islands access falls through to
                // the lookup by scene path.
                if (Refs.islands != null && FortIsland < Refs.islands.Length)
                {
                    island = Refs.islands[FortIsland];
                }
            }
            catch (Exception) { }
            if (island == null)
            {
                GameObject byPath = GameObject.Find("_shifting world/island 15 M (Fort)");
                if (byPath != null)
                {
                    island = byPath.transform;
                }
            }
            Terrain terr = (island != null) ? island.GetComponentInChildren<Terrain>() : null;
            if (terr == null)
            {
                return;
            }
            // Skips a terrain already cut early, and also one the real frame has already cut.
            if (terr.terrainData == this._earlyCutDone)
            {
                return;
            }
            if (this._fortFrame != null && terr.terrainData == this._fortGroundDone)
            {
                return;
            }
            this._earlyCutDone = terr.terrainData;
            // The temporary frame is built the same way as in BuildFortGarden, but without the
            // snap to the house trigger, so it sits on the island's own position.
            UnityEngine.Transform ghostFrame = new GameObject("Sailwind Farming (Fort early cut)").transform;
            ghostFrame.SetParent(island, false);
            Vector3 s = island.lossyScale;
            ghostFrame.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
            ghostFrame.rotation = Quaternion.identity;
            ghostFrame.position = island.position;
            UnityEngine.Transform ghostGarden = new GameObject("garden").transform;
            ghostGarden.SetParent(ghostFrame, false);
            ghostGarden.localPosition = new Vector3(CalvoTixPlugin.GardenAt[0], 0f, CalvoTixPlugin.GardenAt[1]);
            ghostGarden.localRotation = Quaternion.Euler(0f, CalvoTixPlugin.GardenAt[2], 0f);
            UnityEngine.Transform realFrame = this._fortFrame;
            UnityEngine.Transform realGarden = this._gardenFrame;
            TerrainData realDone = this._fortGroundDone;
            // FortGround reads only these fields, so swapping them makes it cut against the
            // temporary frame. Nulling _fortGroundDone stops its guard from returning early.
            this._fortFrame = ghostFrame;
            this._gardenFrame = ghostGarden;
            this._fortGroundDone = null;
            try
            {
                this.FortGround(terr);
            }
            finally
            {
                // The finally block restores the real fields even if FortGround throws. This also
                // discards the done-mark FortGround set, so a later real build cuts the terrain
                // again with its own frame.
                this._fortFrame = realFrame;
                this._gardenFrame = realGarden;
                this._fortGroundDone = realDone;
                ghostFrame.SetParent(null, false);
                UnityEngine.Object.Destroy(ghostFrame.gameObject);
            }
            base.Logger.LogInfo("CalvoTix: the Fort house's ground cut early, at " + why + " - before the save's items are placed.");
        }
        catch (Exception e)
        {
            base.Logger.LogWarning("CalvoTix: the Fort house's early ground cut - " + e.Message);
        }
    }

    private void FortGround(Terrain terr)
    {
        TerrainData td = terr.terrainData;
        // Returns when this TerrainData is already cut or either frame is missing. The done-mark
        // is set before any work, so a throw below still leaves the terrain marked.
        if (td == this._fortGroundDone || this._fortFrame == null || this._gardenFrame == null)
        {
            return;
        }
        this._fortGroundDone = td;
        int res = td.heightmapResolution;
        Vector3 size = td.size;
        Vector3 to = terr.transform.position;
        // Heightmap samples lie on both edges of the terrain, so the spacing is size/(res-1). For
        // example, 1000 m over 513 samples gives about 1.953 m.
        float cx = size.x / (float)(res - 1);
        float cz = size.z / (float)(res - 1);
        // The corners of the fort-frame rectangle (-4,34)–(64,78) become world points and then
        // sample indices. Floor and ceil widen the window to cover the edges, and an empty or
        // clamped-away window returns without writing.
        Vector3 a = this._fortFrame.TransformPoint(new Vector3(-4f, 0f, 34f));
        Vector3 b = this._fortFrame.TransformPoint(new Vector3(64f, 0f, 78f));
        int c0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.x, b.x) - to.x) / cx), 0, res - 1);
        int c1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(a.x, b.x) - to.x) / cx), 0, res - 1);
        int r0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.z, b.z) - to.z) / cz), 0, res - 1);
        int r1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(a.z, b.z) - to.z) / cz), 0, res - 1);
        if (c1 <= c0 || r1 <= r0)
        {
            return;
        }
        float[,] h = td.GetHeights(c0, r0, c1 - c0 + 1, r1 - r0 + 1);
        float islY = this._fortFrame.position.y;
        // Targets are stored as normalised heights relative to the terrain's base and height. With
        // islY 0, to.y -20, size.y 100, the house floor at 1.34 m becomes (1.34+20)/100 = 0.2134.
        // The tent edge sits at 1.45 m.
        float picnicV = (islY + GardenLevel - to.y) / size.y;
        float houseV = (islY + 1.5f - 0.16f - to.y) / size.y;
        float tentV = (islY + 1.5f - 0.05f - to.y) / size.y;
        Vector2[] yard = this.CourtyardOutline();
        int picnicPts = 0;
        int floorPts = 0;
        int yardPts = 0;
        float deepest = 0f;
        for (int i = 0; i <= r1 - r0; i++)
        {
            for (int k = 0; k <= c1 - c0; k++)
            {
                // Samples are taken at the frame's own height, so the inverse transforms give flat
                // local x and z.
                Vector3 w = new Vector3(to.x + (float)(c0 + k) * cx, islY, to.z + (float)(r0 + i) * cz);
                Vector3 gl = this._gardenFrame.InverseTransformPoint(w);
                Vector3 fl = this._fortFrame.InverseTransformPoint(w);
                // gx and gz measure how far the point lies outside the garden rectangle: x in
                // [-4.9, 12.2], z up to 12.85. A point at local (14.2, 5) gives gx 2, gz 0 and
                // dist 2, which is feathered toward picnicV by 1 - Smooth(0, GardenFeather, 2).
                // Points with z below -0.1 are left untouched, so that side has a hard edge.
                float gx = Mathf.Max(new float[]
                {
                    -4.9f - gl.x,
                    0f,
                    gl.x - 12.2f
                });
                float gz = Mathf.Max(0f, gl.z - 12.85f);
                float dist = Mathf.Sqrt(gx * gx + gz * gz);
                if (dist < GardenFeather && gl.z >= -0.1f)
                {
                    float w2 = 1f - CalvoTixPlugin.Smooth(0f, GardenFeather, dist);
                    h[i, k] = Mathf.Lerp(h[i, k], picnicV, w2);
                    picnicPts++;
                }
                Vector2 flE = new Vector2(fl.x, fl.z);
                if (CalvoTixPlugin.Inside(CalvoTixPlugin.HouseFloor, flE))
                {
                    // Inside the floor outline the ground is only lowered, never raised, and
                    // deepest records the largest cut in metres.
                    if (h[i, k] > houseV)
                    {
                        deepest = Mathf.Max(deepest, (h[i, k] - houseV) * size.y);
                        h[i, k] = houseV;
                        floorPts++;
                    }
                }
                else
                {
                    float hd = CalvoTixPlugin.QuadDistance(CalvoTixPlugin.HouseFloor, flE);
                    if (hd < 1.4f)
                    {
                        // Within 1.4 m outside the floor, the cap rises from tentV at the outline
                        // to the current height at 1.4 m. Only higher ground is lowered, so the
                        // house sits in a shallow bowl.
                        float want = Mathf.Lerp(tentV, h[i, k], hd / 1.4f);
                        if (h[i, k] > want)
                        {
                            h[i, k] = want;
                            floorPts++;
                        }
                    }
                }
                // The courtyard pass runs last, so it overrides the garden and house shaping
                // wherever they overlap, except in the path zone. Inside the yard the ground is
                // set to 0.14 m below the slab top, up or down. A 1.5 m band outside blends back
                // to the existing ground.
                if (!CalvoTixPlugin.PathZone(flE))
                {
                    if (CalvoTixPlugin.Inside(yard, flE))
                    {
                        h[i, k] = (islY + CalvoTixPlugin.TopYDrawn(flE) - 0.14f - to.y) / size.y;
                        yardPts++;
                    }
                    else
                    {
                        float yd = CalvoTixPlugin.QuadDistance(yard, flE);
                        if (yd < 1.5f)
                        {
                            h[i, k] = Mathf.Lerp((islY + CalvoTixPlugin.TopYDrawn(flE) - 0.14f - to.y) / size.y, h[i, k], CalvoTixPlugin.Smooth(0f, 1.5f, yd));
                            yardPts++;
                        }
                    }
                }
            }
        }
        // The window is written back at its own offset (c0, r0).
        CalvoTixPlugin.SetHeightsKeeping(terr, c0, r0, h, "the Fort's ground (house 203, its garden, the courtyard)");
        base.Logger.LogInfo("CalvoTix: the Fort's ground - " + floorPts + " point(s) in and round house 203's ground floor cut under it (the most by " + deepest.ToString("F2") + " m), " + picnicPts + " point(s) of the new garden laid level at " + GardenLevel.ToString("F2") + " m, " + yardPts + " point(s) under and round the courtyard's slabs brought to " + 1.9799999f.ToString("F2") + " m. In memory only.");
        try
        {
            this.FortPaint(terr);
        }
        catch (Exception e)
        {
            base.Logger.LogWarning("CalvoTix: painting the Fort's paths - " + e.Message + "\n" + e.StackTrace);
        }
    }

    private static Vector2[] PathPoints(PathLine p)
    {
        // pts holds flat x,z pairs, so an odd length drops its last value.
        Vector2[] q = new Vector2[p.pts.Length / 2];
        float sn = Mathf.Sin(CalvoTixPlugin.GardenAt[2] * 0.017453292f);
        float cs = Mathf.Cos(CalvoTixPlugin.GardenAt[2] * 0.017453292f);
        for (int i = 0; i < q.Length; i++)
        {
            float x = p.pts[2 * i];
            float z = p.pts[2 * i + 1];
            // Garden-space points (g) are turned by the garden yaw and shifted into the fort
            // frame, matching Unity's rotation about Y. At yaw 90, the point (1, 0) maps to
            // (GardenAt[0], GardenAt[1] - 1).
            q[i] = (p.g ? new Vector2(CalvoTixPlugin.GardenAt[0] + cs * x + sn * z, CalvoTixPlugin.GardenAt[1] - sn * x + cs * z) : new Vector2(x, z));
        }
        return q;
    }

    private static float LineDistance(Vector2[] q, Vector2 p)
    {
        float best = float.MaxValue;
        // Takes the nearest distance to any segment by clamping the projection onto it. A line
        // with fewer than two points returns float.MaxValue, and Max(0.0001) keeps a zero-length
        // segment from dividing by zero.
        for (int i = 0; i + 1 < q.Length; i++)
        {
            Vector2 a = q[i];
            Vector2 b = q[i + 1] - a;
            float u = Mathf.Clamp01(Vector2.Dot(p - a, b) / Mathf.Max(0.0001f, b.sqrMagnitude));
            best = Mathf.Min(best, Vector2.Distance(p, a + b * u));
        }
        return best;
    }

    private static Vector2[] TentFootprint(float grow)
    {
        // The tent footprint is an axis-aligned rectangle in garden coordinates around
        // GardenTentAt, with each half-extent enlarged by grow.
        float e = 2.4056f + grow;
        float fz = 2.5511003f + grow;
        return new Vector2[]
        {
            new Vector2(CalvoTixPlugin.GardenTentAt[0] - e, CalvoTixPlugin.GardenTentAt[1] - fz),
            new Vector2(CalvoTixPlugin.GardenTentAt[0] + e, CalvoTixPlugin.GardenTentAt[1] - fz),
            new Vector2(CalvoTixPlugin.GardenTentAt[0] + e, CalvoTixPlugin.GardenTentAt[1] + fz),
            new Vector2(CalvoTixPlugin.GardenTentAt[0] - e, CalvoTixPlugin.GardenTentAt[1] + fz)
        };
    }

    private List<Vector2[]> FortPathPts()
    {
        // The point lists are built once and cached; FortPaint clears the cache, so each paint run
        // rebuilds them.
        if (this._fortPathPts != null)
        {
            return this._fortPathPts;
        }
        this._fortPathPts = new List<Vector2[]>();
        foreach (PathLine p in CalvoTixPlugin.FortPaths)
        {
            this._fortPathPts.Add(CalvoTixPlugin.PathPoints(p));
        }
        return this._fortPathPts;
    }

    private float DirtAt(Vector2 f, Vector2 gl)
    {
        float best = 0f;
        List<Vector2[]> pts = this.FortPathPts();
        // roughness shifts the measured distance by up to ±0.225 m, so path edges wobble. power,
        // between 0.78 and 1, varies how strongly the dirt shows.
        float roughness = (Mathf.PerlinNoise(f.x * 1.4f + 5.1f, f.y * 1.4f + 9.7f) - 0.5f) * 0.45f;
        float power = 0.78f + 0.22f * Mathf.PerlinNoise(f.x * 2.3f + 31f, f.y * 2.3f + 2f);
        for (int i = 0; i < CalvoTixPlugin.FortPaths.Length; i++)
        {
            float d = CalvoTixPlugin.LineDistance(pts[i], f) + roughness;
            float half = CalvoTixPlugin.FortPaths[i].half;
            if (d < half + 0.25f)
            {
                // Dirt is full up to half-0.1 and fades out by half+0.25, and the strongest path
                // wins. With half 1 and d 0.8, Smooth gives 0, so the weight is power.
                best = Mathf.Max(best, (1f - CalvoTixPlugin.Smooth(half - 0.1f, half + 0.25f, d)) * power);
            }
        }
        // Dirt is also laid within 0.4 m of the tent footprint's outline, at full strength with no
        // noise.
        float td = CalvoTixPlugin.QuadDistance(CalvoTixPlugin.TentFootprint(0f), gl);
        if (td < 0.4f)
        {
            best = Mathf.Max(best, 1f - CalvoTixPlugin.Smooth(0f, 0.4f, td));
        }
        return best;
    }

    private void FortPaint(Terrain terr)
    {
        TerrainData td = terr.terrainData;
        int dirt = CalvoTixPlugin.LayerNamed(td, new string[]
        {
            "Dirt"
        });
        // LayerNamed yields a negative index when no layer matches, and without a dirt layer
        // nothing is painted or swapped.
        if (dirt < 0)
        {
            base.Logger.LogInfo("CalvoTix: the Fort's ground has no 'Dirt' paint - no paths painted.");
            return;
        }
        int grass = CalvoTixPlugin.LayerNamed(td, new string[]
        {
            "Grass Leaves Med",
            "Grass Leaves",
            "fort english grass"
        });
        int grassBrown = CalvoTixPlugin.LayerNamed(td, new string[]
        {
            "Grass Brown"
        });
        if (grass >= 0)
        {
            try
            {
                this.EnglishGrass(terr, grass);
            }
            catch (Exception e)
            {
                base.Logger.LogWarning("CalvoTix: the Fort's grass paint - " + e.Message);
            }
        }
        try
        {
            TerrainLayer[] layers = td.terrainLayers;
            TerrainLayer old = layers[dirt];
            // The dirt layer is replaced only if it is not already "fort dirt" and its tile is
            // wider than 5.01 m. The copy keeps the aspect ratio, so (10, 20) becomes (5, 10).
            if (old != null && old.name != "fort dirt" && old.tileSize.x > 5.01f)
            {
                TerrainLayer nw = new TerrainLayer
                {
                    name = "fort dirt",
                    diffuseTexture = old.diffuseTexture,
                    normalMapTexture = old.normalMapTexture,
                    maskMapTexture = old.maskMapTexture,
                    tileSize = new Vector2(5f, 5f * old.tileSize.y / Mathf.Max(0.01f, old.tileSize.x)),
                    tileOffset = old.tileOffset,
                    specular = old.specular,
                    metallic = old.metallic,
                    smoothness = old.smoothness,
                    normalScale = old.normalScale
                };
                layers[dirt] = nw;
                // The layer array is a copy, so the edited array must be assigned back and the
                // terrain flushed before the change shows.
                td.terrainLayers = layers;
                terr.Flush();
                base.Logger.LogInfo(string.Concat(new string[]
                {
                    "CalvoTix: the Fort's dirt paint '",
                    old.name,
                    "' (tiled every ",
                    old.tileSize.x.ToString("F1"),
                    " m) drawn finer on this ground, every 5 m."
                }));
            }
            else if (old != null)
            {
                base.Logger.LogInfo(string.Concat(new string[]
                {
                    "CalvoTix: the Fort's dirt paint '",
                    old.name,
                    "' is tiled every ",
                    old.tileSize.x.ToString("F1"),
                    " m - left as it is."
                }));
            }
        }
        catch (Exception e)
        {
            base.Logger.LogWarning("CalvoTix: the Fort's dirt paint - " + e.Message);
        }
        this._fortPathPts = null;
        int n = td.alphamapLayers;
        int m = td.alphamapResolution;
        string note = "";
        // Maps under 1024 samples are doubled once per call, for example from 512 to 1024, after
        // Finer upsamples the existing weights.
        if (m < 1024)
        {
            float[,,] made = td.GetAlphamaps(0, 0, m, m);
            made = CalvoTixPlugin.Finer(made, m, n);
            td.alphamapResolution = m * 2;
            td.SetAlphamaps(0, 0, made);
            note = "the paint map made twice as fine, ";
        }
        int res = td.alphamapResolution;
        Vector3 size = td.size;
        Vector3 org = terr.transform.position;
        // Paint cells, unlike height samples, divide the terrain by res, and cell centres are
        // sampled at +0.5. The fort-frame rectangle (-4,36)–(58,82) bounds the window.
        float cx = size.x / (float)res;
        float cz = size.z / (float)res;
        Vector3 a = this._fortFrame.TransformPoint(new Vector3(-4f, 0f, 36f));
        Vector3 b = this._fortFrame.TransformPoint(new Vector3(58f, 0f, 82f));
        int c0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.x, b.x) - org.x) / cx), 0, res - 1);
        int c1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(a.x, b.x) - org.x) / cx), 0, res - 1);
        int r0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.z, b.z) - org.z) / cz), 0, res - 1);
        int r1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(a.z, b.z) - org.z) / cz), 0, res - 1);
        int w = c1 - c0 + 1;
        int u = r1 - r0 + 1;
        if (w <= 0 || u <= 0)
        {
            return;
        }
        float[,,] map = td.GetAlphamaps(c0, r0, w, u);
        int cells = 0;
        int yard = 0;
        for (int vv = 0; vv < u; vv++)
        {
            for (int uu = 0; uu < w; uu++)
            {
                Vector3 pfl3 = new Vector3(org.x + ((float)c0 + (float)uu + 0.5f) * cx, this._fortFrame.position.y, org.z + ((float)r0 + (float)vv + 0.5f) * cz);
                Vector3 l = this._fortFrame.InverseTransformPoint(pfl3);
                Vector3 lg = this._gardenFrame.InverseTransformPoint(pfl3);
                Vector2 pf = new Vector2(l.x, l.z);
                Vector2 gl = new Vector2(lg.x, lg.z);
                float power = this.DirtAt(pf, gl);
                if (power > 0.01f)
                {
                    // Scaling every layer by (1 - power) and adding power to dirt keeps the
                    // weights' sum unchanged. Grass 0.6 and rock 0.4 with power 0.5 become 0.3,
                    // 0.2 and dirt +0.5.
                    for (int k = 0; k < n; k++)
                    {
                        map[vv, uu, k] *= (1f - power);
                    }
                    map[vv, uu, dirt] += power;
                    cells++;
                }
                if (grass >= 0)
                {
                    bool inYard = CalvoTixPlugin.Inside(CalvoTixPlugin.YardOutline, pf) || this.CourtStrip(pf);
                    if (inYard)
                    {
                        // Inside the yard, every layer except dirt and grass is folded into grass,
                        // so the yard shows only grass, dirt and brown grass.
                        float other = 0f;
                        for (int k = 0; k < n; k++)
                        {
                            if (k != dirt && k != grass)
                            {
                                other += map[vv, uu, k];
                                map[vv, uu, k] = 0f;
                            }
                        }
                        map[vv, uu, grass] += other;
                        float n2 = Mathf.PerlinNoise(pf.x * 0.33f + 11.3f, pf.y * 0.33f + 7.1f) * 0.7f + Mathf.PerlinNoise(pf.x * 1.1f + 3.3f, pf.y * 1.1f + 19.7f) * 0.3f;
                        // Two octaves of noise pick worn spots, where up to half of the grass
                        // moves to dirt. Grass 1 with worn 0.5 leaves 0.5 grass and 0.5 dirt.
                        float worn = CalvoTixPlugin.Smooth(0.58f, 0.82f, n2) * 0.5f;
                        float moved = map[vv, uu, grass] * worn;
                        map[vv, uu, grass] -= moved;
                        map[vv, uu, dirt] += moved;
                        if (grassBrown >= 0)
                        {
                            // A separate noise moves up to 40% of the remaining grass to Grass
                            // Brown. Grass 0.5 with brown 0.4 gives 0.3 grass and 0.2 brown, and
                            // the total stays the same.
                            float brown = CalvoTixPlugin.Smooth(0.55f, 0.8f, Mathf.PerlinNoise(pf.x * 0.45f + 40f, pf.y * 0.45f + 3f)) * 0.4f;
                            moved = map[vv, uu, grass] * brown;
                            map[vv, uu, grass] -= moved;
                            map[vv, uu, grassBrown] += moved;
                        }
                        yard++;
                    }
                }
            }
        }
        td.SetAlphamaps(c0, r0, map);
        base.Logger.LogInfo(string.Concat(new string[]
        {
            "CalvoTix: the Fort's paths painted - ",
            note,
            cells.ToString(),
            " paint cell(s) of the ground's '",
            td.terrainLayers[dirt].name,
            "' along ",
            CalvoTixPlugin.FortPaths.Length.ToString(),
            " path(s), over the courtyard and under the tent; ",
            yard.ToString(),
            " cell(s) of the yard made grass with worn patches. In memory only."
        }));
    }

    private void EnglishGrass(Terrain terr, int idx)
    {
        TerrainData td = terr.terrainData;
        TerrainLayer[] layers = td.terrainLayers;
        // An out-of-range index, or a layer already named "fort english grass", leaves the terrain
        // unchanged.
        if (idx < 0 || idx >= layers.Length)
        {
            return;
        }
        TerrainLayer old = layers[idx];
        if (old != null && old.name == "fort english grass")
        {
            return;
        }
        Vector2 oldTile = (old != null) ? old.tileSize : Vector2.zero;
        Vector2 gmeters = new Vector2(6f, 6f);
        // The replacement uses a generated 1024-pixel grass texture tiled every 6 m, with no
        // specular, metal or smoothness. It keeps the old offset, or zero when no old layer
        // exists.
        TerrainLayer nw = new TerrainLayer
        {
            name = "fort english grass",
            diffuseTexture = CalvoTixPlugin.GrassTex(1024, 4461),
            tileSize = gmeters,
            tileOffset = ((old != null) ? old.tileOffset : Vector2.zero),
            specular = Color.black,
            metallic = 0f,
            smoothness = 0f
        };
        layers[idx] = nw;
        // As with the dirt layer, the array must be assigned back and the terrain flushed for the
        // swap to take effect.
        td.terrainLayers = layers;
        terr.Flush();
        base.Logger.LogInfo(string.Concat(new string[]
        {
            "CalvoTix: the Fort's grass paint '",
            (old != null) ? old.name : "?",
            "' (tiled every ",
            oldTile.x.ToString("F1"),
            " m) swapped for our grass on this ground, tiled every ",
            gmeters.x.ToString("F1"),
            " m."
        }));
    }
    }
}
