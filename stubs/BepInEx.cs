// Stand-in for BepInEx 5 (the plugin loader the game runs under): BaseUnityPlugin, BepInPlugin,
// PluginInfo, Paths, the chainloader and ManualLogSource, with only the members that the plugin
// and the example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>The game folder's BepInEx paths; the example sets them from the game folder.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
        public static string PatcherPluginPath { get; set; }
        public static string[] DllSearchPaths { get; set; } = new string[0];
    }

    /// <summary>A plugin: a MonoBehaviour with its own logger and its settings file.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).First();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads each .NET assembly under Paths.PluginPath and, for each BaseUnityPlugin class
        /// marked with BepInPlugin, adds a PluginInfo and creates the plugin on a new GameObject.
        /// </summary>
        public static void Start()
        {
            PluginInfos.Clear();
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly;
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(file);
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.FullName == name.FullName)
                        ?? Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                foreach (Type type in assembly.GetTypes().Where(x => typeof(BaseUnityPlugin).IsAssignableFrom(x) && !x.IsAbstract))
                {
                    BepInPlugin metadata = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID))
                        continue;
                    PluginInfo info = new PluginInfo { Metadata = metadata, Location = file };
                    PluginInfos.Add(metadata.GUID, info);
                    info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints each line with its level and source, and appends it to BepInEx/LogOutput.log.
    /// </summary>
    public sealed class ManualLogSource
    {
        private static readonly object FileLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }

        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            if (string.IsNullOrEmpty(Paths.BepInExRootPath))
                return;
            lock (FileLock)
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}
