/*
 * Runs Sen'na's farm on its island and the seed catalogue sold from its yard. SennaFarmTick waits
 * until the island is loaded and near and a build turn is free, then BuildSnFarm hangs a frame on
 * the island and lays out the farm, the catalogue's site, the yard dressing and the mushroom
 * lines. Once built, each tick redraws changed fields through SnFields and SnShowField, and hands
 * the yard to FarmManager whenever the island's scenery is present. The catalogue page and
 * CatalogueBuy share a per-season sales count stored in GameState.modData under SnCatKey as
 * "season,sold". State shared across calls is the frame, the cached scenery, the field objects and
 * the arrays of crop and bare flags last shown for each plot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using AlveLia;
using Random = System.Random;
using Object = UnityEngine.Object;

namespace CalvoTix
{
    /// <summary>
    /// Sen'na's gardens: the farm on the island, its fields and yard, and the Sailwind Seed Catalogue.
    /// </summary>
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ── the Sailwind Seed Catalogue at Sen'na - - - - - - - - - - - - - - - - - - - - - - -

        // The catalogue's page for one line of seed, with its one buy button.
        private void CatalogueSeedPage(StringBuilder info, int ln)
        {
            // Both values are shown on the page and also decide whether the buy button is live.
            int left = CatalogueLeft();
            int price = CataloguePrice();
            // With climate off, one planting window is shown (second argument 1); with climate on,
            // the Aestrin seas use window 2 and the other seas window 1.
            if (!ClimateOn)
            {
                info.Append("Planting season: ").Append(WindowTextIn(ln, 1)).Append('\n');
            }
            else
            {
                info.Append("Season, Aestrin seas: ").Append(WindowTextIn(ln, 2)).Append('\n');
                info.Append("Al'Ankh and Emerald seas: ").Append(WindowTextIn(ln, 1)).Append('\n');
            }
            info.Append("Harvest comes as: ").Append(CrateName(ln)).Append('\n');
            info.Append("A crate of seed: ").Append(price).Append(' ').Append(LocalName).Append('\n');
            // Pot trees get their own text; every other line reports the configured field changes,
            // floored at 1, so a setting of 0 still reads "1 field changes".
            if (PotTree(ln))
                info.Append("For a garden pot only: a little tree, planted once, a fruit every three watered days.\n");
            else
                info.Append("It gives ").Append(Mathf.Max(1, _seedChanges.Value)).Append(" field changes at any farm with fields")
                    .Append(PotGrows(ln) ? ", or plants a garden pot.\n" : ".\n");
            info.Append("Crates left ").Append(CatPeriod(true)).Append(": ").Append(left).Append(" of ").Append(CatLimit).Append('\n');
            // Button 0 is the page's only live button: enabled only with stock left and enough
            // local coin, and labelled "None left" once stock hits zero.
            SetBtn(0, left <= 0 ? "None left " + CatPeriod(true)
                                : "Buy a crate of " + SeedName(ln) + " (" + price + " " + CoinShort(LocalCur) + ")",
                   left > 0 && Local >= price);
            // The remaining buttons are cleared so none left over from another page stays visible.
            for (int b = 1; b < _bAct.Length; b++) SetBtn(b, null, false);
        }

        // One crate of seed bought: paid for, set out at the pad and counted against the season's limit.
        private void CatalogueBuy(int ln)
        {
            // Only field lines that are not home-only may be sold, except pot trees, which pass
            // either way; an out-of-range index is ignored silently.
            if (ln < 0 || ln >= Lines.Length || ((!Lines[ln].field || Lines[ln].homeOnly) && !PotTree(ln))) return;
            CatalogueRead(out int season, out int sold);
            int now = SeasonNumber(Day);
            // A count saved in an earlier season is dropped, so the limit renews each season
            // without rewriting the save: saved "3,7" read in season 4 gives sold 0.
            if (season != now) sold = 0;
            if (sold >= CatLimit)
            {
                Note("The gardens can spare no more seed " + CatPeriod(true) + ". Come back " + (ClimateOn ? "next season." : "in a few days."));
                return;
            }
            // Pad and free slot are checked before payment, so no coin is taken when the crate has
            // nowhere to go.
            if (_pad == null)
            {
                Note("The seed cannot be set out: Sen'na's gardens are not built yet.");
                return;
            }
            // The empty set passed in excludes no slots from the search.
            if (!FreeSlot(new HashSet<int>(), out Vector3 at))
            {
                Note("There is no room " + _site.padText + ". Take the crates there away first.");
                return;
            }
            int price = CataloguePrice();
            if (!Pay(price, LocalCur, "a crate of seed")) return;
            if (!SpawnSeed(ln, at))
            {
                // If the crate cannot be spawned after payment, the price goes straight back into
                // the player's purse for that currency.
                PlayerGold.currency[LocalCur] += price;
                Note("The seed crate could not be made (see the log).");
                return;
            }
            // The count rises and is saved only after a crate really exists; without modData the
            // sale is not written to the save.
            sold++;
            if (GameState.modData != null) GameState.modData[SnCatKey] = now + "," + sold;
            // The floor at zero keeps the message sane if the limit was lowered below what was
            // already sold this season.
            Note("A crate of " + SeedName(ln) + " set out " + _site.padText + ". " + Mathf.Max(0, CatLimit - sold) + " left " + CatPeriod(true) + ".");
            Logger.LogInfo("Sailwind Farming: the Seed Catalogue sold a crate of " + SeedName(ln) + " for " + price + " " + LocalName +
                           " (" + sold + " of " + CatLimit + " this season).");
        }

        /// <summary>
        /// Builds Sen'na's farm site from its constant plots, yard, pad and blurbs, marks its
        /// native lines and creates the catalogue's separate site, which has no plots and copies
        /// the farm's pad text; the catalogue's frame, terrain and pad stay unset until BuildSnFarm
        /// fills them.
        /// </summary>
        private FarmSite MakeSnSite()
        {
            FarmSite site = new FarmSite(SnPlots)
            {
                name = "Sen'na", key = SnFarmKey, goName = SnFarmName,
                sceneryName = SnSceneryName, island = SnIsland,
                yardX = SnYard[0], yardZ = SnYard[1], yardYaw = SnYard[2],
                blurbs = SnBlurbs, bookName = "Sen'na farm book",
                plain = true, padApart = true,
                padX = SnPad[0], padZ = SnPad[1], padYaw = SnPad[2],
                padText = "at the door of the little hut by the south lagoon"
            };
            // Field mushrooms, cave mushrooms and blue tobacco are flagged as native to this site.
            foreach (int m in new int[] { FieldMushroomLine, CaveMushroomLine, BlueTobaccoLine }) site.native[m] = true;
            site.seedBench = new float[] { -2.55f, -0.6f, -2.05f, 1.45f };
            // The seed catalogue's own site (save key, book title), sharing the farm's pad.
            _catSite = new FarmSite(new Plot[0])
            {
                name = "Sen'na", key = SnCatKey, goName = "Sailwind Seed Catalogue", island = SnIsland,
                blurbs = new string[0], bookName = "Sailwind Seed Catalogue", padText = site.padText
            };
            return site;
        }

        /// <summary>
        /// Binds the on/off switch for the whole Sen'na farm and the catalogue's seasonal crate
        /// limit, both in the "Senna farm" section.
        /// </summary>
        private void BindSenna()
        {
            _snOn = Config.Bind("Senna farm", "Senna gardens", true,
                "The mushroom plots and blue tobacco fields of Sen'na, the master gardener under the" +
                " mushroom pavilion with the farm book and the Sailwind Seed Catalogue. Read when the" +
                " island is built: restart after changing it. Off: the hut house and the storage hut are not" +
                " built either, but if you bought them they stay yours and what is stored in them stays in the" +
                " save (shown again when it is switched back on).");
            // The acceptable-value range keeps the limit between 1 and 100 crates a season,
            // default 10.
            _catLimit = Config.Bind("Senna farm", "Seed catalogue crates a season", 10,
                new BepInEx.Configuration.ConfigDescription("How many crates of seed the Sailwind Seed Catalogue at Sen'na sells in one season of the farm's year (Wren: ten).", new BepInEx.Configuration.AcceptableValueRange<int>(1, 100)));
        }

        // Sen'na's island by its path, else by its index and name; the scenery by its name, its
        // island index and its distance from the island.
        private Transform SnIslandObject()
        {
            // The scene path is tried first; the fallback accepts the island at index SnIsland
            // only if its name contains "senna" in any case, and any exception there just yields
            // null.
            GameObject go = GameObject.Find(SnIslandPath);
            if (go != null) return go.transform;
            try
            {
                if (Refs.islands != null && SnIsland < Refs.islands.Length && Refs.islands[SnIsland] != null &&
                    Refs.islands[SnIsland].name.IndexOf("senna", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Refs.islands[SnIsland];
            }
            catch (Exception) { }
            return null;
        }

        private GameObject SnSceneryObject(Transform isl)
        {
            if (isl == null) return null;
            // Every loaded scene's root objects are searched, since the scenery can live in a
            // scene other than the island's.
            for (int p = 0; p < SceneManager.sceneCount; p++)
            {
                Scene sc = SceneManager.GetSceneAt(p);
                if (!sc.isLoaded) continue;
                foreach (GameObject root in sc.GetRootGameObjects())
                {
                    if (root == null || root.name != SnSceneryName || !root.activeInHierarchy) continue;
                    IslandSceneryScene isc = root.GetComponent<IslandSceneryScene>();
                    // A root without an IslandSceneryScene passes this check; one belonging to
                    // another island is skipped.
                    if (isc != null && isc.parentIslandIndex != SnIsland) continue;
                    Vector3 dp = root.transform.position - isl.position;
                    // The first matching root within 60 m of the island on the horizontal plane
                    // wins; height is ignored.
                    if (new Vector2(dp.x, dp.z).magnitude < 60f) return root;
                }
            }
            return null;
        }

        private void SennaFarmTick()
        {
            // Nothing runs with farming off, no Sen'na site, or the Sen'na switch off.
            if (!_farm.Value || _snFarm == null || (_snOn != null && !_snOn.Value)) return;
            if (_snFarm.farmGo == null)
            {
                // IslandLoad.Due paces the build attempts through the two fields passed by
                // reference, with 10 as its interval argument.
                if (!IslandLoad.Due(ref _snBuildTry, ref _snBuildSeen, SnIsland, 10f)) return;
                Transform isl = SnIslandObject();
                if (isl == null) return;
                if (!IslandLoad.Near(isl)) return;
                Terrain terr = isl.GetComponentInChildren<Terrain>();
                if (terr == null) return;
                // When no build turn is free, _snBuildTry is set back to zero so the next call to
                // Due starts a fresh attempt.
                if (!IslandLoad.BuildTurn()) { _snBuildTry = 0f; return; }
                // Materials are prepared before the farm so BuildSnFarm can use them.
                FortMaterials(isl);
                BuildSnFarm(isl, terr);
            }

            if (_snFrame == null || _snFarm.terr == null) return;
            if (!IslandLoad.Near(_snFrame)) return;
            OnSite(_snFarm, SnFields);
            // The cached scenery is reused while active; otherwise it is searched for around the
            // frame's parent, the island.
            GameObject scenery = _snScenery != null && _snScenery.activeInHierarchy
                ? _snScenery : SnSceneryObject(_snFrame.parent);
            // A scenery once found and now gone: wait for it to come back.
            if (scenery == null && _snScenery != null) return;
            if (scenery != _snScenery)
            {
                _snScenery = scenery;
                // A new or vanished scenery makes FarmManager set the yard up again, and the table
                // is re-lifted onto the pavilion floor; warnings are capped at three.
                _snFarm.managerDone = false;
                if (scenery != null)
                {
                    try { SnYardOnFloor(); }
                    catch (Exception e) { if (_snNotes++ < 3) Logger.LogWarning("Sailwind Farming: Sen'na's yard - " + e.Message); }
                }
            }
            if (scenery == null) return;
            FarmManager(_snFarm, scenery);
            // Hut errors are logged with their stack, at most six notes counting earlier ones, and
            // never stop the tick.
            try { SennaHomeTick(scenery); }
            catch (Exception e) { if (_snNotes++ < 6) Logger.LogWarning("Sailwind Farming: Sen'na's huts - " + e.Message + "\n" + e.StackTrace); }
        }

        private void BuildSnFarm(Transform island, Terrain terr)
        {
            // The old frame is detached before Destroy, which Unity defers to the end of the
            // frame, so Find no longer sees it and the new frame's name is unambiguous.
            Transform old = island.Find(SnFrameName);
            if (old != null) { old.SetParent(null, false); Destroy(old.gameObject); }
            // The frame rides on the island, shed of the island's scale and turn.
            Transform frame = new GameObject(SnFrameName).transform;
            frame.SetParent(island, false);
            Vector3 ls = island.lossyScale;
            // The inverse of the island's world scale cancels it, floored at 0.001 to avoid
            // division by zero: with an island scale of 2 the frame's local scale is 0.5, so one
            // frame unit is one metre.
            frame.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
            // Rotation is set in world space after parenting, so at build time the frame's axes
            // are the world's and plot coordinates are metres east and north of the island's
            // origin.
            frame.rotation = Quaternion.identity;
            frame.position = island.position;
            _snFrame = frame;
            // Clearing these caches makes the tick look for the scenery again and makes SnFields
            // treat every plot as never shown, clearing its grass once more.
            _snScenery = null;
            _snFieldGo.Clear();
            _snShownCrop = null;
            SennaHomeReset();

            // The farm must exist before the catalogue copies its pad and before the yard is
            // dressed.
            Farm(_snFarm, frame, terr, _farmSh, _farmTimber, _farmBoards);
            ResolveMushrooms();
            // The seed catalogue's site rides the same frame, terrain and pad.
            _catSite.frame = frame;
            _catSite.terr = terr;
            _catSite.pad = _snFarm.pad;
            // Slots are cleared so any cached pad slots are worked out again for the new frame.
            _catSite.slots = null;
            OnSite(_snFarm, SnYardDressing);
            // Sign data comes in threes, of which only the first two, x and z in the frame, are
            // used; the i + 2 bound skips an incomplete last triple.
            int cleared = 0;
            foreach (Plot p in SnPlots)
                for (int i = 0; i + 2 < p.signs.Length; i += 3)
                    cleared += ClearGrassAround(terr, frame.TransformPoint(new Vector3(p.signs[i], 0f, p.signs[i + 1])), 1f);
            Logger.LogInfo("Sailwind Farming: the Sen'na farm built - " + SnPlots.Length + " plots (four mushroom plots, two blue tobacco fields), the" +
                           " frame at " + frame.position + " (island scale " + ls.x + ", turned " + island.eulerAngles.y.ToString("F0") + " degrees; the" +
                           " ground's corner at " + frame.InverseTransformPoint(terr.transform.position).ToString("F1") + " in it); the ground under the" +
                           " gardener's table " + FrameGround(terr, frame, SnYard[0], SnYard[1]).ToString("F2") + " m over the sea, at the hut's door " +
                           FrameGround(terr, frame, SnPad[0], SnPad[1]).ToString("F2") + "; " + cleared + " tuft(s) of grass cleared at the signs.");
            // Joins the frame to IslandLoad, passing false as its second argument.
            IslandLoad.Join(frame.gameObject, false);
        }

        // The gardener's table lifted onto the pavilion's floor, if a floor stands a little above it.
        private void SnYardOnFloor()
        {
            // Casts down 6 m from 3 m above the table and keeps the highest hit at least half a
            // metre below the start, ignoring the table's own colliders and ship items.
            if (_snFarm.farmGo == null) return;
            Transform yard = _snFarm.farmGo.transform;
            Vector3 from = yard.position + Vector3.up * 3f;
            float floor = float.MinValue;
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 6f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(yard) ||
                    hit.collider.GetComponentInParent<ShipItem>() != null) continue;
                if (hit.point.y < from.y - 0.5f) floor = Mathf.Max(floor, hit.point.y);
            }
            // The table moves only up and only by 0.02 to 1.5 m: with the table at y 10 and hits
            // at 10.8 and 9.9, the floor is 10.8 and the lift 0.8.
            if (floor > float.MinValue && floor > yard.position.y + 0.02f && floor < yard.position.y + 1.5f)
            {
                float lift = floor - yard.position.y;
                yard.position += Vector3.up * lift;
                Logger.LogInfo("Sailwind Farming: Sen'na's gardener's table set on the pavilion's floor, " + lift.ToString("F2") + " m over the ground.");
            }
        }

        // The yard's dressing: the seed catalogue, the garden tools, the seedling flats, the pots and planters.
        private void SnYardDressing()
        {
            Transform yard = _farmGo != null ? _farmGo.transform : null;
            // The yard is the farm object held in _farmGo; without it nothing is dressed.
            if (yard == null) return;
            Shader sh = _farmSh;
            Terrain terr = _snFarm.terr;
            // Gives terrain height at a yard-local x, z relative to the yard; SampleHeight is
            // relative to the terrain's origin, so the terrain's y is added before subtracting the
            // yard's.
            Func<float, float, float> ground = (x, z) =>
            {
                Vector3 wp = yard.TransformPoint(new Vector3(x, 0f, z));
                return terr.SampleHeight(wp) + terr.transform.position.y - yard.position.y;
            };
            // The catalogue is a closed book; the farm book keeps its own place.
            Transform bookAt = _bookAt;
            // ClosedBook can move _bookAt, so it is saved before and restored after, keeping the
            // farm book's place.
            ClosedBook(_catSite, yard, V(-0.62f, 0.9f, -0.1f), sh, _farmTimber);
            _bookAt = bookAt;
            // The catalogue is taken as the yard's last child, which holds only while ClosedBook
            // adds its book last.
            Transform catalogue = yard.GetChild(yard.childCount - 1);
            catalogue.name = "seed catalogue";
            Transform cover = catalogue.Find("cover");
            // The cover gets its own mottled green so the catalogue looks apart from the farm
            // book.
            if (cover != null && cover.GetComponent<MeshRenderer>() != null)
                cover.GetComponent<MeshRenderer>().sharedMaterial = Mat(sh, Mottled(32, new Color32(46, 82, 52, 255), 7f, 3, 6311, 0.02f));
            // Each group of props is guarded on its own so one failure leaves the rest of the yard
            // built.
            try { FarmProps(yard, ground, sh, _farmTimber); }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: Sen'na's garden tools - " + e.Message); }

            // Three mesh builders collect every flat's tray, soil and leaves so each becomes one
            // object below.
            Mb tray = new Mb(1.6f);
            Mb soil = new Mb(1f);
            Mb leaf = new Mb(1f);
            // A fixed seed gives the same seedling heights and turns on every rebuild.
            Random rnd = new Random(6301);
            // A flat is a thin base with four walls, a soil slab inside, and a grid of about six
            // by four sprouts, each two crossed cards 0.05 to 0.09 m tall standing on the soil.
            Action<Vector3> flat = at =>
            {
                tray.Box(at + V(-0.26f, 0f, -0.18f), at + V(0.26f, 0.012f, 0.18f));
                tray.Box(at + V(-0.26f, 0f, -0.18f), at + V(0.26f, 0.07f, -0.16800001f));
                tray.Box(at + V(-0.26f, 0f, 0.16800001f), at + V(0.26f, 0.07f, 0.18f));
                tray.Box(at + V(-0.26f, 0f, -0.18f), at + V(-0.248f, 0.07f, 0.18f));
                tray.Box(at + V(0.248f, 0f, -0.18f), at + V(0.26f, 0.07f, 0.18f));
                soil.Box(at + V(-0.248f, 0.012f, -0.16800001f), at + V(0.248f, 0.055f, 0.16800001f));
                for (float sx = -0.19999999f; sx < 0.22999999f; sx += 0.085f)
                    for (float sz = -0.120000005f; sz < 0.15f; sz += 0.085f)
                    {
                        float height = 0.05f + 0.04f * (float)rnd.NextDouble();
                        float turn = (float)rnd.NextDouble() * 180f;
                        Vector3 sprout = at + V(sx, 0.055f + height * 0.5f, sz);
                        foreach (float card in new float[] { 0f, 90f })
                            leaf.Card(sprout, Quaternion.AngleAxis(turn + card, Vector3.up) * Vector3.right, Vector3.up, 0.07f, height);
                    }
            };
            // Two flats sit at table height, 0.9 m; the three below follow the ground through the
            // height function.
            flat(V(0.75f, 0.9f, 0.15f));
            flat(V(-0.25f, 0.9f, 0.25f));
            foreach (Vector3 at in new Vector3[]
                     {
                         V(-1.5f, ground(-1.5f, 0.3f), 0.3f),
                         V(-1.5f, ground(-1.5f, 0.75f), 0.75f),
                         V(1.55f, ground(1.55f, 0.5f), 0.5f)
                     })
                flat(at);
            tray.Make(yard, "seedling flats", _farmTimber);
            soil.Make(yard, "seedling soil", Mat(sh, Mottled(64, new Color32(52, (byte)38, (byte)28, 255), 8f, 4, 6303, 0.05f)));
            leaf.Make(yard, "seedlings", CropMat("potato plants"));
            // The colliders cover the ground flats: the first spans both flats at x -1.5, whose
            // trays reach z 0.12 to 0.93.
            BoxCol(yard, "seedling flats", V(-1.78f, -0.2f, 0.1f), V(-1.22f, 0.07f, 0.95f));
            BoxCol(yard, "seedling flat", V(1.28f, -0.2f, 0.3f), V(1.82f, 0.07f, 0.7f));
            try { PotSpawners(yard); }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: Sen'na's garden pots - " + e.Message); }
            try { PlanterSpawner(yard); }
            catch (Exception e) { Logger.LogWarning("Merchant Landholdings: Sen'na's tree planters - " + e.Message); }
        }

        // The game's mushroom crates (or single mushrooms, a dozen to a plain crate) for the two mushroom lines.
        private void ResolveMushrooms()
        {
            // Scans the prefab directory, capped at 32000 entries, for the first unsmoked mushroom
            // crate and the first whole mushroom food of each kind, cave or field.
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return;
            int caveCrate = -1, fieldCrate = -1, caveFood = -1, fieldFood = -1;
            for (int i = 0; i < dir.Length && i < 32000; i++)
            {
                GameObject g = dir[i];
                if (g == null) continue;
                ShipItemCrate crate = g.GetComponent<ShipItemCrate>();
                if (crate != null)
                {
                    GameObject inner = null;
                    try { inner = crate.GetContainedPrefab(); } catch (Exception) { }
                    // A crate is named by what it holds, falling back to its own name if that
                    // prefab cannot be read.
                    string nm = (inner != null ? inner.name : g.name).ToLowerInvariant();
                    if (!nm.Contains("mushroom") || crate.smokedFood) continue;
                    if (nm.Contains("cave")) { if (caveCrate < 0) caveCrate = i; }
                    else if (fieldCrate < 0) fieldCrate = i;
                }
                else if (g.GetComponent<ShipItemFood>() != null &&
                         g.name.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         g.name.IndexOf("slice", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (g.name.IndexOf("cave", StringComparison.OrdinalIgnoreCase) >= 0) { if (caveFood < 0) caveFood = i; }
                    else if (fieldFood < 0) fieldFood = i;
                }
            }
            // A game crate is preferred; failing that a plain crate filled with 12 single
            // mushrooms; failing both an empty plain crate, which is logged.
            Action<int, int, int, string> resolve = (line, crate, food, what) =>
            {
                if (crate >= 0) { Lines[line].crate = crate; Lines[line].single = -1; }
                else if (food >= 0) { Lines[line].crate = PlainCrate; Lines[line].single = food; Lines[line].amount = 12; }
                else { Lines[line].crate = PlainCrate; Lines[line].single = -1; }
                Logger.LogInfo("Sailwind Farming: " + Lines[line].name + " come as " +
                               (crate >= 0 ? "the game's '" + dir[crate].name + "' (item " + crate + ")"
                                : food >= 0 ? "a plain crate of a dozen '" + dir[food].name + "' (item " + food + ")"
                                : "NOTHING FOUND - a plain empty crate") + " (" + what + ").");
            };
            resolve(CaveMushroomLine, caveCrate, caveFood, "cave");
            resolve(FieldMushroomLine, fieldCrate, fieldFood, "field");
        }

        // The fields rebuilt one at a time (IslandLoad.BuildTurn), and only when what they show changed.
        private void SnFields()
        {
            // The arrays are remade when the plot count changes; -9 marks a plot never shown.
            if (_snShownCrop == null || _snShownCrop.Length != Plots.Length)
            {
                _snShownCrop = new int[Plots.Length];
                _snShownBare = new bool[Plots.Length];
                for (int s = 0; s < Plots.Length; s++) _snShownCrop[s] = -9;
            }
            for (int i = 0; i < Plots.Length; i++)
            {
                int crop = _plots[i].crop;
                bool bare = FieldBare(i);
                // Unchanged plots cost nothing; a changed plot needs a build turn, and without one
                // the loop stops and the rest wait for a later tick.
                if (_snShownCrop[i] == crop && _snShownBare[i] == bare) continue;
                if (!IslandLoad.BuildTurn()) return;
                bool first = _snShownCrop[i] == -9;
                // The shown state is recorded before drawing, so a field that throws is not
                // retried every tick; notes are capped by the shared counter.
                _snShownCrop[i] = crop;
                _snShownBare[i] = bare;
                try { SnShowField(i, crop, bare, first); }
                catch (Exception e) { if (_snNotes++ < 8) Logger.LogWarning("Sailwind Farming: a Sen'na plot - " + e.Message + "\n" + e.StackTrace); }
            }
        }

        // One field shown, rebuilt fresh: its old patch comes out first, the grass under it is
        // cleared the first time, then dug rows or the crop's rows.
        private void SnShowField(int i, int crop, bool bare, bool first)
        {
            // The plot's previous object is detached and destroyed so the old and new patch never
            // show together.
            if (_snFieldGo.TryGetValue(i, out GameObject old) && old != null)
            { old.transform.SetParent(null, false); Destroy(old); }
            Terrain terr = _snFarm.terr;
            Transform fr = _snFrame;
            // Rows and grass clearing use the plot's outline shrunk by 0.6.
            Vector2[] edges = InsetEdges(PolyOf(Plots[i].poly), 0.6f);
            // Grass is cleared only on a plot's first showing, and any error there is ignored.
            if (first)
            {
                try { SnClearGrass(terr, fr, edges); }
                catch (Exception) { }
            }
            GameObject field = new GameObject("field " + (i + 1) + " (" + (bare ? "dug" : Lines[crop].name.ToLower()) + ")");
            field.transform.SetParent(fr, false);
            _snFieldGo[i] = field;
            Func<float, float, float> lh = (x, z) => FrameGround(terr, fr, x, z);
            // Blue tobacco rows are 0.9 apart, every other crop 0.6.
            float pitch = crop == BlueTobaccoLine ? 0.9f : 0.6f;
            List<Vector2[]> rows = PolyRows(edges, pitch);
            if (bare)
            {
                Mb dirt = new Mb(1.3f);
                foreach (Vector2[] e in rows) Ridge(dirt, lh, e[0], e[1], 0.5f, 0.14f);
                dirt.Make(field.transform, "dug rows", CropMat("ridges"));
            }
            else
            {
                // The seed depends on plot and crop, so a rebuild places the same plants: plot 2
                // with crop 5 gives 6400 + 74 + 35 = 6509.
                int placed = CropRows(field.transform, null, crop, lh, new Random(6400 + i * 37 + crop * 7), out int nrows, rows);
                if (_snNotes++ < 20) Logger.LogInfo("Sailwind Farming: Sen'na, " + Plots[i].name + " - " +
                                                          Lines[crop].name.ToLower() + " (" + placed + " plants in " + nrows + " rows).");
            }
        }

        // Rows across a patch, parallel to its longest edge and a pitch apart.
        private static List<Vector2[]> PolyRows(Vector2[] poly, float pitch)
        {
            List<Vector2[]> rows = new List<Vector2[]>();
            if (poly == null || poly.Length < 3) return rows;
            // The longest edge sets the row direction; across is its perpendicular.
            int edge = 0; float longest = 0f;
            for (int i = 0; i < poly.Length; i++)
            {
                float ln = (poly[(i + 1) % poly.Length] - poly[i]).magnitude;
                if (ln > longest) { longest = ln; edge = i; }
            }
            Vector2 along = (poly[(edge + 1) % poly.Length] - poly[edge]).normalized;
            Vector2 across = new Vector2(-along.y, along.x);
            float vmin = float.MaxValue, vmax = float.MinValue;
            foreach (Vector2 p in poly) { float d = Vector2.Dot(p, across); vmin = Mathf.Min(vmin, d); vmax = Mathf.Max(vmax, d); }
            // Scan lines run across the patch, starting half a pitch in: a 10 by 3 rectangle with
            // pitch 0.6 gets lines at 0.3, 0.9, 1.5, 2.1 and 2.7, five rows of length 10.
            for (float u = vmin + pitch * 0.5f; u < vmax; u += pitch)
            {
                List<float> hits = new List<float>();
                for (int i = 0; i < poly.Length; i++)
                {
                    Vector2 a = poly[i], b = poly[(i + 1) % poly.Length];
                    float da = Vector2.Dot(a, across), db = Vector2.Dot(b, across);
                    // Edges that do not span the line, or lie parallel to it, are skipped; the
                    // others add their crossing's position along the row.
                    if ((da - u) * (db - u) > 0f || Mathf.Abs(db - da) < 1e-6f) continue;
                    hits.Add(Vector2.Dot(Vector2.Lerp(a, b, (u - da) / (db - da)), along));
                }
                hits.Sort();
                // Sorted crossings pair up into spans inside the patch; spans of 0.6 or less are
                // dropped.
                for (int i = 0; i + 1 < hits.Count; i += 2)
                    if (hits[i + 1] - hits[i] > 0.6f) rows.Add(new Vector2[] { along * hits[i] + across * u, along * hits[i + 1] + across * u });
            }
            return rows;
        }

        // The grass off the whole patch: its footprint's bounding box of detail cells, tested
        // against the footprint, on every detail layer.
        private static int SnClearGrass(Terrain terr, Transform fr, Vector2[] poly)
        {
            TerrainData data = terr.terrainData;
            int dw = data.detailWidth, dh = data.detailHeight;
            int paints = data.detailPrototypes != null ? data.detailPrototypes.Length : 0;
            // A terrain with no detail grid or no detail layers clears nothing and returns 0.
            if (dw <= 0 || dh <= 0 || paints == 0) return 0;
            Vector3 tp = terr.transform.position; Vector3 size = data.size;
            // Size of one detail cell in metres: a 1000 m terrain with a 1024-wide grid gives
            // about 0.977.
            float dsx = size.x / dw, dsz = size.z / dh;
            float minx = float.MaxValue, maxx = float.MinValue, minz = float.MaxValue, maxz = float.MinValue;
            foreach (Vector2 p in poly) { minx = Mathf.Min(minx, p.x); maxx = Mathf.Max(maxx, p.x); minz = Mathf.Min(minz, p.y); maxz = Mathf.Max(maxz, p.y); }
            // The footprint's bounding box is taken to world space by two corners; min and max are
            // used because the frame's axes may point either way.
            Vector3 ga = fr.TransformPoint(new Vector3(minx, 0f, minz));
            Vector3 gb = fr.TransformPoint(new Vector3(maxx, 0f, maxz));
            // Cell bounds are floored and ceiled to cover the box, then clamped onto the grid.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(ga.x, gb.x) - tp.x) / dsx), 0, dw - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(ga.x, gb.x) - tp.x) / dsx), 0, dw - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(ga.z, gb.z) - tp.z) / dsz), 0, dh - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(ga.z, gb.z) - tp.z) / dsz), 0, dh - 1);
            int bw = x1 - x0 + 1, bh = z1 - z0 + 1;
            if (bw < 1 || bh < 1) return 0;
            // Indexed [z, x], the same layout GetDetailLayer returns, so the mask lines up with
            // every layer.
            bool[,] inside = new bool[bh, bw];
            for (int cz = 0; cz < bh; cz++)
                for (int cx = 0; cx < bw; cx++)
                {
                    // Each cell's centre is brought back into frame space and tested against the
                    // footprint there.
                    Vector3 lp = fr.InverseTransformPoint(new Vector3(tp.x + (x0 + cx + 0.5f) * dsx, fr.position.y, tp.z + (z0 + cz + 0.5f) * dsz));
                    inside[cz, cx] = Inside(poly, new Vector2(lp.x, lp.z));
                }
            int cleared = 0;
            // Every layer is read over the same block, zeroed inside the footprint and written
            // back only if something changed; the return is the total density removed.
            for (int li = 0; li < paints; li++)
            {
                int[,] layer = data.GetDetailLayer(x0, z0, bw, bh, li);
                bool changed = false;
                for (int cz = 0; cz < bh; cz++)
                    for (int cx = 0; cx < bw; cx++)
                        if (inside[cz, cx] && layer[cz, cx] > 0) { cleared += layer[cz, cx]; layer[cz, cx] = 0; changed = true; }
                if (changed) data.SetDetailLayer(x0, z0, li, layer);
            }
            return cleared;
        }
    }
}
