/*
 * Draws the plugin's textures in code and runs its start-up. Each texture method fills a Color32
 * array pixel by pixel, with row 0 at the bottom, and uploads it into a mip-mapped, clamped,
 * bilinear RGBA32 Texture2D; five of the eight pass the result through AlveLia.TextureLook.Sig
 * before returning it. The random generators use fixed seeds, so the same arguments give the same
 * image on every run. Awake binds the config entries, hands the rest of the binding to the Bind
 * helpers, and fits the Harmony patches, the dock hold and the foods, logging any failure without
 * stopping. It then subscribes change handlers that clear _built and zero _nextTry.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // -- Textures: everything we draw, ourselves, in code. --

        static Texture2D BananaHeartTex(int w, int h)
        {
            // Every element starts as the default Color32 (0,0,0,0), which is fully transparent.
            // Any pixel a loop skips with continue therefore stays see-through, and that is how
            // every texture in this file cuts its outline.
            var px = new Color32[w * h];
            float cx = w * 0.5f;
            // The heart: a narrow blade that swells to a maroon bulge at its base.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float t = (float)y / h;                  // 0 tip .. 1 base (v=0 is the bottom row)
                // The half width grows as a sine of t^0.6, so it widens quickly near row 0 and
                // then levels off. Above t = 0.85 it is scaled down to 0.3 at the last row. For w
                // = 64: at t = 0.5 the half width is 29.44·sin(0.66·π/2) ≈ 25.4 px; at t = 0.9 the
                // factor is 0.1/0.15 + 0.3 ≈ 0.97, giving ≈ 28.3 px.
                float ht = w * 0.46f * Mathf.Sin(Mathf.Pow(t, 0.6f) * Mathf.PI * 0.5f) * (t > 0.85f ? (1f - t) / 0.15f + 0.3f : 1f);
                float d = x - cx;
                if (Mathf.Abs(d) > ht) continue;
                // Max(1, ht) keeps the division finite where ht is near zero. On row 0 ht is 0, so
                // only a pixel with d exactly 0 passes the test above, and it gets u = 1.
                float u = 1f - Mathf.Abs(d) / Mathf.Max(1f, ht);   // 1 at the spine
                // The colour runs from the darker value at the rim (u = 0) to the lighter one on
                // the spine (u = 1). The herringbone step after it darkens every ninth row, offset
                // by one row per two pixels out from the spine. Because it uses |d|, the lines
                // tilt the same way on both sides, which makes chevrons.
                Color32 c = Color32.Lerp(new Color32(74, 30, 66, 255), new Color32(132, 58, 110, 255), u);
                // A faint herringbone of deeper lines across the blade.
                if ((y + (int)(Mathf.Abs(d) * 0.5f)) % 9 == 0) c = Color32.Lerp(c, new Color32((byte)40, 18, 36, 255), 0.6f);
                px[y * w + x] = c;
            }
            // The texture is made with mipmaps. Apply(true, true) builds them and drops the
            // CPU-side copy, so the pixels cannot be read back or edited after this call.
            var tx = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix banana heart" };
            tx.SetPixels32(px); tx.wrapMode = TextureWrapMode.Clamp; tx.filterMode = FilterMode.Bilinear; tx.Apply(true, true);
            return tx;
        }

        static Texture2D BananaBladeTex(int w, int h)
        {
            var px = new Color32[w * h];
            // With a fixed seed the five notches land at the same rows, sides and depths every
            // time.
            var rnd = new System.Random(91);
            float cx = w * 0.5f;
            // Notches cut from the rim at random heights.
            List<float[]> notches = new List<float[]>();
            // Each notch holds three values: the row it sits at (0..h), the side it cuts (-1 left,
            // +1 right), and its depth, between 0.12 and 0.40 of w.
            for (int i = 0; i < 5; i++) notches.Add(new float[] { (float)rnd.NextDouble() * h, rnd.NextDouble() < 0.5 ? -1f : 1f, w * (0.12f + 0.28f * (float)rnd.NextDouble()) });
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float d = x - cx;
                // The half width does not depend on y, so the blade is a straight strip the full
                // height of the texture. Only the notches break its edge.
                float ht = w * 0.48f;
                if (Mathf.Abs(d) > ht) continue;
                // The notches.
                bool cut = false;
                // A notch removes up to three rows (|y − row| < 1.5) on its own side, wherever
                // d·side exceeds ht − depth. For w = 32, ht is 15.36; a depth of 6.4 px cuts the
                // pixels with d·side above 8.96, which is the outer 6.4 px on that side.
                foreach (float[] n in notches)
                    if (Mathf.Abs(y - n[0]) < 1.5f && d * n[1] > ht - n[2]) { cut = true; break; }
                if (cut) continue;
                // Darker toward the rim.
                float lift = 1f - 0.14f * Mathf.Abs(d) / ht;
                // And the fibres: shifting light across them.
                if ((y + (int)(Mathf.Abs(d) * 0.6f)) % 7 == 0) lift *= 0.93f;
                // Pixels within 1.5 of the centre take the paler colour, which draws a midrib
                // about three pixels wide. The lift set above then darkens every colour by up to
                // 14% toward the rim.
                Color32 c = Mathf.Abs(d) < 1.5f ? new Color32(172, 190, (byte)92, 255) : new Color32(76, 138, 50, 255);
                px[y * w + x] = new Color32(B(c.r * lift), B(c.g * lift), B(c.b * lift), 255);
            }
            var tx = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix banana blade" };
            tx.SetPixels32(px); tx.wrapMode = TextureWrapMode.Clamp; tx.filterMode = FilterMode.Bilinear; tx.Apply(true, true);
            return (Texture2D)AlveLia.TextureLook.Sig(tx, "BananaBladeTex");
        }

        static Texture2D TobaccoLeafTex(int w, int h)
        {
            var px = new Color32[w * h];
            float cx = w * 0.5f;
            // The leaf: ovate, with one midrib and the side veins at an angle.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float t = (float)y / h;
                // sin(t·π) is zero at the bottom and top rows and widest at mid-height. Below t =
                // 0.15 a factor of 0.5 + t/0.3 narrows the stalk end further, and it reaches 1
                // exactly at 0.15, so there is no step. For w = 64 at t = 0.1: 30.08 · 0.309 ·
                // 0.833 ≈ 7.7 px.
                float ht = w * 0.47f * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI) * (t < 0.15f ? 0.5f + t / 0.3f : 1f);
                float d = x - cx;
                if (Mathf.Abs(d) > ht) continue;
                float lift = 1f - 0.1f * Mathf.Abs(d) / Mathf.Max(1f, ht);
                // The colour is blended by height alone, from the darker green at the bottom row
                // toward the lighter green at the top.
                Color32 c = Color32.Lerp(new Color32(80, 132, 48, 255), new Color32(146, 178, 70, 255), t);
                // The midrib (|d| < 1.2) and the side veins are brightened by 15%. A vein falls
                // where the integer part of |d|·0.8 + y·0.5 is a multiple of 9; this slants the
                // veins and mirrors them about the midrib.
                if (Mathf.Abs(d) < 1.2f || (int)(Mathf.Abs(d) * 0.8f + y * 0.5f) % 9 == 0) lift *= 1.15f;
                px[y * w + x] = new Color32(B(c.r * lift), B(c.g * lift), B(c.b * lift), 255);
            }
            var tx = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix tobacco leaf" };
            tx.SetPixels32(px); tx.wrapMode = TextureWrapMode.Clamp; tx.filterMode = FilterMode.Bilinear; tx.Apply(true, true);
            return (Texture2D)AlveLia.TextureLook.Sig(tx, "TobaccoLeafTex");
        }

        static Texture2D PalmateLeafTex(int size, Color32 dark, Color32 light, int leaflets)
        {
            var px = new Color32[size * size];
            Vector2 c = new Vector2(size * 0.5f, size * 0.06f);    // base of the leaf, by the bottom
            // The leaflets are k = −half..half, giving 2·half + 1 of them. An odd count is drawn
            // exactly, while an even count gives one more: for example, 6 and 7 both draw 7.
            int half = leaflets / 2;
            // With 7 leaflets (more than 5), the axes lie at 0, ±26, ±52 and ±78 degrees. With 5,
            // they lie at 0, ±38 and ±76.
            float span = leaflets > 5 ? 26f : 38f;                // degrees between neighbouring leaflets
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                Vector2 d = new Vector2(x, y) - c;
                float r = d.magnitude;
                if (r < 1f || d.y < -2f) continue;                // only the fan above its base - never below it
                // The arguments are swapped (x, y) so that the angle is measured from +y, which is
                // up because row 0 is the bottom. This lets it be compared directly with the
                // leaflet angles k·span.
                float ang = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg; // 0 straight up, + to the right
                bool inLeaf = false; float shade = 1f;
                // The loop stops at the first leaflet that contains the pixel. Where leaflets
                // overlap, the lower k, the one further left, decides the shade.
                for (int k = -half; k <= half && !inLeaf; k++)
                {
                    float ka = k * span;
                    // The reach drops by 0.1·size per step from the middle leaflet. For k = 0 it
                    // is 0.9·size; for k = ±3 it is 0.6·size.
                    float reach = size * (0.9f - 0.1f * Mathf.Abs(k));     // the middle leaflets reach further
                    float off = Mathf.DeltaAngle(ang, ka);
                    float f = r / reach;
                    if (f > 1f || f < 0.04f) continue;
                    // Half width along the leaflet: a lens, with a rib (the leaflet's midrib).
                    float halfw = size * 0.055f * Mathf.Sin(Mathf.Clamp01(f) * Mathf.PI) * (f < 0.2f ? 0.4f + 3f * f : 1f);
                    // gap is the pixel's perpendicular distance from the leaflet's axis line,
                    // |sin(off)|·r. halfw, computed above, is a lens: zero at both ends, with its
                    // base end narrowed further below f = 0.2.
                    float gap = Mathf.Abs(Mathf.Sin(off * Mathf.Deg2Rad) * r);
                    // f·reach equals r, so the wave of the edge depends only on distance from the
                    // base. The bulges of neighbouring leaflets therefore sit at the same radii.
                    float wobble = 1f + 0.18f * Mathf.Sin(f * reach * 0.9f);   // the waved edge
                    if (gap <= halfw * wobble)
                    {
                        inLeaf = true;
                        shade = 1f - 0.25f * gap / Mathf.Max(0.5f, halfw);     // darker toward the edge
                        if (gap < 0.9f) shade *= 1.25f;                         // highlighted midrib
                        shade *= 0.85f + 0.3f * f;                          // darker towards the base
                    }
                }
                if (!inLeaf) continue;
                // The base colour goes from dark at the leaf's base to light at a distance of one
                // full texture size from it. The per-leaflet shade is applied on top of this.
                Color32 col = Color32.Lerp(dark, light, Mathf.Clamp01(r / size));
                px[y * size + x] = new Color32(B(col.r * shade), B(col.g * shade), B(col.b * shade), 255);
            }
            var tx = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix palmate leaf" };
            tx.SetPixels32(px); tx.wrapMode = TextureWrapMode.Clamp; tx.filterMode = FilterMode.Bilinear; tx.Apply(true, true);
            return (Texture2D)AlveLia.TextureLook.Sig(tx, "PalmateLeafTex", size, dark);
        }

        static Texture2D BudTex(int size, Color32 col, Color32 dark, Color32 frost, Color32 hair)
        {
            var px = new Color32[size * size];
            // One generator feeds the outline, the per-pixel frost and the hairs in that order.
            // Changing size changes how many frost draws are made, and with them where the hairs
            // fall.
            var rnd = new System.Random(89);
            Vector2 c = new Vector2(size * 0.5f, size * 0.5f);
            // An irregular bud: its outline wanders with angle; a few hairs lie over it; and
            // frost flecks it.
            float[] reach = new float[12];
            // There are twelve outline radii, one for every 30 degrees, each 0.78 to 0.98 of the
            // half size.
            for (int i = 0; i < 12; i++) reach[i] = 0.78f + 0.2f * (float)rnd.NextDouble();
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                Vector2 d = new Vector2(x, y) - c;
                float rr = d.magnitude / (size * 0.5f);
                // Atan2 ranges over (−π, π], and this maps it onto 0..12 sector units.
                float ang = (Mathf.Atan2(d.y, d.x) + Mathf.PI) / (Mathf.PI * 2f) * 12f;
                // The % 12 folds the one case ang = 12 back to sector 0. bi wraps 11 round to 0,
                // so the outline closes on itself.
                int ai = Mathf.FloorToInt(ang) % 12, bi = (ai + 1) % 12;
                float limit = Mathf.Lerp(reach[ai], reach[bi], ang - Mathf.Floor(ang));
                if (rr > limit) continue;
                // k is 0 at the centre and 1 on the wandering rim. Because k is squared, darkening
                // gathers near the edge: at k = 0.5 the blend is 0.225, and at k = 1 it is 0.9.
                float k = rr / limit;
                Color32 col2 = Color32.Lerp(col, dark, k * k * 0.9f);
                // Darker streaks, and flecks of frost.
                if ((x * 7 + y * 13) % 11 < 2) col2 = Color32.Lerp(col2, dark, 0.5f);
                // Roughly one pixel in six is pulled 70% toward the frost colour. The pattern is
                // fixed for a given size, since the draws follow pixel order.
                if (rnd.NextDouble() < 0.16) col2 = Color32.Lerp(col2, frost, 0.7f);
                px[y * size + x] = col2;
            }
            // A few hairs over the top of it.
            for (int i = 0; i < 10; i++)
            {
                // Each hair starts at a random angle, up to 0.12·size out from the centre. It
                // steps outward along that same angle for size/6 pixels.
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float len = size * (0.12f) * (float)rnd.NextDouble();
                Vector2 start = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * len;
                for (int s = 0; s < size / 6; s++)
                {
                    int x = Mathf.RoundToInt(start.x + Mathf.Cos(a) * s), y = Mathf.RoundToInt(start.y + Mathf.Sin(a) * s);
                    // A hair stops at the texture's border or at the first transparent pixel. The
                    // alpha test depends on the bud having been filled before the hairs are drawn.
                    if (x < 0 || y < 0 || x >= size || y >= size || px[y * size + x].a == 0) break;
                    px[y * size + x] = hair;
                }
            }
            var tx = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix bud" };
            tx.SetPixels32(px); tx.wrapMode = TextureWrapMode.Clamp; tx.filterMode = FilterMode.Bilinear; tx.Apply(true, true);
            return (Texture2D)AlveLia.TextureLook.Sig(tx, "BudTex", size, col);
        }

        // A cola (pointed bud) tapering to its point at the top, with leaves among its buds.
        static Texture2D ColaTex(int w, int h, Color32 deep, Color32 mid, Color32 pale, Color32 green, bool hairs)
        {
            var px = new Color32[w * h];
            // As with the other generators, the fixed seed fixes the leaf strokes and the hair
            // tint.
            var rnd = new System.Random(97);
            float cx = w * 0.5f;
            // Half width by height: swelling from the base, tapering to a point at the top.
            System.Func<float, float> half = v =>
                w * 0.46f * Mathf.Sin(Mathf.Pow(Mathf.Clamp01(v), 0.7f) * Mathf.PI) * (v < 0.08f ? v / 0.08f : 1f);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float t = (float)y / h;
                // Because of the 0.7 power, the widest point sits at v = 0.5^(1/0.7) ≈ 0.37 of the
                // height. The width narrows to zero at the top row; below v = 0.08 it is also
                // ramped from zero, so the base ends in a point.
                float ht = half(t);
                float d = x - cx;
                if (Mathf.Abs(d) > ht) continue;
                float lift = 1f - Mathf.Abs(d) / Mathf.Max(1f, ht);
                // The colour is the deep one at the rim and reaches mid once lift is 1/1.3 ≈ 0.77
                // or more. This makes the centre band flat mid.
                Color32 col = Color32.Lerp(deep, mid, Mathf.Clamp01(lift * 1.3f));
                // The bottom 18% of the height fades from green into the head colour.
                if (t < 0.18f) col = Color32.Lerp(green, col, t / 0.18f);
                px[y * w + x] = col;
            }
            // Leaves: small leaflets scattered over the head.
            for (int i = 0; i < 260; i++)
            {
                // Leaf strokes begin between 0.1 and 0.98 of the height. A start where the half
                // width is under 2 px is skipped.
                float y = 0.1f + 0.88f * (float)rnd.NextDouble();       // a share of the height
                float ht = half(y);
                if (ht < 2f) continue;
                float x0 = cx + ((float)rnd.NextDouble() * 2f - 1f) * ht * 0.95f;
                float row = y * h;
                // dx is the start's offset as a share of the half width (−1..1). Each stroke
                // therefore leans outward, more steeply the nearer it starts to the rim.
                float dx = (x0 - cx) / Mathf.Max(1f, ht);
                // Next(4) gives 0..3, so a stroke is 3 to 6 pixels long.
                int len = 3 + rnd.Next(4);
                Color32 lc = Color32.Lerp(mid, pale, 0.4f + 0.6f * (float)rnd.NextDouble());
                for (int s = 0; s < len; s++)
                {
                    int x = Mathf.RoundToInt(x0 + dx * s * 0.6f), y2 = Mathf.RoundToInt(row + s);
                    // A stroke climbs one row per step. It stops when it leaves the texture or
                    // strays more than 1 px outside the outline at its new row.
                    if (x < 0 || y2 < 0 || x >= w || y2 >= h || Mathf.Abs(x - cx) > half((float)y2 / h) + 1f) break;
                    px[y2 * w + x] = lc;
                    // The first pixel of each stroke is drawn two pixels wide.
                    if (s == 0 && x + 1 < w) px[y2 * w + x + 1] = lc;
                }
            }
            // When hairs is set, about 6% of the opaque pixels are pulled halfway to a tan colour.
            // The alpha test leaves the background untouched.
            if (hairs)
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 0 && rnd.NextDouble() < 0.06)
                        px[y * w + x] = Color32.Lerp(px[y * w + x], new Color32(196, 150, 110, 255), 0.5f);
            var tx = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix tobacco head" };
            tx.SetPixels32(px); tx.wrapMode = TextureWrapMode.Clamp; tx.filterMode = FilterMode.Bilinear; tx.Apply(true, true);
            return tx;
        }

        static Texture2D FlowerHeadTex(int size, Color32 col)
        {
            var px = new Color32[size * size];
            var rnd = new System.Random(91);
            // A cluster of overlapping discs.
            Vector2 c = new Vector2(size * 0.5f, size * 0.55f);
            for (int i = 0; i < 11; i++)
            {
                Vector2 p = c + new Vector2(((float)rnd.NextDouble() - 0.5f) * size * 0.7f, ((float)rnd.NextDouble() - 0.5f) * size * 0.6f);
                float r = size * (0.12f);
                // The loop runs over the disc's bounding box only, clipped to the texture. Later
                // discs overwrite earlier ones where they overlap.
                for (int y = Mathf.FloorToInt(p.y - r); y <= p.y + r; y++) for (int x = Mathf.FloorToInt(p.x - r); x <= p.x + r; x++)
                {
                    if (x < 0 || y < 0 || x >= size || y >= size) continue;
                    float d = Vector2.Distance(new Vector2(x, y), p) / r;
                    if (d > 1) continue;
                    // Pixels within 0.3 of the radius form a darker core: red and blue are scaled
                    // by 0.8, green by 0.6. For size 32 the radius is 3.84 px, so the core is
                    // about 1.15 px.
                    px[y * size + x] = d < 0.3f ? new Color32(B(col.r * 0.8f), B(col.g * 0.6f), B(col.b * 0.8f), 255) : col;
                }
            }
            var tx = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix flower head" };
            tx.SetPixels32(px); tx.wrapMode = TextureWrapMode.Clamp; tx.filterMode = FilterMode.Bilinear; tx.Apply(true, true);
            return (Texture2D)AlveLia.TextureLook.Sig(tx, "FlowerHeadTex", size, col);
        }

        static Texture2D FruitTex(int size, Color32 col, Color32 dark)
        {
            var px = new Color32[size * size];
            float cx = size * 0.5f, r = size * 0.46f;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = x - cx, dy = y - cx;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / r;
                if (d > 1) continue;
                // Light rises toward up-left (negative dx, positive dy) and falls off a little
                // with distance from the centre. At the upper-left rim it is 1 + 0.354 − 0.15 ≈
                // 1.20; at the lower-right rim it is 1 − 0.354 − 0.15 ≈ 0.50; at the centre it is
                // 1.
                float light = 1f + 0.25f * ((-dx + dy) / r) - 0.15f * d;  // light top-left
                // The outer fifth of the radius takes the dark colour, which gives the fruit a
                // rim.
                Color32 c = d > 0.8f ? dark : col;
                px[y * size + x] = new Color32(B(c.r * light), B(c.g * light), B(c.b * light), 255);
            }
            var tx = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix fruit" };
            tx.SetPixels32(px); tx.wrapMode = TextureWrapMode.Clamp; tx.filterMode = FilterMode.Bilinear; tx.Apply(true, true);
            return tx;
        }

        // -- Plugin lifecycle. --

        void Awake()
        {
            StartOasisPart();
            // BepInEx stores each entry under its section and key. Renaming either one leaves
            // players' saved values behind and starts them from the default.
            _enabled = Config.Bind("General", "Enabled", true,
                "Master switch for everything Merchant Landholdings does while you play - not only the outpost on Saffron Island. Off: nothing more of it is built or run - no outpost, farms, houses, barns, gardens, sawmills, tree planters or their books and managers' work (the outpost is taken down at once; the rest stops and is gone after a restart). The new foods' item numbers and the save entries of the houses are still kept, so your saves stay whole. Restart the game after changing it.");
            AlveLia.IndoorWeather.Ensure(base.gameObject, s => Logger.LogInfo("Sailwind Farming: " + s));
            // The game's own glass in our houses' windows.
            var glassChoice = Config.Bind("General", "Window glass", "old ankh",
                new ConfigDescription("The glass in our houses' windows: old ankh = the game's own crinkled Tavern glass, as the Old Ankh cliff home has (blue-grey, little seen through it); clearer = the game's clearer crinkled glass (the big dhow's cabin panes); plain = our own pale blue glass. Takes effect when the game is next started.",
                    new AcceptableValueList<string>("old ankh", "clearer", "plain")));
            // Plain passes null. Clearer and old ankh each pass the name of one of the game's
            // glass materials. Want is called before Ensure.
            AlveLia.GameGlass.Want(glassChoice.Value == "plain" ? null
                : glassChoice.Value == "clearer" ? "glass window transparent cleaner" : "glass window transparent");
            AlveLia.GameGlass.Ensure(base.gameObject, s => Logger.LogInfo("Sailwind Farming: " + s));
            AlveLia.TextureLook.Start(AlveLia.TextureLook.Bind(Config), base.gameObject,
                s => Logger.LogInfo("Sailwind Farming: " + s), "Sailwind Farming", false);
            _size = Config.Bind("Size", "Size of the building (share of the church)", 0.75f,
                new ConfigDescription("The footprint and the tower, as a share of the Hernialde church's size. Doors, stairs, floors and parapets stay at the character's size whatever this is. The fort is rebuilt when it changes.",
                    new AcceptableValueRange<float>(0.4f, 1f)));
            _storey = Config.Bind("Size", "Storey height (m)", 3f,
                new ConfigDescription("Floor to floor. The fort is rebuilt when it changes.",
                    new AcceptableValueRange<float>(2.6f, 4.0f)));
            _storeys = Config.Bind("Size", "Storeys in the main building", 2,
                new ConfigDescription("Floors under the fortress top. The tower rises three storeys more. The fort is rebuilt when it changes.",
                    new AcceptableValueRange<int>(1, 3)));
            _lift = Config.Bind("Size", "Platform above the highest ground (m)", 0.3f,
                new ConfigDescription("The fort stands on a stone platform this much above the highest ground under it.",
                    new AcceptableValueRange<float>(0f, 2f)));
            _light = Config.Bind("Fittings", "Lighthouse light", true,
                "A lamp in the lantern room and the light it throws.");
            _lightRange = Config.Bind("Fittings", "Light reach (m)", 160f,
                new ConfigDescription("How far the fire's light reaches (Lantern kind Fire). The lamp's own light lights only its lantern room and the platform; its light goes out along its two beams (Lamp beam light reach).",
                    new AcceptableValueRange<float>(40f, 400f)));
            _lightStrength = Config.Bind("Fittings", "Light strength on the ground", 0.45f,
                new ConfigDescription("How strongly the fire lights the fort and the ground round it (1: as bright as before 0.9.4, which washed the ground pale). The lamp's light is set by Lamp beam light strength. The far glow and the beam's flash are not changed by this.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            _lightShadows = Config.Bind("Fittings", "Light casts shadows", true,
                "The lantern's light throws shadows: the tower shades its own foot and bushes, posts and rails shade the ground behind them; the lamp's two beam lights throw the lantern posts' shadows round as they turn. Off: lighter on the graphics card, but the light passes through everything.");
            _nightOnly = Config.Bind("Fittings", "Light only at night", true,
                "The lantern is lit from dusk to dawn, by the game's own clock. Off: lit all day too (the beam's flash is still only seen at night).");
            _kind = Config.Bind("Fittings", "Lantern kind", LanternKind.Lamp,
                "Lamp: a white lamp with two beams of light turning slowly round, flashing as one passes you outside at night. Fire: a stone brazier with the Oasis lighthouse's flame, halo and far glow, flickering like a stove fire.");
            _beamTurn = Config.Bind("Fittings", "Lamp beam seconds a turn", 10f,
                new ConfigDescription("How long the lamp's two beams take to turn once round (each beam flashes as it passes you, so a flash every half turn). 0: no beam.",
                    new AcceptableValueRange<float>(0f, 60f)));
            MoveBeamTurn();
            _spotReach = Config.Bind("Fittings", "Lamp beam light reach (m)", 320f,
                new ConfigDescription("How far the light along each of the lamp's two beams reaches: a spot light turning with each beam, its narrow cone dipped a little toward the sea, so its pool sweeps the water round the island. A starting value, to tune in play.",
                    new AcceptableValueRange<float>(40f, 600f)));
            _spotStrength = Config.Bind("Fittings", "Lamp beam light strength", 5f,
                new ConfigDescription("How bright the light along each of the lamp's beams is, at night. 0: none (the beams in fog and the flash only). A starting value, to tune in play.",
                    new AcceptableValueRange<float>(0f, 10f)));
            _beamFog = Config.Bind("Fittings", "Lamp beam seen from fog density", 0.006f,
                new ConfigDescription("A beam is only seen where there is something in the air to light: in clear air you see just the lamp, flashing as the beam sweeps past you. The beam shows once the game's fog is this thick, and is at full strength at three times this. The log notes the fog density at the lighthouse every minute, to tune by.",
                    new AcceptableValueRange<float>(0f, 0.06f)));
            _battery = Config.Bind("Fittings", "Gun placements on the fortress roof", true,
                "A curved stone track behind each embrasure of the roof's seaward parapets, for a cannon's carriage (none are supplied: Dangerous Waters places the guns).");
            _dock = Config.Bind("Grounds", "Dock", true,
                "A timber pier from the north-east beach to a T-head in deep water, with iron cleats along both sides and round the head to throw a mooring line to.");
            _path = Config.Bind("Grounds", "West path", true,
                "The path from the foot of the west steps outside the tower's front door, along the ridge to the lane, painted into the island's ground. The porch steps go straight down to the beach; no path is painted from them to the dock (Bram).");
            _treeChoice = Config.Bind("Grounds", "Cypresses by the porch", TreeChoice.SideBySide,
                "The island's two cypresses stood in the porch. SideBySide: set one each side of the west path in the front yard, outside the tower's front door. Removed: switched off.");
            _well = Config.Bind("Grounds", "Well", true,
                "A copy of the village well in the front yard, beside the west path outside the tower's front door (0.35.4: it stood on the beach by the porch steps). It fills barrels for anyone running the ISA Rain Collector mod.");
            // These calls must stay ahead of the SettingChanged subscriptions at the end of Awake.
            // Those subscriptions use _estate, _price, _ivy, _market and other entries that this
            // method does not bind itself, and subscribing on an unset field throws.
            BindGreenery();
            BindGrounds();
            BindEstate();
            BindMarket();
            BindOrchard();
            BindFarm();
            BindAbbey();
            Instance = this;
            // harmony stays null only if the Harmony constructor throws. If EstatePatches fails,
            // harmony is already set, so the later installs still run.
            Harmony harmony = null;
            // The patches for the estate's save entry.
            try { harmony = new Harmony("com.alsatra.sailwind.farming"); EstatePatches(harmony); }
            catch (Exception e) { Logger.LogWarning("CalvoTix: the patches for the estate's save entry were not fitted - " + e.Message); }
            // The load guard, the cliff-home patches and the save block are all skipped when there
            // is no Harmony instance.
            if (harmony != null) AlveLia.PlayerLoadGuard.Install(harmony, Logger);
            // The cliff home's patch.
            if (harmony != null) try { AnkhPatches(harmony); }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: the cliff home's patch was not fitted - " + e.Message); }
            if (harmony != null) AlveLia.SaveBlock.Install(harmony, Logger, "farming");
            // Boats moored to our docks are held still after loading until our docks stand.
            {
                // The braces scope hold to this block. The lambda reads hold.Value each time it is
                // called, so a change in the config takes effect without a restart.
                var hold = Config.Bind("Docks", "Hold moored boats until our docks stand", true,
                    "A boat whose mooring rope was saved tied to a dock is kept still after loading until its mooring is there again (our docks are built a few seconds after the game lets boats go), at most 90 s, so it cannot drift into the dock as it is built. Off: as the game does it. Each hold is written in the log.");
                try { Logger.LogInfo("Sailwind Farming: " + AlveLia.DockHold.Arm(() => hold.Value,
                          s => Logger.LogInfo("Sailwind Farming: dock hold - " + s)) + "."); }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: the dock hold not fitted - " + e.Message); }
            }
            // ArmFoods is called even when harmony is null. Anything it throws is logged as an
            // error and Awake carries on.
            try { ArmFoods(harmony); }
            catch (Exception e) { Logger.LogError("Sailwind Farming: the new foods could not start - " + e); }

            // Turning the estate on clears _estateDead; turning it off calls DropEstate. Either
            // way _built is cleared and _nextTry zeroed, the same reset as rebuild.
            _estate.SettingChanged += (s, e) => { if (_estate.Value) _estateDead = false; else DropEstate(); _built = false; _nextTry = 0f; };
            // A price change is written straight into an existing sale as well as triggering the
            // reset.
            _price.SettingChanged += (s, e) => { if (_estateSale != null) _estateSale.price = _price.Value; _built = false; _nextTry = 0f; };
            EventHandler rebuild = (s, e) => { _built = false; _nextTry = 0f; };
            // _size is also in the list below, so a size change calls EstateFortVolumeAgain and
            // also resets _built and _nextTry.
            _size.SettingChanged += (s, e) => { EstateFortVolumeAgain(); };
            foreach (var entry in new ConfigEntryBase[] { _size, _storey, _storeys, _lift, _light, _lightRange, _lightShadows, _kind, _battery, _dock, _path, _well, _treeChoice, _ivy, _ivyWall, _wisteria, _arbour, _saffron, _road, _vineyard, _fences, _market, _fruitTrees, _garden, _farm, _fieldPrice })
            {
                var e = entry;
                // Each handler hangs on the file-wide SettingChanged, which fires for every
                // entry's change. The ChangedSetting check limits the reset to the listed entries,
                // so settings left out, such as _lightStrength, _nightOnly or _beamTurn, do not
                // trigger it here.
                e.ConfigFile.SettingChanged += (s, ev) => { if (ev.ChangedSetting == e) rebuild(s, ev); };
            }

            // Info.Metadata.Version is the version given in the plugin's BepInPlugin attribute.
            Logger.LogInfo("Merchant Landholdings (Sailwind Farming) " + Info.Metadata.Version + " loaded: the farms on Saffron and Oasis, and the outpost on Saffron, built in memory when the game runs.");
        }
    }
}
