/*
 * Builds Fey Valley's new fields and house into the loaded island at run time, working in the farm
 * frame `_feyFrame`'s local x–z plane and converting to terrain cells through world space.
 * ShowFeyField redraws one field: FeySetGround clears or sows the terrain's ground plants, then
 * either raised beds (field 1) or crop rows are built under the frame. Wheat is sown as ground
 * plants only after EnsureFeyWheat has set `_feyWheatLayer` and filled the 32 by 32 `_feyWheat`
 * pattern; otherwise grain is drawn in rows. FeyPaint blends the field paint into the terrain's
 * splat maps once per terrain data. FeyHouseTick is polled repeatedly: it builds the house, then
 * drives FeyHouseHide's retry countdown until the game's own pieces are cut from the merged
 * scenery.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ----- Fey Valley's new fields ----------------------------------------------
        // Field 1 is the house garden (three raised beds); the others are grain or row
        // crops, or the game's own wheat as a ground plant where it could be brought in.
        private void ShowFeyField(int i, int crop, bool bare)
        {
            // Index `i` is zero-based: plot 0 is the garden and gets the smaller FeyGardenIn
            // inset, and every other plot gets FeyGrainIn.
            Terrain terr = _feyFarm.terr;
            float inset = i == 0 ? FeyGardenIn : FeyGrainIn;
            Vector2[] edge = InsetEdges(PolyOf(Plots[i].poly), inset);
            // Any earlier drawing of this field is dropped before a new one is made. Destroy only
            // takes effect at the end of the frame, so detaching first takes the old object out of
            // `_feyFrame`'s children at once.
            if (_feyFieldGo[i] != null)
            {
                _feyFieldGo[i].transform.SetParent(null, false);
                Destroy(_feyFieldGo[i]);
                _feyFieldGo[i] = null;
            }
            // Wheat needs all of these: a sown field, the wheat crop line, a wheat detail layer, a
            // copied pattern, and a plot other than the garden. If any one fails, the crop falls
            // back to rows.
            bool wheat = !bare && crop == WheatLine && _feyWheatLayer >= 0 && _feyWheat != null && i != 0;
            // This runs for every field, bare or sown, so the terrain's own ground plants are
            // always cleared inside the field. It returns a tuft count above zero only when wheat
            // is laid.
            int tufts = FeySetGround(terr, edge, wheat);
            int plants = 0;
            if (i == 0)
            {
                // The garden always gets a GameObject, even when bare. FeyGardenBeds is passed -1
                // as the crop, so it builds empty beds.
                GameObject garden = new GameObject("field 1 (the house garden, " + (bare ? "ploughed" : Lines[crop].name.ToLower()) + ")");
                garden.transform.SetParent(_feyFrame, false);
                plants = FeyGardenBeds(garden.transform, terr, bare ? -1 : crop, i);
                _feyFieldGo[i] = garden;
                _feyShownCrop[i] = crop;
                _feyShownBare[i] = bare;
                Logger.LogInfo("CalvoTix: Fey Valley, " + Plots[i].name + " - three raised beds, " + (bare ? "ploughed and empty." : Lines[crop].name.ToLower() + " (" + plants.ToString() + " plants)."));
                return;
            }
            // Bare fields and wheat fields get no GameObject here, so `_feyFieldGo[i]` stays null.
            // Their whole look comes from the terrain's ground plants.
            if (!bare && !wheat)
            {
                GameObject rowsGo = new GameObject("field " + (i + 1).ToString() + " (" + Lines[crop].name.ToLower() + ")");
                rowsGo.transform.SetParent(_feyFrame, false);
                Transform fr = _feyFrame;
                Vector2[] quad = InsetEdges(PlotQuad(Plots[i]), inset);
                // Returns the terrain height at a frame-local (x, z) as a height relative to the
                // frame's origin. SampleHeight measures from the terrain's own base, so the
                // terrain's y is added and the frame's y subtracted.
                Func<float, float, float> ground = (x, z) =>
                {
                    Vector3 world = fr.TransformPoint(new Vector3(x, 0f, z));
                    return terr.SampleHeight(world) + terr.transform.position.y - fr.position.y;
                };
                // Gives `_fieldShader` the farm shader when it has none, before CropRows is
                // called.
                if (_fieldShader == null)
                {
                    _fieldShader = _farmSh;
                }
                int rows;
                // The seed depends only on plot and crop, so redrawing the same field repeats the
                // same layout. For example, plot index 2 with crop 3 gives 2300 + 62 + 21 = 2383.
                plants = CropRows(rowsGo.transform, quad, crop, ground, new System.Random(2300 + i * 31 + crop * 7), out rows, null);
                _feyFieldGo[i] = rowsGo;
            }
            // The shown crop and bare flag are recorded for rows, wheat and bare fields alike,
            // even when no GameObject exists.
            _feyShownCrop[i] = crop;
            _feyShownBare[i] = bare;
            Logger.LogInfo("CalvoTix: Fey Valley, " + Plots[i].name + (bare ? " - ploughed and empty." : wheat ? " - the game's wheat (" + tufts.ToString() + " tufts)." : " - " + Lines[crop].name.ToLower() + " (" + plants.ToString() + " plants)."));
        }

        // The garden's raised beds: two courses of planks, four corner posts, a soil face
        // at 0.27 over the bed's foot, and the crop planted on that face.
        private int FeyGardenBeds(Transform field, Terrain terr, int crop, int plot)
        {
            // The bed boxes in FeyBeds are given in this container's coordinates: it sits at
            // FeyHouseC in the frame and is turned by FeyHouseYaw.
            Transform beds = new GameObject("raised beds").transform;
            beds.SetParent(field, false);
            beds.localPosition = new Vector3(FeyHouseC[0], 0f, FeyHouseC[1]);
            beds.localRotation = Quaternion.Euler(0f, FeyHouseYaw, 0f);
            // Used only to report terrain heights at each bed's corners in the log. The beds
            // themselves stand on the fixed foot height, not on the sampled ground.
            Func<float, float, float> ground = (x, z) =>
            {
                Vector3 world = beds.TransformPoint(new Vector3(x, 0f, z));
                return terr.SampleHeight(world) + terr.transform.position.y - beds.position.y;
            };
            // Fir trim planks are used when that material loads; otherwise the farm timber is
            // used. The choice also picks which Mb settings are used for the planks.
            Material planks = FeyWood("fir_trim.jpg");
            bool firWood = planks != null;
            if (!firWood)
            {
                planks = _farmTimber;
            }
            Material soil = Mat(_farmSh, Mottled(128, new Color32(78, 56, 40, 255), 10f, 8, 2207, 0.04f));
            Mb timber = firWood ? new Mb(3.6f, 0.9f, false) : new Mb(1.6f, true);
            Mb earth = new Mb(1.2f, false);
            int plants = 0;
            int bed = 0;
            // Each entry of FeyBeds is {x0, x1, z0, z1} in the beds' frame. `bed` counts the
            // entries so each bed gets its own planting seed.
            foreach (float[] box in FeyBeds)
            {
                float x0 = box[0];
                float x1 = box[1];
                float z0 = box[2];
                float z1 = box[3];
                // A fixed height of 58.99 in the farm frame's y, re-expressed in the beds' own y.
                // It is the same for every bed, so all beds share one level whatever the ground
                // under them does.
                float foot = 58.99f + (_feyFrame.position.y - beds.position.y);
                Logger.LogInfo("CalvoTix: Fey Valley garden bed " + bed.ToString() + " - its foot at " + foot.ToString("F2") + " (the farm's frame), ground at its corners " + ground(x0, z0).ToString("F2") + " " + ground(x1, z0).ToString("F2") + " " + ground(x0, z1).ToString("F2") + " " + ground(x1, z1).ToString("F2") + ", its middle " + ground((x0 + x1) * 0.5f, (z0 + z1) * 0.5f).ToString("F2") + "; the beds' frame at " + beds.position.ToString("F2") + " in the world, the farm's " + _feyFrame.position.ToString("F2") + ".");
                // There are two courses of 0.16 height, each 0.006 short of the next. Course 0
                // spans foot to foot + 0.154, and course 1 spans foot + 0.16 to foot + 0.314. The
                // long sides run the full x span and are 0.04 thick. The short sides fit between
                // them at z0 + 0.04 to z1 - 0.04, so the corners do not overlap.
                for (int course = 0; course < 2; course++)
                {
                    float bottom = foot + course * 0.16f;
                    float top = bottom + 0.16f - 0.006f;
                    timber.Timber(V(x0, bottom, z0), V(x1, top, z0 + 0.04f));
                    timber.Timber(V(x0, bottom, z1 - 0.04f), V(x1, top, z1));
                    timber.Timber(V(x0, bottom, z0 + 0.04f), V(x0 + 0.04f, top, z1 - 0.04f));
                    timber.Timber(V(x1 - 0.04f, bottom, z0 + 0.04f), V(x1, top, z1 - 0.04f));
                }
                // Four 0.07-square posts stand just inside the planks at each corner. They run
                // from 0.05 below the foot to foot + 0.35, so they stand a little above the top
                // plank at foot + 0.314.
                foreach (float px in new float[] { x0 + 0.04f, x1 - 0.04f - 0.07f })
                {
                    foreach (float pz in new float[] { z0 + 0.04f, z1 - 0.04f - 0.07f })
                    {
                        timber.Timber(V(px, foot - 0.05f, pz), V(px + 0.07f, foot + 0.32f + 0.03f, pz + 0.07f));
                    }
                }
                // The soil face lies flat 0.27 above the foot and fills the space inside the
                // planks, facing up.
                earth.Face(V(x0 + 0.04f, foot + 0.27f, z0 + 0.04f), V(x0 + 0.04f, foot + 0.27f, z1 - 0.04f), V(x1 - 0.04f, foot + 0.27f, z1 - 0.04f), V(x1 - 0.04f, foot + 0.27f, z0 + 0.04f), Vector3.up, Vector3.right, Vector3.forward);
                // One box collider covers the whole bed from 0.2 below the foot up to the soil
                // face, planks included.
                BoxCol(beds, "garden bed", V(x0, foot - 0.2f, z0), V(x1, foot + 0.27f, z1));
                if (crop >= 0)
                {
                    Transform fr = _feyFrame;
                    // Maps a beds-local (x, z) into the farm frame's x–z plane, because CropRows
                    // plants into `field`, which sits on `_feyFrame` with no offset of its own.
                    Func<float, float, Vector2> toFrame = (x, z) =>
                    {
                        Vector3 local = fr.InverseTransformPoint(beds.TransformPoint(new Vector3(x, 0f, z)));
                        return new Vector2(local.x, local.z);
                    };
                    // The planting area is inset 0.14 from the bed's outer edge, which leaves 0.10
                    // of soil clear inside the planks.
                    Vector2[] inner = new Vector2[] { toFrame(x0 + 0.14f, z0 + 0.14f), toFrame(x0 + 0.14f, z1 - 0.14f), toFrame(x1 - 0.14f, z1 - 0.14f), toFrame(x1 - 0.14f, z0 + 0.14f) };
                    // The soil face's height converted to the farm frame. The constant ground
                    // function below puts every plant on the soil rather than on the terrain.
                    float soilTop = foot + 0.27f + beds.position.y - fr.position.y;
                    int rows;
                    // Adding bed * 101 to the field's seed gives each bed its own layout. For
                    // example, plot 0, crop 2, bed 1 gives 2300 + 0 + 14 + 101 = 2415.
                    plants += CropRows(field, inner, crop, (x, z) => soilTop, new System.Random(2300 + plot * 31 + crop * 7 + bed * 101), out rows, null);
                }
                bed++;
            }
            // `timber` and `earth` collect pieces from every bed, and Make is called once after
            // the loop for each material.
            timber.Make(beds, "bed planks", planks);
            earth.Make(beds, "bed soil", soil);
            return plants;
        }

        // Clears the ground plants inside a field; with wheat, lays the copied wheat
        // pattern in its place. Returns the tufts laid.
        private int FeySetGround(Terrain terr, Vector2[] poly, bool wheat)
        {
            TerrainData data = terr.terrainData;
            int width = data.detailWidth;
            int height = data.detailHeight;
            DetailPrototype[] protos = data.detailPrototypes;
            // A terrain with no detail grid or no detail prototypes has nothing to clear or sow,
            // so 0 tufts are reported.
            if (width <= 0 || height <= 0 || protos == null || protos.Length == 0)
            {
                return 0;
            }
            Vector3 origin = terr.transform.position;
            Vector3 size = data.size;
            // Size of one detail cell in world units. For example, a 500-unit terrain with a
            // 1000-cell detail grid gives 0.5 per cell.
            float cellX = size.x / width;
            float cellZ = size.z / height;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (Vector2 v in poly)
            {
                minX = Mathf.Min(minX, v.x);
                maxX = Mathf.Max(maxX, v.x);
                minZ = Mathf.Min(minZ, v.y);
                maxZ = Mathf.Max(maxZ, v.y);
            }
            // The polygon's frame-space bounding box corners are taken to world space. Min and max
            // are taken again afterwards because the frame's rotation can swap which corner is
            // lower.
            Vector3 lo = _feyFrame.TransformPoint(new Vector3(minX, 0f, minZ));
            Vector3 hi = _feyFrame.TransformPoint(new Vector3(maxX, 0f, maxZ));
            // A world position becomes a detail-cell index by flooring its offset from the terrain
            // origin over the cell size, clamped into the grid. For example, an origin x of 100,
            // cellX of 0.5 and a world x of 110.3 give floor(20.6) = 20.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.x, hi.x) - origin.x) / cellX), 0, width - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(lo.x, hi.x) - origin.x) / cellX), 0, width - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.z, hi.z) - origin.z) / cellZ), 0, height - 1);
            int z1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(lo.z, hi.z) - origin.z) / cellZ), 0, height - 1);
            int cols = x1 - x0 + 1;
            int rows = z1 - z0 + 1;
            if (cols <= 0 || rows <= 0)
            {
                return 0;
            }
            // Which cells have their centre inside the field is worked out once and shared by
            // every detail layer below.
            bool[,] inside = new bool[rows, cols];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // Each cell's centre (index + 0.5) is taken back into the frame at the frame's
                    // own height, so Inside tests it in the same plane as the polygon.
                    Vector3 local = _feyFrame.InverseTransformPoint(new Vector3(origin.x + (x0 + col + 0.5f) * cellX, _feyFrame.position.y, origin.z + (z0 + row + 0.5f) * cellZ));
                    inside[row, col] = Inside(poly, new Vector2(local.x, local.z));
                }
            }
            int laid = 0;
            for (int layer = 0; layer < protos.Length; layer++)
            {
                // GetDetailLayer returns the block indexed [z, x], matching `row` and `col` here.
                int[,] cells = data.GetDetailLayer(x0, z0, cols, rows, layer);
                bool sowWheat = wheat && layer == _feyWheatLayer && _feyWheat != null;
                int patRows = sowWheat ? _feyWheat.GetLength(0) : 1;
                int patCols = sowWheat ? _feyWheat.GetLength(1) : 1;
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        if (inside[row, col])
                        {
                            // Inside the field, every layer is zeroed except the wheat layer when
                            // sowing. The wheat layer takes the 32 by 32 pattern, tiled by
                            // absolute detail coordinates, so adjacent fields join without a seam.
                            // For example, cell z 70 reads pattern row 70 % 32 = 6.
                            int count = sowWheat ? _feyWheat[(z0 + row) % patRows, (x0 + col) % patCols] : 0;
                            cells[row, col] = count;
                            laid += count;
                        }
                    }
                }
                // The whole block is written back. Cells outside the polygon keep the values that
                // were read, so only the field's inside changes.
                data.SetDetailLayer(x0, z0, layer, cells);
            }
            return laid;
        }

        // Finds the game's wheat ('LGW_d35') on another island's ground, adds it as a
        // ground plant of Fey Valley's terrain if missing, and keeps the densest
        // 32 by 32 patch of it as the pattern to sow.
        private void EnsureFeyWheat(Terrain terr)
        {
            if (terr == null)
            {
                return;
            }
            TerrainData data = terr.terrainData;
            // Work is skipped when this terrain data was already handled. A `_feyWheatLayer` of -2
            // forces a fresh search even for the same data.
            if (data == _feyWheatTd && _feyWheatLayer != -2)
            {
                return;
            }
            _feyWheatTd = data;
            // State is reset before the search. Any early return below leaves `_feyWheat` null, so
            // ShowFeyField draws grain in rows.
            _feyWheatLayer = -1;
            _feyWheat = null;
            try
            {
                DetailPrototype[] protos = data.detailPrototypes ?? new DetailPrototype[0];
                // Looks for wheat already among Fey Valley's own ground plants. If several match,
                // the last one wins.
                for (int l = 0; l < protos.Length; l++)
                {
                    if (protos[l] != null && protos[l].prototypeTexture != null && protos[l].prototypeTexture.name == "LGW_d35")
                    {
                        _feyWheatLayer = l;
                    }
                }
                TerrainData source = null;
                int sourceLayer = -1;
                string sourceName = "";
                // Islands are tried in this order, and the search stops at the first one whose
                // terrain holds a 'LGW_d35' prototype.
                foreach (int island in new int[] { 17, 20, 17, 18 })
                {
                    if (source != null)
                    {
                        break;
                    }
                    Transform root = null;
                    // A failure while reading the island list only skips that island.
                    try
                    {
                        if (Refs.islands != null && island >= 0 && island < Refs.islands.Length)
                        {
                            root = Refs.islands[island];
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (root == null)
                    {
                        continue;
                    }
                    // Inactive terrains are included. A terrain sharing Fey Valley's own data is
                    // skipped so the wheat is not copied from itself.
                    foreach (Terrain other in root.GetComponentsInChildren<Terrain>(true))
                    {
                        if (other == null || other.terrainData == null || other.terrainData == data)
                        {
                            continue;
                        }
                        DetailPrototype[] otherProtos = other.terrainData.detailPrototypes;
                        if (otherProtos == null)
                        {
                            continue;
                        }
                        for (int u = 0; u < otherProtos.Length; u++)
                        {
                            if (otherProtos[u] != null && otherProtos[u].prototypeTexture != null && otherProtos[u].prototypeTexture.name == "LGW_d35")
                            {
                                source = other.terrainData;
                                sourceLayer = u;
                                sourceName = root.name;
                            }
                        }
                        if (source != null)
                        {
                            break;
                        }
                    }
                }
                if (source == null)
                {
                    Logger.LogWarning("CalvoTix: no ground with the game's wheat ('LGW_d35') was found - Fey Valley's grain is drawn in rows.");
                    return;
                }
                // The prototype is copied across only when Fey Valley lacks it. The copy becomes
                // the last layer, so the new layer index is the old count.
                if (_feyWheatLayer < 0)
                {
                    DetailPrototype from = source.detailPrototypes[sourceLayer];
                    DetailPrototype copy = new DetailPrototype
                    {
                        prototypeTexture = from.prototypeTexture,
                        prototype = from.prototype,
                        usePrototypeMesh = from.usePrototypeMesh,
                        renderMode = from.renderMode,
                        minWidth = from.minWidth,
                        maxWidth = from.maxWidth,
                        minHeight = from.minHeight,
                        maxHeight = from.maxHeight,
                        noiseSpread = from.noiseSpread,
                        bendFactor = from.bendFactor,
                        healthyColor = from.healthyColor,
                        dryColor = from.dryColor
                    };
                    List<DetailPrototype> all = new List<DetailPrototype>(protos);
                    all.Add(copy);
                    data.detailPrototypes = all.ToArray();
                    data.RefreshPrototypes();
                    _feyWheatLayer = all.Count - 1;
                }
                int srcWidth = source.detailWidth;
                int srcHeight = source.detailHeight;
                // A source grid smaller than one 32 by 32 tile in either direction gives no
                // pattern, so wheat is marked unavailable. A prototype appended above stays on the
                // terrain.
                if (srcWidth < 32 || srcHeight < 32)
                {
                    _feyWheatLayer = -1;
                    return;
                }
                int[,] cells = source.GetDetailLayer(0, 0, srcWidth, srcHeight, sourceLayer);
                long best = 0L;
                int bestX = 0;
                int bestZ = 0;
                // The scan covers non-overlapping 32-cell tiles stepped by 32, and any leftover
                // strip at the far edges is not scanned. A 100-wide grid, for example, is tried at
                // x 0, 32 and 64. Only a strictly larger sum replaces the best, so the first of
                // equal tiles is kept.
                for (int z = 0; z + 32 <= srcHeight; z += 32)
                {
                    for (int x = 0; x + 32 <= srcWidth; x += 32)
                    {
                        long sum = 0L;
                        for (int dz = 0; dz < 32; dz++)
                        {
                            for (int dx = 0; dx < 32; dx++)
                            {
                                sum += cells[z + dz, x + dx];
                            }
                        }
                        if (sum > best)
                        {
                            best = sum;
                            bestX = x;
                            bestZ = z;
                        }
                    }
                }
                // A source layer whose every scanned tile is empty leaves no pattern worth sowing.
                if (best <= 0L)
                {
                    Logger.LogWarning("CalvoTix: the ground of '" + sourceName + "' holds no wheat to copy - Fey Valley's grain is drawn in rows.");
                    _feyWheatLayer = -1;
                    return;
                }
                // The densest tile is copied as-is and becomes the pattern FeySetGround tiles
                // across wheat fields.
                _feyWheat = new int[32, 32];
                for (int dz = 0; dz < 32; dz++)
                {
                    for (int dx = 0; dx < 32; dx++)
                    {
                        _feyWheat[dz, dx] = cells[bestZ + dz, bestX + dx];
                    }
                }
                Logger.LogInfo("CalvoTix: Fey Valley's ground has no wheat of its own - the game's wheat ('LGW_d35') brought from the ground of '" + sourceName + "' as ground plant " + _feyWheatLayer.ToString() + " of " + data.detailPrototypes.Length.ToString() + ", its pattern " + 32.ToString() + " x " + 32.ToString() + " spots with " + best.ToString() + " tufts. In memory only.");
            }
            catch (Exception e)
            {
                // Any exception leaves wheat unavailable, so the fields fall back to rows.
                _feyWheatLayer = -1;
                _feyWheat = null;
                Logger.LogWarning("CalvoTix: bringing the game's wheat to Fey Valley's ground - " + e.Message + " - its grain is drawn in rows.");
            }
        }

        // Paints the sown fields with the ground's own field layer, feathered past
        // each field's edge.
        private void FeyPaint()
        {
            Terrain terr = _feyFarm != null ? _feyFarm.terr : null;
            if (terr == null || _feyFrame == null)
            {
                return;
            }
            TerrainData data = terr.terrainData;
            // Each terrain data is painted only once; a different terrain data is painted afresh.
            if (data == _feyPaintDone)
            {
                return;
            }
            _feyPaintDone = data;
            // Without a layer under one of these names there is no paint to use, and the terrain
            // is left untouched.
            int fieldLayer = LayerNamed(data, new string[] { "Field 2", "Field 1" });
            if (fieldLayer < 0)
            {
                Logger.LogInfo("CalvoTix: Fey Valley's ground has no field paint - the new fields keep their ground.");
                return;
            }
            int layers = data.alphamapLayers;
            int res = data.alphamapResolution;
            Vector3 origin = terr.transform.position;
            Vector3 size = data.size;
            float cellX = size.x / res;
            float cellZ = size.z / res;
            int painted = 0;
            // The plots come from FeySown and are indexed into FeyPlots. Plot 0 is feathered 0.6
            // and the others 1.5.
            foreach (int plot in FeySown)
            {
                Vector2[] poly = PolyOf(FeyPlots[plot].poly);
                float feather = plot == 0 ? 0.6f : 1.5f;
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minZ = float.MaxValue;
                float maxZ = float.MinValue;
                foreach (Vector2 v in poly)
                {
                    minX = Mathf.Min(minX, v.x);
                    maxX = Mathf.Max(maxX, v.x);
                    minZ = Mathf.Min(minZ, v.y);
                    maxZ = Mathf.Max(maxZ, v.y);
                }
                // The box is widened by the feather, and floor/ceil on its edges take in every
                // partly covered cell, so the feathered border is painted in full.
                Vector3 lo = _feyFrame.TransformPoint(new Vector3(minX - feather, 0f, minZ - feather));
                Vector3 hi = _feyFrame.TransformPoint(new Vector3(maxX + feather, 0f, maxZ + feather));
                int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.x, hi.x) - origin.x) / cellX), 0, res - 1);
                int x1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(lo.x, hi.x) - origin.x) / cellX), 0, res - 1);
                int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.z, hi.z) - origin.z) / cellZ), 0, res - 1);
                int z1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(lo.z, hi.z) - origin.z) / cellZ), 0, res - 1);
                int cols = x1 - x0 + 1;
                int rows = z1 - z0 + 1;
                if (cols <= 0 || rows <= 0)
                {
                    continue;
                }
                float[,,] maps = data.GetAlphamaps(x0, z0, cols, rows);
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        Vector3 local = _feyFrame.InverseTransformPoint(new Vector3(origin.x + (x0 + col + 0.5f) * cellX, _feyFrame.position.y, origin.z + (z0 + row + 0.5f) * cellZ));
                        Vector2 at = new Vector2(local.x, local.z);
                        // Cells inside the field weigh 1. Outside, the weight falls linearly to 0
                        // at `feather` from the edge. For example, 0.75 from the edge with a
                        // feather of 1.5 gives 0.5.
                        float weight = Inside(poly, at) ? 1f : 1f - Mathf.Clamp01(EdgeDistance(poly, at) / feather);
                        // Cells with almost no weight are left as they were.
                        if (weight <= 0.01f)
                        {
                            continue;
                        }
                        // The weight is eased with smoothstep. For example, 0.8 becomes 0.64 × 1.4
                        // = 0.896, while 0.5 stays 0.5.
                        weight = weight * weight * (3f - 2f * weight);
                        // All layers are scaled by 1 − weight and the weight is added to the field
                        // layer, so the cell's total stays at whatever it summed to before. For
                        // example, pure grass with a weight of 0.896 becomes 0.104 grass and 0.896
                        // field.
                        for (int layer = 0; layer < layers; layer++)
                        {
                            maps[row, col, layer] *= 1f - weight;
                        }
                        maps[row, col, fieldLayer] += weight;
                        painted++;
                    }
                }
                // Each field is read from and written to the terrain in turn, so where feathered
                // borders overlap, the later field blends over the earlier one's result.
                data.SetAlphamaps(x0, z0, maps);
            }
            Logger.LogInfo("CalvoTix: Fey Valley's new fields (the garden and the four grain fields) painted with the ground's '" + data.terrainLayers[fieldLayer].name + "' - " + painted.ToString() + " paint cell(s), feathered. In memory only.");
        }

        // ----- Fey Valley's house ---------------------------------------------------
        // Builds the house once the island is loaded and the game's own big house, its
        // wing and the wing's door are found; afterwards keeps hiding the game's pieces
        // until the merged scenery has them to cut.
        private bool FeyHouseTick(Transform scen)
        {
            // The return value is true only on paths reached after the island is due and the
            // game's pieces are found, that is, when a build was attempted or is waiting for its
            // turn. Every other path returns false.
            if (_feyFrame == null || _feyFarm == null || _feyFarm.terr == null || scen == null)
            {
                return false;
            }
            // Once the house exists, this method only drives FeyHouseHide's countdown, trying at
            // most once every `_feyHideAgain` interval.
            if (_feyHouseGo != null)
            {
                if (_feyHideTries > 0 && Time.time > _feyHideAgain)
                {
                    try
                    {
                        string report = FeyHouseHide(scen);
                        // The report is logged only when the countdown has ended, either by a
                        // successful cut or by running out of tries.
                        if (_feyHideTries == 0)
                        {
                            Logger.LogInfo("CalvoTix: Fey Valley -" + report);
                        }
                    }
                    catch (Exception e)
                    {
                        _feyHideTries = 0;
                        Logger.LogWarning("CalvoTix: taking the game's own house out of Fey Valley's town - " + e.Message);
                    }
                }
                return false;
            }
            if (_feyHouseTried)
            {
                return false;
            }
            if (!AlveLia.IslandLoad.Due(ref _feyHouseTry, ref _feyHouseSeen, FeyIsland, 20f))
            {
                return false;
            }
            Transform big, wing, xdoor;
            if (!FeyHousePieces(scen, out big, out wing, out xdoor))
            {
                // This warning is logged at most three times; later misses stay silent.
                if (_feyHouseNotes++ < 3)
                {
                    Logger.LogWarning("CalvoTix: Fey Valley's big house, its wing or the wing's door ('ita_building_1', 'ita_building_4 (1)', 'ita extra door') is not in the town where it was measured - no house to buy yet.");
                }
                return false;
            }
            if (!AlveLia.IslandLoad.BuildTurn())
            {
                _feyHouseTry = 0f;
                return true;
            }
            // Counts the attempts that reach the build. The 31st gives up for good and calls
            // FeyHoldOff.
            if (++_feyHouseTries > 30)
            {
                _feyHouseTried = true;
                FeyHoldOff();
                Logger.LogWarning("CalvoTix: the big house's triangles never came readable from Fey Valley's merged meshes (30 looks) - no house to buy this time.");
                return false;
            }
            try
            {
                string built = BuildFeyHouse2(scen, big, wing, xdoor, _feyFrame, _feyFarm.terr);
                // A null result means the house could not be built yet, so `_feyHouseTried` stays
                // false and the next due check tries again.
                if (built == null)
                {
                    return true;
                }
                _feyHouseTried = true;
                Logger.LogInfo("CalvoTix: Fey Valley's house built - " + built);
            }
            catch (Exception e)
            {
                // On failure, any partly built house is destroyed. Every collider under the three
                // game pieces, inactive ones included, is enabled, and `_fHouse` is detached from
                // a building.
                _feyHouseTried = true;
                if (_feyHouseGo != null)
                {
                    Destroy(_feyHouseGo);
                    _feyHouseGo = null;
                }
                FeyHoldOff();
                foreach (Transform piece in new Transform[] { big, wing, xdoor })
                {
                    if (piece != null)
                    {
                        foreach (Collider col in piece.GetComponentsInChildren<Collider>(true))
                        {
                            col.enabled = true;
                        }
                    }
                }
                if (_fHouse != null)
                {
                    _fHouse.building = null;
                }
                Logger.LogWarning("CalvoTix: building Fey Valley's house - " + e.Message + " - the game's own house stays as it is.\n" + e.StackTrace);
            }
            return true;
        }

        // The game's big house, its wing and the wing's door, each the nearest one
        // within four metres of where it was measured.
        private bool FeyHousePieces(Transform scen, out Transform big, out Transform wing, out Transform xdoor)
        {
            big = null;
            wing = null;
            xdoor = null;
            // The search is capped at 4 units, and a piece exactly 4 away does not count. The
            // distance is measured in the frame's x–z plane, ignoring height.
            float bigBest = 4f;
            float wingBest = 4f;
            float doorBest = 4f;
            if (scen == null || _feyFrame == null)
            {
                return false;
            }
            // Only direct children of `scen` are examined. Names are matched by prefix, so
            // numbered copies such as 'ita_building_4 (1)' match and distance decides between
            // them.
            foreach (Transform child in scen)
            {
                if (child == null)
                {
                    continue;
                }
                string n = child.name;
                bool isBig = n.StartsWith("ita_building_1");
                bool isWing = n.StartsWith("ita_building_4");
                bool isDoor = n.StartsWith("ita extra door");
                if (!isBig && !isWing && !isDoor)
                {
                    continue;
                }
                Vector3 local = _feyFrame.InverseTransformPoint(child.position);
                float[] at = isBig ? FeyBigAt : isWing ? FeyWingAt : FeyXDoorAt;
                float dist = new Vector2(local.x - at[0], local.z - at[1]).magnitude;
                if (isBig)
                {
                    if (dist < bigBest)
                    {
                        bigBest = dist;
                        big = child;
                    }
                }
                else if (isWing)
                {
                    if (dist < wingBest)
                    {
                        wingBest = dist;
                        wing = child;
                    }
                }
                else if (dist < doorBest)
                {
                    doorBest = dist;
                    xdoor = child;
                }
            }
            return big != null && wing != null && xdoor != null;
        }

        /// <summary>
        /// Cuts the game's big house, wing and door out of the merged scenery through HideScenery,
        /// limited to the 'buildings_M_paint' material, then handles the bushes and planters. Each
        /// of those two steps is in its own try, so one failing does not stop the other. When
        /// nothing is cut, retries count down: a count of 0 starts at 8, and each later miss takes
        /// one off, 4 seconds apart. Any cut, or missing pieces, ends the countdown by setting it
        /// to 0. It returns a text report that FeyHouseTick logs.
        /// </summary>
        private string FeyHouseHide(Transform scen)
        {
            if (_feyHouseGo == null)
            {
                return "";
            }
            Transform big, wing, xdoor;
            if (!FeyHousePieces(scen, out big, out wing, out xdoor))
            {
                _feyHideTries = 0;
                return " The big house's own pieces were not found in the town - ours may stand in theirs.";
            }
            int cut = HideScenery(scen, new List<Transform> { big, wing, xdoor }, _feyCut, new string[] { "buildings_M_paint" });
            try
            {
                FeyHideBushes(scen, _feyHouseGo.transform);
            }
            catch (Exception e)
            {
                Logger.LogWarning("CalvoTix: the bushes at Fey Valley's house - " + e.Message);
            }
            try
            {
                FeyHidePlanters(scen, _feyHouseGo.transform.Find("wing (where the game has it)"));
            }
            catch (Exception e)
            {
                Logger.LogWarning("CalvoTix: the flower boxes' plants at Fey Valley's house - " + e.Message);
            }
            if (cut == 0)
            {
                _feyHideTries = _feyHideTries == 0 ? 8 : _feyHideTries - 1;
                _feyHideAgain = Time.time + 4f;
                if (_feyHideTries <= 0)
                {
                    return " The big house's own pieces were never found in the town's merged meshes - ours may stand in theirs.";
                }
                return " The big house's own pieces: the town's merged meshes had none of them to cut yet - tried again in a moment.";
            }
            _feyHideTries = 0;
            return " The big house's own pieces taken out again (" + cut.ToString() + " merged triangle(s) cut): ours stands in their place.";
        }

        // The town's bushes standing inside the new house's footprint.
        private int FeyHideBushes(Transform scen, Transform house)
        {
            // Only direct children named with the 'bush' prefix are collected. They must stand
            // strictly inside the house-local box x 4 to 7.2, z -5 to 3.4.
            List<Transform> bushes = new List<Transform>();
            foreach (Transform child in scen)
            {
                if (child != null && child.name.StartsWith("bush"))
                {
                    Vector3 local = house.InverseTransformPoint(child.position);
                    if (local.x > 4f && local.x < 7.2f && local.z > -5f && local.z < 3.4f)
                    {
                        bushes.Add(child);
                    }
                }
            }
            if (bushes.Count == 0)
            {
                return 0;
            }
            // Distinct material names from every renderer on those bushes, inactive ones included,
            // limit HideScenery to the bushes' own materials.
            List<string> materials = new List<string>();
            foreach (Transform bush in bushes)
            {
                foreach (Renderer rend in bush.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in rend.sharedMaterials)
                    {
                        if (m != null && !materials.Contains(m.name))
                        {
                            materials.Add(m.name);
                        }
                    }
                }
            }
            if (materials.Count != 0)
            {
                return HideScenery(scen, bushes, _feyCut, materials.ToArray());
            }
            return 0;
        }
    }
}
