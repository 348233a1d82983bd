// Stands in for the game's own classes (written from the plug-in's calls): what the game keeps on
// its islands and in its world - scenery roots, the floating origin, merged meshes, halos, rain
// and interior triggers. Plain data the world is built with.
using System.Collections.Generic;
using UnityEngine;

// Some private fields of the game's are filled by name only: the plug-in reads them so, and a
// host that builds the world sets them so.
#pragma warning disable CS0169, CS0649, CS0414

// The root of an island's scenery; it names the island it belongs to.
public class IslandSceneryScene : MonoBehaviour
{
    public int parentIslandIndex;
}

// Hides an island's far objects when the player is away: tall terrain with the landmarks, the
// rest with the island's load.
public class IslandPerformanceSwitcher : MonoBehaviour
{
    public Transform[] tallTerrain;

    private List<GameObject> fullHideObjects;
    private List<GameObject> partialHideObjects;
}

// The root the world shifts under to keep the player near the origin.
public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;

    private void Awake()
    {
        instance = this;
    }
}

// Merges the meshes under it; the merged objects are its children.
public class MeshCombiner : MonoBehaviour
{
    private GameObject[] combinedObjects;
}

// A light's halo, drawn by the LightHaloManager.
public class LightHalo : MonoBehaviour
{
    // A light whose colour the halo follows; null: its own.
    public Light copyColorLight;

    private bool haloActive = true;

    public bool HaloActive()
    {
        return haloActive;
    }

    public void ToggleHalo(bool on)
    {
        haloActive = on;
    }
}

public class LightHaloManager : MonoBehaviour
{
    public static LightHaloManager instance;

    private void Awake()
    {
        instance = this;
    }
}

// A lighthouse's turning flash.
public class LighthouseHalo : MonoBehaviour
{
}

public class Rain : MonoBehaviour
{
    private ParticleSystem[] rains;
}

// The trigger of a building's interior: inside it the weather and sound are an interior's.
public class InteriorEffectsTrigger : MonoBehaviour
{
}

namespace cakeslice
{
    // The outline drawn round a thing looked at.
    public class Outline : MonoBehaviour
    {
    }
}
