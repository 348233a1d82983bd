/*
 * Opens up a pair of huts, a barn and an upper storey inside a town's merged scenery meshes by
 * cutting triangles out of the shared meshes and building replacement geometry. Any cut copies and
 * built meshes from a previous run are first undone through _snOrig and _snCut. The method then
 * measures the huts, their doors and windows in the coordinate space of _snFrame and sets up
 * cutting regions from those measurements. One pass over every readable combined-mesh filter sorts
 * each triangle into a zone and either keeps it, removes it, or carves it into patch, lining, loft
 * and ceiling pieces. Those pieces are carved again for openings and built into meshes stored on a
 * new SnSite. Last, the huts' own colliders are switched off, the site is published in _snSite,
 * and a summary string is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix {
    public partial class CalvoTixPlugin : BaseUnityPlugin {
        private string SnOpenHuts(Transform scen) {
            // Every point, normal and region below is expressed in this transform's local space,
            // so all distances and heights compare in one frame.
            Transform frame = _snFrame;
            // The town's own meshes go back on the filters an earlier call cut, so a second call
            // cuts them afresh and not its own cut copies.
            foreach (KeyValuePair<MeshFilter, Mesh> pair in _snOrig) {
                if (pair.Key != null) {
                    pair.Key.sharedMesh = pair.Value;
                }
            }
            _snOrig.Clear();
            foreach (Mesh old in _snCut) {
                if (old != null) {
                    Destroy(old);
                }
            }
            _snCut.Clear();
            // _snSite stays null until the very end, so if either throw below fires, no half-built
            // site is left published.
            _snSite = null;

            // hutB is looked up as a child of hutA, while the barn and the two-storey hut hang
            // directly under scen. Only the pond pair is required; the barn, the two-storey hut
            // and its upper part may be missing, and later code checks for null before using them.
            Transform hutA = scen.Find(SnTwinGame);
            Transform hutB = hutA != null ? hutA.Find(SnTwinGameB) : null;
            Transform barn = scen.Find(SnBarnGame);
            Transform twoStorey = scen.Find(SnTwoGame);
            Transform upper = twoStorey != null ? twoStorey.Find(SnTwoUpper) : null;
            if (hutA == null || hutB == null) {
                throw new Exception("the pond pair 'senna_house (11)' / 'senna_house (12)' was not found in the town");
            }

            SnSite site = new SnSite { A = SnHut(hutA), B = SnHut(hutB), S = SnHut(barn), H4 = SnHut(twoStorey), U18 = SnHut(upper) };
            // Both dA and dB are read from door children of hutA; the barn's door comes from the
            // barn itself and stays null without a barn.
            site.dA = SnDoor(hutA.Find("senna_door"));
            site.dB = SnDoor(hutA.Find("senna_door (1)"));
            site.dS = barn != null ? SnDoor(barn.Find("senna_door")) : null;
            // toB is the angle passed to SnAngle from the first record's c to the second's, and L
            // is the flat distance between those same two points; both drive the hall geometry and
            // the stair angles below.
            site.toB = SnAngle(site.A.c, site.B.c);
            site.L = Vector2.Distance(site.A.c, site.B.c);

            Vector2 along = SnDir(site.toB);
            // across is along turned by a right angle: for along = (1, 0), across = (0, -1). The
            // hall tests below measure run with along and sideways offset with across.
            Vector2 across = new Vector2(along.y, -along.x);
            Vector2 mid = (site.A.c + site.B.c) * 0.5f;
            // The first record's fl is used as the floor for the whole hall and for hutA's room
            // cut; liftFloor raises it by SnLift.
            float floor = site.A.fl;
            float liftFloor = floor + SnLift;

            Matrix4x4 loftToHall = Matrix4x4.identity;
            bool hasLoft = site.H4 != null && site.U18 != null;
            if (hasLoft) {
                // Reading right to left, a frame-space point goes out to world space, into the
                // two-storey hut's local space, back out through hutB's transform, and finally
                // into frame space again. The result is that loft geometry sits in the same
                // relative pose to hutB as it had to the two-storey hut.
                loftToHall = frame.worldToLocalMatrix * hutB.localToWorldMatrix * twoStorey.worldToLocalMatrix * frame.localToWorldMatrix;
                // lpy is the height, in frame space, where the upper part's origin lands after
                // that move. The loft cut and the loft soffit are both placed relative to it.
                site.lpy = loftToHall.MultiplyPoint3x4(frame.InverseTransformPoint(upper.position)).y;
            }
            // This fixed height is where downward-facing ceiling pieces of hutB are flattened to,
            // further below.
            float ceilingY = site.B.fl + 2.302f;

            // Windows under hutA are sorted by their flat distance from the two records' c. Those
            // within 3.3 of A's go to winA, and those more than 3.3 from B's go to the hall list.
            // Windows within 3.3 of B's c, and not near A's, are dropped.
            foreach (MeshFilter window in hutA.GetComponentsInChildren<MeshFilter>(true)) {
                if (window == null || !window.name.StartsWith("senna_window") || window.sharedMesh == null) {
                    continue;
                }
                Vector3 centre = frame.InverseTransformPoint(window.transform.TransformPoint(window.sharedMesh.bounds.center));
                Vector2 flat = new Vector2(centre.x, centre.z);
                float radius = SnWinGameR(window);
                float depth = SnWinGameD(window);
                if (Vector2.Distance(flat, site.A.c) < 3.3f) {
                    site.winA.Add(centre);
                    site.winAR.Add(radius);
                    site.winAD.Add(depth);
                } else if (Vector2.Distance(flat, site.B.c) > 3.3f) {
                    site.winHall.Add(centre);
                    site.winHallR.Add(radius);
                    site.winHallD.Add(depth);
                }
            }
            if (hasLoft) {
                foreach (MeshFilter window in upper.GetComponentsInChildren<MeshFilter>(true)) {
                    if (window == null || !window.name.StartsWith("senna_window") || window.sharedMesh == null) {
                        continue;
                    }
                    Vector3 centre = frame.InverseTransformPoint(window.transform.TransformPoint(window.sharedMesh.bounds.center));
                    // Loft windows are moved into hutB's pose with loftToHall. They get a fixed
                    // radius and depth instead of values measured by SnWinGameR and SnWinGameD.
                    site.winLoft.Add(loftToHall.MultiplyPoint3x4(centre));
                    site.winLoftR.Add(0.252f);
                    site.winLoftD.Add(0.0594f);
                }
            }

            // Each barn window becomes a frame-space box that encloses all eight transformed
            // corners of its local bounds. A box is needed because a rotated or scaled transform
            // would otherwise misplace the edges.
            List<Bounds> barnWindows = new List<Bounds>();
            if (barn != null) {
                foreach (MeshFilter window in barn.GetComponentsInChildren<MeshFilter>(true)) {
                    if (window == null || !window.name.StartsWith("senna_window") || window.sharedMesh == null) {
                        continue;
                    }
                    Bounds local = window.sharedMesh.bounds;
                    Bounds box = new Bounds(frame.InverseTransformPoint(window.transform.TransformPoint(local.center)), Vector3.zero);
                    for (int corner = 0; corner < 8; corner++) {
                        // The low three bits of corner choose the sign per axis: corner 5 (binary
                        // 101) gives (+1, -1, +1), so the loop visits every corner exactly once.
                        Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                        box.Encapsulate(frame.InverseTransformPoint(window.transform.TransformPoint(local.center + Vector3.Scale(local.extents, sign))));
                    }
                    // Bounds.Expand grows the total size by 0.04, which is 0.02 on each side. This
                    // lets triangles lying on the window surface still pass Contains.
                    box.Expand(0.04f);
                    barnWindows.Add(box);
                }
            }

            // Room cylinders start 0.005 below the lifted floor height and use 32 segments. The
            // barn's cylinder is built only when there is a barn record, and it is only used in
            // zone 2, which already requires one.
            SnReg cutA = SnCyl(site.A.c, SnRoomR, liftFloor - 0.005f, floor + 3.4f, 32);
            SnReg cutB = SnCyl(site.B.c, SnRoomR, site.B.fl + SnLift - 0.005f, site.B.fl + 3.4f, 32);
            SnReg ceilingCut = SnCyl(site.B.c, 2.619f, site.B.fl + 2f, site.B.fl + 6.5f, 32);
            SnReg loftCut = SnCyl(site.B.c, 2.619f, site.lpy + 0.02f, site.lpy + 3.2f, 32);
            SnReg cutBarn = site.S != null ? SnCyl(site.S.c, SnRoomR, site.S.fl + SnLift - 0.005f, site.S.fl + 3.4f, 32) : null;
            // The two arch profiles mirror each other: archA is laid along the direction from A to
            // B, and archB along -along and -across.
            SnReg archA = SnProfile(site.A.c, along, across, SnCircleShape(1f, floor + SnArchC, liftFloor - 0.005f, 20), 2.55f, 3.62f, liftFloor - 0.005f, floor + SnArchC + 1f + 0.01f, 1f);
            SnReg archB = SnProfile(site.B.c, -along, -across, SnCircleShape(1f, site.B.fl + SnArchC, site.B.fl + SnLift - 0.005f, 20), 2.55f, 3.62f, site.B.fl + SnLift - 0.005f, site.B.fl + SnArchC + 1f + 0.01f, 1f);

            // The stair arc starts at the direction pointing away from B (toB + 180) offset by
            // SnStairFrom. It is widened by 2 degrees before and 0.5 degrees after the sweep, then
            // split into 8 equal wedges.
            float stairStart = site.toB + 180f + SnStairFrom;
            float stairFrom = stairStart - 2f;
            float stairTo = stairStart + SnStairSweep + 0.5f;
            // halfStep is half of one wedge's angle, in radians. For example, if SnStairSweep were
            // 77.5, the span would be 80 degrees, each wedge 10 degrees, and halfStep 5 degrees
            // (about 0.0873 rad).
            float halfStep = (stairTo - stairFrom) / 8f * 0.5f * Mathf.Deg2Rad;
            site.wells = new SnReg[8];
            for (int step = 0; step < 8; step++) {
                // The radius is 1.8 divided by the cosine of halfStep. With the 5-degree example,
                // cos is about 0.9962, giving a radius of about 1.8069. Each wedge runs from B's
                // fl up 9 units.
                site.wells[step] = SnWedge(site.B.c, stairFrom + (stairTo - stairFrom) * step / 8f, stairFrom + (stairTo - stairFrom) * (step + 1) / 8f, 1.8000001f / Mathf.Cos(halfStep), site.B.fl, site.B.fl + 9f);
            }

            // Soffit bands are thin rings between py + 1.7 and py + 2.12 of each record. They only
            // carve triangles already classed as soffit, below.
            SnReg soffitA = SnCyl(site.A.c, 2.905f, site.A.py + 1.7f, site.A.py + 2.12f, 32);
            SnReg soffitB = SnCyl(site.B.c, 2.905f, site.B.py + 1.7f, site.B.py + 2.12f, 32);
            SnReg soffitBarn = site.S != null ? SnCyl(site.S.c, 2.905f, site.S.py + 1.7f, site.S.py + 2.12f, 32) : null;
            SnReg soffitLoft = SnCyl(site.B.c, 2.6144998f, site.lpy + 1.53f, site.lpy + 1.9079999f, 32);
            // The hall roof profile is extruded from 0.3 to L - 0.3 along the line between the
            // huts, so it stops short of both hut centres.
            SnReg hallRoof = SnProfile(site.A.c, along, across, new List<Vector3> {
                new Vector3(1f, 0f, -1.845f),
                new Vector3(-1f, 0f, -1.845f),
                new Vector3(0f, -1f, floor + 1.5f),
                new Vector3(0.3098f, 1f, -(floor + 2.53f)),
                new Vector3(-0.3098f, 1f, -(floor + 2.53f))
            }, 0.3f, site.L - 0.3f, floor + 1.5f, floor + 2.53f, 1.845f);
            // roofA and roofB do no carving of their own here. They only pick which hall-roof
            // pieces are appended back to work.
            SnReg roofA = SnCyl(site.A.c, 2.975f, floor - 1f, floor + 5f, 32);
            SnReg roofB = SnCyl(site.B.c, 2.975f, floor - 1f, floor + 5f, 32);

            // Scratch lists and counters that fill up during the pass over all meshes. The
            // counters only feed the summary string at the end.
            List<List<SnPv>> roofPieces = new List<List<SnPv>>(2);
            int soffitFaces = 0;
            int roofFaces = 0;
            List<List<SnPv>> patchTwin = new List<List<SnPv>>();
            List<List<SnPv>> patchStore = new List<List<SnPv>>();
            List<List<SnPv>> liningTwin = new List<List<SnPv>>();
            List<List<SnPv>> liningHall = new List<List<SnPv>>();
            List<List<SnPv>> liningStore = new List<List<SnPv>>();
            List<List<SnPv>> loftFaces = new List<List<SnPv>>();
            List<List<SnPv>> liningLoft = new List<List<SnPv>>();
            List<List<SnPv>> ceilingFaces = new List<List<SnPv>>();
            int removed = 0;
            int meshesCut = 0;
            int loftCount = 0;
            float darkArea = 0f;
            float lightArea = 0f;
            Vector2 darkUv = Vector2.zero;
            Vector2 lightUv = Vector2.zero;
            // Lining copies pull each point toward a hub by this factor while keeping its height.
            // A vertex 3.0 from the hub ends up about 2.9236 away.
            float shrink = 0.9745331f;
            // Triangles whose first vertex lies within half the pair's distance plus 5.2 of the
            // midpoint belong to the hut zone. For L = 10, that reach is 10.2.
            float reach = site.L * 0.5f + 5.2f;
            // work is cleared and reused for every triangle that gets carved, so any piece that
            // must survive is copied into another list with AddRange before the next triangle.
            List<List<SnPv>> work = new List<List<SnPv>>(4);
            List<List<SnPv>> ceilingPieces = new List<List<SnPv>>(2);

            foreach (MeshFilter filter in scen.GetComponentsInChildren<MeshFilter>(true)) {
                // Only readable meshes whose parent's name starts with "_mesh combiner" are
                // touched, because their vertices and triangles must be read here.
                if (filter == null || filter.sharedMesh == null || filter.transform.parent == null || !filter.transform.parent.name.StartsWith("_mesh combiner") || !filter.sharedMesh.isReadable) {
                    continue;
                }
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                Material material = renderer != null ? renderer.sharedMaterial : null;
                if (material == null) {
                    continue;
                }
                string matName = material.name.ToLowerInvariant();
                // Foliage materials are skipped by name, so they feed neither plank sampling nor
                // cutting.
                if (matName.Contains("leaves") || matName.Contains("bush") || matName.Contains("tree") || matName.Contains("plant") || matName.Contains("grass")) {
                    continue;
                }
                Mesh mesh = filter.sharedMesh;
                Vector3[] verts = mesh.vertices;
                Vector2[] uvs = mesh.uv;
                // Meshes without one UV per vertex are skipped, because every built vertex below
                // copies its UV by index.
                if (uvs == null || uvs.Length != verts.Length) {
                    continue;
                }
                // This maps the mesh's local vertices straight into the frame's space. It is
                // computed once per filter and reused for both points and normals.
                Matrix4x4 toFrame = frame.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Vector3[] points = new Vector3[verts.Length];
                for (int v = 0; v < verts.Length; v++) {
                    points[v] = toFrame.MultiplyPoint3x4(verts[v]);
                }
                bool isHutPaint = matName.Contains("senna");
                // Plank sampling runs on every eligible mesh, not only hut-painted ones, until
                // _snHavePlank becomes true.
                if (!_snHavePlank) {
                    SnPlankFrom(mesh, points, uvs, material, site.A.c, floor);
                }
                if (!isHutPaint) {
                    continue;
                }
                // The first material whose name contains "senna" becomes the paint that later
                // builds and wood sampling depend on. If none is found, the method throws after
                // the loop.
                if (site.paint == null) {
                    site.paint = material;
                }
                Vector3[] normals = mesh.normals;
                bool hasNormals = normals != null && normals.Length == verts.Length;
                Mesh cut = null;
                // Each submesh is filtered on its own, and only submeshes that actually lose a
                // triangle get new triangles on the cut copy.
                for (int sub = 0; sub < mesh.subMeshCount; sub++) {
                    int[] tris = mesh.GetTriangles(sub);
                    // kept stays null until the first triangle is removed, so submeshes that lose
                    // nothing cost no list and keep their triangles as they are.
                    List<int> kept = null;
                    for (int t = 0; t + 2 < tris.Length; t += 3) {
                        Vector3 p0 = points[tris[t]];
                        Vector3 p1 = points[tris[t + 1]];
                        Vector3 p2 = points[tris[t + 2]];
                        Vector2 flat = new Vector2(p0.x, p0.z);
                        // Only the first vertex decides the zone, and the first test that matches
                        // wins. Hut zone 1 is checked before the barn (2), and both before the
                        // loft source (3). Zone 0 triangles are always kept.
                        int zone = Vector2.Distance(flat, mid) < reach ? 1
                            : site.S != null && Vector2.Distance(flat, site.S.c) < 5.6f ? 2
                            : hasLoft && Vector2.Distance(flat, site.H4.c) < 4.6f ? 3
                            : 0;
                        bool taken = false;
                        if (zone != 0) {
                            Vector3 face = Vector3.Cross(p1 - p0, p2 - p0);
                            // Zero-area triangles are kept and skip all tests. If kept is still
                            // null, the prefix copy made at a later removal includes them.
                            if (face.sqrMagnitude < 1e-12f) {
                                if (kept != null) {
                                    kept.Add(tris[t]);
                                    kept.Add(tris[t + 1]);
                                    kept.Add(tris[t + 2]);
                                }
                                continue;
                            }
                            float area = face.magnitude * 0.5f;
                            face.Normalize();
                            // Mesh normals are carried into frame space and normalized. When the
                            // mesh has none, the flat face normal is used for all three corners.
                            Vector3 n0 = hasNormals ? toFrame.MultiplyVector(normals[tris[t]]).normalized : face;
                            Vector3 n1 = hasNormals ? toFrame.MultiplyVector(normals[tris[t + 1]]).normalized : face;
                            Vector3 n2 = hasNormals ? toFrame.MultiplyVector(normals[tris[t + 2]]).normalized : face;
                            List<SnPv> tri = new List<SnPv>(3) {
                                new SnPv { p = p0, n = n0, u = uvs[tris[t]] },
                                new SnPv { p = p1, n = n1, u = uvs[tris[t + 1]] },
                                new SnPv { p = p2, n = n2, u = uvs[tris[t + 2]] }
                            };

                            // In zone 3 the triangle is tested in the local space of the H4
                            // record.
                            if (zone == 3) {
                                Vector3 l0 = site.H4.toLocal.MultiplyPoint3x4(p0);
                                Vector3 l1 = site.H4.toLocal.MultiplyPoint3x4(p1);
                                Vector3 l2 = site.H4.toLocal.MultiplyPoint3x4(p2);
                                float lowZ = Mathf.Min(l0.z, Mathf.Min(l1.z, l2.z));
                                float highZ = Mathf.Max(l0.z, Mathf.Max(l1.z, l2.z));
                                float outR = Mathf.Max(new Vector2(l0.x, l0.y).magnitude, Mathf.Max(new Vector2(l1.x, l1.y).magnitude, new Vector2(l2.x, l2.y).magnitude));
                                // In the hut's local space, x and y give the radius and z gives
                                // the height. Faces inside the 1.45 core between 3.7 and 4.65,
                                // and shell faces, are left out.
                                if (lowZ >= 2.19f && highZ > 2.52f && !(outR <= 1.45f && lowZ >= 3.7f && highZ <= 4.65f) && !SnMember(l0, l1, l2, SnShell)) {
                                    // Surviving faces are tested again in the upper part's local
                                    // space. Faces in SnDiscRings are dropped entirely, and the
                                    // rest are moved into hutB's pose.
                                    Vector3 u0 = site.U18.toLocal.MultiplyPoint3x4(p0);
                                    Vector3 u1 = site.U18.toLocal.MultiplyPoint3x4(p1);
                                    Vector3 u2 = site.U18.toLocal.MultiplyPoint3x4(p2);
                                    if (!SnMember(u0, u1, u2, SnDiscRings)) {
                                        List<SnPv> moved = new List<SnPv>(3);
                                        foreach (SnPv pv in tri) {
                                            moved.Add(new SnPv { p = loftToHall.MultiplyPoint3x4(pv.p), n = loftToHall.MultiplyVector(pv.n), u = pv.u });
                                        }
                                        // Wall-ring faces also get an inward-shrunk copy around
                                        // B's c, which goes into the loft lining.
                                        if (SnMember(u0, u1, u2, SnWallRings)) {
                                            List<SnPv> lining = new List<SnPv>(3);
                                            foreach (SnPv pv in moved) {
                                                lining.Add(new SnPv {
                                                    p = new Vector3(site.B.c.x + (pv.p.x - site.B.c.x) * shrink, pv.p.y, site.B.c.y + (pv.p.z - site.B.c.y) * shrink),
                                                    n = pv.n,
                                                    u = pv.u
                                                });
                                            }
                                            liningLoft.Add(SnFlip(lining));
                                        }
                                        work.Clear();
                                        work.Add(moved);
                                        // Faces that are neither shell nor soffit are carved by
                                        // the loft cylinder. Soffit faces are carved by the loft
                                        // soffit ring instead, and only the soffit carve counts in
                                        // soffitFaces.
                                        if (!SnMember(u0, u1, u2, SnShell) && !SnMember(u0, u1, u2, SnSoffit)) {
                                            SnCarveAll(work, loftCut, null);
                                        } else if (SnMember(u0, u1, u2, SnSoffit) && SnCarveAll(work, soffitLoft, null)) {
                                            soffitFaces++;
                                        }
                                        roofPieces.Clear();
                                        // Hall-roof pieces from this carve that also lie inside
                                        // hutB's roof cylinder are appended back to work.
                                        if (SnCarveAll(work, hallRoof, roofPieces)) {
                                            roofFaces++;
                                            foreach (List<SnPv> piece in roofPieces) {
                                                List<SnPv> inside = SnInside(piece, roofB);
                                                if (inside != null) {
                                                    work.Add(inside);
                                                }
                                            }
                                        }
                                        // taken is never set on this path, so the source triangle
                                        // stays in its merged mesh. Only the moved and carved copy
                                        // is collected for the loft mesh.
                                        loftFaces.AddRange(work);
                                        loftCount++;
                                    }
                                }
                            } else if (zone == 1) {
                                // In zone 1 each triangle is tested in both huts' local spaces,
                                // because the zone covers both huts and the hall between them.
                                Vector3 a0 = site.A.toLocal.MultiplyPoint3x4(p0);
                                Vector3 a1 = site.A.toLocal.MultiplyPoint3x4(p1);
                                Vector3 a2 = site.A.toLocal.MultiplyPoint3x4(p2);
                                Vector3 b0 = site.B.toLocal.MultiplyPoint3x4(p0);
                                Vector3 b1 = site.B.toLocal.MultiplyPoint3x4(p1);
                                Vector3 b2 = site.B.toLocal.MultiplyPoint3x4(p2);
                                bool shellA = SnMember(a0, a1, a2, SnShell);
                                bool soffitOfA = SnMember(a0, a1, a2, SnSoffit);
                                bool shellB = SnMember(b0, b1, b2, SnShell);
                                bool soffitOfB = SnMember(b0, b1, b2, SnSoffit);
                                bool wallA = SnMember(a0, a1, a2, SnWallRings);
                                bool wallB = SnMember(b0, b1, b2, SnWallRings);
                                if (wallA | wallB) {
                                    // When both wall tests hold, A's centre is used as the hub for
                                    // the shrink.
                                    Vector2 hub = wallA ? site.A.c : site.B.c;
                                    List<SnPv> lining = new List<SnPv>(3);
                                    foreach (SnPv pv in tri) {
                                        lining.Add(new SnPv {
                                            p = new Vector3(hub.x + (pv.p.x - hub.x) * shrink, pv.p.y, hub.y + (pv.p.z - hub.y) * shrink),
                                            n = pv.n,
                                            u = pv.u
                                        });
                                    }
                                    liningTwin.Add(SnFlip(lining));
                                } else {
                                    // A hall wall triangle needs every vertex to sit 1.9 to 2.08
                                    // to one side of the A–B line, between 1.9 and L - 1.9 along
                                    // it, and within 0.03 of a rise of -0.07 or 1.93.
                                    bool hallWall = true;
                                    float side = 0f;
                                    foreach (SnPv pv in tri) {
                                        Vector2 rel = new Vector2(pv.p.x, pv.p.z) - site.A.c;
                                        float run = Vector2.Dot(rel, along);
                                        float off = Vector2.Dot(rel, across);
                                        float rise = pv.p.y - floor;
                                        // Because && binds tighter than ||, the last clause
                                        // rejects a vertex only when its rise is far from both
                                        // -0.07 and 1.93.
                                        if (Mathf.Abs(off) < 1.9f || Mathf.Abs(off) > 2.08f || run < 1.9f || run > site.L - 1.9f || Mathf.Abs(rise + 0.07f) > 0.03f && Mathf.Abs(rise - 1.93f) > 0.03f) {
                                            hallWall = false;
                                            break;
                                        }
                                        // All accepted vertices share one sign, since each |off|
                                        // is at least 1.9, so side taken from the last vertex
                                        // holds for the whole triangle.
                                        side = Mathf.Sign(off);
                                    }
                                    if (hallWall) {
                                        List<SnPv> lining = new List<SnPv>(3);
                                        foreach (SnPv pv in tri) {
                                            float offNow = Vector2.Dot(new Vector2(pv.p.x, pv.p.z) - site.A.c, across);
                                            // Each vertex is slid along across until its offset
                                            // equals SnHallHalf on that side. With off = 2.0 and
                                            // side = +1, push = SnHallHalf - 2.0.
                                            float push = SnHallHalf * side - offNow;
                                            lining.Add(new SnPv {
                                                p = new Vector3(pv.p.x + across.x * push, pv.p.y, pv.p.z + across.y * push),
                                                n = pv.n,
                                                u = pv.u
                                            });
                                        }
                                        liningHall.Add(SnFlip(lining));
                                    }
                                }
                                // The largest soffit triangle of hut A supplies the UV centroid
                                // that is sampled later for the dark wood.
                                if (soffitOfA && area > darkArea) {
                                    darkArea = area;
                                    darkUv = (uvs[tris[t]] + uvs[tris[t + 1]] + uvs[tris[t + 2]]) / 3f;
                                }
                                // The largest near-vertical face (|face.y| < 0.5) in a band of hut
                                // A's wall, bearing -144 to -40 degrees from toB, supplies the UV
                                // for the blonde wood.
                                if (!shellA && !soffitOfA && !wallA && area > lightArea && Mathf.Abs(face.y) < 0.5f) {
                                    Vector3 centreA = (a0 + a1 + a2) / 3f;
                                    float radiusA = new Vector2(centreA.x, centreA.y).magnitude;
                                    float bearing = Mathf.DeltaAngle(site.toB, SnAngle(site.A.c, new Vector2((p0.x + p1.x + p2.x) / 3f, (p0.z + p1.z + p2.z) / 3f)));
                                    if (bearing > -144f && bearing < -40f && radiusA > 3.05f && radiusA < 3.5f && centreA.z > 0.6f && centreA.z < 1.5f && Mathf.Min(a0.z, Mathf.Min(a1.z, a2.z)) > 0.3f && Mathf.Max(a0.z, Mathf.Max(a1.z, a2.z)) < 1.75f) {
                                        lightArea = area;
                                        lightUv = (uvs[tris[t]] + uvs[tris[t + 1]] + uvs[tris[t + 2]]) / 3f;
                                    }
                                }
                                // A triangle is matched against at most one door. Once taken, the
                                // remaining door is skipped.
                                foreach (SnDoorX door in new SnDoorX[] { site.dA, site.dB }) {
                                    if (door == null || taken) {
                                        continue;
                                    }
                                    bool inFrame = true;
                                    bool inHandle = true;
                                    foreach (SnPv pv in tri) {
                                        Vector2 rel = new Vector2(pv.p.x, pv.p.z) - door.o;
                                        float sideways = Vector2.Dot(rel, door.tan);
                                        float outward = Vector2.Dot(rel, door.n);
                                        float rise = pv.p.y - door.fl;
                                        // Frame test: every vertex lies within 0.004 of the door
                                        // plane, within SnTunnelW sideways, and at a rise between
                                        // 0.12 and 1.76.
                                        if (Mathf.Abs(outward) > 0.004f || Mathf.Abs(sideways) > SnTunnelW || rise < 0.12f || rise > 1.76f) {
                                            inFrame = false;
                                        }
                                        // Handle test: every vertex lies in a small box 0.24 to
                                        // 0.39 sideways, -0.01 to 0.07 outward, and 0.71 to 0.88
                                        // up.
                                        if (sideways < 0.24f || sideways > 0.39f || outward < -0.01f || outward > 0.07f || rise < 0.71f || rise > 0.88f) {
                                            inHandle = false;
                                        }
                                    }
                                    if (inFrame | inHandle) {
                                        // A matched triangle is removed from the merged mesh
                                        // whether or not any part of it falls inside the arch.
                                        // Only a non-null inside part is stored as a door leaf.
                                        List<SnPv> leaf = SnInside(tri, door.arch);
                                        if (leaf != null) {
                                            door.leaf.Add(leaf);
                                        }
                                        taken = true;
                                    }
                                }
                                // Carves run in a fixed order on the same work list, so each later
                                // region cuts the pieces left by the earlier ones. Shell and
                                // soffit faces skip the room and arch cuts of their own hut.
                                if (!taken) {
                                    work.Clear();
                                    work.Add(tri);
                                    bool carved = false;
                                    if (!shellA && !soffitOfA) {
                                        carved |= SnCarveAll(work, cutA, null);
                                    }
                                    if (!shellB && !soffitOfB) {
                                        carved |= SnCarveAll(work, cutB, null);
                                    }
                                    ceilingPieces.Clear();
                                    // The ceiling cut applies only when the loft exists. Its
                                    // pieces are gathered so that downward-facing shell faces of
                                    // hutB (face.y < -0.2) can be copied into the ceiling.
                                    if (hasLoft && SnCarveAll(work, ceilingCut, ceilingPieces)) {
                                        carved = true;
                                        if (shellB && face.y < -0.2f) {
                                            foreach (List<SnPv> piece in ceilingPieces) {
                                                List<SnPv> flatPiece = new List<SnPv>(piece.Count);
                                                foreach (SnPv pv in piece) {
                                                    // Copies are pressed flat to ceilingY with a
                                                    // straight-down normal. The UVs are unchanged, and
                                                    // the work pieces themselves stay as they were.
                                                    flatPiece.Add(new SnPv { p = new Vector3(pv.p.x, ceilingY, pv.p.z), n = Vector3.down, u = pv.u });
                                                }
                                                ceilingFaces.Add(flatPiece);
                                            }
                                        }
                                    }
                                    if (site.dA != null) {
                                        carved |= SnCarveAll(work, site.dA.tunnel, null);
                                    }
                                    if (site.dB != null) {
                                        carved |= SnCarveAll(work, site.dB.tunnel, null);
                                    }
                                    if (!shellA && !soffitOfA) {
                                        carved |= SnCarveAll(work, archA, null);
                                    }
                                    if (!shellB && !soffitOfB) {
                                        carved |= SnCarveAll(work, archB, null);
                                    }
                                    if (soffitOfA && SnCarveAll(work, soffitA, null)) {
                                        carved = true;
                                        soffitFaces++;
                                    }
                                    if (soffitOfB) {
                                        roofPieces.Clear();
                                        if (SnCarveAll(work, soffitB, roofPieces)) {
                                            carved = true;
                                            soffitFaces++;
                                        }
                                    }
                                    roofPieces.Clear();
                                    // Hall-roof pieces that also lie inside either hut's roof
                                    // cylinder are appended to work, so they come back as patch
                                    // faces.
                                    if (SnCarveAll(work, hallRoof, roofPieces)) {
                                        carved = true;
                                        roofFaces++;
                                        foreach (List<SnPv> piece in roofPieces) {
                                            List<SnPv> insideA = SnInside(piece, roofA);
                                            if (insideA != null) {
                                                work.Add(insideA);
                                            }
                                            List<SnPv> insideB = SnInside(piece, roofB);
                                            if (insideB != null) {
                                                work.Add(insideB);
                                            }
                                        }
                                    }
                                    // Only a triangle touched by at least one carve is removed.
                                    // Its remaining pieces become patch faces, and an untouched
                                    // triangle stays in the merged mesh.
                                    if (carved) {
                                        patchTwin.AddRange(work);
                                        taken = true;
                                    }
                                }
                            } else {
                                // zone 2 is only chosen when the S record exists, so it is used
                                // here without a null check.
                                Vector3 s0 = site.S.toLocal.MultiplyPoint3x4(p0);
                                Vector3 s1 = site.S.toLocal.MultiplyPoint3x4(p1);
                                Vector3 s2 = site.S.toLocal.MultiplyPoint3x4(p2);
                                bool shellS = SnMember(s0, s1, s2, SnShell);
                                bool soffitOfS = SnMember(s0, s1, s2, SnSoffit);
                                // Barn wall-ring faces get a lining copy shrunk toward the barn's
                                // c, whatever happens to the triangle afterwards.
                                if (SnMember(s0, s1, s2, SnWallRings)) {
                                    List<SnPv> lining = new List<SnPv>(3);
                                    foreach (SnPv pv in tri) {
                                        lining.Add(new SnPv {
                                            p = new Vector3(site.S.c.x + (pv.p.x - site.S.c.x) * shrink, pv.p.y, site.S.c.y + (pv.p.z - site.S.c.y) * shrink),
                                            n = pv.n,
                                            u = pv.u
                                        });
                                    }
                                    liningStore.Add(SnFlip(lining));
                                }
                                foreach (Bounds box in barnWindows) {
                                    // A triangle wholly inside any barn window box is removed
                                    // outright, with no patch.
                                    if (box.Contains(p0) && box.Contains(p1) && box.Contains(p2)) {
                                        taken = true;
                                    }
                                }
                                // Barn door tests match those for the hut doors, using the barn's
                                // door record.
                                if (!taken && site.dS != null) {
                                    bool inFrame = true;
                                    bool inHandle = true;
                                    foreach (SnPv pv in tri) {
                                        Vector2 rel = new Vector2(pv.p.x, pv.p.z) - site.dS.o;
                                        float sideways = Vector2.Dot(rel, site.dS.tan);
                                        float outward = Vector2.Dot(rel, site.dS.n);
                                        float rise = pv.p.y - site.dS.fl;
                                        if (Mathf.Abs(outward) > 0.004f || Mathf.Abs(sideways) > SnTunnelW || rise < 0.12f || rise > 1.76f) {
                                            inFrame = false;
                                        }
                                        if (sideways < 0.24f || sideways > 0.39f || outward < -0.01f || outward > 0.07f || rise < 0.71f || rise > 0.88f) {
                                            inHandle = false;
                                        }
                                    }
                                    if (inFrame | inHandle) {
                                        List<SnPv> leaf = SnInside(tri, site.dS.arch);
                                        if (leaf != null) {
                                            site.dS.leaf.Add(leaf);
                                        }
                                        taken = true;
                                    }
                                }
                                // Same carve-and-patch rule as in zone 1, with the barn's room,
                                // soffit and door tunnel as the regions.
                                if (!taken) {
                                    work.Clear();
                                    work.Add(tri);
                                    bool carved = false;
                                    if (!shellS && !soffitOfS) {
                                        carved |= SnCarveAll(work, cutBarn, null);
                                    }
                                    if (soffitOfS && soffitBarn != null && SnCarveAll(work, soffitBarn, null)) {
                                        carved = true;
                                        soffitFaces++;
                                    }
                                    if (site.dS != null) {
                                        carved |= SnCarveAll(work, site.dS.tunnel, null);
                                    }
                                    if (carved) {
                                        patchStore.AddRange(work);
                                        taken = true;
                                    }
                                }
                            }
                        }
                        if (taken) {
                            removed++;
                            if (kept == null) {
                                kept = new List<int>(tris.Length);
                                // The first removal copies every index before t, which are all
                                // kept by definition. Triangles after it are then appended one by
                                // one.
                                for (int before = 0; before < t; before++) {
                                    kept.Add(tris[before]);
                                }
                            }
                        } else if (kept != null) {
                            kept.Add(tris[t]);
                            kept.Add(tris[t + 1]);
                            kept.Add(tris[t + 2]);
                        }
                    }
                    if (kept != null) {
                        if (cut == null) {
                            // The cut copy is made once per filter, on the first submesh that
                            // changes, and recorded in _snCut so the next call destroys it.
                            cut = Instantiate(mesh);
                            cut.name = mesh.name + " (Sen'na huts opened)";
                            _snCut.Add(cut);
                        }
                        cut.SetTriangles(kept, sub);
                    }
                }
                if (cut != null) {
                    // The original mesh is remembered per filter so the next call can put it back
                    // before cutting again.
                    _snOrig[filter] = mesh;
                    filter.sharedMesh = cut;
                    meshesCut++;
                }
            }
            // By this point, cut meshes may already sit on filters. They are recorded in _snOrig
            // and _snCut, so a later call restores them.
            if (site.paint == null) {
                throw new Exception("the huts' paint was not found among the town's merged meshes");
            }

            // Door tunnels, arches and hut A's window holes carve the twin lining. Each window is
            // punched along the direction out from A's c.
            if (site.dA != null) {
                SnCarveAll(liningTwin, site.dA.tunnel, null);
            }
            if (site.dB != null) {
                SnCarveAll(liningTwin, site.dB.tunnel, null);
            }
            SnCarveAll(liningTwin, archA, null);
            SnCarveAll(liningTwin, archB, null);
            foreach (Vector3 window in site.winA) {
                Vector2 outward = (new Vector2(window.x, window.z) - site.A.c).normalized;
                SnCarveAll(liningTwin, SnRoundHole(window, outward, 0.344f, 0.5f), null);
            }
            // Hall lining is trimmed by cylinders of radius 2.955 around both hut centres, then by
            // each hall window toward that window's side of the line.
            SnCarveAll(liningHall, SnCyl(site.A.c, 2.955f, floor - 1f, floor + 4f, 32), null);
            SnCarveAll(liningHall, SnCyl(site.B.c, 2.955f, floor - 1f, floor + 4f, 32), null);
            foreach (Vector3 window in site.winHall) {
                float side = Vector2.Dot(new Vector2(window.x, window.z) - site.A.c, across);
                SnCarveAll(liningHall, SnRoundHole(window, across * Mathf.Sign(side), 0.344f, 0.5f), null);
            }
            if (site.dS != null) {
                SnCarveAll(liningStore, site.dS.tunnel, null);
            }
            // Loft lining windows use a smaller radius (0.31) and point outward from B's c.
            foreach (Vector3 window in site.winLoft) {
                Vector2 outward = (new Vector2(window.x, window.z) - site.B.c).normalized;
                SnCarveAll(liningLoft, SnRoundHole(window, outward, 0.31f, 0.5f), null);
            }
            // Each stair wedge removes part of the flattened ceiling pieces.
            foreach (SnReg well in site.wells) {
                SnCarveAll(ceilingFaces, well, null);
            }
            // The hall lining is merged only after its own carves, so the door, arch and
            // hut-window cuts never reach it, and its cylinder cuts never reach hutA's lining.
            liningTwin.AddRange(liningHall);

            // An empty list gives null instead of a mesh, so any of the site mesh fields below may
            // be null. Built meshes join _snCut so they are destroyed on the next call.
            Func<string, List<List<SnPv>>, Mesh> build = (name, polys) => {
                if (polys.Count == 0) {
                    return null;
                }
                SnSoup soup = new SnSoup();
                soup.AddAll(polys);
                Mesh built = soup.Mesh(name);
                _snCut.Add(built);
                return built;
            };
            site.patchTwin = build("sen'na hut house, the huts' own faces cut", patchTwin);
            site.patchStore = build("sen'na storage hut, its own faces cut", patchStore);
            site.linTwin = build("sen'na hut house inside walls", liningTwin);
            site.linStore = build("sen'na storage hut inside walls", liningStore);
            site.loft = build("sen'na upper storey (the two-storey hut's)", loftFaces);
            site.linLoft = build("sen'na upper storey inside walls", liningLoft);
            site.ceil = build("sen'na hut ceiling under the upper storey", ceilingFaces);

            // Woods are sampled only once across calls, and only when a qualifying triangle was
            // actually found (area above zero).
            if (_snDarkWood == null && darkArea > 0f) {
                _snDarkWood = SnSpot(site.paint, darkUv, "sen'na dark wood");
            }
            if (_snLightWood == null && lightArea > 0f) {
                _snLightWood = SnSpot(site.paint, lightUv, "sen'na blonde wood");
            }

            int switchedOff = 0;
            // Disables an enabled MeshCollider on the given transform and counts it. Missing
            // transforms or colliders are ignored, and nothing in this method turns them back on.
            Action<Transform> switchOff = t => {
                if (t == null) {
                    return;
                }
                MeshCollider collider = t.GetComponent<MeshCollider>();
                if (collider != null && collider.enabled) {
                    collider.enabled = false;
                    switchedOff++;
                }
            };
            switchOff(hutA);
            switchOff(hutA.Find("senna_roof"));
            switchOff(hutA.Find("senna_door"));
            switchOff(hutA.Find("senna_door (1)"));
            switchOff(hutA.Find("senna_side"));
            switchOff(hutA.Find("senna_side (1)"));
            switchOff(hutB);
            switchOff(hutB.Find("senna_roof"));
            if (barn != null) {
                switchOff(barn);
                switchOff(barn.Find("senna_roof"));
                switchOff(barn.Find("senna_door"));
            }

            // The site is published before its summary is filled in. The same string is stored on
            // the site and returned.
            _snSite = site;
            // Counts are read after the hall lining was merged, so the first lining number
            // includes hall pieces.
            site.said = removed + " merged triangle(s) taken out of " + meshesCut + " mesh(es) and "
                + (patchTwin.Count + patchStore.Count) + " cut piece(s) put back; linings "
                + liningTwin.Count + " + " + liningStore.Count + " piece(s); doors' leaves "
                + (site.dA != null ? site.dA.leaf.Count : 0) + "/"
                + (site.dB != null ? site.dB.leaf.Count : 0) + "/"
                + (site.dS != null ? site.dS.leaf.Count : 0) + " piece(s) (30 each when whole); windows "
                + site.winA.Count + " in hut A, " + site.winHall.Count + " in the hall, "
                + site.winLoft.Count + " upstairs; the upper storey " + loftCount
                + " of the two-storey hut's faces (5220 its own, and the chimney beside it), its lining "
                + liningLoft.Count + ", hut B's ceiling " + ceilingFaces.Count + " piece(s); woods "
                + (_snDarkWood != null ? "dark" : "NO dark") + "/"
                + (_snLightWood != null ? "blonde" : "NO blonde") + ", planks "
                + (_snHavePlank ? "the boardwalk's" : "NOT found") + "; "
                + switchedOff + " of the huts' own colliders switched off; the pair "
                + site.L.ToString("F2") + " m apart on " + site.toB.ToString("F1") + " degrees, floor "
                + floor.ToString("F3")
                + (barn == null ? "; the barn 'senna_house (15)' NOT found" : "")
                + (hasLoft ? "" : "; the two-storey hut NOT found - no upper storey")
                + "; the huts' soffit rings cut behind the linings (" + soffitFaces
                + " faces), the huts' roofs cut out of the hall (" + roofFaces + " faces).";
            return site.said;
        }
    }
}
