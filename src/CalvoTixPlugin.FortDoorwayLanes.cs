/*
 * Keeps the player's character controller from colliding with the Fort house's colliders while it
 * stands in the back doorway, cuts a doorway-shaped hole through combined scenery meshes, and
 * shapes the courtyard paving outline and its heights. FortDoorZone tests the controller against a
 * box in the door frame's local space and calls SetDoorIgnore only when the in/out state changes.
 * SetDoorIgnore records the controller it used in _ignCC. CourtyardReach moves lane edges of a
 * copy of CourtOutline onto paving found by ProbeFloor and records Join lines that TopY blends
 * heights from. ClearTrunks then bends the outline away from nearby tree trunks, and the result is
 * stored in _courtNow, which CourtyardOutline returns in place of the drawn outline.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// With the door frame missing or inactive, no house colliders or no controller, any
        /// ignoring still on is switched off and nothing else is tested.
        /// </summary>
        private void FortDoorZone()
        {
            CharacterController cc = Refs.charController;
            if (_doorFrame == null || _houseCols.Count == 0 || cc == null || !_doorFrame.gameObject.activeInHierarchy)
            {
                if (_doorIgnoring)
                    SetDoorIgnore(false);
                return;
            }
            // A controller other than the one last switched clears the ignoring state before the
            // zone test runs.
            if (cc != _ignCC && _doorIgnoring)
                SetDoorIgnore(false);

            // The controller's centre is taken to world space and then into the door frame's
            // space. There x is checked against the door's half width, y against a height band and
            // z against a depth.
            Vector3 local = _doorFrame.InverseTransformPoint(cc.transform.TransformPoint(cc.center));
            Vector3 scale = cc.transform.lossyScale;
            // The radius is scaled by the larger horizontal scale. Example: radius 0.5 at scale 1
            // gives depth Clamp(0.7, 0.3, 0.9) = 0.7.
            float radius = cc.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float depth = Mathf.Clamp(radius + 0.2f, 0.3f, 0.9f);
            bool inHeight = local.y > -0.6f && local.y < 2.8f;
            // The test uses different bounds depending on the current state. While ignoring, the
            // controller stays inside with 5 cm more depth and a fixed 1 m half width. While not
            // ignoring, it needs the door half width less its radius plus 8 cm. This keeps the
            // state from flickering at the edge.
            bool inside = _doorIgnoring
                ? inHeight && Mathf.Abs(local.z) < depth + 0.05f && Mathf.Abs(local.x) < 1f
                : inHeight && Mathf.Abs(local.z) < depth && Mathf.Abs(local.x) < DoorHalfW - radius + 0.08f;
            // Only a change of state calls SetDoorIgnore, so IgnoreCollision and the log run on
            // transitions alone.
            if (inside != _doorIgnoring)
                SetDoorIgnore(inside);
        }

        private void SetDoorIgnore(bool on)
        {
            CharacterController cc = Refs.charController;
            foreach (Collider col in _houseCols)
            {
                if (col == null || cc == null)
                    continue;
                // An exception from one collider is swallowed so the remaining colliders are still
                // switched.
                try
                {
                    Physics.IgnoreCollision(cc, col, on);
                }
                catch (Exception)
                {
                }
            }
            // The flag is only true when a controller was there to apply it to.
            _doorIgnoring = on && cc != null;
            _ignCC = cc;
            // Post-increment from zero means only the first four transitions are logged.
            if (_doorNotes++ < 4)
                Logger.LogInfo("CalvoTix: " + (on ? "in" : "out of") + " the Fort house's back doorway.");
        }

        /// <summary>
        /// Clips away every triangle part inside the hole polygon (drawn in the frame's x/y) within
        /// the slab nMin..nMax along the frame's z. It returns the number of triangles that went
        /// through clipping. Meshes listed in made are owned here: a replaced one is destroyed and
        /// the new copy is listed.
        /// </summary>
        private static int CutDoorway(Transform scen, Transform frame, Vector2[] hole, float nMin, float nMax, List<Mesh> made)
        {
            // The hole's axis-aligned rectangle is used for the quick overlap test and for the
            // world search bounds.
            float xMin = float.MaxValue;
            float xMax = float.MinValue;
            float yMin = float.MaxValue;
            float yMax = float.MinValue;
            foreach (Vector2 corner in hole)
            {
                xMin = Mathf.Min(xMin, corner.x);
                xMax = Mathf.Max(xMax, corner.x);
                yMin = Mathf.Min(yMin, corner.y);
                yMax = Mathf.Max(yMax, corner.y);
            }
            // World bounds start at the hole's centre and take in all 8 corners of the rectangle ×
            // slab box. Bit 0 of k picks x, bit 1 picks y and bit 2 picks z.
            Bounds reach = new Bounds(frame.TransformPoint(V(0f, (yMin + yMax) * 0.5f, 0f)), Vector3.zero);
            for (int k = 0; k < 8; k++)
                reach.Encapsulate(frame.TransformPoint(V((k & 1) == 0 ? xMin : xMax, (k & 2) == 0 ? yMin : yMax, (k & 4) == 0 ? nMin : nMax)));

            int cut = 0;
            // Only filters whose parent's name starts with "_mesh combiner" and whose mesh is
            // CPU-readable are edited. Renderers whose bounds miss the search box are skipped.
            foreach (MeshFilter filter in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                Transform parent = filter.transform.parent;
                if (parent == null || !parent.name.StartsWith("_mesh combiner"))
                    continue;
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !mesh.isReadable)
                    continue;
                Renderer rend = filter.GetComponent<Renderer>();
                if (rend != null && !rend.bounds.Intersects(reach))
                    continue;

                // Vertices are kept twice: pos in the mesh's own space for the new mesh, and local
                // in frame space for the tests. Both lists grow in step.
                Matrix4x4 toFrame = frame.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                List<Vector3> pos = new List<Vector3>(mesh.vertices);
                int count = pos.Count;
                List<Vector3> local = new List<Vector3>(count);
                foreach (Vector3 v in pos)
                    local.Add(toFrame.MultiplyPoint3x4(v));
                List<Vector3> nor = new List<Vector3>(mesh.normals);
                List<Vector4> tan = new List<Vector4>(mesh.tangents);
                List<Color> col = new List<Color>(mesh.colors);
                List<List<Vector2>> uvs = new List<List<Vector2>>();
                for (int channel = 0; channel < 4; channel++)
                {
                    List<Vector2> list = new List<Vector2>();
                    mesh.GetUVs(channel, list);
                    uvs.Add(list);
                }
                // An attribute is only carried over when it has one entry per vertex.
                bool hasN = nor.Count == count;
                bool hasT = tan.Count == count;
                bool hasC = col.Count == count;

                // Appends one interpolated vertex to every parallel list and returns its index. A
                // UV channel is only extended when it already matched the vertex count before this
                // vertex, so empty channels stay empty.
                Func<int, int, float, int> split = (from, to, t) =>
                {
                    pos.Add(Vector3.Lerp(pos[from], pos[to], t));
                    local.Add(Vector3.Lerp(local[from], local[to], t));
                    if (hasN)
                        nor.Add(Vector3.Lerp(nor[from], nor[to], t).normalized);
                    if (hasT)
                        tan.Add(Vector4.Lerp(tan[from], tan[to], t));
                    if (hasC)
                        col.Add(Color.Lerp(col[from], col[to], t));
                    foreach (List<Vector2> uv in uvs)
                    {
                        if (uv.Count == pos.Count - 1)
                            uv.Add(Vector2.Lerp(uv[from], uv[to], t));
                    }
                    return pos.Count - 1;
                };

                // One signed distance per hole edge, positive to the left of the edge's direction.
                // Example: edge (0,0)→(1,0) and point (0.5,1) give 1. So the corner order decides
                // which side counts as inner.
                List<Func<Vector3, float>> sides = new List<Func<Vector3, float>>();
                for (int k = 0; k < hole.Length; k++)
                {
                    Vector2 p0 = hole[k];
                    Vector2 dir = (hole[(k + 1) % hole.Length] - p0).normalized;
                    sides.Add(p => dir.x * (p.y - p0.y) - dir.y * (p.x - p0.x));
                }

                int cutHere = 0;
                List<List<int>> subMeshes = new List<List<int>>();
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    int[] tris = mesh.GetTriangles(sub);
                    // Extra capacity leaves room for the triangles that clipping adds.
                    List<int> kept = new List<int>(tris.Length + 64);
                    for (int n = 0; n + 2 < tris.Length; n += 3)
                    {
                        int i0 = tris[n];
                        int i1 = tris[n + 1];
                        int i2 = tris[n + 2];
                        Vector3 a0 = local[i0];
                        Vector3 a1 = local[i1];
                        Vector3 a2 = local[i2];
                        // A triangle is kept unchanged unless all of the following hold: all three
                        // corners lie in the slab, its normal is within about 26° of the frame's z
                        // (|nz| > 0.9), and its x/y extent overlaps the hole rectangle. Degenerate
                        // triangles fail the facing test.
                        bool inSlab = a0.z >= nMin && a0.z <= nMax && a1.z >= nMin && a1.z <= nMax && a2.z >= nMin && a2.z <= nMax;
                        Vector3 normal = Vector3.Cross(a1 - a0, a2 - a0);
                        bool facing = normal.sqrMagnitude > 1e-10f && Mathf.Abs(normal.normalized.z) > 0.9f;
                        bool overlaps = Mathf.Max(a0.x, Mathf.Max(a1.x, a2.x)) > xMin && Mathf.Min(a0.x, Mathf.Min(a1.x, a2.x)) < xMax
                            && Mathf.Max(a0.y, Mathf.Max(a1.y, a2.y)) > yMin && Mathf.Min(a0.y, Mathf.Min(a1.y, a2.y)) < yMax;
                        if (!inSlab || !facing || !overlaps)
                        {
                            kept.Add(i0);
                            kept.Add(i1);
                            kept.Add(i2);
                            continue;
                        }

                        // The polygon is clipped edge by edge. The part outside each edge is kept,
                        // and the part inside goes on to the next edge. What ends inside every
                        // edge is dropped, which opens the hole.
                        List<int> poly = new List<int> { i0, i1, i2 };
                        foreach (Func<Vector3, float> side in sides)
                        {
                            List<int> inner = new List<int>();
                            List<int> outer = new List<int>();
                            for (int e = 0; e < poly.Count; e++)
                            {
                                int va = poly[e];
                                int vb = poly[(e + 1) % poly.Count];
                                float da = side(local[va]);
                                float db = side(local[vb]);
                                if (da >= 0f)
                                    inner.Add(va);
                                else
                                    outer.Add(va);
                                // When an edge changes sign, t = da/(da-db) places the new vertex
                                // where the distance is zero. Example: da 0.2 and db -0.6 give t
                                // 0.25.
                                if (da >= 0f != db >= 0f)
                                {
                                    int mid = split(va, vb, da / (da - db));
                                    inner.Add(mid);
                                    outer.Add(mid);
                                }
                            }
                            if (outer.Count >= 3)
                            {
                                // The outside piece is fanned from its first vertex. The order
                                // follows the polygon, so the winding is preserved.
                                for (int f = 1; f + 1 < outer.Count; f++)
                                {
                                    kept.Add(outer[0]);
                                    kept.Add(outer[f]);
                                    kept.Add(outer[f + 1]);
                                }
                            }
                            poly = inner;
                            // Fewer than three inner vertices means nothing is left to clip. The
                            // triangle still counts in cutHere even when it was wholly outside one
                            // edge and kept whole.
                            if (poly.Count < 3)
                                break;
                        }
                        cutHere++;
                    }
                    subMeshes.Add(kept);
                }

                // A mesh with no clipped triangle is left untouched.
                if (cutHere == 0)
                    continue;

                Mesh cutMesh = Instantiate(mesh);
                cutMesh.name = (string.IsNullOrEmpty(mesh.name) ? parent.name : mesh.name) + " (Fort back doorway)";
                // Vertex counts above 65000 switch to 32-bit indices, since 16-bit indices stop at
                // 65535.
                if (pos.Count > 65000)
                    cutMesh.indexFormat = IndexFormat.UInt32;
                cutMesh.SetVertices(pos);
                if (hasN)
                    cutMesh.SetNormals(nor);
                if (hasT)
                    cutMesh.SetTangents(tan);
                if (hasC)
                    cutMesh.SetColors(col);
                for (int channel = 0; channel < 4; channel++)
                {
                    if (uvs[channel].Count == pos.Count)
                        cutMesh.SetUVs(channel, uvs[channel]);
                }
                // Submeshes are written in their original order, so material slots still match.
                for (int sub = 0; sub < subMeshes.Count; sub++)
                    cutMesh.SetTriangles(subMeshes[sub], sub);
                cutMesh.RecalculateBounds();
                filter.sharedMesh = cutMesh;
                cut += cutHere;
                if (made != null)
                {
                    // The old mesh is destroyed only if this code created it earlier.
                    if (made.Remove(mesh))
                        Destroy(mesh);
                    made.Add(cutMesh);
                }
                // Mesh colliders that shared the old mesh get the cut one, so collision matches
                // the opening.
                foreach (MeshCollider mc in filter.GetComponents<MeshCollider>())
                {
                    if (mc.sharedMesh == mesh)
                        mc.sharedMesh = cutMesh;
                }
            }
            return cut;
        }

        /// <summary>
        /// Splits the courtyard plane: points below 56.6 in y and past 20 in x are the path area.
        /// </summary>
        private static bool PathZone(Vector2 p)
        {
            return p.y < 56.6f && p.x > 20f;
        }

        /// <summary>
        /// The path area gets PathFlush; everywhere else uses 0.14.
        /// </summary>
        private static float BelowAt(Vector2 p)
        {
            if (!PathZone(p))
                return 0.14f;
            return PathFlush;
        }

        /// <summary>
        /// The outline adjusted by CourtyardReach once it has run; before that, the drawn
        /// CourtOutline.
        /// </summary>
        private Vector2[] CourtyardOutline()
        {
            return _courtNow ?? CourtOutline;
        }

        private bool CourtFilled(Vector2 f)
        {
            return Inside(CourtyardOutline(), f);
        }

        /// <summary>
        /// True for the band outside the filled outline that lies within StripWide of it.
        /// </summary>
        private bool CourtStrip(Vector2 f)
        {
            return !CourtFilled(f) && QuadDistance(CourtyardOutline(), f) < StripWide;
        }

        /// <summary>
        /// Only the nearest join closer than BlendRun sets the height. The height is blended by
        /// Smooth from join.y at distance 0 to PaveY at BlendRun, and stays PaveY beyond.
        /// </summary>
        private float TopY(Vector2 p)
        {
            float top = PaveY;
            float best = BlendRun;
            foreach (Join join in _joins)
            {
                float dist = SegDist(p, join.a, join.b);
                if (dist < best)
                {
                    best = dist;
                    top = Mathf.Lerp(PaveY, join.y, Smooth(0f, 1f, 1f - dist / BlendRun));
                }
            }
            return top;
        }

        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 seg = b - a;
            // The projection is clamped to the segment. The 0.0001 floor stops a zero-length
            // segment from dividing by zero; that case measures to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, seg) / Mathf.Max(0.0001f, seg.sqrMagnitude));
            return Vector2.Distance(p, a + seg * t);
        }

        /// <summary>
        /// A flat height that ignores the joins.
        /// </summary>
        private static float TopYDrawn(Vector2 p)
        {
            return PaveY;
        }

        /// <summary>
        /// Each lane end either drops to the ground, is carried onto paving found ahead, or falls
        /// back to the ground. The resulting edges and heights become _joins, and the outline then
        /// goes through trunk clearing.
        /// </summary>
        private void CourtyardReach(Transform fr, Terrain terr, Transform scen)
        {
            // A clone, so shifting lane corners never alters the drawn CourtOutline.
            Vector2[] outline = (Vector2[])CourtOutline.Clone();
            _joins.Clear();
            List<KeyValuePair<LaneEnd, float>> ends = new List<KeyValuePair<LaneEnd, float>>();
            foreach (LaneEnd lane in LaneEnds)
            {
                Vector2 mid = (outline[lane.a] + outline[lane.b]) * 0.5f;
                Vector2 dir = lane.dir.normalized;
                if (lane.ground)
                {
                    // Ground height under the lane's midpoint is converted to frame-local y. The
                    // end sits 5 cm above it, never above PaveY.
                    Vector3 world = fr.TransformPoint(new Vector3(mid.x, 0f, mid.y));
                    float groundY = fr.InverseTransformPoint(new Vector3(world.x, GroundAt(terr, world), world.z)).y;
                    ends.Add(new KeyValuePair<LaneEnd, float>(lane, Mathf.Min(PaveY, groundY + 0.05f)));
                    Logger.LogInfo("CalvoTix: the courtyard's lane " + lane.name + " ends at the ground, " + groundY.ToString("F2") + " m - the slabs ramp down to it.");
                    continue;
                }

                float reachLen = -1f;
                float lowest = float.MaxValue;
                float nearest = float.MaxValue;
                string seenAbove = null;
                // Three probes run along the lane edge: its middle, then 12% and 88% along.
                float[] along = new float[] { 0.5f, 0.12f, 0.88f };
                float[] dist = new float[3];
                float[] floorY = new float[3];
                bool[] hit = new bool[3];
                for (int s = 0; s < 3; s++)
                {
                    string seen;
                    hit[s] = ProbeFloor(fr, Vector2.Lerp(outline[lane.a], outline[lane.b], along[s]), dir, 8f, out dist[s], out floorY[s], out seen);
                    // The first raised surface reported by a missed probe is kept for the log
                    // only.
                    if (!hit[s] && seen != null && seenAbove == null)
                        seenAbove = seen;
                    // nearest comes from the middle probe when it hits, otherwise from any side
                    // probe that hits.
                    if (hit[s] && (s == 0 || !hit[0]))
                        nearest = Mathf.Min(nearest, dist[s]);
                }
                for (int s = 0; s < 3; s++)
                {
                    // Only hits within 1.5 m of the nearest count. reachLen is the farthest of
                    // those and lowest is their lowest floor.
                    if (hit[s] && dist[s] <= nearest + 1.5f)
                    {
                        reachLen = Mathf.Max(reachLen, dist[s]);
                        lowest = Mathf.Min(lowest, floorY[s]);
                    }
                }

                if (reachLen >= 0f)
                {
                    // Both corners of the lane edge move along its direction by reachLen less 5
                    // cm. Example: a reach of 2.3 m shifts them 2.25 m.
                    Vector2 shift = dir * Mathf.Max(0f, reachLen - 0.05f);
                    outline[lane.a] += shift;
                    outline[lane.b] += shift;
                    ends.Add(new KeyValuePair<LaneEnd, float>(lane, lowest - LaneEndBelow));
                    Logger.LogInfo("CalvoTix: the courtyard's lane " + lane.name + " carried " + reachLen.ToString("F1") + " m on to the town's paving, whose surface there is " + lowest.ToString("F2") + " m at its lowest - the lane's end laid " + 2.5f.ToString("F1") + " cm under it, at " + (lowest - LaneEndBelow).ToString("F2") + " m.");
                }
                else
                {
                    Vector3 world = fr.TransformPoint(new Vector3(mid.x, 0f, mid.y));
                    float groundY = fr.InverseTransformPoint(new Vector3(world.x, GroundAt(terr, world), world.z)).y;
                    // With no paving within 8 m, the end sits 14 cm above the ground, capped at
                    // PaveY.
                    ends.Add(new KeyValuePair<LaneEnd, float>(lane, Mathf.Min(PaveY, groundY + 0.14f)));
                    Logger.LogInfo("CalvoTix: the courtyard's lane " + lane.name + " meets no paving within 8 m - it ends as drawn, at the ground (" + groundY.ToString("F2") + " m)" + (seenAbove != null ? "; the look along it saw " + seenAbove + ", higher than the slabs reach for" : "") + ".");
                }
            }

            // A failure here is logged and does not stop the joins from being built.
            try
            {
                WallSide(fr, outline, WallSideA, 60, "lane south-west's side along house (19)");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the lane to house (19)'s wall - " + ex.Message);
            }

            // Joins read the lane corners after the reach shift and after WallSide has run, but
            // before trunk clearing changes the outline.
            foreach (KeyValuePair<LaneEnd, float> end in ends)
                _joins.Add(new Join { a = outline[end.Key.a], b = outline[end.Key.b], y = end.Value });

            try
            {
                // If clearing throws, the outline from before it is kept.
                outline = ClearTrunks(fr, scen, terr, outline);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the room round the courtyard's trees - " + ex.Message);
            }
            _courtNow = outline;
        }

        /// <summary>
        /// Pushes the outline's corners, and extra points on nearby edges, out of a ring round each
        /// trunk. Each call to clear replaces the captured outline, so later trees work on the
        /// already-bent outline. The 5 m search box stays that of the outline as passed in.
        /// </summary>
        private Vector2[] ClearTrunks(Transform fr, Transform scen, Terrain terr, Vector2[] outline)
        {
            float xMin = float.MaxValue;
            float xMax = float.MinValue;
            float zMin = float.MaxValue;
            float zMax = float.MinValue;
            foreach (Vector2 corner in outline)
            {
                xMin = Mathf.Min(xMin, corner.x);
                xMax = Mathf.Max(xMax, corner.x);
                zMin = Mathf.Min(zMin, corner.y);
                zMax = Mathf.Max(zMax, corner.y);
            }
            // A tree qualifies when it is inside the outline or within 5 m of its edge. A box test
            // runs first to save the polygon checks.
            Func<Vector2, bool> near = spot =>
                spot.x > xMin - 5f && spot.x < xMax + 5f && spot.y > zMin - 5f && spot.y < zMax + 5f
                && (Inside(outline, spot) || EdgeDistance(outline, spot) < 5f);

            List<string> notes = new List<string>();
            int moved = 0;
            int added = 0;
            // Takes one trunk radius per direction round the centre; the largest of them is used
            // for the gap.
            Action<string, Vector2, float[]> clear = (name, centre, radii) =>
            {
                float trunk = 0f;
                foreach (float r in radii)
                    trunk = Mathf.Max(trunk, r);
                // A trunk standing inside the paving is noted and not worked around.
                if (Inside(outline, centre))
                {
                    notes.Add(name + " stands in the paving (left so)");
                    return;
                }
                float gap = EdgeDistance(outline, centre) - trunk;
                // Gives the room wanted at a point: the trunk radius interpolated between the two
                // nearest of the evenly spaced directions, plus TrunkRoom. Example: with 16 radii,
                // an angle of π/2 gives sector 4, so radii[4] is used.
                Func<Vector2, float> roomAt = point =>
                {
                    float sector = Mathf.Atan2(point.y - centre.y, point.x - centre.x) / 6.2831855f * radii.Length;
                    if (sector < 0f)
                        sector += radii.Length;
                    int lo = Mathf.FloorToInt(sector) % radii.Length;
                    int hi = (lo + 1) % radii.Length;
                    return Mathf.Lerp(radii[lo], radii[hi], sector - Mathf.Floor(sector)) + TrunkRoom;
                };
                // A gap of at least 12 cm leaves the outline unchanged.
                if (gap >= 0.120000005f)
                {
                    notes.Add(name + " " + gap.ToString("F2") + " m clear");
                    return;
                }

                List<Vector2> drawn = new List<Vector2>();
                int movedHere = 0;
                int addedHere = 0;
                for (int k = 0; k < outline.Length; k++)
                {
                    Vector2 corner = outline[k];
                    Vector2 next = outline[(k + 1) % outline.Length];
                    // A corner inside the room is moved out along its line from the centre to the
                    // room's edge.
                    if ((corner - centre).magnitude < roomAt(corner))
                    {
                        corner = centre + (corner - centre).normalized * roomAt(corner);
                        movedHere++;
                    }
                    drawn.Add(corner);
                    // An edge passing within the trunk plus 10 cm is split into pieces about
                    // 0.15 long, at least 2 of them. Split points inside the room are pushed
                    // out as well.
                    if (SegDist(centre, outline[k], next) < trunk + TrunkRoom)
                    {
                        // Example: an edge 0.6 long gives 4 steps, so 3 inner points at 0.15 apart
                        // are tested.
                        int steps = Mathf.Max(2, Mathf.CeilToInt((next - outline[k]).magnitude / 0.15f));
                        for (int s = 1; s < steps; s++)
                        {
                            Vector2 along = Vector2.Lerp(outline[k], next, (float)s / (float)steps);
                            float room = roomAt(along);
                            if ((along - centre).magnitude < room)
                            {
                                drawn.Add(centre + (along - centre).normalized * room);
                                addedHere++;
                            }
                        }
                    }
                }
                outline = drawn.ToArray();
                moved += movedHere;
                added += addedHere;
                notes.Add(name + " " + gap.ToString("F2") + " m clear - the edge drawn back round it (" + movedHere.ToString() + " corner(s) moved, " + addedHere.ToString() + " added)");
            };

            if (scen != null)
            {
                // Only direct children of the scenery are checked. Names with "street" are
                // excluded even though they contain "tree", and trees without colliders are
                // skipped.
                foreach (Transform tree in scen)
                {
                    if (tree == null)
                        continue;
                    string lower = tree.name.ToLowerInvariant();
                    bool isTree = lower.StartsWith("tree") || lower.Contains(" tree") || lower.Contains("_tree") || lower.Contains("palm") || lower.Contains("cypress");
                    if (!isTree || lower.Contains("street"))
                        continue;
                    Collider[] cols = tree.GetComponentsInChildren<Collider>();
                    if (cols.Length == 0)
                        continue;
                    Vector3 at = fr.InverseTransformPoint(tree.position);
                    Vector2 place = new Vector2(at.x, at.z);
                    if (!near(place))
                        continue;

                    // Trunk width is sampled at the paving height there, 12 cm below and 5 cm
                    // above it.
                    float top = TopY(place);
                    // 16 rays run inward from 4 m out, against only this tree's colliders. Each
                    // direction keeps the farthest hit from the centre.
                    float[] reach = new float[16];
                    float widest = 0f;
                    bool met = false;
                    for (int s = 0; s < reach.Length; s++)
                    {
                        float angle = s * Mathf.PI * 2f / reach.Length;
                        Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                        foreach (float lift in new float[] { -0.12f, 0.05f })
                        {
                            Vector3 start = fr.TransformPoint(new Vector3(place.x + dir.x * 4f, top + lift, place.y + dir.y * 4f));
                            Vector3 end = fr.TransformPoint(new Vector3(place.x, top + lift, place.y));
                            Ray ray = new Ray(start, (end - start).normalized);
                            foreach (Collider col in cols)
                            {
                                RaycastHit hit;
                                if (col != null && col.enabled && !col.isTrigger && col.Raycast(ray, out hit, 4.2f))
                                {
                                    Vector3 hitLocal = fr.InverseTransformPoint(hit.point);
                                    reach[s] = Mathf.Max(reach[s], Vector2.Distance(new Vector2(hitLocal.x, hitLocal.z), place));
                                    met = true;
                                }
                            }
                        }
                        widest = Mathf.Max(widest, reach[s]);
                    }
                    // With no hit at all, a 0.5 m radius is assumed in every direction. Otherwise
                    // directions that missed take the widest radius found.
                    if (!met)
                    {
                        for (int k = 0; k < reach.Length; k++)
                            reach[k] = 0.5f;
                        notes.Add(tree.name + ": its trunk not met at the slabs' height, taken as 0.5 m");
                    }
                    else
                    {
                        for (int k = 0; k < reach.Length; k++)
                        {
                            if (reach[k] <= 0f)
                                reach[k] = widest;
                        }
                    }
                    clear(tree.name + " (trunk " + widest.ToString("F2") + " m)", place, reach);
                }
            }

            if (terr != null && terr.terrainData != null)
            {
                TerrainData data = terr.terrainData;
                TreePrototype[] prototypes = data.treePrototypes;
                Vector3 origin = terr.transform.position;
                Vector3 size = data.size;
                int treeCount = 0;
                foreach (TreeInstance inst in data.treeInstances)
                {
                    // Terrain tree positions are normalised, so they are scaled by the terrain
                    // size and offset by its origin.
                    Vector3 at = fr.InverseTransformPoint(origin + Vector3.Scale(inst.position, size));
                    Vector2 place = new Vector2(at.x, at.z);
                    if (!near(place))
                        continue;
                    GameObject prefab = prototypes != null && inst.prototypeIndex >= 0 && inst.prototypeIndex < prototypes.Length ? prototypes[inst.prototypeIndex].prefab : null;
                    CapsuleCollider capsule = prefab != null ? prefab.GetComponentInChildren<CapsuleCollider>() : null;
                    // The capsule radius, or 0.4 without one, is scaled by widthScale with a floor
                    // of 0.2. Example: radius 0.3 at scale 1.5 gives 0.45.
                    float width = (capsule != null ? capsule.radius : 0.4f) * Mathf.Max(0.2f, inst.widthScale);
                    float[] reach = new float[16];
                    for (int k = 0; k < reach.Length; k++)
                        reach[k] = width;
                    treeCount++;
                    clear("the ground's " + (prefab != null ? prefab.name : "tree") + " " + treeCount.ToString() + " (trunk " + width.ToString("F2") + " m)", place, reach);
                }
            }

            Logger.LogInfo("CalvoTix: room round the trees by the courtyard (" + 10f.ToString("F0") + " cm at least) - "
                + (notes.Count > 0 ? string.Join("; ", notes.ToArray()) : "no tree within 5 m of the paving")
                + (moved + added > 0 ? "; " + moved.ToString() + " corner(s) moved, " + added.ToString() + " added in all." : "."));
            return outline;
        }

        /// <summary>
        /// Intersects the lines p + r·t and q + s·u. It returns false, with x left at p, when the
        /// sine of their angle is below 0.05, roughly 3°.
        /// </summary>
        private static bool Cross(Vector2 p, Vector2 r, Vector2 q, Vector2 s, out Vector2 x)
        {
            float denom = r.x * s.y - r.y * s.x;
            x = p;
            if (Mathf.Abs(denom) < 0.05f * r.magnitude * s.magnitude)
                return false;
            float t = ((q.x - p.x) * s.y - (q.y - p.y) * s.x) / denom;
            x = p + r * t;
            return true;
        }

        /// <summary>
        /// Marches from 0.3 in 0.25 steps along dir, casting down from local height 3.62 for 3.5.
        /// Only walkable non-terrain hits count, and the frame's own colliders and ShipItem
        /// colliders are excluded. dist is the first step with floor between 1.2 and PaveY+0.12.
        /// After that first find, the march runs 3 m further to collect the lowest floor.
        /// </summary>
        private static bool ProbeFloor(Transform fr, Vector2 from, Vector2 dir, float maxLen, out float dist, out float y, out string seen)
        {
            dist = 0f;
            y = 0f;
            seen = null;
            bool found = false;
            float lowest = float.MaxValue;
            for (float step = 0.3f; step <= maxLen + 3f; step += 0.25f)
            {
                if (found && step > dist + 3f || !found && step > maxLen)
                    break;
                Vector2 at = from + dir * step;
                foreach (RaycastHit hit in Physics.RaycastAll(fr.TransformPoint(new Vector3(at.x, 3.62f, at.y)), Vector3.down, 3.5f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider == null || hit.collider is TerrainCollider || hit.normal.y < 0.8f
                        || hit.collider.transform.IsChildOf(fr) || hit.collider.GetComponentInParent<ShipItem>() != null)
                        continue;
                    float h = fr.InverseTransformPoint(hit.point).y;
                    // A surface above the paving but below 3.32 is described once, so callers can
                    // report what blocked the lane.
                    if (h > PaveY + 0.12f && h < 3.32f && seen == null)
                        seen = "'" + hit.collider.name + "' at " + h.ToString("F2") + " m, " + step.ToString("F1") + " m on";
                    if (h < 1.2f || h > PaveY + 0.12f)
                        continue;
                    if (!found)
                    {
                        found = true;
                        dist = step;
                    }
                    lowest = Mathf.Min(lowest, h);
                }
            }
            if (found)
                y = lowest;
            return found;
        }
    }
}
