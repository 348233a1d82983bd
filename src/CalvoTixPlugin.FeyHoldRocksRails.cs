/*
 * Keeps walkable floors under the Fey Valley house until the real house exists, and supplies the
 * building helpers used for that house. EnsureFeyHold runs on a throttle. It first parents a level
 * root of box colliders to the island, then lowers the terrain under the house once per
 * TerrainData. FeyHoldOff removes that root. The other members make materials from embedded images
 * or terrain layers, generate rock faces and railings into an Mb, split and re-map HTri triangles
 * against cutting functions, hide planters through temporary cutter boxes, and choose a level
 * axis.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        //  Holds the Fey Valley house's floors until the house itself is built, so a save
        //  made inside it does not drop through before the town loads.
        internal void EnsureFeyHold(bool now)
        {
            // Nothing is needed when the farm setting is off or missing, when the house object
            // already exists, or when the house was tried and a frame object is present.
            if (_farm == null || !_farm.Value || _feyHouseGo != null || (_feyHouseTried && _feyFrame != null))
            {
                return;
            }
            // Both jobs are done: the floors exist and the ground has been lowered for the current
            // terrain data.
            if (_feyHoldGo != null && _feyHoldLow)
            {
                return;
            }
            // A call with now=true runs at most once per frame. Other calls run at most every half
            // second of unscaled time, so a paused game still retries. For example, a call at 10.2
            // s makes the next try wait until 10.7 s.
            if (now)
            {
                if (_feyHoldFrame == Time.frameCount)
                {
                    return;
                }
                _feyHoldFrame = Time.frameCount;
            }
            else
            {
                if (Time.unscaledTime < _feyHoldTry)
                {
                    return;
                }
                _feyHoldTry = Time.unscaledTime + 0.5f;
            }
            // The throttle timestamp is already spent, so a missing island is only retried on the
            // next allowed pass.
            Transform island = FeyIslandObject();
            if (island == null)
            {
                return;
            }
            if (_feyHoldGo == null)
            {
                GameObject root = null;
                try
                {
                    root = new GameObject("Sailwind Farming (Fey Valley house, floors held)");
                    Transform rootT = root.transform;
                    rootT.SetParent(island, false);
                    Vector3 scale = island.lossyScale;
                    // The inverse of the island's world scale lets the children work in world
                    // units. An island scale of 2 gives a root scale of 0.5. Each axis is clamped
                    // to at least 0.001 before dividing so that a zero scale cannot divide by
                    // zero.
                    rootT.localScale = new Vector3(1f / Mathf.Max(0.001f, scale.x), 1f / Mathf.Max(0.001f, scale.y), 1f / Mathf.Max(0.001f, scale.z));
                    // The world rotation is set to identity so that the floors stay level whatever
                    // the island's tilt; only the house yaw turns them.
                    rootT.rotation = Quaternion.identity;
                    rootT.position = island.position;
                    GameObject houseGo = new GameObject("house");
                    Transform house = houseGo.transform;
                    house.SetParent(rootT, false);
                    house.localPosition = new Vector3(FeyHouseC[0], FeyHouseFloor, FeyHouseC[1]);
                    house.localRotation = Quaternion.Euler(0f, FeyHouseYaw, 0f);
                    GameObject wingGo = new GameObject("wing");
                    Transform wing = wingGo.transform;
                    wing.SetParent(house, false);
                    // The wing sits at the TwAt offset inside the house, so the wing boxes below
                    // are given in wing-local coordinates.
                    wing.localPosition = TwAt;
                    wing.localRotation = Quaternion.identity;
                    // These three numbers also appear in FeyGroundRects, so the lowered ground
                    // matches this slab; change both places together.
                    float halfWidth = 3.8f;
                    float zFrom = -6.3f;
                    float zTo = 7.26f;
                    // Each BoxCol takes a min corner and a max corner in its parent's space. The
                    // house gets a slab at floor level, a slab at height 2.8 to 3, and a slab that
                    // reaches from x = TwAt.x-4 over to the wing.
                    BoxCol(house, "held floor", V(-4f, -0.5f, FhZ0), V(4f, 0f, FhZ1));
                    BoxCol(house, "held floor", V(-halfWidth, 2.8f, zFrom), V(halfWidth, 3f, zTo));
                    BoxCol(house, "held floor", V(TwAt.x - 4f, -0.5f, TwAt.z - 6.96f), V(-4f, 0f, FhZ1));
                    // Wing boxes: a thin slab at floor level, a small piece just below it, and
                    // slabs at 3.1 to 3.3 and at 5.5 to 5.7.
                    BoxCol(wing, "held floor", V(-4f, -0.2f, -6.96f), V(4f, 0f, 1f));
                    BoxCol(wing, "held floor", V(-3.19f, -0.5f, 1f), V(-0.46f, -0.21f, 1.94f));
                    BoxCol(wing, "held floor", V(-4f, 3.1f, -6.96f), V(4f, 3.3f, 1f));
                    BoxCol(wing, "held floor", V(-4f, 5.5f, -6.96f), V(4f, 5.7f, 1f));
                    // The fields are set only after every box has been built, so a failure
                    // part-way leaves no half-built state recorded.
                    _feyHoldGo = root;
                    _feyHoldH = house;
                    _feyHoldLow = false;
                    // Because the counter is post-incremented, this note is logged on the first
                    // two builds only.
                    if (_feyHoldSaid++ < 2)
                    {
                        Logger.LogInfo("CalvoTix: Fey Valley's house - its floors held in place until it is built (a save made inside it loads before the town does); they go when the house stands.");
                    }
                }
                catch (Exception ex)
                {
                    if (root != null)
                    {
                        // Destroy takes effect at the end of the frame, so the root is unparented
                        // first to leave the island's hierarchy at once.
                        root.transform.SetParent(null, false);
                        UnityEngine.Object.Destroy(root);
                    }
                    _feyHoldGo = null;
                    _feyHoldH = null;
                    // This counter is shared with the ground-lowering warning below, which caps
                    // the two kinds of warning at four in total.
                    if (_feyHouseNotes++ < 4)
                    {
                        Logger.LogWarning("CalvoTix: holding Fey Valley's house's floors - " + ex.Message);
                    }
                    // _feyHoldGo stays null, so the next allowed pass tries the build again.
                    return;
                }
            }
            if (_feyHoldH == null)
            {
                return;
            }
            // The search includes inactive children, because the terrain may be disabled while the
            // town is still loading.
            Terrain terrain = island.GetComponentInChildren<Terrain>(true);
            if (terrain == null || terrain.terrainData == null)
            {
                return;
            }
            // Ground is lowered once per TerrainData instance. A different instance, for example
            // after a reload, is lowered again, while the same instance only restores the flag.
            if (terrain.terrainData == _feyHoldGround)
            {
                _feyHoldLow = true;
                return;
            }
            try
            {
                // FeyGroundUnderHouse works in the held house transform, using the rectangles and
                // FeyGroundTops. Its returned text is placed directly before "in memory only." in
                // the log line.
                string report = FeyGroundUnderHouse(terrain, _feyHoldH, FeyGroundRects(), FeyGroundTops);
                // These are recorded only on success. A failure leaves _feyHoldLow false, so each
                // later throttled pass tries again.
                _feyHoldGround = terrain.terrainData;
                _feyHoldLow = true;
                Logger.LogInfo("CalvoTix: Fey Valley's house, before it is built - " + report + "in memory only.");
            }
            catch (Exception ex)
            {
                if (_feyHouseNotes++ < 4)
                {
                    Logger.LogWarning("CalvoTix: lowering the ground under Fey Valley's house early - " + ex.Message);
                }
            }
        }

        /// <summary>
        /// _feyHoldGround and _feyHoldLow are left untouched. If the floors are rebuilt later, the
        /// same terrain data is therefore not lowered a second time.
        /// </summary>
        private void FeyHoldOff()
        {
            if (_feyHoldGo != null)
            {
                _feyHoldGo.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(_feyHoldGo);
            }
            _feyHoldGo = null;
            _feyHoldH = null;
        }

        /// <summary>
        /// Each Vector4 is laid out as x from, x to, z from, z to. The values match the held floor
        /// boxes; the connecting slab's outer edges are pulled in by 0.2.
        /// </summary>
        private static Vector4[] FeyGroundRects()
        {
            float halfWidth = 3.8f;
            float zFrom = -6.3f;
            float zTo = 7.26f;
            return new Vector4[]
            {
                new Vector4(-halfWidth, halfWidth, zFrom, zTo),
                new Vector4(TwAt.x - 4f + 0.2f, -halfWidth, TwAt.z - 6.96f + 0.2f, zTo)
            };
        }

        /// <summary>
        /// Materials are cached by file name. A cached material that Unity has destroyed compares
        /// equal to null and is loaded again. Failures are not cached, so each call retries and
        /// warns again.
        /// </summary>
        private Material FeyWood(string file)
        {
            Material mat;
            if (_feyWoods.TryGetValue(file, out mat) && mat != null)
            {
                return mat;
            }
            try
            {
                using (Stream stream = typeof(CalvoTixPlugin).Assembly.GetManifestResourceStream("SailwindFarming." + file))
                {
                    if (stream == null)
                    {
                        Logger.LogWarning("CalvoTix: the wood '" + file + "' is not in the DLL - the old wood is used.");
                        return null;
                    }
                    MemoryStream buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    // The 2x2 size is only a placeholder, because LoadImage replaces the size and
                    // format with those of the image. Passing false keeps the pixels readable, and
                    // mipmaps are enabled to suit the trilinear filtering.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, true) { name = "sailwind farming " + file };
                    if (!ImageConversion.LoadImage(tex, buffer.ToArray(), false))
                    {
                        Logger.LogWarning("CalvoTix: the wood '" + file + "' could not be read - the old wood is used.");
                        return null;
                    }
                    tex.wrapMode = TextureWrapMode.Repeat;
                    tex.filterMode = FilterMode.Trilinear;
                    tex.anisoLevel = 8;
                    AlveLia.TextureLook.Sig<Texture2D>(tex, "jpg|" + file);
                    // The Standard shader is used when _farmSh is not set.
                    mat = Mat(_farmSh != null ? _farmSh : Shader.Find("Standard"), tex);
                    _feyWoods[file] = mat;
                    return mat;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the wood '" + file + "' - " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The first terrain layer whose layer name or texture name contains "rock", in any case,
        /// supplies the texture. If there is none, or the lookup throws, a generated mottled
        /// texture is used. _feyRockFrom records which source was chosen.
        /// </summary>
        private Material FeyRockMat(Terrain terr)
        {
            Texture2D rock = null;
            try
            {
                TerrainLayer[] layers = terr != null && terr.terrainData != null ? terr.terrainData.terrainLayers : null;
                if (layers != null)
                {
                    foreach (TerrainLayer layer in layers)
                    {
                        if (layer != null && layer.diffuseTexture != null && (layer.name + " " + layer.diffuseTexture.name).ToLowerInvariant().Contains("rock"))
                        {
                            rock = layer.diffuseTexture;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            _feyRockFrom = rock != null ? rock.name : "our own grey-brown stone";
            return Mat(_farmSh, rock != null ? rock : Mottled(128, new Color32(150, 136, 118, 255), 14f, 5, 907, 0.03f));
        }

        /// <summary>
        /// A rock face is a grid spread along and up from o and pushed toward inward by layered
        /// noise. Cells are about 0.2 units, with at least 2 per side; len 3 and hgt 0.3 give 15 by
        /// 2 cells. The same seed always gives the same shape.
        /// </summary>
        private static void FeyRock(Mb m, Vector3 o, Vector3 along, Vector3 inward, float len, float hgt, int seed)
        {
            int cols = Mathf.Max(2, Mathf.CeilToInt(len / 0.2f));
            int rows = Mathf.Max(2, Mathf.CeilToInt(hgt / 0.2f));
            Vector3[,] points = new Vector3[cols + 1, rows + 1];
            Vector2[,] uvs = new Vector2[cols + 1, rows + 1];
            Vector3[,] normals;
            for (int x = 0; x <= cols; x++)
            {
                for (int y = 0; y <= rows; y++)
                {
                    float dist = len * x / cols;
                    float height = hgt * y / rows;
                    float wave = Mathf.PerlinNoise(seed + dist * 0.42f, seed * 0.61f);
                    float ripple = Mathf.PerlinNoise(seed * 1.3f + dist * 1.1f, 4.2f + height * 0.25f);
                    // rise goes from 0 at the foot to 1 at the top, or at 0.5 units for low faces.
                    // The weight of wave therefore falls from 0.55 at the foot to 0.2 at the top.
                    float rise = Mathf.Clamp01(height / Mathf.Max(0.5f, hgt));
                    // The skirt bulges out at the foot and fades to nothing 1.4 units up. The
                    // power of 1.6 makes that fade concave.
                    float skirt = Mathf.Pow(Mathf.Clamp01(1f - height / 1.4f), 1.6f) * (0.25f + 0.45f * Mathf.PerlinNoise(seed * 0.7f + dist * 0.5f, 2.9f));
                    float depth = 0.07f + wave * (0.2f + 0.35f * (1f - rise)) + 0.18f * ripple + skirt + FeyBoulders(seed, dist, height, len, hgt)
                        + 0.12f * Mathf.PerlinNoise(seed * 1.7f + dist * 1.7f, height * 1.7f + 3.1f)
                        + 0.05f * Mathf.PerlinNoise(dist * 4.3f + seed, height * 4.3f + 9.7f)
                        + 0.05f * Mathf.Sin(height * 2.7f + 4f * Mathf.PerlinNoise(seed + dist * 0.25f, 5.5f));
                    // topFade is 1 up to 0.35 below the top and 0.1/0.45 at the top. The depth
                    // factor therefore eases from 1 to about 0.49 at the top edge.
                    float topFade = Mathf.Clamp01((hgt - height + 0.1f) / 0.45f);
                    // Only interior vertices are jittered, by up to ±0.06, so the outline of the
                    // face stays on its rectangle.
                    float jitterS = x == 0 || x == cols ? 0f : (Mathf.PerlinNoise(seed + x * 7.31f, y * 3.17f) - 0.5f) * 0.12f;
                    float jitterY = y == 0 || y == rows ? 0f : (Mathf.PerlinNoise(x * 5.13f, seed + y * 9.71f) - 0.5f) * 0.12f;
                    // The depth is clamped to at least 0.01, so no vertex reaches or crosses
                    // behind the base plane.
                    points[x, y] = o + along * (dist + jitterS) + Vector3.up * (height + jitterY) + inward * (Mathf.Max(0.01f, depth) * (0.35f + 0.65f * topFade));
                    // UVs follow distance in world units, so the texture repeats every 3.5 units
                    // whatever the size of the face.
                    uvs[x, y] = new Vector2((dist + jitterS) / 3.5f, (height + jitterY) / 3.5f);
                }
            }
            // Normals come from central differences, which become one-sided at the edges through
            // the clamped indices. A degenerate cross product falls back to inward, and each
            // normal is flipped to point along inward.
            normals = new Vector3[cols + 1, rows + 1];
            for (int x = 0; x <= cols; x++)
            {
                for (int y = 0; y <= rows; y++)
                {
                    Vector3 dS = points[Mathf.Min(cols, x + 1), y] - points[Mathf.Max(0, x - 1), y];
                    Vector3 dY = points[x, Mathf.Min(rows, y + 1)] - points[x, Mathf.Max(0, y - 1)];
                    Vector3 normal = Vector3.Cross(dS, dY);
                    if (normal.sqrMagnitude < 1e-10f)
                    {
                        normal = inward;
                    }
                    normal.Normalize();
                    if (Vector3.Dot(normal, inward) < 0f)
                    {
                        normal = -normal;
                    }
                    normals[x, y] = normal;
                }
            }
            // Each cell is split into two triangles along its (x,y) to (x+1,y+1) diagonal, with
            // the same winding.
            for (int x = 0; x < cols; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    m.TriNUV(points[x, y], points[x + 1, y], points[x + 1, y + 1], normals[x, y], normals[x + 1, y], normals[x + 1, y + 1], uvs[x, y], uvs[x + 1, y], uvs[x + 1, y + 1]);
                    m.TriNUV(points[x, y], points[x + 1, y + 1], points[x, y + 1], normals[x, y], normals[x + 1, y + 1], normals[x, y + 1], uvs[x, y], uvs[x + 1, y + 1], uvs[x, y + 1]);
                }
            }
        }

        /// <summary>
        /// The boulder count is round(len/1.5), with at least 2; len 6 gives 4. Each boulder sits
        /// in its own len/count slot, 0.15 to 0.85 of the way along it, with its centre at 0.1 to
        /// 0.8 of hgt, a radius of 0.75 to 1.55 and a peak of 0.38 to 0.98, for noise values from 0
        /// to 1.
        /// </summary>
        private static float FeyBoulders(int seed, float s, float y, float len, float hgt)
        {
            float bump = 0f;
            int count = Mathf.Max(2, Mathf.RoundToInt(len / 1.5f));
            for (int i = 0; i < count; i++)
            {
                float n1 = Mathf.PerlinNoise(seed * 3.7f + i * 12.9f, 0.37f);
                float n2 = Mathf.PerlinNoise(seed * 1.9f + i * 7.7f, 5.11f);
                float n3 = Mathf.PerlinNoise(seed * 5.3f + i * 3.3f, 9.73f);
                float n4 = Mathf.PerlinNoise(seed * 0.7f + i * 17.1f, 2.29f);
                float centreS = (i + 0.15f + 0.7f * n1) * len / count;
                float centreY = hgt * (0.1f + 0.7f * n2);
                float radius = 0.75f + 0.8f * n3;
                float height = 0.38f + 0.6f * n4;
                // Vertical distance is weighted by 0.55, so each bump reaches about 1.35 radii up
                // and down. Taking the maximum instead of a sum keeps overlapping boulders from
                // stacking.
                float dist = ((s - centreS) * (s - centreS) + (y - centreY) * (y - centreY) * 0.55f) / (radius * radius);
                if (dist < 1f)
                {
                    bump = Mathf.Max(bump, height * Mathf.Sqrt(1f - dist));
                }
            }
            return bump;
        }

        /// <summary>
        /// Posts are at most 1 unit apart horizontally, with at least 2. A run of 2.5 gives
        /// ceil(2.5)+1 = 4 posts, at 0, 1/3, 2/3 and 1. A horizontal run under 0.1 builds nothing,
        /// even for a vertical span.
        /// </summary>
        private static void FeyRail(Transform h, Mb m, Vector3 a, Vector3 b, bool stair = false)
        {
            Vector3 span = b - a;
            float run = new Vector2(span.x, span.z).magnitude;
            if (run < 0.1f)
            {
                return;
            }
            int posts = Mathf.Max(2, Mathf.CeilToInt(run / 1f) + 1);
            for (int i = 0; i < posts; i++)
            {
                Vector3 at = Vector3.Lerp(a, b, (float)i / (float)(posts - 1));
                m.Timber(V(at.x - 0.035f, at.y, at.z - 0.035f), V(at.x + 0.035f, at.y + 1f, at.z + 0.035f));
            }
            // A level rail gets bars at heights 1 and 0.5; a stair rail gets only the top bar.
            foreach (float railHeight in stair ? new float[] { 1f } : new float[] { 1f, 0.5f })
            {
                Vector3 from = a + Vector3.up * railHeight;
                Vector3 to = b + Vector3.up * railHeight;
                Vector3 dir = (to - from).normalized;
                // The bar's half-width of 0.03 is horizontal and square to the rail.
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized * 0.03f;
                // up is square to the rail, so a sloping stair rail keeps its 0.06 by 2×0.035
                // section along the slope. Only the four long faces are built, and the ends stay
                // open.
                Vector3 up = Vector3.Cross(dir, side).normalized * 0.035f;
                m.Face(from - side + up, to - side + up, to + side + up, from + side + up, Vector3.up, dir, side.normalized);
                m.Face(from - side - up, to - side - up, to - side + up, from - side + up, -side.normalized, dir, Vector3.up);
                m.Face(from + side - up, to + side - up, to + side + up, from + side + up, side.normalized, dir, Vector3.up);
                m.Face(from - side - up, to - side - up, to + side - up, from + side - up, Vector3.down, dir, side.normalized);
            }
            // Only level rails get a collider: an axis-aligned box from a to b, padded by 0.04 on
            // each side and 1 unit tall.
            if (!stair)
            {
                Vector3 min = Vector3.Min(a, b) - new Vector3(0.04f, 0f, 0.04f);
                Vector3 max = Vector3.Max(a, b) + new Vector3(0.04f, 1f, 0.04f);
                BoxCol(h, "rail", min, max);
            }
        }

        /// <summary>
        /// UVs are re-projected onto the vertical plane nearest to the triangle: z–y when the
        /// normal leans more along x, otherwise x–y. Dividing by 1.6 repeats the texture every 1.6
        /// units. A normal of (0.9,0,0.1) uses (p.z, p.y)/1.6.
        /// </summary>
        private static HTri FeyPlastered(HTri t)
        {
            bool xPlane = Mathf.Abs(t.n.x) >= Mathf.Abs(t.n.z);
            Func<Vector3, Vector2> project = p => new Vector2(xPlane ? p.z : p.x, p.y) / 1.6f;
            return new HTri
            {
                a = t.a, b = t.b, c = t.c,
                na = t.na, nb = t.nb, nc = t.nc,
                ua = project(t.a), ub = project(t.b), uc = project(t.c),
                n = t.n, area = t.area, part = t.part
            };
        }

        /// <summary>
        /// One Sutherland–Hodgman pass over a closed polygon keeps the side where f ≤ 0, or f ≥ 0
        /// when keepNeg is false. Vertices within 1e-5 of the cut are kept without adding a
        /// crossing. With fCur = -0.2 and fNext = 0.6, the new point is at t = 0.25. An empty input
        /// gives an empty result.
        /// </summary>
        private static List<FeyV> FeyClipF(List<FeyV> poly, Func<Vector3, float> f, bool keepNeg)
        {
            List<FeyV> result = new List<FeyV>(poly.Count + 2);
            for (int i = 0; i < poly.Count; i++)
            {
                FeyV cur = poly[i];
                FeyV next = poly[(i + 1) % poly.Count];
                float fCur = f(cur.p);
                float fNext = f(next.p);
                if (!keepNeg)
                {
                    fCur = -fCur;
                    fNext = -fNext;
                }
                if (fCur <= 1e-05f)
                {
                    result.Add(cur);
                }
                if ((fCur < -1e-05f && fNext > 1e-05f) || (fCur > 1e-05f && fNext < -1e-05f))
                {
                    float t = fCur / (fCur - fNext);
                    result.Add(new FeyV
                    {
                        p = Vector3.LerpUnclamped(cur.p, next.p, t),
                        n = Vector3.LerpUnclamped(cur.n, next.n, t),
                        q = Vector3.LerpUnclamped(cur.q, next.q, t),
                        uv = Vector2.LerpUnclamped(cur.uv, next.uv, t)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// For each cut, the part where the function is positive goes to outside and the rest is
        /// clipped further. Whatever passes every cut goes to inside. The q field of the starting
        /// vertices is left at its default.
        /// </summary>
        private static void FeySplit(HTri t, List<Func<Vector3, float>> keepIf, List<HTri> inside, List<HTri> outside)
        {
            List<FeyV> poly = new List<FeyV>
            {
                new FeyV { p = t.a, n = t.na, uv = t.ua },
                new FeyV { p = t.b, n = t.nb, uv = t.ub },
                new FeyV { p = t.c, n = t.nc, uv = t.uc }
            };
            foreach (Func<Vector3, float> cut in keepIf)
            {
                FeyFan(FeyClipF(poly, cut, false), t, outside);
                poly = FeyClipF(poly, cut, true);
                // Once fewer than three vertices remain, nothing is left to clip, and nothing is
                // added to inside.
                if (poly.Count < 3)
                {
                    return;
                }
            }
            FeyFan(poly, t, inside);
        }

        /// <summary>
        /// The fan from vertex 0 assumes a convex polygon; inputs with fewer than three vertices
        /// add nothing. Slivers under 1e-7 in area are dropped. Each piece keeps the source
        /// triangle's face normal and part, and the interpolated vertex normals are renormalised.
        /// </summary>
        private static void FeyFan(List<FeyV> poly, HTri t, List<HTri> to)
        {
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                FeyV v0 = poly[0];
                FeyV v1 = poly[i];
                FeyV v2 = poly[i + 1];
                float area = Vector3.Cross(v1.p - v0.p, v2.p - v0.p).magnitude * 0.5f;
                if (!(area < 1e-07f))
                {
                    to.Add(new HTri
                    {
                        a = v0.p, b = v1.p, c = v2.p,
                        na = v0.n.normalized, nb = v1.n.normalized, nc = v2.n.normalized,
                        ua = v0.uv, ub = v1.uv, uc = v2.uv,
                        n = t.n, area = area, part = t.part
                    });
                }
            }
        }

        private int FeyHidePlanters(Transform scen, Transform w)
        {
            if (scen == null || w == null)
            {
                return 0;
            }
            // The shared mesh is built once. It has two corner vertices and no triangles, so its
            // bounds are a unit cube and each cutter's scale sets the size of its box.
            if (_feyBox == null)
            {
                _feyBox = new Mesh { name = "sailwind farming unit box" };
                _feyBox.vertices = new Vector3[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) };
                _feyBox.RecalculateBounds();
            }
            List<Transform> cutters = new List<Transform>();
            List<Vector3> spots = new List<Vector3>();
            // At each of the two heights there is one spot at x -4.35 and one per FeyEastWins
            // entry at x 4.35, giving 2×(1+count) cutters in w.
            float[] heights = new float[] { 0.9f, 3.9f };
            for (int i = 0; i < heights.Length; i++)
            {
                float y = heights[i];
                spots.Add(new Vector3(-4.35f, y, -5.39f));
                foreach (float z in FeyEastWins)
                {
                    spots.Add(new Vector3(4.35f, y, z + 0.44f));
                }
            }
            foreach (Vector3 spot in spots)
            {
                GameObject cutter = new GameObject("flower box's plants (to cut)");
                cutter.transform.SetParent(w, false);
                cutter.transform.localPosition = spot;
                cutter.transform.localScale = new Vector3(1.1f, 1.4f, 1.6f);
                cutter.AddComponent<MeshFilter>().sharedMesh = _feyBox;
                cutters.Add(cutter.transform);
            }
            // One more cutter is added in the parent's space at FwHallE, with its long side turned
            // along x.
            if (w.parent != null)
            {
                GameObject hallCutter = new GameObject("flower box's plants (to cut)");
                hallCutter.transform.SetParent(w.parent, false);
                hallCutter.transform.localPosition = new Vector3(FwHallE, 3.95f, 7.76f);
                hallCutter.transform.localScale = new Vector3(1.6f, 1.4f, 1.1f);
                hallCutter.AddComponent<MeshFilter>().sharedMesh = _feyBox;
                cutters.Add(hallCutter.transform);
            }
            int hidden;
            try
            {
                hidden = HideScenery(scen, cutters, _feyCut, new string[] { "planter" });
            }
            finally
            {
                foreach (Transform cutter in cutters)
                {
                    cutter.SetParent(null, false);
                    UnityEngine.Object.Destroy(cutter.gameObject);
                }
            }
            return hidden;
        }

        /// <summary>
        /// From t's right, up and forward axes that are not mostly vertical (|y| ≤ 0.5), each
        /// flattened and taken with both signs, this picks the one closest to toward's horizontal
        /// direction. If all three are steep, forward is returned. If toward is vertical, every dot
        /// product is 0 and the first candidate wins.
        /// </summary>
        private static Vector3 LevelAxis(Transform t, Vector3 toward)
        {
            toward.y = 0f;
            Vector3 best = Vector3.forward;
            float bestDot = -2f;
            foreach (Vector3 axis in new Vector3[] { t.right, t.up, t.forward })
            {
                if (!(Mathf.Abs(axis.y) > 0.5f))
                {
                    Vector3 flat = new Vector3(axis.x, 0f, axis.z).normalized;
                    foreach (float sign in new float[] { 1f, -1f })
                    {
                        float dot = Vector3.Dot(flat * sign, toward.normalized);
                        if (dot > bestDot)
                        {
                            bestDot = dot;
                            best = flat * sign;
                        }
                    }
                }
            }
            return best;
        }
    }
}
