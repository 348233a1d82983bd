// The host's part and no more: it builds the stand-in game's world, lets the loader's replacement
// load the Tamarack mod and the plug-in, sets the game playing, runs frames with the player
// brought near each island in turn, and prints the plug-in's log (as it goes), the scene tree of
// what is in the world and the count of the log's warnings and errors.
//   dotnet run --project example [frames per island] [island]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private const float FrameTime = 1f / 30f;
    // The tree is printed this deep; below that each object is summed up.
    private const int MaxDepth = 3;

    private static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 700;
        int[] islands = args.Length > 1 ? new[] { int.Parse(args[1]) } : GameWorld.Islands;
        LineCounter log = new LineCounter(Console.Out), engine = new LineCounter(Console.Error);
        Console.SetOut(log);
        Console.SetError(engine);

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
        Print(EngineHost.Roots.Select(r => r.transform), 0);
        Console.WriteLine();
        Console.WriteLine("== " + log.Warnings + " warning(s), " + (log.Errors + engine.Errors) + " error(s) in the log");
        return 0;
    }

    // One line an object: its name, its mesh's vertices and, at the depth limit, how many objects
    // and vertices lie below it. More than two siblings named alike (a number apart) are one line
    // with their count.
    private static void Print(IEnumerable<Transform> objects, int depth)
    {
        string indent = new string(' ', 2 * depth);
        foreach (IGrouping<string, Transform> alike in objects.GroupBy(t => Alike(t.name)))
        {
            Transform[] run = alike.ToArray();
            if (run.Length > 2)
            {
                Console.WriteLine(indent + alike.Key + " x" + run.Length + Counts(run, true));
                continue;
            }
            foreach (Transform t in run)
            {
                bool last = depth + 1 >= MaxDepth;
                Console.WriteLine(indent + t.name + Counts(new[] { t }, last) + (t.gameObject.activeSelf ? "" : " (inactive)"));
                if (!last) Print(t.Cast<Transform>(), depth + 1);
            }
        }
    }

    private static string Alike(string name) => new string(name.Select(c => char.IsDigit(c) ? '#' : c).ToArray());

    private static string Counts(Transform[] objects, bool below)
    {
        int own = objects.Sum(t => Vertices(t.GetComponents<MeshFilter>()));
        string s = own > 0 ? " [" + own + " vertices]" : "";
        if (!below || objects.All(t => t.childCount == 0)) return s;
        int count = objects.Sum(t => t.GetComponentsInChildren<Transform>(true).Length - 1);
        int vertices = objects.Sum(t => Vertices(t.GetComponentsInChildren<MeshFilter>(true))) - own;
        return s + " (+" + count + " objects, " + vertices + " vertices)";
    }

    private static int Vertices(MeshFilter[] filters) => filters.Where(f => f.sharedMesh != null).Sum(f => f.sharedMesh.vertexCount);

    // Passes the lines on and counts the warnings and errors among them (the log's levels, and
    // the exceptions the engine reports).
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
            else if (s.StartsWith("[Error:") || s.StartsWith("[Fatal:") || s.Contains("Exception: ")) Errors++;
            line.Clear();
        }
    }
}
