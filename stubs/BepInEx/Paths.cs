// Stands in for the BepInEx plug-in loader: the folders it works in. The host sets them before
// it loads plug-ins.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        // Where each plug-in's <GUID>.cfg is kept.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}
