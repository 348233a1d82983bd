/*
 * Moves the shared game fixture through the plug-in's sites: each test brings the player to an
 * island, runs frames until a named object stands there with meshes, then checks its parts, its
 * behaviour or its effect on the game's own objects. All tests share one Game through xUnit's
 * "game" collection, so they never run side by side. Settings a test changes (config entries, the
 * Sun's time, save slots) are put back in a finally block for the tests that follow. The helpers
 * at the end find islands, parts and the pointer by name, and make held items from the game's
 * prefab list.
 */
using System;
using System.Linq;
using System.Reflection;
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
        /// <summary>
        /// Island looks Dalkey up by this name under the "_shifting world" object, not in
        /// Refs.islands.
        /// </summary>
        private const string DalkeyName = "Dalkey Island (Martello Tower)";
        // Save slots of these tests' own.
        private const int Before = 21, After = 22;

        /// <summary>
        /// The fixture xUnit hands to every test of the collection; being one object, the world it
        /// holds carries over from test to test.
        /// </summary>
        private readonly Game _game;

        public SiteTests(Game game)
        {
            _game = game;
        }

        /// <summary>
        /// Each row is an island index and the name of one site put there; Fire Fish and Coffee
        /// Island both use 26, so two rows test one island.
        /// </summary>
        [Theory]
        [InlineData(1, "Sailwind Farming (Gold Rock City house)")]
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
            // A site passes if it is a child of the island's transform or, failing that, if an
            // IslandSceneryScene above it names the island; the null-conditional makes a site
            // under neither fail rather than throw.
            Assert.True(site.transform.IsChildOf(Island(island)) || site.GetComponentInParent<IslandSceneryScene>()?.parentIslandIndex == island,
                name + " stands on another island");
        }

        [Fact]
        public void MaleficsFarmHouseHasItsPorchKerbBeforeTheFrontDoorAndItsCopyBehindTheBackDoor()
        {
            GameObject house = Visit(17, "Sailwind Farming (Mount Malefic farm house) building");
            Assert.NotNull(house);
            // Inactive children are included; only each kerb's local z is compared, and one must
            // be negative and one positive.
            float[] kerbs = house.GetComponentsInChildren<BoxCollider>(true).Where(c => c.name == "porch kerb").Select(c => c.transform.localPosition.z).ToArray();
            Assert.Contains(kerbs, z => z < 0f);
            Assert.Contains(kerbs, z => z > 0f);
        }

        [Fact]
        public void TheOutpostStandsWithItsLighthouseAndGoesAtOnceWhenSwitchedOff()
        {
            // TryGetEntry fails if no entry has this section and key, so the assert checks the
            // setting's place too.
            Assert.True(_game.Plugin.Config.TryGetEntry("General", "Enabled", out ConfigEntry<bool> enabled));
            GameObject fort = Visit(42, "CalvoTix (fort)");
            Assert.NotNull(fort);
            Transform[] parts = fort.GetComponentsInChildren<Transform>(true);
            Assert.Contains(parts, t => t.name == "tower platform");
            Assert.Contains(parts, t => t.name == "lighthouse light" && t.GetComponent<Light>() != null);
            // The lamp must have mesh vertices, not merely exist, so a site built without its
            // meshes fails here.
            Assert.Contains(parts, t => t.name == "lamp" && Game.Vertices(t.gameObject) > 0);
            try
            {
                enabled.Value = false;
                _game.Frames(1);
                // One frame is all the fort gets; Unity's overloaded == makes a destroyed object
                // compare equal to null.
                Assert.True(fort == null, "the fort still stands with the plug-in switched off");
                Assert.Null(GameObject.Find("CalvoTix (fort)"));
            }
            finally
            {
                // Switched on again even when an assert fails; the Visit after it proves the fort
                // is built anew.
                enabled.Value = true;
            }
            Assert.NotNull(Visit(42, "CalvoTix (fort)"));
        }

        [Fact]
        public void TheRainDiesInEachHouseThePlayerStandsInOneAfterAnother()
        {
            // Each pair is an island and an indoor box on it; the player is set in each in turn,
            // so a kill collider must be found for every room, not only the first.
            foreach ((int island, string room) in new[] { (15, "house 203 indoors"), (35, "Fey Valley barn indoors"), (17, "Mount Malefic barn indoors"), (13, "Sage Hills west barn indoors") })
            {
                Collider box = _game.Visit(island, () => GameObject.Find(room)?.GetComponent<BoxCollider>());
                Assert.NotNull(box);
                GameWorld.Player.position = box.transform.position;
                _game.Frames(70);
                ParticleSystem.TriggerModule rain = GameObject.Find("rain drops").GetComponent<ParticleSystem>().trigger;
                // Every trigger slot of the rain is tried; a slot that is not a Collider, or whose
                // bounds miss the box's centre, is passed over, so one match is enough.
                Assert.Contains(Enumerable.Range(0, rain.maxColliderCount).Select(rain.GetCollider), c => c is Collider kill && kill.bounds.Contains(box.bounds.center));
                Assert.Equal(ParticleSystemOverlapAction.Kill, rain.inside);
            }
        }

        [Theory]
        [InlineData("old ankh", "glass window transparent")]
        [InlineData("plain", "calvotix glass")]
        public void TheFortsWindowsTakeACopyOfTheGamesGlassWhenItIsChosen(string choice, string glass)
        {
            Assert.True(_game.Plugin.Config.TryGetEntry("General", "Window glass", out ConfigEntry<string> setting));
            Assert.True(_game.Plugin.Config.TryGetEntry("Fittings", "Gun placements on the fortress roof", out ConfigEntry<bool> guns));
            // Single fails if no live material, or more than one, has the game's glass name.
            Material game = Resources.FindObjectsOfTypeAll<Material>().Single(m => m.name == "glass window transparent");
            try
            {
                setting.Value = choice;
                // Changing the setting alone leaves the glass read at start, so StartGlass runs
                // that start again; switching the roof guns off then brings a new fort for
                // FortGlass to wait for.
                StartGlass(choice);
                guns.Value = false;
                Material panes = FortGlass();
                // StartsWith allows more text after the expected name; NotSame then requires a
                // copy, not the game's own material.
                Assert.StartsWith(glass, panes.name);
                Assert.NotSame(game, panes);
            }
            finally
            {
                // The setting goes back to Game.KeptValue, the start is redone with it, the guns
                // come back, and FortGlass waits for that fort to stand.
                setting.Value = Game.KeptValue;
                StartGlass(Game.KeptValue);
                guns.Value = true;
                FortGlass();
            }
        }

        [Fact]
        public void ABoatMooredAtTheOutpostsDockIsHeldStillAfterALoadTillTheDockStandsAgain()
        {
            // Looked up afresh at each call, since the bollard goes and comes with the outpost's
            // dock; it must lie under island 42's transform.
            Func<GPButtonDockMooring> bollard = () => Object.FindObjectsOfType<GPButtonDockMooring>()
                .FirstOrDefault(m => m.name == "dock_mooring (outpost)" && m.transform.IsChildOf(Island(42)));
            GPButtonDockMooring at = _game.Visit(42, bollard);
            Assert.NotNull(at);
            MooringRope rope = Object.FindObjectOfType<MooringRope>();
            // The boat is the Rigidbody above whichever rope FindObjectOfType returns.
            Rigidbody boat = rope.GetComponentInParent<Rigidbody>();
            // Slot Before keeps the world as it was; the finally loads it again so the tie and the
            // boat's state do not carry into other tests.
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
                _game.Frames(1);
                Assert.True(boat.isKinematic, "the moored boat is not held still after the load");
                // Once the player is at Saffron again, the lambda yields the boat only after it is
                // no longer kinematic; the bollard must then be back.
                Assert.NotNull(_game.Visit(42, () => boat.isKinematic ? null : boat));
                Assert.NotNull(bollard());
            }
            finally
            {
                SaveLoadManager.instance.LoadGame(Before);
            }
        }

        /// <summary>
        /// Each row is an island, the mill's name, the coin index the saw charges and its fee:
        /// Chronos asks 500 of coin 2.
        /// </summary>
        [Theory]
        [InlineData(25, "Sailwind Farming (Chronos saw)", 2, 500)]
        [InlineData(27, "Sailwind Farming (Kicia Bay sawmill)", 1, 2500)]
        [InlineData(Dalkey, "sawmill (Kicia Bay's saw, copied)", 2, 250)]
        public void ASawSawsABoughtBundleOfLogsIntoLumberOnTheStackingGroundForItsFee(int island, string mill, int coin, int fee)
        {
            GoPointerButton saw = Saw(island, mill);
            // The purse holds fee + 70, so the right charge leaves exactly 70: for Kicia Bay 2570
            // − 2500 = 70.
            PlayerGold.currency[coin] = fee + 70;
            // Lumber lying before the sawing is taken first, so Except leaves only the new
            // bundles.
            ShipItem[] before = Lumber();
            ShipItem logs = Held("logs", true);
            Pointer().Click(saw);
            _game.Frames(1);

            // A destroyed object compares equal to null through Unity's ==, which a reference
            // check would not show.
            Assert.True(logs == null, "the logs are still there");
            ShipItem[] made = Lumber().Except(before).ToArray();
            Assert.Equal(2, made.Length);
            // Both new bundles must count as sold and lie within 20 units of the saw.
            Assert.All(made, l => Assert.True(l.sold && Vector3.Distance(l.transform.position, saw.transform.position) < 20f));
            Assert.Equal(70, PlayerGold.currency[coin]);
            Assert.Contains("of lumber set out", NotificationUi.instance.shown.Last());
            // The new lumber is destroyed so the next row counts from the same stack.
            foreach (ShipItem l in made) l.DestroyItem();
        }

        [Fact]
        public void TheSawsRefuseUnboughtLogsLumberAndAnythingElse()
        {
            // Any sawing of a moment ago is over.
            _game.Frames(250);
            // Every coin is set to 9000 and checked again at the end, so a charge for any refused
            // item would show.
            for (int c = 0; c < PlayerGold.currency.Length; c++) PlayerGold.currency[c] = 9000;
            foreach ((int island, string mill) in new[] { (25, "Sailwind Farming (Chronos saw)"), (27, "Sailwind Farming (Kicia Bay sawmill)"), (Dalkey, "sawmill (Kicia Bay's saw, copied)") })
            {
                GoPointerButton saw = Saw(island, mill);
                int lumberBefore = Lumber().Length;
                // Each item comes with its sold flag and the notice the saw must give for it:
                // unbought logs, bought lumber, a bought crate.
                foreach ((string item, bool sold, string answer) in new[] { ("logs", false, "Buy it first."), ("lumber", true, "That is sawn already."), ("crate", true, "The saw takes a bundle of logs.") })
                {
                    ShipItem held = Held(item, sold);
                    Pointer().Click(saw);
                    _game.Frames(1);
                    Assert.Equal(answer, NotificationUi.instance.shown.Last());
                    // The item must still exist after the refusal; the test then destroys it
                    // before the next one is made.
                    Assert.True(held != null, mill + " took the " + item);
                    held.DestroyItem();
                }
                _game.Frames(1);
                // None of the three refusals may add lumber.
                Assert.Equal(lumberBefore, Lumber().Length);
            }
            Assert.All(PlayerGold.currency, c => Assert.Equal(9000, c));
        }

        [Fact]
        public void TheLighthouseIsLitAtNightByTheGamesClockDarkByDayAndTheFireKindRebuildsItWithFire()
        {
            Assert.True(_game.Plugin.Config.TryGetEntry("Fittings", "Lantern kind", out ConfigEntry<CalvoTixPlugin.LanternKind> kind));
            GameObject fort = Visit(42, "CalvoTix (fort)");
            Assert.NotNull(fort);
            Light light = Part(fort, "lighthouse light").GetComponent<Light>();
            GameObject beams = Part(fort, "lighthouse beams").gameObject;
            try
            {
                // Sun.sun.localTime sets the game's clock: 23 is night and 12 is midday, each
                // followed by a frame for the light to follow.
                Sun.sun.localTime = 23f;
                _game.Frames(1);
                Assert.True(light.enabled && light.intensity > 0f, "the lamp is dark at night");
                Assert.True(beams.activeSelf, "the beams are not shown at night");
                Sun.sun.localTime = 12f;
                _game.Frames(1);
                Assert.False(light.enabled, "the lamp is lit by day");
                Assert.False(beams.activeSelf, "the beams are shown by day");
                kind.Value = CalvoTixPlugin.LanternKind.Fire;
                // The lambda takes a fort only when it is not the old object and has meshes.
                GameObject fire = _game.Visit(42, () => { GameObject f = GameObject.Find("CalvoTix (fort)"); return f != null && f != fort && Game.Vertices(f) > 0 ? f : null; });
                Assert.NotNull(fire);
                Assert.NotNull(Part(fire, "coals"));
                Assert.NotNull(Part(fire, "lighthouse flame (Oasis)"));
                Assert.Null(Part(fire, "lamp"));
                // The fire build carries coals and the Oasis flame, and neither the lamp nor its
                // beams.
                Assert.Null(Part(fire, "lighthouse beams"));
            }
            finally
            {
                // Back to noon and the lamp kind; the last Visit waits for a fort with its lamp
                // again.
                Sun.sun.localTime = 12f;
                kind.Value = CalvoTixPlugin.LanternKind.Lamp;
            }
            Assert.NotNull(_game.Visit(42, () => GameObject.Find("CalvoTix (fort)") is GameObject f && Part(f, "lamp") != null ? f : null));
        }

        [Fact]
        public void AThingOfTheGameOnGroundTheFortReshapesStandsOnTheNewGroundAndOneHungOverItStays()
        {
            Assert.NotNull(Visit(15, "Sailwind Farming (Fort courtyard)"));
            // The ground's change reaches the town's things on the next tick.
            _game.Frames(70);
            Transform barrel = GameObject.Find("water barrel").transform, lantern = GameObject.Find("wall lantern").transform;
            // Both by house 203's south wall, where the world lays the Fort's ground flat, 2 m over
            // the island's place; the lantern hung 2.6 m over it.
            float was = Refs.islands[15].position.y + 2f;
            Terrain terrain = Refs.islands[15].GetComponentInChildren<Terrain>();
            // SampleHeight is measured from the terrain's own origin, so the terrain's world y is
            // added.
            float now = terrain.SampleHeight(barrel.position) + terrain.transform.position.y;
            // The ground under the barrel must now lie at least 0.1 below the old flat level.
            Assert.True(now < was - 0.1f, "the ground under the barrel was not reshaped");
            // The barrel's foot is its position plus its mesh's lowest local y; it must be within
            // 0.02 of the new ground.
            float foot = barrel.position.y + barrel.GetComponent<MeshFilter>().sharedMesh.bounds.min.y;
            Assert.True(Mathf.Abs(foot - now) < 0.02f, "the barrel stands at " + foot + ", the ground is at " + now);
            Assert.True(Mathf.Abs(lantern.position.y - (was + 2.6f)) < 0.001f, "the hung lantern moved to " + lantern.position.y);
        }

        // Brings the player to the island (on Dalkey Island: to its camp) and runs frames until the
        // named object stands there with meshes; null if it never does.
        private GameObject Visit(int island, string name, Transform before = null)
        {
            Func<GameObject> built = () =>
            {
                GameObject go = GameObject.Find(name);
                // before shuts out an object that stood earlier, so a rebuilt site is taken only
                // once a new object replaces it.
                return go != null && go.transform != before && Game.Vertices(go) > 0 ? go : null;
            };
            // Other islands go through the fixture's Visit; Dalkey is reached by setting the
            // player 20.05 above its root and running up to 900 single frames.
            if (island != Dalkey) return _game.Visit(island, built);
            GameWorld.Player.position = Island(Dalkey).position + Vector3.up * 20.05f;
            for (int i = 0; i < 900 && built() == null; i++) _game.Frames(1);
            return built();
        }

        // The plug-in reads its window glass once, at the game's start: here the start again, as
        // the choice asks (the game's Tavern glass, or none for plain).
        private void StartGlass(string choice)
        {
            Type glass = typeof(CalvoTixPlugin).Assembly.GetType("AlveLia.GameGlass");
            BindingFlags own = BindingFlags.NonPublic | BindingFlags.Static;
            // Want is handed the game's glass name, or null for plain; Ensure then runs with the
            // plug-in's game object and the class's private static _log.
            glass.GetMethod("Want", own).Invoke(null, new object[] { choice == "plain" ? null : "glass window transparent" });
            glass.GetMethod("Ensure", own).Invoke(null, new[] { _game.Plugin.gameObject, glass.GetField("_log", own).GetValue(null) });
        }

        // The fort's window glass once it stands again.
        private Material FortGlass()
        {
            // The fort standing now, if any, is passed on, so only a new fort object counts; with
            // none, Visit takes the first that stands.
            Transform old = Island(42).Find("CalvoTix (fort)");
            GameObject fort = Visit(42, "CalvoTix (fort)", old);
            // The panes are the renderer of the fort's direct child named glass.
            return fort.transform.Find("glass").GetComponent<Renderer>().sharedMaterial;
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
            // The mill must hold exactly one button named saw frame, or Single fails.
            return go.GetComponentsInChildren<GoPointerButton>().Single(b => b.name == "saw frame");
        }

        // The part of the building of that name; null if it has none.
        private static Transform Part(GameObject building, string name)
        {
            // Inactive parts are searched too, so a switched-off part still counts as present.
            return building.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        private static GoPointer Pointer()
        {
            return GameWorld.Player.GetComponentInChildren<GoPointer>();
        }

        // One of the game's items, made as the game makes it from its item list, in the player's
        // hand.
        private static ShipItem Held(string name, bool sold)
        {
            // Made from the game's prefab list at the item's index, one unit before the pointer,
            // then taken in hand.
            GameObject go = (GameObject)Object.Instantiate(PrefabsDirectory.instance.directory[Index(name)], Pointer().transform.position + Pointer().transform.forward, Quaternion.identity);
            ShipItem item = go.GetComponent<ShipItem>();
            item.sold = sold;
            Pointer().PickUpItem(item);
            return item;
        }

        private static int Index(string name)
        {
            int index = Array.FindIndex(PrefabsDirectory.instance.directory, p => p != null && p.name == name);
            // A name not in the list fails the test here rather than passing -1 on.
            Assert.True(index >= 0, "the game's items have no " + name);
            return index;
        }

        // The bundles of lumber lying in the world.
        private static ShipItem[] Lumber()
        {
            int lumber = Index("lumber");
            // Only bundles not held whose saveable points at the lumber prefab's index are
            // counted.
            return Object.FindObjectsOfType<ShipItem>().Where(s => s.held == null && s.Getsaveable() != null && s.Getsaveable().prefabIndex == lumber).ToArray();
        }
    }
}
