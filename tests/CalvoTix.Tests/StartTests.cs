using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace CalvoTix.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        private readonly Game _game;

        public StartTests(Game game)
        {
            _game = game;
        }

        [Fact]
        public void LoadingWritesTheSettingsKeepsAFileValueAndFitsThePatches()
        {
            Assert.Same(_game.Plugin, Chainloader.PluginInfos["com.alsatra.sailwind.farming"].Instance);
            string cfg = File.ReadAllText(_game.ConfigFile);
            // A new entry is written with its default; the one already in the file keeps its value.
            Assert.Contains("[General]", cfg);
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains(Game.KeptKey + " = " + Game.KeptValue, cfg);
            Assert.DoesNotContain(Game.KeptKey + " = old ankh", cfg);
            // Saving runs the game's SaveModData, whose patch writes each farm's entry.
            GameState.modData.Clear();
            SaveLoadManager.instance.SaveGame(1);
            Assert.NotEmpty(GameState.modData);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(SaveLoadManager) && m.Name == "SaveModData");
        }
    }
}
