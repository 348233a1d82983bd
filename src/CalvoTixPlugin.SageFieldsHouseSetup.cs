/*
 * Builds the Sage Hills farm on an island's terrain, working in the local x,z frame held by
 * _sageFrame: it writes tea detail inside a field, lays tobacco rows and plants, shows fields and
 * their tiles by distance from the camera, and puts a house in place of the game's own.
 * SageHouseTick is the driver for the house. It finds the game's house piece, calls
 * BuildSageHouse, and once our house exists it keeps calling SageHouseHide, spaced 4 s apart,
 * until the town's merged meshes have the old pieces cut. Until the house is built, EnsureSageHold
 * can put a floor of colliders at the house's place, and SageHoldOff removes it. SageTris,
 * SageWindowSpans, SageDoor and SageBarnPosts turn meshes and measurements into the house's frame.
 */
using System.Collections.Generic;
using BepInEx;
using AlveLia;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes the tea detail layer over the detail cells that poly covers, with poly in frame
        /// x,z. With tea true, each cell inside gets back its density from the _sageTea0 snapshot,
        /// or 0 in a keep-out; with tea false, each cell inside is cleared. It returns the cells
        /// that end with tea, or with tea false the cells that had tea at home.
        /// </summary>
        private int SageSetTea(Terrain terr, Vector2[] poly, bool tea)
        {
            var d = terr.terrainData;
            // Without the layer index or the snapshot there is nothing to restore from, so nothing
            // is written.
            if (_sageTeaLayer < 0 || _sageTea0 == null) return 0;
            int W = d.detailWidth, H = d.detailHeight;
            var o = terr.transform.position;
            var sz = d.size;
            // Metres per detail cell; for example a 1000 m terrain with a detail width of 2048
            // gives about 0.49 m a cell.
            float cw = sz.x / W, ch = sz.z / H;
            float lx0 = float.MaxValue, lx1 = float.MinValue, lz0 = float.MaxValue, lz1 = float.MinValue;
            foreach (var p in poly)
            {
                lx0 = Mathf.Min(lx0, p.x); lx1 = Mathf.Max(lx1, p.x);
                lz0 = Mathf.Min(lz0, p.y); lz1 = Mathf.Max(lz1, p.y);
            }
            // Only the local box's two opposite corners go into world space, and the cell range
            // below comes from their smaller and larger coordinates.
            var c0 = _sageFrame.TransformPoint(new Vector3(lx0, 0f, lz0));
            var c1 = _sageFrame.TransformPoint(new Vector3(lx1, 0f, lz1));
            // The cell index is the floor of the offset from the terrain's origin over the cell
            // size, clamped to the grid, so a field partly off the terrain is cut at its edge; for
            // example 10.3 m with 0.5 m cells gives cell 20.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(c0.x, c1.x) - o.x) / cw), 0, W - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(c0.x, c1.x) - o.x) / cw), 0, W - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(c0.z, c1.z) - o.z) / ch), 0, H - 1);
            int y1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(c0.z, c1.z) - o.z) / ch), 0, H - 1);
            int rw = x1 - x0 + 1, rh = y1 - y0 + 1;
            if (rw <= 0 || rh <= 0) return 0;
            // The layer comes back as [z row, x column], which is why it is written as layer[j, i]
            // with j stepping along z.
            var layer = d.GetDetailLayer(x0, y0, rw, rh, _sageTeaLayer);
            int n = 0;
            for (int j = 0; j < rh; j++)
                for (int i = 0; i < rw; i++)
                {
                    // Each cell's centre (the +0.5) goes back into the frame at the frame's own
                    // height, so the polygon test uses the same local x,z as poly.
                    var local = _sageFrame.InverseTransformPoint(new Vector3(
                        o.x + (x0 + i + 0.5f) * cw, _sageFrame.position.y, o.z + (y0 + j + 0.5f) * ch));
                    if (!Inside(poly, new Vector2(local.x, local.z))) continue;
                    // The snapshot covers the whole detail grid, so it is read at the rectangle's
                    // offset plus i and j.
                    int home = _sageTea0[y0 + j, x0 + i];
                    int want = tea && !SageInKeepOut(local.x, local.z) ? home : 0;
                    if (tea ? want > 0 : home > 0) n++;
                    layer[j, i] = want;
                }
            // The whole rectangle is written back, and cells outside the polygon keep the values
            // that were just read.
            d.SetDetailLayer(x0, y0, _sageTeaLayer, layer);
            return n;
        }

        // Each row's runs inside the field, broken where the ground is kept out
        // or off the row - returns the pieces, each end pulled in 0.3 m.
        private List<Vector2[]> SageRowPieces(Terrain terr, Vector2[] poly, float pitch, out float total)
        {
            var pieces = new List<Vector2[]>();
            total = 0f;
            float lx0 = float.MaxValue, lx1 = float.MinValue, lz0 = float.MaxValue, lz1 = float.MinValue;
            foreach (var p in poly)
            {
                lx0 = Mathf.Min(lx0, p.x); lx1 = Mathf.Max(lx1, p.x);
                lz0 = Mathf.Min(lz0, p.y); lz1 = Mathf.Max(lz1, p.y);
            }
            // Rows start half a pitch in from the lowest z; for example z from 0 to 5 with a 1.2 m
            // pitch gives rows at 0.6, 1.8, 3.0 and 4.2.
            for (float z = lz0 + pitch * 0.5f; z < lz1; z += pitch)
            {
                float start = float.NaN;
                // The walk takes 0.5 m steps and goes one step past lx1, where the x <= lx1 test
                // fails, so a run still open at the edge is closed.
                for (float x = lx0; x <= lx1 + 0.5f; x += 0.5f)
                {
                    bool ok = x <= lx1 && !SageInKeepOut(x, z) && SageOnRow(terr, x, z)
                              && Inside(poly, new Vector2(x, z));
                    if (ok) { if (float.IsNaN(start)) start = x; continue; }
                    if (!float.IsNaN(start))
                    {
                        // The last sample that passed is one step back.
                        float end = x - 0.5f;
                        // Runs under 1.2 m are dropped. A run from 2.0 to 5.5 gives the piece 2.3
                        // to 5.2 and adds 2.9 m to the total.
                        if (end - start >= 1.2f)
                        {
                            pieces.Add(new[] { new Vector2(start + 0.3f, z), new Vector2(end - 0.3f, z) });
                            total += end - start - 0.6f;
                        }
                        start = float.NaN;
                    }
                }
            }
            return pieces;
        }

        /// <summary>
        /// Builds one plant standing at q on ground height gy into the five mesh builders, with a
        /// random height from 1.6 to 2.15 m. Kind 10 gets seven leaves up the stalk and a crossed
        /// bud card on top; any other kind gets four low leaves, three rows of fan pairs and a Bud
        /// at the head.
        /// </summary>
        private static void SageTobaccoPlant(Mb stalk, Mb broad, Mb fan, Mb bud, Mb sugar,
            System.Random rnd, Vector2 q, float gy, int kind)
        {
            float h = 1.6f + 0.55f * (float)rnd.NextDouble();
            // The foot is sunk 4 cm so no gap shows over uneven ground.
            var at = new Vector3(q.x, gy - 0.04f, q.y);
            var head = at + Vector3.up * h;
            stalk.Log(at, head, 0.022f, 4);
            float turn = (float)rnd.NextDouble() * Mathf.PI * 2f;
            int lobes = kind == 10 ? 7 : 4;
            for (int k = 0; k < lobes; k++)
            {
                // For kind 10 the seven leaves spread from 0.16 m up to h - 0.24 m (k = 6 adds h -
                // 0.4). Otherwise each step is 0.2h/1.75, so h = 1.75 gives 0.16, 0.36, 0.56 and
                // 0.76 m.
                float r = 0.16f + k * (kind == 10
                    ? (h - 0.4f) / 6f : 0.2f * h / 1.75f);
                // Each leaf is 2.2 rad further round than the last, starting from the plant's
                // random turn.
                float a = turn + k * 2.2f;
                float w = 0.72f - 0.05f * k;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // The leaf card's base is set out from the stalk by 0.45 of its width. Its rise
                // falls by 0.1 per leaf, so from k = 4 on the leaves tip below level.
                var butt = at + Vector3.up * r + dir * (w * 0.45f);
                var up = (dir * 0.75f + Vector3.up * (0.34f - 0.1f * k)).normalized;
                var across = Vector3.Cross(up, Vector3.up).normalized;
                broad.Card(butt, across, up, w * 0.55f, w);
            }
            if (kind == 10)
            {
                // Radians to degrees. Two cards at 0 and 90 degrees to each other make a crossed
                // bud seen from any side.
                float skip = turn * 57.29578f;
                foreach (float turn2 in new float[] { 0f, 90f })
                {
                    var angle = skip + turn2;
                    bud.Card(head + Vector3.up * 0.1f,
                        Quaternion.AngleAxis(angle, Vector3.up) * Vector3.right, Vector3.up,
                        0.24f, 0.24f);
                }
            }
            else
            {
                // Depth of the top bud: 0.24 m plus 0.06 m per metre of height.
                float inner = 0.24f + 0.06f * h;
                for (int row = 0; row < 3; row++)
                {
                    // lift is 0, 0.5 and 1, so the rows run from half height up to h - inner -
                    // 0.12; h = 2 with inner 0.36 gives 1.0, 1.26 and 1.52 m.
                    float lift = row / 2f;
                    float yb = h * 0.5f + lift * (h * 0.5f - inner - 0.12f);
                    for (int k = 0; k < 2; k++)
                    {
                        // The two fans of a row face opposite ways (PI apart), each row turns 1.9
                        // rad, and each fan is jittered by up to 0.3 rad. The two numbers passed
                        // to Fan go from 0.58 and 0.30 on the lowest row to 0.36 and -0.15 on the
                        // top row.
                        float a = turn + 1.1f + row * 1.9f + k * Mathf.PI
                                  + ((float)rnd.NextDouble() - 0.5f) * 0.6f;
                        Fan(fan, at + Vector3.up * yb, a,
                            Mathf.Lerp(0.58f, 0.36f, lift),
                            0.30f - 0.45f * lift);
                    }
                }
                Bud(bud, sugar, rnd, head - Vector3.up * inner, inner, 0.13f);
            }
        }

        /// <summary>
        /// Shows each field whose box lies within 260 m of the camera, flattened into frame x,z,
        /// and hides the rest. For a near field, each tile is shown within max(80, the terrain's
        /// detail distance) + 18 m of its point; a detail distance of 120 gives 138 m.
        /// </summary>
        private void SageFieldsNear()
        {
            if (_sageFieldGo == null || _sageFieldBox == null || _sageFrame == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            var local = _sageFrame.InverseTransformPoint(cam.transform.position);
            local.y = 0f;
            float pieces = Mathf.Max(80f, _sageFarm != null && _sageFarm.terr != null
                ? _sageFarm.terr.detailObjectDistance : 80f) + 18f;
            for (int i = 0; i < _sageFieldGo.Length; i++)
            {
                var go = _sageFieldGo[i];
                if (go == null) continue;
                // The distance to the box, which is 0 when the camera is inside it.
                float dist = Mathf.Sqrt(_sageFieldBox[i].SqrDistance(local));
                bool near = dist < 260f;
                if (go.activeSelf != near) go.SetActive(near);
                if (!near || !_sageTiles.TryGetValue(i, out var mine)) continue;
                foreach (var p in mine)
                {
                    if (p.Key == null) continue;
                    // Tile points are kept in frame x,z, the same plane as local.
                    bool in2 = Vector2.Distance(p.Value, new Vector2(local.x, local.z)) < pieces;
                    if (p.Key.activeSelf != in2) p.Key.SetActive(in2);
                }
            }
        }

        /// <summary>
        /// Works in b's frame, len along x and wide along z. It samples the ground at three points,
        /// 0.12 m in from the ends and at the centre, on both long sides, and a sill runs along
        /// each side from -0.61 to -0.45. It returns a note with the post count and the longest
        /// post.
        /// </summary>
        private string SageBarnPosts(Transform b, Terrain terr, float len, float wide)
        {
            float ex = len * 0.5f, ez = wide * 0.5f;
            var mb = new Mb(1.6f, false);
            int posts = 0;
            float tallest = 0f;
            System.Func<float, float, float> sample = (x, z) =>
            {
                var p = b.TransformPoint(new Vector3(x, 0f, z));
                // SampleHeight is measured from the terrain's origin, so the terrain's y is added
                // and b's y taken off, giving the ground's height relative to b.
                return terr.SampleHeight(p) + terr.transform.position.y - b.position.y;
            };
            foreach (float side in new[] { -ez + 0.12f, ez - 0.12f })
            {
                float[] at = { -ex + 0.12f, 0f, ex - 0.12f };
                var hs = new float[at.Length];
                for (int k = 0; k < at.Length; k++)
                {
                    float hgt = sample(at[k], side);
                    hs[k] = hgt;
                    // A post only goes where the ground is more than 0.6 m down. Ground at -2
                    // gives a post from -2.5 up to -0.45 and counts 1.55 m toward tallest; its
                    // collider starts at the ground.
                    if (hgt > -0.6f) continue;
                    mb.Box(V(at[k] - 0.09f, hgt - 0.5f, side - 0.09f),
                        V(at[k] + 0.09f, -0.45f, side + 0.09f));
                    BoxCol(b, "barn post", V(at[k] - 0.09f, hgt, side - 0.09f),
                        V(at[k] + 0.09f, -0.45f, side + 0.09f));
                    posts++;
                    tallest = Mathf.Max(tallest, -0.45f - hgt);
                }
                mb.Box(V(-ex, -0.61f, side - 0.07f), V(ex, -0.45f, side + 0.07f));
                for (int k = 0; k + 1 < at.Length; k++)
                {
                    float h0 = hs[k], h1 = hs[k + 1];
                    // A bay is braced only if one end's ground is more than about 1.65 m down.
                    if (Mathf.Min(h0, h1) > -1.6500001f) continue;
                    var lo = V(at[k], Mathf.Max(h0 + 0.25f, -3.05f), side);
                    var hi = V(at[k + 1], -0.65f, side);
                    // The brace always runs from the end with the lower ground, 0.25 m above that
                    // ground but not below -3.05, up to the other end at -0.65.
                    if (h1 < h0) { lo = V(at[k + 1], Mathf.Max(h1 + 0.25f, -3.05f), side);
                        hi = V(at[k], -0.65f, side); }
                    FeyBeam(mb, lo, hi, 0.07f, 0.1f);
                }
            }
            mb.Make(b, "barn posts", _farmTimber);
            return posts + " post(s) under it, the tallest " + tallest.ToString("F1")
                   + " m, braced.";
        }

        /// <summary>
        /// Returns the direct child of scen named from "east_house_1" whose position in frame x,z
        /// lies nearest to SageHouseAt, within 3 m, or null. The prefix also matches longer names,
        /// and the distance is what picks one.
        /// </summary>
        private Transform SageHousePiece(Transform scen)
        {
            Transform piece = null;
            float near = 3f;
            if (scen == null || _sageFrame == null) return null;
            foreach (Transform t in scen)
            {
                if (t == null || !t.name.StartsWith("east_house_1")) continue;
                var q = _sageFrame.InverseTransformPoint(t.position);
                float d = new Vector2(q.x - SageHouseAt[0], q.z - SageHouseAt[1]).magnitude;
                if (d < near)
                {
                    near = d;
                    piece = t;
                }
            }
            return piece;
        }

        // One look; true means it ran and the rest goes to the next frame.
        private bool SageHouseTick(Transform scen)
        {
            if (_sageFrame == null || _sageFarm == null || _sageFarm.terr == null || scen == null)
                return false;
            // Once our house exists, only the hiding goes on here, and it returns false so it
            // takes no build turn.
            if (_sageHouseGo != null)
            {
                // The town's merged meshes may not hold the house's pieces yet,
                // so this goes again until they are cut.
                if (_sageHideTries > 0 && Time.time > _sageHideAgain)
                    try
                    {
                        // SageHouseHide sets _sageHideTries to 0 on success or on giving up, so
                        // the note is logged once, at the end.
                        string note = SageHouseHide(scen);
                        if (_sageHideTries == 0)
                            Logger.LogInfo("CalvoTix: Sage Hills -" + note);
                    }
                    catch (System.Exception e)
                    {
                        // A throw stops any more hiding attempts.
                        _sageHideTries = 0;
                        Logger.LogWarning("CalvoTix: taking the game's own house out of Sage Hills's town - "
                                          + e.Message);
                    }
                return false;
            }
            // Nothing more runs once the house has been tried, or while IslandLoad.Due holds this
            // look back; Due keeps its state in _sageHouseTry and _sageHouseSeen.
            if (_sageHouseTried || !AlveLia.IslandLoad.Due(ref _sageHouseTry,
                    ref _sageHouseSeen, 13, 20f)) return false;
            Transform piece = SageHousePiece(scen);
            if (piece == null)
            {
                // After more than six missed looks the held floor is dropped. _sageHouseNotes is
                // shared with EnsureSageHold's warnings, so only the first three misses are
                // logged.
                if (_sageHouseNotes > 6) SageHoldOff();
                if (_sageHouseNotes++ < 3) Logger.LogWarning(
                    "CalvoTix: Sage Hills's house ('east_house_1 (8)') is not in the town where it was measured - no house to buy yet.");
                return false;
            }
            // With no build turn free, _sageHouseTry is reset and true is returned, so the look
            // goes again.
            if (!IslandLoad.BuildTurn()) { _sageHouseTry = 0f; return true; }
            // Only looks that got a build turn count toward the cap of 30.
            if (++_sageHouseTries > 30)
            {
                _sageHouseTried = true;
                SageHoldOff();
                Logger.LogWarning(
                    "CalvoTix: the Sage Hills house's model never came readable (30 looks) - no house to buy this time.");
                return false;
            }
            try
            {
                string made = BuildSageHouse(scen, piece, _sageFrame, _sageFarm.terr);
                if (made == null) return true; // not built yet - the same look goes again
                _sageHouseTried = true;
                Logger.LogInfo("CalvoTix: Sage Hills's house built - " + made);
            }
            catch (System.Exception e)
            {
                // After a failure the house is never tried again. Any part-built house is
                // destroyed, the held floor goes, the game's house colliders are turned back on,
                // and _sHouse loses its building.
                _sageHouseTried = true;
                if (_sageHouseGo != null)
                {
                    Object.Destroy(_sageHouseGo);
                    _sageHouseGo = null;
                }
                SageHoldOff();
                if (piece != null)
                    foreach (var c in piece.GetComponentsInChildren<Collider>(true)) c.enabled = true;
                if (_sHouse != null) _sHouse.building = null;
                Logger.LogWarning("CalvoTix: building Sage Hills's house - " + e.Message
                                  + " - the game's own house stays as it is.\n" + e.StackTrace);
            }
            return true;
        }

        /// <summary>
        /// Returns a note that starts with a space, for adding onto the log line in SageHouseTick.
        /// </summary>
        private string SageHouseHide(Transform scen)
        {
            if (_sageHouseGo == null) return "";
            Transform piece = SageHousePiece(scen);
            if (piece == null)
            {
                _sageHideTries = 0;
                return " The house's own pieces were not found in the town - ours may stand in theirs.";
            }
            // The count is what the log reports as merged triangles cut, limited to materials
            // named "buildings_E_paint" on the house's piece.
            int cut = HideScenery(scen, new List<Transform> { piece }, _sageCut, new[] { "buildings_E_paint" });
            try { SageHideBushes(scen, _sageHouseGo.transform); }
            catch (System.Exception e)
            {
                Logger.LogWarning("CalvoTix: the bush at Sage Hills's house - " + e.Message);
            }
            if (cut == 0)
            {
                // The first look with nothing cut sets 8 tries when the count was 0, and each
                // later one takes one off. Each retry comes 4 s later, and reaching 0 gives the
                // give-up note.
                _sageHideTries = _sageHideTries == 0 ? 8 : _sageHideTries - 1;
                _sageHideAgain = Time.time + 4f;
                return _sageHideTries > 0 ? " The house's own pieces: the town's merged meshes had none of them to cut yet - tried again in a moment."
                                          : " The house's own pieces were never found in the town's merged meshes - ours may stand in theirs.";
            }
            _sageHideTries = 0;
            return " The house's own pieces taken out again (" + cut
                   + " merged triangle(s) cut): ours stands in their place.";
        }

        /// <summary>
        /// Picks the direct children named from "bush" whose positions in the house frame lie in x
        /// -1.5 to 5.5 and z 2.5 to 7.5. It collects their distinct material names and hands both
        /// to HideScenery; it returns 0 when nothing is found.
        /// </summary>
        private int SageHideBushes(Transform scen, Transform h)
        {
            var hits = new List<Transform>();
            foreach (Transform t in scen)
            {
                if (t == null || !t.name.StartsWith("bush")) continue;
                var p = h.InverseTransformPoint(t.position);
                if (p.x > -1.5f && p.x < 5.5f && p.z > 2.5f && p.z < 7.5f) hits.Add(t);
            }
            if (hits.Count == 0) return 0;
            var mats = new List<string>();
            foreach (var t in hits)
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null && !mats.Contains(m.name)) mats.Add(m.name);
            return mats.Count == 0 ? 0 : HideScenery(scen, hits, _sageCut, mats.ToArray());
        }

        /// <summary>
        /// Holds a floor where the Sage Hills house stands until the house is built.
        /// </summary>
        internal void EnsureSageHold(bool now)
        {
            // Does nothing when farming is off, a held floor or our house already stands, or the
            // house was tried while a frame existed.
            if (_farm == null || !_farm.Value || _sageHoldGo != null || _sageHouseGo != null
                || (_sageHouseTried && _sageFrame != null)) return;
            // With now set, the floor is tried at most once a frame; otherwise at most every 0.5 s
            // of unscaled time.
            if (now)
            {
                if (_sageHoldFrame == Time.frameCount) return;
                _sageHoldFrame = Time.frameCount;
            }
            else if (Time.unscaledTime < _sageHoldTry) return;
            else _sageHoldTry = Time.unscaledTime + 0.5f;
            Transform island = SageIslandObject();
            if (island == null) return;
            GameObject root = null;
            try
            {
                root = new GameObject("Sailwind Farming (Sage Hills house, floor held)");
                Transform r = root.transform;
                r.SetParent(island, false);
                // The root undoes the island's scale and sits level in world space, so the house's
                // measured metres hold whatever the island's scale is. The 0.001 floor keeps a
                // zero scale from dividing by zero.
                Vector3 ls = island.lossyScale;
                r.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y),
                    1f / Mathf.Max(0.001f, ls.z));
                r.rotation = Quaternion.identity;
                r.position = island.position;
                var go = new GameObject("house");
                var h = go.transform;
                h.SetParent(r, false);
                // The held floor uses the same place and yaw as the measured house. Its top sits
                // at -0.19, and it spans SdX0 to SdX1 from SdZ0 to ShZ. From ShZ to SdZ1 only the
                // parts left of SsX0 and right of SsX1 are covered, so the strip between them
                // stays open.
                h.localPosition = new Vector3(SageHouseAt[0], SageHouseFloor, SageHouseAt[1]);
                h.localRotation = Quaternion.Euler(0f, SageHouseYaw, 0f);
                BoxCol(h, "held floor", V(SdX0, -0.5f, SdZ0), V(SdX1, -0.19f, ShZ));
                BoxCol(h, "held floor", V(SdX0, -0.5f, ShZ), V(SsX0, -0.19f, SdZ1));
                BoxCol(h, "held floor", V(SsX1, -0.5f, ShZ), V(SdX1, -0.19f, SdZ1));
                _sageHoldGo = root;
                if (_sageHoldSaid++ < 2) Logger.LogInfo(
                    "CalvoTix: Sage Hills's house - its floor held in place until it is built (a save made in it loads before the town does); it goes when the house stands.");
            }
            catch (System.Exception e)
            {
                // Unparented first because Destroy only takes effect at the end of the frame, so
                // the half-made root leaves the island's hierarchy at once.
                if (root != null) { root.transform.SetParent(null, false); Object.Destroy(root); }
                _sageHoldGo = null;
                if (_sageHouseNotes++ < 4) Logger.LogWarning(
                    "CalvoTix: holding the Sage Hills house's floor - " + e.Message);
            }
        }

        private void SageHoldOff()
        {
            if (_sageHoldGo != null)
            {
                // Detached before Destroy so the floor stops being part of the island this frame,
                // not only at the frame's end.
                _sageHoldGo.transform.SetParent(null, false);
                Object.Destroy(_sageHoldGo);
            }
            _sageHoldGo = null;
        }

        /// <summary>
        /// Takes a mesh's triangles from the local space of from into the local space of to. A
        /// mirroring matrix (negative determinant) swaps each triangle's second and third corners
        /// to keep its winding. The face normal and area come from the cross product, and a
        /// degenerate face (area at most 1e-8) gets straight up. Vertex normals and UVs are used
        /// only when their arrays match the vertex count; otherwise each corner gets the face
        /// normal and zero UVs.
        /// </summary>
        private static List<HTri> SageTris(Mesh m, Transform from, Transform to)
        {
            var mtx = to.worldToLocalMatrix * from.localToWorldMatrix;
            bool flip = mtx.determinant < 0f;
            var v = m.vertices;
            var src = m.normals;
            var uv = m.uv;
            var t = m.triangles;
            var o = new List<HTri>(t.Length / 3);
            bool hasN = src != null && src.Length == v.Length;
            bool hasU = uv != null && uv.Length == v.Length;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int x = t[i];
                int y = flip ? t[i + 2] : t[i + 1];
                int z = flip ? t[i + 1] : t[i + 2];
                var tr = new HTri { a = mtx.MultiplyPoint3x4(v[x]), b = mtx.MultiplyPoint3x4(v[y]),
                    c = mtx.MultiplyPoint3x4(v[z]) };
                var cr = Vector3.Cross(tr.b - tr.a, tr.c - tr.a);
                tr.area = cr.magnitude * 0.5f;
                tr.n = tr.area > 1e-8f ? cr.normalized : Vector3.up;
                tr.na = hasN ? mtx.MultiplyVector(src[x]).normalized : tr.n;
                tr.nb = hasN ? mtx.MultiplyVector(src[y]).normalized : tr.n;
                tr.nc = hasN ? mtx.MultiplyVector(src[z]).normalized : tr.n;
                tr.ua = hasU ? uv[x] : Vector2.zero;
                tr.ub = hasU ? uv[y] : Vector2.zero;
                tr.uc = hasU ? uv[z] : Vector2.zero;
                o.Add(tr);
            }
            return o;
        }

        // A hinged door - a board leaf with its iron straps and handles -
        // turned on its pivot.
        private Transform SageDoor(Transform h, string name, Vector3 at, float turn,
            float wide, float tall, float open, int layer, MaleficEstate estate,
            Material boards, Material iron, string says)
        {
            // The pivot sits at the hinge and turns by turn degrees. The leaf runs from x 0 to
            // wide, so turning the hinge swings it about its edge.
            var pivot = new GameObject(name);
            pivot.transform.SetParent(h, false);
            pivot.transform.localPosition = at;
            pivot.transform.localRotation = Quaternion.Euler(0f, turn, 0f);
            var leaf = new GameObject("leaf");
            leaf.transform.SetParent(pivot.transform, false);
            leaf.layer = layer;
            var lb = new Mb(1.2f, true);
            // The board is 4.4 cm thick, centred on z = 0, and inset 1 cm all round.
            lb.Box(V(0.01f, 0.01f, -0.022f), V(wide - 0.01f, tall - 0.01f, 0.022f));
            // Two ledges on each face, at 0.28 m and at tall - 0.4 m.
            foreach (float lvl in new[] { 0.28f, tall - 0.4f })
                foreach (float side in new[] { -1f, 1f })
                    lb.Box(V(0.05f, lvl, side > 0f ? 0.022f : -0.045f),
                        V(wide - 0.05f, lvl + 0.11f, side > 0f ? 0.045f : -0.022f));
            var lm = lb.Mesh("sage hills door leaf");
            leaf.AddComponent<MeshFilter>().sharedMesh = lm;
            leaf.AddComponent<MeshRenderer>().sharedMaterial = boards;
            // The straps run along the front face only, from 0.02 to 0.5 m out from the hinge, one
            // at each ledge height. The handles stand 0.92 to 1.06 m up, near the free edge, one
            // on each face.
            var ir = new Mb(1f, false);
            foreach (float lvl in new[] { 0.28f, tall - 0.4f })
                ir.Box(V(0.02f, lvl + 0.03f, 0.045f), V(0.5f, lvl + 0.08f, 0.055f));
            foreach (float side in new[] { -1f, 1f })
                ir.Box(V(wide - 0.14f, 0.92f, side > 0f ? 0.022f : -0.08f),
                    V(wide - 0.1f, 1.06f, side > 0f ? 0.08f : -0.022f));
            ir.Make(leaf.transform, "door iron", iron);
            // The collider is 2 cm smaller than the leaf in width and height and 6 cm thick,
            // covering the ledges.
            var col = leaf.AddComponent<BoxCollider>();
            col.center = V(wide * 0.5f, tall * 0.5f, 0f);
            col.size = V(wide - 0.02f, tall - 0.02f, 0.06f);
            // The door is given its hinge and an open rotation of open degrees about y, along with
            // its estate and the text it shows.
            var mark = leaf.AddComponent<MaleficDoor>();
            mark.hinge = pivot.transform;
            mark.open = Quaternion.Euler(0f, open, 0f);
            mark.estate = estate;
            mark.description = says;
            return leaf.transform;
        }

        /// <summary>
        /// The house's windows, from its mesh: each as its side (-1 or 1) and
        /// its span along z in the house's frame.
        /// </summary>
        private static List<Vector3> SageWindowSpans(Transform house, Transform h)
        {
            // Each window piece's mesh bounds, its eight corners taken into the
            // house's frame.
            var raw = new List<Vector3>(); // side, z from, z to
            foreach (var f in house.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f == null || f.sharedMesh == null || !f.name.StartsWith("east_house_window")) continue;
                var bl = f.sharedMesh.bounds;
                var lo = Vector3.one * float.MaxValue;
                var hi = Vector3.one * float.MinValue;
                // Bits 0, 1 and 2 of i choose min or max on x, y and z, giving the box's eight
                // corners.
                for (int i = 0; i < 8; i++)
                {
                    var p = h.InverseTransformPoint(f.transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? bl.min.x : bl.max.x,
                        (i & 2) == 0 ? bl.min.y : bl.max.y,
                        (i & 4) == 0 ? bl.min.z : bl.max.z)));
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
                float x = (lo.x + hi.x) * 0.5f;
                // A span is kept only when it is 0.8 to 3 m long, lies within 3.9 m of the centre
                // along z, and has its middle outside x -2.6 to 1.6. Its side is then -1 at x of
                // -2.6 or less and 1 at x of 1.6 or more.
                if (hi.z - lo.z < 0.8f || hi.z - lo.z > 3f) continue;
                if (x > -2.6f && x < 1.6f) continue;
                if (lo.z < -3.9f || hi.z > 3.9f) continue;
                raw.Add(new Vector3(x < 0f ? -1f : 1f, lo.z, hi.z));
            }
            if (raw.Count == 0) // none found: the four measured spans
            {
                // Each fallback span is centred at 2.665 m either side with half-length 1.04, for
                // example 1.625 to 3.705 m, on both sides.
                foreach (float side in new[] { -1f, 1f })
                    foreach (float y in new[] { -2.665f, 2.665f })
                        raw.Add(new Vector3(side, y - 1.04f, y + 1.04f));
            }
            return raw;
        }
    }
}
