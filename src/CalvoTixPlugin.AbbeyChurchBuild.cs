/*
 * Paints grass and path weights into the terrain's alphamap around the abbey site, builds the
 * abbey church from an asset bundle and places a dock. Every position is given as east/north
 * metres in the local space of `_abFrame`, so that transform must be set before any of these
 * methods run. Each paint method copies the alphamap window it edits and adds the copy to
 * `_abWasA`, keyed by the window's column/row origin. `AbPathLoad` builds the path grids
 * `_abPathHard` and `_abPathSoft` once; `AbPathAt`, `AbPathNear` and `AbbeyPath` read them. The
 * church build reads its part list from the bundle, gives each part a cached material and makes
 * `R_`/`S_` parts solid.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;
namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Finds the alphamap cells in the site rectangle and raises the grass layer where the
        /// grass map, height, slope and noise allow. Returns a text summary, or a reason when
        /// nothing was painted. Frame bounds become cell indices through (frame + bound − terrain)
        /// / cellSize. For example, with the terrain at x 0, the frame at x 100, a size of 1000 and
        /// R 512, dx is about 1.953 and eLo gives floor(788 / 1.953) = 403.
        /// </summary>
        private string AbbeyGrass(Terrain terr)
        {
            TerrainData td = terr.terrainData;
            int li = LayerNamed(td, "Grass Leaves", "Grass Leaves Med");
            if (li < 0) return "the ground has no 'Grass Leaves' paint: no grass.";
            Vector3 tp = terr.transform.position, sz = td.size, fo = _abFrame.position;
            int L = td.alphamapLayers, R = td.alphamapResolution;
            float dx = sz.x / R, dz = sz.z / R, yoff = tp.y - fo.y;
            float eLo = 688f, eHi = 792f, nLo = 712f, nHi = AbGrassN1;
            int c0 = Mathf.Clamp(Mathf.FloorToInt((fo.x + eLo - tp.x) / dx), 0, R - 1);
            int c1 = Mathf.Clamp(Mathf.CeilToInt((fo.x + eHi - tp.x) / dx), 0, R - 1);
            int r0 = Mathf.Clamp(Mathf.FloorToInt((fo.z + nLo - tp.z) / dz), 0, R - 1);
            int r1 = Mathf.Clamp(Mathf.CeilToInt((fo.z + nHi - tp.z) / dz), 0, R - 1);
            int cc = c1 - c0 + 1, cr = r1 - r0 + 1;
            // If clamping collapses the window to fewer than two columns or two rows, the
            // rectangle lies off this terrain.
            if (cc < 2 || cr < 2) return "the church's site is not on this ground.";
            float[,,] win = td.GetAlphamaps(c0, r0, cc, cr);
            // The untouched copy lets the original weights be put back later through `_abWasA`.
            float[,,] before = (float[,,])win.Clone();
            int painted = 0, full = 0;
            for (int r = 0; r < cr; r++)
            {
                for (int c = 0; c < cc; c++)
                {
                    // gu and gv are the cell centre in 0..1 terrain coordinates, which the height
                    // and steepness queries expect. e and n are the same point in frame metres.
                    float gu = (c0 + c + 0.5f) / R, gv = (r0 + r + 0.5f) / R;
                    float e = tp.x + gu * sz.x - fo.x, n = tp.z + gv * sz.z - fo.z;
                    // Maps the grass map value from 0.15..0.7 onto 0..1. For example, 0.425 gives
                    // 0.5, and anything at 0.15 or below is skipped.
                    float s = Mathf.Clamp01((AbGrassAt(e, n) - 0.15f) / (0.7f - 0.15f));
                    if (s <= 0f) continue;
                    float h = td.GetInterpolatedHeight(gu, gv) + yoff;
                    // Height fade: the factor is 0.5 at exactly AbGrassLow, 1 at AbGrassLow +
                    // AbGrassFadeH/2, and 0 at AbGrassLow − AbGrassFadeH/2.
                    s *= Mathf.Clamp01((h - AbGrassLow) / AbGrassFadeH + 0.5f);
                    if (s <= 0f) continue;
                    // Slope fade: full strength up to AbGrassSlope degrees, falling to zero at
                    // AbGrassSlope + AbGrassSlopeFade.
                    s *= 1f - Mathf.Clamp01((td.GetSteepness(gu, gv) - AbGrassSlope) / AbGrassSlopeFade);
                    if (s <= 0f) continue;
                    // Smoothstep eases both ends: 0.5 stays 0.5, while 0.25 becomes 0.156.
                    s = s * s * (3f - s * 2f);
                    // Perlin noise scales the weight by about 0.82 to 1, so the grass cover looks
                    // uneven.
                    s *= 0.82f + 0.18f * Mathf.PerlinNoise(e * 0.11f + 31.7f, n * 0.11f + 5.3f);
                    if (s <= 0.02f) continue;
                    // Grass is only ever raised: a cell that already holds at least s keeps its
                    // weight.
                    float cur = win[r, c, li]; if (cur >= s) continue;
                    // Scales the other layers so the weights still sum to 1. For example, with cur
                    // 0.2 and s 0.6 the others sum to 0.8, so k = 0.4/0.8 = 0.5. They become 0.4,
                    // and 0.4 + 0.6 = 1. The guard avoids dividing by a near-zero remainder.
                    float rest = 1f - cur, k = rest > 0.0001f ? (1f - s) / rest : 0f;
                    for (int l = 0; l < L; l++) if (l != li) win[r, c, l] *= k;
                    win[r, c, li] = s; painted++;
                    if (s > 0.8f) full++;
                }
            }
            // The whole window is written back, including the cells that were skipped.
            td.SetAlphamaps(c0, r0, win);
            _abWasA.Add(new KeyValuePair<Vector2Int, float[,,]>(new Vector2Int(c0, r0), before));
            return "painted the ground's own '" + td.terrainLayers[li].name + "' where Hal's corrected map is green, on its gentle ground (" + AbGrassSlope.ToString("F0") + " degrees or less) from " + AbGrassLow.ToString("F1")
                + " m over the sea (E " + eLo.ToString("F0") + "-" + eHi.ToString("F0") + ", N " + nLo.ToString("F0") + "-" + nHi.ToString("F0") + "): " + painted + " paint cell(s) of " + dx.ToString("F2") + " m, " + full + " of them full grass. In memory only.";
        }
        /// <summary>
        /// Blends the path layer over the drawn path shape with a soft edge, after removing grass
        /// detail on it. Unlike `AbbeyGrass`, it scales the terrain size by the transform's lossy
        /// scale and works out cell centres directly from the cell index.
        /// </summary>
        private string AbbeyPath(Terrain terr)
        {
            TerrainData td = terr.terrainData;
            int li = LayerNamed(td, "Sand Path", "Dirt", "Sand Cracked");
            if (li < 0) return "the ground has no path paint: no path is drawn.";
            AbPathLoad();
            // These bounds match the path grid exactly: 185 columns × 0.5 m = 92.5 m, and 209 rows
            // × 0.5 m = 104.5 m.
            float x0 = 699.5f, x1 = x0 + 92.5f, n1 = 846f, n0 = n1 - 104.5f;
            int grass = 0;
            // Clears detail in the bounds plus a 1 m margin wherever the path value exceeds 0.12.
            // Any failure leaves the tuft count at 0 and painting continues.
            try { grass = AbClearDetail(terr, x0 - 1f, x1 + 1f, n0 - 1f, n1 + 1f, (e, n) => AbPathAt(e, n) > 0.12f); } catch (Exception) { }
            Vector3 tp = terr.transform.position, size = Vector3.Scale(td.size, terr.transform.lossyScale), fo = _abFrame.position;
            int L = td.alphamapLayers, R = td.alphamapResolution;
            float dx = size.x / R, dz = size.z / R;
            int c0 = Mathf.Clamp(Mathf.FloorToInt((fo.x + x0 - 1f - tp.x) / dx), 0, R - 1), c1 = Mathf.Clamp(Mathf.CeilToInt((fo.x + x1 + 1f - tp.x) / dx), 0, R - 1);
            int r0 = Mathf.Clamp(Mathf.FloorToInt((fo.z + n0 - 1f - tp.z) / dz), 0, R - 1), r1 = Mathf.Clamp(Mathf.CeilToInt((fo.z + n1 + 1f - tp.z) / dz), 0, R - 1);
            int cc = c1 - c0 + 1, cr = r1 - r0 + 1;
            if (cc < 2 || cr < 2) return "the paths' place is not on this ground.";
            float[,,] win = td.GetAlphamaps(c0, r0, cc, cr);
            float[,,] before = (float[,,])win.Clone();
            int painted = 0;
            for (int r = 0; r < cr; r++)
            {
                for (int c = 0; c < cc; c++)
                {
                    float e = tp.x + (c0 + c + 0.5f) * dx - fo.x, n = tp.z + (r0 + r + 0.5f) * dz - fo.z;
                    // Maps the path value from 0.10..0.70 onto 0..1. Cells that end up at 0.02 or
                    // less are left alone.
                    float s = Mathf.Clamp01((AbPathAt(e, n) - 0.10f) / (0.70f - 0.10f));
                    if (s <= 0.02f) continue;
                    // After the smoothstep the weight is capped at 0.85, so some of the ground's
                    // earlier paint always shows through.
                    s = s * s * (3f - s * 2f) * 0.85f;
                    // Only the multiply is inside the loop; the += and the counter run once per
                    // cell. For example, with s 0.85 and the path layer at 0.1, it becomes 0.015 +
                    // 0.85 = 0.865, and a sum of 1 stays 1.
                    for (int l = 0; l < L; l++) win[r, c, l] *= 1f - s; win[r, c, li] += s; painted++;
                }
            }
            td.SetAlphamaps(c0, r0, win);
            _abWasA.Add(new KeyValuePair<Vector2Int, float[,,]>(new Vector2Int(c0, r0), before));
            // Counts the hard path cells. Each cell is 0.5 × 0.5 m, which gives the 0.25 m² per
            // cell in the message.
            int n2 = 0; for (int rr = 0; rr < 209; rr++) for (int cc2 = 0; cc2 < 185; cc2++) if (_abPathHard[rr, cc2]) n2++;
            return "painted in the ground's own '" + td.terrainLayers[li].name + "' as Hal drew the paths (" + (n2 * 0.25f).ToString("F0")
                + " m2, E " + x0.ToString("F0") + "-" + x1.ToString("F0") + ", N " + n0.ToString("F0") + "-" + n1.ToString("F0") + ") with a soft edge (" + painted + " paint cell(s)); " + grass + " grass tuft(s) taken off them. In memory only.";
        }
        /// <summary>
        /// Builds the path grids once, on first use, at 0.5 m per cell. Row 0 is the northern edge
        /// and column 0 the western edge.
        /// </summary>
        private void AbPathLoad()
        {
            if (_abPathSoft != null) return;
            int rows = 209, cols = 185; bool[,] hard = new bool[rows, cols];
            // Rows are separated by '|' and runs within a row by ','. Each run is "start-end" in
            // columns.
            string[] spans = ("72-75|71-76|70-76|70-75|69-74|69-74|68-73|67-73|67-72|66-71|65-71|64-70|63-69|62-68|61-67|61-66|60-65|60-65|59-64|58-63|58-63|57-62|57-62|56-61|56-60|56-60|55-60|55-60|55-60|55-59|55-59|54-59|54-59|54-59|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-58|54-59|54-59|54-59|54-59|54-59|54-59|54-59|54-59|54-59|55-59|55-59|55-60|55-60|55-60|56-60|56-60|56-61|57-62|57-66|58-66|58-66|58-65|55-65|53-66|49-66|47-67|46-58,61-67|45-56,62-67|41-54,62-68|40-51,63-68|38-48,63-68|36-45,63-68|34-43,63-69|32-41,64-70|31-38,64-70|29-36,65-71|27-35,65-71|25-33,66-72|24-31,66-72|22-30,67-72|20-28,67-73|19-26,67-73|17-25,68-73|15-23,68-74|14-21,69-75|12-20,69-75|10-18,70-76|8-16,71-76,114-118|6-14,71-77,112-119|4-13,72-78,110-120|2-11,72-79,108-120|1-8,73-80,106-121|0-6,75-80,103-122|1-4,75-81,101-123|75-82,100-124|77-83,99-124|77-83,98-124|78-84,97-125|79-84,96-125|79-85,96-126|80-86,96-127|80-86,96-127|81-87,96-128|81-88,96-128|82-88,96-128|83-89,96-129|83-89,96-129|84-90,96-129|84-91,96-129|85-92,96-129|86-93,96-129|87-93,96-129|87-128|89-127|89-125|89-122|90-120|91-117|90-115|90-113|90-99,108-111|89-100|88-100|86-93,95-101|85-91,96-102|83-91,96-102|83-90,96-102|80-89,97-103|81-89,98-104|82-88,98-104,110-122|81-88,99-105,106-127|81-87,100-128|80-87,100-113,121-129|80-86,100-107,125-130|80-86,101-107,127-131|80-86,101-107,127-131|80-86,102-108,128-131|81-85,102-109,128-131|81-85,103-110,128-132|81-85,104-111,128-132|81-85,105-112,129-133|81-85,106-113,129-133|81-85,107-113,130-134|80-85,108-114,130-134|80-84,109-114,130-134|80-84,109-115,131-135|79-83,110-116,131-135|78-83,110-116,131-135|77-82,111-116,132-136|76-81,111-117,132-136|76-81,112-117,133-136|76-81,112-117,133-137|76-81,113-118,133-137|77-81,113-118,134-137|77-81,114-118,134-137|77-79,114-119,134-138|114-119,134-138|114-120,134-138|114-120,134-138|115-120,135-139|115-121,135-139|116-121,136-140|116-121,136-141|116-122,137-141|116-122,138-142|116-122,138-142|117-122,139-143|118-122,139-143|118-122,140-143|118-123,140-143|118-123,140-144|118-124,140-144|119-124,141-145|119-124,141-145|119-125,142-146|120-125,142-146|120-126,142-146|120-126,143-147|120-126,143-147|121-127,144-148|122-127,144-148|122-127,145-149|122-127,145-149|122-127,146-149|122-127,146-150,181-185|122-127,146-150,177-185|122-127,146-150,176-185|121-127,147-151,171-184|121-127,147-151,162-168,169-179|121-127,147-151,158-174|121-127,148-152,155-173|120-126,148-152,154-171|119-126,148-169|117-126,147-166|117-126,146-163|118-129,144-157|119-153|120-152|127-150|142-148").Split('|');
            // Rows past the end of the span list stay empty.
            for (int r = 0; r < rows && r < spans.Length; r++)
                foreach (string run in spans[r].Split(','))
                {
                    // A run with no dash, or one that starts with a dash, is skipped.
                    int dd = run.IndexOf('-'); if (dd <= 0) continue;
                    int c0 = int.Parse(run.Substring(0, dd)), c2 = int.Parse(run.Substring(dd + 1));
                    // The end column is exclusive: "72-75" marks columns 72, 73 and 74.
                    for (int c = Mathf.Max(0, c0); c < Mathf.Min(cols, c2); c++) hard[r, c] = true;
                }
            float[,] soft = new float[rows, cols];
            for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++)
                {
                    float s = 0; int n = 0;
                    // A 3×3 box average with n fixed at 9, so neighbours outside the grid count as
                    // empty. A lone hard cell gets 1/9, and a cell inside a wide run gets 1.
                    for (int dr = -1; dr <= 1; dr++) for (int dc = -1; dc <= 1; dc++) { int rr = r + dr, cc = c + dc; n++; if (rr >= 0 && rr < rows && cc >= 0 && cc < cols && hard[rr, cc]) s += 1f; }
                    soft[r, c] = s / n;
                }
            // `_abPathSoft` is assigned last because it is the field the early return checks.
            _abPathHard = hard; _abPathSoft = soft;
        }
        /// <summary>
        /// Bilinearly samples the soft grid at a frame point and returns 0..1, with 0 outside the
        /// grid. The −0.5 shifts the sampling to cell centres: for example, e = 699.75 gives fc =
        /// 0, which is exactly column 0's value.
        /// </summary>
        private float AbPathAt(float e, float n)
        {
            AbPathLoad();
            const float c0 = 699.5f, top = 846f, step = 0.5f;
            float fc = (e - c0) / step - 0.5f, fr = (top - n) / step - 0.5f;
            int c = Mathf.FloorToInt(fc), r = Mathf.FloorToInt(fr);
            float tf = fc - c, vf = fr - r;
            System.Func<int, int, float> at = (cc, rr) => cc < 0 || rr < 0 || cc >= 185 || rr >= 209 ? 0f : _abPathSoft[rr, cc];
            return Mathf.Lerp(Mathf.Lerp(at(c, r), at(c + 1, r), tf), Mathf.Lerp(at(c, r + 1), at(c + 1, r + 1), tf), vf);
        }
        /// <summary>
        /// Returns true if the centre of any hard path cell lies within r metres of (e, n). The
        /// search square goes one cell past the radius. For example, r = 1 gives rad = 3, which
        /// checks 7×7 cells.
        /// </summary>
        private bool AbPathNear(float e, float n, float r)
        {
            AbPathLoad();
            const float c0 = 699.5f, top = 846f, step = 0.5f;
            int rad = Mathf.CeilToInt(r / step) + 1;
            int c = Mathf.FloorToInt((e - c0) / step), rr = Mathf.FloorToInt((top - n) / step);
            for (int dr = -rad; dr <= rad; dr++) for (int dc = -rad; dc <= rad; dc++)
                {
                    int cc = c + dc, r2 = rr + dr; if (cc < 0 || r2 < 0 || cc >= 185 || r2 >= 209 || !_abPathHard[r2, cc]) continue;
                    float fe = c0 + (cc + 0.5f) * step - e, fn = top - (r2 + 0.5f) * step - n;
                    if (fe * fe + fn * fn <= r * r) return true;
                }
            return false;
        }
        /// <summary>
        /// Loads the bundle once and instantiates the church under `_abFrame`. It then sets up
        /// every mesh part's material and collider, rigs the casements, hinges and openings, adds
        /// an LOD group, clears grass at the foot of the steps, logs a summary and registers a load
        /// guard.
        /// </summary>
        private void AbbeyBuild(Transform isl, Terrain terr)
        {
            if (_abBundle == null)
            {
                // `_abNoBundle` latches any failure to get the bundle or its assets, so later
                // calls return at once without retrying.
                if (_abNoBundle) return;
                string p = Path.Combine(Path.GetDirectoryName(Info.Location), AbbeyBundleFile);
                if (!File.Exists(p)) { _abNoBundle = true; Logger.LogWarning("Sailwind Farming: no Aestra Abbey church - its bundle '" + p + "' is not there."); return; }
                _abBundle = AssetBundle.LoadFromFile(p);
                if (_abBundle == null) { _abNoBundle = true; Logger.LogWarning("Sailwind Farming: no Aestra Abbey church - its bundle '" + p + "' would not load."); return; }
            }
            GameObject prefab = _abBundle.LoadAsset<GameObject>("abbey");
            TextAsset map = _abBundle.LoadAsset<TextAsset>("abbey_map");
            if (prefab == null || map == null) { _abNoBundle = true; Logger.LogWarning("Sailwind Farming: no Aestra Abbey church - its bundle holds no " + (prefab == null ? "'abbey' model" : "'abbey_map' list") + "."); return; }

            FortMaterials(isl);
            Shader sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            var byName = new Dictionary<string, string[]>();
            // Map rows are tab-separated: part name, texture (or "-", or "@kind"), an RGBA colour,
            // a glass flag, and an optional smoothness. Rows with fewer than four fields are
            // dropped, and a repeated name keeps its last row.
            foreach (string line in map.text.Split('\n')) { var f = line.Trim('\r').Split('\t'); if (f.Length >= 4) byName[f[0]] = f; }
            GameObject ch = Object.Instantiate(prefab, _abFrame);
            ch.name = "Sailwind Farming (Aestra Abbey church)";
            _abChurch = ch;
            ch.transform.localPosition = new Vector3(_abE.Value, _abY.Value, _abN.Value);
            ch.transform.localRotation = Quaternion.Euler(0f, _abTurn.Value, 0f);
            ch.transform.localScale = Vector3.one * AbS;
            _abGameMatWait.Clear();
            var mats = new Dictionary<string, Material>();
            int shells = 0, tris = 0, unmapped = 0; var shown = new List<Renderer>();
            Material glass = null;
            foreach (MeshRenderer mr in ch.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // `R_` parts are invisible colliders, tagged as stone and left out of the shown
                // list, the triangle count and the LOD group.
                if (mr.gameObject.name.StartsWith("R_"))
                {
                    mr.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
                    mr.enabled = false;
                    shells++;
                    AbbeyStone(mr.gameObject);
                    continue;
                }
                shown.Add(mr); tris += mf.sharedMesh.triangles.Length / 3;
                string[] row;
                // A part missing from the list is counted and drawn in plain light grey.
                if (!byName.TryGetValue(mr.gameObject.name, out row)) { unmapped++; row = new[] { mr.gameObject.name, "-", "0.8 0.8 0.8 1", "0" }; }
                Material mat;
                // A single glass material is created lazily and shared. The same reference is
                // later passed to `AbbeyOpenings` by ref.
                if (row[3] == "1") { if (glass == null) glass = Glass(sh); mat = glass; }
                else if (row[1].StartsWith("@"))
                {
                    string kind = row[1].Substring(1);
                    mat = AbbeyGameMat(kind, sh);
                    // If the game material is missing, the part gets a plain version now and is
                    // queued in `_abGameMatWait`.
                    if (mat == null) { mat = AbbeyPlainMat(kind, sh); _abGameMatWait.Add(new KeyValuePair<Renderer, string>(mr, kind)); }
                }
                else
                {
                    // The cache key is texture|colour|smoothness, so parts that agree on all three
                    // share one material.
                    if (!mats.TryGetValue(row[1] + "|" + row[2] + "|" + (row.Length > 4 ? row[4] : "-"), out mat))
                    {
                        Texture2D t = row[1] != "-" ? _abBundle.LoadAsset<Texture2D>(row[1]) : null;
                        // The floor texture is muted further, at 0.8 of the colour strength used
                        // for other textures.
                        t = row[1] == "abbey_floor" ? AbbeyMutedTex(t, AbbeyColourK * 0.8f) : AbbeyMutedTex(t);
                        t = AlveLia.TextureLook.Sig(t, "abbeybundle|" + row[1]);
                        mat = Mat(sh, t); mat.name = "aestra abbey " + row[1];
                        // The listed colour is applied only when the part has no texture.
                        if (t == null)
                        {
                            string[] q = row[2].Split(' ');
                            // The invariant culture makes "0.8" parse the same way under any
                            // system locale.
                            if (q.Length >= 3) mat.color = AbbeyMute(new Color(float.Parse(q[0], CultureInfo.InvariantCulture), float.Parse(q[1], CultureInfo.InvariantCulture), float.Parse(q[2], CultureInfo.InvariantCulture), 1f));
                            AlveLia.TextureLook.SigMat(mat, "abbeycolour|" + row[2]);
                        }
                        float sm;
                        // Smoothness is set only when the field parses and the shader has a
                        // `_Glossiness` property.
                        if (row.Length > 4 && row[4] != "-" && float.TryParse(row[4], NumberStyles.Float, CultureInfo.InvariantCulture, out sm) && mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", sm);
                        mats[row[1] + "|" + row[2] + "|" + (row.Length > 4 ? row[4] : "-")] = mat;
                    }
                }
                mr.sharedMaterial = mat;
                if (mr.gameObject.name.StartsWith("S_"))            // a shell has a collider
                {
                    mr.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
                    shells++;
                    // Only the listed floor, flag and stone kinds are tagged as stone.
                    if (row[1] == "abbey_floor" || row[1] == "abbey_floor_dark" || row[1] == "abbey_flags" || row[1] == "@stone") AbbeyStone(mr.gameObject);
                }
            }
            string lence = null;
            // Problems with the casements, the openings or the LOD group are logged or swallowed,
            // so the rest of the build still completes.
            try { lence = AbbeyCasementsToFrame(ch); } catch (Exception cx) { Logger.LogWarning("Sailwind Farming: the church's casements - " + cx.Message); }
            string hinged = AbbeyRigHinges(ch);
            if (lence != null) hinged += "; " + lence;
            try { hinged += "; " + AbbeyOpenings(ch.transform, sh, ref glass, shown); } catch (Exception ox) { Logger.LogWarning("Sailwind Farming: the church's openings - " + ox.Message); }
            try
            {
                LODGroup lg = ch.AddComponent<LODGroup>();
                // A single LOD level culls the shown parts once the church is under 0.004 of the
                // screen height.
                lg.SetLODs(new[] { new LOD(0.004f, shown.ToArray()) });
                lg.RecalculateBounds();
            }
            catch (Exception) { }

            // the steps run up from the foot of the slope to the porch: clear the grass off that
            Vector2 foot = AbToFrame(AbStepsX, 12f); int cleared = 0;
            // Removes grass tufts within 3.5 m of the steps' foot, using a point at frame height
            // 0.
            try { cleared = ClearGrassAround(terr, _abFrame.TransformPoint(new Vector3(foot.x, 0f, foot.y)), 3.5f); } catch (Exception) { }
            Logger.LogInfo("Sailwind Farming: the Aestra Abbey church built at E " + _abE.Value.ToString("F1") + ", N " + _abN.Value.ToString("F1") + " of the island's place, turned " + _abTurn.Value.ToString("F0")
                + " degrees, its walls' foot at " + _abY.Value.ToString("F2") + " m (the ground there now " + FrameGround(terr, _abFrame, _abE.Value, _abN.Value).ToString("F2") + "); " + shown.Count + " part(s), " + tris + " triangle(s), " + mats.Count + " material(s) (shader '" + sh.name + "'), " + shells + " solid part(s)" + (unmapped > 0 ? ", " + unmapped + " part(s) NOT IN ITS LIST" : "") + "; " + hinged + "; the steps' foot at E " + foot.x.ToString("F1") + ", N " + foot.y.ToString("F1") + " (" + cleared + " grass tuft(s) cleared).");
            // `fch` is captured so the check can notice the church being destroyed. The check
            // reports that the feet are under the floor when, in the church's local space, they
            // fall within ±14.6 × ±9.5 and between −4 and 1.05 in height. Otherwise it returns
            // null.
            try { GameObject fch = ch; AlveLia.PlayerLoadGuard.BuildingStands(ch, ch.transform.TransformPoint(new Vector3(AbStepsX, 1.25f, 7.6f)), feet => { if (fch == null) return null; Vector3 lc = fch.transform.InverseTransformPoint(feet); if (Mathf.Abs(lc.x) < 14.6f && Mathf.Abs(lc.z) < 9.5f && lc.y < 1.05f && lc.y > -4f) return "under the church's floor"; return null; }, "the Aestra Abbey church"); } catch (Exception ex) { Logger.LogWarning("Sailwind Farming: the abbey's load guard check - " + ex.Message); }
        }
        /// <summary>
        /// Rebuilds the dock, destroying any earlier one first so docks don't pile up. Failures are
        /// caught here.
        /// </summary>
        private void AbbeyDock(Transform isl, Terrain terr)
        {
            Shader sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            try
            {
                if (_abDock != null) { Destroy(_abDock); _abDock = null; }
                Material dec = Mat(sh, Mottled(64, new Color32(0x80, 0x76, 0x68, 255), 10f, 6, 223, 0.02f));
                _abDock = BuildDockAt(_abFrame, "Sailwind Farming (Aestra Abbey dock)", AbDockE, AbDockDeck, AbDockN, 90f, AbDockLen, terr, isl.parent, sh, _farmTimber, _farmBoards, dec, isl, false, isl, 0, 0f, true, false, 23f, 0f, 0f, false);
                Logger.LogInfo("Sailwind Farming: the Aestra Abbey dock built - its foot at E " + AbDockE + ", N " + AbDockN + " (the ground there " + FrameGround(terr, _abFrame, AbDockE, AbDockN).ToString("F2")
                    + " m), " + AbDockLen + " m north to a " + 23f + " m head over " + (-FrameGround(terr, _abFrame, AbDockE, AbDockN + AbDockLen)).ToString("F1") + " m of water.");
            }
            catch (Exception ex)
            {
                // `_abNotes` caps these warnings at three.
                if (_abNotes++ < 3) Logger.LogWarning("Sailwind Farming: the Aestra Abbey dock - " + ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Setting the tag can throw if no "Stone" tag is defined; that is ignored.
        /// </summary>
        private static void AbbeyStone(GameObject g) { try { if (g != null) g.tag = "Stone"; } catch (Exception) { } }
        /// <summary>
        /// Colour strength, clamped to 0..1. It is 1 (full colour) when no config entry exists.
        /// </summary>
        private float AbbeyColourK { get { return _abColour == null ? 1f : Mathf.Clamp01(_abColour.Value); } }
        /// <summary>
        /// Blends a colour towards its luminance by 1 − k and warms it slightly. For example, with
        /// k 0.5, pure red gives lum 0.299 and warm 0.025, so the result is about (0.666, 0.150,
        /// 0.146).
        /// </summary>
        private Color AbbeyMute(Color c)
        {
            float k = AbbeyColourK;
            if (k >= 0.999f) return c;
            float lum = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f, warm = (1f - k) * 0.05f;
            return new Color(Mathf.Clamp01(Mathf.Lerp(lum, c.r, k) * (1f + warm)), Mathf.Clamp01(Mathf.Lerp(lum, c.g, k)), Mathf.Clamp01(Mathf.Lerp(lum, c.b, k) * (1f - warm)), c.a);
        }
        /// <summary>
        /// Mutes a texture at the configured colour strength.
        /// </summary>
        private Texture2D AbbeyMutedTex(Texture2D tex) { return AbbeyMutedTex(tex, AbbeyColourK); }
    }
}
