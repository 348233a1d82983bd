/*
 * Builds the tower's interior and its top. For each storey below the top, TowerInside lays a
 * turning stair through TurnStair, then floor slabs that leave the stairwell open, joists and
 * trimmers round those holes, and handrails through RailPath. On the top storey it places a Ladder
 * up through the 1 by 1 hatch that TowerTop leaves in its deck at the ix0, iz0 corner.
 * StairFrameClear tests an opening's frame against the same landing and second-flight boxes that
 * TurnStair builds, so the two must change together. The other helpers make box, ramp and trigger
 * colliders, pyramid roofs, text, textured and glass materials, and seeded mottled textures from
 * tiling value noise. Text materials and fonts are cached in the static _textMats and _fonts, and
 * one font-rebuild handler, guarded by _textHook, keeps the cached text materials on the current
 * atlas.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using AlveLia;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>Whether a frame of the given opening (centre z, width,
        /// bottom and top y) stays clear of every landing and flight of the
        /// tower's stair on the storeys below the top.</summary>
        private static bool StairFrameClear(float[] o, TowerStair st, float iz0, float iz1, float h, int towerStoreys)
        {
            // Grows the opening by 0.18 on each z side, by 0.12 below and by 0.26 above, so
            // frame timber counts too. Example: o = {2, 1, 0.5, 2.5} gives yA = 0.38.
            float zA = o[0] - o[1] * 0.5f - 0.18f;
            float zB = o[0] + o[1] * 0.5f + 0.18f;
            float yA = o[2] - 0.12f;
            float yB = o[3] + 0.26f;
            // Two boxes count as clashing whenever their z spans and their y spans come within
            // 0.02 of each other, touching included. x is never compared.
            Func<float, float, float, float, bool> overlaps = (z0, z1, y0, y1) =>
                zA < z1 + 0.02f && zB > z0 - 0.02f && yA < y1 + 0.02f && yB > y0 - 0.02f;
            // The top storey is skipped because TowerInside gives it a ladder, not a stair. With
            // towerStoreys of 1 the loop never runs and the result is true.
            for (int storey = 0; storey < towerStoreys - 1; storey++)
            {
                float floorY = storey * h;
                float landingY = floorY + st.lh;
                float topY = floorY + h;
                // The landing block as TurnStair builds it: z from zLand to iz1, reaching from one
                // rise plus 0.22 below the landing top up to that top.
                if (overlaps(st.zLand, iz1, landingY - st.r - 0.22f, landingY))
                {
                    return false;
                }
                // Step k of the second flight spans z from zLand - k*g to zLand - (k-1)*g and tops
                // out k rises above the landing, matching TurnStair's blocks.
                for (int step = 1; step <= st.n2; step++)
                {
                    float stepY = landingY + step * st.r;
                    if (overlaps(st.zLand - step * st.g, st.zLand - (step - 1) * st.g, stepY - st.r - 0.22f, stepY))
                    {
                        return false;
                    }
                }
                // The strip from iz0 to zHead just under the floor above holds the opening's
                // trimmers and the landing's middle joist, 0.42 deep.
                if (overlaps(iz0, st.zHead, topY - 0.42f, topY))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Stairs, floors and rails inside the tower, storey by
        /// storey, with a ladder up to the top. Returns how many flights
        /// were built.</summary>
        private int TowerInside(Mb fl, Mb lg, Mb up, Transform g, float ix0, float ix1, float iz0, float iz1, float h, float yTop, Material timber, TowerStair st)
        {
            // The storey count is yTop over h, rounded and at least one. Example: yTop 9 and h 3
            // give 3 storeys, with stairs on storeys 0 and 1 and the ladder on storey 2. yTop 2
            // with h 3 gives 1, so only the ladder is built.
            int storeys = Mathf.Max(1, Mathf.RoundToInt(yTop / h));
            int flights = 0;
            float xLand = st.xLand;
            float zLand = st.zLand;
            float xFoot = st.xFoot;
            float zHead = st.zHead;
            float xOpen = st.xOpen;
            // This is the rise per metre of run, used to lift handrail points onto the tread line.
            // Example: r 0.2 and g 0.25 give 0.8, so the rail's start 1 m up the first flight sits
            // 0.8 above the floor.
            float slope = st.r / st.g;
            for (int storey = 0; storey < storeys; storey++)
            {
                float floorY = storey * h;
                float topY = floorY + h;
                // The last storey gets only a ladder to yTop, and the loop ends, so it has no
                // stair, floor or rails of its own.
                if (storey + 1 == storeys)
                {
                    // The foot stands 1 m from the ix0 wall and the head leans back to 0.04 from
                    // it, both at iz0 + 0.5, the middle of TowerTop's hatch. destUp lies on the
                    // deck strip beyond iz0, and destDown beside the foot.
                    Ladder(lg, g, V(ix0 + 1f, floorY, iz0 + 0.5f), V(ix0 + 0.04f, yTop + 0.02f, iz0 + 0.5f), V(ix0 + 1.45f, yTop, iz0 - 0.3f), V(ix0 + 1.45f, floorY, iz0 + 0.5f), timber);
                    break;
                }
                // Stair, handrail, floor and opening rail each sit in their own try. A failure is
                // logged and the rest of the storey and the storeys above are still built. flights
                // counts only stairs that finished.
                try
                {
                    TurnStair(lg, g, st, floorY, ix1, iz1);
                    flights++;
                }
                catch (Exception e)
                {
                    Logger.LogWarning("CalvoTix: the tower's stair from " + floorY.ToString("F1") + " m - " + e.Message);
                }
                try
                {
                    // The handrail starts 1 m up the first flight, turns at the landing corner,
                    // and stops 0.15 short of zHead on the floor above. It sits 0.07 inside the
                    // stair edge.
                    RailPath(lg, up, g, V(xFoot + 1f, floorY + 1f * slope, zLand + 0.07f), V(xLand + 0.07f, floorY + st.lh, zLand + 0.07f), V(xLand + 0.07f, topY - 0.15f * slope, zHead + 0.15f));
                }
                catch (Exception e)
                {
                    Logger.LogWarning("CalvoTix: the tower stair's handrail - " + e.Message);
                }
                try
                {
                    // Slabs are 0.12 thick. The three boxes leave two holes: x xOpen..xLand by z
                    // zLand..iz1 over the first flight, and x xLand..ix1 by z zHead..iz1 over the
                    // landing and second flight.
                    float underY = topY - 0.12f;
                    fl.Box(V(ix0, underY, iz0), V(xLand, topY, zLand));
                    BoxCol(g, "tower floor", V(ix0, underY, iz0), V(xLand, topY, zLand));
                    fl.Box(V(ix0, underY, zLand), V(xOpen, topY, iz1));
                    BoxCol(g, "tower floor", V(ix0, underY, zLand), V(xOpen, topY, iz1));
                    fl.Box(V(xLand, underY, iz0), V(ix1, topY, zHead));
                    BoxCol(g, "tower floor", V(xLand, underY, iz0), V(ix1, topY, zHead));
                    // Joists every 1.2 m. Those clear of the opening span the full depth; those
                    // reaching past xOpen - 0.18 stop at the trimmer on zLand - 0.18.
                    for (float x = ix0 + 0.6f; x < xLand - 0.2f; x += 1.2f)
                    {
                        // Joists are 0.16 wide and hang 0.30 below the slab. Example: ix0 0, xOpen
                        // 3, xLand 5 put joists at 0.6 and 1.8 full depth and at 3.0 and 4.2
                        // stopping at the trimmer. A joist whose far side passes xLand - 0.2 is
                        // left out.
                        if (x + 0.08f <= xOpen - 0.18f)
                        {
                            lg.Box(V(x - 0.08f, topY - 0.42f, iz0), V(x + 0.08f, underY, iz1));
                        }
                        else if (x + 0.08f <= xLand - 0.2f)
                        {
                            lg.Box(V(x - 0.08f, topY - 0.42f, iz0), V(x + 0.08f, underY, zLand - 0.18f));
                        }
                    }
                    // Trimmers are 0.16 thick and set 0.02 back from each hole's edge, under the
                    // slab. They run along the first hole's zLand and xOpen sides, along x = xLand
                    // from zHead to the zLand trimmer, and across the landing bay's zHead side to
                    // ix1.
                    lg.Box(V(xOpen - 0.18f, topY - 0.42f, zLand - 0.18f), V(xLand - 0.02f, underY, zLand - 0.02f));
                    lg.Box(V(xOpen - 0.18f, topY - 0.42f, zLand - 0.02f), V(xOpen - 0.02f, underY, iz1));
                    lg.Box(V(xLand - 0.18f, topY - 0.42f, zHead - 0.18f), V(xLand - 0.02f, underY, zLand - 0.18f));
                    lg.Box(V(xLand - 0.02f, topY - 0.42f, zHead - 0.18f), V(ix1, underY, zHead - 0.02f));
                    float midX = (xLand + ix1) * 0.5f;
                    // A joist down the middle of the landing bay, stopping at the trimmer on zHead
                    // - 0.18.
                    lg.Box(V(midX - 0.06f, topY - 0.42f, iz0), V(midX + 0.06f, underY, zHead - 0.18f));
                }
                catch (Exception e)
                {
                    Logger.LogWarning("CalvoTix: the tower floor at " + topY.ToString("F1") + " m - " + e.Message);
                }
                try
                {
                    // storey + 2 < storeys means the floor at topY carries another stair, whose
                    // first flight starts at xFoot beside zLand. The rail then leaves the xOpen
                    // side open and starts at xOpen or 1 m past xFoot, whichever is further; for
                    // example xOpen 2 and xFoot 1.5 start it at 2.5. Otherwise the rail also
                    // closes the xOpen side from near iz1.
                    if (storey + 2 < storeys)
                    {
                        RailPath(lg, up, g, V(Mathf.Max(xOpen, xFoot + 1f), topY, zLand - 0.07f), V(xLand - 0.07f, topY, zLand - 0.07f), V(xLand - 0.07f, topY, zHead));
                    }
                    else
                    {
                        RailPath(lg, up, g, V(xOpen - 0.07f, topY, iz1 - 0.1f), V(xOpen - 0.07f, topY, zLand - 0.07f), V(xLand - 0.07f, topY, zLand - 0.07f), V(xLand - 0.07f, topY, zHead));
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning("CalvoTix: the rail round the tower floor's opening at " + topY.ToString("F1") + " m - " + e.Message);
                }
            }
            return flights;
        }

        /// <summary>One storey's stair: a straight flight to a landing, then
        /// a second flight turning back along -z to the floor above.</summary>
        private void TurnStair(Mb lg, Transform g, TowerStair st, float L, float ix1, float iz1)
        {
            float rise = st.r;
            float going = st.g;
            float landingY = L + st.lh;
            for (int step = 1; step <= st.n1; step++)
            {
                float x0 = st.xFoot + (step - 1) * going;
                float x1 = st.xFoot + step * going;
                float top = L + step * rise;
                // Each tread block is one rise plus 0.22 deep, so neighbours overlap into a solid
                // mass. Undersides that would fall below L + 0.1 drop to 0.03 under the floor
                // instead. Example: with r 0.2, steps 1 and 2 (tops L + 0.2 and L + 0.4) start at
                // L - 0.03, while step 3 keeps L + 0.18.
                float bottom = top - rise - 0.22f;
                if (bottom < L + 0.1f)
                {
                    bottom = L - 0.03f;
                }
                lg.Timber(V(x0, bottom, st.zLand), V(x1, top, iz1));
            }
            // The landing slab spans x xLand..ix1 and z zLand..iz1, as deep below its top as a
            // tread block.
            lg.Timber(V(st.xLand, landingY - rise - 0.22f, st.zLand), V(ix1, landingY, iz1));
            for (int step = 1; step <= st.n2; step++)
            {
                // The second flight runs toward -z from zLand across the full width xLand..ix1,
                // with tread k set k rises above the landing.
                float z0 = st.zLand - step * going;
                float z1 = st.zLand - (step - 1) * going;
                float top = landingY + step * rise;
                lg.Timber(V(st.xLand, top - rise - 0.22f, z0), V(ix1, top, z1));
            }
            float midZ = (st.zLand + iz1) * 0.5f;
            float midX = (st.xLand + ix1) * 0.5f;
            // The treads get no colliders; walking uses two sloping ramps, 0.25 thick and st.w
            // wide, joined by a 0.3 thick box over the landing. The first ramp follows x along the
            // middle of zLand..iz1, and the second follows -z along the middle of xLand..ix1 up to
            // zHead.
            Ramp(g, "flight", V(st.xFoot, L, midZ), V(st.xLand, landingY, midZ), Vector3.forward, st.w, 0.25f);
            BoxCol(g, "tower landing", V(st.xLand, landingY - 0.3f, st.zLand), V(ix1, landingY, iz1));
            Ramp(g, "flight", V(midX, landingY, st.zLand), V(midX, landingY + st.n2 * rise, st.zHead), Vector3.right, st.w, 0.25f);
        }

        /// <summary>A handrail along a path of points: posts, two rails and
        /// a collider per segment; segments that barely move sideways are
        /// skipped.</summary>
        private static void RailPath(Mb lg, Mb up, Transform g, params Vector3[] pts)
        {
            // Each pair of consecutive points is one segment. A segment with under 0.05 of
            // horizontal run, such as a purely vertical step, gets no posts, rails or collider.
            for (int seg = 0; seg + 1 < pts.Length; seg++)
            {
                Vector3 from = pts[seg];
                Vector3 to = pts[seg + 1];
                Vector3 run = to - from;
                float flat = new Vector2(run.x, run.z).magnitude;
                if (flat < 0.05f)
                {
                    continue;
                }
                // Posts stand at most 0.8 apart horizontally, with at least one span. Example: 1.7
                // m gives ceil(2.125) = 3 spans, with posts at 0, 1/3, 2/3 and the end. After the
                // first segment, post 0 is skipped because the previous segment already set one at
                // the shared point.
                int posts = Mathf.Max(1, Mathf.CeilToInt(flat / 0.8f));
                for (int post = seg != 0 ? 1 : 0; post <= posts; post++)
                {
                    Vector3 at = Vector3.Lerp(from, to, (float)post / posts);
                    up.Box(V(at.x - 0.05f, at.y, at.z - 0.05f), V(at.x + 0.05f, at.y + 1f + 0.04f, at.z + 0.05f));
                }
                // Both rails follow the segment at 1 m and 0.5 m above the path, sloping where it
                // climbs.
                lg.Log(from + Vector3.up * 1f, to + Vector3.up * 1f, 0.04f, 6);
                lg.Log(from + Vector3.up * 0.5f, to + Vector3.up * 0.5f, 0.03f, 6);
                // There is one collider per segment, 0.1 thick and 1 m tall. It is turned along
                // the full sloped run and centred 0.5 above the midpoint, so it fills the space
                // from the path to the top rail.
                GameObject rail = new GameObject("rail");
                rail.transform.SetParent(g, false);
                rail.transform.localPosition = (from + to) * 0.5f + Vector3.up * 0.5f;
                rail.transform.localRotation = Quaternion.LookRotation(run.normalized, Vector3.up);
                rail.AddComponent<BoxCollider>().size = new Vector3(0.1f, 1f, run.magnitude);
            }
        }

        /// <summary>A clickable timber ladder from lo to hi, sending the
        /// player to destUp or destDown.</summary>
        private void Ladder(Mb lg, Transform g, Vector3 lo, Vector3 hi, Vector3 destUp, Vector3 destDown, Material timber)
        {
            try
            {
                Vector3 dir = (hi - lo).normalized;
                // The stiles extend 0.9 beyond hi along the ladder's own slope, so they stand
                // above the upper point.
                Vector3 top = hi + dir * 0.9f;
                GameObject ladder = new GameObject("ladder");
                ladder.layer = WorldButtonLayer();
                ladder.transform.SetParent(g, false);
                Vector3 mid = (lo + top) * 0.5f;
                ladder.transform.localPosition = mid;
                ladder.transform.localRotation = Quaternion.LookRotation((top - lo).normalized, Vector3.up);
                // toLocal undoes the object's rotation, so offsets from mid become mesh
                // coordinates that line up again once the rotation is applied.
                Quaternion toLocal = Quaternion.Inverse(ladder.transform.localRotation);
                Mb mesh = new Mb(1.6f, true);
                // The stiles sit 0.4 either side of the centre in parent z, so the ladder spans
                // 0.8 across z whatever its lean.
                foreach (float side in new float[] { -0.4f, 0.4f })
                {
                    mesh.Log(toLocal * (lo + V(0f, 0f, side) - mid), toLocal * (top + V(0f, 0f, side) - mid), 0.04f, 6);
                }
                // Rungs come every 0.3 of height, not of length; along / dir.y turns a height into
                // a distance along the ladder. Example: lo.y 0 and hi.y 3.02 stop below 2.97,
                // giving rungs from 0.3 to 2.7 and none on the extension.
                for (float along = 0.3f; along < hi.y - lo.y - 0.05f; along += 0.3f)
                {
                    Vector3 rung = lo + dir * (along / dir.y);
                    mesh.Log(toLocal * (rung + V(0f, 0f, -0.4f) - mid), toLocal * (rung + V(0f, 0f, 0.4f) - mid), 0.03f, 6);
                }
                ladder.AddComponent<MeshFilter>().sharedMesh = mesh.Mesh("ladder");
                ladder.AddComponent<MeshRenderer>().sharedMaterial = timber;
                // The collider covers the extended length, 0.9 wide and 0.3 deep. midY below uses
                // hi, not the extended top.
                ladder.AddComponent<BoxCollider>().size = new Vector3(0.9f, 0.3f, Vector3.Distance(lo, top));
                OutpostLadder click = ladder.AddComponent<OutpostLadder>();
                if (click != null)
                {
                    click.up = destUp;
                    click.down = destDown;
                    click.midY = (lo.y + hi.y) * 0.5f;
                }
                else
                {
                    Logger.LogWarning("CalvoTix: the ladder's click could not be added - it is only timber.");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("CalvoTix: the ladder - " + e.Message);
            }
        }

        /// <summary>A straight flight of treads along x with a walkable
        /// ramp over it.</summary>
        private static void Flight(Mb st, Transform g, float xa, float xb, float za, float zb, float y, float rise)
        {
            // The step count is rise over 0.25, rounded and at least two, and sign lets the flight
            // run toward -x. Example: rise 1.4, xa 0, xb 3 give 6 steps of 0.233 rise and 0.5
            // going.
            int steps = Mathf.Max(2, Mathf.RoundToInt(rise / 0.25f));
            float going = Mathf.Abs(xb - xa) / steps;
            float stepRise = rise / steps;
            float sign = Mathf.Sign(xb - xa);
            for (int step = 1; step <= steps; step++)
            {
                float x0 = xa + sign * (step - 1) * going;
                float x1 = xa + sign * step * going;
                float top = y + step * stepRise;
                // Min and Max keep the box corners ordered when the flight runs toward -x.
                st.Box(V(Mathf.Min(x0, x1), top - stepRise - 0.22f, za), V(Mathf.Max(x0, x1), top, zb));
            }
            Ramp(g, "flight", V(xa, y, (za + zb) * 0.5f), V(xb, y + rise, (za + zb) * 0.5f), Vector3.forward, zb - za, 0.25f);
        }

        /// <summary>A single straight handrail from a to b.</summary>
        private static void RailRun(Mb lg, Mb up, Transform g, Vector3 a, Vector3 b)
        {
            Vector3 run = b - a;
            float flat = new Vector2(run.x, run.z).magnitude;
            // This matches one RailPath segment, except for a 0.1 horizontal threshold and a post
            // always at both ends.
            if (flat < 0.1f)
            {
                return;
            }
            int posts = Mathf.Max(1, Mathf.CeilToInt(flat / 0.8f));
            for (int post = 0; post <= posts; post++)
            {
                Vector3 at = Vector3.Lerp(a, b, (float)post / posts);
                up.Box(V(at.x - 0.05f, at.y, at.z - 0.05f), V(at.x + 0.05f, at.y + 1f + 0.04f, at.z + 0.05f));
            }
            lg.Log(a + Vector3.up * 1f, b + Vector3.up * 1f, 0.04f, 6);
            lg.Log(a + Vector3.up * 0.5f, b + Vector3.up * 0.5f, 0.03f, 6);
            GameObject rail = new GameObject("rail");
            rail.transform.SetParent(g, false);
            rail.transform.localPosition = (a + b) * 0.5f + Vector3.up * 0.5f;
            rail.transform.localRotation = Quaternion.LookRotation(run.normalized, Vector3.up);
            rail.AddComponent<BoxCollider>().size = new Vector3(0.1f, 1f, run.magnitude);
        }

        /// <summary>The tower's top platform: decking overhanging the walls
        /// by ov, joists and braces beneath, a railing round the edge and
        /// rails round the hatch. Braces are left out where clearZ asks.</summary>
        private void TowerTop(Mb fl, Mb lg, Mb up, Transform g, float y, float ov, float ix0, float ix1, float iz0, float iz1, List<float> clearZ)
        {
            // The outer deck bounds are the wall bounds TX0..TX1 and TZ0..TZ1 grown by ov on every
            // side.
            float ox0 = TX0 - ov;
            float ox1 = TX1 + ov;
            float oz0 = TZ0 - ov;
            float oz1 = TZ1 + ov;
            // Six deck pieces, each 0.08 thick with a collider. Full-width strips lie beyond iz0
            // and iz1 and side strips beyond ix0 and ix1. Two interior pieces leave the square
            // ix0..ix0 + 1 by iz0..iz0 + 1 open as the hatch.
            foreach (float[] deck in new float[][]
            {
                new float[] { ox0, oz0, ox1, iz0 },
                new float[] { ox0, iz1, ox1, oz1 },
                new float[] { ox0, iz0, ix0, iz1 },
                new float[] { ix1, iz0, ox1, iz1 },
                new float[] { ix0 + 1f, iz0, ix1, iz1 },
                new float[] { ix0, iz0 + 1f, ix0 + 1f, iz1 }
            })
            {
                fl.Box(V(deck[0], y - 0.08f, deck[1]), V(deck[2], y, deck[3]));
                BoxCol(g, "tower platform", V(deck[0], y - 0.08f, deck[1]), V(deck[2], y, deck[3]));
            }
            // Joists 0.12 wide run every 0.8 from 0.5 past the hatch, spanning iz0..iz1 from 0.3
            // to 0.08 under the deck. The next two boxes trim the hatch's +x and +z edges.
            for (float x = ix0 + 1f + 0.5f; x < ix1 - 0.2f; x += 0.8f)
            {
                lg.Box(V(x - 0.06f, y - 0.3f, iz0), V(x + 0.06f, y - 0.08f, iz1));
            }
            lg.Box(V(ix0 + 1f, y - 0.3f, iz0), V(ix0 + 1f + 0.12f, y - 0.08f, iz1));
            lg.Box(V(ix0, y - 0.3f, iz0 + 1f), V(ix0 + 1f, y - 0.08f, iz0 + 1f + 0.12f));
            // Outriggers every 1.2 along both z walls reach from wall to deck edge. Each has a
            // brace from 1.3 below the deck at the wall to 0.15 short of the edge, and side keeps
            // that end inboard.
            for (float x = TX0 + 0.3f; x < TX1; x += 1.2f)
            {
                foreach (float side in new float[] { -1f, 1f })
                {
                    float wallZ = side < 0f ? TZ0 : TZ1;
                    float edgeZ = side < 0f ? oz0 : oz1;
                    lg.Box(V(x - 0.1f, y - 0.3f, Mathf.Min(wallZ, edgeZ)), V(x + 0.1f, y - 0.08f, Mathf.Max(wallZ, edgeZ)));
                    lg.Log(V(x, y - 1.3f, wallZ), V(x, y - 0.3f, edgeZ - side * 0.15f), 0.07f, 6);
                }
            }
            // The same is done along both x walls, but a brace is left out wherever z lies within
            // 0.65 of any clearZ value; an empty list keeps every brace. The outrigger beam is
            // built either way.
            for (float z = TZ0 + 0.3f; z < TZ1; z += 1.2f)
            {
                foreach (float side in new float[] { -1f, 1f })
                {
                    float wallX = side < 0f ? TX0 : TX1;
                    float edgeX = side < 0f ? ox0 : ox1;
                    lg.Box(V(Mathf.Min(wallX, edgeX), y - 0.3f, z - 0.1f), V(Mathf.Max(wallX, edgeX), y - 0.08f, z + 0.1f));
                    bool keepClear = false;
                    foreach (float cz in clearZ)
                    {
                        if (Mathf.Abs(z - cz) < 0.65f)
                        {
                            keepClear = true;
                        }
                    }
                    if (!keepClear)
                    {
                        lg.Log(V(wallX, y - 1.3f, z), V(edgeX - side * 0.15f, y - 0.3f, z), 0.07f, 6);
                    }
                }
            }
            List<Vector3> ring = new List<Vector3>();
            // Railing points sit 0.08 in from the deck edge, with each side cut into six equal
            // spans. The four loops walk the perimeter in order, each starting one step past the
            // last corner so no corner repeats, and the fourth stops before the first point. The
            // 0.01 tolerances absorb float drift so end corners are still reached.
            float stepX = (ox1 - ox0 - 0.16f) / 6f;
            float stepZ = (oz1 - oz0 - 0.16f) / 6f;
            for (float x = ox0 + 0.08f; x <= ox1 - 0.08f + 0.01f; x += stepX)
            {
                ring.Add(V(x, y, oz0 + 0.08f));
            }
            for (float z = oz0 + 0.08f + stepZ; z <= oz1 - 0.08f + 0.01f; z += stepZ)
            {
                ring.Add(V(ox1 - 0.08f, y, z));
            }
            for (float x = ox1 - 0.08f - stepX; x >= ox0 + 0.08f - 0.01f; x -= stepX)
            {
                ring.Add(V(x, y, oz1 - 0.08f));
            }
            for (float z = oz1 - 0.08f - stepZ; z >= oz0 + 0.08f + stepZ - 0.01f; z -= stepZ)
            {
                ring.Add(V(ox0 + 0.08f, y, z));
            }
            // The modulo joins the last point back to the first, closing the ring. Each span gets
            // a 0.12 square post, rails at 1.05 and 0.5, and two diagonals crossing between 0.12
            // and 1.0.
            for (int p = 0; p < ring.Count; p++)
            {
                Vector3 here = ring[p];
                Vector3 next = ring[(p + 1) % ring.Count];
                up.Box(V(here.x - 0.06f, y, here.z - 0.06f), V(here.x + 0.06f, y + 1.05f + 0.05f, here.z + 0.06f));
                lg.Log(V(here.x, y + 1.05f, here.z), V(next.x, y + 1.05f, next.z), 0.045f, 6);
                lg.Log(V(here.x, y + 0.5f, here.z), V(next.x, y + 0.5f, next.z), 0.035f, 6);
                lg.Log(V(here.x, y + 0.12f, here.z), V(next.x, y + 1.05f - 0.05f, next.z), 0.03f, 5);
                lg.Log(V(here.x, y + 1.05f - 0.05f, here.z), V(next.x, y + 0.12f, next.z), 0.03f, 5);
                Vector3 mid = (here + next) * 0.5f;
                Vector3 dir = next - here;
                float length = dir.magnitude;
                // The 0.001 floor avoids a division by zero if two ring points coincide.
                dir /= Mathf.Max(0.001f, length);
                GameObject rail = new GameObject("rail");
                rail.transform.SetParent(g, false);
                rail.transform.localPosition = V(mid.x, y + 0.525f, mid.z);
                rail.transform.localRotation = Quaternion.LookRotation(dir, Vector3.up);
                rail.AddComponent<BoxCollider>().size = new Vector3(0.12f, 1.05f, length);
            }
            // These rails guard the hatch's +x and +z sides, 0.06 beyond its edges.
            RailRun(lg, up, g, V(ix0 + 1f + 0.06f, y, iz0 + 0.1f), V(ix0 + 1f + 0.06f, y, iz0 + 1f + 0.06f));
            RailRun(lg, up, g, V(ix0 + 0.1f, y, iz0 + 1f + 0.06f), V(ix0 + 1f - 0.05f, y, iz0 + 1f + 0.06f));
        }

        /// <summary>A four-sided roof rising to a point, with a box collider
        /// under it.</summary>
        private static void Pyramid(Mb rf, Transform g, string name, float x0, float z0, float x1, float z1, float y0, float y1, float thick)
        {
            // The four faces each run from one base edge to the apex above the footprint's centre.
            Vector3 apex = V((x0 + x1) * 0.5f, y1, (z0 + z1) * 0.5f);
            Vector3[] corners = new Vector3[] { V(x0, y0, z0), V(x1, y0, z0), V(x1, y0, z1), V(x0, y0, z1) };
            for (int n = 0; n < 4; n++)
            {
                int next = (n + 1) % 4;
                Tri(rf, corners[n], corners[next], apex, thick);
            }
            GameObject roof = new GameObject(name);
            roof.transform.SetParent(g, false);
            roof.transform.localPosition = V((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f);
            // The collider spans the full rise at mid-height but only 60% of the footprint; a 10
            // by 10 base gives a 6 by 6 box.
            roof.AddComponent<BoxCollider>().size = new Vector3((x1 - x0) * 0.6f, y1 - y0, (z1 - z0) * 0.6f);
        }

        /// <summary>A world-space text material for a font, cached and kept
        /// in step when the font's atlas is rebuilt.</summary>
        private static Material TextMat(Font font)
        {
            if (font == null)
            {
                return null;
            }
            Material mat;
            // Cached materials are reused unless Unity has destroyed them, in which case a new one
            // replaces the entry.
            if (_textMats.TryGetValue(font, out mat) && mat != null)
            {
                return mat;
            }
            Shader shader = Shader.Find("UI/Default");
            // Without UI/Default, the font's own material is returned uncached, so the lookup
            // repeats on the next call.
            if (shader == null)
            {
                return font.material;
            }
            mat = new Material(shader) { name = "calvotix text (" + font.name + ")" };
            mat.mainTexture = font.material.mainTexture;
            // UI/Default adds _TextureSampleAdd to each sample. RGB of 1 makes the vertex colour
            // show through while the atlas alpha shapes the glyphs. The huge _ClipRect clips
            // nothing, and LessEqual depth-tests the text against the world.
            mat.SetVector("_TextureSampleAdd", new Vector4(1f, 1f, 1f, 0f));
            mat.SetVector("_ClipRect", new Vector4(-1e+06f, -1e+06f, 1e+06f, 1e+06f));
            mat.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
            _textMats[font] = mat;
            // Font.textureRebuilt fires when a dynamic font's atlas is regenerated. A single
            // handler for all fonts copies the new atlas into that font's cached material.
            if (!_textHook)
            {
                _textHook = true;
                Font.textureRebuilt += rebuilt =>
                {
                    Material cached;
                    if (rebuilt != null && _textMats.TryGetValue(rebuilt, out cached) && cached != null)
                    {
                        cached.mainTexture = rebuilt.material.mainTexture;
                    }
                };
            }
            return mat;
        }

        /// <summary>The game's font of that name, or Arial when none is
        /// loaded.</summary>
        private static Font GameFont(string name)
        {
            Font font;
            // Fonts are cached under the requested name. The search scans every loaded Font
            // object, takes the first case-insensitive match, and on any exception falls through
            // to Arial.
            if (_fonts.TryGetValue(name, out font) && font != null)
            {
                return font;
            }
            try
            {
                foreach (Font loaded in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (loaded != null && string.Equals(loaded.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        _fonts[name] = loaded;
                        return loaded;
                    }
                }
            }
            catch (Exception)
            {
            }
            // The built-in Arial is cached under the requested name, so later calls skip the
            // search. A null result is not cached.
            font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font != null)
            {
                _fonts[name] = font;
            }
            return font;
        }

        /// <summary>
        /// The tint is white so the texture shows unaltered. Low gloss and no metal are set only
        /// where the shader has those properties.
        /// </summary>
        private static Material Mat(Shader sh, Texture2D tex)
        {
            Material mat = new Material(sh) { name = "calvotix" };
            mat.mainTexture = tex;
            mat.color = Color.white;
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.06f);
            }
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", 0f);
            }
            return mat;
        }

        private static Material Glass(Shader sh)
        {
            // The Standard shader is preferred, with sh as fallback. Alpha 0.32 sets the pane's
            // opacity.
            Material mat = new Material(Shader.Find("Standard") ?? sh) { name = "calvotix glass" };
            mat.color = new Color(0.72f, 0.85f, 0.95f, 0.32f);
            if (mat.HasProperty("_Mode"))
            {
                // 3 is the Standard shader's Transparent mode. Setting it at runtime changes
                // nothing alone, so the blend factors, depth write, keywords and queue below are
                // set to match that mode.
                mat.SetFloat("_Mode", 3f);
            }
            if (mat.HasProperty("_SrcBlend"))
            {
                mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            }
            if (mat.HasProperty("_DstBlend"))
            {
                mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            }
            if (mat.HasProperty("_ZWrite"))
            {
                mat.SetInt("_ZWrite", 0);
            }
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.85f);
            }
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is Unity's Transparent queue, so glass draws after opaque geometry.
            mat.renderQueue = 3000;
            return GameGlass.Follow(mat);
        }

        /// <summary>A trigger box marking the inside of a building.</summary>
        private static void Interior(Transform parent, string name, Vector3 lo, Vector3 hi)
        {
            Vector3 min = Vector3.Min(lo, hi);
            Vector3 max = Vector3.Max(lo, hi);
            GameObject room = new GameObject(name);
            room.transform.SetParent(parent, false);
            room.transform.localPosition = (min + max) * 0.5f;
            // Corners may come in either order. Layer 2 is Unity's Ignore Raycast layer, so
            // default raycasts pass through this trigger.
            room.layer = 2;
            BoxCollider box = room.AddComponent<BoxCollider>();
            box.size = max - min;
            box.isTrigger = true;
            room.AddComponent<OutpostInterior>();
        }

        /// <summary>A solid box collider between two corners; flat boxes are
        /// skipped.</summary>
        private static void BoxCol(Transform parent, string name, Vector3 lo, Vector3 hi)
        {
            Vector3 min = Vector3.Min(lo, hi);
            Vector3 max = Vector3.Max(lo, hi);
            // Corners may come in either order. A box under 0.001 on any axis creates nothing; for
            // example, a floor piece where xOpen equals ix0 gets no collider.
            if (max.x - min.x < 0.001f || max.y - min.y < 0.001f || max.z - min.z < 0.001f)
            {
                return;
            }
            GameObject box = new GameObject(name);
            box.transform.SetParent(parent, false);
            box.transform.localPosition = (min + max) * 0.5f;
            box.AddComponent<BoxCollider>().size = max - min;
        }

        /// <summary>A sloping collider slab whose top surface runs from low
        /// to high.</summary>
        private static void Ramp(Transform parent, string name, Vector3 low, Vector3 high, Vector3 across, float width, float thick)
        {
            Vector3 dir = high - low;
            float length = dir.magnitude;
            if (length < 0.01f)
            {
                return;
            }
            dir /= length;
            // normal is the slab's thickness direction, flipped to point up. The slab is turned
            // with z along the slope and lowered half its thickness so its top face passes through
            // low and high. Example: low (0,0,0), high (4,2,0) and across +z give dir (0.894,
            // 0.447, 0) and a cross (0.447, -0.894, 0), flipped to (-0.447, 0.894, 0).
            Vector3 normal = Vector3.Cross(dir, across).normalized;
            if (normal.y < 0f)
            {
                normal = -normal;
            }
            GameObject ramp = new GameObject(name);
            ramp.transform.SetParent(parent, false);
            ramp.transform.localRotation = Quaternion.LookRotation(dir, normal);
            ramp.transform.localPosition = (low + high) * 0.5f - normal * (thick * 0.5f);
            ramp.AddComponent<BoxCollider>().size = new Vector3(width, thick, length);
        }

        private static Texture2D Finish(Texture2D t, Color32[] px)
        {
            t.SetPixels32(px);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Apply(true, true) rebuilds the mipmaps and then frees the CPU copy, so the pixels
            // cannot be read or changed afterwards.
            t.Apply(true, true);
            return t;
        }

        /// <summary>Smooth, tiling value noise in -1..1 over a size by size
        /// grid, from cells by cells random points.</summary>
        private static float[] Blotch(int size, int cells, int seed)
        {
            // A seeded generator makes the same seed give the same field. grid holds cells by
            // cells lattice values in -1..1.
            System.Random rng = new System.Random(seed);
            float[] grid = new float[cells * cells];
            for (int n = 0; n < grid.Length; n++)
            {
                grid[n] = (float)rng.NextDouble() * 2f - 1f;
            }
            float[] field = new float[size * size];
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    // Each pixel maps into lattice space, the fraction is eased by 3t² - 2t³, and
                    // x1 and y1 wrap modulo cells so the edges blend into row and column 0 and the
                    // texture tiles. Example: size 256, cells 4, col 200 give gx 3.125, x0 3, x1 0
                    // and an eased tx of about 0.043.
                    float gx = (float)(col * cells) / size;
                    float gy = (float)(row * cells) / size;
                    int x0 = (int)gx;
                    int y0 = (int)gy;
                    float tx = gx - x0;
                    float ty = gy - y0;
                    tx = tx * tx * (3f - 2f * tx);
                    ty = ty * ty * (3f - 2f * ty);
                    int x1 = (x0 + 1) % cells;
                    int y1 = (y0 + 1) % cells;
                    // A bilinear mix of four lattice values keeps results within -1..1.
                    field[row * size + col] = Mathf.Lerp(Mathf.Lerp(grid[y0 * cells + x0], grid[y0 * cells + x1], tx), Mathf.Lerp(grid[y1 * cells + x0], grid[y1 * cells + x1], tx), ty);
                }
            }
            return field;
        }

        /// <summary>
        /// Rounds to the nearest integer and clamps to a byte: 261.4 gives 255 and -3 gives 0.
        /// </summary>
        private static byte B(float v)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
        }

        /// <summary>A mottled texture of colour c: two scales of blotches,
        /// a little grain and optional dark specks.</summary>
        private static Texture2D Mottled(int size, Color32 c, float amp, int cells, int seed, float specks)
        {
            // The fine noise has three times the cells. Seeds seed, seed + 1 and seed + 2 keep the
            // three sources apart and the result repeatable.
            float[] coarse = Blotch(size, cells, seed);
            float[] fine = Blotch(size, cells * 3, seed + 1);
            System.Random rng = new System.Random(seed + 2);
            Color32[] px = new Color32[size * size];
            for (int n = 0; n < px.Length; n++)
            {
                // shade mixes the coarse and fine noise 70/30, scales the mix by amp, and adds
                // grain of up to ±1.5. A speck, drawn with probability specks, darkens it by
                // another 1.5 amp. Green and blue take 0.9 and 0.8 of shade. Example: c (120, 100,
                // 80), amp 20, coarse 0.5, fine -0.2 and no grain give shade 5.8 and the pixel
                // (126, 105, 85).
                float shade = (coarse[n] * 0.7f + fine[n] * 0.3f) * amp + ((float)rng.NextDouble() - 0.5f) * 3f;
                if (specks > 0f && rng.NextDouble() < specks)
                {
                    shade -= amp * 1.5f;
                }
                px[n] = new Color32(B(c.r + shade), B(c.g + shade * 0.9f), B(c.b + shade * 0.8f), 255);
            }
            return TextureLook.Sig<Texture2D>(Finish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "calvotix mottled" }, px), "Mottled", size, c, seed);
        }
    }
}
