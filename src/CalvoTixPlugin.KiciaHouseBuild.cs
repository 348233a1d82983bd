/*
 * Builds a whole house under one new child of `parent` and returns its root. It first sets up
 * materials and a set of per-material geometry collectors. It then adds geometry to those
 * collectors in this order: wall bays, posts, sills and plates, gables, floor mats, ceiling, loft
 * stair, alcove, shelves, sliding doors, steps, roof, eaves and vent. Only after all of that does
 * it hand each collector to Make with its material, so any geometry added after those calls is not
 * part of the result. Colliders, ramps, interior zones and a rain trigger are attached to the root
 * as it goes. The optional `ground` function switches the footings, the eave-post feet and the
 * entrance steps between a flat-ground and an uneven-ground layout.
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
        /// `at` and `yaw` place the house relative to `parent`; yaw is in degrees about the
        /// vertical axis. `estate` may be null, which skips the sale link. `ground`, when given, is
        /// called with a post's local x and z.
        /// </summary>
        GameObject BuildKiciaHouse(Transform parent, Vector3 at, float yaw, MaleficEstate estate,
            Func<float, float, float> ground = null)
        {
            var root = new GameObject(KiciaHouseName);
            var t = root.transform;
            // Passing false keeps the local values, so `at` and `yaw` below are measured in the
            // parent's space rather than the world's.
            t.SetParent(parent, false);
            t.localPosition = at;
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // This layer is only passed on to the three sliding doors.
            var wlayer = WorldButtonLayer();

            // Each wood falls back to the shared farm timber or boards when FeyWood gives null, so
            // these can still be null only if the fallback is null too.
            Material fir = FeyWood("fir_trim.jpg") ?? _farmTimber;
            Material oak = FeyWood("oak_beam.jpg") ?? _farmTimber;
            Material firB = FeyWood("fir_floor.jpg") ?? _farmBoards;
            Material cedB = FeyWood("cedar_floor.jpg") ?? _farmBoards;
            var cedarRoof = FeyWood("cedar_boards.jpg") ?? _farmBoards;
            // The tint goes on a new Material built from the cedar one, so the cedar source is
            // left unchanged. If no cedar or board material exists, roofB stays null and null is
            // what roofBoards.Make receives.
            var roofB = cedarRoof == null ? (Material)null
                : new Material(cedarRoof) { name = "sailwind farming kicia house roof boards", color = new Color(0.82f, 0.80f, 0.76f) };
            // Falls back to the built-in Standard shader when no farm shader is set.
            Shader shr = _farmSh != null ? _farmSh : Shader.Find("Standard");
            // The five generated materials differ only in texture and name. The names let the
            // plaster, paper, stone, ridge and tatami materials be told apart at run time.
            var cream = Mat(shr, Mottled(128, new Color32(230, 218, 194, 255), 5f, 6, 2711, 0.004f));
            cream.name = "sailwind farming kicia house plaster";
            var paper = Mat(shr, Mottled(64, new Color32(236, 230, 212, 255), 3f, 5, 2713, 0f));
            paper.name = "sailwind farming kicia house paper";
            var foundation = Mat(shr, Mottled(64, new Color32(124, 120, 114, 255), 10f, 6, 2717, 0.02f));
            foundation.name = "sailwind farming kicia house stone";
            var ridgeBoard = Mat(shr, Mottled(64, new Color32(70, 72, 76, 255), 6f, 6, 2719, 0.01f));
            ridgeBoard.name = "sailwind farming kicia house ridge";
            var straw = Mat(shr, KhTatamiTex(2723));
            straw.name = "sailwind farming kicia house tatami";

            // Each collector below is given exactly one material in its Make call at the end.
            // Anything added to it is drawn with that material, whatever part of the house it
            // belongs to.
            var trim = new Mb(3.6f, 0.9f, false);          // posts, plates, rails, beams
            var cross = new Mb(3.6f, 0.9f, false);         // dark timber: stair, door tracks
            var plaster = new Mb(1.6f, false);             // wall faces
            var shoji = new Mb(0.8f, false);               // the paper sliders
            var wainscot = new Mb(1.2f, 2.4f, false);      // the dado under the rail
            var planks = new Mb(1.2f, 2.4f, false);        // ceiling, soffits, alcove floor
            var planksAcross = new Mb(1.2f, 2.4f, true);   // floor strips, boards running across
            var roofBoards = new Mb(3.2f, 1.6f, false);    // roof sheets
            var stones = new Mb(1f, false);                // footing stones and steps
            var ridge = new Mb(1f, false);                 // ridge logs and the vent cover
            var mats = new Mb(1f, false);                  // the tatami
            Vector3 up = Vector3.up;
            // t4 is the inset from a wall line to the inner line the posts stand on, and also the
            // middle depth used for rails, slats and window bars. For example, the front line at
            // -3.75 gives frontIn = -3.69.
            float t4 = 0.06f;

            // These are the bay kinds that `build` switches on. A kind not tested inside `build`
            // gets only the faces and rail common to all non-door bays.
            const int PlainDado = 0, Plain = 1, Slatted = 2, SlattedDado = 3, ShojiPair = 4, Doorway = 5, RoundWin = 6, SquareWin = 7;

            // The wall lines.
            var front = new KhWall(false, -3.75f, -1f, 2.55f, KhPlateHi);
            // Going by how the bays and posts use them, a false flag marks a wall at a fixed x
            // running along z, and true a wall at a fixed z running along x. The ±1 is the side of
            // the house the wall faces. The porch and notch walls stop at KhCeil instead of the
            // plate.
            var rear = new KhWall(false, KhHX, 1f, 2.55f, KhPlateHi);
            var back = new KhWall(true, 3.6f, 1f, 2.55f, KhPlateHi);
            var flank = new KhWall(true, -3.6f, -1f, 2.55f, KhPlateHi);
            var porch = new KhWall(true, KhNotchZ, -1f, 2.52f, KhCeil);
            var notch = new KhWall(false, KhNotchX, -1f, 2.52f, KhCeil);
            // The inner lines are the wall lines moved t4 toward the inside. Walls with -1 gain t4
            // and walls with +1 lose it, e.g. backIn = 3.6 - 0.06 = 3.54.
            float frontIn = -3.75f + t4, rearIn = KhHX - t4, backIn = 3.6f - t4, flankIn = -3.6f + t4;
            // porchMid splits the porch wall, which runs from frontIn to notchX, into its door bay
            // and its shoji bay.
            float notchZ = KhNotchZ + t4, notchX = KhNotchX + t4, porchMid = (frontIn + notchX) * 0.5f;
            float inX0 = -3.63f, inX1 = 3.63f, inZ1 = 3.48f, inZ0 = -3.48f, porchZ = -1.38f, leanX = -1.18f;

            // HELPERS
            // Both faces of a wall between two positions along it, from y0 to y1.
            System.Action<KhWall, Mb, float, float, float, float> Skin = (w, m, sa, sb, y0, y1) =>
            {
                // Both faces span the same rectangle. One sits at depth 0 facing w.Out and the
                // other at depth KhWT facing the opposite way, so the wall reads from inside and
                // outside.
                m.Face(w.P(sa, y0, 0f), w.P(sa, y1, 0f), w.P(sb, y1, 0f), w.P(sb, y0, 0f), w.Out, w.Along, up);
                m.Face(w.P(sa, y0, KhWT), w.P(sa, y1, KhWT), w.P(sb, y1, KhWT), w.P(sb, y0, KhWT), -w.Out, w.Along, up);
            };
            // A rail in the middle of the wall; hf is its half-depth out of the wall.
            System.Action<KhWall, float, float, float, float, float> Rail = (w, sa, sb, y0, y1, hf) =>
            {
                // The box is centred on depth t4, running hf to either side of it, from y0 at sa
                // to y1 at sb.
                trim.Timber(w.P(sa, y0, t4 - hf), w.P(sb, y1, t4 + hf));
            };
            // A round window's lining and the bars across it.
            System.Action<KhWall, float, float, float> RoundGrate = (w, cs, cy, r) =>
            {
                // c is the window centre at mid-depth. Each of the 16 lining quads takes its
                // normal from the quad's centre toward c, so the lining faces into the hole.
                var c = w.P(cs, cy, t4);
                for (int a = 0; a < 16; a++)
                {
                    float t0 = a * 2f * Mathf.PI / 16f, t1 = (a + 1) * 2f * Mathf.PI / 16f;
                    var p0 = w.P(cs + r * Mathf.Cos(t0), cy + r * Mathf.Sin(t0), 0f);
                    var p1 = w.P(cs + r * Mathf.Cos(t1), cy + r * Mathf.Sin(t1), 0f);
                    var p2 = w.P(cs + r * Mathf.Cos(t0), cy + r * Mathf.Sin(t0), KhWT);
                    var p3 = w.P(cs + r * Mathf.Cos(t1), cy + r * Mathf.Sin(t1), KhWT);
                    var nl = (c - (p0 + p1 + p2 + p3) * 0.25f).normalized;
                    plaster.Face(p0, p1, p3, p2, nl, w.Out, Vector3.Cross(nl, w.Out));
                }
                // Five vertical and five horizontal bars sit at -0.6r to 0.6r. Each runs half a
                // chord, sqrt(r² - oh²), plus 0.01 so it tucks into the lining: at o = 0.6 that is
                // 0.8r + 0.01 each way.
                foreach (var o in new float[] { -0.6f, -0.3f, 0f, 0.3f, 0.6f })
                {
                    float oh = o * r, ov = Mathf.Sqrt(r * r - oh * oh) + 0.01f;
                    trim.Timber(w.P(cs + oh - 0.011f, cy - ov, t4 - 0.011f), w.P(cs + oh + 0.011f, cy + ov, t4 + 0.011f));
                    trim.Timber(w.P(cs - ov, cy + oh - 0.011f, t4 - 0.008f), w.P(cs + ov, cy + oh + 0.011f, t4 + 0.008f));
                }
            };

            // The shell: one bay of a wall between two posts.
            System.Action<KhWall, float, float, int> build = (w, ca, cb, kind) =>
            {
                // ca and cb are post centres. za and zb stop at the post faces but reach 0.01 into
                // them so no seam shows.
                float za = ca + KhPostHalf - 0.01f, zb = cb - KhPostHalf + 0.01f;
                // This outside-only strip covers the sill zone from -0.17 to the floor. Every bay
                // kind gets it, as it also gets the plaster above 2.06.
                plaster.Face(w.P(za, -0.17f, 0f), w.P(za, 0f, 0f), w.P(zb, 0f, 0f), w.P(zb, -0.17f, 0f), w.Out, w.Along, up);
                Skin(w, plaster, za, zb, 2.06f, w.top);
                if (kind == Doorway)
                {
                    // A doorway gets a threshold timber and a collider only from KhHead up, so the
                    // opening stays passable. The early return skips every rail and filling below.
                    trim.Timber(w.P(za, -0.035f, -0.012f), w.P(zb, 0.004f, KhWT));
                    BoxCol(t, "house wall", w.P(ca, KhHead, 0f), w.P(cb, w.solidTop, KhWT));
                    return;
                }
                // Every other bay is blocked from the sill up to the wall's solid top, whatever
                // its windows or slats look like.
                BoxCol(t, "house wall", w.P(ca, KhSillLo, 0f), w.P(cb, w.solidTop, KhWT));
                Rail(w, za, zb, 0f, 0.07f, 0.065f);
                // `floor` tracks where the next filling starts. It sits on the 0.07 rail, or on
                // 0.75 once a dado is added. Each filling starts 0.01 lower so it tucks under the
                // rail.
                float floor = 0.07f;
                // ShojiPair bays also take the dado, so their paper screens start at 0.75.
                if (kind == PlainDado || kind == SlattedDado || kind == ShojiPair)
                {
                    Skin(w, wainscot, za, zb, floor - 0.01f, 0.69f);
                    Rail(w, za, zb, KhDado, 0.75f, 0.065f);
                    floor = 0.75f;
                }
                // A plain bay fills solid plaster up to 2.01 and ends there.
                if (kind == PlainDado || kind == Plain)
                {
                    Skin(w, plaster, za, zb, floor - 0.01f, 2.01f);
                    return;
                }
                if (kind == Slatted || kind == SlattedDado)
                {
                    // A slatted bay has plaster only up to 0.95 under a window rail, then open
                    // slats up to about 2.0. With at least 3 slats, n is the bay width over 0.15,
                    // rounded: a 1.2 m bay gets 8 slats, each centred in its own eighth.
                    Skin(w, plaster, za, zb, floor - 0.01f, 0.95f);
                    Rail(w, za, zb, 0.94f, KhWinSill, 0.085f);
                    int n = Mathf.Max(3, Mathf.RoundToInt((zb - za) / 0.15f));
                    float zf = t4 - 0.02f;
                    for (int e = 0; e < n; e++)
                    {
                        float pz = za + (e + 0.5f) * (zb - za) / n;
                        trim.Timber(w.P(pz - 0.02f, 0.995f, zf - 0.025f), w.P(pz + 0.02f, 2.005f, zf + 0.025f));
                    }
                    // The running rail.
                    trim.Timber(w.P(za, 1.48f, zf - 0.0125f), w.P(zb, 1.52f, zf + 0.0125f));
                    return;
                }
                if (kind == ShojiPair)
                {
                    // The lambda places screen points ph toward depth 0 from the wall's middle
                    // depth t4. The screens run from the current floor up to KhHead.
                    KhShoji(trim, shoji, (s, yy, ph) => w.P(s, yy, t4 - ph), w.Along, w.Out,
                        za, zb, floor, KhHead, 0f);
                    return;
                }
                if (kind == RoundWin)
                {
                    float zm = (ca + cb) * 0.5f;
                    // The hole is centred on the midpoint of the post centres, not of za and zb.
                    // It is cut into both plaster faces with opposite normals before the grate is
                    // added.
                    KhRoundHole(plaster, w, 0f, w.Out, za, zb, floor - 0.01f, 2.01f, zm, KhRoundY, KhRoundR, 16);
                    KhRoundHole(plaster, w, KhWT, -w.Out, za, zb, floor - 0.01f, 2.01f, zm, KhRoundY, KhRoundR, 16);
                    RoundGrate(w, zm, KhRoundY, KhRoundR);
                    return;
                }
                if (kind == SquareWin)
                {
                    // KhSquareWin holds absolute positions along the wall, not offsets within the
                    // bay. The four skins only leave a proper opening when za < wx0 < wx1 < zb. It
                    // is used on one flank bay only.
                    float wx0 = KhSquareWin[0], wx1 = KhSquareWin[1], wy0 = KhSquareWin[2], wy1 = KhSquareWin[3];
                    Skin(w, plaster, za, wx0, floor - 0.01f, 2.01f);
                    Skin(w, plaster, wx1, zb, floor - 0.01f, 2.01f);
                    Skin(w, plaster, wx0, wx1, floor - 0.01f, wy0);
                    Skin(w, plaster, wx0, wx1, wy1, 2.01f);
                    // The returns at the jambs and the head.
                    plaster.Face(w.P(wx0, wy0, 0f), w.P(wx0, wy1, 0f), w.P(wx0, wy1, KhWT), w.P(wx0, wy0, KhWT),
                        w.Along, w.Out, up);
                    // The jamb faces point into the opening (+Along at wx0, -Along at wx1) and the
                    // head faces down. No face is made at the bottom; the sill timber covers that
                    // edge.
                    plaster.Face(w.P(wx1, wy0, 0f), w.P(wx1, wy1, 0f), w.P(wx1, wy1, KhWT), w.P(wx1, wy0, KhWT),
                        -w.Along, w.Out, up);
                    plaster.Face(w.P(wx0, wy1, 0f), w.P(wx1, wy1, 0f), w.P(wx1, wy1, KhWT), w.P(wx0, wy1, KhWT),
                        Vector3.down, w.Along, w.Out);
                    // The sill.
                    trim.Timber(w.P(wx0 - 0.03f, wy0 - 0.04f, -0.02f), w.P(wx1 + 0.03f, wy0 + 0.002f, 0.17f));
                    // Five bars each way sit at sixths of the opening. The vertical ones stand on
                    // the sill and run 0.005 past the head.
                    for (int k = 1; k <= 5; k++)
                    {
                        float hx = Mathf.Lerp(wx0, wx1, k / 6f), hy = Mathf.Lerp(wy0, wy1, k / 6f);
                        trim.Timber(w.P(hx - 0.011f, wy0, t4 - 0.011f), w.P(hx + 0.011f, wy1 + 0.005f, t4 + 0.011f));
                        trim.Timber(w.P(wx0 - 0.005f, hy - 0.011f, t4 - 0.008f), w.P(wx1 + 0.005f, hy + 0.011f, t4 + 0.008f));
                    }
                }
            };

            // Each wall is built bay by bay between consecutive post centres. These centres must
            // stay the same as the `posts` list below, or walls and posts will drift apart.
            build(front, flankIn, notchZ, RoundWin);
            build(front, notchZ, KhFrontPosts[0], Slatted);
            build(front, KhFrontPosts[0], KhFrontPosts[1], Doorway);
            build(front, KhFrontPosts[1], backIn, ShojiPair);
            build(back, frontIn, KhBackPosts[0], Doorway);
            build(back, KhBackPosts[0], KhBackPosts[1], ShojiPair);
            build(back, KhBackPosts[1], KhBackPosts[2], PlainDado);
            build(back, KhBackPosts[2], rearIn, PlainDado);
            build(rear, flankIn, KhSidePosts[0], PlainDado);
            build(rear, KhSidePosts[0], KhSidePosts[1], SlattedDado);
            build(rear, KhSidePosts[1], backIn, PlainDado);
            build(flank, notchX, KhLeanPost, Slatted);
            build(flank, KhLeanPost, rearIn, SquareWin);
            build(porch, frontIn, porchMid, Doorway);
            build(porch, porchMid, notchX, ShojiPair);
            build(notch, flankIn, notchZ, Slatted);

            // The posts: y = 1 marks a full-height one.
            var posts = new List<Vector3>
            {
                V(frontIn, 1f, flankIn), V(frontIn, 1f, notchZ), V(frontIn, 1f, KhFrontPosts[0]), V(frontIn, 1f, KhFrontPosts[1]),
                V(frontIn, 1f, backIn), V(KhBackPosts[0], 1f, backIn), V(KhBackPosts[1], 1f, backIn), V(KhBackPosts[2], 1f, backIn),
                V(rearIn, 1f, backIn), V(rearIn, 1f, KhSidePosts[1]), V(rearIn, 1f, KhSidePosts[0]), V(rearIn, 1f, flankIn),
                V(KhLeanPost, 1f, flankIn), V(notchX, 1f, flankIn), V(notchX, 0f, notchZ), V(porchMid, 0f, notchZ)
            };
            // Every post starts at -0.17. The y of each entry is a flag, not a height.
            foreach (var p in posts)
            {
                // A flag of 1 runs a post to 2.56; 0 runs it to 2.51, the height of the two
                // short posts by the porch.
                trim.Timber(V(p.x - KhPostHalf, -0.17f, p.z - KhPostHalf), V(p.x + KhPostHalf,
                    p.y > 0.5f ? 2.56f : 2.51f, p.z + KhPostHalf));
                // On flat ground each post gets a stone footing centred at -0.56.
                if (ground == null)
                    stones.Ball(V(p.x, -0.56f, p.z), V(0.3f, 0.14f, 0.3f), 6, 3);
                else
                {
                    // On uneven ground a post runs down to the ground where it is lower than the sill.
                    float footY = ground(p.x, p.z) - 0.4f;
                    if (footY < KhSillLo)
                        trim.Timber(V(p.x - 0.07f, footY, p.z - 0.07f), V(p.x + 0.07f, -0.43f, p.z + 0.07f));
                }
            }
            // Sills, plates and door heads.
            foreach (float xe in new[] { frontIn, rearIn })
            {
                // The front and rear lines each get a sill, a top plate and a door head spanning
                // the full z range ±3.645.
                trim.Timber(V(xe - 0.085f, KhSillLo, -3.645f), V(xe + 0.085f, KhSillHi, 3.645f));
                trim.Timber(V(xe - 0.085f, KhPlateLo, -3.645f), V(xe + 0.085f, KhPlateHi, 3.645f));
                trim.Timber(V(xe - 0.065f, KhHead, flankIn), V(xe + 0.065f, 2.07f, backIn));
            }
            trim.Timber(V(frontIn + 0.08f, -0.437f, backIn - 0.085f), V(rearIn - 0.08f, -0.163f, backIn + 0.085f));
            // The flank sill starts at notchX, and a separate sill on the notch line closes the
            // cut-out corner. Together with the next line they keep the sill ring continuous round
            // the notch.
            trim.Timber(V(notchX - 0.105f, -0.437f, flankIn - 0.085f), V(rearIn - 0.08f, -0.163f, flankIn + 0.085f));
            trim.Timber(V(frontIn + 0.08f, -0.437f, notchZ - 0.085f), V(notchX + 0.105f, -0.163f, notchZ + 0.085f));
            trim.Timber(V(notchX - 0.085f, KhSillLo, flankIn + 0.08f), V(notchX + 0.085f, KhSillHi, notchZ - 0.08f));
            foreach (float ze in new[] { flankIn, backIn })
            {
                trim.Timber(V(frontIn + 0.08f, 2.543f, ze - 0.085f), V(rearIn - 0.08f, 2.737f, ze + 0.085f));
                trim.Timber(V(ze < 0f ? notchX : frontIn, 2.003f, ze - 0.065f), V(rearIn, 2.067f, ze + 0.065f));
            }
            trim.Timber(V(frontIn, 2.003f, notchZ - 0.065f), V(notchX, 2.067f, notchZ + 0.065f));
            trim.Timber(V(notchX - 0.065f, KhHead, flankIn), V(notchX + 0.065f, 2.07f, notchZ));

            // The underside of the roof deck at a given x. Every gable, end wall and rafter below
            // is cut to it.
            System.Func<float, float> ceil = x => KhMainTop(x) - KhDeck;

            // The gables over the two long walls, each with a round window.
            foreach (var gw in new[] { back, flank })
            {
                // e = 0 is the outer face: it sits at depth 0, starts at 2.73 and reaches KhHX. e
                // = 1 is the inner face: it sits at depth KhWT, starts at the 2.54 loft floor and
                // reaches inX1. The middle piece from -1.25 to 1.25 holds the round hole and is
                // topped by a triangle up to ceil(0). Two trapezoids on each side run out to the
                // eave.
                for (int e = 0; e < 2; e++)
                {
                    float depth = e == 0 ? 0f : KhWT;
                    float foot = e == 0 ? 2.73f : 2.54f;
                    float reach = e == 0 ? KhHX : inX1;
                    Vector3 nrm = e == 0 ? gw.Out : -gw.Out;
                    KhRoundHole(plaster, gw, depth, nrm, -1.25f, 1.25f, foot, ceil(1.25f), 0f, KhGableWinY, KhGableWinR, 16);
                    plaster.Poly(new[] { gw.P(-1.25f, ceil(1.25f), depth), gw.P(0f, ceil(0f), depth),
                        gw.P(1.25f, ceil(1.25f), depth) }, nrm, Vector3.right, up);
                    foreach (float sg in new[] { -1f, 1f })
                    {
                        plaster.Face(gw.P(sg * 1.25f, foot, depth), gw.P(sg * 1.25f, ceil(1.25f), depth),
                            gw.P(sg * 2.5f, ceil(2.5f), depth), gw.P(sg * 2.5f, foot, depth), nrm, Vector3.right, up);
                        plaster.Face(gw.P(sg * 2.5f, foot, depth), gw.P(sg * 2.5f, ceil(2.5f), depth),
                            gw.P(sg * reach, ceil(reach), depth), gw.P(sg * reach, foot, depth), nrm, Vector3.right, up);
                    }
                }
                // The grate is added once per wall, after both faces, since it spans the whole
                // thickness.
                RoundGrate(gw, 0f, KhGableWinY, KhGableWinR);
            }
            // The end walls above the plate.
            foreach (float sd in new[] { -1f, 1f })
            {
                // The outer face is at ±KhHX and the inner one at ±3.63. Min and Max order the
                // collider's corners so the same call works on both ends.
                Vector3 nrm = sd < 0f ? Vector3.left : Vector3.right;
                float lx = sd * 3.63f;
                plaster.Face(V(sd * KhHX, 2.73f, -3.6f), V(sd * KhHX, ceil(KhHX), -3.6f), V(sd * KhHX, ceil(KhHX), 3.6f),
                    V(sd * KhHX, 2.73f, 3.6f), nrm, Vector3.forward, up);
                plaster.Face(V(lx, 2.54f, inZ0), V(lx, ceil(lx), inZ0), V(lx, ceil(lx), inZ1),
                    V(lx, 2.54f, inZ1), -nrm, Vector3.forward, up);
                BoxCol(t, "house wall", V(Mathf.Min(lx, sd * KhHX), KhPlateHi, -3.6f), V(Mathf.Max(lx, sd * KhHX),
                    ceil(KhHX), 3.6f));
            }

            // Ten strips, 0.75 wide, cover x from -3.75 to 3.75: the last one starts at 3.0, and
            // 3.75 fails the 3.74 test. Each strip stops at the lower of the two ceiling heights
            // at its edges, so it never pokes through the roof.
            for (float gxs = -3.75f; gxs < 3.74f; gxs += 0.75f)
            {
                float top = Mathf.Min(ceil(gxs), ceil(gxs + 0.75f));
                BoxCol(t, "house gable", V(gxs, KhPlateHi, inZ1), V(gxs + 0.75f, top, 3.6f));
                BoxCol(t, "house gable", V(gxs, KhPlateHi, -3.6f), V(gxs + 0.75f, top, inZ0));
            }
            // Two floor boxes form an L that leaves out the corner where x < KhNotchX and z <
            // KhNotchZ.
            BoxCol(t, "house floor", V(-3.75f, -0.3f, KhNotchZ), V(KhHX, 0f, 3.6f));
            BoxCol(t, "house floor", V(KhNotchX, -0.3f, -3.6f), V(KhHX, 0f, KhNotchZ));

            // THE FLOOR: tatami, each laid lengthwise along its longer side.
            System.Action<float, float, float, float> tatami = (x0, x1, z0, z1) =>
            {
                // The vertex order is chosen so the texture's second UV axis always runs along the
                // mat's longer side. A square mat takes the first branch.
                if (z1 - z0 >= x1 - x0)
                {
                    mats.FaceUV(V(x0, 0f, z0), V(x0, 0f, z1), V(x1, 0f, z1), V(x1, 0f, z0), up,
                        new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
                    return;
                }
                mats.FaceUV(V(x0, 0f, z0), V(x1, 0f, z0), V(x1, 0f, z1), V(x0, 0f, z1), up,
                    new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            };
            // With porchZ = -1.38, the rows run -1.38 to 0.42 (1.8 deep), 0.42 to 1.32 (0.9), and
            // 1.32 to 3.12. matW is 7.26 / 8 = 0.9075. So the outer rows hold eight 0.9075 × 1.8
            // mats each, and the middle row holds four 1.815 × 0.9 mats.
            float matZ0 = porchZ, matZ3 = inZ1 - 0.36f, matZ1 = matZ0 + 1.8f, matZ2 = matZ1 + 0.9f;
            float matW = (inX1 - inX0) / 8f;
            for (int k = 0; k < 8; k++)
            {
                tatami(inX0 + k * matW, inX0 + (k + 1) * matW, matZ0, matZ1);
                tatami(inX0 + k * matW, inX0 + (k + 1) * matW, matZ2, matZ3);
            }
            for (int k = 0; k < 4; k++)
                tatami(inX0 + k * 2f * matW, inX0 + (k + 1) * 2f * matW, matZ1, matZ2);
            // The lean-to gets five mats, each (3.63 + 1.18) / 5 = 0.962 wide and 1.8 deep, from
            // inZ0 + 0.3 to porchZ.
            float leanW = (inX1 - leanX) / 5f;
            for (int k = 0; k < 5; k++)
                tatami(leanX + k * leanW, leanX + (k + 1) * leanW, inZ0 + 0.3f, porchZ);
            // Boards fill the 0.36 strip behind the back row and the 0.3 strip in front of the
            // lean-to mats.
            planksAcross.Box(V(inX0, -0.04f, matZ3), V(inX1, 0f, inZ1));
            planksAcross.Box(V(leanX, -0.04f, inZ0), V(inX1, 0f, inZ0 + 0.3f));

            // THE CEILING, with the hatch to the loft left open.
            float ceilX = 3.7f, ceilZ = 3.55f;
            // The first box spans the full width up to KhHatchZ0. Beyond that, boxes on either
            // side leave the hatch open from KhHatchX0 to KhHatchX1. The colliders follow the same
            // three boxes but start at 2.42.
            planks.Box(V(-ceilX, KhCeil, -ceilZ), V(ceilX, 2.54f, KhHatchZ0));
            planks.Box(V(-ceilX, KhCeil, KhHatchZ0), V(KhHatchX0, 2.54f, ceilZ));
            planks.Box(V(KhHatchX1, KhCeil, KhHatchZ0), V(ceilX, 2.54f, ceilZ));
            BoxCol(t, "house ceiling", V(-ceilX, 2.42f, -ceilZ), V(ceilX, 2.54f, KhHatchZ0));
            BoxCol(t, "house ceiling", V(-ceilX, 2.42f, KhHatchZ0), V(KhHatchX0, 2.54f, ceilZ));
            BoxCol(t, "house ceiling", V(KhHatchX1, 2.42f, KhHatchZ0), V(ceilX, 2.54f, ceilZ));
            // Seven joists at 0.9 spacing, at z = -2.85 to 2.55.
            for (int k = 0; k < 7; k++)
            {
                float jz = -2.85f + k * 0.9f;
                trim.Timber(V(inX0 - 0.03f, 2.36f, jz - 0.05f), V(inX1 + 0.03f, 2.502f, jz + 0.05f));
            }
            // Two short joists frame the hatch zone from z = 2.58 to the back wall. The next line
            // adds a beam along z at x = 0 up to the hatch.
            foreach (float jx in new float[] { -0.35000002f, 2.25f })
                trim.Timber(V(jx - 0.05f, 2.363f, 2.58f), V(jx + 0.05f, 2.502f, inZ1 + 0.03f));
            trim.Timber(V(-0.09f, 2.1999998f, inZ0 - 0.03f), V(0.09f, 2.365f, 2.58f));

            // THE LOFT STAIR and its rail.
            float stepRise = 0.21166666f, stepRun = 0.24166666f, stringerDrop = 0.8758621f;
            // Tread k sits k runs back from KhStairFootX and k rises up: k = 1 gives x = foot -
            // 0.2417 and y = 0.2117. 0.21166666 is 2.54 / 12, so twelve rises reach the 2.54 loft
            // floor. Treads are visual only; the Ramp below is what is walked on.
            for (int k = 1; k < KhStairRisers; k++)
            {
                float sx = KhStairFootX - k * stepRun, sy = k * stepRise;
                cross.Timber(V(sx - 0.13f, sy - 0.04f, 2.6950002f), V(sx + 0.11f, sy, 3.405f));
            }
            foreach (float sz in new float[] { 2.68f, 3.42f })
                FeyBeam(cross, V(2.7199998f, -0.12f * stringerDrop - 0.1f, sz), V(KhStairTopX, 2.44f, sz), 0.04f, 0.24f);
            Ramp(t, "house loft stair", V(KhStairFootX, 0.02f, 3.0500002f), V(KhStairTopX, 2.56f, 3.0500002f), Vector3.forward, 0.78f, 0.1f);
            float railX = 2.2450001f, railZ = 2.585f;
            // The rail runs along the hatch edge at z = 2.585. Its end at railX gets bars at 1.0
            // and 0.5 above the loft floor, and a collider 1 m tall.
            FeyRail(t, trim, V(-0.26000002f, 2.54f, railZ), V(railX, 2.54f, railZ), false);
            foreach (float ry in new float[] { 1f, 0.5f })
                trim.Timber(V(railX - 0.028f, 2.54f + ry - 0.033f, railZ + 0.03f), V(railX + 0.028f, 2.54f + ry + 0.033f, inZ1 + 0.01f));
            BoxCol(t, "rail", V(railX - 0.04f, 2.54f, railZ), V(railX + 0.04f, 3.54f, inZ1));

            // THE ALCOVE.
            float alcoveX = inX1 - 0.75f, alcoveZ = -1.6f;
            // A raised 0.12 platform in the corner from alcoveX to inX1, with a dark edge strip
            // and one collider covering both.
            planks.Box(V(alcoveX + 0.02f, 0.002f, inZ0), V(inX1, 0.12f, alcoveZ));
            cross.Timber(V(alcoveX - 0.02f, 0.002f, inZ0), V(alcoveX + 0.02f, 0.125f, alcoveZ + 0.02f));
            BoxCol(t, "house alcove", V(alcoveX - 0.02f, 0f, inZ0), V(inX1, 0.12f, alcoveZ + 0.02f));
            // The round post is 0.06 in radius, but its collider is a box of 0.12 × 0.12 running
            // to KhCeil.
            trim.Log(V(alcoveX, 0.002f, alcoveZ - 0.02f), V(alcoveX, 2.51f, alcoveZ - 0.02f), 0.06f, 8);
            BoxCol(t, "house alcove post", V(alcoveX - 0.06f, 0f, alcoveZ - 0.08f), V(alcoveX + 0.06f, KhCeil, alcoveZ + 0.04f));
            // A beam at 1.75 to 1.83 with a plaster panel above it up to 2.51. The collider spans
            // both.
            trim.Timber(V(alcoveX - 0.03f, 1.75f, inZ0), V(alcoveX + 0.03f, 1.83f, alcoveZ - 0.06f));
            plaster.Box(V(alcoveX - 0.018f, 1.83f, inZ0), V(alcoveX + 0.018f, 2.51f, alcoveZ - 0.06f));
            BoxCol(t, "house alcove", V(alcoveX - 0.03f, 1.75f, inZ0), V(alcoveX + 0.03f, KhCeil, alcoveZ - 0.06f));

            // THE SHELVES.
            float shelfZ = KhSidePosts[1] + 0.15f;
            // The upper shelf spans shelfZ to shelfZ + 1 and the lower one spans shelfZ + 0.8 to
            // shelfZ + 1.75. They overlap by 0.2, and a strut stands between them at shelfZ + 0.9.
            trim.Timber(V(inX1 - 0.3f, 1.15f, shelfZ), V(inX1 + 0.01f, 1.18f, shelfZ + 1f));
            BoxCol(t, "house shelf", V(inX1 - 0.3f, 1.15f, shelfZ), V(inX1, 1.18f, shelfZ + 1f));
            trim.Timber(V(inX1 - 0.3f, 0.85f, shelfZ + 0.8f), V(inX1 + 0.01f, 0.88f, shelfZ + 1.75f));
            BoxCol(t, "house shelf", V(inX1 - 0.3f, 0.85f, shelfZ + 0.8f), V(inX1, 0.88f, shelfZ + 1.75f));
            trim.Timber(V(inX1 - 0.17f, 0.875f, shelfZ + 0.885f), V(inX1 - 0.14f, 1.155f, shelfZ + 0.915f));

            // THE DOORS.
            float doorIn = 0.0375f, doorLift = 0.016f, doorH = 1.992f - doorLift;
            float frontW = KhFrontPosts[1] - KhFrontPosts[0] - 0.11f;
            float frontZ = KhFrontPosts[0] + 0.055f;
            // The front door slides along z until its far edge meets inZ1 - 0.06.
            float frontSlide = inZ1 - 0.06f - (frontZ + frontW);
            // Only the front door's Transform is kept, because the sale board is mounted on it
            // further down.
            Transform frontDoor = KhSlidingDoor(t, "front sliding door", V(inX0 + doorIn, doorLift, frontZ), true, frontW, doorH,
                V(0f, 0f, frontSlide), wlayer, fir, paper, oak, estate, "front door");
            float backX = inX0 + 0.06f, backW = KhBackPosts[0] - 0.055f - backX;
            // The back door slides +x by its own width plus 0.01, and the porch door by its own
            // width.
            KhSlidingDoor(t, "back sliding door", V(backX, doorLift, inZ1 - doorIn), false, backW, doorH,
                V(backW + 0.01f, 0f, 0f), wlayer, fir, paper, oak, estate, "back door");
            float porchX = inX0 + 0.018f, porchW = porchMid - 0.055f - porchX;
            KhSlidingDoor(t, "porch sliding door", V(porchX, doorLift, porchZ + doorIn), false, porchW, doorH,
                V(porchW, 0f, 0f), wlayer, fir, paper, oak, estate, "porch door");
            // The tracks, top and bottom.
            foreach (var track in new[] { new[] { 0f, 0.012f }, new[] { 1.995f, 2.06f } })
            {
                // Each door gets a bottom track from 0 to 0.012 and a top track from 1.995 to
                // 2.06. The back and porch tracks are trimmed 0.001 at each end in height.
                cross.Timber(V(inX0 + 0.006f, track[0], KhFrontPosts[0]), V(inX0 + 0.07f, track[1], inZ1 - 0.015f));
                cross.Timber(V(backX - 0.01f, track[0] + 0.001f, inZ1 - 0.07f), V(KhBackPosts[1] - 0.1f, track[1] - 0.001f, inZ1 - 0.006f));
                cross.Timber(V(inX0 + 0.001f, track[0] + 0.001f, porchZ + 0.006f), V(notchX, track[1] - 0.001f, porchZ + 0.07f));
            }
            // A jamb fills the gap between the front wall and the back door's edge at backX.
            trim.Timber(V(inX0 + 0.005f, 0.012f, inZ1 - 0.058f), V(backX - 0.005f, 1.995f, inZ1 - 0.005f));

            // Two stone steps below each door.
            System.Action<KhWall, float, float> steps = (w, sa, sb) =>
            {
                // The first slab runs from -0.75 up to -0.2 and from -0.02 to -0.35 out from the
                // wall. The second runs from -0.75 up to -0.4 and out to -0.68. Both are 0.1 wider
                // than the doorway each side. The Ramp over them climbs from -0.6, 0.77 out, to
                // the floor at the wall.
                for (var e = 0; e < 2; e++)
                {
                    var big = w.P(sa - 0.1f, -0.75f, -0.02f - 0.33f * e);
                    var low = w.P(sb + 0.1f, -0.2f * (e + 1), -0.02f - 0.33f * (e + 1));
                    stones.Box(big, low);
                    BoxCol(t, "house step", big, low);
                }
                Ramp(t, "house steps", w.P((sa + sb) * 0.5f, -0.6f, -0.77f), w.P((sa + sb) * 0.5f, 0f, -0.02f),
                    w.Along, sb - sa + 0.2f, 0.1f);
            };
            // Steps and stepping stones are only made on flat ground.
            if (ground == null)
            {
                steps(front, KhFrontPosts[0] + KhPostHalf, KhFrontPosts[1] - KhPostHalf);
                steps(back, frontIn + KhPostHalf, KhBackPosts[0] - KhPostHalf);
                steps(porch, frontIn + KhPostHalf, porchMid - KhPostHalf);
                foreach (var sp in new[] { V(-2.9f, 0f, -2.75f), V(-2.55f, 0f, -3.45f), V(-2.75f, 0f, -4.2f) })
                    stones.Ball(V(sp.x, -0.6f, sp.z), V(0.36f, 0.07f, 0.3f), 6, 3);
            }

            // THE ROOF: the main pitch, three sheets each side of the ridge.
            float roofHalf = 3.85f;
            Vector3 fwd = Vector3.forward;
            // Along x, the breaks meet the gable pieces at 1.25 and 2.5, so sheets and gables
            // share edges.
            float[] roofBreaks = { 0f, 1.25f, 2.5f, KhHX };
            foreach (float nb in new[] { -1f, 1f })
            {
                for (int nc = 0; nc < 3; nc++)
                {
                    // xa is the sheet's edge nearer the ridge and xb the one nearer the eave,
                    // mirrored by nb for each side.
                    float xa = 0f + nb * roofBreaks[nc], xb = 0f + nb * roofBreaks[nc + 1];
                    float ya = KhMainTop(xa), yb = KhMainTop(xb);
                    roofBoards.Sheet(V(xa, ya + 0.012f, -roofHalf), V(xa, ya + 0.012f, roofHalf),
                        V(xb, yb + KhDeck, roofHalf), V(xb, yb + KhDeck, -roofHalf), 0.035f);
                    var slope = new Vector3(xb - xa, yb - ya, 0f).normalized;
                    var nrm = Vector3.Cross(slope, fwd).normalized;
                    // The underside normal is flipped whenever it points up, so the ceiling planks
                    // face into the loft on both sides.
                    if (nrm.y > 0f) nrm = -nrm;
                    planks.Face(V(xa, ya - KhDeck, -roofHalf), V(xa, ya - KhDeck, roofHalf),
                        V(xb, yb - KhDeck, roofHalf), V(xb, yb - KhDeck, -roofHalf), nrm, slope, fwd);
                    // Barge boards run along each sheet 0.02 inside both gable ends.
                    foreach (float ox in new[] { -roofHalf + 0.02f, roofHalf - 0.02f })
                        FeyBeam(trim, V(xa, ya - 0.03f, ox), V(xb, yb - 0.03f, ox), 0.035f, 0.15f);
                    Ramp(t, "house roof", V(xb, yb, 0f), V(xa, ya, 0f), fwd, 2f * roofHalf, 0.12f);
                    var lo = V(xb, yb - KhDeck, 0f);
                    var hi = V(xa, ya - KhDeck, 0f);
                    var pad = (hi - lo).normalized * 0.05f;
                    // The inside ramp is padded 0.05 past each end so neighbouring sheets'
                    // colliders overlap with no gap.
                    Ramp(t, "house roof (inside)", lo - pad, hi + pad, fwd, inZ1 - inZ0, 0.35f);
                    // On the first sheet the rafter starts 0.085 off the ridge to clear the ridge
                    // beam. On the last sheet it ends at ±3.66 rather than at the roof edge.
                    float rafterA = nc == 0 ? xa + nb * 0.085f : xa;
                    float rafterB = nc == 2 ? nb * 3.66f : xb;
                    foreach (float pl in new float[] { -2.4f, -0.8f, 0.8f, 2.4f })
                        FeyBeam(trim, V(rafterA, ceil(rafterA) - 0.06f, pl), V(rafterB, ceil(rafterB) - 0.06f, pl), 0.08f, 0.12f);
                }
            }
            // The ridge beam inside the loft, under x = 0.
            trim.Timber(V(-0.09f, ceil(0f) - 0.29f, inZ0 - 0.03f), V(0.09f, ceil(0.09f) - 0.003f, inZ1 + 0.03f));
            {
                // pr is 1.25 plus the headroom over the loft floor at x = 1.25, minus KhLoftLow,
                // divided by 0.8, and is clamped to 1.25..3.48. When that headroom equals
                // KhLoftLow, pr is 1.25. The two stops are 0.1 thick, 2.54 to 3.59 high, at ±pr.
                float pr = Mathf.Clamp(1.25f + (KhMainTop(1.25f) - KhDeck - 2.54f - KhLoftLow) / 0.8f, 1.25f, 3.48f);
                foreach (var ps in new[] { -1f, 1f })
                    BoxCol(t, "house loft low stop", V(0f + ps * pr, 2.54f, inZ0), V(0f + ps * (pr + 0.1f), 3.59f, inZ1));
            }
            // The ridge log and its two end caps.
            ridge.Log(V(0f, 5.8575f, -roofHalf - 0.08f), V(0f, 5.8575f, roofHalf + 0.08f), 0.16f, 8);
            ridge.Log(V(0f, 5.8775f, -roofHalf - 0.17f), V(0f, 5.8775f, -roofHalf - 0.05f), 0.22f, 8);
            ridge.Log(V(0f, 5.8775f, roofHalf + 0.05f), V(0f, 5.8775f, roofHalf + 0.17f), 0.22f, 8);

            // THE EAVES: a skirt roof round all four sides, on posts.
            System.Func<int, float, float, Vector3> eave = (face, a, d) =>
            {
                // a is the position along the side and d the distance out from the wall. Face 0 is
                // +x, face 1 is -x, face 2 is +z and any other face is -z. Faces 0 and 1 run along
                // z, so their lift uses half-length 3.6; faces 2 and 3 use KhHX.
                float bow = KhSkirtTop(d) + KhEaveLift(a, d, face < 2 ? 3.6f : KhHX);
                switch (face)
                {
                    case 2: return V(a, bow, 3.6f + d);
                    case 1: return V(-3.75f - d, bow, a);
                    case 0: return V(KhHX + d, bow, a);
                }
                return V(a, bow, -3.6f - d);
            };
            // Two rings: 0 to 1.3 and 1.3 to 1.8 out from the wall.
            float[] eaveDs = { 0f, 1.3f, 1.8f };
            float eaveOut = 1.53f;
            // On uneven ground the eave posts stop at -0.02; on flat ground they go down to -0.9.
            float postFoot = ground != null ? -0.02f : -0.90000004f;
            // underLift equals deckLift, so the soffit sits as far below the eave line as the deck
            // edge sits above it.
            Vector3 sheetLift = up * 0.012f, deckLift = up * KhDeck, underLift = up * KhDeck, fasciaDrop = up * 0.11f;
            for (int pw = 0; pw < 4; pw++)
            {
                float px = pw < 2 ? 3.6f : KhHX;
                Vector3 outward = pw == 0 ? Vector3.right : pw == 1 ? Vector3.left : pw == 2 ? fwd : Vector3.back;
                Vector3 along = pw < 2 ? fwd : Vector3.right;
                Vector3 drip = outward * -0.03f;
                for (int qz = 0; qz < 6; qz++)
                {
                    // Six segments per side. Their ends are scaled by px + d, so each segment fans
                    // out with distance and the outer corners reach the hips. qz = 0 gives rb = -1
                    // and rf = -2/3.
                    float rb = -1f + 2f * qz / 6f;
                    float rf = -1f + 2f * (qz + 1) / 6f;
                    for (int rl = 0; rl < 2; rl++)
                    {
                        float dIn = eaveDs[rl], dOut = eaveDs[rl + 1];
                        var e0 = eave(pw, rb * (px + dIn), dIn);
                        var e1 = eave(pw, rf * (px + dIn), dIn);
                        var e2 = eave(pw, rb * (px + dOut), dOut);
                        var e3 = eave(pw, rf * (px + dOut), dOut);
                        var down = (e2 + e3 - (e0 + e1)).normalized;
                        var n = Vector3.Cross(down, along).normalized;
                        // The normal is flipped up if needed, so the boards face the sky and the
                        // soffit (-n) faces the ground.
                        if (n.y < 0f) n = -n;
                        roofBoards.Face(e0 + sheetLift, e1 + sheetLift, e3 + deckLift, e2 + deckLift, n, down, along);
                        planks.Face(e0 - underLift, e1 - underLift, e3 - underLift, e2 - underLift, -n, down, along);
                        // The inner ring's outer edge gets a small riser between deck and sheet
                        // where the two rings meet. The outer ring instead gets a 0.11 fascia, and
                        // a drip edge set 0.03 back toward the wall.
                        if (rl == 0)
                            roofBoards.Face(e2 + deckLift, e3 + deckLift, e3 + sheetLift, e2 + sheetLift, outward, along, up);
                        else
                        {
                            // The fascia and its drip edge.
                            trim.Face(e2 + deckLift, e3 + deckLift, e3 - fasciaDrop, e2 - fasciaDrop, outward, along, up);
                            trim.Face(e2 - fasciaDrop, e3 - fasciaDrop, e3 - fasciaDrop + drip, e2 - fasciaDrop + drip, Vector3.down, along, outward);
                            trim.Face(e2 - underLift + drip, e3 - underLift + drip, e3 - fasciaDrop + drip, e2 - fasciaDrop + drip, -outward, along, up);
                        }
                    }
                    // Rafters sit at the five inner segment boundaries. qz = 0 is skipped because
                    // the corner boundary is covered by the hip beams.
                    if (qz > 0)
                        FeyBeam(trim, eave(pw, rb * (px + 0.03f), 0.03f) - up * 0.095f, eave(pw, rb * (px + eaveOut), eaveOut) - up * 0.095f, 0.06f, 0.1f);
                }
                for (int st = 0; st < 3; st++)
                {
                    float sx = -1f + 2f * st / 3f;
                    float ta = -1f + 2f * (st + 1) / 3f;
                    var tb = eave(pw, sx * (px + eaveOut), eaveOut) - up * 0.115f;
                    var tc = eave(pw, ta * (px + eaveOut), eaveOut) - up * 0.115f;
                    FeyBeam(trim, tb, tc, 0.09f, 0.14f);
                    // Faces 0 and 1 post both corners (their first beam's start, and the last
                    // beam's end at st = 2). Faces 2 and 3 skip st = 0, so each corner gets one
                    // post. That makes 4 + 4 + 2 + 2 = 12 eave posts.
                    if (st > 0 || pw < 2)
                    {
                        trim.Timber(V(tb.x - 0.055f, postFoot, tb.z - 0.055f), V(tb.x + 0.055f, tb.y, tb.z + 0.055f));
                        BoxCol(t, "house eave post", V(tb.x - 0.055f, postFoot, tb.z - 0.055f), V(tb.x + 0.055f, tb.y, tb.z + 0.055f));
                    }
                    if (st == 2 && pw < 2)
                    {
                        trim.Timber(V(tc.x - 0.055f, postFoot, tc.z - 0.055f), V(tc.x + 0.055f, tc.y, tc.z + 0.055f));
                        BoxCol(t, "house eave post", V(tc.x - 0.055f, postFoot, tc.z - 0.055f), V(tc.x + 0.055f, tc.y, tc.z + 0.055f));
                    }
                }
                // One walkable ramp per side, from the outer edge at 1.8 to the wall, 2 × (px +
                // 0.9) wide.
                Ramp(t, "house roof", eave(pw, 0f, 1.8f), eave(pw, 0f, 0f), along, 2f * (px + 0.9f), 0.1f);
            }
            // The hips at the four corners.
            foreach (float hx in new[] { -1f, 1f })
                foreach (float hz in new[] { -1f, 1f })
                {
                    // hip(d, dy) is the corner point d out along both axes with the same skirt
                    // height and lift as the sides, so the hip beams follow the sheets' meeting
                    // line.
                    System.Func<float, float, Vector3> hip = (d, dy) =>
                        V(hx * (KhHX + d), KhSkirtTop(d) + KhEaveLift(KhHX + d, d, KhHX) + dy, hz * (3.6f + d));
                    FeyBeam(trim, hip(0.02f, 0.075f), hip(1.3f, 0.075f), 0.1f, 0.04f);
                    FeyBeam(trim, hip(1.3f, 0.075f), hip(1.8299999f, 0.075f), 0.1f, 0.04f);
                    FeyBeam(trim, hip(0.03f, -0.095f), hip(eaveOut, -0.095f), 0.07f, 0.1f);
                }
            // The vent in the skirt roof over the flank wall.
            {
                // The vent sits on the -z skirt. It has two long frame beams, two short ones, and
                // six slats at sevenths between ventX0 and ventX1, with a cover tilted up out of
                // the slope.
                float ventX0 = KhVent[0], ventX1 = KhVent[1], ventD0 = KhVent[2], ventD1 = KhVent[3];
                System.Func<float, float, float, Vector3> vent = (x, d, dy) => V(x, KhSkirtTop(d) + dy, -3.6f - d);
                FeyBeam(trim, vent(ventX0 - 0.04f, ventD0, 0.1f), vent(ventX1 + 0.04f, ventD0, 0.1f), 0.07f, 0.13f);
                FeyBeam(trim, vent(ventX0 - 0.04f, ventD1, 0.1f), vent(ventX1 + 0.04f, ventD1, 0.1f), 0.07f, 0.13f);
                FeyBeam(trim, vent(ventX0, ventD0 + 0.03f, 0.101f), vent(ventX0, ventD1 - 0.03f, 0.101f), 0.07f, 0.126f);
                FeyBeam(trim, vent(ventX1, ventD0 + 0.03f, 0.101f), vent(ventX1, ventD1 - 0.03f, 0.101f), 0.07f, 0.126f);
                for (int k = 1; k <= 6; k++)
                {
                    float vx = Mathf.Lerp(ventX0, ventX1, k / 7f);
                    FeyBeam(trim, vent(vx, ventD0 + 0.02f, 0.15f), vent(vx, ventD1 - 0.02f, 0.15f), 0.07f, 0.025f);
                }
                ridge.Face(vent(ventX0, ventD0, 0.07f), vent(ventX0, ventD1, 0.07f), vent(ventX1, ventD1, 0.07f), vent(ventX1, ventD0, 0.07f),
                    new Vector3(0f, 1f, -0.25f).normalized, Vector3.right, new Vector3(0f, 0.25f, 1f).normalized);
            }

            // From here the collected geometry is handed over with its material. Roof boards get
            // the tinted copy, which may be null.
            trim.Make(t, "house timber", fir);
            cross.Make(t, "house dark timber", oak);
            plaster.Make(t, "house plaster", cream);
            shoji.Make(t, "house shoji paper", paper);
            wainscot.Make(t, "house dado boards", cedB);
            planks.Make(t, "house planks", firB);
            planksAcross.Make(t, "house planks (across)", firB);
            roofBoards.Make(t, "house roof boards", roofB);
            stones.Make(t, "house stones", foundation);
            ridge.Make(t, "house ridge", ridgeBoard);
            mats.Make(t, "house straw mats", straw);

            // Three indoor zones: the main room, the lean-to, and the loft above its 2.54 floor.
            // They are inset 0.15 from the walls.
            Interior(t, "Kicia Bay house indoors", V(inX0 + 0.15f, 0f, porchZ + 0.15f),
                V(inX1, ceil(0f), inZ1 - 0.15f));
            Interior(t, "Kicia Bay house lean-to indoors", V(leanX, 0f, inZ0),
                V(inX1, KhCeil, porchZ + 0.15f + 0.05f));
            Interior(t, "Kicia Bay house loft indoors",
                V(inX0, 2.6399999f, inZ0), V(inX1, ceil(0f), porchZ + 0.15f + 0.05f));

            // THE RAIN BOX.
            var rainStop = new GameObject("house rain stop") { layer = 2 };
            rainStop.transform.SetParent(t, false);
            rainStop.transform.localPosition = V(0f, 2.6f, 0f);
            var rainBox = rainStop.AddComponent<BoxCollider>();
            rainBox.isTrigger = true;
            rainBox.size = V(10.8f, 6.5f, 10.499999f);
            _rainBoxes.Add(rainBox);

            if (estate != null)
            {
                estate.building = root;
                // The sale board is hung on the front door's inner side, halfway across and 1.45
                // up, turned 180 degrees. It is only made when the estate is locked and the door
                // exists.
                if (MaleficLocked(estate) && frontDoor != null)
                    estate.sign = MaleficSaleBoard(frontDoor, estate, V(frontW * 0.5f, 1.45f, 0.0375f), Quaternion.Euler(0f, 180f, 0f), fir);
            }

            // Counts triangles over all child meshes, including inactive ones, for the log line.
            // Meshes that are null are skipped.
            int tri = 0;
            foreach (var dq in root.GetComponentsInChildren<MeshFilter>(true))
                if (dq.sharedMesh != null) tri += dq.sharedMesh.triangles.Length / 3;
            // The sizes in the text are fixed numbers, not measured from the geometry. The wood
            // note calls FeyWood again to report whether the wood textures were found.
            Logger.LogInfo("CalvoTix: the Kicia Bay house built - " + 7.5f + " by " + 7.2f
                + " m, its floor " + 0.6f + " m over the ground, the ceiling at " + KhCeil + " m, the ridge at " + KhRidgeY
                + " m; " + tri + " triangles; woods " + (FeyWood("fir_trim.jpg") != null ? "from the DLL" : "NOT read - the old ones")
                + "; " + (estate == null ? "no sale given: its doors open to anyone."
                    : estate.pb == null ? "not saved (its save number is taken)."
                    : MaleficLocked(estate) ? "for sale for " + estate.pb.price + " gold, the board on its front door."
                    : estate.Bought ? "yours." : "open to anyone (F1)."));
            return root;
        }
    }
}
