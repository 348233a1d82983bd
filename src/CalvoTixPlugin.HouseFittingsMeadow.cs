/*
 * Builds pieces of a farm house and its grounds at runtime: plank floors framed around a hatch
 * opening, solid stairs with a ramp, post-and-bar railings, hinged door leaves, and a balcony with
 * its own door and casing. It also hands rain-blocking box colliders to the game's rain particle
 * systems, and plants meadow flowers and greens into terrain detail layers. RainBoxesTick keeps
 * _rainBoxes, _rainBoxTick and _rainBoxNotes across calls and does its work at most every two
 * seconds. SowMeadow first calls MeadowKinds, which appends borrowed plant prototypes to a terrain
 * once and caches their layer indices in _meadowKinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // A plank floor on joists, with an opening left for a hatch.
        private static void Floor(Transform h, Mb boards, Mb beamsIn, float top, float x0, float x1, float z0, float z1, Rect hole, string name, bool timber = false, bool trimToFront = false, Rect wallUnder = default(Rect))
        {
            JoistMaker joists = new JoistMaker { m = beamsIn, timber = timber };
            // Front joists are split at the hatch's left edge only when trimToFront is set, that
            // edge lies more than 5 cm inside the floor, and the opening starts more than about 13
            // cm behind z0. When that holds, the left trimmer also runs all the way back to z0.
            bool splitFront = trimToFront && hole.xMin > x0 + 0.05f && hole.xMin < x1 - 0.05f && hole.yMin - 0.08f > z0 + 0.05f;
            // The boards are 5 cm thick under the top surface, and the joists hang a further 16 cm
            // below the boards.
            float under = top - 0.05f;
            float joistBottom = under - 0.16f;

            // Rect y is used as world z here. These are four strips around the opening: the
            // full-width strip in front, the full-width strip behind, and the two side strips
            // beside it. Example: floor x 0..6, z 0..8 with hole x 2..3, z 5..7 gives 0..6 by
            // 0..5, 0..6 by 7..8, 0..2 by 5..7 and 3..6 by 5..7.
            List<Rect> strips = new List<Rect>
            {
                new Rect(x0, z0, x1 - x0, hole.yMin - z0),
                new Rect(x0, hole.yMax, x1 - x0, z1 - hole.yMax),
                new Rect(x0, hole.yMin, hole.xMin - x0, hole.height),
                new Rect(hole.xMax, hole.yMin, x1 - hole.xMax, hole.height)
            };
            foreach (Rect strip in strips)
            {
                // A hatch touching a floor edge leaves a zero-width or negative strip, and that
                // strip is dropped rather than built.
                if (strip.width < 0.01f || strip.height < 0.01f)
                {
                    continue;
                }
                boards.Box(V(strip.xMin, under, strip.yMin), V(strip.xMax, top, strip.yMax));
                // The walkable collider is 20 cm deep even though the visible boards are only 5
                // cm, so the walk surface is backed by a thicker solid.
                BoxCol(h, name, V(strip.xMin, top - 0.2f, strip.yMin), V(strip.xMax, top, strip.yMax));
            }

            // Joists sit 0.6 m apart, starting 0.3 m from z0 and stopping before 0.1 m short of
            // z1. Example: z0 0 and z1 8 give 13 joists, at 0.3, 0.9 and so on up to 7.5.
            for (float z = z0 + 0.3f; z < z1 - 0.1f; z += 0.6f)
            {
                // A joist within 8 cm of the opening's z span would cross the hole, so it is cut
                // into a left piece and a right piece. Either piece is left out when the hole
                // reaches that floor edge, or when the piece would lie along the wall below.
                if (z > hole.yMin - 0.08f && z < hole.yMax + 0.08f)
                {
                    if (hole.xMin > x0 + 0.05f && !AlongWall(wallUnder, x0, hole.xMin, z, 0.08f))
                    {
                        joists.Box(V(x0, joistBottom, z - 0.04f), V(hole.xMin, under, z + 0.04f));
                    }
                    if (hole.xMax < x1 - 0.05f && !AlongWall(wallUnder, hole.xMax, x1, z, 0.08f))
                    {
                        joists.Box(V(hole.xMax, joistBottom, z - 0.04f), V(x1, under, z + 0.04f));
                    }
                }
                else if (splitFront && z < hole.yMin)
                {
                    // The two pieces stop 4 cm either side of hole.xMin, leaving room for the left
                    // trimmer that runs through to z0 in this case.
                    joists.Box(V(x0, joistBottom, z - 0.04f), V(hole.xMin - 0.04f, under, z + 0.04f));
                    joists.Box(V(hole.xMin + 0.04f, joistBottom, z - 0.04f), V(x1, under, z + 0.04f));
                }
                else
                {
                    joists.Box(V(x0, joistBottom, z - 0.04f), V(x1, under, z + 0.04f));
                }
            }

            // Trimmers along both sides of the opening.
            for (int side = 0; side < 2; side++)
            {
                // Each trimmer normally runs from 8 cm before the opening to 8 cm past it. If the
                // wall below covers this x and ends inside that last 8 cm, the trimmer stops 2 mm
                // short of the wall's end instead.
                float x = side == 0 ? hole.xMin : hole.xMax;
                float zEnd = hole.yMax + 0.08f;
                if (wallUnder.width > 0f && x >= wallUnder.xMin - 0.01f && x <= wallUnder.xMax + 0.01f && wallUnder.yMin <= hole.yMax + 0.01f && wallUnder.yMax >= hole.yMax && wallUnder.yMax < zEnd)
                {
                    zEnd = wallUnder.yMax - 0.002f;
                }
                // A trimmer is built only when its x lies more than 5 cm inside the floor; at an
                // edge, the edge itself bounds the opening.
                if (x > x0 + 0.05f && x < x1 - 0.05f)
                {
                    joists.Box(V(x - 0.04f, joistBottom, side == 0 && splitFront ? z0 : hole.yMin - 0.08f), V(x + 0.04f, under, zEnd));
                }
            }

            // Headers across the ends of the opening.
            foreach (float z in new float[] { hole.yMin, hole.yMax })
            {
                // The headers are raised 3 mm and lowered 1 mm, so their faces do not lie in the
                // same planes as the trimmers and joists they meet.
                joists.Box(V(hole.xMin, joistBottom + 0.003f, z - 0.04f), V(hole.xMax, under - 0.001f, z + 0.04f));
            }
        }

        /// <summary>
        /// Rect w is a wall footprint, with y standing for z; the default empty Rect has zero width
        /// and never matches. A joist from xa to xb at z counts as along the wall when its span
        /// fits inside the wall's x range (1 cm slack) and its band of width jw overlaps the wall's
        /// z band. Example: wall z 4.9..5.1 with jw 0.08 matches z between 4.86 and 5.14.
        /// </summary>
        private static bool AlongWall(Rect w, float xa, float xb, float z, float jw)
        {
            return w.width > 0f && xa >= w.xMin - 0.01f && xb <= w.xMax + 0.01f && Mathf.Abs(z - w.center.y) < (w.height + jw) * 0.5f;
        }

        // Fifteen solid steps plus a walkable ramp over them.
        private static void Stair(Transform h, Mb steps, float x0, float x1, float zFoot, float zTop, float yFoot, float yTop, bool up, string name)
        {
            // The height is split into 16 rises for only 15 steps, so the top step stands one rise
            // below yTop and the last rise is the landing. Example: 0 to 3.2 m gives rises of 0.2
            // m and step tops from 0.2 to 3.0 m.
            float rise = (yTop - yFoot) / 16f;
            // dir lets the stair climb toward either larger or smaller z, and Min/Max below keep
            // each box's corners ordered either way.
            float dir = Mathf.Sign(zTop - zFoot);
            float run = Mathf.Abs(zTop - zFoot) / 15f;
            for (int step = 0; step < 15; step++)
            {
                float za = zFoot + dir * step * run;
                float zb = zFoot + dir * (step + 1) * run;
                float y = yFoot + (step + 1) * rise;
                // Every step box starts at yFoot, so each step is a solid block down to the floor
                // rather than a floating tread.
                Vector3 lo = V(x0, yFoot, Mathf.Min(za, zb));
                Vector3 hi = V(x1, y, Mathf.Max(za, zb));
                steps.Box(lo, hi);
                BoxCol(h, name + " step", lo, hi);
            }
            // The ramp runs along the stair's centre line from foot to top, 2 cm above the step
            // edges, across the full stair width.
            Ramp(h, name, V((x0 + x1) * 0.5f, yFoot + 0.02f, zFoot), V((x0 + x1) * 0.5f, yTop + 0.02f, zTop), Vector3.right, x1 - x0, 0.1f);
        }

        private static void Rail(Transform h, Mb m, Vector3 a, Vector3 b, bool stair = false)
        {
            Vector3 span = b - a;
            // Length is measured in the horizontal plane only, so a steep stair rail is judged by
            // its run, not its slope length.
            float length = new Vector2(span.x, span.z).magnitude;
            if (length < 0.1f)
            {
                return;
            }

            // There is at least one post per metre plus one, so posts are never more than 1 m
            // apart. Example: a 2.3 m rail gives ceil(2.3) + 1 = 4 posts, about 0.77 m apart.
            int posts = Mathf.Max(2, Mathf.CeilToInt(length) + 1);
            for (int i = 0; i < posts; i++)
            {
                // Dividing by posts - 1 puts the first post exactly at a and the last exactly at
                // b.
                Vector3 p = Vector3.Lerp(a, b, (float)i / (float)(posts - 1));
                m.Box(V(p.x - 0.035f, p.y, p.z - 0.035f), V(p.x + 0.035f, p.y + 1f, p.z + 0.035f));
            }

            // Stair rails get only the 1 m top bar; level rails also get a mid bar at 0.5 m.
            foreach (float height in stair ? new float[] { 1f } : new float[] { 1f, 0.5f })
            {
                Vector3 start = a + Vector3.up * height;
                Vector3 end = b + Vector3.up * height;
                Vector3 along = (end - start).normalized;
                // side is horizontal and square to the rail, and lift is square to both side and
                // the rail, so the bar tilts with a sloping rail. The result is a bar 6 cm wide
                // and 7 cm tall made of top, two sides and bottom, with open ends.
                Vector3 side = Vector3.Cross(Vector3.up, along).normalized * 0.03f;
                Vector3 lift = Vector3.Cross(along, side).normalized * 0.035f;
                m.Face(start - side + lift, end - side + lift, end + side + lift, start + side + lift, Vector3.up, along, side.normalized);
                m.Face(start - side - lift, end - side - lift, end - side + lift, start - side + lift, -side.normalized, along, Vector3.up);
                m.Face(start + side - lift, end + side - lift, end + side + lift, start + side + lift, side.normalized, along, Vector3.up);
                m.Face(start - side - lift, end - side - lift, end + side - lift, start + side - lift, Vector3.down, along, side.normalized);
            }

            if (!stair)
            {
                // The collider is an axis-aligned box over both ends, padded 4 cm and 1 m tall, so
                // a diagonal rail blocks its whole bounding box. Example: a rail from (0,0,0) to
                // (3,0,3) gets a collider of 3.08 by 1 by 3.08 m. Stair rails get no collider
                // here.
                Vector3 lo = Vector3.Min(a, b) - new Vector3(0.04f, 0f, 0.04f);
                Vector3 hi = Vector3.Max(a, b) + new Vector3(0.04f, 1f, 0.04f);
                BoxCol(h, "rail", lo, hi);
            }
        }

        // Hangs a door leaf on its own hinge; the back face takes the front face's texture mapping.
        private Transform HangLeaf(Transform h, string name, List<HTri> leafTris, Bounds door, bool back, float wallZ, int layer, MaleficEstate estate, Material paint, float xAt = 0f)
        {
            // The hinge point is LeafHingeIn inside the door's left edge, at its bottom and on its
            // far z face.
            Vector3 pivot = new Vector3(door.min.x + LeafHingeIn, door.min.y, door.max.z);
            GameObject hinge = new GameObject(name);
            hinge.transform.SetParent(h, false);
            if (!back)
            {
                hinge.transform.localPosition = pivot;
            }
            else
            {
                // For a back door the hinge turns 180 degrees about y, and its z works out to
                // minus door.max.z, mirroring the front pivot across z = 0. Its x is measured from
                // xAt plus half the door width.
                float reach = door.max.z + Mathf.Abs(wallZ);
                hinge.transform.localPosition = V(xAt + door.size.x * 0.5f - LeafHingeIn, door.min.y, Mathf.Abs(wallZ) - reach);
                hinge.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }

            HTri front = null;
            // The front face is taken as the largest triangle whose normal points mostly toward
            // -z.
            foreach (HTri tri in leafTris)
            {
                if (tri.n.z < -0.9f && (front == null || tri.area > front.area))
                {
                    front = tri;
                }
            }

            Func<Vector3, Vector2> frontUv = null;
            if (front != null)
            {
                // Solves the 2x2 system that maps the front triangle's x,y positions to its UVs.
                // The result is an affine map giving UV from any point's x and y, with z ignored.
                // A degenerate triangle (determinant near zero) leaves frontUv null, and every
                // triangle then keeps its own UVs.
                float e1x = front.b.x - front.a.x;
                float e1y = front.b.y - front.a.y;
                float e2x = front.c.x - front.a.x;
                float e2y = front.c.y - front.a.y;
                float det = e1x * e2y - e2x * e1y;
                if (Mathf.Abs(det) > 1e-06f)
                {
                    Vector2 du1 = front.ub - front.ua;
                    Vector2 du2 = front.uc - front.ua;
                    Vector2 perX = (du1 * e2y - du2 * e1y) / det;
                    Vector2 perY = (du2 * e1x - du1 * e2x) / det;
                    HTri source = front;
                    frontUv = p => source.ua + perX * (p.x - source.a.x) + perY * (p.y - source.a.y);
                }
            }

            // Vertices are shifted by the pivot so the leaf's local origin is the hinge point;
            // turning the hinge transform then swings the leaf about its edge. Normals are copied
            // unchanged.
            List<HTri> moved = new List<HTri>();
            foreach (HTri tri in leafTris)
            {
                // Only triangles facing mostly +z, the leaf's back face, are remapped.
                bool remap = frontUv != null && tri.n.z > 0.9f;
                moved.Add(new HTri
                {
                    a = tri.a - pivot,
                    b = tri.b - pivot,
                    c = tri.c - pivot,
                    na = tri.na,
                    nb = tri.nb,
                    nc = tri.nc,
                    ua = remap ? frontUv(tri.a) : tri.ua,
                    ub = remap ? frontUv(tri.b) : tri.ub,
                    uc = remap ? frontUv(tri.c) : tri.uc
                });
            }

            GameObject leaf = MeshOf(hinge.transform, name + " leaf", moved, paint);
            leaf.layer = layer;
            BoxCollider col = leaf.AddComponent<BoxCollider>();
            // The collider gets the same pivot shift as the vertices, and it is kept at least 6 cm
            // thick even for a thinner door.
            col.center = door.center - pivot;
            col.size = new Vector3(door.size.x, door.size.y, Mathf.Max(0.06f, door.size.z));
            MaleficDoor md = leaf.AddComponent<MaleficDoor>();
            md.hinge = hinge.transform;
            // Open is set to -90 degrees about y; the balcony door below uses -95.
            md.open = Quaternion.Euler(0f, -90f, 0f);
            md.estate = estate;
            md.description = back ? "back door" : "front door";
            return leaf.transform;
        }

        private void Balcony(Transform h, float wallZ, float side, float xc, int layer)
        {
            Material deckMat = FeyWood("fir_floor.jpg") ?? _farmBoards;
            Material trimMat = FeyWood("fir_trim.jpg") ?? _farmTimber;
            // The deck is built with different constructor settings depending on whether the fir
            // texture was found or the farm boards fallback is in use.
            Mb deck = deckMat != _farmBoards ? new Mb(1.2f, 2.4f, false) : new Mb(1.6f, true);
            Mb wood = new Mb(3.6f, 0.9f, false);
            // The deck height is fixed at 5.9 m. side is a sign that picks which face of the wall
            // at wallZ the balcony sticks out from, 1.4 m deep.
            float deckY = 5.9f;
            float innerZ = wallZ;
            float outerZ = wallZ + side * 1.4f;
            // Sorting the two z values lets the same box calls work for either side.
            float zLo = Mathf.Min(innerZ, outerZ);
            float zHi = Mathf.Max(innerZ, outerZ);

            deck.Box(V(xc - 1.5f, deckY - 0.06f, zLo), V(xc + 1.5f, deckY, zHi));
            // As with floors, the collider is deeper (15 cm) than the 6 cm visible deck.
            BoxCol(h, "balcony deck", V(xc - 1.5f, deckY - 0.15f, zLo), V(xc + 1.5f, deckY, zHi));

            // Joists, each with a diagonal brace back to the wall.
            foreach (float x in new float[] { xc - 1.5f + 0.1f, xc, xc + 1.5f - 0.1f })
            {
                // Three joists sit 10 cm in from each end and at the centre, 16 cm deep, spanning
                // the full depth of the balcony.
                wood.Timber(V(x - 0.05f, deckY - 0.06f - 0.16f, zLo), V(x + 0.05f, deckY - 0.06f, zHi));
                // Each brace runs from the wall 1.1 m below the deck up to the joist's underside
                // 10 cm short of the outer edge. The four faces make an 8 cm by 9 cm bar along
                // that slope, with open ends.
                Vector3 foot = V(x, deckY - 1.1f, innerZ);
                Vector3 head = V(x, deckY - 0.06f - 0.16f, outerZ - side * 0.1f);
                Vector3 along = (head - foot).normalized;
                Vector3 half = Vector3.right * 0.04f;
                Vector3 depth = Vector3.Cross(along, Vector3.right).normalized * 0.045f;
                wood.Face(foot - half + depth, head - half + depth, head + half + depth, foot + half + depth, depth.normalized, along, Vector3.right);
                wood.Face(foot - half - depth, head - half - depth, head + half - depth, foot + half - depth, -depth.normalized, along, Vector3.right);
                wood.Face(foot - half - depth, head - half - depth, head - half + depth, foot - half + depth, Vector3.left, along, depth.normalized);
                wood.Face(foot + half - depth, head + half - depth, head + half + depth, foot + half + depth, Vector3.right, along, depth.normalized);
            }

            Vector3 c0 = V(xc - 1.5f, deckY, innerZ);
            Vector3 c1 = V(xc - 1.5f, deckY, outerZ);
            Vector3 c2 = V(xc + 1.5f, deckY, outerZ);
            Vector3 c3 = V(xc + 1.5f, deckY, innerZ);
            // Only the two ends and the outer edge get rails; the side against the wall is left
            // open.
            FeyRail(h, wood, c0, c1, false);
            FeyRail(h, wood, c1, c2, false);
            FeyRail(h, wood, c2, c3, false);
            foreach (Vector3[] run in new Vector3[][] { new Vector3[] { c0, c1 }, new Vector3[] { c1, c2 }, new Vector3[] { c2, c3 } })
            {
                // gaps counts 15 cm intervals, and i runs from 1 to gaps - 1, so only interior
                // balusters are placed and the ends are left to the rail posts. Example: the 1.4 m
                // end gives 9 gaps and 8 balusters; the 3 m front gives 20 gaps and 19 balusters.
                int gaps = Mathf.FloorToInt(Vector3.Distance(run[0], run[1]) / 0.15f);
                for (int i = 1; i < gaps; i++)
                {
                    Vector3 p = Vector3.Lerp(run[0], run[1], (float)i / (float)gaps);
                    // Balusters are 4 cm square and 0.5 m tall, starting 1 mm above the deck.
                    wood.Timber(V(p.x - 0.02f, deckY + 0.001f, p.z - 0.02f), V(p.x + 0.02f, deckY + 0.5f, p.z + 0.02f));
                }
            }
            deck.Make(h, "balcony deck", deckMat);
            wood.Make(h, "balcony timber", trimMat);

            // The door out onto it.
            float doorZ = wallZ - side * 0.12f;
            GameObject doorHinge = new GameObject("balcony door");
            doorHinge.transform.SetParent(h, false);
            // The hinge sits at one jamb of the 0.92 m opening. Turning it 180 degrees when side
            // is positive makes the leaf, built from local x 0 to 0.92, still reach the other
            // jamb.
            doorHinge.transform.localPosition = V(side < 0f ? xc - 0.46f : xc + 0.46f, deckY + 0.01f, doorZ);
            doorHinge.transform.localRotation = Quaternion.Euler(0f, side < 0f ? 0f : 180f, 0f);
            GameObject leaf = new GameObject("balcony door leaf");
            leaf.transform.SetParent(doorHinge.transform, false);
            leaf.layer = layer;
            Mb leafMb = new Mb(3.6f, 0.9f, false);
            int planks = 5;
            // Five planks of 0.184 m make up the 0.92 m width. Each is 1.88 m tall and 5 cm thick,
            // centred on local z 0.
            float plankW = 0.92f / planks;
            for (int i = 0; i < planks; i++)
            {
                leafMb.Timber(V(i * plankW, 0f, -0.025f), V((i + 1) * plankW, 1.88f, 0.025f));
            }
            foreach (float y in new float[] { 0.3f, 1.53f })
            {
                // The two ledges sit on the leaf's +z face, at 0.3 m and 1.53 m up.
                leafMb.Timber(V(0.05f, y, 0.025f), V(0.87f, y + 0.1f, 0.05f));
            }
            leaf.AddComponent<MeshFilter>().sharedMesh = leafMb.Mesh("balcony door leaf");
            leaf.AddComponent<MeshRenderer>().sharedMaterial = trimMat;
            BoxCollider col = leaf.AddComponent<BoxCollider>();
            // The collider matches the leaf's plank extent: 0.92 by 1.88 m, centred at half of
            // each.
            col.center = V(0.46f, 0.94f, 0f);
            col.size = V(0.92f, 1.88f, 0.06f);
            MaleficDoor md = leaf.AddComponent<MaleficDoor>();
            md.hinge = doorHinge.transform;
            md.open = Quaternion.Euler(0f, -95f, 0f);
            // Unlike HangLeaf, this door is given no estate.
            md.estate = null;
            md.description = "balcony door";

            Mb casing = new Mb(3.6f, 0.9f, false);
            // The casing sits 2 to 7 cm off the wall on the balcony side.
            float za = wallZ + side * 0.02f;
            float zb = wallZ + side * 0.07f;
            float czLo = Mathf.Min(za, zb);
            float czHi = Mathf.Max(za, zb);
            // The jambs are 12 cm wide and flank the opening, stopping 1 mm under the head. The
            // head spans both jambs, is 10 cm tall, and is 2 mm deeper on each side, so none of
            // the faces coincide.
            casing.Timber(V(xc - 0.46f - 0.12f, deckY, czLo), V(xc - 0.46f, deckY + 1.88f - 0.001f, czHi));
            casing.Timber(V(xc + 0.46f, deckY, czLo), V(xc + 0.46f + 0.12f, deckY + 1.88f - 0.001f, czHi));
            casing.Timber(V(xc - 0.46f - 0.12f, deckY + 1.88f, czLo - 0.002f), V(xc + 0.46f + 0.12f, deckY + 1.88f + 0.1f, czHi + 0.002f));
            casing.Make(h, "balcony door casing", trimMat);
        }

        // Registers the house's rain boxes as kill triggers on the game's falling-rain systems.
        private void RainBoxesTick()
        {
            // Runs at most once every two seconds. With no rain boxes registered, it does nothing
            // at all.
            if (_rainBoxes.Count == 0 || Time.time < _rainBoxTick)
            {
                return;
            }
            _rainBoxTick = Time.time + 2f;
            // This drops boxes whose objects have been destroyed, which Unity reports as equal to
            // null.
            _rainBoxes.RemoveAll(b => b == null);
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            bool near = false;
            foreach (BoxCollider box in _rainBoxes)
            {
                // 160000 is 400 squared: nothing is done unless at least one box is within 400 m
                // of the main camera.
                if ((box.transform.position - cam.transform.position).sqrMagnitude < 160000f)
                {
                    near = true;
                    break;
                }
            }
            if (!near)
            {
                return;
            }

            int given = 0;
            foreach (Rain rain in UnityEngine.Object.FindObjectsOfType<Rain>())
            {
                ParticleSystem[] systems = null;
                try
                {
                    // The rain's particle systems are read from its private "rains" field through
                    // Harmony's Traverse. Any failure to read it just skips that rain.
                    systems = Traverse.Create(rain).Field("rains").GetValue<ParticleSystem[]>();
                }
                catch (Exception)
                {
                }
                if (systems == null)
                {
                    continue;
                }
                foreach (ParticleSystem ps in systems)
                {
                    if (ps == null)
                    {
                        continue;
                    }
                    // Unity applies settings written through this module struct straight to the
                    // particle system, so the assignments below take effect without copying it
                    // back.
                    ParticleSystem.TriggerModule trigger = ps.trigger;
                    foreach (BoxCollider box in _rainBoxes)
                    {
                        // A box out of reach gives its slot back to the rooms near the camera.
                        bool far = (box.transform.position - cam.transform.position).sqrMagnitude >= 160000f;
                        bool listed = false;
                        int free = -1;
                        // The loop scans every trigger slot. It finds whether this box is already
                        // listed, clears that slot when the box is far, and otherwise remembers
                        // the first empty slot.
                        for (int i = 0; i < trigger.maxColliderCount; i++)
                        {
                            Component c = trigger.GetCollider(i);
                            if (c == box)
                            {
                                listed = true;
                                if (far) trigger.SetCollider(i, null);
                                break;
                            }
                            if (c == null && free < 0)
                            {
                                free = i;
                            }
                        }
                        // A listed box near the camera needs nothing more, and an unlisted far box
                        // is not added.
                        if (listed || far)
                        {
                            continue;
                        }
                        if (free < 0)
                        {
                            // _rainBoxNotes is shared with the info message below. This warning
                            // can appear only while the counter is below 2, at most twice overall.
                            if (_rainBoxNotes++ < 2)
                            {
                                Logger.LogWarning("CalvoTix: the rain '" + ps.name + "' has no room in its trigger list - drops still fall in Mount Malefic's farm house.");
                            }
                        }
                        else if (!trigger.enabled || free <= 0 || trigger.inside == ParticleSystemOverlapAction.Kill)
                        {
                            trigger.SetCollider(free, box);
                            trigger.enabled = true;
                            // Drops entering or inside a box are killed, so rain stops under the
                            // roof; outside and exit are ignored.
                            trigger.inside = ParticleSystemOverlapAction.Kill;
                            trigger.outside = ParticleSystemOverlapAction.Ignore;
                            trigger.enter = ParticleSystemOverlapAction.Kill;
                            trigger.exit = ParticleSystemOverlapAction.Ignore;
                            given++;
                        }
                    }
                }
            }
            // The counter advances only when something was given, and the message stops once the
            // shared counter reaches 4.
            if (given > 0 && _rainBoxNotes++ < 4)
            {
                Logger.LogInfo("CalvoTix: the farm house's rain stop given to " + given.ToString() + " falling-rain system(s).");
            }
        }

        // Copies the meadow's plant kinds from whatever ground has them onto this terrain; cached per terrain.
        private Dictionary<string, int> MeadowKinds(TerrainData td, out string said)
        {
            // A cached result returns with said left empty; only the first call for a terrain
            // reports what was borrowed.
            said = "";
            Dictionary<string, int> kinds;
            if (_meadowKinds.TryGetValue(td, out kinds))
            {
                return kinds;
            }
            kinds = new Dictionary<string, int>();
            Dictionary<string, DetailPrototype> best = new Dictionary<string, DetailPrototype>();
            Dictionary<string, float> bestScore = new Dictionary<string, float>();
            // wanted merges the flower and green names, and duplicates collapse in the set.
            HashSet<string> wanted = new HashSet<string>(MeadowFlowers);
            foreach (string green in MeadowGreens)
            {
                wanted.Add(green);
            }

            // This scans every loaded TerrainData. A terrain whose prototypes cannot be read, or
            // that has none, is skipped.
            foreach (TerrainData other in Resources.FindObjectsOfTypeAll<TerrainData>())
            {
                DetailPrototype[] protos;
                try
                {
                    protos = other.detailPrototypes;
                }
                catch (Exception)
                {
                    continue;
                }
                if (protos == null)
                {
                    continue;
                }
                foreach (DetailPrototype proto in protos)
                {
                    if (proto == null)
                    {
                        continue;
                    }
                    // A prototype is keyed by its texture name or, failing that, by its prefab's
                    // name.
                    string key = proto.prototypeTexture != null ? proto.prototypeTexture.name : proto.prototype != null ? proto.prototype.name : null;
                    if (key == null || !wanted.Contains(key))
                    {
                        continue;
                    }
                    float hue, sat, val;
                    Color.RGBToHSV(proto.healthyColor, out hue, out sat, out val);
                    // The lowest score wins: the least saturated and brightest healthy tint, with
                    // saturation weighing most. Example: white (s 0, v 1) scores 0, while a green
                    // with s 0.5 and v 0.6 scores 0.62.
                    float score = sat + Mathf.Abs(1f - val) * 0.3f;
                    float known;
                    if (!bestScore.TryGetValue(key, out known) || score < known)
                    {
                        best[key] = proto;
                        bestScore[key] = score;
                    }
                }
            }

            // The terrain's own prototypes stay first, so existing layer indices do not change;
            // each borrowed kind is appended after them.
            List<DetailPrototype> list = new List<DetailPrototype>(td.detailPrototypes ?? new DetailPrototype[0]);
            string missing = "";
            foreach (string key in wanted)
            {
                DetailPrototype found;
                if (!best.TryGetValue(key, out found))
                {
                    missing = missing + (missing.Length > 0 ? ", " : "") + key;
                    continue;
                }
                bool flower = Array.IndexOf(MeadowFlowers, key) >= 0;
                // Only shape and render fields are copied into a fresh prototype; size and tints
                // are set below per kind.
                DetailPrototype copy = new DetailPrototype
                {
                    prototypeTexture = found.prototypeTexture,
                    prototype = found.prototype,
                    usePrototypeMesh = found.usePrototypeMesh,
                    renderMode = found.renderMode,
                    noiseSpread = found.noiseSpread,
                    bendFactor = found.bendFactor
                };
                if (flower)
                {
                    copy.minHeight = 0.35f;
                    copy.maxHeight = 0.75f;
                    copy.minWidth = 0.3f;
                    copy.maxWidth = 0.6f;
                    copy.healthyColor = new Color(0.97f, 0.96f, 0.93f);
                    copy.dryColor = new Color(0.86f, 0.84f, 0.76f);
                }
                else if (key == "LGW_d47")
                {
                    copy.minHeight = 0.4f;
                    copy.maxHeight = 0.7f;
                    copy.minWidth = 0.5f;
                    copy.maxWidth = 0.9f;
                    copy.healthyColor = new Color(0.8f, 0.84f, 0.7f);
                    copy.dryColor = new Color(0.78f, 0.74f, 0.58f);
                }
                else
                {
                    copy.minHeight = 0.3f;
                    copy.maxHeight = 0.7f;
                    copy.minWidth = 0.4f;
                    copy.maxWidth = 0.8f;
                    copy.healthyColor = new Color(0.82f, 0.86f, 0.72f);
                    copy.dryColor = new Color(0.8f, 0.76f, 0.6f);
                }
                list.Add(copy);
                // kinds maps each plant name to its detail layer index in the new array.
                kinds[key] = list.Count - 1;
            }

            // The terrain is rewritten only if something was borrowed. Even an empty result is
            // cached, so later calls neither rescan nor append twice.
            if (kinds.Count > 0)
            {
                td.detailPrototypes = list.ToArray();
                td.RefreshPrototypes();
            }
            _meadowKinds[td] = kinds;
            said = kinds.Count.ToString() + " plant(s) borrowed" + (missing.Length > 0 ? " (not found on any ground: " + missing + ")" : "");
            return kinds;
        }

        // Sows flowers and greens into the terrain's detail layers over a box around the frame, skipping cells under anything standing.
        private string SowMeadow(Terrain terr, Transform fr, float e0, float e1, float n0, float n1, Func<float, float, float> weight, float pFlower, float pGreen, int seed)
        {
            TerrainData data = terr.terrainData;
            // Planting works on the detail grid's resolution, not the heightmap's.
            int width = data.detailWidth;
            int height = data.detailHeight;
            if (width <= 0 || height <= 0)
            {
                return "the ground takes no plants.";
            }
            string kindsSaid;
            Dictionary<string, int> kinds = MeadowKinds(data, out kindsSaid);

            List<int> flowers = new List<int>();
            foreach (string name in MeadowFlowers)
            {
                int layer;
                if (kinds.TryGetValue(name, out layer))
                {
                    flowers.Add(layer);
                }
            }
            List<int> greens = new List<int>();
            List<float> shares = new List<float>();
            for (int i = 0; i < MeadowGreens.Length; i++)
            {
                int layer;
                // With pGreen at zero no greens are collected, so only flowers can be sown.
                if (pGreen > 0f && kinds.TryGetValue(MeadowGreens[i], out layer))
                {
                    greens.Add(layer);
                    shares.Add(MeadowGreenShare[i]);
                }
            }
            if (flowers.Count == 0 && greens.Count == 0)
            {
                return "none of the meadow's plants was found on any ground (" + kindsSaid + ").";
            }

            Vector3 origin = terr.transform.position;
            Vector3 size = data.size;
            Vector3 at = fr.position;
            float cellX = size.x / width;
            float cellZ = size.z / height;
            // The box offsets e0..e1 (x) and n0..n1 (z) are taken from the frame's position and
            // turned into clamped cell indices. Example: origin x 0, size 500, detailWidth 1024
            // gives cells of 0.488 m; a frame at x 100 with -10..10 yields columns 184..226, 43 in
            // all.
            int xMin = Mathf.Clamp(Mathf.FloorToInt((at.x + e0 - origin.x) / cellX), 0, width - 1);
            int xMax = Mathf.Clamp(Mathf.CeilToInt((at.x + e1 - origin.x) / cellX), 0, width - 1);
            int zMin = Mathf.Clamp(Mathf.FloorToInt((at.z + n0 - origin.z) / cellZ), 0, height - 1);
            int zMax = Mathf.Clamp(Mathf.CeilToInt((at.z + n1 - origin.z) / cellZ), 0, height - 1);
            int cols = xMax - xMin + 1;
            int rows = zMax - zMin + 1;
            // Clamping keeps indices on the grid, so cols or rows fall below 1 only when a box's
            // far edge comes before its near edge.
            if (cols < 1 || rows < 1)
            {
                return "the box is not on this ground.";
            }

            Dictionary<int, int[,]> layers = new Dictionary<int, int[,]>();
            foreach (int layer in flowers)
            {
                // GetDetailLayer returns arrays indexed [row, column], that is [z, x], which
                // matches map[row, col] below. A green layer that is also a flower layer is
                // fetched only once.
                layers[layer] = data.GetDetailLayer(xMin, zMin, cols, rows, layer);
            }
            foreach (int layer in greens)
            {
                if (!layers.ContainsKey(layer))
                {
                    layers[layer] = data.GetDetailLayer(xMin, zMin, cols, rows, layer);
                }
            }

            // A fixed seed gives the same planting for the same inputs.
            System.Random rng = new System.Random(seed);
            float shareTotal = 0f;
            foreach (float share in shares)
            {
                shareTotal += share;
            }

            int flowerSpots = 0;
            int greenSpots = 0;
            int covered = 0;
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // All three random draws happen before any skip, so every cell uses the same
                    // numbers whatever happens in the other cells.
                    double roll = rng.NextDouble();
                    double pickRoll = rng.NextDouble();
                    int density = 1 + rng.Next(2);
                    float localX = origin.x + (xMin + col + 0.5f) * cellX - at.x;
                    float localZ = origin.z + (zMin + row + 0.5f) * cellZ - at.z;
                    // This is a quick reject before weight is called. A cell is kept when roll <
                    // (pFlower + pGreen) * w, and it is a flower when roll < pFlower * w. Example:
                    // pFlower 0.1, pGreen 0.3, w 0.5: roll 0.03 is a flower, 0.12 a green, and
                    // 0.25 is skipped.
                    if (roll >= pFlower + pGreen)
                    {
                        continue;
                    }
                    float w = Mathf.Clamp01(weight(localX, localZ));
                    if (w <= 0f || roll >= (pFlower + pGreen) * w)
                    {
                        continue;
                    }
                    bool flower = roll < pFlower * w;
                    if (flower ? flowers.Count == 0 : greens.Count == 0)
                    {
                        continue;
                    }

                    Vector3 cell = new Vector3(origin.x + (xMin + col + 0.5f) * cellX, 0f, origin.z + (zMin + row + 0.5f) * cellZ);
                    float ground = terr.SampleHeight(cell) + origin.y;
                    bool open = true;
                    // The ray starts 8 m above the ground and reaches 0.4 m below it. Any
                    // non-terrain, non-trigger collider hit above 0.2 m under the ground counts as
                    // something standing on the cell.
                    foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(cell.x, ground + 8f, cell.z), Vector3.down, 8.4f, -1, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.collider != null && !(hit.collider is TerrainCollider) && hit.point.y > ground - 0.2f)
                        {
                            open = false;
                            break;
                        }
                    }
                    if (!open)
                    {
                        covered++;
                        continue;
                    }

                    int chosen;
                    if (flower)
                    {
                        chosen = flowers[(int)(pickRoll * flowers.Count) % flowers.Count];
                    }
                    else
                    {
                        // Greens are picked in proportion to their shares by subtracting shares in
                        // turn, and the last green catches any remainder. Example: shares 3 and 1,
                        // total 4: pickRoll 0.6 gives 2.4 and the first green; 0.9 gives 3.6 and
                        // the second.
                        float pick = (float)pickRoll * shareTotal;
                        int gi = 0;
                        while (gi < shares.Count - 1 && pick > shares[gi])
                        {
                            pick -= shares[gi];
                            gi++;
                        }
                        chosen = greens[gi];
                    }
                    int[,] map = layers[chosen];
                    // Density is 1 or 2 and is only ever raised, so denser existing detail is
                    // kept.
                    if (map[row, col] < density)
                    {
                        map[row, col] = density;
                    }
                    if (flower)
                    {
                        flowerSpots++;
                    }
                    else
                    {
                        greenSpots++;
                    }
                }
            }

            // Every fetched layer is written back, including those left unchanged.
            foreach (KeyValuePair<int, int[,]> entry in layers)
            {
                data.SetDetailLayer(xMin, zMin, entry.Key, entry.Value);
            }
            // The returned text reports counts, the box size in metres, the cell size and the
            // plant summary from MeadowKinds.
            return flowerSpots.ToString() + " flower spot(s) and " + greenSpots.ToString() + " fern/grass spot(s) over " + (cols * cellX).ToString("F0") + " by " + (rows * cellZ).ToString("F0") + " m (cells " + cellX.ToString("F2") + " m), " + covered.ToString() + " left out under things standing there; " + kindsSaid + ".";
        }
    }
}
