/*
 * Moves the Oasis well beside the farm and gives wells water. MoveOasisWell finds the scenery's
 * well nearest a target spot, clones it once into the farm frame at a new spot and height, hides
 * the original, and cuts its triangles out of merged scenery meshes. The state it keeps
 * (_oasisWellScen, _wellCheck, _wellCuts, _oasisWellCopy) lets later calls on the same scene only
 * redo cuts whose mesh was swapped back, at most every 30 s. WellWater lays one shared-material
 * water quad per well, with a procedurally tiled ripple normal map. The rest builds the Oasis
 * dock, gates a one-time terrain paint per TerrainData, and doubles a layered weight grid's
 * resolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // Oasis's well - placed beside the house in world space, copied
        // from wherever the scenery put it, its original's own pieces off
        bool MoveOasisWell(GameObject scen)
        {
            // Nothing happens until the Oasis frame and its terrain exist; a false return means no
            // new scene was handled.
            if (_oasisFrame == null || _oasisFarm.terr == null) return false;
            var frame = _oasisFrame;
            var farm = _oasisFarm;

            // Throttles repeat calls on the same scene; _wellCheck is moved 30 s ahead only once a
            // well is found.
            if (scen == _oasisWellScen && Time.time < _wellCheck) return false;

            // the well nearest its place (within 6 m)
            Transform best = null;
            // Starting bd at 6 admits only wells closer than 6 frame-local units; on a tie the
            // first child in order wins.
            float bd = 6f;
            foreach (Transform c in scen.transform)
            {
                if (!c.name.StartsWith("building_arab_well")) continue;
                Vector3 lp = frame.InverseTransformPoint(c.position);
                // Distance is measured in the frame's horizontal x,z against OasisWell[0],
                // OasisWell[1]; height is ignored.
                float d = Vector2.Distance(new Vector2(lp.x, lp.z), new Vector2(OasisWell[0], OasisWell[1]));
                if (d < bd) { bd = d; best = c; }
            }

            // every other well of the scene gets its water
            if (scen != _oasisWellScen) WaterWells(scen.transform, farm.terr, best);

            // The scene is remembered so the message logs once per scene, but _wellCheck is not
            // advanced, so the search runs again on later calls.
            if (best == null)
            {
                if (scen != _oasisWellScen)
                {
                    _oasisWellScen = scen;
                    Logger.LogInfo("CalvoTix: Oasis's well was not found within 6 m of its place - left as it is.");
                }
                return false;
            }

            // fresh2 marks the first successful pass on this scene; the cut records of any earlier
            // scene are dropped with it.
            bool fresh2 = scen != _oasisWellScen;
            if (!fresh2 && Time.time < _wellCheck) return false;
            _wellCheck = Time.time + 30f;
            _oasisWellScen = scen;
            if (fresh2) _wellCuts.Clear();

            // the copy goes on first
            if (_oasisWellCopy == null)
            {
                // The copy is made only while _oasisWellCopy is null, so later scenes keep the
                // first clone.
                var copy = UnityEngine.Object.Instantiate(best.gameObject);
                copy.name = "building_arab_well (Oasis farm)";
                StripCopiedOutlines(copy);
                // The scale is overwritten next: e.g. a well of world scale 2 under a frame of
                // lossy scale 0.5 gets local scale 4, which is world 2 again; the 1e-3 floor keeps
                // a zero frame scale from dividing by zero.
                copy.transform.SetParent(frame, true);
                // the picked world scale, in the copy's own scale terms
                copy.transform.localScale = Vector3.Scale(best.lossyScale,
                    new Vector3(1f / Mathf.Max(1e-3f, frame.lossyScale.x),
                                1f / Mathf.Max(1e-3f, frame.lossyScale.y),
                                1f / Mathf.Max(1e-3f, frame.lossyScale.z)));
                // the copy rests as far above its new ground as the
                // original did above its own
                float floor = FrameGround(farm.terr, frame, OasisWell[2], OasisWell[3]);
                // Example: original at frame height 10.4 over ground at 10.0 keeps its 0.4 offset,
                // so over new ground at 12.0 the copy sits at 12.4.
                Vector3 fp = frame.InverseTransformPoint(best.position);
                float obase = FrameGround(farm.terr, frame, fp.x, fp.z);
                copy.transform.localPosition = new Vector3(OasisWell[2],
                    floor + (fp.y - obase), OasisWell[3]);
                // The clone carries the original's enabled flags, so every renderer, collider and
                // the object itself are switched on explicitly.
                foreach (var rr in copy.GetComponentsInChildren<Renderer>(true)) rr.enabled = true;
                foreach (var cc in copy.GetComponentsInChildren<Collider>(true)) cc.enabled = true;
                copy.SetActive(true);
                _oasisWellCopy = copy;
                // The source's local rotation is passed so WellWater can take out the well's own
                // turn; a failure here is logged and the move goes on.
                try { WellWater(copy.transform, best.localRotation, farm.terr); }
                catch (Exception e) { Logger.LogWarning("CalvoTix: water in the moved well - " + e.Message); }
            }

            // the original's renderers and colliders, off
            foreach (var r in best.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in best.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            // the stretch to cut away: the well alone, from its meshes' bounds
            Bounds bb = new Bounds(); bool bf = false;
            // Each mesh's local bounds corners are carried into world space and gathered into one
            // world box; bf marks the first corner.
            foreach (var mf in best.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds b0 = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = mf.transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? b0.min.x : b0.max.x,
                        (i & 2) == 0 ? b0.min.y : b0.max.y,
                        (i & 4) == 0 ? b0.min.z : b0.max.z));
                    if (!bf) { bb = new Bounds(p, Vector3.zero); bf = true; }
                    else bb.Encapsulate(p);
                }
            }
            // With no mesh, or a box larger than a well should be, a fixed 3.2 x 5 x 3.2 box one
            // metre above the pivot stands in.
            if (!bf || bb.size.x > 6f || bb.size.z > 6f || bb.size.y > 8f)
                bb = new Bounds(best.position + Vector3.up, new Vector3(3.2f, 5f, 3.2f));
            // Bounds.Expand grows the size, so this is 0.15 m more on each side and half of
            // 0.4 m up and down.
            bb.Expand(new Vector3(0.3f, 0.4f, 0.3f));

            // The test box is aligned to the parent's turn and the pivot, scaled by the well's x
            // scale only, with a 0.01 floor.
            Quaternion bRot = best.parent != null ? best.parent.rotation : Quaternion.identity;
            Quaternion bUp = Quaternion.Inverse(bRot);
            float bScale = Mathf.Max(0.01f, Mathf.Abs(best.lossyScale.x));
            Vector3 bPiv = best.position;
            // well-local ranges, the world box taken by its own corners
            Vector3 lo = new Vector3(-10.9f, -1.5f, -1.2f);
            Vector3 hi = new Vector3(1.0f, 4.9f, 1.2f);
            // Strict comparisons: a vertex exactly on a face counts as outside.
            Func<Vector3, bool> inBox = (wv) =>
            {
                Vector3 lp = bUp * (wv - bPiv) / bScale;
                return lp.x > lo.x && lp.x < hi.x
                    && lp.y > lo.y && lp.y < hi.y
                    && lp.z > lo.z && lp.z < hi.z;
            };
            // wb is the world axis-aligned hull of the turned box, used only for the cheap
            // per-mesh rejection below.
            Bounds wb = new Bounds(bPiv, Vector3.zero);
            for (int i = 0; i < 8; i++)
                wb.Encapsulate(bPiv + bRot * (new Vector3(
                    (i & 1) == 0 ? lo.x : hi.x,
                    (i & 2) == 0 ? lo.y : hi.y,
                    (i & 4) == 0 ? lo.z : hi.z) * bScale));

            // ... plus every mesh of the old well's own root, slightly grown
            List<KeyValuePair<Matrix4x4, Bounds>> own = new List<KeyValuePair<Matrix4x4, Bounds>>();
            Bounds wfull = new Bounds(bPiv, Vector3.zero);
            foreach (var mf in best.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds b6 = mf.sharedMesh.bounds;
                // The 0.6 m growth is converted into mesh-local units via the x scale; a grown box
                // over 12 world metres on any axis is left out of the cut test.
                float ws = Mathf.Max(1e-3f, Mathf.Abs(mf.transform.lossyScale.x));
                b6.Expand(0.6f / ws);
                if (b6.size.x * ws > 12f || b6.size.y * ws > 12f || b6.size.z * ws > 12f) continue;
                own.Add(new KeyValuePair<Matrix4x4, Bounds>(mf.transform.worldToLocalMatrix, b6));
                for (int i = 0; i < 8; i++)
                    wfull.Encapsulate(mf.transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? b6.min.x : b6.max.x,
                        (i & 2) == 0 ? b6.min.y : b6.max.y,
                        (i & 4) == 0 ? b6.min.z : b6.max.z)));
            }
            // True when the point lies inside any kept mesh's grown local bounds.
            Func<Vector3, bool> inO = (wv) =>
            {
                foreach (var kv in own)
                {
                    Bounds b6 = kv.Value;
                    if (b6.Contains(kv.Key.MultiplyPoint3x4(wv))) return true;
                }
                return false;
            };

            int moved = 0;
            // a fresh scene has all its meshes looked at; a known one only
            // those whose cut mesh was replaced again
            List<MeshFilter> todo = new List<MeshFilter>();
            // On a known scene only filters whose mesh is no longer the recorded cut mesh are
            // redone; destroyed filters are skipped.
            if (!fresh2)
            {
                foreach (var kv2 in _wellCuts)
                    if (kv2.Key != null && kv2.Key.sharedMesh != kv2.Value)
                        todo.Add(kv2.Key);
            }
            else todo.AddRange(scen.GetComponentsInChildren<MeshFilter>(true));
            foreach (var mf in todo)
            {
                Transform shed = mf.transform.parent;
                // Only meshes under a "_mesh combiner" parent are cut, and only readable ones,
                // since their vertices must be read back.
                if (shed == null || !shed.name.StartsWith("_mesh combiner")) continue;
                Mesh mesh = mf.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                // the well's own footprint first, into the batch's own space:
                // a mesh nowhere near it costs nothing
                Bounds mb = new Bounds(mf.transform.InverseTransformPoint(bb.center), Vector3.zero);
                for (int j = 0; j < 8; j++)
                    mb.Encapsulate(mf.transform.InverseTransformPoint(new Vector3(
                        (j & 1) == 0 ? bb.min.x : bb.max.x,
                        (j & 2) == 0 ? bb.min.y : bb.max.y,
                        (j & 4) == 0 ? bb.min.z : bb.max.z)));
                // mb1 widens mb by the turned box and the grown mesh boxes; a mesh whose bounds
                // miss mb1 is skipped without reading vertices.
                Bounds mb1 = mb;
                for (int j = 0; j < 8; j++)
                    mb1.Encapsulate(mf.transform.InverseTransformPoint(new Vector3(
                        (j & 1) == 0 ? wb.min.x : wb.max.x,
                        (j & 2) == 0 ? wb.min.y : wb.max.y,
                        (j & 4) == 0 ? wb.min.z : wb.max.z)));
                if (own.Count > 0)
                    for (int j = 0; j < 8; j++)
                        mb1.Encapsulate(mf.transform.InverseTransformPoint(new Vector3(
                            (j & 1) == 0 ? wfull.min.x : wfull.max.x,
                            (j & 2) == 0 ? wfull.min.y : wfull.max.y,
                            (j & 4) == 0 ? wfull.min.z : wfull.max.z)));
                if (!mesh.bounds.Intersects(mb1)) continue;
                Vector3[] verts = mesh.vertices;
                int[] tris = mesh.triangles;
                List<int> keep = new List<int>(tris.Length);
                int rem = 0;
                var inW = new bool[verts.Length];
                var inB = new bool[verts.Length];
                Matrix4x4 m2 = mf.transform.localToWorldMatrix;
                for (int j = 0; j < verts.Length; j++)
                {
                    Vector3 wv = m2.MultiplyPoint3x4(verts[j]);
                    inW[j] = inBox(wv);
                    // inB needs the cheap wfull hull test first, so the per-mesh box loop runs
                    // only for nearby vertices.
                    inB[j] = own.Count > 0 && wfull.Contains(wv) && inO(wv);
                }
                // A triangle goes only when all three corners fall in one volume (mb, the turned
                // box, or the grown mesh boxes); straddling triangles stay.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    if (mb.Contains(verts[tris[i]]) && mb.Contains(verts[tris[i + 1]]) && mb.Contains(verts[tris[i + 2]])) rem++;
                    else if (inW[tris[i]] && inW[tris[i + 1]] && inW[tris[i + 2]]) rem++;
                    else if (inB[tris[i]] && inB[tris[i + 1]] && inB[tris[i + 2]]) rem++;
                    else
                    {
                        keep.Add(tris[i]); keep.Add(tris[i + 1]); keep.Add(tris[i + 2]);
                    }
                }
                // A mesh with nothing to remove is neither replaced nor recorded.
                if (rem == 0) continue;
                if (!fresh2) Logger.LogInfo("CalvoTix: a merged mesh of Oasis's scenery came back whole - the old well cut out of it again.");
                // The cut goes into a new mesh instance, leaving the shared mesh and any other
                // filter using it untouched.
                var nm = UnityEngine.Object.Instantiate(mesh);
                nm.name = (string.IsNullOrEmpty(mesh.name) ? shed.name : mesh.name) + " (Oasis farm: well moved)";
                nm.triangles = keep.ToArray();
                nm.RecalculateBounds();
                mf.sharedMesh = nm;
                moved += rem;
                // Each filter keeps one record, pairing it with the mesh it now carries so a later
                // swap is noticed.
                _wellCuts.RemoveAll(kv2 => kv2.Key == mf);
                _wellCuts.Add(new KeyValuePair<MeshFilter, Mesh>(mf, nm));
            }

            if (fresh2 || moved > 0)
                Logger.LogInfo("CalvoTix: Oasis's well moved beside the manager - the original's renderers and colliders off, " + moved + " triangle(s) of it cut from the scenery's merged meshes, a copy at (" + OasisWell[2] + ", " + OasisWell[3] + ").");
            // True only on the first successful pass over a scene.
            return fresh2;
        }

        // ---- a well's water -------------------------------------------
        //   every copy of the well under the scene that has none yet
        void WaterWells(Transform scen, Terrain terr, Transform skip)
        {
            // Only direct children are looked at; the skipped one is the well being moved, and
            // wells that already hold water are left alone.
            if (scen == null || terr == null) return;
            foreach (Transform c in scen)
                if (c.name.StartsWith("building_arab_well") && c != skip
                    && c.Find(WellWaterName) == null)
                    try { WellWater(c, c.localRotation, terr); }
                    catch (Exception e) { Logger.LogWarning("CalvoTix: water in the well '" + c.name + "' - " + e.Message); }
        }

        void WellWater(Transform well, Quaternion srcLocal, Terrain terr)
        {
            // A well already holding a child named WellWaterName is skipped, so repeated calls add
            // no second surface.
            if (well == null || well.Find(WellWaterName) != null) return;
            Transform parent = well;
            float ws = Mathf.Abs(well.lossyScale.x);
            // A near-zero scale means the well is not yet laid out, so nothing is placed.
            if (ws < 0.01f) return;   // never laid yet

            // the frame's own turn, levelled
            Quaternion tRot = well.rotation * Quaternion.Inverse(srcLocal);
            Vector3 cen = well.position;
            Vector3 fwd = tRot * Vector3.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            Quaternion nat = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            Vector3 rr = nat * Vector3.right, fw = nat * Vector3.forward;
            // the highest ground inside the shaft, sampled on a 5x5 grid
            float high = float.MinValue;

            // 25 samples in steps of 0.45 x WellOpen x ws reach 0.9 x WellOpen x ws each way;
            // SampleHeight is terrain-relative, hence the terrain's y is added.
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                {
                    Vector3 p = cen + (rr * i + fw * j) * (WellOpen * ws * 0.45f);
                    high = Mathf.Max(high, terr.SampleHeight(p)
                        + terr.transform.position.y);
                }

            // capped below the shaft's own curb
            float curb = cen.y + WellCurb * ws;

            // Example: ground 10.0 under a curb at 11.0 gives 10.03; ground at 11.0 gives 10.75,
            // held 0.25 below the curb.
            float surf = Mathf.Min(high + 0.03f, curb - 0.25f);

            // never below the model's own shaft floor
            float floor = cen.y + WellFloor * ws;
            // Water that would sit below floor + WellOverFloor x ws is raised to that level.
            bool toFloor = surf < floor + WellOverFloor * ws;

            if (toFloor)
            {
                surf = floor + WellOverFloor * ws;
            }

            var wz = new GameObject(WellWaterName);
            wz.transform.position = new Vector3(cen.x, surf, cen.z);
            wz.transform.rotation = nat;

            // A flat square of side 2 x lip on the water object's local x,z, facing up.
            float lip = WellTuck * ws;
            var mf = new Mesh { name = "well water" };
            mf.vertices = new[] {
                new Vector3(-lip, 0, -lip), new Vector3(-lip, 0, lip),
                new Vector3(lip, 0, lip), new Vector3(lip, 0, -lip) };
            mf.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mf.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            mf.tangents = new[] { new Vector4(1, 0, 0, -1), new Vector4(1, 0, 0, -1),
                new Vector4(1, 0, 0, -1), new Vector4(1, 0, 0, -1) };
            mf.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mf.RecalculateBounds();
            wz.AddComponent<MeshFilter>().sharedMesh = mf;
            var mr = wz.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
            // The material is built once and then shared by every water surface.
            if (_wellWaterMat == null)
            {
                // one shared material for every copy of the well
                var wm = new Material(Shader.Find("Standard") ?? _farmSh);
                wm.name = "Sailwind Farming well water";
                wm.color = new Color(0.14f, 0.4f, 0.52f, 1f);
                TextureLook.TagMat(wm, "farm_well_water");
                if (wm.HasProperty("_Glossiness")) wm.SetFloat("_Glossiness", 0.9f);
                if (wm.HasProperty("_Metallic")) wm.SetFloat("_Metallic", 0f);
                // The ripple map is only set up when the shader has a _BumpMap slot.
                if (wm.HasProperty("_BumpMap"))
                {
                    wm.SetTexture("_BumpMap", RippleNormals(64, 17));
                    wm.SetFloat("_BumpScale", 0.35f);
                    wm.EnableKeyword("_NORMALMAP");
                }
                wm.mainTextureScale = new Vector2(2f, 2f);
                _wellWaterMat = wm;
            }
            mr.sharedMaterial = _wellWaterMat;
            var rip = wz.AddComponent<WellRipple>();
            rip.mat = _wellWaterMat;
            // Parented last with world pose kept, so position and turn set above stay as placed.
            wz.transform.SetParent(parent, true);
            // Grass is cleared in a radius of 1.25 x WellOpen x ws around the well's centre.
            ClearGrassAround(terr, cen, WellOpen * ws * 1.25f);
            Logger.LogInfo("CalvoTix: water laid in the well '" + well.name + "' - "
                + (3f * ws).ToString("F2") + " m across, " + (curb - surf).ToString("F2")
                + " m under the curb (the ground inside at " + (high - cen.y).ToString("F2")
                + " from the well's pivot, the model's own shaft floor at "
                + (WellFloor * ws).ToString("F2")
                + (toFloor ? ": the water laid " + (WellOverFloor * ws).ToString("F2")
                    + " m over that floor, the ground being under it" : ": the ground is over it")
                + "); no collider on the water.");
        }

        // the well's own ripple normals: fine, shallow, seamless across
        // the texture's own edges - one gradient of a few sines, each a
        // whole number of cycles over the unit square
        static Texture2D RippleNormals(int n, int seed)
        {
            // A fixed seed yields the same texture on every call.
            var rr = new System.Random(seed);
            var waves = new List<Vector3>();
            for (int k = 0; k < 5; k++)
            {
                float ang = (float)(rr.NextDouble() * Math.PI * 2.0);
                // Each wave's direction times kc is rounded to whole cycles below; e.g. angle 0.5
                // rad with kc 2 gives (1.76, 0.96), rounded to (2, 1). A wave can round to (0, 0)
                // and then adds nothing.
                int kc = 1 + rr.Next(3);   // 1-3 cycles over the whole sample
                waves.Add(new Vector3(Mathf.Cos(ang) * kc, Mathf.Sin(ang) * kc,
                    (float)(rr.NextDouble() * Math.PI * 2.0)));
            }
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, v = (float)y / n;
                    float dx = 0f, dy = 0f;
                    foreach (var w in waves)
                    {
                        int kx = Mathf.RoundToInt(w.x), ky = Mathf.RoundToInt(w.y);
                        // Whole-number kx, ky make the phase repeat exactly over u, v in [0,1), so
                        // the texture tiles without seams.
                        float ph = 6.2831855f * (kx * u + ky * v) + w.z;
                        float cs = Mathf.Cos(ph);
                        dx += kx * cs; dy += ky * cs;
                    }
                    // The slope sums are scaled by 0.08 and packed into red and green around 128;
                    // blue and alpha stay 255.
                    Vector3 nrm = new Vector3(-dx * 0.08f, -dy * 0.08f, 1f).normalized;
                    px[y * n + x] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt((nrm.x * 0.5f + 0.5f) * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt((nrm.y * 0.5f + 0.5f) * 255f), 0, 255),
                        255, 255);
                }
            // Mipmapped and linear, since the pixels hold normal directions rather than colour.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "well water ripples" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels32(px);
            tex.Apply(true);
            return tex;
        }

        // ---- the docking-in -------------------------------------------
        void OasisDock(Transform island, Transform fr, Terrain terr)
        {
            // Does nothing when the dock option is off; the dock's local x,z is kept only if one
            // was built.
            if (!_oasisDock.Value) return;
            // the dock boards its grey wood
            Material dkMat = Mat(_farmSh, Mottled(64, new Color32(128, 118, 104, 255), 10f, 6, 223, 0.02f));
            GameObject d = BuildDockAt(fr, "Sailwind Farming (Oasis dock)", OasisDockAt[0],
                0.4f, OasisDockAt[1], OasisDockAt[2], OasisDockAt[3],
                terr, island.parent, _farmSh, _farmTimber, _farmBoards, dkMat,
                island, true, null, 0, 0f, true, false,
                11f, 0f, 0f, false);
            if (d != null)
                _oasisDockRoot = new Vector2(d.transform.localPosition.x, d.transform.localPosition.z);
        }

        bool OasisPaintTick()
        {
            // False when disabled or not ready; true while waiting for a build turn and after
            // painting.
            if (!_oasisRoads.Value || _oasisFrame == null || _oasisFarm.terr == null) return false;
            Terrain terr = _oasisFarm.terr;
            TerrainData td = terr.terrainData;
            if (td == _oasisPaintDone) return false;
            if (!IslandLoad.BuildTurn()) return true;
            // The terrain data is recorded before painting, so a throw is logged once and not
            // retried for the same data.
            _oasisPaintDone = td;
            try { OasisPaint(terr); }
            catch (Exception e) { Logger.LogWarning("CalvoTix: Oasis's roads and grass - " + e.Message + "\n" + e.StackTrace); }
            return true;
        }

        static float[,,] Finer(float[,,] a, int n0, int layers)
        {
            // Bilinear upsampling to twice the size; a has to be at least n0 x n0 x layers.
            int n = n0 * 2;
            var r = new float[n, n, layers];
            for (int i = 0; i < n; i++)
            {
                // Fine cell i samples coarse position (i + 0.5) / 2 - 0.5: i=0 gives -0.25,
                // clamped to a[0]; i=1 gives 0.25, a quarter toward index 1; edge indices are
                // clamped so the last row copies a[n0-1].
                float fr = (i + 0.5f) * 0.5f - 0.5f; int i0 = Mathf.Clamp(Mathf.FloorToInt(fr), 0, n0 - 1); int i1 = Mathf.Min(n0 - 1, i0 + 1); float ft = Mathf.Clamp01(fr - i0);
                for (int j = 0; j < n; j++)
                {
                    float gr = (j + 0.5f) * 0.5f - 0.5f; int j0 = Mathf.Clamp(Mathf.FloorToInt(gr), 0, n0 - 1); int j1 = Mathf.Min(n0 - 1, j0 + 1); float gt = Mathf.Clamp01(gr - j0);
                    float w00 = (1 - ft) * (1 - gt), w10 = ft * (1 - gt), w01 = (1 - ft) * gt, w11 = ft * gt;
                    for (int l = 0; l < layers; l++)
                        r[i, j, l] = a[i0, j0, l] * w00 + a[i1, j0, l] * w10 + a[i0, j1, l] * w01 + a[i1, j1, l] * w11;
                }
            }
            return r;
        }
    }
}
