/*
 * Generates the plant geometry for one crop field, plus a wheat card texture and a routine that
 * strips terrain grass from a field's footprint. CropRows lays rows across a four-corner field, or
 * takes explicit segments. It hands each row to a per-crop builder chosen by crop id, and that
 * builder scatters plants along the row. Every builder draws from the same System.Random, so the
 * order of calls and draws decides where each plant lands. Builders read heights from the ground
 * callback and add to up to five buffers shared by the whole field. Only after every row has been
 * built does CropRows pass those buffers to Make under the field transform.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the total number of plants placed and reports the row count through rows. Rows
        /// are spaced along the side q[0]→q[1] and run from that side to the side q[3]→q[2]. When
        /// segs is given, each entry's two points define a row and the quad only feeds the area
        /// test.
        /// </summary>
        int CropRows(Transform o, Vector2[] q, int crop, Func<float, float, float> ground, System.Random rnd, out int rows,
                     List<Vector2[]> segs = null)
        {
            // Running plant count. Ridge returns nothing, so crop 4, which only draws ridges,
            // always reports 0 plants.
            int N = 0;
            float pitch = CropPitch(crop);
            // large cabbage and pea beds get wider rows
            bool salad = (crop == CabbageLine || crop == PeaLine) &&
                         (segs != null || Vector2.Distance(q[0], q[1]) * Vector2.Distance(q[0], q[3]) > 2000f);
            // The area test multiplies two side lengths, which is the area for a rectangle: a 40
            // by 60 bed gives 2400 > 2000 and counts as large. Segment-driven beds always count as
            // large. The flag also widens plant spacing in the cabbage and pea cases below.
            if (salad) pitch = crop == CabbageLine ? 0.95f : 1.5f;
            // For example, a 10 m side at pitch 0.95 gives floor(10.53) = 10 rows. A side shorter
            // than the pitch still gets one row.
            rows = segs != null ? segs.Count : Mathf.Max(1, Mathf.FloorToInt(Vector2.Distance(q[0], q[1]) / pitch));
            // The buffers are created once and shared by every row, so the whole field accumulates
            // into them before anything is made.
            var leaf = new Mb(1f, false);     // green foliage
            var fruit = new Mb(1f, false);    // fruit, heads, buds, caps
            var stakes = new Mb(1f, false);   // stakes, wires, sugar leaves
            var stems = new Mb(0.5f, false);  // stalks
            var frame = new Mb(1.3f, false);  // soil ridges under the rows
            for (int i = 0; i < rows; i++)
            {
                Vector2 A, B;
                // Segments shorter than 0.5 are skipped and add no plants and no ridge.
                if (segs != null) { A = segs[i][0]; B = segs[i][1]; if (Vector2.Distance(A, B) < 0.5f) continue; }
                else
                {
                    // u is the centre of the i-th strip, so rows sit half a pitch in from both
                    // edges. With 4 rows, u is 0.125, 0.375, 0.625 and 0.875.
                    float u = (i + 0.5f) / rows;
                    A = Vector2.Lerp(q[0], q[1], u);
                    B = Vector2.Lerp(q[3], q[2], u);
                }
                // Crop ids with no case here add nothing to any buffer. Crops 13 and 20 share the
                // grain builder, and crops 18, 22 and 23 share the tea builder.
                switch (crop)
                {
                    case 0: N += SweetRow(leaf, rnd, ground, A, B); break;
                    case 1: N += CucumberRow(leaf, fruit, stakes, rnd, ground, A, B); break;
                    case 2: Ridge(frame, ground, A, B, 0.5f, 0.2f); N += CarrotRow(leaf, rnd, ground, A, B); break;
                    case 3: Ridge(frame, ground, A, B, 0.62f, 0.24f); N += PotatoRow(leaf, rnd, ground, A, B); break;
                    case 4: Ridge(frame, ground, A, B, 0.55f, 0.06f); break;
                    case 9: N += HempRow(stems, leaf, fruit, stakes, rnd, ground, A, B, 1.7f, 0.6f, 0.75f, 0.11f); break;
                    case 10: N += TobaccoRow(stems, leaf, fruit, rnd, ground, A, B); break;
                    case 11: N += HempRow(stems, leaf, fruit, stakes, rnd, ground, A, B, 1.3f, 0.6f, 0.9f, 0.13f); break;
                    case 13: N += WheatRow(leaf, rnd, ground, A, B); break;
                    case 15: N += CabbageRow(fruit, leaf, rnd, ground, A, B, salad ? 0.75f : 0.55f); break;
                    case 16: N += PeaRow(leaf, stakes, rnd, ground, A, B, salad ? 0.42f : 0.3f); break;
                    case 18: case 22: case 23: N += TeaRow(leaf, rnd, ground, A, B); break;
                    case 20: N += WheatRow(leaf, rnd, ground, A, B); break; // rice
                    case 21: Ridge(frame, ground, A, B, 0.9f, 0.05f); N += CoffeeRow(leaf, fruit, rnd, ground, A, B); break;
                    case 24: case 25: Ridge(frame, ground, A, B, 0.5f, 0.07f); N += MushroomRow(leaf, fruit, rnd, ground, A, B, crop == 25); break;
                }
            }
            // Only the buffers named for a crop are made. For example, crop 9 makes all four plant
            // buffers and reuses stakes for its sugar leaves, while crop 0 makes only leaf.
            switch (crop)
            {
                case 0: leaf.Make(o, "sweet potato vines", CropMat("sweet potato vines")); break;
                case 1: leaf.Make(o, "cucumber vines", CropMat("cucumber vines")); fruit.Make(o, "cucumbers", CropMat("cucumbers")); stakes.Make(o, "cucumber stakes", CropMat("cucumber stakes")); break;
                case 2: leaf.Make(o, "carrot tops", CropMat("carrot tops")); break;
                case 3: leaf.Make(o, "potato plants", CropMat("potato plants")); break;
                case 9: stems.Make(o, "stalks", CropMat("tobacco stalks")); leaf.Make(o, "leaves", CropMat("green tobacco leaves")); fruit.Make(o, "buds", CropMat("green tobacco buds")); stakes.Make(o, "sugar leaves", CropMat("green tobacco sugar leaves")); break;
                case 10: stems.Make(o, "stalks", CropMat("tobacco stalks")); leaf.Make(o, "leaves", CropMat("tobacco leaves")); fruit.Make(o, "flowers", CropMat("tobacco flowers")); break;
                case 11: stems.Make(o, "stalks", CropMat("tobacco stalks")); leaf.Make(o, "leaves", CropMat("blue tobacco leaves")); fruit.Make(o, "buds", CropMat("blue tobacco buds")); stakes.Make(o, "sugar leaves", CropMat("blue tobacco sugar leaves")); break;
                case 13: leaf.Make(o, "wheat", CropMat("wheat")); break;
                case 15: leaf.Make(o, "cabbage leaves", CropMat("cabbage leaves")); fruit.Make(o, "cabbage heads", CropMat("cabbage heads")); break;
                case 16: leaf.Make(o, "pea vines", CropMat("pea vines")); stakes.Make(o, "pea stakes", CropMat("cucumber stakes")); break;
                case 18: case 22: case 23: leaf.Make(o, "tea bushes", CropMat("tea bushes")); break;
                case 21: leaf.Make(o, "coffee bushes", CoffeeLeafMat()); fruit.Make(o, "coffee cherries", CoffeeBerryMat()); break;
                case 20: leaf.Make(o, "rice", CropMat("rice")); break;
                case 24: case 25:
                    leaf.Make(o, "mushroom stems", CropMat("mushroom stems"));
                    fruit.Make(o, "mushroom caps", CropMat(crop == 25 ? "cave mushroom caps" : "field mushroom caps")); break;
            }
            // The ridge buffer is made for every crop, including crops that never call Ridge.
            frame.Make(o, "ridges", CropMat("ridges"));
            return N;
        }
        // tea: one bush a metre, three crossed cards each
        static int TeaRow(Mb leaf, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b)
        {
            // The nominal spacing is one metre. u starts at 0.5 and stops 0.3 before the end, so a
            // 3 m row gets bushes at 0.5, 1.5 and 2.5.
            float len = Vector2.Distance(a, b);
            // Rows under 0.4 m return before dir is computed, so they never divide by a tiny
            // length.
            if (len < 0.4f) return 0;
            Vector2 dir = (b - a) / len;
            int N = 0;
            for (float u = 0.5f; u < len - 0.3f; u++)
            {
                // Each bush shifts up to ±0.1 along the row, never sideways.
                Vector2 at = a + dir * (u + ((float)rnd.NextDouble() - 0.5f) * 0.2f);
                float h = ground.Invoke(at.x, at.y);
                float tall = 0.75f + 0.25f * (float)rnd.NextDouble();
                float wide = 0.95f + 0.25f * (float)rnd.NextDouble();
                float rot = (float)rnd.NextDouble() * 180f;
                // Three cards 60° apart form a six-pointed star seen from above, with a random
                // base rotation per bush.
                foreach (float turn in new[] { 0f, 60f, 120f })
                {
                    Vector3 side = Quaternion.AngleAxis(rot + turn, Vector3.up) * Vector3.right;
                    // The card centre sits half its height above ground, less 0.03, so its bottom
                    // edge sinks slightly into the soil.
                    leaf.Card(new Vector3(at.x, h + tall * 0.5f - 0.03f, at.y), side, Vector3.up, wide, tall);
                }
                N++;
            }
            return N;
        }
        // grain: standing culms, two crossed cards each
        static int WheatRow(Mb wheat, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b)
        {
            float len = Vector2.Distance(a, b);
            // There is no length guard. A zero-length row still places nothing, because the loop
            // condition 0.1 < -0.1 fails before dir is used.
            Vector2 dir = (b - a) / len;
            int N = 0;
            // Culms are 0.12 apart. A 1 m row gets seven, at u = 0.1 through 0.82; the next step,
            // 0.94, fails u < 0.9.
            for (float u = 0.1f; u < len - 0.1f; u += 0.12f)
            {
                // (dir.y, -dir.x) is the row's perpendicular, and the culm shifts along it by up
                // to ±0.04.
                Vector2 at = a + dir * u + new Vector2(dir.y, -dir.x) * (((float)rnd.NextDouble() - 0.5f) * 0.08f);
                float tall = 0.85f + 0.25f * (float)rnd.NextDouble();
                // Heights range from 0.85 to 1.1. The centre sits half the height above ground
                // minus 0.02, so each culm stands on the soil.
                Vector3 c = new Vector3(at.x, ground.Invoke(at.x, at.y) - 0.02f + tall * 0.5f, at.y);
                float rot = (float)rnd.NextDouble() * 180f;
                foreach (float turn in new[] { 0f, 90f })
                {
                    Vector3 side = Quaternion.AngleAxis(rot + turn, Vector3.up) * Vector3.right;
                    wheat.Card(c, side, Vector3.up, 0.3f, tall);
                }
                N++;
            }
            return N;
        }
        // wheat card texture: six leaning stalks with checkered ears and awns
        static Texture2D WheatTex(int w, int h)
        {
            var px = new Color32[w * h];
            // A fixed seed makes every call with the same size paint identical stalks. Pixels no
            // stalk touches keep the default transparent Color32.
            System.Random r = new System.Random(83);
            for (int s = 0; s < 6; s++)
            {
                // Stalk bases fall within ±15% of the width around the centre.
                float x0 = w * 0.5f + ((float)r.NextDouble() - 0.5f) * w * 0.3f;
                // lean is a horizontal shift in pixels per pixel of height, up to ±0.175.
                float lean = ((float)r.NextDouble() - 0.5f) * 0.35f;
                // 0.8 + 0.18 is under 1, so top stays under h.
                float top = h * (0.8f + 0.18f * (float)r.NextDouble());
                Color32 straw = Color32.Lerp(new Color32(176, 150, 82, 255), new Color32(212, 186, 112, 255), (float)r.NextDouble());
                // Stepping half a pixel keeps leaning stalks free of gaps between rounded pixels.
                for (float y = 0f; y < top; y += 0.5f)
                {
                    float x = x0 + lean * y;
                    // The ear is the top 24% of the texture height below each stalk's tip.
                    bool ear = y > top - h * 0.24f;
                    // The ear is five pixels wide (m from -2 to 2) while the stalk is one pixel
                    // wide. The parity of (int)(y*0.7)+m alternates two browns into a checker. A
                    // negative odd sum gives -1 under C# %, which still reads as odd.
                    int half = ear ? 2 : 0;
                    for (int m = -half; m <= half; m++)
                    {
                        int X = Mathf.RoundToInt(x + m), Y = Mathf.RoundToInt(y);
                        if (X >= 0 && X < w && Y >= 0 && Y < h)
                            px[Y * w + X] = ear
                                ? (((int)(y * 0.7f) + m) % 2 == 0 ? new Color32(196, 164, 84, 255) : new Color32(158, 128, 62, 255))
                                : straw;
                    }
                    // Awns sprout on ear rows whose integer y is a multiple of 3. Both half-steps
                    // of such a row qualify and draw the same awn pixels.
                    if (ear && (int)y % 3 == 0)
                    {
                        for (int k = 1; k < 7; k++)
                            foreach (int sgn in new[] { -1, 1 })
                            {
                                // Each awn climbs diagonally for six pixels, one row up per step
                                // and 0.6 px outward after a 2 px start, on both sides of the
                                // stalk.
                                int X = Mathf.RoundToInt(x + sgn * (2f + k * 0.6f)), Y = Mathf.RoundToInt(y + k);
                                if (X >= 0 && X < w && Y >= 0 && Y < h) px[Y * w + X] = new Color32(214, 194, 132, 255);
                            }
                    }
                }
            }
            // The texture is created with mipmaps so it can be filtered at a distance.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix wheat" };
            tex.SetPixels32(px);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            // Apply(true, true) builds the mip chain and drops the CPU copy, so the pixels cannot
            // be read back afterwards.
            tex.Apply(true, true);
            return AlveLia.TextureLook.Sig(tex, "WheatTex");
        }
        // raised soil ridge along a row: two sloped sides, a flat top and end caps
        static void Ridge(Mb soil, Func<float, float, float> ground, Vector2 a, Vector2 b, float width, float height)
        {
            float len = Vector2.Distance(a, b);
            // Rows shorter than 1 m get no ridge.
            if (len < 1f) return;
            Vector2 dir = (b - a) / len;
            // side spans half the ridge width across the row, so the w argument of at runs from -1
            // to 1 across the full width.
            Vector2 side = new Vector2(dir.y, -dir.x) * (width * 0.5f);
            // Segments are at most 2.5 m long so the ridge follows the terrain. A 6 m row gives
            // ceil(2.4) = 3 segments of 2 m.
            int n = Mathf.Max(1, Mathf.CeilToInt(len / 2.5f));
            Func<float, float, Vector3> at = (s, w) =>
            {
                Vector2 p = a + dir * s + side * w;
                return new Vector3(p.x, ground.Invoke(p.x, p.y), p.y);
            };
            Vector3 outward = new Vector3(side.x, 0f, side.y).normalized;
            Vector3 along = new Vector3(dir.x, 0f, dir.y);
            for (int i = 0; i < n; i++)
            {
                float t0 = len * i / n, t1 = len * (i + 1) / n;
                // The feet sit at the full width, sunk 0.05 below the ground, to hide the seam
                // where the ridge meets the soil.
                Vector3 footL0 = at(t0, -1f) - Vector3.up * 0.05f;
                Vector3 footL1 = at(t1, -1f) - Vector3.up * 0.05f;
                Vector3 footR0 = at(t0, 1f) - Vector3.up * 0.05f;
                Vector3 footR1 = at(t1, 1f) - Vector3.up * 0.05f;
                // The top edges sit at 35% of the half-width and are raised by height, which gives
                // a trapezoid cross-section. Width 0.5 yields a flat top about 0.175 wide.
                Vector3 topL0 = at(t0, -0.35f) + Vector3.up * height;
                Vector3 topL1 = at(t1, -0.35f) + Vector3.up * height;
                Vector3 topR0 = at(t0, 0.35f) + Vector3.up * height;
                Vector3 topR1 = at(t1, 0.35f) + Vector3.up * height;
                // The left slope, the flat top and the right slope get their normals tilted to
                // match their facing.
                soil.Face(footL0, footL1, topL1, topL0, (Vector3.up - outward).normalized, along, outward);
                soil.Face(topL0, topL1, topR1, topR0, Vector3.up, along, outward);
                soil.Face(topR0, topR1, footR1, footR0, (Vector3.up + outward).normalized, along, outward);
                // End caps go only on the first and last segments, so the inner joints stay open
                // and only the ridge ends are closed.
                if (i == 0) soil.Face(footL0, topL0, topR0, footR0, -along, outward, Vector3.up);
                if (i == n - 1) soil.Face(footL1, topL1, topR1, footR1, along, outward, Vector3.up);
            }
        }
        // shrink a polygon toward its centroid by a fixed distance
        static Vector2[] Inset(Vector2[] poly, float by)
        {
            // The centre is the average of the vertices, not the area centroid, so unevenly spaced
            // vertices pull it toward where they cluster.
            Vector2 c = Vector2.zero;
            foreach (Vector2 p in poly) c += p;
            c /= poly.Length;
            var res = new Vector2[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 d = poly[i] - c;
                // Each vertex moves a distance of by toward the centre; the edges themselves do
                // not shift by a fixed offset. For example, a vertex 5 away with by = 1 keeps a
                // factor of 0.8 and ends 4 away. A vertex closer than by collapses onto the
                // centre. The 0.01 floor prevents division by zero for a vertex already at the
                // centre.
                res[i] = c + d * Mathf.Max(0f, 1f - by / Mathf.Max(0.01f, d.magnitude));
            }
            return res;
        }
        static int CarrotRow(Mb carrot, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b)
        {
            // There is no length guard, but a zero-length row places nothing because the loop
            // bound goes negative.
            float len = Vector2.Distance(a, b);
            Vector2 dir = (b - a) / len;
            int N = 0;
            // Plants are 0.22 apart, starting and ending 0.2 in from the row ends, with up to
            // ±0.05 of sideways jitter.
            for (float u = 0.2f; u < len - 0.2f; u += 0.22f)
            {
                Vector2 at = a + dir * u + new Vector2(dir.y, -dir.x) * (((float)rnd.NextDouble() - 0.5f) * 0.1f);
                // The card centre sits 0.34 above ground, roughly the top of the carrot ridge plus
                // half a card.
                Vector3 c = new Vector3(at.x, ground.Invoke(at.x, at.y) + 0.2f + 0.14f, at.y);
                float rot = (float)rnd.NextDouble() * 180f;
                foreach (float turn in new[] { 0f, 90f })
                {
                    Vector3 side = Quaternion.AngleAxis(rot + turn, Vector3.up) * Vector3.right;
                    carrot.Card(c, side, Vector3.up, 0.28f + 0.08f * (float)rnd.NextDouble(), 0.3f + 0.08f * (float)rnd.NextDouble());
                }
                N++;
            }
            return N;
        }
        static int PotatoRow(Mb potato, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b)
        {
            float len = Vector2.Distance(a, b);
            Vector2 dir = (b - a) / len;
            int N = 0;
            // Plants are 0.42 apart with ±0.05 jitter along the row only. The centre sits 0.41
            // above ground to clear the taller potato ridge.
            for (float u = 0.3f; u < len - 0.3f; u += 0.42f)
            {
                Vector2 at = a + dir * (u + ((float)rnd.NextDouble() - 0.5f) * 0.1f);
                Vector3 c = new Vector3(at.x, ground.Invoke(at.x, at.y) + 0.24f + 0.17f, at.y);
                float rot = (float)rnd.NextDouble() * 180f;
                foreach (float turn in new[] { 0f, 90f })
                {
                    Vector3 side = Quaternion.AngleAxis(rot + turn, Vector3.up) * Vector3.right;
                    potato.Card(c, side, Vector3.up, 0.42f + 0.08f * (float)rnd.NextDouble(), 0.36f);
                }
                N++;
            }
            return N;
        }
        // cucumbers: a staked trellis with a top wire, vines at three heights, hanging fruit
        static int CucumberRow(Mb cuc, Mb cucs, Mb stakes, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b)
        {
            float len = Vector2.Distance(a, b);
            Vector2 dir = (b - a) / len;
            int N = 0;
            Vector3 fwd = new Vector3(dir.x, 0f, dir.y);
            Vector3 side = new Vector3(dir.y, 0f, -dir.x);
            Vector3 prevTop = Vector3.zero;
            bool first = true;
            // Stakes stand every 0.6 m. Each is sunk 0.25 below ground and rises to 1.55 above it.
            for (float u = 0.2f; u < len - 0.1f; u += 0.6f)
            {
                Vector2 at = a + dir * u;
                Vector3 foot = new Vector3(at.x, ground.Invoke(at.x, at.y), at.y);
                Vector3 top = foot + Vector3.up * 1.55f;
                stakes.Log(foot - Vector3.up * 0.25f, top, 0.02f, 5);
                // The top wire runs 0.05 below the tops of each pair of neighbouring stakes. first
                // skips the first stake, which has no earlier top to connect to.
                if (!first) stakes.Log(prevTop - Vector3.up * 0.05f, top - Vector3.up * 0.05f, 0.006f, 4);
                prevTop = top;
                first = false;
            }
            // Plants are spaced 0.32 apart, independently of the stakes.
            for (float u = 0.3f; u < len - 0.3f; u += 0.32f)
            {
                Vector2 at = a + dir * (u + ((float)rnd.NextDouble() - 0.5f) * 0.1f);
                Vector3 foot = new Vector3(at.x, ground.Invoke(at.x, at.y), at.y);
                foreach (float lift in new[] { 0.35f, 0.8f, 1.2f })
                {
                    // Only the 1.2 m tier can be skipped, with a 35% chance. This makes the vine
                    // count per plant vary between two and three, and it shifts every later random
                    // draw.
                    if (lift > 0.9f && rnd.NextDouble() < 0.35) continue;
                    // The leaf's along-direction tilts up to ±25° up or down, and its
                    // across-direction rolls up to ±20°.
                    Vector3 along = Quaternion.AngleAxis(((float)rnd.NextDouble() - 0.5f) * 50f, side) * fwd;
                    Vector3 across = Quaternion.AngleAxis(((float)rnd.NextDouble() - 0.5f) * 40f, fwd) * side;
                    Vector3 nrm = Vector3.Cross(along, across).normalized;
                    // The normal is flipped where needed so every leaf faces upward.
                    if (nrm.y < 0f) nrm = -nrm;
                    cuc.Card(foot + Vector3.up * lift + side * (((float)rnd.NextDouble() - 0.5f) * 0.2f), along, nrm, 0.6f, 0.55f);
                }
                // About 22% of plants hang one cucumber 0.24 long, whose top sits between 0.45 and
                // 0.95 above ground.
                if (rnd.NextDouble() < 0.22)
                {
                    Vector3 hang = foot + Vector3.up * (0.45f + 0.5f * (float)rnd.NextDouble()) + side * (((float)rnd.NextDouble() - 0.5f) * 0.3f);
                    cucs.Log(hang, hang - Vector3.up * 0.24f, 0.026f, 6);
                }
                N++;
            }
            return N;
        }
        // cabbage: a squat head ringed by tilted outer leaves
        static int CabbageRow(Mb heads, Mb leaves, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b, float step)
        {
            float len = Vector2.Distance(a, b);
            // Rows under 0.7 m return 0 before any random draw, so they consume nothing from rnd.
            if (len < 0.7f) return 0;
            Vector2 dir = (b - a) / len;
            int N = 0;
            // step is 0.55 on small beds and 0.75 on large ones.
            for (float u = 0.3f; u < len - 0.3f; u += step)
            {
                Vector2 at = a + dir * (u + ((float)rnd.NextDouble() - 0.5f) * 0.08f) + new Vector2(dir.y, -dir.x) * (((float)rnd.NextDouble() - 0.5f) * 0.06f);
                Vector3 foot = new Vector3(at.x, ground.Invoke(at.x, at.y) - 0.02f, at.y);
                // Head radius ranges from 0.10 to 0.13.
                float r = 0.1f + 0.03f * (float)rnd.NextDouble();
                // The head is squashed to 0.88 of its radius vertically and raised by r*0.85.
                heads.Ball(foot + Vector3.up * (r * 0.85f), new Vector3(r, r * 0.88f, r), 6, 3);
                // Each plant gets 5 or 6 leaves, since Next(2) returns 0 or 1.
                int nl = 5 + rnd.Next(2);
                float az0 = (float)rnd.NextDouble() * Mathf.PI * 2f;
                for (int i = 0; i < nl; i++)
                {
                    // Leaves are spread evenly around the head from a random start angle, each
                    // shifted by up to ±0.2 rad.
                    float az = az0 + i * Mathf.PI * 2f / nl + ((float)rnd.NextDouble() - 0.5f) * 0.4f;
                    // Tilt is 22° to 48° above horizontal. up leans outward along pan by that
                    // angle.
                    float tilt = (22f + 26f * (float)rnd.NextDouble()) * Mathf.Deg2Rad;
                    Vector3 pan = new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
                    Vector3 up = (pan * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt)).normalized;
                    Vector3 across = Vector3.Cross(Vector3.up, pan).normalized;
                    float l = 0.34f + 0.08f * (float)rnd.NextDouble();
                    float w = 0.3f + 0.06f * (float)rnd.NextDouble();
                    // The leaf centre is pushed out along its own up by half its length plus a
                    // quarter of the head radius, so its base starts near the head and not inside
                    // it.
                    leaves.Card(foot + Vector3.up * 0.05f + up * (l * 0.5f + r * 0.25f), across, up, w, l);
                }
                N++;
            }
            return N;
        }
        // peas: stakes with two wires, vines climbing at three heights
        static int PeaRow(Mb vine, Mb stakes, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b, float step)
        {
            float len = Vector2.Distance(a, b);
            // Rows under 0.6 m return 0 before any random draw.
            if (len < 0.6f) return 0;
            Vector2 dir = (b - a) / len;
            int N = 0;
            Vector3 fwd = new Vector3(dir.x, 0f, dir.y);
            Vector3 side = new Vector3(dir.y, 0f, -dir.x);
            Vector3 prev = Vector3.zero;
            bool first = true;
            // Stakes stand every 0.9 m, sunk 0.2 and rising to 1.35.
            for (float u = 0.2f; u < len - 0.1f; u += 0.9f)
            {
                Vector2 at = a + dir * u;
                Vector3 foot = new Vector3(at.x, ground.Invoke(at.x, at.y), at.y);
                stakes.Log(foot - Vector3.up * 0.2f, foot + Vector3.up * 1.35f, 0.014f, 5);
                // Wires hang at 0.55 and 1.25 above each stake's own foot, so on a slope they
                // follow the ground between stakes.
                if (!first)
                    foreach (float wire in new[] { 0.55f, 1.25f })
                        stakes.Log(prev + Vector3.up * wire, foot + Vector3.up * wire, 0.004f, 4);
                prev = foot;
                first = false;
            }
            // step is 0.3 on small beds and 0.42 on large ones.
            for (float u = 0.25f; u < len - 0.25f; u += step)
            {
                Vector2 at = a + dir * (u + ((float)rnd.NextDouble() - 0.5f) * 0.1f);
                Vector3 foot = new Vector3(at.x, ground.Invoke(at.x, at.y), at.y);
                foreach (float lift in new[] { 0.28f, 0.68f, 1.05f })
                {
                    // Only the 1.05 m tier can be skipped, with a 30% chance.
                    if (lift > 0.9f && rnd.NextDouble() < 0.3) continue;
                    Vector3 along = Quaternion.AngleAxis(((float)rnd.NextDouble() - 0.5f) * 40f, side) * fwd;
                    Vector3 across = Quaternion.AngleAxis(((float)rnd.NextDouble() - 0.5f) * 40f, fwd) * side;
                    Vector3 nrm = Vector3.Cross(along, across).normalized;
                    if (nrm.y < 0f) nrm = -nrm;
                    vine.Card(foot + Vector3.up * lift + side * (((float)rnd.NextDouble() - 0.5f) * 0.14f), along, nrm, 0.5f, 0.48f);
                }
                N++;
            }
            return N;
        }
        // sweet potato: two low leaning vine cards per plant
        static int SweetRow(Mb sweet, System.Random rnd, Func<float, float, float> ground, Vector2 a, Vector2 b)
        {
            float len = Vector2.Distance(a, b);
            Vector2 dir = (b - a) / len;
            int N = 0;
            // Plants are 0.4 apart with up to ±0.075 jitter along the row.
            for (float u = 0.25f; u < len - 0.25f; u += 0.4f)
            {
                Vector2 at = a + dir * (u + ((float)rnd.NextDouble() - 0.5f) * 0.15f);
                Vector3 foot = new Vector3(at.x, ground.Invoke(at.x, at.y), at.y);
                float rot = (float)rnd.NextDouble() * 180f;
                for (int k = 0; k < 2; k++)
                {
                    // The two cards are turned 80° apart around the vertical.
                    Vector3 side = Quaternion.AngleAxis(rot + k * 80f, Vector3.up) * Vector3.right;
                    // Tipping up by about -65° (±12°) about side lays each card low over the
                    // ground. The centre is 0.16 up and 0.08 out along side.
                    Vector3 up = Quaternion.AngleAxis(-65f + ((float)rnd.NextDouble() - 0.5f) * 24f, side) * Vector3.up;
                    sweet.Card(foot + Vector3.up * 0.16f + side * 0.08f, side, up, 0.7f, 0.62f);
                }
                N++;
            }
            return N;
        }
        // remove terrain detail instances inside a field footprint; returns count removed
        int ClearFieldGrass(Vector2[] poly, Transform island)
        {
            // Works on the plugin's terrain. poly is taken as island-local XZ coordinates.
            TerrainData td = _terr.terrainData;
            int dw = td.detailWidth, dh = td.detailHeight;
            // A terrain with no detail prototypes has zero layers, so nothing is read and 0 is
            // returned.
            int layers = td.detailPrototypes != null ? td.detailPrototypes.Length : 0;
            if (dw <= 0 || dh <= 0) return 0;
            Vector3 origin = _terr.transform.position;
            Vector3 size = td.size;
            // World units per detail cell. For example, a 1000-unit terrain with a detail width of
            // 1024 gives cells about 0.977 wide.
            float cellX = size.x / dw, cellZ = size.z / dh;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            // The world-space bounding box of the polygon limits the region read from each layer.
            foreach (Vector2 p in poly)
            {
                Vector3 wp = island.TransformPoint(new Vector3(p.x, 0f, p.y));
                minX = Mathf.Min(minX, wp.x);
                maxX = Mathf.Max(maxX, wp.x);
                minZ = Mathf.Min(minZ, wp.z);
                maxZ = Mathf.Max(maxZ, wp.z);
            }
            // Floor and ceiling widen the box to whole cells, and clamping keeps it inside the
            // detail map. A field off the terrain therefore still reads edge cells, which the
            // Inside test then rejects.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((minX - origin.x) / cellX), 0, dw - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX - origin.x) / cellX), 0, dw - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((minZ - origin.z) / cellZ), 0, dh - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((maxZ - origin.z) / cellZ), 0, dh - 1);
            int removed = 0;
            for (int layer = 0; layer < layers; layer++)
            {
                // The array comes back indexed [z, x], matching map[zi, xi] below.
                int[,] map = td.GetDetailLayer(x0, z0, x1 - x0 + 1, z1 - z0 + 1, layer);
                bool changed = false;
                for (int zi = 0; zi < map.GetLength(0); zi++)
                    for (int xi = 0; xi < map.GetLength(1); xi++)
                    {
                        if (map[zi, xi] == 0) continue;
                        // Each cell centre is mapped back into island space so it can be tested
                        // against the local polygon.
                        Vector3 lp = island.InverseTransformPoint(new Vector3(origin.x + (x0 + xi + 0.5f) * cellX, 0f, origin.z + (z0 + zi + 0.5f) * cellZ));
                        if (!Inside(poly, new Vector2(lp.x, lp.z))) continue;
                        // removed adds the cell's density value, so it counts instances rather
                        // than cells.
                        removed += map[zi, xi];
                        map[zi, xi] = 0;
                        changed = true;
                    }
                // A layer is written back only when at least one cell in it was cleared.
                if (changed) td.SetDetailLayer(x0, z0, layer, map);
            }
            return removed;
        }
    }
}
