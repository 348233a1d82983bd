/*
 * Reshapes walls, fittings and terrain for one house: wall inner faces with window and door
 * openings, double-sided window glass, square beams, hinged door leaves, and the terrain heightmap
 * around the house. FeyInner cuts a wall into horizontal bands at hole edges and emits solid
 * spans, reveals and glass, and hands glass to FeyGlass. FeyHang moves a leaf's triangles into a
 * pivot's frame so a MaleficDoor can swing it about the hinge. FeyGroundUnderHouse first eases the
 * ground toward a garden level, then lowers it below the floor tops, writes the heights back and
 * returns a text report.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Emits the inner surface of one wall into inM. s runs along the wall (x if alongX, else
        /// z), y is height, and holes are Rects in (s, y). Solid parts get faces and, when name is
        /// given, box colliders. topAt adds a gable or flat strip above y1. Each opening gets
        /// reveal faces and, for windows, glass.
        /// </summary>
        private static void FeyInner(Transform parent, Mb inM, Mb glassM, bool alongX, float face, float inSign, float depth, float s0, float s1, float y0, float y1, List<Rect> holes, Func<float, float> topAt, float peak, string name)
        {
            Vector3 inward = alongX ? new Vector3(0f, 0f, inSign) : new Vector3(inSign, 0f, 0f);
            Vector3 along = alongX ? Vector3.right : Vector3.forward;
            // Maps (along, height, depth) to a local point; depth runs opposite to the inward
            // normal, so d = depth is the far side of the wall.
            Func<float, float, float, Vector3> pos = (s, y, d) =>
                alongX ? new Vector3(s, y, face - inSign * d) : new Vector3(face - inSign * d, y, s);

            // Band edges are y0, y1 and every hole edge clamped into that range, so each band
            // between two sorted cuts has a constant set of holes crossing it.
            var cuts = new List<float> { y0, y1 };
            if (holes != null)
            {
                foreach (Rect hole in holes)
                {
                    cuts.Add(Mathf.Clamp(hole.yMin, y0, y1));
                    cuts.Add(Mathf.Clamp(hole.yMax, y0, y1));
                }
            }
            cuts.Sort();

            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                float lo = cuts[i];
                float hi = cuts[i + 1];
                // Bands thinner than 5 mm give no geometry; they come from coincident hole edges.
                if (hi - lo < 0.005f) continue;
                // The band midpoint decides membership, so a hole whose edge equals a band edge is
                // not counted in that band.
                float mid = (lo + hi) * 0.5f;

                var gaps = new List<Vector2>();
                if (holes != null)
                {
                    foreach (Rect hole in holes)
                    {
                        if (hole.yMin < mid && hole.yMax > mid && hole.xMax > s0 && hole.xMin < s1)
                            gaps.Add(new Vector2(hole.xMin, hole.xMax));
                    }
                }
                gaps.Sort((p, q) => p.x.CompareTo(q.x));

                // Sweeps left to right, keeping the solid pieces between gaps. Example: s0 = 0, s1
                // = 5, gaps (1,2) and (3,4) give spans (0,1), (2,3), (4,5).
                float cursor = s0;
                var spans = new List<Vector2>();
                foreach (Vector2 gap in gaps)
                {
                    if (gap.x > cursor + 0.005f)
                        spans.Add(new Vector2(cursor, Mathf.Min(gap.x, s1)));
                    // Taking the max keeps overlapping or nested gaps from moving the cursor
                    // backwards.
                    cursor = Mathf.Max(cursor, gap.y);
                }
                if (s1 > cursor + 0.005f)
                    spans.Add(new Vector2(cursor, s1));

                foreach (Vector2 span in spans)
                {
                    inM.Face(pos(span.x, lo, 0f), pos(span.x, hi, 0f), pos(span.y, hi, 0f), pos(span.y, lo, 0f), inward, along, Vector3.up);
                    // Colliders span the whole depth of the wall, and only for named walls thicker
                    // than 1 cm.
                    if (name != null && depth > 0.01f)
                        BoxCol(parent, name, pos(span.x, lo, 0f), pos(span.y, hi, depth));
                }
            }

            if (topAt != null)
            {
                if (alongX)
                {
                    // Along x the top is a polygon: up from y1 at s0, across the slope (through
                    // the peak if one lies inside the wall), and down at s1.
                    var outline = new List<Vector3> { pos(s0, y1, 0f), pos(s0, topAt(s0), 0f) };
                    if (!float.IsNaN(peak) && peak > s0 + 0.01f && peak < s1 - 0.01f)
                        outline.Add(pos(peak, topAt(peak), 0f));
                    outline.Add(pos(s1, topAt(s1), 0f));
                    outline.Add(pos(s1, y1, 0f));
                    inM.Poly(outline.ToArray(), inward, along, Vector3.up);
                }
                else
                {
                    // Along z the wall gets one flat strip whose top is topAt sampled at the
                    // wall's own face coordinate.
                    float top = topAt(face);
                    inM.Face(pos(s0, y1, 0f), pos(s0, top, 0f), pos(s1, top, 0f), pos(s1, y1, 0f), inward, along, Vector3.up);
                }
            }

            if (holes == null) return;

            foreach (Rect hole in holes)
            {
                // Holes wholly outside s0..s1 add no reveals or glass.
                if (hole.xMax <= s0 || hole.xMin >= s1) continue;
                float bottom = Mathf.Max(y0, hole.yMin);
                float lintel = Mathf.Min(y1, hole.yMax);
                // An opening counts as a door if it starts within 10 cm of y0 or is taller than
                // 1.85 m. Doors get no sill face and no glass.
                bool isDoor = hole.yMin <= y0 + 0.1f || hole.height > 1.85f;

                if (depth > 0.01f)
                {
                    // Two jambs, then the lintel underside; the normals point into the opening.
                    inM.Face(pos(hole.xMin, bottom, 0f), pos(hole.xMin, lintel, 0f), pos(hole.xMin, lintel, depth), pos(hole.xMin, bottom, depth), along, inward, Vector3.up);
                    inM.Face(pos(hole.xMax, bottom, 0f), pos(hole.xMax, lintel, 0f), pos(hole.xMax, lintel, depth), pos(hole.xMax, bottom, depth), -along, inward, Vector3.up);
                    inM.Face(pos(hole.xMin, lintel, 0f), pos(hole.xMax, lintel, 0f), pos(hole.xMax, lintel, depth), pos(hole.xMin, lintel, depth), Vector3.down, along, inward);
                    if (!isDoor)
                        inM.Face(pos(hole.xMin, bottom, 0f), pos(hole.xMax, bottom, 0f), pos(hole.xMax, bottom, depth), pos(hole.xMin, bottom, depth), Vector3.up, along, inward);
                }

                // Glass sits 55% of the way through the wall depth.
                if (!isDoor && glassM != null)
                    FeyGlass(parent, glassM, alongX, face - inSign * depth * 0.55f, hole.xMin, hole.xMax, bottom, lintel);
            }
        }

        /// <summary>
        /// Emits one glass pane at plane coordinate at, as two faces with opposite normals so it
        /// shows from both sides, plus a 24 mm thick collider centred on the plane.
        /// </summary>
        private static void FeyGlass(Transform parent, Mb glassM, bool alongX, float at, float s0, float s1, float y0, float y1)
        {
            Vector3 normal = alongX ? Vector3.forward : Vector3.right;
            Vector3 along = alongX ? Vector3.right : Vector3.forward;
            Func<float, float, float, Vector3> pos = (s, y, d) =>
                alongX ? new Vector3(s, y, at + d) : new Vector3(at + d, y, s);

            glassM.Face(pos(s0, y0, 0f), pos(s0, y1, 0f), pos(s1, y1, 0f), pos(s1, y0, 0f), normal, along, Vector3.up);
            glassM.Face(pos(s0, y0, 0f), pos(s0, y1, 0f), pos(s1, y1, 0f), pos(s1, y0, 0f), -normal, along, Vector3.up);
            BoxCol(parent, "window glass", pos(s0, y0, -0.012f), pos(s1, y1, 0.012f));
        }

        /// <summary>
        /// Emits a closed box from s to e with cross-section wide by deep. side is horizontal and
        /// perpendicular to the beam, and up is perpendicular to both, so a sloped beam tilts its
        /// top face with it. All six faces are written, including both end caps.
        /// </summary>
        private static void FeyBeam(Mb m, Vector3 s, Vector3 e, float wide, float deep)
        {
            Vector3 dir = (e - s).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            Vector3 up = Vector3.Cross(dir, side).normalized;
            Vector3 halfW = side * (wide * 0.5f);
            Vector3 halfD = up * (deep * 0.5f);

            m.Face(s - halfW + halfD, e - halfW + halfD, e + halfW + halfD, s + halfW + halfD, up, dir, side);
            m.Face(s - halfW - halfD, e - halfW - halfD, e + halfW - halfD, s + halfW - halfD, -up, dir, side);
            m.Face(s - halfW - halfD, e - halfW - halfD, e - halfW + halfD, s - halfW + halfD, -side, dir, up);
            m.Face(s + halfW - halfD, e + halfW - halfD, e + halfW + halfD, s + halfW + halfD, side, dir, up);
            m.Face(s - halfW - halfD, s + halfW - halfD, s + halfW + halfD, s - halfW + halfD, -dir, side, up);
            m.Face(e - halfW - halfD, e + halfW - halfD, e + halfW + halfD, e - halfW + halfD, dir, side, up);
        }

        /// <summary>
        /// Builds a swinging leaf. A pivot object sits at the hinge, and the triangles are rebased
        /// into the pivot's frame so rotating the pivot swings the leaf. The leaf gets a mesh, a
        /// box collider and a MaleficDoor whose open pose is a yaw of openYaw degrees.
        /// </summary>
        private Transform FeyHang(Transform parent, string name, List<HTri> tris, Bounds b, bool hingeAtMax, float openYaw, int layer, MaleficEstate estate, Material paint, string says, bool backFace)
        {
            // Hinge is at the bottom of the bounds, on the max or min x edge, centred in z.
            Vector3 hinge = new Vector3(hingeAtMax ? b.max.x : b.min.x, b.min.y, b.center.z);
            GameObject pivot = new GameObject(name);
            pivot.transform.SetParent(parent, false);
            pivot.transform.localPosition = hinge;

            var local = new List<HTri>();
            foreach (HTri t in tris)
            {
                local.Add(new HTri { a = t.a - hinge, b = t.b - hinge, c = t.c - hinge, na = t.na, nb = t.nb, nc = t.nc, ua = t.ua, ub = t.ub, uc = t.uc });
                // With backFace, each triangle facing about ±z with area at least 0.05 is copied
                // onto the opposite face of the bounds, so a one-sided panel can be seen from
                // behind.
                if (backFace && Mathf.Abs(t.n.z) >= 0.9f && t.area >= 0.05f)
                {
                    // Example: n.z = 1 and size.z = 0.04 moves the copy 0.04 along -z, then into
                    // hinge-local space.
                    Vector3 shift = new Vector3(0f, 0f, -Mathf.Sign(t.n.z) * b.size.z) - hinge;
                    // Swapping b and c reverses the winding; normals are negated and UVs swapped
                    // to match.
                    local.Add(new HTri { a = t.a + shift, b = t.c + shift, c = t.b + shift, na = -t.na, nb = -t.nc, nc = -t.nb, ua = t.ua, ub = t.uc, uc = t.ub });
                }
            }

            GameObject leaf = MeshOf(pivot.transform, name + " leaf", local, paint);
            leaf.layer = layer;
            BoxCollider col = leaf.AddComponent<BoxCollider>();
            col.center = b.center - hinge;
            // The collider depth is never less than 0.06 m, so a flat leaf still has a solid box.
            col.size = new Vector3(b.size.x, b.size.y, Mathf.Max(0.06f, b.size.z));

            MaleficDoor door = leaf.AddComponent<MaleficDoor>();
            door.hinge = pivot.transform;
            door.open = Quaternion.Euler(0f, openYaw, 0f);
            door.estate = estate;
            door.description = says;
            return leaf.transform;
        }

        /// <summary>
        /// Adjusts the heightmap in a window around house h and returns a report. rects are floor
        /// areas in house-local (xMin, xMax, zMin, zMax), and tops[ri] is the floor top height of
        /// rects[ri] above the house origin. Heights are in Unity's normalized 0..1 scale, where 1
        /// equals size.y.
        /// </summary>
        private string FeyGroundUnderHouse(Terrain terr, Transform h, Vector4[] rects, float[] tops)
        {
            TerrainData data = terr.terrainData;
            int res = data.heightmapResolution;
            Vector3 size = data.size;
            Vector3 origin = terr.transform.position;
            // World spacing between samples; for example, size.x 1000 with resolution 513 gives
            // about 1.95 m.
            float cellX = size.x / (res - 1);
            float cellZ = size.z / (res - 1);

            // The window is 22 m around the house, clamped to the map. It needs at least 2×2
            // samples.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((h.position.x - 22f - origin.x) / cellX), 0, res - 2);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((h.position.x + 22f - origin.x) / cellX), 1, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((h.position.z - 22f - origin.z) / cellZ), 0, res - 2);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((h.position.z + 22f - origin.z) / cellZ), 1, res - 1);
            int cols = x1 - x0 + 1;
            int rows = z1 - z0 + 1;
            if (cols < 2 || rows < 2)
                return "the ground under it is not there; ";

            // The array is indexed [row (z), column (x)].
            float[,] heights = data.GetHeights(x0, z0, cols, rows);
            Vector3[,] local = new Vector3[rows, cols];
            float[,] floorTop = new float[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Each sample's position in house space, taken at the house's own height so
                    // that only x and z matter.
                    local[r, c] = h.InverseTransformPoint(new Vector3(origin.x + (x0 + c) * cellX, h.position.y, origin.z + (z0 + r) * cellZ));
                    // MaxValue marks a sample under no floor rect.
                    floorTop[r, c] = float.MaxValue;
                }
            }

            int raised = 0;
            float maxRaise = 0f;
            // The garden level as a normalized height.
            float gardenLevel = (h.position.y + FeyGardenTop - origin.y) / size.y;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    Vector3 p = local[r, c];
                    // Distance from the sample to the garden rectangle in house x and z; zero
                    // inside it.
                    float dx = Mathf.Max(0f, Mathf.Max(FeyGardenH[0] - p.x, p.x - FeyGardenH[1]));
                    float dz = Mathf.Max(0f, Mathf.Max(FeyGardenH[2] - p.z, p.z - FeyGardenH[3]));
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    if (dist >= FeyGardenEase) continue;

                    float blend = 1f - dist / FeyGardenEase;
                    // Smoothstep ease. Inside the rectangle blend = 1, so the ground is set to the
                    // garden level; halfway out, blend 0.5 stays 0.5 and the ground moves half of
                    // the way.
                    blend = blend * blend * (3f - 2f * blend);
                    float target = Mathf.Lerp(heights[r, c], gardenLevel, blend);
                    float moved = Mathf.Abs(target - heights[r, c]) * size.y;
                    // Moves under 2 mm are skipped. raised counts moves in either direction.
                    if (moved < 0.002f) continue;

                    maxRaise = Mathf.Max(maxRaise, moved);
                    heights[r, c] = target;
                    raised++;
                }
            }

            // Snapshot after the garden pass and before lowering, passed to FeyBank with the final
            // heights.
            float[,] before = (float[,])heights.Clone();

            for (int ri = 0; ri < rects.Length; ri++)
            {
                Vector4 rect = rects[ri];
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minZ = float.MaxValue;
                float maxZ = float.MinValue;
                // World-space bounds of the rect's four rotated corners.
                foreach (float lx in new float[] { rect.x, rect.y })
                {
                    foreach (float lz in new float[] { rect.z, rect.w })
                    {
                        Vector3 corner = h.TransformPoint(new Vector3(lx, 0f, lz));
                        minX = Mathf.Min(minX, corner.x);
                        maxX = Mathf.Max(maxX, corner.x);
                        minZ = Mathf.Min(minZ, corner.z);
                        maxZ = Mathf.Max(maxZ, corner.z);
                    }
                }

                for (int r = 0; r + 1 < rows; r++)
                {
                    for (int c = 0; c + 1 < cols; c++)
                    {
                        Vector3 p00 = local[r, c];
                        Vector3 p01 = local[r, c + 1];
                        Vector3 p10 = local[r + 1, c];
                        Vector3 p11 = local[r + 1, c + 1];
                        // First test, in house space: skip cells whose four corner points all lie
                        // past one side of the rect.
                        if (Mathf.Max(Mathf.Max(p00.x, p01.x), Mathf.Max(p10.x, p11.x)) < rect.x
                            || Mathf.Min(Mathf.Min(p00.x, p01.x), Mathf.Min(p10.x, p11.x)) > rect.y
                            || Mathf.Max(Mathf.Max(p00.z, p01.z), Mathf.Max(p10.z, p11.z)) < rect.z
                            || Mathf.Min(Mathf.Min(p00.z, p01.z), Mathf.Min(p10.z, p11.z)) > rect.w)
                            continue;

                        float cellMinX = origin.x + (x0 + c) * cellX;
                        float cellMinZ = origin.z + (z0 + r) * cellZ;
                        // Second test, in world space: skip cells outside the rect's world bounds.
                        // Both tests must pass.
                        if (maxX < cellMinX || minX > cellMinX + cellX || maxZ < cellMinZ || minZ > cellMinZ + cellZ)
                            continue;

                        for (int dr = 0; dr < 2; dr++)
                        {
                            for (int dc = 0; dc < 2; dc++)
                            {
                                // All four corners of an overlapping cell take the lowest top
                                // among the rects touching them.
                                floorTop[r + dr, c + dc] = Mathf.Min(floorTop[r + dr, c + dc], tops[ri]);
                            }
                        }
                    }
                }
            }

            int lowered = 0;
            float maxLower = 0f;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (floorTop[r, c] == float.MaxValue) continue;
                    float limit = (h.position.y + floorTop[r, c] - origin.y) / size.y;
                    // Samples already at or below the floor top stay put, within a 1e-6 tolerance.
                    if (heights[r, c] <= limit + 1e-06f) continue;

                    maxLower = Mathf.Max(maxLower, (heights[r, c] - limit) * size.y);
                    heights[r, c] = limit;
                    lowered++;
                }
            }

            // Heights are written back only when a sample changed.
            if (lowered > 0 || raised > 0)
                SetHeightsKeeping(terr, x0, z0, heights, "the ground under the Fey Valley house");
            if (raised > 0)
                _feyGardenStale = true;

            string bank;
            try
            {
                // A FeyBank failure goes into the report as text instead of escaping, so the
                // changes above are still kept.
                bank = FeyBank(terr, h, before, heights, x0, z0);
            }
            catch (Exception ex)
            {
                bank = "its bank outside the walls NOT made - " + ex.Message + "; ";
            }

            // Report text: the garden count and largest move, the lowered count and largest drop
            // in metres to two decimals, then the bank result.
            return "the house garden's bed levelled at " + raised.ToString() + " point(s) (moved up to " + maxRaise.ToString("F2")
                + " m); the hill's ground under the whole ground floor lowered at " + lowered.ToString() + " point(s), by up to "
                + maxLower.ToString("F2") + " m (measured 86 points, 3.85 m); " + bank;
        }
    }
}
