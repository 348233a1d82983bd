/*
 * Builds a sawmill into the Tamarack mod's island camp and tears it down when that island goes.
 * TkSawHook checks that the other plugin is loaded at TkApiMin or newer, then registers
 * TsCampBuilt and TsIslandGone as its callbacks. TsTick catches up when a camp root stands that
 * was not the one built for. BuildTamarackSaw clears the earlier build with TsForget, resolves
 * materials in TsMats, then builds pavilion, saw and pad as separate steps, where a failing step
 * is reported and skipped. TsMb.Own points at _tsOwn only during the build, and TsForget destroys
 * whatever _tsOwn holds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ─── The Tamarack saw: the sawmill built in the Tamarack mod's camp ───
        void TkSawHook()
        {
            PluginInfo their;
            // A missing or null entry returns before _tsHooked is set, so TsTick stays idle for
            // the whole session.
            if (!Chainloader.PluginInfos.TryGetValue(TkMartelloGuid, out their) || their == null)
            {
                Logger.LogInfo("Merchant Landholdings: Tamarack Island & Dalkey Reef is not loaded - no Tamarack sawmill (and no camp for the timber plots).");
                return;
            }
            System.Version v = their.Metadata != null ? their.Metadata.Version : null;
            // A null version counts as too old; System.Version compares its parts numerically, so
            // 1.2 is older than 1.10.
            if (v == null || v < TkApiMin)
            {
                Logger.LogInfo("Merchant Landholdings: the Tamarack mod loaded is " + (v != null ? v.ToString() : "of no version") + ", older than " + TkApiMin + " - it builds its own saw in its camp; none is built from here.");
                return;
            }
            try
            {
                // If Hook throws, _tsHooked stays false and no catch-up is tried later.
                TkApi.Hook(TsCampBuilt, TsIslandGone);
                _tsHooked = true;
                Logger.LogInfo("Merchant Landholdings: the Tamarack sawmill will be built with the camp of Tamarack Island & Dalkey Reef " + v + " (TamarackApi.CampBuilt).");
            }
            catch (System.Exception e) { Logger.LogWarning("Merchant Landholdings: the Tamarack sawmill could not be hooked to the Tamarack mod's camp - " + e.GetType().Name + ": " + e.Message + " - no saw there."); }
        }

        void TsCampBuilt(Transform camp, Transform root)
        {
            // The exception is caught here so a failed build does not escape into the caller of
            // this callback.
            try { Logger.LogInfo("Merchant Landholdings: the Tamarack sawmill - " + BuildTamarackSaw(camp, root) + "."); }
            catch (System.Exception e) { Logger.LogWarning("Merchant Landholdings: the Tamarack sawmill could not be built - " + e.Message + "\n" + e.StackTrace); }
        }

        /// <summary>
        /// The reason is ignored; clearing _tsCamp lets the next camp root be built for afresh.
        /// </summary>
        void TsIslandGone(string why) { TsForget(); }

        // If the camp is already standing and our mill is not, catch it up.
        void TsTick()
        {
            if (!_tsHooked) return;
            Transform root = TkApi.CampRoot();
            // Skips when there is no camp, when it is the camp already built for, or when the root
            // has no parent, since that parent is handed on as the root.
            if (root == null || root == _tsCamp || root.parent == null) return;
            // When BuildTurn says no, nothing changes and a later tick tries again.
            if (!IslandLoad.BuildTurn()) return;
            Logger.LogInfo("Merchant Landholdings: the Tamarack camp stands without our sawmill - built now: " + BuildTamarackSaw(root, root.parent) + ".");
        }

        // Everything built for an earlier camp goes, and the camp's materials with it.
        void TsForget()
        {
            // Destroyed Unity objects compare equal to null, so entries already gone are skipped.
            foreach (UnityEngine.Object o in _tsOwn)
                if (o != null) UnityEngine.Object.Destroy(o);
            _tsOwn.Clear();
            _tsSaw = null;
            _tsPad = null;
            _tsCamp = null;
            _tsRoot = null;
            _tsPitOk = false;
            _tsIron = null;
            _tsOak = _tsFir = _tsWeather = _tsBark = _tsEnd = null;
        }

        /// <summary>
        /// A NaN from the ground query means no answer, and the caller's fallback height is used
        /// instead.
        /// </summary>
        float TsGround(float E, float N, float fallback) { float g = TkApi.Ground(E, N); return float.IsNaN(g) ? fallback : g; }

        /// <summary>The same at (x, z) of the camp's own space, or of a frame in it, taken into the root's space that the ground query reads.</summary>
        float TsCampGround(Transform frame, float x, float z, float fallback) { Vector3 r = _tsRoot.InverseTransformPoint(frame.TransformPoint(new Vector3(x, 0f, z))); return TsGround(r.x, r.z, fallback); }

        // ─── The saw: built once, on the turn the camp it was handed stands ───
        string BuildTamarackSaw(Transform camp, Transform root)
        {
            // Clearing first means a second callback or a catch-up never leaves an older mill
            // standing beside the new one.
            TsForget();
            // On null input the state stays cleared, so TsTick may try again with a real root.
            if (camp == null || root == null) return "no camp handed over - nothing built";
            _tsCamp = camp;
            _tsRoot = root;
            List<string> said = new List<string> { TsMats() };
            // _tsPitOk records whether WheelPit filled _tsPit.
            _tsPitOk = TkApi.WheelPit(out _tsPit);
            // Each part runs inside step: an exception becomes a WARNING entry and a log line, and
            // the parts after it are still built.
            Func<string, Func<string>, bool> step = (what, build) =>
            {
                try
                {
                    said.Add(build());
                    return true;
                }
                catch (System.Exception e)
                {
                    said.Add("WARNING: no " + what + " - " + e.Message);
                    Logger.LogWarning("Merchant Landholdings: the Tamarack sawmill's " + what + " - " + e.Message + "\n" + e.StackTrace);
                    return false;
                }
            };
            TsMb.Own = _tsOwn;
            try
            {
                // The ground height at the mill box centre, or 21 when there is no answer; the
                // pavilion frame is set at this height.
                float g = TsCampGround(camp, TsMillBox[0], TsMillBox[1], 21f);
                step("log pavilion", () => TsBuildPavilion(camp, g));
                step("saw", () => TsBuildSaw(camp));
                step("clear ground", () => TsBuildPad(camp));
                try { said.Add(TsItems()); }
                catch (System.Exception ex) { said.Add("WARNING: the logs and lumber not checked - " + ex.Message); }
            }
            finally { TsMb.Own = null; }
            // The summary holds the materials line first, then one entry per step, e.g. "...; the
            // log pavilion ...; WARNING: no saw - ...".
            return string.Join("; ", said.ToArray());
        }

        // The camp's materials; where it has none, our own wood stands in.
        string TsMats()
        {
            _tsOak = TkApi.Mat("oak");
            _tsFir = TkApi.Mat("boards");
            _tsWeather = TkApi.Mat("weathered boards");
            _tsBark = TkApi.Mat("bark");
            _tsEnd = TkApi.Mat("log ends");
            _tsIron = TkApi.Mat("iron");
            _tsBarkTile = TkApi.Tile("bark");
            List<string> missing = new List<string>();
            Material ownOak = null, ownFir = null;
            // Built lazily and cached in ownOak, so every missing slot shares one material: the
            // image first, then _farmTimber, then a generated mottled brown.
            Func<Material> oak = () => ownOak ?? (ownOak = FeyWood("oak_beam.jpg") ?? _farmTimber
                ?? Mat(Shader.Find("Standard"), Mottled(32, new Color32(120, 92, 64, 255), 6f, 3, 9401, 0.02f)));
            // Fir falls back to the oak chain only when neither the image nor _farmBoards is
            // there.
            Func<Material> fir = () => ownFir ?? (ownFir = FeyWood("fir_floor.jpg") ?? _farmBoards ?? oak());
            if (_tsOak == null) { missing.Add("oak"); _tsOak = oak(); }
            if (_tsFir == null) { missing.Add("boards"); _tsFir = fir(); }
            if (_tsWeather == null) { missing.Add("weathered boards"); _tsWeather = fir(); }
            if (_tsBark == null) { missing.Add("bark"); _tsBark = oak(); }
            if (_tsEnd == null) { missing.Add("log ends"); _tsEnd = oak(); }
            if (_tsIron == null)
            {
                missing.Add("iron");
                _tsIron = Mat(Shader.Find("Standard"), Mottled(16, new Color32(60, 60, 62, 255), 6f, 5, 9403, 0.02f));
            }
            // A tile below 0.01 on either axis, such as a zero vector, becomes 1.2 by 2 m.
            if (_tsBarkTile.x < 0.01f || _tsBarkTile.y < 0.01f) _tsBarkTile = new Vector2(1.2f, 2f);
            // All the misses go into one warning, e.g. "the camp has no bark, iron - our own wood
            // instead".
            if (missing.Count != 0)
                return "WARNING: the camp has no " + string.Join(", ", missing.ToArray()) + " - our own wood instead";
            return "the camp's own oak, boards, weathered boards, bark (" + _tsBarkTile.x.ToString("F2") + " by " + _tsBarkTile.y.ToString("F2") + " m a picture), log ends and iron";
        }

        // ─── The frames ───
        static Transform TsFrame(Transform parent, string name, float E, float y, float N, float yaw)
        {
            // SetParent with false keeps the values local, so E, y, N and the yaw about the
            // vertical are all in the parent's space.
            Transform t = new GameObject(name).transform; t.SetParent(parent, false);
            t.localPosition = new Vector3(E, y, N); t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return t;
        }

        static void TsCol(Transform parent, string name, Vector3 lo, Vector3 hi)
        {
            // Corners may come in either order; a box thinner than 5 mm on any axis gets no
            // collider.
            Vector3 l = Vector3.Min(lo, hi), h = Vector3.Max(lo, hi);
            if (h.x - l.x < 0.005f || h.y - l.y < 0.005f || h.z - l.z < 0.005f) return;
            GameObject g = new GameObject(name); g.transform.SetParent(parent, false);
            g.transform.localPosition = (l + h) * 0.5f;
            BoxCollider c = g.AddComponent<BoxCollider>();
            c.size = h - l;
        }
        TsMb TsBarkMb() { return new TsMb(_tsBarkTile.x, _tsBarkTile.y, true); }

        // The log pavilion over the saw: posts set on the ground, wall plates, tie beams, king posts, ridge, rafters,
        // then the board roof and the ridge boards.
        string TsBuildPavilion(Transform camp, float g)
        {
            float mx = TsMillBox[0], mz = TsMillBox[1], mw = TsMillBox[2], md = TsMillBox[3], myaw = TsMillBox[4];
            Transform P = TsFrame(camp, "sawmill's log pavilion", mx, g, mz, myaw);
            float halfW = mw * 0.5f, halfD = md * 0.5f;
            float eaves = 3.3f, rise = 1.9f, overhang = 0.6f, gableOut = 0.5f;
            // The ridge height above the frame origin: 3.3 + 0.27 + 1.9 = 5.47 m.
            float ridge = eaves + 0.27f + rise;
            TsMb logs = TsBarkMb();
            TsMb ends = new TsMb(0.4f);
            int posts = 0;
            // A 3 by 2 grid gives six posts: at the four corners and at the middle of each long
            // side.
            foreach (float x in new float[] { -halfW, 0f, halfW })
            {
                foreach (float z in new float[] { -halfD, halfD })
                {
                    // The foot is the local ground relative to the frame height g; each post
                    // starts 0.3 m below it, so it reaches into sloping ground.
                    float foot = TsCampGround(P, x, z, g) - g;
                    logs.Log(V(x, foot - 0.3f, z), V(x, eaves + 0.12f, z), 0.14f, 10, ends);
                    TsCol(P, "post", V(x - 0.14f, foot - 0.3f, z - 0.14f), V(x + 0.14f, eaves, z + 0.14f));
                    posts++;
                }
            }
            // Wall plates run along x and stand 0.45 m past the outer posts.
            foreach (float z in new float[] { -halfD, halfD })
                logs.Log(V(-halfW - 0.45f, eaves + 0.12f, z), V(halfW + 0.45f, eaves + 0.12f, z), 0.15f, 10, ends);
            // Tie beams cross along z at each post line, 0.35 m past the plates.
            foreach (float x in new float[] { -halfW, 0f, halfW })
                logs.Log(V(x, eaves + 0.4f, -halfD - 0.35f), V(x, eaves + 0.4f, halfD + 0.35f), 0.13f, 10, ends);
            // King posts rise from the tie beams to just under the ridge log.
            foreach (float x in new float[] { -halfW, 0f, halfW })
                logs.Log(V(x, eaves + 0.52f, 0f), V(x, ridge - 0.05f, 0f), 0.1f, 8, ends);
            logs.Log(V(-halfW - gableOut, ridge, 0f), V(halfW + gableOut, ridge, 0f), 0.12f, 10, ends);

            // When md is 6, halfD is 3, slope is about 0.633, and eavesLow = 3.57 - 0.38 ≈ 3.19 m.
            float slope = rise / halfD;
            float eavesLow = eaves + 0.27f - overhang * slope;
            int rafters = 0;
            // The 0.01 tolerance keeps the last rafter when float sums overshoot; when mw is 6, x
            // runs -3, -1.8, -0.6, 0.6, 1.8, 3, giving 12 rafters.
            for (float x = -halfW; x <= halfW + 0.01f; x += 1.2f)
            {
                foreach (float side in new float[] { -1f, 1f })
                {
                    logs.Log(V(x, eavesLow, side * (halfD + overhang)), V(x, ridge + 0.04f, 0f), 0.06f, 6, ends);
                    rafters++;
                }
            }
            // The ends builder was fed during each Log call, so it is made separately with the
            // log-end material.
            logs.Make(P, "log frame", _tsBark);
            ends.Make(P, "log ends", _tsEnd);

            TsMb roof = new TsMb(2.56f, 4.8f, true);
            // The boards sit 0.08 m above the rafters and run past the gables by gableOut.
            float lift = 0.08f, roofHalf = halfW + gableOut;
            foreach (float side in new float[] { -1f, 1f })
            {
                // Each side is one quad from its low eaves edge up to the ridge line.
                roof.Sheet(V(-roofHalf, eavesLow + lift, side * (halfD + overhang)), V(roofHalf, eavesLow + lift, side * (halfD + overhang)),
                    V(roofHalf, ridge + 0.04f + lift + 0.06f, 0f), V(-roofHalf, ridge + 0.04f + lift + 0.06f, 0f), 0.04f);
            }
            roof.Make(P, "roof boards", _tsWeather);

            // Two short sheets, 0.16 m either side of the ridge, cap the line where the roof
            // sheets meet.
            TsMb ridgeBoards = new TsMb(0.5f, 2f, true);
            foreach (float side in new float[] { -1f, 1f })
            {
                ridgeBoards.Sheet(V(-roofHalf - 0.05f, ridge + 0.04f + lift, side * 0.16f), V(roofHalf + 0.05f, ridge + 0.04f + lift, side * 0.16f),
                    V(roofHalf + 0.05f, ridge + 0.04f + lift + 0.13f, 0f), V(-roofHalf - 0.05f, ridge + 0.04f + lift + 0.13f, 0f), 0.03f);
            }
            ridgeBoards.Make(P, "ridge boards", _tsOak);

            // The reported heights include the roof lift.
            return "the log pavilion over the saw (" + mw.ToString("F0") + " x " + md.ToString("F0") + " m, " + posts + " posts, " + rafters
                + " rafters, its eaves " + (eavesLow + lift).ToString("F1") + " m and ridge " + (ridge + lift).ToString("F1") + " m over the work ground)";
        }

        // Sheet / beam / wheel: pieces of the frames.
        static void TsBeam(TsMb m, Vector3 s, Vector3 e, Vector3 side, float wide, float deep)
        {
            // side needs a part across the beam: hz is side with its along-beam part removed, and
            // vt is perpendicular to both.
            Vector3 ax = (e-s).normalized, hz = (side-ax*Vector3.Dot(side,ax)).normalized, vt = Vector3.Cross(ax,hz).normalized;
            Vector3 w = hz*(wide*0.5f), d = vt*(deep*0.5f);
            // Each face gets its outward normal and the two axes along it.
            m.Face(s-w+d, e-w+d, e+w+d, s+w+d, vt, ax, hz);   // the top
            m.Face(s-w-d, e-w-d, e+w-d, s+w-d, -vt, ax, hz);   // the bottom
            m.Face(s-w-d, e-w-d, e-w+d, s-w+d, -hz, ax, vt);   // the face (-side)
            m.Face(s+w-d, e+w-d, e+w+d, s+w+d, hz, ax, vt);   // the back
            m.Face(s-w-d, s+w-d, s+w+d, s-w+d, -ax, hz, vt);   // the start
            m.Face(e-w-d, e+w-d, e+w+d, e-w+d, ax, hz, vt);   // the end
        }

        static void TsWheel(TsMb m, float z, float r, float axial, float radial, int spokes, float spoke)
        {
            // Points lie in the XY plane at depth z, so the wheel turns about the z axis.
            Func<float,float,Vector3> at = (deg, rr) => new Vector3(Mathf.Cos(deg*Mathf.Deg2Rad)*rr, Mathf.Sin(deg*Mathf.Deg2Rad)*rr, z);
            // The rim is 12 straight 30-degree segments whose widths alternate by 6 mm.
            for (int i = 0; i < 12; i++)
            {
                TsBeam(m, at(i*30f, r), at(i*30f+30f, r), Vector3.forward, axial + 0.006f*(i%2), radial);
            }
            for (int i = 0; i < spokes; i++)
            {
                // Each spoke spans the full diameter, from deg+180 to deg; with 4 spokes they sit
                // at 15, 60, 105 and 150 degrees, giving 8 arms, each 6 mm wider than the one
                // before.
                float deg = 15f + i*180f/spokes;
                TsBeam(m, at(deg+180f, r), at(deg, r), Vector3.forward, spoke + 0.006f*i, spoke);
            }
        }
    }
}
