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
        Model(Put(scen, "water barrel", 31.64f, 43.88f, 0.45f), Box("water barrel", new Vector3(0.6f, 0.9f, 0.6f)), new Material(Shader.Find("Standard")) { name = "water barrel" });
        Model(Put(scen, "wall lantern", 31.64f, 43.88f, 2.6f), Box("wall lantern", new Vector3(0.25f, 0.4f, 0.25f)), new Material(Shader.Find("Standard")) { name = "wall lantern" });
    }

}
