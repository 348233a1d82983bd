// Stand-in of the Unity engine, written from the plug-in's calls: the UnityEngine.Rendering enums,
// with Unity's values (the plug-in passes some of them to materials as numbers).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        LessEqual = 4,
        Always = 8
    }

    public enum RenderQueue
    {
        Transparent = 3000,
        Overlay = 4000
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum LightProbeUsage
    {
        Off = 0
    }

    public enum ReflectionProbeUsage
    {
        Off = 0
    }
}
