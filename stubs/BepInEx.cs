// Stand-in for BepInEx, the mod loader that loads the plug-in (BepInEx, BepInEx.Logging), not the
// loader itself: the plug-in attributes, BaseUnityPlugin with its Logger and Info, Paths and the
// log source, written from src/'s calls.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // the loader names the log after the plug-in and knows the file it loaded
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected Logging.ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }

    public static class Paths
    {
        // BepInEx/config under the running program's folder
        public static string ConfigPath => Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config")).FullName;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
