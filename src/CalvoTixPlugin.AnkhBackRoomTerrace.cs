using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The back room behind the hall: a near wall with the hall's doorway, a far front on the
        // slope with the door out and the windows, plain side walls, floor and ceiling.
        private string AkBuildBackRoom()
        {
            Transform brt = _akBRT;
            // half is the room's half-depth along local z (5 m) and th is the wall thickness (0.3
            // m). The room spans -br..br across and -half..half deep, and every wall's outer face
            // sits th beyond those lines.
            float half = 5.0f, br = AkBRt, th = 0.3f;
            Transform hall = _akHallT;
            float ceil = AkCeil;
            // W collects the near, far and two side walls into one mesh. The floor, ceiling and
            // sloping front each get their own builder because each becomes its own object below.
            var W = new Mb(1f, false); var FlM = new Mb(1f, false); var CeM = new Mb(1f, false);
            var FrM = new Mb(1f, false);
            // The hall's end at x = ±1.3 and at x = 0 is taken in hall space and carried into
            // back-room space. This lets the doorway and the end wall follow the hall however the
            // two transforms are turned.
            Vector3 bendJ = brt.InverseTransformPoint(hall.TransformPoint(V(-1.3f, 0f, AkHallEndZ(-1.3f))));
            Vector3 bendK = brt.InverseTransformPoint(hall.TransformPoint(V(1.3f, 0f, AkHallEndZ(1.3f))));
            Vector3 hallDoor = brt.InverseTransformPoint(hall.TransformPoint(V(0f, 0f, AkHallEndZ(0f))));
            // The door's x in back-room space is kept in _akHallDoorX. The near doorway is centred
            // there, 1.045 m wide (2 × 0.5225) and 20.795..22.525 high.
            _akHallDoorX = hallDoor.x;
            AkHole door = new AkHole { s0 = hallDoor.x - 0.5225f, s1 = hallDoor.x + 0.5225f,
                t0 = 20.795f, t1 = 22.525f, rise = 0.545f };
            AkFace(W, AkWallP, V(0f, 0f, -half), Vector3.right, Vector3.up, Vector3.forward, -br, br, AkFloor, ceil, 40f, -20.805f, new AkHole[] { door });
            // the hall's own end wall, facing the hall, with the same doorway
            {
                Vector3 hd = brt.InverseTransformDirection(hall.forward);
                hd.y = 0f;
                hd.Normalize();
                // zf = -5.3, the outer face of the near wall, where the hall meets it.
                float zf = -half - th;
                // Slides q along the flattened hall direction until it reaches z = zf and returns
                // x there. With hd = (0, 0, 1) it returns q.x unchanged; a slanted hall shifts it
                // by hd.x/hd.z times the remaining z.
                Func<Vector3, float> onEnd = q => q.x + hd.x * ((zf - q.z) / hd.z);
                var endW = new Mb(1f, false);
                // The end wall spans between the two hall edges projected onto zf, widened by 0.05
                // on each side. It faces back into the hall and carries the same door hole, so
                // both openings line up through the wall.
                AkFace(endW, AkWallP, V(0f, 0f, zf), Vector3.right, Vector3.up, Vector3.back,
                    Mathf.Min(onEnd(bendJ), onEnd(bendK)) - 0.05f, Mathf.Max(onEnd(bendJ), onEnd(bendK)) + 0.05f,
                    20.795f, 23.43f, 45f, -20.805f, new AkHole[] { door });
                // The reveal starts at the hole's lower corner on zf and runs th forward, lining
                // the opening through the wall's full thickness as far as -half.
                AkReveal(endW, V(door.s0, door.t0, zf), Vector3.right, Vector3.up, Vector3.forward, th, door, false);
                AkMake(brt, "the hall's end wall", endW, _akPlaster, true);
            }
            var holes = new List<AkHole>();
            // The door out is centred on x = 0 with the same size and rise as the hall's doorway.
            holes.Add(new AkHole { s0 = -0.5225f, s1 = 0.5225f, t0 = 20.795f, t1 = 22.525f, rise = 0.545f });
            // Each window is 0.55 m wide, centred on its AkWindows x, between AkWinSill and
            // AkWinHead. Its rise is left at its default.
            foreach (float wx in AkWindows)
                holes.Add(new AkHole { s0 = wx - 0.275f, s1 = wx + 0.275f, t0 = AkWinSill, t1 = AkWinHead });
            // The far inner face at z = +half faces back into the room and uses the same holes as
            // the outer front at half + th, so each opening passes straight through.
            AkFace(W, AkWallP, V(0f, 0f, half), Vector3.right, Vector3.up, Vector3.back, -br, br, AkFloor, ceil, 50f, -20.805f, holes.ToArray());
            AkFace(W, AkWallP, V(-br, 0f, 0f), Vector3.forward, Vector3.up, Vector3.right, -half, half, AkFloor, ceil, 60f, -20.805f, null);
            AkFace(W, AkWallP, V(br, 0f, 0f), Vector3.forward, Vector3.up, Vector3.left, -half, half, AkFloor, ceil, 70f, -20.805f, null);
            AkFace(FlM, AkFloorP, V(0f, AkFloor, 0f), Vector3.forward, Vector3.right, Vector3.up, -half, half, -br, br, 10f, 10f, null);
            AkFace(CeM, AkCeilP, V(0f, ceil, 0f), Vector3.forward, Vector3.right, Vector3.down, -half, half, -br, br, 10f, 10f, null);
            // The outer front is wider and taller than the room (±AkFacadeHalf, from 20.45 up to
            // AkFacadeTop) and faces outward onto the slope.
            AkFace(FrM, AkWallP, V(0f, 0f, half + th), Vector3.right, Vector3.up, Vector3.forward, -AkFacadeHalf, AkFacadeHalf, 20.45f, AkFacadeTop, 80f, -20.45f, holes.ToArray());
            // Each hole gets a reveal from the inner face through th. The last flag is true only
            // for holes whose rise is not positive, which with the values above means the windows
            // and not the door.
            foreach (AkHole h in holes)
                AkReveal(FrM, V(h.s0, h.t0, half), Vector3.right, Vector3.up, Vector3.forward, th, h, h.rise <= 0f);
            AkMake(brt, "back room walls", W, _akPlaster, true);
            AkMake(brt, "back room floor", FlM, _akPlaster, true);
            AkMake(brt, "back room ceiling", CeM, _akPlaster, true);
            AkMake(brt, "back room's front on the slope", FrM, _akPlaster, true);
            // The threshold is slightly wider than the door (±0.56 against ±0.5225). It runs from
            // 0.02 inside the far wall to 0.06 past its outer face, z 4.98..5.36.
            AkThreshold(brt, "door out's floor", -0.56f, 0.56f, half - 0.02f, half + th + 0.06f);
            string carved = "";
            // The carved lining is tried only when _akHillPaint is set. A failure is caught,
            // logged and reported in the returned text, so the room's colliders still get built.
            if (_akHillPaint != null)
            {
                try
                {
                    carved = "; " + AkCarvedLining(brt);
                }
                catch (Exception ex)
                {
                    carved = "; NO carved rock: " + ex.Message;
                    Logger.LogWarning("Sailwind Farming: the cliff home's carved rock - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            // Colliders go on their own child, apart from the visible meshes.
            Transform solids = new GameObject("back room solids").transform;
            solids.SetParent(brt, false);
            // The floor block runs from 20.5 up to AkFloor and is grown by th on every side, so it
            // also sits under the walls.
            BoxCol(solids, "floor", V(-br - th, 20.5f, -half - th), V(br + th, AkFloor, half + th));
            BoxCol(solids, "ceiling", V(-br - th, ceil, -half - th), V(br + th, ceil + 0.3f, half + th));
            // The near wall is split at the doorway into west and east blocks plus a lintel. The
            // gap stays open up to 23.075, just above t1 + rise (22.525 + 0.545 = 23.07).
            BoxCol(solids, "near wall west", V(-br - th, AkFloor, -half - th), V(door.s0, ceil, -half));
            BoxCol(solids, "near wall east", V(door.s1, AkFloor, -half - th), V(br + th, ceil, -half));
            BoxCol(solids, "over the hall's door", V(door.s0, 23.075f, -half - th), V(door.s1, ceil, -half));
            // The far wall is split only at the door's ±0.5225. The windows have no gap here, so
            // they stay solid to movement.
            BoxCol(solids, "far wall west", V(-br - th, AkFloor, half), V(-0.5225f, ceil, half + th));
            BoxCol(solids, "far wall east", V(0.5225f, AkFloor, half), V(br + th, ceil, half + th));
            BoxCol(solids, "over the door", V(-0.5225f, 23.075f, half), V(0.5225f, ceil, half + th));
            // Each side wall covers the full depth including both wall thicknesses, closing the
            // corners.
            BoxCol(solids, "side wall", V(-br - th, AkFloor, -half - th), V(-br, ceil, half + th));
            BoxCol(solids, "side wall", V(br, AkFloor, -half - th), V(br + th, ceil, half + th));

            // With half = 5 the first size reads "10.0", and the second is twice br to one
            // decimal.
            return "the back room " + (2f * half).ToString("F1") + " by " + (2f * br).ToString("F1")
                + " m, its front on the far slope with the door and " + AkWindows.Length.ToString()
                + " windows, the hall walled off with a door" + carved;
        }

        // Rows of seven: s, t, depth, then the start and end UV; an unlined row borrows a lined
        // neighbour's UV so the strip between them still reads.
        private void AkLining(Mb m, float[] rows, bool alongT, Vector3 n)
        {
            // Integer division: any floats left over after the last full row of seven are ignored.
            int count = rows.Length / 7;
            // 5.3 is the far wall's outer face (half + th in AkBuildBackRoom). Strips are built
            // outward from it.
            float wallZ = 5.3f;
            float[] depth = new float[count];
            Vector2[] uvA = new Vector2[count];
            Vector2[] uvB = new Vector2[count];
            bool[] lined = new bool[count];
            for (int r = 0; r < count; r++)
            {
                depth[r] = rows[r * 7 + 2];
                // A row counts as lined only when its depth exceeds 0.001. Shallower rows are
                // treated as lying flat on the wall.
                lined[r] = depth[r] > 0.001f;
                uvA[r] = new Vector2(rows[r * 7 + 3], rows[r * 7 + 4]);
                uvB[r] = new Vector2(rows[r * 7 + 5], rows[r * 7 + 6]);
            }
            for (int r = 0; r < count; r++)
            {
                if (lined[r]) continue;
                // An unlined row takes UVs from the previous row if that one is lined, otherwise
                // from the next. With neither lined, from is -1 and it keeps its own. Only the
                // original lined flags are checked, so borrowed UVs are never passed on again.
                int from = r > 0 && lined[r - 1] ? r - 1 : r + 1 < count && lined[r + 1] ? r + 1 : -1;
                if (from >= 0)
                {
                    uvA[r] = uvA[from];
                    uvB[r] = uvA[from];
                }
            }
            // Each strip joins row r to row r + 1. A strip is skipped only when both ends are
            // unlined, because then it would lie flat on the wall.
            for (int r = 0; r + 1 < count; r++)
            {
                if (!lined[r] && !lined[r + 1]) continue;
                // Lined rows stand 0.02 proud of their depth, while unlined rows drop to the wall
                // plane, so the strip tapers. For example, depths 0.4 and 0 give edge points at z
                // 5.72 and 5.3.
                float d0 = lined[r] ? depth[r] + 0.02f : 0f;
                float d1 = lined[r + 1] ? depth[r + 1] + 0.02f : 0f;
                // o and p sit 0.01 inside the wall plane and q and s at the lining's depth. uvA
                // goes on the wall edge and uvB on the outer edge.
                Vector3 o = V(rows[r * 7], rows[r * 7 + 1], wallZ - 0.01f);
                Vector3 p = V(rows[(r + 1) * 7], rows[(r + 1) * 7 + 1], wallZ - 0.01f);
                Vector3 q = V(rows[r * 7], rows[r * 7 + 1], wallZ + d0);
                Vector3 s = V(rows[(r + 1) * 7], rows[(r + 1) * 7 + 1], wallZ + d1);
                m.FaceUV(o, p, s, q, n, uvA[r], uvA[r + 1], uvB[r + 1], uvB[r]);
            }
        }

        private string AkBuildTerrace()
        {
            Transform brt = _akBRT;
            // The deck runs 3 m out from 5.3, and its top sits level with the back room floor
            // at AkFloor.
            float z0 = 5.3f;
            // z1 is the deck's outer edge and hw its half-width. under is the deck's underside,
            // which the beam and posts hang from.
            float z1 = z0 + AkDeckOut;
            float hw = AkCutT;
            float top = AkFloor;
            float under = 20.455f;
            // The textured woods fall back to the farm's boards and timber when FeyWood returns
            // null.
            Material deckMat = FeyWood("fir_floor.jpg") ?? _farmBoards;
            Material beamMat = FeyWood("oak_beam.jpg") ?? _farmTimber;
            var deck = new Mb(1.2f, 2.4f, false);
            deck.Box(V(-hw, under, z0), V(hw, top, z1));
            var frame = new Mb(3.6f, 0.9f, false);
            // One beam runs the deck's full width just inside its outer edge, 0.25 m deep under
            // the deck.
            frame.Timber(V(-hw, under - 0.25f, z1 - 0.3f), V(hw, under, z1 - 0.06f));
            // AkPostGround is read as (x, ground) pairs, and an odd trailing value is ignored. x
            // is clamped 0.1 inside each edge so the 0.2 m post stays on the beam. With hw = 2, x
            // = 2.5 becomes 1.9 and the post spans 1.8..2.0.
            for (int k = 0; k + 1 < AkPostGround.Length; k += 2)
            {
                float x = Mathf.Clamp(AkPostGround[k], -hw + 0.1f, hw - 0.1f);
                float ground = AkPostGround[k + 1];
                // Each post starts 0.4 m below the ground height and ends at the underside of
                // the beam.
                frame.Timber(V(x - 0.1f, ground - 0.4f, z1 - 0.28f), V(x + 0.1f, under - 0.25f, z1 - 0.08f));
            }
            // Six balusters stand along the outer edge, 1.05 m tall, two at the ends and four at
            // ±0.2 and ±0.6 of the half-width.
            foreach (float x in new float[] { -hw + 0.05f, -hw * 0.6f, -hw * 0.2f, hw * 0.2f, hw * 0.6f, hw - 0.05f })
                frame.Timber(V(x - 0.045f, top, z1 - 0.1f), V(x + 0.045f, top + 1.05f, z1 - 0.01f));
            // One more baluster stands on each side 1.4 m out from the wall, part way along the
            // side rails.
            foreach (float x in new float[] { -hw + 0.05f, hw - 0.05f })
                frame.Timber(V(x - 0.045f, top, z0 + 1.4f), V(x + 0.045f, top + 1.05f, z0 + 1.49f));
            // The top rail at 1.05 m and the mid rail at 0.55 m run across the outer edge.
            frame.Timber(V(-hw, top + 1.05f, z1 - 0.11f), V(hw, top + 1.05f + 0.07f, z1));
            frame.Timber(V(-hw, top + 0.55f, z1 - 0.09f), V(hw, top + 0.55f + 0.05f, z1 - 0.02f));
            // The side rails start at -hw and at hw - 0.09, so both 0.09 m rails lie inside the
            // deck's width.
            foreach (float x in new float[] { -hw, hw - 0.09f })
            {
                frame.Timber(V(x, top + 1.05f, z0), V(x + 0.09f, top + 1.05f + 0.07f, z1));
                frame.Timber(V(x + 0.01f, top + 0.55f, z0), V(x + 0.08f, top + 0.55f + 0.05f, z1));
            }
            AkMake(brt, "terrace deck", deck, deckMat, false);
            AkMake(brt, "terrace frame and rail", frame, beamMat, false);
            Transform solids = new GameObject("terrace solids").transform;
            solids.SetParent(brt, false);
            // The deck collider starts 0.1 m back into the wall so there is no gap at the join.
            BoxCol(solids, "deck", V(-hw, under, z0 - 0.1f), V(hw, top, z1));
            // The rail colliders stand 1.2 m, higher than the visible top rail at 1.12 m.
            BoxCol(solids, "rail", V(-hw, top, z1 - 0.12f), V(hw, top + 1.2f, z1));
            BoxCol(solids, "rail", V(-hw, top, z0), V(-hw + 0.1f, top + 1.2f, z1));
            BoxCol(solids, "rail", V(hw - 0.1f, top, z0), V(hw, top + 1.2f, z1));
            return "a terrace " + (2f * hw).ToString("F1") + " by " + AkDeckOut.ToString("F1") + " m on posts down the slope, railed";
        }

        private string AkLanterns()
        {
            float endZ = AkHallEndZ(0f);
            // Lanterns hang at the hall's ceiling height, a third and two thirds of the way to the
            // hall's end at x = 0.
            AkLantern(_akHallT, V(0f, AkHallTop, endZ * 0.33f));
            AkLantern(_akHallT, V(0f, AkHallTop, endZ * 0.67f));
            return "2 lanterns in the hallway, always lit (the two rooms are lit by your own lanterns)";
        }

        private string AkHallSets()
        {
            Material mat = FeyWood("oak_beam.jpg") ?? _farmTimber;
            float endZ = AkHallEndZ(0f);
            float beamY = 23.22f;
            float ph = 0.075f;
            float hx = 1.3f;
            // Sets must stay 1 m clear of each end of the hall, measured at the wall line x = 1.3.
            float zStart = AkHallStartZ(hx) + 1f;
            float zEnd = AkHallEndZ(hx) - 1f;
            // Same positions as AkLanterns, used only to report the closest set to a lantern.
            float[] lanterns = new float[] { endZ * 0.33f, endZ * 0.67f };
            Transform sets = new GameObject("hall timber sets").transform;
            sets.SetParent(_akHallT, false);
            Transform solids = new GameObject("hall timber sets (solid)").transform;
            solids.SetParent(sets, false);
            var mesh = new Mb(3.6f, 0.9f, false);
            int count = 0;
            float nearest = 99f;
            // Up to seven sets, 2.6 m apart, centred on the hall's midpoint. Any set whose 0.15 m
            // thickness would cross zStart or zEnd is dropped. With endZ = 20 the centres run
            // 2.2..17.8, and the set at 7.4 is 0.8 from the lantern at 6.6.
            for (int n = -3; n <= 3; n++)
            {
                float z = endZ * 0.5f + n * 2.6f;
                // nearest stays at 99 when no set fits.
                if (z - ph < zStart || z + ph > zEnd) continue;
                foreach (float lz in lanterns)
                    nearest = Mathf.Min(nearest, Mathf.Abs(lz - z));
                // The visible posts reach 0.005 into the wall to hide the seam, while their
                // colliders stop at ±hx. The beam across the top gets no collider.
                mesh.Timber(V(-hx - 0.005f, AkFloor, z - ph), V(-hx + 0.15f, beamY, z + ph));
                mesh.Timber(V(hx - 0.15f, AkFloor, z - ph), V(hx + 0.005f, beamY, z + ph));
                mesh.Timber(V(-hx - 0.005f, beamY, z - ph), V(hx + 0.005f, 23.404999f, z + ph));
                BoxCol(solids, "hall post", V(-hx, AkFloor, z - ph), V(-hx + 0.15f, beamY, z + ph));
                BoxCol(solids, "hall post", V(hx - 0.15f, AkFloor, z - ph), V(hx, beamY, z + ph));
                count++;
            }
            AkMake(sets, "hall timber sets", mesh, mat, true);
            return count.ToString() + " oak timber sets along the hall, " + 2.6f.ToString("F1") + " m apart (the nearest " + nearest.ToString("F2") + " m from a lantern)";
        }

        private void AkLantern(Transform parent, Vector3 at)
        {
            // Both lantern materials are created together on the first lantern and shared by all
            // later ones. Only _akIron is checked, so _akLampGlass is assumed set with it.
            if (_akIron == null)
            {
                Shader std = Shader.Find("Standard");
                _akIron = new Material(std) { name = "cliff home lantern iron", color = new Color(0.13f, 0.12f, 0.11f) };
                TextureLook.TagMat(_akIron, "farm_lamp_iron");
                if (_akIron.HasProperty("_Glossiness"))
                    _akIron.SetFloat("_Glossiness", 0.3f);
                if (_akIron.HasProperty("_Metallic"))
                    _akIron.SetFloat("_Metallic", 0.5f);
                _akLampGlass = new Material(std) { name = "cliff home lantern glass", color = new Color(1f, 0.85f, 0.55f) };
                _akLampGlass.EnableKeyword("_EMISSION");
                _akLampGlass.SetColor("_EmissionColor", new Color(1.3f, 0.9f, 0.45f));
            }
            GameObject lantern = new GameObject("lantern");
            lantern.transform.SetParent(parent, false);
            lantern.transform.localPosition = at;
            var iron = new Mb(1f, false);
            // The lantern's origin is its hanging point. A rod drops 0.3 m, and the cage spans
            // from -0.62 up to -0.32 with a cap, a neck and a base plate.
            float cage = -0.62f;
            iron.Box(V(-0.009f, -0.3f, -0.009f), V(0.009f, 0f, 0.009f));
            iron.Box(V(-0.12f, cage + 0.3f, -0.12f), V(0.12f, cage + 0.33f, 0.12f));
            iron.Box(V(-0.06f, cage + 0.33f, -0.06f), V(0.06f, -0.29f, 0.06f));
            iron.Box(V(-0.11f, cage, -0.11f), V(0.11f, cage + 0.03f, 0.11f));
            // Four corner bars stand at ±0.095, between the base plate and the cap.
            foreach (float x in new float[] { -0.095f, 0.095f })
            {
                foreach (float z in new float[] { -0.095f, 0.095f })
                    iron.Box(V(x - 0.011f, cage + 0.03f, z - 0.011f), V(x + 0.011f, cage + 0.3f, z + 0.011f));
            }
            AkMake(lantern.transform, "lantern iron", iron, _akIron, false);
            var glass = new Mb(1f, false);
            glass.Box(V(-0.09f, cage + 0.03f, -0.09f), V(0.09f, cage + 0.3f, 0.09f));
            AkMake(lantern.transform, "lantern glass", glass, _akLampGlass, false);
            GameObject lightGo = new GameObject("lantern light");
            lightGo.transform.SetParent(lantern.transform, false);
            // The point light sits mid-cage and casts no shadows.
            lightGo.transform.localPosition = V(0f, cage + 0.15f, 0f);
            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.76f, 0.48f);
            light.range = 8f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
        }

        private Material AkGlass()
        {
            if (_akGlass != null)
                return _akGlass;
            Material mat = new Material(Shader.Find("Standard")) { name = "cliff home window glass", color = new Color(0.55f, 0.64f, 0.7f, 0.22f) };
            // _Mode 3 with blend One / OneMinusSrcAlpha, no depth writes, the premultiply keyword
            // and queue 3000 put the Standard shader into its transparent mode. The low alpha of
            // 0.22 then shows the view through the glass.
            mat.SetFloat("_Mode", 3f);
            mat.SetInt("_SrcBlend", 1);
            mat.SetInt("_DstBlend", 10);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHABLEND_ON");
            mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.renderQueue = 3000;
            if (mat.HasProperty("_Glossiness"))
                mat.SetFloat("_Glossiness", 0.9f);
            _akGlass = TextureLook.SigMat(mat, "AkGlass");
            return mat;
        }

        // D4's doorstep: finds the door, barrel and lamp post, builds the doors the once, cuts
        // their faces out of the town's merged pictures and switches the barrel and lamp post off.
        private string AkOnScenery(GameObject scen)
        {
            Transform st = scen.transform;
            var report = new List<string>();
            // Returns the named child (inactive ones included) whose mesh-bounds centre lies
            // horizontally nearest to the surveyed point in _akS space. It returns null if none is
            // strictly closer than within.
            Func<string, Vector3, float, Transform> find = (prefix, want, within) =>
            {
                Transform best = null;
                float bestD = within;
                foreach (Transform t in st.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || !t.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    MeshFilter mf = t.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    Vector3 at = _akS.InverseTransformPoint(t.TransformPoint(mf.sharedMesh.bounds.center));
                    float dist = new Vector2(at.x - want.x, at.z - want.z).magnitude;
                    if (dist < bestD)
                    {
                        bestD = dist;
                        best = t;
                    }
                }
                return best;
            };
            Transform d4Door = find("building_arab_door_good", AkD4Door, 1.2f);
            Transform barrel = find("open barrel", AkBarrel, 1f);
            Transform lampPost = find("light post A big", AkLampPost, 1f);
            Vector3 offset = Vector3.zero;
            if (d4Door != null)
            {
                MeshFilter mf = d4Door.GetComponent<MeshFilter>();
                // offset is how far D4's door sits from its surveyed spot. It is used to shift the
                // search for the Tavern's arch.
                offset = _akS.InverseTransformPoint(d4Door.TransformPoint(mf.sharedMesh.bounds.center)) - AkD4Door;
                report.Add("the town's scenery stands " + offset.ToString("F2") + " from the survey (by D4's door)");
            }
            else
            {
                report.Add("D4's door was not found");
            }
            if (!_akDoorsBuilt)
            {
                Transform townDoor = d4Door;
                // Without D4's door, any matching door with a mesh is used as the pattern, found
                // regardless of where it stands. offset then stays zero.
                if (townDoor == null)
                {
                    foreach (Transform t in st.GetComponentsInChildren<Transform>(true))
                    {
                        if (t != null && t.name.StartsWith("building_arab_door_good", StringComparison.Ordinal) && t.GetComponent<MeshFilter>() != null)
                        {
                            townDoor = t;
                            break;
                        }
                    }
                }
                Transform arch = find("building_arab_door_arch", AkTavernArch + offset, 1f);
                if (townDoor == null || arch == null)
                {
                    report.Add("NO doors: " + (townDoor == null ? "the town's door" : "the Tavern's arch") + " was not found");
                }
                else if (offset.magnitude > 1.5f)
                {
                    report.Add("NO doors: the town's scenery is not where it was surveyed");
                }
                else
                {
                    try
                    {
                        report.Add(AkBuildDoors(townDoor, arch, offset));
                    }
                    catch (Exception ex)
                    {
                        report.Add("NO doors: " + ex.Message);
                        Logger.LogWarning("Sailwind Farming: the cliff home's doors - " + ex.Message + "\n" + ex.StackTrace);
                    }
                    // The flag is set even when AkBuildDoors throws, so a failed build is not
                    // retried. When the door or arch is missing the flag stays clear and a later
                    // call tries again.
                    _akDoorsBuilt = true;
                }
            }
            var pieces = new List<Transform>();
            foreach (Transform t in new Transform[] { d4Door, barrel, lampPost })
            {
                if (t != null)
                    pieces.Add(t);
            }
            // Only the pieces that were found are cut from the merged meshes. Of these, only the
            // barrel and lamp post are then switched off, and D4's door stays active.
            report.Add(AkCutTown(st, pieces));
            foreach (Transform t in new Transform[] { barrel, lampPost })
            {
                if (t != null && t.gameObject.activeSelf)
                    t.gameObject.SetActive(false);
            }
            report.Add((barrel != null ? "the barrel" : "no barrel") + " and " + (lampPost != null ? "the lamp post" : "no lamp post") + " on D4's doorstep switched off");
            return string.Join("; ", report.ToArray()) + ".";
        }

        // Drops the cut meshes whose filters are gone.
        private void AkForgetCuts()
        {
            var gone = new List<Mesh>();
            // _akCut maps each cut copy to the filter that shows it. A destroyed filter compares
            // equal to null under Unity's object equality.
            foreach (KeyValuePair<Mesh, MeshFilter> kv in _akCut)
            {
                if (kv.Value == null)
                    gone.Add(kv.Key);
            }
            // Keys are gathered first and removed afterwards, because a dictionary cannot change
            // while it is being enumerated.
            foreach (Mesh mesh in gone)
            {
                _akCut.Remove(mesh);
                if (mesh != null)
                    Destroy(mesh);
            }
        }

        private string AkCutTown(Transform scen, List<Transform> pieces)
        {
            AkForgetCuts();
            var boxes = new List<KeyValuePair<Transform, Bounds>>();
            foreach (Transform piece in pieces)
            {
                MeshFilter mf = piece.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds bounds = mf.sharedMesh.bounds;
                // Each box stays in its piece's own local space. Expand adds 0.02 to the size,
                // which is 0.01 on each side.
                bounds.Expand(0.02f);
                boxes.Add(new KeyValuePair<Transform, Bounds>(piece, bounds));
            }
            if (boxes.Count == 0)
                return "nothing taken out of the town's pictures";
            int faces = 0, meshes = 0;
            foreach (MeshFilter mf in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only meshes under a "_mesh combiner" parent are searched. Vertices are read only
                // from meshes that are readable, and a copy already made here is skipped because
                // it is a key in _akCut.
                if (mf == null || mf.sharedMesh == null || mf.transform.parent == null || !mf.transform.parent.name.StartsWith("_mesh combiner")) continue;
                Mesh mesh = mf.sharedMesh;
                if (!mesh.isReadable || _akCut.ContainsKey(mesh)) continue;
                Vector3[] verts = null;
                var inPiece = new List<Vector3[]>();
                bool any = false;
                foreach (KeyValuePair<Transform, Bounds> box in boxes)
                {
                    Matrix4x4 toPiece = box.Key.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    Bounds pb = box.Value;
                    Vector3 centre = mf.transform.InverseTransformPoint(box.Key.TransformPoint(pb.center));
                    // This is a coarse reject: a piece counts as near when its centre lies within
                    // the mesh bounds grown by the piece's diagonal plus 1. Far pieces add a null,
                    // keeping inPiece indexed like boxes.
                    Bounds near = mesh.bounds;
                    near.Expand(pb.size.magnitude + 1f);
                    if (!near.Contains(centre))
                    {
                        inPiece.Add(null);
                        continue;
                    }
                    // Vertices are fetched once per mesh and only when some piece is near. They
                    // are then moved into each near piece's local space, where its box applies.
                    if (verts == null)
                        verts = mesh.vertices;
                    var moved = new Vector3[verts.Length];
                    for (int v = 0; v < verts.Length; v++)
                        moved[v] = toPiece.MultiplyPoint3x4(verts[v]);
                    inPiece.Add(moved);
                    any = true;
                }
                if (!any) continue;
                var kept = new List<int>[mesh.subMeshCount];
                int cut = 0;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    int[] tris = mesh.GetTriangles(sub);
                    var keep = new List<int>(tris.Length);
                    kept[sub] = keep;
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        bool inside = false;
                        for (int bx = 0; bx < boxes.Count && !inside; bx++)
                        {
                            Vector3[] pv = inPiece[bx];
                            if (pv == null) continue;
                            Bounds pb = boxes[bx].Value;
                            // A triangle is removed only when all three of its corners lie inside
                            // the same piece's box. Triangles crossing a box's edge stay.
                            if (pb.Contains(pv[tris[t]]) && pb.Contains(pv[tris[t + 1]]) && pb.Contains(pv[tris[t + 2]]))
                                inside = true;
                        }
                        if (inside)
                        {
                            cut++;
                        }
                        else
                        {
                            keep.Add(tris[t]);
                            keep.Add(tris[t + 1]);
                            keep.Add(tris[t + 2]);
                        }
                    }
                }
                if (cut == 0) continue;
                // The shared original is left alone, and the filter gets a copy with the kept
                // triangles in each submesh. Bounds are recalculated once at the end instead of
                // per submesh.
                Mesh copy = Instantiate(mesh);
                copy.name = mesh.name + " (cliff home's doorstep cleared)";
                for (int sub = 0; sub < kept.Length; sub++)
                    copy.SetTriangles(kept[sub], sub, false);
                copy.RecalculateBounds();
                mf.sharedMesh = copy;
                // The copy is recorded against its filter so AkForgetCuts can destroy it once that
                // filter is gone.
                _akCut[copy] = mf;
                faces += cut;
                meshes++;
            }
            return faces.ToString() + " faces of D4's slab, barrel and lamp post taken out of " + meshes.ToString() + " of the town's merged pictures";
        }
    }
}
