/*
 * Handles the money and crate side of the farm plots: buying plots, paying local-currency fees to
 * plant and fertilize, and turning stored harvests into crates set out on the site's pad. Fees
 * come from each line's own fee or from the configured values scaled by the plot multiplier and
 * the site's fee scale. Every charge goes through Pay, which checks one currency's balance,
 * deducts it and logs it. Claims walk a plot's storage oldest first, asking FreeSlot for an empty
 * spot and spawning a trade crate, a game crate refilled with food, or a seed crate, each
 * registered for saving. Plant, Fertilize, ChangeCrop and ClaimHere all read and update the same
 * per-plot state: crop, pick, planted day, queued rotations, fertilizer count and stored harvests.
 */
using BepInEx;
using HarmonyLib;
using SailwindProvisions;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // What one crate of a line is worth: the island's buy price for a
        // trade good, else the food value of a full crate or the prefab's value.
        private int CrateWorth(int line)
        {
            Line entry = Lines[line];
            int worth = 0;
            try
            {
                GameObject prefab = PrefabsDirectory.instance.directory[entry.crate];
                // Only a trade-good crate (single below zero and a Good on the prefab) is priced
                // by the market of the site's island, looked up through the prefab's good index.
                if (entry.single < 0 && prefab.GetComponent<Good>() != null)
                {
                    IslandMarket market = Refs.islands[_site.island].GetComponent<IslandHorizon>().economy.GetComponent<IslandMarket>();
                    if (market != null)
                        worth = market.GetBuyPrice(PrefabsDirectory.ItemToGoodIndex(entry.crate));
                }
                // A zero or absent market price falls through here: food lines are worth FoodValue
                // times FoodCount, and other lines take the prefab's ShipItem value.
                if (worth <= 0)
                    worth = entry.single >= 0 ? Provisions.FoodValue(entry.single) * FoodCount : prefab.GetComponent<ShipItem>().value;
            }
            catch (Exception)
            {
                // Any failure in the lookups, such as no site or no prefab, gives a flat 40; the
                // result is then raised to at least 1.
                worth = 40;
            }
            return Mathf.Max(1, worth);
        }

        /// <summary>
        /// The currency index for local fees is the site's coin setting when it is zero or more.
        /// Otherwise it is the region of the island's port, kept only when it is 0, 1 or 2. Any
        /// failure in the lookup, including no site at all, gives 0.
        /// </summary>
        private int LocalCur
        {
            get
            {
                if (_site != null && _site.coin >= 0)
                    return _site.coin;
                try
                {
                    int region = (int)Refs.islands[_site.island].GetComponent<IslandHorizon>().economy.GetComponent<IslandMarket>().GetPort().region;
                    return region >= 0 && region < 3 ? region : 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Gives 0 when the currency array is absent or the index lies outside it, so callers can
        /// compare a balance without bounds checks of their own.
        /// </summary>
        private static int Coins(int cur)
        {
            if (PlayerGold.currency == null || cur < 0 || cur >= PlayerGold.currency.Length)
                return 0;
            return PlayerGold.currency[cur];
        }

        /// <summary>
        /// Index 3 is the currency that plots are bought in; CoinName falls back to the gold name
        /// for this index.
        /// </summary>
        private int Gold
        {
            get { return Coins(3); }
        }

        private int Local
        {
            get { return Coins(LocalCur); }
        }

        /// <summary>
        /// Uses the game's name when it returns a non-empty one. An empty name or any exception
        /// from the lookup gives the fallback instead.
        /// </summary>
        private static string CoinName(int cur)
        {
            try
            {
                string name = PlayerGold.GetCurrencyName(cur);
                if (!string.IsNullOrEmpty(name))
                    return name;
            }
            catch (Exception)
            {
            }
            return cur == 3 ? "Gold Lions" : "coins";
        }

        /// <summary>
        /// Indexes 0 to 2 each have their own word, and every other index, 3 included, reads as
        /// gold.
        /// </summary>
        private static string CoinShort(int cur)
        {
            switch (cur)
            {
                case 0: return "Al'Ankh";
                case 1: return "Dragons";
                case 2: return "Crowns";
            }
            return "Gold";
        }

        private string LocalName
        {
            get { return CoinName(LocalCur); }
        }

        /// <summary>
        /// Converts a raw price into the local currency through the currency market, at least 1. If
        /// the market call throws, the raw price is rounded instead, so 7.6 gives 8.
        /// </summary>
        private int LocalPrice(float raw)
        {
            try
            {
                return Mathf.Max(1, CurrencyMarket.instance.GetBuyPriceInCurrency((Currency)LocalCur, raw, false));
            }
            catch (Exception)
            {
                return Mathf.Max(1, Mathf.RoundToInt(raw));
            }
        }

        /// <summary>
        /// A line's own positive fee wins. Otherwise the configured plant fee, at least 1, is
        /// scaled by the plot multiplier and the site's fee scale. Example: 10 times 1.5 times 0.8
        /// gives 12.
        /// </summary>
        private int PlantFee(int line, int plot)
        {
            if (line >= 0 && line < Lines.Length && Lines[line].fee > 0)
                return Lines[line].fee;
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1, _plantFee.Value) * Mult(plot) * _site.feeScale));
        }

        /// <summary>
        /// Uses the same scaling as the fallback plant fee but starts from the fertilizer setting,
        /// so the result depends only on the plot and the site; it is at least 1.
        /// </summary>
        private int FertCost(int line, int plot)
        {
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1, _fertFee.Value) * Mult(plot) * _site.feeScale));
        }

        /// <summary>
        /// Checks the balance before taking anything, so a short purse changes nothing. The
        /// deduction goes straight into the player's array. The day-log entry and the coin sound
        /// are each wrapped, so a failure in either still leaves the payment made and returns true.
        /// </summary>
        private bool Pay(int amount, int cur, string what)
        {
            if (Coins(cur) < amount)
            {
                Note("Not enough " + CoinName(cur) + (what != null ? " for " + what : ""));
                return false;
            }
            PlayerGold.currency[cur] -= amount;
            try
            {
                DayLogs.instance.dayLogs[cur].LogTransaction(-amount, TransactionCategory.other);
            }
            catch (Exception)
            {
            }
            try
            {
                UISoundPlayer.instance.PlayGoldSound();
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Plots that come with the outpost, a house or the church are never sold here. Each such
        /// kind only explains how it is owned, and all these checks run before any price is asked.
        /// </summary>
        private void BuyPlot(int plot)
        {
            IsCoffeePlot(plot);
            if (IsVine(plot))
            {
                Note(Owned ? "The vineyard is yours with the outpost."
                                    : "The vineyard comes with the outpost.");
                return;
            }
            if (IsFeyGarden(plot))
            {
                Note(FeyHouseOwned
                    ? "The house garden is yours with the house. Plant it from the farm book."
                    : "The house garden comes with the big house by the falls. Buy the house and it is yours.");
                return;
            }
            if (IsChGarden(plot))
            {
                Note(ChHouseOwned ? "The garden is yours with the house. Plant it from the garden book under the tent in the walled yard."
                                    : "The garden comes with the house north of the dock. Buy the house and it is yours.");
                return;
            }
            if (IsAbPlot(plot))
            {
                Note(
                    PlotOwned(plot)
                        ? Cap(Plots[plot].name) + " is yours with the old church. Tend it from the farm book."
                        : Cap(Plots[plot].name) + " comes with the old church. Buy the church and it is yours.");
                return;
            }
            if (IsLfGrove(plot))
            {
                Note(LfHouseOwned ? "The coconut grove is yours with the house. Tend it from the book in the house."
                                    : "The coconut grove comes with the house on Lion's Fang. Buy the house and it is yours.");
                return;
            }
            if (IsKiciaGarden(plot))
            {
                Note(KiciaHouseOwned ? "The house garden is yours with the house. Plant it from the book."
                                    : "The house garden comes with the house on the small island. Buy the house and it is yours.");
                return;
            }
            // On a garden site every plot comes with the house, so the purchase below is only
            // reached for plots on a farm site.
            if (_site.garden)
            {
                Note(PlotOwned(plot) ? "The garden is yours with the house. Plant it from this book."
                                    : "The garden comes with the house. Buy the house and it is yours.");
                return;
            }
            if (PlotOwned(plot))
            {
                Note(Cap(Plots[plot].name) + " is yours. Plant it from the farm book.");
                return;
            }
            // Plots are paid for in currency index 3, with no purpose text in the shortfall note.
            if (!Pay(PlotPrice(plot), 3, null))
                return;
            // Ownership is set only after Pay returns true, so a failed payment leaves the plot
            // unsold.
            _plots[plot].owned = true;
            FarmPack();
            RebuildChangedFields();
            // Orchard and bush plots get a note to tend them; field plots are told they are ready
            // to plant.
            Note(
                Plots[plot].tree || OnBushes(plot)
                    ? "Bought " + Plots[plot].name + ". Tend it from the farm book on the manager's table."
                    : "Bought " + Plots[plot].name + ". It is ploughed and ready: plant it from the farm book.");
            Logger.LogInfo(
                "CalvoTix: " + Plots[plot].name + " bought for " + PlotPrice(plot) + " gold.");
        }

        private void Plant(int plot)
        {
            if (!PlotOwned(plot))
            {
                Note("That plot is not yours.");
                return;
            }
            PlotState state = _plots[plot];
            // A chosen pick only counts while nothing is growing. While a crop grows, sow is
            // always the current crop, so the crop-change branches below run only on a fresh
            // planting.
            int sow = state.pick >= 0 && state.planted < 0 ? state.pick : state.crop;
            // At most one rotation can be paid ahead behind a growing crop.
            if (state.planted >= 0 && state.queued >= 1)
            {
                Note("The next rotation is paid for already.");
                return;
            }
            // An empty plot holding two or more stored harvests cannot be sown until one is
            // claimed.
            if (state.planted < 0 && state.day.Count >= 2)
            {
                Note("The store is full for this plot. Claim a harvest first.");
                return;
            }
            // Switching to another crop is refused while any harvest is still stored.
            if (sow != state.crop && state.day.Count > 0)
            {
                Note("Claim the " + Lines[state.crop].name.ToLower() + " in storage first, then sow " + Lines[sow].name.ToLower() + ".");
                return;
            }
            // A field change is used up only when switching to a line the site does not grow
            // natively; each such switch costs one from _seeds.
            bool needsSeed = sow != state.crop && !Native(sow);
            if (needsSeed && _seeds[sow] <= 0)
            {
                Note("No field changes to " + Lines[sow].name.ToLower() + " left. Hand in a crate of its seed from another island's farm.");
                // Clearing the pick means the next planting falls back to the current crop.
                state.pick = -1;
                return;
            }
            // The fee is taken in the local currency before any state changes, so a failed payment
            // leaves the plot as it was.
            int fee = PlantFee(sow, plot);
            if (!Pay(fee, LocalCur, "the planting fee"))
                return;
            bool inSeason = InSeason(sow, Day);
            bool fresh = state.planted < 0;
            // The crate estimate uses today's season, zero fertilizer and the plot multiplier. It
            // is only shown for a fresh planting.
            int crates = YieldOf(sow, SeasonMark(inSeason), 0, Mult(plot));
            string outlook = "";
            if (fresh)
            {
                if (Lines[sow].fixedCrates > 0)
                    outlook = " " + crates + " " + Unit(sow, crates) + " to come.";
                else if (inSeason)
                    outlook = " In season: " + crates + " crates to come.";
                else
                    outlook = " Out of season: only " + crates + (crates == 1 ? " crate" : " crates") + " to come.";
            }
            // This branch is reached only on a fresh planting. The field change is spent here,
            // after the payment has gone through.
            if (sow != state.crop)
            {
                if (needsSeed)
                    _seeds[sow]--;
                state.crop = sow;
                Note(Cap(Plots[plot].name) + " sown with " + Lines[sow].name.ToLower() + " for " + fee + " " + LocalName + "." + outlook);
            }
            else if (fresh)
            {
                Note(Cap(Plots[plot].name) + (Lines[sow].fixedCrates > 0 ? " set to work for " : " planted for ") + fee + " " + LocalName
                    + ". Ready in " + GrowDaysOf(sow) + " days." + outlook);
            }
            else
            {
                Note("The next rotation is paid for: " + fee + " " + LocalName + ". It starts when this one comes in.");
            }
            state.pick = -1;
            // A fresh planting records today as its start, resets fertilizer and stores the season
            // mark. A paid-ahead rotation only raises queued and leaves the growing crop
            // untouched.
            if (fresh)
            {
                state.planted = Day;
                state.fert = 0;
                state.season = SeasonMark(inSeason);
            }
            else
            {
                state.queued++;
            }
            RebuildChangedFields();
        }

        /// <summary>
        /// Each application costs FertCost in the local currency and raises fert by one, up to
        /// three per growing crop. Plant resets the count to 0 on every fresh planting.
        /// </summary>
        private void Fertilize(int plot)
        {
            if (!PlotOwned(plot))
            {
                Note("That plot is not yours.");
                return;
            }
            PlotState state = _plots[plot];
            if (state.planted < 0)
            {
                Note("Nothing growing to fertilize. Plant it first.");
                return;
            }
            // Lines with a fixed crate count take no fertilizer.
            if (Lines[state.crop].fixedCrates > 0)
            {
                Note("Fertilizer does nothing for standing timber.");
                return;
            }
            if (state.fert >= 3)
            {
                Note("That crop has all the fertilizer it can take.");
                return;
            }
            int cost = FertCost(state.crop, plot);
            if (!Pay(cost, LocalCur, "fertilizer"))
                return;
            state.fert++;
            // Yield is read after the increment, so the note shows the estimate with the new dose
            // included.
            Note("Fertilizer worked in: " + Yield(plot) + " crates expected.");
        }

        // Coffee plots hand their crates out at the coffee barn when it stands.
        private void Claim(int plot, bool asFood = false)
        {
            // The barn route is taken only when _bookOnly is set and the barn has a building. For
            // that claim, the site's place finder is swapped for the barn's finder.
            if (IsCoffeePlot(plot) && _bookOnly != null && _cBarn != null && _cBarn.building != null)
            {
                PlaceFinder place = _site.place;
                string padText = _site.padText;
                _site.place = new PlaceFinder(CoffeeBarnPlace);
                try
                {
                    ClaimHere(plot, asFood);
                }
                finally
                {
                    // The finally block restores the site's finder and pad text even if the claim
                    // throws, so later claims at the site use its own pad again.
                    _site.place = place;
                    _site.padText = padText;
                }
                return;
            }
            ClaimHere(plot, asFood);
        }

        /// <summary>
        /// Spawns crates from the plot's storage, oldest entry first, until storage is empty or no
        /// free spot or spawn is left.
        /// </summary>
        private void ClaimHere(int plot, bool asFood)
        {
            if (!PlotOwned(plot))
            {
                Note("That plot is not yours.");
                return;
            }
            PlotState state = _plots[plot];
            if (state.day.Count == 0)
            {
                Note("Nothing in storage for this plot.");
                return;
            }
            int crop = state.CropAt(0);
            int count = 0;
            // Collects the slots handed out during this claim, so FreeSlot never returns the same
            // one twice.
            HashSet<int> used = new HashSet<int>();
            // When claiming as food, the first stored crop must have a food item, or nothing is
            // claimed at all.
            if (asFood && FoodOf(crop) < 0)
            {
                Note(Lines[crop].name + " is not food.");
                return;
            }
            bool stop = false;
            while (state.day.Count > 0)
            {
                crop = state.CropAt(0);
                _slotFor = crop;
                // When claiming as food, the claim stops at the first stored entry without a food
                // item and leaves it and all later entries in storage.
                if (asFood && FoodOf(crop) < 0)
                    break;
                // Crates leave one at a time and the entry's count drops with each, so a claim cut
                // short keeps the remainder in that entry. Example: entries of 3 and 2 crates with
                // 4 free spots spawn 3, drop the first entry, spawn 1 more and leave 1 stored.
                while (state.crates[0] > 0)
                {
                    Vector3 pos;
                    if (!FreeSlot(used, out pos) || !(asFood ? SpawnFoodCrate(crop, pos) : SpawnCrate(crop, pos)))
                    {
                        stop = true;
                        break;
                    }
                    state.crates[0]--;
                    count++;
                }
                if (stop)
                    break;
                // An entry is removed only once all its crates are out; an entry already at zero
                // is removed without spawning anything.
                state.Forget(0);
            }
            // count adds up crates over all entries, so zero means not a single crate could be
            // placed.
            if (count == 0)
            {
                Note("No room " + _site.padText + ". Take crates away and claim again.");
                return;
            }
            // The label describes the last crop handled. A trade crate claimed normally uses the
            // line's name; a food or single-food crate uses the food label, with drink crates
            // giving their box count.
            string what;
            if (!asFood && Lines[crop].single < 0)
                what = Lines[crop].name.ToLower();
            else if (DrinkWord(crop) == null)
                what = FoodLabel(crop) + " (30 each, to eat or sell)";
            else
                what = FoodLabel(crop) + " (" + DrinkCrateCount(crop) + " boxes each, to brew or sell)";
            Note(count + " " + Unit(crop, count) + " of " + what + " set out " + _site.padText
                + (state.day.Count > 0 ? "; the rest waits in storage." : "."));
        }

        /// <summary>
        /// Moves the plot's pick one step through the allowed crops. The change only takes effect
        /// at the next fresh planting in Plant.
        /// </summary>
        private void ChangeCrop(int plot)
        {
            if (Plots[plot].tree)
            {
                Note("Orchards keep their trees.");
                return;
            }
            if (Plots[plot].stuck != null)
            {
                Note(Plots[plot].stuck);
                return;
            }
            if (!PlotOwned(plot))
            {
                Note("That field is not yours.");
                return;
            }
            PlotState state = _plots[plot];
            if (state.planted >= 0)
            {
                Note("A crop is growing. Change it after the harvest.");
                return;
            }
            if (state.day.Count > 0)
            {
                Note("Claim the " + Lines[state.crop].name.ToLower() + " in storage first, then change the crop.");
                return;
            }
            // The current crop always comes first. It is followed by field lines that are grown
            // natively, or that have field changes left and are not homeOnly.
            List<int> choices = new List<int> { state.crop };
            for (int line = 0; line < Lines.Length; line++)
            {
                if (!Lines[line].field || line == state.crop)
                    continue;
                if (Native(line) || _seeds[line] > 0 && !Lines[line].homeOnly)
                    choices.Add(line);
            }
            // If the stored pick is no longer in the list, IndexOf gives -1 and the step lands on
            // index 0, the current crop, which clears the pick. Example: with the crop plus two
            // choices and the pick at index 2, the step wraps to 0 and reads Keep.
            int at = choices.IndexOf(state.pick < 0 ? state.crop : state.pick);
            int next = choices[(at + 1) % choices.Count];
            state.pick = next == state.crop ? -1 : next;
            Note(state.pick < 0
                ? "Keep " + Lines[state.crop].name.ToLower() + "."
                : "Sow " + Lines[next].name.ToLower() + " at the next planting"
                    + (Native(next) ? " (grown on " + _site.name + ": no seed needed)." : " (uses 1 of " + _seeds[next] + " field changes).")
                    + (ReferenceEquals(_site, _fireFishFarm) ? FireFishChangeNote(state.pick) : ""));
        }

        /// <summary>
        /// Sells a crate of the site's own seed for a farm elsewhere. Room on the pad is checked
        /// before payment, so no money is taken when the pad is full.
        /// </summary>
        private void BuySeed(int line)
        {
            if (!Native(line))
            {
                Note("This farm does not sell that seed.");
                return;
            }
            Vector3 pos;
            if (!FreeSlot(new HashSet<int>(), out pos))
            {
                Note("No room " + _site.padText + ". Take crates away first.");
                return;
            }
            // The configured seed price is converted into the local currency before it is charged.
            if (!Pay(LocalPrice(_seedPrice.Value), LocalCur, "the seed"))
                return;
            if (!SpawnSeed(line, pos))
            {
                Note("The seed crate could not be made (see the log).");
                return;
            }
            Note("A crate of " + SeedName(line) + " set out " + _site.padText + ", for a farm on another island.");
        }

        /// <summary>
        /// Example: a name like 'tomatoes (red)' loses the bracketed part, then the 'oes' ending
        /// drops to 'o', giving 'tomato seed'. Any other trailing s is dropped once.
        /// </summary>
        private static string SeedName(int line)
        {
            string name = Lines[line].name.ToLower();
            int cut = name.IndexOf(" (");
            if (cut > 0)
                name = name.Substring(0, cut);
            if (name.EndsWith("oes"))
                name = name.Substring(0, name.Length - 2);
            else if (name.EndsWith("s"))
                name = name.Substring(0, name.Length - 1);
            return name + " seed";
        }

        // A free spot on the pad: the site's own finder, its slot list, or a
        // 5-wide grid, skipping any spot where an item already lies.
        private bool FreeSlot(HashSet<int> used, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (_pad == null)
                return false;
            // A site-specific finder replaces the grid entirely and receives the same used set.
            if (_site.place != null)
                return _site.place(used, out pos);
            Vector2[] slots = _site.slots;
            // Without a slot list there are 15 grid slots. Slot 7 sits at x = -3.3 + 2*1.6 = -0.1
            // and z = -1 - 1*1.8 = -2.8 in pad space.
            int total = slots != null ? slots.Length : 15;
            for (int slot = 0; slot < total; slot++)
            {
                if (used.Contains(slot))
                    continue;
                Vector3 local = slots != null
                    ? new Vector3(slots[slot].x, 0f, slots[slot].y)
                    : new Vector3(-3.3f + slot % 5 * 1.6f, 0f, -1f - slot / 5 * 1.8f);
                // Pad-space points are turned into world points, then lifted 0.7 above the terrain
                // surface, using the site's terrain when it has one.
                Vector3 spot = _pad.TransformPoint(local);
                bool blocked = false;
                Terrain terr = _site.terr != null ? _site.terr : _terr;
                spot.y = terr.SampleHeight(spot) + terr.transform.position.y + 0.7f;
                // The box check covers all layers, ignores triggers and turns with the pad. Any
                // collider under a ShipItem, or one carrying ItemRigidbody, counts as an item in
                // the way.
                foreach (Collider hit in Physics.OverlapBox(spot, new Vector3(0.55f, 0.45f, 0.6f), _pad.rotation, -1, QueryTriggerInteraction.Ignore))
                {
                    if (hit == null)
                        continue;
                    if (hit.GetComponentInParent<ShipItem>() != null || hit.GetComponent<ItemRigidbody>() != null)
                    {
                        blocked = true;
                        break;
                    }
                }
                if (!blocked)
                {
                    // The slot is marked used before returning, so the next call with the same set
                    // skips it.
                    used.Add(slot);
                    pos = spot;
                    return true;
                }
            }
            // False when every slot is used or blocked; it also returns false earlier when there
            // is no pad.
            return false;
        }

        // The game's crate that holds no trade good, preferring the plain
        // "crate" mesh and then a firewood crate; looked up once.
        private static int FoodCrate()
        {
            // -2 means not looked up yet. Once a scan has run, its result is kept, -1 included.
            if (_foodCrate != -2)
                return _foodCrate;
            GameObject[] items = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            // An absent directory returns -1 without caching, so a later call scans again.
            if (items == null)
                return -1;
            int best = -1;
            int bestScore = -1;
            string bestMesh = "";
            for (int i = 0; i < items.Length && i < 32000; i++)
            {
                GameObject item = items[i];
                // Candidates are crate items without a Good, and never the seed crate prefab.
                if (item == null || item.GetComponent<ShipItemCrate>() == null || item.GetComponent<Good>() != null || i == SeedCrate)
                    continue;
                MeshFilter filter = item.GetComponent<MeshFilter>();
                string mesh = filter != null && filter.sharedMesh != null ? filter.sharedMesh.name : "";
                // Each candidate scores 1, plus 4 for a mesh named 'crate', plus 2 for 'firewood'
                // in its name. Because only a strictly higher score replaces the best, the first
                // item with the top score is kept.
                int score = 1 + (mesh == "crate" ? 4 : 0)
                    + (item.name.IndexOf("firewood", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                    bestMesh = mesh;
                }
            }
            _foodCrate = best;
            if (Instance != null)
            {
                Instance.Logger.LogInfo(best >= 0
                    ? "CalvoTix: crates of food are the game's '" + items[best].name + "' (item " + best + ", mesh '" + bestMesh
                        + "', its own count " + items[best].GetComponent<ShipItemCrate>().amount.ToString("0") + "), filled with 30 of the crop."
                    : "CalvoTix: no opening crate without a trade good in the game's items - crates of food cannot be made.");
            }
            return best;
        }

        /// <summary>
        /// Resolves a line to a food item index: the line's own single food, a claimFood whose
        /// prototype exists, or a directory item found by foodName. It gives -1 when none applies.
        /// </summary>
        private static int FoodOf(int line)
        {
            Line entry = Lines[line];
            if (entry.single >= 0)
                return entry.single;
            if (entry.claimFood > 0)
                return Provisions.FoodProto(entry.claimFood) != null ? entry.claimFood : -1;
            if (string.IsNullOrEmpty(entry.foodName))
                return -1;
            int found;
            // Only the foodName search is cached; the earlier cases are cheap and return at once.
            if (_foodOf.TryGetValue(line, out found))
                return found;
            GameObject[] items = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (items == null)
                return -1;
            found = -1;
            int shortest = int.MaxValue;
            for (int i = 0; i < items.Length && i < 32000; i++)
            {
                GameObject item = items[i];
                // Only plain food items qualify, never goods and never crates.
                if (item == null || item.GetComponent<ShipItemFood>() == null || item.GetComponent<Good>() != null || item.GetComponent<ShipItemCrate>() != null)
                    continue;
                // Among names that contain foodName, ignoring case, the shortest wins, so a
                // 6-letter match beats a 12-letter one.
                if (item.name.IndexOf(entry.foodName, StringComparison.OrdinalIgnoreCase) >= 0 && item.name.Length < shortest)
                {
                    found = i;
                    shortest = item.name.Length;
                }
            }
            // The result is cached per line, -1 included. An absent directory returned -1 above
            // without caching.
            _foodOf[line] = found;
            if (Instance != null)
            {
                Instance.Logger.LogInfo("CalvoTix: " + entry.name + " as food: "
                    + (found >= 0
                        ? "the game's '" + items[found].name + "' (item " + found + ")."
                        : "no food item named '" + entry.foodName + "' found - no claim as food."));
            }
            return found;
        }

        private static string FoodLabel(int line)
        {
            int food = Lines[line].single >= 0 ? Lines[line].single : Lines[line].claimFood;
            if (Provisions.IsCustomFood(food))
                return Provisions.Foods[food - 3000].crate;
            string label = Lines[line].name.ToLower();
            int cut = label.IndexOf(" (");
            if (cut > 0)
                label = label.Substring(0, cut);
            if (line == 12)
                label = "dates";
            return label;
        }

        /// <summary>
        /// Drink wording comes first, then a custom food's crate word. Any other line, including
        /// one with no claimFood, gets the generic text.
        /// </summary>
        private static string ClaimFoodText(int line)
        {
            if (DrinkWord(line) != null)
                return "Claim as drinkable " + DrinkWord(line);
            if (Lines[line].claimFood <= 0 || !Provisions.IsCustomFood(Lines[line].claimFood))
                return "Claim as food";
            return "Claim as " + Provisions.Foods[Lines[line].claimFood - 3000].crate;
        }

        /// <summary>
        /// Reverse lookup from a food index: custom foods by table, then the first line whose
        /// FoodOf matches, then the prefab's ShipItem name. Any failure gives 'food'. The loop can
        /// start FoodOf's directory scan and fill its cache.
        /// </summary>
        private static string FoodLabelOf(int food)
        {
            if (Provisions.IsCustomFood(food))
                return Provisions.Foods[food - 3000].crate;
            for (int line = 0; line < Lines.Length; line++)
            {
                if (FoodOf(line) == food)
                    return FoodLabel(line);
            }
            try
            {
                return PrefabsDirectory.instance.directory[food].GetComponent<ShipItem>().name;
            }
            catch (Exception)
            {
                return "food";
            }
        }

        /// <summary>
        /// Turns a spawned crate into a crate of one food. It does nothing unless the object has a
        /// ShipItem and a ShipItemCrate and the food prototype has a ShipItem.
        /// </summary>
        private static void MarkFoodCrate(GameObject go, int food, string label, int count = 0)
        {
            ShipItem item = go != null ? go.GetComponent<ShipItem>() : null;
            ShipItemCrate crate = go != null ? go.GetComponent<ShipItemCrate>() : null;
            GameObject proto = Provisions.FoodProto(food);
            if (item == null || crate == null || proto == null || proto.GetComponent<ShipItem>() == null)
                return;
            try
            {
                // Harmony's Traverse reaches containedPrefab by reflection. If it throws, the rest
                // of the marking still goes ahead.
                Traverse.Create(crate).Field("containedPrefab").SetValue(proto);
            }
            catch (Exception)
            {
            }
            // A count of 0 or less means the standard FoodCount.
            if (count <= 0)
                count = FoodCount;
            item.amount = count;
            // The value is the food's value per item times the count, at least 1. The crate's
            // health carries the food mark from CrateMarkOf.
            item.value = Mathf.Max(1, Provisions.FoodValue(food) * count);
            item.health = CrateMarkOf(food);
            item.name = "crate of " + label;
            // The trade-good component and every CrateValueSetter in the children, inactive ones
            // included, are destroyed; Unity removes them at the end of the frame.
            Good good = go.GetComponent<Good>();
            if (good != null)
                Destroy(good);
            foreach (CrateValueSetter setter in go.GetComponentsInChildren<CrateValueSetter>(true))
            {
                if (setter != null)
                    Destroy(setter);
            }
            try
            {
                item.UpdateLookText();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Instantiates the chosen food crate with the pad's rotation, marks it sold and filled,
        /// and registers it for saving. It returns false with a warning when the directory, crate,
        /// food or prototype cannot be found.
        /// </summary>
        private bool SpawnFoodCrate(int line, Vector3 pos)
        {
            GameObject[] items = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            int crate = FoodCrate();
            int food = FoodOf(line);
            if (items == null || crate < 0 || food < 0 || Provisions.FoodProto(food) == null)
            {
                Logger.LogWarning("CalvoTix: no crate of food can be made for " + Lines[line].name + " (crate " + crate + ", food " + food + ").");
                return false;
            }
            GameObject go = Instantiate(items[crate], pos, _pad.rotation);
            ShipItem item = go.GetComponent<ShipItem>();
            if (item == null)
            {
                Destroy(go);
                return false;
            }
            item.sold = true;
            // DrinkCrateCount sets the fill; a result of 0 or less falls back to FoodCount inside
            // MarkFoodCrate.
            MarkFoodCrate(go, food, FoodLabel(line), DrinkCrateCount(line));
            SaveablePrefab saveable = go.GetComponent<SaveablePrefab>();
            if (saveable != null)
                saveable.RegisterToSave();
            return true;
        }

        /// <summary>
        /// Lines with a single food always come out as food crates; all other lines spawn their own
        /// crate prefab.
        /// </summary>
        private bool SpawnCrate(int line, Vector3 pos)
        {
            Line entry = Lines[line];
            GameObject[] items = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (entry.single >= 0)
                return SpawnFoodCrate(line, pos);
            if (items == null || entry.crate >= items.Length || items[entry.crate] == null)
            {
                Logger.LogWarning("CalvoTix: no crate prefab " + entry.crate + " for " + entry.name + ".");
                return false;
            }
            GameObject go = Instantiate(items[entry.crate], pos, _pad.rotation);
            ShipItem item = go.GetComponent<ShipItem>();
            if (item == null)
            {
                Destroy(go);
                return false;
            }
            item.sold = true;
            // Crates from LogLine carry KiciaGrownMark in their health.
            if (line == LogLine)
                item.health = KiciaGrownMark;
            Good good = go.GetComponent<Good>();
            // Here the trade good is kept and registered as missionless, whereas food crates have
            // theirs destroyed.
            if (good != null)
                good.RegisterAsMissionless();
            SaveablePrefab saveable = go.GetComponent<SaveablePrefab>();
            if (saveable != null)
                saveable.RegisterToSave();
            return true;
        }

        /// <summary>
        /// Seed crates use the SeedCrate prefab and take the configured seed price as their worth,
        /// not the local price paid.
        /// </summary>
        private bool SpawnSeed(int line, Vector3 pos)
        {
            GameObject[] items = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (items == null || SeedCrate >= items.Length || items[SeedCrate] == null)
            {
                Logger.LogWarning("CalvoTix: no small crate prefab " + SeedCrate + " for seed.");
                return false;
            }
            GameObject go = Instantiate(items[SeedCrate], pos, _pad.rotation);
            ShipItem item = go.GetComponent<ShipItem>();
            if (item == null)
            {
                Destroy(go);
                return false;
            }
            item.sold = true;
            MarkSeedCrate(go, line, _seedPrice.Value);
            SaveablePrefab saveable = go.GetComponent<SaveablePrefab>();
            if (saveable != null)
                saveable.RegisterToSave();
            return true;
        }

        // A seed crate carries its line in its health, above any crop's mark.
        private static void MarkSeedCrate(GameObject go, int line, int worth)
        {
            ShipItem item = go.GetComponent<ShipItem>();
            if (item == null)
                return;
            ShipItem proto = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory[SeedCrate].GetComponent<ShipItem>() : null;
            item.health = SeedHealthMark + line;
            item.name = "crate of " + SeedName(line);
            // The amount copies the prefab's own amount, or 1 when the directory is absent.
            item.amount = proto != null ? proto.amount : 1f;
            item.value = Mathf.Max(1, worth);
            item.category = TransactionCategory.other;
            Good good = go.GetComponent<Good>();
            if (good != null)
                Destroy(good);
            try
            {
                item.UpdateLookText();
            }
            catch (Exception)
            {
            }
            // SeedLabel runs last and in its own try, so a failure there keeps the name, value and
            // mark already set.
            try
            {
                SeedLabel(go, line);
            }
            catch (Exception)
            {
            }
        }
    }
}
