/*
 * Marks crates of seed and food through their health value, then acts on that mark when items
 * load, are priced, are opened and are handed in. SeedOf and FoodInCrate turn a crate's health
 * back into a seed line or a food, or -1, and the load, price and seal hooks all branch on what
 * they return. SeedLabel lays a named card over an item, but passes a crate whose mesh name starts
 * with crate_tobacco to CoverCandleLabel, which builds a fitted mesh over that crate's label
 * strip. SeedHandIn checks held items on each call and turns one qualifying seed crate into field
 * changes in _seeds. SwapOldVegCrate replaces old plain food boxes two frames after they load, and
 * the last helpers show notices, bind greenery settings and build a cutout material.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>Lays a card with the seed's name on top of an item; a candle crate gets its label strip covered instead.</summary>
        private static void SeedLabel(GameObject go, int line)
        {
            // Returns early when a child named "seed label" already exists, so repeated calls on
            // one item never stack labels; both label paths give their root that name.
            if (go == null || go.transform.Find("seed label") != null)
            {
                return;
            }
            MeshFilter topsideWord = go.GetComponent<MeshFilter>();
            MeshRenderer topsideMaterial = go.GetComponent<MeshRenderer>();
            // A crate whose mesh name starts with "crate_tobacco" and has a material gets the
            // fitted cover instead of the bounds-sized card, painted with the crate's own shared
            // material.
            if (topsideWord != null && topsideWord.sharedMesh != null && topsideWord.sharedMesh.name.StartsWith("crate_tobacco")
                && topsideMaterial != null && topsideMaterial.sharedMaterial != null)
            {
                CoverCandleLabel(go, topsideMaterial.sharedMaterial, line);
                return;
            }
            // The box is measured in go's local space from every mesh filter below it, inactive
            // ones included, so the card sits in the same space as the child it is parented to.
            Bounds box = new Bounds();
            bool any = false;
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Bounds mb = filter.sharedMesh.bounds;
                // The low three bits of i pick min or max on each axis, so i from 0 to 7 visits
                // all eight corners; e.g. i = 5 (binary 101) gives max x, min y and max z. Each
                // corner passes through its own mesh's transform to world space and back, so
                // rotated or scaled children are measured correctly.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = go.transform.InverseTransformPoint(filter.transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? mb.min.x : mb.max.x,
                        (i & 2) == 0 ? mb.min.y : mb.max.y,
                        (i & 4) == 0 ? mb.min.z : mb.max.z)));
                    // The first corner starts the box at zero size; encapsulating into the default
                    // Bounds would wrongly pull the world origin into it.
                    if (!any)
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(p);
                    }
                }
            }
            // Items with no mesh, or under 0.05 across x or z, get no label because the card would
            // be too small for text.
            if (!any || box.size.x < 0.05f || box.size.z < 0.05f)
            {
                return;
            }
            // The card material is built once and cached in _seedLabelMat for every later label;
            // if neither Standard nor _farmSh is available, no label is made and the next call
            // tries again.
            if (_seedLabelMat == null)
            {
                Shader sh = Shader.Find("Standard") ?? (Instance != null ? Instance._farmSh : null);
                if (sh == null)
                {
                    return;
                }
                _seedLabelMat = Mat(sh, Mottled(32, new Color32(160, 136, 112, 255), 5f, 3, 263, 0f));
            }
            GameObject parent = new GameObject("seed label");
            parent.transform.SetParent(go.transform, false);
            // The card's long side follows the item's longer horizontal axis; e.g. a box of 0.6 by
            // 0.4 gives along = true, length 0.456 and width 0.272.
            bool along = box.size.x >= box.size.z;
            float length = (along ? box.size.x : box.size.z) * 0.76f;
            float width = (along ? box.size.z : box.size.x) * 0.68f;
            float top = box.max.y;
            Mb card = new Mb(1f, false);
            if (along)
            {
                // The card is a slab from 0.001 to 0.004 above the top of the bounds, so it sits
                // just clear of the surface it lies on.
                card.Box(V(box.center.x - length * 0.5f, top + 0.001f, box.center.z - width * 0.5f),
                    V(box.center.x + length * 0.5f, top + 0.004f, box.center.z + width * 0.5f));
            }
            else
            {
                card.Box(V(box.center.x - width * 0.5f, top + 0.001f, box.center.z - length * 0.5f),
                    V(box.center.x + width * 0.5f, top + 0.004f, box.center.z + length * 0.5f));
            }
            card.Make(parent.transform, "card", _seedLabelMat);

            GameObject words = new GameObject("text");
            words.transform.SetParent(parent.transform, false);
            // The text sits at 0.006, above the card's top face at 0.004; the 90 degree turn about
            // x lays the TextMesh flat facing up, and the extra 90 about y turns it along z when
            // the card runs that way.
            words.transform.localPosition = V(box.center.x, top + 0.006f, box.center.z);
            words.transform.localRotation = Quaternion.Euler(90f, along ? 0f : 90f, 0f);
            string nm = SeedName(line);
            // A trailing " seed" is cut so the name is not doubled by the "Seed" row added below.
            if (nm.EndsWith(" seed"))
            {
                nm = nm.Substring(0, nm.Length - 5);
            }
            // Each word is passed through Cap, then the joined string again; e.g. "sweet pepper
            // seed" becomes two rows, the capped "sweet pepper" and "Seed".
            string txt = Cap(string.Join(" ", Array.ConvertAll(nm.Split(new[] { ' ' }), Cap))) + "\nSeed";
            string[] rows = txt.Split('\n');
            int longest = 1;
            foreach (string r in rows)
            {
                longest = Mathf.Max(longest, r.Length);
            }
            TextMesh tm = words.AddComponent<TextMesh>();
            tm.text = txt;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 44;
            // The size is the smaller of two fits, the longest row across 85% of the length and
            // the row count across 85% of the width; e.g. length 0.456, width 0.272, 12 characters
            // and 2 rows give 0.3876 / 31.68 = 0.0122 against 0.2312 / 10.12 = 0.0229, so the row
            // length decides.
            tm.characterSize = Mathf.Min(0.85f * length / (longest * 0.6f * 4.4f),
                0.85f * width / (rows.Length * 1.15f * 4.4f));
            tm.color = new Color(0.02f, 0.02f, 0.02f);
            // Only when the game font is found are both the font and its TextMat material swapped
            // in; otherwise the TextMesh keeps its default font and material.
            Font seedHandwriting = GameFont("IMMORTAL");
            if (seedHandwriting != null)
            {
                tm.font = seedHandwriting;
                words.GetComponent<MeshRenderer>().sharedMaterial = TextMat(seedHandwriting);
            }
        }

        /// <summary>
        /// Builds one mesh of five quads, a top face and four walls, over the CandleLabel rectangle
        /// padded by 0.002 on each side, rising from 0.0005 below CandleLabel[4] to 0.003 above it;
        /// the parent has no offset, so these are go's local coordinates.
        /// </summary>
        private static void CoverCandleLabel(GameObject go, Material paint, int line)
        {
            float u0 = CandleLabel[0] - 0.002f, u1 = CandleLabel[1] + 0.002f, z0 = CandleLabel[2] - 0.002f, z1 = CandleLabel[3] + 0.002f;
            float yTop = CandleLabel[4] + 0.003f;
            float yDado = CandleLabel[4] - 0.0005f;
            // The top face maps the CandleLabelUV rectangle of the crate's texture, and all four
            // walls sample its centre point (miss), so they show one flat colour from that same
            // region.
            float au0 = CandleLabelUV[0], au1 = CandleLabelUV[1], av0 = CandleLabelUV[2], av1 = CandleLabelUV[3];
            Vector2 miss = new Vector2((au0 + au1) * 0.5f, (av0 + av1) * 0.5f);
            List<Vector3> vs = new List<Vector3>();
            List<Vector3> ns = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            // Each call takes its index base from vs.Count before adding, then appends four
            // vertices sharing one normal and two triangles, a-b-c and a-c-d, so quads can be
            // appended in any order.
            Action<Vector3, Vector3, Vector3, Vector3, Vector3, Vector2, Vector2, Vector2, Vector2> quad = (a, b, c, d, outward, ta, tb, tc, td) =>
            {
                int at = vs.Count;
                vs.Add(a); vs.Add(b); vs.Add(c); vs.Add(d);
                for (int i = 0; i < 4; i++)
                {
                    ns.Add(outward);
                }
                uvs.Add(ta); uvs.Add(tb); uvs.Add(tc); uvs.Add(td);
                tris.Add(at); tris.Add(at + 1); tris.Add(at + 2);
                tris.Add(at); tris.Add(at + 2); tris.Add(at + 3);
            };
            quad(V(u0, yTop, z0), V(u0, yTop, z1), V(u1, yTop, z1), V(u1, yTop, z0), Vector3.up,
                new Vector2(au0, av0), new Vector2(au0, av1), new Vector2(au1, av1), new Vector2(au1, av0));
            // The walls start at yDado, just below the label height, so the cover meets the
            // surface with no open gap at its edges.
            quad(V(u0, yDado, z0), V(u0, yTop, z0), V(u1, yTop, z0), V(u1, yDado, z0), Vector3.back, miss, miss, miss, miss);
            quad(V(u1, yDado, z1), V(u1, yTop, z1), V(u0, yTop, z1), V(u0, yDado, z1), Vector3.forward, miss, miss, miss, miss);
            quad(V(u0, yDado, z1), V(u0, yTop, z1), V(u0, yTop, z0), V(u0, yDado, z0), Vector3.left, miss, miss, miss, miss);
            quad(V(u1, yDado, z0), V(u1, yTop, z0), V(u1, yTop, z1), V(u1, yDado, z1), Vector3.right, miss, miss, miss, miss);
            // Normals are given per quad, so only the bounds need recalculating, and that keeps
            // culling in step with the new vertices.
            Mesh card = new Mesh { name = "seed card (over the candle label)" };
            card.SetVertices(vs);
            card.SetNormals(ns);
            card.SetUVs(0, uvs);
            card.SetTriangles(tris, 0);
            card.RecalculateBounds();
            GameObject parent = new GameObject("seed label");
            parent.transform.SetParent(go.transform, false);
            // The new objects take go's layer, which the SeedLabel path does not do for its card.
            parent.layer = go.layer;
            GameObject barChild = new GameObject("card");
            barChild.transform.SetParent(parent.transform, false);
            barChild.layer = go.layer;
            barChild.AddComponent<MeshFilter>().sharedMesh = card;
            barChild.AddComponent<MeshRenderer>().sharedMaterial = paint;
            // The text is fitted as in SeedLabel but to 80%, with the cover's length along z (z0
            // to z1) and its width along x; that is why the rotation is always 90 degrees about y.
            float lCoverLen = z1 - z0, lCoverWid = u1 - u0;
            float lCoverCenterX = (u0 + u1) * 0.5f, lCoverCenterZ = (z0 + z1) * 0.5f;
            GameObject lWordsChild = new GameObject("text");
            lWordsChild.transform.SetParent(parent.transform, false);
            // 0.0012 above the top face, so the words sit on the cover rather than inside it.
            lWordsChild.transform.localPosition = V(lCoverCenterX, yTop + 0.0012f, lCoverCenterZ);
            lWordsChild.transform.localRotation = Quaternion.Euler(90f, 90f, 0f);
            string lNm = SeedName(line);
            if (lNm.EndsWith(" seed")) lNm = lNm.Substring(0, lNm.Length - 5);
            string lTxt = Cap(string.Join(" ", Array.ConvertAll(lNm.Split(' '), Cap))) + "\nSeed";
            string[] lRows = lTxt.Split('\n');
            int lLongest = 1;
            foreach (string lr in lRows) lLongest = Mathf.Max(lLongest, lr.Length);
            TextMesh tm = lWordsChild.AddComponent<TextMesh>();
            tm.text = lTxt;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 44;
            tm.characterSize = Mathf.Min(0.8f * lCoverLen / (lLongest * 0.6f * 4.4f),
                0.8f * lCoverWid / (lRows.Length * 1.15f * 4.4f));
            tm.color = new Color(0.02f, 0.02f, 0.02f);
            Font GF = GameFont("IMMORTAL");
            if (GF != null)
            {
                tm.font = GF;
                lWordsChild.GetComponent<MeshRenderer>().sharedMaterial = TextMat(GF);
            }
        }

        static int SeedOf(ShipItem it)
        {
            if (it == null)
            {
                return -1;
            }
            SaveablePrefab sp = it.GetComponent<SaveablePrefab>();
            if (sp == null || sp.prefabIndex != SeedCrate || it.health < SeedHealthMark)
            {
                return -1;
            }
            int line = Mathf.RoundToInt(it.health) - SeedHealthMark;
            return line < 0 || line >= Lines.Length ? -1 : line;
        }

        /// <summary>A held crate of seed brought near the manager or the hand-in spot is taken into the farm's seed sack.</summary>
        void SeedHandIn()
        {
            // Nothing happens where TakesSeed is false.
            if (!TakesSeed())
            {
                return;
            }
            // The target is an active manager if there is one, otherwise the site's handIn spot; a
            // missing or inactive target stops the check.
            Transform table = _manager != null && _manager.activeInHierarchy ? _manager.transform : _site.handIn;
            if (table == null || !table.gameObject.activeInHierarchy)
            {
                return;
            }
            // held crates only exist under someone's hands - hold the list between holds
            if (_pointers == null || _pointers.Length == 0)
            {
                // While the cached list is empty, FindObjectsOfType runs at most once every ten
                // seconds, because it walks the whole scene.
                if (Time.time < _pointerScan)
                {
                    return;
                }
                _pointers = UnityEngine.Object.FindObjectsOfType<GoPointer>();
                _pointerScan = Time.time + 10f;
            }
            if (_pointers == null)
            {
                return;
            }
            foreach (GoPointer gp in _pointers)
            {
                // A destroyed pointer compares equal to null under Unity's object equality;
                // clearing the list forces a new scan, which still waits for the _pointerScan
                // time.
                if (gp == null)
                {
                    _pointers = null; // something changed hands - search again
                    return;
                }
                ShipItem held = gp.GetHeldItem() as ShipItem;
                int line = SeedOf(held);
                // Only a sold seed crate whose line has a field goes on; held cannot be null past
                // this point, because SeedOf returns -1 for null.
                if (line < 0 || !held.sold || !Lines[line].field)
                {
                    continue;
                }
                // within four metres of the hand-in spot or the garden, ten of a manager
                if (Vector3.Distance(held.transform.position, table.position) > (_site.garden || _manager == null ? 4f : HandInReach))
                {
                    continue;
                }
                // _refusedId holds the instance id of the last refused crate, so each refusal note
                // shows once per crate rather than on every call while it stays in reach.
                if (Lines[line].homeOnly)
                {
                    if (_refusedId != held.GetInstanceID())
                    {
                        _refusedId = held.GetInstanceID();
                        Note(Lines[line].name + " grows only at its own farm. No other farm can sow it.");
                    }
                    continue;
                }
                // A crate already listed in _tableSeeds is skipped without a note; the note's
                // wording depends on whether this is a garden, a site without a manager, or a site
                // where the manager speaks.
                if (Native(line))
                {
                    if (_tableSeeds.Contains(held.GetInstanceID()) || _refusedId == held.GetInstanceID())
                    {
                        continue;
                    }
                    _refusedId = held.GetInstanceID();
                    Note(_site.garden ? Lines[line].name + " grow at " + _site.name + ": the garden needs no seed for them. Take that crate to a farm on another island."
                        : _manager == null ? Lines[line].name + " grow at " + _site.name + ": no seed is needed for them here. Take that crate to a farm on another island."
                        : "\"We grow " + Lines[line].name.ToLower() + " here. You need no seed for it on " + _site.name + ": take that crate to a farm on another island.\"");
                    continue;
                }
                // A garden takes seed only once plot 0 is owned.
                if (_site.garden && !PlotOwned(0))
                {
                    if (_refusedId != held.GetInstanceID())
                    {
                        _refusedId = held.GetInstanceID();
                        Note("The garden comes with the house. Buy the house first.");
                    }
                    continue;
                }
                // The setting is floored at 1, so a zero or negative value still credits one
                // change per crate.
                int changes = Mathf.Max(1, _seedChanges.Value);
                // The crate leaves the hand and its health drops to 0 before DestroyItem, so it no
                // longer carries its seed mark while it is removed.
                gp.DropItem();
                held.health = 0f;
                held.DestroyItem();
                _seeds[line] += changes;
                // A failing sound is ignored, because the crate is already gone and the credit
                // must still be reported.
                try { UISoundPlayer.instance.PlayUIClickSound(); } catch (Exception) { };
                Note((_site.garden ? "The crate of " + SeedName(line) + " is put by in the garden shed"
                    : _manager == null ? "The crate of " + SeedName(line) + " is put by with the " + _site.name + " book"
                    : "The " + _site.name + " manager takes the crate of " + SeedName(line))
                    + ": " + changes + " field change" + (changes == 1 ? "" : "s") + " to " + Lines[line].name.ToLower()
                    + " in your " + (_site.garden ? "garden" : _site.name + " farm") + " book (" + _seeds[line] + " in all).");
                Logger.LogInfo("CalvoTix: a crate of " + SeedName(line) + " handed in at " + _site.name + " - " + _seeds[line] + " field change(s) to " + Lines[line].name + " held.");
                // Only one crate is taken per call.
                break;
            }
        }

        /// <summary>A crate of seed is not to be opened.</summary>
        private static bool BeforeCrateSeal(ShipItemCrate crate)
        {
            // A seed crate returns false with a note; an exception in the check falls through to
            // true, so the crate then opens as usual.
            try
            {
                if (SeedOf(crate) >= 0)
                {
                    Note("Seed is for sowing. Carry it to the farm manager of an island that does not grow it.");
                    return false;
                }
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>Prices a seed crate at the seed price and a food crate at thirty of its food.</summary>
        private static void AfterCrateOnLoad(ShipItemCrate __instance)
        {
            // A seed crate is priced at the configured seed price, at least 1; a food crate is
            // priced at FoodValue times FoodCount, at least 1, and any other crate keeps its
            // value.
            try
            {
                if (__instance == null || Instance == null)
                {
                    return;
                }
                if (SeedOf(__instance) >= 0)
                {
                    __instance.value = Mathf.Max(1, Instance._seedPrice.Value);
                    return;
                }
                int item = FoodInCrate(__instance);
                if (item < 0)
                {
                    return;
                }
                // a crate holds 30 of the food
                __instance.value = Mathf.Max(1, SailwindProvisions.Provisions.FoodValue(item) * FoodCount);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Custom foods are stored as their own number, game foods as CrateHealthMark plus their
        /// prefab index, which FoodInCrate and AfterPrefabLoad read back.
        /// </summary>
        static int CrateMarkOf(int food) => SailwindProvisions.Provisions.IsCustomFood(food) ? food : CrateHealthMark + food;

        /// <summary>Which trade item a food crate holds, -1 otherwise.</summary>
        static int FoodInCrate(ShipItem it)
        {
            // Only items carrying a ShipItemCrate can be food crates.
            if (it == null || it.GetComponent<ShipItemCrate>() == null)
            {
                return -1;
            }
            float h = it.health;
            int food = Mathf.RoundToInt(h);
            // A custom food needs health within 0.01 of a whole custom food number, the food-crate
            // prefab and a known FoodProto, so a fractional or stray health value is not read as
            // food.
            if (SailwindProvisions.Provisions.IsCustomFood(food) && Mathf.Abs(h - food) < 0.01f)
            {
                SaveablePrefab sp = it.GetComponent<SaveablePrefab>();
                return sp != null && sp.prefabIndex == FoodCrate() && SailwindProvisions.Provisions.FoodProto(food) != null ? food : -1;
            }
            // Game food marks lie from 1000 up to just under SeedHealthMark; the rounded health
            // minus CrateHealthMark must index a directory entry with a ShipItem, and unlike the
            // custom branch, the crate's own prefab is not checked.
            if (h < 1000f || h >= SeedHealthMark)
            {
                return -1; // not a food crate (seed rows live above SeedHealthMark)
            }
            int item = Mathf.RoundToInt(h) - CrateHealthMark;
            GameObject[] directory = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            return directory != null && item >= 0 && item < directory.Length
                && directory[item] != null && directory[item].GetComponent<ShipItem>() != null ? item : -1;
        }

        /// <summary>A bought crate of food fetches its food's price for what is left in it, and a grog barrel no more than its own barrel price.</summary>
        private static void AfterShopPrice(ShipItem item, ref int __result)
        {
            try
            {
                // Unsold items keep the price they were given.
                if (item == null || !item.sold)
                {
                    return;
                }
                // A grog barrel's result is capped at its barrel price and is never raised.
                int barrel = SailwindProvisions.Provisions.GrogBarrelPrice(item);
                if (barrel >= 0)
                {
                    __result = Mathf.Min(__result, barrel);
                    return;
                }
                int food = FoodInCrate(item);
                if (food < 0)
                {
                    return;
                }
                // A food crate fetches 80% of its food's value times what is left, rounded, at
                // least 1; e.g. value 2 and amount 12.4 give round(19.84) = 20, and a negative
                // amount counts as 0, so the floor of 1 applies.
                __result = Mathf.Max(1, Mathf.RoundToInt(SailwindProvisions.Provisions.FoodValue(food) * Mathf.Max(0f, item.amount) * 0.8f));
            }
            catch (Exception) { }
        }

        private static void AfterPrefabLoad(SaveablePrefab __instance, SavePrefabData data)
        {
            try
            {
                // Marks are read from the saved data rather than from live health, in a fixed
                // order: food items, custom food crates, seed crates, the game-food range, old
                // plain boxes, then food crates.
                if (__instance == null || data == null)
                {
                    return;
                }
                ShipItem live = __instance.GetComponent<ShipItem>();
                // A food item that carries a food mark and is not soup is left untouched here.
                if (SailwindProvisions.Provisions.HasFoodMark(data) && __instance.GetComponent<ShipItemFood>() != null && __instance.GetComponent<ShipItemSoup>() == null)
                {
                    return;
                }
                int food;
                if (SailwindProvisions.Provisions.IsCustomFood(food = Mathf.RoundToInt(data.itemHealth)) && Mathf.Abs(data.itemHealth - food) < 0.01f
                    && data.prefabIndex == FoodCrate() && __instance.GetComponent<ShipItemCrate>() != null)
                {
                    MarkFoodCrate(__instance.gameObject, food, FoodLabelOf(food), 0);
                    if (live != null)
                    {
                        // The amount is set after marking, so the saved remaining amount replaces
                        // any amount the marking wrote, and the look text is refreshed to match.
                        live.amount = data.itemAmount;
                        try
                        {
                            live.UpdateLookText();
                        }
                        catch (Exception) { }

                    }
                    return;
                }
                if (data.prefabIndex == SeedCrate && data.itemHealth >= SeedHealthMark)
                {
                    int line = Mathf.RoundToInt(data.itemHealth) - SeedHealthMark;
                    if (line >= 0 && line < Lines.Length)
                    {
                        // The seed price falls back to 15 when there is no plugin instance.
                        MarkSeedCrate(__instance.gameObject, line, Instance != null ? Instance._seedPrice.Value : 15);
                    }
                    return;
                }
                if (data.itemHealth < 1000f || data.itemHealth >= SeedHealthMark)
                {
                    return;
                }
                int item = Mathf.RoundToInt(data.itemHealth) - CrateHealthMark;
                GameObject[] directory = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
                if (directory == null || item < 0 || item >= directory.Length || directory[item] == null)
                {
                    return;
                }
                // an old plain box that carries a food mark but is no crate
                if (data.prefabIndex == PlainCrate && __instance.GetComponent<ShipItemCrate>() == null)
                {
                    // swapped for a food crate a couple of frames later, not during the load itself
                    if (Instance != null)
                    {
                        // The swap runs as a coroutine on the instance; without an instance the
                        // old box stays as it was loaded.
                        Instance.StartCoroutine(Instance.SwapOldVegCrate(__instance, item));
                    }
                    return;
                }
                // Only the food-crate prefab is marked; other prefabs in the range are left alone.
                if (data.prefabIndex != FoodCrate())
                {
                    return;
                }
                MarkFoodCrate(__instance.gameObject, item, FoodLabelOf(item), 0);
                if (live != null)
                {
                    live.amount = data.itemAmount;
                    try
                    {
                        live.UpdateLookText();
                    }
                    catch (Exception) { }

                }
            }
            catch (Exception) { }
        }

        /// <summary>Replaces an old plain box with a full crate of the same food where it lay.</summary>
        IEnumerator SwapOldVegCrate(SaveablePrefab old, int food)
        {
            yield return null;
            yield return null;
            // If the old object was destroyed during the wait, Unity's null check ends the swap.
            if (old == null)
            {
                yield break;
            }
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            int dst = FoodCrate();
            if (dir == null || dst < 0)
            {
                yield break;
            }
            GameObject box = null;
            try
            {
                Transform t = old.transform;
                // The new crate is spawned 0.05 above the old spot with the same rotation and
                // marked sold, so it counts as the player's own.
                box = UnityEngine.Object.Instantiate(dir[dst], t.position + Vector3.up * 0.05f, t.rotation);
                box.GetComponent<ShipItem>().sold = true;
                MarkFoodCrate(box, food, FoodLabelOf(food), 0);
                SaveablePrefab sp = box.GetComponent<SaveablePrefab>();
                if (sp != null)
                {
                    // It is registered to save and given the old object's parent object, so it is
                    // saved in the old one's place; a failure to copy the parent object is
                    // ignored.
                    sp.RegisterToSave();
                    try
                    {
                        sp.SetParentObject(old.GetParentObject());
                    }
                    catch (Exception) { }
                }
                if (t.parent != null)
                {
                    // It keeps its world position while joining the old transform's parent.
                    box.transform.SetParent(t.parent, true);
                }
                // The old box is removed through DestroyItem when it is a ShipItem, otherwise its
                // game object is destroyed.
                ShipItem oldItem = old.GetComponent<ShipItem>();
                if (oldItem != null)
                {
                    oldItem.DestroyItem();
                }
                else
                {
                    UnityEngine.Object.Destroy(old.gameObject);
                }
                // _swapped counts swaps across all calls, and only the first three are logged.
                _swapped++;
                if (_swapped <= 3)
                {
                    Logger.LogInfo("CalvoTix: an old crate of " + FoodLabelOf(food)
                        + " (the game's trade-goods box, which held nothing) swapped for a full crate of them where it lay.");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("CalvoTix: swapping an old vegetable crate - " + e.Message);
                // The new crate is destroyed only while the old one still exists; if the old one
                // is already gone, the new crate stays in its place.
                if (box != null && old != null)
                {
                    UnityEngine.Object.Destroy(box);
                }
            }
        }

        /// <summary>
        /// Shows a notice only when the notification UI exists, and any error is swallowed so hooks
        /// that call this are never broken by it.
        /// </summary>
        private static void Note(string s)
        {
            try
            {
                if (NotificationUi.instance != null)
                {
                    NotificationUi.instance.ShowNotification(s);
                }
            }
            catch (Exception) { }
        }

        private void BindGreenery()
        {
            // Five switches under "Grounds", each on by default; BepInEx's Bind returns a value
            // already saved in the config file before it uses the default.
            _ivy = Config.Bind("Grounds", "Ivy on lattice",
                true, "Two timber lattices with ivy climbing them, and two windows grown round with ivy.");
            _ivyWall = Config.Bind("Grounds", "Ivy over the sea wall",
                true, "Ivy grown up the west half of the sea wall, over its two lower windows.");
            _wisteria = Config.Bind("Grounds", "Wisteria",
                true, "Wisteria hanging from the porch eaves.");
            _arbour = Config.Bind("Grounds", "Wisteria arch",
                true, "A timber arch hung with wisteria over the west path between the two cypresses, on the way to the front door.");
            _saffron = Config.Bind("Grounds", "Saffron crocus patches",
                true, "Patches of purple saffron crocus in the grass round the fort (a new kind of grass, in memory only).");
        }

        /// <summary>An alpha-cut leaf material.</summary>
        static Material Cutout(Shader sh, Texture2D tex, string name, Color tint)
        {
            // Standard is used when found, with sh only as a fallback; _Mode 1 is Standard's
            // cutout mode.
            Material m = new Material(Shader.Find("Standard") ?? sh) { name = "calvotix " + name, mainTexture = tex, color = tint };
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 1f);
            // Pixels with texture alpha under 0.45 are dropped, so leaf shapes cut cleanly without
            // blending.
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.45f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.12f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // The keywords are set by hand because changing _Mode from script does not switch the
            // shader variant.
            m.EnableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 2450 is Unity's AlphaTest queue, so these leaves draw after opaque geometry.
            m.renderQueue = 2450;
            return m;
        }
    }
}
