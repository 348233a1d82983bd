// The host's part and no more: it builds the stand-in game's world, lets the loader's replacement
// load the Tamarack mod and the plug-in, sets the game playing, runs frames with the player
// brought near each island in turn, and prints the plug-in's log (as it goes), the scene tree of
// what is in the world, and the count of warnings and errors.
//   dotnet run --project example [frames per island] [island]
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private const float FrameTime = 1f / 30f;
    private const int MaxDepth = 4;

    private static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 300;
        int[] islands = args.Length > 1 ? new[] { int.Parse(args[1]) } : GameWorld.Islands;
        LineCounter log = new LineCounter(Console.Out);
        Console.SetOut(log);

        GameWorld.Build();
        string config = Path.Combine(Path.GetTempPath(), "calvotix-example", "config");
        if (Directory.Exists(config)) Directory.Delete(config, true);
        Directory.CreateDirectory(config);
        Paths.ConfigPath = config;
        Chainloader.LoadPlugins(typeof(Tamarack.MartelloTowerPlugin).Assembly);
        Chainloader.LoadPlugins(typeof(CalvoTix.CalvoTixPlugin).Assembly);

        // The game starts by loading the player's save: here one made of the fresh world.
        EngineHost.Step(FrameTime);
        SaveLoadManager.instance.SaveGame(0);
        SaveLoadManager.instance.LoadGame(0);

        foreach (int island in islands)
        {
            Console.WriteLine("== the player at island " + island + " for " + frames + " frames");
            GameWorld.MovePlayerNear(island);
            for (int i = 0; i < frames; i++) EngineHost.Step(FrameTime);
        }

        Console.WriteLine();
        Console.WriteLine("== the world");
        foreach (GameObject root in EngineHost.Roots) Print(root.transform, 0);
        Console.WriteLine();
        Console.WriteLine("== " + log.Warnings + " warning(s), " + log.Errors + " error(s) in the log");
        return 0;
    }

    // A line for the object with its mesh's vertices; below MaxDepth, its children in one line.
    private static void Print(Transform t, int depth)
    {
        Console.WriteLine(new string(' ', 2 * depth) + t.name + Vertices(t, false));
        if (t.childCount == 0) return;
        if (depth + 1 >= MaxDepth)
        {
            int objects = t.GetComponentsInChildren<Transform>(true).Length - 1;
            Console.WriteLine(new string(' ', 2 * depth + 2) + "(+" + objects + " objects," + Vertices(t, true).TrimEnd(')').Replace(" (", " ") + ")");
            return;
        }
        foreach (Transform child in t) Print(child, depth + 1);
    }

    private static string Vertices(Transform t, bool below)
    {
        MeshFilter[] filters = below ? t.GetComponentsInChildren<MeshFilter>(true) : t.GetComponents<MeshFilter>();
        int count = filters.Where(f => f.sharedMesh != null).Sum(f => f.sharedMesh.vertexCount);
        return below || count > 0 ? " (" + count + " vertices)" : "";
    }

    // Passes the lines on and counts the log's warnings and errors.
    private sealed class LineCounter : TextWriter
    {
        private readonly TextWriter inner;
        private readonly StringBuilder line = new StringBuilder();
        public int Warnings, Errors;

        public LineCounter(TextWriter inner)
        {
            this.inner = inner;
        }

        public override Encoding Encoding => inner.Encoding;

        public override void Write(char value)
        {
            inner.Write(value);
            if (value != '\n')
            {
                line.Append(value);
                return;
            }
            string s = line.ToString();
            if (s.StartsWith("[Warning:")) Warnings++;
            if (s.StartsWith("[Error:") || s.StartsWith("[Fatal:")) Errors++;
            line.Clear();
        }
    }
}
