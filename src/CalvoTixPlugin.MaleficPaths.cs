/*
 * Paints Mount Malefic's farm ways into the ground's splat map, takes grass off their cores, and
 * gathers a town building's triangles out of the town's merged meshes for a farm house.
 * MaleficWays gives the polylines in the farm frame. WayDist measures a point's distance to one
 * polyline, and WayWeight turns that into a 0–1 paint weight that fields force to zero.
 * MaleficPaths maps every alphamap and detail cell in the ways' bounding box back into the farm
 * frame and asks WayWeight about it. MaleficHouseTick throttles and retries the house build until
 * it succeeds, throws or runs out of tries; CopyFromMerged supplies the triangles.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using AlveLia;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CalvoTix
{
    /// <summary>
    /// Mount Malefic's farm: the ways painted onto its ground and the farm house copied from the
    /// town's merged meshes.
    /// </summary>
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The mountain's three ways, as polylines in this farm's frame, each with its half-width:
        // the barn to the dock, the back door to the dock, and the front door to the town square.
        private static Way[] MaleficWays()
        {
            // Consecutive points form the segments WayDist measures, so their order shapes the
            // way; half is the core half-width that WayWeight paints at full strength.
            return new[]
            {
                new Way { name = "barn to dock", half = 1.3f,
                    pts = new[] { BarnAt(4f, -2f), BarnAt(4f, +2f), new Vector2(-480.4f, 352.4f), HouseAt(-4.8f, -2f) } },
                new Way { name = "back door to dock", half = 1.2f,
                    pts = new[] { HouseAt(BackDoorX, 5.6f), HouseAt(-3.6f, 5.6f), HouseAt(-5.6f, 5.0f) } },
                new Way { name = "front door to the town square", half = 1.2f,
                    pts = new[] { HouseAt(MaleficFrontDoorX, -5.6f), new Vector2(-465.5f, 345f), new Vector2(-461.8f, 336.9f),
                        new Vector2(-459.0f, 330.2f), new Vector2(-454.5f, 326.5f), new Vector2(-446.0f, 324.0f),
                        new Vector2(-428.0f, 325.5f), new Vector2(-413.0f, 330.5f) } },
            };
        }

        /// <summary>
        /// Projects q onto each segment, clamping t to 0–1 so the foot stays on the segment, and
        /// keeps the smallest distance. For (0,0)→(10,0) and q=(3,4): t=30/100=0.3, the foot is
        /// (3,0), and the distance is 4. With fewer than two points it returns float.MaxValue.
        /// </summary>
        private static float WayDist(Vector2[] pts, Vector2 q)
        {
            float d = float.MaxValue;
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                var a = pts[i];
                var e = pts[i + 1] - a;
                // A segment with almost no length (squared length at most 1e-6) is measured from
                // its start point, which avoids dividing by zero.
                float t = e.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(q - a, e) / e.sqrMagnitude) : 0f;
                d = Mathf.Min(d, Vector2.Distance(q, a + e * t));
            }
            return d;
        }

        /// <summary>
        /// Fields are checked first, so they beat any way. The first way whose core holds the point
        /// returns 1 and sets on. Otherwise the weight falls linearly from 1 at the core edge to 0
        /// one WayFeather further out; a point halfway across the feather gets 0.5.
        /// </summary>
        private static float WayWeight(Way[] ways, List<Vector2[]> fields, Vector2 f, out bool on)
        {
            on = false;
            // No way paints inside a field or within 0.3 m of its edge.
            foreach (var fld in fields)
                if (Inside(fld, f) || EdgeDistance(fld, f) < WayFieldClear) return 0f;
            // Takes the strongest skirt rather than a sum, so skirts that overlap never push the
            // weight past 1.
            float w = 0f;
            for (int k = 0; k < ways.Length; k++)
            {
                float d = WayDist(ways[k].pts, f);
                if (d <= ways[k].half) { on = true; return 1f; }
                w = Mathf.Max(w, 1f - Mathf.Clamp01((d - ways[k].half) / WayFeather));
            }
            return w;
        }

        // Paints the ways onto the ground's dirt layer, with a 0.8 m skirt that tapers off, once
        // per terrain data. In memory only.
        private void MaleficPaths()
        {
            var ter = _maleficFarm != null ? _maleficFarm.terr : null;
            if (ter == null || _maleficFrame == null) return;
            var td = ter.terrainData;
            // The last painted TerrainData is remembered, so the same data is never painted twice;
            // different terrain data is painted afresh.
            if (td == _maleficPathsDone) return;
            _maleficPathsDone = td;
            int layer = LayerNamed(td, new[] { "Dirt", "Sand Cracked" });
            if (layer < 0)
            {
                Logger.LogInfo("CalvoTix: Mount Malefic's ground has no dirt paint - no paths painted.");
                return;
            }
            var ways = MaleficWays();
            var fields = new List<Vector2[]>();
            foreach (var fs in MaleficPlots) fields.Add(PolyOf(fs.poly));

            // Builds the farm-frame box around every way point, grown by that way's half-width and
            // then by the feather at the next step. Polylines stay inside their points' box, so no
            // cell that gets paint lies outside it.
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var w in ways)
                foreach (var p in w.pts)
                {
                    x0 = Mathf.Min(x0, p.x - w.half); x1 = Mathf.Max(x1, p.x + w.half);
                    z0 = Mathf.Min(z0, p.y - w.half); z1 = Mathf.Max(z1, p.y + w.half);
                }
            x0 -= WayFeather; x1 += WayFeather; z0 -= WayFeather; z1 += WayFeather;
            var wLo = _maleficFrame.TransformPoint(new Vector3(x0, 0, z0));
            var wHi = _maleficFrame.TransformPoint(new Vector3(x1, 0, z1));
            var to = ter.transform.position;
            var td0 = td.size;
            int map = td.alphamapResolution, layers = td.alphamapLayers;
            // Alphamap cell size in metres. A cell index is floor((world − terrain origin) / cell
            // size), clamped to the map. For a 500 m terrain at 512 cells, csw≈0.977, so x 100 m
            // from the origin is cell 102.
            float csw = td0.x / map, csh = td0.z / map;
            int i0 = 0;
            // Min/Max cover a frame that flips an axis, which would make wLo larger than wHi.
            int ax = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wLo.x, wHi.x) - to.x) / csw), 0, map - 1);
            int ax1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wLo.x, wHi.x) - to.x) / csw), 0, map - 1);
            int az = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wLo.z, wHi.z) - to.z) / csh), 0, map - 1);
            int az1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wLo.z, wHi.z) - to.z) / csh), 0, map - 1);
            int aw = ax1 - ax + 1, ah = az1 - az + 1;
            if (aw > 0 && ah > 0)
            {
                // The block is indexed [z, x, layer], so ai walks z and aj walks x.
                var a = td.GetAlphamaps(ax, az, aw, ah);
                for (int ai = 0; ai < ah; ai++)
                    for (int aj = 0; aj < aw; aj++)
                    {
                        // The cell centre (+0.5) is taken back into the farm frame at the frame's
                        // own height, so only x and z count.
                        var fp = _maleficFrame.InverseTransformPoint(new Vector3(
                            to.x + (ax + aj + 0.5f) * csw, _maleficFrame.position.y, to.z + (az + ai + 0.5f) * csh));
                        float wv = WayWeight(ways, fields, new Vector2(fp.x, fp.z), out bool on);
                        // Cells with almost no weight are left untouched and are not counted.
                        if (wv <= 0.01f) continue;
                        // Smoothstep 3w²−2w³ eases both ends of the skirt: 0.25 becomes 0.156 and
                        // 0.5 stays 0.5.
                        wv = wv * wv * (3f - 2f * wv);
                        // Every layer is scaled by 1−wv and wv is then added to dirt, which keeps
                        // the sum unchanged. With dirt 0.2, grass 0.8 and wv 0.5, the result is
                        // dirt 0.6 and grass 0.4.
                        for (int j = 0; j < layers; j++) a[ai, aj, j] *= 1f - wv;
                        a[ai, aj, layer] += wv;
                        i0++;
                    }
                td.SetAlphamaps(ax, az, a);
            }

            // The grass goes off the ways too: every detail cell on a way's core is cleared.
            int travF = 0;
            // The detail grid has its own resolution, so the box is converted again using the
            // detail cell size.
            int dwF = td.detailWidth, dhF = td.detailHeight, dpF = td.detailPrototypes != null ? td.detailPrototypes.Length : 0;
            if (dwF > 0 && dhF > 0 && dpF > 0)
            {
                float dcW = td0.x / dwF, dcH = td0.z / dhF;
                int d0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wLo.x, wHi.x) - to.x) / dcW), 0, dwF - 1);
                int d1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wLo.x, wHi.x) - to.x) / dcW), 0, dwF - 1);
                int e0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wLo.z, wHi.z) - to.z) / dcH), 0, dhF - 1);
                int e1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wLo.z, wHi.z) - to.z) / dcH), 0, dhF - 1);
                // The mask is built once and shared by every grass prototype. It is indexed [z, x]
                // to match the layout of GetDetailLayer.
                var farm = new bool[e1 - e0 + 1, d1 - d0 + 1];
                for (int z = 0; z <= e1 - e0; z++)
                    for (int x = 0; x <= d1 - d0; x++)
                    {
                        var fp = _maleficFrame.InverseTransformPoint(new Vector3(
                            to.x + (d0 + x + 0.5f) * dcW, _maleficFrame.position.y, to.z + (e0 + z + 0.5f) * dcH));
                        // Only the core flag is used, so grass is cleared on the core but stays in
                        // the skirt, and it stays everywhere in or near fields.
                        WayWeight(ways, fields, new Vector2(fp.x, fp.z), out bool on);
                        farm[z, x] = on;
                    }
                for (int q = 0; q < dpF; q++)
                {
                    var ax2 = td.GetDetailLayer(d0, e0, d1 - d0 + 1, e1 - e0 + 1, q);
                    bool did = false;
                    for (int z = 0; z < ax2.GetLength(0); z++)
                        for (int x = 0; x < ax2.GetLength(1); x++)
                            if (ax2[z, x] != 0 && farm[z, x])
                            {
                                // The density values removed are summed for the log as tufts.
                                travF += ax2[z, x];
                                ax2[z, x] = 0;
                                did = true;
                            }
                    // A layer is written back only when something in it changed.
                    if (did) td.SetDetailLayer(d0, e0, q, ax2);
                }
            }

            var hit = new List<string>();
            foreach (var w in ways) hit.Add(w.name);
            Logger.LogInfo("CalvoTix: Mount Malefic's ways painted with the ground's '" +
                td.terrainLayers[layer].name + "' - " + string.Join(", ", hit.ToArray()) + "; " +
                i0 + " paint cell(s), " + travF + " tuft(s) of grass taken off them, none in a field. In memory only.");
        }

        // === Mount Malefic's farm house (build "A") =========================================
        // Built from the town's 'ita_building_5' once the town is in hand; tried again on later
        // ticks while the triangles are not readable, up to 30 looks.
        private bool MaleficHouseTick(Transform scen)
        {
            if (_maleficHouseTried || _maleficFrame == null || _maleficFarm.terr == null || scen == null) return false;
            // When the IslandLoad.Due check says no, nothing happens this tick.
            if (!IslandLoad.Due(ref _maleficHouseTry, ref _maleficHouseSeen, 17, 20f)) return false;
            Transform a = null;
            // Only direct children are searched. An exact name wins; otherwise the first name that
            // starts with it is taken.
            foreach (Transform t in scen) if (t != null && t.name == "ita_building_5") { a = t; break; }
            if (a == null)
            {
                foreach (Transform t in scen) if (t != null && t.name.StartsWith("ita_building_5")) { a = t; break; }
                if (a == null)
                {
                    // The counter keeps growing, so the warning appears at most three times.
                    if (_maleficHouseNotes++ < 3)
                        Logger.LogWarning("CalvoTix: Mount Malefic's house A ('ita_building_5') is not in the town - no farm house yet.");
                    return false;
                }
            }
            // When this is not a build turn, the tick ends without spending one of the 30 tries,
            // and the timer handed to Due is reset.
            if (!IslandLoad.BuildTurn())
            {
                _maleficHouseTry = 0f;
                return true;
            }
            _maleficHouseTries++;
            // The 31st attempt gives up for good.
            if (_maleficHouseTries > 30)
            {
                _maleficHouseTried = true;
                Logger.LogWarning("CalvoTix: house A's triangles never came readable from the town's merged meshes (30 looks) - no farm house this time.");
                return false;
            }
            try
            {
                string res = BuildMaleficHouse(scen, a, _maleficFrame, _maleficFarm.terr);
                // A null result means not yet built. _maleficHouseTried stays false, so a later
                // tick tries again and spends another try.
                if (res == null) return true;                 // retry
                _maleficHouseTried = true;
                Logger.LogInfo("CalvoTix: Mount Malefic's farm house built - " + res);
            }
            catch (Exception e)
            {
                // Any exception ends all attempts and destroys a partly built house object.
                _maleficHouseTried = true;
                if (_maleficHouseGo != null) { Destroy(_maleficHouseGo); _maleficHouseGo = null; }
                Logger.LogWarning("CalvoTix: building Mount Malefic's farm house - " + e.Message + "\n" + e.StackTrace);
            }
            return true;
        }

        // The triangles of the town's merged meshes ('_mesh combiner' children) that lie fully
        // inside the building's own bounds grown by 0.06, on 'buildings_M_paint' materials,
        // turned and scaled as the building is. The first such material comes back as the paint.
        private static List<HTri> CopyFromMerged(Transform scen, Transform a, out Material paint)
        {
            // A building without a mesh yields no triangles and no paint.
            paint = null;
            var tris = new List<HTri>();
            var f = a.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) return tris;
            var b = f.sharedMesh.bounds;
            // The 0.06 margin lets vertices lying on the building's surface pass Contains despite
            // rounding.
            b.Expand(0.06f);
            var w2f = a.worldToLocalMatrix;
            var turn = a.localRotation;
            var sc = a.localScale;
            // The world box around the eight corners of the grown bounds cheaply rejects merged
            // renderers that do not touch the building.
            var wb = new Bounds(a.TransformPoint(b.center), Vector3.zero);
            for (int q = 0; q < 8; q++)
                wb.Encapsulate(a.TransformPoint(new Vector3(
                    (q & 1) == 0 ? b.min.x : b.max.x, (q & 2) == 0 ? b.min.y : b.max.y,
                    (q & 4) == 0 ? b.min.z : b.max.z)));
            // Points already in building space get the building's local rotation and scale but not
            // its position. With scale (2,1,1) and no turn, (1,0,0) becomes (2,0,0).
            Func<Vector3, Vector3> toBuild = v => turn * Vector3.Scale(v, sc);
            foreach (var mf in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                var par = mf.transform.parent;
                if (par == null || !par.name.StartsWith("_mesh combiner")) continue;
                var hm = mf.sharedMesh;
                // Meshes that are not readable are skipped, because their vertices cannot be read.
                if (hm == null || !hm.isReadable) continue;
                var r = mf.GetComponent<Renderer>();
                if (r == null || !r.bounds.Intersects(wb)) continue;
                var sh = r.sharedMaterials;
                var v = hm.vertices;
                var n = hm.normals;
                var uv = hm.uv;
                var m2w = mf.transform.localToWorldMatrix;
                // This maps merged-mesh vertices straight into the building's local space in one
                // matrix.
                var m2b = w2f * m2w;
                var pb = new Vector3[v.Length];
                // Each vertex is tested once, so triangles are judged by index lookups.
                var ins = new bool[v.Length];
                for (int q = 0; q < v.Length; q++)
                {
                    pb[q] = m2b.MultiplyPoint3x4(v[q]);
                    ins[q] = b.Contains(pb[q]);
                }
                // Submeshes are paired with materials by index; submeshes beyond the material list
                // are ignored.
                for (int sub = 0; sub < hm.subMeshCount && sub < sh.Length; sub++)
                {
                    if (sh[sub] == null || !sh[sub].name.StartsWith("buildings_M_paint")) continue;
                    var ti = hm.GetTriangles(sub);
                    for (int q = 0; q + 2 < ti.Length; q += 3)
                    {
                        int i1 = ti[q], i2 = ti[q + 1], i3 = ti[q + 2];
                        // A triangle is kept only when all three corners lie inside, so triangles
                        // that straddle the edge are dropped.
                        if (!(ins[i1] && ins[i2] && ins[i3])) continue;
                        var t = new HTri { a = toBuild(pb[i1]), b = toBuild(pb[i2]), c = toBuild(pb[i3]) };
                        // Normals go through the same matrix and turn and are normalized. Up is
                        // used when the mesh has no normal for each vertex.
                        Func<int, Vector3> no = i => (n == null || n.Length != v.Length)
                            ? Vector3.up : (turn * m2b.MultiplyVector(n[i])).normalized;
                        t.na = no(i1); t.nb = no(i2); t.nc = no(i3);
                        // UVs are copied unchanged, or zero when the mesh lacks one for each
                        // vertex.
                        t.ua = uv != null && uv.Length == v.Length ? uv[i1] : Vector2.zero;
                        t.ub = uv != null && uv.Length == v.Length ? uv[i2] : Vector2.zero;
                        t.uc = uv != null && uv.Length == v.Length ? uv[i3] : Vector2.zero;
                        // The area is half the cross product's length and the face normal follows
                        // the winding; triangles with area at most 1e-8 get up.
                        var cr = Vector3.Cross(t.b - t.a, t.c - t.a);
                        t.area = cr.magnitude * 0.5f;
                        t.n = t.area > 1e-8f ? cr.normalized : Vector3.up;
                        tris.Add(t);
                    }
                    // Paint is the first matching material met, even if none of its triangles
                    // passed.
                    if (paint == null) paint = sh[sub];
                }
            }
            return tris;
        }
    }
}
