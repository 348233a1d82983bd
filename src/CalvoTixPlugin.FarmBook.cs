/*
 * builds a second book out of the game's trading book and drives it: BuildBook clones the trading
 * book's pages once, strips every script from the copy and rewires the list, action, arrow and
 * close buttons to the plugin's own handlers. OpenBook and CloseBook toggle the cloned holder
 * along with the cursor and player control, and BookTick keeps an open book refreshed. Every click
 * goes through OnSite for the book's current site and then refills the book. The shared state is
 * _bListPage, the page shown, and _bSel, the selected entry as an index into Entries(), which
 * BookPages turns into pages of rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using TamarackIsland;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
#region book
        // the farm book: a copy of the trading book's pages with the game's scripts stripped and
        // the book's own buttons wired in; made once, and not tried again once it failed
        private bool BuildBook()
        {
            // later calls return at once: the holder is the cached result, and _bookBroken stops a
            // failed build from being tried again on every open.
            if (_bookHolder != null) return true;
            if (_bookBroken) return false;
            try
            {
                var eco = EconomyUI.instance;
                // a missing trading book is not marked broken, so the next open tries again once
                // it loads.
                if (eco == null)
                {
                    Logger.LogWarning("CalvoTix: the game's trading book is not loaded - the farm book cannot open.");
                    return false;
                }
                var tr = Traverse.Create(eco);
                var ui = tr.Field("ui").GetValue<GameObject>();
                if (ui == null)
                {
                    Logger.LogWarning("CalvoTix: the trading book has no pages object.");
                    // a trading book without its pages object is treated as a lasting failure,
                    // unlike the missing instance above.
                    _bookBroken = true;
                    return false;
                }
                _bMats = tr.Field("buttonMaterials").GetValue<Material[]>();
                var goods = tr.Field("goodsListButtons").GetValue<EconomyUIButton[]>();
                var goodName = tr.Field("textGoodName").GetValue<TextMesh>();
                var islandNames = tr.Field("textIslandNames").GetValue<TextMesh>();
                var pageNumber = tr.Field("textPageNumber").GetValue<TextMesh>();
                var currency = tr.Field("textCurrency").GetValue<TextMesh>();
                var buy = tr.Field("buyButton").GetValue<EconomyUIButton>();
                var sell = tr.Field("sellButton").GetValue<EconomyUIButton>();
                var receipt = tr.Field("requestReceiptButton").GetValue<EconomyUIButton>();
                var highlight = tr.Field("islandHighlightBar").GetValue<Transform>();
                EconomyUIButton left = null, right = null, close = null;
                // the page arrows and close button are not held in fields read here, so they are
                // found by the text form of each button's buttonFunction; a null function becomes
                // an empty string and matches none, and if two buttons share a function the last
                // one found wins.
                foreach (var eb in ui.GetComponentsInChildren<EconomyUIButton>(true))
                {
                    object fn = Traverse.Create(eb).Field("buttonFunction").GetValue();
                    string f = fn != null ? fn.ToString() : "";
                    if (f == "pageLeft") left = eb;
                    else if (f == "pageRight") right = eb;
                    else if (f == "closeUI") close = eb;
                }

                // the holder starts inactive so the copy stays hidden until OpenBook; with an
                // identity local transform under the trading book's own parent, the cloned pages
                // land exactly where the original pages sit.
                _bookHolder = new GameObject("Saffron farm book");
                _bookHolder.SetActive(false);
                _bookHolder.transform.SetParent(ui.transform.parent, false);
                _bookHolder.transform.localPosition = Vector3.zero;
                _bookHolder.transform.localRotation = Quaternion.identity;
                _bookHolder.transform.localScale = Vector3.one;
                var pages = Instantiate(ui, _bookHolder.transform, false);
                pages.name = "pages";
                var map = new Dictionary<Transform, Transform>();
                // the copy lambda below looks up original transforms in this map and takes the
                // values as their copies, so every later lookup depends on Pair filling it.
                Pair(ui.transform, pages.transform, map);
                var pointers = new HashSet<GameObject>();
                // the pointer buttons are gathered before the scripts go, since once
                // GoPointerButton components are destroyed they can no longer be found by type;
                // the set is used at the end to hide those not reused.
                foreach (var gp in pages.GetComponentsInChildren<GoPointerButton>(true)) pointers.Add(gp.gameObject);
                // three passes, each swallowing failures: a component that cannot be destroyed yet
                // is skipped and tried again in a later pass after others are gone; the null check
                // passes over components already destroyed.
                for (int pass = 0; pass < 3; pass++)
                    foreach (var mb in pages.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb != null) { try { DestroyImmediate(mb); } catch (Exception) { } }
                // the copy keeps the original's active state, so it is forced on and visibility
                // then rests on the holder alone.
                pages.SetActive(true);
                // the copy of a part of the trading book
                Func<Component, Transform> copy = c => c != null && map.ContainsKey(c.transform) ? map[c.transform] : null;

                // keep gathers the texts that stay visible and used the objects turned into book
                // buttons; BookButton fills both, and the hiding pass at the end spares whatever
                // is in them.
                var keep = new HashSet<TextMesh>();
                var used = new HashSet<GameObject>();
                _bList.Clear();
                if (goods != null)
                    foreach (var g in goods)
                    {
                        var bb = BookButton(copy(g), copy(Traverse.Create(g).Field("text").GetValue<TextMesh>()), keep, used);
                        if (bb == null) continue;
                        // the slot is copied into a local so each click closure keeps its own
                        // number; a goods button that BookButton rejects takes no slot, so slots
                        // count only the buttons built.
                        int idx = _bList.Count;
                        bb.btn.click = () => BookPick(idx);
                        _bList.Add(bb);
                    }

                Transform buyT = copy(buy), sellT = copy(sell), receiptT = copy(receipt), infoT = copy(islandNames);
                // three extra copies of the buy button become action slots 0, 4 and 5, alongside
                // buy, sell and receipt in slots 1 to 3.
                GameObject extra0 = buyT != null ? Instantiate(buyT.gameObject, buyT.parent, false) : null;
                GameObject extra4 = buyT != null ? Instantiate(buyT.gameObject, buyT.parent, false) : null;
                GameObject extra5 = buyT != null ? Instantiate(buyT.gameObject, buyT.parent, false) : null;
                if (buyT != null && sellT != null && receiptT != null)
                {
                    // step is the spacing from buy to sell, and slot 0 goes one step before buy:
                    // with buy at x 0 and sell at x 2, slot 0 lands at x -2.
                    Vector3 step = sellT.localPosition - buyT.localPosition;
                    extra0.transform.localPosition = buyT.localPosition - step;
                    var mf = buyT.GetComponent<MeshFilter>();
                    // the button width is its mesh bounds times its local x scale, or 3 when there
                    // is no mesh.
                    float width = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds.size.x * buyT.localScale.x : 3f;
                    // side is the sign of the facts text's x, taken in the buttons' parent space,
                    // against the receipt button's x, so slots 4 and 5 go toward the facts text;
                    // with no facts text they go to the left.
                    float side = infoT != null ? Mathf.Sign(buyT.parent.InverseTransformPoint(infoT.position).x - receiptT.localPosition.x) : -1f;
                    // the offset is 1.06 widths, a gap of 6% of a button: a width of 2 puts slot 4
                    // 2.12 to the side of receipt, and slot 5 the same distance from sell.
                    extra4.transform.localPosition = receiptT.localPosition + new Vector3(side * width * 1.06f, 0f, 0f);
                    extra5.transform.localPosition = sellT.localPosition + new Vector3(side * width * 1.06f, 0f, 0f);
                }
                // the extra copies have no label field to map, so their label is the first text
                // under the copy.
                _bAct[0] = BookButton(extra0 != null ? extra0.transform : null, extra0 != null ? FirstText(extra0) : null, keep, used);
                _bAct[1] = BookButton(buyT, copy(Traverse.Create(buy).Field("text").GetValue<TextMesh>()), keep, used);
                _bAct[2] = BookButton(sellT, copy(Traverse.Create(sell).Field("text").GetValue<TextMesh>()), keep, used);
                _bAct[3] = BookButton(receiptT, copy(Traverse.Create(receipt).Field("text").GetValue<TextMesh>()), keep, used);
                _bAct[4] = BookButton(extra4 != null ? extra4.transform : null, extra4 != null ? FirstText(extra4) : null, keep, used);
                _bAct[5] = BookButton(extra5 != null ? extra5.transform : null, extra5 != null ? FirstText(extra5) : null, keep, used);
                var onMat = _bAct[1] != null ? _bAct[1].on : null; // every action button looks like the buy button
                for (int i = 0; i < _bAct.Length; i++)
                {
                    if (_bAct[i] == null) continue;
                    int k = i;
                    _bAct[i].btn.click = () => BookAct(k);
                    // giving every slot the buy button's material makes the enabled look match
                    // across all six.
                    if (onMat != null) _bAct[i].on = onMat;
                }

                // arrows and close pass no label, so BookButton falls back to any text under them;
                // they stay visible through used and keep.
                var back = BookButton(copy(left), null, keep, used);
                var next = BookButton(copy(right), null, keep, used);
                var shut = BookButton(copy(close), null, keep, used);
                if (back != null) back.btn.click = () => BookTurn(-1);
                if (next != null) next.btn.click = () => BookTurn(1);
                if (shut != null) shut.btn.click = CloseBook;
                if (shut != null)
                {
                    // the close button's path under the holder and its own and parent names are
                    // stored in the _ob fields.
                    _obCloseAt = ObPath(shut.go.transform, _bookHolder.transform);
                    _obCloseName = shut.go.name;
                    _obCloseParent = shut.go.transform.parent != null ? shut.go.transform.parent.name : "";
                }

                _bTitle = Tm(copy(goodName));
                _bInfo = Tm(infoT);
                _bPage = Tm(copy(pageNumber));
                _bGold = Tm(copy(currency));
                // these four texts go into keep so the hiding pass below leaves them visible.
                foreach (var tm in new[] { _bTitle, _bInfo, _bPage, _bGold })
                    if (tm != null) keep.Add(tm);
                if (_bInfo != null) // the facts read from the left
                {
                    var anchor = _bInfo.anchor;
                    // a right anchor becomes the matching left one at the same height; centre and
                    // left anchors are left as they are.
                    if (anchor == TextAnchor.UpperRight) _bInfo.anchor = TextAnchor.UpperLeft;
                    else if (anchor == TextAnchor.MiddleRight) _bInfo.anchor = TextAnchor.MiddleLeft;
                    else if (anchor == TextAnchor.LowerRight) _bInfo.anchor = TextAnchor.LowerLeft;
                    _bInfo.alignment = TextAlignment.Left;
                }

                int hiddenTexts = 0, hiddenButtons = 0;
                // texts that are not kept are hidden by turning off their renderer, not destroyed,
                // and only those that were showing are counted for the log.
                foreach (var tm in pages.GetComponentsInChildren<TextMesh>(true))
                {
                    if (keep.Contains(tm)) continue;
                    var mr = tm.GetComponent<MeshRenderer>();
                    if (mr != null && mr.enabled) { mr.enabled = false; hiddenTexts++; }
                }
                // cloned pointer buttons that did not become book buttons are deactivated.
                foreach (var go in pointers)
                    if (go != null && !used.Contains(go)) { go.SetActive(false); hiddenButtons++; }
                var bar = copy(highlight);
                if (bar != null) bar.gameObject.SetActive(false);

                Logger.LogInfo("CalvoTix: the farm book made from a copy of the trading book under '" +
                    (ui.transform.parent != null ? ui.transform.parent.name : "?") + "' - " +
                    _bList.Count + " list buttons, " + Count(_bAct) + " action buttons, page arrows " +
                    (back != null && next != null) + ", close " + (shut != null) + "; " +
                    hiddenTexts + " of its texts and " + hiddenButtons + " of its other buttons hidden; facts text anchor " +
                    (_bInfo != null ? _bInfo.anchor.ToString() : "none") + " at " +
                    (infoT != null ? infoT.localPosition.ToString("F2") : "?") + ", buttons buy " +
                    (buyT != null ? buyT.localPosition.ToString("F2") : "?") + " sell " +
                    (sellT != null ? sellT.localPosition.ToString("F2") : "?") + " receipt " +
                    (receiptT != null ? receiptT.localPosition.ToString("F2") : "?") + ".");
                return true;
            }
            catch (Exception ex)
            {
                // a half-built holder is destroyed and the book marked broken, so no later open
                // tries again.
                Logger.LogWarning("CalvoTix: the farm book could not be made from the trading book - " + ex.Message + "\n" + ex.StackTrace);
                if (_bookHolder != null) { Destroy(_bookHolder); _bookHolder = null; }
                _bookBroken = true;
                return false;
            }
        }

        /// <summary>
        /// counts the non-null slots, for the log only.
        /// </summary>
        private static int Count(BookBtn[] bs)
        {
            int n = 0;
            foreach (var b in bs) if (b != null) n++;
            return n;
        }

        private static TextMesh Tm(Transform t) { return t != null ? t.GetComponent<TextMesh>() : null; }

        /// <summary>
        /// searches inactive children too and takes the first text found.
        /// </summary>
        private static Transform FirstText(GameObject g)
        {
            var tm = g.GetComponentInChildren<TextMesh>(true);
            return tm != null ? tm.transform : null;
        }

        // a copied button made the book's own: its renderer, material, label and click
        private BookBtn BookButton(Transform t, Transform text, HashSet<TextMesh> keep, HashSet<GameObject> used)
        {
            if (t == null) return null;
            var r = t.GetComponent<Renderer>();
            if (r == null) return null;
            var b = new BookBtn { go = t.gameObject, r = r, on = r.sharedMaterial, text = text != null ? text.GetComponent<TextMesh>() : null };
            // with no given label, or one without a TextMesh, the first text under the button is
            // used.
            if (b.text == null) b.text = t.GetComponentInChildren<TextMesh>(true);
            if (b.text != null) b.tc = b.text.color;
            b.btn = t.gameObject.AddComponent<OutpostButton>();
            b.btn.description = "";
            if (b.text != null) keep.Add(b.text);
            used.Add(t.gameObject);
            return b;
        }

        /// <summary>
        /// a book opened without a site falls back to _saffronFarm.
        /// </summary>
        private FarmSite BookSite { get { return _bookSite ?? _saffronFarm; } }

        /// <summary>
        /// the filter lives in _bookOnlyNext only for this one OpenBook call, and the finally
        /// clears it even if opening throws.
        /// </summary>
        private void OpenBookOnly(FarmSite site, Func<int, bool> only)
        {
            _bookOnlyNext = only;
            try { OpenBook(site); }
            finally { _bookOnlyNext = null; }
        }

        private void OpenBook(FarmSite site)
        {
            // opening while open closes the book, so the same key toggles it.
            if (_bookOpen) { CloseBook(); return; }
            if (EconomyUI.instance != null && EconomyUI.instance.uiActive) return; // the trader has it
            if (!BuildBook()) { Note("The farm book could not be opened (see the log)."); return; }
            if (!ObCloseOther()) // the victualling harbour's shell screen is up
            { Note("Close the Victualling Book first, then open the " +
                   (site != null && site == _plannerSite ? "Land Planner." : "farm book.")); return; }
            // a different site, compared by reference, starts over on page 0 with the first entry
            // selected.
            if (!ReferenceEquals(_bookSite, site)) { _bListPage = 0; _bSel = 0; }
            // a different filter delegate, or moving between filtered and unfiltered, also resets
            // page and selection.
            if (_bookOnly != _bookOnlyNext) { _bookOnly = _bookOnlyNext; _bListPage = 0; _bSel = 0; }
            _bookSite = site;
            _bookHolder.SetActive(true);
            MouseLook.ToggleMouseLookAndCursor(false);
            Refs.SetPlayerControl(false);
            _bookOpen = true;
            ObOpened();
            // the book is filled in the same call, so it never shows stale text from a last
            // opening.
            OnSite(BookSite, FillBook);
            try { UISoundPlayer.instance.PlayOpenSound(); } catch (Exception) { }
        }

        private void CloseBook() { CloseBookAs(true, true); }

        /// <summary>
        /// the flags let a caller leave the cursor or player control as they are; the _bookOpen
        /// check makes a repeated close do nothing.
        /// </summary>
        private void CloseBookAs(bool cursorBack, bool controlBack)
        {
            if (!_bookOpen) return;
            _bookOpen = false;
            if (_bookHolder != null) _bookHolder.SetActive(false);
            try { if (cursorBack) MouseLook.ToggleMouseLookAndCursor(true); if (controlBack) Refs.SetPlayerControl(true); }
            catch (Exception) { }
            try { UISoundPlayer.instance.PlayCloseSound(); } catch (Exception) { }
        }

        // refresh the open book; closes it when play stops
        private void BookTick()
        {
            if (!_bookOpen) return;
            // the book closes when play stops or its holder is gone, handing cursor and control
            // back.
            if (!GameState.playing || _bookHolder == null) { CloseBook(); return; }
            OnSite(BookSite, FillBook);
        }

        // list pages of one `_bList` of rows each: the planner and the chooser run straight
        // through, otherwise the guides lead on a page of their own
        private List<List<int>> BookPages(List<Entry> es)
        {
            // a page holds as many rows as there are list buttons, at least 1 so an empty list
            // still pages.
            int per = Mathf.Max(1, _bList.Count);
            var pages = new List<List<int>>();
            var def = new List<int>();
            var hat = new List<int>();
            if (IsPlanner || IsChooser)
            {
                for (int i = 0; i < es.Count; i++)
                { hat.Add(i); if (hat.Count == per) { pages.Add(hat); hat = new List<int>(); } }
                if (hat.Count > 0 || pages.Count == 0) pages.Add(hat);
                return pages;
            }
            for (int i = 0; i < es.Count; i++)
                if (es[i].kind == EntryKind.Guide && def.Count < per) def.Add(i); // the guides lead
            pages.Add(def);
            // the other entries follow in order: with 3 rows and entries guide, plot, plot, guide,
            // plot, the pages are [0, 3] and [1, 2, 4].
            for (int i = 0; i < es.Count; i++)
                if (es[i].kind != EntryKind.Guide)
                { hat.Add(i); if (hat.Count == per) { pages.Add(hat); hat = new List<int>(); } }
            if (hat.Count > 0) pages.Add(hat);
            return pages;
        }

        private void BookPick(int slot) { OnSite(BookSite, () => BookPickHere(slot)); }

        private void BookPickHere(int slot)
        {
            var pages = BookPages(Entries());
            // a slot past the rows of the page shown, as on a part-filled last page, is ignored.
            if (_bListPage >= pages.Count || slot >= pages[_bListPage].Count) return;
            // the selection stores the entry's index in Entries(), not the slot.
            _bSel = pages[_bListPage][slot];
            try { UISoundPlayer.instance.PlayUISound(UISounds.sell, 0.5f, 1f); } catch (Exception) { }
            FillBook();
        }

        private void BookTurn(int d) { OnSite(BookSite, () => BookTurnHere(d)); }

        private void BookTurnHere(int d)
        {
            var pages = BookPages(Entries());
            int before = _bListPage;
            // BookPages always returns at least one page, so the upper bound is never below 0; a
            // turn past either end leaves the page unchanged.
            _bListPage = Mathf.Clamp(_bListPage + d, 0, pages.Count - 1);
            if (_bListPage != before)
            {
                try { UISoundPlayer.instance.PlayParchmentSound(); } catch (Exception) { }
                // when the new page has rows and the selection is not among them, its first row is
                // selected.
                if (pages[_bListPage].Count > 0 && !pages[_bListPage].Contains(_bSel))
                    _bSel = pages[_bListPage][0];
            }
            FillBook();
        }

        private void BookAct(int k) { OnSite(BookSite, () => BookActHere(k)); }

        private void BookActHere(int k)
        {
            var es = Entries();
            // a selection outside the current entries does nothing.
            if (_bSel < 0 || _bSel >= es.Count) return;
            var e = es[_bSel];
            if (IsChooser) { ChooserAct(e, k); return; }
            if (IsPlanner) return; // one page: no buttons
            if (e.kind == EntryKind.Plot)
            {
                // slots map in order to buy, plant, fertilize, claim, change crop and claim with
                // true.
                int p = e.index;
                if (k == 0) BuyPlot(p);
                else if (k == 1) Plant(p);
                else if (k == 2) Fertilize(p);
                else if (k == 3) Claim(p, false);
                else if (k == 4) ChangeCrop(p);
                else if (k == 5) Claim(p, true);
            }
            else if (e.kind == EntryKind.Seed && IsCatalogue)
            {
                if (k == 0) CatalogueBuy(e.index);
            }
            else if (e.kind == EntryKind.Seed && Native(e.index)) // a native crop: a button per open field
            {
                // for a native crop slot k sows the k-th open field, and a slot past the open
                // fields does nothing.
                var open = EmptyFields();
                if (k < open.Count) SowNative(open[k], e.index);
            }
            FillBook();
        }

        private List<int> EmptyFields() // native fields with nothing planted, in order
        {
            var open = new List<int>();
            // the count is capped at the number of action slots, so every field listed has a
            // button.
            for (int i = 0; i < Plots.Length && open.Count < (_bAct != null ? _bAct.Length : 5); i++)
                if (!Plots[i].tree && Plots[i].stuck == null && !IsVine(i) && !OnBushes(i) && PlotOwned(i) && _plots[i].planted < 0)
                    open.Add(i);
            return open;
        }

        private void SowNative(int plot, int line)
        {
            if (!Native(line) || !PlotOwned(plot) || Plots[plot].tree || Plots[plot].stuck != null) return;
            var ps = _plots[plot];
            if (ps.planted >= 0) { Note("A crop is growing there. Change it after the harvest."); return; }
            int was = ps.pick;
            // the field's pick is set to -1 when the chosen line is already its crop, otherwise to
            // the line.
            ps.pick = line == ps.crop ? -1 : line;
            int planted = ps.planted;
            Plant(plot);
            // if Plant left planted unchanged and still below 0, the earlier pick is restored, so
            // a sow that did not take leaves the field as it was.
            if (ps.planted == planted && ps.planted < 0) ps.pick = was; // not enough for it: tidy up
        }

        // the book's six action spaces: a label on a usable or greyed button, or hidden
        private void SetBtn(int k, string text, bool enabled)
        {
            var b = _bAct[k];
            if (b == null) return;
            // a null label hides the slot; the activeSelf checks here and below avoid writing
            // values already set.
            if (text == null) { if (b.go.activeSelf) b.go.SetActive(false); return; }
            if (!b.go.activeSelf) b.go.SetActive(true);
            if (b.text != null && b.text.text != text) b.text.text = text;
            var m = enabled ? b.on : OffMat();
            if (m != null && b.r.sharedMaterial != m) b.r.sharedMaterial = m;
            if (b.text != null)
            {
                var col = b.tc;
                // the alpha is scaled from the first colour tc, not the current one, so repeated
                // calls do not compound: alpha 1 becomes 0.45 each time.
                if (!enabled) col.a *= 0.45f; // the grey button carries a dim line
                if (b.text.color != col) b.text.color = col;
            }
            // a disabled button is both marked off and made unclickable.
            b.btn.off = !enabled; b.btn.unclickable = !enabled;
        }

        // the grey for a button that cannot be used, read off the trading book's materials and
        // logged so a wrong one is plain
        private Material OffMat()
        {
            // the grey is cached after the first success; a null result is not cached, so later
            // calls look again.
            if (_offMat != null) return _offMat;
            // the first list button's own material is the fallback when BMat(1) gives none.
            var m = BMat(1) ?? (_bList.Count > 0 ? _bList[0].on : null); // the game's grey, if it has one
            if (m == null) return null;
            _offMat = m;
            Logger.LogInfo("CalvoTix: the farm book greys its buttons with '" + m.name +
                "' (the trader's materials: " + MatNames() + ").");
            return _offMat;
        }

        private string MatNames()
        {
            if (_bMats == null) return "none";
            var s = new StringBuilder();
            for (int i = 0; i < _bMats.Length; i++) s.Append(i == 0 ? "" : ", ").Append(i)
                .Append(' ').Append(_bMats[i] != null ? _bMats[i].name : "null");
            return s.ToString();
        }
#endregion

        // a crop's name as the book reads it (no field-size note)
        private static string Produce(int line)
        {
            // the name is lowercased and cut at its first " (", so Wheat (large) reads wheat; a
            // name starting with " (" is kept whole, since the index must be above 0.
            string n = Lines[line].name.ToLower();
            int open = n.IndexOf(" (");
            return open > 0 ? n.Substring(0, open) : n;
        }
    }
}
