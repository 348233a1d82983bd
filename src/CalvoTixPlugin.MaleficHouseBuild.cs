/*
 * Builds a farm house by copying one town house's triangles out of merged meshes and then
 * rebuilding it under a new GameObject parented to fr. The copied triangles are turned into a
 * frame centred on the house, with the front wall at -z. They are then sorted into the four walls,
 * the door, windows, balcony surrounds and porch pieces. Once everything is sorted, the method
 * adds rebuilt walls, a ceiling, rafters, doors, porches, balconies, colliders and a rain trigger.
 * It returns null while too few triangles are found, throws when an expected piece is missing, and
 * otherwise returns a one-line summary. Shared state it touches: _maleficHouseNotes, the
 * per-terrain floor cache _maleficHouseFloor, _maleficHouseGo, _mHouse and _rainBoxes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns null to mean "not ready, try again later", throws on a house whose shape does
        /// not match, and otherwise returns the summary built at the end; the house object it makes
        /// is also stored in _maleficHouseGo and _mHouse.building.
        /// </summary>
        private string BuildMaleficHouse(Transform scen, Transform a, Transform fr, Terrain terr)
        {
            Material farmMat;
            var made = CopyFromMerged(scen, a, out farmMat);
            // Fewer than 400 triangles, or no material, is taken as the merged meshes not being
            // ready yet rather than as an error.
            if (made.Count < 400 || farmMat == null)
            {
                // The post-increment lets this note through only while the counter reads 0 to 3,
                // so at most four lines are logged however often this is retried.
                if (_maleficHouseNotes++ < 4)
                    Logger.LogInfo("CalvoTix: house A's triangles not found in the town's merged meshes yet (" + made.Count + ") - the farm house waits.");
                return null;
            }
            // The front wall of house A: its normal gives the facing.
            HTri front = null; float bestFront = 0.9f;
            // Only large (over 2 m²) faces with a near-zero vertical component are candidates, and
            // the starting threshold of 0.9 means the chosen face must lie within about 26 degrees
            // of AFrontNormal; the best-aligned one wins.
            foreach (var t in made)
                if (t.area > 2f && Mathf.Abs(t.n.y) < 0.05f)
                {
                    float f = Vector3.Dot(t.n, AFrontNormal.normalized);
                    if (f > bestFront) { bestFront = f; front = t; }
                }
            if (front == null) throw new Exception("house A's front wall was not found among " + made.Count + " triangles");
            // The front face's horizontal direction is flattened and normalised; hz points away
            // from the front, so the front wall ends up on the -z side, and hx = up × hz completes
            // a right-handed basis (hz = +z gives hx = +x).
            Vector3 fd = (new Vector3(front.n.x, 0f, front.n.z)).normalized;
            Vector3 hz = -fd, hx = Vector3.Cross(Vector3.up, hz);
            float xMin = float.MaxValue, xMax = -float.MaxValue, zMin = float.MaxValue, zMax = -float.MaxValue;
            foreach (var t in made)
            {
                // The footprint is measured only from large vertical faces whose centroid is at
                // least 0.5 m up, which keeps ground-level pieces from widening it.
                if (t.area < 2f || Mathf.Abs(t.n.y) > 0.05f) continue;
                if ((t.a.y + t.b.y + t.c.y) / 3f < 0.5f) continue;
                foreach (var p in new[] { t.a, t.b, t.c })
                {
                    float px = Vector3.Dot(p, hx), pz = Vector3.Dot(p, hz);
                    xMin = Mathf.Min(xMin, px); xMax = Mathf.Max(xMax, px);
                    zMin = Mathf.Min(zMin, pz); zMax = Mathf.Max(zMax, pz);
                }
            }
            // ox and oz are the footprint's centre in the new axes, so after R the house is
            // centred on x = 0, z = 0 while y keeps its original height.
            float ox = (xMin + xMax) * 0.5f, oz = (zMin + zMax) * 0.5f;
            // R projects a point onto hx and hz and subtracts the centre; RN does the same
            // rotation for direction vectors without the shift, which is why normals use RN and
            // not R.
            Func<Vector3, Vector3> R = p => new Vector3(Vector3.Dot(p, hx) - ox, p.y, Vector3.Dot(p, hz) - oz);
            Func<Vector3, Vector3> RN = n => new Vector3(Vector3.Dot(n, hx), n.y, Vector3.Dot(n, hz));
            // Every later threshold (the ±hw, ±hd planes, the door and window boxes) assumes this
            // local frame, so the rewrite must happen before anything is classified or boxed.
            foreach (var t in made)
            {
                t.a = R(t.a); t.b = R(t.b); t.c = R(t.c);
                t.na = RN(t.na); t.nb = RN(t.nb); t.nc = RN(t.nc); t.n = RN(t.n);
            }
            // Half width along x and half depth along z, for example xMin = -3.1 and xMax = 3.1
            // give hw = 3.1.
            float hw = (xMax - xMin) * 0.5f, hd = (zMax - zMin) * 0.5f;

            // The four external walls, by the face they stand on.
            var walls = new List<HTri>[4];
            for (int i = 0; i < 4; i++) walls[i] = new List<HTri>();
            foreach (var t in made)
            {
                // A wall face must be at least 0.3 m², vertical, with its centroid above 0.05 m,
                // its normal within about 11 degrees of an axis, and its centroid within 3 cm of
                // that side's plane; the first matching test wins.
                if (t.area < 0.3f || Mathf.Abs(t.n.y) > 0.05f) continue;
                Vector3 c3 = (t.a + t.b + t.c) / 3f;
                if (c3.y < 0.05f) continue;
                int w = -1;
                if (t.n.z < -0.98f && Mathf.Abs(c3.z + hd) < 0.03f) w = 0;
                else if (t.n.z > 0.98f && Mathf.Abs(c3.z - hd) < 0.03f) w = 1;
                else if (t.n.x < -0.98f && Mathf.Abs(c3.x + hw) < 0.03f) w = 2;
                else if (t.n.x > 0.98f && Mathf.Abs(c3.x - hw) < 0.03f) w = 3;
                // Index 0 is the front (-z), 1 the back (+z), 2 the -x side, 3 the +x side; part =
                // -2 takes these faces out of every later "part >= 0" pass.
                if (w >= 0) { walls[w].Add(t); t.part = -2; }
            }
            for (int i = 0; i < 4; i++)
                if (walls[i].Count == 0) throw new Exception("house A's wall " + i + " was not found");

            // parts is only used in the returned summary; the loops below read each triangle's
            // part number.
            int parts = Parts(made);
            var boxes = new Dictionary<int, Bounds>();
            foreach (var t in made)
            {
                if (t.part < 0) continue;
                Bounds b;
                // A new box starts at the triangle's first corner with zero size so that
                // encapsulating does not drag the origin into it.
                if (!boxes.TryGetValue(t.part, out b)) b = new Bounds(t.a, Vector3.zero);
                b.Encapsulate(t.a); b.Encapsulate(t.b); b.Encapsulate(t.c);
                boxes[t.part] = b;
            }
            // Front door: the door leaf, found by its shape - a thin slab a little
            // taller than a person, standing at the front wall.
            int doorLeaf = -1;
            foreach (var kv in boxes)
            {
                var b = kv.Value;
                // The door leaf is picked by size: 1.9 to 2.35 m tall, 0.95 to 1.55 m wide, under
                // 0.4 m deep, reaching within 0.25 m of the floor and centred within 0.45 m of the
                // front plane; the first match in dictionary order is taken.
                if (b.size.y > 1.9f && b.size.y < 2.35f && b.size.x > 0.95f && b.size.x < 1.55f && b.size.z < 0.4f
                    && b.min.y < 0.25f && Mathf.Abs(b.center.z + hd) < 0.45f) { doorLeaf = kv.Key; break; }
            }
            if (doorLeaf < 0) throw new Exception("house A's door leaf was not found");
            var frame = boxes[doorLeaf];
            // Expand adds to the full size, so the leaf box grows 1 cm each way sideways and up
            // and 12.5 cm each way in depth; every part wholly inside it, the leaf included,
            // counts as the door.
            frame.Expand(new Vector3(0.02f, 0.02f, 0.25f));
            var doorParts = new HashSet<int>();
            foreach (var kv in boxes) if (frame.Contains(kv.Value.min) && frame.Contains(kv.Value.max)) doorParts.Add(kv.Key);

            var doorWin = boxes[doorLeaf];
            var doorQuarter = doorWin;
            // A slimmer box (5 cm each way in depth) is used to take back front-wall faces that
            // lie over the door.
            doorQuarter.Expand(new Vector3(0.02f, 0.02f, 0.1f));
            int doorWallTris = 0;
            // Walking backwards lets RemoveAt drop entries without skipping the one that slides
            // into the freed slot.
            for (int i = walls[0].Count - 1; i >= 0; i--)
            {
                var t = walls[0][i];
                // These faces join the leaf's part, so they travel with the door pieces gathered
                // later rather than staying in the rebuilt front wall.
                if (doorQuarter.Contains(t.a) && doorQuarter.Contains(t.b) && doorQuarter.Contains(t.c))
                { t.part = doorLeaf; walls[0].RemoveAt(i); doorWallTris++; }
            }
            if (walls[0].Count == 0) throw new Exception("house A's front wall was all door");

            // Windows: every other part boxed like a window frame at the front or the back wall.
            var windows = new List<Win>();
            foreach (var kv in boxes)
            {
                var b = kv.Value;
                if (doorParts.Contains(kv.Key)) continue;
                // If a box qualifies for both planes, the front test wins through the wall choice
                // below.
                bool outside = Mathf.Abs(b.center.z + hd) < 0.5f && b.size.z < 0.5f;
                bool atBack = Mathf.Abs(b.center.z - hd) < 0.5f && b.size.z < 0.5f;
                // Window frames are 1.05 to 1.45 m wide and 0.9 to 1.85 m tall, at most 0.5 m deep
                // and centred within 0.5 m of the front or back plane.
                if ((!outside && !atBack) || b.size.x < 1.05f || b.size.x > 1.45f || b.size.y < 0.9f || b.size.y > 1.85f) continue;
                windows.Add(new Win { wall = outside ? 0 : 1, s0 = b.min.x, s1 = b.max.x, y0 = b.min.y, y1 = b.max.y, frame = kv.Key, box = b });
            }
            // Sorted front before back, then bottom to top, then left to right; the "first in its
            // row" search and the summary rely on no other order.
            windows.Sort((p, q) => p.wall != q.wall ? p.wall.CompareTo(q.wall) : (p.y0 != q.y0 ? p.y0.CompareTo(q.y0) : p.s0.CompareTo(q.s0)));
            Win porchWin = null, tall = null;
            foreach (var w in windows)       // the high ones, front and back, open onto balconies
            {
                // Only windows whose bottom is at 5.5 m or higher count, and on each wall the
                // leftmost such window is chosen.
                if (w.y0 < 5.5f) continue;
                if (w.wall == 0 && (porchWin == null || w.s0 < porchWin.s0)) porchWin = w;
                if (w.wall == 1 && (tall == null || w.s0 < tall.s0)) tall = w;
            }
            if (tall == null)                // none at the back: one is drawn out by hand, over the highest there
            {
                Win st = null;
                foreach (var w in windows) if (w.wall == 1 && (st == null || w.y0 > st.y0)) st = w;
                // The made-up back window takes its x span from the highest back window, or ±0.62
                // m when the back wall has none.
                float wa = st != null ? st.s0 : -0.62f, wb = st != null ? st.s1 : 0.62f;
                // frame = -1 marks a window with no source part, so the passes that read
                // boxes[w.frame] skip it; its box (centre 7.1, height 1.15) spans 6.525 to 7.675
                // m, matching y0 and y1.
                tall = new Win { wall = 1, s0 = wa, s1 = wb, y0 = 6.52f, y1 = 7.67f, frame = -1, box = new Bounds(new Vector3((wa + wb) * 0.5f, 7.1f, hd), new Vector3(wb - wa, 1.15f, 0.3f)) };
                windows.Add(tall);
            }

            // The balconies' windows and whatever stands around them are kept
            // with the door's parts.
            var doorHouse = new HashSet<int>(doorParts);
            foreach (var w in new[] { porchWin, tall })
            {
                if (w == null) continue;
                w.balcony = true;
                // The search box grows 15 cm to each side and up and down and 60 cm in depth;
                // parts wholly inside it join doorHouse, which keeps them out of the shell
                // gathered later.
                var gz = w.box; gz.Expand(new Vector3(0.3f, 0.3f, 1.2f));
                foreach (var kv in boxes)
                    if (gz.Contains(kv.Value.min) && gz.Contains(kv.Value.max)) doorHouse.Add(kv.Key);
            }
            // What stands around every other window frame; the pieces that are
            // mostly one flat face join the kept ones.
            var atticRoof = new HashSet<int>();
            foreach (var w in windows)
            {
                // Made-up windows and balcony windows are skipped, so only real lower frames
                // gather their surrounds here.
                if (w.frame < 0 || w.balcony) continue;
                var gz = w.box; gz.Expand(new Vector3(0.3f, 0.3f, 1.2f));
                foreach (var kv in boxes)
                    if (!doorHouse.Contains(kv.Key) && gz.Contains(kv.Value.min) && gz.Contains(kv.Value.max)) atticRoof.Add(kv.Key);
            }
            var atticFace = new Dictionary<int, int>();        // triangles per part
            var atticArea = new Dictionary<int, float>();
            foreach (var t in made)
                if (t.part >= 0 && atticRoof.Contains(t.part)) { int z; atticFace.TryGetValue(t.part, out z); atticFace[t.part] = z + 1; float ar; atticArea.TryGetValue(t.part, out ar); atticArea[t.part] = ar + t.area; }
            int atticRoofs = 0;
            foreach (var kv in atticFace)
            {
                var b = boxes[kv.Key];
                // A surround piece counts as one flat panel when it has at most four triangles, is
                // no deeper than 6 cm, is at least 0.5 m by 0.5 m, and covers at least 45 % of its
                // box face; for a 1.2 by 1.4 m box that needs 0.756 m². Such panels leave the
                // shell and are not drawn from inside.
                if (kv.Value <= 4 && b.size.z <= 0.06f && b.size.x >= 0.5f && b.size.y >= 0.5f && atticArea[kv.Key] >= 0.45f * b.size.x * b.size.y)
                { doorHouse.Add(kv.Key); atticRoof.Remove(kv.Key); atticRoofs++; }
            }
            // A window frame's flat faces that stand off its outer face are taken out.
            foreach (var w in windows)
            {
                if (w.frame < 0 || w.balcony || w.wall > 1) continue;
                var b = boxes[w.frame];
                // The outer face is the frame box's min z on the front wall and its max z on the
                // back wall.
                float face = w.wall == 0 ? b.min.z : b.max.z;
                int z = 0;
                foreach (var t in made)
                    if (t.part == w.frame && Mathf.Abs(t.n.z) >= 0.98f && t.area >= 0.15f
                        && Mathf.Abs(t.a.z - t.b.z) <= 0.005f && Mathf.Abs(t.a.z - t.c.z) <= 0.005f
                        && Mathf.Abs(t.a.z - face) >= 0.01f) { t.part = -3; z++; }
                // atticRoofs goes up once per window that lost any face, not once per face.
                if (z > 0) atticRoofs++;
            }
            // The porch: what stands before the front door is mirrored over to
            // stand behind the back door too.
            var porchParts = new HashSet<int>();
            // The zone spans the door width plus 0.7 m each side, y from -1.6 to 2.8 m and z from
            // hd + 1.8 m in front of the wall to 1 m behind it; parts already kept with the door
            // are excluded.
            var zone = new Bounds(new Vector3(doorWin.center.x, 0.6f, -hd - 0.4f), new Vector3(doorWin.size.x + 1.4f, 4.4f, 2.8f));
            foreach (var kv in boxes)
                if (!doorHouse.Contains(kv.Key) && zone.Contains(kv.Value.min) && zone.Contains(kv.Value.max)) porchParts.Add(kv.Key);
            // K turns the porch half round about x = pivot, z = 0, mirroring x about pivot and
            // z about the house's middle, which always carries the door's centre onto x = 1.6, where
            // the back door, back doorway and back porch are placed; e.g. a door centred at -0.4
            // gives pivot 0.6 and lands at 1.6.
            float pivot = (doorWin.center.x + BackDoorX) * 0.5f;
            // Mirroring both x and z amounts to a half turn about a vertical line, so the copies
            // keep their winding, and the 180-degree turn of the normals matches it.
            var h = Quaternion.Euler(0f, 180f, 0f);
            Func<Vector3, Vector3> K = p => new Vector3(2f * pivot - p.x, p.y, -p.z);
            var moved = new List<HTri>();
            foreach (var t in made)
            {
                // The copies are built new with only corners, normals and texture coordinates, so
                // the original porch triangles stay in made unchanged.
                if (t.part < 0 || !porchParts.Contains(t.part)) continue;
                moved.Add(new HTri { a = K(t.a), b = K(t.b), c = K(t.c), na = h * t.na, nb = h * t.nb, nc = h * t.nc, ua = t.ua, ub = t.ub, uc = t.uc });
            }
            var roofA = new List<HTri>();                               // the first front window of each row, and what
            var roofFrames = new List<Win>();                           // surrounds it, copied onto the side wall
            int roofPorches = 0;
            foreach (var w in windows)
            {
                if (w.wall != 0 || w.balcony) continue;
                bool first = true;
                // A window is first in its row when no other real front window with a bottom
                // within 0.3 m lies more than 0.1 m to its left.
                foreach (var o in windows) if (o.wall == 0 && !o.balcony && Mathf.Abs(o.y0 - w.y0) < 0.3f && o.s0 < w.s0 - 0.1f) first = false;
                if (!first) continue;
                // The box grows 15 cm sideways, 25 cm up and down and 70 cm in depth, then its
                // bottom is lowered to 0.5 m under the window to take in a sill below.
                var gz = w.box; gz.Expand(new Vector3(0.3f, 0.5f, 1.4f)); gz.min = new Vector3(gz.min.x, w.y0 - 0.5f, gz.min.z);
                float xc = (w.s0 + w.s1) * 0.5f, xTo = SideWindowZ;
                var rh = Quaternion.Euler(0f, -90f, 0f);
                // The -90-degree turn carries a front-facing (0,0,-1) normal to (1,0,0) and the
                // wall's +x run to +z, so moving aO (window centre on the front plane) to aN puts
                // the copy on the +x wall centred at z = SideWindowZ.
                Vector3 aO = new Vector3(xc, 0f, -hd), aN = new Vector3(hw, 0f, xTo);
                foreach (var t in made)
                    if (t.part >= 0 && !doorHouse.Contains(t.part)
                        && gz.Contains(boxes[t.part].min) && gz.Contains(boxes[t.part].max))
                        roofA.Add(new HTri { a = rh * (t.a - aO) + aN, b = rh * (t.b - aO) + aN, c = rh * (t.c - aO) + aN,
                            na = rh * t.na, nb = rh * t.nb, nc = rh * t.nc, ua = t.ua, ub = t.ub, uc = t.uc });
                // The copied window gets a record on wall 3 with the same width and heights so the
                // +x wall is cut and cased around it; it has no source part, and copy marks it.
                roofFrames.Add(new Win { wall = 3, s0 = xTo - (w.s1 - w.s0) * 0.5f, s1 = xTo + (w.s1 - w.s0) * 0.5f, y0 = w.y0, y1 = w.y1, frame = -1, box = w.box, copy = true });
                roofPorches++;
            }
            // Added only after the loop, since windows is being enumerated inside it.
            windows.AddRange(roofFrames);

            var house = new GameObject("Sailwind Farming (Mount Malefic farm house) building"); _maleficHouseGo = house;
            var t2 = house.transform; t2.SetParent(fr, false);
            // The same -15-degree turn is used for the terrain sampling below, so the sampled
            // footprint matches where the house stands.
            t2.localRotation = Quaternion.Euler(0f, -15f, 0f);
            float floorY;
            // The floor height is worked out once per terrain data and reused on later builds.
            if (!_maleficHouseFloor.TryGetValue(terr.terrainData, out floorY))
            {
                // High enough for the corners, the edges' middles and the heart of
                // the footprint at once, so no part stands in the bank.
                floorY = float.MinValue;
                var rot = Quaternion.Euler(0f, -15f, 0f);
                var org = new Vector3(MaleficHouseAt[0], 0f, MaleficHouseAt[1]);
                // Nine samples (four corners, four edge middles and the centre) are taken, and the
                // highest one sets the floor, so no part of the footprint sits below the ground.
                foreach (float cx in new[] { -hw, 0f, hw })
                    foreach (float cz in new[] { -hd, 0f, hd })
                    {
                        var w = fr.TransformPoint(rot * new Vector3(cx, 0f, cz) + org);
                        // SampleHeight is relative to the terrain's origin, so the terrain's y is
                        // added and fr's y subtracted to get a height in fr's terms.
                        floorY = Mathf.Max(floorY, terr.SampleHeight(w) + terr.transform.position.y - fr.position.y);
                    }
                // 15 cm is added above the highest sample.
                floorY += 0.15f;
                _maleficHouseFloor[terr.terrainData] = floorY;
            }
            t2.localPosition = new Vector3(MaleficHouseAt[0], floorY, MaleficHouseAt[1]);
            var shape = ShapeUnderHouse(terr, t2, hw, hd, doorWin);

            // The shell: house A's own pieces, the copied window surrounds and the
            // mirrored porch, with the window surrounds also drawn from inside.
            var kept = new List<HTri>();
            // Faces with part -2 (walls) and -3 (taken-out frame faces) fail part >= 0 here, and
            // so do door, balcony and flat-panel parts through doorHouse.
            foreach (var t in made) if (t.part >= 0 && !doorHouse.Contains(t.part)) kept.Add(t);
            kept.AddRange(roofA);
            kept.AddRange(moved);
            var keptFlip = new List<HTri>();
            // Flipped copies make the window surrounds and the copies on the side wall visible
            // from inside as well.
            foreach (var t in made) if (t.part >= 0 && atticRoof.Contains(t.part)) keptFlip.Add(Flip(t));
            foreach (var t in roofA) keptFlip.Add(Flip(t));
            kept.AddRange(keptFlip);

            MeshOf(t2, "farm house (house A's own)", kept, farmMat);
            var floorMat0 = FeyWood("fir_floor.jpg") ?? _farmBoards;
            if (FeyWood("fir_trim.jpg") == null) _ = _farmTimber;
            var beamMat = FeyWood("oak_beam.jpg") ?? _farmTimber;                // loose beams
            float eaveY = 0f, peakY = 0f;                                        // the wall's top at the eaves, and the ridge
            // Only wall 2's corners are read; a corner within 5 cm of either long wall counts
            // toward the eave height, and the highest corner of all is the ridge.
            foreach (var t in walls[2])
                foreach (var p in new[] { t.a, t.b, t.c }) { peakY = Mathf.Max(peakY, p.y); if (Mathf.Abs(Mathf.Abs(p.z) - hd) < 0.05f) eaveY = Mathf.Max(eaveY, p.y); }
            // A peaked roof needs eaves above 3 m and a ridge at least 0.3 m higher; otherwise
            // roofAt stays null and is handed on as null.
            bool peaked = eaveY > 3f && peakY > eaveY + 0.3f;
            int ceil = 0;
            Func<float, float> roofAt = null;
            if (peaked)
            {
                float hp = hw - HWall, rp = hd - HWall;
                // The roof height falls linearly from the ridge at r = 0 to the eaves at |r| = rp;
                // with eaves at 4, ridge at 7 and rp = 3, r = 1.5 gives 5.5.
                roofAt = r => eaveY + (peakY - eaveY) * (1f - Mathf.Abs(r) / rp);
                // The ceiling: planks under both slopes, facing down into the room.
                var mb = (floorMat0 != _farmBoards) ? new Mb(1.2f, 2.4f, false) : new Mb(1.6f, true);
                foreach (float c in new[] { -1f, 1f })
                {
                    // Each slope's quad runs from just inside the long wall up to the ridge line,
                    // 1 cm in from each end.
                    float r = c * (hd - 0.01f);                  // inside the wall, against its inner face
                    var p0 = V(-hw + 0.01f, roofAt(r), r);
                    var p1 = V(hw - 0.01f, roofAt(r), r);
                    var p2 = V(hw - 0.01f, roofAt(0f), 0f);
                    var p3 = V(-hw + 0.01f, roofAt(0f), 0f);
                    var nn = Vector3.Cross(p1 - p0, p3 - p0).normalized;
                    // The cross product's direction depends on the winding, which differs between
                    // the two slopes, so it is forced downward here.
                    if (nn.y > 0f) nn = -nn;                     // facing down into the room
                    mb.Face(p0, p1, p2, p3, nn, (p3 - p0).normalized, Vector3.right);
                    ceil += 2;
                    Ramp(t2, "roof underside", V(0f, roofAt(r) + 0.2f, r), V(0f, roofAt(0f) + 0.2f, 0f), Vector3.right, 2f * hw, 0.2f);
                }
                mb.Make(t2, "farm house ceiling", new Material(floorMat0) { name = "sailwind farming ceiling planks", color = new Color(0.74f, 0.64f, 0.54f) });
                // The rafters: beams down both slopes, spaced evenly along the house.
                var rm = new Mb(3.6f, 0.9f, false);
                {
                    // For example hp = 3 gives (6 - 0.3) / 1.25 = 4.56, rounded to 5 gaps and so 6
                    // rafter pairs; the minimum of 2 gaps still gives 3 pairs.
                    int beams = Mathf.Max(2, Mathf.RoundToInt((2f * hp - 0.3f) / 1.25f));
                    for (int i = 0; i <= beams; i++)
                    {
                        float x = Mathf.Lerp(-hp + 0.07f, hp + -0.07f, i / (float)beams);
                        foreach (float c in new[] { -1f, 1f }) FeyBeam(rm, V(x, roofAt(rp + 0.05f) - 0.05f - 0.09f, c * (rp + 0.05f)), V(x, roofAt(0.08f) - 0.05f - 0.09f, c * 0.08f), 0.12f, 0.18f);
                    }
                }
                // Purlins along both slopes.
                foreach (float depth in new[] { 0.36f, 0.7f })
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // The purlins sit 36 % and 70 % of the way from eave to ridge; with rp = 3
                        // that is r = 1.92 and 0.9.
                        float r = Mathf.Lerp(rp, 0f, depth);
                        rm.Timber(V(-hp, roofAt(r) - 0.05f - 0.15f, side * r - 0.05f), V(hp, roofAt(r) - 0.05f - 0.02f, side * r + 0.05f));
                    }
                {
                    // the ridge board, and a wall-plate along the top of each long wall
                    float ridge = roofAt(0f) - 0.03f;
                    rm.Timber(V(-hp, ridge - 0.24f, -0.09f), V(hp, ridge, 0.09f));
                    // The two wall plates mirror each other across z = 0, each reaching 0.16 m
                    // inside and 0.12 m outside the inner roof line.
                    rm.Timber(V(-hp, eaveY - 0.16f, rp - 0.16f), V(hp, roofAt(rp - 0.16f) + 0.01f, rp + 0.12f));
                    rm.Timber(V(-hp, eaveY - 0.16f, -rp - 0.12f), V(hp, roofAt(rp - 0.16f) + 0.01f, -rp + 0.16f));
                    rm.Make(t2, "farm house rafters", beamMat);
                }
            }
            else
            {
                // Otherwise: planks just under the roof's upward faces, laid along x.
                var mb = new Mb(1.6f, false);
                // Without a peaked roof, each large (at least 5 m²) upward-facing kept roof face
                // is copied 3 cm below itself.
                foreach (var t in made)
                    if (t.part >= 0 && !doorHouse.Contains(t.part) && t.area >= 5f && t.n.y >= 0.6f)
                    {
                        var hn = -t.n; var off = t.n * 0.03f;
                        var right = Vector3.right; var across = Vector3.Cross(hn, right).normalized;
                        // The corner order is reversed and the normal negated so the copy faces
                        // down into the room.
                        mb.Poly(new[] { t.a - off, t.c - off, t.b - off }, hn, right, across);
                        ceil++;
                    }
                mb.Make(t2, "farm house ceiling", _farmBoards);
            }

            var doorFrame = new List<HTri>();                                   // the door's own pieces, hung again below
            // This also gathers the front-wall faces moved onto the leaf earlier, so the hung door
            // is whole.
            foreach (var t in made) if (t.part >= 0 && doorParts.Contains(t.part)) doorFrame.Add(t);
            var faceTris = new List<Rect>[4];                                   // in wall-local metres
            for (int i = 0; i < 4; i++) faceTris[i] = new List<Rect>();
            foreach (var w in windows)
                faceTris[w.wall].Add(w.balcony ? new Rect((w.s0 + w.s1) * 0.5f - 0.48f, 5.9f, 0.96f, 0.96f * 2f)
                    : new Rect(w.s0 + 0.09f, w.y0 + 0.12f, w.s1 - w.s0 - 0.18f, w.y1 - w.y0 - 0.21f));
            // The doorways go in after all the windows, so each is the last entry of its list; the
            // arch heads below read them by that position.
            faceTris[0].Add(new Rect(doorWin.min.x - 0.01f, 0.02f, doorWin.size.x + 0.02f, doorWin.max.y + 0.01f - 0.02f));
            // b1 is the back doorway's left edge, with the same width as the front door and
            // centred on BackDoorX.
            float b1 = BackDoorX - doorWin.size.x * 0.5f;
            faceTris[1].Add(new Rect(b1 - 0.01f, 0.02f, doorWin.size.x + 0.02f, doorWin.max.y + 0.01f - 0.02f));  // the back doorway
            var ourPlaster = Mat(_farmSh, Mottled(128, new Color32(214, 202, 182, 255), 6f, 6, 1301, 0.01f));

            // The walls, rebuilt round their openings.
            var caseMb = new Mb(1.0f, false);
            var wallMb = new Mb(1.6f, false);
            var glassMb = new Mb(1.0f, false);
            int padding = 0;
            var wallUV = new Func<float, float, Vector2>[4];
            for (int w = 0; w < 4; w++)
            {
                // wallUV is filled in by the calls; padding sums what each call returns, for the
                // summary.
                padding += WallWithOpenings(t2, w, hw, hd, walls[w], faceTris[w],
                    caseMb, wallMb, glassMb, windows, roofAt, wallUV);
                // The arch heads are added once, after the last wall, to the same inside builder.
                if (w == 3)
                {
                    // The heads over the front and the back doorways.
                    var tuck = faceTris[0][faceTris[0].Count - 1];
                    var edge = faceTris[1][faceTris[1].Count - 1];
                    FeyArchHead(wallMb, true, -hd + 0.06f, -hd + HWall, tuck.xMin, tuck.xMax, tuck.yMax - 0.36f, tuck.yMax);
                    FeyArchHead(wallMb, true, hd - HWall, hd - 0.06f, edge.xMin, edge.xMax, edge.yMax - 0.36f, edge.yMax);
                }
            }

            // Sills and casings round every window but the balconies' openings.
            var sillMb = new Mb(3.6f, 0.9f, false);
            foreach (var w in windows)
            {
                if (w.balcony) continue;
                // This is the same inset as the openings cut in the walls above, so sills and
                // casings line up with the holes.
                var r = new Rect(w.s0 + 0.09f, w.y0 + 0.12f, w.s1 - w.s0 - 0.18f, w.y1 - w.y0 - 0.21f);
                // For each wall, the inner face's plane and a sign pointing into the room are
                // passed; the sides use false and the x planes.
                if (w.wall == 0) FeySill(sillMb, true, -hd + HWall, 1f, r);
                else if (w.wall == 1) FeySill(sillMb, true, hd - HWall, -1f, r);
                else if (w.wall == 2) FeySill(sillMb, false, -hw + HWall, 1f, r);
                else FeySill(sillMb, false, hw - HWall, -1f, r);
                if (w.wall == 0) WindowCasing(sillMb, true, -hd + HWall, 1f, r);
                else if (w.wall == 1) WindowCasing(sillMb, true, hd - HWall, -1f, r);
                else if (w.wall == 2) WindowCasing(sillMb, false, -hw + HWall, 1f, r);
                else WindowCasing(sillMb, false, hw - HWall, -1f, r);
            }
            sillMb.Make(t2, "farm house window sills", beamMat);

            // The inside faces only take the outside texture when all four walls returned a
            // mapping; otherwise they use ourPlaster.
            bool spanned = wallUV[0] != null && wallUV[1] != null && wallUV[2] != null && wallUV[3] != null;
            if (spanned)
            {
                // Every wall was mapped: the inside faces are laid in the outside's
                // texture, at the plaster's depth.
                float zi = hd - HWall - 0.002f;
                float xi = hw - HWall - 0.002f;
                wallMb.MapUVTri((p0, p1, p2) => CavityUV(p0, p1, p2, zi, xi, wallUV));
            }
            MakeMesh(t2, "farm house walls (outside)", caseMb, farmMat);
            wallMb.Make(t2, "farm house walls (inside)", spanned ? farmMat : ourPlaster);
            {
                // The windows' clear glass.
                var glass = Glass(_farmSh); glass.name = "sailwind farming clear glass"; glass.color = new Color(0.82f, 0.9f, 0.95f, 0.09f);
                glassMb.Make(t2, "farm house windows", glass);
            }
            // The rooms inside: with every wall mapped, their faces take the
            // outside's texture too.
            // span: how far the paint's U runs a metre along x (front and back) and z (the sides),
            // as the back and east walls, facing +z and +x, read it; a2b: each wall's span.
            var span = spanned ? new[] { new { u = Vector3.right * (wallUV[1](1f, 0f).x - wallUV[1](0f, 0f).x) }, new { u = Vector3.forward * (wallUV[3](1f, 0f).x - wallUV[3](0f, 0f).x) } } : null;
            int[] a2b = { 0, 0, 1, 1 };
            Func<Vector3, Vector3, Vector2> inside = null;
            if (spanned)
                inside = (p, n) => {
                    float u, v;
                    if (Mathf.Abs(n.z) > 0.5f) { v = 16f / 6.86f * (Vector3.Dot(V(p.x, 0f, p.z), span[a2b[0]].u) * n.z + wallUV[0 + (n.z > 0f ? 1 : 0)](0f, 0f).x); u = 0.5f + wallUV[0 + (n.z > 0f ? 1 : 0)](0f, 0f).y / 6.86f * (hd - p.z) / Mathf.Sign(n.z); }
                    else { int w = (n.x > 0f ? 1 : 0) + 2; v = 16f / 6.86f * (Vector3.Dot(V(p.x, 0f, p.z), span[a2b[w]].u) * n.x + wallUV[w](0f, 0f).x); u = 0.5f + wallUV[w](0f, 0f).y / 6.86f * (hw - p.x) / Mathf.Sign(n.x); }
                    return new Vector2(u, v);
                };
            // The four numbers are the front and back doorways' x edges, each widened by 1 cm.
            string plasterLog = HouseInside(t2, hw, hd, farmMat, inside, ourPlaster, new[] { doorWin.min.x - 0.01f, doorWin.max.x + 0.01f, b1 - 0.01f, b1 + doorWin.size.x + 0.01f });
            int frameLayer = WorldButtonLayer();
            // Only the front leaf is kept, because the sale board is hung on it below.
            var leaf = HangLeaf(t2, "front door", doorFrame, doorWin, false, -hd, frameLayer, _mHouse, farmMat);
            HangLeaf(t2, "back door", doorFrame, doorWin, true, hd, frameLayer, _mHouse, farmMat, BackDoorX);
            Porch(t2, doorWin.center.x, doorWin.size.x * 0.5f, -hd, -1f, false);
            Porch(t2, BackDoorX, doorWin.size.x * 0.5f, hd, 1f, false);
            foreach (var part in porchParts)                        // the porch's low pieces, and their mirrored copies
            {
                // Only porch pieces under 0.8 m tall get colliders, one at their own box and one
                // at the corners mirrored by K.
                var b = boxes[part]; if (b.size.y >= 0.8f) continue;
                BoxCol(t2, "porch kerb", b.min, b.max); BoxCol(t2, "porch kerb", K(b.min), K(b.max));
            }
            int balconies = 0;
            foreach (var w in new[] { porchWin, tall })
                if (w != null) { Balcony(t2, w.wall == 0 ? -hd : hd, w.wall == 0 ? -1f : 1f, (w.s0 + w.s1) * 0.5f, frameLayer); balconies++; }
            // The indoor volume runs between the walls' inner faces, from the floor up to 7.8 m.
            Interior(t2, "farm house indoors", V(-hw + HWall, 0f, -hd + HWall), V(hw - HWall, 7.8f, hd - HWall));
            {
                // A trigger filling the house, kept with the others that stop the rain.
                var stop = new GameObject("farm house rain stop") { layer = 2 };   // Ignore Raycast
                stop.transform.SetParent(t2, false);
                stop.transform.localPosition = V(0f, 4.6f, 0f);
                var rain = stop.AddComponent<BoxCollider>();
                rain.isTrigger = true;
                // Centred 4.6 m up with a height of 9.4 m, the trigger spans 0.1 to 9.3 m and
                // stops 5 cm short of each outer wall face.
                rain.size = V(2f * hw - 0.1f, 9.4f, 2f * hd - 0.1f);
                _rainBoxes.Add(rain);
            }
            ClearGrassAround(terr, t2.position, 7.5f);
            _mHouse.building = house;
            // The board is placed only while the house is locked and a front leaf was made; the
            // Object casts make the null test use Unity's own equality.
            if (MaleficLocked(_mHouse) && (UnityEngine.Object)leaf != (UnityEngine.Object)null) _mHouse.sign = MaleficSaleBoard(leaf, _mHouse, V(doorWin.size.x * 0.55f - LeafHingeIn, 1.45f, -doorWin.size.z - 0.02f), Quaternion.identity, _farmTimber);
            // The summary's "kept" count leaves out the side-wall copies and the porch copies,
            // which are listed separately.
            return made.Count + " of house A's triangles copied (" + parts + " pieces; " + (kept.Count - roofA.Count - moved.Count) + " kept, " + roofA.Count + " in " + roofPorches + " window(s) copied onto the dock side's gable, the porch's " + porchParts.Count + " pieces copied behind the back door, the ceiling " + (peaked ? "our own planks on rafters (eaves " + eaveY.ToString("F2") + ", ridge " + peakY.ToString("F2") + " m)" : "on " + ceil + " roof faces") + ", the inside walls in " + (spanned ? "the outside's paint" : "our own plaster") + "; the door's slab whole again, "
                + doorWallTris + " face(s) back from the wall; " + keptFlip.Count + " window face(s) drawn from inside too, "
                + atticRoofs + " painted pane(s) taken out for clear glass), its walls " + (2f * hw).ToString("F2") + " by " + (2f * hd).ToString("F2") + " m rebuilt in "
                + padding + " pieces round " + windows.Count + " windows and doors, its floor at " + floorY.ToString("F2") + " m; " + shape + plasterLog
                + balconies + " balcon" + (balconies == 1 ? "y" : "ies") + "; " + (_mHouse.pb == null ? "not saved (its save number is taken)." : MaleficLocked(_mHouse) ? "for sale for " + _mHouse.pb.price + " gold, the board on its door." : _mHouse.Bought ? "yours." : "open to anyone (F1).");
        }
    }
}
