/*
 * Builds Coffee Island's structures on the Fire Fish island frame, one step per tick: the house
 * and its dock, the barn, the Coffee 3 pier and its board walk, the coffee bushes, the paths and
 * two dock lamps. Each step asks IslandLoad.BuildTurn (the lamps ask Due instead) and returns
 * early when refused, so the remaining steps wait for a later tick. Fields such as _ciHouseGo,
 * _ciBarnTried, _ciExtras and the saved terrainData records mark what is done. CoffeeBarnPlace
 * picks delivery spots around the finished barn, and Coffee3Landing uses BoardWalk to join its
 * pier to the terrace.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CalvoTix
{
    public partial class CalvoTixPlugin
    {
        void CoffeeIslandTick()
        {
            // Until every piece of Fire Fish state and the house record exist, the tick does
            // nothing, not even the estate ticks at the end.
            if (_cHouse == null || _fireFishFrame == null || _fireFishFarm == null
                || _fireFishFarm.terr == null || _ffIsletWas == null) return;
            Transform fr = _fireFishFrame; Terrain terr = _fireFishFarm.terr;
            if (!AlveLia.IslandLoad.Near(fr)) return;
            if (_ciHouseGo == null)
            {
                // The 30 passed to Due matches the half-minute retry named in the failure warning
                // below.
                if (!AlveLia.IslandLoad.Due(ref _ciTry, ref _ciSeen, FireFishIsland, 30f)) return;
                if (!AlveLia.IslandLoad.BuildTurn()) { _ciTry = 0f; return; }
                try
                {
                    string how = BuildJapHome(fr, terr, CiHouseX, CiHouseZ, CiHouseYaw, _cHouse,
                        CiDockName, 39.59999f, CiDockRun, CiWalkX, CiYardX, _fireFishFarm, out GameObject go,
                        out Transform dock, true, true);
                    // _japYardFoot is read straight after BuildJapHome returns, before any later
                    // build can change it.
                    _ciStepsFoot = _japYardFoot;
                    _ciHouseGo = go;
                    // The house's farm book lists only the three coffee fields.
                    var obB = dock != null ? dock.Find("farm book/open") : null;
                    var obOB = obB != null ? obB.GetComponent<OutpostButton>() : null;
                    if (obOB != null)
                    {
                        obOB.description = "Open the Coffee Island farm book";
                        // The filter keeps field indices 7, 8 and 9 only, the three coffee fields.
                        obOB.click = () => OpenBookOnly(_fireFishFarm, i => i >= 7 && i < 10);
                    }
                    Logger.LogInfo("CalvoTix: Coffee Island's house built - " + how
                        + (obOB != null ? " Its book lists the three coffee fields only."
                            : " (Its book could not be set to the coffee fields only: it lists all of Fire Fish's.)"));
                }
                catch (System.Exception ex)
                {
                    // A build that fails after parenting takes its dock down with it.
                    var bad = fr.Find(KiciaHouseName);
                    if (bad != null) { bad.SetParent(null, false); Object.Destroy(bad.gameObject); }
                    var badDock = fr.Find(CiDockName);
                    if (badDock != null) { badDock.SetParent(null, false); Object.Destroy(badDock.gameObject); }
                    // Clearing _cHouse.building as well lets the next attempt start from nothing.
                    _ciHouseGo = null; _cHouse.building = null;
                    // _ciNotes is shared with the lamp warnings (limit 6), so these warnings stop
                    // after the first few failures.
                    if (_ciNotes++ < 4) Logger.LogWarning("CalvoTix: building Coffee Island's house - " + ex.Message + " - tried again in half a minute.\n" + ex.StackTrace);
                    return;
                }
            }
            if (!_ciBarnTried)
            {
                if (!AlveLia.IslandLoad.BuildTurn()) return;
                // The flag is set before the attempt, so a barn that throws is not tried again.
                _ciBarnTried = true;
                try
                {
                    BuildFarmBarn(fr, terr, CiBarnAt, _cBarn, CiPlace);
                    if (_cBarn.building != null)
                    {
                        Transform t = _cBarn.building.transform;
                        // mu starts at 0 and keeps the lowest ground-minus-floor height at six
                        // points 0.12 m inside the barn's edges. With bW = 6 the x samples are
                        // -2.88, 0 and 2.88, so a negative mu means the ground falls below the
                        // floor somewhere.
                        float bW = CiBarnAt[3], bD = CiBarnAt[4], mu = 0f;
                        foreach (float x in new[] { -bW * 0.5f + 0.12f, 0f, bW * 0.5f - 0.12f })
                            foreach (float z in new[] { -bD * 0.5f + 0.12f, bD * 0.5f - 0.12f })
                            {
                                Vector3 w = t.TransformPoint(new Vector3(x, 0f, z));
                                mu = Mathf.Min(mu, terr.SampleHeight(w) + terr.transform.position.y - t.position.y);
                            }
                        Logger.LogInfo("CalvoTix: Coffee Island's barn stands at ("
                            + CiBarnAt[0] + ", " + CiBarnAt[1] + "), its doors north onto the pier, "
                            + bW + " by " + bD + " m, its floor at " + t.localPosition.y.ToString("F2")
                            + " m (the pier's deck " + 2f + "), "
                            + (mu < -0.6f ? "on posts (" + SageBarnPosts(t, terr, bW, bD) + ")"
                               : "on the ground (within " + (-mu).ToString("F2") + " m all round)")
                            + "; save number " + _cBarn.number.Value
                            + (_cBarn.pb == null ? " NOT held" : "") + ".");
                    }
                }
                catch (System.Exception ex) { Logger.LogWarning("CalvoTix: building Coffee Island's barn - " + ex.Message + "\n" + ex.StackTrace); }
            }
            if (_ciExtras == null)
            {
                if (!AlveLia.IslandLoad.BuildTurn()) return;
                // The holder is created before the pier is built, so if Coffee3Landing throws,
                // this step is not repeated.
                _ciExtras = new GameObject("Sailwind Farming (Coffee Island paths and Coffee 3 pier)");
                _ciExtras.transform.SetParent(fr, false);
                try { Logger.LogInfo("CalvoTix: Coffee 3 - " + Coffee3Landing(fr, terr, _ciExtras.transform)); }
                catch (System.Exception ex) { Logger.LogWarning("CalvoTix: Coffee 3's pier - " + ex.Message + "\n" + ex.StackTrace); }
            }
            // The coffee bushes are placed again whenever the terrain is a new one.
            if (terr.terrainData != _ciCoffeeTd)
            {
                if (!AlveLia.IslandLoad.BuildTurn()) return;
                try { Logger.LogInfo("CalvoTix: Coffee Island - " + CoffeeFieldBushes(fr, terr)); }
                catch (System.Exception ex) { if (_ciBushes == null) _ciCoffeeTd = terr.terrainData; Logger.LogWarning("CalvoTix: the coffee bushes - " + ex.Message + "\n" + ex.StackTrace); }
            }
            // The paths are dug again whenever the terrain is a new one.
            if (terr.terrainData != _ciPathTd)
            {
                if (!AlveLia.IslandLoad.BuildTurn()) return;
                // The terrain is recorded before the attempt, so a failing path is not dug again
                // until the terrain changes.
                _ciPathTd = terr.terrainData;
                try { Logger.LogInfo("CalvoTix: Coffee Island - " + CoffeeIslandPath(fr, terr)); }
                catch (System.Exception ex) { Logger.LogWarning("CalvoTix: Coffee Island's path - " + ex.Message + "\n" + ex.StackTrace); }
            }
            // Two copies of a lit town lightpole, one at each end of the dock's head.
            if (_ciLampGo == null && _fireFishScenery != null && _fireFishScenery.activeInHierarchy
                && AlveLia.IslandLoad.Due(ref _ciLampTry, ref _ciLampSeen, FireFishIsland, 20f))
            {
                try
                {
                    Transform dock = fr.Find(CiDockName);
                    Transform src = null;
                    // The first active "lagoon lightpole" child holding a Light is the source;
                    // inactive lights count too.
                    foreach (Transform s in _fireFishScenery.transform)
                        if (s != null && s.name.StartsWith("lagoon lightpole") && s.gameObject.activeSelf
                            && s.GetComponentInChildren<Light>(true) != null) { src = s; break; }
                    if (dock != null && src != null)
                    {
                        // 39.59999 is the same figure passed to BuildJapHome for the dock. The
                        // lamps stand 1.25 m short of it in dock space, at z = -8.1 and 8.1.
                        float xh = 39.59999f;
                        GameObject holder = new GameObject("dock lamps (Sailwind Farming)");
                        holder.transform.SetParent(dock, false);
                        string put = "";
                        foreach (float side in new[] { -1f, 1f })
                        {
                            var nl = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
                            nl.name = "dock lamp (Sailwind Farming)";
                            nl.transform.position = dock.TransformPoint(new Vector3(xh - 1.6f + 0.35f, 0f, side * 8.1f));
                            // The source's own yaw is removed and the dock's yaw is put in its
                            // place, keeping any tilt. The -1 lamp takes the dock yaw and the +1
                            // lamp that yaw plus 180.
                            nl.transform.rotation = Quaternion.AngleAxis(dock.eulerAngles.y + (side < 0 ? 0f : 180f), Vector3.up)
                                * Quaternion.Inverse(Quaternion.AngleAxis(src.eulerAngles.y, Vector3.up)) * src.rotation;
                            nl.transform.localScale = src.lossyScale;
                            // The copy is activated and every renderer and collider is enabled,
                            // whatever state the source had them in.
                            nl.SetActive(true);
                            foreach (var rr in nl.GetComponentsInChildren<Renderer>(true)) rr.enabled = true;
                            foreach (var cc in nl.GetComponentsInChildren<Collider>(true)) cc.enabled = true;
                            Vector3 r = fr.InverseTransformPoint(nl.transform.position);
                            put += (put.Length > 0 ? " and " : "") + "(" + r.x.ToString("F1") + ", " + r.z.ToString("F1") + ")";
                        }
                        // _ciLampGo is set only when both lamps exist; with no dock or no source,
                        // Due gives the step another try after 20.
                        _ciLampGo = holder;
                        Logger.LogInfo("CalvoTix: Coffee Island - two lamps on its dock, copies of the town's '" + src.name + "', at the T head's two ends " + put + ".");
                    }
                }
                catch (System.Exception ex)
                {
                    if (_ciNotes++ < 6) Logger.LogWarning("CalvoTix: the lamp on Coffee Island's dock - " + ex.Message);
                }
            }
            // These are reached only on ticks where no build step returned early.
            EstateTickOne(_cHouse); EstateTickOne(_cBarn);
            RainBoxesTick();
        }

        // A free spot for a delivery: inside the barn when it is owned, else on the pier before its doors.
        bool CoffeeBarnPlace(HashSet<int> used, out Vector3 pos)
        {
            // The out value stays zero whenever false is returned: either there is no barn or no
            // spot is free.
            pos = Vector3.zero;
            if (_cBarn == null || _cBarn.building == null) return false;
            Transform bt = _cBarn.building.transform;
            bool owned = _cBarn.Bought;
            Transform dock = _fireFishFrame != null ? _fireFishFrame.Find(CiDockName) : null;
            // padText is updated on every call, even when no spot turns out to be free.
            _fireFishFarm.padText = owned ? "in the Coffee Island barn"
                : "on the pier before the Coffee Island barn's doors (the barn is not yours)";
            var spots = new List<Vector3>();
            // An owned barn gives 12 spots (4 by 3) 0.85 m above its floor. An unowned one gives
            // 10 spots (2 by 5) outside, 4.2 and 5.4 m along the barn's x axis, lifted to 0.7 m
            // above the dock.
            if (owned)
            {
                foreach (float x in new[] { -2.2f, -1f, 0.2f, 1.4f })
                    foreach (float z in new[] { -1.3f, 0f, 1.3f })
                        spots.Add(bt.TransformPoint(new Vector3(x, 0.85f, z)));
            }
            else if (dock != null)
            {
                foreach (float x in new[] { 4.2f, 5.4f })
                    foreach (float z in new[] { -2.4f, -1.2f, 0f, 1.2f, 2.4f })
                    {
                        Vector3 p = bt.TransformPoint(new Vector3(x, 0f, z));
                        p.y = dock.position.y + 0.7f;
                        spots.Add(p);
                    }
            }
            // The indices in used refer to whichever list was built, so one set shared across
            // calls in different modes would mark the wrong spots.
            for (int i = 0; i < spots.Count; i++)
            {
                if (used.Contains(i)) continue;
                bool taken = false;
                // The box is turned with the barn and tests all layers, ignoring triggers. A
                // ShipItem on the collider or a parent, or an ItemRigidbody on the collider, marks
                // the spot taken.
                foreach (Collider c in Physics.OverlapBox(spots[i], new Vector3(0.55f, 0.45f, 0.6f), bt.rotation, -1, QueryTriggerInteraction.Ignore))
                    if (c != null && (c.GetComponentInParent<ShipItem>() != null || c.GetComponent<ItemRigidbody>() != null)) { taken = true; break; }
                if (!taken) { used.Add(i); pos = spots[i]; return true; }
            }
            return false;
        }

        // A plank walk from a to b on two stringers, with posts down to the ground where it stands high.
        void BoardWalk(Transform parent, Transform fr, Terrain terr, Vector3 a, Vector3 b, float width, string name)
        {
            // The walk is laid flat in direction: half is horizontal and at right angles to it. If
            // a and b share x and z, both are zero.
            Vector3 along = b - a; along.y = 0f; along.Normalize();
            Vector3 half = Vector3.Cross(Vector3.up, along) * (width * 0.5f);
            Vector3 up = Vector3.up;
            var boards = new Mb(1.2f, 2.4f, false);
            var timber = new Mb(3.6f, 0.9f, false);
            boards.Sheet(a - half, b - half, b + half, a + half, 0.05f);
            // The stringers sit 0.85 of the half-width out from the centre line and 0.16 m down,
            // e.g. 0.765 m out for a 1.8 m walk.
            foreach (float s in new[] { -0.85f, 0.85f })
                FeyBeam(timber, a + half * s - up * 0.16f, b + half * s - up * 0.16f, 0.08f, 0.2f);
            // Posts go only at the one-third and two-thirds points. Each is sunk 0.4 m into the
            // ground and is built only where the ground lies more than 0.5 m below the walk.
            for (int k = 1; k <= 2; k++)
            {
                Vector3 mid = Vector3.Lerp(a, b, k / 3f);
                foreach (float s in new[] { -0.85f, 0.85f })
                {
                    Vector3 foot = mid + half * s;
                    float ground = FrameGround(terr, fr, foot.x, foot.z) - 0.4f;
                    if (ground < mid.y - 0.5f)
                        timber.Timber(V(foot.x - 0.06f, ground, foot.z - 0.06f), V(foot.x + 0.06f, mid.y - 0.22f, foot.z + 0.06f));
                }
            }
            // The lower end is always passed to Ramp first, whichever way a and b run.
            Ramp(parent, name, a.y < b.y ? a : b, a.y < b.y ? b : a, half.normalized, width, 0.12f);
            // The fir textures are used when FeyWood finds them; otherwise the shared farm
            // materials are used.
            boards.Make(parent, name + " boards", FeyWood("fir_floor.jpg") ?? _farmBoards);
            timber.Make(parent, name + " timber", FeyWood("fir_trim.jpg") ?? _farmTimber);
        }

        // The Coffee 3 pier and the board walk up from it to the terrace.
        string Coffee3Landing(Transform fr, Terrain terr, Transform parent)
        {
            Transform island = fr.parent;
            // Coffee3Pier holds x, z, heading in degrees and length, in that order.
            float x = Coffee3Pier[0], z = Coffee3Pier[1], len = Coffee3Pier[3];
            Material groundMat = Mat(_farmSh, Mottled(64, new Color32(128, 118, 104, 255), 10f, 6, 223, 0.02f));
            // The deck height comes back as the built dock's local y and sets where the board walk
            // ends.
            float deck = BuildDockAt(fr, "Sailwind Farming (Coffee 3 pier)", x, 2f, z, Coffee3Pier[2], len, terr,
                island != null ? island.parent : null, _farmSh, _farmTimber, FeyWood("fir_floor.jpg") ?? _farmBoards, groundMat,
                island, false, island, 1, 3f, false, true, 11f, 0f, 0f, false).transform.localPosition.y;
            // The walk starts 0.02 m above the terrace ground at Coffee3WalkN and runs straight to
            // the pier's foot at the same x.
            float walkY = FrameGround(terr, fr, x, Coffee3WalkN) + 0.02f;
            BoardWalk(parent, fr, terr, new Vector3(x, walkY, Coffee3WalkN), new Vector3(x, deck, z), 1.8f, "Coffee 3 walk");
            float ang = Coffee3Pier[2] * Mathf.Deg2Rad;
            // The pier head lies len metres along the heading, e.g. a heading of -90 puts it len
            // metres toward negative z. The ground there, negated, is reported as the water depth.
            float hx = x + Mathf.Cos(ang) * len, hz = z + Mathf.Sin(ang) * len;
            return "a small pier from (" + x + ", " + z + ") south, " + len + " m, its deck at " + deck.ToString("F2")
                + " m, " + (-FrameGround(terr, fr, hx, hz)).ToString("F1") + " m of water at its head (measured about 3), the shore at its foot "
                + FrameGround(terr, fr, x, z).ToString("F2") + " m; a board walk up to the terrace at N " + Coffee3WalkN
                + " (" + walkY.ToString("F2") + " m): " + (walkY - deck).ToString("F2") + " m up in "
                + (Coffee3WalkN - z).ToString("F1") + " m.";
        }
    }
}
