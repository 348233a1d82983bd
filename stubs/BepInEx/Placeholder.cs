namespace BepInEx { public class BaseUnityPlugin : UnityEngine.MonoBehaviour {}
public class BepInPlugin : System.Attribute { public BepInPlugin(string a,string b,string c){} }
[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : System.Attribute { public enum DependencyFlags { HardDependency=1, SoftDependency=2 } public BepInDependency(string a, DependencyFlags f){} } }
namespace BepInEx.Configuration { public class ConfigEntry<T> {} public class ConfigFile {} public class ConfigDescription {} }
namespace BepInEx.Logging { public class ManualLogSource {} }
namespace BepInEx.Bootstrap { internal class _P {} }
