/*
 * Builds a farm site's yard under an island Transform. Each height is taken from the terrain and
 * turned into a height relative to the island or the yard root. FarmYard either passes the site to
 * PlainYard for a bare table, or builds a canvas pavilion with a table, an optional seed bench,
 * wisteria and its props. Both paths set the same shared fields (_seedArea, _pad, _managerAt,
 * _speechText), rebuild the plot signs through PlotSigns, and drop any existing _manager. Seed
 * places are hidden objects that carry a SeedSpot line index and a ShopItemSpawner.
 * AfterShopSpawn, whose __instance parameter follows Harmony's patch naming, marks each item those
 * spawners produce as a seed crate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        private void FarmYard(FarmSite site, Transform island, Terrain terr, Shader sh, Material timber, Material boards)
        {
            _farmGo = new GameObject(site.goName);
            Transform f = _farmGo.transform;
            f.SetParent(island, false);
            f.localRotation = Quaternion.Euler(0f, site.yardYaw, 0f);
            Vector3 yardWorld = island.TransformPoint(new Vector3(site.yardX, 0f, site.yardZ));
            // SampleHeight is measured from the terrain's own origin, so adding the terrain's y
            // gives a world height, and subtracting the island's y turns that into the
            // island-local height under the yard point.
            float yardY = terr.SampleHeight(yardWorld) + terr.transform.position.y - island.position.y;
            f.localPosition = new Vector3(site.yardX, yardY, site.yardZ);
            // Returns the ground height under a point given in the yard's own rotated frame,
            // relative to the yard root. Posts use it so they still reach the ground when the yard
            // stands on a slope.
            Func<float, float, float> ground = (x, z) =>
            {
                Vector3 world = f.TransformPoint(new Vector3(x, 0f, z));
                return terr.SampleHeight(world) + terr.transform.position.y - f.position.y;
            };
            // Plain sites return here, so none of the pavilion builders below are created for
            // them.
            if (site.plain)
            {
                PlainYard(site, island, f, terr, sh, timber);
                return;
            }

            Mb posts = new Mb(1.6f, false);
            Mb table = new Mb(1.6f, true);
            Mb canvas = new Mb(1f, false);
            Mb hem = new Mb(1f, false);
            Mb leaves = new Mb(1f, false);
            Mb blooms = new Mb(1f, false);
            Mb stems = new Mb(0.6f, false);
            // A fixed seed makes the vines and racemes come out the same on every build.
            System.Random rng = new System.Random(137);
            int bunches = 0;

            foreach (float px in new float[] { -2f, 2f })
            {
                foreach (float pz in new float[] { -2f, 2f })
                {
                    float gy = ground(px, pz);
                    // The visible post starts 0.4 below the sampled ground so it stays buried on
                    // uneven terrain. The collider starts at the ground itself.
                    posts.Box(V(px - 0.06f, gy - 0.4f, pz - 0.06f), V(px + 0.06f, 2.2f, pz + 0.06f));
                    BoxCol(f, "pavilion post", V(px - 0.06f, gy, pz - 0.06f), V(px + 0.06f, 2.2f, pz + 0.06f));
                }
            }
            // The ridge beam sits just under the canvas peak at 3.12 and spans slightly wider than
            // the 4 m post square.
            posts.Box(V(-2.3999999f, 3.02f, -0.06f), V(2.3999999f, 3.1f, 0.06f));
            foreach (float bz in new float[] { -2.3f, 2.3f })
            {
                posts.Box(V(-2.3f, 2.1200001f, bz - 0.05f), V(2.3f, 2.2f, bz + 0.05f));
            }
            // The two sheets form the gable. Each runs from an eave at z = ±2.6, height 2.15, up
            // to the ridge at z = 0, height 3.12.
            canvas.Sheet(V(-2.6f, 2.15f, -2.6f), V(-2.6f, 3.12f, 0f), V(2.6f, 3.12f, 0f), V(2.6f, 2.15f, -2.6f), 0.015f);
            canvas.Sheet(V(-2.6f, 3.12f, 0f), V(-2.6f, 2.15f, 2.6f), V(2.6f, 2.15f, 2.6f), V(2.6f, 3.12f, 0f), 0.015f);
            foreach (float hz in new float[] { -2.6f, 2.6f })
            {
                hem.Box(V(-2.6f, 1.9000001f, hz - 0.02f), V(2.6f, 2.16f, hz + 0.02f));
            }
            if (!site.noFlowers)
            {
                float vx = 2f;
                float vz = -2f;
                PostVine(stems, leaves, rng, V(vx, ground(vx, vz), vz), 1.9000001f);
                // EaveVine returns how many bunches it added, and that count is added to the total
                // reported in the log.
                bunches += EaveVine(leaves, blooms, rng, V(vx + 0.2f, 2.2f, -2.6f), V(vx - 1.3f, 2.2f, -2.6f), Vector3.back, new float[0]);
                Raceme(blooms, rng, V(vx + 0.12f, 2.0800002f, vz - 0.22f), 0.6f);
                Raceme(blooms, rng, V(vx - 0.18f, 2.1000001f, vz - 0.3f), 0.5f);
                // The two Raceme calls above add one bunch each.
                bunches += 2;
            }
            // These ramps use the same eave and ridge points as the canvas sheets. The 5.2 width
            // covers the canvas span from x = -2.6 to 2.6.
            Ramp(f, "pavilion roof", V(0f, 2.15f, -2.6f), V(0f, 3.1f, 0f), Vector3.right, 5.2f, 0.06f);
            Ramp(f, "pavilion roof", V(0f, 2.15f, 2.6f), V(0f, 3.1f, 0f), Vector3.right, 5.2f, 0.06f);

            // Most of the table, the bench, the shop trigger and the manager's spot are placed
            // relative to this z offset.
            float tz = -1.0999999f;
            table.Box(V(-1.2f, 0.84f, tz - 0.4f), V(1.2f, 0.9f, tz + 0.4f));
            BoxCol(f, "manager's table", V(-1.2f, 0.84f, tz - 0.4f), V(1.2f, 0.9f, tz + 0.4f));
            foreach (float lx in new float[] { -1f, 1f })
            {
                posts.Box(V(lx - 0.04f, 0f, tz - 0.34f), V(lx + 0.04f, 0.84f, tz - 0.26f));
                posts.Box(V(lx - 0.04f, 0f, tz + 0.26f), V(lx + 0.04f, 0.84f, tz + 0.34f));
            }
            ClosedBook(site, f, V(0.1f, 0.9f, tz), sh, timber);
            if (!site.noSeed)
            {
                // The bench runs along x ≈ -1.7, from just in front of the table back to tz +
                // 1.75. It is skipped entirely when the site sells no seed.
                table.Box(V(-1.95f, 0.42f, tz - 0.3f), V(-1.45f, 0.47f, tz + 1.75f));
                BoxCol(f, "seed bench", V(-1.95f, 0.42f, tz - 0.3f), V(-1.45f, 0.47f, tz + 1.75f));
                foreach (float lz in new float[] { tz - 0.2f, tz + 1.65f })
                {
                    foreach (float lx in new float[] { -1.9f, -1.5f })
                    {
                        posts.Box(V(lx - 0.03f, 0f, lz - 0.03f), V(lx + 0.03f, 0.42f, lz + 0.03f));
                    }
                }
            }

            GameObject shopGo = new GameObject("seed shop area");
            shopGo.transform.SetParent(f, false);
            shopGo.transform.localPosition = V(-0.4f, 1.2f, tz + 0.65f);
            // A kinematic body without gravity keeps the trigger fixed in place while still
            // letting Unity report trigger contacts on it.
            Rigidbody body = shopGo.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            BoxCollider trigger = shopGo.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = V(3.6f, 2f, 2.6f);
            _seedArea = shopGo.AddComponent<ShopArea>();
            _seedArea.openAtNight = false;
            _seedArea.itemsForSale = new List<ShipItem>();

            // A line is offered here only if it is a field line, passes Native, and is not
            // homeOnly. With noSeed the list stays empty.
            List<int> seedLines = new List<int>();
            if (!site.noSeed)
            {
                for (int i = 0; i < Lines.Length; i++)
                {
                    if (Lines[i].field && Native(i) && !Lines[i].homeOnly)
                    {
                        seedLines.Add(i);
                    }
                }
            }
            Vector3[] tablePlaces = new Vector3[] { V(-1f, 1.03f, tz), V(-0.55f, 1.03f, tz), V(0.55f, 1.03f, tz), V(0.97f, 1.03f, tz) };
            Vector3[] benchPlaces = new Vector3[] { V(-1.7f, 0.6f, tz + 0f), V(-1.7f, 0.6f, tz + 0.5f), V(-1.7f, 0.6f, tz + 1f), V(-1.7f, 0.6f, tz + 1.5f) };
            int placed = 0;
            // With four or fewer lines, each line gets one table place and the bench place with
            // the same index. An empty list also takes this branch, which keeps it away from the
            // modulo by zero in the else branch.
            if (seedLines.Count <= tablePlaces.Length)
            {
                for (int i = 0; i < seedLines.Count; i++)
                {
                    if (SeedSpawner(f, "seed place table " + i.ToString(), tablePlaces[i], 90f, seedLines[i]))
                    {
                        placed++;
                    }
                    // benchPlaces has the same length as tablePlaces, so this index check only
                    // matters if the two arrays diverge.
                    if (i < benchPlaces.Length && SeedSpawner(f, "seed place bench " + i.ToString(), benchPlaces[i], 0f, seedLines[i]))
                    {
                        placed++;
                    }
                }
            }
            else
            {
                for (int i = 0; i < tablePlaces.Length + benchPlaces.Length; i++)
                {
                    bool onTable = i < tablePlaces.Length;
                    int line = seedLines[i % seedLines.Count];
                    string placeName = onTable
                        ? "seed place table " + i.ToString()
                        : "seed place bench " + (i - tablePlaces.Length).ToString();
                    // Table places turn 90 degrees about y, while bench places keep the yard's
                    // facing.
                    if (SeedSpawner(f, placeName, onTable ? tablePlaces[i] : benchPlaces[i - tablePlaces.Length], onTable ? 90f : 0f, line))
                    {
                        placed++;
                    }
                }
            }
            if (!site.noSeed)
            {
                SeedCard(f, V(-0.78f, 0.9f, tz - 0.3f), sh);
            }
            FarmProps(f, ground, sh, timber);

            GameObject crates = new GameObject("crate places");
            crates.transform.SetParent(f, false);
            // By default the crate places sit 3.8 behind the yard origin, in the yard's own frame.
            crates.transform.localPosition = V(0f, 0f, -3.8f);
            _pad = crates.transform;
            if (site.padApart)
            {
                // When padApart is set, the pad is reparented to the island. Its rotation and
                // position are then replaced with the site's own pad yaw, pad coordinates and
                // terrain height.
                crates.transform.SetParent(island, false);
                crates.transform.localRotation = Quaternion.Euler(0f, site.padYaw, 0f);
                Vector3 padWorld = island.TransformPoint(new Vector3(site.padX, 0f, site.padZ));
                crates.transform.localPosition = new Vector3(site.padX, terr.SampleHeight(padWorld) + terr.transform.position.y - island.position.y, site.padZ);
            }

            GameObject spot = new GameObject("manager's spot");
            spot.transform.SetParent(f, false);
            // The spot stands behind the table at tz + 0.9. The half turn makes its forward axis
            // point toward -z, which is the table side.
            spot.transform.localPosition = V(0f, 0f, tz + 0.9f);
            spot.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            _managerAt = spot.transform;
            _speechText = MakeBubble(f, V(0.7f, 1.8f, tz + 0.9f), sh);
            // The speech bubble starts hidden.
            _speech.SetActive(false);

            // These Make calls come after every shape has been added to its builder. Canvas and
            // hem share one material.
            posts.Make(f, "pavilion timber", timber);
            table.Make(f, "pavilion table", boards);
            Material canvasMat = Mat(sh, Mottled(64, new Color32(224, 208, 170, 255), 6f, 5, 195, 0f));
            canvas.Make(f, "pavilion canvas", canvasMat);
            hem.Make(f, "pavilion hem", canvasMat);
            stems.Make(f, "wisteria stems", Mat(sh, Mottled(16, new Color32(92, 74, 52, 255), 8f, 2, 133, 0f)));
            leaves.Make(f, "wisteria leaves", Cutout(sh, IvyTex(256, 19, new Color32(70, 120, 40, 255), new Color32(140, 190, 80, 255)), "wisteria leaves", Color.white));
            blooms.Make(f, "wisteria", Cutout(sh, WisteriaTex(128, 256, 23), "wisteria", Color.white));

            // Signs are rebuilt after the yard is in place. Clearing _manager and _managerDone
            // leaves no manager object tied to the new yard.
            PlotSigns(site, island, terr, timber);
            _managerDone = false;
            if (_manager != null)
            {
                Destroy(_manager);
                _manager = null;
            }
            // The font is looked up only to name it in the log line.
            Font signFont = GameFont("IMMORTAL");
            Logger.LogInfo("CalvoTix: the " + site.name + " farmyard set at (" + site.yardX.ToString() + ", " + site.yardZ.ToString()
                + ") - the pavilion, the book, " + placed.ToString()
                + " seed places on the table and the bench, the crate places, the wheelbarrow and tools, and " + _signTexts.Count.ToString()
                + " signs for " + Plots.Length.ToString() + " plots (lettered in '" + (signFont != null ? signFont.name : "the default font") + "'), "
                + bunches.ToString() + " bunch(es) of wisteria on one post; the manager comes with the island's scenery.");
        }

        private void PlotSigns(FarmSite site, Transform island, Terrain terr, Material timber)
        {
            // Both lists are cleared and filled together. Entry k of _signTexts and entry k of
            // _signPlots always refer to the same sign.
            _signTexts.Clear();
            _signPlots.Clear();
            for (int i = 0; i < Plots.Length; i++)
            {
                Plot spec = Plots[i];
                // Each lambda captures this per-iteration copy, so it buys its own plot. Capturing
                // the loop variable i directly would make every lambda see its final value.
                int plot = i;
                // Sign data is read in triples of x, z and yaw. A trailing incomplete triple is
                // ignored, so 7 floats give 2 signs.
                for (int s = 0; s + 2 < spec.signs.Length; s += 3)
                {
                    float sx = spec.signs[s];
                    float sz = spec.signs[s + 1];
                    float yaw = spec.signs[s + 2];
                    Vector3 world = island.TransformPoint(new Vector3(sx, 0f, sz));
                    float sy = terr.SampleHeight(world) + terr.transform.position.y - island.position.y;
                    // Every sign after the first for a plot gets the same "b" suffix. The yaw is
                    // turned by a half turn before being passed on. The click action runs BuyPlot
                    // through OnSite.
                    _signTexts.Add(MakeSign(island, site.goName + " sign " + (i + 1).ToString() + (s > 0 ? "b" : ""), new Vector3(sx, sy, sz), yaw - 180f,
                        Stack(SignCrop(plot)), timber, site.signPale ? PaleBoard() : timber,
                        new Action(() => OnSite(site, new Action(() => BuyPlot(plot)))),
                        SignNote(plot), site.signScale));
                    _signPlots.Add(i);
                }
            }
        }

        private void PlainYard(FarmSite site, Transform island, Transform f, Terrain terr, Shader sh, Material timber)
        {
            // When FeyWood returns null, the table falls back to the timber material and a builder
            // with different settings.
            Material wood = FeyWood("fir_trim.jpg");
            bool fey = wood != null;
            if (!fey)
            {
                wood = timber;
            }
            Mb planks = fey ? new Mb(3.6f, 0.9f, false) : new Mb(1.6f, false);
            for (int p = 0; p < 3; p++)
            {
                // Three boards each cover a third of the 1 m depth with a 0.003 gap at every edge.
                // For example, board 0 spans z -0.497 to -0.170.
                float pz = -0.5f + p * (1f / 3f);
                planks.Timber(V(-1.05f, 0.85499996f, pz + 0.003f), V(1.05f, 0.9f, pz + 1f / 3f - 0.003f));
            }
            foreach (float rz in new float[] { -0.4f, 0.34f })
            {
                planks.Timber(V(-0.92999995f, 0.755f, rz), V(0.92999995f, 0.852f, rz + 0.06f));
            }
            foreach (float lx in new float[] { -0.9499999f, 0.86999995f })
            {
                foreach (float lz in new float[] { -0.43f, 0.35f })
                {
                    // Legs start at -0.3 so they sink below the yard origin.
                    planks.Timber(V(lx, -0.3f, lz), V(lx + 0.08f, 0.848f, lz + 0.08f));
                }
            }
            planks.Make(f, "manager's table", wood);
            // One box collider covers the whole table, from the floor to its top.
            BoxCol(f, "manager's table", V(-1.05f, 0f, -0.5f), V(1.05f, 0.9f, 0.5f));
            ClosedBook(site, f, V(0.1f, 0.9f, -0.12f), sh, timber);

            List<int> seedLines = new List<int>();
            if (!site.noSeed)
            {
                for (int i = 0; i < Lines.Length; i++)
                {
                    if (Lines[i].field && Native(i) && !Lines[i].homeOnly)
                    {
                        seedLines.Add(i);
                    }
                }
            }
            // A bench is built only when some seed line exists and the site supplies seedBench.
            // Its four values are read as two corners, x0, z0, x1, z1, in either order, and Min
            // and Max sort them.
            float[] bench = seedLines.Count > 0 ? site.seedBench : null;
            int placed = 0;
            Vector3 areaMin = V(-1.2f, 0.2f, -0.7f);
            Vector3 areaMax = V(1.2f, 2.2f, 1.5f);
            if (bench != null)
            {
                float x0 = Mathf.Min(bench[0], bench[2]);
                float x1 = Mathf.Max(bench[0], bench[2]);
                float z0 = Mathf.Min(bench[1], bench[3]);
                float z1 = Mathf.Max(bench[1], bench[3]);
                Mb benchMb = fey ? new Mb(3.6f, 0.9f, false) : new Mb(1.6f, false);
                benchMb.Timber(V(x0, 0.42f, z0), V(x1, 0.47f, z1));
                foreach (float lz in new float[] { z0 + 0.07f, z1 - 0.13f })
                {
                    foreach (float lx in new float[] { x0 + 0.05f, x1 - 0.11f })
                    {
                        benchMb.Timber(V(lx, -0.3f, lz), V(lx + 0.06f, 0.42f, lz + 0.06f));
                    }
                }
                benchMb.Make(f, "seed bench", wood);
                BoxCol(f, "seed bench", V(x0, 0.42f, z0), V(x1, 0.47f, z1));
                // Places are spaced 0.5 apart starting 0.3 in from z0, with at least one place.
                // For example, a bench 1.6 deep gives floor(1.1 / 0.5) + 1 = 3 places, at z0 +
                // 0.3, + 0.8 and + 1.3.
                int count = Mathf.Max(1, Mathf.FloorToInt((z1 - z0 - 0.5f) / 0.5f) + 1);
                for (int i = 0; i < count; i++)
                {
                    if (SeedSpawner(f, "seed place bench " + i.ToString(), V((x0 + x1) * 0.5f, 0.6f, z0 + 0.3f + i * 0.5f), 0f, seedLines[i % seedLines.Count]))
                    {
                        placed++;
                    }
                }
                // The shop trigger box grows to take in the bench, with small margins on each
                // side.
                areaMin = Vector3.Min(areaMin, V(x0 - 0.15f, 0.2f, z0 - 0.1f));
                areaMax = Vector3.Max(areaMax, V(x1 + 0.15f, 2.2f, z1 + 0.1f));
            }
            else if (seedLines.Count > 0)
            {
                // One or two lines still get two table places. More lines get up to four. The
                // count is never below 2, so the division by count - 1 below is safe.
                int count = seedLines.Count <= 2 ? 2 : Mathf.Min(4, seedLines.Count);
                for (int i = 0; i < count; i++)
                {
                    // The places are spread evenly from x = -0.78 to 0.78. For example, a count of
                    // 3 gives -0.78, 0 and 0.78.
                    if (SeedSpawner(f, "seed place table " + i.ToString(), V(-0.78f + 1.56f * i / (count - 1), 1.03f, 0.25f), 90f, seedLines[i % seedLines.Count]))
                    {
                        placed++;
                    }
                }
            }
            if (seedLines.Count > 0)
            {
                SeedCard(f, V(0.55f, 0.9f, -0.38f), sh);
            }

            // The shop trigger is created even when there is no seed. Only its name records the
            // empty shop.
            GameObject shopGo = new GameObject(seedLines.Count > 0 ? "manager's place (his seed shop)" : "manager's place (an empty shop)");
            shopGo.transform.SetParent(f, false);
            // The trigger is centred on the area box and sized to it, including any growth from
            // the bench.
            shopGo.transform.localPosition = (areaMin + areaMax) * 0.5f;
            Rigidbody body = shopGo.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            BoxCollider trigger = shopGo.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = areaMax - areaMin;
            _seedArea = shopGo.AddComponent<ShopArea>();
            _seedArea.openAtNight = false;
            _seedArea.itemsForSale = new List<ShipItem>();

            GameObject crates = new GameObject("crate places");
            // A plain yard always puts its crate pad on the island at the site's pad coordinates,
            // never under the yard.
            crates.transform.SetParent(island, false);
            crates.transform.localRotation = Quaternion.Euler(0f, site.padYaw, 0f);
            Vector3 padWorld = island.TransformPoint(new Vector3(site.padX, 0f, site.padZ));
            crates.transform.localPosition = new Vector3(site.padX, terr.SampleHeight(padWorld) + terr.transform.position.y - island.position.y, site.padZ);
            _pad = crates.transform;

            GameObject spot = new GameObject("manager's spot");
            spot.transform.SetParent(f, false);
            spot.transform.localPosition = V(0f, 0f, 1.1f);
            spot.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            _managerAt = spot.transform;
            _speechText = MakeBubble(f, V(0.7f, 1.8f, 1.1f), sh);
            _speech.SetActive(false);

            PlotSigns(site, island, terr, timber);
            _managerDone = false;
            if (_manager != null)
            {
                Destroy(_manager);
                _manager = null;
            }
            // The log note names each seed line and says whether the places sit on the bench or on
            // the table.
            string seedNote = seedLines.Count == 0
                ? "no seed"
                : placed.ToString() + " seed place(s) " + (bench != null ? "on the bench beside it" : "on it")
                    + " (" + string.Join(", ", seedLines.ConvertAll(l => SeedName(l)).ToArray()) + ")";
            Logger.LogInfo("CalvoTix: the " + site.name + " yard set at (" + site.yardX.ToString() + ", " + site.yardZ.ToString()
                + ") - a plain timber table with the work book, " + seedNote
                + ", the man's place behind it, no pavilion, flowers or tools; the harvest is set out at (" + site.padX.ToString() + ", " + site.padZ.ToString()
                + "); " + _signTexts.Count.ToString() + " signs for " + Plots.Length.ToString()
                + " plots; the manager comes with the island's scenery.");
        }

        private bool SeedSpawner(Transform parent, string name, Vector3 at, float yaw, int line)
        {
            // Returns false and logs a warning when the prefab directory is absent, too short for
            // SeedCrate, or holds null at that index. In that case no object is created.
            GameObject[] prefabs = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (prefabs == null || SeedCrate >= prefabs.Length || prefabs[SeedCrate] == null)
            {
                Logger.LogWarning("CalvoTix: no small crate prefab " + SeedCrate.ToString() + " for the seed places.");
                return false;
            }
            GameObject place = new GameObject(name);
            place.transform.SetParent(parent, false);
            place.transform.localPosition = at;
            place.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            place.AddComponent<MeshFilter>();
            // The renderer is added but switched off, so the place itself draws nothing.
            place.AddComponent<MeshRenderer>().enabled = false;
            // SeedSpot carries the line index that AfterShopSpawn reads back once the spawner has
            // produced its item.
            place.AddComponent<SeedSpot>().line = line;
            ShopItemSpawner spawner = place.AddComponent<ShopItemSpawner>();
            spawner.itemPrefab = prefabs[SeedCrate];
            spawner.priceMult = 1f;
            spawner.availableAtNight = false;
            return true;
        }

        private void SeedCard(Transform f, Vector3 at, Shader sh)
        {
            GameObject card = new GameObject("seed card");
            card.transform.SetParent(f, false);
            card.transform.localPosition = at;
            Mb sheet = new Mb(1f, false);
            // The two thin sheets form a small folded tent card. It rises 0.09 high, and its feet
            // sit 0.035 in front of and behind the fold.
            sheet.Sheet(V(-0.12f, 0.002f, -0.035f), V(-0.12f, 0.09f, 0f), V(0.12f, 0.09f, 0f), V(0.12f, 0.002f, -0.035f), 0.003f);
            sheet.Sheet(V(-0.12f, 0.09f, 0f), V(-0.12f, 0.002f, 0.035f), V(0.12f, 0.002f, 0.035f), V(0.12f, 0.09f, 0f), 0.003f);
            sheet.Make(card.transform, "card", Mat(sh, Mottled(32, new Color32(230, 218, 186, 255), 5f, 3, 271, 0f)));
            GameObject textGo = new GameObject("text");
            textGo.transform.SetParent(card.transform, false);
            // At height 0.045, the front face lies at about z = -0.018, so -0.021 puts the text
            // just in front of it.
            textGo.transform.localPosition = V(0f, 0.045f, -0.021f);
            // The tilt equals the front face's slope, atan2(0.035, 0.09), so the text lies flat on
            // it.
            textGo.transform.localRotation = Quaternion.Euler(Mathf.Atan2(0.035f, 0.09f) * Mathf.Rad2Deg, 0f, 0f);
            TextMesh text = textGo.AddComponent<TextMesh>();
            text.text = "Local\nSeeds";
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.fontSize = 44;
            text.characterSize = 0.85f * Mathf.Sqrt(0.009325f) / 10.12f;
            text.color = new Color(0.12f, 0.08f, 0.05f);
            // If no game font is found, the TextMesh keeps its default font and material.
            Font font = GameFont("IMMORTAL");
            if (font != null)
            {
                text.font = font;
                textGo.GetComponent<MeshRenderer>().sharedMaterial = TextMat(font);
            }
        }

        private static void AfterShopSpawn(ShopItemSpawner __instance)
        {
            // Any exception is caught and logged as a warning, so a failure here does not
            // propagate out of this method.
            try
            {
                if (__instance == null || Instance == null)
                {
                    return;
                }
                // Spawners without a SeedSpot belong to other shops and are left untouched.
                SeedSpot spot = __instance.GetComponent<SeedSpot>();
                if (spot == null)
                {
                    return;
                }
                // The spawned item is read from the spawner's private "item" field through
                // Traverse. If that field is null, nothing is marked.
                ShipItem item = Traverse.Create(__instance).Field("item").GetValue<ShipItem>();
                if (item == null)
                {
                    return;
                }
                // The crate is marked with its line and the configured seed price. Its instance ID
                // is recorded in _tableSeeds.
                MarkSeedCrate(item.gameObject, spot.line, Instance._seedPrice.Value);
                _tableSeeds.Add(item.GetInstanceID());
            }
            catch (Exception e)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning("CalvoTix: a seed place - " + e.Message);
                }
            }
        }
    }
}
