/*
 * Draws the farm book's open page, builds the closed book model that opens it, and hooks the
 * game's load path so the estate and farm save entries survive loading. FillBook reads the current
 * list page and selection, then writes the list buttons, the header texts, the info text and up to
 * six action buttons for the selected entry. ClosedBook places the book model with an invisible
 * click target that calls OpenBook for its site. EstatePatches attaches the static hooks: a
 * LoadGame prefix that prepares save entries and resets the farms, prefab-load hooks, a
 * price-report repair, and a LoadNeeds prefix that strips save entries whose scene slot holds no
 * object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using HarmonyLib;
using SailwindProvisions;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilds the whole book view from the current state on each call. The selected entry's
        /// kind picks one of six branches (guide, owned, tree, seed in the catalogue, seed, and
        /// anything else, which is handled as a plot). Each branch writes the info text into one
        /// builder and sets the action buttons through SetBtn.
        /// </summary>
        private void FillBook()
        {
            List<Entry> entries = Entries();
            List<List<int>> pages = BookPages(entries);
            // Keeps the list page and the selection inside the current lists, so pages[_bListPage]
            // and entries[_bSel] below stay in range; for example, with 3 pages a stored page
            // index of 5 becomes 2.
            _bListPage = Mathf.Clamp(_bListPage, 0, pages.Count - 1);
            _bSel = Mathf.Clamp(_bSel, 0, entries.Count - 1);
            List<int> page = pages[_bListPage];
            // List button n shows entry page[n]. Slots past the end of the page are hidden, and
            // SetActive is only called when the active state actually changes.
            for (int n = 0; n < _bList.Count; n++)
            {
                BookBtn btn = _bList[n];
                if (n >= page.Count)
                {
                    if (btn.go.activeSelf) btn.go.SetActive(false);
                    continue;
                }
                if (!btn.go.activeSelf) btn.go.SetActive(true);
                int index = page[n];
                Entry entry = entries[index];
                string label = EntryName(entry);
                if (btn.text != null && btn.text.text != label) btn.text.text = label;
                // The selected entry gets material 2 and an owned plot gets material 3. Everything
                // else gets material 0. The selection check comes first, so a selected owned plot
                // shows as selected. Each choice falls back to the button's own on material when
                // BMat has no such slot.
                Material mat = index == _bSel ? BMat(2) ?? btn.on
                    : entry.kind == EntryKind.Plot && PlotOwned(entry.index) ? BMat(3) ?? btn.on
                    : BMat(0) ?? btn.on;
                // The material is only assigned when it differs, so an unchanged button is left
                // alone.
                if (mat != null && btn.r.sharedMaterial != mat) btn.r.sharedMaterial = mat;
            }
            // Shows the page number counting from one, so page index 0 of 3 reads "1 / 3".
            if (_bPage != null) _bPage.text = (_bListPage + 1) + " / " + pages.Count;
            // Planner and chooser books show only gold. Other books show the local currency on the
            // first line and gold on the second.
            if (_bGold != null)
                _bGold.text = IsPlanner || IsChooser
                    ? Gold + " " + SafeCurrencyName()
                    : Local + " " + LocalName + "\n" + Gold + " " + SafeCurrencyName();

            int day = Day;
            Entry sel = entries[_bSel];
            StringBuilder sb = new StringBuilder();
            sb.Append("Today: ").Append(TodayText(day)).Append('\n');
            // A guide entry shows wrapped guide text and clears every action button. In a chooser,
            // slot 1 is then turned back on as Cancel.
            if (sel.kind == EntryKind.Guide)
            {
                if (_bTitle != null) _bTitle.text = GuideTitle(sel.index);
                sb.Append('\n').Append(Wrap(NoSeasonWords(GuideText(sel.index)), 46));
                for (int n = 0; n < _bAct.Length; n++) SetBtn(n, null, false);
                if (IsChooser) SetBtn(1, "Cancel", true);
            }
            else if (sel.kind == EntryKind.Owned)
            {
                // PlannerPage writes into the same builder. The title is not set in this branch.
                PlannerPage(sb, sel.index);
            }
            else if (sel.kind == EntryKind.Tree)
            {
                if (_bTitle != null) _bTitle.text = EntryName(sel);
                ChooserTreePage(sb, sel.index);
            }
            else if (sel.kind == EntryKind.Seed && IsCatalogue)
            {
                if (_bTitle != null) _bTitle.text = Cap(SeedName(sel.index));
                CatalogueSeedPage(sb, sel.index);
            }
            else if (sel.kind == EntryKind.Seed)
            {
                // line indexes Lines and _seeds. The loop checks for at least one plot that is not
                // a tree plot, is not stuck, and is not a vine.
                int line = sel.index;
                if (_bTitle != null) _bTitle.text = Cap(SeedName(line));
                List<int> empty = null;
                bool sowable = false;
                for (int n = 0; n < Plots.Length; n++)
                {
                    if (!Plots[n].tree && Plots[n].stuck == null && !IsVine(n))
                    {
                        sowable = true;
                        break;
                    }
                }
                // A native crop with no sowable plot only gets the explanation. empty stays null,
                // so every action button is cleared further down.
                if (Native(line) && !sowable)
                {
                    sb.Append("Grown on ").Append(_site.name).Append(" on its old bushes:\nthe fields here grow it already, no seed\nis needed or sown.\n");
                }
                else if (Native(line))
                {
                    // Empty fields are listed counting from one, so EmptyFields returning 0 and 2
                    // prints "1, 3". An empty list prints "none".
                    empty = EmptyFields();
                    string field = _site.garden ? "plot" : "field";
                    sb.Append("Grown on ").Append(_site.name).Append(": no seed needed here.\n");
                    sb.Append("Sow it in an empty " + field + " of yours below,\nfor the planting fee. Your empty " + field + "s: ");
                    if (empty.Count == 0) sb.Append("none");
                    for (int n = 0; n < empty.Count; n++)
                        sb.Append(n == 0 ? "" : ", ").Append(empty[n] + 1);
                    sb.Append('\n');
                }
                else
                {
                    // A crop from another island shows how many field changes are held in the
                    // book. It also shows the changes per handed-in crate, which is at least 1
                    // even when the setting is 0 or negative.
                    sb.Append("From another island's farm.\n");
                    sb.Append("Field changes in this book: ").Append(_seeds[line]).Append('\n');
                    sb.Append("Each crate handed in gives ").Append(Mathf.Max(1, _seedChanges.Value)).Append(".\n");
                }
                sb.Append("Planting season: ").Append(WindowText(line)).Append('\n');
                sb.Append("Season now: ").Append(SeasonCountdown(line, day)).Append('\n');
                sb.Append("Harvest comes as: ").Append(CrateName(line)).Append('\n');
                sb.Append("Worth at ").Append(_site.name).Append(": ").Append(LocalPrice(CrateWorth(line))).Append(" ").Append(LocalName).Append(" a crate\n");
                // homeOnly native crops say no seed is sold. Other native crops mention the seed
                // price, but only at sites that are not gardens.
                if (Native(line))
                {
                    if (Lines[line].homeOnly)
                        sb.Append("It grows only here: no seed of it is sold.\n");
                    else if (!_site.garden)
                        sb.Append("Its seed on the table (about ").Append(LocalPrice(_seedPrice.Value)).Append(" ").Append(LocalName).Append(")\nis for farms on other islands.\n");
                }
                else
                {
                    sb.Append("To use: choose Change crop on an empty field,\nthen plant.\n");
                }
                // With empty null (a non-native crop, or a native one with no sowable plot), every
                // slot is cleared. With an empty list, slot 0 says there is no empty plot and the
                // rest are cleared. Otherwise slot n offers the n-th empty plot, so empty of [2]
                // gives "Sow field 3 (fee coin)". That button is enabled while the plot holds
                // fewer than two stored harvests and the local money covers the fee.
                for (int n = 0; n < _bAct.Length; n++)
                {
                    if (empty == null || n >= empty.Count)
                    {
                        SetBtn(n, empty != null && n == 0 ? (_site.garden ? "No empty plot of yours" : "No empty field of yours") : null, false);
                        continue;
                    }
                    int plot = empty[n];
                    int fee = PlantFee(line, plot);
                    SetBtn(n, (_site.garden ? "Sow plot " : "Sow field ") + (plot + 1) + " (" + fee + " " + CoinShort(LocalCur) + ")",
                        _plots[plot].day.Count < 2 && Local >= fee);
                }
            }
            else
            {
                // Any other kind is a plot: sel.index is the plot number into both _plots and
                // Plots.
                int plot = sel.index;
                PlotState state = _plots[plot];
                bool owned = PlotOwned(plot);
                // Tree plots and plots on bushes are perennial, so their texts and buttons say
                // tend instead of plant.
                bool perennial = Plots[plot].tree || OnBushes(plot);
                int growDays = GrowDaysOf(state.crop);
                // Keep days are at least 1, even if the setting is lower.
                int keepDays = Mathf.Max(1, _keepDays.Value);
                if (_bTitle != null) _bTitle.text = EntryName(sel);
                // While nothing is planted and a next crop has been picked, next is that pick;
                // otherwise next is the current crop. Season texts and fees below use next.
                int next = state.pick >= 0 && state.planted < 0 ? state.pick : state.crop;
                int stored = 0;
                // stored is the sum of crates over every stored harvest, and it enables the claim
                // buttons.
                foreach (int crates in state.crates) stored += crates;

                sb.Append("Growing: ").Append(state.planted >= 0 ? Lines[state.crop].name : "nothing yet - " + Produce(state.crop) + " to " + (perennial ? "tend" : "plant"));
                if (next != state.crop) sb.Append(" (sow ").Append(Produce(next)).Append(" next)");
                sb.Append('\n');
                sb.Append(perennial ? "Tending season: " : "Planting season: ").Append(WindowText(next)).Append('\n');
                sb.Append("Season now: ").Append(SeasonCountdown(next, day)).Append('\n');
                // Only crops without a fixed crate count are seasonal, and only they get an in or
                // out of season note. A season value above zero means in season, below zero means
                // out, and zero adds nothing.
                bool seasonal = Lines[state.crop].fixedCrates <= 0;
                sb.Append("Planted: ").Append(state.planted >= 0
                    ? DateText(state.planted) + (!seasonal ? "" : state.season > 0 ? " (in season)" : state.season < 0 ? " (out of season)" : "")
                    : "-").Append('\n');
                // For example, planted on day 10 with 6 grow days, day 13 shows 3 days left; from
                // day 16 on it shows ready.
                sb.Append("Days to harvest: ").Append(state.planted >= 0
                    ? (day - state.planted >= growDays ? "ready - the store is full" : (growDays - (day - state.planted)).ToString())
                    : "-").Append('\n');
                // The fertilizer cap of 3 is the same limit the fertilize button checks.
                sb.Append("Fertilizer: ").Append(state.fert).Append(" of ").Append(3).Append('\n');
                // A planted plot shows its expected yield. An empty plot shows what sowing next
                // today would give, judged by whether today is in next's season.
                if (state.planted >= 0)
                {
                    sb.Append("Expected yield: ").Append(Yield(plot))
                        .Append(Lines[state.crop].fixedCrates > 0 ? " " + Unit(state.crop, Yield(plot)) + " of " : " crates of ")
                        .Append(Produce(state.crop))
                        .Append(!seasonal ? "" : state.season > 0 && _seasonBonus.Value > 0 ? " (in season)" : state.season < 0 && _seasonPenalty.Value > 0 ? " (out of season)" : "")
                        .Append('\n');
                }
                else
                {
                    bool inSeason = InSeason(next, day);
                    int yield = YieldOf(next, SeasonMark(inSeason), 0, Mult(plot));
                    sb.Append("Yield if planted today: ").Append(yield).Append(" ").Append(Unit(next, yield))
                        .Append(Lines[next].fixedCrates > 0 ? " in " + GrowDaysOf(next) + " days" : inSeason ? " (in season)" : " (out of season)")
                        .Append('\n');
                }

                // Stored harvests are grouped by crop in the order first seen, so harvests of 2
                // crates of crop A, 1 of crop B and 3 of crop A read "5 ... of A + 1 ... of B (3
                // harvests)".
                string storage = "none";
                if (state.day.Count > 0)
                {
                    List<KeyValuePair<int, int>> totals = new List<KeyValuePair<int, int>>();
                    for (int n = 0; n < state.day.Count; n++)
                    {
                        int crop = state.CropAt(n);
                        int at = -1;
                        for (int k = 0; k < totals.Count; k++)
                            if (totals[k].Key == crop) at = k;
                        if (at < 0)
                            totals.Add(new KeyValuePair<int, int>(crop, state.crates[n]));
                        else
                            totals[at] = new KeyValuePair<int, int>(crop, totals[at].Value + state.crates[n]);
                    }
                    List<string> parts = new List<string>();
                    foreach (KeyValuePair<int, int> total in totals)
                        parts.Add(total.Value + " " + Unit(total.Key, total.Value) + " of " + Produce(total.Key));
                    storage = string.Join(" + ", parts.ToArray()) + " (" + state.day.Count + (state.day.Count == 1 ? " harvest)" : " harvests)");
                }
                sb.Append("Harvest in storage: ").Append(storage).Append('\n');
                // Spoiling is counted from the oldest stored harvest, and crops marked keeps never
                // spoil. With 5 keep days, a harvest stored on day 10 and today day 12 shows 3
                // days; the count never goes below 0.
                sb.Append("Spoils in: ").Append(state.day.Count == 0 ? "-"
                    : Lines[state.CropAt(0)].keeps ? "never"
                    : Mathf.Max(0, keepDays - (day - state.day[0])) + " days").Append('\n');
                // A queued value above zero means the next rotation is paid. An empty plot shows a
                // dash.
                sb.Append("Next rotation: ").Append(state.planted < 0 ? "-" : state.queued > 0 ? "paid" : "not paid").Append('\n');
                // These plots come with a building instead of being sold alone. The old church
                // plot names a church, every other one a house.
                bool withHouse = _site.garden || IsFeyGarden(plot) || IsKiciaGarden(plot) || IsLfGrove(plot) || IsChGarden(plot) || IsAbPlot(plot);
                string building = IsAbPlot(plot) ? "church" : "house";
                sb.Append(withHouse
                    ? (owned ? "Owner: you, with the " + building : "Comes with the " + building)
                    : owned ? "Owner: you" : IsVine(plot) ? "Comes with the outpost" : "For sale: " + PlotPrice(plot) + " Gold Lions");

                // Slot 0 shows ownership. Only a plain plot can be bought, and the buy button is
                // enabled only when it is not owned and gold covers the price.
                if (IsVine(plot))
                    SetBtn(0, owned ? "Yours, with the outpost" : "Comes with the outpost", false);
                else if (withHouse)
                    SetBtn(0, owned ? "Yours, with the " + building : "Comes with the " + building, false);
                else
                    SetBtn(0, owned ? "Yours" : "Buy plot (" + PlotPrice(plot) + " Gold)", !owned && Gold >= PlotPrice(plot));

                // Slot 1 is disabled for plots that are not owned. On an empty plot it sows or
                // tends next, but two or more stored harvests block it until claimed. On a planted
                // plot it pays the next rotation once; after that it reads paid.
                string work = perennial ? "Tend" : "Plant";
                int fee = PlantFee(next, plot);
                string coin = " " + CoinShort(LocalCur) + ")";
                if (!owned)
                    SetBtn(1, work + " (" + fee + coin, false);
                else if (state.planted < 0)
                    SetBtn(1, state.day.Count >= 2 ? "Store full - claim first" : (next != state.crop ? "Sow " + Produce(next) : work) + " (" + fee + coin,
                        state.day.Count < 2 && Local >= fee);
                else if (state.queued == 0)
                    SetBtn(1, "Pay next rotation (" + fee + coin, Local >= fee);
                else
                    SetBtn(1, "Next rotation paid", false);

                // Slot 2 is disabled for fixed-crate crops, for plots not owned, for empty plots,
                // at 3 fertilizer, or when local money is short.
                int fertCost = FertCost(state.crop, plot);
                bool timber = Lines[state.crop].fixedCrates > 0;
                SetBtn(2, timber ? "No fertilizer for timber" : !owned ? "Fertilize" : state.fert >= 3 ? "Fertilizer full" : "Fertilize (" + fertCost + coin,
                    !timber && owned && state.planted >= 0 && state.fert < 3 && Local >= fertCost);
                // Slot 3 claims the stored harvest, labelled by the oldest harvest's crop. When
                // DrinkWord gives a word, it is claimed as trade goods. It is enabled only for an
                // owned plot with crates stored.
                SetBtn(3, DrinkWord(state.CropAt(0)) != null
                        ? "Claim as trade " + DrinkWord(state.CropAt(0)) + (stored > 0 ? " (" + stored + ")" : "")
                        : stored > 0 ? "Claim " + stored + " " + Unit(state.CropAt(0), stored) + " of " + Produce(state.CropAt(0)) : "Claim harvest",
                    owned && stored > 0);
                // Slot 4 is hidden on tree plots and reads rice only on stuck plots. Otherwise it
                // changes the crop, only on an owned empty plot.
                if (Plots[plot].tree)
                    SetBtn(4, null, false);
                else if (Plots[plot].stuck != null)
                    SetBtn(4, "Rice only: the sea floods it", false);
                else
                    SetBtn(4, state.pick >= 0 ? "Next crop: " + Produce(state.pick) : "Change crop", owned && state.planted < 0);
                // Slot 5 appears only for crops with no single value (single below zero) whose
                // FoodOf is not negative. It is enabled under the same owned-and-stored rule as
                // claiming.
                bool food = Lines[state.crop].single < 0 && FoodOf(state.crop) >= 0;
                string foodText = ClaimFoodText(state.crop);
                SetBtn(5, food ? (stored > 0 ? foodText + " (" + stored + ")" : foodText) : null, owned && stored > 0 && food);
            }
            // The info text is only replaced when it changed.
            string info = sb.ToString();
            if (_bInfo != null && _bInfo.text != info) _bInfo.text = info;
        }

        /// <summary>
        /// Returns null when the material array is missing or too short for the index, and callers
        /// then fall back with ??.
        /// </summary>
        private Material BMat(int i)
        {
            if (_bMats == null || i >= _bMats.Length) return null;
            return _bMats[i];
        }

        /// <summary>
        /// Falls back to "gold" when the game's currency lookup throws.
        /// </summary>
        private static string SafeCurrencyName()
        {
            try { return PlayerGold.GetCurrencyName(3); }
            catch (Exception) { return "gold"; }
        }

        /// <summary>
        /// Lines with a single value of 0 or more read "crate of &lt;name&gt;". Other lines use the
        /// ShipItem name on the crate prefab. The prefab lookup runs first, so if it throws, or the
        /// item name is empty, the lowercased line name is used instead.
        /// </summary>
        private string CrateName(int line)
        {
            try
            {
                GameObject prefab = PrefabsDirectory.instance.directory[Lines[line].crate];
                if (Lines[line].single >= 0) return "crate of " + Lines[line].name.ToLower();
                string name = prefab.GetComponent<ShipItem>().name;
                return string.IsNullOrEmpty(name) ? Lines[line].name.ToLower() : name;
            }
            catch (Exception)
            {
                return Lines[line].name.ToLower();
            }
        }

        /// <summary>
        /// Builds the closed book from two boxes: a cover mesh of a bottom board, a top board and a
        /// spine on the negative x side (0.38 by 0.28, 0.064 high), and a page block set between
        /// them. An invisible child on the world button layer carries a 0.4 by 0.08 by 0.3 collider
        /// centred at half the book's height, so clicks on the book reach OutpostButton. Its click
        /// opens the book for this site.
        /// </summary>
        private void ClosedBook(FarmSite site, Transform parent, Vector3 at, Shader sh, Material timber)
        {
            GameObject book = new GameObject("farm book");
            book.transform.SetParent(parent, false);
            book.transform.localPosition = at;
            book.transform.localRotation = Quaternion.Euler(0f, -12f, 0f);
            Mb cover = new Mb(1f, false);
            cover.Box(V(-0.19f, 0f, -0.14f), V(0.19f, 0.012f, 0.14f));
            cover.Box(V(-0.19f, 0.052f, -0.14f), V(0.19f, 0.064f, 0.14f));
            cover.Box(V(-0.19f, 0f, -0.14f), V(-0.17f, 0.064f, 0.14f));
            Mb pages = new Mb(1f, false);
            pages.Box(V(-0.17f, 0.012f, -0.13f), V(0.18f, 0.052f, 0.13f));
            cover.Make(book.transform, "cover", Mat(sh, Mottled(32, new Color32(96, 46, 36, 255), 7f, 3, 211, 0.02f)));
            pages.Make(book.transform, "pages", Mat(sh, Mottled(32, new Color32(226, 214, 184, 255), 4f, 3, 213, 0f)));
            int layer = WorldButtonLayer();
            GameObject open = new GameObject("open");
            open.transform.SetParent(book.transform, false);
            open.transform.localPosition = V(0f, 0.032f, 0f);
            open.layer = layer;
            open.AddComponent<MeshFilter>();
            // The renderer is disabled so the child adds only the collider, not a visible shape.
            open.AddComponent<MeshRenderer>().enabled = false;
            open.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.08f, 0.3f);
            OutpostButton button = open.AddComponent<OutpostButton>();
            // Uses the site's bookName when it is set; otherwise "<site name> farm book".
            button.description = "Open the " + (site.bookName ?? site.name + " farm book");
            button.click = () => OpenBook(site);
            // _bookAt holds the transform of the most recently built book.
            _bookAt = book.transform;
        }

        /// <summary>
        /// Owned is true only when an estate sale object exists and reports that it is purchased.
        /// DoorsLocked needs the estate setting on and an existing sale that is not purchased. Both
        /// are false when there is no Instance.
        /// </summary>
        internal static bool Owned => Instance != null && Instance._estateSale != null && Instance._estateSale.isPurchased();
        internal static bool DoorsLocked => Instance != null && Instance._estate.Value &&
            Instance._estateSale != null && !Instance._estateSale.isPurchased();

        /// <summary>
        /// Prefix of SaveablePrefab.Load. Each step has its own try, so one failure doesn't skip
        /// the next, and nothing thrown reaches the game's load.
        /// </summary>
        private static void BeforePrefabLoad()
        {
            try { if (Instance != null) Instance.EarlyFortCut("an item's load"); } catch (Exception) { }
            try { if (Instance != null) Instance.EnsureFeyHold(true); } catch (Exception) { }
            try { if (Instance != null) Instance.EnsureSageHold(true); } catch (Exception) { }
        }

        /// <summary>
        /// Prefix of SaveLoadManager.LoadGame. Provisions.KeepFoodsNow runs even when there is no
        /// Instance. The save table is ensured before the estates are, and each estate step is
        /// wrapped alone, so one failing step only logs a warning. A failed Oasis barn step also
        /// marks the barn dead.
        /// </summary>
        private static void BeforeLoadGame()
        {
            Provisions.KeepFoodsNow();
            try
            {
                if (Instance == null) return;
                SaveBlock.EnsureTable();
                try { Instance.EarlyFortCut("the load"); } catch (Exception) { }
                try { Instance.EnsureEstate(); }
                catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: the estate's save entry - " + e.Message); }
                try { Instance.ResetFarm(); }
                catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: resetting the farms before the load - " + e.Message); }
                try { Instance.EnsureOasisBarn(); }
                catch (Exception e) { Instance._barnDead = true; Instance.Logger.LogWarning("CalvoTix: the Oasis barn's save entry - " + e.Message); }
                try { Instance.EnsureMaleficEstates(); }
                catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: Mount Malefic's save entries - " + e.Message); }
                try { Instance.EnsureFeyEstates(); }
                catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: Fey Valley's save entries - " + e.Message); }
                try { Instance.EnsureFeyHold(true); }
                catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: Fey Valley's house's held floors - " + e.Message); }
                try { Instance.KeepPot(true); } catch (Exception) { }
                try { Instance.EnsureChronosEstate(); }
                catch (Exception e) { Instance.Logger.LogWarning("Sailwind Farming: the Chronos house's save entry - " + e.Message); }
                try { Instance.EnsureSennaEstates(); }
                catch (Exception e) { Instance.Logger.LogWarning("Sailwind Farming: Sen'na's save entries - " + e.Message); }
                try { Instance.EnsureLionsFangEstate(); }
                catch (Exception e) { Instance.Logger.LogWarning("Sailwind Farming: Lion's Fang's save entry - " + e.Message); }
                try { Instance.EnsureAbbeyEstate(); }
                catch (Exception e) { Instance.Logger.LogWarning("Sailwind Farming: the old church's save entry - " + e.Message); }
                try { Instance.EnsureKiciaEstate(); Instance.EnsureKiciaBarnEstate(); Instance.EnsureCoffeeEstates(); }
                catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: Kicia Bay's save entry - " + e.Message); }
                try { Instance.EnsureSageEstates(); Instance.EnsureSageHold(true); }
                catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: Sage Hills's save entries - " + e.Message); }
                try { Instance.EnsureAnkhEstate(); }
                catch (Exception e) { Instance.Logger.LogWarning("Sailwind Farming: the cliff home's save entry - " + e.Message); }
                // Removes each farm site's key from the game's mod data at this point, so no site
                // entry held before this load carries over.
                if (GameState.modData != null)
                    foreach (FarmSite site in Instance._sites)
                        GameState.modData.Remove(site.key);
            }
            catch (Exception e)
            {
                if (Instance != null) Instance.Logger.LogWarning("CalvoTix: before the load - " + e.Message);
            }
        }

        /// <summary>
        /// The estate setting's description warns that switching it off drops the save entry. The
        /// default save number 237 lies in the 210 to 251 range that DropOrphanEntries checks.
        /// </summary>
        private void BindEstate()
        {
            _estate = Config.Bind("Estate", "Buyable estate", true,
                "The outpost is for sale like the game's houses: a sign by the west steps, "
                + "every door locked until it is paid for; once yours, things left in the house "
                + "or on the dock are saved there and you can sleep in it. Switch off only when "
                + "nothing is stored there (the estate's save entry is dropped at the next save).");
            _price = Config.Bind("Estate", "Price in gold", 1000,
                new ConfigDescription("What the sign asks, in gold.", new AcceptableValueRange<int>(1, 100000)));
            _saveNumber = SaveBlock.Adopted(Config, "Estate", "Save number", 237, "estate", "the CalvoTix estate");
        }

        /// <summary>
        /// Looks up each game method by name and patches it only when found, logging a warning
        /// otherwise. The prefixes use priority 800, Harmony's highest named priority, so they run
        /// before prefixes of lower priority on the same methods.
        /// </summary>
        private void EstatePatches(Harmony harmony)
        {
            MethodInfo before = AccessTools.Method(typeof(SaveLoadManager), "LoadGame");
            if (before != null)
                harmony.Patch(before,
                    prefix: new HarmonyMethod(typeof(CalvoTixPlugin), nameof(BeforeLoadGame)) { priority = 800 });
            MethodInfo loadObject = AccessTools.Method(typeof(SaveableObject), "Load");
            if (loadObject != null)
                harmony.Patch(loadObject,
                    postfix: new HarmonyMethod(typeof(CalvoTixPlugin), nameof(AfterObjectLoad)));
            // When both methods are missing, the warning names only LoadGame.
            if (before == null || loadObject == null)
                Logger.LogWarning("CalvoTix: " + (before == null ? "SaveLoadManager.LoadGame" : "SaveableObject.Load")
                    + " not found - the estate's save entry may not be read.");
            MethodInfo needs = AccessTools.Method(typeof(SaveLoadManager), "LoadNeeds");
            if (needs != null)
                harmony.Patch(needs,
                    prefix: new HarmonyMethod(typeof(CalvoTixPlugin), nameof(DropOrphanEntries)) { priority = 800 });
            else
                Logger.LogWarning("CalvoTix: SaveLoadManager.LoadNeeds not found - a save whose estate or barn is missing could not be guarded.");
            MethodInfo reportPatch = AccessTools.Method(typeof(IslandMarket), "UpdateSelfPriceReport");
            if (reportPatch != null)
                harmony.Patch(reportPatch,
                    prefix: new HarmonyMethod(typeof(CalvoTixPlugin), nameof(BeforeSelfPriceReport)) { priority = 800 });
            MethodInfo saveablePrefabLoad = AccessTools.Method(typeof(SaveablePrefab), "Load");
            if (saveablePrefabLoad != null)
                harmony.Patch(saveablePrefabLoad,
                    prefix: new HarmonyMethod(typeof(CalvoTixPlugin), nameof(BeforePrefabLoad)) { priority = 800 },
                    postfix: new HarmonyMethod(typeof(CalvoTixPlugin), nameof(AfterPrefabLoad)));
            else
                Logger.LogWarning("CalvoTix: SaveablePrefab.Load not found - a crate of vegetables loses its contents after a load.");
            // The farm, house floor, log sawing and pocket patches are attached after the estate
            // hooks, whether or not those hooks were found.
            FarmPatches(harmony);
            HouseFloorPatches(harmony);
            SawLogsPatch(harmony);
            PocketPatches(harmony);
        }

        /// <summary>
        /// Prefix of IslandMarket.UpdateSelfPriceReport. It makes sure the market's own port has a
        /// price report before the game writes one. Nothing is done for a null market, a negative
        /// port, or a report that already exists.
        /// </summary>
        private static void BeforeSelfPriceReport(IslandMarket __instance)
        {
            try
            {
                if (__instance == null) return;
                int port = __instance.GetPortIndex();
                if (port < 0) return;
                PriceReport[] reports = __instance.knownPrices;
                if (reports != null && port < reports.Length && reports[port] != null) return;
                if (reports == null || port >= reports.Length)
                {
                    // The new length is the largest of port + 1, 34 and the old length. The old
                    // entries are copied over.
                    PriceReport[] grown = new PriceReport[Mathf.Max(port + 1, Mathf.Max(34, reports != null ? reports.Length : 0))];
                    if (reports != null) Array.Copy(reports, grown, reports.Length);
                    __instance.knownPrices = grown;
                    reports = grown;
                }
                reports[port] = new PriceReport();
                // The static flag limits the message to one per session. Any exception is
                // swallowed so the game's method still runs.
                if (!_saidPriceReport && Instance != null)
                {
                    _saidPriceReport = true;
                    Instance.Logger.LogInfo("CalvoTix: a market (port " + port + ") had no price report of its own when one was written "
                        + "(another mod cleared it) - made one, as the game does, so the load goes on.");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Prefix of SaveLoadManager.LoadNeeds. It removes saved objects whose scene index is
        /// between 210 and 251, lies inside the current object table, and points at an empty slot.
        /// Saved prefabs parented to such an index are removed too.
        /// </summary>
        private static void DropOrphanEntries(SaveContainer save)
        {
            try
            {
                if (save == null || SaveLoadManager.instance == null) return;
                SaveableObject[] table = SaveLoadManager.instance.GetCurrentObjects();
                if (table == null) return;
                // An index past the table's end is not treated as an orphan. With a table of 260
                // slots and slot 237 empty, index 237 is dropped, while index 300 is kept.
                Func<int, bool> orphan = i => i >= 210 && i <= 251 && i < table.Length && table[i] == null;
                List<int> dropped = new List<int>();
                int items = 0;
                if (save.savedObjects != null)
                {
                    // Both lists are walked from the end, so RemoveAt never shifts an entry that
                    // has not been checked yet.
                    for (int n = save.savedObjects.Count - 1; n >= 0; n--)
                    {
                        SaveObjectData entry = save.savedObjects[n];
                        if (entry != null && orphan(entry.sceneIndex))
                        {
                            dropped.Add(entry.sceneIndex);
                            save.savedObjects.RemoveAt(n);
                        }
                    }
                }
                if (save.savedPrefabs != null)
                {
                    for (int n = save.savedPrefabs.Count - 1; n >= 0; n--)
                    {
                        SavePrefabData item = save.savedPrefabs[n];
                        if (item != null && orphan(item.itemParentObject))
                        {
                            items++;
                            save.savedPrefabs.RemoveAt(n);
                        }
                    }
                }
                // The warning lists each dropped index and the number of removed items. It uses
                // "entry" for one and "entries" for more.
                if ((dropped.Count > 0 || items > 0) && Instance != null)
                    Instance.Logger.LogWarning("CalvoTix: the save held " + dropped.Count + " entr" + (dropped.Count == 1 ? "y" : "ies")
                        + " (number " + string.Join(", ", dropped.ConvertAll(n => n.ToString()).ToArray())
                        + ") that nothing in this game holds, and " + items + " thing(s) kept in them - dropped, so the save loads "
                        + "(the Saffron estate or the Oasis barn switched off, or its save number changed).");
            }
            catch (Exception e)
            {
                if (Instance != null) Instance.Logger.LogWarning("CalvoTix: checking the save's entries - " + e.Message);
            }
        }
    }
}
