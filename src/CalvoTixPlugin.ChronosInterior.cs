/*
 * Builds the fitted-out interiors of two adjoining houses. One method gathers polygon lists and
 * builders for each material, carves openings into them, adds colliders and lights, and then turns
 * each group into a mesh under either the first house's transform or the second's. The second
 * house is modelled in its own local frame. A matrix built from its transform carries planes,
 * carve regions and door frames between the two frames wherever the houses meet. Each solid made
 * through the local Col helper is counted, and the counts of windows, store doors and solids go
 * into the text the method returns.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the first house in hT's coordinates and the second house in nT's local
        /// coordinates, with z as height throughout. Each house's geometry goes into four groups
        /// (paint, fir, oak, beams), and each group is shown with its material at the end, so a
        /// piece must be built into the group whose material it should wear. The frames list is
        /// appended to, never cleared: it receives one door-frame copy for every store room door.
        /// The returned string summarises what was built, including whether the fireplace's fire
        /// could be made.
        /// </summary>
        private string ChBuildInside(Transform g, Transform hT, Transform nT, List<List<SnPv>> frames)
        {
            Shader shader = _farmSh;
            Material paint = _chPaint;
            Material beamMat = _chWoodSpot;
            // FeyWood may give null, and then the farm's own board and timber materials are used
            // instead. The hull boards near the end use the same fallback.
            Material fir = FeyWood("fir_floor.jpg") ?? _farmBoards;
            Material oak = FeyWood("oak_beam.jpg") ?? _farmTimber;
            // Scale is forced to one, so `second` only moves and turns. It maps a point in nT's
            // local frame into nT's parent frame. Its inverse maps the other way, which is how
            // first-house positions such as the ways through are located in the second house's
            // frame.
            Matrix4x4 second = Matrix4x4.TRS(nT.localPosition, nT.localRotation, Vector3.one);
            Matrix4x4 secondInv = second.inverse;
            Vector3 right = Vector3.right;
            Vector3 up = Vector3.up;
            Vector3 fwd = Vector3.forward;

            // Groups for each house: the *Own lists get the town's paint, *Fir the fir boards,
            // *Oak the oak and *Beams the beam material, matching the calls at the end of the
            // method.
            var firstOwn = new List<List<SnPv>>();
            var firstBeams = new Mb(1f, false);
            var firstFir = new List<List<SnPv>>();
            var firstOak = new Mb(3.6f, 0.9f, false);
            var secondOwn = new List<List<SnPv>>();
            var secondBeams = new Mb(1f, false);
            var secondFir = new List<List<SnPv>>();
            var secondOak = new Mb(3.6f, 0.9f, false);

            // Counts solids made through Col, plus the walking ramp, which is added by hand.
            // Interior calls and the tile floors' mesh colliders do not bump it.
            int colliders = 0;
            Action<Transform, string, Vector3, Vector3> Col = (t, nm, lo, hi) =>
            {
                BoxCol(t, nm, lo, hi);
                colliders++;
            };

            // First house: upper floor with its stairwell.
            var upperBoards = new List<List<SnPv>>();
            // Two board layers 9.62 by 7.91 from the corner (−3.96, −0.94): the top at ChUp facing
            // up and the underside at 2.63 facing down.
            ChBoards(upperBoards, new Vector3(-3.96f, -0.94f, ChUp), up, right, 9.62f, 7.91f, fwd, 8811);
            ChBoards(upperBoards, new Vector3(-3.96f, -0.94f, 2.63f), up, right, 9.62f, 7.91f, -fwd, 8813);
            // The stairwell hole is carved before the boards join firstFir. AddRange copies the
            // list's entries as they are at that moment, so carving after this point would not
            // reach firstFir.
            SnCarveAll(upperBoards, ChBoxReg(new Vector3(-1.8f, 7.62f, 2.22f), new Vector3(ChStX1, 8.780001f, 3.22f)), null);
            firstFir.AddRange(upperBoards);
            firstOak.Timber(new Vector3(-1.8299999f, 7.5899997f, 2.52f), new Vector3(ChStX1, 7.62f, 2.7250001f));
            firstOak.Timber(new Vector3(-1.8299999f, 7.62f, 2.52f), new Vector3(-1.8f, ChPartY, 2.7250001f));
            firstOak.Timber(new Vector3(ChStX1, 7.5899997f, 2.52f), new Vector3(1.5200002f, ChPartY, 2.719f));
            // The rectangle passed here is the same one carved out of the boards above.
            ChJoists(firstOak, 1f, -0.94f, ChPartY, new Vector4(-1.8f, 7.62f, ChStX1, 8.780001f));
            ChRoofBeams(firstBeams, 1f, -0.94f, ChPartY, new float[] { -0.87f, 0.83f, 2.83f, 4.83f, 6.83f, 8.61f }, false);
            // Three boxes make the floor walkable but leave the stairwell open. One covers y up to
            // 7.62 across the whole width. Two strips beyond y 7.62 flank the span from x −1.8 to
            // ChStX1.
            Col(hT, "upper floor", new Vector3(-3.96f, -0.94f, 2.52f), new Vector3(3.95f, 7.62f, ChUp));
            Col(hT, "upper floor", new Vector3(-3.96f, 7.62f, 2.52f), new Vector3(-1.8f, ChPartY, ChUp));
            Col(hT, "upper floor", new Vector3(ChStX1, 7.62f, 2.52f), new Vector3(3.95f, ChPartY, ChUp));

            // Window reveals in the first house's gable walls, downstairs and upstairs.
            foreach (float[] win in ChWin1)
            {
                // Each window gets a reveal downstairs (z 0.52 to 2.17) and upstairs (z 3.52 to
                // 4.67). Both are widened 5 mm at top and bottom so they meet the surrounding wall
                // without a gap.
                foreach (bool upper in new[] { false, true })
                {
                    float wx = win[0];
                    float wy = win[1];
                    // The sign of wx picks the wall (3.95 or -3.96) and sets the normal. The face
                    // sits 0.0012 × wx inside the wall, 1.2 mm when wx is ±1.
                    float wallX = (wx > 0f ? 3.95f : -3.96f) - wx * 0.0012f;
                    float zLo = (upper ? 3.52f : 0.52f) - 0.005f;
                    float zHi = (upper ? 4.67f : 2.17f) + 0.005f;
                    float sill = upper ? ChWinUpZ0 : ChWinZ0;
                    float head = upper ? ChWinUpZ1 : ChWinZ1;
                    ChUv uv = wx > 0f ? (ChUv)ChUvW : ChUvE;
                    // The normal points against wx, into the room, for either wall.
                    Vector3 nrm = new Vector3(-wx, 0f, 0f);
                    // The four faces frame the hole: a strip below the sill, a strip above the
                    // head, and two side strips between ChWinHole and ChWinHalf. This leaves the
                    // opening from sill to head clear.
                    ChFace(firstOwn, nrm, uv, new[] { new Vector3(wallX, wy - ChWinHole, zLo), new Vector3(wallX, wy + ChWinHole, zLo), new Vector3(wallX, wy + ChWinHole, sill), new Vector3(wallX, wy - ChWinHole, sill) });
                    ChFace(firstOwn, nrm, uv, new[] { new Vector3(wallX, wy - ChWinHole, head), new Vector3(wallX, wy + ChWinHole, head), new Vector3(wallX, wy + ChWinHole, zHi), new Vector3(wallX, wy - ChWinHole, zHi) });
                    ChFace(firstOwn, nrm, uv, new[] { new Vector3(wallX, wy - ChWinHole, sill), new Vector3(wallX, wy - ChWinHalf, sill), new Vector3(wallX, wy - ChWinHalf, head), new Vector3(wallX, wy - ChWinHole, head) });
                    ChFace(firstOwn, nrm, uv, new[] { new Vector3(wallX, wy + ChWinHalf, sill), new Vector3(wallX, wy + ChWinHole, sill), new Vector3(wallX, wy + ChWinHole, head), new Vector3(wallX, wy + ChWinHalf, head) });
                    ChWindowWood(firstOak, new Vector3(wallX, wy, 0f), up, nrm, ChWinHalf, sill, head, 0.02f);
                }
            }

            // The stair: plastered body, treads and the risers' timber.
            ChUv stairUv = p => ChUvPl(p.x + 2.2f, p.z + 0.2f);
            // Builds twelve steps, each ChStGo deep along x and ChStRise higher than the last. The
            // plastered body collects in stairBody so the closet opening can be carved through it
            // afterwards. Faces that need no carving go straight into firstOwn.
            var stairBody = new List<List<SnPv>>();
            for (int step = 0; step < 12; step++)
            {
                float x0 = ChStX0 + step * ChStGo;
                float x1 = x0 + ChStGo;
                // This is the underside of the tread; the tread itself runs from here to 0.045
                // above.
                float top = (step + 1) * ChStRise - 0.045f;
                // The body's two long sides, one at ChStY0 facing −y and one at 7.7 facing +y,
                // each rising to just under this step's tread.
                ChFace(stairBody, -up, stairUv, new[] { new Vector3(x0, ChStY0, 0f), new Vector3(x1, ChStY0, 0f), new Vector3(x1, ChStY0, top), new Vector3(x0, ChStY0, top) });
                ChFace(stairBody, up, stairUv, new[] { new Vector3(x0, 7.7f, 0f), new Vector3(x1, 7.7f, 0f), new Vector3(x1, 7.7f, top - 0.02f), new Vector3(x0, 7.7f, top - 0.02f) });
                // For each step, faces follow for the riser's back, the strip 2 cm in front of it,
                // and the underside of the tread's overhang.
                ChFace(firstOwn, -right, stairUv, new[] { new Vector3(x0, ChStY0, step * ChStRise), new Vector3(x0, ChPartY, step * ChStRise), new Vector3(x0, ChPartY, top), new Vector3(x0, ChStY0, top) });
                // This is clamped so the first riser starts on the floor; step 0 would otherwise
                // give −0.045 − 0.02.
                float rise0 = Mathf.Max(0f, step * ChStRise - 0.045f - 0.02f);
                ChFace(firstOwn, right, stairUv, new[] { new Vector3(x0 + 0.02f, 7.7f, rise0), new Vector3(x0 + 0.02f, ChPartY, rise0), new Vector3(x0 + 0.02f, ChPartY, top - 0.02f), new Vector3(x0 + 0.02f, 7.7f, top - 0.02f) });
                ChFace(firstOwn, -fwd, stairUv, new[] { new Vector3(x0, 7.7f, top - 0.02f), new Vector3(x1 + 0.02f, 7.7f, top - 0.02f), new Vector3(x1 + 0.02f, ChPartY, top - 0.02f), new Vector3(x0, ChPartY, top - 0.02f) });
                // Picks one of eight board columns in the fir texture so that neighbouring treads
                // differ. Step 0 gives column 1, step 1 gives 4, step 2 gives 7, and step 3 gives
                // 10 % 8 = 2.
                int col = (step * 3 + 1) % 8;
                float off = 0.37f + step * 0.83f;
                float px0 = x0 - 0.02f;
                float py0 = 7.625f;
                // u spreads the tread's length over 92% of its column, leaving 0.04 at each edge;
                // for column 7 it runs from 7.04/8 = 0.88 to 7.96/8 = 0.995. v starts at off,
                // which moves 0.83 each step, so the grain does not repeat from tread to tread.
                ChBoxP(firstFir, new Vector3(px0, py0, top), new Vector3(x1, ChPartY, top + 0.045f), q => new Vector2((col + 0.04f + 0.92f * Mathf.Clamp01((q.x - px0) / (x1 - px0))) / 8f, (off + q.y - py0) / 2.4f));
            }
            // Faces at the stair's upper end: the end wall at ChStX1, and a cheek 0.06 thick
            // beyond it rising to the hatch height of 2.63.
            float stairX = ChStX1;
            float hatch = 2.63f;
            ChFace(firstOwn, -right, stairUv, new[] { new Vector3(stairX, ChStY0, 2.5107691f), new Vector3(stairX, ChPartY, 2.5107691f), new Vector3(stairX, ChPartY, 2.719f), new Vector3(stairX, ChStY0, 2.719f) });
            ChFace(firstOwn, right, stairUv, new[] { new Vector3(stairX + 0.06f, ChStY0, 0f), new Vector3(stairX + 0.06f, ChPartY, 0f), new Vector3(stairX + 0.06f, ChPartY, hatch), new Vector3(stairX + 0.06f, ChStY0, hatch) });
            ChFace(firstOwn, -up, stairUv, new[] { new Vector3(stairX, ChStY0, 0f), new Vector3(stairX + 0.06f, ChStY0, 0f), new Vector3(stairX + 0.06f, ChStY0, hatch), new Vector3(stairX, ChStY0, hatch) });
            ChFace(firstOwn, -right, stairUv, new[] { new Vector3(stairX, 7.7f, 0f), new Vector3(stairX, ChPartY, 0f), new Vector3(stairX, ChPartY, 2.445769f), new Vector3(stairX, 7.7f, 2.445769f) });
            // Cuts the closet opening, from ChClX0 to ChClX1 and up to ChClTop, through the
            // stair's body before the body is added to firstOwn.
            SnCarveAll(stairBody, ChBoxReg(new Vector3(ChClX0, 7.54f, -0.1f), new Vector3(ChClX1, 7.7999997f, ChClTop)), null);
            firstOwn.AddRange(stairBody);
            // Timber posts on either side of the closet opening, and a lintel over it.
            firstOak.Timber(new Vector3(0.68f, 7.615f, 0f), new Vector3(ChClX0, 7.71f, 1.88f));
            firstOak.Timber(new Vector3(ChClX1, 7.615f, 0f), new Vector3(1.4399999f, 7.71f, 1.88f));
            firstOak.Timber(new Vector3(ChClX0, 7.615f, ChClTop), new Vector3(ChClX1, 7.71f, 1.88f));

            // The closet door under the stair.
            var closetHinge = new GameObject("closet door");
            // The hinge object is the door's pivot, and the leaf is its child, so turning the
            // hinge swings the leaf with it.
            closetHinge.transform.SetParent(hT, false);
            closetHinge.transform.localPosition = new Vector3(0.744f, 7.652f, 0.012f);
            // The hinge's forward is −y and its up is z, so the leaf's local y, its height, points
            // up.
            closetHinge.transform.localRotation = Quaternion.LookRotation(-up, fwd);
            var closetLeaf = new GameObject("leaf");
            closetLeaf.transform.SetParent(closetHinge.transform, false);
            closetLeaf.layer = WorldButtonLayer();
            float leafW = 0.63199997f;
            float leafH = 1.8000001f;
            var leafMb = new Mb(3.6f, 0.9f, false);
            // Four planks, each a quarter of leafW (0.158 wide) and 0.032 thick behind the hinge
            // plane. Two ledges cross the back at 0.22 and at leafH − 0.3 = 1.5, and a handle sits
            // near the free edge.
            for (int plank = 0; plank < 4; plank++)
            {
                leafMb.Timber(new Vector3(plank * leafW / 4f, 0f, -0.032f), new Vector3((plank + 1) * leafW / 4f, leafH, 0f));
            }
            foreach (float ledgeY in new[] { 0.22f, leafH - 0.3f })
            {
                leafMb.Timber(new Vector3(0.03f, ledgeY, -0.05f), new Vector3(leafW - 0.03f, ledgeY + 0.09f, -0.032f));
            }
            leafMb.Box(new Vector3(leafW - 0.09f, 0.92f, 0f), new Vector3(leafW - 0.06f, 1.04f, 0.03f));
            closetLeaf.AddComponent<MeshFilter>().sharedMesh = leafMb.Mesh("chronos closet door");
            closetLeaf.AddComponent<MeshRenderer>().sharedMaterial = oak;
            BoxCollider leafCol = closetLeaf.AddComponent<BoxCollider>();
            // The collider matches the leaf's width and height. Its 0.05 depth, centred at −0.016,
            // spans z −0.041 to 0.009, which covers both the planks and the ledges.
            leafCol.center = new Vector3(leafW * 0.5f, leafH * 0.5f, -0.016f);
            leafCol.size = new Vector3(leafW, leafH, 0.05f);
            MaleficDoor door = closetLeaf.AddComponent<MaleficDoor>();
            door.hinge = closetHinge.transform;
            // The open pose is a turn of −105° about the hinge's local y.
            door.open = Quaternion.Euler(0f, -105f, 0f);
            door.estate = _chHouse;
            door.description = "closet door";

            // Closet shelves on the stair's wall.
            foreach (float shelfZ in new[] { 0.45f, 0.9f, 1.35f })
            {
                // The top shelf, at z 1.35, starts at x 0.55; the two lower shelves start at 0.15.
                float shelfX = shelfZ > 1.2f ? 0.55f : 0.15f;
                firstOak.Timber(new Vector3(shelfX, 8.360001f, shelfZ), new Vector3(1.4700003f, 8.675f, shelfZ + 0.03f));
                // A lip 0.03 thick and 0.07 deep under the front edge of each shelf.
                firstOak.Timber(new Vector3(shelfX, 8.38f, shelfZ - 0.07f), new Vector3(shelfX + 0.03f, 8.675f, shelfZ));
                Col(hT, "closet shelf", new Vector3(shelfX, 8.360001f, shelfZ), new Vector3(1.4700003f, ChPartY, shelfZ + 0.03f));
            }
            // Skirting strips along the stair's foot on either side of the closet, plus a thin one
            // on the stair's end cheek.
            firstOak.Timber(new Vector3(ChStX0, 7.6219997f, 0f), new Vector3(0.68f, ChStY0, 0.1f));
            firstOak.Timber(new Vector3(1.4399999f, 7.6219997f, 0f), new Vector3(stairX + 0.06f, ChStY0, 0.1f));
            firstOak.Timber(new Vector3(stairX + 0.06f, 7.6219997f, 0f), new Vector3(stairX + 0.06f + 0.018f, ChPartY, 0.1f));

            // Hand rail with balusters, and the rail round the stairwell.
            Vector3 railLo = new Vector3(-1.65f, 7.67f, 1.1292307f);
            Vector3 railHi = new Vector3(stairX, 7.67f, 3.64f);
            // The hand rail runs straight from railLo to railHi. Both ends share y 7.67, so the
            // rail climbs only in z.
            firstOak.Log(railLo, railHi, 0.03f, 8);
            // bal takes the values 0, 2, 4, 6, 8 and 10, giving six balusters, one on every other
            // tread.
            for (int bal = 0; bal < 12; bal += 2)
            {
                float bx = ChStX0 + (bal + 0.5f) * ChStGo;
                float bz = (bal + 1) * ChStRise;
                // t is where the baluster's x falls along the rail, so Lerp gives the rail's
                // height above it. Each baluster runs from its tread top at (bal + 1) × ChStRise
                // up to the rail.
                float t = (bx - railLo.x) / (railHi.x - railLo.x);
                firstOak.Timber(new Vector3(bx - 0.022f, 7.648f, bz), new Vector3(bx + 0.022f, 7.692f, Mathf.Lerp(railLo.z, railHi.z, t)));
            }
            float wellRailZ = 3.67f;
            firstOak.Log(new Vector3(-1.8299999f, 7.5899997f, wellRailZ), new Vector3(ChStX1, 7.5899997f, wellRailZ), 0.03f, 8);
            firstOak.Log(new Vector3(-1.8299999f, 7.5899997f, wellRailZ), new Vector3(-1.8299999f, ChPartY, wellRailZ), 0.03f, 8);
            // Five posts, evenly spaced from x −1.83 to 1.46, stand on the upper floor under the
            // well rail.
            for (int post = 0; post <= 4; post++)
            {
                float px = Mathf.Lerp(-1.8299999f, 1.4600003f, post / 4f);
                firstOak.Timber(new Vector3(px - 0.025f, 7.565f, ChUp), new Vector3(px + 0.025f, 7.615f, wellRailZ));
            }
            firstOak.Timber(new Vector3(-1.8549999f, 8.62f, ChUp), new Vector3(-1.805f, 8.67f, wellRailZ));
            Col(hT, "well rail", new Vector3(-1.8599999f, 7.56f, ChUp), new Vector3(ChStX1, 7.62f, wellRailZ + 0.05f));
            Col(hT, "well rail", new Vector3(-1.8599999f, 7.62f, ChUp), new Vector3(-1.8f, ChPartY, wellRailZ + 0.05f));
            // ChRamp does not go through Col, so the counter is bumped by hand on the next line.
            ChRamp(hT, "stair (to walk)", new Vector3(-2.02f, 8.16f, 0f), new Vector3(stairX, 8.16f, ChUp), 0.96000046f, 0.12f);
            colliders++;

            // Solid sides for the stair, one column for each step, reaching 0.95 above the tread.
            // Each step's x span is split around the closet's x range. Parts outside that range
            // reach the floor, while the part over the closet starts at ChClTop, so the closet
            // stays walkable.
            for (int step = 0; step < 12; step++)
            {
                float x0 = ChStX0 + step * ChStGo;
                float x1 = x0 + ChStGo;
                float top = (step + 1) * ChStRise + 0.95f;
                foreach (float[] span in new[] { new[] { x0, Mathf.Min(x1, ChClX0) }, new[] { Mathf.Max(x0, ChClX1), x1 } })
                {
                    // Slivers of 5 mm or less are skipped. A span that misses the closet's side
                    // entirely comes out with its end before its start, and is skipped the same
                    // way.
                    if (span[1] - span[0] > 0.005f)
                    {
                        Col(hT, "stair side", new Vector3(span[0], ChStY0, 0f), new Vector3(span[1], 7.7f, top));
                    }
                }
                float overX0 = Mathf.Max(x0, ChClX0);
                float overX1 = Mathf.Min(x1, ChClX1);
                if (overX1 - overX0 > 0.005f)
                {
                    Col(hT, "stair side (over the closet's door)", new Vector3(overX0, ChStY0, ChClTop), new Vector3(overX1, 7.7f, top));
                }
            }
            Col(hT, "stair end", new Vector3(stairX, ChStY0, 0f), new Vector3(stairX + 0.06f, ChPartY, 2.63f));
            Interior(hT, "first house", new Vector3(-3.9f, -0.9f, 0f), new Vector3(3.9f, ChPartY, 6.2f));

            // The two ways through the party wall, lined and with stone thresholds.
            Vector4 lining = secondInv.transpose * new Vector4(1f, 0f, 0f, -3.56f);
            float[] doorSx = new float[ChDoorSx.Length];
            float[] doorSz = new float[ChDoorSz.Length];
            // The outline is narrowed by 0.9952867 and lowered by 0.003. Points within 0.01
            // of the floor are pinned to 0 so each reveal still starts on the floor; for example
            // 0.005 becomes 0, while 2.1 becomes 2.1 − 0.003.
            for (int di = 0; di < doorSx.Length; di++)
            {
                doorSx[di] = ChDoorSx[di] * 0.9952867f;
                doorSz[di] = ChDoorSz[di] > 0.01f ? ChDoorSz[di] - 0.003f : 0f;
            }
            // Both ways through stand at y 8.595. Their reveals reach 1 m further along +y before
            // the lining plane trims them.
            float wayY = 8.594999f;
            var thresholds = new List<List<SnPv>>();
            Vector2 stoneUv = new Vector2(0.5f, 0.5f);
            // Finds the frame geometry's largest face turned nearly straight down y (normal y at
            // most −0.9) and averages its UVs. The thresholds then use that single UV at every
            // vertex, so they take one flat colour from the frame's stone. If no face qualifies,
            // (0.5, 0.5) is used.
            float bestArea = 0f;
            foreach (List<SnPv> poly in _chFrameL)
            {
                if (poly[0].n.y > -0.9f)
                {
                    continue;
                }
                // The strict comparison keeps the first of two equally large faces.
                float area = SnArea(poly);
                if (area > bestArea)
                {
                    bestArea = area;
                    Vector2 sum = Vector2.zero;
                    foreach (SnPv pv in poly)
                    {
                        sum += pv.u;
                    }
                    stoneUv = sum / poly.Count;
                }
            }
            // One way through at ground level (z0 = 0) and one on the upper floor (z0 = ChUp).
            // Everything inside the loop is offset by z0.
            foreach (float z0 in new[] { 0f, ChUp })
            {
                var reveal = new List<List<SnPv>>();
                for (int seg = 0; seg + 1 < doorSx.Length; seg++)
                {
                    Vector3 a0 = new Vector3(ChDoorX + doorSx[seg], wayY, z0 - ChFrameDrop + doorSz[seg]);
                    Vector3 a1 = new Vector3(ChDoorX + doorSx[seg + 1], wayY, z0 - ChFrameDrop + doorSz[seg + 1]);
                    Vector3 inner = new Vector3(ChDoorX, wayY, z0 + 1f);
                    Vector3 revealN = Vector3.Cross(a1 - a0, up).normalized;
                    if (Vector3.Dot(revealN, inner - a0) < 0f)
                    {
                        revealN = -revealN;
                    }
                    // The UV uses p.z − z0, so the reveals on both floors map the plaster the same
                    // way.
                    ChFace(reveal, revealN, p => ChUvPl(p.y - 6f + p.x * 0.3f, p.z - z0 + 0.4f), new[] { a0, a1, a1 + up * 1f, a0 + up * 1f });
                }
                var stoneFaces = new List<List<SnPv>>();
                float sillZ = z0 + ChSillUp;
                float sillX0 = -3.4505f;
                float sillX1 = -2.1834998f;
                ChUv stone = q => stoneUv;
                ChFace(stoneFaces, fwd, stone, new[] { new Vector3(sillX0, wayY - 0.004f, sillZ), new Vector3(sillX1, wayY - 0.004f, sillZ), new Vector3(sillX1, wayY + 1f, sillZ), new Vector3(sillX0, wayY + 1f, sillZ) });
                foreach (List<SnPv> face in reveal)
                {
                    // Clipping at the lining plane stops each face at the second house's wall.
                    // Pieces left with fewer than three points have no area and are dropped.
                    List<SnPv> clipped = SnClip(face, lining, true);
                    if (clipped.Count >= 3)
                    {
                        firstOwn.Add(clipped);
                    }
                }
                foreach (List<SnPv> face in stoneFaces)
                {
                    List<SnPv> clipped = SnClip(face, lining, true);
                    if (clipped.Count >= 3)
                    {
                        thresholds.Add(clipped);
                    }
                }
                // Solves lining.x·x + lining.y·y + lining.w = 0 for y, giving where the plane
                // crosses a given x. lining.z is left out, so the plane is treated as vertical.
                Func<float, float> liningY = x => -(lining.x * x + lining.w) / lining.y;
                // The threshold's front face lies on the lining plane and faces against the
                // plane's normal.
                Vector3 liningN = -new Vector3(lining.x, lining.y, 0f).normalized;
                ChFace(thresholds, liningN, stone, new[] { new Vector3(sillX0, liningY(sillX0), z0 - 0.01f), new Vector3(sillX1, liningY(sillX1), z0 - 0.01f), new Vector3(sillX1, liningY(sillX1), sillZ), new Vector3(sillX0, liningY(sillX0), sillZ) });
                ChFace(thresholds, -up, stone, new[] { new Vector3(sillX0, wayY - 0.004f, z0 - 0.01f), new Vector3(sillX1, wayY - 0.004f, z0 - 0.01f), new Vector3(sillX1, wayY - 0.004f, sillZ), new Vector3(sillX0, wayY - 0.004f, sillZ) });
                // Solids for each way: the floor under it, the stone step up to ChSillUp, both
                // sides from ChLeafHalf out to 0.8 from the centre, and the head from 2.15 up.
                Col(hT, "way through (floor)", new Vector3(-3.517f, 8.58f, z0 - 0.2f), new Vector3(-2.1169999f, 9.2300005f, z0 + 0.003f));
                Col(hT, "way through (stone threshold)", new Vector3(-3.4505f, wayY, z0), new Vector3(-2.1834998f, 9.08f, z0 + ChSillUp));
                foreach (float side in new[] { -1f, 1f })
                {
                    Col(hT, "way through (side)", new Vector3(ChDoorX + side * ChLeafHalf, ChPartY, z0), new Vector3(ChDoorX + side * 0.8f, 9.18f, z0 + 2.3f));
                }
                Col(hT, "way through (head)", new Vector3(-3.517f, ChPartY, z0 + 2.15f), new Vector3(-2.1169999f, 9.18f, z0 + 2.45f));
            }

            // Second house: the four plastered walls.
            Func<Vector3, Vector3> unsquash = p => new Vector3(p.x / ChNeighWide, p.y, p.z);
            // The west wall's UV runs from 0 to 1 over the 13.82 length. The east wall uses 1
            // minus the same value, which mirrors it.
            var westWall = new List<List<SnPv>>();
            ChFace(westWall, right, p => ChUvLong((p.y - ChNLy0) / 13.82f, p.z), new[] { new Vector3(-3.56f, ChNLy0, 0f), new Vector3(-3.56f, ChNLy1, 0f), new Vector3(-3.56f, ChNLy1, 5f), new Vector3(-3.56f, ChNLy0, 5f) });
            var eastWall = new List<List<SnPv>>();
            ChFace(eastWall, -right, p => ChUvLong(1f - (p.y - ChNLy0) / 13.82f, p.z), new[] { new Vector3(ChNLx, ChNLy0, 0f), new Vector3(ChNLx, ChNLy1, 0f), new Vector3(ChNLx, ChNLy1, 5f), new Vector3(ChNLx, ChNLy0, 5f) });
            foreach (float floorZ in new[] { 0f, ChUp })
            {
                // Both ways' doorways are shaped in first-house coordinates at ChDoorX and handed
                // to ChRegIn with secondInv. This lines them up with the reveals built on the
                // first house's side.
                SnCarveAll(eastWall, ChRegIn(ChDoorReg(new Vector3(ChDoorX, 0f, 0f), Vector3.right, Vector3.up, floorZ - ChFrameDrop, 8.4800005f, 9.68f, -0.003f), secondInv), null);
            }
            var frontWall = new List<List<SnPv>>();
            // Gable walls are pentagons with the peak at x 0, height ChRidgeIn. unsquash divides x
            // by ChNeighWide, so the UVs come out as if the house had its unscaled width.
            ChFace(frontWall, up, p => ChUvS(unsquash(p)), new[] { new Vector3(-3.56f, ChNLy0, 0f), new Vector3(ChNLx, ChNLy0, 0f), new Vector3(ChNLx, ChNLy0, 5f), new Vector3(0f, ChNLy0, ChRidgeIn), new Vector3(-3.56f, ChNLy0, 5f) });
            var backWall = new List<List<SnPv>>();
            ChFace(backWall, -up, p => ChUvN(unsquash(p)), new[] { new Vector3(-3.56f, ChNLy1, 0f), new Vector3(ChNLx, ChNLy1, 0f), new Vector3(ChNLx, ChNLy1, 5f), new Vector3(0f, ChNLy1, ChRidgeIn), new Vector3(-3.56f, ChNLy1, 5f) });
            // The back door opening is shaped unscaled, then stretched by ChNeighWide along x to
            // match the walls' scale.
            SnCarveAll(frontWall, ChRegIn(ChDoorReg(new Vector3(-0.0065f, 0f, 0f), Vector3.right, Vector3.up, 0f, -1.22f, -0.62f, -0.003f), Matrix4x4.Scale(new Vector3(ChNeighWide, 1f, 1f))), null);
            // Reveals for that opening, 0.068 deep towards −y from the wall at ChNLy0. They use
            // the same outline scaled by ChNeighWide and the same flip rule as the ways through.
            for (int seg = 0; seg + 1 < doorSx.Length; seg++)
            {
                float backDoorX = -0.00585f;
                Vector3 b0 = new Vector3(backDoorX + doorSx[seg] * ChNeighWide, ChNLy0, doorSz[seg]);
                Vector3 b1 = new Vector3(backDoorX + doorSx[seg + 1] * ChNeighWide, ChNLy0, doorSz[seg + 1]);
                Vector3 bIn = new Vector3(backDoorX, ChNLy0, 1f);
                Vector3 bN = Vector3.Cross(b1 - b0, up).normalized;
                if (Vector3.Dot(bN, bIn - b0) < 0f)
                {
                    bN = -bN;
                }
                ChFace(secondOwn, bN, p => ChUvPl(p.x + p.y, p.z + 0.4f), new[] { b0, b1, b1 - up * 0.06799998f, b0 - up * 0.06799998f });
            }

            // Windows in the long walls.
            int windows = 0;
            foreach (bool front in new[] { true, false })
            {
                foreach (float winX in front ? new[] { -2.2004998f, 2.1195f } : new[] { -0.8595f, 0.94049996f })
                {
                    foreach (bool upper in new[] { false, true })
                    {
                        float winZ0 = upper ? ChWinUpZ0 : ChWinZ0;
                        float winZ1 = upper ? ChWinUpZ1 : ChWinZ1;
                        float wallY = front ? ChNLy0 : ChNLy1;
                        float outY = front ? 1f : -1f;
                        // The carve box reaches 0.3 on either side of the wall plane, so it cuts
                        // through the whole face.
                        SnCarveAll(front ? frontWall : backWall, ChBoxReg(new Vector3(winX - 0.387f, wallY - 0.3f, winZ0), new Vector3(winX + 0.387f, wallY + 0.3f, winZ1)), null);
                        // Front window trim gets 0.05 and back window trim gets 0.03 as its last
                        // argument.
                        ChWindowWood(secondOak, new Vector3(winX, wallY, 0f), right, new Vector3(0f, outY, 0f), 0.387f, winZ0, winZ1, front ? 0.05f : 0.03f);
                        windows++;
                    }
                }
            }

            // Store room windows: glass panes with a cross of glazing bars.
            var storeGlass = new Mb(1f, false);
            // Makes one glazed pane. The rectangle is set back by depth along −into from c, and
            // added twice with opposite normals so it shows from both sides. A vertical bar runs
            // the full height and a horizontal bar crosses at mid height, each 0.022 square.
            Action<Vector3, Vector3, Vector3, float> storePane = (c, along, into, depth) =>
            {
                Vector3 mid = c - into * depth;
                float half = ChStoreWinHalf;
                float paneZ0 = ChStoreWinZ0;
                float paneZ1 = ChStoreWinZ1;
                float barZ = (paneZ0 + paneZ1) * 0.5f;
                Vector3 c0 = mid - along * half + fwd * paneZ0;
                Vector3 c1 = mid + along * half + fwd * paneZ0;
                Vector3 c2 = mid + along * half + fwd * paneZ1;
                Vector3 c3 = mid - along * half + fwd * paneZ1;
                storeGlass.Face(c0, c1, c2, c3, into, along, fwd);
                storeGlass.Face(c0, c1, c2, c3, -into, along, fwd);
                secondOak.Timber(mid - along * 0.011f - into * 0.011f + fwd * paneZ0, mid + along * 0.011f + into * 0.011f + fwd * paneZ1);
                secondOak.Timber(mid - along * half - into * 0.011f + fwd * (barZ - 0.011f), mid + along * half + into * 0.011f + fwd * (barZ + 0.011f));
            };
            foreach (float storeX in new[] { -2.56f, ChStoreWinX })
            {
                // The store windows sit high in the back wall; the carve spans y 12.6 to 13.2,
                // across the wall plane.
                SnCarveAll(backWall, ChBoxReg(new Vector3(storeX - ChStoreWinHalf, 12.599999f, ChStoreWinZ0), new Vector3(storeX + ChStoreWinHalf, 13.2f, ChStoreWinZ1)), null);
                float paneDepth = 0.06000042f;
                // Trim goes on both faces of the wall: inside at ChNLy1 facing −y with depth 0.06,
                // and outside at ChNy1 facing +y with none. The pane sits halfway between them,
                // 0.03 in.
                ChWindowWood(secondOak, new Vector3(storeX, ChNLy1, 0f), right, -up, ChStoreWinHalf, ChStoreWinZ0, ChStoreWinZ1, paneDepth);
                ChWindowWood(secondOak, new Vector3(storeX, ChNy1, 0f), right, up, ChStoreWinHalf, ChStoreWinZ0, ChStoreWinZ1, 0f);
                storePane(new Vector3(storeX, ChNLy1, 0f), right, -up, paneDepth * 0.5f);
                windows++;
            }
            // All carving of these four walls is done above, so they can now join secondOwn.
            secondOwn.AddRange(westWall);
            secondOwn.AddRange(eastWall);
            secondOwn.AddRange(frontWall);
            secondOwn.AddRange(backWall);

            // Roof undersides of both houses.
            var firstHull = new List<List<SnPv>>();
            var secondHull = new List<List<SnPv>>();
            foreach (float side in new[] { -1f, 1f })
            {
                // The slope runs from each eave (x ±ChNLx at z 5) to the ridge at x 0, which is
                // 1.38 higher. Its length is the boards' run, and its direction is their
                // across-axis.
                Vector3 slopeN = new Vector3(-side * ChNLx, 0f, 1.3800001f);
                ChHullBoards(secondHull, new Vector3(side * ChNLx, ChNLy0, 5f), up, slopeN.normalized, 13.82f, slopeN.magnitude, new Vector3(-side * 0.36f, 0f, -0.93f), side > 0f ? 8851 : 8853);
                // The first house's walls stand at 3.95 and −3.96, so the eave distance differs by
                // side.
                float eaveX = side > 0f ? 3.95f : 3.96f;
                Vector3 slopeH = new Vector3(-side * eaveX, 0f, 1.3800001f);
                ChHullBoards(firstHull, new Vector3(side * eaveX, -0.94f, 4.994f), up, slopeH.normalized, 9.62f, slopeH.magnitude, new Vector3(-side * 0.33f, 0f, -0.94f), side > 0f ? 8855 : 8857);
            }

            // Tiled floors, the second house's upper floor and its joists and beams.
            float mainScale;
            float darkScale;
            Material mainTiles = ChTileMat(false, out mainScale);
            Material darkTiles = ChTileMat(true, out darkScale);
            var commonTiles = new Mb(mainScale, false);
            float backDoorMid = -0.00585f;
            float backDoorHalf = 0.57285f;
            // First come the tiles under the back door, from y −1.03 to the wall and 2 × 0.57285
            // wide round the door's middle. Then comes the whole common room floor.
            commonTiles.Face(new Vector3(backDoorMid - backDoorHalf, -1.03f, 0f), new Vector3(backDoorMid + backDoorHalf, -1.03f, 0f), new Vector3(backDoorMid + backDoorHalf, ChNLy0, 0f), new Vector3(backDoorMid - backDoorHalf, ChNLy0, 0f), fwd, right, up);
            commonTiles.Face(new Vector3(-3.56f, ChNLy0, 0f), new Vector3(ChNLx, ChNLy0, 0f), new Vector3(ChNLx, ChNLy1, 0f), new Vector3(-3.56f, ChNLy1, 0f), fwd, right, up);
            ChBoards(secondFir, new Vector3(-3.56f, ChNLy0, ChUp), up, right, 13.82f, 7.12f, fwd, 8831);
            ChBoards(secondFir, new Vector3(-3.56f, ChNLy0, 2.63f), up, right, 13.82f, 7.12f, -fwd, 8833);
            var firstTiles = new Mb(darkScale, false);
            // Raised 6 mm above z 0.
            firstTiles.Face(new Vector3(-3.96f, -0.94f, 0.006f), new Vector3(3.95f, -0.94f, 0.006f), new Vector3(3.95f, ChPartY, 0.006f), new Vector3(-3.96f, ChPartY, 0.006f), fwd, right, up);
            // Passes Vector4.zero here, where the first house passes its stairwell rectangle.
            ChJoists(secondOak, ChNeighWide, ChNLy0, ChNLy1, Vector4.zero);
            ChRoofBeams(secondBeams, ChNeighWide, ChNLy0, ChNLy1, new float[] { -0.87f, 1.13f, 3.13f, 5.13f, 7.13f, 9.13f, 11.13f, 12.83f }, true);

            // Upstairs partitions: hall, lobby and store rooms.
            var partitions = new List<List<SnPv>>();
            ChUv plaster = p => ChUvPl(p.y + p.x * 0.35f, p.z - ChUp + 0.35f);
            // Puts a partition 0.12 thick (faces at ±0.06) along y at x = xw, from ya to yb. Each
            // face rises from ChUp to the roof line at that face's x, so the wall's top follows
            // the roof.
            Action<float, float, float> wallAlongY = (xw, ya, yb) =>
            {
                foreach (float c in new[] { -1f, 1f })
                {
                    // 0.06 is half the partition's thickness, so there is one face each side of
                    // the centre line.
                    float fx = xw + c * 0.06f;
                    float roofZ = ChRoofIn(fx, ChNLx);
                    ChFace(partitions, new Vector3(c, 0f, 0f), plaster, new[] { new Vector3(fx, ya, ChUp), new Vector3(fx, yb, ChUp), new Vector3(fx, yb, roofZ), new Vector3(fx, ya, roofZ) });
                }
            };
            // Does the same along x at y = yw. The top edge meets the roof at xa and at xb, so it
            // slopes where the roof slopes.
            Action<float, float, float> wallAlongX = (yw, xa, xb) =>
            {
                foreach (float c in new[] { -1f, 1f })
                {
                    float fy = yw + c * 0.06f;
                    ChFace(partitions, new Vector3(0f, c, 0f), plaster, new[] { new Vector3(xa, fy, ChUp), new Vector3(xb, fy, ChUp), new Vector3(xb, fy, ChRoofIn(xb, ChNLx)), new Vector3(xa, fy, ChRoofIn(xa, ChNLx)) });
                }
            };
            wallAlongY(-1.5f, ChNLy0, ChNLy1);
            wallAlongY(ChHallX, 2.39f, ChNLy1);
            wallAlongX(ChLobbyY, 1.44f, ChNLx);
            wallAlongX(ChCrossN, -3.56f, -1.44f);
            wallAlongX(ChCrossS, 1.44f, ChNLx);
            // Closes the end of a partition at y 2.39, 0.12 wide like the walls.
            ChFace(partitions, -up, plaster, new[] { new Vector3(1.44f, 2.39f, ChUp), new Vector3(1.56f, 2.39f, ChUp), new Vector3(1.56f, 2.39f, ChRoofIn(1.56f, ChNLx)), new Vector3(1.44f, 2.39f, ChRoofIn(1.44f, ChNLx)) });

            // Store room doors: carved openings, lined reveals, frames and hung leaves.
            int storeDoors = 0;
            // North doors sit in the partition at x −1.5 and face +x; south doors sit at ChHallX
            // and face −x.
            foreach (bool north in new[] { true, false })
            {
                foreach (float doorY in north ? ChRoomDoorN : ChRoomDoorS)
                {
                    float partX = north ? -1.5f : ChHallX;
                    float dir = north ? 1f : -1f;
                    Vector3 swing = new Vector3(dir, 0f, 0f);
                    SnReg doorReg = ChDoorReg(new Vector3(0f, doorY, 0f), up, right, 2.683f, partX - 0.3f, partX + 0.3f, -0.003f);
                    // Each door is cut out of all partition faces, including reveals from earlier
                    // doors, before its own reveals are added.
                    SnCarveAll(partitions, doorReg, null);
                    for (int seg = 0; seg + 1 < doorSx.Length; seg++)
                    {
                        // The reveal starts at the partition face the door faces and runs 0.166
                        // along x in dir. The flip rule points each face at a centre-line point at
                        // z 3.72.
                        float faceX = partX - dir * 0.06f;
                        Vector3 d0 = new Vector3(faceX, doorY + doorSx[seg], 2.683f + doorSz[seg]);
                        Vector3 d1 = new Vector3(faceX, doorY + doorSx[seg + 1], 2.683f + doorSz[seg + 1]);
                        Vector3 dIn = new Vector3(faceX, doorY, 3.72f);
                        Vector3 depthV = right * (dir * 0.166f);
                        Vector3 dN = Vector3.Cross(d1 - d0, right).normalized;
                        if (Vector3.Dot(dN, dIn - d0) < 0f)
                        {
                            dN = -dN;
                        }
                        ChFace(partitions, dN, plaster, new[] { d0, d1, d1 + depthV, d0 + depthV });
                    }
                    // Maps the frame's own x and y into the house's. For north doors, frame x
                    // becomes house y and frame y becomes −house x, offset so the frame sits on
                    // the partition at doorY; south doors turn the other way. z is lifted to the
                    // upper floor at 2.683. The copy is then passed through ChCopy with `second`
                    // before it joins frames.
                    Matrix4x4 frameTo = Matrix4x4.identity;
                    if (north)
                    {
                        frameTo.SetRow(0, new Vector4(0f, -1f, 0f, partX - 1.212f));
                        frameTo.SetRow(1, new Vector4(1f, 0f, 0f, doorY - ChLeafMid));
                    }
                    else
                    {
                        frameTo.SetRow(0, new Vector4(0f, 1f, 0f, partX + 1.212f));
                        frameTo.SetRow(1, new Vector4(-1f, 0f, 0f, doorY + ChLeafMid));
                    }
                    frameTo.SetRow(2, new Vector4(0f, 0f, 1f, 2.683f));
                    frames.AddRange(ChCopy(ChCopy(_chFrameL, frameTo), second));
                    storeDoors++;
                    // The leaf hangs 0.052 from the partition's centre, with its hinge edge
                    // ChLeafHalf from doorY in the direction dir.
                    ChHang(nT, "store room door " + storeDoors, new Vector3(partX - dir * 0.052f, doorY + dir * ChLeafHalf, 2.683f), swing, _chLeafL, ChLeafFront, ChLeafBack, ChLeafHigh, false, _chHouse, "store room door", false, 0.023f);
                }
            }

            // The hall window through the partition.
            float hallX = ChHallX;
            // Hall window: one carve through the partition at ChHallX, trim on both faces, and a
            // pane set back 0.06 from the +x face, at the partition's centre.
            float hallY = ChStoreWinHallY;
            SnCarveAll(partitions, ChBoxReg(new Vector3(hallX - 0.3f, hallY - ChStoreWinHalf, ChStoreWinZ0), new Vector3(hallX + 0.3f, hallY + ChStoreWinHalf, ChStoreWinZ1)), null);
            ChWindowWood(secondOak, new Vector3(hallX + 0.06f, hallY, 0f), up, right, ChStoreWinHalf, ChStoreWinZ0, ChStoreWinZ1, 0.06f);
            ChWindowWood(secondOak, new Vector3(hallX - 0.06f, hallY, 0f), up, -right, ChStoreWinHalf, ChStoreWinZ0, ChStoreWinZ1, 0.06f);
            storePane(new Vector3(hallX + 0.06f, hallY, 0f), up, right, 0.06f);
            windows++;
            secondOwn.AddRange(partitions);

            // Chimney breast with its arched firebox opening.
            var breast = new List<List<SnPv>>();
            ChUv breastUv = p => ChUvPl(p.y + 1.5f, p.z + 0.3f);
            ChFace(breast, right, breastUv, new[] { new Vector3(ChBreastX, 5.05f, 0f), new Vector3(ChBreastX, 6.95f, 0f), new Vector3(ChBreastX, 6.95f, 2.63f), new Vector3(ChBreastX, 5.05f, 2.63f) });
            // The arch is a circle of radius 0.85625 centred at z 1.25 − 0.85625 = 0.39375, so its
            // crown reaches 1.25. archHalf = asin(0.55 / 0.85625) ≈ 0.698 rad ≈ 40°. At that angle
            // the circle is 0.55 to either side of ChFireY, at z 0.39375 + 0.85625 × cos 40° ≈
            // 1.05, the jambs' top.
            float archR = 0.85625f;
            float archCz = 1.25f - archR;
            float archHalf = Mathf.Asin(0.55f / archR);
            // Planes at y 6.55 and 5.45, z 0.1, and x −2.96 and −2.36 bound the opening as a slab
            // across the breast face. The eight arch planes added below close its top.
            var opening = new List<Vector4>
            {
                new Vector4(0f, 1f, 0f, -6.55f),
                new Vector4(0f, -1f, 0f, 5.45f),
                new Vector4(0f, 0f, -1f, 0.1f),
                new Vector4(-1f, 0f, 0f, -2.96f),
                new Vector4(1f, 0f, 0f, 2.3600001f)
            };
            for (int seg = 0; seg < 8; seg++)
            {
                float ang = archHalf * (-1f + (seg + 0.5f) * 0.25f);
                // Each arch plane is the chord of one eighth of the arch. Each segment spans
                // archHalf × 0.25, so its chord lies archR × cos(archHalf × 0.125) from the
                // centre, along the segment's middle direction. The firebox's arch faces use these
                // same chords, so the carve and the soffit meet.
                opening.Add(new Vector4(0f, Mathf.Sin(ang), Mathf.Cos(ang), -(Mathf.Sin(ang) * ChFireY + Mathf.Cos(ang) * archCz) - archR * Mathf.Cos(archHalf * 0.125f)));
            }
            // The breast is carved before it joins secondOwn.
            SnCarveAll(breast, ChReg(opening.ToArray()), null);
            secondOwn.AddRange(breast);
            ChFace(secondOwn, -up, breastUv, new[] { new Vector3(-3.56f, 5.05f, 0f), new Vector3(ChBreastX, 5.05f, 0f), new Vector3(ChBreastX, 5.05f, 2.63f), new Vector3(-3.56f, 5.05f, 2.63f) });
            ChFace(secondOwn, up, breastUv, new[] { new Vector3(-3.56f, 6.95f, 0f), new Vector3(ChBreastX, 6.95f, 0f), new Vector3(ChBreastX, 6.95f, 2.63f), new Vector3(-3.56f, 6.95f, 2.63f) });
            // Chimney stack above the upper floor, reaching 0.3 above the roof at x −2.94.
            ChBoxP(secondOwn, new Vector3(-3.56f, 5.4f, ChUp), new Vector3(-2.94f, 6.6f, ChRoofIn(-2.94f, ChNLx) + 0.3f), breastUv);

            // Firebox, hearth and mantel.
            var firebox = new Mb(0.8f, false);
            var hearth = new Mb(0.9f, false);
            var mantel = new Mb(3.6f, 0.9f, false);
            float boxY0 = 5.45f;
            float boxY1 = 6.55f;
            float boxZ1 = 1.38f;
            // Firebox lining: the back, two sides, the top at boxZ1 = 1.38, and the floor at
            // 0.101, 1 mm above the hearth top at 0.1.
            firebox.Face(new Vector3(-3.51f, boxY0, 0.1f), new Vector3(-3.51f, boxY1, 0.1f), new Vector3(-3.51f, boxY1, boxZ1), new Vector3(-3.51f, boxY0, boxZ1), right, up, fwd);
            firebox.Face(new Vector3(-3.51f, boxY0, 0.1f), new Vector3(ChBreastX, boxY0, 0.1f), new Vector3(ChBreastX, boxY0, boxZ1), new Vector3(-3.51f, boxY0, boxZ1), up, right, fwd);
            firebox.Face(new Vector3(-3.51f, boxY1, 0.1f), new Vector3(ChBreastX, boxY1, 0.1f), new Vector3(ChBreastX, boxY1, boxZ1), new Vector3(-3.51f, boxY1, boxZ1), -up, right, fwd);
            firebox.Face(new Vector3(-3.51f, boxY0, boxZ1), new Vector3(ChBreastX, boxY0, boxZ1), new Vector3(ChBreastX, boxY1, boxZ1), new Vector3(-3.51f, boxY1, boxZ1), -fwd, right, up);
            firebox.Face(new Vector3(-3.51f, boxY0, 0.101f), new Vector3(ChBreastX, boxY0, 0.101f), new Vector3(ChBreastX, boxY1, 0.101f), new Vector3(-3.51f, boxY1, 0.101f), fwd, right, up);
            for (int seg = 0; seg < 8; seg++)
            {
                // Each soffit face joins two arch points and is 0.16 deep. Its normal is the
                // inward radial at the segment's middle, so it faces the fire.
                float angA = archHalf * (-1f + seg * 0.25f);
                float angB = archHalf * (-1f + (seg + 1) * 0.25f);
                float angMid = (angA + angB) * 0.5f;
                Vector3 archA = new Vector3(ChBreastX, ChFireY + Mathf.Sin(angA) * archR, archCz + Mathf.Cos(angA) * archR);
                Vector3 archB = new Vector3(ChBreastX, ChFireY + Mathf.Sin(angB) * archR, archCz + Mathf.Cos(angB) * archR);
                Vector3 archDepth = new Vector3(-0.16f, 0f, 0f);
                firebox.Face(archA, archB, archB + archDepth, archA + archDepth, new Vector3(0f, -Mathf.Sin(angMid), -Mathf.Cos(angMid)), up, right);
            }
            // A face at x −2.82, rising from the arch's springing height of 1.05 up to boxZ1.
            firebox.Face(new Vector3(-2.8200002f, boxY0, 1.05f), new Vector3(-2.8200002f, boxY1, 1.05f), new Vector3(-2.8200002f, boxY1, boxZ1), new Vector3(-2.8200002f, boxY0, boxZ1), -right, up, fwd);
            hearth.Box(new Vector3(-3.51f, 5.2f, 0f), new Vector3(-2.16f, 6.8f, 0.1f));
            foreach (float side in new[] { -1f, 1f })
            {
                for (int course = 0; course < 6; course++)
                {
                    // Six courses share 0.95, with 8 mm joints (4 mm off each side). The bottom
                    // course sits flush on the hearth at 0.1.
                    float cz0 = 0.1f + course * 0.95f / 6f + (course == 0 ? 0f : 0.004f);
                    float cz1 = 0.1f + (course + 1) * 0.95f / 6f - 0.004f;
                    // Jamb stones from 0.55 to 0.71 off ChFireY on each side, standing out to x
                    // −2.625.
                    hearth.Box(new Vector3(ChBreastX, ChFireY + side * 0.55f, cz0), new Vector3(-2.625f, ChFireY + side * 0.71f, cz1));
                }
                Vector3 s0 = new Vector3(-2.625f, ChFireY + side * 0.555f, 1.055f);
                Vector3 s1 = new Vector3(-2.625f, ChFireY + side * 0.71f, 1.055f);
                // The spandrel triangle runs from the jamb top out to a point on a circle 0.155
                // beyond the arch at archHalf, set 4 mm low.
                Vector3 s2 = new Vector3(-2.625f, ChFireY + side * Mathf.Sin(archHalf) * (archR + 0.155f), archCz + Mathf.Cos(archHalf) * (archR + 0.155f) - 0.004f);
                hearth.Poly(new[] { s0, s1, s2 }, right, up, fwd);
                Vector3 spandrelDepth = new Vector3(-0.035f, 0f, 0f);
                Vector3[] tri = { s0, s1, s2 };
                Vector3 triMid = (s0 + s1 + s2) / 3f;
                for (int edge = 0; edge < 3; edge++)
                {
                    Vector3 e0 = tri[edge];
                    Vector3 e1 = tri[(edge + 1) % 3];
                    // Each spandrel edge face is flipped to point away from the triangle's centre,
                    // outwards, which is the reverse of the reveals' rule. The faces are 0.035
                    // deep, going back along −x.
                    Vector3 eN = Vector3.Cross(e1 - e0, right).normalized;
                    if (Vector3.Dot(eN, (e0 + e1) * 0.5f - triMid) < 0f)
                    {
                        eN = -eN;
                    }
                    hearth.Face(e0, e1, e1 + spandrelDepth, e0 + spandrelDepth, eN, (e1 - e0).normalized, right);
                }
            }

            // The iron grate.
            var grate = new Mb(0.5f, false);
            float grateX = -3.14f;
            float grateZ = 0.25f;
            // Eight bars spaced 0.09 apart, from y 5.685 to 6.315.
            for (int bar = 0; bar < 8; bar++)
            {
                float barY = 5.685f + bar * 0.09f;
                grate.Box(new Vector3(grateX - 0.21f, barY - 0.008f, grateZ - 0.016f), new Vector3(grateX + 0.21f, barY + 0.008f, grateZ));
            }
            foreach (float rail in new[] { -0.17f, 0.17f })
            {
                grate.Box(new Vector3(grateX + rail - 0.011f, 5.66f, grateZ - 0.038f), new Vector3(grateX + rail + 0.011f, 6.34f, grateZ - 0.016f));
                foreach (float leg in new[] { -0.32f, 0.32f })
                {
                    // The legs stand at ChFireY ± 0.32, from the hearth top at 0.1 up to the
                    // rails.
                    grate.Box(new Vector3(grateX + rail - 0.011f, ChFireY + leg - 0.011f, 0.1f), new Vector3(grateX + rail + 0.011f, ChFireY + leg + 0.011f, grateZ - 0.038f));
                }
            }
            foreach (float upright in new[] { -0.33f, 0.33f })
            {
                grate.Box(new Vector3(grateX + 0.2f, ChFireY + upright - 0.009f, grateZ), new Vector3(grateX + 0.218f, ChFireY + upright + 0.009f, grateZ + 0.075f));
            }
            grate.Box(new Vector3(grateX + 0.2f, 5.66f, grateZ + 0.057f), new Vector3(grateX + 0.218f, 6.34f, grateZ + 0.075f));
            grate.Make(nT, "fireplace grate (iron)", Mat(shader, Mottled(32, new Color32(46, 44, 43, 255), 6f, 3, 8847, 0.02f)));

            // Arch stones round the opening.
            float voussoirR = archR + 0.08f;
            // Seven voussoirs span the arch's full 2 × archHalf, on a radius 0.08 further out. gap
            // trims 6 mm of arc from each end (angle = length / radius), leaving 12 mm joints
            // between stones.
            for (int v = 0; v < 7; v++)
            {
                float angA = archHalf * (-1f + v * 2f / 7f);
                float angB = archHalf * (-1f + (v + 1) * 2f / 7f);
                float gap = 0.006f / voussoirR;
                Vector3 vA = new Vector3(-2.6425002f, ChFireY + Mathf.Sin(angA + gap) * voussoirR, archCz + Mathf.Cos(angA + gap) * voussoirR);
                Vector3 vB = new Vector3(-2.6425002f, ChFireY + Mathf.Sin(angB - gap) * voussoirR, archCz + Mathf.Cos(angB - gap) * voussoirR);
                ChBar(hearth, vA, vB, right, 0.0175f, 0.08f);
            }
            // Mantel shelf across the breast at z 1.58 to 1.7, resting on two brackets at ChFireY
            // ± 0.8.
            mantel.Timber(new Vector3(ChBreastX, 4.9900002f, 1.58f), new Vector3(-2.46f, 7.0099998f, 1.7f));
            foreach (float side in new[] { -1f, 1f })
            {
                mantel.Timber(new Vector3(ChBreastX, ChFireY + side * 0.8f - 0.05f, 1.44f), new Vector3(-2.52f, ChFireY + side * 0.8f + 0.05f, 1.58f));
            }

            // Chimney over the roof with its cap and pots.
            float stackX0 = -3.54f;
            // The stack rises from 4.9 to 7.05. The cap slab overhangs it by 0.07, four 0.12 pots
            // stand 0.02 in from the corners, and a top slab overhangs by 0.1.
            float stackX1 = -2.96f;
            float stackY0 = 5.55f;
            float stackY1 = 6.45f;
            float stackTop = 7.05f;
            ChBoxP(secondOwn, new Vector3(stackX0, stackY0, 4.9f), new Vector3(stackX1, stackY1, stackTop), p => ChUvPl(p.y + p.x, p.z - 4.2f));
            var cap = new Mb(0.7f, false);
            cap.Box(new Vector3(stackX0 - 0.07f, stackY0 - 0.07f, stackTop), new Vector3(stackX1 + 0.07f, stackY1 + 0.07f, stackTop + 0.06f));
            foreach (float potX in new[] { stackX0 + 0.02f, stackX1 - 0.14f })
            {
                foreach (float potY in new[] { stackY0 + 0.02f, stackY1 - 0.14f })
                {
                    cap.Box(new Vector3(potX, potY, stackTop + 0.06f), new Vector3(potX + 0.12f, potY + 0.12f, stackTop + 0.24f));
                }
            }
            cap.Box(new Vector3(stackX0 - 0.1f, stackY0 - 0.1f, stackTop + 0.24f), new Vector3(stackX1 + 0.1f, stackY1 + 0.1f, stackTop + 0.3f));

            var fireplace = new GameObject("fireplace");
            fireplace.transform.SetParent(nT, false);
            // The fireplace sits at the grate's x, on the hearth top. Its forward is +x, out of
            // the firebox, and its up is z.
            fireplace.transform.localPosition = new Vector3(-3.14f, ChFireY, 0.1f);
            fireplace.transform.localRotation = Quaternion.LookRotation(right, fwd);
            var chimneyTop = new GameObject("chimney top");
            chimneyTop.transform.SetParent(nT, false);
            // This sits over the stack's middle (x −3.25, y 6), 0.15 above its top.
            chimneyTop.transform.localPosition = new Vector3((stackX0 + stackX1) * 0.5f, 6f, stackTop + 0.15f);
            chimneyTop.transform.localRotation = Quaternion.LookRotation(up, fwd);
            string fire;
            // If ChFireplace throws, the message and stack trace are logged, the failure is noted
            // in the summary, and building carries on with the rest.
            try
            {
                fire = ChFireplace(fireplace, chimneyTop.transform);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Sailwind Farming: the Chronos house's fireplace - " + ex.Message + "\n" + ex.StackTrace);
                fire = "the fireplace's fire was NOT made (see the log)";
            }

            // Second house solids.
            Col(nT, "common room floor", new Vector3(-3.6f, -1f, -0.3f), new Vector3(3.6f, ChNy1, 0f));
            Col(nT, "upper floor", new Vector3(-3.6f, -1f, 2.52f), new Vector3(3.6f, ChNy1, ChUp));
            Col(nT, "second house wall", new Vector3(-3.6799998f, ChNLy0, 0f), new Vector3(-3.56f, ChNLy1, 6.4f));
            Col(nT, "second house wall", new Vector3(-3.56f, ChNLy1, 0f), new Vector3(ChNLx, 13.0199995f, 6.4f));
            // The front wall is split round the back door, leaving the span ±backDoorHalf open up
            // to a height of 2.13.
            Col(nT, "second house wall", new Vector3(-3.56f, -1.04f, 0f), new Vector3(-backDoorHalf, ChNLy0, 6.4f));
            Col(nT, "second house wall", new Vector3(backDoorHalf, -1.04f, 0f), new Vector3(ChNLx, ChNLy0, 6.4f));
            Col(nT, "second house wall (over the back door)", new Vector3(-backDoorHalf, -1.04f, 2.13f), new Vector3(backDoorHalf, ChNLy0, 6.4f));
            // The ways through are placed in first-house coordinates, so their y in this frame
            // comes from secondInv. The east wall is split ±0.64 around that y, with pieces over
            // each way from 2.14 to ChUp and from 4.86 up.
            float wayInY = secondInv.MultiplyPoint3x4(new Vector3(ChDoorX, 9.08f, 0f)).y;
            Col(nT, "second house wall", new Vector3(ChNLx, ChNLy0, 0f), new Vector3(3.6799998f, wayInY - 0.64f, 6.4f));
            Col(nT, "second house wall", new Vector3(ChNLx, wayInY + 0.64f, 0f), new Vector3(3.6799998f, ChNLy1, 6.4f));
            Col(nT, "second house wall (over the way)", new Vector3(ChNLx, wayInY - 0.62f, 2.14f), new Vector3(3.6799998f, wayInY + 0.62f, ChUp));
            Col(nT, "second house wall (over the way)", new Vector3(ChNLx, wayInY - 0.62f, 4.86f), new Vector3(3.6799998f, wayInY + 0.62f, 6.4f));
            // The breast solids leave the firebox open: they cover the jambs, the part above the
            // opening from 1.25, and a back slab 0.05 thick.
            Col(nT, "chimney breast", new Vector3(-3.56f, 5.05f, 0f), new Vector3(ChBreastX, boxY0, ChUp));
            Col(nT, "chimney breast", new Vector3(-3.56f, boxY1, 0f), new Vector3(ChBreastX, 6.95f, ChUp));
            Col(nT, "chimney breast", new Vector3(-3.56f, boxY0, 1.25f), new Vector3(ChBreastX, boxY1, ChUp));
            Col(nT, "chimney breast (back)", new Vector3(-3.56f, boxY0, 0f), new Vector3(-3.51f, boxY1, 1.25f));
            Col(nT, "hearth floor", new Vector3(-3.51f, 5.2f, 0f), new Vector3(-2.16f, 6.8f, 0.1f));
            Col(nT, "chimney stack", new Vector3(-3.56f, 5.4f, ChUp), new Vector3(-2.94f, 6.6f, 6f));
            Col(nT, "chimney", new Vector3(stackX0, stackY0, 4.9f), new Vector3(stackX1, stackY1, stackTop + 0.3f));

            // Makes a store partition's solid at x = xw from ya to yb, with gaps 1.24 wide centred
            // on each door, plus a piece over each door from 4.86. The doors are sorted so start
            // only moves forward; for doors at 3 and 5 the pieces run ya–2.38, 3.62–4.38 and
            // 5.62–yb. With no doors, one piece covers ya to yb.
            Action<float, float, float, float[]> storeWall = (xw, ya, yb, doors) =>
            {
                float start = ya;
                var sorted = new List<float>(doors);
                sorted.Sort();
                foreach (float c in sorted)
                {
                    Col(nT, "store room wall", new Vector3(xw - 0.06f, start, ChUp), new Vector3(xw + 0.06f, c - 0.62f, 5.9f));
                    Col(nT, "store room wall (over a door)", new Vector3(xw - 0.06f, c - 0.62f, 4.86f), new Vector3(xw + 0.06f, c + 0.62f, 5.9f));
                    start = c + 0.62f;
                }
                Col(nT, "store room wall", new Vector3(xw - 0.06f, start, ChUp), new Vector3(xw + 0.06f, yb, 5.9f));
            };
            storeWall(-1.5f, ChNLy0, ChNLy1, ChRoomDoorN);
            storeWall(ChHallX, ChLobbyY, ChNLy1, ChRoomDoorS);
            Col(nT, "store room wall", new Vector3(ChHallX, 2.39f, ChUp), new Vector3(ChNLx, 2.51f, 5.9f));
            Col(nT, "store room wall", new Vector3(-3.56f, 7.2400002f, ChUp), new Vector3(-1.5f, 7.36f, 5.9f));
            Col(nT, "store room wall", new Vector3(ChHallX, 7.59f, ChUp), new Vector3(ChNLx, 7.71f, 5.9f));
            Interior(nT, "second house", new Vector3(-3.56f, ChNLy0, 0f), new Vector3(ChNLx, ChNLy1, 6.2f));

            // Lamps for the common room and the hall.
            foreach (float lampZ in new[] { 2.25f, 5.12f })
            {
                // The lamp below ChUp lights the common room at 0.55; the one above lights the
                // hall at 0.7.
                var lampGo = new GameObject(lampZ < ChUp ? "common room lamp" : "hall lamp");
                lampGo.transform.SetParent(nT, false);
                lampGo.transform.localPosition = new Vector3(0.6f, 6.9f, lampZ);
                Light lamp = lampGo.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = new Color(1f, 0.83f, 0.64f);
                lamp.range = 9f;
                lamp.intensity = lampZ < ChUp ? 0.55f : 0.7f;
                lamp.shadows = LightShadows.None;
            }

            // Meshes.
            ChShow(hT, "first house: floors, stair, ways through (the town's paint)", ChMeshOf("chronos first house own", new[] { firstOwn }), paint, false);
            firstBeams.Make(hT, "first house: roof beams (the Fort house's)", beamMat);
            ChShow(hT, "stone thresholds (the door frame's own stone)", ChMeshOf("chronos thresholds", new[] { thresholds }), paint, false);
            firstOak.Make(hT, "first house: joists, rails, shelves, trim (Gallus oak)", oak);
            ChShow(hT, "first house: upper floor and stair treads (Gallus fir)", ChMeshOf("chronos first house fir", new[] { firstFir }), fir, false);
            ChShow(nT, "second house: upper floor (Gallus fir)", ChMeshOf("chronos second house fir", new[] { secondFir }), fir, false);
            secondOak.Make(nT, "second house: joists (Gallus oak)", oak);
            storeGlass.Make(nT, "second house: store rooms' window panes", Glass(_farmSh));
            firstTiles.Make(hT, "first house tiles (the church's dark tiles)", darkTiles);
            // The tile mesh is found again by the exact name passed to Make, and a mesh collider
            // is added from it. If nothing has that name, no collider is added.
            Transform firstTilesT = hT.Find("first house tiles (the church's dark tiles)");
            if (firstTilesT != null)
            {
                firstTilesT.gameObject.AddComponent<MeshCollider>().sharedMesh = firstTilesT.GetComponent<MeshFilter>().sharedMesh;
                AbbeyStone(firstTilesT.gameObject);
            }
            ChShow(nT, "second house: walls, floors, rooms (the town's paint)", ChMeshOf("chronos second house own", new[] { secondOwn }), paint, false);
            secondBeams.Make(nT, "second house: roof beams", beamMat);
            Material hullMat = FeyWood("oak_boards.jpg") ?? _farmBoards;
            ChShow(hT, "first house: roof underside (Gallus oak hull boards)", ChMeshOf("chronos first house hull", new[] { firstHull }), hullMat, false);
            ChShow(nT, "second house: roof underside (Gallus oak hull boards)", ChMeshOf("chronos second house hull", new[] { secondHull }), hullMat, false);
            commonTiles.Make(nT, "common room tiles (the church's main tiles)", mainTiles);
            // The same lookup by name is done for the common room tiles. The name string must
            // match the one given to Make on the line above.
            Transform commonTilesT = nT.Find("common room tiles (the church's main tiles)");
            if (commonTilesT != null)
            {
                commonTilesT.gameObject.AddComponent<MeshCollider>().sharedMesh = commonTilesT.GetComponent<MeshFilter>().sharedMesh;
                AbbeyStone(commonTilesT.gameObject);
            }
            firebox.Make(nT, "firebox (sooted)", Mat(shader, Mottled(64, new Color32((byte)38, (byte)34, 31, 255), 7f, 5, 8841, 0.03f)));
            hearth.Make(nT, "hearth and surround (stone)", Mat(shader, Mottled(128, new Color32(146, 138, 124, 255), 9f, 7, 8843, 0.03f)));
            mantel.Make(nT, "mantel", oak);
            cap.Make(nT, "chimney cap", Mat(shader, Mottled(64, new Color32(150, 84, 58, 255), 6f, 5, 8803, 0.02f)));

            // The stair's riser count in this text is the literal 13; the window, store door and
            // solid counts are the ones kept above.
            return "inside the first house: the upper floor at " + ChUp
                + " m on joists with its stairwell, the Fort house's roof beams, a stair of " + 13
                + " risers up the cross wall on a plastered body, the closet under it (a plank door, shelves on the stair's wall); the two ways through the party wall lined; inside the second house: plastered walls with " + windows
                + " window(s), a tiled common room with the fireplace (" + fire
                + "), an upper floor with a hall, a lobby and " + storeDoors
                + " store room(s), the roof beams, a chimney over the roof; " + colliders
                + " solid(s) of ours";
        }
    }
}
