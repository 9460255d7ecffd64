// Stand-in for the BepInEx plug-in loader: only the members the plug-in calls. The loader itself
// is not rebuilt; the example host and the tests do its part.
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
        }
    }

    /// <summary>Folders the loader hands to plug-ins; the host sets them.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = string.Empty;

        public static string PluginPath { get; set; } = string.Empty;
    }
}

namespace BepInEx.Logging
{
    /// <summary>A plug-in's log; each line is handed to LogEvent as (level, text).</summary>
    public sealed class ManualLogSource
    {
        public event Action<string, string>? LogEvent;

        public void LogInfo(object data) => LogEvent?.Invoke("Info", data?.ToString() ?? string.Empty);

        public void LogWarning(object data) => LogEvent?.Invoke("Warning", data?.ToString() ?? string.Empty);

        public void LogError(object data) => LogEvent?.Invoke("Error", data?.ToString() ?? string.Empty);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Logging;
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>Base of a plug-in: its log, Load/Unload, and components on the loader's own object.</summary>
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; } = new();

        public abstract void Load();

        public virtual bool Unload() => false;

        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            return (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NextPointer())!;
        }
    }
}
