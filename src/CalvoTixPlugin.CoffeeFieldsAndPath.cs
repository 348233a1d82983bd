/*
 * Lays out the coffee fields and the path on the Fire Fish farm ground by rewriting the terrain's
 * alphamaps (ground paint) and detail layers (ground plants) in place, and returns a plain-English
 * report of what changed. It also builds the Fire Fish farm site, the guide text for that site and
 * the lookups for the island and its town scenery. FireFishFarmTick ties these together on each
 * tick. It runs the islet and shrine ticks, builds the farm once the island is near and it is this
 * farm's turn, runs the Coffee Island tick, and hands the current scenery object to FarmManager.
 * Shared state lives in fields: _ciBushes holds the cherry holder, _fireFishFarm and
 * _fireFishFrame are used once built, _fireFishScenery caches the scenery, and _fireFishNotes caps
 * the warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Works on plots 7 to 9 of FireFishPlots in three passes over the same terrain: paint soil
        /// and mulch, then set the tea plant and clear other ground plants, then scatter cherry
        /// clusters under a new holder parented to fr. Any earlier holder is replaced.
        /// </summary>
        string CoffeeFieldBushes(Transform fr, Terrain terr)
        {
            TerrainData td = terr.terrainData;
            _ciCoffeeTd = td;
            if (_ciBushes != null)
            {
                // Destroy only takes effect after the current frame, so the old holder is
                // unparented first; otherwise it would still sit under fr next to the new one
                // until then.
                _ciBushes.transform.SetParent(null, false);
                Destroy(_ciBushes);
            }
            GameObject holder = new GameObject("Sailwind Farming (coffee cherries)");
            holder.transform.SetParent(fr, false);
            _ciBushes = holder;
            Vector3 origin = terr.transform.position;
            // The terrain's real world size includes its scale, and every cell-size calculation
            // below divides this size by a resolution.
            Vector3 size = Vector3.Scale(td.size, terr.transform.lossyScale);

            List<Vector2[]> outlines = new List<Vector2[]>();
            List<Vector2[]> insets = new List<Vector2[]>();
            List<Vector2> signs = new List<Vector2>();
            // Each plot gives its outline and a copy inset by 1 m. Its signs array is read in
            // groups of three, of which only the first two values (x, z) are used, and a trailing
            // incomplete group is ignored: a length of 7 yields two signs.
            for (int i = 0; i < 3; i++)
            {
                Plot plot = FireFishPlots[7 + i];
                outlines.Add(PolyOf(plot.poly));
                insets.Add(InsetEdges(PolyOf(plot.poly), 1f));
                for (int k = 0; k + 2 < plot.signs.Length; k += 3)
                    signs.Add(new Vector2(plot.signs[k], plot.signs[k + 1]));
            }
            // 2.25 is 1.5 squared, so a point counts as near a sign when it lies within 1.5 m of
            // any sign position. Both bushes and cherries are kept out of that circle.
            Func<Vector2, bool> nearSign = p =>
            {
                foreach (Vector2 sign in signs)
                    if ((p - sign).sqrMagnitude < 2.25f) return true;
                return false;
            };

            Texture2D soilTex = null;
            Vector2 soilTile = new Vector2(4f, 4f);
            string soilFrom = "our own field soil";
            try
            {
                // Any failure while looking for Fey Valley's field texture is swallowed, which
                // leaves the defaults above in place and falls back to the generated mottled soil.
                Transform fey = Refs.islands != null && FeyIsland < Refs.islands.Length ? Refs.islands[FeyIsland] : null;
                if (fey != null)
                {
                    foreach (Terrain feyTerrain in fey.GetComponentsInChildren<Terrain>(true))
                    {
                        TerrainLayer[] feyLayers = feyTerrain != null && feyTerrain.terrainData != null ? feyTerrain.terrainData.terrainLayers : null;
                        if (feyLayers == null) continue;
                        foreach (TerrainLayer feyLayer in feyLayers)
                        {
                            // The first layer whose name starts with "Field" is taken, and the
                            // outer loop breaks too, so later terrains and layers are not looked
                            // at.
                            if (feyLayer != null && feyLayer.diffuseTexture != null && feyLayer.name.StartsWith("Field"))
                            {
                                soilTex = feyLayer.diffuseTexture;
                                soilTile = feyLayer.tileSize;
                                soilFrom = "Fey Valley's '" + feyLayer.name + "'";
                                break;
                            }
                        }
                        if (soilTex != null) break;
                    }
                }
            }
            catch (Exception) { }

            // The texture is passed as a function that checks soilTex itself, so Mottled is
            // reached only when no Fey soil was found. With a found texture, its tile size is used
            // but never below 1; otherwise the tile is 3. A negative return is treated as no
            // layer.
            int soilLayer = GroundPaintOn(terr, "Sailwind Farming coffee soil",
                () => soilTex != null ? soilTex : Mottled(128, new Color32(98, 74, 52, 255), 9f, 6, 3311, 0.03f),
                soilTex != null ? Mathf.Max(1f, soilTile.x) : 3f);
            int mulchLayer = GroundPaintOn(terr, "Sailwind Farming coffee mulch",
                () => Mottled(128, new Color32(64, 44, 30, 255), 16f, 14, 3313, 0.08f), 2.2f);

            int painted = 0;
            // A negative soil layer skips all painting, and painted stays 0 in the report.
            for (int i = 0; i < 3 && soilLayer >= 0; i++)
            {
                Vector2[] poly = outlines[i];
                // This is the outline's bounding box in frame-local coordinates, where a Vector2's
                // y holds the local z.
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (Vector2 corner in poly)
                {
                    minX = Mathf.Min(minX, corner.x);
                    maxX = Mathf.Max(maxX, corner.x);
                    minZ = Mathf.Min(minZ, corner.y);
                    maxZ = Mathf.Max(maxZ, corner.y);
                }
                int layerCount = td.alphamapLayers;
                int res = td.alphamapResolution;
                float cellX = size.x / res;
                float cellZ = size.z / res;
                // The box corners go to world space and then to alphamap cell indices, with floor
                // on the low side and ceiling on the high side so that partly covered cells are
                // included. For example, a 1000 m terrain at resolution 512 has cells of about
                // 1.95 m, so a point 100 m from the origin falls in cell 51.
                Vector3 lo = fr.TransformPoint(new Vector3(minX, 0f, minZ));
                Vector3 hi = fr.TransformPoint(new Vector3(maxX, 0f, maxZ));
                int x0 = Mathf.Clamp(Mathf.FloorToInt((lo.x - origin.x) / cellX), 0, res - 1);
                int x1 = Mathf.Clamp(Mathf.CeilToInt((hi.x - origin.x) / cellX), 0, res - 1);
                int z0 = Mathf.Clamp(Mathf.FloorToInt((lo.z - origin.z) / cellZ), 0, res - 1);
                int z1 = Mathf.Clamp(Mathf.CeilToInt((hi.z - origin.z) / cellZ), 0, res - 1);
                int w = x1 - x0 + 1;
                int h = z1 - z0 + 1;
                // GetAlphamaps is only asked for blocks of at least 2 by 2 cells, and a plot that
                // clamps to less is skipped.
                if (w < 2 || h < 2) continue;
                float[,,] maps = td.GetAlphamaps(x0, z0, w, h);
                for (int row = 0; row < h; row++)
                {
                    for (int col = 0; col < w; col++)
                    {
                        // Each cell centre is taken back into the frame's local space so that
                        // Inside and EdgeDistance test it against the plot in the plot's own
                        // coordinates.
                        Vector3 local = fr.InverseTransformPoint(new Vector3(origin.x + (x0 + col + 0.5f) * cellX, fr.position.y, origin.z + (z0 + row + 0.5f) * cellZ));
                        Vector2 pt = new Vector2(local.x, local.z);
                        if (!Inside(poly, pt)) continue;
                        // The weight is 0 at the outline and 1 at FfSoilFeather inside it, then
                        // smoothstepped. At a quarter of the feather, 0.25 becomes 0.25² × 2.5 =
                        // 0.156.
                        float weight = Mathf.Clamp01(EdgeDistance(poly, pt) / FfSoilFeather);
                        weight = weight * weight * (3f - 2f * weight);
                        if (weight <= 0.01f) continue;
                        // The mulch share runs from 0.25 to 0.7 with Perlin noise: a noise value
                        // of 0.5 gives 0.475.
                        float mulch = mulchLayer >= 0 ? Mathf.Clamp01(0.25f + 0.45f * Mathf.PerlinNoise(pt.x * 0.45f + 31f, pt.y * 0.45f + 17f)) : 0f;
                        // Every existing layer is scaled by 1 − weight, and that same weight is
                        // then split between soil and mulch, so the cell's total paint is
                        // unchanged. For example, with weight 0.8 and mulch 0.475, the old layers
                        // keep 20%, soil gains 0.42 and mulch gains 0.38.
                        for (int k = 0; k < layerCount; k++)
                            maps[row, col, k] *= 1f - weight;
                        maps[row, col, soilLayer] += weight * (1f - mulch);
                        if (mulchLayer >= 0)
                            maps[row, col, mulchLayer] += weight * mulch;
                        painted++;
                    }
                }
                td.SetAlphamaps(x0, z0, maps);
            }

            // The tea plant is found by its texture name. If several prototypes match, the last
            // one wins.
            int teaLayer = -1;
            DetailPrototype stock = CoffeeStockPlant();
            DetailPrototype[] protos = td.detailPrototypes ?? new DetailPrototype[0];
            for (int i = 0; i < protos.Length; i++)
            {
                if (protos[i] != null && protos[i].prototypeTexture != null && protos[i].prototypeTexture.name == "LGW_d36")
                    teaLayer = i;
            }
            // If the ground has no tea plant, a copy of the stock plant is appended as a new
            // prototype and its index becomes the last. protos is read again so that the clearing
            // loop below also covers the new layer.
            if (teaLayer < 0 && stock != null)
            {
                DetailPrototype copy = new DetailPrototype
                {
                    prototypeTexture = stock.prototypeTexture,
                    prototype = stock.prototype,
                    usePrototypeMesh = stock.usePrototypeMesh,
                    renderMode = stock.renderMode,
                    minWidth = stock.minWidth,
                    maxWidth = stock.maxWidth,
                    minHeight = stock.minHeight,
                    maxHeight = stock.maxHeight,
                    noiseSpread = stock.noiseSpread,
                    bendFactor = stock.bendFactor,
                    healthyColor = stock.healthyColor,
                    dryColor = stock.dryColor
                };
                List<DetailPrototype> withTea = new List<DetailPrototype>(protos);
                withTea.Add(copy);
                td.detailPrototypes = withTea.ToArray();
                td.RefreshPrototypes();
                teaLayer = withTea.Count - 1;
                protos = td.detailPrototypes;
            }

            int detW = td.detailWidth;
            int detH = td.detailHeight;
            int bushSpots = 0;
            int cleared = 0;
            // The bush height later sets how high the cherries hang, with 1.8 m used when there is
            // no stock plant.
            float bushHeight = stock != null ? stock.minHeight : 1.8f;
            for (int i = 0; i < 3 && detW > 0; i++)
            {
                Vector2[] poly = outlines[i];
                Vector2[] inner = insets[i];
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (Vector2 corner in poly)
                {
                    minX = Mathf.Min(minX, corner.x);
                    maxX = Mathf.Max(maxX, corner.x);
                    minZ = Mathf.Min(minZ, corner.y);
                    maxZ = Mathf.Max(maxZ, corner.y);
                }
                float cellX = size.x / detW;
                float cellZ = size.z / detH;
                Vector3 lo = fr.TransformPoint(new Vector3(minX, 0f, minZ));
                Vector3 hi = fr.TransformPoint(new Vector3(maxX, 0f, maxZ));
                // Detail cells use floor on both sides, so each corner maps to the cell that
                // contains it, and a 1 by 1 block is accepted below.
                int x0 = Mathf.Clamp(Mathf.FloorToInt((lo.x - origin.x) / cellX), 0, detW - 1);
                int x1 = Mathf.Clamp(Mathf.FloorToInt((hi.x - origin.x) / cellX), 0, detW - 1);
                int z0 = Mathf.Clamp(Mathf.FloorToInt((lo.z - origin.z) / cellZ), 0, detH - 1);
                int z1 = Mathf.Clamp(Mathf.FloorToInt((hi.z - origin.z) / cellZ), 0, detH - 1);
                int w = x1 - x0 + 1;
                int h = z1 - z0 + 1;
                if (w < 1 || h < 1) continue;
                // inPlot marks cell centres inside the outline. grow also needs the cell to be
                // inside the 1 m inset and away from signs, so a 1 m band just inside each outline
                // is cleared of plants but given no bushes.
                bool[,] inPlot = new bool[h, w];
                bool[,] grow = new bool[h, w];
                for (int row = 0; row < h; row++)
                {
                    for (int col = 0; col < w; col++)
                    {
                        Vector3 local = fr.InverseTransformPoint(new Vector3(origin.x + (x0 + col + 0.5f) * cellX, fr.position.y, origin.z + (z0 + row + 0.5f) * cellZ));
                        Vector2 pt = new Vector2(local.x, local.z);
                        inPlot[row, col] = Inside(poly, pt);
                        grow[row, col] = inPlot[row, col] && Inside(inner, pt) && !nearSign(pt);
                    }
                }
                // Every detail layer is read and written back for the block, and only cells inside
                // the plot change. On the tea layer each such cell becomes 1 or 0, and on every
                // other layer any plant is removed and counted in cleared.
                for (int layer = 0; layer < protos.Length; layer++)
                {
                    int[,] density = td.GetDetailLayer(x0, z0, w, h, layer);
                    for (int row = 0; row < h; row++)
                    {
                        for (int col = 0; col < w; col++)
                        {
                            if (!inPlot[row, col]) continue;
                            if (layer == teaLayer)
                            {
                                density[row, col] = grow[row, col] ? 1 : 0;
                                if (grow[row, col]) bushSpots++;
                            }
                            else if (density[row, col] > 0)
                            {
                                density[row, col] = 0;
                                cleared++;
                            }
                        }
                    }
                    td.SetDetailLayer(x0, z0, layer, density);
                }
            }

            // The fixed seed makes the cluster positions come out the same on every build from the
            // same outlines.
            System.Random rng = new System.Random(4207);
            int clusters = 0;
            Material berryMat = CoffeeBerryMat();
            // With no tea layer, no cherries are placed.
            for (int i = 0; i < 3 && teaLayer >= 0; i++)
            {
                Vector2[] inner = insets[i];
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (Vector2 corner in inner)
                {
                    minX = Mathf.Min(minX, corner.x);
                    maxX = Mathf.Max(maxX, corner.x);
                    minZ = Mathf.Min(minZ, corner.y);
                    maxZ = Mathf.Max(maxZ, corner.y);
                }
                Mb berries = new Mb(1f, false);
                // The number of attempts is the inset's bounding-box area divided by
                // FfCherryEvery, and rejected points still use up an attempt. For example, a 20 by
                // 10 m box with FfCherryEvery 2 gives 100 attempts and at most 100 clusters.
                int tries = Mathf.RoundToInt((maxX - minX) * (maxZ - minZ) / FfCherryEvery);
                for (int n = 0; n < tries; n++)
                {
                    Vector2 pt = new Vector2(Mathf.Lerp(minX, maxX, (float)rng.NextDouble()), Mathf.Lerp(minZ, maxZ, (float)rng.NextDouble()));
                    if (!Inside(inner, pt) || nearSign(pt)) continue;
                    // Clusters sit above the ground at the point by 30% to 65% of the bush height,
                    // which is 0.54 to 1.17 m for a 1.8 m bush.
                    CherryCluster(berries, rng, new Vector3(pt.x, FrameGround(terr, fr, pt.x, pt.y) + bushHeight * (0.3f + 0.35f * (float)rng.NextDouble()), pt.y));
                    clusters++;
                }
                // Make is called once per plot, with the holder as parent, giving one object per
                // plot.
                berries.Make(holder.transform, "cherries, " + FireFishPlots[7 + i].label, berryMat);
            }

            int triangles = 0;
            // The triangle count for the report is each mesh's index count divided by 3, summed
            // over everything under the holder.
            foreach (MeshFilter filter in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null)
                    triangles += filter.sharedMesh.triangles.Length / 3;
            }
            return "the three coffee fields as Sage Hills' tea: "
                + (teaLayer < 0
                    ? "the game's tea plant ('LGW_d36') was NOT found - no bushes"
                    : "the game's tea plant 'LGW_d36' (ground plant " + teaLayer.ToString() + ", from " + (string.IsNullOrEmpty(_coffeeStockFrom) ? "this ground" : _coffeeStockFrom) + ") on " + bushSpots.ToString() + " plant spot(s)")
                + ", " + cleared.ToString() + " other ground plant spot(s) taken out of the plots, " + clusters.ToString()
                + " cluster(s) of cherries (" + triangles.ToString() + " triangles, three meshes, no colliders); the plots' ground "
                + painted.ToString() + " paint cell(s) of tilled soil (" + soilFrom + ") with darker mulch through it, feathered "
                + FfSoilFeather.ToString() + " m inside the outlines. In memory only.";
        }

        /// <summary>
        /// Paints a ring around the Coffee 2 plot, pushed out by CiPathOut, and a spur from the
        /// ring to _ciStepsFoot. The paint goes into the first existing layer of "Sand Path" or
        /// "Dirt", and the result is reported as text.
        /// </summary>
        string CoffeeIslandPath(Transform fr, Terrain terr)
        {
            TerrainData td = terr.terrainData;
            int pathLayer = LayerNamed(td, new string[] { "Sand Path", "Dirt" });
            if (pathLayer < 0)
                return "the ground has no path paint: no path is drawn.";
            Vector2[] plot = PolyOf(Coffee2Poly());
            // The centre is the plain average of the corners, and it is used only to push each
            // corner outward.
            Vector2 centre = Vector2.zero;
            foreach (Vector2 corner in plot) centre += corner;
            centre /= plot.Length;
            List<Vector2> ring = new List<Vector2>();
            // Each corner moves CiPathOut further from the centre along its own direction. With
            // CiPathOut 2, a corner 10 m east of the centre ends up 12 m east. Repeating the first
            // point afterwards closes the loop.
            foreach (Vector2 corner in plot)
                ring.Add(corner + (corner - centre).normalized * CiPathOut);
            ring.Add(ring[0]);
            Vector2 foot = _ciStepsFoot;
            // The spur starts at the nearest ring corner to the step foot, not at the nearest
            // point on an edge.
            Vector2 nearest = ring[0];
            foreach (Vector2 point in ring)
            {
                if ((point - foot).sqrMagnitude < (nearest - foot).sqrMagnitude)
                    nearest = point;
            }
            List<Vector2[]> segments = new List<Vector2[]>();
            for (int i = 0; i + 1 < ring.Count; i++)
                segments.Add(new Vector2[] { ring[i], ring[i + 1] });
            segments.Add(new Vector2[] { nearest, foot });

            Vector3 origin = terr.transform.position;
            Vector3 size = Vector3.Scale(td.size, terr.transform.lossyScale);
            int layerCount = td.alphamapLayers;
            int res = td.alphamapResolution;
            float cellX = size.x / res;
            float cellZ = size.z / res;
            // Painting is limited to this fixed frame-local rectangle, x from 155 to 235 and z
            // from −160 to −108, and any part of the path outside it is not painted.
            Vector3 lo = fr.TransformPoint(new Vector3(155f, 0f, -160f));
            Vector3 hi = fr.TransformPoint(new Vector3(235f, 0f, -108f));
            int x0 = Mathf.Clamp(Mathf.FloorToInt((lo.x - origin.x) / cellX), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((hi.x - origin.x) / cellX), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((lo.z - origin.z) / cellZ), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((hi.z - origin.z) / cellZ), 0, res - 1);
            int w = x1 - x0 + 1;
            int h = z1 - z0 + 1;
            // If the rectangle clamps to fewer than 2 cells on either axis, nothing is painted.
            if (w < 2 || h < 2)
                return "the islet is not on this ground.";
            float[,,] maps = td.GetAlphamaps(x0, z0, w, h);
            int painted = 0;
            float length = 0f;
            // The reported length adds up every segment, including the spur.
            foreach (Vector2[] segment in segments)
                length += (segment[1] - segment[0]).magnitude;
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    Vector3 local = fr.InverseTransformPoint(new Vector3(origin.x + (x0 + col + 0.5f) * cellX, fr.position.y, origin.z + (z0 + row + 0.5f) * cellZ));
                    Vector2 pt = new Vector2(local.x, local.z);
                    // This is the distance to the nearest segment. The point is projected onto the
                    // segment with t clamped to 0..1, and the Max keeps a zero-length spur from
                    // dividing by zero. For example, for the segment (0,0)–(10,0) and the point
                    // (4,3), t is 0.4 and the distance is 3.
                    float dist = float.MaxValue;
                    foreach (Vector2[] segment in segments)
                    {
                        Vector2 along = segment[1] - segment[0];
                        float t = Mathf.Clamp01(Vector2.Dot(pt - segment[0], along) / Mathf.Max(0.0001f, along.sqrMagnitude));
                        dist = Mathf.Min(dist, (pt - (segment[0] + along * t)).magnitude);
                    }
                    // Weight is full within 0.6 m of the centre line and fades to 0 at 1.5 m,
                    // which gives the 1.2 m width in the report. For example, at 1.05 m the weight
                    // is 0.5 before smoothing and 0.85.
                    float weight = 1f - Mathf.Clamp01((dist - CiPathHalf) / CiPathFeather);
                    if (weight <= 0.02f) continue;
                    // After smoothing, the weight is capped at 0.85, so even the path's centre
                    // keeps 15% of the paint that was there before.
                    weight = weight * weight * (3f - 2f * weight) * 0.85f;
                    for (int k = 0; k < layerCount; k++)
                        maps[row, col, k] *= 1f - weight;
                    // The same redistribution as the fields is used: the old layers shrink by the
                    // weight and the path layer gains it.
                    maps[row, col, pathLayer] += weight;
                    painted++;
                }
            }
            td.SetAlphamaps(x0, z0, maps);
            return "the path painted in the ground's own '" + td.terrainLayers[pathLayer].name + "': " + length.ToString("F0")
                + " m round Coffee 2 and to the foot of the house's west steps, " + 1.2f.ToString("F1")
                + " m wide with a soft edge (" + painted.ToString() + " paint cell(s) of " + cellX.ToString("F2") + " by "
                + cellZ.ToString("F2") + " m). In memory only.";
        }

        /// <summary>
        /// Builds the Fire Fish FarmSite from the class's constants. It marks three entries of
        /// native (RiceLine, index 6 and CoffeeLine) as true and attaches the crate places.
        /// </summary>
        FarmSite MakeFireFishSite()
        {
            FarmSite site = new FarmSite(FireFishPlots)
            {
                name = "Fire Fish",
                key = FireFishFarmKey,
                goName = FireFishFarmName,
                sceneryName = FireFishSceneryName,
                island = FireFishIsland,
                yardX = FireFishYard[0],
                yardZ = FireFishYard[1],
                yardYaw = FireFishYard[2],
                blurbs = FireFishBlurbs,
                noFlowers = true,
                padApart = true,
                padX = FireFishPad[0],
                padZ = FireFishPad[1],
                padYaw = FireFishPad[2],
                padText = "on the market floor in front of the pavilion"
            };
            site.native[RiceLine] = true;
            site.native[6] = true;
            site.native[CoffeeLine] = true;
            site.slots = FireFishCratePlaces;
            return site;
        }

        /// <summary>
        /// Only page 1 has text, and any other page returns null. The big paddy is priced at twice
        /// _fieldPrice, so a field price of 500 shows 1000.
        /// </summary>
        string FireFishGuide(int page)
        {
            if (page != 1) return null;
            return "Each small rice paddy and each orange orchard costs " + _fieldPrice.Value.ToString()
                + " Gold Lions, here or at the sign by it. The big paddy across the boardwalk costs " + (_fieldPrice.Value * 2).ToString()
                + "; its planting fee and fertilizer cost 2 times a small plot's, and it yields 2 times the crates."
                + " The sea floods it, so it grows rice and nothing else. A plot you buy is yours for good."
                + " Land is paid in Gold Lions; the work on it in " + LocalName + ".";
        }

        /// <summary>
        /// The island is looked up by its scene path first. Failing that, the Refs.islands entry is
        /// accepted only if its name contains "temple", in any case, and any exception yields null.
        /// </summary>
        Transform FireFishIslandObject()
        {
            GameObject found = GameObject.Find(FireFishIslandPath);
            if (found != null) return found.transform;
            try
            {
                if (Refs.islands != null && FireFishIsland < Refs.islands.Length && Refs.islands[FireFishIsland] != null
                    && Refs.islands[FireFishIsland].name.IndexOf("temple", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Refs.islands[FireFishIsland];
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Searches the root objects of every loaded scene for an active root with the scenery name
        /// that lies within 60 m of the island horizontally. A root with no IslandSceneryScene is
        /// accepted, but one that belongs to another island index is skipped.
        /// </summary>
        GameObject FireFishSceneryObject(Transform isl)
        {
            if (isl == null) return null;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null || root.name != FireFishSceneryName || !root.activeInHierarchy) continue;
                    IslandSceneryScene owner = root.GetComponent<IslandSceneryScene>();
                    if (owner != null && owner.parentIslandIndex != FireFishIsland) continue;
                    Vector3 offset = root.transform.position - isl.position;
                    if (new Vector2(offset.x, offset.z).magnitude < 60f) return root;
                }
            }
            return null;
        }

        /// <summary>
        /// The counter goes up on every caught exception, even past its limit. So after six islet
        /// or shrine warnings it stands at 6, and the Coffee Island tick can still log two more, at
        /// 6 and 7.
        /// </summary>
        void FireFishFarmTick()
        {
            try { FireFishIsletTick(); }
            catch (Exception e) { if (_fireFishNotes++ < 6) Logger.LogWarning("CalvoTix: Fire Fish's south-east islet - " + e.Message + "\n" + e.StackTrace); }
            try { FireFishShrineTick(); }
            catch (Exception e) { if (_fireFishNotes++ < 6) Logger.LogWarning("Sailwind Farming: the Fire Fish shrine - " + e.Message + "\n" + e.StackTrace); }
            // The islet and shrine ticks run even when farming is off, while everything below
            // needs the farm setting and the site.
            if (!_farm.Value || _fireFishFarm == null) return;
            if (_fireFishFarm.farmGo == null)
            {
                // The build waits until Due allows a try, the island is found and near, it has a
                // terrain, and BuildTurn grants this tick. If the turn is refused,
                // _fireFishBuildTry is reset to 0 and the build waits for a later tick.
                if (!AlveLia.IslandLoad.Due(ref _fireFishBuildTry, ref _fireFishBuildSeen, FireFishIsland, 10f)) return;
                Transform fIsland = FireFishIslandObject();
                if (fIsland == null) return;
                if (!AlveLia.IslandLoad.Near(fIsland)) return;
                Terrain fTerrain = fIsland.GetComponentInChildren<Terrain>();
                if (fTerrain == null) return;
                if (!AlveLia.IslandLoad.BuildTurn()) { _fireFishBuildTry = 0f; return; }
                FortMaterials(fIsland);
                BuildFireFishFarm(fIsland, fTerrain);
            }
            if (_fireFishFrame == null || _fireFishFarm.terr == null) return;
            if (!AlveLia.IslandLoad.Near(_fireFishFrame)) return;
            try { CoffeeIslandTick(); }
            catch (Exception e) { if (_fireFishNotes++ < 8) Logger.LogWarning("CalvoTix: Coffee Island - " + e.Message + "\n" + e.StackTrace); }
            // The cached scenery is reused while it is active, and otherwise it is searched for
            // around the frame's parent.
            GameObject scenery = (_fireFishScenery != null && _fireFishScenery.activeInHierarchy)
                ? _fireFishScenery
                : FireFishSceneryObject(_fireFishFrame.parent);
            // If the cached scenery has gone inactive and none is found, the tick returns and the
            // cached reference and managerDone are kept as they are. If nothing was ever cached
            // and nothing is found, FarmManager is simply not called.
            if (scenery == null && _fireFishScenery != null) return;
            if (scenery != _fireFishScenery)
            {
                _fireFishScenery = scenery;
                // managerDone is cleared whenever the scenery object changes, before FarmManager
                // is next called with it.
                _fireFishFarm.managerDone = false;
                if (scenery != null)
                    Logger.LogInfo("CalvoTix: Fire Fish's town scenery came - it stands "
                        + _fireFishFrame.InverseTransformPoint(scenery.transform.position).ToString("F2")
                        + " from the farm's frame, scale " + scenery.transform.lossyScale.x.ToString("F2")
                        + ", turned " + scenery.transform.eulerAngles.y.ToString("F0") + " degrees.");
            }
            if (scenery != null) FarmManager(_fireFishFarm, scenery);
        }
    }
}
