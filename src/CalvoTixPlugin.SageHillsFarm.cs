using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ---- South Island - the farm on Sage Hills ------------------------------------
        private void SageFarmTick()
        {
            if (!_farm.Value) return;                                 // the shared switch
            if (_sageFarm == null) return;
            if (_sageFarm.farmGo == null)
            {
                if (!IslandLoad.Due(ref _sageBuildTry, ref _sageBuildSeen, 13, 10f)) return;
                Transform island = SageIslandObject();
                if (island == null) return;
                if (!IslandLoad.Near(island)) return;                 // the hill is there
                Terrain t = island.GetComponentInChildren<Terrain>();
                if (t == null) { _sageBuildTry = 0; return; }
                if (!IslandLoad.BuildTurn()) { _sageBuildTry = 0; return; }
                FortMaterials(island);
                BuildSageFarm(island, t);
                if (_sageFrame != null) IslandLoad.Join(_sageFrame.gameObject);
                return;
            }
            if (_sageFrame == null || _sageFarm.terr == null) return;
            // The kept town is reused only while active. Otherwise the island is searched again.
            GameObject scen = _sageScenery != null && _sageScenery.activeInHierarchy ? _sageScenery : SageSceneryObject(_sageFrame.parent);
            if (scen == null && _sageScenery != null) return;         // the town sits hidden - waiting for its showing
            if (scen != _sageScenery)
            {
                if (scen != null && !IslandLoad.BuildTurn()) return;   // the town came - one turn a frame
                _sageScenery = scen;
                // Only a change of town reaches here, since a hidden town returns above with
                // _sageScenery kept.
                _sageFarm.managerDone = false;                        // the manager is set up again with the new town
                if (scen != null)
                {
                    try { SageSceneryCame(scen.transform); }
                    catch (Exception e) { Logger.LogWarning("CalvoTix: Sage Hills's town - " + e.Message + "\n" + e.StackTrace); }
                }
            }
            if (scen != null) FarmManager(_sageFarm, scen);           // the manager, once the town is there
            try
            {
                // the town's parcels, each ticked in turn
                foreach (MaleficEstate e in SageEstates) EstateTickOne(e);
                RainBoxesTick();                     // an estate's new rain barrels - one turn a frame
            }
            catch (Exception e)
            {
                // One counter serves both catches, so at most four warnings come from the two
                // together.
                if (_sageNotes++ < 4) Logger.LogWarning("CalvoTix: Sage Hills's houses - " + e.Message);
            }
            try { SageFieldsNear(); }                                 // the fields come up where the player is
            catch (Exception e)
            {
                if (_sageNotes++ < 4) Logger.LogWarning("CalvoTix: Sage Hills's fields - " + e.Message);
            }
            if (!IslandLoad.Near(13)) return;                         // the rest of the cuts and the barns wait for the hill to be there
            if (scen != null && SageHouseTick(scen.transform)) return; // the house's floors and walls come once, one turn a frame
            if (!_sageBarnsTried && IslandLoad.BuildTurn())
            {
                // The flag is set before building, so a barn that throws is not tried again every
                // frame.
                _sageBarnsTried = true;
                for (int which = 0; which < 2; which++)               // the west barn, then the east one
                {
                    float[] sb = which == 0 ? SageBarnW : SageBarnE;
                    MaleficEstate bh = which == 0 ? _sBarnW : _sBarnE;
                    string nm = which == 0 ? "Sage Hills west" : "Sage Hills east";
                    // Each barn has its own catch, so a failed west barn still lets the east one
                    // be built.
                    try
                    {
                        BuildFarmBarn(_sageFrame, _sageFarm.terr, sb, bh, nm);
                        if (bh.building != null) Logger.LogInfo("CalvoTix: " + nm + "'s barn - " + SageBarnPosts(bh.building.transform, _sageFarm.terr, sb[3], sb[4]));
                    }
                    catch (Exception e) { Logger.LogWarning("CalvoTix: building " + nm + "'s barn - " + e.Message + "\n" + e.StackTrace); }
                }
            }
        }

        private void BuildSageFarm(Transform island, Terrain terr)
        {
            Transform prev = island.Find(SageFrameName);              // a reload never doubles the frame
            // Destroy only takes effect at the end of the frame, so the old frame is detached
            // first; otherwise it would still sit under the island beside the new one.
            if (prev != null) { prev.SetParent(null, false); Destroy(prev.gameObject); }
            GameObject gfr = new GameObject(SageFrameName);
            Transform fr = gfr.transform;
            fr.SetParent(island, false);                              // turned with the island
            Vector3 isc = island.lossyScale;
            // The frame's own scale undoes the island's, so frame units stay metres: an island at
            // scale 2 gives the frame 0.5 and a net scale of 1. The 0.001 floor keeps a zero scale
            // from dividing by zero.
            fr.localScale = new Vector3(1f / Mathf.Max(0.001f, isc.x), 1f / Mathf.Max(0.001f, isc.y), 1f / Mathf.Max(0.001f, isc.z));
            fr.rotation = Quaternion.identity;                        // whatever the island's turn is, the frame stands free of it
            fr.position = island.position;
            _sageFrame = fr;
            // With _sageShownCrop cleared, the next SageFields lays every parcel again.
            _sageShownCrop = null; _sageFieldGo = null; _sageScenery = null;  // a new frame - the pieces to build again
            _sageBarnsTried = false;
            _sageHouseTried = false; _sageHouseTry = 0f; _sageHouseGo = null; _sageHouseTries = 0;  // and the parcels' houses to raise again
            foreach (MaleficEstate e in SageEstates) if (e != null) e.building = null;
            if (_fieldShader == null) _fieldShader = _farmSh;         // the field pieces take the lit shader like the rest
            string ground = SageGround(terr);                         // this copy's ground, read once
            Farm(_sageFarm, fr, terr, _farmSh, _farmTimber, _farmBoards);
            // the yard is cleared and the parcels' rows laid when the player is there
            OnSite(_sageFarm, delegate
            {
                int cleared = ClearGrassAround(terr, fr.TransformPoint(new Vector3(SageYard[0], 0f, SageYard[1])), 6f)
                            + ClearGrassAround(terr, fr.TransformPoint(new Vector3(SageHouseAt[0], 0f, SageHouseAt[1])), 8.5f);
                SageFields();                                         // every parcel's row, where the player can be
                for (int i = 0; i + 1 < SageTeaSigns.Length; i += 2)  // and the tea sign's posts clear of the odd tuft
                    cleared += ClearGrassAround(terr, fr.TransformPoint(new Vector3(SageTeaSigns[i], 0f, SageTeaSigns[i + 1])), 1.2f);
                if (_pad != null) foreach (Vector2 p in SageCratePlaces)
                    cleared += ClearGrassAround(terr, _pad.TransformPoint(new Vector3(p.x, 0f, p.y)), 0.9f);
                Logger.LogInfo("CalvoTix: the Sage Hills farm built - " + SagePlots.Length + " plots, the yard cleared of " + cleared
                    + " tuft(s), the frame at " + fr.position + " (island scale " + isc.x + ", turned " + island.eulerAngles.y.ToString("F0") + " degrees; the ground's corner at "
                    + fr.InverseTransformPoint(terr.transform.position).ToString("F1") + " in it - the survey has (-482.5, -20.0, -328.5)); " + ground);
            });
        }

        // The town scenery has come: the house's own pieces and the lone tree by the east barn are cut out of it, and the
        // notice is put up. The cut runs once per town - a returning copy of it is left as it stands.
        private void SageSceneryCame(Transform scen)
        {
            if (_sageFrame == null) return;
            Vector3 lp = _sageFrame.InverseTransformPoint(scen.position);   // this copy's own place in the frame
            // The same town object is left alone only if its cut produced meshes. An empty cut is
            // tried again.
            if (_sageCutFor == scen.gameObject && _sageCut.Count > 0)
            { Logger.LogInfo("CalvoTix: Sage Hills's town scenery is the one already cut - left as it is."); return; }
            // Meshes made at run time outlive their objects in Unity, so the last cut's meshes are
            // destroyed by hand.
            foreach (Mesh m in _sageCut) if (m != null) Destroy(m);        // one town, one cut - its meshes made once
            _sageCut.Clear();
            _sageCutFor = scen.gameObject;
            string houseMsg = "";
            // The three steps are caught apart, so a failed house cut still lets the tree and the
            // notice go ahead.
            try { houseMsg = SageHouseHide(scen); }                        // the house's own pieces come out first
            catch (Exception e) { houseMsg = " The house's own pieces could not be taken out again - " + e.Message + "."; }
            try { houseMsg += SageHideTree(scen); }                        // and the lone tree by the east barn
            catch (Exception e) { houseMsg += " The tree by the east barn could not be taken out - " + e.Message + "."; }
            try { houseMsg += SageNotice(scen); }                          // the notice says where the manager is
            catch (Exception e) { houseMsg += " The trade house's notice could not be put up - " + e.Message + "."; }
            Logger.LogInfo("CalvoTix: Sage Hills's town scenery came - it stands " + lp.ToString("F2") + " from the farm's frame, scale " + scen.lossyScale.x.ToString("F2") + "." + houseMsg);
        }

        // The tree by the east barn: the nearest of the scenery's tree_fat_002 pieces to its measured place, within two metres.
        private string SageHideTree(Transform scen)
        {
            // Only trees within 2 m of the measured place count.
            Transform best = null; float bd = 2f;
            foreach (Transform c in scen)
            {
                if (c == null || !c.name.StartsWith("tree_fat_002")) continue;
                Vector3 t = _sageFrame.InverseTransformPoint(c.position);
                // The measured place is (-11.1, 38.2) in the frame; height is ignored.
                float d = new Vector2(t.x + 11.1f, t.z - 38.2f).magnitude;
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null) return " The tree by the east barn was not found.";
            List<string> nm = new List<string>();
            foreach (Renderer r in best.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && !nm.Contains(m.name)) nm.Add(m.name);
            int hidden = HideScenery(scen, new List<Transform> { best }, _sageCut, nm.ToArray());
            return " The tree by the east barn ('" + best.name + "') taken out (" + hidden + " merged triangle(s) cut).";
        }

        // A parchment pinned to the trade house, saying where the farm manager is - put up once.
        private string SageNotice(Transform scen)
        {
            // A notice already up is never doubled.
            if (_sageNotice != null || _sageFrame == null) return "";
            // The trade house is searched for within 3 m of its measured place.
            Transform house = null; float bd = 3f;
            foreach (Transform c in scen)
            {
                if (c == null || !c.name.StartsWith("east_house_1")) continue;
                Vector3 t = _sageFrame.InverseTransformPoint(c.position);
                float d = new Vector2(t.x - SageTradeHouseAt[0], t.z - SageTradeHouseAt[1]).magnitude;
                if (d < bd) { bd = d; house = c; }
            }
            if (house == null) return " No trade house found for the notice.";
            Vector3 inward = house.forward;
            Vector3 nrm = -house.up;
            // The trade house must lie with its forward axis mostly vertical. Its downward axis,
            // flattened, then gives the wall's outward direction.
            if (Mathf.Abs(inward.y) < 0.7f) return " The trade house does not stand as measured - no notice.";
            // The normal is flattened and normalised so the parchment hangs upright.
            nrm.y = 0f; nrm.Normalize();

            GameObject go = new GameObject(NoticeName);
            Transform tt = go.transform;
            // The notice keeps its world placement while parented; the world position and rotation
            // are then set directly.
            tt.SetParent(_sageFrame, true);
            tt.position = house.TransformPoint(new Vector3(0f, 0f, 0.42f));   // just proud of the wall
            tt.rotation = Quaternion.LookRotation(nrm, Vector3.up);      // local axes: +x across the house, +y up, +z out of the wall

            Material mat = Mat(_farmSh, Mottled(128, new Color32(200, 165, 110, 255), 9f, 7, 8803, 0.02f));
            Material roll = Mat(_farmSh, Mottled(64, new Color32(184, 146, 96, 255), 8f, 5, 8807, 0.01f));
            Material iron = Mat(_farmSh, Mottled(32, new Color32(46, 36, 32, 255), 5f, 3, 8809, 0f));
            Mb par = new Mb(1f);
            par.Box(V(-1.34f, 1.01f, 3.926f), V(-0.9f, 1.59f, 3.93f));
            par.Make(tt, "parchment", mat);
            Mb end = new Mb(0.3f);
            foreach (float yy in new[] { 1.59f, 1.01f }) end.Log(V(-1.36f, yy, 3.908f), V(-1.2f, yy, 3.908f), 0.022f, 8);
            end.Make(tt, "rolled ends", roll);
            Mb nails = new Mb(1f);
            foreach (float xx in new[] { -1.29f, -1.07f }) nails.Log(V(xx, 1.53f, 3.916f), V(xx, 1.53f, 3.928f), 0.008f, 6);
            nails.Make(tt, "nails", iron);

            Font f = GameFont("IMMORTAL");
            Color ink = new Color(0.12f, 0.09f, 0.06f);
            Action<string, float, float> text = delegate (string s, float y, float size)
            {
                GameObject g = new GameObject("ink");
                g.transform.SetParent(tt, false);
                g.transform.localPosition = new Vector3(-1.1f, y, 3.924f);  // just in front of the parchment
                g.transform.localRotation = Quaternion.identity;
                TextMesh txt = g.AddComponent<TextMesh>();
                txt.text = s; txt.anchor = TextAnchor.MiddleCenter; txt.alignment = TextAlignment.Center;
                // A large fontSize keeps the glyph texture sharp while characterSize shrinks it to
                // board size.
                txt.fontSize = 64; txt.characterSize = size; txt.color = ink;           // characterSize is metres per glyph on the board
                if (f != null) { txt.font = f; g.GetComponent<MeshRenderer>().sharedMaterial = TextMat(f); }
            };
            text("NOTICE", 1.50f, 0.0095f);
            text("Farm Manager\non South Island\nHilltop", 1.34f, 0.0074f);
            text("by the tobacco stall\n\nFields of tobacco\nand tea for sale", 1.13f, 0.0056f);
            _sageNotice = go;
            return " A notice pinned up in the trade house ('" + house.name + "'), saying where the farm manager is.";
        }

        /// <summary>
        /// Ground below 8 m is thick everywhere. Higher up, only within 45 m of the house or of the
        /// stall point at (-204.6, -3.5).
        /// </summary>
        private static bool SageThick(Vector2 q, float groundY)
        { if (groundY < 8f) return true; float u = Vector2.Distance(q, new Vector2(SageHouseAt[0], SageHouseAt[1])), s = Vector2.Distance(q, new Vector2(-204.6f, -3.5f)); return u < 45f || s < 45f; }  // low ground, or by the house or the stall

        // The ground this copy actually has, read from its own terrain: the tea's ground plant (LGW_d36) and the
        // paint layer of the terraced rows.
        private string SageGround(Terrain terr)
        {
            TerrainData td = terr.terrainData;
            // The reading is kept per TerrainData object. A different object, as in a rebuilt
            // copy, is read again.
            if (td == _sageTd && _sageRows != null) return "the ground known from before.";
            _sageTd = td; _sageTeaLayer = -1; _sageTea0 = null; _sageRows = null;
            DetailPrototype[] dps = td.detailPrototypes ?? new DetailPrototype[0];
            for (int i = 0; i < dps.Length; i++) if (dps[i] != null && dps[i].prototypeTexture != null && dps[i].prototypeTexture.name == "LGW_d36") _sageTeaLayer = i;
            int spots = 0;
            if (_sageTeaLayer >= 0)
            {
                _sageTea0 = td.GetDetailLayer(0, 0, td.detailWidth, td.detailHeight, _sageTeaLayer);
                for (int x = _sageTea0.GetLowerBound(0); x <= _sageTea0.GetUpperBound(0); x++)
                    for (int y = _sageTea0.GetLowerBound(1); y <= _sageTea0.GetUpperBound(1); y++)
                        if (_sageTea0[x, y] > 0) spots++;
            }
            int rowLayer = LayerNamed(td, "Grass Tea");
            int res = td.alphamapResolution;
            bool[,] rows = new bool[res, res];
            int rn = 0;
            if (rowLayer >= 0)
            {
                // The alphamap comes back as [z, x, layer]. A cell counts as row where the layer's
                // weight is above 0.45.
                float[,,] alpha = td.GetAlphamaps(0, 0, res, res);
                for (int z = 0; z < res; z++) for (int x = 0; x < res; x++)
                    if (alpha[z, x, rowLayer] > 0.45f) { rows[z, x] = true; rn++; }
            }
            _sageRows = rows;
            Vector3 sz = td.size;
            return "the tea is ground plant " + _sageTeaLayer + " of " + dps.Length + " ('LGW_d36'), standing on " + spots
                + " spot(s) (measured 42421); the terraced rows' paint is layer " + rowLayer + ", " + (rn * sz.x / res * sz.z / res).ToString("F0") + " m2 of it on the island.";
        }

        private bool SageInKeepOut(float e, float n)                  // the measured keep-outs - the signs' posts, the kept-out box, the main house
        {
            for (int i = 0; i + 1 < SageTeaSigns.Length; i += 2)
                if ((e - SageTeaSigns[i]) * (e - SageTeaSigns[i]) + (n - SageTeaSigns[i + 1]) * (n - SageTeaSigns[i + 1]) < 1.44f)
                    return true;                                      // a sign's posts kept clear - nothing planted in them
            return e > SageKeepOut[0] && e < SageKeepOut[1] && n > SageKeepOut[2] && n < SageKeepOut[3]
                || (e - SageHouseAt[0]) * (e - SageHouseAt[0]) + (n - SageHouseAt[1]) * (n - SageHouseAt[1]) < 8.5f * 8.5f;
        }

        // True where the terraced rows' paint is.
        private bool SageOnRow(Terrain terr, float e, float n)
        {
            if (_sageRows == null) return false;
            TerrainData td = terr.terrainData;
            int res = _sageRows.GetLength(0);
            Vector3 w = _sageFrame.TransformPoint(new Vector3(e, 0f, n));
            Vector3 o = terr.transform.position, sz = td.size;
            // World point to alphamap cell. _sageRows is indexed [z, x], the order GetAlphamaps
            // gives.
            int ax = Mathf.FloorToInt((w.x - o.x) / sz.x * res), az = Mathf.FloorToInt((w.z - o.z) / sz.z * res);
            return ax >= 0 && az >= 0 && ax < res && az < res && _sageRows[az, ax];
        }

        // Every farmable parcel's crop, rebuilt when its crop or its bareness changes.
        private void SageFields()
        {
            if (_sageFrame == null || _sageFarm == null || _sageFarm.terr == null || _sageFarm.farmGo == null) return;
            Terrain terr = _sageFarm.terr;
            // New terrain data means the ground is read again and every field redrawn.
            if (terr.terrainData != _sageTd || _sageRows == null) { SageGround(terr); _sageShownCrop = null; }  // a rebuilt copy - its ground read again, the pieces laid again
            // The arrays are remade when the plot count changes. A crop of -1 matches no crop, so
            // every field is drawn.
            if (_sageShownCrop == null || _sageShownCrop.Length != Plots.Length)
            {
                if (_sageFieldGo != null) foreach (GameObject g in _sageFieldGo) if (g != null) Destroy(g);
                _sageShownCrop = new int[Plots.Length];
                _sageShownBare = new bool[Plots.Length];
                _sageFieldGo = new GameObject[Plots.Length];
                _sageFieldBox = new Bounds[Plots.Length];
                for (int i = 0; i < Plots.Length; i++) _sageShownCrop[i] = -1;
            }
            for (int i = 0; i < Plots.Length; i++)
            {
                if (Plots[i].tree || Plots[i].poly == null) continue;  // the house, the available ones - nothing
                int crop = _plots[i].crop; bool bare = FieldBare(i);   // the tile's state, not the parcel's
                if (_sageShownCrop[i] == crop && _sageShownBare[i] == bare) continue;
                try { ShowSageField(i, crop, bare); }
                catch (Exception e) { _sageShownCrop[i] = crop; _sageShownBare[i] = bare; Logger.LogWarning("CalvoTix: a Sage Hills field - " + e.Message + "\n" + e.StackTrace); }
            }
        }

        private void ShowSageField(int i, int crop, bool bare)
        {
            Terrain terr = _sageFarm.terr;
            Vector2[] poly = PolyOf(Plots[i].poly);
            // Detached before the deferred Destroy, like the frame.
            if (_sageFieldGo[i] != null) { _sageFieldGo[i].transform.SetParent(null, false); Destroy(_sageFieldGo[i]); _sageFieldGo[i] = null; }
            _sageTiles.Remove(i);                                     // and this parcel's tiles among them
            // Tea that is not bare is shown with the terrain's own tea plants. No mesh is built
            // for it.
            bool flat = !bare && IsTea(crop);
            int planted = SageSetTea(terr, poly, flat);               // the game's own tea, off the cultivated parcels
            int n = 0;
            float metres = 0f;
            float mnX = float.MaxValue, mxX = float.MinValue, mnZ = float.MaxValue, mxZ = float.MinValue;
            foreach (Vector2 v in poly) { mnX = Mathf.Min(mnX, v.x); mxX = Mathf.Max(mxX, v.x); mnZ = Mathf.Min(mnZ, v.y); mxZ = Mathf.Max(mxZ, v.y); }
            // A 400 m tall box means the height never leaves a point outside the parcel's bounds.
            _sageFieldBox[i] = new Bounds(new Vector3((mnX + mxX) * 0.5f, 0f, (mnZ + mxZ) * 0.5f), new Vector3(mxX - mnX, 400f, mxZ - mnZ));
            if (!bare && !flat)
            {
                GameObject go = new GameObject("field " + (i + 1) + " (" + Lines[crop].name.ToLower() + ")");
                go.transform.SetParent(_sageFrame, false);
                Transform fr = _sageFrame;
                Func<float, float, float> lh = delegate (float x, float z)  // the ground under an island point
                {
                    Vector3 w = fr.TransformPoint(new Vector3(x, 0f, z)), o = terr.transform.position;
                    return terr.SampleHeight(w) + o.y - fr.position.y;
                };
                if (_fieldShader == null) _fieldShader = _farmSh;
                // The seed comes only from the parcel and its crop, so a rebuilt field grows the
                // same plants. For parcel 2 with crop 9 it is 2900 + 62 + 63 = 3025.
                System.Random rng = new System.Random(2900 + i * 31 + crop * 7);
                // Crops 9, 10 and 11 are tobacco. Crop 11 takes the blue materials and crop 10 the
                // flowers.
                bool tob = crop == 9 || crop == 10 || crop == 11;         // tobacco is at home on the terraces
                float line = tob ? SageLine : 3f;
                float fullLen;
                List<Vector2[]> pieces = SageRowPieces(terr, poly, line, out fullLen);
                // The line spacing grows in step with the row length: 1800 m of row at 3 m spacing
                // becomes 6 m spacing, and the rows are laid again at about half the length.
                if (!tob && fullLen > 900f) { line *= fullLen / 900f; pieces = SageRowPieces(terr, poly, line, out fullLen); }  // a thicker line for a long field
                if (tob)
                {
                    Dictionary<long, Mb[]> tiles = new Dictionary<long, Mb[]>();  // this parcel's tiles for the culling - one batched mesh per material each, never one object per plant
                    float rowFrac = mnZ;                                  // the rows ranked from the field's own end
                    int onTerrace = 0;
                    foreach (Vector2[] p in pieces)                   // the plants along each piece of row
                    {
                        // The rank counts rows from the field's lowest z. 0.525 is taken off
                        // before dividing by the spacing.
                        int rank = Mathf.RoundToInt((p[0].y - rowFrac - 0.525f) / SageLine);
                        float len = Vector2.Distance(p[0], p[1]);
                        // Very short pieces are dropped, which also keeps the division on the next
                        // line away from a zero length.
                        if (len < 0.3f) continue;
                        Vector2 u = (p[1] - p[0]) / len;
                        // Even ranks start 0.25 m in and odd ranks 0.70 m in, so neighbouring rows
                        // stagger.
                        float t = 0.25f + (rank % 2) * 0.45f;         // the line's stagger: the rows ranked along the run
                        while (t < len)
                        {
                            // The jitter is up to ±0.15 m along the row and ±0.25 m in frame z,
                            // not across the row.
                            Vector2 q = p[0] + u * (t + ((float)rng.NextDouble() - 0.5f) * 0.3f) + new Vector2(0f, ((float)rng.NextDouble() - 0.5f) * 0.5f);
                            float qy = lh(q.x, q.y);
                            bool room = SageThick(q, qy);             // the thick ground by the house, the stall and the water
                            // The step along the row comes before the skip below, so a skipped
                            // spot still moves t on. With the step after the skip, an odd row in
                            // thin ground would never end.
                            t += room ? 0.95f : 1.5f;
                            if (!room && (rank & 1) == 1) continue;   // the odd rows only in the thick ground
                            long key = ((long)Mathf.FloorToInt(q.x / SageTile) << 32) ^ (uint)Mathf.FloorToInt(q.y / SageTile);
                            Mb[] mbs;
                            // Five builders: stalks, broad leaves, leaf fans, buds or flowers, and
                            // sugar leaves. Crop 10 uses only 0, 1 and 3.
                            if (!tiles.TryGetValue(key, out mbs)) { mbs = new Mb[] { new Mb(0.5f, false), new Mb(1f, false), new Mb(1f, false), new Mb(1f, false), new Mb(1f, false) }; tiles[key] = mbs; }
                            SageTobaccoPlant(mbs[0], mbs[1], mbs[2], mbs[3], mbs[4], rng, q, qy, crop);
                            n++;
                            if (room) onTerrace++;
                        }
                    }
                    string col = crop == 11 ? "blue" : "green";
                    List<KeyValuePair<GameObject, Vector2>> made = new List<KeyValuePair<GameObject, Vector2>>();
                    foreach (KeyValuePair<long, Mb[]> ti in tiles)
                    {
                        // An arithmetic shift brings back a negative x index. The low half read
                        // through uint and then int brings back a negative z index: 0xFFFFFFFF
                        // gives -1.
                        int ix = (int)(ti.Key >> 32), iz = (int)(uint)(ti.Key & 0xffffffffL);
                        GameObject tg = new GameObject("tile " + ix + "," + iz);
                        tg.transform.SetParent(go.transform, false);
                        Transform tt = tg.transform;
                        Mb[] m = ti.Value;
                        m[0].Make(tt, "stalks", CropMat("tobacco stalks"));
                        m[1].Make(tt, "broad leaves", CropMat("tobacco leaves"));
                        if (crop == 10) m[3].Make(tt, "flowers", CropMat("tobacco flowers"));
                        else { m[2].Make(tt, "leaf fans", CropMat(col + " tobacco leaves")); m[3].Make(tt, "buds", CropMat(col + " tobacco buds")); m[4].Make(tt, "sugar leaves", CropMat(col + " tobacco sugar leaves")); }
                        // The tile's centre is in frame coordinates, the same as the plants'
                        // positions.
                        made.Add(new KeyValuePair<GameObject, Vector2>(tg, new Vector2((ix + 0.5f) * SageTile, (iz + 0.5f) * SageTile)));
                    }
                    _sageTiles[i] = made;                              // each tile with its centre, for the culling
                    // For tobacco, metres holds the count of plants in thick ground, not a length.
                    // The log line reads it that way.
                    metres = onTerrace;
                }
                else
                {
                    int pads;
                    n = CropRows(go.transform, null, crop, lh, rng, out pads, pieces);
                    metres = fullLen;
                }
                _sageFieldGo[i] = go;
            }
            _sageShownCrop[i] = crop; _sageShownBare[i] = bare;
            Logger.LogInfo("CalvoTix: Sage Hills, " + Plots[i].name + (bare ? " - empty terraces (" + planted + " tea plant spot(s) cleared)."
                : (flat ? " - the game's own tea plants on " + planted + " spot(s)."
                : " - " + Lines[crop].name.ToLower() + ": " + n + " plants" + (crop == 9 || crop == 10 || crop == 11 ? " (" + metres.ToString("F0") + " of them in the thick ground by the house, the stall and the water), in " + (_sageTiles.ContainsKey(i) ? _sageTiles[i].Count : 0) + " tiles" : " on " + metres.ToString("F0") + " m of row") + " across the terraces (the tea plants taken off them).")));
        }
    }
}
