/*
 * Builds the furnished inside of the Fire Fish shrine within the pagoda found in the given
 * scenery, or logs and returns when that pagoda is missing. A new shrine root is placed at a fixed
 * local pose and stored in _shrine, and every wall, post, fitting, light, door, screen and
 * collider is laid out in that root's space through ShP. The pagoda's own "Cube" boxes, nearby
 * door pieces, a doorway hole and parts of the pagoda inside the room are dealt with first, so the
 * new room is not blocked. Geometry is gathered into builders that are each handed a material in
 * the Make calls near the end; after them come the colliders, the step ramp, the indoor volume and
 * the two-sided shadow setting. A notes list collects counts along the way and is logged as one
 * summary line at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The scenery transform is searched for the pagoda and also becomes the parent of the
        /// shrine root, so every later position is relative to the town's scenery.
        /// </summary>
        private void BuildShrine(Transform scen)
        {
            // Inactive children are included in the search, and the first transform named exactly
            // "buildings E pagoda" wins.
            Transform dPavilion = null;
            foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "buildings E pagoda") { dPavilion = t; break; }
            }
            if (dPavilion == null)
            {
                // The post-increment on _shrineNotes caps this warning at three calls; _shrineTry
                // is then set 120 seconds past the current time, and nothing is created.
                if (_shrineNotes++ < 3) Logger.LogWarning(
                    "Sailwind Farming: the Fire Fish shrine - the pagoda (\'buildings E pagoda\') is not in the town\'s scenery; no inside.");
                _shrineTry = Time.time + 120;
                return;
            }
            // The root is created only once the pagoda is known, so _shrine stays as it was when
            // the method returns early.
            Transform sh = new GameObject(ShrineName).transform;
            sh.SetParent(scen, false);
            sh.localPosition = ShCentre;
            sh.localRotation = Quaternion.Euler(0f, ShYaw, 0f);
            _shrine = sh;
            // Each entry is one clause of the final log line, joined with "; ".
            List<string> notes = new List<string>();
            notes.Add("the pagoda at " + dPavilion.localPosition.ToString("F2") + " turned " + dPavilion.localEulerAngles.y.ToString("F1") + " (measured (-61.09, 7.66, -3.83), -20.8)");

            // the pagoda's own solid wall boxes are set aside
            int boxwalls = 0;
            // Only enabled boxes named "Cube" are turned off and counted, so a second pass over
            // the same pagoda would find and count none.
            foreach (BoxCollider bc in dPavilion.GetComponentsInChildren<BoxCollider>(true))
            {
                if (bc.name == "Cube" && bc.enabled) { bc.enabled = false; boxwalls++; }
            }

            // the east house's door pieces that stand inside the new room
            int sidedoors = 0;
            foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
            {
                // A piece must match both its name prefix and its exact parent name before its
                // position is tested.
                if (!t.name.StartsWith("east_house_door")) continue;
                if (t.parent == null || t.parent.name != "east_house_1 (14)") continue;
                // The piece's world position is turned into shrine-local space. It is hidden when
                // x lies from 4 to 11 and |z| is at most 4; a piece at local (8, y, 2) is hidden,
                // one at (3, y, 0) is kept.
                Vector3 q = sh.InverseTransformPoint(t.position);   // the piece's place inside the new room
                if (q.x < 4f || q.x > 11f || Mathf.Abs(q.z) > 4f) continue;
                t.gameObject.SetActive(false);
                sidedoors++;
            }

            // the opening through the front wall
            Transform doorPart = new GameObject("doorway frame").transform;
            // The hole polygon below is given in this child's space: it sits at ShWall on the
            // shrine's x axis, turned 90 degrees so its x runs along the front wall.
            doorPart.SetParent(sh, false);
            doorPart.localPosition = ShP(ShWall, 0f, 0f);
            doorPart.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // The four corners run from -1.43 to ShDoorB across and from 7.2 up to ShDoorTop, the
            // same span the plaster walls and front colliders leave open.
            Vector2[] dHole = {
                new Vector2(-1.43f, 7.2f), new Vector2(ShDoorB, 7.2f),
                new Vector2(ShDoorB, ShDoorTop), new Vector2(-1.43f, ShDoorTop) };
            int doorCut = 0;
            // A throw is logged and doorCut stays 0, so the build carries on without the opening
            // instead of stopping halfway.
            try { doorCut = CutDoorway(scen, doorPart, dHole, -0.25f, 0.25f, _shrineCut); }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: the Fire Fish shrine\'s doorway - " + e.Message); }

            int grooveCleared = 0;
            // As with the doorway, a failure here only leaves grooveCleared at 0 and is reported
            // in the warning.
            try { grooveCleared = ShClearInside(scen, sh, 7.84f, 7.86f, 10.62f, _shrineCut); }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: clearing the Fire Fish shrine\'s inside - " + e.Message); }
            notes.Add("the doorway cut (" + doorCut + " face(s)), the pagoda\'s own bracket and beam ends cleared from inside (" + grooveCleared + " face(s)), " + sidedoors + " show leaf/leaves put away, " + boxwalls + " solid box set aside");

            // the same materials buildShed uses - if the road has none yet, the same simple ones
            Shader sh2 = _farmSh != null ? _farmSh : Shader.Find("Standard");
            // The ?? fallback means a null result from FeyWood leaves the farm's shared material
            // in place.
            Material timber = FeyWood("oak_beam.jpg") ?? _farmTimber;
            Material boards = FeyWood("oak_boards.jpg") ?? _farmBoards;
            Material trim   = FeyWood("fir_trim.jpg")  ?? _farmTimber;
            // Copies are made so the tints below stay on the shrine's materials and do not touch
            // the source; with no source the shared farm material is used untinted.
            Material matTimber = timber != null ? new Material(timber) { name = "sailwind farming shrine timber", color = new Color(0.56f, 0.46f, 0.38f) } : _farmTimber;
            Material matFloor = boards != null ? new Material(boards) { name = "sailwind farming shrine floor", color = new Color(0.62f, 0.52f, 0.44f) } : _farmBoards;
            Material matCeil = boards != null ? new Material(boards) { name = "sailwind farming shrine ceiling", color = new Color(0.5f, 0.42f, 0.36f) } : _farmBoards;
            // Each mottled texture gets its own colour and its own set of numbers, and Mat pairs
            // it with the shader chosen above.
            Material matPlaster = Mat(sh2, Mottled(128, new Color32(226, 222, 210, 255), 4f, 6, 3101, 0.003f));
            matPlaster.name = "sailwind farming shrine plaster";
            Material matPaper = ShGlow(Mottled(64, new Color32(236, 230, 210, 255), 3f, 5, 3103, 0f), new Color(0.42f, 0.38f, 0.3f), "sailwind farming shrine paper");
            Material matIron = Mat(sh2, Mottled(32, new Color32((byte)34, (byte)34, 36, 255), 4f, 4, 3105, 0f));
            matIron.name = "sailwind farming shrine iron";
            Material matInnerRope = Mat(sh2, Mottled(64, new Color32(184, 160, 102, 255), 10f, 8, 3107, 0.01f));
            matInnerRope.name = "sailwind farming shrine rope";
            Material matStreamerPaper = Mat(sh2, Mottled(32, new Color32(242, 240, 232, 255), 2f, 4, 3109, 0f));
            matStreamerPaper.name = "sailwind farming shrine paper streamers";
            Material matBronze = Mat(sh2, Mottled(64, new Color32(158, 124, 70, 255), 8f, 6, 3111, 0f));
            matBronze.name = "sailwind farming shrine bronze";
            // The HasProperty checks let this run under whichever shader sh2 holds, including ones
            // without gloss or metal settings.
            if (matBronze.HasProperty("_Glossiness")) matBronze.SetFloat("_Glossiness", 0.55f);  // a little sheen on the bell and the mirror
            if (matBronze.HasProperty("_Metallic"))   matBronze.SetFloat("_Metallic", 0.6f);
            Material matSakaki = Mat(sh2, Mottled(32, new Color32(56, 82, 44, 255), 10f, 6, 3113, 0f));
            matSakaki.name = "sailwind farming shrine sakaki";
            Material matLantern = ShGlow(Mottled(64, new Color32(236, 194, 130, 255), 4f, 5, 3115, 0f), new Color(0.85f, 0.6f, 0.3f), "sailwind farming shrine lantern");
            Material matVermilion = Mat(sh2, Mottled(32, new Color32(122, (byte)34, (byte)28, 255), 4f, 4, 3117, 0f));
            matVermilion.name = "sailwind farming shrine red";
            Material matWell = Mat(sh2, Mottled(64, new Color32(122, 118, 110, 255), 10f, 6, 3119, 0.02f));
            matWell.name = "sailwind farming shrine stone";
            // The trim texture, or the farm timber when it is missing, is what gra and the heart
            // pillar receive in their Make calls.
            Material matInnerBeam = trim;

            // Each of these builders is paired with one material in the Make calls near the end,
            // so a piece's look is fixed by which builder it goes into, not by its place here.
            Mb tim = new Mb(3.6f, 0.9f, false);
            Mb pla = new Mb(1.6f, false);
            Mb gra = new Mb(3.6f, 0.9f, false);
            Mb irn = new Mb(1.0f, false);
            Mb prs = new Mb(0.8f, false);

            // the plaster walls around the room
            Action<Vector3, Vector3, Vector3, Vector3, Vector3, Vector3> wall = (p0, p1, p2, p3, n, u) =>
                pla.Face(p0, p1, p2, p3, n, u, Vector3.up);
            // The front wall at ShLine is made in three faces, west of, east of and over the
            // doorway, leaving the hole from -1.43 to ShDoorB up to ShDoorTop open.
            wall(ShP(ShLine, ShFloor, -7.85f), ShP(ShLine, ShFloor, -1.43f), ShP(ShLine, ShCeil, -1.43f), ShP(ShLine, ShCeil, -7.85f), Vector3.left, Vector3.forward);                // west of the doorway
            wall(ShP(ShLine, ShFloor, ShDoorB), ShP(ShLine, ShFloor, ShLine), ShP(ShLine, ShCeil, ShLine), ShP(ShLine, ShCeil, ShDoorB), Vector3.left, Vector3.forward);          // east of it
            wall(ShP(ShLine, ShDoorTop, -1.43f), ShP(ShLine, ShDoorTop, ShDoorB), ShP(ShLine, ShCeil, ShDoorB), ShP(ShLine, ShCeil, -1.43f), Vector3.left, Vector3.forward);    // over the door
            wall(ShP(-7.85f, ShFloor, -7.85f), ShP(-7.85f, ShFloor, ShLine), ShP(-7.85f, ShCeil, ShLine), ShP(-7.85f, ShCeil, -7.85f), Vector3.right, Vector3.forward);             // back
            wall(ShP(-7.85f, ShFloor, -7.85f), ShP(ShLine, ShFloor, -7.85f), ShP(ShLine, ShCeil, -7.85f), ShP(-7.85f, ShCeil, -7.85f), Vector3.forward, Vector3.right);           // side
            wall(ShP(-7.85f, ShFloor, ShLine), ShP(ShLine, ShFloor, ShLine), ShP(ShLine, ShCeil, ShLine), ShP(-7.85f, ShCeil, ShLine), Vector3.back, Vector3.right);              // side
            // the doorway's jambs, head and sill
            tim.Timber(ShP(7.8399997f, 7.66f, -1.4799999f), ShP(8.0199995f, ShDoorTop, -1.43f));
            tim.Timber(ShP(7.8399997f, 7.66f, ShDoorB), ShP(8.0199995f, ShDoorTop, 1.4799999f));
            tim.Timber(ShP(7.8399997f, ShDoorTop, -1.4799999f), ShP(8.0199995f, 10.38f, 1.4799999f));
            // The sill is 0.075 thick, sitting from 7.9 to 7.975 across the opening.
            tim.Timber(ShP(7.7999997f, 7.9f, -1.43f), ShP(8.04f, 7.975f, ShDoorB));

            // posts along each wall, with an iron band on each; the front's two middle posts stand beside the doorway
            float[] rafters = { -5f, -1.5f, 1.5f, 5f };
            // c is the wall's coordinate, sgn points into the room from it (1 for ShLine, -1 for
            // -7.85), and alongB picks whether the wall runs along z or along x.
            Action<float, float, bool> runner = (c, sgn, alongB) => {
                foreach (float d in rafters)
                {
                    // Only on the front wall (alongB with sgn > 0) are the middle rafters -1.5 and
                    // 1.5 moved out to -1.58 and 1.58, to stand beside the doorway.
                    float rl = alongB && sgn > 0f && Mathf.Abs(d) < 2f ? Mathf.Sign(d) * 1.5799999f : d;
                    // Each post is 0.28 wide and reaches 0.15 into the room from the wall line: on
                    // the front, from ShLine - 0.15 to ShLine; on the back, from -7.85 to -7.7.
                    if (alongB) tim.Timber(ShP(c - sgn * 0.15f, ShFloor, rl - 0.14f), ShP(c, ShCeil, rl + 0.14f));
                    else        tim.Timber(ShP(rl - 0.14f, ShFloor, c - sgn * 0.15f), ShP(rl + 0.14f, ShCeil, c));
                    float rR = 9.42f;
                    // The two moved front posts get no band; every other post gets a 0.11 square
                    // band centred at 9.42, placed 0.24 to 0.27 in from the wall line.
                    if (!alongB || !(sgn > 0f) || !(Mathf.Abs(d) < 2f))
                    {
                        if (alongB) irn.Box(ShP(c - sgn * 0.27f, rR - 0.055f, rl - 0.055f), ShP(c - sgn * 0.24f, rR + 0.055f, rl + 0.055f));
                        else        irn.Box(ShP(rl - 0.055f, rR - 0.055f, c - sgn * 0.27f), ShP(rl + 0.055f, rR + 0.055f, c - sgn * 0.24f));
                    }
                }
            };
            // Four calls cover the front, back and the two side walls, giving sixteen posts with
            // fourteen bands.
            runner(ShLine, 1f, true);
            runner(-7.85f, -1f, true);
            runner(ShLine, 1f, false);
            runner(-7.85f, -1f, false);
            // One 0.4-square post goes at each of the four corners, centred on where the wall
            // lines cross.
            foreach (float c in new[] { -7.85f, ShLine })                // the corner posts
            {
                foreach (float r in new[] { -7.85f, ShLine })
                    tim.Timber(ShP(c - 0.2f, ShFloor, r - 0.2f), ShP(c + 0.2f, ShCeil, r + 0.2f));
            }
            foreach (float c in new[] { -7.85f, ShLine })                // the tie-beams
            {
                // Mathf.Sign(c) sets the 0.24 depth inward from each side wall, for either sign of
                // c.
                tim.Timber(ShP(-7.85f, ShNage0, c - Mathf.Sign(c) * 0.24f), ShP(ShLine, ShNage1, c));
            }
            tim.Timber(ShP(-7.85f, ShNage0, -7.85f), ShP(-7.61f, ShNage1, ShLine));
            // The front tie-beam stops at -1.73 and starts again at 1.73, leaving the doorway
            // clear.
            tim.Timber(ShP(7.61f, ShNage0, -7.85f), ShP(ShLine, ShNage1, -1.73f));
            tim.Timber(ShP(7.61f, ShNage0, 1.73f), ShP(ShLine, ShNage1, ShLine));
            foreach (float c in new[] { -7.85f, ShLine })     // cornices and skirtings
            {
                // The cornice runs 0.12 deep from 10.42 up to the ceiling and the skirting 0.03
                // deep up to 8.06, each measured inward from the wall.
                tim.Timber(ShP(-7.85f, 10.42f, c - Mathf.Sign(c) * 0.12f), ShP(ShLine, ShCeil, c));
                tim.Timber(ShP(-7.85f, ShFloor, c - Mathf.Sign(c) * 0.03f), ShP(ShLine, 8.06f, c));
            }
            tim.Timber(ShP(-7.85f, 10.42f, -7.85f), ShP(-7.73f, ShCeil, ShLine));
            tim.Timber(ShP(7.73f, 10.42f, -7.85f), ShP(ShLine, ShCeil, ShLine));
            tim.Timber(ShP(-7.85f, ShFloor, -7.85f), ShP(-7.8199997f, 8.06f, ShLine));
            // The front skirting is split at ±1.73 in the same way as the front tie-beam.
            tim.Timber(ShP(7.8199997f, ShFloor, -7.85f), ShP(ShLine, 8.06f, -1.73f));
            tim.Timber(ShP(7.8199997f, ShFloor, 1.73f), ShP(ShLine, 8.06f, ShLine));

            // the lattice windows of lit paper
            Mb fti  = new Mb(3.6f, 0.9f, false);
            int lattices = 0;
            // Each lambda maps (along, height, depth offset) onto a wall plane; these two sit at z
            // = -7.81 and 7.81, spanning -1.3 to 1.3 across and 9.66 to 10.34 in height.
            KhShoji(fti, prs, new Func<float, float, float, Vector3>((s, y, d) => ShP(s, y, -7.81f + d)), Vector3.right, Vector3.forward, -1.3f, 1.3f, 9.66f, 10.34f, 0f);
            lattices++;
            KhShoji(fti, prs, new Func<float, float, float, Vector3>((s, y, d) => ShP(s, y, 7.81f + d)), Vector3.right, Vector3.back, -1.3f, 1.3f, 9.66f, 10.34f, 0f);
            lattices++;
            foreach (float sgn in new[] { -1f, 1f })
            {
                // On the front wall the two windows cover -4.8 to -1.78 and 1.78 to 4.8, flanking
                // the doorway, so four lattices are made in all.
                float s0 = sgn < 0f ? -4.8f : 1.78f, s1 = sgn < 0f ? -1.78f : 4.8f;
                KhShoji(fti, prs, new Func<float, float, float, Vector3>((s, y, d) => ShP(7.81f + d, y, s)), Vector3.forward, Vector3.left, s0, s1, 9.66f, 10.34f, 0f);
                lattices++;
            }

            // the floor and the ceiling boards, the ceiling beams and battens
            Mb fGra = new Mb(3.2f, 1.6f, false);
            // The floor is one slab from 7.91 up to ShFloor over the whole room.
            fGra.Timber(ShP(-7.85f, 7.91f, -7.85f), ShP(ShLine, ShFloor, ShLine));
            Mb fGrac = new Mb(3.2f, 1.6f, false);
            fGrac.Timber(ShP(-7.85f, ShCeil, -7.85f), ShP(ShLine, 10.64f, ShLine));
            // A ceiling beam runs the full depth under each rafter line, from 10.26 up to ShCeil.
            foreach (float r in rafters)
                tim.Timber(ShP(r - 0.15f, 10.26f, -7.85f), ShP(r + 0.15f, ShCeil, ShLine));
            // gx takes -7.2, -6.3 and so on up to 7.2, which is 17 battens; the 7.21 bound keeps
            // the last one in despite float drift.
            for (float gx = -7.2f; gx <= 7.21f; gx += 0.9f)
                tim.Timber(ShP(-7.85f, 10.46f, gx - 0.06f), ShP(ShLine, ShCeil, gx + 0.06f));

            // the hall's free-standing posts, each on a plain foot
            List<Vector2> fCols = new List<Vector2>();
            // Vector2.x becomes the room's x and .y its z. This loop gives 8 posts on x = ±5, the
            // next gives 4 on z = ±5 at x = ±1.5, and the two added after make 14.
            foreach (float gz in new[] { -5f, 5f })
                foreach (float gx in rafters) fCols.Add(new Vector2(gz, gx));
            foreach (float gx in new[] { -1.5f, 1.5f })
                foreach (float gz in new[] { -5f, 5f }) fCols.Add(new Vector2(gx, gz));
            fCols.Add(new Vector2(-1.5f, -1.5f));
            fCols.Add(new Vector2(-1.5f, 1.5f));
            foreach (Vector2 col in fCols)
            {
                // Each post is 0.36 square and stops at 10.26, under the ceiling beams; its foot
                // is 0.48 square and 0.08 high.
                tim.Timber(ShP(col.x - 0.18f, ShFloor, col.y - 0.18f), ShP(col.x + 0.18f, 10.26f, col.y + 0.18f));
                gra.Timber(ShP(col.x - 0.24f, ShFloor, col.y - 0.24f), ShP(col.x + 0.24f, 8.08f, col.y + 0.24f));
            }

            // the heart pillar with its sacred rope and paper streamers
            Mb hpi = new Mb(1.2f, 2.4f, true);
            // The pillar stands at the room's origin, 0.36 in radius with 12 sides from the floor
            // to 10.26, and the rope ring hangs around it at 9.55.
            ShPrism(hpi, ShP(0f, 0f, 0f), 0.36f, ShFloor, 10.26f, 12, false);
            Mb hpl = new Mb(0.5f, false);
            ShTorus(hpl, ShP(0f, 9.55f, 0f), 0.44f, 0.075f, 24, 6);
            Mb hpp = new Mb(0.3f, false);
            for (int a = 0; a < 4; a++)
            {
                // The angles are 45, 135, 225 and 315 degrees; each streamer hangs 0.52 out along
                // that diagonal and is turned along the tangent (-rad.z, 0, rad.x).
                float th = Mathf.PI * 0.5f * a + Mathf.PI * 0.25f;
                Vector3 rad = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
                ShShide(hpp, ShP(0f, 9.47f, 0f) + rad * 0.52f, new Vector3(-rad.z, 0f, rad.x), 0.06f, 0.36f);
            }
            notes.Add("the hall's frame (" + fCols.Count + " posts and the heart pillar with its rope), " + lattices + " lattice windows of lit paper");

            // the offering box
            float backN = 0.75f, backS = 1.35f, backTop = 8.58f;
            // The box body stands from x 0.75 to 1.35 and z -0.8 to 0.8, stopping 0.1 below its
            // top so the slats can sit above it.
            tim.Timber(ShP(backN, ShFloor, -0.8f), ShP(backS, backTop - 0.1f, 0.8f));
            for (int i = 0; i < 6; i++)
            {
                // The six slats are spaced evenly from 0.79 to 1.31, about 0.104 apart, each 0.05
                // wide.
                float s = Mathf.Lerp(backN + 0.04f, backS - 0.04f, i / 5f);
                tim.Timber(ShP(s - 0.025f, backTop - 0.1f, -0.78f), ShP(s + 0.025f, backTop, 0.78f));
            }
            // Two end cleats cap the slats at z -0.83 to -0.78 and 0.78 to 0.83.
            gra.Timber(ShP(backN - 0.03f, backTop - 0.03f, -0.83f), ShP(backS + 0.03f, backTop, -0.78f));
            gra.Timber(ShP(backN - 0.03f, backTop - 0.03f, 0.78f), ShP(backS + 0.03f, backTop, 0.83f));

            // the bell and its rope
            Mb ppl = new Mb(0.4f, false);
            // The bell, its rope and its iron hanger share one axis at x 1.05, over the offering
            // box: rope 8.55 to 9.8, bell 9.8 to 10.02, hanger up to 10.46.
            ShPrism(ppl, ShP(1.05f, 0f, 0f), 0.13f, 9.8f, 10.02f, 10, true);
            Mb pho = new Mb(0.4f, false);
            ShPrism(pho, ShP(1.05f, 0f, 0f), 0.035f, 8.55f, 9.8f, 8, true);
            ShPrism(irn, ShP(1.05f, 0f, 0f), 0.012f, 10.02f, 10.46f, 6, false);

            // the raised sanctuary, its steps and its fence
            Mb wlf = new Mb(3.2f, 1.6f, false);
            // The sanctuary fills the back of the hall, from the back wall to x -1.5 and from z -5
            // to 5, raised to ShSanct, with a riser board at its front edge.
            wlf.Timber(ShP(-7.85f, 8.37f, -5f), ShP(-1.5f, ShSanct, 5f));
            tim.Timber(ShP(-1.56f, ShFloor, -5f), ShP(-1.5f, ShSanct, 5f));
            for (int a = 0; a < 2; a++)
            {
                // The first step starts at the sanctuary's edge (-1.5) and the second 0.3 further
                // into the hall (-1.2), each 2.4 wide.
                float px = -1.5f + 0.3f * a;
                // Each step is 0.15 m lower than the one behind it, stepping down from ShSanct
                // toward the hall.
                float py = ShSanct - 0.15f * (a + 1);
                wlf.Timber(ShP(px, ShFloor, -1.2f), ShP(px + 0.3f, py, 1.2f));
            }
            // py runs over the 11 values -5 to 5, and the three within 1.2 of the centre are
            // skipped, leaving 8 fence posts and a gap for the steps.
            for (float py = -5f; py <= 5f + 0.01f; py++)
            {
                if (Mathf.Abs(py) < 1.2f) continue;
                tim.Timber(ShP(-1.56f, ShSanct, py - 0.04f), ShP(-1.48f, 9.33f, py + 0.04f));
            }
            foreach (float cy in new[] { 8.809999f, 9.2699995f })  // the fence's rails
            {
                // The rails stop at ±1.25, the same gap the posts leave.
                tim.Timber(ShP(-1.55f, cy, -5f), ShP(-1.49f, cy + 0.06f, -1.25f));
                tim.Timber(ShP(-1.55f, cy, 1.25f), ShP(-1.49f, cy + 0.06f, 5f));
            }

            // the sanctuary's rope swagged over its steps, with its streamers
            Mb pwo = new Mb(0.5f, false);
            // The rope spans from z -1.32 to 1.32 at height 9.1, just in front of the fence.
            Vector3 wlo = ShP(-1.42f, 9.1f, -1.32f), wef = ShP(-1.42f, 9.1f, 1.32f);
            for (int i = 0; i < 16; i++)
            {
                float t0 = i / 16f, t1 = (i + 1) / 16f;
                // The sag is sin(t·π)·0.16, zero at both ends and deepest at the middle (t = 0.5),
                // where the rope hangs 0.16 low.
                float s0 = Mathf.Sin(t0 * Mathf.PI) * 0.16f, s1 = Mathf.Sin(t1 * Mathf.PI) * 0.16f;
                ShTube(pwo, Vector3.Lerp(wlo, wef, t0) + Vector3.down * s0, Vector3.Lerp(wlo, wef, t1) + Vector3.down * s1, 0.055f, 8);
            }
            // Each streamer hangs from the rope's own curve: at z -0.66 the rope is a quarter
            // along, so the sag is sin(π/4)·0.16 ≈ 0.113; at z 0 it is the full 0.16.
            for (int i = 0; i < 3; i++)
                ShShide(hpp, ShP(-1.4f, 9.02f - Mathf.Sin((i + 1) / 4f * Mathf.PI) * 0.16f, -0.66f + 0.66f * i), Vector3.forward, 0.06f, 0.34f);

            // the altar in three tiers, the mirror on its stand, and sakaki in two vases
            gra.Timber(ShP(-6.9f, ShSanct, -1.25f), ShP(-4.4f, 8.809999f, 1.25f));
            // The three tiers share a back edge at x -6.9 and step up to 8.81, 9.21 and 9.61, each
            // narrower and shallower than the one below.
            gra.Timber(ShP(-6.9f, 8.809999f, -1f), ShP(-5.2f, 9.21f, 1f));
            gra.Timber(ShP(-6.9f, 9.21f, -0.75f), ShP(-6f, 9.61f, 0.75f));
            float hiS = 9.61f;
            // The mirror stand is a foot 0.06 high and an upright 0.4 tall; the discs centre at
            // its top, at 10.01.
            tim.Timber(ShP(-6.12f, hiS, -0.22f), ShP(-6.02f, hiS + 0.06f, 0.22f));
            tim.Timber(ShP(-6.1f, hiS, -0.04f), ShP(-6.04f, hiS + 0.4f, 0.04f));
            Mb pmi = new Mb(0.6f, false);
            // The second disc sits 0.02 behind the first with the opposite last direction, so the
            // mirror has a face on both sides.
            ShDisc(pmi, ShP(-6f, hiS + 0.4f, 0f), Vector3.forward, Vector3.up, Vector3.right, 0.27f, 24);
            ShDisc(pmi, ShP(-6.02f, hiS + 0.4f, 0f), Vector3.forward, Vector3.up, Vector3.left, 0.27f, 24);
            Mb psa = new Mb(0.3f, false);
            foreach (float b in new[] { -0.95f, 0.95f })
            {
                ShPrism(irn, ShP(-5.4f, 0f, b), 0.07f, 8.809999f, 9.03f, 8, true);
                for (int a = 0; a < 6; a++)
                {
                    // Steps of 1.05 rad spread the six leaves about 60 degrees apart, and a % 3
                    // staggers them over three heights, 9.19, 9.24 and 9.29.
                    float th = a * 1.05f;
                    Vector3 rx = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
                    psa.Card(ShP(-5.4f, 9.19f + 0.05f * (a % 3), b) + rx * 0.06f, rx, Vector3.up + rx * 0.4f, 0.1f, 0.22f);
                }
            }

            // two lamps on the sanctuary
            Mb pwl = new Mb(0.5f, false);
            foreach (float wk in new[] { -1.9f, 1.9f })
            {
                // Each lamp is a thin six-sided pole from the sanctuary floor to 9.46 with a
                // 0.16-radius shade above it, at z ±1.9.
                ShPrism(tim, ShP(-4f, 0f, wk), 0.03f, ShSanct, 9.46f, 6, false);
                ShPrism(pwl, ShP(-4f, 0f, wk), 0.16f, 9.46f, 9.86f, 6, true);
            }

            // the inner shrine
            gra.Timber(ShP(-7.72f, ShSanct, -1f), ShP(-6.95f, 9.71f, 1f));
            // The inner shrine is a base to 9.71, a wider roof slab over it, a ridge on top and a
            // thin front board on its hall side.
            tim.Timber(ShP(-7.82f, 9.71f, -1.12f), ShP(-6.85f, 9.79f, 1.12f));
            tim.Timber(ShP(-7.7f, 9.79f, -0.1f), ShP(-6.97f, 10.03f, 0.1f));
            tim.Timber(ShP(-6.96f, 8.63f, -0.42f), ShP(-6.93f, 9.57f, 0.42f));
            notes.Add("the sanctuary raised to " + ShSanct.ToString("F2") + " m behind its fence and rope: the altar, the mirror, sakaki, two lamps, the inner shrine");

            // the two side rooms, each behind a wall and a sliding screen
            int layer = WorldButtonLayer();
            // The world button layer fetched above goes to each sliding screen, and screens counts
            // them for the log.
            int screens = 0;
            foreach (float side in new[] { -1f, 1f })
            {
                // The partition between the sanctuary and each side room lies at z = ±5 and runs
                // from the back wall to x -1.5.
                float wz = side * 5f;
                // Two faces 0.06 either side of the partition line, each facing away from it, show
                // plaster from both rooms.
                pla.Face(ShP(-7.85f, ShFloor, wz - side * 0.06f), ShP(-1.5f, ShFloor, wz - side * 0.06f), ShP(-1.5f, ShCeil, wz - side * 0.06f), ShP(-7.85f, ShCeil, wz - side * 0.06f), side > 0f ? Vector3.back : Vector3.forward, Vector3.right, Vector3.up);
                pla.Face(ShP(-7.85f, ShFloor, wz + side * 0.06f), ShP(-1.5f, ShFloor, wz + side * 0.06f), ShP(-1.5f, ShCeil, wz + side * 0.06f), ShP(-7.85f, ShCeil, wz + side * 0.06f), side > 0f ? Vector3.forward : Vector3.back, Vector3.right, Vector3.up);
                tim.Timber(ShP(-7.85f, ShNage0, wz - 0.08f), ShP(-1.5f, ShNage1, wz + 0.08f));
                // The opening spans 5.2 to 6.45 from the centre; for side -1, Min and Max turn
                // -5.2 and -6.45 into lo = -6.45 and hi = -5.2, so lo < hi on both sides.
                float d0 = side * 5.2f;
                float d1 = side * 6.45f;
                float lo = Mathf.Min(d0, d1);
                float hi = Mathf.Max(d0, d1);
                float doorTop = 9.96f;
                foreach (float fx in new[] { -1.44f, -1.56f })
                {
                    // -1.44 and -1.56 are the two faces of the room's front wall, 0.12 apart, and
                    // each faces away from the other.
                    Vector3 normal = fx > -1.5f ? Vector3.right : Vector3.left;
                    if (side > 0f)
                    {
                        // On the positive side the front wall covers 5 to the opening and the
                        // opening to ShLine; the negative side mirrors this from -7.85 to -5.
                        pla.Face(ShP(fx, ShFloor, 5f), ShP(fx, ShFloor, lo), ShP(fx, ShCeil, lo), ShP(fx, ShCeil, 5f), normal, Vector3.forward, Vector3.up);
                        pla.Face(ShP(fx, ShFloor, hi), ShP(fx, ShFloor, ShLine), ShP(fx, ShCeil, ShLine), ShP(fx, ShCeil, hi), normal, Vector3.forward, Vector3.up);
                    }
                    else
                    {
                        pla.Face(ShP(fx, ShFloor, -7.85f), ShP(fx, ShFloor, lo), ShP(fx, ShCeil, lo), ShP(fx, ShCeil, -7.85f), normal, Vector3.forward, Vector3.up);
                        pla.Face(ShP(fx, ShFloor, hi), ShP(fx, ShFloor, -5f), ShP(fx, ShCeil, -5f), ShP(fx, ShCeil, hi), normal, Vector3.forward, Vector3.up);
                    }
                    // Above the 9.96 door head the wall closes up to the ceiling.
                    pla.Face(ShP(fx, doorTop, lo), ShP(fx, doorTop, hi), ShP(fx, ShCeil, hi), ShP(fx, ShCeil, lo), normal, Vector3.forward, Vector3.up);
                }
                tim.Timber(ShP(-1.6f, doorTop, lo - 0.05f), ShP(-1.4f, doorTop + 0.1f, hi + 0.05f));
                tim.Timber(ShP(-1.6f, ShFloor, lo - 0.08f), ShP(-1.4f, doorTop, lo));
                tim.Timber(ShP(-1.6f, ShFloor, hi), ShP(-1.4f, doorTop, hi + 0.08f));
                // ls and lt order the span from the partition to the outer wall so the tie-beam
                // pieces either side of the opening run low to high for both signs of side.
                float ls = Mathf.Min(side * 5f, side * ShLine);
                float lt = Mathf.Max(side * 5f, side * ShLine);
                tim.Timber(ShP(-1.6f, ShNage0, ls), ShP(-1.4f, ShNage1, lo - 0.08f));
                tim.Timber(ShP(-1.6f, ShNage0, hi + 0.08f), ShP(-1.4f, ShNage1, lt));
                // Each screen is 1.25 wide and 2 high at the front wall's hall face, and the
                // offset it gets is 1.2 along z, signed by side.
                KhSlidingDoor(sh, side < 0f ? "priest's room screen" : "stair room screen", ShP(-1.38f, ShFloor, lo), true, hi - lo, 2f, new Vector3(0f, 0f, side * (hi - lo - 0.05f)), layer, matTimber, matPaper, matIron, null, side < 0f ? "the priest's room" : "the stair room");
                screens++;
            }

            // a low table with two cushions, and a chest in the corner
            gra.Timber(ShP(-5.2f, ShFloor, -6.9f), ShP(-4.2f, 8.28f, -6.2f));
            // Both cushions are 0.56 square and 0.04 high, beside the low table in the negative-z
            // side room.
            Mb cushions = new Mb(0.5f, false);
            foreach (float cx in new[] { -5.6f, -3.8f })
                cushions.Timber(ShP(cx - 0.28f, ShFloor, -6.82f), ShP(cx + 0.28f, 8.04f, -6.26f));
            // The chest sits in that room's back corner, 0.8 by 0.6 and up to 8.66.
            tim.Timber(ShP(-7.7f, ShFloor, -7.7f), ShP(-6.9f, 8.66f, -7.1f));

            // the hanging paper lanterns; the first four carry a light
            Mb lanterns = new Mb(0.5f, false);
            int lit = 0;
            Vector2[] spots = {
                new Vector2(-1f, -3.25f), new Vector2(-1f, 3.25f), new Vector2(-3.2f, -3.3f),
                new Vector2(-3.2f, 3.3f), new Vector2(6.4f, -3.25f), new Vector2(6.4f, 3.25f) };
            // Each of the six spots gets a 10-sided shade from 9.18 to 9.7, a cap and a base ring,
            // and an iron wire up to 10.46.
            for (int i = 0; i < spots.Length; i++)
            {
                Vector3 md = ShP(spots[i].x, 0f, spots[i].y);
                float top = 9.7f;
                float bottom = 9.18f;
                ShPrism(lanterns, md, 0.22f, bottom, top, 10, false);
                ShPrism(tim, md, 0.17f, top, top + 0.05f, 10, true);
                ShPrism(tim, md, 0.17f, bottom - 0.05f, bottom, 10, true);
                ShPrism(irn, md, 0.01f, top + 0.05f, 10.46f, 6, false);
                // Only the first four spots get a light, matching the header comment; lit counts
                // them for the log.
                if (i < 4)
                {
                    GameObject go = new GameObject("shrine lantern light");
                    go.transform.SetParent(sh, false);
                    // The light sits at the lantern's middle height, (9.18 + 9.7) / 2 = 9.44, in
                    // the shrine root's space.
                    go.transform.localPosition = md + Vector3.up * ((bottom + top) * 0.5f);
                    Light lamp = go.AddComponent<Light>();
                    lamp.type = LightType.Point;
                    lamp.range = 7.5f;
                    lamp.intensity = 1.1f;
                    lamp.color = new Color(1f, 0.8f, 0.55f);
                    lamp.shadows = LightShadows.None;
                    lit++;
                }
            }

            // the standing lamps on their four legs
            Mb stl = new Mb(0.5f, false);
            Vector2[] lampSpots = {
                new Vector2(4.6f, -4.6f), new Vector2(4.6f, 4.6f),
                new Vector2(-1.1f, -4.6f), new Vector2(-1.1f, 4.6f) };
            // Two lamps stand near the front corners and two near the sanctuary's edge, at z =
            // ±4.6.
            foreach (Vector2 p in lampSpots)
            {
                // The four 0.04-square legs stand at ±0.16 from each lamp's centre, up to 8.81.
                foreach (float ox in new[] { -0.16f, 0.16f })
                {
                    foreach (float oz in new[] { -0.16f, 0.16f })
                        tim.Timber(ShP(p.x + ox - 0.02f, ShFloor, p.y + oz - 0.02f), ShP(p.x + ox + 0.02f, 8.81f, p.y + oz + 0.02f));
                }
                // The four-sided shade spans 8.31 to 8.76, within the legs' height.
                ShPrism(stl, ShP(p.x, 0f, p.y), 0.2f, 8.31f, 8.76f, 4, true);
            }
            notes.Add(spots.Length + " paper lanterns (" + lit + " lit) and 4 standing lamps");

            // the front's double doors: one leaf, hung twice
            float half = 0.715f;
            // The leaf runs from -0.715 to 0.715 across, 1.43 wide, and 2.33 tall.
            float leafH = 2.3300002f;
            Mb dv = new Mb(3.6f, 0.9f, false);
            // Two stiles 0.09 wide, a top rail 0.1 deep and a bottom rail 0.22 deep frame the
            // leaf.
            dv.Timber(V(-half, 0f, 0f), V(-half + 0.09f, leafH, 0.05f));
            dv.Timber(V(half - 0.09f, 0f, 0f), V(half, leafH, 0.05f));
            dv.Timber(V(-half + 0.09f, leafH - 0.1f, 0f), V(half - 0.09f, leafH, 0.05f));
            dv.Timber(V(-half + 0.09f, 0f, 0f), V(half - 0.09f, 0.22f, 0.05f));
            // A middle rail at 0.95 to 1.05 splits the leaf; below it, a solid panel is set 0.015
            // to 0.035 into the 0.05 depth.
            dv.Timber(V(-half + 0.09f, 0.95f, 0f), V(half - 0.09f, 1.05f, 0.05f));
            dv.Timber(V(-half + 0.09f, 0.22f, 0.015f), V(half - 0.09f, 0.95f, 0.035f));
            // Above the rail, x starts at -0.585 and adds 0.075 while below 0.595, giving 16 slats
            // from -0.585 to 0.54.
            for (float x = -half + 0.13f; x < half - 0.12f; x += 0.075f)
                dv.Timber(V(x - 0.013f, 1.05f, 0.01f), V(x + 0.013f, leafH - 0.1f, 0.04f));
            foreach (float ry in new[] { 1.55f, 2.05f })
                dv.Timber(V(-half + 0.09f, ry - 0.012f, 0.012f), V(half - 0.09f, ry + 0.012f, 0.038f));
            // One mesh is built and shared by both hung leaves below.
            Mesh leaf = dv.Mesh("shrine door leaf");
            // The two leaves are hung at z = ±half with opposite yaws (-90 and 90) and opposite
            // angles (86 and -86), so the one mesh serves as the right and the left door.
            AkHang(sh, "shrine door (right)", ShP(7.95f, ShFloor, half), -90f, null, leaf, matTimber, half, leafH, Vector3.one, null, "the shrine's door", 86f, default(Vector3));
            AkHang(sh, "shrine door (left)", ShP(7.9f, ShFloor, -half), 90f, null, leaf, matTimber, half, leafH, Vector3.one, null, "the shrine's door", -86f, default(Vector3));

            // the stone step outside the doorway
            Mb step = new Mb(1f, false);
            // The step is an outer block from 8.62 to 9.24 and a block under the threshold from 8
            // to 8.62, both as wide as the doorway.
            step.Box(ShP(8.62f, 7.38f, -1.43f), ShP(9.24f, 7.77f, ShDoorB));
            step.Box(ShP(8f, 7.38f, -1.43f), ShP(8.62f, ShFloor, ShDoorB));
            notes.Add("public doors: the front's double doors and " + screens + " sliding screens");

            // Each builder is made once, after all its pieces are added, with the name and
            // material given here; pieces added to a builder after its Make call would not be in
            // these calls.
            tim.Make(sh, "shrine timber", matTimber);
            pla.Make(sh, "shrine plaster", matPlaster);
            gra.Make(sh, "shrine plain wood", matInnerBeam);
            irn.Make(sh, "shrine iron", matIron);
            prs.Make(sh, "shrine paper", matPaper);
            fti.Make(sh, "shrine lattice", matTimber);
            fGra.Make(sh, "shrine floor", matFloor);
            fGrac.Make(sh, "shrine ceiling", matCeil);
            hpi.Make(sh, "shrine heart pillar", matInnerBeam);
            hpl.Make(sh, "shrine sacred rope", matInnerRope);
            pwo.Make(sh, "shrine sanctuary rope", matInnerRope);
            hpp.Make(sh, "shrine paper streamers", matStreamerPaper);
            ppl.Make(sh, "shrine bell", matBronze);
            pho.Make(sh, "shrine bell rope", matVermilion);
            wlf.Make(sh, "shrine sanctuary floor", matFloor);
            pmi.Make(sh, "shrine mirror", matBronze);
            psa.Make(sh, "shrine sakaki", matSakaki);
            pwl.Make(sh, "shrine sanctuary lamps", matLantern);
            cushions.Make(sh, "shrine cushions", matVermilion);
            lanterns.Make(sh, "shrine lanterns", matLantern);
            stl.Make(sh, "shrine standing lamps", matPaper);
            step.Make(sh, "shrine step", matWell);

            // the solids
            Transform solids = new GameObject("shrine solids").transform;
            // The solids sit under their own child of the shrine root, apart from the visible
            // meshes.
            solids.SetParent(sh, false);
            // The floor box reaches down to 7.3 and out to ±8.1; the wall boxes are 0.4 thick
            // outside the wall lines, from ±7.85 to ±8.25.
            BoxCol(solids, "floor", ShP(-8.1f, 7.3f, -8.1f), ShP(8.1f, ShFloor, 8.1f));
            // The front wall is split into three boxes around the doorway, matching the plaster
            // faces, so the opening can be walked through.
            BoxCol(solids, "front wall left", ShP(ShLine, 7.3f, -8.25f), ShP(8.25f, ShWallTop, -1.43f));
            BoxCol(solids, "front wall right", ShP(ShLine, 7.3f, ShDoorB), ShP(8.25f, ShWallTop, 8.25f));
            BoxCol(solids, "over the door", ShP(ShLine, ShDoorTop, -1.43f), ShP(8.25f, ShWallTop, ShDoorB));
            BoxCol(solids, "back wall", ShP(-8.25f, 7.3f, -8.25f), ShP(-7.85f, ShWallTop, 8.25f));
            BoxCol(solids, "side wall", ShP(-8.25f, 7.3f, -8.25f), ShP(8.25f, ShWallTop, -7.85f));
            BoxCol(solids, "side wall", ShP(-8.25f, 7.3f, ShLine), ShP(8.25f, ShWallTop, 8.25f));
            BoxCol(solids, "ceiling", ShP(-8.25f, ShCeil, -8.25f), ShP(8.25f, ShWallTop, 8.25f));
            // A further box fills the space from ShWallTop to ShRoofTop.
            BoxCol(solids, "the storeys over it", ShP(-8.23f, ShWallTop, -8.23f), ShP(8.23f, ShRoofTop, 8.23f));
            // Post boxes reuse fCols and run up to ShCeil, above the visible posts, which stop at
            // 10.26.
            foreach (Vector2 col in fCols)
                BoxCol(solids, "post", ShP(col.x - 0.18f, ShFloor, col.y - 0.18f), ShP(col.x + 0.18f, ShCeil, col.y + 0.18f));
            BoxCol(solids, "heart pillar", ShP(-0.36f, ShFloor, -0.36f), ShP(0.36f, ShCeil, 0.36f));
            BoxCol(solids, "offering box", ShP(backN, ShFloor, -0.8f), ShP(backS, backTop, 0.8f));
            // The sanctuary is one box up to ShSanct, and the steps one box from -1.5 to -1.2 up
            // to 8.26.
            BoxCol(solids, "sanctuary", ShP(-7.85f, ShFloor, -5f), ShP(-1.5f, ShSanct, 5f));
            BoxCol(solids, "sanctuary steps", ShP(-1.5f, ShFloor, -1.2f), ShP(-1.2f, 8.26f, 1.2f));
            // The fence box spans the full z -5 to 5 from the floor up to ShNage0.
            BoxCol(solids, "sanctuary fence", ShP(-1.56f, ShFloor, -5f), ShP(-1.44f, ShNage0, 5f));
            foreach (float side in new[] { -1f, 1f })
            {
                float d0 = side * 5.2f;
                float d1 = side * 6.45f;
                float lo = Mathf.Min(d0, d1);
                float hi = Mathf.Max(d0, d1);
                // The lo/hi opening is worked out as in the side-room walls above, and the front
                // boxes leave that gap open.
                BoxCol(solids, "room wall", ShP(-7.85f, ShFloor, side * 5f - 0.07f), ShP(-1.5f, ShCeil, side * 5f + 0.07f));
                if (side > 0f)
                {
                    BoxCol(solids, "room front", ShP(-1.57f, ShFloor, 5f), ShP(-1.43f, ShCeil, lo));
                    BoxCol(solids, "room front", ShP(-1.57f, ShFloor, hi), ShP(-1.43f, ShCeil, ShLine));
                }
                else
                {
                    BoxCol(solids, "room front", ShP(-1.57f, ShFloor, -7.85f), ShP(-1.43f, ShCeil, lo));
                    BoxCol(solids, "room front", ShP(-1.57f, ShFloor, hi), ShP(-1.43f, ShCeil, -5f));
                }
                BoxCol(solids, "over the room door", ShP(-1.57f, 9.96f, lo), ShP(-1.43f, ShCeil, hi));
            }
            // The ramp climbs from ShYard at x 9.3 outside to ShFloor at 8.01, 2.86 wide along z.
            Ramp(solids, "the step", ShP(9.3f, ShYard, 0f), ShP(8.01f, ShFloor, 0f), Vector3.forward, 2.86f, 0.12f);
            // The indoor volume spans the room from the back wall to x 7.6 and from -7.85 to
            // ShLine across.
            Interior(sh, "shrine indoors", ShP(-7.85f, ShFloor, -7.85f), ShP(7.6f, ShCeil, ShLine));
            AkShadowsBothSides(sh);
            // The notes are joined with "; " into a single info line.
            Logger.LogInfo("Sailwind Farming: the Fire Fish shrine's inside built - " + string.Join("; ", notes.ToArray()) + ".");
        }
    }
}
