/*
 * Builds clipping regions and door leaves from polygon lists. ChBoxReg, ChRegIn and ChDoorReg
 * return SnReg regions made of planes whose value is positive outside a face. ChMove, ChCopy and
 * ChTakeBox move polygon lists through a matrix or pull polygons out of a box. ChMeshOf and ChShow
 * turn polygon lists into a mesh and then into a scene object. ChHang clips a leaf to an arch and
 * moves it into a hinge frame. It adds a mirrored back face, then attaches a collider and a
 * MaleficDoor.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // Axis-aligned box as six outward planes.
        private static SnReg ChBoxReg(Vector3 lo, Vector3 hi)
        {
            SnReg reg = new SnReg();
            reg.lo = lo;
            reg.hi = hi;
            // Each plane (a,b,c,d) scores a point as a·x+b·y+c·z+d. For lo.x = 1 the first plane
            // gives 1 - x, so x = 0.5 scores 0.5 and lies outside, while x = 2 scores -1 and lies
            // on the inner side.
            reg.pl = new Vector4[]
            {
                new Vector4(-1f, 0f, 0f, lo.x),
                new Vector4(1f, 0f, 0f, -hi.x),
                new Vector4(0f, -1f, 0f, lo.y),
                new Vector4(0f, 1f, 0f, -hi.y),
                new Vector4(0f, 0f, -1f, lo.z),
                new Vector4(0f, 0f, 1f, -hi.z)
            };
            return reg;
        }

        private static SnReg ChRegIn(SnReg r, Matrix4x4 m)
        {
            // Planes transform by the inverse transpose of m, so the point m·p scores against the
            // new plane exactly as p scored against the old one; only the plane array is passed on
            // to ChReg.
            Matrix4x4 planeXf = m.inverse.transpose;
            Vector4[] planes = new Vector4[r.pl.Length];
            for (int i = 0; i < planes.Length; i++)
            {
                planes[i] = planeXf * r.pl[i];
            }
            return ChReg(planes);
        }

        // Region of a doorway: the door outline as roof planes, a floor plane
        // and two faces across the opening.
        private static SnReg ChDoorReg(Vector3 c, Vector3 along, Vector3 thru, float z0, float d0, float d1, float grow = 0.004f)
        {
            // Consecutive entries of these two arrays form the outline's segments, across the
            // opening and in height.
            float[] sx = ChDoorSx;
            float[] sz = ChDoorSz;
            List<Vector4> planes = new List<Vector4>();
            // Offsets across and through the opening are measured from c; height is not, and uses
            // z0 instead.
            float cAlong = Vector3.Dot(c, along);
            float cThru = Vector3.Dot(c, thru);
            for (int s = 0; s + 1 < sx.Length; s++)
            {
                float dx = sx[s + 1] - sx[s];
                float nx = sz[s + 1] - sz[s];
                // The normal (dz, -dx) is perpendicular to the segment. A segment rising straight
                // up, with dx = 0 and dz > 0, gives (1, 0) after normalising.
                float nz = -dx;
                float len = Mathf.Sqrt(nx * nx + nz * nz);
                nx /= len;
                nz /= len;
                // Each segment's start is raised to at least -0.02 before adding z0. Subtracting
                // grow moves every plane outward by grow along its unit normal.
                float w = -(nx * sx[s] + nz * (Mathf.Max(sz[s], -0.02f) + z0)) - grow;
                // Spreads the 2-D plane onto world axes: the across part follows along, the height
                // part lands on z, and subtracting nx·cAlong re-centres the plane on c.
                planes.Add(new Vector4(nx * along.x, nx * along.y, nx * along.z + nz, w - nx * cAlong));
            }
            // Scores positive below z0 - 0.02.
            planes.Add(new Vector4(0f, 0f, -1f, z0 - 0.02f));
            // With t = thru·p - cThru, this plane scores d0 - t and the next scores t - d1. For d0
            // = -0.1 and d1 = 0.2, only t in [-0.1, 0.2] is inside both.
            planes.Add(new Vector4(-thru.x, -thru.y, -thru.z, d0 + cThru));
            planes.Add(new Vector4(thru.x, thru.y, thru.z, -d1 - cThru));
            return ChReg(planes.ToArray());
        }

        private static void ChMove(List<List<SnPv>> polys, Matrix4x4 m)
        {
            // Normals use the inverse transpose so they stay perpendicular under non-uniform
            // scale, and are renormalised afterwards.
            Matrix4x4 normalXf = m.inverse.transpose;
            // Works in place, writing each transformed vertex back into its slot in the caller's
            // lists.
            foreach (List<SnPv> poly in polys)
            {
                for (int i = 0; i < poly.Count; i++)
                {
                    SnPv v = poly[i];
                    v.p = m.MultiplyPoint3x4(v.p);
                    v.n = normalXf.MultiplyVector(v.n).normalized;
                    poly[i] = v;
                }
            }
        }

        private static List<List<SnPv>> ChCopy(List<List<SnPv>> polys, Matrix4x4 m)
        {
            // New outer and inner lists, so ChMove rewrites slots in the copies and the caller's
            // lists keep their entries.
            List<List<SnPv>> copy = new List<List<SnPv>>(polys.Count);
            foreach (List<SnPv> poly in polys)
            {
                copy.Add(new List<SnPv>(poly));
            }
            ChMove(copy, m);
            return copy;
        }

        // Removes and returns every polygon lying wholly inside the box.
        private static List<List<SnPv>> ChTakeBox(List<List<SnPv>> polys, Vector3 lo, Vector3 hi)
        {
            List<List<SnPv>> taken = new List<List<SnPv>>();
            // Walks backward so RemoveAt never shifts an unvisited entry. The result comes back in
            // reverse input order, the bounds are inclusive, and a polygon with no vertices counts
            // as inside.
            for (int i = polys.Count - 1; i >= 0; i--)
            {
                bool inside = true;
                foreach (SnPv v in polys[i])
                {
                    if (v.p.x < lo.x || v.p.x > hi.x || v.p.y < lo.y || v.p.y > hi.y || v.p.z < lo.z || v.p.z > hi.z)
                    {
                        inside = false;
                        break;
                    }
                }
                if (inside)
                {
                    taken.Add(polys[i]);
                    polys.RemoveAt(i);
                }
            }
            return taken;
        }

        private static Mesh ChMeshOf(string name, params List<List<SnPv>>[] lists)
        {
            SnSoup soup = new SnSoup();
            foreach (List<List<SnPv>> list in lists)
            {
                // Null groups are skipped, so callers can pass an absent list.
                if (list != null)
                {
                    soup.AddAll(list);
                }
            }
            return soup.Mesh(name);
        }

        private static GameObject ChShow(Transform parent, string name, Mesh m, Material mat, bool solid)
        {
            GameObject go = new GameObject(name);
            // Passing false keeps the identity local transform, so the object sits at the parent's
            // origin.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            if (solid)
            {
                go.AddComponent<MeshCollider>().sharedMesh = m;
            }
            return go;
        }

        // Cuts an arched door leaf out of the given polygons and hangs it on a hinge.
        private MaleficDoor ChHang(Transform parent, string name, Vector3 at, Vector3 front, List<List<SnPv>> leaf, float yFront, float yBack, float xHigh, bool pull, MaleficEstate estate, string says, bool flip = false, float footUp = 0.008f)
        {
            GameObject hingeGo = new GameObject(name);
            hingeGo.transform.SetParent(parent, false);
            hingeGo.transform.localPosition = at;
            // With parent z as the up hint, the hinge's local y runs up the parent's z axis. Its
            // forward faces away from front, or toward it when flip is set.
            hingeGo.transform.localRotation = Quaternion.LookRotation(flip ? front : -front, Vector3.forward);
            GameObject leafGo = new GameObject("leaf");
            leafGo.transform.SetParent(hingeGo.transform, false);
            leafGo.layer = WorldButtonLayer();
            float depth = yBack - yFront;
            float pivotY = pull ? yFront : yBack;
            float side = flip ? -1f : 1f;
            // toHinge maps x' = xHigh - x, y' = z and z' = side·(y - pivotY). Height becomes
            // hinge-local y, the edge at xHigh lands on the hinge axis, and depth is measured from
            // the pivot face. For example, xHigh = 1.3 and x = 0.1 give x' = 1.2.
            Matrix4x4 toHinge = Matrix4x4.identity;
            toHinge.SetRow(0, new Vector4(-1f, 0f, 0f, xHigh));
            toHinge.SetRow(1, new Vector4(0f, 0f, 1f, 0f));
            toHinge.SetRow(2, new Vector4(0f, side, 0f, -side * pivotY));
            // The arch outline is symmetric about x = 0. Shifting it centres it at xHigh -
            // ChLeafHalf, which toHinge maps to x' = ChLeafHalf, the collider's centre.
            float shift = xHigh - ChLeafHalf;
            // The outline runs up the right jamb from 0.04 to 1.615, over the crown at 2.17 and
            // down the left jamb. It is not closed, so nothing is clipped along the bottom.
            float[] archX = new float[] { 0.6385f, 0.6385f, 0.606f, 0.4325f, 0f, -0.4325f, -0.606f, -0.6385f, -0.6385f };
            float[] archZ = new float[] { 0.04f, 1.615f, 1.82f, 2.063f, 2.17f, 2.063f, 1.82f, 1.615f, 0.04f };
            List<List<SnPv>> kept = new List<List<SnPv>>();
            Vector2 faceUv = Vector2.zero;
            bool haveFace = false;
            float bestArea = 0f;

            // The largest flat front face gives the texture spot for the edges.
            foreach (List<SnPv> poly in leaf)
            {
                // A candidate must face ±y and have every vertex within 0.002 of yFront.
                bool flat = Mathf.Abs(poly[0].n.y) > 0.9f;
                foreach (SnPv v in poly)
                {
                    if (Mathf.Abs(v.p.y - yFront) > 0.002f)
                    {
                        flat = false;
                        break;
                    }
                }
                if (flat)
                {
                    float area = SnArea(poly);
                    if (area > bestArea)
                    {
                        bestArea = area;
                        Vector2 sum = Vector2.zero;
                        foreach (SnPv v in poly)
                        {
                            sum += v.u;
                        }
                        // The chosen spot is the mean uv of that face's vertices.
                        faceUv = sum / (float)poly.Count;
                        haveFace = true;
                    }
                }
            }

            foreach (List<SnPv> poly in leaf)
            {
                List<SnPv> piece = poly;
                // Stops once a piece falls under three vertices. The first segment gives the plane
                // (1.575, 0, 0), which scores 1.575·(x - 0.6385 - shift).
                for (int s = 0; s + 1 < archX.Length && piece.Count >= 3; s++)
                {
                    float dx = archX[s + 1] - archX[s];
                    float nx = archZ[s + 1] - archZ[s];
                    float nz = -dx;
                    piece = SnClip(piece, new Vector4(nx, 0f, nz, -(nx * (archX[s] + shift) + nz * archZ[s])), false);
                }
                if (piece.Count >= 3 && !(SnArea(piece) < 1e-07f))
                {
                    // For at.z = 0.5 and footUp = 0.008, footZ is -0.492, which becomes
                    // hinge-local y. With front level, that puts the foot at parent height 0.008,
                    // plus ChUp when the hinge sits above 2.
                    float footZ = (at.z > 2f ? ChUp : 0f) + footUp - at.z;
                    for (int i = 0; i < piece.Count; i++)
                    {
                        if (piece[i].p.z < 0.12f)
                        {
                            SnPv v = piece[i];
                            v.p.z = footZ;
                            piece[i] = v;
                        }
                    }
                    // Side faces (|n.y| < 0.5) lying within the leaf's depth take faceUv on every
                    // vertex, so they sample a single texture spot.
                    bool edge = Mathf.Abs(piece[0].n.y) < 0.5f;
                    if (edge)
                    {
                        foreach (SnPv v in piece)
                        {
                            if (v.p.y < yFront - 0.002f || v.p.y > yBack + 0.002f)
                            {
                                edge = false;
                                break;
                            }
                        }
                    }
                    if (edge && haveFace)
                    {
                        for (int i = 0; i < piece.Count; i++)
                        {
                            SnPv v = piece[i];
                            v.u = faceUv;
                            piece[i] = v;
                        }
                    }
                    kept.Add(piece);
                }
            }

            List<List<SnPv>> shell = ChCopy(kept, toHinge);
            // The determinant of toHinge equals side, so flip mirrors the geometry and reverses
            // the winding; reversing each polygon restores it.
            if (flip)
            {
                for (int i = 0; i < shell.Count; i++)
                {
                    shell[i].Reverse();
                }
            }
            // With pull the pivot is the front, so frontZ = 0 and backZ = side·depth; otherwise
            // backZ = 0 and frontZ = -side·depth.
            float frontZ = side * (yFront - pivotY);
            float backZ = side * (yBack - pivotY);

            // Mirror the front face onto the back so the leaf shows from both sides.
            List<List<SnPv>> backs = new List<List<SnPv>>();
            foreach (List<SnPv> poly in shell)
            {
                bool onFront = true;
                foreach (SnPv v in poly)
                {
                    if (Mathf.Abs(v.p.z - frontZ) > 0.004f)
                    {
                        onFront = false;
                        break;
                    }
                }
                if (onFront)
                {
                    List<SnPv> back = new List<SnPv>(poly.Count);
                    // Reversed order turns the copy to face the other way. It sits 0.0015 beyond
                    // the back face, away from the front, and its normal (0, 0, side) points the
                    // same way.
                    for (int i = poly.Count - 1; i >= 0; i--)
                    {
                        SnPv v = poly[i];
                        v.p.z = backZ + side * 0.0015f;
                        v.n = new Vector3(0f, 0f, side);
                        back.Add(v);
                    }
                    backs.Add(back);
                }
            }

            Mesh mesh = ChMeshOf("chronos " + name, shell, backs);
            leafGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            leafGo.AddComponent<MeshRenderer>().sharedMaterial = _chPaint;
            BoxCollider box = leafGo.AddComponent<BoxCollider>();
            // Spans hinge-local y from 0.05 to 2.17, the crown height, and x across 1.273 around
            // ChLeafHalf. In z it is centred between the front and back planes.
            box.center = new Vector3(ChLeafHalf, 1.11f, (frontZ + backZ) * 0.5f);
            box.size = new Vector3(1.273f, 2.12f, depth);
            MaleficDoor door = leafGo.AddComponent<MaleficDoor>();
            door.hinge = hingeGo.transform;
            // Yaw about the hinge's local y: +100° for pull and -96° otherwise, with both signs
            // flipped when flip is set.
            door.open = Quaternion.Euler(0f, (pull ? 100f : -96f) * side, 0f);
            door.estate = estate;
            door.description = says;
            return door;
        }
    }
}
