// Stand-in for BepInEx, the mod loader: the plugin attribute, the plugin base class and its log source.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; } = string.Empty;
    }

    // Made when the host adds the plugin to a GameObject; the game folder is the current directory.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(metadata.Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogError(object data) => Log("Error  ", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{_sourceName}] {data}");
    }
}
