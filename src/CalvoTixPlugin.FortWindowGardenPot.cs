/*
 * Builds two things for the farm: the keep's windows, and a sellable clay garden pot that is added
 * to the game's own item list. A window gets a frame, two glazed casements and a pair of inside
 * shutters; the shutters are posed open at decreasing angles and tested for overlap until one pose
 * is clear. The pot is cloned once from a plain game item, re-dressed with its own mesh and
 * collider, and cached in _potTemplate, while _potFailed makes any failure final for the run.
 * Harmony hooks grow the item directory before the game fills it, seat the pot afterwards and
 * re-run the fill, with _potRepop stopping the nested run from repeating that. Further hooks keep
 * the pot's crop in spare save fields and let seeds and certain bottles be used on it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
    /// <summary>
    /// Builds a window of the keep: a frame, two glazed casements and a pair
    /// of inside plank shutters.  The shutters try each sill position in turn
    /// and open as wide as they can without meeting anything (on the ground
    /// floor also the kept furnishings); where none fits they are left off.
    /// `square` is the shutters' opening angle when it is less than full.
    /// Returns whether the shutters were built.
    /// </summary>
    private bool FortWindow(Transform g, FortWin w, int n, Material wood, Material boardsM,
        Material glass, int layer, bool check, out int square)
    {
        // Both outputs are set on every path, and _lastFootRaised holds only this call's result
        // until the next call overwrites it.
        square = 0;
        _lastFootRaised = false;
        float[] e = w.o;                                       // within-bay position, jamb span, sill, lintel
        // A horizontal axis square to the wall: a wall running along X gets a Z axis, any other
        // wall an X axis, and inSign picks which side it points to.
        Vector3 fwd = w.alongX ? new Vector3(0f, 0f, -w.inSign) : new Vector3(-w.inSign, 0f, 0f);
        Transform root = new GameObject((w.ground ? "downstairs window g" : "upstairs window ") + n + " ("
            + w.where + ")").transform;
        root.SetParent(g, false);
        // The root stands on the wall's outer line, offset along the wall by the bay position
        // e[0].
        root.localPosition = w.alongX ? V(e[0], 0f, w.outer) : V(w.outer, 0f, e[0]);
        root.localRotation = Quaternion.LookRotation(fwd, Vector3.up);
        // ---- opening ----
        float ha = e[1] * 0.5f;
        // Example: a jamb span e[1] of 1.0 gives ha = 0.5, so the footprint runs from -0.475 to
        // 0.475.
        float fp = -(ha - 0.025f), fq = ha - 0.025f;           // leaf footprint across the wall
        float fi = e[2] + 0.025f, fj = e[3] - 0.025f;          // sill rail, to the lintel's underside
        float plane = -w.plane;                                // casing plane
        // ---- casing: an open frame ----
        Mb frame = new Mb(3.6f, 0.9f, false);
        // The casing is 0.07 deep, centred on the casing plane.
        float fm = plane - 0.035f, fn = plane + 0.035f;
        // Each jamb is 0.07 wide and runs 0.01 past the footprint. The lintel and sill fill only
        // the space between the jamb faces, so the four timbers never overlap.
        frame.Timber(V(fp - 0.01f, fi - 0.01f, fm), V(fp + 0.06f, fj + 0.01f, fn));  // left jamb
        frame.Timber(V(fq - 0.06f, fi - 0.01f, fm), V(fq + 0.01f, fj + 0.01f, fn));  // right jamb
        frame.Timber(V(fp + 0.06f, fj - 0.06f, fm), V(fq - 0.06f, fj + 0.01f, fn)); // lintel
        frame.Timber(V(fp + 0.06f, fi - 0.01f, fm), V(fq - 0.06f, fi + 0.06f, fn)); // sill
        AkMake(root, "window frame", frame, wood, false);
        // ---- casements: two glazed leaves, hung at the jambs ----
        float insL = fp + 0.06f, insR = fq - 0.06f;        // leaf body room, jamb faces to jamb faces
        float topL = fi + 0.06f + LeafHingeIn, botL = fj - 0.06f - LeafHingeIn;
        List<FortCasement> pairC = new List<FortCasement>();
        for (int s = 0; s < 2; s++)
        {
            float hx = s == 0 ? insL + LeafHingeIn : insR - LeafHingeIn;
            // The leaf reaches from its hinge to 2 mm short of the centre line x = 0, so the
            // closed leaves leave a small gap where they meet.
            float w2 = Mathf.Abs(hx) - 0.002f;                 // body up to the hanging stile
            Transform hinge = new GameObject(s == 0 ? "casement hinge (left)" : "casement hinge (right)").transform;
            hinge.SetParent(root, false); hinge.localPosition = V(hx, 0f, plane - 0.02f);
            GameObject leaf = new GameObject("casement"); leaf.transform.SetParent(hinge, false); leaf.layer = layer;
            float ws = s == 0 ? 1f : -1f;
            // cyc mirrors every x offset for the right leaf, so the same numbers build both leaves
            // from the hinge toward the middle. The Min/Max pairs below keep each Timber's first
            // corner the lesser one once the offsets are mirrored.
            Func<float, float> cyc = t => ws * t;
            Mb body = new Mb(3.6f, 0.9f, false);
            // The two stiles, each 0.045 wide, sit at the hinge edge and at the meeting edge. The
            // two rails that follow fill the space between them at the botL and topL ends.
            body.Timber(V(Mathf.Min(cyc(0f), cyc(0.045f)), topL, 0f), V(Mathf.Max(cyc(0f), cyc(0.045f)), botL, 0.04f));
            body.Timber(V(Mathf.Min(cyc(w2 - 0.045f), cyc(w2)), topL, 0f), V(Mathf.Max(cyc(w2 - 0.045f), cyc(w2)), botL, 0.04f));
            body.Timber(V(Mathf.Min(cyc(0.045f), cyc(w2 - 0.045f)), botL - 0.045f, 0f), V(Mathf.Max(cyc(0.045f), cyc(w2 - 0.045f)), botL, 0.04f));
            body.Timber(V(Mathf.Min(cyc(0.045f), cyc(w2 - 0.045f)), topL, 0f), V(Mathf.Max(cyc(0.045f), cyc(w2 - 0.045f)), topL + 0.045f, 0.04f));
            leaf.AddComponent<MeshFilter>().sharedMesh = body.Mesh("casement frame");
            leaf.AddComponent<MeshRenderer>().sharedMaterial = wood;
            BoxCollider bc0 = leaf.AddComponent<BoxCollider>();
            // One box covers the whole leaf; its centre is mirrored like the timbers.
            bc0.center = V(cyc(w2 * 0.5f), (topL + botL) * 0.5f, 0.02f);
            bc0.size = V(w2, botL - topL, 0.04f);
            // glass pane, casting no shadow
            float col0 = Mathf.Min(cyc(0.035f), cyc(w2 - 0.045f + 0.01f));
            float col1 = Mathf.Max(cyc(0.035f), cyc(w2 - 0.045f + 0.01f));
            float row0 = topL + 0.045f - 0.01f, row1 = botL - 0.045f + 0.01f;
            Mb pane = new Mb(1f, false);
            // The same quad is emitted twice, with front and back normals, so the glass renders
            // from both sides at mid-depth z = 0.02.
            pane.FaceUV(V(col0, row0, 0.02f), V(col1, row0, 0.02f), V(col1, row1, 0.02f), V(col0, row1, 0.02f),
                Vector3.forward, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
            pane.FaceUV(V(col0, row0, 0.02f), V(col1, row0, 0.02f), V(col1, row1, 0.02f), V(col0, row1, 0.02f),
                Vector3.back, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
            AkMake(leaf.transform, "casement glass", pane, glass, true);
            // The glass child is found by the name AkMake gave it, and only a found renderer has
            // its shadows turned off.
            Renderer pga = leaf.transform.Find("casement glass") != null
                ? leaf.transform.Find("casement glass").GetComponent<Renderer>() : null;
            if (pga != null) pga.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            FortCasement fc = leaf.AddComponent<FortCasement>();
            fc.hinge = hinge; fc.description = "window";
            // The leaves swing in opposite directions, a quarter turn each about the vertical.
            fc.open = s == 0 ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.Euler(0f, -90f, 0f);
            pairC.Add(fc);
        }
        // ---- inside shutters: the closed-plank assembly ---------------------
        float fe = ha + 0.18f + 0.005f;
        float su = e[3] + 0.1f, sd = 0.072f;
        // The first try starts the shutters 0.1 below the sill. On the ground floor a second try
        // raises their foot to just above the sill, which leaves a shorter leaf.
        float[] tops = w.ground ? new[] { e[2] - 0.1f, e[2] + 0.025f } : new[] { e[2] - 0.1f };
        List<AkShutter> pair = new List<AkShutter>();
        bool kept = false;
        List<BoxCollider> pairC2 = new List<BoxCollider>(2);
        // Each try builds a fresh pair and stops as soon as one pair is kept.
        for (int attempt = 0; attempt < tops.Length && !kept; attempt++)
        {
            float sT = tops[attempt];
            pair.Clear(); pairC2.Clear();
            for (int s = 0; s < 2; s++)
            {
                Transform hinge = new GameObject(s == 0 ? "shutter hinge (left)" : "shutter hinge (right)")
                    .transform;
                hinge.SetParent(root, false); hinge.localPosition = V((s == 0 ? -1f : 1f) * fe, 0f, sd);
                Transform leaf = new GameObject("shutter").transform;
                leaf.SetParent(hinge, false); leaf.gameObject.layer = layer;
                float zs = s == 0 ? 1f : -1f;
                float w3 = fe - 0.002f;
                Mb slabM = new Mb(3.6f, 0.9f, false);
                // Example: w3 = 0.683 gives 0.683 / 0.12 = 5.69, rounded to 6 strips of about
                // 0.114, each trimmed by 2 mm per side. A narrow leaf still gets at least 3
                // strips.
                int bands = Mathf.Max(3, Mathf.RoundToInt(w3 / 0.12f));
                for (int k = 0; k < bands; k++)                // closely laid strips
                {
                    float c0 = zs * (k * w3 / bands + 0.002f), c1 = zs * ((k + 1) * w3 / bands - 0.002f);
                    slabM.Timber(V(Mathf.Min(c0, c1), sT, 0.015f), V(Mathf.Max(c0, c1), su, 0.043f));
                }
                // Two cross battens sit 0.18 in from each end, on the z 0 to 0.015 face in front
                // of the strips.
                foreach (float yy in new[] { sT + 0.18f, su - 0.18f })
                {
                    float p = zs * 0.03f, q = zs * (w3 - 0.03f);
                    slabM.Timber(V(Mathf.Min(p, q), yy - 0.04f, 0f), V(Mathf.Max(p, q), yy + 0.04f, 0.015f));
                }
                leaf.gameObject.AddComponent<MeshFilter>().sharedMesh = slabM.Mesh("shutter boards");
                BoxCollider bx = leaf.gameObject.AddComponent<BoxCollider>();
                bx.center = V(zs * w3 * 0.5f, (sT + su) * 0.5f, 0.0215f);
                bx.size = V(w3, su - sT, 0.043f);
                leaf.gameObject.AddComponent<MeshRenderer>().sharedMaterial = boardsM;
                AkShutter ak = leaf.gameObject.AddComponent<AkShutter>();
                ak.hinge = hinge; ak.shut = Quaternion.identity; ak.description = "shutters";
                pair.Add(ak); pairC2.Add(bx);
            }
            // opening angle: the widest that swings clear
            float[] sqs = new[] { 75f, 60f, 45f };
            bool open = false; float chosen = 0f;
            for (int qi = 0; qi < sqs.Length && !open; qi++)
            {
                float q = sqs[qi];
                for (int s = 0; s < pair.Count; s++)
                {
                    // The left leaf turns by -q and the right by +q. The hinge is posed now so
                    // that the overlap test sees the open position.
                    pair[s].open = Quaternion.Euler(0f, s == 0 ? -q : q, 0f);
                    pair[s].hinge.localRotation = pair[s].open;
                }
                bool hit = false;
                // When check is false, only the ground-floor test of kept furnishings can reject
                // an angle.
                if (check)
                {
                    // This pushes the hinge poses just set into the physics scene. Without it
                    // OverlapBox would test the leaves where they stood before.
                    Physics.SyncTransforms();
                    for (int s = 0; s < pair.Count && !hit; s++)
                    {
                        Transform sh = pair[s].transform;
                        BoxCollider bx = pairC2[s];
                        Vector3 centre = sh.TransformPoint(bx.center);
                        // The box is shrunk by 1 cm per side so that mere contact does not count,
                        // and it is clamped to at least 2 mm. The layer mask skips the leaves' own
                        // layer, and anything under root (frame, casements) is ignored.
                        Vector3 half = Vector3.Scale(bx.size * 0.5f, sh.lossyScale) - Vector3.one * 0.01f;
                        foreach (Collider c in Physics.OverlapBox(centre, Vector3.Max(half, Vector3.one * 0.002f),
                                     sh.rotation, ~(1 << layer), QueryTriggerInteraction.Ignore))
                            if (c != null && !c.transform.IsChildOf(root)) { hit = true; break; }
                    }
                }
                // on the ground floor the shutters must also clear what is kept there
                if (!hit && w.ground)
                    for (int s = 0; s < pair.Count && !hit; s++)
                        if (ShutterMeetsKept(g, pair[s].transform, pairC2[s])) hit = true;
                if (!hit) { open = true; chosen = q; break; }
            }
            if (open)
            {
                kept = true;
                // A full 75° opening reports 0, while 60° or 45° is reported as the angle itself.
                square = chosen < 74f ? Mathf.RoundToInt(chosen) : 0;
                // A pair kept on the second, raised try is flagged through _lastFootRaised.
                _lastFootRaised = attempt > 0;
            }
            else
            {
                // Destroy only takes effect at the end of the frame, so the rejected hinges are
                // also deactivated to take them out of the scene at once.
                foreach (AkShutter sh in pair)
                    if (sh != null && sh.hinge != null) { sh.hinge.gameObject.SetActive(false); UnityEngine.Object.Destroy(sh.hinge.gameObject); }
                pair.Clear(); pairC2.Clear();
            }
        }
        if (!kept)
        {
            foreach (AkShutter sh in pair)
                if (sh != null && sh.hinge != null) UnityEngine.Object.Destroy(sh.hinge.gameObject);
            pair.Clear();
            square = 0;
        }
        // Each shutter receives the array of both leaves, itself included. When no pair is kept
        // the list is empty and nothing is set.
        foreach (AkShutter sh in pair) sh.mates = pair.ToArray();
        // The casements get a shutter array only when both leaves were kept.
        AkShutter[] pairOut = pair.Count == 2 ? pair.ToArray() : null;
        foreach (FortCasement fc in pairC) { fc.mates = pairC.ToArray(); fc.shutters = pairOut;
            // Windows without their own key fall back to a key that differs only by n.
            fc.saveKey = string.IsNullOrEmpty(w.key)
                ? "SailwindFarming.FortWindow." + n : w.key; }
        return pairOut != null;
    }

    internal static bool PotTree(int line)
    {
        // A linear search of PotTrees.
        return Array.IndexOf(PotTrees, line) >= 0;
    }

    internal static bool PotGrows(int line)
    {
        // A line grows in a pot if it is listed as a pot crop or as a pot tree.
        return Array.IndexOf(PotCrops, line) >= 0 || PotTree(line);
    }

    private void BindPots()
    {
        // Default 3000, allowed from 1 to 100000. The value is read only when the pot pattern is
        // first made, and the pattern is cached, so later changes do not reach it during a run.
        _potPrice = Config.Bind("Senna farm", "Potted plant pot price", 3000, new ConfigDescription(
            "A clay pot of earth's market value (Ned: the same as fernpath's potted tobacco, 3000). The "
            + "master gardener at Sen'na asks it in Sen'na's own coin (Emerald Dragons) at the day's rate, "
            + "as the game's shops reckon prices - a little less with a good standing in those seas. The "
            + "Land Planner shows what that comes to.",
            new AcceptableValueRange<int>(1, 100000)));
    }

    // ---- harmony plumbing ----
    private void ArmPots(Harmony h)
    {
        // The prefix grows the directory before the game fills it; the postfix then seats the pot
        // and may re-run the fill.
        Patch(h, typeof(PrefabsDirectory), "PopulateShipItems", "BeforePotPopulate", "AfterPotPopulate");
        // The save and load postfixes carry the pot's crop state in the save record.
        Patch(h, typeof(SaveablePrefab), "PrepareSaveData", null, "AfterPotSave");
        Patch(h, typeof(SaveablePrefab), "Load", null, "AfterPotLoad");
        Patch(h, typeof(ShipItem), "OnItemClick", "BeforePotClick", null, 800);
        Patch(h, typeof(ShipItem), "OnAltActivate", "BeforePotAlt", null, 800);
        Patch(h, typeof(ShipItem), "AllowOnItemClick", null, "AfterAllowOnPot");
        Patch(h, typeof(ShipItemBottle), "AllowOnItemClick", null, "AfterBottleOnPot");
    }

    // Grows the directory so it can hold the pot's save number.
    private static void BeforePotPopulate(PrefabsDirectory __instance)
    {
        try
        {
            // The array is only grown, never shrunk. Errors are swallowed so that the game's own
            // fill still runs.
            if (__instance != null && __instance.directory != null && __instance.directory.Length <= PotNumber)
                System.Array.Resize(ref __instance.directory, PotNumber + 1);
        }
        catch (Exception) { }
    }

    private static void AfterPotPopulate(PrefabsDirectory __instance)
    {
        // During the nested fill started below, _potRepop is true, so this postfix returns at once
        // instead of seating the pot and filling again.
        if (_potRepop || Instance == null) return;
        try
        {
            // _potRepop guards against recursion from the re-populate
            if (Instance.PutPot(__instance))
            {
                _potRepop = true;
                try
                {
                    // The game's own fill is run again through reflection so it rebuilds its lists
                    // with the pot in place. The finally block clears the flag even if that fill
                    // throws.
                    AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null);
                }
                finally { _potRepop = false; }
            }
        }
        catch (Exception e)
        {
            Instance.Logger.LogWarning("Sailwind Farming: putting the garden pot in the game's item list - " + e.Message);
        }
    }

    /// <summary>Makes sure the game's own item list carries the pot under
    /// its save number, checked at most every 3 s unless `now`; re-populates
    /// the item list when the pot was newly seated.</summary>
    internal void KeepPot(bool now = false)
    {
        // KeepPlanter runs on every call, before the throttle is checked.
        KeepPlanter(now);
        // _potKeep holds the earliest time of the next check; with now false, calls within 3 s of
        // the last check return here.
        if (!now && Time.time < _potKeep) return;
        _potKeep = Time.time + 3f;
        try
        {
            PrefabsDirectory d = PrefabsDirectory.instance;
            if (d != null && d.directory != null && PutPot(d))
            {
                _potRepop = true;
                try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(d, null); }
                finally { _potRepop = false; }
            }
        }
        catch (Exception e)
        {
            // _potNotes caps these warnings at three per run.
            if (_potNotes++ < 3) Logger.LogWarning("Sailwind Farming: keeping the garden pot's save number - " + e.Message);
        }
    }

    // Seats the pot under save number 32752, once the directory is long
    // enough.  A slot held by another item is left alone and no pot is sold.
    private bool PutPot(PrefabsDirectory d)
    {
        // Once _potFailed is set, the pot is never seated again this run.
        if (_potFailed || d == null || d.directory == null) return false;
        GameObject pot = PotTemplate(d);
        if (pot == null) return false;
        if (d.directory.Length <= PotNumber) System.Array.Resize(ref d.directory, PotNumber + 1);
        GameObject at = d.directory[PotNumber];
        // A slot that already holds this pattern or any GardenPot counts as done, and nothing
        // re-populates.
        if (at == pot || (at != null && at.GetComponent<GardenPot>() != null)) return false;
        if (at != null)
        {
            _potFailed = true;
            Logger.LogError("Sailwind Farming: save number " + PotNumber + " is held by '" + at.name + "' (another mod) - NO garden pot is sold this run. Tell Ned.");
            return false;
        }
        d.directory[PotNumber] = pot;
        // PutPot returns true only when shipItems is missing or too short, which makes the caller
        // run the game's fill again.
        if (d.shipItems != null && d.shipItems.Length > PotNumber)
        {
            d.shipItems[PotNumber] = pot.GetComponent<ShipItem>();
            return false;                                      // the seat is right - nothing re-populates
        }
        Logger.LogInfo("Sailwind Farming: the garden pot is in the game's item list under save number " + PotNumber + " (made from the game's '" + _potDonor + "').");
        return true;
    }

    // The pot is made from the first plain item of the game's whose name
    // matches, in order, one of the wanted words.
    private UnityEngine.GameObject PotTemplate(PrefabsDirectory d)
    {
        // The pattern is built at most once; a failure is also remembered through _potFailed.
        if (_potTemplate != null) return _potTemplate;
        if (_potFailed) return null;
        GameObject[] dir = d.directory;
        int src = -1;
        // The words are tried in order, each against every slot below 32000, so any "brining jar"
        // wins over any "pot". The match is a case-ignoring substring, so for example "Jar of
        // Pickles" matches "jar".
        string[] wants = new[] { "brining jar", "pot", "vase", "jar", "urn", "jug" };
        foreach (string w in wants)
        {
            for (int i = 0; i < dir.Length && i < 32000; i++)
            {
                GameObject go = dir[i];
                if (go == null || go.name.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                ShipItem si = go.GetComponent<ShipItem>();
                // The donor must be exactly ShipItem, not a subclass, must be saveable, and must
                // not be a Good.
                if (si == null || si.GetType() != typeof(ShipItem)) continue;
                if (go.GetComponent<SaveablePrefab>() == null) continue;
                if (go.GetComponent<Good>() != null) continue;
                src = i;
                break;
            }
            if (src >= 0) break;
        }
        if (src < 0)
        {
            _potFailed = true;
            Logger.LogError("Sailwind Farming: no plain item of the game's to make the garden pot from - no pot is sold.");
            return null;
        }
        try
        {
            GameObject holder = new GameObject("Sailwind Farming garden pot (pattern)");
            // The inactive, scene-surviving holder keeps the clone out of play as a pattern across
            // scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject go = UnityEngine.Object.Instantiate(dir[src], holder.transform, false);
            go.name = "garden pot";
            _potDonor = dir[src].name;
            // strip every child renderer - the garden's own art goes on instead
            foreach (Transform t in new List<Transform>(go.GetComponentsInChildren<Transform>(true)))
                if (t != go.transform && t.GetComponent<Renderer>() != null) UnityEngine.Object.Destroy(t.gameObject);
            // two materials - fired earth, then the soil
            Shader sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf == null) mf = go.AddComponent<MeshFilter>();
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr == null) mr = go.AddComponent<MeshRenderer>();
            Mesh m = PotMesh();
            mf.sharedMesh = m;
            // The material order matches the submeshes: 0 is the clay, 1 is the soil.
            mr.sharedMaterials = new[] {
                Mat(sh, Mottled(64, new Color32(166, 92, 62, 255), 10f, 5, 6501, 0.03f)),
                Mat(sh, Mottled(64, new Color32(30, 22, 16, 255), 10f, 6, 6503, 0.06f))
            };
            // one box collider in place of the donor's
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.center = new Vector3(0f, 0.16f, 0f);
            bc.size = new Vector3(0.36f, 0.32f, 0.36f);
            // DestroyImmediate removes the donor's colliders at once, so only the new box is
            // present when the pattern is used.
            foreach (Collider c in go.GetComponents<Collider>())
                if (c != bc) UnityEngine.Object.DestroyImmediate(c);
            ShipItem si = go.GetComponent<ShipItem>();
            si.name = "clay pot of earth";
            si.value = _potPrice != null ? _potPrice.Value : 3000;
            // Every pot starts unsold, with zero health and amount.
            si.health = 0f; si.amount = 0f; si.sold = false;
            si.description = "";
            si.category = TransactionCategory.materials;
            // The pot's slot is written into the pattern, and AfterPotSave writes it into every
            // save record as well.
            go.GetComponent<SaveablePrefab>().prefabIndex = PotNumber;
            go.AddComponent<GardenPot>();
            _potTemplate = go;
            return go;
        }
        catch (Exception e)
        {
            _potFailed = true;
            Logger.LogError("Sailwind Farming: the garden pot could not be made - " + e.Message + "\n" + e.StackTrace);
            return null;
        }
    }

    // A clay pot of earth: one mesh, two submaterials (fired earth / soil).
    private static Mesh PotMesh()
    {
        List<Vector3> v = new List<Vector3>();
        List<Vector3> nrm = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> t0 = new List<int>(), t1 = new List<int>();
        // 16-gon: wall, rim, inner wall, soil and base - flats with computed normals
        const int N = 16;
        // Each quad adds four vertices with one shared normal, for flat shading, and two triangles
        // (0,1,2) and (0,2,3). UVs come from x+z and y, scaled by 2.
        System.Action<Vector3[], Vector3, List<int>> quad = (p, n, list) =>
        {
            int s = v.Count;
            for (int k = 0; k < 4; k++) { v.Add(p[k]); nrm.Add(n); uv.Add(new Vector2(p[k].x + p[k].z, p[k].y) * 2f); }
            list.Add(s); list.Add(s + 1); list.Add(s + 2); list.Add(s); list.Add(s + 2); list.Add(s + 3);
        };
        for (int i = 0; i < N; i++)
        {
            // Each of the 16 segments spans 22.5°.
            float a = i * 6.2831853f / N, b = (i + 1) * 6.2831853f / N;
            Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Vector3 e = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b));
            Vector3 nn = ((d + e) * 0.5f).normalized;
            // The outer wall flares from radius 0.12 at the base to 0.16 at height 0.3.
            quad(new[] { d * 0.12f, d * 0.16f + Vector3.up * 0.3f, e * 0.16f + Vector3.up * 0.3f, e * 0.12f }, nn, t0);
            // The rim lip is an underside ring at 0.265 from 0.16 out to 0.175, followed by its
            // outer face up to 0.3.
            quad(new[] { d * 0.16f + Vector3.up * 0.265f, d * 0.175f + Vector3.up * 0.265f, e * 0.175f + Vector3.up * 0.265f, e * 0.16f + Vector3.up * 0.265f }, Vector3.down, t0);
            quad(new[] { d * 0.175f + Vector3.up * 0.265f, d * 0.175f + Vector3.up * 0.3f, e * 0.175f + Vector3.up * 0.3f, e * 0.175f + Vector3.up * 0.265f }, nn, t0);
            // The top of the rim runs from 0.175 in to 0.145. The inner wall then tapers down to
            // radius 0.14 at 0.26, where the soil lies.
            quad(new[] { d * 0.175f + Vector3.up * 0.3f, d * 0.145f + Vector3.up * 0.3f, e * 0.145f + Vector3.up * 0.3f, e * 0.175f + Vector3.up * 0.3f }, Vector3.up, t0);
            quad(new[] { d * 0.145f + Vector3.up * 0.3f, d * 0.14f + Vector3.up * 0.26f, e * 0.14f + Vector3.up * 0.26f, e * 0.145f + Vector3.up * 0.3f }, -nn, t0);
            // The soil disc goes to submesh 1; all other faces go to submesh 0. It and the base
            // disc use the centre for two corners of a quad.
            quad(new[] { Vector3.zero + Vector3.up * 0.26f, e * 0.14f + Vector3.up * 0.26f, d * 0.14f + Vector3.up * 0.26f, Vector3.up * 0.26f }, Vector3.up, t1);
            quad(new[] { Vector3.zero, d * 0.12f, e * 0.12f, Vector3.zero }, Vector3.down, t0);
        }
        Mesh m = new Mesh { name = "sailwind farming garden pot" };
        m.SetVertices(v);
        m.SetNormals(nrm);
        m.SetUVs(0, uv);
        m.subMeshCount = 2;
        m.SetTriangles(t0, 0);
        m.SetTriangles(t1, 1);
        // Bounds are recalculated once all vertices and triangles are set.
        m.RecalculateBounds();
        return m;
    }

    // ---- save hooks: the crop rides extraValue1..3 ----
    private static void AfterPotSave(SaveablePrefab __instance, SavePrefabData __result)
    {
        try
        {
            GardenPot gp = __instance != null ? __instance.GetComponent<GardenPot>() : null;
            if (gp == null || __result == null) return;
            // The crop is stored plus one and read back minus one. Example: crop 2 saves as 3 and
            // loads as 2; crop -1 saves as 0.
            __result.extraValue1 = gp.crop + 1;
            __result.extraValue2 = gp.days;
            __result.extraValue3 = gp.since;
            // The record is forced to the pot's slot, whatever the base method wrote there.
            __result.prefabIndex = PotNumber;
        }
        catch (Exception) { }
    }

    private static void AfterPotLoad(SaveablePrefab __instance, SavePrefabData data)
    {
        try
        {
            GardenPot gp = __instance != null ? __instance.GetComponent<GardenPot>() : null;
            if (gp == null || data == null) return;
            // Rounding turns the stored values back into whole numbers.
            gp.crop = Mathf.RoundToInt(data.extraValue1) - 1;
            gp.days = Mathf.RoundToInt(data.extraValue2);
            gp.since = Mathf.RoundToInt(data.extraValue3);
            // Refresh runs only after all three fields are restored.
            gp.Refresh();
        }
        catch (Exception) { }
    }

    // A held seed may be used on a garden pot.
    private static void AfterAllowOnPot(ShipItem __instance, GoPointerButton lookedAtButton, ref bool __result)
    {
        try
        {
            // This only widens the game's answer, never turning true into false. PotSeed(...) >= 0
            // marks the held item as a seed.
            if (!__result && lookedAtButton != null && lookedAtButton.GetComponent<GardenPot>() != null
                && PotSeed(__instance) >= 0) __result = true;
        }
        catch (Exception) { }
    }

    private static void AfterBottleOnPot(ShipItemBottle __instance, GoPointerButton lookedAtButton, ref bool __result)
    {
        try
        {
            // A bottle counts only when it is sold, its amount rounds to 1 and its health is above
            // zero.
            if (!__result && lookedAtButton != null && lookedAtButton.GetComponent<GardenPot>() != null
                && __instance.sold && Mathf.RoundToInt(__instance.amount) == 1 && __instance.health > 0f)
                __result = true;
        }
        catch (Exception) { }
    }
    }
}
