// Stand-in of the game's things that stand on an island's ground or hang over it, where the
// plug-in reshapes that ground: plain boxes (a mesh, no art), which its ground follow measures by
// their meshes' bounds.
using UnityEngine;

public static partial class GameWorld
{
    // By the south wall of Fort Aestrin's house 203, where the plug-in lowers the ground round the
    // house's floor: a water barrel standing on the ground and a lantern hung on the wall over it.
    private static void FortHouseSide(Transform scen)
    {
        Solid(Put(scen, "water barrel", 31.64f, 43.88f, 0.45f), new Vector3(0.6f, 0.9f, 0.6f));
        Solid(Put(scen, "wall lantern", 31.64f, 43.88f, 2.6f), new Vector3(0.25f, 0.4f, 0.25f));
    }

    // A box of that size round the thing's place, in a material of its name.
    private static void Solid(Transform t, Vector3 size)
    {
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(t.name, size);
        t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = t.name };
    }
}
