/*
 * Builds the cliff home's doors that open from the town's door model, puts the Tavern's arch at
 * its front, and defines the box zones that test whether a point lies around the house's floors.
 * AkBuildDoors brings the door mesh into _akS space and re-axes it to the wall. It then splits it
 * into leaf and frame triangles with a measured box, checks the leaf's size, rebuilds the leaf as
 * a closed slab, and hangs it several times through AkHang, which builds each door's root, hinge
 * and leaf. AkMeshOf turns the triangle lists into meshes, and the returned string tells what was
 * built and which optional parts failed. AkMakeZones fills the zone list that AkInZone reads, both
 * in _akS's local space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The plan's doors: the town's door mesh split into its leaf and its
        // frame, and hung as four doors that open, with the Tavern's arch at the front.
        private string AkBuildDoors(Transform door, Transform arch, Vector3 delta)
        {
            var mf = door.GetComponent<MeshFilter>();
            // The renderer may be missing; then the leaf's material falls back to _akPlaster
            // below.
            var doorR = door.GetComponent<Renderer>();
            Mesh dm = mf.sharedMesh;
            if (!dm.isReadable)
                throw new Exception("the town's door model cannot be read");
            // Maps the door mesh's own space straight into _akS's local space, so every
            // measurement below is in the house's frame; a negative determinant means the combined
            // transform mirrors, which reverses triangle winding.
            Matrix4x4 toS = _akS.worldToLocalMatrix * door.localToWorldMatrix;
            bool flip = toS.determinant < 0f;
            // Along the wall (the door's width), into the room, and up (the
            // door's height).
            var vs = dm.vertices;
            var ns = dm.normals;
            var uvs = dm.uv;
            int[] tris = dm.triangles;
            Vector3[] g = new Vector3[vs.Length];
            for (int k = 0; k < vs.Length; k++)
                g[k] = toS.MultiplyPoint3x4(vs[k]);
            Vector3 into = Vector3.zero;
            float best = 0f;
            // The wall's direction is taken from the largest triangle (a cross product's length is
            // twice the triangle's area), negated when mirrored; only its direction is used.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var nn = Vector3.Cross(g[tris[i + 1]] - g[tris[i]], g[tris[i + 2]] - g[tris[i]]);
                if (flip) nn = -nn;
                if (nn.magnitude > best) { best = nn.magnitude; into = nn; }
            }
            // Dropping y keeps the axes level even if that face tilts, so (along, up, outO) gives
            // each vertex a width, a height and a depth.
            into.y = 0f;
            into.Normalize();
            Vector3 outO = -into;
            Vector3 along = Vector3.Cross(Vector3.up, outO).normalized;
            var d = new Vector3[vs.Length];
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            for (int k = 0; k < vs.Length; k++)
            {
                d[k] = new Vector3(Vector3.Dot(g[k], along), g[k].y, Vector3.Dot(g[k], outO));
                min = Vector3.Min(min, d[k]);
            }
            // After subtracting the minimum, every coordinate is zero or more; AkLeafBox's six
            // limits (x, y and z ranges, low then high) are in this frame.
            for (int k = 0; k < vs.Length; k++)
                d[k] -= min;
            Func<Vector3, bool> inLeaf = a => a.x >= AkLeafBox[0] && a.x <= AkLeafBox[1]
                && a.y >= AkLeafBox[2] && a.y <= AkLeafBox[3]
                && a.z >= AkLeafBox[4] && a.z <= AkLeafBox[5];
            var leafTris = new List<int>();
            var frameTris = new List<int>();
            float lo = float.MaxValue, hi = float.MinValue, lo2 = float.MaxValue, hi2 = float.MinValue;
            float leafArea = 0f;
            // A triangle counts as leaf only if all three corners lie inside the box (limits
            // inclusive); any that straddle it go to the frame. When mirrored, two corners swap so
            // both lists keep the winding they had before the re-axing.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i];
                int b = flip ? tris[i + 2] : tris[i + 1];
                int c = flip ? tris[i + 1] : tris[i + 2];
                if (inLeaf(d[a]) && inLeaf(d[b]) && inLeaf(d[c]))
                {
                    leafTris.Add(a); leafTris.Add(b); leafTris.Add(c);
                    leafArea += Vector3.Cross(d[b] - d[a], d[c] - d[a]).magnitude * 0.5f;
                    foreach (int k in new[] { a, b, c })
                    {
                        lo = Mathf.Min(lo, d[k].x); hi = Mathf.Max(hi, d[k].x);
                        lo2 = Mathf.Min(lo2, d[k].y); hi2 = Mathf.Max(hi2, d[k].y);
                    }
                }
                else
                {
                    frameTris.Add(a); frameTris.Add(b); frameTris.Add(c);
                }
            }
            // Rejects a leaf unlike the measured one: under 60 faces, an area outside 2 to 2.6 m²,
            // or a width more than 8 cm off 1.045 m; a leaf 1.13 m wide fails, since 0.085 > 0.08.
            if (leafTris.Count / 3 < 60 || leafArea < 2f || leafArea > 2.6f || Mathf.Abs(hi - lo - 1.045f) > 0.08f)
                throw new Exception("the town's door's leaf is not where it was measured ("
                    + (leafTris.Count / 3) + " faces, " + leafArea.ToString("F2") + " m2, "
                    + (hi - lo).ToString("F2") + " m wide)");
            // The face's plane, from the leaf's largest face.
            float lineX = 0f;
            // best is reused; lineX becomes the depth of one corner of the largest leaf face,
            // taken as the plane of the door's face.
            best = 0f;
            for (int i = 0; i + 2 < leafTris.Count; i += 3)
            {
                var q = Vector3.Cross(d[leafTris[i + 1]] - d[leafTris[i]], d[leafTris[i + 2]] - d[leafTris[i]]).magnitude;
                if (q > best) { best = q; lineX = d[leafTris[i]].z; }
            }
            // anchor puts the leaf's bottom centre at the origin and its face at z = 0, so every
            // pos() result is relative to the leaf as AkHang hangs it; a leaf spanning x 0.30 to
            // 1.345 ends up spanning -0.5225 to 0.5225.
            var anchor = new Vector3((lo + hi) / 2f, lo2, lineX);
            float leafHalf = (hi - lo) / 2f;
            float leafH = hi2 - lo2;
            Func<int, Vector3> pos = i => d[i] - anchor;
            Func<int, Vector3> nrmOf = i =>
            {
                // Without a full normal array every vertex gets Vector3.back; otherwise the normal
                // goes through the same re-axing as positions, without the shift.
                if (ns == null || ns.Length != vs.Length) return Vector3.back;
                var q = toS.MultiplyVector(ns[i]);
                return new Vector3(Vector3.Dot(q, along), q.y, Vector3.Dot(q, outO)).normalized;
            };
            // A separate material instance built from the door's, or from _akPlaster when there is
            // no renderer or material, shared by every leaf, frame and lining below.
            var leafM = new Material(doorR != null && doorR.sharedMaterial != null ? doorR.sharedMaterial : _akPlaster);
            leafM.name = "cliff home doors (the town's paint)";
            // The door's stone lining, found from the model's own shape.
            AkSurround sur = null;
            string surNote;
            {
                var liningTris = new List<int>();
                var keepTris = new List<int>();
                float bestNrm = 0f;
                Vector2 uv1 = Vector2.zero;
                float bestHie = 0f;
                Vector2 uv2 = Vector2.zero;
                bool uvOk = uvs != null && uvs.Length == vs.Length;
                // Frame faces whose corners all lie no more than 1 cm on the negative side of the
                // face plane are taken as the lining; the rest are kept as stone.
                for (int i = 0; i + 2 < frameTris.Count; i += 3)
                {
                    Vector3 p0 = pos(frameTris[i]), p1 = pos(frameTris[i + 1]), p2 = pos(frameTris[i + 2]);
                    var nn = Vector3.Cross(p1 - p0, p2 - p0).magnitude;
                    bool fromHouse = p0.z >= -0.010f && p1.z >= -0.010f && p2.z >= -0.010f;
                    (fromHouse ? liningTris : keepTris).AddRange(new[] { frameTris[i], frameTris[i + 1], frameTris[i + 2] });
                    // The summed corner normals give the face's rough facing, used only to pick
                    // the stone sample.
                    Vector3 cen = nrmOf(frameTris[i]) + nrmOf(frameTris[i + 1]) + nrmOf(frameTris[i + 2]);
                    if (uvOk && fromHouse && nn > bestNrm)
                    {
                        // The lining's own texture, from its largest face.
                        bestNrm = nn;
                        uv1 = (uvs[frameTris[i]] + uvs[frameTris[i + 1]] + uvs[frameTris[i + 2]]) / 3f;
                    }
                    // The stone sample must face almost straight along -z (normalized z below
                    // -0.90) and lie wholly more than 12 cm on the negative side; the largest such
                    // face gives uv2.
                    if (uvOk && !fromHouse && cen.normalized.z < -0.90f
                        && Mathf.Max(p0.z, Mathf.Max(p1.z, p2.z)) < -0.12f && nn > bestHie)
                    {
                        // The stone's own texture, kept the same way.
                        bestHie = nn;
                        uv2 = (uvs[frameTris[i]] + uvs[frameTris[i + 1]] + uvs[frameTris[i + 2]]) / 3f;
                    }
                }
                try
                {
                    var foundLining = AkStoneOutlines(keepTris, pos);
                    // A shortfall here throws into the catch, as does any failure in
                    // AkStoneOutlines or AkMeasureSurround, leaving sur null so no door gets a
                    // lining.
                    if (liningTris.Count < 3 || foundLining.Count < 6 || !uvOk || bestHie <= 0f)
                        throw new Exception("the frame is not as measured (" + (liningTris.Count / 3)
                            + " lining faces, " + foundLining.Count + " stones)");
                    sur = AkMeasureSurround(foundLining, leafHalf, leafH - leafHalf, 0.5225f, 1.72f, 0.545f);
                    sur.liningUV = uv1;
                    sur.stoneUV = uv2;
                    // Only on success is the lining dropped from the frame mesh; on failure
                    // frameTris still holds every face outside the leaf.
                    frameTris = keepTris;
                    surNote = "the dark lining ("
                        + (liningTris.Count / 3) + " faces) redrawn 3 mm inside the "
                        + foundLining.Count + " stones' inner line (moved in up to "
                        + sur.movedMax.ToString("F3") + " m) and a stone band "
                        + sur.bandMin.ToString("F2") + "-" + sur.bandMax.ToString("F2")
                        + " m wide behind the joints on each face";
                }
                catch (Exception ex)
                {
                    sur = null;
                    surNote = "the door frames left as they were (" + ex.Message + ")";
                }
            }
            // Built after the lining block, so the frame mesh reflects whether the lining was
            // split off.
            var frame = AkMeshOf("cliff home door frame", frameTris, pos, nrmOf, uvs);
            var lf = new List<Vector3>(); var ln = new List<Vector3>();
            var lu = new List<Vector2>(); var lt = new List<int>();
            // The texture nearest the leaf's middle, for its edges.
            var tileUV = Vector2.zero;
            float tileD = float.MaxValue;
            // Front faces: every leaf corner becomes its own unshared vertex in list order. tileUV
            // ends as the UV of the corner nearest the point 45% of leafH up the centre line,
            // measured in x and y only.
            foreach (int j in leafTris)
            {
                lt.Add(lf.Count); lf.Add(pos(j)); ln.Add(nrmOf(j));
                lu.Add(uvs != null && uvs.Length == vs.Length ? uvs[j] : Vector2.zero);
                Vector3 lp = pos(j);
                var lc = new Vector2(lp.x, lp.y - leafH * 0.45f).magnitude;
                if (lc < tileD && uvs != null && uvs.Length == vs.Length) { tileD = lc; tileUV = uvs[j]; }
            }
            // The leaf's flat faces again 4.5 cm behind, facing the other way.
            for (int i = 0; i + 2 < leafTris.Count; i += 3)
            {
                Vector3 p0 = pos(leafTris[i]), p1 = pos(leafTris[i + 1]), p2 = pos(leafTris[i + 2]);
                // Only faces within 1.2 cm of the face plane get a back twin; raised or moulded
                // faces do not. Corners go in a, c, b order, reversing the winding so the copy
                // faces +z.
                if (Mathf.Abs(p0.z) > 0.012f || Mathf.Abs(p1.z) > 0.012f || Mathf.Abs(p2.z) > 0.012f) continue;
                int q = lf.Count;
                foreach (int j in new[] { leafTris[i], leafTris[i + 2], leafTris[i + 1] })
                {
                    Vector3 p = pos(j);
                    lf.Add(new Vector3(p.x, p.y, 0.045f)); ln.Add(Vector3.forward);
                    lu.Add(uvs != null && uvs.Length == vs.Length ? uvs[j] : Vector2.zero);
                }
                lt.Add(q); lt.Add(q + 1); lt.Add(q + 2);
            }
            // The leaf's edges round its arched outline, closing it between its faces.
            float spring = leafH - leafHalf;
            // The outline is an ideal shape rather than traced from the mesh: two bottom corners,
            // the right spring point, eleven arc points 15 degrees apart, and the left spring
            // point, 15 in all, closed by the modulo below.
            var outline = new List<Vector3>
            {
                new Vector3(-leafHalf, 0f, 0f), new Vector3(leafHalf, 0f, 0f), new Vector3(leafHalf, spring, 0f)
            };
            for (int i = 1; i < 12; i++)
            {
                float ang = Mathf.PI * i / 12f;
                outline.Add(new Vector3(leafHalf * Mathf.Cos(ang), spring + leafHalf * Mathf.Sin(ang), 0f));
            }
            outline.Add(new Vector3(-leafHalf, spring, 0f));
            for (int i = 0; i < outline.Count; i++)
            {
                Vector3 e0 = outline[i];
                Vector3 e1 = outline[(i + 1) % outline.Count];
                var depth = new Vector3(0f, 0f, 0.045f);
                // Each edge becomes a quad 4.5 cm deep; its normal lies in the leaf's plane and is
                // turned to point away from a point on the centre line at 60% of spring height, so
                // it faces outward.
                Vector3 en = Vector3.Cross(e1 - e0, Vector3.forward).normalized;
                if (Vector3.Dot(en, (e0 + e1) * 0.5f - new Vector3(0f, spring * 0.6f, 0f)) < 0f)
                    en = -en;
                int k0 = lf.Count;
                lf.Add(e0); lf.Add(e1); lf.Add(e1 + depth); lf.Add(e0 + depth);
                // Every edge vertex takes tileUV, so the edges show a single sample of the
                // texture.
                for (int k = 0; k < 4; k++) { ln.Add(en); lu.Add(tileUV); }
                // The winding is chosen so that the quad's geometric face normal agrees with en.
                if (Vector3.Dot(Vector3.Cross(e1 - e0, e1 + depth - e0), en) > 0f)
                {
                    lt.Add(k0); lt.Add(k0 + 1); lt.Add(k0 + 2);
                    lt.Add(k0); lt.Add(k0 + 2); lt.Add(k0 + 3);
                }
                else
                {
                    lt.Add(k0); lt.Add(k0 + 2); lt.Add(k0 + 1);
                    lt.Add(k0); lt.Add(k0 + 3); lt.Add(k0 + 2);
                }
            }
            // One leaf mesh, shared by every door hung below.
            var leafMesh = new Mesh { name = "cliff home door leaf" };
            leafMesh.SetVertices(lf);
            leafMesh.SetNormals(ln);
            leafMesh.SetUVs(0, lu);
            leafMesh.SetTriangles(lt, 0);
            leafMesh.RecalculateBounds();
            leafMesh.RecalculateTangents();
            {
                // The Tavern's arch, turned onto the front of the cliff home.
                var mfA = arch.GetComponent<MeshFilter>();
                var rendA = arch.GetComponent<Renderer>();
                Mesh ma = mfA.sharedMesh;
                if (!ma.isReadable)
                    throw new Exception("the Tavern's arch model cannot be read");
                // The arch is mapped into _akS space, shifted back by delta, turned -15 degrees
                // about a vertical axis through (AkC0.x, 0, AkC0.y), then moved by AkMove.
                Matrix4x4 toSA = _akS.worldToLocalMatrix * arch.localToWorldMatrix;
                bool flipA = toSA.determinant < 0f;
                var doorRot = Quaternion.Euler(0f, -15f, 0f);
                Vector2 cen = AkC0;
                var centre = new Vector3(cen.x, 0f, cen.y);
                var vsA = ma.vertices;
                var nsA = ma.normals;
                var trisA = ma.triangles;
                var vert = new Vector3[vsA.Length];
                var nrm = new Vector3[vsA.Length];
                for (int k = 0; k < vsA.Length; k++)
                {
                    Vector3 p = toSA.MultiplyPoint3x4(vsA[k]) - delta;
                    vert[k] = doorRot * (p - centre) + centre + AkMove;
                    // Normals are rotated but not moved; with no full normal array each one is up.
                    nrm[k] = nsA == null || nsA.Length != vsA.Length ? Vector3.up : (doorRot * toSA.MultiplyVector(nsA[k])).normalized;
                }
                // When the source transform mirrors, swapping two indices per triangle puts the
                // winding back the right way.
                if (flipA)
                    for (int k = 0; k + 2 < trisA.Length; k += 3)
                    { int t = trisA[k + 1]; trisA[k + 1] = trisA[k + 2]; trisA[k + 2] = t; }
                var oakA = new Mesh { name = "cliff home arch (the Tavern's)" };
                oakA.vertices = vert;
                oakA.normals = nrm;
                oakA.uv = ma.uv;
                oakA.triangles = trisA;
                oakA.RecalculateBounds();
                oakA.RecalculateTangents();
                var rl = new GameObject("front arch (the Tavern's)");
                rl.transform.SetParent(_akS, false);
                rl.AddComponent<MeshFilter>().sharedMesh = oakA;
                rl.AddComponent<MeshRenderer>().sharedMaterial = new Material(rendA != null && rendA.sharedMaterial != null ? rendA.sharedMaterial : leafM) { name = "cliff home arch (the town's paint)" };
                // The arch collides with its own mesh, whereas the leaves get boxes in AkHang.
                var archC = rl.AddComponent<MeshCollider>();
                archC.sharedMesh = oakA;
            }
            // Timber for the stops and the sale board; when FeyWood gives null, _farmTimber is
            // used.
            var frameMat = FeyWood("oak_beam.jpg") ?? _farmTimber;
            var det = new List<string>();
            {
                var fc = new Vector3(0.10f, 0.0f, -0.10f);
                var sSc = new Vector3(AkFrontLeafSx, 1.10f, 1f);
                // The front door has no frame mesh, its leaf scaled AkFrontLeafSx wide and 10%
                // taller, opens 86 degrees, belongs to _akHouse, and with no pivot hinges on the
                // leaf's own edge.
                var gotFr = AkHang(_akS, "front door", V(AkFrontLeafE, AkFloor, AkFrontLeafN), 0f,
                    null, leafMesh, leafM, leafHalf, leafH, sSc, _akHouse, "front door", 86f, default(Vector3));
                // The sale board goes on the hinge (gotFr.parent), so it swings with the leaf; its
                // x uses the scaled half width to sit at the leaf's -x edge.
                if (_akHouse != null && _akHouse.pb != null && MaleficLocked(_akHouse))
                {
                    _akHouse.sign = MaleficSaleBoard(gotFr.parent, _akHouse,
                        new Vector3(-leafHalf * AkFrontLeafSx, 1.55f, -0.035f), Quaternion.identity, frameMat);
                    _akBoards.Add(_akHouse.sign);
                }
                // Each optional part has its own try, so a failure only adds a note to det. The
                // stop goes on the door root, which does not turn, and is sized with the same
                // scale as the leaf.
                try { AkDoorStop(gotFr.parent.parent, "front door's stop", leafHalf * sSc.x,
                        (leafH - leafHalf) * sSc.y, leafHalf * sSc.y, -0.048f, -0.003f, 0.06f, 0f, frameMat);
                    det.Add("the front door's stop"); }
                catch (System.Exception e) { det.Add("no stop at the front: " + e.Message); }
                try { det.Add(AkClickProxy(gotFr, _akHouse, leafHalf, leafH, sSc, "front door")); }
                catch (System.Exception e) { det.Add("no click box at the front: " + e.Message); }
                // The IN door opens -90 degrees, the other way from the front, and fc moves its
                // hinge 10 cm along x and 10 cm along -z; AkFrameHalf and AkBackFrame get the same
                // frame value.
                var far = AkHang(_akS, "back door (IN)", V(AkInE, AkFloor, AkInN), 0f,
                    AkFrameHalf(frame, 0.30999994f, false), leafMesh, leafM, leafHalf, leafH, Vector3.one, null, "door", -90f, fc);
                AkBackFrame(far.parent.parent, frame, leafM, 0.30999994f);
                det.Add(surNote);
                if (sur != null)
                {
                    try { AkDoorSurround(far.parent.parent, sur, leafM, -0.122999884f, 0.31299993f); }
                    catch (System.Exception e) { det.Add("no lining at the IN door: " + e.Message); }
                }
                AkThreshold(_akS, "IN door's floor", 8.2055f, 9.3255005f, -7.75f, -7.39f);
                // The OUT door's place is measured from _akBRT along a line turned 45 degrees.
                var dDoor = _akBRT.localPosition + Quaternion.Euler(0f, 45f, 0f) * V(0f, AkFloor, 5.3050003f);
                // The door out hinges 0.30 m out past its frame, so it opens
                // 90 degrees into the room clear of its jamb.
                var litDr = AkHang(_akS, "far door (OUT)", dDoor, -135f,
                    AkFrameHalf(frame, 0.305f, false), leafMesh, leafM, leafHalf, leafH, Vector3.one, _akHouse, "door", 90f, new Vector3(0.30f, 0, 0.30f));
                AkBackFrame(litDr.parent.parent, frame, leafM, 0.305f);
                det.Add("the door out hinged 0.30 m out past its frame"
                    + " (opens 90 degrees into the room, clear of its jamb)");
                if (sur != null)
                {
                    try { AkDoorSurround(litDr.parent.parent, sur, leafM, -0.003f, 0.308f); }
                    catch (System.Exception e) { det.Add("no lining at the door out: " + e.Message); }
                }
                // This stop uses the unscaled leaf sizes, since the OUT leaf's scale is one.
                try { AkDoorStop(litDr.parent.parent, "door out's stop",
                        leafHalf, leafH - leafHalf, leafHalf, -0.030f, -0.004f, 0.06f, 0f, frameMat);
                    det.Add("the door out's stop"); }
                catch (System.Exception e) { det.Add("no stop at the door out: " + e.Message); }
                try { det.Add(AkClickProxy(litDr, _akHouse, leafHalf, leafH, Vector3.one, "door out")); }
                catch (System.Exception e) { det.Add("no click box at the door out: " + e.Message); }
                // The hall's end door is made only when _akHallDoorX holds a number, and it hangs
                // under _akBRT rather than _akS.
                if (!float.IsNaN(_akHallDoorX))
                {
                    var hallEnd = AkHang(_akBRT, "hall's end door", V(_akHallDoorX, AkFloor, -5f), 180f,
                        AkFrameHalf(frame, 0.30f, false), leafMesh, leafM, leafHalf, leafH, Vector3.one, null, "door", -90f, fc);
                    AkBackFrame(hallEnd.parent.parent, frame, leafM, 0.30f);
                    if (sur != null)
                    {
                        try { AkDoorSurround(hallEnd.parent.parent, sur, leafM, -0.003f, 0.303f); }
                        catch (System.Exception e) { det.Add("no lining at the hall's end door: " + e.Message); }
                    }
                    det.Add("the hall's end door");
                }
            }
            // leafTris.Count / 3 is the model's leaf face count, not the rebuilt leaf's, which
            // also has back and edge faces.
            return "the town's door made into four that open (front, IN, the hall's end, OUT; its leaf "
                + (2f * leafHalf).ToString("F2") + " by " + leafH.ToString("F2") + " m, "
                + (leafTris.Count / 3) + " faces), framed both sides inside, and the Tavern's arch at the front; "
                + string.Join("; ", det.ToArray());
        }

        // A mesh from a triangle list by hand, its own vertices and normals.
        private static Mesh AkMeshOf(string name, List<int> tris, Func<int, Vector3> pos,
            Func<int, Vector3> nrm, Vector2[] uv)
        {
            // map turns each source index into a compact one in order of first use, so corners
            // shared in the source stay shared and the winding is kept; tris 5,9,2,9,5,7 give
            // vertices 5,9,2,7 and triangles 0,1,2,1,0,3.
            var map = new Dictionary<int, int>();
            var vs = new List<Vector3>(); var ns = new List<Vector3>();
            var us = new List<Vector2>(); var ts = new List<int>();
            foreach (int i in tris)
            {
                int v;
                if (!map.TryGetValue(i, out v))
                {
                    v = vs.Count; map[i] = v;
                    // A UV array that is null or too short gives zero UVs.
                    vs.Add(pos(i)); ns.Add(nrm(i)); us.Add(uv != null && i < uv.Length ? uv[i] : Vector2.zero);
                }
                ts.Add(v);
            }
            var m = new Mesh { name = name };
            m.SetVertices(vs); m.SetNormals(ns); m.SetUVs(0, us);
            m.SetTriangles(ts, 0);
            m.RecalculateBounds(); m.RecalculateTangents();
            return m;
        }

        // One door: its frame at (@at, @turn); its leaf hangs off a hinge one
        // leaf's width out and opens to @openDeg. @pivot moves the hinge off
        // the frame's line.
        private Transform AkHang(Transform parent, string name, Vector3 at, float turn,
            Mesh frame, Mesh leaf, Material mat, float halfW, float leafH, Vector3 scale,
            MaleficEstate estate, string what, float openDeg = 86f, Vector3 pivot = default(Vector3))
        {
            // The door root takes the place and turn; the optional frame and the hinge are its
            // children, and the leaf is a child of the hinge.
            var door = new GameObject(name);
            door.transform.SetParent(parent, false);
            door.transform.localPosition = at;
            door.transform.localRotation = Quaternion.Euler(0f, turn, 0f);
            if (frame != null)
            {
                var f = new GameObject("frame");
                f.transform.SetParent(door.transform, false);
                f.AddComponent<MeshFilter>().sharedMesh = frame;
                f.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
            var hinge = new GameObject("hinge");
            hinge.transform.SetParent(door.transform, false);
            // The hinge sits at the leaf's scaled +x edge plus pivot, and the leaf is moved back
            // by the same amount, so a closed leaf's origin lands on the door root; with halfW
            // 0.5225, scale one and pivot (0.30, 0, 0.30), the hinge is at (0.8225, 0, 0.30).
            hinge.transform.localPosition = new Vector3(halfW * scale.x, 0f, 0f) + pivot;
            var lf = new GameObject("leaf");
            lf.transform.SetParent(hinge.transform, false);
            lf.transform.localPosition = new Vector3(-halfW * scale.x, 0f, 0f) - pivot;
            lf.transform.localScale = scale;
            lf.layer = WorldButtonLayer();
            lf.AddComponent<MeshFilter>().sharedMesh = leaf;
            lf.AddComponent<MeshRenderer>().sharedMaterial = mat;
            var col = lf.AddComponent<BoxCollider>();
            // The box spans the leaf's 4.5 cm depth (centre 0.0225) and its full height, in
            // unscaled units because the scale is on the transform; it is square at the top, so it
            // also covers the space beside the arch.
            col.center = new Vector3(0f, leafH * 0.5f, 0.0225f);
            col.size = new Vector3(2f * halfW, leafH, 0.045f);
            // MaleficDoor gets the hinge to turn and the open rotation, openDeg about y.
            var ld = lf.AddComponent<MaleficDoor>();
            ld.hinge = hinge.transform;
            ld.open = Quaternion.Euler(0f, openDeg, 0f);
            ld.estate = estate;
            ld.description = what;
            // Callers reach the hinge through parent and the door root through parent.parent.
            return lf.transform;
        }

        // The zones around the house's floors: the front step, the deck, the
        // summer hall and the yard.
        private void AkMakeZones()
        {
            // Cleared first, so calling this again replaces the zones rather than adding to them.
            _akZones.Clear();
            // The step zone spans AkStep's x range, centred on its midpoint with half its length.
            _akZones.Add(new AkZone { c = V((AkStep[0] + AkStep[1]) * 0.5f, 22.4f, -17.6f),
                yaw = 0f, half = V((AkStep[1] - AkStep[0]) * 0.5f, 3.0f, 1.0f) });
            _akZones.Add(new AkZone { c = V(5.85f, 23.3f, -12.15f), yaw = 0f,
                half = V(4.55f, 3.8f, 4.95f) });
            float hallA = AkHallBearing();
            float hallEnd = AkHallEndZ(0f);
            // The hall zone is centred halfway along the hall from _akHallT on its bearing, and
            // its half length is one metre longer, so it reaches one metre past each end.
            Vector3 ht = _akHallT.localPosition
                + Quaternion.Euler(0f, hallA, 0f) * V(0f, 0f, hallEnd * 0.5f);
            _akZones.Add(new AkZone { c = new Vector3(ht.x, 22f, ht.z), yaw = hallA,
                half = V(1.6999999f, 2.5f, hallEnd * 0.5f + 1f) });
            // The fourth zone sits 1.6 m from _akBRT along a line turned 45 degrees and is turned
            // the same way.
            Vector3 br = _akBRT.localPosition
                + Quaternion.Euler(0f, 45f, 0f) * V(0f, 0f, 1.6f);
            _akZones.Add(new AkZone { c = new Vector3(br.x, 22.2f, br.z), yaw = 45f,
                half = V(5.85f, 2.7f, 6.9f) });
        }

        // Whether a world point lies in one of the zones, grown a little.
        private bool AkInZone(Vector3 world, float grow)
        {
            // Returns false with no _akS, and also when the zone list is empty.
            if (_akS == null) return false;
            Vector3 p = _akS.InverseTransformPoint(world);
            foreach (var z in _akZones)
            {
                // Turning by -yaw brings the point into the zone's own axes; the test is strict,
                // so a zone with half x 4.55 and grow 0.5 holds |x| < 5.05 only.
                Vector3 d = Quaternion.Euler(0f, -z.yaw, 0f) * (p - z.c);
                if (Mathf.Abs(d.x) < z.half.x + grow && Mathf.Abs(d.y) < z.half.y + grow
                    && Mathf.Abs(d.z) < z.half.z + grow) return true;
            }
            return false;
        }
    }
}
