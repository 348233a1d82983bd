/*
 * Builds parts of the fort as boxes, faces and polygons fed into Mb mesh builders, adding box
 * colliders under a parent transform beside most visible pieces, and tidies the terrain and
 * scenery around the building. PorchWall, FloorBoards and the pierced-wall, frame and arch helpers
 * take plan coordinates in the root's local space; PorchWall also adds the bounds of its wall and
 * pillars to _shutterKeepOut. ClearGrass zeroes terrain detail cells whose centres fall inside
 * InFootprint. WatchTrees keeps _trees and _treeTargets as parallel lists read by the same index,
 * refilling them when handed a scenery object other than _scenery and otherwise reapplying the
 * chosen tree state on each call.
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
        /// Each segment is {x0, z0, x1, z1} in plan. fz and fx1 sit m - 0.17 beyond PZ1 and PX1,
        /// while wx and wz sit m - 0.17 short of WX0 and WZ0, so m moves the whole wall outwards
        /// from the porch edges.
        /// </summary>
        private void PorchWall(Mb st, Transform g, float m, bool stepGap)
        {
            // A low wall round the porch, with a pillar and cap every couple of metres
            float fz = PZ1 + m - 0.17f, fx1 = PX1 + m - 0.17f, wx = WX0 - m + 0.17f, wz = WZ0 - m + 0.17f;
            List<float[]> segs = new List<float[]>();
            if (stepGap)
            {
                // With stepGap the front run stops at x = -3 and starts again at x = -1, leaving a
                // 2 m opening.
                segs.Add(new[] { wx, fz, -3f, fz });
                segs.Add(new[] { -1f, fz, fx1, fz });  // the gap is the steps down
            }
            else
            {
                segs.Add(new[] { wx, fz, fx1, fz });
            }
            // The east run goes from the front line back to NZ1 + m - 0.17.
            segs.Add(new[] { fx1, fz, fx1, NZ1 + m - 0.17f });
            // The west run is built as two pieces, one ending at z 2.8 and the other starting at z
            // 0.6, so no wall is built between those two values.
            segs.Add(new[] { wx, fz, wx, 2.8000002f });
            segs.Add(new[] { wx, 0.6f, wx, wz });
            // The back run follows wz and stops at NX0 - m.
            segs.Add(new[] { wx, wz, NX0 - m, wz });
            foreach (var sg in segs)
            {
                // Half already out at each end, so fenced meeting fenced still overlaps at the corners
                Vector3 a = V(Mathf.Min(sg[0], sg[2]) - 0.15f, 0f, Mathf.Min(sg[1], sg[3]) - 0.15f), b = V(Mathf.Max(sg[0], sg[2]) + 0.15f, 0.5f, Mathf.Max(sg[1], sg[3]) + 0.15f);
                // The wall is 0.5 high and 0.3 thick, with its centre line on the segment.
                st.Box(a, b);
                BoxCol(g, "patio wall", a, b);
                Bounds wallBounds = new Bounds();
                wallBounds.SetMinMax(a, b);
                _shutterKeepOut.Add(wallBounds);
                // Pillars are spaced about 2.6 m apart along the run. A 6 m run gives 6 / 2.6 =
                // 2.31, which rounds to 2 gaps and so 3 pillars, at 0, 3 and 6 m. Max(1, ...)
                // still gives a very short run one pillar at each end.
                float len = Vector2.Distance(new Vector2(sg[0], sg[1]), new Vector2(sg[2], sg[3]));
                int pillars = Mathf.Max(1, Mathf.RoundToInt(len / 2.6f));
                // The loop is inclusive (p <= pillars), so both ends of every segment get a
                // pillar. Corners shared by two segments get one from each.
                for (int p = 0; p <= pillars; p++)
                {
                    float px = Mathf.Lerp(sg[0], sg[2], (float)p / pillars), pz = Mathf.Lerp(sg[1], sg[3], (float)p / pillars);
                    // The pillar shaft is 0.42 square and 0.9 high. The cap above it is 0.5
                    // square, from 0.9 to 0.98, and has no collider.
                    st.Box(V(px - 0.21f, 0f, pz - 0.21f), V(px + 0.21f, 0.9f, pz + 0.21f));
                    BoxCol(g, "patio pillar", V(px - 0.21f, 0f, pz - 0.21f), V(px + 0.21f, 0.9f, pz + 0.21f));
                    st.Box(V(px - 0.25f, 0.9f, pz - 0.25f), V(px + 0.25f, 0.97999996f, pz + 0.25f));
                    // The keep-out box takes the cap's wider footprint all the way down to the
                    // ground, so one box covers both shaft and cap.
                    Bounds pillarBounds = new Bounds();
                    pillarBounds.SetMinMax(V(px - 0.25f, 0f, pz - 0.25f), V(px + 0.25f, 0.97999996f, pz + 0.25f));
                    _shutterKeepOut.Add(pillarBounds);
                }
            }
        }

        /// <summary>
        /// f is the top of the floor and the boards are 0.12 thick. The boards form an L: one piece
        /// from NX0 + 0.55 to NX1 up to TZ0, and a second from TX1 to NX1 running on to NZ1 - 0.55.
        /// The apse outline apseIn is filled by a prism of the same thickness.
        /// </summary>
        private void FloorBoards(Mb fl, Mb lg, Transform g, float f, Vector2[] apseIn, bool walk)
        {
            fl.Box(V(NX0 + 0.55f, f - 0.12f, NZ0 + 0.55f), V(NX1, f, TZ0));
            fl.Box(V(TX1, f - 0.12f, TZ0), V(NX1, f, NZ1 - 0.55f));
            Prism(fl, g, "", apseIn, f - 0.12f, f, false);
            // Walkable colliders are added only when walk is set. They stop at AX - 0.55 in x, and
            // the apse prism gets none from this method.
            if (walk)
            {
                BoxCol(g, "floor", V(NX0 + 0.55f, f - 0.12f, NZ0 + 0.55f), V(AX - 0.55f, f, TZ0));
                BoxCol(g, "floor", V(TX1, f - 0.12f, TZ0), V(AX - 0.55f, f, NZ1 - 0.55f));
            }
            // Joists are placed every 2.4 m from 1.2 m in. Those short of TX1 stop at TZ0; the
            // rest run on to NZ1 - 0.55, following the L. Each reaches from f - 0.42 up to
            // the underside of the boards.
            for (float p = NX0 + 0.55f + 1.2f; p < NX1; p += 2.4f)
            {
                // A joist 0.24 wide runs along z under the boards. For example, a joist at p = TX1
                // - 1 stops at TZ0, while one at p = TX1 + 1 runs through to the back edge.
                lg.Box(V(p - 0.12f, f - 0.42f, NZ0 + 0.55f), V(p + 0.12f, f - 0.12f, p < TX1 ? TZ0 : NZ1 - 0.55f));
            }
            // Two rim beams 0.2 deep run along x at the boards' front edge and back edge, level
            // with the joists. The back one starts at TX1, where the L begins.
            lg.Box(V(NX0 + 0.55f, f - 0.42f, NZ0 + 0.55f), V(NX1, f - 0.12f, NZ0 + 0.55f + 0.2f));
            lg.Box(V(TX1, f - 0.42f, NZ1 - 0.55f - 0.2f), V(NX1, f - 0.12f, NZ1 - 0.55f));
        }
        /// <summary>
        /// Returns true when (x, z) lies in any of four rectangles, each grown by margin on every
        /// side: the main block NX0..AX by NZ0..NZ1, the T block, the porch WX0..PX1 by NZ1..PZ1,
        /// and the west strip WX0..NX0 by WZ0..NZ1. With margin 1.5, a point 1.4 m outside the main
        /// block still counts as inside.
        /// </summary>
        private bool InFootprint(float x, float z, float margin)
        {
            // The building and its yard: nothing of it is meant to come up through the grass
            if (x >= NX0 - margin && x <= AX + margin && z >= NZ0 - margin && z <= NZ1 + margin)
            {
                return true;
            }

            if (x >= TX0 - margin && x <= TX1 + margin && z >= TZ0 - margin && z <= TZ1 + margin)
            {
                return true;
            }

            if (x >= WX0 - margin && x <= PX1 + margin && z >= NZ1 - margin && z <= PZ1 + margin)
            {
                return true;
            }

            return x >= WX0 - margin && x <= NX0 + margin && z >= WZ0 - margin && z <= NZ1 + margin;
        }
        private void ClearGrass()
        {
            TerrainData tdd = _terr.terrainData;
            int w = tdd.detailWidth, h = tdd.detailHeight;
            int protos = tdd.detailPrototypes != null ? tdd.detailPrototypes.Length : 0;
            // With no detail map or no detail prototypes there is nothing to read, so the method
            // returns before any layer call.
            if (w <= 0 || h <= 0 || protos == 0)
            {
                return;
            }

            Vector3 tp = _terr.transform.position;
            Vector3 sz = tdd.size;
            // This is the world size of one detail cell. For example, a 1000 m terrain with a
            // detail width of 1024 gives about 0.98 m per cell.
            float stepX = sz.x / w, stepZ = sz.z / h;
            // Only the outpost's own footprint: a wide window, so every corner of the cells it covers is inside it
            int x0 = int.MaxValue, x1 = int.MinValue, z0 = int.MaxValue, z1 = int.MinValue;
            // The four corners of the plan box WX0 - 2..AX + 2 by NZ0 - 2..PZ1 + 2 are taken
            // through _root into world space. Their cell indices are then folded into min and max,
            // so a rotated root still gets a cell window that covers the whole box.
            foreach (float[] c in new[] { new[] { WX0 - 2f, NZ0 - 2f }, new[] { AX + 2f, NZ0 - 2f }, new[] { AX + 2f, PZ1 + 2f }, new[] { WX0 - 2f, PZ1 + 2f } })
            {
                Vector3 wp = _root.TransformPoint(new Vector3(c[0], 0f, c[1]));
                int cx = Mathf.FloorToInt((wp.x - tp.x) / stepX), cz = Mathf.FloorToInt((wp.z - tp.z) / stepZ);
                x0 = Mathf.Min(x0, cx); x1 = Mathf.Max(x1, cx); z0 = Mathf.Min(z0, cz); z1 = Mathf.Max(z1, cz);
            }
            // Clamping keeps the window on the detail map. A box lying partly off the terrain is
            // simply cut to the map's edge.
            x0 = Mathf.Clamp(x0, 0, w - 1); x1 = Mathf.Clamp(x1, 0, w - 1); z0 = Mathf.Clamp(z0, 0, h - 1); z1 = Mathf.Clamp(z1, 0, h - 1);
            int ww = x1 - x0 + 1, hh = z1 - z0 + 1;
            int cleared = 0;
            for (int l = 0; l < protos; l++)
            {
                // GetDetailLayer returns a [z, x] array covering only the window. The indexing
                // below uses d[cz, cx] for that reason, and the same origin is used again when
                // writing back.
                int[,] d = tdd.GetDetailLayer(x0, z0, ww, hh, l);
                bool changed = false;
                for (int cz = 0; cz < hh; cz++)
                {
                    for (int cx = 0; cx < ww; cx++)
                    {
                        if (d[cz, cx] == 0)
                        {
                            continue;
                        }
                        // The cell's centre, back to this transform's own coordinates
                        Vector3 world = new Vector3(tp.x + ((x0 + cx) + 0.5f) * stepX, 0f, tp.z + ((z0 + cz) + 0.5f) * stepZ);
                        // The cell centre is lifted to the root's height before the inverse
                        // transform, so only local x and z matter to InFootprint.
                        Vector3 local = _root.InverseTransformPoint(new Vector3(world.x, _root.position.y, world.z));
                        if (!InFootprint(local.x, local.z, 1.5f))
                        {
                            continue;
                        }

                        // cleared adds up the density values removed, not the number of cells. A
                        // cell holding 3 adds 3.
                        cleared += d[cz, cx];
                        d[cz, cx] = 0;
                        changed = true;
                    }
                }
                if (changed)
                {
                    // A layer is written back only when at least one of its cells was zeroed.
                    tdd.SetDetailLayer(x0, z0, l, d);
                }
            }
            Logger.LogInfo("CalvoTix: " + cleared + " tuft(s) of grass taken out from under the fort and its yard. In memory only.");
        }
        private void WatchTrees(GameObject scen)
        {
            // The two cypresses nearest the porch are either switched off or moved to the front yard,
            // and their triangles are cut out of the scenery's combined tree meshes
            Vector3 porch = _root.TransformPoint(new Vector3(-2f, 0f, PZ1));
            bool removed = _treeChoice.Value == TreeChoice.Removed;
            if (scen != _scenery)
            {
                // A new scene: find the two cypresses by where they are
                _trees.Clear();
                _treeTargets.Clear();
                List<Transform> inRange = new List<Transform>();
                foreach (Transform c in scen.transform)
                {
                    // Enumerating a transform visits only its direct children, so the search
                    // covers only cypresses that sit straight under the scenery root and lie
                    // within 22 m of the porch.
                    if (c.name.StartsWith("tree_cypress") && Vector3.Distance(c.position, porch) < 22f)
                    {
                        inRange.Add(c);
                    }
                }
                // Sorting nearest first makes the i < 2 limit pick the two closest trees. That
                // same index i then selects each tree's pair in RoadTrees.
                inRange.Sort((a, b) => Vector3.Distance(a.position, porch).CompareTo(Vector3.Distance(b.position, porch)));
                int cut = 0;
                for (int i = 0; i < inRange.Count && i < 2; i++)
                {
                    _trees.Add(inRange[i]);
                    // Triangles are cut from the combined meshes inside a 3 m radius round each
                    // trunk, whichever tree choice is made. The trunk point is passed in the
                    // scenery's local space.
                    cut += CutFromCombined(scen.transform, scen.transform.InverseTransformPoint(inRange[i].position), 3f);
                    Vector3 target;
                    if (removed)
                    {
                        inRange[i].gameObject.SetActive(false);
                        // An entry is added even for switched-off trees, so that _treeTargets[i]
                        // keeps lining up with _trees[i]. The later loop does not read targets
                        // when removed is set.
                        _treeTargets.Add(Vector3.zero);
                    }
                    else
                    {
                        // The object and every renderer under it, including inactive ones, are
                        // switched back on, so a tree hidden under an earlier setting shows again.
                        inRange[i].gameObject.SetActive(true);
                        foreach (Renderer r in inRange[i].GetComponentsInChildren<Renderer>(true))
                        {
                            r.enabled = true;
                        }
                        // The front yard, on the heightmap's surface
                        target = _root.parent.TransformPoint(new Vector3(RoadTrees[2 * i], 0f, RoadTrees[2 * i + 1]));
                        // SampleHeight gives a height relative to the terrain, so the terrain's
                        // own y is added back. The extra 0.2 sets the trunk slightly into the
                        // ground.
                        target.y = _terr.SampleHeight(target) + _terr.transform.position.y - 0.2f;
                        // The target is kept in the scenery's local space, so the later comparison
                        // still holds if the scenery root itself moves.
                        _treeTargets.Add(scen.transform.InverseTransformPoint(target));
                        inRange[i].position = target;
                    }
                }
                // _treeNotes is shared by every log line in this method and goes up on each check.
                // Together they print at most six messages.
                if (_treeNotes++ < 6)
                {
                    Logger.LogInfo("CalvoTix: the scenery scene is " + (_scenery == null ? "here" : "back") + " - " + inRange.Count +
                        " cypress(es) near the porch, " + cut + " triangle(s) of them cut out of the scenery's combined tree meshes, " + Mathf.Min(2, inRange.Count) + (removed ? " switched off." : " set one each side of the west path in the front yard and shown again."));
                }

                return;
            }
            // The same scene: keep each tree switched off, or where it was put
            for (int i = 0; i < _trees.Count; i++)
            {
                Transform tree = _trees[i];
                // Unity's == null is also true for a destroyed tree, which is then skipped without
                // shortening the lists.
                if (tree == null)
                {
                    continue;
                }
                if (removed)
                {
                    if (tree.gameObject.activeSelf)
                    {
                        tree.gameObject.SetActive(false);
                        if (_treeNotes++ < 6)
                        {
                            Logger.LogInfo("CalvoTix: a cypress had come back - switched off again.");
                        }
                    }
                    continue;
                }
                // Set again only if it has moved, and logged when it does
                Vector3 wnow = scen.transform.InverseTransformPoint(tree.position);
                // 0.25 is a squared distance, so a tree within 0.5 m of its target is left alone.
                if ((wnow - _treeTargets[i]).sqrMagnitude < 0.25f)
                {
                    continue;
                }
                if (_treeNotes++ < 6)
                {
                    Logger.LogInfo("CalvoTix: cypress " + i + " had gone back to " + Fmt(wnow) + " - set again at " + Fmt(_treeTargets[i]) + ".");
                }

                // The stored scenery-local target is turned back into world space before it is
                // set.
                tree.position = scen.transform.TransformPoint(_treeTargets[i]);
            }
        }

        private static string Fmt(Vector3 v)
        {
            // Each component is written with one decimal place, as in "(12.3, 4.0, -7.5)".
            return "(" + v.x.ToString("F1") + ", " + v.y.ToString("F1") + ", " + v.z.ToString("F1") + ")";
        }

        private static int CutFromCombined(Transform scen, Vector3 at, float r)
        {
            // Triangles with a vertex within r of the trunk, from a metre under its foot to 16 m up,
            // are dropped from the scenery's combined tree meshes
            int removed = 0;
            float r2 = r * r;
            foreach (MeshFilter mf in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                Transform own = mf.transform.parent;
                // Only mesh filters whose parent's name starts with "_mesh combiner" and contains
                // "tree", in any case, are considered.
                if (own == null || !own.name.StartsWith("_mesh combiner") || own.name.IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                Mesh sm = mf.sharedMesh;
                // Without a readable mesh its vertices and triangles cannot be read, so such
                // meshes are left alone.
                if (sm == null || !sm.isReadable)
                {
                    continue;
                }
                // Only the meshes whose bounds reach the tree
                Vector3 local = mf.transform.InverseTransformPoint(scen.TransformPoint(at));
                // The test box is centred 7.5 above the trunk and is 17 high, so it spans from 1 m
                // below to 16 m above, and 2r wide in x and z. This matches the per-vertex test
                // below.
                if (!sm.bounds.Intersects(new Bounds(local + Vector3.up * 7.5f, new Vector3(2f * r, 17f, 2f * r))))
                {
                    continue;
                }
                Vector3[] vv = sm.vertices;
                int[] tris = sm.triangles;
                List<int> keep = new List<int>(tris.Length);
                int gone = 0;
                // Triangles are read in threes. A triangle is dropped when any one of its vertices
                // passes the test.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    bool inside = false;
                    for (int k = 0; k < 3 && !inside; k++)
                    {
                        Vector3 v = vv[tris[i + k]];
                        float dx = v.x - local.x, dz = v.z - local.z;
                        // The distance is measured in x and z only, so the test region is an
                        // upright cylinder. With r = 3, so r2 = 9, a vertex at dx = 2, dz = 2
                        // gives 8 <= 9 and is inside when its height is in range.
                        if (dx * dx + dz * dz <= r2 && v.y >= local.y - 1f && v.y <= local.y + 16f)
                        {
                            inside = true;
                        }
                    }
                    if (inside)
                    {
                        gone++;
                    }
                    else
                    {
                        keep.Add(tris[i]);
                        keep.Add(tris[i + 1]);
                        keep.Add(tris[i + 2]);
                    }
                }
                // A mesh that lost no triangles keeps its original shared mesh.
                if (gone == 0)
                {
                    continue;
                }

                // The scene's own mesh asset, never replaced, so a reload puts the tree back whole
                Mesh copy = Instantiate(sm);
                copy.name = (string.IsNullOrEmpty(sm.name) ? own.name : sm.name) + " (outpost cut)";
                // Only the index list changes. The vertices are kept as they were, and the bounds
                // are then rebuilt from them.
                copy.triangles = keep.ToArray();
                copy.RecalculateBounds();
                mf.sharedMesh = copy;
                removed += gone;
            }
            return removed;
        }

        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        // A wall along X with openings, built in two layers: the outer one cut for every opening,
        // the inner one with the embrasures widened to innerW. Every opening gets a frame. Openings
        // with a sill get a pane, or are collected as shutter windows when a list is given.
        private static void PiercedX(Mb pl, Mb st, Mb gl, Transform g, string name, float x0, float x1, float zOuter, float y0, float y1, List<float[]> glazed, List<float[]> embrasures, float innerW, float inSign, List<FortWin> upper = null, List<FortWin> ground = null)
        {
            // Each opening is {centre, width, bottom, top}. The wall is 0.55 thick, running from
            // zOuter towards the inside by the sign of inSign. For example, zOuter = 5 with inSign
            // = -1 gives zLo 4.45, zHi 5 and zIn 4.725.
            float zLo = Mathf.Min(zOuter, zOuter + inSign * 0.55f), zHi = Mathf.Max(zOuter, zOuter + inSign * 0.55f);
            float zIn = zOuter + inSign * 0.55f * 0.5f;
            List<float[]> outer = new List<float[]>(), innerG = new List<float[]>();
            foreach (float[] o in glazed)
            {
                outer.Add(o);
                innerG.Add(o);
            }
            foreach (float[] s in embrasures)
            {
                outer.Add(s);
                // An embrasure's inner-layer hole keeps its centre and bottom, takes the width
                // innerW and is 0.2 taller. This splays it towards the room.
                innerG.Add(new[] { s[0], innerW, s[2], s[3] + 0.2f });
            }
            // The two WallX calls each build one half of the thickness: the outer half with the
            // true openings, and the inner half with the widened embrasures.
            WallX(pl, g, name, x0, x1, Mathf.Min(zOuter, zIn), Mathf.Max(zOuter, zIn), y0, y1, outer);
            WallX(pl, g, name, x0, x1, Mathf.Min(zIn, zOuter + inSign * 0.55f), Mathf.Max(zIn, zOuter + inSign * 0.55f), y0, y1, innerG);
            foreach (float[] o in glazed)
            {
                // Glazed frames span the full thickness. An opening whose bottom is above 0.1 gets
                // a sill, so one starting at the floor gets none.
                FrameX(st, g, o, zLo, zHi, o[2] > 0.1f);
            }
            foreach (float[] s in embrasures)
            {
                // An embrasure's frame covers only the outer half, because its inner half is
                // wider.
                FrameX(st, g, s, Mathf.Min(zOuter, zIn), Mathf.Max(zOuter, zIn), true);
            }
            foreach (float[] o in glazed)
            {
                if (o[2] > 0.1f)
                {
                    if (ground != null)
                    {
                        // Keys are numbered from 1 by the list's running count, so the order of
                        // calls decides each window's key. plane 0.275 is half of 0.55, the middle
                        // of the wall.
                        ground.Add(new FortWin { alongX = true, outer = zOuter, inSign = inSign, plane = 0.275f, o = o, where = name, ground = true, key = "SailwindFarming.FortWindow.g" + (ground.Count + 1) });
                    }
                    else
                    {
                        // The pane is 0.04 thick at mid-wall and set 0.005 inside the opening on
                        // each side.
                        gl.Box(V(o[0] - o[1] * 0.5f + 0.005f, o[2] + 0.005f, zIn - 0.02f), V(o[0] + o[1] * 0.5f - 0.005f, o[3] - 0.005f, zIn + 0.02f));
                    }
                }
            }
            // zT is a quarter of the way in, 0.1375 from zOuter, inside the outer half where the
            // embrasure is still narrow.
            float zT = zOuter + inSign * 0.55f * 0.25f;
            if (upper != null)
            {
                foreach (float[] s in embrasures)
                {
                    // When upper is given, every embrasure is recorded there, with or without a
                    // sill, and no pane is built for it.
                    upper.Add(new FortWin { alongX = true, outer = zOuter, inSign = inSign, plane = 0.1375f, o = s, where = name });
                }
            }
            else
            {
                foreach (float[] s in embrasures)
                {
                    gl.Box(V(s[0] - s[1] * 0.5f + 0.005f, s[2] + 0.005f, zT - 0.02f), V(s[0] + s[1] * 0.5f - 0.005f, s[3] - 0.005f, zT + 0.02f));
                }
            }
        }

        /// <summary>
        /// Works as PiercedX with the axes swapped: openings are placed along z, and the wall's
        /// thickness runs along x from xOuter by inSign.
        /// </summary>
        private static void PiercedZ(Mb pl, Mb st, Mb gl, Transform g, string name, float z0, float z1, float xOuter, float y0, float y1, List<float[]> glazed, List<float[]> embrasures, float innerW, float inSign, List<FortWin> upper = null, List<FortWin> ground = null)
        {
            float xLo = Mathf.Min(xOuter, xOuter + inSign * 0.55f), xHi = Mathf.Max(xOuter, xOuter + inSign * 0.55f);
            float xIn = xOuter + inSign * 0.55f * 0.5f;
            List<float[]> outer = new List<float[]>(), innerG = new List<float[]>();
            foreach (float[] o in glazed)
            {
                outer.Add(o);
                innerG.Add(o);
            }
            foreach (float[] s in embrasures)
            {
                outer.Add(s);
                innerG.Add(new[] { s[0], innerW, s[2], s[3] + 0.2f });
            }
            WallZ(pl, g, name, z0, z1, Mathf.Min(xOuter, xIn), Mathf.Max(xOuter, xIn), y0, y1, outer);
            WallZ(pl, g, name, z0, z1, Mathf.Min(xIn, xOuter + inSign * 0.55f), Mathf.Max(xIn, xOuter + inSign * 0.55f), y0, y1, innerG);
            foreach (float[] o in glazed)
            {
                FrameZ(st, g, o, xLo, xHi, o[2] > 0.1f);
            }
            foreach (float[] s in embrasures)
            {
                FrameZ(st, g, s, Mathf.Min(xOuter, xIn), Mathf.Max(xOuter, xIn), true);
            }
            foreach (float[] o in glazed)
            {
                if (o[2] > 0.1f)
                {
                    if (ground != null)
                    {
                        ground.Add(new FortWin { alongX = false, outer = xOuter, inSign = inSign, plane = 0.275f, o = o, where = name, ground = true, key = "SailwindFarming.FortWindow.g" + (ground.Count + 1) });
                    }
                    else
                    {
                        gl.Box(V(xIn - 0.02f, o[2] + 0.005f, o[0] - o[1] * 0.5f + 0.005f), V(xIn + 0.02f, o[3] - 0.005f, o[0] + o[1] * 0.5f - 0.005f));
                    }
                }
            }
            float xT = xOuter + inSign * 0.55f * 0.25f;
            if (upper != null)
            {
                foreach (float[] s in embrasures)
                {
                    upper.Add(new FortWin { alongX = false, outer = xOuter, inSign = inSign, plane = 0.1375f, o = s, where = name });
                }
            }
            else
            {
                foreach (float[] s in embrasures)
                {
                    gl.Box(V(xT - 0.02f, s[2] + 0.005f, s[0] - s[1] * 0.5f + 0.005f), V(xT + 0.02f, s[3] - 0.005f, s[0] + s[1] * 0.5f - 0.005f));
                }
            }
        }

        // A semicircular arch over the carriage bay, on two piers
        private static void Arch(Mb pl, Mb st, Transform g, float cx, float half, float yBase, float springH, float zA, float zB)
        {
            // r0 sits 0.025 inside the opening and r1 sits 0.18 outside it. At the springing the
            // ring therefore covers exactly the pier's width, from xL - 0.18 to xL + 0.025.
            float ys = yBase + springH, r0 = half - 0.025f, r1 = half + 0.18f;
            // apex is the crown of the ring's outer edge, which is also the top of the spandrels.
            float apex = ys + r1;
            // Piers up to the springing plane
            float xL = cx - half, xR = cx + half;
            // Piers and ring stand 0.06 proud of zA and zB on both sides. The spandrels below
            // sit flush at zA and zB.
            st.Box(V(xL - 0.18f, yBase, zA - 0.06f), V(xL + 0.025f, ys, zB + 0.06f));
            st.Box(V(xR - 0.025f, yBase, zA - 0.06f), V(xR + 0.18f, ys, zB + 0.06f));
            BoxCol(g, "arch", V(xL - 0.18f, yBase, zA - 0.06f), V(xL + 0.025f, ys, zB + 0.06f));
            BoxCol(g, "arch", V(xR - 0.025f, yBase, zA - 0.06f), V(xR + 0.18f, ys, zB + 0.06f));

            // The ring is built from 24 segments of 7.5 degrees each, swept from angle pi on the
            // left to 0 on the right.
            const int n = 24;
            for (int i = 0; i < n; i++)
            {
                float a = (float)Math.PI * (1f - (float)i / n);
                float a2 = (float)Math.PI * (1f - (float)(i + 1) / n);
                // i0 and i1 lie on the inner radius and o0 and o1 on the outer radius, at the
                // segment's start and end angles.
                Vector2 i0 = new Vector2(cx + r0 * Mathf.Cos(a), ys + r0 * Mathf.Sin(a));
                Vector2 i1 = new Vector2(cx + r0 * Mathf.Cos(a2), ys + r0 * Mathf.Sin(a2));
                Vector2 o0 = new Vector2(cx + r1 * Mathf.Cos(a), ys + r1 * Mathf.Sin(a));
                Vector2 o1 = new Vector2(cx + r1 * Mathf.Cos(a2), ys + r1 * Mathf.Sin(a2));
                // The ring's front and back faces
                st.Face(V(i0.x, i0.y, zA - 0.06f), V(o0.x, o0.y, zA - 0.06f), V(o1.x, o1.y, zA - 0.06f), V(i1.x, i1.y, zA - 0.06f), Vector3.back, Vector3.right, Vector3.up);
                st.Face(V(i0.x, i0.y, zB + 0.06f), V(i1.x, i1.y, zB + 0.06f), V(o1.x, o1.y, zB + 0.06f), V(o0.x, o0.y, zB + 0.06f), Vector3.forward, Vector3.right, Vector3.up);
                // The inner and outer curved faces
                Vector3 outward = V(-(Mathf.Cos(a) + Mathf.Cos(a2)) * 0.5f, -(Mathf.Sin(a) + Mathf.Sin(a2)) * 0.5f, 0f).normalized;
                st.Face(V(i0.x, i0.y, zA - 0.06f), V(i1.x, i1.y, zA - 0.06f), V(i1.x, i1.y, zB + 0.06f), V(i0.x, i0.y, zB + 0.06f), outward, Vector3.right, Vector3.forward);
                st.Face(V(o0.x, o0.y, zA - 0.06f), V(o0.x, o0.y, zB + 0.06f), V(o1.x, o1.y, zB + 0.06f), V(o1.x, o1.y, zA - 0.06f), -outward, Vector3.right, Vector3.forward);
            }
            // The spandrels above the ring on either side, up to the apex
            foreach (float side in new[] { -1f, 1f })
            {
                List<Vector2> profile = new List<Vector2>();
                // xo sits 0.005 beyond the opening's edge on this side.
                float xo = cx + side * (half + 0.005f);
                profile.Add(new Vector2(xo, apex + 0.005f));
                // This is where the ring's outer circle crosses x = xo. With half = 1.5 and r1 =
                // 1.68 that is sqrt(2.8224 - 2.25) ≈ 0.76 above the springing.
                profile.Add(new Vector2(xo, ys + Mathf.Sqrt(Mathf.Max(0f, r1 * r1 - half * half))));
                // Twelve steps follow the outer circle from the edge in to cx. The last point, i =
                // 12, lands on the crown at ys + r1, the apex.
                for (int i = 1; i <= 12; i++)
                {
                    float x = cx + side * half * (1f - (float)i / 12);
                    profile.Add(new Vector2(x, ys + Mathf.Sqrt(Mathf.Max(0f, r1 * r1 - (x - cx) * (x - cx)))));
                }
                Vector3[] oa = new Vector3[profile.Count], ob = new Vector3[profile.Count];
                for (int i = 0; i < profile.Count; i++)
                {
                    oa[i] = V(profile[i].x, profile[i].y, zA);
                    ob[i] = V(profile[i].x, profile[i].y, zB);
                }
                // Only the front and back faces of the spandrel are drawn, at zA and zB.
                pl.Poly(oa, Vector3.back, Vector3.right, Vector3.up);
                pl.Poly(ob, Vector3.forward, Vector3.right, Vector3.up);
                // The collider spans from xo to 0.35 inside the opening's edge, from 0.75 above
                // the springing up to the apex.
                BoxCol(g, "arch", V(Mathf.Min(xo, cx + side * (half - 0.35f)), ys + 0.75f, zA), V(Mathf.Max(xo, cx + side * (half - 0.35f)), apex, zB));
            }
        }

        // A frame around an opening in a wall along X: two jambs and a head, and a sill below when asked for
        private static void FrameX(Mb st, Transform g, float[] o, float zA, float zB, bool sill)
        {
            // l and r are the opening's left and right edges, from its centre o[0] and width o[1].
            float l = o[0] - o[1] * 0.5f, r = o[0] + o[1] * 0.5f;
            // With a sill the jambs start 0.025 above the bottom, on top of the sill piece. The
            // jambs stop 0.025 below the top, where the head begins.
            float s = sill ? o[2] + 0.025f : o[2], t = o[3] - 0.025f;
            // Jambs reach 0.025 into the opening and 0.18 out past it. Every piece stands 0.06
            // proud of both faces.
            st.Box(V(l - 0.18f, s, zA - 0.06f), V(l + 0.025f, t, zB + 0.06f));
            st.Box(V(r - 0.025f, s, zA - 0.06f), V(r + 0.18f, t, zB + 0.06f));
            // The head spans the jambs' outer edges and rises from t to 0.26 above the opening's
            // top.
            st.Box(V(l - 0.18f, t, zA - 0.06f), V(r + 0.18f, o[3] + 0.26f, zB + 0.06f));
            BoxCol(g, "frame", V(l - 0.18f, s, zA - 0.06f), V(l + 0.025f, t, zB + 0.06f));
            BoxCol(g, "frame", V(r - 0.025f, s, zA - 0.06f), V(r + 0.18f, t, zB + 0.06f));
            BoxCol(g, "frame", V(l - 0.18f, t, zA - 0.06f), V(r + 0.18f, o[3] + 0.26f, zB + 0.06f));
            if (sill)
            {
                // The sill runs from 0.12 below the opening's bottom to 0.025 above it, as wide as
                // the head.
                st.Box(V(l - 0.18f, o[2] - 0.12f, zA - 0.06f), V(r + 0.18f, o[2] + 0.025f, zB + 0.06f));
                BoxCol(g, "frame", V(l - 0.18f, o[2] - 0.12f, zA - 0.06f), V(r + 0.18f, o[2] + 0.025f, zB + 0.06f));
            }
        }

        /// <summary>
        /// Works as FrameX with z and x swapped: l and r lie along z, and xA to xB is the depth
        /// through the wall.
        /// </summary>
        private static void FrameZ(Mb st, Transform g, float[] o, float xA, float xB, bool sill)
        {
            float l = o[0] - o[1] * 0.5f, r = o[0] + o[1] * 0.5f;
            float s = sill ? o[2] + 0.025f : o[2], t = o[3] - 0.025f;
            st.Box(V(xA - 0.06f, s, l - 0.18f), V(xB + 0.06f, t, l + 0.025f));
            st.Box(V(xA - 0.06f, s, r - 0.025f), V(xB + 0.06f, t, r + 0.18f));
            st.Box(V(xA - 0.06f, t, l - 0.18f), V(xB + 0.06f, o[3] + 0.26f, r + 0.18f));
            BoxCol(g, "frame", V(xA - 0.06f, s, l - 0.18f), V(xB + 0.06f, t, l + 0.025f));
            BoxCol(g, "frame", V(xA - 0.06f, s, r - 0.025f), V(xB + 0.06f, t, r + 0.18f));
            BoxCol(g, "frame", V(xA - 0.06f, t, l - 0.18f), V(xB + 0.06f, o[3] + 0.26f, r + 0.18f));
            if (sill)
            {
                st.Box(V(xA - 0.06f, o[2] - 0.12f, l - 0.18f), V(xB + 0.06f, o[2] + 0.025f, r + 0.18f));
                BoxCol(g, "frame", V(xA - 0.06f, o[2] - 0.12f, l - 0.18f), V(xB + 0.06f, o[2] + 0.025f, r + 0.18f));
            }
        }
    }
}
