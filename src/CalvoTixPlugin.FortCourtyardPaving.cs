/*
 * Generates the Fort courtyard's surface textures and fits the surrounding scene to the paving.
 * CourtTex and SlabTex build textures pixel by pixel from seeded noise fields, per-cell tone
 * offsets and darkening near joints; PerDist and LineDist supply CourtTex's periodic distances to
 * the joint lines. ShapeGroundUnderPaving rewrites terrain heights inside the courtyard outline
 * and feathers them back over 1.5 m outside it. CourtyardScenery copies qualifying town props onto
 * the paving and hides the originals and the bushes. FortGravel lays a terrain-draped strip mesh
 * along the rounded polyline from GravelLine, using a material that GravelMat builds once and
 * caches in _gravelMat and _gravelShader.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The courtyard's paving texture, with or without its joint lines.
        private static UnityEngine.Texture2D CourtTex(int size, UnityEngine.Color32 c, int seed, bool lines)
        {
            // Texels per metre, with the texture spanning one period: at size 1024 and a 14.4 m
            // period that is about 71.1, so pixel s sits at s / 71.1 m.
            float texPerM = size / PeriodM;
            // Joint positions in metres inside one period, across (x) and along (z), in ascending
            // order as LineDist requires; each entry 0 is the period origin, which LineDist widens
            // by StripHalf.
            float[] stones = { 0f, 4.2f, 6.6f, 9.6f, 12f };
            float[] lift = { 0f, 2.4f, 6f, 8.4f, 11.4f };
            // A distinct seed from the two blotch fields (seed, seed + 1) keeps the fields and
            // this stream independent while the result stays repeatable for a given seed.
            System.Random rng = new System.Random(seed + 2);
            float[] blotch = Blotch(size, 7, seed), slab = Blotch(size, 29, seed + 1);
            // One brightness offset per stone cell, 5 × 5 = 25 of them, each in ±4.5.
            float[] lineJit = new float[stones.Length * lift.Length];
            for (int q = 0; q < lineJit.Length; q++) {
                lineJit[q] = ((float) rng.NextDouble() - 0.5f) * 9f;
            }
            UnityEngine.Color32[] cols = new UnityEngine.Color32[size * size];
            for (int t = 0; t < size; t++) {
                for (int s = 0; s < size; s++) {
                    // The base shade is the coarse blotch weighted 4, the finer one weighted 2.5,
                    // and ±1 of per-pixel noise.
                    float lum = blotch[t * size + s] * 4f + slab[t * size + s] * 2.5f + ((float) rng.NextDouble() - 0.5f) * 2f;
                    if (lines) {
                        float wx = s / texPerM, wz = t / texPerM;
                        int gCell, gLine;
                        // LineDist also reports which band between joints the position falls in,
                        // and that band picks the cell's tone below.
                        float across = LineDist(wx, stones, out gCell, true);
                        float along = LineDist(wz, lift, out gLine, true);
                        // Row-major lookup, gLine * 5 + gCell, so every texel of one stone gets
                        // the same offset and each stone reads as its own slab.
                        lum += lineJit[gLine * stones.Length + gCell];
                        // Distance to each axis's origin line, used to find the central cross
                        // strip.
                        float adx = PerDist(wx, 0f), adz = PerDist(wz, 0f);
                        float crossD;
                        // Inside the strip the ground is lifted by 4 and crossD becomes the
                        // distance to the strip's edge; 9 stands in as a far value for an axis
                        // outside the strip, so Min takes the other one.
                        if (adx < StripHalf || adz < StripHalf) {
                            lum += 4f;
                            crossD = Mathf.Min(adx < StripHalf ? StripHalf - adx : 9f, adz < StripHalf ? StripHalf - adz : 9f);
                        } else {
                            // Outside the strip the nearest joint in either direction sets the
                            // groove.
                            crossD = Mathf.Min(across, along);
                        }
                        // Two Gaussian dips give a sharp groove (depth 44, width 0.07 m) over a
                        // broad shadow (depth 9, width 0.28 m); at crossD 0.07 the drop is 44·e⁻¹
                        // + 9·e^-0.0625 ≈ 16.2 + 8.5 ≈ 24.6.
                        lum -= 44f * Mathf.Exp(-(crossD * crossD) / 0.0049f)
                             + 9f * Mathf.Exp(-(crossD * crossD) / 0.0784f);
                        // A rare dark speckle.
                        if (rng.NextDouble() < 0.003) {
                            // This random draw happens only in the lines variant, so the two
                            // variants' noise streams diverge after the first pixel.
                            lum -= 9f;
                        }
                    }
                    // Scaling the shift by 1, 0.96 and 0.9 for red, green and blue warms the stone
                    // as it brightens.
                    cols[t * size + s] = new UnityEngine.Color32(B(c.r + lum), B(c.g + lum * 0.96f), B(c.b + lum * 0.9f), 255);
                }
            }
            // A mipmapped RGB24 texture whose name tells the lined slab variant from the plain
            // path variant.
            return AlveLia.TextureLook.Sig<UnityEngine.Texture2D>(Finish(new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGB24, true) { name = lines ? "calvotix courtyard slabs" : "calvotix courtyard path" }, cols), "CourtTex", size, c, seed);
        }
        // One direction of the stones and lines: the 14.4 m period's circular distance from this one to a cut line.
        private static float PerDist(float x, float line)
        {
            // The % operator keeps the dividend's sign, so a negative remainder is wrapped into
            // [0, period).
            float d = (x - line) % PeriodM;
            if (d < 0f) {
                d += PeriodM;
            }
            return Mathf.Min(d, PeriodM - d);
        }
        /// <summary>
        /// Returns the smallest periodic distance from x to any line and sets cell to the last line
        /// at or before x's position inside the period; at x = 5 with the stones array, cell is 1
        /// and the nearest line is 4.2, 0.8 m away.
        /// </summary>
        private static float LineDist(float x, float[] lines, out int cell, bool strip0 = true)
        {
            float best = float.MaxValue;
            cell = 0;
            // This wrapped copy is used only to choose the cell; the distances go through PerDist
            // on the raw x.
            float wx = x % PeriodM;
            if (wx < 0f) {
                wx += PeriodM;
            }
            for (int i = 0; i < lines.Length; i++) {
                if (wx >= lines[i]) {
                    cell = i;
                }
                float d = PerDist(x, lines[i]);
                if (i == 0 && strip0) {
                    d = Mathf.Max(0f, d - StripHalf);
                }
                best = Mathf.Min(best, d);
            }
            return best;
        }
        // Ear-clipping: triangle indices into the closed polygon.
        private static System.Collections.Generic.List<int> EarClip(UnityEngine.Vector2[] poly)
        {
            // The ring of vertex indices not yet cut off, in polygon order.
            var idx = new System.Collections.Generic.List<int>();
            for (int i = 0; i < poly.Length; i++) {
                idx.Add(i);
            }
            var tris = new System.Collections.Generic.List<int>();
            int guard = 0;
            // Each pass removes one ear or gives up; the guard caps the number of passes.
            while (idx.Count > 3 && guard++ < 20000) {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++) {
                    int ia = idx[(i - 1 + idx.Count) % idx.Count];
                    int ib = idx[i];
                    int ic = idx[(i + 1) % idx.Count];
                    UnityEngine.Vector2 a = poly[ia], b = poly[ib], c = poly[ic];
                    // The z of (b − a) × (c − a): a positive value is a left turn, so only a
                    // counter-clockwise polygon has convex corners here; a clockwise ring finds no
                    // ears.
                    float cr = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                    if (cr <= 1e-6f) {
                        continue; // reflex or degenerate
                    }
                    bool ear = true;
                    // Any other remaining vertex inside the candidate triangle, or on its edge,
                    // rejects the ear.
                    foreach (int id in idx) {
                        if (id == ia || id == ib || id == ic) {
                            continue;
                        }
                        if (InTri(poly[id], a, b, c)) {
                            ear = false;
                            break;
                        }
                    }
                    if (!ear) {
                        continue;
                    }
                    // The triangle keeps the polygon's a, b, c order, so its winding matches the
                    // outline.
                    tris.Add(ia);
                    tris.Add(ib);
                    tris.Add(ic);
                    // Dropping the ear tip b shrinks the ring by one, and the scan restarts from
                    // the front.
                    idx.RemoveAt(i);
                    cut = true;
                    break;
                }
                // A full pass with no ear ends the loop; any vertices left over then stay
                // untriangulated unless exactly three remain.
                if (!cut) {
                    break;
                }
            }
            // The last three vertices form the final triangle; a counter-clockwise square 0‥3
            // yields (3,0,1) and then (1,2,3).
            if (idx.Count == 3) {
                tris.Add(idx[0]);
                tris.Add(idx[1]);
                tris.Add(idx[2]);
            }
            return tris;
        }
        private static bool InTri(UnityEngine.Vector2 p, UnityEngine.Vector2 a, UnityEngine.Vector2 b, UnityEngine.Vector2 c)
        {
            // The signed side of p against each edge; p counts as inside, or on an edge, when no
            // two signs conflict, and this holds for either winding.
            float s1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float s2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float s3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool neg = s1 < 0f || s2 < 0f || s3 < 0f;
            bool pos = s1 > 0f || s2 > 0f || s3 > 0f;
            return !(neg && pos);
        }
        // ================================================================== the ground under the paving
        // The courtyard's ground brought down beneath the paving, blended into the terrain over 1.5 m round its outline.
        private void ShapeGroundUnderPaving(UnityEngine.Terrain terr, UnityEngine.Transform fr, UnityEngine.MeshCollider slabs)
        {
            // The paving's own surface where the slabs' collider is hit, else the courtyard's top.
            System.Func<UnityEngine.Vector2, float> topHere = f => {
                // The ray starts 5.12 up in fr's space, points straight down in world space and
                // reaches 8 units; the hit is brought back into fr's space as the paving's height.
                if (slabs != null && slabs.Raycast(new UnityEngine.Ray(fr.TransformPoint(new UnityEngine.Vector3(f.x, 5.12f, f.y)), UnityEngine.Vector3.down), out var hit, 8f)) {
                    return fr.InverseTransformPoint(hit.point).y;
                }
                // With no slab collider, or on a miss, the courtyard's computed top is used
                // instead.
                return TopY(f);
            };
            UnityEngine.TerrainData tdata = terr.terrainData;
            int res = tdata.heightmapResolution;
            UnityEngine.Vector3 tsize = tdata.size;
            UnityEngine.Vector3 torigin = terr.transform.position;
            // Spacing between heightmap samples: res samples span the terrain, so there are res −
            // 1 intervals.
            float stx = tsize.x / (res - 1);
            float stz = tsize.z / (res - 1);
            var outline = CourtyardOutline();
            // The outline's bounding box in fr's local x, z.
            float ox = float.MaxValue, Ox = float.MinValue, oz = float.MaxValue, Oz = float.MinValue;
            foreach (UnityEngine.Vector2 p in outline) { ox = Mathf.Min(ox, p.x); Ox = Mathf.Max(Ox, p.x); oz = Mathf.Min(oz, p.y); Oz = Mathf.Max(Oz, p.y); }
            // The box is padded by 2 on each side so the 1.5 blend band outside the outline falls
            // inside the edited block.
            UnityEngine.Vector3 wA = fr.TransformPoint(new UnityEngine.Vector3(ox - 2, 0f, oz - 2));
            UnityEngine.Vector3 wB = fr.TransformPoint(new UnityEngine.Vector3(Ox + 2, 0f, Oz + 2));
            // World extents become heightmap indices, rounded outward and clamped to the grid.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wA.x, wB.x) - torigin.x) / stx), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wA.x, wB.x) - torigin.x) / stx), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wA.z, wB.z) - torigin.z) / stz), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wA.z, wB.z) - torigin.z) / stz), 0, res - 1);
            // A box off the terrain, or collapsed to one row or column, leaves nothing to edit.
            if (x1 <= x0 || z1 <= z0) {
                return;
            }
            // GetHeights returns [z, x] order, hence hm[r, c] with r along z.
            float[,] hm = tdata.GetHeights(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
            float floorWorld = fr.position.y;
            int changed = 0;
            for (int r = 0; r <= z1 - z0; r++) {
                for (int c = 0; c <= x1 - x0; c++) {
                    // Each sample is placed at fr's floor height so its local x, z come out of the
                    // inverse transform.
                    UnityEngine.Vector3 w = new UnityEngine.Vector3(torigin.x + (x0 + c) * stx, floorWorld, torigin.z + (z0 + r) * stz);
                    UnityEngine.Vector3 lp = fr.InverseTransformPoint(w);
                    UnityEngine.Vector2 local = new UnityEngine.Vector2(lp.x, lp.z);
                    bool inside = Inside(outline, local);
                    // The target is floor plus paving top minus BelowAt, taken from the terrain
                    // origin and divided by terrain height, since heightmap values are normalised:
                    // 30 m above the origin on a 600 m-tall terrain is 0.05.
                    float want = (floorWorld + (inside ? topHere(local) : TopY(local)) - BelowAt(local) - torigin.y) / tsize.y;
                    if (inside) {
                        hm[r, c] = want;
                        changed++;
                    } else {
                        // Outside the outline, samples within 1.5 blend from the target toward the
                        // original height by the Smooth weight; farther samples are left
                        // untouched.
                        float dq = QuadDistance(outline, local);
                        if (dq < 1.5f) {
                            hm[r, c] = Mathf.Lerp(want, hm[r, c], Smooth(0f, 1.5f, dq));
                            changed++;
                        }
                    }
                }
            }
            // The whole block goes back at its original corner, including samples that were not
            // changed.
            SetHeightsKeeping(terr, x0, z0, hm, "the ground under the Fort courtyard's paving");
            Logger.LogInfo("CalvoTix: the ground under and round the courtyard's paving - " + changed + " point(s) brought to 14 cm beneath the slabs (2 cm under the path to the gate).");
        }
        // ================================================================== the slabs
        // A square slab texture: per x per blocks, each with its own tone, a blotch and grain stir, a dark joint ringing every block with a soft falloff inside it, and a rare dark speckle.
        private static UnityEngine.Texture2D SlabTex(int size, int per, int seed)
        {
            // Three noise fields at different scales, each with its own seed.
            float[] blotch = Blotch(size, 5, seed), grain = Blotch(size, 23, seed + 1), wash = Blotch(size, 41, seed + 3);
            System.Random rng = new System.Random(seed + 2);
            // One tone per block, in ±8.
            float[] tone = new float[per * per];
            for (int q = 0; q < tone.Length; q++) {
                tone[q] = ((float) rng.NextDouble() - 0.5f) * 16f;
            }
            // Texels per block: at size 1024 with per 4, each block is 256 texels.
            int block = size / per;
            UnityEngine.Color32[] cols = new UnityEngine.Color32[size * size];
            UnityEngine.Color32 stone = new UnityEngine.Color32(150, 143, 133, 255);
            for (int t = 0; t < size; t++) {
                for (int s = 0; s < size; s++) {
                    int bx = s / block, bz = t / block;
                    int ix = s % block, iz = t % block;
                    // The texel's distance to the nearest border of its block, taken as the
                    // smallest of the four.
                    int edge = Mathf.Min(Mathf.Min(ix, block - 1 - ix), Mathf.Min(iz, block - 1 - iz));
                    float lum = tone[bz * per + bx] + blotch[t * size + s] * 8f + grain[t * size + s] * 4f + ((float) rng.NextDouble() - 0.5f) * 3f;
                    // The soft falloff's width varies between 10 and about 19 texels with the wash
                    // field.
                    float fade = 10f + wash[t * size + s] * 9f;
                    // A hard 3-texel joint drops by 70; beyond it the darkening falls
                    // quadratically from 34 to 0 over the fade width. With fade 10 and edge 8, k =
                    // 0.5 and the drop is 8.5.
                    if (edge < 3) {
                        lum -= 70f;
                    } else if (edge < 3f + fade) {
                        float k = 1f - (edge - 3) / fade;
                        lum -= 34f * k * k;
                    }
                    // A further broad shading of up to 6 fades out linearly over 40 texels; at
                    // edge 20 it is 3.
                    if (edge < 40) {
                        lum -= 6f * (1f - edge / 40f);
                    }
                    if (rng.NextDouble() < 0.004) {
                        lum -= 14f;
                    }
                    // The channel scaling warms the stone as it brightens.
                    cols[t * size + s] = new UnityEngine.Color32(B(stone.r + lum), B(stone.g + lum * 0.95f), B(stone.b + lum * 0.88f), 255);
                }
            }
            return Finish(new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGB24, true) { name = "calvotix slabs" }, cols);
        }

        // CourtyardScenery: the town's props standing in the courtyard lifted onto the paving, and the courtyard's bushes taken out. `scen` is the town's scenery.
        private void CourtyardScenery(UnityEngine.Transform scen, UnityEngine.Terrain terr, UnityEngine.Transform fr)
        {
            if (scen == null || fr == null) {
                return;
            }
            var lifted = new System.Collections.Generic.List<UnityEngine.Transform>();
            foreach (UnityEngine.Transform ch in scen) {
                string nm = ch.name;
                // A prop qualifies by an "open barrel" prefix or an exact match in CourtLift.
                bool want = nm.StartsWith("open barrel");
                foreach (string bn in CourtLift) {
                    if (nm == bn) {
                        want = true;
                    }
                }
                // A shared mesh is required, because its bounds set the lift below.
                if (!want || ch.GetComponent<UnityEngine.MeshFilter>() == null || ch.GetComponent<UnityEngine.MeshFilter>().sharedMesh == null) {
                    continue;
                }
                UnityEngine.Vector3 lp = fr.InverseTransformPoint(ch.position);
                // Only props at or under 3.62 in fr's space and over filled courtyard are
                // lifted.
                if (lp.y > 3.62f || !CourtFilled(new UnityEngine.Vector2(lp.x, lp.z))) {
                    continue;
                }
                lifted.Add(ch);
            }
            var bushes = new System.Collections.Generic.List<UnityEngine.Transform>();
            foreach (string nm in CourtBushes) {
                // Find looks the name up beneath scen; a missing bush is simply skipped.
                UnityEngine.Transform b = scen.Find(nm);
                if (b != null) {
                    bushes.Add(b);
                }
            }
            // Hide the lifted props' own meshes, and the bushes' the same way.
            int cut = HideScenery(scen, lifted, _fortCutMeshes);
            // The bushes: only their atlas materials are cut.
            int bcut = HideScenery(scen, bushes, _fortCutMeshes, "bushes atlas", "tree leaves", "tree wood", "bush");
            int copied = 0, painted = 0;
            var names = new System.Collections.Generic.List<string>();
            foreach (UnityEngine.Transform src in lifted) {
                UnityEngine.Bounds b = src.GetComponent<UnityEngine.MeshFilter>().sharedMesh.bounds;
                float lowest = float.MaxValue;
                // The eight corners of the mesh's local bounds, taken to world space, give the
                // prop's lowest point even when it is rotated or scaled.
                for (int i = 0; i < 8; i++) {
                    var corner = new UnityEngine.Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    lowest = Mathf.Min(lowest, src.TransformPoint(corner).y);
                }
                UnityEngine.Vector3 lp = fr.InverseTransformPoint(src.position);
                // The paving top under the prop, converted to a world height.
                float here = fr.TransformPoint(new UnityEngine.Vector3(0f, TopY(new UnityEngine.Vector2(lp.x, lp.z)), 0f)).y;
                // The copy is parented to scen and stands in for the original.
                UnityEngine.GameObject onSlab = UnityEngine.Object.Instantiate(src.gameObject, scen);
                onSlab.name = "Sailwind Farming courtyard " + src.name;
                // The copy is raised by the gap between the paving and its lowest point, plus 5
                // mm: a paving top at 10.20 with the lowest point at 10.05 lifts it 0.155.
                onSlab.transform.position = src.position + UnityEngine.Vector3.up * (here - lowest + 0.005f);
                painted += PadMaterials(onSlab);
                // A market stall's copy is shown whole; every other lifted thing gets the usual copy treatment.
                if (src.name.StartsWith("market stall")) {
                    foreach (UnityEngine.Renderer rd in onSlab.GetComponentsInChildren<UnityEngine.Renderer>(true)) {
                        rd.enabled = true;
                    }
                    foreach (UnityEngine.Collider cd in onSlab.GetComponentsInChildren<UnityEngine.Collider>(true)) {
                        cd.enabled = true;
                    }
                    // Any exception from stripping outlines is ignored, so the stall copy is still
                    // activated.
                    try {
                        StripCopiedOutlines(onSlab);
                    } catch (Exception) {
                    }
                    onSlab.SetActive(true);
                } else {
                    ShowCopy(onSlab, b);
                }
                copied++;
                names.Add(src.name);
            }
            Logger.LogInfo("CalvoTix: the Fort's courtyard - " + copied + " of the town's things lifted onto the slabs (" + string.Join(", ", names.ToArray()) + "; " + cut + " merged triangle(s) cut; " + painted + " part(s) with no paint of their own given one - the barrels' iron bands), " + bushes.Count.ToString() + " bush(es) taken out (" + bcut + " triangle(s)).");
        }
        // ============================================ the gravel laid from the square to the Fort's own house
        // The way as a dense run of points about 20 cm apart, every bend rounded off on a 1.4 m arc so the strip never cuts the corner.
        private static System.Collections.Generic.List<UnityEngine.Vector2> GravelLine()
        {
            var pts = new System.Collections.Generic.List<UnityEngine.Vector2>();
            // Adds points from 'from' up to, but not including, 'to', no more than 0.2 apart and
            // at least one: a 1 m run gives points at 0, 0.2, 0.4, 0.6 and 0.8.
            System.Action<UnityEngine.Vector2, UnityEngine.Vector2> straight = (from, to) => {
                int count = Mathf.Max(1, Mathf.CeilToInt(UnityEngine.Vector2.Distance(from, to) / 0.2f));
                for (int k = 0; k < count; k++) {
                    pts.Add(UnityEngine.Vector2.Lerp(from, to, (float) k / count));
                }
            };
            UnityEngine.Vector2 start = GravelWay[0];
            // Only the interior vertices of the way are bends; the two ends are plain.
            for (int i = 1; i < GravelWay.Length - 1; i++) {
                UnityEngine.Vector2 corner = GravelWay[i];
                UnityEngine.Vector2 inDir = (corner - GravelWay[i - 1]).normalized;
                UnityEngine.Vector2 outDir = (GravelWay[i + 1] - corner).normalized;
                // The turning angle in radians, with the dot product clamped so rounding cannot
                // push Acos out of range.
                float turn = Mathf.Acos(Mathf.Clamp(UnityEngine.Vector2.Dot(inDir, outDir), -1f, 1f));
                // A nearly straight vertex is skipped, and the next straight run simply passes
                // through it.
                if (turn < 0.01f) {
                    continue;
                }
                // The tangent length R·tan(turn/2) from the corner to each end of the arc; a 90°
                // turn on a 1.4 m radius pulls both ends 1.4 m back from the corner.
                float cut = GravelBend * Mathf.Tan(turn * 0.5f);
                // The sign of the 2-D cross product: +1 for a left turn and −1 for a right one.
                float side = Mathf.Sign(inDir.x * outDir.y - inDir.y * outDir.x);
                if (side == 0f) {
                    side = 1f;
                }
                UnityEngine.Vector2 arcIn = corner - inDir * cut;
                UnityEngine.Vector2 arcOut = corner + outDir * cut;
                // The arc's centre lies one radius along the incoming direction's left normal,
                // flipped for right turns.
                UnityEngine.Vector2 centre = arcIn + new UnityEngine.Vector2(-inDir.y, inDir.x) * side * GravelBend;
                straight(start, arcIn);
                float ang0 = Mathf.Atan2(arcIn.y - centre.y, arcIn.x - centre.x);
                // Enough arc steps to keep them within 0.2 m, and at least 2: a 90° turn on 1.4 m
                // gives about 2.2 m of arc and 11 steps.
                int segs = Mathf.Max(2, Mathf.CeilToInt(GravelBend * turn / 0.2f));
                for (int k = 0; k < segs; k++) {
                    float ang = ang0 + side * turn * k / segs;
                    // Point k = segs would be arcOut itself, which the next straight run adds as
                    // its first point.
                    pts.Add(centre + new UnityEngine.Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * GravelBend);
                }
                start = arcOut;
            }
            UnityEngine.Vector2 end = GravelWay[GravelWay.Length - 1];
            straight(start, end);
            // straight leaves out its endpoint, so the way's last point is added here.
            pts.Add(end);
            return pts;
        }
        // The same points flattened to x, z pairs.
        private static float[] GravelLinePts()
        {
            // Interleaved as x0, z0, x1, z1, …
            var line = GravelLine();
            float[] flat = new float[line.Count * 2];
            for (int i = 0; i < line.Count; i++) {
                flat[2 * i] = line[i].x;
                flat[2 * i + 1] = line[i].y;
            }
            return flat;
        }
        // The gravel strip along the way, draped over the terrain and lit by its normals.
        private void FortGravel(UnityEngine.Transform fr, UnityEngine.Terrain terr)
        {
            if (fr == null || terr == null) {
                return;
            }
            UnityEngine.Transform prior = fr.Find(GravelName);
            if (prior != null) {
                // Destroy takes effect later, at the end of the frame, so the old strip is
                // detached first and the new one is the only child with this name.
                prior.SetParent(null, false);
                UnityEngine.Object.Destroy(prior.gameObject); // the name is the marker: a re-add sweeps its own prior gravel
            }
            var line = GravelLine();
            int n = line.Count;
            // Cumulative length along the line, giving each row its u coordinate.
            float[] cum = new float[n];
            for (int i = 1; i < n; i++) {
                cum[i] = cum[i - 1] + UnityEngine.Vector2.Distance(line[i - 1], line[i]);
            }
            float total = cum[n - 1];
            float width = 1.7f; // the strip's full width, in metres
            // The material, and with it the texture's length, is built on the first call only.
            UnityEngine.Material gmat = GravelMat(total, width);
            if (gmat == null) {
                Logger.LogInfo("CalvoTix: no cut-out shader found - no gravel laid to the Fort house's door.");
                return;
            }
            // The grid has steps + 1 rows of across + 1 vertices, so nine per row.
            int steps = n - 1, across = 8;
            const float land = GravelUp; // 2.5 cm over the ground
            var verts = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var normals = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var uvs = new System.Collections.Generic.List<UnityEngine.Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            UnityEngine.TerrainData tdata = terr.terrainData;
            UnityEngine.Vector3 torigin = terr.transform.position;
            UnityEngine.Vector3 tsize = tdata.size;
            for (int s = 0; s <= steps; s++) {
                for (int a = 0; a <= across; a++) {
                    // The direction comes from the neighbouring points on each side, falling back
                    // to one side at the two ends.
                    UnityEngine.Vector2 dir = (line[Mathf.Min(s + 1, steps)] - line[Mathf.Max(s - 1, 0)]).normalized;
                    UnityEngine.Vector2 side = new UnityEngine.Vector2(-dir.y, dir.x);
                    float u = cum[s] / total;
                    float v = (float) a / across;
                    // v runs from −width/2 to +width/2 across the strip, along the left normal.
                    UnityEngine.Vector2 p = line[s] + side * ((v - 0.5f) * width);
                    UnityEngine.Vector3 w = fr.TransformPoint(new UnityEngine.Vector3(p.x, 0f, p.y));
                    // SampleHeight is measured from the terrain's position, so the origin's y is
                    // added back.
                    float ground = terr.SampleHeight(w) + torigin.y;
                    // Only y is taken from the terrain; x and z stay on the path's local plane,
                    // lifted by the small offset.
                    verts.Add(new UnityEngine.Vector3(p.x, fr.InverseTransformPoint(new UnityEngine.Vector3(w.x, ground, w.z)).y + land, p.y));
                    // GetInterpolatedNormal takes coordinates normalised 0‥1 across the terrain.
                    normals.Add(fr.InverseTransformDirection(tdata.GetInterpolatedNormal((w.x - torigin.x) / tsize.x, (w.z - torigin.z) / tsize.z)).normalized);
                    uvs.Add(new UnityEngine.Vector2(u, v));
                }
            }
            // The first quad's cross product decides which triangle order to use, and every quad
            // then uses that same order.
            bool flip = UnityEngine.Vector3.Cross(verts[1] - verts[0], verts[across + 1] - verts[0]).y < 0f;
            for (int s = 0; s < steps; s++) {
                for (int a = 0; a < across; a++) {
                    // Vertex index for row s and column a; next is the same column one row on.
                    int here = s * (across + 1) + a;
                    int next = here + across + 1;
                    if (flip) {
                        tris.Add(here);
                        tris.Add(next);
                        tris.Add(here + 1);
                        tris.Add(here + 1);
                        tris.Add(next);
                        tris.Add(next + 1);
                    } else {
                        tris.Add(here);
                        tris.Add(here + 1);
                        tris.Add(next);
                        tris.Add(here + 1);
                        tris.Add(next + 1);
                        tris.Add(next);
                    }
                }
            }
            UnityEngine.Mesh mesh = new UnityEngine.Mesh { name = "calvotix fort gravel" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            UnityEngine.GameObject gravel = new UnityEngine.GameObject(GravelName);
            gravel.transform.SetParent(fr, false);
            gravel.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            UnityEngine.MeshRenderer rend = gravel.AddComponent<UnityEngine.MeshRenderer>();
            rend.sharedMaterial = gmat;
            // The strip casts no shadows but still receives them.
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = true;
            Logger.LogInfo("CalvoTix: the gravel laid from the square's edge through the gate (a " + GravelBend.ToString("F1") + " m bend there) to the Fort house's front door - " + total.ToString("F2") + " m, " + 1.1f.ToString("F1") + " m of it close-laid, stones scattered out to " + width.ToString("F1") + " m, " + (land * 100f).ToString("F1") + " cm on the ground (" + _gravelShader + ").");
        }
        // The gravel's material: a transparent-cutout Standard, else a legacy cutout shader.
        private UnityEngine.Material GravelMat(float len, float wide)
        {
            // Once cached, the same material is returned and later len and wide are ignored.
            if (_gravelMat != null) {
                return _gravelMat;
            }
            UnityEngine.Shader std = UnityEngine.Shader.Find("Standard");
            UnityEngine.Material mat;
            if (std != null) {
                mat = new UnityEngine.Material(std) { name = "fort gravel" };
                mat.color = UnityEngine.Color.white;
                // The Standard shader switches to cutout only when its mode float, tag, blend,
                // depth write, keywords and queue are all set together as here.
                mat.SetFloat("_Mode", 1f); // Cutout
                mat.SetOverrideTag("RenderType", "TransparentCutout");
                mat.SetFloat("_Cutoff", 0.5f);
                mat.SetInt("_SrcBlend", (int) UnityEngine.Rendering.BlendMode.One);
                mat.SetInt("_DstBlend", (int) UnityEngine.Rendering.BlendMode.Zero);
                mat.SetInt("_ZWrite", 1);
                mat.EnableKeyword("_ALPHATEST_ON");
                mat.DisableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                mat.renderQueue = 2450; // AlphaTest
                if (mat.HasProperty("_Glossiness")) {
                    mat.SetFloat("_Glossiness", 0f);
                }
                if (mat.HasProperty("_Metallic")) {
                    mat.SetFloat("_Metallic", 0f);
                }
                _gravelShader = "Standard, cut out";
            } else {
                // The fallback tries two legacy cutout shaders in turn; if neither exists the
                // result is null and no gravel is laid.
                std = UnityEngine.Shader.Find("Legacy Shaders/Transparent/Cutout/Diffuse");
                if (std == null) {
                    std = UnityEngine.Shader.Find("Legacy Shaders/Transparent/Cutout/VertexLit");
                }
                if (std == null) {
                    return null;
                }
                mat = new UnityEngine.Material(std) { name = "fort gravel" };
                mat.SetFloat("_Cutoff", 0.5f);
                _gravelShader = std.name;
            }
            // About 240 texels per metre of length, rounded up to a multiple of 64 and clamped to
            // 1024‥4096: 12 m gives 2880, while 20 m would give 4800 and is capped at 4096.
            UnityEngine.Texture2D tex = FortGravelTex(Mathf.Clamp(Mathf.CeilToInt(len * 240f / 64f) * 64, 1024, 4096), 416, len, wide, 9113);
            // Clamping keeps the ends of the strip from wrapping texels in from the other end.
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            mat.mainTexture = tex;
            _gravelMat = mat;
            return mat;
        }
    }
}
