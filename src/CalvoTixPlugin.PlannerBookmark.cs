/*
 * Adds a "Land Planner" bookmark to the game's Log book, opens the planner book from it while
 * keeping one book on screen at a time, and sets up the Fey Valley farm site with its buyable
 * house and barn. BuildPlannerLogTab clones the 'mission history' bookmark and measures the
 * bookmark band with LtRest, LtHalf and LtAxis. It places a narrowed copy beyond that bookmark,
 * and the copy's click runs PlannerTabClick. That click clears the way through ObMakeWay before
 * OpenBook. ObOpened snapshots which other books are open so a later ObNewer can report one that
 * opened over ours, and ObCloseOther presses another book's own close button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The Land Planner bookmark: a copy of the Log book's 'mission
        // history' bookmark, placed along the bookmark band between
        // 'mission history' and 'Loan', narrowed to fit.
        bool BuildPlannerLogTab()
        {
            // A fixed local point used only to measure the room left along the band: its distance
            // past 'mission history', less the 'current missions' half-width and a 0.006 margin,
            // becomes fpClear below.
            var pos = new Vector3(-0.34f, -0.012f, 0.075f);
            var mgr = MissionListUI.instance;
            if (mgr == null) return false;
            // logModeButtons is private, so it is read by name through Traverse; a null array
            // means no bookmark is built on this call.
            var logModes = Traverse.Create(mgr).Field<GPButtonLogMode[]>("logModeButtons").Value;
            if (logModes == null) return false;
            GPButtonLogMode logHistoryBookmark = null;
            GPButtonLogMode logActiveBookmark = null;
            foreach (var m in logModes)
            {
                if (m == null) continue;
                var mode = Traverse.Create(m).Field<MissionListMode>("mode").Value;
                // A mode's first button is kept unless one with the exact bookmark name turns up
                // later, which then wins.
                if (mode == MissionListMode.HistoryMissions)
                    if (logHistoryBookmark == null || m.name == "bookmark mission history") logHistoryBookmark = m;
                if (mode == MissionListMode.ActiveMissions)
                    if (logActiveBookmark == null || m.name == "bookmark current missions") logActiveBookmark = m;
            }
            // Both bookmarks are needed, because the step between them gives the band's direction
            // and spacing; on this failure _fpLogTries is set to 99.
            if (logHistoryBookmark == null || logActiveBookmark == null)
            { _fpLogTries = 99; Logger.LogWarning("Merchant Landholdings: the Log book's 'mission history' or 'current missions' bookmark not found - no Land Planner bookmark there."); return false; }
            var logTabParent = logHistoryBookmark.transform.parent;
            var fpExisting = logTabParent.Find("bookmark land planner");
            // Already built, found by name under the band's parent, so the existing bookmark is
            // reused and nothing is cloned twice.
            if (fpExisting != null) { _fpLogTab = fpExisting.gameObject; return true; }
            var restHist = LtRest(logHistoryBookmark);
            // The new bookmark continues the band past 'mission history', in the direction that
            // leads from 'current missions' to it.
            var fpWalkDir = restHist - LtRest(logActiveBookmark);
            // The band axis is the step's largest component, with ties going to x and then y.
            // Example: a step of (0.004, 0.001, -0.05) gives 2, the z axis.
            var fpStep = Mathf.Abs(fpWalkDir.x) >= Mathf.Abs(fpWalkDir.y) && Mathf.Abs(fpWalkDir.x) >= Mathf.Abs(fpWalkDir.z) ? 0 : Mathf.Abs(fpWalkDir.y) >= Mathf.Abs(fpWalkDir.z) ? 1 : 2; // the band's own direction
            // With fpSide, every distance below is written as fpSide times a coordinate
            // difference, so it grows outward from 'mission history'.
            var fpSide = Mathf.Sign(fpWalkDir[fpStep]); if (fpSide == 0) fpSide = 1f;
            var fpAHalf = LtHalf(logHistoryBookmark.transform, fpStep);
            var fpBHalf = LtHalf(logActiveBookmark.transform, fpStep);
            var fpStepLen = Mathf.Abs(fpWalkDir[fpStep]); // the game's own step
            // LtHalf gives 0 for a bookmark without a mesh, so this check catches unmeasurable
            // bookmarks as well as two bookmarks at the same rest point.
            if (fpAHalf <= 0f || fpBHalf <= 0f || fpStepLen <= 0f)
            { _fpLogTries = 99; Logger.LogWarning("Merchant Landholdings: the Log book's bookmarks could not be measured - no Land Planner bookmark there."); return false; }
            // How tightly the game packs its tabs: the step divided by the distance at which the
            // two tabs would just touch, clamped to 0.5..1. Example: a step of 0.05 with
            // half-widths 0.03 and 0.03 gives 0.833; tabs with gaps give 1.
            var fpSlots = Mathf.Clamp(fpStepLen / (fpAHalf + fpBHalf), 0.5f, 1f);
            var fpClear = (fpSide * (pos[fpStep] - restHist[fpStep]) - fpBHalf) - 0.006f;
            // For a half-width h, slot 2 ends at fpSlots*fpAHalf + (3*fpSlots+1)*h (see fpOfs
            // below), so this is the largest h that ends it at fpClear, capped at the original
            // half-width. Example: fpClear 0.1, fpSlots 1 and fpAHalf 0.03 give (0.1-0.03)/4 =
            // 0.0175.
            float fpHalfShrink = Mathf.Min(fpAHalf, (fpClear - fpSlots * fpAHalf) / (3f * fpSlots + 1f));
            var fpNoRoom = fpHalfShrink < fpAHalf * 0.4f; // narrower than allowed: the bookmark crowds the others a little, rather than refuse
            if (fpNoRoom) fpHalfShrink = fpAHalf * 0.4f;
            // The fraction of the original width, used both to cut the clone's length and to size
            // its words.
            var fpShrink = fpHalfShrink / fpAHalf;
            // Slot 1's centre sits one packed step past 'mission history', and slot 2's centre a
            // further packed width on; the bookmark takes slot 2. Continuing the example, the
            // centres are 0.0475 and 0.0825, so slot 2 ends at 0.1, exactly at fpClear.
            float fpStripSpan = fpSlots * (fpAHalf + fpHalfShrink);
            float fpOfs = fpStripSpan + fpSlots * 2f * fpHalfShrink;
            float fpSpan = fpOfs;
            var fpPos = restHist; fpPos[fpStep] = restHist[fpStep] + fpSide * fpSpan;
            // The thinnest cross axis of 'mission history' is found next, skipping the band axis.
            int fpLow = -1; float fpLowHalf = float.MaxValue;
            for (int fpAx = 0; fpAx < 3; fpAx++)
            {
                if (fpAx == fpStep) continue;
                var fpHalf = LtHalf(logHistoryBookmark.transform, fpAx);
                if (fpHalf >= fpLowHalf) continue;
                fpLowHalf = fpHalf; fpLow = fpAx;
            }
            // On that thin axis the copy is set 0.0025 off the rest point, toward the side on
            // which 'mission history' lies relative to 'current missions'; the third axis keeps
            // the rest value.
            if (fpLow >= 0) { var fpLowSide = Mathf.Sign(restHist[fpLow] - LtRest(logActiveBookmark)[fpLow]); fpPos[fpLow] = restHist[fpLow] + fpLowSide * 0.0025f; }
            // With worldPositionStays false, the local position, rotation and scale set below are
            // in the band parent's space, as the originals' are.
            var fpNew = UnityEngine.Object.Instantiate(logHistoryBookmark.gameObject, logTabParent, false);
            fpNew.name = "bookmark land planner";
            fpNew.transform.localPosition = fpPos;
            fpNew.transform.localRotation = logHistoryBookmark.transform.localRotation;
            // The band axis is an axis of the parent. LtAxis finds which of the clone's own axes
            // maps onto it, so the scale is cut along the bookmark's length whatever its rotation.
            int fpTurn = LtAxis(fpNew.transform.localRotation, LtUnit(fpStep)); // which axis of the bookmark runs along the step
            var fpScl = logHistoryBookmark.transform.localScale; fpScl[fpTurn] *= fpShrink; fpNew.transform.localScale = fpScl;
            // The clone carries every script of the original, its GPButtonLogMode included. All
            // MonoBehaviours are destroyed, errors are swallowed, and a second pass retries any
            // that the first pass left.
            for (int pass = 0; pass < 2; pass++)
                foreach (var mb in fpNew.GetComponentsInChildren<MonoBehaviour>(true))
                { if (mb == null) continue; try { UnityEngine.Object.DestroyImmediate(mb); } catch (Exception) { } }
            // The clone copies the original's active state, so it is switched on here in case the
            // original was off.
            if (!fpNew.activeSelf) fpNew.SetActive(true);
            var fpRend = fpNew.GetComponent<Renderer>();
            var fpInactive = Traverse.Create(logHistoryBookmark).Field<Material>("inactiveMat").Value;
            // The copy shows the original's inactive-state material, read from its private
            // inactiveMat; the material is left unchanged if either the renderer or the material
            // is missing.
            if (fpRend != null && fpInactive != null) fpRend.sharedMaterial = fpInactive;
            var fpTm = fpNew.GetComponentInChildren<TextMesh>(true);
            // The old words are kept for sizing the new ones and for the log line; they are empty
            // when there is no TextMesh.
            var fpOldText = fpTm != null ? (fpTm.text ?? "") : "";
            if (fpTm != null)
            {
                fpTm.text = "Land Planner";
                int tmTurn = LtAxis(fpTm.transform.localRotation, LtUnit(fpTurn)); // the words lie along whatever axis the bookmark's length runs
                var ts = fpTm.transform.localScale; ts[tmTurn] /= fpShrink; fpTm.transform.localScale = ts; // and run the length back
                // Character size shrinks with the tab and grows with the old text's length over
                // the 12 characters of "Land Planner", within 0.5..1. Example: a shrink of 0.6
                // with a 15-character old text gives 0.75.
                fpTm.characterSize *= Mathf.Clamp(fpShrink * Mathf.Max(1, fpOldText.Length) / "Land Planner".Length, 0.5f, 1f);
            }
            // An OutpostButton becomes the clone's button, with PlannerTabClick as its click.
            var fpBtn = fpNew.AddComponent<CalvoTixPlugin.OutpostButton>();
            fpBtn.description = "Land Planner";
            fpBtn.click = new Action(PlannerTabClick);
            _fpLogTab = fpNew;

            // This is only a check. The first child showing "Loan" is measured, and a warning is
            // logged if its near edge falls before slot 2's end; nothing is moved.
            var fpReadback = "no 'Loan' bookmark in the Log book";
            foreach (Transform child in logTabParent)
            {
                if (child == null || child == fpNew.transform) continue;
                var tm2 = child.GetComponentInChildren<TextMesh>(true);
                if (tm2 == null || tm2.text != "Loan") continue;
                // The near edge is the centre's distance past 'mission history' along the band,
                // minus the child's own half-width.
                var near = fpSide * (child.localPosition[fpStep] - restHist[fpStep]) - LtHalf(child, fpStep);
                fpReadback = "'Loan' found, its near edge at " + near.ToString("F4") + (near < fpOfs + fpHalfShrink ? " - INSIDE slot 2" : "");
                if (near < fpOfs + fpHalfShrink) Logger.LogWarning("Merchant Landholdings: the Log book's 'Loan' bookmark reaches into the Land Planner bookmark's slot 2 (its near edge " + near.ToString("F4") + ", slot 2 ends " + (fpOfs + fpHalfShrink).ToString("F4") + " from 'mission history').");
                break;
            }
            Logger.LogInfo("Merchant Landholdings: the Land Planner bookmark made in the Log book from '" + logHistoryBookmark.name + "', slot " + 2 + " at " + fpPos.ToString("F4")
                + " (along " + "xyz"[fpStep] + ": the game's step " + fpStepLen.ToString("F4") + ", tabs " + (2f * fpAHalf).ToString("F4") + " / " + (2f * fpBHalf).ToString("F4") + " wide; slots " + (2f * fpHalfShrink).ToString("F4")
                + " wide (" + fpShrink.ToString("F3") + " of the tab), at " + fpStripSpan.ToString("F4") + " and " + fpOfs.ToString("F4") + " from 'mission history', slot 2 ending at " + (fpOfs + fpHalfShrink).ToString("F4") + ", Loan's edge at " + (fpClear + 0.006f).ToString("F4") + (fpNoRoom ? "; NO ROOM - slots at their narrowest" : "") + "; " + fpReadback + "), its words " + (fpTm != null ? "'" + fpTm.name + "' (were \"" + fpOldText + "\")" : "NOT found") + ".");
            return true;
        }
        // A log bookmark's rest point: the game's own inactiveLocalPos, or
        // its current position when that is unset.
        static Vector3 LtRest(GPButtonLogMode b)
        {
            // inactiveLocalPos is read by name, and zero counts as unset, so a bookmark that truly
            // rests at the parent's origin also falls back to its current position.
            var rest = Traverse.Create(b).Field<Vector3>("inactiveLocalPos").Value;
            return rest == Vector3.zero ? b.transform.localPosition : rest;
        }
        // A unit vector along one local axis.
        static Vector3 LtUnit(int i)
        {
            // i must be 0, 1 or 2, because Vector3's indexer throws on any other value.
            var v = Vector3.zero;
            v[i] = 1f; return v;
        }
        // Which local axis carries a rotation's chosen direction - read off, never assumed.
        static int LtAxis(Quaternion q, Vector3 dir)
        {
            // Each local axis is rotated by q and compared by absolute dot, so a flipped axis
            // counts as fully as a straight one. Ties keep the lower axis, since only a strictly
            // larger dot replaces it.
            var best = 0; var bestDot = -1f;
            for (int a = 0; a < 3; a++) { var d = Mathf.Abs(Vector3.Dot(q * LtUnit(a), dir)); if (d > bestDot) { bestDot = d; best = a; } }
            return best;
        }
        // A transform's half-extent along one of its parent's axes, from
        // its mesh's bounds under its own local rotation and scale.
        static float LtHalf(Transform t, int axis)
        {
            // Each mesh extent is scaled, projected onto the parent axis through the local
            // rotation, and summed, giving the rotated box's half-width. Example: extents (0.05,
            // 0.01, 0.2) at scale 1, turned 90 degrees about y and measured along x, give 0.2.
            var mf = t.GetComponent<MeshFilter>();
            // No mesh gives 0, which BuildPlannerLogTab takes to mean the bookmark cannot be
            // measured.
            if (mf == null || mf.sharedMesh == null) return 0f;
            var ext = mf.sharedMesh.bounds.extents;
            var scl = t.localScale;
            float half = 0f;
            for (int e = 0; e < 3; e++)
                half += Mathf.Abs((t.localRotation * LtUnit(e))[axis]) * ext[e] * Mathf.Abs(scl[e]);
            return half;
        }
        void PlannerTabClick()
        {
            // Nothing happens while our book is already open.
            if (_bookOpen) return;
            // Any GoPointer holding an item stops the planner with a note. If the search itself
            // fails, the error is ignored and the opening goes on.
            try { foreach (var gp in UnityEngine.Object.FindObjectsOfType<GoPointer>()) if (gp != null && gp.GetHeldItem() != null) { Note("Put down what you are holding first, then open the Land Planner."); return; } } catch (Exception) { }
            // A false result means a pause menu or the port mission list could not be left.
            if (!ObMakeWay()) return;
            // The planner site is made on the first click and reused afterwards.
            if (_plannerSite == null) MakePlannerSite();
            // Each opening starts at list page 0 with the first entry selected.
            _bListPage = 0; _bSel = 0;
            OpenBook(_plannerSite);
        }
        // One book at a time: the pause menu is left through the game's own
        // SettingsToGame, the needs panel and the Log book through their own
        // close calls.
        bool ObMakeWay()
        {
            try
            {
                if (ObPaused())
                {
                    // SettingsToGame is looked up by name and called on the StartMenu that
                    // ObPaused cached in _obMenu.
                    var closeSettings = AccessTools.Method(typeof(StartMenu), "SettingsToGame");
                    if (closeSettings != null) closeSettings.Invoke(_obMenu, null); // the game's own button code, never a bare SetActive
                    // The panels are checked again after the call; if they are still up, the
                    // planner refuses.
                    if (ObPaused()) { Note("Resume the game first, then open the Land Planner."); return false; }
                    // _obNotes is shared by all the Ob methods' notes, so at most five of their
                    // info lines are logged in all.
                    if (_obNotes++ < 5) Logger.LogInfo("Merchant Landholdings: the Land Planner chosen with the pause menu up - the game resumed as its Resume does, then the planner opens (r950).");
                }
            }
            catch (Exception e) { Logger.LogWarning("Merchant Landholdings: the pause menu could not be closed for the Land Planner - " + e.Message); Note("Resume the game first, then open the Land Planner."); return false; }
            // The needs panel is closed first, and any error doing so is ignored.
            try { if (PlayerNeedsUI.instance != null) PlayerNeedsUI.instance.CloseNeedsUI(); } catch (Exception) { }
            try
            {
                var mgr = MissionListUI.instance;
                // The else belongs to the inner if. In the port mission list, that list is
                // disabled and the planner refuses if it stays up; otherwise the Log book menu is
                // turned off.
                if (mgr != null)
                    if (GameState.inPortMissionList) { mgr.DisablePortMissionUI(); if (GameState.inPortMissionList) return false; }
                    else mgr.SetMenuActive(false);
            }
            catch (Exception e) { Logger.LogWarning("Merchant Landholdings: the Log book could not be closed for the Land Planner - " + e.Message); }
            // A failure closing the Log book is only logged, and the planner still opens.
            return true;
        }
        bool ObPaused()
        {
            // The StartMenu is searched for on each call until one is found, then kept.
            if (_obMenu == null) _obMenu = UnityEngine.Object.FindObjectOfType<StartMenu>();
            if (_obMenu == null) return false;
            var t = Traverse.Create(_obMenu);
            // The game counts as paused if any one of these three panels is active in the
            // hierarchy.
            foreach (var f in new[] { "settingsUI", "recoveryUI", "confirmQuitUI" })
            {
                var go = t.Field(f).GetValue<GameObject>(); // private fields by name
                if (go != null && go.activeInHierarchy) return true; // the pause menu's own panels
            }
            return false;
        }
        bool ObLogOpen()
        {
            var mgr = MissionListUI.instance;
            if (mgr == null) return false;
            if (_obLogActive == null) // private field by name: MissionListUI.UIActive
            {
                if (_obLogLooked) return false; // looked for once, not every frame
                _obLogLooked = true;
                _obLogActive = AccessTools.Field(typeof(MissionListUI), "UIActive");
                if (_obLogActive == null) return false;
            }
            // The reflected value is a boxed bool, unboxed here on every call.
            return (bool)_obLogActive.GetValue(mgr);
        }
        // Vittles' Victualling Book, once found.
        GameObject ObOther(bool now)
        {
            // Once found, the book is kept for good; a destroyed one compares equal to null under
            // Unity's ==, so it is searched for again.
            if (_obOther != null) return _obOther;
            if (!now && Time.unscaledTime < _obOtherLook) return null; // looked for every half second, not every frame
            _obOtherLook = Time.unscaledTime + 0.5f;
            // The first place searched is beside our own book holder, under its parent. Failing
            // that, GameObject.Find searches by name, and it only sees active objects.
            var p = _bookHolder != null ? _bookHolder.transform.parent : null;
            var located = (p != null ? p.Find(ObOtherName) : null);
            var go = located != null ? located.gameObject : GameObject.Find(ObOtherName);
            // A miss is not stored, so the search runs again after the half-second wait.
            if (go != null) _obOther = go;
            return go;
        }
        /// <summary>
        /// Returns the sibling indices from just under root down to t, in GetChild order. The
        /// result is an empty route when t is root itself, and null when t lies outside root's
        /// tree.
        /// </summary>
        static int[] ObPath(Transform t, Transform root)
        {
            var path = new List<int>();
            for (; t != null && t != root; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return t == root ? path.ToArray() : null;
        }
        bool ObCloseOther()
        {
            var vic = ObOther(true);
            if (vic == null || !vic.activeInHierarchy) return true;
            try
            {
                var cb = vic.transform;
                // The saved route _obCloseAt is walked child by child, and any index out of range
                // drops it. The fallback search looks only at active buttons.
                if (_obCloseAt != null) foreach (var k in _obCloseAt) { if (cb == null || k < 0 || k >= cb.childCount) { cb = null; break; } cb = cb.GetChild(k); }
                if (cb == null || cb.name != _obCloseName || cb.GetComponent<GoPointerButton>() == null) // the saved route missed
                {
                    cb = null; // every button under the book, by name and parent's name
                    foreach (var b in vic.GetComponentsInChildren<GoPointerButton>(false))
                        if (b != null && b.name == _obCloseName && b.transform.parent != null && b.transform.parent.name == _obCloseParent) { cb = b.transform; break; }
                }
                var btn = cb != null ? cb.GetComponent<GoPointerButton>() : null;
                // OnActivate presses the book's own close button, as a click would.
                if (btn != null) btn.OnActivate(); // closed by its own close button
            }
            catch (Exception e) { Logger.LogWarning("Merchant Landholdings: Vittles' book could not be closed by its own button - " + e.Message); }
            // Success is judged by the book no longer being active, not by whether a button was
            // found.
            if (!vic.activeInHierarchy)
            {
                if (_obNotes++ < 5) Logger.LogInfo("Merchant Landholdings: Vittles' Victualling Book was open - closed by its own close button, then our book opens (r950).");
                return true;
            }
            Logger.LogWarning("Merchant Landholdings: Vittles' Victualling Book is open and its close button was not found - our book stays shut (one book at a time).");
            return false;
        }
        void ObOpened() // remember the books open now, for ObNewer
        {
            // On any error both books count as shut, so the next ObNewer reports either one it
            // finds open.
            try { var o = ObOther(true); _obOtherWas = o != null && o.activeInHierarchy; _obLogWas = ObLogOpen(); }
            catch (Exception) { _obOtherWas = false; _obLogWas = false; }
        }
        // Which book opened since the last look, or 0.
        int ObNewer()
        {
            try
            {
                // ObOther(false) is throttled, so the other book may be noticed up to half a
                // second after it opens.
                var o = ObOther(false);
                var vic = o != null && o.activeInHierarchy;
                var log = ObLogOpen();
                // When both books opened since the last look, the other book (1) is reported
                // before the Log book (2). The snapshot is updated either way, so each opening is
                // reported only once.
                var newer = vic && !_obOtherWas ? 1 : log && !_obLogWas ? 2 : 0; // a newcomer since the last look
                _obOtherWas = vic; _obLogWas = log;
                if (newer > 0 && _obNotes++ < 5) Logger.LogInfo("Merchant Landholdings: " + (newer == 1 ? "Vittles' Victualling Book" : "the game's Log book") + " opened over our book - it closes, so the newer one shows alone (r950).");
                return newer;
            }
            catch (Exception e) { if (_obNotes++ < 5) Logger.LogWarning("Merchant Landholdings: watching for the other books - " + e.Message); return 0; }
        }
        // The hand-placed Fey Valley farm site.
        CalvoTixPlugin.FarmSite MakeFeySite()
        {
            // The site's plots come from FeyPlots, and FeyYard holds the yard's x, z and yaw in
            // that order.
            var site = new CalvoTixPlugin.FarmSite(FeyPlots);
            site.name = "Fey Valley"; site.key = FeyFarmKey; site.goName = FeyFarmName;
            site.sceneryName = FeySceneryName;
            site.island = FeyIsland;
            site.yardX = FeyYard[0]; site.yardZ = FeyYard[1]; site.yardYaw = FeyYard[2];
            site.blurbs = FeyBlurbs;
            foreach (var hi in new int[] { 1, 2, 3, 5, 13 }) site.native[hi] = true;
            return site;
        }
        bool IsFeyGarden(int plot)
        {
            // True only for plot 0 while the Fey farm is the current site, and false before that
            // farm exists.
            return _feyFarm != null && _site == _feyFarm && plot == 0;
        }
        // The farm's buyable buildings: a sale board on each door until it
        // is paid, saved under its own number (248 the house, 247 the barn).
        bool FeyHouseOwned { get { return _fHouse != null && _fHouse.Bought; } }
        void BindFey()
        {
            // This one setting is shared by the house and the barn, so it switches both sales
            // together.
            _feySale = Config.Bind("Fey Valley farm", "House and barn for sale", true, "The big house by the falls and the barn by the farm manager at Fey Valley can be bought like a house: a for sale board on the door, the doors shut until it is paid; once yours, things left in them are saved there. Off: their doors open to anyone (what was stored in them is kept).");
            _fHouse = new CalvoTixPlugin.MaleficEstate();
            _fHouse.name = "Sailwind Farming (Fey Valley house)"; _fHouse.what = "the house"; _fHouse.place = "Fey Valley";
            _fHouse.sale = _feySale; _fHouse.y0 = 53.5f; _fHouse.y1 = 69.5f;
            _fHouse.price = Config.Bind("Fey Valley farm", "House price in gold", 800, new ConfigDescription("What the board on the house's door asks, in gold.", new AcceptableValueRange<int>(1, 100000)));
            _fHouse.number = SaveBlock.Adopted(Config, "Fey Valley farm", "House save number", 248, "house", "the Fey Valley house");
            _fBarn = new CalvoTixPlugin.MaleficEstate();
            _fBarn.name = "Sailwind Farming (Fey Valley barn)"; _fBarn.what = "the barn"; _fBarn.place = "Fey Valley";
            _fBarn.sale = _feySale; _fBarn.y0 = 37f; _fBarn.y1 = 50f;
            _fBarn.price = Config.Bind("Fey Valley farm", "Barn price in gold", 150, new ConfigDescription("What the board on the barn's door asks, in gold.", new AcceptableValueRange<int>(1, 100000)));
            _fBarn.number = SaveBlock.Adopted(Config, "Fey Valley farm", "Barn save number", 247, "barn", "the Fey Valley barn");
            // The first three entries of FeyBarnAt pass straight to TurnedRect, while [3] and [4]
            // become bounds around the barn, padded by 0.5 except for 1.2 on the far side of [3].
            // Example: a FeyBarnAt[3] of 10 gives -5.5 to 6.2.
            _fBarn.volume = TurnedRect(FeyBarnAt[0], FeyBarnAt[1], FeyBarnAt[2], -FeyBarnAt[3] * 0.5f - 0.5f, FeyBarnAt[3] * 0.5f + 1.2f, -FeyBarnAt[4] * 0.5f - 0.5f, FeyBarnAt[4] * 0.5f + 0.5f);
            // The house uses fixed bounds around FeyHouseC, turned by FeyHouseYaw.
            _fHouse.volume = TurnedRect(FeyHouseC[0], FeyHouseC[1], FeyHouseYaw, -9.4f, 5.2f, -8.9f, 8.9f);
        }
        // The island's object by its scene path, else the game's island list.
        Transform FeyIslandObject()
        {
            // GameObject.Find follows the scene path, and it only finds active objects.
            var go = GameObject.Find(FeyIslandPath);
            if (go != null) return go.transform;
            // The fallback entry is taken only if FeyIsland fits Refs.islands and the entry's name
            // contains "valley" in any case; errors give null.
            try { if (Refs.islands != null && FeyIsland < Refs.islands.Length) { var i = Refs.islands[FeyIsland]; if (i != null && i.name.IndexOf("valley", StringComparison.OrdinalIgnoreCase) >= 0) return i; } }
            catch (Exception) { }
            return null;
        }
        // The island's scenery object. Preferred: one tagged with this
        // island's index. Failing any tag, the nearest untagged scenery
        // root within 60 m of the island's own object.
        GameObject FeySceneryObject(Transform isl)
        {
            if (isl == null) return null;
            // An untagged root counts only when it is strictly nearer than 60 m, with distance
            // measured flat on x and z.
            GameObject nearest = null; float nd = 60f;
            for (int si = 0; si < SceneManager.sceneCount; si++)
            { var s = SceneManager.GetSceneAt(si); if (!s.isLoaded) continue;
              foreach (var o in s.GetRootGameObjects())
                { if (o == null || o.name != FeySceneryName || !o.activeInHierarchy) continue;
                  var sc = o.GetComponent<IslandSceneryScene>();
                  var to = o.transform.position - isl.position;
                  float d = new Vector2(to.x, to.z).magnitude;
                  // A root tagged for this island ends the search at once: it is returned if it
                  // lies within 60 m, and otherwise nothing is returned, even if an untagged root
                  // was near. Roots tagged for another island are skipped.
                  if (sc != null) { if (sc.parentIslandIndex == FeyIsland) return d < 60f ? o : null; } // tagged: this island's scenery, or nothing
                  else if (d < nd) { nd = d; nearest = o; } } }
            return nearest;
        }
    }
}
