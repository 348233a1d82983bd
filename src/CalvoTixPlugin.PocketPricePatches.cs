/*
 * Hooks game methods with Harmony and holds the plugin's house settings. A pocket guard detaches
 * items in inventory slots from the house they were saved in, and sends a loaded item that meets
 * an occupied slot to the ground. One-time migrations move old configured prices and fees to the
 * current defaults. Polling ticks push configured prices onto two game houses and their sale
 * boards. The rest builds the text and the entry lists for the in-game book. PocketPatches,
 * FarmPatches and MovePrices bind settings and register patches, and the static patch methods
 * reach plugin state through Instance and return early while it or their setting is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Postfix on ItemRigidbody.EnterInventorySlot, registered in PocketPatches. Once an item
        /// sits in a pocket slot, its saved parent is cleared to -1 if HouseOf finds that parent is
        /// a house, and its transform moves under the floating-origin root. After that it no longer
        /// belongs to the house. Items whose parent is not a house are left as they are.
        /// </summary>
        static void AfterEnterPocket(ItemRigidbody __instance)
        {
            // Every exception is caught and logged, so a failure here never escapes into the
            // game's own slot handling.
            try
            {
                if (Instance == null || Instance._pocketGuard == null || !Instance._pocketGuard.Value
                    || __instance == null) return;
                ShipItem it = __instance.GetShipItem();
                SaveablePrefab sp = it != null ? it.Getsaveable() : null;
                if (sp == null) return;
                // HouseOf returns null for a parent index of 0 or below and for objects that are
                // not houses, so those cases end at the next check.
                int home = sp.GetParentObject();
                SaveableObject o = HouseOf(home);
                if (o == null) return;
                // The root is fetched before anything changes, so a missing root leaves the item
                // still parented rather than half detached.
                Transform root = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
                if (root == null) return;
                sp.SetParentObject(-1);
                // Passing true keeps the item's world position while its parent changes, so
                // nothing visibly jumps.
                it.transform.SetParent(root, true);
                // One static counter is shared by every pocket message and grows on each attempt,
                // so after 40 messages these lines stay quiet.
                if (_pocketNotes++ < 40)
                    Instance.Logger.LogInfo("Merchant Landholdings: '" + ThingName(it) + "' in your pocket let go from house " + home
                        + " ('" + o.name + "') - yours to carry, as a thing carried out of it is.");
            }
            catch (Exception e)
            {
                if (Instance != null && _pocketNotes++ < 40)
                    Instance.Logger.LogWarning("Merchant Landholdings: the pocket guard - " + e.Message);
            }
        }
        /// <summary>
        /// Prefix on GPButtonInventorySlot.InsertItem. When the slot already holds a different
        /// item, the incoming one is placed by SetDownBesidePocket and false is returned, so the
        /// game's insert is skipped. An empty slot, or the same item inserted again, runs the
        /// game's insert unchanged.
        /// </summary>
        static bool BeforePocketInsert(GPButtonInventorySlot __instance, ShipItem item)
        {
            try
            {
                if (Instance == null || Instance._pocketGuard == null || !Instance._pocketGuard.Value
                    || __instance == null || item == null) return true;
                ShipItem cur = __instance.currentItem;
                if (cur == null || cur == item) return true;
                string note = Instance.SetDownBesidePocket(item);
                if (_pocketNotes++ < 40)
                    Instance.Logger.LogInfo("Merchant Landholdings: '" + ThingName(item)
                        + "' was saved in pocket " + __instance.slotIndex + ", which holds '"
                        + ThingName(cur) + "' now - " + note
                        + " (never on top of it: that left a ghost in the circle, r832).");
                // Returning false from a Harmony prefix skips the game's InsertItem, so the
                // occupied slot is never written over.
                return false;
            }
            catch (Exception e)
            {
                if (Instance != null && _pocketNotes++ < 40)
                    Instance.Logger.LogWarning("Merchant Landholdings: the pocket guard (a full pocket) - " + e.Message);
                // If anything throws, the game's own insert goes ahead as if the guard were off.
                return true;
            }
        }
        // A thing that would not go into its full pocket is set down at the player's feet,
        // or on the floor of its house when the player is elsewhere.
        string SetDownBesidePocket(ShipItem it)
        {
            // A missing saveable gives home -1, which HouseOf turns into null, so the item goes to
            // the player's feet.
            SaveablePrefab sp = it.Getsaveable();
            int home = sp != null ? sp.GetParentObject() : -1;
            SaveableObject o = HouseOf(home);
            Collider hcol = o != null ? o.GetComponent<Collider>() : null;
            // The feet branch covers three cases: no house found, a house with no collider to
            // search, or the player standing in that same house.
            if (o == null || hcol == null || (GameState.currentHouse != null
                && GameState.currentHouse.GetComponent<SaveableObject>() == o))
            {
                CharacterController cc = Refs.charController;
                Transform cam = Camera.main != null ? Camera.main.transform : null;
                // Without a character controller the item is not moved; the returned note only
                // goes into the log.
                if (cc == null) return "left where it was saved (no player found)";
                // Bottom of the controller capsule: with position y 10, center y 1 and height 2,
                // feet y is 10 + 1 - 1 = 10.
                Vector3 feetPos = cc.transform.position + cc.center - Vector3.up * (cc.height * 0.5f);
                Vector3 fwd = cam != null ? Vector3.ProjectOnPlane(cam.forward, Vector3.up) : cc.transform.forward;
                // Looking almost straight up or down leaves a flattened vector shorter than 0.1
                // (squared 0.01), too short to give a direction, so the controller's own forward
                // is used.
                if (fwd.sqrMagnitude < 0.01f) fwd = cc.transform.forward;
                fwd.Normalize();
                // The item lands 0.6 units ahead of the feet rather than under the player.
                Vector3 at = feetPos + fwd * 0.6f;
                MoveDown(it, at);
                return "set down at your feet";
            }

            // The highest upward-facing surface over the house's middle that is not an item.
            Bounds hb = hcol.bounds;
            // The ray starts at the top centre of the house collider's bounds.
            Vector3 top = new Vector3(hb.center.x, hb.max.y, hb.center.z);
            // Starting at the bounds' bottom means that, with no qualifying hit, the item is set
            // at the lowest point of the house bounds.
            float best = hb.min.y;
            // The ray is the bounds' height plus 1 long, so it reaches below the house. ~0 tests
            // every layer, and trigger colliders are not reported.
            foreach (RaycastHit h in Physics.RaycastAll(top, Vector3.down, hb.size.y + 1f, ~0, QueryTriggerInteraction.Ignore))
            {
                // A normal with y below 0.6 marks a wall, a steep slope or an underside; only
                // surfaces within about 53 degrees of flat count.
                if (h.collider == null || h.collider.isTrigger || h.normal.y < 0.6f)
                    continue;
                // Loose items and their child colliders are skipped, so the thing is not set on
                // top of another carried object.
                if (((Component)h.collider).GetComponentInParent<ItemRigidbody>() != null
                    || ((Component)h.collider).GetComponent<ShipItem>() != null)
                    continue;
                // With hits at 2.0 and 4.5 the result is 4.5; a hit exactly at the current best is
                // not taken.
                if (h.point.y <= best) continue;
                best = h.point.y;
            }
            Vector3 mid = new Vector3(hb.center.x, best, hb.center.z);

            MoveDown(it, mid);
            return "set on the floor of its house " + home + " ('" + o.name + "'), you being elsewhere";
        }
        /// <summary>
        /// Moves the item so that its lowest point sits 0.05 above the target. With target y 3 and
        /// bottom 5, the step y is 3.05 - 5 = -1.95. Horizontally the transform's position is moved
        /// onto the target's x and z. With no colliders, the transform's y stands in for the
        /// bottom.
        /// </summary>
        static void MoveDown(ShipItem it, Vector3 at)
        {
            Bounds tb;
            float bottom;
            bool hasColliders = ThingBox(it, out tb, out bottom, out _);
            float from = hasColliders ? bottom : it.transform.position.y;
            Vector3 step = new Vector3(at.x - it.transform.position.x, (at.y + 0.05f) - from, at.z - it.transform.position.z);
            MoveThing(it, step);
        }
        /// <summary>
        /// Trims the "(Clone)" suffix for log lines: "Barrel(Clone)" gives "Barrel". A name that
        /// begins with "(Clone)" is kept whole because i must be above 0, and a null item reads "a
        /// thing".
        /// </summary>
        static string ThingName(ShipItem it)
        {
            if (it == null) return "a thing";
            string s = it.name ?? "a thing";
            int i = s.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i > 0 ? s.Substring(0, i) : s).Trim();
        }
        /// <summary>
        /// Resolves a save index to an object only if it is tagged House or carries a
        /// PurchasableBoat with isHouse set. Indexes of 0 or below, a missing manager and lookup
        /// exceptions all give null.
        /// </summary>
        static SaveableObject HouseOf(int index)
        {
            if (index <= 0 || SaveLoadManager.instance == null) return null;
            SaveableObject o = null;
            try { o = SaveLoadManager.instance.GetObject(index); }
            catch (Exception) { return null; }
            if (o == null) return null;
            bool house = ((Component)o).CompareTag("House");
            if (!house)
            {
                PurchasableBoat p = ((Component)o).GetComponent<PurchasableBoat>();
                house = p != null && p.isHouse;
            }
            return house ? o : null;
        }
        /// <summary>
        /// Binds the guard setting, on by default, and patches each target only if it is found. The
        /// patch methods read the setting on every call, so turning it off takes effect without
        /// unpatching.
        /// </summary>
        private void PocketPatches(Harmony harmony)
        {
            _pocketGuard = Config.Bind("Houses", "Pocket things let go from houses", true,
                "A thing put in a pocket circle inside a house stays that house's in the game, and on a later load it is put back into that pocket on top of whatever is there (a ghost in the circle that cannot be taken). With this on, a thing in a pocket is yours to carry (let go from the house the game's way), and a thing that would go into a full pocket on a load is set down at your feet, or on its house's floor, instead.");

            try
            {
                MethodInfo enterSlot = AccessTools.Method(typeof(ItemRigidbody), "EnterInventorySlot");
                if (enterSlot != null)
                    harmony.Patch(enterSlot, postfix: new HarmonyMethod(typeof(CalvoTixPlugin),
                        nameof(AfterEnterPocket)));

                // Priority 800 is Harmony's value for running first, so this prefix is ahead of
                // lower-priority prefixes on InsertItem.
                MethodInfo inserted = AccessTools.Method(typeof(GPButtonInventorySlot), "InsertItem");
                if (inserted != null)
                    harmony.Patch(inserted, prefix: new HarmonyMethod(typeof(CalvoTixPlugin),
                        nameof(BeforePocketInsert))
                    {
                        priority = 800
                    });

                // The warning names EnterInventorySlot when that one is missing, otherwise
                // InsertItem.
                if (enterSlot == null || inserted == null)
                    Logger.LogWarning("Merchant Landholdings: " + (enterSlot == null
                        ? "ItemRigidbody.EnterInventorySlot" : "GPButtonInventorySlot.InsertItem")
                        + " not found - the pocket guard is not fully fitted.");
            }
            catch (Exception e) { Logger.LogWarning("Merchant Landholdings: the pocket guard was not fitted - " + e.Message); }
        }

        /// <summary>
        /// Binds the two house-price settings, then runs a one-time migration of older price
        /// settings, controlled by a stored marker.
        /// </summary>
        private void MovePrices()
        {
            _grcPrice = Config.Bind("Gold Rock City house", "House price in gold", 750, new ConfigDescription(
                "What the game's house in Gold Rock City (house 201, made one house with the two buildings beside it) asks, in gold. The game's own price is 300. Only while 'Rebuilt as one house' is on.",
                new AcceptableValueRange<int>(1, 100000)));
            // Clearing the set flag and the look time makes the next GrcPriceTick apply a changed
            // price at once instead of waiting.
            _grcPrice.SettingChanged += (s, e) => { _grcPriceSet = false; _grcPriceLook = 0f; };
            _fortPrice = Config.Bind("Fort garden", "House price in gold", 800, new ConfigDescription(
                "What the game's house in Fort Aestrin (house 203, with our garden and back door) asks, in gold. The game's own price is 1300.",
                new AcceptableValueRange<int>(1, 100000)));
            _fortPrice.SettingChanged += (s, e) => { _fortPriceSet = false; _fortPriceLook = 0f; };
            // Marker 0 runs every move, 1 runs only the cliff-home move, and 2 or more runs none.
            // It is left at 2, so each move happens at most once.
            ConfigEntry<int> list = Config.Bind("General", "Price list", 0,
                "Internal: which list of house prices older settings were moved to (2 = the list of 15 Nov 2026 with the cliff home at 600). Leave it.");
            if (list.Value >= 2) return;
            List<string> moved = new List<string>();
            if (list.Value < 1)
            {
                // The house entries may be null here, and MovePrice ignores a null entry.
                MovePrice(_sHouse != null ? _sHouse.price : null, 600, "the Sage Hills house", moved);
                MovePrice(_fHouse != null ? _fHouse.price : null, 1000, "the Fey Valley house", moved);
                MovePrice(_chHouse != null ? _chHouse.price : null, 900, "the Chronos house", moved);
            }
            MovePrice(_akPrice, 900, "the Old Ankh cliff home", moved);
            list.Value = 2;
            Logger.LogInfo("Sailwind Farming: prices - the list of 15 Nov: " + (moved.Count == 0
                ? "nothing to move (no setting held an old price)."
                : string.Join(", ", moved.ToArray()) + "."));
        }

        // Moves a bought-log fee once from one of its old defaults to the current default.
        private void MoveSawFee(ConfigEntry<int> fee, ConfigEntry<int> list, int listNow, string what, string coin, params int[] olds)
        {
            // Nothing happens, not even a marker change, if either entry is null or the marker has
            // already reached listNow.
            if (fee == null || list == null || list.Value >= listNow) return;
            int was = fee.Value;
            int def = (int)fee.DefaultValue;
            // Moves only a value found among the listed olds that is not already the default. With
            // olds {20, 30}, value 30 and default 25, the fee becomes 25; a value of 40 stays.
            bool move = was != def && Array.IndexOf(olds, was) >= 0;
            if (move) fee.Value = def;
            // The marker advances even when nothing moved, so a fee the player sets later is never
            // overridden.
            list.Value = listNow;
            Logger.LogInfo("Merchant Landholdings: " + what + "'s fee for bought logs " + (move
                ? "moved once from the old default " + was + " to " + def + " " + coin + " (Ned, 25 Nov)."
                : "is " + was + " " + coin + " - nothing to move."));
        }

        /// <summary>
        /// A value equal to the old default is treated as never chosen by the player. With value
        /// 600 and default 750, the entry becomes 750 and "… 600 -&gt; 750 gold" is recorded. Any
        /// other value, or a default equal to old, is left alone.
        /// </summary>
        static void MovePrice(ConfigEntry<int> e, int old, string what, List<string> moved)
        {
            if (e == null || e.Value != old) return;
            int def = (int)e.DefaultValue;
            if (def == old) return;
            e.Value = def;
            moved.Add(what + " " + old + " -> " + def + " gold");
        }

        /// <summary>
        /// Applies the fort price once. While the house is not found, it looks again no more than
        /// once every 5 seconds of game time. After success, _fortPriceSet stops further work until
        /// the setting's change handler clears it. The Gold Rock City price is tried first on every
        /// call.
        /// </summary>
        private void GamePricesTick()
        {
            GrcPriceTick();
            if (_fortPrice == null || _fortPriceSet || Time.time < _fortPriceLook) return;
            _fortPriceLook = Time.time + 5f;
            SaveableObject o = FortHouse();
            if (o == null) return;
            PurchasableBoat pb = o.GetComponent<PurchasableBoat>();
            if (pb == null) return;
            int was = pb.price;
            int boards = SetGamePrice(pb, _fortPrice.Value);
            // The flag is set only after a price was written, so a missing house or
            // PurchasableBoat keeps the retries going.
            _fortPriceSet = true;
            Logger.LogInfo("Sailwind Farming: the Fort Aestrin house (the game's house 203) asks " + pb.price + " gold (was " + was + "); "
                + boards + " sale board(s) repainted" + (pb.isPurchased() ? " - it is already yours." : "."));
        }

        private void GrcPriceTick()
        {
            // The same polling as the fort price, with one more condition: it only runs while the
            // _grcOn setting is on.
            if (_grcPrice == null || _grcPriceSet || Time.time < _grcPriceLook || _grcOn == null || !_grcOn.Value) return;
            _grcPriceLook = Time.time + 5f;
            SaveableObject o = GrcHouse();
            if (o == null) return;
            PurchasableBoat pb = o.GetComponent<PurchasableBoat>();
            if (pb == null) return;
            int was = pb.price;
            int boards = SetGamePrice(pb, _grcPrice.Value);
            _grcPriceSet = true;
            Logger.LogInfo("Sailwind Farming: the Gold Rock City house (the game's house 201) asks " + pb.price + " gold (was " + was + "); "
                + boards + " sale board(s) repainted" + (pb.isPurchased() ? " - it is already yours." : "."));
        }

        // Sets a house's price and repaints every sale board that sells it; returns the boards repainted.
        internal static int SetGamePrice(PurchasableBoat pb, int price)
        {
            // The price goes into the PurchasableBoat first, then matching boards are relabelled.
            if (pb == null) return 0;
            pb.price = price;
            int n = 0;
            // FindObjectsOfTypeAll also returns inactive objects, so boards that are switched off
            // are repainted too.
            foreach (GPButtonPurchaseBoat button in Resources.FindObjectsOfTypeAll<GPButtonPurchaseBoat>())
            {
                if (button != null && button.boat == pb && button.priceText != null)
                {
                    button.priceText.text = "FOR SALE\n\n" + price + " gold";
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Each Patch call passes the type, the method name, the prefix name and then the postfix
        /// name; a null means no patch of that kind.
        /// </summary>
        private void FarmPatches(Harmony harmony)
        {
            Patch(harmony, typeof(SaveLoadManager), nameof(SaveLoadManager.SaveModData), null, nameof(AfterSaveNotes));
            Patch(harmony, typeof(SaveLoadManager), nameof(SaveLoadManager.LoadModData), null, nameof(AfterLoadNotes));
            Patch(harmony, typeof(CrateSealUI), nameof(CrateSealUI.ShowUI), nameof(BeforeCrateSeal));
            Patch(harmony, typeof(StartMenu), "LateUpdate", nameof(BeforeStartMenu));
            Patch(harmony, typeof(ShopItemSpawner), nameof(ShopItemSpawner.SpawnItem), null, nameof(AfterShopSpawn));
            Patch(harmony, typeof(ShipItemCrate), "OnLoad", null, nameof(AfterCrateOnLoad));
            ArmFoods(harmony);
            ArmPots(harmony);
            ArmPlanters(harmony);

            try
            {
                // GetPrice is looked up by its exact parameter list of one ShipItem, so a
                // different overload is not picked up.
                MethodInfo gsp = AccessTools.Method(typeof(Shopkeeper), nameof(Shopkeeper.GetPrice), new Type[] { typeof(ShipItem) });
                if (gsp != null) harmony.Patch(gsp, postfix: new HarmonyMethod(typeof(CalvoTixPlugin), nameof(AfterShopPrice)));
                else Logger.LogWarning("CalvoTix: Shopkeeper.GetPrice not found - a crate of food sells as the game prices it.");
            }
            catch (Exception e) { Logger.LogWarning("CalvoTix: the shop price for crates of food - " + e.Message); }
        }

        // The new foods and the grog: follows an installed Vittles if there is one, else arms them itself.
        void ArmFoods(Harmony harmony)
        {
            // The flag is set before any work, so a second call never arms twice, even if the
            // first attempt failed.
            if (_foodsArmed || harmony == null) return;
            _foodsArmed = true;
            bool vittlesFollows = false;
            try
            {
                // Looks for another installed plugin by its id. If it is loaded and Follow accepts
                // its assembly, that plugin carries the foods and this one does not arm them
                // itself.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.alsatra.sailwind.vittles",
                        out BepInEx.PluginInfo vi) && vi != null && vi.Instance != null)
                {
                    vittlesFollows = SailwindProvisions.Provisions.Follow(vi.Instance.GetType().Assembly,
                        Logger, "Sailwind Farming");
                    // A followed plugin older than 1.0.42 is logged as an error, and a note is
                    // stored in PendingNote.
                    if (vittlesFollows && vi.Metadata != null
                        && vi.Metadata.Version < new Version(1, 0, 42))
                    {
                        Logger.LogError("Sailwind Farming " + Info.Metadata.Version
                            + " is running beside Vittles " + vi.Metadata.Version
                            + ", which does not know the foods' own save numbers - update Vittles to 1.0.42"
                            + " or newer (the two are made to be updated together).");
                        SailwindProvisions.Provisions.PendingNote = "Update Vittles to 1.0.42 or newer: this Merchant Landholdings needs it.";
                    }
                }
            }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: looking for Vittles - " + e.Message); }
            // Arming happens only when nothing is being followed, and a failure is logged with its
            // full exception.
            try { if (!vittlesFollows) SailwindProvisions.Provisions.Arm(harmony, Logger, "Sailwind Farming", true); }
            catch (Exception e) { Logger.LogError("Sailwind Farming: the new foods and grog could not start - " + e); }

            // The stored-items prefix is registered whether or not another plugin is followed, at
            // priority 800.
            Patch(harmony, typeof(BoatLocalItems), "SpawnCachedItems", nameof(BeforeStoredItems),
                null, 800);
        }
        /// <summary>
        /// Runs before BoatLocalItems.SpawnCachedItems. Errors from KeepPot are swallowed so the
        /// game's spawning still runs.
        /// </summary>
        static void BeforeStoredItems()
        {
            SailwindProvisions.Provisions.KeepFoodsNow();
            try { if (Instance != null) Instance.KeepPot(true); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns false, with a warning, when the method is not found or patching throws. The
        /// priority is applied only to the prefix and only when it is 0 or more, so -1 keeps
        /// Harmony's default. The warning names the prefix, or the postfix when there is no prefix.
        /// </summary>
        bool Patch(Harmony harmony, Type t, string method, string prefix, string postfix = null, int prefixPriority = -1)
        {
            var m = AccessTools.Method(t, method);
            if (m == null) { Logger.LogWarning("CalvoTix: " + t.Name + "." + method + " not found - " + (prefix ?? postfix) + " is not hooked."); return false; }
            try
            {
                HarmonyMethod pre = prefix != null ? new HarmonyMethod(typeof(CalvoTixPlugin), prefix) : null;
                if (pre != null && prefixPriority >= 0) pre.priority = prefixPriority;
                harmony.Patch(m,
                    prefix:  pre,
                    postfix: postfix != null ? new HarmonyMethod(typeof(CalvoTixPlugin), postfix) : null);
                return true;
            }
            catch (Exception ex) { Logger.LogWarning("CalvoTix: " + t.Name + "." + method + " could not be hooked - " + ex.Message); return false; }
        }

        // While the book is open, Esc and F10 close it instead of reaching the start menu
        static bool BeforeStartMenu()
        {
            // With the book closed, the menu's LateUpdate runs as usual.
            if (!_bookOpen || Instance == null) return true;
            // Returning false skips StartMenu.LateUpdate for this frame, so the key that closes
            // the book does not also act on the menu.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.F10)) { Instance.CloseBook(); return false; }
            return true;
        }

        // The book's left-hand list: guides, then plots, then the seeds that can be sown here.
        List<Entry> Entries()
        {
            List<Entry> list = new List<Entry>();
            // Catalogue, planner and chooser modes each return their own list instead of the farm
            // list.
            if (IsCatalogue) return CatalogueEntries();
            if (IsPlanner) return PlannerEntries();
            if (IsChooser) return ChooserEntries();
            for (int i = 0; i < GuideTitles.Length; i++)
                list.Add(new Entry { kind = EntryKind.Guide, index = i });
            for (int i = 0; i < Plots.Length; i++)
                if (_bookOnly == null || _bookOnly(i))
                    list.Add(new Entry { kind = EntryKind.Plot, index = i });
            // && binds tighter than ||, so a native field crop is always listed, and any other
            // field crop needs at least one seed and must not be homeOnly.
            for (int i = 0; i < Lines.Length; i++)
                if (Lines[i].field && (Native(i) || _seeds[i] > 0 && !Lines[i].homeOnly))
                    list.Add(new Entry { kind = EntryKind.Seed, index = i });
            return list;
        }

        /// <summary>
        /// Lowercased names joined for prose: three crops read "a, b and c", one reads as itself,
        /// and none gives "none".
        /// </summary>
        string NativeList()
        {
            List<string> names = new List<string>();
            for (int i = 0; i < Lines.Length; i++)
                if (Lines[i].field && Native(i)) names.Add(Lines[i].name.ToLower());
            if (names.Count == 0) return "none";
            if (names.Count == 1) return names[0];
            return string.Join(", ", names.GetRange(0, names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        /// <summary>
        /// Any kind that is not Guide, Seed, Owned or Tree is treated as a plot index into Plots.
        /// </summary>
        string EntryName(Entry e)
        {
            if (e.kind == EntryKind.Guide) return GuideTitle(e.index);
            if (e.kind == EntryKind.Seed) return Cap(SeedName(e.index));
            if (e.kind == EntryKind.Owned) return PlannerName(e.index);
            if (e.kind == EntryKind.Tree)
            {
                PlKind k = PlKindOf(e.index);
                return k == null ? "?" : k.name;
            }
            string name = Plots[e.index].name;
            // A leading "the " is dropped before capitalising.
            if (name.StartsWith("the ")) name = name.Substring(4);
            // Garden plots show their crop after a colon once planted (planted 0 or more). Other
            // plots are numbered from index + 1, so index 2 reads "3. " then the capitalised name.
            if (_site.garden)
                return Cap(name) + (_plots[e.index].planted >= 0 ? ": " + Crop(e.index) : "");
            return (e.index + 1) + ". " + Cap(name);
        }

        /// <summary>
        /// The mode checks come first; a garden site then replaces only the first two guide titles.
        /// </summary>
        string GuideTitle(int i)
        {
            if (IsCatalogue) return "The Seed Catalogue";
            if (IsPlanner) return PlannerTitle(i);
            if (IsChooser) return _chooseSmall ? "A small tree" : "Plant a tree here";
            if (_site.garden && i == 0) return "How the garden works";
            if (_site.garden && i == 1) return "The plots";
            return GuideTitles[i];
        }

        /// <summary>
        /// Returns null for pages 3, 5 and above 6, so GuideText falls back to its general seasons
        /// and store pages there. The garden's fees come from PlantFee(0, 0) and FertCost(0, 0).
        /// </summary>
        string GardenGuide(int i)
        {
            int fee = PlantFee(0, 0); int fert = FertCost(0, 0);
            switch (i)
            {
                case 0: return "The garden behind your house in Fort Aestrin has three plots, each with its little sign. They come with the house. Plant them from this book, and the harvest is kept for you to claim. Claimed crates are set out " + _site.padText + ". There is no manager: this book is the garden's own.";
                case 1: return "The plots are not sold on their own: buy the house and all three are yours. A plot costs " + fee + " " + LocalName + " to plant and " + fert + " for a level of fertilizer, a quarter of a big field's. It yields as much as a small field: " + _yield.Value + " crates, more or fewer by the season.";
                case 2: return "Plant a plot to start a rotation. The planting fee - " + fee + " " + LocalName + " - pays for seed and hands. A crop grows for " + _growDays.Value + " days and yields " + _yield.Value + " crates, more or fewer by the season it was planted in. While a crop grows you can pay ahead for the next rotation; it starts by itself when this one comes in, even while you are away at sea.";
                case 4: return "Fertilizer is worked into the crop in the ground. Each level adds a crate to its harvest, up to 3 levels, and costs " + fert + " " + LocalName + " a plot. It is used up by the harvest.";
                // Mathf.Max(1, …) makes a setting of 0 still read as 1 field change.
                case 6: return "A plot keeps its own seed from one rotation to the next. " + _site.name + "'s own crops (" + NativeList() + ") need no seed here, only the planting fee: open a crop's seed page and sow it in an empty plot, or choose Change crop on the plot's own page. A crop from another island needs its seed: buy a crate from that island's farm manager, sail it here and carry it to this table. It is put by, and this book gets " + Mathf.Max(1, _seedChanges.Value) + " field changes to that crop. No seed is sold here.";
                default: return null;
            }
        }

        /// <summary>
        /// Each site's own guide is asked in turn, and the first non-null text wins. A null falls
        /// through to the general pages, and the default case also answers page 6 and any higher
        /// index.
        /// </summary>
        string GuideText(int i)
        {
            if (IsCatalogue) return CatalogueGuide();
            if (IsPlanner) return PlannerGuideAt(i);
            if (IsChooser) return ChooserGuide();
            if (_site == _grcFarm) { string s0 = GrcGuide(i); if (s0 != null) return s0; }

            if (_site.garden) { string s9 = GardenGuide(i); if (s9 != null) return s9; }
            if (_site == _ankhFarm) { string s8 = AnkhGuide(i); if (s8 != null) return s8; }
            if (_site == _fireFishFarm) { string s4fe = FireFishGuide(i); if (s4fe != null) return s4fe; }
            if (_site == _kiciaFarm) { string s4c = KiciaGuide(i); if (s4c != null) return s4c; }
            if (_site == _tkFarm) { string s4t = TkGuide(i); if (s4t != null) return s4t; }
            if (_site == _chFarm) { string s4 = ChGuide(i); if (s4 != null) return s4; }
            switch (i)
            {
                case 0: return "The farm on " + _site.name + " sells its fields and orchards. Buy a plot and plant it, and its harvest comes into the farm's store for you to claim and carry to market. All of it is done from this book, which is this island's own: choose a plot on the left to see it and work it.";
                // Oasis prices its big plots at twice _fieldPrice: with a field price of 500, each
                // costs 1000 Gold Lions.
                case 1: return _site == _oasisFarm
                        ? "Oasis's four fields and two coconut plantations are big. Each costs " + (_fieldPrice.Value * 2) + " Gold Lions, here or at the sign by its gate; its planting fee and fertilizer cost 2 times a small plot's, and it yields 2 times the crates. The west lime orchard costs " + _fieldPrice.Value + " Gold Lions. A plot you buy is yours for good. Land is paid in Gold Lions; the work on it in " + LocalName + "."
                        : "Each field and orchard costs " + _fieldPrice.Value + " Gold Lions, here or at the sign by its gate. A plot you buy is yours for good. Land is paid in Gold Lions; the work on it in " + LocalName + "." + (_site == _saffronFarm ? " The vineyard comes with the outpost." : "");
                case 2: return "Plant a plot to start a rotation. The planting fee - " + _plantFee.Value + " " + LocalName + " for a small plot - pays for seed and hands. A crop grows for " + _growDays.Value + " days and yields " + _yield.Value + " crates, more or fewer by the season it was planted in. While a crop grows you can pay ahead for the next rotation; it starts by itself when this one comes in, even while you are away at sea.";
                case 3: return SeasonsGuide();
                case 4: return "Fertilizer is worked into the crop in the ground. Each level adds a crate to its harvest, up to 3 levels, and costs " + _fertFee.Value + " " + LocalName + " for a small plot. It is used up by the harvest.";
                case 5: return "The harvest comes into the farm's store. The store holds 2 harvests a plot; with that many waiting the plot waits too. A harvest keeps " + _keepDays.Value + " days and then spoils. Claim it and the crates are set out " + _site.padText + ".";
                default: return "A field keeps its own seed from one rotation to the next. " + _site.name + "'s own crops (" + NativeList() + ") need no seed here, only the planting fee: open a crop's seed page and sow it in an empty field, or choose Change crop on the field's own page. A crop from another island needs its seed: buy a crate from that island's farm manager, sail it here and carry it within 10 m of this manager. He takes it, and this book gets " + Mathf.Max(1, _seedChanges.Value) + " field changes to that crop. The seed on his table is " + _site.name + " seed, for farms on other islands. Orchards keep their trees.\n* More farms, with more seed, are coming.";
            }
        }

        /// <summary>
        /// Maps a onto b, then pairs children by index down the whole tree. Only as many children
        /// as the smaller count are paired, so extra children on either side are left unmapped.
        /// Keys already in the map are overwritten.
        /// </summary>
        static void Pair(Transform a, Transform b, Dictionary<Transform, Transform> map)
        {
            map[a] = b;
            int n = Mathf.Min(a.childCount, b.childCount);
            for (int i = 0; i < n; i++) Pair(a.GetChild(i), b.GetChild(i), map);
        }

    }
}
