// Stand-in for BepInEx, the plugin loader: first-layer type skeleton, filled in by the files beside it.
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) { } }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : System.Attribute { public BepInProcess(string processName) { } }
}
namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public class ConfigEntry<T> { }
}
namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
