/*
 * Builds a water-driven sawmill under a camp transform out of procedural meshes: a frame with the
 * saw's colliders, a table and log, a moving sash with its blade, a water wheel on a level shaft
 * ending in a fly wheel, a meshing gear and crank, bearings, and a plank-lined race when a pit
 * spot is known. It then hands the moving transforms to a TamarackSaw component. A cleared pad for
 * lumber and the log and lumber prefab indices are set up separately. TamarackSawTake uses those
 * fields: it checks the held bundle, Economy Overhaul loans (looked up by reflection), room on the
 * pad and the fee, then spawns lumber, charges, destroys the logs and starts the saw. TsFree
 * returns false until _tsPad and _tsRoot are set. A config switch for Spanish moss is bound at the
 * end.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each part below gets its own mesh builder and is made into a child of the saw, the sash,
        /// the wheel transform, the gear transform or the sawmill root. The return value is a
        /// one-line report of the measured results: ground height, wheel size, hub position, shaft
        /// length and bearing count.
        /// </summary>
        private string TsBuildSaw(Transform camp)
        {
            Transform so = new GameObject("sawmill (Kicia Bay's saw, copied)").transform;
            so.SetParent(camp, false);
            // Factories, so each call starts a fresh builder; the oak-style builder mostly goes
            // with _tsOak and the fir-style one with the fir and weathered materials.
            Func<TsMb> mb = () => new TsMb(0.5f, 2f, true);       // oak
            Func<TsMb> mw = () => new TsMb(2.56f, 4.8f, true);   // fir
            float yf = TsCampGround(camp, TsSawE, TsSawN, 21f);
            GameObject saw = new GameObject("saw");
            Transform st = saw.transform;
            st.SetParent(so, false);
            // The saw sits on the ground height just measured, so every part below is placed
            // relative to that ground.
            st.localPosition = new Vector3(TsSawE, yf, TsSawN);
            st.localRotation = Quaternion.identity;
            Transform sl = st;
            // 1. saw frame
            GameObject frameGo = new GameObject("saw frame");
            frameGo.transform.SetParent(sl, false);
            // The frame object holds the TamarackSaw component and its colliders, so it goes on
            // the layer WorldButtonLayer returns.
            frameGo.layer = WorldButtonLayer();
            TsMb mbFrame = mb();
            mbFrame.Timber(V(-0.08f, -0.3f, 0.725f), V(0.08f, 2.7f, 0.885f));
            mbFrame.Timber(V(-0.08f, -0.3f, -0.885f), V(0.08f, 2.7f, -0.725f));
            mbFrame.Timber(V(-0.09f, 2.64f, -1f), V(0.09f, 2.8f, 1f));
            TsBeam(mbFrame, V(-1f, -0.1f, 0.805f), V(-0.02f, 1.7f, 0.805f), Vector3.forward, 0.1f, 0.1f);
            TsBeam(mbFrame, V(-1f, -0.1f, -0.805f), V(-0.02f, 1.7f, -0.805f), Vector3.forward, 0.1f, 0.1f);
            TsBeam(mbFrame, V(1f, -0.1f, 0.805f), V(0.02f, 1.7f, 0.805f), Vector3.forward, 0.1f, 0.1f);
            // the frame's mesh and its colliders (frame, table, log, water side)
            frameGo.AddComponent<MeshFilter>().sharedMesh = mbFrame.Mesh("saw frame");
            frameGo.AddComponent<MeshRenderer>().sharedMaterial = _tsOak;
            // Takes two opposite corners. For example, lo (-0.15, 0, -0.9) and hi (0.15, 2.8, 0.9)
            // give a centre of (0, 1.4, 0) and a size of (0.3, 2.8, 1.8). Each component of lo
            // must not exceed the same component of hi.
            Action<Vector3, Vector3> fcol = (Vector3 lo, Vector3 hi) => { BoxCollider c = frameGo.AddComponent<BoxCollider>(); c.center = (lo + hi) * 0.5f; c.size = hi - lo; };
            fcol(V(-0.15f, 0f, -0.9f), V(0.15f, 2.8f, 0.9f));
            // The table's collider runs from x -2.64 to 5.81, which is the 8.45 m east-west length
            // quoted in the report.
            fcol(V(-2.64f, 0f, -0.66f), V(5.81f, 0.9f, 0.66f));
            fcol(V(-0.6f, 0.9f, -0.22f), V(4.4f, 1.35f, 0.22f));
            fcol(V(-2.9f, 0f, 0.67f), V(1.15f, 2.6f, 1.7f));
            TamarackSaw tss = frameGo.AddComponent<TamarackSaw>();
            tss.description = "The saw: hold a bundle of logs and use it here";
            // 2. saw table: rails, trestles, the track's boards, the log (own material)
            TsMb mbT = mb(), mbB = mw();
            // Five trestles, each made of two legs and a crossbar at 0.3 to 0.4 m.
            foreach (float x in new float[]{-2.4f, -0.7f, 1.3f, 3.3f, 5.5f})
            {
                mbT.Timber(V(x - 0.05f, -0.3f, -0.6f), V(x + 0.05f, 0.74f, -0.5f));
                mbT.Timber(V(x - 0.05f, -0.3f, 0.5f), V(x + 0.05f, 0.74f, 0.6f));
                mbT.Timber(V(x - 0.04f, 0.3f, -0.55f), V(x + 0.04f, 0.4f, 0.55f));
            }
            mbT.Timber(V(-2.64f, 0.72f, -0.61f), V(5.81f, 0.86f, -0.49f));
            mbT.Timber(V(-2.64f, 0.72f, 0.49f), V(5.81f, 0.86f, 0.61f));
            foreach (float z0 in new float[]{-1f, 1f})
            {
                // Three board strips on each side of the centre line, mirrored by z0. The inner
                // edges at ±0.045 leave a 0.09 m gap at z 0, and the blade's plane (z ±0.004) runs
                // through that gap.
                foreach (float[] zr in new float[][]{new float[]{0.045f, 0.24f}, new float[]{0.245f, 0.445f}, new float[]{0.45f, 0.65f}})
                {
                    mbB.Timber(V(-1.07f, 0.862f, z0 * zr[0]), V(4.83f, 0.902f, z0 * zr[1]));
                }
            }
            mbT.Make(sl, "saw table (rails and trestles)", _tsOak);
            mbB.Make(sl, "saw table (the track's boards)", _tsFir);
            TsMb mbL = TsBarkMb();
            TsMb mbLe = new TsMb(0.4f);
            // The bottom of the log is at 1.127 - 0.22 = 0.907 m, just above the boards' top at
            // 0.902 m. Its end faces go into the separate mbLe builder, so they can take _tsEnd.
            mbL.Log(V(-0.6f, 1.127f, 0f), V(4.4f, 1.127f, 0f), 0.22f, 12, mbLe);
            mbL.Make(sl, "log on the track", _tsBark);
            mbLe.Make(sl, "log on the track (ends)", _tsEnd);
            // 3. the blade on its sash
            GameObject disc = new GameObject("saw sash (moves)");
            Transform dt = disc.transform;
            dt.SetParent(sl, false);
            TsMb mbD = mb();
            mbD.Timber(V(-0.04f, 0.5f, 0.66f), V(0.04f, 2.5f, 0.72f));
            mbD.Timber(V(-0.04f, 0.5f, -0.72f), V(0.04f, 2.5f, -0.66f));
            mbD.Timber(V(-0.045f, 2.4f, -0.69f), V(0.045f, 2.48f, 0.69f));
            mbD.Timber(V(-0.045f, 0.52f, -0.69f), V(0.045f, 0.6f, 0.69f));
            TsBeam(mbD, V(0.32f, 1.24f, 0.625f), V(0.02f, 2.06f, 0.625f), Vector3.forward, 0.03f, 0.05f);
            mbD.Make(dt, "sash timber", _tsOak);
            TsMb mbBl = new TsMb(0.5f);
            mbBl.Box(V(-0.07f, 0.58f, -0.004f), V(0.05f, 2.42f, 0.004f));
            // Teeth are 0.06 m tall, stacked from 0.66 m up to 2.34 m.
            for (float y = 0.66f; y < 2.34f; y += 0.06f)
            {
                // Each tooth is drawn twice, once on each face of the 0.008 m blade (z ±0.004),
                // with a normal pointing out of that face. Its tip juts to x 0.085, 0.012 m above
                // the tooth's base.
                foreach (float zs in new float[]{-1f, 1f})
                {
                    mbBl.Poly(new Vector3[]{V(0.05f, y, zs * 0.004f), V(0.05f, y + 0.06f, zs * 0.004f), V(0.085f, y + 0.012f, zs * 0.004f)},
                        zs > 0f ? Vector3.forward : Vector3.back, Vector3.right, Vector3.up);
                }
            }
            mbBl.Log(V(0.02f, 2.04f, 0.71f), V(0.02f, 2.04f, 0.6f), 0.02f, 6, null);
            mbBl.Make(dt, "blade", _tsIron);
            // 4. the fly wheel and its drive gear (turn), and on the water side the water wheel, its shaft and bearings
            Vector3 fly = sl.localPosition + new Vector3(TsFlyS[0], TsFlyS[1], TsFlyS[2]);
            // Only x and z come from the pit; y stays at the fly wheel's height, which makes the
            // shaft level.
            Vector3 hub = _tsPitOk ? new Vector3(_tsPit.x, fly.y, _tsPit.z) : new Vector3(fly.x, fly.y, 23.1f); // with no race found, stand across the old stream course
            float topWater = _tsPitOk ? _tsPit.y : yf - 0.5f;
            // The wheel dips 0.4 - 0.12 m below the water's top, its radius held between
            // 1.38 and 2.6 m.
            float radius = Mathf.Clamp(hub.y - topWater + 0.4f - 0.12f, 1.38f, 2.6f);
            float sLen = Vector3.Distance(hub, fly);
            // With this rotation, the wheel's local +z runs along the shaft, so the shaft spans z
            // 0 to sLen and the fly wheel sits at z = sLen.
            Quaternion rot = Quaternion.LookRotation((fly - hub).normalized, Vector3.up); // the shaft's axis, from the wheel's hub to the fly wheel
            GameObject wheelGo = new GameObject("water wheel, shaft and fly wheel (turn)");
            Transform wt = wheelGo.transform;
            wt.SetParent(so, false);
            wt.localPosition = hub;
            wt.localRotation = rot;
            Transform wl = wt;
            TsMb mbSh = mb(); // the shaft and its collar
            // The shaft sticks out 1 m behind the water wheel and 0.3 m past the fly wheel; the
            // thicker collar is the hub at ±0.55.
            mbSh.Log(V(0f, 0f, -1f), V(0f, 0f, sLen + 0.3f), 0.11f, 10, null);
            mbSh.Log(V(0f, 0f, -0.55f), V(0f, 0f, 0.55f), 0.2f, 10, null);
            mbSh.Make(wl, "shaft", _tsOak);
            // the water wheel: two rims and its blades
            TsMb mbW = mw();
            // The blade count grows with the radius and is rounded down to an even number, with a
            // minimum of 12. At r 1.38, 9 gives 4*2 = 8, which is raised to 12. At r 2.6, 16.96
            // rounds to 17, which gives 8*2 = 16.
            int nb = Mathf.Max(12, Mathf.RoundToInt(radius * 9f / 1.38f) / 2 * 2);
            foreach (float rb in new float[]{-0.44f, 0.44f})
            {
                TsWheel(mbW, rb, radius, 0.07f, 0.13f, 4, 0.09f);
            }
            for (int e = 0; e < nb; e++)
            {
                // The half-step offset puts the blades between the rim's spoke positions, not on
                // them.
                float a = (e + 0.5f) * 360 / nb * Mathf.Deg2Rad;
                Vector3 u = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                // Each blade runs radially (width along u) and spans z ±0.5, which covers both
                // rims at ±0.44.
                TsBeam(mbW, u * (radius - 0.04f) - Vector3.forward * 0.5f, u * (radius - 0.04f) + Vector3.forward * 0.5f, u, 0.32f, 0.03f);
            }
            // the fly wheel, same parts, with its teeth on the outside of the rim
            TsWheel(mbW, sLen, 1.14f, 0.14f, 0.12f, 3, 0.1f);
            for (int e = 0; e < 24; e++)
            {
                float a = e * 15f * Mathf.Deg2Rad;
                Vector3 u = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                TsBeam(mbW, u * 1.17f + Vector3.forward * sLen, u * 1.27f + Vector3.forward * sLen, Vector3.forward, 0.12f, 0.07f);
            }
            mbW.Make(wl, "wheels", _tsFir);
            // the gear (15 teeth on the outside), its axle and crank
            GameObject gearGo = new GameObject("gear and crank (turn)");
            Transform gt = gearGo.transform;
            gt.SetParent(so, false);
            gt.localRotation = rot;
            // The gear's centre is 1.95 m off the shaft's line. Its teeth reach 0.74 and the fly
            // wheel's reach 1.27, so together they span 2.01 m and overlap by 0.06 m: the two
            // wheels mesh.
            gt.localPosition = fly + rot * new Vector3(-1.95f, 0f, 0f);
            TsMb mbG = mw();
            TsWheel(mbG, 0f, 0.61f, 0.12f, 0.1f, 2, 0.08f);
            for (int e = 0; e < 15; e++)
            {
                // There are 15 teeth at 24° spacing, offset by half a step.
                float a = (e + 0.5f) * 24f * Mathf.Deg2Rad;
                Vector3 u = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                TsBeam(mbG, u * 0.63f, u * 0.74f, Vector3.forward, 0.1f, 0.07f);
            }
            mbG.Make(gt, "gear", _tsFir);
            TsMb mbGA = mb();
            mbGA.Log(V(0f, 0f, -0.15f), V(0f, 0f, 0.76f), 0.06f, 8, null);
            mbGA.Log(V(0f, 0f, 0.7f), V(0f, 0f, 0.745f), 0.15f, 12, null);
            mbGA.Make(gt, "gear axle and crank", _tsOak);
            TsMb mbCr = new TsMb(0.5f);
            // The pin is 0.05 m off the gear axle's line.
            mbCr.Log(V(0.05f, 0f, 0.745f), V(0.05f, 0f, 0.86f), 0.022f, 6, null);
            mbCr.Make(gt, "crank pin", _tsIron);
            // 5. the shaft's bearings: two posts and two crossbars each
            TsMb mbP = mb();
            // xd is flattened to the horizontal so that the posts are offset sideways on level
            // ground and the crossbars lie level.
            Vector3 zd = rot * Vector3.forward, xd = rot * Vector3.right;
            xd.y = 0f; xd.Normalize();
            int nbear = 0;
            // Builds one bearing around a shaft of radius r centred at c, with its ground found
            // under c. nbear counts the bearings for the report.
            Action<Vector3, float> bear = (Vector3 c, float r) =>
            {
                float gr = TsCampGround(camp, c.x, c.z, c.y - 1f);
                foreach (float xs in new float[]{-1f, 1f})
                {
                    // Posts stand either side of the shaft, clear of it by 0.15 m, and sink
                    // 0.4 m into the ground.
                    Vector3 f = new Vector3(c.x, gr - 0.4f, c.z) + xd * (xs * (r + 0.15f));
                    TsBeam(mbP, f, new Vector3(f.x, c.y + r + 0.19f, f.z), xd, 0.12f, 0.12f);
                }
                foreach (float ys in new float[]{-1f, 1f})
                {
                    // The crossbars lie just above and just below the shaft, at r + 0.066, and
                    // reach r + 0.3 past it on each side.
                    Vector3 yp = c + Vector3.up * (ys * (r + 0.066f));
                    TsBeam(mbP, yp - xd * (r + 0.3f), yp + xd * (r + 0.3f), Vector3.up, 0.12f, 0.14f);
                }
                nbear++;
            };
            foreach (float zc in new float[]{-0.8f, 0.8f, sLen - 0.45f, sLen + 0.22f})
            {
                // Of these four, only the one at 0.8 can fail the test, and only when sLen is 0.5
                // m or less. With sLen 0.4, for example, 0.8 is not less than 0.7, so only three
                // shaft bearings are built.
                if (zc < sLen + 0.3f) bear(hub + zc * zd, 0.11f);
            }
            // The radius 0.06 matches the gear axle, so with a normal shaft the report counts five
            // bearings.
            bear(gt.localPosition + zd * 0.35f, 0.06f); // the gear's bracket, under the axle
            mbP.Make(so, "shaft bearings", _tsOak);
            // the wheel's race, plank-lined, where one was found
            string pitTxt = "no race (no place for the wheel's pit was found)";
            float wallTop = radius + 0.3f;
            if (_tsPitOk)
            {
                TsMb mbPit = mw();
                // The floor sits 0.85 m below the water's top, as the report states.
                float pitDepth = _tsPit.y - 0.85f;
                foreach (float yd in new float[]{-1f, 1f})
                {
                    float wz = hub.z + yd * 0.62f;
                    // The wall's top follows the ground 0.25 m outside the wall, but never lies
                    // lower than 0.25 m above the water.
                    float wt2 = Mathf.Max(TsCampGround(camp, hub.x, wz + yd * 0.25f, _tsPit.y + 0.3f), _tsPit.y + 0.25f);
                    // The walls run parallel to x at hub.z ±0.62, leaving 0.12 m between each wall
                    // and the blade ends at ±0.5. They are 2 * wallTop long, which is the wheel's
                    // diameter plus 0.6.
                    mbPit.Timber(V(hub.x - wallTop, pitDepth, wz - 0.03f), V(hub.x + wallTop, wt2, wz + 0.03f));
                    // Three studs stand on the outer face of each wall: one at each end and one at
                    // the middle.
                    foreach (float xw in new float[]{-wallTop + 0.1f, 0f, wallTop - 0.1f})
                    {
                        mbPit.Timber(V(hub.x + xw - 0.06f, pitDepth, wz + yd * 0.03f), V(hub.x + xw + 0.06f, wt2, wz + yd * 0.15f));
                    }
                }
                // The floor is 0.06 m thick, lies just under pitDepth and fills the space between
                // the two walls.
                mbPit.Timber(V(hub.x - wallTop, pitDepth - 0.06f, hub.z - 0.62f), V(hub.x + wallTop, pitDepth, hub.z + 0.62f));
                mbPit.Make(so, "the wheel's race (plank walls and floor)", _tsWeather);
                pitTxt = "its race dug 0.85 m under the stream's water, plank-lined, " + (2f * wallTop).ToString("F1") + " m long";
            }
            // colliders over the wheel and along the shaft to stand against
            GameObject wallGo = new GameObject("wheel and shaft (to stand against)");
            wallGo.transform.SetParent(so, false);
            wallGo.transform.localPosition = hub;
            wallGo.transform.localRotation = rot;
            BoxCollider cwc = wallGo.AddComponent<BoxCollider>();
            cwc.center = Vector3.zero;
            cwc.size = new Vector3(2f * radius + 0.3f, 2f * radius + 0.3f, 1.1f);
            float facLen = Mathf.Max(0.5f, sLen - 1.4f);
            BoxCollider csc = wallGo.AddComponent<BoxCollider>();
            // The shaft box starts at z 0.55, past the hub collar. With sLen 4, for example, it
            // runs 2.6 m to z 3.15, stopping 0.85 m short of the fly wheel. It is never shorter
            // than 0.5 m.
            csc.center = new Vector3(0f, 0f, 0.55f + facLen * 0.5f);
            csc.size = new Vector3(0.24f, 0.24f, facLen);
            tss.drive = wt;
            tss.gear = gt;
            tss.sash = dt;
            // 1.6 is 24 fly-wheel teeth over 15 gear teeth.
            tss.ratio = 1.6f;
            // This equals the crank pin's 0.05 m offset from the gear axle.
            tss.stroke = 0.05f;
            // Kept in a field, so the saw built here is the one the plugin refers to later.
            _tsSaw = tss;
            return "Kicia Bay's saw copied: its frame at E " + TsSawE + " N " + TsSawN + " on ground " + yf.ToString("F2") + " m, 2.8 m tall, its table 8.45 m east-west, its fly wheel, gear and crank on the water side; the water wheel " + (2f * radius).ToString("F1") + " m across, upright, its hub at E " + hub.x.ToString("F1") + " N " + hub.z.ToString("F1") + ", " + hub.y.ToString("F2") + " m (the race's water " + topWater.ToString("F2") + " m), " + pitTxt + "; the shaft " + sLen.ToString("F1") + " m, level; " + nbear + " bearings";
        }

        /// <summary>
        /// Sets _tsPad, which TsFree and TamarackSawTake need in order to place lumber. It is
        /// placed at the clear spot's centre, on the camp's ground there.
        /// </summary>
        private string TsBuildPad(Transform camp)
        {
            Vector2 c = TsClearSpot.center;
            float y = TsCampGround(camp, c.x, c.y, 21f);
            _tsPad = TsFrame(camp, "the saw's lumber ground (kept clear)", c.x, y, c.y, 90f);
            return "the ground kept clear for the saw's lumber: " + TsClearSpot.width.ToString("F1") + " x " + TsClearSpot.height.ToString("F1") + " m at the saw's west end";
        }

        /// <summary>
        /// Stores the prefab indices of the logs and the lumber; a negative index means not found,
        /// and TamarackSawTake refuses to work then. The lumber's size, lift and lay are only
        /// updated when the lumber is found and measured, so otherwise the earlier values stay.
        /// </summary>
        private string TsItems()
        {
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return "the game's item list was not there to check the logs and lumber";
            int log = KiciaItem(dir, LogItem, "logs"), lum = KiciaItem(dir, LumberItem, "lumber");
            _tsLogItem = log; _tsLumItem = lum;
            if (lum >= 0 && KiciaMeasure(dir[lum], out Vector3 lpos, out Quaternion lrot, out float llift))
            {
                _tsLumSize = lpos; _tsLumLift = llift; _tsLumLay = lrot;
            }
            return "the saw takes '" + (log >= 0 ? dir[log].name : "NO LOGS FOUND") + "' and makes '" + (lum >= 0 ? dir[lum].name : "NO LUMBER FOUND") + "' (" + _tsLumSize.x.ToString("F2") + " x " + _tsLumSize.y.ToString("F2") + " x " + _tsLumSize.z.ToString("F2") + " m laid flat)";
        }

        // one lumber bundle's place at the saw's west end (local, on the pad - the bundle's own angle), 0.22 m apart, not on top of another item; false when the run is full
        private bool TsFree(Vector3 size, HashSet<int> used, ShipItem ignore, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (_tsPad == null || _tsRoot == null) return false;
            // Slots are laid out in a grid with a 0.3 m margin and 0.22 m gaps. For example, a 6 m
            // side with 1.2 m bundles gives (6 - 0.3 + 0.22) / 1.42 = 4.17, so 4 slots along that
            // side. The bundle's z size runs along the pad's local z (nx) and its x size along
            // local x (nz).
            float hx = TsClearSpot.width * 0.5f, hz = TsClearSpot.height * 0.5f;
            int nx = Mathf.FloorToInt((2f * hx - 0.3f + 0.22f) / (size.z + 0.22f));
            int nz = Mathf.FloorToInt((2f * hz - 0.3f + 0.22f) / (size.x + 0.22f));
            if (nx < 1 || nz < 1) return false;
            ItemRigidbody ignoreRb = null;
            // If the rigidbody lookup fails, the item is still matched through its ShipItem.
            try { if (ignore != null) ignoreRb = ignore.GetItemRigidbody(); } catch (Exception) { }
            // Slot ids are row-major. Ids already in used are skipped, so repeated calls with one
            // set return distinct slots.
            for (int id = 0; id < nx * nz; id++)
            {
                if (used.Contains(id)) continue;
                int i = id / nz, j = id % nz;
                Vector3 world = _tsPad.TransformPoint(new Vector3((j - (nz - 1) * 0.5f) * (size.x + 0.22f), 0f, (i - (nx - 1) * 0.5f) * (size.z + 0.22f)));
                Vector3 gl = _tsRoot.InverseTransformPoint(world);
                float gY = TkApi.Ground(gl.x, gl.z);
                // The height comes from TkApi's ground in _tsRoot's space; when that is NaN, the
                // pad's own height is used.
                float y = float.IsNaN(gY) ? world.y : _tsRoot.TransformPoint(new Vector3(gl.x, gY, gl.z)).y;
                bool busy = false;
                // The box floats 0.1 m above the ground. Only hits that carry a ShipItem or an
                // ItemRigidbody count as busy; ignore, the held logs, never blocks a slot.
                foreach (Collider hit in Physics.OverlapBox(new Vector3(world.x, y + 0.1f + size.y * 0.5f, world.z),
                    size * 0.5f, _tsPad.rotation, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (hit == null) continue;
                    ShipItem si = hit.GetComponentInParent<ShipItem>();
                    ItemRigidbody rb = hit.GetComponent<ItemRigidbody>();
                    if (ignore != null && (si == ignore || (rb != null && rb == ignoreRb))) continue;
                    if (si != null || rb != null) { busy = true; break; }
                }
                if (busy) continue;
                used.Add(id);
                // The bundle is lifted by its measured amount so that it rests on the ground, not
                // in it.
                pos = new Vector3(world.x, y + _tsLumLift, world.z);
                return true;
            }
            return false;
        }

        // the saw works once at a time; it takes a bundle of the game's logs and sets out lumber bundles at its west end, each as if bought; bought logs pay the saw's fee, logs off your own timber plots are free
        internal void TamarackSawTake(TamarackSaw saw, PickupableItem held)
        {
            // Every check up to the spawning returns with only a note, before anything changes, so
            // a refused bundle stays in hand.
            ShipItem si = held != null ? held.GetComponent<ShipItem>() : null;
            if (si == null || saw == null) return;
            if (saw.Working)
            {
                Note("The saw is working.");
                return;
            }
            SaveablePrefab sp = si.GetComponent<SaveablePrefab>();
            int pi = sp != null ? sp.prefabIndex : -1;
            if (_tsLogItem < 0 || _tsLumItem < 0)
            {
                Note("The saw cannot work (see the log).");
                return;
            }
            if (pi == _tsLumItem)
            {
                Note("That is sawn already.");
                return;
            }
            if (pi != _tsLogItem)
            {
                Note("The saw takes a bundle of logs.");
                return;
            }
            if (!si.sold)
            {
                Note("Buy it first.");
                return;
            }
            Good g = si.GetComponent<Good>();
            if (g != null && g.GetMissionIndex() > -1)
            {
                Note("That is cargo for a delivery.");
                return;
            }
            TsEoLook();
            if (TsEoFinanced(si))
            {
                Note("Repay or sell the financed logs first.");
                return;
            }
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null || _tsLumItem >= dir.Length || dir[_tsLumItem] == null || _tsPad == null)
            {
                Note("The saw cannot work (see the log).");
                Logger.LogWarning("Merchant Landholdings: the Tamarack saw - no lumber bundle (item " + _tsLumItem + ") or no clear ground.");
                return;
            }
            // The config value is clamped to 1 to 4. With no config entry, it defaults to 2.
            int n = Mathf.Clamp(_tsLumber != null ? _tsLumber.Value : 2, 1, 4);
            HashSet<int> used = new HashSet<int>();
            List<Vector3> spots = new List<Vector3>();
            // All spots are found before anything spawns, with one shared used set, so every
            // bundle gets its own slot.
            for (int k = 0; k < n; k++)
            {
                if (!TsFree(_tsLumSize, used, si, out Vector3 at)) break;
                spots.Add(at);
            }
            // All or nothing: if even one bundle has no room, nothing is sawn.
            if (spots.Count < n)
            {
                Note("No room at the saw's west end for " + n + (n == 1 ? " bundle" : " bundles") + " of lumber. Take bundles away first.");
                return;
            }
            // Logs grown on your own plots are recognised by their health being within 0.01 of
            // KiciaGrownMark.
            bool mine = Mathf.Abs(si.health - KiciaGrownMark) < 0.01f;
            // The fee is 0 for your own logs or when there is no config entry, and a negative
            // setting is treated as 0.
            int fee = mine || _tsSawFee == null ? 0 : Mathf.Max(0, _tsSawFee.Value);
            string cur = "Aestrin Crowns";
            try { string c = PlayerGold.GetCurrencyName(2); if (!string.IsNullOrEmpty(c)) cur = c; } catch (Exception) { }
            // Currency slot 2 is both read and charged. If the array is shorter, you are taken to
            // have 0.
            int have = PlayerGold.currency != null && PlayerGold.currency.Length > 2 ? PlayerGold.currency[2] : 0;
            if (fee > 0 && have < fee)
            {
                Note("Sawing a bought bundle of logs costs " + fee + " " + cur + " (you have " + have + ").\nLogs from your own timber plots are sawn free.");
                return;
            }
            Quaternion rot = _tsPad.rotation * _tsLumLay;
            List<GameObject> spawned = new List<GameObject>();
            // The bundles are spawned before any money or logs are taken. If any step fails, the
            // catch removes every bundle spawned so far, and the fee, the logs and the saw stay
            // untouched.
            try
            {
                foreach (Vector3 at in spots)
                {
                    GameObject bd = UnityEngine.Object.Instantiate(dir[_tsLumItem], at, rot);
                    spawned.Add(bd);
                    ShipItem bsi = bd.GetComponent<ShipItem>();
                    if (bsi == null) throw new Exception("the game's lumber bundle is not an item");
                    bsi.sold = true; // as if bought
                    Good bg = bd.GetComponent<Good>();
                    if (bg != null) bg.RegisterAsMissionless();
                    SaveablePrefab bsp = bd.GetComponent<SaveablePrefab>();
                    if (bsp != null) bsp.RegisterToSave();
                }
            }
            catch (Exception e)
            {
                foreach (GameObject bd in spawned)
                {
                    if (bd == null) continue;
                    ShipItem bsi = bd.GetComponent<ShipItem>();
                    try
                    {
                        if (bsi != null) bsi.DestroyItem();
                        else UnityEngine.Object.Destroy(bd);
                    }
                    catch (Exception) { UnityEngine.Object.Destroy(bd); }
                }
                Note("The saw could not do it (see the log).");
                Logger.LogWarning("Merchant Landholdings: the Tamarack saw - " + e.Message + "\n" + e.StackTrace);
                return;
            }
            // the fee and the log
            if (fee > 0)
            {
                PlayerGold.currency[2] -= fee;
                try { DayLogs.instance.dayLogs[2].LogTransaction(-fee, TransactionCategory.PortFee); } catch (Exception) { }
                try { UISoundPlayer.instance.PlayGoldSound(); } catch (Exception) { }
            }
            // The bundle is released from the hand before it is destroyed.
            try { if (si.held != null) si.held.DropItem(); } catch (Exception) { }
            si.DestroyItem();
            // This starts the saw, after which the Working check at the top refuses further
            // bundles.
            saw.Work(8f);
            try { UISoundPlayer.instance.PlayUISound(UISounds.buttonClick, 0.6f, 0.6f); } catch (Exception) { }
            Note((n == 2 ? "Two bundles" : n == 1 ? "A bundle" : n + " bundles") + " of lumber set out at the saw's west end." + (fee > 0 ? "\nPaid " + fee + " " + cur + " to saw bought logs." : mine ? "\nYour own logs: no fee." : ""));
            Logger.LogInfo("Merchant Landholdings: the Tamarack saw took a " + (mine ? "grown" : "bought") + " bundle of logs and set out " + n + " bundle(s) of lumber" + (fee > 0 ? ", paid " + fee + " " + cur + "." : ", no fee."));
        }

        // Economy Overhaul's loans, looked up once: a bundle still on a loan is refused by the saws
        private void TsEoLook()
        {
            // The flag is set before the try, so a failed lookup is not retried.
            if (_tsEoLooked) return;
            _tsEoLooked = true;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(TsEoGuid, out PluginInfo info) || info == null || info.Instance == null)
                {
                    Logger.LogInfo("Merchant Landholdings: the saws (Tamarack, Kicia Bay, Chronos) - Economy Overhaul is not loaded: no loans to mind.");
                    return;
                }
                _tsEoHere = true;
                Assembly asm = info.Instance.GetType().Assembly;
                Type loans = asm.GetType("EconomyOverhaul.Loans");
                Type loanCargo = asm.GetType("EconomyOverhaul.CargoState");
                // Looks up the static Find(ShipItem), public or not. If it is not found,
                // TsEoFinanced lets every bundle through.
                if (loans != null) _tsEoFind = loans.GetMethod("Find", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[]{typeof(ShipItem)}, null);
                if (loanCargo != null) _tsEoLoan = loanCargo.GetField("loan", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Logger.LogInfo("Merchant Landholdings: the saws (Tamarack, Kicia Bay, Chronos) mind Economy Overhaul " + (info.Metadata != null ? info.Metadata.Version.ToString() : "?") + ": financed logs " + (_tsEoFind != null ? "refused" : "NOT checked (its Loans.Find not found)") + ".");
            }
            catch (Exception e) { Logger.LogWarning("Merchant Landholdings: the Tamarack saw - Economy Overhaul's rules could not be looked up - " + e.Message); }
        }

        private bool TsEoFinanced(ShipItem si)
        {
            // Without Economy Overhaul, its Find method or an item, a bundle counts as not
            // financed.
            if (!_tsEoHere || _tsEoFind == null || si == null) return false;
            try
            {
                object ld = _tsEoFind.Invoke(null, new object[]{si});
                if (ld == null) return false;
                // Once a record is found, only a loan field holding false clears the bundle; a
                // non-bool value counts as financed. Without the field, any record counts as
                // financed.
                if (_tsEoLoan != null) { object v = _tsEoLoan.GetValue(ld); return !(v is bool) || (bool)v; }
                return true;
            }
            catch (Exception e)
            {
                // The warning is logged once, but every failed check still refuses the bundle.
                if (!_tsEoWarned) { _tsEoWarned = true; Logger.LogWarning("Merchant Landholdings: a saw - Economy Overhaul's loan check failed - " + e.Message + " (the logs are refused, to be safe)."); }
                return true;
            }
        }

        // the switch for the Spanish moss on tropical trees by the houses
        private void BindMoss()
        {
            // Sits under the "Decor" section, defaults to on, and is stored in _mossOn.
            _mossOn = Config.Bind("Decor", "Spanish moss on tropical trees by the houses", true,
                "Grey-green Spanish moss hanging from the swamp trees, fat trees and eastern trees within 40 m of a house you can buy (ours and the game's), in the warm seas (Al'Ankh and Emerald). Never lower than 2.4 m over the ground. Hung as each island's scenery comes: switching it off takes effect when the island comes again.");
        }
    }
}
