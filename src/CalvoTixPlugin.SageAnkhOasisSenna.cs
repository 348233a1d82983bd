using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ---- Sage Hills: the site, its houses for sale and its island --------------------------

        // The parchment pinned to the trade house, saying where the farm manager is.
        private const string NoticeName = "Sailwind Farming (Sage Hills notice)";

        // The hand-placed Sage Hills farm site: tea and green tobacco are its own crops.
        private FarmSite MakeSageSite()
        {
            FarmSite s = new FarmSite(SagePlots)
            {
                name = "Sage Hills", key = SageFarmKey, goName = SageFarmName, sceneryName = SageSceneryName,
                island = SageIsland, yardX = SageYard[0], yardZ = SageYard[1], yardYaw = SageYard[2],
                blurbs = SageBlurbs
            };
            s.native[TeaLine] = true;
            s.native[GreenTobaccoLine] = true;
            // The claimed crates are set out on the fifteen places before the table.
            s.slots = SageCratePlaces;
            return s;
        }

        // The house by the tobacco stall and the two barns by the water, each for sale under its own
        // save number.
        private void BindSage()
        {
            _sageSale = Config.Bind("Sage Hills farm", "House and barns for sale", true,
                "The house beside the tobacco stall on Sage Hills and the two barns by the water can be bought like a house: a for sale board on the door, the doors shut until it is paid; once yours, things left in them are saved there. Off: their doors open to anyone (what was stored in them is kept).");
            _sHouse = new MaleficEstate
            {
                name = "Sailwind Farming (Sage Hills house)", what = "the house", place = "Sage Hills", sale = _sageSale,
                price = Config.Bind("Sage Hills farm", "House price in gold", 400, new ConfigDescription("What the board on the house's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))),
                number = SaveBlock.Adopted(Config, "Sage Hills farm", "House save number", 225, "house", "the Sage Hills house"),
                // From under the deck to above the roof's ridge.
                y0 = SageHouseFloor - 2f, y1 = SageHouseFloor + 6f
            };
            _sBarnW = new MaleficEstate
            {
                name = "Sailwind Farming (Sage Hills west barn)", what = "the west barn", place = "Sage Hills", sale = _sageSale,
                price = Config.Bind("Sage Hills farm", "West barn price in gold", 150, new ConfigDescription("What the board on the west barn's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))),
                number = SaveBlock.Adopted(Config, "Sage Hills farm", "West barn save number", 227, "west barn", "the Sage Hills west barn"),
                y0 = -3f, y1 = 14f
            };
            _sBarnE = new MaleficEstate
            {
                name = "Sailwind Farming (Sage Hills east barn)", what = "the east barn", place = "Sage Hills", sale = _sageSale,
                price = Config.Bind("Sage Hills farm", "East barn price in gold", 150, new ConfigDescription("What the board on the east barn's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))),
                number = SaveBlock.Adopted(Config, "Sage Hills farm", "East barn save number", 226, "east barn", "the Sage Hills east barn"),
                y0 = -3f, y1 = 14f
            };
            // The house's box is its deck's footprint, turned as the house stands. A barn's is half
            // its size plus 0.5 on each side and 1.2 before its doors, as the other farms' barns.
            _sHouse.volume = TurnedRect(SageHouseAt[0], SageHouseAt[1], SageHouseYaw, SdX0, SdX1, SdZ0, SdZ1);
            _sBarnW.volume = TurnedRect(SageBarnW[0], SageBarnW[1], SageBarnW[2], -SageBarnW[3] * 0.5f - 0.5f, SageBarnW[3] * 0.5f + 1.2f, -SageBarnW[4] * 0.5f - 0.5f, SageBarnW[4] * 0.5f + 0.5f);
            _sBarnE.volume = TurnedRect(SageBarnE[0], SageBarnE[1], SageBarnE[2], -SageBarnE[3] * 0.5f - 0.5f, SageBarnE[3] * 0.5f + 1.2f, -SageBarnE[4] * 0.5f - 0.5f, SageBarnE[4] * 0.5f + 0.5f);
        }

        // The town's three houses for sale, the house first.
        private MaleficEstate[] SageEstates
        {
            get { return _sHouse == null ? new MaleficEstate[0] : new MaleficEstate[] { _sHouse, _sBarnW, _sBarnE }; }
        }

        // The three save entries, each under its own save number, once the island is there. A refused
        // number marks that estate dead for this game.
        internal void EnsureSageEstates()
        {
            if (_sHouse == null) return;
            EnsureEstateEntries(SageEstates, SageIslandObject, "at Sage Hills", "Sage Hills farm");
        }

        // The island's object by its scene path, else the game's island list.
        private Transform SageIslandObject()
        {
            GameObject found = GameObject.Find(SageIslandPath);
            if (found != null) return found.transform;
            // A list entry is taken only when its name holds "sage", so a wrong index gives null
            // rather than another island. An exception also gives null.
            try
            {
                if (Refs.islands != null && SageIsland < Refs.islands.Length && Refs.islands[SageIsland] != null
                    && Refs.islands[SageIsland].name.IndexOf("sage", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Refs.islands[SageIsland];
            }
            catch (Exception) { }
            return null;
        }

        // The town's scenery root in a loaded scene, within 60 m of the island across the water.
        private GameObject SageSceneryObject(Transform isl)
        {
            if (isl == null) return null;
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null || root.name != SageSceneryName || !root.activeInHierarchy) continue;
                    // A marker rules a root out only when it names another island.
                    IslandSceneryScene marker = root.GetComponent<IslandSceneryScene>();
                    if (marker != null && marker.parentIslandIndex != SageIsland) continue;
                    Vector3 off = root.transform.position - isl.position;
                    if (new Vector2(off.x, off.z).magnitude < 60f) return root;
                }
            }
            return null;
        }

        // The cola at a tobacco or hemp plant's head: crossed cards of the bud from its foot up, length
        // long and radius round, and its sugar leaves standing out of it, each its own way.
        private static void Bud(Mb bud, Mb sugar, System.Random rnd, Vector3 foot, float length, float radius)
        {
            Vector3 mid = foot + Vector3.up * (length * 0.5f);
            float turn = (float)rnd.NextDouble() * 180f;
            // Three cards 60 degrees apart make the bud round from every side.
            for (int k = 0; k < 3; k++)
                bud.Card(mid, Quaternion.AngleAxis(turn + k * 60f, Vector3.up) * Vector3.right, Vector3.up, radius * 2f, length);
            // Four to six sugar leaves, spread up the bud and round it, leaning out by 30 to 55
            // degrees.
            int leaves = 4 + rnd.Next(3);
            for (int k = 0; k < leaves; k++)
            {
                float a = turn * Mathf.Deg2Rad + k * 2.4f + ((float)rnd.NextDouble() - 0.5f) * 0.5f;
                float up = length * (0.2f + 0.6f * k / Mathf.Max(1, leaves - 1));
                Vector3 outw = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                float lean = (30f + 25f * (float)rnd.NextDouble()) * Mathf.Deg2Rad;
                Vector3 along = (Vector3.up * Mathf.Cos(lean) + outw * Mathf.Sin(lean)).normalized;
                float size = radius * (1.1f + 0.6f * (float)rnd.NextDouble());
                Vector3 across = Vector3.Cross(along, outw).normalized;
                sugar.Card(foot + Vector3.up * up + outw * (radius * 0.6f) + along * (size * 0.5f), across, along, size * 0.45f, size);
            }
        }

        // ---- Old Ankh Town: the coffee farm, the cliff home's switch and its way through the hill --

        // The coffee farm on the game's own bushes up the slope west of the dock.
        private FarmSite MakeAnkhSite()
        {
            FarmSite s = new FarmSite(AnkhPlots)
            {
                name = "Old Ankh Town", key = AnkhFarmKey, goName = AnkhFarmName, sceneryName = AnkhSceneryName,
                island = AnkhIsland, yardX = AnkhYard[0], yardZ = AnkhYard[1], yardYaw = AnkhYard[2],
                blurbs = AnkhBlurbs
            };
            // Coffee grows here, so it needs no seed.
            s.native[CoffeeLine] = true;
            return s;
        }

        // The coffee farm's switch, then the cliff home's own settings.
        private void BindOldAnkh()
        {
            _ankhOn = Config.Bind("Old Ankh Town", "Coffee farm", true,
                "The three coffee fields on the game's own bushes up the slope west of Old Ankh Town, with the farm manager by the dock and his farm book. Read when the island is built: restart after changing it.");
            BindAnkhHome();
        }

        // The island's object by its scene path, else the game's island list.
        private Transform AnkhIslandObject()
        {
            GameObject found = GameObject.Find(AnkhIslandPath);
            if (found != null) return found.transform;
            // The list entry is taken only when its name holds "coffee"; any error counts as not
            // found.
            try
            {
                if (Refs.islands != null && AnkhIsland < Refs.islands.Length && Refs.islands[AnkhIsland] != null
                    && Refs.islands[AnkhIsland].name.IndexOf("coffee", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Refs.islands[AnkhIsland];
            }
            catch (Exception) { }
            return null;
        }

        // The town's scenery root in a loaded scene, within 60 m of the island across the water.
        private GameObject AnkhSceneryObject(Transform isl)
        {
            if (isl == null) return null;
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null || root.name != AnkhSceneryName || !root.activeInHierarchy) continue;
                    // A marker rules a root out only when it names another island.
                    IslandSceneryScene marker = root.GetComponent<IslandSceneryScene>();
                    if (marker != null && marker.parentIslandIndex != AnkhIsland) continue;
                    Vector3 off = root.transform.position - isl.position;
                    if (new Vector2(off.x, off.z).magnitude < 60f) return root;
                }
            }
            return null;
        }

        // Old Ankh's own pages of the book: the prices, the tending and the bushes. Any other page
        // gives null, and the general text is used.
        private string AnkhGuide(int page)
        {
            switch (page)
            {
                case 1:
                    return "Coffee field one costs " + PlotPrice(0) + " Gold Lions; the two big fields, two and three, cost " + PlotPrice(1)
                        + " each, here or at the sign by the field. A big field's fee and fertilizer cost 2 times a small one's, and it yields 2 times the crates. A plot you buy is yours for good. Land is paid in Gold Lions; the work on it in " + LocalName + ".";
                case 2:
                    return "Tend a field to start a rotation. The fee - " + PlantFee(CoffeeLine, 0) + " " + LocalName + " for field one - pays the pickers. The bushes bear in " + GrowDaysOf(CoffeeLine)
                        + " days and yield " + _yield.Value + " crates, more or fewer by the season it was tended in. While a field bears you can pay ahead for the next rotation; it starts by itself when this one comes in, even while you are away at sea.";
                case 6:
                    return "The coffee fields stand on the game's own old bushes. While a field grows coffee they stand as you see them; sow another crop there and they are cut back for it, sow coffee again and they come back. "
                        + "Coffee is Old Ankh's own crop and needs no seed here. A crop from another island needs its seed: buy a crate from that island's farm manager, sail it here and carry it within " + Mathf.RoundToInt(HandInReach)
                        + " m of the manager by the dock. He takes it, and this book gets " + Mathf.Max(1, _seedChanges.Value) + " field changes to that crop. The seed on his table (about "
                        + LocalPrice(_seedPrice.Value) + " " + LocalName + " a crate) is Old Ankh seed, for farms on other islands.";
                default:
                    return null;
            }
        }

        // Old Ankh Town: the cliff home, then the coffee farm once the island is loaded and near, one
        // build a frame; then the manager with the town and the fields with what is planted.
        private void OldAnkhTick()
        {
            // The cliff home has its own switch and is there whether the farm is or not.
            try { AnkhHomeTick(); }
            catch (Exception e) { if (_akNotes++ < 4) Logger.LogWarning("Sailwind Farming: Old Ankh Town's cliff home - " + e.Message + "\n" + e.StackTrace); }
            if (!_farm.Value || _ankhFarm == null || _ankhOn == null || !_ankhOn.Value) return;
            if (_ankhFarm.farmGo == null)
            {
                if (!IslandLoad.Due(ref _ankhBuildTry, ref _ankhIlSeen, AnkhIsland, 10f)) return;
                Transform island = AnkhIslandObject();
                if (island == null) return;
                if (!IslandLoad.Near(island)) return;
                Terrain terr = island.GetComponentInChildren<Terrain>();
                if (terr == null) return;
                if (!IslandLoad.BuildTurn()) { _ankhBuildTry = 0f; return; }   // one build a frame
                FortMaterials(island);
                if (_fieldShader == null) _fieldShader = _farmSh;
                // The frame of an earlier load is detached first, because Destroy only happens at
                // the end of the frame and Find would still return it.
                Transform old = island.Find(AnkhFrameName);
                if (old != null) { old.SetParent(null, false); Destroy(old.gameObject); }
                Transform fr = new GameObject(AnkhFrameName).transform;
                fr.SetParent(island, false);
                // The frame undoes the island's scale and turn, so its units are world metres.
                Vector3 ls = island.lossyScale;
                fr.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                fr.rotation = Quaternion.identity;
                fr.position = island.position;
                _ankhFrame = fr;
                // A new frame has no fields yet: every field is drawn again on it.
                foreach (GameObject g in _ankhFieldGo.Values) if (g != null) Destroy(g);
                _ankhFieldGo.Clear();
                _ankhShownCrop = null;
                _ankhScenery = null;
                string ground = AnkhGround(terr);
                Farm(_ankhFarm, fr, terr, _farmSh, _farmTimber, _farmBoards);
                OnSite(_ankhFarm, delegate
                {
                    int cleared = ClearGrassAround(terr, fr.TransformPoint(new Vector3(AnkhYard[0], 0f, AnkhYard[1])), 5f);
                    AnkhFields();
                    Logger.LogInfo("Sailwind Farming: the Old Ankh coffee farm built - " + AnkhPlots.Length + " fields, the yard cleared of " + cleared
                        + " tuft(s), the frame at " + fr.position + " (island scale " + ls.x + ", turned " + island.eulerAngles.y.ToString("F0") + " degrees); " + ground + ".");
                });
                IslandLoad.Join(fr.gameObject, false);
                return;
            }
            if (_ankhFrame == null || _ankhFarm.terr == null) return;
            if (!IslandLoad.Near(_ankhFrame)) return;
            // The kept town is used only while it is active; otherwise the island is searched again.
            GameObject scen = _ankhScenery != null && _ankhScenery.activeInHierarchy ? _ankhScenery : AnkhSceneryObject(_ankhFrame.parent);
            // A hidden town keeps the old reference, and the manager waits for its showing.
            if (scen == null && _ankhScenery != null) return;
            if (scen != _ankhScenery)
            {
                _ankhScenery = scen;
                // A new town sets the manager up again.
                _ankhFarm.managerDone = false;
                if (scen != null)
                    Logger.LogInfo("Sailwind Farming: Old Ankh Town's scenery came - it stands " + _ankhFrame.InverseTransformPoint(scen.transform.position).ToString("F2")
                        + " from the farm's frame, scale " + scen.transform.lossyScale.x.ToString("F2") + ".");
            }
            if (scen != null) FarmManager(_ankhFarm, scen);
            // Only the fields whose crop or bareness changed are drawn again, one a build turn.
            OnSite(_ankhFarm, AnkhFields);
        }

        // The cliff home's way through the hill: while the player stands in one of its zones the
        // hill lets them through, and out of them it is solid again. The things left inside are let
        // through the same way, looked over twice a second.
        private void AnkhZone()
        {
            CharacterController cc = Refs.charController;
            if (_akHillCol == null || _akRoot == null || _akS == null || !_akRoot.gameObject.activeInHierarchy)
            {
                if (_akIgnoring) AkLetThrough(_akIgnCC, false);
                AkLooseThrough(false);
                return;
            }
            // A controller other than the one let through gets the hill back first.
            if (_akIgnoring && cc != _akIgnCC) AkLetThrough(_akIgnCC, false);
            if (cc != null)
            {
                // Once let through, the zones grow 0.3 m, so standing on an edge doesn't switch
                // the hill on and off every frame.
                bool inside = AkInZone(cc.transform.TransformPoint(cc.center), _akIgnoring ? 0.3f : 0f);
                if (inside != _akIgnoring) AkLetThrough(cc, inside);
            }
            if (Time.time < _akLooseTick) return;
            _akLooseTick = Time.time + 0.5f;
            AkLooseThrough(true);
        }

        // The player's controller and the hill: through or solid.
        private void AkLetThrough(CharacterController cc, bool on)
        {
            if (cc != null && _akHillCol != null)
            {
                try { Physics.IgnoreCollision(cc, _akHillCol, on); } catch (Exception) { }
            }
            // Stays false without a controller or a hill, since no pair was changed.
            _akIgnoring = on && cc != null && _akHillCol != null;
            _akIgnCC = cc;
            if (_akSaid++ < 4)
                Logger.LogInfo("Sailwind Farming: " + (on ? "into" : "out of") + " the cliff home's way through the hill.");
        }

        // The things in the zones go through the hill; a thing carried out of them, or every thing
        // when the home is gone (on false), has the hill solid again.
        private void AkLooseThrough(bool on)
        {
            var still = new HashSet<Collider>();
            if (on && _akS != null && _akHillCol != null)
            {
                foreach (AkZone z in _akZones)
                {
                    Vector3 c = _akS.TransformPoint(z.c);
                    Quaternion q = _akS.rotation * Quaternion.Euler(0f, z.yaw, 0f);
                    foreach (Collider col in Physics.OverlapBox(c, z.half, q, ~0, QueryTriggerInteraction.Ignore))
                    {
                        // Only the game's things: the house's own parts and the player stay as they are.
                        if (col == null || col == _akHillCol || col is CharacterController || col.GetComponentInParent<ShipItem>() == null) continue;
                        still.Add(col);
                        if (_akLoose.Add(col))
                            try { Physics.IgnoreCollision(col, _akHillCol, true); } catch (Exception) { }
                    }
                }
            }
            var gone = new List<Collider>();
            foreach (Collider col in _akLoose) if (!still.Contains(col)) gone.Add(col);
            foreach (Collider col in gone)
            {
                _akLoose.Remove(col);
                // A destroyed collider has nothing left to set back.
                if (col != null && _akHillCol != null)
                    try { Physics.IgnoreCollision(col, _akHillCol, false); } catch (Exception) { }
            }
        }

        // A point of a tiled patch: (s, t) in metres on the face, its tile picked by where it lies
        // and odd tiles mirrored, so neighbours meet edge to edge, as AkFace lays its cells.
        private static Vector2 AkUV(AkPatch p, float s, float t)
        {
            int ks = Mathf.FloorToInt(s / p.ls), kt = Mathf.FloorToInt(t / p.lt);
            float fs = (s - ks * p.ls) / p.ls, ft = (t - kt * p.lt) / p.lt;
            if ((ks & 1) != 0) fs = 1f - fs;
            if ((kt & 1) != 0) ft = 1f - ft;
            return p.o + p.s * Mathf.Clamp01(fs) + p.t * Mathf.Clamp01(ft);
        }

        // The head of a hole over u, -1 at its west jamb to 1 at its east: 1 at the crown and 0 at the
        // springing. A pointed head follows its knots (the west side its own when it has them, else
        // the east side's mirrored); any other is round.
        private static float AkHeadF(AkHole h, float u)
        {
            u = Mathf.Clamp(u, -1f, 1f);
            if (h.pointed && h.ku != null && h.kf != null)
            {
                float[] us = u < 0f && h.kuW != null ? h.kuW : h.ku;
                float[] fs = u < 0f && h.kfW != null ? h.kfW : h.kf;
                float a = Mathf.Abs(u);
                for (int i = 0; i + 1 < us.Length && i + 1 < fs.Length; i++)
                {
                    if (a < us[i] || a > us[i + 1]) continue;
                    float span = us[i + 1] - us[i];
                    return span > 1e-6f ? Mathf.Lerp(fs[i], fs[i + 1], (a - us[i]) / span) : fs[i];
                }
                // Past the last knot the head has come down to its springing.
                return a <= us[0] ? fs[0] : 0f;
            }
            return Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
        }

        // The height of a line of points (ordered by x) at x, straight between them; outside the
        // line, 'beyond'.
        private static float AkHolePolyY(Vector2[] line, float x, float beyond)
        {
            if (line == null || line.Length == 0 || x < line[0].x || x > line[line.Length - 1].x) return beyond;
            for (int i = 0; i + 1 < line.Length; i++)
            {
                if (x > line[i + 1].x) continue;
                float span = line[i + 1].x - line[i].x;
                return span > 1e-6f ? Mathf.Lerp(line[i].y, line[i + 1].y, (x - line[i].x) / span) : Mathf.Max(line[i].y, line[i + 1].y);
            }
            return line[line.Length - 1].y;
        }

        // A shutter's top over a shaped head: the head's height at x with the 4 cm lap that a flat
        // top has over its head too; slope is how the head falls there, from 1 cm either side.
        private static float HoleHeadY(Func<float, float> head, float x, out float slope)
        {
            float y = head(x);
            slope = (head(x + 0.01f) - head(x - 0.01f)) / 0.02f;
            return y + 0.04f;
        }

        // ---- Oasis: the fields, the plantations' palms and the ground's paint -------------------

        // Every field of the Oasis farm in line with what is planted: the game's own wheat where wheat
        // grows, built rows of any other crop, the ground cleared where it lies ploughed. The lime
        // orchard and the plantations keep their trees.
        private void OasisFields()
        {
            if (_oasisFrame == null || _oasisFarm == null || _oasisFarm.terr == null || _oasisFarm.farmGo == null) return;
            TerrainData td = _oasisFarm.terr.terrainData;
            if (td != _fieldsTd)
            {
                // New terrain data has its own detail grid: the wheat is looked up and sampled
                // again (-2), and every field is drawn again.
                if (_oasisFieldGo != null) foreach (GameObject g in _oasisFieldGo) if (g != null) Destroy(g);
                _oasisShownCrop = null;
                _oasisWheatLayer = -2;
                _wheatTemplate = null;
                _fieldsTd = td;
            }
            if (_oasisShownCrop == null || _oasisShownCrop.Length != Plots.Length)
            {
                _oasisShownCrop = new int[Plots.Length];
                _oasisShownBare = new bool[Plots.Length];
                _oasisFieldGo = new GameObject[Plots.Length];
                // -1 matches no crop, so each field is drawn on its first pass.
                for (int i = 0; i < Plots.Length; i++) _oasisShownCrop[i] = -1;
            }
            // The wheat's pattern is read before any field is drawn, while the ground is the game's.
            OasisWheat(_oasisFarm.terr);
            for (int i = 0; i < Plots.Length; i++)
            {
                if (Plots[i].tree || Plots[i].quad == null) continue;
                int c = _plots[i].crop;
                bool bare = FieldBare(i);
                if (_oasisShownCrop[i] == c && _oasisShownBare[i] == bare) continue;
                try { ShowOasisField(i, c, bare); }
                catch (Exception ex)
                {
                    // A failed field counts as shown, so it is not tried again, and does not log
                    // again, every tick.
                    _oasisShownCrop[i] = c;
                    _oasisShownBare[i] = bare;
                    Logger.LogWarning("CalvoTix: an Oasis field - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

        // The game's wheat among the ground's plants (LGW_d35), and its pattern: 28 by 28 m of the
        // first field that has any, read once per terrain data.
        private void OasisWheat(Terrain terr)
        {
            if (_oasisWheatLayer != -2 || terr == null || _oasisFrame == null) return;
            TerrainData td = terr.terrainData;
            int res = td.detailWidth, resH = td.detailHeight;
            DetailPrototype[] protos = td.detailPrototypes;
            // An empty detail grid leaves -2, so it is looked at again on the next call.
            if (res <= 0 || resH <= 0 || protos == null || protos.Length == 0) return;
            _oasisWheatLayer = -1;
            for (int i = 0; i < protos.Length; i++)
                if (protos[i] != null && protos[i].prototypeTexture != null && protos[i].prototypeTexture.name == "LGW_d35") _oasisWheatLayer = i;
            if (_oasisWheatLayer < 0)
            {
                Logger.LogWarning("CalvoTix: Oasis's ground has no plant 'LGW_d35' (the game's wheat) - its wheat fields stay as the game has them.");
                return;
            }
            Vector3 org = terr.transform.position;
            Vector3 size = td.size;
            float cw = size.x / res, ch = size.z / resH;
            string from = null;
            long tufts = 0;
            foreach (Plot p in OasisPlots)
            {
                if (p.tree || p.quad == null) continue;
                Vector2 mid = Vector2.zero;
                foreach (Vector2 q in PlotQuad(p)) mid += q * 0.25f;
                Vector3 lo = _oasisFrame.TransformPoint(new Vector3(mid.x - 14f, 0f, mid.y - 14f));
                Vector3 hi = _oasisFrame.TransformPoint(new Vector3(mid.x + 14f, 0f, mid.y + 14f));
                int i0 = Mathf.Clamp(Mathf.FloorToInt((lo.x - org.x) / cw), 0, res - 1);
                int i1 = Mathf.Clamp(Mathf.FloorToInt((hi.x - org.x) / cw), 0, res - 1);
                int j0 = Mathf.Clamp(Mathf.FloorToInt((lo.z - org.z) / ch), 0, resH - 1);
                int j1 = Mathf.Clamp(Mathf.FloorToInt((hi.z - org.z) / ch), 0, resH - 1);
                int[,] sample = td.GetDetailLayer(i0, j0, i1 - i0 + 1, j1 - j0 + 1, _oasisWheatLayer);
                long g = 0;
                foreach (int v in sample) g += v;
                if (g == 0) continue;
                _wheatTemplate = sample;
                tufts = g;
                from = p.name;
                break;
            }
            Logger.LogInfo("CalvoTix: Oasis's wheat is ground plant " + _oasisWheatLayer + " ('LGW_d35'); "
                + (from != null ? "its pattern taken from " + from + ", " + _wheatTemplate.GetLength(1) + " x " + _wheatTemplate.GetLength(0) + " spots, " + tufts + " tufts."
                    : "none of it stands in the fields - the wheat fields stay as the game has them."));
        }

        private void ShowOasisField(int i, int crop, bool bare)
        {
            Terrain terr = _oasisFarm.terr;
            Transform fr = _oasisFrame;
            if (_oasisFieldGo[i] != null)
            {
                // Unparented first, so the field drops out of the frame's children at once, before
                // the deferred Destroy.
                _oasisFieldGo[i].transform.SetParent(null, false);
                Destroy(_oasisFieldGo[i]);
                _oasisFieldGo[i] = null;
            }
            // The crop stands GrainIn inside the field's edges, clear of the fence 0.8 m in.
            Vector2[] ground = InsetEdges(PlotQuad(Plots[i]), GrainIn);
            // Crop 13 is drawn with the game's own wheat plants instead of built plants.
            bool game = !bare && crop == WheatLine;
            if (game && (_oasisWheatLayer < 0 || _wheatTemplate == null))
            {
                // Counted as shown, so the missing wheat is told once a field and not every tick.
                _oasisShownCrop[i] = crop;
                _oasisShownBare[i] = bare;
                Logger.LogInfo("CalvoTix: Oasis, " + Plots[i].name + " - the game's wheat was not found: its ground is left as the game has it.");
                return;
            }
            // Bare and planted fields alike are cleared of the game's plants first.
            int wheat = OasisGround(terr, ground, game);
            int plants = 0;
            if (!bare && !game)
            {
                GameObject g = new GameObject("field " + (i + 1) + " (" + Lines[crop].name.ToLower() + ")");
                g.transform.SetParent(fr, false);
                Func<float, float, float> sample = (x, z) => FrameGround(terr, fr, x, z);
                int rows;
                // The seed depends only on the field and the crop, so a redraw lays the same rows.
                plants = CropRows(g.transform, ground, crop, sample, new System.Random(1900 + i * 31 + crop * 7), out rows, null);
                _oasisFieldGo[i] = g;
            }
            _oasisShownCrop[i] = crop;
            _oasisShownBare[i] = bare;
            Logger.LogInfo("CalvoTix: Oasis, " + Plots[i].name + (bare ? " - ploughed and empty."
                : game ? " - the game's wheat (" + wheat + " tufts)." : " - " + Lines[crop].name.ToLower() + " (" + plants + " plants)."));
        }

        // Every ground plant inside the field (frame x/z) taken out, and the wheat set again from its
        // pattern when wheat is asked for. Returns the wheat's tufts.
        private int OasisGround(Terrain terr, Vector2[] poly, bool wheat)
        {
            TerrainData td = terr.terrainData;
            int res = td.detailWidth, resH = td.detailHeight;
            DetailPrototype[] protos = td.detailPrototypes;
            if (res <= 0 || resH <= 0 || protos == null || protos.Length == 0) return 0;
            Vector3 org = terr.transform.position;
            Vector3 size = td.size;
            float cw = size.x / res, ch = size.z / resH;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2 p in poly)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y);
            }
            Vector3 lo = _oasisFrame.TransformPoint(new Vector3(minX, 0f, minZ));
            Vector3 hi = _oasisFrame.TransformPoint(new Vector3(maxX, 0f, maxZ));
            int i0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.x, hi.x) - org.x) / cw), 0, res - 1);
            int i1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(lo.x, hi.x) - org.x) / cw), 0, res - 1);
            int j0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(lo.z, hi.z) - org.z) / ch), 0, resH - 1);
            int j1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(lo.z, hi.z) - org.z) / ch), 0, resH - 1);
            int w = i1 - i0 + 1, h = j1 - j0 + 1;
            if (w <= 0 || h <= 0) return 0;
            // A cell is in the field when its centre lies inside the outline.
            bool[,] mask = new bool[h, w];
            for (int z = 0; z < h; z++)
                for (int x = 0; x < w; x++)
                {
                    Vector3 p = _oasisFrame.InverseTransformPoint(new Vector3(org.x + (i0 + x + 0.5f) * cw, _oasisFrame.position.y, org.z + (j0 + z + 0.5f) * ch));
                    mask[z, x] = Inside(poly, new Vector2(p.x, p.z));
                }
            int planted = 0;
            for (int layer = 0; layer < protos.Length; layer++)
            {
                int[,] cur = td.GetDetailLayer(i0, j0, w, h, layer);
                bool refill = wheat && layer == _oasisWheatLayer && _wheatTemplate != null;
                int th = refill ? _wheatTemplate.GetLength(0) : 1, tw = refill ? _wheatTemplate.GetLength(1) : 1;
                for (int z = 0; z < h; z++)
                    for (int x = 0; x < w; x++)
                    {
                        if (!mask[z, x]) continue;
                        // The pattern is read by the cell's place on the whole ground, so every
                        // field shows the same tiling, lined up.
                        int v = refill ? _wheatTemplate[(j0 + z) % th, (i0 + x) % tw] : 0;
                        cur[z, x] = v;
                        planted += v;
                    }
                td.SetDetailLayer(i0, j0, layer, cur);
            }
            return planted;
        }

        // The coconut plantations: copies of the scenery's own palms on the rows either side of the
        // plantation road, and a few round the barn, with coconuts under the plantations' crowns.
        private void PlaceOasisPalms(GameObject scen)
        {
            // Marked done first, so a grove that throws is not planted again every tick.
            _oasisPalmsDone = true;
            if (_oasisFrame == null || _oasisFarm.terr == null) return;
            List<Transform> kinds = new List<Transform>();
            foreach (Transform c in scen.transform) if (c.name.StartsWith("palm_tree_") && !c.name.StartsWith("palm_tree_small")) kinds.Add(c);
            if (kinds.Count == 0) { Logger.LogInfo("CalvoTix: no palm in Oasis's scenery to copy for the plantations."); return; }
            // A stable order, so the fixed seed gives the same plantations on every load.
            kinds.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            Terrain terr = _oasisFarm.terr;
            Transform fr = _oasisFrame;
            Transform grove = new GameObject("Sailwind Farming (Oasis palms)").transform;
            grove.SetParent(fr, false);
            Mb nuts = new Mb(0.4f, false);
            System.Random rng = new System.Random(6301);
            int one = 0, two = 0, barn = 0;
            List<Vector2> spots = new List<Vector2>();
            List<int> group = new List<int>();
            foreach (Vector2 q in PlantationSpots(1, terr, fr)) { spots.Add(q); group.Add(1); }
            foreach (Vector2 q in PlantationSpots(-1, terr, fr)) { spots.Add(q); group.Add(-1); }
            foreach (Vector2 q in BarnPalmSpots()) { spots.Add(q); group.Add(0); }
            for (int k = 0; k < spots.Count; k++)
            {
                Vector2 q = spots[k];
                float gy = FrameGround(terr, fr, q.x, q.y);
                Transform kind = kinds[rng.Next(kinds.Count)];
                GameObject t = UnityEngine.Object.Instantiate(kind.gameObject);
                t.name = "Sailwind Farming palm " + (k + 1);
                StripCopiedOutlines(t);
                t.transform.SetParent(grove, false);
                t.transform.localPosition = new Vector3(q.x, gy - 0.15f, q.y);
                // The kind's own turn is taken off and a new one put on, its lean kept.
                t.transform.rotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f)
                    * Quaternion.Inverse(Quaternion.Euler(0f, kind.eulerAngles.y, 0f)) * kind.rotation;
                // The original's world size, times 0.88 to 1.12.
                t.transform.localScale = kind.lossyScale * (0.88f + 0.24f * (float)rng.NextDouble());
                // The scenery draws its trees from merged meshes with their own renderers off.
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                t.SetActive(true);
                if (group[k] == 0) { barn++; continue; }
                if (group[k] > 0) one++; else two++;
                HangCoconuts(t, fr, nuts, rng);
            }
            nuts.Make(grove, "Sailwind Farming coconuts (Oasis)", Mat(_farmSh, Mottled(16, new Color32(96, 70, 40, 255), 8f, 2, 313, 0.03f)));
            Logger.LogInfo("CalvoTix: Oasis's coconut plantations - " + one + " palms in plantation one and " + two + " in plantation two, in rows "
                + PalmStep + " m apart either side of the plantation road, " + barn + " round the barn; copies of the island's own palms ("
                + kinds.Count + " kinds), coconuts under the plantations' crowns.");
        }

        // Oasis's ground: the roads laid soft at the edges - packed shell on grassy ground, sand on
        // sandy ground - with the yard's and the crate ground's pads, grass in rows under the
        // coconut plantations, the meadow by the lime orchard and the far north field's ground
        // painted. In memory only.
        private void OasisPaint(Terrain terr)
        {
            TerrainData td = terr.terrainData;
            Transform fr = _oasisFrame;
            int grass = LayerNamed(td, "Grass Leaves", "Grass Leaves Med", "Grass");
            int sand = LayerNamed(td, "Sand Path", "Sand", "Dirt", "Sand Cracked");
            int field = LayerNamed(td, "Field 1", "Field 2");
            // The shell is a paint of our own; adding it grows the paint maps, so it comes before
            // they are read. Its picture is pale grit with darker flecks of broken shell, and holds
            // ShellGloss in alpha: the shell lies matt.
            int shell = GroundPaintOn(terr, "Sailwind Farming packed shell", () =>
            {
                System.Random rng = new System.Random(6311);
                Color32[] px = new Color32[128 * 128];
                for (int k = 0; k < px.Length; k++)
                {
                    float shade = ((float)rng.NextDouble() - 0.5f) * 28f - (rng.NextDouble() < 0.05 ? 40f : 0f);
                    px[k] = new Color32(B(206f + shade), B(198f + shade * 0.95f), B(180f + shade * 0.9f), ShellGloss);
                }
                Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "sailwind farming packed shell" };
                t.wrapMode = TextureWrapMode.Repeat;
                t.SetPixels32(px);
                t.Apply(true);
                return t;
            }, 2.2f);
            // With neither paint to lay a road in, the roads are left.
            if (shell < 0 && sand < 0)
            {
                Logger.LogInfo("CalvoTix: Oasis's ground has no sand paint and took no shell - its roads stay as the game has them.");
                return;
            }
            int layers = td.alphamapLayers, res = td.alphamapResolution;
            Vector3 org = terr.transform.position;
            Vector3 size = td.size;
            float cx = size.x / res, cz = size.z / res;
            // The whole island's paint is read once, to learn each road's ground and to paint.
            float[,,] am = td.GetAlphamaps(0, 0, res, res);
            Func<Vector2, float> grassy = q =>
            {
                Vector3 wp = fr.TransformPoint(new Vector3(q.x, 0f, q.y));
                int ax = Mathf.Clamp(Mathf.FloorToInt((wp.x - org.x) / cx), 0, res - 1), az = Mathf.Clamp(Mathf.FloorToInt((wp.z - org.z) / cz), 0, res - 1);
                float g = grass >= 0 ? am[az, ax, grass] : 0f, s = sand >= 0 ? am[az, ax, sand] : 0f;
                // Shell where the grass outweighs the sand; without one of the two paints the
                // other decides alone.
                if (shell < 0) return 0f;
                if (sand < 0) return 1f;
                return g >= s ? 1f : 0f;
            };
            // The roads, each sampled every RoadStep along its line, with its ground at each sample.
            // The arm to the plantations runs on down the plantation road; the road into town is
            // the town's sand all the way.
            List<RoadLine> lines = new List<RoadLine>();
            for (int k = 0; k < OasisRoads.Length; k++)
            {
                List<Vector2> pts = new List<Vector2>(PolyOf(OasisRoads[k]));
                if (k == ArmRoad) pts.Add(new Vector2(PlantRoad[2], PlantRoad[3]));
                RoadLine line = new RoadLine { half = RoadHalf, feather = RoadFeather };
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    float len = Vector2.Distance(pts[i], pts[i + 1]);
                    int steps = Mathf.Max(1, Mathf.CeilToInt(len / RoadStep));
                    for (int j = 0; j < steps; j++) line.p.Add(Vector2.Lerp(pts[i], pts[i + 1], j / (float)steps));
                }
                line.p.Add(pts[pts.Count - 1]);
                line.cum = new float[line.p.Count];
                line.f = new float[line.p.Count];
                for (int i = 0; i < line.p.Count; i++)
                {
                    line.cum[i] = i == 0 ? 0f : line.cum[i - 1] + Vector2.Distance(line.p[i - 1], line.p[i]);
                    line.f[i] = k == TownRoad || shell < 0 ? 0f : grassy(line.p[i]);
                    if (line.f[i] > 0.5f) line.shell = true; else line.sand = true;
                }
                lines.Add(line);
            }
            // Each line's box (x min, z min, x max, z max), to pass over the lines far from a cell.
            Vector4[] box = new Vector4[lines.Count];
            for (int li = 0; li < lines.Count; li++)
            {
                Vector4 b = new Vector4(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
                foreach (Vector2 v in lines[li].p) b = new Vector4(Mathf.Min(b.x, v.x), Mathf.Min(b.y, v.y), Mathf.Max(b.z, v.x), Mathf.Max(b.w, v.y));
                box[li] = b;
            }
            // The pads are round: the yard's and the crate ground's, each of its own ground.
            float[][] pads = { YardPad, CratePad };
            float[] padF = new float[pads.Length];
            for (int k = 0; k < pads.Length; k++) padF[k] = grassy(new Vector2(pads[k][0], pads[k][1]));
            // The plantation rows: ten a side, as the palms stand, each a grass strip 1.2 m wide.
            Vector2 pb = new Vector2(PlantRoad[0], PlantRoad[1]), pn = new Vector2(PlantRoad[2], PlantRoad[3]);
            float plen = Vector2.Distance(pb, pn);
            Vector2 pfwd = (pn - pb) / plen, pright = new Vector2(-pfwd.y, pfwd.x);
            Vector2[] farNorth = InsetEdges(PlotQuad(OasisPlots[0]), GrainIn);
            // Every cell of the island is looked at; most are passed over at the first test.
            int roadCells = 0, rowCells = 0, fieldCells = 0, meadowCells = 0;
            float reach = RoadHalf + RoadFeather;
            for (int z = 0; z < res; z++)
                for (int x = 0; x < res; x++)
                {
                    Vector3 lp = fr.InverseTransformPoint(new Vector3(org.x + (x + 0.5f) * cx, fr.position.y, org.z + (z + 0.5f) * cz));
                    Vector2 q = new Vector2(lp.x, lp.z);
                    // The far north field's ground, fading in over RoadFeather inside its edges.
                    if (field >= 0 && Inside(farNorth, q))
                    {
                        float w = Smooth(0f, RoadFeather, EdgeDistance(farNorth, q));
                        if (w > 0.02f) { OasisLay(am, z, x, layers, field, w); fieldCells++; }
                    }
                    // The meadow by the lime orchard, grass with a soft edge.
                    if (grass >= 0 && q.x > Meadow[0] && q.x < Meadow[1] && q.y > Meadow[2] && q.y < Meadow[3])
                    {
                        float edge = Mathf.Min(Mathf.Min(q.x - Meadow[0], Meadow[1] - q.x), Mathf.Min(q.y - Meadow[2], Meadow[3] - q.y));
                        float w = Smooth(0f, RoadFeather, edge);
                        if (w > 0.02f) { OasisLay(am, z, x, layers, grass, w); meadowCells++; }
                    }
                    // The grass rows under the palms, on ground dry enough to bear them.
                    if (grass >= 0)
                    {
                        Vector2 rel = q - pb;
                        float along = Vector2.Dot(rel, pfwd), off = Vector2.Dot(rel, pright);
                        float side = Mathf.Abs(off) - RowOff;
                        if (along > 9f - 1f && along < plen - 1f && side > -1.4f && side < 9 * RowGap + 1.4f)
                        {
                            float d = Mathf.Abs(side - Mathf.Round(side / RowGap) * RowGap);
                            float w = 1f - Smooth(0.6f, 1.4f, d);
                            if (w > 0.02f && FrameGround(terr, fr, q.x, q.y) >= 0.4f) { OasisLay(am, z, x, layers, grass, w); rowCells++; }
                        }
                    }
                    // The roads over all of it: full at RoadTop within their half width, fading out
                    // over the feather.
                    float best = float.MaxValue, f = 0f;
                    for (int li = 0; li < lines.Count; li++)
                    {
                        RoadLine line = lines[li];
                        // A line whose box lies further than its reach is passed over whole.
                        if (q.x < box[li].x - reach || q.x > box[li].z + reach || q.y < box[li].y - reach || q.y > box[li].w + reach) continue;
                        for (int i = 0; i + 1 < line.p.Count; i++)
                        {
                            Vector2 a = line.p[i], e = line.p[i + 1] - a;
                            if (Mathf.Abs(q.x - a.x) > RoadStep + reach || Mathf.Abs(q.y - a.y) > RoadStep + reach) continue;
                            float t = Mathf.Clamp01(Vector2.Dot(q - a, e) / Mathf.Max(1e-4f, e.sqrMagnitude));
                            float d = (q - (a + e * t)).magnitude;
                            if (d < best) { best = d; f = Mathf.Lerp(line.f[i], line.f[i + 1], t); }
                        }
                    }
                    for (int k = 0; k < pads.Length; k++)
                    {
                        float d = Mathf.Max(0f, Vector2.Distance(q, new Vector2(pads[k][0], pads[k][1])) - pads[k][2] + RoadHalf);
                        if (d < best) { best = d; f = padF[k]; }
                    }
                    if (best >= reach) continue;
                    float wr = RoadTop * (1f - Smooth(RoadHalf, reach, best));
                    if (wr <= 0.02f) continue;
                    // Shell and sand share the weight by the road's ground there.
                    float ws = shell >= 0 ? wr * f : 0f, wd = sand >= 0 ? wr * (1f - f) : 0f;
                    if (sand < 0) ws = wr;
                    if (shell < 0) wd = wr;
                    for (int k = 0; k < layers; k++) am[z, x, k] *= 1f - wr;
                    if (ws > 0f) am[z, x, shell] += ws;
                    if (wd > 0f) am[z, x, sand] += wd;
                    roadCells++;
                }
            td.SetAlphamaps(0, 0, am);
            float road = 0f; int shellRoads = 0;
            foreach (RoadLine line in lines) { road += line.cum[line.cum.Length - 1]; if (line.shell) shellRoads++; }
            Logger.LogInfo("CalvoTix: Oasis's ground painted - " + lines.Count + " roads, " + road.ToString("F0") + " m, " + (2f * RoadHalf).ToString("F1") + " m wide with a "
                + RoadFeather.ToString("F1") + " m soft edge (" + shellRoads + " of them packed shell where the ground is grass, the rest sand; " + roadCells + " paint cell(s) with the yard's and the crate ground's pads), "
                + rowCells + " cell(s) of grass in rows under the plantations, " + meadowCells + " of meadow, " + fieldCells + " of the far north field's ground"
                + (field < 0 ? " (no field paint on this ground)" : "") + ". In memory only.");
        }

        // One paint cell's weights moved toward a layer by w, the others giving way, so the sum stays one.
        private static void OasisLay(float[,,] am, int z, int x, int layers, int layer, float w)
        {
            for (int k = 0; k < layers; k++) am[z, x, k] *= 1f - w;
            am[z, x, layer] += w;
        }

        // ---- Old Ankh Town: the cliff home -----------------------------------------------------

        // The cliff home, built into the hill on Old Ankh Town's road: its frame measured against the
        // Tavern, the Tavern's room and front copied where the closed door D4 is (the town's own
        // pieces standing there put away), the hill cut open for it by the cliff-cut paint when its
        // bundle is there, then the room's solids, the slot's backing, the doorstep, the hallway
        // through the hill with its timber sets and lanterns, the back room with its terrace and
        // windows, and the zones the player walks through the hill in. Every change to the game's own
        // objects is recorded in _akUndo, so a failed build is taken down whole. Returns the report.
        private string AkBuild(Transform isl)
        {
            try
            {
                GameObject scen = AnkhSceneryObject(isl);
                // The Tavern's room is copied from the town, so the home waits for the town.
                if (scen == null) throw new AkTownOff("the town's scenery is not loaded (or is switched off)");
                var report = new List<string>();
                _akIsland = isl;
                _akUndo.Clear();
                Transform root = new GameObject(AkRootName + " (built)").transform;
                root.SetParent(isl, false);
                // The root undoes the island's scale and turn, so the plan's metres are the world's,
                // measured from the island's own place, as the farms' frames are.
                Vector3 ls = isl.lossyScale;
                root.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                root.rotation = Quaternion.identity;
                root.position = isl.position;
                _akRoot = root;

                // The frame: the survey's, moved as far as the Tavern stands from where it was
                // measured. Its floor is looked for from AkProbeFrom above; its north, east and west
                // walls by level rays from a metre over it.
                _akOff = Vector3.zero;
                string probe;
                Vector3 from = root.TransformPoint(new Vector3(AkC0.x, AkTavernFloor + AkProbeFrom, AkC0.y));
                float floorAt = float.NaN;
                foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, 2f * AkProbeFrom, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || h.collider is TerrainCollider || !h.collider.transform.IsChildOf(scen.transform)) continue;
                    float y = root.InverseTransformPoint(h.point).y;
                    // Only a floor within 1.5 m of the measured one is the Tavern's.
                    if (Mathf.Abs(y - AkTavernFloor) < 1.5f && (float.IsNaN(floorAt) || y > floorAt)) floorAt = y;
                }
                if (float.IsNaN(floorAt)) probe = "the Tavern's floor not met: the frame as surveyed";
                else
                {
                    Vector3 at = new Vector3(AkC0.x, floorAt + 1f, AkC0.y);
                    Func<Vector3, float> wall = d =>
                    {
                        float best = float.NaN;
                        foreach (RaycastHit h in Physics.RaycastAll(root.TransformPoint(at), root.TransformDirection(d), 8f, ~0, QueryTriggerInteraction.Ignore))
                            if (h.collider != null && h.collider.transform.IsChildOf(scen.transform) && (float.IsNaN(best) || h.distance < best)) best = h.distance;
                        return best;
                    };
                    float n = wall(Vector3.forward), e = wall(Vector3.right), w = wall(Vector3.left);
                    // A wall further off than surveyed means the Tavern moved that way: east and west
                    // share the move across, north gives it along.
                    float dx = float.IsNaN(e) || float.IsNaN(w) ? 0f : ((e - AkProbeEast) - (w - AkProbeWest)) * 0.5f;
                    float dz = float.IsNaN(n) ? 0f : n - AkProbeNorth;
                    Vector3 off = new Vector3(dx, floorAt - AkTavernFloor, dz);
                    // More than 1.5 m off is not the surveyed Tavern: the frame stays as surveyed.
                    if (off.magnitude <= 1.5f) { _akOff = off; probe = "the Tavern's floor and walls met"; }
                    else probe = "the Tavern is NOT where it was surveyed (" + off.ToString("F2") + "): the frame as surveyed";
                }
                _akS = new GameObject("cliff home (the plan's frame)").transform;
                _akS.SetParent(root, false);
                _akS.localPosition = _akOff;
                report.Add("the frame moved " + _akOff.ToString("F2") + " (" + probe + ")");
                // The hallway runs on its bearing from the back door; the back room stands at 45
                // degrees, t across it and u along it.
                _akHallT = new GameObject("hallway").transform;
                _akHallT.SetParent(_akS, false);
                _akHallT.localPosition = new Vector3(AkInE, 0f, AkHallS);
                _akHallT.localRotation = Quaternion.Euler(0f, AkHallBearing(), 0f);
                _akBRT = new GameObject("back room").transform;
                _akBRT.SetParent(_akS, false);
                _akBRT.localPosition = new Vector3(AkBR.x, 0f, AkBR.y);
                _akBRT.localRotation = Quaternion.Euler(0f, 45f, 0f);
                _akHallDoorX = float.NaN;

                report.Add(AkCopyTavern(scen.transform));
                report.Add(AkCutHill(isl));
                // Plaster stands in for the Tavern's own paint when its pieces were not found.
                if (_akPlaster == null)
                {
                    _akPlaster = Mat(_farmSh != null ? _farmSh : Shader.Find("Standard"), Mottled(128, new Color32(214, 196, 166, 255), 7f, 6, 4041, 0.01f));
                    _akPlaster.name = "cliff home plaster";
                }
                report.Add(AkRoomSolids());
                report.Add(AkSlotBacking());
                report.Add(AkDoorstep(AkRoad(scen.transform)));
                report.Add(AkBuildHallway());
                report.Add(AkHallSets());
                report.Add(AkLanterns());
                report.Add(AkBuildBackRoom());
                report.Add(AkBuildTerrace());
                report.Add(AkWindowsDone(_akBRT));
                AkMakeZones();
                report.Add(_akZones.Count + " zones the hill lets the player through in");
                report.Add(AkShadowsBothSides(root));
                if (_akHouse != null) _akHouse.building = root.gameObject;
                return string.Join("; ", report.ToArray()) + ".";
            }
            catch (Exception ex)
            {
                // The last reason a build failed, for the report when it is given up.
                _akWhy = ex.Message;
                throw;
            }
        }

        // The Tavern's room and front again: its named pieces copied from the town, turned AkTurn
        // about AkC0 and moved by AkMove onto the plan, in the town's own paint; the pieces of those
        // names standing where the home goes put away (and back on a take-down).
        private string AkCopyTavern(Transform scen)
        {
            Quaternion turn = Quaternion.Euler(0f, AkTurn, 0f);
            Vector3 centre = new Vector3(AkC0.x, 0f, AkC0.y);
            int copied = 0, tris = 0;
            var missing = new List<string>();
            foreach (string name in AkCopyNames)
            {
                // The piece of that name nearest the Tavern, within 20 m.
                Transform best = null; float bd = 20f;
                foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || t.name != name) continue;
                    MeshFilter f = t.GetComponent<MeshFilter>();
                    if (f == null || f.sharedMesh == null) continue;
                    Vector3 lp = _akS.InverseTransformPoint(t.TransformPoint(f.sharedMesh.bounds.center));
                    float d = new Vector2(lp.x - AkC0.x, lp.z - AkC0.y).magnitude;
                    if (d < bd) { bd = d; best = t; }
                }
                Mesh src = best != null ? best.GetComponent<MeshFilter>().sharedMesh : null;
                if (src == null || !src.isReadable) { missing.Add(name); continue; }
                Matrix4x4 toS = _akS.worldToLocalMatrix * best.localToWorldMatrix;
                bool flip = toS.determinant < 0f;
                Vector3[] vs = src.vertices, ns = src.normals;
                bool haveN = ns != null && ns.Length == vs.Length;
                var v = new Vector3[vs.Length];
                var nn = new Vector3[vs.Length];
                for (int k = 0; k < vs.Length; k++)
                {
                    v[k] = turn * (toS.MultiplyPoint3x4(vs[k]) - centre) + centre + AkMove;
                    nn[k] = haveN ? (turn * toS.MultiplyVector(ns[k])).normalized : Vector3.up;
                }
                Mesh m = new Mesh { name = "cliff home " + name + " (the Tavern's)" };
                m.vertices = v;
                m.normals = nn;
                m.uv = src.uv;
                m.subMeshCount = src.subMeshCount;
                for (int sub = 0; sub < src.subMeshCount; sub++)
                {
                    int[] t3 = src.GetTriangles(sub);
                    // A mirroring matrix turns the winding over; two corners swapped turn it back.
                    if (flip) for (int k = 0; k + 2 < t3.Length; k += 3) { int q = t3[k + 1]; t3[k + 1] = t3[k + 2]; t3[k + 2] = q; }
                    m.SetTriangles(t3, sub);
                    tris += t3.Length / 3;
                }
                m.RecalculateBounds();
                m.RecalculateTangents();
                GameObject go = new GameObject(name + " (the Tavern's)");
                go.transform.SetParent(_akS, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                Renderer r = best.GetComponent<Renderer>();
                Material[] mats = r != null ? r.sharedMaterials : new Material[0];
                go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                // The walls' paint is the plaster the new faces are laid in; the two window pieces
                // give the glass from outside and from the room.
                Material first = mats.Length > 0 ? mats[0] : null;
                if (name.StartsWith("windows_inner")) { if (first != null) _akGlassRoom = first; }
                else if (name.StartsWith("windows")) { if (first != null) _akGlassOuter = first; }
                else if (_akPlaster == null && first != null) _akPlaster = first;
                copied++;
            }
            // The pieces of the hidden names standing within 3 m of the home's room are switched
            // off, each recorded so a take-down shows it again.
            int hidden = 0;
            foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || !t.gameObject.activeSelf || Array.IndexOf(AkHideNames, t.name) < 0) continue;
                Vector3 lp = _akS.InverseTransformPoint(t.position);
                if (lp.x < AkRW - 3f || lp.x > AkRE + 3f || lp.z < AkRS - 3f || lp.z > AkRN + 3f) continue;
                GameObject g = t.gameObject;
                g.SetActive(false);
                _akUndo.Add(() => { if (g != null) g.SetActive(true); });
                hidden++;
            }
            return "the Tavern's room and front copied (" + copied + " of " + AkCopyNames.Length + " pieces, " + tris + " triangles"
                + (missing.Count > 0 ? "; NOT found: " + string.Join(", ", missing.ToArray()) : "") + "), "
                + hidden + " of the town's pieces where it stands put away";
        }

        // The hill the home is cut into (AkHillName on the island): its collider, its renderer, and
        // its paint swapped for the cliff-cut paint with the home's boxes cut out of it, when the
        // bundle with that shader is beside the plugin. Without the shader the hill stays as it is.
        private string AkCutHill(Transform isl)
        {
            _akHillRen = null; _akHillCol = null; _akHillPaint = null;
            foreach (Transform t in isl.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.name != AkHillName) continue;
                _akHillRen = t.GetComponentInChildren<Renderer>(true);
                _akHillCol = t.GetComponentInChildren<Collider>(true);
                break;
            }
            if (_akHillRen == null) return "the hill '" + AkHillName + "' was not found: the home stands free of it";
            if (_akShader == null && !_akNoShader)
            {
                // Looked for once; a missing bundle is not tried again this session.
                try
                {
                    string path = Path.Combine(Path.GetDirectoryName(Info.Location), AkBundleFile);
                    if (_akBundle == null && File.Exists(path)) _akBundle = AssetBundle.LoadFromFile(path);
                    if (_akBundle != null) _akShader = _akBundle.LoadAsset<Shader>(AkShaderName);
                }
                catch (Exception e) { Logger.LogWarning("Sailwind Farming: the cliff home's bundle '" + AkBundleFile + "' - " + e.Message); }
                if (_akShader == null) _akNoShader = true;
            }
            if (_akShader == null)
                return "the hill NOT cut open: the shader '" + AkShaderName + "' (bundle '" + AkBundleFile + "' beside the plugin) is not there - the rock shows over the front";
            Material was = _akHillRen.sharedMaterial;
            Material cut = new Material(_akShader) { name = (was != null ? was.name : "hill") + " (cut for the cliff home)" };
            if (was != null)
            {
                cut.mainTexture = was.mainTexture;
                cut.color = was.color;
            }
            // The boxes cut out of the hill: the front's two cuts, the room, the pilaster's slot,
            // the hallway along its bearing and the back room at 45 degrees, each in the world.
            var boxes = new List<AkBox>();
            foreach (float[] b in new[] { AkCutF1, AkCutF2, AkCutR1, AkCutPilaster })
                boxes.Add(new AkBox { c = new Vector3((b[0] + b[1]) * 0.5f, (b[2] + b[3]) * 0.5f, (b[4] + b[5]) * 0.5f), yaw = 0f,
                    half = new Vector3((b[1] - b[0]) * 0.5f, (b[3] - b[2]) * 0.5f, (b[5] - b[4]) * 0.5f) });
            float hallEnd = AkHallEndZ(0f);
            boxes.Add(new AkBox { c = _akHallT.localPosition + Quaternion.Euler(0f, AkHallBearing(), 0f) * new Vector3(0f, (AkFloor + AkHallTop) * 0.5f, hallEnd * 0.5f),
                yaw = AkHallBearing(), half = new Vector3(AkHallHalf + 0.3f, (AkHallTop - AkFloor) * 0.5f + 0.3f, hallEnd * 0.5f + 0.3f) });
            boxes.Add(new AkBox { c = _akBRT.localPosition + new Vector3(0f, (AkFloor + AkCeil) * 0.5f, 0f), yaw = 45f,
                half = new Vector3(AkBRt + AkWallT, (AkCeil - AkFloor) * 0.5f + AkWallT, AkBRu + AkWallT) });
            float turn = _akS.eulerAngles.y;
            for (int i = 0; i < boxes.Count; i++)
            {
                AkBox b = boxes[i];
                Vector3 c = _akS.TransformPoint(b.c);
                cut.SetVector("_CutCentre" + i, new Vector4(c.x, c.y, c.z, b.yaw + turn));
                cut.SetVector("_CutHalf" + i, new Vector4(b.half.x, b.half.y, b.half.z, 0f));
            }
            cut.SetFloat("_CutCount", boxes.Count);
            Renderer ren = _akHillRen;
            ren.sharedMaterial = cut;
            _akUndo.Add(() => { if (ren != null) ren.sharedMaterial = was; });
            _akHillPaint = cut;
            return "the hill '" + AkHillName + "' cut open for it (" + boxes.Count + " boxes in its own paint)";
        }

        // The town's road before the home's front: whatever stands under the doorstep's outer edge,
        // looked for from above; null when nothing of the town is there.
        private Transform AkRoad(Transform scen)
        {
            Vector3 over = _akS.TransformPoint(new Vector3((AkStep[0] + AkStep[1]) * 0.5f, AkFloor + 3f, AkStep[2] - 0.3f));
            Transform best = null; float bd = float.MaxValue;
            foreach (RaycastHit h in Physics.RaycastAll(over, Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || !h.collider.transform.IsChildOf(scen) || h.collider.GetComponent<MeshRenderer>() == null) continue;
                if (h.distance < bd) { bd = h.distance; best = h.collider.transform; }
            }
            return best;
        }

        // The carved rock of the back room's front on the slope, in the hill's own paint: the cut's
        // sides and soffit lined from the front out to the hill's face (AkLineNW, AkLineSE,
        // AkLineSoffit), and the band carved round the door out (AkCarveStrips: a direction round the
        // door's head, the rock's relief there, and the paint's place and its run over x, y and z).
        private string AkCarvedLining(Transform brt)
        {
            Mb m = new Mb(1f, false);
            AkLining(m, AkLineNW, true, Vector3.right);
            AkLining(m, AkLineSE, true, Vector3.left);
            AkLining(m, AkLineSoffit, false, Vector3.down);
            int rows = AkCarveStrips.Length / 11;
            if (rows < 2) throw new Exception("the carved band's strips are missing");
            // The band's middle is the door out's head; it stands AkCarvePush proud of the front.
            Vector3 mid = new Vector3(0f, 22.525f, 5.3f + AkCarvePush);
            // The relief is smoothed over AkCarveK strips and scaled by AkCarveF.
            float[] relief = new float[rows];
            for (int r = 0; r < rows; r++)
            {
                float sum = 0f; int n = 0;
                for (int k = -AkCarveK / 2; k <= AkCarveK / 2; k++)
                {
                    int q = r + k;
                    if (q < 0 || q >= rows) continue;
                    sum += AkCarveStrips[q * 11 + 2]; n++;
                }
                relief[r] = sum / n * AkCarveF;
            }
            Func<int, Vector3, Vector2> uv = (r, p) =>
            {
                int o = r * 11;
                Vector3 d = p - mid;
                return new Vector2(AkCarveStrips[o + 3] + AkCarveStrips[o + 5] * d.x + AkCarveStrips[o + 7] * d.y + AkCarveStrips[o + 9] * d.z,
                                   AkCarveStrips[o + 4] + AkCarveStrips[o + 6] * d.x + AkCarveStrips[o + 8] * d.y + AkCarveStrips[o + 10] * d.z);
            };
            // Each strip's inner edge is AkCarveR from the head's middle, its outer edge AkCarveA
            // further; the first and last run down to AkCarveYA below it as the jambs.
            Vector3[] inner = new Vector3[rows], outer = new Vector3[rows];
            for (int r = 0; r < rows; r++)
            {
                Vector3 dir = new Vector3(AkCarveStrips[r * 11], AkCarveStrips[r * 11 + 1], 0f).normalized;
                inner[r] = mid + dir * AkCarveR + Vector3.forward * relief[r];
                outer[r] = mid + dir * (AkCarveR + AkCarveA) + Vector3.forward * relief[r];
            }
            int faces = 0;
            for (int r = 0; r + 1 < rows; r++)
            {
                m.FaceUV(inner[r], outer[r], outer[r + 1], inner[r + 1], Vector3.forward, uv(r, inner[r]), uv(r, outer[r]), uv(r + 1, outer[r + 1]), uv(r + 1, inner[r + 1]));
                // The reveal from the front back to the band, so no gap shows behind it.
                Vector3 a = new Vector3(inner[r].x, inner[r].y, mid.z), b = new Vector3(inner[r + 1].x, inner[r + 1].y, mid.z);
                Vector3 inw = -(inner[r] + inner[r + 1] - 2f * mid).normalized;
                inw.z = 0f;
                m.FaceUV(a, inner[r], inner[r + 1], b, inw, uv(r, a), uv(r, inner[r]), uv(r + 1, inner[r + 1]), uv(r + 1, b));
                faces += 2;
            }
            foreach (int r in new[] { 0, rows - 1 })
            {
                Vector3 down = Vector3.up * (mid.y + AkCarveYA - inner[r].y);
                Vector3 side = r == 0 ? Vector3.right : Vector3.left;
                m.FaceUV(inner[r] + down, outer[r] + down, outer[r], inner[r], Vector3.forward, uv(r, inner[r] + down), uv(r, outer[r] + down), uv(r, outer[r]), uv(r, inner[r]));
                Vector3 a = new Vector3(inner[r].x, inner[r].y, mid.z);
                m.FaceUV(a + down, inner[r] + down, inner[r], a, side, uv(r, a + down), uv(r, inner[r] + down), uv(r, inner[r]), uv(r, a));
                faces += 2;
            }
            AkMake(brt, "carved rock (the hill's own paint)", m, _akHillPaint, true);
            return "the front's cut lined in the hill's rock (" + (AkLineNW.Length / 7 + AkLineSE.Length / 7 + AkLineSoffit.Length / 7) + " rows up its sides and along its soffit) and a carved band of "
                + rows + " strips round the door out (" + faces + " faces)";
        }

        // ---- Sen'na: the hut house -----------------------------------------------------------

        // The hut house: the pond pair opened into one home under the frame - both huts and the hall
        // between them on one plank floor, lined in the tower's boards, a round arch from each hut
        // into the hall, the game's round windows glazed in dark trims, its two doors hung in their
        // tunnels and, when the town has its two-storey hut, that hut's upper storey set on hut B
        // with a winding stair up round a newel. Failures in the ground and the load guard are only
        // logged; the rest of the house is still built. Returns the report.
        private string SnBuildTwin()
        {
            Transform frame = _snFrame; Terrain t = _snFarm.terr;
            SnSite si = _snSite;
            GameObject twin = new GameObject(SnTwinName); twin.transform.SetParent(frame, false);
            Transform room = twin.transform; _snTwinGo = twin;
            // Returns before any mesh is made; the empty object stays under the frame and in
            // _snTwinGo, so it is not tried again.
            if (si.A == null || si.B == null) return "the pond pair was not found in the town - nothing built.";
            Material vbk = FeyWood("oak_beam.jpg") ?? _farmTimber;
            Material vfl = FeyWood("fir_floor.jpg") ?? _farmBoards;
            Material dark = _snDarkWood ?? vbk, blond = _snLightWood ?? vbk, stipple = si.paint;
            Material plankMat = _snHavePlank ? _snPlankMat : vfl;
            Vector2 along = SnDir(si.toB), across = new Vector2(along.y, -along.x);
            Vector3 along3 = new Vector3(along.x, 0f, along.y), across3 = new Vector3(across.x, 0f, across.y);
            float L = si.L, fl = si.A.fl, y = fl + SnLift;
            bool loft = si.loft != null && si.wells != null;
            // The upper storey's own floor was left out with its discs; its planks lie where that
            // floor was.
            float loftY = si.lpy - SnPiv + SnLift;
            SnDoorX[] doors = new[] { si.dA, si.dB };
            // Each door belongs to the hut its doorway is nearer.
            Func<SnDoorX, SnHutX> hutOf = d => (d.o - si.A.c).sqrMagnitude <= (d.o - si.B.c).sqrMagnitude ? si.A : si.B;
            Func<Vector2, bool> inHall = q =>
            {
                Vector2 rel = q - si.A.c;
                float a = Vector2.Dot(rel, along);
                return a > 0f && a < L && Mathf.Abs(Vector2.Dot(rel, across)) < SnHallHalf;
            };
            // A point at a door: within half of its middle across it, -0.9 to 0.4 along it.
            Func<Vector2, float, bool> atDoor = (q, half) =>
            {
                foreach (SnDoorX d in doors)
                {
                    if (d == null) continue;
                    Vector2 rel = q - d.o;
                    if (Mathf.Abs(Vector2.Dot(rel, d.tan)) < half && Vector2.Dot(rel, d.n) > -0.9f && Vector2.Dot(rel, d.n) < 0.4f) return true;
                }
                return false;
            };
            // A point of a hut's ring on the hall's side, within half of the hall's line.
            Func<SnHutX, Vector2, float, bool> toHall = (h, q, half) =>
            {
                Vector2 dir = h == si.A ? along : -along;
                Vector2 rel = q - h.c;
                return Vector2.Dot(rel, dir) > 0f && Mathf.Abs(Vector2.Dot(rel, across)) < half;
            };
            int flattened = 0;
            try
            {
                // The ground inside both huts and the hall goes down to 0.03 under the floor.
                Vector2 lo = new Vector2(Mathf.Min(si.A.c.x, si.B.c.x) - 6f, Mathf.Min(si.A.c.y, si.B.c.y) - 6f), hi = new Vector2(Mathf.Max(si.A.c.x, si.B.c.x) + 6f, Mathf.Max(si.A.c.y, si.B.c.y) + 6f);
                flattened = SnLowerGround(t, frame, lo, hi,
                    q => (q - si.A.c).magnitude < 2.7f + 0.45f || (q - si.B.c).magnitude < 2.7f + 0.45f || inHall(q), fl - 0.03f);
                foreach (Vector2 c in new[] { si.A.c, si.B.c, (si.A.c + si.B.c) * 0.5f })
                    ClearGrassAround(t, frame.TransformPoint(new Vector3(c.x, fl, c.y)), 2.7f + 0.6f);
            }
            catch (Exception ex) { Logger.LogWarning("Sailwind Farming: the ground under Sen'na's hut house - " + ex.Message); }

            Material patMat = SnBoardsMat();
            SnShow(room, "the huts' own faces, cut", si.patchTwin, stipple);
            SnShow(room, patMat != null ? "inside walls (the Martello tower's green boards)" : "inside walls (the huts' own blue)",
                patMat != null ? SnBoardUVs(si.linTwin, si.A.c, si.B.c, along, 2.9f, false, y) : si.linTwin, patMat ?? stipple);
            if (loft)
            {
                SnShow(room, "upper storey (the two-storey hut's)", si.loft, stipple);
                SnShow(room, patMat != null ? "upper storey inside walls (the Martello tower's green boards)" : "upper storey inside walls (the hut's own blue)",
                    patMat != null ? SnBoardUVs(si.linLoft, si.B.c, si.B.c, along, 2.9f, true, loftY) : si.linLoft, patMat ?? stipple);
                SnShow(room, "ceiling under the upper storey", si.ceil, stipple);
            }

            // The plank floor: both rooms, the hall and the two doorsteps.
            var keep = new List<SnReg> { SnCyl(si.A.c, 2.89f, y - 0.5f, y + 0.5f), SnCyl(si.B.c, 2.89f, y - 0.5f, y + 0.5f),
                SnProfile(si.A.c, along, across, new List<Vector3> { new Vector3(1f, 0f, -SnHallHalf), new Vector3(-1f, 0f, -SnHallHalf) }, 0f, L, y - 0.5f, y + 0.5f, SnHallHalf) };
            foreach (SnDoorX d in doors)
                if (d != null) keep.Add(SnProfile(d.o, d.n, d.tan, new List<Vector3> { new Vector3(1f, 0f, -SnTunnelW), new Vector3(-1f, 0f, -SnTunnelW) }, -0.75f, -0.012f, y - 0.5f, y + 0.5f, SnTunnelW));
            SnShow(room, "plank floor (the boardwalk's boards)",
                SnPlankFloor("sen'na hut house floor", si.A.c, along, -3.9f, L + 3.9f, -3.36f, 3.36f, y, keep.ToArray()), plankMat);

            Mb floor = new Mb(1f, false), wbIns = new Mb(1f, false), glass = new Mb(1f, false);
            float winY = y - 0.015f;
            // The dark ground under the planks: both rings, the hall and the doorways.
            foreach (SnHutX h in new[] { si.A, si.B })
            {
                Vector3[] ins = new Vector3[48];
                for (int i = 0; i < 48; i++) ins[i] = SnRP(h.c, i * 7.5f, 2.9f, winY);
                floor.Poly(ins, Vector3.up, Vector3.right, Vector3.forward);
            }
            Func<float, float, Vector3> hp = (a, sd) => { Vector2 q = si.A.c + along * a + across * sd; return new Vector3(q.x, winY, q.y); };
            floor.Face(hp(0f, -SnHallHalf), hp(0f, SnHallHalf), hp(L, SnHallHalf), hp(L, -SnHallHalf), Vector3.up, along3, across3);
            foreach (SnDoorX d in doors)
            {
                if (d == null) continue;
                floor.Face(SnAt(SnDp(d, -SnTunnelW, -0.75f, 0f), winY), SnAt(SnDp(d, -SnTunnelW, -0.012f, 0f), winY),
                           SnAt(SnDp(d, SnTunnelW, -0.012f, 0f), winY), SnAt(SnDp(d, SnTunnelW, -0.75f, 0f), winY),
                           Vector3.up, Vector3.right, Vector3.forward);
                SnTunnelTrim(floor, wbIns, d, hutOf(d).c, y);
            }
            // The round arches from each hut into the hall, hut B's facing back to hut A.
            SnArchTrim(floor, wbIns, si.A.c, along, across, fl, y);
            SnArchTrim(floor, wbIns, si.B.c, -along, -across, si.B.fl, y);
            foreach (SnHutX h in new[] { si.A, si.B })
            {
                SnHutX hh = h;
                SnSkirt(floor, h.c, SnLinAt(0.2f, 1f), y, 64, q => atDoor(q, SnTunnelW + 0.002f) || toHall(hh, q, SnArchR + 0.002f));
                // The ribs under each roof; hut B's roof is the upper storey's floor when it has one.
                if (loft && h == si.B) continue;
                for (int g2 = 0; g2 < 8; g2++)
                {
                    float a = 40.9f + g2 * 45f;
                    Func<float, float> fy = r => hh.py + 3.167f - 0.4901f * (r - 0.804f) - 0.035f;
                    wbIns.Log(SnRP(h.c, a, 0.86f, fy(0.86f)), SnRP(h.c, a, 2.62f, fy(2.62f)), 0.035f, 4);
                    wbIns.Log(SnRP(h.c, a, 0.86f, fy(0.86f)), SnRP(h.c, a + 45f, 0.86f, fy(0.86f)), 0.03f, 4);
                }
            }
            // The hall's skirting along both its sides, from where hut A's lining ends to hut B's.
            float hallIn = Mathf.Sqrt(Mathf.Max(0f, SnLinAt(0.2f, 1f) * SnLinAt(0.2f, 1f) - SnHallHalf * SnHallHalf));
            if (L - 2f * hallIn > 0.1f)
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 a = hp(hallIn, side * (SnHallHalf - 0.014f)), b = hp(L - hallIn, side * (SnHallHalf - 0.014f));
                    a.y = b.y = y;
                    Vector3 inw = -across3 * side, up = Vector3.up * 0.12f;
                    floor.Face(a, b, b + up, a + up, inw, along3, Vector3.up);
                    floor.Face(a + up, b + up, b + up - inw * 0.024f, a + up - inw * 0.024f, Vector3.up, along3, inw);
                }

            // The game's windows glazed, each in a dark trim from the lining to its glass.
            int windows = 0;
            for (int i = 0; i < si.winA.Count; i++)
            {
                Vector3 c3 = si.winA[i];
                Vector2 n2 = (new Vector2(c3.x, c3.z) - si.A.c).normalized;
                SnWindowDress(glass, floor, c3, n2, SnWinR, p => SnOnRing(si.A.c, si.A.py, p), si.winAR[i], 0f);
                windows++;
            }
            for (int i = 0; i < si.winHall.Count; i++)
            {
                Vector3 c3 = si.winHall[i];
                float side = Mathf.Sign(Vector2.Dot(new Vector2(c3.x, c3.z) - si.A.c, across));
                SnWindowDress(glass, floor, c3, across * side, SnWinR, p =>
                {
                    // Onto the hall's lining, SnHallHalf from its line on the window's side.
                    float off = Vector2.Dot(new Vector2(p.x, p.z) - si.A.c, across);
                    return p + across3 * (SnHallHalf * side - off);
                }, si.winHallR[i], 0f);
                windows++;
            }
            if (loft)
                for (int i = 0; i < si.winLoft.Count; i++)
                {
                    Vector3 c3 = si.winLoft[i];
                    Vector2 n2 = (new Vector2(c3.x, c3.z) - si.B.c).normalized;
                    SnWindowDress(glass, floor, c3, n2, 0.31f, p => SnOnRing(si.B.c, si.lpy, p), si.winLoftR[i], 0f);
                    windows++;
                }

            // The stair: SnSteps winding treads round a newel in hut B, over the well cut through
            // its ceiling, from the floor up to the upper storey.
            float stairStart = si.toB + 180f + SnStairFrom, stepA = SnStairSweep / SnSteps;
            float wellFrom = stairStart - 2f, wellTo = stairStart + SnStairSweep + 0.5f;
            Func<float, bool> onStair = am => loft && Mathf.Repeat(am - wellFrom, 360f) < wellTo - wellFrom;
            int steps = 0;
            if (loft)
            {
                Mb stair = new Mb(1f, false);
                float rise = (loftY - y) / (SnSteps + 1);
                for (int k = 0; k < SnSteps; k++)
                {
                    float a0 = stairStart + k * stepA, a1 = a0 + stepA, top = y + (k + 1) * rise;
                    Vector3[] tread = { SnRP(si.B.c, a0, 0.12f, top), SnRP(si.B.c, a1, 0.12f, top), SnRP(si.B.c, a1, SnStairRi, top), SnRP(si.B.c, a0, SnStairRi, top) };
                    stair.Poly(tread, Vector3.up, Vector3.right, Vector3.forward);
                    Vector3 dn = Vector3.down * SnTread;
                    stair.Poly(new[] { tread[3] + dn, tread[2] + dn, tread[1] + dn, tread[0] + dn }, Vector3.down, Vector3.right, Vector3.forward);
                    // The riser closes the step's front down to the step below.
                    Vector3 front = new Vector3(SnDir(a0 - 90f).x, 0f, SnDir(a0 - 90f).y);
                    stair.Face(tread[0] + Vector3.down * rise, tread[3] + Vector3.down * rise, tread[3], tread[0], front, Vector3.up, Vector3.right);
                    SnSolid(room, "stair step", tread, rise);
                    steps++;
                }
                stair.Log(new Vector3(si.B.c.x, y, si.B.c.y), new Vector3(si.B.c.x, loftY + 1f, si.B.c.y), 0.09f, 8);
                // A rail round the well where the upper storey's floor meets it: along its arc
                // and down its first edge, open where the stair comes up.
                int railN = Mathf.Max(2, Mathf.CeilToInt((wellTo - wellFrom) / 10f));
                for (int k = 0; k < railN; k++)
                {
                    float b0 = wellFrom + (wellTo - wellFrom) * k / railN, b1 = wellFrom + (wellTo - wellFrom) * (k + 1) / railN;
                    Vector3 r0 = SnRP(si.B.c, b0, SnStairRi + 0.05f, loftY), r1 = SnRP(si.B.c, b1, SnStairRi + 0.05f, loftY);
                    stair.Log(r0 + Vector3.up * 0.9f, r1 + Vector3.up * 0.9f, 0.025f, 6);
                    stair.Log(r0, r0 + Vector3.up * 0.9f, 0.025f, 6);
                    SnBoxAt(room, "stair rail", (r0 + r1) * 0.5f + Vector3.up * 0.5f, (b0 + b1) * 0.5f, (r1 - r0).magnitude + 0.02f, 1f, 0.05f);
                }
                Vector3 e0 = SnRP(si.B.c, wellFrom, 0.12f, loftY), e1 = SnRP(si.B.c, wellFrom, SnStairRi + 0.05f, loftY);
                stair.Log(e0 + Vector3.up * 0.9f, e1 + Vector3.up * 0.9f, 0.025f, 6);
                stair.Log(e0, e0 + Vector3.up * 0.9f, 0.025f, 6);
                SnBoxAt(room, "stair rail", (e0 + e1) * 0.5f + Vector3.up * 0.5f, wellFrom, 0.05f, 1f, (e1 - e0).magnitude + 0.02f);
                stair.Make(room, "the stair up (winding, round its newel)", blond);
                // The upper storey's floor: its planks with the well cut out, and solid pieces
                // round it, the well's own sweep only beyond the stair.
                SnShow(room, "upper storey's plank floor", SnPlankFloor("sen'na upper storey floor", si.B.c, along, -2.8f, 2.8f, -2.8f, 2.8f, loftY,
                    new[] { SnCyl(si.B.c, 2.62f, loftY - 0.5f, loftY + 0.5f) }, si.wells), plankMat);
                for (int k = 0; k < 24; k++)
                {
                    float b0 = k * 15f, b1 = b0 + 15f;
                    if (onStair(b0 + 7.5f))
                        SnSolid(room, "upper storey floor", new[] { SnRP(si.B.c, b0, SnStairRi + 0.05f, loftY), SnRP(si.B.c, b1, SnStairRi + 0.05f, loftY), SnRP(si.B.c, b1, 2.62f, loftY), SnRP(si.B.c, b0, 2.62f, loftY) }, 0.2f);
                    else
                        SnSolid(room, "upper storey floor", new[] { new Vector3(si.B.c.x, loftY, si.B.c.y), SnRP(si.B.c, b0, 2.62f, loftY), SnRP(si.B.c, b0 + 7.5f, 2.62f, loftY), SnRP(si.B.c, b1, 2.62f, loftY) }, 0.2f);
                }
                SnRingWalls(room, "upper storey wall", si.B.c, 2.7f, loftY + 0.95f, 1.9f, 48, null);
                Interior(room, "upper storey", new Vector3(si.B.c.x - 1.95f, loftY, si.B.c.y - 1.95f), new Vector3(si.B.c.x + 1.95f, loftY + 1.9f, si.B.c.y + 1.95f));
            }

            int shelves = 0;
            try
            {
                Mb shelf = new Mb(1f, false);
                foreach (SnHutX h in new[] { si.A, si.B })
                {
                    SnHutX hh = h;
                    shelves += SnShelfRing(room, floor, shelf, h.c, h.py, 1f,
                        a => toHall(hh, h.c + SnDir(a) * SnLinR, SnArchR + 0.3f) || (hh == si.B && onStair(a)),
                        a => atDoor(h.c + SnDir(a) * SnLinR, 0.62f));
                }
                shelf.Make(room, "wall shelf (one board to each side of the wall)", _snHavePlank ? plankMat : vbk);
            }
            catch (Exception ex) { Logger.LogWarning("Sailwind Farming: the Sen'na hut house's shelves - " + ex.Message); }
            // This comes after every piece that adds to floor and wbIns.
            floor.Make(room, "dark wood (reveals, arches, window trims, skirting)", dark);
            wbIns.Make(room, "blonde wood (arches, ribs)", blond);
            glass.Make(room, "window glass", SnGlassMat());

            // The solids: the floors, the huts' walls open to the doors and the hall, the hall's sides.
            SnPuck(room, "hut floor", si.A.c, 2.93f, y, 0.4f);
            SnPuck(room, "hut floor", si.B.c, 2.93f, y, 0.4f);
            SnSolid(room, "hall floor", new[] { SnAt(hp(0f, -SnHallHalf), y), SnAt(hp(0f, SnHallHalf), y), SnAt(hp(L, SnHallHalf), y), SnAt(hp(L, -SnHallHalf), y) }, 0.4f);
            int ring = 0;
            foreach (SnHutX h in new[] { si.A, si.B })
            {
                SnHutX hh = h;
                ring += SnRingWalls(room, "hut wall", h.c, SnWallR, y + 1.1f, 2.3f, 64, q => atDoor(q, 0.68f) || toHall(hh, q, SnHallHalf));
            }
            if (L - 2f * hallIn > 0.2f)
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 at = hp(L * 0.5f, side * (SnHallHalf + 0.07f));
                    at.y = y + 1.1f;
                    SnBoxAt(room, "hall wall", at, si.toB, 0.14f, 2.3f, L - 2f * hallIn);
                }
            foreach (SnHutX h in new[] { si.A, si.B })
            {
                Interior(room, "hut room", new Vector3(h.c.x - 2.7f, fl, h.c.y - 1.3f), new Vector3(h.c.x + 2.7f, fl + 2.4f, h.c.y + 1.3f));
                Interior(room, "hut room", new Vector3(h.c.x - 1.3f, fl, h.c.y - 2.7f), new Vector3(h.c.x + 1.3f, fl + 2.4f, h.c.y + 2.7f));
                Interior(room, "hut room", new Vector3(h.c.x - 1.95f, fl, h.c.y - 1.95f), new Vector3(h.c.x + 1.95f, fl + 2.4f, h.c.y + 1.95f));
            }
            // The hall's own, a box every 1.5 m down its line.
            for (float a = 0f; a <= L; a += 1.5f)
            {
                Vector3 q = hp(a, 0f);
                Interior(room, "hall", new Vector3(q.x - 0.9f, fl, q.z - 0.9f), new Vector3(q.x + 0.9f, fl + 2.4f, q.z + 0.9f));
            }

            MaleficEstate est = _snHouse;
            if (est != null) est.building = twin;
            float approach = y;
            // The sale board hangs on the first door; the other tells where it is.
            bool first = true;
            foreach (SnDoorX d in doors)
            {
                if (d == null) continue;
                GameObject sign = SnHang(room, d, est, "hut house door", stipple, vbk, first ? "hut house door" : "hut house door (2)", first,
                    first ? null : "Locked. The hut house is for sale: the board is on its other door.");
                if (first && est != null) est.sign = sign;
                approach = Mathf.Min(approach, SnDoorStep(room, d, t, y, hutOf(d).c));
                first = false;
            }
            try
            {
                GameObject keepGo = twin;
                SnDoorX outDoor = si.dA ?? si.dB;
                AlveLia.PlayerLoadGuard.BuildingStands(twin, frame.TransformPoint(outDoor != null ? SnAt(SnDp(outDoor, 0f, -1.4f, 0f), y + 0.05f) : new Vector3(si.A.c.x, y + 0.05f, si.A.c.y)), feet =>
                {
                    if (keepGo == null || _snFrame == null) return null;
                    Vector3 lf = _snFrame.InverseTransformPoint(feet);
                    Vector2 q = new Vector2(lf.x, lf.z);
                    // Feet count as under the floor within the huts or the hall, from 4 below the
                    // planks up to 0.15 below them.
                    bool over = Vector2.Distance(q, si.A.c) < 2.7f || Vector2.Distance(q, si.B.c) < 2.7f || inHall(q);
                    if (over && lf.y < y - 0.15f && lf.y > y - 4f) return "under the hut house's floor";
                    return null;
                }, "the Sen'na hut house");
            }
            catch (Exception ex) { Logger.LogWarning("Sailwind Farming: the Sen'na hut house's load guard - " + ex.Message); }
            return "two round rooms and the hall between them (" + L.ToString("F2") + " m centre to centre) on a plank floor at " + y.ToString("F3") + " (the game's " + fl.ToString("F3")
                + "), round arches into the hall, " + windows + " window(s) glazed, " + shelves + " shelf bay(s), the game's own doors hung in arched doorways (the ground outside " + approach.ToString("F2") + "), "
                + (loft ? "the two-storey hut's upper storey set on hut B at " + loftY.ToString("F2") + " with a winding stair of " + steps + " steps, " : "no upper storey (the two-storey hut was not found), ")
                + ring + " wall collider(s), " + flattened + " ground point(s) lowered; "
                + (est == null || est.pb == null ? "NOT saved (its save number is taken)" : MaleficLocked(est) ? "for sale for " + est.pb.price + " gold, the board on its door" : est.Bought ? "yours" : "open to anyone (F1)") + ".";
        }

        // A point of a window's trim taken onto a hut's lining: the same height, pulled toward or out
        // from the hut's middle to the lining's radius there.
        private static Vector3 SnOnRing(Vector2 c, float py, Vector3 p)
        {
            Vector2 d = new Vector2(p.x - c.x, p.z - c.y);
            if (d.sqrMagnitude < 1e-8f) return p;
            Vector2 q = c + d.normalized * (SnLinAt(p.y - py) - 0.012f);
            return new Vector3(q.x, p.y, q.y);
        }
    }
}
