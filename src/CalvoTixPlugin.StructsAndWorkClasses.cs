/*
 * Plain data structs and small work classes nested in the plugin give its geometry builders state
 * that they capture and pass around as method delegates. Each work object is filled in by the
 * caller first, because its methods read those fields and any delegate fields such as N, NL, F1,
 * roofAt, bank and cy; a delegate left unset fails on first use. The methods either return a
 * derived value (a height, a UV or a rectangle) or append faces and colliders to shared builders
 * and lists. Counters such as bn, off, colliders, cutsMade and tookAll grow with each call, so
 * results depend on call order.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using UnityEngine;
namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        public enum TreeChoice { SideBySide, Removed }
        public enum LanternKind { Lamp, Fire }
        private struct Plot { public string name; public string label; public float[] signs;
            public int crop;
            public bool tree;
            public float[] rect;
            public float[] quad;
            public float[] trees;
            public float[] poly;
            public int size;
            public int side;
            public string stuck;
            public bool bushes;
        }
        private struct Join { public Vector2 a; public Vector2 b; public float y; }
        private class FloorWork
        {
            public float YL;
            public float rise;
            public float ZL;
            public float pitchM;
            public float xR0;
            public float pitchL;
            public int bn;
            public int[] pick;
            public Mb bd;
            public float[] vmin;

            /// <summary>
            /// Height grows linearly with z from ZL, on top of YL + rise: with YL 1, rise 0.2, ZL 0
            /// and pitchM 0.1, z = 3 gives 1.5.
            /// </summary>
            public float RiseAtZ(float z)
            {
                return YL + rise + (z - ZL) * pitchM;
            }

            /// <summary>
            /// Unlike RiseAtZ, YL is not added, and the height grows as x falls below xR0: x = xR0
            /// returns rise itself, and each unit lower adds pitchL.
            /// </summary>
            public float RiseAtX(float x)
            {
                return rise + (xR0 - x) * pitchL;
            }

            /// <summary>
            /// Entries of pick and vmin are used in turn by the running count bn, so with three
            /// picks the fourth board (bn 3) reuses pick[0] and vmin[0].
            /// </summary>
            public void Board(Vector3 lo, Vector3 hi)
            {
                int num = bn % pick.Length;
                // The offset is vmin[num] + ((bn * 0.071f) % 0.18f), because % binds as tightly as
                // *. Each board therefore shifts 0.071 further and wraps at 0.18: board 3 adds
                // 0.213 % 0.18. pick must not be empty, or bn % pick.Length throws, and vmin
                // needs at least as many entries as pick.
                FeyFloorBoard(bd, lo, hi, pick[num], vmin[num] + bn * 0.071f % 0.18f);
                // Advancing after the draw is what moves the next board to the next pick and
                // offset; without it every board would look the same.
                bn++;
            }

            /// <summary>
            /// NL must be assigned before LeftAt is called, and N before At; both add the same Rc.
            /// </summary>
            public System.Func<float, float> NL;
            public float Rc;

            public float LeftAt(float x)
            {
                return NL(x) + Rc;
            }

            public System.Func<float, float> N;

            public float At(float z)
            {
                return N(z) + Rc;
            }
        }
        private struct Line { public string name;
            public int crate; public int single; public int amount;
            public int claimFood;
            public bool field;
            public int clim; public string crateName;
            public string foodName;
            public int days;
            public int fixedCrates;
            public string unit;
            public int fee;
            public bool keeps;
            public bool homeOnly;
        }
        private class ArchUvWork
        {
            /// <summary>
            /// col picks one of eight atlas columns, so col 7 gives u from (7 + 0.04) / 8 = 0.88 up
            /// to (7 + 0.96) / 8 = 0.995.
            /// </summary>
            public int col;
            public float px0;
            public float xb;
            public float off;
            public float py0;

            public Vector2 ArchUv(Vector3 q)
            {
                // u stays inside column col of eight, starting 0.04 in and spreading 0.92
                // across px0..xb. xb must differ from px0. v repeats every 2.4 of height.
                return new Vector2(((float)col + 0.04f + 0.92f * Mathf.Clamp01((q.x - px0) / (xb - px0))) / 8f,
                    (off + q.y - py0) / 2.4f);
            }
        }
        private struct PlSpot { public string why; public string where;
            public bool placed; public Vector3 pos; public Quaternion rot; public int place; }
        private delegate bool PlaceFinder(System.Collections.Generic.HashSet<int> used, out Vector3 pos);
        private struct FortWin { public bool alongX; public float outer; public float inSign;
            public float plane; public float[] o; public string where; public string key; public bool ground; }
        private class PlasterUvWork
        {
            public float z0;
            public ChUv uv;

            public Vector2 PlasterUv(Vector3 p)
            {
                // u mixes height and a 0.3 lean per unit of x, and v counts from z0 with a 0.4
                // shift; p = (1, 6, z0) passes (0.3, 0.4) to ChUvPl.
                return ChUvPl(p.y - 6f + p.x * 0.3f, p.z - z0 + 0.4f);
            }
        }
        private sealed partial class NoticeInk
        {
            public Transform n;
            public Color ink;
            public Font font;

            /// <summary>
            /// Each call adds a new child object under n at fixed local x and z, so only y places
            /// the line and repeated calls stack lines. Font size 64 is scaled by size through
            /// characterSize.
            /// </summary>
            public void Write(string txt, float y, float size)
            {
                GameObject go = new GameObject("ink");
                go.transform.SetParent(n, false);
                go.transform.localPosition = V(-1.12f, y, 3.924f);
                go.transform.localRotation = Quaternion.identity;
                TextMesh text = go.AddComponent<TextMesh>();
                text.text = txt;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.fontSize = 64;
                text.characterSize = size;
                text.color = ink;
                // The font and its material are set only when a font exists; otherwise the
                // TextMesh keeps its defaults.
                if (font != null)
                {
                    text.font = font;
                    go.GetComponent<MeshRenderer>().sharedMaterial = TextMat(font);
                }
            }
        }
        private class CutWork
        {
            public CalvoTixPlugin plugin;
            public int off;

            /// <summary>
            /// An empty list yields null instead of an empty mesh, so callers must check for null;
            /// any mesh that is built is also recorded in the plugin's _snCut list.
            /// </summary>
            public Mesh CutMesh(string name, List<List<SnPv>> polys)
            {
                if (polys.Count == 0)
                {
                    return null;
                }
                SnSoup soup = new SnSoup();
                soup.AddAll(polys);
                Mesh mesh = soup.Mesh(name);
                plugin._snCut.Add(mesh);
                return mesh;
            }

            /// <summary>
            /// off counts only colliders that were enabled, so calling this twice on the same
            /// transform counts it once.
            /// </summary>
            public void DisableCollider(Transform t)
            {
                if (t == null)
                {
                    return;
                }
                MeshCollider collider = t.GetComponent<MeshCollider>();
                if (collider != null && collider.enabled)
                {
                    collider.enabled = false;
                    off++;
                }
            }
        }
        private class StoreRoomWork
        {
            /// <summary>
            /// This counts AddCol calls only; WallColliders goes through the Col delegate, which
            /// raises it only if Col was set to AddCol.
            /// </summary>
            public int colliders;
            public Vector2 stoneUv;
            public Vector4 lining;
            public Func<Vector3, Vector3> F1;
            public Vector3 Z;
            public Mb storeGlass;
            public Mb nOak;
            public List<List<SnPv>> part;
            public ChUv pl;
            public Action<Transform, string, Vector3, Vector3> Col;
            public Transform nT;
            public ChUv uvCache;
            public Func<float, float> liningCache;

            public void AddCol(Transform t, string nm, Vector3 lo, Vector3 hi)
            {
                BoxCol(t, nm, lo, hi);
                colliders++;
            }

            /// <summary>
            /// The point is ignored: every vertex gets the same UV.
            /// </summary>
            public Vector2 StoneUv(Vector3 q)
            {
                return stoneUv;
            }

            /// <summary>
            /// Solves lining.x * x + lining.y * y + lining.w = 0 for y, ignoring lining.z, so
            /// lining.y must not be zero; lining (1, 2, 0, -4) at x = 0 gives 2.
            /// </summary>
            public float LiningAt(float x)
            {
                return -(lining.x * x + lining.w) / lining.y;
            }

            public Vector2 UvSouth(Vector3 p)
            {
                return ChUvS(F1(p));
            }

            public Vector2 UvNorth(Vector3 p)
            {
                return ChUvN(F1(p));
            }

            /// <summary>
            /// The pane is set back depth along into and spans ChStoreWinZ0 to ChStoreWinZ1 on the
            /// Z axis. It is drawn twice with opposite normals so both sides show. Two oak bars
            /// 0.022 thick form a cross: one upright at the centre over the full height, and one
            /// across the full width at mid height.
            /// </summary>
            public void Window(Vector3 c, Vector3 along, Vector3 into, float depth)
            {
                Vector3 foot = c - into * depth;
                float half = ChStoreWinHalf;
                float y0 = ChStoreWinZ0;
                float y1 = ChStoreWinZ1;
                float mid = (y0 + y1) * 0.5f;
                Vector3 p0 = foot - along * half + Z * y0;
                Vector3 p1 = foot + along * half + Z * y0;
                Vector3 p2 = foot + along * half + Z * y1;
                Vector3 p3 = foot - along * half + Z * y1;
                storeGlass.Face(p0, p1, p2, p3, into, along, Z);
                storeGlass.Face(p0, p1, p2, p3, -into, along, Z);
                nOak.Timber(foot - along * 0.011f - into * 0.011f + Z * y0, foot + along * 0.011f + into * 0.011f + Z * y1);
                nOak.Timber(foot - along * half - into * 0.011f + Z * (mid - 0.011f), foot + along * half + into * 0.011f + Z * (mid + 0.011f));
            }

            public void WallAtX(float xw, float ya, float yb)
            {
                // One face sits 0.06 to each side of the wall line with an outward normal, so
                // the wall is 2 * 0.06 thick and its top follows the roof.
                foreach (float s in new float[] { -1f, 1f })
                {
                    float x = xw + s * 0.06f;
                    float top = ChRoofIn(x, ChNLx);
                    ChFace(part, new Vector3(s, 0f, 0f), pl, new Vector3[] { new Vector3(x, ya, ChUp), new Vector3(x, yb, ChUp), new Vector3(x, yb, top), new Vector3(x, ya, top) });
                }
            }

            /// <summary>
            /// Mirrors WallAtX for walls running along x; the roof height is taken at xa and xb, so
            /// the top edge slopes between them.
            /// </summary>
            public void WallAtY(float yw, float xa, float xb)
            {
                foreach (float s in new float[] { -1f, 1f })
                {
                    float y = yw + s * 0.06f;
                    ChFace(part, new Vector3(0f, s, 0f), pl, new Vector3[] { new Vector3(xa, y, ChUp), new Vector3(xb, y, ChUp), new Vector3(xb, y, ChRoofIn(xb, ChNLx)), new Vector3(xa, y, ChRoofIn(xa, ChNLx)) });
                }
            }

            /// <summary>
            /// Sorting a copy leaves the caller's array alone and lets the walk go from ya upward.
            /// Each door leaves a 1.24-wide gap under a lintel box from 4.86 to 5.9. With ya 0, yb
            /// 10 and one door at 4, this gives solid 0 to 3.38, lintel 3.38 to 4.62, then solid
            /// 4.62 to 10.
            /// </summary>
            public void WallColliders(float xw, float ya, float yb, float[] doors)
            {
                float from = ya;
                List<float> sorted = new List<float>(doors);
                sorted.Sort();
                foreach (float door in sorted)
                {
                    Col(nT, "store room wall", new Vector3(xw - 0.06f, from, ChUp), new Vector3(xw + 0.06f, door - 0.62f, 5.9f));
                    Col(nT, "store room wall (over a door)", new Vector3(xw - 0.06f, door - 0.62f, 4.86f), new Vector3(xw + 0.06f, door + 0.62f, 5.9f));
                    from = door + 0.62f;
                }
                Col(nT, "store room wall", new Vector3(xw - 0.06f, from, ChUp), new Vector3(xw + 0.06f, yb, 5.9f));
            }
        }
        private class FeyHouseWork
        {
            public Func<Vector3, Vector3> same;
            public float tookAll;
            public int cutsMade;
            public int roofB;
            public Func<float, float> roofAt;
            public bool firTex;
            public Material firTrim;
            public CalvoTixPlugin plugin;
            public Transform fr;
            public float cx0;
            public float cz0;
            public float cz1;
            public float cx1;
            public Rect cellarDoor;
            public Transform h;
            public float aY0;
            public float aTop;

            /// <summary>
            /// Removed amounts from every cut add into tookAll, and cutsMade counts calls, so both
            /// sum over the object's life.
            /// </summary>
            public List<HTri> Cut(List<HTri> l, Vector3 lo, Vector3 hi, Func<HTri, bool> pick)
            {
                float took;
                List<HTri> kept = FeyCut(l, same, lo, hi, pick, out took);
                tookAll += took;
                cutsMade++;
                return kept;
            }

            /// <summary>
            /// NotRoof and IsRoof split triangles on the single part index roofB, for use as cut
            /// filters.
            /// </summary>
            public bool NotRoof(HTri t)
            {
                return t.part != roofB;
            }

            public bool IsRoof(HTri t)
            {
                return t.part == roofB;
            }

            /// <summary>
            /// Positive when p lies above the roof line lowered by 0.02; TwAt shifts p into the
            /// frame roofAt expects and then shifts the height back.
            /// </summary>
            public float AboveRoof(Vector3 p)
            {
                return p.y - (roofAt(p.x + TwAt.x) - TwAt.y - 0.02f);
            }

            public Mb FloorMb()
            {
                return firTex ? new Mb(1.2f, 2.4f, false) : new Mb(1.6f, true);
            }

            public Mb TrimMb()
            {
                return firTrim != plugin._farmTimber ? new Mb(3.6f, 0.9f, false) : new Mb(1.6f, true);
            }

            /// <summary>
            /// The point (x, 0, z) local to t is moved into fr's local space, and its height is
            /// dropped.
            /// </summary>
            public Vector2 ToFrame(Transform t, float x, float z)
            {
                Vector3 local = fr.InverseTransformPoint(t.TransformPoint(new Vector3(x, 0f, z)));
                return new Vector2(local.x, local.z);
            }

            public float UnderRoof(float x)
            {
                return roofAt(x) - 0.035f;
            }

            /// <summary>
            /// Six windows 0.9 wide take 5.4 of the span, and the rest is split into 7.6 gaps: a
            /// 1.3-gap margin at each end plus five gaps between windows. With s0 0 and s1 13, the
            /// gap is 1 and the windows start at 1.3, 3.2, up to 10.8, ending 1.3 short of s1.
            /// </summary>
            public List<Rect> WindowRects(float s0, float s1)
            {
                List<Rect> rects = new List<Rect>();
                float gap = (s1 - s0 - 5.3999996f) / 7.6f;
                float start = s0 + gap * 1.3f;
                for (int i = 0; i < 6; i++)
                {
                    rects.Add(new Rect(start + i * (0.9f + gap), aY0, 0.9f, aTop - aY0));
                }
                return rects;
            }

            public Vector2 StuccoFront(Vector3 p)
            {
                return plugin.FeyStuccoMap(p.x, p.y);
            }

            public Vector2 StuccoSide(Vector3 p)
            {
                // The same 2.98 shift on z appears in UpperUv.
                return plugin.FeyStuccoMap(p.z + 2.98f, p.y);
            }
        }
        private class BankWork
        {
            public Func<float, float, float, float> bank;
            public FeyHouseWork house;

            /// <summary>
            /// Distances to the four sides of the cx0..cx1, cz0..cz1 rectangle feed bank for edges
            /// and corners, and the cx1 side gets smaller values. The largest term is scaled by
            /// noise between 0.55 and 1.45, plus small noise bumps.
            /// </summary>
            public float BankHeight(float x, float z)
            {
                float w = x - house.cx0;
                float s = z - house.cz0;
                float n = house.cz1 - z;
                float e = house.cx1 - x;
                float edges = Mathf.Max(bank(w, 1.9f, 0.5f), Mathf.Max(bank(s, 1.9f, 0.5f), Mathf.Max(bank(n, 1.9f, 0.5f), bank(e, 0.55f, 0.09f))));
                float nearCorners = Mathf.Max(bank(Mathf.Sqrt(w * w + s * s), 3f, 0.62f), bank(Mathf.Sqrt(w * w + n * n), 3f, 0.62f));
                float farCorners = Mathf.Max(bank(Mathf.Sqrt(e * e + s * s), 1.8f, 0.36f), bank(Mathf.Sqrt(e * e + n * n), 1.8f, 0.36f));
                float height = Mathf.Max(Mathf.Max(edges, nearCorners), farCorners) * (0.55f + 0.9f * Mathf.PerlinNoise(x * 0.83f + 11.3f, z * 0.83f + 4.7f))
                    + (0.04f * Mathf.Clamp01((Mathf.PerlinNoise(x * 0.74f + 31.1f, z * 0.74f + 17.9f) - 0.5f) / 0.22f) + 0.012f * Mathf.PerlinNoise(x * 3.1f, z * 3.1f));
                // cellarDoor's x range is used as a z span widened by 0.25. Inside that span and
                // within 0.9 of the cx1 side, clear is 0, so the bank flattens to -0.02; it rises
                // back to full height 0.7 away.
                float door = Mathf.Max(0f, Mathf.Max(house.cellarDoor.xMin - 0.25f - z, z - house.cellarDoor.xMax - 0.25f));
                float past = Mathf.Max(0f, e - 0.9f);
                float clear = Mathf.Sqrt(door * door + past * past);
                return height * Mathf.Clamp01(clear / 0.7f) - 0.02f;
            }
        }
        private class RoofWork
        {
            public Func<float, float> cy;
            public Mb cp;
            public FeyHouseWork house;

            public void RoofPanel(float xa, float xb, float za, float zb)
            {
                // The corners follow cy at xa and xb, so the panel slopes along x and is flat
                // along z.
                Vector3 a = V(xa, cy(xa), za);
                Vector3 b = V(xa, cy(xa), zb);
                Vector3 c = V(xb, cy(xb), zb);
                Vector3 d = V(xb, cy(xb), za);
                Vector3 normal = Vector3.Cross(b - a, d - a).normalized;
                // The normal is made to point downward whatever the winding of a, b and d.
                if (normal.y > 0f)
                {
                    normal = -normal;
                }
                cp.Face(a, b, c, d, normal, (d - a).normalized, Vector3.forward);
                // A ramp collider 0.2 above the panel's centre line spans the panel's full z
                // width.
                Ramp(house.h, "roof underside", V(xa, cy(xa) + 0.2f, (za + zb) * 0.5f), V(xb, cy(xb) + 0.2f, (za + zb) * 0.5f), Vector3.forward, Mathf.Abs(zb - za), 0.2f);
            }
        }
        private class MapWork
        {
            public float[] k;
            public Func<float, float, Vector2> at;

            /// <summary>
            /// An affine map with six coefficients, so k needs at least six entries; k (0, 1, 0, 0,
            /// 0, 1) returns (s, y) unchanged.
            /// </summary>
            public Vector2 Map(float s, float y)
            {
                return new Vector2(k[0] + k[1] * s + k[2] * y, k[3] + k[4] * s + k[5] * y);
            }

            /// <summary>
            /// The sideways coordinate comes from z on faces whose normal is mostly along x, and
            /// from x otherwise. Face centres below 2.9 measure height from 0, and the rest from 3.
            /// Clamping means p.y 10 on base 3 maps to 0.06 + 3.48 * 0.7 = 2.496.
            /// </summary>
            public Vector2 LowerUv(Vector3 p, Vector3 n, Vector3 c)
            {
                float floor = c.y < 2.9f ? 0f : 3f;
                return at(Mathf.Abs(n.x) >= Mathf.Abs(n.z) ? (p.z - 0.48f) * 0.55f : p.x * 0.7f, 0.06f + Mathf.Clamp(p.y - floor, -0.05f, 3.48f) * 0.7f);
            }

            public Vector2 UpperUv(Vector3 p, Vector3 n, Vector3 c)
            {
                // Three bases, 0, 3.3 and 7.6, are picked from the face centre height.
                float floor = c.y < 3.2f ? 0f : c.y < 5.6f ? 3.3f : 7.6f;
                return at(Mathf.Abs(n.x) >= Mathf.Abs(n.z) ? (p.z + 2.98f) * 0.7f : p.x * 0.7f, 0.06f + Mathf.Clamp(p.y - floor, -0.05f, 3.48f) * 0.7f);
            }
        }
        private class MedianWork
        {
            public Vector2 A;
            public Vector2 outw;
            public Comparison<Vector2> byOut;

            /// <summary>
            /// Sorts the caller's list in place by distance along outw from A, and returns the
            /// upper middle item when the count is even; an empty list throws. The comparer is
            /// created on first use and kept.
            /// </summary>
            public Vector2 Median(List<Vector2> list)
            {
                list.Sort(byOut ?? (byOut = CompareOut));
                return list[list.Count / 2];
            }

            public int CompareOut(Vector2 x, Vector2 y)
            {
                return Vector2.Dot(x - A, outw).CompareTo(Vector2.Dot(y - A, outw));
            }
        }
        private struct AkBox { public Vector3 c; public float yaw; public Vector3 half; public float z0; public Vector4 shape; }
        private struct AkHole { public float s0; public float s1; public float t0; public float t1; public float rise; public bool pointed;
            public float[] ku; public float[] kf; public float[] kuW; public float[] kfW; }
        private struct AkPatch { public Vector2 o; public Vector2 s; public Vector2 t; public float ls; public float lt; }
        private struct AkZone { public Vector3 c; public float yaw; public Vector3 half; }
        private delegate Vector2 ChUv(Vector3 p);
        private struct ChVert { public Vector2 q; public Vector3 w; }
        private struct Entry { public EntryKind kind; public int index; }
        private enum EntryKind { Guide, Plot, Seed, Owned, Tree }
        private struct FeyV { public Vector3 p; public Vector3 n; public Vector3 q; public Vector2 uv; }
        private struct LaneEnd { public int a; public int b; public Vector2 dir; public string name; public bool ground; }
        private struct PathLine { public float[] pts; public bool g; public float half; }
        private struct SnPv { public Vector3 p; public Vector3 n; public Vector2 u; }
    }
}
