/*
 * Paints a set of widened polylines onto a terrain's splat map, strips grass along them, and
 * returns a sentence reporting what was done. The lines are set in the local frame held in
 * _chFrame, either as raw coordinates or through ChMap and ChGd, and each line carries a
 * half-width. The paint layer is whichever layer already dominates at one sample point, so the new
 * strokes reuse existing ground paint. Only the alphamap block spanning the lines' padded bounds
 * is read, blended and written back. Grass clearing runs afterwards inside try blocks that discard
 * exceptions, so a failure there leaves the paint already written.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Tamarack;
using UnityEngine;

namespace CalvoTix {
public partial class CalvoTixPlugin : BaseUnityPlugin {
    private string ChRoad(UnityEngine.Terrain terr) {
        Terrain terr2 = terr;
        UnityEngine.TerrainData td = terr2.terrainData;
        Transform fr = _chFrame;
        Vector3 origin = ((Component)terr2).transform.position, size = td.size;
        int res = td.alphamapResolution, layers = td.alphamapLayers;
        // Samples the single alphamap cell under frame point (612, 512.5) and returns the layer
        // with the greatest weight; ties keep the lower index, and the clamps map points off the
        // terrain to its edge cells.
        int pathLayer = new Func<Vector2, int>(q => {             // the lane's ground paint
            Vector3 w = fr.TransformPoint(new Vector3(q.x, 0f, q.y));
            int a = Mathf.Clamp(Mathf.FloorToInt((w.x - origin.x) / (size.x / res)), 0, res - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt((w.z - origin.z) / (size.z / res)), 0, res - 1);
            float[,,] am = td.GetAlphamaps(a, z, 1, 1);
            int best = 0;
            for (int l = 1; l < layers; l++) if (am[0, 0, l] > am[0, 0, best]) best = l;
            return best;
        }).Invoke(new Vector2(612f, 512.5f));
        Vector2 gatePad = ChMap(24.5565f, 49.441f);
        Func<float[], Vector2[]> mapPts = a => {
            Vector2[] pts = new Vector2[a.Length / 2];
            for (int k = 0; k < pts.Length; k++) pts[k] = ChMap(a[2 * k], a[2 * k + 1]);
            return pts;
        };
        Func<float[], Vector2[]> gdPts = a => {
            Vector2[] pts = new Vector2[a.Length / 2];
            for (int k = 0; k < pts.Length; k++) pts[k] = ChGd(a[2 * k], a[2 * k + 1]);
            return pts;
        };
        // Each entry pairs a polyline in frame coordinates with its half-width; entries 0 and 1
        // get extra grass clearing below, so their order matters.
        List<KeyValuePair<Vector2[], float>> h = new List<KeyValuePair<Vector2[], float>>();
        h.Add(new KeyValuePair<Vector2[], float>(new Vector2[] { new Vector2(614.5f, 512f), new Vector2(616f, 515.5f), new Vector2(616.5f, 519f), new Vector2(617.3f, 524f), new Vector2(618.5f, 528.5f) }, 1.6f));
        Vector2 spurStart = new Vector2(615.5f, 513.8f);
        // The spur's middle point is the midpoint shifted 0.6 in v, and its end runs 0.8 past the
        // gate pad along the spur's direction.
        Vector2[] hGd = new Vector2[] { spurStart, (spurStart + gatePad) * 0.5f + new Vector2(0f, 0.6f), gatePad + (gatePad - spurStart).normalized * 0.8f };
        h.Add(new KeyValuePair<Vector2[], float>(hGd, 0.9f));
        h.Add(new KeyValuePair<Vector2[], float>(mapPts(new float[] { 25.4f, 49.45f, 26.4f, 49.05f, 26.2f, 46.3f, 26.4f, 44.5f, 28.4f, 43.75f, 32f, 43.2f, 35.2f, 42.75f, 36.2f, 42.94f }), 0.3f));
        h.Add(new KeyValuePair<Vector2[], float>(mapPts(new float[] { 28.3f, 48.93f, 26.4f, 49.05f }), 0.3f));
        h.Add(new KeyValuePair<Vector2[], float>(gdPts(new float[] { -4.45f, 1.7f, -4.45f, 10.2f }), 0.3f));
        h.Add(new KeyValuePair<Vector2[], float>(gdPts(new float[] { -4.45f, 10.2f, 11.35f, 10.2f }), 0.3f));
        h.Add(new KeyValuePair<Vector2[], float>(gdPts(new float[] { -2.2f, 10.2f, -2.2f, 15.6f, -2.9f, 16.05f }), 0.3f));
        h.Add(new KeyValuePair<Vector2[], float>(gdPts(new float[] { -2.2f, 15.6f, -1.3f, 17.2f, -1.3f, 20.25f, -1.6f, 22.95f }), 0.3f));
        // Bounds are padded by 3 on every side, which exceeds the widest line's half-width plus
        // feather (1.6 + 0.8) when cells are small.
        float minU = float.MaxValue, maxU = float.MinValue, minV = float.MaxValue, maxV = float.MinValue;
        foreach (KeyValuePair<Vector2[], float> pathEnt in h) foreach (Vector2 pt in pathEnt.Key) {
            minU = Mathf.Min(minU, pt.x - 3f); maxU = Mathf.Max(maxU, pt.x + 3f);
            minV = Mathf.Min(minV, pt.y - 3f); maxV = Mathf.Max(maxV, pt.y + 3f);
        }
        Vector3 m0 = fr.TransformPoint(new Vector3(minU, 0f, minV)), m1 = fr.TransformPoint(new Vector3(maxU, 0f, maxV));
        // Flooring the low corner and ceiling the high corner makes the block cover every cell the
        // bounds touch.
        int x0 = Mathf.Clamp(Mathf.FloorToInt((m0.x - origin.x) / (size.x / res)), 0, res - 1);
        int x1 = Mathf.Clamp(Mathf.CeilToInt((m1.x - origin.x) / (size.x / res)), 0, res - 1);
        int z0 = Mathf.Clamp(Mathf.FloorToInt((m0.z - origin.z) / (size.z / res)), 0, res - 1);
        int z1 = Mathf.Clamp(Mathf.CeilToInt((m1.z - origin.z) / (size.z / res)), 0, res - 1);
        int w2 = x1 - x0 + 1, h2 = z1 - z0 + 1;
        float[,,] alpha = td.GetAlphamaps(x0, z0, w2, h2);
        int painted = 0;
        float cell = Mathf.Max(size.x / res, size.z / res);
        for (int iz = 0; iz < h2; iz++) for (int ix = 0; ix < w2; ix++) {
            // The cell centre is placed at the frame's height and brought back into frame space,
            // so distances share the polylines' units.
            Vector3 wpt = new Vector3(origin.x + (x0 + ix + 0.5f) * (size.x / res), fr.position.y, origin.z + (z0 + iz + 0.5f) * (size.z / res));
            Vector3 lv = fr.InverseTransformPoint(wpt);
            Vector2 q = new Vector2(lv.x, lv.z);
            float cov = 0f;
            foreach (KeyValuePair<Vector2[], float> pathEnt in h) {
                for (int i = 0; i + 1 < pathEnt.Key.Length; i++) {
                    Vector2 aP = pathEnt.Key[i], bP = pathEnt.Key[i + 1] - aP;
                    // Projects q onto the segment with t clamped to its ends; the 1e-4 floor
                    // avoids dividing by zero when two points repeat.
                    float t = Mathf.Clamp01(Vector2.Dot(q - aP, bP) / Mathf.Max(1e-4f, bP.sqrMagnitude));
                    float d = (aP + bP * t - q).magnitude;
                    // Widths grow with cell size so thin lines still reach cell centres; with a
                    // 1-unit cell, half-width 0.3 gives half 0.55 and feather 0.6, so a centre
                    // 0.85 away gets coverage 1 - 0.3/0.6 = 0.5.
                    float half = Mathf.Max(pathEnt.Value, 0.55f * cell), feather = Mathf.Max(pathEnt.Value < 0.5f ? 0.55f : 0.8f, 0.6f * cell);
                    cov = Mathf.Max(cov, 1f - Mathf.Clamp01((d - half) / feather));
                }
            }
            // Near-zero coverage is skipped, so those cells keep their weights and aren't counted.
            if (cov <= 0.01f) continue;
            // Scaling every layer by 1 - cov and adding cov to the path layer keeps the weights'
            // total: a cell summing to 1 still sums to 1.
            for (int l = 0; l < layers; l++) alpha[iz, ix, l] *= (1f - cov);
            alpha[iz, ix, pathLayer] += cov;
            painted++;
        }
        td.SetAlphamaps(x0, z0, alpha);
        int grassCleared = 0;
        try {
            // Extra radius-2 clearing around each vertex of the first two lines.
            foreach (int e in new int[] { 0, 1 }) foreach (Vector2 pt in h[e].Key) grassCleared += ClearGrassAround(terr2, fr.TransformPoint(new Vector3(pt.x, 0f, pt.y)), 2.0f);
        } catch (Exception) { }
        try {
            foreach (KeyValuePair<Vector2[], float> pathEnt in h) for (int i = 0; i + 1 < pathEnt.Key.Length; i++) {
                Vector2 aP = pathEnt.Key[i], bP = pathEnt.Key[i + 1];
                // Samples roughly every unit; a segment 2.5 long gives steps = 3 and clears at t =
                // 0, 1/3, 2/3 and 1, with radius at least 1.3.
                int steps = Mathf.Max(1, Mathf.CeilToInt((bP - aP).magnitude / 1.0f));
                for (int s = 0; s <= steps; s++) {
                    Vector2 pt = Vector2.Lerp(aP, bP, (float)s / steps);
                    grassCleared += ClearGrassAround(terr2, fr.TransformPoint(new Vector3(pt.x, 0f, pt.y)), Mathf.Max(1.30f, pathEnt.Value + 1.0f));
                }
            }
            // Radius-3 clearing at the gate pad and halfway between the two ChGd points on
            // ChYardV1.
            foreach (Vector2 pt in new Vector2[] { gatePad, (ChGd(GatePostU, ChYardV1) + ChGd(-0.05f, ChYardV1)) * 0.5f })
                grassCleared += ClearGrassAround(terr2, fr.TransformPoint(new Vector3(pt.x, 0f, pt.y)), 3.0f);
        } catch (Exception) { }
        // painted counts blended cells; grassCleared sums what each ClearGrassAround call
        // returned.
        return "the lane carried on up Roy's curve, a path from it to the yard's west gate, and the Fort's paths round the house, up its yard side, along the beds' ends, to the back door and out of the back gate - in the lane's own paint (ground paint " + pathLayer + ", " + painted + " cell(s); " + grassCleared + " tuft(s) off)";
    }
}
}
