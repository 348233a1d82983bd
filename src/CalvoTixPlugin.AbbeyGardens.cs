/*
 * Builds and maintains a walled-garden farm at Aestra Abbey: vine rows on mulched beds, three
 * raised timber beds, a book stand with a seed hand-in, and crate places. AbbeyFarmTick drives it
 * each tick while the island is near, calling AbbeyFarmBuild until the root exists and retrying
 * the dock lamp on a timer. AbbeyFarmBuild parents everything under one root on _abFrame, runs the
 * builders inside OnSite, then clears grass and adds the meadow. AbbeyFields keeps each bed's crop
 * matching plots 2 to 4, and AbbeyFarmTakeDown clears the shared fields so a later build starts
 * fresh. AbbeyMutedTex returns cached, partly greyed copies of textures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ------------------------------ Aestra Abbey's gardens ------------------------------
        private Texture2D AbbeyMutedTex(Texture2D tex, float k)
        {
            // k blends from grey (0) to the original colour (1), so a k near 1 returns the source
            // itself.
            if (tex == null || k >= 0.999f) return tex;
            // The cache key is the name plus k to two places, e.g. "bark|0.60"; differently sized
            // textures sharing a name share one entry.
            var key = tex.name + "|" + k.ToString("F2");
            Texture2D two;
            // A destroyed Unity texture compares equal to null, so a stale cache entry is rebuilt.
            if (_abMuted.TryGetValue(key, out two) && two != null) return two;
            RenderTexture rt = null;
            // The caller's render target is saved here and put back in the finally block, on
            // success or failure.
            var active = RenderTexture.active;
            try
            {
                int w = tex.width, h = tex.height;
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, rt);
                // ReadPixels reads from the active render target, so the blitted copy must be made
                // active first.
                RenderTexture.active = rt;
                var two2 = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = tex.name + " (muted)" };
                two2.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                var pixels = two2.GetPixels32();
                // A small warm shift that grows as k falls: at k = 0.6, boost is 0.02, so red is
                // scaled by 1.02 and blue by 0.98.
                float boost = (1f - k) * 0.05f;
                for (int i = 0; i < pixels.Length; i++)
                {
                    var c = pixels[i];
                    // Luma with the 0.299/0.587/0.114 weights.
                    float gray = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
                    // Worked pixel (200,100,50) at k = 0.6: gray 124.2; red 169.68 × 1.02 → 173;
                    // green 109.68 → 109; blue 79.68 × 0.98 → 78 (the byte cast truncates). Alpha
                    // is kept.
                    pixels[i] = new Color32(
                        (byte)Mathf.Clamp(Mathf.Lerp(gray, c.r, k) * (1f + boost), 0f, 255f),
                        (byte)Mathf.Clamp(Mathf.Lerp(gray, c.g, k), 0f, 255f),
                        (byte)Mathf.Clamp(Mathf.Lerp(gray, c.b, k) * (1f - boost), 0f, 255f),
                        c.a);
                }
                two2.SetPixels32(pixels);
                two2.wrapMode = tex.wrapMode; two2.filterMode = tex.filterMode; two2.anisoLevel = tex.anisoLevel;
                // Apply(true) rebuilds the mip chain, matching the mipmapped texture created
                // above.
                two2.Apply(true);
                _abMuted[key] = two2;
                return two2;
            }
            catch (Exception e)
            {
                // Warnings stop after four. The original is returned and nothing is cached, so a
                // later call tries again.
                if (_abNotes++ < 4)
                    Logger.LogWarning("Sailwind Farming: Aestra Abbey - the picture '" + tex.name + "' could not be toned down (" + e.Message + "); it is used as it is.");
                return tex;
            }
            finally
            {
                RenderTexture.active = active;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Creates the site over AbbeyPlots with no flowers and no seed, and marks plot indexes 2,
        /// 3, 15, 16 and 8 in its native table.
        /// </summary>
        private FarmSite MakeAbbeySite()
        {
            var s = new FarmSite(AbbeyPlots)
            {
                name = "Aestra Abbey", key = AbFarmKey, goName = AbFarmName, island = AbbeyIsland,
                blurbs = new string[0], bookName = "Aestra Abbey farm book",
                padText = "beside the steps of the abbey's back door",
                noFlowers = true, noSeed = true,
            };
            foreach (int p in new[] { 2, 3, 15, 16, 8 }) s.native[p] = true;
            return s;
        }

        private void AbbeyFarmTick(Transform isl, Terrain terr)
        {
            if (_abbeyFarm == null) return;
            // Nothing is built or retried while the island is not near.
            if (!IslandLoad.Near(isl)) return;   // the garden only while its island is near

            // A failure sets _abFarmFailed, which blocks further attempts until AbbeyFarmTakeDown
            // clears it.
            if (_abbeyFarm.farmGo == null && !_abFarmFailed && AbTurn())
            {
                try { AbbeyFarmBuild(terr); }
                catch (Exception e)
                {
                    _abFarmFailed = true;
                    Logger.LogWarning("Sailwind Farming: Aestra Abbey's gardens could not be laid out - " + e.Message + "\n" + e.StackTrace);
                    // Detaching first takes the half-built root out of the hierarchy at once,
                    // since Destroy only acts at the end of the frame.
                    if (_abFarmGo != null) { _abFarmGo.transform.SetParent(null, false); Destroy(_abFarmGo); _abFarmGo = null; }
                    _abbeyFarm.farmGo = null; _abBedsRoot = null;
                }
                // If AbbeyFarmBuild returned early because its inputs were not ready, _abFarmGo
                // stays null, nothing is joined, and the next tick tries again.
                if (_abFarmGo != null) IslandLoad.Join(_abFarmGo, false);
            }

            // The lamp needs the dock, and IslandLoad.Due limits how often it is attempted.
            if (_abLampGo == null && _abDock != null
                && IslandLoad.Due(ref _abLampTry, ref _abLampSeen, AbbeyIsland, 20f))
            {
                try { AbbeyDockLamp(isl); }
                catch (Exception e)
                {
                    // This warning counter is shared with the bed code, so the caps there count
                    // these warnings too.
                    if (_abFarmNotes++ < 3) Logger.LogWarning("Sailwind Farming: Aestra Abbey's dock lamp - " + e.Message + "\n" + e.StackTrace);
                }
            }
        }

        private void AbbeyFarmTakeDown()
        {
            if (_abFarmGo != null) { _abFarmGo.transform.SetParent(null, false); Destroy(_abFarmGo); }
            // Clearing _abFarmFailed lets a later tick try the build again.
            _abFarmGo = null; _abBedsRoot = null; _abLampGo = null; _abFarmFailed = false;
            // -9 is neither -1 (bare) nor a crop index, so AbbeyFields rebuilds every bed after
            // this.
            for (int k = 0; k < _abBedT.Length; k++) { _abBedT[k] = null; _abBedCropGo[k] = null; _abBedShown[k] = -9; }
            if (_abbeyFarm != null)
            {
                _abbeyFarm.farmGo = null; _abbeyFarm.frame = null; _abbeyFarm.pad = null; _abbeyFarm.handIn = null;
                _abbeyFarm.signTexts.Clear(); _abbeyFarm.signPlots.Clear();
            }
        }

        private void AbbeyFarmBuild(Terrain terr)
        {
            var s = _abbeyFarm;
            var sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            var timber = _farmTimber;
            // Returning before anything is created leaves farmGo null, so the next near tick
            // simply retries.
            if (timber == null || _abFrame == null || _abChurch == null) return;   // tree still loading - wait a beat

            var root = new GameObject(AbFarmName);
            // Parenting to _abFrame makes every builder's local coordinates frame coordinates.
            root.transform.SetParent(_abFrame, false);
            _abFarmGo = root;
            s.frame = root.transform;
            s.terr = terr;

            string vines = "", beds = "", book = "";
            // The summaries are captured through the outer locals so they can be logged after the
            // callback.
            OnSite(s, () =>
            {
                vines = AbbeyVines(root.transform, terr, sh, timber);
                beds = AbbeyBeds(root.transform, terr, sh);
                book = AbbeyBook(root.transform, sh, timber);
                PlotSigns(s, root.transform, terr, timber);

                // Forces AbbeyFields to draw every bed's crop on this first pass.
                for (int k = 0; k < 3; k++) _abBedShown[k] = -9;
                AbbeyFields();
                _farmGo = root;
            });

            // Clear the grass under the beds.
            int removed = 0;
            // The four numbers bound the area passed to AbClearDetail, and the callback keeps only
            // points AbInGarden accepts with 0.25f. A failure is swallowed and reports 0 tufts.
            try { removed = AbClearDetail(terr, 700f, 790f, 740f, 820f, (e, n) => AbInGarden(e, n, 0.25f)); }
            catch (Exception) { }
            // The meadow sits as its own logged step - an exception there must not read as Aestra Abbey failing.
            try { Logger.LogInfo("Sailwind Farming: Aestra Abbey's wild flower meadow - " + AbbeyMeadow(terr)); }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: Aestra Abbey's wild flower meadow - " + e.Message + "\n" + e.StackTrace); }
            // The summary is written even if the grass clearing or the meadow failed.
            Logger.LogInfo("Sailwind Farming: Aestra Abbey's gardens laid out - " + vines + "; " + beds + "; " + book
                + "; " + s.signTexts.Count + " sign(s) at Tobin's blue dots; " + removed + " grass tuft(s) taken out of the beds.");
        }

        private string AbbeyVines(Transform root, Terrain terr, Shader sh, Material timber)
        {
            Transform vnd = new GameObject("vineyards").transform;
            vnd.SetParent(root, false);
            Func<float, float, float> ground = (x, z) => FrameGround(terr, _abFrame, x, z);
            var pm = new Mb(1.6f);
            var wm = new Mb(1.0f);
            var tm = new Mb(0.6f);
            var lf = new Mb(1.0f);
            var gr = new Mb(1.0f);
            var mb = new Mb(1.4f);
            // A fixed seed makes the ragged mulch edges and vine layout repeat on every build.
            var rnd = new System.Random(0xD4F);
            int posts = 0, vines = 0, bunches = 0, rows = 0;
            float mulch = 0f;
            // AbVineStrips is read in groups of six: centre x and z, yaw in degrees, length,
            // width; the sixth value is not read, and a trailing partial group is dropped.
            for (int q = 0; q + 5 < AbVineStrips.Length; q += 6)
            {
                var center = new Vector2(AbVineStrips[q], AbVineStrips[q + 1]);
                float yaw = AbVineStrips[q + 2] * Mathf.Deg2Rad;
                float L = AbVineStrips[q + 3], W = AbVineStrips[q + 4];
                // Yaw 0 gives along = (0,1) and across = (1,0); yaw 90 gives along = (1,0) and
                // across = (0,-1).
                var along = new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw));
                var across = new Vector2(along.y, -along.x);
                // The row stops 0.8 short of each strip end: L = 10 gives a row from -4.2 to +4.2
                // along the strip.
                VineRow(pm, wm, tm, lf, gr, rnd, ground,
                    center - along * (L * 0.5f - 0.8f), center + along * (L * 0.5f - 0.8f),
                    ref posts, ref vines, ref bunches);
                // The mulch total is the nominal rectangle, e.g. 10 × 2 adds 20 m2, ignoring
                // tapers and ragged edges.
                ++rows; MulchBed(mb, ground, center, along, across, L, W, rnd); mulch += L * W;
            }
            var wireMat = Mat(sh, Mottled(16, new Color32(44, 42, 40, 255), 4f, 2, 5, 0f));
            var vineMat = Mat(sh, Mottled(64, new Color32(74, 54, 38, 255), 14f, 6, 61, 0.05f));
            pm.Make(vnd, "vine posts", timber);
            wm.Make(vnd, "vine wires", wireMat);
            tm.Make(vnd, "vine trunks", vineMat);
            lf.Make(vnd, "vine leaves", Cutout(sh, IvyTex(256, 29, new Color32(58, 108, 38, 255), new Color32(142, 186, 72, 255),
                14, 0.1f, 0.16f), "vine leaves", Color.white));
            gr.Make(vnd, "grapes", Cutout(sh, GrapesTex(64, 96, 47), "grapes", Color.white));
            mb.Make(vnd, "mulch", Mat(sh, Mottled(128, new Color32(86, 60, 42, 255), 18f, 12, 0xD55, 0.10f)));
            return rows + " rows of vines on posts and wires (" + posts + " posts, " + vines + " vines, " + bunches + " bunches) in "
                + rows + " mulched beds (" + mulch.ToString("F0") + " m2)";
        }

        // A mulched bed under a vine row: a low mound across the row that tapers off at both ends, its edges ragged.
        private static void MulchBed(Mb m, Func<float, float, float> ground, Vector2 c, Vector2 along, Vector2 across, float L, float W, System.Random rnd)
        {
            // Cells are about 0.4 along and 0.2 across, at least 2 × 4: L = 10, W = 2 gives 25 ×
            // 10 cells.
            int nl = Mathf.Max(2, Mathf.CeilToInt(L / 0.4f));
            int nw = Mathf.Max(4, Mathf.CeilToInt(W / 0.2f));
            var grid = new Vector3[nl + 1, nw + 1];
            for (int i = 0; i <= nl; i++)
                for (int j = 0; j <= nw; j++)
                {
                    float a = -L * 0.5f + L * i / nl;
                    float b = -W * 0.5f + W * j / nw;
                    // u runs from -1 to 1 across the bed and is taken before the edge jitter, so
                    // the hump uses the regular spacing.
                    float u = b / (W * 0.5f);
                    // Only border vertices are pulled inward, by 0.03 to 0.12, which gives the
                    // ragged outline.
                    if (j == 0) b += 0.03f + 0.09f * (float)rnd.NextDouble();
                    else if (j == nw) b -= 0.03f + 0.09f * (float)rnd.NextDouble();
                    if (i == 0) a += 0.03f + 0.09f * (float)rnd.NextDouble();
                    else if (i == nl) a -= 0.03f + 0.09f * (float)rnd.NextDouble();
                    // Smoothstep from 0 at the bed's end to 1 at 0.6 in: a point 0.3 in gives 0.5,
                    // then 0.5.
                    float end = Mathf.Clamp01((L * 0.5f - Mathf.Abs(a)) / 0.6f);
                    end = end * end * (3f - 2f * end);
                    float hump = Mathf.Max(0f, 1f - u * u) * end;
                    Vector2 p = c + along * a + across * b;
                    // Edges sit 0.07 below ground, and the crown rises to 0.09 above it where hump
                    // is 1.
                    grid[i, j] = new Vector3(p.x, ground(p.x, p.y) - 0.07f + 0.16f * hump, p.y);
                }
            for (int i = 0; i < nl; i++)
                for (int j = 0; j < nw; j++)
                    m.Face(grid[i, j], grid[i + 1, j], grid[i + 1, j + 1], grid[i, j + 1], Vector3.up);
        }

        private string AbbeyBeds(Transform root, Terrain terr, Shader sh)
        {
            Transform row = new GameObject("raised beds").transform;
            row.SetParent(root, false);
            // AbbeyFields returns early while this is null.
            _abBedsRoot = row;
            // Falls back to the shared timber when FeyWood finds no fir trim.
            var plank = FeyWood("fir_trim.jpg") ?? _farmTimber;
            var soil = Mat(sh, Mottled(128, new Color32(78, 56, 40, 255), 10f, 8, 0x89F, 0.04f));
            if (_fieldShader == null) _fieldShader = sh;

            string log = "";
            for (int k = 0; k < 3; k++)
            {
                // AbBeds holds five floats per bed (x, z, yaw in degrees, depth, width), so three
                // beds need at least 15.
                float x = AbBeds[k * 5], z = AbBeds[k * 5 + 1], yawD = AbBeds[k * 5 + 2];
                float depth = AbBeds[k * 5 + 3], width = AbBeds[k * 5 + 4];

                // Bed k belongs to plot 2 + k; AbbeyFields and AbbeyBedCrop use the same pairing.
                Transform t = new GameObject("bed " + (k + 1) + " (" + AbbeyPlots[2 + k].name + ")").transform;
                t.SetParent(row, false);
                t.localPosition = new Vector3(x, 0f, z);
                t.localRotation = Quaternion.Euler(0f, yawD, 0f);
                _abBedT[k] = t;

                // Converts bed-local points through the bed's local pose into frame coordinates
                // before sampling FrameGround.
                Func<float, float, float> ground = (lx, lz) =>
                {
                    Vector3 w = t.localPosition + t.localRotation * new Vector3(lx, 0f, lz);
                    return FrameGround(terr, _abFrame, w.x, w.z);
                };
                float sh_ = -width * 0.5f, shEnd = width * 0.5f, dp = -depth * 0.5f, dpEnd = depth * 0.5f;
                float top = float.MinValue, low = float.MaxValue;
                // Samples four points across and about one per metre along (depth 2.5 gives steps
                // of 0.833); the 0.01 slack keeps the far edge despite float drift.
                for (float ax = sh_; ax <= shEnd + 0.01f; ax += width / 3f)
                    for (float az = dp; az <= dpEnd + 0.01f; az += depth / Mathf.Ceil(depth))
                    {
                        float gy = ground(ax, az);
                        top = Mathf.Max(top, gy); low = Mathf.Min(low, gy);
                    }
                float baseTop = top - 0.03f;
                // Extra 0.16 m courses are added down to the lowest ground: top 1.00 and low 0.60
                // give baseTop 0.97 and (0.42/0.16 = 2.625) → 3 courses, capped at 8.
                int kk = Mathf.Clamp(Mathf.CeilToInt((baseTop - low + 0.05f) / 0.16f), 0, 8);
                var tm = new Mb(3.6f, 0.9f); var fm = new Mb(1.2f);
                // kk courses below baseTop plus two above it (i = 0 and 1), so the rim reaches
                // baseTop + 0.314. Each course is front, back and two inset sides, with a 0.006
                // gap.
                for (int i = -kk; i < 2; i++)
                {
                    float yl = baseTop + i * 0.16f, yh = yl + 0.16f - 0.006f;
                    tm.Timber(V(sh_, yl, dp), V(shEnd, yh, dp + 0.05f));
                    tm.Timber(V(sh_, yl, dpEnd - 0.05f), V(shEnd, yh, dpEnd));
                    tm.Timber(V(sh_, yl, dp + 0.05f), V(sh_ + 0.05f, yh, dpEnd - 0.05f));
                    tm.Timber(V(shEnd - 0.05f, yl, dp + 0.05f), V(shEnd, yh, dpEnd - 0.05f));
                }
                // Corner posts run from 0.05 below the lowest course to 0.03 above the two top
                // courses.
                float bottom = baseTop - kk * 0.16f - 0.05f, capsTop = baseTop + 0.32f + 0.03f;
                foreach (float sx in new[] { sh_ + 0.05f, shEnd - 0.05f - 0.08f })
                    foreach (float sz in new[] { dp + 0.05f, dpEnd - 0.05f - 0.08f })
                        tm.Timber(V(sx, bottom, sz), V(sx + 0.08f, capsTop, sz + 0.08f));
                {
                    // Extra posts split long sides: depth 6 gives ceil(2.31) - 1 = 2 posts at
                    // thirds, and depth 2.6 or less gives none. The -0.04 centres each 0.08 post.
                    int extra = Mathf.Max(0, Mathf.CeilToInt(depth / 2.6f) - 1);
                    for (int e = 1; e <= extra; e++)
                    {
                        float pz = dp + (dpEnd - dp) * e / (extra + 1) - 0.04f;
                        foreach (float sx in new[] { sh_ + 0.05f, shEnd - 0.05f - 0.08f })
                            tm.Timber(V(sx, bottom, pz), V(sx + 0.08f, capsTop, pz + 0.08f));
                    }
                }
                // The soil face sits at baseTop + 0.29, just under the rim, and inside the side
                // planks.
                fm.Face(V(sh_ + 0.05f, baseTop + 0.29f, dp + 0.05f), V(sh_ + 0.05f, baseTop + 0.29f, dpEnd - 0.05f),
                    V(shEnd - 0.05f, baseTop + 0.29f, dpEnd - 0.05f), V(shEnd - 0.05f, baseTop + 0.29f, dp + 0.05f), Vector3.up);
                // The collider reaches 0.2 below the buried courses and up to the soil, not to the
                // rim.
                BoxCol(t, "garden bed", V(sh_, baseTop - kk * 0.16f - 0.2f, dp), V(shEnd, baseTop + 0.29f, dpEnd));
                tm.Make(t, "bed planks", plank);
                fm.Make(t, "bed soil", soil);
                // AbbeyBedCrop plants on this stored soil height.
                _abBedTop[k] = baseTop + 0.29f;
                log += (k == 0 ? "" : ", ") + depth.ToString("F1") + " x " + width.ToString("F1") + " m at " + baseTop.ToString("F2")
                    + " (ground " + low.ToString("F2") + " to " + top.ToString("F2") + ")";

            }
            return "three raised beds " + log;
        }

        // Each bed's crop mirrors its field's crop.
        private void AbbeyFields()
        {
            if (_abBedsRoot == null) return;
            for (int k = 0; k < 3; k++)
            {
                int pi = 2 + k;
                // A missing plot or bed stops the loop rather than skipping to the next bed.
                if (pi >= _plots.Length || _abBedT[k] == null) break;
                bool bare = FieldBare(pi);
                int crop = _plots[pi].crop;
                // -1 stands for bare; a bed is rebuilt only when this value changes or its crop
                // object is gone.
                int show = bare ? -1 : crop;
                if (_abBedShown[k] == show && _abBedCropGo[k] != null) continue;
                // Recorded before building. If the build throws before storing its object, the
                // missing object makes the next call retry.
                _abBedShown[k] = show;
                try { AbbeyBedCrop(k, crop, bare); }
                catch (Exception e)
                {
                    // Bed warnings stop once the shared counter passes 6.
                    if (_abFarmNotes++ < 6) Logger.LogWarning("Sailwind Farming: an Aestra Abbey garden bed - " + e.Message + "\n" + e.StackTrace);
                }
            }
        }

        private void AbbeyBedCrop(int k, int crop, bool bare)
        {
            if (_abBedCropGo[k] != null) { _abBedCropGo[k].transform.SetParent(null, false); Destroy(_abBedCropGo[k]); _abBedCropGo[k] = null; }
            Transform t = _abBedT[k];
            // A crop index outside Lines leaves the bed empty, even when it is bare.
            if (t == null || crop < 0 || crop >= Lines.Length) return;
            float depth = AbBeds[k * 5 + 3], width = AbBeds[k * 5 + 4], top = _abBedTop[k];
            var go = new GameObject(bare ? "dug rows" : Lines[crop].name.ToLower());
            go.transform.SetParent(t, false);
            _abBedCropGo[k] = go;
            // Planting corners are inset 0.18 from the bed's edges, in order around the bed.
            var corners = new[] {
                new Vector2(-width * 0.5f + 0.18f, -depth * 0.5f + 0.18f), new Vector2(width * 0.5f - 0.18f, -depth * 0.5f + 0.18f),
                new Vector2(width * 0.5f - 0.18f, depth * 0.5f - 0.18f), new Vector2(-width * 0.5f + 0.18f, depth * 0.5f - 0.18f) };
            Func<float, float, float> top1 = (lx, lz) => top;
            int n = 0;
            if (bare)
            {
                var ridges = new Mb(1.3f);
                // One ridge per 0.72 m: width 2.0 gives a 1.64 m span and 2 ridges, at fractions
                // 0.25 and 0.75.
                int rows = Mathf.Max(1, Mathf.FloorToInt(Vector2.Distance(corners[0], corners[1]) / 0.72f));
                for (int i = 0; i < rows; i++)
                {
                    float f = (i + 0.5f) / rows;
                    Ridge(ridges, top1, Vector2.Lerp(corners[0], corners[1], f), Vector2.Lerp(corners[3], corners[2], f), 0.5f, 0.14f);
                }
                ridges.Make(go.transform, "dug rows", CropMat("ridges"));
            }
            else
            {
                int g;
                // The seed depends on bed and crop, so the same crop redraws the same layout.
                n = CropRows(go.transform, corners, crop, top1, new System.Random(0xDAC + k * 41 + crop * 7), out g);
            }
            if (_abFarmNotes++ < 12)
                Logger.LogInfo("Sailwind Farming: Aestra Abbey, " + AbbeyPlots[2 + k].name + (bare ? " - dug and empty." : " - " + Lines[crop].name.ToLower() + " (" + n + " plants)."));
        }

        // The book on its stand in the apse alcove, its seed hand-in, and the crate places.
        private string AbbeyBook(Transform root, Shader sh, Material timber)
        {
            var c = _abChurch.transform;
            // The ray starts 3.4 up in church space and reaches 3.5 down, hitting any layer but
            // ignoring triggers. With no hit, the foot stays at church-space height 2.1.
            Vector3 eye = c.TransformPoint(new Vector3(AbBookAt[0], 3.4f, AbBookAt[1]));
            float footY = c.TransformPoint(new Vector3(AbBookAt[0], 2.1f, AbBookAt[1])).y;
            RaycastHit hit;
            bool grounded = Physics.Raycast(eye, Vector3.down, out hit, 3.5f, ~0, QueryTriggerInteraction.Ignore);
            if (grounded) footY = hit.point.y;

            Transform post = new GameObject("book stand").transform;
            post.SetParent(root, false);
            post.position = new Vector3(eye.x, footY, eye.z);
            post.rotation = Quaternion.Euler(0f, _abTurn.Value + 90f, 0f);
            var lg = new Mb(0.6f, 0.6f);
            lg.Timber(V(-0.22f, 0f, -0.18f), V(0.22f, 0.06f, 0.18f));                        // base plate
            lg.Timber(V(-0.06f, 0.06f, -0.06f), V(0.06f, 0.90f, 0.06f));                      // upright
            lg.Timber(V(-0.26f, 0.90f, -0.20f), V(0.26f, 0.94f, 0.20f));                      // top beam
            lg.Timber(V(-0.26f, 0.94f, -0.20f), V(0.26f, 0.965f, -0.175f));                   // its lip
            lg.Make(post, "stand", timber);
            BoxCol(post, "book stand", V(-0.26f, 0f, -0.20f), V(0.26f, 0.94f, 0.20f));

            // _bookAt holds the same value after ClosedBook as before it.
            var hand = _bookAt;
            ClosedBook(_abbeyFarm, post, V(0f, 0.94f, 0.02f), sh, timber);
            _bookAt = hand;

            var hi = new GameObject("seed hand-in");
            hi.transform.SetParent(post, false);
            hi.transform.localPosition = V(0f, 0.90f, 0f);
            _abbeyFarm.handIn = hi.transform;

            // And its own crate places.
            Transform shelf = new GameObject("crate places").transform;
            shelf.SetParent(root, false);
            Vector2 gateF = AbToFrame(0f, 0f);
            // Crate places start at the point AbToFrame(0, 0) gives and follow the abbey's turn.
            shelf.localPosition = new Vector3(gateF.x, 0f, gateF.y); shelf.localRotation = Quaternion.Euler(0f, _abTurn.Value, 0f);
            _pad = shelf;
            var slots = new List<Vector2>();
            // AbCrateAt is read as scaled x/z pairs; an odd trailing value is ignored.
            for (int k = 0; k + 1 < AbCrateAt.Length; k += 2)
                slots.Add(new Vector2(AbCrateAt[k] * AbS, AbCrateAt[k + 1] * AbS));
            _abbeyFarm.slots = slots.ToArray();
            // The reported position is in frame coordinates.
            Vector3 loc = _abFrame.InverseTransformPoint(post.position);
            return "the book on its stand in the apse alcove at E " + loc.x.ToString("F1") + ", N " + loc.z.ToString("F1")
                + ", its foot at " + loc.y.ToString("F2") + " m (" + (grounded ? "on the alcove's floor" : "no floor found under it - set at the alcove's level")
                + "); " + slots.Count + " crate places outside the back door";
        }
    }
}
