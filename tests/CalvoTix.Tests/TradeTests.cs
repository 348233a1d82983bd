/*
 * Drives the running game through its own pointer, gold and save system to check what the plug-in
 * sells and how the bought things behave, from boards and farm books to pots and pockets. Each
 * test finds its button or shopkeeper through the shared Game fixture, saves the world to the
 * Before slot, acts by clicking, handing items over and stepping frames, and reads results from
 * gold, notes, object state and book text. Most tests load Before again in a finally block, so the
 * next test starts without the purchases; tests that check saves also write After and load it
 * back. The helpers at the end find objects by type name, object name, island and text, and return
 * the note a click brought up, so the asserts can compare plain strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalvoTix.Tests
{
    // What the plug-in sells a player and what he does with it: houses and barns at their sale
    // boards, the new foods and grog in the game's item list and saves, the clay pots and tree
    // planters of Sen'na's gardener, and the farms' plots worked from the farm book up to the
    // crates of the harvest and what a shop pays for them.
    [Collection("game")]
    public sealed class TradeTests
    {
        /// <summary>
        /// Index into PlayerGold.currency that the house boards and field signs charge, as the
        /// asserts on gold show; where a test sets the whole array, the gold it puts at this index
        /// is what those boards and signs spend.
        /// </summary>
        private const int Gold = 3;
        // Save slots of these tests' own.
        private const int Before = 31, After = 32;

        /// <summary>
        /// Shared by every test of the "game" collection: the tests reach islands with Visit and
        /// count every wait in frames with Frames, so the length of a wait depends on the frame
        /// rate.
        /// </summary>
        private readonly Game _game;

        public TradeTests(Game game)
        {
            _game = game;
        }

        // ---- houses for sale ----------------------------------------------------------------

        [Theory]
        [InlineData(17, "MaleficSaleSign", "board", "Buy the barn")]
        [InlineData(17, "MaleficSaleSign", "board", "Buy the house")]
        [InlineData(35, "MaleficSaleSign", "board", "Buy the house")]
        [InlineData(13, "MaleficSaleSign", "board", "Buy the house")]
        [InlineData(20, "BarnSaleSign", "board", "")]
        [InlineData(42, "OutpostSaleSign", "board", "")]
        [InlineData(25, "MaleficSaleSign", "board", "")]
        [InlineData(28, "MaleficSaleSign", "board", "Buy the hut house")]
        [InlineData(28, "MaleficSaleSign", "board", "Buy the storage hut")]
        [InlineData(40, "MaleficSaleSign", "board", "")]
        [InlineData(1, "GPButtonPurchaseBoat", "sale board", "")]
        public void ABoardSellsItsHouseOnlyForItsPriceThenTheDoorOpensAndTheSaveKeepsItBought(int island, string kind, string name, string says)
        {
            // A board is picked only if its text starts with the given words; an empty says
            // matches any board of that kind and name on the island.
            GoPointerButton board = _game.Visit(island, () => Active(island, kind, name, says));
            Assert.NotNull(board);
            // The door the board hangs on (or beside it, on the door's hinge); the game's own board
            // sells a house of the game's (Gold Rock City's 201), which has no door of the plug-in's.
            GoPointerButton door = board is GPButtonPurchaseBoat ? null : board.transform.parent.parent.GetComponentInChildren<GoPointerButton>();
            // The price is the first word of the board's last text line: "FOR SALE\n\n500 gold"
            // gives 500.
            int price = int.Parse(board.GetComponentInChildren<TextMesh>().text.Split('\n').Last().Split(' ')[0]);
            // Everything done before the finally block is undone by loading this slot.
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // One gold short: the board must refuse with its note and leave all the gold where
                // it was.
                PlayerGold.currency[Gold] = price - 1;
                Assert.Equal("Not enough gold", Click(board));
                Assert.Equal(price - 1, PlayerGold.currency[Gold]);
                Assert.True(board.gameObject.activeInHierarchy, "the board came down unpaid");
                // The && keeps Turns from being called when there is no door; each Turns is a
                // click, so it would move an open door.
                Assert.False(door != null && Turns(door), "the door opened while the house is for sale");
                // Seven over the price, so exactly 7 left proves the board took the price and
                // nothing more.
                PlayerGold.currency[Gold] = price + 7;
                Click(board);
                Assert.Equal(7, PlayerGold.currency[Gold]);
                Assert.False(board.gameObject.activeInHierarchy, "the board still hangs on a bought house");
                // Each Turns clicks the door once: this one opens it, the next one shuts it, so
                // the door is back as it was before the save.
                Assert.True(door == null || Turns(door), "the door of a bought house stays shut");
                Assert.True(door == null || Turns(door), "the door did not shut again");
                // After holds the purchase; loading Before and then After checks that the purchase
                // lives only in the later save.
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(Before);
                // The checks wait two frames after each load before reading the door or the board.
                _game.Frames(2);
                // For a game board, whether the house counts as bought is read from its
                // PurchasableBoat instead of a door.
                Assert.False(door != null ? Turns(door) : Bought(board), "the house is open after loading a save from before the purchase");
                SaveLoadManager.instance.LoadGame(After);
                _game.Frames(2);
                Assert.True(door != null ? Turns(door) : Bought(board), "the save made after the purchase does not keep the house bought");
            }
            finally
            {
                // Runs even when an assert fails, so a failed test still leaves the world as it
                // was before the purchase.
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        // The old church at Aestra Abbey (its model a blank placeholder, without doors) has its board
        // on a post; its plots come with it after ten seconds of play, their first crops planted free.
        [Fact]
        public void TheOldChurchsBoardSellsItOnlyForItsPriceThenItsPlotsComeWithItAndTheSaveKeepsThem()
        {
            // Uses the same board search as the other houses; only the church's board is asked for
            // here.
            GoPointerButton board = _game.Visit(34, () => Active(34, "MaleficSaleSign", "board"));
            Assert.NotNull(board);
            // The board's parent is the sign; its being active is how this test reads whether the
            // church is for sale.
            GameObject sign = board.transform.parent.gameObject;
            // Unlike the other boards, the church's price is read from the second text line, not
            // the last.
            int price = int.Parse(board.GetComponentInChildren<TextMesh>().text.Split('\n')[1].Split(' ')[0]);
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                PlayerGold.currency[Gold] = price - 1;
                Assert.Equal("Not enough gold", Click(board));
                Assert.True(sign.activeInHierarchy, "the board came down unpaid");
                PlayerGold.currency[Gold] = price + 7;
                Click(board);
                Assert.Equal(7, PlayerGold.currency[Gold]);
                Assert.False(sign.activeInHierarchy, "the board still hangs on a bought church");
                // Waits out the ten seconds before saving, so the After save already holds the
                // plots that come with the church.
                _game.Frames(330);
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(Before);
                _game.Frames(2);
                Assert.True(sign.activeInHierarchy, "the board is not back after loading a save from before the purchase");
                SaveLoadManager.instance.LoadGame(After);
                _game.Frames(2);
                Assert.False(sign.activeInHierarchy, "the save made after the purchase does not keep the church bought");
                OpenAtPlot(34, "Aestra Abbey", "3. West garden bed");
                // BookText reads the page again after the plot was opened, so both lines are taken
                // from the plot's own page.
                Assert.Contains("Growing: Carrots", BookText());
                Assert.Contains("Owner: you, with the church", BookText());
            }
            finally
            {
                // Closed before the load so no open book is left for the next test; CloseBook does
                // nothing if the book is shut.
                CloseBook();
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void MaleficsSaleSwitchedOffTakesTheBoardDownAndOpensTheDoorsFreeAndSwitchedOnPutsThemBack()
        {
            GoPointerButton board = _game.Visit(17, () => Active(17, "MaleficSaleSign", "board"));
            Assert.NotNull(board);
            GameObject sign = board.transform.parent.gameObject;
            // Here the door is the sign's parent itself, as on the boards of the theory test
            // above.
            GoPointerButton door = board.transform.parent.parent.GetComponent<GoPointerButton>();
            ConfigEntry<bool> sale = Setting<bool>("Mount Malefic farm", "House and barn for sale");
            // With no gold at all, a door that opens proves it did so for free.
            PlayerGold.currency[Gold] = 0;
            try
            {
                // The houses' tick runs every two seconds.
                sale.Value = false;
                _game.Frames(70);
                Assert.False(sign.activeInHierarchy, "the board hangs on with the sale off");
                // Open then shut again, as in the theory test, so the door is shut before the sale
                // comes back on.
                Assert.True(Turns(door), "the door stays shut with the sale off");
                Assert.True(Turns(door), "the door did not shut again");
                sale.Value = true;
                _game.Frames(70);
                Assert.True(sign.activeInHierarchy, "the board did not come back with the sale on again");
                // Turns is false when the click leaves the door within 45 degrees of where it was,
                // so a locked door passes.
                Assert.False(Turns(door), "the door opens unpaid with the sale on again");
                Assert.Equal(0, PlayerGold.currency[Gold]);
            }
            finally
            {
                // This test saves nothing, so the sale is put back through its setting even after
                // a failed assert.
                sale.Value = true;
            }
        }

        [Theory]
        [InlineData(1, 201, "Gold Rock City house")]
        [InlineData(15, 203, "Fort garden")]
        public void AGameHousesBoardAndPriceFollowItsPriceSetting(int island, int house, string section)
        {
            ConfigEntry<int> price = Setting<int>(section, "House price in gold");
            int was = price.Value;
            // The board is found only while its text shows the current setting, so a board already
            // showing another price is not accepted.
            GPButtonPurchaseBoat board = _game.Visit(island, () => GameBoard(house, was));
            Assert.NotNull(board);
            try
            {
                // With a setting of 500 the board must read "FOR SALE\n\n389 gold" one frame
                // later, and the house's price must be 389 too.
                price.Value = was - 111;
                _game.Frames(1);
                Assert.Equal("FOR SALE\n\n" + (was - 111) + " gold", board.priceText.text);
                Assert.Equal(was - 111, board.boat.price);
            }
            finally
            {
                price.Value = was;
            }
            // After the setting is restored the board must show the old price again; the test
            // fails here if the change did not go back.
            Assert.NotNull(_game.Visit(island, () => GameBoard(house, was)));
        }

        [Fact]
        public void FortAestrinsHouseIsBoughtForItsSettingsPriceAndThenItsGardenPlotIsTheOwnersToPlant()
        {
            int price = Setting<int>("Fort garden", "House price in gold").Value;
            GPButtonPurchaseBoat board = _game.Visit(15, () => GameBoard(203, price));
            Assert.NotNull(board);
            // Only checks the garden book can be opened on the island; OpenGardenPlot below clicks
            // it.
            Assert.NotNull(_game.Visit(15, () => Active(15, "OutpostButton", "open", "Open the garden book")));
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // Gold for the house plus 7 at the gold index, and 100 at index 2, which pays for
                // planting: 50 taken leaves 50.
                PlayerGold.currency = new[] { 0, 0, 100, price + 7 };
                OpenGardenPlot();
                // Before the purchase the plot is not the player's yet, and its page says it comes
                // with the house.
                Assert.Contains("Comes with the house", BookText());
                CloseBook();
                Click(board);
                Assert.Equal(7, PlayerGold.currency[Gold]);
                // The garden's tick runs every two seconds.
                _game.Frames(70);
                OpenGardenPlot();
                Assert.Contains("Owner: you, with the house", BookText());
                // The plant button is found by the start of its label, since the label carries the
                // price.
                Assert.StartsWith("Plot 1 planted for 50 ", Click(BookButton("Plant (50 ")));
                Assert.Equal(50, PlayerGold.currency[2]);
            }
            finally
            {
                CloseBook();
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void ACrateSetDownInABoughtHouseIsKeptByItAndComesBackToItsPlaceAfterASaveAndLoad()
        {
            GoPointerButton board = _game.Visit(17, () => Active(17, "MaleficSaleSign", "board"));
            Assert.NotNull(board);
            // Gathered before the click, so the one house among them that is bought afterwards is
            // the one this board sold; Single throws unless exactly one changed.
            PurchasableBoat[] forSale = Object.FindObjectsOfType<PurchasableBoat>().Where(p => !p.isPurchased()).ToArray();
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                PlayerGold.currency[Gold] = 100000;
                Click(board);
                PurchasableBoat house = forSale.Single(p => p.isPurchased());
                // The house's scene index is what a crate it keeps carries as its parent object in
                // the save, which the search after the load relies on.
                int index = house.GetComponent<SaveableObject>().sceneIndex;
                // Set down on the floor in the middle of its room (under the roof, at the board's
                // height).
                Vector3 middle = house.GetComponents<Collider>().First(c => c.isTrigger).bounds.center;
                // Cast down from the board's height over the room's middle, against every layer
                // but ignoring triggers, so it hits the floor and not the room's trigger; it fails
                // if no floor is within 5 units.
                Assert.True(Physics.Raycast(new Vector3(middle.x, board.transform.position.y, middle.z), Vector3.down, out RaycastHit floor, 5f, ~0, QueryTriggerInteraction.Ignore));
                // Raised 0.225 above the floor, so the crate is set down on it and not into it.
                Vector3 at = floor.point + Vector3.up * 0.225f;
                GameObject crate = Object.Instantiate(PrefabsDirectory.instance.directory[29], at, Quaternion.identity);
                crate.SetActive(true);
                // Marked sold so it counts as the player's, and registered so the save writes it.
                crate.GetComponent<ShipItem>().sold = true;
                crate.GetComponent<SaveablePrefab>().RegisterToSave();
                // The house looks at its things once a second.
                _game.Frames(40);
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                // After the load, the crate is found as the prefab with index 29 whose parent
                // object is the house; the position check then shows the house put it back where
                // it stood.
                SaveablePrefab back = _game.Visit(17, () => SaveLoadManager.instance.GetCurrentPrefabs().FirstOrDefault(p => p.prefabIndex == 29 && p.GetParentObject() == index));
                Assert.NotNull(back);
                Assert.True(Vector3.Distance(at, back.transform.position) < 0.01f, "the crate came back at " + back.transform.position + ", not " + at);
            }
            finally
            {
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void APlayerLoadedOverOpenWaterStandsOnTheLoadGuardsPadForAMinuteOfPlay()
        {
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // Out at sea, half way between two islands.
                GameWorld.Player.position = Vector3.Lerp(Refs.islands[1].position, Refs.islands[6].position, 0.5f) + Vector3.up * 3f;
                _game.Frames(1);
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                _game.Frames(30);
                GameObject pad = GameObject.Find("Sailwind load guard pad");
                Assert.NotNull(pad);
                // The player's feet must rest 0.2 above the pad's origin, so the pad was laid
                // under the loaded player.
                Assert.True(Vector3.Distance(pad.transform.position + Vector3.up * 0.2f, Feet()) < 0.01f, "the pad is not under the player's feet");
                // Unity's overloaded == makes a destroyed object compare equal to null, so this
                // holds once the pad has been taken away.
                _game.Frames(1800);
                Assert.True(pad == null, "the pad is still there after a minute of play");
            }
            finally
            {
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void APlayerWhoDropsStraightDownAfterTheFirstMinuteIsPutBackAndHeldOnAPadOfItsOwn()
        {
            SaveLoadManager.instance.SaveGame(Before);
            GameObject floor = null;
            try
            {
                // Out at sea, on a floor that is taken away after the first minute of play.
                GameWorld.Player.position = Vector3.Lerp(Refs.islands[1].position, Refs.islands[6].position, 0.5f) + Vector3.up * 3f;
                _game.Frames(1);
                Vector3 feet = Feet();
                floor = new GameObject("floor");
                // A box 0.4 high centred 0.2 below the feet, so its top is level with the feet and
                // the player stands on it through the save and load.
                floor.transform.position = feet - Vector3.up * 0.2f;
                floor.AddComponent<BoxCollider>().size = new Vector3(2f, 0.4f, 2f);
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                // Longer than the first minute's 1800 frames, so the pad laid after this drop
                // cannot be the load's.
                _game.Frames(1950);
                Object.Destroy(floor);
                // The floor is gone and the player is moved 3 units down, the drop the guard must
                // catch.
                GameWorld.Player.position += Vector3.down * 3f;
                _game.Frames(10);
                GameObject pad = GameObject.Find("Sailwind load guard pad");
                Assert.NotNull(pad);
                _game.Frames(60);
                // Sixty frames on the pad is still there, though the first minute is long over.
                Assert.True(pad != null, "the pad laid after the drop is taken away at once, as the first minute is over");
                // Within 0.1 of the feet measured before the save: the guard put the player back
                // where he stood on the floor.
                Assert.True(Vector3.Distance(feet, Feet()) < 0.1f, "the player is not held where he stood");
            }
            finally
            {
                // The floor is destroyed here as well, so it is not left at sea when an assert
                // fails before the Destroy above.
                if (floor != null) Object.Destroy(floor);
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        // The player's feet, as the load guard measures them.
        private static Vector3 Feet()
        {
            CharacterController body = Refs.charController;
            // The controller's centre in world space, less half its height, is the bottom of its
            // capsule: centre (0, 1, 0) and height 2 put the feet at the transform's origin.
            return body.transform.TransformPoint(body.center) - Vector3.up * body.height * 0.5f;
        }

        // ---- the new foods and grog ---------------------------------------------------------

        [Fact]
        public void TheNewFoodsAndGrogStandAtTheirNumbersAndAFoodInASaveComesBackWhenTheListWasFilledAfresh()
        {
            // The foods take the item numbers 3000 to 3003 in this order and the grog 3050; each
            // food's SaveablePrefab must carry its own number, as the save looks items up by it.
            GameObject[] list = PrefabsDirectory.instance.directory;
            string[] foods = { "cabbage", "peas", "lime", "ship's biscuit" };
            for (int i = 0; i < foods.Length; i++)
            {
                Assert.Equal(foods[i], list[3000 + i].name);
                Assert.NotNull(list[3000 + i].GetComponent<ShipItemFood>());
                Assert.Equal(3000 + i, list[3000 + i].GetComponent<SaveablePrefab>().prefabIndex);
            }
            Assert.Equal("barrel of grog", list[3050].name);
            // The grog barrel has no Good component.
            Assert.Null(list[3050].GetComponent<Good>());
            // A cabbage of the player's, saved; then the game fills its item list anew, without
            // the foods, as it does when it loads.
            GameObject cabbage = Object.Instantiate(list[3000], GameWorld.Player.position + Vector3.forward, Quaternion.identity);
            cabbage.SetActive(true);
            cabbage.GetComponent<SaveablePrefab>().RegisterToSave();
            SaveLoadManager.instance.SaveGame(After);
            // Keeps only the first 3000 entries, cutting off every new food and the grog before
            // the load.
            PrefabsDirectory.instance.directory = list.Take(3000).ToArray();
            // The load must bring the cabbage back by its number 3000 and put the grog's entry at
            // 3050 again, though the list was cut.
            SaveLoadManager.instance.LoadGame(After);
            SaveablePrefab back = SaveLoadManager.instance.GetCurrentPrefabs().FirstOrDefault(p => p.prefabIndex == 3000);
            Assert.NotNull(back);
            Assert.StartsWith("cabbage", back.name);
            Assert.NotNull(back.GetComponent<ShipItemFood>());
            Assert.Equal("barrel of grog", PrefabsDirectory.instance.directory[3050].name);
        }

        // ---- the farm book and plots ----------------------------------------------------------

        [Fact]
        public void AFieldIsBoughtAtItsSignForGoldSownFromTheBookAndItsHarvestClaimedAsCrates()
        {
            GoPointerButton sign = _game.Visit(42, () => Active(42, "OutpostButton", "board", "Buy the north field for "));
            Assert.NotNull(sign);
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // 99 gold is one short of the field's 100; the 100 at index 0 pays for sowing the
                // cucumbers, so both slots end at 0.
                PlayerGold.currency = new[] { 100, 0, 0, 99 };
                Assert.StartsWith("Not enough", Click(sign));
                Assert.Equal(99, PlayerGold.currency[Gold]);
                PlayerGold.currency[Gold] = 100;
                Assert.StartsWith("Bought the north field", Click(sign));
                Assert.Equal(0, PlayerGold.currency[Gold]);
                OpenAtPlot(42, "Saffron", "1. North field");
                Click(BookButton("Change crop"));
                Assert.StartsWith("The north field sown with cucumbers for 100", Click(BookButton("Sow cucumbers (100 ")));
                Assert.Equal(0, PlayerGold.currency[0]);
                Assert.Contains("Days to harvest: 30", BookText());
                // 29 days on, one short of the 30 the page gave, the claim button only reads
                // "Claim harvest".
                GameState.day += 29;
                // Waited before the page is read again after the day was moved on.
                _game.Frames(40);
                Assert.Equal("Claim harvest", BookButton("Claim").GetComponentInChildren<TextMesh>().text);
                GameState.day += 1;
                _game.Frames(40);
                // On the 30th day the label names the harvest; Claim returns the crates that were
                // not there before the click.
                List<ShipItemCrate> crates = Claim("Claim 3 crates of cucumbers");
                Assert.Equal(3, crates.Count);
                // Each of the 3 crates is marked sold, is named for cucumbers and holds 30.
                Assert.All(crates, c => Assert.True(c.sold && c.name == "crate of cucumbers" && Mathf.Approximately(c.amount, 30f)));
                Assert.Contains("Harvest in storage: none", BookText());
            }
            finally
            {
                CloseBook();
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void AShopPaysForAClaimedCrateOfFoodItsFoodsWorthOfWhatIsLeftLessAFifth()
        {
            GoPointerButton sign = _game.Visit(42, () => Active(42, "OutpostButton", "board", "Buy the north field for "));
            Assert.NotNull(sign);
            // The shopkeeper on island 42's scenery, told apart from other keepers by its name and
            // its parent's name.
            Shopkeeper keeper = Object.FindObjectsOfType<Shopkeeper>().First(k => k.name == "shopkeeper" && k.transform.parent.name == "island 42 scenery");
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                List<ShipItemCrate> crates = CucumberCrates(sign);
                int cucumber = PrefabsDirectory.instance.directory[151].GetComponent<ShipItem>().value;
                // A full crate holds 30; one with half of them eaten, 15.
                Assert.Equal(Mathf.RoundToInt(cucumber * 30 * 0.8f), Hand(crates[0], keeper));
                // The crate's amount is lowered to 15, as if half the cucumbers were eaten.
                crates[1].amount = 15f;
                Assert.Equal(Mathf.RoundToInt(cucumber * 15 * 0.8f), Hand(crates[1], keeper));
            }
            finally
            {
                CloseBook();
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        // ---- the Land Planner -------------------------------------------------------------------

        [Fact]
        public void TheLandPlannerOpenedFromItsTabListsThePlotsBoughtOnEachFarmAndOpensAPlotsPage()
        {
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // Checked first, while the player owns no plots.
                Assert.Contains("none yet", OpenPlanner());
                CloseBook();
                // Every coin is at the gold index, which pays for both field signs; the sowing
                // slot at index 0 is left empty, as nothing is sown here.
                PlayerGold.currency = new[] { 0, 0, 0, 200 };
                Click(_game.Visit(42, () => Active(42, "OutpostButton", "board", "Buy the north field for ")));
                Click(_game.Visit(17, () => Active(17, "OutpostButton", "board", "Buy the south field for ")));
                // One field on Saffron and one on island 17 make two plots on two farms.
                Assert.Contains("2 plots on 2 farms", OpenPlanner());
                // The first page lists each plot by its farm and number; the button opens that
                // plot's page.
                Click(BookButton("Saffron 1"));
                Assert.Contains("Plot: 1. North field", BookText());
            }
            finally
            {
                CloseBook();
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        // ---- the pockets ------------------------------------------------------------------------

        [Fact]
        public void ACrateKeptInAHouseIsLetGoInAPocketAndOneComingBackToAFullPocketIsSetDown()
        {
            GoPointerButton sign = _game.Visit(42, () => Active(42, "OutpostButton", "board", "Buy the north field for "));
            ConfigEntry<bool> guard = Setting<bool>("Houses", "Pocket things let go from houses");
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // The harvest set out in the estate is kept by it; the player walks up to it.
                List<ShipItemCrate> crates = CucumberCrates(sign);
                // Waited before the crate's parent is read, so the estate has taken the claimed
                // crates as its own.
                _game.Frames(40);
                int house = crates[0].Getsaveable().GetParentObject();
                Assert.True(house > 0, "the claimed crate is not kept by the estate");
                // Set beside the crate and a little up, close enough to take it in hand.
                GameWorld.Player.position = crates[0].transform.position + new Vector3(1.5f, 0.8f, 0f);
                Pocket(crates[0], 0);
                _game.Frames(40);
                // With the guard on, a crate put in a pocket is let go: its parent object becomes
                // -1.
                Assert.Equal(-1, crates[0].Getsaveable().GetParentObject());
                // Without the guard a crate stays its house's in a pocket, and on a load it comes
                // back to that pocket when the house puts its things back - after the player
                // filled it.
                guard.Value = false;
                Pocket(crates[1], 1);
                // Turned back on straight away; crates[1] went into its pocket with the guard off,
                // so it stays the house's.
                guard.Value = true;
                Assert.Equal(house, crates[1].Getsaveable().GetParentObject());
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                // After the load, whatever pocket 0 holds is taken out with an empty hand and put
                // in pocket 1, so pocket 1 is full when the house puts its crate back.
                ShipItem mine = Pocket(0).currentItem;
                Pointer().Click(Pocket(0));
                Pocket(mine, 1);
                // The crates the house keeps, read afresh on each call, since the load makes new
                // objects.
                Func<ShipItemCrate[]> kept = () => Object.FindObjectsOfType<ShipItemCrate>().Where(c => c.Getsaveable().GetParentObject() == house).ToArray();
                // The present game's crates go at the end of the frame.
                _game.Frames(1);
                // Polls a frame at a time, at most 300 frames, until the house keeps two crates.
                for (int i = 0; i < 300 && kept().Length < 2; i++) _game.Frames(1);
                Assert.Equal(2, kept().Length);
                Assert.Same(mine, Pocket(1).currentItem);
                // Both kept crates are in no pocket: the one coming back to the full pocket was
                // set down instead, and the player's item was left in pocket 1.
                Assert.All(kept(), c => Assert.Equal(-1, c.GetCurrentInventorySlot()));
            }
            finally
            {
                guard.Value = true;
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        // ---- Sen'na's clay pots and tree planters ----------------------------------------------

        [Theory]
        [InlineData("tree planter", "Tree planter price")]
        [InlineData("clay pot of earth", "Potted plant pot price")]
        public void SennasGardenerSellsHisTreePlanterAndClayPotAtTheirPrice(string thing, string price)
        {
            Shopkeeper gardener = _game.Visit(28, () => Object.FindObjectsOfType<Shopkeeper>().FirstOrDefault(k => k.name == "Sen'na farm manager"));
            Assert.NotNull(gardener);
            // An unsold one of the gardener's wares, matched by the start of its name.
            ShipItem item = _game.Visit(28, () => Object.FindObjectsOfType<ShipItem>().FirstOrDefault(i => i.name.StartsWith(thing) && !i.sold));
            Assert.NotNull(item);
            int asked = Setting<int>("Senna farm", price).Value;
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // The gardener's own currency gets five more than the setting's price.
                PlayerGold.currency[(int)gardener.currency] = asked + 5;
                // Hand returns the change in that currency, so exactly the price must be taken.
                Assert.Equal(-asked, Hand(item, gardener));
                Assert.True(item.sold, thing + " was not sold");
            }
            finally
            {
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void ATreePlanterSetDownOnNoOnesLandIsRefusedAndByAHouseOfThePlayersTakesTheGamesPalmNailedThroughASave()
        {
            Shopkeeper gardener = _game.Visit(28, () => Object.FindObjectsOfType<Shopkeeper>().FirstOrDefault(k => k.name == "Sen'na farm manager"));
            ShipItem planter = _game.Visit(28, () => Object.FindObjectsOfType<ShipItem>().FirstOrDefault(i => i.name.StartsWith("tree planter") && !i.sold));
            Assert.NotNull(planter);
            SaveLoadManager.instance.SaveGame(Before);
            // The camera's turn is kept and put back in the finally block, as the test tilts the
            // head down.
            Transform head = Camera.main.transform;
            Quaternion ahead = head.localRotation;
            try
            {
                PlayerGold.currency[(int)gardener.currency] = 100000;
                // Bought with plenty of money; the price itself is checked by the theory test
                // above.
                Hand(planter, gardener);
                // Carried to Lion's Fang, by the house for sale there.
                Hold(planter);
                GoPointerButton board = _game.Visit(6, () => Active(6, "MaleficSaleSign", "board"));
                Assert.NotNull(board);
                // A few steps east of the town's mooring, looking at the ground before him.
                GameWorld.Player.position += Vector3.right * 4f;
                // Tilted 60 degrees down, so the player looks at the ground ahead where the
                // planter is to go.
                head.localRotation = Quaternion.Euler(60f, 0f, 0f);
                Assert.StartsWith("Not your property", SetDown());
                // Exactly the price on the board's second line, so the purchase leaves no gold.
                PlayerGold.currency[Gold] = int.Parse(board.GetComponentInChildren<TextMesh>().text.Split('\n')[1].Split(' ')[0]);
                Click(board);
                Hold(planter);
                // Null means no note came: by a house of the player's the planter is set down
                // without being refused.
                Assert.Null(SetDown());
                // Let go, the planter asks for its tree.
                _game.Frames(60);
                // Turns up to six pages right until the palm's button shows; the tree is chosen on
                // the page the planter opened.
                for (int page = 0; page < 6 && BookButton("Coconut palm") == null; page++) Click(BookPage("page right"));
                Click(BookButton("Coconut palm"));
                Assert.StartsWith("A coconut palm is planted", Click(BookButton("Plant here")));
                Assert.True(planter.nailed, "a planter planted out of doors is not nailed");
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                _game.Frames(40);
                // Single throws unless exactly one sold planter stands in the loaded world.
                ShipItem back = Object.FindObjectsOfType<ShipItem>().Single(i => i.name.StartsWith("tree planter") && i.sold);
                Assert.Contains("coconut palm", back.description);
                Assert.True(back.nailed, "the planter came back from the save un-nailed");
            }
            finally
            {
                head.localRotation = ahead;
                CloseBook();
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void AClayPotTakesACrateOfPotSeedFromTheCatalogueOnceIsWateredFromABottleGivesItsTobaccoAndKeepsItsCropThroughASave()
        {
            // A bottle of water from the Saffron market's tables, carried to Sen'na.
            Shopkeeper stallholder = _game.Visit(42, () => Object.FindObjectsOfType<Shopkeeper>().FirstOrDefault(k => k.shopArea != null && k.shopArea.itemsForSale.OfType<ShipItemBottle>().Any()));
            Assert.NotNull(stallholder);
            ShipItemBottle bottle = stallholder.shopArea.itemsForSale.OfType<ShipItemBottle>().First();
            SaveLoadManager.instance.SaveGame(Before);
            float timescale = Sun.sun.timescale;
            try
            {
                PlayerGold.currency[(int)stallholder.currency] = 1000;
                // Hand is negative when the keeper took money, so the bottle was paid for.
                Assert.True(Hand(bottle, stallholder) < 0, "the bottle was not bought");
                Hold(bottle);
                GoPointerButton catalogue = _game.Visit(28, () => Active(28, "OutpostButton", "open", "Open the Sailwind Seed Catalogue"));
                Assert.NotNull(catalogue);
                // A pot of the player's, kept in his save.
                Vector3 at = GameWorld.Player.position + Vector3.forward;
                // Last picks the final entry of that name in the item list, the pot whose item is
                // saved.
                GameObject pot = Object.Instantiate(PrefabsDirectory.instance.directory.Last(g => g != null && g.name == "clay pot of earth"), at, Quaternion.identity);
                pot.SetActive(true);
                pot.GetComponent<SaveablePrefab>().RegisterToSave();
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                // The loaded pot nearest to where it was placed; the load makes new objects, so it
                // is looked up again.
                ShipItem mine = PotAt(at);
                _game.Frames(20);
                // The bought bottle is found again after the load by being the one marked sold.
                ShipItemBottle water = Object.FindObjectsOfType<ShipItemBottle>().First(b => b.sold);
                Assert.Contains("Empty", mine.description);
                // Only index 1 gets money, which the catalogue charges for seed.
                PlayerGold.currency = new[] { 0, 100000, 0, 0 };
                ShipItemCrate blue = BuySeed("Blue tobacco");
                ShipItemCrate cave = BuySeed("Cave mushroom");
                Assert.StartsWith("That does not grow in a pot", UseOn(cave, mine));
                // Unity's overloaded != is false for a destroyed object; the refused crate must
                // still exist.
                Assert.True(cave != null, "a refused crate of seed was used up");
                Assert.StartsWith("blue tobacco planted", UseOn(blue, mine));
                // The accepted crate must have been destroyed, so it compares equal to null.
                Assert.True(blue == null, "the crate of seed was not used up");
                ShipItemCrate more = BuySeed("Blue tobacco");
                Assert.StartsWith("Something grows there already", UseOn(more, mine));
                UseOn(water, mine);
                // One bottle gives the pot 5 water out of 15.
                Assert.StartsWith("Water: 5 / 15", mine.description);
                // Time runs a day a second: four watered days grow the tobacco full and ready.
                Sun.sun.timescale = 24f;
                // 150 frames at a day a second let the tobacco grow, then time goes back to its
                // old pace before the harvest.
                _game.Frames(150);
                Sun.sun.timescale = timescale;
                Hold(mine);
                // The use key on the held pot picks its crop; the pot is then let go, and the
                // picked box lies in the world as the player's.
                Pointer().AltClick();
                Pointer().DropItem();
                Assert.Equal("You pick a box of blue tobacco.", NotificationUi.instance.shown.Last());
                Assert.Contains(Object.FindObjectsOfType<ShipItem>(), i => i.sold && i.name.StartsWith("blue tobacco"));
                _game.Frames(20);
                Assert.Contains("blue tobacco", mine.description, StringComparison.OrdinalIgnoreCase);
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                _game.Frames(20);
                // The pot keeps its crop through another save and load, found again by where it
                // was placed.
                Assert.Contains("blue tobacco", PotAt(at).description, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                Sun.sun.timescale = timescale;
                CloseBook();
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        // ---- the farmers' market at Saffron ----------------------------------------------------

        [Fact]
        public void SaffronsMarketStallSellsAFoodForItsPriceAndRefusesAPlayerShortOfIt()
        {
            Shopkeeper keeper = _game.Visit(42, () => Object.FindObjectsOfType<Shopkeeper>().FirstOrDefault(k => k.name == "the farmers' market stallholder"));
            Assert.NotNull(keeper);
            // Found only among the stall's wares, by a name that starts with "carrot".
            ShipItem carrot = _game.Visit(42, () => keeper.shopArea.itemsForSale.FirstOrDefault(i => i != null && i.name.StartsWith("carrot")));
            Assert.NotNull(carrot);
            // The carrot's price is the value of the item at number 150 in the item list.
            int price = PrefabsDirectory.instance.directory[150].GetComponent<ShipItem>().value;
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                PlayerGold.currency[Gold] = price - 1;
                // A refused sale moves no money, so Hand returns 0.
                Assert.Equal(0, Hand(carrot, keeper));
                Assert.False(carrot.sold, "the carrot was sold to a player short of its price");
                Assert.Equal("Not enough money", NotificationUi.instance.shown.Last());
                PlayerGold.currency[Gold] = price + 5;
                Assert.Equal(-price, Hand(carrot, keeper));
                Assert.True(carrot.sold, "the carrot was not sold");
            }
            finally
            {
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        // ---- little helpers -------------------------------------------------------------------

        private static string Path(Transform t)
        {
            // Names joined from the root down with slashes, so "farm book/pages/x" can be matched
            // against any object under a book's pages.
            return t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
        }

        // An active button of the plug-in's kind on the island, on an object of that name (whose
        // description starts so).
        private static GoPointerButton Active(int island, string kind, string name, string says = "")
        {
            // Matched on the type's name as a string; an island counts if the button is under its
            // transform or under scenery whose parentIslandIndex is that island (a null from ?.
            // never equals it). A null description counts as empty, which matches only an empty
            // says.
            return Object.FindObjectsOfType<GoPointerButton>().FirstOrDefault(b => b.GetType().Name == kind && b.name == name
                && b.gameObject.activeInHierarchy && (b.transform.IsChildOf(Refs.islands[island]) || b.GetComponentInParent<IslandSceneryScene>()?.parentIslandIndex == island)
                && (b.description ?? "").StartsWith(says));
        }

        // The game's own house sold at its board is bought, as the game keeps it.
        private static bool Bought(GoPointerButton board)
        {
            // The cast throws for any other board, so this is only for the game's own house
            // boards, where no door was found.
            return ((GPButtonPurchaseBoat)board).boat.isPurchased();
        }

        // The game's own sale board of the house of that save number, showing that price.
        private static GPButtonPurchaseBoat GameBoard(int house, int price)
        {
            // Returns null while the board shows any other price, so it finds the board only once
            // the price has reached it.
            return Object.FindObjectsOfType<GPButtonPurchaseBoat>().FirstOrDefault(b => b.boat.GetComponent<SaveableObject>().sceneIndex == house
                && b.priceText.text == "FOR SALE\n\n" + price + " gold");
        }

        private ConfigEntry<T> Setting<T>(string section, string key)
        {
            // Fails the test with the section and key when no such setting is found.
            Assert.True(_game.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry), section + " / " + key);
            return entry;
        }

        private static GoPointer Pointer()
        {
            // Looked up anew on each call, as a load can make the scene's objects anew.
            return Object.FindObjectOfType<GoPointer>();
        }

        // A click with an empty hand, and the note it brought up (null: none).
        private string Click(GoPointerButton button)
        {
            Assert.NotNull(button);
            // Notes are counted first, so a note already shown before the click is not returned.
            int seen = NotificationUi.instance.shown.Count;
            // Empties the hand first, so the click is a plain click and not a use of a held item.
            Pointer().DropItem();
            Pointer().Click(button);
            _game.Frames(1);
            return NotificationUi.instance.shown.Count > seen ? NotificationUi.instance.shown.Last() : null;
        }

        // Clicks the door and lets it swing: true when it turned (opened or shut).
        private bool Turns(GoPointerButton door)
        {
            Quaternion was = door.transform.rotation;
            Click(door);
            _game.Frames(30);
            // After 30 frames the door must have swung more than 45 degrees; a smaller movement
            // counts as not turning.
            return Quaternion.Angle(was, door.transform.rotation) > 45f;
        }

        private static void Hold(ShipItem item)
        {
            // The pointer takes the item in hand wherever it is, with no walk to it.
            Pointer().PickUpItem(item);
        }

        private static GPButtonInventorySlot Pocket(int index)
        {
            // Single throws unless exactly one pocket has that index.
            return Object.FindObjectsOfType<GPButtonInventorySlot>().Single(p => p.slotIndex == index);
        }

        // The item taken in hand and put in the pocket.
        private static void Pocket(ShipItem item, int index)
        {
            Hold(item);
            // Clicking the pocket with the item in hand puts it there.
            Pointer().Click(Pocket(index));
        }

        // The held item used on a thing; the note it brought up.
        private string UseOn(ShipItem held, ShipItem on)
        {
            int seen = NotificationUi.instance.shown.Count;
            Hold(held);
            Pointer().Click(on);
            // The hand is emptied after the use, so the next action starts with an empty hand.
            Pointer().DropItem();
            _game.Frames(1);
            return NotificationUi.instance.shown.Count > seen ? NotificationUi.instance.shown.Last() : null;
        }

        // The held planter set down where the player looks, with the use key pressed twice (to
        // choose its place, then to set it down); the note it brought up.
        private string SetDown()
        {
            int seen = NotificationUi.instance.shown.Count;
            // Frames are stepped between the presses so each press is taken on its own.
            _game.Frames(2);
            Pointer().AltClick();
            _game.Frames(2);
            Pointer().AltClick();
            _game.Frames(1);
            return NotificationUi.instance.shown.Count > seen ? NotificationUi.instance.shown.Last() : null;
        }

        // The thing handed to the keeper: the coins he gives for it (less: takes).
        private int Hand(ShipItem item, Shopkeeper keeper)
        {
            // The coin index is the keeper's own currency; Hand reads the difference in it.
            int coin = (int)keeper.currency, had = PlayerGold.currency[coin];
            Hold(item);
            Pointer().Click(keeper);
            Pointer().DropItem();
            // Having 17, a thing sold for 12 leaves 5, giving -12; a refusal gives 0, a sale to
            // the keeper a positive sum.
            return PlayerGold.currency[coin] - had;
        }

        // The player's clay pot standing there.
        private static ShipItem PotAt(Vector3 at)
        {
            // The nearest of the player's sold pots; First throws if there is none.
            return Object.FindObjectsOfType<ShipItem>().Where(i => i.name.StartsWith("clay pot of earth") && i.sold)
                .OrderBy(i => Vector3.Distance(i.transform.position, at)).First();
        }

        // ---- the farm book ----

        // The open book's buttons.
        private static IEnumerable<GoPointerButton> BookButtons()
        {
            // Only active OutpostButtons under a book's pages, so buttons of a closed book or of
            // other pages are left out.
            return Object.FindObjectsOfType<GoPointerButton>().Where(b => b.gameObject.activeInHierarchy
                && b.GetType().Name == "OutpostButton" && Path(b.transform).Contains("farm book/pages/"));
        }

        private static GoPointerButton BookButton(string label)
        {
            // Null when no label starts so, which the page-turning loops use as their condition.
            return BookButtons().FirstOrDefault(b => b.GetComponentsInChildren<TextMesh>().Any(t => t.text.StartsWith(label)));
        }

        private static GoPointerButton BookPage(string name)
        {
            // First throws when the page button is missing, so turning a page of a closed book
            // fails the test.
            return BookButtons().First(b => b.name == name);
        }

        private static string BookText()
        {
            // The page's main text sits in the text mesh at "farm book/pages/island names"; the
            // test reads every page's lines from it.
            return Object.FindObjectsOfType<TextMesh>().First(t => Path(t.transform).EndsWith("farm book/pages/island names")).text;
        }

        // Opens the site's farm book and turns to the plot.
        private void OpenAtPlot(int island, string site, string plot)
        {
            Click(Active(island, "OutpostButton", "open", "Open the " + site + " farm book"));
            // Turns at most six pages right looking for the plot's button.
            for (int page = 0; page < 6 && BookButton(plot) == null; page++) Click(BookPage("page right"));
            Click(BookButton(plot));
        }

        // Tab opens the Tab panel, and its Land Planner tab the planner (the farm book under the
        // game's managers): the planner's first page.
        private string OpenPlanner()
        {
            // Waits one frame after Tab, before the tab is clicked.
            EngineHost.PressKey(KeyCode.Tab);
            _game.Frames(1);
            Click(Object.FindObjectsOfType<GoPointerButton>().FirstOrDefault(b => b.name == "Land Planner tab"));
            return BookText();
        }

        // Opens the Fort Aestrin garden's book at its first plot.
        private void OpenGardenPlot()
        {
            Click(Active(15, "OutpostButton", "open", "Open the garden book"));
            // Plot 1 is on the second page, so one page is turned first.
            Click(BookPage("page right"));
            Click(BookButton("Plot 1"));
        }

        private void CloseBook()
        {
            GoPointerButton close = BookButtons().FirstOrDefault(b => b.name == "close");
            // Clicks close only when a book is open, so it can be called from any finally block.
            if (close != null) Click(close);
        }

        // Saffron's north field bought at its sign, sown with cucumbers and, 30 days on, its
        // harvest claimed: the crates set out.
        private List<ShipItemCrate> CucumberCrates(GoPointerButton sign)
        {
            // 100 gold for the field sign and 100 at index 0 for sowing; the 30 days then ripen
            // the cucumbers at once.
            PlayerGold.currency = new[] { 100, 0, 0, 100 };
            Click(sign);
            OpenAtPlot(42, "Saffron", "1. North field");
            Click(BookButton("Change crop"));
            Click(BookButton("Sow cucumbers"));
            GameState.day += 30;
            _game.Frames(40);
            List<ShipItemCrate> crates = Claim("Claim 3 crates of cucumbers");
            CloseBook();
            return crates;
        }

        // Claims the plot's harvest from its open page: the crates it set out.
        private List<ShipItemCrate> Claim(string label)
        {
            // Crates that were there before the click are left out, so only the claimed ones are
            // returned.
            HashSet<ShipItemCrate> had = new HashSet<ShipItemCrate>(Object.FindObjectsOfType<ShipItemCrate>());
            Click(BookButton(label));
            return Object.FindObjectsOfType<ShipItemCrate>().Where(c => !had.Contains(c)).ToList();
        }

        // Buys a crate of the seed from the open Seed Catalogue at Sen'na: the crate set out.
        private ShipItemCrate BuySeed(string seed)
        {
            Click(Active(28, "OutpostButton", "open", "Open the Sailwind Seed Catalogue"));
            // Six turns left bring the book to its first page, so the search for the seed starts
            // from there whatever page it was on.
            for (int page = 0; page < 6; page++) Click(BookPage("page left"));
            for (int page = 0; page < 6 && BookButton(seed) == null; page++) Click(BookPage("page right"));
            Click(BookButton(seed));
            HashSet<ShipItemCrate> had = new HashSet<ShipItemCrate>(Object.FindObjectsOfType<ShipItemCrate>());
            Click(BookButton("Buy a crate of "));
            CloseBook();
            // Single throws unless the purchase set out exactly one new crate.
            return Object.FindObjectsOfType<ShipItemCrate>().Single(c => !had.Contains(c));
        }
    }
}
