// Stand-in of the game's plain models that the towns, the estates and the things on the ground are
// laid out with, and of the game's mesh combiner over a town's pieces: flat faces (no art), each
// with its normal and its paint, and a town's pieces merged into one mesh under a "_mesh
// combiner" child of the scenery root, whose faces the plug-in's builders read and cut.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class GameWorld
{
    // A plain model being laid out: flat faces, each its own corners with its normal (the way its
    // corners turn). A face is painted one of two ways, as the builders that read it expect: its
    // paint laid a unit a metre over its plane (Face, Tiles, Block), or a whole picture over it
    // (Quad, Box, Rings).
    private sealed class Plain
    {
        private readonly List<Vector3> _v = new List<Vector3>(), _n = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<int> _tris = new List<int>();

        // The corners of a box's six faces, going round each (bit 1: x high, 2: y high, 4: z high).
        private static readonly int[] Sides = { 0, 2, 6, 4, 1, 3, 7, 5, 0, 1, 5, 4, 2, 3, 7, 6, 0, 1, 3, 2, 4, 5, 7, 6 };

        // A face's corners with their normal and paint, in a fan of triangles from the first.
        private Plain Add(Vector3 n, Vector3[] p, Vector2[] uv)
        {
            int b = _v.Count;
            for (int k = 0; k < p.Length; k++)
            {
                _v.Add(p[k]);
                _n.Add(n);
                _uv.Add(uv[k]);
            }
            for (int i = 1; i + 1 < p.Length; i++)
            {
                _tris.Add(b);
                _tris.Add(b + i);
                _tris.Add(b + i + 1);
            }
            return this;
        }

        // A flat face over its corners going round it, turned to face outward.
        public Plain Face(Vector3 outward, params Vector3[] p)
        {
            Vector3 n = Vector3.Cross(p[1] - p[0], p[2] - p[0]).normalized;
            if (Vector3.Dot(n, outward) < 0f)
            {
                Array.Reverse(p);
                n = -n;
            }
            // The paint runs level along the face and up it (along z on a level face).
            Vector3 up = Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up;
            Vector3 along = Vector3.Cross(up, n).normalized;
            Vector2[] uv = new Vector2[p.Length];
            for (int k = 0; k < p.Length; k++)
                uv[k] = new Vector2(Vector3.Dot(p[k], along), Vector3.Dot(p[k], up));
            return Add(n, p, uv);
        }

        // A flat face of four corners going round it, facing the way they turn, a whole picture
        // over it.
        public Plain Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            return Add(Vector3.Cross(b - a, c - a).normalized, new[] { a, b, c, d },
                new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
        }

        // A flat face of four corners (a to b across, on to c and d) laid in rows by cols tiles.
        public void Tiles(Vector3 outward, Vector3 a, Vector3 b, Vector3 c, Vector3 d, int rows, int cols)
        {
            for (int j = 0; j < rows; j++)
                for (int i = 0; i < cols; i++)
                {
                    float u0 = (float)i / cols, u1 = (float)(i + 1) / cols, v0 = (float)j / rows, v1 = (float)(j + 1) / rows;
                    Face(outward, At(a, b, c, d, u0, v0), At(a, b, c, d, u1, v0), At(a, b, c, d, u1, v1), At(a, b, c, d, u0, v1));
                }
        }

        private static Vector3 At(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u, float v)
        {
            return Vector3.Lerp(Vector3.Lerp(a, b, u), Vector3.Lerp(d, c, u), v);
        }

        // A box between its low and high corners, its six faces turned out, painted by the metre,
        // or a whole picture on each face.
        public Plain Block(Vector3 lo, Vector3 hi, bool pictures = false)
        {
            Vector3 mid = (lo + hi) * 0.5f;
            for (int s = 0; s < Sides.Length; s += 4)
            {
                Vector3[] p = new Vector3[4];
                for (int k = 0; k < 4; k++)
                {
                    int c = Sides[s + k];
                    p[k] = new Vector3((c & 1) != 0 ? hi.x : lo.x, (c & 2) != 0 ? hi.y : lo.y, (c & 4) != 0 ? hi.z : lo.z);
                }
                if (!pictures) Face((p[0] + p[2]) * 0.5f - mid, p);
                else if (Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), (p[0] + p[2]) * 0.5f - mid) < 0f) Quad(p[3], p[2], p[1], p[0]);
                else Quad(p[0], p[1], p[2], p[3]);
            }
            return this;
        }

        // A box between two corners, a whole picture on each of its faces.
        public Plain Box(float x0, float y0, float z0, float x1, float y1, float z1)
        {
            return Block(new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), true);
        }

        // A round piece's faces about its own z axis: the bands between rings, each ring a radius
        // and a height (pairs), turned away from the axis, in sides steps round.
        public Plain Rings(int sides, params float[] rings)
        {
            for (int j = 0; j + 3 < rings.Length; j += 2)
                for (int k = 0; k < sides; k++)
                {
                    float a0 = k * 2f * Mathf.PI / sides, a1 = (k + 1) * 2f * Mathf.PI / sides;
                    Vector3 p = Ring(rings[j], rings[j + 1], a0), q = Ring(rings[j], rings[j + 1], a1);
                    Vector3 r = Ring(rings[j + 2], rings[j + 3], a1), s = Ring(rings[j + 2], rings[j + 3], a0);
                    Vector3 out0 = new Vector3(Mathf.Cos((a0 + a1) * 0.5f), Mathf.Sin((a0 + a1) * 0.5f), 0f);
                    if (Vector3.Dot(Vector3.Cross(q - p, r - p), out0) < 0f) Quad(s, r, q, p);
                    else Quad(p, q, r, s);
                }
            return this;
        }

        private static Vector3 Ring(float radius, float z, float a)
        {
            return new Vector3(radius * Mathf.Cos(a), radius * Mathf.Sin(a), z);
        }

        // The model's mesh, its corners as they were laid out.
        public Mesh Mesh(string name)
        {
            return Mesh(name, _v, _n);
        }

        // The model's mesh, its corners taken by toModel from the plan they were laid out in.
        public Mesh Mesh(string name, Matrix4x4 toModel)
        {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            for (int i = 0; i < _v.Count; i++)
            {
                v.Add(toModel.MultiplyPoint3x4(_v[i]));
                n.Add(toModel.MultiplyVector(_n[i]).normalized);
            }
            return Mesh(name, v, n);
        }

        private Mesh Mesh(string name, List<Vector3> v, List<Vector3> n)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, _uv);
            mesh.SetTriangles(_tris, 0);
            return mesh;
        }
    }

    // A thing's own model, drawn in its materials (a town piece's, by the town's merged mesh when
    // it is merged).
    private static Transform Model(Transform piece, Mesh mesh, params Material[] mats)
    {
        piece.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return piece;
    }

    // The game's mesh combiner over a town's pieces: their faces merged, where they stand, into one
    // mesh (the pieces' corners in their order, a submesh for each material) of a child of a
    // "_mesh combiner" in the scenery root, which keeps the list of the pieces it merged; the
    // pieces are drawn by it, no longer by themselves.
    private static void Combined(Transform scen, string name, params Transform[] pieces)
    {
        Transform holder = Child(scen, "_mesh combiner (" + name + ")", Vector3.zero);
        Transform merged = Child(holder, name + " (merged)", Vector3.zero);
        List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<Material> mats = new List<Material>();
        List<List<int>> tris = new List<List<int>>();
        GameObject[] list = new GameObject[pieces.Length];
        for (int i = 0; i < pieces.Length; i++)
        {
            Mesh m = pieces[i].GetComponent<MeshFilter>().sharedMesh;
            Renderer r = pieces[i].GetComponent<Renderer>();
            Material[] own = r.sharedMaterials;
            Matrix4x4 to = merged.worldToLocalMatrix * pieces[i].localToWorldMatrix;
            int b = v.Count;
            Vector3[] mv = m.vertices, mn = m.normals;
            foreach (Vector3 p in mv) v.Add(to.MultiplyPoint3x4(p));
            foreach (Vector3 q in mn) n.Add(to.MultiplyVector(q).normalized);
            uv.AddRange(m.uv);
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int at = mats.IndexOf(own[s]);
                if (at < 0)
                {
                    at = mats.Count;
                    mats.Add(own[s]);
                    tris.Add(new List<int>());
                }
                foreach (int t in m.GetTriangles(s)) tris[at].Add(b + t);
            }
            r.enabled = false;
            list[i] = pieces[i].gameObject;
        }
        Mesh mesh = new Mesh { name = "Combined Mesh (" + name + ")" };
        mesh.SetVertices(v);
        mesh.SetNormals(n);
        mesh.SetUVs(0, uv);
        mesh.subMeshCount = mats.Count;
        for (int s = 0; s < mats.Count; s++) mesh.SetTriangles(tris[s], s);
        merged.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        merged.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
        Serialized(holder.gameObject.AddComponent<MeshCombiner>(), "combinedObjects", list);
    }
}
