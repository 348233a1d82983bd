/*
 * Builds the island's ground dressing in code: ivy, wisteria and crocus pictures, a crossed-quad
 * crocus mesh, fence line segments around fields, and extra terrain paint layers, and it also
 * manages how far the grass is drawn. The picture builders paint into a Color32 array using a
 * seeded System.Random, so a given seed repeats its picture. CrocusTex passes its pixels to
 * CoverageMips, which fills every mip level itself. CrocusPrototype builds one hidden GameObject,
 * caches it in _crocusProto, and wraps it in a new DetailPrototype on each call. GrassReach runs
 * on a two-second throttle and holds the terrain's own draw distance in _grassWas so it can put
 * that value back later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Paints `leaves` leaves onto a size×size tile. Each leaf is a union of six circles placed
        /// around a random centre and turned by a random angle. rMin and rMax are fractions of
        /// size, so with size 64 and the defaults a leaf radius falls between 6.4 and 10.24 pixels.
        /// A later leaf overwrites an earlier one. Pixels no leaf reaches keep the default Color32,
        /// which is fully transparent.
        /// </summary>
        private static Texture2D IvyTex(int size, int seed, Color32 dark, Color32 light, int leaves = 14, float rMin = 0.1f, float rMax = 0.16f)
        {
            var rng = new System.Random(seed);
            var pixels = new Color32[size * size];
            for (int n = 0; n < leaves; n++)
            {
                float cx = (float)rng.NextDouble() * size;
                float cz = (float)rng.NextDouble() * size;
                float radius = size * (rMin + (rMax - rMin) * (float)rng.NextDouble());
                float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                Color32 tint = Color32.Lerp(dark, light, (float)rng.NextDouble());
                var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var across = new Vector2(-along.y, along.x);
                var centre = new Vector2(cx, cz);
                // The lobes are the leaf body, a tip along the axis, two side lobes across it and
                // two rear lobes. lobeRadii below pairs with them index by index.
                Vector2[] lobes =
                {
                    centre,
                    centre + along * radius * 0.8f,
                    centre + across * radius * 0.85f - along * radius * 0.05f,
                    centre - across * radius * 0.85f - along * radius * 0.05f,
                    centre + across * radius * 0.5f - along * radius * 0.65f,
                    centre - across * radius * 0.5f - along * radius * 0.65f,
                };
                float[] lobeRadii = { radius * 0.72f, radius * 0.5f, radius * 0.55f, radius * 0.55f, radius * 0.42f, radius * 0.42f };
                Vector2 stemFrom = centre - along * radius * 0.7f;
                Vector2 stemTo = centre + along * radius * 0.85f;
                // The box reaches 2×radius from the centre, and that covers every lobe. The
                // farthest lobe edge is a side lobe, at about 0.85r + 0.55r = 1.4r.
                int x0 = Mathf.FloorToInt(cx - 2f * radius);
                int x1 = Mathf.CeilToInt(cx + 2f * radius);
                int z0 = Mathf.FloorToInt(cz - 2f * radius);
                int z1 = Mathf.CeilToInt(cz + 2f * radius);
                for (int z = z0; z <= z1; z++)
                {
                    for (int x = x0; x <= x1; x++)
                    {
                        var p = new Vector2(x, z);
                        // best becomes the smallest distance divided by that lobe's radius. It
                        // starts at 2, so a pixel that lies in no lobe stays above 1 and is
                        // skipped below.
                        float best = 2f;
                        for (int i = 0; i < lobes.Length; i++)
                        {
                            float d = Vector2.Distance(p, lobes[i]) / lobeRadii[i];
                            if (d < best) best = d;
                        }
                        if (best > 1f) continue;
                        // C# % keeps the sign of x, so the offset-and-modulo is needed. For x = -3
                        // and size = 64, -3 % 64 = -3, then 61 % 64 = 61. A leaf that crosses one
                        // edge carries on from the opposite edge.
                        int wx = (x % size + size) % size;
                        int wz = (z % size + size) % size;
                        // Pixels in the outer 16% of their nearest lobe get a flat 0.68, which
                        // draws a dark rim. Inside the rim the shade falls from 1 at a lobe centre
                        // to about 0.9.
                        float shade = best > 0.84f ? 0.68f : 1f - 0.12f * best;
                        // Adds a tilt across the leaf. A pixel one radius toward lower x gains
                        // +0.05, and one radius toward higher x loses 0.05.
                        shade += 0.1f * ((-(x - cx) - (z - cz)) / radius) * 0.5f;
                        // Projects the pixel onto the stem segment, clamped to its ends. Pixels
                        // within 1.1 pixels of the stem are brightened 1.2× to form a midrib.
                        float onStem = Mathf.Clamp01(Vector2.Dot(p - stemFrom, stemTo - stemFrom) / (stemTo - stemFrom).sqrMagnitude);
                        if (Vector2.Distance(p, stemFrom + (stemTo - stemFrom) * onStem) < 1.1f) shade *= 1.2f;
                        // v runs over 2 and 3, the two side lobes, so two veins run from the
                        // centre out to them.
                        for (int v = 2; v < 4; v++)
                        {
                            float onVein = Mathf.Clamp01(Vector2.Dot(p - centre, lobes[v] - centre) / (lobes[v] - centre).sqrMagnitude);
                            if (Vector2.Distance(p, centre + (lobes[v] - centre) * onVein) < 0.8f) shade *= 1.12f;
                        }
                        // The shade can rise above 1 here. For example 1.2 × 1.12 × 1.05 is about
                        // 1.41, so channel products can exceed 255 before they are handed to B.
                        pixels[wz * size + wx] = new Color32(B(tint.r * shade), B(tint.g * shade), B(tint.b * shade), 255);
                    }
                }
            }
            // The texture is created with a mip chain. Apply(true, true) rebuilds the mips from
            // level 0 and then drops the CPU-side copy.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix ivy" };
            tex.SetPixels32(pixels);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.Apply(true, true);
            return TextureLook.Sig<Texture2D>(tex, "IvyTex", size, dark, seed);
        }

        /// <summary>
        /// Scatters 150 round blossoms into a hanging cluster. depth is a random value raised to
        /// 0.75, which pushes values toward 1; a draw of 0.5 gives about 0.59. As depth goes from 0
        /// to 1, the row moves from 0.88h down to 0.04h and the half-width shrinks from 0.44w to
        /// 0.12w. Unity stores row 0 at the bottom, so the cluster is wide at the top and tapers
        /// downward, with more blossoms near the tip.
        /// </summary>
        private static Texture2D WisteriaTex(int w, int h, int seed)
        {
            var rng = new System.Random(seed);
            var pixels = new Color32[w * h];
            Color32[] blossoms =
            {
                new Color32(168, 122, 218, 255),
                new Color32(122, 74, 192, 255),
                new Color32(204, 178, 236, 255),
                new Color32(146, 100, 208, 255),
            };
            for (int n = 0; n < 150; n++)
            {
                float depth = Mathf.Pow((float)rng.NextDouble(), 0.75f);
                float spread = (0.44f - 0.32f * depth) * w;
                float cx = w * 0.5f + ((float)rng.NextDouble() * 2f - 1f) * spread;
                float cy = h * (0.88f - 0.84f * depth);
                float radius = 3.5f + 2.5f * (float)rng.NextDouble();
                Color32 tint = blossoms[rng.Next(blossoms.Length)];
                // The bounds are compared against floats, so a blossom's disc can run off the
                // texture. Those pixels are dropped by the check below.
                for (int y = Mathf.FloorToInt(cy - radius); y <= cy + radius; y++)
                {
                    for (int x = Mathf.FloorToInt(cx - radius); x <= cx + radius; x++)
                    {
                        if (x < 0 || y < 0 || x >= w || y >= h) continue;
                        float d = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) / radius;
                        if (d > 1f) continue;
                        // The outer quarter of each disc is darkened to 0.78 so overlapping
                        // blossoms stay distinct.
                        float shade = d > 0.75f ? 0.78f : 1f;
                        pixels[y * w + x] = new Color32(B(tint.r * shade), B(tint.g * shade), B(tint.b * shade), 255);
                    }
                }
            }
            // Draws a three-pixel-wide stalk from 0.86h to the top row. It is painted after the
            // blossoms, so it lies over them.
            for (int y = Mathf.RoundToInt(h * 0.86f); y < h; y++)
            {
                for (int x = w / 2 - 1; x <= w / 2 + 1; x++)
                {
                    pixels[y * w + x] = new Color32(80, 110, 50, 255);
                }
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix wisteria" };
            tex.SetPixels32(pixels);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// The hidden crocus object is built only on the first call. If model is a grass-mode
        /// prototype with an object, that object's renderer material is copied so the crocus is
        /// drawn with the same shader as the island's grass. Otherwise Cutout supplies the
        /// material. In both cases the main texture becomes CrocusTex and _Color is set to white.
        /// </summary>
        private DetailPrototype CrocusPrototype(DetailPrototype model)
        {
            if (_crocusProto == null)
            {
                // The object is inactive, so it never draws as a scene object itself. It only
                // serves as the terrain's template.
                _crocusProto = new GameObject("calvotix crocus 3");
                _crocusProto.SetActive(false);
                _crocusProto.transform.SetParent(transform, false);
                _crocusProto.AddComponent<MeshFilter>().sharedMesh = CrocusMesh(0.34f, 0.3f);
                Texture2D tex = CrocusTex(128);
                Material mat = null;
                if (model != null && model.renderMode == DetailRenderMode.Grass && model.prototype != null)
                {
                    Renderer renderer = model.prototype.GetComponent<Renderer>();
                    if (renderer == null) renderer = model.prototype.GetComponentInChildren<Renderer>();
                    // new Material makes a copy, so the name, texture and colour set below do not
                    // touch the grass material it came from.
                    if (renderer != null && renderer.sharedMaterial != null) mat = new Material(renderer.sharedMaterial);
                }
                if (mat == null) mat = Cutout(Shader.Find("Standard"), tex, "crocus", Color.white);
                mat.name = "calvotix crocus";
                mat.mainTexture = tex;
                if (mat.HasProperty("_Color")) mat.color = Color.white;
                _crocusProto.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
            // Each call returns a new DetailPrototype, but every one of them points at the same
            // cached object. Instances are scaled from 0.8 to 1.2 in both width and height.
            return new DetailPrototype
            {
                prototype = _crocusProto,
                usePrototypeMesh = true,
                renderMode = DetailRenderMode.Grass,
                minWidth = 0.8f,
                maxWidth = 1.2f,
                minHeight = 0.8f,
                maxHeight = 1.2f,
                noiseSpread = 0.3f,
                healthyColor = Color.white,
                dryColor = new Color(0.9f, 0.88f, 0.84f),
            };
        }

        /// <summary>
        /// Builds three upright quads at 0°, 60° and 120° around the Y axis. Each spans -w/2 to w/2
        /// and is h tall. Every quad is added twice with opposite winding so it shows from both
        /// sides even with back-face culling, giving 24 vertices and 36 indices.
        /// </summary>
        private static Mesh CrocusMesh(float w, float h)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();
            var tris = new List<int>();
            for (int n = 0; n < 3; n++)
            {
                float angle = n * Mathf.PI / 3f;
                Vector3 half = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (w * 0.5f);
                Vector3 up = Vector3.up * h;
                foreach (bool back in new[] { false, true })
                {
                    int start = verts.Count;
                    Vector3[] corners = { -half, -half + up, half + up, half };
                    Vector2[] cornerUvs = { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                    for (int i = 0; i < 4; i++)
                    {
                        verts.Add(corners[i]);
                        // Every normal points straight up, so the blades are lit like the flat
                        // ground under them rather than by their own facing.
                        normals.Add(Vector3.up);
                        uvs.Add(cornerUvs[i]);
                        // Vertex alpha copies uv.y, so it is 0 along the base and 1 along the top
                        // edge.
                        colors.Add(new Color(1f, 1f, 1f, cornerUvs[i].y));
                    }
                    if (!back)
                    {
                        tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
                        tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
                    }
                    else
                    {
                        tris.Add(start); tris.Add(start + 2); tris.Add(start + 1);
                        tris.Add(start); tris.Add(start + 3); tris.Add(start + 2);
                    }
                }
            }
            var mesh = new Mesh { name = "calvotix crocus" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Uses a fixed seed of 37. It draws 22 leaf strokes first, then four flowers over them,
        /// then gives every still-empty pixel a green colour with zero alpha. That way, filtering
        /// at cutout edges blends toward green rather than black.
        /// </summary>
        private static Texture2D CrocusTex(int size)
        {
            var pixels = new Color32[size * size];
            var rng = new System.Random(37);
            float width = size;
            float height = size;
            for (int n = 0; n < 22; n++)
            {
                // Leaf bases stay between 18% and 82% of the width. Each leaf has a lean of up to
                // ±0.35 pixels per row, a small quadratic bend, and a length of 55–97% of the
                // height.
                float x0 = width * (0.18f + 0.64f * (float)rng.NextDouble());
                float lean = ((float)rng.NextDouble() - 0.5f) * 0.7f;
                float bend = ((float)rng.NextDouble() - 0.5f) * 0.004f;
                float length = height * (0.55f + 0.42f * (float)rng.NextDouble());
                Color32 green = Color32.Lerp(new Color32(58, 96, (byte)40, 255), new Color32(108, 146, 66, 255), (float)rng.NextDouble());
                // Steps half a row at a time, so every row along the leaf is hit at least once.
                for (float y = 0f; y < length; y += 0.5f)
                {
                    float x = x0 + lean * y + bend * y * y;
                    float t = y / length;
                    int row = Mathf.RoundToInt(y);
                    // The leaf is three pixels wide up to 85% of its length and one pixel wide at
                    // the tip.
                    int half = t < 0.85f ? 1 : 0;
                    // At the base the colour is halfway to the dark green, and it reaches the
                    // leaf's own green at the tip.
                    Color32 col = Color32.Lerp(Color32.Lerp(green, new Color32((byte)34, 58, (byte)28, 255), 0.5f * (1f - t)), green, t);
                    for (int dx = -half; dx <= half; dx++)
                    {
                        int column = Mathf.RoundToInt(x) + dx;
                        if (column >= 0 && column < size && row < size)
                        {
                            // The centre pixel of a wide stretch is lightened 30% toward pale
                            // green to form a midrib.
                            pixels[row * size + column] = dx == 0 && half > 0 ? Color32.Lerp(col, new Color32(196, 214, 160, 255), 0.3f) : col;
                        }
                    }
                }
            }
            for (int n = 0; n < 4; n++)
            {
                float fx = width * (0.22f + 0.56f * (float)rng.NextDouble());
                float fy = height * (0.55f + 0.3f * (float)rng.NextDouble());
                // For size 128 the radius is between 10.2 and 13.4 pixels. The flower is 1.3×
                // taller than it is wide.
                float radius = size * (0.08f + 0.025f * (float)rng.NextDouble());
                // Draws a pale stem from row 0 up to the lower edge of the flower.
                for (int y = 0; y < fy - radius; y++)
                {
                    int x = Mathf.RoundToInt(fx);
                    if (x >= 0 && x < size) pixels[y * size + x] = new Color32(206, 210, 186, 255);
                }
                for (int y = Mathf.FloorToInt(fy - radius * 1.3f); y <= fy + radius * 1.3f; y++)
                {
                    for (int x = Mathf.FloorToInt(fx - radius); x <= fx + radius; x++)
                    {
                        if (x < 0 || y < 0 || x >= size || y >= size) continue;
                        float u = (x - fx) / radius;
                        float v = (y - fy) / (radius * 1.3f);
                        // |sin 3θ| repeats every 60°, so the outline gets six notches. Its radius
                        // swings between 0.75 and 1 of the ellipse.
                        float edge = 1f - 0.25f * Mathf.Abs(Mathf.Sin(Mathf.Atan2(v, u) * 3f));
                        // v above 0.95 is cut away, flattening the top of the flower.
                        if (u * u + v * v > edge * edge || v > 0.95f) continue;
                        // The petal colour shades from the darker purple at the bottom of the
                        // flower to the lighter one at the top. A strip near u = 0 is darkened
                        // below.
                        Color32 petal = Color32.Lerp(new Color32(146, 106, 182, 255), new Color32(204, 178, 224, 255), 0.5f + 0.5f * v);
                        if (Mathf.Abs(u) < 0.12f) petal = Color32.Lerp(petal, new Color32(110, 70, 146, 255), 0.5f);
                        pixels[y * size + x] = petal;
                    }
                }
                // side = -1, 0 and 1 give three stigma strands, each size/10 pixels long (12 for
                // size 128). They rise from 0.3 radius above the flower centre, and the outer two
                // fan out 0.2 pixels per row.
                for (int side = -1; side <= 1; side++)
                {
                    for (int i = 0; i < size / 10; i++)
                    {
                        int x = Mathf.RoundToInt(fx + side * (1.5f + i * 0.2f));
                        int y = Mathf.RoundToInt(fy + radius * 0.3f + i);
                        if (x >= 0 && y >= 0 && x < size && y < size) pixels[y * size + x] = new Color32(206, 70, 32, 255);
                    }
                }
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                if (pixels[i].a == 0) pixels[i] = new Color32(62, (byte)92, 46, 0);
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix crocus 3" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // The pixels are uploaded by CoverageMips, which writes every mip level.
            CoverageMips(tex, pixels, size, size, 0.5f);
            return TextureLook.Sig<Texture2D>(tex, "CrocusTex");
        }

        /// <summary>
        /// Writes the top level, then builds each smaller level by averaging 2×2 blocks weighted by
        /// alpha. It then scales that level's alpha so the share of pixels at or above cutoff
        /// matches the top level's share. Without this, cutout foliage would thin out in the small
        /// mips.
        /// </summary>
        private static void CoverageMips(Texture2D tex, Color32[] top, int w, int h, float cutoff)
        {
            Func<Color32[], float, float> coverage = (px, scale) =>
            {
                int covered = 0;
                // cutoff 0.5 gives a limit of 127. A pixel counts as covered once its scaled alpha
                // reaches that limit.
                byte limit = (byte)(cutoff * 255f);
                foreach (Color32 c in px)
                {
                    if (Mathf.Min(255f, c.a * scale) >= limit) covered++;
                }
                // Max(1, …) keeps an empty array from dividing by zero.
                return (float)covered / Mathf.Max(1, px.Length);
            };
            float target = coverage(top, 1f);
            tex.SetPixels32(top, 0);
            Color32[] prev = top;
            int pw = w;
            int ph = h;
            for (int mip = 1; mip < tex.mipmapCount; mip++)
            {
                int mw = Mathf.Max(1, pw / 2);
                int mh = Mathf.Max(1, ph / 2);
                var next = new Color32[mw * mh];
                for (int y = 0; y < mh; y++)
                {
                    for (int x = 0; x < mw; x++)
                    {
                        float r = 0f, g = 0f, b = 0f, weight = 0f;
                        for (int dy = 0; dy < 2; dy++)
                        {
                            for (int dx = 0; dx < 2; dx++)
                            {
                                // The clamps cover odd sizes and levels that are already one pixel
                                // wide or tall. With pw = 1, sx stays 0, so the one column is read
                                // twice.
                                int sx = Mathf.Min(pw - 1, x * 2 + dx);
                                int sy = Mathf.Min(ph - 1, y * 2 + dy);
                                Color32 c = prev[sy * pw + sx];
                                // Colour is weighted by alpha, so transparent texels do not pull
                                // the average toward their colour. For a block of two opaque and
                                // two clear texels, weight is 2, the colour is the mean of the
                                // opaque pair, and alpha is 2/4 × 255 = 127.5.
                                float alpha = c.a / 255f;
                                r += c.r * alpha;
                                g += c.g * alpha;
                                b += c.b * alpha;
                                weight += alpha;
                            }
                        }
                        next[y * mw + x] = weight > 0f
                            ? new Color32(B(r / weight), B(g / weight), B(b / weight), B(weight / 4f * 255f))
                            : new Color32(70, 100, 50, 0);
                    }
                }
                // A binary search over scales from 1 to 8. Coverage only grows with the scale.
                // After 14 halvings the interval is about 7/16384 wide, and hi is the smallest
                // scale found that reaches the target, or 8 if none does.
                float lo = 1f;
                float hi = 8f;
                for (int step = 0; step < 14; step++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (coverage(next, mid) < target) lo = mid;
                    else hi = mid;
                }
                for (int i = 0; i < next.Length; i++)
                {
                    // The scaled alpha stays in next. The following level is therefore averaged
                    // from alphas that have already been boosted.
                    next[i].a = B(next[i].a * hi);
                }
                tex.SetPixels32(next, mip);
                prev = next;
                pw = mw;
                ph = mh;
            }
            // Passing false keeps Unity from regenerating the mips over the hand-built levels, and
            // the texture stays readable.
            tex.Apply(false, false);
        }

        /// <summary>
        /// Returns segments as {x1, y1, x2, y2}. The list starts with the NewFences entries and
        /// then adds every edge of each TobaccoFields polygon. Edge i runs from corner i to corner
        /// i+1, wrapping round. TobaccoGates holds one (x, y) pair per field, at indices 2f and
        /// 2f+1.
        /// </summary>
        private static List<float[]> FenceLines()
        {
            var lines = new List<float[]>(NewFences);
            for (int f = 0; f < TobaccoFields.Length; f++)
            {
                Vector2[] field = TobaccoFields[f];
                var gate = new Vector2(TobaccoGates[2 * f], TobaccoGates[2 * f + 1]);
                int gateSide = 0;
                float nearest = float.MaxValue;
                Vector2 gateAt = field[0];
                // Finds the nearest point on each edge by a clamped projection. Because the test
                // is strict, a tie keeps the earlier edge.
                for (int i = 0; i < field.Length; i++)
                {
                    Vector2 a = field[i];
                    Vector2 ab = field[(i + 1) % field.Length] - a;
                    float t = Mathf.Clamp01(Vector2.Dot(gate - a, ab) / ab.sqrMagnitude);
                    Vector2 onSide = a + ab * t;
                    float d = Vector2.Distance(onSide, gate);
                    if (d < nearest)
                    {
                        nearest = d;
                        gateSide = i;
                        gateAt = onSide;
                    }
                }
                for (int i = 0; i < field.Length; i++)
                {
                    Vector2 a = field[i];
                    Vector2 b = field[(i + 1) % field.Length];
                    if (i != gateSide)
                    {
                        lines.Add(new[] { a.x, a.y, b.x, b.y });
                        continue;
                    }
                    Vector2 dir = (b - a).normalized;
                    float length = Vector2.Distance(a, b);
                    // mid is the distance along the edge to the gate's foot. The gap is 2.6 long
                    // (mid ± 1.3), and the clamp keeps at least 0.5 of fence at each end. On a
                    // 10-long edge with the foot at 0.4, mid becomes 1.8, the gap runs from 0.5 to
                    // 3.1, and the pieces are 0–0.5 and 3.1–10.
                    float mid = Mathf.Clamp(Vector2.Dot(gateAt - a, dir), 1.8f, length - 1.3f - 0.5f);
                    Vector2 gapFrom = a + dir * (mid - 1.3f);
                    Vector2 gapTo = a + dir * (mid + 1.3f);
                    lines.Add(new[] { a.x, a.y, gapFrom.x, gapFrom.y });
                    lines.Add(new[] { gapTo.x, gapTo.y, b.x, b.y });
                }
            }
            return lines;
        }

        /// <summary>
        /// Registers the settings read by the ground code. The grass reach setting is limited to
        /// 80–1000 and defaults to 400.
        /// </summary>
        private void BindGrounds()
        {
            _road = Config.Bind("Grounds", "Road to the village", true, "Lanes painted into the island's ground, in memory: sand down by the beach and the village, gravel wheel-tracks with grass between them up on the hump and round the fields. From the front door up the hump, round the fields to the village, with a lane between the fields, one north between the far fields and one to the shore; and Edric's lanes west to the tobacco fields, past the fig orchard to the banana grove, past the farmyard, and from the north lane to the village green.");
            _vineyard = Config.Bind("Grounds", "Vineyard", true, "Rows of vines on timber posts and wires either side of the road up the hump, the ground under them worked soil.");
            _fences = Config.Bind("Grounds", "Fences round the fields", true, "The open ends of the island's fields closed with copies of its own fence pieces (Edric's orange lines).");
            _grassReach = Config.Bind("Grounds", "Grass and crocus draw distance (m)", 400f, new ConfigDescription("How far the island's grass and the saffron crocus are drawn while you are on Saffron (16 Oct: the game's own is 250 m; the old setting lowered it). Never set below the game's own; it goes back as you sail away. Higher costs a little speed.", new AcceptableValueRange<float>(80f, 1000f)));
        }

        /// <summary>
        /// Runs at most once every two seconds of game time. Near the island, it raises every
        /// terrain under _root's parent to the larger of the setting and the distance first read
        /// from _terr. When the camera leaves, it puts that first-read distance back on every
        /// terrain and sets _grassWas to -1, so the next approach reads it afresh.
        /// </summary>
        private void GrassReach()
        {
            if (_terr == null || Time.time < _grassTick) return;
            _grassTick = Time.time + 2f;
            Camera cam = Camera.main;
            if (cam == null) return;
            // The terrain list is looked up only once, including inactive ones. If _root or its
            // parent is missing, _terrs stays null, _terr is used alone, and the lookup is tried
            // again on the next tick.
            if (_terrs == null && _root != null && _root.parent != null)
            {
                _terrs = _root.parent.GetComponentsInChildren<Terrain>(true);
                if (_terrs.Length == 0) _terrs = new[] { _terr };
            }
            Terrain[] terrains = _terrs ?? new[] { _terr };
            // Being near means the main camera is within 700 of _root.
            bool near = _root != null && Vector3.Distance(cam.transform.position, _root.position) < 700f;
            float reach = _grassReach.Value;
            if (near)
            {
                if (_grassWas < 0f) _grassWas = _terr.detailObjectDistance;
                reach = Mathf.Max(reach, _grassWas);
                foreach (Terrain t in terrains)
                {
                    // A terrain is written only if it differs by more than 0.5, so unchanged
                    // terrains are not set on every tick.
                    if (t != null && Mathf.Abs(t.detailObjectDistance - reach) > 0.5f) t.detailObjectDistance = reach;
                }
                // Details of each terrain are logged the first time the reach is applied.
                if (!_grassNoted)
                {
                    _grassNoted = true;
                    var notes = new StringBuilder();
                    foreach (Terrain t in terrains)
                    {
                        if (t == null) continue;
                        notes.Append(" '" + t.name + "' (active " + t.isActiveAndEnabled.ToString()
                            + ", detail distance now " + t.detailObjectDistance.ToString("F0")
                            + " m, density " + t.detailObjectDensity.ToString("F2")
                            + ", tree distance " + t.treeDistance.ToString("F0")
                            + ", draw " + t.drawTreesAndFoliage.ToString()
                            + ", " + t.terrainData.detailPrototypes.Length.ToString() + " detail kinds, "
                            + Vector3.Distance(cam.transform.position, t.transform.position).ToString("F0")
                            + " m from the camera '" + cam.name + "')");
                    }
                    Logger.LogInfo("CalvoTix: grass reach " + reach.ToString() + " m asked of " + terrains.Length.ToString()
                        + " terrain(s) under the island (was " + _grassWas.ToString("F0") + "):" + notes.ToString() + ".");
                }
            }
            else if (_grassWas >= 0f)
            {
                foreach (Terrain t in terrains)
                {
                    if (t != null) t.detailObjectDistance = _grassWas;
                }
                _grassWas = -1f;
            }
        }

        /// <summary>
        /// Turns a lattice point into a value from 0 to 1 inclusive, taken from the low 16 bits.
        /// int multiplication wraps on overflow in C#'s default unchecked context, and &gt;&gt; on
        /// an int keeps the sign.
        /// </summary>
        private static float Hash(int x, int z)
        {
            int h = x * 374761393 + z * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 65535) / 65535f;
        }

        /// <summary>
        /// Value noise: hashes the four corners of the cell around (x, z) and blends them with
        /// smoothstep-eased bilinear weights. The result stays within 0 to 1 and is continuous
        /// across cell borders. FloorToInt handles negative inputs; with x = -5 and cell = 10, fx
        /// is -0.5, ix is -1 and tx is 0.5.
        /// </summary>
        private static float Noise(float x, float z, float cell)
        {
            float fx = x / cell;
            float fz = z / cell;
            int ix = Mathf.FloorToInt(fx);
            int iz = Mathf.FloorToInt(fz);
            float tx = fx - ix;
            float tz = fz - iz;
            tx = tx * tx * (3f - 2f * tx);
            tz = tz * tz * (3f - 2f * tz);
            return Mathf.Lerp(Mathf.Lerp(Hash(ix, iz), Hash(ix + 1, iz), tx), Mathf.Lerp(Hash(ix, iz + 1), Hash(ix + 1, iz + 1), tx), tz);
        }

        /// <summary>
        /// Smoothstep between a and b. It returns 0 at or below a, 1 at or above b, and 0.5
        /// halfway, for example a = 0, b = 10, v = 5.
        /// </summary>
        private static float Smooth(float a, float b, float v)
        {
            float t = Mathf.Clamp01((v - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Returns the index of the island terrain layer called name. An existing layer is reused,
        /// so repeated calls add no duplicates, and picture runs only when a new layer is made.
        /// After appending, it checks that alphamapLayers grew by exactly one. It returns -1 if
        /// that check fails or any exception is thrown.
        /// </summary>
        private int GroundPaint(string name, Func<Texture2D> picture, float tile)
        {
            TerrainData data = _terr.terrainData;
            TerrainLayer[] layers = data.terrainLayers ?? new TerrainLayer[0];
            // Only the first alphamapLayers entries are searched, so only layers the terrain
            // actually paints with are matched.
            for (int i = 0; i < layers.Length && i < data.alphamapLayers; i++)
            {
                if (layers[i] != null && layers[i].name == name) return i;
            }
            try
            {
                var layer = new TerrainLayer
                {
                    name = name,
                    diffuseTexture = picture(),
                    tileSize = new Vector2(tile, tile),
                    tileOffset = Vector2.zero,
                    specular = Color.black,
                    metallic = 0f,
                    smoothness = 0.04f,
                };
                var list = new List<TerrainLayer>(layers);
                list.Add(layer);
                int before = data.alphamapLayers;
                data.terrainLayers = list.ToArray();
                if (data.alphamapLayers != before + 1)
                {
                    Logger.LogWarning("CalvoTix: adding the paint '" + name + "' to the island's ground gave " + data.alphamapLayers.ToString() + " layers, not " + (before + 1).ToString() + " - not used.");
                    return -1;
                }
                // Flush sends the changed layer set to the terrain's rendering.
                _terr.Flush();
                return data.alphamapLayers - 1;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: could not add the paint '" + name + "' to the island's ground - " + ex.Message + ".");
                return -1;
            }
        }

        /// <summary>
        /// Each index is looked up only while it is still negative. Once found it is kept, and a -1
        /// from a failed attempt is retried on the next call. tileSize 1.5 makes the gravel picture
        /// repeat every 1.5 world units.
        /// </summary>
        private void RoadPaints()
        {
            if (_sandLayer < 0) _sandLayer = FindPaint(new[] { "sand" });
            if (_gravelLayer < 0) _gravelLayer = GroundPaint("calvotix gravel", () => GravelTex(256, 71), 1.5f);
        }
    }
}
