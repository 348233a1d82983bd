// Starts the plug-in as the loader does, in the stand-in game's world, once for the whole run:
// the world is built, the loader's replacement loads the Tamarack mod and the plug-in, and the
// game loads the player's save. The tests then act as a player would.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using CalvoTix;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoTix.Tests
{
    public sealed class Game
    {
        public const float FrameTime = 1f / 30f;
        // A setting written into the .cfg file before the plug-in loads, with a value other than
        // its default.
        public const string KeptSection = "General", KeptKey = "Window glass", KeptValue = "plain";

        public readonly string ConfigFile;
        public readonly string ConfigTextBefore;
        public readonly CalvoTixPlugin Plugin;

        public Game()
        {
            EngineHost.Reset();
            GameWorld.Build();
            string dir = Path.Combine(Path.GetTempPath(), "calvotix-tests-" + Environment.ProcessId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            Paths.ConfigPath = dir;
            ConfigFile = Path.Combine(dir, "com.alsatra.sailwind.farming.cfg");
            ConfigTextBefore = "[" + KeptSection + "]\n" + KeptKey + " = " + KeptValue + "\n";
            File.WriteAllText(ConfigFile, ConfigTextBefore);
            Chainloader.LoadPlugins(typeof(Tamarack.MartelloTowerPlugin).Assembly);
            Plugin = (CalvoTixPlugin)Chainloader.LoadPlugins(typeof(CalvoTixPlugin).Assembly)[0];
            Frames(1);
            SaveLoadManager.instance.SaveGame(0);
            SaveLoadManager.instance.LoadGame(0);
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineHost.Step(FrameTime);
        }

        // Brings the player to the island and runs frames until found() answers, at most limit.
        public T Visit<T>(int island, Func<T> found, int limit = 900) where T : class
        {
            GameWorld.MovePlayerNear(island);
            for (int i = 0; i < limit; i++)
            {
                T t = found();
                if (t != null) return t;
                EngineHost.Step(FrameTime);
            }
            return found();
        }

        public static int Vertices(GameObject go)
        {
            int n = 0;
            foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null) n += f.sharedMesh.vertexCount;
            return n;
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
