// Stand-in of the Unity engine, written from the plug-in's calls: Mesh, keeping what is put in, with
// bounds, normals and tangents computed as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Color[] cols = new Color[0];
        private Vector4[][] uvs = new Vector4[8][];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds meshBounds;
        private IndexFormat format = IndexFormat.UInt16;
        private bool dynamicHint;
        private int[] allTriangles;

        public Mesh()
        {
            for (int i = 0; i < uvs.Length; i++)
                uvs[i] = new Vector4[0];
        }

        internal override Object CloneObject()
        {
            Mesh copy = (Mesh)base.CloneObject();
            copy.verts = (Vector3[])verts.Clone();
            copy.norms = (Vector3[])norms.Clone();
            copy.tans = (Vector4[])tans.Clone();
            copy.cols = (Color[])cols.Clone();
            copy.uvs = uvs.Select(u => (Vector4[])u.Clone()).ToArray();
            copy.subMeshes = subMeshes.Select(s => (int[])s.Clone()).ToList();
            return copy;
        }

        // Unity reports a bad array and keeps the mesh as it was.
        private static void Fail(string message) => Console.Error.WriteLine(message);

        /// <summary>
        /// Always true in this stub; in Unity a mesh imported without read/write access enabled
        /// reports false here.
        /// </summary>
        public bool isReadable => true;

        // Only a hint to Unity's renderer; the stand-in keeps it.
        public void MarkDynamic()
        {
            dynamicHint = true;
        }

        public IndexFormat indexFormat
        {
            get => format;
            set => format = value;
        }

        public int vertexCount => verts.Length;

        public Bounds bounds
        {
            get => meshBounds;
            set => meshBounds = value;
        }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set => SetVertices(value ?? new Vector3[0]);
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices.ToArray());

        private void SetVertices(Vector3[] v)
        {
            if (format == IndexFormat.UInt16 && v.Length > 65535)
            {
                Fail("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                return;
            }
            int n = v.Length;
            verts = (Vector3[])v.Clone();
            // The other vertex data keep step with the vertex count.
            if (norms.Length > 0)
                Array.Resize(ref norms, n);
            if (tans.Length > 0)
                Array.Resize(ref tans, n);
            if (cols.Length > 0)
                Array.Resize(ref cols, n);
            for (int i = 0; i < uvs.Length; i++)
                if (uvs[i].Length > 0)
                    Array.Resize(ref uvs[i], n);
        }

        private bool Fits(int length, string what)
        {
            if (length == 0 || length == verts.Length)
                return true;
            Fail("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public Vector3[] normals
        {
            get => (Vector3[])norms.Clone();
            set => SetNormals((value ?? new Vector3[0]).ToList());
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            if (Fits(inNormals.Count, "normals"))
                norms = inNormals.ToArray();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])tans.Clone();
            set => SetTangents((value ?? new Vector4[0]).ToList());
        }

        public void SetTangents(List<Vector4> inTangents)
        {
            if (Fits(inTangents.Count, "tangents"))
                tans = inTangents.ToArray();
        }

        public Color[] colors
        {
            get => (Color[])cols.Clone();
            set => SetColors((value ?? new Color[0]).ToList());
        }

        public Color32[] colors32
        {
            get => cols.Select(c => (Color32)c).ToArray();
            set => SetColors((value ?? new Color32[0]).ToList());
        }

        public void SetColors(List<Color> inColors)
        {
            if (Fits(inColors.Count, "colors"))
                cols = inColors.ToArray();
        }

        public void SetColors(List<Color32> inColors)
        {
            if (Fits(inColors.Count, "colors"))
                cols = inColors.Select(c => (Color)c).ToArray();
        }

        public Vector2[] uv
        {
            get => uvs[0].Select(u => new Vector2(u.x, u.y)).ToArray();
            set => SetUVs(0, (value ?? new Vector2[0]).ToList());
        }

        private void SetChannel(int channel, Vector4[] values)
        {
            if (channel < 0 || channel > 7)
                throw new ArgumentException("The uv channel must be from 0 to 7.");
            if (Fits(values.Length, "uv"))
                uvs[channel] = values;
        }

        public void SetUVs(int channel, List<Vector2> uvList) => SetChannel(channel, uvList.Select(u => new Vector4(u.x, u.y, 0f, 0f)).ToArray());
        public void SetUVs(int channel, List<Vector4> uvList) => SetChannel(channel, uvList.ToArray());

        public void GetUVs(int channel, List<Vector2> uvList)
        {
            uvList.Clear();
            uvList.AddRange(uvs[channel].Select(u => new Vector2(u.x, u.y)));
        }

        public void GetUVs(int channel, List<Vector4> uvList)
        {
            uvList.Clear();
            uvList.AddRange(uvs[channel]);
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0)
                    throw new ArgumentException("subMeshCount can't be negative");
                while (subMeshes.Count > value)
                    subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value)
                    subMeshes.Add(new int[0]);
                allTriangles = null;
            }
        }

        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set
            {
                int[] t = value ?? new int[0];
                if (!IndicesFit(t))
                    return;
                subMeshes = new List<int[]> { (int[])t.Clone() };
                allTriangles = null;
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
                throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return (int[])subMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Fail("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (triangles.Length % 3 != 0)
            {
                Fail("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            if (!IndicesFit(triangles))
                return;
            subMeshes[submesh] = (int[])triangles.Clone();
            allTriangles = null;
            if (calculateBounds)
                RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        private bool IndicesFit(int[] t)
        {
            foreach (int i in t)
            {
                if (i < 0 || i >= verts.Length)
                {
                    Fail("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
            }
            return true;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                meshBounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            Bounds b = default;
            b.SetMinMax(lo, hi);
            meshBounds = b;
        }

        // Each vertex takes the area-weighted sum of the faces it is used by.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[verts.Length];
            foreach (int[] s in subMeshes)
            {
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = verts[s[i]], b = verts[s[i + 1]], c = verts[s[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[s[i]] += f;
                    n[s[i + 1]] += f;
                    n[s[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            norms = n;
        }

        // Tangents along the first uv channel's u, with w giving the handedness.
        public void RecalculateTangents()
        {
            int count = verts.Length;
            Vector3[] tan1 = new Vector3[count];
            Vector3[] tan2 = new Vector3[count];
            Vector4[] uv0 = uvs[0];
            if (uv0.Length == count)
            {
                foreach (int[] s in subMeshes)
                {
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int i1 = s[i], i2 = s[i + 1], i3 = s[i + 2];
                        Vector3 e1 = verts[i2] - verts[i1], e2 = verts[i3] - verts[i1];
                        float s1 = uv0[i2].x - uv0[i1].x, s2 = uv0[i3].x - uv0[i1].x;
                        float t1 = uv0[i2].y - uv0[i1].y, t2 = uv0[i3].y - uv0[i1].y;
                        float d = s1 * t2 - s2 * t1;
                        if (Math.Abs(d) < 1e-12f)
                            continue;
                        float r = 1f / d;
                        Vector3 sdir = (e1 * t2 - e2 * t1) * r;
                        Vector3 tdir = (e2 * s1 - e1 * s2) * r;
                        tan1[i1] += sdir;
                        tan1[i2] += sdir;
                        tan1[i3] += sdir;
                        tan2[i1] += tdir;
                        tan2[i2] += tdir;
                        tan2[i3] += tdir;
                    }
                }
            }
            Vector4[] result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < norms.Length ? norms[i] : Vector3.up;
                Vector3 t = tan1[i];
                Vector3 o = (t - n * Vector3.Dot(n, t)).normalized;
                if (o.sqrMagnitude < 0.5f)
                {
                    o = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                }
                float w = Vector3.Dot(Vector3.Cross(n, t), tan2[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(o.x, o.y, o.z, w);
            }
            tans = result;
        }

        // Triangles of every submesh, for the physics queries.
        internal int[] AllIndices() => allTriangles ?? (allTriangles = subMeshes.SelectMany(s => s).ToArray());

        internal Vector3[] RawVertices => verts;
    }
}
