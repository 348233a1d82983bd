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
        private const int Gold = 3;
        // Save slots of these tests' own.
        private const int Before = 31, After = 32;

        private readonly Game _game;

        public TradeTests(Game game)
        {
            _game = game;
        }

        // ---- houses for sale ----------------------------------------------------------------

        [Theory]
        [InlineData(17, "MaleficSaleSign", "Buy the barn")]
        [InlineData(17, "MaleficSaleSign", "Buy the house")]
        [InlineData(35, "MaleficSaleSign", "Buy the house")]
        [InlineData(13, "MaleficSaleSign", "Buy the house")]
        [InlineData(20, "BarnSaleSign", "")]
        [InlineData(42, "OutpostSaleSign", "")]
        public void ABoardSellsItsHouseOnlyForItsPriceThenTheDoorOpensAndTheSaveKeepsItBought(int island, string kind, string says)
        {
            GoPointerButton board = _game.Visit(island, () => Active(island, kind, "board", says));
            Assert.NotNull(board);
            GameObject sign = board.transform.parent.gameObject;
            GoPointerButton door = board.transform.parent.parent.GetComponent<GoPointerButton>();
            int price = int.Parse(board.GetComponentInChildren<TextMesh>().text.Split('\n')[1].Split(' ')[0]);
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                PlayerGold.currency[Gold] = price - 1;
                Assert.Equal("Not enough gold", Click(board));
                Assert.Equal(price - 1, PlayerGold.currency[Gold]);
                Assert.True(sign.activeInHierarchy, "the board came down unpaid");
                Assert.False(Turns(door), "the door opened while the house is for sale");
                PlayerGold.currency[Gold] = price + 7;
                Click(board);
                Assert.Equal(7, PlayerGold.currency[Gold]);
                Assert.False(sign.activeInHierarchy, "the board still hangs on a bought house");
                Assert.True(Turns(door), "the door of a bought house stays shut");
                Assert.True(Turns(door), "the door did not shut again");
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(Before);
                _game.Frames(2);
                Assert.False(Turns(door), "the door opens after loading a save from before the purchase");
                SaveLoadManager.instance.LoadGame(After);
                _game.Frames(2);
                Assert.True(Turns(door), "the save made after the purchase does not keep the house bought");
            }
            finally
            {
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void MaleficsSaleSwitchedOffTakesTheBoardDownAndOpensTheDoorsFreeAndSwitchedOnPutsThemBack()
        {
            GoPointerButton board = _game.Visit(17, () => Active(17, "MaleficSaleSign", "board"));
            Assert.NotNull(board);
            GameObject sign = board.transform.parent.gameObject;
            GoPointerButton door = board.transform.parent.parent.GetComponent<GoPointerButton>();
            ConfigEntry<bool> sale = Setting<bool>("Mount Malefic farm", "House and barn for sale");
            PlayerGold.currency[Gold] = 0;
            try
            {
                // The houses' tick runs every two seconds.
                sale.Value = false;
                _game.Frames(70);
                Assert.False(sign.activeInHierarchy, "the board hangs on with the sale off");
                Assert.True(Turns(door), "the door stays shut with the sale off");
                Assert.True(Turns(door), "the door did not shut again");
                sale.Value = true;
                _game.Frames(70);
                Assert.True(sign.activeInHierarchy, "the board did not come back with the sale on again");
                Assert.False(Turns(door), "the door opens unpaid with the sale on again");
                Assert.Equal(0, PlayerGold.currency[Gold]);
            }
            finally
            {
                sale.Value = true;
            }
        }

        // ---- the new foods and grog ---------------------------------------------------------

        [Fact]
        public void TheNewFoodsAndGrogStandAtTheirNumbersAndAFoodInASaveComesBackWhenTheListWasFilledAfresh()
        {
            GameObject[] list = PrefabsDirectory.instance.directory;
            string[] foods = { "cabbage", "peas", "lime", "ship's biscuit" };
            for (int i = 0; i < foods.Length; i++)
            {
                Assert.Equal(foods[i], list[3000 + i].name);
                Assert.NotNull(list[3000 + i].GetComponent<ShipItemFood>());
                Assert.Equal(3000 + i, list[3000 + i].GetComponent<SaveablePrefab>().prefabIndex);
            }
            Assert.Equal("barrel of grog", list[3050].name);
            Assert.Null(list[3050].GetComponent<Good>());
            // A cabbage of the player's, saved; then the game fills its item list anew, without
            // the foods, as it does when it loads.
            GameObject cabbage = Object.Instantiate(list[3000], GameWorld.Player.position + Vector3.forward, Quaternion.identity);
            cabbage.SetActive(true);
            cabbage.GetComponent<SaveablePrefab>().RegisterToSave();
            SaveLoadManager.instance.SaveGame(After);
            PrefabsDirectory.instance.directory = list.Take(3000).ToArray();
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
                GameState.day += 29;
                _game.Frames(40);
                Assert.Equal("Claim harvest", BookButton("Claim").GetComponentInChildren<TextMesh>().text);
                GameState.day += 1;
                _game.Frames(40);
                List<ShipItemCrate> crates = Claim("Claim 3 crates of cucumbers");
                Assert.Equal(3, crates.Count);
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
            Shopkeeper keeper = Object.FindObjectsOfType<Shopkeeper>().First(k => k.name == "shopkeeper" && k.transform.parent.name == "island 42 scenery");
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                List<ShipItemCrate> crates = CucumberCrates(sign);
                int cucumber = PrefabsDirectory.instance.directory[151].GetComponent<ShipItem>().value;
                // A full crate holds 30; one with half of them eaten, 15.
                Assert.Equal(Mathf.RoundToInt(cucumber * 30 * 0.8f), Hand(crates[0], keeper));
                crates[1].amount = 15f;
                Assert.Equal(Mathf.RoundToInt(cucumber * 15 * 0.8f), Hand(crates[1], keeper));
            }
            finally
            {
                CloseBook();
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
            ShipItem item = _game.Visit(28, () => Object.FindObjectsOfType<ShipItem>().FirstOrDefault(i => i.name.StartsWith(thing) && !i.sold));
            Assert.NotNull(item);
            int asked = Setting<int>("Senna farm", price).Value;
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                PlayerGold.currency[(int)gardener.currency] = asked + 5;
                Assert.Equal(-asked, Hand(item, gardener));
                Assert.True(item.sold, thing + " was not sold");
            }
            finally
            {
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Fact]
        public void AClayPotTakesACrateOfPotSeedFromTheCatalogueOnceAndKeepsItsCropThroughASave()
        {
            GoPointerButton catalogue = _game.Visit(28, () => Active(28, "OutpostButton", "open", "Open the Sailwind Seed Catalogue"));
            Assert.NotNull(catalogue);
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // A pot of the player's, kept in his save.
                Vector3 at = GameWorld.Player.position + Vector3.forward;
                GameObject pot = Object.Instantiate(PrefabsDirectory.instance.directory.Last(g => g != null && g.name == "clay pot of earth"), at, Quaternion.identity);
                pot.SetActive(true);
                pot.GetComponent<SaveablePrefab>().RegisterToSave();
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                ShipItem mine = PotAt(at);
                _game.Frames(20);
                Assert.Contains("Empty", mine.description);
                PlayerGold.currency = new[] { 0, 100000, 0, 0 };
                ShipItemCrate blue = BuySeed("Blue tobacco");
                ShipItemCrate cave = BuySeed("Cave mushroom");
                Assert.StartsWith("That does not grow in a pot", UseOn(cave, mine));
                Assert.True(cave != null, "a refused crate of seed was used up");
                Assert.StartsWith("blue tobacco planted", UseOn(blue, mine));
                Assert.True(blue == null, "the crate of seed was not used up");
                ShipItemCrate more = BuySeed("Blue tobacco");
                Assert.StartsWith("Something grows there already", UseOn(more, mine));
                _game.Frames(20);
                Assert.Contains("blue tobacco", mine.description, StringComparison.OrdinalIgnoreCase);
                SaveLoadManager.instance.SaveGame(After);
                SaveLoadManager.instance.LoadGame(After);
                _game.Frames(20);
                Assert.Contains("blue tobacco", PotAt(at).description, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                CloseBook();
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        // ---- little helpers -------------------------------------------------------------------

        private static string Path(Transform t)
        {
            return t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
        }

        // An active button of the plug-in's kind on the island, on an object of that name (whose
        // description starts so).
        private static GoPointerButton Active(int island, string kind, string name, string says = "")
        {
            return Object.FindObjectsOfType<GoPointerButton>().FirstOrDefault(b => b.GetType().Name == kind && b.name == name
                && b.gameObject.activeInHierarchy && b.transform.IsChildOf(Refs.islands[island]) && (b.description ?? "").StartsWith(says));
        }

        private ConfigEntry<T> Setting<T>(string section, string key)
        {
            Assert.True(_game.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry), section + " / " + key);
            return entry;
        }

        private static GoPointer Pointer()
        {
            return Object.FindObjectOfType<GoPointer>();
        }

        // A click with an empty hand, and the note it brought up (null: none).
        private string Click(GoPointerButton button)
        {
            Assert.NotNull(button);
            int seen = NotificationUi.instance.shown.Count;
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
            return Quaternion.Angle(was, door.transform.rotation) > 45f;
        }

        private static void Hold(ShipItem item)
        {
            Pointer().PickUpItem(item);
        }

        // The held item used on a thing; the note it brought up.
        private string UseOn(ShipItem held, ShipItem on)
        {
            int seen = NotificationUi.instance.shown.Count;
            Hold(held);
            Pointer().Click(on);
            Pointer().DropItem();
            _game.Frames(1);
            return NotificationUi.instance.shown.Count > seen ? NotificationUi.instance.shown.Last() : null;
        }

        // The thing handed to the keeper: the coins he gives for it (less: takes).
        private int Hand(ShipItem item, Shopkeeper keeper)
        {
            int coin = (int)keeper.currency, had = PlayerGold.currency[coin];
            Hold(item);
            Pointer().Click(keeper);
            Pointer().DropItem();
            return PlayerGold.currency[coin] - had;
        }

        // The player's clay pot standing there.
        private static ShipItem PotAt(Vector3 at)
        {
            return Object.FindObjectsOfType<ShipItem>().Where(i => i.name.StartsWith("clay pot of earth") && i.sold)
                .OrderBy(i => Vector3.Distance(i.transform.position, at)).First();
        }

        // ---- the farm book ----

        // The open book's buttons.
        private static IEnumerable<GoPointerButton> BookButtons()
        {
            return Object.FindObjectsOfType<GoPointerButton>().Where(b => b.gameObject.activeInHierarchy
                && b.GetType().Name == "OutpostButton" && Path(b.transform).Contains("farm book/pages/"));
        }

        private static GoPointerButton BookButton(string label)
        {
            return BookButtons().FirstOrDefault(b => b.GetComponentsInChildren<TextMesh>().Any(t => t.text.StartsWith(label)));
        }

        private static GoPointerButton BookPage(string name)
        {
            return BookButtons().First(b => b.name == name);
        }

        private static string BookText()
        {
            return Object.FindObjectsOfType<TextMesh>().First(t => Path(t.transform).EndsWith("farm book/pages/island names")).text;
        }

        // Opens the site's farm book and turns to the plot.
        private void OpenAtPlot(int island, string site, string plot)
        {
            Click(Active(island, "OutpostButton", "open", "Open the " + site + " farm book"));
            for (int page = 0; page < 6 && BookButton(plot) == null; page++) Click(BookPage("page right"));
            Click(BookButton(plot));
        }

        private void CloseBook()
        {
            GoPointerButton close = BookButtons().FirstOrDefault(b => b.name == "close");
            if (close != null) Click(close);
        }

        // Saffron's north field bought at its sign, sown with cucumbers and, 30 days on, its
        // harvest claimed: the crates set out.
        private List<ShipItemCrate> CucumberCrates(GoPointerButton sign)
        {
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
            HashSet<ShipItemCrate> had = new HashSet<ShipItemCrate>(Object.FindObjectsOfType<ShipItemCrate>());
            Click(BookButton(label));
            return Object.FindObjectsOfType<ShipItemCrate>().Where(c => !had.Contains(c)).ToList();
        }

        // Buys a crate of the seed from the open Seed Catalogue at Sen'na: the crate set out.
        private ShipItemCrate BuySeed(string seed)
        {
            Click(Active(28, "OutpostButton", "open", "Open the Sailwind Seed Catalogue"));
            for (int page = 0; page < 6; page++) Click(BookPage("page left"));
            for (int page = 0; page < 6 && BookButton(seed) == null; page++) Click(BookPage("page right"));
            Click(BookButton(seed));
            HashSet<ShipItemCrate> had = new HashSet<ShipItemCrate>(Object.FindObjectsOfType<ShipItemCrate>());
            Click(BookButton("Buy a crate of "));
            CloseBook();
            return Object.FindObjectsOfType<ShipItemCrate>().Single(c => !had.Contains(c));
        }
    }
}
