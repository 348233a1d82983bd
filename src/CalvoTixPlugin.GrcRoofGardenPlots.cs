/*
 * Moves an older saved garden into the roof garden's plots, keeps the patio beds drawn to match
 * each plot, finds free patio spots for items and supplies two guide pages. GrcOldGarden parses
 * the old save string, places each busy old plot into the same or the first free slot of
 * _grcFarm.state, folds leftover waiting harvests into plots with room, and adds the old seed
 * counts. GrcFields sets ownership on every plot, then rebuilds a plot's meshes only when its crop
 * or dug state differs from what _grcShownCrop and _grcShownBare last recorded; GrcCrocus adds the
 * saffron cards to a planted bed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ================= Gardens: Gold Rock City roof garden =================
        // The house has three planting beds on its patio: sweet potatoes, saffron
        // and brown tobacco. The plots come with the house and are not sold alone.

        // The old garden, a save made before the house moved to its own book: when
        // the old key still holds the first garden's list and the new book has none
        // of its own, its saved plots are copied across into free plots - the crop,
        // the planting, the fees paid ahead and the waiting harvests - and the seed
        // on its shelf is added. Returns what was moved.
        private string GrcOldGarden()
        {
            // Without the farm or save data there is nothing to move, and null means no report.
            if (_grcFarm == null || GameState.modData == null) return null;
            string txt;
            // Only a string tagged "v1" is read; missing, empty or differently tagged data leaves
            // the old garden alone.
            if (!GameState.modData.TryGetValue(GrcOldGardenKey, out txt)
                || string.IsNullOrEmpty(txt) || !txt.StartsWith("v1")) return null;
            string mine;
            // Data already under the new key means the book has its own garden, so migrating again
            // would overwrite or duplicate plots.
            if (GameState.modData.TryGetValue(GrcGardenKey, out mine)
                && !string.IsNullOrEmpty(mine)) return null;
            // Sorted so old plots are placed in ascending index order, which decides who gets a
            // contested free plot.
            SortedDictionary<int, PlotState> fix = new SortedDictionary<int, PlotState>();
            int[] shelf = new int[Lines.Length];
            // Segments split on ';': an "s" segment holds comma-separated seed counts, a "p"
            // segment one plot's comma fields.
            foreach (string seg in txt.Split(';'))
            {
                // A parse error drops only that segment; a plot with too few fields is lost while
                // the rest still migrate.
                try {
                    if (seg.StartsWith("s"))
                    {
                        string[] v = seg.Substring(1).Split(',');
                        // Values past Lines.Length are ignored, and missing ones leave zeros.
                        for (int i = 0; i < v.Length && i < shelf.Length; i++)
                            shelf[i] = int.Parse(v[i]);
                        continue;
                    }
                    if (!seg.StartsWith("p")) continue;
                    string[] f = seg.Substring(1).Split(',');
                    int pi = int.Parse(f[0]);
                    // Only old indices 0 to 3 are accepted.
                    if (pi < 0 || pi > 3) continue;
                    PlotState q = new PlotState {
                        crop = int.Parse(f[2]), planted = int.Parse(f[3]),
                        queued = int.Parse(f[4]), fert = int.Parse(f[5])
                    };
                    // An out-of-range crop falls back to crop 0.
                    if (q.crop < 0 || q.crop >= Lines.Length) q.crop = 0;
                    // Harvest records are split on '/', each day:crates with an optional crop;
                    // "12:3:2/15:4" gives two harvests, the second taking the plot's own crop.
                    if (f.Length > 6 && f[6].Length > 0)
                        foreach (string rec in f[6].Split('/'))
                        {
                            string[] k = rec.Split(':');
                            if (k.Length < 2) continue;
                            q.day.Add(int.Parse(k[0]));
                            q.crates.Add(int.Parse(k[1]));
                            int cr = k.Length >= 3 ? int.Parse(k[2]) : q.crop;
                            q.cropOf.Add(cr >= 0 && cr < Lines.Length ? cr : q.crop);
                        }
                    // "1" maps to 1, "0" to -1, and anything else or a missing field to 0.
                    q.season = f.Length > 7 ? (f[7] == "1" ? 1 : f[7] == "0" ? -1 : 0) : 0;
                    // A repeated index overwrites the earlier plot.
                    fix[pi] = q;
                } catch (Exception) { }
            }
            PlotState[] state = _grcFarm.state;
            List<string> moved = new List<string>();
            int spill = 0, room = 0, sown = 0;
            // A plot is busy if it is planted, has fees paid ahead or holds a waiting harvest;
            // idle old plots are skipped so the new defaults stay.
            Func<PlotState, bool> busy = delegate(PlotState q) {
                return q != null && (q.planted >= 0 || q.queued > 0 || q.day.Count > 0);
            };
            bool[] taken = new bool[state.Length];
            foreach (KeyValuePair<int, PlotState> kv in fix)
            {
                PlotState q = kv.Value;
                if (!busy(q)) continue;
                // Keeps the old index if that slot exists, is unclaimed and idle; otherwise the
                // first unclaimed idle slot is used.
                int dest = kv.Key < state.Length && !taken[kv.Key] && !busy(state[kv.Key])
                    ? kv.Key : -1;
                for (int i = 0; dest < 0 && i < state.Length; i++)
                    if (!taken[i] && !busy(state[i])) dest = i;
                if (dest >= 0)
                {
                    // The whole old PlotState replaces the slot, and taken stops a later old plot
                    // claiming it.
                    state[dest] = q; taken[dest] = true;
                    moved.Add("box " + (kv.Key + 1) + " (" + Lines[q.crop].name.ToLower()
                        + ") to plot " + (dest + 1));
                    continue;
                }
                // With no free plot only waiting harvests are salvaged, each into the first plot
                // holding fewer than two; with stores of 1, 2 and 0 the first goes to plot 1 and
                // the next to plot 3.
                for (int j = 0; j < q.day.Count; j++)
                {
                    int home = -1;
                    for (int i = 0; i < state.Length && home < 0; i++)
                        if (state[i].day.Count < 2) home = i;
                    if (home < 0) { spill++; continue; }
                    state[home].day.Add(q.day[j]);
                    state[home].crates.Add(q.crates[j]);
                    state[home].cropOf.Add(q.CropAt(j));
                    moved.Add("box " + (kv.Key + 1) + "'s waiting harvest into plot "
                        + (home + 1) + "'s store");
                }
                // The crop in the ground cannot move, so it is only counted for the report.
                if (q.planted >= 0 || q.queued > 0) room++;   // a growing rotation
            }
            // Old seed is added to the current stock, not substituted, up to the shorter array.
            for (int i = 0; i < shelf.Length && i < _grcFarm.seeds.Length; i++)
            { _grcFarm.seeds[i] += shelf[i]; sown += shelf[i]; }
            return "" + fix.Count + " old box(es) read - " + (moved.Count == 0
                ? "nothing was planted, paid ahead or waiting in them, so the three plots start as"
                  + " sweet potatoes, saffron and brown tobacco"
                : string.Join("; ", moved.ToArray()))
                + (spill > 0 ? "; " + spill + " waiting harvest(s) found no room and were let go" : "")
                + (room > 0 ? "; " + room + " growing rotation(s) found no free plot and were let go" : "")
                + (sown > 0 ? "; " + sown + " field change(s) of seed handed in kept" : "");
        }

        // Sets every plot for the current tenant (the Vittles villa) and, while
        // it is there, builds the three planting beds on the patio. Idempotent.
        private void GrcFields()
        {
            // Ownership follows the house and is set even when no garden object exists.
            bool own = GrcOwned;
            for (int i = 0; i < _plots.Length; i++) _plots[i].owned = own;
            if (_grcGarden == null) return;
            // Rebuilt when the plot count changes; -9 matches no crop, so the first pass draws
            // every bed.
            if (_grcShownCrop == null || _grcShownCrop.Length != Plots.Length)
            {
                _grcShownCrop = new int[Plots.Length]; _grcShownBare = new bool[Plots.Length];
                _grcFieldGo = new GameObject[Plots.Length];
                for (int i = 0; i < Plots.Length; i++) _grcShownCrop[i] = -9;
            }
            for (int i = 0; i < Plots.Length && i < GrcBedU.Length; i++)
            {
                int crop = _plots[i].crop;
                bool bare = _plots[i].planted < 0;   // the plot is dug, not in ground
                // Signs refresh on every call: a dug plot shows its name, a planted one its crop.
                if (i < _grcSigns.Length && _grcSigns[i] != null)
                    SetPlotSign(_grcSigns[i], bare ? Cap(Plots[i].name) : Crop(i));
                // Unchanged plots are skipped, so repeated calls cost little.
                if (_grcShownCrop[i] == crop && _grcShownBare[i] == bare) continue;
                _grcShownCrop[i] = crop; _grcShownBare[i] = bare;
                try {
                    if (_grcFieldGo[i] != null)
                    {
                        // Unity's Destroy takes effect at the end of the frame, so detaching first
                        // removes the old plot from the garden at once.
                        _grcFieldGo[i].transform.SetParent(null, false);
                        Destroy(_grcFieldGo[i]);
                    }
                    GameObject fed = new GameObject(
                        "garden plot " + (i + 1) + " (" + (bare ? "dug" : Lines[crop].name.ToLower()) + ")");
                    fed.transform.SetParent(_grcGarden, false);
                    _grcFieldGo[i] = fed;
                    int planted = 0;
                    // Every point gets the same flat soil height.
                    Func<float, float, float> soil = delegate(float a, float b) { return GrcSoil; };
                    foreach (bool back in new bool[] { false, true })
                    {
                        // Each plot has two rectangles, each inset 0.12 on every side.
                        float[] rc = GrcBedRect(i, back);
                        Vector2[] corners = new Vector2[] {
                            new Vector2(rc[0] + 0.12f, rc[1] + 0.12f),
                            new Vector2(rc[0] + 0.12f, rc[3] - 0.12f),
                            new Vector2(rc[2] - 0.12f, rc[3] - 0.12f),
                            new Vector2(rc[2] - 0.12f, rc[1] + 0.12f)
                        };
                        Transform bed = new GameObject(back ? "front bed" : "back bed").transform;
                        bed.SetParent(fed.transform, false);
                        if (bare)
                        {
                            Mb rg = new Mb(1.3f, false);
                            // One ridge per 0.36 along the first edge; an edge of 1.5 gives 4 rows
                            // at t = 0.125, 0.375, 0.625 and 0.875.
                            int rows = Mathf.Max(1, Mathf.FloorToInt(
                                Vector2.Distance(corners[0], corners[1]) / 0.36f));
                            for (int r = 0; r < rows; r++)
                            {
                                float t = (r + 0.5f) / rows;
                                Ridge(rg, soil, Vector2.Lerp(corners[0], corners[1], t),
                                    Vector2.Lerp(corners[3], corners[2], t), 0.30f, 0.06f);
                            }
                            rg.Make(bed, "dug rows", CropMat("ridges"));
                        }
                        else
                        {
                            int g;
                            // The seed depends only on plot, crop and bed, so a rebuild repeats
                            // the same layout; plot 1 with crop 2 in the back bed uses 9100 + 14 +
                            // 13 = 9127.
                            System.Random rnd = new System.Random(9100 + i * 31 + crop * 7 + (back ? 13 : 0));
                            planted += CropRows(bed, corners, crop, soil, rnd, out g, null);
                            // Crop index 4 gets crocus cards on top of its rows, and their count
                            // joins the total.
                            if (crop == 4) planted += GrcCrocus(bed, corners, rnd);
                        }
                    }
                    // Logging stops after 30 messages.
                    if (_grcNotes < 30)
                    {
                        _grcNotes++;
                        Logger.LogInfo("Sailwind Farming: the Gold Rock City roof garden, "
                            + Plots[i].name + (bare ? " - dug and empty." : " - " + Lines[crop].name.ToLower()
                            + " (" + planted + " plants in its two beds)."));
                    }
                } catch (Exception e) { Logger.LogWarning("Sailwind Farming: a Gold Rock City garden plot - "
                    + e.Message + "\n" + e.StackTrace); }
            }
        }

        // A bed of saffron crocus: three crossed cards per plant, set on a jittered
        // grid over the rectangle.
        private int GrcCrocus(Transform o, Vector2[] q, System.Random rnd)
        {
            // The material is built once and reused by every crocus bed.
            if (_grcCrocusMat == null) _grcCrocusMat = Cutout(_farmSh, CrocusTex(128),
                "crocus (roof garden)", Color.white);
            Mb cb = new Mb(1f, false);
            // Points inside the rectangle: q[0] + u*a + v*c.
            Vector2 a = q[1] - q[0], c = q[3] - q[0];
            // Grid cells are about 0.13 across; a side of 0.65 gives 5 rows, and never fewer than
            // 1.
            int n = 0, rows = Mathf.Max(1, Mathf.RoundToInt(c.magnitude / 0.13f)),
                per = Mathf.Max(1, Mathf.RoundToInt(a.magnitude / 0.13f));
            for (int r = 0; r < rows; r++)
            for (int i = 0; i < per; i++)
            {
                // Each plant is shifted up to 0.3 of a cell from its cell centre along both edges.
                Vector2 at = q[0] + c * ((r + .5f + ((float)rnd.NextDouble() - .5f) * 0.6f) / rows)
                             + a * ((i + .5f + ((float)rnd.NextDouble() - .5f) * 0.6f) / per);
                // The height factor lies between 0.8 and 1.2 and scales width and stem.
                float h = 0.8f + 0.4f * (float)rnd.NextDouble();
                float w = 0.34f * h, stem = 0.30f * h;
                float sp = (float)rnd.NextDouble() * Mathf.PI;
                // Three cards 60 degrees apart, turned by a random start angle, form each plant.
                for (int k = 0; k < 3; k++)
                {
                    float ang = sp + k * Mathf.PI / 3f;
                    // Cards are centred half a stem above the soil and sunk 0.01 into it.
                    cb.Card(V(at.x, GrcSoil + stem * 0.5f - 0.01f, at.y),
                        new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)), Vector3.up, w, stem);
                }
                n++;
            }
            cb.Make(o, "saffron crocus", _grcCrocusMat);
            // The plant count is added to the plot's planted total for the log.
            return n;
        }

        // The next of nine spots on the patio that is not yet used and has no item
        // lying on it. false when all are taken.
        private bool GrcPlace(HashSet<int> used, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (_grcF == null || _grcRoot == null) return false;
            for (int g = 0; g < 9; g++)
            {
                if (used.Contains(g)) continue;
                // A 3 by 3 grid: g % 3 picks x of -1.8, -0.6 or 0.6 and g / 3 picks z of -1, 0 or
                // 1; g = 4 gives (-0.6, 6.19, 0).
                Vector3 at = _grcF.TransformPoint(GP(-1.8f + g % 3 * 1.2f, 6.19f, -1f + g / 3 * 1f));
                bool busy = false;
                // Checks every layer, ignores triggers, and counts a collider as an item if it
                // sits under a ShipItem or carries an ItemRigidbody.
                foreach (Collider c in Physics.OverlapBox(at, new Vector3(0.5f, 0.4f, 0.5f),
                    _grcF.rotation, ~0, QueryTriggerInteraction.Ignore))
                    if (c != null && (c.GetComponentInParent<ShipItem>() != null
                        || c.GetComponent<ItemRigidbody>() != null)) { busy = true; break; }
                // A blocked spot is not marked used, so a later call can try it again.
                if (busy) continue;
                // Marking the spot used makes each call with the same set hand out a different
                // spot.
                used.Add(g); pos = at; return true;
            }
            return false;
        }

        /// <summary>
        /// Returns guide page 0 or 1, with costs from PlantFee and FertCost, and null for any other
        /// page.
        /// </summary>
        private string GrcGuide(int i)
        {
            int fee = PlantFee(0, 0), fert = FertCost(0, 0);
            switch (i)
            {
            case 0: return "The garden on your roof patio in Gold Rock City is three plots, each two"
                + " beds of earth with its little sign: sweet potatoes, saffron and tobacco grow here"
                + " without seed. They come with the house. Plant them from this book, and the harvest"
                + " is kept for you to claim. Claimed crates are set out " + _site.padText + ". There is"
                + " no manager: this book is the garden's own.";
            case 1: return "The plots are not sold on their own: buy the house and all three are yours."
                + " A plot costs " + fee + " " + LocalName + " to plant and " + fert + " for a level of"
                + " fertilizer. It yields as much as a small field: " + _yield.Value + " crates, more or"
                + " fewer by the season.";
            }
            return null;
        }
    }
}
