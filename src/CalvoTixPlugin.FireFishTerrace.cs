/*
 * Flattens a patch of terrain inside a surveyed outline into a gently sloping terrace, but only
 * after checking that the ground read there matches the survey. It then deals with scenery trees
 * and bushes left standing above the lowered ground: they are hidden, and copies are set lower or
 * moved uphill. Drops are measured against heights kept in _ffIsletWas, so the scenery pass finds
 * nothing until that copy exists. The rest builds the pagoda's shrine once per loaded town and
 * supplies mesh helpers (prism, torus, disc, shide, tube) that add faces to an Mb builder.
 * ShrineSet opens or shuts the built doors through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        #region The Fire Fish islet

        // The ground inside the surveyed outline laid flat at 4 m on the middle line, falling to the south,
        // eased back to the old ground outside it and never lowered on the rock to the north.
        string FireFishTerrace(Transform isl, Terrain terr)
        {
            TerrainData td = terr.terrainData;
            Vector3 tp = terr.transform.position;
            // Heights in td are fractions of size.y, so each read below multiplies by size.y and
            // each write divides by it.
            Vector3 size = Vector3.Scale(td.size, terr.transform.lossyScale);
            int res = td.heightmapResolution;
            // A row of res samples has res-1 gaps between them; for example, size.x 1000 at res
            // 513 gives cells of about 1.95 m.
            float cellX = size.x / (res - 1), cellZ = size.z / (res - 1);
            // Adding yOff turns a height over the terrain's base into a height over the islet's
            // origin. Every height in this method, including FfTerraceY, the 0.3 m cut and the 3
            // to 12 m check, is measured that way.
            float yOff = tp.y - isl.position.y;
            // The outline's points are used as x,z offsets from the islet's position, with no
            // rotation or scale applied. Each Vector2's y holds z.
            Vector2[] poly = PolyOf(FfTerrace);
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2 pv in poly)
            {
                minX = Mathf.Min(minX, pv.x);
                maxX = Mathf.Max(maxX, pv.x);
                minZ = Mathf.Min(minZ, pv.y);
                maxZ = Mathf.Max(maxZ, pv.y);
            }
            // The box is widened 6.5 m each way, so samples up to that far outside the outline are
            // read and can be eased.
            float pad = 6.5f;
            Vector3 lo = isl.position + new Vector3(minX - pad, 0f, minZ - pad);
            Vector3 hi = isl.position + new Vector3(maxX + pad, 0f, maxZ + pad);
            // Floor on the low edges and Ceil on the high ones make the block cover the whole box.
            // Clamping clips any part that lies off the heightmap.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((lo.x - tp.x) / cellX), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((hi.x - tp.x) / cellX), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((lo.z - tp.z) / cellZ), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((hi.z - tp.z) / cellZ), 0, res - 1);
            int w = x1 - x0 + 1, h = z1 - z0 + 1;
            // Fewer than four samples across means the box lies almost wholly off this terrain.
            if (w < 4 || h < 4) return "it is not on this ground.";
            // Unity returns the block as [row, column], that is [z, x], which is why hts is
            // indexed [zi, xi] below.
            float[,] hts = td.GetHeights(x0, z0, w, h);
            float low = float.MaxValue, high = float.MinValue, most = 0f;
            int inside = 0, moved = 0;
            for (int zi = 0; zi < h; zi++)
            {
                for (int xi = 0; xi < w; xi++)
                {
                    Vector2 at = new Vector2(tp.x + (x0 + xi) * cellX - isl.position.x, tp.z + (z0 + zi) * cellZ - isl.position.z);
                    bool inPoly = Inside(poly, at);
                    // The old height in metres over the islet's origin.
                    float was = hts[zi, xi] * size.y + yOff;
                    // Only points inside the outline feed low, high and inside, which decide the
                    // check after the loop.
                    if (inPoly)
                    {
                        inside++;
                        low = Mathf.Min(low, was);
                        high = Mathf.Max(high, was);
                    }
                    // Weight is 1 inside the outline and falls linearly to 0 at FfTerraceEase
                    // metres outside; for example, 1 m out with an ease of 4 gives 0.75.
                    float weight = inPoly ? 1f : 1f - Mathf.Clamp01(EdgeDistance(poly, at) / FfTerraceEase);
                    // Points with almost no weight are skipped, and so is any point whose old
                    // ground lies under 0.3 m.
                    if (weight <= 0.01f || was < 0.3f) continue;
                    // Smoothstep, so the blend has no kink at either end of the band; 0.75 becomes
                    // 0.5625 × 1.5 = 0.84375.
                    weight = weight * weight * (3f - 2f * weight);
                    // The target height changes by FfTerraceFall for each metre north of
                    // FfTerraceMidN; a point 10 m north gets FfTerraceY + 10 × FfTerraceFall,
                    // blended with the old height by the weight.
                    float now = Mathf.Lerp(was, FfTerraceY + (at.y - FfTerraceMidN) * FfTerraceFall, weight);
                    // The test looks only at lowering, so points north of FfTerraceRockN may still
                    // be raised.
                    if (at.y > FfTerraceRockN && now < was) continue;   // the rock is never lowered
                    hts[zi, xi] = (now - yOff) / size.y;
                    moved++;
                    most = Mathf.Max(most, Mathf.Abs(now - was));
                }
            }
            // Changes so far exist only in hts, so returning here leaves the terrain exactly as it
            // was.
            if (inside < 100 || high < 3f || high > 12f)
                return "the ground inside the outline reads " + low.ToString("F2") + " to " + high.ToString("F2") + " m over " + inside.ToString() + " point(s) (measured 2.4 to 6.2 over 921) - not the ground surveyed: left as it is.";
            // Only after the check passes is the changed block handed on to be written.
            SetHeightsKeeping(terr, x0, z0, hts, "the Fire Fish terrace");
            // Each inside sample stands for one cell, so the area is the count times cellX ×
            // cellZ.
            return "terraced inside Tobin's outline: " + (inside * cellX * cellZ).ToString("F0") + " m2 that ran from " + low.ToString("F2") + " to " + high.ToString("F2") +
                   " m now lie at " + FfTerraceY.ToString() + " m at the middle line (N " + FfTerraceMidN.ToString() + "), falling 1 in " + 40f.ToString("F0") + " to the south (" +
                   (FfTerraceY + (maxZ - FfTerraceMidN) * FfTerraceFall).ToString("F2") + " m at its north edge, " + (FfTerraceY + (minZ - FfTerraceMidN) * FfTerraceFall).ToString("F2") +
                   " at its south); eased back to the old ground over " + FfTerraceEase.ToString() + " m outside; " + moved.ToString() + " height point(s) moved, the most by " +
                   most.ToString("F2") + " m; never lowered north of N " + FfTerraceRockN.ToString() + " (the rock). In memory only.";
        }

        // How much lower the ground under w lies now than in the copy kept from before.
        bool FireFishIsletDrop(Terrain terr, Vector3 w, out float drop)
        {
            // Every false return leaves drop at 0.
            drop = 0f;
            if (_ffIsletWas == null) return false;
            TerrainData td = terr.terrainData;
            Vector3 tp = terr.transform.position;
            Vector3 size = Vector3.Scale(td.size, terr.transform.lossyScale);
            int res = td.heightmapResolution;
            // gx and gz are fractional sample coordinates measured from the corner of the kept
            // block (_ffIsletX0, _ffIsletZ0).
            float gx = (w.x - tp.x) / (size.x / (res - 1)) - _ffIsletX0;
            float gz = (w.z - tp.z) / (size.z / (res - 1)) - _ffIsletZ0;
            int rows = _ffIsletWas.GetLength(0), cols = _ffIsletWas.GetLength(1);
            // The interpolation reads ix+1 and iz+1, so the last row and column are excluded.
            if (gx < 0f || gz < 0f || gx >= cols - 1 || gz >= rows - 1) return false;
            int ix = (int)gx, iz = (int)gz;
            float fx = gx - ix, fz = gz - iz;
            // Bilinear interpolation: with fx 0.25 between stored 10 and 14, the row value is 11.
            // The result is scaled to metres and put into world height with tp.y.
            float was = Mathf.Lerp(Mathf.Lerp(_ffIsletWas[iz, ix], _ffIsletWas[iz, ix + 1], fx),
                                   Mathf.Lerp(_ffIsletWas[iz + 1, ix], _ffIsletWas[iz + 1, ix + 1], fx), fz) * size.y + tp.y;
            // SampleHeight is relative to the terrain's position, hence + tp.y. A positive drop
            // means the ground is lower now than in the kept copy.
            drop = was - (terr.SampleHeight(w) + tp.y);
            return true;
        }

        // The trees and bushes in the islet's box that stand where the ground was lowered: copies set down by
        // the drop (some taken out, some moved uphill to dry ground), and the originals hidden in the scenery.
        string FireFishIsletScenery(Transform isl, Terrain terr, Transform scen)
        {
            var took = new List<Transform>();
            var drops = new List<float>();
            // Enumerating a Transform visits only its direct children, so nested scenery is not
            // checked.
            foreach (Transform c in scen)
            {
                if (c == null) continue;
                if (!(c.name.StartsWith("tree") || c.name.StartsWith("bush") || c.name.StartsWith("trop_shrub"))) continue;
                Vector3 off = c.position - isl.position;
                // FfIsletBox holds min x, max x, min z and max z as offsets from the islet.
                if (off.x < FfIsletBox[0] || off.x > FfIsletBox[1] || off.z < FfIsletBox[2] || off.z > FfIsletBox[3]) continue;
                float drop;
                // Items outside the kept copy are skipped, as are items lowered by less than 5 cm.
                if (!FireFishIsletDrop(terr, c.position, out drop) || drop < 0.05f) continue;
                took.Add(c);
                drops.Add(drop);
            }
            if (took.Count == 0) return "nothing of the scenery stands where the ground was lowered.";
            string notes = "";
            // Copies are made only on the first call; later calls leave them and just hide the
            // originals again.
            bool first = _ffIsletCopies == null;
            if (first)
            {
                _ffIsletCopies = new GameObject("Sailwind Farming (Fire Fish islet trees)");
                Transform pt = _ffIsletCopies.transform;
                pt.SetParent(isl, false);
                Vector3 s = isl.lossyScale;
                // The inverse of the islet's scale makes the container's world scale come out near
                // 1, with Max guarding against a zero scale.
                pt.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
                pt.rotation = Quaternion.identity;
                pt.position = isl.position;
                for (int i = 0; i < took.Count; i++)
                {
                    Transform c = took[i];
                    Vector3 off = c.position - isl.position;
                    // Names listed in FfIsletTreesOut get no copy; their originals stay in took
                    // and are still hidden below.
                    int tout = Array.IndexOf(FfIsletTreesOut, c.name);
                    if (tout >= 0) { notes += (notes.Length > 0 ? ", " : "") + c.name + " at (" + off.x.ToString("F1") + ", " + off.z.ToString("F1") + ") TAKEN OUT"; continue; }
                    GameObject copy = UnityEngine.Object.Instantiate(c.gameObject, pt);
                    copy.name = c.name + " (Sailwind Farming, islet)";
                    // By default a copy goes straight down by the drop, keeping its height over
                    // the ground.
                    Vector3 at = c.position + Vector3.down * drops[i];
                    int mi = Array.IndexOf(FfIsletMoveNames, c.name);
                    string mnote = "";
                    if (mi >= 0)
                    {
                        Vector3 tpw = terr.transform.position;
                        // The current ground plus the drop is the old ground, so hover is the
                        // original's clearance above it.
                        float hover = c.position.y - (terr.SampleHeight(c.position) + tpw.y + drops[i]);
                        Vector2 aw = new Vector2(FfIsletMoveTo[mi][0], FfIsletMoveTo[mi][1]);
                        Vector2 top = new Vector2(FfIsletTop[0], FfIsletTop[1]);
                        float carried = 0f;
                        // Gives the ground height at an islet offset, measured over the islet's
                        // origin.
                        Func<Vector2, float> ground = q => terr.SampleHeight(isl.position + new Vector3(q.x, 0f, q.y)) + tpw.y - isl.position.y;
                        // Steps half a metre toward FfIsletTop until the ground is at least 0.5 m,
                        // giving up after 30 metres or within 1 m of the top.
                        while (ground(aw) < FfTreeDry && carried < 30f)
                        {
                            // The direction is recomputed at each step; the 30 m limit allows at
                            // most 60 half-metre steps.
                            Vector2 dir = top - aw;
                            if (dir.magnitude <= 1f) break;
                            aw += dir.normalized * 0.5f;   // half a metre uphill, test again
                            carried += 0.5f;
                        }
                        // The moved copy is set at the new spot's ground plus the same clearance
                        // the original had.
                        at = isl.position + new Vector3(aw.x, ground(aw) + hover, aw.y);
                        mnote = " MOVED to (" + aw.x.ToString("F1") + ", " + aw.y.ToString("F1") + "), the ground there " +
                                ground(aw).ToString("F2") + " m" +
                                (carried > 0f ? ", carried " + carried.ToString("F1") + " m uphill from Tobin's mark to dry ground" : "");
                    }
                    copy.transform.position = at;
                    copy.transform.rotation = c.rotation;
                    // Because the container's world scale is near 1, using the original's world
                    // scale keeps the copy its original size.
                    copy.transform.localScale = c.lossyScale;
                    // The copy is cloned from the original, so any inactive object, renderer or
                    // collider carried over is switched on.
                    copy.SetActive(true);
                    foreach (Renderer rr in copy.GetComponentsInChildren<Renderer>(true)) rr.enabled = true;
                    foreach (Collider cc in copy.GetComponentsInChildren<Collider>(true)) cc.enabled = true;
                    notes += (notes.Length > 0 ? ", " : "") + c.name + " at (" + off.x.ToString("F1") + ", " + off.z.ToString("F1") + ") " + drops[i].ToString("F2") + " m" + mnote;
                }
            }
            // The originals hidden in the scenery by their materials; the meshes cut before are destroyed first.
            foreach (Mesh m in _ffIsletCut) if (m != null) UnityEngine.Object.Destroy(m);
            // Emptied so that it goes to HideScenery without meshes that have already been
            // destroyed.
            _ffIsletCut.Clear();
            // The distinct names of every material on the taken items, passed on to HideScenery.
            var souts = new List<string>();
            foreach (Transform scenItem in took)
                foreach (Renderer rr in scenItem.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in rr.sharedMaterials)
                        if (m != null && !souts.Contains(m.name)) souts.Add(m.name);
            int merged = HideScenery(scen, took, _ffIsletCut, souts.ToArray());
            return took.Count + " of the scenery's trees and bushes taken out where the game has them (" + merged + " merged triangle(s) cut)" +
                   (notes.Length > 0 ? " and copies stood on the lowered ground, each this much lower: " + notes + "." : "; their copies stand already.");
        }

        #endregion

        #region The Fire Fish shrine: a public Shinto shrine inside the pagoda

        /// <summary>
        /// Shorthand for a Vector3 in the shrine's layout.
        /// </summary>
        static Vector3 ShP(float a, float y, float b) { return new Vector3(a, y, b); }

        // Builds the shrine's inside once the town is loaded, or takes it away when switched off.
        void FireFishShrineTick()
        {
            // The setting is bound on the first tick, so later ticks only read it.
            if (_shrineOn == null) _shrineOn = Config.Bind("Fire Fish shrine", "Shrine inside", true, "The Fire Fish pagoda as a public Shinto shrine: its doors open for anyone, the hall, the sanctuary and the two back rooms inside. Switched off, the inside is taken away; the doorway stays cut until the town is loaded again.");
            // When switched off, any built inside is destroyed and nothing more is done.
            if (!_shrineOn.Value) { if (_shrine != null) { UnityEngine.Object.Destroy(_shrine.gameObject); _shrine = null; } return; }
            if (_shrine != null) return;                                   // standing
            if (!IslandLoad.Due(ref _shrineTry, ref _shrineSeen, FireFishIsland, 5f)) return;
            Transform isl = FireFishIslandObject();
            if (isl == null) return;
            GameObject scen = FireFishSceneryObject(isl);
            // With no scenery yet, _shrineTry is set back to zero while the island is near.
            if (scen == null) { if (IslandLoad.Near(isl)) _shrineTry = 0f; return; }   // town not in yet
            if (!IslandLoad.BuildTurn()) { _shrineTry = 0f; return; }
            try { BuildShrine(scen.transform); }
            catch (Exception e)
            {
                // The count goes up after the compare, so at most four warnings are logged.
                if (_shrineNotes++ < 4) Logger.LogWarning("Sailwind Farming: the Fire Fish shrine's inside - " + e.Message + "\n" + e.StackTrace);
                if (_shrine != null) { UnityEngine.Object.Destroy(_shrine.gameObject); _shrine = null; }
                _shrineTry = Time.time + 120f;                             // try again in two minutes
            }
        }

        #endregion

        #region The shrine's pieces

        /// <summary>
        /// A Standard material with low gloss and emission. Its GI flags are set to None, so the
        /// glow is not fed into global illumination.
        /// </summary>
        static Material ShGlow(Texture2D tex, Color emit, string name)
        {
            Material m = new Material(Shader.Find("Standard")); m.name = name;
            m.mainTexture = tex; m.color = Color.white;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.05f);
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emit);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return m;
        }

        // A prism of n sides between y0 and y1, with caps if asked.
        static void ShPrism(Mb m, Vector3 c, float r, float y0, float y1, int n, bool caps)
        {
            for (int i = 0; i < n; i++)
            {
                // a and b are the edge's angles; am, midway between them, sets the side's flat
                // normal.
                float a = (float)Math.PI * 2f * i / n, b = (float)Math.PI * 2f * (i + 1) / n, am = (a + b) * 0.5f;
                Vector3 p0 = c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r), p1 = c + new Vector3(Mathf.Cos(b) * r, 0f, Mathf.Sin(b) * r);
                p0.y = y0; p1.y = y0;
                Vector3 o = new Vector3(Mathf.Cos(am), 0f, Mathf.Sin(am));
                // u runs from 0 to 1 once around the prism.
                float u0 = (float)i / n, u1 = (float)(i + 1) / n;
                m.FaceUV(p0, p1, new Vector3(p1.x, y1, p1.z), new Vector3(p0.x, y1, p0.z), o, new Vector2(u0, 0f), new Vector2(u1, 0f), new Vector2(u1, 1f), new Vector2(u0, 1f));
                if (caps)
                {
                    // Each side adds its own fan triangle to each cap; the bottom's vertices are
                    // in reverse order so it faces down.
                    m.TriUV(new Vector3(c.x, y1, c.z), new Vector3(p0.x, y1, p0.z), new Vector3(p1.x, y1, p1.z), Vector3.up, new Vector2(.5f, .5f), new Vector2(0f, 0f), new Vector2(1f, 0f));
                    m.TriUV(new Vector3(c.x, y0, c.z), new Vector3(p1.x, y0, p1.z), new Vector3(p0.x, y0, p0.z), Vector3.down, new Vector2(.5f, .5f), new Vector2(1f, 0f), new Vector2(0f, 0f));
                }
            }
        }

        // A torus about the world up through c.
        static void ShTorus(Mb m, Vector3 c, float R, float r, int n, int k)
        {
            Func<int, int, Vector3> pt = (int ii, int jj) =>
            {
                // th goes around the vertical axis and ph around the tube. At i+1 = n or j+1 = k
                // the angle is a full turn, so the surface closes without a seam.
                float th = (float)Math.PI * 2f * ii / n, ph = (float)Math.PI * 2f * jj / k;
                Vector3 q = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
                return c + q * (R + r * Mathf.Cos(ph)) + Vector3.up * (r * Mathf.Sin(ph));
            };
            for (int i = 0; i < n; i++)
                for (int j = 0; j < k; j++)
                {
                    Vector3 p00 = pt(i, j), p10 = pt(i + 1, j), p11 = pt(i + 1, j + 1), p01 = pt(i, j + 1);
                    float th = (float)Math.PI * 2f * (i + 0.5f) / n, ph = (float)Math.PI * 2f * (j + 0.5f) / k;
                    // The face normal is taken at the cell's middle angles.
                    Vector3 outw = new Vector3(Mathf.Cos(th) * Mathf.Cos(ph), Mathf.Sin(ph), Mathf.Sin(th) * Mathf.Cos(ph));
                    // u is offset by half a step per ring, so the texture runs slantwise along the
                    // tube; each cell spans 0.25 in u.
                    float u0 = (i + j * 0.5f) / 4f;
                    m.FaceUV(p00, p10, p11, p01, outw,
                        new Vector2(u0, 0f), new Vector2(u0 + 0.25f, 0f), new Vector2(u0 + 0.375f, 0.25f), new Vector2(u0 + 0.125f, 0.25f));
                }
        }

        // A disc of seg triangles, facing n.
        static void ShDisc(Mb m, Vector3 c, Vector3 u, Vector3 v, Vector3 n, float r, int seg)
        {
            for (int i = 0; i < seg; i++)
            {
                float a = (float)Math.PI * 2f * i / seg, b = (float)Math.PI * 2f * (i + 1) / seg;
                Vector3 p0 = c + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r, p1 = c + (u * Mathf.Cos(b) + v * Mathf.Sin(b)) * r;
                // u and v set the disc's plane; n is used as given, not worked out from them.
                m.TriUV(c, p0, p1, n, new Vector2(.5f, .5f), new Vector2(.5f + .5f * Mathf.Cos(a), .5f + .5f * Mathf.Sin(a)), new Vector2(.5f + .5f * Mathf.Cos(b), .5f + .5f * Mathf.Sin(b)));
            }
        }

        // A shide: four paper strips, each hanging below the one above, to alternate sides.
        static void ShShide(Mb m, Vector3 top, Vector3 across, float w, float h)
        {
            Vector3 drop = Vector3.down * (h / 4f);
            for (int i = 0; i < 4; i++)
            {
                // Strip i is centred (i + 0.5) quarters down, so the first sits h/8 below top, on
                // the -across side; odd strips sit on the +across side.
                Vector3 c = top + drop * (i + 0.5f) + across * ((i & 1) == 0 ? -w * 0.5f : w * 0.5f);
                // Each card is 1 cm shorter than its quarter, leaving a gap between strips.
                m.Card(c, across, Vector3.up, w, h / 4f - 0.01f);
            }
        }

        // The doors and sliding screens of the built shrine opened (or shut) through their private _open field.
        internal string ShrineSet(bool open)
        {
            if (_shrine == null) return "shrine not built";
            // If either type has no private _open field, its loop below sets nothing and reports
            // zero.
            System.Reflection.FieldInfo f1 = typeof(MaleficDoor).GetField("_open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            System.Reflection.FieldInfo f2 = typeof(KiciaSlidingDoor).GetField("_open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            int dial = 0, slide = 0;
            // The true argument includes inactive doors.
            foreach (MaleficDoor d in _shrine.GetComponentsInChildren<MaleficDoor>(true)) { if (f1 != null) { f1.SetValue(d, open); dial++; } }
            foreach (KiciaSlidingDoor d in _shrine.GetComponentsInChildren<KiciaSlidingDoor>(true)) { if (f2 != null) { f2.SetValue(d, open); slide++; } }
            return "shrine: " + dial + " door(s) and " + slide + " screen(s) " + (open ? "opened" : "shut");
        }

        // A tube of n sides between two points.
        static void ShTube(Mb m, Vector3 p0, Vector3 p1, float r, int n)
        {
            Vector3 ax = p1 - p0;
            // A zero-length axis gives no direction, so nothing is drawn.
            if (ax.sqrMagnitude < 1e-8f) return;
            ax.Normalize();
            // Up is crossed with the axis unless the axis is near vertical, in which case right is
            // used; b and c then form a ring at right angles to the axis.
            Vector3 b = Vector3.Cross(ax, Mathf.Abs(ax.y) < 0.9f ? Vector3.up : Vector3.right).normalized, c = Vector3.Cross(ax, b);
            for (int i = 0; i < n; i++)
            {
                float a = (float)Math.PI * 2f * i / n, bb = (float)Math.PI * 2f * (i + 1) / n;
                Vector3 q0 = b * Mathf.Cos(a) + c * Mathf.Sin(a), q1 = b * Mathf.Cos(bb) + c * Mathf.Sin(bb);
                Vector3 o = b * Mathf.Cos((a + bb) * 0.5f) + c * Mathf.Sin((a + bb) * 0.5f);
                // The far end's u is shifted by 0.3, so the texture winds around the tube.
                m.FaceUV(p0 + q0 * r, p0 + q1 * r, p1 + q1 * r, p1 + q0 * r, o, new Vector2((float)i / n, 0f), new Vector2((float)(i + 1) / n, 0f), new Vector2((float)(i + 1) / n + 0.3f, 1f), new Vector2((float)i / n + 0.3f, 1f));
            }
        }

        #endregion
    }
}
