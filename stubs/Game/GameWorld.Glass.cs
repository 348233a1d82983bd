// Stand-in of the game's window glass that the plug-in's "Window glass" setting names: the Old
// Ankh Tavern's crinkled glass, the material "glass window transparent", in the Tavern's front
// window in the town's scenery (the window's mesh, art, missing). It is in memory with the town.
using UnityEngine;

public static partial class GameWorld
{
    // The Tavern's front window, over its floor where the plug-in surveyed the Tavern.
    private static void TavernGlass(Transform scen)
    {
        Transform window = Put(scen, "windows_004", -10.075f, -10.165f, 1.5f);
        window.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"))
            { name = "glass window transparent", color = new Color(0.6f, 0.68f, 0.72f, 0.35f) };
    }
}
