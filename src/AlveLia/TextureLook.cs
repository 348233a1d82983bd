using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AlveLia
{
    // A mod's own look: the pictures it draws or reads, signed with the name of what drew them
    // (and the size and colour they were drawn at), can each be replaced by a picture file of
    // that name in a folder of the player's. A material signed or tagged the same way takes the
    // picture as its texture.
    internal static class TextureLook
    {
        internal sealed class Settings
        {
            internal ConfigEntry<string> folder;
        }

        private static Settings _settings;
        private static Action<string> _log;
        private static string _who = "";
        private static string _dir;
        private static readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, DateTime> _stamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Signed textures and materials still to be given a changed picture, by their names.
        private static bool _live;
        private static readonly Dictionary<string, List<UnityEngine.Object>> _signed = new Dictionary<string, List<UnityEngine.Object>>(StringComparer.OrdinalIgnoreCase);

        internal static Settings Bind(ConfigFile config)
        {
            return new Settings
            {
                folder = config.Bind("Looks", "Own pictures folder", "",
                    "A folder of pictures (.png or .jpg) that take the place of the mod's own, each named as the log names it when this is set (e.g. CarrotTex.png). Empty: the folder '<mod name> pictures' beside this settings file. Read when the game is started.")
            };
        }

        // live: the folder is read again every few seconds and changed pictures are put in at
        // once.
        internal static void Start(Settings settings, GameObject host, Action<string> log, string who, bool live)
        {
            _settings = settings;
            _log = log;
            _who = who ?? "";
            string set = settings != null && settings.folder != null ? settings.folder.Value : "";
            _dir = string.IsNullOrEmpty(set) ? Path.Combine(Paths.ConfigPath, _who + " pictures") : set;
            Read();
            if (_files.Count > 0 && log != null)
                log("own pictures: " + _files.Count + " in '" + _dir + "' take the place of the mod's own.");
            _live = live && host != null;
            if (_live && host.GetComponent<TextureLookWatch>() == null) host.AddComponent<TextureLookWatch>();
        }

        // The texture as the mod drew it, or with the player's picture of its name put in.
        internal static T Sig<T>(T tex, string name, params object[] args) where T : UnityEngine.Object
        {
            Texture2D t = tex as Texture2D;
            if (t == null || _settings == null) return tex;
            string key = Key(name, args);
            if (!string.IsNullOrEmpty(_settings.folder.Value)) Tell(key);
            Texture2D put = Put(t, key);
            Remember(key, put);
            return put as T ?? tex;
        }

        // The material, with the player's picture of its name as its texture if there is one.
        internal static Material SigMat(Material mat, string name, params object[] args)
        {
            if (mat == null || _settings == null) return mat;
            string key = Key(name, args);
            if (!string.IsNullOrEmpty(_settings.folder.Value)) Tell(key);
            PutOn(mat, key);
            Remember(key, mat);
            return mat;
        }

        // A material with a look name of its own, as the game names its materials.
        internal static void TagMat(Material mat, string tag)
        {
            SigMat(mat, tag);
        }

        private static string Key(string name, object[] args)
        {
            StringBuilder sb = new StringBuilder(name ?? "");
            if (args != null)
                foreach (object a in args)
                {
                    sb.Append('_');
                    if (a is Color32) { Color32 c = (Color32)a; sb.Append(c.r.ToString("x2")).Append(c.g.ToString("x2")).Append(c.b.ToString("x2")); }
                    else if (a is Color) { Color c = (Color)a; sb.Append(Hex(c.r)).Append(Hex(c.g)).Append(Hex(c.b)); }
                    else if (a is float) sb.Append(((float)a).ToString("0.###", CultureInfo.InvariantCulture));
                    else if (a != null) sb.Append(Convert.ToString(a, CultureInfo.InvariantCulture));
                }
            // The name must do as a file's name.
            char[] bad = Path.GetInvalidFileNameChars();
            for (int i = 0; i < sb.Length; i++)
                if (sb[i] == '|' || sb[i] == '/' || sb[i] == '\\' || Array.IndexOf(bad, sb[i]) >= 0) sb[i] = '_';
            return sb.ToString();
        }

        private static string Hex(float v)
        {
            return Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255).ToString("x2");
        }

        // Each name is logged once, so the player knows what to call a picture.
        private static readonly HashSet<string> _told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static void Tell(string key)
        {
            if (_log != null && _told.Add(key)) _log("own pictures: '" + key + "' is drawn" + (_files.ContainsKey(key) ? " - yours is used." : "."));
        }

        // Kept only while the folder is watched.
        private static void Remember(string key, UnityEngine.Object o)
        {
            if (!_live) return;
            List<UnityEngine.Object> list;
            if (!_signed.TryGetValue(key, out list)) { list = new List<UnityEngine.Object>(); _signed[key] = list; }
            list.RemoveAll(x => x == null);
            if (!list.Contains(o)) list.Add(o);
        }

        // The player's picture read into the texture, or into a new one if the texture cannot
        // take it (one whose pixels were let go).
        private static Texture2D Put(Texture2D t, string key)
        {
            byte[] bytes = Bytes(key);
            if (bytes == null) return t;
            try { if (ImageConversion.LoadImage(t, bytes, false)) return t; }
            catch (Exception) { }
            Texture2D n = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = t.name };
            if (!ImageConversion.LoadImage(n, bytes, false))
            {
                if (_log != null) _log("own pictures: '" + _files[key] + "' could not be read - the mod's own is kept.");
                return t;
            }
            n.wrapMode = t.wrapMode;
            n.filterMode = t.filterMode;
            n.anisoLevel = t.anisoLevel;
            return n;
        }

        private static void PutOn(Material mat, string key)
        {
            byte[] bytes = Bytes(key);
            if (bytes == null) return;
            Texture2D n = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = key };
            if (!ImageConversion.LoadImage(n, bytes, false))
            {
                if (_log != null) _log("own pictures: '" + _files[key] + "' could not be read - the mod's own is kept.");
                return;
            }
            n.wrapMode = TextureWrapMode.Repeat;
            n.filterMode = FilterMode.Trilinear;
            // A material that had only a colour now shows the picture's own colours.
            if (mat.mainTexture == null) mat.color = Color.white;
            mat.mainTexture = n;
        }

        private static byte[] Bytes(string key)
        {
            string file;
            if (!_files.TryGetValue(key, out file)) return null;
            try { return File.ReadAllBytes(file); }
            catch (Exception e)
            {
                if (_log != null) _log("own pictures: '" + file + "' - " + e.Message);
                return null;
            }
        }

        // The folder's pictures by their names. True when any is new or changed.
        private static bool Read()
        {
            bool changed = false;
            if (_dir == null || !Directory.Exists(_dir)) return false;
            try
            {
                foreach (string file in Directory.GetFiles(_dir))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                    string key = Path.GetFileNameWithoutExtension(file);
                    DateTime when = File.GetLastWriteTimeUtc(file);
                    DateTime was;
                    if (_stamps.TryGetValue(key, out was) && was == when) continue;
                    _stamps[key] = when;
                    _files[key] = file;
                    changed = true;
                }
            }
            catch (Exception e) { if (_log != null) _log("own pictures: the folder '" + _dir + "' - " + e.Message); }
            return changed;
        }

        // Puts changed pictures into what was signed with their names.
        internal static void Again()
        {
            Dictionary<string, DateTime> before = new Dictionary<string, DateTime>(_stamps, StringComparer.OrdinalIgnoreCase);
            if (!Read()) return;
            int put = 0;
            foreach (KeyValuePair<string, DateTime> f in _stamps)
            {
                DateTime was;
                if (before.TryGetValue(f.Key, out was) && was == f.Value) continue;
                List<UnityEngine.Object> list;
                if (!_signed.TryGetValue(f.Key, out list)) continue;
                foreach (UnityEngine.Object o in list)
                {
                    if (o == null) continue;
                    Material m = o as Material;
                    if (m != null) { PutOn(m, f.Key); put++; continue; }
                    Texture2D t = o as Texture2D;
                    if (t != null && Put(t, f.Key) == t) put++;
                }
            }
            if (put > 0 && _log != null) _log("own pictures: " + put + " changed picture(s) put in.");
        }
    }

    // Reads the own pictures' folder again every five seconds.
    internal sealed class TextureLookWatch : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 5f;
            try { TextureLook.Again(); }
            catch (Exception) { }
        }
    }
}
