/*
 * Copies painted building triangles that lie inside a set of piece meshes into two local-space
 * triangle lists, then carves axis-aligned boxes out of such lists and groups triangles by part
 * id. FeyCopy fills the lists. FeyCut, built on FeyClip, removes a box's interior and reports the
 * area it took, and OnWall builds a triangle filter for it. PartBounds, FeyLeaf and FeyWith find a
 * part by its size and the parts nested inside it, and FeyTake moves those parts out of a list.
 * FeyClone copies a list without part ids.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix;

public partial class CalvoTixPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Fills bigT and wingT with the triangles of paint-material submeshes under scen whose three
    /// vertices share at least one piece box. Triangles touching a box from pieces after the first
    /// go to wingT in w's local space; the rest go to bigT in h's local space.
    /// </summary>
    private static void FeyCopy(Transform scen, List<Transform> pieces, Transform h, Transform w,
                                List<HTri> bigT, List<HTri> wingT, out Material paint)
    {
        paint = null;
        var wrld = new List<Matrix4x4>();
        var bnds = new List<Bounds>();
        int pieceHi = 0; Bounds all = default; bool any = false;
        for (int i = 0; i < pieces.Count; i++)
        {
            foreach (var mf in pieces[i].GetComponentsInChildren<MeshFilter>(true))
            {
                // At most 30 boxes are kept so that each fits one bit of an int mask; further mesh
                // filters are skipped.
                if (mf == null || mf.sharedMesh == null || bnds.Count >= 30) continue;
                var tr = mf.transform;
                var b = mf.sharedMesh.bounds;
                var s = tr.lossyScale;
                // Expand grows the total size, so this pads each side by 0.015 world units.
                // Dividing by the axis scale converts that to local units, and the scale is
                // floored at 0.01. For example, scale 2 gives 0.015 local in total, or 0.0075
                // local per side.
                b.Expand(new Vector3(0.03f / Mathf.Max(0.01f, Mathf.Abs(s.x)),
                                     0.03f / Mathf.Max(0.01f, Mathf.Abs(s.y)),
                                     0.03f / Mathf.Max(0.01f, Mathf.Abs(s.z))));
                // pieceHi marks the box bits that belong to pieces after the first; the bit index
                // is the box's position in bnds before it is added.
                if (i > 0) pieceHi |= 1 << bnds.Count;
                wrld.Add(tr.worldToLocalMatrix);
                bnds.Add(b);
                // The eight world-space corners of each padded box grow one overall bound, so
                // scene vertices far away can be rejected cheaply.
                for (int k = 0; k < 8; k++)
                {
                    var pt = tr.TransformPoint(new Vector3((k & 1) == 0 ? b.min.x : b.max.x,
                                                           (k & 2) == 0 ? b.min.y : b.max.y,
                                                           (k & 4) == 0 ? b.min.z : b.max.z));
                    if (!any) { all = new Bounds(pt, Vector3.zero); any = true; }
                    else all.Encapsulate(pt);
                }
            }
        }
        // If no piece has a mesh, the lists stay untouched and paint stays null.
        if (!any) return;
        // Adds 0.1 of slack per side.
        all.Expand(0.2f);

        var hInv = h.worldToLocalMatrix;
        var wInv = w.worldToLocalMatrix;

        foreach (var mfPro in scen.GetComponentsInChildren<MeshFilter>(true))
        {
            var holder = mfPro.transform.parent;
            // Only meshes whose parent's name starts with this prefix are searched, and unreadable
            // meshes are skipped because their vertices cannot be read.
            if (holder == null || !holder.name.StartsWith("_mesh combiner")) continue;
            var mesh = mfPro.sharedMesh;
            if (mesh == null || !mesh.isReadable) continue;
            var mr = mfPro.GetComponent<Renderer>();
            if (mr == null || !mr.bounds.Intersects(all)) continue;
            var mats = mr.sharedMaterials;
            var verts = mesh.vertices;
            var norms = mesh.normals;
            var uvs = mesh.uv;
            var l2w = mfPro.transform.localToWorldMatrix;
            bool hasN = norms != null && norms.Length == verts.Length;
            bool hasUV = uvs != null && uvs.Length == verts.Length;
            var wp = new Vector3[verts.Length];
            var mask = new int[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var p = l2w.MultiplyPoint3x4(verts[i]);
                wp[i] = p;
                // Vertices outside the overall bound keep mask 0, so any triangle that uses them
                // is dropped later.
                if (!all.Contains(p)) continue;
                int m = 0;
                for (int k = 0; k < bnds.Count; k++)
                    if (bnds[k].Contains(wrld[k].MultiplyPoint3x4(p))) m |= 1 << k;
                mask[i] = m;
            }
            // Submeshes beyond the material count have no material and are skipped.
            for (int s = 0; s < mesh.subMeshCount && s < mats.Length; s++)
            {
                if (mats[s] == null || !mats[s].name.StartsWith("buildings_M_paint")) continue;
                var tris = mesh.GetTriangles(s);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int ia = tris[t], ib = tris[t + 1], ic = tris[t + 2];
                    // A triangle is kept only if all three vertices lie in a common box; for
                    // example, masks 0b011, 0b010 and 0b110 share bit 1.
                    int m = mask[ia] & mask[ib] & mask[ic];
                    if (m == 0) continue;
                    // A triangle shared by a first-piece box and a later-piece box goes to the
                    // wing side.
                    bool wingSide = (m & pieceHi) != 0;
                    var inv = wingSide ? wInv : hInv;
                    // Normals go from mesh space straight to the target space through the combined
                    // matrix; missing normals or UVs fall back to up and zero.
                    var invL = inv * l2w;
                    var o = new HTri
                    {
                        a = inv.MultiplyPoint3x4(wp[ia]),
                        b = inv.MultiplyPoint3x4(wp[ib]),
                        c = inv.MultiplyPoint3x4(wp[ic]),
                        na = hasN ? invL.MultiplyVector(norms[ia]).normalized : Vector3.up,
                        nb = hasN ? invL.MultiplyVector(norms[ib]).normalized : Vector3.up,
                        nc = hasN ? invL.MultiplyVector(norms[ic]).normalized : Vector3.up,
                        ua = hasUV ? uvs[ia] : Vector2.zero,
                        ub = hasUV ? uvs[ib] : Vector2.zero,
                        uc = hasUV ? uvs[ic] : Vector2.zero
                    };
                    var cr = Vector3.Cross(o.b - o.a, o.c - o.a);
                    o.area = cr.magnitude * 0.5f;
                    // Degenerate triangles get an up face normal instead of a normalized near-zero
                    // cross product.
                    o.n = o.area > 1e-8f ? cr.normalized : Vector3.up;
                    (wingSide ? wingT : bigT).Add(o);
                }
                // paint becomes the first matching material, even if that submesh added no
                // triangles.
                if (paint == null) paint = mats[s];
            }
        }
    }

    // clip a convex polygon against one axis-aligned half-space
    private static List<FeyV> FeyClip(List<FeyV> poly, int k, float val, bool keepLess)
    {
        var outp = new List<FeyV>(poly.Count + 2);
        for (int i = 0; i < poly.Count; i++)
        {
            var A = poly[i];
            var B = poly[(i + 1) % poly.Count];
            // dA and dB are signed distances to the plane, negated for the upper side so that a
            // value at or below 1e-5 always means kept. A vertex within the tolerance is kept
            // without adding a crossing, so a point lying on the plane is not duplicated.
            float dA = A.q[k] - val, dB = B.q[k] - val;
            if (!keepLess) { dA = -dA; dB = -dB; }
            if (dA <= 1e-5f) outp.Add(A);
            if ((dA < -1e-5f && dB > 1e-5f) || (dA > 1e-5f && dB < -1e-5f))
            {
                // t is where the edge meets the plane; for example, dA=-1 and dB=3 give t=0.25.
                // Position, normal, box-space point and UV are interpolated together so the new
                // vertex stays consistent.
                float t = dA / (dA - dB);
                outp.Add(new FeyV
                {
                    p = Vector3.LerpUnclamped(A.p, B.p, t),
                    n = Vector3.LerpUnclamped(A.n, B.n, t),
                    q = Vector3.LerpUnclamped(A.q, B.q, t),
                    uv = Vector2.LerpUnclamped(A.uv, B.uv, t)
                });
            }
        }
        return outp;
    }

    // remove the inside of an axis-aligned box from a triangle soup. `f` maps the
    // soup into the box's space; `pick` can restrict the removal to chosen triangles.
    private static List<HTri> FeyCut(List<HTri> tris, Func<Vector3, Vector3> f, Vector3 lo, Vector3 hi,
                                     Func<HTri, bool> pick, out float taken)
    {
        var outp = new List<HTri>(tris.Count + 32);
        taken = 0f;
        foreach (var tri in tris)
        {
            if (pick != null && !pick(tri)) { outp.Add(tri); continue; }
            var pa = f(tri.a); var pb = f(tri.b); var pc = f(tri.c);
            var mn = Vector3.Min(pa, Vector3.Min(pb, pc));
            var mx = Vector3.Max(pa, Vector3.Max(pb, pc));
            // Triangles whose box-space bounds do not pass the box faces by more than 1e-5 pass
            // through as the same object.
            if (mx.x <= lo.x + 1e-5f || mn.x >= hi.x - 1e-5f ||
                mx.y <= lo.y + 1e-5f || mn.y >= hi.y - 1e-5f ||
                mx.z <= lo.z + 1e-5f || mn.z >= hi.z - 1e-5f)
            {
                outp.Add(tri);
                continue;
            }
            var poly = new List<FeyV>
            {
                new FeyV { p = tri.a, n = tri.na, q = pa, uv = tri.ua },
                new FeyV { p = tri.b, n = tri.nb, q = pb, uv = tri.ub },
                new FeyV { p = tri.c, n = tri.nc, q = pc, uv = tri.uc }
            };
            float kept = 0f;
            // Peels the polygon one slab at a time: for each axis, the part below lo and then the
            // part above hi is split off and kept as triangles, and the remainder goes on.
            // Whatever survives all six clips lies inside the box and is dropped. The loop stops
            // early once the remainder has fewer than three vertices.
            for (int k = 0; k < 3 && poly.Count >= 3; k++)
            {
                for (int side = 0; side < 2 && poly.Count >= 3; side++)
                {
                    float val = side == 0 ? lo[k] : hi[k];
                    bool keepLess = side == 0;
                    var part = FeyClip(poly, k, val, keepLess);
                    // Each clipped piece is convex, so a fan from its first vertex triangulates
                    // it. Slivers under 1e-7 area are dropped, and new triangles keep the source
                    // face normal and part.
                    for (int i = 1; i + 1 < part.Count; i++)
                    {
                        var A = part[0]; var B = part[i]; var C = part[i + 1];
                        float a = Vector3.Cross(B.p - A.p, C.p - A.p).magnitude * 0.5f;
                        if (a < 1e-7f) continue;
                        outp.Add(new HTri
                        {
                            a = A.p, b = B.p, c = C.p,
                            na = A.n.normalized, nb = B.n.normalized, nc = C.n.normalized,
                            ua = A.uv, ub = B.uv, uc = C.uv,
                            n = tri.n, area = a, part = tri.part
                        });
                        kept += a;
                    }
                    poly = FeyClip(poly, k, val, !keepLess);
                }
            }
            // taken is the area removed; for example, a triangle of area 2 whose kept pieces sum
            // to 1.5 adds 0.5. The clamp keeps rounding from making it negative.
            taken += Mathf.Max(0f, tri.area - kept);
        }
        return outp;
    }

    /// <summary>
    /// Builds a FeyCut filter that accepts triangles whose face normal points along sign on the
    /// axis within about 18 degrees (a component above 0.95 for a unit normal), and whose vertices
    /// all lie between lo and hi on that axis.
    /// </summary>
    private static Func<HTri, bool> OnWall(int axis, float sign, float lo, float hi)
    {
        return t =>
            t.n[axis] * sign > 0.95f &&
            t.a[axis] >= lo && t.a[axis] <= hi &&
            t.b[axis] >= lo && t.b[axis] <= hi &&
            t.c[axis] >= lo && t.c[axis] <= hi;
    }

    /// <summary>
    /// Builds the bounds of each part id from its triangles' vertices; triangles with a negative
    /// part are left out.
    /// </summary>
    private static Dictionary<int, Bounds> PartBounds(List<HTri> tris)
    {
        var outp = new Dictionary<int, Bounds>();
        foreach (var t in tris)
        {
            if (t.part < 0) continue;
            Bounds bb;
            if (!outp.TryGetValue(t.part, out bb)) bb = new Bounds(t.a, Vector3.zero);
            bb.Encapsulate(t.a);
            bb.Encapsulate(t.b);
            bb.Encapsulate(t.c);
            outp[t.part] = bb;
        }
        return outp;
    }

    /// <summary>
    /// Returns the first part, in dictionary order, whose bounds fall within the fixed size ranges
    /// and whose centre z is within 0.45 of zc, or -1 if none does.
    /// </summary>
    private static int FeyLeaf(Dictionary<int, Bounds> pb, float zc)
    {
        foreach (var kv in pb)
        {
            var b = kv.Value;
            if (b.size.y > 1.9f && b.size.y < 2.35f &&
                b.size.x > 0.95f && b.size.x < 1.55f &&
                b.size.z < 0.4f &&
                Mathf.Abs(b.center.z - zc) < 0.45f)
                return kv.Key;
        }
        return -1;
    }

    /// <summary>
    /// Returns every part whose bounds fit inside the leaf's bounds grown by 0.02 per side in x and
    /// y and by 0.25 per side in z; the leaf itself is included. leaf must be a key, so passing -1
    /// from FeyLeaf would throw.
    /// </summary>
    private static HashSet<int> FeyWith(Dictionary<int, Bounds> pb, int leaf)
    {
        var b = pb[leaf];
        b.Expand(new Vector3(0.04f, 0.04f, 0.5f));
        var outp = new HashSet<int>();
        foreach (var kv in pb)
            if (b.Contains(kv.Value.min) && b.Contains(kv.Value.max)) outp.Add(kv.Key);
        return outp;
    }

    /// <summary>
    /// Copies each triangle's corners, normals, UVs, face normal and area into a new HTri; part is
    /// not copied.
    /// </summary>
    private static List<HTri> FeyClone(List<HTri> tris)
    {
        var outp = new List<HTri>(tris.Count);
        foreach (var t in tris)
            outp.Add(new HTri { a = t.a, b = t.b, c = t.c, na = t.na, nb = t.nb, nc = t.nc,
                                ua = t.ua, ub = t.ub, uc = t.uc, n = t.n, area = t.area });
        return outp;
    }

    /// <summary>
    /// Moves the triangles of the given parts out of tris and returns them in their original order;
    /// tris is changed in place.
    /// </summary>
    private static List<HTri> FeyTake(List<HTri> tris, HashSet<int> parts)
    {
        var got = new List<HTri>();
        foreach (var t in tris) if (parts.Contains(t.part)) got.Add(t);
        tris.RemoveAll(t => parts.Contains(t.part));
        return got;
    }
}
