/*
 * Builds a stone house with a roof terrace at a fixed spot in the frame `fr`, then its dock, dock
 * lamp and path, and returns a one-line report of what was made. The ground under the footprint is
 * surveyed first, and the build throws if the highest reading is outside 7 to 14 m. The floor
 * height is fixed from that survey, and every local y below is measured from it. Geometry is added
 * to several `Mb` instances, with matching colliders added as it goes. Each `Mb` is given its
 * single material by one `Make` call near the end. `LfWindow` adds a window frame, a lattice of
 * slats and a hood, and uses `Clip` to cut each slat to the opening.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the summary text. It throws before creating anything if the surveyed ground peak
        /// is out of range, and logs rather than throws when the load guard or dock lamp fails.
        /// </summary>
        private string BuildLfHome(Transform fr, Terrain terr)
        {
            Transform transform = fr.parent;
            // Samples terrain height relative to the frame at an (x, z) offset from the house
            // centre, (71, -36) in frame space.
            Func<float, float, float> g = (float x, float z) => FrameGround(terr, fr, 71f + x, -36f + z);
            float q = float.MinValue;
            float w = float.MaxValue;
            // Runs 13 columns in x, from -3.8 to about 3.4 in steps of 0.6; z runs from -LfHZ to
            // at most 3.11 in steps of 0.62. q tracks the highest sample and w the lowest.
            for (float f10 = -3.8f; f10 <= 3.81f; f10 += 0.6f)
            {
                for (float f11 = -LfHZ; f11 <= 3.11f; f11 += 0.62f)
                {
                    float b = g(f10, f11);
                    q = Mathf.Max(q, b);
                    w = Mathf.Min(w, b);
                }
            }
            // Only the highest sample is range-checked; the lowest appears only in the message and
            // the report.
            if (q < 7f || q > 14f)
            {
                throw new Exception("the ground under the house reads " + w.ToString("F2") + " to " + q.ToString("F2") + " m (measured 10.3 to 11.0) - not the ground surveyed");
            }
            // The floor sits 0.22 above the highest sample, so groundAt is at most -0.22 wherever
            // the grid sampled. Example: a peak of 10.8 gives a floor at 11.02.
            float num = q + 0.22f;
            Func<float, float, float> groundAt = (float x, float z) => g(x, z) - num;
            GameObject gameObject = new GameObject("Sailwind Farming (Lion's Fang house) building");
            gameObject.transform.SetParent(fr, worldPositionStays: false);
            // The root is placed at floor height, so y = 0 in this root's space is the floor
            // surface for every box below.
            gameObject.transform.localPosition = new Vector3(71f, num, -36f);
            Transform transform2 = gameObject.transform;
            _lfHouseGo = gameObject;
            Shader shader = _farmSh;
            Material material = Mat(shader, Mottled(128, new Color32(180, 146, 121, byte.MaxValue), 8f, 8, 6101, 0.03f));
            Material material2 = Mat(shader, Mottled(64, new Color32(128, 105, 87, byte.MaxValue), 10f, 6, 6102, 0.02f));
            Material material3 = Mat(shader, Mottled(64, new Color32(112, 79, 62, byte.MaxValue), 12f, 6, 6103, 0.04f));
            Material material4 = Mat(shader, Tiles(256, new Color32(166, 108, 84, byte.MaxValue), 8, 6104));
            Material material5 = Mat(shader, Brick(256, 4, 8, 37));
            Material material6 = Mat(shader, Mottled(128, new Color32(226, 214, 188, byte.MaxValue), 6f, 6, 6105, 0.01f));
            // FeyWood can yield null, and the `??` then falls back to the shared farm boards or
            // timber.
            Material material7 = FeyWood("oak_boards.jpg") ?? _farmBoards;
            Material material8 = FeyWood("fir_trim.jpg") ?? _farmTimber;
            // Each of these gets exactly one material in the `Make` calls at the end: wall gets
            // the plaster-like mottle, mb gets stone, mb2 gets logs, mb3 gets the tiled floor, mb4
            // gets bricks, mb5 gets timber trim and mb6 gets canvas.
            Mb wall = new Mb(2f);
            Mb mb = new Mb(1f);
            Mb mb2 = new Mb(1.2f);
            Mb mb3 = new Mb(2.4f);
            Mb mb4 = new Mb(1f);
            Mb mb5 = new Mb(3.6f, 0.9f);
            Mb mb6 = new Mb(2f);
            // Footing bottom: the lowest groundAt among the four corners minus 0.35, but never
            // higher than -0.5. Example: corners at -0.3 and -0.6 give -0.95. If every corner
            // reads -0.1, the result is -0.45, which is clamped to -0.5.
            float num2 = Mathf.Min(groundAt(-LfHX, -LfHZ), Mathf.Min(groundAt(LfHX, -LfHZ), Mathf.Min(groundAt(-LfHX, LfHZ), groundAt(LfHX, LfHZ)))) - 0.35f;
            num2 = Mathf.Min(num2, -0.5f);
            // A solid plinth runs up to just under the floor over the full 5.44 by 6.44 footprint.
            // The next four boxes form a rim from -0.04 to 0.1 in the band between ±LfHX/±LfHZ and
            // that outer edge.
            mb.Box(V(-2.7199998f, num2, -3.2199998f), V(2.7199998f, -0.04f, 3.2199998f));
            mb.Box(V(LfHX, -0.04f, -3.2199998f), V(2.7199998f, 0.1f, 3.2199998f));
            mb.Box(V(-2.7199998f, -0.04f, -3.2199998f), V(-LfHX, 0.1f, 3.2199998f));
            mb.Box(V(-LfHX, -0.04f, LfHZ), V(LfHX, 0.1f, 3.2199998f));
            mb.Box(V(-LfHX, -0.04f, -3.2199998f), V(LfHX, 0.1f, -LfHZ));
            // The footing collider stops at floor level (y = 0), not at the rim top.
            BoxCol(transform2, "house footing", V(-2.7199998f, num2, -3.2199998f), V(2.7199998f, 0f, 3.2199998f));
            mb3.Box(V(-2.3f, -0.04f, -2.8f), V(2.3f, 0f, 2.8f));
            // Pairs every wall box with a collider of the same extent, so visible walls and
            // blocking walls cannot drift apart.
            Action<Vector3, Vector3> w2 = delegate (Vector3 a, Vector3 c)
            {
                wall.Box(a, c);
                BoxCol(transform2, "house wall", a, c);
            };
            // These are the z bounds of the 1.0 m door opening in the east wall. The east wall is
            // therefore built as a south piece, a north piece and a lintel above LfDoorH.
            float num3 = -1.1f;
            float num4 = -0.100000024f;
            w2(V(2.3f, 0f, -2.8f), V(LfHX, 3.3f, num3));
            w2(V(2.3f, 0f, num4), V(LfHX, 3.3f, 2.8f));
            w2(V(2.3f, LfDoorH, num3), V(LfHX, 3.3f, num4));
            w2(V(-LfHX, 0f, -2.8f), V(-2.3f, 3.3f, 2.8f));
            // These are the window centre x positions: 0.2 on the north wall and 0.6 on the south
            // wall.
            float[] array = new float[2]
            {
                    0.2f,
                    0.6f
            };
            for (int num5 = 0; num5 <= 1; num5++)
            {
                // Pass 0 builds the north wall (z from 2.8 out to LfHZ) and pass 1 the south wall
                // (-LfHZ to -2.8). Each is split into four pieces around a 1 m wide opening from
                // sill 0.95 to head 1.85.
                float num6 = ((num5 != 0) ? (-LfHZ) : 2.8f);
                float num7 = ((num5 != 0) ? (-2.8f) : LfHZ);
                float num8 = array[num5];
                w2(V(-LfHX, 0f, num6), V(num8 - 0.5f, 3.3f, num7));
                w2(V(num8 + 0.5f, 0f, num6), V(LfHX, 3.3f, num7));
                w2(V(num8 - 0.5f, 0f, num6), V(num8 + 0.5f, 0.95f, num7));
                w2(V(num8 - 0.5f, 1.85f, num6), V(num8 + 0.5f, 3.3f, num7));
                // The outward sign is +1 for the north face and -1 for the south face. LfWindow
                // needs it to place trim and hood on the correct side of the face.
                LfWindow(mb5, mb2, num8, (num5 == 0) ? LfHZ : (-LfHZ), (num5 == 0) ? 1f : (-1f), 1f, 0.95f, 1.85f);
            }
            // Above the roof line (3.3 to 3.85), only the north wall and short returns back to z
            // 1.7 rise into a parapet.
            w2(V(-LfHX, 3.3f, 2.8f), V(LfHX, 3.85f, LfHZ));
            w2(V(-LfHX, 3.3f, 1.6999999f), V(-2.3f, 3.85f, 2.8f));
            w2(V(2.3f, 3.3f, 1.6999999f), V(LfHX, 3.85f, 2.8f));
            // Caps (3.3 to 3.35) run along the south and side wall tops; the north parapet gets
            // its own cap at 3.85 to 3.9.
            mb.Box(V(-2.6299999f, 3.3f, -3.1299999f), V(2.6299999f, 3.35f, -2.77f));
            mb.Box(V(-2.6299999f, 3.3f, -2.8f), V(-2.27f, 3.35f, 1.6999999f));
            mb.Box(V(2.27f, 3.3f, -2.8f), V(2.6299999f, 3.35f, 1.6999999f));
            mb.Box(V(-2.6299999f, 3.85f, 1.67f), V(2.6299999f, 3.8999999f, 3.1299999f));
            BoxCol(transform2, "north parapet table", V(-LfHX, 3.83f, 1.67f), V(LfHX, 3.8999999f, LfHZ));
            // The ceiling slab (2.62 to 2.72) uses the wall material, and bricks fill above it up
            // to LfDeck. One collider covers both.
            wall.Box(V(-2.3f, 2.62f, -2.8f), V(2.3f, 2.7199998f, 2.8f));
            mb4.Box(V(-2.3f, 2.7199998f, -2.8f), V(2.3f, LfDeck, 2.8f));
            BoxCol(transform2, "roof deck", V(-2.3f, 2.62f, -2.8f), V(2.3f, LfDeck, 2.8f));
            int num9 = 0;
            // Logs are placed at z ≈ -2.2, -1.15, -0.1, 0.95 and 2.0, giving num9 = 5. Each runs
            // from x -2.59 to 2.9, so it sticks out past the east face.
            for (float num10 = -2.1999998f; num10 <= 2.25f; num10 += 1.05f)
            {
                mb2.Log(V(-2.59f, 2.5f, num10), V(2.8999999f, 2.5f, num10), 0.12f, 9);
                num9++;
            }
            Material materialDk = Mat(shader, Mottled(64, new Color32(46, 44, 42, byte.MaxValue), 6f, 6, 571, 0.02f));
            // The hinge object sits just inside the opening's south edge. The leaf is its child
            // and extends 0.96 along +z, so rotating the hinge swings the whole leaf with its
            // ledges, pull and sign.
            GameObject gameObject2 = new GameObject("house door");
            gameObject2.transform.SetParent(transform2, worldPositionStays: false);
            gameObject2.transform.localPosition = V(2.4499998f, 0f, num3 + 0.02f);
            GameObject gameObject3 = new GameObject("leaf");
            gameObject3.transform.SetParent(gameObject2.transform, worldPositionStays: false);
            // Putting the leaf on the world-button layer lets it take interaction.
            gameObject3.layer = WorldButtonLayer();
            float num11 = 0.96f;
            Mb mb7 = new Mb(3.2f, 1.6f, turned: true);
            mb7.Box(V(-0.025f, 0f, 0f), V(0.025f, 2.03f, num11));
            gameObject3.AddComponent<MeshFilter>().sharedMesh = mb7.Mesh("lion's fang door leaf");
            ((Renderer)gameObject3.AddComponent<MeshRenderer>()).sharedMaterial = material7;
            Mb mb8 = new Mb(3.6f, 0.9f);
            float[] array2 = new float[3]
            {
                0.3f,
                1f,
                1.67f
            };
            // Three ledges sit at heights 0.3, 1.0 and 1.67 on the leaf's −x side, inset 0.05 from
            // each edge.
            foreach (float num12 in array2)
            {
                mb8.Timber(V(-0.055f, num12, 0.05f), V(-0.025f, num12 + 0.12f, num11 - 0.05f));
            }
            mb8.Make(gameObject3.transform, "door ledges", material8);
            Mb mb9 = new Mb(1f);
            // The pull goes on the +x side, 0.08 to 0.12 from the free edge.
            mb9.Box(V(0.025f, 1f, num11 - 0.12f), V(0.07f, 1.16f, num11 - 0.08f));
            mb9.Make(gameObject3.transform, "door pull", materialDk);
            // The collider exactly matches the leaf box: 0.05 thick (0.06 here), 2.03 tall and
            // 0.96 wide.
            BoxCollider boxCollider = gameObject3.AddComponent<BoxCollider>();
            boxCollider.center = V(0f, 1.015f, num11 * 0.5f);
            boxCollider.size = V(0.06f, 2.03f, num11);
            MaleficDoor maleficDoor = gameObject3.AddComponent<MaleficDoor>();
            maleficDoor.hinge = gameObject2.transform;
            maleficDoor.open = Quaternion.Euler(0f, -100f, 0f);
            maleficDoor.estate = _lfHouse;
            maleficDoor.description = "house door";
            // This is the door head timber plus two jambs and a top piece, set at x ≈ 2.476 on the
            // opening's edges.
            mb5.Timber(V(2.28f, 2.042f, num3 - 0.18f), V(2.6599998f, 2.21f, num4 + 0.18f));
            float num13 = 2.4759998f;
            mb5.Timber(V(num13, 0f, num3), V(num13 + 0.025f, LfDoorH, num3 + 0.045f));
            mb5.Timber(V(num13, 0f, num4 - 0.045f), V(num13 + 0.025f, LfDoorH, num4));
            mb5.Timber(V(num13, 2.0049999f, num3), V(num13 + 0.025f, LfDoorH, num4));
            // The ground just outside the door decides the steps. If it is more than 0.12 below
            // the floor, the step count is ceil(drop/0.18), clamped to 1..8. Example: -0.5 gives
            // 2.78, so 3 steps of 0.167 rise. Their tops are -0.5, -0.33 and -0.17, and they reach
            // 0.9, 0.6 and 0.3 out from x 2.72.
            float num14 = groundAt(3.3999999f, LfDoorZ);
            int num15 = ((num14 < -0.12f) ? Mathf.Clamp(Mathf.CeilToInt(0f - num14 / 0.18f), 1, 8) : 0);
            if (num15 > 0)
            {
                float num16 = (0f - num14) / (float)num15;
                for (int num17 = 1; num17 <= num15; num17++)
                {
                    mb.Box(V(2.7199998f, num14 - 0.3f, num3 - 0.25f), V(2.7199998f + (float)(num15 - num17 + 1) * 0.3f, num14 + (float)num17 * num16 - num16, num4 + 0.25f));
                }
                // The ramp runs from just past the outermost step at ground level up to the wall
                // at floor level.
                Ramp(transform2, "house door steps", V(2.7199998f + (float)num15 * 0.3f + 0.15f, num14, LfDoorZ), V(2.7199998f, 0f, LfDoorZ), Vector3.forward, 1.5f, 0.25f);
            }
            // The stair runs outside the west wall (x -3.6 to -2.6). It climbs south from z 2.85
            // to -1.95, rising from the ground at its foot to the landing at 3.32.
            float num18 = -3.6f;
            float num19 = -2.6f;
            float num20 = 2.85f;
            float num21 = -1.9499999f;
            float num22 = groundAt(-3.1f, num20 + 0.3f);
            float num23 = 3.32f - num22;
            // Tread count is ceil(rise/0.2), clamped to 8..30. Example: a foot at -0.4 gives a
            // rise of 3.72, so 19 treads with a run of about 0.253 and a rise of about 0.196 each.
            int num24 = Mathf.Clamp(Mathf.CeilToInt(num23 / 0.2f), 8, 30);
            float num25 = (num20 - num21) / (float)num24;
            float num26 = num23 / (float)num24;
            for (int num27 = 1; num27 <= num24; num27++)
            {
                float num28 = num20 - (float)(num27 - 1) * num25;
                float num29 = num20 - (float)num27 * num25;
                float num30 = num22 + (float)num27 * num26;
                // The support under each tread goes 0.3 below the lower of the foot ground and the
                // ground at that tread. It is stone up to 0.1 and wall material above.
                float num31 = Mathf.Min(num22, groundAt(-3.1f, (num28 + num29) * 0.5f)) - 0.3f;
                if (num31 < 0.1f)
                {
                    mb.Box(V(num18, num31, num29), V(num19, Mathf.Min(num30, 0.1f), num28));
                }
                if (num30 > 0.1f)
                {
                    wall.Box(V(num18, Mathf.Max(num31, 0.1f), num29), V(num19, num30, num28));
                }
            }
            Ramp(transform2, "roof stair", V((num18 + num19) * 0.5f, num22, num20 + 0.15f), V((num18 + num19) * 0.5f, 3.32f, num21), Vector3.right, 1f, 0.18f);
            // The landing block spans z -3.1 to -1.95. Its collider is only the top 0.4 but
            // extends east to x -2.3, bridging onto the roof edge.
            mb.Box(V(num18, num22 - 0.3f, -3.1f), V(num19, 0.1f, num21));
            wall.Box(V(num18, 0.1f, -3.1f), V(num19, 3.32f, num21));
            BoxCol(transform2, "stair landing", V(num18, 2.9199998f, -3.1f), V(-2.3f, 3.32f, num21));
            mb.Box(V(-2.3f, LfDeck, -2.8f), V(-2f, 3.07f, num21));
            // The ramp runs at the landing's mid z, down from 3.32 eastward to the deck.
            Ramp(transform2, "steps down to the roof", V(-1.6999999f, LfDeck, (-2.8f + num21) * 0.5f), V(-2.3f, 3.32f, (-2.8f + num21) * 0.5f), Vector3.forward, num21 + LfHZ - LfT, 0.12f);
            Mb mb10 = new Mb(1.2f);
            float x = num18 + 0.06f;
            int num32 = 0;
            // A post stands at every third tread starting at the foot. Example: 19 treads gives
            // posts at 0, 3, …, 18, which is 7 posts. Two landing posts and one corner post are
            // added to num32 below.
            for (int num33 = 0; num33 <= num24; num33 += 3)
            {
                float num34 = num20 - (float)num33 * num25;
                float num35 = num22 + (float)num33 * num26;
                mb10.Log(V(x, num35, num34), V(x, num35 + 0.95f, num34), 0.045f, 7);
                num32++;
            }
            mb10.Log(V(x, 3.32f, num21), V(x, 4.27f, num21), 0.045f, 7);
            mb10.Log(V(x, 3.32f, -3.04f), V(x, 4.27f, -3.04f), 0.045f, 7);
            num32 += 2;
            // Two rails, at 0.92 and 0.47, follow the stair slope, then run along the landing and
            // turn east to x -2.36.
            foreach (float num39 in new float[2] { 0.92f, 0.47f })
            {
                mb10.Log(V(x, num22 + num39, num20), V(x, 3.32f + num39, num21), 0.035f, 7);
                mb10.Log(V(x, 3.32f + num39, num21), V(x, 3.32f + num39, -3.04f), 0.035f, 7);
                mb10.Log(V(x, 3.32f + num39, -3.04f), V(-2.36f, 3.32f + num39, -3.04f), 0.035f, 7);
            }
            mb10.Log(V(-2.36f, 3.35f, -3.04f), V(-2.36f, 4.27f, -3.04f), 0.045f, 7);
            num32++;
            BoxCol(transform2, "stair rail", V(num18, num22, -3.1f), V(num18 + 0.1f, 4.3199997f, num20));
            BoxCol(transform2, "landing rail", V(num18, 3.32f, -3.1f), V(-2.3f, 4.3199997f, -2.98f));
            // Canopy posts stand at x ±2.15 and at two z positions. The south pair is 2.45 above
            // the deck and the north pair 2.15.
            float num40 = -2.1499999f;
            float num41 = 2.1499999f;
            float num42 = num21 + 0.25f;
            float num43 = 1.5699999f;
            float[] pass = new float[2] { num40, num41 };
            foreach (float pp in pass)
            {
                foreach (float f3 in new float[2] { num42, num43 })
                {
                    float num44 = LfDeck + ((f3 < 0f) ? 2.45f : 2.15f);
                    mb10.Log(V(pp, LfDeck, f3), V(pp, num44 + 0.05f, f3), 0.05f, 8);
                }
            }
            foreach (float num45 in new float[2] { num42, num43 })
            {
                float pa = LfDeck + ((num45 < 0f) ? 2.45f : 2.15f);
                mb10.Log(V(num40 - 0.1f, pa, num45), V(num41 + 0.1f, pa, num45), 0.045f, 8);
            }
            mb6.Sheet(V(num40 - 0.25f, 5.3199997f, num42 - 0.25f), V(num41 + 0.25f, 5.3199997f, num42 - 0.25f), V(num41 + 0.25f, 5.02f, 2.7f), V(num40 - 0.25f, 5.02f, 2.7f), 0.01f);
            float num46 = 2.55f;
            float num47 = num42 - 0.25f;
            float hi = 2.7f;
            // num48 interpolates the sheet's falling edge (down 0.3 from z num47 to 2.7) at z
            // 2.55, then drops 0.03. This lets the north posts standing on the parapet cap meet
            // the canvas underside.
            float num48 = 5.3199997f + -0.29999995f * (num46 - num47) / (hi - num47) - 0.03f;
            foreach (float num49 in pass)
            {
                mb10.Log(V(num49, 3.8999999f, num46), V(num49, num48, num46), 0.045f, 8);
            }
            mb10.Log(V(num40 - 0.1f, num48 - 0.04f, num46), V(num41 + 0.1f, num48 - 0.04f, num46), 0.04f, 8);
            // The interior volume matches the inner faces of the walls, from the floor to the
            // ceiling underside.
            Interior(transform2, "house inside", V(-2.3f, 0f, -2.8f), V(2.3f, 2.62f, 2.8f));
            // The book table stands at (-1.35, 0, 2.35) with a top at 0.69 to 0.73 on four legs.
            Transform transform3 = new GameObject("grove book table").transform;
            transform3.SetParent(transform2, worldPositionStays: false);
            transform3.localPosition = V(-1.35f, 0f, 2.35f);
            Mb mb11 = new Mb(3.6f, 0.9f);
            mb11.Timber(V(-0.4f, 0.69f, -0.3f), V(0.4f, 0.73f, 0.3f));
            foreach (float fx2 in new float[2] { -0.35f, 0.3f })
            {
                foreach (float fz2 in new float[2] { -0.25f, 0.2f })
                {
                    mb11.Timber(V(fx2, 0f, fz2), V(fx2 + 0.05f, 0.691f, fz2 + 0.05f));
                }
            }
            mb11.Make(transform3, "table", material8);
            BoxCol(transform3, "grove book table", V(-0.4f, 0f, -0.3f), V(0.4f, 0.73f, 0.3f));
            // _bookAt is saved before ClosedBook and written back after it, so whatever that call
            // leaves there does not persist.
            Transform bookAt = _bookAt;
            ClosedBook(_lfFarm, transform3, new Vector3(0f, 0.73f, 0f), _farmSh, _farmTimber);
            _bookAt = bookAt;
            // Crate places hang off _lfRoot rather than the house root. They form six slots in two
            // columns 1.45 apart and three rows 1.45 apart.
            Transform transform4 = new GameObject("crate places").transform;
            transform4.SetParent(_lfRoot, worldPositionStays: false);
            transform4.localPosition = new Vector3(76.2f, 0f, -34.4f);
            transform4.localRotation = Quaternion.identity;
            _lfFarm.pad = transform4;
            _lfFarm.slots = new Vector2[6]
            {
                    new Vector2(0f, 0f),
                    new Vector2(1.45f, 0f),
                    new Vector2(0f, 1.45f),
                    new Vector2(1.45f, 1.45f),
                    new Vector2(0f, 2.9f),
                    new Vector2(1.45f, 2.9f)
            };
            // Every `Make` here comes after all the Box, Log, Timber and Sheet calls on these
            // instances above.
            wall.Make(transform2, "house walls", material);
            mb.Make(transform2, "house stone", material2);
            mb2.Make(transform2, "roof logs", material3);
            mb3.Make(transform2, "house floor", material4);
            mb4.Make(transform2, "roof bricks", material5);
            mb5.Make(transform2, "house timber", material8);
            mb10.Make(transform2, "rails and posts", material3);
            mb6.Make(transform2, "roof canvas", material6);
            _lfHouse.building = gameObject;
            // The sale board is attached to the door leaf, so it swings with the door. It is only
            // added when the house is locked and has a pb record.
            if (MaleficLocked(_lfHouse) && _lfHouse.pb != null)
            {
                _lfHouse.sign = MaleficSaleBoard(gameObject3.transform, _lfHouse, V(0.09f, 1.5f, num11 * 0.5f), Quaternion.Euler(0f, -90f, 0f), material8);
            }
            try
            {
                GameObject keep = gameObject;
                // The check reports "under the house's floor" when the feet are within the inner
                // footprint and 0.1 to 4 m below the root. It returns null if not, or if the house
                // object has been destroyed.
                AlveLia.PlayerLoadGuard.BuildingStands(gameObject, transform2.TransformPoint(new Vector3(1.6999999f, 0.05f, LfDoorZ)), delegate (Vector3 feet)
                {
                    if (keep == null)
                    {
                        return null;
                    }
                    Vector3 vector = keep.transform.InverseTransformPoint(feet);
                    return (Mathf.Abs(vector.x) < 2.3f && Mathf.Abs(vector.z) < 2.8f && vector.y < -0.1f && vector.y > -4f) ? "under the house's floor" : null;
                }, "the Lion's Fang house");
            }
            catch (Exception ex)
            {
                Logger.LogWarning((object)("Sailwind Farming: the Lion's Fang house's load guard - " + ex.Message));
            }
            Material material9 = Mat(shader, Mottled(64, new Color32(128, 118, 104, byte.MaxValue), 10f, 6, 223, 0.02f));
            Transform transform5 = null;
            // Any failure finding the oasis island leaves transform5 null, and that null is passed
            // to the dock builder.
            try
            {
                GameObject gameObject4 = GameObject.Find("_shifting world/island 20 A (Oasis)");
                if (gameObject4 != null)
                {
                    transform5 = gameObject4.transform;
                }
            }
            catch (Exception)
            {
            }
            // The dock's parent is the frame's grandparent when the frame has a parent, and null
            // otherwise.
            GameObject gameObject5 = BuildDockAt(fr, "Sailwind Farming (Lion's Fang dock)", 131.5f, 1.6f, -62.5f, 0f, 14.5f, terr, (transform != null) ? transform.parent : null, shader, _farmTimber, FeyWood("fir_floor.jpg") ?? _farmBoards, material9, null, reachDry: true, transform5, 0, 0f, beachSteps: true, headOnly: false, 9f, 11f, 4.5f, endCleats: true);
            string text = "no lamp";
            try
            {
                text = LfDockLamp(gameObject5.transform, shader);
            }
            catch (Exception ex2)
            {
                Logger.LogWarning((object)("Sailwind Farming: the Lion's Fang dock lamp - " + ex2.Message));
            }
            // The dock head is at x 131.5 + 14.5 = 146, and the water depth there is the negated
            // ground height.
            float num50 = 0f - FrameGround(terr, fr, 146f, -62.5f);
            string text2 = LfPath(fr, terr);
            int num51 = 0;
            try
            {
                // A grass-clearing failure is ignored and reported as zero tufts.
                num51 = ClearGrassAround(terr, transform2.position, 6.5f);
            }
            catch (Exception)
            {
            }
            int num52 = 0;
            // Triangles are counted over every mesh under the house, inactive ones included. Each
            // triangle takes three indices.
            foreach (MeshFilter componentsInChild in gameObject.GetComponentsInChildren<MeshFilter>(includeInactive: true))
            {
                if (componentsInChild.sharedMesh != null)
                {
                    num52 += componentsInChild.sharedMesh.triangles.Length / 3;
                }
            }
            // Ownership is reported in order: not saved if pb is null, then for sale if locked,
            // then yours if bought, otherwise open.
            return "at (" + 71f + ", " + -36f + "), its floor " + num.ToString("F2") + " m over the sea (the ground under it " + w.ToString("F2") + " to " + q.ToString("F2") + "; measured 10.3 to 11.0), " + 5.2f + " by " + 6.2f + " m, " + num9 + " roof logs, " + num15 + " step(s) at the door, a stair of " + num24 + " treads up the west wall to the roof's landing, " + num32 + " rail posts; the book on its table inside; " + num52 + " triangles; " + ((_lfHouse.pb == null) ? "NOT saved (its save number is taken)" : (MaleficLocked(_lfHouse) ? ("for sale for " + _lfHouse.pb.price + " gold, the board on its door") : (_lfHouse.Bought ? "yours" : "open to anyone (F1)"))) + "; the dock " + 14.5f + " m east from (" + 131.5f + ", " + -62.5f + "), its deck at " + gameObject5.transform.localPosition.y.ToString("F2") + ", " + num50.ToString("F1") + " m of water at its head, " + text + "; " + text2 + "; " + num51 + " tuft(s) of grass cleared round the house.";
        }

        /// <summary>
        /// Builds one window on a wall face at z = face, with a 1 m-style opening of width w
        /// centred on cx, from sill yb to head yt. outw is the outward sign of the face.
        /// </summary>
        private static void LfWindow(Mb trim, Mb slats, float cx, float face, float outw, float w, float yb, float yt)
        {
            float num = cx - w * 0.5f;
            float num2 = cx + w * 0.5f;
            // dx(d) steps d back from the face against outw. The Min/Max keep each trim box
            // ordered whichever sign outw has.
            Func<float, float> dx = (float d) => face - outw * d;
            float num3 = Mathf.Min(dx(0.02f), dx(0.1f));
            float num4 = Mathf.Max(dx(0.02f), dx(0.1f));
            trim.Timber(V(num - 0.06f, yb - 0.08f, num3), V(num2 + 0.06f, yb + 0.006f, num4));
            trim.Timber(V(num - 0.06f, yt - 0.006f, num3), V(num2 + 0.06f, yt + 0.08f, num4));
            trim.Timber(V(num - 0.06f, yb, num3), V(num + 0.006f, yt, num4));
            trim.Timber(V(num2 - 0.006f, yb, num3), V(num2 + 0.06f, yt, num4));
            float num5 = dx(0.06f);
            float num6 = yt - yb;
            float num7 = 0.16f;
            // Diagonal slats at 45° (they rise yt−yb over the same run) are spaced 0.16 apart in
            // both directions and clipped to the opening, forming a lattice. Starting at −height
            // lets slats that begin left of the opening still cross it. Example: w 1 and height
            // 0.9 give 12 passes.
            for (float num8 = 0f - num6; num8 < w; num8 += num7)
            {
                Vector2 a = new Vector2(num + num8, yb);
                Vector2 b = new Vector2(num + num8 + num6, yt);
                if (Clip(ref a, ref b, num, num2, yb, yt))
                {
                    slats.Log(V(a.x, a.y, num5), V(b.x, b.y, num5), 0.012f, 4);
                }
                Vector2 a2 = new Vector2(num2 - num8, yb);
                Vector2 b2 = new Vector2(num2 - num8 - num6, yt);
                if (Clip(ref a2, ref b2, num, num2, yb, yt))
                {
                    slats.Log(V(a2.x, a2.y, num5), V(b2.x, b2.y, num5), 0.012f, 4);
                }
            }
            // The hood slopes from 0.01 proud of the face at yt+0.35 down to 0.32 outward at
            // yt+0.12.
            float hi = face + outw * 0.32f;
            trim.Sheet(V(num - 0.15f, yt + 0.35f, dx(-0.01f)), V(num2 + 0.15f, yt + 0.35f, dx(-0.01f)), V(num2 + 0.15f, yt + 0.12f, hi), V(num - 0.15f, yt + 0.12f, hi), 0.03f);
        }

        /// <summary>
        /// Clips segment a→b to the rectangle [x0,x1]×[y0,y1] by parametric (Liang–Barsky)
        /// clipping. It overwrites a and b and returns false when nothing longer than 0.02 remains.
        /// </summary>
        private static bool Clip(ref Vector2 a, ref Vector2 b, float x0, float x1, float y0, float y1)
        {
            float num = 0f;
            float num2 = 1f;
            float num3 = b.x - a.x;
            float num4 = b.y - a.y;
            float[] p = new float[4] { 0f - num3, num3, 0f - num4, num4 };
            float[] q = new float[4]
            {
                    a.x - x0,
                    x1 - a.x,
                    a.y - y0,
                    y1 - a.y
            };
            for (int i = 0; i < 4; i++)
            {
                // A near-zero p means the segment is parallel to this edge. It is rejected if it
                // lies outside that edge, and the edge is skipped otherwise.
                if (Mathf.Abs(p[i]) < 1E-06f)
                {
                    if (q[i] < 0f)
                    {
                        return false;
                    }
                    continue;
                }
                float num5 = q[i] / p[i];
                // Negative p marks an entering edge, which raises the start parameter; positive p
                // marks a leaving edge, which lowers the end. Once start exceeds end, the segment
                // misses the rectangle.
                if (p[i] < 0f)
                {
                    if (num5 > num2)
                    {
                        return false;
                    }
                    if (num5 > num)
                    {
                        num = num5;
                    }
                }
                else
                {
                    if (num5 < num)
                    {
                        return false;
                    }
                    if (num5 < num2)
                    {
                        num2 = num5;
                    }
                }
            }
            // Example: (-0.5,0)→(0.5,1) against the unit square gives a start of 0.5 and an end of
            // 1, so the result is (0,0.5)→(0.5,1).
            Vector2 vector = a;
            a = vector + new Vector2(num3, num4) * num;
            b = vector + new Vector2(num3, num4) * num2;
            return (b - a).sqrMagnitude > 0.0004f;
        }
    }
}
