/*
 * Builds a replacement bank mesh over terrain cells whose current height has dropped below a
 * reference height, and textures it from the terrain's own paint layers. FeyBank lays each lowered
 * cell out again at the reference height and cuts away whatever falls inside two rectangles. It
 * then tries to texture the whole bank with one picture baked by FeyBakeGround, whose rectangle is
 * in metres from the terrain's position and is matched by the mesh UVs. If that fails, it falls
 * back to one mesh per dominant paint layer. The remaining helpers build a splat material, stretch
 * heights, remap triangles and split them by height, and build partition walls.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix {
public partial class CalvoTixPlugin : BaseUnityPlugin {
    private string FeyBank(Terrain terr, Transform h, float[,] refH, float[,] now, int x0, int z0) {
        // Destroy only takes effect at the end of the frame, so the old bank is detached first;
        // this takes it out of the terrain's hierarchy at once and keeps a rerun from leaving two
        // banks.
        var oldb = terr.transform.Find("Sailwind Farming (Fey Valley house, the bank kept)");
        if (oldb != null) { oldb.SetParent(null, false); UnityEngine.Object.Destroy(oldb.gameObject); }
        var td = terr.terrainData;
        int res = td.heightmapResolution;
        var size = td.size;
        var tp = terr.transform.position;
        // A heightmap of res samples spans the terrain with res-1 gaps; for example, res 513 over
        // 1000 m gives cells of about 1.953 m.
        float cellX = size.x / (res - 1), cellZ = size.z / (res - 1);
        // refH is a patch of heightmap samples indexed [z, x] and starting at sample (x0, z0); now
        // is read with the same indices.
        int nz = refH.GetLength(0), nx = refH.GetLength(1);
        var layers = td.terrainLayers;
        int amRes = td.alphamapResolution;
        // Keyed by the index of the paint layer that dominates a cell, so each layer's triangles
        // share one mesh builder.
        var groups = new Dictionary<int, Mb>();
        // Counts lowered cells, including those whose triangles are later cut away entirely by the
        // rectangles.
        int made = 0;
        var flatV = new List<Vector3>(); var flatN = new List<Vector3>();
        var rideMb = new Mb(size.x, size.z, false);
        // The first rectangle's bounds, as X from -ApronBack to ApronBack and Z from ApronHouse to
        // ApronFront, in the order bk[0..3] expects.
        const float ApronBack = 3.92f;
        const float ApronHouse = -6.42f;
        const float ApronFront = 7.38f;
        // Places sample (x, z) at the reference height rather than the current one, lifted 0.01 m.
        System.Func<int, int, Vector3> fPt = (x, z) => new Vector3(tp.x + (x0 + x) * cellX, tp.y + refH[z, x] * size.y + 0.01f, tp.z + (z0 + z) * cellZ);
        Func<int, int, Vector3> fNorm = (x, z) => {
            // Neighbours are clamped to the patch, so edge samples get a one-sided difference over
            // a single cell instead of a central one over two.
            int x1 = Mathf.Max(0, x - 1), x2 = Mathf.Min(nx - 1, x + 1), z1 = Mathf.Max(0, z - 1), z2 = Mathf.Min(nz - 1, z + 1);
            float dx = (refH[z, x2] - refH[z, x1]) * size.y / ((x2 - x1) * cellX);
            float dz = (refH[z2, x] - refH[z1, x]) * size.y / ((z2 - z1) * cellZ);
            return new Vector3(-dx, 1f, -dz).normalized;     // gradient (dh/dx, dh/dz) => surface normal
        };
        // Visits every cell whose four corner samples lie inside the patch.
        for (int z = 0; z + 1 < nz; z++) {
            for (int x = 0; x + 1 < nx; x++) {
                bool changed = false;
                // A cell counts only if at least one corner now sits below its reference height by
                // more than 1e-6; cells that are unchanged or raised get no bank.
                for (int a = 0; a < 2 && !changed; a++)
                    for (int b = 0; b < 2; b++)
                        if (now[z + a, x + b] < refH[z + a, x + b] - 1e-6f) { changed = true; break; }
                if (!changed) continue;
                // paint here, for the material and its uv tile size: the current weights,
                // else the first layer
                int painted = 0;
                // With one layer or no alphamap, painted stays 0. Otherwise the cell centre is
                // mapped to an alphamap texel; for example, a centre 196.3 m in on a 1000 m
                // terrain with amRes 512 gives floor(100.5) = 100.
                if (layers != null && layers.Length > 1 && amRes > 1) {
                    float fx = tp.x + (x0 + x + 0.5f) * cellX, fz = tp.z + (z0 + z + 0.5f) * cellZ;
                    int ax = Mathf.Clamp(Mathf.FloorToInt((fx - tp.x) / size.x * amRes), 0, amRes - 1);
                    int az = Mathf.Clamp(Mathf.FloorToInt((fz - tp.z) / size.z * amRes), 0, amRes - 1);
                    float[,,] wts = td.GetAlphamaps(ax, az, 1, 1);
                    // Starting at -1 lets layer 0 win even when every weight is 0; the strict >
                    // keeps the lower index on ties.
                    float top = -1f;
                    for (int k = 0; k < wts.GetLength(2) && k < layers.Length; k++)
                        if (wts[0, 0, k] > top) { top = wts[0, 0, k]; painted = k; }
                }
                // Each layer's builder is made on first use, with that layer's tile size floored
                // at 0.5, or 15 by 15 when there is no layer.
                if (!groups.TryGetValue(painted, out Mb mb)) {
                    var lay = (layers != null && painted < layers.Length) ? layers[painted] : null;
                    var tile = lay != null ? lay.tileSize : new Vector2(15f, 15f);
                    mb = new Mb(Mathf.Max(0.5f, tile.x), Mathf.Max(0.5f, tile.y), false);
                    groups[painted] = mb;
                }
                made++;
                // Splits the cell along its (0,0)-(1,1) diagonal; each array lists three (dx, dz)
                // corner offsets.
                foreach (int[] tri in new[] { new[] { 0, 0, 1, 0, 1, 1 }, new[] { 0, 0, 1, 1, 0, 1 } }) {
                    var fv = new List<FeyV>();
                    for (int k = 0; k < 3; k++) {
                        int xa = x + tri[k * 2], za = z + tri[k * 2 + 1];
                        var p = fPt(xa, za);
                        // Each vertex carries its world position, its normal and the same point in
                        // h's local space.
                        fv.Add(new FeyV { p = p, n = fNorm(xa, za), q = h.InverseTransformPoint(p) });
                    }
                    var pieces = new List<List<FeyV>> { fv };
                    // The second rectangle is centred on TwAt in X and inset 0.08 m. Its Z runs
                    // from TwAt.z - 6.88 to ApronFront. Each pass swaps pieces for what lies
                    // outside that rectangle, so the kept geometry lies outside both.
                    foreach (float[] bk in new[] { new[] { -ApronBack, ApronBack, ApronHouse, ApronFront }, new[] { TwAt.x - 4f + 0.08f, TwAt.x + 4f - 0.08f, TwAt.z + -6.96f + 0.08f, ApronFront } })
                        {
                        var next = new List<List<FeyV>>();
                        foreach (var pc in pieces) {
                            var cur = pc;
                            foreach (int axis in new[] { 0, 2 }) { // clip by X then by Z (the world axes)
                                foreach (bool keepLess in new[] { true, false }) {
                                    // A piece with fewer than three vertices has no area left to
                                    // cut.
                                    if (cur.Count < 3) break;
                                    float cut = axis == 0 ? (keepLess ? bk[0] : bk[1]) : (keepLess ? bk[2] : bk[3]);
                                    // The side chosen by keepLess beyond this cut is kept if it is
                                    // still a polygon. The opposite side goes on to the next cut,
                                    // so whatever remains after all four cuts, the part inside the
                                    // rectangle, is never added to next.
                                    var outSide = FeyClip(cur, axis, cut, keepLess);
                                    if (outSide.Count >= 3) next.Add(outSide);
                                    cur = FeyClip(cur, axis, cut, !keepLess);
                                }
                            }
                        }
                        pieces = next;
                    }
                    // Fans each clipped polygon from its first vertex. A triangle clipped by
                    // axis-aligned lines stays convex, so n vertices give n-2 valid triangles.
                    foreach (var pp in pieces)
                        for (int k = 1; k + 1 < pp.Count; k++) {
                            // Converted to the terrain's local space, because the bank root is
                            // parented to the terrain with an identity local transform.
                            var a = terr.transform.InverseTransformPoint(pp[0].p);
                            var b = terr.transform.InverseTransformPoint(pp[k].p);
                            var c = terr.transform.InverseTransformPoint(pp[k + 1].p);
                            // Drops slivers whose doubled area, squared, is under 1e-10.
                            if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-10f) continue;
                            mb.TriN(a, b, c, pp[0].n.normalized, pp[k].n.normalized, pp[k + 1].n.normalized);
                            rideMb.TriN(a, b, c, pp[0].n.normalized, pp[k].n.normalized, pp[k + 1].n.normalized);
                            // World positions and normals are kept in triples for the baked mesh,
                            // whose UVs come from these positions.
                            flatV.Add(pp[0].p); flatV.Add(pp[k].p); flatV.Add(pp[k + 1].p);
                            flatN.Add(pp[0].n.normalized); flatN.Add(pp[k].n.normalized); flatN.Add(pp[k + 1].n.normalized);
                        }
                }
            }
        }
        // The old bank has already been removed, so nothing lowered means no bank at all.
        if (made == 0) return "no bank needed outside the walls; ";
        var root = new GameObject("Sailwind Farming (Fey Valley house, the bank kept)");
        root.transform.SetParent(terr.transform, false);
        root.layer = terr.gameObject.layer;
        try {
            if (flatV.Count >= 3) {
                // The bounding rectangle of all kept vertices, in metres from the terrain's
                // position on X and Z.
                float baX0 = float.MaxValue, baX1 = float.MinValue, baZ0 = float.MaxValue, baZ1 = float.MinValue;
                foreach (var p in flatV) {
                    baX0 = Mathf.Min(baX0, p.x - tp.x); baX1 = Mathf.Max(baX1, p.x - tp.x);
                    baZ0 = Mathf.Min(baZ0, p.z - tp.z); baZ1 = Mathf.Max(baZ1, p.z - tp.z);
                }
                // A 0.2 m margin on each side keeps edge vertices away from the texture border.
                baX0 -= 0.2f; baZ0 -= 0.2f; baX1 += 0.2f; baZ1 += 0.2f;
                float baW = baX1 - baX0, baH = baZ1 - baZ0;
                var bakeTex = FeyBakeGround(terr, baX0, baZ0, baW, baH, out string bakeS);
                if (bakeTex != null) {
                    var baked = new Mb(1f, false);
                    // UVs place each vertex within the baked rectangle; with baX0 = 10 and baW =
                    // 5, a vertex 12.5 m in gets u = 0.5.
                    for (int k = 0; k + 2 < flatV.Count; k += 3)
                        baked.TriNUV(terr.transform.InverseTransformPoint(flatV[k]),
                                   terr.transform.InverseTransformPoint(flatV[k + 1]),
                                   terr.transform.InverseTransformPoint(flatV[k + 2]),
                                   flatN[k], flatN[k + 1], flatN[k + 2],
                                   new Vector2((flatV[k].x - tp.x - baX0) / baW, (flatV[k].z - tp.z - baZ0) / baH),
                                   new Vector2((flatV[k + 1].x - tp.x - baX0) / baW, (flatV[k + 1].z - tp.z - baZ0) / baH),
                                   new Vector2((flatV[k + 2].x - tp.x - baX0) / baW, (flatV[k + 2].z - tp.z - baZ0) / baH));
                    // Uses _farmSh if set, else the shader GameShaderOf finds on the terrain's
                    // parent, else Standard.
                    var bakeMat = Mat(_farmSh != null ? _farmSh : (GameShaderOf(terr.transform.parent) ?? Shader.Find("Standard")), bakeTex);
                    if (bakeMat.HasProperty("_Glossiness")) bakeMat.SetFloat("_Glossiness", 0f);
                    var br = new GameObject("bank (painted from the ground's own paints)");
                    br.transform.SetParent(root.transform, false);
                    br.layer = terr.gameObject.layer;
                    var bm = baked.Mesh("fey bank");
                    br.AddComponent<MeshFilter>().sharedMesh = bm;
                    br.AddComponent<MeshRenderer>().sharedMaterial = bakeMat;
                    // The collider shares the render mesh, so the bank can be walked on.
                    br.AddComponent<MeshCollider>().sharedMesh = bm;
                    return "its bank kept outside the walls over " + made + " square(s) of the ground (" + flatV.Count / 3 + " triangles), painted from the ground's own paints (" + bakeS + "); ";
                }
                else Logger.LogWarning("CalvoTix: the bank's picture at Fey Valley's house - " + bakeS);
            }
        } catch (Exception ex) { Logger.LogWarning("CalvoTix: painting the bank at Fey Valley's house - " + ex.Message + " - drawn in its paints one by one."); }
        try {
            var gt = Shader.Find("Nature/Terrain/Standard");
            var f2  = Shader.Find("Hidden/TerrainEngine/Splatmap/Standard-AddPass");
            var cTex = td.alphamapTextures;
        } catch (Exception ex) { Logger.LogWarning("CalvoTix: the bank at Fey Valley's house in the ground's own material - " + ex.Message + " - drawn in its paints one by one."); }
        // each paint drawn on its own, with its own texture, or a mottled stand-in where it has none
        var farmSh = _farmSh != null ? _farmSh : (GameShaderOf(terr.transform.parent) ?? Shader.Find("Standard"));
        var tally = new List<string>();
        foreach (var kv in groups) {
            var layer = (layers != null && kv.Key < layers.Length) ? layers[kv.Key] : null;
            var diff = layer != null ? layer.diffuseTexture : null;
            // A layer without a diffuse texture gets a generated 64-pixel mottled texture.
            var bankMat = diff != null ? Mat(farmSh, diff) : Mat(farmSh, Mottled(64, new Color32(132, 140, (byte)92, 255), 8f, 4, 77, 0f));
            string bankName = "bank (" + (layer != null ? layer.name : "ground") + ")";
            kv.Value.Make(root.transform, bankName, bankMat);
            // Make adds the part as a child named bankName, so it is looked up by that name to
            // give it a collider.
            var part = root.transform.Find(bankName);
            if (part != null) {
                part.gameObject.layer = terr.gameObject.layer;
                part.gameObject.AddComponent<MeshCollider>().sharedMesh = part.GetComponent<MeshFilter>().sharedMesh;
            }
            tally.Add((layer != null ? layer.name : "ground") + " " + kv.Value.Count / 3);
        }
        return "its bank kept outside the walls over " + made + " square(s) of the ground (" + string.Join(", ", tally.ToArray()) + " triangles; NOT in the ground's own material); ";
    } // ~Fey Valley's house bank

    // the ground's own paints, blended by its own weights, laid into one picture over the rectangle
    private Texture2D FeyBakeGround(Terrain terr, float gx0, float gz0, float gw, float gh, out string said) {
        // gx0, gz0, gw and gh are in metres from the terrain's position, matching the rectangle
        // FeyBank computes.
        var td = terr.terrainData;
        var layers = td.terrainLayers;
        var size = td.size;
        int amRes = td.alphamapResolution;
        if (layers == null || layers.Length == 0 || amRes < 2) { said = "the ground has no paints"; return null; }
        // 96 texels per metre, clamped to 16..2048; for example, 10.4 m gives 999, 0.1 m gives 16
        // and 30 m gives 2048.
        int pw = Mathf.Clamp(Mathf.CeilToInt(gw * 96f), 16, 2048);
        int ph = Mathf.Clamp(Mathf.CeilToInt(gh * 96f), 16, 2048);
        // An alphamap window covering the rectangle plus one texel on each side, so bilinear
        // lookups near its edge stay inside.
        int ax0 = Mathf.Clamp(Mathf.FloorToInt(gx0 / size.x * amRes) - 1, 0, amRes - 1);
        int az0 = Mathf.Clamp(Mathf.FloorToInt(gz0 / size.z * amRes) - 1, 0, amRes - 1);
        int ax1 = Mathf.Clamp(Mathf.CeilToInt((gx0 + gw) / size.x * amRes) + 1, 0, amRes - 1);
        int az1 = Mathf.Clamp(Mathf.CeilToInt((gz0 + gh) / size.z * amRes) + 1, 0, amRes - 1);
        int aw = ax1 - ax0 + 1, ah = az1 - az0 + 1;
        // Bilinear interpolation needs at least two texels on each axis.
        if (aw < 2 || ah < 2) { said = "the rectangle is off the ground"; return null; }
        // Weights come back indexed [z, x, layer] for the window only.
        float[,,] wts = td.GetAlphamaps(ax0, az0, aw, ah);
        int nl = Mathf.Min(wts.GetLength(2), layers.Length);
        var pics = new Color32[nl][];
        var picW = new int[nl]; var picH = new int[nl];
        int read = 0;
        for (int t = 0; t < nl; t++) {
            var src = layers[t] != null ? layers[t].diffuseTexture : null;
            if (src == null) continue;
            // read through a render texture, so the paint need not be readable itself
            int w = Mathf.Min(src.width, 2048), hh = Mathf.Min(src.height, 2048);
            // Blit copies the diffuse texture into a temporary render target of at most 2048 on a
            // side, and ReadPixels reads it back. RenderTexture.active is restored and the target
            // released before moving on.
            var rt = RenderTexture.GetTemporary(w, hh, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(w, hh, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0f, 0f, w, hh), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            pics[t] = copy.GetPixels32();
            picW[t] = w; picH[t] = hh;
            // The pixels are already copied out, so the temporary texture is freed.
            UnityEngine.Object.Destroy(copy);
            read++;
        }
        if (read == 0) { said = "no paint could be read"; return null; }
        var px = new Color32[pw * ph];
        for (int z = 0; z < ph; z++) {
            float wz = gz0 + (z + 0.5f) / ph * gh;
            // Alphamap texels are centred at (i + 0.5) cells, hence the -0.5, and az0 shifts into
            // the window. Clamping to ah - 1.001 keeps iz + 1 inside it; for example, 196.3 m on
            // 1000 m with amRes 512 and az0 = 99 gives 1.0.
            float fz = Mathf.Clamp(wz / size.z * amRes - 0.5f - az0, 0f, ah - 1.001f);
            int iz = (int)fz; float tz = fz - iz;
            for (int x = 0; x < pw; x++) {
                float wx = gx0 + (x + 0.5f) / pw * gw;
                float fx = Mathf.Clamp(wx / size.x * amRes - 0.5f - ax0, 0f, aw - 1.001f);
                int ix = (int)fx; float tx = fx - ix;
                float r = 0f, g = 0f, b = 0f, sum = 0f;
                for (int k = 0; k < nl; k++) {
                    // Bilinear blend of this layer's weight from the four surrounding alphamap
                    // texels.
                    float wk = (wts[iz, ix, k] * (1f - tx) + wts[iz, ix + 1, k] * tx) * (1f - tz) + (wts[iz + 1, ix, k] * (1f - tx) + wts[iz + 1, ix + 1, k] * tx) * tz;
                    // Layers with negligible weight, or whose texture could not be read, are
                    // skipped.
                    if (wk < 0.004f || pics[k] == null) continue;
                    var lay = layers[k];
                    float tsx = Mathf.Max(0.01f, lay.tileSize.x), tsz = Mathf.Max(0.01f, lay.tileSize.y);
                    // Tiles are measured from the terrain origin, shifted by the layer's offset;
                    // subtracting the floor wraps u and v into 0..1.
                    float u = (wx + lay.tileOffset.x) / tsx, v = (wz + lay.tileOffset.y) / tsz;
                    u -= Mathf.Floor(u); v -= Mathf.Floor(v);
                    // The -0.5 samples between texel centres, matching bilinear filtering.
                    float su = u * picW[k] - 0.5f, sv = v * picH[k] - 0.5f;
                    int iu = Mathf.FloorToInt(su), iv = Mathf.FloorToInt(sv);
                    float fu = su - iu, fv = sv - iv;
                    // Wraps negative indices; iu = -1 on a 512-wide texture gives u0 = 511 and u1
                    // = 0.
                    int u0 = (iu % picW[k] + picW[k]) % picW[k], u1 = (u0 + 1) % picW[k];
                    int v0 = (iv % picH[k] + picH[k]) % picH[k], v1 = (v0 + 1) % picH[k];
                    var c00 = pics[k][v0 * picW[k] + u0];
                    var c10 = pics[k][v0 * picW[k] + u1];
                    var c01 = pics[k][v1 * picW[k] + u0];
                    var c11 = pics[k][v1 * picW[k] + u1];
                    float w00 = (1f - fu) * (1f - fv), w10 = fu * (1f - fv), w01 = (1f - fu) * fv, w11 = fu * fv;
                    r += wk * (c00.r * w00 + c10.r * w10 + c01.r * w01 + c11.r * w11);
                    g += wk * (c00.g * w00 + c10.g * w10 + c01.g * w01 + c11.g * w11);
                    b += wk * (c00.b * w00 + c10.b * w10 + c01.b * w01 + c11.b * w11);
                    sum += wk;
                }
                // Dividing by sum keeps skipped layers from darkening the colour; a point with
                // almost no weight gets a flat grey instead.
                px[z * pw + x] = sum < 0.01f
                    ? new Color32(120, 120, 110, 255)
                    : new Color32((byte)Mathf.Clamp(r / sum, 0f, 255f), (byte)Mathf.Clamp(g / sum, 0f, 255f), (byte)Mathf.Clamp(b / sum, 0f, 255f), 255);
            }
        }
        var tex = new Texture2D(pw, ph, TextureFormat.RGB24, true) { name = "sailwind farming bank picture" };
        tex.SetPixels32(px);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 8;
        // Builds the mip chain and then drops the CPU copy, leaving the texture unreadable from
        // script.
        tex.Apply(true, true);
        said = pw + " by " + ph + " points over " + gw.ToString("F1") + " by " + gh.ToString("F1") + " m, " + read + " paint(s) read";
        return tex;
    }

    // one splat pass of the ground's own shader over up to four layers from first on
    private static Material FeyGroundPass(Shader sh, Texture2D control, TerrainLayer[] layers, int first, Vector3 size) {
        // _Control carries the splat weights for the four layers of this pass.
        var mat = new Material(sh) { name = "sailwind farming bank (" + sh.name + ")" };
        mat.SetTexture("_Control", control);
        bool normals = false;
        for (int i = 0; i < 4; i++) {
            int li = first + i;
            string s = i.ToString();
            // Slots past the end of the layer list or holding a null layer are left unset.
            if (li >= layers.Length || layers[li] == null) continue;
            var lay = layers[li];
            var tile = new Vector2(Mathf.Max(0.01f, lay.tileSize.x), Mathf.Max(0.01f, lay.tileSize.y));
            mat.SetTexture("_Splat" + s, lay.diffuseTexture);
            // Scale is in tiles across the whole terrain; 1000 m with a 15 m tile gives about 66.7
            // repeats.
            mat.SetTextureScale("_Splat" + s, new Vector2(size.x / tile.x, size.z / tile.y));
            mat.SetTextureOffset("_Splat" + s, new Vector2(lay.tileOffset.x / tile.x, lay.tileOffset.y / tile.y));
            if (lay.normalMapTexture != null) {
                mat.SetTexture("_Normal" + s, lay.normalMapTexture);
                mat.SetFloat("_NormalScale" + s, lay.normalScale);
                normals = true;
            }
            mat.SetFloat("_Metallic" + s, lay.metallic);
            mat.SetFloat("_Smoothness" + s, lay.smoothness);
        }
        // The normal-map keyword is enabled only when at least one layer in the pass has a normal
        // map.
        if (normals) mat.EnableKeyword("_NORMALMAP");
        return mat;
    }

    /// <summary>
    /// Heights up to 2.4 pass through unchanged, and only the part above is scaled; a TwStretch of
    /// 1.5 would map 3.4 to 3.9.
    /// </summary>
    private static float TwS(float y) {
        return y <= 2.4f ? y : 2.4f + (y - 2.4f) * TwStretch;
    }

    /// <summary>
    /// Moves the three corners through f and recomputes the face normal and area from the new
    /// corners. Vertex normals, UVs and part are copied unchanged. A collapsed result keeps the old
    /// face normal.
    /// </summary>
    private static HTri FeyRemap(HTri t, Func<Vector3, Vector3> f) {
        var a = f(t.a);
        var b = f(t.b);
        var c = f(t.c);
        var cr = Vector3.Cross(b - a, c - a);
        return new HTri {
            a = a, b = b, c = c,
            na = t.na, nb = t.nb, nc = t.nc,
            ua = t.ua, ub = t.ub, uc = t.uc,
            n = cr.sqrMagnitude > 1e-12f ? cr.normalized : t.n,
            area = cr.magnitude * 0.5f,
            part = t.part
        };
    }

    /// <summary>
    /// With a 0.0001 tolerance, a triangle entirely at or below y goes to below, and one entirely
    /// at or above goes to above. A flat triangle lying at y counts as below. Only those straddling
    /// the plane are cut by FeySplit along p.y - y.
    /// </summary>
    private static void FeySplitY(List<HTri> src, float y, List<HTri> below, List<HTri> above) {
        var cuts = new List<Func<Vector3, float>> { p => p.y - y };
        foreach (var tri in src) {
            float lo = Mathf.Min(tri.a.y, Mathf.Min(tri.b.y, tri.c.y));
            if (Mathf.Max(tri.a.y, Mathf.Max(tri.b.y, tri.c.y)) <= y + 0.0001f) below.Add(tri);
            else if (lo >= y - 0.0001f) above.Add(tri);
            else FeySplit(tri, cuts, below, above);
        }
    }

    /// <summary>
    /// Builds a wall of thickness thick from two FeyInner faces, at low facing -1 and at low +
    /// thick facing +1, then closes the end at s0, the end at s1 and the top at y1. The helper at
    /// takes an along, height and across coordinate and swaps X and Z when the wall does not run
    /// along X.
    /// </summary>
    private static void FeyPartition(Transform p, Mb m, bool alongX, float low, float thick, float s0, float s1, float y0, float y1, List<Rect> holes, Func<float, float> topAt, string name) {
        FeyInner(p, m, null, alongX, low, -1f, thick, s0, s1, y0, y1, holes, topAt, float.NaN, name);
        FeyInner(p, m, null, alongX, low + thick, 1f, 0f, s0, s1, y0, y1, holes, topAt, float.NaN, null);
        Func<float, float, float, Vector3> at = (s, y, f) => alongX ? new Vector3(s, y, f) : new Vector3(f, y, s);
        var along = alongX ? Vector3.right : Vector3.forward;
        var across = alongX ? Vector3.forward : Vector3.right;
        float high = low + thick;
        m.Face(at(s0, y0, low), at(s0, y1, low), at(s0, y1, high), at(s0, y0, high), -along, across, Vector3.up);
        m.Face(at(s1, y0, low), at(s1, y1, low), at(s1, y1, high), at(s1, y0, high), along, across, Vector3.up);
        m.Face(at(s0, y1, low), at(s1, y1, low), at(s1, y1, high), at(s0, y1, high), Vector3.up, along, across);
    }
}
}
