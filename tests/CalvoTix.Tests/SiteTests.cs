using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalvoTix.Tests
{
    // The sites the plug-in builds on the islands as the player comes near, the Saffron outpost
    // and its master switch, a boat moored at its dock, and the three saws that turn a bundle of
    // logs into lumber.
    [Collection("game")]
    public sealed class SiteTests
    {
        // Dalkey Island, the Tamarack mod's, has no island number in the game: 0 stands for it.
        private const int Dalkey = 0;
        private const string DalkeyName = "Dalkey Island (Martello Tower)";
        // Save slots of these tests' own.
        private const int Before = 21, After = 22;

        private readonly Game _game;

        public SiteTests(Game game)
        {
            _game = game;
        }

        [Theory]
        [InlineData(6, "Sailwind Farming (Lion's Fang house) building")]
        [InlineData(13, "Sailwind Farming (Sage Hills farm)")]
        [InlineData(15, "Sailwind Farming (Fort courtyard)")]
        [InlineData(17, "Sailwind Farming (Mount Malefic dock)")]
        [InlineData(20, "Sailwind Farming (Oasis farm)")]
        [InlineData(25, "Sailwind Farming (Chronos farm)")]
        [InlineData(26, "Sailwind Farming (Fire Fish farm)")]
        [InlineData(26, "Sailwind Farming (Coffee Island dock)")]
        [InlineData(27, "Sailwind Farming (Kicia Bay sawmill)")]
        [InlineData(28, "Sailwind Farming (Sen'na farm)")]
        [InlineData(35, "Sailwind Farming (Fey Valley farm)")]
        [InlineData(40, "Sailwind Farming (Old Ankh cliff home) (built)")]
        [InlineData(42, "CalvoTix (farm)")]
        [InlineData(Dalkey, "Sailwind Farming (Tamarack timber yard)")]
        public void ASiteIsBuiltWhenThePlayerComesNearItsIsland(int island, string name)
        {
            GameObject site = Visit(island, name);
            Assert.NotNull(site);
            Assert.True(site.transform.IsChildOf(Island(island)), name + " stands on another island");
        }

        [Fact]
        public void TheOutpostStandsWithItsLighthouseAndGoesAtOnceWhenSwitchedOff()
        {
            Assert.True(_game.Plugin.Config.TryGetEntry("General", "Enabled", out ConfigEntry<bool> enabled));
            GameObject fort = Visit(42, "CalvoTix (fort)");
            Assert.NotNull(fort);
            Transform[] parts = fort.GetComponentsInChildren<Transform>(true);
            Assert.Contains(parts, t => t.name == "tower platform");
            Assert.Contains(parts, t => t.name == "lighthouse light" && t.GetComponent<Light>() != null);
            Assert.Contains(parts, t => t.name == "lamp" && Game.Vertices(t.gameObject) > 0);
            try
            {
                enabled.Value = false;
                _game.Frames(1);
                Assert.True(fort == null, "the fort still stands with the plug-in switched off");
                Assert.Null(GameObject.Find("CalvoTix (fort)"));
            }
            finally
            {
                enabled.Value = true;
            }
            Assert.NotNull(Visit(42, "CalvoTix (fort)"));
        }

        [Fact]
        public void ABoatMooredAtTheOutpostsDockIsHeldStillAfterALoadTillTheDockStandsAgain()
        {
            Func<GPButtonDockMooring> bollard = () => Object.FindObjectsOfType<GPButtonDockMooring>()
                .FirstOrDefault(m => m.name == "dock_mooring (outpost)" && m.transform.IsChildOf(Island(42)));
            GPButtonDockMooring at = _game.Visit(42, bollard);
            Assert.NotNull(at);
            MooringRope rope = Object.FindObjectOfType<MooringRope>();
            Rigidbody boat = rope.GetComponentInParent<Rigidbody>();
            SaveLoadManager.instance.SaveGame(Before);
            try
            {
                // The player takes up the boat's rope and ties it at the dock.
                Pointer().PickUpItem(rope);
                Pointer().Click(at);
                _game.Frames(1);
                SaveLoadManager.instance.SaveGame(After);
                // The save is loaded away from Saffron, where the dock does not stand.
                _game.Visit(1, () => bollard() == null ? boat : null);
                SaveLoadManager.instance.LoadGame(After);
                _game.Frames(2);
                Assert.True(boat.isKinematic, "the moored boat is not held still after the load");
                Assert.NotNull(_game.Visit(42, () => boat.isKinematic ? null : boat));
                Assert.NotNull(bollard());
            }
            finally
            {
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        [Theory]
        [InlineData(25, "Sailwind Farming (Chronos saw)", 2, 500)]
        [InlineData(27, "Sailwind Farming (Kicia Bay sawmill)", 1, 2500)]
        [InlineData(Dalkey, "sawmill (Kicia Bay's saw, copied)", 2, 250)]
        public void ASawSawsABoughtBundleOfLogsIntoLumberOnTheStackingGroundForItsFee(int island, string mill, int coin, int fee)
        {
            GoPointerButton saw = Saw(island, mill);
            PlayerGold.currency[coin] = fee + 70;
            ShipItem[] before = Lumber();
            ShipItem logs = Held("logs", true);
            Pointer().Click(saw);
            _game.Frames(1);

            Assert.True(logs == null, "the logs are still there");
            ShipItem[] made = Lumber().Except(before).ToArray();
            Assert.Equal(2, made.Length);
            Assert.All(made, l => Assert.True(l.sold && Vector3.Distance(l.transform.position, saw.transform.position) < 20f));
            Assert.Equal(70, PlayerGold.currency[coin]);
            Assert.Contains("of lumber set out", NotificationUi.instance.shown.Last());
            foreach (ShipItem l in made) l.DestroyItem();
        }

        [Fact]
        public void TheSawsRefuseUnboughtLogsLumberAndAnythingElse()
        {
            // Any sawing of a moment ago is over.
            _game.Frames(250);
            for (int c = 0; c < PlayerGold.currency.Length; c++) PlayerGold.currency[c] = 9000;
            foreach ((int island, string mill) in new[] { (25, "Sailwind Farming (Chronos saw)"), (27, "Sailwind Farming (Kicia Bay sawmill)"), (Dalkey, "sawmill (Kicia Bay's saw, copied)") })
            {
                GoPointerButton saw = Saw(island, mill);
                int lumberBefore = Lumber().Length;
                foreach ((string item, bool sold, string answer) in new[] { ("logs", false, "Buy it first."), ("lumber", true, "That is sawn already."), ("crate", true, "The saw takes a bundle of logs.") })
                {
                    ShipItem held = Held(item, sold);
                    Pointer().Click(saw);
                    _game.Frames(1);
                    Assert.Equal(answer, NotificationUi.instance.shown.Last());
                    Assert.True(held != null, mill + " took the " + item);
                    held.DestroyItem();
                }
                _game.Frames(1);
                Assert.Equal(lumberBefore, Lumber().Length);
            }
            Assert.All(PlayerGold.currency, c => Assert.Equal(9000, c));
        }

        // Brings the player to the island (on Dalkey Island: to its camp) and runs frames until the
        // named object stands there with meshes; null if it never does.
        private GameObject Visit(int island, string name)
        {
            Func<GameObject> built = () =>
            {
                GameObject go = GameObject.Find(name);
                return go != null && Game.Vertices(go) > 0 ? go : null;
            };
            if (island != Dalkey) return _game.Visit(island, built);
            GameWorld.Player.position = Island(Dalkey).position + Vector3.up * 20.05f;
            for (int i = 0; i < 900 && built() == null; i++) _game.Frames(1);
            return built();
        }

        private static Transform Island(int island)
        {
            return island == Dalkey ? GameObject.Find("_shifting world/" + DalkeyName).transform : Refs.islands[island];
        }

        // The saw's button in its mill, the player brought to it.
        private GoPointerButton Saw(int island, string mill)
        {
            GameObject go = Visit(island, mill);
            Assert.NotNull(go);
            return go.GetComponentsInChildren<GoPointerButton>().Single(b => b.name == "saw frame");
        }

        private static GoPointer Pointer()
        {
            return GameWorld.Player.GetComponentInChildren<GoPointer>();
        }

        // One of the game's items, made as the game makes it from its item list, in the player's
        // hand.
        private static ShipItem Held(string name, bool sold)
        {
            GameObject go = (GameObject)Object.Instantiate(PrefabsDirectory.instance.directory[Index(name)], Pointer().transform.position + Pointer().transform.forward, Quaternion.identity);
            ShipItem item = go.GetComponent<ShipItem>();
            item.sold = sold;
            Pointer().PickUpItem(item);
            return item;
        }

        private static int Index(string name)
        {
            int index = Array.FindIndex(PrefabsDirectory.instance.directory, p => p != null && p.name == name);
            Assert.True(index >= 0, "the game's items have no " + name);
            return index;
        }

        // The bundles of lumber lying in the world.
        private static ShipItem[] Lumber()
        {
            int lumber = Index("lumber");
            return Object.FindObjectsOfType<ShipItem>().Where(s => s.held == null && s.Getsaveable() != null && s.Getsaveable().prefabIndex == lumber).ToArray();
        }
    }
}
