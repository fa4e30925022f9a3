// Stand-in for the BepInEx 6 mod loader (IL2CPP build): only the members DorraVik calls. Not BepInEx.
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host sets it before loading the plug-in.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each entry to the console as the loader does: "[Level  :Source] text".</summary>
    public sealed class ManualLogSource
    {
        private static readonly object Gate = new();
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data)
        {
            lock (Gate) Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var name = GetType().GetCustomAttribute<BepInPluginAttribute>()?.Name ?? GetType().Name;
            Log = new Logging.ManualLogSource(name);
        }
        public Logging.ManualLogSource Log { get; }
        public abstract void Load();

        /// <summary>Creates the component on a new object and hands it to the Unity stand-in's frame loop.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), Il2CppInterop.Runtime.IL2CPP.NewObject())!;
            PlayerLoop.Add(component);
            return component;
        }
    }
}
