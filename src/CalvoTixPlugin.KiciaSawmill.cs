/*
 * Builds a working sawmill at Kicia Bay, clears the town scenery it would stand in, turns a held
 * bundle of logs into lumber bundles, and sets up the Lion's Fang grove site and house sale.
 * BuildKiciaSawmill creates every piece under the farm frame and keeps the root in _kiciaMill and
 * the saw component in _kiciaSaw; KiciaSceneryCame checks _kiciaMill before it calls KiciaHide,
 * which cuts lumber stacks and a fence panel out of merged town meshes and arms a retry through
 * _kiciaHideTries and _kiciaHideAgain. KiciaSawTake is the saw's use action: it checks the item,
 * room, fee and funds before it creates anything, and it destroys the logs only after every lumber
 * bundle is made. MakeLfSite and BindLionsFang build the Lion's Fang site and its config entries.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>The saw at Kicia Bay: its frame, table, sash, water wheel, shaft and gear.</summary>
        private string BuildKiciaSawmill(Transform fr, Terrain terr)
        {
            // The root is parented with worldPositionStays false, so all local positions below are
            // in the farm frame's space. _kiciaMill is set at once, and KiciaSceneryCame and
            // KiciaHide read it to learn whether the mill stands.
            GameObject root = new GameObject("Sailwind Farming (Kicia Bay sawmill)");
            root.transform.SetParent(fr, false);
            _kiciaMill = root;
            Transform m = root.transform;
            // The frame is built of the DLL's own oak and fir, where they can be read.
            Material oak = FeyWood("oak_beam.jpg");
            Material deal = FeyWood("fir_trim.jpg");
            // Both textures must load for the DLL's woods to be used. If either one fails, oak
            // falls back to _farmTimber, and deal falls back to _farmBoards, or to _farmTimber
            // when that is null as well. The same flag picks the report's closing words.
            bool woods = oak != null && deal != null;
            if (!woods) { oak = _farmTimber; deal = _farmBoards != null ? _farmBoards : _farmTimber; }
            // Every part made through Def gets the same Mb settings, which depend on whether the
            // woods loaded, so a fallback changes all of them at once.
            System.Func<Mb> Def = () => woods ? new Mb(3.6f, 0.9f) : new Mb(1.6f, false);
            // Iron and rock are plain mottled colours.
            Material iron = Mat(_farmSh, Mottled(64, new Color32(60, 60, 62, 255), 6f, 5, 9311, 0.02f));
            // The stone material is also what the log on the track is drawn with.
            Material stone = Mat(_farmSh, Mottled(128, new Color32(94, 72, 52, 255), 10f, 9, 9313, 0.04f));

            // The ground under the saw.
            float gy = FrameGround(terr, fr, KSawAt[0], KSawAt[1]);
            // The saw's pivot stands on the measured ground at KSawAt and turns by KSawYaw. Frame,
            // table, log and sash are all placed in this pivot's local space.
            Vector3 f = new Vector3(KSawAt[0], gy, KSawAt[1]);
            GameObject hd = new GameObject("saw");
            Transform h = hd.transform;
            h.SetParent(m, false);
            h.localPosition = f;
            h.localRotation = Quaternion.Euler(0f, KSawYaw, 0f);

            // The frame: two posts, the tie, the rail the table is fixed to. All wood.
            GameObject frameGo = new GameObject("saw frame");
            frameGo.transform.SetParent(h, false);
            // The world-button layer, so the saw can be used.
            frameGo.layer = WorldButtonLayer();
            Mb frm = Def();
            frm.Timber(V(-0.08f, -0.3f, 0.725f), V(0.08f, 2.7f, 0.885f));
            frm.Timber(V(-0.08f, -0.3f, -0.885f), V(0.08f, 2.7f, -0.725f));
            frm.Timber(V(-0.09f, 2.64f, -1f), V(0.09f, 2.8f, 1f));
            KBeam(frm, V(-1f, -0.1f, 0.805f), V(-0.02f, 1.7f, 0.805f), Vector3.forward, 0.1f, 0.1f);
            KBeam(frm, V(-1f, -0.1f, -0.805f), V(-0.02f, 1.7f, -0.805f), Vector3.forward, 0.1f, 0.1f);
            KBeam(frm, V(1f, -0.1f, 0.805f), V(0.02f, 1.7f, 0.805f), Vector3.forward, 0.1f, 0.1f);
            MeshFilter fmMf = frameGo.AddComponent<MeshFilter>(); fmMf.sharedMesh = frm.Mesh("kicia bay saw frame");
            MeshRenderer fmMr = frameGo.AddComponent<MeshRenderer>(); fmMr.sharedMaterial = oak;
            // Adds one box collider to frameGo from two opposite corners. The centre is their
            // midpoint and the size is their difference: lo (-0.15, 0, -0.9) and hi (0.15, 2.8,
            // 0.9) give centre (0, 1.4, 0) and size (0.3, 2.8, 1.8). All these boxes sit on
            // frameGo, so they share its world-button layer.
            System.Action<Vector3, Vector3> FmBox = (lo, hi) => { BoxCollider bc = frameGo.AddComponent<BoxCollider>(); bc.center = (lo + hi) * 0.5f; bc.size = hi - lo; };
            FmBox(V(-0.15f, 0f, -0.9f), V(0.15f, 2.8f, 0.9f));
            // This box spans x -2.64 to 5.81, the table rails' length: 5.81 - (-2.64) = 8.45 m,
            // the table length the report gives.
            FmBox(V(-2.64f, 0f, -0.66f), V(5.81f, 0.9f, 0.66f));
            FmBox(V(-0.6f, 0.9f, -0.22f), V(4.4f, 1.35f, 0.22f));
            FmBox(V(-2.9f, 0f, -1.7f), V(1.15f, 2.6f, -0.67f));
            // The component's drive, gear, sash, ratio and stroke are filled in near the end, once
            // those parts exist.
            KiciaSaw sm = frameGo.AddComponent<KiciaSaw>(); sm.description = "The saw: hold a bundle of logs and use it here";

            // The table: trestles and rails (oak), the track and its boards (fir).
            Mb tbl = Def(), deck = Def();
            // There is one trestle at each of these five x positions. Each trestle has two legs at
            // z ±0.55 reaching up to 0.74, and a crossbar at 0.3 to 0.4.
            float[] trx = new float[] { -2.4f, -0.7f, 1.3f, 3.3f, 5.5f };
            foreach (float x in trx)
            {
                tbl.Timber(V(x - 0.05f, -0.3f, -0.6f), V(x + 0.05f, 0.74f, -0.5f));
                tbl.Timber(V(x - 0.05f, -0.3f, 0.5f), V(x + 0.05f, 0.74f, 0.6f));
                tbl.Timber(V(x - 0.04f, 0.3f, -0.55f), V(x + 0.04f, 0.4f, 0.55f));
            }
            tbl.Timber(V(-2.64f, 0.72f, -0.61f), V(5.81f, 0.86f, -0.49f));
            tbl.Timber(V(-2.64f, 0.72f, 0.49f), V(5.81f, 0.86f, 0.61f));
            // Three boards on each side, mirrored by s. Between boards there is a 0.005 gap (0.24
            // to 0.245, 0.445 to 0.45), and the gap down the middle is 0.09 (-0.045 to 0.045). The
            // board tops are at 0.902.
            foreach (float s in new float[] { -1f, 1f })
                foreach (float[] z in new float[][] { new float[] { 0.045f, 0.24f }, new float[] { 0.245f, 0.445f }, new float[] { 0.45f, 0.65f } })
                    deck.Timber(V(-1.07f, 0.862f, s * z[0]), V(4.83f, 0.902f, s * z[1]));
            tbl.Make(h, "saw table (rails and trestles)", oak);
            deck.Make(h, "saw table (the track's boards)", deal);

            // The log on the track.
            Mb logs = new Mb(1.4f, false);
            // The log runs from x -0.6 to 4.4, the same span as the third frame collider. With its
            // centre at 1.127 and a radius of 0.22, its underside is at 0.907, just above the
            // board tops at 0.902.
            logs.Log(V(-0.6f, 1.127f, 0f), V(4.4f, 1.127f, 0f), 0.22f, 12);
            logs.Make(h, "log on the track", stone);

            // The sash: its timber, and the blade with its teeth.
            GameObject shd = new GameObject("saw sash (moves)");
            // The sash gets its own transform. It is handed to the saw as sm.sash, so the sash
            // timber and the blade share one transform.
            Transform sh = shd.transform;
            sh.SetParent(h, false);
            Mb sc = Def();
            sc.Timber(V(-0.04f, 0.5f, 0.66f), V(0.04f, 2.5f, 0.72f));
            sc.Timber(V(-0.04f, 0.5f, -0.72f), V(0.04f, 2.5f, -0.66f));
            sc.Timber(V(-0.045f, 2.4f, -0.69f), V(0.045f, 2.48f, 0.69f));
            sc.Timber(V(-0.045f, 0.52f, -0.69f), V(0.045f, 0.6f, 0.69f));
            KBeam(sc, V(0.32f, 1.24f, -0.625f), V(0.02f, 2.06f, -0.625f), Vector3.forward, 0.03f, 0.05f);
            sc.Make(sh, "sash timber", oak);
            Mb bl = new Mb(0.5f);
            // The blade is 0.008 thick, and its cutting edge is at x 0.05.
            bl.Box(V(-0.07f, 0.58f, -0.004f), V(0.05f, 2.42f, 0.004f));
            // One triangular tooth per 0.06 step of height, on each face.
            for (float yy = 0.66f; yy < 2.34f; yy += 0.06f)
                foreach (float s in new float[] { -1f, 1f })
                    bl.Poly(new Vector3[] { V(0.05f, yy, s * 0.004f), V(0.05f, yy + 0.06f, s * 0.004f), V(0.085f, yy + 0.012f, s * 0.004f) },
                            s > 0 ? Vector3.forward : Vector3.back, Vector3.right, Vector3.up);
            bl.Log(V(0.02f, 2.04f, -0.71f), V(0.02f, 2.04f, -0.6f), 0.02f, 6);
            bl.Make(sh, "blade", iron);

            // The shaft's line from the water wheel to the fly wheel, and its lowest clearance over the ground.
            Vector3 hubOff = new Vector3(KWheelAt[0], KWheelAt[1], KWheelAt[2]);
            // Both ends are expressed in the root's space. The hub comes straight from KWheelAt,
            // while the fly wheel's KFlyS is given in the saw's space and is moved through the
            // pivot's rotation and position.
            Vector3 flyOff = h.localPosition + h.localRotation * new Vector3(KFlyS[0], KFlyS[1], KFlyS[2]);
            float worst = float.MaxValue, worstAt = 0f;
            float dist = Vector2.Distance(new Vector2(hubOff.x, hubOff.z), new Vector2(flyOff.x, flyOff.z));
            // The shaft is sampled every 0.5 m of horizontal distance, from 1.5 m out from the hub
            // to 0.5 m short of the fly wheel. Clearance is the shaft's centre height minus 0.11,
            // its radius, minus the ground. If the ends are 2 m apart or less, nothing is sampled,
            // worst stays at float.MaxValue and no lift follows.
            for (float t = 1.5f; t < dist - 0.5f; t += 0.5f)
            {
                Vector3 q = Vector3.Lerp(hubOff, flyOff, t / dist);
                float clr = q.y - 0.11f - FrameGround(terr, fr, q.x, q.z);
                if (clr < worst) { worst = clr; worstAt = t; }
            }
            // The wheel is raised, if need be, so the shaft passes the bank and not the ground.
            float lift = 0f;
            if (worst < 0.05f)
            {
                // The fly wheel's end stays fixed, so raising the hub by L raises the shaft at
                // fraction u = worstAt/dist by L(1-u). The needed lift is therefore the deficit
                // divided by (1-u), with the divisor floored at 0.2 and the result capped at 0.35.
                // Example: worst -0.05, worstAt 3, dist 12 gives 0.1 / 0.75 = 0.133.
                lift = Mathf.Min((0.05f - worst) / Mathf.Max(0.2f, 1f - worstAt / dist), 0.35f);
                hubOff.y += lift;
            }

            // The turning part, and a stop for hulls at the water wheel.
            float wLen = Vector3.Distance(hubOff, flyOff);
            // Local +z points from the hub to the fly wheel, so positions along the shaft are
            // metres from the hub, and the fly wheel sits at z = wLen.
            Quaternion wRot = Quaternion.LookRotation((flyOff - hubOff).normalized, Vector3.up);
            GameObject wgo = new GameObject("water wheel, shaft and fly wheel (turn)");
            Transform wh = wgo.transform;
            wh.SetParent(m, false);
            wh.localPosition = hubOff;
            wh.localRotation = wRot;
            // The stop is a sibling of the turning part, not its child, so it keeps the wheel's
            // pose without inheriting any turning.
            GameObject stop = new GameObject("water wheel hull stop");
            stop.transform.SetParent(m, false);
            stop.transform.localPosition = hubOff;
            stop.transform.localRotation = wRot;
            stop.AddComponent<BoxCollider>().size = new Vector3(3.1f, 3.1f, 1.3f);
            Mb sft = Def();
            // The shaft runs from 1 m behind the hub to 0.3 m past the fly wheel. Its 0.11 radius
            // is the one the clearance test subtracts.
            sft.Log(V(0f, 0f, -1f), V(0f, 0f, wLen + 0.3f), 0.11f, 10);
            sft.Log(V(0f, 0f, -0.55f), V(0f, 0f, 0.55f), 0.2f, 10);
            sft.Make(wh, "shaft", oak);
            // The water wheel and its paddles, then the fly wheel and its cogs.
            Mb fw = Def();
            foreach (float xx in new float[] { -0.44f, 0.44f })
                KWheel(fw, xx, 1.38f, 0.07f, 0.13f, 3, 0.09f);
            // There are twelve paddles, 30 degrees apart and offset by 15, each 1 m long along the
            // shaft at radius 1.34, between the two rims at ±0.44.
            for (int i = 0; i < 12; i++)
            {
                float a = (i * 30f + 15f) * Mathf.Deg2Rad;
                Vector3 d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                KBeam(fw, d * 1.34f - Vector3.forward * 0.5f, d * 1.34f + Vector3.forward * 0.5f, d, 0.32f, 0.03f);
            }

            KWheel(fw, wLen, 1.1400001f, 0.14f, 0.12f, 3, 0.1f);
            // The fly wheel at z = wLen gets 24 cogs, 15 degrees apart, each reaching radially
            // from 1.17 to 1.27.
            for (int i = 0; i < 24; i++)
            {
                float a = i * 15f * Mathf.Deg2Rad;
                Vector3 d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                KBeam(fw, d * 1.1700001f + Vector3.forward * wLen, d * 1.2700001f + Vector3.forward * wLen, Vector3.forward, 0.12f, 0.07f);
            }
            fw.Make(wh, "wheels", deal);

            // The gear and crank, beside the fly wheel.
            GameObject ggo = new GameObject("gear and crank (turn)");
            Transform gh = ggo.transform;
            gh.SetParent(m, false);
            gh.localRotation = wRot;
            // The gear shares the shaft's rotation and sits 1.95 m to the side of the fly wheel,
            // along the wheel's local -x.
            gh.localPosition = flyOff + wRot * new Vector3(-1.95f, 0f, 0f);
            Mb gg = Def();
            KWheel(gg, 0f, 0.61f, 0.12f, 0.1f, 2, 0.08f);
            // There are 15 teeth at 24 degrees each, which makes 360, offset by half a step and
            // running radially from 0.63 to 0.74.
            for (int i = 0; i < 15; i++)
            {
                float a = (i + 0.5f) * 24f * Mathf.Deg2Rad;
                Vector3 d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                KBeam(gg, d * 0.63f, d * 0.74f, Vector3.forward, 0.1f, 0.07f);
            }
            gg.Make(gh, "gear", deal);
            Mb cr = Def();
            cr.Log(V(0f, 0f, 0.15f), V(0f, 0f, -0.76f), 0.06f, 8);
            cr.Log(V(0f, 0f, -0.7f), V(0f, 0f, -0.745f), 0.15f, 12);
            cr.Make(gh, "gear axle and crank", oak);
            Mb pin = new Mb(0.5f);
            // The pin stands 0.05 off the axle's line and runs from the crank disc's face at
            // -0.745 out to -0.86.
            pin.Log(V(0.05f, 0f, -0.745f), V(0.05f, 0f, -0.86f), 0.022f, 6);
            pin.Make(gh, "crank pin", iron);

            // The bearings: a post each side of the shaft, and a strap above and below it.
            Mb brg = Def();
            Vector3 fore = wRot * Vector3.forward;
            // Width is flattened to the horizontal, so paired posts stand level even where the
            // shaft climbs. Fore keeps the slope, so bearing centres follow the shaft.
            Vector3 width = wRot * Vector3.right; width.y = 0f; width.Normalize();
            int bearings = 0;
            // Each call adds two posts and two straps around the centre c for a shaft of radius r,
            // and counts one bearing for the report. The posts reach c.y + r + 0.19, and the
            // straps sit r + 0.066 above and below c and run r + 0.3 to each side.
            System.Action<Vector3, float> Bear = (c, r) =>
            {
                float ground = FrameGround(terr, fr, c.x, c.z);
                foreach (float e in new float[] { -1f, 1f })
                {
                    // Each post starts 0.4 under the ground and stands r + 0.15 to the
                    // side of the shaft's centre.
                    Vector3 jr = new Vector3(c.x, ground - 0.4f, c.z) + width * (e * (r + 0.15f));
                    KBeam(brg, jr, new Vector3(jr.x, c.y + r + 0.19f, jr.z), width, 0.12f, 0.12f);
                }
                foreach (float s in new float[] { -1f, 1f })
                {
                    Vector3 sa = c + Vector3.up * (s * (r + 0.066f));
                    KBeam(brg, sa - width * (r + 0.3f), sa + width * (r + 0.3f), Vector3.up, 0.12f, 0.14f);
                }
                bearings++;
            };
            // There are six bearings along the shaft, measured from the hub. The last two, at wLen
            // - 0.45 and wLen + 0.22, bracket the fly wheel, and the gear's bearing below makes
            // seven in all.
            foreach (float pos in new float[] { -0.8f, 0.8f, 6.9f, 11f, wLen - 0.45f, wLen + 0.22f })
                Bear(hubOff + fore * pos, 0.11f);
            // This bearing sits 0.35 back along the shaft from the gear, with radius 0.06, the
            // crank axle's radius.
            Bear(gh.localPosition + fore * -0.35f, 0.06f);
            brg.Make(m, "shaft bearings", oak);

            // Something to stand against: a solid at the wheel, and one along the shaft.
            GameObject whGo = new GameObject("wheel and shaft (to stand against)");
            whGo.transform.SetParent(m, false);
            whGo.transform.localPosition = hubOff;
            whGo.transform.localRotation = wRot;
            BoxCollider wc = whGo.AddComponent<BoxCollider>();
            wc.center = Vector3.zero; wc.size = new Vector3(3f, 3f, 1.1f);
            // The long collider runs from z -1 to hubz, so its centre is (hubz - 1) / 2 and its
            // length is hubz + 1. With wLen 14, hubz is 11.74, the centre is 5.37 and the length
            // is 12.74.
            float hubz = wLen - 2.26f;
            BoxCollider lc = whGo.AddComponent<BoxCollider>();
            lc.center = new Vector3(0f, 0f, (hubz - 1f) * 0.5f);
            lc.size = new Vector3(0.24f, 0.24f, hubz + 1f);
            sm.drive = wh; sm.gear = gh; sm.sash = sh; sm.ratio = 1.6f; sm.stroke = 0.05f;
            _kiciaSaw = sm;

            // The rise comes from asin of the height difference over the shaft's 3D length. The
            // clamp keeps the argument inside asin's domain.
            float rise = Mathf.Asin(Mathf.Clamp((flyOff.y - hubOff.y) / wLen, -1f, 1f)) * Mathf.Rad2Deg;
            // The clearance reported is the sampled worst plus the lift's share, lift × (1 -
            // worstAt/dist), at that point.
            return "the saw's frame at (" + KSawAt[0] + ", " + KSawAt[1] + ") on ground " + gy.ToString("F2") + " m over the sea (measured 1.36), 2.8 m tall, its table 8.45 m; the water wheel's hub at (" + hubOff.x.ToString("F1") + ", "
                + hubOff.z.ToString("F1") + "), " + hubOff.y.ToString("F2") + " m over the sea" + (lift > 0f ? " (LIFTED " + lift.ToString("F2") + " m so the shaft passes the bank)" : "") + ", the bay's bed under it at "
                + FrameGround(terr, fr, hubOff.x, hubOff.z).ToString("F2") + " (measured -1.4); the shaft " + wLen.ToString("F1")
                + " m, rising " + rise.ToString("F1") + " degrees to the fly wheel at " + flyOff.ToString("F2") + ", clearing the ground by "
                + (worst + lift * (1f - worstAt / dist)).ToString("F2") + " m at its nearest, " + worstAt.ToString("F1") + " m from the wheel (the fence is at 6.7); "
                + bearings + " bearings; " + (woods ? "in the oak and fir the DLL carries." : "in the farm's plain timber (the woods in the DLL could not be read).");
        }

        /// <summary>The lumber stacks and the fence panel under the saw are put away.</summary>
        private void KiciaSceneryCame(Transform scen)
        {
            // Without the farm frame there is nothing to measure against, so nothing is logged
            // either.
            if (_kiciaFrame == null) return;
            Vector3 mk = _kiciaFrame.InverseTransformPoint(scen.position);
            // This scenery is the one already cut: left as it is.
            if (_kiciaCutFor == scen.gameObject && _kiciaCut.Count > 0)
            {
                Logger.LogInfo("CalvoTix: Kicia Bay's town scenery is the one already cut - left as it is.");
                return;
            }
            // Meshes held from an earlier cut are destroyed and the list is emptied before cutting
            // for this scenery. The retry count is reset as well.
            foreach (Mesh ok in _kiciaCut) if (ok != null) UnityEngine.Object.Destroy(ok);
            _kiciaCut.Clear();
            _kiciaCutFor = scen.gameObject; _kiciaHideTries = 0;
            string rep;
            if (_kiciaMill == null) rep = " The sawmill does not stand: the lumber stacks and the fence stay as the game has them.";
            else
            {
                // Each step has its own try, so a failure in one still lets the other run and the
                // report still reaches the log.
                try { rep = KiciaHide(scen); }
                catch (Exception e) { rep = " The lumber stacks and the fence panel could not be put away - " + e.Message + "."; }
            }
            // The small house under the barn is taken out too.
            try { rep += KiciaBarnHide(scen); }
            catch (Exception e) { rep += " The small house under the barn could not be taken out - " + e.Message + "."; }
            Logger.LogInfo("CalvoTix: Kicia Bay's town scenery came - it stands " + mk.ToString("F2") + " from the farm's frame, scale "
                + scen.lossyScale.x.ToString("F2") + ", turned " + scen.eulerAngles.y.ToString("F0") + " degrees." + rep);
        }

        /// <summary>The lumber stacks under the middle awning and the nearest fence panel are cut out of
        /// the town's merged meshes, by the materials they draw with. Until they are found in the merged
        /// meshes, it is tried again a few times.</summary>
        private string KiciaHide(Transform scen)
        {
            // Nothing is cut unless both the frame and the mill exist.
            if (_kiciaFrame == null || _kiciaMill == null)
                return "";
            List<Transform> gone = new List<Transform>();
            // Only a fence panel nearer than 1.2 to KFencePanel is taken, and of those only the
            // nearest.
            int stacks = 0; Transform fence = null; float fentd = 1.2f;
            // Only the scenery's direct children are looked at, with distances taken on x and z in
            // the farm frame's space.
            foreach (Transform t in scen)
            {
                if (t == null) continue;
                Vector3 f = _kiciaFrame.InverseTransformPoint(t.position); Vector2 p = new Vector2(f.x, f.z);
                if (t.name == "lumber" || t.name.StartsWith("lumber ("))
                { if (Vector2.Distance(p, KMiddleAwning) < 3.6f) { gone.Add(t); stacks++; } }
                else if (t.name.StartsWith("fence planks"))
                {
                    float fd = Vector2.Distance(p, KFencePanel);
                    if (fd < fentd) { fentd = fd; fence = t; }
                }
            }
            if (fence != null) gone.Add(fence);
            // When nothing is found, the retry count is reset and no retry is armed.
            if (gone.Count == 0)
            { _kiciaHideTries = 0; return " No lumber stack or fence panel was found where they were measured - the saw may stand in the game's stacks."; }
            // The materials they draw with.
            List<string> which = new List<string>();
            // Material names are collected once each, from every renderer under the chosen
            // objects, inactive ones included, and HideScenery cuts by those names.
            foreach (Transform t in gone)
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && !which.Contains(m.name)) which.Add(m.name);
            int hid = HideScenery(scen, gone, _kiciaCut, which.ToArray());
            string rep = " " + stacks + " lumber stack(s) under the middle awning (measured 7)" + (fence != null ? " and the fence panel '" + fence.name + "'" : " - but NOT the fence panel (none found at the shaft: it passes through the planks)")
                + " put away";
            if (hid == 0)
            {
                // The first empty cut sets eight tries, and each later empty cut takes one off.
                // The next attempt is armed 4 seconds ahead, and the message changes once the
                // count reaches 0.
                _kiciaHideTries = _kiciaHideTries == 0 ? 8 : _kiciaHideTries - 1; _kiciaHideAgain = Time.time + 4f;
                return rep + (_kiciaHideTries > 0 ? ": the town's merged meshes had none of them to cut yet - tried again in a moment." : ", but they were never found in the town's merged meshes - they may still be drawn.");
            }
            _kiciaHideTries = 0;
            return rep + " (" + hid + " merged triangle(s) cut).";
        }

        /// <summary>
        /// The checks run in order, and each refusal shows a note and returns before anything
        /// changes. Lumber is created only after the spots, fee and funds are all checked, and the
        /// logs are destroyed only after every bundle exists.
        /// </summary>
        internal void KiciaSawTake(KiciaSaw saw, PickupableItem held)
        {
            ShipItem held2 = held != null ? held.GetComponent<ShipItem>() : null;
            if (held2 == null || saw == null) return;
            if (saw.Working) { Note("The saw is working."); return; }
            SaveablePrefab hs = held2.GetComponent<SaveablePrefab>();
            // An item without SaveablePrefab gets -1 and is refused as not being logs.
            int idx = hs != null ? hs.prefabIndex : -1;
            if (_kLogItem < 0 || _kLumItem < 0) { Note("The saw cannot work (see the log)."); return; }
            if (idx == _kLumItem) { Note("That is sawn already."); return; }
            if (idx != _kLogItem) { Note("The saw takes a bundle of logs."); return; }
            if (!held2.sold) { Note("Buy it first."); return; }
            Good cargo = held2.GetComponent<Good>();
            if (cargo != null && cargo.GetMissionIndex() > -1) { Note("That is cargo for a delivery."); return; }
            // TsEoLook runs before the financed check.
            TsEoLook();
            if (TsEoFinanced(held2)) { Note("Repay or sell the financed logs first."); return; }
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            // The lumber index must fall inside the prefab directory and point at an entry, and
            // the farm needs a pad to set the lumber on.
            if (dir == null || _kLumItem >= dir.Length || dir[_kLumItem] == null || _kiciaFarm == null || _kiciaFarm.pad == null)
                { Note("The saw cannot work (see the log)."); Logger.LogWarning("CalvoTix: Kicia Bay's saw - no lumber bundle (item " + _kLumItem + ") or no stacking ground."); return; }
            // The lumber is set out on free spots of the stacking ground.
            int wanted = Mathf.Clamp((_kiciaLumber != null ? _kiciaLumber.Value : 2), 1, 4);
            HashSet<int> used = new HashSet<int>();
            List<Vector3> spots = new List<Vector3>();
            for (int i = 0; i < wanted; i++)
            {
                Vector3 spot;
                // The same used set goes to every KiciaFree call.
                if (!KiciaFree(_kLumSize, used, 2000, _kLumLift, held2, out spot)) break;
                spots.Add(spot);
            }
            // All or nothing: if any spot is missing, no bundle is made.
            if (spots.Count < wanted) { Note("No room on the stacking ground south of the awnings for " + wanted + (wanted == 1 ? " bundle" : " bundles") + " of lumber. Take bundles away first."); return; }
            // A log whose health equals KiciaGrownMark within 0.01 counts as grown here and is
            // sawn free. A negative fee setting counts as 0.
            bool owns = Mathf.Abs(held2.health - KiciaGrownMark) < 0.01f;
            int fee = owns || _kiciaSawFee == null ? 0 : Mathf.Max(0, _kiciaSawFee.Value);
            int cur = 0; string coin = "coins";
            // The currency defaults to 0 and "coins" unless OnSite runs the lambda.
            OnSite(_kiciaFarm, () => { cur = LocalCur; coin = LocalName; });
            if (fee > 0 && Coins(cur) < fee)
                { Note("Sawing a bought bundle of logs costs " + fee + " " + coin + " (you have " + Coins(cur) + ").\nLogs from your own plots here are sawn free."); return; }
            Quaternion drop = _kiciaFarm.pad.rotation * _kLumLay;
            List<GameObject> cut = new List<GameObject>();
            try
            {
                foreach (Vector3 spot in spots)
                {
                    GameObject go = UnityEngine.Object.Instantiate(dir[_kLumItem], spot, drop) as GameObject;
                    cut.Add(go);
                    ShipItem ls = go.GetComponent<ShipItem>();
                    // The throw comes after the object is added to cut, so it is rolled back too.
                    if (ls == null) throw new Exception("the game's lumber bundle is not an item");
                    ls.sold = true;
                    Good lg = go.GetComponent<Good>();
                    if (lg != null) lg.RegisterAsMissionless();
                    SaveablePrefab lsv = go.GetComponent<SaveablePrefab>();
                    if (lsv != null) lsv.RegisterToSave();
                }
            }
            catch (Exception e)
            {
                // Every bundle already made is removed, through DestroyItem where there is a
                // ShipItem and plain Destroy otherwise or if that fails. No fee has been taken and
                // the logs are still held.
                foreach (GameObject c in cut)
                {
                    if (c == null) continue;
                    ShipItem cs = c.GetComponent<ShipItem>();
                    try { if (cs != null) cs.DestroyItem(); else UnityEngine.Object.Destroy(c); }
                    catch (Exception) { UnityEngine.Object.Destroy(c); }
                }
                Note("The saw could not do it (see the log).");
                Logger.LogWarning("CalvoTix: Kicia Bay's saw - " + e.Message + "\n" + e.StackTrace);
                return;
            }
            // The fee is taken only after every bundle is made.
            if (fee > 0) Pay(fee, cur, "the saw");
            // The logs are dropped from the hand before they are destroyed, and a failed drop is
            // ignored.
            try { if (held2.held != null) held2.held.DropItem(); } catch (Exception) { }
            held2.DestroyItem();
            // Work is called only after the fee is paid and the logs are gone.
            saw.Work(8f);
            // A sound from the game's own set; if it cannot play, none.
            try { UISounds pick = UISounds.rudderOn; UISoundPlayer.instance.PlayUISound(pick, 0.6f, 0.6f); } catch (Exception) { }
            // The wording follows the count: 2 gives "Two bundles", 1 gives "A bundle", and 3 or 4
            // give the number.
            Note((wanted == 2 ? "Two bundles" : wanted == 1 ? "A bundle" : wanted + " bundles") + " of lumber set out on the stacking ground south of the awnings."
                + (fee > 0 ? "\nPaid " + fee + " " + coin + " to saw bought logs." : owns ? "\nYour own logs: no fee." : ""));
            Logger.LogInfo("CalvoTix: Kicia Bay's saw took a " + (owns ? "grown" : "bought") + " bundle of logs and set out " + wanted + " bundle(s) of lumber" + (fee > 0 ? ", paid " + fee + " " + coin + "." : ", no fee."));
        }
        // ========================================================================
        // Lion's Fang - the house, its coconut grove, its path and its dock.
        // ========================================================================

        /// <summary>The grove's first plot on the Lion's Fang site.</summary>
        private bool IsLfGrove(int plot) { return _lfFarm != null && ReferenceEquals(_site, _lfFarm) && plot == 0; }

        /// <summary>The house is bought - its door opens and what is set down in it is kept.</summary>
        private bool LfHouseOwned { get { return _lfHouse != null && _lfHouse.Bought; } }


        /// <summary>The Lion's Fang coconut grove: its own plots, with no flowers and no seed.</summary>
        private FarmSite MakeLfSite()
        {
            // The site has no flowers, no seed and no blurbs, and it is tied to island 6.
            FarmSite f = new FarmSite(LfPlots) { name = "Lion's Fang", key = LfFarmKey, goName = LfFarmName, island = 6,
                blurbs = new string[0], bookName = "Lion's Fang grove book",
                padText = "on the ground beside the house's door", noFlowers = true, noSeed = true };
            // Coconut is the only line marked native on this site.
            f.native[CoconutLine] = true;
            return f;
        }

        /// <summary>The Lion's Fang settings, and the house as an estate for sale.</summary>
        private void BindLionsFang()
        {
            _lfOn = Config.Bind("Lions Fang estate", "House grove and dock", true, "The house on Lion's Fang (a look-alike of the Oasis Trading Company house, with its roof terrace), the coconut grove that comes with it, the path and the dock. Read when the island is built: restart after changing it.");
            _lfSale = Config.Bind("Lions Fang estate", "House for sale", true, "The house on Lion's Fang can be bought like a house: a for sale board on its door, the door shut until it is paid; once yours, things left in it are saved there, and the coconut grove is yours. Off: its door opens to anyone (what was stored in it is kept).");
            // The price entry is bound inline, with a default of 400 and an accepted range of 1 to
            // 100000. The save number comes from SaveBlock.Adopted with a default of 228, and the
            // volume is a TurnedRect around the house's position.
            _lfHouse = new MaleficEstate { name = "Sailwind Farming (Lion's Fang house)", what = "the house", place = "Lion's Fang", sale = _lfSale, y0 = 9f, y1 = 17.5f, price = Config.Bind("Lions Fang estate", "House price in gold", 400, new ConfigDescription("What the board on the house's door asks, in gold. The coconut grove comes with the house.", new AcceptableValueRange<int>(1, 100000))), number = SaveBlock.Adopted(Config, "Lions Fang estate", "House save number", 228, "house", "the Lion's Fang house"),
                volume = TurnedRect(LfHouseX, LfHouseZ, 0f, -4f, 3.6999998f, -3.6999998f, 3.6999998f) };
        }
    }
}
