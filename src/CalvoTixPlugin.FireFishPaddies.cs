/*
 * Builds a farm on the Fire Fish island and keeps its paddies matched to what is planted on each
 * plot. A frame is laid under the island with world-metre units and no rotation, and all plot
 * polygons, signs and water-sheet points are read in it. A snapshot of the terrain's rice detail
 * layer, taken once per terrainData, is the reference for putting rice back or clearing it inside
 * a paddy. FireFishFields compares each plot's crop and bare state with the cached
 * _ffShownCrop/_ffShownBare and rebuilds only what changed, then shows or hides the water sheets.
 * A separate islet tick lowers a hill's heightmap and moves tall grass to a shorter copy of its
 * plant.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using AlveLia;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilds the frame and resets every cache tied to it, so calling it again on a reload
        /// starts the farm from nothing instead of stacking a second copy.
        /// </summary>
        private void BuildFireFishFarm(Transform island, Terrain terr)
        {
            // a frame left by an earlier load is taken away first.
            var old = island.Find(FireFishFrameName);
            // Destroy is deferred to the end of the frame, so the old frame is unparented first; a
            // Find on the island in the same frame then cannot return the dying object.
            if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }

            var fr = new GameObject(FireFishFrameName).transform;
            fr.SetParent(island, false);
            // the frame undoes the island's scale, so its units are world metres.
            var ls = island.lossyScale;
            // Example: an island with lossyScale (2, 2, 2) gives the frame a localScale of 0.5, so
            // one local unit is one world metre; the 1e-3 floor keeps a zero scale from dividing
            // by zero.
            fr.localScale = new Vector3(1f / Mathf.Max(1e-3f, ls.x), 1f / Mathf.Max(1e-3f, ls.y),
                1f / Mathf.Max(1e-3f, ls.z));
            fr.rotation = Quaternion.identity;
            fr.position = island.position;
            _fireFishFrame = fr;
            CoffeeIslandReset();
            // A null crop cache makes FireFishFields treat every plot as new; the old field
            // objects were children of the old frame and went with it.
            _ffShownCrop = null; _ffFieldGo = null;
            // FireFishWater does nothing while this is null.
            _fireFishScenery = null;
            if (_fieldShader == null) _fieldShader = _farmSh;

            // Must run before any field is shown, because FireFishSetRice edits nothing until the
            // rice snapshot exists.
            var ground = FireFishGround(terr);
            Farm(_fireFishFarm, fr, terr, _farmSh, _farmTimber, _farmBoards);
            OnSite(_fireFishFarm, delegate
            {
                // the yard and the sign at each plot are cleared of grass tufts.
                int cleared = ClearGrassAround(terr, fr.TransformPoint(new Vector3(FireFishYard[0], 0f, FireFishYard[1])), 4f);
                // Each plot's signs array holds triples whose first two values are frame x and z;
                // the k + 2 bound stops on a short tail, so a length of 7 gives k = 0 and 3 only.
                foreach (var pl in FireFishPlots)
                    for (int k = 0; k + 2 < pl.signs.Length; k += 3)
                        cleared += ClearGrassAround(terr, fr.TransformPoint(new Vector3(pl.signs[k], 0f, pl.signs[k + 1])), 1f);
                // Runs after the farm is placed and the grass is cleared, so the first fields are
                // built on the finished ground.
                FireFishFields();
                Logger.LogInfo("CalvoTix: the Fire Fish farm built - " + FireFishPlots.Length +
                    " plots (four rice paddies, three orange orchards on the game's own trees), the yard and the signs cleared of " + cleared + " tuft(s); the frame at " +
                    fr.position + " (island scale " + ls.x + ", turned " + island.eulerAngles.y.ToString("F0") +
                    " degrees; the ground's corner at " + fr.InverseTransformPoint(terr.transform.position).ToString("F1") +
                    " in it - the survey has (-234.4, -21.0, -348.4)); the market floor under the pavilion " +
                    FrameGround(terr, fr, FireFishYard[0], FireFishYard[1]).ToString("F2") + " m over the sea (measured 0.03); " + ground);
            });
            IslandLoad.Join(fr.gameObject, false);
        }

        // Finds the game's rice among the ground's plants and keeps a copy of where it stands.
        private string FireFishGround(Terrain terr)
        {
            // The scan is skipped only when both the terrainData and the snapshot are unchanged;
            // otherwise the layer index and snapshot are reset before searching.
            var td = terr.terrainData;
            if (td == _ffTd && _ffRice0 != null) return "the ground known from before.";
            _ffTd = td; _ffRiceLayer = -1; _ffRice0 = null;
            // A null prototype array is read as empty, so the search finds nothing and the error
            // text reports zero plants.
            var protos = td.detailPrototypes ?? new DetailPrototype[0];
            // If several prototypes use that texture, the last one wins.
            for (int k = 0; k < protos.Length; k++)
                if (protos[k] != null && protos[k].prototypeTexture != null && protos[k].prototypeTexture.name == "LGW_d07")
                    _ffRiceLayer = k;
            // With no layer found, _ffRice0 stays null, and FireFishSetRice then returns 0 without
            // touching the ground.
            if (_ffRiceLayer < 0) return "NO GROUND PLANT 'LGW_d07' (the game's rice) among the ground's " + protos.Length +
                " - the paddies stay as the game has them whatever is planted.";
            // The whole layer, indexed [z, x] as GetDetailLayer returns it, is kept as the
            // original rice density that paddies growing rice are restored from.
            _ffRice0 = td.GetDetailLayer(0, 0, td.detailWidth, td.detailHeight, _ffRiceLayer);
            int standing = 0;
            foreach (var c in _ffRice0) if (c > 0) standing++;
            return "the rice is ground plant " + _ffRiceLayer + " of " + protos.Length + " ('LGW_d07'), standing on " +
                standing + " spot(s) (measured 6366).";
        }

        // Brings each paddy's field in line with what is planted on it, then its water.
        private void FireFishFields()
        {
            // Nothing is done until the frame, the farm record, its terrain and its built object
            // all exist.
            if (_fireFishFrame == null || _fireFishFarm == null || _fireFishFarm.terr == null || _fireFishFarm.farmGo == null) return;
            if (!IslandLoad.Near(_fireFishFrame)) return;
            // A replaced terrain means the snapshot and layer index are stale, so they are
            // rescanned and every paddy is rebuilt.
            if (_fireFishFarm.terr.terrainData != _ffTd)
            {
                Logger.LogInfo("CalvoTix: Fire Fish's ground is a new one - " + FireFishGround(_fireFishFarm.terr));
                _ffShownCrop = null;
            }
            // The caches are rebuilt when missing or when the plot count changed; -1 matches no
            // real crop index, so every field plot is shown once.
            bool newPlots = _ffShownCrop == null || _ffShownCrop.Length != Plots.Length;
            if (newPlots)
            {
                if (_ffFieldGo != null) foreach (var g in _ffFieldGo) if (g != null) UnityEngine.Object.Destroy(g);
                _ffShownCrop = new int[Plots.Length]; _ffShownBare = new bool[Plots.Length]; _ffFieldGo = new GameObject[Plots.Length];
                for (int k = 0; k < Plots.Length; k++) _ffShownCrop[k] = -1;
            }
            for (int i = 0; i < Plots.Length; i++)
            {
                // Tree plots and plots without a polygon are never shown, so their cache entries
                // stay -1.
                if (Plots[i].tree || Plots[i].poly == null) continue;
                int crop = _plots[i].crop;
                bool bare = FieldBare(i);
                if (_ffShownCrop[i] == crop && _ffShownBare[i] == bare) continue;
                // Outside a full rebuild each changed paddy needs a build turn; on refusal the
                // loop stops, and the remaining plots still differ from the cache, so a later call
                // finishes them.
                if (!newPlots && !IslandLoad.BuildTurn()) break;
                // On failure the crop is still recorded, so a paddy that throws is not retried and
                // logged on every call.
                try { ShowFireFishField(i, crop, bare); }
                catch (Exception e) { _ffShownCrop[i] = crop; _ffShownBare[i] = bare; Logger.LogWarning("CalvoTix: a Fire Fish paddy - " + e.Message + "\n" + e.StackTrace); }
            }
            // The water follows the fields; its warnings are capped by _fireFishNotes at four.
            try { FireFishWater(); }
            catch (Exception e) { if (_fireFishNotes++ < 4) Logger.LogWarning("CalvoTix: Fire Fish's paddy water - " + e.Message); }
        }

        // The paddies' water sheets: put away on an owned paddy sown with anything but rice, shown otherwise.
        private void FireFishWater()
        {
            var scenery = _fireFishScenery;
            if (scenery == null || !scenery.activeInHierarchy || _fireFishFrame == null) return;
            // A resized drain array also clears _ffWaterFor, which forces every sheet to be set
            // again.
            if (_ffDrained == null || _ffDrained.Length != Plots.Length)
            {
                _ffDrained = new bool[Plots.Length];
                _ffWaterFor = null;
            }
            // A new scenery object holds fresh sheets that have never been set, so all are
            // handled, not just the changed ones.
            bool newScenery = scenery != _ffWaterFor;
            bool changed = newScenery;
            var drain = new bool[Plots.Length];
            for (int i = 0; i < Plots.Length && i < FireFishSheet.Length; i++)
            {
                // A sheet is drained only for a field plot with a sheet name, no stuck value,
                // owned, and sown with anything other than rice; every other case keeps it
                // flooded.
                drain[i] = FireFishSheet[i] != null && !Plots[i].tree && Plots[i].stuck == null && PlotOwned(i) && _plots[i].crop != RiceLine;
                if (drain[i] != _ffDrained[i]) changed = true;
            }
            if (!changed) return;
            _ffWaterFor = scenery;
            string notes = "";
            for (int i = 0; i < Plots.Length && i < FireFishSheet.Length; i++)
            {
                if (FireFishSheet[i] == null) continue;
                // Without new scenery, only plots whose drain state flipped are touched.
                if (!newScenery && drain[i] == _ffDrained[i]) continue;
                Transform sheet = null;
                // The sheet is the nearest direct child with the right name within 6 m of its
                // measured frame x/z; with matches at 2 m and 5 m the 2 m one is used, and one at
                // 7 m alone gives no sheet.
                float best = 6f;
                var at = new Vector2(FireFishSheetAt[2 * i], FireFishSheetAt[2 * i + 1]);
                foreach (Transform ch in scenery.transform)
                {
                    if (ch == null || ch.name != FireFishSheet[i]) continue;
                    var p = _fireFishFrame.InverseTransformPoint(ch.position);
                    float dist = Vector2.Distance(new Vector2(p.x, p.z), at);
                    if (dist < best) { best = dist; sheet = ch; }
                }
                if (sheet == null)
                {
                    notes += " " + Plots[i].name + ": its water sheet '" + FireFishSheet[i] + "' was not found where it was measured;";
                    // The state is stored even when no sheet is found, so the miss is noted once
                    // per change rather than on every call.
                    _ffDrained[i] = drain[i];
                    continue;
                }
                int parts = 0;
                // The true argument includes inactive children; parts counts renderers plus
                // colliders for the note.
                foreach (var r in sheet.GetComponentsInChildren<Renderer>(true)) { r.enabled = !drain[i]; parts++; }
                foreach (var c in sheet.GetComponentsInChildren<Collider>(true)) { c.enabled = !drain[i]; parts++; }
                // Only real flips are noted, plus drained sheets on new scenery; a sheet found
                // flooded on new scenery is set without a note.
                if (drain[i] != _ffDrained[i] || (newScenery && drain[i]))
                    notes += " " + Plots[i].name + (drain[i] ? ": drained ('" + sheet.name + "' put away, " + parts + " part(s))" : ": flooded again ('" + sheet.name + "' back)") + ";";
                _ffDrained[i] = drain[i];
            }
            if (notes.Length > 0) Logger.LogInfo("CalvoTix: Fire Fish's paddy water -" + notes.TrimEnd(';') + ".");
        }

        /// <summary>
        /// Gives the sentence for a crop pick on this farm: empty for a negative pick, the
        /// reflooding note for rice, the draining note for any other crop.
        /// </summary>
        private static string FireFishChangeNote(int pick)
        {
            if (pick < 0) return "";
            return pick == RiceLine ? " The paddy is flooded again for rice." : " The paddy is drained for it; it is flooded again when it grows rice.";
        }

        // One paddy: the game's rice where rice grows, rows of the crop where another is sown, nothing when bare.
        private void ShowFireFishField(int i, int crop, bool bare)
        {
            var terr = _fireFishFarm.terr;
            var poly = PolyOf(Plots[i].poly);
            // The old field object is unparented before its deferred Destroy so it no longer sits
            // under the frame.
            if (_ffFieldGo[i] != null)
            {
                _ffFieldGo[i].transform.SetParent(null, false);
                UnityEngine.Object.Destroy(_ffFieldGo[i]);
                _ffFieldGo[i] = null;
            }
            // Bare wins over the crop: a bare paddy gets neither rice nor rows.
            bool rice = !bare && crop == RiceLine;
            // Rice on the paddy is restored from the snapshot only for rice; bare paddies and
            // other crops have it cleared inside the polygon.
            int riceSpots = FireFishSetRice(terr, poly, rice);
            int planted = 0;
            // Rows need the plot's quad; a plot without one shows just the cleared ground.
            if (!bare && !rice && Plots[i].quad != null)
            {
                var go = new GameObject("paddy " + (i + 1) + " (" + Lines[crop].name.ToLower() + ")");
                go.transform.SetParent(_fireFishFrame, false);
                var fr = _fireFishFrame;
                // Returns the terrain's height at frame x/z relative to the frame's origin:
                // SampleHeight is measured from the terrain's own position, so its y is added
                // back, then the frame's y taken off.
                Func<float, float, float> ground = (x, z) =>
                {
                    var p = fr.TransformPoint(new Vector3(x, 0f, z));
                    return terr.SampleHeight(p) + terr.transform.position.y - fr.position.y;
                };
                if (_fieldShader == null) _fieldShader = _farmSh;
                int rows;
                // The seed is fixed per plot and crop, so rebuilding gives the same rows; for i =
                // 2 and crop 3 it is 3100 + 62 + 21 = 3183.
                planted = CropRows(go.transform, PlotQuad(Plots[i]), crop, ground, new System.Random(3100 + i * 31 + crop * 7), out rows, null);
                _ffFieldGo[i] = go;
            }
            // The cache is updated only after a successful build; a throw leaves it to the catch
            // in FireFishFields.
            _ffShownCrop[i] = crop;
            _ffShownBare[i] = bare;
            Logger.LogInfo("CalvoTix: Fire Fish, " + Plots[i].name + (bare
                ? " - empty under its water (" + riceSpots + " rice spot(s) cleared)."
                : rice ? " - the game's own rice on " + riceSpots + " spot(s)."
                : " - " + Lines[crop].name.ToLower() + ": " + planted + " plants in rows on its bed (the rice taken out of it; its water is put away once it is yours and sown)."));
        }

        // Puts the ground's own rice back inside the polygon, or clears it; returns the rice spots found there.
        private int FireFishSetRice(Terrain terr, Vector2[] poly, bool rice)
        {
            var td = terr.terrainData;
            // Nothing is edited without a snapshot, or when the terrain is not the one the
            // snapshot came from.
            if (_ffRiceLayer < 0 || _ffRice0 == null || td != _ffTd) return 0;
            int dw = td.detailWidth, dh = td.detailHeight;
            Vector3 tp = terr.transform.position, size = td.size;
            // Detail cell size in metres; a 500 m wide terrain with a detail width of 1024 has
            // cells about 0.49 m wide.
            float cx = size.x / dw, cz = size.z / dh;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var v in poly)
            {
                minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
                minZ = Mathf.Min(minZ, v.y); maxZ = Mathf.Max(maxZ, v.y);
            }
            // The polygon's bounding box is taken into world space; Min and Max are applied again
            // below, so the corners' order does not matter.
            Vector3 lo = _fireFishFrame.TransformPoint(new Vector3(minX, 0f, minZ));
            Vector3 hi = _fireFishFrame.TransformPoint(new Vector3(maxX, 0f, maxZ));
            // World offsets become clamped cell indices; an offset of 10 m with 0.5 m cells gives
            // cell 20.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.x, hi.x) - tp.x) / cx), 0, dw - 1), x1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(lo.x, hi.x) - tp.x) / cx), 0, dw - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.z, hi.z) - tp.z) / cz), 0, dh - 1), z1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(lo.z, hi.z) - tp.z) / cz), 0, dh - 1);
            int w = x1 - x0 + 1, h = z1 - z0 + 1;
            if (w <= 0 || h <= 0) return 0;
            int[,] block = td.GetDetailLayer(x0, z0, w, h, _ffRiceLayer);
            int found = 0;
            for (int z = 0; z < h; z++) for (int x = 0; x < w; x++)
            {
                // Each cell's centre is taken back into the frame so the polygon test uses the
                // same coordinates as the plot; cells whose centre falls outside are written back
                // unchanged.
                var p = _fireFishFrame.InverseTransformPoint(new Vector3(tp.x + (x0 + x + 0.5f) * cx, _fireFishFrame.position.y, tp.z + (z0 + z + 0.5f) * cz));
                if (!Inside(poly, new Vector2(p.x, p.z))) continue;
                // The snapshot is indexed by absolute cell, so the block offset x0, z0 is added.
                int was = _ffRice0[z0 + z, x0 + x];
                if (was > 0) found++;
                // The count is of rice in the snapshot, not of what stood there before this call,
                // so a cleared paddy still reports its original spots.
                block[z, x] = rice ? was : 0;
            }
            td.SetDetailLayer(x0, z0, _ffRiceLayer, block);
            return found;
        }

        private void FireFishIsletTick()
        {
            // Everything below runs only when IslandLoad.Due allows this call; the two timers are
            // passed by reference so it can update them.
            if (!IslandLoad.Due(ref _ffIsletTry, ref _ffIsletSeen, FireFishIsland, 2f)) return;
            Transform isl = FireFishIslandObject();
            if (isl == null) return;
            if (!IslandLoad.InSight(isl)) return;
            var terr = isl.GetComponentInChildren<Terrain>();
            if (terr == null || terr.terrainData == null) return;
            // The ground is reshaped once per terrainData; a refused build turn leaves _ffIsletTd
            // unchanged, so a later call tries again.
            if (terr.terrainData != _ffIsletTd)
            {
                if (!IslandLoad.BuildTurn()) { _ffIsletTry = 0f; return; }
                // _ffIsletWas is cleared here and set only when FireFishIsletGround writes the
                // heights, which is what lets the trees below go ahead.
                _ffIsletTd = terr.terrainData; _ffIsletWas = null; _ffIsletTerr = terr;
                try { Logger.LogInfo("CalvoTix: Fire Fish's south-east islet - " + FireFishIsletGround(isl, terr)); }
                catch (Exception e) { Logger.LogWarning("CalvoTix: Fire Fish's south-east islet's ground - " + e.Message + "\n" + e.StackTrace); }
                // Kept in its own try, so the terrace is still attempted when the islet's ground
                // throws.
                try { Logger.LogInfo("CalvoTix: Fire Fish's hill under the rock - " + FireFishTerrace(isl, terr)); }
                catch (Exception e) { Logger.LogWarning("CalvoTix: Fire Fish's terrace under the rock - " + e.Message + "\n" + e.StackTrace); }
            }
            // the trees wait until the ground has been lowered and the islet is near.
            if (_ffIsletWas == null) return;
            if (!IslandLoad.Near(isl)) return;
            GameObject scenery = FireFishSceneryObject(isl);
            // The scenery is worked on once per scenery object.
            if (scenery != null && scenery != _ffIsletSceneryDone)
            {
                if (!IslandLoad.BuildTurn()) { _ffIsletTry = 0f; return; }
                _ffIsletSceneryDone = scenery;
                // The copies are joined to IslandLoad only on the call where they first appear,
                // not again for later scenery.
                bool spread = _ffIsletCopies != null;
                try { Logger.LogInfo("CalvoTix: Fire Fish's south-east islet - " + FireFishIsletScenery(isl, terr, scenery.transform)); }
                catch (Exception e)
                {
                    if (_ffIsletNotes++ < 3) Logger.LogWarning("CalvoTix: the trees on Fire Fish's south-east islet - " + e.Message + "\n" + e.StackTrace);
                }
                if (!spread && _ffIsletCopies != null) IslandLoad.Join(_ffIsletCopies, false);
            }
        }

        private string FireFishIsletGround(Transform isl, Terrain terr)
        {
            var td = terr.terrainData;
            Vector3 tp = terr.transform.position, ts = terr.transform.lossyScale;
            Vector3 wsize = Vector3.Scale(td.size, ts);
            int reso = td.heightmapResolution;
            // Heightmap samples sit at reso - 1 intervals; a 1000 m wide terrain at resolution 513
            // has samples about 1.95 m apart.
            float sx = wsize.x / (reso - 1), sz = wsize.z / (reso - 1);
            float baseHY = tp.y - isl.position.y;   // the terrain's own level over the island's origin
            Vector3 min = isl.position + new Vector3(FfIsletBox[0], 0f, FfIsletBox[2]);
            Vector3 max = isl.position + new Vector3(FfIsletBox[1], 0f, FfIsletBox[3]);
            // The low edge is floored and the high edge ceiled, so the samples cover the whole
            // box.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((min.x - tp.x) / sx), 0, reso - 1), x1 = Mathf.Clamp(Mathf.CeilToInt((max.x - tp.x) / sx), 0, reso - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((min.z - tp.z) / sz), 0, reso - 1), z1 = Mathf.Clamp(Mathf.CeilToInt((max.z - tp.z) / sz), 0, reso - 1);
            int w = x1 - x0 + 1, h = z1 - z0 + 1;
            // Fewer than four samples on either axis means the box lies off this terrain.
            if (w < 4 || h < 4) return "it is not on this ground (the ground's corner at " + (tp - isl.position).ToString("F1") + ").";
            float[,] heights = td.GetHeights(x0, z0, w, h);
            // The untouched copy is what _ffIsletWas holds once the new heights are written.
            float[,] was = (float[,])heights.Clone();
            float topWas = float.MinValue, topNow = float.MinValue;
            int edited = 0, moved = 0;
            for (int z = 0; z < h; z++) for (int x = 0; x < w; x++)
            {
                // Normalised height becomes metres over the island's origin.
                float wy = heights[z, x] * wsize.y + baseHY;
                topWas = Mathf.Max(topWas, wy);
                if (wy > 0) moved++;
                // ground above 0.3 m is brought down, smoothly, to half its height over that.
                const float room = FfBlend, step = FfBeach;
                float over = wy - step, lifted = wy;
                if (over > 0f)
                {
                    // Smoothstep of the share of the blend range reached; at a quarter, t = 0.0625
                    // × 2.5 = 0.156, so the lowering starts gently and is full from the top of
                    // that range.
                    float t = Mathf.Clamp01(over / room); t = t * t * (3f - 2f * t);
                    lifted = step + over * (1f - FfHill * t);
                    heights[z, x] = (lifted - baseHY) / wsize.y;   // the game's way back into its own heights
                    edited++;
                }
                topNow = Mathf.Max(topNow, lifted);
            }
            // A hill outside 3 to 14 m is not the surveyed one; the edited array is dropped and
            // the terrain is left as it was.
            if (topWas < 3f || topWas > 14f) return "its hill reads " + topWas.ToString("F2") + " m (measured 7.9) - not the ground surveyed: left as it is.";
            SetHeightsKeeping(terr, x0, z0, heights, "the Fire Fish islet's ground");
            _ffIsletWas = was; _ffIsletX0 = x0; _ffIsletZ0 = z0;
            int steep = 0, keeps = 0;
            // Only inner samples are checked, so each has neighbours on both sides for the central
            // differences.
            for (int z = 1; z + 1 < h; z++) for (int x = 1; x + 1 < w; x++)
            {
                if (heights[z, x] * wsize.y + baseHY < 0.6f) continue;
                keeps++;
                float sx2 = (heights[z, x + 1] - heights[z, x - 1]) * wsize.y / (2f * sx), sz2 = (heights[z + 1, x] - heights[z - 1, x]) * wsize.y / (2f * sz);
                // Counts samples whose slope is under 0.125, one in eight, among those standing
                // 0.6 m or more up.
                if (Mathf.Sqrt(sx2 * sx2 + sz2 * sz2) < 0.125f) steep++;
            }
            string grass = FireFishIsletGrass(isl, terr);
            return "its hill brought from " + topWas.ToString("F2") + " to " + topNow.ToString("F2") + " m over the island's origin (" +
                edited + " height point(s) of " + (w * h) + ", each " + sx.ToString("F2") + " by " + sz.ToString("F2") + " m; nothing under " +
                FfBeach.ToString() + " m moved; " + (moved * sx * sz).ToString("F0") + " m2 over the sea); " +
                (keeps * sx * sz).ToString("F0") + " m2 stand more than " + 0.6f.ToString("F1") + " m up, of which " +
                (steep * sx * sz).ToString("F0") + " m2 fall less than 1 in 8; " + grass + " In memory only.";
        }

        // The islet's tall grass is moved to a copy of its plant at a third of the height.
        private string FireFishIsletGrass(Transform isl, Terrain terr)
        {
            var td = terr.terrainData;
            Vector3 tp = terr.transform.position, wsize = Vector3.Scale(td.size, terr.transform.lossyScale);
            DetailPrototype[] prot = td.detailPrototypes;
            int dw = td.detailWidth, dh = td.detailHeight;
            if (prot == null || dw <= 0 || dh <= 0) return "the ground has no plants.";
            // Detail cell size in world metres, with the terrain's scale included.
            float gcx = wsize.x / dw, gcz = wsize.z / dh;
            Vector3 min = isl.position + new Vector3(FfIsletBox[0], 0f, FfIsletBox[2]);
            Vector3 max = isl.position + new Vector3(FfIsletBox[1], 0f, FfIsletBox[3]);
            int x0 = Mathf.Clamp(Mathf.FloorToInt((min.x - tp.x) / gcx), 0, dw - 1), x1 = Mathf.Clamp(Mathf.FloorToInt((max.x - tp.x) / gcx), 0, dw - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((min.z - tp.z) / gcz), 0, dh - 1), z1 = Mathf.Clamp(Mathf.FloorToInt((max.z - tp.z) / gcz), 0, dh - 1);
            int w = x1 - x0 + 1, h = z1 - z0 + 1;
            string moved = "", left = "";
            // The list starts with every existing prototype, so their indices stay as they are and
            // copies are appended after them.
            var list = new System.Collections.Generic.List<DetailPrototype>(prot);
            var added = new System.Collections.Generic.List<int[]>();   // source bin, the short copy's bin
            for (int k = 0; k < prot.Length; k++)
            {
                var d = prot[k];
                if (d == null) continue;
                string nm = d.prototypeTexture != null ? d.prototypeTexture.name : (d.prototype != null ? d.prototype.name : "?");
                var block = td.GetDetailLayer(x0, z0, w, h, k);
                int n = 0; foreach (var c in block) if (c > 0) n++;
                // Only the 'LGW_d25' grass taller than FfTallOver is copied; other plants found in
                // the box are listed as left alone.
                if (nm != "LGW_d25" || d.maxHeight <= FfTallOver || nm.EndsWith("(islet)"))
                {
                    if (n > 0) left += (left.Length > 0 ? ", " : "") + "'" + nm + "' (plant " + k + ", " + d.minHeight.ToString("F1") + " to " + d.maxHeight.ToString("F1") + " m tall, " + n + " spot(s))";
                    continue;
                }
                if (n == 0) continue;
                // The copy keeps every listed setting but scales both height limits by FfGrass.
                var tall = new DetailPrototype { prototypeTexture = d.prototypeTexture, prototype = d.prototype, usePrototypeMesh = d.usePrototypeMesh, renderMode = d.renderMode,
                    minWidth = d.minWidth, maxWidth = d.maxWidth, minHeight = d.minHeight * FfGrass, maxHeight = d.maxHeight * FfGrass,
                    noiseSpread = d.noiseSpread, bendFactor = d.bendFactor, healthyColor = d.healthyColor, dryColor = d.dryColor };
                // Each pair records the source layer and its copy's new index.
                list.Add(tall); added.Add(new int[] { k, list.Count - 1 });
                moved += (moved.Length > 0 ? "; " : "") + "'" + nm + "' (plant " + k + ", " + d.minHeight.ToString("F1") + " to " + d.maxHeight.ToString("F1") +
                        " m tall, " + n + " spot(s) on the islet) moved to a copy " + tall.minHeight.ToString("F1") + " to " + tall.maxHeight.ToString("F1") +
                        " m tall (plant " + (list.Count - 1) + ")";
            }
            if (added.Count == 0) return "no tall 'LGW_d25' grass stands on it: its plants are left (" + left + ").";
            // The new prototype array is assigned and refreshed before any layer is written, so
            // the copy indices exist.
            td.detailPrototypes = list.ToArray();
            td.RefreshPrototypes();
            foreach (var m in added)
            {
                // Inside the box the density moves to the copy and the source is zeroed; outside
                // the box the source grass stays as it was.
                var block = td.GetDetailLayer(x0, z0, w, h, m[0]);
                td.SetDetailLayer(x0, z0, m[1], block);
                td.SetDetailLayer(x0, z0, m[0], new int[h, w]);
            }
            return "the tall grass: " + moved + "; not touched: " +
                (left.Length > 0 ? left : "nothing else grows there") + ".";
        }
    }
}
