/*
 * Gathers every owned plot across all farm sites into one read-only list and turns it into Land
 * Planner book rows, guide pages and per-plot reports. It also adds a Land Planner button to the
 * game's Tab panel and a bookmark to the Log book. PlannerEntries refills _plannerList, and
 * PlannerName, PlannerGuide and PlannerPage then read it by index, so it has to run before them.
 * PlannerTabTick retries building the button and the bookmark every five seconds until a limit is
 * reached. It also hides the button while the game's cart tab overlaps it and shows, and
 * LateUpdate closes the planner or chooser book when Tab is pressed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The null check matters: without it, a null _site would also match an unset _plannerSite.
        /// </summary>
        bool IsPlanner { get { return _plannerSite != null && _site == _plannerSite; } }
        void BindDecor() { BindMoss(); }

        // The Land Planner's own place in _sites - no plots of its own, it only reads the others.
        void MakePlannerSite()
        {
            // The empty Plot array gives the planner no plots, so any loop over its own plots does
            // nothing.
            _plannerSite = new FarmSite(new Plot[0])
            {
                name = "Land Planner",
                key = "MerchantLandholdings.planner",
                goName = "Land Planner",
                island = -1,
                coin = 3,
                blurbs = new string[0],
                bookName = "Land Planner"
            };
        }

        // The planner's rows: its guide pages first, then every plot bought anywhere.
        List<Entry> PlannerEntries()
        {
            // The list is rebuilt on every call, so an Entry index from an earlier build can point
            // at a different plot afterwards.
            _plannerList.Clear();
            foreach (FarmSite site in _sites)
            {
                if (site == null) continue;
                // Each index p from the unqualified Plots and _plots is stored with site, so the
                // lambda relies on OnSite to make site the current one.
                OnSite(site, () =>
                {
                    for (int p = 0; p < Plots.Length; p++)
                    {
                        bool owned = false;
                        // A throw while checking ownership counts as not owned, and so does a
                        // missing plot state, so one broken plot cannot stop the listing.
                        try { owned = _plots[p] != null && PlotOwned(p); }
                        catch (Exception) { }
                        if (owned) _plannerList.Add(new KeyValuePair<FarmSite, int>(site, p));
                    }
                });
            }
            List<Entry> entries = new List<Entry>();
            // There are always at least two kinds of row: guide rows use page numbers and owned
            // rows use positions in _plannerList. With five PlannerTitles, the guides are 0 to 4,
            // then owned rows 0 to n-1.
            entries.Add(new Entry { kind = EntryKind.Guide, index = 0 });
            for (int t = 1; t < PlannerTitles.Length; t++)
                entries.Add(new Entry { kind = EntryKind.Guide, index = t });
            // This index is a position in _plannerList, not a plot number, and PlannerName and
            // PlannerPage resolve it back to a (site, plot) pair.
            for (int o = 0; o < _plannerList.Count; o++)
                entries.Add(new Entry { kind = EntryKind.Owned, index = o });
            return entries;
        }

        string PlannerName(int idx)
        {
            // A stale or bad index gives "?" instead of throwing.
            if (idx < 0 || idx >= _plannerList.Count) return "?";
            FarmSite site = _plannerList[idx].Key;
            int plot = _plannerList[idx].Value;
            // This reads the site's own plots array directly, without OnSite.
            string name = site.plots[plot].name;
            if (name.StartsWith("the ")) name = name.Substring(4);
            // Fields are named by farm and a one-based number, so plot 0 of a farm reads as
            // "<farm> 1". Only garden sites use the plot's own name, with "the " stripped and the
            // first letter capitalised.
            if (!site.garden) return site.name + " " + (plot + 1).ToString();
            return site.name + " " + Cap(name);
        }

        string PlannerGuide()
        {
            // With nothing owned, the page explains how to buy land instead of giving totals.
            if (_plannerList.Count == 0)
                return "The Land Planner lists every field, orchard, garden box and timber plot you own, on every farm.\n\nYou own none yet. Buy land from a farm's own book at the farm - a farm manager's table, or the book in a house garden.";
            HashSet<FarmSite> farms = new HashSet<FarmSite>();
            int waiting = 0, unpaid = 0, growing = 0;
            foreach (KeyValuePair<FarmSite, int> row in _plannerList)
            {
                farms.Add(row.Key);
                // A missing state is skipped, but its plot still counts toward the plot and farm
                // totals.
                PlotState st = row.Key.state[row.Value];
                if (st == null) continue;
                // A non-empty day list counts as a harvest waiting. Planted plots count as
                // growing, and those with nothing queued also count as unpaid. For example, three
                // plots on two farms, one planted with queued 0, give "3 plots on 2 farms: 1
                // growing, 0 with a harvest waiting, 1 growing with the next rotation not paid".
                if (st.day.Count > 0) waiting++;
                if (st.planted >= 0)
                {
                    growing++;
                    if (st.queued == 0) unpaid++;
                }
            }
            return "The Land Planner lists every field, orchard, garden box and timber plot you own, on every farm. Choose one on the left to see it.\n\nYou own "
                + _plannerList.Count + (_plannerList.Count == 1 ? " plot" : " plots")
                + " on " + farms.Count + (farms.Count == 1 ? " farm" : " farms")
                + ": " + growing + " growing, " + waiting + " with a harvest waiting, " + unpaid + " growing with the next rotation not paid.\n\nThis book only shows. Plant, fertilize, pay and claim from each farm's own book, at the farm.";
        }

        string PlannerTitle(int i)
        {
            // Out-of-range indexes get the book's plain title.
            if (i < 0 || i >= PlannerTitles.Length) return "Land Planner";
            return PlannerTitles[i];
        }

        string PlannerGuideAt(int i)
        {
            // Each config entry that is not bound falls back to a built-in default, so the guide
            // text works even before configuration is set up.
            int planterPrice = _plPrice != null ? _plPrice.Value : 6000;
            int potPrice = _potPrice != null ? _potPrice.Value : 3000;
            int ripeDays = PlRipeDays;
            int outFruit = _plOutFruit != null ? _plOutFruit.Value : 3;
            int inFruit = _plInFruit != null ? _plInFruit.Value : 1;
            switch (i)
            {
                // Pages 1 to 4 are fixed guides with live numbers filled in, and page 0 or any
                // other index falls through to the summary.
                case 1:
                    return "A Gold Rock City tree planter costs " + SennaPriceText(planterPrice) + " at the master gardener on Sen'na. Carry it and press the use key: a ghost shows where it would stand - green, it can; red, it cannot, and its words say why - with these rules on a scroll. The use key on green sets it down; then choose its tree.\n\nIt stands on your own property: in a house of yours, aboard a ship of yours, or out of doors within 25 m of a house of yours, on level ground with room for it. Out of doors under open sky a planted planter can NEVER be moved again - not by hand, not with a hammer. Indoors, under a roof or aboard it stays movable as a pot; aboard, nail it down with a hammer or it may slide.";
                case 2:
                    return "Out of doors: a fruit tree - lime, fig (it gives dates), banana, orange, apple, coconut palm - or one of the game's own trees for show: the leaning, tall or young palm, the swamp tree, the cypress, bamboo, the tropical shrub. Trees for show need no water and bear nothing.\n\nIndoors and aboard: a small lime, fig, banana or orange, about half size (about a metre), kept lower under a low ceiling.\n\nEvery tree grows from a sapling to its full size in a season - a quarter of the farms' year. Out of doors its planter is sized to its trunk when it is planted.";
                // Singular or plural follows each count, so an outdoor yield of 1 reads "1 fruit".
                // The season wording appears only when ClimateOn is set.
                case 3:
                    return "Water a fruit tree from a bottle of fresh water: the planter holds 15 units and the tree drinks one a day. Once half grown, " + ripeDays + " watered days"
                        + (ClimateOn ? " in its season" : "")
                        + " ripen a picking: " + outFruit + (outFruit == 1 ? " fruit" : " fruits") + " out of doors, "
                        + inFruit + (inFruit == 1 ? " fruit" : " fruits")
                        + " indoors or aboard. The fruit shows on the tree only when it is ready; pick it with the use key and an empty hand. One picking waits at a time.\n\nDry, the tree rests."
                        + (ClimateOn ? " Out of doors a fruit tree also rests out of its season: the farms' climate, by the seas of the nearest port." : "")
                        + " Look at the planter to see its water and how far its fruit has come.";
                case 4:
                    return "A clay pot of earth costs " + SennaPriceText(potPrice) + " at the master gardener on Sen'na (inspired by reedwren's Potted Tobacco). Plant it by clicking a crate of seed on it: cucumbers, peas, green or blue tobacco, potatoes - or a lime, fig or banana tree.\n\nIt holds 15 units of water, poured from a bottle, and drinks one each day it grows; dry, it waits. A seedling on day 1, full grown on day 4; then one harvest each watered day - one waits at a time - picked with the use key and an empty hand, for 30 days. Then the plant is done and the pot is free again. A tree in a pot is planted once, lasts for good and gives a fruit every 3 watered days.";
                default:
                    return PlannerGuide();
            }
        }

        // A market value as Sen'na asks it today, in Sen'na's own coin.
        string SennaPriceText(int v)
        {
            // The raw value and a null coin are the fallback if Sen'na's farm is unset, throws, or
            // gives no coin name.
            int price = v;
            string coin = null;
            try
            {
                if (_snFarm != null)
                    OnSite(_snFarm, () =>
                    {
                        // Both the price and the coin name are read while Sen'na's site is
                        // current, so they come from that site's own coin and rate.
                        price = LocalPrice(v);
                        coin = LocalName;
                    });
            }
            catch (Exception) { coin = null; }
            if (string.IsNullOrEmpty(coin))
                return "a market value of " + v + " (asked in Sen'na's own coin at the day's rate)";
            return "about " + price + " " + coin;
        }

        void PlannerPage(StringBuilder info, int idx)
        {
            // Every action button is cleared first, even for an invalid index, so the planner page
            // never offers work on a plot.
            for (int b = 0; b < _bAct.Length; b++) SetBtn(b, null, false);
            if (idx < 0 || idx >= _plannerList.Count) return;
            FarmSite site = _plannerList[idx].Key;
            int plot = _plannerList[idx].Value;
            // The day is read before switching sites, and every countdown on the page measures
            // against it.
            int day = Day;
            if (_bTitle != null) _bTitle.text = site.name;
            OnSite(site, () =>
            {
                PlotState st = _plots[plot];
                if (st == null) return;
                // Trees and bush plots are tended rather than planted, which changes the wording
                // on three lines.
                bool tended = Plots[plot].tree || OnBushes(plot);
                int growDays = GrowDaysOf(st.crop);
                // The keep time is at least one day, so a zero or negative setting cannot make a
                // harvest spoil at once.
                int keep = Mathf.Max(1, _keepDays.Value);
                // When a pick is set and nothing is planted, the season and fee use the picked
                // line rather than the last crop.
                int line = st.pick >= 0 && st.planted < 0 ? st.pick : st.crop;
                int waiting = 0;
                foreach (int n in st.crates) waiting += n;
                string name = Plots[plot].name;
                if (name.StartsWith("the ")) name = name.Substring(4);

                info.Append("Farm: ").Append(site.name).Append(" (").Append(RegionName(SiteRegion(site))).Append(" seas)\n");
                info.Append(site.garden ? "Plot: " + Cap(name) : "Plot: " + (plot + 1) + ". " + Cap(name)).Append('\n');
                info.Append("Growing: ").Append(st.planted >= 0 ? Lines[st.crop].name : "nothing - " + Produce(st.crop) + " to " + (tended ? "tend" : "plant")).Append('\n');
                info.Append(tended ? "Tending season: " : "Planting season: ").Append(WindowText(line)).Append('\n');
                info.Append("Season now: ").Append(SeasonCountdown(line, day)).Append('\n');
                // Only seasonal lines, those without fixed crates, get an in-season or
                // out-of-season note, and a season of 0 adds no note.
                bool seasonal = Lines[st.crop].fixedCrates <= 0;
                string seasonNote = !seasonal ? "" : st.season > 0 ? " (in season)" : st.season < 0 ? " (out of season)" : "";
                info.Append("Planted: ").Append(st.planted >= 0 ? DateText(st.planted) + seasonNote : "-").Append('\n');
                // For example, planted on day 10 with growDays 6: on day 14 this shows 2, and from
                // day 16 on it shows ready.
                info.Append("Days to harvest: ").Append(st.planted < 0 ? "-"
                    : day - st.planted >= growDays ? "ready - the store is full"
                    : (growDays - (day - st.planted)).ToString()).Append('\n');
                // The maximum of 3 is written here as a constant.
                info.Append("Fertilizer: ").Append(st.fert).Append(" of ").Append(3).Append('\n');
                info.Append("Harvest waiting: ").Append(waiting > 0 ? waiting + " " + Unit(st.CropAt(0), waiting) + " of " + Produce(st.CropAt(0)) : "none").Append('\n');
                // The spoil countdown uses the first entry of the day list and stops at zero. With
                // keep 5, an entry from day 10 and today 13, it shows 2 days, and lines that keep
                // show never.
                info.Append("Spoils in: ").Append(st.day.Count == 0 ? "-"
                    : Lines[st.CropAt(0)].keeps ? "never"
                    : Mathf.Max(0, keep - (day - st.day[0])) + " days").Append('\n');
                // The unpaid fee is priced for the chosen line and plot in the current site's
                // currency.
                info.Append("Next rotation: ").Append(st.planted < 0 ? "-"
                    : st.queued > 0 ? "paid"
                    : "not paid (" + PlantFee(line, plot) + " " + CoinShort(LocalCur) + " due)").Append('\n');
                info.Append("\nWork it from ").Append(site.name).Append("'s own book.");
            });
        }

        void PlannerTabTick()
        {
            // An open book is closed whenever ObNewer reports a nonzero value, and the value 2 is
            // passed on to CloseBookAs as true.
            if (_bookOpen && _bookHolder != null)
            {
                int newer = ObNewer();
                if (newer > 0)
                {
                    _choosing = null;
                    CloseBookAs(false, newer == 2);
                }
            }
            try
            {
                // the game's cart tab overlapping ours: ours steps aside while it shows
                if (_fpTab != null && _fpCartClash && _fpCart != null)
                {
                    bool cartShows = _fpCart.activeSelf;
                    if (cartShows == _fpTab.activeSelf) _fpTab.SetActive(!cartShows);
                    if (cartShows && !_fpCartHid)
                    {
                        _fpCartHid = true;
                        Logger.LogInfo("Merchant Landholdings: the game's cart tab shows in the Land Planner button's spot - the button steps aside while it shows (the Log book's Land Planner bookmark still opens the planner).");
                    }
                }
            }
            catch (Exception e)
            {
                // Warnings stop after five, so a failure that repeats every frame cannot flood the
                // log.
                if (_fpNotes++ < 5)
                    Logger.LogWarning("Merchant Landholdings: the Land Planner button beside the cart tab - " + e.Message);
            }
            // The bookmark is tried at most every five seconds and gives up after six failures. A
            // null MissionListUI does not count as a try, and a successful build resets the count.
            if (_fpLogTab == null && _fpLogTries < 6 && Time.time >= _fpLogNext)
            {
                _fpLogNext = Time.time + 5f;
                try
                {
                    if (MissionListUI.instance != null)
                    {
                        if (BuildPlannerLogTab()) _fpLogTries = 0;
                        else _fpLogTries++;
                    }
                }
                catch (Exception e)
                {
                    _fpLogTries++;
                    Logger.LogWarning("Merchant Landholdings: the Land Planner bookmark in the Log book could not be made - " + e.Message);
                }
            }
            // The panel button follows the same rules: it stops once built or after six failures,
            // and a missing PlayerNeedsUI costs no try.
            if (_fpTab != null || _fpTries >= 6 || Time.time < _fpNext) return;
            _fpNext = Time.time + 5f;
            if (PlayerNeedsUI.instance == null) return;
            try
            {
                if (!BuildPlannerTab()) _fpTries++;
            }
            catch (Exception e)
            {
                _fpTries++;
                Logger.LogWarning("Merchant Landholdings: the Land Planner tab could not be made - " + e.Message);
            }
        }

        void LateUpdate()
        {
            // Only the planner and chooser books close on Tab, and _choosing is cleared first so
            // no choice stays pending.
            if (!_bookOpen) return;
            if (BookSite != _plannerSite && BookSite != _chooserSite) return;
            if (_bookSite != null && Input.GetKeyDown(KeyCode.Tab))
            {
                _choosing = null;
                CloseBook();
            }
        }

        // The mesh bounds of t, measured in parent's local space.
        static bool SpanIn(Transform t, Transform parent, out Vector3 mn, out Vector3 mx)
        {
            // Starting at the float extremes lets the first corner set both bounds. On failure the
            // bounds are left at those extremes.
            mn = Vector3.one * float.MaxValue;
            mx = Vector3.one * float.MinValue;
            MeshFilter mf = t != null ? t.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null || parent == null) return false;
            Bounds b = mf.sharedMesh.bounds;
            // The bits of c choose min or max on each axis. For example, c = 5 (binary 101) gives
            // max x, min y and max z.
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = new Vector3(
                    (c & 1) == 0 ? b.min.x : b.max.x,
                    (c & 2) == 0 ? b.min.y : b.max.y,
                    (c & 4) == 0 ? b.min.z : b.max.z);
                // Going through world space folds in the rotation and scale of both transforms, so
                // the result is an axis-aligned box in the parent's space that encloses the turned
                // mesh.
                Vector3 p = parent.InverseTransformPoint(t.TransformPoint(corner));
                mn = Vector3.Min(mn, p);
                mx = Vector3.Max(mx, p);
            }
            return true;
        }

        // The Land Planner button on the Tab panel: a clone of the Log tab, set past Inventory.
        bool BuildPlannerTab()
        {
            List<GPButtonExtraMenus> inScene = new List<GPButtonExtraMenus>();
            // FindObjectsOfTypeAll also returns assets that are not in a scene, so only objects in
            // a valid scene that have a Renderer are kept.
            foreach (GPButtonExtraMenus btn in Resources.FindObjectsOfTypeAll<GPButtonExtraMenus>())
                if (btn != null && btn.gameObject.scene.IsValid() && btn.GetComponent<Renderer>() != null)
                    inScene.Add(btn);
            List<GPButtonExtraMenus> tabs = inScene.FindAll(b =>
                b.gameObject.activeSelf
                && b.type != GPButtonExtraMenus.ExtraMenusType.menu
                && b.GetComponentInChildren<TextMesh>(true) != null);
            GPButtonExtraMenus log = tabs.Find(b => b.type == GPButtonExtraMenus.ExtraMenusType.log);
            // Returning false here counts as a failed try in PlannerTabTick.
            if (log == null) return false;
            GPButtonExtraMenus inv = tabs.Find(b =>
                b.type == GPButtonExtraMenus.ExtraMenusType.inventory
                && b.transform.parent == log.transform.parent);
            if (inv == null)
            {
                Logger.LogWarning("Merchant Landholdings: the Tab panel's Inventory tab not found - the Land Planner button waits (its place is the mirror of Vittles' past Inventory).");
                return false;
            }

            Transform panel = log.transform.parent;
            Vector3 invPos = inv.transform.localPosition;
            // The tab row's axis is the largest component of the step from Inventory to Log. A
            // step of (0.2, 0.01, 0) gives axis x with dir +1.
            Vector3 step = log.transform.localPosition - invPos;
            int axis = Mathf.Abs(step.x) >= Mathf.Abs(step.y) && Mathf.Abs(step.x) >= Mathf.Abs(step.z) ? 0
                : Mathf.Abs(step.y) >= Mathf.Abs(step.z) ? 1 : 2;
            float dir = Mathf.Sign(step[axis]);
            if (dir == 0f) dir = 1f;

            MeshFilter invMesh = inv.GetComponent<MeshFilter>();
            MeshFilter logMesh = log.GetComponent<MeshFilter>();
            // Without a mesh, the width falls back to 0.1 on that axis.
            float invSize = invMesh != null && invMesh.sharedMesh != null ? invMesh.sharedMesh.bounds.size[axis] : 0.1f;
            float invWide = invSize * Mathf.Abs(inv.transform.localScale[axis]);
            float logSize = logMesh != null && logMesh.sharedMesh != null ? logMesh.sharedMesh.bounds.size[axis] : 0.1f;
            float logWide = logSize * Mathf.Abs(log.transform.localScale[axis]);
            // The clone goes on the far side of Inventory from Log, 0.965 of Inventory's width
            // away, so it slightly overlaps it. With invWide 0.2 the gap is 0.193, placed at
            // invPos minus dir times 0.193.
            float gap = invWide * 0.965f;
            Vector3 pos = invPos;
            pos[axis] -= dir * gap;

            GameObject tab = Instantiate(log.gameObject, panel, false);
            tab.name = "Land Planner tab";
            tab.transform.localPosition = pos;
            tab.transform.localRotation = log.transform.localRotation;
            Vector3 scale = log.transform.localScale;
            // Our width is Inventory's width times 0.85, converted through the Log mesh
            // because the clone carries Log's mesh.
            scale[axis] *= 0.85f * (logWide > 0f ? invWide / logWide : 1f);
            tab.transform.localScale = scale;
            // Every script copied from Log is stripped, including its menu button, so that
            // clicking the clone does not open the Log. A second pass retries any script that
            // could not be removed in the first, and each failure is ignored.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (MonoBehaviour mb in tab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    try { DestroyImmediate(mb); }
                    catch (Exception) { }
                }
            }
            if (!tab.activeSelf) tab.SetActive(true);
            Renderer rend = tab.GetComponent<Renderer>();
            // Log's off material makes the clone look like an unselected tab.
            if (rend != null && log.offMat != null) rend.sharedMaterial = log.offMat;

            TextMesh words = tab.GetComponentInChildren<TextMesh>(true);
            string was = "";
            if (words != null)
            {
                was = words.text ?? "";
                words.text = "Land\nPlanner";
                // Text size scales by the old label's length over 11, clamped between 0.55 and 1.
                // "Log" gives 3/11, which is raised to 0.55, while an 11-letter label keeps its
                // full size.
                words.characterSize *= Mathf.Clamp(Mathf.Max(1, was.Length) / 11f, 0.55f, 1f);
                words.lineSpacing = 0.9f;
                Vector3 wordScale = words.transform.localScale;
                // Undoes the 0.85 stretch on the words alone, so only the button body is
                // widened or narrowed, not the text.
                wordScale[axis] /= 0.85f;
                words.transform.localScale = wordScale;
            }
            // _fpTab is set before the cart check, so PlannerTabTick stops retrying even if that
            // check fails.
            OutpostButton button = tab.AddComponent<OutpostButton>();
            button.description = "Land Planner";
            button.click = PlannerTabClick;
            _fpTab = tab;

            string cartNote = "the game's cart tab not found";
            try
            {
                Renderer cart = CargoStorageUI.instance != null ? CargoStorageUI.instance.toggleButton : null;
                Vector3 cartMin, cartMax, tabMin, tabMax;
                if (cart != null && SpanIn(cart.transform, panel, out cartMin, out cartMax) && SpanIn(tab.transform, panel, out tabMin, out tabMax))
                {
                    _fpCart = cart.gameObject;
                    // The three checks form a box-overlap test in panel space, and the strict
                    // comparisons mean boxes that only touch do not clash.
                    int second = (axis + 1) % 3;
                    int third = (axis + 2) % 3;
                    _fpCartClash = cartMin[axis] < tabMax[axis] && cartMax[axis] > tabMin[axis]
                        && cartMin[second] < tabMax[second] && cartMax[second] > tabMin[second]
                        && cartMin[third] < tabMax[third] && cartMax[third] > tabMin[third];
                    cartNote = "the game's cart tab '" + cart.name + "' reaches "
                        + cartMin[axis].ToString("F4") + " to " + cartMax[axis].ToString("F4")
                        + ", ours " + tabMin[axis].ToString("F4") + " to " + tabMax[axis].ToString("F4")
                        + (_fpCartClash ? " - they overlap, so ours steps aside while the cart tab shows" : " - clear of ours");
                }
            }
            catch (Exception e)
            {
                cartNote = "the cart tab not checked - " + e.Message;
            }

            // The build counts as a success whatever the cart check found, and this log line
            // records the measurements used.
            Logger.LogInfo("Merchant Landholdings: the Land Planner tab made from the Log tab '" + log.name
                + "' - left of Inventory '" + inv.name
                + "' (at " + invPos[axis].ToString("F4") + " along " + "xyz"[axis]
                + "), the mirror of Vittles' tab past Log: set " + gap.ToString("F4")
                + " past it, at " + pos[axis].ToString("F4")
                + " (the tab " + invWide.ToString("F4") + " wide, ours " + 0.85f.ToString("F2") + " of it); "
                + cartNote + "; its words "
                + (words != null ? "'" + words.name + "' (were \"" + was + "\")" : "NOT found")
                + ".");
            return true;
        }
    }
}
