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
        private AssetBundle()
        {
        }

        // The stand-in reads no bundle files: it answers as Unity does for a file it cannot load.
        public static AssetBundle LoadFromFile(string path)
        {
            Console.Error.WriteLine("Unable to open archive file: " + path);
            return null;
        }

        public T LoadAsset<T>(string name) where T : Object => null;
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
