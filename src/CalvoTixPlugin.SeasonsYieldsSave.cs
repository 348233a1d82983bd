/*
 * Works out each farm's region and the season on a game day, and decides whether a crop line is in
 * season there. Those answers become yields, countdowns, season windows and the seasons guide
 * text. The same file writes and reads each farm's plots and seeds as a text blob in
 * GameState.modData, and packs the saffron farm's ownership into the estate save's extra value.
 * ResolveCrates links each crop line to a game item before Farm lays out a site. Per-site work
 * runs inside OnSite, and _plots, _seeds and _site are read from within it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using AlveLia;
using UnityEngine;

namespace CalvoTix
{
public partial class CalvoTixPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Season indices: 0 is Winter, 1 Spring, 2 Summer, and any other value reads as Autumn.
    /// </summary>
    private static string SeasonName(int s) { return s == 2 ? "Summer" : s == 1 ? "Spring" : s == 0 ? "Winter" : "Autumn"; }
    private string SeasonText(int gameDay) { int season; int day; int len; SeasonParts(gameDay, out season, out day, out len); return SeasonName(season) + ", day " + day + " of " + len; }
    /// <summary>
    /// Gives a continuous position in the year: the integer part is the season and the fraction is
    /// how far through it the day lies, so season 1, day 5 of 12 gives 1 + 4/12 ≈ 1.33; Max(1, len)
    /// keeps a zero length from dividing by zero.
    /// </summary>
    private float SeasonPos(int gameDay) { int season; int day; int len; SeasonParts(gameDay, out season, out day, out len); return season + (day - 1f) / Mathf.Max(1, len); }
    /// <summary>
    /// Integer division, so days 0 to YearLen()-1 are year 0.
    /// </summary>
    private int YearOf(int gameDay) { return gameDay / YearLen(); }

    // the farm's region, stamped once: its coin's, else its island's port's, else the nearest port's
    private int SiteRegion(FarmSite s)
    {
        // A null site falls back to region 0 and nothing is logged.
        if (s == null) return 0;
        // A region already stamped is returned at once, so the search and its log line happen once
        // per site.
        if (s.region >= 0) return s.region;
        int rg = -1; string how = null;
        // Only coin values 0 to 2 count as a region; any other value goes on to the island lookup.
        if (s.coin >= 0 && s.coin < 3) { rg = s.coin; how = "its coin's"; }
        else
        {
            Transform isl = null;
            try { if (Refs.islands != null && s.island >= 0 && s.island < Refs.islands.Length) isl = Refs.islands[s.island]; } catch (Exception) { }
            // With no island found, 0 is returned without stamping s.region, so a later call tries
            // again.
            if (isl == null) return 0;
            try
            {
                // Any missing component along this chain throws and is swallowed, which leaves rg
                // at -1 for the nearest-port search.
                IslandMarket m = isl.GetComponent<IslandHorizon>().economy.GetComponent<IslandMarket>();
                int r = (int)m.GetPort().region;
                if (r >= 0 && r < 3) { rg = r; how = "its port's"; }
            }
            catch (Exception) { }
            if (rg < 0 && Port.ports != null)
            {
                Port best = null; float bd = float.MaxValue;
                foreach (var p in Port.ports)
                {
                    if (p == null || (int)p.region < 0 || (int)p.region >= 3) continue;
                    // Squared distance is enough to compare and avoids a square root.
                    float d = (p.transform.position - isl.position).sqrMagnitude;
                    if (d < bd) { bd = d; best = p; }
                }
                if (best != null) { rg = (int)best.region; how = "the nearest port's, " + best.GetPortName() + "'s"; }
            }
        }
        // If no port gave a region, 0 is returned unstamped and the search repeats on the next
        // call.
        if (rg < 0) return 0;
        s.region = rg;
        Logger.LogInfo("Merchant Landholdings: the " + s.name + " farm lies in the " + RegionName(rg) + " seas (" + how + " region) - its crops' seasons are that region's.");
        return rg;
    }
    /// <summary>
    /// Any region other than 1 or 2 is named Al'Ankh, matching the 0 fallback used by SiteRegion.
    /// </summary>
    private static string RegionName(int r) { return r == 2 ? "Aestrin" : r == 1 ? "Emerald" : "Al'Ankh"; }

    private bool InSeason(int line, int gameDay)                                              // is the crop in season on that day at this farm?
    {
        return InSeasonIn(line, gameDay, SiteRegion(_site));
    }
    /// <summary>
    /// Uses clim tags 0 (any season), 2 (cool) and 3 (coffee); every other tag takes the warm
    /// rules. Out-of-range lines and a game with ClimateOn false count as in season.
    /// </summary>
    private bool InSeasonIn(int line, int gameDay, int region)
    {
        if (!ClimateOn || line < 0 || line >= Lines.Length) return true;
        int clim = Lines[line].clim;
        if (clim == 0) return true;
        bool aestrin = region == 2;
        float p = SeasonPos(gameDay);
        if (clim == 2) return aestrin || p < 2f || p >= 3f;                                   // cool - Aestrin all year, the others Autumn to Spring
        if (!aestrin) return true;                                                            // warm
        // With p from SeasonPos this runs from two-thirds through Spring (5/3) to one-third
        // through Autumn (10/3).
        if (clim == 3) return p >= 5f / 3f && p < 10f / 3f;                                   // coffee - late spring to early autumn
        return p >= 1f;                                                                       // warm - Spring to Autumn
    }

    /// <summary>
    /// Looks ahead one day at a time, for up to a year, to the first day whose in-season answer
    /// differs from today's. For example, if today is in season and day +3 is the first out, the
    /// text is "in season, 3 days left".
    /// </summary>
    private string SeasonCountdown(int line, int gameDay)
    {
        if (!ClimateOn) return "always in season (no Climate mod)";
        int year = YearLen();
        bool now = InSeason(line, gameDay);
        for (int d = 1; d <= year; d++)
            if (InSeason(line, gameDay + d) != now)
                return now ? ("in season, " + d + (d == 1 ? " day left" : " days left")) : ("opens in " + d + (d == 1 ? " day" : " days"));
        // No change within a whole year means the answer holds every day.
        return now ? "in season all year" : "never";
    }

    private string WindowText(int line)                                                       // the season span, for this farm's region
    {
        return WindowTextIn(line, SiteRegion(_site));
    }
    private string WindowTextIn(int line, int region)
    {
        if (!ClimateOn) return "any time (no seasons)";
        int year = YearLen();
        // The first pass over year 0 catches crops that are never out of season, so the
        // start-finding loop below only runs when a gap exists.
        int open0 = -1;
        bool all = true;
        for (int d = 0; d < year; d++)
            if (!InSeasonIn(line, d, region)) { all = false; break; }
        if (all) return "all year";
        // The window's start is the first day that is in season while the day before is not. For d
        // = 0 that asks about day -1.
        for (int d = 0; d < year; d++)
            if (InSeasonIn(line, d, region) && !InSeasonIn(line, d - 1, region)) { open0 = d; break; }
        if (open0 < 0) return "never";
        // Walks forward while the next day is still in season, capped at one year of steps. e can
        // pass the year's last day, which lets a span such as Autumn to Spring run across the new
        // year.
        int e = open0; for (; e - open0 < year && InSeasonIn(line, e + 1, region); e++) { }
        int os; int od; int cs; int cd; int x;
        SeasonParts(open0, out os, out od, out x);
        SeasonParts(e, out cs, out cd, out x);
        return SeasonName(os) + " " + od + " - " + SeasonName(cs) + " " + cd;
    }

    private static string ClimList(int tag)                                                   // the crops wearing a climate, plural-friendly
    {
        List<string> n = new List<string>();
        bool tob = false, tea = false;
        // Names are lowercased, and anything from " (" on is cut. All tobaccos collapse to one
        // "the tobaccos" entry and all teas to "the teas", and wine and logs are renamed to grapes
        // and timber.
        for (int i = 0; i < Lines.Length; i++)
            if (Lines[i].clim == tag)
            {
                string nm = Lines[i].name.ToLower();
                int par = nm.IndexOf(" (");
                if (par > 0) nm = nm.Substring(0, par);
                if (nm.EndsWith(" tobacco")) { if (!tob) { tob = true; n.Add("the tobaccos"); } continue; }
                if (nm.EndsWith(" tea")) { if (!tea) { tea = true; n.Add("the teas"); } continue; }
                if (nm == "wine") nm = "grapes";
                if (nm == "logs") nm = "timber";
                n.Add(nm);
            }
        // Joins with commas and a final "and": three names a, b, c give "a, b and c", one name
        // stands alone, and none gives "none".
        return n.Count == 0 ? "none" : n.Count == 1 ? n[0] : string.Join(", ", n.GetRange(0, n.Count - 1).ToArray()) + " and " + n[n.Count - 1];
    }

    /// <summary>
    /// full and off are a single-size plot's harvest without fertiliser, in and out of season. With
    /// ClimateOn false, the text describes every region instead of only this site's region.
    /// </summary>
    private string SeasonsGuide()
    {
        int full = YieldFor(1, 0, 1);
        int off = YieldFor(-1, 0, 1);
        string warm = ClimList(1);
        string cool = ClimList(2);
        string any = Cap(ClimList(0));
        if (!ClimateOn)
            return "There are no seasons without the Climate mod: every crop is in season every day, and a small plot yields "
                + full + (full == 1 ? " crate" : " crates") + " whenever it is planted. With the Climate mod installed, the seasons follow its calendar and each farm's waters: "
                + "warm-weather crops (" + warm + ", and coffee) grow all year in the Al'Ankh and Emerald seas, but only from spring to autumn in the Aestrin seas - coffee from late spring to early autumn; "
                + "cool-weather crops (" + cool + ") grow all year in the Aestrin seas, and from autumn to spring in the others. " + any + " grow all year everywhere.";
        int rg = SiteRegion(_site);
        string band = rg == 2
            ? "warm-weather crops (" + warm + ") are in season from spring to autumn, coffee only from late spring to early autumn, and cool-weather crops (" + cool + ") all year."
            : "warm-weather crops (" + warm + ", and coffee) are in season all year, and cool-weather crops (" + cool + ") from autumn to spring: not in the summer.";
        return "Every crop has a planting season, shown with each plot and seed together with today's date on the Climate mod's calendar. "
            + "Plant within it and the harvest is " + full + " crates instead of " + _yield.Value + ". Plant out of season and it is only "
            + off + (off == 1 ? " crate" : " crates") + ". A rotation paid ahead is judged by the day it is planted. "
            + _site.name + " lies in the " + RegionName(rg) + " seas: " + band + " " + any + " are in season all year everywhere. " +
            "Timber has its season too, but a timber plot gives its one bundle whenever it is tended.";
    }

    private string NoSeasonWords(string t)                                                    // what the book/manual says when there's no calendar to say it on
    {
        if (t == null || ClimateOn) return t;
        // The longer phrase must go first: it begins with the shorter one, and removing the
        // shorter first would leave " it was planted in" behind.
        return t.Replace(", more or fewer by the season it was planted in", "")
                .Replace(", more or fewer by the season", "");
    }

    /// <summary>
    /// Only rewrites blurbs when ClimateOn is false. Matching is by fixed sentence openings and
    /// fragments, so blurb text that changes wording will pass through unchanged.
    /// </summary>
    private string BlurbSaid(string b)                                                        // a blurb's sentence on the season its crops are planted in
    {
        if (b == null || ClimateOn) return b;
        if (b.StartsWith("Mind the seasons")) return "There are no seasons to mind here: a crop does as well whenever it is planted. My book shows the day.";
        if (b.Contains("Tend them in season and the harvest is bigger"))
            return "The orange orchards keep their trees. They bear as well whenever they are tended.";
        return b.Replace("Ten crates a season", "Ten crates every " + Mathf.Max(1, 23) + " days");
    }

    /// <summary>
    /// The plot's stored season mark (1, -1 or 0), its fertiliser and its size multiplier decide
    /// the crates.
    /// </summary>
    private int Yield(int plot) { PlotState s = _plots[plot]; return YieldOf(s.crop, s.season, s.fert, Mult(plot)); }
    private int YieldOf(int line, int season, int fert, int mult)                          // one plot's crates - a line's fixed count if it has one
    {
        // A positive fixedCrates ignores season, fertiliser and size alike.
        if (line >= 0 && line < Lines.Length && Lines[line].fixedCrates > 0) return Lines[line].fixedCrates;
        return YieldFor(season, fert, mult);
    }
    /// <summary>
    /// A line's own days override the configured grow time, and the result is never below 1.
    /// </summary>
    private int GrowDaysOf(int line) { return Mathf.Max(1, line >= 0 && line < Lines.Length && Lines[line].days > 0 ? Lines[line].days : _growDays.Value); }
    private static string Unit(int line, int n)                                               // the line's own unit, else crates
    {
        string u = line >= 0 && line < Lines.Length && !string.IsNullOrEmpty(Lines[line].unit) ? Lines[line].unit : "crate";
        // Plurals only append "s" to the unit.
        return n == 1 ? u : u + "s";
    }
    private int YieldFor(int season, int fert, int mult)
    {
        // Season 1 adds the bonus, -1 subtracts the penalty and 0 changes nothing. The base is
        // floored at 1 before scaling.
        int ok = Mathf.Max(1, _yield.Value + fert + (season > 0 ? _seasonBonus.Value : season < 0 ? -_seasonPenalty.Value : 0));
        // The base is scaled by half the multiplier, rounded up. For example, base 11 with mult 1
        // gives ceil(5.5) = 6, and with mult 2 it gives 11.
        return Mathf.Max(1, Mathf.CeilToInt(ok * Mathf.Max(1, mult) / 2f));
    }
    /// <summary>
    /// Out-of-range plots and sizes of 0 or 1 all count as multiplier 1, and PlotPrice scales the
    /// field price by the same value.
    /// </summary>
    private int Mult(int plot) { return plot < 0 || plot >= Plots.Length || Plots[plot].size <= 1 ? 1 : Plots[plot].size; }
    private int PlotPrice(int plot) { return _fieldPrice.Value * Mult(plot); }

    /// <summary>
    /// Gives the same 1 / -1 marks that YieldFor and the save format read; 0 in PlotState.season
    /// means no mark.
    /// </summary>
    private static int SeasonMark(bool inSeason) { return inSeason ? 1 : -1; }

    /// <summary>
    /// Every plot gets a fresh PlotState with its default crop, and every seed count goes to zero,
    /// on every site.
    /// </summary>
    private void ResetFarm()
    {
        foreach (FarmSite s in _sites) OnSite(s, () =>
        {
            for (int i = 0; i < _plots.Length; i++)
            {
                _plots[i] = new PlotState();
                _plots[i].crop = Plots[i].crop;        // each plot back to its default crop
            }
            for (int k = 0; k < _seeds.Length; k++) _seeds[k] = 0;
        });
    }

    /// <summary>
    /// Special plots take ownership from their house or church flag; an Ab plot also counts if its
    /// own flag is set. A garden site takes ownership from its house, or from GrcOwned on the
    /// _grcFarm site, and other plots use their own flag.
    /// </summary>
    private bool PlotOwned(int i)
    {
        return IsAbPlot(i) ? AbChurchOwned || _plots[i].owned
            : IsVine(i) ? Owned
            : IsFeyGarden(i) ? FeyHouseOwned
            : IsKiciaGarden(i) ? KiciaHouseOwned
            : IsLfGrove(i) ? LfHouseOwned
            : IsChGarden(i) ? ChHouseOwned
            : _site.garden ? (_site != _grcFarm ? HouseOwned : GrcOwned)
            : _plots[i].owned;
    }

    private int Day => GameState.day;
    /// <summary>
    /// Format: "v1;s" and comma-separated seed counts, then one ";p" row per plot: index, owned,
    /// crop, planted, queued, fert, payments, season code. Payments are "day:crates:crop" joined by
    /// "/", so they stay inside one comma field.
    /// </summary>
    private string FarmSave()
    {
        var sb = new StringBuilder("v1;s");
        for (int s = 0; s < _seeds.Length; s++) sb.Append(s == 0 ? "" : ",").Append(_seeds[s]);
        for (int i = 0; i < _plots.Length; i++)
        {
            PlotState p = _plots[i];
            sb.Append(";p").Append(i).Append(',').Append(p.owned ? 1 : 0).Append(',').Append(p.crop).Append(',').Append(p.planted).Append(',').Append(p.queued).Append(',').Append(p.fert).Append(',');
            for (int k = 0; k < p.day.Count; k++) sb.Append(k == 0 ? "" : "/").Append(p.day[k]).Append(':').Append(p.crates[k]).Append(':').Append(p.CropAt(k));   // each payment's crop
            // The season code is 1 for in season, 0 for out and 2 for no mark; FarmLoad reads
            // anything but "1" or "0" back as 0.
            sb.Append(',').Append(p.season > 0 ? 1 : p.season < 0 ? 0 : 2);
        }
        return sb.ToString();
    }
    /// <summary>
    /// Rows are applied by their own index, so missing rows leave those plots as they were. Each
    /// part is parsed in its own try, so a bad row is skipped without losing the rest.
    /// </summary>
    private void FarmLoad(string s)
    {
        // Blobs without the "v1" prefix are ignored entirely; the "v1" part itself matches neither
        // "s" nor "p" and falls through.
        if (string.IsNullOrEmpty(s) || !s.StartsWith("v1")) return;
        int rows = 0;
        foreach (string part in s.Split(';'))
            try
            {
                if (part.StartsWith("s"))
                {
                    string[] seed = part.Substring(1).Split(',');
                    for (int i = 0; i < seed.Length && i < _seeds.Length; i++) _seeds[i] = int.Parse(seed[i]);
                    continue;
                }
                if (!part.StartsWith("p")) continue;
                string[] f = part.Substring(1).Split(',');
                int at = int.Parse(f[0]);
                if (at < 0 || at >= _plots.Length) continue;
                PlotState p = new PlotState { owned = f[1] == "1", crop = int.Parse(f[2]), planted = int.Parse(f[3]), queued = int.Parse(f[4]), fert = int.Parse(f[5]) };
                // A crop out of range is reset to the plot's default, and so is any crop on a tree
                // plot or a plot with a stuck crop.
                if (p.crop < 0 || p.crop >= Lines.Length || ((Plots[at].tree || Plots[at].stuck != null) && p.crop != Plots[at].crop)) p.crop = Plots[at].crop;
                if (f.Length > 6 && f[6].Length > 0) foreach (string pay in f[6].Split('/'))
                {
                    string[] x = pay.Split(':');
                    // Payments with only two fields take the plot's crop, and a payment crop out
                    // of range also falls back to it.
                    if (x.Length >= 2) { p.day.Add(int.Parse(x[0])); p.crates.Add(int.Parse(x[1])); int pc = x.Length >= 3 ? int.Parse(x[2]) : p.crop; p.cropOf.Add(pc >= 0 && pc < Lines.Length ? pc : p.crop); }
                }
                p.season = f.Length > 7 ? f[7] == "1" ? 1 : f[7] == "0" ? -1 : 0 : 0;
                // Ownership is ORed with the current state, so loading never takes away a plot
                // already owned.
                p.owned |= _plots[at].owned;
                _plots[at] = p;
                rows++;
            }
            catch (Exception) { }
        Logger.LogInfo("CalvoTix: the " + _site.name + " farm read from the save's notes - " + rows + " plot(s), " + Owners() + ".");
        RebuildChangedFields();
    }
    private string Owners() { int o = 0; for (int i = 0; i < Plots.Length; i++) if (PlotOwned(i)) o++; return o + " owned"; }

    private void FarmPack()
    {
        if (_estateSave == null || _saffronFarm == null) return;
        int bits = 0;
        // Each of the 15 saffron plots sets one bit, so the mask is at most 0x7FFF. A float holds
        // that exactly, and FarmUnpack rounds it back.
        for (int i = 0; i < 15; i++) if (_saffronFarm.state[i].owned) bits |= 1 << i;
        _estateSave.extraValue = bits;
        _estateSave.extraValue1 = 0f;
        _estateSave.extraValue2 = 0f;
    }
    private void FarmUnpack(float a0, float b0, float c0)
    {
        // The mask keeps only the 15 plot bits. Set bits mark plots owned; clear bits leave a plot
        // as it is.
        int bits = Mathf.RoundToInt(a0) & 0x7FFF;
        for (int i = 0; i < 15; i++) if ((bits & (1 << i)) != 0) _saffronFarm.state[i].owned = true;
    }

    private static void BeforeSaveNotes()
    {
    }

    private static void AfterSaveNotes()
    {
        if (Instance == null || GameState.modData == null) return;
        foreach (FarmSite s in Instance._sites)
            try
            {
                string blob = null;
                Instance.OnSite(s, () => blob = Instance.FarmSave());
                // A site whose save throws is logged and skipped, so the other sites are still
                // written.
                GameState.modData[s.key] = blob;
            }
            catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: writing the " + s.name + " farm into the save - " + e.Message); }
        // The old keys are dropped after the current blobs are written.
        GameState.modData.Remove(OasisOldKey);
        GameState.modData.Remove(GrcOldGardenKey);
    }

    private static void AfterLoadNotes()
    {
        GrcLoadEpoch++;
        // These two steps run before the Instance check, so they happen on every load.
        IslandLoad.Loaded();
        if (Instance == null || GameState.modData == null) return;
        foreach (FarmSite s in Instance._sites)
            try
            {
                // A site with no key in modData keeps its current state.
                string blob; if (GameState.modData.TryGetValue(s.key, out blob)) Instance.OnSite(s, () => Instance.FarmLoad(blob));
            }
            catch (Exception e) { Instance.Logger.LogWarning("CalvoTix: reading the " + s.name + " farm from the save - " + e.Message); }
        try
        {
            string was = Instance.GrcOldGarden();
            if (was != null) Instance.Logger.LogInfo("Sailwind Farming: the Gold Rock City garden is three plots now (0.35.4) - " + was + ".");
        }
        catch (Exception e) { Instance.Logger.LogWarning("Sailwind Farming: reading the Gold Rock City garden's old boxes - " + e.Message); }
    }

    /// <summary>
    /// The first call in a session also logs, for goods 1 to 64, the item index each maps to and
    /// marks empty places. Lines that already have a crate, or have no crateName, are skipped.
    /// </summary>
    private void ResolveCrates()         // each line's crate, found among the game's items by name
    {
        GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
        if (dir == null) return;
        // the first pass lists the game's goods (good number, item number, and the empty places), once per session
        if (!_saidPlainCrate)
        {
            _saidPlainCrate = true;
            FoodCrate();
            try
            {
                StringBuilder sb = new StringBuilder();
                List<int> empty = new List<int>();
                for (int good = 1; good <= 64; good++)
                {
                    int item = PrefabsDirectory.GoodToItemIndex(good);
                    GameObject o = item >= 0 && item < dir.Length ? dir[item] : null;
                    if (o == null) { empty.Add(good); sb.Append(" [" + good + "=" + item + " EMPTY]"); continue; }
                    sb.Append(" [" + good + "=" + item + " '" + o.name + "'" + (o.GetComponent<Good>() == null ? " no-Good" : "") + "]");
                }
                Logger.LogInfo("CalvoTix: the game's goods (good = item):" + sb + " - " + (empty.Count == 0 ? "no empty place." : empty.Count + " empty place(s): " + string.Join(", ", empty.ConvertAll<string>(x => x.ToString()).ToArray()) + ".") + " The item table has " + dir.Length + " places.");
            }
            catch (Exception e) { Logger.LogWarning("CalvoTix: listing the game's goods - " + e.Message); }
        }
        for (int i = 0; i < Lines.Length; i++)
        {
            if (Lines[i].crate >= 0 || string.IsNullOrEmpty(Lines[i].crateName)) continue;
            int hit = -1, item = -1;
            // A name match counts when crateName appears anywhere in the item's name, ignoring
            // case. Only the first crate-like or Good match is kept, and only the first plain
            // ShipItem match.
            for (int o = 0; o < dir.Length && o < 32000; o++)
            {
                GameObject e = dir[o];
                if (e == null) continue;
                if (e.name.IndexOf(Lines[i].crateName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (e.GetComponent<ShipItemCrate>() != null || e.GetComponent<Good>() != null) { if (hit < 0) hit = o; }
                else if (e.GetComponent<ShipItem>() != null && item < 0) item = o;
            }
            // A real crate or good is used directly. A matching single item becomes a plain crate
            // of 12 of it, and no match at all leaves a plain crate with no item.
            if (hit >= 0) { Lines[i].crate = hit; Lines[i].single = -1; }
            else if (item >= 0) { Lines[i].crate = PlainCrate; Lines[i].single = item; Lines[i].amount = 12; }
            else { Lines[i].crate = PlainCrate; Lines[i].single = -1; }
            Logger.LogInfo("CalvoTix: " + Lines[i].name + " come as " + (hit >= 0 ? "the game's '" + dir[hit].name + "' (item " + hit + ")" : item >= 0 ? "a plain crate of a dozen '" + dir[item].name + "' (item " + item + ")" : "a plain crate (no item named '" + Lines[i].crateName + "' found)") + ".");
        }
    }

    // lays out a farm site on its frame and terrain
    private void Farm(FarmSite site, Transform frame, Terrain terr, Shader sh, Material timber, Material boards)
    {
        // Crates are resolved before the yard is built, and frame and terrain are stored on the
        // site before FarmYard runs.
        ResolveCrates();
        site.frame = frame;
        site.terr = terr;
        OnSite(site, () => FarmYard(site, frame, terr, sh, timber, boards));
    }
}
}
