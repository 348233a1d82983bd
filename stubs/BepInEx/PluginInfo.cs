// Stands in for the BepInEx plug-in loader: what the loader knows of a loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        // The path of the assembly the plug-in came from.
        public string Location { get; internal set; }
    }
}
