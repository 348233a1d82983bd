// Stand-in of the Unity engine, written from the plug-in's calls: Resources, asset bundles, text
// assets, keyboard input, render settings, Debug and the sound mixer's snapshots.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        Tab = 9,
        Escape = 27,
        F10 = 291
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // True during the frame in which the key went down.
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtIn = new Dictionary<string, Object>();

        // Every live object of the type, in the scene or not, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.LiveObjects().OfType<T>().ToArray();

        // Unity's built-in assets by file name; the stand-in has its built-in font.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font))
                throw new ArgumentException("The resource " + path + " could not be loaded from the resource file!");
            if (!builtIn.TryGetValue(path, out Object o) || o == null)
            {
                Font font = new Font();
                font.name = System.IO.Path.GetFileNameWithoutExtension(path);
                builtIn[path] = o = font;
            }
            return (T)o;
        }
    }

    public sealed class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text ?? "";
        }

        public string text { get; }
    }

    public sealed class AssetBundle : Object
    {
        // The assets the bundle holds by name: their kind, and each asset once it is loaded.
        private readonly Dictionary<string, string> kinds = new Dictionary<string, string>();
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        private AssetBundle()
        {
        }

        // The stand-in reads a placeholder bundle: a text file listing the assets it holds, a name
        // and a kind a line ("abbey GameObject"; a line starting with # is a note). A file that is
        // not there is answered as Unity answers for a file it cannot load.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                Console.Error.WriteLine("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle();
            bundle.name = System.IO.Path.GetFileName(path);
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 2 && !f[0].StartsWith("#")) bundle.kinds[f[0]] = f[1];
            }
            return bundle;
        }

        // The placeholder's assets are blank: a GameObject is an empty object outside every scene,
        // a TextAsset holds no text. Any other kind, or a name the bundle does not hold, is null.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!kinds.TryGetValue(name, out string kind) || kind != typeof(T).Name) return null;
            if (!assets.TryGetValue(name, out Object asset))
            {
                if (kind == nameof(GameObject)) asset = EngineHost.NewPrefab(name);
                else if (kind == nameof(TextAsset)) asset = new TextAsset("") { name = name };
                assets[name] = asset;
            }
            return asset as T;
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
    }

    // Only named by a using alias in the plug-in.
    public static class Debug
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerSnapshot : Object
    {
        // The snapshot the mix goes to last.
        internal static AudioMixerSnapshot current;

        public void TransitionTo(float timeToReach)
        {
            current = this;
        }
    }
}
