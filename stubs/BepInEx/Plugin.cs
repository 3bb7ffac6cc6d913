// Stand-in for the BepInEx loader: plugin base class, plugin attributes and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new Version(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility(string IncompatibilityGUID) : Attribute
    {
        public string IncompatibilityGUID { get; } = IncompatibilityGUID;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Bootstrap.Chainloader.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");
        private static readonly Dictionary<string, string> Files = new();

        static Chainloader() => AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            Files.TryGetValue(new AssemblyName(args.Name).Name, out var path) ? Assembly.LoadFrom(path) : null;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static string ConfigPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

        // Stand-in entry: loads every assembly under pluginsDir and adds their plugins to the manager object.
        public static void Initialize(string pluginsDir, string configDir)
        {
            ConfigPath = configDir;
            PluginInfos.Clear();

            var names = new List<AssemblyName>();
            // Plugins load here in file path order. BepInEx's chainloader also sorts them by their
            // BepInDependency declarations, which this stub does not read.
            foreach (var file in (Directory.Exists(pluginsDir) ? Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories) : []).Order())
            {
                names.Add(AssemblyName.GetAssemblyName(file));
                Files[names[^1].Name] = file;
            }

            // Assembly.Load reuses a copy already loaded (or the application's own), else the resolver loads the file.
            var found = new List<(Type type, PluginInfo info)>();
            foreach (var name in names)
            {
                var assembly = Assembly.Load(name);
                foreach (var type in assembly.GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is { } metadata)
                        found.Add((type, new PluginInfo { Metadata = metadata, Location = assembly.Location }));
            }

            var guids = found.Select(p => p.info.Metadata.GUID).ToHashSet();
            var accepted = new List<(Type type, PluginInfo info)>();
            foreach (var plugin in found)
            {
                var clash = plugin.type.GetCustomAttributes<BepInIncompatibility>().FirstOrDefault(i => guids.Contains(i.IncompatibilityGUID));
                if (clash != null)
                    Log.LogError($"Could not load [{plugin.info.Metadata.Name} {plugin.info.Metadata.Version}] because it is incompatible with: {clash.IncompatibilityGUID}");
                else
                    accepted.Add(plugin);
            }

            var manager = new GameObject("BepInEx_Manager");
            foreach (var (type, info) in accepted)
            {
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                // Listed as it loads: a plugin's Awake sees only the plugins loaded before it.
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
            Log.LogInfo($"Chainloader startup complete, {accepted.Count} plugins loaded");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        /// <summary>
        /// Prints straight to the console. In BepInEx a log source hands each message to the
        /// registered log listeners instead.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
