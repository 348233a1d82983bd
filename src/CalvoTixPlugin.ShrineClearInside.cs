/*
 * Removes the geometry that lies inside a box-shaped region from combined scene meshes by clipping
 * their triangles in the region's local frame. For each candidate mesh, the method copies the
 * vertex streams into growable lists and clips each triangle against the six face planes in turn.
 * It appends each new edge vertex to all streams at once. The result is written into a cloned
 * mesh, which is assigned to the filter and to matching colliders.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // Cuts away, from every readable mesh under a "_mesh combiner" parent, each part of a triangle that lies
        // inside the square prism [-L, L] x [y0, y1] x [-L, L] in frame's local space. Triangles crossing the
        // prism's faces are clipped and the pieces outside are kept. Cut meshes are replaced by clones (also on
        // their mesh colliders); when made is given, the clone takes the source's place there. Returns the
        // number of triangles that were cut.
        private static int ShClearInside(Transform scen, Transform frame, float L, float y0, float y1,
            List<Mesh> made)
        {
            // World-space box around the prism, started at its centre with zero size and grown
            // over all eight corners. It is used only to skip renderers that cannot reach the
            // prism, so a rotated frame gives a looser box that still covers it.
            Bounds prism = new Bounds(frame.TransformPoint(new Vector3(0f, (y0 + y1) * 0.5f, 0f)), Vector3.zero);
            for (int i = 0; i < 8; i++)
                prism.Encapsulate(frame.TransformPoint(new Vector3(
                    (i & 1) == 0 ? -L : L, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? -L : L)));
            // Each function is zero or positive on the prism's side of one face and negative
            // beyond it, so a point is inside the prism only when all six are zero or positive.
            List<Func<Vector3, float>> side = new List<Func<Vector3, float>>
            {
                p => L - p.x, p => p.x + L, p => L - p.z, p => p.z + L, p => p.y - y0, p => y1 - p.y
            };
            int removed = 0;
            foreach (MeshFilter mf in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                Transform parent = mf.transform.parent;
                if (parent == null || !parent.name.StartsWith("_mesh combiner")) continue;
                Mesh src = mf.sharedMesh;
                if (src == null || !src.isReadable) continue;
                Renderer rend = mf.GetComponent<Renderer>();
                if (rend != null && !rend.bounds.Intersects(prism)) continue;
                // Maps mesh-local points into frame space. f holds these frame-space copies for
                // every plane test, while pos keeps mesh-space positions for output, so both lists
                // must grow in step.
                Matrix4x4 toFrame = frame.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                List<Vector3> pos = new List<Vector3>(src.vertices);
                int vertexCount = pos.Count;
                List<Vector3> f = new List<Vector3>(vertexCount);
                foreach (Vector3 p in pos) f.Add(toFrame.MultiplyPoint3x4(p));
                List<Vector3> nor = new List<Vector3>(src.normals);
                List<Vector4> tan = new List<Vector4>(src.tangents);
                List<Color> col = new List<Color>(src.colors);
                List<List<Vector2>> uvs = new List<List<Vector2>>();
                for (int u = 0; u < 4; u++) { var l = new List<Vector2>(); src.GetUVs(u, l); uvs.Add(l); }
                // A stream is interpolated and written back only when it has one entry per vertex.
                // Shorter or empty streams are left out of the new mesh.
                bool hasN = nor.Count == vertexCount, hasT = tan.Count == vertexCount,
                     hasC = col.Count == vertexCount;
                // Appends a vertex at fraction t from a to b on every stream and returns its
                // index. A UV channel grows only while it still matches the vertex count, which is
                // why it is compared with pos.Count - 1 after pos has grown.
                Func<int, int, float, int> cross = (a, b, t) =>
                {
                    pos.Add(Vector3.Lerp(pos[a], pos[b], t));
                    f.Add(Vector3.Lerp(f[a], f[b], t));
                    if (hasN) nor.Add(Vector3.Lerp(nor[a], nor[b], t).normalized);
                    if (hasT) tan.Add(Vector4.Lerp(tan[a], tan[b], t));
                    if (hasC) col.Add(Color.Lerp(col[a], col[b], t));
                    foreach (List<Vector2> l in uvs)
                        if (l.Count == pos.Count - 1) l.Add(Vector2.Lerp(l[a], l[b], t));
                    return pos.Count - 1;
                };
                int line = 0;
                List<List<int>> subs = new List<List<int>>();
                for (int m = 0; m < src.subMeshCount; m++)
                {
                    int[] tris = src.GetTriangles(m);
                    List<int> kept = new List<int>(tris.Length + 64);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                        bool off = false;
                        foreach (Func<Vector3, float> s in side)
                            if (s(f[i0]) < 0f && s(f[i1]) < 0f && s(f[i2]) < 0f) { off = true; break; }
                        if (off) { kept.Add(i0); kept.Add(i1); kept.Add(i2); continue; }
                        List<int> cur = new List<int> { i0, i1, i2 };
                        foreach (Func<Vector3, float> s in side)
                        {
                            List<int> outside = new List<int>(), inside = new List<int>();
                            for (int i = 0; i < cur.Count; i++)
                            {
                                int a = cur[i], b = cur[(i + 1) % cur.Count];
                                float da = s(f[a]), db = s(f[b]);
                                // Points with da >= 0 form the polygon that later faces still
                                // clip. Points beyond this face go to inside, which is kept as
                                // output.
                                if (da >= 0f) outside.Add(a); else inside.Add(a);
                                if ((da >= 0f) != (db >= 0f))
                                {
                                    // t is where s crosses zero along the edge. For da = 2 and db
                                    // = -1, t = 2 / 3, which puts the new point on the face plane.
                                    int x = cross(a, b, da / (da - db));
                                    outside.Add(x);
                                    inside.Add(x);
                                }
                            }
                            // Clipping a convex polygon by a plane leaves a convex polygon in the
                            // same vertex order, so a fan from its first point keeps the original
                            // winding.
                            if (inside.Count >= 3)
                                for (int i = 1; i + 1 < inside.Count; i++)
                                { kept.Add(inside[0]); kept.Add(inside[i]); kept.Add(inside[i + 1]); }
                            // Whatever remains after all six faces lies inside the prism and is
                            // dropped. Fewer than three points means nothing is left to clip.
                            cur = outside;
                            if (cur.Count < 3) break;
                        }
                        // Counts every triangle that reached the clipping loop, whether or not any
                        // part of it lay inside.
                        line++;
                    }
                    subs.Add(kept);
                }
                // The mesh is left untouched when every triangle was wholly beyond some face.
                if (line == 0) continue;
                Mesh m2 = UnityEngine.Object.Instantiate(src);
                m2.name = (string.IsNullOrEmpty(src.name) ? parent.name : src.name) + " (Fire Fish shrine inside)";
                // More than 65000 vertices needs 32-bit indices; otherwise the clone keeps the
                // source's index format.
                if (pos.Count > 65000) m2.indexFormat = IndexFormat.UInt32;
                m2.SetVertices(pos);
                if (hasN) m2.SetNormals(nor);
                if (hasT) m2.SetTangents(tan);
                if (hasC) m2.SetColors(col);
                for (int u = 0; u < 4; u++)
                    if (uvs[u].Count == pos.Count) m2.SetUVs(u, uvs[u]);
                for (int m = 0; m < subs.Count; m++)
                    m2.SetTriangles(subs[m], m);
                m2.RecalculateBounds();
                mf.sharedMesh = m2;
                removed += line;
                if (made != null)
                {
                    // Only a source already listed in made is destroyed. Other source meshes are
                    // swapped out on this filter but left intact.
                    if (made.Remove(src)) UnityEngine.Object.Destroy(src);
                    made.Add(m2);
                }
                // Only colliders on the filter's own object that used the source mesh are switched
                // to the clone.
                foreach (MeshCollider mc in mf.GetComponents<MeshCollider>())
                    if (mc.sharedMesh == src) mc.sharedMesh = m2;
            }
            return removed;
        }
    }
}
